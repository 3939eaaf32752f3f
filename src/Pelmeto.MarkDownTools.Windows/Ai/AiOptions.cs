namespace Pelmeto.MarkDownTools.Windows.Ai;

/// <summary>
/// What a host program tells the AI windows: who it is, where its AI settings live, the
/// instructions it sends and how it reads an answer.
/// </summary>
public sealed class AiOptions
{
    /// <summary>
    /// The program's name. Stored API keys are protected with it, so it must stay the same across
    /// versions, or the stored keys can no longer be read.
    /// </summary>
    public required string AppName { get; init; }

    /// <summary>The JSON file of <see cref="AiSettings"/>.</summary>
    public required string SettingsPath { get; init; }

    /// <summary>The system instructions sent with every prompt.</summary>
    public string SystemPrompt { get; init; } =
        "You write text and code for the user's request. Give the result in one fenced code block " +
        "and add no explanations.";

    /// <summary>
    /// Turns a raw answer into the result; null, or a null return, falls back to
    /// <see cref="AiPrompt.ExtractCode"/>.
    /// </summary>
    public Func<string, string?>? ResultExtractor { get; init; }

    /// <summary>The code-fence languages preferred when an answer holds several code blocks.</summary>
    public IReadOnlyList<string> CodeLanguages { get; init; } = [];
}
