using System.Globalization;
using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Core.Figures;

/// <summary>
/// The rules and the link for <c>.drawio</c> source files - the sources that accompany exported <c>.png</c>
/// diagrams in a document's <c>figures</c> folder.
///
/// A source takes the next number like an export does, and the pair share it -
/// <c>003 diagram.drawio</c> pairs with <c>003 diagram.png</c>.
/// </summary>
public static partial class DrawIoFiles
{
    /// <summary>The extension the editor saves under.</summary>
    public const string Extension = ".drawio";

    /// <summary>The name a new source falls back to when it is given none.</summary>
    public const string DefaultName = "diagram";

    /// <summary>The origin of the diagrams.net embed.</summary>
    public const string EmbedOrigin = "https://embed.diagrams.net";

    /// <summary>The diagrams.net web app.</summary>
    public static readonly Uri WebApp = new("https://app.diagrams.net");

    /// <summary>
    /// The embed the front end opens - a diagrams.net instance in embed mode with the JSON protocol,
    /// in the given language.
    /// </summary>
    public static Uri EmbedUrl(string language)
        => new(EmbedOrigin + "/?embed=1&proto=json&spin=1&libraries=1&noExitBtn=0&saveAndExit=0"
            + "&lang=" + Uri.EscapeDataString(language));

    /// <summary>
    /// Highest number among the folder's <c>.drawio</c> sources and the images counted by
    /// <see cref="ResourceImages.HighestNumber"/>.
    /// </summary>
    public static int HighestNumber(IEnumerable<string> fileNames)
    {
        // The names are materialised once because they are enumerated twice, here and in
        // ResourceImages.HighestNumber.
        List<string> names = [.. fileNames];
        // Sources and images share one sequence. A new source therefore never takes a number an
        // image already uses, and an empty folder gives 0.
        return Math.Max(
            names
                .Where(f => string.Equals(Path.GetExtension(f), Extension, StringComparison.OrdinalIgnoreCase))
                .Select(f => LeadingNumber().Match(Path.GetFileName(f)))
                .Where(m => m.Success && m.Groups["n"].Value.Length <= 9)
                .Select(m => int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture))
                .DefaultIfEmpty(0).Max(),
            ResourceImages.HighestNumber(names));
    }

    /// <summary>
    /// Strips the extension the operator may have typed anyway and falls back to the default
    /// name, exactly as the image route does.
    /// </summary>
    public static string CleanName(string name)
    {
        // A null name is treated as empty and falls back to the default.
        string trimmed = (name ?? string.Empty).Trim();
        if (trimmed.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
        {
            // A typed extension is removed, so "x.drawio" becomes "x" and does not end up as
            // "x.drawio.drawio".
            trimmed = trimmed[..^Extension.Length];
        }

        // A name that is blank, or was only the extension, becomes "diagram".
        return string.IsNullOrWhiteSpace(trimmed) ? DefaultName : ResourceImages.CleanName(trimmed, ".png");
    }

    /// <summary>The next free source name: highest number + 1, three digits - matching the sibling export it will pair with.</summary>
    public static string NextFileName(IEnumerable<string> existingFileNames, string name = DefaultName)
        => (HighestNumber(existingFileNames) + 1).ToString("D3", CultureInfo.InvariantCulture) + ' ' + CleanName(name) + Extension;

    /// <summary>
    /// The export a source pairs with: the paths differ in extension alone. Whether the export exists yet is
    /// the caller's question.
    /// </summary>
    public static string PngPath(string diagramPath) => Path.ChangeExtension(diagramPath, ".png");

    /// <summary>The source a referenced image pairs with, or null when it pairs with none - not a <c>.png</c>, or no sibling <c>.drawio</c>.</summary>
    public static string? SourceOf(string pngPath)
    {
        // The extension check ignores case, so ".PNG" is accepted too.
        if (!string.Equals(Path.GetExtension(pngPath), ".png", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The pair differ only in extension, so the source sits in the same folder under the same
        // number and name.
        string source = Path.ChangeExtension(pngPath, Extension);
        // This checks the file system, so the result depends on what is on disk at call time.
        return File.Exists(source) ? source : null;
    }

    /// <summary>The digits at the head of numbered file names ("004 show_datastore").</summary>
    [GeneratedRegex(@"^(?<n>\d+)(?=[ _\-.])")]
    private static partial Regex LeadingNumber();

    /// <summary>
    /// Decodes a PNG data URL. Anything but a real PNG returns null.
    /// </summary>
    public static byte[]? PngFromDataUrl(string? dataUrl)
    {
        const string Prefix = "data:image/png;base64,";
        // A null URL or any other media type returns null before any decoding.
        if (dataUrl is null || !dataUrl.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            byte[] bytes = Convert.FromBase64String(dataUrl[Prefix.Length..]);
            byte[] pngMagic = [0x89, 0x50, 0x4E, 0x47];
            // The data must exceed 8 bytes and its first four bytes must equal pngMagic. Otherwise
            // null comes back.
            return bytes.Length > 8 && bytes.Take(4).SequenceEqual(pngMagic) ? bytes : null;
        }
        catch (FormatException)
        {
            // Malformed base64 returns null instead of throwing, which keeps the "null means not a
            // picture" rule.
            return null;
        }
    }
}
