/*
 * Tracks, per station, which communication artifact is current for each pipeline stage, and keeps
 * that record in a JSON file. StationCommunicationStageKey turns an artifact's target and
 * processing pair into one of five stage keys, and checks that a stored pair fits its key.
 * StationCommunicationStateStore loads, validates and saves the document. UpsertFromArtifact is
 * the write path: it derives the key, loads or creates the document, replaces any entry with the
 * same key, sorts the entries into pipeline order and saves. Validation runs on load and again
 * before every save, so a document that breaks the rules is neither returned nor written.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// One entry in the state document's CurrentStages list, pointing at the artifact that is current
/// for a stage. Every field is a string, so a bad value gets through deserialization and is
/// reported by StationCommunicationStateStore.Validate.
/// </summary>
public sealed class StationCommunicationStageReference
{
    [JsonPropertyName("stageKey")]
    public string StageKey { get; init; } = string.Empty;

    [JsonPropertyName("artifactId")]
    public string ArtifactId { get; init; } = string.Empty;

    [JsonPropertyName("target")]
    public string Target { get; init; } = string.Empty;

    [JsonPropertyName("processing")]
    public string Processing { get; init; } = string.Empty;

    [JsonPropertyName("artifactPath")]
    public string ArtifactPath { get; init; } = string.Empty;

    /// <summary>
    /// Path of the plain output file written from the artifact body. It is empty when none was
    /// supplied; otherwise Validate requires it to be absolute.
    /// </summary>
    [JsonPropertyName("materializedFilePath")]
    public string MaterializedFilePath { get; init; } = string.Empty;

    /// <summary>
    /// Kept as text and checked by Validate with a round-trip DateTimeOffset parse.
    /// </summary>
    [JsonPropertyName("updatedAtUtc")]
    public string UpdatedAtUtc { get; init; } = string.Empty;
}

public static class StationCommunicationStageKey
{
    /// <summary>
    /// The keys are listed in pipeline order, and GetStageOrder ranks them 0 to 4 in this same
    /// order.
    /// </summary>
    public const string RawTranscript = "raw_transcript";
    public const string PolishedTranscript = "polished_transcript";
    public const string RefinedVision = "refined_vision";
    public const string RefinedSpecification = "refined_specification";
    public const string GeneratedCode = "generated_code";

    /// <summary>
    /// Tests membership case-insensitively, so "RAW_TRANSCRIPT" passes.
    /// </summary>
    public static bool IsValid(string value)
    {
        return value.Equals(RawTranscript, StringComparison.OrdinalIgnoreCase)
            || value.Equals(PolishedTranscript, StringComparison.OrdinalIgnoreCase)
            || value.Equals(RefinedVision, StringComparison.OrdinalIgnoreCase)
            || value.Equals(RefinedSpecification, StringComparison.OrdinalIgnoreCase)
            || value.Equals(GeneratedCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Processing is tested before target, so "transcript" and "light_polish" map to the two
    /// transcript stages whatever the target is. The refine and generate cases need both fields to
    /// match, and any other pair throws. A transcript artifact with target "code" gets
    /// RawTranscript here, but Validate later rejects it, because Matches allows only vision or
    /// specification for that key.
    /// </summary>
    public static string DeriveFromArtifact(StationCommunicationArtifactDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (document.Processing.Equals("transcript", StringComparison.OrdinalIgnoreCase))
        {
            return RawTranscript;
        }

        if (document.Processing.Equals("light_polish", StringComparison.OrdinalIgnoreCase))
        {
            return PolishedTranscript;
        }

        if (document.Target.Equals("vision", StringComparison.OrdinalIgnoreCase)
            && document.Processing.Equals("refine", StringComparison.OrdinalIgnoreCase))
        {
            return RefinedVision;
        }

        if (document.Target.Equals("specification", StringComparison.OrdinalIgnoreCase)
            && document.Processing.Equals("refine", StringComparison.OrdinalIgnoreCase))
        {
            return RefinedSpecification;
        }

        if (document.Target.Equals("code", StringComparison.OrdinalIgnoreCase)
            && document.Processing.Equals("generate", StringComparison.OrdinalIgnoreCase))
        {
            return GeneratedCode;
        }

        throw new StationCommunicationStateException(
            $"The combination target '{document.Target}' + processing '{document.Processing}' does not map to a tracked communication stage.");
    }

    /// <summary>
    /// Reverse check used by Validate. The transcript keys accept target vision or specification,
    /// each refine key fixes one target, and any key outside the five returns false. Example:
    /// ("refined_vision", "specification", "refine") gives false.
    /// </summary>
    public static bool Matches(string stageKey, string target, string processing)
    {
        if (stageKey.Equals(RawTranscript, StringComparison.OrdinalIgnoreCase))
        {
            return processing.Equals("transcript", StringComparison.OrdinalIgnoreCase)
                && (target.Equals("vision", StringComparison.OrdinalIgnoreCase)
                    || target.Equals("specification", StringComparison.OrdinalIgnoreCase));
        }

        if (stageKey.Equals(PolishedTranscript, StringComparison.OrdinalIgnoreCase))
        {
            return processing.Equals("light_polish", StringComparison.OrdinalIgnoreCase)
                && (target.Equals("vision", StringComparison.OrdinalIgnoreCase)
                    || target.Equals("specification", StringComparison.OrdinalIgnoreCase));
        }

        if (stageKey.Equals(RefinedVision, StringComparison.OrdinalIgnoreCase))
        {
            return target.Equals("vision", StringComparison.OrdinalIgnoreCase)
                && processing.Equals("refine", StringComparison.OrdinalIgnoreCase);
        }

        if (stageKey.Equals(RefinedSpecification, StringComparison.OrdinalIgnoreCase))
        {
            return target.Equals("specification", StringComparison.OrdinalIgnoreCase)
                && processing.Equals("refine", StringComparison.OrdinalIgnoreCase);
        }

        return stageKey.Equals(GeneratedCode, StringComparison.OrdinalIgnoreCase)
            && target.Equals("code", StringComparison.OrdinalIgnoreCase)
            && processing.Equals("generate", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class StationCommunicationStateException : Exception
{
    public StationCommunicationStateException(string message)
        : base(message)
    {
    }

    public StationCommunicationStateException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public static class StationCommunicationStateStore
{
    /// <summary>
    /// Applied only when saving, to write indented JSON; Load deserializes without these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// File read errors, such as a missing file, pass through unchanged; only malformed JSON is
    /// wrapped, with the original kept as the inner exception. A JSON null literal deserializes to
    /// null and is reported as empty. The document is validated before it is returned.
    /// </summary>
    public static StationCommunicationStateDocument Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        StationCommunicationStateDocument document;
        try
        {
            document = JsonSerializer.Deserialize<StationCommunicationStateDocument>(File.ReadAllText(path))
                ?? throw new StationCommunicationStateException("The communication state JSON is empty.");
        }
        catch (JsonException ex)
        {
            throw new StationCommunicationStateException("Invalid communication state JSON: " + ex.Message, ex);
        }

        Validate(document);
        return document;
    }

    /// <summary>
    /// Validation runs before any disk access, so an invalid document leaves an existing file
    /// untouched.
    /// </summary>
    public static void Save(string path, StationCommunicationStateDocument document)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(document);
        Validate(document);

        // A bare file name has no directory part, so the directory step is skipped and the path is
        // used as given.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(document, JsonOptions));
    }

    public static StationCommunicationStateDocument UpsertFromArtifact(
        string path,
        StationCommunicationArtifactDocument artifactDocument,
        string? stationNameOverride = null,
        string? artifactPath = null,
        string? materializedFilePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(artifactDocument);
        // The artifact is validated and its stage key derived before the state file is read, so an
        // artifact that maps to no stage throws without touching the state.
        StationCommunicationArtifactStore.Validate(artifactDocument);

        var stageKey = StationCommunicationStageKey.DeriveFromArtifact(artifactDocument);
        // When no state file exists, a fresh document is seeded from the artifact's station id,
        // name and timestamp.
        var document = File.Exists(path)
            ? Load(path)
            : new StationCommunicationStateDocument
            {
                StationId = artifactDocument.StationId,
                StationName = string.IsNullOrWhiteSpace(stationNameOverride)
                    ? artifactDocument.StationName
                    : stationNameOverride.Trim(),
                UpdatedAtUtc = artifactDocument.UpdatedAtUtc
            };

        // Station ids are compared case-insensitively, so a state file belonging to another
        // station is never overwritten.
        if (!document.StationId.Equals(artifactDocument.StationId, StringComparison.OrdinalIgnoreCase))
        {
            throw new StationCommunicationStateException(
                "The communication state stationId does not match the artifact stationId.");
        }

        // The name is chosen in this order: the trimmed override, then the name already stored,
        // then the artifact's name. Example: with no override and an empty stored name, the
        // artifact's name is used.
        var resolvedStationName = string.IsNullOrWhiteSpace(stationNameOverride)
            ? (!string.IsNullOrWhiteSpace(document.StationName) ? document.StationName : artifactDocument.StationName)
            : stationNameOverride.Trim();

        // Removing any entry with the same key before appending keeps one entry per stage, which
        // Validate also demands. Sorting by GetStageOrder, then by ordinal key, gives pipeline
        // order. Example: with raw_transcript and generated_code stored, upserting refined_vision
        // yields ranks 0, 2, 4.
        var updatedStages = document.CurrentStages
            .Where(stage =>
                !stage.StageKey.Equals(stageKey, StringComparison.OrdinalIgnoreCase))
            .Append(new StationCommunicationStageReference
            {
                StageKey = stageKey,
                ArtifactId = artifactDocument.ArtifactId,
                Target = artifactDocument.Target,
                Processing = artifactDocument.Processing,
                ArtifactPath = artifactPath?.Trim() ?? string.Empty,
                MaterializedFilePath = materializedFilePath?.Trim() ?? string.Empty,
                UpdatedAtUtc = artifactDocument.UpdatedAtUtc
            })
            .OrderBy(stage => GetStageOrder(stage.StageKey))
            .ThenBy(stage => stage.StageKey, StringComparer.Ordinal)
            .ToList();

        // A new document is built rather than mutating the loaded one. It carries over the
        // versions and station id and takes the artifact's timestamp.
        var updatedDocument = new StationCommunicationStateDocument
        {
            SchemaVersion = document.SchemaVersion,
            FileVersion = document.FileVersion,
            StationId = document.StationId,
            StationName = resolvedStationName,
            UpdatedAtUtc = artifactDocument.UpdatedAtUtc,
            CurrentStages = updatedStages
        };

        Save(path, updatedDocument);
        return updatedDocument;
    }

    /// <summary>
    /// Collects every problem before throwing, so a single exception lists all of them.
    /// </summary>
    public static void Validate(StationCommunicationStateDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var errors = new List<string>();
        if (document.SchemaVersion != 1)
        {
            errors.Add($"Unsupported communication state schemaVersion '{document.SchemaVersion}'.");
        }

        if (!Guid.TryParse(document.StationId, out _))
        {
            errors.Add("stationId must be a GUID.");
        }

        // The provider is null, so parsing uses the current culture; RoundtripKind keeps the kind
        // of a round-trip value such as one ending in Z.
        if (!DateTimeOffset.TryParse(document.UpdatedAtUtc, null, DateTimeStyles.RoundtripKind, out _))
        {
            errors.Add("updatedAtUtc must be an ISO-8601 timestamp.");
        }

        // Duplicates are detected case-insensitively. The duplicate check runs only for valid
        // keys, so an invalid key yields one error, not two.
        var seenStageKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var stage in document.CurrentStages)
        {
            if (!StationCommunicationStageKey.IsValid(stage.StageKey))
            {
                errors.Add($"stageKey '{stage.StageKey}' is invalid.");
            }
            else if (!seenStageKeys.Add(stage.StageKey))
            {
                errors.Add($"stageKey '{stage.StageKey}' appears more than once.");
            }

            if (!Guid.TryParse(stage.ArtifactId, out _))
            {
                errors.Add($"artifactId '{stage.ArtifactId}' must be a GUID.");
            }

            if (!StationCommunicationTarget.IsValid(stage.Target))
            {
                errors.Add($"target '{stage.Target}' is invalid for stage '{stage.StageKey}'.");
            }

            if (!StationCommunicationProcessing.IsValid(stage.Processing))
            {
                errors.Add($"processing '{stage.Processing}' is invalid for stage '{stage.StageKey}'.");
            }

            // An empty path is allowed; a non-empty one must be rooted.
            if (!string.IsNullOrWhiteSpace(stage.ArtifactPath) && !Path.IsPathRooted(stage.ArtifactPath))
            {
                errors.Add($"artifactPath '{stage.ArtifactPath}' must be an absolute path for stage '{stage.StageKey}'.");
            }

            if (!string.IsNullOrWhiteSpace(stage.MaterializedFilePath) && !Path.IsPathRooted(stage.MaterializedFilePath))
            {
                errors.Add($"materializedFilePath '{stage.MaterializedFilePath}' must be an absolute path for stage '{stage.StageKey}'.");
            }

            if (!DateTimeOffset.TryParse(stage.UpdatedAtUtc, null, DateTimeStyles.RoundtripKind, out _))
            {
                errors.Add($"updatedAtUtc '{stage.UpdatedAtUtc}' is invalid for stage '{stage.StageKey}'.");
            }

            // Consistency is checked only when the key, target and processing are each valid, so
            // one bad field does not also raise a mismatch error.
            if (StationCommunicationStageKey.IsValid(stage.StageKey)
                && StationCommunicationTarget.IsValid(stage.Target)
                && StationCommunicationProcessing.IsValid(stage.Processing)
                && !StationCommunicationStageKey.Matches(stage.StageKey, stage.Target, stage.Processing))
            {
                errors.Add(
                    $"stageKey '{stage.StageKey}' does not match target '{stage.Target}' + processing '{stage.Processing}'.");
            }
        }

        if (errors.Count > 0)
        {
            throw new StationCommunicationStateException(string.Join(Environment.NewLine, errors));
        }
    }

    /// <summary>
    /// Gives the sort rank for a stage. Unknown keys get int.MaxValue and sort after the five known
    /// ones.
    /// </summary>
    private static int GetStageOrder(string stageKey)
    {
        if (stageKey.Equals(StationCommunicationStageKey.RawTranscript, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (stageKey.Equals(StationCommunicationStageKey.PolishedTranscript, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (stageKey.Equals(StationCommunicationStageKey.RefinedVision, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (stageKey.Equals(StationCommunicationStageKey.RefinedSpecification, StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (stageKey.Equals(StationCommunicationStageKey.GeneratedCode, StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        return int.MaxValue;
    }
}
