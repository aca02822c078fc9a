/*
 * Lays out newly created scene-layer and structured-bake components together with their marker
 * parameters, and captures a snapshot of a Grasshopper document's objects, wires and port
 * presentation. Markers are tied to an owner by description text: a marker prefix followed by the
 * owner's instance GUID. CanvasHostState.Capture records each object's pivot, nickname, preview
 * flag and station presentation, then each wire with its source order. CanvasExecutionEffects is a
 * mutable holder for layout mode, a reserved control zone, control groups, change flags, counters
 * and station lists.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using DaltaLor.Core;
using System.Security.Cryptography;
using System.Drawing;

namespace DaltaLor;

internal static partial class GrasshopperCanvasPlanExecutor
{
    private static void LayoutFreshScenePackages(GH_Document document, DaltaLorSceneLayersComponent scene, DaltaLorStructuredBakeComponent bake)
    {
        // Both owners are laid out first so that their bounds and port pivots are current before
        // the markers are placed against them.
        scene.Attributes.PerformLayout();
        bake.Attributes.PerformLayout();
        foreach (var marker in document.Objects.OfType<Param_GenericObject>())
        {
            // The GUID is formatted with "D", which is hyphenated and has no braces, so a marker
            // matches only when its description is exactly the prefix followed by that text.
            var isSceneOutput = marker.Description == ScenePackageOutputMarker + scene.InstanceGuid.ToString("D");
            var isBakeInput = marker.Description == ScenePackageInputMarker + bake.InstanceGuid.ToString("D");
            if (!isSceneOutput && !isBakeInput)
                continue;

            // The marker is laid out before its Width and Height are read below.
            marker.Attributes.PerformLayout();
            GH_Component owner = isSceneOutput ? scene : bake;
            // The x argument puts an output marker's left edge 120 units right of the scene
            // component, or an input marker's right edge 120 units left of the bake component. The
            // y argument centres the marker on the port: a port at Y 300 with a marker height of
            // 20 gives 290.
            var portY = (isSceneOutput ? scene.Params.Output[0] : bake.Params.Input[0]).Attributes.Pivot.Y;
            MoveVisibleBoundsTo(
                marker,
                isSceneOutput
                    ? owner.Attributes.Bounds.Right + 120f
                    : owner.Attributes.Bounds.Left - 120f - marker.Attributes.Bounds.Width,
                portY - marker.Attributes.Bounds.Height / 2f);
        }
    }

    private static readonly Guid AgentStartComponentGuid = new("CC14D86C-A4DB-4732-AB93-48AABA88AE14");
    private static readonly Guid AgentStartV2ComponentGuid = new("C4C6AD36-C5F4-4478-8FAE-55C0879E904B");
    private static readonly Guid AgentStartV3ComponentGuid = new("5D62313B-C7D4-45DA-A8EC-61C6B958F6EA");
    private static readonly Guid StandardStationComponentGuid = new("13C5A273-E4F8-4F5A-A736-D1FF8FF1D3D0");
    private static readonly Guid CSharpScriptComponentGuid = new("A9A8EBD2-FFF5-4C44-A8F5-739736D129BA");
    private static readonly Guid GhPythonScriptComponentGuid = new("410755B1-224A-4C1E-A407-BF32FB45EA7E");

    /// <summary>
    /// Change flags and counters have setters, while the collections are created once and only get
    /// filled.
    /// </summary>
    private sealed class CanvasExecutionEffects
    {
        public StationControlLayoutMode SliderLayout { get; init; }
        public PointF? ControlZoneOrigin { get; set; }
        public CanvasObjectReservation? ControlZoneReservation { get; set; }
        public bool Progressive { get; init; }
        public List<(CanvasPlanOperation Operation, IGH_DocumentObject[] Items)> ControlGroups { get; } = new();
        public bool ProjectControlsChanged { get; set; }
        public bool PresentationChanged { get; set; }
        public int AutomaticRepositionCount { get; set; }
        public List<IGH_Component> NativeComponents { get; } = new();
        /// <summary>
        /// Keyed by station, so each station holds one string entry.
        /// </summary>
        public Dictionary<DaltaLorStationComponent, string> RelayoutStations { get; } = new();
        public List<IDaltaLorDeferredCanvasPlacement> DeferredStations { get; } = new();
        public List<IDaltaLorWorkflowBundleStation> WorkflowStations { get; } = new();
        /// <summary>
        /// Reference equality counts objects by identity even when their type overrides Equals.
        /// </summary>
        public HashSet<IGH_DocumentObject> WorkflowStationObjects { get; }
            = new(ReferenceEqualityComparer.Instance);
    }

    private sealed record CanvasObjectReservation(IGH_DocumentObject Object, RectangleF Bounds);

    private sealed record CanvasObjectState(
        IGH_DocumentObject Object,
        PointF Pivot,
        string NickName,
        byte[]? SafeControlPayload,
        bool? PreviewHidden,
        StationPresentationOptions? Presentation,
        bool ManualPresentationManaged,
        string ManualPresentationInterfaceSha);

    /// <summary>
    /// SourceOrder is the source's index in the destination's Sources list, which keeps the wire
    /// order.
    /// </summary>
    private sealed record CanvasWireState(IGH_Param Source, IGH_Param Destination, int SourceOrder);

    private sealed partial record CanvasHostState(
        IReadOnlyList<CanvasObjectState> Objects,
        IReadOnlyList<CanvasWireState> Wires,
        IReadOnlyList<(IGH_Param Port, GH_ParamWireDisplay WireDisplay, bool? PreviewHidden)> ParameterPresentation)
    {
        internal static CanvasHostState Capture(GH_Document document)
        {
            var objects = document.Objects.Select(documentObject =>
            {
                // Attributes are created on demand because Pivot is read right after and would
                // otherwise be dereferenced on null.
                if (documentObject.Attributes == null)
                    documentObject.CreateAttributes();
                // A serialized payload is kept only for objects that IsSafeControl accepts.
                // Presentation comes from an AgentStartV3 component first, otherwise from a
                // station. Non-station objects get false and an empty string.
                return new CanvasObjectState(
                    documentObject,
                    documentObject.Attributes.Pivot,
                    documentObject.NickName,
                    IsSafeControl(documentObject) ? SerializeDocumentObject(documentObject) : null,
                    (documentObject as IGH_PreviewObject)?.Hidden,
                    documentObject is DaltaLorAgentStartV3Component agentStart
                        ? agentStart.Presentation
                        : (documentObject as DaltaLorStationComponent)?.Presentation,
                    (documentObject as DaltaLorStationComponent)?.ManualPresentationManaged ?? false,
                    (documentObject as DaltaLorStationComponent)?.ManualPresentationInterfaceSha ?? string.Empty);
            }).ToArray();

            // Wires are gathered from input parameters only, so each wire is recorded once, at its
            // destination.
            var wires = GrasshopperCanvasMirrorCapture.EnumerateInputParameters(objects.Select(entry => entry.Object))
                .SelectMany(destination => destination.Sources.Select((source, index) =>
                    new CanvasWireState(source, destination, index)))
                .ToArray();

            // Input and output ports of components, plus standalone parameters, are recorded with
            // their wire display. The hidden flag is null for ports that are not preview objects.
            var parameterPresentation = objects
                .SelectMany(entry => entry.Object is GH_Component component
                    ? component.Params.Input.Concat(component.Params.Output)
                    : entry.Object is IGH_Param parameter
                        ? new[] { parameter }
                        : Enumerable.Empty<IGH_Param>())
                .Select(port => (port, port.WireDisplay, (port as IGH_PreviewObject)?.Hidden))
                .ToArray();
            return new CanvasHostState(objects, wires, parameterPresentation);
        }
    }
}
