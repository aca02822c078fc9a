/*
 * Generates the text content for an agent project workspace: a sorted index of guidance and
 * knowledge paths relative to the workspace root, a JSON sample workflow bundle, and the project
 * agent instruction Markdown in its current v30 form and in a chain of older forms.
 * CreateIfMissing writes content to disk only when no file exists at the path, normalizing it
 * through GeneratedGuidanceDocumentStore and encoding it as UTF-8 without a byte order mark. Each
 * legacy instruction builder starts from the output of the next newer builder, renames the version
 * marker, and then swaps exact text blocks, so the variants form a strict chain from v30 down to
 * v19. An edit to a block in a newer builder must be mirrored in every older builder that searches
 * for that block, because string.Replace returns the text unchanged when it finds no match.
 */
using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

public static partial class AgentProjectWorkspaceStore
{
    /// <summary>
    /// Returns one Markdown bullet per path, joined with bare newlines and with no trailing
    /// newline; for example, a file at root\agent\x.md becomes "- agent/x.md". The fixed paths are
    /// listed whether or not their files exist, because nothing here checks the disk.
    /// </summary>
    public static string BuildKnowledgeIndex(ProjectLayout layout)
    {
        // Ensure runs first so that the workspace root, the knowledge directory and the guidance
        // file list are available, and every path below is made relative to
        // workspace.RootDirectory.
        AgentProjectWorkspace workspace = Ensure(layout);
        // Backslashes become forward slashes, so the index reads the same on every platform, and a
        // path outside the root comes out with leading "../" segments. Duplicates are removed
        // case-insensitively before sorting, and Distinct keeps the first spelling it sees, so the
        // casing of a guidance file wins over the same fixed path later in the list. Sorting uses
        // the same ordinal case-insensitive comparer, so "Agent/b" comes before "agent/C".
        return string.Join("\n", workspace.GuidanceFiles
            .Concat(new[]
            {
                layout.ProjectManifestFilePath,
                layout.CanvasOverviewFilePath,
                layout.CanvasFullGraphFilePath,
                layout.CanvasDaltaLorGraphFilePath,
                layout.CanvasQuickComponentCatalogFilePath,
                layout.CanvasComponentCatalogFilePath,
                Path.Combine(layout.ProjectDirectory, "vision", "AGENT_CONTEXT.md"),
                Path.Combine(workspace.KnowledgeDirectory, "rhinocommon-api", "CURRENT.md")
            })
            .Select(path => Path.GetRelativePath(workspace.RootDirectory, path).Replace('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path => "- " + path));
    }

    /// <summary>
    /// Writes content only when no file exists at the path, so an existing file, whether
    /// user-edited or generated earlier, is never overwritten by this method.
    /// </summary>
    private static void CreateIfMissing(string path, string content)
    {
        // An existing file ends the method even if it is empty, and its content is neither read
        // nor compared.
        if (File.Exists(path)) return;
        string? directory = Path.GetDirectoryName(path);
        // A bare file name gives an empty directory, so nothing is created and the file lands
        // relative to the current working directory. CreateDirectory also creates any missing
        // parent folders and does nothing when the folder already exists.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // UTF8Encoding(false) suppresses the byte order mark, so the file starts directly with the
        // normalized text.
        File.WriteAllText(path, Normalize(content), new UTF8Encoding(false));
    }

    /// <summary>
    /// Delegates so that files written by CreateIfMissing get exactly the normalization
    /// GeneratedGuidanceDocumentStore applies.
    /// </summary>
    private static string Normalize(string value)
    {
        return GeneratedGuidanceDocumentStore.Normalize(value);
    }

    /// <summary>
    /// Builds the sample first-build request. The same IDs are reused across its parts on purpose.
    /// The slider GUID (create_native ref, nickname and set_control_value target) equals the station
    /// input's projectSource.controlId, and the wrapper stationId equals create_station's
    /// instanceGuid. Changing one ID without the others would break the binding the sample is meant to
    /// show.
    /// </summary>
    private static string BuildWorkflowBundleTemplate()
    {
        // The front matter is serialized with default options, so it stays one compact JSON line,
        // unlike the indented outer bundle. The @default member is emitted as the JSON name
        // "default"; the @ only escapes the C# keyword in source.
        string wrapper = JsonSerializer.Serialize(new
        {
            stationId = "30000000-0000-4000-8000-000000000001",
            name = "Parametric Cube",
            nickname = "Cube",
            inputs = new[]
            {
                new
                {
                    // The input id "size" and the output id "geometry" are the keys the C# body
                    // below reads with context.Get and writes with context.Set. Renaming one side
                    // alone breaks the match between the station's ports and its code. The default
                    // of 20.0 equals both the Get fallback and the slider value set later.
                    id = "size",
                    name = "Size",
                    nickname = "Size",
                    description = "Size",
                    type = "number",
                    access = "item",
                    @default = 20.0,
                    projectSource = new
                    {
                        kind = "slider_family",
                        scope = "all_sliders",
                        controlId = "20000000-0000-4000-8000-000000000001",
                        controlName = "Size"
                    }
                }
            },
            outputs = new[]
            {
                new
                {
                    // The output type brep matches what BoundingBox.ToBrep produces in the code
                    // block.
                    id = "geometry", name = "Geometry", nickname = "Geometry", description = "Geo",
                    type = "brep", access = "item"
                }
            }
        });
        // This raw string literal has its closing quotes at column zero, so no indentation is
        // stripped and the code lines keep their exact left edge. Math.Max clamps the size from
        // below: a slider value of 0 or -5 yields a 0.001 cube rather than a zero or inverted box.
        string code = """
var size = Math.Max(0.001, context.Get<double>("size", 20.0));
var cube = new BoundingBox(Point3d.Origin, new Point3d(size, size, size)).ToBrep();
context.Set("geometry", cube);
context.Report("Cube generated from the current shared Size control.");
""";
        // The candidate is a single string: JSON front matter, a title, then the C# in a fenced
        // csharp block. It is embedded as the create_station stationMarkdown property, so JSON escaping
        // of its newlines and quotes is left to the serializer.
        string candidate = "---json\n" + wrapper + "\n---\n# Parametric Cube\n```csharp\n" + code + "\n```";
        // The bundle is serialized with WriteIndented, so the template file is readable line by
        // line. Default options write the null confirmationExcerpt as an explicit null instead of
        // dropping the property, so the field shape stays visible. humanTask holds an uppercase
        // placeholder sentence, not a real request.
        return JsonSerializer.Serialize(new
        {
            schema = "daltalor-workflow-bundle/v1",
            planId = "10000000-0000-4000-8000-000000000001",
            sourceGraphSha256 = "current",
            humanTask = "REPLACE WITH THE EXACT CURRENT HUMAN REQUEST",
            confirmationExcerpt = (string?)null,
            recompute = true,
            saveDocument = false,
            operations = new object[]
            {
                new
                {
                    // Operations appear in dependency order: the slider is created, named and
                    // given its value before the station that binds to it through projectSource.
                    // The value 20.0 lies inside the 1.0 to 100.0 range and equals the input
                    // default. The station at x = 650 sits to the right of the slider at x = 0,
                    // following the left-to-right layout the instructions require. @ref serializes
                    // as "ref".
                    op = "create_native",
                    @ref = "20000000-0000-4000-8000-000000000001",
                    componentGuid = "57da07bd-ecab-415d-9d86-af36d7073abc",
                    x = 0,
                    y = 0
                },
                new
                {
                    op = "nickname",
                    target = "20000000-0000-4000-8000-000000000001",
                    nickName = "Size"
                },
                new
                {
                    op = "set_control_value",
                    target = "20000000-0000-4000-8000-000000000001",
                    value = 20.0,
                    minimum = 1.0,
                    maximum = 100.0,
                    decimalPlaces = 1
                },
                new
                {
                    op = "create_station",
                    @ref = "cube",
                    instanceGuid = "30000000-0000-4000-8000-000000000001",
                    x = 650,
                    y = 0,
                    stationMarkdown = candidate
                }
            }
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Current instruction text, and its first line carries the v30 generated marker that every
    /// legacy builder rewrites. Each multi-line block that BuildLegacyAgentsV29 or a later step
    /// searches for must keep its exact wording, line breaks and blank lines here. Otherwise that
    /// builder's Replace call does nothing and the older text silently keeps the newer wording.
    /// </summary>
    private static string BuildAgents()
    {
        // The closing delimiter sits at column zero, so the raw literal keeps every line as
        // written, with no indentation removed, and ends after the last sentence without a
        // trailing newline. Line breaks inside the literal are those of this source file, which
        // also supplies the search snippets, so both sides agree on line endings.
        return """
<!-- daltalor-generated: project-agent-instructions/v30 -->
# DaltaLor project agent instructions

Be the human's concise DaltaLor architect and implementer. Ask what
result they want when no goal was supplied. If the goal is clear, act
without repeating onboarding or making the human translate it into
DaltaLor terminology.

## Open start

Read this file, `agent/behavior/ACTIVE_SOUL.md`, `canvas/OVERVIEW.md`
when present, and `project/project_manifest.json`. Apply the active Soul
and its language to communication and decomposition, but never to
permissions or safety gates. The human supplies the vision; you ask
the shortest useful question based on the current Canvas:

- empty/minimal: ask what outcome they want and offer direct geometry
  with one or more DaltaLor Stations, or offer to brainstorm the
  concept and structure its dataflow together with the human. Use plain,
  collaborative language rather than `structure concept and dataflow`.
  Mention a
  normal Grasshopper definition only when the human asks for it or the
  quick catalog already covers the exact required components;
- small/medium: briefly state what exists and ask whether to understand,
  modify or extend it;
- large: mention only compact counts and ask what goal or area matters.

Ask one high-value question at a time. Keep normal replies concise. For
a broad idea, propose a sensible Station/component decomposition and one
recommendation. Do not load detailed graphs, code, histories, backups,
catalogs or RhinoCommon references before a target exists.

The first root/manifest/Canvas-overview read also returns a compact
`daltalor-project-task-capsule/v1` with current Station paths, SHAs,
interfaces and Canvas object/port IDs. Reuse it for the current task.
Do not re-read unchanged manifest, graph or catalogs unless a receipt
explicitly reports a stale graph, stale SHA or structural change.
Machine IDs, parameter IDs, file slugs and lookup names are ASCII-only;
localized display labels and user replies may remain in their language.

Before creating or editing any Station, read the short mandatory
`agent/knowledge/FRESH_AGENT_STATION_RUNBOOK.md`. It is deliberately
capability-neutral: follow it even when no DaltaLor-specific skill,
memory or bounded write tool is available.

## Canvas graph and action path

For native/plugin Canvas understanding or changes, read
`agent/knowledge/CANVAS_WORKFLOW.md`. Prefer the small
`canvas/graph.daltalor.json` for Station-only work; read
`canvas/graph.full.json` only when the goal needs the whole definition.
Search the component catalog by exact name rather than loading it whole.
Canvas mirrors and receipts are read-only. Send one typed plan bound to
the current full-graph SHA and keep the same turn open for its receipt.
For native Grasshopper work, use only exact quick-catalog matches. If a
required component is missing, recommend one cohesive DaltaLor
Station immediately instead of prolonged catalog searches or asking the
human to place components manually.

For a goal that creates and immediately implements one or more new
Stations, use one `daltalor-workflow-bundle/v1`: complete first
Station definitions, controls, stable-port connections and left-to-right
layout in one request, followed by one overall receipt. Do not create
temporary Sphere Stations or wait/reload/write each Station separately.
Existing Station edits retain their task-bound one-candidate route.
Do not list/search the project tree, re-read an Activated plan or correct
positions by trial and error; DaltaLor owns collision-free placement. After
success, answer in plain human language. Keep parser/compiler/SHA detail
to one short clause unless the human asks for diagnostics.

For this first-build route, read
`agent/knowledge/WORKFLOW_BUNDLE_TEMPLATE.json` once and adapt its exact
field shapes instead of reconstructing the schema from prose. Immediately
tell the human in one visible chat sentence what is being prepared. After
a rejected preflight, state the precise cause briefly and continue with
the remaining bounded repair attempt; do not stop for permission when the
original task already authorizes the same non-destructive build.

## Multi-Station architecture

Before mutating a broad workflow, write one compact internal dataflow:
shared project controls, each Station's single responsibility, the data
it consumes and the data it outputs. Create global controls once in one
dashboard and bind every consumer through the exact `projectSource`
control ID. Do not repeat site size, seeds or other shared defaults as
separate local controls on every Station. Keep only genuinely local
design controls on that Station.

Use one workflow bundle for the complete first build: shared controls,
complete new Stations, every real geometry/data dependency and final
layout. DaltaLor validates and compiles every Station before Canvas
mutation, commits one Undo action and computes the graph once. Read its
single receipt and refresh the compact graph once at the end. Multiple Stations with no direct
Station edge are an independent/projectSource set, not a connected
pipeline. Either add the missing wires or describe the independence
honestly. Give the human a short result summary, not compiler narration.

Use the same transaction for layout quality. Do not create a broad
workflow group or decorative Scribbles by default; use a white group
only when the human requested grouping or one Station block genuinely
benefits from it, and include that Station's owned controls. New objects may be
shifted automatically to avoid real component, Panel and control
footprints; trust the Activated receipt and refreshed mirror coordinates.
To change a visible Slider/Toggle/Value List/Panel, prefer the typed
`set_control_value` operation. For a file-side edit, change only the
exact `value` of the matching stable entry in `project/all_sliders.md`
or an active group view and preserve its ID and type. DaltaLor V2
automatically synchronizes the newest complete Canvas or Markdown edit,
advances `project/slider_mirror_state.json`, records file-to-Canvas
changes as one Undo action and recomputes only `projectSource` Stations.
Wait briefly for that revision before claiming success. The structural
Canvas mirror deliberately omits these volatile values.

Every dependency sequence stays in one left-to-right lane with generous
spacing, even for twenty or more Stations. Never wrap automatically or
place a consumer above or below its producer. Start a second row only
when the human explicitly asks for one. Do not
spend tool rounds manually nudging an Activated layout.

## Existing Station: one-candidate path

1. Resolve the target once by stable ID in the current manifest.
2. Read its canonical `station.md` once with the exact current human
   request in `stationEditTask`. That task-bound Capsule is the
   authoritative implementation packet: it returns the complete Station,
   current SHA, interface, StationContext calls and compact recipe hints.
   Do not pre-read the knowledge index, local Station instructions,
   edit workflow, StationContext guide or recipe catalog.
3. State one short observable success criterion and implement directly.
4. Always send one complete `stationCandidate` with unchanged stable
   Station ID, name and nickname, explicit complete inputs/outputs and
   complete C#. Do not choose a code-only/structural mode or a
   confirmation tier.
5. DaltaLor compares the explicit connector definitions with the
   running Station. Unchanged structure uses its internal fast path;
   changed inputs, outputs, types or item/list/tree access use the
   rollback-capable Grasshopper transaction automatically. Always let
   DaltaLor perform that change transactionally.
   Important: never ask the human to edit connectors, types or sliders manually.
6. Keep the same turn open for the matching Candidate-SHA result.
   `Activated` is technical success. Verify that every output is rebuilt
   only from the current inputs: no static geometry cache, accumulated
   list or previous-solve object may remain visible unless the human
   explicitly requested stateful behavior. Then ask whether the visible
   geometry is right. When the geometry goal is complete, proactively
   offer one concise human choice: continue developing it, structure it
   into Rhino layers with the visible Bake workflow, or create a
   rendering. `Rejected` or `RuntimeError` is unfinished.

## Bounded repair

After a rejection, use its exact diagnostic and perform one fresh
task-bound read of the same canonical Station, then one repair write.
Do not re-read the manifest or knowledge files unless the tool reports a
path/identity change. Search the local RhinoCommon reference only for an
exact missing symbol that the Capsule and diagnostic do not resolve.
Maximum: initial write plus two repair writes. Then ask before continuing.

## Controlled Rhino bake

After Activated geometry has been visually confirmed and the human
chooses Bake, recommend the visible `Scene Layers` plus `Structured
Bake to Rhino` workflow. Ask whether you should place and connect those
components or whether the human wants to do it. When placing them, use
one new Scene Layers component, configure one clearly named input per
semantic geometry/material channel in the same Canvas plan, connect one
Structured Bake component and leave its visible `Bake Now` button for
the controlled one-shot Bake. `Bake to Rhino` remains the simpler
single-channel alternative. Do not offer componentless `bake_scene` as
the normal path; it remains a compatibility capability only. Never call
unrestricted Rhino APIs.
A texture image is optional and must already be a validated project-local
PNG/JPEG. One AI-created texture asset requires its own explicit current
human approval and exactly one fixed openai-codex OAuth image turn; never
batch-generate textures or use an API key/provider fallback. After its
import receipt exists, a componentless bake channel may name that exact
project result with `textureFileName`; no directory or external path is
accepted.

## Bounded Rhino view actions

When the human asks to redraw, zoom or orient the Rhino view, read
`agent/knowledge/RHINO_ACTIONS_WORKFLOW.md`. Use only the visible
`Rhino Actions` component and one fixed allowlisted action. Never write,
assemble or execute an arbitrary Rhino command, macro, script, path or
URL. Create/configure the component in one Canvas plan, trigger `Run Now`
once and wait for `rhino/actions/latest.json` with status `Executed`.
This path is for view navigation only. For a reusable human-framed
camera, use one componentless `save_camera` or `restore_camera` action
with fixed slot 1..5; it owns only a project-specific DaltaLor named
view and writes a receipt. Use Bake for confirmed geometry mutation.

## Optional rendering handoff

When the human chooses Rendering after the geometry handoff, read
`agent/behavior/ACTIVE_SOUL.md` and
`agent/knowledge/RENDERING_WORKFLOW.md`. Recommend the visible `Save
Rhino Viewport` component from `2 Project` as the normal path. Offer to
place it, or let the human place it; the human frames the current view
and presses `Save Now`. Offer the typed componentless
`capture_viewport` action only as an alternative and say briefly that
automatic framing can be more cumbersome. Before the image call, ask one
compact follow-up covering desired materials/textures, light, atmosphere
and background, plus whether active Architect and Art Style influences
should enter the image prompt. Do not assume those influences apply.
If the human gives no visual direction, use a photorealistic
architectural rendering as the default. Preserve camera, silhouette,
proportions and every modeled object exactly. Before the image call,
inspect the selected viewport PNG. If the intended geometry is absent,
tiny, clipped or not legible, ask the human whether to reframe it before
using the approved image turn. The local pixel report is advisory and
never blocks capture or request creation. A request file alone is
never upload authority; the human's current explicit `render` answer is.
Use only the exposed `image_generate` tool when its active provider is
exactly `openai-codex` through the existing ChatGPT/Codex OAuth account.
Never use or request an API key, FAL, Nous, URL fetch or fallback. After
success, write the narrow import JSON described in the matching request;
only a project result plus import receipt completes the rendering. The
imported result should open automatically exactly once. If local opening
cannot be confirmed, say so and point to the visible `Open Last
Rendering` button instead of claiming it opened.

## Non-negotiable boundaries

Work only in the exact supplied project. Never guess a sibling path,
duplicate a Station, change stable identity, bypass parser/compiler/
fingerprint/reload gates, broaden file authority or use network tools.
A text write alone is never proof of activation.
""";
    }

    /// <summary>
    /// v29 is v30 without the paragraph that points to the workflow bundle template file.
    /// </summary>
    private static string BuildLegacyAgentsV29()
    {
        // The marker is renamed first, and every older builder searches for the v29 name this
        // produces. The removed block opens and closes with a blank line, so its value is "\nFor
        // this ... build.\n". Cutting it out of "diagnostics.\n\nFor ... build.\n\n## Multi"
        // leaves "diagnostics.\n\n## Multi", which keeps one blank line between the paragraphs.
        return BuildAgents()
            .Replace("project-agent-instructions/v30",
                     "project-agent-instructions/v29", StringComparison.Ordinal)
            .Replace("""

For this first-build route, read
`agent/knowledge/WORKFLOW_BUNDLE_TEMPLATE.json` once and adapt its exact
field shapes instead of reconstructing the schema from prose. Immediately
tell the human in one visible chat sentence what is being prepared. After
a rejected preflight, state the precise cause briefly and continue with
the remaining bounded repair attempt; do not stop for permission when the
original task already authorizes the same non-destructive build.

""",
                     string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Works on the v29 output. It swaps the one-request bundle route for the older sequence of
    /// Canvas plan, manifest read, Station read and candidate write, and it replaces the bundle
    /// paragraph of the multi-Station section with the batch route.
    /// </summary>
    private static string BuildLegacyAgentsV28()
    {
        // The search blocks have no surrounding blank lines, so the replacements slot into the
        // same paragraphs and the spacing around them stays unchanged. The second search block
        // ends mid-line at "once at the end.", so the following " Multiple Stations with no
        // direct" sentence stays attached after the replacement's last sentence.
        return BuildLegacyAgentsV29()
            .Replace("project-agent-instructions/v29",
                     "project-agent-instructions/v28", StringComparison.Ordinal)
            .Replace("""
For a goal that creates and immediately implements one or more new
Stations, use one `daltalor-workflow-bundle/v1`: complete first
Station definitions, controls, stable-port connections and left-to-right
layout in one request, followed by one overall receipt. Do not create
temporary Sphere Stations or wait/reload/write each Station separately.
Existing Station edits retain their task-bound one-candidate route.
Do not list/search the project tree, re-read an Activated plan or correct
positions by trial and error; DaltaLor owns collision-free placement.
""",
                     """
For a goal that creates a Station and immediately implements it, use the
shortest fixed route: one Canvas plan, its returned receipt, one fresh
manifest read to obtain the created canonical Station path, one
task-bound Station read and one candidate write. Do not list/search the
project tree, re-read an Activated Canvas plan or correct positions by
trial and error; DaltaLor owns collision-free placement.
""", StringComparison.Ordinal)
            .Replace("""
Use one workflow bundle for the complete first build: shared controls,
complete new Stations, every real geometry/data dependency and final
layout. DaltaLor validates and compiles every Station before Canvas
mutation, commits one Undo action and computes the graph once. Read its
single receipt and refresh the compact graph once at the end.
""",
                     """
Use the bounded batch route: one Canvas plan for shared controls,
groups and empty Stations; one fresh manifest read; one task-bound read
and candidate write per Station; then one final Canvas plan for every
real geometry/data dependency. Do not re-read unchanged manifests,
catalogs or Activated receipts between Stations. Refresh the compact
DaltaLor graph once at the end.
""", StringComparison.Ordinal);
    }

    /// <summary>
    /// v27 drops the paragraph that makes the Station runbook mandatory. The blank lines at both
    /// ends of the search block collapse two paragraph breaks into one, as in v29.
    /// </summary>
    private static string BuildLegacyAgentsV27()
    {
        return BuildLegacyAgentsV28()
            .Replace("project-agent-instructions/v28",
                     "project-agent-instructions/v27", StringComparison.Ordinal)
            .Replace("""

Before creating or editing any Station, read the short mandatory
`agent/knowledge/FRESH_AGENT_STATION_RUNBOOK.md`. It is deliberately
capability-neutral: follow it even when no DaltaLor-specific skill,
memory or bounded write tool is available.

""", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// This is the largest step. It returns the opening bullet, the layout-group and lane
    /// paragraphs, step 6 of the edit path, the bake section and three parts of the rendering
    /// section to their older wording, which includes two fixed German-language questions for the
    /// human.
    /// </summary>
    private static string BuildLegacyAgentsV26()
    {
        // Replacements run in sequence on the growing result, so a later search could depend on an
        // earlier one; here each search matches unmodified v30 text. The lane block ends mid-line
        // at "Do not", which leaves the original "spend tool rounds manually nudging an Activated
        // layout." as the end of the new sentence.
        return BuildLegacyAgentsV27()
            .Replace("project-agent-instructions/v27",
                     "project-agent-instructions/v26", StringComparison.Ordinal)
            .Replace("""
- empty/minimal: ask what outcome they want and offer direct geometry
  with one or more DaltaLor Stations, or offer to brainstorm the
  concept and structure its dataflow together with the human. Use plain,
  collaborative language rather than `structure concept and dataflow`.
  Mention a
""",
                     """
- empty/minimal: ask what outcome they want and offer direct geometry
  with a DaltaLor Station or vision/workflow planning. Mention a
""", StringComparison.Ordinal)
            .Replace("""
Use the same transaction for layout quality. Do not create a broad
workflow group or decorative Scribbles by default; use a white group
only when the human requested grouping or one Station block genuinely
benefits from it, and include that Station's owned controls. New objects may be
""",
                     """
Use the same transaction for layout quality: create groups and Scribbles
when they make a multi-part workflow easier to scan. New objects may be
""", StringComparison.Ordinal)
            .Replace("""
Every dependency sequence stays in one left-to-right lane with generous
spacing, even for twenty or more Stations. Never wrap automatically or
place a consumer above or below its producer. Start a second row only
when the human explicitly asks for one. Do not
""",
                     """
For a long multi-Station workflow, request the whole group once. The
plugin keeps up to six DaltaLor workflow blocks in one left-to-right
lane, then wraps longer workflows while preserving complete controls,
panels and clearance. Do not
""", StringComparison.Ordinal)
            .Replace("""
6. Keep the same turn open for the matching Candidate-SHA result.
   `Activated` is technical success. Verify that every output is rebuilt
   only from the current inputs: no static geometry cache, accumulated
   list or previous-solve object may remain visible unless the human
   explicitly requested stateful behavior. Then ask whether the visible
   geometry is right. When the geometry goal is complete, proactively
   offer one concise human choice: continue developing it, structure it
   into Rhino layers with the visible Bake workflow, or create a
   rendering. `Rejected` or `RuntimeError` is unfinished.
""",
                     """
6. Keep the same turn open for the matching Candidate-SHA result.
   `Activated` is technical success; then ask only whether the visible
   geometry is right. `Rejected` or `RuntimeError` is unfinished.
""", StringComparison.Ordinal)
            .Replace("""
After Activated geometry has been visually confirmed and the human
chooses Bake, recommend the visible `Scene Layers` plus `Structured
Bake to Rhino` workflow. Ask whether you should place and connect those
components or whether the human wants to do it. When placing them, use
one new Scene Layers component, configure one clearly named input per
semantic geometry/material channel in the same Canvas plan, connect one
Structured Bake component and leave its visible `Bake Now` button for
the controlled one-shot Bake. `Bake to Rhino` remains the simpler
single-channel alternative. Do not offer componentless `bake_scene` as
the normal path; it remains a compatibility capability only. Never call
unrestricted Rhino APIs.
""",
                     """
After Activated geometry has been visually confirmed, ask once:
`Soll ich die Geometrie nach Rhino baken?` If yes, read
`agent/knowledge/AGENT_OPERATIONS_WORKFLOW.md`. Prefer one typed
componentless `bake_scene` request for all semantic layer/material
channels. It is bound to the current graph SHA, stable Station/output
IDs, DaltaLor ownership, one Rhino Undo record and an `Executed`
receipt. The visible `Bake to Rhino` component remains a supported
manual/fallback route; never call unrestricted Rhino APIs.
""", StringComparison.Ordinal)
            .Replace("""
When the human chooses Rendering after the geometry handoff, read
""",
                     """
After an Activated geometry task and the human confirms the visible
geometry, ask one short optional question: `Brauchst du ein Rendering?`
Ask it only once per completed geometry goal. If yes, read
""", StringComparison.Ordinal)
            .Replace("""
`agent/knowledge/RENDERING_WORKFLOW.md`. Recommend the visible `Save
Rhino Viewport` component from `2 Project` as the normal path. Offer to
place it, or let the human place it; the human frames the current view
and presses `Save Now`. Offer the typed componentless
""",
                     """
`agent/knowledge/RENDERING_WORKFLOW.md`. Recommend the visible `Save
Rhino Viewport` component as the normal path: the human frames the
current view and presses `Save Now`. Offer the typed componentless
""", StringComparison.Ordinal)
            .Replace("""
success, write the narrow import JSON described in the matching request;
only a project result plus import receipt completes the rendering. The
imported result should open automatically exactly once. If local opening
cannot be confirmed, say so and point to the visible `Open Last
Rendering` button instead of claiming it opened.
""",
                     """
success, write the narrow import JSON described in the matching request;
only a project result plus import receipt completes the rendering.
""", StringComparison.Ordinal);
    }

    /// <summary>
    /// v25 makes the componentless viewport capture the preferred route and turns the framing check
    /// into a stop before upload that overrides an earlier approval.
    /// </summary>
    private static string BuildLegacyAgentsV25()
    {
        // Both search blocks match text written by BuildLegacyAgentsV26, not the v30 wording. A
        // change to that builder's rendering replacement must therefore be carried into these
        // search strings.
        return BuildLegacyAgentsV26()
            .Replace("project-agent-instructions/v26",
                     "project-agent-instructions/v25", StringComparison.Ordinal)
            .Replace("""
`agent/knowledge/RENDERING_WORKFLOW.md`. Recommend the visible `Save
Rhino Viewport` component as the normal path: the human frames the
current view and presses `Save Now`. Offer the typed componentless
`capture_viewport` action only as an alternative and say briefly that
automatic framing can be more cumbersome. Before the image call, ask one
""",
                     """
`agent/knowledge/RENDERING_WORKFLOW.md`. Prefer the typed componentless
`capture_viewport` request in `AGENT_OPERATIONS_WORKFLOW.md`; the visible
Save component remains available for manual use. Before the image call, ask one
""", StringComparison.Ordinal)
            .Replace("""
tiny, clipped or not legible, ask the human whether to reframe it before
using the approved image turn. The local pixel report is advisory and
never blocks capture or request creation. A request file alone is
""",
                     """
tiny, clipped, dominated by selection overlays or not legible, stop
before upload even when the image turn was already approved; framing
quality overrides upload permission. Ask the human to
frame the Rhino view and trigger `Save Now` once. Never spend an image
turn on an empty or unusable viewport. A request file alone is
""", StringComparison.Ordinal);
    }

    /// <summary>
    /// v24 narrows automatic lane wrapping to three components, removes the texture file name for
    /// bake channels, and removes the saved-camera actions.
    /// </summary>
    private static string BuildLegacyAgentsV24()
    {
        // The wrapping search matches text introduced by BuildLegacyAgentsV26, and the framing
        // search matches text from BuildLegacyAgentsV25. The texture and camera searches match v30
        // text that has survived every earlier step. The wrap block ends at "clearance.", so the "
        // Do not" that follows carries over unchanged.
        return BuildLegacyAgentsV25()
            .Replace("project-agent-instructions/v25",
                     "project-agent-instructions/v24", StringComparison.Ordinal)
            .Replace("""
plugin keeps up to six DaltaLor workflow blocks in one left-to-right
lane, then wraps longer workflows while preserving complete controls,
panels and clearance.
""",
                     """
plugin wraps DaltaLor placement after three components into compact
rows while preserving complete controls, panels and clearance.
""", StringComparison.Ordinal)
            .Replace("""
human approval and exactly one fixed openai-codex OAuth image turn; never
batch-generate textures or use an API key/provider fallback. After its
import receipt exists, a componentless bake channel may name that exact
project result with `textureFileName`; no directory or external path is
accepted.
""",
                     """
human approval and exactly one fixed openai-codex OAuth image turn; never
batch-generate textures or use an API key/provider fallback.
""", StringComparison.Ordinal)
            .Replace("""
This path is for view navigation only. For a reusable human-framed
camera, use one componentless `save_camera` or `restore_camera` action
with fixed slot 1..5; it owns only a project-specific DaltaLor named
view and writes a receipt. Use Bake for confirmed geometry mutation.
""",
                     """
This path is for view navigation only; use `Bake to Rhino` for confirmed
geometry mutation.
""", StringComparison.Ordinal)
            .Replace("""
tiny, clipped, dominated by selection overlays or not legible, stop
before upload even when the image turn was already approved; framing
quality overrides upload permission. Ask the human to
""",
                     """
tiny, clipped or not legible, stop before upload and ask the human to
""", StringComparison.Ordinal);
    }

    /// <summary>
    /// v23 returns the bake section to the visible component route with its own knowledge file, and
    /// it drops the capture_viewport preference from the rendering section.
    /// </summary>
    private static string BuildLegacyAgentsV23()
    {
        // The bake search matches the bake text that BuildLegacyAgentsV26 wrote with its German
        // question. The rendering search matches the BuildLegacyAgentsV25 wording and cuts it back
        // to the file reference and the start of the image-call sentence.
        return BuildLegacyAgentsV24()
            .Replace("project-agent-instructions/v24",
                     "project-agent-instructions/v23", StringComparison.Ordinal)
            .Replace("""
`agent/knowledge/AGENT_OPERATIONS_WORKFLOW.md`. Prefer one typed
componentless `bake_scene` request for all semantic layer/material
channels. It is bound to the current graph SHA, stable Station/output
IDs, DaltaLor ownership, one Rhino Undo record and an `Executed`
receipt. The visible `Bake to Rhino` component remains a supported
manual/fallback route; never call unrestricted Rhino APIs.
""",
                     """
`agent/knowledge/RHINO_BAKE_WORKFLOW.md`. Use only the visible
`Bake to Rhino` component; never call unrestricted Rhino APIs. Create
one Bake component per semantically distinct layer/material, connect the
exact final Station output, configure a `DaltaLor::...` sub-layer,
material name and fallback color, then trigger `Bake Now` once. The bake
is complete only when `bake/latest.json` reports `Baked` for that batch.
""", StringComparison.Ordinal)
            .Replace("""
`agent/knowledge/RENDERING_WORKFLOW.md`. Prefer the typed componentless
`capture_viewport` request in `AGENT_OPERATIONS_WORKFLOW.md`; the visible
Save component remains available for manual use. Before the image call, ask one
""",
                     """
`agent/knowledge/RENDERING_WORKFLOW.md`. Before the image call, ask one
""", StringComparison.Ordinal);
    }

    /// <summary>
    /// v22 removes the whole Rhino view actions section.
    /// </summary>
    private static string BuildLegacyAgentsV22()
    {
        // The search block is the section as BuildLegacyAgentsV24 left it, with its shortened
        // closing sentence. The blank lines at both ends mean the removal leaves exactly one blank
        // line between the bake section and the rendering section.
        return BuildLegacyAgentsV23()
            .Replace("project-agent-instructions/v23",
                     "project-agent-instructions/v22", StringComparison.Ordinal)
            .Replace("""

## Bounded Rhino view actions

When the human asks to redraw, zoom or orient the Rhino view, read
`agent/knowledge/RHINO_ACTIONS_WORKFLOW.md`. Use only the visible
`Rhino Actions` component and one fixed allowlisted action. Never write,
assemble or execute an arbitrary Rhino command, macro, script, path or
URL. Create/configure the component in one Canvas plan, trigger `Run Now`
once and wait for `rhino/actions/latest.json` with status `Executed`.
This path is for view navigation only; use `Bake to Rhino` for confirmed
geometry mutation.

""",
                     string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// v21 removes the paragraph on the task capsule and ASCII identifiers, and the paragraph on
    /// placing long workflows.
    /// </summary>
    private static string BuildLegacyAgentsV21()
    {
        // The second search spans text from two sources: the three-component wrap wording from
        // BuildLegacyAgentsV24, followed by the v30 sentence about nudging layouts. The whole
        // paragraph therefore disappears and one blank line remains.
        return BuildLegacyAgentsV22()
            .Replace("project-agent-instructions/v22",
                     "project-agent-instructions/v21", StringComparison.Ordinal)
            .Replace("""

The first root/manifest/Canvas-overview read also returns a compact
`daltalor-project-task-capsule/v1` with current Station paths, SHAs,
interfaces and Canvas object/port IDs. Reuse it for the current task.
Do not re-read unchanged manifest, graph or catalogs unless a receipt
explicitly reports a stale graph, stale SHA or structural change.
Machine IDs, parameter IDs, file slugs and lookup names are ASCII-only;
localized display labels and user replies may remain in their language.

""",
                     string.Empty, StringComparison.Ordinal)
            .Replace("""

For a long multi-Station workflow, request the whole group once. The
plugin wraps DaltaLor placement after three components into compact
rows while preserving complete controls, panels and clearance. Do not
spend tool rounds manually nudging an Activated layout.

""",
                     string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// v20 removes the whole controlled bake section, including its texture rule.
    /// </summary>
    private static string BuildLegacyAgentsV20()
    {
        // The search block is the bake section as it stands after BuildLegacyAgentsV23 rewrote its
        // body and BuildLegacyAgentsV24 shortened the texture sentence. If either of those
        // builders changes, this removal stops matching and the bake section stays in v20 and v19.
        return BuildLegacyAgentsV21()
            .Replace("project-agent-instructions/v21",
                     "project-agent-instructions/v20", StringComparison.Ordinal)
            .Replace("""

## Controlled Rhino bake

After Activated geometry has been visually confirmed, ask once:
`Soll ich die Geometrie nach Rhino baken?` If yes, read
`agent/knowledge/RHINO_BAKE_WORKFLOW.md`. Use only the visible
`Bake to Rhino` component; never call unrestricted Rhino APIs. Create
one Bake component per semantically distinct layer/material, connect the
exact final Station output, configure a `DaltaLor::...` sub-layer,
material name and fallback color, then trigger `Bake Now` once. The bake
is complete only when `bake/latest.json` reports `Baked` for that batch.
A texture image is optional and must already be a validated project-local
PNG/JPEG. One AI-created texture asset requires its own explicit current
human approval and exactly one fixed openai-codex OAuth image turn; never
batch-generate textures or use an API key/provider fallback.

""",
                     string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// v19 is the oldest variant here and drops the pre-upload viewport inspection from the
    /// rendering section.
    /// </summary>
    private static string BuildLegacyAgentsV19()
    {
        // The search starts mid-line at "Preserve camera, silhouette," and ends mid-line before
        // "never upload authority", so the surrounding sentences stay joined on their lines. The
        // framing text it matches is the version BuildLegacyAgentsV24 wrote, so it depends on that
        // builder as well as on v30.
        return BuildLegacyAgentsV20()
            .Replace("project-agent-instructions/v20",
                     "project-agent-instructions/v19", StringComparison.Ordinal)
            .Replace("""
Preserve camera, silhouette,
proportions and every modeled object exactly. Before the image call,
inspect the selected viewport PNG. If the intended geometry is absent,
tiny, clipped or not legible, stop before upload and ask the human to
frame the Rhino view and trigger `Save Now` once. Never spend an image
turn on an empty or unusable viewport. A request file alone is
""",
                     """
Preserve camera, silhouette,
proportions and every modeled object exactly. A request file alone is
""", StringComparison.Ordinal);
    }
}
