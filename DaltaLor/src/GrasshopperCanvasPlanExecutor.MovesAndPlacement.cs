/*
 * Resolves plan references to canvas objects, moves and places objects without overlap, records
 * component output evidence, and lays out control groups around Station components. Moves and
 * placement share a list of footprint reservations: an object's entries are removed before it
 * moves and re-added from its new bounds afterward, so later placements avoid it. Control group
 * finalization reserves every object that is not being grouped. It then gives each bucket of
 * controls an origin either below its owning Station block or in a control zone to the right of
 * the Agent Start anchor.
 */
using System.Text.RegularExpressions;
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace DaltaLor;

internal static partial class GrasshopperCanvasPlanExecutor
{
    /// <summary>
    /// Created refs are checked first, so a ref that also parses as a GUID still resolves to the
    /// created object; otherwise the string must be a GUID of an existing document object, else
    /// this throws.
    /// </summary>
    private static IGH_DocumentObject Resolve(GH_Document document, IReadOnlyDictionary<string, IGH_DocumentObject> aliases, string reference)
    {
        if (aliases.TryGetValue(reference, out var alias))
            return alias;
        if (!Guid.TryParse(reference, out var guid))
            throw new InvalidOperationException($"Canvas reference '{reference}' is neither a created ref nor an object GUID.");
        return document.FindObject(guid, false) ?? throw new InvalidOperationException($"Canvas object '{reference}' does not exist.");
    }


    /// <summary>
    /// Each operation's X and Y are an absolute destination for the target's pivot. The resulting
    /// delta is applied to the target and, for a Station, to every companion, so the block moves
    /// rigidly. For example, pivot (100,50) with destination (300,50) shifts all of them by
    /// (200,0).
    /// </summary>
    private static void ApplyMoveBundle(GH_Document document, IReadOnlyList<CanvasPlanOperation> operations, IReadOnlyDictionary<string, IGH_DocumentObject> aliases, List<CanvasObjectReservation> reservations, CanvasExecutionEffects effects)
    {
        var moves = new List<(IGH_DocumentObject Object, SizeF Delta)>();
        // Reference equality keeps the duplicate check about object identity, not any overridden
        // Equals.
        var assignedObjects = new HashSet<IGH_DocumentObject>(ReferenceEqualityComparer.Instance);
        foreach (var operation in operations)
        {
            var target = Resolve(document, aliases, operation.Target);
            RequireMutableTarget(target);
            if (target.Attributes is null)
                target.CreateAttributes();
            var current = target.Attributes.Pivot;
            // Both coordinates are required here; a missing X or Y makes Value throw.
            var destination = new PointF((float)operation.X!.Value, (float)operation.Y!.Value);
            var delta = new SizeF(destination.X - current.X, destination.Y - current.Y);
            // A Station visually owns only its module companions.
            var movedObjects = target.ComponentGuid == StandardStationComponentGuid
                ? FindStationCompanions(document, target.InstanceGuid).Append(target).ToArray()
                : new[] { target };
            foreach (var moved in movedObjects)
            {
                // Duplicates are rejected before any pivot changes, because moves are applied only
                // after every operation is collected.
                if (!assignedObjects.Add(moved))
                    throw new InvalidOperationException($"Canvas move bundle targets '{moved.NickName}' more than once. Move a Station block or its owned companion controls, not both separately.");
                moves.Add((moved, delta));
            }
        }
        // Reservations of the moving objects are dropped so the collision pass does not test them
        // against their own old footprints.
        reservations.RemoveAll(reservation => reservation.Object is not null && assignedObjects.Contains(reservation.Object));
        foreach (var move in moves)
        {
            if (move.Object.Attributes is null)
                move.Object.CreateAttributes();
            move.Object.Attributes.Pivot = PointF.Add(move.Object.Attributes.Pivot, move.Delta);
            move.Object.Attributes.ExpireLayout();
        }
        var movedObjectsFinal = moves.Select(assignment => assignment.Object).ToArray();
        // When the collision pass shifts the bundle, every object in it counts as repositioned.
        if (PlaceBundleWithoutCollision(movedObjectsFinal, reservations, false))
            effects.AutomaticRepositionCount += movedObjectsFinal.Length;
        // Final bounds are reserved so later operations avoid the moved objects.
        foreach (var moved in movedObjectsFinal)
            reservations.Add(BuildReservation(moved));
    }

