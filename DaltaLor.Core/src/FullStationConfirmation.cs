/*
 * Runs a bounded review lifecycle for replacing a whole station document. Start hashes the active
 * and candidate markdown, runs the differ, acceptance policy and host planner, and sets an
 * awaiting, no-changes or blocked state with an expiry. Confirm repeats the hashing and planning
 * on current inputs and attaches a grant with a receipt only when everything still matches and the
 * confirmation kind is exact. EvaluateFreshPreflight requires that grant, repeats the expiry and
 * fingerprint checks, and passes the fresh plan, a caller-supplied snapshot and the receipt to the
 * host transaction preflight. Reviews are immutable records, so each step returns a copy, and the
 * copies built by Start, Confirm and Cancel keep StructuralApplyEnabled false.
 */
using System.Security.Cryptography;

namespace DaltaLor.Core;

/// <summary>
/// Durable-free, in-memory review object for one Preview → Confirm → Host Preflight lifecycle.
/// A value should expire within minutes; dismiss, source change, any candidate revision, or cancellation
/// invalidates it. It is not, by itself, authorization to mutate the host.
/// </summary>
public sealed record FullStationStructuralReview(
    string ContractVersion,
    Guid ReviewId,
    FullStationStructuralReviewState State,
    string SourceFingerprint,
    string CandidateFingerprint,
    FullStationConfirmationKind RequiredConfirmation,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    bool StructuralApplyEnabled,
    IReadOnlyList<string> Reasons,
    FullStationStructuralConfirmationGrant? ConfirmationGrant)
{
    /// <summary>
    /// Start writes this value into every review it creates.
    /// </summary>
    public const string CurrentContractVersion = "daltalor-full-station-structural-review/v1";

    /// <summary>
    /// Only these two states can accept a confirmation, so Confirm turns away an already confirmed,
    /// expired or blocked review unchanged, and one review cannot yield a second grant.
    /// </summary>
    public bool IsAwaitingConfirmation => State is FullStationStructuralReviewState.AwaitingStandardConfirmation or FullStationStructuralReviewState.AwaitingDestructiveConfirmation;

    /// <summary>
    /// Both the state and a grant are required, so a review built directly with the confirmed state
    /// and a null grant still fails the preflight gate.
    /// </summary>
    public bool IsReadyForFreshHostPreflight =>
        State == FullStationStructuralReviewState.ConfirmedForFreshHostPreflight && ConfirmationGrant is not null;
}

public sealed record FullStationStructuralReviewTransition(
    bool Accepted,
    FullStationStructuralReview Review,
    IReadOnlyList<string> Messages);

public static class FullStationStructuralReviewWorkflow
{
    /// <summary>
    /// Start uses this value when no lifetime is passed; for example, a review created at 10:00
    /// expires at 10:15.
    /// </summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Upper bound checked in Start: 30 minutes is accepted, while 31 minutes or any zero or
    /// negative span throws.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(30);

    /// <summary>Builds a bounded preview review. A valid preview is neither confirmation nor authorization.</summary>
    public static FullStationStructuralReview Start(
        ParsedStation active,
        FullStationCandidate candidate,
        DateTimeOffset nowUtc,
        TimeSpan? lifetime = null,
        Func<Guid>? reviewIdFactory = null)
    {
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(candidate);

        var effectiveLifetime = lifetime ?? DefaultLifetime;
        if (effectiveLifetime <= TimeSpan.Zero || effectiveLifetime > MaximumLifetime) {
            throw new ArgumentOutOfRangeException(
                nameof(lifetime),
                $"Structural review lifetime must be greater than zero and no more than {MaximumLifetime.TotalMinutes:0} minutes.");
        }

        // An injected factory replaces Guid.NewGuid. An empty ID is refused because
        // EvaluateFreshPreflight matches the grant to the review by this ID.
        var reviewId = (reviewIdFactory ?? Guid.NewGuid)();
        if (reviewId == Guid.Empty) {
            throw new ArgumentException("Structural review ID cannot be empty.", nameof(reviewIdFactory));
        }

        // These hashes are stored on the review, and Confirm and EvaluateFreshPreflight compare
        // them case-insensitively against hashes of the current inputs.
        var source = FullStationCandidate.ComputeSourceSha256(active.Markdown);
        var proposed = FullStationCandidate.ComputeSourceSha256(candidate.StationMarkdown);
        var policy = FullStationCandidateAcceptancePolicy.Evaluate(FullStationCandidateDiffer.Compare(active, candidate));
        var hostPlan = FullStationCandidateHostPlanner.Create(active, candidate);
        // Policy reasons come first, then planner blockers, with exact duplicates removed by
        // ordinal comparison.
        var reasons = policy.Reasons.Concat(hostPlan.Blockers).Distinct(StringComparer.Ordinal).ToArray();

        // An acceptable disposition becomes awaiting only if the host plan is mechanically
        // complete and has no unresolved wire risk. Otherwise, and for any other disposition, the
        // review is Blocked; for example, a standard disposition with wire risk is Blocked.
        var state = policy.Disposition switch {
            FullStationCandidateDisposition.NoChanges => FullStationStructuralReviewState.NoChanges,
            FullStationCandidateDisposition.StandardExplicitConfirmation
                when hostPlan.IsMechanicallyComplete && !hostPlan.HasUnresolvedWireRisk => FullStationStructuralReviewState.AwaitingStandardConfirmation,
            FullStationCandidateDisposition.SeparateDestructiveConfirmation
                when hostPlan.IsMechanicallyComplete && !hostPlan.HasUnresolvedWireRisk => FullStationStructuralReviewState.AwaitingDestructiveConfirmation,
            _ => FullStationStructuralReviewState.Blocked
        };

        // The expiry is created plus the lifetime. Confirm and preflight compare it with the
        // current time, converted to UTC.
        var created = nowUtc.ToUniversalTime();
        // RequiredConfirmation is copied from the policy even when the state is Blocked or
        // NoChanges, and no grant exists yet.
        return new(
            FullStationStructuralReview.CurrentContractVersion,
            reviewId,
            state,
            source,
            proposed,
            policy.RequiredConfirmation,
            created,
            created.Add(effectiveLifetime),
            StructuralApplyEnabled: false,
            reasons,
            null);
    }

