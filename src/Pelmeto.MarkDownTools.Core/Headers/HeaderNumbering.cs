using System.Globalization;
using System.Text.RegularExpressions;
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Headers;

/// <summary>One heading in a numbering plan: where it stands, its clean text and its freshly computed number.</summary>
/// <param name="Line">Zero-based line of the heading in the planned document.</param>
/// <param name="Level">Heading depth (1 = <c>#</c>).</param>
/// <param name="OldText">Heading text exactly as written, including any number already there.</param>
/// <param name="CleanText">Heading text with a leading number (and its trailing <c>.</c>) removed.</param>
/// <param name="Number">
/// The computed number - <c>"1.2.1"</c> for chapter and section heads, the letter itself (<c>"A"</c>) for a practice's lettered
/// chapters, which owns the letter instead of a number.
/// </param>
/// <param name="ParentIndex">Index into <see cref="NumberingPlan.Headings"/> of the enclosing heading, <c>-1</c> at the root.</param>
/// <param name="IsLetterRoot">True for a lettered practice chapter.</param>
public sealed record NumberedHeading(
    int Line,
    int Level,
    string OldText,
    string CleanText,
    string Number,
    int ParentIndex,
    bool IsLetterRoot = false);

/// <summary>What <see cref="HeaderNumbering.Plan"/> found.</summary>
/// <param name="StartLine">Zero-based first line that is numbered.</param>
/// <param name="MinLevel">
/// Shallowest heading depth in the plan; <c>0</c> when there is nothing to number.
/// </param>
public sealed record NumberingPlan(int StartLine, int MinLevel, IReadOnlyList<NumberedHeading> Headings);

/// <summary>
/// The requested numbering start is not in the document - a line outside it, or a section that
/// does not exist.
/// </summary>
public sealed class NumberingStartNotFoundException(string message) : Exception(message);

/// <summary>
/// Renumbers the headings of a markdown document: strip the number already there, then
/// write a number back from where numbering begins.
///
/// Numbers-only and reversible. It never adds, removes or reorders a heading.
/// </summary>
public static partial class HeaderNumbering
{
    /// <summary>
    /// A practice profile labels its chapters <c>A</c>, <c>B</c>, <c>C</c> and numbers only the sections
    /// below them, so the practice's own letters are kept rather than numbered away.
    /// </summary>
    public const string PracticeTypeCode = "ND-PSP";

    // A whole run of dot-joined fields followed by a dot, so `2.2.1.1.` comes off in one piece.
    [GeneratedRegex(@"^(?:\d+(?:\.\d+)*|[A-Z](?:\.\d+)+)\.(?:[ \t]+|$)")]
    private static partial Regex NumberPrefix();

    /// <summary>
    /// Matches a bare practice letter such as "A." or "A. Scope". "A.1." does not match, because
    /// NumberPrefix strips that form instead.
    /// </summary>
    [GeneratedRegex(@"^(?<letter>[A-Z])\.(?:[ \t]+|$)")]
    private static partial Regex LetterRoot();

    /// <summary>
    /// Strips the leading number the heading carries, with its trailing <c>.</c>, and trims the rest.
    /// </summary>
    public static string Clean(string headingText) => NumberPrefix().Replace(headingText, string.Empty, count: 1).Trim();

    /// <summary>The practice letter a clean heading carries - <c>"A"</c> - or null when it carries none.</summary>
    public static string? LetterOf(string cleanText)
    {
        Match match = LetterRoot().Match(cleanText);
        return match.Success ? match.Groups["letter"].Value : null;
    }

    /// <summary>
    /// The zero-based line numbering begins at.
    /// <para>
    /// A line, when one is given, wins. Without a section name a practice profile starts at its first
    /// lettered chapter; otherwise numbering starts at the content of the named section, <c>ABSTRACT</c>
    /// by default.
    /// </para>
    /// </summary>
    public static int ResolveStart(TextDocument document, NumberingStart start)
    {
        // A given line is one-based and must lie in 1..Count. It comes back zero-based, so line 1
        // returns 0.
        if (start.Line is int line)
        {
            if (line < 1 || line > document.Count)
            {
                throw new NumberingStartNotFoundException(CoreText.F("Headers_StartLineOutside", line, document.Count));
            }

            return line - 1;
        }

        // This applies only when no section is named. If a practice has no lettered heading, it
        // falls through to ABSTRACT like any other document.
        if (start.SectionName is null && IsPractice(document))
        {
            // Clean leaves "A." in place, since NumberPrefix's letter branch needs at least one
            // ".digits" field. So LetterOf still finds the letter after cleaning, and "A.1. Scope"
            // counts as no letter.
            MdHeading? lettered = Headings.Parse(document).FirstOrDefault(h => LetterOf(Clean(h.Text)) is not null);
            if (lettered is not null)
            {
                return lettered.Line;
            }
        }

        string sectionName = start.SectionName ?? SectionNames.Abstract;
        IReadOnlyList<MdSection> sections = Sections.Parse(document);
        MdSection? section = Sections.Find(sections, sectionName);
        if (section is null)
        {
            // The message lists the section names that do exist, so the caller can pick one.
            string available = sections.Count == 0 ? CoreText.T("Headers_NoSections") : string.Join(", ", sections.Select(s => s.Name));
            throw new NumberingStartNotFoundException(CoreText.F("Headers_SectionNotFound", sectionName, available));
        }

        return section.ContentStart;
    }

