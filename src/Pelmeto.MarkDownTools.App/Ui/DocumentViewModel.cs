using System.IO;
using System.Text;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.SavePoints;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// A document open in the editor: its buffer, analysis and save points. The buffer is the source of truth – loading replaces its text, a dirty buffer breaks the 1:1 mapping of document and preview.
/// </summary>
public sealed partial class DocumentViewModel : ObservableObject
{
    public DocumentViewModel(string path)
    {
        FilePath = path;
        Buffer.UndoStack.PropertyChanged += (_, e) =>
        {
            // Changes made during Load are ignored here; Load sets IsDirty itself once the buffer
            // is marked original.
            if (e.PropertyName == "IsOriginalFile" && !loading)
                IsDirty = !Buffer.UndoStack.IsOriginalFile;
        };
    }

    public string FilePath { get; }
    public ICSharpCode.AvalonEdit.Document.TextDocument Buffer { get; } = new ICSharpCode.AvalonEdit.Document.TextDocument();
    public ObservableCollection<StructureNode> Structure { get; } = [];
    public ObservableCollection<SavePointRow> SavePoints { get; } = [];

    /// <summary>Encoding of the loaded file.</summary>
    public Encoding Encoding { get; private set; } = new UTF8Encoding(false);

    /// <summary>The caret position, kept across a tab switch.</summary>
    public int CaretOffset { get; set; }

    /// <summary>The vertical scroll position, kept across a tab switch.</summary>
    public double ScrollOffset { get; set; }

    /// <summary>Whether the file on disk changed since it was loaded.</summary>
    public bool IsStale
    {
        get
        {
            try
            {
                // A deleted file does not count as stale, and an access error reports not stale.
                return File.Exists(FilePath) && File.GetLastWriteTimeUtc(FilePath) != loadedWriteTime;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    public string Name => Path.GetFileNameWithoutExtension(FilePath);

    /// <summary>Whether a save point is selected.</summary>
    public bool HasSelectedSavePoint => SelectedSavePoint is not null;

    /// <summary>The document's save points. A fresh store per call.</summary>
    public SavePointStore Store => new(FilePath);

    /// <summary>Whether a save point of the file as it was has been taken before its first save here – set by the caller that saves.</summary>
    public bool SavePointTaken { get; set; }

    /// <summary>Raised before a reload replaces the text.</summary>
    public event Action? Reloading;

    /// <summary>Raised after a reload – with whether the text actually changed.</summary>
    public event Action<bool>? Reloaded;

    public void Load()
    {
        var loaded = TextFile.Load(FilePath);
        // The write time is taken right after reading, so IsStale compares against this load.
        loadedWriteTime = File.GetLastWriteTimeUtc(FilePath);
        Encoding = loaded.Encoding;
        Text = loaded.Document.ToString();
        Analyze(loaded.Document);
        LoadSavePoints();

        // Only an external change (or the first load) replaces the buffer. Our own save must not: it would reset undo and caret. Identical text keeps them as well.
        var changed = Buffer.Text != Text;
        loading = true;
        try
        {
            if (changed)
            {
                Reloading?.Invoke();
                // Setting the whole text resets the undo history and caret, hence Reloading is
                // raised first.
                Buffer.Text = Text;
            }

            if (!loadedOnce)
            {
                // Only the first load clears the undo stack, so undo survives a reload after our
                // own save.
                Buffer.UndoStack.ClearAll();
                loadedOnce = true;
            }

            // Marks the current state as saved even when the text did not change, so IsDirty turns
            // false.
            Buffer.UndoStack.MarkAsOriginalFile();
        }
        finally
        {
            loading = false;
        }

        IsDirty = false;
        Reloaded?.Invoke(changed);
    }

    public void Analyze(TextDocument doc)
    {
        Info = DocumentInfo.Analyze(FilePath, doc);

        // A missing document type is shown as a dash.
        Summary = Loc.F("Doc_Summary", Info.Type ?? "–", Info.LineCount, Info.Headings.Count, Info.Figures.Figures.Count);

        // The structure tree is rebuilt only when the analysis changed – editor updates run with a delay and would otherwise reset the tree on every keystroke.
        var key = string.Join('\n', Info.Headings.Select(h => $"{h.Line}|{h.Level}|{h.Text}")) + "\u0001" +
                  string.Join('\n', Info.Sections.Select(s => $"{s.Name}|{s.MarkerLine}|{s.ContentStart}|{s.ContentEnd}")) + "\u0001" +
                  string.Join('\n', Info.Figures.Figures.Select(f => $"{f.Number}|{f.Title}|{f.StartLine}")) + "\u0001" +
                  string.Join('\n', Info.Figures.Warnings) + "\u0001" +
                  string.Join('\n', Info.Header?.Entries.Select(e => $"{e.Key}|{e.Value}|{e.Line}") ?? Array.Empty<string>());
        if (key != structureKey)
        {
            structureKey = key;
            BuildStructure(Info);
        }
    }

    public void LoadSavePoints()
    {
        // The selection is kept by index, because the rows are new objects after reloading.
        var selected = SelectedSavePoint?.Index;
        SavePoints.Clear();
        var store = Store;
        var currentFile = store.Current;
        // The list is reversed so the newest save point comes first.
        foreach (var sp in Enumerable.Reverse(store.List()))
            SavePoints.Add(new SavePointRow(sp, sp.FileName == currentFile));

        // Clears the selection when the previously selected index no longer exists.
        SelectedSavePoint = SavePoints.FirstOrDefault(s => s.Index == selected);
    }

    [ObservableProperty]
    private DocumentInfo info = null!;

    [ObservableProperty]
    private string text = string.Empty;

    [ObservableProperty]
    private string summary = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedSavePoint))]
    private SavePointRow? selectedSavePoint;

