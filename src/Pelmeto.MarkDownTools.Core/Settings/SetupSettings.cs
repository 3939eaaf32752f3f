namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// The setup's own state: the version whose setup was completed and the Edge profile the
/// Markdown Viewer setup works on.
/// </summary>
public sealed record SetupSettings
{
    /// <summary>Exact product version whose setup has been completed; empty means never.</summary>
    public string CompletedVersion { get; init; } = string.Empty;

    /// <summary>The Edge profile folder the Markdown Viewer extension is set up in.</summary>
    public string EdgeProfile { get; init; } = "Default";
}
