using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DaltaLor.Core;
using Grasshopper.Kernel;

namespace DaltaLor;

public sealed partial class DaltaLorAiStationComponent
{
    /// <summary>
    /// The press always opens the microphone (except for Vision To Code), because only the release
    /// tells a short click from a hold.
    /// </summary>
    private void BeginVoiceAction(AiStationAction action, int microphone)
    {
        WhisperWorkerProcess worker;
        lock (_aiSync)
        {
            _voicePressedAtUtc = DateTimeOffset.UtcNow;
            if (action == AiStationAction.VisionToCode || _ollamaBusy || _voiceCommandSent || _activeVoiceAction.HasValue || _whisperWorker is null)
            {
                return;
            }

            worker = _whisperWorker;
            _activeVoiceAction = action;
        }

        SendWhisperCommand(worker, new { command = "record", ownerId = InstanceGuid.ToString("D"), audioPath = BuildAudioPath(), deviceId = microphone });
    }

    /// <summary>
    /// A hold of at least VoiceHoldThreshold transcribes the recording; a short click discards it
    /// and runs the written Prompt. _voiceCommandSent marks a stop sent and a transcript pending.
    /// </summary>
    private void EndVoiceAction(
        AiStationAction action,
        string whisperModel,
        string language,
        string ollamaModel,
        AiStationLlmBackend llmBackend,
        string text,
        AiStationExistingContextMode contextMode)
    {
        WhisperWorkerProcess? worker;
        bool recording;
        bool held;
        lock (_aiSync)
        {
            held = DateTimeOffset.UtcNow - _voicePressedAtUtc >= VoiceHoldThreshold;
            recording = _activeVoiceAction.HasValue && !_voiceCommandSent;
            worker = _whisperWorker;
            if (recording && held)
            {
                _voiceCommandSent = true;
                _pendingOllamaModel = ollamaModel;
                _pendingLlmBackend = llmBackend;
                _pendingIncludeExisting = contextMode == AiStationExistingContextMode.IncludeExisting;
                _aiStatus = $"Stopping the microphone for {FormatAction(_activeVoiceAction)}...";
            }
            else if (recording)
            {
                _activeVoiceAction = null;
            }
        }

        if (recording && worker is not null)
        {
            SendWhisperCommand(worker, held
                ? new { command = "stop", ownerId = InstanceGuid.ToString("D"), model = whisperModel.Trim(), language = language.Trim() }
                : (object)new { command = "cancel", ownerId = InstanceGuid.ToString("D") });
            if (held)
            {
                return;
            }
        }

        if (held && action != AiStationAction.VisionToCode)
        {
            SetAiError("No voice was recorded for this hold. Wait until local Whisper is ready and no other AI Station action is running.");
        }
        else if (action == AiStationAction.VisionToCode)
        {
            BeginVisionToCode(ollamaModel, llmBackend, _configuredAutoDebugIterations);
        }
        else
        {
            BeginTextAction(action, text, ollamaModel, llmBackend, contextMode);
        }
    }

    private void SendWhisperCommand(WhisperWorkerProcess worker, object command)
    {
        try
        {
            worker.Send(System.Text.Json.JsonSerializer.Serialize(command));
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            SetAiError("Local Whisper command failed: " + exception.Message, clearVoiceAction: true);
        }
    }

