/*
 * Runs a multi-turn chat against a local Ollama model from a Grasshopper component. Each solution
 * reads the prompt, the model and two trigger booleans, and reacts only to their rising edges. It
 * then writes the outputs from a state snapshot. A send press builds the request from the stored
 * conversation plus the new prompt and hands it to the base class's TryStartRequest, with a
 * callback that appends the finished turn. The conversation lives in one object guarded by
 * _conversationSync. Solutions, that callback and file save and load all share it, and the saved
 * form is JSON inside the Grasshopper document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>
/// Local Ollama chat component with a persistent conversation tree. Each
/// successful user/assistant turn becomes its own branch, so previous answers can
/// be wired back in as context while the full answer history stays inspectable.
/// </summary>
public sealed class DaltaLorLlmChatComponent : DaltaLorOllamaComponentBase
{
    /// <summary>
    /// Key under which the conversation JSON is stored in the Grasshopper file. Read returns early
    /// when the key is absent, so renaming it makes previously saved chats load without history.
    /// </summary>
    private const string HistoryKey = "DaltaLorOllamaConversationV1";

    /// <summary>
    /// Clear input value from the previous solution. Comparing against it makes a held-true Clear
    /// History fire once: inputs false, true, true clear only on the second solution.
    /// </summary>
    private bool _previousClearTrigger;
    /// <summary>
    /// Guards every read and write of _conversation, including the swap in Read and the append in
    /// the request callback, so snapshots and appends don't overlap.
    /// </summary>
    private readonly object _conversationSync = new();
    /// <summary>
    /// Not readonly because Read replaces the whole object with the loaded conversation or an empty
    /// one.
    /// </summary>
    private OllamaConversation _conversation = new();

    public DaltaLorLlmChatComponent()
        : base(
            "Ollama Chat",
            "Ollama Chat",
            "Maintains a local multi-turn Ollama conversation and exposes successful user/assistant turns as a Grasshopper tree.")
    {
    }

    public override Guid ComponentGuid => new("3F436C51-99EA-45BC-A2A0-7926E68C22B5");

    protected override System.Drawing.Bitmap Icon => DaltaLorIcons.LlmChat;

    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    /// <summary>
    /// Index of the Guide output in the registration order below. This value and
    /// ClearHistoryInputIndex must change together with any reordering of parameters.
    /// </summary>
    protected override int GuideOutputIndex => 6;

    protected override int? ClearHistoryInputIndex => 3;

    /// <summary>
    /// Registration order fixes the indices that SolveInstance reads: 0 prompt, 1 model, 2 send, 3
    /// clear.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Prompt",
            "Prompt",
            "Next user message for the local conversation.",
            GH_ParamAccess.item,
            string.Empty);
        pManager.AddTextParameter(
            "Model",
            "Model",
            "Installed Ollama model. The selected model receives the complete successful conversation history.",
            GH_ParamAccess.item,
            string.Empty);
        pManager.AddBooleanParameter(
            "Send Prompt",
            "Send Prompt",
            "Sends the next turn exactly once on the rising edge.",
            GH_ParamAccess.item,
            false);
        pManager.AddBooleanParameter(
            "Clear History",
            "Clear History",
            "Cancels an active request and starts a clean local conversation on the rising edge.",
            GH_ParamAccess.item,
            false);
    }

    /// <summary>
    /// Output indices 0 to 6 follow this order and are written by position in WriteOutputs.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Latest Answer",
            "Answer",
            "Latest complete assistant answer.",
            GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Discussion",
            "Discussion",
            "Successful conversation as one branch per turn: User then Assistant.",
            GH_ParamAccess.tree);
        pManager.AddIntegerParameter(
            "Turns",
            "Turns",
            "Number of successful user/assistant rounds in the stored chat.",
            GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Used Model",
            "Model",
            "Model that produced the latest successful answer.",
            GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Status",
            "Status",
            "Current request state, timing, token counts or visible error.",
            GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Available Models",
            "Models",
            "Installed local Ollama models found during the latest catalog refresh.",
            GH_ParamAccess.list);
        pManager.AddTextParameter(
            "Explanation & Status",
            "Guide",
            "What this component does, its current state and the next useful action.",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess dataAccess)
    {
        string prompt = string.Empty;
        string selectedModel = string.Empty;
        bool sendTrigger = false;
        bool clearTrigger = false;
        dataAccess.GetData(0, ref prompt);
        dataAccess.GetData(1, ref selectedModel);
        dataAccess.GetData(2, ref sendTrigger);
        dataAccess.GetData(3, ref clearTrigger);

        // The send edge is evaluated before the clear branch. A send press that coincides with a
        // clear is therefore used up and has to be pressed again, as the message below tells the
        // user.
        bool sendRisingEdge = ConsumeSendEdge(sendTrigger);
        bool clearRisingEdge = clearTrigger && !_previousClearTrigger;
        _previousClearTrigger = clearTrigger;

        // Clear takes precedence over send. When both rise in one solution, the active request is
        // cancelled, history is emptied and no request is started.
        if (clearRisingEdge)
        {
            CancelActiveRequest("Conversation cleared; any active request was cancelled.", expireSolution: false);
            lock (_conversationSync)
            {
                _conversation.Clear();
            }

            ResetAnswer("Conversation cleared. The next prompt starts a new local chat.");

            if (sendRisingEdge)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Blank,
                    "History was cleared. Press Send Prompt again to begin the new chat.");
            }
        }
        else if (sendRisingEdge)
        {
            // A blank prompt still goes to TryStartRequest, but as a single user message with a
            // callback that stores nothing. No turn is added, the stored history isn't used, and
            // outputs are written before returning.
            if (string.IsNullOrWhiteSpace(prompt))
            {
                TryStartRequest(
                    OnPingDocument(),
                    prompt,
                    selectedModel,
                    new[] { OllamaChatMessage.User(prompt) },
                    _ => { });
                WriteOutputs(dataAccess);
                return;
            }

            IReadOnlyList<OllamaChatMessage> messages;
            // The message list is built under the lock so the history it draws from can't change
            // while it is being built.
            lock (_conversationSync)
            {
                messages = _conversation.BuildMessages(prompt);
            }

            // The callback records this prompt text together with the returned content and model
            // as the new turn. The conversation grows only here, after a result arrives.
            string capturedPrompt = prompt;
            TryStartRequest(
                OnPingDocument(),
                prompt,
                selectedModel,
                messages,
                result =>
                {
                    lock (_conversationSync)
                    {
                        _conversation.AddSuccessfulTurn(capturedPrompt, result.Content, result.Model);
                    }
                });
        }

        // Reached on every solution, including ones with no edge, so the outputs reflect request
        // progress.
        WriteOutputs(dataAccess);
    }

    private void WriteOutputs(IGH_DataAccess dataAccess)
    {
        // Turns are copied to an array under the lock, so the tree, the count and the guide all
        // use the same snapshot even if a callback appends meanwhile.
        OllamaComponentState state = ReadState();
        OllamaChatTurn[] turns;
        lock (_conversationSync)
        {
            turns = _conversation.Turns.ToArray();
        }

        dataAccess.SetData(0, state.Answer);
        dataAccess.SetDataTree(1, BuildDiscussionTree(turns));
        dataAccess.SetData(2, turns.Length);
        dataAccess.SetData(3, state.Model);
        dataAccess.SetData(4, state.Status);
        dataAccess.SetDataList(5, state.AvailableModels.Select(FormatModel));
        dataAccess.SetData(6, BuildGuide(state, turns.Length));
        // The canvas label switches on the busy flag, for example "Chat thinking - 2 turn(s)"
        // while a request runs.
        Message = state.IsBusy ? $"Chat thinking - {turns.Length} turn(s)" : $"Local chat - {turns.Length} turn(s)";
    }

    /// <summary>
    /// Stores the conversation JSON under HistoryKey before the base class writes its own state.
    /// </summary>
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        lock (_conversationSync)
        {
            writer.SetString(HistoryKey, _conversation.ToJson());
        }

        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // Base state is read first. History is optional, so a file without HistoryKey leaves the
        // current conversation in place.
        bool result = base.Read(reader);
        if (!reader.ItemExists(HistoryKey))
        {
            return result;
        }

        try
        {
            // Only InvalidDataException from parsing is caught below; any other exception
            // propagates out of Read.
            OllamaConversation loaded = OllamaConversation.FromJson(reader.GetString(HistoryKey));
            lock (_conversationSync)
            {
                _conversation = loaded;
            }

            // An empty loaded history clears the answer outputs. Otherwise the last turn's answer
            // and model are shown again, so the outputs match the restored chat.
            if (loaded.Turns.Count == 0)
            {
                ResetAnswer("Saved conversation is empty.");
            }
            else
            {
                OllamaChatTurn lastTurn = loaded.Turns[^1];
                RestoreAnswer(
                    lastTurn.Assistant,
                    lastTurn.Model,
                    $"Restored {loaded.Turns.Count} successful local chat turn(s) from the Grasshopper document.");
            }
        }
        catch (System.IO.InvalidDataException ex)
        {
            // Invalid saved data is discarded and replaced with an empty conversation, and the
            // parse message is shown in the status text.
            lock (_conversationSync)
            {
                _conversation = new OllamaConversation();
            }

            ResetAnswer("Saved chat history was invalid and was not loaded: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Builds one branch per turn at path {i}, holding the user line and then the assistant line.
    /// For example, two turns give {0} and {1}, each containing "User: ..." and "Assistant [model]:
    /// ...".
    /// </summary>
    private static GH_Structure<GH_String> BuildDiscussionTree(IReadOnlyList<OllamaChatTurn> turns)
    {
        GH_Structure<GH_String> tree = new();
        for (int i = 0; i < turns.Count; i++)
        {
            GH_Path path = new(i);
            tree.Append(new GH_String("User: " + turns[i].User), path);
            tree.Append(new GH_String($"Assistant [{turns[i].Model}]: " + turns[i].Assistant), path);
        }

        return tree;
    }

    /// <summary>
    /// While busy, turns + 1 numbers the message being answered: 2 stored turns give "answering
    /// message 3". When idle, the line appends the request status and the catalog status.
    /// </summary>
    private static string BuildGuide(OllamaComponentState state, int turns)
    {
        string german = state.IsBusy
            ? $"{state.Model} beantwortet gerade Nachricht {turns + 1}."
            : $"{turns} erfolgreiche Gesprächsrunde(n) gespeichert. {state.Status} {state.CatalogStatus}";
        string english = state.IsBusy
            ? $"{state.Model} is answering message {turns + 1}."
            : $"{turns} successful conversation turn(s) stored. {state.Status} {state.CatalogStatus}";
        // Language variants are passed positionally to DaltaLorGuidance.Text. The three dialect
        // texts reuse the German state line rather than the English one.
        return DaltaLorGuidance.Text(
            "HALLO DU! Ich bin dein lokaler Gesprächsfaden auf dem Grasshopper-Canvas. Schreib mir eine Nachricht, wähle ein Ollama-Modell und drücke Send Prompt. Bei der nächsten Nachricht schicke ich die erfolgreichen früheren Gesprächsrunden mit – so entsteht ein echter Mehrfach-Chat.\n\nMEIN GEDÄCHTNIS: Der Discussion-Tree hat pro Runde einen Branch mit User und Assistant. Erfolgreiche Runden werden mit der Komponente im Grasshopper-File gespeichert. Clear History bricht eine laufende Anfrage ab und beginnt einen leeren Chat. Wechselst du das Modell, erhält das neue Modell den bisherigen Gesprächsverlauf.\n\nSICHERER AUSLÖSER: Nur Send Prompt sendet. Keine Sliderbewegung und keine normale Grasshopper-Solution startet von selbst eine LLM-Anfrage. Alles läuft lokal über Ollama, ohne API-Key oder Cloud.\n\nGERADE JETZT: " + german + "\n\nALS NÄCHSTES: Stell deine erste Frage. Für eine neue, unabhängige Unterhaltung drückst du zuerst Clear History.",
            "HELLO! I am your local conversation thread on the Grasshopper Canvas. Write a message, select an Ollama model and press Send Prompt. Your next request includes all successful earlier turns, creating a real multi-turn chat.\n\nMY MEMORY: The Discussion tree has one branch per turn with User and Assistant. Successful turns are saved with the component in the Grasshopper file. Clear History cancels an active request and starts an empty chat. If you change models, the new model receives the existing conversation.\n\nSAFE TRIGGER: Only Send Prompt sends. Slider changes and ordinary Grasshopper solutions never start an LLM request. Everything runs locally through Ollama, without an API key or cloud.\n\nRIGHT NOW: " + english + "\n\nNEXT: Ask your first question. Press Clear History first whenever you want a new independent conversation.",
            "HALLO DU! Ich bi din lokale Gesprächsfade uf em Canvas. Mit jedem Send Prompt schick ich au die erfolgreiche früehere Runde mit. De Discussion-Tree zeigt pro Runde User und Assistant, und Clear History macht en frische Chat. Alles lauft lokal über Ollama und nur per Button.\n\nJETZT: " + german,
            "SERVUS! I bin dein lokaler Gesprächsfaden am Canvas. Bei jedem Send Prompt nehm i die erfolgreichen bisherigen Runden mit. Discussion zeigt User und Assistant, Clear History macht an frischen Chat. Alles läuft lokal über Ollama und nur per Knopfdruck.\n\nGRAD EBEN: " + german,
            null,
            null,
            "MOIN! Ik bün dien lokaal Klöönsnack op'n Canvas. Bi elk Send Prompt geiht de gode vörige Snack mit. Discussion wiest User un Assistant, Clear History maakt en nien Chat. Allens löppt lokaal över Ollama un bloots mit'n Knoop.\n\nNU JÜST: " + german);
    }
}
