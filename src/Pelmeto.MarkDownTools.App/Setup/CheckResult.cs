namespace Pelmeto.MarkDownTools.App.Setup;

/// <summary>The outcome of one setup check, with the button action that repairs it, if any.</summary>
public sealed record CheckResult(string Id, SetupArea Area, string Title, CheckLevel Level, string Detail,
    SetupAction Action = SetupAction.None)
{
    /// <summary>Whether the check offers a repair.</summary>
    public bool CanFix => Action != SetupAction.None;
}
