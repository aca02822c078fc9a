/*
 * Provides a Grasshopper component that runs one allowlisted Rhino view action each time the Run
 * Now input goes from false to true. Each attempt writes a receipt through RhinoActionContract
 * into the project layout. The last success, action, receipt path and status are kept in fields
 * between solutions, so the outputs keep showing the latest result while idle. When the component
 * is placed, it creates a value list and a button for any input with nothing wired, tagging each
 * with a per-instance marker. On removal it deletes the objects carrying that marker.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DaltaLor.Core;
using Rhino;

namespace DaltaLor;

public sealed class DaltaLorRhinoActionsComponent : GH_Component, IDaltaLorAttachedLayoutProfile
{
    /// <summary>
    /// The prefix is combined with InstanceGuid and an input index and stored in a companion's
    /// Description. RemovedFromDocument and ResetAttachedRunToggle use it to find the objects this
    /// instance owns.
    /// </summary>
    private const string MarkerPrefix = "DaltaLor rhino-actions-ui:";
    /// <summary>
    /// Holds the previous Run Now value for rising-edge detection; _resetScheduled stops more than
    /// one toggle reset from being queued at once.
    /// </summary>
    private bool _previousRun;
    private bool _resetScheduled;
    private bool _lastSuccess;
    private string _lastAction = string.Empty;
    private string _receiptPath = string.Empty;
    private string _status = "Choose one fixed Rhino view action and trigger Run Now once.";

    public DaltaLorRhinoActionsComponent()
        : base("Rhino Actions", "Rhino Actions", "Run one fixed, non-destructive Rhino view command with a project-local receipt. Arbitrary commands are never accepted.", "DaltaLor", "2 Project") { }

    public override Guid ComponentGuid => new("A7E6C781-980A-4F4D-A83F-30199A499ACD");
    protected override Bitmap Icon => DaltaLorIcons.RhinoActions;

    public override GH_Exposure Exposure => GH_Exposure.quarternary;

    bool IDaltaLorAttachedLayoutProfile.CenterAttachedDefaultsVertically => true;
    float IDaltaLorAttachedLayoutProfile.AttachedDefaultsHorizontalGap => 130f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedPanelWidths => false;
    float IDaltaLorAttachedLayoutProfile.AttachedOutputsHorizontalGap => 130f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedOutputPanelWidths => false;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedOutputsVertically => true;

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Companion and panel creation is deferred to a scheduled solution callback instead of
        // running inside AddedToDocument.
        document.ScheduleSolution(1, scheduled =>
        {
            EnsureCompanions(scheduled);
            DaltaLorGuidance.EnsurePanel(this, scheduled, 3, "DaltaLor Erklärung & Status", 0, 1, 360f, 160f);
        });
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        DaltaLorGuidance.RemovePanel(this, document);
        // The trailing colon limits matches to this instance's markers, such as ":0" and ":1".
        // ToArray snapshots the matches before any are removed from the collection being filtered.
        string prefix = MarkerPrefix + InstanceGuid.ToString("D") + ":";
        foreach (IGH_DocumentObject item in document.Objects
                     .Where(item => (item.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal))
                     .ToArray())
            document.RemoveObject(item, false);
        base.RemovedFromDocument(document);
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        // The default ID matches the item preselected in the companion value list.
        p.AddTextParameter("Action", "Action", "One fixed Rhino Action from the attached allowlist.", GH_ParamAccess.item, "zoom_extents");
        p.AddBooleanParameter("Run Now", "Run Now", "Rising edge executes the fixed action once, then resets.", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddBooleanParameter("Success", "Success", "True after the latest fixed Rhino Action executed successfully.", GH_ParamAccess.item);
        p.AddTextParameter("Action", "Action", "Resolved action ID and display name.", GH_ParamAccess.item);
        p.AddTextParameter("Receipt", "Receipt", "Project-local JSON receipt proving the latest action.", GH_ParamAccess.item);
        p.AddTextParameter("Explanation & Status", "Guide", "Allowlist, safety boundary and current result.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // These defaults stand when an input supplies no data.
        string action = "zoom_extents";
        bool run = false;
        da.GetData(0, ref action);
        da.GetData(1, ref run);

        RhinoActionDefinition? definition = null;
        try
        {
            // An unknown ID throws InvalidDataException. definition then stays null, nothing runs,
            // and _lastAction keeps its previous text.
            definition = RhinoActionContract.Resolve(action);
            _lastAction = definition.DisplayName + " (" + definition.Id + ")";
        }
        catch (InvalidDataException exception)
        {
            _lastSuccess = false;
            _status = exception.Message;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _status);
        }

        // A run happens only on a false-to-true change. True in two consecutive solutions runs
        // once. _previousRun updates even when the action is invalid, so that press is consumed.
        bool rising = run && !_previousRun;
        _previousRun = run;
        GH_Document? document = OnPingDocument();
        if (rising && definition is not null)
        {
            // Without a layout there is nowhere to write a receipt, so this branch only sets the
            // status.
            if (document is null || !SliderFamilyCanvasService.TryGetLayout(document, out ProjectLayout layout))
            {
                _lastSuccess = false;
                _status = "Save the Grasshopper document before running a Rhino Action.";
            }
            else if (RhinoDoc.ActiveDoc is null)
            {
                _lastSuccess = false;
                _status = "No active Rhino document is available.";
                // A receipt is still written, so a failed attempt leaves a record too.
                _receiptPath = RhinoActionContract.WriteReceipt(layout, InstanceGuid, definition, false, _status);
            }
            else
            {
                try
                {
                    _lastSuccess = RhinoApp.RunScript(definition.Script, true);
                    _status = _lastSuccess ? "Executed " + definition.DisplayName + "." : "Rhino rejected " + definition.DisplayName + ".";
                    _receiptPath = RhinoActionContract.WriteReceipt(layout, InstanceGuid, definition, _lastSuccess, _status);
                    if (!_lastSuccess)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _status);
                }
                catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    _lastSuccess = false;
                    _status = "Rhino Action failed: " + exception.Message;
                    _receiptPath = RhinoActionContract.WriteReceipt(layout, InstanceGuid, definition, false, _status);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _status);
                }
            }

            // A reset follows every rising-edge attempt, whether or not it succeeded.
            if (document is not null)
                ResetAttachedRunToggle(document);
        }

        da.SetData(0, _lastSuccess);
        da.SetData(1, _lastAction);
        da.SetData(2, _receiptPath);
        da.SetData(3, BuildGuide());
        Message = _lastSuccess ? "Action complete" : "Safe actions";
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    private void EnsureCompanions(GH_Document document)
    {
        // Companions are added only to unwired inputs, so existing connections stay untouched.
        if (Params.Input[0].SourceCount == 0)
        {
            GH_ValueList list = new()
            {
                Name = "Rhino Action",
                NickName = "Rhino Action",
                Description = Marker(0),
                ListMode = GH_ValueListMode.DropDown
            };
            list.ListItems.Clear();
            // Each item's expression wraps the ID in double quotes, so the list emits the ID as
            // text and not as a bare identifier.
            foreach (RhinoActionDefinition action in RhinoActionContract.Definitions)
                list.ListItems.Add(new GH_ValueListItem(action.DisplayName, "\"" + action.Id + "\"") { Selected = action.Id == "zoom_extents" });
            AddCompanion(document, 0, list);
        }

        if (Params.Input[1].SourceCount == 0)
            AddCompanion(document, 1, new GH_ButtonObject { Name = "Run Now", NickName = "Run Now", Description = Marker(1) });
    }

    private void AddCompanion(GH_Document document, int inputIndex, IGH_Param source)
    {
        source.CreateAttributes();
        document.AddObject(source, false, int.MaxValue);
        Params.Input[inputIndex].AddSource(source);
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    /// <summary>
    /// Looks only among Run Now sources for a GH_BooleanToggle whose Description equals Marker(1).
    /// If none is found, nothing is scheduled and _resetScheduled stays false.
    /// </summary>
    private void ResetAttachedRunToggle(GH_Document document)
    {
        if (_resetScheduled)
            return;
        GH_BooleanToggle? toggle = Params.Input[1].Sources.OfType<GH_BooleanToggle>()
            .FirstOrDefault(source => source.Description == Marker(1));
        if (toggle is null)
            return;
        _resetScheduled = true;
        // The callback turns the toggle off and expires it. It also clears _previousRun so the
        // next true counts as a rising edge, and frees the guard for the next reset.
        document.ScheduleSolution(1, _ =>
        {
            toggle.Value = false;
            toggle.ExpireSolution(false);
            _previousRun = false;
            _resetScheduled = false;
        });
    }

    /// <summary>
    /// Example: index 1 gives "DaltaLor rhino-actions-ui:&lt;instance GUID in D format&gt;:1".
    /// </summary>
    private string Marker(int index) => $"{MarkerPrefix}{InstanceGuid:D}:{index}";

    /// <summary>
    /// Joins the localized instructions, the current status and the allowlist summary into the text
    /// of the guide output.
    /// </summary>
    private string BuildGuide() => DaltaLorGuidance.Text(
        "Wähle eine Ansicht oder Zoom Extents und drücke Run Now einmal. Das ändert die Rhino-Ansicht, nicht deine Geometrie. ",
        "Choose a view or Zoom Extents, then press Run Now once. This changes the Rhino view, not your geometry. ")
        + _status + " Allowed actions: " + RhinoActionContract.BuildAllowlistSummary()
        + ". This component has no arbitrary command input. File, import/export, script, plugin, process, URL and shell commands are impossible through this contract. A completed action writes rhino/actions/latest.json and an immutable history receipt.";
}
