/*
 * Captures the active Rhino viewport into a project workspace as a Grasshopper component, then
 * watches that workspace for returned renderings to import and open. SolveInstance reads ten
 * inputs, turns the boolean inputs into rising-edge triggers, resolves the workspace from the
 * saved document's layout, re-aims two FileSystemWatchers and defers the capture to a scheduled
 * solution. Import requests (*.json) reach QueueImport from the import watcher, from a directory
 * scan on every solve, and from a one-second reconciliation timer started after each capture.
 * QueueImport deduplicates them by path, length and write time under _importGate and runs each
 * import on the Rhino UI thread. Companion input objects carry a per-instance marker description
 * so RemovedFromDocument can delete them with the component.
 */
using System.IO;
using System.Runtime.InteropServices;

using DaltaLor.Core;
using Grasshopper.Kernel;
using Timer = System.Threading.Timer;

namespace DaltaLor;

public sealed class DaltaLorSaveRhinoViewportComponent : GH_Component, IDaltaLorAttachedLayoutProfile, IDaltaLorDeferredCanvasPlacement
{
    /// <summary>
    /// Combined with InstanceGuid and an input index by Marker; the trailing colon added in
    /// RemovedFromDocument keeps one instance's prefix from matching another's.
    /// </summary>
    private const string MarkerPrefix = "DaltaLor viewport-ui:";
    /// <summary>
    /// Last-seen values of the trigger inputs; SolveInstance acts only on a false-to-true change,
    /// so a button held down or a toggle left on fires once.
    /// </summary>
    private bool _previousCapture;
    private bool _previousOpenFolder;
    private bool _previousOpenLast;
    private bool _previousOpenResultsFolder;
    private bool _previousOpenLastRendering;
    /// <summary>
    /// Set by the context menu to force one capture on the next solve, and cleared as soon as it is
    /// used or when the component is added to a document.
    /// </summary>
    private bool _captureOnFirstReady;
    /// <summary>
    /// True between scheduling a capture and its callback running; it blocks a second schedule and
    /// makes Message read "Capturing viewport".
    /// </summary>
    private bool _scheduled;
    private FileSystemWatcher? _resultWatcher;
    private FileSystemWatcher? _importWatcher;
    /// <summary>
    /// Workspace from the latest ConfigureWatcher call, read by the import watcher callback and
    /// OpenResultOnce; it is null after DisposeWatcher.
    /// </summary>
    private ViewportRenderWorkspace? _renderWorkspace;
    private Timer? _importReconciliationTimer;
    /// <summary>
    /// Set to 30 minutes after a capture; the timer callback stops itself once this time has
    /// passed.
    /// </summary>
    private DateTimeOffset _importReconciliationDeadlineUtc;
    /// <summary>
    /// Layout profile: default input objects sit 160 units away and are centred vertically, output
    /// panels sit 90 units away and are not centred, and neither set has its widths normalised.
    /// </summary>
    float IDaltaLorAttachedLayoutProfile.AttachedDefaultsHorizontalGap => 160f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedPanelWidths => false;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedDefaultsVertically => true;
    float IDaltaLorAttachedLayoutProfile.AttachedOutputsHorizontalGap => 90f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedOutputPanelWidths => false;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedOutputsVertically => false;
    /// <summary>
    /// Runs the companion-input layout and the output-panel layout for the objects this component
    /// owns.
    /// </summary>
    void IDaltaLorDeferredCanvasPlacement.ActivateDeferredCanvasPlacement(GH_Document document)
    {
        DaltaLorCanvasLayout.LayoutAttachedDefaults(this, DaltaLorCanvasLayout.CollectOwnedAttachedDefaults(this));
        DaltaLorCanvasLayout.LayoutAttachedOutputPanels(this, DaltaLorCanvasLayout.CollectOwnedOutputPanels(this));
    }
    private string _imagePath = string.Empty;
    private string _requestPath = string.Empty;
    private string _resultPath = string.Empty;
    private string _status = "Ready to capture the active Rhino viewport.";
    /// <summary>
    /// Guards _scheduledImportVersions, which is touched from the UI thread, from Task.Run
    /// continuations and from timer callbacks.
    /// </summary>
    private readonly object _importGate = new();
    /// <summary>
    /// Version keys of imports queued but not yet finished; a rewritten file gets a new length or
    /// write time and so a new key.
    /// </summary>
    private readonly HashSet<string> _scheduledImportVersions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Joined list of return sources; when it changes the pending version set is cleared so queued
    /// requests are tried again under the new sources.
    /// </summary>
    private string _returnSourceSignature = string.Empty;
    private bool _autoOpenResult = true;
    /// <summary>
    /// Full paths already handed to the opener; both callers of OpenResultOnce reach it through
    /// InvokeOnUiThread.
    /// </summary>
    private readonly HashSet<string> _openedResults = new(StringComparer.OrdinalIgnoreCase);
    public DaltaLorSaveRhinoViewportComponent() : base("Save Rhino Viewport", "Save Rhino Viewport", "Save the active Rhino viewport locally for a geometry-preserving optional AI rendering handoff.", "DaltaLor", "2 Project") { }
    public override Guid ComponentGuid => new("19D74423-12D1-4974-B9F7-40BEEAA65870");
    protected override System.Drawing.Bitmap Icon => DaltaLorIcons.Viewport;
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // A component that is loaded or pasted must not capture on its own.
        _captureOnFirstReady = false;
        // While a canvas plan is changing the document the companions are added at once; otherwise
        // they are added in a solution scheduled 1 ms later, which then expires this component so
        // it solves with its new sources.
        if (GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
        {
            EnsureCompanions(document);
            DaltaLorGuidance.EnsurePanel(this, document, 4, "DaltaLor Erklärung & Status", 0, 1, 360f, 160f);
        }
        else
        {
            document.ScheduleSolution(1, scheduled => { EnsureCompanions(scheduled); DaltaLorGuidance.EnsurePanel(this, scheduled, 4, "DaltaLor Erklärung & Status", 0, 1, 360f, 160f); ExpireSolution(false); });
        }
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // Watchers and the timer go first so no callback touches the component after removal.
        DisposeWatcher();
        DaltaLorGuidance.RemovePanel(this, document);
        string prefix = $"{MarkerPrefix}{InstanceGuid:D}:";
        // ToArray snapshots the matches before RemoveObject changes document.Objects.
        foreach (var item in document.Objects.Where(item => (item.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)).ToArray()) document.RemoveObject(item, false);
        base.RemovedFromDocument(document);
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddBooleanParameter("Save Now", "Save Now", "Capture the active Rhino viewport now.", GH_ParamAccess.item, false);
        p.AddTextParameter("File Name", "File Name", "Readable file-name prefix.", GH_ParamAccess.item, "viewport");
        p.AddIntegerParameter("Width", "Width", "PNG width in pixels.", GH_ParamAccess.item, 1920);
        p.AddIntegerParameter("Height", "Height", "PNG height in pixels.", GH_ParamAccess.item, 1080);
        p.AddBooleanParameter("Auto Open Result", "Auto Open Result", "Open a newly returned local PNG/JPEG from the results folder.", GH_ParamAccess.item, true);
        p.AddBooleanParameter("Rhino Only", "Rhino Only", "Off captures exactly the visible Rhino viewport including Grasshopper preview. On temporarily hides only the Grasshopper preview.", GH_ParamAccess.item, false);
        p.AddBooleanParameter("Open Folder", "Open Folder", "Open the fixed project viewport-input folder.", GH_ParamAccess.item, false);
        p.AddBooleanParameter("Open Last", "Open Last", "Open the latest imported rendering, or the latest viewport capture when no rendering exists.", GH_ParamAccess.item, false);
        p.AddBooleanParameter("Open Results Folder", "Open Results Folder", "Open the fixed project folder containing finished renderings.", GH_ParamAccess.item, false);
        p.AddBooleanParameter("Open Last Rendering", "Open Last Rendering", "Open the latest finished project rendering.", GH_ParamAccess.item, false);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddBooleanParameter("Success", "Success", "True after a successful local capture.", GH_ParamAccess.item);
        p.AddTextParameter("Viewport Image", "Viewport Image", "Saved PNG path.", GH_ParamAccess.item);
        p.AddTextParameter("Render Request", "Render Request", "Geometry-preserving local request markdown.", GH_ParamAccess.item);
        p.AddTextParameter("Latest Result", "Latest Result", "Latest returned local result opened by the watcher.", GH_ParamAccess.item);
        p.AddTextParameter("Explanation & Status", "Guide", "Purpose, state and hard external-service boundary.", GH_ParamAccess.item);
    }
    protected override void SolveInstance(IGH_DataAccess da)
    {
        // Local defaults equal the registered defaults, so a failed GetData leaves the same values
        // an unwired input would give.
        bool capture = false, rhinoOnly = false, openFolder = false, openLast = false, openResultsFolder = false, openLastRendering = false;
        string requestedName = "viewport";
        int width = 1920, height = 1080;
        bool autoOpen = true;
        da.GetData(0, ref capture);
        da.GetData(1, ref requestedName);
        da.GetData(2, ref width);
        da.GetData(3, ref height);
        da.GetData(4, ref autoOpen);
        da.GetData(5, ref rhinoOnly);
        da.GetData(6, ref openFolder);
        da.GetData(7, ref openLast);
        da.GetData(8, ref openResultsFolder);
        da.GetData(9, ref openLastRendering);
        // Rising-edge detection: e.g. Save Now true, true, false, true captures on the first and
        // fourth solves only.
        bool captureEdge = capture && !_previousCapture;
        _previousCapture = capture;
        bool openFolderEdge = openFolder && !_previousOpenFolder;
        _previousOpenFolder = openFolder;
        bool openLastEdge = openLast && !_previousOpenLast;
        _previousOpenLast = openLast;
        bool openResultsFolderEdge = openResultsFolder && !_previousOpenResultsFolder;
        _previousOpenResultsFolder = openResultsFolder;
        bool openLastRenderingEdge = openLastRendering && !_previousOpenLastRendering;
        _previousOpenLastRendering = openLastRendering;
        GH_Document? document = OnPingDocument();
        // TryGetLayout fails, for example, while the document has not been saved, so no workspace
        // exists yet.
        if (!SliderFamilyCanvasService.TryGetLayout(document, out var layout)) _status = "Save the Grasshopper document first.";
        else
        {
            var workspace = ViewportRenderWorkspaceStore.Ensure(layout);
            // Publishes the return sources for this layout before reading them back, so the
            // signature reflects the current document.
            RenderReturnSourceRegistry.Publish(document!, layout);
            string returnSourceSignature = string.Join("|", RenderReturnSourceRegistry.Get(document!));
            if (_returnSourceSignature != returnSourceSignature) { _returnSourceSignature = returnSourceSignature; lock (_importGate) _scheduledImportVersions.Clear(); }
            // Called on every solve; it only recreates a watcher when the folder changes, but it
            // always rescans the imports folder, and duplicate keys are dropped in QueueImport.
            ConfigureWatcher(workspace, autoOpen);
            if (openFolderEdge) OpenCaptureFolder(workspace);
            if (openLastEdge) OpenLastImage(workspace);
            if (openResultsFolderEdge) OpenResultsFolder(workspace);
            if (openLastRenderingEdge) OpenLastRendering(workspace);
            // The menu flag and a fresh button edge both lead here; the flag is cleared first so
            // it triggers only one capture.
            if ((captureEdge || _captureOnFirstReady) && document is not null) { _captureOnFirstReady = false; ScheduleCapture(document, workspace, requestedName, width, height, rhinoOnly); }
        }
        // Success is re-checked on disk each solve, so it turns false if the saved PNG is deleted;
        // the Guide output appends fixed usage text to the current status.
        da.SetData(0, !string.IsNullOrWhiteSpace(_imagePath) && File.Exists(_imagePath)); da.SetData(1, _imagePath); da.SetData(2, _requestPath); da.SetData(3, _resultPath); da.SetData(4, _status + " Save Now captures exactly the current human-set Rhino view, including visible Grasshopper preview. Turn Rhino Only on only when that preview should be hidden. Open Folder shows captures. Open Results Folder and Open Last Rendering give direct access to finished images. Auto Open Result attempts to open each newly imported rendering exactly once. The quality report is advisory and never blocks the local handoff. External transmission still requires an explicit human rendering request. Only the approved openai-codex OAuth provider is permitted; API keys, FAL, Nous and provider fallbacks remain prohibited. Preserve the geometry exactly; only materials, light and background may change.");
        // A pending capture outranks an existing file, e.g. a second capture after a first shows
        // "Capturing viewport" until its callback runs.
        Message = _scheduled ? "Capturing viewport" : File.Exists(_imagePath) ? "Viewport saved" : "Ready";
    }
    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        // The menu cannot raise an input edge, so it sets the flag and forces a recompute;
        // SolveInstance then captures with the current input values.
        Menu_AppendItem(menu, "Capture current viewport now", (_, _) => { _captureOnFirstReady = true; ExpireSolution(true); });
        Menu_AppendItem(menu, "Open viewport folder", (_, _) => OpenWorkspaceLocation(OpenCaptureFolder));
        Menu_AppendItem(menu, "Open results folder", (_, _) => OpenWorkspaceLocation(OpenResultsFolder));
        Menu_AppendItem(menu, "Open last rendering", (_, _) => OpenWorkspaceLocation(OpenLastRendering));
        RenderReturnSourceRegistry.AddMenu(menu, this);
        Menu_AppendSeparator(menu); menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    /// <summary>
    /// Menu actions run outside SolveInstance, so the workspace is resolved here and the component
    /// is expired afterwards to show the new status.
    /// </summary>
    private void OpenWorkspaceLocation(Action<ViewportRenderWorkspace> action)
    {
        if (!SliderFamilyCanvasService.TryGetLayout(OnPingDocument(), out var layout)) { _status = "Save the Grasshopper document first."; ExpireSolution(false); return; }
        action(ViewportRenderWorkspaceStore.Ensure(layout));
        ExpireSolution(false);
    }

