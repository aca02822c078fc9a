/*
 * Keeps a project-wide vision workspace on disk beside the saved Grasshopper document and exposes
 * it as text outputs for a human and an external agent. Each solution reads seven inputs and turns
 * the three boolean triggers into one-shot actions by comparing them with their values from the
 * previous solution. Those actions save the vision text, or save or restore a complete editorial
 * state through the history store, and every successful solution then rebuilds the workspace
 * summary. The component also creates companion canvas objects: a guide panel, two agent-start
 * output panels, and a source object for each input. It tags each with a Description marker that
 * embeds this instance's GUID, so removal finds only its own objects. Companion objects are only
 * created inside ScheduleSolution callbacks. Without a saved document, no project files are
 * touched and the outputs fall back to empty values.
 */
using System.Diagnostics;
using Grasshopper.Kernel;
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>
/// Fixed project-level memory and shared communication channels.
/// </summary>
public sealed class DaltaLorProjectVisionComponent : GH_Component, IDaltaLorAttachedLayoutProfile
{
    /// <summary>
    /// Value of input 2 from the previous solution. A save runs only when the input is true now and
    /// this is false, so a button or toggle that stays true saves once.
    /// </summary>
    private bool _previousSaveTrigger;
    /// <summary>
    /// Null while the document is unsaved or a layout is unavailable. SetOutputs, BuildGuide and
    /// the menu treat null as "no workspace".
    /// </summary>
    private ProjectVisionWorkspace? _workspace;
    /// <summary>
    /// Text of the Report output. It persists between solutions and each solution either replaces
    /// it or appends to it.
    /// </summary>
    private string _lastReport = "Save the Grasshopper document to create the project vision workspace.";
    public DaltaLorProjectVisionComponent()
      : base("DaltaLor Project Vision", "GL Project Vision", "Creates the communication channels for a human and external agent to maintain the project vision and short Station summaries.", "DaltaLor", "Project")
    { }

