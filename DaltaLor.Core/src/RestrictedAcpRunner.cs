/*
 * Runs one restricted agent turn for a single mailbox request. It first checks the timeout, the
 * request GUID, the ACP transport hint and the model binding, and refuses any turn whose preview
 * reports external egress. Only then does it mark the request dispatched, write the human prompt
 * to a file and call the injected turn client under a linked timeout and cancellation token. After
 * the client returns, it reloads the mailbox session and writes the answer to the outbox only if
 * the request is still dispatched. Cancellation, timeout and mailbox or I/O errors become a
 * RestrictedAcpDispatchResult instead of an exception.
 */
namespace DaltaLor.Core;

/// <summary>
/// Runs one explicitly selected restricted ACP turn behind a desktop-owned time limit. This internal
/// slice deliberately contains no provider SDK, OAuth, fallback, retry, tool loop or unrestricted shell.
/// </summary>
public sealed record RestrictedAcpRunnerOptions(
    string HermesAcpExecutable,
    string BridgeAssembly,
    TimeSpan Timeout,
    AgentModelSelection ModelSelection,
    IReadOnlyList<string> SelectedProjectContexts)
{
    /// <summary>
    /// Recorded as the agent name in every response file written by WriteResponse.
    /// </summary>
    public const string ResponseAgentName = "Hermes via restricted ACP";
}

/// <summary>
/// Only a completed result carries a ResponsePath. Cancelled, timed-out and failed results keep the
/// empty default.
/// </summary>
public sealed record RestrictedAcpDispatchResult(
    RestrictedAcpDispatchState State,
    string Status,
    string Trace,
    string ResponsePath = "");

public sealed class RestrictedAcpRunner
{
    private readonly IDaltaLorAcpTurnClient _client;

    public RestrictedAcpRunner(IDaltaLorAcpTurnClient? client = null)
    {
        // A null argument selects DaltaLorAcpClient, so callers can supply another
        // IDaltaLorAcpTurnClient in its place.
        _client = client ?? new DaltaLorAcpClient();
    }

    public async Task<RestrictedAcpDispatchResult> RunAsync(
        AgentMailboxCreateResult request,
        AgentMailboxWorkspace mailbox,
        RestrictedAcpRunnerOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(mailbox);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.ModelSelection);
        ArgumentNullException.ThrowIfNull(options.SelectedProjectContexts);

        // The accepted range excludes zero and includes exactly ten minutes.
        if (options.Timeout <= TimeSpan.Zero || options.Timeout > TimeSpan.FromMinutes(10))
        {
            throw new AgentMailboxException("Restricted ACP timeout must be greater than zero and no longer than ten minutes.");
        }

        // These checks all run before MarkDispatched, so a malformed or mismatched request throws
        // without touching the mailbox.
        var requestId = ParseRequestId(request.Request.Document.RequestId);
        ValidateBoundModelSelection(request.Request, options.ModelSelection);
        // The preview's Selection, not options.ModelSelection, is what gets passed to the client,
        // and its VisibleText starts the returned trace.
        var turnPreview = AgentModelChannelPolicy.BuildVisibleTurnPreview(
            options.ModelSelection,
            DaltaLorAcpClient.BuildPrompt(request.Request),
            options.SelectedProjectContexts);

        // This source is local-only; the selector prevents visible OpenAI rows. OAuth remains disabled
        // until its separate gates and future external-boundary check are deliberately revalidated.
        if (turnPreview.ExternalEgress)
        {
            throw new AgentMailboxException("The current verified restricted ACP runner is local-only. OpenAI OAuth remains unavailable until its separate safety gates pass.");
        }

        // The request is marked dispatched before the turn starts. The status check below relies
        // on that to detect a cancel or another terminal state that arrives while the turn runs.
        AgentMailboxStore.MarkDispatched(mailbox, requestId, "acp");
        WriteCurrentHumanInstruction(mailbox.RootDirectory, request.Request.UserPrompt);

