/*
 * Keeps one agent-settings snapshot per Grasshopper document and defines the hidden Agent Start
 * component, which exposes instructions and a project-root prompt for an external agent. The
 * registry stores settings weakly per document and pushes every change to each
 * DaltaLorAgentStartV3Component in that document. The Agent Start component, once added, schedules
 * creation of its own input value lists, refresh button and output panels. It tags each of these
 * with a description marker so it can find and delete exactly those objects when it is removed.
 * Each solve parses the inputs, makes sure the project layout exists, and syncs the canvas to
 * files when Refresh turns on. It then configures a lazily created canvas-integration coordinator
 * and outputs the prompt. The assembly-priority class runs placement initialization once when
 * Grasshopper loads the plugin.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System.Windows.Forms;

namespace DaltaLor
{
    /// <summary>
    /// Immutable settings value; as a record it compares by value, and each Set replaces the whole
    /// snapshot.
    /// </summary>
    internal sealed record DaltaLorAgentSettingsSnapshot(
        CanvasMirrorScope CanvasScope,
        CanvasMirrorUpdateMode ContextMode,
        AgentParameterScope ParameterScope,
        AgentComponentlessOperationMode ComponentlessOperationMode)
    {
        /// <summary>
        /// Returned for documents with no registered settings, and restored when the registering
        /// settings component is removed.
        /// </summary>
        internal static DaltaLorAgentSettingsSnapshot Default { get; } = new(
            CanvasMirrorScope.FullDefinition,
            CanvasMirrorUpdateMode.Automatic,
            AgentParameterScope.AllControls,
            AgentComponentlessOperationMode.SafeTypedActions);

    }

    internal static class DaltaLorAgentSettingsRegistry
    {
        /// <summary>
        /// ConditionalWeakTable does not keep a document alive, so a document's state vanishes once
        /// the document is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<GH_Document, State> States = new();

        internal static DaltaLorAgentSettingsSnapshot Get(GH_Document document)
        {
            return States.TryGetValue(document, out var state)
                ? state.Settings
                : DaltaLorAgentSettingsSnapshot.Default;
        }

        /// <summary>
        /// Last caller wins: both the settings and the owner are overwritten. Every V3 start
        /// component in the document then receives the settings without a forced refresh.
        /// </summary>
        internal static void Set(
            GH_Document document,
            DaltaLorSettingsComponent owner,
            DaltaLorAgentSettingsSnapshot settings)
        {
            var state = States.GetOrCreateValue(document);
            state.Settings = settings;
            // Weak reference, so the registry alone does not keep a deleted settings component
            // alive.
            state.Owner = new WeakReference<DaltaLorSettingsComponent>(owner);
            foreach (var component in document.Objects.OfType<DaltaLorAgentStartV3Component>())
            {
                component.ApplySettings(settings, forceRefresh: false);
            }
        }

        /// <summary>
        /// Resets only when the caller is the currently registered owner. For example, if component
        /// A sets, then B sets, and then A is removed, nothing changes because B is the owner.
        /// </summary>
        internal static void Remove(GH_Document document, DaltaLorSettingsComponent owner)
        {
            if (!States.TryGetValue(document, out var state)
                || state.Owner == null
                || !state.Owner.TryGetTarget(out var registeredOwner)
                || !ReferenceEquals(registeredOwner, owner))
            {
                return;
            }

            // After a reset, components get the defaults with forceRefresh true, unlike Set.
            state.Settings = DaltaLorAgentSettingsSnapshot.Default;
            state.Owner = null;
            foreach (var component in document.Objects.OfType<DaltaLorAgentStartV3Component>())
            {
                component.ApplySettings(state.Settings, forceRefresh: true);
            }
        }

        private sealed class State
        {
            internal DaltaLorAgentSettingsSnapshot Settings = DaltaLorAgentSettingsSnapshot.Default;
            internal WeakReference<DaltaLorSettingsComponent>? Owner;
        }
    }

    /// <summary>
    /// Hidden first-step component that outputs agent instructions and a prompt, and drives the
    /// canvas mirror through a coordinator that reports status back via the two Report methods.
    /// </summary>
    public sealed class DaltaLorAgentStartComponent : GH_Component, IDaltaLorAttachedLayoutProfile, IDaltaLorCanvasIntegrationOwner
    {
        /// <summary>
        /// Combined with InstanceGuid in the Description of every companion object this component
        /// creates, so RemoveCompanionUi can find them by prefix.
        /// </summary>
        private const string PanelMarkerPrefix = "DaltaLor agent-start-ui:";
        private const float PanelWidth = 680f;

        private DaltaLorCanvasIntegrationCoordinator? _canvasIntegration;
        /// <summary>
        /// Refresh value from the previous successful solve, used to act only when Refresh turns
        /// from false to true.
        /// </summary>
        private bool _lastRefresh;
        /// <summary>
        /// Shown under the message line until a sync or a coordinator report replaces it.
        /// </summary>
        private string _canvasStatus = "Canvas mirror starting";

        public DaltaLorAgentStartComponent()
            : base(
                "DaltaLor Agent Start",
                "GL Agent Start",
                "First DaltaLor step: exposes a short human instruction and the exact project-root prompt for an external file-capable agent.",
                "DaltaLor",
                "Project")
        {
        }

        public override Guid ComponentGuid => new("CC14D86C-A4DB-4732-AB93-48AABA88AE14");
        protected override System.Drawing.Bitmap Icon => DaltaLorIcons.AgentStart;
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// Layout profile values read through IDaltaLorAttachedLayoutProfile when attached input
        /// companions and output panels are arranged.
        /// </summary>
        float IDaltaLorAttachedLayoutProfile.AttachedDefaultsHorizontalGap => 70f;
        bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedPanelWidths => false;
        bool IDaltaLorAttachedLayoutProfile.CenterAttachedDefaultsVertically => false;
        float IDaltaLorAttachedLayoutProfile.AttachedOutputsHorizontalGap => 90f;
        bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedOutputPanelWidths => true;
        bool IDaltaLorAttachedLayoutProfile.CenterAttachedOutputsVertically => true;

        /// <summary>
        /// Objects are added inside a scheduled callback rather than immediately.
        /// ExpireSolution(false) then makes this component recompute with the newly wired sources.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            document.ScheduleSolution(1, scheduledDocument =>
            {
                EnsureInputCompanions(scheduledDocument);
                EnsureOutputPanel(scheduledDocument, 0, "Agent Start Here Info", 200f);
                EnsureOutputPanel(scheduledDocument, 1, "Agent Start Prompt", 180f);
                DaltaLorCanvasLayout.ScheduleAttachedOutputPanelsLayout(this, scheduledDocument);
                ExpireSolution(false);
            });
        }

        /// <summary>
        /// The coordinator is disposed first so it stops reacting before the companion objects are
        /// deleted.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            _canvasIntegration?.Dispose();
            _canvasIntegration = null;
            RemoveCompanionUi(document);
            base.RemovedFromDocument(document);
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // These defaults match the pre-selected value-list items and the fallbacks of
            // ParseScope and ParseUpdateMode.
            pManager.AddTextParameter(
                "Canvas Scope",
                "Canvas Scope",
                "Mirror Full Definition, DaltaLor Only or Off for the external agent.",
                GH_ParamAccess.item,
                "Full Definition");
            pManager.AddTextParameter(
                "Update Mode",
                "Update Mode",
                "Automatic event-driven mirror updates or Manual refresh only.",
                GH_ParamAccess.item,
                "Automatic");
            pManager.AddBooleanParameter(
                "Refresh Project Mirror",
                "Refresh",
                "Refresh the selected Canvas mirror and synchronize current Canvas controls to the Slider Family files.",
                GH_ParamAccess.item,
                false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(
                "Agent Start Here Info",
                "Agent Start Here Info",
                "Short human instructions for starting an external file-capable agent.",
                GH_ParamAccess.item);
            pManager.AddTextParameter(
                "Agent Start Prompt",
                "Agent Start Prompt",
                "Short prompt containing the exact current DaltaLor project root.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess dataAccess)
        {
            // Defaults remain in effect if GetData finds no data on an input.
            var scopeRaw = "Full Definition";
            var updateRaw = "Automatic";
            var refresh = false;
            dataAccess.GetData(0, ref scopeRaw);
            dataAccess.GetData(1, ref updateRaw);
            dataAccess.GetData(2, ref refresh);

            var canvasScope = ParseScope(scopeRaw);
            var updateMode = ParseUpdateMode(updateRaw);
            // Instructions are set before the layout check, so they appear even when the document
            // has no layout yet.
            dataAccess.SetData(0, DaltaLorGuidance.AgentStartInstructions());

            var document = OnPingDocument();
            // With no layout, output 1 carries the save instruction and the method stops before
            // any project work.
            if (!SliderFamilyCanvasService.TryGetLayout(document, out var layout))
            {
                dataAccess.SetData(
                    1,
                    "Save the Grasshopper File. Then click Generate Agent Start Prompt.");
                Message = "1 | Save document first";
                return;
            }

            try
            {
                DaltaLorProjectBootstrap.Ensure(layout);
                SliderFamilyCanvasService.EnsureAllView(document, layout, AgentParameterScope.AllControls);
                // Rising-edge detection: for solves with Refresh false, true, true, false, the
                // sync runs only on the second solve.
                var refreshRequested = refresh && !_lastRefresh;
                if (refreshRequested)
                {
                    var canvasSync = SliderFamilyCanvasService.SyncCanvasToFiles(
                        document,
                        layout,
                        "canvas",
                        AgentParameterScope.AllControls);
                    SliderFamilyCanvasService.ScheduleProjectSourceStationRefresh(document);
                    _canvasStatus = $"Canvas + {canvasSync.ControlCount} controls refreshed";
                }

                // Created once and reused; every solve reconfigures it with the current scope,
                // mode and refresh flag.
                _canvasIntegration ??= new DaltaLorCanvasIntegrationCoordinator(this);
                _canvasIntegration.Configure(document, layout, canvasScope, updateMode, refreshRequested);
                // Updated only on the success path; if an exception occurs earlier, the old value
                // stays, and a still-true Refresh counts as a new press on the next solve.
                _lastRefresh = refresh;

                dataAccess.SetData(1, AgentStartPromptBuilder.Build(layout));
                Message = "1 | Copy Agent Start Prompt\n" + _canvasStatus;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                var warning = "Agent Start Prompt unavailable: " + ex.Message;
                dataAccess.SetData(1, warning);
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    warning);
                Message = "1 | Start unavailable";
            }
        }

        /// <summary>
        /// Called by the coordinator; the status persists in _canvasStatus, so the next successful
        /// solve shows it again.
        /// </summary>
        public void ReportCanvasIntegrationStatus(string status)
        {
            _canvasStatus = status;
            Message = "1 | Copy Agent Start Prompt\n" + status;
        }

        /// <summary>
        /// The full error text goes into the runtime warning, while the stored status keeps only a
        /// fixed short label.
        /// </summary>
        public void ReportCanvasIntegrationError(string error)
        {
            _canvasStatus = "Canvas bridge error";
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Warning,
                error);
            Message = "1 | Canvas bridge error";
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
        }

        /// <summary>
        /// Skips the output if anything is already wired to it, so re-adding the component does not
        /// stack duplicate panels.
        /// </summary>
        private void EnsureOutputPanel(GH_Document document, int outputIndex, string label, float height)
        {
            var output = Params.Output[outputIndex];
            if (output.Recipients.Count > 0)
            {
                return;
            }

            var panel = new GH_Panel
            {
                Name = label,
                NickName = label,
                Description = $"{PanelMarkerPrefix}{InstanceGuid:D}:{outputIndex}",
                WireDisplay = GH_ParamWireDisplay.faint
            };
            panel.CreateAttributes();
            panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(
                this,
                outputIndex,
                2,
                90f,
                220f);
            // The pivot is used as the panel's top-left corner, with the fixed width and the
            // caller's height.
            panel.Attributes.Bounds = new RectangleF(
                panel.Attributes.Pivot.X,
                panel.Attributes.Pivot.Y,
                PanelWidth,
                height);
            document.AddObject(panel, false);
            // The panel is added to the document before being wired to the output.
            panel.AddSource(output);
        }

        /// <summary>
        /// Each companion is created only for an input that has no source yet, so user-wired
        /// sources are left alone.
        /// </summary>
        private void EnsureInputCompanions(GH_Document document)
        {
            EnsureValueList(document, 0, "Canvas Scope", new[]
            {
                ("Full Definition", "\"Full Definition\"", true),
                ("DaltaLor Only", "\"DaltaLor Only\"", false),
                ("Off", "\"Off\"", false)
            });
            EnsureValueList(document, 1, "Mirror Update Mode", new[]
            {
                ("Automatic", "\"Automatic\"", true),
                ("Manual", "\"Manual\"", false)
            });
            if (Params.Input[2].SourceCount == 0)
            {
                // A button object outputs true only while pressed, which feeds the rising-edge
                // check in SolveInstance.
                AddInputCompanion(document, 2, new GH_ButtonObject
                {
                    Name = "Refresh Project Mirror",
                    NickName = "Refresh Canvas + Sliders",
                    Description = $"{PanelMarkerPrefix}{InstanceGuid:D}:input-2"
                });
            }
        }

        /// <summary>
        /// Expressions are quoted so each item outputs text, and the item flagged Selected becomes
        /// the initial choice.
        /// </summary>
        private void EnsureValueList(
            GH_Document document,
            int inputIndex,
            string name,
            IReadOnlyList<(string Name, string Expression, bool Selected)> items)
        {
            if (Params.Input[inputIndex].SourceCount > 0)
            {
                return;
            }

            var source = new GH_ValueList
            {
                Name = name,
                NickName = name,
                Description = $"{PanelMarkerPrefix}{InstanceGuid:D}:input-{inputIndex}",
                ListMode = GH_ValueListMode.DropDown
            };
            // Existing items are cleared so the list holds exactly the given entries.
            source.ListItems.Clear();
            foreach (var item in items)
            {
                source.ListItems.Add(new GH_ValueListItem(item.Name, item.Expression)
                {
                    Selected = item.Selected
                });
            }
            AddInputCompanion(document, inputIndex, source);
        }

        /// <summary>
        /// Attributes are created before the object is added, and a defaults layout pass is
        /// scheduled after each companion is wired.
        /// </summary>
        private void AddInputCompanion(GH_Document document, int inputIndex, IGH_Param source)
        {
            source.CreateAttributes();
            document.AddObject(source, false);
            Params.Input[inputIndex].AddSource(source);
            DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
        }

        private void RemoveCompanionUi(GH_Document document)
        {
            // Includes this instance's GUID, so companions of other Agent Start components are not
            // matched.
            var prefix = $"{PanelMarkerPrefix}{InstanceGuid:D}:";
            foreach (var candidate in document.Objects
                .Where(candidate => (candidate.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal))
                .ToArray())
            {
                document.RemoveObject(candidate, false);
            }
        }

        /// <summary>
        /// Trimmed and compared in lower case. "DaltaLor Only" and "daltalor" map to DaltaLorOnly,
        /// "off" maps to Off, and anything else, including null and "Full Definition", maps to
        /// FullDefinition.
        /// </summary>
        private static CanvasMirrorScope ParseScope(string? value)
        {
            return value?.Trim().ToLowerInvariant() switch
            {
                "off" => CanvasMirrorScope.Off,
                "daltalor only" => CanvasMirrorScope.DaltaLorOnly,
                "daltalor" => CanvasMirrorScope.DaltaLorOnly,
                _ => CanvasMirrorScope.FullDefinition
            };
        }

        private static CanvasMirrorUpdateMode ParseUpdateMode(string? value)
        {
            // Only "Manual", in any case and with surrounding spaces trimmed, selects Manual; null
            // yields null == true, which is false, so it selects Automatic.
            return value?.Trim().Equals("Manual", StringComparison.OrdinalIgnoreCase) == true
                ? CanvasMirrorUpdateMode.Manual
                : CanvasMirrorUpdateMode.Automatic;
        }
    }

    public sealed class DaltaLorAssemblyPriority : GH_AssemblyPriority
    {
        /// <summary>
        /// Runs at plugin load; Continue lets Grasshopper go on loading the assembly.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            DaltaLorAgentStartPlacement.Initialize();
            return GH_LoadingInstruction.Continue;
        }
    }
}
