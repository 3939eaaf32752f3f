/*
 * Finds the Markdown files of a project folder, plans a header-field change across all of them,
 * and applies a reviewed plan. Planning only reads files and collects per-file edits and problems
 * into a BulkPlan. Execute then filters that plan by the caller's selection, makes one backup of
 * the whole folder and rewrites each file only if its content still matches what was planned. Both
 * the file walk and the backup copy skip reparse points.
 */
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.Operations;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Bulk;

/// <summary>The result of a whole-project write run.</summary>
/// <param name="BackupFolder">The backup written before anything changed; empty when nothing did.</param>
/// <param name="Written">The number of files written.</param>
/// <param name="Messages">What happened, one message per file and one per no-op.</param>
public sealed record BulkResult(string BackupFolder, int Written, IReadOnlyList<string> Messages);

/// <summary>
/// Project-wide modifications. Every run works from the whole folder, backs it up as a unit, and applies a
/// reviewed plan.
/// </summary>
public sealed class BulkModifier
{
    /// <summary>
    /// Used only to stamp backup folder names.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>Initializes a <see cref="BulkModifier"/>.</summary>
    /// <param name="time">The clock used to name backups; the system clock by default.</param>
    public BulkModifier(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>The Markdown documents of <paramref name="folder"/> in folder then name order.</summary>
    public static IReadOnlyList<string> Documents(string folder)
    {
        void Collect(DirectoryInfo dir, List<string> files)
        {
            // Only files whose extension is exactly .md, in any case, are kept. A folder's own
            // files come before those of its subfolders.
            files.AddRange(dir.EnumerateFiles("*.md")
                .Where(f => f.Extension.Equals(".md", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(f => f.FullName));
            foreach (var sub in dir.EnumerateDirectories().OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // Helper folders and reparse points such as links and junctions are not walked
                // into.
                if (DocumentFolder.IsHelperFolder(sub.Name)
                    || (sub.Attributes & FileAttributes.ReparsePoint) != 0)
                    continue;
                Collect(sub, files);
            }
        }

        var files = new List<string>();
        Collect(new DirectoryInfo(folder), files);
        return files;
    }

    /// <summary>Plans setting the header field <paramref name="key"/> to <paramref name="value"/> in every document.</summary>
    public static BulkPlan PlanSetHeaderField(string folder, string key, string value)
    {
        // A bad key throws before any file is read.
        RequireName(key);
        var changes = new List<BulkFileChange>();
        var problems = new List<string>();
        foreach (var file in Documents(folder))
        {
            // Reset for each file and set by the callback. A file with a problem is reported and
            // left out of the changes.
            string? problem = null;
            var edit = DocumentOperations.Plan(file, (doc, _) =>
            {
                var header = DocHeader.Parse(doc);
                if (header is null) { problem = CoreText.F("Bulk_NoHeader", file); return []; }
                // The field must already exist, because nothing is added. The key is compared
                // trimmed and without regard to case, and the value is trimmed too.
                var entry = header.Entries.FirstOrDefault(e =>
                    e.Key.Equals(key.Trim(), StringComparison.OrdinalIgnoreCase));
                if (entry is null) { problem = CoreText.F("Bulk_NoField", file, key.Trim()); return []; }
                var before = doc[entry.Line];
                header.TrySetValue(doc, entry.Key, value.Trim());
                // If the line is unchanged, for example because the field already had this value,
                // no change is returned and the file is left out of the plan.
                return doc[entry.Line] == before
                    ? []
                    : new[] { new LineChange(entry.Line, before, doc[entry.Line]) };
            });
            if (problem is not null) problems.Add(problem);
            else if (edit.Changed) changes.Add(new BulkFileChange(edit, 1));
        }

        return new BulkPlan(folder, changes, problems);
    }

    /// <summary>Copies the whole folder into a timestamped backup under <c>_Backup</c>.</summary>
    public string Backup(string folder)
    {
        var backupRoot = Path.Combine(folder, DocumentFolder.BulkBackupFolder);
        // The stamp has second resolution. A second run in the same second gets the suffix _2,
        // then _3 and so on.
        var stamp = _time.GetLocalNow()
            .ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var target = Path.Combine(backupRoot, "Backup_" + stamp);
        for (var n = 2; Directory.Exists(target); n++)
            target = Path.Combine(backupRoot, $"Backup_{stamp}_{n}");
        Directory.CreateDirectory(target);
        // The backup lives under folder/_Backup, so the top level skips that folder to avoid
        // copying earlier backups, and the new one, into itself. Deeper folders with that name are
        // copied.
        CopyTree(new DirectoryInfo(folder), target, skipBackupRoot: true);
        return target;
    }

    /// <summary>Applies the selected files of a reviewed plan, backing up the folder first.</summary>
    public BulkResult Execute(BulkPlan plan, IEnumerable<string>? selectedFiles = null)
    {
        // A null selection means every changed file. Paths are matched without regard to case.
        var selected = selectedFiles is null
            ? null
            : new HashSet<string>(selectedFiles, StringComparer.OrdinalIgnoreCase);
        var work = plan.Changed.Where(f => selected is null || selected.Contains(f.Edit.FilePath)).ToList();
        var messages = new List<string>();
        // When nothing is to be written, no backup is made and BackupFolder is empty.
        if (work.Count == 0)
            return new BulkResult(string.Empty, 0, [CoreText.T("Op_NoChange")]);

        var backupFolder = Backup(plan.Folder);
        messages.Add(CoreText.F("Bulk_BackupCreated", backupFolder));
        var written = 0;
        foreach (var change in work)
        {
            try
            {
                var loaded = TextFile.Load(change.Edit.FilePath);
                // A file edited since planning is skipped and reported instead of being
                // overwritten with the reviewed text.
                if (loaded.Document.ToString() != change.Edit.Before)
                {
                    messages.Add(CoreText.F("Op_ChangedMeanwhile", change.Edit.FilePath));
                    continue;
                }

                // The encoding recorded in the plan is used for the save.
                TextFile.Save(change.Edit.FilePath, TextDocument.Parse(change.Edit.After), change.Edit.Encoding);
                written++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                messages.Add(CoreText.F("Bulk_WriteFailed", change.Edit.FilePath, ex.Message));
            }
        }

        messages.Add(CoreText.F("Bulk_Written", written, work.Count));
        return new BulkResult(backupFolder, written, messages);
    }

    private static void RequireName(string name)
    {
        // An empty or blank name, or one containing ':' or '{', is rejected.
        if (string.IsNullOrWhiteSpace(name) || name.Contains(':', StringComparison.Ordinal)
            || name.Contains('{', StringComparison.Ordinal))
            throw new ArgumentException(CoreText.F("Bulk_InvalidName", name), nameof(name));
    }

    private static void CopyTree(DirectoryInfo source, string target, bool skipBackupRoot)
    {
        Directory.CreateDirectory(target);
        foreach (var file in source.EnumerateFiles())
            file.CopyTo(Path.Combine(target, file.Name), overwrite: false);
        foreach (var dir in source.EnumerateDirectories())
        {
            if (skipBackupRoot && dir.Name.Equals(DocumentFolder.BulkBackupFolder, StringComparison.OrdinalIgnoreCase))
                continue;
            // Reparse points are skipped here as in Documents.
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0)
                continue;
            CopyTree(dir, Path.Combine(target, dir.Name), skipBackupRoot: false);
        }
    }
}
