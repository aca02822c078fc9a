/*
 * Applies a canvas plan to a Grasshopper document as one undoable transaction, or rolls the
 * document back and rethrows. The plan is bound to a SHA-256 of the current graph, and its
 * operations run in order, with consecutive moves applied together. Station containers are then
 * inserted, connections are rewired through public endpoints, and fresh components and their
 * companions are placed without overlapping existing objects. Evidence from stations and native
 * components is validated before a single undo record is written and an optional save is made.
 * While it runs, `_activeMutationDocument` points at the target document and is restored
 * afterwards, even on failure.
 */
using System.Drawing;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using DaltaLor.Core;

namespace DaltaLor;

internal static partial class GrasshopperCanvasPlanExecutor
{
    /// <summary>
    /// Optional callbacks: `setControlValue` is passed to each non-move operation,
    /// `preflightWorkflowStation` to bundle validation, and `synchronizeProjectControls` must be
    /// non-null whenever an operation changes project controls, or execution fails.
    /// </summary>
    internal static GrasshopperCanvasPlanExecutionResult Execute(
        GH_Document document,
        CanvasPlan plan,
        Action undoRedoCompleted,
        Func<IGH_DocumentObject, JsonElement, double?, double?, int?, bool>? setControlValue = null,
        Action<GH_Document>? synchronizeProjectControls = null,
        Action<ParsedStation>? preflightWorkflowStation = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(plan);
        // This hash is used three times: for the staleness check, for the no-change check after
        // mutation, and to confirm that a rollback restored the exact prior graph.
        var beforeGraph = GrasshopperCanvasMirrorCapture.Capture(document);
        // Only workflow bundles may use the "current" sentinel, which binds the plan to whatever
        // graph is present now so that the staleness check below passes.
        if (plan.Schema.Equals("daltalor-workflow-bundle/v1", StringComparison.Ordinal)
            && plan.SourceGraphSha256.Equals("current", StringComparison.OrdinalIgnoreCase))
            plan = plan with { SourceGraphSha256 = beforeGraph.GraphSha256 };
        // This check and the validation below sit outside the try, so a stale or invalid plan
        // throws before anything is mutated and no rollback runs.
        if (!beforeGraph.GraphSha256.Equals(plan.SourceGraphSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"STALE_CANVAS_PLAN: expected {plan.SourceGraphSha256}, current graph is {beforeGraph.GraphSha256}. Refresh the mirror and create one fresh plan.");
        ValidateWorkflowBundleCandidates(document, plan, preflightWorkflowStation);

        // Host-state snapshot used both by the undo action and by `before.Restore` during
        // rollback.
        var before = CanvasHostState.Capture(document);
        // Stays empty until the undo event is recorded; the catch block uses it to decide whether
        // an undo record must be removed.
        Guid undoId = Guid.Empty;
        // Single() throws if more than one object reports a slider layout preference. With none,
        // the Main and Station layout is assumed.
        var effects = new CanvasExecutionEffects
        {
            Progressive = plan.WorkflowStep is not null,
            SliderLayout = document.Objects.OfType<IStationControlLayoutPreference>()
                .Select(static start => start.InputSliderLayout)
                .DefaultIfEmpty(StationControlLayoutMode.MainAndStation)
                .Single()
        };
        // The previous value is saved so that the finally block restores it, which keeps an outer
        // value intact if calls are nested.
        var previousMutationDocument = _activeMutationDocument;
        _activeMutationDocument = document;
        try
        {
            var aliases = new Dictionary<string, IGH_DocumentObject>(StringComparer.OrdinalIgnoreCase);
            // Existing objects become collision reservations; objects whose bounds have zero width
            // or height are dropped and never block placement.
            var reservations = document.Objects
                .Select(BuildReservation)
                .Where(reservation => reservation.Bounds.Width > 0 && reservation.Bounds.Height > 0)
                .ToList();
            // Aliases listed as members of any group-creating operation, matched
            // case-insensitively; `ApplyOperation` uses them together with `unplacedGroupMembers`
            // to defer placement until the group operation runs.
            var groupedAliases = plan.Operations
                .Where(operation => operation.Op is "create_group" or "create_control_group" && operation.Members is not null)
                .SelectMany(operation => operation.Members!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Tracks objects by identity, so objects that compare equal are still counted
            // separately.
            var unplacedGroupMembers = new HashSet<IGH_DocumentObject>(ReferenceEqualityComparer.Instance);
            // A control zone is reserved only in these two layout modes, and only when the plan
            // creates a control group or the canvas already holds an object whose description
            // starts with the control-group marker.
            if (effects.SliderLayout is StationControlLayoutMode.MainAndStation or StationControlLayoutMode.FileStart)
            {
                if (plan.Operations.Any(operation => operation.Op == "create_control_group")
                    || document.Objects.Any(item => (item.Description ?? "").StartsWith(ControlGroupMarker, StringComparison.Ordinal)))
                {
                    effects.ControlZoneOrigin = GetControlZoneOrigin(beforeGraph);
                    // The zone reservation has no owning object and a fixed 1100 by 6000
                    // rectangle, so later placements keep out of that area.
                    effects.ControlZoneReservation = new CanvasObjectReservation(
                        null!,
                        new RectangleF(effects.ControlZoneOrigin!.Value, new SizeF(1100, 6000)));
                    reservations.Add(effects.ControlZoneReservation);
                }
            }
            for (var operationIndex = 0; operationIndex < plan.Operations.Count; operationIndex++)
            {
                var operation = plan.Operations[operationIndex];
                if (operation.Op == "move")
                {
                    // Consecutive moves are applied as one bundle. For example, with operations
                    // [move, move, connect] at index 0 the bundle has length 2, the index becomes
                    // 1, and the loop increment moves on to the connect at index 2.
                    var moveBundle = plan.Operations.Skip(operationIndex).TakeWhile(candidate => candidate.Op == "move").ToArray();
                    ApplyMoveBundle(document, moveBundle, aliases, reservations, effects);
                    operationIndex += moveBundle.Length - 1;
                    continue;
                }
                ApplyOperation(document, operation, aliases, reservations, groupedAliases, unplacedGroupMembers, effects, setControlValue);
            }
            // Any object still in the set was created as a group member but was never placed by
            // its group operation, so the whole plan is rejected and rolled back.
            if (unplacedGroupMembers.Count > 0)
                throw new InvalidOperationException(
                    "A grouped Canvas object was created but never reached its create_group placement operation.");

            (GH_Component Component, StationDefinition Definition)[] insertedStations = StationContainerLayout.Enabled(document)
                ? plan.Operations
                    .Where(op => op.Op == "create_station")
                    .Select(op => (
                        (GH_Component)aliases[op.Ref],
                        StationParser.Parse(op.StationMarkdown).Definition))
                    .ToArray()
                : Array.Empty<(GH_Component Component, StationDefinition Definition)>();
            StationContainerLayout.Insert(document, insertedStations);

            // Connections are checked again after container insertion. When the public endpoint
            // differs from the raw output and the destination is already wired to that output, the
            // wire is redirected to the endpoint.
            foreach (var operation in plan.Operations.Where(op => op.Op == "connect"))
            {
                var sourceComponent = Resolve(document, aliases, operation.Source!);
                var source = ResolveOutput(sourceComponent, operation);
                var endpoint = StationContainerLayout.PublicOutput(document, sourceComponent, source, true);
                var destination = ResolveInput(Resolve(document, aliases, operation.Destination!), operation);
                if (!ReferenceEquals(endpoint, source) && destination.Sources.Contains(source))
                {
                    // Preserve the input's original source order rather than
                    // appending the endpoint at the end.
                    var replacement = destination.Sources
                        .Select(item => ReferenceEquals(item, source) ? endpoint : item)
                        .ToArray();
                    destination.RemoveAllSources();
                    foreach (var item in replacement) destination.AddSource(item);
                }
            }

            // Only workflow stations that carry a presentation go through module layout, both here
            // and after placement.
            var preparedStations = effects.WorkflowStationObjects
                .OfType<DaltaLorStationComponent>()
                .Where(station => station.Presentation is not null)
                .ToArray();
            StationModuleLayout.Prepare(document, preparedStations);
            PrepareFreshSceneInputs(
                document,
                effects.NativeComponents.OfType<DaltaLorSceneLayersComponent>().ToArray());
            foreach (var bake in effects.NativeComponents.OfType<DaltaLorStructuredBakeComponent>())
                bake.SetFreshProjectLayerDefault(document);
            PrepareFreshScenePackages(document, effects.NativeComponents);
            PrepareFreshBakeButtons(
                document,
                effects.NativeComponents.OfType<DaltaLorStructuredBakeComponent>().ToArray());

            // The plan must change the graph hash, the project controls, or the presentation;
            // otherwise this throws, and the catch block undoes whatever partial work was done.
            var afterGraph = GrasshopperCanvasMirrorCapture.Capture(document);
            if (afterGraph.GraphSha256.Equals(beforeGraph.GraphSha256, StringComparison.OrdinalIgnoreCase)
                && !effects.ProjectControlsChanged
                && !effects.PresentationChanged)
                throw new InvalidOperationException("Canvas plan produced no observable graph change.");

            // The callback is mandatory once controls have changed; a missing callback throws and
            // causes a rollback.
            if (effects.ProjectControlsChanged)
                (synchronizeProjectControls ?? throw new InvalidOperationException(
                    "Canvas control changes require the Slider Family synchronization callback."))(document);
            // Redo replays the control synchronization before notifying the caller, so controls
            // stay consistent after an undo and redo.
            Action topologyRedo = () =>
            {
                if (effects.ProjectControlsChanged) synchronizeProjectControls!(document);
                undoRedoCompleted();
            };
            // The solution runs before deferred stations and companions are placed, so placement
            // can use post-solution layout.
            if (plan.Recompute) document.NewSolution(false);

            foreach (var deferred in effects.DeferredStations)
                deferred.ActivateDeferredCanvasPlacement(document);
            var bakeFlowMembers = PlaceFreshBakeFlows(document, effects.NativeComponents);
            // Each fresh companion owner is placed together with its companions as one cluster,
            // unless the bake-flow placement already handled it.
            foreach (var component in effects.NativeComponents
                .Where(item => item is IDaltaLorPlanCompanionOwner && !bakeFlowMembers.Contains(item)))
            {
                var cluster = new IGH_DocumentObject[] { component }
                    .Concat(((IDaltaLorPlanCompanionOwner)component).PlanCompanions(document))
                    .Distinct()
                    .ToArray();
                // A cluster member that existed before execution would be moved by this placement,
                // so that case is rejected.
                if (cluster.Any(item => before.Objects.Any(saved => ReferenceEquals(saved.Object, item))))
                    throw new InvalidOperationException(
                        "Only fresh companion UI may be placed by a Canvas plan.");
                var clusterSet = cluster.ToHashSet();
                var existing = document.Objects.Where(item => !clusterSet.Contains(item)).Select(BuildReservation).ToList();
                // The right edge of the furthest-right upstream source outside the cluster, or
                // negative infinity when there are no sources, in which case the shift below never
                // happens.
                var upstreamRight = component.Params.Input.SelectMany(input => input.Sources)
                    .Select(source => source.Attributes.GetTopLevel.DocObject)
                    .Where(owner => !clusterSet.Contains(owner))
                    .Select(owner => BuildReservation(owner).Bounds.Right)
                    .DefaultIfEmpty(float.NegativeInfinity).Max();
                var bounds = Union(cluster.Select(item => BuildReservation(item).Bounds).ToArray());
                // Keeps an 80-unit gap after upstream objects. For example, with upstreamRight 500
                // and bounds.Left 520, 520 < 580, so every member shifts right by 60 and the
                // cluster's left edge lands at 580.
                if (bounds.Left < upstreamRight + 80)
                    foreach (var item in cluster)
                    {
                        item.Attributes.Pivot = new(item.Attributes.Pivot.X + upstreamRight + 80 - bounds.Left, item.Attributes.Pivot.Y);
                        item.Attributes.ExpireLayout();
                        item.Attributes.PerformLayout();
                    }
                // Counts every member of a cluster that collision avoidance had to move, for the
                // summary message.
                if (PlaceBundleWithoutCollision(cluster, existing, measuredCompanions: true))
                    effects.AutomaticRepositionCount += cluster.Length;
            }
            foreach (var station in effects.WorkflowStations) station.FinalizeWorkflowBundlePlacement(document);
            // Container-inserted stations are arranged and placed here, except workflow stations
            // with a presentation, which module layout handles.
            foreach (var insertedStation in insertedStations)
            {
                var station = insertedStation.Component;
                if (station is DaltaLorStationComponent workflowStation && workflowStation.Presentation is not null)
                    continue;
                StationContainerLayout.Arrange(document, station);
                // The cluster is the station, its companions, and every object whose description
                // carries this station's container prefix.
                var cluster = new IGH_DocumentObject[] { station }
                    .Concat(FindStationCompanions(document, station.InstanceGuid))
                    .Concat(document.Objects.Where(item => item.Description.StartsWith(
                        $"DaltaLor station-container:{station.InstanceGuid:D}:",
                        StringComparison.Ordinal)))
                    .Distinct()
                    .ToArray();
                var clusterSet = cluster.ToHashSet();
                // Workflow station objects and control-group members are left out of the
                // obstacles, so these clusters may be placed over them.
                var existing = document.Objects
                    .Where(item => !clusterSet.Contains(item)
                        && !effects.WorkflowStationObjects.Contains(item)
                        && !effects.ControlGroups.Any(group => group.Item2.Contains(item)))
                    .Select(BuildReservation).ToList();
                // Unlike the companion pass, sources are taken only from cluster parameters and
                // edges from raw attribute bounds, and placement runs with `measuredCompanions`
                // false.
                var upstreamRight = cluster
                    .OfType<IGH_Param>().SelectMany(param => param.Sources)
                    .Select(source => source.Attributes.GetTopLevel.DocObject)
                    .Where(owner => !clusterSet.Contains(owner))
                    .Select(owner => owner.Attributes.Bounds.Right).DefaultIfEmpty(float.NegativeInfinity).Max();
                var bounds = Union(cluster.Select(item => item.Attributes.Bounds).ToArray());
                if (bounds.Left < upstreamRight + 80)
                    foreach (var item in cluster)
                    {
                        item.Attributes.Pivot = new(item.Attributes.Pivot.X + upstreamRight + 80 - bounds.Left, item.Attributes.Pivot.Y);
                        item.Attributes.ExpireLayout();
                        item.Attributes.PerformLayout();
                    }
                if (PlaceBundleWithoutCollision(cluster, existing, measuredCompanions: false))
                    effects.AutomaticRepositionCount += cluster.Length;
            }
            FinalizeControlGroups(document, plan, aliases, effects);
            if (plan.WorkflowStep is { } activeWorkflowStep)
                foreach (var workflowStation in preparedStations)
                {
                    // A malformed workflow id makes `Guid.Parse` throw, which rolls back the whole
                    // plan.
                    workflowStation.LayoutWorkflowId = Guid.Parse(activeWorkflowStep.WorkflowId);
                    workflowStation.LayoutStep = activeWorkflowStep.Index;
                }
            if (preparedStations.Length != 0)
                StationModuleLayout.Apply(document, preparedStations, null, true);
            PlaceFreshBakeButtons(
                document,
                effects.NativeComponents.OfType<DaltaLorStructuredBakeComponent>().ToArray());

            // A relayout may move a station but must not change what it computes: the station has
            // to be Activated, have completed its first solution, and keep the output tree shape
            // recorded before the change.
            foreach (var entry in effects.RelayoutStations)
            {
                var station = entry.Key;
                var beforeShape = entry.Value;
                var evidence = ((IDaltaLorWorkflowBundleStation)station).CaptureWorkflowBundleEvidence();
                if (evidence.Status != "Activated"
                    || !evidence.FirstSolutionCompleted
                    || OutputShape(station) != beforeShape)
                    throw new InvalidOperationException(
                        "LAYOUT_OUTPUT_CHANGED: the relayout did not preserve computed output tree shape; roll back and inspect.");
            }

            // Evidence lists workflow stations first, then relayout stations, and is validated
            // against the plan before the undo record is written.
            var stationEvidence = effects.WorkflowStations
                .Select(station => station.CaptureWorkflowBundleEvidence())
                .Concat(effects.RelayoutStations.Keys
                    .Select(station => ((IDaltaLorWorkflowBundleStation)station).CaptureWorkflowBundleEvidence()))
                .ToArray();
            WorkflowBundlePreflight.ValidateFirstSolution(plan, stationEvidence);
            var nativeProgressEvidence = effects.NativeComponents
                .Select(CaptureNativeEvidence).ToArray();
            CompactExecutionEvidence.ValidateNativeSolution(plan, nativeProgressEvidence);
            var after = GrasshopperCanvasMirrorCapture.Capture(document);
            var afterState = CanvasHostState.Capture(document);
            // The undo event is recorded only after every check has passed, so an earlier failure
            // never leaves an undo record behind.
            undoId = document.UndoUtil.RecordEvent(
                "DaltaLor Canvas Plan",
                new CanvasHostStateUndoAction(document, before, afterState, topologyRedo));
            // An empty id means no record exists; throwing here still rolls back the canvas state.
            if (undoId == Guid.Empty)
                throw new InvalidOperationException("Grasshopper refused to record the Canvas plan Undo action.");

            // Saving is allowed only to an existing file path; a refused save throws, which also
            // removes the undo record and rolls back.
            if (plan.SaveDocument)
            {
                if (!document.IsFilePathDefined || string.IsNullOrWhiteSpace(document.FilePath))
                    throw new InvalidOperationException("saveDocument requires an already saved Grasshopper definition.");
                if (!new GH_DocumentIO(document).SaveQuiet(document.FilePath))
                    throw new IOException("Grasshopper refused the explicit saveDocument request.");
            }
            // The result carries the before and after graphs, the operation and reposition counts,
            // a summary message, and both evidence arrays.
            return new GrasshopperCanvasPlanExecutionResult(
                beforeGraph,
                after,
                plan.Operations.Count,
                effects.AutomaticRepositionCount,
                $"Applied {plan.Operations.Count} Canvas operation(s) as one Grasshopper Undo action" +
                    (effects.AutomaticRepositionCount == 0 ? "." : $"; repositioned {effects.AutomaticRepositionCount} object(s) to avoid overlap."),
                stationEvidence,
                nativeProgressEvidence);
        }
        catch (Exception preMutationFailure)
            when (preMutationFailure is not OutOfMemoryException
                and not StackOverflowException)
        {
            // Each restore step runs in its own guard, so one failing step does not stop the ones
            // after it; the errors are gathered for the report.
            var rollbackErrors = new List<Exception>();
            void RestorePart(Action restore)
            {
                try { restore(); }
                catch (Exception error)
                    when (error is not OutOfMemoryException
                        and not StackOverflowException)
                {
                    rollbackErrors.Add(error);
                }
            }

            // The undo record is removed first, so the rolled-back change cannot be redone from
            // history.
            if (undoId != Guid.Empty)
                RestorePart(() => document.UndoServer.RemoveRecord(undoId));
            // Stations are torn down in reverse order of initialization.
            foreach (var station in effects.WorkflowStations.AsEnumerable().Reverse())
                RestorePart(station.RollbackWorkflowBundleInitialization);
            // Restores the host-state snapshot taken before any mutation.
            RestorePart(() => before.Restore(document));
            if (effects.ProjectControlsChanged)
                RestorePart(() => synchronizeProjectControls!(document));
            if (plan.Recompute)
                RestorePart(() => document.NewSolution(false));
            // Rollback counts as confirmed only when the graph hash matches the pre-execution
            // capture; otherwise a description of the difference is recorded as a rollback error.
            RestorePart(() =>
            {
                var rolledBack = GrasshopperCanvasMirrorCapture.Capture(document);
                if (rolledBack.GraphSha256 != beforeGraph.GraphSha256)
                    throw new InvalidOperationException(
                        $"Rollback graph differs from the captured pre-mutation graph. {CanvasGraphDifference.Describe(beforeGraph, rolledBack)}");
            });
            if (rollbackErrors.Count != 0)
            {
                // At most six errors are reported, with each message's whitespace collapsed and
                // cut to 600 characters; for example, "a\n  b" becomes "a b".
                string detail = string.Join(" | ", rollbackErrors.Take(6).Select(error =>
                {
                    var message = string.Join(" ", error.Message.Split(
                        Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
                    if (message.Length > 600) message = message[..600];
                    return error.GetType().Name + ": " + message;
                }));
                // The aggregate lists the original failure first, then every rollback error, so
                // the caller knows the canvas state is unconfirmed.
                throw new CanvasPlanOutcomeUnknownException(
                    "WORKFLOW_OUTCOME_UNKNOWN: rollback was not fully confirmed. Stop and inspect; do not replay. "
                        + preMutationFailure.Message + " Rollback verification detail: " + detail,
                    new AggregateException(rollbackErrors.Prepend(preMutationFailure)));
            }
            // With a confirmed rollback, the original exception is rethrown with its stack trace
            // intact.
            throw;
        }
        finally { _activeMutationDocument = previousMutationDocument; }
    }
}
