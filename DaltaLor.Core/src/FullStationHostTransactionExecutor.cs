/*
 * Runs a full-station host transaction through the test executor and reports the outcome under the
 * production contract. Execute forwards every argument unchanged, maps the test executor's state
 * onto FullStationHostExecutionState, and copies the preflight, mutation and rollback flags and
 * the messages into a result stamped with this executor's contract version.
 */
namespace DaltaLor.Core;

public sealed record FullStationHostExecutionResult(
    string ContractVersion,
    FullStationHostExecutionState State,
    bool StructuralApplyEnabled,
    bool MutationAttempted,
    bool RollbackVerified,
    FullStationHostPreflightResult Preflight,
    IReadOnlyList<string> Messages)
{
    public const string CurrentContractVersion =
        "daltalor-full-station-host-executor/v1";
}

public static class FullStationHostTransactionExecutor
{
    public static FullStationHostExecutionResult Execute(
        ParsedStation active,
        FullStationCandidate candidate,
        FullStationConfirmationReceipt confirmation,
        string currentSourceFingerprint,
        IFullStationHostTransactionAdapter adapter,
        Action? beforeCommit = null,
        Action? rollbackExternalState = null,
        CancellationToken cancellationToken = default)
    {
        // Named arguments pass the optional callbacks and the token even though their order
        // differs from this method's signature.
        var result = FullStationHostTransactionTestExecutor.Execute(
            active, candidate, confirmation, currentSourceFingerprint, adapter,
            cancellationToken: cancellationToken,
            beforeCommit: beforeCommit,
            rollbackExternalState: rollbackExternalState);
        // A commit in the test adapter is reported as Committed. Any state not listed throws
        // rather than being passed through.
        var state = result.State switch
        {
            FullStationHostTestExecutionState.Blocked => FullStationHostExecutionState.Blocked,
            FullStationHostTestExecutionState.NoChanges => FullStationHostExecutionState.NoChanges,
            FullStationHostTestExecutionState.CommittedInTestAdapter =>
                FullStationHostExecutionState.Committed,
            FullStationHostTestExecutionState.RolledBack =>
                FullStationHostExecutionState.RolledBack,
            FullStationHostTestExecutionState.RollbackFailed =>
                FullStationHostExecutionState.RollbackFailed,
            _ => throw new ArgumentOutOfRangeException(),
        };
        // StructuralApplyEnabled is read from the preflight, not from the execution, so it shows
        // the preflight decision even when the run was blocked.
        return new(
            FullStationHostExecutionResult.CurrentContractVersion,
            state,
            result.Preflight.StructuralApplyEnabled,
            result.AdapterMutationAttempted,
            result.RollbackVerified,
            result.Preflight,
            result.Messages);
    }
}
