/*
 * JSON shape of a station definition. By default it has schema version 1, local_sync mode, trusted
 * local code and empty parameter lists. The execution and compute blocks are left out of written
 * JSON when they are null.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public sealed class StationDefinition
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("fileVersion")]
    public string FileVersion { get; init; } = "1.0";

    [JsonPropertyName("stationId")]
    public string StationId { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("nickname")]
    public string Nickname { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;

    [JsonPropertyName("executionMode")]
    public string ExecutionMode { get; init; } = "local_sync";

    [JsonPropertyName("trustedLocalCode")]
    public bool TrustedLocalCode { get; init; } = true;

    /// <summary>
    /// StationComputeContract resolves the execution target from this together with ExecutionMode.
    /// </summary>
    [JsonPropertyName("execution")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StationExecutionSettings? Execution { get; init; }

    /// <summary>
    /// When null, StationComputeContract reports an error only if the execution target is
    /// local_compute.
    /// </summary>
    [JsonPropertyName("compute")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StationComputeSettings? Compute { get; init; }

    [JsonPropertyName("status")]
    public StationStatus Status { get; init; } = new();

    /// <summary>
    /// StationComputeContract looks up compute inputs here by id, ignoring case, and looks up the
    /// geometry output in Outputs.
    /// </summary>
    [JsonPropertyName("inputs")]
    public List<StationParameterDefinition> Inputs { get; init; } = [];

    [JsonPropertyName("outputs")]
    public List<StationParameterDefinition> Outputs { get; init; } = [];
}
