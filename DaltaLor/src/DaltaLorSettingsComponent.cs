/*
 * Provides the single per-document settings node: it reads five text or boolean inputs, parses
 * them into a DaltaLorAgentSettingsSnapshot, registers that snapshot for the document and outputs
 * a guide in German and English. When the node is added to a document, a scheduled callback feeds
 * each unconnected input with a companion. Inputs 0, 1, 2 and 4 get drop-down Value Lists and
 * input 3 gets a button, each tagged in its Description with a marker built from this instance's
 * GUID; removal deletes every object carrying that marker prefix. A second settings node in the
 * same document makes the solve stop with an error before anything is registered. Refresh Now is
 * edge-detected through _previousRefresh, and ResetRefresh schedules a callback that clears that
 * state when the marked button drives the input.
 */
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DaltaLor;

/// <summary>One visible, idempotent settings node. Its four Value Lists are companions, not a hidden store.</summary>
public sealed class DaltaLorSettingsComponent : GH_Component, IDaltaLorAttachedLayoutProfile
{
    /// <summary>
    /// Shared start of every companion marker; RemovedFromDocument matches on this text plus the
    /// instance GUID, so changing it stops companions created under the old text from being found.
    /// </summary>
    private const string MarkerPrefix = "DaltaLor settings-ui:";
    /// <summary>
    /// Refresh value seen in the last solve that got past the duplicate check; a refresh fires only
    /// on a false-to-true change against this value.
    /// </summary>
    private bool _previousRefresh;
    /// <summary>
    /// Set while a reset callback is queued, so repeated rising edges before it runs queue no
    /// further callbacks.
    /// </summary>
    private bool _resetScheduled;

    /// <summary>
    /// Registers under the "DaltaLor" category and the "1 Start" subcategory; name and nickname are
    /// the same text.
    /// </summary>
    public DaltaLorSettingsComponent()
        : base("DaltaLor Settings", "DaltaLor Settings", "Controls what the agent can see from this Grasshopper definition and which user controls are mirrored bidirectionally.", "DaltaLor", "1 Start")
    {
    }
    /// <summary>
    /// Grasshopper identifies the component type in saved documents by this GUID, so it has to stay
    /// constant.
    /// </summary>
    public override Guid ComponentGuid => new("A36532D4-CF35-4BEA-A33A-C0EDDA58B237");
    protected override System.Drawing.Bitmap Icon => DaltaLorIcons.Settings;
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    /// <summary>
    /// Layout preferences read through IDaltaLorAttachedLayoutProfile when the attached companions
    /// and output panels are arranged; the explicit interface implementation keeps them off the
    /// class's public members.
    /// </summary>
    float IDaltaLorAttachedLayoutProfile.AttachedDefaultsHorizontalGap => 70f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedPanelWidths => false;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedDefaultsVertically => true;
    float IDaltaLorAttachedLayoutProfile.AttachedOutputsHorizontalGap => 90f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedOutputPanelWidths => true;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedOutputsVertically => true;

#pragma warning disable CA1422 // The same compatibility surface used by other DaltaLor attached helpers.
    /// <summary>
    /// Companions are not created inside this call; they are created in a callback passed to
    /// ScheduleSolution with a 1 ms delay, which Grasshopper runs before that scheduled solution.
    /// </summary>
    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        document.ScheduleSolution(1, scheduled =>
        {
            // Input companions are ensured first and the guidance panel second, in the same
            // callback.
            EnsureCompanions(scheduled);
            DaltaLorGuidance.EnsurePanel(this, scheduled, 0, "DaltaLor Erklärung & Status", 0, 1, 360f, 160f);
            // Marks this node expired without recomputing now, so the scheduled solution that
            // follows the callback solves it again with its new sources.
            ExpireSolution(false);
        });
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // The registry entry and the guidance panel are removed before the companions and before
        // the base call.
        DaltaLorAgentSettingsRegistry.Remove(document, this);
        DaltaLorGuidance.RemovePanel(this, document);
        // The trailing colon keeps the match to this exact GUID; for example, "DaltaLor
        // settings-ui:{guid}:0" and "…:3" both start with it.
        var prefix = $"{MarkerPrefix}{InstanceGuid:D}:";
        // ToArray takes a snapshot of the matches, so RemoveObject does not change
        // document.Objects while it is being enumerated; a null Description counts as empty and
        // never matches.
        foreach (var item in document.Objects.Where(item => (item.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)).ToArray())
            document.RemoveObject(item, false);
        base.RemovedFromDocument(document);
    }
