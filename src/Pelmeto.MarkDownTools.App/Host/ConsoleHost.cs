using System.IO;
using System.Runtime.InteropServices;

namespace Pelmeto.MarkDownTools.App.Host;

/// <summary>
/// The console of a window program: output that is redirected stays where it goes, else the console of
/// the starting shell is borrowed. Started from Explorer, a link or a shortcut there is none.
/// </summary>
public static class ConsoleHost
{
    private const int AttachParentProcess = -1;
    private const int StdOutputHandle = -11;
    private const int FileTypeUnknown = 0;

    /// <summary>Whether console output reaches anyone.</summary>
    public static bool HasOutput { get; private set; }

    /// <summary>Finds the output; never opens a console of its own, which would flash on a window start.</summary>
    public static void Initialize()
    {
        // A pipe or file (NppExec, the installer, "> file") is kept as it is.
        var handle = GetStdHandle(StdOutputHandle);
        if (handle != 0 && handle != -1 && GetFileType(handle) != FileTypeUnknown)
        {
            HasOutput = true;
            return;
        }
        if (!AttachConsole(AttachParentProcess))
            return;
        // The writers were bound before the console was attached, so they are bound again.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        HasOutput = true;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GetStdHandle(int stdHandle);

    [DllImport("kernel32.dll")]
    private static extern int GetFileType(nint file);
}
