namespace Pelmeto.MarkDownTools.Windows.NotepadPlusPlus;

using System.Diagnostics;
using System.Globalization;
using System.Text;
using Core.Text;
using Microsoft.Win32;

/// <summary>
/// Installs the Markdown actions into Notepad++ as NppExec scripts, each with an
/// entry in the NppExec user menu.
/// </summary>
public sealed class NppExecSetup
{
    /// <summary>The prefix every script this project writes carries.</summary>
    public const string Prefix = "naf_md_";

    /// <summary>The action ids reachable through scripts.</summary>
    public static readonly string[] ScriptIds =
        ["open", "headers", "toc", "figures", "copycode", "denote", "figure"];

    /// <summary>The <c>notepad++.exe</c> being configured.</summary>
    public string NotepadPlusPlusExe { get; }

    /// <summary>The folder holding <c>npes_saved.txt</c> and <c>NppExec.ini</c>.</summary>
    public string ConfigFolder { get; }

    /// <summary>The script store.</summary>
    public string ScriptsFile => Path.Combine(ConfigFolder, "npes_saved.txt");

    /// <summary>The user-menu store, where each menu label is bound to its script.</summary>
    public string IniFile => Path.Combine(ConfigFolder, "NppExec.ini");

    /// <summary>Whether NppExec is installed at all.</summary>
    public bool HasNppExec =>
        NotepadPlusPlusExe is not null &&
        (File.Exists(Path.Combine(Path.GetDirectoryName(NotepadPlusPlusExe)!, "plugins", "NppExec", "NppExec.dll")) ||
         File.Exists(Path.Combine(Environment.GetFolderPath(
             Environment.SpecialFolder.LocalApplicationData), "Notepad++", "plugins",
             "NppExec", "NppExec.dll")) ||
         File.Exists(IniFile));

    /// <summary>
    /// Whether a running <c>notepad++.exe</c> belongs to this session.
    /// </summary>
    /// <remarks>
    /// Notepad++ writes its configuration back on exit, so files changed while it
    /// is open may be overwritten. Instances in other sessions do not count.
    /// </remarks>
    public static bool IsRunning()
    {
        // Instances in other sessions are excluded by comparing them against this process's own
        // session.
        int session = Process.GetCurrentProcess().SessionId;
        return Process.GetProcessesByName("notepad++").Any(p => p.SessionId == session);
    }

    /// <summary>
    /// Creates a setup for an explicit install and config folder.
    /// </summary>
    /// <param name="nppExe">Path to <c>notepad++.exe</c>, or <see langword="null"/> to look for it.</param>
    /// <param name="configFolder">The folder holding <c>npes_saved.txt</c> and <c>NppExec.ini</c>,
    /// or <see langword="null"/> to use the portable folder when Notepad++ declares one and the
    /// roaming <c>%APPDATA%</c> one otherwise.</param>
    public NppExecSetup(string? nppExe = null, string? configFolder = null)
    {
        NotepadPlusPlusExe = nppExe ?? FindNotepadPlusPlus();
        // When no executable is found, this falls to the roaming folder, since DefaultConfigFolder
        // accepts null.
        ConfigFolder = configFolder ?? DefaultConfigFolder(NotepadPlusPlusExe);
    }

