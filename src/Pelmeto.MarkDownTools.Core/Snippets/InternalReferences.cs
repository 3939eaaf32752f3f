using Pelmeto.MarkDownTools.Core.Anchors;
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.Headers;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Snippets;

/// <summary>
/// Internal reference target suggestion. <see cref="Depth"/> is the heading level
/// relative to the top level (<see cref="Text"/> display only, <see cref="Anchor"/> target). <see cref="Link"/>
/// analog <c>Reference()</c>.
/// </summary>
public sealed record ReferenceTarget(int Line, int Depth, string Text, string Anchor)
{
    /// <summary>Markdown snippet for the target.</summary>
    public string Link => Snippets.Reference(Text, Anchor);
}

/// <summary>
/// Offers internal reference targets: headings from the numbering start onwards, usable anchors, label relative
/// to the top level in the document.
/// </summary>
public static class InternalReferences
{
    /// <summary>Targets in document order: headings with text from the numbering start onwards.</summary>
    public static IReadOnlyList<ReferenceTarget> Targets(TextDocument document)
    {
        var headings = Headings.Parse(document);
        // Anchors are made from all headings, including those before the start, so duplicate slugs
        // get the same suffixes as elsewhere in the document.
        var anchors = Slugger.UniqueAnchors(headings.Select(h => h.Text));

        int startLine;
        // If no numbering start is found, every heading from the first line on is offered.
        try { startLine = HeaderNumbering.ResolveStart(document, NumberingStart.Default); }
        catch (NumberingStartNotFoundException) { startLine = 0; }

        // Headings with empty text are dropped only after the anchors are paired by index, so the
        // pairing stays aligned.
        var pairs = headings.Select((h, i) => (h, Anchor: anchors[i]))
            .Where(x => x.h.Line >= startLine && x.h.Text.Length > 0)
            .ToList();
        if (pairs.Count == 0) return [];
        // Depth is relative to the highest level offered: with levels 2, 3 and 2 the depths are 0,
        // 1 and 0.
        var minLevel = pairs.Min(x => x.h.Level);
        return pairs.Select(x => new ReferenceTarget(x.h.Line, x.h.Level - minLevel, x.h.Text, x.Anchor)).ToList();
    }
}
