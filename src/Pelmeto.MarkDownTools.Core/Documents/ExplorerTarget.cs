using System.Collections.Generic;

namespace Pelmeto.MarkDownTools.Core.Documents;

/// <summary>
///   Which folder the Explorer buttons reveal: the active file's, else that of
///   the front-most recent file whose folder still exists, else the document
///   panel's current folder, else nothing. Kept framework-free - the "does the
///   folder exist" check is a delegate - so the button logic is unit testable.
/// </summary>
public static class ExplorerTarget
{
    /// <summary>
    ///   The folder to reveal, or <c>null</c> when the buttons have nothing
    ///   showable. <paramref name="currentFolder"/> is the document panel's
    ///   current folder and the last resort.
    /// </summary>
    public static string? Folder(
        string? activeFile,
        IEnumerable<string> recentFiles,
        string? currentFolder,
        Func<string, bool> folderExists)
    {

        // A bare file name yields no folder, so the lookup falls through to recent files.
        string? folder = DirectoryOf(activeFile);
        if (folder is not null && folderExists(folder))
            return folder;

        // Recent files are tried in their given order; the first with an existing folder wins.
        foreach (string file in recentFiles)
        {
            folder = DirectoryOf(file);
            if (folder is not null && folderExists(folder))
                return folder;
        }

        // Blank or missing current folder yields null, telling callers there is nothing to reveal.
        return string.IsNullOrWhiteSpace(currentFolder) || !folderExists(currentFolder)
            ? null
            : currentFolder;
    }


    private static string? DirectoryOf(string? file)
    {
        // GetDirectoryName is null for a nameless path and empty for a bare
        // filename; both mean "no folder", not a throw.
        return string.IsNullOrWhiteSpace(file)
            ? null
            : Path.GetDirectoryName(file) is { Length: > 0 } folder ? folder : null;
    }
}
