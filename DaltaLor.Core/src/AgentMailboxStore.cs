using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// Visible request/response files of the project mailbox. A request or response is one Markdown file
/// that starts with a <c>---json</c> envelope block; the session JSON under <c>sessions/</c> is the only
/// mutable state.
/// </summary>
public static class AgentMailboxStore
{
    private const string RequestSuffix = ".request.md";
    private const string ResponseSuffix = ".response.md";
    private const string PromptHeading = "\n## User prompt\n\n";
    private const string ContextHeading = "\n\n## Effective context\n\n";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static AgentMailboxWorkspace Ensure(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var root = Path.GetFullPath(layout.RootDirectory);
        var agent = Path.Combine(root, AgentProjectWorkspaceStore.AgentDirectoryName);
        var mailbox = Path.Combine(agent, "mailbox");
        var workspace = new AgentMailboxWorkspace(root, agent, mailbox, Path.Combine(mailbox, "inbox"), Path.Combine(mailbox, "outbox"),
            Path.Combine(mailbox, "archive"), Path.Combine(mailbox, "sessions"), Path.Combine(mailbox, "README.md"), Path.Combine(agent, "MAILBOX_PROTOCOL.md"));
        try
        {
            foreach (var directory in new[] { workspace.InboxDirectory, workspace.OutboxDirectory, workspace.ArchiveDirectory, workspace.SessionsDirectory })
                Directory.CreateDirectory(directory);
            WriteIfChanged(workspace.ReadmeFilePath, Readme);
            WriteIfChanged(workspace.ProtocolFilePath, Protocol);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new AgentMailboxException("Agent mailbox could not be prepared: " + exception.Message, exception);
        }
        return workspace;
    }

