using System.Text;
using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Core.Text;

/// <summary>
/// Toggles inline Markdown styling around the caret's word or a selection: <c>*italic*</c>,
/// <c>**bold**</c>, <c>***both***</c>, <c>&lt;u&gt;…&lt;/u&gt;</c> (Markdown has no underline syntax)
/// and colour as <c>&lt;span style="color:#rgb"&gt;…&lt;/span&gt;</c>.
/// A list prefix (<c>1. </c>, <c>- </c>, <c>&gt; </c>) is kept outside the styling, so it reads
/// <c>1. **item**</c> and not <c>**1. item**</c> — and stale runs of the same marker are cleaned up
/// rather than stacked.
/// </summary>
public static partial class InlineFormat
{
    private const string UOpen = "<u>";
    private const string UClose = "</u>";
    private const string Strike = "~~";
    private const string Mark = "==";
    private const string SpanClose = "</span>";

    #region The patterns, named once

    [GeneratedRegex(@"^(?:\s*(?:[-+*]\s+|\d+[.)]\s+|>\s*|#{1,6}\s+))*\s*")]
    private static partial Regex LinePrefix();

    [GeneratedRegex(@"</?u\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex UnderlineTags();

    [GeneratedRegex(@"(?<!\*)\*+(?!\*)")]
    private static partial Regex StarRuns();

    [GeneratedRegex(@"(?<!~)~~(?!~)")]
    private static partial Regex StrikeRuns();

    [GeneratedRegex(@"(?<!=)==(?!=)")]
    private static partial Regex MarkRuns();

    [GeneratedRegex(@"\r\n|\n|\r")]
    private static partial Regex LineBreak();

    [GeneratedRegex(@"<span\s+style\s*=\s*""\s*color\s*:\s*([^;""<>]+?)\s*;?\s*""\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex ColorOpen();

    [GeneratedRegex(@"^<span\s+style\s*=\s*""\s*color\s*:\s*([^;""<>]+?)\s*;?\s*""\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex ColorOpenAtStart();

    [GeneratedRegex(@"<span\b", RegexOptions.IgnoreCase)]
    private static partial Regex AnySpanOpen();

    [GeneratedRegex(@"</span\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex AnySpanClose();

    [GeneratedRegex(@"^(?:[a-zA-Z]+|#[0-9a-fA-F]{3,8}|(?:rgb|rgba|hsl|hsla)\([0-9.,%\s]+\))$")]
    private static partial Regex ColorValue();

    #endregion

    /// <summary>The tag that opens a colour span. Public so a UI can show exactly what would be inserted.</summary>
    public static string ColorSpanOpen(string color) => $"""<span style="color:{color}">""";

    /// <summary>
    /// Toggles <paramref name="style"/> around the caret's word when there is no selection, or around
    /// the selection as it is. Toggles: applied again it comes off. Null when nothing changes.
    /// </summary>
    public static InlineEdit? Apply(string text, int selectionStart, int selectionLength, InlineStyle style, string? color = null)
    {
        // Whitespace-only colour counts as none, and the value is checked before any edit, so bad
        // input throws rather than writing broken markup.
        color = string.IsNullOrWhiteSpace(color) ? null : color.Trim();
        if (color is not null && !ColorValue().IsMatch(color))
            throw new ArgumentException($"Not a colour value: {color}", nameof(color));

        var start = Math.Clamp(selectionStart, 0, text.Length);
        // Both values are clamped so out-of-range input never slices past the end of the text.
        // Start is clamped first, so the length clamp is never negative.
        var length = Math.Clamp(selectionLength, 0, text.Length - start);

        if (length == 0)
        {
            // No selection: format the word the caret is in, or leave a pair for the styling.
            var (wordStart, wordEnd) = WordAt(text, start);
            // When the caret is not in a word, an empty pair is inserted at the caret instead.
            if (wordStart == wordEnd) return EmptyPair(start, style, color);
            start = wordStart;
            length = wordEnd - wordStart;
        }

        var selected = text[start..(start + length)];
        // The selection is trimmed first, so a selection ending on a line break still counts as a
        // single line.
        if (LineBreak().IsMatch(selected.TrimEnd('\r', '\n'))) return ApplyLines(start, selected, style, color);

        // Take the enclosing markers too, so applying twice turns it off rather than nesting a second one.
        (start, length) = Expand(text, start, length);
        selected = text[start..(start + length)];
        return ApplySingle(start, selected, style, color);
    }

    /// <summary>Grows a range past markers that surround exactly it (<c>&lt;u&gt;</c>, colour spans, <c>~~</c>, <c>==</c>, <c>*</c>), so the toggle can undo.</summary>
    public static (int Start, int Length) Expand(string text, int start, int length)
    {
        // The loop repeats until nothing grows, since each marker kind can expose another one
        // around it, in any nesting order.
        bool grew;
        do
        {
            grew = false;

            // The case of the tag is ignored, matching UnderlineTags, so <U>x</U> also grows.
            if (start >= UOpen.Length && start + length + UClose.Length <= text.Length
                && string.Compare(text, start - UOpen.Length, UOpen, 0, UOpen.Length, StringComparison.OrdinalIgnoreCase) == 0
                && string.Compare(text, start + length, UClose, 0, UClose.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                start -= UOpen.Length;
                length += UClose.Length;
                grew = true;
            }

            if (start > 0 && start + length + SpanClose.Length <= text.Length
                && string.Compare(text, start + length, SpanClose, 0, SpanClose.Length, StringComparison.OrdinalIgnoreCase) == 0
                && text[start - 1] == '>')
            {
                var open = text.LastIndexOf("<span", start - 1, StringComparison.OrdinalIgnoreCase);
                // The match must end exactly at start, so a span with other text between its '>'
                // and the range is never absorbed.
                if (open >= 0 && ColorOpenAtStart().Match(text[open..start]) is { Success: true } m && m.Length == start - open)
                {
                    start = open;
                    length += SpanClose.Length;
                    grew = true;
                }
            }

            foreach (var marker in new[] { Strike, Mark })
                if (start >= marker.Length && start + length + marker.Length <= text.Length
                    && text[(start - marker.Length)..start] == marker
                    && text[(start + length)..(start + length + marker.Length)] == marker)
                {
                    start -= marker.Length;
                    length += marker.Length;
                    grew = true;
                }

            // The star counts are taken per pass after the tag checks, so <u> inside emphasis and
            // emphasis inside <u> both unwind.
            var before = 0;
            while (start - before > 0 && text[start - before - 1] == '*') before++;
            var after = 0;
            while (start + length + after < text.Length && text[start + length + after] == '*') after++;
            // At most three stars are taken per pass, so ****x**** grows by three; leftover stars
            // need another pass, which the loop gives while it grows.
            var take = Math.Min(Math.Min(before, after), 3);
            if (take > 0)
            {
                start -= take;
                length += take;
                grew = true;
            }
        }
        while (grew);

        return (start, length);
    }

    /// <summary>The caret alone: a matching empty pair, caret between. Null for styles that need a selection.</summary>
    private static InlineEdit? EmptyPair(int at, InlineStyle style, string? color)
    {
        var (open, close) = style switch
        {
            InlineStyle.Italic => ("*", "*"),
            InlineStyle.Bold => ("**", "**"),
            InlineStyle.BoldItalic => ("***", "***"),
            InlineStyle.Underline => (UOpen, UClose),
            InlineStyle.Strikethrough => (Strike, Strike),
            InlineStyle.Highlight => (Mark, Mark),
            InlineStyle.Color when color is not null => (ColorSpanOpen(color), SpanClose),
            _ => (string.Empty, string.Empty),
        };
        // The caret lands between the pair. Colour with no value, and Normal, give no pair and so
        // return null.
        return string.IsNullOrEmpty(open) ? null : new InlineEdit(at, 0, open + close, at + open.Length, 0);
    }

    /// <summary>One word or a run of text within one line: keeps its list prefix, sits inside any other styling.</summary>
    private static InlineEdit? ApplySingle(int start, string selected, InlineStyle style, string? color)
    {
        var (list, core, trail) = Split(selected);
        // A selection made only of a prefix or only of spaces has nothing to style.
        if (core.Length == 0) return null;

        var parsed = Parse(core);
        var on = !Has(parsed, style, color);
        var turned = Turn(parsed, style, on, color);
        var (wrapped, prefixLength) = Build(turned);

        var replacement = list + wrapped + trail;
        // Toggled twice back to where it started: no edit at all, not a pointless rewrite that adds markers.
        return replacement == selected ? null : new InlineEdit(start, selected.Length, replacement, start + list.Length + prefixLength, turned.Core.Length);
    }

    /// <summary>A selection that spans several lines: each line is styled on its own, so a line in the middle never grows a stray marker out at the front of the first one.</summary>
    private static InlineEdit? ApplyLines(int start, string selected, InlineStyle style, string? color)
    {
        // Split and Matches use the same pattern, so the separator list has one fewer item than
        // the line list, and the original \r\n, \n or \r is written back between lines.
        var rawLines = LineBreak().Split(selected);
        var separators = LineBreak().Matches(selected).Select(m => m.Value).ToList();
        var lines = rawLines.Select(Split).ToList();
        // A blank line or one holding only a prefix gets null, so it is copied back unchanged and
        // left out of the all-lines test.
        var cores = lines.Select(l => l.CoreText.Length == 0 ? null : (Parsed?)Parse(l.CoreText)).ToList();
        var formatted = cores.Where(p => p is not null).Select(p => p!.Value).ToList();
        if (formatted.Count == 0) return null;

        // Off only when every line already carries it.
        var on = !formatted.All(p => Has(p, style, color));
        var builder = new StringBuilder();
        for (var i = 0; i < lines.Count; i++)
        {
            var (list, core, trail) = lines[i];
            if (cores[i] is { } p)
            {
                var turned = Turn(p, style, on, color);
                builder.Append(list).Append(Build(turned).Text).Append(trail);
            }
            else builder.Append(list).Append(core).Append(trail);
            if (i < separators.Count) builder.Append(separators[i]);
        }

        var replacement = builder.ToString();
        // After a multi-line edit the whole replacement is selected, not just the cores.
        return replacement == selected ? null : new InlineEdit(start, selected.Length, replacement, start, replacement.Length);
    }

    private static bool Has(Parsed p, InlineStyle style, string? color) => style switch
    {
        InlineStyle.Italic => p.Italic,
        InlineStyle.Bold => p.Bold,
        InlineStyle.BoldItalic => p.Italic && p.Bold,
        InlineStyle.Underline => p.Underline,
        InlineStyle.Strikethrough => p.Strike,
        InlineStyle.Highlight => p.Mark,
        InlineStyle.Color => color is null || string.Equals(p.Color, color, StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    /// <summary>A line's list/heading prefix, its text, and any trailing spaces: the part that is formatted leaves the two ends alone.</summary>
    private static (string ListPrefix, string CoreText, string Trailing) Split(string line)
    {
        // The prefix pattern always matches, possibly empty, so Value is never null; stacked
        // prefixes such as "> - " or "1. " are taken together.
        var prefix = LinePrefix().Match(line).Value;
        var rest = line[prefix.Length..];
        var coreText = rest.TrimEnd();
        return (prefix, coreText, rest[coreText.Length..]);
    }

    /// <summary>
    /// Peels markers off the WORD, not off the selection: a selection that swallows <c>&lt;u&gt;…&lt;/u&gt;</c>
    /// or <c>&lt;span&gt;…&lt;/span&gt;</c> whole has to undo it — otherwise asking for bold around an
    /// underlined word stacks markup inside markup instead of toggling.
    /// </summary>
    private static Parsed Parse(string s)
    {
        bool italic = false, bold = false, underline = false, strike = false, mark = false;
        string? color = null;
        bool grew;
        do
        {
            grew = false;

            // The two formats that are not Markdown come FIRST, outside-in: `<u><span…>core</span></u>`
            // unwinds to the core, and a span that wraps more markup (emphasis, another span) is left
            // whole rather than cut anywhere that would leave an unclosed tag behind.
            if (s.Length >= UOpen.Length + UClose.Length && s.StartsWith(UOpen, StringComparison.OrdinalIgnoreCase)
                && s.EndsWith(UClose, StringComparison.OrdinalIgnoreCase))
            {
                var inner = s[UOpen.Length..(s.Length - UClose.Length)];
                // An inner <u> or </u> means the outer tags may not pair with each other, so the
                // text is left as it is.
                if (!UnderlineTags().IsMatch(inner)) { underline = true; s = inner; grew = true; }
            }

            if (color is null && ColorOpenAtStart().Match(s) is { Success: true } opening
                && s.EndsWith(SpanClose, StringComparison.OrdinalIgnoreCase)
                && s.Length >= opening.Length + SpanClose.Length)
            {
                var inner = s[opening.Length..(s.Length - SpanClose.Length)];
                // A span wrapping another span is left whole, because peeling it could pair one
                // span's open tag with another's close tag.
                if (!AnySpanOpen().IsMatch(inner) && !AnySpanClose().IsMatch(inner))
                {
                    color = opening.Groups[1].Value;
                    s = inner;
                    grew = true;
                }
            }

            // Strike and highlight wrap whole runs, so the inside of a core is never a half pair.
            if (s.Length > 2 * Strike.Length && s.StartsWith(Strike, StringComparison.Ordinal) && s.EndsWith(Strike, StringComparison.Ordinal)
                && s[2] != '~' && s[^3] != '~' && !s[2..^2].Contains(Strike, StringComparison.Ordinal))
            { strike = true; s = s[2..^2]; grew = true; }

            if (s.Length > 2 * Mark.Length && s.StartsWith(Mark, StringComparison.Ordinal) && s.EndsWith(Mark, StringComparison.Ordinal)
                && s[2] != '=' && s[^3] != '=' && !s[2..^2].Contains(Mark, StringComparison.Ordinal))
            { mark = true; s = s[2..^2]; grew = true; }

            // Peel only a matching run that exactly fills both ends (* / ** / ***), never one inside them.
            var left = s.TakeWhile(c => c == '*').Count();
            var right = s.Reverse().TakeWhile(c => c == '*').Count();
            var peel = Math.Min(Math.Min(left, right), 3);
            // Peels only when no star run inside the core has the same length as the ends, so *a*
            // and *b* is not read as italic around "a* and *b".
            if (peel > 0 && s.Length > 2 * peel && Regex.Matches(s[peel..^peel], @"\*+").All(r => r.Length != peel))
            {
                // Worked example: *** peels as italic plus bold, ** as bold only and * as italic
                // only.
                italic |= peel != 2;     // * and *** both open italic; ** alone is bold
                bold |= peel >= 2;
                s = s[peel..^peel];
                grew = true;
            }
        }
        while (grew);

        return new Parsed(italic, bold, underline, strike, color, s, mark);
    }

    private readonly record struct Parsed(bool Italic, bool Bold, bool Underline, bool Strike, string? Color, string Core, bool Mark = false);

    /// <summary>Switches one aspect. Bold alone (<c>**</c>) among runs of <c>*</c> inside the core is folded into the new pair rather than left nested.</summary>
    private static Parsed Turn(Parsed p, InlineStyle style, bool on, string? color) => style switch
    {
        // Normal strips everything: the menu entry must give a genuinely plain line, not just drop one aspect.
        InlineStyle.Normal => new Parsed(false, false, false, false, null, Strip(p.Core)),
        InlineStyle.Italic => p with { Italic = on, Core = on ? ReplaceMarkers(p.Core, n => n == 3 ? "**" : n == 1 ? "" : null) : p.Core },
        InlineStyle.Bold => p with { Bold = on, Core = on ? ReplaceMarkers(p.Core, n => n == 3 ? "*" : n == 2 ? "" : null) : p.Core },
        InlineStyle.BoldItalic => p with { Italic = on, Bold = on, Core = on ? ReplaceMarkers(p.Core, n => n > 3 ? null : "") : p.Core },
        InlineStyle.Strikethrough => p with { Strike = on, Core = on ? StripStrike(p.Core) : p.Core },
        InlineStyle.Highlight => p with { Mark = on, Core = on ? StripMark(p.Core) : p.Core },
        InlineStyle.Color => on && color is not null
            ? p with { Color = color, Core = StripColors(p.Core) }
            : p with { Color = null },
        _ => p with { Underline = on, Core = on ? UnderlineTags().Replace(p.Core, string.Empty) : p.Core },
    };

    /// <summary>The core with every styling the app writes removed: markers, underline, strike, highlight and colour.</summary>
    private static string Strip(string s) => StripMark(StripStrike(StripColors(ReplaceMarkers(UnderlineTags().Replace(s, string.Empty), _ => string.Empty))));

    /// <summary>Removes every <c>==</c> that touches text; one standing free between spaces is real text and stays.</summary>
    private static string StripMark(string s) => MarkRuns().Replace(s, m =>
        (m.Index > 0 && !char.IsWhiteSpace(s[m.Index - 1])) || (m.Index + m.Length < s.Length && !char.IsWhiteSpace(s[m.Index + m.Length])) ? string.Empty : m.Value);

    private static string StripStrike(string s) => StrikeRuns().Replace(s, m =>
        (m.Index > 0 && !char.IsWhiteSpace(s[m.Index - 1])) || (m.Index + m.Length < s.Length && !char.IsWhiteSpace(s[m.Index + m.Length])) ? string.Empty : m.Value);

    /// <summary>Removes every colour span, and the close tags only when every span in the text is a colour span.</summary>
    private static string StripColors(string s)
    {
        var opens = ColorOpen().Matches(s).Count;
        if (opens == 0) return s;
        // Counted BEFORE the opens go, and matched to exactly one `<span`: another span's close
        // must never be taken as ours, whatever order the spans and colours came in.
        var everySpanHasColour = AnySpanOpen().Matches(s).Count == opens;
        // Removing the open tags first would change the span count, so everySpanHasColour is
        // worked out before this line.
        s = ColorOpen().Replace(s, string.Empty);
        // When a non-colour span is present, close tags are kept, because there is no way to tell
        // which close belongs to which open.
        return everySpanHasColour ? AnySpanClose().Replace(s, string.Empty) : s;
    }

    private static string ReplaceMarkers(string s, Func<int, string?> byLength) => StarRuns().Replace(s,
        m => (m.Index > 0 && !char.IsWhiteSpace(s[m.Index - 1])) || (m.Index + m.Length < s.Length && !char.IsWhiteSpace(s[m.Index + m.Length])) ? byLength(m.Length) ?? m.Value : m.Value);

    /// <summary>The selection wrapped for its Markdown rendering, and how long the markers stacked in FRONT of it are — which is where the caret has to land.</summary>
    private static (string Text, int PrefixLength) Build(Parsed p)
    {
        // Bold comes before italic, so a bold-italic word opens with *** and its closing stars
        // mirror the opening ones.
        var emphasis = (p.Bold ? "**" : string.Empty) + (p.Italic ? "*" : string.Empty);
        // Highlight outside strike on both ends, so a toggle never leaves a second,
        // differently-ordered pair of markers around the word.
        var prefix = (p.Mark ? Mark : string.Empty) + (p.Strike ? Strike : string.Empty);
        // The closing markers are in reverse order of the prefix, for example ==~~x~~== with both
        // set, so the pairs nest properly.
        var suffix = (p.Strike ? Strike : string.Empty) + (p.Mark ? Mark : string.Empty);
        var colourOpen = p.Color is null ? string.Empty : ColorSpanOpen(p.Color);
        // The prefix length is where the core starts inside the wrapped text. With bold and
        // underline set it is 2 + 3 = 5.
        var prefixLength = prefix.Length + emphasis.Length + colourOpen.Length + (p.Underline ? UOpen.Length : 0);
        var wrapped = prefix + emphasis + colourOpen + (p.Underline ? UOpen : string.Empty)
            + p.Core
            + (p.Underline ? UClose : string.Empty) + (p.Color is null ? string.Empty : SpanClose) + emphasis + suffix;
        return (wrapped, prefixLength);
    }

    private static (int Start, int End) WordAt(string text, int caret)
    {
        // Hyphens and underscores count as word characters, so a caret anywhere in foo-bar_baz
        // selects all of it.
        bool IsWord(char c) => char.IsLetterOrDigit(c) || c is '-' or '_';
        var start = caret;
        while (start > 0 && IsWord(text[start - 1])) start--;
        var end = caret;
        while (end < text.Length && IsWord(text[end])) end++;
        return (start, end);
    }
}