    private void ScheduleCapture(GH_Document document, ViewportRenderWorkspace workspace, string requestedName, int width, int height, bool rhinoOnly)
    {
        // Only one capture can be pending; extra triggers before the callback runs are ignored.
        if (_scheduled) return; _scheduled = true;
        document.ScheduleSolution(1, _ =>
        {
            // Reset before the capture so a capture that throws does not block later ones.
            _scheduled = false;
            try
            {
                var result = RhinoViewportCaptureHostService.Capture(document, workspace, requestedName, width, height, rhinoOnly);
                _imagePath = result.ImagePath;
                _requestPath = result.RenderRequestPath ?? string.Empty;
                // Starts or restarts the 30-minute rescan of the imports folder, so requests for
                // this capture are queued even without a watcher event.
                BeginImportReconciliation(workspace);
                // The status reports the size clamped to 320–8192 by 240–8192, e.g. Width 10000
                // and Height 100 read as 8192 x 240.
                _status = $"Saved {Math.Clamp(width, 320, 8192)} x {Math.Clamp(height, 240, 8192)} viewport PNG, advisory quality report and matching render request.";
                // NeedsReview adds a remark but keeps the capture as saved; the image and request
                // paths stay set.
                if (result.Quality.Status.Equals("NeedsReview", StringComparison.Ordinal))
                {
                    string warning = $"Capture quality hint: {string.Join(", ", result.Quality.Issues)}. The image remains available; inspect it before rendering.";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                    _status += " " + warning;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ExternalException) { _status = "Viewport capture failed: " + ex.Message; AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _status); }
            // Runs inside the scheduled solution, so the new paths and status reach the outputs in
            // that same solution.
            ExpireSolution(false);
        });
    }

