/*
 * Re-checks, just before any executor is given host access, that an accepted candidate still
 * agrees with its host plan, a captured host snapshot and an optional confirmation receipt.
 * Evaluate gathers readable blockers into one list and hands that list to VerifyConfirmation and
 * then VerifySnapshotCoverage. Result reports readiness only when the list is still empty.
 * Receipts come from Create, which stores lowercased SHA-256 fingerprints, and all fingerprint
 * comparisons here ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DaltaLor.Core;

public sealed record FullStationConfirmationReceipt(
    string ContractVersion,
    string SourceFingerprint,
    string CandidateFingerprint,
    FullStationConfirmationKind ConfirmationKind)
{
    public const string CurrentContractVersion =
        "daltalor-full-station-confirmation-receipt/v1";

    /// <summary>
    /// Accepts only well-formed SHA-256 fingerprints and a Standard or Destructive kind, so every
    /// receipt built here names one concrete confirmation for one source/candidate pair.
    /// </summary>
    public static FullStationConfirmationReceipt Create(
        string sourceFingerprint,
        string candidateFingerprint,
        FullStationConfirmationKind confirmationKind)
    {
        if (!StationFileFingerprint.IsValidSha256(sourceFingerprint) ||
            !StationFileFingerprint.IsValidSha256(candidateFingerprint))
        {
            throw new ArgumentException(
                "Confirmation receipt source and candidate fingerprints must be SHA-256 values.");
        }

        if (confirmationKind == FullStationConfirmationKind.None)
        {
            throw new ArgumentException(
                "A confirmation receipt must represent Standard or Destructive confirmation.",
                nameof(confirmationKind));
        }

        return new FullStationConfirmationReceipt(
            CurrentContractVersion,
            sourceFingerprint.ToLowerInvariant(),
            candidateFingerprint.ToLowerInvariant(),
            confirmationKind);
    }
}

public sealed record FullStationHostPreflightResult(
    string ContractVersion,
    bool IsReadyForFutureExecutor,
    bool StructuralApplyEnabled,
    IReadOnlyList<string> Blockers)
{
    public const string CurrentContractVersion =
        "daltalor-full-station-host-preflight/v1";

    /// <summary>
    /// Each blocker gets its own "- BLOCKED: " line, and TrimEnd removes the trailing newline from
    /// the last line.
    /// </summary>
    public string FormatPreview()
    {
        var builder = new StringBuilder();
        builder.AppendLine(ContractVersion);
        builder.Append("Ready for future executor: ")
            .AppendLine(IsReadyForFutureExecutor ? "yes" : "no");
        builder.Append("Structural apply enabled: ")
            .AppendLine(StructuralApplyEnabled ? "yes" : "no");
        foreach (string blocker in Blockers)
        {
            builder.Append("- BLOCKED: ").AppendLine(blocker);
        }

        return builder.ToString().TrimEnd();
    }
}

/// <summary>
/// Revalidates a full-Station plan immediately before a future transaction executor
/// receives permission to touch a host. It never mutates the host.
/// </summary>
public static class FullStationHostTransactionPreflight
{
    /// <summary>
    /// Null acceptance, plan or snapshot throws. Every other problem becomes a blocker string, so
    /// callers get the full list of reasons rather than the first failure.
    /// </summary>
    public static FullStationHostPreflightResult Evaluate(
        FullStationCandidateAcceptanceDecision acceptance,
        FullStationHostPlan plan,
        FullStationHostSnapshot snapshot,
        FullStationConfirmationReceipt? confirmation,
        string currentSourceFingerprint,
        string candidateFingerprint)
    {
        ArgumentNullException.ThrowIfNull(acceptance);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(snapshot);

        var blockers = new List<string>();
        // Malformed fingerprints end the evaluation with this single blocker, so later checks
        // never compare against invalid values.
        if (!StationFileFingerprint.IsValidSha256(currentSourceFingerprint) ||
            !StationFileFingerprint.IsValidSha256(candidateFingerprint))
        {
            blockers.Add("Current source or candidate fingerprint is invalid.");
            return Result(blockers);
        }

        // A candidate that is ineligible or has a Blocked disposition is recorded, but checking
        // continues so plan and snapshot problems are reported too.
        if (!acceptance.IsEligibleForHostPlanning ||
            acceptance.Disposition == FullStationCandidateDisposition.Blocked)
        {
            blockers.Add("The acceptance policy blocks this candidate before host preflight.");
        }

        if (!plan.IsComparable)
        {
            blockers.Add("The host plan is not comparable to the active Station.");
        }

        if (!plan.IsMechanicallyComplete || plan.HasUnresolvedWireRisk)
        {
            blockers.Add("The host plan is incomplete or contains unresolved wire risk.");
        }

        // If the snapshot was taken from a different source than the one now active, its indexes
        // and captured values cannot be relied on.
        if (!snapshot.SourceFingerprint.Equals(
            currentSourceFingerprint,
            StringComparison.OrdinalIgnoreCase))
        {
            blockers.Add("The active Station changed after the host snapshot was captured.");
        }

        // The receipt is matched against the snapshot's source fingerprint rather than the current
        // one, so a stale snapshot can add a receipt mismatch on top of the staleness blocker.
        VerifyConfirmation(
            acceptance,
            confirmation,
            snapshot.SourceFingerprint,
            candidateFingerprint,
            blockers);
        VerifySnapshotCoverage(plan, snapshot, blockers);
        return Result(blockers);
    }

    private static void VerifyConfirmation(
        FullStationCandidateAcceptanceDecision acceptance,
        FullStationConfirmationReceipt? confirmation,
        string sourceFingerprint,
        string candidateFingerprint,
        ICollection<string> blockers)
    {
        // When no confirmation is required, a receipt must be absent. Supplying one is itself a
        // blocker.
        if (acceptance.RequiredConfirmation == FullStationConfirmationKind.None)
        {
            if (confirmation is not null)
            {
                blockers.Add(
                    "No-change or blocked candidates must not consume a confirmation receipt.");
            }

            return;
        }

        // Without a receipt there are no fields to compare, so this returns after the single
        // blocker.
        if (confirmation is null)
        {
            blockers.Add(
                $"Missing {acceptance.RequiredConfirmation} confirmation receipt.");
            return;
        }

        // A kind mismatch does not stop the fingerprint checks, so one wrong receipt can add up to
        // three blockers.
        if (confirmation.ConfirmationKind != acceptance.RequiredConfirmation)
        {
            blockers.Add(
                $"Confirmation kind mismatch: expected {acceptance.RequiredConfirmation}, " +
                $"received {confirmation.ConfirmationKind}.");
        }

        if (!confirmation.SourceFingerprint.Equals(
            sourceFingerprint,
            StringComparison.OrdinalIgnoreCase))
        {
            blockers.Add("Confirmation receipt belongs to another source fingerprint.");
        }

        if (!confirmation.CandidateFingerprint.Equals(
            candidateFingerprint,
            StringComparison.OrdinalIgnoreCase))
        {
            blockers.Add("Confirmation receipt belongs to another candidate fingerprint.");
        }
    }

    private static void VerifySnapshotCoverage(
        FullStationHostPlan plan,
        FullStationHostSnapshot snapshot,
        ICollection<string> blockers)
    {
        // Keys join direction and parameter id and compare case-insensitively. Two snapshot
        // parameters whose keys differ only in case make ToDictionary throw.
        Dictionary<string, StationHostParameterSnapshot> snapshotsByKey = snapshot.Parameters
            .ToDictionary(
                parameter => Key(parameter.Direction, parameter.ParameterId),
                StringComparer.OrdinalIgnoreCase);
        // Add actions are left out because a parameter being added is expected to be absent from
        // the host.
        HashSet<string> actionKeys = plan.Actions
            .Where(action => action.Kind != StationHostParameterActionKind.Add)
            .Select(action => Key(action.Direction, action.ParameterId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Every existing host parameter must be covered by some non-Add action. An uncovered one
        // would be left untouched by the plan, so it blocks.
        foreach (string key in snapshotsByKey.Keys.Where(key => !actionKeys.Contains(key)))
        {
            blockers.Add($"Host snapshot contains parameter '{key}' without a matching plan action.");
        }

        foreach (StationHostParameterAction action in plan.Actions)
        {
            string actionKey = Key(action.Direction, action.ParameterId);
            // An Add whose key is already on the host would collide with an existing parameter.
            if (action.Kind == StationHostParameterActionKind.Add)
            {
                if (snapshotsByKey.ContainsKey(actionKey))
                {
                    blockers.Add($"Add action '{actionKey}' already exists in the host snapshot.");
                }

                continue;
            }

            // The remaining action kinds act on an existing parameter, so that parameter must have
            // been captured.
            if (!snapshotsByKey.TryGetValue(actionKey, out StationHostParameterSnapshot? current))
            {
                blockers.Add($"Host snapshot is missing parameter '{actionKey}'.");
                continue;
            }

            // The plan was built against a specific position, type and access. Any drift means the
            // planned change no longer fits the host.
            if (current.Index != action.BeforeIndex)
            {
                blockers.Add($"Host snapshot index for '{actionKey}' no longer matches the plan.");
            }

            if (!current.Type.Equals(action.BeforeType, StringComparison.OrdinalIgnoreCase) ||
                !current.Access.Equals(action.BeforeAccess, StringComparison.OrdinalIgnoreCase))
            {
                blockers.Add($"Host snapshot type/access for '{actionKey}' no longer matches the plan.");
            }

            // Incomplete wire or persistent-value capture is a blocker, since the host could not
            // be restored to what was captured.
            if (!current.WiresCaptured)
            {
                blockers.Add($"Host snapshot did not completely capture wires for '{actionKey}'.");
            }

            if (!current.PersistentValueCaptured)
            {
                blockers.Add($"Host snapshot did not completely capture persistent values for '{actionKey}'.");
            }

            // Only actions that keep the parameter instance need a non-blank host instance id to
            // reuse.
            if (action.PreservesParameterInstance &&
                string.IsNullOrWhiteSpace(current.HostInstanceId))
            {
                blockers.Add($"Host snapshot has no reusable instance identity for '{actionKey}'.");
            }
        }
    }

    /// <summary>
    /// Readiness and structural-apply permission always carry the same value, true exactly when no
    /// blocker was recorded.
    /// </summary>
    private static FullStationHostPreflightResult Result(IReadOnlyList<string> blockers) =>
        new(
            FullStationHostPreflightResult.CurrentContractVersion,
            blockers.Count == 0,
            StructuralApplyEnabled: blockers.Count == 0,
            blockers.ToArray());

    /// <summary>
    /// Produces the enum name, a dot and the id, so the same id in two directions yields two
    /// distinct keys.
    /// </summary>
    private static string Key(StationParameterDirection direction, string parameterId) =>
        $"{direction}.{parameterId}";
}