    /// <summary>
    /// Grasshopper identifies this component in saved documents by this GUID, so changing it would
    /// leave existing instances unresolved.
    /// </summary>
    public override Guid ComponentGuid => new("C64C2C1B-907E-4A44-B18E-F4B081AD3848");
    protected override System.Drawing.Bitmap Icon => DaltaLorIcons.ProjectVision;
    /// <summary>
    /// Hidden exposure keeps the component off the ribbon panels.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    /// <summary>
    /// The attached-layout profile asks for a 70-unit gap for input-side default sources and a
    /// 90-unit gap for output panels. Only the output panel widths are normalized, and neither side
    /// is centered vertically.
    /// </summary>
    float IDaltaLorAttachedLayoutProfile.AttachedDefaultsHorizontalGap => 70f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedPanelWidths => false;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedDefaultsVertically => false;
    float IDaltaLorAttachedLayoutProfile.AttachedOutputsHorizontalGap => 90f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedOutputPanelWidths => true;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedOutputsVertically => false;


    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // The companion objects are added in a callback that runs before a solution scheduled one
        // millisecond later, not while the document is still adding this component. The order is:
        // the guide panel on output 6, the agent panels on outputs 9 and 10, the input sources,
        // and finally the output layout.
        document.ScheduleSolution(1, scheduledDocument =>
        {
            DaltaLorGuidance.EnsurePanel(
                this,
                scheduledDocument,
                6,
                "DaltaLor Erklärung & Status",
                0,
                1,
                CompanionPanelWidth,
                180f);
            // Outputs 9 and 10 go to lanes 0 and 1 of the output layout, so each panel gets its
            // own position.
            EnsureAgentStartOutputPanel(scheduledDocument, 9, 0, "Agent Start Here Info");
            EnsureAgentStartOutputPanel(scheduledDocument, 10, 1, "Agent Start Prompt");
            EnsureProjectVisionStateUi(scheduledDocument);
            DaltaLorCanvasLayout.ScheduleAttachedOutputPanelsLayout(this, scheduledDocument);
            // Expiring without an immediate recompute lets the already scheduled solution read
            // from the sources that were just connected.
            ExpireSolution(false);
        });
    }

    /// <summary>
    /// Removes the guide panel, the agent-start panels and the input sources before the base call.
    /// Each removal matches only objects whose marker carries this instance's GUID.
    /// </summary>
    public override void RemovedFromDocument(GH_Document document)
    {
        DaltaLorGuidance.RemovePanel(this, document);
        RemoveAgentStartOutputPanels(document);
        RemoveProjectVisionStateUi(document);
        base.RemovedFromDocument(document);
    }

    /// <summary>
    /// Registration order fixes input indices 0–6. The GetData calls in SolveInstance and the index
    /// arguments in EnsureProjectVisionStateUi both depend on it, so reordering means changing
    /// both.
    /// </summary>
    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Vision Text", "Vision",
            "Project-vision text from a Panel, transcript or agent. It is written only when Save Vision receives a rising edge.",
            GH_ParamAccess.item, string.Empty);
        pManager.AddBooleanParameter(
            "Append", "Append",
            "True appends the text to PROJECT_VISION.md. False replaces the file after archiving its previous version.",
            GH_ParamAccess.item, true);
        pManager.AddBooleanParameter(
            "Save Vision", "Save",
            "Saves Vision Text on the rising edge. Empty text is rejected.",
            GH_ParamAccess.item, false);
        pManager.AddTextParameter(
            "State Name", "State Name",
            "Optional readable name for a complete Project Vision state.",
            GH_ParamAccess.item, string.Empty);
        pManager.AddBooleanParameter(
            "Save Project Vision State", "Save State",
            "Saves PROJECT_VISION.md, PROJECT_OVERVIEW.md and all editable Station summaries on the rising edge.",
            GH_ParamAccess.item, false);
        pManager.AddTextParameter(
            "Project Vision State", "State",
            "Saved Project Vision state reference. Empty restores the latest state.",
            GH_ParamAccess.item, string.Empty);
        pManager.AddBooleanParameter(
            "Restore Project Vision State", "Restore State",
            "Restores the selected complete Project Vision editorial state on the rising edge.",
            GH_ParamAccess.item, false);
    }

    /// <summary>
    /// Registration order fixes output indices 0–10 as written by SetOutputs. Output 6 feeds the
    /// guide panel, and outputs 9 and 10 feed the auto-created agent panels.
    /// </summary>
    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Project Context", "Context",
            "Generated compact reading bundle: overall vision, overview, agent-written Station summaries, freshness status and links to detailed Station visions. Detailed visions and code are not copied.",
            GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Vision File", "Vision File",
            "Path to the editable PROJECT_VISION.md.",
            GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Vision Directory", "Directory",
            "Project-wide vision workspace directory.",
            GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Context Files", "Files",
            "Files that contribute to or explain the project context.",
            GH_ParamAccess.list);
        pManager.AddIntegerParameter(
            "Stations", "Stations",
            "Current Stations represented in the project context.",
            GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Report", "Report",
            "Latest workspace, refresh or save result.",
            GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Explanation & Status", "Guide",
            "What this component does, how human and agent use it, and the next useful action.",
            GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Station Summary Status", "Summary Status",
            "One freshness line per external-agent Station summary.",
            GH_ParamAccess.list);
        pManager.AddTextParameter(
            "Project Vision States", "States",
            "Saved Project Vision state references, newest first.",
            GH_ParamAccess.list);
        pManager.AddTextParameter(
            "Agent Start Here Info", "Agent Start Here Info",
            "Short instructions for starting an external file-capable agent with the automatically attached prompt Panel below.",
            GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Agent Start Prompt", "Agent Start Prompt",
            "Short shared prompt for starting any file-capable agent at the exact current DaltaLor project root.",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess dataAccess)
    {
        var vision = string.Empty;
        var append = true;
        var save = false;
        string positionedStateName = string.Empty;
        bool positionedSaveProjectState = false;
        string positionedProjectState = string.Empty;
        bool positionedRestoreProjectState = false;
        dataAccess.GetData(0, ref vision);
        dataAccess.GetData(1, ref append);
        dataAccess.GetData(2, ref save);
        dataAccess.GetData(3, ref positionedStateName);
        dataAccess.GetData(4, ref positionedSaveProjectState);
        dataAccess.GetData(5, ref positionedProjectState);
        dataAccess.GetData(6, ref positionedRestoreProjectState);

        // TryGetLayout fails for a document that has not been saved, so no project paths exist
        // yet.
        var document = OnPingDocument();
        if (!SliderFamilyCanvasService.TryGetLayout(document, out var layout))
        {
            _workspace = null;
            _lastReport = "Save the Grasshopper document first; no project files were created.";
            SetOutputs(dataAccess);
            Message = "Save document first";
            // Triggers are recorded even here. A button still held true when the document gets
            // saved therefore shows no rising edge and fires nothing.
            _previousSaveTrigger = save;
            _previousSaveStateTrigger = positionedSaveProjectState;
            _previousRestoreStateTrigger = positionedRestoreProjectState;
            return;
        }

        try
        {
            // Loaded or created on every solution because ProjectVisionStore.Ensure below needs
            // the manifest to build the workspace.
            var manifest = ProjectManifestStore.LoadOrCreate(layout);
            // Rising edge only. Example: save is true now and _previousSaveTrigger is false, so
            // the text is written; if both are true, the save is skipped.
            if (save && !_previousSaveTrigger)
            {
                // Saving runs before Ensure, so the workspace rebuilt below already reflects the
                // new vision text in its Context output.
                var saveResult = ProjectVisionStore.SaveVision(layout, vision, append);
                // Three outcomes: unchanged text reports nothing changed, a change with no archive
                // path reports a plain save, and a change with an archive path names the archived
                // file.
                _lastReport = saveResult.Changed
                    ? saveResult.HistoryFilePath is null
                        ? "Project vision saved."
                        : $"Project vision saved; previous version archived at {saveResult.HistoryFilePath}."
                    : "Project vision already matched the supplied text; nothing changed.";
            }

            _workspace = ProjectVisionStore.Ensure(layout, manifest);

            var saveProjectState = positionedSaveProjectState && !_previousSaveStateTrigger;
            var restoreProjectState = positionedRestoreProjectState && !_previousRestoreStateTrigger;
            // Both rising edges in one solution is rejected. The InvalidOperationException is
            // caught below and becomes an error message, and neither state action runs.
            if (saveProjectState && restoreProjectState)
                throw new InvalidOperationException("Save State and Restore State cannot run in the same solution.");

            if (saveProjectState)
            {
                var result = ProjectVisionHistoryStore.SaveCurrent(layout, positionedStateName);
                _lastReport = $"Project Vision state saved: {result.Entry.Reference}.";
            }
            else if (restoreProjectState)
            {
                var result = ProjectVisionHistoryStore.Restore(layout, positionedProjectState);
                // Restore rewrites the editorial files on disk, so the workspace built above is
                // out of date and must be rebuilt before its counts are reported.
                _workspace = ProjectVisionStore.Ensure(layout, manifest);
                _lastReport = $"Project Vision state restored: {result.Entry.Reference} ({result.RestoredStationSummaryCount} Station summaries).";
            }

            var overview = BuildSummaryOverview(_workspace);
            // _previousSaveTrigger has not been updated yet, so this repeats the save-edge test.
            // After any action, the summary is appended to that action's message; otherwise the
            // report is replaced. Example: "Project vision saved. Agent summaries: 2 current, 0
            // need content, 1 stale/invalid."
            if ((save && !_previousSaveTrigger) || saveProjectState || restoreProjectState)
                _lastReport += " " + overview;
            else
                _lastReport = $"Project vision workspace ready with {_workspace.StationCount} Station(s). {overview}";
        }
        catch (Exception exception) when (
            exception is ProjectVisionException ||
            exception is ProjectManifestException ||
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is InvalidOperationException ||
            exception is System.Text.Json.JsonException)
        {
            _lastReport = $"Project vision workspace failed: {exception.Message}";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _lastReport);
        }

        // Triggers are updated after both success and failure. A failed action is therefore not
        // retried until its input goes false and then true again.
        _previousSaveTrigger = save;
        _previousSaveStateTrigger = positionedSaveProjectState;
        _previousRestoreStateTrigger = positionedRestoreProjectState;
        // Only schedules a canvas update when the list of saved state references differs from the
        // one the value list was last built from.
        ScheduleStateUiRefresh(document);
        SetOutputs(dataAccess);
        // Text shown under the component on the canvas.
        Message = _workspace is null ? "Vision unavailable" : $"Project vision - {_workspace.StationCount} station(s)";
    }

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        // Forces an immediate recompute, re-reading the workspace files without any input change.
        Menu_AppendItem(menu, "Refresh project context now", (_, _) => ExpireSolution(true));
        // Enabled only when a workspace exists; OpenVisionFolder checks again because the folder
        // may have been deleted since.
        Menu_AppendItem(menu, "Open project vision folder", (_, _) => OpenVisionFolder(), _workspace is not null);
        Menu_AppendSeparator(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    private void SetOutputs(IGH_DataAccess dataAccess)
    {
        // Every workspace-derived output falls back to an empty value when there is no workspace.
        dataAccess.SetData(0, _workspace?.Context ?? string.Empty);
        dataAccess.SetData(1, _workspace?.VisionFilePath ?? string.Empty);
        dataAccess.SetData(2, _workspace?.DirectoryPath ?? string.Empty);
        dataAccess.SetDataList(3, _workspace?.Files ?? Array.Empty<string>());
        dataAccess.SetData(4, _workspace?.StationCount ?? 0);
        dataAccess.SetData(5, _lastReport);
        dataAccess.SetData(6, BuildGuide());
        // One line per Station summary status, in the workspace's order.
        dataAccess.SetDataList(7, _workspace?.SummaryStatuses.Select(status => status.BuildReportLine()) ?? Array.Empty<string>());
        // The history list and the prompt both need a project layout, which is re-checked here
        // because SetOutputs also runs from the unsaved branch.
        if (SliderFamilyCanvasService.TryGetLayout(OnPingDocument(), out var layout))
        {
            dataAccess.SetDataList(8, ProjectVisionHistoryStore.List(layout).Select(entry => entry.Reference));
            // BuildAgentStartPrompt calls DaltaLorProjectBootstrap.Ensure first, so producing this
            // output touches disk for a saved document.
            dataAccess.SetData(10, BuildAgentStartPrompt(layout));
        }
        else
        {
            dataAccess.SetDataList(8, Array.Empty<string>());
            dataAccess.SetData(10, "Save the Grasshopper File. Then click Generate Agent Start Prompt.");
        }

        // Written in both branches because the start instructions do not depend on the layout.
        dataAccess.SetData(9, DaltaLorGuidance.AgentStartInstructions());
    }

    /// <summary>
    /// Groups the statuses into three buckets. Example: Current, Current, Stale, NeedsAgentSummary
    /// gives "2 current, 1 need content, 1 stale/invalid." A status in none of the five named
    /// states is counted nowhere, so the three numbers need not add up to the total.
    /// </summary>
    private static string BuildSummaryOverview(ProjectVisionWorkspace workspace, bool german = false)
    {
        var current = workspace.SummaryStatuses.Count(status => status.State == ProjectVisionSummaryState.Current);
        var missing = workspace.SummaryStatuses.Count(status =>
            status.State is ProjectVisionSummaryState.MissingStationVision or ProjectVisionSummaryState.NeedsAgentSummary);
        var unreadable = workspace.SummaryStatuses.Count(status =>
            status.State is ProjectVisionSummaryState.Stale or ProjectVisionSummaryState.Invalid);
        return german
            ? $"Agenten-Kurzfassungen: {current} aktuell, {missing} brauchen Inhalt, {unreadable} veraltet/ungültig."
            : $"Agent summaries: {current} current, {missing} need content, {unreadable} stale/invalid.";
    }

    private string BuildGuide()
    {
        // The German status is shared by every German-language variant passed to
        // DaltaLorGuidance.Text below. Only the English text has its own status.
        var germanStatus = _workspace is null
            ? "Speichere zuerst dein Grasshopper-File. Dann kann ich meinen Projektraum anlegen."
            : "Mein Projektraum ist bereit. " + BuildSummaryOverview(_workspace, true) + " Ich selbst schreibe keine Zusammenfassung.";
        // Both status texts depend only on whether a workspace exists, so they always agree with
        // the Message set at the end of SolveInstance.
        var englishStatus = _workspace is null
            ? "Save the Grasshopper file first; then I can create the project workspace."
            : "My project workspace is ready. " + BuildSummaryOverview(_workspace) + " I do not write summaries myself.";
        // The language texts are positional arguments to DaltaLorGuidance.Text. Two slots are
        // passed as null, so their order must be kept.
        return DaltaLorGuidance.Text(
            "HALLO DU! Ich bin das Gedächtnis und das gemeinsame Briefing deines ganzen Grasshopper-Projekts. " +
            "Eigentlich darfst du mich als erste DaltaLor-Komponente aufs Canvas ziehen: Bevor einzelne Stationen Code bekommen, " +
            "hältst du bei mir fest, was das Gesamtprojekt werden soll.\n\n" +
            "WICHTIG: Ich bin selbst kein LLM. Ich erfinde weder die Gesamtvision noch fasse ich Stationsvisionen inhaltlich zusammen. " +
            "Ich stelle nur klar benannte Dateien, Links und Status bereit. Du leitest den Agenten deiner Wahl an, PROJECT_VISION.md zu formulieren " +
            "und aus jeder ausführlichen stationslokalen vision.md eine kurze Projektzusammenfassung unter stations/<ID>.md zu schreiben.\n\n" +
            "MEIN PROJEKTRAUM: Die ausführliche Stationsvision bleibt ausschließlich bei ihrer Station. In meinem Agent Context " +
            "steht nur die kurze agentisch geschriebene Zusammenfassung plus ein Link für Details. Über den gespeicherten Quell-Hash " +
            "erkenne ich, ob eine Zusammenfassung fehlt, aktuell oder nach einer Visionsänderung veraltet ist; aktualisieren kann sie nur dein Agent.\n\n" +
            "SO ARBEITEST DU MIT MIR: Sprich oder schreibe deine Gesamtidee in ein Panel und verbinde es mit Vision. Append ergänzt PROJECT_VISION.md; " +
            "Append = false ersetzt sie und archiviert vorher die alte Fassung. Save Project Vision State sichert Gesamtvision, Projektübersicht und alle editierbaren Stationskurzfassungen gemeinsam; Restore holt genau diesen redaktionellen Stand zurück. Diese States reisen auch im vollständigen GL File Backup mit. Danach beauftragst du deinen Agenten, die vorbereiteten Projekt- und Summary-Kanäle zu pflegen." +
            "\n\nDEIN EIGENER AGENT: Lies zuerst 'Agent Start Here Info'. Kopiere danach den Inhalt des automatisch verbundenen Panels " +
            "'Agent Start Prompt' in Codex, Hermes oder einen anderen dateifähigen Agenten. " +
            "Er liest zuerst die zentrale Projektanweisung, fragt bei offenem Ziel nach deinem Vorhaben und führt klare Aufgaben ohne unnötige Rückfragen aus. Dafür brauchst du weder ACP noch die Mailbox.\n\n" +
            "GERADE JETZT: " + germanStatus + "\n\nALS NÄCHSTES: Formuliere zuerst Zweck, gewünschtes Resultat und Grenzen des Gesamtprojekts. " +
            "Lass den Agenten daraus Stationen, ihre lokalen Visionen, Schnittstellen und anschließend den Code ableiten.",
            "HELLO! I am the memory and shared briefing for your entire Grasshopper project. " +
            "I belong near the beginning: define what the complete project should become before individual Stations receive code.\n\n" +
            "IMPORTANT: I am not an LLM. I neither invent the overall vision nor semantically summarize Station visions. " +
            "I only provide named files, links and freshness status. You instruct an external agent to formulate PROJECT_VISION.md " +
            "and write one short project summary from each detailed Station-local vision.md into stations/<ID>.md.\n\n" +
            "MY PROJECT ROOM: The detailed Station vision stays exclusively with its Station. My Agent Context contains only the agent-written short summary and a link for details. " +
            "A recorded source hash lets me report missing, current or stale summaries; only your agent can update their meaning.\n\n" +
            "HOW TO USE ME: Connect a written or transcribed overall idea to Vision. Append adds to PROJECT_VISION.md; Append = false replaces and archives it. " +
            "Save Project Vision State captures the overall vision, overview and all editable Station summaries together; Restore returns that exact editorial state. " +
            "These states are included in GL File Backup. Then instruct your agent to maintain the prepared project and summary channels." +
            "\n\nYOUR OWN AGENT: Read 'Agent Start Here Info' first, then paste the content of the automatically connected 'Agent Start Prompt' Panel into Codex, Hermes or another file-capable agent. " +
            "It reads the central project instruction, asks for a goal only when none was supplied, and executes clear tasks without unnecessary questions. This direct route needs neither ACP nor the Mailbox.\n\n" +
            "RIGHT NOW: " + englishStatus + "\n\nNEXT: Define the whole project's purpose, desired result and boundaries, then let the agent derive Stations, local visions, interfaces and finally code.",
            "HALLO DU! Ich bi s Gedächtnis und s Briefing für dis ganze Grasshopper-Projekt. " +
            "Am beschte ziehsch mi ganz am Afang uf de Canvas: Zerscht säged mir, was s Ganze söll werde, nachher baue mer d Statione.\n\n" +
            "Ich bi kei KI und schriibe nüt vo sälber. Ich richte nume d Kanäl ii. " +
            "Du beufträgsch din Agent, d Gesamtvision und churzi Zämefassige vo de lokale Stationsvisione z schriibe. D ausführlich Vision bliibt bi de Station; bi mir het's nur d Kurzfassig und en Link.\n\n" +
            "JETZT: " + germanStatus + "\n\nALS NÄCHSTS: Schreib oder sprich dini Gesamtidee i es Panel und speicher sie bi mir.",
            "SERVUS! I bin des Hirnkastl fürs ganze Grasshopper-Projekt. Mi setzt ma am besten ganz am Anfang hi: Erst klären ma, was des Ganze werden soll, dann kriegen de Stationen ihre Aufgaben und ihren Code.\n\n" +
            "I bin aber koa KI und schreib des ned selber. I richt nur de Kanäle her. Du sagst deim Agenten, dass er Gesamtvision und kurze Stations-Steckbriefe aus den lokalen Visionen schreiben soll. Die lange Vision bleibt bei der Station.\n\n" +
            "GRAD EBEN: " + germanStatus + "\n\nOIS NÄCHSTS: Schreib oder sprich die Projektidee in a Panel und speicher sie bei mir.",
            null,
            null,
            "MOIN! Ik bün dat Logbook för dien hele Grasshopper-Projekt. " +
            "Mi treckst du an'n besten toeerst op den Canvas: Eerst kummt de grote Idee, denn kriegt elke Station ehr Opgav un later ehr Code.\n\n" +
            "Ik bün sülven keen KI un schriev dat nich alleen. Ik stell bloots de Kanääl praat. " +
            "Du seggst dien Agent, he schall de Projektvischoon un korte Stations-Zusammenfaten ut de lokale Visionen maken. De lange Vision blifft bi de Station.\n\n" +
            "NU JÜST: " + germanStatus + "\n\nDENN: Schriev oder snack dien Projektidee in en Panel un spieker se bi mi.");
    }

    /// <summary>
    /// IO, access and invalid-operation failures become readable text in the prompt output. Any
    /// other exception leaves SetOutputs uncaught, because SolveInstance calls it outside its try
    /// block.
    /// </summary>
    private static string BuildAgentStartPrompt(ProjectLayout layout)
    {
        try
        {
            DaltaLorProjectBootstrap.Ensure(layout);
            return AgentStartPromptBuilder.Build(layout);
        }
        catch (Exception exception) when (
            exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException)
        {
            return $"Agent Start Prompt unavailable: {exception.Message}";
        }
    }

    private void OpenVisionFolder()
    {
        // Returns silently when the folder no longer exists, so the shell is never asked to open a
        // missing path.
        if (_workspace is null || !Directory.Exists(_workspace.DirectoryPath)) return;
        // UseShellExecute must be true to open a directory through the shell; with false,
        // Process.Start would try to run the path as an executable. Failures become a warning
        // rather than an exception.
        try { Process.Start(new ProcessStartInfo { FileName = _workspace.DirectoryPath, UseShellExecute = true }); }
        catch (Exception exception) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not open project vision folder: " + exception.Message); }
    }


    /// <summary>
    /// Prefixes of the Description markers. Objects tagged with the state prefix or the agent-start
    /// prefix are the ones the two Remove methods delete.
    /// </summary>
    private const string StateUiMarkerPrefix = "DaltaLor project-vision-state-ui:";
    private const string AgentStartUiMarkerPrefix = "DaltaLor project-vision-agent-start-ui:";
    /// <summary>
    /// Width of the guide panel and of both agent-start panels.
    /// </summary>
    private const float CompanionPanelWidth = 680f;
    /// <summary>
    /// Previous values of inputs 4 and 6, used for the same rising-edge test as
    /// _previousSaveTrigger.
    /// </summary>
    private bool _previousSaveStateTrigger;
    private bool _previousRestoreStateTrigger;
    /// <summary>
    /// True while a state-UI callback is pending. This keeps several solutions from stacking
    /// duplicate callbacks.
    /// </summary>
    private bool _stateUiRefreshScheduled;
    /// <summary>
    /// The state references the value list was last built from, joined with "|". It is compared
    /// with the current list to decide whether a rebuild is needed.
    /// </summary>
    private string _stateListSignature = string.Empty;

    private void ScheduleStateUiRefresh(GH_Document? document)
    {
        // A pending refresh already rebuilds from the current history, so a second one is not
        // scheduled.
        if (document is null || _stateUiRefreshScheduled) return;
        var signature = SliderFamilyCanvasService.TryGetLayout(document, out var layout)
            ? string.Join("|", ProjectVisionHistoryStore.List(layout).Select(entry => entry.Reference))
            : string.Empty;
        // An unchanged signature schedules no solution. This keeps an ordinary recompute from
        // rebuilding and expiring the value list each time.
        if (signature.Equals(_stateListSignature, StringComparison.Ordinal))
            return;

        _stateUiRefreshScheduled = true;
        document.ScheduleSolution(1, scheduledDocument =>
        {
            // Cleared before the rebuild so any later solution can schedule the next refresh.
            _stateUiRefreshScheduled = false;
            EnsureProjectVisionStateUi(scheduledDocument);
        });
    }

    /// <summary>
    /// Each call targets its input index. The toggle starts true to match Append's default, and
    /// index 5 gets a value list instead of a panel because it selects among saved states.
    /// </summary>
    private void EnsureProjectVisionStateUi(GH_Document? document)
    {
        EnsureStatePanel(document, 0, "Project Vision");
        EnsureStateToggle(document, 1, "Append Vision", value: true);
        EnsureStateButton(document, 2, "Save Project Vision");
        EnsureStatePanel(document, 3, "Project Vision State Name");
        EnsureStateButton(document, 4, "Save Project Vision State");
        EnsureStateValueList(document, 5);
        EnsureStateButton(document, 6, "Restore Project Vision State");
    }

    private void EnsureStatePanel(GH_Document? document, int inputIndex, string label)
    {
        // Skips inputs that already have any source, so wiring made by the user is never replaced.
        // It also ignores indices beyond the registered inputs.
        if (inputIndex >= Params.Input.Count || Params.Input[inputIndex].SourceCount > 0) return;
        var panel = new Grasshopper.Kernel.Special.GH_Panel
        {
            Name = label,
            NickName = label,
            Description = BuildStateUiMarker(inputIndex)
        };
        // An empty panel passes empty text, which SolveInstance treats like the input defaults.
        panel.SetUserText(string.Empty);
        AddStateSource(document, inputIndex, panel);
    }

    private void EnsureStateButton(GH_Document? document, int inputIndex, string label)
    {
        if (inputIndex >= Params.Input.Count || Params.Input[inputIndex].SourceCount > 0) return;
        var button = new Grasshopper.Kernel.Special.GH_ButtonObject
        {
            Name = label,
            NickName = label,
            Description = BuildStateUiMarker(inputIndex)
        };
        AddStateSource(document, inputIndex, button);
    }

    private void EnsureStateToggle(GH_Document? document, int inputIndex, string label, bool value)
    {
        if (inputIndex >= Params.Input.Count || Params.Input[inputIndex].SourceCount > 0) return;
        var toggle = new Grasshopper.Kernel.Special.GH_BooleanToggle
        {
            Name = label,
            NickName = label,
            Description = BuildStateUiMarker(inputIndex),
            Value = value
        };
        AddStateSource(document, inputIndex, toggle);
    }

    private void EnsureStateValueList(GH_Document? document, int inputIndex)
    {
        // Unlike the panel and button helpers, this does not stop at an existing source. Its own
        // value list must still be refreshed whenever the history changes.
        if (inputIndex >= Params.Input.Count) return;
        var input = Params.Input[inputIndex];
        var marker = BuildStateUiMarker(inputIndex);
        var references = SliderFamilyCanvasService.TryGetLayout(document, out var layout)
            ? ProjectVisionHistoryStore.List(layout)
            : Array.Empty<ProjectVisionHistoryEntry>();
        var signature = string.Join("|", references.Select(entry => entry.Reference));
        // Identifies this component's list by its exact marker. A value list connected by the
        // user, with a different Description, is left alone.
        var valueList = input.Sources
            .OfType<Grasshopper.Kernel.Special.GH_ValueList>()
            .FirstOrDefault(candidate => candidate.Description.Equals(marker, StringComparison.Ordinal));
        if (valueList is null)
        {
            // When another source is wired, no list is created. The signature is still recorded so
            // ScheduleStateUiRefresh stops scheduling rebuilds for the same history.
            if (input.SourceCount > 0)
            {
                _stateListSignature = signature;
                return;
            }

            valueList = new Grasshopper.Kernel.Special.GH_ValueList
            {
                Name = "Project Vision State",
                NickName = "Project Vision State",
                Description = marker,
                ListMode = Grasshopper.Kernel.Special.GH_ValueListMode.DropDown
            };
            AddStateSource(document, inputIndex, valueList);
        }

        // The selected expression is captured before the items are cleared, so the choice can be
        // restored after the rebuild.
        var selected = valueList.ListItems.FirstOrDefault(item => item.Selected)?.Expression;
        valueList.ListItems.Clear();
        // The expression is a quoted empty string. The list then outputs empty text, which Restore
        // treats as the latest state.
        valueList.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(
            "<Latest state>", "\"\"")
        {
            Selected = string.IsNullOrWhiteSpace(selected) || selected == "\"\""
        });
        foreach (var reference in references)
        {
            // JSON serialization turns a reference into a quoted, escaped string literal. Example:
            // abc becomes "abc" with the quotes, so the item evaluates back to the exact reference
            // text and matches the stored selection.
            var expression = System.Text.Json.JsonSerializer.Serialize(reference.Reference);
            // Shows the state name when one was given, otherwise the raw reference.
            valueList.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(
                string.IsNullOrWhiteSpace(reference.StateName) ? reference.Reference : reference.StateName,
                expression)
            {
                Selected = expression.Equals(selected, StringComparison.Ordinal)
            });
        }

        // If the previously selected reference is no longer in the history, the selection falls
        // back to the latest-state item at index 0.
        if (!valueList.ListItems.Any(item => item.Selected))
            valueList.ListItems[0].Selected = true;
        _stateListSignature = signature;
        // Expiring the list pushes the rebuilt selection into input 5 on the next solution.
        valueList.ExpireSolution(false);
    }

    private void AddStateSource(GH_Document? document, int inputIndex, IGH_Param source)
    {
        // Attributes are created before the object is added so it has a canvas representation when
        // placed.
        source.CreateAttributes();
        document.AddObject(source, false, int.MaxValue);
        Params.Input[inputIndex].AddSource(source);
        // After connecting, the attached default sources are laid out beside the inputs according
        // to this component's layout profile.
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    private void RemoveProjectVisionStateUi(GH_Document? document)
    {
        // The prefix ends with ":" after this instance's GUID, so only this component's markers
        // match. That covers every marked parameter: panels, toggle, buttons and value list.
        var prefix = $"{StateUiMarkerPrefix}{InstanceGuid:D}:";
        // ToArray takes a snapshot first, because removing objects while enumerating
        // document.Objects would change the collection being read.
        foreach (var instance in document.Objects.OfType<IGH_Param>().Where(candidate =>
                     (candidate.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)).Cast<IGH_DocumentObject>().ToArray())
            document.RemoveObject(instance, false);
    }

    /// <summary>
    /// Example marker for input 5: the state prefix, then the GUID in hyphenated "D" format, then
    /// ":5". The trailing index keeps markers distinct across inputs.
    /// </summary>
    private string BuildStateUiMarker(int inputIndex) =>
        $"{StateUiMarkerPrefix}{InstanceGuid:D}:{inputIndex}";

    private void EnsureAgentStartOutputPanel(
        GH_Document? document,
        int outputIndex,
        int laneIndex,
        string label)
    {
        var output = Params.Output[outputIndex];
        // Any existing recipient means the output is already wired, so no second panel is added.
        if (output.Recipients.Count > 0) return;

        var panel = new Grasshopper.Kernel.Special.GH_Panel
        {
            Name = label,
            NickName = label,
            Description = $"{AgentStartUiMarkerPrefix}{InstanceGuid:D}:{outputIndex}"
        };
        panel.CreateAttributes();
        // The pivot comes from the output layout for the given lane, so the two agent panels get
        // separate positions.
        panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(this, laneIndex, 2, 90f, 220f);
        // The panel for output 9 (Start Here Info) is 220 units tall; the panel for output 10 is
        // 180.
        panel.Attributes.Bounds = new System.Drawing.RectangleF(panel.Attributes.Pivot.X, panel.Attributes.Pivot.Y, CompanionPanelWidth, outputIndex == 9 ? 220f : 180f);
        document.AddObject(panel, false, int.MaxValue);
        // Connecting the output as the panel's source makes the panel display that output's text.
        panel.AddSource(output);
    }

    private void RemoveAgentStartOutputPanels(GH_Document? document)
    {
        // Same GUID-scoped matching as the state UI removal, but only panels carrying the
        // agent-start prefix are deleted.
        var prefix = $"{AgentStartUiMarkerPrefix}{InstanceGuid:D}:";
        foreach (var panel in document.Objects
                     .OfType<Grasshopper.Kernel.Special.GH_Panel>()
                     .Where(candidate => (candidate.Description ?? string.Empty)
                         .StartsWith(prefix, StringComparison.Ordinal))
                     .ToArray())
            document.RemoveObject(panel, false);
    }
}
