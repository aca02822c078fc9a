/*
 * Turns the difference between the active Station and a candidate into an ordered list of
 * per-parameter host actions, plus flags saying whether the plan may be applied. Both public
 * Create overloads compute a diff with FullStationCandidateDiffer and meet in the private Create.
 * The private Create consults FullStationCandidateAcceptancePolicy first, and only then plans
 * inputs and then outputs into one shared action list and one shared blocker list. Any refusal
 * produces a plan with no actions and StructuralApplyEnabled false.
 */
namespace DaltaLor.Core;

/// <summary>
/// Entscheidet, welche reinen Parameteraktionen zwischen zwei gültigen Stations
/// wirklich nötig wären. Sie erzeugt noch keine Grasshopper-Änderung; der Host
/// braucht anschließend einen Snapshot der vorhandenen Wires.
/// </summary>
public static class FullStationCandidateHostPlanner
{
    public static FullStationHostPlan Create(ParsedStation active, FullStationCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(candidate);
        // An incomparable candidate is never parsed here; the plan is blocked with the diff's
        // change messages as reasons.
        var diff = FullStationCandidateDiffer.Compare(active, candidate);
        return diff.IsComparable
            ? Create(active, candidate.Parse(), diff)
            : BlockedComparablePlan(diff);
    }

    public static FullStationHostPlan Create(ParsedStation active, ParsedStation candidate)
    {
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(candidate);
        // Unlike the overload above, there is no comparability branch here; a diff that is not
        // comparable reaches the acceptance policy directly.
        return Create(active, candidate, FullStationCandidateDiffer.Compare(active, candidate));
    }

    private static FullStationHostPlan Create(
        ParsedStation active,
        ParsedStation candidate,
        FullStationCandidateDiffResult diff)
    {
        var acceptance = FullStationCandidateAcceptancePolicy.Evaluate(diff);
        // A rejected diff yields a blocked plan whose messages are the policy's reasons rather
        // than the change messages.
        if (!acceptance.IsEligibleForHostPlanning)
            return BlockedComparablePlan(diff, acceptance.Reasons);

        var actions = new List<StationHostParameterAction>();
        var blockers = new List<string>();
        PlanDirection(
            StationParameterDirection.Input,
            active.Definition.Inputs,
            candidate.Definition.Inputs,
            actions,
            blockers);
        PlanDirection(
            StationParameterDirection.Output,
            active.Definition.Outputs,
            candidate.Definition.Outputs,
            actions,
            blockers);

        // Only removals and replacements disconnect wires on purpose; reorders and adds keep them.
        var hasIntentionalWireRemoval = actions.Any(action =>
            action.Kind is StationHostParameterActionKind.RemoveAfterSnapshot
                or StationHostParameterActionKind.ReplaceAfterSnapshot);
        // Given the actions PlanDirection builds, RequiresTransactionalRollback is false only when
        // every action is PreserveExisting, since removals and replacements need a snapshot and
        // adds and reorders are named directly. HasUnresolvedWireRisk is fixed to false here,
        // whereas a blocked plan copies diff.HasWireRisk.
        return new FullStationHostPlan(
            FullStationHostPlan.CurrentContractVersion,
            IsComparable: true,
            IsMechanicallyComplete: blockers.Count == 0,
            RequiresTransactionalRollback: actions.Any(action =>
                action.RequiresWireSnapshot || action.Kind
                    is StationHostParameterActionKind.Add
                    or StationHostParameterActionKind.ReorderPreservingInstance),
            hasIntentionalWireRemoval,
            HasUnresolvedWireRisk: false,
            blockers.Count == 0 && acceptance.StructuralApplyEnabled,
            actions,
            blockers);
    }

    private static FullStationHostPlan BlockedComparablePlan(
        FullStationCandidateDiffResult diff,
        IReadOnlyList<string>? reasons = null)
    {
        // With no reasons, the diff's change messages serve as blockers; this path is taken for
        // incomparable diffs too, and IsComparable is copied from the diff.
        var messages = reasons?.ToArray()
            ?? diff.Changes.Select(change => change.Message).ToArray();
        return new FullStationHostPlan(
            FullStationHostPlan.CurrentContractVersion,
            diff.IsComparable,
            IsMechanicallyComplete: false,
            RequiresTransactionalRollback: false,
            HasIntentionalWireRemoval: false,
            diff.HasWireRisk,
            StructuralApplyEnabled: false,
            Array.Empty<StationHostParameterAction>(),
            messages);
    }

