// Stand-in for AvalonEdit's search panel (ICSharpCode.AvalonEdit.Search.SearchPanel): no panel of its
// own; opening it selects the next match of the search pattern. Only the members the app uses.
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Search;

/// <summary>Text search in one text area.</summary>
public sealed class SearchPanel
{
    private readonly TextArea _area;

    private SearchPanel(TextArea area) => _area = area;

    public static SearchPanel Install(TextArea textArea) => new(textArea ?? throw new ArgumentNullException(nameof(textArea)));

    public string SearchPattern { get; set; } = string.Empty;

    public bool IsClosed { get; private set; } = true;

    public void Open()
    {
        IsClosed = false;
        Reactivate();
    }

    /// <summary>Selects the first match at or after the selection start, wrapping to the top; case is ignored.</summary>
    public void Reactivate()
    {
        if (IsClosed || SearchPattern.Length == 0) return;
        var text = _area.Document.Text;
        var at = text.IndexOf(SearchPattern, Math.Min(_area.Box.SelectionStart, text.Length), StringComparison.OrdinalIgnoreCase);
        if (at < 0) at = text.IndexOf(SearchPattern, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return;
        _area.Box.Select(at, SearchPattern.Length);
        _area.Caret.BringCaretToView();
    }
}