#pragma warning restore CA1422

    /// <summary>
    /// Input order is fixed: SolveInstance reads indices 0–4, EnsureCompanions attaches by index
    /// and ResetRefresh looks at input 3 for the button.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        // These default texts match the items EnsureCompanions pre-selects and the fallbacks of
        // the Parse methods.
        p.AddTextParameter("Canvas Scope", "Canvas Scope", "Which Canvas structure the agent mirror exposes.", GH_ParamAccess.item, "Full Definition");
        p.AddTextParameter("Context Updates", "Context Updates", "Automatic refresh after Canvas changes, or Paused until Refresh Now.", GH_ParamAccess.item, "Automatic");
        p.AddTextParameter("Parameter Scope", "Parameter Scope", "Which Sliders, Toggles, Value Lists and enabled Panels participate in the bidirectional parameter mirror.", GH_ParamAccess.item, "All Controls");
        p.AddBooleanParameter("Refresh Now", "Refresh Now", "One-shot refresh of Canvas context and the enabled parameter mirror.", GH_ParamAccess.item, false);
        p.AddTextParameter("Componentless Actions", "Componentless Actions", "Enable the closed typed Bake/Capture agent route, or disable it for this document.", GH_ParamAccess.item, "Safe Typed Actions");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        // The only output, index 0, carries either the guide or the duplicate-node error plus the
        // guide.
        p.AddTextParameter("Explanation & Recommended Uses", "Guide", "Definitions, practical use cases and recommended combinations.", GH_ParamAccess.item);
    }

    /// <summary>
    /// Each local starts at its default, so an input that yields no data leaves the default in
    /// place; indices follow registration order, so refresh is 3 and componentless is 4.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess da)
    {
        var canvas = "Full Definition"; var context = "Automatic"; var parameter = "All Controls"; var componentless = "Safe Typed Actions"; var refresh = false;
        da.GetData(0, ref canvas); da.GetData(1, ref context); da.GetData(2, ref parameter); da.GetData(3, ref refresh); da.GetData(4, ref componentless);
        // The parsers never reject text; unrecognised or null values fall back to the defaults.
        var settings = new DaltaLorAgentSettingsSnapshot(
            ParseCanvasScope(canvas),
            ParseContextMode(context),
            ParseParameterScope(parameter),
            ParseComponentlessOperationMode(componentless));
        var document = OnPingDocument();
        if (document is not null)
        {
            // The count includes this node, so any value above 1 means a duplicate; every
            // duplicate reports the error.
            var componentCount = document.Objects.OfType<DaltaLorSettingsComponent>().Count();
            if (componentCount > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Use exactly one DaltaLor Settings component per document.");
                // The early return skips the registry update and the _previousRefresh update, so a
                // duplicate node neither publishes settings nor tracks refresh edges.
                da.SetData(0, "Use exactly one DaltaLor Settings component per document." + Environment.NewLine + BuildGuide(settings));
                Message = "Duplicate settings";
                return;
            }
            // Registration runs on every successful solve, not only when an input changes.
            DaltaLorAgentSettingsRegistry.Set(document, this, settings);
            // Example: if the last value was false and the input is now true, the refresh fires; a
            // later solve that still reads true does nothing until false is seen again.
            if (refresh && !_previousRefresh)
            {
                // Every DaltaLorAgentStartV3Component in the document receives the snapshot with
                // forceRefresh set.
                foreach (var agent in document.Objects.OfType<DaltaLorAgentStartV3Component>())
                    agent.ApplySettings(settings, forceRefresh: true);
                ResetRefresh(document);
            }
        }
        // Recorded even when the node is not in a document, so the edge state follows every value
        // read.
        _previousRefresh = refresh;
        da.SetData(0, BuildGuide(settings));
        // With the default inputs this reads "Full Canvas | all parameters | safe agent actions".
        Message = $"{CanvasLabel(settings.CanvasScope)} | {ParameterLabel(settings.ParameterScope)} | {ComponentlessLabel(settings.ComponentlessOperationMode)}";
    }

    /// <summary>
    /// Adds a separator and the DaltaLor language menu after the standard component menu items.
    /// </summary>
    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        GH_DocumentObject.Menu_AppendSeparator(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    /// <summary>
    /// Each helper skips an input that already has any source, so running this again or after
    /// reopening adds no duplicates and leaves user wiring alone.
    /// </summary>
    private void EnsureCompanions(GH_Document document)
    {
        // Each tuple is (display name, expression, selected); the expressions are quoted so the
        // Value List emits text, and one item per list is selected.
        EnsureValueList(document, 0, "Canvas Scope", new[]
        {
            ("Full Definition", "\"Full Definition\"", true),
            ("DaltaLor Only", "\"DaltaLor Only\"", false),
            ("Off", "\"Off\"", false)});
        // The visible label "Paused (Refresh Now)" emits "Manual", which is the only text
        // ParseContextMode maps to Manual.
        EnsureValueList(document, 1, "Context Updates", new[] { ("Automatic", "\"Automatic\"", true), ("Paused (Refresh Now)", "\"Manual\"", false) });
        EnsureValueList(document, 2, "Parameter Scope", new[]
        {
            ("All Controls", "\"All Controls\"", true),
            ("DaltaLor Managed", "\"DaltaLor Managed\"", false),
            ("Off", "\"Off\"", false)});
        // Input 3 gets a button rather than a list; its marker is what ResetRefresh later looks
        // for.
        if (Params.Input[3].SourceCount == 0)
            Add(document, 3, new GH_ButtonObject { Name = "Refresh Now", NickName = "Refresh Now", Description = Marker(3) });
        EnsureValueList(document, 4, "Componentless Actions", new[] { ("Safe Typed Actions", "\"Safe Typed Actions\"", true), ("Off", "\"Off\"", false) });
    }

    /// <summary>
    /// Builds a drop-down list whose Description is the input's marker, which RemovedFromDocument
    /// uses for cleanup.
    /// </summary>
    private void EnsureValueList(GH_Document document, int input, string name, IReadOnlyList<(string Name, string Expression, bool Selected)> items)
    {
        if (Params.Input[input].SourceCount > 0) return;
        var list = new GH_ValueList { Name = name, NickName = name, Description = Marker(input), ListMode = GH_ValueListMode.DropDown };
        // Ensures the list holds exactly the given items, in the given order.
        list.ListItems.Clear();
        foreach (var item in items)
            list.ListItems.Add(new GH_ValueListItem(item.Name, item.Expression) { Selected = item.Selected });
        Add(document, input, list);
    }

    /// <summary>
    /// Attributes are created before the object is added to the document and wired to the input; a
    /// layout pass is scheduled after each companion, so up to five times per EnsureCompanions run.
    /// </summary>
    private void Add(GH_Document document, int input, IGH_Param source)
    {
        source.CreateAttributes();
        document.AddObject(source, false);
        Params.Input[input].AddSource(source);
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    /// <summary>
    /// A reset is queued only when input 3 is fed by the button carrying this node's marker; a
    /// user-wired toggle that stays true keeps _previousRefresh true, so it fires again only after
    /// switching to false and back.
    /// </summary>
    private void ResetRefresh(GH_Document document)
    {
        if (_resetScheduled) return;
        if (Params.Input[3].Sources.OfType<GH_ButtonObject>().FirstOrDefault(source => source.Description == Marker(3)) is null) return;
        _resetScheduled = true;
        // The callback clears both flags, so the next true read counts as a new rising edge and a
        // later edge can queue another reset.
        document.ScheduleSolution(1, _ => { _previousRefresh = false; _resetScheduled = false; });
    }

    /// <summary>
    /// Marker text ties a companion to this node and input, for example "DaltaLor
    /// settings-ui:{guid}:3" for the Refresh button.
    /// </summary>
    private string Marker(int input) => $"{MarkerPrefix}{InstanceGuid:D}:{input}";

    /// <summary>
    /// Input is trimmed and lower-cased before matching; null, empty or unknown text falls through
    /// to FullDefinition. Example: " DaltaLor Only " becomes "daltalor only" and gives
    /// DaltaLorOnly.
    /// </summary>
    internal static DaltaLor.Core.CanvasMirrorScope ParseCanvasScope(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "off" => DaltaLor.Core.CanvasMirrorScope.Off,
        "daltalor only" or "daltalor" => DaltaLor.Core.CanvasMirrorScope.DaltaLorOnly,
        _ => DaltaLor.Core.CanvasMirrorScope.FullDefinition
    };

    /// <summary>
    /// Only "Manual", trimmed and in any case, selects Manual; "Paused", null or anything else
    /// gives Automatic.
    /// </summary>
    internal static DaltaLor.Core.CanvasMirrorUpdateMode ParseContextMode(string? value) => value?.Trim().Equals("Manual", StringComparison.OrdinalIgnoreCase) == true
        ? DaltaLor.Core.CanvasMirrorUpdateMode.Manual
        : DaltaLor.Core.CanvasMirrorUpdateMode.Automatic;

    /// <summary>
    /// Unknown or empty text falls back to AllControls; the short form "daltalor" is accepted
    /// like the full name.
    /// </summary>
    internal static AgentParameterScope ParseParameterScope(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "off" => AgentParameterScope.Off,
        "daltalor managed" or "daltalor" => AgentParameterScope.DaltaLorManaged,
        _ => AgentParameterScope.AllControls
    };

    /// <summary>
    /// Only "Off", trimmed and in any case, disables the actions; null, empty or other text gives
    /// SafeTypedActions.
    /// </summary>
    internal static AgentComponentlessOperationMode ParseComponentlessOperationMode(string? value) => value?.Trim().Equals("Off", StringComparison.OrdinalIgnoreCase) == true
        ? AgentComponentlessOperationMode.Off
        : AgentComponentlessOperationMode.SafeTypedActions;

    /// <summary>
    /// Short labels shared by the node Message and the guide's active line; values not matched by
    /// the first two arms show as "Full Canvas".
    /// </summary>
    private static string CanvasLabel(DaltaLor.Core.CanvasMirrorScope scope) => scope switch
    {
        DaltaLor.Core.CanvasMirrorScope.Off => "Canvas off",
        DaltaLor.Core.CanvasMirrorScope.DaltaLorOnly => "GL Canvas",
        _ => "Full Canvas"
    };

    /// <summary>
    /// Values not matched by the first two arms show as "all parameters".
    /// </summary>
    private static string ParameterLabel(AgentParameterScope scope) => scope switch
    {
        AgentParameterScope.Off => "parameters off",
        AgentParameterScope.DaltaLorManaged => "GL parameters",
        _ => "all parameters"
    };

    /// <summary>
    /// Every value other than Off reads as "safe agent actions".
    /// </summary>
    private static string ComponentlessLabel(AgentComponentlessOperationMode mode) => mode == AgentComponentlessOperationMode.Off
        ? "agent actions off"
        : "safe agent actions";

    /// <summary>
    /// German text comes first and English second, with five null arguments after them; the active
    /// line prints ContextMode through enum ToString, so it shows the member name, such as
    /// "Automatic" or "Manual".
    /// </summary>
    private static string BuildGuide(DaltaLorAgentSettingsSnapshot settings) => DaltaLorGuidance.Text(
        "DALTALOR SETTINGS\n\n" +
        "1. Canvas Scope = WAS der Agent vom Canvas liest.\n" +
        "- Full Definition: alle Komponenten und Verbindungen. Standard fuer neue Projekte.\n" +
        "- DaltaLor Only: nur DaltaLor und seine Randverbindungen. Gut fuer grosse bestehende Definitionen.\n" +
        "- Off: kein Canvas-Spiegel; nur Datei-/Stationsarbeit.\n\n" +
        "2. Context Updates = WANN der Canvas-Spiegel aktualisiert wird.\n" +
        "- Automatic: nach relevanten Aenderungen. Empfohlener Standard.\n" +
        "- Paused: erst nach Refresh Now. Gut waehrend groesserer manueller Umbauten.\n\n" +
        "3. Parameter Scope = WELCHE Slider, Toggles, Value Lists und freigegebenen Panels bidirektional gespiegelt werden.\n" +
        "- All Controls: alle unterstuetzten Bedienelemente.\n" +
        "- DaltaLor Managed: nur von DaltaLor erzeugte, verbundene oder referenzierte Bedienelemente.\n" +
        "- Off: keine automatische Parametersynchronisation.\n\n" +
        "4. Componentless Actions\n" +
        "- Safe Typed Actions: nur benannte, validierte und quittierte Aktionen. Empfohlen.\n" +
        "- Off: keine unsichtbaren Agentenaktionen; sichtbare Komponenten bleiben nutzbar.\n\n" +
        "EMPFOHLENE KOMBINATIONEN\n" +
        "- Neues Projekt: Full Definition + Automatic + All Controls.\n" +
        "- Grosse bestehende Definition: DaltaLor Only + Automatic + DaltaLor Managed.\n" +
        "- Ruhiger manueller Umbau: benoetigte Scopes + Paused; danach einmal Refresh Now.\n\n" +
        $"Aktiv: {CanvasLabel(settings.CanvasScope)} | {settings.ContextMode} | {ParameterLabel(settings.ParameterScope)} | {ComponentlessLabel(settings.ComponentlessOperationMode)}.\nDiese Einstellungen erweitern niemals Berechtigungen, Kosten, Webzugriff, Bake- oder Bildfreigaben.",
        "DALTALOR SETTINGS\n\n" +
        "1. Canvas Scope = WHAT canvas structure the agent reads.\n" +
        "- Full Definition: all components and wires; default for new projects.\n" +
        "- DaltaLor Only: DaltaLor plus boundary connections; useful in large existing definitions.\n" +
        "- Off: no canvas mirror; Station/file work only.\n\n" +
        "2. Context Updates = WHEN the canvas mirror refreshes.\n" +
        "- Automatic: after relevant changes; recommended default.\n" +
        "- Paused: only after Refresh Now; useful during larger manual edits.\n\n" +
        "3. Parameter Scope = WHICH Sliders, Toggles, Value Lists and enabled Panels are mirrored bidirectionally.\n" +
        "- All Controls: every supported control.\n" +
        "- DaltaLor Managed: only controls created, connected or referenced by DaltaLor.\n" +
        "- Off: no automatic parameter synchronization.\n\n" +
        "4. Componentless Actions\n" +
        "- Safe Typed Actions: named, validated and receipted actions only; recommended.\n" +
        "- Off: no invisible agent actions; visible components remain available.\n\n" +
        "RECOMMENDED COMBINATIONS\n" +
        "- New project: Full Definition + Automatic + All Controls.\n" +
        "- Large existing definition: DaltaLor Only + Automatic + DaltaLor Managed.\n" +
        "- Quiet manual edit: required scopes + Paused; then press Refresh Now once.\n\n" +
        $"Active: {CanvasLabel(settings.CanvasScope)} | {settings.ContextMode} | {ParameterLabel(settings.ParameterScope)} | {ComponentlessLabel(settings.ComponentlessOperationMode)}.\nThese settings never expand permissions, costs, web access, Bake or image approval.",
        null,
        null,
        null,
        null,
        null);
}
