using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Core.SavePoints;

/// <summary>
/// Restore points for one document. The snapshots live in a folder next to the
/// document, named <c>_backup_{document}</c>, each timestamped
/// <c>yyyyMMdd-HHmmssfff_{document}</c>.
///
/// Version 2 added millisecond timestamps as a suffix, so two snapshots taken in
/// the same second are still distinct files and still read their stamp from the
/// name alone. It also adds a per-snapshot comment and the current restore point,
/// both kept in a small JSON file inside the folder.
/// </summary>
public sealed partial class SavePointStore
{
    public const string FolderPrefix = "_backup_";
    private const string StateFileName = "savepoints.json";

    /// <summary>
    /// Version 2 of the name: a 17-digit stamp with a year, then the document.
    /// </summary>
    [GeneratedRegex(@"^(?<ts>\d{8}-\d{9})_")]
    private static partial Regex NewName();

    /// <summary>Version 1 of the name: a 12-hour clock and an optional millisecond suffix.</summary>
    [GeneratedRegex(@"^(?<ts>\d{14})(?<ms>\d{3})?_")]
    private static partial Regex LegacyName();

    private readonly TimeProvider _time;

    public SavePointStore(string documentPath, TimeProvider? time = null)
    {
        DocumentPath = Path.GetFullPath(documentPath);
        var folder = Path.GetDirectoryName(DocumentPath)!;
        // Only the name without extension goes into the folder name, so "a.md" and "a.txt" beside
        // each other share one history folder.
        Folder = Path.Combine(folder, FolderPrefix + Path.GetFileNameWithoutExtension(DocumentPath));
        _time = time ?? TimeProvider.System;
    }

    public string DocumentPath { get; }
    public string Folder { get; }

    /// <summary>The name of the snapshot that matches the current file, when it is still there.</summary>
    public string? Current
    {
        get => LoadState().Current;
        private set
        {
            var state = LoadState();
            SaveState(state with { Current = value });
        }
    }

    public IReadOnlyList<SavePoint> List()
    {
        if (!Directory.Exists(Folder))
            return [];

        var state = LoadState();
        var located = new List<(string File, DateTime Stamp, bool Legacy)>();
        // Snapshots keep the document's extension, so a document that is not .md finds its own.
        foreach (var file in Directory.EnumerateFiles(Folder, "*" + Path.GetExtension(DocumentPath)))
        {
            var name = Path.GetFileName(file);
            if (TryParseTimestamp(file, name, out var stamp, out var legacy))
                located.Add((file, stamp, legacy));
        }

        // Ordering by stamp, then by name, keeps the 1-based indexes stable when two stamps are
        // equal.
        return located
            .OrderBy(x => x.Stamp)
            .ThenBy(x => Path.GetFileName(x.File), StringComparer.Ordinal)
            .Select((x, i) => new SavePoint(i + 1, x.File, x.Stamp, x.Legacy,
                state.Comments.GetValueOrDefault(Path.GetFileName(x.File))))
            .ToList();
    }

    /// <summary>Looks one snapshot up by its 1-based position in the list.</summary>
    public SavePoint? Find(int index) => List().FirstOrDefault(s => s.Index == index);

    /// <summary>Copies the current document into the folder as a new restore point.</summary>
    public SavePoint Add(string? comment = null)
    {
        Directory.CreateDirectory(Folder);

        // Local time is used because the stamp is read back as local time from the name.
        var now = _time.GetLocalNow().DateTime;
        var fileName = now.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture)
            + "_" + Path.GetFileName(DocumentPath);
        var target = Path.Combine(Folder, fileName);

