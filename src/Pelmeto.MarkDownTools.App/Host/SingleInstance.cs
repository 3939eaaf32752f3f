using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace Pelmeto.MarkDownTools.App.Host;

/// <summary>What a start asks the window to open: a folder, a file, or neither.</summary>
public sealed record StartRequest(string? Folder, string? File);

/// <summary>
/// One window per user session: a later start hands its request to the running copy over a named pipe
/// that only the same user can open.
/// </summary>
public static class SingleInstance
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);
    private const string Accepted = "ok";

    private static string PipeName =>
        $"Pelmeto.MarkDownTools.{Environment.UserName}.{Process.GetCurrentProcess().SessionId}";

    /// <summary>
    /// Hands the request to a running copy; true only when one accepted it. Relative paths are made
    /// absolute here, as the receiver has another working directory.
    /// </summary>
    public static bool TrySend(StartRequest request)
    {
        var absolute = new StartRequest(Full(request.Folder), Full(request.File));
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(ConnectTimeout);
            using var reader = new StreamReader(pipe);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(JsonSerializer.Serialize(absolute));
            return reader.ReadLine() == Accepted;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Receives the requests of later starts until <paramref name="cancel"/> is set, each handed to
    /// <paramref name="onRequest"/> on the listener's thread. Several copies may listen at once.
    /// </summary>
    public static async Task ListenAsync(Action<StartRequest> onRequest, CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(cancel);
                using var reader = new StreamReader(pipe);
                await using var writer = new StreamWriter(pipe) { AutoFlush = true };
                var line = await reader.ReadLineAsync(cancel);
                if (line is not null && JsonSerializer.Deserialize<StartRequest>(line) is { } request)
                {
                    onRequest(request);
                    await writer.WriteLineAsync(Accepted.AsMemory(), cancel);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception) when (exception is IOException or JsonException)
            {
                // A client that broke off or sent garbage; the next one is waited for.
            }
        }
    }

    private static string? Full(string? path) => string.IsNullOrEmpty(path) ? path : Path.GetFullPath(path);
}
