/*
 * Saves snapshots of the project vision workspace and restores them: PROJECT_VISION.md,
 * PROJECT_OVERVIEW.md and the top-level station .md files go into a uniquely named folder under
 * history/states. SaveCurrent copies the files first and writes the JSON manifest last. List only
 * returns folders that contain a manifest, and sorts them newest first. Restore resolves a
 * reference against that list and checks every required file before it overwrites anything in the
 * workspace. Every reader goes through ReadManifest, which accepts only schema version 1.
 */
using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

public static class ProjectVisionHistoryStore
{
    private const string ManifestFileName = "project_vision_state.json";
    /// <summary>
    /// The same options are used to write the manifest in SaveCurrent and to read it in
    /// ReadManifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The clock and idFactory parameters can be injected so that the folder name and manifest
    /// contents are predictable. By default they use the UTC time and a new random GUID.
    /// </summary>
    public static ProjectVisionHistorySaveResult SaveCurrent(
        ProjectLayout layout,
        string? stateName = null,
        Func<DateTimeOffset>? clock = null,
        Func<Guid>? idFactory = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        clock ??= static () => DateTimeOffset.UtcNow;
        idFactory ??= Guid.NewGuid;

        var visionDirectory = ProjectVisionStore.BuildDirectoryPath(layout);
        var visionPath = Path.Combine(visionDirectory, "PROJECT_VISION.md");
        var overviewPath = Path.Combine(visionDirectory, "PROJECT_OVERVIEW.md");
        if (!File.Exists(visionPath) || !File.Exists(overviewPath))
        {
            throw new InvalidOperationException("Create the project vision workspace before saving a Project Vision state.");
        }

        var statesDirectory = BuildStatesDirectory(layout);
        Directory.CreateDirectory(statesDirectory);
        var savedAt = clock().ToUniversalTime();
        // Keeps the first 8 hex digits of the GUID. The "N" format has no dashes, so the result is
        // always 8 characters.
        var id = idFactory().ToString("N")[..8];
        var label = Sanitize(stateName ?? string.Empty);
        // The name is the fixed-width UTC timestamp, a 'Z', an optional "__label", then "_" and
        // the id. With an empty label, the "__" part is left out entirely. The fixed width and the
        // id suffix keep names distinct within the same second.
        var reference = $"{savedAt:yyyyMMdd_HHmmss}Z{(label.Length == 0 ? string.Empty : "__" + label)}_{id}";
        var directory = Path.Combine(statesDirectory, reference);
        // CreateDirectory does not fail if the folder already exists. A name collision would
        // instead fail in the copies below, because they use overwrite: false.
        Directory.CreateDirectory(directory);

        try
        {
            File.Copy(visionPath, Path.Combine(directory, "PROJECT_VISION.md"), overwrite: false);
            File.Copy(overviewPath, Path.Combine(directory, "PROJECT_OVERVIEW.md"), overwrite: false);
            var stationSource = Path.Combine(visionDirectory, "stations");
            var stationTarget = Path.Combine(directory, "stations");
            Directory.CreateDirectory(stationTarget);
            // Only top-level .md files are copied. Sorting them by name makes the manifest's file
            // list deterministic.
            var stationFiles = Directory.Exists(stationSource)
                ? Directory.EnumerateFiles(stationSource, "*.md", SearchOption.TopDirectoryOnly)
                    .OrderBy(static path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                : Array.Empty<string>();
            foreach (var source in stationFiles)
            {
                File.Copy(source, Path.Combine(stationTarget, Path.GetFileName(source)), overwrite: false);
            }

            // The manifest stores the trimmed, unsanitized state name, and only bare file names
            // for the stations.
            var manifest = new ProjectVisionHistoryManifest(1, savedAt.ToString("O"), stateName?.Trim() ?? string.Empty, id, stationFiles.Select(Path.GetFileName).ToArray()!);
            // The manifest is written last and without a BOM. A folder whose copy failed part way
            // never gets a manifest.
            File.WriteAllText(Path.Combine(directory, ManifestFileName), JsonSerializer.Serialize(manifest, JsonOptions), new UTF8Encoding(false));
            var entry = CreateEntry(directory);
            return new ProjectVisionHistorySaveResult(directory, entry);
        }
        catch
        {
            // Removes the partial snapshot so a failed save leaves nothing behind, then rethrows
            // the original exception.
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
            throw;
        }
    }

    /// <summary>
    /// A manifest that cannot be parsed, or has the wrong schema, makes CreateEntry throw, and that
    /// aborts the whole listing. SortKey is the round-trip "O" timestamp. For UTC values written by
    /// SaveCurrent, it orders as text in time order. Ties fall back to the folder name.
    /// </summary>
    public static IReadOnlyList<ProjectVisionHistoryEntry> List(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var statesDirectory = BuildStatesDirectory(layout);
        if (!Directory.Exists(statesDirectory))
        {
            return Array.Empty<ProjectVisionHistoryEntry>();
        }

        return Directory.EnumerateDirectories(statesDirectory)
            .Where(directory => File.Exists(Path.Combine(directory, ManifestFileName)))
            .Select(CreateEntry)
            .OrderByDescending(static entry => entry.SortKey, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(static entry => entry.Reference, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static ProjectVisionHistoryRestoreResult Restore(ProjectLayout layout, string reference)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var states = List(layout);
        if (states.Count == 0)
        {
            throw new InvalidOperationException("No saved Project Vision states exist yet.");
        }

        // A blank reference selects the newest state. Otherwise the trimmed reference must match
        // either the folder name or the full directory path, ignoring case.
        var entry = string.IsNullOrWhiteSpace(reference)
            ? states[0]
            : states.FirstOrDefault(candidate => candidate.Reference.Equals(reference.Trim(), StringComparison.OrdinalIgnoreCase) ||
                candidate.DirectoryPath.Equals(reference.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Project Vision state '{reference}' was not found.");

        var manifest = ReadManifest(entry.DirectoryPath);
        var visionDirectory = ProjectVisionStore.BuildDirectoryPath(layout);
        ValidateRequired(entry.DirectoryPath, "PROJECT_VISION.md");
        ValidateRequired(entry.DirectoryPath, "PROJECT_OVERVIEW.md");
        var sourceStations = Path.Combine(entry.DirectoryPath, "stations");
        // Runs before anything is written, so a missing file or an unsafe name is reported while
        // the workspace is still untouched. A name like "../x.md" becomes "x.md" under
        // GetFileName, differs from the original, and is rejected.
        foreach (var summary in manifest.StationSummaryFileNames)
        {
            var name = Path.GetFileName(summary);
            if (!name.Equals(summary, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("A Project Vision state contains an unsafe summary file name.");
            }
            ValidateRequired(sourceStations, name);
        }

        Directory.CreateDirectory(visionDirectory);
        CopyRequired(entry.DirectoryPath, visionDirectory, "PROJECT_VISION.md");
        CopyRequired(entry.DirectoryPath, visionDirectory, "PROJECT_OVERVIEW.md");
        var targetStations = Path.Combine(visionDirectory, "stations");
        Directory.CreateDirectory(targetStations);
        // Existing station summaries are removed first, so files that are not in the snapshot do
        // not survive the restore.
        foreach (var stale in Directory.EnumerateFiles(targetStations, "*.md", SearchOption.TopDirectoryOnly))
        {
            File.Delete(stale);
        }
        foreach (var summary in manifest.StationSummaryFileNames)
        {
            var name = Path.GetFileName(summary);
            CopyRequired(sourceStations, targetStations, name);
        }

        // The count comes from the manifest list, which matches the number of files copied above.
        return new ProjectVisionHistoryRestoreResult(entry, manifest.StationSummaryFileNames.Count);
    }

    public static string BuildStatesDirectory(ProjectLayout layout)
    {
        // The history folder lives inside the vision directory, but SaveCurrent copies only
        // top-level station .md files, so history is never copied into itself.
        return Path.Combine(ProjectVisionStore.BuildDirectoryPath(layout), "history", "states");
    }

    private static void CopyRequired(string sourceDirectory, string targetDirectory, string fileName)
    {
        var source = Path.Combine(sourceDirectory, fileName);
        if (!File.Exists(source))
        {
            throw new InvalidOperationException($"Project Vision state file is missing: {fileName}");
        }
        // Restore overwrites the workspace, unlike SaveCurrent, which refuses to overwrite.
        File.Copy(source, Path.Combine(targetDirectory, fileName), overwrite: true);
    }

    private static void ValidateRequired(string directory, string fileName)
    {
        if (!File.Exists(Path.Combine(directory, fileName)))
        {
            throw new InvalidOperationException($"Project Vision state file is missing: {fileName}");
        }
    }

    private static ProjectVisionHistoryEntry CreateEntry(string directory)
    {
        var manifest = ReadManifest(directory);
        // SortKey repeats CreatedAtUtc. DirectoryPath is made absolute so Restore can match a
        // full-path reference.
        return new ProjectVisionHistoryEntry(Path.GetFileName(directory), Path.GetFullPath(directory), manifest.StateName, manifest.CreatedAtUtc, manifest.StateId, manifest.CreatedAtUtc);
    }

    private static ProjectVisionHistoryManifest ReadManifest(string directory)
    {
        // A JSON literal null deserializes to null and is reported as an empty manifest.
        var manifest = JsonSerializer.Deserialize<ProjectVisionHistoryManifest>(File.ReadAllText(Path.Combine(directory, ManifestFileName)), JsonOptions)
            ?? throw new InvalidOperationException("Project Vision state manifest is empty.");
        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidOperationException($"Unsupported Project Vision state schema {manifest.SchemaVersion}.");
        }
        return manifest;
    }

    /// <summary>
    /// Keeps letters and digits, including non-ASCII ones. Any other valid file-name character
    /// becomes a single underscore, a run of them collapses to one, and invalid characters are
    /// dropped. Edge underscores are trimmed. Example: "  a -- b/c " trims to "a -- b/c". Then a is
    /// kept, the space gives '_', the dashes and second space are skipped, b is kept, '/' is
    /// dropped, and c is kept, giving "a_bc".
    /// </summary>
    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var builder = new StringBuilder(value.Length);
        var lastUnderscore = false;
        foreach (var character in value.Trim())
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
                lastUnderscore = false;
            }
            else if (!invalid.Contains(character))
            {
                if (lastUnderscore) continue;
                builder.Append('_');
                lastUnderscore = true;
            }
        }
        return builder.ToString().Trim('_');
    }
}

public sealed record ProjectVisionHistoryManifest(int SchemaVersion, string CreatedAtUtc, string StateName, string StateId, IReadOnlyList<string> StationSummaryFileNames);
/// <summary>
/// Reference is the state's folder name, and DirectoryPath is its absolute path.
/// </summary>
public sealed record ProjectVisionHistoryEntry(string Reference, string DirectoryPath, string StateName, string CreatedAtUtc, string StateId, string SortKey);
public sealed record ProjectVisionHistorySaveResult(string DirectoryPath, ProjectVisionHistoryEntry Entry);
/// <summary>
/// RestoredStationSummaryCount is the number of station files listed in the restored manifest.
/// </summary>
public sealed record ProjectVisionHistoryRestoreResult(ProjectVisionHistoryEntry Entry, int RestoredStationSummaryCount);