    /// <summary>
    /// Replaces every reservation held by this exact object with one built from its current bounds.
    /// </summary>
    private static void RefreshReservation(
        IGH_DocumentObject documentObject,
        List<CanvasObjectReservation> reservations)
    {
        reservations.RemoveAll(reservation => ReferenceEquals(
            reservation.Object,
            documentObject));
        reservations.Add(BuildReservation(documentObject));
    }

    /// <summary>
    /// Stations look for the next free slot in their horizontal lane, and other objects take the
    /// nearest free spot. Returns whether the object moved. After any move, the real footprint is
    /// checked again against all reservations with clearance, and leftover overlaps throw with up
    /// to four blockers listed.
    /// </summary>
    private static bool PlaceWithoutCollision(
        IGH_DocumentObject documentObject,
        IReadOnlyList<CanvasObjectReservation> reservations)
    {
        var visibleBounds = BuildReservation(documentObject).Bounds;
        var occupied = reservations
            .Select(reservation => reservation.Bounds)
            .ToArray();
        var resolved = documentObject.ComponentGuid == StandardStationComponentGuid
            ? CanvasPlacementFootprintPlanner.FindNextFreePlacementInHorizontalLane(
                visibleBounds,
                occupied)
            : CanvasPlacementFootprintPlanner.FindNearestFreePlacement(
                visibleBounds,
                occupied);
        // When a Station is pushed right, the target is nudged further right so its pivot X lands
        // on a whole number. For example, pivot 10.3 shifted by 50 gives 60.3, and ceiling 61 adds
        // 0.7.
        if (documentObject.ComponentGuid == StandardStationComponentGuid &&
            resolved.Left > visibleBounds.Left)
        {
            var pivotX = documentObject.Attributes.Pivot.X + resolved.Left - visibleBounds.Left;
            resolved.X += MathF.Ceiling(pivotX) - pivotX;
        }
        // A tolerant comparison keeps float noise from counting as a move.
        var moved = !NearlyEqual(visibleBounds.Left, resolved.Left) ||
                    !NearlyEqual(visibleBounds.Top, resolved.Top);
        if (moved)
            MoveVisibleBoundsTo(documentObject, resolved.Left, resolved.Top);

        // Bounds are rebuilt after the move, because the reached position can differ from the
        // requested one.
        var actual = BuildReservation(documentObject).Bounds;
        var blockers = reservations
            .Where(reservation => CanvasPlacementFootprintPlanner
                .IntersectsWithClearance(reservation.Bounds, actual))
            .ToArray();
        if (blockers.Length > 0)
            throw new InvalidOperationException(
                $"Canvas placement for '{documentObject.NickName}' did not reach its deterministic " +
                $"target ({resolved.Left:0.###}, {resolved.Top:0.###}); {blockers.Length} footprint " +
                $"collision(s) remain. requested={visibleBounds}; actual={actual}; blockers=[" +
                string.Join("; ", blockers.Take(4).Select(reservation =>
                    $"{reservation.Object?.InstanceGuid}:{reservation.Bounds}")) + "]");
        return moved;
    }