    private void ConfigureWatcher(ViewportRenderWorkspace workspace, bool autoOpen)
    {
        _renderWorkspace = workspace;
        _autoOpenResult = autoOpen;
        // Path comparison ignores case, so the same folder written with different casing keeps the
        // existing watcher.
        if (_resultWatcher is null || !_resultWatcher.Path.Equals(workspace.ResultsDirectory, StringComparison.OrdinalIgnoreCase))
        {
            DisposeResultWatcher();
            // Any file name passes here; OnResultCreated filters by extension, and one file can
            // raise Created, Changed and Renamed, which OpenResultOnce collapses to one open.
            _resultWatcher = new FileSystemWatcher(workspace.ResultsDirectory)
            {
                Filter = "*.*",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size,
                EnableRaisingEvents = true
            };
            _resultWatcher.Created += OnResultCreated;
            _resultWatcher.Changed += OnResultCreated;
            _resultWatcher.Renamed += OnResultCreated;
        }

        if (_importWatcher is null || !_importWatcher.Path.Equals(workspace.ImportsDirectory, StringComparison.OrdinalIgnoreCase))
        {
            DisposeImportWatcher();
            // LastWrite is watched as well, so a request rewritten in place with the same size
            // still raises an event.
            _importWatcher = new FileSystemWatcher(workspace.ImportsDirectory)
            {
                Filter = "*.json",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            _importWatcher.Created += OnImportRequested;
            _importWatcher.Changed += OnImportRequested;
            _importWatcher.Renamed += OnImportRequested;
        }

        // Queues requests that were written while no watcher was running.
        foreach (string request in Directory.EnumerateFiles(workspace.ImportsDirectory, "*.json", SearchOption.TopDirectoryOnly))
        {
            QueueImport(workspace, request);
        }
    }

    /// <summary>
    /// Runs on a watcher thread: non-image files are dropped, and the rest is marshalled to the UI
    /// thread before component state changes.
    /// </summary>
    private void OnResultCreated(object? sender, FileSystemEventArgs e)
    {
        string extension = Path.GetExtension(e.FullPath);
        if (!new[] { ".png", ".jpg", ".jpeg" }.Contains(extension, StringComparer.OrdinalIgnoreCase)) return;
        Rhino.RhinoApp.InvokeOnUiThread(() =>
        {
            // _resultPath is set before opening, so Latest Result shows the file even when opening
            // throws.
            try { _resultPath = e.FullPath; OpenResultOnce(e.FullPath); }
            catch (Exception ex) { _status = "Result arrived but could not be opened: " + ex.Message; }
            ExpireSolution(true);
        });
    }
    private void OnImportRequested(object? sender, FileSystemEventArgs e)
    {
        if (!Path.GetExtension(e.FullPath).Equals(".json", StringComparison.OrdinalIgnoreCase)) return;
        // For a Renamed event FullPath is the new name, so a file renamed to .json is queued.
        if (_renderWorkspace is not null) QueueImport(_renderWorkspace, e.FullPath);
    }

    /// <summary>
    /// Queues one import attempt per file version, e.g. a request of 512 bytes gets key
    /// "path|512|ticks", and a second event with the same key is ignored until this attempt ends.
    /// </summary>
    private void QueueImport(ViewportRenderWorkspace workspace, string requestPath, int retry = 0)
    {
        string versionKey;
        // A vanished file or a failed stat ends here without any status, since no request can be
        // reported for it.
        try { var info = new FileInfo(requestPath); if (!info.Exists) return; versionKey = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}"; }
        catch (IOException) { return; }
        lock (_importGate) { if (!_scheduledImportVersions.Add(versionKey)) return; }
        _ = Task.Run(async () =>
        {
            // Waits 250 ms on a pool thread, then does all import work on the Rhino UI thread.
            await Task.Delay(250).ConfigureAwait(false);
            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                bool retryLater = false;
                try
                {
                    // The same local, path- and magic-byte-checked import the Agent Start operation
                    // coordinator uses; importing the same bytes again reports AlreadyImported.
                    var result = ViewportRenderWorkspaceStore.ImportResult(workspace, requestPath, RenderReturnSourceRegistry.Get(OnPingDocument()));
                    _resultPath = result.ResultPath;
                    RenderReturnSourceRegistry.RefreshPublished(OnPingDocument());
                    _status = result.AlreadyImported ? "The returned rendering result was already imported." : "Imported the returned rendering result.";
                    bool? opened = null;
                    string? openError = null;
                    // Only a fresh import is opened; a repeat keeps its earlier open state.
                    if (!result.AlreadyImported)
                    {
                        try { opened = OpenResultOnce(result.ResultPath); }
                        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception) { opened = false; openError = error.Message; _status += " Opening failed: " + error.Message; }
                    }
                    // The status file records the import; an open failure still counts as
                    // imported, with a different code and message.
                    RenderReturnContract.WriteStatus(workspace, requestPath, "Imported", openError is null ? "RESULT_IMPORTED" : "RESULT_OPEN_FAILED", false, openError is null ? "The project result and receipt exist." : "The result is safely imported; local opening failed: " + openError, result, opened);
                }
                catch (IOException error)
                {
                    // A busy writer or a not-yet-written image is retried only within the 30 s
                    // window RenderReturnContract allows after the request's last write.
                    retryLater = RenderReturnContract.IoRetryAllowed(File.GetLastWriteTimeUtc(requestPath), DateTimeOffset.UtcNow);
                    string code = retryLater ? "IO_NOT_READY" : "IO_RETRY_WINDOW_EXPIRED";
                    _status = (retryLater ? "Import waiting: " : "Import rejected: ") + code;
                    ReportImportFailure(workspace, requestPath, code, error.Message, retryLater);
                }
                catch (Exception error) when (error is InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
                {
                    // A "CODE: text" message (for example SOURCE_NOT_AUTHORIZED) gives the reason code.
                    string code = error.Message.Split(':')[0];
                    // Anything that is not all upper case and underscores falls back, e.g. "Bad
                    // data: x" gives IMPORT_REJECTED; a message with no colon is used whole, and
                    // an empty message leaves an empty code.
                    if (!code.All(character => char.IsUpper(character) || character == '_')) code = "IMPORT_REJECTED";
                    _status = "Import rejected: " + error.Message;
                    ReportImportFailure(workspace, requestPath, code, error.Message, false);
                }
                finally
                {
                    // The key is released when every attempt ends, so a later event, a timer tick
                    // or the retry below can queue this version again.
                    lock (_importGate) { _scheduledImportVersions.Remove(versionKey); }
                    // A retry waits 500 ms here plus the 250 ms in QueueImport, about 750 ms in
                    // all, and repeats while IoRetryAllowed keeps returning true.
                    if (retryLater)
                    {
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(500).ConfigureAwait(false);
                            QueueImport(workspace, requestPath, retry + 1);
                        });
                    }
                }
            });
        });
    }

    /// <summary>
    /// Writes the Retryable or Rejected status file; if that write fails the component shows an
    /// error instead of throwing into the UI callback.
    /// </summary>
    private void ReportImportFailure(ViewportRenderWorkspace workspace, string requestPath, string code, string message, bool retryable)
    {
        try { RenderReturnContract.WriteStatus(workspace, requestPath, retryable ? "Retryable" : "Rejected", code, retryable, message); }
        catch (Exception writeError) when (writeError is IOException or InvalidDataException or UnauthorizedAccessException) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Import status could not be written safely: " + writeError.Message); }
    }

    /// <summary>
    /// Returns false only when auto-open is off. It returns true for a path already handled, or
    /// after the opener runs even if it reports the file was already opened.
    /// </summary>
    private bool OpenResultOnce(string resultPath)
    {
        if (!_autoOpenResult) { _status = "Imported the returned rendering result."; return false; }
        string fullPath = Path.GetFullPath(resultPath);
        // Add before opening marks the path as handled; the catch below removes it again so a
        // later event can retry a failed open.
        if (!_openedResults.Add(fullPath)) return true;
        try
        {
            // A null workspace throws InvalidOperationException, which both callers catch.
            bool opened = ProjectLocalRenderingArtifactOpener.OpenImportedResultOnce(_renderWorkspace ?? throw new InvalidOperationException("Rendering workspace is not configured."), fullPath);
            _status = opened ? "Imported and opened the returned rendering result." : "Imported the returned rendering result; it was already opened.";
            return true;
        }
        catch { _openedResults.Remove(fullPath); throw; }
    }

    /// <summary>
    /// Stops the timer before the watchers and then clears pending keys, so no new imports are
    /// queued.
    /// </summary>
    private void DisposeWatcher()
    {
        StopImportReconciliation();
        DisposeResultWatcher();
        DisposeImportWatcher();
        lock (_importGate) _scheduledImportVersions.Clear();
        _renderWorkspace = null;
    }

    private void DisposeResultWatcher()
    {
        if (_resultWatcher is null) return;
        // Events are switched off before the handlers are removed and the watcher is disposed.
        _resultWatcher.EnableRaisingEvents = false;
        _resultWatcher.Created -= OnResultCreated;
        _resultWatcher.Changed -= OnResultCreated;
        _resultWatcher.Renamed -= OnResultCreated;
        _resultWatcher.Dispose();
        _resultWatcher = null;
    }

    private void DisposeImportWatcher()
    {
        if (_importWatcher is null) return;
        _importWatcher.EnableRaisingEvents = false;
        _importWatcher.Created -= OnImportRequested;
        _importWatcher.Changed -= OnImportRequested;
        _importWatcher.Renamed -= OnImportRequested;
        _importWatcher.Dispose();
        _importWatcher = null;
    }
    /// <summary>
    /// Adds a default source only to inputs with no source yet, so wiring made by the user is kept.
    /// </summary>
    private void EnsureCompanions(GH_Document document)
    {
        EnsureButton(document, 0, "Save Now");
        EnsurePanel(document, 1, "File Name", "viewport");
        EnsureSlider(document, 2, "Width", 320, 8192, 1920);
        EnsureSlider(document, 3, "Height", 240, 8192, 1080);
        // The toggles match the registered defaults: Auto Open Result on, Rhino Only off.
        if (Params.Input[4].SourceCount == 0) Add(document, 4, new Grasshopper.Kernel.Special.GH_BooleanToggle { Name = "Auto Open Result", NickName = "Auto Open Result", Description = Marker(4), Value = true });
        if (Params.Input[5].SourceCount == 0) Add(document, 5, new Grasshopper.Kernel.Special.GH_BooleanToggle { Name = "Rhino Only", NickName = "Rhino Only", Description = Marker(5), Value = false });
        EnsureButton(document, 6, "Open Folder");
        EnsureButton(document, 7, "Open Last");
        EnsureButton(document, 8, "Open Results Folder");
        EnsureButton(document, 9, "Open Last Rendering");
    }
    private void EnsureButton(GH_Document d, int i, string n) { if (Params.Input[i].SourceCount == 0) Add(d, i, new Grasshopper.Kernel.Special.GH_ButtonObject { Name = n, NickName = n, Description = Marker(i) }); }
    /// <summary>
    /// The panel text "viewport" matches the File Name default.
    /// </summary>
    private void EnsurePanel(GH_Document d, int i, string n, string value) { if (Params.Input[i].SourceCount > 0) return; var p = new Grasshopper.Kernel.Special.GH_Panel { Name = n, NickName = n, Description = Marker(i) }; p.SetUserText(value); Add(d, i, p); }
    private void EnsureSlider(GH_Document d, int i, string n, int min, int max, int value)
    {
        if (Params.Input[i].SourceCount > 0) return;
        var s = new Grasshopper.Kernel.Special.GH_NumberSlider { Name = n, NickName = n, Description = Marker(i) };
        // Minimum, maximum and FixDomain come before SetSliderValue, so 1920 or 1080 lands inside
        // 320–8192 or 240–8192 instead of being clamped to an older range.
        s.Slider.Type = Grasshopper.GUI.Base.GH_SliderAccuracy.Integer; s.Slider.DecimalPlaces = 0; s.Slider.Minimum = min; s.Slider.Maximum = max; s.Slider.FixDomain(); s.SetSliderValue(value); s.Slider.FixValue(); Add(d, i, s);
    }
    private void Add(GH_Document d, int i, Grasshopper.Kernel.IGH_Param source)
    {
        // Attributes are created before the object is added to the canvas; each addition also
        // schedules the attached-defaults layout.
        source.CreateAttributes(); d.AddObject(source, false, int.MaxValue); Params.Input[i].AddSource(source);
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, d);
    }
    /// <summary>
    /// E.g. index 4 gives "DaltaLor viewport-ui:" followed by this instance's GUID and ":4".
    /// </summary>
    private string Marker(int index) => $"{MarkerPrefix}{InstanceGuid:D}:{index}";

    private void OpenCaptureFolder(ViewportRenderWorkspace workspace)
    {
        // Each open helper turns the listed exceptions into a status text and a warning instead of
        // letting them leave SolveInstance or a menu handler.
        try { ProjectLocalRenderingArtifactOpener.OpenCaptureFolder(workspace); _status = "Opened the fixed viewport-input folder."; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or System.ComponentModel.Win32Exception) { _status = "Could not open the viewport-input folder: " + error.Message; AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _status); }
    }

    private void OpenLastImage(ViewportRenderWorkspace workspace)
    {
        // Both the latest result and the latest capture path are passed, and the opener chooses
        // between them.
        try { string image = ProjectLocalRenderingArtifactOpener.OpenLastImage(workspace, _resultPath, _imagePath); _status = "Opened " + Path.GetFileName(image) + "."; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or System.ComponentModel.Win32Exception) { _status = "Could not open the latest viewport/rendering image: " + error.Message; AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _status); }
    }

    private void OpenResultsFolder(ViewportRenderWorkspace workspace)
    {
        try { ProjectLocalRenderingArtifactOpener.OpenResultsFolder(workspace); _status = "Opened the fixed rendering-results folder."; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or System.ComponentModel.Win32Exception) { _status = "Could not open the rendering-results folder: " + error.Message; AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _status); }
    }

    private void OpenLastRendering(ViewportRenderWorkspace workspace)
    {
        // Only the result path is passed, so no capture is opened here.
        try { string rendering = ProjectLocalRenderingArtifactOpener.OpenLastRendering(workspace, _resultPath); _status = "Opened " + Path.GetFileName(rendering) + "."; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or System.ComponentModel.Win32Exception) { _status = "Could not open the latest rendering: " + error.Message; AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _status); }
    }

    /// <summary>
    /// Ticks on a pool thread every second, starting after one second, rescanning the imports
    /// folder until the deadline; a new capture restarts the 30-minute window.
    /// </summary>
    private void BeginImportReconciliation(ViewportRenderWorkspace workspace)
    {
        StopImportReconciliation();
        _importReconciliationDeadlineUtc = DateTimeOffset.UtcNow.AddMinutes(30);
        _importReconciliationTimer = new Timer(_ =>
        {
            if (DateTimeOffset.UtcNow >= _importReconciliationDeadlineUtc)
            {
                StopImportReconciliation();
                return;
            }

            try
            {
                foreach (string request in Directory.EnumerateFiles(workspace.ImportsDirectory, "*.json", SearchOption.TopDirectoryOnly))
                {
                    QueueImport(workspace, request);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The scheduler remains bounded by its deadline. The next interval or
                // filesystem event will retry transient enumeration failures.
            }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void StopImportReconciliation()
    {
        // Exchange makes a stop from the timer callback and one from the UI thread dispose the
        // timer only once.
        var timer = Interlocked.Exchange(ref _importReconciliationTimer, null);
        timer?.Dispose();
    }
}