    private static void PlanDirection(
        StationParameterDirection direction,
        IReadOnlyList<StationParameterDefinition> active,
        IReadOnlyList<StationParameterDefinition> candidate,
        ICollection<StationHostParameterAction> actions,
        ICollection<string> blockers)
    {
        // IDs are matched ignoring case, so "Radius" and "radius" are the same parameter; two IDs
        // in one list that differ only in case make ToDictionary throw. Index records each
        // parameter's position in its own list.
        var activeById = active
            .Select((parameter, index) => (Parameter: parameter, Index: index))
            .ToDictionary(entry => entry.Parameter.Id, StringComparer.OrdinalIgnoreCase);
        var candidateById = candidate
            .Select((parameter, index) => (Parameter: parameter, Index: index))
            .ToDictionary(entry => entry.Parameter.Id, StringComparer.OrdinalIgnoreCase);

        // The first pass walks the active list in order and classifies each parameter as removed,
        // replaced or kept; the second pass adds candidate-only parameters, so actions come out
        // active-first.
        foreach (var (activeParameter, activeIndex) in
                 active.Select((parameter, index) => (parameter, index)))
        {
            if (!candidateById.TryGetValue(activeParameter.Id, out var candidateEntry))
            {
                actions.Add(new StationHostParameterAction(
                    direction,
                    activeParameter.Id,
                    StationHostParameterActionKind.RemoveAfterSnapshot,
                    BeforeIndex: activeIndex,
                    AfterIndex: null,
                    BeforeType: activeParameter.Type,
                    AfterType: string.Empty,
                    BeforeAccess: activeParameter.Access,
                    AfterAccess: string.Empty,
                    PreservesParameterInstance: false,
                    PreservesExistingWires: false,
                    RequiresWireSnapshot: true,
                    Message: "Removal is intentional only after exact destructive confirmation and a complete wire/value rollback snapshot."));
                continue;
            }

            var targetParameter = candidateEntry.Parameter;
            // Type and access are compared ignoring case, so a change only in letter case keeps
            // the parameter; any other difference replaces it even when the ID stays.
            if (!activeParameter.Type.Equals(targetParameter.Type, StringComparison.OrdinalIgnoreCase)
                || !activeParameter.Access.Equals(targetParameter.Access, StringComparison.OrdinalIgnoreCase))
            {
                actions.Add(new StationHostParameterAction(
                    direction,
                    activeParameter.Id,
                    StationHostParameterActionKind.ReplaceAfterSnapshot,
                    BeforeIndex: activeIndex,
                    AfterIndex: candidateEntry.Index,
                    BeforeType: activeParameter.Type,
                    AfterType: targetParameter.Type,
                    BeforeAccess: activeParameter.Access,
                    AfterAccess: targetParameter.Access,
                    PreservesParameterInstance: false,
                    PreservesExistingWires: false,
                    RequiresWireSnapshot: true,
                    Message: "Type or access changed. Replace the parameter only inside the exact rollback transaction; incompatible wires are intentionally disconnected and remain recoverable through one Grasshopper Undo."));
                continue;
            }

            // Positions are absolute, so inserting one parameter ahead of others moves them:
            // active [x] and candidate [n, x] give x a reorder from 0 to 1 and n an add at 0. Only
            // a move asks for a wire snapshot.
            var moveRequired = activeIndex != candidateEntry.Index;
            actions.Add(new StationHostParameterAction(
                direction,
                activeParameter.Id,
                moveRequired ? StationHostParameterActionKind.ReorderPreservingInstance : StationHostParameterActionKind.PreserveExisting,
                BeforeIndex: activeIndex,
                AfterIndex: candidateEntry.Index,
                BeforeType: activeParameter.Type,
                AfterType: targetParameter.Type,
                BeforeAccess: activeParameter.Access,
                AfterAccess: targetParameter.Access,
                PreservesParameterInstance: true,
                PreservesExistingWires: true,
                RequiresWireSnapshot: moveRequired,
                Message: moveRequired
                    ? "Move the existing parameter object by stable ID; unregister/recreate is forbidden."
                    : "Reuse the existing parameter object and update only validated metadata/defaults."));
        }

        foreach (var (candidateParameter, candidateIndex) in
                 candidate.Select((parameter, index) => (parameter, index)))
        {
            // activeById serves only this check; candidate parameters that already exist were
            // handled in the first pass.
            if (activeById.ContainsKey(candidateParameter.Id))
                continue;

            // Added parameters start unconnected, so no snapshot is needed and existing wires are
            // untouched.
            actions.Add(new StationHostParameterAction(
                direction,
                candidateParameter.Id,
                StationHostParameterActionKind.Add,
                BeforeIndex: null,
                AfterIndex: candidateIndex,
                BeforeType: string.Empty,
                AfterType: candidateParameter.Type,
                BeforeAccess: string.Empty,
                AfterAccess: candidateParameter.Access,
                PreservesParameterInstance: false,
                PreservesExistingWires: true,
                RequiresWireSnapshot: false,
                Message: "Create one new unconnected parameter at the requested position; existing parameter objects stay untouched."));
        }
    }

}
