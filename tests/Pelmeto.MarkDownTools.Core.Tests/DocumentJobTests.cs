using Pelmeto.MarkDownTools.Core.Headers;
using Pelmeto.MarkDownTools.Core.Operations;
using Pelmeto.MarkDownTools.Core.SavePoints;

namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>The single-document jobs of the CLI and the main window: headings, TOC, figures, save points.</summary>
public sealed class DocumentJobTests : TempFolderTest
{
    /// <summary>
    /// "3.7." is an existing number that numbering replaces; under "# Intro" it becomes "1.1.".
    /// </summary>
    private const string Body = "# Intro\n\ntext\n\n## 3.7. Part\n\n# Main";

    [Fact]
    public void NumberHeadings_WithToc_ThenRemoveNumbers()
    {
        var file = At("doc.md", Document("Doc", Body));

        var numbered = DocumentOperations.NumberHeadings(file, NumberingStart.Default, updateToc: true, dryRun: false);

        Assert.True(numbered.Written);
        Assert.NotNull(numbered.SavePoint);
        var text = File.ReadAllText(file);
        Assert.Contains("\n# 1. Intro\n", text);
        Assert.Contains("\n## 1.1. Part\n", text);
        Assert.Contains("\n# 2. Main\n", text);
        // The title above ABSTRACT is not numbered, and the TOC lists the numbered headings.
        Assert.Contains("\n# Doc\n", text);
        Assert.Contains("\n  - [1.1. Part](#", text);
        Assert.Equal(3, numbered.LineChanges.Count);

        var removed = DocumentOperations.RemoveHeadingNumbers(file, NumberingStart.Default, updateToc: true, dryRun: false);

        Assert.True(removed.Written);
        text = File.ReadAllText(file);
        Assert.Contains("\n# Intro\n", text);
        Assert.Contains("\n## Part\n", text);
        // Removing the numbers updates the TOC entries too.
        Assert.Contains("- [Intro](#", text);
    }

    [Fact]
    public void UpdateToc_AddsMissingSectionsAndListsHeadings()
    {
        // The file has neither a TOC nor an APPENDIX section, so UpdateToc adds both.
        var file = At("plain.md", "# One\n\n## Two\n");

        var result = DocumentOperations.UpdateToc(file, NumberingStart.Default, dryRun: false);

        Assert.True(result.Written);
        var text = File.ReadAllText(file);
        Assert.Contains("<!-- SECTION TOC -->", text);
        Assert.Contains("<!-- SECTION APPENDIX -->", text);
        // Anchors are the lowercased heading text, and the level 2 heading is indented under its
        // parent.
        Assert.Contains("- [One](#one)\n  - [Two](#two)", text);
        // The file's own line breaks are kept.
        Assert.DoesNotContain("\r", text);
    }

    [Fact]
    public void NumberFigures_NumbersIdsCaptionsAndFigureToc()
    {
        // The first figure has no id and a stale "Fig.9"; the second has id "old" and no number.
        // Both are renumbered in document order, and their ids are overwritten.
        var figures = "<figure>\n<img src=\"a.png\">\n<figcaption>Fig.9 - First</figcaption>\n</figure>\n\n"
            + "<figure id=\"old\"><img src=\"b.png\"><figcaption>Second</figcaption></figure>";
        var file = At("fig.md", Document("Fig", figures));

        var result = DocumentOperations.NumberFigures(file, updateFigureToc: true, dryRun: false);

        Assert.True(result.Written);
        var text = File.ReadAllText(file);
        Assert.Contains("<figure id=\"Fig1\">", text);
        Assert.Contains("<figcaption>Fig.1 - First</figcaption>", text);
        Assert.Contains("<figure id=\"Fig2\"><img src=\"b.png\"><figcaption>Fig.2 - Second</figcaption>", text);
        // Figure TOC entries link to the new ids.
        Assert.Contains("- <a href=\"#Fig2\">Fig.2 - Second</a>", text);
    }

    [Fact]
    public void DryRun_WritesNothing()
    {
        var file = At("doc.md", Document("Doc", Body));
        var before = File.ReadAllBytes(file);

        var result = DocumentOperations.NumberHeadings(file, NumberingStart.Default, updateToc: true, dryRun: true);

        Assert.False(result.Written);
        Assert.NotEmpty(result.LineChanges);
        Assert.Equal(before, File.ReadAllBytes(file));
        // A dry run does not even create the save point folder.
        Assert.False(Directory.Exists(new SavePointStore(file).Folder));
    }

