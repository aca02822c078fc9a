/*
 * A session record for JSON serialization. Its JsonPropertyName attributes fix the camelCase keys,
 * so any naming policy set on the serializer does not change them. Every property is init-only
 * with a non-null default.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public sealed class AgentMailboxSessionDocument
{
    /// <summary>
    /// When these are left unset, the schema version is 1 and the protocol version is "1.0".
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("protocolVersion")]
    public string ProtocolVersion { get; init; } = "1.0";

    [JsonPropertyName("requestId")]
    public string RequestId { get; init; } = string.Empty;

    [JsonPropertyName("projectId")]
    public string ProjectId { get; init; } = string.Empty;

    [JsonPropertyName("stationId")]
    public string StationId { get; init; } = string.Empty;

    /// <summary>
    /// A new session has the status pending until another value is set.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "pending";

    /// <summary>
    /// The transport defaults to manual_files when none is given.
    /// </summary>
    [JsonPropertyName("transport")]
    public string Transport { get; init; } = "manual_files";

    [JsonPropertyName("requestPath")]
    public string RequestPath { get; init; } = string.Empty;

    [JsonPropertyName("responsePath")]
    public string ResponsePath { get; init; } = string.Empty;

    [JsonPropertyName("responseSha256")]
    public string ResponseSha256 { get; init; } = string.Empty;

    [JsonPropertyName("createdAtUtc")]
    public string CreatedAtUtc { get; init; } = string.Empty;

    [JsonPropertyName("updatedAtUtc")]
    public string UpdatedAtUtc { get; init; } = string.Empty;

    [JsonPropertyName("error")]
    public string Error { get; init; } = string.Empty;
}
