/*
 * Checks the Edge Markdown viewer integration. It covers the LevelDB log that holds the viewer
 * extension's storage, the check, backup and write of a profile's viewer settings, the file-access
 * flag read from Preferences files, listing profiles, and the registry list that installs the
 * extension by policy. Profile folders live in the test's temp folder. The registry test works
 * under a unique HKCU key and deletes it in finally.
 */
using Microsoft.Win32;
using Pelmeto.MarkDownTools.Core.Settings;
using Pelmeto.MarkDownTools.Windows.Edge;

namespace Pelmeto.MarkDownTools.Windows.Tests;

public sealed class EdgeViewerTests : TempFolder
{
    /// <summary>
    /// Built once from default ViewerSettings and shared read-only by every test as the target
    /// key/value pairs.
    /// </summary>
    private static readonly IReadOnlyList<KeyValuePair<string, string>> Desired = MarkdownViewerState.Build(new ViewerSettings());

    /// <summary>A profile whose viewer storage holds one log with a key of the viewer's own.</summary>
    private MarkdownViewerProfile Profile(out string log)
    {
        // The storage starts as one empty log. One batch at sequence 42 is added, holding only
        // "lastTab", which is not a desired key.
        var profile = new MarkdownViewerProfile("Default", PathOf("User Data"));
        Directory.CreateDirectory(profile.StorageFolder);
        log = Path.Combine(profile.StorageFolder, "000003.log");
        File.WriteAllBytes(log, []);
        LevelDbLog.AppendRecord(log, LevelDbLog.BuildBatch(42, [new("lastTab", "1")]));
        return profile;
    }

    [Fact]
    public void Viewer_settings_are_checked_written_and_backed_up()
    {
        var profile = Profile(out _);
        // A LOCK file sits beside the log, and the backup below must copy only the log.
        File.WriteAllText(Path.Combine(profile.StorageFolder, "LOCK"), "");

        var before = profile.Check(Desired);
        Assert.Equal(ViewerConfigState.Mismatch, before.State);
        // Storage holds none of the desired keys, so every one is reported, in Desired's order.
        Assert.Equal(Desired.Select(d => d.Key), before.DifferentKeys);

        var backup = profile.Backup(PathOf("Backup"));
        Assert.Equal(["000003.log"], Directory.GetFiles(backup).Select(Path.GetFileName));

        Assert.Empty(profile.Write(Desired));
        Assert.Equal(ViewerConfigState.Configured, profile.Check(Desired).State);
        var latest = LevelDbLog.ReadLatest(profile.StorageFolder);
        // New records take sequence numbers above the existing 42, so they count as the latest
        // values.
        Assert.True(latest["theme"].Sequence > 42);
        Assert.Equal(Desired.First(d => d.Key == "theme").Value, latest["theme"].Value);
    }

    [Fact]
    public void Check_tells_missing_storage_replaced_settings_and_extra_properties_apart()
    {
        var empty = new MarkdownViewerProfile("Profile 1", PathOf("User Data"));
        // The storage folder was never created, so the state is NoStorage, and Write throws
        // instead of creating storage.
        Assert.Equal(ViewerConfigState.NoStorage, empty.Check(Desired).State);
        Assert.Throws<FileNotFoundException>(() => empty.Write(Desired));

        var profile = Profile(out var log);
        // After compaction the table files hold the data; keys missing from the log mean Edge replaced them.
        File.WriteAllBytes(Path.Combine(profile.StorageFolder, "000005.ldb"), []);
        // An empty .ldb file is enough to move the verdict from Mismatch to Overwritten.
        Assert.Equal(ViewerConfigState.Overwritten, profile.Check(Desired).State);

        // A stored object may carry properties of the viewer's own.
        var withExtra = Desired.Select(d => d.Key == "themes" ? new(d.Key, d.Value.TrimEnd('}') + ",\"extra\":1}") : d).ToList();
        // The "themes" value gains an extra property by replacing its closing brace, so that value
        // must be a JSON object. The batch at sequence 50 still checks as Configured.
        LevelDbLog.AppendRecord(log, LevelDbLog.BuildBatch(50, withExtra));
        Assert.Equal(ViewerConfigState.Configured, profile.Check(Desired).State);
    }

