/*
 * Runs a station asynchronously on a detached worker, either by executing the compiled station in
 * this process or by sending a Local Compute request. It also turns the station's save and restore
 * buttons into scheduled history actions. The running handle, the queued snapshot and the latest
 * result are shared fields that are only touched under _localWorkerSync. Each solution calls
 * SolveWithLocalWorker, which reports a finished result that matches the current snapshot, waits
 * on a run that is in progress, or starts a new run. When a run ends, its continuation stores the
 * result and expires the solution, so the next pass reports that result through
 * ReportLocalWorkerResult.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DaltaLor.Core;
using DaltaLor.Runtime;
using Grasshopper.Kernel;
using Rhino;

namespace DaltaLor
{
    public partial class DaltaLorStationComponent
    {
        /// <summary>
        /// Synchronous Local Compute is accepted as a separate case in IsSupportedExecutionProfile,
        /// next to synchronous runs in the current Rhino.
        /// </summary>
        private static bool IsSynchronousLocalComputeProfile(StationExecutionProfile profile) =>
            profile.Scheduling == ExecutionScheduling.Sync && profile.Target == ExecutionTarget.LocalCompute;

        /// <summary>Asynchronous runs go to a detached worker: in this Rhino, or through Local Compute.</summary>
        private static bool IsLocalWorkerExecutionProfile(StationExecutionProfile profile) =>
            profile.Scheduling == ExecutionScheduling.Async &&
            profile.Target is ExecutionTarget.LocalWorker or ExecutionTarget.LocalCompute;

        /// <summary>
        /// A profile that fits none of the three cases is unsupported.
        /// </summary>
        private static bool IsSupportedExecutionProfile(StationExecutionProfile profile) =>
            profile.RunsInCurrentRhinoSynchronously || IsSynchronousLocalComputeProfile(profile) || IsLocalWorkerExecutionProfile(profile);

        /// <summary>
        /// While a reload is pending, that status replaces the ready label the caller passes in.
        /// </summary>
        private string ResolveSolveStatus(DaltaLorStationStatus projectStatus, string ready) =>
            projectStatus.RequiresReload ? "Reload pending" : ready;

        private void ReloadFromMenu()
        {
            // When the component is not on a document, no reload is scheduled.
            GH_Document document = OnPingDocument();
            if (document != null) ScheduleReload(document);
        }

        private StationLocalWorkerSnapshot BuildLocalWorkerSnapshot(IReadOnlyDictionary<string, object> inputs, StationExecutionProfile profile)
        {
            // A snapshot needs both the loaded station and its content hash; without them this
            // throws into the caller.
            if (_station == null || string.IsNullOrEmpty(_loadedStationContentSha256))
                throw new InvalidOperationException("No working station is loaded.");
            // A null project id becomes an empty string. The input fingerprint is what
            // SnapshotMatches later compares to decide whether a stored or running result still
            // fits.
            return new StationLocalWorkerSnapshot(_projectId ?? string.Empty, InstanceGuid.ToString("D"), _station.Definition.Name,
                _loadedStationContentSha256, ComputeInputFingerprint(inputs), profile, _station.Definition.Compute, _station.Code,
                _station.Definition.Outputs, SnapshotInputs(inputs));
        }

        /// <summary>Cancels a running worker and forgets its queued and latest results.</summary>
        private void ResetLocalWorkerState()
        {
            StationLocalWorkerExecutionHandle running;
            lock (_localWorkerSync)
            {
                // Reading and clearing the handle under the lock makes the continuation's
                // ReferenceEquals check fail, so the cancelled run's result is dropped instead of
                // stored.
                running = _localWorkerExecution;
                _localWorkerExecution = null;
                _queuedLocalWorkerSnapshot = null;
                _latestLocalWorkerResult = null;
            }
            // Cancellation is requested outside the lock.
            running?.RequestCancellation();
        }

        private void SolveWithLocalWorker(GH_Document document, IGH_DataAccess dataAccess, DaltaLorStationStatus projectStatus,
            IReadOnlyDictionary<string, object> inputs, StationExecutionProfile profile)
        {
            // Built before taking the lock, so a missing station throws before any shared state is
            // read.
            StationLocalWorkerSnapshot snapshot = BuildLocalWorkerSnapshot(inputs, profile);
            StationLocalWorkerResult latest;
            StationLocalWorkerExecutionHandle running;
            // Both fields are read under one lock so they form a consistent pair.
            lock (_localWorkerSync)
            {
                latest = _latestLocalWorkerResult;
                running = _localWorkerExecution;
            }
            // A finished result for the same station and inputs is shown; it is not run again
            // until the inputs change or the user retries.
            if (latest != null && SnapshotMatches(latest.Snapshot, snapshot))
            {
                ReportLocalWorkerResult(dataAccess, projectStatus, latest);
                return;
            }
            if (running != null)
            {
                // A run for older inputs is cancelled; its completion starts the newer snapshot.
                if (!SnapshotMatches(running.Snapshot, snapshot))
                {
                    lock (_localWorkerSync) _queuedLocalWorkerSnapshot = snapshot;
                    running.RequestCancellation();
                }
                // Progress is formatted with P0, so 0.42 is shown as a whole percentage of 42.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Asynchronous job {running.RunningJob.JobId} is running ({running.Progress:P0}).");
                SetCanvasStatus("Worker running");
                return;
            }
            // This point is reached only when there is no matching result and no run in progress.
            StartLocalWorker(document, snapshot);
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, profile.DisplayName + " run started.");
            SetCanvasStatus("Worker running");
        }

        private void StartLocalWorker(GH_Document document, StationLocalWorkerSnapshot snapshot)
        {
            // The compiled station is captured at start, so the worker keeps using it even if the
            // field is reassigned later.
            CompiledStation compiled = _compiledStation;
            StationExecutionJob job = StationExecutionJob.Create(snapshot.ProjectId, snapshot.InstanceId, snapshot.StationContentSha256,
                snapshot.InputFingerprintSha256, snapshot.Profile).Start();
            // Cancelled, timed-out and failed results all carry this empty output set.
            IReadOnlyDictionary<string, object> none = new Dictionary<string, object>();
            StationLocalWorkerExecutionHandle handle = null;
            handle = new StationLocalWorkerExecutionHandle(snapshot, job, (token, progress) => Task.Run(async () =>
            {
                using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The linked source is cancelled by the handle's token or after TimeoutSeconds,
                // whichever comes first.
                limit.CancelAfter(TimeSpan.FromSeconds(snapshot.Profile.TimeoutSeconds));
                try
                {
                    IReadOnlyDictionary<string, object> outputs;
                    IReadOnlyList<string> messages;
                    if (snapshot.Profile.Target == ExecutionTarget.LocalCompute)
                        (outputs, messages) = await ExecuteLocalComputeRequestAsync(snapshot, limit.Token, progress).ConfigureAwait(false);
                    else
                    {
                        StationContext context = new StationContext(snapshot.Inputs, limit.Token, progress, snapshot.OutputDefinitions);
                        compiled.Execute(context);
                        (outputs, messages) = (context.Outputs, context.Diagnostics);
                    }
                    // Cancellation that arrives after the work has finished still counts as a
                    // cancel or a timeout, and the outputs are discarded.
                    limit.Token.ThrowIfCancellationRequested();
                    return new StationLocalWorkerResult(snapshot, job.Succeed(ComputeOutputFingerprint(outputs)), outputs, messages);
                }
                catch (OperationCanceledException) when (limit.IsCancellationRequested)
                {
                    // The exception filter catches only cancellations from the linked source; the
                    // outer token being set separates a user cancel from a timeout. Any other
                    // OperationCanceledException falls through to the failure branch.
                    return new StationLocalWorkerResult(snapshot, token.IsCancellationRequested ? job.Cancel() : job.TimeOut(), none, Array.Empty<string>());
                }
                catch (Exception ex)
                {
                    return new StationLocalWorkerResult(snapshot, job.Fail(ex.GetType().Name + ": " + ex.Message), none, Array.Empty<string>());
                }
            }));
            lock (_localWorkerSync)
            {
                // Publishing the handle clears the queued snapshot, because the run now starting
                // supersedes it.
                _localWorkerExecution = handle;
                _queuedLocalWorkerSnapshot = null;
            }
            // The continuation runs on the default scheduler and marshals to the UI thread only
            // for logging and expiring.
            handle.Task.ContinueWith(finished =>
            {
                handle.DisposeCancellation();
                lock (_localWorkerSync)
                {
                    // A reset or a newer run replaced this handle; its result is dropped.
                    if (!ReferenceEquals(_localWorkerExecution, handle)) return;
                    _localWorkerExecution = null;
                    _latestLocalWorkerResult = finished.Result;
                }
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    // Does nothing if the document is closing or the component has left the
                    // document.
                    if (_documentIsClosing || !IsAttachedTo(document)) return;
                    StationExecutionJob done = finished.Result.Job;
                    WriteStationLog(done.State == "succeeded" ? StationLogLevel.Information : StationLogLevel.Warning,
                        "Asynchronous job " + done.JobId + " " + done.State + (done.ErrorMessage == null ? "." : ": " + done.ErrorMessage));
                    // The new solution finds the stored result matching its snapshot and reports
                    // it.
                    ExpireSolution(true);
                }));
            }, TaskScheduler.Default);
        }

        private void ReportLocalWorkerResult(IGH_DataAccess dataAccess, DaltaLorStationStatus projectStatus, StationLocalWorkerResult result)
        {
            StationExecutionJob job = result.Job;
            if (job.State != "succeeded")
            {
                string text = "Asynchronous job " + job.JobId + " " + job.State + (job.ErrorMessage == null ? "." : ": " + job.ErrorMessage);
                // A cancelled job becomes a warning; every other non-success state becomes an
                // error.
                AddRuntimeMessage(job.State == "cancelled" ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Error, text);
                _lastRuntimeError = text;
                CompletePendingExternalReloadExecution(false, text, null);
                // Underscores in the state name are shown as spaces on the canvas.
                SetCanvasStatus("Worker " + job.State.Replace('_', ' '));
                return;
            }
            // Acceptance is tied to the currently loaded station hash and to the fingerprint of
            // the inputs the job ran with.
            job.AcceptResult(_loadedStationContentSha256, result.Snapshot.InputFingerprintSha256);
            WriteOutputs(dataAccess, result.Outputs);
            // The diagnostics are compacted for the report, and each one is also shown as a
            // remark.
            _lastReportMessages = CompactExecutionEvidence.Messages(result.Diagnostics);
            foreach (string message in result.Diagnostics) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, message);
            _lastRuntimeError = null;
            CompletePendingExternalReloadExecution(true, "Station candidate activated and completed one asynchronous execution with a valid output contract and no runtime exception. A visual geometry check is still required.", result.Outputs);
            SetCanvasStatus(ResolveSolveStatus(projectStatus, "Worker ready"));
        }

        private bool CanCancelLocalWorker()
        {
            // Returns false once cancellation is already requested, so the menu does not offer to
            // cancel twice.
            lock (_localWorkerSync) return _localWorkerExecution != null && !_localWorkerExecution.CancellationRequested;
        }

        private void CancelLocalWorkerFromMenu()
        {
            StationLocalWorkerExecutionHandle running;
            lock (_localWorkerSync)
            {
                running = _localWorkerExecution;
                // Unlike a reset, this keeps the handle, so the continuation still records the
                // cancelled result and expires the solution.
                _queuedLocalWorkerSnapshot = null;
            }
            if (running == null) return;
            running.RequestCancellation();
            WriteStationLog(StationLogLevel.Information, "Cancellation requested for asynchronous job " + running.RunningJob.JobId + ".");
            SetCanvasStatus("Cancelling");
        }

        private bool CanRetryLatestLocalWorker()
        {
            lock (_localWorkerSync)
                return _localWorkerExecution == null && _latestLocalWorkerResult != null && _compiledStation != null;
        }

        /// <summary>Forgets the latest result, so the next solution starts a fresh run for the current inputs.</summary>
        private void RetryLatestLocalWorkerFromMenu()
        {
            // The built snapshot serves only as a check here; the next solution builds its own.
            if (TryBuildCurrentLocalWorkerSnapshot() == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No current inputs to retry the asynchronous run with.");
                return;
            }
            // Once the latest result is cleared, the next solve finds no match and starts a new
            // run.
            lock (_localWorkerSync) _latestLocalWorkerResult = null;
            ExpireSolution(true);
        }

        private void HandleStationHistoryInputs(GH_Document document, IGH_DataAccess dataAccess)
        {
            // A button counts as pressed only when its control value is present and true.
            bool save = TryGetStationControlBooleanValue(dataAccess, SaveStateControlId, out bool hasSave) && hasSave;
            bool restore = TryGetStationControlBooleanValue(dataAccess, RestoreStateControlId, out bool hasRestore) && hasRestore;
            // Buttons act on the rising edge only.
            bool saveRising = save && !_previousSaveStateTrigger, restoreRising = restore && !_previousRestoreStateTrigger;
            // The previous states are stored after the edges are computed. For save values of
            // true, true, false, true, the action fires on the first and fourth solutions.
            _previousSaveStateTrigger = save;
            _previousRestoreStateTrigger = restore;
            // When both buttons rise in the same solution, only save runs; restore's previous
            // state is still updated, so it does not fire on the next pass.
            if (saveRising)
                ScheduleStationHistoryAction(document, StationHistoryAction.Save, TryGetStationControlTextValue(dataAccess, StateNameControlId).Trim());
            else if (restoreRising)
                ScheduleStationHistoryAction(document, StationHistoryAction.Restore, TryGetStationControlTextValue(dataAccess, StateReferenceControlId).Trim());
        }

        private void RefreshStationHistorySelectionIfNeeded(GH_Document document)
        {
            // Runs only when a layout exists, and passes the states stored for that layout.
            if (_layout != null) ScheduleStationHistoryListRefresh(document, StationHistoryStore.List(_layout));
        }

        /// <summary>Save and restore run after the current solution, one at a time.</summary>
        private void ScheduleStationHistoryAction(GH_Document document, StationHistoryAction action, string value)
        {
            // While an action is pending, further requests are ignored rather than queued.
            if (_stationHistoryActionScheduled) return;
            _stationHistoryActionScheduled = true;
            // The callback runs before the next scheduled solution, outside the current one.
            document.ScheduleSolution(1, scheduledDocument =>
            {
                // The flag is cleared before the action runs, so an exception cannot leave it set.
                _stationHistoryActionScheduled = false;
                // Skips the action if the component is no longer on that document.
                if (!IsAttachedTo(scheduledDocument)) return;
                try
                {
                    if (action == StationHistoryAction.Save) ExecuteSaveStationState(value);
                    else ExecuteRestoreStationState(scheduledDocument, value);
                }
                catch (Exception ex)
                {
                    WriteStationLog(StationLogLevel.Error, "Station state " + action.ToString().ToLowerInvariant() + " failed: " + ex.Message);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Station state " + action.ToString().ToLowerInvariant() + " failed: " + ex.Message);
                }
                // Marks the component expired without starting a solution; the scheduled solution
                // recomputes it.
                ExpireSolution(false);
            });
        }
    }
}
