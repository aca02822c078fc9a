using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DaltaLor.Core;

namespace DaltaLor.Core;

public sealed class DaltaLorAcpClient : IDaltaLorAcpTurnClient
{
    private const int MaximumTraceCharacters = 8000;
    private const int MaximumAnswerCharacters = 500_000;

    public async Task<DaltaLorAcpRunResult> RunAsync(AgentMailboxRequest request,
        AgentMailboxWorkspace workspace,
        AgentModelSelection selection,
        string hermesAcpExecutable,
        string bridgeAssembly,
        CancellationToken cancellationToken)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (workspace is null) throw new ArgumentNullException(nameof(workspace));
        if (selection is null) throw new ArgumentNullException(nameof(selection));
        RequireLocalSelection(selection);
        RequireExistingFile(hermesAcpExecutable, "Hermes ACP executable");
        RequireExistingFile(bridgeAssembly, "DaltaLor ACP bridge assembly");
        VerifyRestrictedHermesProfile(hermesAcpExecutable);
        // The workspace root folder must be named DaltaLor, compared case-insensitively; any
        // other root is refused before launch.
        if (!string.Equals(Path.GetFileName(workspace.RootDirectory), "DaltaLor",
            StringComparison.OrdinalIgnoreCase))
            throw new AgentMailboxException("ACP may run only for a generated DaltaLor project root.");
        using var process = Start(hermesAcpExecutable);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Only the stdout reader writes to this channel, which is why SingleWriter is set;
        // RequestAsync is the only reader.
        var lines = Channel.CreateUnbounded<JsonElement>(new UnboundedChannelOptions
        {
            SingleWriter = true
        });
        var stderr = new StringBuilder();
        // The readers use the linked token, so the finally block can stop them by cancelling it
        // even when the caller's token was never cancelled.
        var reader = ReadStdoutAsync(process, lines.Writer, cts.Token);
        var stderrReader = ReadStderrAsync(process, stderr, cts.Token);
        var answers = new StringBuilder();
        var trace = new StringBuilder("Started restricted local Hermes ACP session.");
        int requestNumber = 0;
        string stage = "ACP initialization";
        try
        {
            // An explicit capability-free initialization is part of the ACP contract.
            _ = await RequestAsync("initialize",
                new
                {
                    protocolVersion = 1,
                    clientCapabilities = new { fs = new { readTextFile = false, writeTextFile = false }, terminal = false },
                    clientInfo = new { name = "DaltaLor", title = "DaltaLor", version = "1.0" }
                }, cancellationToken).ConfigureAwait(false);
            // The initialize result is only awaited for success or error; none of its content is
            // checked.
            trace.Append(" ACP initialization accepted.");
            await SendNotificationAsync("notifications/initialized", new { },
                cancellationToken).ConfigureAwait(false);
            stage = "ACP session creation and local MCP registration";
            var session = await RequestAsync(
                "session/new",
                new
                {
                    cwd = workspace.RootDirectory,
                    mcpServers = new[]
                    {
                        new
                        {
                            // The only MCP server offered is the bridge assembly run by dotnet,
                            // with an empty env list, pinned to the project root.
                            type = "stdio",
                            name = "daltalor",
                            command = "dotnet",
                            args = new[] { bridgeAssembly, "--root", workspace.RootDirectory },
                            env = Array.Empty<object>()
                        }
                    }
                }, cancellationToken).ConfigureAwait(false);
            if (!session.TryGetProperty("sessionId", out var sessionIdValue) ||
                sessionIdValue.ValueKind != JsonValueKind.String)
                throw new AgentMailboxException("Restricted Hermes ACP session did not return a session ID.");
            string sessionId = sessionIdValue.GetString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sessionId))
                throw new AgentMailboxException("Restricted Hermes ACP session returned an empty session ID.");
            trace.Append(" ACP session created; only the fixed local project MCP service is registered.");
            stage = "exact local model selection";
            // The model id is always "custom:" plus the model name; RequireLocalSelection has
            // already checked that name for length and control characters.
            _ = await RequestAsync("session/set_model",
                new { sessionId, modelId = "custom:" + selection.Model }, cancellationToken)
                .ConfigureAwait(false);
            trace.Append(" Exact local model selected: ").Append(selection.Model).Append('.');
            string prompt = BuildPrompt(request);
            stage = "Hermes model turn";
            trace.Append(" Sending the explicit prompt to Hermes.");
            _ = await RequestAsync(
                    "session/prompt",
                    new
                    {
                        sessionId,
                        prompt = new[] { new { type = "text", text = prompt } }
                    }, cancellationToken).ConfigureAwait(false);
            trace.Append(" Hermes prompt completed.");
            // The answer is built only from agent_message_chunk text gathered while prompt
            // requests were being handled; an empty or whitespace-only answer is an error, not a
            // result.
            string? response = answers.ToString().Trim();
            if (response.Length == 0)
                throw new AgentMailboxException("Hermes ACP completed without an agent answer.");
            // Chunks stop being appended once the builder reaches 500,000 characters, but the last
            // chunk may push it past that, so the text is cut to 500,000 here and a marker is
            // added.
            if (response.Length > MaximumAnswerCharacters)
                response = response[..MaximumAnswerCharacters] + "\n[truncated by DaltaLor ACP response limit]";
            return new DaltaLorAcpRunResult(response, trace.ToString());
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            trace.Append(" Cancelled by DaltaLor during ").Append(stage).Append('.');
            throw new AgentMailboxException("Restricted ACP timed out during " + stage +
                ". No partial answer was accepted. " + Bound(stderr.ToString()));
        }
        finally
        {
            // Order matters: cancelling first frees readers blocked on ReadLineAsync, killing the
            // process tree closes the pipes, and then both readers are awaited so neither outlives
            // the process. Errors from the readers are ignored during teardown.
            cts.Cancel();
            TryKill(process);
            try { await Task.WhenAll(reader, stderrReader).ConfigureAwait(false); } catch { }
        }

        async Task<JsonElement> RequestAsync(string method, object parameters, CancellationToken token)
        {
            // Ids start at 1 and increase with each request. Replies whose id does not match the
            // current request are dropped, so a late reply to an earlier request is never taken as
            // this one's answer.
            int id = Interlocked.Increment(ref requestNumber);
            await WriteAsync(new { jsonrpc = "2.0", id, method, @params = parameters }, token)
                .ConfigureAwait(false);
            // When the stdout reader completes the channel, WaitToReadAsync returns false and the
            // loop ends in the "stopped before responding" error, not a hang.
            while (await lines.Reader.WaitToReadAsync(token).ConfigureAwait(false))
            {
                while (lines.Reader.TryRead(out var message))
                {
                    if (await HandleNotificationOrDenyRequestAsync(message, token)
                        .ConfigureAwait(false)) continue;
                    if (!message.TryGetProperty("id", out var idValue) || idValue.ValueKind != JsonValueKind.Number ||
                        idValue.GetInt32() != id) continue;
                    if (message.TryGetProperty("error", out var error))
                        throw new AgentMailboxException("Hermes ACP " + method + " failed: " + error.GetRawText());
                    if (!message.TryGetProperty("result", out var result))
                        throw new AgentMailboxException("Hermes ACP " + method + " returned no result.");
                    return result.Clone();
                }
            }
            throw new AgentMailboxException("Hermes ACP stopped before responding to " + method + ". " +
                Bound(stderr.ToString()));
        }

        async Task SendNotificationAsync(string method, object parameters, CancellationToken token)
        {
            await WriteAsync(new { jsonrpc = "2.0", method, @params = parameters }, token)
                .ConfigureAwait(false);
        }

        async Task WriteAsync(object message, CancellationToken token)
        {
            // Failing fast here keeps a write to a dead process's stdin from producing a pipe
            // error with no stderr context.
            if (process.HasExited || process.StandardInput is null)
                throw new AgentMailboxException("Hermes ACP exited early. " + Bound(stderr.ToString()));
            string json = JsonSerializer.Serialize(message);
            // One JSON message per line, flushed at once; the stdout reader frames incoming
            // messages the same way, one per line.
            await process.StandardInput.WriteLineAsync(json.AsMemory(), token).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(token).ConfigureAwait(false);
        }

        async Task<bool> HandleNotificationOrDenyRequestAsync(JsonElement message, CancellationToken token)
        {
            // Return value: true means the message was consumed here (a notification or a denied
            // request), false means it has no string method and is a candidate response.
            if (!message.TryGetProperty("method", out var methodValue) ||
                methodValue.ValueKind != JsonValueKind.String) return false;
            string method = methodValue.GetString() ?? string.Empty;
            if (method == "session/update")
            {
                JsonElement? update = message.TryGetProperty("params", out var parameters) &&
                    parameters.TryGetProperty("update", out var u) ? u : null;
                if (update is { ValueKind: JsonValueKind.Object } value &&
                    value.TryGetProperty("sessionUpdate", out var kind) &&
                    kind.ValueKind == JsonValueKind.String && kind.GetString() == "agent_message_chunk" &&
                    value.TryGetProperty("content", out var content) &&
                    content.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String &&
                    answers.Length < MaximumAnswerCharacters)
                    answers.Append(text.GetString());
                return true;
            }
            // A message with both a method and an id is a request from the agent. Each one gets
            // JSON-RPC error -32601 with the same id echoed back, so the agent is never left
            // waiting. Messages with a method but no id are notifications and are silently
            // accepted.
            if (message.TryGetProperty("id", out var idValue))
            {
                await WriteAsync(new
                {
                    jsonrpc = "2.0",
                    id = JsonSerializer.Deserialize<object?>(idValue.GetRawText()),
                    error = new { code = -32601, message = "DaltaLor restricted ACP session denies this capability." }
                }, token).ConfigureAwait(false);
                trace.Append($" Denied unexpected ACP request '{method}'.");
            }
            return true;
        }
    }

    /// <summary>
    /// Each file must exist under the resolved agent root and contain its marker text exactly,
    /// ordinal; otherwise no process is started.
    /// </summary>
    private static readonly (string RelativePath, string RequiredMarker)[] RestrictedProfileFiles =
    [
        (Path.Combine("acp_adapter", "session.py"), "DALTALOR_RESTRICTED_ACP_SESSION_V1"),
        (Path.Combine("acp_adapter", "server.py"), "DALTALOR_RESTRICTED_ACP_SERVER_V1"),
        (Path.Combine("acp_adapter", "entry.py"), "DALTALOR_RESTRICTED_ACP_ENTRY_V1"),
        ("run_agent.py", "DALTALOR_RESTRICTED_ACP_RUN_AGENT_V1")
    ];

    private static Process Start(string hermesAcpExecutable)
    {
        string root = ResolveHermesRoot(hermesAcpExecutable);
        var startInfo = new ProcessStartInfo
        {
            FileName = hermesAcpExecutable,
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
#if NET
            StandardInputEncoding = new UTF8Encoding(false),
#endif
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // PYTHONPATH is set to the agent root so that the same files checked in
        // VerifyRestrictedHermesProfile are the ones imported. TERMINAL_CWD points at the temp
        // folder, not the project.
        startInfo.Environment["DALTALOR_RESTRICTED_ACP"] = "1";
        startInfo.Environment["HERMES_NO_UPDATE"] = "1";
        startInfo.Environment["PYTHONPATH"] = root;
        startInfo.Environment["TERMINAL_CWD"] = Path.GetTempPath();
        return Process.Start(startInfo) ?? throw new AgentMailboxException("Could not start Hermes ACP.");
    }

    private static async Task ReadStdoutAsync(Process process, ChannelWriter<JsonElement> writer,
        CancellationToken token)
    {
        try
        {
            while (await process.StandardOutput.ReadLineAsync(token).ConfigureAwait(false) is { } line)
            {
                try
                {
                    // Each line is parsed on its own and cloned so the element can outlive the
                    // parse. A line that is not valid JSON is skipped, not treated as the end of
                    // input.
                    var message = JsonDocument.Parse(line, new JsonDocumentOptions())
                        .RootElement.Clone();
                    await writer.WriteAsync(message, token).ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    // Non-JSON implementation noise is ignored; answers must come
                    // only from ACP JSON-RPC messages.
                }
            }
        }
        finally { writer.TryComplete(null); }
    }

    private static async Task ReadStderrAsync(Process process, StringBuilder sink, CancellationToken token)
    {
        while (await process.StandardError.ReadLineAsync(token).ConfigureAwait(false) is { } line)
        {
            // Whole lines are appended until 8000 characters are reached, so the stored text can
            // run slightly past the limit; Bound trims it when it is reported.
            if (sink.Length < MaximumTraceCharacters) sink.AppendLine(line);
        }
    }

    public static string BuildPrompt(AgentMailboxRequest request)
    {
        return "You are the DaltaLor project agent. You have only the named DaltaLor project MCP tools. " +
            "Do not request web, browser, terminal, downloads, credentials, or paths outside the project root. " +
            "Never write an active station.md with a file tool; return Station changes only as the final " +
            "correlated candidate response. For an existing-file write, first read it and pass its returned " +
            "SHA-256. For any write, pass an exact excerpt from the current human instruction as " +
            "authorizationExcerpt.\n\n" + request.EffectiveContext + "\n\nUser request:\n" + request.UserPrompt;
    }

    private static void RequireLocalSelection(AgentModelSelection selection)
    {
        // The channel must parse to ollama_local, must not need an external egress preview, and
        // its display name must exactly match the canonical one. There is no fallback to another
        // channel.
        string channel = AgentModelChannel.ParseExact(selection.Channel);
        if (!channel.Equals("ollama_local", StringComparison.Ordinal) ||
            selection.RequiresExternalEgressPreview ||
            !selection.DisplayChannel.Equals(AgentModelChannel.DisplayName(channel), StringComparison.Ordinal))
            throw new AgentMailboxException("This verified restricted ACP runtime accepts only an exact " +
                "Ollama Local selection. No process was started and no fallback was selected.");
        string model = (selection.Model ?? string.Empty).Trim();
        // The model name is trimmed, then must be 1 to 200 characters with no control characters.
        if (model.Length == 0 || model.Length > 200 || model.Any(char.IsControl))
            throw new AgentMailboxException("Restricted ACP requires one exact visible local model name.");
    }

    private static void RequireExistingFile(string value, string label)
    {
        if (string.IsNullOrWhiteSpace(value) || !File.Exists(value))
            throw new AgentMailboxException(label + " was not found: " + value);
    }

    private static void VerifyRestrictedHermesProfile(string hermesAcpExecutable)
    {
        string root = ResolveHermesRoot(hermesAcpExecutable);
        foreach (var (relativePath, requiredMarker) in RestrictedProfileFiles)
        {
            string path = Path.Combine(root, relativePath);
            if (!File.Exists(path) ||
                !File.ReadAllText(path).Contains(requiredMarker, StringComparison.Ordinal))
                throw new AgentMailboxException("The installed Hermes version does not contain the " +
                    "matching restricted DaltaLor ACP profile. Revalidate and publish the approved " +
                    "local integration before using ACP; no Hermes process was started.");
        }
    }

    private static string ResolveHermesRoot(string hermesAcpExecutable)
    {
        // The agent root is taken as two folders above the executable's folder; for example,
        // root/venv/bin/hermes-acp gives root. The layout below that is assumed, not checked.
        var scripts = Directory.GetParent(Path.GetFullPath(hermesAcpExecutable));
        string? root = scripts?.Parent?.Parent?.FullName;
        if (!string.IsNullOrWhiteSpace(root)) return root;
        throw new AgentMailboxException("Restricted Hermes ACP profile location could not be resolved.");
    }

    private static string Bound(string value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty :
        value.Length > MaximumTraceCharacters ? value[..MaximumTraceCharacters] : value;
    /// <summary>
    /// Kill(true) ends the whole process tree. An exit race or a kill failure is ignored, because
    /// this only runs during teardown.
    /// </summary>
    private static void TryKill(Process process)
    {
        try { if (!process.HasExited) process.Kill(true); } catch { }
    }
}