    /// <summary>
    /// The scripts as they should stand in the saved file.
    /// </summary>
    /// <param name="exe">Path to the executable the scripts run.</param>
    /// <param name="menuText">The user-menu text for one action, in the user's language.</param>
    public static IReadOnlyList<NppScript> Scripts(string exe, Func<string, string> menuText)
    {
        // Quoted because the install root may carry a space — "Program Files" always does.
        string q = "\"" + exe + "\"";
        // Only "open" uses NPP_RUN, which starts the executable without waiting on it. The other
        // actions run as a plain command whose output stays in NppExec.
        return [
            new NppScript(Prefix + "open", menuText("open"),
                ["NPP_SAVE", $"NPP_RUN {q} --file \"$(FULL_CURRENT_PATH)\""]),
            // The actions that work on the file save the buffer first,
            // so edits not yet saved are not lost.
            new NppScript(Prefix + "headers", menuText("headers"),
                ["NPP_SAVE", $"{q} headers --file \"$(FULL_CURRENT_PATH)\""]),
            new NppScript(Prefix + "toc", menuText("toc"),
                ["NPP_SAVE", $"{q} toc --file \"$(FULL_CURRENT_PATH)\""]),
            new NppScript(Prefix + "figures", menuText("figures"),
                ["NPP_SAVE", $"{q} figures --file \"$(FULL_CURRENT_PATH)\""]),
            new NppScript(Prefix + "copycode", menuText("copycode"),
                [$"{q} snippet copycode"]),
            new NppScript(Prefix + "denote", menuText("denote"),
                [$"{q} snippet denote --text \"$(CURRENT_WORD)\""]),
            new NppScript(Prefix + "figure", menuText("figure"),
                [$"{q} snippet figure"]),
        ];
    }

    /// <summary>
    /// Reports where this setup stands.
    /// </summary>
    /// <param name="desired">The scripts the installation is judged against.</param>
    /// <remarks>
    /// Lines are compared with blank ones dropped. <see cref="ReadScripts"/> can hand
    /// back a script that carries a trailing blank, which says nothing.
    /// </remarks>
    public NppSetupState State(IReadOnlyList<NppScript> desired)
    {
        // The checks run in order. A missing editor is reported before a missing plugin, and the
        // plugin before the scripts.
        if (NotepadPlusPlusExe is null) { return NppSetupState.NotepadPlusPlusMissing; }
        if (!HasNppExec) { return NppSetupState.NppExecMissing; }

        Dictionary<string, List<string>> existing = ReadScripts();
        int ours = desired.Count(s => existing.ContainsKey(s.Name));
        if (ours == 0) { return NppSetupState.NotSetUp; }

        // Blank lines are filtered only on the side read from disk. The desired lines are expected
        // to hold no blanks, or the comparison would never match.
        bool same = ours == desired.Count &&
                    desired.All(s => existing[s.Name]
                        .Where(l => l.Trim().Length > 0)
                        .SequenceEqual(s.Lines));

        // Only our own menu entries count; the user's are left out.
        bool menu = same &&
                    MenuEntries().Count(e => e.Name.StartsWith(Prefix, StringComparison.Ordinal)) == desired.Count;
        return menu ? NppSetupState.SetUp : NppSetupState.Outdated;
    }

    /// <summary>
    /// Writes the scripts and their menu entries, backing both files up first.
    /// Returns the backup folder, or <see langword="null"/> when there was nothing to back up.
    /// </summary>
    public string Install(IReadOnlyList<NppScript> scripts, string backupFolder) =>
        Write(scripts, backupFolder);

    /// <summary>Removes every script this project wrote, leaving the user's own alone.</summary>
    public string Uninstall(string backupFolder) =>
        Write(Array.Empty<NppScript>(), backupFolder);

    internal Dictionary<string, List<string>> ReadScripts()
    {
        Dictionary<string, List<string>> result = new(StringComparer.Ordinal);
        if (!File.Exists(ScriptsFile)) { return result; }

        List<string>? current = null;
        foreach (string line in TextFile.Load(ScriptsFile).Document.Lines)
        {
            if (line.StartsWith("::", StringComparison.Ordinal))
            {
                current = [];
                // A repeated script name replaces the earlier one, so only its last body is seen.
                // Lines before the first "::" header belong to no script and are skipped.
                result[line[2..].Trim()] = current;
            }
            else
            {
                current?.Add(line);
            }
        }

        return result;
    }

