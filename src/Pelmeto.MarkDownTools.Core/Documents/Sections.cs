using System.Text.RegularExpressions;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Documents;

/// <summary>
/// A marked chapter inside a multi-document. The marker is an HTML comment so it renders as
/// nothing; the divider line directly above it is its visual counterpart.
/// </summary>
public sealed record MdSection(string Name, int BlockStart, int MarkerLine, int ContentStart, int ContentEnd)
{
    /// <summary>
    /// Zero when the section has no body, for example a marker directly before the next block.
    /// </summary>
    public int ContentLength => ContentEnd - ContentStart;
}

public static partial class Sections
{
    /// <summary>
    /// <c>&lt;!-- SECTION NAME --&gt;</c>, with the name taken up to the closing comment.
    /// The name is upper-cased.
    /// </summary>
    [GeneratedRegex(@"^\s*<!--\s*SECTION\s+(?<name>[A-Za-z0-9 _-]+?)\s*-->\s*$")]
    private static partial Regex Marker();

    /// <summary>
    /// A divider is a comment of at least three asterisks.
    /// </summary>
    [GeneratedRegex(@"^\s*<!--\s*\*{3,}\s*-->\s*$")]
    private static partial Regex Divider();

    /// <summary>True when the line reads as a section boundary.</summary>
    public static bool IsDivider(string line) => Divider().IsMatch(line);

    /// <summary>
    /// Sections in document order. A divider immediately above a marker belongs to it.
    /// </summary>
    public static IReadOnlyList<MdSection> Parse(TextDocument document)
    {
        bool[] fenced = CodeFences.Mask(document.Lines);

        var marks = new List<(string Name, int Line)>();
        for (int i = 0; i < document.Count; i++)
        {
            if (fenced[i])
                continue;

            Match match = Marker().Match(document[i]);
            if (match.Success)
                marks.Add((match.Groups["name"].Value.Trim().ToUpperInvariant(), i));
        }

        // A marker on line 0 has no line above it, and a divider inside a fence does not count, so
        // the block then starts at the marker itself.
        List<int> blockStarts = marks
            .Select(mk => mk.Line > 0 && IsDivider(document[mk.Line - 1]) && !fenced[mk.Line - 1]
                ? mk.Line - 1
                : mk.Line)
            .ToList();

        var sections = new List<MdSection>(marks.Count);
        for (int i = 0; i < marks.Count; i++)
        {
            int markerLine = marks[i].Line;
            int contentStart = markerLine + 1;
            // The body runs up to the next section's block start, so the divider above the next
            // marker is never part of this section's body.
            int nextStart = i + 1 < marks.Count ? blockStarts[i + 1] : document.Count;

            // A divider between the marker and the content belongs to the section, not to its body.
            if (contentStart < nextStart && IsDivider(document[contentStart]))
                contentStart++;

            // Math.Max keeps the length at zero or more when the divider skip moves contentStart
            // past nextStart.
            sections.Add(new MdSection(marks[i].Name, blockStarts[i], markerLine, contentStart, Math.Max(contentStart, nextStart)));
        }

        return sections;
    }

    /// <summary>Find a section by name, ignoring case.</summary>
    public static MdSection? Find(IReadOnlyList<MdSection> sections, string name)
        => sections.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Replace a section's body, leaving its marker and divider alone.</summary>
    public static void ReplaceContent(TextDocument document, MdSection section, IReadOnlyList<string> content)
        => document.ReplaceRange(section.ContentStart, section.ContentLength, content);
}