    /// <summary>
    /// Raw Vision is saved unchanged; Polish Vision and Generate/Modify Code go to the local LLM.
    /// Generated code gets the configured Auto Debug repair attempts.
    /// </summary>
    private void ContinueWithInstruction(
        AiStationAction action,
        string text,
        string ollamaModel,
        AiStationLlmBackend llmBackend,
        bool includeExisting,
        GH_Document? document)
    {
        try
        {
            ProjectLayout layout = CurrentLayout ?? throw new AiStationWorkflowException("Wait until the Station is loaded.");
            ParsedStation station = CurrentStation ?? throw new AiStationWorkflowException("Wait until station.md is loaded.");
            switch (action)
            {
                case AiStationAction.RawVision:
                    AiStationVisionSaveResult saved = AiStationWorkflow.SaveVision(layout, station.Definition.Name, text);
                    lock (_aiSync)
                    {
                        _latestVisionPath = saved.VisionFilePath;
                        _latestResult = text.Trim();
                        _aiStatus = "Raw vision saved unchanged as the Station vision.";
                    }

                    ScheduleAiCanvasRefresh(document);
                    break;
                case AiStationAction.PolishVision:
                    StartLocalLlmRequest(document, action, ollamaModel, llmBackend, layout, station,
                        AiStationWorkflow.BuildPolishVisionMessages(text, includeExisting ? TryReadVision(layout) : null), 0);
                    break;
                case AiStationAction.VisionToCode:
                    BeginVisionToCode(ollamaModel, llmBackend, _configuredAutoDebugIterations);
                    break;
                default:
                    // Include Existing revises the code as it is on disk now, not as last loaded.
                    ParsedStation source = includeExisting ? station with { Code = TryReadCurrentCode(layout, station) } : station;
                    StartLocalLlmRequest(document, AiStationAction.GenerateCode, ollamaModel, llmBackend, layout, station,
                        AiStationWorkflow.BuildVoiceCodeMessages(source, text, includeExisting, BuildGroundedApiContext(station, text, includeExisting ? source.Code : string.Empty)),
                        _configuredAutoDebugIterations);
                    break;
            }
        }
        catch (Exception exception) when (exception is AiStationWorkflowException or IOException or UnauthorizedAccessException)
        {
            SetAiError(exception.Message);
        }
    }

    /// <summary>
    /// A live Station error repairs the code on disk; otherwise the latest rejected AI candidate is
    /// repaired. Max Repair Attempts counts this request, so one attempt means no follow-up.
    /// </summary>
    private void BeginDebugCode(string ollamaModel, AiStationLlmBackend llmBackend, int debugIterations, bool autoTriggered)
    {
        try
        {
            ProjectLayout layout = CurrentLayout ?? throw new AiStationWorkflowException("Wait until the Station is loaded.");
            ParsedStation station = CurrentStation ?? throw new AiStationWorkflowException("Wait until station.md is loaded.");
            string error = ReadAutoDebugError() ?? throw new AiStationWorkflowException("There is no Station error or rejected AI code candidate to debug.");
            string code;
            if (!string.IsNullOrWhiteSpace(CurrentStationError))
            {
                code = TryReadCurrentCode(layout, station);
            }
            else
            {
                lock (_aiSync)
                {
                    code = _latestRejectedCode;
                    _latestRejectedCodeAutoDebugConsumed |= autoTriggered;
                }
            }

            StartLocalLlmRequest(OnPingDocument(), AiStationAction.DebugCode, ollamaModel, llmBackend, layout, station,
                AiStationWorkflow.BuildDebugCodeMessages(station, code, error, BuildGroundedApiContext(station, code, error)),
                Math.Max(0, debugIterations - 1));
        }
        catch (Exception exception) when (exception is AiStationWorkflowException or IOException or UnauthorizedAccessException)
        {
            SetAiError((autoTriggered ? "Auto Debug: " : string.Empty) + exception.Message);
        }
    }

