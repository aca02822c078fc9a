/*
 * Grasshopper component that reports which DaltaLor station components on the canvas need a
 * reload, searches the project parameter catalog and reloads stations in the order a dependency
 * planner returns. Each solve reads five inputs, collects station statuses, builds a preview
 * reload plan and a search report, and writes ten outputs. A rising edge on the Reload input, or a
 * context-menu item, schedules a separate solution that rebuilds the plan and reloads its targets.
 * Dependency planning needs a saved document and a project manifest; without them the requested
 * stations are reloaded in GUID order with a warning. When added to a document the component
 * schedules creation of a companion button, toggles and panels, tagged by description markers that
 * hold this instance's GUID, and removes them again with itself unless something else consumes
 * them.
 */
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using System.Collections.Immutable;
using System.Drawing;
using System.Windows.Forms;
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>
/// Monitors DaltaLor station files and recomputes affected programmable stations in dependency order.
/// </summary>
public sealed class DaltaLorProjectControlComponent : GH_Component
{
    /// <summary>
    /// Last Reload input value seen, used for edge detection: a reload runs only when the input
    /// goes from false to true, so a held true value triggers once and a button press (true, then
    /// false) also triggers once.
    /// </summary>
    private bool _previousReloadTrigger;
    /// <summary>
    /// True from the moment a project reload is scheduled until its callback starts; while it is
    /// set, further reload requests are dropped and the component message says a reload is
    /// scheduled.
    /// </summary>
    private bool _reloadScheduled;
    /// <summary>
    /// Keeps companion UI setup from being queued twice before the scheduled callback runs.
    /// </summary>
    private bool _companionUiScheduled;
    /// <summary>
    /// Summary of the latest reload callback, shown on the Last Action output; it is replaced only
    /// when a scheduled reload actually runs.
    /// </summary>
    private string _lastAction = "No project reload requested yet.";

    public DaltaLorProjectControlComponent()
        : base(
            "DaltaLor Project Control",
            "GL Project",
            "Reports station file changes, searches the semantic parameter catalog and reloads stations in dependency order.",
            "DaltaLor",
            "Project")
    {
    }

