/*
 * Sends one prompt at a time to a local Ollama model through DaltaLorOllamaComponentBase and shows
 * the result. Each solve reads Prompt, Model and Send Prompt, and a request starts only when the
 * base class's ConsumeSendEdge reports a send edge. The request carries a single user message
 * built from the current prompt, with no earlier messages. Every solve then reads the base class's
 * state and writes the answer, model, status, model catalog and guide to five outputs in
 * registration order.
 */
using System.Linq;
using Grasshopper.Kernel;
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>One-shot local model component. It neither reads nor persists Canvas, Station or conversation context.</summary>
public sealed class DaltaLorSimpleLlmComponent : DaltaLorOllamaComponentBase
{
    public DaltaLorSimpleLlmComponent() : base("Ollama Prompt", "Ollama Prompt", "Sends one independent prompt to an installed local Ollama model. No conversation history is stored or resent.") { }

    public override Guid ComponentGuid => new("B6AF29D2-6F77-49BD-8D9C-5C07CB306E2A");
    protected override System.Drawing.Bitmap Icon => DaltaLorIcons.SimpleLlm;
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    /// <summary>
    /// Must match the position of "Explanation &amp; Status" in RegisterOutputParams, the fifth
    /// output added.
    /// </summary>
    protected override int GuideOutputIndex => 4;

    /// <summary>
    /// SolveInstance reads these by index: 0 Prompt, 1 Model, 2 Send Prompt.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Prompt",
            "Prompt",
            "One independent prompt for the selected local Ollama model.",
            GH_ParamAccess.item,
            string.Empty);
        // An empty default leaves model choice to the caller or an attached list; this method does
        // not check the name.
        pManager.AddTextParameter(
            "Model",
            "Model",
            "Name of an installed Ollama model. The automatic Value List is read from the local Ollama catalog.",
            GH_ParamAccess.item,
            string.Empty);
        pManager.AddBooleanParameter(
            "Send Prompt",
            "Send Prompt",
            "Sends exactly once on the rising edge. Ordinary Grasshopper solutions never call the model.",
            GH_ParamAccess.item,
            false);
    }

    /// <summary>
    /// SolveInstance writes these outputs by index 0–4 in this order; Available Models is the only
    /// list output.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Answer",
            "Answer",
            "Complete answer returned by the selected local model.",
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

    /// <summary>
    /// Each local keeps its default when its input yields no data.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess dataAccess)
    {
        var prompt = string.Empty;
        var model = string.Empty;
        var send = false;
        dataAccess.GetData(0, ref prompt);
        dataAccess.GetData(1, ref model);
        dataAccess.GetData(2, ref send);

        // Only when ConsumeSendEdge returns true is a request attempted; otherwise the solve just
        // republishes the current state.
        if (ConsumeSendEdge(send))
        {
            // The message array holds only the current prompt, so nothing earlier is resent. The
            // return value is discarded and the callback does nothing, so whether the request
            // started shows only through ReadState.
            _ = TryStartRequest(
                OnPingDocument(),
                prompt,
                model,
                new[] { OllamaChatMessage.User(prompt) },
                _ => { });
        }

        // State is read after the possible start, so the outputs reflect whatever TryStartRequest
        // changed.
        var state = ReadState();
        dataAccess.SetData(0, state.Answer);
        dataAccess.SetData(1, state.Model);
        dataAccess.SetData(2, state.Status);
        // Each installed model passes through FormatModel before output.
        dataAccess.SetDataList(3, state.AvailableModels.Select(FormatModel));
        dataAccess.SetData(4, BuildGuide(state));

        // Three cases: busy shows the thinking text; idle with a blank or whitespace answer shows
        // "Ollama · local"; idle with an answer shows "Ollama · answer".
        Message = state.IsBusy
            ? "Local LLM thinking..."
            : string.IsNullOrWhiteSpace(state.Answer) ? "Ollama · local" : "Ollama · answer";
     }

     /// <summary>
     /// While busy, the text names the model; otherwise it joins the request status and catalog
     /// status with a space.
     /// </summary>
     private static string BuildGuide(OllamaComponentState state)
    {
        var german = state.IsBusy
            ? $"Das lokale Modell {state.Model} denkt gerade. Rhino und der Canvas bleiben bedienbar."
            : $"{state.Status} {state.CatalogStatus}";
        var english = state.IsBusy
            ? $"The local model {state.Model} is thinking. Rhino and the Canvas remain responsive."
            : $"{state.Status} {state.CatalogStatus}";

        // German and English get full texts; the three further variants reuse the German status
        // line, and the two null arguments sit between the second and third of them.
        return DaltaLorGuidance.Text(
            "HALLO DU! Ich bin der kurze Draht zu deinem lokalen Sprachmodell. Gib mir eine einzelne Frage, wähle ein installiertes Ollama-Modell und drücke Send Prompt. Ich bringe dir genau eine Antwort zurück.\n\n" +
            "MEIN VERSPRECHEN: Ich habe absichtlich kein Gedächtnis. Jede neue Frage beginnt bei null; frühere Fragen und Antworten werden nicht erneut ans Modell geschickt. Ich verwende nur Ollama auf diesem Computer, keinen API-Key und keine Cloud.\n\n" +
            "SICHERER AUSLÖSER: Nur der Button-Push sendet. Sliderbewegungen, normale Grasshopper-Solutions oder das Öffnen eines Files lösen niemals selbstständig eine Anfrage aus. Über Rechtsklick kannst du eine laufende Anfrage abbrechen oder die Modellliste neu laden.\n\n" +
            "GERADE JETZT: " + german + "\n\n" +
            "ALS NÄCHSTES: Schreib eine klare, in sich vollständige Frage ins Prompt-Panel und drücke Send Prompt.",
            "HELLO! I am the short line to your local language model. Give me one question, select an installed Ollama model and press Send Prompt. I return exactly one complete answer.\n\n" +
            "MY PROMISE: I deliberately have no memory. Every prompt starts from zero; earlier questions and answers are never resent. I use only Ollama on this computer, with no API key and no cloud.\n\n" +
            "SAFE TRIGGER: Only the button press sends. Slider changes, ordinary Grasshopper solutions and opening a file never create a request. Use the context menu to cancel a running request or refresh the model list.\n\n" +
            "RIGHT NOW: " + english + "\n\n" +
            "NEXT: Write one clear, self-contained question in the Prompt Panel and press Send Prompt.",
            "HALLO DU! Ich bi de churz Draht zu dim lokale Sprachmodell. Eine Frag ine, Modell uswähle, Send Prompt drücke – und ich bring genau ei Antwort zrugg. Ich han absichtlich kei Gedächtnis und schicke nume per Button los. Alles lauft lokal über Ollama.\n\n" +
            "JETZT: " + german,
            "SERVUS! I bin die schnelle Leitung zu deim lokalen Sprachmodell. Eine Frag nei, Modell aussuchen, Send Prompt drücken – fertig. I merk mir absichtlich nix und schick nur los, wennst wirklich auf den Knopf drückst. Alles bleibt lokal bei Ollama.\n\n" +
            "GRAD EBEN: " + german,
            null,
            null,
            "MOIN! Ik bün de korte Leitung na dien lokaal Sprachmodell. Een Fraag rin, Modell utsöken, Send Prompt drücken. Ik heff keen Gedächtnis un schick bloots mit den Knoop los. Allens blifft lokaal bi Ollama.\n\n" +
            "NU JÜST: " + german);
    }
}
