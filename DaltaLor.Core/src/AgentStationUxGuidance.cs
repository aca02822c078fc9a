/*
 * Produces the guide texts an agent reads by upgrading older copies with exact ordinal string
 * replacements and appended paragraphs. FirstBuild, Canvas and Components each take a previously
 * produced text, swap its version marker and rewrite or extend fixed passages. The scene-bake
 * guide is a chain: the v1 constant feeds V2, and each later property starts from the one before
 * it. SceneBakePreparation is V7 passed through CadReferenceGuidance.Bake, and V7 is V6 passed
 * through LayoutImageGuidance.Bake. Every replacement needs the old passage to match exactly,
 * including its \n line breaks; otherwise string.Replace leaves that passage unchanged and nothing
 * reports it.
 */
using System;

namespace DaltaLor.Core;

/// <summary>
/// Compact, host-verified Station expectations. Put detailed edit evidence in a Task Capsule request
/// or Agent Error, not in this small bundle guide.
/// </summary>
public static class AgentStationUxGuidance
{
    /// <summary>
    /// Base text of the bake chain, carrying the scene-bake-preparation/v1 marker that V2 rewrites.
    /// Later stages search it for exact fragments: the scene example JSON, the generous-gaps
    /// sentence and the addedConnections sentence. Rewording any of these here silently disables
    /// the matching replacement downstream.
    /// </summary>
    public const string LegacySceneBakePreparation = """
<!-- daltalor-generated: scene-bake-preparation/v1 -->
# Prepare visible Bake, never execute it automatically

After the LAST Station of a new scene, normally add this pair once. Skip if
declined, already present, or a tiny point/curve sketch does not benefit.
Separate daltalor-workflow-bundle/v1 WITHOUT workflowStep, not another
progressive Station. Use exact current full-graph SHA and createdAtUtc. Never
reconfigure/replace an existing collector. No preview duplication.

Reuse current capsule/full graph SHA. One plan: create collector, configure
channels BEFORE connecting, create Structured Bake, connect sources and Scene.
These installed own components have fixed verified identities/ports:
- Scene Layers: ACBC2903-9F65-4E0C-9865-0F5E09194AFB; Scene output index 0.
- Structured Bake: F37184F2-A0E2-43A7-B0B1-C86EE42A7F2B; Scene input index 0.
- Collector inputs follow configure_scene_layers channelNames order (0..N-1).
No discovery placement/read/rewire cycle for this known pair.

Operations example (replace coordinates and source ID/port with actual evidence):
```json
[
  {"op":"create_native","ref":"scene","componentGuid":"ACBC2903-9F65-4E0C-9865-0F5E09194AFB","x":5000,"y":300},
  {"op":"configure_scene_layers","target":"scene","channelNames":["Hull","Glass"]},
  {"op":"create_native","ref":"bake","componentGuid":"F37184F2-A0E2-43A7-B0B1-C86EE42A7F2B","x":6200,"y":300},
  {"op":"connect","source":"<actual Station GUID>","sourcePortId":"hull","destination":"scene","destinationInput":0},
  {"op":"connect","source":"<actual Station GUID>","sourcePortId":"glass","destination":"scene","destinationInput":1},
  {"op":"connect","source":"scene","sourceOutput":0,"destination":"bake","destinationInput":0}
]
```
Choose 1..32 unique semantic/material channels, names 1..80 characters.
Include intended visible geometry once, not anchor planes/points or numbers.
For a verified output-container use sourceOutput:0 instead of sourcePortId.
Do not collect a Station AND its container twice. Construction supplies a
visible Bake Now momentary button, initially false. Never press/set it or
call bake_scene; never claim Rhino objects were baked by preparation.
Use generous left-to-right gaps; actual bounds are collision-checked.
Require Activated and expected addedConnections. Explain in the human's language:
"Scene Layers and Structured Bake are connected. Press Bake Now to create
named Rhino layers. I can remove the pair if you do not want it."
Actual Bake operation/explanation: RHINO_BAKE_WORKFLOW.md on demand.
""";

