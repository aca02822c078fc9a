/*
 * Lays out DaltaLor objects on a Grasshopper canvas and keeps them from overlapping. It builds
 * titled control groups placed as a column clear of existing reservations, moves single objects or
 * whole bundles out of collisions, and arranges grouped DaltaLor components into compact lanes.
 * Every measurement goes through BuildReservation, which re-runs layout and enlarges non-start
 * DaltaLor component footprints. Every move goes through MoveVisibleBoundsTo, which shifts the
 * pivot so the measured top-left lands on a target. Further helpers guard Agent Start objects,
 * find a station's companion UI by description prefix, and insert hidden proxy parameters between
 * a Scene component and the Bake components it feeds.
 */
using System.Drawing;
using System.Text.Json;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using DaltaLor.Core;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace DaltaLor;

internal static partial class GrasshopperCanvasPlanExecutor
{
    /// <summary>
    /// Stacks the controls under a scribble title inside a white GH_Group, positioned as one column
    /// near origin. The caller's reservations list is changed: the controls' own entries are
    /// removed, and the new group's reservation is added at the end. If the measured group lies
    /// outside the allowed box or overlaps an existing block, it throws instead of moving anything
    /// else.
    /// </summary>
    private static void CreateControlGroup(
        GH_Document document,
        string label,
        IGH_DocumentObject[] controls,
        PointF origin,
        List<CanvasObjectReservation> reservations,
        CanvasExecutionEffects effects,
        Guid? ownerId = default)
    {
        // A control's old reservation would otherwise count as an obstacle to that control's own
        // new position.
        reservations.RemoveAll(reservation => reservation.Object is not null && controls.Contains(reservation.Object));
        var title = new GH_Scribble
        {
            Text = NormalizeScribbleText(label),
            // The visible header uses a 20px font and stays a native scribble.
            Font = new Font(FontFamily.GenericSansSerif, 20f, FontStyle.Regular),
            Description = ControlGroupMarker + Guid.NewGuid().ToString("D")
                + (ownerId is null ? ":scope:shared" : $":owner:{ownerId:D}")
        };
        title.NickName = label;
        // Attributes must exist and be laid out before Bounds can be measured for the bundle size.
        title.CreateAttributes();
        title.Attributes.PerformLayout();
        // Measured through BuildReservation, so DaltaLor components contribute their enlarged
        // reserved footprint, not their raw bounds.
        var measuredSizes = controls.Select(control => BuildReservation(control).Bounds.Size).ToArray();
        var titleBounds = title.Attributes.Bounds;
        var bundleSize = ControlGroupLayoutPlanner.Measure(titleBounds.Size, measuredSizes);

        // The control zone reservation is left out by reference, so the group may be placed inside
        // that zone while every other reservation still blocks it.
        var existingBlocks = reservations.Where(reservation => !ReferenceEquals(reservation, effects.ControlZoneReservation)).Select(reservation => reservation.Bounds).ToArray();
        var groupBounds = StationControlLayoutPolicy.PlaceColumn(origin, bundleSize, existingBlocks);
        if (!document.AddObject(title, false, int.MaxValue))
            throw new InvalidOperationException("Could not add the control group title.");
        // Contents are inset 32px from the group's left and top, and each item sits 12px below the
        // previous bottom. Example: group top 100 gives title top 132; if the title bottom is 160,
        // the first control starts at 172.
        MoveVisibleBoundsTo(title, groupBounds.Left + 32f, groupBounds.Top + 32f);
        titleBounds = title.Attributes.Bounds;
        var nextTop = titleBounds.Bottom + 12f;
        foreach (var control in controls)
        {
            MoveVisibleBoundsTo(control, groupBounds.Left + 32f, nextTop);
            titleBounds = control.Attributes.Bounds;
            nextTop = titleBounds.Bottom + 12f;
        }

        // The group description links to the title's InstanceGuid and repeats the same scope
        // suffix, so the title can be found from the group.
        var group = new GH_Group
        {
            NickName = label,
            Colour = Color.FromArgb(235, 255, 255, 255),
            Description = ControlGroupMarker + title.InstanceGuid.ToString("D")
                + (ownerId is null ? ":scope:shared" : $":owner:{ownerId:D}"),
        };
        foreach (var control in controls) group.AddObject(control.InstanceGuid);
        group.AddObject(title.InstanceGuid);
        group.CreateAttributes();
        if (!document.AddObject(group, false, int.MaxValue))
            throw new InvalidOperationException("Could not add the control group.");
        // Layout runs after the group is added so its bounds enclose the members at their final
        // positions.
        group.Attributes.PerformLayout();
        var actual = group.Attributes.Bounds;
        // The allowed box is 1100 wide and 6000 tall from origin, with 2px tolerance on the left,
        // right and top edges. An empty group, or any overlap with the blocks used for planning,
        // also fails.
        if (actual.Width <= 0f || actual.Height <= 0f
            || actual.Bottom > origin.Y + 6000f
            || actual.Left < origin.X - 2f || actual.Right > origin.X + 1100f + 2f
            || actual.Top < origin.Y - 2f
            || existingBlocks.Any(block => ControlGroupLayoutPlanner.Overlaps(actual, block)))
        {
            throw new InvalidOperationException("CONTROL_GROUP_COLLISION: measured group does not fit; existing layout was not moved.");
        }
        // The stored footprint is the union of the planned and actual rectangles, so later
        // placements avoid both.
        reservations.Add(new CanvasObjectReservation(group, RectangleF.Union(groupBounds, actual)));
        // Each control in the group counts as one automatic reposition.
        effects.AutomaticRepositionCount += controls.Length;
    }

