/*
 * Pairs a baseline and a selected variant's details with per-entry comparison outcomes and tallies
 * those outcomes by state.
 */
namespace DaltaLor.Core;

public sealed record VariantPairComparisonResult(
    string BaselineVariantId,
    string BaselineVariantName,
    string BaselineVariantFilePath,
    string SelectedVariantId,
    string SelectedVariantName,
    string SelectedVariantFilePath,
    IReadOnlyList<VariantPairComparisonEntry> Entries
)
{
    /// <summary>
    /// Each count rescans Entries on every read; nothing is cached.
    /// </summary>
    public int SameCount => Entries.Count(entry => entry.State == VariantPairComparisonState.Same);

    public int ChangedCount => Entries.Count(entry => entry.State == VariantPairComparisonState.Changed);

    /// <summary>
    /// Entries missing from either side are counted together.
    /// </summary>
    public int MissingCount => Entries.Count(entry =>
        entry.State is VariantPairComparisonState.MissingInBaseline or VariantPairComparisonState.MissingInSelected
    );
}
