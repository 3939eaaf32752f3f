/*
 * Builds the list of usable AI options from the settings and the names of configured options that
 * cannot be used. Local model servers are probed concurrently, and each listed model becomes one
 * option. CLI agents count only when their program is found. Cloud services count only when an API
 * key resolves and a model is set. The options come in a fixed order: local servers in settings
 * order, then CLI agents, then cloud services.
 */
using Pelmeto.MarkDownTools.Core.Settings;

namespace Pelmeto.MarkDownTools.Windows.Ai;

/// <summary>
/// Discovery of all AI options that are currently usable.
/// </summary>
public sealed record AiDiscoveryResult(
    IReadOnlyList<AiInstance> Instances,
    IReadOnlyList<string> NotFound);

public static class AiDiscovery
{
    /// <summary>
    /// All probes run together, so an unreachable server adds at most about this long to discovery,
    /// not this long per server.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Probes the configured local servers in parallel, so an unreachable
    /// server does not delay the menu.
    /// </summary>
    public static async Task<AiDiscoveryResult> DiscoverAsync(
        AiSettings settings, string appName, CancellationToken cancellationToken = default)
    {
        var notFound = new List<string>();
        var probes = settings.LocalServers
            .Select(async server =>
            {
                try
                {
                    var models = await OpenAiChatClient
                        .ListModelsAsync(server.Url, null, ProbeTimeout, cancellationToken);
                    return (server, models, Reachable: true);
                }
                catch (AiException)
                {
                    // Only AiException marks a server unreachable; any other exception escapes
                    // through Task.WhenAll and fails the whole discovery.
                    return (server, models: Array.Empty<string>() as IReadOnlyList<string>, Reachable: false);
                }
            })
            .ToList();
        var instances = new List<AiInstance>();
        // Task.WhenAll returns results in the order of the probes, so options follow the
        // configured server order, not the order of replies.
        foreach (var (server, models, reachable) in await Task.WhenAll(probes))
        {
            if (!reachable)
            {
                notFound.Add(server.Name);
                continue;
            }
            var isLocal = IsLocalUrl(server.Url);
            // A reachable server with no models is reported here, and the AddRange below then adds
            // nothing for it.
            if (models.Count == 0)
            {
                notFound.Add(server.Name + " (läuft, aber ohne geladenes Modell)");
            }
            // The Id joins route, server and model, e.g. server "Box" with model "m1" gives
            // "local:Box:m1".
            instances.AddRange(models.Select(model => new AiInstance(
                Id: "local:" + server.Name + ":" + model,
                Name: server.Name + " · " + model,
                Route: AiRoute.LocalServer,
                Detail: server.Url,
                IsLocal: isLocal,
                Client: new OpenAiChatClient(server.Url, model))));
        }

        foreach (var cli in settings.CliAgents)
        {
            var program = CliAgentClient.FindProgram(cli.Command);
            if (program is null)
            {
                notFound.Add(cli.Name);
                continue;
            }
            instances.Add(new AiInstance(
                Id: "cli:" + cli.Name,
                Name: cli.Name,
                Route: AiRoute.CliAgent,
                Detail: program,
                IsLocal: false,
                Client: new CliAgentClient(cli.Name, program, cli.Arguments)));
        }

        foreach (var service in settings.CloudServices)
        {
            var instance = FromCloudService(service, appName);
            // Services without a usable API key or model are not offered.
            if (instance is not null)
            {
                instances.Add(instance);
            }
        }

        return new AiDiscoveryResult(instances, notFound);
    }

    /// <summary>
    /// Builds one menu option from a configured cloud service, or null when the
    /// service cannot be used yet (no API key resolvable, no model yet).
    /// </summary>
    public static AiInstance? FromCloudService(CloudServiceConfig service, string appName)
    {
        var apiKey = service.ResolveApiKey(appName);
        if (apiKey is null || string.IsNullOrWhiteSpace(service.Model))
        {
            return null;
        }
        // Every provider other than Anthropic is handled as an OpenAI-style endpoint; a missing
        // endpoint is passed as an empty string.
        IAiClient client = service.Provider != CloudProvider.Anthropic
            ? new OpenAiChatClient(service.Endpoint ?? string.Empty, service.Model, apiKey)
            : new AnthropicChatClient(service.Model, apiKey);
        var host = service.Provider != CloudProvider.Anthropic
            ? service.Endpoint ?? string.Empty
            : "api.anthropic.com";
        return new AiInstance(
            Id: "cloud:" + service.Name + ":" + service.Model,
            Name: service.Name + " · " + service.Model,
            Route: AiRoute.CloudApi,
            Detail: host,
            IsLocal: false,
            Client: client);
    }

    public static bool IsLocalUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }
        return uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
    }
}
