using Pelmeto.MarkDownTools.Core.SavePoints;

namespace Pelmeto.MarkDownTools.Core.Documents;

/// <summary>
///   One listed document file. Only what the panel shows; the type and title are
///   read from the header when the row is drawn, so opening the panel does not
///   parse every file.
/// </summary>
public sealed record DocumentEntry(string FilePath, DateTime LastWrite, long Size)
{
    public string FileName => Path.GetFileName(FilePath);
    public string Name => Path.GetFileNameWithoutExtension(FilePath);
}

public static class DocumentFolder
{
    /// <summary>The placeholder in a resource-folder template for the document's name.</summary>
    public const string ResourceFolderPlaceholder = "<DOC_TITLE>";

    /// <summary>The folder a bulk operation keeps its originals in.</summary>
    public const string BulkBackupFolder = "_Backup";

    /// <summary>
    ///   The folder's documents: its top level, <c>.md</c> only, by file name
    ///   ignoring case. Opening the panel does not descend into subfolders.
    /// </summary>
    public static IReadOnlyList<DocumentEntry> List(string folder)
    {
        return new DirectoryInfo(folder)
            .EnumerateFiles("*.md", SearchOption.TopDirectoryOnly)
            .Where(f => f.Extension.Equals(".md", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(f => new DocumentEntry(f.FullName, f.LastWriteTime, f.Length))
            .ToList();
    }

    /// <summary>The resource-folder name for a document, from the template.</summary>
    public static string ResourceFolderName(string documentName, string template = "_resource_<DOC_TITLE>")
    {
        var folder = template.Replace(ResourceFolderPlaceholder, documentName, StringComparison.Ordinal);
        // The whole name is lowercased, so "Guide" maps to "_resource_guide" with the default
        // template.
        return folder.ToLowerInvariant();
    }

    /// <summary>The path of the resource folder a document's figures live in.</summary>
    public static string ResourceFolderPath(string documentPath, string template = "_resource_<DOC_TITLE>")
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(documentPath));
        // The folder sits beside the document, named from its file name without extension.
        return Path.Combine(folder!, ResourceFolderName(Path.GetFileNameWithoutExtension(documentPath), template));
    }

    /// <summary>
    ///   Whether a folder name is one of the editor's own - resource folders and
    ///   backup folders - so the document panel can refuse to descend into it.
    ///   The test is the literal names and prefixes the editor produces, not a
    ///   looser heuristic.
    /// </summary>
    public static bool IsHelperFolder(string folderName) =>
        folderName.Equals(BulkBackupFolder, StringComparison.OrdinalIgnoreCase)
        || folderName.StartsWith(SavePointStore.FolderPrefix, StringComparison.OrdinalIgnoreCase)
        || folderName.StartsWith("_resource_", StringComparison.OrdinalIgnoreCase);
}
