using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelmeto.MarkDownTools.Windows.Ai;

/// <summary>
/// The AI settings file: model servers, command-line agents, cloud services and the instance
/// used last.
/// </summary>
public sealed class AiSettings
{
    /// <summary>
    /// camelCase and case-insensitive, with comments and trailing commas skipped, as the file is
    /// meant to be edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>OpenAI-compatible model servers, asked for their models.</summary>
    public List<LocalServerConfig> LocalServers { get; set; } = [];

    /// <summary>Command-line agents, offered when their command is found.</summary>
    public List<CliAgentConfig> CliAgents { get; set; } = [];

    /// <summary>Cloud APIs, offered once they have a key and a model.</summary>
    public List<CloudServiceConfig> CloudServices { get; init; } = [];

    /// <summary>The id of the default or last successful instance.</summary>
    public string? LastInstance { get; set; }

    /// <summary>The defaults: the usual local servers, agents and cloud services.</summary>
    public static AiSettings CreateDefault() => new()
    {
        LocalServers =
        [
            new() { Name = "Ollama", Url = "http://localhost:11434/v1" },
            new() { Name = "LM Studio", Url = "http://localhost:1234/v1" },
        ],
        CliAgents =
        [
            new() { Name = "Claude Code", Command = "claude", Arguments = ["-p"] },
            new() { Name = "OpenAI Codex CLI", Command = "codex", Arguments = ["exec", "-"] },
            new() { Name = "Gemini CLI", Command = "gemini", Arguments = [] },
        ],
        CloudServices =
        [
            new() { Name = "Anthropic", Provider = CloudProvider.Anthropic, ApiKeyVariable = "ANTHROPIC_API_KEY" },
            new()
            {
                Name = "OpenAI", Provider = CloudProvider.OpenAi, Endpoint = "https://api.openai.com/v1",
                ApiKeyVariable = "OPENAI_API_KEY",
            },
        ],
    };

    /// <summary>Reads the file; a missing file gives the defaults.</summary>
    /// <exception cref="AiException">The file cannot be read or is no valid settings file.</exception>
    public static AiSettings Load(string path)
    {
        if (!File.Exists(path))
        {
            return CreateDefault();
        }
        try
        {
            return JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(path), Options)
                ?? throw new JsonException("The file holds no settings.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new AiException($"The AI settings {path} could not be read: {e.Message}", e);
        }
    }

    /// <summary>Writes the file, creating its folder.</summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
    }
}

/// <summary>An OpenAI-compatible model server.</summary>
public sealed class LocalServerConfig
{
    public string Name { get; set; } = string.Empty;

    /// <summary>The base URL, ending in <c>/v1</c>.</summary>
    public string Url { get; set; } = string.Empty;
}

/// <summary>A command-line agent: the prompt goes to its standard input, the answer is its output.</summary>
public sealed class CliAgentConfig
{
    public string Name { get; init; } = string.Empty;

    /// <summary>A program on PATH or a full path.</summary>
    public string Command { get; init; } = string.Empty;

    public IReadOnlyList<string> Arguments { get; init; } = [];
}

/// <summary>A cloud API reached with an API key.</summary>
public sealed class CloudServiceConfig
{
    public string Name { get; set; } = string.Empty;

    public CloudProvider Provider { get; set; }

    /// <summary>The base URL, ending in <c>/v1</c>; not used for Anthropic.</summary>
    public string? Endpoint { get; set; }

    /// <summary>The model; empty until the service is set up.</summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>Base64 of the key, protected for the current Windows user; never the plain key.</summary>
    [JsonInclude]
    public string? ProtectedApiKey { get; private set; }

    /// <summary>An environment variable that supplies the key when none is stored.</summary>
    public string? ApiKeyVariable { get; set; }

    /// <summary>
    /// The stored key, else the environment variable's value; null when neither gives one. A key
    /// stored by another user or on another machine cannot be read and counts as none.
    /// </summary>
    public string? ResolveApiKey(string appName)
    {
        if (!string.IsNullOrEmpty(ProtectedApiKey))
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(ProtectedApiKey), Encoding.UTF8.GetBytes(appName),
                    DataProtectionScope.CurrentUser));
            }
            catch (Exception e) when (e is CryptographicException or FormatException or PlatformNotSupportedException)
            {
                // Falls through to the variable.
            }
        }
        var value = string.IsNullOrEmpty(ApiKeyVariable) ? null : Environment.GetEnvironmentVariable(ApiKeyVariable);
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>Stores the key protected for the current Windows user; null removes it.</summary>
    public void SetApiKey(string? key, string appName) =>
        ProtectedApiKey = key is null ? null : Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(appName), DataProtectionScope.CurrentUser));
}
