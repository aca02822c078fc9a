/*
 * Defines the JSON shape of a project manifest: project identity and its Grasshopper document,
 * execution defaults, and lists of station, parameter and variant entries, where each parameter
 * can carry options. Property names are pinned with JsonPropertyName, and each initializer is the
 * value kept when the JSON omits that property, so the lists stay non-null when absent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public sealed class ProjectManifest
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// FileVersion is a string separate from the integer SchemaVersion and reads as 1.0 when
    /// absent.
    /// </summary>
    [JsonPropertyName("fileVersion")]
    public string FileVersion { get; init; } = "1.0";

    [JsonPropertyName("projectId")]
    public string ProjectId { get; init; } = string.Empty;

    [JsonPropertyName("projectName")]
    public string ProjectName { get; init; } = string.Empty;

    [JsonPropertyName("grasshopperDocumentFileName")]
    public string GrasshopperDocumentFileName { get; init; } = string.Empty;

    [JsonPropertyName("grasshopperDocumentPath")]
    public string GrasshopperDocumentPath { get; init; } = string.Empty;

    /// <summary>
    /// Timestamps are plain strings, so their format is not checked when the manifest is read.
    /// </summary>
    [JsonPropertyName("createdAtUtc")]
    public string CreatedAtUtc { get; init; } = string.Empty;

    [JsonPropertyName("lastSyncedAtUtc")]
    public string LastSyncedAtUtc { get; init; } = string.Empty;

    /// <summary>
    /// The mode string has its own default while the nullable DefaultExecution settings stay null
    /// when absent; the two are set independently.
    /// </summary>
    [JsonPropertyName("defaultExecutionMode")]
    public string DefaultExecutionMode { get; init; } = "local_sync";

    [JsonPropertyName("defaultExecution")]
    public StationExecutionSettings? DefaultExecution { get; init; }

    /// <summary>
    /// Reads as true when the manifest omits it, not false.
    /// </summary>
    [JsonPropertyName("trustedLocalCodeDefault")]
    public bool TrustedLocalCodeDefault { get; init; } = true;

    [JsonPropertyName("notes")]
    public string Notes { get; init; } = string.Empty;

    [JsonPropertyName("stations")]
    public List<ProjectStationManifestEntry> Stations { get; init; } = [];

    [JsonPropertyName("parameters")]
    public List<ProjectParameterManifestEntry> Parameters { get; init; } = [];

    [JsonPropertyName("variants")]
    public List<ProjectVariantManifestEntry> Variants { get; init; } = [];
}

public sealed class ProjectStationManifestEntry
{
    [JsonPropertyName("instanceId")]
    public string InstanceId { get; init; } = string.Empty;

    [JsonPropertyName("stationId")]
    public string StationId { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("nickname")]
    public string Nickname { get; init; } = string.Empty;

    [JsonPropertyName("stationDirectory")]
    public string StationDirectory { get; init; } = string.Empty;

    /// <summary>
    /// ProjectChangeTracker.Inspect reports NeedsAmendment when this is blank and Missing when no
    /// file exists at it.
    /// </summary>
    [JsonPropertyName("stationFilePath")]
    public string StationFilePath { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the manifest's own FileVersion, this one reads as empty when absent.
    /// </summary>
    [JsonPropertyName("fileVersion")]
    public string FileVersion { get; init; } = string.Empty;

    [JsonPropertyName("lastSeenAtUtc")]
    public string LastSeenAtUtc { get; init; } = string.Empty;

    /// <summary>
    /// Inspect compares this, ignoring case, with a fresh SHA-256 of StationFilePath; a value
    /// rejected by IsValidSha256 reports Unavailable.
    /// </summary>
    [JsonPropertyName("stationContentSha256")]
    public string StationContentSha256 { get; init; } = string.Empty;
}

public sealed class ProjectParameterManifestEntry
{
    [JsonPropertyName("instanceId")]
    public string InstanceId { get; init; } = string.Empty;

    [JsonPropertyName("stationId")]
    public string StationId { get; init; } = string.Empty;

    [JsonPropertyName("stationName")]
    public string StationName { get; init; } = string.Empty;

    [JsonPropertyName("parameterId")]
    public string ParameterId { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("nickname")]
    public string Nickname { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;

    [JsonPropertyName("semanticLabel")]
    public string SemanticLabel { get; init; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("access")]
    public string Access { get; init; } = string.Empty;

    [JsonPropertyName("unit")]
    public string Unit { get; init; } = string.Empty;

    [JsonPropertyName("tags")]
    public List<string> Tags { get; init; } = [];

    /// <summary>
    /// Holds plain strings; nothing here checks that they name existing parameters.
    /// </summary>
    [JsonPropertyName("dependsOn")]
    public List<string> DependsOn { get; init; } = [];

    [JsonPropertyName("uiHint")]
    public string UiHint { get; init; } = string.Empty;

    [JsonPropertyName("options")]
    public List<ProjectParameterOptionManifestEntry> Options { get; init; } = [];

    /// <summary>
    /// Min, Max, Step and DefaultValue stay raw JsonElement values, so a number, string or other
    /// JSON value passes through without conversion; each stays null when the property is absent.
    /// </summary>
    [JsonPropertyName("min")]
    public JsonElement? Min { get; init; }

    [JsonPropertyName("max")]
    public JsonElement? Max { get; init; }

    [JsonPropertyName("step")]
    public JsonElement? Step { get; init; }

    [JsonPropertyName("defaultValue")]
    public JsonElement? DefaultValue { get; init; }

    /// <summary>
    /// Reads as station_default when absent.
    /// </summary>
    [JsonPropertyName("valueSource")]
    public string ValueSource { get; init; } = "station_default";
}

public sealed class ProjectParameterOptionManifestEntry
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; init; } = string.Empty;

    [JsonPropertyName("value")]
    public JsonElement? Value { get; init; }
}

public sealed class ProjectVariantManifestEntry
{
    [JsonPropertyName("variantId")]
    public string VariantId { get; init; } = string.Empty;

    [JsonPropertyName("variantName")]
    public string VariantName { get; init; } = string.Empty;

    [JsonPropertyName("variantFilePath")]
    public string VariantFilePath { get; init; } = string.Empty;

    /// <summary>
    /// A stored number that reads as 0 when absent; nothing here counts the variant file's entries.
    /// </summary>
    [JsonPropertyName("entryCount")]
    public int EntryCount { get; init; }

    [JsonPropertyName("createdAtUtc")]
    public string CreatedAtUtc { get; init; } = string.Empty;
}