    /// <summary>
    /// Builds a signature of a Station's identified outputs. Each port contributes its GUID, then
    /// each data path with its items as type name and invariant-culture value, or "null". Ports are
    /// joined by "|", paths by ";" and items by ",", so equal output data yields equal strings.
    /// </summary>
    private static string OutputShape(DaltaLorStationComponent station) =>
        string.Join("|", station.Params.Output.Where(port =>
                ParameterIdentity.TryReadId(port.Description, out _))
            .Select(port => port.InstanceGuid.ToString("D") + ":" +
                string.Join(";", port.VolatileData.Paths.Select(path =>
                    path + "#" + string.Join(",",
                        port.VolatileData.get_Branch(path).Cast<IGH_Goo>().Select(item =>
                            item is null ? "null" : item.TypeName + "=" +
                                                    Convert.ToString(item.ScriptVariable(), CultureInfo.InvariantCulture)))))));

    /// <summary>
    /// Outputs are keyed by index. The component counts as computed only in the Computed phase, and
    /// the geometry count includes only valid geometric goo.
    /// </summary>
    private static NativeComponentReceipt CaptureNativeEvidence(IGH_Component component)
    {
        return new NativeComponentReceipt(
            component.InstanceGuid.ToString("D"),
            component.ComponentGuid.ToString("D"),
            component.NickName,
            component.Phase == GH_SolutionPhase.Computed,
            CompactExecutionEvidence.Messages(component.RuntimeMessages(GH_RuntimeMessageLevel.Error)),
            CompactExecutionEvidence.Messages(component.RuntimeMessages(GH_RuntimeMessageLevel.Warning)),
            component.Params.Output.Select((port, index) => new WorkflowOutputReceipt(
                index.ToString(CultureInfo.InvariantCulture),
                port.TypeName,
                port.Access.ToString(),
                port.VolatileData.DataCount,
                port.VolatileData.AllData(true).OfType<IGH_GeometricGoo>().Count(item => item.IsValid)))
                .ToArray());
    }

    /// <summary>
    /// Exactly one Agent Start of any of the three versions is accepted. The origin sits 160 units
    /// right of the rightmost edge among that anchor and infrastructure nodes, at the anchor's Y.
    /// For example, with a maximum right edge of 650 the origin X is 810.
    /// </summary>
    private static PointF GetControlZoneOrigin(CanvasGraphSnapshot graph)
    {
        var anchors = graph.Nodes.Where(node =>
            node.ComponentGuid.Equals(AgentStartComponentGuid.ToString("D"), StringComparison.OrdinalIgnoreCase) ||
            node.ComponentGuid.Equals(AgentStartV2ComponentGuid.ToString("D"), StringComparison.OrdinalIgnoreCase) ||
            node.ComponentGuid.Equals(AgentStartV3ComponentGuid.ToString("D"), StringComparison.OrdinalIgnoreCase)).ToArray();
        if (anchors.Length != 1)
            throw new InvalidOperationException("CONTROL_ZONE_ANCHOR: one existing Agent Start is required; never create or move it implicitly.");
        var maximumRight = graph.Nodes
            .Where(node => node.IsDaltaLorInfrastructure)
            .Concat(anchors)
            .Max(node => node.X + node.Width);
        return new((float)maximumRight + 160f,
            (float)anchors[0].Y);
    }

