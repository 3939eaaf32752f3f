namespace Pelmeto.MarkDownTools.Core.Preview;

/// <summary>
/// The protocol links a preview can ask the editor to open, and the rule used
/// to recognize one.
/// </summary>
public static class ProtocolLinks
{
    public const string EditorScheme = "naf-openeditor";
    public const string AppScheme = "open-markdown";

    /// <summary>
    /// The scheme a link uses, or null for one that is not a protocol link at
    /// all. Lower-cased so a scheme is matched however a host escaped it.
    /// </summary>
    public static string? Scheme(string link)
    {
        int colon = link.IndexOf("://", StringComparison.Ordinal);
        return colon <= 0 ? null : link[..colon].Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The document a link names, decoded and with the host's own markers
    /// removed; null when the link is not a document link.
    ///
    /// <c>open-markdown://open/C:/Docs/File.md</c> and its relative form
    /// <c>://open/nafmd.local/Local/File.md</c> are the same shape as
    /// <c>naf-openeditor://open/...</c>, so one parse serves both schemes.
    /// </summary>
    public static string? PathOf(string link)
    {
        // The marker is matched case-insensitively and anywhere in the link, so any scheme, or
        // none, before it is accepted.
        int at = link.IndexOf("://open/", StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;

        // Query and fragment are cut before unescaping, so an escaped '#' or '?' stays part of the
        // path.
        string raw = link[(at + "://open/".Length)..].Split('#', '?')[0];

        // Relative: what follows the marker is the /Local/... path
        // PreviewPaths.FromUrlPath parses.
        if (raw.StartsWith(PreviewPaths.Host + "/", StringComparison.OrdinalIgnoreCase))
            return PreviewPaths.FromUrlPath(raw[PreviewPaths.Host.Length..]);

        // For example "C:/My%20Docs/A.md" becomes "C:\My Docs\A.md"; a trailing quote left by a
        // host is trimmed.
        string path = Uri.UnescapeDataString(raw).Replace('/', '\\').TrimEnd('"');
        // Extra leading separators in front of a drive path are dropped.
        if (path.StartsWith(@"\\\", StringComparison.Ordinal)) path = path.TrimStart('\\');

        // Only a drive path or a UNC path names a document.
        if (path.Length < 2 || path[1] != ':')
        {
            // Anything without a drive colon at position 1 must start with two backslashes to
            // count as a UNC path.
            if (!path.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        }
        return path;
    }
}
