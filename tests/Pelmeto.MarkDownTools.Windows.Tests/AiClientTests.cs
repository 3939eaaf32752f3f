/*
 * AiDiscovery is run over local servers, CLI agents and cloud services, against a fake
 * OpenAI-style server and small scripts written to the test folder. Each discovered client then
 * completes the same request. Other tests make OpenAiChatClient and CliAgentClient fail in several
 * ways and check that failures surface as AiException, while a caller's cancellation surfaces as
 * OperationCanceledException. FindProgram is checked against a temporarily replaced PATH.
 */
using System.Diagnostics;
using System.Text.Json;
using Pelmeto.MarkDownTools.Windows.Ai;

namespace Pelmeto.MarkDownTools.Windows.Tests;

public sealed class AiClientTests : TempFolder
{
    /// <summary>
    /// The first text is sent as the first chat message, and the fake server answers with "echo: "
    /// followed by the second.
    /// </summary>
    private static readonly AiRequest Request = new("Be brief.", "hello");

    [Fact]
    public async Task Discovery_offers_what_is_reachable_and_each_offer_completes()
    {
        using var server = new FakeOpenAiServer();
        // A unique variable name, because environment variables are shared by the whole process.
        var variable = "PMT_TEST_KEY_" + Guid.NewGuid().ToString("N");
        Environment.SetEnvironmentVariable(variable, "secret");
        // Each kind has an entry that works and one that does not, so the test can tell offered
        // instances from reported misses.
        var settings = new AiSettings
        {
            LocalServers =
            [
                new() { Name = "Fake", Url = server.Url },
                new() { Name = "Dead", Url = $"http://127.0.0.1:{FakeOpenAiServer.FreePort()}/v1" },
            ],
            CliAgents =
            [
                new() { Name = "Echo", Command = Script("agent", "echo \"args: $*\"; cat", "echo args: %*\r\nfindstr \"^\""), Arguments = ["-p", "two words"] },
                new() { Name = "Gone", Command = "no-such-agent-" + Guid.NewGuid().ToString("N") },
            ],
            CloudServices =
            {
                new() { Name = "Cloud", Provider = CloudProvider.OpenAi, Endpoint = server.Url, Model = "m1", ApiKeyVariable = variable },
                new() { Name = "NoModel", Provider = CloudProvider.OpenAi, Endpoint = server.Url, ApiKeyVariable = variable },
                new() { Name = "NoKey", Provider = CloudProvider.Anthropic, Model = "claude", ApiKeyVariable = variable + "_UNSET" },
            },
        };

        var result = await AiDiscovery.DiscoverAsync(settings, "Tests");

        // Ids take the form kind:name, plus the model for servers and services. The cloud entries
        // without a model or without a set key get no instance, and they are not listed as not
        // found either.
        Assert.Equal(["local:Fake:m1", "cli:Echo", "cloud:Cloud:m1"], result.Instances.Select(i => i.Id));
        // Dead points at a port where nothing listens, and Gone names a command that does not
        // exist.
        Assert.Equal(["Dead", "Gone"], result.NotFound);
        var local = result.Instances[0];
        Assert.True(local.IsLocal);
        Assert.Equal("echo: hello", await local.Client.CompleteAsync(Request));
        Assert.Equal("/v1/chat/completions", server.Requests.Last().Path);
        var chat = JsonDocument.Parse(server.Requests.Last().Body).RootElement;
        Assert.Equal("m1", chat.GetProperty("model").GetString());
        Assert.Equal("Be brief.", chat.GetProperty("messages")[0].GetProperty("content").GetString());
        // A local server gets no Authorization header.
        Assert.Null(server.Requests.Last().Auth);

        Assert.Equal("echo: hello", await result.Instances[2].Client.CompleteAsync(Request));
        // A cloud service sends the value of its key variable as a Bearer token.
        Assert.Equal("Bearer secret", server.Requests.Last().Auth);

        // The script prints its arguments and then echoes its standard input, so both texts of the
        // request must reach the agent that way.
        var agentAnswer = await result.Instances[1].Client.CompleteAsync(Request);
        Assert.Contains("args: -p two words", agentAnswer);
        Assert.Contains("Be brief.", agentAnswer);
        Assert.Contains("hello", agentAnswer);
    }

