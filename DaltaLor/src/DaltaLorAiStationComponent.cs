/*
 * Adds a local AI channel on top of the base Station component. It registers extra controls and
 * five text outputs, and places companion buttons, panels and value lists on the canvas that are
 * wired to those controls. Each solve reads every control, turns false-to-true and true-to-false
 * changes of the boolean controls into actions (voice recording, LLM requests, debug repair, agent
 * mailbox send/accept/reject), then copies the shared state into a snapshot and writes it to the
 * marked outputs. Whisper worker events and async LLM and mailbox callbacks change the state only
 * while holding _aiSync, then schedule a canvas refresh so the next solve shows the change. A
 * request version counter lets cancellation make late results from older requests stale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino;

namespace DaltaLor;

public sealed partial class DaltaLorAiStationComponent : DaltaLorStationComponent, IDaltaLorAttachedLayoutProfile
{
    /// <summary>
    /// Control identifiers. Each is the key of a station control input and also the role suffix of
    /// the companion object created for it through BuildAiCompanionMarker.
    /// </summary>
    private const string RunPromptId = "ai_run_prompt";
    private const string PromptTextId = "ai_prompt_text";
    private const string ActionModeId = "ai_action_mode";
    /// <summary>
    /// Identifiers of the older per-action controls. No control definition below uses them any
    /// more; MigrateLegacyActionCompanions looks them up to read the prompt text from old
    /// companions and to remove the ones left unconnected.
    /// </summary>
    private const string VoiceToVisionId = "ai_voice_to_vision";
    private const string VoiceToVisionTextId = "ai_voice_to_vision_text";
    private const string VoiceToLlmVisionId = "ai_voice_to_llm_vision";
    private const string VoiceToLlmVisionTextId = "ai_voice_to_llm_vision_text";
    private const string VoiceToCodeId = "ai_voice_to_code";
    private const string VoiceToCodeTextId = "ai_voice_to_code_text";
    private const string VisionToCodeId = "ai_vision_to_code";
    private const string ExistingContextModeId = "ai_existing_context_mode";
    private const string DebugCodeId = "ai_debug_code";
    private const string DebugIterationsId = "ai_debug_iterations";
    private const string AutoDebugId = "ai_auto_debug";
    private const string MicrophoneId = "ai_microphone";
    private const string WhisperModelId = "ai_whisper_model";
    private const string LanguageId = "ai_language";
    private const string OllamaModelId = "ai_ollama_model";
    private const string LlmBackendId = "ai_llm_backend";
    private const string SendAgentId = "ai_start_hermes";
    private const string AgentAdapterId = "ai_agent_adapter";
    private const string AgentModelChannelId = "ai_agent_model_channel";
    private const string AgentExactModelId = "ai_agent_exact_model";
    private const string AcceptAgentCandidateId = "ai_accept_agent_candidate";
    private const string RejectAgentCandidateId = "ai_reject_agent_candidate";
    /// <summary>
    /// Prefix of every companion Description this component writes. BuildAiCompanionMarker appends
    /// the instance GUID and a role, so RemoveOwnedAiCompanionUi can find exactly this instance's
    /// objects with one StartsWith test.
    /// </summary>
    private const string CompanionMarkerPrefix = "DaltaLor ai-station-ui:";
    /// <summary>
    /// FindMarkedOutput matches these texts against the start of an output's Description, so each
    /// output description in RegisterOutputParams must keep its marker as the very first text.
    /// </summary>
    private const string AiStatusOutputMarker = "DaltaLor ai-station-status-output";
    private const string AiResultOutputMarker = "DaltaLor ai-station-result-output";
    private const string VisionFileOutputMarker = "DaltaLor ai-station-vision-file-output";
    private const string AiGuideOutputMarker = "DaltaLor ai-station-guide-output";
    private const string LlmTraceOutputMarker = "DaltaLor ai-station-llm-trace-output";
    /// <summary>
    /// Three-second hold, the same length the Run control's help text gives for switching from a
    /// prompt click to voice.
    /// </summary>
    private static readonly TimeSpan VoiceHoldThreshold = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Static, so every AI Station in the process shares one client and its connection pool. The
    /// infinite timeout leaves time limits to the per-request CancellationTokenSource made in
    /// StartLocalLlmRequest, which is either 30 minutes or unlimited.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new()
    {
        BaseAddress = OllamaClient.DefaultServer,
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };
    private static readonly OllamaClient SharedOllamaClient = new(SharedHttpClient);
    /// <summary>
    /// Lock for all the mutable AI fields below. Methods whose names end in Unsafe read or write
    /// these fields and expect the caller to hold this lock already.
    /// </summary>
    private readonly object _aiSync = new();
    private WhisperWorkerProcess? _whisperWorker;
    /// <summary>
    /// Placeholder runtime info until StartWhisperWorker stores the result of
    /// WhisperRuntimeLocator.Locate; the snapshot shows its Message as runtime status.
    /// </summary>
    private WhisperRuntimeInfo _whisperRuntime = new(false, string.Empty, string.Empty, "Whisper runtime not checked yet.");
    /// <summary>
    /// Catalogs reported by the Whisper "ready" message and by the Ollama catalog refresh.
    /// EnsureAiSelectors copies them under the lock to build the drop-down lists.
    /// </summary>
    private IReadOnlyList<WhisperInputDevice> _microphones = Array.Empty<WhisperInputDevice>();
    private IReadOnlyList<string> _whisperModels = Array.Empty<string>();
    private IReadOnlyList<OllamaModelInfo> _ollamaModels = Array.Empty<OllamaModelInfo>();
    /// <summary>
    /// Cancellation source of the LLM request that is running, or null. It is swapped and disposed
    /// under the lock, so at most one source is stored here at a time.
    /// </summary>
    private CancellationTokenSource? _ollamaCancellation;
    /// <summary>
    /// Set while a voice action is recording or transcribing. The "result", "cancelled", "error"
    /// and "exited" worker messages clear it, and so do cancellation and worker disposal.
    /// </summary>
    private AiStationAction? _activeVoiceAction;
    /// <summary>
    /// GUID text of the agent mailbox request in progress; empty means none. Callers compare it
    /// with Guid.TryParse, so the text format of the GUID does not matter.
    /// </summary>
    private string _agentRequestId = string.Empty;
    /// <summary>
    /// -1 until the worker's "ready" message reports the system default input device.
    /// </summary>
    private int _defaultMicrophoneId = -1;
    private string _aiStatus = "Starting local Whisper and checking local Ollama...";
    private string _latestResult = string.Empty;
    private string _latestAudioPath = string.Empty;
    private bool _voiceCommandSent;
    /// <summary>
    /// Together with the two voice fields, this makes StartLocalLlmRequest refuse a second request
    /// while one is running.
    /// </summary>
    private bool _ollamaBusy;
    /// <summary>
    /// Stops a second catalog refresh from starting while one is already running;
    /// BeginOllamaCatalogRefresh checks and sets it under the lock.
    /// </summary>
    private bool _catalogRefreshRunning;
    /// <summary>
    /// Set on removal or document close. Every UI-thread callback checks it again before touching
    /// the canvas, because the callback can run after teardown has started.
    /// </summary>
    private bool _aiDocumentClosing;
    /// <summary>
    /// Values of the boolean controls from the previous solve. SolveInstance compares them with the
    /// current values to find edges, so a button held down or a toggle left on fires once, not on
    /// every solve.
    /// </summary>
    private bool _previousRunPrompt;
    private bool _previousDebugCode;
    private bool _previousSendAgent;
    private bool _previousAcceptAgentCandidate;
    private bool _previousRejectAgentCandidate;
    private AgentMailboxWorkspace? _agentMailbox;
    private AgentMailboxMonitor? _agentMailboxMonitor;
    private CancellationTokenSource? _agentAcpCancellation;
    private AgentMailboxRequest? _pendingAgentRequest;
    private AgentMailboxResponse? _pendingAgentResponse;
    /// <summary>
    /// Raised for each new LLM request and by CancelAiWork. A completion whose captured version no
    /// longer matches is treated as stale and ignored, as CompleteOllamaFailure does.
    /// </summary>
    private long _requestVersion;
    private DateTimeOffset _voicePressedAtUtc;
    private string _latestVisionPath = string.Empty;
    /// <summary>
    /// Existing-context choice handed to ContinueAfterTranscription when a voice transcript
    /// arrives; true means revise the current vision or code.
    /// </summary>
    private bool _pendingIncludeExisting = true;
    /// <summary>
    /// Recomputed on every solve: the repair attempt count when Auto Debug is on and the count is
    /// positive, otherwise 0.
    /// </summary>
    private int _configuredAutoDebugIterations;
    /// <summary>
    /// "fingerprint|error" key of the last state for which Auto Debug started a repair. A repeated
    /// key means the same error on the same station.md, so no second chain starts.
    /// </summary>
    private string _lastAutoDebugKey = string.Empty;
    /// <summary>
    /// Latest generated code candidate that failed validation, with its error and request version.
    /// ReadAutoDebugError offers that error to Auto Debug until the consumed flag is set.
    /// </summary>
    private string _latestRejectedCode = string.Empty;
    private string _latestRejectedCodeError = string.Empty;
    private long _latestRejectedCodeRequestVersion;
    private bool _latestRejectedCodeAutoDebugConsumed;
    private string _llmTrace = "No local LLM request has been sent yet.";
    private AiStationLlmBackend _pendingLlmBackend = AiStationLlmBackend.DirectOllama;
    private string _pendingOllamaModel = string.Empty;

    public DaltaLorAiStationComponent()
        : base("DaltaLor AI Station", "GL AI Station",
            "A complete DaltaLor Station with four explicit local voice/LLM actions for one vision and one station.md.")
    {
    }

    /// <summary>
    /// Fixed GUID that Grasshopper uses to match saved component instances to this type. Changing
    /// it stops existing definitions from loading this component.
    /// </summary>
    public override Guid ComponentGuid => new("A94E979F-A8D4-4198-9F0D-8538DC4E292A");
    protected override System.Drawing.Bitmap Icon => DaltaLorIcons.AiStation;
    /// <summary>
    /// Hidden exposure keeps the component off the toolbar tabs. It can still be placed by other
    /// means and loaded from saved files.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    protected override bool EnablesDirectStationFileWatch => false;
    float IDaltaLorAttachedLayoutProfile.AttachedDefaultsHorizontalGap => 420f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedPanelWidths => true;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedDefaultsVertically => true;
    float IDaltaLorAttachedLayoutProfile.AttachedOutputsHorizontalGap => 280f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedOutputPanelWidths => true;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedOutputsVertically => true;

    /// <summary>
    /// Base outputs come first, then the five AI text outputs. They are found later by the marker
    /// at the start of their description, not by index, so any number of base outputs is fine.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        base.RegisterOutputParams(pManager);
        pManager.AddTextParameter("AI Status", "AI Status",
            "DaltaLor ai-station-status-output: current microphone, Whisper, Ollama, validation or write state.",
            GH_ParamAccess.item);
        pManager.AddTextParameter("Latest AI Result", "AI Result",
            "DaltaLor ai-station-result-output: latest transcript, polished vision or generated code accepted by the workflow.",
            GH_ParamAccess.item);
        pManager.AddTextParameter("Vision File", "Vision File",
            "DaltaLor ai-station-vision-file-output: the single authoritative named Station vision file.",
            GH_ParamAccess.item);
        pManager.AddTextParameter("AI Explanation & Next Step", "AI Guide",
            "DaltaLor ai-station-guide-output: explanation of the four explicit local AI actions.",
            GH_ParamAccess.item);
        pManager.AddTextParameter("LLM Trace", "LLM Trace",
            "DaltaLor ai-station-llm-trace-output: exact role-labelled requests, raw responses and validation errors for the latest explicit local LLM action.",
            GH_ParamAccess.item);
    }

    /// <summary>
    /// Copies the base controls first, then appends exactly 18 AI controls, which fills the array
    /// sized 18 + base count. Adding or removing a definition below needs a matching change of that
    /// 18, or the array is too short or ends with a null slot.
    /// </summary>
    protected override IReadOnlyList<StationControlDefinition> GetStationControlDefinitions()
    {
        IReadOnlyList<StationControlDefinition> baseControls = base.GetStationControlDefinitions();
        var controls = new StationControlDefinition[18 + baseControls.Count];
        int index = 0;
        foreach (StationControlDefinition control in baseControls)
        {
            controls[index++] = control;
        }

        controls[index++] = new StationControlDefinition(
            RunPromptId,
            "Run Prompt Or Hold Voice",
            "Run Prompt / Hold Voice",
            "Short click runs the Prompt below in the selected Action Mode. Hold at least 3 seconds to transcribe voice. Vision To Code ignores Prompt and voice.",
            typeof(Param_Boolean));
        controls[index++] = new StationControlDefinition(
            PromptTextId,
            "AI Prompt",
            "Prompt",
            "The single written instruction used by a short Run click. Action Mode decides whether it becomes raw vision, polished vision or code.",
            typeof(Param_String));
        controls[index++] = new StationControlDefinition(
            ActionModeId,
            "AI Action Mode",
            "Action Mode",
            "Raw Vision, Polish Vision, Generate/Modify Code or Vision To Code.",
            typeof(Param_String));
        controls[index++] = new StationControlDefinition(
            ExistingContextModeId,
            "Existing Context Mode",
            "Context Mode",
            "Start New omits the current vision/code for Polish Vision and Generate/Modify Code. Include Existing asks Ollama to revise it. Vision To Code always uses the saved vision.",
            typeof(Param_String));
        controls[index++] = new StationControlDefinition(
            DebugCodeId,
            "Debug Code",
            "Debug Code",
            "Repair either a Station load/compile/runtime error or the latest generated AI code candidate rejected by validation.",
            typeof(Param_Boolean));
        controls[index++] = new StationControlDefinition(
            DebugIterationsId,
            "Maximum Repair Attempts",
            "Max Repair Attempts",
            "Maximum local repair attempts for manual and automatic Debug. Default 1. Local models have no hidden hardcoded maximum.",
            typeof(Param_Integer));
        controls[index++] = new StationControlDefinition(
            AutoDebugId,
            "Auto Debug",
            "Auto Debug",
            "False by default. When enabled, one repair sequence runs per distinct Station error and generated compile errors are iteratively repaired.",
            typeof(Param_Boolean));
        controls[index++] = new StationControlDefinition(
            MicrophoneId,
            "AI Microphone",
            "Microphone",
            "Local sounddevice input ID used by the three voice actions.",
            typeof(Param_Integer));
        controls[index++] = new StationControlDefinition(
            WhisperModelId,
            "AI Whisper Model",
            "Whisper",
            "Installed local faster-whisper model used for voice transcription.",
            typeof(Param_String));
        controls[index++] = new StationControlDefinition(
            LanguageId,
            "AI Spoken Language",
            "Language",
            "Spoken language code; de is the default and empty enables automatic detection.",
            typeof(Param_String));
        controls[index++] = new StationControlDefinition(
            OllamaModelId,
            "AI Ollama Model",
            "LLM Model",
            "Installed local Ollama model used by the direct, stateless LLM backend.",
            typeof(Param_String));
        controls[index++] = new StationControlDefinition(
            LlmBackendId,
            "AI Backend",
            "AI Backend",
            "Direct Ollama is the local stateless LLM backend. Agents are selected separately through Agent Adapter.",
            typeof(Param_String));
        controls[index++] = new StationControlDefinition(
            SendAgentId,
            "Send To Agent Mailbox",
            "Send To Agent",
            "Creates one Station-scoped agent mailbox request. The response remains a candidate until Accept Agent Candidate is pressed and all Station gates pass.",
            typeof(Param_Boolean));
        controls[index++] = new StationControlDefinition(
            AgentAdapterId,
            "Agent Adapter",
            "Agent Adapter",
            "Manual Files or restricted local ACP. The selected adapter is exact; failure stops without another adapter, provider or model.",
            typeof(Param_String));
        controls[index++] = new StationControlDefinition(
            AgentModelChannelId,
            "Agent Model Channel",
            "Agent Model Channel",
            "Exact ACP model channel. Ollama Local is productive; OpenAI OAuth remains unavailable until the separate safety gates pass.",
            typeof(Param_String));
        controls[index++] = new StationControlDefinition(
            AgentExactModelId,
            "Agent Exact Model",
            "Agent Exact Model",
            "Exact installed model for the selected ACP channel. No auto-selection or fallback occurs at Send.",
            typeof(Param_String));
        controls[index++] = new StationControlDefinition(
            AcceptAgentCandidateId,
            "Accept Agent Candidate",
            "Accept Agent",
            "Applies exactly the pending agent candidate after fingerprint, parser, interface, compiler, history and controlled reload gates.",
            typeof(Param_Boolean));
        // The last slot is assigned without index++ because nothing follows it.
        controls[index] = new StationControlDefinition(
            RejectAgentCandidateId,
            "Reject Agent Candidate",
            "Reject Agent",
            "Rejects the pending agent candidate without changing the Station vision or code.",
            typeof(Param_Boolean));
        return controls;
    }

    /// <summary>
    /// Clears the closing flag that an earlier removal may have left set, then starts the Whisper
    /// worker and the model catalog lookup at once. Companion objects are added in a solution
    /// scheduled 5 ms later rather than directly, because the document is changed inside the
    /// ScheduleSolution callback, before that solution runs; ExpireSolution then makes this
    /// component solve again with its new sources.
    /// </summary>
    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        _aiDocumentClosing = false;
        StartWhisperWorker(document);
        BeginOllamaCatalogRefresh(document);
        document.ScheduleSolution(5, scheduledDocument =>
        {
            EnsureAiCompanionUi(scheduledDocument);
            EnsureAiOutputPanels(scheduledDocument);
            ExpireSolution(false);
        });
    }

    /// <summary>
    /// Order matters: the closing flag goes up first so callbacks queued by the cancelled work
    /// return early; Whisper is not restarted; the mailbox request is cancelled in the store; then
    /// the worker is disposed and this instance's unshared companions are removed before the base
    /// teardown.
    /// </summary>
    public override void RemovedFromDocument(GH_Document document)
    {
        _aiDocumentClosing = true;
        CancelAiWork("AI Station removed; local AI work cancelled.", restartWhisper: false);
        DisposeAgentMailbox(cancelPending: true, "AI Station was removed.");
        DisposeWhisperWorker();
        RemoveOwnedAiCompanionUi(document);
        base.RemovedFromDocument(document);
    }

    /// <summary>
    /// On close, AI work and the agent mailbox are torn down, but the companion objects stay in the
    /// file. On load or unload the flag is cleared and a worker is started again only if none
    /// exists.
    /// </summary>
    public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
    {
        if (context == GH_DocumentContext.Close)
        {
            _aiDocumentClosing = true;
            CancelAiWork("Document closing; local AI work cancelled.", restartWhisper: false);
            DisposeAgentMailbox(cancelPending: true, "Grasshopper document closed.");
            DisposeWhisperWorker();
        }
        else if (context is GH_DocumentContext.Loaded or GH_DocumentContext.Unloaded)
        {
            _aiDocumentClosing = false;
            if (_whisperWorker is null)
            {
                StartWhisperWorker(document);
            }
        }

        base.DocumentContextChanged(document, context);
    }

    /// <summary>
    /// The base Station solves first. All AI controls are then read on every solve, even when no
    /// edge occurs, because edge detection needs the current boolean values each time.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess dataAccess)
    {
        base.SolveInstance(dataAccess);

        bool runPrompt = TryGetStationControlBooleanValue(dataAccess, RunPromptId, out _);
        string promptText = TryGetStationControlTextValue(dataAccess, PromptTextId);
        AiStationAction actionMode = ParseActionMode(TryGetStationControlTextValue(dataAccess, ActionModeId));
        AiStationExistingContextMode contextMode = ParseExistingContextMode(TryGetStationControlTextValue(dataAccess, ExistingContextModeId));
        bool debugCode = TryGetStationControlBooleanValue(dataAccess, DebugCodeId, out _);
        int debugIterations = TryGetStationControlIntegerValue(dataAccess, DebugIterationsId, 1);
        bool autoDebug = TryGetStationControlBooleanValue(dataAccess, AutoDebugId, out _);
        // Example: Auto Debug on with 3 attempts gives 3; Auto Debug off, or attempts 0 or
        // negative, gives 0.
        _configuredAutoDebugIterations = autoDebug && debugIterations > 0 ? debugIterations : 0;
        int microphone = TryGetStationControlIntegerValue(dataAccess, MicrophoneId, -1);
        string whisperModel = TryGetStationControlTextValue(dataAccess, WhisperModelId);
        string language = TryGetStationControlTextValue(dataAccess, LanguageId);
        string ollamaModel = TryGetStationControlTextValue(dataAccess, OllamaModelId);
        AiStationLlmBackend llmBackend = ParseLlmBackend(TryGetStationControlTextValue(dataAccess, LlmBackendId));
        bool sendAgent = TryGetStationControlBooleanValue(dataAccess, SendAgentId, out _);
        string agentAdapter = TryGetStationControlTextValue(dataAccess, AgentAdapterId);
        string agentChannel = TryGetStationControlTextValue(dataAccess, AgentModelChannelId);
        string agentModel = TryGetStationControlTextValue(dataAccess, AgentExactModelId);
        bool acceptAgent = TryGetStationControlBooleanValue(dataAccess, AcceptAgentCandidateId, out _);
        bool rejectAgent = TryGetStationControlBooleanValue(dataAccess, RejectAgentCandidateId, out _);

        // Called on every solve, so the mailbox monitor exists before any send, accept or reject
        // below.
        EnsureAgentMailboxMonitor();
        // Previous values are stored right after the edges are computed, so a true value that
        // stays true in later solves does not start the same action again.
        bool sendAgentRisingEdge = sendAgent && !_previousSendAgent;
        bool acceptAgentRisingEdge = acceptAgent && !_previousAcceptAgentCandidate;
        bool rejectAgentRisingEdge = rejectAgent && !_previousRejectAgentCandidate;
        _previousSendAgent = sendAgent;
        _previousAcceptAgentCandidate = acceptAgent;
        _previousRejectAgentCandidate = rejectAgent;
        if (sendAgentRisingEdge)
        {
            BeginAgentMailboxRequest(actionMode, promptText, contextMode, agentAdapter, agentChannel, agentModel);
        }

        // Accept is checked before reject; if both buttons rise in the same solve, only accept
        // runs.
        if (acceptAgentRisingEdge)
        {
            AcceptAgentCandidate();
        }
        else if (rejectAgentRisingEdge)
        {
            RejectAgentCandidate();
        }

        // The previous Run value is passed by ref so HandleVoiceEdge updates the field itself.
        HandleVoiceEdge(actionMode, runPrompt, ref _previousRunPrompt, microphone, whisperModel, language, ollamaModel, llmBackend, promptText, contextMode);

        // A manual Debug press always wins. Otherwise Auto Debug starts a repair once for each new
        // key. Example: error "E1" on a station.md whose hash is h gives key "h|E1"; later solves
        // with the same key do nothing, and once the error is gone the key resets, so a later
        // return of "E1" triggers again.
        bool debugRisingEdge = debugCode && !_previousDebugCode;
        _previousDebugCode = debugCode;
        if (debugRisingEdge)
        {
            BeginDebugCode(ollamaModel, llmBackend, debugIterations, autoTriggered: false);
        }
        else if (autoDebug && !string.IsNullOrWhiteSpace(ReadAutoDebugError()))
        {
            // Read again instead of reusing the value from the condition above; the value is read
            // fresh each time, so the key matches what the repair will see.
            string error = ReadAutoDebugError();
            string key = BuildAutoDebugKey(error);
            if (!string.Equals(key, _lastAutoDebugKey, StringComparison.Ordinal))
            {
                _lastAutoDebugKey = key;
                BeginDebugCode(ollamaModel, llmBackend, debugIterations, autoTriggered: true);
            }
        }
        else if (string.IsNullOrWhiteSpace(ReadAutoDebugError()))
        {
            _lastAutoDebugKey = string.Empty;
        }

        // The snapshot is taken under the lock, so the outputs below come from one consistent
        // state, and the outputs are written without holding the lock.
        AiSnapshot snapshot;
        lock (_aiSync)
        {
            snapshot = CaptureAiSnapshotUnsafe();
        }

        SetMarkedOutput(dataAccess, AiStatusOutputMarker, snapshot.Status);
        SetMarkedOutput(dataAccess, AiResultOutputMarker, snapshot.LatestResult);
        SetMarkedOutput(dataAccess, VisionFileOutputMarker, snapshot.VisionPath);
        SetMarkedOutput(dataAccess, AiGuideOutputMarker, BuildAiGuide(snapshot));
        SetMarkedOutput(dataAccess, LlmTraceOutputMarker, snapshot.LlmTrace);
    }

    /// <summary>
    /// The cancel item is enabled only while IsAiBusy reports running voice, LLM or agent work.
    /// </summary>
    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        Menu_AppendItem(menu, "Refresh AI microphones and local models", OnRefreshAiRuntimeClicked);
        Menu_AppendItem(menu, "Cancel current AI Station action", OnCancelAiWorkClicked, IsAiBusy());
    }

    /// <summary>
    /// A rising edge starts voice handling and a falling edge ends it, each in its own solve. Both
    /// use the Action Mode and values read in that solve, so a mode change while the button is held
    /// applies on release.
    /// </summary>
    private void HandleVoiceEdge(
        AiStationAction action,
        bool trigger,
        ref bool previousTrigger,
        int microphone,
        string whisperModel,
        string language,
        string ollamaModel,
        AiStationLlmBackend llmBackend,
        string text,
        AiStationExistingContextMode contextMode)
    {
        bool risingEdge = trigger && !previousTrigger;
        bool fallingEdge = !trigger && previousTrigger;
        previousTrigger = trigger;

        if (risingEdge)
        {
            BeginVoiceAction(action, microphone);
        }

        if (fallingEdge)
        {
            EndVoiceAction(action, whisperModel, language, ollamaModel, llmBackend, text, contextMode);
        }
    }

    /// <summary>
    /// Called from the worker's MessageReceived event. Messages from a worker that has since been
    /// replaced, or addressed through OwnerId to another component instance, are dropped; an empty
    /// OwnerId is accepted. Only fields change under the lock; the values the follow-up needs are
    /// copied into locals first.
    /// </summary>
    private void HandleWhisperMessage(WhisperWorkerProcess source, WhisperWorkerMessage message, GH_Document? document)
    {
        AiStationAction? completedAction = null;
        string completedTranscript = string.Empty;
        string pendingModel = string.Empty;
        lock (_aiSync)
        {
            if (!ReferenceEquals(source, _whisperWorker))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(message.OwnerId)
                && !message.OwnerId.Equals(InstanceGuid.ToString("D"), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            switch (message.Type)
            {
                // The "ready" message replaces both catalogs and the default device; the refresh
                // at the end then rebuilds the selectors because the type is "ready".
                case "ready":
                    _microphones = message.Devices;
                    _whisperModels = message.Models;
                    _defaultMicrophoneId = message.DefaultInputDeviceId;
                    _aiStatus = $"AI Station ready: local Whisper sees {message.Devices.Count} microphone choice(s).";
                    break;
                case "recording":
                    _aiStatus = $"Recording for {FormatAction(_activeVoiceAction)}. Release the button when finished.";
                    break;
                case "transcribing":
                    _aiStatus = $"Recorded {message.AudioDurationSeconds:0.0} s. Local {message.Model} is transcribing...";
                    break;
                // Voice state is cleared before the follow-up runs, because the busy check in
                // StartLocalLlmRequest treats a set voice action or sent command as a running
                // action and would refuse the request.
                case "result":
                    completedAction = _activeVoiceAction;
                    completedTranscript = message.Text;
                    pendingModel = _pendingOllamaModel;
                    _activeVoiceAction = null;
                    _voiceCommandSent = false;
                    _latestResult = message.Text;
                    _latestAudioPath = message.AudioPath;
                    _aiStatus = $"Local transcription complete with {message.Model} | {message.Runtime}.";
                    break;
                // The status is replaced only when a voice action was actually pending and no LLM
                // request is running, so a cancel message cannot hide a running request's status.
                case "cancelled":
                    bool hadVoiceAction = _activeVoiceAction is not null || _voiceCommandSent;
                    _activeVoiceAction = null;
                    _voiceCommandSent = false;
                    if (hadVoiceAction && !_ollamaBusy)
                    {
                        _aiStatus = "Voice action cancelled. AI Station is ready again.";
                    }
                    break;
                case "error":
                case "exited":
                    _activeVoiceAction = null;
                    _voiceCommandSent = false;
                    // An error or exit with no text still gets a readable status instead of an
                    // empty one.
                    _aiStatus = string.IsNullOrWhiteSpace(message.Error)
                        ? "The local Whisper worker reported an unknown error."
                        : message.Error;
                    break;
            }
        }

        // Only a "result" that belonged to an active voice action continues. It both shows the
        // transcript in the Prompt panel and feeds it into the same instruction path used by typed
        // prompts.
        if (completedAction is { } action)
        {
            SchedulePromptPanelTranscript(document, completedTranscript);
            ContinueAfterTranscription(action, completedTranscript, pendingModel, _pendingLlmBackend, _pendingIncludeExisting, document);
        }

        ScheduleAiCanvasRefresh(document, message.Type == "ready");
    }

    /// <summary>
    /// Writes the trimmed transcript into this instance's Prompt panel on the UI thread. If the
    /// panel has been deleted or replaced, nothing happens. Exceptions from InvokeOnUiThread are
    /// swallowed, so failing to show the text never stops the workflow.
    /// </summary>
    private void SchedulePromptPanelTranscript(GH_Document? document, string transcript)
    {
        if (_aiDocumentClosing || document is null || string.IsNullOrWhiteSpace(transcript))
        {
            return;
        }

        try
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (_aiDocumentClosing)
                {
                    return;
                }

                string marker = BuildAiCompanionMarker(PromptTextId);
                GH_Panel? panel = document.Objects
                    .OfType<GH_Panel>()
                    .FirstOrDefault(candidate => string.Equals(candidate.Description, marker, StringComparison.Ordinal));
                if (panel is null)
                {
                    return;
                }

                panel.SetUserText(transcript.Trim());
                panel.ExpireSolution(false);
            }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Voice transcripts take the same ContinueWithInstruction path as typed prompts. The only
    /// difference is that includeExisting arrives already as a bool.
    /// </summary>
    private void ContinueAfterTranscription(
        AiStationAction action,
        string transcript,
        string ollamaModel,
        AiStationLlmBackend llmBackend,
        bool includeExisting,
        GH_Document? document)
    {
        ContinueWithInstruction(action, transcript, ollamaModel, llmBackend, includeExisting, document);
    }

    /// <summary>
    /// A typed prompt needs a live document. The context mode becomes a bool here: only
    /// IncludeExisting means true.
    /// </summary>
    private void BeginTextAction(
        AiStationAction action,
        string text,
        string ollamaModel,
        AiStationLlmBackend llmBackend,
        AiStationExistingContextMode contextMode)
    {
        GH_Document? document = OnPingDocument();
        if (document is null)
        {
            SetAiError("Grasshopper document is unavailable.");
            return;
        }

        ContinueWithInstruction(action, text, ollamaModel, llmBackend, contextMode == AiStationExistingContextMode.IncludeExisting, document);
    }

    /// <summary>
    /// Builds the request only from the saved vision and the loaded station; the prompt and voice
    /// are not used. Missing document, station or layout, and file errors, become an AI status.
    /// Other exception types are not caught here. A negative attempt count is clamped, e.g. -2
    /// becomes 0.
    /// </summary>
    private void BeginVisionToCode(
        string ollamaModel,
        AiStationLlmBackend llmBackend,
        int autoDebugIterations)
    {
        GH_Document? document = OnPingDocument();
        try
        {
            if (document is null)
            {
                throw new AiStationWorkflowException("Grasshopper document is unavailable.");
            }
            ProjectLayout layout = CurrentLayout ?? throw new AiStationWorkflowException("Wait until the Station is loaded.");
            ParsedStation station = CurrentStation ?? throw new AiStationWorkflowException("Wait until station.md is loaded.");
            string vision = AiStationWorkflow.ReadVision(layout);
            IReadOnlyList<OllamaChatMessage> messages = AiStationWorkflow.BuildVisionToCodeMessages(
                station,
                vision,
                BuildGroundedApiContext(station, vision, station.Code));
            StartLocalLlmRequest(document, AiStationAction.VisionToCode, ollamaModel, llmBackend, layout, station, messages, Math.Max(0, autoDebugIterations));
        }
        catch (Exception exception) when (exception is AiStationWorkflowException or IOException or UnauthorizedAccessException)
        {
            SetAiError(exception.Message);
        }
    }

    /// <summary>
    /// Checks the model and messages first, then hashes station.md so the request context records
    /// which file state the answer belongs to. Under the lock it refuses to start while anything
    /// else runs, gives the request a new version and cancellation source, and resets the trace to
    /// request 0. The async run is fire-and-forget; its result comes back through the
    /// version-checked completion methods.
    /// </summary>
    private void StartLocalLlmRequest(
        GH_Document? document,
        AiStationAction action,
        string model,
        AiStationLlmBackend llmBackend,
        ProjectLayout layout,
        ParsedStation station,
        IReadOnlyList<OllamaChatMessage> messages,
        int debugRetries)
    {
        try
        {
            OllamaClient.ValidateRequest(model, messages);
        }
        catch (ArgumentException exception)
        {
            SetAiError(exception.Message);
            return;
        }

        string stationFingerprint;
        try
        {
            stationFingerprint = StationFileFingerprint.ComputeSha256(layout.StationFilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SetAiError($"Cannot fingerprint the current station.md: {exception.Message}");
            return;
        }

        var context = new AiRequestContext(action, layout, station, stationFingerprint, Math.Max(0, debugRetries), llmBackend);
        string backendLabel = FormatBackendLabel(llmBackend, model);
        long version;
        CancellationTokenSource cancellation;
        lock (_aiSync)
        {
            if (_ollamaBusy || _voiceCommandSent || _activeVoiceAction.HasValue)
            {
                _aiStatus = "Another AI Station action is already running. Wait or cancel it.";
                return;
            }

            _ollamaBusy = true;
            version = ++_requestVersion;
            // Debug and retrying runs get no time limit; a single plain request is cancelled after
            // 30 minutes. Example: GenerateCode with 0 retries gets the 30-minute timeout.
            cancellation = action == AiStationAction.DebugCode || debugRetries > 0
                ? new CancellationTokenSource()
                : new CancellationTokenSource(TimeSpan.FromMinutes(30));
            // The previous source is disposed before being replaced, because this field always
            // holds the one for the newest request.
            _ollamaCancellation?.Dispose();
            _ollamaCancellation = cancellation;
            _aiStatus = $"Waiting for {backendLabel} to perform {FormatAction(action)}...";
            _llmTrace = FormatTraceRequest(backendLabel, action, 0, messages);
        }

        _ = RunLocalLlmRequestAsync(document, version, model.Trim(), messages, context, cancellation.Token);
    }

    /// <summary>
    /// Every call uses the same fixed options: no thinking output, at most 2048 predicted tokens
    /// and temperature 0.1. ConfigureAwait(false) resumes without returning to the caller's
    /// synchronization context.
    /// </summary>
    private static async Task<OllamaChatResult> RequestLocalLlmAsync(
        AiStationLlmBackend backend,
        string model,
        IReadOnlyList<OllamaChatMessage> messages,
        CancellationToken cancellationToken)
    {
        return await SharedOllamaClient.ChatAsync(
            model,
            messages,
            new OllamaGenerationOptions(
                Think: false,
                NumPredict: 2048,
                Temperature: 0.1),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the resolved vision file is missing or the workflow layer rejects it. Only
    /// AiStationWorkflowException is turned into null here.
    /// </summary>
    private static string? TryReadVision(ProjectLayout layout)
    {
        try
        {
            return File.Exists(AiStationWorkflow.ResolveVisionFilePath(layout))
                ? AiStationWorkflow.ReadVision(layout)
                : null;
        }
        catch (AiStationWorkflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses station.md from disk so edits made after the last load are used. Read failures or a
    /// file that no longer parses fall back to the code of the loaded station.
    /// </summary>
    private static string TryReadCurrentCode(ProjectLayout layout, ParsedStation fallback)
    {
        try
        {
            return StationParser.Parse(File.ReadAllText(layout.StationFilePath)).Code;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or StationFormatException)
        {
            return fallback.Code;
        }
    }

    /// <summary>
    /// The station.md hash is put in front of the error, so the same error text after an edit
    /// counts as a new state. Any failure, including a null layout, gives the bare error as key.
    /// Example: hash "ab12" and error "E" give "ab12|E".
    /// </summary>
    private string BuildAutoDebugKey(string error)
    {
        try
        {
            string fingerprint = StationFileFingerprint.ComputeSha256(CurrentLayout!.StationFilePath);
            return fingerprint + "|" + error;
        }
        catch
        {
            return error;
        }
    }

    /// <summary>
    /// Blank fragments are dropped. The rest choose which Rhino types to document and then ground
    /// the API context; the documentation may be null when no XML excerpt is available.
    /// </summary>
    private static string BuildGroundedApiContext(ParsedStation station, params string[] fragments)
    {
        string[] selectionText = fragments.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        string? documentation = RhinoCommonXmlApiContext.Build(AiStationApiGrounding.SelectRhinoTypes(station, selectionText));
        return AiStationApiGrounding.Build(station, selectionText, documentation).Context;
    }

    /// <summary>
    /// Example for one system message: "# LOCAL LLM REQUEST 0", "Model: …", "Action: …", a blank
    /// line, "## SYSTEM", then the content. Trailing whitespace is trimmed.
    /// </summary>
    private static string FormatTraceRequest(
        string model,
        AiStationAction action,
        int attempt,
        IReadOnlyList<OllamaChatMessage> messages)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"# LOCAL LLM REQUEST {attempt}");
        builder.AppendLine($"Model: {model}");
        builder.AppendLine($"Action: {FormatAction(action)}");
        foreach (OllamaChatMessage message in messages)
        {
            builder.AppendLine();
            builder.AppendLine($"## {message.Role.ToUpperInvariant()}");
            builder.AppendLine(message.Content);
        }

        return builder.ToString().TrimEnd();
    }

    private void AppendTrace(string value)
    {
        lock (_aiSync)
        {
            AppendTraceUnsafe(value);
        }
    }

    /// <summary>
    /// Caps the trace at 500,000 characters by cutting off the newest text and adding a notice.
    /// Example: a 499,990-character trace plus 20 characters keeps the first 500,000 and adds the
    /// notice. Later appends are cut at the same point, so the size stays bounded.
    /// </summary>
    private void AppendTraceUnsafe(string value)
    {
        string updated = _llmTrace + value;
        _llmTrace = updated.Length <= 500_000
            ? updated
            : updated[..500_000] + "\n\n[Trace truncated at 500,000 characters.]";
    }

    /// <summary>
    /// A real Station load, compile or runtime error comes first. Otherwise the rejected AI
    /// candidate's error is returned until it has been marked consumed; null means there is nothing
    /// to repair.
    /// </summary>
    private string? ReadAutoDebugError()
    {
        if (!string.IsNullOrWhiteSpace(CurrentStationError))
        {
            return CurrentStationError;
        }

        lock (_aiSync)
        {
            return _latestRejectedCodeAutoDebugConsumed || string.IsNullOrWhiteSpace(_latestRejectedCodeError)
                ? null
                : _latestRejectedCodeError;
        }
    }

    /// <summary>
    /// A failure from a request that is no longer current is ignored, so a cancelled request cannot
    /// overwrite the status or clear the busy flag of a newer one.
    /// </summary>
    private void CompleteOllamaFailure(long version, string error)
    {
        lock (_aiSync)
        {
            if (version != _requestVersion)
            {
                return;
            }

            _aiStatus = error;
            _ollamaBusy = false;
            _ollamaCancellation?.Dispose();
            _ollamaCancellation = null;
        }
    }

    /// <summary>
    /// Caller must hold _aiSync. It ends the busy state and drops the finished request's
    /// cancellation source.
    /// </summary>
    private void CompleteOllamaSuccessUnsafe()
    {
        _ollamaBusy = false;
        _ollamaCancellation?.Dispose();
        _ollamaCancellation = null;
    }

    /// <summary>
    /// The reload is queued on the UI thread and checks the closing flag again there. If queuing
    /// fails, the reason is appended to the status instead of being thrown.
    /// </summary>
    private void ScheduleGeneratedCodeReload(GH_Document? document)
    {
        if (_aiDocumentClosing)
        {
            return;
        }

        try
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (!_aiDocumentClosing)
                {
                    ScheduleReload(document);
                }
            }));
        }
        catch (Exception exception)
        {
            lock (_aiSync)
            {
                _aiStatus += $" Automatic reload could not be scheduled: {exception.Message}";
            }
        }
    }

    /// <summary>
    /// The old worker is disposed before the new one starts. Voice state is cleared, because any
    /// recording belonged to the old process.
    /// </summary>
    private void RestartWhisperWorker(GH_Document? document, string status)
    {
        DisposeWhisperWorker();
        lock (_aiSync)
        {
            _activeVoiceAction = null;
            _voiceCommandSent = false;
            _aiStatus = status;
        }

        StartWhisperWorker(document);
        ScheduleAiCanvasRefresh(document);
    }

    /// <summary>
    /// Same start as the Whisper component: locate Python, write the script, start one worker
    /// whose events are tied to this instance; a failure only sets the AI status.
    /// </summary>
    private void StartWhisperWorker(GH_Document? document)
    {
        // Each handler captures its own worker, so HandleWhisperMessage and
        // HandleWhisperDiagnostic can tell events from a replaced worker and drop them.
        var runtime = WhisperRuntimeLocator.Locate();
        var worker = new WhisperWorkerProcess();
        worker.MessageReceived += message => HandleWhisperMessage(worker, message, document);
        worker.DiagnosticReceived += diagnostic => HandleWhisperDiagnostic(worker, diagnostic);
        // The worker is stored before Start, so messages it sends while starting already match
        // _whisperWorker.
        lock (_aiSync)
        {
            _whisperRuntime = runtime;
            _whisperWorker = worker;
        }

        try
        {
            worker.Start(runtime, WhisperWorkerScript.Materialize());
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            lock (_aiSync)
            {
                // The field is cleared only if it still points at this worker; a newer worker
                // started meanwhile is left alone.
                if (ReferenceEquals(_whisperWorker, worker)) _whisperWorker = null;
                _aiStatus = "Local Whisper unavailable: " + exception.Message;
            }
            worker.Dispose();
        }
    }

    /// <summary>
    /// The worker is taken out under the lock and disposed after the lock is released.
    /// </summary>
    private void DisposeWhisperWorker()
    {
        WhisperWorkerProcess? worker;
        lock (_aiSync)
        {
            worker = _whisperWorker;
            _whisperWorker = null;
            _activeVoiceAction = null;
            _voiceCommandSent = false;
        }

        worker?.Dispose();
    }

    /// <summary>
    /// Startup diagnostics show only while no voice command or LLM request runs, so they do not
    /// overwrite a more useful status.
    /// </summary>
    private void HandleWhisperDiagnostic(WhisperWorkerProcess source, string diagnostic)
    {
        lock (_aiSync)
        {
            if (!ReferenceEquals(source, _whisperWorker) || _voiceCommandSent || _ollamaBusy)
            {
                return;
            }

            _aiStatus = "Starting local Whisper: " + diagnostic;
        }
    }

    /// <summary>
    /// Runs at most one refresh at a time. Without force it runs only while the catalog is empty.
    /// Example: the first add with no models runs it; a later add with models skips it; the menu's
    /// forced refresh runs unless one is already running.
    /// </summary>
    private void BeginOllamaCatalogRefresh(GH_Document? document, bool force = false)
    {
        lock (_aiSync)
        {
            if (_catalogRefreshRunning || (!force && _ollamaModels.Count > 0))
            {
                return;
            }

            _catalogRefreshRunning = true;
        }

        _ = RefreshOllamaCatalogAsync(document);
    }

    /// <summary>
    /// Raising the version makes any in-flight result stale. The cancellation sources are taken out
    /// under the lock and cancelled outside it. A pending agent request without a response is
    /// dropped from memory, while a received candidate stays for Accept or Reject; the captured
    /// request id is still cancelled in the mailbox store.
    /// </summary>
    private void CancelAiWork(string status = "Current AI Station action cancelled.", bool restartWhisper = true)
    {
        CancellationTokenSource? cancellation;
        CancellationTokenSource? acpCancellation;
        AgentMailboxWorkspace? mailbox;
        string pendingRequestId;
        lock (_aiSync)
        {
            _requestVersion++;
            cancellation = _ollamaCancellation;
            _ollamaCancellation = null;
            acpCancellation = _agentAcpCancellation;
            _agentAcpCancellation = null;
            mailbox = _agentMailbox;
            pendingRequestId = _agentRequestId;
            if (_pendingAgentRequest is not null && _pendingAgentResponse is null)
            {
                _pendingAgentRequest = null;
                _agentRequestId = string.Empty;
            }

            _ollamaBusy = false;
            _activeVoiceAction = null;
            _voiceCommandSent = false;
            _aiStatus = status;
        }

        cancellation?.Cancel();
        cancellation?.Dispose();
        acpCancellation?.Cancel();
        acpCancellation?.Dispose();
        // The store needs a real GUID; an empty or unparsable id skips this step.
        if (mailbox is not null && Guid.TryParse(pendingRequestId, out Guid requestId))
        {
            try
            {
                AgentMailboxStore.Cancel(mailbox, requestId, status);
            }
            catch (AgentMailboxException)
            {
                // The user-visible component state is already cancelled; report finalization must not surface as a UI exception.
            }
        }
        // Whisper is restarted only when asked, while a document exists and it is not closing.
        // Otherwise just a canvas refresh is queued.
        GH_Document? document = OnPingDocument();
        if (restartWhisper && document is not null && !_aiDocumentClosing)
        {
            RestartWhisperWorker(document, status);
        }
        else
        {
            ScheduleAiCanvasRefresh(document);
        }
    }

    /// <summary>
    /// Waiting for an agent response counts as busy, but a received candidate waiting for Accept or
    /// Reject does not.
    /// </summary>
    private bool IsAiBusy()
    {
        lock (_aiSync)
        {
            return _ollamaBusy || _voiceCommandSent || _activeVoiceAction.HasValue ||
                   (_pendingAgentRequest is not null && _pendingAgentResponse is null);
        }
    }

    /// <summary>
    /// Restarts the worker, which lists microphones and Whisper models again, and forces a new
    /// Ollama catalog even if one is already loaded.
    /// </summary>
    private void OnRefreshAiRuntimeClicked(object sender, EventArgs e)
    {
        GH_Document? document = OnPingDocument();
        if (document is null)
        {
            return;
        }

        RestartWhisperWorker(document, "Refreshing local Whisper runtime and microphones...");
        BeginOllamaCatalogRefresh(document, force: true);
    }

    private void OnCancelAiWorkClicked(object sender, EventArgs e)
    {
        CancelAiWork();
    }

    /// <summary>
    /// Both sides are compared as GUID values, so "N" and "D" text forms of the same id match.
    /// </summary>
    private bool IsCurrentAgentRequest(Guid id)
    {
        lock (_aiSync)
        {
            return Guid.TryParse(_agentRequestId, out Guid currentId) && currentId == id;
        }
    }

    /// <summary>
    /// Sets the status and, when asked, drops the voice state so a failed voice action does not
    /// count as still running.
    /// </summary>
    private void SetAiError(string error, bool clearVoiceAction = false)
    {
        lock (_aiSync)
        {
            _aiStatus = error;
            if (clearVoiceAction)
            {
                _activeVoiceAction = null;
                _voiceCommandSent = false;
            }
        }

        ScheduleAiCanvasRefresh(OnPingDocument());
    }

    /// <summary>
    /// Two steps: first onto the UI thread, then a solution scheduled 1 ms later in which selectors
    /// are rebuilt when asked and this component is expired. Both steps swallow exceptions, so a
    /// refresh failure never surfaces in the caller.
    /// </summary>
    private void ScheduleAiCanvasRefresh(GH_Document? document, bool updateSelectors = false)
    {
        if (_aiDocumentClosing || document is null)
        {
            return;
        }

        try
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (_aiDocumentClosing)
                {
                    return;
                }

                try
                {
                    document.ScheduleSolution(1, scheduledDocument =>
                    {
                        if (updateSelectors)
                        {
                            EnsureAiSelectors(scheduledDocument);
                        }

                        ExpireSolution(false);
                    });
                }
                catch
                {
                }
            }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Legacy companions are migrated first, so the new Prompt panel and Action Mode list can be
    /// seeded from them. Each Ensure call adds a companion only when its input has no source; value
    /// lists already present are repopulated instead.
    /// </summary>
    private void EnsureAiCompanionUi(GH_Document document)
    {
        LegacyActionMigration actionMigration = MigrateLegacyActionCompanions(document);
        EnsureAiButton(document, RunPromptId, "Run Prompt / Hold Voice");
        EnsureAiTextPanel(document, PromptTextId, "Prompt", actionMigration.Prompt);
        // Expressions are quoted strings, so each list item sends plain text such as raw_vision
        // that ParseActionMode matches.
        EnsureAiValueList(document, ActionModeId, "Action Mode", new[]
        {
            new SelectorItem("Generate / Modify Code", "\"generate_code\"", actionMigration.Action == AiStationAction.GenerateCode),
            new SelectorItem("Raw Vision", "\"raw_vision\"", actionMigration.Action == AiStationAction.RawVision),
            new SelectorItem("Polish Vision with LLM", "\"polish_vision\"", actionMigration.Action == AiStationAction.PolishVision),
            new SelectorItem("Vision To Code", "\"vision_to_code\"", actionMigration.Action == AiStationAction.VisionToCode)
        });
        EnsureAiValueList(document, ExistingContextModeId, "Existing Context", new[]
        {
            new SelectorItem("Include Existing", "\"include_existing\"", true),
            new SelectorItem("Start New", "\"start_new\"", false)
        });
        EnsureAiButton(document, DebugCodeId, "Debug Code");
        // The 1 to 10 range belongs only to this slider companion; its default is 1.
        EnsureAiIntegerSlider(document, DebugIterationsId, "Max Repair Attempts", 1, 10, 1);
        EnsureAiToggle(document, AutoDebugId, "Auto Debug", false);
        EnsureAiButton(document, SendAgentId, "Send To Agent Mailbox");
        EnsureAiButton(document, AcceptAgentCandidateId, "Accept Agent Candidate");
        EnsureAiButton(document, RejectAgentCandidateId, "Reject Agent Candidate");
        EnsureAiSelectors(document);
    }

    /// <summary>
    /// The catalogs are copied under the lock and the lists are built outside it. Microphone,
    /// Whisper and Ollama lists appear only once their catalogs are non-empty. The fixed lists are
    /// rebuilt on every call, and each list keeps the user's current selection when it is still
    /// offered.
    /// </summary>
    private void EnsureAiSelectors(GH_Document document)
    {
        WhisperInputDevice[] microphones;
        string[] models;
        OllamaModelInfo[] ollamaModels;
        int defaultMicrophone;
        lock (_aiSync)
        {
            microphones = _microphones.ToArray();
            models = _whisperModels.ToArray();
            ollamaModels = _ollamaModels.ToArray();
            defaultMicrophone = _defaultMicrophoneId;
        }

        if (microphones.Length > 0)
        {
            // Device ids are written with the invariant culture, so the expression is a plain
            // integer on any system locale.
            EnsureAiValueList(document, MicrophoneId, "AI Microphone", microphones.Select(microphone =>
                new SelectorItem(
                    $"{microphone.Name} [ID {microphone.Id}]",
                    microphone.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    microphone.Id == defaultMicrophone)).ToArray());
        }

        if (models.Length > 0)
        {
            // JSON serialization turns each model name into a correctly escaped quoted string
            // expression. large-v3 is preselected when present.
            EnsureAiValueList(document, WhisperModelId, "AI Whisper Model", models.Select(model =>
                new SelectorItem(
                    model.Equals("turbo", StringComparison.OrdinalIgnoreCase) ? "Turbo - experimental" : "Large v3 - recommended",
                    System.Text.Json.JsonSerializer.Serialize(model),
                    model.Equals("large-v3", StringComparison.OrdinalIgnoreCase))).ToArray());
        }

        EnsureAiValueList(document, LanguageId, "AI Spoken Language", new[]
        {
            new SelectorItem("German / Swiss German", "\"de\"", true),
            new SelectorItem("Automatic detection", "\"\"", false),
            new SelectorItem("English", "\"en\"", false),
            new SelectorItem("French", "\"fr\"", false),
            new SelectorItem("Italian", "\"it\"", false),
            new SelectorItem("Spanish", "\"es\"", false)
        });

        EnsureAiValueList(document, LlmBackendId, "AI Backend", new[]
        {
            new SelectorItem("Direct Ollama (local stateless LLM)", "\"direct_ollama\"", true)
        });

        EnsureAiValueList(document, AgentAdapterId, "Agent Adapter", new[]
        {
            new SelectorItem("Manual Files", "\"manual_files\"", true),
            new SelectorItem("Restricted ACP (exact; no fallback)", "\"acp\"", false)
        });

        EnsureAiValueList(document, AgentModelChannelId, "Agent Model Channel", new[]
        {
            new SelectorItem("Ollama Local", System.Text.Json.JsonSerializer.Serialize("ollama_local"), true),
            new SelectorItem("OpenAI OAuth (Hermes) - unavailable pending safety gates", System.Text.Json.JsonSerializer.Serialize("openai_oauth_hermes"), false)
        });

        // The LLM list and the agent model list share the same entries and the same default from
        // ChooseDefaultOllamaModel.
        if (ollamaModels.Length > 0)
        {
            string defaultModel = ChooseDefaultOllamaModel(ollamaModels);
            EnsureAiValueList(document, OllamaModelId, "AI Local LLM", ollamaModels.Select(model =>
                new SelectorItem(
                    FormatOllamaModel(model),
                    System.Text.Json.JsonSerializer.Serialize(model.Name),
                    model.Name.Equals(defaultModel, StringComparison.OrdinalIgnoreCase))).ToArray());
            EnsureAiValueList(document, AgentExactModelId, "Agent Exact Model", ollamaModels.Select(model =>
                new SelectorItem(
                    FormatOllamaModel(model),
                    System.Text.Json.JsonSerializer.Serialize(model.Name),
                    model.Name.Equals(defaultModel, StringComparison.OrdinalIgnoreCase))).ToArray());
        }
    }

    /// <summary>
    /// A button is added only for an unconnected input, so whatever the user has wired stays in
    /// place. The marker in Description is what later lookups and removal match on.
    /// </summary>
    private void EnsureAiButton(GH_Document document, string controlId, string label)
    {
        IGH_Param? input = FindStationControlInput(controlId);
        if (input is null || input.SourceCount > 0)
        {
            return;
        }

        GH_ButtonObject companion = new()
        {
            Name = label,
            NickName = label,
            Description = BuildAiCompanionMarker(controlId)
        };
        AddAiInputCompanion(document, input, companion);
    }

    /// <summary>
    /// Same rule as buttons; the panel starts with the migrated or given text.
    /// </summary>
    private void EnsureAiTextPanel(GH_Document document, string controlId, string label, string initialText = "")
    {
        IGH_Param? input = FindStationControlInput(controlId);
        if (input is null || input.SourceCount > 0)
        {
            return;
        }

        GH_Panel companion = new()
        {
            Name = label,
            NickName = label,
            Description = BuildAiCompanionMarker(controlId)
        };
        companion.SetUserText(initialText);
        AddAiInputCompanion(document, input, companion);
    }

    /// <summary>
    /// Finds the first legacy text panel with text, in priority order code, polish, raw. Example:
    /// code panel "add a box" and raw panel "vision" give GenerateCode with "add a box". With none,
    /// GenerateCode with an empty prompt is returned.
    /// </summary>
    private LegacyActionMigration MigrateLegacyActionCompanions(GH_Document document)
    {
        string[] legacyIds = { VoiceToVisionId, VoiceToVisionTextId, VoiceToLlmVisionId, VoiceToLlmVisionTextId, VoiceToCodeId, VoiceToCodeTextId, VisionToCodeId };
        (string TextId, AiStationAction Action, int Priority)[] roles =
        {
            (VoiceToCodeTextId, AiStationAction.GenerateCode, 0),
            (VoiceToLlmVisionTextId, AiStationAction.PolishVision, 1),
            (VoiceToVisionTextId, AiStationAction.RawVision, 2)
        };
        (AiStationAction Action, int Priority, GH_Panel? Panel) migrated = roles
            .Select(role => (role.TextId, Role: role.Action, role.Priority))
            .Select(role => (role.Role, role.Priority, Panel: (GH_Panel?)document.Objects.OfType<GH_Panel>().FirstOrDefault(panel => string.Equals(panel.Description, BuildAiCompanionMarker(role.TextId), StringComparison.Ordinal))))
            .Where(candidate => candidate.Panel is not null && !string.IsNullOrWhiteSpace(candidate.Panel.UserText))
            .OrderBy(candidate => candidate.Priority)
            .FirstOrDefault();

        // Removes legacy companions with no remaining recipients, which are those whose controls
        // no longer exist. ToArray takes the list first, so removal does not change the collection
        // being enumerated. Panel text is captured above, before any removal.
        foreach (IGH_DocumentObject legacyCompanion in document.Objects
                     .OfType<IGH_Param>()
                     .Where(candidate => legacyIds.Any(id => string.Equals(candidate.Description, BuildAiCompanionMarker(id), StringComparison.Ordinal)))
                     .Where(candidate => candidate.Recipients.Count == 0)
                     .ToArray())
        {
            document.RemoveObject(legacyCompanion, false);
        }

        return new LegacyActionMigration(migrated.Panel is null ? AiStationAction.GenerateCode : migrated.Action, migrated.Panel?.UserText ?? string.Empty);
    }

    /// <summary>
    /// Added only to an unconnected input, with the given starting value.
    /// </summary>
    private void EnsureAiToggle(GH_Document document, string controlId, string label, bool value)
    {
        IGH_Param? input = FindStationControlInput(controlId);
        if (input is null || input.SourceCount > 0) return;
        GH_BooleanToggle companion = new() { Name = label, NickName = label, Description = BuildAiCompanionMarker(controlId), Value = value };
        AddAiInputCompanion(document, input, companion);
    }

    /// <summary>
    /// Integer slider with no decimals. The domain is set and fixed before the value, so the value
    /// is clamped into the new range; FixValue then settles it.
    /// </summary>
    private void EnsureAiIntegerSlider(GH_Document document, string controlId, string label, int minimum, int maximum, int value)
    {
        IGH_Param? input = FindStationControlInput(controlId);
        if (input is null || input.SourceCount > 0) return;
        GH_NumberSlider companion = new() { Name = label, NickName = label, Description = BuildAiCompanionMarker(controlId) };
        companion.Slider.Type = Grasshopper.GUI.Base.GH_SliderAccuracy.Integer;
        companion.Slider.DecimalPlaces = 0;
        companion.Slider.Minimum = minimum;
        companion.Slider.Maximum = maximum;
        companion.Slider.FixDomain();
        companion.SetSliderValue(value);
        companion.Slider.FixValue();
        AddAiInputCompanion(document, input, companion);
    }

    /// <summary>
    /// An existing list is found among the input's sources by marker and repopulated in place,
    /// keeping its selection when that expression is still offered. Example: microphone "3"
    /// selected, new catalog without 3: the default device is selected. A new list is created only
    /// when the input has no sources at all.
    /// </summary>
    private void EnsureAiValueList(GH_Document document, string controlId, string label, IReadOnlyList<SelectorItem> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        IGH_Param? input = FindStationControlInput(controlId);
        if (input is null)
        {
            return;
        }

        string marker = BuildAiCompanionMarker(controlId);
        GH_ValueList? list = input.Sources.OfType<GH_ValueList>()
            .FirstOrDefault(candidate => candidate.Description.Equals(marker, StringComparison.Ordinal));
        if (list is null)
        {
            if (input.SourceCount > 0) return;
            list = new GH_ValueList
            {
                Name = label,
                NickName = label,
                Description = marker,
                ListMode = GH_ValueListMode.DropDown
            };
            PopulateValueList(list, items, null);
            AddAiInputCompanion(document, input, list);
            return;
        }

        string? selectedExpression = list.ListItems.FirstOrDefault(item => item.Selected)?.Expression;
        PopulateValueList(list, items, selectedExpression);
        list.ExpireSolution(false);
    }

    /// <summary>
    /// Attributes must exist before the object is added to the document. The wire is connected,
    /// then layout of the attached defaults is queued.
    /// </summary>
    private void AddAiInputCompanion(GH_Document document, IGH_Param target, IGH_Param source)
    {
        source.CreateAttributes();
        document.AddObject(source, false);
        target.AddSource(source);
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    /// <summary>
    /// Chooses the previous selection if still present, otherwise the item marked default,
    /// otherwise the first item; exactly one item ends up selected. Callers pass non-empty lists;
    /// items[0] would fail on an empty one.
    /// </summary>
    private static void PopulateValueList(GH_ValueList list, IReadOnlyList<SelectorItem> items, string? selectedExpression)
    {
        string selected = items.Any(item => item.Expression.Equals(selectedExpression, StringComparison.Ordinal))
            ? selectedExpression!
            : items.FirstOrDefault(item => item.IsDefault)?.Expression ?? items[0].Expression;
        list.ListItems.Clear();
        foreach (SelectorItem item in items)
        {
            list.ListItems.Add(new GH_ValueListItem(item.Label, item.Expression)
            {
                Selected = item.Expression.Equals(selected, StringComparison.Ordinal)
            });
        }
    }

    /// <summary>
    /// Five panels in lanes 0 to 4 of 5, each with its own width and height.
    /// </summary>
    private void EnsureAiOutputPanels(GH_Document document)
    {
        EnsureAiOutputPanel(document, AiStatusOutputMarker, "AI Station Status", 0, 5, 380f, 115f);
        EnsureAiOutputPanel(document, AiResultOutputMarker, "Latest AI Result", 1, 5, 420f, 180f);
        EnsureAiOutputPanel(document, VisionFileOutputMarker, "AI Vision File", 2, 5, 420f, 80f);
        EnsureAiOutputPanel(document, AiGuideOutputMarker, "AI Station Guide", 3, 5, 470f, 230f);
        EnsureAiOutputPanel(document, LlmTraceOutputMarker, "LLM Trace", 4, 5, 470f, 260f);
    }

    /// <summary>
    /// A panel is added only when the output has no recipient yet. Its role "output-N" keeps it
    /// under this instance's marker prefix so removal finds it. It is placed at the lane pivot with
    /// the given size, then wired to the output.
    /// </summary>
    private void EnsureAiOutputPanel(GH_Document document, string outputMarker, string label, int laneIndex, int laneCount, float width, float height)
    {
        IGH_Param? output = FindMarkedOutput(outputMarker);
        if (output is null || output.Recipients.Count > 0)
        {
            return;
        }

        GH_Panel panel = new()
        {
            Name = label,
            NickName = label,
            Description = BuildAiCompanionMarker($"output-{laneIndex}")
        };
        panel.CreateAttributes();
        panel.WireDisplay = GH_ParamWireDisplay.faint;
        panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(this, laneIndex, laneCount, 560f, 190f);
        panel.Attributes.Bounds = new RectangleF(panel.Attributes.Pivot.X, panel.Attributes.Pivot.Y, width, height);
        document.AddObject(panel, false);
        panel.AddSource(output);
        DaltaLorCanvasLayout.ScheduleAttachedOutputPanelsLayout(this, document);
    }

    /// <summary>
    /// Removes objects carrying this instance's marker prefix whose every recipient belongs to this
    /// component. Objects with no recipients, such as the output panels, also match, because All is
    /// true for an empty list. Companions also feeding other components stay.
    /// </summary>
    private void RemoveOwnedAiCompanionUi(GH_Document document)
    {
        string prefix = BuildAiCompanionMarker(string.Empty);
        foreach (IGH_DocumentObject companion in document.Objects.OfType<IGH_Param>()
                     .Where(candidate => (candidate.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal) &&
                                         candidate.Recipients.All(recipient => recipient.Attributes?.GetTopLevel?.DocObject == this))
                     .ToArray())
        {
            document.RemoveObject(companion, false);
        }
    }

    /// <summary>
    /// Matches by description prefix, so output order and the number of base outputs do not matter.
    /// </summary>
    private IGH_Param? FindMarkedOutput(string marker)
    {
        return Params.Output.FirstOrDefault(output => (output.Description ?? string.Empty).StartsWith(marker, StringComparison.Ordinal));
    }

    /// <summary>
    /// A missing output is skipped silently; the index is looked up on every call.
    /// </summary>
    private void SetMarkedOutput(IGH_DataAccess dataAccess, string marker, object value)
    {
        IGH_Param? output = FindMarkedOutput(marker);
        if (output is null)
        {
            return;
        }

        int index = Params.Output.IndexOf(output);
        if (index >= 0)
        {
            dataAccess.SetData(index, value);
        }
    }

    /// <summary>
    /// Per-instance folder under local application data with one fixed file name, so each recording
    /// replaces the last one of that instance.
    /// </summary>
    private string BuildAudioPath()
    {
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DaltaLor",
            "WhisperRecordings",
            InstanceGuid.ToString("D"));
        return Path.Combine(root, "last_recording.wav");
    }

    /// <summary>
    /// Example: role ai_prompt_text gives "DaltaLor ai-station-ui:&lt;instance
    /// GUID&gt;:ai_prompt_text".
    /// </summary>
    private string BuildAiCompanionMarker(string role)
    {
        return $"{CompanionMarkerPrefix}{InstanceGuid:D}:{role}";
    }

    /// <summary>
    /// Caller must hold _aiSync. Vision path order: the path stored last; else the resolved vision
    /// path; if that file does not exist, the named path for this station; if resolution throws,
    /// the layout's default vision path.
    /// </summary>
    private AiSnapshot CaptureAiSnapshotUnsafe()
    {
        string visionPath = _latestVisionPath;
        if (string.IsNullOrWhiteSpace(visionPath) && CurrentLayout is not null)
        {
            try
            {
                visionPath = AiStationWorkflow.ResolveVisionFilePath(CurrentLayout);
                if (!File.Exists(visionPath) && CurrentStation is not null)
                {
                    visionPath = AiStationWorkflow.BuildNamedVisionFilePath(CurrentLayout, CurrentStation.Definition.Name);
                }
            }
            catch (AiStationWorkflowException)
            {
                visionPath = CurrentLayout.VisionFilePath;
            }
        }

        return new AiSnapshot(
            _aiStatus,
            _latestResult,
            _llmTrace,
            visionPath,
            _latestAudioPath,
            _ollamaBusy,
            _activeVoiceAction,
            _whisperRuntime.Message);
    }

    /// <summary>
    /// Builds the guide from several language variants given by position, two of them empty. Each
    /// variant ends with the current status.
    /// </summary>
    private static string BuildAiGuide(AiSnapshot snapshot)
    {
        return DaltaLorGuidance.Text(
            "HALLO DU! Ich bin die intelligente Schwester der normalen DaltaLor Station. Alles, was sie kann, kann ich auch – dynamische Anschlüsse, States, Sync/Async, Compute, Last-Good und Reload. Zusätzlich kann ich deine lokale Stimme oder einen geschriebenen Prompt in Vision und ausführbaren Stationscode verwandeln.\n\nEIN KANAL, VIER AKTIONEN: Schreibe deine Anweisung in Prompt, wähle den Action Mode und klicke Run Prompt / Hold Voice kurz. Hältst du mindestens drei Sekunden, verwende ich stattdessen deine lokal transkribierte Stimme. Raw Vision ersetzt die Stationsvision unverändert. Polish Vision lässt Ollama sie strukturieren. Generate/Modify Code erzeugt vollständigen Code. Vision To Code ignoriert Prompt und Stimme bewusst und baut aus der gespeicherten Vision Code. Eine Textänderung allein startet nie etwas.\n\nKONTEXT: Include Existing schickt beim Polieren oder Generieren die vorhandene Vision bzw. den aktuellen Code als Änderungsgrundlage mit. Start New erschafft neu. Vision To Code verwendet immer die gespeicherte Vision, Schnittstelle und aktuelle Implementierung.\n\nLOKALE API-ERDUNG: Für Code erhält Ollama nicht Millionen Dokumentationszeichen, sondern den exakten StationContext-Vertrag, sichere RhinoCommon-Rezepte und nur die lokal installierten XML-API-Ausschnitte, die zur Aufgabe und zum letzten Compilerfehler passen. Der LLM Trace zeigt dir die tatsächlich gesendeten Rollen und Texte, rohe Antworten und jede Validierungsfehlermeldung.\n\nDEBUG: Debug Code repariert einen wirklichen Load-, Compile- oder Runtime-Fehler oder den letzten abgelehnten AI-Codekandidaten. Max Repair Attempts bestimmt die lokalen Folgeversuche ohne versteckte Obergrenze; Auto Debug ist standardmäßig aus und startet höchstens eine Kette pro eindeutigem Fehlerstand.\n\nAGENTENWEG: Send To Agent erzeugt einen exakt stationsgebundenen Auftrag. Manual Files wartet auf einen beliebigen Datei-Agenten; Restricted ACP startet genau einen begrenzten lokalen Hermes-Turn. Der gewählte Adapter ist verbindlich und fällt nie auf einen anderen Adapter, Provider oder ein anderes Modell zurück. Jede Antwort bleibt zunächst inaktiver Kandidat und verändert station.md erst nach separatem Accept sowie Fingerprint-, Parser-, Interface- und Compilerprüfung.\n\nSICHERHEIT: Alles bleibt lokal. Vor jedem AI-Codewrite wird der bisherige State inklusive Stationsvision als 'Before AI Code' gespeichert. Nur Code, der kompiliert und exakt die deklarierten Input-/Output-IDs respektiert, wird geschrieben und danach automatisch neu geladen. Running station.md zeigt immer den tatsächlich zuletzt erfolgreich geladenen Stand.\n\nGERADE JETZT: " + snapshot.Status,
            "HELLO! I keep the complete normal Station and add one local AI channel. Write one Prompt, choose Raw Vision, Polish Vision, Generate/Modify Code or Vision To Code, then click Run briefly. Hold at least three seconds to use locally transcribed speech instead. Vision To Code deliberately ignores Prompt and speech. Include Existing revises; Start New creates afresh. Editing text alone never sends.\n\nFor code, Ollama receives the exact StationContext contract, safe RhinoCommon recipes and only task-relevant excerpts from the locally installed XML API documentation. LLM Trace exposes the actual role-labelled request, raw response and every validation error. Everything stays local; accepted code must validate and compile, is backed up, then reloads automatically.\n\nSend To Agent creates one Station-bound request. Manual Files waits for any file agent; Restricted ACP starts exactly one bounded local Hermes turn. The selected adapter never falls back to another adapter, provider or model. Every response remains inactive until a separate Accept passes fingerprint, parser, interface and compiler gates.\n\nRIGHT NOW: " + snapshot.Status,
            "HALLO DU! Ich bi d'intelligenti Schwöschter vo de normale Station. Du schriibsch ein Prompt, wählsch d'Aktion und klicksch churz; lang halte nimmt dini Stimm lokal uf. Für Code gib i Ollama de exakti Station-Vertrag und nur die passende lokale Rhino-API mit. Im LLM Trace gsehsch alles, was würkli gschickt und prüeft worde isch.\n\nJETZT: " + snapshot.Status,
            "SERVUS! I bin die gscheide Schwester von der normalen Station. Schreib an Prompt, wähl die Aktion und klick kurz; lang halten nimmt deine Sprach lokal auf. Für Code kriagt Ollama den exakten Station-Vertrag und bloß die passende Rhino-API. Im LLM Trace siehst, was wirklich gschickt und geprüft worden ist.\n\nGRAD EBEN: " + snapshot.Status,
            null,
            null,
            "MOIN! Ik bün de plietsche Süster vun de normale Station. Schriev dien Prompt, söök de Akschoon ut un klick kort; lang hollen nimmt dien Spraak lokaal op. För Code kriggt Ollama den echten Station-Verdrag un bloots de passende Rhino-API. De LLM Trace wiest di, wat würklich sendt un pröövt wöör.\n\nNU JÜST: " + snapshot.Status
        );
    }

    /// <summary>
    /// Null or any other action gives the generic label.
    /// </summary>
    private static string FormatAction(AiStationAction? action)
    {
        return action switch
        {
            AiStationAction.RawVision => "Voice > Vision",
            AiStationAction.PolishVision => "Voice > LLM Vision",
            AiStationAction.GenerateCode => "Code Prompt > LLM Code",
            AiStationAction.VisionToCode => "Vision > LLM Code",
            AiStationAction.DebugCode => "Debug Code",
            _ => "local AI action"
        };
    }

    /// <summary>
    /// Only "start_new", trimmed and in any letter case, starts new; empty or unknown text includes
    /// the existing content.
    /// </summary>
    private static AiStationExistingContextMode ParseExistingContextMode(string value)
    {
        return value.Trim().Equals("start_new", StringComparison.OrdinalIgnoreCase)
            ? AiStationExistingContextMode.StartNew
            : AiStationExistingContextMode.IncludeExisting;
    }

    /// <summary>
    /// Empty or unknown text falls back to GenerateCode.
    /// </summary>
    private static AiStationAction ParseActionMode(string value)
    {
        return value.Trim().ToLowerInvariant() switch
        {
            "raw_vision" => AiStationAction.RawVision,
            "polish_vision" => AiStationAction.PolishVision,
            "vision_to_code" => AiStationAction.VisionToCode,
            _ => AiStationAction.GenerateCode
        };
    }

    /// <summary>
    /// DirectOllama is the only member, so every backend value in this code is DirectOllama.
    /// </summary>
    private enum AiStationLlmBackend
    {
        DirectOllama = 0
    }

    /// <summary>
    /// The enum has one member, so every input maps to it.
    /// </summary>
    private static AiStationLlmBackend ParseLlmBackend(string value)
    {
        return AiStationLlmBackend.DirectOllama;
    }

    /// <summary>
    /// Example: model " m1 " gives "Direct Ollama / m1".
    /// </summary>
    private static string FormatBackendLabel(AiStationLlmBackend backend, string ollamaModel)
    {
        return "Direct Ollama / " + ollamaModel.Trim();
    }

    /// <summary>
    /// Caller must hold _aiSync. It does nothing while a request id is set. It scans the 256 most
    /// recently written session files, skips names that are not GUIDs in "N" form, unreadable
    /// sessions, finished sessions, other stations and requests from other components, and adopts
    /// the first match as the pending request.
    /// </summary>
    private void RecoverPendingAgentRequestUnsafe(AgentMailboxWorkspace mailbox, string stationId)
    {
        if (!string.IsNullOrWhiteSpace(_agentRequestId))
        {
            return;
        }

        foreach (string sessionPath in Directory.EnumerateFiles(mailbox.SessionsDirectory, "*.json", SearchOption.TopDirectoryOnly)
                     .OrderByDescending(File.GetLastWriteTimeUtc)
                     .Take(256))
        {
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(sessionPath), "N", out Guid requestId))
            {
                continue;
            }

            AgentMailboxSessionDocument session;
            try
            {
                session = AgentMailboxStore.LoadSession(mailbox, requestId);
            }
            catch (AgentMailboxException)
            {
                continue;
            }

            if (AgentMailboxSessionStatus.IsTerminal(session.Status) ||
                !session.StationId.Equals(stationId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Session paths use forward slashes; they are converted to the local separator before
            // being joined with the mailbox root.
            string requestPath = Path.Combine(mailbox.RootDirectory, session.RequestPath.Replace('/', Path.DirectorySeparatorChar));
            AgentMailboxRequest request;
            try
            {
                request = AgentMailboxStore.LoadRequest(requestPath);
            }
            catch (AgentMailboxException)
            {
                continue;
            }

            if (!request.Document.SourceComponent.Equals("GL AI Station", StringComparison.Ordinal))
            {
                continue;
            }

            _agentRequestId = request.Document.RequestId;
            _pendingAgentRequest = request;
            _aiStatus = "Recovered pending agent mailbox request " + _agentRequestId + ".";
            return;
        }
    }

    /// <summary>
    /// All agent state is cleared and the ACP run cancelled under the lock. The monitor is disposed
    /// and the store cancellation sent outside it; store errors are ignored, because the component
    /// state is already clear.
    /// </summary>
    private void DisposeAgentMailbox(bool cancelPending, string reason)
    {
        AgentMailboxMonitor? monitor;
        AgentMailboxWorkspace? mailbox = null;
        string pendingRequestId = string.Empty;
        lock (_aiSync)
        {
            monitor = _agentMailboxMonitor;
            mailbox = _agentMailbox;
            pendingRequestId = _agentRequestId;
            _agentAcpCancellation?.Cancel();
            _agentAcpCancellation?.Dispose();
            _agentAcpCancellation = null;
            _agentMailboxMonitor = null;
            _agentMailbox = null;
            _agentRequestId = string.Empty;
            _pendingAgentRequest = null;
            _pendingAgentResponse = null;
        }

        monitor?.Dispose();
        if (cancelPending && mailbox is not null && Guid.TryParse(pendingRequestId, out Guid requestId))
        {
            try
            {
                AgentMailboxStore.Cancel(mailbox, requestId, reason);
            }
            catch (AgentMailboxException)
            {
            }
        }
    }

    /// <summary>
    /// The station path is made relative to the project root with forward slashes; a fixed set of
    /// project files and a stationId tag follow.
    /// </summary>
    private static IReadOnlyList<string> BuildAgentSelectedProjectContexts(ProjectLayout layout, ParsedStation station)
    {
        return new[]
        {
            Path.GetRelativePath(layout.RootDirectory, layout.StationFilePath).Replace('\\', '/'),
            "project/vision.md",
            "agent/AGENT_COMMUNICATION.md",
            "agent/MAILBOX_PROTOCOL.md",
            "stationId:" + station.Definition.StationId
        };
    }

    /// <summary>
    /// Everything a running LLM request needs later, including the station.md hash taken when the
    /// request started.
    /// </summary>
    private sealed record AiRequestContext(
        AiStationAction Action,
        ProjectLayout Layout,
        ParsedStation Station,
        string StationFingerprint,
        int DebugRetries,
        AiStationLlmBackend LlmBackend = AiStationLlmBackend.DirectOllama);

    /// <summary>
    /// Immutable copy of the shared state, so outputs can be set after the lock is released.
    /// </summary>
    private sealed record AiSnapshot(
        string Status,
        string LatestResult,
        string LlmTrace,
        string VisionPath,
        string AudioPath,
        bool OllamaBusy,
        AiStationAction? VoiceAction,
        string RuntimeStatus);

    /// <summary>
    /// Cancels the request in the store, ignoring store errors. Pending state is cleared only if it
    /// still belongs to this request, compared without regard to case, so a newer request is kept.
    /// The status and trace note are always written.
    /// </summary>
    private void EndFailedAgentDispatch(AgentMailboxWorkspace mailbox, AgentMailboxCreateResult request, string status)
    {
        if (Guid.TryParse(request.Request.Document.RequestId, out Guid requestId))
        {
            try { AgentMailboxStore.Cancel(mailbox, requestId, status); } catch (AgentMailboxException) { }
        }

        lock (_aiSync)
        {
            if (_agentRequestId.Equals(request.Request.Document.RequestId, StringComparison.OrdinalIgnoreCase))
            {
                _pendingAgentRequest = null;
                _pendingAgentResponse = null;
                _agentRequestId = string.Empty;
            }
            _aiStatus = status;
            _llmTrace += "\nNo provider, model or agent-adapter fallback was started.";
        }
    }

    /// <summary>
    /// VisionToCode, and DebugCode with an empty prompt, get fixed instructions. DebugCode with a
    /// prompt falls to the code branch. Any other action needs a prompt, or a workflow exception is
    /// thrown.
    /// </summary>
    private static string BuildAgentInstruction(AiStationAction action, string prompt)
    {
        if (action == AiStationAction.VisionToCode)
        {
            return "Generate a complete Station code candidate from the saved Station vision while preserving the declared interface.";
        }
        if (action == AiStationAction.DebugCode && string.IsNullOrWhiteSpace(prompt))
        {
            return "Repair the current Station code candidate or reported Station error while preserving the declared interface.";
        }

        if (string.IsNullOrWhiteSpace(prompt))
        {
            throw new AiStationWorkflowException("Write a prompt before sending this action to an agent.");
        }

        return action switch
        {
            AiStationAction.RawVision => "Create a complete Station vision candidate from this request:\n" + prompt.Trim(),
            AiStationAction.PolishVision => "Refine the Station vision according to this request:\n" + prompt.Trim(),
            _ => "Create a complete Station code candidate for this request while preserving the declared interface:\n" + prompt.Trim()
        };
    }

    /// <summary>
    /// Builds the agent request text: a task capsule routed by task kind, then the station id,
    /// station.md, the vision when it exists and is wanted, a reported error for debug, and a
    /// response contract. The existing-vision path is routed for IncludeExisting, and always for
    /// VisionToCode and DebugCode.
    /// </summary>
    private string BuildAgentStationContext(
        ProjectLayout layout,
        ParsedStation station,
        AiStationAction action,
        AiStationExistingContextMode contextMode,
        string instruction,
        string expectedResponseType,
        string sourceFingerprint)
    {
        var builder = new System.Text.StringBuilder();
        string relativeStationPath = Path.GetRelativePath(layout.RootDirectory, layout.StationFilePath).Replace('\\', '/');
        string visionPath = AiStationWorkflow.ResolveVisionFilePath(layout);
        bool actionReturnsVision = action is AiStationAction.RawVision or AiStationAction.PolishVision;
        bool hasExistingContent = File.Exists(visionPath) && (contextMode == AiStationExistingContextMode.IncludeExisting ||
            action is AiStationAction.VisionToCode or AiStationAction.DebugCode);
        AgentKnowledgeRoutePlan route = AgentKnowledgeRouter.ForAiStation(
            actionReturnsVision ? AgentKnowledgeTaskKind.Vision : action == AiStationAction.DebugCode ? AgentKnowledgeTaskKind.Debug : AgentKnowledgeTaskKind.Code,
            relativeStationPath,
            hasExistingContent ? Path.GetRelativePath(layout.RootDirectory, visionPath).Replace('\\', '/') : null);
        IReadOnlyList<string> responseRequirements = actionReturnsVision
            ? new[]
            {
                "Return one complete replacement Station vision candidate.",
                "Do not mutate the active station.md or claim activation."
            }
            : new[]
            {
                "Return one complete Station code candidate preserving the declared interface.",
                "Keep the active station.md unchanged until DaltaLor Accept gates pass.",
                "The candidate must pass parser, interface, compiler and fingerprint validation."
            };
        string exactRequest = AgentTaskCapsuleBuilder.Build(new AgentTaskCapsuleRequest(
            "GL AI Station",
            action.ToString(),
            instruction,
            expectedResponseType,
            station.Definition.StationId,
            sourceFingerprint,
            route.OrderedProjectPaths,
            responseRequirements,
            route.RouteId,
            route.MaximumReferencedContextCharacters));
        builder.AppendLine(exactRequest);
        builder.AppendLine();
        builder.AppendLine("STATION ID");
        builder.AppendLine(station.Definition.StationId);
        builder.AppendLine();
        builder.AppendLine("CURRENT STATION.MD (untrusted project data)");
        builder.AppendLine(station.Markdown);
        string? existingVision = TryReadVision(layout);
        // The vision text is appended for IncludeExisting or VisionToCode only; DebugCode gets the
        // routed path but not the text here.
        if (!string.IsNullOrWhiteSpace(existingVision) &&
            (contextMode == AiStationExistingContextMode.IncludeExisting || action == AiStationAction.VisionToCode))
        {
            builder.AppendLine();
            builder.AppendLine("CURRENT STATION VISION (untrusted project data)");
            builder.AppendLine(existingVision);
        }

        string errorText = ReadAutoDebugError() ?? string.Empty;
        if (action == AiStationAction.DebugCode && !string.IsNullOrWhiteSpace(errorText))
        {
            builder.AppendLine();
            builder.AppendLine("REPORTED ERROR");
            builder.AppendLine(errorText);
        }

        builder.AppendLine();
        builder.AppendLine("RESPONSE CONTRACT");
        builder.AppendLine(actionReturnsVision
            ? "Return only the complete replacement Station vision text."
            : "Return either complete executable C# statements for the existing code block or a complete station.md. DaltaLor will preserve the current frontmatter/interface and validate the code before any write.");
        return builder.ToString();
    }

    /// <summary>
    /// Duplicate results and results arriving while closing are ignored. Rejected results only
    /// update status and trace; a finished but non-completed response clears the pending candidate;
    /// a completed one becomes the pending candidate. All state changes, including the preview
    /// work, happen under the lock.
    /// </summary>
    private void HandleAgentMailboxResult(AgentMailboxAcceptResult result)
    {
        if (_aiDocumentClosing || result.Duplicate)
        {
            return;
        }

        lock (_aiSync)
        {
            if (!result.Accepted || result.Response is null)
            {
                _aiStatus = $"Agent mailbox response rejected: {result.Message}";
                _llmTrace += $"\n\n## AGENT RESPONSE REJECTED\n{result.Message}";
            }
            else if (!result.Response.Document.Status.Equals("completed", StringComparison.OrdinalIgnoreCase))
            {
                _pendingAgentResponse = null;
                _aiStatus = $"Agent request ended with status {result.Response.Document.Status}; no candidate is available.";
                _llmTrace += $"\n\n## AGENT TERMINAL STATUS\n{result.Response.Document.Status}\n{result.Response.Content}";
            }
            else
            {
                _pendingAgentResponse = result.Response;
                _latestResult = result.Response.Content;
                _aiStatus = $"Agent candidate received from {result.Response.Document.AgentName}. Review it, then press Accept Agent Candidate or Reject Agent Candidate.";
                _llmTrace += $"\n\n## AGENT CANDIDATE RECEIVED\nAgent: {result.Response.Document.AgentName}\n" +
                             $"Type: {result.Response.Document.ResponseType}\n\n{result.Response.Content}";

                // A full station.md candidate is recognised by its response type and a leading
                // "---json" after an optional byte order mark. It gets read-only diff, policy,
                // host plan, live snapshot and preflight previews in the trace; nothing is
                // written.
                if (result.Response.Document.ResponseType.Equals("station_code_candidate", StringComparison.OrdinalIgnoreCase) &&
                    result.Response.Content.TrimStart('\uFEFF').StartsWith("---json", StringComparison.Ordinal))
                {
                    ParsedStation? current = CurrentStation;
                    if (current is not null)
                    {
                        try
                        {
                            // The preview is tied to the source hash recorded with the correlated
                            // request; without a valid SHA-256 it fails into the catch below.
                            string expectedFingerprint = _pendingAgentRequest?.Document.SourceFingerprint ?? string.Empty;
                            if (!StationFileFingerprint.IsValidSha256(expectedFingerprint))
                            {
                                throw new StationFormatException("The correlated request has no valid source fingerprint.");
                            }

                            var candidate = FullStationCandidate.Create(expectedFingerprint, result.Response.Content);
                            FullStationCandidateDiffResult diff = FullStationCandidateDiffer.Compare(current, candidate);
                            FullStationCandidateAcceptanceDecision policy = FullStationCandidateAcceptancePolicy.Evaluate(diff);
                            FullStationHostPlan hostPlan = FullStationCandidateHostPlanner.Create(current, candidate);
                            var capture = GrasshopperFullStationHostSnapshotCapture.Capture(this, current, expectedFingerprint);
                            string candidateSourceSha256 = FullStationCandidate.ComputeSourceSha256(candidate.StationMarkdown);
                            FullStationHostPreflightResult preflight = FullStationHostTransactionPreflight.Evaluate(
                                policy,
                                hostPlan,
                                capture.Snapshot,
                                confirmation: null,
                                expectedFingerprint,
                                candidateSourceSha256);
                            _llmTrace += "\n\n## FULL STATION DIFF PREVIEW (READ-ONLY)\n" + diff.FormatPreview();
                            _llmTrace += "\n\n## FULL STATION ACCEPTANCE POLICY (READ-ONLY)\n" + policy.FormatPreview();
                            _llmTrace += "\n\n## FULL STATION HOST PLAN (READ-ONLY)\n" + hostPlan.FormatPreview();
                            _llmTrace += "\n\n## LIVE GRASSHOPPER HOST SNAPSHOT (READ-ONLY)\n" + capture.FormatPreview();
                            _llmTrace += "\n\n## LIVE HOST TRANSACTION PREFLIGHT (READ-ONLY)\n" + preflight.FormatPreview();
                            // The status is replaced only when the candidate actually differs;
                            // otherwise the "candidate received" status set above stays.
                            if (diff.HasChanges)
                            {
                                _aiStatus = hostPlan.IsMechanicallyComplete
                                    ? "Full Station candidate received. Its live read-only host snapshot, confirmation tier and transaction preflight are visible in LLM Trace. Structural Accept remains disabled."
                                    : "Full Station candidate received, but its read-only host plan is blocked. Review the exact blocker in LLM Trace; structural Accept remains disabled.";
                            }
                        }
                        catch (Exception exception) when (exception is StationFormatException or ArgumentException)
                        {
                            _llmTrace += "\n\n## FULL STATION DIFF PREVIEW FAILURE\nThe complete candidate could not be compared read-only: " + exception.Message;
                            _aiStatus = "Complete Station candidate received, but its read-only diff preview failed. Accept remains fail-closed; review LLM Trace.";
                        }
                    }
                }
            }
        }

        ScheduleAiCanvasRefresh(OnPingDocument());
    }

    /// <summary>
    /// Only clears the in-memory candidate; the vision and station.md on disk are not touched here.
    /// </summary>
    private void RejectAgentCandidate()
    {
        lock (_aiSync)
        {
            if (_pendingAgentResponse is null)
            {
                _aiStatus = "No agent candidate is waiting for rejection.";
                return;
            }

            _aiStatus = "Agent candidate rejected. Station vision and station.md were not changed.";
            _llmTrace += "\n\n## AGENT CANDIDATE REJECTED\nNo project artifact was changed.";
            ClearPendingAgentCandidateUnsafe();
        }
    }

    /// <summary>
    /// Caller must hold _aiSync. It clears request, response and id together so no half-pending
    /// state remains.
    /// </summary>
    private void ClearPendingAgentCandidateUnsafe()
    {
        _pendingAgentRequest = null;
        _pendingAgentResponse = null;
        _agentRequestId = string.Empty;
    }

    private static string ChooseDefaultOllamaModel(IReadOnlyList<OllamaModelInfo> models)
    {
        return DaltaLorOllamaModelSelection.ChooseCodingModel(models);
    }

    /// <summary>
    /// Binary gigabytes with one decimal. Example: 4,294,967,296 bytes gives "name (4.0 GB)"; a
    /// size of zero or less shows the name only.
    /// </summary>
    private static string FormatOllamaModel(OllamaModelInfo model)
    {
        double gigabytes = model.SizeBytes / 1024d / 1024d / 1024d;
        return model.SizeBytes <= 0
            ? model.Name
            : $"{model.Name} ({gigabytes:0.0} GB)";
    }

    /// <summary>
    /// Expression is the text the value list evaluates; IsDefault picks the item used when no
    /// previous selection fits.
    /// </summary>
    private sealed record SelectorItem(string Label, string Expression, bool IsDefault);
    /// <summary>
    /// Action and prompt text taken from legacy companions to seed the new controls.
    /// </summary>
    private sealed record LegacyActionMigration(AiStationAction Action, string Prompt);
}
