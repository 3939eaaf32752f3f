/*
 * Turns a heading's inline Markdown into its anchor id in three stages: InlineText strips markup
 * and applies typographic replacements, Slug reduces the result to the kept characters, and
 * UniqueAnchors runs both over a document's headings in order. Code spans are swapped for
 * placeholders before any other pattern runs, so markup inside code survives, and they are put
 * back only after the typography pass. UniqueAnchors shares one set of ids across all headings, so
 * each id depends on every heading before it.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Core.Anchors;

/// <summary>
/// Heading anchors: the slug of inline text and the disambiguation of repeated titles.
/// </summary>
public static partial class Slugger
{
    [GeneratedRegex(@"!\[[^\]]*\]\([^)]*\)")]
    private static partial Regex Image();

    [GeneratedRegex(@"\[(?<text>[^\]]*)\]\([^)]*\)")]
    private static partial Regex Link();

    [GeneratedRegex(@"</?[A-Za-z][^>]*>")]
    private static partial Regex HtmlTag();

    /// <summary>
    /// A backtick run not preceded by a backslash opens the span, and the closing run must have the
    /// same length with no further backtick on either side.
    /// </summary>
    [GeneratedRegex(@"(?<!\\)(?<ticks>`+)(?<code>.+?)(?<!`)\k<ticks>(?!`)")]
    private static partial Regex CodeSpan();

    [GeneratedRegex(@"(\*\*|__)(?=\S)(?<t>.+?)(?<=\S)\1")]
    private static partial Regex Strong();

    [GeneratedRegex(@"(?<![\w*])\*(?=\S)(?<t>.+?)(?<=\S)\*(?![\w*])|(?<![\w_])_(?=\S)(?<t>.+?)(?<=\S)_(?![\w_])")]
    private static partial Regex Emphasis();

    [GeneratedRegex(@"(^|[^-])---(?=[^-]|$)")]
    private static partial Regex EmDash();
    [GeneratedRegex(@"(^|\s)--(?=\s|$)")]
    private static partial Regex EnDashSpaced();
    [GeneratedRegex(@"(^|[^-\s])--(?=[^-\s]|$)")]
    private static partial Regex EnDash();
    [GeneratedRegex(@"\((?:c|r|tm)\)|\+-", RegexOptions.IgnoreCase)]
    private static partial Regex Replacements();

    /// <summary>The plain text a heading renders to: markup, typography and code spans stripped.</summary>
    public static string InlineText(string markdown)
    {
        var codes = new List<string>();
        var s = CodeSpan().Replace(markdown, m =>
        {
            codes.Add(m.Groups["code"].Value.Trim());
            return "\u0001" + (codes.Count - 1).ToString(CultureInfo.InvariantCulture) + "\u0002";
        });
        // Images go before links, otherwise Link would match the "[alt](src)" inside an image and
        // leave "!alt" behind.
        s = Image().Replace(s, string.Empty);
        s = Link().Replace(s, m => m.Groups["text"].Value);
        s = HtmlTag().Replace(s, string.Empty);
        // Strong runs before Emphasis so "**a**" is not read as emphasis around "*a*".
        s = Strong().Replace(s, m => m.Groups["t"].Value);
        s = Emphasis().Replace(s, m => m.Groups["t"].Value);
        s = Replacements().Replace(s, m => m.Value.ToLowerInvariant() switch
        {
            "(c)" => "©", "(r)" => "®", "(tm)" => "™", _ => "±",
        });
        // The em dash goes first so "---" is not taken apart by the en-dash patterns: "a---b"
        // gives "a—b", "a -- b" gives "a – b", and "a--b" gives "a–b".
        s = EmDash().Replace(s, "$1—");
        s = EnDashSpaced().Replace(s, "$1–");
        s = EnDash().Replace(s, "$1–");
        s = Regex.Replace(s, "\u0001(\\d+)\u0002",
            m => codes[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)]);
        // Backslashes are removed everywhere, including inside the restored code spans.
        return s.Replace("\\", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// The marked.js <c>slugger.slug</c> algorithm: lower-cased, spaces to hyphens, everything that is
    /// not a hyphen, underscore, letter, mark or number dropped.
    /// </summary>
    public static string Slug(string text)
    {
        var sb = new StringBuilder(text.Length);
        // Input is lower-cased first, so "Hello, World!" slugs to "hello-world".
        var lower = text.ToLowerInvariant();
        for (var i = 0; i < lower.Length; i++)
        {
            var c = lower[i];
            if (c == ' ')
            {
                sb.Append('-');
            }
            else if (IsKept(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    private static bool IsKept(char c)
    {
        if (c == '-' || c == '_')
            return true;
        if (c < 128)
            return char.IsAsciiLetterOrDigit(c);
        var category = char.GetUnicodeCategory(c);
        // In the UnicodeCategory enum this range runs from the letter categories through the mark
        // categories to the number categories.
        return category is >= UnicodeCategory.UppercaseLetter and <= UnicodeCategory.OtherNumber
            or UnicodeCategory.ConnectorPunctuation;
    }

    /// <summary>
    /// Anchors for a document's headings, in order, with marked.js's duplicate naming: repeats get the
    /// suffix -1, -2 and so on.
    /// </summary>
    public static IReadOnlyList<string> UniqueAnchors(IEnumerable<string> headingMarkdown)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var heading in headingMarkdown)
        {
            var basis = Slug(InlineText(heading));
            var id = basis;
            // seen.Add fails on a taken id, so the suffix grows: three "Intro" headings give
            // intro, intro-1, intro-2. A later "Intro 1" then gets intro-1-1.
            for (var n = 1; !seen.Add(id); n++)
                id = basis + "-" + n.ToString(CultureInfo.InvariantCulture);
            result.Add(id);
        }

        return result;
    }
}
