/*
 * Holds one local station run: the snapshot it was started from, the job record, and the task that
 * the caller's factory returns. The constructor calls the factory with the handle's own
 * cancellation token and a progress callback. That callback keeps the highest value seen, under a
 * lock, and drops lower values before forwarding to the optional listener. Cancellation only goes
 * one way, through RequestCancellation, and DisposeCancellation releases the token source.
 */
using DaltaLor.Core;
using System.Threading.Tasks;

namespace DaltaLor.Runtime;

internal sealed record StationLocalWorkerSnapshot(
    string ProjectId,
    string InstanceId,
    string StationName,
    string StationContentSha256,
    string InputFingerprintSha256,
    StationExecutionProfile Profile,
    StationComputeSettings Compute,
    string Code,
    IReadOnlyList<StationParameterDefinition> OutputDefinitions,
    IReadOnlyDictionary<string, object?> Inputs);

internal sealed record StationLocalWorkerResult(
    StationLocalWorkerSnapshot Snapshot,
    StationExecutionJob Job,
    IReadOnlyDictionary<string, object?> Outputs,
    IReadOnlyList<string> Diagnostics);

/// <summary>
/// Owns the full lifetime of one detached local-compute worker.
/// </summary>
internal sealed class StationLocalWorkerExecutionHandle
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly object _progressSync = new();
    private double _progress;

    public StationLocalWorkerExecutionHandle(
        StationLocalWorkerSnapshot snapshot,
        StationExecutionJob runningJob,
        Func<CancellationToken, Action<double>, Task<StationLocalWorkerResult>> taskFactory,
        Action<double>? progressChanged = null)
    {
        Snapshot = snapshot;
        RunningJob = runningJob;
        Task = taskFactory(_cancellation.Token, progress =>
        {
            lock (_progressSync)
            {
                // A lower value returns early and is never forwarded, so listeners never see
                // progress go backwards. Equal values are forwarded again, and the listener runs
                // outside the lock.
                if (progress < _progress)
                {
                    return;
                }

                _progress = progress;
            }

            progressChanged?.Invoke(progress);
        });
    }

    public StationLocalWorkerSnapshot Snapshot { get; }

    public StationExecutionJob RunningJob { get; }

    public Task<StationLocalWorkerResult> Task { get; }

    public bool CancellationRequested => _cancellation.IsCancellationRequested;

    public double Progress
    {
        get
        {
            lock (_progressSync)
            {
                return _progress;
            }
        }
    }

    public void RequestCancellation()
    {
        if (!_cancellation.IsCancellationRequested)
        {
            _cancellation.Cancel();
        }
    }

    public void DisposeCancellation()
    {
        _cancellation.Dispose();
    }
}
