namespace Pelmeto.MarkDownTools.Core.Text;

/// <summary>One line of a diff. Line numbers are 1-based; an added line has no old number, a removed one no new number.</summary>
public sealed record DiffLine(DiffKind Kind, int? OldLine, int? NewLine, string Text);

/// <summary>A run of changed lines with the unchanged lines around them.</summary>
public sealed record DiffHunk(IReadOnlyList<DiffLine> Lines);

/// <summary>A line diff (Myers) for the change previews and the save-point compare.</summary>
public static class LineDiff
{
    /// <summary>The most removed plus added lines searched for; the trace kept for the walk back grows with its square.</summary>
    private const int MaxEdits = 2000;

    /// <summary>
    /// Every line of both texts, split like <see cref="TextDocument.Parse"/>: unchanged lines, and
    /// in each changed run the removed lines before the added ones.
    /// </summary>
    public static IReadOnlyList<DiffLine> Compute(string oldText, string newText)
    {
        IReadOnlyList<string> a = TextDocument.Parse(oldText).Lines;
        IReadOnlyList<string> b = TextDocument.Parse(newText).Lines;

        // The common start and end are taken off first, so the search only covers the middle.
        int start = 0;
        while (start < a.Count && start < b.Count && a[start] == b[start])
            start++;
        int end = 0;
        while (end < a.Count - start && end < b.Count - start && a[a.Count - 1 - end] == b[b.Count - 1 - end])
            end++;

        var lines = new List<DiffLine>(a.Count + b.Count);
        for (int i = 0; i < start; i++)
            lines.Add(new DiffLine(DiffKind.Equal, i + 1, i + 1, a[i]));
        Middle(a, b, start, a.Count - end, b.Count - end, lines);
        for (int i = end; i > 0; i--)
            lines.Add(new DiffLine(DiffKind.Equal, a.Count - i + 1, b.Count - i + 1, a[a.Count - i]));
        return lines;
    }

    /// <summary>
    /// The changes with <paramref name="context"/> unchanged lines on each side; hunks whose
    /// context would touch or overlap are joined. Empty when nothing changed.
    /// </summary>
    public static IReadOnlyList<DiffHunk> Hunks(IReadOnlyList<DiffLine> lines, int context)
    {
        var hunks = new List<DiffHunk>();
        int from = -1, until = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Kind == DiffKind.Equal)
                continue;
            int first = Math.Max(0, i - context);
            if (from >= 0 && first > until + 1)
            {
                hunks.Add(Slice(lines, from, until));
                from = -1;
            }
            if (from < 0)
                from = first;
            until = Math.Min(lines.Count - 1, i + context);
        }
        if (from >= 0)
            hunks.Add(Slice(lines, from, until));
        return hunks;
    }

    private static DiffHunk Slice(IReadOnlyList<DiffLine> lines, int from, int until) =>
        new(lines.Skip(from).Take(until - from + 1).ToList());

    /// <summary>Myers' shortest edit script for a[start..aEnd) against b[start..bEnd), appended to <paramref name="lines"/>.</summary>
    private static void Middle(IReadOnlyList<string> a, IReadOnlyList<string> b, int start, int aEnd, int bEnd, List<DiffLine> lines)
    {
        int n = aEnd - start, m = bEnd - start, max = n + m;
        var v = new int[2 * max + 2];
        // trace[d] keeps v[-d..d] as it stood before round d, for the walk back.
        var trace = new List<int[]>();
        for (int d = 0; d <= max; d++)
        {
            if (d > MaxEdits)
            {
                // Beyond this the trace grows too large: the rest is shown as replaced whole.
                lines.AddRange(Enumerable.Range(start, n).Select(i => new DiffLine(DiffKind.Removed, i + 1, null, a[i])));
                lines.AddRange(Enumerable.Range(start, m).Select(i => new DiffLine(DiffKind.Added, null, i + 1, b[i])));
                return;
            }
            trace.Add(v.AsSpan(max - d, 2 * d + 1).ToArray());
            bool done = false;
            for (int k = -d; k <= d && !done; k += 2)
            {
                int x = k == -d || (k != d && v[max + k - 1] < v[max + k + 1]) ? v[max + k + 1] : v[max + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && a[start + x] == b[start + y])
                {
                    x++;
                    y++;
                }
                v[max + k] = x;
                done = x >= n && y >= m;
            }
            if (done)
                break;
        }

        // Walk back from the end, collecting the steps in reverse.
        var steps = new List<DiffLine>();
        int cx = n, cy = m;
        for (int d = trace.Count - 1; d > 0; d--)
        {
            int[] before = trace[d];
            int k = cx - cy;
            int prevK = k == -d || (k != d && before[k - 1 + d] < before[k + 1 + d]) ? k + 1 : k - 1;
            int prevX = before[prevK + d], prevY = prevX - prevK;
            while (cx > prevX && cy > prevY)
            {
                cx--;
                cy--;
                steps.Add(new DiffLine(DiffKind.Equal, start + cx + 1, start + cy + 1, a[start + cx]));
            }
            if (cx == prevX)
                steps.Add(new DiffLine(DiffKind.Added, null, start + prevY + 1, b[start + prevY]));
            else
                steps.Add(new DiffLine(DiffKind.Removed, start + prevX + 1, null, a[start + prevX]));
            cx = prevX;
            cy = prevY;
        }
        while (cx > 0 && cy > 0)
        {
            cx--;
            cy--;
            steps.Add(new DiffLine(DiffKind.Equal, start + cx + 1, start + cy + 1, a[start + cx]));
        }
        steps.Reverse();

        // Within each changed run the removed lines come first, then the added ones.
        for (int i = 0; i < steps.Count;)
        {
            if (steps[i].Kind == DiffKind.Equal)
            {
                lines.Add(steps[i++]);
                continue;
            }
            int j = i;
            while (j < steps.Count && steps[j].Kind != DiffKind.Equal)
                j++;
            lines.AddRange(steps.Skip(i).Take(j - i).Where(s => s.Kind == DiffKind.Removed));
            lines.AddRange(steps.Skip(i).Take(j - i).Where(s => s.Kind == DiffKind.Added));
            i = j;
        }
    }
}
