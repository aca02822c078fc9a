using System.Diagnostics;
using System.Text.Json;
using DaltaLor.Core;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using WinForms = System.Windows.Forms;

namespace DaltaLor;

internal sealed partial class DaltaLorAgentOperationCoordinator : IDisposable
{
    /// <summary>
    /// Receives every status and error message this coordinator reports.
    /// </summary>
    private readonly IDaltaLorCanvasIntegrationOwner _owner;
    /// <summary>
    /// Keys ("full path|length|write ticks") of import files whose scan outcome is settled; a
    /// rewritten file gets a new key and is scanned again.
    /// </summary>
    private readonly HashSet<string> _processedImports = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Full paths of imported results already opened, so each result is opened at most once; a path
    /// is removed again if opening fails.
    /// </summary>
    private readonly HashSet<string> _openedResults = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last "outcome|reason|message" signature written per import path, used to skip rewriting an
    /// identical diagnostic on every tick.
    /// </summary>
    private readonly Dictionary<string, string> _lastImportDiagnostics = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of request files already read; never cleared, so a request file is read again only if
    /// its size or write time changes.
    /// </summary>
    private readonly HashSet<string> _handledRequests = new(StringComparer.OrdinalIgnoreCase);
    private GH_Document? _document;
    private ProjectLayout? _layout;
    private AgentOperationWorkspace? _workspace;
    private FileSystemWatcher? _watcher;
    private WinForms.Timer? _reconciliation;
    private System.Threading.Timer? _renderImportReconciliation;
    /// <summary>
    /// True from the moment a pass is scheduled until ProcessPending finishes, so watcher bursts
    /// schedule a single pass.
    /// </summary>
    private bool _processing;
    private bool _disposed;
    /// <summary>
    /// Workspace of the latest capture; while set, imports are correlated against it instead of the
    /// default workspace.
    /// </summary>
    private ViewportRenderWorkspace? _renderWorkspace;
    /// <summary>
    /// Set to 30 minutes after a capture; once passed, ReconcileRenderImports falls back to the
    /// default workspace.
    /// </summary>
    private DateTimeOffset _renderDeadlineUtc;
    private bool _autoOpenRenderResult;
    /// <summary>
    /// Result file name the latest capture expects back, used to correlate imports; empty when no
    /// capture is active.
    /// </summary>
    private string _expectedRenderResultFileName = string.Empty;
    /// <summary>
    /// Joined list of registered render return sources, compared on each Configure to detect a
    /// change.
    /// </summary>
    private string _returnSourceSignature = string.Empty;
    internal DaltaLorAgentOperationCoordinator(IDaltaLorCanvasIntegrationOwner owner) => _owner = owner ?? throw new ArgumentNullException(nameof(owner));

