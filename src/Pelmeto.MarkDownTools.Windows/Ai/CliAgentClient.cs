using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Pelmeto.MarkDownTools.Windows.Ai;

/// <summary>
/// A command-line agent: it gets the system instructions and the prompt on its standard input and
/// answers on its standard output.
/// </summary>
public sealed class CliAgentClient : IAiClient
{
    private readonly string _name;
    private readonly string _program;
    private readonly IReadOnlyList<string> _arguments;

    /// <param name="name">The agent's display name, used in error messages.</param>
    /// <param name="program">The full path of the program, as <see cref="FindProgram"/> gives it.</param>
    /// <param name="arguments">The arguments, each passed as one.</param>
    public CliAgentClient(string name, string program, IReadOnlyList<string> arguments)
    {
        _name = name;
        _program = program;
        _arguments = arguments;
    }

    /// <summary>
    /// The full path of a command: an existing path as given, else the first match on PATH (on
    /// Windows with the extensions of PATHEXT). Null when nothing is found.
    /// </summary>
    public static string? FindProgram(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }
        if (Path.IsPathRooted(command) || command.Contains(Path.DirectorySeparatorChar)
            || command.Contains(Path.AltDirectorySeparatorChar))
        {
            return File.Exists(command) ? Path.GetFullPath(command) : null;
        }
        // On Windows a bare name is tried with each executable extension only: npm puts a
        // shell script without extension next to the .cmd, and that cannot be started.
        string[] names = !OperatingSystem.IsWindows() || Path.HasExtension(command)
            ? [command]
            : (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD")
                .Split(';', StringSplitOptions.RemoveEmptyEntries).Select(ext => command + ext).ToArray();
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        return folders.SelectMany(folder => names.Select(name => Path.Combine(folder.Trim('"'), name)))
            .FirstOrDefault(File.Exists);
    }

    /// <inheritdoc/>
    public async Task<string> CompleteAsync(AiRequest request, CancellationToken cancellationToken = default)
    {
        var start = new ProcessStartInfo(_program)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in _arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Win32Exception e)
        {
            throw new AiException($"{_name} could not be started ({_program}): {e.Message}", e);
        }

        try
        {
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            var input = string.IsNullOrEmpty(request.System) ? request.Prompt : request.System + "\n\n" + request.Prompt;
            try
            {
                await process.StandardInput.WriteAsync(input.AsMemory(), cancellationToken);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The agent ended without reading its input; its exit code tells why.
            }
            await process.WaitForExitAsync(cancellationToken);
            var answer = await output;
            var message = (await error).Trim();
            if (process.ExitCode != 0)
            {
                throw new AiException($"{_name} ended with exit code {process.ExitCode}." + (message.Length > 0 ? " " + message : ""));
            }
            return answer;
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
            throw;
        }
    }
}
