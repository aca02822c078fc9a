/*
 * Defines the string vocabularies and JSON document shapes of the local agent mailbox. Each
 * vocabulary class pairs constants with IsValid checks that ignore case.
 * AgentMailboxTransport.ParseExact is the only member that also returns a canonical lowercase
 * value. The request and response documents map each property to a fixed camelCase JSON name
 * through JsonPropertyName. Their defaults come from those constants, so a newly constructed
 * request is pending, manual_files and markdown.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// Explicit state vocabularies for visible request and response artifacts.
/// </summary>
public static class AgentMailboxSessionStatus
{
    public const string Pending = "pending";
    public const string Dispatched = "dispatched";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string Expired = "expired";

    /// <summary>
    /// Four of the six session states are terminal; only pending and dispatched are not.
    /// </summary>
    public static bool IsTerminal(string value)
    {
        return value.Equals(Completed, StringComparison.OrdinalIgnoreCase)
            || value.Equals(Failed, StringComparison.OrdinalIgnoreCase)
            || value.Equals(Cancelled, StringComparison.OrdinalIgnoreCase)
            || value.Equals(Expired, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: 'Dispatched' and 'EXPIRED' are valid, while any other string, including an empty
    /// one, is not.
    /// </summary>
    public static bool IsValid(string value)
    {
        return value.Equals(Pending, StringComparison.OrdinalIgnoreCase)
            || value.Equals(Dispatched, StringComparison.OrdinalIgnoreCase)
            || IsTerminal(value);
    }
}

/// <summary>
/// Response statuses are exactly the terminal session states, so IsValid rejects pending and
/// dispatched.
/// </summary>
public static class AgentMailboxResponseStatus
{
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string Expired = "expired";

    public static bool IsValid(string value)
    {
        return value.Equals(Completed, StringComparison.OrdinalIgnoreCase)
            || value.Equals(Failed, StringComparison.OrdinalIgnoreCase)
            || value.Equals(Cancelled, StringComparison.OrdinalIgnoreCase)
            || value.Equals(Expired, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Verified transport selected for one already written visible request.
/// </summary>
public static class AgentMailboxTransport
{
    public const string ManualFiles = "manual_files";
    public const string Acp = "acp";

    /// <summary>
    /// Accepts only the two verified transports. The caller must not replace an
    /// invalid value with a different model or vendor.
    /// </summary>
    public static string ParseExact(string? value)
    {
        // Null becomes empty and is rejected. Otherwise the value is trimmed and lowercased with
        // the invariant culture, so ' ACP ' returns 'acp'.
        string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();

        if (!IsValid(normalized))
        {
            // The message quotes the raw input, not the normalized form, so the caller sees
            // exactly what was supplied.
            throw new AgentMailboxException(
                "Unsupported agent adapter '" + value +
                "'. Use manual_files or acp. No fallback was selected.");
        }

        return normalized;
    }

    public static bool IsValid(string value)
    {
        return value.Equals(ManualFiles, StringComparison.OrdinalIgnoreCase)
            || value.Equals(Acp, StringComparison.OrdinalIgnoreCase);
    }
}

public static class AgentMailboxExpectedResponseType
{
    public const string Markdown = "markdown";
    public const string ProjectVisionCandidate = "project_vision_candidate";
    public const string StationVisionCandidate = "station_vision_candidate";
    public const string StationCodeCandidate = "station_code_candidate";

    /// <summary>
    /// There are four response types, and markdown is the default in both documents.
    /// </summary>
    public static bool IsValid(string value)
    {
        return value.Equals(Markdown, StringComparison.OrdinalIgnoreCase)
            || value.Equals(ProjectVisionCandidate, StringComparison.OrdinalIgnoreCase)
            || value.Equals(StationVisionCandidate, StringComparison.OrdinalIgnoreCase)
            || value.Equals(StationCodeCandidate, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the two Station candidate types need a Station ID; markdown and project vision
    /// candidates do not.
    /// </summary>
    public static bool RequiresStationId(string value)
    {
        return value.Equals(StationVisionCandidate, StringComparison.OrdinalIgnoreCase)
            || value.Equals(StationCodeCandidate, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Request side of the versioned local mailbox schema.
/// </summary>
public sealed class AgentMailboxRequestDocument
{
    /// <summary>
    /// Schema and protocol versions default to 1 and '1.0'. messageType tells a request apart from
    /// a response that shares these header fields.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("protocolVersion")]
    public string ProtocolVersion { get; init; } = "1.0";

    [JsonPropertyName("messageType")]
    public string MessageType { get; init; } = "request";

    [JsonPropertyName("requestId")]
    public string RequestId { get; init; } = string.Empty;

    [JsonPropertyName("projectId")]
    public string ProjectId { get; init; } = string.Empty;

    [JsonPropertyName("stationId")]
    public string StationId { get; init; } = string.Empty;

    [JsonPropertyName("sourceComponent")]
    public string SourceComponent { get; init; } = string.Empty;

    [JsonPropertyName("action")]
    public string Action { get; init; } = string.Empty;

    /// <summary>
    /// Character counts and SHA-256 fields are kept separately for the user prompt and the
    /// effective context.
    /// </summary>
    [JsonPropertyName("userPromptCharacters")]
    public int UserPromptCharacters { get; init; }

    [JsonPropertyName("effectiveContextCharacters")]
    public int EffectiveContextCharacters { get; init; }

    /// <summary>
    /// Timestamps are stored as strings, and this type does not parse or validate their format.
    /// </summary>
    [JsonPropertyName("createdAtUtc")]
    public string CreatedAtUtc { get; init; } = string.Empty;

    [JsonPropertyName("expiresAtUtc")]
    public string ExpiresAtUtc { get; init; } = string.Empty;

    /// <summary>
    /// Status, transport and response type are plain strings. Nothing in these documents checks
    /// them against the vocabularies above, so callers must use the IsValid methods.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = AgentMailboxSessionStatus.Pending;

    [JsonPropertyName("transportHint")]
    public string TransportHint { get; init; } = AgentMailboxTransport.ManualFiles;

    [JsonPropertyName("expectedResponseType")]
    public string ExpectedResponseType { get; init; } = AgentMailboxExpectedResponseType.Markdown;

    [JsonPropertyName("userPromptSha256")]
    public string UserPromptSha256 { get; init; } = string.Empty;

    [JsonPropertyName("effectiveContextSha256")]
    public string EffectiveContextSha256 { get; init; } = string.Empty;

    [JsonPropertyName("sourceFingerprint")]
    public string SourceFingerprint { get; init; } = string.Empty;

    [JsonPropertyName("modelChannel")]
    public string ModelChannel { get; init; } = string.Empty;

    [JsonPropertyName("model")]
    public string Model { get; init; } = string.Empty;
}

/// <summary>
/// Response side of the same schema.
/// </summary>
public sealed class AgentMailboxResponseDocument
{
    /// <summary>
    /// Shares the request's header fields and versions. In place of prompt and context data, it
    /// records the completion time, agent name, error code, and content length and hash.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("protocolVersion")]
    public string ProtocolVersion { get; init; } = "1.0";

    [JsonPropertyName("messageType")]
    public string MessageType { get; init; } = "response";

    [JsonPropertyName("requestId")]
    public string RequestId { get; init; } = string.Empty;

    [JsonPropertyName("projectId")]
    public string ProjectId { get; init; } = string.Empty;

    [JsonPropertyName("stationId")]
    public string StationId { get; init; } = string.Empty;

    [JsonPropertyName("createdAtUtc")]
    public string CreatedAtUtc { get; init; } = string.Empty;

    [JsonPropertyName("completedAtUtc")]
    public string CompletedAtUtc { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to completed; errorCode stays empty unless it is set.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = AgentMailboxResponseStatus.Completed;

    [JsonPropertyName("responseType")]
    public string ResponseType { get; init; } = AgentMailboxExpectedResponseType.Markdown;

    [JsonPropertyName("agentName")]
    public string AgentName { get; init; } = string.Empty;

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; init; } = string.Empty;

    [JsonPropertyName("contentCharacters")]
    public int ContentCharacters { get; init; }

    [JsonPropertyName("contentSha256")]
    public string ContentSha256 { get; init; } = string.Empty;
}
