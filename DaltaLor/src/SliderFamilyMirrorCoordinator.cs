/*
 * Keeps a Grasshopper canvas and markdown slider view files in step in both directions. Canvas
 * events (objects added or deleted, undo changes, throttled solution ends) and watcher events on
 * the all-sliders file or files under slider_groups all go through Schedule. Schedule records only
 * the latest origin and restarts one debounce timer. When the timer fires, Dispatch moves to the
 * Rhino UI thread and has the document schedule a solution whose callback runs Execute, which
 * either streams changed views onto the canvas or publishes the canvas to the views. The _gate
 * lock and _scheduled flag keep one pass in flight, and Complete re-arms the timer if a request
 * arrived meanwhile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Immutable;
using System.Threading;
using DaltaLor;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Timer = System.Threading.Timer;

namespace DaltaLor;

internal sealed record SliderFamilyCanvasSyncResult(int ControlCount, IReadOnlyList<string> FilePaths);

internal sealed record SliderFamilyCanvasStreamResult(
    int UpdatedControlCount,
    int MissingControlCount,
    int ChangedFileCount,
    int ReconciledEntryCount,
    IReadOnlyList<string> FilePaths);

internal sealed partial class SliderFamilyMirrorCoordinator : IDisposable
{
    /// <summary>
    /// Later requests overwrite earlier ones rather than queue, so only the last origin within a
    /// debounce window decides what Execute does; None means nothing is pending.
    /// </summary>
    private enum PendingOrigin { None, Initial, Canvas, Files, Recovery }

    private readonly IDaltaLorCanvasIntegrationOwner _owner;
    private readonly object _gate = new();
    private GH_Document? _document;
    private ProjectLayout? _layout;
    private AgentParameterScope _scope;
    private FileSystemWatcher? _watcher;
    private Timer? _debounce;
    private PendingOrigin _pending = PendingOrigin.None;
    private bool _scheduled;
    private bool _disposed;
    /// <summary>
    /// Canvas signature as of the last publish or apply; a Canvas pass publishes only when the
    /// current signature differs, and an empty value makes Configure schedule an Initial pass.
    /// </summary>
    private string _lastCanvasSignature = string.Empty;
    /// <summary>
    /// Time of the last SolutionEnd that scheduled a probe; later solution ends within 450 ms of it
    /// are dropped.
    /// </summary>
    private DateTimeOffset _lastCanvasProbeUtc = DateTimeOffset.MinValue;

    internal SliderFamilyMirrorCoordinator(IDaltaLorCanvasIntegrationOwner owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    /// <summary>
    /// Handlers are rebound only when the document instance changes, and the watcher is rebuilt
    /// when the root directory (compared as a full path, case-insensitively) or the scope changes.
    /// With scope Off the watcher is torn down and no pass is scheduled, while canvas events stay
    /// attached but are ignored by ScheduleIfEnabled.
    /// </summary>
    internal void Configure(
        GH_Document document,
        ProjectLayout layout,
        AgentParameterScope scope = AgentParameterScope.AllControls)
    {
        if (_disposed) return;

        bool documentChanged = !ReferenceEquals(_document, document);
        bool layoutChanged = _layout is null ||
            !Path.GetFullPath(_layout.RootDirectory).Equals(
                Path.GetFullPath(layout.RootDirectory),
                StringComparison.OrdinalIgnoreCase);

        if (documentChanged)
        {
            // Unsubscribes from the previous document first, so its events stop scheduling passes
            // here.
            DetachDocument();
            _document = document;
            document.ObjectsAdded += CanvasChanged;
            document.ObjectsDeleted += CanvasChanged;
            document.UndoStateChanged += UndoStateChanged;
            document.SolutionEnd += SolutionEnd;
            document.FilePathChanged += FilePathChanged;
        }

        _layout = layout;
        bool scopeChanged = _scope != scope;
        _scope = scope;
        if (layoutChanged || scopeChanged) RecreateWatcher();

        if (scope == AgentParameterScope.Off) return;

        // A scope-only change runs a Recovery pass; a new document or layout, or no signature yet,
        // runs an Initial pass instead.
        if (scopeChanged && !documentChanged && !layoutChanged)
            Schedule(PendingOrigin.Recovery, 1);
        else if (documentChanged || layoutChanged || string.IsNullOrWhiteSpace(_lastCanvasSignature))
            Schedule(PendingOrigin.Initial, 1);
    }

    internal void ReconcileNow()
    {
        ScheduleIfEnabled(PendingOrigin.Recovery, 1);
    }

    private void CanvasChanged(object? sender, GH_DocObjectEventArgs args)
    {
        ScheduleIfEnabled(PendingOrigin.Canvas, 220);
    }

    private void UndoStateChanged(object? sender, GH_DocUndoEventArgs args)
    {
        ScheduleIfEnabled(PendingOrigin.Canvas, 120);
    }

    private void SolutionEnd(object? sender, GH_SolutionEventArgs args)
    {
        // Example: solution ends at 0, 300 and 500 ms schedule probes at 0 and 500 only, since 300
        // is under 450 ms from the last accepted one.
        if (DateTimeOffset.UtcNow - _lastCanvasProbeUtc < TimeSpan.FromMilliseconds(450))
            return;
        _lastCanvasProbeUtc = DateTimeOffset.UtcNow;
        ScheduleIfEnabled(PendingOrigin.Canvas, 220);
    }

    private void FilePathChanged(object? sender, GH_DocFilePathEventArgs args)
    {
        // A file path change keeps the same document but is handled as an Initial pass after 50
        // ms.
        ScheduleIfEnabled(PendingOrigin.Initial, 50);
    }

    private void ScheduleIfEnabled(PendingOrigin origin, int delayMilliseconds)
    {
        if (_scope != AgentParameterScope.Off)
            Schedule(origin, delayMilliseconds);
    }

    /// <summary>
    /// The old watcher is disposed before any early return, so a missing layout or scope Off leaves
    /// no watcher. The directory is created first because FileSystemWatcher rejects a path that
    /// does not exist. Only creates, changes and renames are subscribed, not deletions.
    /// </summary>
    private void RecreateWatcher()
    {
        _watcher?.Dispose();
        _watcher = null;
        if (_layout is null || _scope == AgentParameterScope.Off) return;
        Directory.CreateDirectory(_layout.ProjectDirectory);
        _watcher = new FileSystemWatcher(_layout.ProjectDirectory, "*.md")
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
            EnableRaisingEvents = true
        };
        _watcher.Created += ViewChanged;
        _watcher.Changed += ViewChanged;
        _watcher.Renamed += ViewRenamed;
    }

    private void ViewChanged(object? sender, FileSystemEventArgs args)
    {
        if (IsSliderView(args.FullPath))
            Schedule(PendingOrigin.Files, 280);
    }

    private void ViewRenamed(object? sender, RenamedEventArgs args)
    {
        if (IsSliderView(args.FullPath))
            Schedule(PendingOrigin.Files, 280);
    }

    /// <summary>
    /// The trailing separator keeps a sibling such as slider_groups_old from matching; both sides
    /// are full paths compared case-insensitively.
    /// </summary>
    private bool IsSliderView(string path)
    {
        if (_layout is null) return false;
        string full = Path.GetFullPath(path);
        string allFile = Path.GetFullPath(SliderFamilyStore.BuildAllSlidersFilePath(_layout));
        string scoped = Path.GetFullPath(
            Path.Combine(_layout.ProjectDirectory, "slider_groups")) +
            Path.DirectorySeparatorChar;
        return full.Equals(allFile, StringComparison.OrdinalIgnoreCase) ||
            full.StartsWith(scoped, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A burst of events yields one Dispatch: Canvas with 220 ms followed by Files with 280 ms
    /// fires once, 280 ms after the second call, with Files pending. Clamping to 1 ms keeps zero
    /// from firing at once and negative values from meaning never (-1) or throwing.
    /// </summary>
    private void Schedule(PendingOrigin origin, int delayMilliseconds)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _pending = origin;
            // Created lazily with infinite due time and period, so it fires only when Change arms
            // it.
            _debounce ??= new Timer(_ => Dispatch(), null, Timeout.Infinite, Timeout.Infinite);
            _debounce.Change(Math.Max(1, delayMilliseconds), Timeout.Infinite);
        }
    }

    /// <summary>
    /// Runs on a timer thread. If a pass is already in flight it returns, leaving the request in
    /// _pending for Complete to re-arm. Each path past the flag reaches Complete: no document, a
    /// failed schedule, a failed UI invoke, or the finally in Execute.
    /// </summary>
    private void Dispatch()
    {
        lock (_gate)
        {
            if (_disposed || _scheduled) return;
            _scheduled = true;
        }

        try
        {
            RhinoApp.InvokeOnUiThread(() =>
            {
                GH_Document? currentDocument = _document;
                if (currentDocument is null)
                {
                    Complete();
                    return;
                }

                try
                {
                    currentDocument.ScheduleSolution(1, _ => Execute());
                }
                catch (InvalidOperationException exception)
                {
                    _owner.ReportCanvasIntegrationError($"Slider Mirror: {exception.Message}");
                    // Pending is cleared on failure so Complete does not re-arm and repeat the
                    // same failing schedule.
                    lock (_gate) _pending = PendingOrigin.None;
                    Complete();
                }
            });
        }
        catch (InvalidOperationException)
        {
            Complete();
        }
    }

    /// <summary>
    /// Runs the pending origin: a view edit is streamed to the canvas, and every other pass applies
    /// views that changed since the last committed state first (a canvas probe may have replaced a
    /// pending file edit), else writes a canvas change (or, initially, the canvas) to the views.
    /// </summary>
    private void Execute()
    {
        PendingOrigin origin;
        lock (_gate)
        {
            // Captured and cleared under the lock; an event arriving during the pass sets a new
            // origin that Complete picks up afterwards.
            origin = _pending;
            _pending = PendingOrigin.None;
        }
        try
        {
            GH_Document? document = _document;
            ProjectLayout? layout = _layout;
            // Scope is re-read here because Configure may have switched it to Off after the pass
            // was scheduled.
            if (origin == PendingOrigin.None || document is null || layout is null || _scope == AgentParameterScope.Off) return;
            switch (origin)
            {
                case PendingOrigin.Canvas:
                    if (FilesChangedSinceCommit(document, layout)) ApplyFiles(document, layout);
                    else if (SliderFamilyCanvasService.ComputeCanvasSignature(document, _scope) != _lastCanvasSignature)
                        PublishCanvas(document, layout, "canvas");
                    break;
                case PendingOrigin.Files:
                    if (FilesChangedSinceCommit(document, layout)) ApplyFiles(document, layout);
                    break;
                default:
                    // Initial and Recovery both make sure the all-sliders view exists before
                    // hashes are compared.
                    SliderFamilyCanvasService.EnsureAllView(document, layout, _scope);
                    if (FilesChangedSinceCommit(document, layout)) ApplyFiles(document, layout);
                    else PublishCanvas(document, layout, origin == PendingOrigin.Initial ? "initial" : "recovery");
                    break;
            }
        }
        catch (Exception exception) when (exception is SliderFamilyException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _owner.ReportCanvasIntegrationError($"Slider Mirror: {exception.Message}");
        }
        finally
        {
            Complete();
        }
    }

    /// <summary>
    /// True when an active view's hash differs from the committed state, so the mirror's own
    /// writes, which are committed with their hashes, never echo back onto the canvas.
    /// </summary>
    private static bool FilesChangedSinceCommit(GH_Document document, ProjectLayout layout)
    {
        // No stored state counts as unchanged, so the first pass publishes the canvas rather than
        // applying views. Relative paths use forward slashes and are matched case-insensitively,
        // and an active view missing from the committed list counts as changed.
        SliderMirrorState? state = SliderMirrorStateStore.TryLoad(layout);
        if (state is null) return false;
        var committed = state.Files.ToDictionary(file => file.RelativePath, file => file.Sha256, StringComparer.OrdinalIgnoreCase);
        return SliderFamilyCanvasService.GetActiveFilePaths(document, layout).Any(path =>
            !committed.TryGetValue(Path.GetRelativePath(layout.RootDirectory, path).Replace('\\', '/'), out var sha) ||
            !sha.Equals(StationFileFingerprint.ComputeSha256(path), StringComparison.OrdinalIgnoreCase));
    }

    private void PublishCanvas(GH_Document document, ProjectLayout layout, string origin)
    {
        SliderFamilyCanvasSyncResult result =
            SliderFamilyCanvasService.SyncCanvasToFiles(document, layout, origin, _scope);
        // Recomputed after the sync so the next Canvas pass publishes only if the canvas changes
        // again.
        _lastCanvasSignature = SliderFamilyCanvasService.ComputeCanvasSignature(document, _scope);
        _owner.ReportCanvasIntegrationStatus(
            $"Slider Mirror r{SliderMirrorStateStore.TryLoad(layout)?.Revision ?? 0} | {result.ControlCount} controls");
        SliderFamilyCanvasService.ScheduleProjectSourceStationRefresh(document);
    }

    private void ApplyFiles(GH_Document document, ProjectLayout layout)
    {
        SliderFamilyCanvasStreamResult result =
            SliderFamilyCanvasService.StreamFilesToCanvasAsTransaction(
                document, layout, null, "files", _scope);
        // Recomputed after streaming so the canvas edits made from the views are not published
        // back by a later Canvas pass.
        _lastCanvasSignature = SliderFamilyCanvasService.ComputeCanvasSignature(document, _scope);
        _owner.ReportCanvasIntegrationStatus(
            $"Slider Mirror r{SliderMirrorStateStore.TryLoad(layout)?.Revision ?? 0} | {result.UpdatedControlCount} applied");
        SliderFamilyCanvasService.ScheduleProjectSourceStationRefresh(document);
    }

    /// <summary>
    /// Clears the in-flight flag and, if a request arrived during the pass, fires the timer again
    /// after 1 ms.
    /// </summary>
    private void Complete()
    {
        lock (_gate)
        {
            _scheduled = false;
            if (_pending != PendingOrigin.None && !_disposed)
                _debounce?.Change(1, Timeout.Infinite);
        }
    }

    private void DetachDocument()
    {
        if (_document is null) return;
        _document.ObjectsAdded -= CanvasChanged;
        _document.ObjectsDeleted -= CanvasChanged;
        _document.UndoStateChanged -= UndoStateChanged;
        _document.SolutionEnd -= SolutionEnd;
        _document.FilePathChanged -= FilePathChanged;
        _document = null;
    }

    /// <summary>
    /// The flag is set under the lock so Schedule, Dispatch and Complete stop arming the timer; the
    /// watcher and timer are disposed outside it.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        DetachDocument();
        _watcher?.Dispose();
        _debounce?.Dispose();
        _watcher = null;
        _debounce = null;
    }
}
