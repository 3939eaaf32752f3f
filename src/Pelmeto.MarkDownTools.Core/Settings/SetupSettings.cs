namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// Which browser profile the preview print capability targets. The only profile the
/// startup cleanup may touch is the one named here.
/// </summary>
public sealed record SetupSettings
{
    /// <summary>Exact product version whose setup has been completed; empty means never.</summary>
    public string CompletedVersion { get; init; } = string.Empty;

    /// <summary>The only Default profile folder allowed for startup cleanup.</summary>
    public string EdgeProfile { get; init; } = "Default";
}
