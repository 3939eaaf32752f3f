namespace Pelmeto.MarkDownTools.Windows.Tests;

/// <summary>A folder of its own for one test, deleted afterwards.</summary>
public abstract class TempFolder : IDisposable
{
    protected string Dir { get; } = Directory.CreateTempSubdirectory("pmt-win-").FullName;

    protected string PathOf(params string[] parts) => Path.Combine([Dir, .. parts]);

    /// <summary>Writes an executable script: a shell script here, a .cmd file on Windows.</summary>
    protected string Script(string name, string unixBody, string windowsBody)
    {
        if (OperatingSystem.IsWindows())
        {
            var cmd = PathOf(name + ".cmd");
            File.WriteAllText(cmd, "@echo off\r\n" + windowsBody + "\r\n");
            return cmd;
        }
        var sh = PathOf(name);
        File.WriteAllText(sh, "#!/bin/sh\n" + unixBody + "\n");
        File.SetUnixFileMode(sh, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return sh;
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
        GC.SuppressFinalize(this);
    }
}
