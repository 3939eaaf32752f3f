using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Core.Figures;

/// <summary>
///   The image formats the editor works with, and the naming of figure files.
/// </summary>
public static partial class ResourceImages
{
    /// <summary>
    /// A leading dot is part of each entry because Path.GetExtension returns the extension with its
    /// dot, and matching ignores case.
    /// </summary>
    public static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".svg", ".webp"];

    // A leading numeric run followed by a space, underscore, hyphen or dot.
    [GeneratedRegex(@"^(?<n>\d+)(?=[ _\-.])")]
    private static partial Regex LeadingNumber();

    /// <summary>
    ///   The highest leading number among the image files. Runs longer than nine
    ///   digits would overflow int32, so they are not treated as numbers.
    /// </summary>
    public static int HighestNumber(IEnumerable<string> fileNames)
    {
        // With no numbered image the result is 0, so the first capture becomes 001.
        return fileNames
            .Where(f => ImageExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .Select(f => LeadingNumber().Match(Path.GetFileName(f)))
            .Where(m => m.Success && m.Groups["n"].Value.Length <= 9)
            .Select(m => int.Parse(m.Groups["n"].Value, System.Globalization.CultureInfo.InvariantCulture))
            .DefaultIfEmpty(0)
            .Max();
    }

    // ---------------------------------------------------------------------------
    // Naming a figure
    // ---------------------------------------------------------------------------

    public const string DefaultName = "screenshot";

    /// <summary>
    ///   Make a friendly name safe for a file name, dropping a trailing copy of
    ///   the extension.
    /// </summary>
    public static string CleanName(string name, string extension = ".png")
    {
        // Trailing dots are trimmed because Windows drops them from file names, which would make
        // "name." and "name" the same file.
        string clean = new string((name ?? string.Empty)
            .Where(c => !Path.GetInvalidFileNameChars().Contains(c))
            .ToArray()).Trim().TrimEnd('.');

        // An empty extension skips the strip, which is how NameOf keeps a name ending in something
        // like ".png".
        if (extension.Length > 0 && clean.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            clean = clean[..^extension.Length].TrimEnd();

        return clean.Length > 0 ? clean : DefaultName;
    }

    /// <summary>
    ///   A fresh capture's file name: the next free leading number and the chosen
    ///   name, prefixed and extensioned - "004 screenshot.png". It does not probe
    ///   the disk.
    /// </summary>
    public static string NextFileName(IEnumerable<string> existingFileNames, string name = DefaultName, string extension = ".png")
    {
        // D3 pads only up to three digits, so 1000 and above simply grow wider; 3 existing gives
        // "004 screenshot.png".
        return (HighestNumber(existingFileNames) + 1).ToString("D3", System.Globalization.CultureInfo.InvariantCulture)
            + " " + CleanName(name, extension) + extension;
    }

    /// <summary>Is this an image the editor works with? Every member uses the same test.</summary>
    public static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    ///   The name implied by a dropped, copied or pasted file: a leading run of
    ///   digits is a numbering rather than part of the name, and an empty name
    ///   falls back to <see cref="DefaultName"/>.
    /// </summary>
    public static string NameOf(string sourcePath)
    {
        string name = Path.GetFileNameWithoutExtension(sourcePath);
        // A name that is nothing but digits is kept as it is.
        Match m = LeadingNumber().Match(name + ".");
        // Stripping applies only when text follows the number: "003_login" becomes "login".
        if (m.Success && m.Length < name.Length)
            name = name[m.Length..].TrimStart(' ', '_', '-', '.');
        return CleanName(name, string.Empty);
    }
}