    /// <summary>Upgrade an older copied First Build Card text to the current version.</summary>
    public static string FirstBuild(string previous) =>
        previous.Replace(
                "first-build-card/v5",
                "first-build-card/v6",
                StringComparison.Ordinal)
            .Replace(
                "Host supplies a white group + Scribble between Agent Start UI and Station 1.\n   Add later themes there too, not beside distant Stations.",
                "Host supplies a separate named group + Scribble per Station, normally below\n   it; Agent Start offers stacked groups at file start. No outer umbrella group.",
                StringComparison.Ordinal)
            .Replace(
                "Station-local controls stay local.",
                "Create Station-specific controls with that Station, not all future sliders in step 1.",
                StringComparison.Ordinal)
            .Replace(
                "End briefly; ask whether visible geometry is right. After confirmation offer\ndevelopment, visible structured Bake (Scene Layers + Structured Bake to Rhino)\nor optional rendering. No automatic rendering turn.",
                "After the last Station prepare Scene Layers + Structured Bake to Rhino via\nSCENE_BAKE_PREPARATION.md unless declined/unnecessary for a tiny sketch. NEVER trigger Bake.\nExplain the human's Bake Now button and optional removal; ask whether geometry is right.\nNo automatic rendering.",
                StringComparison.Ordinal)
            .Replace(
                "Optional containers: host inserts them; submit unchanged ports/wires.",
                "Named containers default ON for new Agent Starts; host inserts them. Submit unchanged ports/wires.",
                StringComparison.Ordinal)
            .Replace(
                "no retained old geometry or mutation of shared input geometry.",
                "no retained old geometry or mutation of shared input geometry. No expensive\nparameter-matrix self-tests on every solve; compute the requested state once.",
                StringComparison.Ordinal)
            .Replace(
                "Read WORKFLOW_BUNDLE_TEMPLATE.json once: minimal exact fields, typed\nstationDefinition + stationCode -> canonical station.md. Or use\nstationMarkdown, never both. Reuse the project capsule;\ndo not preload other guides. WORKFLOW_EXAMPLES.md resolves an actual wiring gap.",
                "Read WORKFLOW_BUNDLE_TEMPLATE.json once. stationDefinition + stationCode ->\ncanonical station.md; or stationMarkdown, never both. Reuse the capsule.\nWORKFLOW_EXAMPLES.md only for a wiring gap; no guide preloading.",
                StringComparison.Ordinal)
            .Replace(
                "Keep Station blocks in ONE left-to-right lane, even for twenty Stations;\n   host avoids collisions. No Station groups or layout-fixing loops.",
                "Keep ONE left-to-right Station lane; host avoids collisions. No layout loops.",
                StringComparison.Ordinal)
            .Replace(
                "Otherwise rhinocommon-api/CURRENT.md points to the installed API: search the\nexact XML member and read that chunk, never the whole index. No invented\noverloads or web browsing. Compiler diagnostics are authoritative.",
                "Otherwise use rhinocommon-api/CURRENT.md: exact installed XML member/chunk,\nnot the whole index. No invented overloads/web. Compiler diagnostics prevail.",
                StringComparison.Ordinal)
            .Replace(
                "Continue proven rows without moving existing Stations. Project-bound inputs\nshow [P]; project values remain authoritative even with a wire. Do not add\nduplicate sliders. Keep calculation-only planes internal. Necessary anchor\noutputs of type point/vector/plane may use tags:[\"reference\"] to hide only\ntheir helper preview, not data or wires. Visible geometry stays untagged.",
                "Preserve existing rows. [P] inputs use project values even with wires; no\nduplicate sliders. Keep calculation-only planes internal. Point/vector/plane\nanchors may use tags:[\"reference\"]: hides only preview, not data/wires.\nVisible geometry stays untagged.",
                StringComparison.Ordinal);

