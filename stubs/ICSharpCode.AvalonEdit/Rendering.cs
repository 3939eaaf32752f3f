// Stand-in for AvalonEdit's text view (ICSharpCode.AvalonEdit.Rendering.TextView): holds the text box
// and reports its scroll position, with every line taken as one font line high. Only the members the
// app uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>The visible part of the document and its scroll position.</summary>
public sealed class TextView : FrameworkElement
{
    private readonly TextBox _box;

    internal TextView(TextBox box)
    {
        _box = box;
        AddVisualChild(box);
        box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        {
            if (e.VerticalChange != 0 || e.HorizontalChange != 0) ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
        }), handledEventsToo: true);
    }

    public TextDocument? Document { get; internal set; }

    public Vector ScrollOffset => new(_box.HorizontalOffset, _box.VerticalOffset);

    public double DocumentHeight => (Document?.LineCount ?? 1) * LineHeight;

    public event EventHandler? ScrollOffsetChanged;

    /// <summary>Top of a 1-based line, in the view's coordinates before scrolling.</summary>
    public double GetVisualTopByDocumentLine(int line) => (line - 1) * LineHeight;

    public DocumentLine? GetDocumentLineByVisualTop(double visualTop) =>
        Document?.GetLineByNumber(Math.Clamp((int)(visualTop / LineHeight) + 1, 1, Document.LineCount));

    private double LineHeight => Math.Max(1, _box.FontFamily.LineSpacing * _box.FontSize);

    /// <summary>Scrolls just enough that the line is in view.</summary>
    internal void MakeVisible(int line)
    {
        double top = GetVisualTopByDocumentLine(line), bottom = top + LineHeight;
        if (top < _box.VerticalOffset) _box.ScrollToVerticalOffset(top);
        else if (bottom > _box.VerticalOffset + _box.ViewportHeight) _box.ScrollToVerticalOffset(bottom - _box.ViewportHeight);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _box;

    protected override Size MeasureOverride(Size availableSize)
    {
        _box.Measure(availableSize);
        return _box.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _box.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
