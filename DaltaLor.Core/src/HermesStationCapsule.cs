/*
 * Immutable records describe a station's connector interface and bundle an edit request for one
 * station file, with source hashes, criteria and a created/expires window.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public sealed record HermesStationConnectorContract(
    string Direction,
    int Order,
    string Id,
    string Type,
    string Access);

/// <summary>
/// The last two parameters have defaults, so callers may omit ActiveSourceSha256 and
/// ActiveInterface, which are then an empty string and null.
/// </summary>
public sealed record HermesStationEditCapsule(
    string Schema,
    string CapsuleId,
    string ProjectId,
    string ProjectName,
    string StationId,
    string StationFilePath,
    string SourceSha256,
    string HumanTask,
    string WriteMode,
    IReadOnlyList<HermesStationConnectorContract> Interface,
    IReadOnlyList<string> SuccessCriteria,
    IReadOnlyList<string> RelevantStationContextCalls,
    IReadOnlyList<string> RelevantKnowledge,
    string CompletionRule,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ExpiresUtc,
    string ActiveSourceSha256 = "",
    IReadOnlyList<HermesStationConnectorContract>? ActiveInterface = null);

/// <summary>
/// Carries the same connector contract list as the edit capsule.
/// </summary>
public sealed record HermesProjectStationCapsule(
    string InstanceId,
    string StationId,
    string DisplayName,
    string StationFilePath,
    string SourceSha256,
    IReadOnlyList<HermesStationConnectorContract> Interface);
