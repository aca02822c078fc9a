/*
 * Mirrors the values of Grasshopper number sliders, toggles, value lists and, when enabled, panels
 * to and from JSON files in the project folder. Canvas-to-files scans the in-scope controls,
 * writes one all-sliders file plus one file per active slider group, and commits a signature of
 * the canvas state to the mirror state store. Files-to-canvas reconciles the chosen files, checks
 * every value against its control before applying any, writes the result back to the files and
 * commits a new signature. A transactional variant wraps the whole write in one undo record whose
 * undo and redo go through the same restore path.
 */
using System.IO;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Parameters.Hints;
using Grasshopper.Kernel.Undo;
using DaltaLor.Core;
using Rhino.Geometry;

namespace DaltaLor;
internal static class SliderFamilyCanvasService
{
    /// <summary>
    /// Needs a document that has been saved to disk, because the project layout is derived from its
    /// file path; the project folder is bootstrapped on every successful call.
    /// </summary>
    public static bool TryGetLayout(GH_Document document, out ProjectLayout layout)
    {
        layout = null!;
        if (document == null || !document.IsFilePathDefined || string.IsNullOrWhiteSpace(document.FilePath)) return false;
        layout = ProjectLayout.FromDocument(document.FilePath, Guid.Empty);
        DaltaLorProjectBootstrap.Ensure(layout);
        return true;
    }
    /// <summary>
    /// Keeps only supported data controls in the requested scope, then removes duplicate ids,
    /// ignoring case, so the first object in canvas order wins.
    /// </summary>
    public static IReadOnlyList<SliderFamilyCanvasControl> ScanControls(GH_Document document, AgentParameterScope scope = AgentParameterScope.AllControls) =>
        [.. document.Objects.Where(control =>
            IsSliderFamilyDataControl(control) && IsInScope(document, control, scope)).Select(ToControl).OfType<SliderFamilyCanvasControl>()
            .DistinctBy(control => control.Id, StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// AllControls and Off decide at once; any other scope falls through to the three explicit
    /// rules below, and a control passes if any one of them matches.
    /// </summary>
    private static bool IsInScope(GH_Document document, IGH_DocumentObject control, AgentParameterScope scope)
    {
        if (scope == AgentParameterScope.AllControls) return true;
        if (scope == AgentParameterScope.Off) return false;
        // Explicit: include auto-generated controls, controls feeding a DaltaLor
        // component, and controls a station reads as project sources.
        if ((control.Description ?? string.Empty).StartsWith("DaltaLor auto-ui:",
                StringComparison.Ordinal)) return true;
        // Only parameters have recipients, and the test is on the top-level owner of each
        // recipient, so an input inside a component in the DaltaLor category counts.
        if (control is IGH_Param param && param.Recipients.Any(recipient =>
                recipient.Attributes?.GetTopLevel?.DocObject is GH_Component c &&
                string.Equals(c.Category, "DaltaLor", StringComparison.Ordinal))) return true;
        // A control whose type cannot be converted has no id here and can only pass through the
        // two earlier rules.
        string? id = ToControl(control)?.Id;
        return id is not null && document.Objects.OfType<DaltaLorStationComponent>()
            .SelectMany(station => station.ProjectSourceControlIds)
            .Contains(id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads only the component's first input; sources without a document owner or of an
    /// unsupported type are dropped, and repeated ids keep their first occurrence.
    /// </summary>
    public static IReadOnlyList<SliderFamilyCanvasControl> GetConnectedControls(DaltaLorSliderGroupComponent component) =>
        [.. component.Params.Input[0].Sources.Select(source => source.Attributes?.GetTopLevel?.DocObject)
            .Where(obj => obj is not null && IsSliderFamilyDataControl(obj!)).Select(ToControl!).OfType<SliderFamilyCanvasControl>()
            .DistinctBy(control => control.Id, StringComparer.OrdinalIgnoreCase)];
    /// <summary>
    /// Linked views are rejected before the type check, so they are never scanned as controls of
    /// their own.
    /// </summary>
    public static bool IsSliderFamilyDataControl(IGH_DocumentObject control)
    {
        if (control is ILinkedControlView) return false;
        if (control is not GH_NumberSlider and not GH_BooleanToggle and not GH_ValueList and not GH_Panel) return false;
        // A Panel is data only when panels are enabled in the runtime settings.
        if (control is GH_Panel && !SliderFamilyRuntimeSettings.IncludePanels) return false;
        string description = control.Description ?? string.Empty;
        // Any description that starts with one of these DaltaLor UI or backup prefixes marks a
        // control as part of the plugin's own interface, and it stays out of the mirror.
        return !description.StartsWith("DaltaLor all-sliders-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor all-sliders-backup:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor slider-group-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor slider-group-backup:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor slider-backup-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor slider-backup-v2-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor project-control-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor parameters-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor station-history-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor agent-start-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor agent-start-v2-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor agent-start-v3-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor settings-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor backup-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor soul-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor viewport-ui:", StringComparison.Ordinal) &&
            !description.StartsWith("DaltaLor guidance-ui:", StringComparison.Ordinal);
    }

    public static SliderFamilyCanvasSyncResult SyncCanvasToFiles(GH_Document document, ProjectLayout layout, string origin = "canvas", AgentParameterScope scope = AgentParameterScope.AllControls)
    {
        // Linked views are reconciled before the scan so the values read below are current; the
        // same timestamp marks every entry and both file kinds.
        string now = DateTimeOffset.UtcNow.ToString("O"); LinkedControlViews.Reconcile(document, false);
        IReadOnlyList<SliderFamilyCanvasControl> controls = ScanControls(document, scope);
        SliderFamilyEntry[] entries = [.. controls.Select(control => control.ToEntry(now))];
        IReadOnlyList<string> files = SaveActiveViews(document, layout, entries, now);
        // The signature is taken from the same control list that was written, so the stored state
        // matches the files just saved.
        SliderMirrorStateStore.Commit(layout, origin, ComputeCanvasSignature(controls), files);
        return new SliderFamilyCanvasSyncResult(controls.Count, files);
    }

    public static SliderFamilyCanvasStreamResult StreamFilesToCanvas(GH_Document document, ProjectLayout layout, IReadOnlyCollection<string>? sourcePaths = null, string origin = "files", bool recordUndo = true, AgentParameterScope scope = AgentParameterScope.AllControls)
    {
        // Without explicit paths, only the all-sliders file and existing group files are used;
        // missing paths are dropped and the rest are made absolute and de-duplicated, ignoring
        // case.
        IReadOnlyCollection<string> candidatePaths = sourcePaths ?? GetActiveFilePaths(document, layout);
        var paths = candidatePaths.Where(File.Exists).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (paths.Length == 0) throw new SliderFamilyException("No active Slider Family files exist. Use Sync to Files first.");
        SliderFamilyFileSynchronizationResult reconciliation = SliderFamilyStore.ReconcileFiles(paths);
        // After reconciliation each control id keeps the first entry found, in document order and
        // then entry order, as its winning value.
        Dictionary<string, SliderFamilyEntry> winners = reconciliation.Documents.SelectMany(view => view.Entries)
            .GroupBy(entry => entry.ControlId, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var controls = ScanControls(document, scope).ToDictionary(control => control.Id, StringComparer.OrdinalIgnoreCase);
        var missing = 0; var incompatible = new List<string>();
        foreach (var winner in winners.Values)
        {
            // A file entry with no matching canvas control is only counted as missing, but one
            // incompatible entry aborts the call before any control is changed.
            if (!controls.TryGetValue(winner.ControlId, out var control)) { missing++; continue; }
            if (!control.CanApply(winner, out string reason)) incompatible.Add($"{winner.ControlName} ({winner.ControlId}): {reason}");
        }
        if (incompatible.Count > 0) throw new SliderFamilyException("File values cannot be applied: " + string.Join("; ", incompatible));
        // Views are reconciled against the winners before the sources are written, and again
        // afterwards so views pick up the applied values.
        LinkedControlViews.Reconcile(document, true, winners, true);
        int updated = 0;
        // Only controls whose Apply reports a change are counted; recordUndo decides whether each
        // control records its own undo step.
        foreach (var winner in winners.Values) if (controls.TryGetValue(winner.ControlId, out var control) && control.Apply(winner.Value, recordUndo)) updated++;
        LinkedControlViews.Reconcile(document, true);
        string normalizedAt = DateTimeOffset.UtcNow.ToString("O");
        // Every in-scope control is written back, including those no file mentioned, so the files
        // are normalized to the canvas.
        SliderFamilyEntry[] entries = [.. controls.Values.Select(control => { var value = control.ReadValue();
            // Equality is on raw JSON text, so a control that reads back 5.0 for a file value of 5
            // gets the new timestamp instead of the file's one.
            return control.ToEntry(winners.TryGetValue(control.Id, out var winner) && ValuesEqual(value, winner.Value) ? winner.UpdatedAtUtc : normalizedAt, value); })];
        IReadOnlyList<string> normalized = SaveActiveViews(document, layout, entries, normalizedAt);
        SliderMirrorStateStore.Commit(layout, origin, ComputeCanvasSignature(controls.Values), normalized);
        return new SliderFamilyCanvasStreamResult(updated, missing, reconciliation.ChangedDocumentCount, reconciliation.ChangedEntryCount, normalized);
    }

    // Tool-facing mutation path: one Grasshopper undo record wraps the file-to-canvas
    // write and the mirror snapshot.
    public static SliderFamilyCanvasStreamResult StreamFilesToCanvasAsTransaction(GH_Document document, ProjectLayout layout, IReadOnlyCollection<string>? sourcePaths = null, string origin = "files", AgentParameterScope scope = AgentParameterScope.AllControls)
    {
        // The before snapshot is taken before anything is written, so undo can return every
        // in-scope control to its prior value.
        var before = CaptureValues(document, scope);
        var result = StreamFilesToCanvas(document, layout, sourcePaths, origin, recordUndo: false, scope);
        // With no control changed, no undo record is made and the result is returned as is.
        if (result.UpdatedControlCount == 0) return result;
        var after = CaptureValues(document, scope);
        Guid undoId = document.UndoUtil.RecordEvent(
            "DaltaLor Slider Mirror",
            new SliderMirrorUndoAction(document, layout, before, after, scope));
        // An empty undo id means no record exists, so the canvas is restored to the before
        // snapshot, which also rewrites the files, before the call fails.
        if (undoId == Guid.Empty) {
            RestoreValues(document, layout, before, "rollback", scope);
            throw new SliderFamilyException("Grasshopper refused to record the Slider Mirror Undo action.");
        }
        return result;
    }

    public static bool SetControlValue(IGH_DocumentObject documentObject, JsonElement value, double? minimum, double? maximum, int? decimalPlaces)
    {
        // A number slider with any range option goes through the linked range edit across the
        // owning document's objects, or the slider alone when it has no document, and returns from
        // there.
        if (documentObject is GH_NumberSlider) {
            if (minimum.HasValue || maximum.HasValue || decimalPlaces.HasValue) {
                var owner = documentObject.OnPingDocument();
                return LinkedControlRangeEdit.Apply(owner?.Objects?.ToArray() ?? [documentObject], documentObject, value, minimum, maximum, decimalPlaces);
            }
        }
        var control = ToControl(documentObject) ?? throw new SliderFamilyException($"Canvas object '{documentObject.NickName}' is not a supported Slider Family control.");
        // Range settings are applied before the value so the value is checked against the new
        // range.
        bool rangeChanged = control.ConfigureNumberSlider(minimum, maximum, decimalPlaces);
        var entry = control.ToEntry(DateTimeOffset.UtcNow.ToString("O"), value);
        if (!control.CanApply(entry, out var reason)) throw new SliderFamilyException($"Control '{control.Name}' rejected the requested value: {reason}.");
        // Apply is evaluated first, so the value is always written and the call reports true if
        // either the value or the range changed.
        return control.Apply(value, false) || rangeChanged;
    }

    public static void EnsureAllView(GH_Document document, ProjectLayout layout, AgentParameterScope scope = AgentParameterScope.AllControls)
    {
        // Creates the all-sliders file and its first mirror state only when the file does not
        // exist yet; an existing file is left untouched.
        string path = SliderFamilyStore.BuildAllSlidersFilePath(layout);
        if (File.Exists(path)) return;
        string now = DateTimeOffset.UtcNow.ToString("O");
        SliderFamilyStore.Save(path, new SliderFamilyDocument { Scope = "all_sliders", UpdatedAtUtc = now, Entries = [.. ScanControls(document, scope).Select(control => control.ToEntry(now))] });
        SliderMirrorStateStore.Commit(layout, "initial", ComputeCanvasSignature(ScanControls(document, scope)), [path]);
    }

    // Linked views count too: a value changed on a view must reach its source on the next probe.
    public static string ComputeCanvasSignature(GH_Document document, AgentParameterScope scope = AgentParameterScope.AllControls) => ComputeCanvasSignature(ScanControls(document, scope)
        .Concat(document.Objects.OfType<ILinkedControlView>().Select(view => SliderFamilyCanvasControl.FromObject((IGH_DocumentObject)view))));
    /// <summary>
    /// Each control contributes its id, type and raw JSON value, so changing any one of these
    /// changes the signature.
    /// </summary>
    private static string ComputeCanvasSignature(IEnumerable<SliderFamilyCanvasControl> controls) => SliderMirrorStateStore.ComputeSignature(
        controls.Select(control => (control.Id, control.Type, control.ReadValue().GetRawText())));

    // Expire every station that reads project-source controls so it recomputes.
    // Safe to call from a slider's ValueChanged handler through the scheduled refresh.
    public static void ExpireProjectSourceStations(GH_Document document)
    {
        // Only stations with project input bindings are expired; passing false marks them stale
        // without starting a solution from inside this loop.
        foreach (DaltaLorStationComponent station in document.Objects.OfType<DaltaLorStationComponent>().Where(station => station.HasProjectInputBindings))
            station.ExpireSolution(false);
    }

    public static void ScheduleProjectSourceStationRefresh(GH_Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The expiry runs through a solution scheduled one millisecond ahead rather than
        // immediately.
        document.ScheduleSolution(1, ExpireProjectSourceStations);
    }

    public static void EnsureGroupView(GH_Document document, ProjectLayout layout, DaltaLorSliderGroupComponent group)
    {
        // A blank group name has no file path, so no view is created; an existing group file is
        // never overwritten here.
        if (string.IsNullOrWhiteSpace(group.CurrentGroupName)) return;
        string path = SliderFamilyStore.BuildGroupFilePath(layout, group.CurrentGroupName);
        if (File.Exists(path)) return;
        string now = DateTimeOffset.UtcNow.ToString("O");
        SliderFamilyStore.Save(path, new SliderFamilyDocument { Scope = "group", GroupName = group.CurrentGroupName, UpdatedAtUtc = now, Entries = [.. GetConnectedControls(group).Select(control => control.ToEntry(now))] });
    }

    /// <summary>
    /// The all-sliders path comes first, then existing files of active groups; group files not yet
    /// written are left out.
    /// </summary>
    public static IReadOnlyList<string> GetActiveFilePaths(GH_Document document, ProjectLayout layout)
    {
        var paths = new List<string>();
        string all = SliderFamilyStore.BuildAllSlidersFilePath(layout);
        if (File.Exists(all)) paths.Add(all);
        paths.AddRange(GetActiveGroups(document).Select(group => SliderFamilyStore.BuildGroupFilePath(layout, group.Name)).Where(File.Exists));
        return [.. paths.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Writes the all-sliders file on every call, and a file for every active group whether or not
    /// it existed before; returns the paths in write order.
    /// </summary>
    private static IReadOnlyList<string> SaveActiveViews(
        GH_Document document, ProjectLayout layout, IReadOnlyCollection<SliderFamilyEntry> entries, string updatedAtUtc)
    {
        var written = new List<string>();
        string all = SliderFamilyStore.BuildAllSlidersFilePath(layout);
        SliderFamilyStore.Save(all, new SliderFamilyDocument { Scope = "all_sliders", UpdatedAtUtc = updatedAtUtc, Entries = [.. entries] });
        written.Add(all);
        // The entries come from a scan that already removed duplicate ids, so this lookup does not
        // meet a repeated key.
        Dictionary<string, SliderFamilyEntry> byId = entries.ToDictionary(entry => entry.ControlId, StringComparer.OrdinalIgnoreCase);
        foreach (ActiveSliderGroup group in GetActiveGroups(document))
        {
            string path = SliderFamilyStore.BuildGroupFilePath(layout, group.Name);
            // Group entries follow the group's connection order, and ids with no entry, such as
            // out-of-scope controls, are skipped.
            SliderFamilyStore.Save(path, new SliderFamilyDocument { Scope = "group", GroupName = group.Name, UpdatedAtUtc = updatedAtUtc, Entries = [.. group.ControlIds.Where(byId.ContainsKey).Select(id => byId[id])] });
            written.Add(path);
        }
        return written;
    }

    /// <summary>
    /// Components that share a group name, ignoring case, are merged into one group, and their
    /// connected control ids are combined without duplicates. A name without a letter or digit
    /// has no group file, so it is left out.
    /// </summary>
    private static IReadOnlyList<ActiveSliderGroup> GetActiveGroups(GH_Document document) =>
        [.. document.Objects.OfType<DaltaLorSliderGroupComponent>().Where(group => group.CurrentGroupName.Any(char.IsLetterOrDigit))
            .GroupBy(group => group.CurrentGroupName, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ActiveSliderGroup(group.Key, [.. group.SelectMany(component => component.ConnectedControlIds).Distinct(StringComparer.OrdinalIgnoreCase)]))];

    /// <summary>
    /// Unlike the private conversion, fails instead of returning null when the object is not a
    /// supported control type.
    /// </summary>
    internal static SliderFamilyCanvasControl ReadControl(IGH_DocumentObject control) => ToControl(control) ?? throw new SliderFamilyException("Unsupported linked control type.");
    /// <summary>
    /// Panels convert only while panels are enabled in the runtime settings; any other object type
    /// yields null.
    /// </summary>
    private static SliderFamilyCanvasControl? ToControl(IGH_DocumentObject control) => control switch
    {
        GH_NumberSlider slider => SliderFamilyCanvasControl.For(slider),
        GH_BooleanToggle toggle => SliderFamilyCanvasControl.For(toggle),
        GH_ValueList valueList => SliderFamilyCanvasControl.For(valueList),
        GH_Panel panel when SliderFamilyRuntimeSettings.IncludePanels => SliderFamilyCanvasControl.For(panel),
        _ => null
    };
    /// <summary>
    /// Compares serialized text, not numbers, so formatting differences count as a change.
    /// </summary>
    private static bool ValuesEqual(JsonElement left, JsonElement right) => left.GetRawText().Equals(right.GetRawText(), StringComparison.Ordinal);

    /// <summary>
    /// Snapshots each in-scope control as an entry keyed by id, ignoring case, all stamped with one
    /// timestamp.
    /// </summary>
    private static IReadOnlyDictionary<string, SliderFamilyEntry> CaptureValues(GH_Document document, AgentParameterScope scope = AgentParameterScope.AllControls)
    {
        string timestamp = DateTimeOffset.UtcNow.ToString("O");
        return ScanControls(document, scope).ToDictionary(control => control.Id, control => control.ToEntry(timestamp), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Controls that are gone or reject a stored value are skipped without error, so a restore may
    /// be partial.
    /// </summary>
    private static void RestoreValues(GH_Document document, ProjectLayout layout, IReadOnlyDictionary<string, SliderFamilyEntry> values, string origin, AgentParameterScope scope = AgentParameterScope.AllControls)
    {
        var controls = ScanControls(document, scope).ToDictionary(control => control.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in values)
            if (controls.TryGetValue(entry.Key, out var control) && control.CanApply(entry.Value, out _)) control.Apply(entry.Value.Value, false);
        LinkedControlViews.Reconcile(document, true);
        // The restored canvas is written back to the files under the given origin, then stations
        // reading project sources are scheduled to recompute.
        SyncCanvasToFiles(document, layout, origin, scope);
        ScheduleProjectSourceStationRefresh(document);
    }

    /// <summary>
    /// Holds the before and after snapshots, the layout and the scope captured when the transaction
    /// was recorded; undo restores the first, redo the second.
    /// </summary>
    private sealed class SliderMirrorUndoAction : GH_UndoAction
    {
        private readonly GH_Document _document; private readonly ProjectLayout _layout;
        private readonly IReadOnlyDictionary<string, SliderFamilyEntry> _before, _after;
        private readonly AgentParameterScope _scope;
        internal SliderMirrorUndoAction(GH_Document document, ProjectLayout layout, IReadOnlyDictionary<string, SliderFamilyEntry> before, IReadOnlyDictionary<string, SliderFamilyEntry> after, AgentParameterScope scope)
        => (_document, _layout, _before, _after, _scope) = (document, layout, before, after, scope);
        /// <summary>
        /// Tells Grasshopper that undoing or redoing this action expires the solution.
        /// </summary>
        public override bool ExpiresSolution => true;
        protected override void Internal_Undo(GH_Document document)
        { EnsureDocument(document); RestoreValues(document, _layout, _before, "undo", _scope); }
        protected override void Internal_Redo(GH_Document document)
        { EnsureDocument(document); RestoreValues(document, _layout, _after, "redo", _scope); }
        /// <summary>
        /// Rejects undo or redo against any document other than the one the snapshots were taken
        /// from.
        /// </summary>
        private void EnsureDocument(GH_Document document)
        { if (!ReferenceEquals(document, _document)) throw new GH_UndoException("Slider Mirror transaction belongs to another Grasshopper document."); }
    }
    /// <summary>
    /// One merged group: its name and the control ids connected to its components.
    /// </summary>
    private sealed record ActiveSliderGroup(string Name, IReadOnlyList<string> ControlIds);
}