    [ObservableProperty]
    private bool isDirty;

    private bool loading;
    private bool loadedOnce;
    private DateTime loadedWriteTime;
    private string structureKey = string.Empty;

    private void BuildStructure(DocumentInfo info)
    {
        Structure.Clear();

        var headerNode = new StructureNode(Loc.T("Struct_Header")) { IsExpanded = false };
        if (info.Header is null)
        {
            headerNode.Children.Add(new StructureNode(Loc.T("Struct_NoHeader"), isWarning: true));
        }
        else
        {
            foreach (var entry in info.Header.Entries)
                headerNode.Children.Add(new StructureNode($"{entry.Key}: {entry.Value.TrimEnd(',', ' ')}", entry.Line + 1));
        }

        Structure.Add(headerNode);

        var sectionsNode = new StructureNode(Loc.F("Struct_Sections", info.Sections.Count)) { IsExpanded = false };
        foreach (var section in info.Sections)
            sectionsNode.Children.Add(new StructureNode(Loc.F("Struct_Section", section.Name, section.ContentStart + 1, section.ContentEnd), section.MarkerLine + 1));

        Structure.Add(sectionsNode);

        var headingsNode = new StructureNode(Loc.F("Struct_Headings", info.Headings.Count)) { IsExpanded = true };
        var stack = new Stack<(int Level, StructureNode Node)>();
        foreach (var heading in info.Headings)
        {
            var node = new StructureNode(new string('#', heading.Level) + " " + heading.Text, heading.Line + 1) { IsExpanded = true };
            // Pops every heading at the same or a deeper level, so the new heading is placed under
            // the nearest shallower one; "#", "##", "##" gives one parent with two children.
            while (stack.Count > 0 && stack.Peek().Level >= heading.Level)
                stack.Pop();

            (stack.Count > 0 ? stack.Peek().Node.Children : headingsNode.Children).Add(node);
            stack.Push((heading.Level, node));
        }

        Structure.Add(headingsNode);

        var figuresNode = new StructureNode(Loc.F("Struct_Figures", info.Figures.Figures.Count)) { IsExpanded = true };
        foreach (var figure in info.Figures.Figures)
            figuresNode.Children.Add(new StructureNode(Loc.F("Struct_Figure", figure.Number, figure.Title), figure.StartLine + 1));

        // Warnings come after the figures in the same group and mark no line.
        foreach (var warning in info.Figures.Warnings)
            figuresNode.Children.Add(new StructureNode(warning, isWarning: true));

        Structure.Add(figuresNode);
    }
}
