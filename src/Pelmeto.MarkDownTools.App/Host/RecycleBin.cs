using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Pelmeto.MarkDownTools.App.Host;

/// <summary>Deletes files and folders into the Windows recycle bin, so they can be restored.</summary>
public static class RecycleBin
{
    private const uint FoDelete = 3;
    private const ushort FofSilent = 0x4, FofNoConfirmation = 0x10, FofAllowUndo = 0x40, FofNoErrorUi = 0x400;

    /// <summary>Moves a file or a folder with its content to the recycle bin, without asking.</summary>
    /// <exception cref="IOException">The shell could not delete it.</exception>
    public static void Send(string path)
    {
        var operation = new ShFileOperation
        {
            Func = FoDelete,
            // The shell reads a list of paths ended by an empty one.
            From = Path.GetFullPath(path) + "\0\0",
            Flags = FofAllowUndo | FofNoConfirmation | FofSilent | FofNoErrorUi,
        };
        var result = SHFileOperation(ref operation);
        if (result != 0)
            throw new IOException($"{new Win32Exception(result).Message} ({path})");
        if (operation.AnyOperationsAborted)
            throw new OperationCanceledException();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOperation
    {
        public nint Hwnd;
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        public bool AnyOperationsAborted;
        public nint NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOperation operation);
}
