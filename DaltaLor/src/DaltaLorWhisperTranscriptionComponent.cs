/*
 * Drives an external Whisper worker process from a Grasshopper canvas. The rising and falling
 * edges of a boolean input become "record" and "stop" JSON commands, and the worker's replies
 * become this component's outputs. Worker events update shared fields under one lock and then
 * schedule a new solution on the UI thread. SolveInstance reads those fields as one snapshot under
 * the same lock. When added to a document, the component places companion inputs and a panel, each
 * tagged with a marker that holds its instance GUID, and starts the worker. When removed, it
 * disposes the worker and deletes the companions that feed only this component.
 */
using System.Globalization;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Undo;
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>
/// Hold-to-record local transcription bridge powered by the existing
/// WhisperDictation environment and Faster-Whisper runtime.
/// </summary>
public sealed partial class DaltaLorWhisperTranscriptionComponent : GH_Component
{
    /// <summary>
    /// Marker prefix written into companion descriptions. It is followed by the instance GUID and a
    /// role, so RemoveOwnedCompanionUi and EnsureValueList can find exactly this instance's
    /// companions.
    /// </summary>
    private const string CompanionMarkerPrefix = "DaltaLor whisper-ui:";

    /// <summary>
    /// Guards the worker reference and every phase, status, result and selector field below that
    /// worker callbacks write. _previousRecordTrigger and _documentIsClosing are read and written
    /// without it.
    /// </summary>
    private readonly object _stateSync = new();
    /// <summary>
    /// Placeholder until StartWorker stores the located runtime. Its Message is carried into each
    /// snapshot as RuntimeStatus.
    /// </summary>
    private WhisperRuntimeInfo _runtime = new(false, string.Empty, string.Empty, "Whisper runtime not checked yet.");
    private WhisperWorkerProcess? _worker;
    private IReadOnlyList<WhisperInputDevice> _devices = Array.Empty<WhisperInputDevice>();
    private IReadOnlyList<string> _models = Array.Empty<string>();
    /// <summary>
    /// -1 until a "ready" message reports the default microphone. It matches the Microphone input's
    /// default of -1.
    /// </summary>
    private int _defaultInputDeviceId = -1;
    private WhisperPhase _phase = WhisperPhase.Starting;
    private string _transcript = string.Empty;
    private string _status = "Starting the local Whisper worker...";
    private string _audioPath = string.Empty;
    private string _detectedLanguage = string.Empty;
    private string _usedModel = string.Empty;
    /// <summary>
    /// Last value of the Hold To Record input. SolveInstance compares against it to detect edges,
    /// so a solution that sees the same value twice sends nothing.
    /// </summary>
    private bool _previousRecordTrigger;
    /// <summary>
    /// True from a sent record command until the matching stop, or until a cancel, error, failed
    /// send, restart or disposal clears it. It blocks a second record and ignores a release that
    /// had no press.
    /// </summary>
    private bool _recordCommandSent;
    /// <summary>
    /// Set on removal and cleared on re-adding. ScheduleCanvasRefresh checks it so late worker
    /// events do not schedule solutions for a removed component.
    /// </summary>
    private bool _documentIsClosing;
    private double _audioDurationSeconds;
    private bool _success;

    public DaltaLorWhisperTranscriptionComponent()
        : base(
            "Whisper Transcription",
            "Whisper",
            "Hold the Record button to capture the microphone; release it to transcribe locally with the installed faster-whisper model.",
            "DaltaLor",
            "3 AI+")
    {
    }

    public override Guid ComponentGuid => new("F7A36E28-498B-4A5D-A820-77A7700E63A2");

    protected override System.Drawing.Bitmap Icon => DaltaLorIcons.Whisper;

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    /// <summary>
    /// Setup runs inside a scheduled solution, in a fixed order. At this point the device and model
    /// lists are still empty, so only the button and the language list are created. The microphone
    /// and model lists appear later, when a "ready" message triggers EnsureDynamicSelectors through
    /// ScheduleCanvasRefresh.
    /// </summary>
    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        _documentIsClosing = false;

