using Pelmeto.MarkDownTools.Core.Anchors;
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Preview;

/// <summary>
/// Recomputes the preview's heading anchors in C#.
///
/// Reaching a heading from here needs the same <em>(id → line)</em> index the
/// preview itself builds: each heading's anchor slug, made unique in document
/// order, paired with the line it sits on.
/// </summary>
public static class HeadingAnchors
{
    /// <summary>One heading the preview can reach.</summary>
    public sealed record Entry(int Line, string? Id, string Text);

    public static IReadOnlyList<Entry> List(TextDocument document)
    {
        var headings = Headings.Parse(document);
        // Slugs are made unique over the whole heading list in order, so one heading's id can
        // change when an earlier duplicate is added or removed.
        var anchors = Slugger.UniqueAnchors(headings.Select(h => h.Text));
        // Heading lines are zero-based; entries are one-based, so a heading on line 0 is reported
        // as line 1.
        return headings.Select((h, i) => new Entry(h.Line + 1, anchors[i], h.Text)).ToList();
    }

    /// <summary>
    /// The line a heading sits on, resolved by the heading id first, then by the
    /// heading index. Null when neither names a heading, which is how a
    /// now-stale link is reported.
    /// </summary>
    public static int? LineOf(TextDocument document, string? id, int? index)
    {
        var list = List(document);
        // The id wins over the index; the index is only a fallback, tried when the id is null or
        // matches no heading.
        var fromId = id is null ? null : list.FirstOrDefault(e => e.Id == id);
        if (fromId is not null) return fromId.Line;
        // Negative or out-of-range indexes fall through to null rather than throwing.
        if (index is int i && i >= 0 && i < list.Count) return list[i].Line;
        return null;
    }
}
