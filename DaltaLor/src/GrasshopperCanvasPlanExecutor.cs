/*
 * Lays out newly created bake control groups on a Grasshopper canvas and applies a Station's
 * manual presentation as one undoable step. PlaceFreshBakeButtons finds each bake's objects by a
 * description prefix built from its instance GUID. It stacks each group in a column below existing
 * front-control groups, avoiding every other object. ApplyManualStationPresentation claims the
 * shared static _activeMutationDocument marker, which IsPlanMutationActive reads, and clears it
 * when it finishes. If a step fails, it restores the captured host state and compares graph hashes
 * before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DaltaLor.Core;

namespace DaltaLor;

internal static partial class GrasshopperCanvasPlanExecutor
{
    private static void PlaceFreshBakeButtons(
        GH_Document document,
        IReadOnlyList<DaltaLorStructuredBakeComponent> bakes)
    {
        string[] prefixes = bakes
            .Select(b => BakeFrontMarker + b.InstanceGuid.ToString("D") + ":")
            .ToArray();
        // These are the bake objects that still need to be placed. They are kept out of the
        // occupied list so that a group's own current position never blocks where it can go.
        HashSet<IGH_DocumentObject> fresh = document.Objects
            .Where(o => prefixes.Any(p => o.Description.StartsWith(p, StringComparison.Ordinal)))
            .ToHashSet();
        var occupied = document.Objects.Where(o => !fresh.Contains(o))
            .Select(StationModuleLayout.Bounds).ToList();
        var origin = StationModuleLayout.FileStartOrigin(document);
        GH_Group[] existingGroups = document.Objects.OfType<GH_Group>()
            .Where(g => !fresh.Contains(g) &&
                (g.Description.StartsWith("DaltaLor front-controls:", StringComparison.Ordinal) ||
                 g.Description.StartsWith(BakeFrontMarker, StringComparison.Ordinal)))
            .ToArray();
        // New columns start below the lowest existing front or bake group. For example, a group
        // whose bottom is at 500 moves origin.Y to at least 540.
        origin.Y = Math.Max(origin.Y,
            existingGroups.Select(g => StationModuleLayout.Bounds(g).Bottom + 40)
                .DefaultIfEmpty(origin.Y).Max());
        foreach (DaltaLorStructuredBakeComponent bake in bakes)
        {
            string prefix = BakeFrontMarker + bake.InstanceGuid.ToString("D") + ":";
            var members = fresh.Where(o => o.Description.StartsWith(
                prefix, StringComparison.Ordinal)).ToArray();
            // A bake with no objects in the document is skipped. Single throws if a bake's objects
            // include no group or more than one.
            if (members.Length == 0) continue;
            var group = members.OfType<GH_Group>().Single();
            RectangleF bounds = StationModuleLayout.Bounds(group);
            RectangleF target;
            try
            {
                // Only layout failures whose message starts with "CONTROL_" are given the extra
                // context below. Any other exception passes through unchanged.
                target = StationControlLayoutPolicy.PlaceColumn(origin, bounds.Size, occupied);
            }
            catch (InvalidOperationException ex)
            when (ex.Message.StartsWith("CONTROL_", StringComparison.Ordinal))
            {
                // Lists up to four non-group members as GUID, description suffix after the prefix,
                // and bounds.
                string diagnostics = string.Join("; ", members.Where(o => !ReferenceEquals(o, group))
                    .Take(4).Select(o => $"{o.InstanceGuid:D}/{o.Description.Substring(prefix.Length)}={StationModuleLayout.Bounds(o)}"));
                throw new InvalidOperationException(ex.Message +
                    " phase=place-front-bake; role=front-bake; " +
                    $"owner={bake.InstanceGuid:D}; group={group.InstanceGuid:D}; " +
                    $"bounds={bounds}; limits={1100f}x{6000f}; " +
                    $"members=[{diagnostics}]", ex);
            }
            // Each member keeps its offset from the group's corner. For example, with the group at
            // left 100, the target at left 300 and the member at left 120, the member moves to
            // 320.
            foreach (IGH_DocumentObject member in members.Where(o => !ReferenceEquals(o, group)))
            { RectangleF old = StationModuleLayout.Bounds(member);
              MoveVisibleBoundsTo(member,
                old.Left + target.Left - bounds.Left,
                old.Top + target.Top - bounds.Top); }
            // The group's bounds are recomputed from the moved members before they are added to
            // the occupied list.
            group.Attributes.ExpireLayout(); group.Attributes.PerformLayout();
            occupied.Add(StationModuleLayout.Bounds(group));
            // The next bake goes 40 units below this one.
            origin.Y = target.Bottom + 40;
        }
    }

    internal static bool IsPlanMutationActive(GH_Document document) =>
        ReferenceEquals(_activeMutationDocument, document);

    internal static void ApplyManualStationPresentation(
        GH_Document document,
        DaltaLorStationComponent station,
        StationPresentationOptions options,
        string interfaceSha)
    {
        // The guard runs before the marker is set, so the finally block below can safely reset it
        // to null.
        if (_activeMutationDocument is not null ||
            !document.Objects.Contains(station) || station.Locked)
            throw new InvalidOperationException(
                "Manual Station presentation requires an attached, unlocked Station outside another Canvas transaction.");
        // The layout is refreshed before capturing, so the before snapshot matches the way the
        // rollback path captures after its own refresh.
        station.Attributes.ExpireLayout();
        station.Attributes.PerformLayout();
        CanvasGraphSnapshot before = GrasshopperCanvasMirrorCapture.CaptureForManualPresentation(document);
        CanvasHostState previous = CanvasHostState.Capture(document);
        Guid undoId = Guid.Empty;
        _activeMutationDocument = document;
        try
        {
            // This is true when the Station was not yet marked as managed, so it gates the
            // one-time fading of local value wires below.
            bool wasManaged = !station.ManualPresentationManaged;
            station.Presentation = options;
            station.PrepareManualPresentationControls(document);
            StationModuleLayout.Apply(document, new[] { station }, options, false);
            station.ManualPresentationManaged = true;
            station.ManualPresentationInterfaceSha = interfaceSha;
            DaltaLorCanvasLayout.ApplyFaintWireDisplay(station);
            if (wasManaged && !options.HideLocalValueWires)
                foreach (IGH_Param local in from item in document.Objects.OfType<IGH_Param>()
                         where item.Description.StartsWith(
                             $"DaltaLor auto-ui:{station.InstanceGuid:D}:",
                             StringComparison.Ordinal)
                         select item)
                    local.WireDisplay = GH_ParamWireDisplay.faint;
            CanvasHostState after = CanvasHostState.Capture(document);
            // The undo action holds both host states. An empty undo ID means Grasshopper did not
            // record it, and that is treated as a failure.
            undoId = document.UndoUtil.RecordEvent(
                "DaltaLor manual Station presentation", new CanvasHostStateUndoAction(
                    document, previous, after, () => { }));
            if (undoId == Guid.Empty)
                throw new InvalidOperationException("Grasshopper refused the manual Station presentation Undo action.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && ex is not StackOverflowException)
        {
            try
            {
                // The undo record is removed only if one was created, so a failed step leaves no
                // stray undo entry.
                if (undoId != Guid.Empty)
                    document.UndoServer.RemoveRecord(undoId);
                previous.Restore(document);
                station.Attributes.ExpireLayout();
                station.Attributes.PerformLayout();
                CanvasGraphSnapshot restored = GrasshopperCanvasMirrorCapture.CaptureForManualPresentation(document);
                // Rollback counts as successful only if the restored graph hash equals the hash
                // taken before any change.
                if (!string.Equals(restored.GraphSha256, before.GraphSha256, StringComparison.Ordinal))
                    throw new InvalidOperationException(CanvasGraphDifference.Describe(before, restored));
            }
            catch (Exception rollback) when (rollback is not OutOfMemoryException && rollback is not StackOverflowException)
            {
                // A failed restore or a hash mismatch is reported together with the original
                // error, because the canvas state is then unknown.
                throw new CanvasPlanOutcomeUnknownException(
                    "MANUAL_PRESENTATION_OUTCOME_UNKNOWN: rollback was not verified; stop and inspect.",
                    new AggregateException(ex, rollback));
            }
            // After a verified rollback, the original exception is rethrown unchanged.
            throw;
        }
        finally
        {
            _activeMutationDocument = null;
        }
    }
}
