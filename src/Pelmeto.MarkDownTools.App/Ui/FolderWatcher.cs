using System.IO;
using System.Windows.Threading;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// Watches the Markdown files directly inside a folder (the folder list is top-level only). A burst of changes is
/// gathered and reported once, on the thread that created the watcher, so the handler may edit the bound lists.
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    /// <summary>Quiet time after the last change before it is reported.</summary>
    private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(400);

    /// <summary>How long after the program's own write its file events still arrive.</summary>
    private static readonly TimeSpan OwnWriteTime = TimeSpan.FromSeconds(1);

    private readonly FileSystemWatcher _watcher;
    private readonly DispatcherTimer _timer;
    private readonly object _lock = new();
    private readonly HashSet<string> _changed = new(StringComparer.OrdinalIgnoreCase);
    private bool _listChanged;
    private DateTime _ignoreUntil;

    /// <summary>The changed files (full paths) and whether files were added, removed or renamed.</summary>
    public event Action<IReadOnlyCollection<string>, bool>? Changed;

    public FolderWatcher(string folder)
    {
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = Delay };
        _timer.Tick += (_, _) => Flush();
        _watcher = new FileSystemWatcher(folder, "*.md")
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        _watcher.Changed += (_, e) => Add(e.FullPath, false);
        _watcher.Created += (_, e) => Add(e.FullPath, true);
        _watcher.Deleted += (_, e) => Add(e.FullPath, true);
        _watcher.Renamed += (_, e) => { Add(e.OldFullPath, true); Add(e.FullPath, true); };
        // An overflow lost events: the whole list is read again.
        _watcher.Error += (_, _) => Add(null, true);
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>The program has just written in the folder: what is pending, and what still arrives from that write,
    /// is dropped, since the program refreshes itself.</summary>
    public void Accept()
    {
        lock (_lock)
        {
            _changed.Clear();
            _listChanged = false;
            _ignoreUntil = DateTime.UtcNow + OwnWriteTime;
        }
    }

    private void Add(string? path, bool listChanged)
    {
        lock (_lock)
        {
            if (DateTime.UtcNow < _ignoreUntil) return;
            if (path != null) _changed.Add(path);
            _listChanged |= listChanged;
        }
        // The timer restarts on its own thread, so the report waits for the burst to end.
        _timer.Dispatcher.BeginInvoke(() => { _timer.Stop(); _timer.Start(); });
    }

    private void Flush()
    {
        _timer.Stop();
        List<string> changed;
        bool listChanged;
        lock (_lock)
        {
            changed = [.. _changed];
            listChanged = _listChanged;
            _changed.Clear();
            _listChanged = false;
        }
        if (changed.Count > 0 || listChanged) Changed?.Invoke(changed, listChanged);
    }

    public void Dispose()
    {
        _watcher.Dispose();
        _timer.Stop();
        Changed = null;
    }
}
