/*
 * Renaming, deleting and bulk header edits are each run as a plan followed by an execute, on files
 * built in the test's temp folder. Each test first checks what the plan holds, such as incoming
 * links, the resource and backup folders, or the changed and skipped files. It then executes the
 * plan and checks the disk. The deleter takes a callback that does the actual removal, so the test
 * can record the order of removals.
 */
using Pelmeto.MarkDownTools.Core.Bulk;
using Pelmeto.MarkDownTools.Core.Operations;
using Pelmeto.MarkDownTools.Core.SavePoints;

namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>Jobs that touch several files: rename, delete, bulk header edit.</summary>
public sealed class FolderJobTests : TempFolderTest
{
    [Fact]
    public void Rename_MovesFileResourcesHistoryAndLinks()
    {
        // The body links an image in _resource_guide, the lower-case folder named after the
        // document, so the rename has to move that folder and rewrite the link.
        var guide = At("Guide.md", Document("Guide", "![a](_resource_guide/a.png)"));
        At("_resource_guide/a.png", "png");
        var other = At("Other.md", "See [the guide](Guide.md#intro).");
        // A save point taken before the rename, so the test can check that history moves with the
        // document.
        new SavePointStore(guide).Add("old");
        var renamer = new DocumentRenamer();

        var plan = renamer.Plan(guide, "Manual.md", new RenameOptions(true, true));
        // Other.md holds the only incoming link, on its first line, so the plan numbers link lines
        // from one.
        Assert.Single(plan.IncomingLinks);
        Assert.Equal(1, plan.IncomingLinks[0].Line);
        renamer.Execute(plan);

        var manual = At("Manual.md");
        Assert.False(File.Exists(guide));
        var text = File.ReadAllText(manual);
        // The heading and the JSON Title both take the new name, without the extension that was
        // passed to Plan.
        Assert.Contains("\n# Manual\n", text);
        Assert.Contains("Title: Manual,", text);
        // The resource folder is renamed to the lower-case new name, and the image reference is
        // rewritten to match.
        Assert.Contains("(_resource_manual/a.png)", text);
        Assert.True(File.Exists(At("_resource_manual/a.png")));
        Assert.False(Directory.Exists(At("_resource_guide")));
        // Only the file part of the incoming link changes; the #intro fragment stays.
        Assert.Equal("See [the guide](Manual.md#intro).", File.ReadAllText(other));
        // The old point and the one taken before the rename follow the document.
        Assert.Equal(2, new SavePointStore(manual).List().Count);
        Assert.False(Directory.Exists(new SavePointStore(guide).Folder));
    }

    [Fact]
    public void Rename_NamedResourceFolderWithCapitals_RewritesItsReferences()
    {
        // A resource folder with a capital letter is not the lower-case default, so its name is
        // passed in RenameOptions.
        var guide = At("Guide.md", Document("Guide", "![a](_resource_Guide/a.png)"));
        At("_resource_Guide/a.png", "png");
        var renamer = new DocumentRenamer();

        // The new name is given without ".md" here, yet the file still ends up as Manual.md.
        renamer.Execute(renamer.Plan(guide, "Manual", new RenameOptions(ResourceFolderName: "_resource_Guide")));

        // Even when the old folder was capitalised, the new folder and its references use the
        // lower-case name.
        Assert.Contains("(_resource_manual/a.png)", File.ReadAllText(At("Manual.md")));
        Assert.True(File.Exists(At("_resource_manual/a.png")));
    }

    [Fact]
    public void Rename_InvalidOrTakenName_Throws()
    {
        var guide = At("Guide.md", "# Guide");
        At("Taken.md", "x");
        var renamer = new DocumentRenamer();

        // Plan rejects a name already in use, a name with a path separator, and the document's
        // current name, all before anything is written.
        Assert.Throws<RenameException>(() => renamer.Plan(guide, "Taken", new RenameOptions()));
        Assert.Throws<RenameException>(() => renamer.Plan(guide, "a/b", new RenameOptions()));
        Assert.Throws<RenameException>(() => renamer.Plan(guide, "Guide", new RenameOptions()));
    }

