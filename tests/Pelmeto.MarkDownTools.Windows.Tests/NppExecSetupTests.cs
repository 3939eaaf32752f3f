/*
 * Checks installing NppExec scripts and menu entries for Notepad++. Setup builds a Notepad++
 * folder, with or without the NppExec dll, plus a config folder. The tests show that Install adds
 * the tool's scripts and [UserMenu] lines after the user's own and backs up files that already
 * exist. They also show that Uninstall restores the original text, and that State tells the cases
 * apart. Scripts is built once from an exe path containing a space and a menu-name function.
 */
using System.Text;
using Pelmeto.MarkDownTools.Windows.NotepadPlusPlus;

namespace Pelmeto.MarkDownTools.Windows.Tests;

public sealed class NppExecSetupTests : TempFolder
{
    private static readonly IReadOnlyList<NppScript> Scripts = NppExecSetup.Scripts(@"C:\P F\md.exe", id => "MD " + id);

    /// <summary>A Notepad++ with NppExec, and a config folder with the user's own script and menu entry.</summary>
    private NppExecSetup Setup(bool withPlugin = true)
    {
        var exe = PathOf("npp", "notepad++.exe");
        Directory.CreateDirectory(PathOf("npp", "plugins", "NppExec"));
        File.WriteAllText(exe, "");
        if (withPlugin)
        {
            // Leaving this file out is what State reports as NppExecMissing.
            File.WriteAllText(PathOf("npp", "plugins", "NppExec", "NppExec.dll"), "");
        }
        Directory.CreateDirectory(PathOf("config"));
        return new NppExecSetup(exe, PathOf("config"));
    }

    [Fact]
    public void Install_and_uninstall_keep_the_users_own_scripts_and_sections()
    {
        var setup = Setup();
        // The scripts file is written as UTF-16 with a byte-order mark, which Install must keep.
        File.WriteAllText(setup.ScriptsFile, "::mine\r\necho mine\r\n", Encoding.Unicode);
        File.WriteAllText(setup.IniFile, "[Options]\r\nFontSize=10\r\n[UserMenu]\r\n0=\"Mine :: mine\"\r\n[Console]\r\nWrap=1\r\n");
        Assert.Equal(NppSetupState.NotSetUp, setup.State(Scripts));

        var backup = setup.Install(Scripts, PathOf("backup"));

        // Both existing files go into the backup; the ordinal sort keeps the comparison stable.
        Assert.Equal(["NppExec.ini", "npes_saved.txt"], Directory.GetFiles(backup).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal("::mine\r\necho mine\r\n", File.ReadAllText(Path.Combine(backup, "npes_saved.txt")));
        Assert.Equal(NppSetupState.SetUp, setup.State(Scripts));
        var saved = File.ReadAllText(setup.ScriptsFile);
        // The tool's scripts are appended after the user's own, starting with ::naf_md_open.
        Assert.StartsWith("::mine\r\necho mine\r\n::naf_md_open\r\n", saved);
        Assert.Equal(Encoding.Unicode.Preamble.ToArray(), File.ReadAllBytes(setup.ScriptsFile)[..2]);
        var ini = File.ReadAllText(setup.IniFile);
        // The new menu entry takes the next number after the user's entry 0, and later sections
        // such as [Console] stay in place.
        Assert.StartsWith("[Options]\r\nFontSize=10\r\n[UserMenu]\r\n0=\"Mine :: mine\"\r\n1=\"MD open :: naf_md_open\"\r\n", ini);
        Assert.EndsWith("[Console]\r\nWrap=1\r\n", ini);

        // After Uninstall, both files must read exactly as they did before Install.
        setup.Uninstall(PathOf("backup"));

        Assert.Equal(NppSetupState.NotSetUp, setup.State(Scripts));
        Assert.Equal("::mine\r\necho mine\r\n", File.ReadAllText(setup.ScriptsFile));
        Assert.Equal("[Options]\r\nFontSize=10\r\n[UserMenu]\r\n0=\"Mine :: mine\"\r\n[Console]\r\nWrap=1\r\n", File.ReadAllText(setup.IniFile));
    }

    [Fact]
    public void First_install_writes_fresh_files_without_a_backup()
    {
        var setup = Setup();
        // With no existing files, Install returns null and creates no backup folder.
        Assert.Null(setup.Install(Scripts, PathOf("backup")));
        Assert.False(Directory.Exists(PathOf("backup")));
        Assert.Equal(NppSetupState.SetUp, setup.State(Scripts));
        // A fresh ini starts with [UserMenu], numbered from 0.
        Assert.StartsWith("[UserMenu]\r\n0=\"MD open :: naf_md_open\"", File.ReadAllText(setup.IniFile));
    }

    [Fact]
    public void State_tells_a_missing_plugin_and_changed_scripts_apart()
    {
        Assert.Equal(NppSetupState.NppExecMissing, Setup(withPlugin: false).State(Scripts));

        var setup = Setup();
        setup.Install(Scripts, PathOf("backup"));
        // Changing one script's lines, or adding a script with the prefix, both make the setup
        // Outdated.
        var changed = Scripts.Select(s => s.Name.EndsWith("toc") ? s with { Lines = ["other"] } : s).ToList();
        Assert.Equal(NppSetupState.Outdated, setup.State(changed));
        Assert.Equal(NppSetupState.Outdated, setup.State([.. Scripts, new NppScript(NppExecSetup.Prefix + "new", "New", ["x"])]));

        // A menu entry removed by hand makes the setup outdated too.
        var ini = File.ReadAllLines(setup.IniFile).Where(l => !l.Contains("naf_md_toc"));
        File.WriteAllLines(setup.IniFile, ini);
        // The toc script is still saved, but with its menu line gone State reports Outdated.
        Assert.Equal(NppSetupState.Outdated, setup.State(Scripts));
    }
}