        document.ScheduleSolution(1, scheduledDocument =>
        {
            EnsureStaticCompanionUi(scheduledDocument);
            DaltaLorGuidance.EnsurePanel(
                this,
                scheduledDocument,
                7,
                "DaltaLor Erklärung & Status",
                1,
                2,
                360f,
                160f);
            EnsureTranscriptPanel(scheduledDocument);
            StartWorker(scheduledDocument);
            // Recomputes the component so it reads the companions just wired to its inputs.
            ExpireSolution(false);
        });
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // The closing flag is set before the worker is disposed, so any message the worker emits
        // while shutting down queues no refresh.
        _documentIsClosing = true;
        DisposeWorker();
        RemoveOwnedCompanionUi(document);
        DaltaLorGuidance.RemovePanel(this, document);
        base.RemovedFromDocument(document);
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBooleanParameter(
            "Hold To Record",
            "Hold to Record",
            "Hold true while speaking. The rising edge starts the microphone; the falling edge stops and transcribes.",
            GH_ParamAccess.item,
            false);
        pManager.AddIntegerParameter(
            "Microphone",
            "Microphone",
            "Local sounddevice input ID. The automatic list selects the current Windows default input.",
            GH_ParamAccess.item,
            -1);
        pManager.AddTextParameter(
            "Whisper Model",
            "Model",
            "Installed local faster-whisper model. large-v3 is the tested recommended default; Turbo remains experimental on this computer.",
            GH_ParamAccess.item,
            "large-v3");
        pManager.AddTextParameter(
            "Language",
            "Language",
            "Spoken language code. Use de for German/Swiss German, en for English, or empty for automatic detection.",
            GH_ParamAccess.item,
            "de");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Transcript", "Text", "Latest complete local Whisper transcription.", GH_ParamAccess.item);
        pManager.AddBooleanParameter("Success", "Success", "True when the latest recording was transcribed successfully.", GH_ParamAccess.item);
        pManager.AddTextParameter("Status", "Status", "Worker, recording, transcription or visible error status.", GH_ParamAccess.item);
        pManager.AddTextParameter("Audio File", "Audio File", "Local WAV path of the latest completed recording.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Audio Duration", "Seconds", "Duration of the recorded audio in seconds.", GH_ParamAccess.item);
        pManager.AddTextParameter("Detected Language", "Language", "Language reported by Whisper.", GH_ParamAccess.item);
        pManager.AddTextParameter("Used Model", "Model", "Whisper model and compute runtime used for the latest result.", GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Explanation & Status",
            "Guide",
            "How push-to-talk works, current state and the next useful action.",
            GH_ParamAccess.item);
    }

    /// <summary>
    /// Defaults stand in when an input has no data. Commands go to the worker only on an edge of
    /// the record input; every other solution just republishes the current state.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess dataAccess)
    {
        var record = false;
        var selectedDeviceId = -1;
        var selectedModel = "large-v3";
        var selectedLanguage = "de";

        dataAccess.GetData(0, ref record);
        dataAccess.GetData(1, ref selectedDeviceId);
        dataAccess.GetData(2, ref selectedModel);
        dataAccess.GetData(3, ref selectedLanguage);

        // Worked example: the previous value was false and the new one is true, so pressed is
        // true. The next solution still sees true, so neither edge fires. A later false gives
        // released.
        var pressed = record && !_previousRecordTrigger;
        var released = !record && _previousRecordTrigger;
        // The trigger is stored before any command is sent, so the edge is consumed even if
        // sending fails.
        _previousRecordTrigger = record;

        if (pressed)
        {
            BeginRecording(selectedDeviceId);
        }

        if (released)
        {
            EndRecording(selectedModel, selectedLanguage);
        }

        WhisperSnapshot snapshot;
        // Outputs come from one locked copy, so a worker message arriving mid-solve cannot mix old
        // and new fields. A failed send in BeginRecording or EndRecording happens before this
        // point, so its error already appears in this solution's outputs.
        lock (_stateSync) snapshot = CaptureSnapshotUnsafe();

        dataAccess.SetData(0, snapshot.Transcript);
        dataAccess.SetData(1, snapshot.Success);
        dataAccess.SetData(2, snapshot.Status);
        dataAccess.SetData(3, snapshot.AudioPath);
        dataAccess.SetData(4, snapshot.AudioDurationSeconds);
        dataAccess.SetData(5, snapshot.DetectedLanguage);
        dataAccess.SetData(6, snapshot.UsedModel);
        dataAccess.SetData(7, BuildGuide(snapshot));

        // Error, and any phase not listed, shows the attention message.
        Message = snapshot.Phase switch
        {
            WhisperPhase.Starting => "Whisper starting...",
            WhisperPhase.Ready => "Hold button to speak",
            WhisperPhase.Recording => "Recording - keep holding",
            WhisperPhase.Transcribing => "Whisper transcribing...",
            WhisperPhase.Completed => "Transcript ready",
            _ => "Whisper needs attention"
        };
    }

    /// <summary>
    /// Both menu items dispose and restart the worker. The cancel item is enabled only while IsBusy
    /// reports Recording or Transcribing.
    /// </summary>
    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        Menu_AppendItem(menu, "Restart local Whisper worker", (_, _) =>
        {
            if (OnPingDocument() is { } document)
                RestartWorker(document, "Local Whisper worker restarted.");
        });
        Menu_AppendItem(
            menu,
            "Cancel recording or transcription",
            (_, _) =>
            {
                if (OnPingDocument() is { } document)
                    RestartWorker(document, "Recording or transcription cancelled; worker restarted.");
            },
            IsBusy());
        Menu_AppendSeparator(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    /// <summary>
    /// Marks the record command as sent while holding the lock. The command itself is sent after
    /// the lock is released, so worker I/O never runs under _stateSync.
    /// </summary>
    private void BeginRecording(int deviceId)
    {
        WhisperWorkerProcess worker;
        lock (_stateSync)
        {
            // A worker still starting, or one already recording or transcribing, takes no new
            // record command; a worker that reported an error may record again.
            if (_worker is null || _recordCommandSent || _phase is WhisperPhase.Starting or WhisperPhase.Recording or WhisperPhase.Transcribing)
            {
                // Only the status changes here. The phase stays as it was, and the rejected press
                // is not retried.
                _status = "Local Whisper is not ready for a new recording yet.";
                return;
            }

            worker = _worker;
            _recordCommandSent = true;
            _success = false;
        }

        // The owner id lets HandleWorkerMessage drop replies meant for other instances. The device
        // id is passed unchanged, including -1 when no microphone is chosen.
        SendWorkerCommand(worker, new { command = "record", ownerId = InstanceGuid.ToString("D"), audioPath = BuildAudioPath(), deviceId });
    }

    /// <summary>
    /// Clears the sent flag before stopping, so a second release in the same state sends nothing.
    /// The phase stays Recording until the worker answers with "transcribing".
    /// </summary>
    private void EndRecording(string model, string language)
    {
        WhisperWorkerProcess worker;
        lock (_stateSync)
        {
            // Only a release that follows this component's own record command stops the microphone.
            if (_worker is null || !_recordCommandSent) return;
            worker = _worker;
            _recordCommandSent = false;
        }

        // A null model or language becomes an empty string, and surrounding spaces are trimmed. An
        // empty language is what the Language input describes as automatic detection.
        SendWorkerCommand(worker, new { command = "stop", ownerId = InstanceGuid.ToString("D"), model = (model ?? string.Empty).Trim(), language = (language ?? string.Empty).Trim() });
    }

    /// <summary>
    /// Serializes the anonymous command object to JSON and sends it. Only InvalidOperationException
    /// and IOException are turned into an Error phase; other exceptions propagate to the caller. No
    /// refresh is scheduled on failure, because both callers run inside SolveInstance before its
    /// snapshot.
    /// </summary>
    private void SendWorkerCommand(WhisperWorkerProcess worker, object command)
    {
        try
        {
            worker.Send(JsonSerializer.Serialize(command));
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            lock (_stateSync)
            {
                _phase = WhisperPhase.Error;
                _status = "Local Whisper command failed: " + exception.Message;
                _recordCommandSent = false;
            }
        }
    }

    /// <summary>
    /// The old worker is detached and disposed first. Events it still raises then fail the
    /// reference check in the handlers before the replacement starts.
    /// </summary>
    private void RestartWorker(GH_Document document, string status)
    {
        DisposeWorker();

        lock (_stateSync)
        {
            _phase = WhisperPhase.Starting;
            _status = status;
            _success = false;
            _recordCommandSent = false;
        }

        StartWorker(document);
        ScheduleCanvasRefresh(document);
    }

    /// <summary>
    /// Locates Python, writes the worker script and starts one worker whose events are tied to
    /// this instance. A failure leaves the component in Error with the reason as status.
    /// </summary>
    private void StartWorker(GH_Document document)
    {
        // The runtime is located again on every start or restart.
        var runtime = WhisperRuntimeLocator.Locate();
        var worker = new WhisperWorkerProcess();
        // The handlers capture this local worker, so each event can be compared with _worker and
        // ignored once the worker has been replaced.
        worker.MessageReceived += message => HandleWorkerMessage(worker, message, document);
        worker.DiagnosticReceived += diagnostic => HandleWorkerDiagnostic(worker, diagnostic);
        // The worker is published before Start, so events raised during startup already pass the
        // reference check.
        lock (_stateSync)
        {
            _runtime = runtime;
            _worker = worker;
        }

        try
        {
            worker.Start(runtime, WhisperWorkerScript.Materialize());
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            lock (_stateSync)
            {
                // The worker reference is cleared only if no other worker has replaced it
                // meanwhile.
                if (ReferenceEquals(_worker, worker)) _worker = null;
                _phase = WhisperPhase.Error;
                _status = exception.Message;
            }
            worker.Dispose();
        }
    }

    /// <summary>
    /// Applies one worker message to the shared state under the lock, then requests a refresh
    /// outside it. Messages from a replaced worker, or those addressed to another instance, change
    /// nothing.
    /// </summary>
    private void HandleWorkerMessage(
        WhisperWorkerProcess source,
        WhisperWorkerMessage message,
        GH_Document document)
    {
        lock (_stateSync)
        {
            if (!ReferenceEquals(source, _worker)) return;
            // A message without an owner id is accepted. Only a non-empty id that differs from
            // this instance's GUID, compared ignoring case, is dropped.
            if (!string.IsNullOrWhiteSpace(message.OwnerId)
                && !message.OwnerId.Equals(
                    InstanceGuid.ToString("D"),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // An unknown message type leaves the state untouched but still schedules a refresh.
            switch (message.Type)
            {
                case "ready":
                    _devices = message.Devices;
                    _models = message.Models;
                    _defaultInputDeviceId = message.DefaultInputDeviceId;
                    _phase = WhisperPhase.Ready;
                    _status =
                        $"Local Whisper ready. Hold the button while speaking. " +
                        $"{message.Devices.Count} microphone choice(s), {message.Models.Count} model(s).";
                    break;
                case "recording":
                    _phase = WhisperPhase.Recording;
                    _status = "Recording microphone now. Keep holding the button while speaking.";
                    break;
                case "transcribing":
                    _phase = WhisperPhase.Transcribing;
                    // The audio path and duration are published here, before the transcript
                    // exists.
                    _audioPath = message.AudioPath;
                    _audioDurationSeconds = message.AudioDurationSeconds;
                    _status =
                        $"Recorded {message.AudioDurationSeconds:0.0} s. " +
                        $"Loading {message.Model} and transcribing locally...";
                    break;
                // _recordCommandSent was already cleared by EndRecording, so only the results and
                // the success flag are set here.
                case "result":
                    _phase = WhisperPhase.Completed;
                    _transcript = message.Text;
                    _audioPath = message.AudioPath;
                    _audioDurationSeconds = message.AudioDurationSeconds;
                    // The probability is formatted as a percentage with the current culture. For
                    // example, language de with probability 0.97 gives about "de (97%)", and an
                    // empty language gives an empty string.
                    _detectedLanguage = string.IsNullOrWhiteSpace(message.Language)
                        ? string.Empty
                        : $"{message.Language} ({message.LanguageProbability:P0})";
                    // Example: model large-v3 with a runtime of X gives "large-v3 | X". Without a
                    // runtime, only the model name is used.
                    _usedModel = string.IsNullOrWhiteSpace(message.Runtime)
                        ? message.Model
                        : $"{message.Model} | {message.Runtime}";
                    _status =
                        $"Transcribed {message.AudioDurationSeconds:0.0} s of audio in " +
                        $"{message.TranscriptionDurationSeconds:0.0} s with {_usedModel}.";
                    _success = true;
                    break;
                // A cancel returns to Ready, so the next press may record again.
                case "cancelled":
                    _phase = WhisperPhase.Ready;
                    _status = "Recording cancelled. Hold the button to start again.";
                    _recordCommandSent = false;
                    _success = false;
                    break;
                case "error":
                // A worker exit is handled the same way as a reported error. The worker reference
                // is kept, and the restart menu item starts a new one.
                case "exited":
                    _phase = WhisperPhase.Error;
                    _status = string.IsNullOrWhiteSpace(message.Error)
                        ? "The local Whisper worker reported an unknown error."
                        : message.Error;
                    _recordCommandSent = false;
                    _success = false;
                    break;
            }
        }

        // The microphone and model selectors are rebuilt only for "ready", the only message that
        // carries device and model lists.
        ScheduleCanvasRefresh(document, updateSelectors: message.Type == "ready");
    }

    /// <summary>
    /// Diagnostics only replace the status while the current worker is still Starting. No refresh
    /// is scheduled here, so the text appears on the next solution.
    /// </summary>
    private void HandleWorkerDiagnostic(WhisperWorkerProcess source, string diagnostic)
    {
        lock (_stateSync)
        {
            if (!ReferenceEquals(source, _worker) || _phase != WhisperPhase.Starting) return;
            _status = "Starting Whisper: " + diagnostic;
        }
    }

    /// <summary>
    /// Worker events call this, so it hops to Rhino's UI thread before touching the document. The
    /// closing flag is checked both before and after the hop, because removal can happen in
    /// between.
    /// </summary>
    private void ScheduleCanvasRefresh(
        GH_Document document,
        bool updateSelectors = false)
    {
        if (_documentIsClosing) return;

        try
        {
            Rhino.RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                if (_documentIsClosing) return;

                try
                {
                    document.ScheduleSolution(1, scheduledDocument =>
                    {
                        // Selectors are rebuilt inside the scheduled callback, which runs on the
                        // UI thread like the rest of the document edits.
                        if (updateSelectors) EnsureDynamicSelectors(scheduledDocument);
                        ExpireSolution(false);
                    });
                }
                catch
                {
                    // The component may be removed while a worker event is queued.
                }
            }));
        }
        catch
        {
            // Rhino can be closing while the worker emits a final message.
        }
    }

    private bool IsBusy()
    {
        lock (_stateSync)
        {
            // Only these two phases count as busy, which is what enables the cancel menu item.
            return _phase is WhisperPhase.Recording or WhisperPhase.Transcribing;
        }
    }

    /// <summary>
    /// Detaches the worker under the lock and disposes it outside the lock. After detaching, the
    /// worker's own events fail the reference check and change nothing.
    /// </summary>
    private void DisposeWorker()
    {
        WhisperWorkerProcess? worker;
        lock (_stateSync)
        {
            worker = _worker;
            _worker = null;
            _recordCommandSent = false;
        }

        worker?.Dispose();
    }

    /// <summary>
    /// Creates the button and language list, then the selectors from whatever device and model
    /// lists are known at the time, which may be none.
    /// </summary>
    private void EnsureStaticCompanionUi(GH_Document document)
    {
        EnsureButton(document, 0, "Hold to Record");
        EnsureLanguageSelector(document);
        EnsureDynamicSelectors(document);
    }

    private void EnsureDynamicSelectors(GH_Document document)
    {
        // Lists are copied under the lock and used outside it, so a concurrent "ready" message
        // cannot change them mid-build.
        WhisperInputDevice[] devices;
        string[] models;
        int defaultDevice;
        lock (_stateSync)
        {
            devices = _devices.ToArray();
            models = _models.ToArray();
            defaultDevice = _defaultInputDeviceId;
        }

        // An empty list creates or updates nothing, so an existing selector keeps its old items.
        if (devices.Length > 0)
        {
            // The expression is the device id as invariant text, for example "3", so the
            // Microphone input parses it as an integer. The reported default device is flagged as
            // the default.
            EnsureValueList(document, 1, "Microphone", devices.Select(device =>
                new SelectorItem(
                    $"{device.Name} [ID {device.Id}]",
                    device.Id.ToString(CultureInfo.InvariantCulture),
                    device.Id == defaultDevice)).ToArray());
        }

        if (models.Length > 0)
        {
            // The expression is the model name serialized as a JSON string literal, for example
            // large-v3 becomes "large-v3" with quotes, so the value list yields text. large-v3,
            // compared ignoring case, is the default.
            EnsureValueList(document, 2, "Whisper Model", models.Select(model =>
                new SelectorItem(
                    model.Equals("turbo", StringComparison.OrdinalIgnoreCase)
                        ? "Turbo - experimental"
                        : "Large v3 - recommended",
                    JsonSerializer.Serialize(model),
                    model.Equals("large-v3", StringComparison.OrdinalIgnoreCase))).ToArray());
        }
    }

    private void EnsureLanguageSelector(GH_Document document)
    {
        // The expressions are quoted string literals. The empty pair yields empty text, which the
        // worker receives as no language.
        EnsureValueList(document, 3, "Spoken Language", new[]
        {
            new SelectorItem("German / Swiss German", "\"de\"", true),
            new SelectorItem("Automatic detection", "\"\"", false),
            new SelectorItem("English", "\"en\"", false),
            new SelectorItem("French", "\"fr\"", false),
            new SelectorItem("Italian", "\"it\"", false),
            new SelectorItem("Spanish", "\"es\"", false)
        });
    }

    /// <summary>
    /// Adds a button only when the input has no source, so a user's own wiring is never replaced.
    /// Calling this again after the button exists adds nothing.
    /// </summary>
    private void EnsureButton(GH_Document document, int inputIndex, string label)
    {
        if (Params.Input[inputIndex].SourceCount > 0) return;

        var button = new GH_ButtonObject
        {
            Name = label,
            NickName = label,
            Description = BuildCompanionMarker($"input-{inputIndex}")
        };
        AddInputCompanion(document, inputIndex, button);
    }

    /// <summary>
    /// Finds this instance's own value list by its exact marker. If there is none and another
    /// source already feeds the input, that source is left alone. Otherwise a new list is created.
    /// An existing own list is repopulated and keeps the user's choice when that choice is still
    /// offered.
    /// </summary>
    private void EnsureValueList(
        GH_Document document,
        int inputIndex,
        string label,
        IReadOnlyList<SelectorItem> items)
    {
        var input = Params.Input[inputIndex];
        var marker = BuildCompanionMarker($"input-{inputIndex}");
        var list = input.Sources
            .OfType<GH_ValueList>()
            .FirstOrDefault(candidate =>
                candidate.Description.Equals(marker, StringComparison.Ordinal));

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
            AddInputCompanion(document, inputIndex, list);
            return;
        }

        // The expression is read before the items are cleared, so the current selection can be
        // carried over.
        var selectedExpression =
            list.ListItems.FirstOrDefault(item => item.Selected)?.Expression;
        PopulateValueList(list, items, selectedExpression);
        list.ExpireSolution(false);
    }

    /// <summary>
    /// Selection order is: the previous expression if it is still among the items, then the first
    /// default, then the first item. Example: a list where turbo was selected is rebuilt with only
    /// large-v3, so large-v3, the default, is selected. If no item is a default, items must not be
    /// empty.
    /// </summary>
    private static void PopulateValueList(
        GH_ValueList list,
        IReadOnlyList<SelectorItem> items,
        string? selectedExpression)
    {
        // A null previous expression matches no item, so a new list falls through to the default.
        var preferredExpression = items.Any(item => item.Expression.Equals(
            selectedExpression,
            StringComparison.Ordinal))
            ? selectedExpression!
            : items.FirstOrDefault(item => item.IsDefault)?.Expression ?? items[0].Expression;

        list.ListItems.Clear();
        foreach (var item in items)
        {
            list.ListItems.Add(new GH_ValueListItem(item.Label, item.Expression)
            {
                Selected = item.Expression.Equals(
                    preferredExpression,
                    StringComparison.Ordinal)
            });
        }
    }

    /// <summary>
    /// Attributes are created before the object is added to the document, which happens without an
    /// immediate solution. The object is then wired into the input, and the layout helper places
    /// it.
    /// </summary>
    private void AddInputCompanion(GH_Document document, int inputIndex, IGH_Param source)
    {
        source.CreateAttributes();
        document.AddObject(source, false, int.MaxValue);
        Params.Input[inputIndex].AddSource(source);
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    private void EnsureTranscriptPanel(GH_Document document)
    {
        // No panel is added once the Transcript output has any recipient, so a user's own wiring
        // is kept and re-adding creates no duplicate.
        if (Params.Output[0].Recipients.Count > 0) return;

        var panel = new GH_Panel
        {
            Name = "Whisper Transcript",
            NickName = "Transcript",
            Description = BuildCompanionMarker("transcript")
        };
        panel.CreateAttributes();
        panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(
            this,
            0,
            laneCount: 2,
            horizontalGap: 90f,
            verticalSpacing: 200f);
        // The panel bounds are 360 by 160 at the pivot, the same size requested for the guidance
        // panel.
        panel.Attributes.Bounds = new System.Drawing.RectangleF(
            panel.Attributes.Pivot.X,
            panel.Attributes.Pivot.Y,
            360f,
            160f);

        document.AddObject(panel, false, int.MaxValue);
        panel.AddSource(Params.Output[0]);
    }

    /// <summary>
    /// The prefix ends with this instance's GUID and an empty role, so it matches companions of
    /// every role but none from other instances. A companion is removed only if all of its
    /// recipients belong to this component. One that also feeds other objects stays, and one with
    /// no recipients at all is removed.
    /// </summary>
    private void RemoveOwnedCompanionUi(GH_Document document)
    {
        var markerPrefix = BuildCompanionMarker(string.Empty);
        var companions = document.Objects
            .OfType<IGH_Param>()
            .Where(candidate => (candidate.Description ?? string.Empty).StartsWith(
                markerPrefix,
                StringComparison.Ordinal))
            .Where(candidate => candidate.Recipients.All(recipient =>
                ReferenceEquals(recipient.Attributes?.GetTopLevel?.DocObject, this)))
            .Cast<IGH_DocumentObject>()
            .ToArray();

        foreach (var companion in companions) document.RemoveObject(companion, false);
    }

    /// <summary>
    /// Every recording from one instance uses the same path under LocalAppData, inside a folder
    /// named by its GUID.
    /// </summary>
    private string BuildAudioPath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DaltaLor",
            "WhisperRecordings",
            InstanceGuid.ToString("D"),
            "last_recording.wav");

    /// <summary>
    /// For example, "DaltaLor whisper-ui:" followed by the instance GUID in D format and
    /// ":input-1".
    /// </summary>
    private string BuildCompanionMarker(string role)
        => $"{CompanionMarkerPrefix}{InstanceGuid:D}:{role}";

    /// <summary>
    /// The caller must hold _stateSync. SolveInstance is the only caller, and it takes the lock.
    /// </summary>
    private WhisperSnapshot CaptureSnapshotUnsafe()
        => new(
            _phase,
            _transcript,
            _success,
            _status,
            _audioPath,
            _audioDurationSeconds,
            _detectedLanguage,
            _usedModel,
            _runtime.Message);

    /// <summary>
    /// Builds one phase sentence in German and one in English. Both are embedded in fixed
    /// multilingual texts handed to DaltaLorGuidance.Text. The regional versions reuse the German
    /// sentence. Completed and Error append the current status.
    /// </summary>
    private static string BuildGuide(WhisperSnapshot snapshot)
    {
        var german = snapshot.Phase switch
        {
            WhisperPhase.Starting =>
                "Mein lokaler Whisper-Helfer startet gerade. Warte, bis auf mir 'Hold button to speak' steht.",
            WhisperPhase.Ready =>
                "Ich bin bereit. Halte den Aufnahme-Button gedrückt und sprich.",
            WhisperPhase.Recording =>
                "Ich nehme jetzt auf. Sprich weiter und lass den Button los, wenn du fertig bist.",
            WhisperPhase.Transcribing =>
                "Die Aufnahme ist beendet; Whisper transkribiert lokal.",
            WhisperPhase.Completed =>
                "Fertig: " + snapshot.Status,
            _ =>
                "Ich brauche Aufmerksamkeit: " + snapshot.Status
        };
        var english = snapshot.Phase switch
        {
            WhisperPhase.Starting =>
                "My local Whisper helper is starting. Wait until I say 'Hold button to speak'.",
            WhisperPhase.Ready =>
                "I am ready. Hold the Record button and speak.",
            WhisperPhase.Recording =>
                "I am recording. Keep speaking and release the button when finished.",
            WhisperPhase.Transcribing =>
                "Recording has stopped; Whisper is transcribing locally.",
            WhisperPhase.Completed =>
                "Done: " + snapshot.Status,
            _ =>
                "I need attention: " + snapshot.Status
        };

        return DaltaLorGuidance.Text(
            $"""
            HALLO DU! Ich bin dein lokales Ohr auf dem Grasshopper-Canvas. Halte meinen Aufnahme-Button gedrückt, solange du sprichst. Sobald du loslässt, beende ich die Aufnahme und lasse dein lokales Whisper daraus Text machen.

            ALLES LOKAL: Mikrofon, WAV-Datei und Transkription bleiben auf diesem Computer. Ich benutze die vorhandene Faster-Whisper-Installation aus WhisperDictation, verwende das hier erfolgreich geprüfte Large-v3-Modell als Standard und lade nichts aus dem Internet nach. Turbo bleibt experimentell; falls es lokal scheitert, fällt der Worker sichtbar auf Large v3 zurück.

            WICHTIG: Warte nach dem Platzieren kurz auf 'Hold button to speak'. Nur die echte Press-/Release-Flanke steuert die Aufnahme; normale Grasshopper-Solutions nehmen niemals auf. Die letzte WAV-Datei liegt separat unter LocalAppData und gehört nicht automatisch zum Grasshopper-File.

            GERADE JETZT: {german}

            ALS NÄCHSTES: Wähle bei Bedarf Mikrofon, Modell und Sprache. Dann Button halten, sprechen und loslassen.
            """,
            $"""
            HELLO! I am your local ear on the Grasshopper Canvas. Hold my Record button while speaking. The moment you release it, I stop recording and let your local Whisper installation turn the audio into text.

            FULLY LOCAL: Microphone, WAV file and transcription stay on this computer. I use the existing Faster-Whisper environment from WhisperDictation, default to the locally verified Large v3 model and never download a model. Turbo remains experimental and visibly falls back to Large v3 if it fails.

            IMPORTANT: After placing me, wait briefly for 'Hold button to speak'. Only the real press/release edge controls recording; ordinary Grasshopper solutions never record. The latest WAV lives separately under LocalAppData and is not automatically embedded in the Grasshopper file.

            RIGHT NOW: {english}

            NEXT: Select microphone, model and language if needed. Then hold, speak and release.
            """,
            swissGerman: $"""
            HALLO DU! Ich bi dis lokale Ohr uf em Canvas. De Button drückt halte, rede, loslah – denn macht dis lokale Whisper Text drus. Ich lade nüt usem Internet und e normali Grasshopper-Solution nimmt nie vo sälber uf.

            JETZT: {german}
            """,
            bavarian: $"""
            SERVUS! I bin dein lokales Ohr am Canvas. Knopf gedrückt halten, reden, loslassen – dann macht dein lokales Whisper Text draus. I lad nix ausm Internet, und a normale Grasshopper-Solution nimmt niemals von selber auf.

            GRAD EBEN: {german}
            """,
            lowGerman: $"""
            MOIN! Ik bün dien lokaal Ohr op'n Canvas. Knoop dalhollen, snacken, loslaten – denn maakt dien lokaal Whisper Text dorut. Ik laad nix ut dat Nett, un en normale Grasshopper-Solution nimmt nienich alleen op.

            NU JÜST: {german}
            """);
    }

    /// <summary>
    /// BeginRecording accepts a press only in Ready, Completed or Error. Starting, Recording and
    /// Transcribing reject it.
    /// </summary>
    private enum WhisperPhase
    {
        Starting,
        Ready,
        Recording,
        Transcribing,
        Completed,
        Error
    }

    /// <summary>
    /// An immutable copy of the shared state taken under _stateSync, so output writing and guide
    /// building run without the lock.
    /// </summary>
    private sealed record WhisperSnapshot(
        WhisperPhase Phase,
        string Transcript,
        bool Success,
        string Status,
        string AudioPath,
        double AudioDurationSeconds,
        string DetectedLanguage,
        string UsedModel,
        string RuntimeStatus);

    /// <summary>
    /// The expression is what selection carry-over compares, ordinally. IsDefault picks the
    /// selection when there is no earlier choice.
    /// </summary>
    private sealed record SelectorItem(
        string Label,
        string Expression,
        bool IsDefault);
}
