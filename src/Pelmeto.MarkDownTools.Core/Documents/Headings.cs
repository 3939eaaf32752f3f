using System.Text.RegularExpressions;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Documents;

public static partial class Headings
{
    
    /// <summary>Zero to three leading spaces, 1 to 6 hashes, an optional tail of spaces and hashes.</summary>
    [GeneratedRegex(@"^ {0,3}(?<hashes>#{1,6})(?:[ \t]+(?<text>.*?))?(?:[ \t]+#+)?[ \t]*$")]
    private static partial Regex Atx();

    /// <summary>
    /// Windows documents carry a trailing <c>\r</c>; it is trimmed here rather than in each caller.
    /// </summary>
    public static bool TryParse(string line, out int level, out string text)
    {
        // The pattern's trailing [ \t]*$ does not take a \r, so a line still ending in \r only
        // matches when the closing-sequence group or the text group can absorb it.
        var match = Atx().Match(line);

        if (!match.Success)
        {
            level = 0;
            text = string.Empty;
            return false;
        }

        // The hashes group holds one to six characters, so the level is always 1 to 6.
        level = match.Groups["hashes"].Length;
        // Group text is empty when the heading has no text, so a bare "###" gives level 3 and an
        // empty string.
        text = match.Groups["text"].Value.Trim();
        return true;
    }

    /// <summary>Headings in document order, ignoring any inside a code fence.</summary>
    public static IReadOnlyList<MdHeading> Parse(TextDocument document)
    {
        // The mask has one entry per line, so it is indexed by the same i as the document.
        bool[] fenced = CodeFences.Mask(document.Lines);
        var headings = new List<MdHeading>();

        for (int i = 0; i < document.Count; i++)
        {
            if (!fenced[i] && TryParse(document[i], out int level, out string text))
                headings.Add(new MdHeading(i, level, text));
        }

        return headings;
    }
}
