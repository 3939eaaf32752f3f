/*
 * Locates the Edge executable, lists its profile folders, and finds, closes and starts Edge
 * processes in the caller's Windows session. Processes feeds both IsRunning and CloseAsync, so
 * every check and kill is limited to that session. FindExe and Profiles only read the registry and
 * disk, and their results fit the exe and profile arguments of Start.
 */
namespace Pelmeto.MarkDownTools.Windows.Edge;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

public static class EdgeBrowser
{
    /// <summary>Edge's own per-user data root.</summary>
    public static string UserDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "Edge", "User Data");

    public static string FindExe()
    {
        // The machine-wide App Paths entry wins over the per-user one; its default value may be
        // quoted, so quotes are trimmed before the existence check.
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe");
            if (key?.GetValue(null) is string path && File.Exists(path.Trim('"')))
            {
                return path.Trim('"');
            }
        }

        // This fallback runs when no registry entry points at an existing file: the x86 Program
        // Files folder is tried before the native one, and null means neither holds msedge.exe.
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var candidate = Path.Combine(Environment.GetFolderPath(folder), "Microsoft", "Edge", "Application", "msedge.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Edge's profile folders - "Default" and "Profile 1..n".
    /// </summary>
    public static IReadOnlyList<string> Profiles()
    {
        if (!Directory.Exists(UserDataFolder))
        {
            return [];
        }

        // Ordering is ordinal and case-insensitive, not numeric, so "Profile 10" sorts before
        // "Profile 2".
        return Directory.EnumerateDirectories(UserDataFolder)
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(name => name == "Default" || name.StartsWith("Profile ", StringComparison.Ordinal))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<Process> Processes()
    {
        var session = Process.GetCurrentProcess().SessionId;
        // A process that exits between enumeration and the session read gets -1 from SafeSession,
        // which matches no real session, so it drops out.
        return Process.GetProcessesByName("msedge").Where(p => SafeSession(p) == session).ToList();
    }

    public static bool IsRunning() => Processes().Count > 0;

    /// <summary>
    /// Settings' "Close open Edge windows" toggle. Asks each window to close, waits up to the graceful span,
    /// then kills whatever is left.
    /// </summary>
    public static async Task<bool> CloseAsync(TimeSpan graceful, CancellationToken cancel = default)
    {
        foreach (var process in Processes())
        {
            try { process.CloseMainWindow(); } catch (InvalidOperationException) { }
        }

        var deadline = DateTime.UtcNow + graceful;
        // Polls every 500 ms; a zero or negative graceful span skips straight to killing.
        // Cancellation surfaces as an exception from Task.Delay.
        while (IsRunning() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(500, cancel);
        }

        foreach (var process in Processes())
        {
            // These exceptions mean the process already exited or could not be killed; either way,
            // the final IsRunning check decides the result.
            try { process.Kill(entireProcessTree: true); } catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
        }

        // Kill returns before the last handle lets go, so an immediate re-check reports a death that has not finished
        // yet.
        await Task.Delay(2000, cancel);
        return !IsRunning();
    }

    public static void Start(string exe, string profile, params string[] urls)
    {
        // Without shell execute the exe must be a file path. ArgumentList quotes each argument
        // separately, so the space in "Profile 1" survives.
        var startInfo = new ProcessStartInfo(exe) { UseShellExecute = false };
        startInfo.ArgumentList.Add("--profile-directory=" + profile);
        foreach (var url in urls)
        {
            startInfo.ArgumentList.Add(url);
        }
        Process.Start(startInfo);
    }

    static int SafeSession(Process process)
    {
        try { return process.SessionId; } catch (InvalidOperationException) { return -1; }
    }
}