    /// <summary>
    /// Places members one at a time against a local copy of the reservations. Each placed member is
    /// appended to that copy, so later members also avoid earlier ones, while the caller's list
    /// stays unchanged. Returns true if any single placement reported a repair.
    /// </summary>
    private static bool PlaceMembersWithoutCollision(
        IReadOnlyList<IGH_DocumentObject> members,
        IReadOnlyList<CanvasObjectReservation> reservations)
    {
        var collisionRepairs = false;
        var localReservations = reservations.ToList();
        foreach (var member in members)
        {
            // The non-short-circuit |= makes sure every member is still placed after the first
            // repair.
            collisionRepairs |= PlaceWithoutCollision(member, localReservations);
            localReservations.Add(BuildReservation(member));
        }

        return collisionRepairs;
    }

    /// <summary>
    /// Moves the members as one rigid unit. By default it applies a single translation, checks the
    /// re-measured union against every reservation with clearance, and returns whether it moved
    /// anything. With measuredCompanions, it hands off to MeasuredBundlePlacement through callbacks
    /// that measure and shift the members.
    /// </summary>
    private static bool PlaceBundleWithoutCollision(
        IReadOnlyList<IGH_DocumentObject> members,
        IReadOnlyList<CanvasObjectReservation> reservations,
        bool measuredCompanions = false)
    {
        if (!measuredCompanions)
        {
            // A moving unit must clear every object once, preserving its
            // measured footprint in one translation.
            var translation = CanvasPlacementFootprintPlanner.FindMoveBundleTranslationInHorizontalLane(
                members.Select(member => BuildReservation(member).Bounds).ToArray(),
                reservations.Select(item => item.Bounds).ToArray());
            // The 0.1 tolerance means a translation such as (0.05, 0) counts as no move and leaves
            // the members untouched.
            var movedTranslation = !NearlyEqual(translation.Width, 0f) || !NearlyEqual(translation.Height, 0f);
            if (movedTranslation)
            {
                foreach (var member in members)
                {
                    // Each member is re-measured just before its move, so the offset applies to
                    // its current footprint.
                    var occupied = BuildReservation(member).Bounds;
                    MoveVisibleBoundsTo(member, occupied.Left + translation.Width, occupied.Top + translation.Height);
                }
            }
            // The check uses the re-measured footprints after layout, not the planned translation.
            // If a member did not land where expected, the method throws.
            var moved = Union(members.Select(member => BuildReservation(member).Bounds).ToArray());
            if (reservations.Any(reservation => CanvasPlacementFootprintPlanner.IntersectsWithClearance(reservation.Bounds, moved)))
                throw new InvalidOperationException("The requested Canvas group did not reach its deterministic collision-free target.");
            return movedTranslation;
        }

        // The first callback reports the current footprints; the second shifts every member by the
        // given offset. The result of Place is returned unchanged.
        return MeasuredBundlePlacement.Place(
            () => members.Select(member => BuildReservation(member).Bounds).ToArray(),
            offset =>
            {
                foreach (var member in members)
                {
                    var occupied = BuildReservation(member).Bounds;
                    MoveVisibleBoundsTo(member, occupied.Left + offset.Width, occupied.Top + offset.Height);
                }
            },
            reservations.Select(item => item.Bounds).ToArray());
    }

