namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// Source of a template.
/// </summary>
public enum TemplateSource
{
    /// <summary>
    /// Built-in template.
    /// </summary>
    BuiltIn,

    /// <summary>
    /// Template from the app installation directory (read-only).
    /// </summary>
    App,

    /// <summary>
    /// Template from the user folder.
    /// </summary>
    User
}

/// <summary>
/// A template entry shown in the UI.
/// </summary>
public sealed record TemplateInfo(string Name, string Path, TemplateSource Source);
