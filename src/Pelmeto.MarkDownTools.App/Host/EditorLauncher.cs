using System.Diagnostics;
using Pelmeto.MarkDownTools.Windows.NotepadPlusPlus;

namespace Pelmeto.MarkDownTools.App.Host;

/// <summary>Opens a file in the external editor the settings name (<c>AppSettings.Editor</c>).</summary>
public static class EditorLauncher
{
    /// <summary>
    /// Opens <paramref name="path"/> in <paramref name="editor"/>; an empty editor prefers Notepad++ and
    /// falls back to Notepad. Only Notepad++ is told the 1-based <paramref name="line"/>.
    /// </summary>
    /// <exception cref="System.ComponentModel.Win32Exception">The editor could not be started.</exception>
    public static void Open(string path, string editor, int? line = null)
    {
        var start = new ProcessStartInfo { UseShellExecute = false };
        string? notepadPlusPlus = string.IsNullOrWhiteSpace(editor) ? NppExecSetup.FindNotepadPlusPlus() : null;
        if (!string.IsNullOrWhiteSpace(editor))
            start.FileName = editor.Trim().Trim('"');
        else if (notepadPlusPlus is not null)
        {
            start.FileName = notepadPlusPlus;
            if (line is not null) start.ArgumentList.Add("-n" + line.Value);
        }
        else
            start.FileName = "notepad.exe";
        start.ArgumentList.Add(path);
        Process.Start(start)?.Dispose();
    }
}
