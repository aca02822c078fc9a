/*
 * Builds the canvas companions for a Grasshopper component that chats with a local Ollama server:
 * prompt panel, buttons, model dropdown and answer panel, all removed again with the component.
 * Protected members support a solve that detects a button's rising edge with ConsumeSendEdge,
 * starts a background chat with TryStartRequest and reads cached results with ReadState. Every
 * mutable field is read and written under _stateSync, because the background tasks and the UI
 * solve touch the same fields. A version counter lets late completions from cancelled or replaced
 * requests be dropped, and finished work schedules a new solution so the cached answer reaches the
 * outputs.
 */
using System.Drawing;
using System.Net.Http;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>
/// Shared component behaviour: build a full clean canvas layout, never send automatically, run the
/// request off the UI thread, cancel on removal and replay only the last completed answer.
/// </summary>
public abstract class DaltaLorOllamaComponentBase : GH_Component
{
    /// <summary>
    /// Written into each companion's Description together with the instance GUID and a role, so
    /// RemoveOwnedCompanionUi and EnsureModelSelector can find objects by matching the start of the
    /// text or the exact text.
    /// </summary>
    private const string CompanionMarkerPrefix = "DaltaLor ollama-ui:";

    /// <summary>
    /// Static, so every component instance shares one connection pool; the infinite client timeout
    /// leaves limits to the per-call tokens, 30 minutes for a chat and 7 seconds for the model
    /// list.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new()
    {
        BaseAddress = OllamaClient.DefaultServer,
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };

    private static readonly OllamaClient SharedClient = new(SharedHttpClient);

    private readonly object _stateSync = new();
    /// <summary>
    /// Trigger value seen on the previous solve, kept for rising-edge detection in ConsumeSendEdge.
    /// </summary>
    private bool _previousSendTrigger;
    private IReadOnlyList<OllamaModelInfo> _availableModels = Array.Empty<OllamaModelInfo>();
    private string _catalogStatus = "Checking the local Ollama model catalog...";
    private bool _modelRefreshRunning;
    private bool _documentIsClosing;
    /// <summary>
    /// Raised on each start and each cancel; a finishing task applies its outcome only if the value
    /// it captured still matches.
    /// </summary>
    private long _requestVersion;
    private string _lastAnswer = string.Empty;
    private string _lastModel = string.Empty;
    private string _lastStatus = "Ready. A request is sent only when Send Prompt is pressed.";
    private CancellationTokenSource? _requestCancellation;
    private bool _isBusy;

    protected DaltaLorOllamaComponentBase(string name, string nickname, string description)
        : base(name, nickname, description, "DaltaLor", "3 AI+")
    {
    }