    [Fact]
    public void NumberingStart_LineOrSectionNotFound_Throws()
    {
        var file = At("doc.md", Document("Doc", Body));

        Assert.Throws<NumberingStartNotFoundException>(() =>
            DocumentOperations.NumberHeadings(file, new NumberingStart { Line = 999 }, false, true));
        Assert.Throws<NumberingStartNotFoundException>(() =>
            DocumentOperations.UpdateToc(file, new NumberingStart { SectionName = "NOPE" }, true));
        // A 1-based start line numbers only the headings from that line on.
        var lines = File.ReadAllLines(file);
        // IndexOf is 0-based, and the start line is 1-based, hence + 1.
        var main = Array.IndexOf(lines, "# Main") + 1;
        var plan = DocumentOperations.PlanNumberHeadings(file, new NumberingStart { Line = main }, false);
        Assert.Contains("\n# 1. Main", plan.After);
        // "# Intro" comes before the start line, so it stays unnumbered, and "# Main" becomes 1.
        Assert.Contains("\n# Intro\n", plan.After);
    }

    [Fact]
    public void Commit_FileChangedMeanwhile_ThrowsAndLeavesNoSavePoint()
    {
        var file = At("doc.md", Document("Doc", Body));
        var plan = DocumentOperations.PlanNumberHeadings(file, NumberingStart.Default, false);
        // The plan holds the content it was made from; this append makes Commit refuse it.
        File.AppendAllText(file, "\nedited elsewhere\n");

        Assert.Throws<DocumentChangedException>(() => DocumentOperations.Commit(plan));
        // A refused commit creates no save point and keeps the outside edit.
        Assert.Empty(new SavePointStore(file).List());
        Assert.EndsWith("edited elsewhere\n", File.ReadAllText(file));
    }

    [Fact]
    public void SavePoints_AddStepSwitchRestoreReset()
    {
        var file = At("sp.md", "v1");
        var store = new SavePointStore(file);
        var first = store.Add("one");
        File.WriteAllText(file, "v2");
        var second = store.Add("two");
        // Save point indexes start at 1.
        Assert.Equal([1, 2], store.List().Select(s => s.Index));
        Assert.Equal("one", store.Find(1)!.Comment);

        // Previous writes point 1's content back into the file; at the first point it returns
        // null.
        Assert.Equal(first.FileName, store.Previous()!.FileName);
        Assert.Equal("v1", File.ReadAllText(file));
        Assert.Null(store.Previous());
        Assert.Equal(second.FileName, store.Next()!.FileName);
        Assert.Equal("v2", File.ReadAllText(file));

        // Switching away from unsaved work keeps that work as an automatic point.
        File.WriteAllText(file, "v3");
        store.SwitchTo(first);
        Assert.Equal("v1", File.ReadAllText(file));
        // The automatic point is the third one, index 3.
        var auto = store.List()[2];
        Assert.Equal("v3", File.ReadAllText(auto.FilePath));

        var restored = store.Restore(auto);
        Assert.Equal("v3", File.ReadAllText(file));
        // Restoring adds a new point, index 4, and makes it current.
        Assert.Equal(4, restored.Index);
        Assert.Equal(restored.FileName, store.Current);

        var removed = store.ResetTo(first);
        // Resetting to the first point removes points 2, 3 and 4.
        Assert.Equal(3, removed.Count);
        Assert.Equal("v1", File.ReadAllText(file));
        Assert.Single(store.List());
        Assert.Equal(first.FileName, store.Current);
    }

    [Fact]
    public void SavePoints_PreviousAfterEditingAnOlderPoint_ReturnsToIt_AndNonMarkdownDocumentsAreListed()
    {
        var file = At("sp.md", "v1");
        var store = new SavePointStore(file);
        var first = store.Add();
        File.WriteAllText(file, "v2");
        store.Add();
        store.SwitchTo(first);
        File.WriteAllText(file, "v1 edited");

        Assert.Equal(first.FileName, store.Previous()!.FileName);
        Assert.Equal("v1", File.ReadAllText(file));
        // A fresh store for a non-Markdown file also starts at index 1.
        Assert.Equal(1, new SavePointStore(At("notes.txt", "x")).Add().Index);
    }
}
