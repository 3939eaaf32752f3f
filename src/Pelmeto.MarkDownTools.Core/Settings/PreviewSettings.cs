namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// How the preview page is rendered and what it offers. The template can set display
/// output, preview behavior, and engine options only, never text, data, links, or
/// anything that causes a fetch: content stays strictly data.
/// </summary>
public sealed record PreviewSettings
{
    /// <summary>
    /// The normal preview.
    /// </summary>
    public const string StandardProfile = "Standard";

    /// <summary>
    /// Style profile name, resolved by <see cref="StyleProfileStore"/>: <c>Standard</c> is the
    /// built-in profile without overrides; any other name loads <c>&lt;name&gt;.css</c> from the
    /// user or the app's Profiles folder.
    /// </summary>
    public string Profile { get; init; } = StandardProfile;

    /// <summary>Whether the alerts plugin is enabled in the preview.</summary>
    public bool Alerts { get; init; } = true;

    /// <summary>Whether the markdown-it container plugin (fenced ::: blocks) is enabled.</summary>
    public bool Containers { get; init; } = true;

    /// <summary>Whether the preview shows a copy button on code blocks.</summary>
    public bool CopyCodeInPreview { get; init; } = true;

    /// <summary>Whether the exported file keeps its copy buttons.</summary>
    public bool CopyCodeInExport { get; init; } = true;
}
