/*
 * Keeps a history of snapshots of a project's active station file, each saved with a copy of the
 * active vision file when there is one and a JSON state manifest describing that vision.
 * SaveCurrent copies the files into the history directory under a name that encodes a UTC
 * timestamp, the station name, an optional state name and a short id. List parses those names back
 * into entries, newest first. Restore picks an entry, checks its manifest, overwrites the active
 * station file and then replaces the active vision files with the captured one. Snapshots without
 * a manifest restore only the station file.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

public static class StationHistoryStore
{
    private const string FileSuffix = ".station.md";
    private const string StateManifestSuffix = ".state.json";
    private const string VisionSnapshotSuffix = ".vision.md";
    /// <summary>
    /// The same options are used to write manifests and to read them back, so the field names must
    /// keep matching the record's property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// The clock and id factory can be replaced so that file names are predictable. The result
    /// holds the new snapshot path and its parsed entry.
    /// </summary>
    public static StationHistorySaveResult SaveCurrent(
        ProjectLayout layout,
        string stationName,
        Func<DateTimeOffset>? clock = null,
        Func<Guid>? idFactory = null,
        string? stateName = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentException.ThrowIfNullOrWhiteSpace(stationName);

        clock ??= static () => DateTimeOffset.UtcNow;
        idFactory ??= Guid.NewGuid;

        if (!File.Exists(layout.StationFilePath))
        {
            throw new InvalidOperationException($"Active station file does not exist: {layout.StationFilePath}");
        }

        Directory.CreateDirectory(layout.StationHistoryDirectory);

        // Converting to UTC keeps the 'Z' in the file name correct whatever offset the clock
        // returns.
        var now = clock().ToUniversalTime();
        // The first 8 hex characters of the Guid in "N" format contain no underscores, so the
        // parser can find the id after the last '_'.
        var id = idFactory().ToString("N")[..8];
        var sanitizedStationName = SanitizeFileSegment(stationName);
        // A name made only of punctuation or invalid characters sanitizes to empty and falls back
        // to "Station", so the parser always finds a non-empty station segment.
        if (string.IsNullOrWhiteSpace(sanitizedStationName))
        {
            sanitizedStationName = "Station";
        }

        var sanitizedStateName = SanitizeFileSegment(stateName ?? string.Empty);
        var stateSegment = string.IsNullOrWhiteSpace(sanitizedStateName)
            ? string.Empty
            : $"__{sanitizedStateName}";
        // Gives names like "yyyyMMdd_HHmmssZ_My_Station__Draft_1a2b3c4d.station.md". The double
        // underscore marks the state name and appears only when a state name survives sanitizing.
        var fileName = $"{now:yyyyMMdd_HHmmss}Z_{sanitizedStationName}{stateSegment}_{id}{FileSuffix}";
        var filePath = Path.Combine(layout.StationHistoryDirectory, fileName);
        // With overwrite false, two saves in the same second that get the same id prefix make this
        // copy throw instead of replacing the older snapshot.
        File.Copy(layout.StationFilePath, filePath, overwrite: false);

        var activeVisionPath = AiStationWorkflow.ResolveVisionFilePath(layout);
        var hasVision = File.Exists(activeVisionPath);
        var visionSnapshotPath = BuildCompanionPath(filePath, VisionSnapshotSuffix);
        if (hasVision)
        {
            File.Copy(activeVisionPath, visionSnapshotPath, overwrite: false);
        }

        // CapturesVision is written as true even when no vision exists. In that case both names
        // are empty, and a later restore then deletes the active vision files and leaves none.
        var manifest = new StationHistoryStateManifest(
            SchemaVersion: 1,
            CapturesVision: true,
            ActiveVisionFileName: hasVision ? Path.GetFileName(activeVisionPath) : string.Empty,
            VisionSnapshotFileName: hasVision ? Path.GetFileName(visionSnapshotPath) : string.Empty);
        File.WriteAllText(
            BuildCompanionPath(filePath, StateManifestSuffix),
            JsonSerializer.Serialize(manifest, JsonOptions));

        return new StationHistorySaveResult(filePath, CreateEntry(filePath));
    }

    /// <summary>
    /// Returns an empty list when the history directory has never been created. Only files ending
    /// in the station suffix count, so the vision and manifest companions are skipped.
    /// </summary>
    public static IReadOnlyList<StationHistoryEntry> List(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        if (!Directory.Exists(layout.StationHistoryDirectory))
        {
            return [];
        }

        // Sorting by the parsed timestamp key puts the newest save first, and Resolve relies on
        // that. Saves made in the same second are ordered by file name.
        return Directory.EnumerateFiles(layout.StationHistoryDirectory, $"*{FileSuffix}", SearchOption.TopDirectoryOnly)
            .Select(CreateEntry)
            .OrderByDescending(static entry => entry.SortKey, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(static entry => entry.FileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A null or blank reference restores the newest snapshot.
    /// </summary>
    public static StationHistoryRestoreResult Restore(ProjectLayout layout, string? reference)
    {
        ArgumentNullException.ThrowIfNull(layout);

        var entry = Resolve(layout, reference);
        // The manifest is checked before the active station file is overwritten, so a bad or
        // unsupported manifest throws before anything has changed.
        ValidateCapturedVision(layout, entry.FilePath);
        Directory.CreateDirectory(layout.StationDirectory);
        // Reading and writing whole bytes replaces the active file's contents in place, even when
        // it already exists.
        File.WriteAllBytes(layout.StationFilePath, File.ReadAllBytes(entry.FilePath));
        RestoreCapturedVision(layout, entry.FilePath);

        return new StationHistoryRestoreResult(layout.StationFilePath, entry);
    }

    /// <summary>
    /// Accepts only names without directory parts, meaning Path.GetFileName must return them
    /// unchanged. The captured vision copy must also exist in the history directory. A snapshot
    /// without a manifest passes unchecked.
    /// </summary>
    private static void ValidateCapturedVision(ProjectLayout layout, string stationSnapshotPath)
    {
        var manifestPath = BuildCompanionPath(stationSnapshotPath, StateManifestSuffix);
        if (!File.Exists(manifestPath))
        {
            return;
        }

        var manifest = JsonSerializer.Deserialize<StationHistoryStateManifest>(File.ReadAllText(manifestPath), JsonOptions)
            ?? throw new InvalidOperationException("Station state manifest is empty.");
        if (manifest.SchemaVersion != 1 || !manifest.CapturesVision)
        {
            throw new InvalidOperationException("Unsupported station state manifest.");
        }

        if (!string.IsNullOrWhiteSpace(manifest.ActiveVisionFileName)
            && !Path.GetFileName(manifest.ActiveVisionFileName).Equals(manifest.ActiveVisionFileName, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Station state contains an unsafe active vision file name.");
        }

        if (!string.IsNullOrWhiteSpace(manifest.VisionSnapshotFileName))
        {
            var snapshotName = Path.GetFileName(manifest.VisionSnapshotFileName);
            if (!snapshotName.Equals(manifest.VisionSnapshotFileName, StringComparison.Ordinal)
                || !File.Exists(Path.Combine(layout.StationHistoryDirectory, snapshotName)))
            {
                throw new InvalidOperationException("The Station vision captured by this state is missing or unsafe.");
            }
        }
    }

    private static void RestoreCapturedVision(ProjectLayout layout, string stationSnapshotPath)
    {
        var manifestPath = BuildCompanionPath(stationSnapshotPath, StateManifestSuffix);
        if (!File.Exists(manifestPath))
        {
            return;
        }

        var manifest = JsonSerializer.Deserialize<StationHistoryStateManifest>(File.ReadAllText(manifestPath), JsonOptions)
            ?? throw new InvalidOperationException("Station state manifest is empty.");
        if (manifest.SchemaVersion != 1 || !manifest.CapturesVision)
        {
            throw new InvalidOperationException("Unsupported station state manifest.");
        }

        // Remove every Vision file first so rollback has one active Vision.
        foreach (var path in Directory.EnumerateFiles(layout.StationDirectory, $"*{VisionSnapshotSuffix}", SearchOption.TopDirectoryOnly)
            .Concat(File.Exists(layout.VisionFilePath)
                ? new[] { layout.VisionFilePath }
                : Array.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            File.Delete(path);
        }

        if (string.IsNullOrWhiteSpace(manifest.VisionSnapshotFileName))
        {
            return;
        }

        var snapshotPath = Path.Combine(layout.StationHistoryDirectory, Path.GetFileName(manifest.VisionSnapshotFileName));
        if (!File.Exists(snapshotPath))
        {
            throw new InvalidOperationException("The Station vision captured by this state is missing.");
        }

        // If a snapshot exists but no original name was recorded, the vision is restored as
        // "vision.md".
        var activeFileName = string.IsNullOrWhiteSpace(manifest.ActiveVisionFileName)
            ? "vision.md"
            : Path.GetFileName(manifest.ActiveVisionFileName);
        // Overwrite false cannot clash here because matching vision files in the station directory
        // were deleted above.
        File.Copy(snapshotPath, Path.Combine(layout.StationDirectory, activeFileName), overwrite: false);
    }

    /// <summary>
    /// For example, "X.station.md" with ".state.json" becomes "X.state.json". A path without the
    /// station suffix just gets the suffix appended.
    /// </summary>
    private static string BuildCompanionPath(string stationSnapshotPath, string suffix)
        => stationSnapshotPath.EndsWith(FileSuffix, StringComparison.OrdinalIgnoreCase)
            ? stationSnapshotPath[..^FileSuffix.Length] + suffix
            : stationSnapshotPath + suffix;

    private static StationHistoryEntry Resolve(ProjectLayout layout, string? reference)
    {
        var entries = List(layout);
        if (entries.Count == 0)
        {
            throw new InvalidOperationException("No saved station states exist yet for this station.");
        }

        if (string.IsNullOrWhiteSpace(reference))
        {
            return entries[0];
        }

        // A match is case-insensitive against the entry's reference, file name or full path.
        // Because Reference is set to the file name, a user can give either the file name or the
        // path.
        var normalized = reference.Trim();
        var entry = entries.FirstOrDefault(item =>
            item.Reference.Equals(normalized, StringComparison.OrdinalIgnoreCase)
            || item.FileName.Equals(normalized, StringComparison.OrdinalIgnoreCase)
            || item.FilePath.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            throw new InvalidOperationException($"Station state '{reference}' was not found.");
        }

        return entry;
    }

    private static StationHistoryEntry CreateEntry(string filePath)
    {
        var fullPath = Path.GetFullPath(filePath);
        var fileName = Path.GetFileName(fullPath);
        // The parser gets the name without ".station.md". For example, "…_1a2b3c4d.station.md"
        // becomes "…_1a2b3c4d".
        var reference = fileName.EndsWith(FileSuffix, StringComparison.OrdinalIgnoreCase)
            ? fileName[..^FileSuffix.Length]
            : Path.GetFileNameWithoutExtension(fileName);

        var createdAtUtc = string.Empty;
        var historyId = string.Empty;
        var stationName = reference.Replace('_', ' ');
        var stateName = string.Empty;
        // Names that do not parse keep their stripped name as the sort key, an empty creation time
        // and underscores shown as spaces.
        var sortKey = reference;

        if (TryParseMetadata(reference, out var timestamp, out var parsedStationName, out var parsedStateName, out var parsedHistoryId))
        {
            createdAtUtc = timestamp.ToString("O");
            // This key has second precision and fixed width, so ordinal string order matches time
            // order.
            sortKey = timestamp.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            stationName = parsedStationName.Replace('_', ' ');
            stateName = parsedStateName.Replace('_', ' ');
            historyId = parsedHistoryId;
        }

        return new StationHistoryEntry(
            Reference: fileName,
            FileName: fileName,
            FilePath: fullPath,
            StationName: stationName,
            StateName: stateName,
            CreatedAtUtc: createdAtUtc,
            HistoryId: historyId,
            SortKey: sortKey);
    }

    /// <summary>
    /// For example, in "yyyyMMdd_HHmmssZ_Alpha_One__Draft_1a2b3c4d" the text before the second '_'
    /// is the timestamp. The text after the last '_' is the id. The middle "Alpha_One__Draft"
    /// splits at the last "__" into station "Alpha_One" and state "Draft".
    /// </summary>
    private static bool TryParseMetadata(
        string fileNameWithoutSuffix,
        out DateTimeOffset createdAtUtc,
        out string stationName,
        out string stateName,
        out string historyId)
    {
        createdAtUtc = default;
        stationName = string.Empty;
        stateName = string.Empty;
        historyId = string.Empty;

        var firstUnderscore = fileNameWithoutSuffix.IndexOf('_');
        if (firstUnderscore < 0 || firstUnderscore + 1 >= fileNameWithoutSuffix.Length)
        {
            return false;
        }

        var secondUnderscore = fileNameWithoutSuffix.IndexOf('_', firstUnderscore + 1);
        if (secondUnderscore < 0 || secondUnderscore + 1 >= fileNameWithoutSuffix.Length)
        {
            return false;
        }

        var timestampText = fileNameWithoutSuffix[..secondUnderscore];
        if (!DateTimeOffset.TryParseExact(
            timestampText,
            "yyyyMMdd_HHmmss'Z'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out createdAtUtc))
        {
            return false;
        }

        var idUnderscore = fileNameWithoutSuffix.LastIndexOf('_');
        // The id underscore must come after the timestamp and be followed by at least one
        // character, or the name is rejected.
        if (idUnderscore <= secondUnderscore || idUnderscore + 1 >= fileNameWithoutSuffix.Length)
        {
            return false;
        }

        var middle = fileNameWithoutSuffix[(secondUnderscore + 1)..idUnderscore];
        // Sanitized segments never contain "__" or begin or end with '_', so for names written by
        // SaveCurrent the only double underscore is the state separator.
        var separator = middle.LastIndexOf("__", StringComparison.Ordinal);
        if (separator >= 0)
        {
            stationName = middle[..separator];
            stateName = middle[(separator + 2)..];
        }
        else
        {
            stationName = middle;
        }

        historyId = fileNameWithoutSuffix[(idUnderscore + 1)..];
        // The timestamp may parse while the method still returns false. Callers then ignore all
        // out values, including the timestamp.
        return !string.IsNullOrWhiteSpace(stationName) && !string.IsNullOrWhiteSpace(historyId);
    }

    /// <summary>
    /// Letters and digits are kept. Each run of other allowed characters becomes a single '_', and
    /// invalid file-name characters are dropped without adding a separator. For example, "  My
    /// Station! " becomes "My_Station_", and the final trim gives "My_Station".
    /// </summary>
    private static string SanitizeFileSegment(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var builder = new StringBuilder(value.Length);
        var wroteSeparator = false;

        foreach (var ch in value.Trim())
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
                wroteSeparator = false;
                continue;
            }

            if (!invalid.Contains(ch) && !wroteSeparator)
            {
                builder.Append('_');
                wroteSeparator = true;
            }
        }

        return builder.ToString().Trim('_');
    }
}

/// <summary>
/// SchemaVersion 1 with CapturesVision true is the only form that restore accepts. Empty vision
/// names mean no vision was captured.
/// </summary>
public sealed record StationHistoryStateManifest(
    int SchemaVersion,
    bool CapturesVision,
    string ActiveVisionFileName,
    string VisionSnapshotFileName);

/// <summary>
/// CreatedAtUtc is empty when the file name did not parse. Otherwise it holds the round-trip "O"
/// format.
/// </summary>
public sealed record StationHistoryEntry(
    string Reference,
    string FileName,
    string FilePath,
    string StationName,
    string StateName,
    string CreatedAtUtc,
    string HistoryId,
    string SortKey);

public sealed record StationHistorySaveResult(
    string FilePath,
    StationHistoryEntry Entry);

public sealed record StationHistoryRestoreResult(
    string ActiveFilePath,
    StationHistoryEntry Entry);
