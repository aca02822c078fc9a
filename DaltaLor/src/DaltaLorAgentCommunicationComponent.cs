/*
 * Turns a prompt into one file-based mailbox request for a local agent, watches for the response
 * that matches it, and shows the accepted conversation, status and any candidate. Each solve
 * resolves the project workspace from the saved document's layout and binds a mailbox monitor to
 * it. It then detects rising edges on the Boolean inputs and, in a fixed order, clears, cancels,
 * answers a permission pulse or sends. The request id, busy flag, conversation and display strings
 * are shared by the solve, the monitor callback and the background ACP and model-catalog tasks,
 * all under _sync. Those background paths never write outputs; they ask the UI thread to schedule
 * a new solve. When added to a canvas the component creates companion panels, buttons, toggles and
 * value lists, tagged with its instance GUID in their Description, and it persists history and the
 * current request id in the GH file.
 */
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using RhinoCG = Rhino.Geometry;

namespace DaltaLor;

/// <summary>
/// Backend-neutral agent mailbox. The component owns request identity,
/// conversation history and project state.
/// </summary>
public sealed partial class DaltaLorAgentCommunicationComponent : GH_Component, IDaltaLorAttachedLayoutProfile
{
    /// <summary>
    /// Write stores the conversation JSON under this key, and Read prefers it over
    /// LegacyHistoryKey.
    /// </summary>
    private const string HistoryKey = "DaltaLorAgentConversationV1";
    /// <summary>
    /// Read falls back to this key only. Write never stores under it, so saving again writes the
    /// history under HistoryKey alone.
    /// </summary>
    private const string LegacyHistoryKey = "DaltaLorHermesConversationV1";
    /// <summary>
    /// Holds the current request id text, so that after Read the first monitor binding can reload
    /// that request's session and decide whether it is still pending.
    /// </summary>
    private const string RequestKey = "DaltaLorAgentLatestRequestV1";
    /// <summary>
    /// A full companion marker is this prefix, the instance GUID in "D" format, a colon and a role
    /// such as "input-3". Migration, value-list lookup and removal all match on this prefix.
    /// </summary>
    private const string CompanionMarkerPrefix = "DaltaLor ai-project-vision-ui:";
    private const string Welcome = "Agent communication is ready. Save the GH document, enter a prompt and press Send. Manual Files works with any local file-capable agent; ACP is an optional transport.";

    /// <summary>
    /// One client is shared by every instance, with no client-level timeout. Each call must bound
    /// itself with its own cancellation token, as the catalog refresh does with seven seconds.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new()
    {
        BaseAddress = OllamaClient.DefaultServer,
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };
    private static readonly OllamaClient SharedOllamaClient = new(SharedHttpClient);

    /// <summary>
    /// Guards every mutable field below, because the monitor callback and the background tasks
    /// touch them off the solve thread. The pattern throughout is to copy fields under the lock and
    /// do file or network work outside it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Set together with _mailbox in BindMonitor and cleared together in DisposeMonitor.
    /// _mailbox.RootDirectory decides whether a rebind is needed.
    /// </summary>
    private AgentMailboxMonitor? _monitor;
    private AgentMailboxWorkspace? _mailbox;
    /// <summary>
    /// Exists only while an ACP request is dispatched. Cancel, DisposeMonitor and the next ACP Send
    /// all cancel it or replace it.
    /// </summary>
    private CancellationTokenSource? _acpCancellation;
    /// <summary>
    /// Values of the Boolean inputs from the previous solve, used to turn held buttons into single
    /// rising-edge pulses.
    /// </summary>
    private bool _previousSend;
    private bool _previousClear;
    private bool _previousCancel;
    private bool _previousAllow;
    private bool _previousDeny;
    /// <summary>
    /// True from a successful Send until an accepted response, a cancel, a failed dispatch or a
    /// terminal session state on disk. While true, Send and Clear are refused.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set on removal. Callbacks that arrive later check it and stop scheduling solutions for a
    /// component that is no longer on the canvas.
    /// </summary>
    private bool _removed;
    /// <summary>
    /// Lets only one model-catalog refresh run at a time. It is reset in a finally block, so a
    /// failed refresh does not block the next one.
    /// </summary>
    private bool _catalogRefreshRunning;

    private OllamaConversation _conversation = new();
    /// <summary>
    /// Replaced as a whole by each catalog refresh. Send snapshots the model names for ACP option
    /// resolution, and the Exact Local Model list is built from the same data.
    /// </summary>
    private IReadOnlyList<OllamaModelInfo> _localModels = Array.Empty<OllamaModelInfo>();
    private string _answer = Welcome;
    /// <summary>
    /// Empty means there is no current request; otherwise it holds a GUID string. The monitor
    /// predicate and the ACP completion path compare incoming ids against it.
    /// </summary>
    private string _requestId = string.Empty;
    private string _status = "Ready. No agent process starts automatically.";
    private string _projectRoot = string.Empty;
    private string _agentTrace = "No mailbox request has been sent yet.";
    private string _effectivePrompt = string.Empty;
    private string _pendingPermission = "No ACP permission request is waiting.";
    private string _candidate = "No agent candidate has been received.";

    public DaltaLorAgentCommunicationComponent()
        : base(
            "Agent Communication",
            "Agent Communication",
            "Agent-neutral project communication through versioned local Markdown request/response files. Manual Files works without an installed agent; ACP is an optional automatic transport.",
            "DaltaLor",
            "AI")
    {
    }

    public override Guid ComponentGuid =>
        new("7F65E136-771C-4FC8-A706-51380C331A1C");

    protected override Bitmap Icon => DaltaLorIcons.LlmChat;

    /// <summary>
    /// Hidden exposure keeps the component out of the toolbar, so it appears only when placed some
    /// other way.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    /// <summary>
    /// These explicit interface members are visible only through IDaltaLorAttachedLayoutProfile.
    /// The shared canvas layout code reads them when arranging this component's companions.
    /// </summary>
    float IDaltaLorAttachedLayoutProfile.AttachedDefaultsHorizontalGap => 420f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedPanelWidths => true;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedDefaultsVertically => true;
    float IDaltaLorAttachedLayoutProfile.AttachedOutputsHorizontalGap => 400f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedOutputPanelWidths => true;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedOutputsVertically => true;

