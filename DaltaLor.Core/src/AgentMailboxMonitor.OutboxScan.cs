namespace DaltaLor.Core;

public sealed partial class AgentMailboxMonitor
{
    /// <summary>
    /// One bounded sweep of the outbox. Only one sweep runs at a time; a timer tick that arrives
    /// meanwhile is dropped because the next tick repeats the sweep anyway.
    /// </summary>
    private void Scan()
    {
        lock (_sync)
        {
            if (_disposed || _scanRunning) return;
            _scanRunning = true;
        }
        try
        {
            foreach (var path in Directory.EnumerateFiles(_workspace.OutboxDirectory, "*.response.md", SearchOption.TopDirectoryOnly)
                         .OrderBy(path => path, StringComparer.Ordinal).Take(256))
            {
                lock (_sync) if (_disposed) return;
                var stem = Path.GetFileName(path)[..^".response.md".Length];
                // Responses for other requests are left alone and never reported.
                if (_requestFilter is not null && (!Guid.TryParse(stem, out var requestId) || !_requestFilter(requestId))) continue;
                AgentMailboxAcceptResult result;
                FileInfo info;
                try
                {
                    info = new FileInfo(path);
                    result = AgentMailboxStore.Accept(_workspace, path);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    continue; // still being written or locked; the next sweep retries
                }
                // A rejection or duplicate is reported once per file version, not on every sweep.
                if (!result.Accepted && !_reportedRejections.Add($"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{result.Message}")) continue;
                Notify(result);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The outbox itself is unavailable for now; reconciliation keeps running.
        }
        finally
        {
            lock (_sync) _scanRunning = false;
        }
    }
}
