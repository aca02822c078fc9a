/*
 * Bundles the synced name, both nicknames and folder suffix into one value.
 */
namespace DaltaLor.Core;

public sealed record StationReadableNameRequest(
    string? LastSyncedName,
    string GrasshopperNickname,
    string? StationNickname,
    string FolderSuffix);
