/*
 * Answers OpenAI-style HTTP calls in tests. The constructor binds HttpListener to a free loopback
 * port and starts ServeAsync in the background, which hands each request to its own AnswerAsync
 * task. AnswerAsync records the request, waits for Delay, then answers /models with ModelsAnswer
 * or a one-model list, and any other path with an echo of the chat. Status, Delay and ModelsAnswer
 * are read for each request, so a test can change them between calls. Dispose closes the listener,
 * which ends the accept loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Pelmeto.MarkDownTools.Windows.Tests;

/// <summary>
/// An OpenAI-compatible server on 127.0.0.1 for the tests: it lists one model and answers a chat
/// with "echo: " and the user's message.
/// </summary>
public sealed class FakeOpenAiServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public FakeOpenAiServer()
    {
        var port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Url = $"http://127.0.0.1:{port}/v1";
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The endpoint, ending in /v1.</summary>
    public string Url { get; }

    /// <summary>Path, Authorization header and body of every request.</summary>
    public List<(string Path, string? Auth, string Body)> Requests { get; } = [];

    /// <summary>
    /// Applied to every response, while the body is still sent.
    /// </summary>
    public int Status { get; set; } = 200;
    public TimeSpan Delay { get; set; }
    public string? ModelsAnswer { get; set; }

    /// <summary>A port nothing listens on.</summary>
    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read back before the probe stops.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            // Not awaited, so a request held up by Delay does not stop the next one from being
            // accepted.
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        try
        {
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            var path = context.Request.Url!.AbsolutePath;
            // Answers run at the same time on pool threads, so adding to the list is locked.
            lock (Requests) { Requests.Add((path, context.Request.Headers["Authorization"], body)); }
            // Delay defaults to zero. A longer one lets a test make the client time out.
            await Task.Delay(Delay);
            // A chat answer echoes the content of messages[1], the second message in the request
            // body.
            var answer = path.EndsWith("/models", StringComparison.Ordinal)
                ? ModelsAnswer ?? """{"object":"list","data":[{"id":"m1","object":"model"}]}"""
                : new JsonObject
                {
                    ["choices"] = new JsonArray(new JsonObject
                    {
                        ["message"] = new JsonObject
                        {
                            ["role"] = "assistant",
                            ["content"] = "echo: " + JsonNode.Parse(body)!["messages"]![1]!["content"]!.GetValue<string>(),
                        },
                    }),
                }.ToJsonString();
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = Status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or IOException)
        {
            // The client gave up (a timeout test) or the server is shutting down.
        }
    }

    /// <summary>
    /// Closing stops the listener, so the pending GetContextAsync throws and ServeAsync returns.
    /// </summary>
    public void Dispose() => _listener.Close();
}