    /// <summary>
    /// May be called repeatedly; does nothing after Dispose.
    /// </summary>
    internal void Configure(GH_Document document, ProjectLayout layout)
    {
        if (_disposed)
        {
            return;
        }
        bool changedDocument = !ReferenceEquals(_document, document);
        // The first call always counts as a layout change; later calls compare full root paths
        // without regard to case.
        bool changedLayout = _layout is null || !Path.GetFullPath(_layout.RootDirectory).Equals(Path.GetFullPath(layout.RootDirectory), StringComparison.OrdinalIgnoreCase);
        _document = document;
        _layout = layout;
        RenderReturnSourceRegistry.Publish(document, layout);
        // When the registered return sources change, settled imports are forgotten so earlier
        // skipped imports are evaluated again against the new sources.
        var returnSignature = string.Join("|", RenderReturnSourceRegistry.Get(document));
        if (_returnSourceSignature != returnSignature)
        {
            _returnSourceSignature = returnSignature;
            _processedImports.Clear();
        }
        // A new layout discards all render correlation and import state, because it belonged to
        // the previous project's workspace.
        if (changedLayout || _workspace is null)
        {
            StopRenderImportReconciliation();
            _renderWorkspace = null;
            _expectedRenderResultFileName = string.Empty;
            _processedImports.Clear();
            _lastImportDiagnostics.Clear();
            DisposeWatcher();
            _workspace = AgentOperationContract.Ensure(layout);
            // Only top-level .json files in the pending directory are watched; the watcher raises
            // events on a thread-pool thread.
            _watcher = new FileSystemWatcher(_workspace.PendingRequestsDirectory, "*.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            _watcher.Created += PendingChanged;
            _watcher.Changed += PendingChanged;
            _watcher.Renamed += PendingChanged;
        }
        // The WinForms timer ticks on the UI thread and also catches files whose watcher events
        // were missed.
        if (changedDocument || changedLayout)
        {
            _reconciliation?.Stop();
            _reconciliation?.Dispose();
            _reconciliation = new WinForms.Timer { Interval = 1500 };
            _reconciliation.Tick += Reconcile;
            _reconciliation.Start();
        }
        // Runs both at once so files already present before the watcher existed are handled.
        ScheduleProcessing();
        ReconcileRenderImports();
    }

    /// <summary>
    /// Marshalled to the UI thread before touching _processing or the document.
    /// </summary>
    private void PendingChanged(object sender, FileSystemEventArgs args) => RhinoApp.InvokeOnUiThread(new Action(ScheduleProcessing));

    private void Reconcile(object? sender, EventArgs args)
    {
        ScheduleProcessing();
        ReconcileRenderImports();
    }

    private void ScheduleProcessing()
    {
        if (_processing || _disposed || _document is null)
        {
            return;
        }
        _processing = true;
        // ProcessPending runs as the callback of a solution scheduled 1 ms out and clears
        // _processing itself; if scheduling throws, the flag is cleared here so later events can
        // schedule again.
        try { _document.ScheduleSolution(1, _ => ProcessPending()); }
        catch { _processing = false; throw; }
    }

    private void ProcessPending()
    {
        try
        {
            if (_document is null || _layout is null || _workspace is null)
            {
                return;
            }
            // Files are taken oldest first, at most 16 per pass, skipping files already read in an
            // earlier pass. Any remaining files are picked up by the next watcher event or the
            // 1500 ms reconciliation tick.
            foreach (var path in Directory.EnumerateFiles(_workspace.PendingRequestsDirectory, "*.json", SearchOption.TopDirectoryOnly).OrderBy(File.GetLastWriteTimeUtc).Where(candidate => !_handledRequests.Contains(RequestKey(candidate))).Take(16))
            {
                ProcessOne(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _owner.ReportCanvasIntegrationError("Agent operations: " + exception.Message);
        }
        finally
        {
            _processing = false;
        }
    }

    /// <summary>
    /// Identifies one version of a file: the same path rewritten with a different length or write
    /// time yields a new key and counts as a new request.
    /// </summary>
    private static string RequestKey(string path)
    {
        var info = new FileInfo(path);
        return $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
    }

    private void ProcessOne(string path)
    {
        var requestKey = RequestKey(path);
        // The file name must be a GUID in "D" form (32 hex digits with hyphens); otherwise
        // requestedId stays Guid.Empty and no receipt can be addressed for the file.
        Guid requestedId = Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out var parsedId) ? parsedId : Guid.Empty;
        string requestText;
        // A read failure returns before the key is recorded, so a later pass tries the file again.
        try { requestText = File.ReadAllText(path); }
        catch (IOException) { return; }
        // Recorded before parsing, so a malformed file is not reparsed on every pass unless it is
        // rewritten.
        _handledRequests.Add(requestKey);
        // The hash of the exact request text identifies the content in receipts and in the
        // duplicate check below.
        string requestSha = AgentOperationContract.ComputeSha256(requestText);
        AgentOperationPlan plan;
        try
        {
            plan = AgentOperationContract.Parse(requestText);
            if (requestedId == Guid.Empty || requestedId != plan.PlanId)
            {
                throw new AgentOperationPlanException("Pending request file name must be the exact dashed planId plus .json.");
            }
        }
        catch (AgentOperationPlanException exception)
        {
            if (requestedId != Guid.Empty)
            {
                // A receipt is written only when the file name gave an ID; the source-hash field
                // is filled with 64 '0' characters because no plan was parsed.
                WriteReceipt(requestedId, requestSha, new string('0', 64), null, "Rejected", exception.Message, []);
            }
            _owner.ReportCanvasIntegrationError("Agent operation rejected: " + exception.Message);
            return;
        }

        // An existing receipt with the same request hash means this content was already handled,
        // so the file is ignored; different content under a used planId is rejected.
        var currentReceipt = AgentOperationContract.TryReadCurrentReceipt(_workspace!, plan.PlanId);
        if (currentReceipt is not null)
        {
            if (currentReceipt.PlanSha256.Equals(requestSha, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            WriteReceipt(plan.PlanId, requestSha, plan.SourceGraphSha256, null, "Rejected", "planId was already used for different content; create one fresh planId.", []);
            return;
        }
        if (DaltaLorAgentSettingsRegistry.Get(_document!).ComponentlessOperationMode == AgentComponentlessOperationMode.Off)
        {
            WriteReceipt(plan.PlanId, requestSha, plan.SourceGraphSha256, null, "Rejected", "AGENT_OPERATIONS_DISABLED: enable Safe Typed Actions in DaltaLor Settings for this document.", []);
            return;
        }
        // Plans only apply to the exact graph they were written against: the live canvas is
        // captured, normalized and hashed, and any mismatch rejects the whole plan before an
        // operation runs.
        var current = CanvasGraphContract.NormalizeAndHash(GrasshopperCanvasMirrorCapture.Capture(_document!));
        if (!current.GraphSha256.Equals(plan.SourceGraphSha256, StringComparison.OrdinalIgnoreCase))
        {
            WriteReceipt(plan.PlanId, requestSha, plan.SourceGraphSha256, current.GraphSha256, "Rejected", $"STALE_AGENT_OPERATION: expected {plan.SourceGraphSha256}, current graph is {current.GraphSha256}. Refresh the mirror and create one fresh plan.", []);
            return;
        }

        List<AgentOperationResult> results = [];
        try
        {
            // Operations run in plan order; an operation of any other type is skipped and adds no
            // result.
            foreach (var operation in plan.Operations)
            {
                if (operation is AgentBakeSceneOperation bake)
                {
                    results.Add(ExecuteBake(bake));
                }
                else if (operation is AgentCaptureViewportOperation capture)
                {
                    results.Add(ExecuteCapture(capture));
                }
                else if (operation is AgentSaveCameraOperation saveCamera)
                {
                    results.Add(ExecuteSaveCamera(saveCamera));
                }
                else if (operation is AgentRestoreCameraOperation restoreCamera)
                {
                    results.Add(ExecuteRestoreCamera(restoreCamera));
                }
            }
            // The result hash is taken after all operations, so the receipt records the graph
            // state they left behind.
            var resultSnapshot = CanvasGraphContract.NormalizeAndHash(GrasshopperCanvasMirrorCapture.Capture(_document!));
            WriteReceipt(plan.PlanId, requestSha, plan.SourceGraphSha256, resultSnapshot.GraphSha256, "Executed", "Typed agent operations executed without creating Canvas components.", results);
            _owner.ReportCanvasIntegrationStatus("Agent operations executed");
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // The receipt carries results of the operations completed before the failure, and the
            // pre-execution hash as its result hash.
            WriteReceipt(plan.PlanId, requestSha, plan.SourceGraphSha256, current.GraphSha256, "Failed", exception.Message, results);
            _owner.ReportCanvasIntegrationError("Agent operation failed: " + exception.Message);
        }
    }

    private AgentOperationResult ExecuteBake(AgentBakeSceneOperation operation)
    {
        var hostChannels = new List<RhinoBakeHostChannel>();
        foreach (var requested in operation.Channels)
        {
            // SingleOrDefault throws InvalidOperationException when a station ID matches more than
            // once, so a duplicate surfaces with that exception's message rather than this one;
            // either way the plan gets a Failed receipt.
            var station = _document!.Objects.OfType<DaltaLorStationComponent>().SingleOrDefault(candidate => candidate.InstanceGuid == requested.StationId)
                ?? throw new InvalidDataException($"Station '{requested.StationId:D}' does not exist exactly once.");
            if (!station.TryGetOutputParameter(requested.OutputId, out var output))
            {
                throw new InvalidDataException($"Station '{requested.StationId:D}' has no current output with stable ID '{requested.OutputId}'.");
            }
            // Every non-null item must be geometry: an output holding two curves and one number
            // gives 3 values but 2 geometries, so the channel is refused.
            var values = output.VolatileData.AllData(true).ToArray();
            var geometry = values.OfType<IGH_GeometricGoo>().ToArray();
            if (values.Length == 0 || geometry.Length != values.Length)
            {
                throw new InvalidDataException("Output '" + requested.OutputId + "' must contain only valid Grasshopper geometry and must not be empty.");
            }
            hostChannels.Add(new RhinoBakeHostChannel(
                requested.ChannelId,
                requested.LayerPath,
                requested.MaterialName,
                requested.MaterialColor,
                ResolveTexture(requested.TextureFileName),
                requested.ReplacePrevious,
                geometry,
                null));
        }
        // All channels are resolved before this call, so one bad channel fails the operation
        // before anything is baked.
        var results = RhinoBakeHostService.Execute(_layout!, hostChannels);
        return new AgentOperationResult("bake_scene", "Executed", $"Baked {results.Sum(channel => channel.ObjectIds.Count)} object(s) through {results.Count} controlled channel(s).", results.Select(channel => channel.ReceiptPath).ToArray(), results.SelectMany(channel => channel.ObjectIds).Select(id => id.ToString("D")).ToArray());
    }

    private AgentOperationResult ExecuteCapture(AgentCaptureViewportOperation operation)
    {
        var capture = RhinoViewportCaptureHostService.Capture(_document!, _layout!, operation.FileName, operation.Width, operation.Height, operation.HideGrasshopperPreview);
        // A capture without a render request cannot be correlated with a later import, so the
        // operation fails.
        if (capture.RenderRequestPath is null)
        {
            throw new InvalidOperationException("Viewport capture did not create its required local render handoff.");
        }
        // Starts correlation for this capture: imports are matched against its workspace for 30
        // minutes, and an image "view01.png" expects a result named "view01_render.png".
        _renderWorkspace = capture.Workspace;
        _renderDeadlineUtc = DateTimeOffset.UtcNow.AddMinutes(30);
        _autoOpenRenderResult = operation.AutoOpenResult;
        _expectedRenderResultFileName = Path.GetFileNameWithoutExtension(capture.ImagePath) + "_render.png";
        // Settled imports are forgotten so older imports are evaluated again against the new
        // expected name.
        _processedImports.Clear();
        BeginRenderImportReconciliation();
        var artifactNotes = new List<string>();
        // Failures to open artifacts only add a note; the capture still counts as executed.
        if (operation.OpenCaptureFolder)
        {
            TryOpenCaptureArtifact(() => ProjectLocalRenderingArtifactOpener.OpenCaptureFolder(capture.Workspace), "Opened the fixed viewport-input folder.", artifactNotes);
        }
        if (operation.OpenCapturedImage)
        {
            TryOpenCaptureArtifact(() => ProjectLocalRenderingArtifactOpener.OpenCapturedImage(capture.Workspace, capture.ImagePath), "Opened the captured viewport image.", artifactNotes);
        }
        var artifactMessage = artifactNotes.Count == 0 ? string.Empty : " " + string.Join(" ", artifactNotes);
        // A NeedsReview quality status only adds its issues to the message and does not fail the
        // operation.
        var advisoryMessage = capture.Quality.Status.Equals("NeedsReview", StringComparison.Ordinal)
            ? " Advisory quality hint: " + string.Join(", ", capture.Quality.Issues) + ". The capture is not blocked; inspect it before an image turn."
            : string.Empty;
        return new AgentOperationResult(
            "capture_viewport",
            "Executed",
            "Captured the current Rhino viewport and created one local geometry-preserving render handoff." + advisoryMessage + artifactMessage + " External image generation still requires the current human's explicit one-image approval.",
            [capture.ImagePath, capture.RenderRequestPath, capture.QualityReportPath],
            []);
    }

    private AgentOperationResult ExecuteSaveCamera(AgentSaveCameraOperation operation)
    {
        var result = DaltaLorCameraViewHostService.Save(_layout!, operation.Slot);
        return new AgentOperationResult(
            operation.Kind,
            "Executed",
            $"Saved the active Rhino camera in DaltaLor slot {operation.Slot}.",
            [result.ReceiptPath],
            []);
    }

    private AgentOperationResult ExecuteRestoreCamera(AgentRestoreCameraOperation operation)
    {
        var result = DaltaLorCameraViewHostService.Restore(_layout!, operation.Slot);
        return new AgentOperationResult(
            operation.Kind,
            "Executed",
            $"Restored DaltaLor camera slot {operation.Slot} into the active Rhino viewport.",
            [result.ReceiptPath],
            []);
    }

    /// <summary>
    /// Returns null for a missing or blank name, meaning the channel has no texture.
    /// </summary>
    private RhinoBakePreparedTexture? ResolveTexture(string? textureFileName)
    {
        if (string.IsNullOrWhiteSpace(textureFileName))
        {
            return null;
        }
        var workspace = ViewportRenderWorkspaceStore.Ensure(_layout!);
        // The name is looked up in the results folder and in rootDirectory/textures; it must exist
        // in exactly one, so a file present in both is reported as ambiguous.
        var authorized = new[] { Path.Combine(workspace.ResultsDirectory, textureFileName!), Path.Combine(workspace.RootDirectory, "textures", textureFileName!) }
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (authorized.Length != 1)
        {
            throw new InvalidDataException(authorized.Length == 0 ? "Texture file '" + textureFileName + "' was not found in rendering/results or rendering/textures." : "Texture file '" + textureFileName + "' is ambiguous between rendering/results and rendering/textures.");
        }
        return RhinoBakeContract.PrepareTexture(_layout!, authorized[0]);
    }

    /// <summary>
    /// Turns the listed failures into a note for the operation message plus an error report, so
    /// opening never aborts the capture.
    /// </summary>
    private void TryOpenCaptureArtifact(Action open, string successMessage, ICollection<string> notes)
    {
        try
        {
            open();
            notes.Add(successMessage);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            notes.Add("The requested local artifact could not be opened: " + exception.Message);
            _owner.ReportCanvasIntegrationError("Agent capture opening: " + exception.Message);
        }
    }

    private void ReconcileRenderImports()
    {
        if (_layout is null)
        {
            return;
        }
        // Elapsed time since the scan started is recorded in each diagnostic written during this
        // scan.
        var stopwatch = Stopwatch.StartNew();
        // Once the capture deadline passes, correlation ends, and any result imported afterwards
        // is eligible to be opened because no capture is active.
        if (_renderWorkspace is not null && DateTimeOffset.UtcNow >= _renderDeadlineUtc)
        {
            _renderWorkspace = null;
        }
        var workspace = _renderWorkspace ?? ViewportRenderWorkspaceStore.Ensure(_layout);
        // Newest imports first, ties broken by name descending, so the scan reaches the most
        // recent request before older ones.
        foreach (var path in Directory.EnumerateFiles(workspace.ImportsDirectory, "*.json", SearchOption.TopDirectoryOnly)
                     .OrderByDescending(File.GetLastWriteTimeUtc)
                     .ThenByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            var info = new FileInfo(path);
            // Same key format as RequestKey, so a rewritten import file is reconsidered.
            var key = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
            if (_processedImports.Contains(key))
            {
                continue;
            }
            try
            {
                var request = ViewportRenderWorkspaceStore.ReadImportRequest(workspace, path);
                var correlation = ViewportRenderReconciliationPolicy.EvaluateCorrelation(
                    workspace,
                    path,
                    request,
                    _expectedRenderResultFileName,
                    DateTimeOffset.UtcNow);
                // A retryable refusal leaves the key unrecorded so the next tick checks the file
                // again; a final refusal records it.
                if (!correlation.Eligible)
                {
                    WriteImportDiagnostic(
                        workspace,
                        path,
                        request.ResultFileName,
                        correlation.Retryable ? "Retryable" : "SkippedUncorrelated",
                        correlation.ReasonCode,
                        correlation.Retryable,
                        correlation.Message,
                        stopwatch.Elapsed.TotalMilliseconds);
                    if (!correlation.Retryable)
                    {
                        _processedImports.Add(key);
                    }
                    continue;
                }
                var result = ViewportRenderWorkspaceStore.ImportResult(workspace, path, RenderReturnSourceRegistry.Get(_document!));
                // When the policy says this import does not finish the scan, the file is settled
                // and the scan moves on to older imports.
                if (!ViewportRenderReconciliationPolicy.ShouldFinishScan(request, result, _expectedRenderResultFileName))
                {
                    _processedImports.Add(key);
                    WriteImportDiagnostic(
                        workspace,
                        path,
                        request.ResultFileName,
                        "SkippedAlreadyComplete",
                        "OLDER_IMPORT_ALREADY_COMPLETE",
                        false,
                        "An older correlated import is already complete; scanning continued.",
                        stopwatch.Elapsed.TotalMilliseconds);
                    continue;
                }
                _processedImports.Add(key);
                // Results are opened when no capture is active or when the active capture asked
                // for auto-open.
                var shouldOpen = _renderWorkspace is null || _autoOpenRenderResult;
                bool? openRequested = null;
                string? openErrorCode = null;
                // Only a newly imported result is opened, and only once per path; a failed open
                // removes the path so it can be opened later and keeps the error text for the
                // status.
                if (!result.AlreadyImported && shouldOpen && _openedResults.Add(Path.GetFullPath(result.ResultPath)))
                {
                    try
                    {
                        ProjectLocalRenderingArtifactOpener.OpenImportedResultOnce(workspace, result.ResultPath);
                        openRequested = true;
                    }
                    catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                        _openedResults.Remove(Path.GetFullPath(result.ResultPath));
                        openRequested = false;
                        openErrorCode = exception.Message;
                    }
                }
                // openRequested ends up false when opening was not wanted, true after a successful
                // open, and stays null when opening was wanted but the result was already imported
                // or already opened.
                if (!shouldOpen)
                {
                    openRequested = false;
                }
                RenderReturnContract.WriteStatus(workspace, path, "Imported", openErrorCode is null ? "RESULT_IMPORTED" : "RESULT_OPEN_FAILED", false, openErrorCode is null ? "The project result and receipt exist." : "The result is safely imported; local opening failed: " + openErrorCode, result, openRequested);
                // The first import that finishes the scan ends correlation, stops the one-second
                // timer and returns, leaving any older files unscanned.
                _renderWorkspace = null;
                StopRenderImportReconciliation();
                WriteImportDiagnostic(
                    workspace,
                    path,
                    request.ResultFileName,
                    result.AlreadyImported ? "AlreadyComplete" : "Imported",
                    result.AlreadyImported ? "RESULT_ALREADY_IMPORTED" : "RESULT_IMPORTED",
                    false,
                    result.AlreadyImported ? "The exact correlated project result and receipt already exist." : "The exact correlated approved-source result was imported and receipt-backed.",
                    stopwatch.Elapsed.TotalMilliseconds);
                _owner.ReportCanvasIntegrationStatus(result.AlreadyImported ? "Rendering already imported" : openRequested == true ? "Rendering imported and opened" : "Rendering imported; use Open Last Rendering if needed");
                return;
            }
            catch (IOException)
            {
                // Within the retry window the key is forgotten so the next tick retries the file;
                // after it, the file is settled as rejected.
                var canWaitForWriter = RenderReturnContract.IoRetryAllowed(info.LastWriteTimeUtc, DateTimeOffset.UtcNow);
                if (canWaitForWriter)
                {
                    _processedImports.Remove(key);
                }
                else
                {
                    _processedImports.Add(key);
                }
                WriteImportDiagnostic(
                    workspace,
                    path,
                    string.Empty,
                    canWaitForWriter ? "Retryable" : "Rejected",
                    canWaitForWriter ? "IO_NOT_READY" : "IO_RETRY_WINDOW_EXPIRED",
                    canWaitForWriter,
                    canWaitForWriter
                        ? "The import request or image is temporarily unavailable; retry is bounded to 30 seconds."
                        : "The local import could not finish within 30 seconds. No new image turn is authorized.",
                    stopwatch.Elapsed.TotalMilliseconds);
            }
            catch (Exception exception) when (exception is InvalidDataException or UnauthorizedAccessException or JsonException or System.ComponentModel.Win32Exception)
            {
                // Malformed or forbidden imports are settled permanently, so they are reported
                // once and not retried until rewritten.
                _processedImports.Add(key);
                WriteImportDiagnostic(
                    workspace,
                    path,
                    string.Empty,
                    "Rejected",
                    exception.GetType().Name,
                    false,
                    exception.Message,
                    stopwatch.Elapsed.TotalMilliseconds);
                _owner.ReportCanvasIntegrationError("Rendering import rejected: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Replaces any running timer; the first scan comes one second after the capture and then every
    /// second, each marshalled to the UI thread.
    /// </summary>
    private void BeginRenderImportReconciliation()
    {
        StopRenderImportReconciliation();
        _renderImportReconciliation = new System.Threading.Timer(
            _ => RhinoApp.InvokeOnUiThread(new Action(ReconcileRenderImports)),
            null,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(1));
    }

    private void StopRenderImportReconciliation()
    {
        // Exchange takes and clears the field in one step, so overlapping calls dispose a given
        // timer only once.
        Interlocked.Exchange(ref _renderImportReconciliation, null)?.Dispose();
    }

    /// <summary>
    /// Timestamps use the round-trip "O" format; every receipt carries the fixed schema string
    /// shown below.
    /// </summary>
    private void WriteReceipt(Guid planId, string planSha, string sourceSha, string? resultSha, string status, string message, IReadOnlyList<AgentOperationResult> results)
    {
        AgentOperationContract.WriteReceipt(_workspace!, new AgentOperationReceipt(
            "daltalor-agent-operation-receipt/v1",
            planId,
            planSha,
            sourceSha,
            resultSha,
            status,
            message,
            DateTimeOffset.UtcNow.ToString("O"),
            results));
    }

    /// <summary>
    /// Diagnostic files are written as indented JSON with camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions DiagnosticJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    /// <summary>
    /// Records the reconciliation outcome of one import under imports/reconciliation; Rejected and
    /// Retryable outcomes also become the import status the agent reads first. An unchanged
    /// outcome for the same file is not written again.
    /// </summary>
    private void WriteImportDiagnostic(ViewportRenderWorkspace workspace, string importPath, string resultFileName, string outcome, string reasonCode, bool retryable, string message, double durationMs)
    {
        // Example: a file reported Retryable with IO_NOT_READY on every tick is written once until
        // the outcome, reason or message changes.
        var signature = outcome + "|" + reasonCode + "|" + message;
        if (_lastImportDiagnostics.TryGetValue(importPath, out var last) && last == signature)
        {
            return;
        }
        try
        {
            // One diagnostic file per import, named after the import file and replaced atomically
            // on each write.
            var path = Path.Combine(workspace.ReconciliationDiagnosticsDirectory, Path.GetFileName(importPath));
            RenderReturnContract.ValidateHostWritePath(path);
            StationDocumentStore.WriteAtomically(path, JsonSerializer.Serialize(new ViewportRenderReconciliationDiagnostic(
                ViewportRenderReconciliationPolicy.DiagnosticSchema, Path.GetFileName(importPath), resultFileName, outcome, reasonCode,
                retryable, message, DateTimeOffset.UtcNow.ToString("O"), durationMs), DiagnosticJson));
            if (outcome is "Rejected" or "Retryable")
            {
                RenderReturnContract.WriteStatus(workspace, importPath, outcome, reasonCode, retryable, message);
            }
            // Recorded only after a successful write, so a failed write is attempted again on the
            // next call.
            _lastImportDiagnostics[importPath] = signature;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _owner.ReportCanvasIntegrationError("Rendering import diagnostic could not be written: " + exception.Message);
        }
    }

    private void DisposeWatcher()
    {
        if (_watcher is null)
        {
            return;
        }
        // Events are disabled before unsubscribing and disposing so no handler runs on a watcher
        // being torn down.
        _watcher.EnableRaisingEvents = false;
        _watcher.Created -= PendingChanged;
        _watcher.Changed -= PendingChanged;
        _watcher.Renamed -= PendingChanged;
        _watcher.Dispose();
        _watcher = null;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first so Configure and ScheduleProcessing become no-ops for any later calls.
        _disposed = true;
        DisposeWatcher();
        _reconciliation?.Stop();
        _reconciliation?.Dispose();
        _reconciliation = null;
        StopRenderImportReconciliation();
        _renderWorkspace = null;
        _expectedRenderResultFileName = string.Empty;
    }
}
