/*
 * Defines and checks the on-disk form of station communication artifacts. Each file has a
 * "---json" line, an indented JSON header, a "---" line, then a markdown body. Save and Load both
 * call Validate, so a header with a bad GUID, timestamp or unknown target, processing or source
 * kind is neither written nor returned. BuildFilePath names the file from creation time, target,
 * processing and artifact ID. The three small static classes hold the accepted tokens and match
 * them case-insensitively.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// The JSON names are fixed by attributes. The empty-string defaults fail Validate for the IDs and
/// timestamps, so a document built without them cannot be saved.
/// </summary>
public sealed class StationCommunicationArtifactDocument
{
    /// <summary>
    /// Validate accepts only 1. FileVersion and LlmInvolved are not checked.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; } = 1;
    [JsonPropertyName("fileVersion")] public string FileVersion { get; init; } = "1.0";
    [JsonPropertyName("artifactId")] public string ArtifactId { get; init; } = string.Empty;
    [JsonPropertyName("stationId")] public string StationId { get; init; } = string.Empty;
    [JsonPropertyName("stationName")] public string StationName { get; init; } = string.Empty;
    [JsonPropertyName("target")] public string Target { get; init; } = string.Empty;
    [JsonPropertyName("processing")] public string Processing { get; init; } = string.Empty;
    [JsonPropertyName("sourceKind")] public string SourceKind { get; init; } = string.Empty;
    [JsonPropertyName("llmInvolved")] public bool LlmInvolved { get; init; }
    /// <summary>
    /// Empty means the artifact has no predecessor; any other value must parse as a GUID.
    /// </summary>
    [JsonPropertyName("basedOnArtifactId")] public string BasedOnArtifactId { get; init; } = string.Empty;
    /// <summary>
    /// Stored as text and parsed with RoundtripKind, so any offset is kept until BuildFilePath
    /// converts it to UTF.
    /// </summary>
    [JsonPropertyName("createdAtUtc")] public string CreatedAtUtc { get; init; } = string.Empty;
    [JsonPropertyName("updatedAtUtc")] public string UpdatedAtUtc { get; init; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
    [JsonPropertyName("summary")] public string Summary { get; init; } = string.Empty;
}

public sealed record ParsedStationCommunicationArtifact(
    StationCommunicationArtifactDocument Document,
    string MarkdownBody);

public static class StationCommunicationTarget
{
    public const string Vision = "vision";
    public const string Specification = "specification";
    public const string Code = "code";

    /// <summary>
    /// "Vision" and "vision" are both accepted, and BuildFilePath lowercases the value for the file
    /// name.
    /// </summary>
    public static bool IsValid(string value) =>
        value.Equals(Vision, StringComparison.OrdinalIgnoreCase)
        || value.Equals(Specification, StringComparison.OrdinalIgnoreCase)
        || value.Equals(Code, StringComparison.OrdinalIgnoreCase);
}

public static class StationCommunicationProcessing
{
    public const string Transcript = "transcript";
    public const string LightPolish = "light_polish";
    public const string Refine = "refine";
    public const string Generate = "generate";

    public static bool IsValid(string value) =>
        value.Equals(Transcript, StringComparison.OrdinalIgnoreCase)
        || value.Equals(LightPolish, StringComparison.OrdinalIgnoreCase)
        || value.Equals(Refine, StringComparison.OrdinalIgnoreCase)
        || value.Equals(Generate, StringComparison.OrdinalIgnoreCase);
}

public static class StationCommunicationSourceKind
{
    public const string Text = "text";
    public const string Speech = "speech";
    public const string Agent = "agent";

    public static bool IsValid(string value) =>
        value.Equals(Text, StringComparison.OrdinalIgnoreCase)
        || value.Equals(Speech, StringComparison.OrdinalIgnoreCase)
        || value.Equals(Agent, StringComparison.OrdinalIgnoreCase);
}

public sealed class StationCommunicationArtifactException : Exception
{
    public StationCommunicationArtifactException(string message) : base(message) { }
    public StationCommunicationArtifactException(string message, Exception innerException) : base(message, innerException) { }
}

public static class StationCommunicationArtifactStore
{
    /// <summary>
    /// Indented output puts the header across several lines; Load does not depend on the JSON
    /// layout.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string BuildFilePath(ProjectLayout layout, StationCommunicationArtifactDocument document)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(document);
        // Validate runs first, so Guid.Parse and DateTimeOffset.Parse below cannot fail on format.
        Validate(document);

        var artifactId = Guid.Parse(document.ArtifactId);
        var createdAt = DateTimeOffset.Parse(
            document.CreatedAtUtc,
            null,
            DateTimeStyles.RoundtripKind).ToUniversalTime();
        // Time is shown as yyyyMMdd_HHmmss after UTC conversion, followed by a literal Z. The
        // artifact GUID uses the 32-digit N form. For example, target "Code" and processing
        // "refine" give "…Z_code_refine_<32 hex>.md". A +02:00 timestamp is named two hours
        // earlier.
        var fileName = $"{createdAt:yyyyMMdd_HHmmss}Z_{NormalizeToken(document.Target)}_{NormalizeToken(document.Processing)}_{artifactId:N}.md";
        return Path.Combine(layout.StationAssistArtifactsDirectory, fileName);
    }

    public static void Save(string path, StationCommunicationArtifactDocument document, string markdownBody)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(markdownBody);
        Validate(document);
        // AppendLine uses Environment.NewLine, so header lines may end in CRLF while the body is
        // forced to LF. Load normalizes CRLF again before parsing.
        var snapshot = new StringBuilder();
        snapshot.AppendLine("---json");
        snapshot.AppendLine(JsonSerializer.Serialize(document, JsonOptions));
        snapshot.AppendLine("---");
        snapshot.Append(markdownBody.TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal));
        var directory = Path.GetDirectoryName(path);
        // The parent directory is created only when the path has one, so a bare file name writes
        // to the current directory.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(path, snapshot.ToString());
    }

    public static ParsedStationCommunicationArtifact Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // CRLF becomes LF and a leading BOM is removed, so the marker and separator searches below
        // see only LF endings.
        var text = File.ReadAllText(path).TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal);
        if (!text.StartsWith("---json\n", StringComparison.Ordinal))
            throw new StationCommunicationArtifactException("Communication artifact must start with a '---json' frontmatter block.");
        // The search begins after the opening marker and needs a newline after the closing "---".
        // Save always writes that newline, so even an empty body loads.
        var separator = text.IndexOf("\n---\n", "---json\n".Length, StringComparison.Ordinal);
        if (separator < 0) throw new StationCommunicationArtifactException("The communication artifact JSON frontmatter is missing its closing '---' line.");
        // separator points at the newline before "---", so the JSON slice excludes it.
        var json = text["---json\n".Length..separator];
        StationCommunicationArtifactDocument document;
        // JSON text "null" yields the empty-frontmatter error. JsonException is wrapped so callers
        // catch a single exception type.
        try { document = JsonSerializer.Deserialize<StationCommunicationArtifactDocument>(json) ?? throw new StationCommunicationArtifactException("The communication artifact JSON frontmatter is empty."); }
        catch (JsonException exception) { throw new StationCommunicationArtifactException("Invalid communication artifact JSON: " + exception.Message, exception); }
        Validate(document);
        // The body is everything after the separator line and may be empty.
        var body = text[(separator + "\n---\n".Length)..];
        return new ParsedStationCommunicationArtifact(document, body);
    }

    /// <summary>
    /// Every failed rule is collected before throwing, so one exception reports all problems joined
    /// by newlines.
    /// </summary>
    public static void Validate(StationCommunicationArtifactDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var errors = new List<string>();
        if (document.SchemaVersion != 1) errors.Add($"Unsupported communication artifact schemaVersion '{document.SchemaVersion}'.");
        if (!Guid.TryParse(document.ArtifactId, out _)) errors.Add("artifactId must be a GUID.");
        if (!Guid.TryParse(document.StationId, out _)) errors.Add("stationId must be a GUID.");
        if (!StationCommunicationTarget.IsValid(document.Target))
            errors.Add($"target '{document.Target}' is invalid; expected vision, specification or code.");
        if (!StationCommunicationProcessing.IsValid(document.Processing))
            errors.Add($"processing '{document.Processing}' is invalid; expected transcript, light_polish, refine or generate.");
        if (!StationCommunicationSourceKind.IsValid(document.SourceKind))
            errors.Add($"sourceKind '{document.SourceKind}' is invalid; expected text, speech or agent.");
        if (!string.IsNullOrWhiteSpace(document.BasedOnArtifactId) && !Guid.TryParse(document.BasedOnArtifactId, out _))
            errors.Add("basedOnArtifactId must be empty or a GUID.");
        // Parsing uses the current culture, and only success is checked. The value is not
        // rewritten.
        if (!DateTimeOffset.TryParse(document.CreatedAtUtc, null, DateTimeStyles.RoundtripKind, out _))
            errors.Add("createdAtUtc must be an ISO-8601 timestamp.");
        if (!DateTimeOffset.TryParse(document.UpdatedAtUtc, null, DateTimeStyles.RoundtripKind, out _))
            errors.Add("updatedAtUtc must be an ISO-8601 timestamp.");
        if (errors.Count > 0) throw new StationCommunicationArtifactException(string.Join(Environment.NewLine, errors));
    }

    /// <summary>
    /// Trims, turns spaces into underscores and lowercases. For validated tokens this only changes
    /// letter case.
    /// </summary>
    private static string NormalizeToken(string value) =>
        value.Trim().Replace(' ', '_').ToLowerInvariant();
}
