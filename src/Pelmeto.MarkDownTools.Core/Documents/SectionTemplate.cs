using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Documents;

/// <summary>
/// Produces and maintains the common nine part shape of a multi-document.
/// </summary>
public static class SectionTemplate
{
    public const string Divider = "<!-- *************************************************** -->";

    /// <summary>The agreed order of the common multi-document sections.</summary>
    public static readonly string[] CommonOrder =
    [
        SectionNames.Toolbar, SectionNames.DocumentHeader, SectionNames.Declaration, SectionNames.Toc, SectionNames.Abstract,
        SectionNames.Content, SectionNames.Appendix, SectionNames.FigureToc, SectionNames.End
    ];

    /// <summary>The marked block for one section: divider, marker, divider, blank line.</summary>
    public static IReadOnlyList<string> Block(string name)
        => new[] { Divider, $"<!-- SECTION {name} -->", Divider, string.Empty };

    /// <summary>
    /// Bring a document in line with the common shape, adding whatever is missing and leaving
    /// what is already there untouched. Returns the sections that were added.
    /// </summary>
    public static IReadOnlyList<string> EnsureCommon(TextDocument document)
    {
        IReadOnlyList<MdSection> existing = Sections.Parse(document);
        // Names are matched against the parsed sections ignoring case, so existing sections in any
        // case are not duplicated.
        List<string> missing = CommonOrder.Where(n => Sections.Find(existing, n) is null).ToList();
        if (missing.Count == 0)
            return Array.Empty<string>();

        // A document with no common section at all is rebuilt whole, with its existing text placed
        // under CONTENT.
        if (missing.Count == CommonOrder.Length)
        {
            BuildAll(document);
            return missing;
        }

        // Positions are taken from the live document as it changes, so a batch of insertions
        // cannot misplace one another.
        var inserted = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < CommonOrder.Length; i++)
        {
            string name = CommonOrder[i];
            // Parsing again on every pass keeps positions correct after earlier insertions have
            // shifted line numbers.
            IReadOnlyList<MdSection> sections = Sections.Parse(document);
            if (Sections.Find(sections, name) is not null)
                continue;

            int at = Position(document, sections, i, inserted);
            IReadOnlyList<string> block = Block(name);
            document.ReplaceRange(at, 0, block);
            // The end of the new block is kept so DOCUMENT HEADER can go right after a TOOLBAR
            // added in this same run.
            inserted[name] = at + block.Count;
        }

        return missing;
    }

    /// <summary>
    /// Where a missing section belongs: after the nearest common section before it that exists;
    /// failing that, at the start of the document for the opening sections, else before the first
    /// common section present, or at the end of the document when there is none.
    /// </summary>
    private static int Position(TextDocument document, IReadOnlyList<MdSection> sections, int index, Dictionary<string, int> insertedEnd)
    {
        // A fresh TOOLBAR has an empty body, so using its ContentEnd is avoided and the recorded
        // end after the blank line is used instead.
        if (CommonOrder[index] == SectionNames.DocumentHeader && insertedEnd.TryGetValue(SectionNames.Toolbar, out int toolbarEnd))
            return toolbarEnd;

        for (int i = index - 1; i >= 0; i--)
        {
            string name = CommonOrder[i];
            if (Sections.Find(sections, name) is { } before)
                return before.ContentEnd;
        }

        if (CommonOrder[index] is SectionNames.Toolbar or SectionNames.DocumentHeader)
            return 0;

        // Inserting before the earliest common block keeps the new section ahead of every later
        // common section present.
        return sections
            .Where(s => CommonOrder.Contains(s.Name, StringComparer.OrdinalIgnoreCase))
            .Select(s => s.BlockStart)
            .DefaultIfEmpty(document.Count)
            .Min();
    }

    /// <summary>
    /// Convert content that carries no section markers into the full common shape. Existing
    /// content is given to the content section; all other sections are inserted empty.
    /// </summary>
    private static void BuildAll(TextDocument document)
    {
        var old = document.Lines.ToList();
        TrimBlankEdges(old);

        var building = new List<string>();
        foreach (string name in CommonOrder)
        {
            building.AddRange(Block(name));
            if (name == SectionNames.Content && old.Count > 0)
            {
                building.AddRange(old);
                // The blank line separates the content from the APPENDIX block that follows.
                building.Add(string.Empty);
            }
        }

        // This drops the trailing blank line of the END block, so the rebuilt document does not
        // end with an empty line.
        building.RemoveAt(building.Count - 1);
        document.ReplaceRange(0, document.Count, building);
    }

    private static void TrimBlankEdges(List<string> lines)
    {
        // Whitespace-only lines count as blank here too, so the content starts and ends on text.
        while (lines.Count > 0 && lines[0].Trim().Length == 0)
            lines.RemoveAt(0);
        while (lines.Count > 0 && lines[^1].Trim().Length == 0)
            lines.RemoveAt(lines.Count - 1);
    }
}