    /// <summary>
    /// Consumes exact confirmation only after the source, candidate, policy, host plan, and expiry all
    /// revalidate. A fresh host preflight is still required afterwards.
    /// </summary>
    public static FullStationStructuralReviewTransition Confirm(
        FullStationStructuralReview review,
        ParsedStation currentActive,
        FullStationCandidate currentCandidate,
        FullStationConfirmationKind confirmationKind,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(review);
        ArgumentNullException.ThrowIfNull(currentActive);
        ArgumentNullException.ThrowIfNull(currentCandidate);

        if (!review.IsAwaitingConfirmation) {
            return Reject(review, $"Review state '{review.State}' cannot consume a confirmation.");
        }

        // The comparison is strict, so a confirmation at exactly ExpiresAtUtc is still accepted.
        // The rejected copy is Expired, so later attempts fail the awaiting check.
        if (nowUtc.ToUniversalTime() > review.ExpiresAtUtc) {
            return Reject(
                review with {
                    State = FullStationStructuralReviewState.Expired,
                    Reasons = Append(review.Reasons, "The bounded structural review expired before confirmation.")
                },
                "The bounded structural review expired. A new preview is required.");
        }

        var source = FullStationCandidate.ComputeSourceSha256(currentActive.Markdown);
        var candidate = FullStationCandidate.ComputeSourceSha256(currentCandidate.StationMarkdown);
        // If either text changed since preview, the returned copy is Blocked, which is terminal
        // for confirmation; the caller must Start again.
        if (!review.SourceFingerprint.Equals(source, StringComparison.OrdinalIgnoreCase) ||
            !review.CandidateFingerprint.Equals(candidate, StringComparison.OrdinalIgnoreCase)) {
            return Reject(
                review with {
                    State = FullStationStructuralReviewState.Blocked,
                    Reasons = Append(review.Reasons, "The source or candidate changed after preview. A new review is required.")
                },
                "The source or candidate changed after preview. Confirmation was not accepted.");
        }

        var diff = FullStationCandidateDiffer.Compare(currentActive, currentCandidate);
        var policy = FullStationCandidateAcceptancePolicy.Evaluate(diff);
        var hostPlan = FullStationCandidateHostPlanner.Create(currentActive, currentCandidate);
        // Policy and plan are rebuilt from the current inputs rather than trusted from Start. A
        // change in the required confirmation kind also blocks the review.
        if (!policy.IsEligibleForHostPlanning || !hostPlan.IsMechanicallyComplete || hostPlan.HasUnresolvedWireRisk ||
            policy.RequiredConfirmation != review.RequiredConfirmation) {
            return Reject(
                review with {
                    State = FullStationStructuralReviewState.Blocked,
                    Reasons = Append(review.Reasons, "Fresh policy or host planning no longer matches the reviewed candidate.")
                },
                "Fresh policy or host planning blocked confirmation.");
        }

        // This check runs only after the freshness checks. A wrong kind returns the review
        // unchanged and still awaiting, so the caller can retry with the right kind before expiry.
        if (confirmationKind != review.RequiredConfirmation) {
            return Reject(
                review,
                $"Exact {review.RequiredConfirmation} confirmation is required; {confirmationKind} was not accepted.");
        }

        // The receipt binds the freshly computed source and candidate hashes to the confirmation
        // kind that was given.
        var receipt = FullStationConfirmationReceipt.Create(source, candidate, confirmationKind);
        // The grant reuses the review's expiry, so confirming does not extend the window.
        var grant = new FullStationStructuralConfirmationGrant(
            FullStationStructuralConfirmationGrant.CurrentContractVersion,
            review.ReviewId,
            receipt,
            nowUtc.ToUniversalTime(),
            review.ExpiresAtUtc);

        var confirmed = review with {
            State = FullStationStructuralReviewState.ConfirmedForFreshHostPreflight,
            ConfirmationGrant = grant,
            StructuralApplyEnabled = false,
            Reasons = Append(review.Reasons, "Exact bounded confirmation recorded. A fresh host snapshot and preflight are still required.")
        };

        return new FullStationStructuralReviewTransition(
            true,
            confirmed,
            ["Confirmation recorded; structural apply is eligible only after a fresh successful host preflight."]);
    }