    /// <summary>
    /// Rearranges the non-start DaltaLor components among the members into compact lanes,
    /// processing them in left-then-top order. Returns the number of components actually moved.
    /// </summary>
    private static int ArrangeGroupedDaltaLorMembersLeftToRight(
        IReadOnlyList<IGH_DocumentObject> members)
    {
        // Agent Start components are excluded here, matching BuildReservation, so they are never
        // rearranged with other DaltaLor components. Sorting by left edge, then top, sets the
        // order the lanes are filled in.
        var components = members
            .OfType<GH_Component>()
            .Where(component => string.Equals(component.Category, "DaltaLor", StringComparison.Ordinal)
                && component.ComponentGuid != AgentStartComponentGuid
                && component.ComponentGuid != AgentStartV2ComponentGuid
                && component.ComponentGuid != AgentStartV3ComponentGuid)
            .OrderBy(component => BuildReservation(component).Bounds.Left)
            .ThenBy(component => BuildReservation(component).Bounds.Top)
            .Cast<IGH_DocumentObject>()
            .ToArray();
        // With fewer than two such components there is nothing to arrange, so the method returns
        // 0.
        if (components.Length < 2)
            return 0;

        var before = components.Select(member => BuildReservation(member).Bounds).ToArray();
        // The result is aligned by index with before, so target index i belongs to components[i];
        // 6 is passed through to the lane planner as given.
        var after = CanvasPlacementFootprintPlanner.ArrangeCompactLanes(before, 6);
        var visibleMoves = 0;
        var placed = new List<RectangleF>();
        for (var index = 0; index < components.Length; index++)
        {
            var member = components[index];
            var current = before[index];
            var target = after[index];
            // A component is moved only when its left or top edge differs from the target by more
            // than 0.1.
            if (!NearlyEqual(current.Left, target.Left) || !NearlyEqual(current.Top, target.Top))
            {
                MoveVisibleBoundsTo(member, target.Left, target.Top);
                visibleMoves++;
            }
            var actual = BuildReservation(member).Bounds;
            // Each component is checked only against components already placed in this pass, using
            // its measured position after the move.
            if (placed.Any(bounds => CanvasPlacementFootprintPlanner.IntersectsWithClearance(bounds, actual)))
                throw new InvalidOperationException($"Grouped DaltaLor component '{member.NickName}' could not be placed in a collision-free left-to-right lane.");
            placed.Add(actual);
        }

        return visibleMoves;
    }

    /// <summary>
    /// Example: 10.05 and 10.1 count as equal, while 10 and 10.2 do not.
    /// </summary>
    private static bool NearlyEqual(float left, float right) => MathF.Abs(left - right) <= 0.1f;

    /// <summary>
    /// Fixes the listed character sequences, drops carriage returns, then splits each line into
    /// groups of at most three words. Example: "Main span settings for roof" becomes "Main span
    /// settings" and "for roof" on separate lines. Repeated spaces collapse to one, and blank lines
    /// disappear because they yield no words.
    /// </summary>
    private static string NormalizeScribbleText(string value)
    {
        // Grasshopper scribble text is Unicode. Some samples still contain
        // mojibake from an accidental ANSI/UTF-8 round trip; repair only
        // those known sequences before Grasshopper persists the scribble.
        var normalized = value
            .Replace("â€“", "-", StringComparison.Ordinal)
            .Replace("â€”", "-", StringComparison.Ordinal)
            .Replace("â€¢", "-", StringComparison.Ordinal)
            .Replace("ÔÇô", "-", StringComparison.Ordinal)
            .Replace("ÔÇó", "-", StringComparison.Ordinal)
            .Replace("Ã¤", "ä", StringComparison.Ordinal)
            .Replace("Ã¶", "ö", StringComparison.Ordinal)
            .Replace("Ã¼", "ü", StringComparison.Ordinal)
            .Replace("Ã„", "Ä", StringComparison.Ordinal)
            .Replace("Ã–", "Ö", StringComparison.Ordinal)
            .Replace("Ãœ", "Ü", StringComparison.Ordinal)
            .Replace("ÃŸ", "ß", StringComparison.Ordinal)
            .Replace("\r", string.Empty, StringComparison.Ordinal);
        // Preserve author-provided line breaks but prevent horizontal
        // clipping by wrapping long single lines with the same bounded word count
        // regardless of label length.
        return string.Join(Environment.NewLine, normalized
            .Split('\n')
            .SelectMany(line => line
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Chunk(3)
                .Select(words => string.Join(" ", words))));
    }