    [Fact]
    public void LevelDb_log_round_trips_records_across_blocks_and_skips_a_torn_tail()
    {
        // This pins the checksum to a fixed result for the nine ASCII digits, so any change to the
        // algorithm shows up here.
        Assert.Equal(0xE3069283u, LevelDbLog.Crc32C("123456789"u8));
        var log = PathOf("000001.log");
        File.WriteAllBytes(log, []);
        // A 70 KiB value spans several blocks, which forces the record to be split into fragments.
        var big = new string('x', 70 * 1024);
        // A batch gives its entries consecutive sequence numbers from its base: "big" gets 7 and
        // "k" gets 8. The next batch starts at 9.
        LevelDbLog.AppendRecord(log, LevelDbLog.BuildBatch(7, [new("big", big), new("k", "1")]));
        LevelDbLog.AppendRecord(log, LevelDbLog.BuildBatch(9, [new("k", "2")]));
        Assert.True(new FileInfo(log).Length > 2 * LevelDbLog.BlockSize);

        var entries = LevelDbLog.Read(log);
        Assert.Equal([(7UL, "big"), (8UL, "k"), (9UL, "k")], entries.Select(e => (e.Sequence, e.Key)));
        Assert.Equal(big, entries[0].Value);
        // ReadLatest keeps the highest sequence for each key across the folder, so "k" resolves to
        // "2" from sequence 9.
        Assert.Equal("2", LevelDbLog.ReadLatest(Dir)["k"].Value);

        // A damaged record is dropped; a half-written one ends the read.
        var bytes = File.ReadAllBytes(log);
        // Flipping the last byte breaks the checksum of the last record, sequence 9. It is
        // dropped, and "k" falls back to "1".
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(log, bytes);
        Assert.Equal("1", LevelDbLog.ReadLatest(Dir)["k"].Value);
        // Cutting three bytes leaves the last record half-written, so reading stops after the
        // first batch's two entries.
        File.WriteAllBytes(log, bytes[..^3]);
        Assert.Equal(2, LevelDbLog.Read(log).Count);
    }

    [Fact]
    public void File_access_is_read_from_the_first_preferences_file_that_names_the_extension()
    {
        var profile = new MarkdownViewerProfile("Default", PathOf("User Data"));
        Directory.CreateDirectory(profile.ProfileFolder);
        // Neither Preferences file exists yet, so the answer is unknown (null).
        Assert.Null(profile.FileAccessAllowed());
        var id = EdgeExtensionPolicy.ExtensionId;
        // Secure Preferences does not name the extension, so the value comes from Preferences.
        File.WriteAllText(Path.Combine(profile.ProfileFolder, "Secure Preferences"), """{"extensions":{"settings":{}}}""");
        File.WriteAllText(Path.Combine(profile.ProfileFolder, "Preferences"), """{"extensions":{"settings":{"ID":{"newAllowFileAccess":true}}}}""".Replace("ID", id));
        Assert.True(profile.FileAccessAllowed());
        // A broken Secure Preferences gives null rather than falling through to Preferences.
        File.WriteAllText(Path.Combine(profile.ProfileFolder, "Secure Preferences"), "{ broken");
        Assert.Null(profile.FileAccessAllowed());
    }

    [Fact]
    public void Profiles_name_the_default_profile_Default()
    {
        if (OperatingSystem.IsWindows())
        {
            return; // the user data folder is the real one there
        }
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        try
        {
            // Pointing XDG_DATA_HOME at the temp folder moves UserDataFolder there; the old value
            // is restored in finally.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
            foreach (var name in new[] { "Default", "Profile 2", "System Profile", "Crashpad" })
            {
                Directory.CreateDirectory(Path.Combine(EdgeBrowser.UserDataFolder, name));
            }
            // Only "Default" and "Profile N" folders count; "System Profile" and "Crashpad" are
            // left out.
            Assert.Equal(["Default", "Profile 2"], EdgeBrowser.Profiles());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
        }
    }

    [Fact]
    public void Policy_list_takes_the_lowest_free_number_and_renumbers_on_removal()
    {
        if (!OperatingSystem.IsWindows())
        {
            return; // the registry exists only there
        }
        var path = @"Software\PelmetoTests\" + Guid.NewGuid().ToString("N");
        try
        {
            using var list = Registry.CurrentUser.CreateSubKey(path, writable: true);
            // Entries 1, 2 and 4 leave a gap at 3.
            list.SetValue("1", "a;u");
            list.SetValue("2", "b;u");
            list.SetValue("4", "c;u");
            // Set fills the lowest free number. The second call finds the entry it already wrote
            // and returns the same name instead of adding another.
            Assert.Equal("3", EdgeExtensionPolicy.Set(list));
            Assert.Equal("3", EdgeExtensionPolicy.Set(list));
            // Remove deletes the one entry and closes the gap, so the old entry 4 moves to 3.
            Assert.Equal(1, EdgeExtensionPolicy.Remove(list));
            Assert.Equal(["a;u", "b;u", "c;u"], new[] { "1", "2", "3" }.Select(n => list.GetValue(n) as string));
            Assert.Null(list.GetValue("4"));
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
        }
    }
}