    /// <summary>Writes one immutable pending request and its session.</summary>
    public static AgentMailboxCreateResult Create(AgentMailboxWorkspace workspace, AgentMailboxCreateRequest create)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(create);
        var prompt = Normalize(create.UserPrompt);
        var context = Normalize(create.EffectiveContext);
        if (string.IsNullOrWhiteSpace(prompt) || prompt.Length > AgentMailboxProtocol.MaximumPromptCharacters)
            throw new AgentMailboxException($"Mailbox prompt must contain 1 to {AgentMailboxProtocol.MaximumPromptCharacters} characters.");
        if (context.Length > AgentMailboxProtocol.MaximumContextCharacters)
            throw new AgentMailboxException($"Mailbox context exceeds {AgentMailboxProtocol.MaximumContextCharacters} characters.");
        if (!AgentMailboxExpectedResponseType.IsValid(create.ExpectedResponseType))
            throw new AgentMailboxException("Unsupported expected response type '" + create.ExpectedResponseType + "'.");
        if (AgentMailboxExpectedResponseType.RequiresStationId(create.ExpectedResponseType) && string.IsNullOrWhiteSpace(create.StationId))
            throw new AgentMailboxException("A Station candidate request needs a Station ID.");
        if (create.Lifetime <= TimeSpan.Zero || create.Lifetime > TimeSpan.FromDays(7))
            throw new AgentMailboxException("Mailbox request lifetime must be greater than zero and at most seven days.");
        var id = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var document = new AgentMailboxRequestDocument
        {
            RequestId = id.ToString("D"), ProjectId = create.ProjectId, StationId = create.StationId,
            SourceComponent = create.SourceComponent, Action = create.Action,
            UserPromptCharacters = prompt.Length, EffectiveContextCharacters = context.Length,
            CreatedAtUtc = now.ToString("O"), ExpiresAtUtc = now.Add(create.Lifetime).ToString("O"),
            TransportHint = AgentMailboxTransport.ParseExact(create.Transport),
            ExpectedResponseType = create.ExpectedResponseType.Trim().ToLowerInvariant(),
            UserPromptSha256 = Sha256(prompt), EffectiveContextSha256 = Sha256(context),
            SourceFingerprint = create.SourceFingerprint, ModelChannel = create.ModelChannel, Model = create.Model
        };
        var requestPath = Path.Combine(workspace.InboxDirectory, document.RequestId + RequestSuffix);
        WriteAtomic(requestPath, Envelope(document) + PromptHeading + prompt + ContextHeading + context + "\n", overwrite: false);
        var session = new AgentMailboxSessionDocument
        {
            RequestId = document.RequestId, ProjectId = document.ProjectId, StationId = document.StationId,
            Transport = document.TransportHint, RequestPath = Relative(workspace, requestPath),
            ResponsePath = Relative(workspace, GetResponsePath(workspace.OutboxDirectory, id)),
            CreatedAtUtc = document.CreatedAtUtc, UpdatedAtUtc = document.CreatedAtUtc
        };
        SaveSession(workspace, session);
        return new AgentMailboxCreateResult(new AgentMailboxRequest(document, prompt, context), session, requestPath, GetSessionPath(workspace, id));
    }

    public static AgentMailboxRequest LoadRequest(string requestPath)
    {
        var text = ReadBounded(requestPath);
        var (document, body) = ParseEnvelope<AgentMailboxRequestDocument>(text, requestPath);
        if (document.MessageType != AgentMailboxMessageType.Request || !Guid.TryParse(document.RequestId, out _)
            || !Path.GetFileName(requestPath).Equals(document.RequestId + RequestSuffix, StringComparison.OrdinalIgnoreCase))
            throw new AgentMailboxException("Mailbox request '" + Path.GetFileName(requestPath) + "' does not match its requestId.");
        var contextStart = PromptHeading.Length + document.UserPromptCharacters;
        if (!body.StartsWith(PromptHeading, StringComparison.Ordinal) || document.UserPromptCharacters < 0 || document.EffectiveContextCharacters < 0
            || body.Length < contextStart + ContextHeading.Length + document.EffectiveContextCharacters
            || string.CompareOrdinal(body, contextStart, ContextHeading, 0, ContextHeading.Length) != 0)
            throw new AgentMailboxException("Mailbox request body does not match its declared prompt/context lengths.");
        var prompt = body.Substring(PromptHeading.Length, document.UserPromptCharacters);
        var context = body.Substring(contextStart + ContextHeading.Length, document.EffectiveContextCharacters);
        if (!Sha256(prompt).Equals(document.UserPromptSha256, StringComparison.OrdinalIgnoreCase)
            || !Sha256(context).Equals(document.EffectiveContextSha256, StringComparison.OrdinalIgnoreCase))
            throw new AgentMailboxException("Mailbox request prompt/context hash mismatch; the request was changed after it was written.");
        return new AgentMailboxRequest(document, prompt, context);
    }

    public static string GetSessionPath(AgentMailboxWorkspace workspace, Guid requestId) =>
        Path.Combine(workspace.SessionsDirectory, requestId.ToString("N") + ".json");

    public static string GetResponsePath(string outboxDirectory, Guid requestId) =>
        Path.Combine(outboxDirectory, requestId.ToString("D") + ResponseSuffix);

    public static AgentMailboxSessionDocument LoadSession(AgentMailboxWorkspace workspace, Guid requestId)
    {
        var path = GetSessionPath(workspace, requestId);
        AgentMailboxSessionDocument? session;
        try { session = JsonSerializer.Deserialize<AgentMailboxSessionDocument>(ReadBounded(path)); }
        catch (JsonException exception) { throw new AgentMailboxException($"Mailbox session '{requestId:D}' is not valid JSON.", exception); }
        if (session is null || !Guid.TryParse(session.RequestId, out var stored) || stored != requestId || !AgentMailboxSessionStatus.IsValid(session.Status))
            throw new AgentMailboxException($"Mailbox session '{requestId:D}' does not match its request or has an unknown status.");
        return session;
    }

    public static AgentMailboxSessionDocument MarkDispatched(AgentMailboxWorkspace workspace, Guid requestId, string transport)
    {
        var session = LoadSession(workspace, requestId);
        if (!session.Status.Equals(AgentMailboxSessionStatus.Pending, StringComparison.OrdinalIgnoreCase))
            throw new AgentMailboxException($"Mailbox request '{requestId:D}' is '{session.Status}', not pending; it was not dispatched.");
        return SaveSession(workspace, Update(session, AgentMailboxSessionStatus.Dispatched, session.Error, AgentMailboxTransport.ParseExact(transport)));
    }

    /// <summary>Ends a non-terminal request as cancelled; a later response is then never accepted.</summary>
    public static AgentMailboxSessionDocument Cancel(AgentMailboxWorkspace workspace, Guid requestId, string reason)
    {
        var session = LoadSession(workspace, requestId);
        if (AgentMailboxSessionStatus.IsTerminal(session.Status))
            throw new AgentMailboxException($"Mailbox request '{requestId:D}' is already '{session.Status}'.");
        return SaveSession(workspace, Update(session, AgentMailboxSessionStatus.Cancelled, reason ?? string.Empty));
    }

    public static string CreateResponseText(AgentMailboxRequest request, string answer, string status, string agentName)
    {
        ArgumentNullException.ThrowIfNull(request);
        var content = Normalize(answer).Trim('\n');
        if (!AgentMailboxResponseStatus.IsValid(status ?? string.Empty))
            throw new AgentMailboxException("Unsupported mailbox response status '" + status + "'.");
        if (content.Length > AgentMailboxProtocol.MaximumResponseCharacters
            || (status!.Equals(AgentMailboxResponseStatus.Completed, StringComparison.OrdinalIgnoreCase) && content.Length == 0))
            throw new AgentMailboxException($"A completed mailbox response needs 1 to {AgentMailboxProtocol.MaximumResponseCharacters} characters.");
        var now = DateTimeOffset.UtcNow.ToString("O");
        var document = new AgentMailboxResponseDocument
        {
            RequestId = request.Document.RequestId, ProjectId = request.Document.ProjectId, StationId = request.Document.StationId,
            CreatedAtUtc = now, CompletedAtUtc = now, Status = status.Trim().ToLowerInvariant(),
            ResponseType = request.Document.ExpectedResponseType, AgentName = agentName ?? string.Empty,
            ContentCharacters = content.Length, ContentSha256 = Sha256(content)
        };
        return Envelope(document) + "\n" + content + "\n";
    }

    /// <summary>Checks one outbox file against its request and session and, when it is the first valid
    /// terminal answer, archives it once and records it in the session.</summary>
    internal static AgentMailboxAcceptResult Accept(AgentMailboxWorkspace workspace, string responsePath)
    {
        var name = Path.GetFileName(responsePath);
        if (!name.EndsWith(ResponseSuffix, StringComparison.OrdinalIgnoreCase) || !Guid.TryParse(name[..^ResponseSuffix.Length], out var requestId))
            return Rejected("Response file name is not <request-id>" + ResponseSuffix + ".", responsePath);
        try
        {
            var text = ReadBounded(responsePath);
            var fileSha = Sha256(text);
            var session = LoadSession(workspace, requestId);
            if (AgentMailboxSessionStatus.IsTerminal(session.Status))
                return fileSha.Equals(session.ResponseSha256, StringComparison.OrdinalIgnoreCase)
                    ? new AgentMailboxAcceptResult(false, true, $"Response for '{requestId:D}' was already accepted.", null!, session, responsePath)
                    : Rejected($"Request '{requestId:D}' is already '{session.Status}'; this response is not accepted.", responsePath);
            var (document, body) = ParseEnvelope<AgentMailboxResponseDocument>(text, responsePath);
            var request = LoadRequest(Path.Combine(workspace.RootDirectory, session.RequestPath.Replace('/', Path.DirectorySeparatorChar)));
            var content = body.Trim('\n');
            if (document.MessageType != AgentMailboxMessageType.Response || document.ProtocolVersion != AgentMailboxProtocol.ProtocolVersion
                || !document.RequestId.Equals(request.Document.RequestId, StringComparison.OrdinalIgnoreCase)
                || document.ProjectId != request.Document.ProjectId || document.StationId != request.Document.StationId
                || !document.ResponseType.Equals(request.Document.ExpectedResponseType, StringComparison.OrdinalIgnoreCase)
                || !AgentMailboxResponseStatus.IsValid(document.Status))
                return Rejected("Response envelope does not match request " + request.Document.RequestId + " (ids, protocol, response type or status).", responsePath);
            if (content.Length > AgentMailboxProtocol.MaximumResponseCharacters
                || (document.ContentSha256.Length > 0 && !Sha256(content).Equals(document.ContentSha256, StringComparison.OrdinalIgnoreCase)))
                return Rejected("Response content exceeds the limit or does not match contentSha256.", responsePath);
            if (DateTimeOffset.TryParse(request.Document.ExpiresAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expires) && expires < DateTimeOffset.UtcNow)
            {
                SaveSession(workspace, Update(session, AgentMailboxSessionStatus.Expired, "The response arrived after the request expired."));
                return Rejected($"Request '{requestId:D}' expired before this response arrived.", responsePath);
            }
            var archived = Path.Combine(workspace.ArchiveDirectory, name);
            if (!File.Exists(archived)) WriteAtomic(archived, text, overwrite: false);
            var accepted = SaveSession(workspace, Update(session, document.Status.Trim().ToLowerInvariant(), session.Error, null, Relative(workspace, responsePath), fileSha));
            return new AgentMailboxAcceptResult(true, false, $"Accepted {document.Status} response for '{requestId:D}'.", new AgentMailboxResponse(document, content), accepted, responsePath);
        }
        catch (AgentMailboxException exception)
        {
            return Rejected(exception.Message, responsePath);
        }
    }

    private static AgentMailboxAcceptResult Rejected(string message, string path) => new(false, false, message, null!, null!, path);

    private static AgentMailboxSessionDocument Update(AgentMailboxSessionDocument session, string status, string error,
        string? transport = null, string? responsePath = null, string? responseSha256 = null) => new()
    {
        RequestId = session.RequestId, ProjectId = session.ProjectId, StationId = session.StationId, Status = status,
        Transport = transport ?? session.Transport, RequestPath = session.RequestPath, ResponsePath = responsePath ?? session.ResponsePath,
        ResponseSha256 = responseSha256 ?? session.ResponseSha256, CreatedAtUtc = session.CreatedAtUtc,
        UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O"), Error = error
    };

    private static AgentMailboxSessionDocument SaveSession(AgentMailboxWorkspace workspace, AgentMailboxSessionDocument session)
    {
        WriteAtomic(GetSessionPath(workspace, Guid.Parse(session.RequestId)), JsonSerializer.Serialize(session, JsonOptions) + "\n", overwrite: true);
        return session;
    }

    private static string Envelope<T>(T document) => "---json\n" + JsonSerializer.Serialize(document, JsonOptions) + "\n---\n";

    private static (T Document, string Body) ParseEnvelope<T>(string text, string path) where T : class
    {
        text = Normalize(text).TrimStart('\uFEFF');
        var end = text.IndexOf("\n---\n", StringComparison.Ordinal);
        if (!text.StartsWith("---json\n", StringComparison.Ordinal) || end < 0)
            throw new AgentMailboxException("Mailbox file '" + Path.GetFileName(path) + "' has no ---json envelope.");
        try
        {
            var document = JsonSerializer.Deserialize<T>(text["---json\n".Length..end])
                ?? throw new AgentMailboxException("Mailbox file '" + Path.GetFileName(path) + "' has an empty envelope.");
            return (document, text[(end + "\n---\n".Length)..]);
        }
        catch (JsonException exception)
        {
            throw new AgentMailboxException("Mailbox file '" + Path.GetFileName(path) + "' has an invalid JSON envelope.", exception);
        }
    }

    private static string ReadBounded(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) throw new AgentMailboxException("Mailbox file '" + Path.GetFileName(path) + "' does not exist.");
            if (info.Length > AgentMailboxProtocol.MaximumFileBytes) throw new AgentMailboxException("Mailbox file '" + info.Name + "' exceeds the size limit.");
            return File.ReadAllText(path, Encoding.UTF8);
        }
        catch (UnauthorizedAccessException exception) { throw new AgentMailboxException("Mailbox file '" + Path.GetFileName(path) + "' is not readable.", exception); }
    }

    private static void WriteAtomic(string path, string content, bool overwrite)
    {
        if (!overwrite && File.Exists(path)) throw new AgentMailboxException("Mailbox file '" + Path.GetFileName(path) + "' already exists and is immutable.");
        var temporary = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            File.Move(temporary, path, overwrite);
        }
        catch (IOException exception) { throw new AgentMailboxException("Mailbox file '" + Path.GetFileName(path) + "' could not be written: " + exception.Message, exception); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static void WriteIfChanged(string path, string content)
    {
        if (!File.Exists(path) || File.ReadAllText(path) != content) WriteAtomic(path, content, overwrite: true);
    }

    private static string Relative(AgentMailboxWorkspace workspace, string path) => Path.GetRelativePath(workspace.RootDirectory, path).Replace('\\', '/');

    private static string Normalize(string? text) => (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    private static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private const string Readme = """
# DaltaLor agent mailbox

- `inbox/<request-id>.request.md`: immutable requests written by DaltaLor.
- `outbox/<request-id>.response.md`: at most one terminal response per request, written by the agent
  (temporary file, then atomic rename).
- `archive/`: a copy of each accepted response, written once.
- `sessions/`: DaltaLor-owned state. Do not edit it; see `../MAILBOX_PROTOCOL.md`.

""";

    private const string Protocol = """
# DaltaLor mailbox protocol 1.0

Every request and response is one UTF-8 Markdown file that begins with an envelope:
a line `---json`, one JSON object, and a line `---`.

## Request (`mailbox/inbox/<request-id>.request.md`)

The envelope has `messageType` `request`, `requestId`, `projectId`, `stationId`, `action`,
`expectedResponseType` (`markdown`, `project_vision_candidate`, `station_vision_candidate`,
`station_code_candidate`), `expiresAtUtc` and the character counts and SHA-256 of the
`## User prompt` and `## Effective context` sections that follow it. Requests are never edited.

## Response (`mailbox/outbox/<request-id>.response.md`)

```
---json
{"schemaVersion":1,"protocolVersion":"1.0","messageType":"response","requestId":"<same>",
 "projectId":"<same>","stationId":"<same>","status":"completed","responseType":"<expectedResponseType>",
 "agentName":"<name>","contentCharacters":0,"contentSha256":""}
---

<complete answer or candidate>
```

- `status` is `completed`, `failed`, `cancelled` or `expired`; a completed answer is not empty.
- `contentSha256` (upper- or lower-case hex of the UTF-8 answer) is checked when present.
- Limits: prompt 32,000 characters, context 192,000, answer 500,000, file 1,500,000 bytes.
- A response to an unknown, cancelled, expired or already answered request is rejected and left untouched.

""";
}