    /// <summary>
    /// Vision answers are saved as the Station vision. Code answers must pass the interface, parser
    /// and compiler gates; a rejected answer is sent back for repair while attempts remain, and a
    /// valid one is written over the unchanged station.md it was requested for.
    /// </summary>
    private async Task RunLocalLlmRequestAsync(
        GH_Document? document,
        long version,
        string model,
        IReadOnlyList<OllamaChatMessage> messages,
        AiRequestContext context,
        CancellationToken cancellationToken)
    {
        string label = FormatBackendLabel(context.LlmBackend, model);
        try
        {
            for (int attempt = 0; ; attempt++)
            {
                OllamaChatResult result = await RequestLocalLlmAsync(context.LlmBackend, model, messages, cancellationToken).ConfigureAwait(false);
                lock (_aiSync)
                {
                    if (version != _requestVersion) return;
                    AppendTraceUnsafe($"\n\n# RAW RESPONSE {attempt}\n{result.Content}");
                }

                if (context.Action == AiStationAction.PolishVision)
                {
                    AiStationVisionSaveResult saved = AiStationWorkflow.SaveVision(context.Layout, context.Station.Definition.Name, result.Content);
                    lock (_aiSync)
                    {
                        if (version != _requestVersion) return;
                        _latestVisionPath = saved.VisionFilePath;
                        _latestResult = result.Content.Trim();
                        _aiStatus = $"Polished Station vision saved from {label}.";
                        CompleteOllamaSuccessUnsafe();
                    }

                    return;
                }

                string code = result.Content;
                string markdown;
                try
                {
                    code = AiStationWorkflow.NormalizeGeneratedCode(code);
                    markdown = BuildValidatedStationMarkdown(context.Station, code);
                }
                catch (Exception exception) when (exception is AiStationWorkflowException or StationFormatException or DaltaLor.Runtime.StationCompilationException)
                {
                    lock (_aiSync)
                    {
                        if (version != _requestVersion) return;
                        _latestRejectedCode = code;
                        _latestRejectedCodeError = exception.Message;
                        _latestRejectedCodeRequestVersion = version;
                        // A rejection inside a repair chain counts as used, so Auto Debug starts
                        // no second chain for it.
                        _latestRejectedCodeAutoDebugConsumed = context.Action == AiStationAction.DebugCode || context.DebugRetries > 0;
                        AppendTraceUnsafe($"\n\n# VALIDATION ERROR {attempt}\n{exception.Message}");
                    }

                    if (attempt >= context.DebugRetries)
                    {
                        CompleteOllamaFailure(version, $"Generated code was rejected after {attempt + 1} attempt(s); station.md was not changed: {exception.Message}");
                        return;
                    }

                    messages = AiStationWorkflow.BuildDebugCodeMessages(context.Station, code, exception.Message, BuildGroundedApiContext(context.Station, code, exception.Message));
                    AppendTrace("\n\n" + FormatTraceRequest(label, AiStationAction.DebugCode, attempt + 1, messages));
                    continue;
                }

                lock (_aiSync)
                {
                    if (version != _requestVersion) return;
                }

                WriteGeneratedStation(context.Layout, context.Station, context.StationFingerprint, markdown, document);
                lock (_aiSync)
                {
                    _latestResult = code;
                    _latestRejectedCode = string.Empty;
                    _latestRejectedCodeError = string.Empty;
                    _aiStatus = $"{FormatAction(context.Action)}: validated code from {label} was written after saving 'Before AI Code'; the Station reloads.";
                    CompleteOllamaSuccessUnsafe();
                }

                return;
            }
        }
        catch (OperationCanceledException)
        {
            CompleteOllamaFailure(version, "The local LLM request was cancelled or reached its time limit.");
        }
        catch (Exception exception) when (exception is OllamaException or ArgumentException or InvalidOperationException or AiStationWorkflowException or StationFormatException or IOException or UnauthorizedAccessException)
        {
            CompleteOllamaFailure(version, $"{FormatAction(context.Action)} failed: {exception.Message}");
        }
        finally
        {
            ScheduleAiCanvasRefresh(document);
        }
    }

    /// <summary>Interface, parser and compiler gates; a failure throws before anything is written.</summary>
    private static string BuildValidatedStationMarkdown(ParsedStation station, string code)
    {
        string markdown = AiStationWorkflow.BuildStationMarkdownWithCode(station, code);
        new DaltaLorStationCandidateCompiler().Validate(StationParser.Parse(markdown).Code);
        return markdown;
    }

