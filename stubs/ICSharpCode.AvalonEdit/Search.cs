// Stand-in for AvalonEdit's search panel (ICSharpCode.AvalonEdit.Search.SearchPanel): a search box over the
// top right of the text area. Opening the panel and Enter in the box select the next match after the
// selection, wrapping to the top, case ignored; Escape closes the panel. Only the members the app uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Search;

/// <summary>Text search in one text area.</summary>
public sealed class SearchPanel
{
    private readonly TextArea _area;
    private readonly TextBox _box = new() { MinWidth = 200 };
    private readonly Overlay _overlay;

    private SearchPanel(TextArea area)
    {
        _area = area;
        _overlay = new Overlay(area, _box);
        _box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) FindNext();
            else if (e.Key == Key.Escape) Close();
            else return;
            e.Handled = true;
        };
    }

    public static SearchPanel Install(TextArea textArea) => new(textArea ?? throw new ArgumentNullException(nameof(textArea)));

    /// <summary>The text in the search box.</summary>
    public string SearchPattern
    {
        get => _box.Text;
        set => _box.Text = value ?? string.Empty;
    }

    public bool IsClosed { get; private set; } = true;

    /// <summary>Shows the search box and selects the next match.</summary>
    public void Open()
    {
        if (IsClosed) AdornerLayer.GetAdornerLayer(_area)?.Add(_overlay);
        IsClosed = false;
        FindNext();
    }

    /// <summary>Puts the focus in the search box, its text selected.</summary>
    public void Reactivate()
    {
        if (IsClosed) return;
        _box.Focus();
        _box.SelectAll();
    }

    private void Close()
    {
        AdornerLayer.GetAdornerLayer(_area)?.Remove(_overlay);
        IsClosed = true;
        _area.Box.Focus();
    }

    /// <summary>Selects the first match after the selection, wrapping to the top; case is ignored.</summary>
    private void FindNext()
    {
        var pattern = SearchPattern;
        if (pattern.Length == 0) return;
        var text = _area.Document.Text;
        var after = Math.Min(_area.Box.SelectionStart + _area.Box.SelectionLength, text.Length);
        var at = text.IndexOf(pattern, after, StringComparison.OrdinalIgnoreCase);
        if (at < 0) at = text.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return;
        _area.Box.Select(at, pattern.Length);
        _area.Caret.BringCaretToView();
    }

    /// <summary>Holds the search box at the top right of the text area, clear of its scroll bar.</summary>
    private sealed class Overlay : Adorner
    {
        private readonly Border _frame;

        public Overlay(UIElement area, UIElement content) : base(area)
        {
            _frame = new Border
            {
                Child = content,
                Background = SystemColors.ControlBrush,
                BorderBrush = SystemColors.ActiveBorderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
            };
            AddVisualChild(_frame);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _frame;

        protected override Size MeasureOverride(Size constraint)
        {
            _frame.Measure(constraint);
            return base.MeasureOverride(constraint);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var size = _frame.DesiredSize;
            _frame.Arrange(new Rect(new Point(Math.Max(0, finalSize.Width - size.Width - SystemParameters.VerticalScrollBarWidth), 0), size));
            return finalSize;
        }
    }
}
