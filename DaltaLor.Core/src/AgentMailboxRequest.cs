/*
 * Immutable records carry an agent mailbox exchange: the inputs for creating a request, including
 * its lifetime; the request and response, each paired with its document and text; and the results
 * of creating and accepting. A dedicated exception type reports failures in this area.
 */
using System;

namespace DaltaLor.Core;

public sealed record AgentMailboxRequest(
    AgentMailboxRequestDocument Document,
    string UserPrompt,
    string EffectiveContext);

public sealed record AgentMailboxResponse(
    AgentMailboxResponseDocument Document,
    string Content);

public sealed record AgentMailboxCreateRequest(
    string ProjectId,
    string StationId,
    string SourceComponent,
    string Action,
    string UserPrompt,
    string EffectiveContext,
    string ExpectedResponseType,
    string Transport,
    TimeSpan Lifetime)
{
    /// <summary>
    /// These optional values are set with object initializers and stay empty, not null, when left
    /// out.
    /// </summary>
    public string SourceFingerprint { get; init; } = string.Empty;
    public string ModelChannel { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
}

public sealed record AgentMailboxCreateResult(
    AgentMailboxRequest Request,
    AgentMailboxSessionDocument Session,
    string RequestPath,
    string SessionPath);

/// <summary>
/// Accepted and Duplicate are separate flags, so one result can carry both alongside its message.
/// </summary>
public sealed record AgentMailboxAcceptResult(
    bool Accepted,
    bool Duplicate,
    string Message,
    AgentMailboxResponse Response,
    AgentMailboxSessionDocument Session,
    string SourcePath);

public sealed class AgentMailboxException : Exception
{
    public AgentMailboxException(string message)
        : base(message)
    {
    }

    public AgentMailboxException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
