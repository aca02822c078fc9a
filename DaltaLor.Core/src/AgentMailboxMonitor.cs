/*
 * Turns filesystem events from the outbox directory into debounced calls to Scan, with a periodic
 * timer that also calls Scan so nothing depends on the watcher alone. Watcher events and watcher
 * errors both go through Signal, which restarts a 75 ms one-shot timer. Results reach the caller
 * through Notify. Dispose stops new signals before it tears down the watcher and both timers.
 */
namespace DaltaLor.Core;

/// <summary>
/// Watches one dedicated mailbox outbox directory for complete response packages.
/// Filesystem events are only hints; a bounded scavenger scan always reconciles missed events.
/// </summary>
public sealed partial class AgentMailboxMonitor : IDisposable
{
    private readonly AgentMailboxWorkspace _workspace;
    private readonly Action<AgentMailboxAcceptResult> _callback;
    private readonly Func<Guid, bool>? _requestFilter;
    private readonly object _sync = new();
    private readonly FileSystemWatcher _watcher;
    private readonly Timer _reconciliationTimer;
    private readonly Timer _debounceTimer;
    private readonly HashSet<string> _reportedRejections = new(StringComparer.Ordinal);
    private bool _disposed;
    private bool _scanRunning;

    public AgentMailboxMonitor(
        AgentMailboxWorkspace workspace,
        Action<AgentMailboxAcceptResult> callback,
        TimeSpan? reconciliationInterval = null,
        Func<Guid, bool>? requestFilter = null)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        _requestFilter = requestFilter;
        var interval = reconciliationInterval ?? TimeSpan.FromSeconds(1);
        // The default is 1 second; anything outside 250 ms to 10 s is rejected before any watcher
        // or timer is created.
        if (interval < TimeSpan.FromMilliseconds(250) || interval > TimeSpan.FromSeconds(10))
            throw new ArgumentOutOfRangeException(nameof(reconciliationInterval), "Reconciliation interval must be between 250 ms and 10 seconds.");
        _watcher = new FileSystemWatcher(workspace.OutboxDirectory, "*.response.md")
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = false
        };
        _watcher.Created += OnFileEvent;
        _watcher.Renamed += OnFileEvent;
        _watcher.Changed += OnFileEvent;
        _watcher.Error += OnWatcherError;
        // Created dormant: only Signal arms it.
        _debounceTimer = new Timer(_ => Scan(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _reconciliationTimer = new Timer(_ => Scan(), null, interval, interval);
        // Events are enabled only after both timers exist, because every event handler calls
        // Signal, which uses _debounceTimer.
        _watcher.EnableRaisingEvents = true;
        // Schedules an initial scan about 75 ms after construction, so files already in the outbox
        // are picked up.
        Signal();
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e) => Signal();
    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        Notify(new AgentMailboxAcceptResult(false, false, "Mailbox watcher reported an error; reconciliation remains active: " + e.GetException().Message, null, null, _workspace.OutboxDirectory));
        Signal();
    }

    private void Signal()
    {
        lock (_sync)
        {
            if (_disposed) return;
            // Each call pushes the single-shot deadline back to 75 ms, so a burst of events (for
            // example 10 events 20 ms apart) produces one Scan 75 ms after the last event.
            _debounceTimer.Change(TimeSpan.FromMilliseconds(75), Timeout.InfiniteTimeSpan);
        }
    }

    private void Notify(AgentMailboxAcceptResult result)
    {
        try { _callback(result); }
        catch { /* observer exceptions must not terminate the monitor */ }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            // Set under the same lock as Signal, so no later signal calls Change on a timer being
            // disposed.
            _disposed = true;
            _watcher.EnableRaisingEvents = false;
        }
        _watcher.Dispose();
        _debounceTimer.Dispose();
        _reconciliationTimer.Dispose();
    }
}
