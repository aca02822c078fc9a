/*
 * Outcome enums for reloading Stations. They cover the disposition of a direct reload, the review
 * and confirmation states of a structural change, and the result of running that change on the
 * host or in a test adapter.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaltaLor.Core;

public enum DirectStationReloadDisposition
{
    NoChange,
    CodeOnlyCandidate,
    StructuralReviewRequired,
    Rejected,
    // Names the plug-in's automatic reload uses for the same outcomes.
    IdenticalFingerprint = NoChange,
    /// <summary>
    /// Alias members share their values with the earlier members, so StructuralPreflight ==
    /// StructuralReviewRequired, and one switch cannot list both names as cases.
    /// </summary>
    StructuralPreflight = StructuralReviewRequired,
    InvalidParse = Rejected
}

public enum FullStationStructuralReviewState
{
    NoChanges,
    AwaitingStandardConfirmation,
    AwaitingDestructiveConfirmation,
    Blocked,
    ConfirmedForFreshHostPreflight,
    Cancelled,
    Expired
}


public enum FullStationHostExecutionState
{
    Blocked,
    NoChanges,
    Committed,
    RolledBack,
    RollbackFailed
}

public enum FullStationHostTestExecutionState
{
    Blocked,
    NoChanges,
    CommittedInTestAdapter,
    RolledBack,
    RollbackFailed
}
