using Pelmeto.MarkDownTools.Core.Anchors;
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Headers;

/// <summary>
/// Raised when a generated section (<c>TOC</c> or <c>FIGURETOC</c>) is asked for and the document has none.
/// </summary>
public sealed class SectionNotFoundException(string section) : Exception(section)
{
    /// <summary>The section name that was asked for.</summary>
    public string Section { get; } = section;
}

/// <summary>
/// The generated table of contents in the document's <c>TOC</c> section.
///
/// Entries are listed from the heading that starts numbering - the same boundary <see cref="HeaderNumbering"/>
/// uses, so the TOC and the numbers agree on where the numbered document begins. Whatever sits above that
/// gets no entry.
/// </summary>
public static class TableOfContents
{
    /// <summary>One bullet per heading: two spaces of indent per level below the shallowest.</summary>
    public static IReadOnlyList<string> Entries(TextDocument document, NumberingStart start)
    {
        int startLine = HeaderNumbering.ResolveStart(document, start);
        IReadOnlyList<MdHeading> headings = Headings.Parse(document);
        // Anchors are computed over every heading, including those above the start. Duplicate-name
        // suffixes then count the same way for the whole document, and anchors[i] stays aligned
        // with headings[i].
        IReadOnlyList<string> anchors = Slugger.UniqueAnchors(headings.Select(h => h.Text));

        var listed = headings
            .Select((h, i) => (heading: h, anchor: anchors[i]))
            .Where(x => x.heading.Line >= startLine)
            .ToList();
        if (listed.Count == 0)
        {
            return [];
        }

        // Indent is relative to the shallowest listed heading. With shallowest 2, a level-4
        // heading gets 4 spaces.
        int shallowest = listed.Min(x => x.heading.Level);
        return listed
            .Select(x => $"{new string(' ', 2 * (x.heading.Level - shallowest))}- [{x.heading.Text}](#{x.anchor})")
            .ToList();
    }

    /// <summary>The lines of the TOC section's content: a rule, the title, the entries and a closing rule.</summary>
    public static IReadOnlyList<string> SectionContent(IReadOnlyList<string> entries)
    {
        // The exact strings, trailing spaces included, are what the section is regenerated to.
        // Changing them makes every existing TOC differ on the next update.
        var content = new List<string> { string.Empty, "--- ", string.Empty, "**Content** ", string.Empty };
        content.AddRange(entries);
        content.AddRange([string.Empty, "--- ", string.Empty]);
        return content;
    }

    /// <summary>
    /// Writes the entries into the section's content and reports the content before and after,
    /// so a caller can show what changed.
    /// </summary>
    public static (IReadOnlyList<string> Before, IReadOnlyList<string> After) Update(TextDocument document, NumberingStart start)
    {
        // Entries are computed first, so a bad start throws NumberingStartNotFoundException even
        // when the TOC section is also missing.
        IReadOnlyList<string> after = SectionContent(Entries(document, start));

        MdSection toc = Sections.Find(Sections.Parse(document), SectionNames.Toc)
            ?? throw new SectionNotFoundException(SectionNames.Toc);
        // This copy is taken before ReplaceContent, so Before holds the old content.
        var before = document.Lines.Skip(toc.ContentStart).Take(toc.ContentLength).ToList();

        Sections.ReplaceContent(document, toc, after);
        return (before, after);
    }
}
