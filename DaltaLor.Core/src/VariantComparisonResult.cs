/*
 * Groups one variant's comparison entries and tallies them by state; each count rescans Entries on
 * every read.
 */
namespace DaltaLor.Core;

public sealed record VariantComparisonResult(
    string VariantId,
    string? VariantName,
    string VariantFilePath,
    IReadOnlyList<VariantComparisonEntry> Entries)
{
    public int CurrentCount => Entries.Count(entry => entry.State == VariantComparisonState.Current);

    public int ChangedCount => Entries.Count(entry => entry.State == VariantComparisonState.Changed);

    /// <summary>
    /// MissingStation and MissingParameter are summed into one count.
    /// </summary>
    public int MissingCount => Entries.Count(entry => entry.State is VariantComparisonState.MissingStation or VariantComparisonState.MissingParameter);
}
