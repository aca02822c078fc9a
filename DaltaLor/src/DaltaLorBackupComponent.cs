/*
 * Provides a Grasshopper component that saves a chosen backup scope, or restores that scope from
 * an existing backup, driven by companion value-list, panel and button inputs that it creates and
 * wires itself. SolveInstance detects the moment each button turns on and hands the work to a
 * scheduled solution through ScheduleAction. That solution stores success, report, item count and
 * path in fields, which the next solve publishes. Full Project restores go to
 * ProjectBackupService; narrower ones go to RestorePartial, which validates Station files, writes
 * every file through a temp file and rolls everything back on any failure. Each companion is
 * tagged with a per-instance marker in its Description so RemovedFromDocument can find and delete
 * it.
 */
using System.Drawing;
using System.Text;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DaltaLor;

/// <summary>
/// One unified native editor for every backup scope.
/// </summary>
public sealed class DaltaLorBackupComponent : GH_Component
{
    /// <summary>
    /// Joined with this instance's GUID and an input index by Marker, giving descriptions such as
    /// "DaltaLor backup-ui:&lt;guid&gt;:3".
    /// </summary>
    private const string MarkerPrefix = "DaltaLor backup-ui:";
    /// <summary>
    /// The _previous flags hold last solve's button values for edge detection; _scheduled and
    /// _selectorScheduled let at most one action and one selector rebuild be pending at a time.
    /// </summary>
    private bool _previousSave, _previousRestore, _scheduled, _selectorScheduled, _success;
    private int _itemCount;
    /// <summary>
    /// The scope the Backup list was last populated for, set by EnsureSelector; SolveInstance
    /// rebuilds the list whenever the parsed scope differs from it.
    /// </summary>
    private UnifiedBackupScope _selectorScope = (UnifiedBackupScope)(-1);
    /// <summary>
    /// These results outlive a single solve: the scheduled action writes them and later solves only
    /// read and output them.
    /// </summary>
    private string _report = "Choose a scope, name the backup and save it.", _backupPath = string.Empty;