    /// <summary>
    /// Null means no Clear History button is created; an override supplies the input index that
    /// gets one.
    /// </summary>
    protected virtual int? ClearHistoryInputIndex => null;
    protected abstract int GuideOutputIndex { get; }

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        _documentIsClosing = false;
        // The companion objects, model refresh and re-solve are deferred to a scheduled solution
        // callback instead of running inside AddedToDocument itself.
        document.ScheduleSolution(1, scheduledDocument =>
        {
            EnsureStaticCompanionUi(scheduledDocument);
            DaltaLorGuidance.EnsurePanel(
                this,
                scheduledDocument,
                GuideOutputIndex,
                "DaltaLor Erklärung & Status",
                laneIndex: 1,
                laneCount: 2,
                panelWidth: 360f,
                panelHeight: 160f);
            EnsureAnswerPanel(scheduledDocument);
            BeginModelRefresh(scheduledDocument);
            ExpireSolution(false);
        });
    }


    public override void RemovedFromDocument(GH_Document document)
    {
        // Set before cancelling so a task still in flight drops its result and
        // ScheduleCanvasRefresh does nothing for this component.
        _documentIsClosing = true;
        CancelActiveRequest("Component removed; request cancelled.", expireSolution: false);
        RemoveOwnedCompanionUi(document);
        DaltaLorGuidance.RemovePanel(this, document);
        base.RemovedFromDocument(document);
    }

    protected bool ConsumeSendEdge(bool trigger)
    {
        // True only on a false-to-true change: trigger values true, true, false across three
        // solves give send results true, false, false, so a button held across solves sends once.
        var send = trigger && !_previousSendTrigger;
        _previousSendTrigger = trigger;
        return send;
    }

    protected bool TryStartRequest(
        GH_Document document,
        string? prompt,
        string model,
        IReadOnlyList<OllamaChatMessage> messages,
        Action<OllamaChatResult> acceptSuccessfulResult)
    {
        if (document is null)
        {
            SetStatus("The component is not attached to a Grasshopper document.");
            return false;
        }

        try
        {
            // A blank prompt is turned into an ArgumentException so it shares the status and
            // warning path of ValidateRequest.
            if (string.IsNullOrWhiteSpace(prompt))
            {
                throw new ArgumentException("Write a prompt before pressing Send Prompt.");
            }

            OllamaClient.ValidateRequest(model, messages);
        }
        catch (ArgumentException ex)
        {
            SetStatus(ex.Message);
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, ex.Message);
            return false;
        }

        CancellationTokenSource cancellation;
        long requestVersion;

        // The busy check and the claim happen under one lock, so two overlapping solves cannot
        // both start a request.
        lock (_stateSync)
        {
            if (_isBusy)
            {
                _lastStatus = "A local Ollama request is already running. Wait or cancel it from the component menu.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _lastStatus);
                return false;
            }

            _isBusy = true;
            _lastModel = model.Trim();
            _lastStatus = $"Waiting for {_lastModel} on local Ollama...";
            requestVersion = ++_requestVersion;
            cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            _requestCancellation?.Dispose();
            _requestCancellation = cancellation;
        }

        // Not awaited; RunRequestAsync catches its own exceptions and reports through the cached
        // status.
        _ = RunRequestAsync(
            document,
            requestVersion,
            model.Trim(),
            messages,
            acceptSuccessfulResult,
            cancellation.Token);
        return true;
    }

    protected OllamaComponentState ReadState()
    {
        lock (_stateSync)
        {
            // AvailableModels is copied with ToArray, so the snapshot does not share the field's
            // list.
            return new OllamaComponentState(_isBusy, _lastAnswer, _lastModel, _lastStatus, _catalogStatus, _availableModels.ToArray());
        }
    }

    protected void SetStatus(string status)
    {
        lock (_stateSync)
        {
            _lastStatus = status;
        }
    }

    protected void ResetAnswer(string status)
    {
        lock (_stateSync)
        {
            _lastAnswer = string.Empty;
            _lastModel = string.Empty;
            _lastStatus = status;
        }
    }

    protected void RestoreAnswer(string answer, string model, string status)
    {
        lock (_stateSync)
        {
            _lastAnswer = answer;
            _lastModel = model;
            _lastStatus = status;
        }
    }

    protected void CancelActiveRequest(string status = "Cancellation requested.", bool expireSolution = true)
    {
        CancellationTokenSource? cancellation;
        lock (_stateSync)
        {
            // Does nothing while idle. Otherwise the version bump makes the running task ignore
            // its later result or cancellation, so the status set here is the one that stays.
            if (!_isBusy)
            {
                return;
            }

            _requestVersion++;
            _isBusy = false;
            _lastStatus = status;
            cancellation = _requestCancellation;
            _requestCancellation = null;
        }

        cancellation?.Cancel();
        cancellation?.Dispose();
        if (expireSolution)
        {
            ScheduleCanvasRefresh(OnPingDocument());
        }
    }

    protected static string FormatModel(OllamaModelInfo model)
    {
        // Dividing by 2^30 gives GiB: 4,920,000,000 bytes becomes 4.58 and prints as "4.6 GB"; a
        // size of zero or less shows only the name.
        var sizeGb = model.SizeBytes / 1_073_741_824.0;
        return model.SizeBytes <= 0
            ? model.Name
            : $"{model.Name} ({sizeGb:0.0} GB)";
    }

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);

        Menu_AppendSeparator(menu);
        Menu_AppendItem(menu, "Refresh installed Ollama models", (_, _) =>
        {
            if (OnPingDocument() is { } document)
            {
                BeginModelRefresh(document, force: true);
            }
        });
        // The cancel item is enabled only while a request is busy.
        Menu_AppendItem(menu, "Cancel current Ollama request", (_, _) => CancelActiveRequest(), ReadState().IsBusy);
        Menu_AppendSeparator(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    private async Task RunRequestAsync(
        GH_Document document,
        long requestVersion,
        string model,
        IReadOnlyList<OllamaChatMessage> messages,
        Action<OllamaChatResult> acceptSuccessfulResult,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await SharedClient.ChatAsync(model, messages, cancellationToken).ConfigureAwait(true);

            lock (_stateSync)
            {
                // A cancel, a newer request or removal from the document discards the result; the
                // callback runs inside the lock before the cached answer fields change.
                if (_requestVersion != requestVersion || _documentIsClosing)
                {
                    return;
                }

                acceptSuccessfulResult(result);
                _lastAnswer = result.Content;
                _lastModel = result.Model;
                _isBusy = false;
                _lastStatus = BuildCompletedStatus(result);
                _requestCancellation?.Dispose();
                _requestCancellation = null;
            }
        }
        catch (OperationCanceledException)
        {
            // Reached by an explicit cancel, whose version bump makes this return, or by the
            // 30-minute limit on the token, which lands here with the version unchanged.
            lock (_stateSync)
            {
                if (_requestVersion != requestVersion)
                {
                    return;
                }

                _isBusy = false;
                _lastStatus = "Cancelled. Previous answer, if any, is still retained.";
                _requestCancellation?.Dispose();
                _requestCancellation = null;
            }
        }
        catch (Exception ex)
        {
            lock (_stateSync)
            {
                if (_requestVersion != requestVersion)
                {
                    return;
                }

                _isBusy = false;
                _lastStatus = $"Ollama error: {ex.Message}";
                _requestCancellation?.Dispose();
                _requestCancellation = null;
            }
        }

        // Only reached when this task's outcome was applied; the stale branches return early and
        // trigger no re-solve.
        ScheduleCanvasRefresh(document);
    }

    private static string BuildCompletedStatus(OllamaChatResult result)
    {
        // For model m, 12.34 s, 50 prompt tokens and no response count, the result is "Completed
        // with m in 12.3 s; 50 input / ? output tokens."
        var durationText = result.TotalDuration is { } duration
            ? $" in {duration.TotalSeconds:0.0} s"
            : string.Empty;

        var tokenText = result.PromptTokenCount is not null || result.ResponseTokenCount is not null
            ? $"; {result.PromptTokenCount?.ToString() ?? "?"} input / {result.ResponseTokenCount?.ToString() ?? "?"} output tokens"
            : string.Empty;

        return $"Completed with {result.Model}{durationText}{tokenText}.";
    }

    private void BeginModelRefresh(GH_Document document, bool force = false)
    {
        lock (_stateSync)
        {
            // Only one catalog refresh runs at a time; without force, an already loaded non-empty
            // list is kept and no request is made.
            if (_modelRefreshRunning)
            {
                return;
            }

            if (!force && _availableModels.Count > 0)
            {
                return;
            }

            _modelRefreshRunning = true;
            _catalogStatus = "Checking installed Ollama models...";
        }

        _ = RefreshModelsAsync(document);
    }

    private async Task RefreshModelsAsync(GH_Document document)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(7));
            var models = await SharedClient.ListModelsAsync(timeout.Token).ConfigureAwait(true);
            lock (_stateSync)
            {
                _availableModels = models;
                _catalogStatus = models.Count == 0
                    ? "Ollama is reachable, but no local models were found. Pull one with: ollama pull qwen3:8b"
                    : $"{models.Count} local model{(models.Count == 1 ? string.Empty : "s")} found.";
                _modelRefreshRunning = false;
            }
        }
        catch (Exception ex)
        {
            lock (_stateSync)
            {
                // A failure empties the list, which makes EnsureModelSelector return early and
                // leave any existing dropdown items as they were.
                _availableModels = Array.Empty<OllamaModelInfo>();
                _catalogStatus = $"Model list unavailable: {ex.Message}";
                _modelRefreshRunning = false;
            }
        }

        // Runs after both success and failure so the dropdown and catalog status are refreshed
        // either way.
        ScheduleCanvasRefresh(document, updateModelSelector: true);
    }

    private void ScheduleCanvasRefresh(GH_Document? document, bool updateModelSelector = false)
    {
        // Checked here and again on the UI thread because the document can start closing between
        // the two points.
        if (_documentIsClosing || document is null)
        {
            return;
        }

        try
        {
            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                if (_documentIsClosing)
                {
                    return;
                }

                try
                {
                    document.ScheduleSolution(1, scheduledDocument =>
                    {
                        if (updateModelSelector)
                        {
                            EnsureModelSelector(scheduledDocument);
                        }

                        ExpireSolution(false);
                    });
                }
                catch
                {
                    // The Grasshopper document or UI control host is closing.
                }
            });
        }
        catch
        {
            // This method can also be reached after the scripting/UI host has gone away.
            // The cached request state is still updated so the next solve can expose it.
        }
    }

    private void EnsureStaticCompanionUi(GH_Document document)
    {
        // Input 0 receives the prompt panel, input 2 the Send button and input 1 the model
        // dropdown; each is created only while that input is unconnected.
        EnsureInputPanel(document, 0, "Prompt");
        EnsureInputButton(document, 2, "Send Prompt");
        if (ClearHistoryInputIndex is { } clearHistoryInputIndex)
        {
            EnsureInputButton(document, clearHistoryInputIndex, "Clear History");
        }
        EnsureModelSelector(document);
    }

    private void EnsureInputPanel(GH_Document document, int inputIndex, string label)
    {
        // Leaves an input alone when it does not exist or the user has already wired something
        // into it.
        if (inputIndex >= Params.Input.Count || Params.Input[inputIndex].SourceCount > 0)
        {
            return;
        }

        var panel = new GH_Panel
        {
            Name = label,
            NickName = label,
            Description = BuildCompanionMarker($"input-{inputIndex}")
        };
        panel.SetUserText(string.Empty);

        AddInputCompanion(document, inputIndex, panel);
        // The size is set after the panel is added and wired, using the pivot it has at that
        // point.
        panel.Attributes.Bounds = new RectangleF(panel.Attributes.Pivot.X, panel.Attributes.Pivot.Y, 250f, 90f);
    }

    private void EnsureInputButton(GH_Document document, int inputIndex, string label)
    {
        if (inputIndex >= Params.Input.Count || Params.Input[inputIndex].SourceCount > 0)
        {
            return;
        }

        var button = new GH_ButtonObject
        {
            Name = label,
            NickName = label,
            Description = BuildCompanionMarker($"input-{inputIndex}")
        };

        AddInputCompanion(document, inputIndex, button);
    }

    private void AddInputCompanion(GH_Document document, int inputIndex, IGH_Param source)
    {
        source.CreateAttributes();
        document.AddObject(source, update: false);
        Params.Input[inputIndex].AddSource(source);
        // A layout pass is scheduled for every companion added.
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    private void EnsureModelSelector(GH_Document document)
    {
        if (Params.Input.Count < 2)
        {
            return;
        }

        var modelParam = Params.Input[1];
        // Only a value list carrying this instance's exact model marker counts as its own
        // dropdown.
        var existingList = modelParam.Sources
            .OfType<GH_ValueList>()
            .FirstOrDefault(list => list.Description.Equals(BuildCompanionMarker("model"), StringComparison.Ordinal));
        var models = ReadState().AvailableModels;
        if (models.Count == 0)
        {
            return;
        }

        if (existingList is null)
        {
            // Another source is already wired to the model input, so no dropdown is added beside
            // it.
            if (modelParam.SourceCount > 0)
            {
                return;
            }

            existingList = new GH_ValueList
            {
                Name = "Local Ollama Model",
                NickName = "Model",
                Description = BuildCompanionMarker("model"),
                ListMode = GH_ValueListMode.DropDown
            };
            PopulateModelSelector(existingList, models, ChooseDefaultModel(models));
            AddInputCompanion(document, 1, existingList);
            return;
        }

        // The current selection is read back so a refresh keeps the user's choice.
        var selected = ReadSelectedModel(existingList);
        PopulateModelSelector(existingList, models, selected);
        existingList.ExpireSolution(false);
    }

    private static void PopulateModelSelector(GH_ValueList list, IReadOnlyList<OllamaModelInfo> models, string? selectedModel)
    {
        // A selection that is no longer installed, or null, falls back to the default model;
        // matching ignores case.
        var selected = models.Any(model => model.Name.Equals(selectedModel, StringComparison.OrdinalIgnoreCase))
            ? selectedModel
            : ChooseDefaultModel(models);

        list.ListItems.Clear();
        foreach (var installedModel in models)
        {
            // Each expression is the JSON-encoded name, so qwen3:8b is stored with surrounding
            // quotes and evaluates as a string; ReadSelectedModel decodes it the same way.
            list.ListItems.Add(new GH_ValueListItem(FormatModel(installedModel), System.Text.Json.JsonSerializer.Serialize(installedModel.Name))
            {
                Selected = installedModel.Name.Equals(selected, StringComparison.OrdinalIgnoreCase)
            });
        }
    }

    private static string ChooseDefaultModel(IReadOnlyList<OllamaModelInfo> models)
    {
        return DaltaLorOllamaModelSelection.ChooseConversationModel(models);
    }

    private static string? ReadSelectedModel(GH_ValueList list)
    {
        // Null when nothing is selected, the expression is blank or it is not valid JSON for a
        // string.
        var expression = list.ListItems.FirstOrDefault(item => item.Selected)?.Expression;
        if (string.IsNullOrWhiteSpace(expression))
        {
            return null;
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<string>(expression);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private void EnsureAnswerPanel(GH_Document document)
    {
        // Skips when there is no output or output 0 already feeds something.
        if (Params.Output.Count == 0 || Params.Output[0].Recipients.Count > 0)
        {
            return;
        }

        var panel = new GH_Panel
        {
            Name = "Local LLM Answer",
            NickName = "Answer",
            Description = BuildCompanionMarker("answer")
        };
        panel.CreateAttributes();
        panel.WireDisplay = GH_ParamWireDisplay.faint;
        panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(this, 0, 2, 90f, 200f);
        panel.Attributes.Bounds = new RectangleF(panel.Attributes.Pivot.X, panel.Attributes.Pivot.Y, 360f, 160f);
        document.AddObject(panel, update: false);
        panel.AddSource(Params.Output[0]);
    }

    private void RemoveOwnedCompanionUi(GH_Document document)
    {
        var prefix = BuildCompanionMarker(string.Empty);
        // Removes marked params whose recipients are all this component; a marked param that also
        // feeds another object stays, and one with no recipients, such as the answer panel,
        // matches because All is true on an empty set.
        var attachedObjects = document.Objects
            .OfType<IGH_Param>()
            .Where(candidate => (candidate.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal))
            .Where(candidate => candidate.Recipients.All(recipient => ReferenceEquals(recipient.Attributes?.GetTopLevel?.DocObject, this)))
            .Cast<IGH_DocumentObject>()
            .ToArray();

        foreach (var attachedObject in attachedObjects)
        {
            document.RemoveObject(attachedObject, update: false);
        }
    }

    private string BuildCompanionMarker(string role)
    {
        // An empty role yields the prefix ending in "GUID:", so the StartsWith test in
        // RemoveOwnedCompanionUi matches only this instance's objects.
        return $"{CompanionMarkerPrefix}{InstanceGuid:D}:{role}";
    }

    /// <summary>
    /// Returned by ReadState as a copy of the cached fields taken under the lock.
    /// </summary>
    protected sealed record OllamaComponentState(
        bool IsBusy,
        string Answer,
        string Model,
        string Status,
        string CatalogStatus,
        IReadOnlyList<OllamaModelInfo> AvailableModels);
}