    [Fact]
    public async Task Server_failures_timeouts_and_odd_answers_become_AiException()
    {
        // The error status and the server's error message both end up in the exception text.
        using var server = new FakeOpenAiServer { Status = 500, ModelsAnswer = """{"error":{"message":"model crashed"}}""" };
        var failed = await Assert.ThrowsAsync<AiException>(() => OpenAiChatClient.ListModelsAsync(server.Url, null, TimeSpan.FromSeconds(10)));
        Assert.Contains("500", failed.Message);
        Assert.Contains("model crashed", failed.Message);

        server.Status = 200;
        // A 200 answer without a model list also fails, and so does an empty URL.
        server.ModelsAnswer = """{"object":"list"}""";
        await Assert.ThrowsAsync<AiException>(() => OpenAiChatClient.ListModelsAsync(server.Url, null, TimeSpan.FromSeconds(10)));
        await Assert.ThrowsAsync<AiException>(() => OpenAiChatClient.ListModelsAsync("", null, TimeSpan.FromSeconds(10)));

        // The server delays 3 seconds and the limit is 200 ms, so the limit is what fails the
        // call.
        server.Delay = TimeSpan.FromSeconds(3);
        // The time limit is a failure of the service, not a cancellation by the caller.
        await Assert.ThrowsAsync<AiException>(() => OpenAiChatClient.ListModelsAsync(server.Url, null, TimeSpan.FromMilliseconds(200)));
        // A token cancelled by the caller gives OperationCanceledException, not AiException.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new OpenAiChatClient(server.Url, "m1").CompleteAsync(Request, cancel.Token));
    }

    [Fact]
    public async Task Agent_failures_become_AiException_and_cancel_stops_the_agent()
    {
        // The script writes to standard error and exits with 3. Both the code and the text appear
        // in the message.
        var failing = new CliAgentClient("Broken", Script("broken", "echo 'not signed in' >&2; exit 3", "echo not signed in 1>&2\r\nexit /b 3"), []);
        var failed = await Assert.ThrowsAsync<AiException>(() => failing.CompleteAsync(Request));
        Assert.Contains("3", failed.Message);
        Assert.Contains("not signed in", failed.Message);

        var missing = new CliAgentClient("Missing", PathOf("missing-agent"), []);
        await Assert.ThrowsAsync<AiException>(() => missing.CompleteAsync(Request));

        // The agent sleeps 30 seconds, and cancellation comes after 300 ms. Finishing in under 20
        // seconds shows the call stops the process instead of waiting for it.
        var slow = new CliAgentClient("Slow", Script("slow", "sleep 30", "powershell -NoProfile -Command Start-Sleep 30"), []);
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var watch = Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => slow.CompleteAsync(Request, cancel.Token));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
    }

    [Fact]
    public void FindProgram_resolves_PATH_and_gives_null_for_what_is_missing()
    {
        var agent = Script("my-agent", "cat", "findstr \"^\"");
        // PATH is process-wide, so it is saved and restored in finally.
        var old = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // The first PATH entry is a missing folder, which the search passes over to find the
            // script in the test folder.
            Environment.SetEnvironmentVariable("PATH", PathOf("nowhere") + Path.PathSeparator + Dir);
            Assert.Equal(agent, CliAgentClient.FindProgram("my-agent"), ignoreCase: true);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", old);
        }
        // A full path to a missing file and an empty name both give null.
        Assert.Null(CliAgentClient.FindProgram(PathOf("missing")));
        Assert.Null(CliAgentClient.FindProgram(""));
    }
}