    public static FullStationStructuralReview Cancel(FullStationStructuralReview review, string? reason)
    {
        ArgumentNullException.ThrowIfNull(review);

        // Terminal states are returned as they are, so cancelling twice adds no second reason.
        // Awaiting and confirmed reviews are cancelled, and any grant is dropped.
        if (review.State is FullStationStructuralReviewState.NoChanges or
            FullStationStructuralReviewState.Blocked or
            FullStationStructuralReviewState.Cancelled or
            FullStationStructuralReviewState.Expired) {
            return review;
        }

        // A null or blank reason gets the default text; any other reason is stored trimmed.
        var detail = string.IsNullOrWhiteSpace(reason) ? "The human cancelled the structural review." : reason.Trim();
        return review with {
            State = FullStationStructuralReviewState.Cancelled,
            ConfirmationGrant = null,
            StructuralApplyEnabled = false,
            Reasons = Append(review.Reasons, detail)
        };
    }

    /// <summary>
    /// Second gate. The caller must supply a snapshot observed now.
    /// </summary>
    public static FullStationHostPreflightResult EvaluateFreshPreflight(
        FullStationStructuralReview review,
        ParsedStation currentActive,
        FullStationCandidate currentCandidate,
        FullStationHostSnapshot freshSnapshot,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(review);
        ArgumentNullException.ThrowIfNull(currentActive);
        ArgumentNullException.ThrowIfNull(currentCandidate);
        ArgumentNullException.ThrowIfNull(freshSnapshot);

        // The grant's ReviewId must equal the review's own ID, so a grant copied onto a different
        // review is refused.
        if (!review.IsReadyForFreshHostPreflight || review.ConfirmationGrant is null ||
            review.ConfirmationGrant.ReviewId != review.ReviewId) {
            return BlockedPreflight("A matching confirmed structural review is required before host preflight.");
        }

        // Both expiries are checked even though Confirm sets them equal, so a grant carrying a
        // different expiry cannot stretch the window.
        if (nowUtc.ToUniversalTime() > review.ExpiresAtUtc || nowUtc.ToUniversalTime() > review.ConfirmationGrant.ExpiresAtUtc) {
            return BlockedPreflight("The structural review confirmation expired. A new preview and confirmation are required.");
        }

        var source = FullStationCandidate.ComputeSourceSha256(currentActive.Markdown);
        var candidate = FullStationCandidate.ComputeSourceSha256(currentCandidate.StationMarkdown);
        // Preflight repeats the Confirm-time fingerprint checks, because the inputs may have
        // changed after confirmation.
        if (!review.SourceFingerprint.Equals(source, StringComparison.OrdinalIgnoreCase) ||
            !review.CandidateFingerprint.Equals(candidate, StringComparison.OrdinalIgnoreCase)) {
            return BlockedPreflight("The source or candidate changed after confirmation. A new review is required.");
        }

        var diff = FullStationCandidateDiffer.Compare(currentActive, currentCandidate);
        var policy = FullStationCandidateAcceptancePolicy.Evaluate(diff);
        var hostPlan = FullStationCandidateHostPlanner.Create(currentActive, currentCandidate);
        // The final decision is delegated to the preflight, which receives the receipt together
        // with the current hashes and the rebuilt plan.
        return FullStationHostTransactionPreflight.Evaluate(
            policy,
            hostPlan,
            freshSnapshot,
            review.ConfirmationGrant.Receipt,
            source,
            candidate);
    }

    /// <summary>
    /// The review is passed through as given, with Accepted false and a single message.
    /// </summary>
    private static FullStationStructuralReviewTransition Reject(FullStationStructuralReview review, string message)
        => new(false, review, [message]);

    /// <summary>
    /// Earlier entries keep their order, and a message already present is not added again, so
    /// repeated rejections with the same reason stay single.
    /// </summary>
    private static IReadOnlyList<string> Append(IReadOnlyList<string> existing, string message)
        => existing.Concat([message]).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// This builds a failing result with both boolean flags false and one blocker.
    /// </summary>
    private static FullStationHostPreflightResult BlockedPreflight(string blocker)
        => new(FullStationHostPreflightResult.CurrentContractVersion, false, false, [blocker]);
}
