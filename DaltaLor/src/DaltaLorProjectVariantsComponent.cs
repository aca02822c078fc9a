/*
 * Saves, applies and compares named project parameter variants through VariantStore, inside a
 * project layout derived from the saved Grasshopper document path. SolveInstance reads the inputs
 * and turns rising edges of the Save and Apply booleans into one deferred action run in a
 * scheduled solution. It also recomputes the variant list and a comparison on every solve. When
 * the component is added, it wires buttons, panels and drop-down value lists to its unconnected
 * inputs and panels to its Report and Diff outputs, and tags each with a Description marker
 * holding its instance GUID. Those markers let the component find the value lists it owns, rebuild
 * them when the manifest signature changes, and delete exclusively owned companions when it is
 * removed. Three flags keep each kind of scheduled callback from being queued twice before it
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DaltaLor.Core;

namespace DaltaLor;

public sealed class DaltaLorProjectVariantsComponent : GH_Component
{
    /// <summary>
    /// Last seen Save value. Together with _previousApplyTrigger it lets SolveInstance act only on
    /// a false-to-true transition, so a button held at true does not repeat the action on every
    /// solve.
    /// </summary>
    private bool _previousSaveTrigger;
    private bool _previousApplyTrigger;
    /// <summary>
    /// True while a save or apply callback is pending. It blocks a second scheduling, keeps
    /// comparison summaries from replacing the report, and switches the component Message.
    /// </summary>
    private bool _actionScheduled;
    /// <summary>
    /// Prevents companion UI creation from being queued more than once before the pending callback
    /// runs.
    /// </summary>
    private bool _companionUiScheduled;
    /// <summary>
    /// Prevents more than one value-list refresh from being queued before the pending callback
    /// runs.
    /// </summary>
    private bool _variantListRefreshScheduled;
    private bool _lastSuccess;
    /// <summary>
    /// Joined manifest text last pushed into the owned value lists. ScheduleVariantListRefresh
    /// compares against it to skip redundant rebuilds.
    /// </summary>
    private string _variantListSignature = string.Empty;
    /// <summary>
    /// Kept across solves, so the File output still shows the last resolved or saved variant when a
    /// later solve produces no comparison.
    /// </summary>
    private string _lastVariantFilePath = string.Empty;
    /// <summary>
    /// SolveInstance tests for this exact text to decide whether a comparison summary may replace
    /// the report. The literal there must change together with this one.
    /// </summary>
    private string _lastReport = "No project variant action requested yet.";

    public DaltaLorProjectVariantsComponent()
        : base(
            "DaltaLor Project Variants (Legacy)",
            "GL Variants",
            "Legacy compatibility wrapper for named project parameter variants. Use GL Parameters as the central project workflow.",
            "DaltaLor",
            "Project")
    {
    }

    /// <summary>
    /// Grasshopper identifies saved instances by this GUID, so changing it stops existing documents
    /// from loading this component.
    /// </summary>
    public override Guid ComponentGuid => new("D0F5EA53-50D2-4E5A-8D54-E34A958415B3");

    protected override Bitmap Icon => DaltaLorIcons.ProjectVariants;
    /// <summary>
    /// Hidden exposure keeps the component off the toolbar while documents that already contain it
    /// still load it.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    /// <summary>
    /// Companion objects are created later in a scheduled solution via ScheduleCompanionUi, not
    /// during this call.
    /// </summary>
    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        ScheduleCompanionUi(document);
    }

    /// <summary>
    /// Runs before the base removal. Only companions whose every recipient is this component are
    /// deleted.
    /// </summary>
    public override void RemovedFromDocument(GH_Document document)
    {
        RemoveExclusiveCompanionUi(document);
        base.RemovedFromDocument(document);
    }

    /// <summary>
    /// Inputs 0 to 7 are addressed by index in SolveInstance, EnsureCompanionUi and the value-list
    /// helpers, so reordering them means updating all of those.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBooleanParameter("Save Variant", "Save", "Save one named parameter variant on the rising edge.", GH_ParamAccess.item, false);
        pManager.AddTextParameter("Variant Name", "Name", "Human-readable variant name. Empty creates a timestamped project name.", GH_ParamAccess.item, string.Empty);
        pManager.AddTextParameter("Description", "Description", "Optional design intent or change description.", GH_ParamAccess.item, string.Empty);
        pManager.AddBooleanParameter("Apply Variant", "Apply", "Apply the selected variant on the rising edge.", GH_ParamAccess.item, false);
        pManager.AddTextParameter("Variant", "Variant", "Variant ID, exact name or file name. Empty selects the latest registered variant.", GH_ParamAccess.item, string.Empty);
        pManager.AddTextParameter("Parameter Keys", "Parameters", "Optional partial-variant filter. Use parameterId or instanceGuid::parameterId; empty includes all parameters.", GH_ParamAccess.list);
        pManager.AddTextParameter("Tags", "Tags", "Optional semantic tag filter. Multiple tags are alternatives; combined with Parameter Keys using AND.", GH_ParamAccess.list);
        pManager.AddTextParameter("Compare To Variant", "Compare To", "Optional baseline variant ID, name or file. Empty compares the selected variant against the current station.md defaults.", GH_ParamAccess.item, string.Empty);
        // Only the two filter lists and Compare To are optional. The other inputs fall back to the
        // defaults given above.
        pManager[5].Optional = true;
        pManager[6].Optional = true;
        pManager[7].Optional = true;
    }

    /// <summary>
    /// Output order matches the SetData indexes in SolveInstance, and EnsureCompanionUi attaches
    /// report panels to outputs 3 and 4.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBooleanParameter("Success", "Success", "True when the latest save or apply action succeeded.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Variant Count", "Count", "Number of registered project variants.", GH_ParamAccess.item);
        pManager.AddTextParameter("Variant File", "File", "Resolved or newly saved variant file.", GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "Report", "Latest save/apply result and current comparison summary.", GH_ParamAccess.item);
        pManager.AddTextParameter("Difference", "Diff", "Parameter-level comparison against current station.md defaults or an optional second stored variant.", GH_ParamAccess.list);
        pManager.AddTextParameter("Variants", "Variants", "Registered variants with stable IDs and timestamps.", GH_ParamAccess.list);
    }

    /// <summary>
    /// Each solve reads inputs, possibly schedules an action, then lists variants, builds the
    /// comparison and writes every output. Success and Report come from fields, so they keep
    /// showing the last action's result.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess dataAccess)
    {
        var save = false;
        var variantName = string.Empty;
        var description = string.Empty;
        var apply = false;
        var variantReference = string.Empty;
        var parameterKeyValues = new List<string>();
        var tagValues = new List<string>();
        var compareReference = string.Empty;
        dataAccess.GetData(0, ref save);
        dataAccess.GetData(1, ref variantName);
        dataAccess.GetData(2, ref description);
        dataAccess.GetData(3, ref apply);
        dataAccess.GetData(4, ref variantReference);
        dataAccess.GetDataList(5, parameterKeyValues);
        dataAccess.GetDataList(6, tagValues);
        dataAccess.GetData(7, ref compareReference);
        // The filters are split, trimmed and de-duplicated here, so later code sees one clean
        // selection.
        var selection = BuildSelection(parameterKeyValues, tagValues);

        var document = OnPingDocument();
        // Rising-edge test. If Save is true on two consecutive solves, the first gives true &&
        // !false and requests a save, the second gives true && !true and requests nothing.
        var saveRequested = save && !_previousSaveTrigger;
        var applyRequested = apply && !_previousApplyTrigger;
        // Both previous values are updated before any decision, so even a rejected simultaneous
        // trigger consumes its edges and will not fire again until reset.
        _previousSaveTrigger = save;
        _previousApplyTrigger = apply;

        // If both edges rise in one solve, neither action runs and an error is reported.
        if (saveRequested && applyRequested)
        {
            _lastSuccess = false;
            _lastReport = "Save Variant and Apply Variant cannot be triggered in the same solution.";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _lastReport);
        }
        else if (document is not null && (saveRequested || applyRequested))
        {
            // With no document nothing happens. An unsaved document reaches ScheduleAction, which
            // reports the error.
            ScheduleAction(document, saveRequested, variantName, description, variantReference, selection);
        }

        // These defaults make the outputs a count of 0 and empty lists whenever no layout can be
        // resolved.
        var variants = Array.Empty<ProjectVariantManifestEntry>();
        var differences = new List<string>();
        // TryGetLayout also runs the project bootstrap, so this happens on every solve of a saved
        // document.
        if (TryGetLayout(document, out var layout))
        {
            try
            {
                variants = VariantStore.ListProjectVariants(layout).ToArray();
                // A rebuild of the value lists is queued only when the manifest signature has
                // changed.
                ScheduleVariantListRefresh(document, layout, variants);
                if (variants.Length > 0)
                {
                    if (string.IsNullOrWhiteSpace(compareReference))
                    {
                        // CompareToProject receives the selection as is. CompareVariants below
                        // receives null when the selection is empty.
                        var comparison = VariantStore.CompareToProject(layout, variantReference, selection);
                        _lastVariantFilePath = comparison.VariantFilePath;
                        differences.Add($"COMPARE | current project -> selected '{comparison.VariantName}'");
                        differences.AddRange(comparison.Entries.Select(entry => entry.BuildReportLine()));
                        // The summary replaces only the initial placeholder and only when no
                        // action is pending. Once a save or apply report exists, it persists
                        // across solves.
                        if (!_actionScheduled && _lastReport == "No project variant action requested yet.")
                        {
                            _lastReport = $"Selected '{comparison.VariantName}': " +
                                          $"{comparison.CurrentCount} current, {comparison.ChangedCount} changed, {comparison.MissingCount} missing parameter(s).";
                        }
                    }
                    else
                    {
                        // Argument order is baseline first, then selected. The diff header below
                        // reads baseline to selected.
                        var comparison = VariantStore.CompareVariants(
                            layout,
                            compareReference,
                            variantReference,
                            selection.IsEmpty ? null : selection);
                        _lastVariantFilePath = comparison.SelectedVariantFilePath;
                        differences.Add($"COMPARE | baseline '{comparison.BaselineVariantName}' -> selected '{comparison.SelectedVariantName}'");
                        differences.AddRange(comparison.Entries.Select(entry => entry.BuildReportLine()));
                        if (!_actionScheduled && _lastReport == "No project variant action requested yet.")
                        {
                            _lastReport = $"Compared '{comparison.SelectedVariantName}' to '{comparison.BaselineVariantName}': " +
                                          $"{comparison.SameCount} same, {comparison.ChangedCount} changed, {comparison.MissingCount} missing parameter(s).";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Listing or comparison failures surface only as a Diff line, not as a runtime
                // message. If listing succeeded before the exception, Count still reflects it.
                differences.Add($"Variant comparison unavailable: {ex.Message}");
            }
        }

        dataAccess.SetData(0, _lastSuccess);
        dataAccess.SetData(1, variants.Length);
        dataAccess.SetData(2, _lastVariantFilePath);
        dataAccess.SetData(3, _lastReport);
        dataAccess.SetDataList(4, differences);
        dataAccess.SetDataList(5, variants.Select(BuildVariantListLine));
        // Once the scheduled callback clears _actionScheduled and expires the component, the
        // message reverts to the variant count.
        Message = _actionScheduled ? "Variant action scheduled" : $"{variants.Length} variant(s)";
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        Menu_AppendItem(menu, "Refresh variant selection list", (_, _) => RefreshVariantListFromMenu());
        // The Open item is enabled only when the layout resolves and the variants directory
        // exists. This is checked when the menu is built, and resolving the layout also bootstraps
        // the project.
        Menu_AppendItem(menu, "Open variants folder", (_, _) => OpenVariantsFolder(), TryGetLayout(OnPingDocument(), out var layout) && Directory.Exists(layout.VariantsDirectory));
    }

    /// <summary>
    /// Defers the save or apply into a scheduled solution. All arguments are captured now, so input
    /// edits made after the trigger are not seen by the callback.
    /// </summary>
    private void ScheduleAction(
        GH_Document document,
        bool save,
        string variantName,
        string description,
        string variantReference,
        VariantSelection selection)
    {
        // Only one action can be pending. A trigger arriving meanwhile is dropped, and its edge
        // has already been consumed.
        if (_actionScheduled)
        {
            return;
        }

        if (!TryGetLayout(document, out var layout))
        {
            _lastSuccess = false;
            _lastReport = "Save the Grasshopper document before using project variants.";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _lastReport);
            return;
        }

        // The flag is set before scheduling, so solves that run before the callback cannot queue a
        // second action.
        _actionScheduled = true;
        document.ScheduleSolution(1, scheduledDocument =>
        {
            // Cleared first, so an exception in the action does not leave scheduling blocked.
            _actionScheduled = false;
            try
            {
                if (save)
                {
                    SaveVariant(scheduledDocument, layout, variantName, description, selection);
                }
                else
                {
                    ApplyVariant(scheduledDocument, layout, variantReference, selection);
                }

                // Storing the new signature after updating the lists stops
                // ScheduleVariantListRefresh from queuing the same rebuild again.
                var variants = VariantStore.ListProjectVariants(layout);
                UpdateOwnedVariantValueLists(layout, variants);
                _variantListSignature = BuildVariantListSignature(variants);
            }
            catch (Exception ex)
            {
                // Catches failures from save, apply and the list refresh alike, and turns them
                // into a failed report.
                _lastSuccess = false;
                _lastReport = "Variant action failed: " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _lastReport);
            }

            // Expiring without recomputing lets the scheduled solution produce fresh outputs from
            // the updated fields.
            ExpireSolution(false);
        });
    }

    private void SaveVariant(
        GH_Document document,
        ProjectLayout layout,
        string variantName,
        string description,
        VariantSelection selection)
    {
        // Stations are ordered by instance GUID, so the sync order does not depend on document
        // object order.
        var stations = GetStations(document);
        // Each station first writes its current inputs into project defaults, so the saved variant
        // captures live values. ToArray forces every sync to run before saving.
        var syncSummaries = stations
            .Select(station => station.SyncCurrentInputDefaultsForProject())
            .ToArray();
        var uiUpdatedCount = syncSummaries.Sum(summary => summary.AutoUiUpdatedCount);
        var liveUpdatedCount = syncSummaries.Sum(summary => summary.ManualLiveUpdatedCount);
        var skippedCount = syncSummaries.Sum(summary => summary.ManualLiveSkippedCount);
        // Manual-skipped values are reported but not counted as synchronized.
        var syncedCount = uiUpdatedCount + liveUpdatedCount;

        var effectiveName = string.IsNullOrWhiteSpace(variantName)
            ? $"{Path.GetFileNameWithoutExtension(layout.GrasshopperDocumentPath)} Variant {DateTime.Now:yyyy-MM-dd HH-mm-ss}"
            : variantName.Trim();
        var variantPath = VariantStore.CreateAndSaveFromProject(
            layout,
            effectiveName,
            description,
            selection: selection.IsEmpty ? null : selection);
        // Reloading the saved file makes the report use the stored name and entry count rather
        // than the requested ones.
        var variant = VariantStore.Load(variantPath);
        _lastVariantFilePath = variantPath;
        _lastSuccess = true;
        _lastReport = $"Saved variant '{variant.VariantName}' with {variant.Entries.Count} parameter(s); " +
                    $"synchronized {syncedCount} current value(s) from {stations.Count} station(s) " +
                    $"({uiUpdatedCount} auto UI, {liveUpdatedCount} manual live; {skippedCount} manual skipped).";
        // The report becomes a warning only when some manual values were skipped. A plain save
        // raises no message.
        if (skippedCount > 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _lastReport);
        }
    }

    private void ApplyVariant(GH_Document document, ProjectLayout layout, string variantReference, VariantSelection selection)
    {
        // The variant is applied at project level first. Connected source controls are then
        // updated, and finally each station reloads.
        var application = VariantStore.ApplyFromProjectManifest(layout, variantReference, selection.IsEmpty ? null : selection);
        var sourceUpdate = DaltaLorVariantSourceUpdater.Apply(document, application.SelectedEntries);
        var stations = GetStations(document);
        // Count runs the reload on every station and counts failures. With 3 stations and 1
        // failure, the report reads "reloaded 2/3" and Success is false.
        var failedReloads = stations.Count(station => !station.ReloadFromProjectControl(document));
        _lastVariantFilePath = application.VariantFilePath;
        _lastSuccess = failedReloads == 0;
        _lastReport = $"Applied variant '{application.VariantName}': {application.UpdatedParameterCount} parameter(s) in {application.UpdatedStationCount} station(s); " +
                    $"updated {sourceUpdate.UpdatedCount} connected control(s), {sourceUpdate.UnchangedCount} already current, {sourceUpdate.SkippedCount} skipped; " +
                    $"reloaded {stations.Count - failedReloads}/{stations.Count} station(s).";
        // Each warning from the source updater is passed on separately.
        foreach (var warning in sourceUpdate.Warnings)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
        }

        if (failedReloads > 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _lastReport);
        }
    }

    private void ScheduleCompanionUi(GH_Document document)
    {
        if (_companionUiScheduled)
        {
            return;
        }

        _companionUiScheduled = true;
        // The callback creates any missing companions, then fills the value lists and records the
        // signature so no extra refresh follows.
        document.ScheduleSolution(1, scheduledDocument =>
        {
            _companionUiScheduled = false;
            EnsureCompanionUi(scheduledDocument);
            if (TryGetLayout(scheduledDocument, out var layout))
            {
                var variants = VariantStore.ListProjectVariants(layout);
                UpdateOwnedVariantValueLists(layout, variants);
                _variantListSignature = BuildVariantListSignature(variants);
            }
            ExpireSolution(false);
        });
    }

    /// <summary>
    /// Refreshes the component's attribute layout before output panels are positioned relative to
    /// it. Each input or output receives a companion only when it has no connection yet.
    /// </summary>
    private void EnsureCompanionUi(GH_Document document)
    {
        Attributes?.PerformLayout();
        EnsureCompanionSource(document, 0, () => CreateButton(0, "Save DaltaLor Variant", "Save Variant"));
        EnsureCompanionSource(document, 1, () => CreatePanel(1, "Variant Name", "Name"));
        EnsureCompanionSource(document, 2, () => CreatePanel(2, "Variant Description", "Description"));
        EnsureCompanionSource(document, 3, () => CreateButton(3, "Apply DaltaLor Variant", "Apply Variant"));
        EnsureCompanionSource(document, 4, () => CreateVariantValueList(4, "Project Variant", "Variant", "<Latest variant>"));
        EnsureCompanionSource(document, 5, () => CreatePanel(5, "Parameter Keys", "Parameter Filter"));
        EnsureCompanionSource(document, 6, () => CreatePanel(6, "Semantic Tags", "Tag Filter"));
        EnsureCompanionSource(document, 7, () => CreateVariantValueList(7, "Compare To Variant", "Compare To", "<Current project>"));
        EnsureCompanionOutputPanel(document, 3, laneIndex: 0, laneCount: 2, "Variant Report", "Variant Report");
        EnsureCompanionOutputPanel(document, 4, laneIndex: 1, laneCount: 2, "Variant Difference", "Variant Diff");
    }

    /// <summary>
    /// The factory runs only when the input has no sources, so user-wired sources are never
    /// replaced.
    /// </summary>
    private void EnsureCompanionSource(GH_Document document, int inputIndex, Func<IGH_Param> createSource)
    {
        var input = Params.Input[inputIndex];
        if (input.SourceCount > 0)
        {
            return;
        }

        var source = createSource();
        source.CreateAttributes();
        document.AddObject(source, false);
        input.AddSource(source);
        // A canvas layout pass is scheduled after each added companion.
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    private IGH_Param CreateButton(int inputIndex, string name, string nickname)
    {
        var button = new GH_ButtonObject
        {
            Name = name,
            NickName = nickname,
            Description = BuildCompanionMarker(inputIndex)
        };
        return button;
    }

    private void EnsureCompanionOutputPanel(GH_Document document, int outputIndex, int laneIndex, int laneCount, string name, string nickname)
    {
        var output = Params.Output[outputIndex];
        // Any existing recipient on the output suppresses the panel, whatever that recipient is.
        if (output.Recipients.Count > 0)
        {
            return;
        }

        var panel = new GH_Panel
        {
            Name = name,
            NickName = nickname,
            Description = BuildCompanionOutputMarker(outputIndex)
        };
        panel.CreateAttributes();
        // Places the panel in lane laneIndex of laneCount relative to this component.
        panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(this, laneIndex, laneCount, 360f, 180f);
        document.AddObject(panel, false);
        panel.AddSource(output);
    }

    private IGH_Param CreatePanel(int inputIndex, string name, string nickname)
    {
        var panel = new GH_Panel
        {
            Name = name,
            NickName = nickname,
            Description = BuildCompanionMarker(inputIndex)
        };
        // The panel starts with no text, so the input receives empty text until the user types.
        panel.SetUserText(string.Empty);
        return panel;
    }

    private IGH_Param CreateVariantValueList(int inputIndex, string name, string nickname, string emptyLabel)
    {
        var valueList = new GH_ValueList
        {
            Name = name,
            NickName = nickname,
            Description = BuildCompanionMarker(inputIndex),
            ListMode = GH_ValueListMode.DropDown
        };
        valueList.ListItems.Clear();
        // The placeholder's expression is a quoted empty text, so selecting it sends empty text.
        // SolveInstance reads that as no variant reference or no compare variant.
        valueList.ListItems.Add(new GH_ValueListItem(emptyLabel, "\"\"") { Selected = true });
        return valueList;
    }

    private void ScheduleVariantListRefresh(
        GH_Document document,
        ProjectLayout layout,
        IReadOnlyList<ProjectVariantManifestEntry> variants)
    {
        var signature = BuildVariantListSignature(variants);
        // Skipped when a refresh is already pending or the manifest is unchanged.
        if (_variantListRefreshScheduled || signature.Equals(_variantListSignature, StringComparison.Ordinal))
        {
            return;
        }

        // With no owned value lists nothing is scheduled and the signature stays old, so this
        // check repeats on later solves.
        if (FindOwnedVariantValueLists().Count == 0)
        {
            return;
        }

        _variantListRefreshScheduled = true;
        // The lists are modified in a scheduled solution using the manifest captured now.
        document.ScheduleSolution(1, _ =>
        {
            _variantListRefreshScheduled = false;
            UpdateOwnedVariantValueLists(layout, variants);
            _variantListSignature = signature;
            ExpireSolution(false);
        });
    }

    private void UpdateOwnedVariantValueLists(ProjectLayout layout, IReadOnlyList<ProjectVariantManifestEntry> variants)
    {
        UpdateOwnedVariantValueList(inputIndex: 4, emptyLabel: "<Latest variant>", variants);
        UpdateOwnedVariantValueList(inputIndex: 7, emptyLabel: "<Current project>", variants);
    }

    /// <summary>
    /// Rebuilds one owned list from the manifest and keeps the current choice by matching its
    /// expression.
    /// </summary>
    private void UpdateOwnedVariantValueList(
        int inputIndex,
        string emptyLabel,
        IReadOnlyList<ProjectVariantManifestEntry> variants)
    {
        var valueList = FindOwnedVariantValueList(inputIndex);
        if (valueList is null)
        {
            return;
        }

        // If no item is selected, the placeholder's quoted empty text is treated as the choice.
        var selectedExpression = valueList.ListItems.FirstOrDefault(item => item.Selected)?.Expression ?? "\"\"";
        valueList.ListItems.Clear();
        valueList.ListItems.Add(new GH_ValueListItem(emptyLabel, "\"\"") { Selected = selectedExpression == "\"\"" });

        foreach (var variant in variants)
        {
            // Timestamps that parse are shown in local time as yyyy-MM-dd HH:mm. Unparsable values
            // are shown unchanged.
            var localTimestamp = DateTimeOffset.TryParse(variant.CreatedAtUtc, out var parsedTimestamp)
                ? parsedTimestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : variant.CreatedAtUtc;
            // Each item's expression is the quoted variant ID, so a choice survives a rename as
            // long as the ID stays the same.
            var expression = "\"" + variant.VariantId + "\"";
            valueList.ListItems.Add(new GH_ValueListItem(
                $"{variant.VariantName} | {localTimestamp} | {variant.EntryCount} parameter(s)",
                expression)
            {
                Selected = expression.Equals(selectedExpression, StringComparison.Ordinal)
            });
        }

        // If the previously chosen variant is no longer listed, selection falls back to the
        // placeholder at index 0.
        if (!valueList.ListItems.Any(item => item.Selected))
        {
            valueList.ListItems[0].Selected = true;
        }

        // Expiring the list makes downstream objects, this component included, pick up the new
        // selection.
        valueList.ExpireSolution(false);
    }

    private IReadOnlyList<GH_ValueList> FindOwnedVariantValueLists()
    {
        // Yields zero, one or two lists, depending on which of inputs 4 and 7 have owned value
        // lists.
        return new IGH_Param?[] { FindOwnedVariantValueList(4), FindOwnedVariantValueList(7) }
            .OfType<GH_ValueList>()
            .ToArray();
    }

    /// <summary>
    /// Only a source whose Description exactly matches this instance's marker counts as owned.
    /// Other value lists wired to the input are never rewritten.
    /// </summary>
    private GH_ValueList? FindOwnedVariantValueList(int inputIndex)
    {
        return Params.Input[inputIndex].Sources
            .OfType<GH_ValueList>()
            .FirstOrDefault(valueList => valueList.Description.Equals(BuildCompanionMarker(inputIndex), StringComparison.Ordinal));
    }

    private string BuildCompanionMarker(int inputIndex)
    {
        // The marker ties a companion to this component instance and input index, for example
        // "DaltaLor variant-ui:<guid>:4". Removal and ownership lookups match on its exact
        // ordinal text.
        return $"DaltaLor variant-ui:{InstanceGuid:D}:{inputIndex}";
    }

    private string BuildCompanionOutputMarker(int outputIndex)
    {
        // The "output:" segment keeps output markers distinct from input markers while sharing the
        // prefix that removal matches.
        return $"DaltaLor variant-ui:{InstanceGuid:D}:output:{outputIndex}";
    }

    private void RemoveExclusiveCompanionUi(GH_Document document)
    {
        // The prefix matches both input and output markers of this instance only.
        var markerPrefix = $"DaltaLor variant-ui:{InstanceGuid:D}:";
        foreach (var source in document.Objects
                     .OfType<IGH_Param>()
                     .Where(source => source.Description.StartsWith(markerPrefix, StringComparison.Ordinal))
                     .ToArray())
        {
            // A companion also wired to another object is kept. One with no recipients passes All
            // and is removed.
            if (source.Recipients.All(recipient => ReferenceEquals(recipient.Attributes?.GetTopLevel?.DocObject, this)))
            {
                document.RemoveObject(source, false);
            }
        }
    }

    private void RefreshVariantListFromMenu()
    {
        if (!TryGetLayout(OnPingDocument(), out var layout))
        {
            return;
        }

        var variants = VariantStore.ListProjectVariants(layout);
        UpdateOwnedVariantValueLists(layout, variants);
        _variantListSignature = BuildVariantListSignature(variants);
        // Unlike the scheduled callbacks, this recomputes immediately.
        ExpireSolution(true);
    }

    private void OpenVariantsFolder()
    {
        if (!TryGetLayout(OnPingDocument(), out var layout) || !Directory.Exists(layout.VariantsDirectory))
        {
            return;
        }

        try
        {
            // Shell execution lets the operating system open the directory in its file browser.
            // Any failure becomes a warning.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = layout.VariantsDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not open variants folder: " + ex.Message);
        }
    }

    private static VariantSelection BuildSelection(IEnumerable<string> parameterKeys, IEnumerable<string> tags)
    {
        return new VariantSelection
        {
            ParameterKeys = NormalizeFilterValues(parameterKeys),
            Tags = NormalizeFilterValues(tags)
        };
    }

    /// <summary>
    /// Entries are split on commas, semicolons and line breaks, trimmed, and de-duplicated ignoring
    /// case. For example ["a, b", "B;c", " "] gives a, b, c. Null entries count as empty.
    /// </summary>
    private static IReadOnlyList<string> NormalizeFilterValues(IEnumerable<string> values)
    {
        return values
            .SelectMany(value => (value ?? string.Empty).Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Succeeds only for a document saved to a path. Every success also runs the project bootstrap,
    /// and on failure the layout is left at default.
    /// </summary>
    private static bool TryGetLayout(GH_Document? document, out ProjectLayout layout)
    {
        layout = default!;
        if (document is null || !document.IsFilePathDefined || string.IsNullOrWhiteSpace(document.FilePath))
        {
            return false;
        }

        layout = ProjectLayout.FromDocument(document.FilePath, Guid.Empty);
        DaltaLorProjectBootstrap.Ensure(layout);
        return true;
    }

    private static IReadOnlyList<DaltaLorStationComponent> GetStations(GH_Document document)
    {
        // Ordering by instance GUID keeps station processing and report counts in a stable order.
        return document.Objects
            .OfType<DaltaLorStationComponent>()
            .OrderBy(station => station.InstanceGuid)
            .ToArray();
    }

    private static string BuildVariantListLine(ProjectVariantManifestEntry variant)
    {
        // The Variants output shows the raw stored timestamp, unlike the local time shown in the
        // value lists.
        return $"{variant.VariantName} | {variant.VariantId} | {variant.EntryCount} parameter(s) | {variant.CreatedAtUtc}";
    }

    /// <summary>
    /// The signature changes when any variant's ID, name, entry count or timestamp changes, or when
    /// their order changes.
    /// </summary>
    private static string BuildVariantListSignature(IEnumerable<ProjectVariantManifestEntry> variants)
    {
        return string.Join(
            "|",
            variants.Select(variant => $"{variant.VariantId}:{variant.VariantName}:{variant.EntryCount}:{variant.CreatedAtUtc}"));
    }
}
