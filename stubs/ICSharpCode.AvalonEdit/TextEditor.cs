// Stand-in for AvalonEdit's editor control (ICSharpCode.AvalonEdit.TextEditor): a WPF TextBox that
// shows and edits a TextDocument. Only the members the app uses; the visual side does the least that
// lets the app run (no line numbers, no highlighting).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

/// <summary>The editor control: a text area showing one <see cref="TextDocument"/>.</summary>
public class TextEditor : Control
{
    public TextEditor()
    {
        TextArea = new TextArea(new TextDocument());
        AddVisualChild(TextArea);
        TextArea.TextChanged += () => TextChanged?.Invoke(this, EventArgs.Empty);
        // The editor's own context menu replaces the text box's default one.
        TextArea.Box.SetBinding(ContextMenuProperty, new Binding(nameof(ContextMenu)) { Source = this });
    }

    public TextArea TextArea { get; }

    /// <summary>Raised when the text changes and when another document is shown.</summary>
    public event EventHandler? TextChanged;

    public TextDocument Document
    {
        get => TextArea.Document;
        set => TextArea.Document = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>The document's text; setting it clears the undo history and puts the caret at the start.</summary>
    public string Text
    {
        get => Document.Text;
        set
        {
            Document.Text = value;
            CaretOffset = 0;
        }
    }

    public int CaretOffset
    {
        get => TextArea.Caret.Offset;
        set => TextArea.Caret.Offset = value;
    }

    public int SelectionStart => TextArea.Box.SelectionStart;

    public int SelectionLength => TextArea.Box.SelectionLength;

    /// <summary>The selected text; setting it replaces the selection, the caret after the new text.</summary>
    public string SelectedText
    {
        get => TextArea.Box.SelectedText;
        set => Document.Replace(SelectionStart, SelectionLength, value ?? string.Empty);
    }

    public void Select(int start, int length) => TextArea.Box.Select(start, length);

    public bool IsReadOnly
    {
        get => TextArea.Box.IsReadOnly;
        set => TextArea.Box.IsReadOnly = value;
    }

    public bool WordWrap
    {
        get => TextArea.Box.TextWrapping != TextWrapping.NoWrap;
        set => TextArea.Box.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    /// <summary>Kept only; the stand-in shows no line numbers.</summary>
    public bool ShowLineNumbers { get; set; }

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => TextArea.Box.HorizontalScrollBarVisibility;
        set => TextArea.Box.HorizontalScrollBarVisibility = value;
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => TextArea.Box.VerticalScrollBarVisibility;
        set => TextArea.Box.VerticalScrollBarVisibility = value;
    }

    /// <summary>Kept only; the stand-in does not colour the text.</summary>
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public TextEditorOptions Options { get; set; } = new();

    public double VerticalOffset => TextArea.Box.VerticalOffset;

    public void ScrollToHome() => TextArea.Box.ScrollToHome();

    public void ScrollToEnd() => TextArea.Box.ScrollToEnd();

    public void ScrollToVerticalOffset(double offset) => TextArea.Box.ScrollToVerticalOffset(offset);

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this)) TextArea.Box.Focus();
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => TextArea;

    protected override Size MeasureOverride(Size constraint)
    {
        TextArea.Measure(constraint);
        return TextArea.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        TextArea.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}

/// <summary>Editor options. The stand-in keeps them without acting on them.</summary>
public class TextEditorOptions
{
    public bool HighlightCurrentLine { get; set; }

    public bool EnableHyperlinks { get; set; } = true;

    public bool EnableEmailHyperlinks { get; set; } = true;

    public bool EnableRectangularSelection { get; set; } = true;

    public bool AllowScrollBelowDocument { get; set; }

    public bool ConvertTabsToSpaces { get; set; }
}

/// <summary>The editor's own routed commands.</summary>
public static class AvalonEditCommands
{
    public static readonly RoutedCommand IndentSelection = new(nameof(IndentSelection), typeof(TextEditor));
}
