namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>A file in the recent-files list.</summary>
public sealed record RecentFile(string Path)
{
    /// <summary>
    /// Only the file name, so two entries with the same name in different folders look alike until
    /// Folder is shown.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? string.Empty;
}
