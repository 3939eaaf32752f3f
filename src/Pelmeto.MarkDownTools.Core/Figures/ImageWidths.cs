using System.Text.RegularExpressions;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Figures;

/// <summary>One <c>&lt;img&gt;</c> tag, located by its span in the document text.</summary>
/// <param name="Start">Offset of the tag's first character.</param>
/// <param name="Length">Length of the whole tag.</param>
/// <param name="Src">The raw <c>src</c> value, still to be resolved against the document folder.</param>
/// <param name="WidthPercent">
/// The percentage width declared in the tag's <c>style</c>, or null when there is none or it is
/// given in another unit.
/// </param>
public sealed record ImgTag(int Start, int Length, string Src, double? WidthPercent)
{
    public int End => Start + Length;
}

/// <summary>
/// Reads, changes and writes image widths and styles as text: a tag is located and only that tag
/// is rewritten, so nothing else in the line moves.
/// </summary>
public static partial class ImageWidths
{
    /// <summary>The allowed width range, in percent.</summary>
    public const int Min = 1, Max = 100;

    /// <summary>The snap values, in percent.</summary>
    public static readonly int[] Presets = [25, 50, 75, 100];

    /// <summary>The drop shadow preset, as a CSS box-shadow value.</summary>
    public const string ShadowValue =
        "0 1px 1px rgba(16,27,30,0.15), 0 2px 2px rgba(16,27,30,0.15), 0 4px 4px rgba(16,27,30,0.15), " +
        "0 8px 8px rgba(16,27,30,0.15), 0 16px 16px rgba(16,27,30,0.15)";

    [GeneratedRegex(@"<img\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ImgTagRegex();

    [GeneratedRegex(@"\bsrc\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))", RegexOptions.IgnoreCase)]
    private static partial Regex SrcAttr();

    [GeneratedRegex(@"\bstyle\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)')", RegexOptions.IgnoreCase)]
    private static partial Regex StyleAttr();

    /// <summary>
    /// Accepts only a percent value that makes up the whole declaration; "width: 40px" or "width:
    /// calc(50%)" give null.
    /// </summary>
    [GeneratedRegex(@"(?<=^|;)\s*width\s*:\s*(?<n>\d+(?:\.\d+)?)\s*%\s*(?:;|$)", RegexOptions.IgnoreCase)]
    private static partial Regex WidthPercent();

    /// <summary>
    /// Matches a width declaration of any unit so WithWidth drops it before writing its own.
    /// </summary>
    [GeneratedRegex(@"(?<=^|;)\s*width\s*:[^;]*(?:;|$)", RegexOptions.IgnoreCase)]
    private static partial Regex AnyWidth();

    /// <summary>Every <c>&lt;img&gt;</c> with a src, in document order. Tags in code fences are skipped.</summary>
    public static IReadOnlyList<ImgTag> Find(string text)
    {
        var inFence = CodeFences.Mask(TextDocument.Parse(text).Lines);
        // Builds line start offsets treating "\r\n", "\n" and a lone "\r" each as one break, so
        // indices line up with the fence mask.
        var lineStart = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] is '\r' && i + 1 < text.Length && text[i + 1] is '\n')
            {
                i++;
            }

            if (text[i] is '\n' or '\r')
            {
                lineStart.Add(i + 1);
            }
        }

        var tags = new List<ImgTag>();
        foreach (Match match in ImgTagRegex().Matches(text))
        {
            var index = lineStart.BinarySearch(match.Index);
            // When a tag starts mid-line, BinarySearch returns the complement of the next line
            // start; subtracting one gives the containing line, e.g. starts [0, 10, 25] and offset
            // 12 give line 1.
            index = index >= 0 ? index : ~index - 1;
            // A tag on a line beyond the mask is kept rather than skipped.
            if (index >= 0 && index < inFence.Length && inFence[index])
            {
                continue;
            }

            // Without a src it is not an image this editor can point at a file, so it is left out
            // of an image's occurrence count rather than claiming one.
            var src = SrcAttr().Match(match.Value);
            if (src.Success)
            {
                tags.Add(new ImgTag(match.Index, match.Length, src.Groups["v"].Value, Width(match.Value)));
            }
        }