    private static bool IsPractice(TextDocument document)
    {
        // A missing header yields a null type. string.Equals treats null as unequal, so the
        // document is not a practice.
        string? type = DocHeader.Parse(document)?["Type"]?.Trim();
        return string.Equals(type, PracticeTypeCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Works out every heading's number without writing anything, so a caller can look before it numbers.</summary>
    public static NumberingPlan Plan(TextDocument document, NumberingStart start)
    {
        int startLine = ResolveStart(document, start);
        // Headings above the start are neither numbered nor counted. The first heading from the
        // start line gets 1, whatever sits above it.
        List<MdHeading> headings = Headings.Parse(document).Where(h => h.Line >= startLine).ToList();
        if (headings.Count == 0)
        {
            return new NumberingPlan(startLine, 0, []);
        }

        // Depth is relative to the shallowest heading, so a document whose numbered part begins at
        // ## still gets top-level numbers 1, 2, 3.
        int shallowest = headings.Min(h => h.Level);
        var plan = new List<NumberedHeading>(headings.Count);

        // Open ancestors, innermost last. The top of the stack is where the next heading hangs from; any
        // at the same depth or deeper come off first.
        var ancestors = new Stack<int>();
        var lastAt = new Dictionary<int, int>(); // open parent -> sub-headings numbered so far
        foreach (MdHeading heading in headings)
        {
            // Equal or deeper entries are popped. A skipped level still nests: # then ### numbers
            // the ### as 1.1.
            while (ancestors.Count > 0 && plan[ancestors.Peek()].Level >= heading.Level)
            {
                ancestors.Pop();
            }

            int parent = ancestors.Count > 0 ? ancestors.Peek() : -1;
            string cleanText = Clean(heading.Text);
            // Letters are only recognised at the shallowest depth. A letter root takes no counter
            // and hangs from the root, so its sections number "A.1", "A.2". A plain top-level
            // heading after it still starts at 1.
            string? letter = heading.Level == shallowest ? LetterOf(cleanText) : null;
            if (letter is not null)
            {
                plan.Add(new NumberedHeading(heading.Line, heading.Level, heading.Text, cleanText, letter, -1, IsLetterRoot: true));
                ancestors.Push(plan.Count - 1);
                continue;
            }

            // Counters are keyed by the parent's plan index, with -1 for the root. Each parent's
            // children therefore count from 1 on their own.
            int index = lastAt.GetValueOrDefault(parent) + 1;
            lastAt[parent] = index;
            string component = index.ToString(CultureInfo.InvariantCulture);
            // For example, the third child of "1.2" becomes "1.2.3".
            string number = parent < 0 ? component : plan[parent].Number + "." + component;
            plan.Add(new NumberedHeading(heading.Line, heading.Level, heading.Text, cleanText, number, parent));
            ancestors.Push(plan.Count - 1);
        }

        return new NumberingPlan(startLine, shallowest, plan);
    }

    /// <summary>
    /// Numbers the document and reports the rewritten lines. An empty list means nothing changed.
    /// </summary>
    public static IReadOnlyList<LineChange> Apply(TextDocument document, NumberingPlan plan)
        => Rewrite(document, plan, h => h.IsLetterRoot ? h.CleanText : (h.Number + ". " + h.CleanText).TrimEnd());

    /// <summary>Strips every number back off - clean headings, same levels. The reverse of numbering.</summary>
    public static IReadOnlyList<LineChange> RemoveNumbers(TextDocument document, NumberingPlan plan)
        => Rewrite(document, plan, h => h.CleanText);

    private static List<LineChange> Rewrite(TextDocument document, NumberingPlan plan, Func<NumberedHeading, string> text)
    {
        var changes = new List<LineChange>();
        foreach (NumberedHeading heading in plan.Headings)
        {
            // If the target text already equals what is written, the line is left alone, so
            // already-correct headings produce no change.
            if (text(heading) == heading.OldText)
            {
                continue;
            }

            string before = document[heading.Line];
            // The line is rebuilt as Level hashes, one space and the text. TrimEnd drops the
            // trailing space when the text is empty. Only lines that actually differ are written
            // and reported.
            string after = (new string('#', heading.Level) + " " + text(heading)).TrimEnd();
            if (after != before)
            {
                document.SetLine(heading.Line, after);
                changes.Add(new LineChange(heading.Line, before, after));
            }
        }

        return changes;
    }
}