    private string Write(IReadOnlyList<NppScript> scripts, string backupFolder)
    {
        Directory.CreateDirectory(ConfigFolder);
        // The backup is taken before either file is touched, so it holds the state from before
        // this write.
        string backup = Backup(backupFolder);

        Encoding encoding = new UnicodeEncoding(bigEndian: false, byteOrderMark: true);
        string newline = "\r\n";
        List<string> kept = [];

        if (File.Exists(ScriptsFile))
        {
            LoadedText loaded = TextFile.Load(ScriptsFile);
            // The file keeps its own encoding and line ending. UTF-16 LE with a byte order mark
            // and CRLF apply only when the file does not exist yet.
            encoding = loaded.Encoding;
            newline = loaded.Document.NewLine;

            // Every line up to the next "::" belongs to the script before it.
            bool drop = false;
            foreach (string line in loaded.Document.Lines)
            {
                if (line.StartsWith("::", StringComparison.Ordinal))
                {
                    // A "::" header switches dropping on or off, so the lines of a user script
                    // that follows one of ours are kept. Lines before the first header are always
                    // kept.
                    drop = line[2..].Trim().StartsWith(Prefix, StringComparison.Ordinal);
                }
                if (!drop) { kept.Add(line); }
            }

            // Trailing blanks are trimmed so that each save does not add another empty line before
            // the appended scripts. The user's own final blank line is lost here too.
            while (kept.Count > 0 && kept[^1].Length == 0) { kept.RemoveAt(kept.Count - 1); }
        }

        foreach (NppScript script in scripts)
        {
            kept.Add("::" + script.Name);
            kept.AddRange(script.Lines);
        }

        TextFile.Save(ScriptsFile, TextDocument.Parse(string.Join(newline, kept) + newline),
                      encoding);

        // The menu is written after the scripts. If the script save throws, the ini file is left
        // as it was.
        WriteMenu(scripts);
        return backup;
    }

