using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Core.Snippets;

/// <summary>One emoji: its shortcode and its glyph.</summary>
public sealed record Emoji(string Shortcode, string Glyph)
{
    /// <summary>The Markdown form: <c>:shortcode:</c>.</summary>
    public string Markdown => ":" + Shortcode + ":";
}

/// <summary>One ### group from the shortcode list, in the list's own order.</summary>
public sealed record EmojiCategory(string Name, IReadOnlyList<Emoji> Items);

/// <summary>Emoji picker data: the bundled categorised markdown tables joined with the emoji.js codepoint map into
/// shortcode + glyph. Shortcodes without a resolvable codepoint sequence are dropped.</summary>
public static partial class EmojiCatalog
{
    private const string ResourceName = "Pelmeto.MarkDownTools.Core.Emoji.shortcodes.md";

    /// <summary>The bundled categorised markdown (### headings followed by shortcode tables).</summary>
    public static string ShortcodeMarkdown()
    {
        using var stream = typeof(EmojiCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Missing resource " + ResourceName);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>shortcode to dash-separated lowercase-hex codepoint sequence, from emoji.js by first appearance.</summary>
    public static Dictionary<string, string> ParseCodepoints(string emojiJs)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match m in MapEntry().Matches(emojiJs))
            map.TryAdd(m.Groups[1].Value, m.Groups[2].Value);
        return map;
    }

    /// <summary>The glyph for a codepoint sequence ("1f3f3-fe0f-200d-1f308" = rainbow flag), or null when a part
    /// is not a valid Unicode scalar value.</summary>
    public static string? Glyph(string codepoints)
    {
        var text = new StringBuilder();
        foreach (string part in codepoints.Split('-'))
        {
            if (!int.TryParse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int codepoint)
                || codepoint > 0x10FFFF || codepoint is >= 0xD800 and <= 0xDFFF)
                return null;
            text.Append(char.ConvertFromUtf32(codepoint));
        }
        return text.ToString();
    }

    /// <summary>Joins the categorised markdown with the codepoint map; each shortcode appears once per category and only
    /// where its codepoints resolve to a glyph.</summary>
    public static IReadOnlyList<EmojiCategory> Parse(string shortcodeMarkdown, IReadOnlyDictionary<string, string> codepoints)
    {
        var result = new List<EmojiCategory>();
        string? name = null;
        var items = new List<Emoji>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void Flush()
        {
            if (name != null && items.Count > 0)
                result.Add(new EmojiCategory(name, items.ToList()));
            items.Clear();
            seen.Clear();
        }

        foreach (string raw in shortcodeMarkdown.Split('\n'))
        {
            // Trim also drops the '\r' left by splitting CRLF text on '\n'.
            string line = raw.Trim();
            if (line.Length == 0)
                continue;
            // Any non-table line starts a new category, so the heading closes the previous group's
            // rows.
            if (!line.StartsWith('|'))
            {
                Flush();
                name = line.TrimStart('#', ' ');
                continue;
            }
            foreach (Match m in CodeCell().Matches(line))
            {
                string shortcode = m.Groups[1].Value;
                // Rows before the first heading are ignored, and a repeat within one category is
                // dropped before the lookup.
                if (name != null && seen.Add(shortcode) && codepoints.TryGetValue(shortcode, out string? codes)
                    && Glyph(codes) is { } glyph)
                    items.Add(new Emoji(shortcode, glyph));
            }
        }
        // The final category has no following heading, so it is flushed after the loop.
        Flush();
        return result;
    }

    /// <summary>The categories built from the emoji.js at <paramref name="emojiJsPath"/>; empty when that file is absent.</summary>
    public static IReadOnlyList<EmojiCategory> Load(string emojiJsPath) =>
        !File.Exists(emojiJsPath)
            ? Array.Empty<EmojiCategory>()
            : Parse(ShortcodeMarkdown(), ParseCodepoints(File.ReadAllText(emojiJsPath)));

    /// <summary><c>`:code:`</c> in a table row.</summary>
    [GeneratedRegex("`:([a-z0-9_+-]+):`")] private static partial Regex CodeCell();
    /// <summary><c>"code":"hex"</c> in emoji.js.</summary>
    [GeneratedRegex("\"([a-z0-9_+-]+)\"\\s*:\\s*\"([0-9a-f]+(?:-[0-9a-f]+)*)\"")] private static partial Regex MapEntry();
}
