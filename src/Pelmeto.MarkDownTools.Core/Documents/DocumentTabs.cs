using System.Collections;

namespace Pelmeto.MarkDownTools.Core.Documents;

/// <summary>
///   Tab-strip arithmetic. Kept apart from the control so selection and close
///   behavior can be driven without a display.
/// </summary>
public static class DocumentTabs
{
    /// <summary>
    ///   The index a Ctrl+Tab step lands on. <c>direction</c> is the sign of the
    ///   requested step: positive moves right and wraps, negative moves left and
    ///   wraps. <c>count</c> zero answers -1.
    /// </summary>
    public static int Next(int count, int current, int direction)
    {
        if (count <= 0) return -1;
        // A negative current, meaning nothing selected, steps from the first tab.
        int start = current < 0 ? 0 : current;
        // The double modulo keeps a negative result in range: count 3, current 0, direction -1
        // gives ((−1 % 3) + 3) % 3 = 2.
        return ((start + Math.Sign(direction)) % count + count) % count;
    }

    /// <summary>
    ///   The index to select after closing a tab, with
    ///   <paramref name="countAfter"/> remaining, where the closed tab sat at
    ///   <paramref name="closed"/>: the tab that slid into its place, or the last
    ///   one when it was last. Zero remaining answers -1.
    /// </summary>
    public static int AfterClose(int countAfter, int closed)
    {
        // Closing tab 4 of 5 leaves 4, so the new last index 3 is selected.
        return countAfter <= 0 ? -1 : Math.Min(closed, countAfter - 1);
    }

    /// <summary>
    ///   Of the remembered files, the ones to restore on reopen: those that are
    ///   not blank, whose path normalizes without error, and that still exist,
    ///   first occurrence winning (case-insensitively, as a Windows path is). The
    ///   existence check is injected so tests need no disk.
    /// </summary>
    public static IReadOnlyList<string> Restorable(IEnumerable<string> files, Func<string, bool> exists)
    {
        var seen = new List<string>();
        foreach (var file in files ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(file)) continue;
            string full;
            // A path that cannot be normalized is skipped rather than ending the whole restore.
            try { full = Path.GetFullPath(file); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            // Duplicates are checked before the existence test so each path hits the disk at most
            // once after its first occurrence.
            if (seen.Contains(full, StringComparer.OrdinalIgnoreCase)) continue;
            // Missing files are not recorded, so a later copy of the same path is tested again.
            if (exists(full)) seen.Add(full);
        }
        return seen;
    }
}
