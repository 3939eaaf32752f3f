namespace Pelmeto.MarkDownTools.Windows.Ai;

/// <summary>How an AI instance is reached.</summary>
public enum AiRoute
{
    /// <summary>An OpenAI-compatible model server, on this machine or in the network.</summary>
    LocalServer,

    /// <summary>A command-line agent that signs in with the user's subscription.</summary>
    CliAgent,

    /// <summary>A cloud API used with an API key.</summary>
    CloudApi,
}

/// <summary>The protocol a cloud service speaks.</summary>
public enum CloudProvider
{
    /// <summary>An OpenAI-compatible endpoint, reached through <see cref="OpenAiChatClient"/>.</summary>
    OpenAi,

    /// <summary>The Anthropic API, reached through <see cref="AnthropicChatClient"/>.</summary>
    Anthropic,
}

/// <summary>One way to send a request to a model.</summary>
public interface IAiClient
{
    /// <summary>Sends the request and returns the raw answer text.</summary>
    /// <exception cref="AiException">The service failed or did not answer in time.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled.</exception>
    Task<string> CompleteAsync(AiRequest request, CancellationToken cancellationToken = default);
}
