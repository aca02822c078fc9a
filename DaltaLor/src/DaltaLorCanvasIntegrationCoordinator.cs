/*
 * Binds the coordinator to one Grasshopper document and one project layout. Canvas events,
 * file-system events, a 2-second UI timer and Rhino idle ticks all become requests, and those
 * requests pass through a debounced, single-flight dispatch onto the UI thread and Grasshopper's
 * solution schedule. Each dispatch may rewrite the canvas mirror and then process request JSON
 * files in the pending inbox. For each file, the code checks its SHA-256 against stored receipts
 * and checks the plan's source graph hash against a fresh capture. It then executes the plan and
 * records an Activated, Rejected or OutcomeUnknown receipt. The shared flags, generations and
 * lease fields are guarded by _gate, and nothing is processed until Configure has supplied a
 * document and layout.
 */
using System;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>
/// Synchronises one document-bound Grasshopper canvas through the project ledger.
/// </summary>
internal sealed partial class DaltaLorCanvasIntegrationCoordinator : IDisposable {
    /// <summary>
    /// Limits how long one admitted dispatch blocks others. If CompleteSchedule never runs, a timer
    /// firing more than 4 seconds after admission treats the lease as abandoned and starts a new
    /// generation.
    /// </summary>
    private static readonly TimeSpan DispatchLease = TimeSpan.FromSeconds(4);
    // Shared lazy materialisation builds the catalog once rather than repeating it per request.
    private static readonly Lazy<CanvasComponentCatalog> Catalog = new(
        GrasshopperCanvasMirrorCapture.CaptureCatalog,
        System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Receives every status and error string; the constructor guarantees it is non-null.
    /// </summary>
    private readonly IDaltaLorCanvasIntegrationOwner _owner;
    /// <summary>
    /// Set only by Configure and cleared by DetachDocument. The UI-thread callbacks read it fresh
    /// each time.
    /// </summary>
    private GH_Document? _document;
    private ProjectLayout? _layout;
    private CanvasMirrorScope _scope;
    private CanvasMirrorUpdateMode _updateMode;
    /// <summary>
    /// The watcher and the reconciliation timer are recreated together, and only when the layout
    /// root changes.
    /// </summary>
    private FileSystemWatcher? _planWatcher;
    private System.Windows.Forms.Timer? _planReconciliation;
    /// <summary>
    /// Created lazily by the first Schedule call and then re-armed, never replaced, until Dispose.
    /// </summary>
    private System.Threading.Timer? _debounce;
    /// <summary>
    /// Guards the pending flags, the lease fields, both generations, _processingPlans and _disposed
    /// across timer, watcher and UI threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Together with _scheduled, forms the single-flight lease. MinValue means no dispatch is held.
    /// </summary>
    private DateTimeOffset _dispatchStartedUtc = DateTimeOffset.MinValue;
    private bool _scheduled;
    /// <summary>
    /// _scheduleGeneration counts admissions. _activeScheduleGeneration names the one admission
    /// allowed to execute and to release the lease.
    /// </summary>
    private long _scheduleGeneration;
    private long _activeScheduleGeneration;
    private bool _disposed;
    /// <summary>
    /// Ensures that only one caller walks the pending directory at a time.
    /// </summary>
    private bool _processingPlans;
    private bool _idleSubscribed;
    /// <summary>
    /// Schedule ORs work into these flags; ExecutePending reads and clears both flags together.
    /// </summary>
    private bool _pendingMirror;
    private bool _pendingPlans;
    /// <summary>
    /// Empty until the first mirror write or executed plan; while it is empty, Configure always
    /// forces a full refresh.
    /// </summary>
    private string _lastGraphSha = string.Empty;
    /// <summary>
    /// Throttle timestamps for the SolutionEnd probe (2 s) and the idle probe (500 ms). They start
    /// at MinValue so the first event always passes.
    /// </summary>
    private DateTimeOffset _lastSolutionProbeUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastIdlePlanProbeUtc = DateTimeOffset.MinValue;

    internal DaltaLorCanvasIntegrationCoordinator(IDaltaLorCanvasIntegrationOwner owner) {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    /// <summary>
    /// Rebinds to a document and layout, moving event subscriptions only when the document object
    /// differs. The layout comparison uses case-insensitive full paths, so a relative path or a
    /// differently cased spelling of the same folder does not count as a change.
    /// </summary>
    internal void Configure(GH_Document document, ProjectLayout layout, CanvasMirrorScope scope,
        CanvasMirrorUpdateMode updateMode, bool forceRefresh) {
        if (_disposed) return;
        var documentChanged = !ReferenceEquals(_document, document);
        var layoutChanged = _layout is null ||
                            !Path.GetFullPath(_layout.RootDirectory).Equals(Path.GetFullPath(layout.RootDirectory), StringComparison.OrdinalIgnoreCase);
        if (documentChanged) {
            // Removes the previous document's handlers so its events no longer schedule work for
            // this coordinator.
            DetachDocument();
            _document = document;
            document.ObjectsAdded += CanvasChanged;
            document.ObjectsDeleted += CanvasChanged;
            document.UndoStateChanged += UndoStateChanged;
            document.SolutionEnd += SolutionEnd;
            document.ModifiedChanged += ModifiedChanged;
            document.FilePathChanged += FilePathChanged;
        }
        // Scope and update mode are overwritten on every call, even when nothing else changed.
        _layout = layout;
        _scope = scope;
        _updateMode = updateMode;
        // A project rebind must discover plans produced while Grasshopper was still on another
        // Rhino document. Only the rebind itself uses the verifying directory scan.
        if (layoutChanged) RecreatePlanWatcher();
        // Binding can mutate the component/file ledgers even after compute ran earlier. Use a cheap,
        // hash-backed receipt probe on every Configure so pending plans are not left waiting
        // until another document event happens.
        var hasPendingPlans = HasUnreceiptedPendingPlans();
        // Chooses the work: a full refresh plus plans when forced, rebound, or no graph hash has
        // been recorded yet. When only the probe finds unreceipted files, just plans are
        // processed; otherwise nothing is scheduled.
        if (forceRefresh || documentChanged || layoutChanged || string.IsNullOrWhiteSpace(_lastGraphSha)) {
            Schedule(refreshMirror: true, processPlans: true, delayMilliseconds: 1);
        } else if (hasPendingPlans) {
            Schedule(refreshMirror: false, processPlans: true, delayMilliseconds: 1);
        }
    }

    internal void RequestMirrorRefresh() {
        // The mirror is always refreshed; plans run only when the probe reports an unreceipted or
        // unreadable request.
        Schedule(refreshMirror: true, processPlans: HasUnreceiptedPendingPlans(), delayMilliseconds: 1);
    }

    internal void RequestPendingPlanProcessing() {
        Schedule(refreshMirror: false, processPlans: true, delayMilliseconds: 1);
    }

    private void CanvasChanged(object? sender, GH_DocObjectEventArgs args) {
        // Runs only in Automatic mode. Because each Schedule call restarts the timer, a burst of
        // adds, deletes or undo steps within 180 ms collapses into one refresh.
        if (_updateMode == CanvasMirrorUpdateMode.Automatic) Schedule(true, false, 180);
    }
    private void UndoStateChanged(object sender, GH_DocUndoEventArgs args) {
        if (_updateMode == CanvasMirrorUpdateMode.Automatic) Schedule(true, false, 180);
    }
    private void SolutionEnd(object sender, GH_SolutionEventArgs args) {
        // The mirror comparison and pending-plan probe are throttled to retain live mirror
        // revisions without monopolising the UI.
        if (_updateMode != CanvasMirrorUpdateMode.Automatic) return;
        // The timestamp updates only when work is scheduled. Solutions ending at 0 s, 1 s and 2.5
        // s schedule at 0 s and 2.5 s only.
        if (DateTimeOffset.UtcNow - _lastSolutionProbeUtc >= TimeSpan.FromSeconds(2)) {
            _lastSolutionProbeUtc = DateTimeOffset.UtcNow;
            Schedule(true, HasUnreceiptedPendingPlans(), 450);
        }
    }

    private void ModifiedChanged(object sender, GH_DocModifiedEventArgs args) {
        if (_updateMode == CanvasMirrorUpdateMode.Automatic) Schedule(true, false, 250);
    }
    private void FilePathChanged(object sender, GH_DocFilePathEventArgs args) {
        // Unlike the other handlers, this runs in every update mode and requests both a mirror
        // refresh and plan processing.
        Schedule(true, true, 50);
    }

    /// <summary>
    /// Tears down the old watcher, idle subscription and timer before building new ones.
    /// EnsureDirectories runs first because FileSystemWatcher rejects a directory that does not
    /// exist.
    /// </summary>
    private void RecreatePlanWatcher() {
        _planWatcher?.Dispose();
        _planWatcher = null;
        // Unsubscribing here keeps RhinoIdle from being attached twice when the subscription at
        // the end runs again.
        UnsubscribeIdleReconciliation();
        if (_planReconciliation is not null) {
            _planReconciliation.Stop();
            _planReconciliation.Tick -= PlanReconciliationTick;
            _planReconciliation.Dispose();
        }
        _planReconciliation = null;
        // Without a layout, nothing is watched and no reconciliation timer runs.
        if (_layout is null) return;
        var workspace = CanvasWorkspace.FromLayout(_layout);
        workspace.EnsureDirectories();
        // Watch only the request inbox, not the broad requests folder.
        _planWatcher = new FileSystemWatcher(workspace.PendingRequestsDirectory, "*.json") {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            EnableRaisingEvents = true,
        };
        // Watcher events arrive on thread-pool threads, so they only call Schedule, which takes
        // the lock.
        _planWatcher.Created += PlanChanged;
        _planWatcher.Changed += PlanChanged;
        _planWatcher.Renamed += PlanRenamed;
        // FileSystemWatcher can overflow or miss a transient Windows event. A request JSON is the durable
        // user intent; periodic verification is reconciliation.
        _planReconciliation = new System.Windows.Forms.Timer { Interval = 2000 };
        _planReconciliation.Tick += PlanReconciliationTick;
        _planReconciliation.Start();
        Rhino.RhinoApp.Idle += RhinoIdle;
        _idleSubscribed = true;
    }

    /// <summary>
    /// Runs on the UI thread from the WinForms timer and calls ProcessPendingPlansOnce directly,
    /// bypassing the dispatch lease. The _processingPlans flag prevents overlap with a scheduled
    /// run. Errors are reported rather than rethrown, so the timer keeps ticking.
    /// </summary>
    private void PlanReconciliationTick(object? sender, EventArgs args) {
        if (_disposed || !HasUnreceiptedPendingPlans()) return;
        try {
            ProcessPendingPlansOnce();
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException) {
            _owner.ReportCanvasIntegrationError(exception.Message);
        }
    }

    private void RhinoIdle(object? sender, EventArgs args) {
        if (_disposed) return;
        // Some pending request JSON files arrive when the last Grasshopper SolutionEnd has already
        // fired, and the periodic watchdog is intentionally slower. Rhino's UI idle callback is the
        // quiet tick for promptly processing those files.
        var now = DateTimeOffset.UtcNow;
        // Limits the directory probe to one every 500 ms, however often Rhino raises Idle.
        if (now - _lastIdlePlanProbeUtc < TimeSpan.FromMilliseconds(500)) return;
        _lastIdlePlanProbeUtc = now;
        // The probe runs before the status report, so the status appears only when there is work.
        if (!HasUnreceiptedPendingPlans()) return;
        try {
            _owner.ReportCanvasIntegrationStatus("Pending workflow detected | processing");
            ProcessPendingPlansOnce();
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException) {
            _owner.ReportCanvasIntegrationError(exception.Message);
        }
    }

    /// <summary>
    /// Returns true at the first file that is not named as a GUID, has no current receipt, or whose
    /// receipt hash differs from the file's hash. Returns false when there is no layout, no inbox,
    /// or every file matches. Each file is read and hashed in full, so the cost grows with the
    /// inbox.
    /// </summary>
    private bool HasUnreceiptedPendingPlans() {
        try {
            // Use the ordinary directory index as an early detector only; an existing JSON
            // file is not authoritative. Reconciliation handles durable receipts only; the
            // authoritative check is ProcessPendingPlans.
            var snapshotLayout = _layout;
            if (snapshotLayout is null) return false;
            var workspace = CanvasWorkspace.FromLayout(snapshotLayout);
            if (!Directory.Exists(workspace.PendingRequestsDirectory)) return false;
            foreach (var file in Directory.EnumerateFiles(workspace.PendingRequestsDirectory, "*.json")) {
                var identity = Path.GetFileNameWithoutExtension(file);
                // A non-canonical file name deserves immediate full validation.
                if (!Guid.TryParse(identity, out _)) return true;
                var hash = CanvasPlanParser.ComputeSha256(File.ReadAllText(file));
                var receipt = CanvasPlanReceiptStore.TryLoadCurrent(snapshotLayout.RootDirectory, identity);
                if (receipt is null || !receipt.PlanSha256.Equals(hash, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            // An unreadable or locked file counts as pending. The later full read then retries it
            // through ReadStable.
            return true;
        }
    }

    /// <summary>
    /// A 140 ms debounce coalesces the Created and Changed events that a single file write usually
    /// raises.
    /// </summary>
    private void PlanChanged(object? sender, FileSystemEventArgs args) => Schedule(false, true, 140);
    private void PlanRenamed(object? sender, RenamedEventArgs args) => Schedule(false, true, 140);

    /// <summary>
    /// ORs in the requested work and pushes the one-shot deadline out. With a 180 ms delay, events
    /// at 0 ms and 100 ms fire once at 280 ms. The clamp keeps 0 or negative delays from turning
    /// into Infinite (-1) or an exception.
    /// </summary>
    private void Schedule(bool refreshMirror, bool processPlans, int delayMilliseconds) {
        lock (_gate) {
            if (_disposed) return;
            _pendingMirror |= refreshMirror;
            _pendingPlans |= processPlans;
            // The timer is created disarmed and runs Dispatch on a thread-pool thread.
            _debounce ??= new System.Threading.Timer(_ => Dispatch(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            _debounce.Change(Math.Max(1, delayMilliseconds), System.Threading.Timeout.Infinite);
        }
    }

    /// <summary>
    /// Admits a dispatch only when no lease is held or the held lease is older than DispatchLease.
    /// A refused call leaves the pending flags set, so CompleteSchedule re-arms the timer when the
    /// current lease ends. Admitted work is marshalled to the UI thread and then deferred to
    /// Grasshopper's next solution.
    /// </summary>
    private void Dispatch() {
        long generation;
        lock (_gate) {
            if (_disposed) return;
            var now = DateTimeOffset.UtcNow;
            if (_scheduled && now - _dispatchStartedUtc < DispatchLease) return;
            _scheduled = true;
            _dispatchStartedUtc = now;
            // A new generation per admission lets ExecutePending and CompleteSchedule ignore
            // callbacks from an earlier, abandoned admission.
            generation = ++_scheduleGeneration;
            _activeScheduleGeneration = generation;
        }
        try {
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() => {
                var document = _document;
                // With no document bound, there is nothing to schedule, so the lease is released
                // at once.
                if (document is null) {
                    CompleteSchedule(generation);
                    return;
                }
                try {
                    document.ScheduleSolution(1, _ => ExecutePending(generation));
                } catch (InvalidOperationException exception) {
                    // Grasshopper can reject a schedule while still solving. Retain durable state and retry
                    // after the single user-visible error rather than bypassing Grasshopper's mutation boundary.
                    _owner.ReportCanvasIntegrationError(exception.Message);
                    CompleteSchedule(generation);
                }
            }));
        } catch (InvalidOperationException) {
            // Rhino can be shutting down. The durable request remains and the next document binding processes it.
            CompleteSchedule(generation);
        }
    }

    /// <summary>
    /// Releases the lease for its own generation only. If work accumulated while the lease was
    /// held, it re-arms the timer at 1 ms so that work is dispatched next.
    /// </summary>
    private void CompleteSchedule(long generation) {
        lock (_gate) {
            // A stale callback must never release the single-flight lease of a newer schedule.
            if (generation != _activeScheduleGeneration) return;
            _scheduled = false;
            _dispatchStartedUtc = DateTimeOffset.MinValue;
            if ((_pendingMirror || _pendingPlans) && !_disposed) _debounce?.Change(1, System.Threading.Timeout.Infinite);
        }
    }

    /// <summary>
    /// Takes and clears the flags under the lock, so requests that arrive during execution stay
    /// queued for the next dispatch. The mirror is refreshed before plans are processed. The
    /// finally block always releases the lease, even after an unreported exception type.
    /// </summary>
    private void ExecutePending(long generation) {
        bool mirror, plans;
        lock (_gate) {
            // A callback from an abandoned lease leaves the pending flags to the newer dispatch.
            if (_disposed || generation != _activeScheduleGeneration) return;
            mirror = _pendingMirror;
            plans = _pendingPlans;
            _pendingMirror = _pendingPlans = false;
        }
        try {
            if (mirror) RefreshMirror();
            if (plans) ProcessPendingPlansOnce();
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException) {
            _owner.ReportCanvasIntegrationError(exception.Message);
        } finally {
            CompleteSchedule(generation);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when unbound, which ExecutePending reports. Records the
    /// graph hash that Configure later tests for emptiness.
    /// </summary>
    private CanvasGraphSnapshot RefreshMirror() {
        var document = _document ?? throw new InvalidOperationException("Canvas mirror has no Grasshopper document.");
        var layout = _layout ?? throw new InvalidOperationException("Canvas mirror has no saved project layout.");
        var graph = GrasshopperCanvasMirrorCapture.Capture(document);
        var result = CanvasMirrorStore.Write(layout, graph, Catalog.Value, _scope, _updateMode);
        _lastGraphSha = result.FullGraph.GraphSha256;
        // CanvasMirrorStore.Write runs even when the scope is Off; only the status text differs.
        _owner.ReportCanvasIntegrationStatus(_scope == CanvasMirrorScope.Off
            ? "Canvas mirror off"
            : $"Canvas {DescribeSize(result.FullGraph)} | {result.FullGraph.Nodes.Count} objects");
        return result.FullGraph;
    }

    /// <summary>
    /// Processes files oldest-first by creation time, breaking ties by case-insensitive path.
    /// ProcessPlanFile converts most per-file failures into receipts, so later files still run.
    /// </summary>
    private void ProcessPendingPlans() {
        var document = _document ?? throw new InvalidOperationException("Canvas plan bridge has no Grasshopper document.");
        var layout = _layout ?? throw new InvalidOperationException("Canvas plan bridge has no saved project layout.");
        var workspace = CanvasWorkspace.FromLayout(layout);
        workspace.EnsureDirectories();
        foreach (var file in Directory.EnumerateFiles(workspace.PendingRequestsDirectory, "*.json").OrderBy(File.GetCreationTimeUtc).ThenBy(path => path, StringComparer.OrdinalIgnoreCase)) {
            ProcessPlanFile(document, layout, file);
        }
    }

    private void ProcessPendingPlansOnce() {
        // The schedule admission lease cannot close an idle/reconciliation/schedule race. A
        // single worker must own the pending directory.
        lock (_gate) {
            // A concurrent caller returns without processing. Files it would have handled stay
            // unreceipted, so the next probe finds them.
            if (_disposed || _processingPlans) return;
            _processingPlans = true;
        }
        try {
            ProcessPendingPlans();
        } finally {
            lock (_gate) _processingPlans = false;
        }
    }

    /// <summary>
    /// Reads the file stably, skips it when a receipt already holds its exact hash, then parses,
    /// checks staleness, executes, writes the mirror and writes a receipt. Stopwatch timings for
    /// each phase go into both success and failure receipts.
    /// </summary>
    private void ProcessPlanFile(GH_Document document, ProjectLayout layout, string path) {
        var total = System.Diagnostics.Stopwatch.StartNew();
        double readMilliseconds = 0, parseMilliseconds = 0, executeMilliseconds = 0, writeMilliseconds = 0;
        string json;
        try {
            var read = System.Diagnostics.Stopwatch.StartNew();
            json = ReadStable(path);
            readMilliseconds = read.Elapsed.TotalMilliseconds;
        } catch (IOException) {
            // A file still being written, or locked, is retried 180 ms later instead of being
            // rejected.
            Schedule(false, true, 180);
            return;
        }
        // The digest covers the exact text. A single changed byte makes the file look new to every
        // receipt check.
        var digest = CanvasPlanParser.ComputeSha256(json);
        var file = Path.GetFileNameWithoutExtension(path);
        // Do not parse, query a busy Canvas, or invoke Grasshopper to rediscover a byte-for-byte
        // completed receipt.
        if (Guid.TryParse(file, out _)) {
            var existingReceipt = CanvasPlanReceiptStore.TryLoadCurrent(layout.RootDirectory, file);
            if (existingReceipt is not null && existingReceipt.PlanSha256.Equals(digest, StringComparison.OrdinalIgnoreCase)) return;
        }
        CanvasPlan? plan = null;
        var isWorkflow = false;
        var mutationStarted = false;
        var layoutOnlyRebind = false;
        string? expectedSource = null;
        try {
            _owner.ReportCanvasIntegrationStatus("Bundle received | checking");
            var parse = System.Diagnostics.Stopwatch.StartNew();
            try { plan = CanvasPlanParser.Parse(json); }
            finally { parseMilliseconds = parse.Elapsed.TotalMilliseconds; }
            // The receipt is checked again under the parsed PlanId, which can differ from the file
            // name.
            var existing = CanvasPlanReceiptStore.TryLoadCurrent(layout.RootDirectory, plan.PlanId);
            if (existing is not null && existing.PlanSha256.Equals(digest, StringComparison.OrdinalIgnoreCase)) return;
            CanvasGraphSnapshot? before = null;
            // The canvas is captured only for workflow steps or "current" plans, the two cases
            // that need a live hash here.
            if (plan.WorkflowStep is not null || plan.SourceGraphSha256.Equals("current", StringComparison.OrdinalIgnoreCase)) {
                before = GrasshopperCanvasMirrorCapture.Capture(document);
            }
            // "current" resolves to the captured hash; otherwise the plan's declared hash is the
            // expected source.
            expectedSource = plan.SourceGraphSha256.Equals("current", StringComparison.OrdinalIgnoreCase)
                ? before!.GraphSha256
                : plan.SourceGraphSha256;
            var effectivePlan = plan;
            // Applies only to workflow steps whose declared hash differs from the live graph and
            // which ProgressiveWorkflowStore.CanRebindAfterLayoutOnlyChange accepts. The plan copy
            // changes its source hash and nothing else.
            if (plan.WorkflowStep is not null && !plan.SourceGraphSha256.Equals(before!.GraphSha256, StringComparison.OrdinalIgnoreCase)
                && ProgressiveWorkflowStore.CanRebindAfterLayoutOnlyChange(layout.RootDirectory, plan, before)) {
                // Position/preview-only canvas mutations are expected while an Agent is deep in a long
                // sequence. Rebind only the transport-level provenance when every structural field proves
                // unchanged.
                effectivePlan = plan with { SourceGraphSha256 = before.GraphSha256 };
                expectedSource = before.GraphSha256;
                layoutOnlyRebind = true;
            }
            // A plan built against another graph revision is rejected before any mutation.
            if (before is not null && effectivePlan.SourceGraphSha256 != "current"
                && !effectivePlan.SourceGraphSha256.Equals(before.GraphSha256, StringComparison.OrdinalIgnoreCase)) {
                throw new CanvasPlanException($"STALE_CANVAS_PLAN: expected {effectivePlan.SourceGraphSha256}, current graph is {before.GraphSha256}. Refresh the mirror and create one fresh plan; no repair was consumed.");
            }
            // Workflow intent is recorded before execution. isWorkflow is set afterwards, so a
            // failing Begin never triggers a Rejected completion.
            if (plan.WorkflowStep is not null) ProgressiveWorkflowStore.Begin(layout.RootDirectory, plan, digest, before);
            isWorkflow = plan.WorkflowStep is not null;
            _owner.ReportCanvasIntegrationStatus(plan.WorkflowStep is { } step
                ? $"Station {step.Index}/{step.Count} | checking and building"
                : plan.Schema.Equals("daltalor-workflow-bundle/v1", StringComparison.Ordinal)
                    ? "Bundle valid | building workflow"
                    : "Plan valid | applying");
            GrasshopperCanvasPlanExecutionResult result;
            var executeTimer = System.Diagnostics.Stopwatch.StartNew();
            try {
                // The executor receives a mirror-refresh scheduler, a slider setter, control
                // synchronization and station preflight as callbacks.
                result = GrasshopperCanvasPlanExecutor.Execute(
                    document,
                    effectivePlan,
                    () => Schedule(true, false, 50),
                    SliderFamilyCanvasService.SetControlValue,
                    SynchronizeProjectControls,
                    PreflightWorkflowStation);
            } finally {
                executeMilliseconds = executeTimer.Elapsed.TotalMilliseconds;
            }
            // Set only after Execute returns, so an exception from Execute counts as Rejected
            // unless it is CanvasPlanOutcomeUnknownException. Any later failure yields
            // OutcomeUnknown.
            mutationStarted = true;
            _lastGraphSha = result.After.GraphSha256;
            var writeTimer = System.Diagnostics.Stopwatch.StartNew();
            try { CanvasMirrorStore.Write(layout, result.After, Catalog.Value, _scope, _updateMode); }
            finally { writeMilliseconds = writeTimer.Elapsed.TotalMilliseconds; }
            var timing = new CanvasPlanTiming(readMilliseconds, parseMilliseconds, executeMilliseconds, writeMilliseconds, total.Elapsed.TotalMilliseconds);
            // The receipt lists only edges present after execution and absent before it.
            CanvasPlanReceiptStore.Write(layout, new CanvasPlanReceipt(
                "daltalor-canvas-plan-receipt/v1",
                plan.PlanId,
                digest,
                "Activated",
                result.Before.GraphSha256,
                result.After.GraphSha256,
                layoutOnlyRebind
                    ? result.Message + " Canvas position/preview changes were preserved; structural graph content and wiring were unchanged."
                    : result.Message,
                Array.Empty<string>(),
                DateTimeOffset.UtcNow.ToString("O"),
                timing,
                result.WorkflowStations,
                plan.Schema.Equals("daltalor-workflow-bundle/v1", StringComparison.Ordinal) ? "workflow_bundle" : "canvas_plan",
                result.After.Edges.Except(result.Before.Edges).ToArray(),
                plan.WorkflowStep,
                result.NativeComponents));
            // Passes the object ids that exist after execution but did not exist before it.
            ProgressiveWorkflowStore.Complete(layout.RootDirectory, plan, digest, "Activated",
                result.After.Nodes.Select(node => node.ObjectId).Except(result.Before.Nodes.Select(node => node.ObjectId)).ToArray(),
                result.After);
            _owner.ReportCanvasIntegrationStatus((plan.WorkflowStep is { } activeStep
                ? $"Station {activeStep.Index}/{activeStep.Count} ready | "
                : "Canvas plan activated | ") + $"{result.AppliedOperationCount} operations"
                + (layoutOnlyRebind ? " | layout movement accepted" : string.Empty)
                + (result.AutomaticRepositionCount == 0 ? string.Empty : $" | {result.AutomaticRepositionCount} repositioned"));
        } catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException) {
            // Any failure becomes a receipt. It is marked OutcomeUnknown when the canvas may
            // already have changed, and Rejected otherwise.
            var unknown = mutationStarted || exception is CanvasPlanOutcomeUnknownException;
            var message = exception.Message;
            // The workflow is closed as Rejected only when no mutation is known to have happened.
            // If closing fails, the outcome becomes unknown.
            if (isWorkflow && !unknown && plan is not null) {
                try { ProgressiveWorkflowStore.Complete(layout.RootDirectory, plan, digest, "Rejected", null, null); }
                catch (Exception cleanup) when (cleanup is not OutOfMemoryException and not StackOverflowException) {
                    unknown = true;
                    message += " | Cannot close workflow intent: " + cleanup.Message;
                }
            }
            // Caps the stored message at 16000 characters.
            message = message.Length > 16000 ? message[..16000] : message;
            var planId = plan?.PlanId ?? Path.GetFileNameWithoutExtension(path);
            // Such a failure writes no receipt and reaches no error report.
            if (!Guid.TryParse(planId, out _)) {
                // A non-canonical caller-local identifier cannot safely remove an exact content duplicate.
                return;
            }
            // Uses the expected source, then the declared source, then a 64-character string of
            // zeros when neither is known.
            var before = expectedSource ?? plan?.SourceGraphSha256 ?? new string('0', 64);
            // A "current" plan that failed before capturing the canvas is resolved by capturing it
            // now.
            if (before.Equals("current", StringComparison.OrdinalIgnoreCase)) {
                before = GrasshopperCanvasMirrorCapture.Capture(document).GraphSha256;
            }
            var schema = plan?.Schema.Equals("daltalor-workflow-bundle/v1", StringComparison.Ordinal) == true ? "workflow_bundle" : "canvas_plan";
            var timing = new CanvasPlanTiming(readMilliseconds, parseMilliseconds, executeMilliseconds, writeMilliseconds, total.Elapsed.TotalMilliseconds);
            CanvasPlanReceiptStore.Write(layout, new CanvasPlanReceipt(
                "daltalor-canvas-plan-receipt/v1",
                planId,
                digest,
                unknown ? "OutcomeUnknown" : "Rejected",
                before,
                null,
                unknown
                    ? "The final Canvas or workflow state could not be confirmed. Stop and inspect; do not replay the plan."
                    : "Canvas plan was rejected; the previous Canvas state remains active.",
                new[] { message },
                DateTimeOffset.UtcNow.ToString("O"),
                timing,
                null,
                schema,
                null,
                plan?.WorkflowStep,
                null));
            _owner.ReportCanvasIntegrationError(message);
        }
    }

    /// <summary>
    /// Compiles the station's code against its declared outputs and disposes the result
    /// immediately. Compilation errors propagate into the executor.
    /// </summary>
    private static void PreflightWorkflowStation(ParsedStation station) {
        using var _ = new Runtime.StationScriptCompiler().Compile(station.Code, station.Definition.Outputs);
    }

    /// <summary>
    /// Compares the file length before and after reading. A writer appending between the two
    /// measurements, or an empty file, produces an IOException, which ProcessPlanFile turns into a
    /// retry.
    /// </summary>
    private static string ReadStable(string path) {
        var size = new FileInfo(path).Length;
        var text = File.ReadAllText(path);
        var sizeAfter = new FileInfo(path).Length;
        if (size != sizeAfter || text.Length == 0) throw new IOException("Canvas plan is still being written.");
        return text;
    }

    /// <summary>
    /// Requires a saved document. Slider and file failures are rewrapped as
    /// InvalidOperationException with a prefixed message.
    /// </summary>
    private static void SynchronizeProjectControls(GH_Document document) {
        // Push the canvas control values to the project files before executing control bindings.
        try {
            if (!SliderFamilyCanvasService.TryGetLayout(document, out var layout)) {
                throw new InvalidOperationException("The Grasshopper document must be saved before a Canvas plan changes shared control values.");
            }
            SliderFamilyCanvasService.SyncCanvasToFiles(document, layout, "canvas", AgentParameterScope.AllControls);
            SliderFamilyCanvasService.ExpireProjectSourceStations(document);
        } catch (Exception exception) when (exception is SliderFamilyException or IOException or UnauthorizedAccessException) {
            throw new InvalidOperationException("Canvas control synchronization failed: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Counts only non-infrastructure nodes: 0 is empty, 8 is minimal, 9 is small, 41 is medium and
    /// 151 is large.
    /// </summary>
    private static string DescribeSize(CanvasGraphSnapshot graph) {
        var objects = graph.Nodes.Count(node => !node.IsDaltaLorInfrastructure);
        return objects switch {
            0 => "empty",
            <= 8 => "minimal",
            <= 40 => "small",
            <= 150 => "medium",
            _ => "large",
        };
    }

    /// <summary>
    /// Removes the same six handlers that Configure subscribes.
    /// </summary>
    private void DetachDocument() {
        if (_document is null) return;
        _document.ObjectsAdded -= CanvasChanged;
        _document.ObjectsDeleted -= CanvasChanged;
        _document.UndoStateChanged -= UndoStateChanged;
        _document.SolutionEnd -= SolutionEnd;
        _document.ModifiedChanged -= ModifiedChanged;
        _document.FilePathChanged -= FilePathChanged;
        _document = null;
    }

    /// <summary>
    /// Resetting the timestamp makes the next subscription probe on its first idle tick.
    /// </summary>
    private void UnsubscribeIdleReconciliation() {
        if (!_idleSubscribed) return;
        Rhino.RhinoApp.Idle -= RhinoIdle;
        _idleSubscribed = false;
        _lastIdlePlanProbeUtc = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Sets _disposed under the lock so Schedule, Dispatch, CompleteSchedule and ExecutePending all
    /// see it. Repeated calls return early. Teardown happens outside the lock, and a timer callback
    /// already queued exits at its disposed check.
    /// </summary>
    public void Dispose() {
        lock (_gate) {
            if (_disposed) return;
            _disposed = true;
        }
        DetachDocument();
        UnsubscribeIdleReconciliation();
        _planWatcher?.Dispose();
        if (_planReconciliation is not null) {
            _planReconciliation.Stop();
            _planReconciliation.Tick -= PlanReconciliationTick;
            _planReconciliation.Dispose();
        }
        _debounce?.Dispose();
    }
}
