/*
 * Defines the JSON model of a project parameter-set file, with a document header and a list of
 * per-parameter entries, plus the result records that report per-entry outcomes of refresh and
 * apply operations. JsonPropertyName attributes fix the camel-case property names on disk. A
 * refresh result also sums its entry states into refreshed and conflict counts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// Offers a message-only constructor and one that keeps the underlying failure as InnerException.
/// </summary>
public sealed class ProjectManifestException : Exception
{
    public ProjectManifestException(string message) : base(message)
    {
    }

    public ProjectManifestException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

public sealed class ProjectParameterSetDocument
{
    /// <summary>
    /// The initializers take effect when a property is missing from the JSON: schema version 1,
    /// file version "1.0", empty strings and an empty entry list.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("fileVersion")]
    public string FileVersion { get; init; } = "1.0";

    [JsonPropertyName("projectId")]
    public string ProjectId { get; init; } = string.Empty;

    [JsonPropertyName("projectName")]
    public string ProjectName { get; init; } = string.Empty;

    [JsonPropertyName("capturedAtUtc")]
    public string CapturedAtUtc { get; init; } = string.Empty;

    [JsonPropertyName("entries")]
    public List<ProjectParameterSetEntry> Entries { get; init; } = new();
}

public sealed class ProjectParameterSetEntry
{
    [JsonPropertyName("key")]
    public string Key { get; init; } = string.Empty;

    [JsonPropertyName("instanceId")]
    public string InstanceId { get; init; } = string.Empty;

    [JsonPropertyName("stationId")]
    public string StationId { get; init; } = string.Empty;

    [JsonPropertyName("stationName")]
    public string StationName { get; init; } = string.Empty;

    [JsonPropertyName("parameterId")]
    public string ParameterId { get; init; } = string.Empty;

    [JsonPropertyName("parameterName")]
    public string ParameterName { get; init; } = string.Empty;

    [JsonPropertyName("semanticLabel")]
    public string SemanticLabel { get; init; } = string.Empty;

    [JsonPropertyName("parameterType")]
    public string ParameterType { get; init; } = string.Empty;

    [JsonPropertyName("access")]
    public string Access { get; init; } = string.Empty;

    [JsonPropertyName("unit")]
    public string Unit { get; init; } = string.Empty;

    /// <summary>
    /// An entry with no "enabled" property counts as enabled.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Both values are held as raw JsonElement, so any JSON kind can be stored. Each is null when
    /// the property is absent.
    /// </summary>
    [JsonPropertyName("baseValue")]
    public JsonElement? BaseValue { get; init; }

    [JsonPropertyName("value")]
    public JsonElement? Value { get; init; }

    [JsonPropertyName("sourceKind")]
    public string SourceKind { get; init; } = string.Empty;
}

public sealed record ProjectParameterSetRefreshEntry(
    string Key,
    ProjectParameterSetRefreshState State,
    string Message
);

public sealed record ProjectParameterSetRefreshResult(
    string FilePath,
    ProjectParameterSetDocument Document,
    IReadOnlyList<ProjectParameterSetRefreshEntry> Entries)
{
    /// <summary>
    /// Refreshed, BaseValueAdded and StatusUpdated all count as refreshed. Conflict is counted on
    /// its own, and any other state falls in neither count.
    /// </summary>
    public int RefreshedCount => Entries.Count(entry => entry.State is
        ProjectParameterSetRefreshState.Refreshed or
        ProjectParameterSetRefreshState.BaseValueAdded or
        ProjectParameterSetRefreshState.StatusUpdated);

    public int ConflictCount => Entries.Count(entry => entry.State == ProjectParameterSetRefreshState.Conflict);
}

public sealed record ProjectParameterSetApplyEntry(
    string Key,
    ProjectParameterSetApplyState State,
    string Message
);