    public DaltaLorBackupComponent() : base("Backup", "Backup", "Save or partially restore Controls, all Station .md files, both, or the complete project.", "DaltaLor", "2 Project") { }
    public override Guid ComponentGuid => new("2759B910-55F0-4ACF-90DF-B9859E381E47");
    protected override Bitmap Icon => DaltaLorIcons.Backup;
    public override GH_Exposure Exposure => GH_Exposure.primary;

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // The companions and guidance panel are added inside the scheduled callback, which runs
        // between solutions, rather than directly during this call.
        document.ScheduleSolution(1, scheduled =>
        {
            EnsureCompanions(scheduled);
            DaltaLorGuidance.EnsurePanel(this, scheduled, 4, "DaltaLor Erklärung & Status", 0, 1, 360f, 160f);
        });
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        DaltaLorGuidance.RemovePanel(this, document);
        // The trailing colon limits matches to this instance's companions. ToArray copies the
        // matches before any removal changes document.Objects.
        string prefix = MarkerPrefix + InstanceGuid.ToString("D") + ":";
        foreach (IGH_DocumentObject item in document.Objects.Where(item => (item.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)).ToArray())
            document.RemoveObject(item, false);
        base.RemovedFromDocument(document);
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        // The default text must match a ParseScope label; any text it does not recognise falls
        // back to Controls + Station .md.
        p.AddTextParameter("Scope", "Scope", "Controls, Station .md, Controls + Station .md, or Full Project.", GH_ParamAccess.item, "Controls + Station .md");
        p.AddTextParameter("Backup Name", "Backup Name", "Short human name. Duplicate names receive a readable number.", GH_ParamAccess.item, "V1");
        p.AddBooleanParameter("Save Backup", "Save Backup", "Save the selected scope.", GH_ParamAccess.item, false);
        p.AddTextParameter("Backup", "Backup", "Compatible backup to restore.", GH_ParamAccess.item, string.Empty);
        p.AddBooleanParameter("Restore Backup", "Restore Backup", "Restore only the currently selected scope from this compatible backup.", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddBooleanParameter("Success", "Success", "True when the latest action succeeded.", GH_ParamAccess.item);
        p.AddTextParameter("Report", "Report", "Short action result or blocking diagnostic.", GH_ParamAccess.item);
        p.AddIntegerParameter("Items", "Items", "Files or controls affected by the latest action.", GH_ParamAccess.item);
        p.AddTextParameter("Backup Path", "Backup Path", "Verified backup or restored-project path.", GH_ParamAccess.item);
        p.AddTextParameter("Explanation & Status", "Guide", "Purpose and current state.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        string scopeText = "Controls + Station .md", name = "V1", backupId = string.Empty;
        bool save = false, restore = false;
        da.GetData(0, ref scopeText); da.GetData(1, ref name); da.GetData(2, ref save); da.GetData(3, ref backupId); da.GetData(4, ref restore);
        UnifiedBackupScope scope = ParseScope(scopeText);
        // Only a false-to-true change counts as a click: a button held at true over several solves
        // triggers once, and a true-to-false release triggers nothing.
        bool saveClicked = save && !_previousSave, restoreClicked = restore && !_previousRestore;
        _previousSave = save; _previousRestore = restore;
        GH_Document? document = OnPingDocument();
        // The list is rebuilt when the scope changed or when the Backup input has lost its source,
        // so a deleted list is recreated.
        if (document is not null && (_selectorScope != scope || Params.Input[3].SourceCount == 0)) ScheduleSelector(document, scope);
        // When both buttons turn on in the same solve, the component reports an error and runs
        // neither action.
        if (saveClicked && restoreClicked) Fail("Choose Save Backup or Restore Backup, not both.");
        else if ((saveClicked || restoreClicked) && document is not null) ScheduleAction(document, scope, name, backupId, saveClicked);
        // The outputs show the fields left by the latest finished action, not the click being
        // handled now, which only completes in the scheduled solution.
        da.SetData(0, _success); da.SetData(1, _report); da.SetData(2, _itemCount); da.SetData(3, _backupPath); da.SetData(4, "One backup tool, four scopes. A combined or Full Project backup remains available for a narrower restore: choose Controls to restore only controls, or Station .md to restore only Station files. Full Project restore always creates a separate recovered project folder."); Message = _scheduled ? "Backup action running" : _success ? "Backup ready" : "Ready";
    }

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    /// <summary>
    /// Defers the save or restore to a scheduled solution.
    /// </summary>
    private void ScheduleAction(GH_Document document, UnifiedBackupScope scope, string name, string backupId, bool save)
    {
        // A click that arrives while an action is pending is dropped, not queued.
        if (_scheduled) return;
        if (!SliderFamilyCanvasService.TryGetLayout(document, out ProjectLayout layout)) { Fail("Save the Grasshopper document first."); return; }
        // Set before scheduling so that further clicks in the same solution cycle are ignored.
        _scheduled = true;
        document.ScheduleSolution(1, scheduled =>
        {
            // Cleared first, so a later click can be scheduled even when this action throws.
            _scheduled = false;
            try
            {
                string report;
                int items;
                if (save)
                {
                    // Save receives the active file paths read from the document at callback time,
                    // not at click time.
                    _backupPath = UnifiedBackupStore.Save(layout, scope, name, SliderFamilyCanvasService.GetActiveFilePaths(scheduled, layout)).DirectoryPath;
                    items = UnifiedBackupStore.List(layout).Count + 1;
                    report = "Backup saved. It remains for four-scope selective restore.";
                    RefreshSelectors(scheduled, layout, scope, string.Empty);
                }
                else
                {
                    // The selected value may be a backup path or a backup ID (ignoring case); an
                    // empty or unknown one goes to Select: the latest compatible, or "not found".
                    UnifiedBackupEntry entry = UnifiedBackupStore.List(layout, null).FirstOrDefault(item => item.DirectoryPath == backupId || string.Equals(item.Manifest.BackupId, backupId, StringComparison.OrdinalIgnoreCase)) ?? UnifiedBackupStore.Select(layout, backupId, scope);
                    _backupPath = entry.DirectoryPath;
                    // Full Project restore replaces _backupPath with the recovered folder path
                    // returned by ProjectBackupService instead of the backup's own directory.
                    if (scope == UnifiedBackupScope.FullProject)
                    {
                        _backupPath = ProjectBackupService.Restore(layout, _backupPath);
                        items = UnifiedBackupStore.List(layout).Count;
                        report = "Full Project Backup restored into a separate recovered project folder. The current project directory was not modified.";
                    }
                    else
                    {
                        items = RestorePartial(scheduled, layout, entry, scope);
                        report = $"{ScopeLabel(scope)} restore completed from the selected backup.";
                    }
                    // After a restore, the lists select the restored backup's ID; after a save,
                    // they select the first entry.
                    RefreshSelectors(scheduled, layout, scope, entry.Manifest.BackupId);
                }
                _itemCount = items; _report = report; _success = true; AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, report);
            }
            catch (Exception ex) { Fail(ex.Message); AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
            // Expires this component without starting a solution itself, so the solution that
            // follows the callback recomputes it and publishes the new fields.
            ExpireSolution(false);
        });
    }

    /// <summary>
    /// Applies only the user's selected sub-scope in memory, validates every Station, and
    /// installs it with rollback. A Station restore leaves current controls untouched;
    /// a Controls restore uses the already tested canvas transaction.
    /// </summary>
    private static int RestorePartial(GH_Document document, ProjectLayout layout, UnifiedBackupEntry entry, UnifiedBackupScope scope)
    {
        // A file whose content flags include both Controls and StationMarkdown appears in both
        // arrays below.
        IReadOnlyList<(UnifiedBackupFile File, byte[] Bytes)> restored = UnifiedBackupStore.ReadSubset(entry, scope);
        (UnifiedBackupFile File, byte[] Bytes)[] stations = restored.Where(pair => pair.File.Content.HasFlag(UnifiedBackupContent.StationMarkdown)).ToArray();
        (UnifiedBackupFile File, byte[] Bytes)[] controls = restored.Where(pair => pair.File.Content.HasFlag(UnifiedBackupContent.Controls)).ToArray();
        // Paths compare without regard to case, so a later entry for the same file replaces an
        // earlier one.
        var writes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        foreach ((UnifiedBackupFile stationFile, byte[] bytes) in stations)
        {
            // Every Station is parsed, checked against its interface and compiled before any file
            // is written. An exception here aborts the restore with the disk unchanged.
            ParsedStation parsed = StationParser.Parse(Encoding.UTF8.GetString(bytes));
            AiStationWorkflow.ValidateGeneratedCodeAgainstInterface(parsed, parsed.Code);
            new DaltaLorStationCandidateCompiler().Validate(parsed.Code);
            // The target is found by re-reading each component's current Station file and matching
            // StationId case-insensitively; missing or unparsable files simply fail to match.
            DaltaLorStationComponent target = document.Objects.OfType<DaltaLorStationComponent>().FirstOrDefault(component =>
                {
                    var status = component.GetProjectControlStatus();
                    if (!File.Exists(status.StationFilePath)) return false;
                    try { return StationParser.ParseFile(status.StationFilePath).Definition.StationId.Equals(parsed.Definition.StationId, StringComparison.OrdinalIgnoreCase); }
                    catch { return false; }
                })
                ?? throw new InvalidOperationException("No active Geometry Station matches Station ID '" + parsed.Definition.StationId + "'.");
            // The bytes go to the matched component's current file path, not to the path stored in
            // the backup.
            writes[target.GetProjectControlStatus().StationFilePath] = bytes;
        }
        foreach ((UnifiedBackupFile file, byte[] bytes) in controls)
        {
            // Only backup entries under the "DaltaLor" folder are restored, with that first
            // segment stripped, so "DaltaLor/x.json" lands at RootDirectory/x.json; other
            // control entries are skipped.
            string relative = file.RelativePath.Replace('/', Path.DirectorySeparatorChar);
            string prefix = "DaltaLor" + Path.DirectorySeparatorChar;
            if (relative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                writes[Path.Combine(layout.RootDirectory, relative[prefix.Length..])] = bytes;
        }

        // Captures each target's current bytes, or null for a file that does not exist yet, so the
        // catch block can restore or delete it.
        var previous = writes.ToDictionary(item => item.Key, item => File.Exists(item.Key) ? File.ReadAllBytes(item.Key) : null, StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var item in writes) WriteAtomic(item.Key, item.Value);
            // Every component whose Station file was written must accept the reload; a false
            // result throws into the rollback.
            foreach (DaltaLorStationComponent? component in document.Objects.OfType<DaltaLorStationComponent>())
                if (writes.ContainsKey(component.GetProjectControlStatus().StationFilePath) && !component.ReloadFromProjectControl(document))
                    throw new InvalidOperationException("Geometry Station '" + component.NickName + "' rejected the restored Station candidate.");
            // Controls are streamed onto the canvas only when the subset held control files, so a
            // Station-only restore leaves current controls alone.
            if (controls.Length > 0)
            {
                IReadOnlyList<string> active = SliderFamilyCanvasService.GetActiveFilePaths(document, layout);
                SliderFamilyCanvasService.StreamFilesToCanvasAsTransaction(document, layout, active, "unified-restore", AgentParameterScope.AllControls);
                SliderFamilyCanvasService.ScheduleProjectSourceStationRefresh(document);
            }
            // The count is distinct file paths written, so a file carrying both flags counts once.
            return writes.Count;
        }
        catch
        {
            // Rollback deletes files the restore created and rewrites prior bytes elsewhere, then
            // reloads the affected Stations and rethrows the original exception.
            foreach (var item in previous)
                if (item.Value is null) File.Delete(item.Key); else WriteAtomic(item.Key, item.Value);
            foreach (DaltaLorStationComponent? component in document.Objects.OfType<DaltaLorStationComponent>().Where(component => writes.ContainsKey(component.GetProjectControlStatus().StationFilePath))) component.ReloadFromProjectControl(document);
            throw;
        }
    }

    private void EnsureCompanions(GH_Document document)
    {
        // Companions follow the input order 0 to 4. The Backup list at index 3 is only scheduled,
        // because it needs a project layout to fill.
        EnsureValueList(document, 0, "Backup Scope", ["Controls", "Station .md", "Controls + Station .md", "Full Project"]);
        EnsurePanel(document, 1, "Backup Name", "V1");
        EnsureButton(document, 2, "Save Backup");
        ScheduleSelector(document, UnifiedBackupScope.ControlsAndStationMarkdown);
        EnsureButton(document, 4, "Restore Backup");
    }

    /// <summary>Schedules a rebuild of the Backup list for the active scope.</summary>
    private void ScheduleSelector(GH_Document document, UnifiedBackupScope scope)
    {
        // Without a layout, nothing is scheduled and the flag stays clear, so a later solve can
        // retry.
        if (_selectorScheduled || !SliderFamilyCanvasService.TryGetLayout(document, out ProjectLayout layout)) return;
        _selectorScheduled = true;
        document.ScheduleSolution(1, scheduled =>
        {
            _selectorScheduled = false;
            EnsureSelector(scheduled, scope);
        });
    }

    /// <summary>Creates this component's Backup list when missing and repopulates it for the scope.</summary>
    private void EnsureSelector(GH_Document document, UnifiedBackupScope scope)
    {
        if (!SliderFamilyCanvasService.TryGetLayout(document, out ProjectLayout layout)) return;
        // Reuses the first value list already wired to input 3; otherwise it creates one tagged
        // with Marker(3).
        GH_ValueList? source = Params.Input[3].Sources.OfType<GH_ValueList>().FirstOrDefault();
        if (source is null)
            AddCompanion(document, 3, source = new GH_ValueList { Name = "Backup", NickName = "Backup", Description = Marker(3), ListMode = GH_ValueListMode.DropDown });
        PopulateSelector(source, layout, scope, string.Empty);
        _selectorScope = scope;
        // Expiring the list makes it send its new selection downstream.
        source.ExpireSolution(false);
    }

    /// <summary>Repopulates the Backup list of every Backup component in the document and expires
    /// it, so the list sends the new selection rather than the one before the refresh.</summary>
    private static void RefreshSelectors(GH_Document document, ProjectLayout layout, UnifiedBackupScope scope, string selected)
    {
        // Every Backup component in the document is refreshed with this scope and selection, not
        // only the one that ran the action.
        foreach (DaltaLorBackupComponent? component in document.Objects.OfType<DaltaLorBackupComponent>())
            if (component.Params.Input[3].Sources.OfType<GH_ValueList>().FirstOrDefault() is GH_ValueList list)
            {
                PopulateSelector(list, layout, scope, selected);
                list.ExpireSolution(false);
            }
    }

    private static void PopulateSelector(GH_ValueList list, ProjectLayout layout, UnifiedBackupScope scope, string selected)
    {
        list.ListItems.Clear();
        // The first entry sends a quoted empty string, which the restore path passes to Select to
        // pick the latest compatible backup. It is selected only when no ID is given.
        list.ListItems.Add(new GH_ValueListItem("<Latest compatible>", "\"\"") { Selected = string.IsNullOrWhiteSpace(selected) });
        foreach (UnifiedBackupEntry entry in UnifiedBackupStore.List(layout, scope))
            list.ListItems.Add(new GH_ValueListItem(entry.Manifest.DisplayName + " · " + ContentLabel(entry.Manifest.CapturedContent), "\"" + entry.Manifest.BackupId + "\"") { Selected = entry.Manifest.BackupId == selected });
    }

    private void EnsureValueList(GH_Document document, int index, string name, IReadOnlyList<string> items)
    {
        // Existing wiring is left alone, so a user's own source is never replaced.
        if (Params.Input[index].SourceCount > 0) return;
        var list = new GH_ValueList { Name = name, NickName = name, Description = Marker(index), ListMode = GH_ValueListMode.DropDown };
        list.ListItems.Clear();
        // Preselects the same scope that the Scope input uses by default.
        foreach (string item in items) list.ListItems.Add(new GH_ValueListItem(item, "\"" + item + "\"") { Selected = item == "Controls + Station .md" });
        AddCompanion(document, index, list);
    }
    private void EnsurePanel(GH_Document document, int index, string name, string value)
    {
        if (Params.Input[index].SourceCount > 0) return;
        var panel = new GH_Panel { Name = name, NickName = name, Description = Marker(index) };
        panel.SetUserText(value);
        AddCompanion(document, index, panel);
    }
    private void EnsureButton(GH_Document document, int index, string name)
    {
        if (Params.Input[index].SourceCount == 0)
            AddCompanion(document, index, new GH_ButtonObject { Name = name, NickName = name, Description = Marker(index) });
    }
    private void AddCompanion(GH_Document document, int index, IGH_Param source)
    {
        source.CreateAttributes();
        document.AddObject(source, false, int.MaxValue);
        Params.Input[index].AddSource(source);
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }
    /// <summary>
    /// For index 3 this yields "DaltaLor backup-ui:&lt;instance guid&gt;:3", which is the form
    /// RemovedFromDocument matches.
    /// </summary>
    private string Marker(int index) => $"{MarkerPrefix}{InstanceGuid:D}:{index}";
    /// <summary>
    /// Creates the parent folder, writes to a uniquely suffixed temp file beside the target, then
    /// moves it over the target, so the target is only replaced after the new bytes are fully
    /// written.
    /// </summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp." + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(temp, bytes); File.Move(temp, path, true);
    }
    /// <summary>
    /// Matching is exact and case-sensitive after trimming: "Controls" maps to Controls, but
    /// "controls" falls through to the combined scope.
    /// </summary>
    private static UnifiedBackupScope ParseScope(string value) => value.Trim() switch
    {
        "Controls" => UnifiedBackupScope.Controls,
        "Station .md" => UnifiedBackupScope.StationMarkdown,
        "Full Project" => UnifiedBackupScope.FullProject,
        _ => UnifiedBackupScope.ControlsAndStationMarkdown
    };
    /// <summary>
    /// Any value not listed, including the initial cast of -1, is labelled "Full Project".
    /// </summary>
    private static string ScopeLabel(UnifiedBackupScope scope) => scope switch
    {
        UnifiedBackupScope.Controls => "Controls",
        UnifiedBackupScope.StationMarkdown => "Station .md",
        UnifiedBackupScope.ControlsAndStationMarkdown => "Controls + Station .md",
        _ => "Full Project"
    };
    /// <summary>
    /// The FullProject flag wins. Exactly Controls plus StationMarkdown gives the combined label.
    /// Otherwise the Controls flag decides, and content without it, including no flags, reads as
    /// Station .md.
    /// </summary>
    private static string ContentLabel(UnifiedBackupContent content)
    {
        if (content.HasFlag(UnifiedBackupContent.FullProject)) return "Full Project";
        if (content == (UnifiedBackupContent.Controls | UnifiedBackupContent.StationMarkdown)) return "Controls + Station .md";
        return content.HasFlag(UnifiedBackupContent.Controls) ? "Controls" : "Station .md";
    }
    /// <summary>
    /// Leaves _itemCount and _backupPath untouched, so their outputs keep the last successful
    /// values.
    /// </summary>
    private void Fail(string message) { _success = false; _report = message; AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message); }
}