    /// <summary>
    /// Swaps the canvas-workflow v16 marker for v17, then appends the record-key and layout
    /// paragraph. The append does not depend on the marker match, so an input without v16 still
    /// gets the paragraph and keeps its old marker. A null previous throws NullReferenceException
    /// from the first Replace.
    /// </summary>
    public static string Canvas(string previous) =>
        previous.Replace("canvas-workflow/v16", "canvas-workflow/v17", StringComparison.Ordinal) + """

        For one exact catalog entry use daltalor_read_text(relativePath=the catalog,
        recordKey=exact name or GUID): complete records, not truncated search lines.
        For existing ports use canvas/graph.full.json with recordKey=object GUID.
        This reads published metadata only; unavailable catalog ports stay unknown.
        If your transport lacks recordKey, use the existing bounded read/search route.
        Named containers default ON for new Agent Starts, never retrofit old Stations.
        Input slider layout is an Agent Start menu choice: Below Station (new default)
        or File Start. Separate group AND Scribble per Station; no outer umbrella group.
        Shared controls stay one source. Scene Layers has no preview; Station selection
        adds a temporary green overlay. Default preparation: SCENE_BAKE_PREPARATION.md.
        """;

    /// <summary>
    /// Moves the component quick guide from v1 to v2 with four chained replacements: the marker,
    /// the collection sentence, the named-container passage (OFF by default becomes ON for new
    /// Agent Starts, plus the slider layout menu) and the Save Rhino Viewport entry, which gains
    /// its Grasshopper location. Nothing is appended, so an input that matches none of the four
    /// comes back unchanged.
    /// </summary>
    public static string Components(string previous) =>
        previous.Replace(
                "component-quick-guide/v1", "component-quick-guide/v2",
                StringComparison.Ordinal)
            .Replace(
                "Collection alone does not create Rhino objects.",
                "Collection alone does not create Rhino objects or draw another preview.",
                StringComparison.Ordinal)
            .Replace(
                "Optional named containers\n  are OFF by default and affect future Stations only, never existing networks.",
                "Named containers\n  are ON for new Agent Starts, future Stations only, never retrofits. Right-click\n  Input slider layout selects separate named groups below Stations (new default)\n  or stacked at file start. Every group also has a Scribble.",
                StringComparison.Ordinal)
            .Replace(
                "- Save Rhino Viewport: saves",
                "- Save Rhino Viewport (Grasshopper: DaltaLor > 2 Project; offer to place it): saves",
                StringComparison.Ordinal);


    /// <summary>
    /// Seventh stage: the v6 text passed through LayoutImageGuidance.Bake. As an expression-bodied
    /// property it rebuilds the whole chain from the v1 constant on every read; no result is
    /// cached.
    /// </summary>
    public static string LegacySceneBakePreparationV7 =>
        LayoutImageGuidance.Bake(LegacySceneBakePreparationV6);

    /// <summary>
    /// Current scene-bake guide and last link of the chain: V7 passed through
    /// CadReferenceGuidance.Bake. Each read re-runs every stage from the v1 constant, so a change
    /// to any earlier stage's replaced or appended text reaches this value.
    /// </summary>
    public static string SceneBakePreparation =>
        CadReferenceGuidance.Bake(LegacySceneBakePreparationV7);

    /// <summary>
    /// Sixth stage: bumps v5 to v6, replaces the sentence requiring expected addedConnections with
    /// one requiring semantic paths, then appends the display-Station paragraph. That target
    /// sentence comes from the v1 constant and passes through V2 to V5 untouched, which is why it
    /// still matches here. The + applies after the whole Replace chain, so the appended paragraph
    /// is never searched by these replacements.
    /// </summary>
    public static string LegacySceneBakePreparationV6 =>
        LegacySceneBakePreparationV5.Replace(
                "scene-bake-preparation/v5",
                "scene-bake-preparation/v6",
                StringComparison.Ordinal)
            .Replace(
                "Require Activated and expected addedConnections.",
                "Require Activated and expected semantic paths, not just connection counts.\nUse CANVAS_WORKFLOW.md's existing connection check if a path is unclear.",
                StringComparison.Ordinal)
        + """


        If this increment has a verified final display Station, collect its intended
        visible outputs. Hide only superseded raw previews within the authorized scope
        using set_preview (STATION_PRESENTATION.md), and read back previewHidden;
        preserve unrelated previews. Never hide sources before the final view works.
        Scene/Bake receives the CURRENT display state: identify an active cutaway or
        hidden-part mode before the human bakes; do not silently switch to a full model.
        Vertex alpha alone is not visual transparency evidence. Distinguish physical
        part counts from emitted mesh counts. A separate display Station is optional.
        """;

