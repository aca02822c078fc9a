/*
 * Enumerates states for station reloads, vision summaries, file changes, generated guidance and
 * parameter set refresh and apply.
 */
namespace DaltaLor.Core;

public enum StationReloadReceiptStatus
{
    Activated,
    Rejected,
    RuntimeError,
    StructuralReviewRequired,
    WatcherWarning,
    PendingExecution,
    RolledBack,
    OutcomeUnknown
}

public enum ProjectVisionSummaryState
{
    MissingStationVision,
    NeedsAgentSummary,
    Current,
    Stale,
    Invalid
}

public enum StationFileChangeState
{
    Changed,
    Pending,
    Unstable,
    Unavailable
}

public enum GeneratedGuidanceResolutionState
{
    Created,
    Current,
    MigratedKnownGeneratedVersion,
    PreservedEditedFileWithCompanion
}

/// <summary>
/// Names such as Missing also appear in the apply set below, but the numbers differ: Missing is 5
/// here and 3 there.
/// </summary>
public enum ProjectParameterSetRefreshState
{
    Unchanged,
    Refreshed,
    PreservedEdit,
    Reconciled,
    Added,
    Missing,
    Unsupported,
    Conflict,
    BaseValueAdded,
    StatusUpdated
}

public enum ProjectParameterSetApplyState
{
    Unchanged,
    Change,
    Disabled,
    Missing,
    Unsupported,
    Conflict
}
