/*
 * Covers SettingsStore loading, saving, backups and recovery from bad files, and StyleProfileStore
 * and TemplateLocator, where a user folder shadows the app folder. It also checks that TextFile
 * writes back the exact bytes it loaded for several encodings.
 */
using System.Text;
using Pelmeto.MarkDownTools.Core.Settings;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>Settings, style profiles, templates and the text file round trip.</summary>
public sealed class StoreTests : TempFolderTest
{
    [Fact]
    public void Settings_CreateSaveLoad_AndBrokenFileKeptAsInvalid()
    {
        // The cfg folder does not exist yet, and Load creates the settings file and reports it as
        // created.
        var store = new SettingsStore(At("cfg/settings.json"));
        var first = store.Load();
        Assert.True(first.Created);
        Assert.True(File.Exists(store.Path));

        // Each WithRecentFile puts the newest file first, so the list reads b.md, then a.md.
        store.Save(first.Settings.WithRecentFile("a.md").WithRecentFile("b.md") with { UiLanguage = "en" });
        var loaded = store.Load();
        Assert.False(loaded.Created);
        Assert.Null(loaded.Problem);
        Assert.Equal(["b.md", "a.md"], loaded.Settings.RecentFiles);
        Assert.Equal("en", loaded.Settings.UiLanguage);
        // The default type codes are still present after the round trip.
        Assert.Equal("ND-PSP", loaded.Settings.TypeCodes["practice"]);
        // Saving over an existing file leaves a backup copy beside it.
        Assert.True(File.Exists(store.Path + SettingsStore.BackupSuffix));

        // Keys that differ only in case load as one entry instead of failing the load.
        File.WriteAllText(store.Path, "{ \"typeCodes\": { \"s01\": \"A\", \"S01\": \"B\" }, \"shortcuts\": { \"Save\": [\"Ctrl+S\"], \"save\": [] } }");
        var twice = store.Load().Settings;
        // Of two keys that differ only in case, the first one wins, and lookups ignore case.
        Assert.Equal("A", twice.TypeCodes["S01"]);
        Assert.Equal(["Ctrl+S"], twice.Shortcuts["save"]);

        File.WriteAllText(store.Path, "{ \"uiLanguage\": ");
        // JSON cut off mid-value gives a Problem and default settings instead of an exception.
        var broken = store.Load();
        Assert.NotNull(broken.Problem);
        Assert.Equal(string.Empty, broken.Settings.UiLanguage);
        // The unreadable text is kept unchanged beside the settings file.
        Assert.Equal("{ \"uiLanguage\": ", File.ReadAllText(store.Path + SettingsStore.InvalidSuffix));
    }

    [Fact]
    public void StyleProfiles_UserShadowsAppAndDeleteKeepsBackup()
    {
        var app = At("app");
        // The first-line comment carries the profile's theme. Css excludes that line.
        At("app/Dark.css", "/* nafmd-profile theme=github-dark */\nbody { color: white; }");
        var store = new StyleProfileStore(At("user"), app);

        // Standard is listed first even though neither folder has a file for it.
        Assert.Equal(["Standard", "Dark"], store.List().Select(p => p.Name));
        var shipped = store.Find("Dark")!;
        Assert.Equal(("github-dark", ProfileSource.App), (shipped.Theme, shipped.Source));
        Assert.Equal("body { color: white; }", shipped.Css);

        // The name is trimmed, and the file written to the user folder shadows the app's Dark
        // profile.
        store.Save(" Dark ", "github", "p {}");
        var mine = store.Find("Dark")!;
        Assert.Equal(("github", "p {}", ProfileSource.User), (mine.Theme, mine.Css, mine.Source));

        // Deleting the user profile keeps a .bak copy, and the app profile becomes visible again.
        Assert.True(store.Delete("Dark"));
        Assert.True(File.Exists(At("user/Dark.css.bak")));
        Assert.Equal(ProfileSource.App, store.Find("Dark")!.Source);
        Assert.Throws<ArgumentException>(() => store.Save("a/b", "", ""));
    }

    [Fact]
    public void Templates_SeedFindCustomizeDelete()
    {
        var app = At("app");
        At("app/template_md_zeta.md", "z");
        At("app/template_md_common.md", "c");
        var locator = new TemplateLocator(At("user"), app);

        // The list is sorted by name, not in the order the files were written.
        Assert.Equal(["template_md_common.md", "template_md_zeta.md"], locator.ListAll().Select(t => t.Name));
        Assert.Equal(TemplateSource.App, locator.Find("template_md_common.md")!.Source);
        // Seeding copies both app templates into the user folder, so Find then returns the user
        // copy.
        Assert.Equal(2, locator.SeedUserFolder().Count);
        Assert.Equal(TemplateSource.User, locator.Find("template_md_common.md")!.Source);

        locator.Save("template_md_common.md", "mine");
        Assert.True(locator.IsCustomized("template_md_common.md"));
        // Deleting the customised user copy makes the app template visible again.
        Assert.True(locator.Delete("template_md_common.md"));
        Assert.Equal(TemplateSource.App, locator.Find("template_md_common.md")!.Source);
        // A name that is not a template name is rejected by Save, and ValidateFileName returns a
        // problem, not null, for "bad..md".
        Assert.Throws<ArgumentException>(() => locator.Save("notes.txt", "x"));
        Assert.NotNull(TemplateLocator.ValidateFileName("bad..md"));
    }

    [Fact]
    public void TextFile_RoundTripKeepsEncodingAndLineBreaks()
    {
        // The cases are UTF-8 with BOM and CRLF, UTF-8 without BOM or a final break, UTF-16 LE
        // with CR, UTF-16 BE with CRLF, UTF-32 LE with BOM and LF, a legacy single-byte file, and
        // an empty file.
        byte[][] files =
        [
            [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("ä\r\nb\r\n")],
            Encoding.UTF8.GetBytes("ä\nb"),
            [0xFF, 0xFE, .. Encoding.Unicode.GetBytes("x\ry\r")],
            [0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes("x\r\n")],
            [0xFF, 0xFE, 0, 0, .. new UTF32Encoding(false, false).GetBytes("x\ny")],
            [0x47, 0x72, 0xFC, 0xDF, 0x65, 0x0D, 0x0A, 0x80], // "Grüße€" in Windows-1252
            [],
        ];
        var path = At("t.md");
        foreach (var bytes in files)
        {
            File.WriteAllBytes(path, bytes);
            var loaded = TextFile.Load(path);
            TextFile.Save(path, loaded.Document, loaded.Encoding);
            // Matching bytes means the BOM, the encoding, the line break style and the presence of
            // a final break all survive load and save.
            Assert.Equal(bytes, File.ReadAllBytes(path));
        }

        // These bytes are not valid UTF-8, so they load through a single-byte legacy encoding, as
        // the expected "Grüe" line shows.
        File.WriteAllBytes(path, [0x47, 0x72, 0xFC, 0x65]);
        var legacy = TextFile.Load(path);
        Assert.Equal(["Grüe"], legacy.Document.Lines);
        // CanEncode reports whether the loaded encoding can hold the text: the check mark fails,
        // while the euro sign and ä pass.
        Assert.False(TextFile.CanEncode(legacy.Encoding, "✓"));
        Assert.True(TextFile.CanEncode(legacy.Encoding, "€ä"));
    }
}