    /// <summary>
    /// Fifth stage: bumps the v4 marker to v5 and appends the paragraph on new Scene input
    /// containers, their Hidden and Faint wire display, and the 180-unit gap to Scene. The v4 body
    /// is otherwise carried over verbatim.
    /// </summary>
    public static string LegacySceneBakePreparationV5 =>
        LegacySceneBakePreparationV4.Replace(
                "scene-bake-preparation/v4",
                "scene-bake-preparation/v5",
                StringComparison.Ordinal)
            + """

        NEW Scene input containers: Station output endpoint -> Scene input endpoint Hidden,
        even for geometry; input endpoint -> Scene Faint. Between Stations geometry stays
        Faint, values Hidden. Host centers the input column vertically with 180 units gap
        to Scene. Saved older workflows are not silently relaid out or rewired.

        """;

    /// <summary>
    /// Fourth stage: bumps v3 to v4 and appends the rules for front groups, local Bake companions
    /// and layout rejections. Only the marker is replaced, so everything inherited from v3 passes
    /// through as it was.
    /// </summary>
    public static string LegacySceneBakePreparationV4 =>
        LegacySceneBakePreparationV3.Replace(
                "scene-bake-preparation/v3",
                "scene-bake-preparation/v4",
                StringComparison.Ordinal)
            + """

        A front group contains only its nearby caption/button, never remote Bake objects.
        Local Bake companions stay at their own component. Do not regroup across sites.
        For layout rejection inspect the reported owner/group, member bounds and phase;
        existing stop/repair limits apply. Do not repeat blindly or weaken checks.

        """;

    /// <summary>
    /// Third stage: bumps v2 to v3 and appends one paragraph about the file-start Bake Now button
    /// that drives the same Bake as the local button. The paragraph is a single source line, so it
    /// adds no internal line breaks.
    /// </summary>
    public static string LegacySceneBakePreparationV3 =>
        LegacySceneBakePreparationV2.Replace(
                "scene-bake-preparation/v2",
                "scene-bake-preparation/v3",
                StringComparison.Ordinal)
            + """

        For each NEW Bake workflow the host adds a labelled momentary Bake Now button at file start, below the main input groups. It controls the SAME Bake as the local button; multiple workflows have separate named groups. Do not create another Bake or toggle to duplicate it. Neither creation, Jump navigation nor slider changes trigger Bake. Ask the human to click either corresponding button; never click or send true unless explicitly asked to bake. Saved older components keep their input semantics and are not retrofitted.

        """;

    /// <summary>
    /// Second stage, built directly from the v1 constant. It bumps the marker, inserts a nickName
    /// of Volumen into the scene create_native example, and replaces the generous-gaps sentence
    /// with the paragraph on host placement below the Stations. The insertion matches the exact
    /// text "ref":"scene","componentGuid", so reformatting the JSON example in the constant would
    /// drop it.
    /// </summary>
    public static string LegacySceneBakePreparationV2 =>
        LegacySceneBakePreparation.Replace(
                "scene-bake-preparation/v1",
                "scene-bake-preparation/v2",
                StringComparison.Ordinal)
            .Replace(
                "\"ref\":\"scene\",\"componentGuid\"",
                "\"ref\":\"scene\",\"nickName\":\"Volumen\",\"componentGuid\"",
                StringComparison.Ordinal)
            .Replace(
                "Use generous left-to-right gaps; actual bounds are collision-checked.",
                """
               Host places each NEW Scene/Bake pair in a row right BELOW the Stations:
               Scene on the left, Bake on the right; further workflows underneath. It includes
               owned panels, controls and named Scene-input containers. Do not position each
               component in a long horizontal chain or move existing workflows. Give each Scene
               a semantic nickname (e.g. Volumen or Statiklinien): its new Bake Project Layer
               default is derived uniquely from that label. Human-set layer values are preserved.
               New connections use neutral output containers, adding a missing endpoint on exactly
               the requested source port before Solve; existing recipients remain untouched.
               """,
                StringComparison.Ordinal);
}
