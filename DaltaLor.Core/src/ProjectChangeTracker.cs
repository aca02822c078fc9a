/*
 * Reports the state of one station's station.md by checking, in order, that a path is set, that
 * the file exists, that a hash was recorded, and that a fresh hash matches it.
 */
namespace DaltaLor.Core;

public sealed record ProjectStationFileInspection(ProjectStationFileState State, string Message);

/// <summary>
/// Compares a station file on disk with the SHA-256 recorded when its active version was loaded.
/// </summary>
public static class ProjectChangeTracker
{
    public static ProjectStationFileInspection Inspect(ProjectStationManifestEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (string.IsNullOrWhiteSpace(entry.StationFilePath))
            return new(ProjectStationFileState.NeedsAmendment, "The station has no station.md path.");
        if (!File.Exists(entry.StationFilePath))
            return new(ProjectStationFileState.Missing, "station.md is missing: " + entry.StationFilePath);
        // The recorded hash is checked before the file is read, so an entry never loaded yields
        // Unavailable without touching the disk.
        if (!StationFileFingerprint.IsValidSha256(entry.StationContentSha256))
            return new(ProjectStationFileState.Unavailable, "No station.md version has been loaded yet.");
        string current;
        // Only I/O and access errors become Unreadable; any other exception from hashing
        // propagates to the caller.
        try { current = StationFileFingerprint.ComputeSha256(entry.StationFilePath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { return new(ProjectStationFileState.Unreadable, "station.md cannot be read: " + exception.Message); }
        // Case is ignored so hex hashes written in upper or lower case still match.
        return current.Equals(entry.StationContentSha256, StringComparison.OrdinalIgnoreCase)
            ? new(ProjectStationFileState.Ok, "station.md matches the active version.")
            : new(ProjectStationFileState.ReloadPending, "station.md changed since the active version was loaded; reload pending.");
    }
}
