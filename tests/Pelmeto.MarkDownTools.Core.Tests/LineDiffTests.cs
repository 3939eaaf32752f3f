/*
 * LineDiff.Compute turns two texts into Equal, Removed and Added lines, each numbered from one in
 * the old text, the new text, or both. Hunks then groups the changed lines with the given number
 * of context lines, and merges groups whose context touches.
 */
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>The change preview's diff and hunks.</summary>
public sealed class LineDiffTests
{
    /// <summary>
    /// The lines are joined with CRLF, so the diff has to split on CRLF without keeping the CR.
    /// </summary>
    private static string Text(params string[] lines) => string.Join("\r\n", lines);

    [Fact]
    public void Compute_NumbersLinesFromOne_AndPutsRemovedBeforeAdded()
    {
        // Old text a b c d, new text a x y c new d. The b is replaced by x and y, with the removal
        // listed first, and "new" is inserted before d.
        var diff = LineDiff.Compute(Text("a", "b", "c", "d"), Text("a", "x", "y", "c", "new", "d"));

        Assert.Equal(
            new DiffLine[]
            {
                new(DiffKind.Equal, 1, 1, "a"),
                new(DiffKind.Removed, 2, null, "b"),
                new(DiffKind.Added, null, 2, "x"),
                new(DiffKind.Added, null, 3, "y"),
                new(DiffKind.Equal, 3, 4, "c"),
                new(DiffKind.Added, null, 5, "new"),
                new(DiffKind.Equal, 4, 6, "d"),
            },
            diff);
    }

    [Fact]
    public void Hunks_KeepContext_MergeWhenTouching_EmptyWhenEqual()
    {
        string[] old = Enumerable.Range(1, 12).Select(i => "line " + i).ToArray();
        string[] changed = old.ToArray();
        changed[1] = "two";
        changed[8] = "nine";
        var diff = LineDiff.Compute(Text(old), Text(changed));

        var apart = LineDiff.Hunks(diff, 2);
        var joined = LineDiff.Hunks(diff, 3);

        Assert.Equal(2, apart.Count);
        Assert.Equal(new int?[] { 1, 2, null, 3, 4 }, apart[0].Lines.Select(l => l.OldLine));
        Assert.Equal(new int?[] { 7, 8, 9, null, 10, 11 }, apart[1].Lines.Select(l => l.OldLine));
        Assert.Single(joined);
        Assert.Equal(14, joined[0].Lines.Count);
        Assert.Empty(LineDiff.Hunks(LineDiff.Compute(Text(old), Text(old)), 3));
    }
}
