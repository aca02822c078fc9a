/*
 * Holds the outcome of applying a parameter set (file path, document, per-entry states, update
 * totals and selected entries), derives per-state tallies from those entries, and supplies an
 * exception type for parameter-set failures.
 */
namespace DaltaLor.Core;

public sealed record ProjectParameterSetApplyResult(
    string FilePath,
    ProjectParameterSetDocument Document,
    IReadOnlyList<ProjectParameterSetApplyEntry> Entries,
    int UpdatedStationCount,
    int UpdatedParameterCount,
    IReadOnlyList<ProjectParameterSetEntry> SelectedEntries)
{
    /// <summary>
    /// Each tally rescans Entries on every read rather than caching, so it costs one pass over the
    /// list.
    /// </summary>
    public int ConflictCount => Entries.Count(entry => entry.State == ProjectParameterSetApplyState.Conflict);
    public int MissingCount => Entries.Count(entry => entry.State == ProjectParameterSetApplyState.Missing);
    public int UnsupportedCount => Entries.Count(entry => entry.State == ProjectParameterSetApplyState.Unsupported);
    public int ChangeCount => Entries.Count(entry => entry.State == ProjectParameterSetApplyState.Change);
}

public sealed class ProjectParameterSetException : Exception
{
    public ProjectParameterSetException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException when wrapping a lower-level error.
    /// </summary>
    public ProjectParameterSetException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
