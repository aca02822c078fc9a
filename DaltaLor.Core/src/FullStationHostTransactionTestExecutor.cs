/*
 * Runs a Full Station candidate against an injected test host adapter inside one named
 * transaction, and commits only when the resulting host state matches the candidate exactly.
 * Execute checks the active fingerprint, then derives the diff, acceptance decision and host plan.
 * It captures a rollback state and runs preflight before opening any transaction. ApplyPlan then
 * drives the adapter through the plan's actions in a fixed phase order, and VerifyCommittedState
 * checks the post-state snapshot against the candidate definition. Any exception after the
 * transaction begins is routed to RollBackAfterFailure, which restores the host and checks the
 * restored state with SnapshotsEqual.
 */
namespace DaltaLor.Core;

/// <summary>
/// Executes a verified Full Station host plan only through an injected, isolated test transaction.
/// It is not a Grasshopper user action and contains no production host mutation code.
/// </summary>
public static class FullStationHostTransactionTestExecutor
{
    /// <summary>
    /// Name handed to BeginTransaction; it is the only transaction this executor opens per call.
    /// </summary>
    private const string TransactionName =
        "DaltaLor Full Station isolated test transaction";

    /// <summary>
    /// Returns a result on every path instead of throwing, apart from the null guards. Blocked and
    /// NoChanges mean the adapter was never asked to mutate. CommittedInTestAdapter means
    /// verification passed before commit. RolledBack and RollbackFailed report whether the restored
    /// snapshot matched the captured one. The optional actions are hooks invoked at fixed points:
    /// before post-state capture, before commit, and after the adapter rollback.
    /// </summary>
    public static FullStationHostTestExecutionResult Execute(
        ParsedStation active,
        FullStationCandidate candidate,
        FullStationConfirmationReceipt confirmation,
        string currentSourceFingerprint,
        IFullStationHostTransactionAdapter adapter,
        CancellationToken cancellationToken = default,
        Action? beforePostStateCapture = null,
        Action? beforeCommit = null,
        Action? rollbackExternalState = null)
    {
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(adapter);

        // Built before the check so the same blocked preflight serves as both the preflight field
        // and the message list when the fingerprint does not match.
        var preflight = EmptyPreflight("The active Station fingerprint is invalid or does not match the loaded Station.");
        // The caller's fingerprint must be a well-formed SHA-256 and must equal the hash of the
        // loaded Markdown, compared case-insensitively. This ties the whole run to the exact
        // Station text that the diff and plan are computed from.
        if (!StationFileFingerprint.IsValidSha256(currentSourceFingerprint) ||
            !FullStationCandidate.ComputeSourceSha256(active.Markdown)
                .Equals(currentSourceFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return Result(
                FullStationHostTestExecutionState.Blocked,
                mutationAttempted: false,
                rollbackVerified: false,
                preflight,
                preflight.Blockers);
        }

        // Diff, decision, plan and candidate hash are computed up front but only judged by
        // preflight. A no-change diff still has to pass preflight before NoChanges is reported.
        var diff = FullStationCandidateDiffer.Compare(active, candidate);
        var decision = FullStationCandidateAcceptancePolicy.Evaluate(diff);
        var plan = FullStationCandidateHostPlanner.Create(active, candidate);
        var candidateHash = FullStationCandidate.ComputeSourceSha256(candidate.StationMarkdown);

        IFullStationHostRollbackState rollbackState;
        // Cancellation is checked before capture, so a cancelled token surfaces as a Blocked
        // result carrying the cancellation message. No transaction has been opened at this point.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            rollbackState = adapter.CaptureRollbackState(currentSourceFingerprint);
        }
        catch (Exception ex)
        {
            var blocked = EmptyPreflight($"Host rollback capture failed before mutation: {ex.Message}");
            return Result(
                FullStationHostTestExecutionState.Blocked,
                mutationAttempted: false,
                rollbackVerified: false,
                blocked,
                blocked.Blockers);
        }

        // Preflight receives the snapshot from the rollback state just captured, so readiness is
        // judged against the same host state that a later rollback would restore.
        preflight = FullStationHostTransactionPreflight.Evaluate(
            decision,
            plan,
            rollbackState.Snapshot,
            confirmation,
            currentSourceFingerprint,
            candidateHash);

        if (!preflight.IsReadyForFutureExecutor)
        {
            return Result(
                FullStationHostTestExecutionState.Blocked,
                mutationAttempted: false,
                rollbackVerified: false,
                preflight,
                preflight.Blockers);
        }

        if (!diff.HasChanges)
        {
            return Result(
                FullStationHostTestExecutionState.NoChanges,
                mutationAttempted: false,
                rollbackVerified: false,
                preflight,
                ["Candidate equals the active Station; no test-host transaction was opened."]);
        }

        // Host instance ids are looked up from the rollback snapshot rather than from live host
        // state. The key joins direction and id, so an input and an output with the same id stay
        // distinct.
        var candidateParsed = candidate.Parse();
        var beforeByKey = rollbackState.Snapshot.Parameters.ToDictionary(
            parameter => Key(parameter.Direction, parameter.ParameterId),
            StringComparer.OrdinalIgnoreCase);

        // Everything from BeginTransaction through CommitTransaction shares one catch. A failed
        // begin, apply, hook, verification, cancellation or commit all lead to the same rollback
        // path.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            adapter.BeginTransaction(TransactionName);
            ApplyPlan(plan, candidateParsed, beforeByKey, adapter, cancellationToken);

            // Test seam: lets an adapter simulate host-altering notifications/triggers before verification.
            beforePostStateCapture?.Invoke();
            // Post-state is captured after the hook so any change the hook makes to the host is
            // included in the verification.
            var postState = adapter.CaptureSnapshot(currentSourceFingerprint);
            VerifyCommittedState(candidateParsed, plan, rollbackState.Snapshot, postState);

            // Cancellation is checked once more after verification, so a cancel arriving late
            // still rolls back instead of committing.
            cancellationToken.ThrowIfCancellationRequested();
            beforeCommit?.Invoke();
            adapter.CommitTransaction();
            return Result(
                FullStationHostTestExecutionState.CommittedInTestAdapter,
                mutationAttempted: true,
                rollbackVerified: false,
                preflight,
                [
                    "The injected test adapter committed after exact post-state verification.",
                    "No production Grasshopper adapter or structural Accept is connected."
                ]);
        }
        catch (Exception ex)
        {
            return RollBackAfterFailure(
                adapter,
                rollbackState,
                currentSourceFingerprint,
                preflight,
                ex,
                rollbackExternalState);
        }
    }

    /// <summary>
    /// Runs five phases in a fixed order: definition updates for preserved and reordered
    /// parameters, replacements, removals, additions, and finally moves. Each action is preceded by
    /// a cancellation check. A missing snapshot entry, candidate definition or target index throws,
    /// and Execute turns that into a rollback.
    /// </summary>
    private static void ApplyPlan(
        FullStationHostPlan plan,
        ParsedStation candidate,
        IReadOnlyDictionary<string, StationHostParameterSnapshot> beforeByKey,
        IFullStationHostTransactionAdapter adapter,
        CancellationToken cancellationToken)
    {
        // PreserveExisting and ReorderPreservingInstance both get their definition applied here
        // first; reorders are moved only after every replace, remove and add has settled the
        // indices.
        foreach (var action in plan.Actions.Where(action =>
                     action.Kind is StationHostParameterActionKind.PreserveExisting or
                         StationHostParameterActionKind.ReorderPreservingInstance))
        {
            cancellationToken.ThrowIfCancellationRequested();
            adapter.UpdateExisting(
                action.Direction,
                action.ParameterId,
                RequireBeforeInstance(action, beforeByKey),
                RequireCandidateDefinition(candidate, action));
        }

        // Replace highest before-index first, and removals before additions, so no pre-existing
        // instance is displaced while it is still needed and no new instance displaces another planned item.
        foreach (var action in plan.Actions
                     .Where(action => action.Kind == StationHostParameterActionKind.ReplaceAfterSnapshot)
                     .OrderByDescending(action => action.BeforeIndex))
        {
            cancellationToken.ThrowIfCancellationRequested();
            adapter.Replace(
                action.Direction,
                action.ParameterId,
                RequireBeforeInstance(action, beforeByKey),
                RequireCandidateDefinition(candidate, action),
                action.AfterIndex ?? throw new InvalidOperationException(
                    $"Replace action '{Key(action.Direction, action.ParameterId)}' has no target index."));
        }

        // Removals go by before-index descending, matching the replace phase. For example,
        // before-indices 3 and 1 are removed in the order 3 then 1.
        foreach (var action in plan.Actions
                     .Where(action => action.Kind == StationHostParameterActionKind.RemoveAfterSnapshot)
                     .OrderByDescending(action => action.BeforeIndex))
        {
            cancellationToken.ThrowIfCancellationRequested();
            adapter.Remove(
                action.Direction,
                action.ParameterId,
                RequireBeforeInstance(action, beforeByKey));
        }

        // After-order ensures a later added/reused input cannot displace an earlier new input before it is
        // inserted. For a new parameter the after-index is the target position.
        foreach (var action in plan.Actions
                     .Where(action => action.Kind == StationHostParameterActionKind.Add)
                     .OrderBy(action => action.AfterIndex))
        {
            cancellationToken.ThrowIfCancellationRequested();
            adapter.Add(
                action.Direction,
                RequireCandidateDefinition(candidate, action),
                action.AfterIndex ?? throw new InvalidOperationException(
                    $"Add action '{Key(action.Direction, action.ParameterId)}' has no target index."));
        }

        // Moves run last and in ascending target order, after the final set of parameters exists,
        // so each move's index refers to the settled list.
        foreach (var action in plan.Actions
                     .Where(action => action.Kind == StationHostParameterActionKind.ReorderPreservingInstance)
                     .OrderBy(action => action.AfterIndex))
        {
            cancellationToken.ThrowIfCancellationRequested();
            adapter.MoveExisting(
                action.Direction,
                action.ParameterId,
                RequireBeforeInstance(action, beforeByKey),
                action.AfterIndex ?? throw new InvalidOperationException(
                    $"Reorder action '{Key(action.Direction, action.ParameterId)}' has no target index."));
        }
    }

    /// <summary>
    /// The adapter rollback runs first, then the external hook, then a fresh capture. The hook's
    /// effect is therefore part of what is compared against the original snapshot. Any throw from
    /// these three steps yields RollbackFailed with both failure messages, so this method never
    /// rethrows.
    /// </summary>
    private static FullStationHostTestExecutionResult RollBackAfterFailure(
        IFullStationHostTransactionAdapter adapter,
        IFullStationHostRollbackState rollbackState,
        string currentSourceFingerprint,
        FullStationHostPreflightResult preflight,
        Exception originalFailure,
        Action? rollbackExternalState)
    {
        try
        {
            adapter.RollbackTransaction(rollbackState);
            rollbackExternalState?.Invoke();
            var restored = adapter.CaptureSnapshot(currentSourceFingerprint);
            if (!SnapshotsEqual(rollbackState.Snapshot, restored))
            {
                return Result(
                    FullStationHostTestExecutionState.RollbackFailed,
                    mutationAttempted: true,
                    rollbackVerified: false,
                    preflight,
                    [
                        $"Test-host transaction failed: {originalFailure.Message}",
                        "Rollback returned, but the restored snapshot is not byte-/wire-/value-equivalent."
                    ]);
            }

            return Result(
                FullStationHostTestExecutionState.RolledBack,
                mutationAttempted: true,
                rollbackVerified: true,
                preflight,
                [
                    $"Test-host transaction failed and was rolled back: {originalFailure.Message}",
                    "The complete immutable host snapshot was restored exactly."
                ]);
        }
        catch (Exception rollbackFailure)
        {
            return Result(
                FullStationHostTestExecutionState.RollbackFailed,
                mutationAttempted: true,
                rollbackVerified: false,
                preflight,
                [
                    $"Test-host transaction failed: {originalFailure.Message}",
                    $"Rollback failed closed: {rollbackFailure.Message}"
                ]);
        }
    }

    /// <summary>
    /// Throws on the first mismatch; the message names the offending key. Planned positions are
    /// counted separately within Inputs and within Outputs. For example, the first output expects
    /// Index 0 even when three inputs precede it.
    /// </summary>
    private static void VerifyCommittedState(
        ParsedStation candidate,
        FullStationHostPlan plan,
        FullStationHostSnapshot before,
        FullStationHostSnapshot after)
    {
        if (!before.SourceFingerprint.Equals(
                after.SourceFingerprint,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The injected adapter changed the source fingerprint during the isolated transaction.");
        }

        var plannedSignatures = candidate.Definition.Inputs
            .Select((definition, index) => (Direction: StationParameterDirection.Input, definition, index))
            .Concat(candidate.Definition.Outputs
                .Select((definition, index) => (Direction: StationParameterDirection.Output, definition, index)))
            .ToArray();

        // After-state keys are unique because ToDictionary would throw on a duplicate. With
        // distinct candidate ids, an equal count plus every planned key being present leaves no
        // room for an extra parameter.
        if (after.Parameters.Count != plannedSignatures.Length)
        {
            throw new InvalidOperationException(
                $"Post-state parameter count mismatch: expected {plannedSignatures.Length}, received {after.Parameters.Count}.");
        }

        var beforeByKey = before.Parameters.ToDictionary(
            parameter => Key(parameter.Direction, parameter.ParameterId),
            StringComparer.OrdinalIgnoreCase);
        var afterByKey = after.Parameters.ToDictionary(
            parameter => Key(parameter.Direction, parameter.ParameterId),
            StringComparer.OrdinalIgnoreCase);
        var actionByKey = plan.Actions.ToDictionary(
            action => Key(action.Direction, action.ParameterId),
            StringComparer.OrdinalIgnoreCase);

        foreach (var planned in plannedSignatures)
        {
            var key = Key(planned.Direction, planned.definition.Id);
            if (!afterByKey.TryGetValue(key, out var postParameter))
            {
                throw new InvalidOperationException($"Post-state is missing '{key}'.");
            }
            if (postParameter.Index != planned.index ||
                !postParameter.Type.Equals(planned.definition.Type, StringComparison.OrdinalIgnoreCase) ||
                !postParameter.Access.Equals(planned.definition.Access, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Post-state index/type/access mismatch for '{key}'.");
            }
            // Wires and persistent values must both have been captured, since the wire comparison
            // below depends on that capture.
            if (!postParameter.WiresCaptured || !postParameter.PersistentValueCaptured)
            {
                throw new InvalidOperationException(
                    $"Post-state capture is incomplete for '{key}'.");
            }

            // Indexer lookup: a candidate parameter with no plan action throws
            // KeyNotFoundException, which Execute also handles as a failure.
            var planAction = actionByKey[key];
            // An added parameter has no before-entry, so it is only checked for having no wires
            // before moving on.
            if (planAction.Kind == StationHostParameterActionKind.Add)
            {
                if (postParameter.WireEndpointIds.Count != 0)
                {
                    throw new InvalidOperationException(
                        $"New parameter '{key}' must be unconnected.");
                }
                continue;
            }

            var priorParameter = beforeByKey[key];
            // Instance identity and wire preservation are checked only when the plan action asks
            // for them. Replaced parameters can therefore legitimately get a new host instance id.
            if (planAction.PreservesParameterInstance &&
                !postParameter.HostInstanceId.Equals(
                    priorParameter.HostInstanceId,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Existing parameter '{key}' was recreated instead of reusing its host instance.");
            }
            if (planAction.PreservesExistingWires &&
                !SequenceEqual(priorParameter.WireEndpointIds, postParameter.WireEndpointIds))
            {
                throw new InvalidOperationException($"Existing wires changed for '{key}'.");
            }
        }
    }

    /// <summary>
    /// Parameters are matched by key, not by list position. With equal counts and unique keys,
    /// every actual parameter finding its match means the two sets correspond one-to-one. All text
    /// fields, including the persistent value hash, compare case-insensitively, and wire lists must
    /// match in order.
    /// </summary>
    private static bool SnapshotsEqual(
        FullStationHostSnapshot expected,
        FullStationHostSnapshot actual)
    {
        if (!expected.SourceFingerprint.Equals(actual.SourceFingerprint, StringComparison.OrdinalIgnoreCase) ||
            expected.Parameters.Count != actual.Parameters.Count)
        {
            return false;
        }

        var expectedByKey = expected.Parameters.ToDictionary(
            parameter => Key(parameter.Direction, parameter.ParameterId),
            StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in actual.Parameters)
        {
            if (!expectedByKey.TryGetValue(
                    Key(parameter.Direction, parameter.ParameterId),
                    out var expectedParameter) ||
                parameter.Index != expectedParameter.Index ||
                !parameter.HostInstanceId.Equals(
                    expectedParameter.HostInstanceId,
                    StringComparison.OrdinalIgnoreCase) ||
                !parameter.Type.Equals(expectedParameter.Type, StringComparison.OrdinalIgnoreCase) ||
                !parameter.Access.Equals(expectedParameter.Access, StringComparison.OrdinalIgnoreCase) ||
                parameter.WiresCaptured != expectedParameter.WiresCaptured ||
                parameter.PersistentValueCaptured != expectedParameter.PersistentValueCaptured ||
                !parameter.PersistentValueSha256.Equals(
                    expectedParameter.PersistentValueSha256,
                    StringComparison.OrdinalIgnoreCase) ||
                !SequenceEqual(parameter.WireEndpointIds, expectedParameter.WireEndpointIds))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Order matters, and letter case is ignored. The count check is needed because Zip stops at
    /// the shorter list; for example, ["a"] against ["a","b"] would otherwise pass.
    /// </summary>
    private static bool SequenceEqual(IReadOnlyList<string> left, IReadOnlyList<string> right) =>
        left.Count == right.Count &&
        left.Zip(right).All(pair => pair.First.Equals(pair.Second, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the host instance id from the rollback snapshot. Adapter calls therefore always name
    /// the pre-transaction instance, even if the host has changed since then.
    /// </summary>
    private static string RequireBeforeInstance(
        StationHostParameterAction action,
        IReadOnlyDictionary<string, StationHostParameterSnapshot> beforeByKey)
    {
        var key = Key(action.Direction, action.ParameterId);
        if (!beforeByKey.TryGetValue(key, out var before))
        {
            throw new InvalidOperationException($"Rollback snapshot is missing '{key}'.");
        }
        return before.HostInstanceId;
    }

    /// <summary>
    /// Looks only in the list for the action's direction. SingleOrDefault also throws if two
    /// candidate definitions share the id case-insensitively.
    /// </summary>
    private static StationParameterDefinition RequireCandidateDefinition(
        ParsedStation candidate,
        StationHostParameterAction action) =>
        (action.Direction == StationParameterDirection.Input
            ? candidate.Definition.Inputs
            : candidate.Definition.Outputs)
            .SingleOrDefault(definition => definition.Id.Equals(
                action.ParameterId,
                StringComparison.OrdinalIgnoreCase)) ??
        throw new InvalidOperationException(
            $"Candidate definition is missing '{Key(action.Direction, action.ParameterId)}'.");

    /// <summary>
    /// Used for blocks that happen before a real preflight can be evaluated. The blocker text
    /// becomes the only entry in Blockers.
    /// </summary>
    private static FullStationHostPreflightResult EmptyPreflight(string blocker) =>
        new(
            FullStationHostPreflightResult.CurrentContractVersion,
            false,
            false,
            [blocker]);

    /// <summary>
    /// Every result reports ProductionStructuralApplyEnabled as false. Messages are copied into a
    /// fresh array.
    /// </summary>
    private static FullStationHostTestExecutionResult Result(
        FullStationHostTestExecutionState state,
        bool mutationAttempted,
        bool rollbackVerified,
        FullStationHostPreflightResult preflight,
        IReadOnlyList<string> messages) =>
        new(
            FullStationHostTestExecutionResult.CurrentContractVersion,
            state,
            ProductionStructuralApplyEnabled: false,
            mutationAttempted,
            rollbackVerified,
            preflight,
            messages.ToArray());

    /// <summary>
    /// For example, Input with id "radius" gives "Input.radius". All dictionaries built from these
    /// keys compare case-insensitively.
    /// </summary>
    private static string Key(StationParameterDirection direction, string parameterId) =>
        $"{direction}.{parameterId}";
}
