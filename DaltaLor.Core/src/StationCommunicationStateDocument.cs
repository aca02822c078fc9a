/*
 * Holds a station's communication state as JSON with fixed property names: station ID and name, an
 * update timestamp, and the current stage references, which start as an empty list rather than
 * null.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public sealed class StationCommunicationStateDocument
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; } = 1;
    [JsonPropertyName("fileVersion")] public string FileVersion { get; init; } = "1.0";
    [JsonPropertyName("stationId")] public string StationId { get; init; } = string.Empty;
    [JsonPropertyName("stationName")] public string StationName { get; init; } = string.Empty;
    [JsonPropertyName("updatedAtUtc")] public string UpdatedAtUtc { get; init; } = string.Empty;
    [JsonPropertyName("currentStages")] public List<StationCommunicationStageReference> CurrentStages { get; init; } = [];
}
