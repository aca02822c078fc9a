/*
 * Grasshopper entry component with two text inputs, canvas scope and context update mode, and two
 * text outputs, start instructions and the project prompt. After it is added to a document, a
 * scheduled callback connects drop-down value lists to unwired inputs and text panels to unwired
 * outputs. Each of these companions is tagged with a marker description so RemovedFromDocument can
 * find and delete it. Each solve needs a layout from the saved document. With one, it bootstraps
 * the project, lazily creates the canvas, slider and operation coordinators, reconfigures them and
 * emits the prompt. Removal disposes and drops the coordinators, so re-adding the component builds
 * fresh ones.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DaltaLor.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DaltaLor
{
    /// <summary>
    /// Entry component: it owns the outer Agent/Canvas controls and provides two
    /// outputs whose structure deliberately matches the proven single-panel UI:
    /// a direct input-less Text Panel followed by a direct Text Panel.  Those
    /// two panels occupy the same relative pivots in both the Info and Prompt
    /// columns, so the resulting file stays as close as possible to a native
    /// GH Panel + GH Panel stack instead of inventing a measured GH_Group layout.
    /// </summary>
    public sealed class DaltaLorAgentStartV2Component : GH_Component, IDaltaLorAttachedLayoutProfile, IDaltaLorCanvasIntegrationOwner
    {
        /// <summary>
        /// Companion descriptions take the form prefix, instance GUID, then ":input-0", ":input-1",
        /// ":0" or ":1". RemoveCompanionUi matches up to the GUID and colon, so only this
        /// instance's companions are removed.
        /// </summary>
        private const string MarkerPrefix = "DaltaLor agent-start-v2-ui:";
        private const float PanelWidth = 680.0f;
        /// <summary>
        /// Shown after every successful solve and after every canvas status or error report, so the
        /// caption does not follow the integration's status text.
        /// </summary>
        private const string StableCanvasMessage = "1 | Copy Agent Start Prompt";
        /// <summary>
        /// These three coordinators are created on the first solve that finds a layout and are null
        /// before that and after removal. The menu handlers allow for that with null-conditional
        /// calls.
        /// </summary>
        private DaltaLorCanvasIntegrationCoordinator _canvasIntegration;
        private SliderFamilyMirrorCoordinator _sliderMirror;
        private DaltaLorAgentOperationCoordinator _operations;

        public DaltaLorAgentStartV2Component()
            : base(
                "Agent Start",
                "Agent Start",
                "Start here: exposes the project prompt and keeps Canvas, agent context and slider values synchronized.",
                "DaltaLor",
                "1 Start")
        {
        }

        /// <summary>
        /// Grasshopper matches saved objects to this type by this GUID, so it must stay fixed for
        /// existing files to load.
        /// </summary>
        public override Guid ComponentGuid => new Guid("c4c6ad36-c5f4-4478-8fae-55c0879e904b");
        protected override System.Drawing.Bitmap Icon => DaltaLorIcons.AgentStart;
        /// <summary>
        /// Hidden from the toolbar; DaltaLorAgentStartPlacement inserts the V3 type, not this
        /// one.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// Values read by the canvas layout through IDaltaLorAttachedLayoutProfile. The defaults
        /// side uses a 70 gap without width normalisation, and the outputs side a 90 gap with it.
        /// Both sides are centred vertically.
        /// </summary>
        float IDaltaLorAttachedLayoutProfile.AttachedDefaultsHorizontalGap => 70.0f;
        bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedPanelWidths => false;
        bool IDaltaLorAttachedLayoutProfile.CenterAttachedDefaultsVertically => true;
        float IDaltaLorAttachedLayoutProfile.AttachedOutputsHorizontalGap => 90.0f;
        bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedOutputPanelWidths => true;
        bool IDaltaLorAttachedLayoutProfile.CenterAttachedOutputsVertically => true;

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Companions are built one solution later, and only if this instance is still in the
            // document, since it may have been deleted or undone meanwhile.
            document.ScheduleSolution(1, scheduledDocument =>
            {
                if (!scheduledDocument.Objects.Any(candidate => ReferenceEquals(candidate, this))) return;
                EnsureInputCompanions(scheduledDocument);
                // Input lists come first, then both panels, and the output layout pass is
                // scheduled only once both panels exist.
                EnsureOutputPanel(scheduledDocument, 0, "Agent Start Here Info", 200.0f);
                EnsureOutputPanel(scheduledDocument, 1, "Agent Start Prompt", 180.0f);
                DaltaLorCanvasLayout.ScheduleAttachedOutputPanelsLayout(this, scheduledDocument);
                // Expires this component so the following solution recomputes it with the lists
                // and panels now attached.
                ExpireSolution(false);
            });
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Coordinators are disposed before the companions and base are handled, and they are
            // nulled so a later solve creates new ones.
            _canvasIntegration?.Dispose();
            _sliderMirror?.Dispose();
            _operations?.Dispose();
            _canvasIntegration = null;
            _sliderMirror = null;
            _operations = null;
            RemoveCompanionUi(document);
            base.RemovedFromDocument(document);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The default "Full Definition" matches the pre-selected list item and ParseScope's
            // fallback.
            pManager.AddTextParameter("Agent Canvas Scope", "Agent Canvas Scope",
                "Mirror Full Definition, DaltaLor Only or Off for the external agent.", GH_ParamAccess.item, "Full Definition");
            pManager.AddTextParameter("Agent Context Mode", "Agent Context Mode",
                "Automatic context updates or Paused. A paused context can be refreshed from the component menu; slider values remain mirrored automatically.",
                GH_ParamAccess.item, "Automatic");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Keep a single texture/output UI presentation: no additional
            // per-output labels and no artificial output column.
            pManager.AddTextParameter("Agent Start Here Info", "Agent Start Here Info", "Short human start instructions.", GH_ParamAccess.item);
            pManager.AddTextParameter("Agent Start Prompt", "Agent Start Prompt", "Prompt containing the exact DaltaLor project root.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess dataAccess)
        {
            var canvasScopeText = "Full Definition";
            var contextModeText = "Automatic";
            dataAccess.GetData(0, ref canvasScopeText);
            dataAccess.GetData(1, ref contextModeText);
            // The instructions are set before the layout check, so output 0 is filled even for an
            // unsaved document.
            dataAccess.SetData(0, DaltaLorGuidance.AgentStartInstructions());

            var document = OnPingDocument();
            // Without a layout, no coordinator is created or reconfigured in this solve, and
            // output 1 carries the save hint instead of a prompt.
            if (!SliderFamilyCanvasService.TryGetLayout(document, out var layout))
            {
                dataAccess.SetData(1, "Save the Grasshopper File. Then click Generate Agent Start Prompt.");
                Message = "1 | Save document first";
                return;
            }
            try
            {
                DaltaLorProjectBootstrap.Ensure(layout);
                if (_canvasIntegration == null) _canvasIntegration = new DaltaLorCanvasIntegrationCoordinator(this);
                // Configure runs on every solve with the parsed inputs, so a changed scope or mode
                // choice reaches the coordinator on the next solution.
                _canvasIntegration.Configure(
                    document, layout, ParseScope(canvasScopeText), ParseUpdateMode(contextModeText), forceRefresh: false);
                if (_sliderMirror == null) _sliderMirror = new SliderFamilyMirrorCoordinator(this);
                _sliderMirror.Configure(document, layout, AgentParameterScope.AllControls);
                if (_operations == null) _operations = new DaltaLorAgentOperationCoordinator(this);
                _operations.Configure(document, layout);
                dataAccess.SetData(1, AgentStartPromptBuilder.Build(layout));
                Message = StableCanvasMessage;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is SliderFamilyException)
            {
                var error = $"Agent Start unavailable: {ex.Message}";
                dataAccess.SetData(1, error);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                Message = "1 | Start unavailable";
            }
        }

        /// <summary>
        /// The status text is ignored; only the caption is reset.
        /// </summary>
        public void ReportCanvasIntegrationStatus(string status) => Message = StableCanvasMessage;

        public void ReportCanvasIntegrationError(string error)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
            Message = StableCanvasMessage;
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            var refresh = new ToolStripMenuItem("Update Agent Context now");
            // Before the first successful solve both coordinators are null and this item does
            // nothing.
            refresh.Click += (_, _) => { _canvasIntegration?.RequestMirrorRefresh(); _sliderMirror?.ReconcileNow(); };
            menu.Items.Add(refresh);
            var repairSlider = new ToolStripMenuItem("Repair / reconcile Slider Mirror");
            repairSlider.Click += (_, _) => _sliderMirror?.ReconcileNow();
            menu.Items.Add(repairSlider);
            menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
        }

        private void EnsureInputCompanions(GH_Document document)
        {
            EnsureValueList(document, 0, "Agent Canvas Scope",
                new[] { ("Full Definition", "\"Full Definition\"", true), ("DaltaLor Only", "\"DaltaLor Only\"", false), ("Off", "\"Off\"", false) });
            EnsureValueList(document, 1, "Agent Context Mode",
                new[] { ("Automatic", "\"Automatic\"", true), ("Paused (manual refresh)", "\"Manual\"", false) });
        }

        private void EnsureValueList(GH_Document document, int inputIndex, string name, IReadOnlyList<(string Label, string Value, bool Selected)> items)
        {
            // An input that is already wired, for example one restored from a saved file, keeps
            // its source and gets no new list.
            if (Params.Input[inputIndex].SourceCount > 0) return;
            var list = new GH_ValueList { Name = name, NickName = name, Description = $"{MarkerPrefix}{InstanceGuid:D}:input-{inputIndex}", ListMode = GH_ValueListMode.DropDown };
            // Clears whatever items a new GH_ValueList starts with, so only the given items
            // appear.
            list.ListItems.Clear();
            foreach (var item in items) list.ListItems.Add(new GH_ValueListItem(item.Label, item.Value) { Selected = item.Selected });
            list.CreateAttributes();
            document.AddObject(list, false, int.MaxValue);
            Params.Input[inputIndex].AddSource(list);
            // Place controls through the same path/timing as components already
            // existing in these documents. This avoids a separate placement rule
            // for controls inserted during AddedToDocument.
            DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
        }

        private void EnsureOutputPanel(GH_Document document, int outputIndex, string label, float height)
        {
            IGH_Param preview = Params.Output[outputIndex];
            // Any existing recipient means the output is already connected, so no panel is added.
            if (preview.Recipients.Count > 0) return;
            var panel = new GH_Panel { Name = label, NickName = label, Description = $"{MarkerPrefix}{InstanceGuid:D}:{outputIndex}" };
            panel.WireDisplay = GH_ParamWireDisplay.faint;
            panel.CreateAttributes();
            // BuildOutputPivot receives this output's index out of two outputs. The bounds then
            // give each panel the fixed 680 width and the height passed in, 200 for Info and 180
            // for Prompt.
            panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(this, outputIndex, 2, 90.0f, 220.0f);
            panel.Attributes.Bounds = new RectangleF(panel.Attributes.Pivot.X, panel.Attributes.Pivot.Y, PanelWidth, height);
            document.AddObject(panel, false, int.MaxValue);
            panel.AddSource(preview);
        }

        private void RemoveCompanionUi(GH_Document document)
        {
            var prefix = $"{MarkerPrefix}{InstanceGuid:D}:";
            // ToArray takes a snapshot of the matches before removal changes Objects. A null
            // description counts as empty and never matches.
            foreach (var obsolete in document.Objects.Where(candidate => (candidate.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)).ToArray())
                document.RemoveObject(obsolete, false);
        }

        /// <summary>
        /// Case-insensitive after trimming; null, empty and unknown text all give FullDefinition.
        /// "DaltaLor" alone also counts as DaltaLor Only.
        /// </summary>
        private static CanvasMirrorScope ParseScope(string value) => value?.Trim().ToLowerInvariant() switch
        {
            "off" => CanvasMirrorScope.Off,
            "daltalor only" or "daltalor" => CanvasMirrorScope.DaltaLorOnly,
            _ => CanvasMirrorScope.FullDefinition,
        };

        /// <summary>
        /// Only "Manual", trimmed and in any case, selects Manual. Typed text such as "Paused", a
        /// null value or anything else gives Automatic.
        /// </summary>
        private static CanvasMirrorUpdateMode ParseUpdateMode(string value) =>
            value?.Trim().Equals("Manual", StringComparison.OrdinalIgnoreCase) == true
                ? CanvasMirrorUpdateMode.Manual : CanvasMirrorUpdateMode.Automatic;
    }
}