    /// <summary>
    /// Returns RectangleF.Empty for no rectangles; otherwise folds RectangleF.Union over all of
    /// them, so the result covers every input.
    /// </summary>
    private static RectangleF Union(IReadOnlyList<RectangleF> bounds)
    {
        if (bounds.Count == 0)
            return RectangleF.Empty;
        var result = bounds[0];
        for (var index = 1; index < bounds.Count; index++)
        {
            result = RectangleF.Union(result, bounds[index]);
        }
        return result;
    }

    /// <summary>
    /// Creates attributes if they are missing and forces a fresh layout, so the bounds reflect the
    /// current pivot. Non-start DaltaLor components get the planner's adjusted footprint; every
    /// other object keeps its raw bounds.
    /// </summary>
    private static CanvasObjectReservation BuildReservation(IGH_DocumentObject documentObject)
    {
        if (documentObject.Attributes is null)
        {
            documentObject.CreateAttributes();
        }
        // Expiring first makes PerformLayout recompute the bounds instead of returning stale ones
        // after a pivot change.
        documentObject.Attributes.ExpireLayout();
        documentObject.Attributes.PerformLayout();
        var bounds = documentObject.Attributes.Bounds;
        if (documentObject is GH_Component component
            && string.Equals(component.Category, "DaltaLor", StringComparison.Ordinal)
            && component.ComponentGuid != AgentStartComponentGuid
            && component.ComponentGuid != AgentStartV2ComponentGuid
            && component.ComponentGuid != AgentStartV3ComponentGuid)
        {
            // Non-start DaltaLor components reserve an adjusted footprint, and the standard
            // station is flagged separately. This keeps collision checks and lane arrangement
            // consistent with each other.
            bounds = CanvasPlacementFootprintPlanner.ReserveDaltaLorComponent(
                bounds,
                component.ComponentGuid == StandardStationComponentGuid);
        }
        return new CanvasObjectReservation(documentObject, bounds);
    }

    /// <summary>
    /// Moves an object so its reserved footprint's top-left corner lands on the target. Example:
    /// pivot (200,50) with a measured corner at (180,40) and target (300,100) becomes pivot
    /// (320,110).
    /// </summary>
    private static void MoveVisibleBoundsTo(
        IGH_DocumentObject documentObject,
        float targetLeft,
        float targetTop)
    {
        // Unlike BuildReservation, placement does not create missing attributes; it throws
        // instead.
        var attributes = documentObject.Attributes ?? throw new InvalidOperationException("Canvas object has no attributes during placement.");
        attributes.ExpireLayout();
        attributes.PerformLayout();
        var bounds = BuildReservation(documentObject).Bounds;
        attributes.Pivot = new PointF(
            attributes.Pivot.X + targetLeft - bounds.Left,
            attributes.Pivot.Y + targetTop - bounds.Top);
        // A second layout pass makes the moved bounds visible to the next measurement.
        attributes.ExpireLayout();
        attributes.PerformLayout();
    }

