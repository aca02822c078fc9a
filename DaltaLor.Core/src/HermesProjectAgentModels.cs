namespace DaltaLor.Core;

/// <summary>
/// A typed project operation requested by the local Hermes runtime.
/// </summary>
public sealed record HermesProjectAgentAction(
    string Action,
    string? Path,
    string? Query,
    string? Content,
    string? ExpectedSha256,
    string Message);

/// <summary>
/// A project action waiting for approval. It becomes invalid after ExpiresUtc, and ContentSha256
/// identifies the exact content that was approved.
/// </summary>
public sealed record HermesProjectPendingAction(
    string ApprovalId,
    string Action,
    string RelativePath,
    string? Query,
    string ContentSha256,
    string Display,
    string? Diff,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ExpiresUtc);
