using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Core.Text;

/// <summary>Search &amp; replace options; the search itself is pure logic so it is testable.</summary>
public sealed record SearchOptions(bool MatchCase = false, bool WholeWord = false, bool UseRegex = false);

public readonly record struct TextHit(int Index, int Length);

public static class TextSearch
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    /// <summary>Plain text is escaped (case-insensitive unless MatchCase); whole word anchors \b on both sides.</summary>
    public static Regex Build(string pattern, SearchOptions options)
    {
        // Regex.Escape makes every character literal, so "a.b" matches only "a.b" and not "axb".
        string body = options.UseRegex ? pattern : Regex.Escape(pattern);
        if (options.WholeWord)
            body = @"\b(?:" + body + @")\b";
        // Multiline lets ^ and $ match at each line of the document, not only at its ends.
        var regexOptions = RegexOptions.Multiline | RegexOptions.CultureInvariant;
        if (!options.MatchCase)
            regexOptions |= RegexOptions.IgnoreCase;

        // The two-second match timeout bounds a pathological user pattern; exceeding it throws
        // RegexMatchTimeoutException to the caller.
        return new Regex(body, regexOptions, Timeout);
    }

    /// <summary>First match at or after <paramref name="start"/>; if none, wraps to the top of the text.
    /// Zero‑length hits are skipped.</summary>
    public static TextHit? FindNext(string text, Regex pattern, int start)
    {
        // Clamping lets a caret past the end, or a negative one, be passed without Match throwing.
        start = Math.Clamp(start, 0, text.Length);
        var match = pattern.Match(text, start);
        // An empty match (for example "^" or "a*") would leave the caret stuck in place, so such
        // hits are stepped over.
        while (match.Success && match.Length == 0)
            match = match.NextMatch();

        // The wrap to the top runs only when the search did not already start there; otherwise the
        // same failed scan would repeat.
        if (!match.Success && start > 0)
        {
            match = pattern.Match(text);
            while (match.Success && match.Length == 0)
                match = match.NextMatch();
        }

        return match.Success ? new TextHit(match.Index, match.Length) : null;
    }

    /// <summary>Replacement for the hit currently present at its exact position; null when it no longer
    /// matches there. Regex substitutions apply.</summary>
    public static string? ReplacementAt(string text, Regex pattern, TextHit hit, string replacement, SearchOptions options)
    {
        // The text may have been edited since the hit was found, so the match must reappear at the
        // same index with the same length.
        var match = pattern.Match(text, hit.Index);
        if (!match.Success || match.Index != hit.Index || match.Length != hit.Length)
            return null;

        // Result expands $1 and similar only for regex searches; plain replacements are inserted
        // literally.
        return options.UseRegex ? match.Result(replacement) : replacement;
    }

    /// <summary>All non-empty-match replacements (regex substitutions when regex), in text order.</summary>
    public static IReadOnlyList<(TextHit Hit, string Replacement)> AllReplacements(
        string text, Regex pattern, string replacement, SearchOptions options) =>
        pattern.Matches(text)
            .Where(m => m.Length > 0)
            .Select(m => (new TextHit(m.Index, m.Length),
                          options.UseRegex ? m.Result(replacement) : replacement))
            .ToList();

    /// <summary>Applies all replacements back to front so indices stay valid; returns the new text and the count.</summary>
    public static (string NewText, int Count) ReplaceAll(string text, Regex pattern, string replacement, SearchOptions options)
    {
        var reps = AllReplacements(text, pattern, replacement, options);
        var sb = new System.Text.StringBuilder(text);
        // Working from the last hit backwards keeps earlier indices valid: replacing "a" at 2 with
        // "xyz" shifts only text after 2.
        for (int i = reps.Count - 1; i >= 0; i--)
            sb.Remove(reps[i].Hit.Index, reps[i].Hit.Length).Insert(reps[i].Hit.Index, reps[i].Replacement);
        return (sb.ToString(), reps.Count);
    }
}
