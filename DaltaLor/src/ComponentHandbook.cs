/*
 * Builds Markdown help pages for every concrete Grasshopper component in this assembly that has a
 * public parameterless constructor, plus an INDEX.md page listing them, and writes them into a
 * project's agent knowledge folder. Build creates one instance of each component type and reads
 * its registered name, description, menu placement, exposure and input/output parameters. It adds
 * a fixed explanation chosen by type name in Explain. A Lazy caches the result, so Build runs on
 * the first read of Documents and every later Ensure call reuses the same sorted dictionary.
 * Ensure walks that dictionary, rejects reparse points on the target paths, and hands each page to
 * GeneratedGuidanceDocumentStore.Ensure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using DaltaLor.Core;

namespace DaltaLor
{
    /// <summary>
    /// Static holder for the cached page set; Ensure is the only member that touches the file
    /// system.
    /// </summary>
    internal static class ComponentHandbook
    {
        /// <summary>
        /// Lazy with a factory defaults to thread-safe execution, so Build runs at most once even
        /// if several callers read Documents at the same moment; an exception thrown by Build is
        /// cached and rethrown on every later read.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<string, string>> Pages = new Lazy<IReadOnlyDictionary<string, string>>(Build);
        /// <summary>
        /// Keys are file names such as "StationComponent.md" or "INDEX.md", and values are the full
        /// Markdown text.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> Documents => Pages.Value;

        /// <summary>
        /// Places every page under root/agent/knowledge/components and throws IOException as soon
        /// as a reparse point is found, so pages already handed over before the throw stay
        /// processed.
        /// </summary>
        internal static void Ensure(string root)
        {
            string directory = Path.Combine(root, "agent", "knowledge", "components");
            foreach (var page in Documents)
            {
                string path = Path.Combine(directory, page.Key);
                // Walks from the components directory up through each parent to the volume root
                // and checks only the levels that exist, so a directory not yet created passes
                // while an existing symlinked or junctioned ancestor aborts. The walk repeats for
                // every page.
                var checkedDirectory = new DirectoryInfo(directory);
                while (checkedDirectory != null)
                {
                    if (checkedDirectory.Exists && checkedDirectory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        throw new IOException("Component help refuses reparse directories.");
                    checkedDirectory = checkedDirectory.Parent;
                }
                // For a key "StationComponent.md" this gives "StationComponent.generated.md" in
                // the same directory.
                string generated = Path.Combine(directory, Path.GetFileNameWithoutExtension(page.Key) + ".generated.md");
                // One backup folder is shared by all pages.
                string backups = Path.Combine(directory, "migration_backups");
                // A candidate is tested only when it exists as a file or a directory;
                // File.GetAttributes reads attributes for both kinds.
                if (new[] { path, generated, backups }.Any(candidate => (File.Exists(candidate) || Directory.Exists(candidate)) && File.GetAttributes(candidate).HasFlag(FileAttributes.ReparsePoint)))
                    throw new IOException("Component help refuses reparse files.");
                // Delegates the write to the store with the page path, page text, generated-copy
                // path and backup folder; the empty array and null are the same for every page.
                GeneratedGuidanceDocumentStore.Ensure(path, page.Value, Array.Empty<string>(), generated, backups, null);
            }
        }

        /// <summary>
        /// Scans the assembly for non-abstract GH_Component subclasses that have a public
        /// parameterless constructor, ordered by type name so the index lines come out in a stable
        /// order. It builds one page per type and then the index page.
        /// </summary>
        private static IReadOnlyDictionary<string, string> Build()
        {
            // The ordinal comparer orders keys by character code, so uppercase names sort before
            // lowercase ones. Ensure writes the pages in this order.
            var pages = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // The index header is fixed text; component lines and the supporting-parameters
            // section are appended after it.
            var index = new StringBuilder("# DaltaLor component reference\n\nInstalled internal version: 2.40.2\n\nRead on demand, not at startup. Answer in the user's language. Select one relevant page; preserve the current modeling task. Hidden legacy components are compatibility support, not recommended new placements. Inputs/outputs below come from actual component registration.\n\n");
            foreach (var type in typeof(ComponentHandbook).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(GH_Component).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null).OrderBy(t => t.Name))
            {
                // A constructor is run only to read registration data. If it throws, Activator
                // wraps the error in TargetInvocationException, which escapes Build and is then
                // cached by the Lazy.
                var component = (GH_Component)Activator.CreateInstance(type)!;
                // For example, DaltaLorStationComponent becomes StationComponent.md; two type
                // names that reduce to the same page make Add throw.
                string page = type.Name.Replace("DaltaLor", "", StringComparison.Ordinal) + ".md";
                // Only an exposure exactly equal to hidden marks the component as legacy, in both
                // its index line and its page's Visibility line.
                bool hidden = component.Exposure == GH_Exposure.hidden;
                // Each index line is a Markdown link to the page file followed by the component
                // description.
                index.AppendLine($"- [{component.Name}]({page}) — {component.Description}" + (hidden ? " **Hidden / legacy.**" : ""));
                // The "D" format prints the component GUID as 32 hex digits in hyphenated groups.
                var text = new StringBuilder($"# {component.Name}\n\nInternal version: 2.40.2\nComponent ID: `{component.ComponentGuid:D}`\nMenu: {component.Category} > {component.SubCategory}\nVisibility: {(hidden ? "hidden, existing-document compatibility" : "available")}\n\n{component.Description}\n\n");
                // Explain is looked up by the full type name, not by the shortened page name.
                text.AppendLine("## Behavior and use\n\n" + Explain(type.Name));
                // Ports come from the parameters registered at construction. For components that
                // add ports at run time, this is only the initial list.
                AppendPorts(text, "Inputs", component.Params.Input);
                AppendPorts(text, "Outputs", component.Params.Output);
                // The trailing troubleshooting section is identical on every page.
                text.AppendLine("## Operation and troubleshooting\n\nRead this component's Guide / Explanation & Status output when present. A valid component or written file alone does not prove successful execution. Verify the applicable current result/receipt; report missing dependencies clearly. Do not change unrelated objects or enable paid providers. For geometry/build/edit contracts use FIRST_BUILD.md and CANVAS_WORKFLOW.md; for display use STATION_PRESENTATION.md; for Bake use SCENE_BAKE_PREPARATION.md; for rendering use RENDERING_WORKFLOW.md. These shared rules are linked, not replaced here.");
                // SortedDictionary.Add throws ArgumentException on a duplicate key, which aborts
                // the whole build.
                pages.Add(page, text.ToString());
            }
            // Written after all component lines, so this section always ends the index.
            index.AppendLine("\n## Supporting parameters\n\nLinked sliders, toggles, value lists and panels are synchronized views of one canonical control, not extra model parameters. The styled Guide/Code panel is a text display. Transparent input/output containers carry the original data and tree structure. Do not replace these helpers with new disconnected copies.\n\nThe single front slider **Transparenz** controls only Station previews: 0 invisible, 0.5 default, 1 opaque. It does not change geometry or Bake materials. New Stations work at 0.5 even without the slider. A requested numeric Station input with ID `preview_opacity` overrides it locally. Old saved Stations without this feature preserve their preview until a global control is present.\n");
            // The index is added last, under a fixed key.
            pages.Add("INDEX.md", index.ToString());
            return pages;
        }

        /// <summary>
        /// Appends a Markdown table for one port direction, with every cell passed through EscapeTableCell so
        /// the table layout stays intact.
        /// </summary>
        private static void AppendPorts(StringBuilder text, string heading, System.Collections.Generic.IList<IGH_Param> ports)
        {
            // Writes the heading, then a six-column header row and its separator row.
            text.AppendLine("\n## " + heading + "\n\n| Index | Name | Type / access | Optional | Default | Meaning |\n|---|---|---|---|---|---|");
            for (int i = 0; i < ports.Count; i++)
            {
                var p = ports[i];
                // IGH_Param declares no PersistentData member, so the property is looked up by
                // name on the runtime type. A parameter without it, or whose value is not an
                // IGH_Structure, shows an em dash in the Default column.
                var persistent = p.GetType().GetProperty("PersistentData")?.GetValue(p) as Grasshopper.Kernel.Data.IGH_Structure;
                // AllData(true) skips null items and at most eight values are listed. For example,
                // persistent values 1 and 2 give "1, 2", and an empty structure gives an empty
                // cell.
                string current = persistent == null ? "—" : string.Join(", ", persistent.AllData(true).Take(8).Select(v => v?.ToString()));
                // Access prints as the enum name and Optional as True or False. Those two cannot
                // contain a pipe, so only the free-text cells are escaped.
                text.AppendLine($"| {i} | {EscapeTableCell(p.Name)} | {EscapeTableCell(p.TypeName)} / {p.Access} | {p.Optional} | {EscapeTableCell(current)} | {EscapeTableCell(p.Description)} |");
            }
            // With no ports the table keeps only its header rows, and this note follows it.
            if (ports.Count == 0) text.AppendLine("\nNo fixed ports in this direction. Geometry Station ports are defined by its loaded station.md.");
        }

        /// <summary>
        /// Maps a full type name to fixed guidance text, matched exactly and case-sensitively. Two
        /// arms cover a pair of type names each through "or" patterns. Any other type gets the
        /// generic fallback, so a new component still gets a page.
        /// </summary>
        private static string Explain(string name) => name switch
        {
            "DaltaLorSimpleLlmComponent" => "**Ollama Prompt: one prompt, one answer, no conversation history.** Requires separately installed, running Ollama at http://127.0.0.1:11434 and an installed local model. The component reads the model catalog automatically; select a model and press Send Prompt. It does not install/start Ollama or download models. No OpenAI API key. Recompute does not send again. Right-click to refresh the model list or cancel. Example: ask for a short explanation of a geometric term. Not an autonomous geometry-building agent.",
            "DaltaLorLlmChatComponent" => "**Ollama Chat: follow-up conversation with history.** Same local Ollama prerequisite as Ollama Prompt. Select a model, enter a message, press Send Prompt; successful previous turns accompany the next message. Clear History starts over and cancels a pending reply. History is stored in the GH file: clear private conversations before sharing it. No OpenAI API key, no automatic provider fallback. If the service is absent, start your own Ollama and refresh the model list; the plugin does not install it.",
            "DaltaLorStationComponent" => "Loads local station.md, validates and compiles its definition, and computes geometry from real Grasshopper inputs. The concrete dynamic inputs/outputs and their defaults are in that Station's definition and current graph, not this generic initial port list. Guide and Running station.md report state and active source. External agents edit project files; this component itself does not call a language model. Preserve identifiers and sources when changing an interface. Use receipts to distinguish a proposed candidate from the active last-good definition.",
            "DaltaLorAgentStartV3Component" => "Current entry point. Save the GH file, press Generate Agent Start Prompt, copy the complete prompt into an external agent. The project root is derived from that saved file. How to Start and Agent Start Prompt are readable companion panels. Right-click the black title bar for layout defaults; those affect new Stations unless an explicit existing-layout action is selected. It does not launch a paid model, install an agent or start model generation automatically.",
            "DaltaLorAgentStartV2Component" or "DaltaLorAgentStartComponent" => "Historical Agent Start retained for saved documents. Prefer the current Agent Start for new work. Its output identifies the saved document's project; do not copy an old project path into a new job.",
            "DaltaLorStructuredBakeComponent" => "Connect Scene Layers, choose Project Layer, then explicitly press Bake Now. One transaction creates real Rhino objects, semantic sublayers and materials. Offset X/Y/Z translate only baked copies in model units. A nonempty Variant Name gives separate replacement ownership; different variants remain, and Replace Previous updates only the same named variant. Empty name preserves original replacement behavior. Label Variant adds one text label in the same transaction (empty name uses Project Layer). Slider/name changes never bake. Busy Rhino may defer one requested Bake; pending/error is not success. Undo/Redo applies to the bake, including its label.",
            "DaltaLorSceneLayersComponent" => "Collects geometry into named semantic material channels for Structured Bake. Rename inputs to meaningful component families; keep differing display styles in separate channels. It does not bake or draw a duplicate preview. Data containers preserve packages and geometry. Follow SCENE_BAKE_PREPARATION.md for wiring and Hidden/Faint conventions.",
            "DaltaLorBakeToRhinoComponent" => "Simple explicit Bake of connected geometry to one configured layer/material. Optional existing local texture follows the documented Bake contract. It is not a live synchronization: a button requests a Bake; changing inputs alone does not. Structured Bake is the multi-channel alternative.",
            "DaltaLorSaveRhinoViewportComponent" => "Saves the current Rhino view and its matching rendering request into the project. Frame the view first; Save Now captures it. Rhino Only determines whether GH preview is included. Rendering is a separate requested action by an external image-capable agent. Successful generation must be followed by verified project import; a source cache path is not a completed import.",
            "DaltaLorRhinoActionsComponent" => "Performs only the supported typed view/navigation actions when Run Now is pressed. It is not a general Rhino command interpreter. Use to frame existing geometry, not to alter model topology.",
            "DaltaLorSettingsComponent" => "Optional context controls for graph/parameter scope and automatic/manual mirror updates. Defaults suit normal work. Manual refresh must precede plans that depend on current context. These settings do not grant additional file or network rights.",
            "DaltaLorAgentCommunicationComponent" => "Hidden compatibility component for agent-neutral Markdown request/response files in agent/mailbox/inbox and outbox. Send creates a correlated request; a separate agent writes its matching response. manual_files is the standard, ACP is an optional separately available transport. Unlike Ollama Chat this is a file exchange. No embedded provider credentials; unavailable channels do not silently fall back.",
            "DaltaLorAiStationComponent" => "Hidden compatibility Station with optional agent communication. Geometry remains governed by parser, compiler, current source and reload checks. Prefer Geometry Station plus Agent Start for new workflows. A proposed agent answer is not proof of activated geometry.",
            "DaltaLorWhisperTranscriptionComponent" => "Optional local audio transcription. Requires the separately prepared local Whisper runtime and selected audio input. It does not install models or use a cloud transcription API. Read status for missing local dependencies; transcription is text, not a modeling instruction until the user adopts it.",
            "DaltaLorSoulComponent" => "Selects the agent's communication/working profile within the project. It changes guidance, not geometry, credentials, model choice or security boundaries. Preserve personal guidance and distinguish profile choice from a new modeling request.",
            "DaltaLorBackupComponent" => "Explicit project backup interface. Read the documented scope and result path: a project backup is not a Windows/Rhino/agent-account backup. Existing saved bytes and restore receipts matter; do not treat a requested backup as completed without a result.",
            "DaltaLorProjectVisionComponent" => "Reads/maintains the project vision as agent-editable project text. Vision is design intent, not executed geometry. Work out a concept here before a geometry build when desired; retain the user's existing text.",
            "DaltaLorProjectParametersComponent" => "Publishes shared project parameters for Stations. Shared source identity matters: references reuse one value instead of making independent copies. Use local Station controls for details and keep derived values out of the main design controls.",
            "DaltaLorProjectControlComponent" => "Project-level control entry for the saved GH document. Read its ports and Guide for explicit operations; refreshing project state is not permission to change unrelated Stations or execute a Bake.",
            "DaltaLorProjectSnapshotComponent" => "Creates an explicitly requested saved project snapshot. Snapshot data is distinct from an always-current view; inspect its identity and saved values before using it for comparisons or restoration.",
            "DaltaLorProjectSnapshotRestoreComponent" => "Restores a selected project snapshot through the existing restore checks. Restoration can change managed values: verify the intended snapshot and result, preserve unrelated data, and never infer success merely from a path.",
            "DaltaLorProjectVariantsComponent" => "Works with saved project parameter variants. These are design-state variants, distinct from the placement offsets and named copies produced by Structured Bake. Read the selected variant and status before applying changes.",
            "DaltaLorAllSlidersComponent" => "Provides a project overview of slider/control values. Use for discovery and inspection; it is not a second canonical copy of every value. Follow the parameter mirror's current identities and timestamps.",
            "DaltaLorStationSlidersComponent" => "Provides the controls associated with a Station. Main controls may have synchronized front and local views; secondary details remain local. Inspect the source binding before changing shared values.",
            "DaltaLorSliderGroupComponent" => "Groups related parameter controls for readable operation and saved variants. Group membership and canonical source identity must remain consistent; do not regroup unrelated controls merely for appearance.",
            "DaltaLorSliderBackupComponent" or "DaltaLorSliderBackupV2Component" => "Slider-family backup/restore support. Preserve canonical bindings and inspect the selected backup's scope. This saves parameter states, not a complete Rhino model or external agent configuration.",
            _ => "Use the registered inputs/outputs below and the component's status/Guide. This reference is generated from the installed type; dynamic or contextual capabilities must be confirmed from current project data.",
        };

        /// <summary>
        /// Null becomes an empty cell, pipes are escaped, carriage returns dropped and line feeds
        /// turned into spaces. For example, "a|b\r\nc" becomes "a\|b c".
        /// </summary>
        internal static string EscapeTableCell(string? s) => (s ?? "").Replace("|", "\\|").Replace("\r", "").Replace("\n", " ");
    }
}
