/*
 * Immutable records holding a workflow's saved state: its attempts, each tied to a plan and hash,
 * and any repair grants.
 */
namespace DaltaLor.Core;

/// <summary>
/// Trailing members default to null, so an attempt needs only index, plan, hash and state.
/// </summary>
public sealed record WorkflowAttempt(
    int Index,
    string PlanId,
    string PlanSha256,
    string State,
    IReadOnlyList<string>? CreatedObjectIds = null,
    string? ResultGraphSha256 = null,
    string? ResultLayoutIndependentSha256 = null,
    string? ResultInteractionIndependentSha256 = null);

public sealed record WorkflowRepairGrant(
    string AfterPlanId,
    int AfterAttemptCount,
    string GraphSha256,
    string GrantedAtUtc);

/// <summary>
/// Both lists after Attempts may be null rather than empty.
/// </summary>
public sealed record ProgressiveWorkflowState(
    string Schema,
    string WorkflowId,
    string HumanTaskSha256,
    string DocumentPathSha256,
    int StepCount,
    IReadOnlyList<WorkflowAttempt> Attempts,
    IReadOnlyList<string>? InitialSourceObjectIds = null,
    IReadOnlyList<WorkflowRepairGrant>? HumanRepairGrants = null);