    private string? Backup(string backupFolder)
    {
        string[] files = [ScriptsFile, IniFile];
        // When neither file exists there is nothing to restore, so no folder is created and null
        // is returned.
        if (!files.Any(File.Exists)) { return null; }

        // The folder name has a seconds-resolution timestamp. Two writes within the same second
        // share a folder, and the later copies overwrite the earlier ones.
        string folder = Path.Combine(backupFolder,
            "NppExec_" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        foreach (string file in files.Where(File.Exists))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), overwrite: true);
        }

        return folder;
    }

    /// <summary>
    /// The entries of the <c>[UserMenu]</c> section, each written as
    /// <c>ItemNo=&quot;Text :: Name&quot;</c>.
    /// </summary>
    internal IReadOnlyList<(string Text, string Name)> MenuEntries()
    {
        if (!File.Exists(IniFile)) { return []; }

        (_, List<string> user, _) = SplitIni(TextFile.Load(IniFile).Document.Lines);

        return user.Select(ParseMenuLine).Where(e => e is not null).Select(e => e!.Value).ToList();
    }

    private void WriteMenu(IReadOnlyList<NppScript> scripts)
    {
        Encoding encoding = new UTF8Encoding(false);
        string newline = "\r\n";
        IReadOnlyList<string> original = Array.Empty<string>();

        if (File.Exists(IniFile))
        {
            LoadedText loaded = TextFile.Load(IniFile);
            encoding = loaded.Encoding;
            newline = loaded.Document.NewLine;
            original = loaded.Document.Lines;
        }

        (List<string> preface, List<string> user, List<string> rest) = SplitIni(original);

        // Our own entries are replaced wholesale; the user's are carried across.
        List<(string Text, string Name)> entries =
            user.Select(ParseMenuLine).Where(e => e is not null).Select(e => e!.Value)
                .Where(e => !e.Name.StartsWith(Prefix, StringComparison.Ordinal)).ToList();
        entries.AddRange(scripts.Select(s => (s.MenuText, s.Name)));

        // Section lines that are not entries are carried across; blank ones are dropped.
        List<string> body = user.Where(l => ParseMenuLine(l) is null && l.Trim().Length > 0).ToList();
        List<string> result = [.. preface, "[UserMenu]"];
        // Items are renumbered from 0 in list order, with the user's entries first and ours after.
        // Original item numbers are not kept. For example, two user entries and seven scripts
        // become 0..8.
        result.AddRange(entries.Select((e, i) =>
            $"{i.ToString(CultureInfo.InvariantCulture)}=\"{e.Text} :: {e.Name}\""));
        result.AddRange(body);
        result.AddRange(rest);
        // Trailing blanks are dropped so that the single newline appended on save does not pile up
        // empty lines over repeated writes.
        while (result.Count > 0 && result[^1].Length == 0) { result.RemoveAt(result.Count - 1); }

        TextFile.Save(IniFile, TextDocument.Parse(string.Join(newline, result) + newline),
                      encoding);
    }

    private static (List<string> Preface, List<string> User, List<string> Remainder) SplitIni(
        IReadOnlyList<string> lines)
    {
        List<string> preface = [], user = [], rest = [];
        int part = 0;
        foreach (string line in lines)
        {
            string trimmed = line.Trim();
            bool section = trimmed.StartsWith('[') && trimmed.EndsWith(']');
            // Only the first [UserMenu] section is recognised. A second one lands in the remainder
            // and is left alone.
            if (part == 0 && section && trimmed.Equals("[UserMenu]", StringComparison.OrdinalIgnoreCase))
            { part = 1; continue; }
            // Any later section header ends the [UserMenu] part, and everything from that header
            // onward goes to the remainder unchanged.
            if (part == 1 && section) { part = 2; }
            (part == 0 ? preface : part == 1 ? user : rest).Add(line);
        }

        // With no [UserMenu] section yet, a blank line separates the new one from what precedes it.
        if (part == 0 && preface.Count > 0 && preface[^1].Length > 0) { preface.Add(string.Empty); }
        return (preface, user, rest);
    }

    private static (string Text, string Name)? ParseMenuLine(string line)
    {
        int eq = line.IndexOf('=');
        // A key must be a non-negative integer with no sign. Anything else, like "key=" or "-1=",
        // is treated as a non-entry line and is carried across as-is.
        if (eq <= 0 ||
            !int.TryParse(line[..eq].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _))
        {
            return null;
        }

        // The quotes are trimmed before splitting on the last "::", so a label that itself
        // contains "::" keeps all but its final part. A line with no "::" uses the whole value as
        // both text and name.
        string value = line[(eq + 1)..].Trim().Trim('"');
        int split = value.LastIndexOf("::", StringComparison.Ordinal);
        return split >= 0
            ? (value[..split].Trim(), value[(split + 2)..].Trim())
            : (value, value);
    }

    /// <summary>
    /// Locates <c>notepad++.exe</c> — the usual install folders first, then the registry.
    /// </summary>
    public static string? FindNotepadPlusPlus()
    {
        string[] candidates = [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         "Notepad++", "notepad++.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                         "Notepad++", "notepad++.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Programs", "Notepad++", "notepad++.exe"),
        ];
        foreach (string c in candidates)
        {
            if (File.Exists(c)) { return c; }
        }

        // Machine-wide registrations are tried before per-user ones. The first folder that holds
        // the executable wins.
        foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (string key in new[] {
                @"SOFTWARE\Notepad++", @"SOFTWARE\WOW6432Node\Notepad++" })
            {
                using RegistryKey? sub = hive.OpenSubKey(key);
                // The default value of the key is read as the install folder. A key with no
                // default string is skipped.
                if (sub?.GetValue(null) is not string folder) { continue; }

                string exe = Path.Combine(folder, "notepad++.exe");
                if (File.Exists(exe)) { return exe; }
            }
        }

        return null;
    }

    private static string DefaultConfigFolder(string? nppExe)
    {
        // A portable install declares itself with this file beside the executable.
        if (nppExe is not null &&
            File.Exists(Path.Combine(Path.GetDirectoryName(nppExe)!, "doLocalConf.xml")))
        {
            // A portable install keeps its plugin config beside the executable rather than under
            // the user profile.
            return Path.Combine(Path.GetDirectoryName(nppExe)!, "plugins", "config");
        }

        return Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "Notepad++", "plugins", "config");
    }
}
