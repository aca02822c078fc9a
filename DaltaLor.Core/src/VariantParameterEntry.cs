/*
 * Models one parameter record of a variant for System.Text.Json, with the JSON property names
 * fixed by attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public sealed class VariantParameterEntry
{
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

    [JsonPropertyName("parameterType")]
    public string ParameterType { get; init; } = string.Empty;

    [JsonPropertyName("access")]
    public string Access { get; init; } = string.Empty;

    [JsonPropertyName("semanticLabel")]
    public string SemanticLabel { get; init; } = string.Empty;

    [JsonPropertyName("unit")]
    public string Unit { get; init; } = string.Empty;

    /// <summary>
    /// Tags default to an empty list and strings to empty, so a JSON object without these keys
    /// still gives non-null members.
    /// </summary>
    [JsonPropertyName("tags")]
    public List<string> Tags { get; init; } = new();

    /// <summary>
    /// Value stays a raw JsonElement so a value of any JSON type can be kept; it is null when the
    /// key is absent.
    /// </summary>
    [JsonPropertyName("value")]
    public JsonElement? Value { get; init; }
}
