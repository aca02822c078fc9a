/*
 * Turns a read-only candidate comparison into an acceptance decision without applying anything.
 * Evaluate checks the diff in a fixed order: an incomparable diff is blocked, then any
 * security-sensitive change is blocked, then an empty diff needs no confirmation, then a
 * destructive diff needs its own confirmation, and anything else needs a standard one. Every
 * outcome goes through Decision, which stamps the contract version and derives
 * StructuralApplyEnabled from the disposition. FormatPreview renders the resulting record as plain
 * text, one field per line.
 */
namespace DaltaLor.Core;

public enum FullStationCandidateDisposition
{
    Blocked,
    NoChanges,
    StandardExplicitConfirmation,
    SeparateDestructiveConfirmation
}

public enum FullStationConfirmationKind
{
    None,
    Standard,
    Destructive
}

public sealed record FullStationCandidateAcceptanceDecision(
    string ContractVersion,
    FullStationCandidateDisposition Disposition,
    FullStationConfirmationKind RequiredConfirmation,
    bool IsEligibleForHostPlanning,
    bool StructuralApplyEnabled,
    IReadOnlyList<string> Reasons)
{
    /// <summary>
    /// Decision writes this into every result, and it is the first line of FormatPreview.
    /// </summary>
    public const string CurrentContractVersion = "daltalor-full-station-acceptance-policy/v1";

    /// <summary>
    /// Emits the contract version, then one labelled line per field, then each reason prefixed with
    /// "- "; TrimEnd removes the newline left by the last AppendLine, so an empty Reasons list ends
    /// on the apply line.
    /// </summary>
    public string FormatPreview()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine(ContractVersion);
        builder.Append("Disposition: ").AppendLine(Disposition.ToString());
        builder.Append("Required confirmation: ").AppendLine(RequiredConfirmation.ToString());
        builder.Append("Eligible for host planning: ").AppendLine(IsEligibleForHostPlanning ? "yes" : "no");
        builder.Append("Structural apply enabled: ").AppendLine(StructuralApplyEnabled ? "yes" : "no");
        foreach (var reason in Reasons)
        {
            builder.Append("- ").AppendLine(reason);
        }

        return builder.ToString().TrimEnd();
    }
}

/// <summary>
/// Classifies a read-only comparison without applying it. Eligibility does not
/// replace host fingerprint and wire preflights.
/// </summary>
public static class FullStationCandidateAcceptancePolicy
{
    public static FullStationCandidateAcceptanceDecision Evaluate(FullStationCandidateDiffResult diff)
    {
        ArgumentNullException.ThrowIfNull(diff);

        // Staleness is checked first, so an incomparable diff is never inspected for changes.
        if (!diff.IsComparable)
        {
            return Decision(
                FullStationCandidateDisposition.Blocked,
                FullStationConfirmationKind.None,
                isEligibleForHostPlanning: false,
                "The candidate is stale or belongs to another Station. A new candidate is required.");
        }

        // This check comes before the empty and destructive checks, so a diff that is both
        // destructive and security-sensitive is Blocked, not sent to destructive confirmation.
        var securityChanges = diff.Changes
            .Where(change => change.Impact == StationCandidateImpact.SecuritySensitive)
            .ToArray();
        if (securityChanges.Length > 0)
        {
            return Decision(
                FullStationCandidateDisposition.Blocked,
                FullStationConfirmationKind.None,
                isEligibleForHostPlanning: false,
                "Security-sensitive Station fields changed (" +
                string.Join(", ", securityChanges.Select(change => change.Path)) +
                "). They require a separate future security gate.");
        }

        if (!diff.HasChanges)
        {
            // An identical candidate is still eligible for host planning; only the disposition
            // says nothing needs to change.
            return Decision(
                FullStationCandidateDisposition.NoChanges,
                FullStationConfirmationKind.None,
                isEligibleForHostPlanning: true,
                "The candidate is identical to the active Station; no mutation is necessary.");
        }

        if (diff.RequiresSeparateDestructiveConfirmation)
        {
            return Decision(
                FullStationCandidateDisposition.SeparateDestructiveConfirmation,
                FullStationConfirmationKind.Destructive,
                isEligibleForHostPlanning: true,
                "The candidate removes or changes existing structure. A normal Accept must never authorize it.",
                "A destructive confirmation must identify the exact candidate fingerprint and follow a fresh host/wire preflight.");
        }

        return Decision(
            FullStationCandidateDisposition.StandardExplicitConfirmation,
            FullStationConfirmationKind.Standard,
            isEligibleForHostPlanning: true,
            "The candidate is comparable and contains no security-sensitive, destructive or wire-breaking change.",
            "The host executor still requires a fresh fingerprint check, validation, exact confirmation and complete rollback snapshot.");
    }

    private static FullStationCandidateAcceptanceDecision Decision(
        FullStationCandidateDisposition disposition,
        FullStationConfirmationKind confirmation,
        bool isEligibleForHostPlanning,
        params string[] reasons)
    {
        return new FullStationCandidateAcceptanceDecision(
            FullStationCandidateAcceptanceDecision.CurrentContractVersion,
            disposition,
            confirmation,
            isEligibleForHostPlanning,
            StructuralApplyEnabled: isEligibleForHostPlanning &&
                disposition is FullStationCandidateDisposition.NoChanges or
                    FullStationCandidateDisposition.StandardExplicitConfirmation,
            reasons);
    }
}