    /// <summary>
    /// Gathers controls to group: explicit requests, ungrouped project controls among the aliases,
    /// and controls carrying a created Station's auto-ui descriptor. It then buckets them by owning
    /// Station or by group name and creates one group per bucket at its computed origin.
    /// </summary>
    private static void FinalizeControlGroups(
        GH_Document document,
        CanvasPlan plan,
        IReadOnlyDictionary<string, IGH_DocumentObject> aliases,
        CanvasExecutionEffects effects)
    {
        // Every create_station ref must be in the aliases, and its object must be a GH_Component.
        var stations = plan.Operations.Where(op => op.Op == "create_station")
            .Select(op => (Component: (GH_Component)aliases[op.Ref],
                Definition: StationParser.Parse(op.StationMarkdown!).Definition)).ToArray();
        // Explicitly requested controls keep their requested group's nickname as their fallback
        // cluster name.
        var requested = effects.ControlGroups.SelectMany(group =>
            group.Item2.Select(control => (Control: control, ExplicitGroup: group.Item1.NickName))).ToList();
        var requestedControls = requested.Select(item => item.Control).ToHashSet();
        // Only when Stations were created, ungrouped supported controls that were not already
        // requested fall into a "Controls" group.
        if (stations.Length > 0)
            foreach (var existingControl in aliases.Values.Where(IsSupportedProjectControl))
                if (requestedControls.Add(existingControl) &&
                    !document.Objects.OfType<GH_Group>().Any(group =>
                        group.ObjectIDs.Contains(existingControl.InstanceGuid)))
                    requested.Add((existingControl, "Controls"));
        foreach (var station in stations)
            // Include controls carrying this Station's auto-ui descriptor in
            // the Station's group.
            foreach (var stale in document.Objects.Where(item => IsSupportedProjectControl(item) &&
                item.Description.StartsWith($"DaltaLor auto-ui:{station.Component.InstanceGuid:D}:", System.StringComparison.Ordinal)))
                if (requestedControls.Add(stale))
                    requested.Add((stale, station.Component.NickName));
        // Pending controls are kept out of the reservations so they do not block their own
        // placement.
        var pending = requested.Select(item => item.Control).ToHashSet();
        var reservations = document.Objects.Where(item => !pending.Contains(item))
            .Select(BuildReservation).ToList();
        // The free-zone origin is computed at most once and reused for every bucket without an
        // owning Station.
        PointF? freeOrigin = effects.ControlZoneOrigin;
        foreach (var bucket in requested.GroupBy(request =>
        {
            // Controls bound to a Station's model stay grouped with that
            // Station, whatever their descriptor says.
            var owners = stations.Where(station => StationModuleLayout.IsBoundModelControl(
                station.Component, station.Definition, request.Control)).Select(station => station.Component.InstanceGuid.ToString("D")).ToArray();
            return owners.Length == 0 ? "named:" + request.ExplicitGroup : StationControlLayoutPolicy.Owner(owners);
        }))
        {
            // When no Station GUID matches the key, the default tuple's component is null, and the
            // bucket is laid out as a named group.
            var owner = stations.FirstOrDefault(station => station.Component.InstanceGuid.ToString("D") == bucket.Key).Item1;
            // An empty key gets the "Shared controls" name; otherwise the first request's group
            // name is used.
            var cluster = owner?.NickName ?? (bucket.Key.Length == 0 ? "Shared controls" : bucket.First().ExplicitGroup);
            PointF origin;
            // Outside FileStart mode, an owned group goes 100 units below the combined bounds of
            // the Station, its companions and its containers.
            if (effects.SliderLayout != StationControlLayoutMode.FileStart && owner != null)
            {
                // Pending controls are filtered out so the origin depends only on the Station
                // block itself.
                var owned = new[] { owner }.Concat(FindStationCompanions(document, owner.InstanceGuid))
                    .Concat(document.Objects.Where(item => item.Description.StartsWith(
                        $"DaltaLor station-container:{owner.InstanceGuid:D}:", StringComparison.Ordinal)))
                    .Where(item => !pending.Contains(item)).Select(item => BuildReservation(item).Bounds).ToArray();
                var occupied = Union(owned);
                origin = new(occupied.Left, occupied.Bottom + 100f);
            }
            else
            {
                // The canvas is captured only the first time a free-zone bucket needs an origin.
                freeOrigin ??= GetControlZoneOrigin(GrasshopperCanvasMirrorCapture.Capture(document));
                origin = freeOrigin.Value;
            }
            // The owner's GUID is passed only for Station-owned buckets and is null for named
            // ones.
            CreateControlGroup(document, cluster, bucket.Select(item => item.Control).ToArray(), origin, reservations, effects, owner?.InstanceGuid);
        }
    }
}