    [Fact]
    public void Delete_RemovesDocumentResourcesAndHistory()
    {
        var doc = At("Doc.md", "# Doc");
        At("_resource_doc/a.png", "png");
        new SavePointStore(doc).Add();
        var deleter = new DocumentDeleter();

        // The plan finds both the resource folder and the save point folder, so all three items
        // can be removed.
        var plan = deleter.Plan(doc);
        Assert.NotNull(plan.ResourceFolder);
        Assert.NotNull(plan.BackupFolder);
        var removed = new List<string>();
        // The two flags and the callback decide what is removed and how. Here the callback records
        // each path and deletes it directly.
        var messages = DocumentDeleter.Execute(plan, true, true, p =>
        {
            removed.Add(p);
            if (Directory.Exists(p)) Directory.Delete(p, true); else File.Delete(p);
        });

        // One message for each removed item: the document, its resources and its history.
        Assert.Equal(3, messages.Count);
        Assert.Equal([plan.DocumentPath, plan.ResourceFolder, plan.BackupFolder], removed);
        // The folder is empty afterwards, so the backup folder also lay under Root.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Root));
        // Planning again for a document that is gone throws instead of returning an empty plan.
        Assert.Throws<FileNotFoundException>(() => deleter.Plan(doc));
    }

    [Fact]
    public void Bulk_SetHeaderField_PlansBacksUpAndWrites()
    {
        var a = At("a.md", Document("A", "x"));
        At("sub/b.md", Document("B", "x", header: "Type: ND-CD,"));
        At("c.md", "# no header");
        At("_resource_a/d.md", Document("D", "x"));

        // Of these four files only a.md is planned as changed, and two are listed as skipped. The
        // value " Ben " is trimmed before it is written.
        var plan = BulkModifier.PlanSetHeaderField(Root, "Author", " Ben ");

        Assert.Equal(a, Assert.Single(plan.Changed).Edit.FilePath);
        Assert.Equal(2, plan.Skipped.Count);
        var result = new BulkModifier().Execute(plan);
        Assert.Equal(1, result.Written);
        Assert.Contains("Author: Ben,", File.ReadAllText(a));
        // The execute step copies each file into a backup folder under its own name before
        // writing, so the old Author value survives there.
        Assert.Contains("Author: Anna,", File.ReadAllText(Path.Combine(result.BackupFolder, "a.md")));
        // A field name that contains a colon is rejected while planning.
        Assert.Throws<ArgumentException>(() => BulkModifier.PlanSetHeaderField(Root, "a:b", "x"));
    }

    [Fact]
    public void Bulk_SetHeaderField_QuotedJsonKeys_KeepsTheQuotes()
    {
        // The header uses quoted JSON keys and values, and the edit keeps that style rather than
        // writing the unquoted form.
        var a = At("a.md", Document("A", "x", header: "\"Author\": \"Anna\","));

        var result = new BulkModifier().Execute(BulkModifier.PlanSetHeaderField(Root, "Author", "Ben"));

        Assert.Equal(1, result.Written);
        Assert.Contains("\"Author\": \"Ben\",", File.ReadAllText(a));
    }

    [Fact]
    public void Bulk_FileChangedMeanwhile_IsSkipped()
    {
        var a = At("a.md", Document("A", "x"));
        var plan = BulkModifier.PlanSetHeaderField(Root, "Author", "Ben");
        // The file changes between plan and execute, so execute writes nothing and the old value
        // remains.
        File.AppendAllText(a, "more");

        var result = new BulkModifier().Execute(plan);

        Assert.Equal(0, result.Written);
        Assert.Contains("Author: Anna,", File.ReadAllText(a));
    }
}
