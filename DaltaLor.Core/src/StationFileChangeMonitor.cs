namespace DaltaLor.Core;

/// <summary>
/// Fingerprint is the file's SHA-256 when it was read: the new stable content for Changed, the
/// latest unsettled content for Pending, otherwise the last known one.
/// </summary>
public sealed record StationFileChangeNotice(
    string StationFilePath,
    StationFileChangeState State,
    string Fingerprint,
    string Message);

/// <summary>
/// Polls one station.md and reports a content change once the file has held the same SHA-256 for
/// two polls in a row. Polling, unlike a file-system watcher, also sees atomic replace-by-rename
/// and works the same on every platform. Notices arrive on a thread-pool thread.
/// </summary>
public sealed class StationFileChangeMonitor : IDisposable
{
    private const int PollMilliseconds = 500;
    private const int MaxReadFailures = 4;
    private const int MaxUnsettledPolls = 20;

    private readonly object _sync = new();
    private readonly string _path;
    private readonly Action<StationFileChangeNotice> _onChange;
    private readonly Timer _timer;
    private string _known;
    private string? _candidate;
    private int _unsettled;
    private int _readFailures;
    private bool _reported;
    private bool _disposed;

    public StationFileChangeMonitor(string stationFilePath, string knownFingerprint, Action<StationFileChangeNotice> onChange)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stationFilePath);
        _path = Path.GetFullPath(stationFilePath);
        _known = knownFingerprint ?? string.Empty;
        _onChange = onChange ?? throw new ArgumentNullException(nameof(onChange));
        _timer = new Timer(_ => Poll(), null, PollMilliseconds, Timeout.Infinite);
    }

    public string StationFilePath => _path;

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _timer.Dispose();
        }
    }

    private void Poll()
    {
        StationFileChangeNotice? notice;
        lock (_sync)
        {
            if (_disposed) return;
            notice = Inspect();
        }
        // Raised outside the lock, so a handler may dispose this monitor.
        if (notice is not null)
        {
            try { _onChange(notice); }
            catch (Exception) { /* a failing handler must not end the timer thread */ }
        }
        lock (_sync)
        {
            if (!_disposed) _timer.Change(PollMilliseconds, Timeout.Infinite);
        }
    }

    private StationFileChangeNotice? Inspect()
    {
        if (!File.Exists(_path))
        {
            _candidate = null;
            return Once(StationFileChangeState.Unavailable, _known, "station.md is missing; the last working Station remains active.");
        }

        string current;
        try
        {
            current = StationFileFingerprint.ComputeSha256(_path);
            _readFailures = 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return ++_readFailures < MaxReadFailures ? null
                : Once(StationFileChangeState.Unstable, _known, "station.md could not be read consistently: " + exception.Message);
        }

        if (current.Equals(_known, StringComparison.OrdinalIgnoreCase))
        {
            _candidate = null;
            _unsettled = 0;
            _reported = false;
            return null;
        }

        if (!current.Equals(_candidate, StringComparison.OrdinalIgnoreCase))
        {
            _candidate = current;
            return ++_unsettled < MaxUnsettledPolls ? null
                : Once(StationFileChangeState.Pending, current, "station.md kept changing for 10 seconds; waiting for it to settle.");
        }

        _known = current;
        _candidate = null;
        _unsettled = 0;
        _reported = false;
        return new StationFileChangeNotice(_path, StationFileChangeState.Changed, current, "station.md changed.");
    }

    /// <summary>
    /// A missing, unreadable or unsettled file is reported once until the file is back to a
    /// known or settled state.
    /// </summary>
    private StationFileChangeNotice? Once(StationFileChangeState state, string fingerprint, string message)
    {
        if (_reported) return null;
        _reported = true;
        return new StationFileChangeNotice(_path, state, fingerprint, message);
    }
}
