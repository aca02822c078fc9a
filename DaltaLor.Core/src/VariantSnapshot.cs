/*
 * Enumerates snapshot categories and grant acquisition results; defaults are PlayTest and Missing,
 * the first members.
 */
namespace DaltaLor.Core;

public enum SnapshotCategory
{
    PlayTest,
    WorkingBackup,
    Milestone,
    Final,
    Production,
    ProtectedArchive
}

public enum StationStructuralEditGrantAcquireState
{
    Missing,
    Acquired,
    Expired,
    Exhausted,
    Mismatch,
    Invalid
}
