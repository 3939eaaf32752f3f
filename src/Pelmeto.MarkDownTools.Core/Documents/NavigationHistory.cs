namespace Pelmeto.MarkDownTools.Core.Documents;

/// <summary>A place to return to: a document and a line within it.</summary>
public sealed record NavigationLocation(string File, int Line)
{
    /// <summary>True when both the document and the line are the same place.</summary>
    public bool SameAs(NavigationLocation? other)
        => other is not null
        && other.Line == Line
        && string.Equals(other.File, File, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Back and forward history across documents, browser style. Recording a new location clears the
/// forward entries, and both stacks are bounded so a long session cannot grow without limit.
///
/// Back and Forward take the caller's current location so that where it was standing is offered
/// rather than left behind. Both return null when there is nothing to apply.
/// </summary>
public sealed class NavigationHistory
{
    private readonly List<NavigationLocation> _back = new();
    private readonly List<NavigationLocation> _forward = new();
    private readonly int _capacity;

    public NavigationHistory(int capacity = 100) => _capacity = capacity;

    /// <summary>True when there is anywhere to go back to.</summary>
    public bool CanGoBack => _back.Count > 0;

    /// <summary>True when there is anywhere forward to go to.</summary>
    public bool CanGoForward => _forward.Count > 0;

    /// <summary>The back stack, oldest first.</summary>
    public IReadOnlyList<NavigationLocation> BackEntries => _back;

    /// <summary>The forward stack, oldest first.</summary>
    public IReadOnlyList<NavigationLocation> ForwardEntries => _forward;

    /// <summary>
    /// Record a location before navigating away from it. Clears the forward entries, since jumping
    /// to a new place forfeits the alternative future the user was viewing.
    /// </summary>
    public void Record(NavigationLocation from)
    {
        // Recording clears forward even when the push below is skipped as a duplicate.
        _forward.Clear();
        Push(_back, from);
    }

    /// <summary>Step back one location. The current one is offered to the forward stack.</summary>
    public NavigationLocation? Back(NavigationLocation? current) => Step(_back, _forward, current);

    /// <summary>Step forward one location. The current one is offered to the back stack.</summary>
    public NavigationLocation? Forward(NavigationLocation? current) => Step(_forward, _back, current);

    /// <summary>Repoint entries when a document is renamed or moved.</summary>
    public void Rename(string oldPath, string newPath)
    {
        Replace(_back, oldPath, newPath);
        Replace(_forward, oldPath, newPath);
    }

    /// <summary>Forget a document that has been closed.</summary>
    public void Remove(string path)
    {
        _back.RemoveAll(l => Is(l, path));
        _forward.RemoveAll(l => Is(l, path));
    }

    /// <summary>Empty both stacks.</summary>
    public void Clear()
    {
        _back.Clear();
        _forward.Clear();
    }

    /// <summary>
    /// Drop entries that refer to the same place as <paramref name="current"/>, which arise when a
    /// link jumps within the open document, then take the top of <paramref name="from"/> if any
    /// remains and offer the current location to <paramref name="to"/>.
    /// </summary>
    private NavigationLocation? Step(List<NavigationLocation> from, List<NavigationLocation> to, NavigationLocation? current)
    {
        while (from.Count > 0)
        {
            // Taking from the end makes each list a stack, with its newest entry last.
            NavigationLocation top = from[^1];
            from.RemoveAt(from.Count - 1);

            // An entry equal to the current place would make the step do nothing visible, so such
            // entries are discarded and the loop keeps looking.
            if (!top.SameAs(current))
            {
                // A null current is still allowed, and then nothing is offered to the other stack.
                if (current is not null)
                    Push(to, current);
                return top;
            }
        }
        // Reached when the stack was empty or held only entries equal to current; those entries
        // are gone by now.
        return null;
    }

    private void Push(List<NavigationLocation> list, NavigationLocation location)
    {
        // Only the top entry is compared, so recording the same place twice in a row stores it
        // once, while an equal entry further down is kept.
        if (list.Count > 0 && list[^1].SameAs(location))
            return;

        list.Add(location);
        // Removing at index 0 drops the oldest entry; with capacity 100, the 101st push evicts the
        // first one.
        if (list.Count > _capacity)
            list.RemoveAt(0);
    }

    private static void Replace(List<NavigationLocation> list, string oldPath, string newPath)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (Is(list[i], oldPath))
                list[i] = list[i] with { File = newPath };
        }
    }

    private static bool Is(NavigationLocation l, string path)
        => string.Equals(l.File, path, StringComparison.OrdinalIgnoreCase);
}