        // Millisecond precision makes a clash unlikely; when one happens anyway,
        // step the stamp forward rather than refuse to save.
        for (var bump = 1; File.Exists(target); bump++)
        {
            fileName = now.AddMilliseconds(bump).ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture)
                + "_" + Path.GetFileName(DocumentPath);
            target = Path.Combine(Folder, fileName);
        }

        File.Copy(DocumentPath, target);

        var state = LoadState();
        // The copy uses ordinal keys, matching how names are looked up elsewhere.
        var comments = new Dictionary<string, string>(state.Comments, StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(comment))
            comments[fileName] = comment.Trim();

        // The new snapshot becomes the current point, because the document now equals it.
        SaveState(new State(Current: fileName, comments));
        // Reading the list again gives the new point its index in the full order.
        return List().First(sp => sp.FileName == fileName);
    }

    /// <summary>
    /// Protects the on-disk document against losing unsaved changes. This
    /// snapshots the disk state whenever the document has drifted from the
    /// snapshot it claims to be, so the current state stays restorable.
    /// </summary>
    public SavePoint? SecureUnsavedChanges()
    {
        var list = List();
        // With no recorded current point, or one whose file is gone, the newest snapshot is the
        // one compared.
        var current = list.FirstOrDefault(s => s.FileName == Current) ?? list.LastOrDefault();
        // A byte-for-byte match means the disk state is already restorable, so nothing is added.
        if (current is not null && FilesEqual(current.FilePath, DocumentPath))
            return null;

        return Add(CoreText.T("SavePoint_AutoBeforeSwitch"));
    }

    public SavePoint SwitchTo(SavePoint savePoint)
    {
        // Keep the work that led here restorable before the file is replaced.
        SecureUnsavedChanges();

        File.Copy(savePoint.FilePath, DocumentPath, overwrite: true);
        Current = savePoint.FileName;
        return savePoint;
    }

    public SavePoint? Previous()
    {
        // The current point is read before unsaved changes are secured. When that adds an
        // auto-snapshot, stepping back from it lands on the point that was current before.
        var list = List();
        var current = list.FirstOrDefault(s => s.FileName == Current) ?? list.LastOrDefault();
        var target = SecureUnsavedChanges() is not null ? current
            : current is null ? null : list.LastOrDefault(s => s.Index < current.Index);
        return target is null ? null : SwitchTo(target);
    }

    public SavePoint? Next()
    {
        var list = List();
        // Unlike Previous, there is no fallback to the newest point; without a known current point
        // there is nothing to step forward from.
        var current = list.FirstOrDefault(s => s.FileName == Current);
        if (current is null)
            return null;

        var target = list.FirstOrDefault(s => s.Index > current.Index);
        return target is null ? null : SwitchTo(target);
    }

    /// <summary>
    /// Switches to the point and records the restored state as a new restore
    /// point that names where it came from.
    /// </summary>
    public SavePoint Restore(SavePoint savePoint)
    {
        SwitchTo(savePoint);
        // The restored content gets a fresh, newest stamp, so it stays in the history even if it
        // is later reset past.
        return Add(CoreText.F("SavePoint_RestoredFrom", savePoint.Index,
            savePoint.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Rolls the document back to a point and discards every snapshot recorded
    /// after it. Returns what was removed, so the caller can report it.
    /// </summary>
    public IReadOnlyList<SavePoint> ResetTo(SavePoint savePoint)
    {
        SwitchTo(savePoint);

        // This runs after SwitchTo, so any auto-snapshot that SwitchTo made is newer than the
        // target and is discarded here too.
        var removed = List()
            .Where(s => s.Timestamp > savePoint.Timestamp ||
                        (s.Timestamp == savePoint.Timestamp && s.Index > savePoint.Index))
            .ToList();

        var state = LoadState();
        var comments = new Dictionary<string, string>(state.Comments, StringComparer.Ordinal);
        foreach (var removedPoint in removed)
        {
            File.Delete(removedPoint.FilePath);
            comments.Remove(removedPoint.FileName);
        }

        SaveState(new State(Current: savePoint.FileName, comments));
        return removed;
    }

    /// <summary>Deletes snapshots older than the cut-off and/or beyond a maximum count.</summary>
    public IReadOnlyList<SavePoint> Cleanup(int? olderThanDays, int? keepNewest, bool dryRun = false)
    {
        var list = List();
        var current = Current;
        // With no age limit the cut-off is never used, because tooOld needs olderThanDays to be
        // set.
        var cutoff = _time.GetLocalNow().DateTime.AddDays(-(olderThanDays ?? 0));

        var candidates = new List<SavePoint>();
        for (var i = 0; i < list.Count; i++)
        {
            var point = list[i];
            var tooOld = olderThanDays is not null && point.Timestamp < cutoff;
            // The list is oldest first, so the first Count minus keepNewest entries are the
            // surplus. A negative count is treated as zero, which makes every point surplus.
            var beyondKeep = keepNewest is not null && i < list.Count - Math.Max(keepNewest.Value, 0);
            // The current point is never deleted, even when it is old or surplus.
            if ((tooOld || beyondKeep) && point.FileName != current)
                candidates.Add(point);
        }

        // A dry run returns the same list without touching the disk.
        if (dryRun || candidates.Count == 0)
            return candidates;

        var state = LoadState();
        var comments = new Dictionary<string, string>(state.Comments, StringComparer.Ordinal);
        foreach (var point in candidates)
        {
            File.Delete(point.FilePath);
            comments.Remove(point.FileName);
        }

        // The current point is kept as it was, since it was never a candidate.
        SaveState(state with { Comments = comments });
        return candidates;
    }

    // ---- moving a document with its history ---------------------------------

    /// <summary>
    /// Renames the history folder and every snapshot in it to follow a document
    /// that moved. A bare <c>Directory.Move</c> leaves the snapshots carrying the
    /// old document name, which nothing in the new folder recognises.
    /// </summary>
    public static int MoveHistory(string oldDocumentPath, string newDocumentPath)
    {
        var from = new SavePointStore(oldDocumentPath);
        var to = new SavePointStore(newDocumentPath);

        if (!Directory.Exists(from.Folder))
            return 0;

        // Folders that differ only in case are the same folder on a case-insensitive volume, so
        // that case is a rename rather than a clash.
        if (!string.Equals(from.Folder, to.Folder, StringComparison.OrdinalIgnoreCase) &&
            Directory.Exists(to.Folder))
            throw new IOException(CoreText.F("Rename_TargetExists", to.Folder));

        // The state is read before the move, while its path is still valid.
        var state = from.LoadState();
        MoveDirectory(from.Folder, to.Folder);

        var oldName = Path.GetFileName(from.DocumentPath);
        var newName = Path.GetFileName(to.DocumentPath);
        var renamed = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var file in Directory.EnumerateFiles(to.Folder, "*" + Path.GetExtension(from.DocumentPath)))
        {
            var name = Path.GetFileName(file);
            var separator = name.IndexOf('_', StringComparison.Ordinal);
            // Only the part after the first underscore is compared. Stamps contain no underscore,
            // so that part is the document name.
            if (separator < 0 || !name[(separator + 1)..].Equals(oldName, StringComparison.OrdinalIgnoreCase))
                continue;

            var target = name[..(separator + 1)] + newName;
            if (target != name)
                MoveFile(file, Path.Combine(to.Folder, target));

            // Unchanged names are recorded as well, so the count reports every snapshot that
            // follows the document.
            renamed[name] = target;
        }

        var currentOld = state.Current;
        var currentNew = currentOld is not null && renamed.TryGetValue(currentOld, out var moved)
            ? moved
            : state.Current;

        // Comments on snapshots that were not renamed keep their old keys.
        var comments = state.Comments.ToDictionary(
            kv => renamed.GetValueOrDefault(kv.Key, kv.Key),
            kv => kv.Value,
            StringComparer.Ordinal);

        to.SaveState(new State(currentNew, comments));
        return renamed.Count;
    }

    /// <summary>
    /// A move whose destination differs only in case is two names on one
    /// case-insensitive volume, and a straight move refuses it.
    /// </summary>
    internal static void MoveFile(string source, string target)
    {
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase) && source != target)
        {
            // Going through a temporary third name turns a case-only change into two ordinary
            // moves.
            var staged = target + ".renaming-" + Guid.NewGuid().ToString("N");
            File.Move(source, staged);
            File.Move(staged, target);
            return;
        }

        File.Move(source, target);
    }

    internal static void MoveDirectory(string source, string target)
    {
        // Identical paths need no move at all. A move whose names differ only in case is staged
        // through a temporary name, as in MoveFile.
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
        {
            if (source != target)
            {
                var staged = target + ".renaming-" + Guid.NewGuid().ToString("N");
                Directory.Move(source, staged);
                Directory.Move(staged, target);
            }

            return;
        }

        Directory.Move(source, target);
    }

    private static bool FilesEqual(string first, string second)
    {
        var left = new FileInfo(first);
        var right = new FileInfo(second);
        if (!left.Exists || !right.Exists || left.Length != right.Length)
            return false;

        // The length check above spares reading both files when their sizes already differ.
        return File.ReadAllBytes(first).AsSpan().SequenceEqual(File.ReadAllBytes(second));
    }

    // ---- state file ---------------------------------------------------------

    private string StatePath => Path.Combine(Folder, StateFileName);

    private State LoadState()
    {
        if (!File.Exists(StatePath))
            return State.Empty;

        try
        {
            // A literal null in the file gives a null result, which becomes the empty state.
            var loaded = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath));
            return loaded ?? State.Empty;
        }
        catch (JsonException)
        {
            // A corrupt state file must not take the snapshots down with it.
            return State.Empty;
        }
    }

    private void SaveState(State state)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Comments are keyed by snapshot file name, without the folder.
    /// </summary>
    private sealed record State(string? Current, Dictionary<string, string> Comments)
    {
        public static State Empty => new(null, new Dictionary<string, string>(StringComparer.Ordinal));
    }
}
