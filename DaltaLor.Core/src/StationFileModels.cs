/*
 * The last three file states are aliases sharing values with Current, Changed and Untracked, so
 * they compare equal.
 */
namespace DaltaLor.Core;

public enum ProjectStationFileState
{
    Current,
    Changed,
    Missing,
    Untracked,
    Unreadable,
    NeedsAmendment,
    Ok = Current,
    ReloadPending = Changed,
    Unavailable = Untracked
}

public enum StationHostParameterActionKind
{
    PreserveExisting,
    Add,
    RemoveAfterSnapshot,
    ReorderPreservingInstance,
    ReplaceAfterSnapshot
}
