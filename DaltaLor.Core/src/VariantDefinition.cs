/*
 * Defines the JSON shape of a variant: metadata strings plus a list of parameter entries, with
 * camelCase names fixed by attributes. Missing fields fall back to schema 1, file version "1.0",
 * empty strings and an empty list.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public sealed class VariantDefinition
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("fileVersion")]
    public string FileVersion { get; init; } = "1.0";

    [JsonPropertyName("variantId")]
    public string VariantId { get; init; } = string.Empty;

    [JsonPropertyName("variantName")]
    public string VariantName { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;

    [JsonPropertyName("createdAtUtc")]
    public string CreatedAtUtc { get; init; } = string.Empty;

    [JsonPropertyName("sourceProjectId")]
    public string SourceProjectId { get; init; } = string.Empty;

    [JsonPropertyName("sourceProjectName")]
    public string SourceProjectName { get; init; } = string.Empty;

    [JsonPropertyName("entries")]
    public List<VariantParameterEntry> Entries { get; init; } = new();
}
