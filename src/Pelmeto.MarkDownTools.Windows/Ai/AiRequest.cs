namespace Pelmeto.MarkDownTools.Windows.Ai;

/// <summary>
/// One AI request: system instructions and the user prompt.
/// </summary>
public sealed record AiRequest(string System, string Prompt);

/// <summary>
/// The failure type for AI calls; discovery treats it as "server not reachable".
/// </summary>
public sealed class AiException : Exception
{
    public AiException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
