using System.Text.Json;

namespace Pelmeto.MarkDownTools.Windows.Edge;

/// <summary>
/// Whether a profile's Markdown Viewer settings match what the installer writes.
/// </summary>
public sealed record ViewerConfigResult(ViewerConfigState State, IReadOnlyList<string> DifferentKeys);

/// <summary>
/// One Edge profile's share of the viewer setup - its extensions folder and the copy
/// of extensions.settings that lives in leveldb.
/// </summary>
/// <remarks>
/// <see cref="Write"/> has to run while Edge is closed: Edge keeps the storage open.
/// </remarks>
public sealed class MarkdownViewerProfile
{
    public MarkdownViewerProfile(string profile, string? userDataFolder = null)
    {
        Profile = profile;
        // Profile is a folder name under the user data folder, such as Default.
        ProfileFolder = Path.Combine(userDataFolder ?? EdgeBrowser.UserDataFolder, profile);
    }

    public string Profile { get; }
    public string ProfileFolder { get; }

    public string ExtensionFolder =>
        Path.Combine(ProfileFolder, "Extensions", EdgeExtensionPolicy.ExtensionId);

    public string StorageFolder =>
        Path.Combine(ProfileFolder, "Sync Extension Settings", EdgeExtensionPolicy.ExtensionId);

    public string? InstalledVersion()
    {
        if (!Directory.Exists(ExtensionFolder))
            return null;
        // Folders are named <version>_<n>; when there is more than one the newest wins.
        return Directory.EnumerateDirectories(ExtensionFolder).Select(Path.GetFileName).OfType<string>()
                        .OrderByDescending(VersionKey).FirstOrDefault()?.Split('_')[0];
    }

    public bool HasStorage => LevelDbLog.NewestLog(StorageFolder) is not null;

    /// <summary>
    /// What Edge's preference files say about the extension's file access, without
    /// launching Edge to ask.
    /// </summary>
    /// <remarks>
    /// Null when neither file mentions the extension or a file cannot be read.
    /// </remarks>
    public bool? FileAccessAllowed()
    {
        // Secure Preferences is read first; the first file that mentions the extension decides,
        // even when it has no access flag.
        foreach (var name in new[] { "Secure Preferences", "Preferences" })
        {
            var path = Path.Combine(ProfileFolder, name);
            if (!File.Exists(path))
                continue;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                  FileShare.Read | FileShare.Write | FileShare.Delete);
                using var doc = JsonDocument.Parse(stream);
                if (doc.RootElement.TryGetProperty("extensions", out var extensions)
                 && extensions.TryGetProperty("settings", out var settings)
                 && settings.TryGetProperty(EdgeExtensionPolicy.ExtensionId, out var ours))
                    return ours.TryGetProperty("newAllowFileAccess", out var value)
                        && value.ValueKind == JsonValueKind.True;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }
        return null;
    }

    public ViewerConfigResult Check(IReadOnlyList<KeyValuePair<string, string>> desired)
    {
        if (!HasStorage)
            return new ViewerConfigResult(ViewerConfigState.NoStorage, Array.Empty<string>());
        var stored = LevelDbLog.ReadLatest(StorageFolder).ToDictionary(kv => kv.Key, kv => kv.Value.Value);
        var differing = MarkdownViewerState.Differences(desired, stored);
        if (differing.Count == 0)
            return new ViewerConfigResult(ViewerConfigState.Configured, Array.Empty<string>());
        // Table files exist only once the log has been compacted, so keys absent altogether after
        // that point to settings that were replaced rather than never written.
        var databaseWasInitialized = Directory.EnumerateFiles(StorageFolder, "*.ldb").Any();
        var missing = differing.All(k => !stored.ContainsKey(k));
        return new ViewerConfigResult(databaseWasInitialized && missing
            ? ViewerConfigState.Overwritten
            : ViewerConfigState.Mismatch, differing);
    }

    /// <summary>Waits until Edge has let go of the storage.</summary>
    public async Task<bool> WaitUnlockedAsync(TimeSpan timeout, CancellationToken cancel = default)
    {
        var lockFile = Path.Combine(StorageFolder, "LOCK");
        var deadline = DateTime.UtcNow + timeout;
        // No LOCK file at all counts as unlocked.
        while (File.Exists(lockFile))
        {
            try
            {
                // An exclusive open fails for as long as Edge holds LOCK.
                using var _ = new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                // Checked every half second until the deadline; cancellation throws rather than
                // returning false.
                await Task.Delay(500, cancel);
            }
            catch (IOException)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Copies the extension's files out before they are rewritten.</summary>
    /// <returns>The backup folder.</returns>
    public string Backup(string backupRoot)
    {
        // The local time stamp keeps repeated backups of one profile apart; two within the same
        // second share a folder and overwrite its files.
        var dest = Path.Combine(backupRoot,
            $"{EdgeExtensionPolicy.ExtensionId}_{Profile.Replace(' ', '_')}_{DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)}");
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(StorageFolder))
        {
            // LOCK is held by Edge and cannot be copied while it runs.
            if (Path.GetFileName(file).Equals("LOCK", StringComparison.OrdinalIgnoreCase))
                continue;
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true);
        }
        return dest;
    }

    /// <summary>
    /// Appends the desired settings to the newest log as a fresh record, which LevelDB
    /// replays on top of everything older.
    /// </summary>
    /// <returns>The keys that did not take.</returns>
    public IReadOnlyList<string> Write(IReadOnlyList<KeyValuePair<string, string>> desired)
    {
        var log = LevelDbLog.NewestLog(StorageFolder)
            ?? throw new FileNotFoundException("No LevelDB log file in " + StorageFolder, StorageFolder);
        // The new record has to be numbered higher than the highest number anywhere -
        // not just in this file.
        var current = LevelDbLog.ReadLatest(StorageFolder).Values.Select(e => e.Sequence).DefaultIfEmpty(0UL).Max();
        // At least one above every sequence seen, and taken from the clock when that is larger;
        // with a highest of 42 the clock value is used.
        var sequence = Math.Max((ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), current + 1);
        LevelDbLog.AppendRecord(log, LevelDbLog.BuildBatch(sequence, desired));
        // Reads the storage back after the append, so the keys returned are what a fresh read
        // sees.
        return Check(desired).DifferentKeys;
    }

    // "1.0.5_0", "1.0.10_0" - Version will not parse the suffix, and an unparseable folder
    // must not take the whole listing down with it.
    private static Version VersionKey(string folder) =>
        Version.TryParse(folder.Replace('_', '.'), out var v) ? v : new Version(0, 0);
}
