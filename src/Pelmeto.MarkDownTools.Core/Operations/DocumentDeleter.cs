using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.SavePoints;

namespace Pelmeto.MarkDownTools.Core.Operations;

/// <summary>
/// Deletes a markdown document, optionally taking its resource and save-point
/// folders with it.
///
/// Core holds the decision; the host performs it.
/// </summary>
public sealed class DocumentDeleter
{
    private readonly string _resourceFolderTemplate;

    public DocumentDeleter(string resourceFolderTemplate = "_resource_<DOC_TITLE>")
        => _resourceFolderTemplate = resourceFolderTemplate;

    /// <summary>
    /// Resolves the document, its resource folder, and its save-point folder.
    /// </summary>
    public DeletePlan Plan(string documentPath)
    {
        // The path is made absolute first so the resource and save-point folders resolve from the
        // same full path.
        string path = Path.GetFullPath(documentPath);
        if (!File.Exists(path)) throw new FileNotFoundException(CoreText.F("Delete_Missing", path), path);

        string resources = DocumentFolder.ResourceFolderPath(path, _resourceFolderTemplate);
        // Folder is only read to find the path; the plan records it only when the directory
        // exists.
        string history = new SavePointStore(path, null).Folder;
        return new DeletePlan(
            path,
            Directory.Exists(resources) ? resources : null,
            Directory.Exists(history) ? history : null);
    }

    /// <summary>
    /// Deletes what <paramref name="plan"/> names and reports each removal.
    ///
    /// Takes a delegate rather than performing the deletion, because how an item
    /// is removed (recycle bin or a host's file system API) is the host's choice,
    /// not Core's.
    /// </summary>
    public static IReadOnlyList<string> Execute(
        DeletePlan plan,
        bool includeResources,
        bool includeHistory,
        Action<string> remove)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(remove);

        var messages = new List<string>();

        // The document goes first; if remove throws, the folders stay and no messages are
        // returned.
        remove(plan.DocumentPath);
        messages.Add(CoreText.F("Delete_FileDeleted", Path.GetFileName(plan.DocumentPath)));

        // Each folder is removed only when the caller asks for it and it existed at planning time;
        // a folder added after planning is kept.
        if (includeResources && plan.ResourceFolder is not null)
        {
            remove(plan.ResourceFolder);
            messages.Add(CoreText.F("Delete_FolderDeleted", Path.GetFileName(plan.ResourceFolder)));
        }
        if (includeHistory && plan.BackupFolder is not null)
        {
            remove(plan.BackupFolder);
            messages.Add(CoreText.F("Delete_FolderDeleted", Path.GetFileName(plan.BackupFolder)));
        }
        return messages;
    }
}

/// <summary>
/// What deleting a document would remove. Paths are absolute; the folders
/// are <c>null</c> when they do not exist, so a host can present its
/// checkboxes as disabled instead of as a deletion that will do nothing.
/// </summary>
public sealed record DeletePlan(
    string DocumentPath,
    string? ResourceFolder,
    string? BackupFolder);