    /// <summary>
    /// Throws for any of the three Agent Start component ids, or for any object whose description
    /// starts with one of the Agent Start UI prefixes. A null description is treated as empty.
    /// </summary>
    private static void RequireMutableTarget(IGH_DocumentObject target)
    {
        if (target.ComponentGuid == AgentStartComponentGuid
            || target.ComponentGuid == AgentStartV2ComponentGuid
            || target.ComponentGuid == AgentStartV3ComponentGuid
            || (target.Description ?? string.Empty).StartsWith("DaltaLor agent-start-ui:", StringComparison.Ordinal)
            || (target.Description ?? string.Empty).StartsWith("DaltaLor agent-start-v2-ui:", StringComparison.Ordinal)
            || (target.Description ?? string.Empty).StartsWith("DaltaLor agent-start-v3-ui:", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The active DaltaLor Agent Start bridge and its UI are protected from Canvas plans.");
        }
    }

    private static bool IsSupportedProjectControl(IGH_DocumentObject target)
    {
        // Number Sliders, Toggles, Panels and discrete Value Lists
        // are native Canvas controls.
        return target is GH_NumberSlider or GH_BooleanToggle or GH_ValueList or GH_Panel;
    }

    /// <summary>
    /// Matches companions by description prefix. The guidance prefix has no trailing colon after
    /// the station id, unlike the other two. The Where query runs each time the result is
    /// enumerated.
    /// </summary>
    private static IEnumerable<IGH_DocumentObject> FindStationCompanions(GH_Document document, Guid stationComponentId)
    {
        var stationId = stationComponentId.ToString("D");
        var prefixes = new[]
        {
            "DaltaLor auto-ui:" + stationId + ":",
            "DaltaLor station-history-ui:" + stationId + ":",
            "DaltaLor guidance-ui:" + stationId
        };
        return document.Objects
            .Where(candidate => prefixes.Any(prefix => (candidate.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Returns the Scene that feeds the Bake's first input, or null. Two wirings are accepted:
    /// directly from the Scene's first output, or through an input proxy marked with the Bake id
    /// that is fed by an output proxy marked with the Scene id. SingleOrDefault throws if the input
    /// has more than one source.
    /// </summary>
    internal static DaltaLorSceneLayersComponent? SceneForBake(DaltaLorStructuredBakeComponent bake)
    {
        var source = bake.Params.Input[0].Sources.SingleOrDefault();
        // Scene may be wired directly into Bake, or through a proxy pair
        // between the Scene output and one Bake input.
        if (source?.Attributes.GetTopLevel.DocObject is DaltaLorSceneLayersComponent direct
            && ReferenceEquals(source, direct.Params.Output[0]))
            return direct;
        // Every proxy link in the chain must have exactly one source and the exact marker
        // description; any mismatch returns null.
        if (source is not Param_GenericObject input
            || !string.Equals(input.Description,
                ScenePackageInputMarker + bake.InstanceGuid.ToString("D"), StringComparison.Ordinal)
            || input.SourceCount != 1
            || input.Sources[0] is not Param_GenericObject output
            || output.SourceCount != 1)
            return null;
        if (output.Sources[0].Attributes.GetTopLevel.DocObject is not DaltaLorSceneLayersComponent scene
            || !ReferenceEquals(output.Sources[0], scene.Params.Output[0])
            || output.Description != ScenePackageOutputMarker + scene.InstanceGuid.ToString("D"))
            return null;
        return scene;
    }

    /// <summary>
    /// For each newly created Bake wired directly to a newly created Scene, inserts a hidden output
    /// proxy for the Scene and an input proxy for that Bake, then rewires the Bake to read from its
    /// input proxy.
    /// </summary>
    internal static void PrepareFreshScenePackages(GH_Document document, IReadOnlyList<IGH_Component> fresh)
    {
        // Builds a hidden item-access generic parameter with faint wires, tagged by its marker
        // description, and adds it to the document. Throws if it cannot be added.
        Param_GenericObject Add(string marker)
        {
            // Hidden passthrough proxy between Scene and Bake.
            var proxy = new Param_GenericObject
            {
                Name = "Data-Scene",
                NickName = "Data-Scene",
                Description = marker,
                Access = GH_ParamAccess.item,
                Hidden = true,
                WireDisplay = GH_ParamWireDisplay.faint,
            };
            proxy.CreateAttributes();
            if (!document.AddObject(proxy, false, int.MaxValue))
                throw new InvalidOperationException("Cannot create Scene package container.");
            return proxy;
        }
        foreach (var bake in fresh.OfType<DaltaLorStructuredBakeComponent>())
        {
            var scene = SceneForBake(bake);
            // Skipped when either component is not fresh or the Bake is already wired through
            // proxies, because then the Bake's source is no longer the Scene output itself.
            if (scene is null || !fresh.Contains(scene) || !ReferenceEquals(bake.Params.Input[0].Sources[0], scene.Params.Output[0]))
                continue;
            // One inert output is sufficient for any number of Bake input
            // proxies.
            var output = document.Objects.OfType<Param_GenericObject>()
                .SingleOrDefault(candidate => candidate.Description == ScenePackageOutputMarker + scene.InstanceGuid.ToString("D"));
            if (output is null)
            {
                output = Add(ScenePackageOutputMarker + scene.InstanceGuid.ToString("D"));
                output.AddSource(scene.Params.Output[0]);
            }
            var input = Add(ScenePackageInputMarker + bake.InstanceGuid.ToString("D"));
            input.AddSource(output);
            // Existing sources are removed first, so the Bake's first input ends up with the proxy
            // as its only source.
            bake.Params.Input[0].RemoveAllSources();
            bake.Params.Input[0].AddSource(input);
            bake.Params.Input[0].WireDisplay = GH_ParamWireDisplay.faint;
        }
    }
}
