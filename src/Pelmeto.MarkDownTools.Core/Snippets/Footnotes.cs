using System.Globalization;
using System.Text.RegularExpressions;
using Pelmeto.MarkDownTools.Core.Anchors;
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.Headers;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Snippets;

/// <summary>Result of inserting a footnote reference at the caret.</summary>
public sealed record FootnoteInsert(string Text, int Caret, string Label,
    IReadOnlyList<string> AddedSections);

/// <summary>
/// Inserts <c>[^name]</c> at the caret and adds the definition to the &quot;APPENDIX&quot; section,
/// creating any missing canon sections first. Definition line: <c>[^name]: text</c>.
/// </summary>
public static partial class Footnotes
{
    /// <summary>
    /// Private-use character that the caret marker is made of; it must not occur in normal text,
    /// because the first occurrence after normalization is taken as the caret.
    /// </summary>
    private const char CaretMark = '\uE000';

    [GeneratedRegex(@"^\[\^(?<label>[^\]\s]+)\]:")]
    private static partial Regex Definition();

    [GeneratedRegex(@"[\s\[\]\^]+")]
    private static partial Regex NotInLabel();

    /// <summary>Reference label: trimmed name with whitespace and brackets replaced by '-'.</summary>
    public static string Label(string name)
        => NotInLabel().Replace(name.Trim(), "-").Trim('-');

    /// <summary>Existing footnote definitions (outside fenced code blocks).</summary>
    public static IReadOnlyList<string> Labels(string text)
    {
        var document = TextDocument.Parse(text);
        // The mask is indexed by line, so it lines up with document.Lines one to one.
        var fenced = CodeFences.Mask(document.Lines);
        return document.Lines
            .Where((_, i) => !fenced[i])
            .Select(l => Definition().Match(l))
            .Where(m => m.Success)
            .Select(m => m.Groups["label"].Value)
            .ToList();
    }

    /// <summary>Next free numeric label (smallest number not yet taken).</summary>
    public static string NextLabel(string text)
    {
        // Labels are compared ignoring case, so a named label such as "A" and a numeric one can
        // never collide on case alone.
        var taken = new HashSet<string>(Labels(text), StringComparer.OrdinalIgnoreCase);
        // Example: with labels 1, 2 and 4 taken, the result is "3".
        var number = 1;
        while (taken.Contains(number.ToString(CultureInfo.InvariantCulture))) number++;
        return number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Inserts the reference and the definition. The <paramref name="selectionLength"/> characters at the caret
    /// are replaced by the reference. The definition follows the last existing definition in the
    /// &quot;APPENDIX&quot; section, else its last content line; <see cref="FootnoteInsert.Caret"/> is the
    /// position right after the reference.
    /// </summary>
    public static FootnoteInsert Insert(string text, int caret, int selectionLength, string name,
        string footnoteText)
    {
        var label = Label(name);
        if (label.Length == 0) throw new ArgumentException("Empty footnote name", nameof(name));
        caret = Math.Clamp(caret, 0, text.Length);
        // After clamping the caret, the selection can at most reach the end of the text, so the
        // slice after the reference never starts past it.
        selectionLength = Math.Clamp(selectionLength, 0, text.Length - caret);

        // reference at the caret (marker identifies it after the section normalization)
        var reference = "[^" + label + "]";
        // The marker sits right after the reference so that its index in the final text is the
        // returned caret, whatever lines the section creation or the definition insert shift.
        var marked = text[..caret] + reference + CaretMark + text[(caret + selectionLength)..];
        var document = TextDocument.Parse(marked);
        // Sections are parsed again after EnsureCommon because it changes the document, and line
        // indexes from the first parse would be stale.
        var added = Sections.Find(Sections.Parse(document), SectionNames.Appendix) is null
            ? SectionTemplate.EnsureCommon(document)
            : [];

        var appendix = Sections.Find(Sections.Parse(document), SectionNames.Appendix)
                       ?? throw new InvalidOperationException("APPENDIX missing after EnsureCommon");

        // Line breaks in the footnote text are joined with spaces so the definition stays on one
        // line; empty pieces from CRLF pairs are dropped.
        var entry = "[^" + label + "]: " + string.Join(" ",
            footnoteText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        var fenced = CodeFences.Mask(document.Lines);

        // after the last existing definition (and its continuation lines), else after the last content line
        int existing = -1;
        for (var i = appendix.ContentStart; i < appendix.ContentEnd; i++)
            if (!fenced[i] && Definition().IsMatch(document[i])) existing = i;
        if (existing >= 0)
        {
            var end = existing + 1;
            // Indented non-blank lines after a definition count as its continuation, so the new
            // entry goes after them; a blank line ends the definition.
            while (end < appendix.ContentEnd && document[end].Length > 0 &&
                   char.IsWhiteSpace(document[end][0]) && document[end].Trim().Length > 0) end++;
            document.ReplaceRange(end, 0, [entry]);
        }
        else
        {
            var lastContent = -1;
            for (var i = appendix.ContentStart; i < appendix.ContentEnd; i++)
                if (document[i].Trim().Length > 0) lastContent = i;

            if (lastContent >= 0)
            {
                // A blank line is added after the entry only when the next line has text or the
                // section ends there, so an existing blank line is not doubled.
                var needsBlankBefore = lastContent + 1 >= appendix.ContentEnd ||
                                       document[lastContent + 1].Trim().Length > 0;
                document.ReplaceRange(lastContent + 1, 0,
                    needsBlankBefore ? ["", entry, ""] : ["", entry]);
            }
            else if (appendix.ContentStart < appendix.ContentEnd)
                document.ReplaceRange(appendix.ContentStart + 1, 0, [entry, ""]);
            else
                document.ReplaceRange(appendix.ContentStart, 0, ["", entry, ""]);
        }

        var normalized = document.ToString();
        var markerIndex = normalized.IndexOf(CaretMark, StringComparison.Ordinal);
        return new FootnoteInsert(normalized.Remove(markerIndex, 1), markerIndex, label, added);
    }
}