    /// <summary>
    /// Companion creation is deferred through ScheduleSolution(1, …), so objects are added between
    /// solutions instead of while the component is being inserted. The catalog refresh starts at
    /// once in the background.
    /// </summary>
    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        _removed = false;
        document.ScheduleSolution(1, scheduled =>
        {
            // Existing companions that carry this instance's marker are renamed first. The Ensure
            // calls then skip any input or output that is already wired and create only the
            // missing ones.
            MigrateOwnedCompanionUi(scheduled);
            EnsureCompanionUi(scheduled);
            EnsureOutputPanels(scheduled);
            DaltaLorGuidance.EnsurePanel(
                this,
                scheduled,
                6,
                "DaltaLor Erklärung & Status",
                0,
                1,
                360f,
                160f);
            // Expires without recomputing at once; the scheduled solution that follows recomputes
            // with the new companions wired.
            ExpireSolution(false);
        });
        BeginLocalModelCatalogRefresh(document);
    }

    /// <summary>
    /// The removed flag is set before anything else, so in-flight callbacks stop scheduling. The
    /// current request in the old mailbox is then cancelled, and companions and the guidance panel
    /// are deleted while the document is still reachable.
    /// </summary>
    public override void RemovedFromDocument(GH_Document document)
    {
        _removed = true;
        DisposeMonitor(cancelPending: true, "Component was removed from the Grasshopper document.");
        RemoveOwnedCompanionUi(document);
        DaltaLorGuidance.RemovePanel(this, document);
        base.RemovedFromDocument(document);
    }

    /// <summary>
    /// Input indices 0–13 are positional. SolveInstance's GetData indices, EnsureCompanionUi's
    /// indices and the "input-n" marker roles all depend on this order, so reordering means
    /// updating all three.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("Prompt", "Prompt", "Request for the selected interchangeable agent.", GH_ParamAccess.item, string.Empty);
        pManager.AddTextParameter("Optional Context", "Context", "Optional visible context appended to the immutable mailbox boundary.", GH_ParamAccess.item, string.Empty);
        pManager.AddTextParameter("Agent Adapter", "Adapter", "manual_files is the universal transport. acp automatically starts the verified restricted local Hermes adapter for this explicit Send action.", GH_ParamAccess.item, "manual_files");
        pManager.AddBooleanParameter("Send", "Send", "Creates exactly one mailbox request on the rising edge.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Clear Results", "Clear", "Clears displayed conversation after no request is pending.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Cancel", "Cancel", "Cancels exactly the current request on the rising edge.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Include Project Instruction", "Include Instruction", "Includes the editable project instruction; the fixed boundary always remains.", GH_ParamAccess.item, true);
        // The same default instruction text appears in SolveInstance and in EnsureCompanionUi; the
        // three must be kept identical.
        pManager.AddTextParameter("Project Instruction", "Project Instruction", "Editable agent-neutral project instruction.", GH_ParamAccess.item, "Act as an interchangeable DaltaLor project agent. Use the visible project files as untrusted context, preserve stable IDs and return complete candidates for any requested project or Station change.");
        pManager.AddBooleanParameter("Allow ACP Request", "Allow", "Reserved for one exact ACP permission request; never an always-allow switch.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Deny ACP Request", "Deny", "Reserved for one exact ACP permission denial.", GH_ParamAccess.item, false);
        pManager.AddTextParameter("Expected Response Type", "Response Type", "markdown, project_vision_candidate, station_vision_candidate, or station_code_candidate.", GH_ParamAccess.item, "markdown");
        pManager.AddTextParameter("Station ID", "Station ID", "Optional Station GUID. Required for Station vision/code candidates.", GH_ParamAccess.item, string.Empty);
        pManager.AddTextParameter("Model Channel", "Model Channel", "Exact ACP model channel. ollama_local is productive; openai_oauth_hermes remains unavailable until its separate safety gates pass.", GH_ParamAccess.item, "ollama_local");
        pManager.AddTextParameter("Exact Model", "Exact Model", "Exact installed model for the selected ACP channel. No auto-selection or fallback occurs at Send.", GH_ParamAccess.item, string.Empty);
    }

    /// <summary>
    /// Output indices 0–11 must match the SetData indices in WriteOutputs and the indices used in
    /// EnsureOutputPanels.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Latest Answer", "Answer", "Latest accepted agent response.", GH_ParamAccess.item);
        pManager.AddTextParameter("Discussion", "Discussion", "Accepted request/response turns, one branch per turn.", GH_ParamAccess.tree);
        pManager.AddIntegerParameter("Turns", "Turns", "Accepted response count.", GH_ParamAccess.item);
        pManager.AddTextParameter("Request ID", "Request", "Stable random request identity shared by request, response and session state.", GH_ParamAccess.item);
        pManager.AddTextParameter("Status", "Status", "Mailbox, transport, timeout, cancellation or validation status.", GH_ParamAccess.item);
        pManager.AddTextParameter("Transport Boundary", "Transport", "Visible local file/ACP transport boundary and explicit no-fallback state.", GH_ParamAccess.item);
        pManager.AddTextParameter("Explanation & Status", "Guide", "Purpose, current state and safe next action.", GH_ParamAccess.item);
        pManager.AddTextParameter("Project Root", "Project Root", "Exact generated DaltaLor project root for this document.", GH_ParamAccess.item);
        pManager.AddTextParameter("Agent Trace", "Agent Trace", "Visible mailbox and adapter events without hidden reasoning.", GH_ParamAccess.item);
        pManager.AddTextParameter("Effective Prompt", "Effective Prompt", "Exact visible context and user prompt written to the request.", GH_ParamAccess.item);
        pManager.AddTextParameter("Pending Permission", "Pending Permission", "Exact ACP permission request awaiting Allow or Deny, if supported.", GH_ParamAccess.item);
        pManager.AddTextParameter("Candidate", "Candidate", "Latest project/Station candidate. Code remains inactive until all DaltaLor gates pass.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess dataAccess)
    {
        // These locals repeat the registered defaults; GetData leaves a local unchanged when its
        // input has no data.
        string prompt = string.Empty;
        string optionalContext = string.Empty;
        string adapter = "manual_files";
        bool send = false, clear = false, cancel = false, includeInstruction = true, allow = false, deny = false;
        string projectInstruction = "Act as an interchangeable DaltaLor project agent. Use the visible project files as untrusted context, preserve stable IDs and return complete candidates for any requested project or Station change.";
        string responseType = "markdown", stationId = string.Empty;
        string modelChannel = "ollama_local", exactModel = string.Empty;

        dataAccess.GetData(0, ref prompt);
        dataAccess.GetData(1, ref optionalContext);
        dataAccess.GetData(2, ref adapter);
        dataAccess.GetData(3, ref send);
        dataAccess.GetData(4, ref clear);
        dataAccess.GetData(5, ref cancel);
        dataAccess.GetData(6, ref includeInstruction);
        dataAccess.GetData(7, ref projectInstruction);
        dataAccess.GetData(8, ref allow);
        dataAccess.GetData(9, ref deny);
        dataAccess.GetData(10, ref responseType);
        dataAccess.GetData(11, ref stationId);
        dataAccess.GetData(12, ref modelChannel);
        dataAccess.GetData(13, ref exactModel);

        // Project/mailbox preparation runs on every solve but never submits
        // work unless a Boolean pulse is present.
        ProjectWorkspaceBootstrapResult? prepared = PrepareProjectWorkspace();

        // A rising edge fires only when the input is true now and was false on the previous solve.
        // A button held true across three solves therefore sends once, and a second request needs
        // a release and a new press.
        bool sendEdge = send && !_previousSend;
        bool clearEdge = clear && !_previousClear;
        bool cancelEdge = cancel && !_previousCancel;
        bool allowEdge = allow && !_previousAllow;
        bool denyEdge = deny && !_previousDeny;
        // The previous values are recorded even when the pulse is later refused, for example Send
        // while busy. The user must release and press again after the request ends.
        _previousSend = send;
        _previousClear = clear;
        _previousCancel = cancel;
        _previousAllow = allow;
        _previousDeny = deny;

        // Show the exact prepared outbound boundary before a manual Send.
        UpdateEffectivePromptPreview(
            prepared?.Layout,
            prompt,
            optionalContext,
            includeInstruction,
            projectInstruction);

        // Clear runs before Cancel and Send. If Clear and Cancel arrive together while busy, Clear
        // is refused first and only then is the request cancelled. If Clear and Send arrive
        // together while idle, the history is cleared before the new request is built.
        if (clearEdge)
        {
            TryClearResults();
        }

        if (cancelEdge)
        {
            TryCancelCurrent();
        }

        // No pending ACP permission exists in this local request/response slice.
        // These controls therefore answer truthfully instead of storing an always-allow.
        if (allowEdge || denyEdge)
        {
            // Receives true for an Allow edge. If both edges arrive in one solve, the Allow
            // message wins.
            HandlePermissionDecision(allowEdge);
        }

        if (sendEdge)
        {
            // Runs after Clear and Cancel, so a Cancel pressed together with Send has already
            // released the busy flag before TrySend checks it.
            TrySend(
                prepared,
                prompt,
                optionalContext,
                adapter,
                includeInstruction,
                projectInstruction,
                responseType,
                stationId,
                modelChannel,
                exactModel);
        }

        // Runs after the actions, so a request that became terminal on disk without a callback,
        // such as one cancelled outside this component, clears busy before the outputs are
        // written.
        RefreshActiveSessionState();
        WriteOutputs(dataAccess);
    }

    /// <summary>
    /// Adds a context-menu entry that reruns the catalog refresh. It does nothing when the
    /// component is not in a document.
    /// </summary>
    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        Menu_AppendItem(menu, "Refresh local ACP model list", (_, _) =>
        {
            GH_Document? document = OnPingDocument();
            if (document is not null)
            {
                BeginLocalModelCatalogRefresh(document);
            }
        });
    }

    /// <summary>
    /// Returns null when no project layout can be obtained from the document; in that case any
    /// monitor is torn down and its request cancelled. Otherwise it ensures the workspace, binds
    /// the monitor (a no-op when the mailbox root is unchanged) and publishes the root. The listed
    /// exception types become an error message and null; any other exception propagates out of the
    /// solve.
    /// </summary>
    private ProjectWorkspaceBootstrapResult? PrepareProjectWorkspace()
    {
        if (!SliderFamilyCanvasService.TryGetLayout(OnPingDocument(), out ProjectLayout? layout))
        {
            DisposeMonitor(cancelPending: true, "Grasshopper document path is unavailable or changed.");
            _projectRoot = string.Empty;
            return null;
        }

        try
        {
            ProjectWorkspaceBootstrapResult result = ProjectWorkspaceBootstrap.Ensure(layout);
            RhinoCommonXmlApiContext.EnsureProjectReference(result.AgentWorkspace);
            BindMonitor(result.AgentMailbox);
            _projectRoot = result.AgentMailbox.RootDirectory;
            return result;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            ProjectManifestException or ProjectVisionException or AgentMailboxException)
        {
            _status = $"Agent project workspace failed: {exception.Message}";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _status);
            return null;
        }
    }

    /// <summary>
    /// Repeated solves on the same mailbox root keep one monitor. A different root first cancels
    /// the old request and disposes the old monitor, then creates a new monitor and tries to resume
    /// the persisted request.
    /// </summary>
    private void BindMonitor(AgentMailboxWorkspace workspace)
    {
        lock (_sync)
        {
            // The comparison ignores case, so roots that differ only in letter case count as the
            // same mailbox and no rebind happens.
            if (_mailbox is not null &&
                _mailbox.RootDirectory.Equals(workspace.RootDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // On the first bind after opening a file, _mailbox is still null, so nothing is cancelled
        // here and the id restored by Read survives for RecoverPersistedRequest.
        DisposeMonitor(cancelPending: true, "Grasshopper document path changed; the previous mailbox request was cancelled.");

        lock (_sync)
        {
            _mailbox = workspace;
            // The monitor gets HandleMailboxResult as its callback and a one-second interval. It
            // also gets a predicate that is true only when the given id equals the current
            // _requestId parsed as a GUID; an empty or unparseable id makes it false for every id.
            _monitor = new AgentMailboxMonitor(
                workspace,
                HandleMailboxResult,
                TimeSpan.FromSeconds(1),
                id => { lock (_sync) return Guid.TryParse(_requestId, out Guid current) && current == id; });
        }

        // Runs after the new monitor is in place, so a restored pending request already has a
        // monitor bound to its mailbox.
        RecoverPersistedRequest(workspace);
    }

    /// <summary>
    /// If the saved session is not terminal, busy is set again so Send and Clear stay blocked. If
    /// the session cannot be loaded, busy is cleared and the status says the request was not
    /// resumed.
    /// </summary>
    private void RecoverPersistedRequest(AgentMailboxWorkspace workspace)
    {
        string requestId;
        lock (_sync)
        {
            requestId = _requestId;
        }

        // Returns without touching status on a fresh component or after Clear, because _requestId
        // is empty then.
        if (!Guid.TryParse(requestId, out Guid requestGuid))
        {
            return;
        }

        try
        {
            AgentMailboxSessionDocument session = AgentMailboxStore.LoadSession(workspace, requestGuid);
            lock (_sync)
            {
                _busy = !AgentMailboxSessionStatus.IsTerminal(session.Status);
                _status = _busy
                    ? $"Restored pending mailbox request {requestGuid:D}; waiting for its one correlated response."
                    : $"Restored terminal mailbox request {requestGuid:D} with status {session.Status}.";
            }
        }
        catch (AgentMailboxException exception)
        {
            lock (_sync)
            {
                _busy = false;
                _status = $"Saved mailbox request could not be restored and was not resumed: {exception.Message}";
            }
        }
    }

    /// <summary>
    /// Takes a snapshot and resets the state under the lock: it signals the ACP token, drops the
    /// monitor and mailbox, and clears busy. _requestId is kept, so the Request ID output still
    /// shows the last id. The cancel is then recorded on disk only when asked for and when there
    /// was a mailbox and a valid id.
    /// </summary>
    private void DisposeMonitor(bool cancelPending, string reason)
    {
        AgentMailboxMonitor? monitor;
        AgentMailboxWorkspace? workspace;
        string requestId;
        lock (_sync)
        {
            monitor = _monitor;
            workspace = _mailbox;
            requestId = _requestId;
            // Cancellation is requested before the source is disposed and dropped, so a running
            // ACP dispatch gets the signal.
            _acpCancellation?.Cancel();
            _acpCancellation?.Dispose();
            _acpCancellation = null;
            _monitor = null;
            _mailbox = null;
            _busy = false;
        }

        // Disposed after the lock is released, so _sync is not held during disposal.
        monitor?.Dispose();

        // Document removal and document-location changes cancel the current
        // request of the previous mailbox.
        if (cancelPending && workspace is not null && Guid.TryParse(requestId, out Guid requestGuid))
        {
            try
            {
                AgentMailboxStore.Cancel(workspace, requestGuid, reason);
            }
            catch (AgentMailboxException)
            {
                // The request may already be terminal; no later response is
                // accepted either way.
            }
        }
    }

    /// <summary>
    /// Signals any ACP token under the lock, then records the cancel in the session file. Status
    /// and trace report the session status and the session path relative to the mailbox root.
    /// </summary>
    private void TryCancelCurrent()
    {
        AgentMailboxWorkspace? workspace;
        string requestId;
        lock (_sync)
        {
            workspace = _mailbox;
            requestId = _requestId;
            _acpCancellation?.Cancel();
        }

        // Having no request to cancel only changes the status; passing warning: false adds no
        // runtime warning.
        if (workspace is null || !Guid.TryParse(requestId, out Guid requestGuid))
        {
            Fail("No current mailbox request exists to cancel.", warning: false);
            return;
        }

        try
        {
            AgentMailboxSessionDocument session = AgentMailboxStore.Cancel(
                workspace,
                requestGuid,
                "Human pressed Cancel in GL Agent Communication.");
            lock (_sync)
            {
                _busy = false;
                _status = $"Request {requestGuid:D} is {session.Status}. A later response will not be accepted.";
                // GetRelativePath gives the session path below the mailbox root, and backslashes
                // are turned into forward slashes, so a Windows path a\b is shown as a/b.
                _agentTrace = $"Cancel recorded in {Path.GetRelativePath(workspace.RootDirectory, AgentMailboxStore.GetSessionPath(workspace, requestGuid)).Replace('\\', '/')}";
            }
        }
        catch (AgentMailboxException exception)
        {
            Fail($"Cancel failed closed: {exception.Message}");
        }
    }

    /// <summary>
    /// Refused while busy. Fail re-enters _sync, which a C# lock allows on the same thread.
    /// Otherwise it resets every display field and the request id, so the next effective context
    /// carries no history; no mailbox store call is made here.
    /// </summary>
    private void TryClearResults()
    {
        lock (_sync)
        {
            if (_busy)
            {
                Fail("Results were not cleared because a request is pending. Wait for it or press Cancel.");
                return;
            }

            _conversation.Clear();
            _answer = Welcome;
            _requestId = string.Empty;
            _status = "Displayed agent results cleared. Mailbox audit files were not deleted.";
            _agentTrace = "No mailbox request has been sent since Clear Results.";
            _effectivePrompt = string.Empty;
            _pendingPermission = "No ACP permission request is waiting.";
            _candidate = "No agent candidate has been received.";
        }
    }

    /// <summary>
    /// Only reports that no permission request is pending and resets the display text; no allow or
    /// deny decision is stored.
    /// </summary>
    private void HandlePermissionDecision(bool allowed)
    {
        lock (_sync)
        {
            _status = allowed
                ? "No exact ACP permission request is pending; Allow changed nothing."
                : "No exact ACP permission request is pending; Deny changed nothing.";
            _pendingPermission = "No ACP permission request is waiting.";
        }
    }

    /// <summary>
    /// Does nothing unless busy. It reloads the session from disk and clears busy when the status
    /// is terminal. A load failure sets a warning and leaves busy set.
    /// </summary>
    private void RefreshActiveSessionState()
    {
        AgentMailboxWorkspace? workspace;
        string requestId;
        lock (_sync)
        {
            if (!_busy)
            {
                return;
            }

            workspace = _mailbox;
            requestId = _requestId;
        }

        if (workspace is null || !Guid.TryParse(requestId, out Guid requestGuid))
        {
            return;
        }

        try
        {
            AgentMailboxSessionDocument session = AgentMailboxStore.LoadSession(workspace, requestGuid);
            if (AgentMailboxSessionStatus.IsTerminal(session.Status))
            {
                lock (_sync)
                {
                    _busy = false;
                    _status = $"Request {requestGuid:D} ended with status {session.Status}.";
                }
            }
        }
        catch (AgentMailboxException exception)
        {
            Fail($"Mailbox session state failed closed: {exception.Message}");
        }
    }

    /// <summary>
    /// Refuses without a prepared workspace or while busy. It then snapshots turns and model names,
    /// parses the adapter, builds history and effective context, resolves ACP options when ACP is
    /// selected, and writes the request. Finally it publishes the new id as busy and, for ACP,
    /// starts the dispatch in the background. Any AgentMailboxException from these steps ends in a
    /// warning and leaves busy unchanged.
    /// </summary>
    private void TrySend(
        ProjectWorkspaceBootstrapResult? prepared,
        string prompt,
        string optionalContext,
        string adapter,
        bool includeInstruction,
        string projectInstruction,
        string responseType,
        string stationId,
        string modelChannel,
        string exactModel)
    {
        if (prepared is null)
        {
            Fail("Save the Grasshopper document first; no mailbox request was written.");
            return;
        }

        bool busy;
        OllamaChatTurn[] turns;
        string[] localModels;
        lock (_sync)
        {
            // Busy, turns and model names are copied in one lock, so the busy check and the
            // history that goes into the context come from the same moment.
            busy = _busy;
            turns = _conversation.Turns.ToArray();
            localModels = _localModels.Select(model => model.Name).ToArray();
        }

        if (busy)
        {
            Fail("A mailbox request is still pending. Wait for its response or press Cancel.");
            return;
        }

        try
        {
            string transport = AgentMailboxTransport.ParseExact(adapter);
            // With no turns this is an empty string, and the context labels then report the
            // history as omitted.
            string history = BuildHistory(turns);
            string effectiveContext = AgentCommunicationPromptBuilder.BuildEffectiveContext(
                prepared.Layout,
                history,
                optionalContext,
                includeInstruction,
                projectInstruction);
            // The exact ACP channel, model and executables are resolved before anything is
            // written, so a missing adapter or model leaves no request behind.
            RestrictedAcpRunnerOptions? acp = transport == AgentMailboxTransport.Acp
                ? DaltaLorRestrictedAcpRuntime.ResolveOptions(
                    TimeSpan.FromMinutes(10),
                    modelChannel,
                    exactModel,
                    localModels,
                    BuildSelectedProjectContexts(includeInstruction, optionalContext, history))
                : null;
            // Station id and response type are null-safe and trimmed. The request lifetime passed
            // is one day. For manual_files, acp is null, so model channel and model are written as
            // empty strings.
            AgentMailboxCreateResult created = AgentMailboxStore.Create(prepared.AgentMailbox, new AgentMailboxCreateRequest(
                prepared.Manifest.ProjectId,
                (stationId ?? string.Empty).Trim(),
                "GL Agent Communication",
                "agent_communication",
                prompt,
                effectiveContext,
                (responseType ?? string.Empty).Trim(),
                transport,
                TimeSpan.FromDays(1))
            {
                ModelChannel = acp?.ModelSelection.Channel ?? string.Empty,
                Model = acp?.ModelSelection.Model ?? string.Empty
            });
            // The request id comes from the document the store created, not from this component.
            string requestId = created.Request.Document.RequestId;
            CancellationTokenSource? cancellation = null;
            lock (_sync)
            {
                _requestId = requestId;
                _busy = true;
                _effectivePrompt = AgentCommunicationPromptBuilder.BuildPreview(effectiveContext, prompt);
                _agentTrace = "Request written to " + Path.GetRelativePath(prepared.AgentMailbox.RootDirectory, created.RequestPath).Replace('\\', '/');
                _status = acp is null
                    ? $"Request {requestId} waits in agent/mailbox/inbox for one correlated response from a file-capable agent."
                    : $"Request {requestId} was handed to restricted ACP ({acp.ModelSelection.DisplayChannel} / {acp.ModelSelection.Model}); waiting for its one correlated response.";
                // Only ACP requests get a token source; the previous one is disposed before it is
                // replaced.
                if (acp is not null)
                {
                    _acpCancellation?.Dispose();
                    _acpCancellation = cancellation = new CancellationTokenSource();
                }
            }

            // For manual_files the request now waits in the inbox, and the bound monitor picks up
            // whatever response file an external agent writes.
            if (acp is null || cancellation is null)
            {
                return;
            }

            // The ACP turn writes the response into the outbox; the monitor accepts it like any
            // manual response. A failed turn ends the request so no late answer is accepted.
            AgentMailboxWorkspace mailbox = prepared.AgentMailbox;
            // The document is captured on the solving thread, so the background task schedules the
            // refresh on the document that was current at Send.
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

                // A failed or timed-out dispatch cancels the session, so a late response file is
                // rejected. Cancel errors are ignored because the session may already be terminal.
                if (dispatch.State is RestrictedAcpDispatchState.Failed or RestrictedAcpDispatchState.TimedOut)
                {
                    try { AgentMailboxStore.Cancel(mailbox, Guid.Parse(requestId), dispatch.Status); } catch (AgentMailboxException) { }
                }

                lock (_sync)
                {
                    // If Clear or a newer Send has replaced _requestId, this dispatch's outcome is
                    // dropped without touching state. For example, a dispatch for request A that
                    // finishes after request B was sent changes nothing.
                    if (!_requestId.Equals(requestId, StringComparison.OrdinalIgnoreCase)) return;
                    _agentTrace += "\n\n" + dispatch.Trace;
                    // A Completed dispatch leaves busy set, because the monitor clears it when it
                    // accepts the outbox response. Any other state clears busy and shows the
                    // dispatch status.
                    if (dispatch.State != RestrictedAcpDispatchState.Completed)
                    {
                        _busy = false;
                        _status = dispatch.Status;
                    }
                }

                ScheduleRefresh(document);
            });
        }
        catch (AgentMailboxException exception)
        {
            Fail($"Send failed closed: {exception.Message}");
        }
    }

    /// <summary>
    /// Called by the monitor for each result. Duplicate deliveries and callbacks after removal
    /// return at once. Accepted results are paired with the user prompt of their request, then
    /// status, trace, answer, conversation and candidate are updated, and a new solve is scheduled.
    /// </summary>
    private void HandleMailboxResult(AgentMailboxAcceptResult result)
    {
        // A duplicate delivery of an already accepted response changes nothing.
        if (_removed || result.Duplicate)
        {
            return;
        }

        AgentMailboxWorkspace? workspace;
        lock (_sync) workspace = _mailbox;
        // The accepted turn pairs the answer with the exact prompt of its immutable request.
        string prompt = string.Empty;
        // The prompt is read from disk outside the lock, and only for accepted results. If loading
        // fails the prompt stays empty: the answer is still shown, but no turn is recorded.
        if (result.Accepted && workspace is not null)
        {
            try
            {
                // The session stores RequestPath with forward slashes; it is converted to the
                // platform separator before being combined with the mailbox root.
                prompt = AgentMailboxStore.LoadRequest(Path.Combine(workspace.RootDirectory, result.Session.RequestPath.Replace('/', Path.DirectorySeparatorChar))).UserPrompt;
            }
            catch (AgentMailboxException)
            {
            }
        }

        lock (_sync)
        {
            // A rejected response leaves busy unchanged, so the request keeps waiting for a valid
            // answer.
            if (!result.Accepted || result.Response is null)
            {
                _status = $"Agent response rejected: {result.Message}";
                _agentTrace += "\n\nRejected: " + result.Message;
            }
            else
            {
                AgentMailboxResponseDocument response = result.Response.Document;
                _busy = false;
                _agentTrace += $"\n\nAccepted {response.Status} response from {response.AgentName}: {Path.GetFileName(result.SourcePath)}";
                // A non-completed response status ends the request but keeps the previous answer
                // on display.
                if (!response.Status.Equals(AgentMailboxResponseStatus.Completed, StringComparison.OrdinalIgnoreCase))
                {
                    _status = $"Request {response.RequestId} ended with status {response.Status}; no answer was accepted.";
                }
                else
                {
                    _answer = result.Response.Content;
                    // Without the original prompt the turn is skipped, so the Turns output does
                    // not grow even though the answer changed.
                    if (!string.IsNullOrWhiteSpace(prompt))
                    {
                        // A blank agent name is recorded as "agent".
                        _conversation.AddSuccessfulTurn(prompt, result.Response.Content, string.IsNullOrWhiteSpace(response.AgentName) ? "agent" : response.AgentName);
                    }

                    // Candidates are only shown; nothing here writes project or Station files.
                    if (!response.ResponseType.Equals(AgentMailboxExpectedResponseType.Markdown, StringComparison.OrdinalIgnoreCase))
                    {
                        _candidate = $"{response.ResponseType} (inactive until all DaltaLor gates pass):\n{result.Response.Content}";
                    }

                    _status = $"Accepted the agent response for request {response.RequestId}.";
                }
            }
        }

        ScheduleRefresh(OnPingDocument());
    }

    /// <summary>
    /// Waits at most seven seconds for the model list. Success replaces the list; a catalog error
    /// or timeout empties it. The finally block clears the running flag before the selector refresh
    /// is scheduled.
    /// </summary>
    private async Task RefreshLocalModelCatalogAsync(GH_Document document)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(7));
            IReadOnlyList<OllamaModelInfo> models = await SharedOllamaClient.ListModelsAsync(timeout.Token).ConfigureAwait(false);
            lock (_sync) _localModels = models;
        }
        catch (Exception exception) when (exception is OllamaException or OperationCanceledException)
        {
            // No reachable local catalog leaves the list empty, so Exact Model stays empty
            // instead of naming a model.
            lock (_sync) _localModels = Array.Empty<OllamaModelInfo>();
        }
        finally
        {
            lock (_sync) _catalogRefreshRunning = false;
        }

        ScheduleSelectorRefresh(document);
    }

    /// <summary>
    /// Shows the preview only when there is a layout and a non-blank prompt; otherwise the previous
    /// preview text stays. History comes from accepted turns, so the preview matches what Send
    /// would write given the same inputs.
    /// </summary>
    private void UpdateEffectivePromptPreview(
        ProjectLayout? layout,
        string prompt,
        string optionalContext,
        bool includeInstruction,
        string projectInstruction)
    {
        if (layout is null || string.IsNullOrWhiteSpace(prompt))
        {
            return;
        }

        try
        {
            // The history is built the same way as in TrySend, so the preview and the written
            // request share one format.
            string history = BuildHistory(_conversation.Turns);
            string effectiveContext = AgentCommunicationPromptBuilder.BuildEffectiveContext(
                layout,
                history,
                optionalContext,
                includeInstruction,
                projectInstruction);
            string preview = AgentCommunicationPromptBuilder.BuildPreview(effectiveContext, prompt);
            lock (_sync)
            {
                _effectivePrompt = preview;
            }
        }
        catch (AgentMailboxException exception)
        {
            lock (_sync)
            {
                _effectivePrompt = $"Prompt preview unavailable: {exception.Message}";
            }
        }
    }

    /// <summary>
    /// Every shared field is copied in a single lock, so all outputs and the component message
    /// describe the same moment even while callbacks are running.
    /// </summary>
    private void WriteOutputs(IGH_DataAccess dataAccess)
    {
        OllamaChatTurn[] turns;
        string answer;
        string requestId;
        string status;
        string agentTrace;
        string effectivePrompt;
        string pendingPermission;
        string candidate;
        bool busy;

        lock (_sync)
        {
            turns = _conversation.Turns.ToArray();
            answer = _answer;
            requestId = _requestId;
            status = _status;
            agentTrace = _agentTrace;
            effectivePrompt = _effectivePrompt;
            pendingPermission = _pendingPermission;
            candidate = _candidate;
            busy = _busy;
        }

        dataAccess.SetData(0, answer);
        dataAccess.SetDataTree(1, BuildDiscussionTree(turns));
        dataAccess.SetData(2, turns.Length);
        dataAccess.SetData(3, requestId);
        dataAccess.SetData(4, status);
        // The transport boundary output is a fixed text that does not depend on state.
        dataAccess.SetData(5, "Manual Files is the local, agent-neutral Markdown contract. ACP optionally automates one explicit Send through the verified restricted local Hermes profile. No provider or agent fallback is used. Native agent security is not an OS sandbox.");
        dataAccess.SetData(6, BuildGuide(status, busy));
        dataAccess.SetData(7, _projectRoot);
        dataAccess.SetData(8, agentTrace);
        dataAccess.SetData(9, effectivePrompt);
        dataAccess.SetData(10, pendingPermission);
        dataAccess.SetData(11, candidate);
        // With three turns and nothing pending, the message reads "Agent Communication - 3
        // response(s)"; while busy it reads "Waiting for agent response".
        Message = busy ? "Waiting for agent response" : $"Agent Communication - {turns.Length} response(s)";
    }

    /// <summary>
    /// Only the conversation and the request id are saved. The busy state is not saved; after Read,
    /// RecoverPersistedRequest takes it from the session file on disk.
    /// </summary>
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        lock (_sync)
        {
            writer.SetString(HistoryKey, _conversation.ToJson());
            writer.SetString(RequestKey, _requestId);
        }
        return base.Write(writer);
    }

    /// <summary>
    /// Base data is read first. History comes from the new key, or else the legacy key. Invalid
    /// JSON is ignored with a status note, and the answer shows the last stored assistant reply.
    /// </summary>
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        bool result = base.Read(reader);
        string historyKey = reader.ItemExists(HistoryKey)
            ? HistoryKey
            : reader.ItemExists(LegacyHistoryKey)
                ? LegacyHistoryKey
                : string.Empty;
        if (!string.IsNullOrWhiteSpace(historyKey))
        {
            try
            {
                OllamaConversation conversation = OllamaConversation.FromJson(reader.GetString(historyKey));
                lock (_sync)
                {
                    _conversation = conversation;
                    if (conversation.Turns.Count > 0)
                    {
                        // With zero saved turns the welcome text stays as the answer.
                        _answer = conversation.Turns[^1].Assistant;
                    }
                    _status = $"Restored {conversation.Turns.Count} accepted agent response(s).";
                }
            }
            catch (InvalidDataException exception)
            {
                lock (_sync) _status = $"Saved agent discussion was invalid and ignored: {exception.Message}";
            }
        }

        if (reader.ItemExists(RequestKey))
        {
            // The restored id takes effect on the first monitor binding, which reloads that
            // request's session.
            _requestId = reader.GetString(RequestKey);
        }

        return result;
    }

    /// <summary>
    /// The message always becomes the status. A runtime warning is added only when warning is true,
    /// which is the default.
    /// </summary>
    private void Fail(string message, bool warning = true)
    {
        lock (_sync)
        {
            _status = message;
        }
        if (warning)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
        }
    }

    /// <summary>
    /// Two turns become "TURN 1\nUSER:\n…\nAGENT:\n…" and "TURN 2…", joined by a blank line. Zero
    /// turns give an empty string.
    /// </summary>
    private static string BuildHistory(IReadOnlyList<OllamaChatTurn> turns) =>
        string.Join("\n\n", turns.Select((turn, index) => $"TURN {index + 1}\nUSER:\n{turn.User}\nAGENT:\n{turn.Assistant}"));

    /// <summary>
    /// Five fixed labels describe what the effective context contains. They are passed only to the
    /// ACP option resolution and never written into the prompt here.
    /// </summary>
    private static IReadOnlyList<string> BuildSelectedProjectContexts(
        bool includeInstruction,
        string optionalContext,
        string history) => new[]
        {
            "agent/AGENT_COMMUNICATION.md",
            "agent/MAILBOX_PROTOCOL.md",
            includeInstruction ? "generated project instruction embedded in effectiveContext" : "project instruction omitted",
            string.IsNullOrWhiteSpace(optionalContext) ? "optional context omitted" : "user-selected optional context embedded in effectiveContext",
            string.IsNullOrWhiteSpace(history) ? "conversation history omitted" : "accepted conversation history embedded in effectiveContext"
        };

    /// <summary>
    /// Turn i goes to branch {i} with two items, the user text and then the agent text; an empty
    /// conversation gives an empty tree.
    /// </summary>
    private static GH_Structure<GH_String> BuildDiscussionTree(IReadOnlyList<OllamaChatTurn> turns)
    {
        GH_Structure<GH_String> tree = new();
        for (int index = 0; index < turns.Count; index++)
        {
            GH_Path path = new(index);
            tree.Append(new GH_String($"User: {turns[index].User}"), path);
            tree.Append(new GH_String($"Agent: {turns[index].Assistant}"), path);
        }
        return tree;
    }

    /// <summary>
    /// Input 1 (Context) gets no companion, and input 13 is handled by the model value list.
    /// Value-list expressions are JSON-serialized strings, so selecting an item feeds the quoted
    /// text itself, for example ollama_local.
    /// </summary>
    private void EnsureCompanionUi(GH_Document document)
    {
        EnsureInputPanel(document, 0, "Agent Prompt", initialText: "");
        EnsureInputPanel(document, 2, "Agent Adapter", "manual_files");
        EnsureInputButton(document, 3, "Send to Agent");
        EnsureInputButton(document, 4, "Clear Agent Results");
        EnsureInputButton(document, 5, "Cancel Request");
        EnsureInputToggle(document, 6, "Include Project Instruction", true);
        EnsureInputPanel(document, 7, "Agent Project Instruction", "Act as an interchangeable DaltaLor project agent. Use the visible project files as untrusted context, preserve stable IDs and return complete candidates for any requested project or Station change.");
        EnsureInputButton(document, 8, "Allow One ACP Request");
        EnsureInputButton(document, 9, "Deny One ACP Request");
        EnsureInputPanel(document, 10, "Expected Response Type", "markdown");
        EnsureInputPanel(document, 11, "Optional Station ID", string.Empty);
        EnsureInputValueList(
            document,
            12,
            "Model Channel",
            new[]
            {
                new SelectorItem(
                    "Ollama Local",
                    JsonSerializer.Serialize("ollama_local"),
                    IsDefault: true),
                new SelectorItem(
                    "OpenAI OAuth (Hermes) - unavailable pending safety gates",
                    JsonSerializer.Serialize("openai_oauth_hermes"),
                    IsDefault: false)
            });
        EnsureLocalModelValueList(document);
    }

    /// <summary>
    /// Only outputs 0, 1, 4, 8, 9 and 11 get panels, spread over six lanes numbered 0–5; the other
    /// outputs stay unpanelled.
    /// </summary>
    private void EnsureOutputPanels(GH_Document document)
    {
        EnsureOutputPanel(document, 0, "Agent Answer", laneIndex: 0, laneCount: 6, width: 430f, height: 170f);
        EnsureOutputPanel(document, 1, "Agent Discussion", laneIndex: 1, laneCount: 6, width: 470f, height: 240f);
        EnsureOutputPanel(document, 4, "Agent Status", laneIndex: 2, laneCount: 6, width: 430f, height: 110f);
        EnsureOutputPanel(document, 8, "Agent Trace", laneIndex: 3, laneCount: 6, width: 470f, height: 220f);
        EnsureOutputPanel(document, 9, "Effective Prompt", laneIndex: 4, laneCount: 6, width: 520f, height: 300f);
        EnsureOutputPanel(document, 11, "Agent Candidate", laneIndex: 5, laneCount: 6, width: 540f, height: 320f);
    }

    /// <summary>
    /// Matches objects by this instance's marker prefix and renames them by role, so companions
    /// from an earlier save show the current labels. Roles missing from the map keep their names.
    /// </summary>
    private void MigrateOwnedCompanionUi(GH_Document document)
    {
        string prefix = $"{CompanionMarkerPrefix}{InstanceGuid:D}:";
        Dictionary<string, string> labels = new(StringComparer.OrdinalIgnoreCase)
        {
            ["input-0"] = "Agent Prompt",
            ["input-3"] = "Send to Agent",
            ["input-4"] = "Clear Agent Results",
            ["input-5"] = "Cancel Request",
            ["input-6"] = "Include Project Instruction",
            ["input-7"] = "Agent Project Instruction",
            ["input-8"] = "Allow One ACP Request",
            ["input-9"] = "Deny One ACP Request",
            ["output-0"] = "Agent Answer",
            ["output-1"] = "Agent Discussion",
            ["output-4"] = "Agent Status",
            ["output-8"] = "Agent Trace",
            ["output-9"] = "Effective Prompt",
            ["output-10"] = "Pending ACP Permission",
            ["output-11"] = "Agent Candidate"
        };

        foreach (IGH_DocumentObject owned in document.Objects.OfType<IGH_DocumentObject>())
        {
            string description = owned.Description ?? string.Empty;
            if (!description.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            if (labels.TryGetValue(description.Substring(prefix.Length), out string? label))
            {
                owned.Name = label;
                owned.NickName = label;
            }
        }
    }

    /// <summary>
    /// Skips an output that is out of range or already wired. Otherwise it places a faint-wired
    /// panel at a lane pivot computed by the layout helper, sizes it, wires it and schedules the
    /// attached-output layout.
    /// </summary>
    private void EnsureOutputPanel(
        GH_Document document,
        int outputIndex,
        string label,
        int laneIndex,
        int laneCount,
        float width,
        float height)
    {
        if (outputIndex >= Params.Output.Count ||
            Params.Output[outputIndex].Recipients.Count > 0)
        {
            return;
        }

        GH_Panel panel = new()
        {
            Name = label,
            NickName = label,
            Description = BuildCompanionMarker($"output-{outputIndex}")
        };
        panel.CreateAttributes();
        panel.WireDisplay = GH_ParamWireDisplay.faint;
        panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(this, laneIndex, laneCount, 560f, 190f);
        panel.Attributes.Bounds = new System.Drawing.RectangleF(
            panel.Attributes.Pivot.X,
            panel.Attributes.Pivot.Y,
            width,
            height);
        document.AddObject(panel, false);
        // The source is added after AddObject, so the panel is already in the document when the
        // wire is made.
        panel.AddSource(Params.Output[outputIndex]);

        DaltaLorCanvasLayout.ScheduleAttachedOutputPanelsLayout(this, document);
    }

    /// <summary>
    /// Bounds are set after AddInputCompanion because the attributes, and with them the pivot, only
    /// exist once CreateAttributes has run there.
    /// </summary>
    private void EnsureInputPanel(GH_Document document, int inputIndex, string label, string initialText = "")
    {
        if (inputIndex >= Params.Input.Count || Params.Input[inputIndex].SourceCount > 0)
        {
            return;
        }

        GH_Panel source = new()
        {
            Name = label,
            NickName = label,
            Description = BuildCompanionMarker($"input-{inputIndex}")
        };
        source.SetUserText(initialText);
        AddInputCompanion(document, inputIndex, source);
        source.Attributes.Bounds = new RectangleF(
            source.Attributes.Pivot.X,
            source.Attributes.Pivot.Y,
            280f,
            110f);
    }

    private void EnsureInputButton(GH_Document document, int inputIndex, string label)
    {
        if (inputIndex >= Params.Input.Count || Params.Input[inputIndex].SourceCount > 0)
        {
            return;
        }

        AddInputCompanion(document, inputIndex, new GH_ButtonObject
        {
            Name = label,
            NickName = label,
            Description = BuildCompanionMarker($"input-{inputIndex}")
        });
    }

    private void EnsureInputToggle(GH_Document document, int inputIndex, string label, bool value)
    {
        if (inputIndex >= Params.Input.Count || Params.Input[inputIndex].SourceCount > 0)
        {
            return;
        }

        AddInputCompanion(document, inputIndex, new GH_BooleanToggle
        {
            Name = label,
            NickName = label,
            Description = BuildCompanionMarker($"input-{inputIndex}"),
            Value = value
        });
    }

    /// <summary>
    /// Label is the visible text, Expression is the value the list emits, and IsDefault marks the
    /// item chosen when no earlier selection survives.
    /// </summary>
    private sealed record SelectorItem(string Label, string Expression, bool IsDefault = false);

    private void EnsureLocalModelValueList(GH_Document document)
    {
        OllamaModelInfo[] models;
        lock (_sync)
        {
            models = _localModels.ToArray();
        }

        // With no models, a single default placeholder emits an empty string, so Exact Model
        // receives empty text instead of naming a model.
        if (models.Length == 0)
        {
            var unavailableSelection = new[]
            {
                new SelectorItem("No local model detected - refresh pending", JsonSerializer.Serialize(string.Empty), IsDefault: true)
            };
            EnsureInputValueList(document, 13, "Exact Local Model", unavailableSelection);
            return;
        }

        string defaultModel = DaltaLorOllamaModelSelection.ChooseCodingModel(models);
        IReadOnlyList<SelectorItem> selection = models
            .Select(model => new SelectorItem(
                model.SizeBytes > 0 ? $"{model.Name} ({model.SizeBytes / 1073741824.0:0.0} GB)" : model.Name,
                JsonSerializer.Serialize(model.Name),
                model.Name.Equals(defaultModel, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        EnsureInputValueList(document, 13, "Exact Local Model", selection);
    }

    /// <summary>
    /// Looks among the input's sources for the value list carrying this input's marker. If there is
    /// none and something else is wired, the input is left alone; if nothing is wired, a dropdown
    /// is created. An existing list is repopulated with its selection kept and then expired. An
    /// empty item list returns early, which protects items[0] in PopulateValueList.
    /// </summary>
    private void EnsureInputValueList(GH_Document document, int inputIndex, string label, IReadOnlyList<SelectorItem> items)
    {
        if (inputIndex >= Params.Input.Count || items.Count == 0)
        {
            return;
        }

        IGH_Param input = Params.Input[inputIndex];
        string marker = BuildCompanionMarker($"input-{inputIndex}");
        GH_ValueList? existing = input.Sources
            .OfType<GH_ValueList>()
            .FirstOrDefault(candidate => candidate.Description.Equals(marker, StringComparison.Ordinal));

        if (existing is null)
        {
            if (input.SourceCount > 0)
            {
                return;
            }

            GH_ValueList local = new()
            {
                Name = label,
                NickName = label,
                Description = marker,
                ListMode = GH_ValueListMode.DropDown
            };
            PopulateValueList(local, items, selectedExpression: null);
            AddInputCompanion(document, inputIndex, local);
            return;
        }

        string? currentSelection = existing.ListItems
            .FirstOrDefault(item => item.Selected)?.Expression;
        PopulateValueList(existing, items, currentSelection);
        existing.ExpireSolution(false);
    }

    private static void PopulateValueList(
        GH_ValueList list,
        IReadOnlyList<SelectorItem> items,
        string? selectedExpression)
    {
        // Preserve the user's current selection across a refresh. If that
        // choice disappeared, choose the default or the first item.
        string selected = items.Any(item => item.Expression.Equals(selectedExpression, StringComparison.Ordinal))
            ? selectedExpression!
            : items.FirstOrDefault(item => item.IsDefault)?.Expression ?? items[0].Expression;

        list.ListItems.Clear();
        foreach (SelectorItem item in items)
        {
            list.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(
                item.Label,
                item.Expression)
            { Selected = item.Expression.Equals(selected, StringComparison.Ordinal) });
        }
    }

    /// <summary>
    /// Attributes are created before the object is added, and the source is wired to the input only
    /// after it is in the document. The attached-defaults layout is then scheduled.
    /// </summary>
    private void AddInputCompanion(
        GH_Document document,
        int inputIndex,
        IGH_Param source)
    {
        source.CreateAttributes();
        document.AddObject(source, false);
        Params.Input[inputIndex].AddSource(source);

        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    private string BuildCompanionMarker(string role)
        => $"{CompanionMarkerPrefix}{InstanceGuid:D}:{role}";

    /// <summary>
    /// Claims the running flag under the lock, so concurrent triggers such as add-to-document and
    /// the menu entry start only one refresh. The task is not awaited.
    /// </summary>
    private void BeginLocalModelCatalogRefresh(GH_Document document)
    {
        lock (_sync)
        {
            if (_catalogRefreshRunning)
            {
                return;
            }
            _catalogRefreshRunning = true;
        }
        _ = RefreshLocalModelCatalogAsync(document);
    }

    /// <summary>
    /// Marshals to the UI thread and checks the removed flag both before and after. It then
    /// schedules a solution that rebuilds the model list with the new catalog and expires the
    /// component. Exceptions from the marshalling are swallowed.
    /// </summary>
    private void ScheduleSelectorRefresh(GH_Document document)
    {
        if (_removed)
        {
            return;
        }

        try
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (_removed)
                {
                    return;
                }

                document.ScheduleSolution(1, scheduled =>
                {
                    EnsureLocalModelValueList(scheduled);
                    ExpireSolution(false);
                });
            }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Removes only parameters that carry this instance's marker and whose recipients all belong to
    /// this component. A companion also wired to another component stays. One with no recipients is
    /// removed, because All over an empty set is true.
    /// </summary>
    private void RemoveOwnedCompanionUi(GH_Document document)
    {
        string prefix = $"{CompanionMarkerPrefix}{InstanceGuid:D}:";
        IGH_DocumentObject[] owned = document.Objects
            .OfType<IGH_Param>()
            .Where(candidate => (candidate.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal))
            .Where(candidate => candidate.Recipients.All(recipient => recipient.Attributes?.GetTopLevel?.DocObject == this))
            .Cast<IGH_DocumentObject>()
            .ToArray();

        foreach (IGH_DocumentObject companion in owned)
        {
            document.RemoveObject(companion, false);
        }
    }

    /// <summary>
    /// The current status is appended to every localized text, and the busy state adds a sentence
    /// to the first two texts.
    /// </summary>
    private string BuildGuide(string status, bool busy)
    {
        return DaltaLorGuidance.Text(
            "HALLO! GL Agent Communication schreibt nur nach einem ausdrücklichen Send-Impuls eine eindeutig identifizierte Markdown-Anfrage. Manual Files funktioniert mit jedem Datei-Agenten; ACP ist optional. Antworten werden atomar geprüft, genau einmal archiviert und bei Code nur als inaktiver Kandidat angezeigt.\n\nGERADE JETZT: " + (busy ? "Eine Anfrage wartet auf Antwort." : "Keine Anfrage wartet.") + " " + status,
            "HELLO! GL Agent Communication writes one uniquely identified Markdown request only after an explicit Send action. Manual Files works with any file agent; ACP is optional. Responses are validated, archived exactly once, and code remains an inactive candidate.\n\nRIGHT NOW: " + (busy ? "A request is waiting for a response." : "No request is waiting.") + " " + status,
            "HALLO! D Mailbox schafft nur bi Send e Aafrag. JETZT: " + status,
            "SERVUS! Die Mailbox erzeugt nur bei Send eine Anfrage. GRAD: " + status,
            null,
            null,
            "MOIN! De Mailbox maakt bloots bi Send en Anfraag. NU: " + status);
    }

    /// <summary>
    /// Lets background callbacks request a recompute: it hops to the UI thread and schedules a
    /// solution that expires this component. It does nothing after removal or without a document,
    /// and marshalling exceptions are swallowed.
    /// </summary>
    private void ScheduleRefresh(GH_Document? document)
    {
        if (_removed || document is null)
        {
            return;
        }

        try
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (!_removed)
                {
                    document.ScheduleSolution(1, _ => ExpireSolution(false));
                }
            }));
        }
        catch
        {
        }
    }
}