    /// <summary>Writes only over the exact station.md the candidate was made for, after saving 'Before AI Code'.</summary>
    private void WriteGeneratedStation(ProjectLayout layout, ParsedStation station, string expectedFingerprint, string markdown, GH_Document? document)
    {
        if (!StationFileFingerprint.ComputeSha256(layout.StationFilePath).Equals(expectedFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new AiStationWorkflowException("station.md changed after this candidate was requested; it was not written.");
        }

        StationHistoryStore.SaveCurrent(layout, station.Definition.Name, null, null, "Before AI Code");
        AiStationWorkflow.SaveStationMarkdownAtomically(layout.StationFilePath, markdown);
        ScheduleGeneratedCodeReload(document);
    }

    private async Task RefreshOllamaCatalogAsync(GH_Document? document)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(7));
            IReadOnlyList<OllamaModelInfo> models = await SharedOllamaClient.ListModelsAsync(timeout.Token).ConfigureAwait(false);
            lock (_aiSync) _ollamaModels = models;
        }
        catch (Exception exception) when (exception is OllamaException or OperationCanceledException)
        {
            // An unreachable catalog leaves the selectors as they are; a request then reports
            // the Ollama error itself.
            lock (_aiSync) _ollamaModels = Array.Empty<OllamaModelInfo>();
        }
        finally
        {
            lock (_aiSync) _catalogRefreshRunning = false;
        }

        ScheduleAiCanvasRefresh(document, updateSelectors: true);
    }

    /// <summary>
    /// Binds the monitor to the current project's mailbox once; a changed project location
    /// cancels the request of the previous mailbox. A pending request of this Station is recovered.
    /// </summary>
    private void EnsureAgentMailboxMonitor()
    {
        ProjectLayout? layout = CurrentLayout;
        ParsedStation? station = CurrentStation;
        if (layout is null || station is null)
        {
            return;
        }

        lock (_aiSync)
        {
            if (_agentMailbox is not null && _agentMailbox.RootDirectory.Equals(Path.GetFullPath(layout.RootDirectory), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        DisposeAgentMailbox(cancelPending: true, "The Station project location changed; the previous agent request was cancelled.");
        try
        {
            AgentMailboxWorkspace mailbox = AgentMailboxStore.Ensure(layout);
            lock (_aiSync)
            {
                _agentMailbox = mailbox;
                _agentMailboxMonitor = new AgentMailboxMonitor(mailbox, HandleAgentMailboxResult, TimeSpan.FromSeconds(1), IsCurrentAgentRequest);
                RecoverPendingAgentRequestUnsafe(mailbox, station.Definition.StationId);
            }
        }
        catch (Exception exception) when (exception is AgentMailboxException or IOException or UnauthorizedAccessException)
        {
            lock (_aiSync) _aiStatus = "Agent mailbox unavailable: " + exception.Message;
        }
    }

    /// <summary>
    /// Writes one Station-bound request. With ACP the exact channel and model are resolved before
    /// anything is written, and a failed turn ends the request without any fallback.
    /// </summary>
    private void BeginAgentMailboxRequest(
        AiStationAction action,
        string prompt,
        AiStationExistingContextMode contextMode,
        string adapter,
        string channel,
        string model)
    {
        try
        {
            ProjectLayout layout = CurrentLayout ?? throw new AiStationWorkflowException("Wait until the Station is loaded.");
            ParsedStation station = CurrentStation ?? throw new AiStationWorkflowException("Wait until station.md is loaded.");
            AgentMailboxWorkspace mailbox;
            string[] localModels;
            lock (_aiSync)
            {
                mailbox = _agentMailbox ?? throw new AiStationWorkflowException("The agent mailbox is not ready. Save the Grasshopper document first.");
                if (_pendingAgentRequest is not null)
                {
                    throw new AiStationWorkflowException("An agent request or candidate is still pending. Accept, reject or cancel it first.");
                }

                localModels = _ollamaModels.Select(candidate => candidate.Name).ToArray();
            }

            string transport = AgentMailboxTransport.ParseExact(adapter);
            string instruction = BuildAgentInstruction(action, prompt);
            string responseType = action is AiStationAction.RawVision or AiStationAction.PolishVision
                ? AgentMailboxExpectedResponseType.StationVisionCandidate
                : AgentMailboxExpectedResponseType.StationCodeCandidate;
            string fingerprint = StationFileFingerprint.ComputeSha256(layout.StationFilePath);
            RestrictedAcpRunnerOptions? acp = transport == AgentMailboxTransport.Acp
                ? DaltaLorRestrictedAcpRuntime.ResolveOptions(TimeSpan.FromMinutes(10), channel, model, localModels, BuildAgentSelectedProjectContexts(layout, station))
                : null;
            AgentMailboxCreateResult created = AgentMailboxStore.Create(mailbox, new AgentMailboxCreateRequest(
                ProjectManifestStore.LoadOrCreate(layout).ProjectId,
                station.Definition.StationId,
                "GL AI Station",
                action.ToString(),
                instruction,
                BuildAgentStationContext(layout, station, action, contextMode, instruction, responseType, fingerprint),
                responseType,
                transport,
                TimeSpan.FromDays(1))
            {
                SourceFingerprint = fingerprint,
                ModelChannel = acp?.ModelSelection.Channel ?? string.Empty,
                Model = acp?.ModelSelection.Model ?? string.Empty
            });
            CancellationTokenSource? cancellation = null;
            lock (_aiSync)
            {
                _agentRequestId = created.Request.Document.RequestId;
                _pendingAgentRequest = created.Request;
                _pendingAgentResponse = null;
                _aiStatus = acp is null
                    ? $"Agent request {_agentRequestId} waits in agent/mailbox/inbox for a file-capable agent."
                    : $"Agent request {_agentRequestId} was handed to restricted ACP ({acp.ModelSelection.DisplayChannel} / {acp.ModelSelection.Model}).";
                _llmTrace = $"# AGENT MAILBOX REQUEST\nRequest: {_agentRequestId}\nAdapter: {transport}\nExpected response: {responseType}\n\n{instruction}";
                if (acp is not null)
                {
                    _agentAcpCancellation?.Dispose();
                    _agentAcpCancellation = cancellation = new CancellationTokenSource();
                }
            }

            if (acp is null || cancellation is null)
            {
                return;
            }

            GH_Document? document = OnPingDocument();
            _ = Task.Run(async () =>
            {
                RestrictedAcpDispatchResult dispatch;
                try
                {
                    dispatch = await new RestrictedAcpRunner().RunAsync(created, mailbox, acp, cancellation.Token).ConfigureAwait(false);
                }
                catch (AgentMailboxException exception)
                {
                    dispatch = new RestrictedAcpDispatchResult(RestrictedAcpDispatchState.Failed, "Restricted ACP failed closed: " + exception.Message, "No provider or agent fallback was started.");
                }

                AppendTrace("\n\n## RESTRICTED ACP\n" + dispatch.Trace);
                if (dispatch.State != RestrictedAcpDispatchState.Completed)
                {
                    EndFailedAgentDispatch(mailbox, created, dispatch.Status);
                }

                ScheduleAiCanvasRefresh(document);
            });
        }
        catch (Exception exception) when (exception is AiStationWorkflowException or AgentMailboxException or ProjectManifestException or IOException or UnauthorizedAccessException)
        {
            SetAiError("Agent request was not sent: " + exception.Message);
        }
    }

    /// <summary>
    /// A vision candidate replaces the Station vision. A code candidate (statements or a complete
    /// station.md, of which only the code is taken) keeps the active frontmatter and interface and
    /// must pass the same gates as local code. A failed gate leaves the candidate pending.
    /// </summary>
    private void AcceptAgentCandidate()
    {
        AgentMailboxRequest? request;
        AgentMailboxResponse? response;
        lock (_aiSync)
        {
            request = _pendingAgentRequest;
            response = _pendingAgentResponse;
        }

        if (request is null || response is null)
        {
            SetAiError("No agent candidate is waiting for acceptance.");
            return;
        }

        try
        {
            ProjectLayout layout = CurrentLayout ?? throw new AiStationWorkflowException("Wait until the Station is loaded.");
            ParsedStation station = CurrentStation ?? throw new AiStationWorkflowException("Wait until station.md is loaded.");
            string content = response.Content;
            if (response.Document.ResponseType.Equals(AgentMailboxExpectedResponseType.StationVisionCandidate, StringComparison.OrdinalIgnoreCase))
            {
                AiStationVisionSaveResult saved = AiStationWorkflow.SaveVision(layout, station.Definition.Name, content);
                lock (_aiSync)
                {
                    _latestVisionPath = saved.VisionFilePath;
                    _latestResult = content.Trim();
                    _aiStatus = "Agent vision candidate accepted and saved as the Station vision.";
                    ClearPendingAgentCandidateUnsafe();
                }
            }
            else
            {
                string code = content.TrimStart('\uFEFF').StartsWith("---json", StringComparison.Ordinal)
                    ? StationParser.Parse(content).Code
                    : AiStationWorkflow.NormalizeGeneratedCode(content);
                WriteGeneratedStation(layout, station, request.Document.SourceFingerprint, BuildValidatedStationMarkdown(station, code), OnPingDocument());
                lock (_aiSync)
                {
                    _latestResult = code;
                    _aiStatus = "Agent code candidate accepted after interface, parser, compiler and fingerprint gates; the Station reloads.";
                    _llmTrace += "\n\n## AGENT CANDIDATE ACCEPTED";
                    ClearPendingAgentCandidateUnsafe();
                }
            }

            ScheduleAiCanvasRefresh(OnPingDocument());
        }
        catch (Exception exception) when (exception is AiStationWorkflowException or StationFormatException or DaltaLor.Runtime.StationCompilationException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            SetAiError("Agent candidate was not applied; it remains pending: " + exception.Message);
        }
    }
}
