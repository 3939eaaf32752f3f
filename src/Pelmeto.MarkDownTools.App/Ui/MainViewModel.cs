using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelmeto.MarkDownTools.App.Cli;
using Pelmeto.MarkDownTools.App.Preview;
using Pelmeto.MarkDownTools.Core.Bulk;
using Pelmeto.MarkDownTools.Core.Creation;
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.App.Host;
using Pelmeto.MarkDownTools.Core.Figures;
using Pelmeto.MarkDownTools.Core.Headers;
using Pelmeto.MarkDownTools.Core.Operations;
using Pelmeto.MarkDownTools.Core.SavePoints;
using Pelmeto.MarkDownTools.Core.Snippets;
using Pelmeto.MarkDownTools.Core.Settings;
using Pelmeto.MarkDownTools.Core.Text;
using Pelmeto.MarkDownTools.Core.Updates;
using Pelmeto.MarkDownTools.Windows.Ai;
using Zenmetra.About;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>Everything the main window does that is not plain WPF: the open folder, the open files and their caret</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly IDialogs _dialogs;

    FolderWatcher? _watcher;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(HasFolder))]
    string? _currentFolder;

    [ObservableProperty] DocumentEntry? _selectedDocument;

    /// <summary>The open file. The editor and the preview show exactly this.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDocument), nameof(Title))]
    DocumentViewModel? _document;

    [ObservableProperty] string _statusText;

    /// <summary>True while the list is refilled, so that does not count as a file being chosen</summary>
    bool _refreshing;

    /// <summary>Where the history has been, and where the back button is allowed to go</summary>
    readonly NavigationHistory _history;

    /// <summary>True while the history itself is moving, so that does not count as a jump to record</summary>
    bool _navigating;

    /// <summary>
    /// Only the part before '+' is kept. Example: "1.4.2+abc123" gives "1.4.2". Without the
    /// attribute the version is "?".
    /// </summary>
    public static string Version => typeof(MainViewModel).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "?";

    /// <summary>The open tabs, in the order they were opened</summary>
    public ObservableCollection<DocumentViewModel> OpenDocuments { get; } = [];

    [ObservableProperty] string _selectedProfile = AppState.Settings.Preview.Profile;

    /// <summary>The installed style profiles, for the combo box</summary>
    public ObservableCollection<string> ProfileNames { get; } = [];

    private static readonly HttpClient UpdateHttp = CreateUpdateClient();

    private static HttpClient CreateUpdateClient()
    {
        // An update check gives up after 20 seconds, and the timeout surfaces as
        // TaskCanceledException.
        HttpClient result = new() { Timeout = TimeSpan.FromSeconds(20) };
        result.DefaultRequestHeaders.UserAgent.ParseAdd("ZENMETRA-MarkDown-UpdateCheck/1.0");
        return result;
    }

    /// <summary>The editor, for the caret, the text and the insertions</summary>
    public IEditorService? Editor { get; set; }

    public LayoutState Layout { get; }

    public MainViewModel(IDialogs dialogs)
    {
        _dialogs = dialogs;
        _statusText = Loc.T("Status_Ready");
        _history = new NavigationHistory(MaxMemorized);
        Layout = new LayoutState(AppState.Settings.Layout);
        RecentFiles = [];
        NewTemplates = [];
        _lastTextColor = TextColors.Default;
    }

    // Tab

    /// <summary>The window title.</summary>
    public string Title =>
        Document == null
            ? (CurrentFolder == null ? Loc.T("AppTitle") : Path.GetFileName(CurrentFolder.TrimEnd('\\')) + " – " + Loc.T("AppTitle"))
            : Document.Name + (Document.IsDirty ? " *" : string.Empty) + " – " + Loc.T("AppTitle");

    public bool HasFolder => CurrentFolder != null;
    public bool HasDocument => Document != null;

    /// <summary>The Markdown documents directly inside <see cref="CurrentFolder" />, sorted</summary>
    public ObservableCollection<DocumentEntry> Documents { get; } = [];

    public ObservableCollection<RecentFile> RecentFiles { get; }
    public bool HasRecent => RecentFiles.Count > 0;

    /// <summary>The snippets under Assets\Snippets\Formatting, for the "Insert snippet" menu</summary>
    public IReadOnlyList<string> InsertSnippetNames => SnippetService.InsertNames;

    /// <summary>The preview, for the export and the refresh after a diagram has been written</summary>
    public IPreviewService? PreviewService { get; set; }

    /// <summary>The viewer settings have been saved. The view renders the preview again from this.</summary>
    public event Action? SettingsSaved;

    /// <summary>True when the preview should print the table of contents - the viewer setting, not the document header</summary>
    public bool HasPreviewToc => AppState.Settings.Viewer.Content.Toc;

    private const int MaxMemorized = 100;

    private void OnSettingsSaved()
    {
        // The rendered view has to be rendered again
        OnPropertyChanged(nameof(HasPreviewToc));
        SettingsSaved?.Invoke();
    }

    // Startup

    /// <summary>Anfangszustand aus den Startparametern und den gemerkten Dateien</summary>
    public void Start(string? folder, string? file)
    {
        SettingsLoadResult? loaded = AppState.LoadResult;
        // Only settings that existed but could not be read are reported. Newly created settings
        // are not.
        if (loaded != null && !loaded.Created && loaded.Problem is { } problem)
        {
            StatusText = Loc.F("Log_SettingsInvalid", problem, AppState.Store.Path + ".invalid");
        }

        RefreshRecent();
        RefreshProfiles();
        RefreshTemplates();
        RestoreSession();
        Open(folder, file);
    }

    /// <summary>Opens a file or a folder, as given on the command line</summary>
    public void Open(string? folder, string? file)
    {
        if (file != null)
        {
            Activate(file);
        }
        else if (folder != null)
        {
            OpenFolder(folder);
        }
    }

    /// <summary>The tabs of the last session; the one that was active is shown again</summary>
    private void RestoreSession()
    {
        // Only files that still exist are reopened. None of them goes into the recent files.
        foreach (string file in DocumentTabs.Restorable(AppState.Settings.OpenFiles, File.Exists))
        {
            Activate(file, remember: false);
        }

        // The tab that was active is chosen after all tabs are open, so their order stays as it
        // was saved.
        if (AppState.Settings.ActiveFile is { } active && Find(active) is { } doc)
        {
            Document = doc;
        }
    }

    /// <summary>Which tabs there are, so that they can be reopened on the next start</summary>
    public void SaveSession()
    {
        AppSettings next = AppState.Settings with
        {
            OpenFiles = [.. OpenDocuments.Select(d => d.FilePath).Where(File.Exists)],
            ActiveFile = Document?.FilePath
        };

        SaveSettings(next);
    }

    public void Dispose() => _watcher?.Dispose();

    // Folder

    [RelayCommand]
    private void BrowseFolder()
    {
        if (_dialogs.PickFolder(PickFolderStart ?? AppState.Settings.RecentFolders.FirstOrDefault()) is { } folder)
        {
            OpenFolder(folder);
        }
    }

    [RelayCommand]
    private void OpenFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        // Quotes around a pasted path are removed before it is made full.
        string full = Path.GetFullPath(folder.Trim().Trim('"'));
        if (!Directory.Exists(full))
        {
            _dialogs.Error(Loc.F("Log_FolderMissing", full));
            return;
        }

        SetFolder(full);
    }

    /// <summary>Show another folder. The file that is open stays open; the tree selection alone never changes the file.</summary>
    private void SetFolder(string full)
    {
        CurrentFolder = full;
        RefreshDocuments();

        // The old watcher is disposed before the new one starts, so changes from the old folder
        // stop arriving.
        _watcher?.Dispose();
        _watcher = new FolderWatcher(full);
        _watcher.Changed += OnFolderChanged;

        StatusText = Loc.F("Status_Folder", full);
        SaveSettings(AppState.Settings.WithRecentFolder(full));
        RefreshRecent();
    }

    [RelayCommand]
    private void BrowseFile()
    {
        // The picker starts in the current folder. Otherwise it starts in the folder of the newest
        // recent file, or else in the newest recent folder.
        string? folder = CurrentFolder ?? Path.GetDirectoryName(AppState.Settings.RecentFiles.FirstOrDefault() ?? string.Empty) ?? AppState.Settings.RecentFolders.FirstOrDefault();
        if (_dialogs.PickMarkdownFile(folder) is { } file)
        {
            Open(null, file);
        }
    }

    [RelayCommand]
    private void OpenRecentFile(RecentFile? recent)
    {
        if (recent == null)
        {
            return;
        }

        // A recent file that has gone is reported and dropped from the list.
        if (!File.Exists(recent.Path))
        {
            _dialogs.Error(Loc.F("Recent_Missing", recent.Path));
            SaveSettings(AppState.Settings.WithoutRecentFile(recent.Path));
            RefreshRecent();
            return;
        }

        Open(null, recent.Path);
    }

    [RelayCommand]
    private void Refresh()
    {
        if (CurrentFolder == null)
        {
            return;
        }

        RefreshDocuments();
        ReloadDocuments(forceActive: true);
    }

    // The open tabs

    /// <summary>True when the file of the tab is the one that is shown</summary>
    private bool IsActive(string path) => Document?.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>The tab for a file that is already open, or null</summary>
    private DocumentViewModel? Find(string path)
    {
        string full = Path.GetFullPath(path);
        return OpenDocuments.FirstOrDefault(d => d.FilePath.Equals(full, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Make a file the one that is shown, either in a tab that is already there or in a new one.
    /// Whether there are unsaved changes has been asked already; switching tabs does not lose anything.
    /// </summary>
    private bool Activate(string path, bool remember = true)
    {
        string full = Path.GetFullPath(path);

        DocumentViewModel? doc = Find(full);
        if (doc == null)
        {
            doc = new DocumentViewModel(full);
            try
            {
                doc.Load();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Fail(ex);
                SyncListSelection();
                return false;
            }

            // The new one behind the one that is shown, the rest keeps their place
            int at = Document == null ? OpenDocuments.Count : OpenDocuments.IndexOf(Document) + 1;
            OpenDocuments.Insert(at, doc);
        }

        // Setting Document raises OnDocumentChanged. That records the old place in the history,
        // may switch the folder, and syncs the list selection.
        Document = doc;

        // Session restore and history jumps pass false, so they neither reorder nor grow the
        // recent files list.
        if (remember)
        {
            SaveSettings(AppState.Settings.WithRecentFile(full));
            RefreshRecent();
        }
        return true;
    }

    /// <summary>Shows the selected tab in the list of the folder, too</summary>
    private void SyncListSelection()
    {
        // The old value is put back rather than cleared, so a call made while RefreshDocuments
        // already holds the flag does not end that refresh early.
        bool was = _refreshing;
        _refreshing = true;
        try
        {
            // Setting SelectedDocument raises OnSelectedDocumentChanged. The flag keeps that from
            // counting as a user's choice and opening the file a second time.
            SelectedDocument = Document == null ? null : Documents.FirstOrDefault(d => IsActive(d.FilePath));
        }
        finally
        {
            _refreshing = was;
        }
    }

    /// <summary>A file chosen in the list of the folder is shown</summary>
    partial void OnSelectedDocumentChanged(DocumentEntry? value)
    {
        // A refill, a cleared selection, or choosing the file that is already shown does nothing.
        // Only a real choice of another file reaches Activate.
        if (_refreshing || value == null || IsActive(value.FilePath))
        {
            return;
        }

        Activate(value.FilePath);
    }

    /// <summary>The shown file has changed: history, folder, external changes and the list selection follow</summary>
    partial void OnDocumentChanged(DocumentViewModel? oldValue, DocumentViewModel? newValue)
    {
        if (oldValue != null)
        {
            oldValue.PropertyChanged -= OnDocumentPropertyChanged;
            // The place being left goes into the history before the handler moves to the new file.
            // RecordHere does nothing while _navigating is set.
            RecordHere(oldValue);
        }

        if (newValue == null)
        {
            SyncListSelection();
            return;
        }

        newValue.PropertyChanged += OnDocumentPropertyChanged;

        // A file from another folder brings its folder along
        string? folder = Path.GetDirectoryName(newValue.FilePath);
        if (!string.Equals(folder, CurrentFolder, StringComparison.OrdinalIgnoreCase) && Directory.Exists(folder))
        {
            SetFolder(folder);
        }

        // A tab that is stale when it becomes shown is handled like an external change. It is
        // reloaded only if it has no unsaved changes.
        if (newValue.IsStale)
        {
            ExternalChange(newValue);
        }

        SyncListSelection();
        StatusText = Loc.F("Status_File", newValue.FilePath);
    }

    // Closing tabs

    [RelayCommand]
    private void CloseDocument(DocumentViewModel? doc)
    {
        doc ??= Document;
        if (doc == null)
        {
            return;
        }

        // Whatever is being closed is the one whose unsaved changes are asked about
        if (doc.IsDirty)
        {
            // A dirty tab is shown first, so the save question appears next to the text it is
            // about. A clean tab can close without being shown.
            Document = doc;
        }
        // If the user cancels, the tab stays open. CloseAll detects this by checking whether the
        // tab is still in OpenDocuments.
        if (!EnsureSaved(doc))
        {
            return;
        }

        RemoveTab(doc);
    }

    [RelayCommand]
    private void CloseOtherDocuments(DocumentViewModel? keep)
    {
        keep ??= Document;
        // The list is copied first because CloseDocument changes OpenDocuments. keep becomes
        // active again only when every other tab has closed and keep is still open.
        if (CloseAll(OpenDocuments.Where(d => d != keep).ToList()) && keep != null && OpenDocuments.Contains(keep))
        {
            Document = keep;
        }
    }

    [RelayCommand]
    private void CloseAllDocuments() => CloseAll([.. OpenDocuments]);

    /// <summary>Closes all the given tabs and says whether they are all gone</summary>
    private bool CloseAll(IReadOnlyList<DocumentViewModel> docs)
    {
        foreach (DocumentViewModel doc in docs)
        {
            CloseDocument(doc);
            // The first tab that is not closed stops the whole run. Tabs later in the list stay
            // untouched, and the result is false.
            if (OpenDocuments.Contains(doc))
            {
                return false;
            }
        }
        return true;
    }

    // Switching between the open tabs

    [RelayCommand]
    private void NextDocument() => StepDocument(1);

    [RelayCommand]
    private void PreviousDocument() => StepDocument(-1);

    /// <summary>The tab after or before the one that is shown</summary>
    private void StepDocument(int direction)
    {
        int index = DocumentTabs.Next(OpenDocuments.Count, Document == null ? -1 : OpenDocuments.IndexOf(Document), direction);
        if (index >= 0)
        {
            Document = OpenDocuments[index];
        }
    }

    /// <summary>Removes a tab that has already been saved or given up. When the shown tab is closed, a neighbour becomes active.</summary>
    private void RemoveTab(DocumentViewModel doc)
    {
        int index = OpenDocuments.IndexOf(doc);
        if (index < 0)
        {
            return;
        }

        if (doc == Document)
        {
            // The neighbour is chosen from the list without the closing tab, before that tab is
            // removed. Document therefore changes while the old tab still exists, and its caret
            // can still be recorded.
            List<DocumentViewModel> remaining = OpenDocuments.Where(d => d != doc).ToList();
            int next = DocumentTabs.AfterClose(remaining.Count, index);
            // A negative index from AfterClose means no tab is left, so nothing is shown.
            Document = next < 0 ? null : remaining[next];
        }

        OpenDocuments.Remove(doc);
    }

    /// <summary>After Save As or a rename: the tab of the old file shows the new one instead</summary>
    private void ReplaceTab(string oldPath, string newPath)
    {
        DocumentViewModel? doc = Find(oldPath);
        if (doc == null)
        {
            return;
        }

        // The replacement is loaded before the old tab is touched. If the load fails, the old tab
        // is dropped instead of pointing at a path that no longer holds the document.
        DocumentViewModel replacement = new(Path.GetFullPath(newPath));
        try
        {
            replacement.Load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Fail(ex);
            RemoveTab(doc);
            return;
        }

        // The replacement is inserted at the old tab's index, so it keeps its place. It is made
        // active before the old tab is removed, so RemoveTab-like neighbour logic is never needed
        // here.
        OpenDocuments.Insert(OpenDocuments.IndexOf(doc), replacement);
        if (doc == Document)
        {
            Document = replacement;
        }
        OpenDocuments.Remove(doc);
        // History entries for the old path are moved to the new one, so back and forward still
        // reach the renamed file.
        _history.Rename(doc.FilePath, replacement.FilePath);
    }

    // Back and forward

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack() => Navigate(back: true);

    private bool CanGoBack() => _history.CanGoBack;

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private void GoForward() => Navigate(back: false);

    private bool CanGoForward() => _history.CanGoForward;

    /// <summary>Where the caret is at the moment.</summary>
    private NavigationLocation Here(DocumentViewModel doc) =>
        new(doc.FilePath, Editor?.CaretLine(doc) ?? doc.Buffer.GetLineByOffset(Math.Clamp(doc.CaretOffset, 0, doc.Buffer.TextLength)).LineNumber);

    /// <summary>Remember where the caret is now, when it is about to jump somewhere</summary>
    private void RecordHere(DocumentViewModel? doc)
    {
        if (doc != null && !_navigating)
        {
            _history.Record(Here(doc));
            HistoryChanged();
        }
    }

    private void HistoryChanged()
    {
        GoBackCommand.NotifyCanExecuteChanged();
        GoForwardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Walks the history one entry in the given direction. Entries whose file is gone, or that are
    /// the place that is already shown, are passed over.
    /// </summary>
    private void Navigate(bool back)
    {
        Run(() =>
        {
            NavigationLocation? here = Document == null ? null : Here(Document);
            NavigationLocation? target = here;
            // The location shown now is passed to the history only on the first step, because
            // target is set to null right after. Later steps walk on from wherever the history
            // already is, so entries that are skipped are not recorded again.
            while ((back ? _history.Back(target) : _history.Forward(target)) is { } location)
            {
                target = null;
                // An entry that is the place already shown, or whose file has gone, is passed over
                // and the loop takes the next one in the same direction. When the history runs
                // out, nothing moves, but the buttons are still refreshed below.
                if (location.SameAs(here) || !File.Exists(location.File))
                {
                    continue;
                }

                // Activating would record this jump as well, and forward would never find its way
                _navigating = true;
                try
                {
                    // A file that cannot be loaded reports its error in Activate and is passed
                    // over like a missing one. The finally block still clears _navigating before
                    // the next entry is tried.
                    if (!Activate(location.File, remember: false))
                    {
                        continue;
                    }
                }
                finally
                {
                    _navigating = false;
                }

                // GoToLine runs only after Activate has made the file the shown one, so the line
                // is applied to the right document.
                Editor?.GoToLine(location.Line);
                break;
            }

            HistoryChanged();
        });
    }

    // State changes

    /// <summary>Refills the list of documents from <see cref="CurrentFolder" /> and keeps <see cref="SelectedDocument" /> on the shown file</summary>
    private void RefreshDocuments()
    {
        _refreshing = true;
        try
        {
            Documents.Clear();
            foreach (DocumentEntry entry in DocumentFolder.List(CurrentFolder))
            {
                Documents.Add(entry);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Fail(ex);
        }
        finally
        {
            _refreshing = false;
        }

        // A tab without unsaved changes whose file is gone is closed
        foreach (DocumentViewModel doc in OpenDocuments.Where(d => !d.IsDirty && !File.Exists(d.FilePath)).ToList())
        {
            // Tabs with unsaved changes stay open even when their file is gone, so the work can
            // still be saved.
            RemoveTab(doc);
        }

        SyncListSelection();
    }

    /// <summary>Reloads every open file that has no unsaved changes and whose file has changed</summary>
    private void ReloadDocuments(bool forceActive)
    {
        foreach (DocumentViewModel doc in OpenDocuments.ToList())
        {
            // Tabs with unsaved changes and files that have gone are never reloaded.
            if (doc.IsDirty || !File.Exists(doc.FilePath))
            {
                continue;
            }

            // Only stale ones, and the active one even when it is not stale - an operation can have written it
            // although its file stamp is exactly the one it already has
            if (doc.IsStale || (forceActive && doc == Document))
            {
                Reload(doc);
            }
        }
    }

    /// <summary>Reloads a file from disk</summary>
    private void Reload(DocumentViewModel doc)
    {
        try
        {
            doc.Load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Fail(ex);
        }
    }

    /// <summary>Selects a file given without interaction - created, solution, rename on an existing target</summary>
    private void Select(string path)
    {
        RefreshDocuments();
        Activate(path);
    }

    /// <summary>The file system has changed. A file that has not been changed locally is reloaded right away.</summary>
    private void OnFolderChanged(IReadOnlyCollection<string> changed, bool listChanged)
    {
        if (listChanged)
        {
            RefreshDocuments();
        }

        // Paths are compared without regard to case.
        foreach (DocumentViewModel doc in OpenDocuments.Where(d => changed.Contains(d.FilePath, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            ExternalChange(doc);
        }
    }

    /// <summary>A file that is open here has been changed outside of the editor</summary>
    private void ExternalChange(DocumentViewModel doc)
    {
        if (!File.Exists(doc.FilePath))
        {
            return;
        }
        // Unsaved edits are never replaced by the disk version. Only the status tells the user.
        if (doc.IsDirty)
        {
            StatusText = Loc.F("Edit_ExternalWhileDirty", doc.Name);
            return;
        }

        Reload(doc);
    }

    /// <summary>The title follows the asterisk of unsaved changes</summary>
    private void OnDocumentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DocumentViewModel.IsDirty))
        {
            OnPropertyChanged(nameof(Title));
        }
    }

    // Editing

    [RelayCommand]
    private void Save() => TrySave();

    /// <summary>True when the file is saved. False only when there were unsaved changes and they could not be written.</summary>
    public bool TrySave(DocumentViewModel? document = null)
    {
        DocumentViewModel? doc = document ?? Document;
        if (doc == null || !doc.IsDirty)
        {
            return true;
        }

        try
        {
            string text = doc.Buffer.Text;
            // The text on disk is compared with the text the tab last loaded, not with the buffer.
            // A difference means another program wrote the file since then.
            if (File.Exists(doc.FilePath) && TextFile.Load(doc.FilePath).Document.ToString() != doc.Text)
            {
                // Another editor has changed the file in between
                if (!_dialogs.Confirm(Loc.F("Edit_OverwriteExternal", doc.Name)))
                {
                    return false;
                }
            }

            Encoding encoding = doc.Encoding;
            // When the file's encoding cannot hold every character, the save switches to UTF-8
            // only after the user agrees. Saying no saves nothing and returns false.
            if (!TextFile.CanEncode(encoding, text))
            {
                // No silent loss of characters
                if (!_dialogs.Confirm(Loc.F("Edit_EncodingToUtf8", doc.Name, encoding.WebName)))
                {
                    return false;
                }
                // The true argument makes this UTF-8 with a byte order mark.
                encoding = new UTF8Encoding(true);
            }

            // The first save takes a save point of the file as it was
            if (!doc.SavePointTaken && File.Exists(doc.FilePath))
            {
                doc.Store.Add(Loc.T("Edit_SavePointComment"));
                doc.SavePointTaken = true;
            }

            // This is checked before the write, because afterwards the file always exists. A new
            // file is not in the folder list yet, so the list is refilled below.
            bool isNew = !File.Exists(doc.FilePath);
            TextFile.Save(doc.FilePath, TextDocument.Parse(text), encoding);
            _watcher?.Accept();
            // The saved file is read back, so the tab reflects what is now on disk.
            doc.Load();

            StatusText = Loc.F("Edit_Saved", doc.FilePath);
            if (isNew)
            {
                RefreshDocuments();
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Fail(ex);
            return false;
        }
    }

    [RelayCommand]
    private void SaveAs() => Run(() =>
    {
        DocumentViewModel? doc = Document;
        if (doc == null)
        {
            return;
        }

        string? path = _dialogs.PickSaveMarkdownFile(Path.GetDirectoryName(doc.FilePath), Path.GetFileName(doc.FilePath));
        if (path == null)
        {
            return; // Canceled - nothing changes
        }

        string target = Path.GetFullPath(path);
        if (string.Equals(target, Path.GetFullPath(doc.FilePath), StringComparison.OrdinalIgnoreCase))
        {
            // Choosing the same path, in any letter case, is an ordinary save.
            TrySave(doc); // Same file: a normal save
            return;
        }
        // A target that is already open in another tab is refused, because two tabs would then
        // hold the same file.
        if (Find(target) != null)
        {
            _dialogs.Error(Loc.F("Edit_SaveAsOpen", Path.GetFileName(target)));
            return;
        }

        string text = doc.Buffer.Text;
        Encoding encoding = doc.Encoding;
        if (!TextFile.CanEncode(encoding, text))
        {
            if (!_dialogs.Confirm(Loc.F("Edit_EncodingToUtf8", Path.GetFileNameWithoutExtension(target), encoding.WebName)))
            {
                return;
            }
            encoding = new UTF8Encoding(true);
        }

        // An existing target gets a save point before it is overwritten, in its own store.
        if (File.Exists(target))
        {
            // The file that is overwritten keeps its history
            new SavePointStore(target).Add(Loc.T("Edit_SaveAsSavePointComment"));
        }

        TextFile.Save(target, TextDocument.Parse(text), encoding);
        _watcher?.Accept();

        StatusText = Loc.F("Edit_SavedAs", doc.FilePath, target);
        // The old tab is swapped for one on the target. The source file itself is left as it was
        // on disk.
        ReplaceTab(doc.FilePath, target);
        SaveSettings(AppState.Settings.WithRecentFile(target));
        RefreshRecent();

        // The copy appears in the list and is selected
        if (CurrentFolder != null)
        {
            RefreshDocuments();
            SyncListSelection();
        }
        // This replaces the "saved as" text set above, so the last status names only the target.
        StatusText = Loc.F("Edit_Saved", target);
    });

    /// <summary>Before the file is left or the program is closed. False when the work should not be lost yet.</summary>
    public bool EnsureSaved(DocumentViewModel? document = null)
    {
        DocumentViewModel? doc = document ?? Document;
        if (doc == null || !doc.IsDirty)
        {
            return true;
        }

        switch (_dialogs.AskSave(Loc.F("Edit_SaveQuestion", doc.Name)))
        {
            case SaveChoice.Save:
                return TrySave(doc);
            case SaveChoice.Discard:
                try
                {
                    doc.Load();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // If the reload fails, the dirty flag is cleared anyway, so the caller goes on
                    // without asking again.
                    doc.IsDirty = false; // The tab was read before and will read again; there is no point nagging about losing the work
                }
                return true;
            default: // Cancel
                return false;
        }
    }

    /// <summary>Every unsaved file before something is removed, or everything before the program is closed</summary>
    public bool EnsureAllSaved(string? folder = null)
    {
        // Asking shows each tab in turn; the file that is being worked on comes back at the end
        DocumentViewModel? current = Document;
        // The list is copied because showing each tab changes Document. A cancel stops at once and
        // leaves that tab shown, not the one the user was on.
        foreach (DocumentViewModel doc in OpenDocuments.Where(d => d.IsDirty && IsBelow(d.FilePath, folder)).ToList())
        {
            Document = doc;
            if (!EnsureSaved(doc))
            {
                return false;
            }
        }
        // The earlier tab comes back only if it is still open, since a discard or a failed save
        // can close nothing but a save can replace tabs.
        if (current != null && OpenDocuments.Contains(current))
        {
            Document = current;
        }
        return true;
    }

    /// <summary>
    /// The trailing separator is stripped and then added back, so "C:\Docs" matches "C:\Docs\a.md"
    /// but not "C:\Docs2\a.md". A null folder matches every path.
    /// </summary>
    private static bool IsBelow(string path, string? folder) =>
        folder == null || path.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    // Settings

    [RelayCommand]
    private void EditProfiles() => _dialogs.ShowProfiles(() =>
    {
        RefreshProfiles();
        OnSettingsSaved();
    });

    /// <summary>Fills the profile list and keeps the active one selected</summary>
    private void RefreshProfiles()
    {
        string active = AppState.Settings.Preview.Profile;

        ProfileNames.Clear();
        try
        {
            foreach (StyleProfile profile in AppState.Profiles.List())
            {
                ProfileNames.Add(profile.Name);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = ex.Message;
        }

        // The active profile stays in the list even when its file has been deleted
        if (!ProfileNames.Contains(active, StringComparer.OrdinalIgnoreCase))
        {
            ProfileNames.Add(active);
        }

        SelectedProfile = ProfileNames.First(n => string.Equals(n, active, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The selected profile has been changed. The view renders the preview again from this.</summary>
    partial void OnSelectedProfileChanged(string? value)
    {
        // An empty value, or the profile already stored, saves nothing. This stops the selection
        // made by RefreshProfiles from writing the settings again.
        if (string.IsNullOrEmpty(value) || string.Equals(value, AppState.Settings.Preview.Profile, StringComparison.Ordinal))
        {
            return;
        }

        SaveSettings(AppState.Settings with { Preview = AppState.Settings.Preview with { Profile = value } });
        OnSettingsSaved();
    }

    /// <summary>After an operation that wrote files: the tree and the open documents</summary>
    private void AfterWrite(string? select = null)
    {
        // Accept is called right after each write, before the list and the tabs are refreshed from
        // disk.
        _watcher?.Accept();

        if (select != null)
        {
            Select(select);
        }
        else
        {
            RefreshDocuments();
        }

        // The shown tab is reloaded even when its file stamp looks unchanged, because the
        // operation may have written it.
        ReloadDocuments(forceActive: true);
    }

    // External programs

    [RelayCommand]
    private void OpenInEditor(StructureNode? node) => Run(() =>
    {
        // Unsaved changes are asked about first; if they stay unsaved, nothing is launched
        if (Document != null && EnsureSaved())
        {
            // The editor is launched only when the file is saved or the changes are dropped. A
            // cancel launches nothing.
            EditorLauncher.Open(Document.FilePath, AppState.Settings.Editor, node?.Line);
        }
    });

    /// <summary>The folder where the next directory dialog opens, starting from the current document.</summary>
    private string? PickFolderStart => ExplorerTarget.Folder(
        Document?.FilePath,
        AppState.Settings.RecentFiles,
        CurrentFolder,
        Directory.Exists);

    /// <summary>Shows the editor at a line of the open file</summary>
    public void OpenEditorAt(int line) => Run(() =>
    {
        IEditorService? editor = Editor;
        if (editor == null || Document == null)
        {
            return;
        }
        if (!Layout.ShowEditor)
        {
            Layout.ShowEditor = true;
        }
        // The old place goes into the history before the caret moves
        RecordHere(Document);
        editor.GoToLine(line);
    });

    public void OpenDocument(string path)
    {
        if (File.Exists(path))
        {
            Activate(path);
        }
    }

    [RelayCommand]
    private void OpenInEdge() => Run(() =>
    {
        if (Document != null && EnsureSaved())
        {
            // The file is passed as a quoted file URI, so spaces in the path survive.
            ProcessStartInfo start = new("msedge", $"\"{new Uri(Document.FilePath).AbsoluteUri}\"") { UseShellExecute = true };
            Process.Start(start);
        }
    });

    [RelayCommand]
    private async Task Export(string? format)
    {
        if (Document == null)
        {
            return;
        }

        if (PreviewService == null)
        {
            _dialogs.Error(Loc.T("Preview_NoRuntime"));
            return;
        }

        // Any format other than "pdf", in any case and including null, exports HTML.
        ExportFormat kind = string.Equals(format, "pdf", StringComparison.OrdinalIgnoreCase) ? ExportFormat.Pdf : ExportFormat.Html;
        StatusText = Loc.F("Export_Running", kind.ToString().ToUpperInvariant());
        try
        {
            string output = await PreviewService.ExportAsync(Document.FilePath, kind);
            StatusText = Loc.F("Export_Done", output);
            // Accept is called for the exported file as for any other write.
            _watcher?.Accept();

            if (_dialogs.Confirm(Loc.F("Export_OpenNow", Path.GetFileName(output))))
            {
                _dialogs.OpenWithShell(output);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException or InvalidOperationException or COMException)
        {
            StatusText = Loc.T("Status_Ready");
            Fail(ex);
        }
    }

    // Creation, rename, delete, numbering, save points

    private DocumentFactory Factory => new(AppState.Settings, AppState.Templates);

    [RelayCommand]
    private void NewDocument(string? kind) => Run(() =>
    {
        // An unknown or missing kind makes an empty document.
        if (!Enum.TryParse(kind, out DocumentKind chosen))
        {
            chosen = DocumentKind.Empty;
        }

        FormValues? form = _dialogs.Form(
            Loc.F("New_Title", KindName(chosen)),
            new FormField[]
            {
                new FolderField("folder", Loc.T("New_Folder"), CurrentFolder ?? string.Empty),
                new TextField("title", Loc.T("New_DocTitle")),
                new TextField("language", Loc.T("New_Language"), AppState.Settings.NewDocument.Language),
                new CheckField("resources", Loc.T("Settings_AddResources"), AppState.Settings.NewDocument.AddResourcesFolder)
            },
            f => ValidateNew(f.Text("folder"), f.Text("title")),
            f => Loc.F("New_Preview", DocumentFactory.TargetPath(f.Text("folder"), f.Text("title"))));

        if (form == null)
        {
            return;
        }

        CreatedDocument created = Factory.Create(new NewDocumentRequest(
            chosen,
            form.Text("folder"),
            form.Text("title"),
            form.Text("language").Trim(),
            form.Check("resources")));

        ShowCreated(created.FilePath);
    });

    [RelayCommand]
    private void NewSolution() => Run(() =>
    {
        // The choice between the three ways
        string? variant = _dialogs.Form(Loc.T("Solution_Title"), new FormField[]
        {
            new ChoiceField("variant", Loc.T("Solution_Variant"), new[]
            {
                ("both", Loc.T("Solution_VariantBoth")),
                ("existing", Loc.T("Solution_VariantExisting")),
                ("only", Loc.T("Solution_VariantOnly"))
            }, "both")
        })?.Text("variant");

        switch (variant)
        {
            case "both":
                NewPracticeAndSolution();
                break;

            case "existing":
                // The open file is offered as the practice only when its header type is ND-PSP.
                // Otherwise the field starts empty.
                SolutionForExistingPractice(Document?.Info is { Type: HeaderNumbering.PracticeTypeCode } ? Document.FilePath : null);
                break;

            case "only":
                SolutionOnly();
                break;
        }
    });

    /// <summary>Practice and solution together. The solution carries the title of the practice and says where it belongs.</summary>
    private void NewPracticeAndSolution()
    {
        FormValues? form = _dialogs.Form(Loc.T("Solution_VariantBoth"), new FormField[]
        {
            new FolderField("folder", Loc.T("New_Folder"), CurrentFolder ?? string.Empty),
            new TextField("title", Loc.T("Solution_PracticeTitle")),
            new TextField("language", Loc.T("New_Language"), AppState.Settings.NewDocument.Language),
            new CheckField("resources", Loc.T("Solution_PracticeResources"), AppState.Settings.NewDocument.AddResourcesFolder)
        },
        f => ValidateNew(f.Text("folder"), f.Text("title")),
        f =>
        {
            // The preview uses "…" in place of the id, which only exists once the practice is
            // written.
            PracticeReference reference = SolutionInfo.Derive(f.Text("folder"), "…", AppState.Settings.CourseNames);
            return Loc.F("Solution_PreviewBoth", f.Text("title"), SolutionInfo.Title(reference.Path, f.Text("title")), reference.Scope, reference.Path);
        });

        if (form == null)
        {
            return;
        }

        DocumentFactory factory = Factory;
        CreatedDocument practice = factory.Create(new NewDocumentRequest(
            DocumentKind.Practice,
            form.Text("folder"),
            form.Text("title"),
            form.Text("language").Trim(),
            form.Check("resources")));

        // The solution is derived from the practice that has just been written
        CreatedDocument solution = factory.CreateSolution(factory.PlanSolution(practice.FilePath), overwrite: false);
        ShowCreated(solution.FilePath);
    }

    /// <summary>A practice that already exists; the solution is only derived</summary>
    private void SolutionForExistingPractice(string? practice)
    {
        FormValues? form = _dialogs.Form(Loc.T("Solution_VariantExisting"), new FormField[]
        {
            new FileField("practice", Loc.T("Solution_PracticeFile"), practice ?? string.Empty, "Markdown (*.md)|*.md")
        },
        f => !File.Exists(f.Text("practice")) ? Loc.T("Solution_PracticeMissing") : Try(() => Factory.PlanSolution(f.Text("practice"))),
        f =>
        {
            SolutionPlan plan = Factory.PlanSolution(f.Text("practice"));
            return Loc.F("Solution_PreviewExisting", plan.Title, plan.Folder, plan.Practice.Scope, plan.Practice.Path, plan.Practice.Id, plan.Language);
        });

        if (form == null)
        {
            return;
        }

        DocumentFactory factory = Factory;
        CreatedDocument solution = factory.CreateSolution(factory.PlanSolution(form.Text("practice")), overwrite: false);
        ShowCreated(solution.FilePath);
    }

    /// <summary>Solution without practice. Scope, path and id come along exactly as they are typed.</summary>
    private void SolutionOnly()
    {
        FormValues? form = _dialogs.Form(Loc.T("Solution_VariantOnly"), new FormField[]
        {
            new FolderField("folder", Loc.T("New_Folder"), CurrentFolder ?? string.Empty),
            new TextField("title", Loc.T("New_DocTitle")),
            new TextField("language", Loc.T("New_Language"), AppState.Settings.NewDocument.Language),
            new TextField("scope", Loc.T("Solution_Scope"), CurrentFolder == null ? "n/a" : SolutionInfo.Derive(CurrentFolder, string.Empty, AppState.Settings.CourseNames).Scope),
            new TextField("path", Loc.T("Solution_Path"), CurrentFolder == null ? string.Empty : SolutionInfo.Derive(CurrentFolder, string.Empty, AppState.Settings.CourseNames).Path),
            new TextField("id", Loc.T("Solution_PracticeId"), string.Empty)
        },
        f => ValidateNew(f.Text("folder"), f.Text("title")));

        if (form == null)
        {
            return;
        }

        PracticeReference practice = new(form.Text("id").Trim(), form.Text("scope").Trim(), form.Text("path").Trim());
        CreatedDocument created = Factory.Create(new NewDocumentRequest(
            DocumentKind.Solution,
            form.Text("folder"),
            form.Text("title"),
            form.Text("language").Trim(),
            false,
            practice));
        ShowCreated(created.FilePath);
    }

    // The templates behind "New..."

    /// <summary>The installed templates, for the "New" menu</summary>
    public ObservableCollection<TemplateMenuItem> NewTemplates { get; }

    public bool HasTemplates => NewTemplates.Count > 0;

    /// <summary>Writes the recommended set into the user folder</summary>
    public static void SeedTemplates()
    {
        try
        {
            AppState.Templates.SeedUserFolder();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read-only profile must not stop the menu; it simply stays as it is
        }
    }

    private void RefreshTemplates()
    {
        NewTemplates.Clear();
        // Seeding comes before listing, so the templates written just now appear in the menu.
        // Seeding errors are swallowed so the menu can still fill.
        SeedTemplates();

        try
        {
            foreach (TemplateInfo info in AppState.Templates.ListAll())
            {
                NewTemplates.Add(new TemplateMenuItem(info));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = ex.Message;
        }

        OnPropertyChanged(nameof(HasTemplates));
    }

    [RelayCommand]
    private void NewBlank() => Run(() => NewDocumentWithText(Loc.T("New_BlankTitle"), string.Empty));

    /// <summary>Folder, title and the info that follows from them, for any text that is to become a document</summary>
    private void NewDocumentWithText(string title, string text)
    {
        FormValues? form = _dialogs.Form(title,
            new FormField[]
            {
                new FolderField("folder", Loc.T("New_Folder"), CurrentFolder ?? string.Empty),
                new TextField("title", Loc.T("New_DocTitle"), SuggestedTitle(text))
            },
            f => ValidateNew(f.Text("folder"), f.Text("title")),
            f => Loc.F("New_Preview", DocumentFactory.TargetPath(f.Text("folder"), f.Text("title"))));

        if (form == null)
        {
            return;
        }

        CreatedDocument created = Factory.CreateBlank(form.Text("folder"), form.Text("title"), text);
        ShowCreated(created.FilePath);
    }

    /// <summary>The level-1 heading without what is not allowed in a file name</summary>
    private static string SuggestedTitle(string text)
    {
        MdHeading? level1 = Headings.Parse(TextDocument.Parse(text)).FirstOrDefault(h => h.Level == 1);
        // Characters that a file name cannot hold are dropped from the first level-1 heading.
        // Example: "# Part 1: Intro?" gives "Part 1 Intro". Text without a level-1 heading gives
        // an empty title.
        return level1 == null ? string.Empty : new string(level1.Text.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
    }

    [RelayCommand]
    private void AiPrompt() => Run(() =>
    {
        // What is shown goes to the prompt, unsaved changes included
        string? shown = Document == null ? null : Editor?.Text;

        AiPromptResult? result = _dialogs.AiPrompt(Document?.Name, shown);
        if (result == null)
        {
            return;
        }

        // The line breaks follow the document's
        string newline = shown == null || shown.Contains("\r\n") ? "\r\n" : "\n";
        string text = AiMarkdown.WithNewLines(result.Text, newline);

        switch (result.Action)
        {
            case AiActions.Replace when Document != null && Editor is { } editor:
                // A document that ended with a line break still ends with one after the replace.
                // shown is not null here, because Document is checked in the case guard.
                editor.ReplaceAll(shown!.EndsWith('\n') ? text + newline : text);
                StatusText = Loc.T("Ai_Replaced");
                break;

            case AiActions.Insert when Document != null && Editor is { } editor:
                editor.InsertAtCaret(text);
                StatusText = Loc.T("Ai_Inserted");
                break;

            // A new document from the AI text gets one trailing line break in the document's
            // style.
            case AiActions.NewDocument:
                NewDocumentWithText(Loc.T("Ai_NewTitle"), text + newline);
                break;

            default:
                // Nothing is open, or there is no caret to insert at: the text goes to the clipboard
                ClipboardService.SetText(text);
                StatusText = Loc.T("Ai_Copied");
                break;
        }
    });

    [RelayCommand]
    private void AiSettings() => _dialogs.ShowAiSettings();

    [RelayCommand]
    private void NewFromTemplate(TemplateMenuItem? template) => Run(() =>
    {
        if (template == null)
        {
            return;
        }

        // A built-in kind keeps its own dialog; any other template asks for folder, title and language
        if (template.Kind is { } kind)
        {
            if (kind == DocumentKind.Solution)
            {
                NewSolution();
            }
            else
            {
                NewDocument(kind.ToString());
            }
            return;
        }

        FormValues? form = _dialogs.Form(Loc.F("New_FromTemplateTitle", template.Name),
            new FormField[]
            {
                new FolderField("folder", Loc.T("New_Folder"), CurrentFolder ?? string.Empty),
                new TextField("title", Loc.T("New_DocTitle")),
                new TextField("language", Loc.T("New_Language"), AppState.Settings.NewDocument.Language),
                new CheckField("resources", Loc.T("Settings_AddResources"))
            },
            f => ValidateNew(f.Text("folder"), f.Text("title")),
            f => Loc.F("New_Preview", DocumentFactory.TargetPath(f.Text("folder"), f.Text("title"))));

        if (form == null)
        {
            return;
        }

        CreatedDocument created = Factory.CreateFromTemplate(
            template.Info.Path, form.Text("folder"), form.Text("title"), form.Text("language").Trim(), form.Check("resources"));
        ShowCreated(created.FilePath);
    });

    [RelayCommand]
    private void ManageTemplates() => _dialogs.ShowTemplates(RefreshTemplates, () => Document == null ? null : Editor?.Text);

    /// <summary>Folder exists, the title is a valid file name, and no file with that name is there yet</summary>
    private static string? ValidateNew(string folder, string title)
    {
        // The order matters: a missing folder is reported before the title, and the title before a
        // clash. Only the first problem is returned.
        if (!Directory.Exists(folder))
        {
            return Loc.F("Log_FolderMissing", folder);
        }

        if (DocumentFactory.ValidateTitle(title) is { } problem)
        {
            return problem;
        }

        return File.Exists(DocumentFactory.TargetPath(folder, title)) ? Loc.T("New_Exists") : null;
    }

    /// <summary>A new document is selected and shown right away; the user is moving into it now</summary>
    private void ShowCreated(string path)
    {
        AfterWrite(path);
    }

    private static string KindName(DocumentKind kind) => Loc.Plain("Kind_" + kind);

    // Rename

    [RelayCommand]
    private void Rename() => Run(() =>
    {
        DocumentViewModel? current = Document;
        // The shown file is saved first, then every dirty tab in its folder, because link updates
        // can rewrite those files. Any cancel stops the rename.
        if (current == null || !EnsureSaved() || !EnsureAllSaved(Path.GetDirectoryName(current.FilePath)))
        {
            return;
        }

        DocumentRenamer renamer = new(AppState.Settings.ResourceFolderNameTemplate);
        string expected = renamer.ExpectedResourceFolder(current.FilePath);

        List<FormField> fields =
        [
            new TextField("name", Loc.T("Rename_NewName"), current.Name),
            new CheckField("title", Loc.T("Rename_UpdateTitle"), true),
            new CheckField("links", Loc.T("Rename_UpdateLinks"))
        ];

        // The resource folder is asked for only when the expected one is not there
        if (!Directory.Exists(expected))
        {
            List<(string, string)> choices =
            [
                (string.Empty, Loc.T("Rename_NoResourceFolder")),
                .. DocumentRenamer.CandidateResourceFolders(current.FilePath).Select(n => (n, n))
            ];
            fields.Add(new ChoiceField("resources", Loc.F("Rename_ResourceChoice", Path.GetFileName(expected)), choices, string.Empty));
        }

        // The validation builds the full plan, so a plan that would throw blocks OK with its
        // message.
        FormValues? form = _dialogs.Form(Loc.F("Rename_Title", current.Name), fields,
            f => Try(() => renamer.Plan(current.FilePath, f.Text("name"), Options(f))),
            null,
            null,
            null,
            Loc.T("Button_Preview"));

        if (form == null)
        {
            return;
        }

        // The plan is built again from the accepted values, not reused from the validation.
        RenamePlan plan = renamer.Plan(current.FilePath, form.Text("name"), Options(form));
        List<string> lines =
        [
            Loc.F("Rename_PlanFile", Path.GetFileName(plan.OldPath), Path.GetFileName(plan.NewPath)),
            plan.OldResourceFolder == null ? Loc.T("Rename_PlanNoFolder") : Loc.F("Rename_PlanFolder", Path.GetFileName(plan.OldResourceFolder), Path.GetFileName(plan.NewResourceFolder))
        ];
        lines.AddRange(plan.Messages);
        lines.AddRange(plan.IncomingLinks.Select(l => Loc.F("Rename_PlanLink", Path.GetFileName(l.FilePath), l.Line, l.Text)));

        List<PreviewFile> files =
        [
            PreviewFiles.From(plan.ContentEdit!, Loc.T("Rename_RenamedDocument")),
            .. plan.LinkEdits.Select(e => PreviewFiles.From(e, null))
        ];

        if (_dialogs.Preview(Loc.T("Rename_PreviewTitle"), files, lines, false, false, Loc.T("Rename_Execute")) == null)
        {
            return;
        }

        renamer.Execute(plan);

        _watcher?.Accept();
        // The tab is moved to the new path before the list refresh selects that path, so Activate
        // finds the existing tab and does not open a second one.
        ReplaceTab(plan.OldPath, plan.NewPath);
        AfterWrite(plan.NewPath);

        // This is a local function, so it sees expected and decides on every call whether the
        // resource choice applies.
        RenameOptions Options(FormValues f) => new(f.Check("title"), f.Check("links"), Directory.Exists(expected) ? null : f.Text("resources"));
    });

    // Löschen

    [RelayCommand]
    private void DeleteDocument() => Run(() =>
    {
        if (Document == null)
        {
            return;
        }

        DocumentDeleter deleter = new(AppState.Settings.ResourceFolderNameTemplate);
        DeletePlan plan = deleter.Plan(Document.FilePath);

        // What will go, so that the user can judge it, also when the file holds changes that have not been saved yet
        List<string> items = [];
        if (plan.ResourceFolder != null)
        {
            items.Add(Loc.F("Delete_ItemResources", Path.GetFileName(plan.ResourceFolder)));
        }
        if (plan.BackupFolder != null)
        {
            items.Add(Loc.F("Delete_ItemHistory", Path.GetFileName(plan.BackupFolder)));
        }
        if (Document.IsDirty)
        {
            items.Add(Loc.T("Delete_ItemDirty"));
        }

        // The plain question is used when there is nothing but the file to lose. Otherwise the
        // extra items are listed one per line.
        string question = items.Count == 0
            ? Loc.F("Delete_Confirm", Path.GetFileName(plan.DocumentPath))
            : Loc.F("Delete_ConfirmAll", Path.GetFileName(plan.DocumentPath), string.Join(Environment.NewLine, items) + Environment.NewLine);

        if (!_dialogs.Confirm(question))
        {
            return;
        }

        // The resource folder and the backup folder are removed only when the plan found them.
        // Everything goes through RecycleBin.Send.
        DocumentDeleter.Execute(plan, plan.ResourceFolder != null, plan.BackupFolder != null, RecycleBin.Send);

        SaveSettings(AppState.Settings.WithoutRecentFile(plan.DocumentPath));
        RefreshRecent();

        // The tab is closed even with unsaved changes, because the user was told about them in the
        // question.
        if (Find(plan.DocumentPath) is { } closing)
        {
            RemoveTab(closing);
        }
        AfterWrite(null);
        StatusText = Loc.F("Delete_Done", Path.GetFileName(plan.DocumentPath));
    });

    // Dokumenttyp

    [RelayCommand]
    private void MigrateDocType() => _dialogs.Info(Loc.T("Migrate_NotImplemented"));

    // Nummerierung

    [RelayCommand]
    private void NumberHeadings() => EditWithStart(Loc.Plain("Cmd_NumberHeadings"), (p, m) => DocumentOperations.PlanNumberHeadings(p, m, false));

    [RelayCommand]
    private void RemoveHeadingNumbers() => EditWithStart(Loc.Plain("Cmd_RemoveNumbers"), (p, m) => DocumentOperations.PlanRemoveHeadingNumbers(p, m, true));

    [RelayCommand]
    private void UpdateToc() => EditWithStart(Loc.Plain("Cmd_UpdateToc"), DocumentOperations.PlanUpdateToc);

    [RelayCommand]
    private void NumberFigures() => Edit(Loc.Plain("Cmd_NumberFigures"), p => DocumentOperations.PlanNumberFigures(p, true));

    // Images

    [RelayCommand]
    private void ImageFromClipboard() => Run(() =>
    {
        if (Document == null)
        {
            return;
        }
        if (!ClipboardService.ContainsImage())
        {
            _dialogs.Info(Loc.T("Image_NoImage"));
            return;
        }

        // Clipboard images always become PNG, starting from the name "screenshot".
        NewResourceImage(Document, Loc.T("Image_Title"), Loc.T("Image_Intro"), ResourceImages.DefaultName, ".png",
            path => ClipboardService.SaveImageAsPng(path));
    });

    [RelayCommand]
    private void ImageFromFile() => Run(() =>
    {
        if (Document == null)
        {
            return;
        }
        if (SnippetService.ClipboardFilePath() is not { } source)
        {
            _dialogs.Info(Loc.T("ImageFile_NoFile"));
            return;
        }

        CopyImageToResources(Document, source, Loc.T("ImageFile_Title"));
    });

    /// <summary>Copies an image into the document's resource folder, under a free name, and asks about the link</summary>
    private void CopyImageToResources(DocumentViewModel doc, string source, string title)
    {
        if (!ResourceImages.IsImage(source))
        {
            _dialogs.Info(Loc.F("ImageFile_NotImage", Path.GetFileName(source), string.Join(", ", ResourceImages.ImageExtensions)));
            return;
        }

        // The extension is made lower case. overwrite false makes the copy throw if the file has
        // appeared since the form was checked.
        NewResourceImage(doc, title, Loc.F("ImageFile_Intro", source), ResourceImages.NameOf(source), Path.GetExtension(source).ToLowerInvariant(),
            target => File.Copy(source, target, overwrite: false));
    }

    /// <summary>Ob ein Pfad schon im Ressourcenordner der Datei liegt</summary>
    private static bool IsInResourceFolder(DocumentViewModel doc, string path)
    {
        // The resource folder itself and any folder below it both count. Example: "Res\img\a.png"
        // counts, "Res2\a.png" does not.
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ResourceFolder(doc)));
        string directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
        return string.Equals(directory, folder, StringComparison.OrdinalIgnoreCase) ||
               directory.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Asks for a name, writes the image into the document's resource folder and inserts the link on request</summary>
    private void NewResourceImage(DocumentViewModel doc, string title, string intro, string defaultName, string extension, Action<string> write)
    {
        string folder = DocumentFolder.ResourceFolderPath(doc.FilePath, AppState.Settings.ResourceFolderNameTemplate);
        // The names are read once, before the form, and every name suggestion below is worked out
        // from this snapshot.
        List<string> existing = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).Select(Path.GetFileName).ToList()!
            : [];

        FormValues? form = _dialogs.Form(title,
            new FormField[]
            {
                new TextField("name", Loc.T("Image_Name"), defaultName),
                new CheckField("insert", Loc.T("Image_InsertLink"), true)
            },
            f => !File.Exists(Path.Combine(folder, ResourceImages.NextFileName(existing, f.Text("name"), extension)))
                ? null
                : Loc.F("Image_Exists", ResourceImages.NextFileName(existing, f.Text("name"), extension)),
            f => Loc.F("Image_Preview", ResourceImages.NextFileName(existing, f.Text("name"), extension)),
            intro + Environment.NewLine + Environment.NewLine + Loc.F("Image_TargetFolder", folder),
            null,
            Loc.T("Image_Save"));

        if (form == null)
        {
            return;
        }

        // The folder is created only after the form is accepted, so a cancel leaves nothing
        // behind.
        Directory.CreateDirectory(folder);
        string name = ResourceImages.NextFileName(existing, form.Text("name"), extension);
        string path = Path.Combine(folder, name);
        write(path);
        _watcher?.Accept();

        StatusText = Loc.F("Image_Saved", path);
        if (form.Check("insert"))
        {
            InsertImage(path);
        }
    }

    [RelayCommand]
    private void InsertImageFromPath() => Run(() =>
    {
        if (Document == null || Editor == null)
        {
            return;
        }

        // A file path on the clipboard comes first; otherwise the picker starts in the resource folder,
        // or in the document's folder when there is no resource folder yet
        string resourceFolder = ResourceFolder(Document);
        // A file path on the clipboard is used without showing the picker.
        string? path = SnippetService.ClipboardFilePath()
                       ?? SnippetService.PickImage(Directory.Exists(resourceFolder)
                           ? resourceFolder
                           : Path.GetDirectoryName(Document.FilePath));
        if (path == null)
        {
            return;
        }

        // An image from outside the folder is copied there and linked from the copy. It is never
        // linked at its original place.
        if (!IsInResourceFolder(Document, path))
        {
            // Images from elsewhere are copied into the resource folder first
            CopyImageToResources(Document, path, Loc.T("ImagePath_Title"));
            return;
        }

        if (_dialogs.Confirm(Loc.F("ImagePath_InFolder", Path.GetFileName(path))))
        {
            InsertImage(path);
        }
    });

    private void InsertImage(string path)
    {
        if (Editor == null)
        {
            return;
        }

        if (!Layout.ShowEditor)
        {
            Layout.ShowEditor = true;
        }

        Editor.InsertBlockAtCaret(Snippets.Image(path, Document == null ? null : Path.GetDirectoryName(Document.FilePath)), false);
        StatusText = Loc.F("Image_Inserted", Path.GetFileName(path));
    }

    [RelayCommand]
    private void NumberFiguresWithoutToc() => Edit(Loc.Plain("Cmd_NumberFiguresNoToc"), p => DocumentOperations.PlanNumberFigures(p, false));

    /// <summary>A numbering that asks for the start once when neither the start comment nor the marks are there</summary>
    private void EditWithStart(string title, Func<string, NumberingStart, DocumentEdit> plan) => Edit(title, path =>
    {
        try
        {
            return plan(path, NumberingStart.Default);
        }
        catch (NumberingStartNotFoundException ex)
        {
            // Declining the start question throws OperationCanceledException, which Run swallows
            // as a cancel.
            NumberingStart start = AskStart(ex.Message) ?? throw new OperationCanceledException();
            return plan(path, start);
        }
    });

    /// <summary>Asks where the numbering starts: at a section or at a heading</summary>
    private NumberingStart? AskStart(string problem)
    {
        // The sections and headings of the open document
        DocumentInfo? info = Document?.Info;
        if (info == null)
        {
            return null;
        }

        List<(string Tag, string Label)> entries = info.Sections
            .Select(s => ("S:" + s.Name, Loc.F("Start_Section", s.Name)))
            .ToList();
        // Heading lines are stored with a plus one, and the tag starts with "L:". Example: h.Line
        // 4 gives "L:5", and the parse below reads 5 back. Sections use "S:" and the name.
        entries.AddRange(info.Headings.Select(h => ("L:" + (h.Line + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Loc.F("Start_Heading", h.Line + 1, new string('#', h.Level), h.Text))));

        if (entries.Count == 0)
        {
            return null;
        }

        // The value of the choice is the tag, its label is what is shown
        FormValues? form = _dialogs.Form(Loc.T("Start_Title"), new FormField[]
        {
            new ChoiceField("start", Loc.T("Start_Label"), entries, entries[0].Tag)
        }, null, null, problem, null, null);

        // A null or empty answer means no start was given. Anything else is split on the
        // two-character prefix.
        return form?.Text("start") switch
        {
            null or "" => null,
            { } tag when tag.StartsWith("S:", StringComparison.Ordinal) => new NumberingStart { SectionName = tag[2..] },
            { } tag => new NumberingStart { Line = int.Parse(tag[2..], System.Globalization.CultureInfo.InvariantCulture), SectionName = null }
        };
    }

    /// <summary>A changing operation on the current document: preview, then commit</summary>
    private void Edit(string title, Func<string, DocumentEdit> plan) => Run(() =>
    {
        // The plan reads the file on disk, so unsaved edits have to be saved first. Declining
        // stops the operation.
        if (Document == null || !EnsureSaved())
        {
            return;
        }

        DocumentEdit edit = plan(Document.FilePath);
        // An edit that changes nothing shows its messages and writes nothing.
        if (!edit.Changed)
        {
            _dialogs.Info(string.Join(Environment.NewLine, edit.Messages));
            return;
        }

        if (_dialogs.Preview(title, new[] { PreviewFiles.From(edit, null) }, edit.Messages, false, false) == null)
        {
            return; // Preview canceled
        }

        // Commit runs only after the preview is confirmed. AfterWrite then reloads the shown tab.
        OperationResult result = DocumentOperations.Commit(edit);
        StatusText = title + ": " + string.Join(" ", result.Messages);
        AfterWrite();
    });

    // Save points

    private void WithStore(Action<SavePointStore> action) => Run(() =>
    {
        // Save point actions work on the saved file, so unsaved edits are saved or dropped first.
        if (Document == null || !EnsureSaved())
        {
            return;
        }

        action(Document.Store);
        AfterWrite();
    });

    /// <summary>The save point that is shown in the list right now, for the actions on one of them</summary>
    private void WithSelected(Action<SavePointStore, SavePoint> action) => WithStore(store =>
    {
        // With no row selected, the action does nothing, but AfterWrite still runs.
        if (Document?.SelectedSavePoint is { } row)
        {
            action(store, row.SavePoint);
        }
    });

    [RelayCommand]
    private void AddSavePoint() => WithStore(store =>
    {
        string? comment = _dialogs.Ask(Loc.T("SP_AddTitle"), Loc.T("SP_AddPrompt"));
        if (comment == null)
        {
            return;
        }

        SavePoint added = store.Add(comment);
        StatusText = Loc.F("SP_Added", added.Index, added.FileName);
    });

    [RelayCommand]
    private void PreviousSavePoint() => WithStore(store =>
    {
        SavePoint? moved = store.Previous();
        StatusText = moved != null
            ? Loc.F("SP_Switched", moved.Index, moved.FileName)
            : Loc.T("SP_NoOlder");
    });

    [RelayCommand]
    private void NextSavePoint() => WithStore(store =>
    {
        SavePoint? moved = store.Next();
        StatusText = moved != null
            ? Loc.F("SP_Switched", moved.Index, moved.FileName)
            : Loc.T("SP_NoNewer");
    });

    [RelayCommand]
    private void SwitchToSavePoint() => WithSelected((store, selected) =>
    {
        store.SwitchTo(selected);
        StatusText = Loc.F("SP_Switched", selected.Index, selected.FileName);
    });

    [RelayCommand]
    private void RestoreSavePoint() => WithSelected((store, selected) =>
    {
        SavePoint restored = store.Restore(selected);
        StatusText = Loc.F("SP_Restored", selected.Index, restored.Index);
    });

    [RelayCommand]
    private void ResetToSavePoint() => WithSelected((store, selected) =>
    {
        // This counts the points newer than the chosen one, so the confirmation can say how many
        // the reset removes.
        int later = store.List().Count(x => x.Index > selected.Index);
        if (!_dialogs.Confirm(Loc.F("SP_ResetConfirm",
            selected.Index,
            selected.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            later)))
        {
            return;
        }

        IReadOnlyList<SavePoint> removed = store.ResetTo(selected);
        StatusText = Loc.F("SP_Reset_Log", selected.Index, removed.Count);
    });

    [RelayCommand]
    private void CompareSavePoint() => Run(() =>
    {
        SavePointRow? row = Document?.SelectedSavePoint;
        if (row == null)
        {
            return;
        }

        // The save point content on the left, the file that currently exists on the right
        string old = File.ReadAllText(row.SavePoint.FilePath);
        string current = File.ReadAllText(Document!.FilePath);
        _dialogs.Preview(
            Loc.F("SP_CompareTitle", row.Index),
            new[] { new PreviewFile(Document.FilePath, old, current, Loc.F("SP_CompareInfo", row.Index)) },
            Array.Empty<string>(),
            false,
            true);
    });

    [RelayCommand]
    private void CleanupSavePoints() => WithStore(store =>
    {
        // Two fields; empty means no limit, anything that is not a number asks again
        FormValues? form = _dialogs.Form(Loc.T("SP_CleanupTitle"),
            new FormField[]
            {
                new TextField("days", Loc.T("SP_CleanupDays"), "30"),
                new TextField("keep", Loc.T("SP_CleanupKeep"), "20")
            },
            f => ParseOptional(f.Text("days"), out _) && ParseOptional(f.Text("keep"), out _) ? null : Loc.T("SP_CleanupInvalid"),
            f =>
            {
                _ = ParseOptional(f.Text("days"), out int? days);
                _ = ParseOptional(f.Text("keep"), out int? keep);
                // The true argument asks Cleanup for a dry run: the preview shows how many would
                // go without removing any.
                return Loc.F("SP_CleanupPreview", store.Cleanup(days, keep, true).Count, store.List().Count);
            });

        if (form == null)
        {
            return;
        }

        _ = ParseOptional(form.Text("days"), out int? olderThan);
        _ = ParseOptional(form.Text("keep"), out int? keepNewest);
        StatusText = Loc.F("SP_CleanedUp", store.Cleanup(olderThan, keepNewest, false).Count);
    });

    private static bool ParseOptional(string text, out int? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        // Empty text means no limit (null). Negative numbers and non-numbers fail, so the form
        // asks again. The parse follows the current culture.
        if (int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out int number) && number >= 0)
        {
            value = number;
            return true;
        }
        return false;
    }

    // Bulk

    [RelayCommand]
    private void BulkSetHeaderField() => Bulk(Loc.Plain("Menu_HeaderSettings"), () =>
    {
        FormValues? form = _dialogs.Form(Loc.Plain("Menu_HeaderSettings"), new FormField[]
        {
            new ChoiceField("key", Loc.T("Bulk_Field"), new[] { "Author", "Web", "Mail", "Version", "Language", "Type", "DateLastChanged" }.Select(k => (k, k)).ToList(), "Version"),
            new TextField("value", Loc.T("Bulk_FieldValue"))
        },
        null,
        null,
        Loc.F("Bulk_Intro", CurrentFolder!),
        null,
        Loc.T("Button_Preview"));

        // CurrentFolder cannot be null here, because Bulk returns before calling plan when it is.
        return form == null ? null : BulkModifier.PlanSetHeaderField(CurrentFolder!, form.Text("key"), form.Text("value"));
    });

    private void Bulk(string title, Func<BulkPlan?> plan) => Run(() =>
    {
        // Every dirty tab in the folder is saved first, because the bulk plan reads the files from
        // disk.
        if (CurrentFolder == null || !EnsureAllSaved(CurrentFolder))
        {
            return;
        }
        BulkPlan? bulkPlan = plan();
        if (bulkPlan == null)
        {
            return; // Form canceled
        }

        // Only the files that change are previewed and written
        List<PreviewFile> changed = bulkPlan.Changed.Select(f => PreviewFiles.From(f.Edit, Loc.F("Bulk_Count", f.Count))).ToList();
        List<string> lines = [
            Loc.F("Bulk_PlanSummary", changed.Count, BulkModifier.Documents(CurrentFolder!).Count),
            .. bulkPlan.Skipped
        ];

        if (changed.Count == 0)
        {
            _dialogs.Info(string.Join(Environment.NewLine, lines));
            return;
        }

        lines.Add(Loc.T("Bulk_BackupNote"));
        IReadOnlyList<PreviewFile>? confirmed = _dialogs.Preview(title, changed, lines, true, false);
        // Files the user unticks are left alone. Unticking every file cancels like the cancel
        // button.
        if (confirmed == null || confirmed.Count == 0)
        {
            return; // Canceled or left empty
        }

        BulkResult result = new BulkModifier().Execute(bulkPlan, confirmed.Select(f => f.Path));
        StatusText = title + ": " + string.Join(" ", result.Messages);
        AfterWrite();
    });

    // Text and table

    [RelayCommand]
    private void InsertQuotedClipboard() => Run(() =>
    {
        if (Document == null || Editor == null)
        {
            return;
        }

        string text = ClipboardService.GetTextOrFile();
        // Text that is only whitespace counts as empty.
        if (text.Trim().Length == 0)
        {
            _dialogs.Info(Loc.T("Insert_QuotedEmpty"));
            return;
        }

        if (!Layout.ShowEditor)
        {
            Layout.ShowEditor = true;
        }

        string snippet = Snippets.InlineCode(text);
        Editor.InsertAtCaret(snippet);
        StatusText = Loc.F("Insert_QuotedDone", snippet.Length);
    });

    [RelayCommand]
    private void InsertTable() => Run(() =>
    {
        if (Document == null || Editor == null)
        {
            return;
        }

        FormValues? form = _dialogs.Form(Loc.T("Table_Title"),
            new FormField[]
            {
                new TextField("columns", Loc.T("Table_Columns"), Loc.T("Table_ColumnsInitial")),
                new TextField("rows", Loc.T("Table_Rows"), "3")
            },
            v => Snippets.TableColumns(v.Text("columns")).Count == 0 ? Loc.T("Table_NoColumns")
               : Rows(v) == null ? Loc.T("Table_BadRows") : null,
            v =>
            {
                IReadOnlyList<string> columns = Snippets.TableColumns(v.Text("columns"));
                if (columns.Count == 0 || Rows(v) is not { } rows)
                {
                    return null;
                }
                // The preview shows at most three rows and adds "…" when more were asked for.
                // Example: 10 rows shows 3 plus the ellipsis.
                return Snippets.Table(columns, Math.Min(rows, 3)) + (rows > 3 ? "\r\n…" : string.Empty);
            },
            Loc.T("Table_Intro"),
            null,
            Loc.T("Table_Ok"));

        if (form == null)
        {
            return;
        }

        IReadOnlyList<string> cols = Snippets.TableColumns(form.Text("columns"));
        if (cols.Count == 0 || Rows(form) is not { } amount)
        {
            return;
        }

        if (!Layout.ShowEditor)
        {
            Layout.ShowEditor = true;
        }
        Editor.InsertBlockAtCaret(Snippets.Table(cols, amount), true);
        StatusText = Loc.F("Table_Done", cols.Count, amount);
    });

    /// <summary>The amount of rows, when it is between 1 and 1000</summary>
    internal static int? Rows(FormValues v) =>
        int.TryParse(v.Text("rows").Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int rows) && rows is >= 1 and <= 1000
            ? rows
            : null;

    [RelayCommand]
    private void InsertTableFromText() => Run(InsertTableFromTextCore);

    // Footnotes and definitions

    [RelayCommand]
    private void InsertFootnote() => Run(() =>
    {
        if (Document == null || Editor == null)
        {
            return;
        }

        string text = Editor.Text;
        // Labels in use are compared without regard to case, so "Note" clashes with "note".
        HashSet<string> used = new(Footnotes.Labels(text), StringComparer.OrdinalIgnoreCase);

        FormValues? form = _dialogs.Form(Loc.T("Footnote_Title"),
            new FormField[]
            {
                new TextField("name", Loc.T("Footnote_Name"), Footnotes.NextLabel(text)),
                new TextField("text", Loc.T("Footnote_Text")),
            },
            v =>
            {
                string label = Footnotes.Label(v.Text("name"));
                if (label.Length == 0)
                {
                    return Loc.T("Footnote_NoName");
                }
                if (used.Contains(label))
                {
                    return Loc.F("Footnote_Exists", label);
                }
                return v.Text("text").Trim().Length != 0 ? null : Loc.T("Footnote_NoText");
            },
            v =>
            {
                string label = Footnotes.Label(v.Text("name"));
                return label.Length == 0 ? null : Loc.F("Footnote_Preview", "[^" + label + "]", "[^" + label + "]: " + v.Text("text").Trim());
            },
            Loc.T("Footnote_Intro"),
            null,
            Loc.T("Footnote_Ok"));

        // The label is checked again after the form, because an empty label has no place to go.
        if (form == null || Footnotes.Label(form.Text("name")).Length == 0)
        {
            return;
        }

        if (!Layout.ShowEditor)
        {
            Layout.ShowEditor = true;
        }

        // The insert works on the whole editor text and the selection, and then puts the text and
        // the caret back in one step.
        FootnoteInsert result = Footnotes.Insert(Editor.Text, Editor.SelectionStart, Editor.SelectionLength, form.Text("name"), form.Text("text"));
        Editor.ApplyText(result.Text, result.Caret);
        StatusText = result.AddedSections.Count == 0
            ? Loc.F("Footnote_Done", result.Label)
            : Loc.F("Footnote_DoneSections", result.Label, string.Join(", ", result.AddedSections));
    });

    [RelayCommand]
    private void InsertDefinition() => Run(() =>
    {
        if (Document == null || Editor == null)
        {
            return;
        }

        FormValues? form = _dialogs.Form(Loc.T("Definition_Title"),
            new FormField[]
            {
                new TextField("term", Loc.T("Definition_Term")),
                new TextField("explanation", Loc.T("Definition_Explanation")),
            },
            v => v.Text("term").Trim().Length == 0 ? Loc.T("Definition_NoTerm")
               : v.Text("explanation").Trim().Length == 0 ? Loc.T("Definition_NoExplanation") : null,
            v => v.Text("term").Trim().Length == 0 ? null : Definitions.Entry(v.Text("term"), v.Text("explanation")),
            Loc.T("Definition_Intro"),
            null,
            Loc.T("Definition_Ok"));

        if (form == null || form.Text("term").Trim().Length == 0)
        {
            return;
        }

        if (!Layout.ShowEditor)
        {
            Layout.ShowEditor = true;
        }
        Editor.InsertBlockAtCaret(Definitions.Entry(form.Text("term"), form.Text("explanation")), true);
        StatusText = Loc.F("Definition_Done", form.Text("term").Trim());
    });

    [RelayCommand]
    private void OpenMathJax() => OpenUrl(MathJaxPatterns.Site);

    public static string MathName(string id) => Loc.T("Math_Name_" + id);

    [RelayCommand]
    private void InsertMathJax(string? parameter) => Run(() =>
    {
        // "ChemicalReaction|sample" from the menu, the id and whether there is to be a sample given
        string[]? parts = parameter?.Split('|');
        // The parameter must split into exactly two parts, id and mode. Anything else does
        // nothing.
        if (parts is not [{ } id, { } mode] || Document == null || Editor == null)
        {
            return;
        }

        if (!Layout.ShowEditor)
        {
            Layout.ShowEditor = true;
        }

        // Only the exact word "sample" inserts a sample. Any other mode inserts a skeleton.
        bool sample = mode == "sample";
        string text = MathJaxPatterns.Snippet(id, sample);
        if (MathJaxPatterns.Find(id).Inline)
        {
            Editor.InsertAtCaret(text);
        }
        else
        {
            Editor.InsertBlockAtCaret(text, false);
        }
        StatusText = Loc.F(sample ? "Math_InsertedSample" : "Math_InsertedSkeleton", MathName(id));
    });

    // Search and replace

    [RelayCommand]
    private void Search()
    {
        // The search panel lives in the editor, so the editor is shown first
        if (Document != null && Editor != null)
        {
            Layout.ShowEditor = true;
            Editor.ShowSearch();
        }
    }

    [RelayCommand]
    private void Replace()
    {
        if (Document != null && Editor != null)
        {
            Layout.ShowEditor = true;
            Editor.ShowReplace();
        }
    }

    // Snippets, references and diagrams

    /// <summary>One formatting snippet from <c>Assets/Snippets/Formatting</c>, at the caret</summary>
    [RelayCommand]
    private void InsertSnippet(string? name) => Run(() =>
    {
        if (name == null || Document == null || Editor == null)
        {
            return;
        }

        if (!Layout.ShowEditor)
        {
            Layout.ShowEditor = true;
        }
        string text = SnippetService.Build(name);
        Editor.InsertBlockAtCaret(text, false);
        StatusText = Loc.F("Snippet_Inserted", name, text.Length);
    });

    /// <summary>A link to a heading of this document, with the exact anchor</summary>
    [RelayCommand]
    private void InsertInternalReference() => Run(() =>
    {
        if (Document == null || Editor == null)
        {
            return;
        }

        IReadOnlyList<ReferenceTarget> targets = InternalReferences.Targets(TextDocument.Parse(Editor.Text));
        if (targets.Count == 0)
        {
            _dialogs.Info(Loc.T("Ref_NoHeadings"));
            return;
        }

        ReferenceTarget? chosen = _dialogs.PickReference(targets);
        if (chosen == null)
        {
            return;
        }

        if (!Layout.ShowEditor)
        {
            Layout.ShowEditor = true;
        }
        Editor.InsertAtCaret(chosen.Link);
        StatusText = Loc.F("Ref_Inserted", chosen.Link);
    });

    /// <summary>A mermaid diagram of the given kind, as a skeleton or as a sample</summary>
    [RelayCommand]
    private void InsertMermaid(string? parameter) => Run(() =>
    {
        // "flowchart|skeleton" from the menu, the diagram kind and whether there is to be a sample given
        string[]? parts = parameter?.Split('|');
        if (parts is not [{ } id, { } mode] || Document == null || Editor == null)
        {
            return;
        }

        if (!Layout.ShowEditor)
        {
            Layout.ShowEditor = true;
        }
        Editor.InsertBlockAtCaret(MermaidDiagrams.Fenced(id, mode == "sample"), false);
        StatusText = Loc.F(mode == "sample" ? "Mermaid_InsertedSample" : "Mermaid_InsertedSkeleton", MermaidDiagrams.Find(id).Name);
    });

    /// <summary>The right context menu's "Image width...". The percentage comes in when it has been asked for already, so that nothing is asked twice.</summary>
    public void SetImageWidth(string imagePath, int occurrence, int? percent) => Run(() =>
    {
        if (Document == null || Editor == null)
        {
            return;
        }

        // occurrence picks which of several tags with the same image is meant. If no tag is found,
        // nothing is asked.
        ImgTag? tag = ImageWidths.Locate(Editor.Text, Document.FilePath, imagePath, occurrence);
        if (tag == null)
        {
            _dialogs.Info(Loc.F("Image_WidthNoTag", Path.GetFileName(imagePath)));
            return;
        }

        // A percentage passed in by the caller skips the question.
        percent ??= Ask();
        if (percent == null)
        {
            return;
        }

        string before = Editor.Text.Substring(tag.Start, tag.Length);
        string after = ImageWidths.WithWidth(before, percent.Value);
        if (after == before)
        {
            StatusText = Loc.F("Image_WidthUnchanged", Path.GetFileName(imagePath), percent.Value);
            return;
        }

        // Saved right away only when there were no unsaved changes before
        bool unsaved = Document.IsDirty;
        Editor.ReplaceRange(tag.Start, tag.Length, after);
        if (!unsaved)
        {
            // A file that was clean is saved at once, so the change reaches the preview. A file
            // that already had edits is left for the user to save.
            SaveCommand.Execute(null);
        }
        StatusText = Loc.F(unsaved ? "Image_WidthSetUnsaved" : "Image_WidthSet", Path.GetFileName(imagePath), percent.Value);

        // The percentage is in range - ImageWidths.ParsePercent has been through it already
        int? Ask()
        {
            // The tag's current width is offered first, or 100 when it has none. A rejected answer
            // is offered again.
            string suggestion = tag.WidthPercent?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "100";
            while (true)
            {
                string? answer = _dialogs.Ask(Loc.T("Image_WidthTitle"), Loc.F("Image_WidthPrompt", Path.GetFileName(imagePath)), suggestion);
                if (answer == null)
                {
                    return null;
                }
                if (ImageWidths.ParsePercent(answer) is { } value)
                {
                    return value;
                }
                _dialogs.Error(Loc.F("Image_WidthInvalid", answer, ImageWidths.Min, ImageWidths.Max));
                suggestion = answer;
            }
        }
    });

    /// <summary>The right context menu's "Shadow": switch the image's shadow on or off</summary>
    public void SetImageShadow(string imagePath, int occurrence, bool shadow, bool profileShadow) => Run(() =>
    {
        if (Document == null || Editor == null)
        {
            return;
        }

        ImgTag? tag = ImageWidths.Locate(Editor.Text, Document.FilePath, imagePath, occurrence);
        if (tag == null)
        {
            _dialogs.Info(Loc.F("Image_ShadowNoTag", Path.GetFileName(imagePath)));
            return;
        }

        string before = Editor.Text.Substring(tag.Start, tag.Length);
        string after = ImageWidths.WithShadow(before, shadow, profileShadow);
        // An unchanged tag returns quietly, without saving and without a status.
        if (after == before)
        {
            return;
        }

        bool unsaved = Document.IsDirty;
        Editor.ReplaceRange(tag.Start, tag.Length, after);
        if (!unsaved)
        {
            SaveCommand.Execute(null);
        }

        StatusText = Loc.F(
            shadow
                ? (unsaved ? "Image_ShadowOnUnsaved" : "Image_ShadowOn")
                : (unsaved ? "Image_ShadowOffUnsaved" : "Image_ShadowOff"),
            Path.GetFileName(imagePath));
    });

    /// <summary>Opens the diagram source an image points at</summary>
    public void EditDiagramOfImage(string diagramPath) => Run(() =>
    {
        if (Document == null)
        {
            return;
        }

        EditDiagramAt(diagramPath, insert: false);
    });

    [RelayCommand]
    private void OpenDiagramsNet() => OpenUrl(DrawIoFiles.WebApp);

    [RelayCommand]
    private void NewDiagram() => Run(() =>
    {
        if (Document == null)
        {
            return;
        }

        string folder = ResourceFolder(Document);
        List<string> existing = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).Select(Path.GetFileName).ToList()!
            : [];

        FormValues? form = _dialogs.Form(Loc.T("DrawIo_NewTitle"),
            new FormField[]
            {
                new TextField("name", Loc.T("DrawIo_Name"), DrawIoFiles.DefaultName),
                new CheckField("insert", Loc.T("DrawIo_InsertPng"), true)
            },
            f => File.Exists(Path.Combine(folder, DrawIoFiles.NextFileName(existing, f.Text("name"))))
                ? Loc.F("Image_Exists", DrawIoFiles.NextFileName(existing, f.Text("name")))
                : null,
            f => Loc.F("DrawIo_NewPreview", DrawIoFiles.NextFileName(existing, f.Text("name")), Path.GetFileName(DrawIoFiles.PngPath(DrawIoFiles.NextFileName(existing, f.Text("name"))))),
            Loc.F("DrawIo_NewIntro", folder),
            null,
            Loc.T("DrawIo_Open"));

        if (form == null)
        {
            return;
        }

        EditDiagramAt(Path.Combine(folder, DrawIoFiles.NextFileName(existing, form.Text("name"))), form.Check("insert"));
    });

    [RelayCommand]
    private void EditDiagram() => Run(() =>
    {
        if (Document == null)
        {
            return;
        }

        if (PickDiagram() is { } path)
        {
            EditDiagramAt(path, insert: false);
        }
    });

    /// <summary>Opens a diagram source in the dialog and handles saving, cancelling and closing for every entry point</summary>
    private void EditDiagramAt(string path, bool insert)
    {
        (DiagramResult result, string? error) = _dialogs.Diagram(path, false);

        // The editor failed before anything was saved, and the user has to be told
        if (error != null && !result.Saved)
        {
            _dialogs.Error(error);
            return;
        }

        // An exported PNG is what updates the preview
        if (result.PngPath != null)
        {
            DiagramWritten(result.PngPath, insert);
        }
        else if (result.Saved)
        {
            StatusText = Loc.F("DrawIo_Saved", path);
        }
    }

    /// <summary>The PNG has been written; it is inserted, or the preview shows the new one</summary>
    private void DiagramWritten(string png, bool insert)
    {
        _watcher?.Accept();
        if (insert)
        {
            InsertImage(png);
        }
        else
        {
            PreviewService?.RefreshPreview();
        }
        StatusText = Loc.F("DrawIo_PngSaved", png);
    }

    /// <summary>Asks for a diagram source file</summary>
    private string? PickDiagram()
    {
        // The resource folder when there is one, the document's folder otherwise
        string folder = ResourceFolder(Document!);
        return _dialogs.PickFile(Loc.T("DrawIo_PickTitle"), Loc.T("DrawIo_PickFilter"),
            Directory.Exists(folder) ? folder : Path.GetDirectoryName(Document!.FilePath));
    }

    /// <summary>The document's resource folder, the way image insert puts it</summary>
    private static string ResourceFolder(DocumentViewModel doc) => DocumentFolder.ResourceFolderPath(doc.FilePath, AppState.Settings.ResourceFolderNameTemplate);

    private void OpenUrl(Uri url)
    {
        try
        {
            _dialogs.OpenWithShell(url.AbsoluteUri);
        }
        // Browser failed - not the dialog
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            _dialogs.Error(Loc.F("Help_LinkFailed", url.AbsoluteUri));
        }
    }

    [RelayCommand]
    private void OpenMermaidLive() => OpenUrl(MermaidDiagrams.LiveEditor);

    // Einstellungen: die Optionen des Dialogs, Software-Update und Software-Lizenzen

    [RelayCommand]
    private void Settings()
    {
        if (_dialogs.ShowSettings())
        {
            RefreshRecent();
            // The templates folder may have changed, and the "New" menu lists its templates.
            RefreshTemplates();
            OnSettingsSaved();
        }
    }

    [RelayCommand]
    private void Setup()
    {
        _dialogs.ShowSetup(false);
        OnSettingsSaved();
    }

    // Formatierung, Schrift- und Hintergrundfarben, Sonderzeichen, Tastenkombinationen

    /// <summary>A format command from the toolbar or the menu: "bold", or "color:#c0392b" for a colour</summary>
    [RelayCommand]
    private void FormatText(string? style)
    {
        if (Document == null || Editor == null || style == null)
        {
            return;
        }

        switch (style)
        {
            // "color" alone repeats the last one; the colour row itself carries its own colour
            case "color":
            // "color" alone reuses the last colour, while "color:<css>" uses the given one. A
            // value found in the palette becomes the new last colour. An unknown value is still
            // applied, but it is not remembered.
            case { } when style.StartsWith("color:", StringComparison.Ordinal):
                string css = style == "color" ? LastTextColor.Css : style["color:".Length..].Trim();
                if (css.Length > 0 && TextColors.Find(css) is { } picked)
                {
                    LastTextColor = picked;
                }
                // An empty CSS value is passed as null.
                Editor.FormatSelection(InlineStyle.Color, css.Length == 0 ? null : css);
                break;

            default:
                InlineStyle? chosen = style switch
                {
                    "normal" => InlineStyle.Normal,
                    "italic" => InlineStyle.Italic,
                    "bold" => InlineStyle.Bold,
                    "boldItalic" => InlineStyle.BoldItalic,
                    "underline" => InlineStyle.Underline,
                    "strikethrough" => InlineStyle.Strikethrough,
                    "highlight" => InlineStyle.Highlight,
                    _ => null
                };
                // An unknown style name does nothing.
                if (chosen is { } inlineStyle)
                {
                    Editor.FormatSelection(inlineStyle, null);
                }
                break;
        }
    }

    /// <summary>The colour the next one is applied with, as it is shown on the colour button's tooltip</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LastTextColorTip))]
    private TextColor _lastTextColor;

    /// <summary>The tooltip of the colour button: the colour's name and its CSS value</summary>
    public string LastTextColorTip => Loc.F("Fmt_ColorTip", ColorName(LastTextColor), LastTextColor.Css);

    /// <summary>The localized name of a palette colour, for the tooltips</summary>
    public static string ColorName(TextColor color) => Loc.T("Color_" + color.Key);

    /// <summary>An emoji shortcode, inserted at the caret and not selected</summary>
    [RelayCommand]
    private void InsertEmoji(string? shortcode)
    {
        Run(() =>
        {
            if (Document == null || Editor == null || string.IsNullOrWhiteSpace(shortcode))
            {
                return;
            }

            if (!Layout.ShowEditor)
            {
                Layout.ShowEditor = true;
            }
            // Colons and spaces at both ends are stripped and then added back once. Example: "
            // :smile: " gives ":smile:".
            string text = ":" + shortcode.Trim(':', ' ') + ":";
            Editor.InsertAtCaret(text);
            StatusText = Loc.F("Emoji_Done", text);
        });
    }

    /// <summary>The editor and the preview listen for this; the combinations have just been saved</summary>
    public event Action? ShortcutsChanged;

    /// <summary>The combinations that are in effect now; what the preview renders against</summary>
    public static Dictionary<string, IReadOnlyList<string>> CurrentShortcuts => Shortcuts.Effective(AppState.Settings.Shortcuts);

    [RelayCommand]
    private void ShowShortcuts()
    {
        Run(() =>
        {
            IReadOnlySet<string> editorKeys = Editor?.EditorKeys ?? new HashSet<string>();
            IReadOnlyDictionary<string, IReadOnlyList<string>>? changed = _dialogs.EditShortcuts(CurrentShortcuts, editorKeys);
            if (changed == null)
            {
                return;
            }

            // This saves through AppState directly, so a write error is not turned into a status
            // message as SaveSettings would do.
            AppState.Save(AppState.Settings with { Shortcuts = Shortcuts.Overrides(changed) });
            ShortcutsChanged?.Invoke();
            StatusText = Loc.T("Sc_SavedStatus");
        });
    }

    [RelayCommand]
    private void CommandLineHelp() => _dialogs.ShowText(Loc.T("Title_CommandLine"), CliRunner.HelpText);

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        StatusText = Loc.T("Update_Checking");

        string page;
        try
        {
            page = await UpdateHttp.GetStringAsync(UpdateCheck.ProductPage);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            StatusText = Loc.F("Update_Failed", ex.Message);
            _dialogs.Error(Loc.F("Update_Failed", ex.Message));
            return;
        }

        // Die installierte Version, normalisiert für den Vergleich
        Version installed = UpdateCheck.Normalize(typeof(MainViewModel).Assembly.GetName().Version ?? new Version(0, 0));
        UpdateInfo? newest = UpdateCheck.Newest(page, UpdateCheck.ProductPage);

        if (newest == null)
        {
            StatusText = Loc.F("Update_NoDownload", UpdateCheck.ProductPage);
            _dialogs.Error(Loc.F("Update_NoDownload", UpdateCheck.ProductPage));
            return;
        }
        // Only a strictly newer version is offered. An equal or older one reports that the program
        // is current.
        if (newest.Version <= installed)
        {
            StatusText = Loc.F("Update_Current", installed.ToString(3));
            _dialogs.Info(Loc.F("Update_Current", installed.ToString(3)));
            return;
        }

        StatusText = Loc.F("Update_StatusAvailable", newest.Version.ToString(3));
        if (_dialogs.Confirm(Loc.F("Update_Available", newest.Version.ToString(3), installed.ToString(3), newest.Download)))
        {
            // Run turns a failure to open the download link into an error message.
            Run(() => _dialogs.OpenWithShell(newest.Download.AbsoluteUri));
        }
    }

    /// <summary>Opens one of the help links; when that fails, the link is shown in an error message</summary>
    [RelayCommand]
    private void HelpLink(string? key)
    {
        if (!_dialogs.OpenHelpLink(key))
        {
            // When the key has no link, the key itself is shown. The ! tells the compiler that key
            // is not null here.
            string underlying = AboutConfig.About.Link(key) ?? key!;
            _dialogs.Error(Loc.F("Help_LinkFailed", underlying));
        }
    }

    [RelayCommand]
    private void About() => _dialogs.ShowAbout();

    /// <summary>Stores the window layout when it has changed</summary>
    public void SaveLayout(LayoutSettings layout)
    {
        // Settings are written only when the layout differs from the stored one.
        if (layout != AppState.Settings.Layout)
        {
            SaveSettings(AppState.Settings with { Layout = layout });
        }
    }

    private void SaveSettings(AppSettings settings)
    {
        try
        {
            AppState.Save(settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed settings write becomes a status message and not an error dialog, so saving
            // the session or the layout never interrupts the user.
            StatusText = Loc.F("Error_SaveSettings", ex.Message);
        }
    }

    /// <summary>Fills the recent files from the settings</summary>
    private void RefreshRecent()
    {
        RecentFiles.Clear();
        foreach (string path in AppState.Settings.RecentFiles)
        {
            RecentFiles.Add(new RecentFile(path));
        }
        OnPropertyChanged(nameof(HasRecent));
    }

    /// <summary>The expected error cases are an error message; the rest are still a message, instead of a crash</summary>
    private void Run(Action action)
    {
        try
        {
            action();
        }
        // Dialog canceled, not an error
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DocumentCreationException or RenameException or SnippetInputException or ArgumentException or NumberingStartNotFoundException or SectionNotFoundException or System.Text.RegularExpressions.RegexMatchTimeoutException or Win32Exception or InvalidOperationException)
        {
            Fail(ex);
            if (ex is DocumentChangedException)
            {
                // The file has changed under the operation; show what is on disk
                ReloadDocuments(forceActive: true);
            }
        }
    }

    private void Fail(Exception ex) => _dialogs.Error(ex.Message);

    /// <summary>
    /// This is used by form validations: null means the check passed, and otherwise the exception's
    /// message is shown in the form.
    /// </summary>
    private static string? Try(Action check)
    {
        try
        {
            check();
            return null;
        }
        catch (Exception ex) when (ex is RenameException or DocumentCreationException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    /// <summary>The selection, or else the clipboard, as a Markdown table: separator, header and alignment chosen in the
    /// dialog, with the table as the live preview</summary>
    private void InsertTableFromTextCore()
    {
        if (Document == null || Editor == null)
        {
            return;
        }

        string source = Editor.SelectedText.Length > 0 ? Editor.SelectedText : ClipboardService.GetTextOrFile();
        if (source.Trim().Length == 0)
        {
            _dialogs.Info(Loc.T("Insert_QuotedEmpty"));
            return;
        }

        FormValues? form = _dialogs.Form(Loc.T("TextTable_Title"),
            new FormField[]
            {
                new ChoiceField("separator", Loc.T("TextTable_Separator"),
                    Enum.GetValues<TableSeparator>().Select(s => (s.ToString(), SeparatorName(s))).ToList(),
                    nameof(TableSeparator.Auto)),
                new TextField("other", Loc.T("TextTable_Other")),
                new CheckField("header", Loc.T("TextTable_Header"), true),
                new ChoiceField("align", Loc.T("TextTable_Align"),
                    Enum.GetValues<TableAlignment>().Select(a => (a.ToString(), AlignmentName(a))).ToList(),
                    nameof(TableAlignment.Auto)),
                new CheckField("quotes", Loc.T("TextTable_Quotes"), true),
                new CheckField("trim", Loc.T("TextTable_Trim"), true),
                new CheckField("pad", Loc.T("TextTable_Pad"), true),
            },
            v => v.Text("separator") == nameof(TableSeparator.Other) && v.Text("other").Length == 0 ? Loc.T("TextTable_NoOther")
               : TextTable.Convert(source, TableOptions(v)) == null ? Loc.T("TextTable_NoData") : null,
            v => TextTable.Convert(source, TableOptions(v))?.Markdown,
            null,
            null,
            Loc.T("Table_Ok"));

        if (form == null || TextTable.Convert(source, TableOptions(form)) is not { } table)
        {
            return;
        }

        if (!Layout.ShowEditor)
        {
            Layout.ShowEditor = true;
        }
        // A selection is replaced, so the selected text becomes the table.
        Editor.InsertBlockAtCaret(table.Markdown, true);
        StatusText = Loc.F("Table_Done", table.Columns, table.Rows);
    }

    /// <summary>The separator symbols and the overall way they line up, read from the dialog</summary>
    internal static TextTableOptions TableOptions(FormValues v) => new()
    {
        Separator = Enum.TryParse(v.Text("separator"), out TableSeparator separator) ? separator : TableSeparator.Auto,
        Other = v.Text("other"),
        FirstLineIsHeader = v.Check("header"),
        Alignment = Enum.TryParse(v.Text("align"), out TableAlignment align) ? align : TableAlignment.Left,
        Quotes = v.Check("quotes"),
        Trim = v.Check("trim"),
        Pad = v.Check("pad"),
        HeadingPrefix = Loc.T("TextTable_HeadingPrefix")
    };

    /// <summary>The localized name of a separator, for the dialog</summary>
    internal static string SeparatorName(TableSeparator separator) => Loc.T("TextTable_Sep" + separator);

    /// <summary>The localized name of an alignment, for the dialog</summary>
    internal static string AlignmentName(TableAlignment alignment) => Loc.T("TextTable_Align" + alignment);
}
