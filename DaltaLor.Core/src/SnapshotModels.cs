/*
 * Data types for snapshots: the request a caller fills in to create one, and the definition stored
 * as JSON with an explicit camelCase name on every property. The definition carries the checklist,
 * a change summary against an earlier snapshot and a list of files with length and SHA-256. All
 * properties are init-only. Strings default to empty and lists and nested objects to new
 * instances, so a property missing from the JSON keeps that default instead of becoming null.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public sealed record SnapshotCreationRequest(
    SnapshotCategory Category,
    string Description,
    string PluginVersion,
    SnapshotChecklist Checklist);

/// <summary>
/// All three checks default to false.
/// </summary>
public sealed class SnapshotChecklist
{
    [JsonPropertyName("geometryChecked")]
    public bool GeometryChecked { get; init; }

    [JsonPropertyName("inputsValidated")]
    public bool InputsValidated { get; init; }

    [JsonPropertyName("fabricationParametersChecked")]
    public bool FabricationParametersChecked { get; init; }
}

public sealed class SnapshotDefinition
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("snapshotId")]
    public string SnapshotId { get; init; } = string.Empty;

    /// <summary>
    /// The definition stores the category as a string, while the request carries a SnapshotCategory
    /// value.
    /// </summary>
    [JsonPropertyName("category")]
    public string Category { get; init; } = string.Empty;

    [JsonPropertyName("categoryDisplayName")]
    public string CategoryDisplayName { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;

    [JsonPropertyName("createdAtUtc")]
    public string CreatedAtUtc { get; init; } = string.Empty;

    [JsonPropertyName("pluginVersion")]
    public string PluginVersion { get; init; } = string.Empty;

    [JsonPropertyName("sourceProjectId")]
    public string SourceProjectId { get; init; } = string.Empty;

    [JsonPropertyName("sourceProjectName")]
    public string SourceProjectName { get; init; } = string.Empty;

    [JsonPropertyName("sourceGrasshopperDocumentPath")]
    public string SourceGrasshopperDocumentPath { get; init; } = string.Empty;

    [JsonPropertyName("sourceGrasshopperDocumentFileName")]
    public string SourceGrasshopperDocumentFileName { get; init; } = string.Empty;

    [JsonPropertyName("protectionLevel")]
    public string ProtectionLevel { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to false.
    /// </summary>
    [JsonPropertyName("overwriteAllowed")]
    public bool OverwriteAllowed { get; init; }

    [JsonPropertyName("checklist")]
    public SnapshotChecklist Checklist { get; init; } = new();

    [JsonPropertyName("changeSummary")]
    public SnapshotChangeSummary ChangeSummary { get; init; } = new();

    [JsonPropertyName("files")]
    public List<SnapshotFileEntry> Files { get; init; } = [];
}

public sealed class SnapshotChangeSummary
{
    /// <summary>
    /// The three lists name the files added, removed or changed relative to the snapshot given by
    /// ComparedToSnapshotId.
    /// </summary>
    [JsonPropertyName("comparedToSnapshotId")]
    public string ComparedToSnapshotId { get; init; } = string.Empty;

    [JsonPropertyName("addedFiles")]
    public List<string> AddedFiles { get; init; } = [];

    [JsonPropertyName("removedFiles")]
    public List<string> RemovedFiles { get; init; } = [];

    [JsonPropertyName("changedFiles")]
    public List<string> ChangedFiles { get; init; } = [];
}

/// <summary>
/// One stored file, identified by its path relative to the snapshot, with its length and SHA-256
/// hex string.
/// </summary>
public sealed class SnapshotFileEntry
{
    [JsonPropertyName("relativePath")]
    public string RelativePath { get; init; } = string.Empty;

    [JsonPropertyName("length")]
    public long Length { get; init; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;
}
