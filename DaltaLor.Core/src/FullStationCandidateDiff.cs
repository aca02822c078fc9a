/*
 * Defines the result of comparing a full Station candidate against the active Station and renders
 * it as text. The result is a list of per-path changes plus flags for comparability, wire risk and
 * destructive confirmation. Summary and FormatPreview read only these stored values, and
 * FormatPreview embeds Summary as its second line.
 */
using System.Text;

namespace DaltaLor.Core;

/// <summary>
/// Direction and ParameterId default to None and empty, so changes not tied to a parameter can omit
/// them.
/// </summary>
public sealed record StationCandidateChange(
    StationCandidateChangeKind Kind,
    StationCandidateImpact Impact,
    string Path,
    string Before,
    string After,
    string Message,
    StationParameterDirection Direction = StationParameterDirection.None,
    string ParameterId = "");

public sealed record FullStationCandidateDiffResult(
    string ContractVersion,
    bool IsComparable,
    bool HasChanges,
    bool HasWireRisk,
    bool RequiresSeparateDestructiveConfirmation,
    IReadOnlyList<StationCandidateChange> Changes)
{
    public const string CurrentContractVersion = "daltalor-full-station-diff/v1";

    public string Summary
    {
        get
        {
            if (!IsComparable)
                return "Candidate is not comparable to the active Station.";
            if (!HasChanges)
                return "No Station changes detected.";

            // Changes are counted per impact and sorted by the impact's ordering; two changes of
            // one impact and one of another give "contains 3 change(s): A=2, B=1".
            var counts = Changes
                .GroupBy(change => change.Impact)
                .OrderBy(group => group.Key)
                .Select(group => $"{group.Key}={group.Count()}");
            return $"Station candidate contains {Changes.Count} change(s): {string.Join(", ", counts)}.";
        }
    }

    public string FormatPreview()
    {
        var builder = new StringBuilder();
        builder.AppendLine(ContractVersion);
        builder.AppendLine(Summary);
        builder.Append("Comparable: ").AppendLine(IsComparable ? "yes" : "no");
        builder.Append("Wire risk: ").AppendLine(HasWireRisk ? "yes" : "no");
        builder.Append("Separate destructive confirmation required: ")
            .AppendLine(RequiresSeparateDestructiveConfirmation ? "yes" : "no");
        // Change lines are written even when the candidate is not comparable.
        foreach (var change in Changes)
        {
            builder.Append("- [").Append(change.Impact).Append("] ")
                .Append(change.Path).Append(": ").AppendLine(change.Message);
        }
        // TrimEnd drops the line break left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }
}
