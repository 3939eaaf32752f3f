// Stand-in for AvalonEdit's editing layer (ICSharpCode.AvalonEdit.Editing): the text area, its caret
// and its input handler, over a WPF TextBox kept in step with the TextDocument. Only the members the
// app uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>The editing surface: keeps the text box and the document in step both ways.</summary>
public sealed class TextArea : Control
{
    private TextDocument _document;
    private bool _syncing;

    internal TextArea(TextDocument document)
    {
        Box = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            // Undo goes through the document's undo stack (see TextAreaInputHandler).
            IsUndoEnabled = false,
            // A selection made while another window or the search box has the focus stays visible.
            IsInactiveSelectionHighlightEnabled = true,
            BorderThickness = new Thickness(0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        TextView = new TextView(Box);
        AddVisualChild(TextView);
        Caret = new Caret(this);
        DefaultInputHandler = new TextAreaInputHandler(this);
        Box.TextChanged += OnBoxTextChanged;
        _document = document;
        Attach();
    }

    public Caret Caret { get; }

    public TextView TextView { get; }

    public TextAreaInputHandler DefaultInputHandler { get; }

    internal TextBox Box { get; }

    /// <summary>Raised when the text changes and when another document is shown.</summary>
    internal event Action? TextChanged;

    internal TextDocument Document
    {
        get => _document;
        set
        {
            if (ReferenceEquals(value, _document)) return;
            _document.Changed -= OnDocumentChanged;
            _document = value;
            Attach();
        }
    }

    private void Attach()
    {
        _document.Changed += OnDocumentChanged;
        TextView.Document = _document;
        Sync(() =>
        {
            Box.Text = _document.Text;
            Box.CaretIndex = 0;
        });
        TextChanged?.Invoke();
    }

    /// <summary>A change made on the document: the same change in the text box, the caret moved with it.</summary>
    private void OnDocumentChanged(int offset, int removed, int inserted)
    {
        if (!_syncing)
        {
            int Map(int p) => p < offset ? p : p >= offset + removed ? p + inserted - removed : offset + inserted;
            var caret = Map(Box.CaretIndex);
            Sync(() =>
            {
                Box.Select(offset, removed);
                Box.SelectedText = _document.GetText(offset, inserted);
                Box.Select(caret, 0);
            });
        }
        TextChanged?.Invoke();
    }

    /// <summary>A change typed into the text box: the differing middle part goes to the document.</summary>
    private void OnBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        string old = _document.Text, now = Box.Text;
        var start = 0;
        while (start < old.Length && start < now.Length && old[start] == now[start]) start++;
        var end = 0;
        while (end < old.Length - start && end < now.Length - start && old[^(end + 1)] == now[^(end + 1)]) end++;
        Sync(() => _document.Replace(start, old.Length - start - end, now.Substring(start, now.Length - start - end)));
    }

    private void Sync(Action action)
    {
        _syncing = true;
        try { action(); }
        finally { _syncing = false; }
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this)) Box.Focus();
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => TextView;

    protected override Size MeasureOverride(Size constraint)
    {
        TextView.Measure(constraint);
        return TextView.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        TextView.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}

/// <summary>The caret of a text area.</summary>
public sealed class Caret
{
    private readonly TextArea _area;

    internal Caret(TextArea area) => _area = area;

    public int Offset
    {
        get => _area.Box.CaretIndex;
        set => _area.Box.CaretIndex = Math.Clamp(value, 0, _area.Document.TextLength);
    }

    /// <summary>1-based line of the caret.</summary>
    public int Line => _area.Document.GetLineByOffset(Offset).LineNumber;

    public TextLocation Location
    {
        get
        {
            var line = _area.Document.GetLineByOffset(Offset);
            return new TextLocation(line.LineNumber, Offset - line.Offset + 1);
        }
        set => Offset = _area.Document.GetOffset(value);
    }

    public void BringCaretToView() => _area.TextView.MakeVisible(Line);
}

/// <summary>The key and command bindings the text area handles itself: undo and redo on the document.</summary>
public class TextAreaInputHandler
{
    internal TextAreaInputHandler(TextArea area)
    {
        var undo = new RoutedCommand("Undo", typeof(TextArea));
        var redo = new RoutedCommand("Redo", typeof(TextArea));
        InputBindings = new List<InputBinding>
        {
            new KeyBinding(undo, Key.Z, ModifierKeys.Control),
            new KeyBinding(redo, Key.Y, ModifierKeys.Control),
            new KeyBinding(redo, Key.Z, ModifierKeys.Control | ModifierKeys.Shift),
        };
        CommandBindings = new List<CommandBinding>
        {
            new(undo, (_, _) => { if (!area.Box.IsReadOnly) area.Document.UndoStack.Undo(); }),
            new(redo, (_, _) => { if (!area.Box.IsReadOnly) area.Document.UndoStack.Redo(); }),
        };
        foreach (var binding in InputBindings) area.Box.InputBindings.Add(binding);
        foreach (var binding in CommandBindings) area.Box.CommandBindings.Add(binding);
    }

    public ICollection<InputBinding> InputBindings { get; }

    public ICollection<CommandBinding> CommandBindings { get; }
}