    /// <summary>
    /// Grasshopper identifies this component type by this GUID in saved documents, so changing it
    /// stops existing files from finding the component.
    /// </summary>
    public override Guid ComponentGuid => new("8CB8250E-F9B5-4AA0-B97E-A00D028A1BEC");
    protected override Bitmap Icon => DaltaLorIcons.ProjectControl;
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Companion UI is created in a later scheduled solution through ScheduleCompanionUi, not
        // immediately here.
        ScheduleCompanionUi(document);
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // Companion objects created for this instance are removed before the base class handles
        // the removal.
        RemoveExclusiveCompanionUi(document);
        base.RemovedFromDocument(document);
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // Input indices 0 to 4 are fixed: SolveInstance reads them by index and EnsureCompanionUi
        // attaches companions to the same indices, so reordering inputs means updating both.
        pManager.AddBooleanParameter("Reload", "Reload", "Reload on the rising edge of this Boolean input.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Changed Only", "Changed", "When true, reload only stations whose station.md differs from the last successful load.", GH_ParamAccess.item, true);
        pManager.AddBooleanParameter("Include Dependents", "Dependents", "Also reload stations that transitively depend on changed stations, ordered upstream to downstream.", GH_ParamAccess.item, true);
        pManager.AddTextParameter("Parameter Search", "Search", "Search stable IDs, semantic labels, names, tags, descriptions, units, types and dependencies in the project parameter catalog.", GH_ParamAccess.item, string.Empty);
        pManager.AddBooleanParameter("Include Panels In Slider Family", "Panels", "When true, Panels are included by GL All Sliders and GL Slider Group.", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        // Output indices are written by position in SolveInstance and reused by EnsureCompanionUi
        // for panel wiring (2, 3, 5, 6, 8, 9) and for the guide panel (7).
        pManager.AddIntegerParameter("Stations", "Stations", "Number of DaltaLor stations on the current canvas.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Reload Pending", "Pending", "Number of stations that require a reload.", GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "Report", "One project status line per station.", GH_ParamAccess.list);
        pManager.AddTextParameter("Last Action", "Action", "Result of the latest project-wide reload request.", GH_ParamAccess.item);
        pManager.AddBooleanParameter("All Current", "Current", "True when every station matches its last successfully loaded station.md.", GH_ParamAccess.item);
        pManager.AddTextParameter("Reload Plan", "Plan", "Dependency-aware order for the next reload request plus any dependency warnings.", GH_ParamAccess.list);
        pManager.AddTextParameter("Parameter Matches", "Matches", "Ranked semantic parameter search results with stable keys, defaults, tags and dependencies.", GH_ParamAccess.list);
        pManager.AddTextParameter("Explanation & Status", "Guide", "What this component does, its current state and the next useful action.", GH_ParamAccess.item);
        pManager.AddTextParameter("Agent Start Here Info", "Agent Start Here Info", "Short instructions for starting an external file-capable agent with the automatically attached prompt Panel below.", GH_ParamAccess.item);
        pManager.AddTextParameter("Agent Start Prompt", "Agent Start Prompt", "Short shared prompt for starting any file-capable agent at the exact current DaltaLor project root.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess dataAccess)
    {
        // Every later step needs the document; without one the outputs stay unset.
        var document = OnPingDocument();
        if (document is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Grasshopper document is unavailable.");
            return;
        }

        // These defaults mirror the registered input defaults and are kept if GetData supplies no
        // value.
        var reloadTrigger = false;
        var changedOnly = true;
        var includeDependents = true;
        var parameterSearch = string.Empty;
        var includePanelsInSliderFamily = false;

        dataAccess.GetData(0, ref reloadTrigger);
        dataAccess.GetData(1, ref changedOnly);
        dataAccess.GetData(2, ref includeDependents);
        dataAccess.GetData(3, ref parameterSearch);
        dataAccess.GetData(4, ref includePanelsInSliderFamily);
        // Static setting written on every solve, so the Panels value of whichever control
        // component solved last is the one in effect.
        SliderFamilyRuntimeSettings.IncludePanels = includePanelsInSliderFamily;

        // Statuses come sorted by name, then instance ID, so Report lines appear in that order;
        // pending counts the statuses flagged RequiresReload.
        var statuses = GetStatuses(document);
        var pending = statuses.Count(status => status.RequiresReload);
        // The plan built here only previews the next reload for the Plan output; the reload
        // callback rebuilds it from fresh statuses when it runs.
        var reloadPlan = BuildCanvasReloadPlan(document, statuses, changedOnly, includeDependents);
        var parameterMatches = BuildParameterSearchReport(document, parameterSearch);

        // Rising-edge check: previous false and now true schedules a reload; previous true and now
        // true does nothing.
        if (reloadTrigger && !_previousReloadTrigger)
        {
            ScheduleProjectReload(document, changedOnly, includeDependents);
        }

        // Stored after the check so the next solve compares against this value.
        _previousReloadTrigger = reloadTrigger;

        dataAccess.SetData(0, statuses.Count);
        dataAccess.SetData(1, pending);
        dataAccess.SetDataList(2, statuses.Select(status => status.BuildReportLine()));
        dataAccess.SetData(3, _lastAction);
        // All Current is true whenever pending is zero, including on a canvas with no stations.
        dataAccess.SetData(4, pending == 0);
        dataAccess.SetDataList(5, reloadPlan.Lines);
        dataAccess.SetDataList(6, parameterMatches);
        dataAccess.SetData(7, BuildGuide(statuses.Count, pending));
        dataAccess.SetData(8, DaltaLorGuidance.AgentStartInstructions());
        dataAccess.SetData(9, BuildAgentStartPrompt(document));
        // While a reload is queued the message says so; otherwise it shows counts such as "3
        // station(s) - 1 pending".
        Message = _reloadScheduled
            ? "Project reload scheduled"
            : $"{statuses.Count} station(s) - {pending} pending";
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        // Menu reloads always include dependents and ignore the Include Dependents input; the
        // first item seeds only stations with pending changes, the second seeds every station.
        Menu_AppendItem(menu, "Reload changed stations and dependents now", (_, _) => ReloadFromMenu(changedOnly: true));
        Menu_AppendItem(menu, "Reload all stations in dependency order now", (_, _) => ReloadFromMenu(changedOnly: false));
        Menu_AppendSeparator(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    private void ReloadFromMenu(bool changedOnly)
    {
        // Does nothing if the component is not in a document.
        var document = OnPingDocument();
        if (document is not null)
        {
            ScheduleProjectReload(document, changedOnly, includeDependents: true);
        }
    }

    private void ScheduleProjectReload(GH_Document document, bool changedOnly, bool includeDependents)
    {
        // Requests made while one is already queued are ignored, so the first request's
        // changedOnly and includeDependents values are the ones used.
        if (_reloadScheduled)
        {
            return;
        }

        _reloadScheduled = true;
        Message = "Project reload scheduled";

        // The reload runs in a solution scheduled one millisecond later rather than inside the
        // current solve, and the callback receives the document to work on.
        document.ScheduleSolution(1, scheduledDocument =>
        {
            // Cleared first so that a reload requested after this callback starts can be queued
            // again.
            _reloadScheduled = false;
            // Statuses and plan are recomputed here so that files changed after the request are
            // included.
            var statuses = GetStatuses(scheduledDocument);
            var plan = BuildCanvasReloadPlan(scheduledDocument, statuses, changedOnly, includeDependents);
            var targets = plan.Targets;
            var reloaded = 0;

            foreach (var station in targets)
            {
                // Targets are processed in plan order, so upstream stations reload before their
                // dependents whenever the planner supplied that order; a false return counts the
                // station as failed.
                if (station.ReloadFromProjectControl(scheduledDocument))
                {
                    reloaded++;
                }
            }

            // Example: 4 targets with 3 successful reloads gives "Reloaded 3/4 station(s)" and "1
            // failed".
            var failed = targets.Count - reloaded;
            _lastAction = targets.Count == 0
                ? "No stations required a reload."
                : $"Reloaded {reloaded}/{targets.Count} station(s) in dependency order; {plan.DependencyTriggeredCount} dependency-triggered, {failed} failed, {plan.Issues.Count} plan warning(s). " +
                  "Previously working stations kept their last good version.";

            // Plan issues are also raised as runtime warnings on the component.
            foreach (var issue in plan.Issues)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, issue);
            }

            // Marks this component expired without starting a solution of its own, so the
            // scheduled solution recomputes it and the outputs show the new _lastAction.
            ExpireSolution(recompute: false);
        });
    }

    /// <summary>
    /// Seeds are the pending stations when changedOnly is set, otherwise every station. With a
    /// saved document and a manifest, ProjectReloadPlanner orders the seeds and adds dependents
    /// when includeDependents is set; otherwise BuildFallbackPlan sorts the seeds by GUID. An
    /// exception during planning also falls back, using its message as the single warning.
    /// </summary>
    private static CanvasReloadPlan BuildCanvasReloadPlan(
        GH_Document document,
        IReadOnlyList<DaltaLorStationStatus> statuses,
        bool changedOnly,
        bool includeDependents)
    {
        var allStations = GetStations(document);
        // Maps the "D"-formatted GUID text to its station, case-insensitively, so planner IDs that
        // differ only in letter case still match.
        var stationById = allStations.ToDictionary(
            station => station.InstanceGuid.ToString("D"),
            StringComparer.OrdinalIgnoreCase);
        var seedIds = changedOnly
            ? statuses.Where(status => status.RequiresReload)
                .Select(status => status.InstanceId.ToString("D"))
                .ToArray()
            : allStations.Select(station => station.InstanceGuid.ToString("D")).ToArray();

        // With nothing to reload the plan has no targets, one informational line and no issues,
        // which the reload callback reports as "No stations required a reload."
        if (seedIds.Length == 0)
        {
            return new CanvasReloadPlan(
                Array.Empty<DaltaLorStationComponent>(),
                new[] { "No stations currently require a reload." },
                0,
                Array.Empty<string>());
        }

        // The project layout is derived from the document's file path, so an unsaved document
        // cannot use dependency planning.
        if (!document.IsFilePathDefined || string.IsNullOrWhiteSpace(document.FilePath))
        {
            return BuildFallbackPlan(allStations, seedIds,
                "Save the Grasshopper document to enable dependency planning.");
        }

        try
        {
            var layout = ProjectLayout.FromDocument(document.FilePath, Guid.Empty);
            DaltaLorProjectBootstrap.Ensure(layout);
            // Without a manifest file there is no dependency information to plan from.
            if (!File.Exists(layout.ProjectManifestFilePath))
            {
                return BuildFallbackPlan(allStations, seedIds,
                    "Project manifest is unavailable; using stable station order.");
            }

            var manifest = ProjectManifestStore.Load(layout.ProjectManifestFilePath);
            var reloadPlan = ProjectReloadPlanner.Create(manifest, seedIds, includeDependents);
            // Targets keep the planner's entry order; entries whose instance ID has no station on
            // this canvas are dropped.
            var targets = reloadPlan.Entries
                .Where(entry => stationById.ContainsKey(entry.InstanceId))
                .Select(entry => stationById[entry.InstanceId])
                .ToList();
            // Seeds the planner did not return are appended after the planned ones so every seed
            // on the canvas is still reloaded; for example, entries [A, B] with seeds [A, C] give
            // targets [A, B, C].
            foreach (var seedId in seedIds)
            {
                if (stationById.TryGetValue(seedId, out var seedStation) && !targets.Contains(seedStation))
                {
                    targets.Add(seedStation);
                }
            }
            // Used only to label lines; a target without an entry is labelled REQUESTED.
            var entryById = reloadPlan.Entries.ToDictionary(
                entry => entry.InstanceId, StringComparer.OrdinalIgnoreCase);
            var lines = targets.Select((station, index) =>
            {
                var stationId = station.InstanceGuid.ToString("D");
                if (!entryById.TryGetValue(stationId, out var entry))
                {
                    // Line format is a two-digit position, the mode, the nickname and the first
                    // eight hex digits of the GUID, for example "03 | REQUESTED | Name
                    // [xxxxxxxx]".
                    return $"{index + 1:00} | REQUESTED | {station.NickName} [{station.InstanceGuid.ToString("N")[..8]}]";
                }
                // Dependency-triggered entries are labelled DEPENDENCY; other entries are labelled
                // CHANGED when changedOnly is set, otherwise REQUESTED.
                var mode = entry.IsDependencyTriggered ? "DEPENDENCY" :
                    changedOnly ? "CHANGED" : "REQUESTED";
                // Upstream IDs with no station on the canvas are left out of the "after:" list,
                // and the suffix is omitted when none remain.
                var predecessors = entry.UpstreamStationInstanceIds
                    .Where(stationById.ContainsKey)
                    .Select(upstreamId => stationById[upstreamId].NickName)
                    .ToArray();
                var predecessorText = predecessors.Length == 0
                    ? string.Empty
                    : " | after: " + string.Join(", ", predecessors);
                return $"{index + 1:00} | {mode} | {station.NickName} [{station.InstanceGuid.ToString("N")[..8]}]{predecessorText}";
            }).ToList();
            // Planner issues follow the numbered lines, each prefixed "PLAN WARNING | ".
            lines.AddRange(reloadPlan.Issues.Select(issue => "PLAN WARNING | " + issue));

            // The dependency-triggered count includes only entries that also have a station on the
            // canvas, matching what ends up in targets.
            return new CanvasReloadPlan(
                targets,
                lines,
                reloadPlan.Entries.Count(entry =>
                    entry.IsDependencyTriggered && stationById.ContainsKey(entry.InstanceId)),
                reloadPlan.Issues);
        }
        catch (Exception exception)
        {
            return BuildFallbackPlan(allStations, seedIds,
                $"Dependency planning failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Used when no dependency information is available: the seeds present on the canvas are
    /// ordered by GUID and all labelled REQUESTED, the given issue is the last line and the only
    /// warning, and the dependency-triggered count is zero.
    /// </summary>
    private static CanvasReloadPlan BuildFallbackPlan(
        IReadOnlyList<DaltaLorStationComponent> stations,
        IReadOnlyCollection<string> seedIds,
        string issue)
    {
        // Case-insensitive so seed IDs compare the same way they do in BuildCanvasReloadPlan.
        var seeds = seedIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var targets = stations.Where(station => seeds.Contains(station.InstanceGuid.ToString("D")))
            .OrderBy(station => station.InstanceGuid)
            .ToArray();
        var lines = targets.Select((station, index) =>
            $"{index + 1:00} | REQUESTED | {station.NickName} [{station.InstanceGuid.ToString("N")[..8]}]")
            .Append("PLAN WARNING | " + issue)
            .ToArray();
        return new CanvasReloadPlan(targets, lines, 0, new[] { issue });
    }

    /// <summary>
    /// Produces the lines for the Parameter Matches output; every failure path returns one
    /// explanatory line instead of throwing, so the solve continues.
    /// </summary>
    private static IReadOnlyList<string> BuildParameterSearchReport(GH_Document document, string query)
    {
        // A blank or whitespace-only query returns a usage hint without touching any files.
        if (string.IsNullOrWhiteSpace(query))
        {
            return new[]
            {
                "Enter a parameter meaning, name, tag, unit, ID or instanceGuid::parameterId in Parameter Search."
            };
        }

        if (!document.IsFilePathDefined || string.IsNullOrWhiteSpace(document.FilePath))
        {
            return new[] { "Parameter search unavailable: save the Grasshopper document first." };
        }

        try
        {
            var layout = ProjectLayout.FromDocument(document.FilePath, Guid.Empty);
            DaltaLorProjectBootstrap.Ensure(layout);
            if (!File.Exists(layout.ProjectManifestFilePath))
            {
                return new[] { "Parameter search unavailable: project_manifest.json does not exist yet." };
            }

            var manifest = ProjectManifestStore.Load(layout.ProjectManifestFilePath);
            var matches = ProjectParameterSearch.Search(manifest, query);
            if (matches.Count == 0)
            {
                // The echoed query is trimmed, so "  width " is reported as 'width'.
                return new[] { "No project parameters match '" + query.Trim() + "'." };
            }

            // One line per match, in the order ProjectParameterSearch returns them.
            return matches.Select(match => match.BuildReportLine()).ToArray();
        }
        catch (Exception exception)
        {
            return new[] { "Parameter search unavailable: " + exception.Message };
        }
    }

    private void ScheduleCompanionUi(GH_Document document)
    {
        if (_companionUiScheduled)
        {
            return;
        }

        _companionUiScheduled = true;
        document.ScheduleSolution(1, scheduledDocument =>
        {
            _companionUiScheduled = false;
            EnsureCompanionUi(scheduledDocument);
            // Expired without recompute so that the scheduled solution solves the component with
            // its new sources attached.
            ExpireSolution(recompute: false);
        });
    }

    /// <summary>
    /// Attaches default sources to inputs 0 to 4 and display panels to outputs, each only where
    /// nothing is wired yet, so user wiring is never replaced and reopening a document does not
    /// duplicate companions.
    /// </summary>
    private void EnsureCompanionUi(GH_Document document)
    {
        // Lays out this component's attributes before any companion is placed relative to it.
        Attributes?.PerformLayout();

        // The description marker records the owning instance and input index;
        // RemoveExclusiveCompanionUi finds companions by it.
        EnsureCompanionSource(document, 0, () => new GH_ButtonObject
        {
            Name = "Reload DaltaLor Project",
            NickName = "Reload",
            Description = BuildCompanionMarker(0)
        });

        // Toggle values match the registered input defaults: Changed Only and Dependents on,
        // Panels off.
        EnsureCompanionSource(document, 1, () => CreateToggle(1, "Reload Changed Only", "Changed Only", value: true));
        EnsureCompanionSource(document, 2, () => CreateToggle(2, "Include Dependent Stations", "Dependents", value: true));
        EnsureCompanionSource(document, 3, CreateParameterSearchPanel);
        EnsureCompanionSource(document, 4, () => CreateToggle(4, "Include Panels In Slider Family", "Panels", value: false));

        // Each Output receives a reserved non-overlapping canvas lane.
        EnsureCompanionOutputPanel(document, 2, 0, 4, "Project Station Status", "Station Status");
        EnsureCompanionOutputPanel(document, 3, 1, 4, "Project Reload Action", "Last Action");
        EnsureCompanionOutputPanel(document, 5, 2, 4, "Project Reload Plan", "Reload Plan");
        EnsureCompanionOutputPanel(document, 6, 3, 4, "Project Parameter Matches", "Parameter Matches");
        // The two agent panels use their own two-lane layout with a 760 gap, wider than the
        // default 360 used by the four status panels.
        EnsureCompanionOutputPanel(document, 8, 0, 2, "Agent Start Here Info", "Agent Start Here Info",
            horizontalGap: 760f);
        EnsureCompanionOutputPanel(document, 9, 1, 2, "Agent Start Prompt", "Agent Start Prompt",
            horizontalGap: 760f);
        // The guide panel for output 7 is placed through DaltaLorGuidance rather than
        // EnsureCompanionOutputPanel.
        DaltaLorGuidance.EnsurePanel(
            this, document, 7, "DaltaLor Erklärung & Status", 4, 5, 360f);
    }

    private void EnsureCompanionSource(
        GH_Document document,
        int inputIndex,
        Func<IGH_Param> createSource)
    {
        // Any existing source, whether a companion or user-wired, leaves the input alone, and
        // createSource is then never called.
        var input = Params.Input[inputIndex];
        if (input.SourceCount > 0)
        {
            return;
        }

        var source = createSource();
        // Attributes are created before the object is added to the document and wired.
        source.CreateAttributes();
        document.AddObject(source, false, int.MaxValue);
        input.AddSource(source);
        // Placement of the new source is left to DaltaLorCanvasLayout once it is wired.
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    /// <summary>
    /// Toggles carry the same marker format as the button and the search panel.
    /// </summary>
    private GH_BooleanToggle CreateToggle(int inputIndex, string name, string nickname, bool value) => new()
    {
        Name = name,
        NickName = nickname,
        Description = BuildCompanionMarker(inputIndex),
        Value = value
    };

    private IGH_Param CreateParameterSearchPanel()
    {
        var panel = new GH_Panel
        {
            Name = "Project Parameter Search",
            NickName = "Parameter Search",
            Description = BuildCompanionMarker(3)
        };
        // Starts empty, so the Search input receives an empty string and the search report shows
        // its usage hint.
        panel.SetUserText(string.Empty);
        return panel;
    }

    private void EnsureCompanionOutputPanel(
        GH_Document document,
        int outputIndex,
        int laneIndex,
        int laneCount,
        string name,
        string nickname,
        float horizontalGap = 360f)
    {
        var output = Params.Output[outputIndex];
        // Any existing recipient means the output is already displayed or used elsewhere, so no
        // panel is added.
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
        // The pivot is set before the panel is added, placing it in its lane beside this component
        // with 180 between rows.
        panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(
            this, laneIndex, laneCount, horizontalGap: horizontalGap, verticalSpacing: 180f);
        document.AddObject(panel, false, int.MaxValue);
        panel.AddSource(output);
    }

    /// <summary>
    /// Input markers look like "DaltaLor project-control-ui:&lt;guid&gt;:3"; output markers insert
    /// "output:" before the index, so both share the prefix RemoveExclusiveCompanionUi searches
    /// for.
    /// </summary>
    private string BuildCompanionMarker(int inputIndex) =>
        $"DaltaLor project-control-ui:{InstanceGuid:D}:{inputIndex}";

    private string BuildCompanionOutputMarker(int outputIndex) =>
        $"DaltaLor project-control-ui:{InstanceGuid:D}:output:{outputIndex}";

    private void RemoveExclusiveCompanionUi(GH_Document document)
    {
        // The guidance panel is removed separately because it is placed by DaltaLorGuidance,
        // not through these markers.
        DaltaLorGuidance.RemovePanel(this, document);

        // The prefix includes this instance's GUID, so companions of another control component are
        // never matched.
        var markerPrefix = $"DaltaLor project-control-ui:{InstanceGuid:D}:";
        var exclusiveSources = document.Objects
            .OfType<IGH_Param>()
            .Where(source => source.Description.StartsWith(markerPrefix, StringComparison.Ordinal))
            .ToArray();

        foreach (var source in exclusiveSources)
        {
            // A companion is removed only if every recipient's top-level object is this component.
            // All is true for an empty list, so output panels that feed nothing are removed, while
            // a source also wired into other objects is kept.
            var ownsAllRecipients =
                source.Recipients.All(recipient => ReferenceEquals(recipient.Attributes?.GetTopLevel?.DocObject, this));
            if (ownsAllRecipients)
            {
                document.RemoveObject(source, update: false);
            }
        }
    }

    /// <summary>
    /// One status per station, ordered by name case-insensitively and then by instance ID to break
    /// ties between equal names.
    /// </summary>
    private static IReadOnlyList<DaltaLorStationStatus> GetStatuses(GH_Document document)
    {
        return GetStations(document)
            .Select(station => station.GetProjectControlStatus())
            .OrderBy(status => status.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(status => status.InstanceId)
            .ToArray();
    }

    /// <summary>
    /// Ordering by GUID gives a station order that does not depend on the order of objects in the
    /// document.
    /// </summary>
    private static IReadOnlyList<DaltaLorStationComponent> GetStations(GH_Document document)
    {
        return document.Objects
            .OfType<DaltaLorStationComponent>()
            .OrderBy(station => station.InstanceGuid)
            .ToArray();
    }

    /// <summary>
    /// Passes several language variants of the guide, each with the current counts filled in, to
    /// DaltaLorGuidance.Text; the closing next-step sentence depends on whether any reload is
    /// pending.
    /// </summary>
    private string BuildGuide(int stationCount, int pendingCount)
    {
        return DaltaLorGuidance.Text(
            $"ICH HALTE DEN LADEN ZUSAMMEN! Während deine Stationsfreunde auf dem Canvas ihre Spezialrollen spielen, " +
            $"bin ich Regieassistenz und Sicherheitschef zugleich. Ändert ein Mensch oder Agent eine station.md, " +
            $"melde ich mich. Mit Reload bringe ich die neue Besetzung kontrolliert auf die Bühne, lade Abhängigkeiten " +
            $"in der richtigen Reihenfolge und halte bei einem Fehler möglichst die letzte funktionierende Version am Laufen.\n\n" +
            $"AUSSERDEM: Mit 'Panels' bestimmst du, ob normale Grasshopper-Panels in der Slider-Spiegelung erscheinen. " +
            $"Die Parametersuche hilft, einen Wert in grossen Projekten wiederzufinden.\n\n" +
            $"DIREKTER AGENTENWEG: Lies zuerst 'Agent Start Here Info' und kopiere danach den Inhalt des automatisch verbundenen Panels " +
            $"'Agent Start Prompt' in deinen dateifähigen Agenten. Derselbe zentrale Einstieg liegt auch an GL Project Vision an. " +
            $"Der Agent fragt nur bei offenem Ziel nach und führt klare Aufgaben ohne unnötige Rückfragen aus.\n\n" +
            $"WER MACHT WAS? GL Project Vision hält Gesamtidee, Projektübersicht und Stationskurzfassungen zusammen. " +
            $"Ich bin die technische Projektzentrale für Reload, Abhängigkeiten und Parametersuche. " +
            $"Stationen dürfen projektweit lesen, sollen aber nur in ihrem eigenen Stationsordner schreiben; " +
            $"GL Slider Backup koordiniert die gemeinsame Slider-Wahrheit.\n\n" +
            $"GERADE JETZT: Ich sehe {stationCount} Stations; bei {pendingCount} davon steht ein Reload an.\n\n" +
            (pendingCount > 0
                ? "ALS NÄCHSTES: Drücke Reload. Standardmässig lade ich nur Änderungen und alle davon abhängigen Stations."
                : "ALS NÄCHSTES: Im Moment ist alles aktuell. Sobald eine Stationsdatei geändert wird, erscheint sie hier als Reload-Aufgabe."),
            $"MY MAIN JOB: I watch every programmable DaltaLor Station in this project. When a human or agent edits a station.md, I report it and the Reload button loads the new version into Grasshopper in a controlled way. Dependent Stations follow in the correct order; if an update fails, the last working version remains active whenever possible.\n\n" +
            $"ALSO: Panels decides whether normal Grasshopper panels are included in the Slider mirror. Parameter Search helps locate a value in large projects.\n\n" +
            $"DIRECT AGENT ROUTE: Read 'Agent Start Here Info' first and then paste the content of the automatically connected 'Agent Start Prompt' Panel into your file-capable agent. GL Project Vision exposes the same central prompt. The agent asks only when no goal was supplied and executes clear tasks without unnecessary questions.\n\n" +
            $"WHO DOES WHAT? GL Project Vision owns the overall idea, project overview and Station summaries. I am the technical project center for reload, dependencies and parameter search. Stations may read project-wide while supported writes remain local; GL Slider Backup coordinates shared Slider truth.\n\n" +
            $"RIGHT NOW: I see {stationCount} Stations and {pendingCount} require a reload.\n\n" +
            (pendingCount > 0
                ? "NEXT: Press Reload. By default I reload only changes and every dependent Station."
                : "NEXT: Everything is current. When a Station file changes, it will appear here as a reload task."),
            $"MINI HAUPTUFGAB: Ich pass uf alli programmierbare DaltaLor Stations i dem Projekt uf. " +
            $"Wenn en Mensch oder Agent e station.md änderet, zeig ich das und lad d'neui Version mit Reload kontrolliert i Grasshopper. " +
            $"Abhängigi Stations chömed i de richtige Reihenfolg mit.\n\n" +
            $"USserdem: Mit Panels bestimmtsch, öb normali Grasshopper-Panels i de Slider-Spiegelig sind.\n\n" +
            $"IM MOMÄNT: {stationCount} Stations, devo {pendingCount} zum Neulade.\n\n" +
            (pendingCount > 0 ? "ALS NÄCHSTS: Drück Reload." : "ALS NÄCHSTS: Alles isch aktuell; ich meld mi bi de nöchschte Dateiänderig."),
            $"MEI HAUPTAUFGAB: I pass auf olle programmierbaren DaltaLor Stations im Projekt auf. " +
            $"Wenn a Mensch oder Agent a station.md ändert, zeig i des und lad die neue Version mit Reload kontrolliert in Grasshopper. " +
            $"Abhängige Stations kemman in der richtigen Reihenfolg mit.\n\n" +
            $"AUSSERDEM: Mit Panels bestimmst, ob normale Grasshopper-Panels in der Slider-Spiegelung drin san.\n\n" +
            $"GRAD EBEN: {stationCount} Stations, davon {pendingCount} zum Neuladen.\n\n" +
            (pendingCount > 0 ? "OIS NÄCHSTS: Drück Reload." : "OIS NÄCHSTS: Ois aktuell; bei der nächsten Dateiänderung meld i mi."),
            $"我的主要任务：我负责监控项目中所有可编程的 DaltaLor Station。当人或智能代理修改 station.md 时，我会显示变化；按下 Reload 后，我会按正确的依赖顺序把新版本载入 Grasshopper。如果更新失败，会尽量保留最后一个可用版本。\n\n另外：Panels 决定普通 Grasshopper 面板是否加入 Slider 文本镜像；Parameter Search 可在大型项目中查找参数。\n\n" +
            $"当前状态：共发现 {stationCount} 个 Station，其中 {pendingCount} 个需要重新载入。\n\n" +
            (pendingCount > 0 ? "下一步：按下 Reload。" : "下一步：目前全部为最新状态；文件发生变化时会在这里提示。"),
            $"主な役割：プロジェクト内のすべてのプログラム可能な DaltaLor Station を見守ります。人やエージェントが station.md を変更すると表示し、Reload ボタンで依存関係の順番に従って Grasshopper へ安全に読み込みます。失敗した場合は、可能な限り直前の動作版を保ちます。\n\nその他：Panels は通常の Grasshopper Panel を Slider のテキスト反映に含めるかを決めます。Parameter Search は大きなプロジェクトで値を探すためのものです。\n\n" +
            $"現在：{stationCount} 個の Station があり、そのうち {pendingCount} 個に Reload が必要です。\n\n" +
            (pendingCount > 0 ? "次の操作：Reload を押してください。" : "次の操作：現在はすべて最新です。ファイル変更があればここに表示します。"),
            $"IK HOLL DEN LADEN TOHOPEN! Wenn dien Stations ehr Rullen op'n Canvas speelt, bün ik Regieassistent un Wachmann. Ännert en Minsch oder Agent en station.md, mell ik dat. Mit Reload haal ik de niege Verschoon in de richtige Reeg rin un holl bi Fehlern de letzte gode Verschoon an't Lopen.\n\nOK: Mit Panels stellst du in, wat in de Slider-Spegeln kummt.\n\n" +
            $"NU JÜST: {stationCount} Stations, {pendingCount} dorvun bruukt Reload.\n\n" +
            (pendingCount > 0 ? "DENN: Drück Reload." : "DENN: Allens aktuell; ik mell mi bi de neegste Ännern."));
    }

    /// <summary>
    /// Builds the shared agent start prompt for output 9, or a save instruction when no layout is
    /// available. Only IO, access and invalid-operation exceptions become text; any other exception
    /// propagates out of SolveInstance.
    /// </summary>
    private static string BuildAgentStartPrompt(GH_Document document)
    {
        if (!SliderFamilyCanvasService.TryGetLayout(document, out var layout))
        {
            return "Save the Grasshopper File. Then click Generate Agent Start Prompt.";
        }

        try
        {
            DaltaLorProjectBootstrap.Ensure(layout);
            return AgentStartPromptBuilder.Build(layout);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return $"Agent Start Prompt unavailable: {exception.Message}";
        }
    }

    /// <summary>
    /// Result of reload planning: Targets in reload order, Lines for the Plan output,
    /// DependencyTriggeredCount of on-canvas stations added as dependents, and Issues reported as
    /// warnings.
    /// </summary>
    private sealed record CanvasReloadPlan(
        IReadOnlyList<DaltaLorStationComponent> Targets,
        IReadOnlyList<string> Lines,
        int DependencyTriggeredCount,
        IReadOnlyList<string> Issues);
}
