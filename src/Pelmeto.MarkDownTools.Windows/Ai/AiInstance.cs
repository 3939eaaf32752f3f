namespace Pelmeto.MarkDownTools.Windows.Ai;

/// <summary>
/// One configured, currently reachable AI option for the selection menu.
/// </summary>
public sealed record AiInstance(
    string Id,
    string Name,
    AiRoute Route,
    string Detail,
    bool IsLocal,
    IAiClient Client)
{
    /// <summary>The menu group (section) this option is listed under.</summary>
    public string Group => Route switch
    {
        AiRoute.LocalServer => IsLocal
            ? "Lokal – die Daten bleiben auf diesem Rechner"
            : "Modellserver im Netzwerk",
        AiRoute.CliAgent => "Kommandozeilen-Agenten – Anmeldung mit Ihrem Abo (Cloud)",
        _ => "Cloud-APIs – mit API-Schlüssel, nutzungsabhängig berechnet"
    };
}
