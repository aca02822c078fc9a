/*
 * Localizes user-facing guidance text and manages explanation panels wired to component outputs.
 * Text picks one of several translations from the static Language property, which every caller
 * shares, falling back to German or English when a translation is missing. EnsurePanel creates a
 * GH_Panel on a free output and tags its Description with a marker built from the owner's instance
 * GUID; RemovePanel and SetLanguage find panels again through that marker. The menu built by
 * CreateLanguageMenu calls SetLanguage, which switches the language, renames the tagged panels,
 * expires this namespace's components and then starts one new solution.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DaltaLor;

internal static class DaltaLorGuidance
{
    /// <summary>
    /// Panels carry this prefix plus an owner GUID in their Description; SetLanguage matches the
    /// prefix alone, while RemovePanel matches the full marker of one owner.
    /// </summary>
    private const string MarkerPrefix = "DaltaLor guidance-ui:";

    /// <summary>
    /// Static, so one choice applies to every component in the process; it changes only through
    /// SetLanguage.
    /// </summary>
    public static DaltaLorGuidanceLanguage Language { get; private set; }

    /// <summary>
    /// Swiss German, Bavarian and Low German fall back to the German text when their argument is
    /// null, and Chinese and Japanese fall back to English. German and any unlisted value return
    /// german. For example, with Language set to Japanese, Text("A", "B") returns "B".
    /// </summary>
    public static string Text(
        string german,
        string english,
        string swissGerman = null,
        string bavarian = null,
        string chinese = null,
        string japanese = null,
        string lowGerman = null) =>
        Language switch
        {
            DaltaLorGuidanceLanguage.English => english,
            DaltaLorGuidanceLanguage.SwissGerman =>
                swissGerman ?? german,
            DaltaLorGuidanceLanguage.Bavarian =>
                bavarian ?? german,
            DaltaLorGuidanceLanguage.Chinese =>
                chinese ?? english,
            DaltaLorGuidanceLanguage.Japanese =>
                japanese ?? english,
            DaltaLorGuidanceLanguage.LowGerman =>
                lowGerman ?? german,
            _ => german
        };

    /// <summary>
    /// Only German and English are given, so the dialects show German and Chinese or Japanese show
    /// English.
    /// </summary>
    public static string QuickStartInstructions()
    {
        return Text(
            "# 1. Grasshopper-Datei speichern\n\n" +
            "# 2. Generate Agent Start Prompt klicken\n\n" +
            "# 3. Vollständigen Prompt kopieren\n" +
            "In deinen externen KI-Agenten einfügen.",
            "# 1. Save the Grasshopper file\n\n" +
            "# 2. Click Generate Agent Start Prompt\n\n" +
            "# 3. Copy the complete prompt\n" +
            "Paste it into your external AI agent.");
    }

    public static string AgentStartInstructions()
    {
        return Text(
            "EXTERNEN AGENTEN STARTEN:\n" +
            "1. Speichere zuerst das Grasshopper-Dokument.\n" +
            "2. Kopiere den vollständigen Inhalt des automatisch verbundenen Panels 'Agent Start Prompt' direkt unter diesem Info-Panel.\n" +
            "3. Füge ihn in Codex, Hermes oder einen anderen dateifähigen Agenten ein.\n\n" +
            "Wähle ein leistungsfähiges Modell für Werkzeugnutzung, Programmierung und räumliches CAD-Modellieren. In der Entwicklung wurde intensiv mit GPT-6 Astra getestet; andere geeignete Modelle sind möglich. Die Modellwahl bleibt bei dir.\n\n" +
            "Der Prompt enthält den exakten DaltaLor-Projektordner. Dort liest der Agent zuerst AGENTS.md, übernimmt die Rolle deines DaltaLor-Projektführers und lädt nur passendes Detailwissen aus der Knowledge Map. Wenn noch kein Ziel genannt wurde, fragt er einmal danach. Eine klare Aufgabe soll er dagegen ausführen statt unnötig zu zerfragen. Für diesen direkten Weg brauchst du weder ACP noch die Mailbox.",
            "START AN EXTERNAL AGENT:\n" +
            "1. Save the Grasshopper document first.\n" +
            "2. Copy the complete content of the automatically connected 'Agent Start Prompt' Panel directly below this Info Panel.\n" +
            "3. Paste it into Codex, Hermes or another file-capable agent.\n\n" +
            "Choose a capable model for tools, programming and spatial CAD reasoning. Development has used GPT-6 Astra extensively; other suitable models are possible. Model choice remains yours.\n\n" +
            "The prompt contains the exact DaltaLor project root. There the agent first reads AGENTS.md, takes the role of your DaltaLor project guide and loads only relevant detail knowledge from the Knowledge Map. If no goal was supplied it asks once; a clear task should be executed instead of needlessly questioned. This direct route needs neither ACP nor the Mailbox.");
    }

    /// <summary>
    /// Each item's check mark reflects Language at the moment the menu is built, and the submenu
    /// title is itself localized through Text.
    /// </summary>
    public static ToolStripMenuItem CreateLanguageMenu(GH_Component owner)
    {
        var menu = new ToolStripMenuItem(Text("Sprache", "Language", "Sproch", "Sprache", "语言", "言語", "Spraak"));
        var german = new ToolStripMenuItem("Deutsch") { Checked = Language == DaltaLorGuidanceLanguage.German };
        var english = new ToolStripMenuItem("English") { Checked = Language == DaltaLorGuidanceLanguage.English };
        var swiss = new ToolStripMenuItem("Schwiizerdütsch") { Checked = Language == DaltaLorGuidanceLanguage.SwissGerman };
        var bavarian = new ToolStripMenuItem("Boarisch") { Checked = Language == DaltaLorGuidanceLanguage.Bavarian };
        var chinese = new ToolStripMenuItem("中文") { Checked = Language == DaltaLorGuidanceLanguage.Chinese };
        var japanese = new ToolStripMenuItem("日本語") { Checked = Language == DaltaLorGuidanceLanguage.Japanese };
        var lowGerman = new ToolStripMenuItem("Plattdüütsch") { Checked = Language == DaltaLorGuidanceLanguage.LowGerman };
        // Passing owner lets SetLanguage reach the owner's document and refresh all affected
        // objects there.
        german.Click += (_, _) => SetLanguage(owner, DaltaLorGuidanceLanguage.German);
        english.Click += (_, _) => SetLanguage(owner, DaltaLorGuidanceLanguage.English);
        swiss.Click += (_, _) => SetLanguage(owner, DaltaLorGuidanceLanguage.SwissGerman);
        bavarian.Click += (_, _) => SetLanguage(owner, DaltaLorGuidanceLanguage.Bavarian);
        chinese.Click += (_, _) => SetLanguage(owner, DaltaLorGuidanceLanguage.Chinese);
        japanese.Click += (_, _) => SetLanguage(owner, DaltaLorGuidanceLanguage.Japanese);
        lowGerman.Click += (_, _) => SetLanguage(owner, DaltaLorGuidanceLanguage.LowGerman);
        menu.DropDownItems.Add(german);
        menu.DropDownItems.Add(english);
        menu.DropDownItems.Add(swiss);
        menu.DropDownItems.Add(bavarian);
        menu.DropDownItems.Add(chinese);
        menu.DropDownItems.Add(japanese);
        menu.DropDownItems.Add(lowGerman);
        return menu;
    }

    /// <summary>
    /// Creates a panel only when the output index is valid and the output has no recipients yet, so
    /// repeated calls do not stack duplicates.
    /// </summary>
    public static void EnsurePanel(
        GH_Component owner,
        GH_Document document,
        int outputIndex,
        string name = "DaltaLor Erklärung & Status",
        int laneIndex = 0,
        int laneCount = 1,
        float panelWidth = 360f,
        float panelHeight = 160f)
    {
        // This runs before any early return, so the owner gets faint wires even when no panel is
        // created.
        DaltaLorCanvasLayout.ApplyFaintWireDisplay(owner);
        // Station components that have a Presentation skip the generic panel entirely; their
        // panels are placed by StationModuleLayout, and only while a plan mutation is active.
        if (owner is DaltaLorStationComponent station && station.Presentation is not null)
        {
            if (GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
                StationModuleLayout.EnsurePanels(document, station);
            return;
        }
        if (outputIndex < 0 || outputIndex >= owner.Params.Output.Count) return;
        var output = owner.Params.Output[outputIndex];
        // Any existing recipient counts, whether it is an earlier guidance panel or something the
        // user connected.
        if (output.Recipients.Count > 0) return;

        // The marker in Description is what later lets RemovePanel and SetLanguage recognize this
        // panel; Name keeps its default text while NickName follows the current language.
        var panel = new GH_Panel
        {
            Name = name,
            NickName = Text("Erklärung & Status", "Explanation & Status", "Erklärig & Status", "Erklärung & Stand", "说明与状态", "説明と状態", "Verkloren & Tostand"),
            Description = BuildMarker(owner)
        };
        // Attributes must exist before Pivot and Bounds can be assigned below.
        panel.CreateAttributes();
        panel.WireDisplay = GH_ParamWireDisplay.faint;
        panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(
            owner, laneIndex, laneCount, 90f, 200f);
        panel.Attributes.Bounds = new RectangleF(
            panel.Attributes.Pivot.X,
            panel.Attributes.Pivot.Y,
            panelWidth,
            panelHeight);
        // The panel is added to the document before it is wired to the output.
        document.AddObject(panel, false);
        panel.AddSource(output);
        DaltaLorCanvasLayout.ScheduleAttachedOutputPanelsLayout(owner, document);
    }

    /// <summary>
    /// A marked panel is removed only if every recipient sits on the owner; a panel with no
    /// recipients passes All and is removed too.
    /// </summary>
    public static void RemovePanel(GH_Component owner, GH_Document document)
    {
        var marker = BuildMarker(owner);
        // ToArray snapshots the matches so RemoveObject does not alter the collection being
        // enumerated.
        var panelsToRemove = document.Objects.OfType<GH_Panel>()
            .Where(candidate => string.Equals(candidate.Description, marker, StringComparison.Ordinal))
            .ToArray();
        foreach (var candidatePanel in panelsToRemove)
        {
            if (candidatePanel.Recipients.All(recipient =>
                    recipient.Attributes?.GetTopLevel?.DocObject == owner))
                document.RemoveObject(candidatePanel, false);
        }
    }

    /// <summary>
    /// For example, the prefix followed by the GUID in hyphenated "D" form, 36 characters long.
    /// </summary>
    private static string BuildMarker(GH_Component owner)
    {
        return MarkerPrefix + owner.InstanceGuid.ToString("D");
    }

    private static void SetLanguage(GH_Component owner, DaltaLorGuidanceLanguage language)
    {
        // Choosing the current language again does nothing, which avoids a needless recompute.
        if (Language == language) return;
        Language = language;
        var document = owner.OnPingDocument();
        // Outside a document only the owner can be refreshed, and it recomputes at once.
        if (document is null)
        {
            owner.ExpireSolution(true);
            return;
        }
        // Only components whose namespace exactly equals this class's namespace are expired,
        // without recomputing yet; types in sub-namespaces do not match.
        foreach (var component in document.Objects.OfType<GH_Component>().Where(component =>
                     component.GetType().Namespace == typeof(DaltaLorGuidance).Namespace))
            component.ExpireSolution(false);
        foreach (var panel in document.Objects.OfType<GH_Panel>().Where(panel =>
                     (panel.Description ?? string.Empty).StartsWith(MarkerPrefix, StringComparison.Ordinal)))
        {
            // These must stay identical to the NickName strings in EnsurePanel so renamed and new
            // panels agree.
            panel.NickName = Text(
                "Erklärung & Status",
                "Explanation & Status",
                "Erklärig & Status",
                "Erklärung & Stand",
                "说明与状态",
                "説明と状態",
                "Verkloren & Tostand");
            panel.ExpireSolution(false);
        }
        // A single solution covers all the objects expired above.
        document.NewSolution(false);
    }
}
