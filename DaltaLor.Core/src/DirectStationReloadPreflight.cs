/*
 * Classifies an edited station.md against the running parsed Station as Rejected, NoChange,
 * CodeOnlyCandidate or StructuralReviewRequired, without performing any reload. Evaluate parses
 * the candidate, diffs it with FullStationCandidateDiffer, and for code-only diffs validates the
 * new code against the running interface. Parse or comparison failures become a Rejected result
 * that carries neither a candidate nor a diff.
 */
namespace DaltaLor.Core;

public sealed record DirectStationReloadPreflightResult(
    DirectStationReloadDisposition Disposition,
    string Message,
    ParsedStation? Candidate,
    FullStationCandidateDiffResult? Diff)
{
    /// <summary>
    /// Every CodeOnlyCandidate that Evaluate returns has a candidate; the null check covers results
    /// constructed directly.
    /// </summary>
    public bool CanAutoActivate => Disposition == DirectStationReloadDisposition.CodeOnlyCandidate
        && Candidate != null;
}

/// <summary>
/// Compares a candidate against the currently running Station without touching
/// browser/WCP/runtime state.
/// </summary>
public static class DirectStationReloadPreflight
{
    /// <summary>
    /// The checks run in a fixed order: parse, compare, identity, no change, code only, and
    /// otherwise structural.
    /// </summary>
    public static DirectStationReloadPreflightResult Evaluate(
        ParsedStation active, string candidateMarkdown)
    {
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(candidateMarkdown);
        ParsedStation candidate;
        // Only StationFormatException and ArgumentException are turned into a rejection; any other
        // exception propagates.
        try { candidate = StationParser.Parse(candidateMarkdown); }
        catch (Exception exception) when (exception is StationFormatException or ArgumentException)
        {
            return Rejected("Candidate station.md did not parse: " + exception.Message);
        }

        FullStationCandidateDiffResult diff;
        try { diff = FullStationCandidateDiffer.Compare(active, candidate); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return Rejected("Candidate station.md could not be compared safely: " + exception.Message);
        }
        // The candidate and diff are kept here so the caller can show which identity change caused
        // the rejection.
        if (!diff.IsComparable)
            return new DirectStationReloadPreflightResult(
                DirectStationReloadDisposition.Rejected,
                "The candidate changed the stable Station identity and was rejected.",
                candidate,
                diff);
        if (!diff.HasChanges)
            return new DirectStationReloadPreflightResult(
                DirectStationReloadDisposition.NoChange,
                "The file content changed, but the parsed Station is equivalent to the running Station.",
                candidate,
                diff);
        // A single non-code change, for example a code change plus a connector change, sends the
        // candidate to structural review.
        bool codeOnly = diff.Changes.All(change => change.Kind == StationCandidateChangeKind.CodeChanged);
        if (codeOnly)
        {
            try
            {
                // The new code is validated against the active Station's interface because
                // code-only activation keeps the running frontmatter and connectors. Only
                // AiStationWorkflowException is converted into a rejection.
                AiStationWorkflow.ValidateGeneratedCodeAgainstInterface(active, candidate.Code);
            }
            catch (AiStationWorkflowException contractFailure)
            {
                return new DirectStationReloadPreflightResult(
                    DirectStationReloadDisposition.Rejected,
                    "Candidate code violates the running Station interface: " + contractFailure.Message,
                    candidate,
                    diff);
            }
            return new DirectStationReloadPreflightResult(
                DirectStationReloadDisposition.CodeOnlyCandidate,
                "Only Station code changed; the candidate may be compiled before activation.",
                candidate,
                diff);
        }
        return new DirectStationReloadPreflightResult(
            DirectStationReloadDisposition.StructuralReviewRequired,
            "The candidate changes Station frontmatter or connectors and requires an explicit manual Reload.",
            candidate,
            diff);
    }

    private static DirectStationReloadPreflightResult Rejected(string message)
    {
        return new DirectStationReloadPreflightResult(
            DirectStationReloadDisposition.Rejected,
            message,
            null,
            null);
    }
}