        return tags;
    }

    /// <summary>The width in percent from a tag's style, or null when there is none.</summary>
    public static double? Width(string tag)
    {
        var style = StyleAttr().Match(tag);
        if (!style.Success)
        {
            return null;
        }

        var width = WidthPercent().Match(style.Groups["v"].Value);
        return width.Success
            ? double.Parse(width.Groups["n"].Value, System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// The file a tag's src points at, resolved against the document's folder; null for anything
    /// that is not a local file (a remote image, empty src). The query and anchor are dropped first.
    /// </summary>
    public static string? ResolveSrc(string src, string documentFolder)
    {
        var value = src.Trim();
        // The query or anchor is cut before resolving, e.g. "img/a.png?v=2#x" becomes "img/a.png".
        var stop = value.IndexOfAny(['?', '#']);
        if (stop >= 0)
        {
            value = value[..stop];
        }

        if (value.Length == 0)
        {
            return null;
        }

        // The scheme length check keeps a Windows drive path such as "C:\a.png", whose one-letter
        // scheme would otherwise parse as an absolute URI, on the local path route.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme.Length > 1)
        {
            return uri.IsFile ? Path.GetFullPath(uri.LocalPath) : null;
        }

        try
        {
            return Path.GetFullPath(Path.Combine(
                documentFolder, Uri.UnescapeDataString(value).Replace('/', Path.DirectorySeparatorChar)));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// The tag for a file at the given occurrence, matched by resolved path rather than by src text.
    /// </summary>
    public static ImgTag? Locate(string text, string documentPath, string imagePath, int occurrence)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(documentPath)) ?? string.Empty;
        var target = Path.GetFullPath(imagePath);
        var tags = Find(text)
            .Where(t => ResolveSrc(t.Src, folder) is { } p &&
                        string.Equals(p, target, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // An out-of-range occurrence is clamped to the first or last matching tag rather than
        // returning null.
        return tags.Count == 0 ? null : tags[Math.Clamp(occurrence, 0, tags.Count - 1)];
    }

    /// <summary>The tag with <c>width</c> set to the percentage, every other declaration untouched.</summary>
    public static string WithWidth(string tag, int percent)
    {
        if (percent is < Min or > Max)
        {
            throw new ArgumentOutOfRangeException(nameof(percent), percent, null);
        }

        var size = "width: " + percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        var style = StyleAttr().Match(tag);

        if (!style.Success)
        {
            // Offset 4 is just after "<img", where the new attribute goes ahead of any others.
            return tag.Insert(4, " style=\"" + size + "\"");
        }

        var group = style.Groups["v"];
        // Existing width declarations are removed and the new width is put first, e.g. "border: 0;
        // width: 30%" becomes "width: 50%; border: 0".
        var rest = AnyWidth().Replace(group.Value, string.Empty).Trim().TrimStart(';').Trim();
        var updated = rest.Length == 0 ? size : size + "; " + rest;
        return tag[..group.Index] + updated + tag[(group.Index + group.Length)..];
    }

    /// <summary>Any declaration in a style string, located by property name.</summary>
    private static Regex StyleProperty(string property) =>
        new(@"(?<=^|;)\s*" + Regex.Escape(property) + @"\s*:[^;]*(?:;|$)", RegexOptions.IgnoreCase);

    /// <summary>The value of a declaration in a tag's style, without the property or the semicolon.</summary>
    public static string? StyleValue(string tag, string property)
    {
        var style = StyleAttr().Match(tag);
        if (!style.Success)
        {
            return null;
        }

        var declaration = StyleProperty(property).Match(style.Groups["v"].Value);
        if (!declaration.Success)
        {
            return null;
        }

        // Keeps only the text after the first colon, so a value containing colons is returned
        // whole.
        var text = declaration.Value.Trim().TrimEnd(';');
        return text[(text.IndexOf(':') + 1)..].Trim();
    }

    /// <summary>
    /// The tag with the declaration set to a value, or removed when the value is null. A style
    /// attribute is created when the tag has none and dropped when nothing is left in it.
    /// </summary>
    public static string WithStyle(string tag, string property, string? value)
    {
        var declaration = value is null ? null : property + ": " + value;
        var style = StyleAttr().Match(tag);

        if (!style.Success)
        {
            return declaration is null ? tag : tag.Insert(4, " style=\"" + declaration + "\"");
        }

        var group = style.Groups["v"];
        // Any existing declaration for the property is removed first, so setting a value replaces
        // it and the new one goes last.
        var rest = StyleProperty(property).Replace(group.Value, string.Empty).Trim().Trim(';').Trim();
        var updated = declaration is null ? rest : rest.Length == 0 ? declaration : rest + "; " + declaration;

        if (updated.Length == 0)
        {
            // Nothing left: take the whole attribute out, and the space that led it, rather than
            // leaving an empty quoted pair behind.
            var start = style.Index;
            // Walks back over the whitespace before the attribute so no double space is left in
            // the tag.
            while (start > 0 && char.IsWhiteSpace(tag[start - 1]))
            {
                start--;
            }

            return tag[..start] + tag[(style.Index + style.Length)..];
        }

        return tag[..group.Index] + updated + tag[(group.Index + group.Length)..];
    }

    /// <summary>
    /// The tag with its box shadow set relative to the preview profile's state: no declaration when
    /// both agree, the shadow preset when only the tag wants one, <c>none</c> when only the profile has one.
    /// </summary>
    public static string WithShadow(string tag, bool shadow, bool profileShadow) =>
        WithStyle(tag, "box-shadow", shadow == profileShadow ? null : shadow ? ShadowValue : "none");

    /// <summary>An integer percent, with or without a trailing percent sign; null when it is out of range.</summary>
    public static int? ParsePercent(string? input) =>
        int.TryParse((input ?? string.Empty).Trim().TrimEnd('%').Trim(),
            System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture,
            out var value) && value is >= Min and <= Max
            ? value
            : null;
}
