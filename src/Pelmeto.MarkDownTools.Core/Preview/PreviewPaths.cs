namespace Pelmeto.MarkDownTools.Core.Preview;

/// <summary>
/// Maps files on disk to addresses served inside the preview window.
///
/// The absolute path is part of the URL rather than hashed away, and a path
/// containing <c>.</c> or <c>..</c> segments is refused when mapped back.
/// </summary>
public static class PreviewPaths
{
    /// <summary>
    /// Host used for the preview's virtual host mapping.
    /// </summary>
    public const string Host = "nafmd.local";

    public const string Origin = $"https://{Host}";

    /// <summary>Static assets that ship next to the preview page itself.</summary>
    public const string AssetPrefix = "/__nafmd/";

    public static string ToUrlPath(string fullPath)
    {
        fullPath = Path.GetFullPath(fullPath);

        // The two leading backslashes mark a UNC path, and "UNC" takes the place of the drive
        // letter as the first segment.
        if (fullPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // UNC: \\server\share\... -> /UNC/server/share/...
            var rest = fullPath[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
            return "/" + string.Join('/', new[] { "UNC" }.Concat(rest).Select(Uri.EscapeDataString));
        }

        // Drive: C:\a\b -> /C/a/b
        var drive = fullPath[..1].ToUpperInvariant();
        // This skips the three characters "C:\", which assumes a drive-rooted full path.
        var segments = fullPath[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Each segment is escaped on its own, so a '/' or '%' inside a name cannot split or merge
        // segments.
        return "/" + string.Join('/', new[] { drive }.Concat(segments).Select(Uri.EscapeDataString));
    }

    public static string ToUrl(string fullPath) => Origin + ToUrlPath(fullPath);

    /// <summary>
    /// Reverses <see cref="ToUrlPath"/>. Returns null for asset addresses and for
    /// malformed or traversing paths.
    /// </summary>
    public static string? FromUrlPath(string urlPath)
    {
        // Asset addresses belong to AssetFile and never map to a document.
        if (urlPath.StartsWith(AssetPrefix, StringComparison.Ordinal))
            return null;

        var segments = urlPath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString)
            .ToArray();

        // Each segment is checked after unescaping, so an escaped "..", or a separator hidden in a
        // segment, is caught as well.
        if (segments.Length == 0 || segments.Any(x => x is "." or ".." ||
            x.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            return null;

        if (segments[0] == "UNC")
        {
            // A UNC path needs at least a server and a share.
            if (segments.Length < 3)
                return null;

            return @"\\" + string.Join('\\', segments[1..]);
        }

        if (segments[0].Length != 1 || !char.IsAsciiLetter(segments[0][0]))
            return null;

        return segments[0].ToUpperInvariant() + @":\" + string.Join('\\', segments[1..]);
    }

    /// <summary>
    /// Maps an asset address to a file inside the preview folder. Returns null
    /// for other addresses and for any that would leave that folder.
    /// </summary>
    public static string? AssetFile(string previewFolder, string urlPath)
    {
        if (!urlPath.StartsWith(AssetPrefix, StringComparison.Ordinal))
            return null;

        var relative = Uri.UnescapeDataString(urlPath[AssetPrefix.Length..]).Replace('/', '\\');
        // The trailing separator makes the prefix test below match whole folders only, so a
        // sibling such as "preview2" does not pass for "preview".
        var root = Path.GetFullPath(previewFolder).TrimEnd('\\') + '\\';
        var full = Path.GetFullPath(Path.Combine(root, relative));

        // The full path is resolved before this test, so ".." segments that climb out of the
        // folder fail it.
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// Unknown extensions fall back to a generic binary type. Script and data files such as .ps1
    /// and .sql are served as plain text.
    /// </summary>
    public static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".ico" => "image/x-icon",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        ".pdf" => "application/pdf",
        ".mp4" => "video/mp4",
        ".txt" or ".sql" or ".ps1" or ".csv" or ".md" => "text/plain; charset=utf-8",
        _ => "application/octet-stream",
    };
}