        // The linked token fires on either the caller's cancellation or the time limit. The catch
        // filters below tell the two apart.
        using var timeout = new CancellationTokenSource(options.Timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            var result = await _client.RunAsync(
                request.Request,
                mailbox,
                turnPreview.Selection,
                options.HermesAcpExecutable,
                options.BridgeAssembly,
                linked.Token).ConfigureAwait(false);

            // A client that returns normally after cancellation still has its answer discarded, by
            // throwing into the cancellation handlers.
            linked.Token.ThrowIfCancellationRequested();
            var session = AgentMailboxStore.LoadSession(mailbox, requestId);
            if (!session.Status.Equals("dispatched", StringComparison.OrdinalIgnoreCase))
            {
                if (session.Status.Equals("cancelled", StringComparison.OrdinalIgnoreCase))
                {
                    return Cancelled();
                }
                // Another operation (for example sidecar recovery) reached a terminal state while
                // this turn was still running. Do not publish the late answer; let that terminal state win.
                throw new AgentMailboxException($"Restricted ACP response was not published because request '{requestId:D}' is already '{session.Status}'.");
            }

            // The answer is written only after the status check. A response file that already
            // exists makes the move throw an IOException, which is reported as Failed.
            var responsePath = WriteResponse(mailbox, request.Request, result.Answer);
            return new RestrictedAcpDispatchResult(
                RestrictedAcpDispatchState.Completed,
                $"Restricted ACP completed with {turnPreview.Selection.DisplayChannel} / {turnPreview.Selection.Model}; the correlated response was written atomically to the local outbox.",
                turnPreview.VisibleText + "\n\n" + result.Trace,
                responsePath);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Cancelled();
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            return TimedOut("Restricted ACP reached its configured time limit. No partial answer was accepted.");
        }
        catch (AgentMailboxException) when (cancellationToken.IsCancellationRequested)
        {
            return Cancelled();
        }
        catch (AgentMailboxException caught) when (timeout.IsCancellationRequested)
        {
            return TimedOut(caught.Message);
        }
        catch (Exception caught) when (caught is AgentMailboxException or IOException or UnauthorizedAccessException)
        {
            return new RestrictedAcpDispatchResult(
                RestrictedAcpDispatchState.Failed,
                "Restricted ACP failed closed: " + caught.Message,
                "No provider or agent fallback was started.");
        }
    }

    private static Guid ParseRequestId(string value)
    {
        // The empty GUID, all zeros, is rejected even though it parses.
        if (!Guid.TryParse(value, out var requestId) || requestId == Guid.Empty)
        {
            throw new AgentMailboxException("Restricted ACP requestId must be a non-empty GUID.");
        }

        return requestId;
    }

    private static void ValidateBoundModelSelection(AgentMailboxRequest request, AgentModelSelection selection)
    {
        if (!request.Document.TransportHint.Equals("acp", StringComparison.OrdinalIgnoreCase))
        {
            throw new AgentMailboxException("Restricted ACP may dispatch only a request explicitly created for the ACP adapter.");
        }

        // The channel is compared ordinally after ParseExact, while the model name is compared
        // case-insensitively.
        if (!AgentModelChannel.ParseExact(request.Document.ModelChannel).Equals(selection.Channel, StringComparison.Ordinal)
            || !request.Document.Model.Equals(selection.Model, StringComparison.OrdinalIgnoreCase))
        {
            throw new AgentMailboxException("The selected model channel/model does not match the immutable mailbox request. No model turn was started.");
        }
    }

    private static void WriteCurrentHumanInstruction(string root, string prompt)
    {
        var directory = Path.Combine(root, "agent", "acp");
        Directory.CreateDirectory(directory);
        WriteAtomic(
            Path.Combine(directory, "current-human-instruction.txt"),
            prompt.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n'),
            overwrite: true);
    }

    private static string WriteResponse(
        AgentMailboxWorkspace mailbox,
        AgentMailboxRequest request,
        string answer)
    {
        // Parsed again from the request, so the outbox file name uses the same GUID that RunAsync
        // checked.
        var requestId = ParseRequestId(request.Document.RequestId);
        var responsePath = AgentMailboxStore.GetResponsePath(mailbox.OutboxDirectory, requestId);
        var text = AgentMailboxStore.CreateResponseText(
            request,
            answer,
            "completed",
            agentName: RestrictedAcpRunnerOptions.ResponseAgentName);
        WriteAtomic(responsePath, text, overwrite: false);
        return responsePath;
    }

    private static void WriteAtomic(string target, string content, bool overwrite)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(target));
        if (directory == null)
        {
            throw new AgentMailboxException("Restricted ACP target directory could not be resolved.");
        }

        Directory.CreateDirectory(directory);
        // The temporary file sits in the target's directory with a dot prefix and a unique GUID,
        // so concurrent writes do not collide and the move stays on one volume.
        var temporary = Path.Combine(directory, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temporary, content);
            File.Move(temporary, target, overwrite);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. It remains only when
            // the write or the move failed, and it is deleted then.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Returns a result without a response path, so no late answer is exposed as published.
    /// </summary>
    internal static RestrictedAcpDispatchResult Cancelled()
    {
        return new RestrictedAcpDispatchResult(
            RestrictedAcpDispatchState.Cancelled,
            "Restricted ACP was cancelled. No late response will be accepted.",
            "DaltaLor terminated the ACP turn after the exact request was cancelled.");
    }

    internal static RestrictedAcpDispatchResult TimedOut(string message)
    {
        return new RestrictedAcpDispatchResult(
            RestrictedAcpDispatchState.TimedOut,
            "Restricted ACP failed closed: " + message,
            "The restricted ACP time limit ended the one explicit turn. No provider or agent fallback was started.");
    }
}
