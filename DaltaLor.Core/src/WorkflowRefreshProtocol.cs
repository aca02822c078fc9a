/*
 * Shared names and limits for agent knowledge routing and mailbox exchange. It holds string
 * constants for routes, message types and request status, enums for knowledge task kinds and AI
 * Station actions, and the numeric protocol limits.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaltaLor.Core;

public static class AgentKnowledgeRoute
{
    public const string AiStationVision = "ai_station_vision";
    public const string AiStationCode = "ai_station_code";
    public const string AiStationDebug = "ai_station_debug";
}

public enum AgentKnowledgeTaskKind
{
    Vision,
    Code,
    Debug,
}

public static class AgentMailboxMessageType
{
    public const string Request = "request";
    public const string Response = "response";
}

public static class AgentMailboxProtocol
{
    public const int SchemaVersion = 1;
    public const string ProtocolVersion = "1.0";
    /// <summary>
    /// The prompt, context and response limits count characters, while MaximumFileBytes counts
    /// bytes; 1,500,000 bytes is about 1.43 MiB.
    /// </summary>
    public const int MaximumPromptCharacters = 32_000;
    public const int MaximumContextCharacters = 192_000;
    public const int MaximumResponseCharacters = 500_000;
    public const long MaximumFileBytes = 1_500_000;
}

public static class AgentMailboxRequestStatus
{
    public const string Pending = "pending";
}

public enum AiStationAction
{
    RawVision,
    PolishVision,
    GenerateCode,
    VisionToCode,
    DebugCode,
}
