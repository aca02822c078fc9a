/*
 * Builds the Markdown workflow guides that steer an external agent through componentless capture
 * and bake operations, Structured Bake, bounded Rhino view actions and image rendering. Two
 * families are versioned: agent operations is current at v6 and rendering at v10. Each starts with
 * a daltalor-generated marker comment that carries its version. Older versions are not stored as
 * literals. Each is rebuilt from the next newer builder's output through a chain of exact ordinal
 * Replace calls, so every legacy builder depends on the exact wording of every builder above it in
 * its chain.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DaltaLor.Core;

public static partial class AgentProjectWorkspaceStore
{
    /// <summary>
    /// Returns the current v6 agent-operations text as one literal. It is the root of the legacy
    /// chain: v5 down to v2 are each built by rewriting this string. Every passage those builders
    /// search for must therefore stay here character for character, including the \n line endings
    /// and the wrap points. string.Replace returns its input unchanged when nothing matches. So if
    /// a wrapped sentence is reworded here, the matching legacy Replace fails without any error,
    /// and the older version simply keeps the new v6 wording.
    /// </summary>
    private static string BuildAgentOperationsWorkflow()
    {
        // The marker comment on the first line holds the version token that each legacy builder
        // swaps first. The example plan is JSON shown to the agent; its planId and
        // CURRENT_64_HEX_FULL_GRAPH_SHA are only text in the guide and are not checked by this
        // method. Sections such as Minimal tool budget, Bake compatibility boundary and Five fixed
        // camera slots are the blocks that older versions rewrite or delete as a whole.
        return "<!-- daltalor-generated: agent-operations-workflow/v6 -->\n# Optional componentless capture and compatibility operations\n\nUse this route only when the human chooses the optional automatic\nCapture after geometry is Activated and visually accepted. It creates\nno Bake, Viewport, Status, Group,\nScribble, Toggle, Panel or Wire objects on the Canvas. The visible\ncomponents remain available when the human wants hands-on control.\n\n`DaltaLor Settings > Componentless Actions` must be `Safe Typed\nActions`. The only accepted operation kinds are `capture_viewport`,\n`bake_scene`, `save_camera` and `restore_camera`. There is no free Rhino\ncommand, macro, script, directory path, URL, process, display-mode or\ncamera-command field. Unknown fields and operations are rejected.\n\n## Minimal tool budget\n\nRead this workflow once per post-processing goal. Reuse the current task\ncapsule and Canvas overview. Capture needs only the current full-graph\nSHA. Do not list directories, search the component catalog,\nread the full graph repeatedly or create exploratory plans. Normal budget:\none targeted read, one immutable plan write and one matching receipt read.\nA stale receipt permits one refreshed overview and one fresh plan only.\n\n## Fast rendering capture — default, no Bake\n\nA rendering does not require Bake. Recommend the human capture as the\nnormal path, then ask who should take the picture:\n\n- Human: ask them to frame one or more views and use the visible `Save\n  Rhino Viewport` component. Do not add another component or reproduce\n  their captures. `Open Folder` shows all viewport inputs; `Open Last`\n  opens the latest imported rendering or, before rendering, the latest\n  capture.\n- Agent: explain briefly that automatic capture can be more cumbersome,\n  then perform one current graph read and one capture-only plan. Do not\n  search the component catalog, create Canvas objects, add annotations,\n  wire anything, Bake, or run a Rhino view action unless the human\n  explicitly requested that separate action.\n\nWrite exactly one strict JSON file to\n`operations/requests/pending/<plan-id>.json`; the dashed file name must\nequal `planId`:\n\n```json\n{\n  \"schema\": \"daltalor-agent-operation-plan/v1\",\n  \"planId\": \"11111111-1111-4111-8111-111111111111\",\n  \"sourceGraphSha256\": \"CURRENT_64_HEX_FULL_GRAPH_SHA\",\n  \"operations\": [\n    {\n      \"kind\": \"capture_viewport\",\n      \"fileName\": \"harbor_preview\",\n      \"width\": 1920,\n      \"height\": 1080,\n      \"hideGrasshopperPreview\": false,\n      \"autoOpenResult\": true,\n      \"openCaptureFolder\": true,\n      \"openCapturedImage\": true\n    }\n  ]\n}\n```\n\nKeep `hideGrasshopperPreview` false for rendering directly from the\nGrasshopper preview. Set it true only when the desired geometry is\nalready visible independently in Rhino, normally after Bake. Folder and\nimage opening accept no path: DaltaLor opens only the fixed project\nviewport-input folder and the exact newly captured PNG.\n\nWait for `operations/receipts/current/<plan-id>.json`. Capture is\ncomplete only when the schema is\n`daltalor-agent-operation-receipt/v1`, the plan SHA matches and the\nstatus is `Executed`. A stale plan permits one mirror refresh and one\nfresh plan ID. Do not loop, reuse changed content, build a component\nfallback, or create a reset plan. The host capture itself is a short\nlocal action; prolonged searches and repeated Canvas reads are not part\nof this workflow.\n\nEvery capture writes `rendering/capture_quality/<capture>.json`.\n`NeedsReview` is an advisory hint only: the PNG and matching local render\nrequest are still created. Never loop or block on the pixel classifier.\nInspect the actual image and ask the human about reframing when useful.\n\nInspect the chosen PNG before any image call. If the intended geometry\nis absent, clipped, tiny or otherwise unreadable, ask whether the human\nwants to reframe before spending the approved image turn. The request is not upload\nauthority. Each selected rendering needs the human's explicit current\none-image approval and exactly one `image_generate` call through\n`openai-codex` / `gpt-image-2-high`. Never batch images under one silent\napproval. No API key, paid credit, web fetch, FAL, Nous or provider\nfallback is allowed. Write the exact returned Hermes-cache import JSON\ndescribed by the matching request. DaltaLor validates, imports and,\nwhen `autoOpenResult` is true, opens the project-local result.\n\n## Bake compatibility boundary\n\nDo not offer componentless `bake_scene` in the normal product workflow.\nFor Rhino objects and layers, guide the human through the visible\n`Scene Layers` plus `Structured Bake to Rhino` components or place and\nconnect those components through the Canvas workflow. The strict\n`bake_scene` parser remains only for compatibility with already prepared\nworkflows; never discover its schema by trial and error.\n\nTextured Bake is another explicit higher level. Obtain a separate current\napproval and one image turn for every AI texture asset. Write its import\nJSON immediately, wait for the project import receipt, then set only the\nexact imported PNG/JPEG file name as `textureFileName` on the matching\nbake channel. DaltaLor resolves it only below rendering/results or\nrendering/textures, validates and stages it, then records texture path\nand SHA-256 in the bake receipt. Never batch textures or turn a rendering\nrequest into Bake or texture work.\n\n## Five fixed camera slots\n\n`save_camera` stores the active Rhino camera in slot 1..5; `restore_camera`\nrestores only a slot previously saved by this exact DaltaLor project.\nThe slot number is the only input. The host uses a project-specific named\nview and receipts below `rhino/camera_slots/`; no name, command or path is\naccepted. A restore may be followed by `capture_viewport` in the same\ntwo-operation plan. Save is a one-operation plan.\n\n```json\n{ \"kind\": \"save_camera\", \"slot\": 1 }\n```\n\n```json\n{ \"kind\": \"restore_camera\", \"slot\": 1 }\n```\n\n`capture_viewport` otherwise preserves the current human-set camera and\ndisplay mode. Use only the separate fixed `Rhino Actions` allowlist for\nan explicitly requested world view change.";
    }

    /// <summary>
    /// Rebuilds v5 by editing the v6 text. The header token and title change, and the route is
    /// described as covering Bake as well as Capture. The tool budget gains the Station and output
    /// IDs that Bake needs. The Bake compatibility boundary section becomes an Optional higher
    /// levels section that permits one bake_scene operation with 1..32 channels.
    /// </summary>
    private static string BuildLegacyAgentOperationsWorkflowV5()
    {
        // Each Replace is ordinal, so only an exact character match counts, and each call runs on
        // the result of the previous one. The version token appears once in the v6 text, so the
        // header becomes agent-operations-workflow/v5. Multi-line targets include the \n breaks at
        // the same wrap points as the v6 literal. The new budget sentence ending in 'already
        // present\nin that capsule.' is later deleted by the v3 builder, so rewording it here also
        // breaks v3.
        return BuildAgentOperationsWorkflow()
            .Replace("agent-operations-workflow/v6", "agent-operations-workflow/v5", StringComparison.Ordinal)
            .Replace(
                "# Optional componentless capture and compatibility operations",
                "# Fast componentless agent operations",
                StringComparison.Ordinal)
            .Replace(
                "Use this route only when the human chooses the optional automatic\nCapture after geometry is Activated and visually accepted. It creates\nno Bake, Viewport, Status, Group,",
                "Use this route for one-off Capture or Bake after geometry is Activated\nand visually accepted. It creates no Bake, Viewport, Status, Group,",
                StringComparison.Ordinal)
            .Replace(
                "capsule and Canvas overview. Capture needs only the current full-graph\nSHA. Do not list directories, search the component catalog,",
                "capsule and Canvas overview. Capture needs only the current full-graph\nSHA; Bake additionally needs the exact Station/output IDs already present\nin that capsule. Do not list directories, search the component catalog,",
                StringComparison.Ordinal)
            .Replace(
                "## Bake compatibility boundary\n\nDo not offer componentless `bake_scene` in the normal product workflow.\nFor Rhino objects and layers, guide the human through the visible\n`Scene Layers` plus `Structured Bake to Rhino` components or place and\nconnect those components through the Canvas workflow. The strict\n`bake_scene` parser remains only for compatibility with already prepared\nworkflows; never discover its schema by trial and error.",
                "## Optional higher levels\n\nBake is a separate higher level, not a rendering prerequisite. Use one\n`bake_scene` operation only when the human asks for Rhino objects/layers\nor a baked view. Reuse the current graph SHA and exact stable Station and\noutput IDs. Use one stable `channelId` per semantic channel, 1..32\nchannels, controlled `DaltaLor::...` layers/materials and one Rhino\nUndo record. Material color is the safe componentless default.",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Rebuilds v4 from the v5 output. It drops the advice to recommend human capture and the
    /// warning that automatic capture is cumbersome. It brings back the stricter earlier rules:
    /// NeedsReview means no render request was created, and an unreadable PNG stops the image call
    /// even after rendering was approved.
    /// </summary>
    private static string BuildLegacyAgentOperationsWorkflowV4()
    {
        // The chain runs current, then v5, then v4. For example, the header goes from v6 to v5 in
        // the inner call and from v5 to v4 here, so this first target must be the v5 token, not
        // v6. The replacement paragraphs add wording such as 'dominated by selection overlays' and
        // the NeedsReview sentence. The v3 and v2 builders search for that exact wording, so these
        // replacement strings are also match targets further down the chain.
        return BuildLegacyAgentOperationsWorkflowV5()
            .Replace(
                "agent-operations-workflow/v5",
                "agent-operations-workflow/v4",
                StringComparison.Ordinal)
            .Replace(
                "Recommend the human capture as the\nnormal path, then ask who should take the picture:",
                "First ask who should take the picture:",
                StringComparison.Ordinal)
            .Replace(
                "- Agent: explain briefly that automatic capture can be more cumbersome,\n  then perform one current graph read and one capture-only plan.",
                "- Agent: perform one current graph read and one capture-only plan.",
                StringComparison.Ordinal)
            .Replace(
                "Every capture writes `rendering/capture_quality/<capture>.json`.\n`NeedsReview` is an advisory hint only: the PNG and matching local render\nrequest are still created. Never loop or block on the pixel classifier.\nInspect the actual image and ask the human about reframing when useful.",
                "Every capture writes `rendering/capture_quality/<capture>.json`.\n`NeedsReview` means no render request was created. Reframe and make one\nfresh capture. `Ready` removes blank/selection-dominated sources but is\nnot a substitute for visually checking composition.",
                StringComparison.Ordinal)
            .Replace(
                "is absent, clipped, tiny or otherwise unreadable, ask whether the human\nwants to reframe before spending the approved image turn. The request is not upload",
                "is absent, clipped, tiny, dominated by selection overlays or otherwise\nunreadable, stop even when rendering was already approved. Do not call\n`image_generate`; ask for a newly framed human capture or one fixed\ncamera/view action. The request is not upload",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Rebuilds v3 from v4 by deleting two passages outright: the Minimal tool budget section and
    /// the capture-quality paragraph. Both targets are the v4 forms, which contain text inserted by
    /// the v5 and v4 builders rather than the original v6 wording.
    /// </summary>
    private static string BuildLegacyAgentOperationsWorkflowV3()
    {
        // Each deletion target starts with one \n and ends with one \n, so exactly one blank line
        // remains. Traced for the budget section: 'rejected.\n\n## Minimal tool budget\n\n...
        // fresh plan only.\n\n## Fast rendering' loses '\n## Minimal ... only.\n' and becomes
        // 'rejected.\n\n## Fast rendering'. The capture-quality removal turns 'workflow.\n\nEvery
        // capture ... composition.\n\nInspect' into 'workflow.\n\nInspect' the same way. Shifting
        // either boundary newline would leave a doubled blank line, a missing one, or no match at
        // all.
        return BuildLegacyAgentOperationsWorkflowV4()
            .Replace(
                "agent-operations-workflow/v4",
                "agent-operations-workflow/v3",
                StringComparison.Ordinal)
            .Replace(
                "\n## Minimal tool budget\n\nRead this workflow once per post-processing goal. Reuse the current task\ncapsule and Canvas overview. Capture needs only the current full-graph\nSHA; Bake additionally needs the exact Station/output IDs already present\nin that capsule. Do not list directories, search the component catalog,\nread the full graph repeatedly or create exploratory plans. Normal budget:\none targeted read, one immutable plan write and one matching receipt read.\nA stale receipt permits one refreshed overview and one fresh plan only.\n",
                string.Empty,
                StringComparison.Ordinal)
            .Replace(
                "\nEvery capture writes `rendering/capture_quality/<capture>.json`.\n`NeedsReview` means no render request was created. Reframe and make one\nfresh capture. `Ready` removes blank/selection-dominated sources but is\nnot a substitute for visually checking composition.\n",
                string.Empty,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Rebuilds v2 from v3. Only capture_viewport and bake_scene are accepted, and the PNG check
    /// shrinks to one sentence. Textured Bake is described as outside the first componentless
    /// contract, and the five camera slots collapse into a short paragraph about keeping the
    /// human-set camera.
    /// </summary>
    private static string BuildLegacyAgentOperationsWorkflowV2()
    {
        // The operation-kinds target starts at 'Actions`.', the tail of the Safe Typed Actions
        // setting name that wraps onto this line; its text is unchanged since v6. The PNG target
        // is the v4 wording, and the textured Bake target is v6 wording untouched by v5 to v3. The
        // camera target starts with '\n## Five fixed', so 'texture work.\n' followed by
        // '\n`capture_viewport` preserves' keeps one blank line. These four calls touch separate
        // passages, so their order among themselves does not change the result.
        return BuildLegacyAgentOperationsWorkflowV3()
            .Replace(
                "agent-operations-workflow/v3",
                "agent-operations-workflow/v2",
                StringComparison.Ordinal)
            .Replace(
                "Actions`. The only accepted operation kinds are `capture_viewport`,\n`bake_scene`, `save_camera` and `restore_camera`. There is no free Rhino\ncommand, macro, script, directory path, URL, process, display-mode or\ncamera-command field. Unknown fields and operations are rejected.",
                "Actions`. The only accepted operation kinds are `capture_viewport` and\n`bake_scene`. There is no free Rhino command, macro, script, file path,\nURL, process, display-mode or camera-command field. Unknown fields and\nunknown operations are rejected.",
                StringComparison.Ordinal)
            .Replace(
                "Inspect the chosen PNG before any image call. If the intended geometry\nis absent, clipped, tiny, dominated by selection overlays or otherwise\nunreadable, stop even when rendering was already approved. Do not call\n`image_generate`; ask for a newly framed human capture or one fixed\ncamera/view action. The request is not upload",
                "Inspect the chosen PNG before any image call. The request is not upload",
                StringComparison.Ordinal)
            .Replace(
                "Textured Bake is another explicit higher level. Obtain a separate current\napproval and one image turn for every AI texture asset. Write its import\nJSON immediately, wait for the project import receipt, then set only the\nexact imported PNG/JPEG file name as `textureFileName` on the matching\nbake channel. DaltaLor resolves it only below rendering/results or\nrendering/textures, validates and stages it, then records texture path\nand SHA-256 in the bake receipt. Never batch textures or turn a rendering\nrequest into Bake or texture work.",
                "Textured Bake is another explicit higher level. The first componentless\nBake contract does not accept bitmap textures; use the visible validated\ntexture/Bake route and obtain a separate explicit approval for every AI\ntexture asset. Never turn a rendering request into Bake or texture work.",
                StringComparison.Ordinal)
            .Replace(
                "\n## Five fixed camera slots\n\n`save_camera` stores the active Rhino camera in slot 1..5; `restore_camera`\nrestores only a slot previously saved by this exact DaltaLor project.\nThe slot number is the only input. The host uses a project-specific named\nview and receipts below `rhino/camera_slots/`; no name, command or path is\naccepted. A restore may be followed by `capture_viewport` in the same\ntwo-operation plan. Save is a one-operation plan.\n\n```json\n{ \"kind\": \"save_camera\", \"slot\": 1 }\n```\n\n```json\n{ \"kind\": \"restore_camera\", \"slot\": 1 }\n```\n\n`capture_viewport` otherwise preserves the current human-set camera and\ndisplay mode. Use only the separate fixed `Rhino Actions` allowlist for\nan explicitly requested world view change.",
                "\n`capture_viewport` preserves the current human-set camera and display\nmode. Use only the separate fixed `Rhino Actions` allowlist for an\nexplicitly requested named view change.",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// v1 is a standalone literal, not derived from the current text. Edits to the current workflow
    /// never reach it. Unlike v2 and later, it has no "daltalor-generated" marker comment on
    /// its first line, so code that looks for that marker will not find a version in this text.
    /// </summary>
    private static string BuildLegacyAgentOperationsWorkflowV1()
    {
        // The text is joined from one literal per line, each ending in \n. The example code block
        // is indented three spaces so it sits inside step 3 of the numbered list. Unlike later
        // versions, its example plan combines bake_scene and capture_viewport in a single plan
        // with hideGrasshopperPreview true. It names only those two operation kinds and rejects
        // unknown fields, with no mention of unknown operations.
        return
            "# Componentless agent operations\n\n" +
            "This is the preferred one-off post-processing route after geometry is\n" +
            "Activated and visually accepted. It does not place Bake, Viewport,\n" +
            "Status, Group, Scribble, Toggle, Panel or Wire objects on the Canvas.\n" +
            "The visible components remain available for manual and fallback use.\n\n" +
            "The only accepted operations are `bake_scene` and `capture_viewport`.\n" +
            "There is no free Rhino command, macro, script, file path, URL, process,\n" +
            "display-mode or camera-command field. Unknown fields are rejected.\n\n" +
            "Workflow:\n\n" +
            "1. Reuse the current task capsule or read `canvas/OVERVIEW.md` once for\n" +
            "   the current full graph SHA. Use stable Station instance IDs and the\n" +
            "   exact stable Station output IDs from the current graph/manifest.\n" +
            "2. Ask for the relevant human approval: confirmed geometry before Bake;\n" +
            "   a current explicit rendering request before any external image turn.\n" +
            "3. Write exactly one strict JSON file to\n" +
            "   `operations/requests/pending/<plan-id>.json`; the dashed file name\n" +
            "   must equal `planId`. Example combined Bake plus capture:\n\n" +
            "   ```json\n" +
            "   {\n" +
            "     \"schema\": \"daltalor-agent-operation-plan/v1\",\n" +
            "     \"planId\": \"11111111-1111-4111-8111-111111111111\",\n" +
            "     \"sourceGraphSha256\": \"CURRENT_64_HEX_FULL_GRAPH_SHA\",\n" +
            "     \"operations\": [\n" +
            "       {\n" +
            "         \"kind\": \"bake_scene\",\n" +
            "         \"channels\": [\n" +
            "           {\n" +
            "             \"channelId\": \"22222222-2222-4222-8222-222222222222\",\n" +
            "             \"stationId\": \"33333333-3333-4333-8333-333333333333\",\n" +
            "             \"outputId\": \"scene_geometry\",\n" +
            "             \"layerPath\": \"Harbor::Scene\",\n" +
            "             \"materialName\": \"Harbor Scene\",\n" +
            "             \"materialColor\": \"#B8B8B8\",\n" +
            "             \"replacePrevious\": true\n" +
            "           }\n" +
            "         ]\n" +
            "       },\n" +
            "       {\n" +
            "         \"kind\": \"capture_viewport\",\n" +
            "         \"fileName\": \"harbor_final\",\n" +
            "         \"width\": 1920,\n" +
            "         \"height\": 1080,\n" +
            "         \"hideGrasshopperPreview\": true,\n" +
            "         \"autoOpenResult\": true\n" +
            "       }\n" +
            "     ]\n" +
            "   }\n" +
            "   ```\n\n" +
            "4. Use one stable `channelId` for each semantic bake channel across\n" +
            "   revisions so `replacePrevious` replaces only that channel's owned\n" +
            "   Rhino objects. Use 1..32 channels. Each output must currently contain\n" +
            "   only valid geometry. Material color is the safe first-slice default;\n" +
            "   bitmap textures are deliberately not accepted by this route yet.\n" +
            "5. Wait for `operations/receipts/current/<plan-id>.json`. Report success\n" +
            "   only when schema is `daltalor-agent-operation-receipt/v1`, the\n" +
            "   plan SHA matches and status is `Executed`. `Rejected` stale plans\n" +
            "   require one mirror refresh and one fresh plan ID. Never loop or reuse\n" +
            "   a plan ID with changed content.\n" +
            "6. A capture writes a local immutable viewport PNG and matching\n" +
            "   geometry-preserving request. Inspect the PNG before any image call.\n" +
            "   The request is not upload authority. Only the human's explicit\n" +
            "   current one-image approval permits exactly one `image_generate` call\n" +
            "   through `openai-codex` / `gpt-image-2-high`. No API key, paid credit,\n" +
            "   web fetch, FAL, Nous or provider fallback is allowed. Write the exact\n" +
            "   returned Hermes-cache import JSON described by the render request;\n" +
            "   DaltaLor validates, imports and may open the project-local result.\n\n" +
            "`bake_scene` uses one Rhino Undo record for the whole request, enforces\n" +
            "`DaltaLor::...` ownership and writes channel bake receipts.\n" +
            "`capture_viewport` captures only the current human-set view/display mode.\n" +
            "Use the separate fixed `Rhino Actions` allowlist for named view changes.";
    }

    /// <summary>
    /// Returns the Structured Bake guide as a standalone literal with no version marker and no
    /// derived variants. It routes Bake through the visible Scene Layers and Structured Bake to
    /// Rhino components instead of componentless bake_scene. It quotes a German question the agent
    /// asks about whether to place the components or let the human drag them in.
    /// </summary>
    private static string BuildRhinoBakeWorkflow()
    {
        // Step 3 requires the configure_scene_layers Canvas operation to be in the same plan that
        // creates the Scene Layers component. Step 6 defines success as a non-empty Bake receipt
        // for every expected channel, with the whole bake forming one Rhino Undo transaction.
        // Continuation lines are indented three spaces so each one stays inside its numbered
        // Markdown item.
        return
            "# Controlled Rhino bake workflow\n\n" +
            "Use this only after the Station geometry is Activated and the human has\n" +
            "confirmed the visible result. The external agent never receives general\n" +
            "Rhino API access. The visible components are the trusted mutation\n" +
            "boundary.\n\n" +
            "1. At the completed-geometry handoff offer one concise choice: continue\n" +
            "   developing, structured Bake, or Rendering. Enter this workflow only\n" +
            "   when the human chooses Bake.\n" +
            "2. Recommend `Scene Layers` plus one `Structured Bake to Rhino`. Ask:\n" +
            "   `Soll ich dir die Komponenten platzieren und verbinden, oder\n" +
            "   moechtest du sie selbst hineinziehen?`\n" +
            "3. If placing them, create one Scene Layers component and use the narrow\n" +
            "   `configure_scene_layers` Canvas operation in the same plan. Give each\n" +
            "   semantic geometry/material stream one unique human-readable channel\n" +
            "   name, then connect each Station output to its matching input. Connect\n" +
            "   the single Scene output to one Structured Bake component. Do not add\n" +
            "   groups or Scribbles unless requested.\n" +
            "4. Explain the visible model briefly: each Scene Layers input becomes\n" +
            "   one material and one Rhino sublayer below\n" +
            "   `DaltaLor::<Project Layer>`. The document name is the default top\n" +
            "   layer. `Replace Previous` affects only objects owned by the same\n" +
            "   scene channels.\n" +
            "5. Leave the visible momentary `Bake Now` button as the one-shot trigger.\n" +
            "   The human may press it after reviewing the channels. Do not use a\n" +
            "   persistent Toggle for a new Structured Bake placement.\n" +
            "6. Report success only from non-empty Bake receipts for every expected\n" +
            "   channel. The whole structured Bake is one Rhino Undo transaction.\n\n" +
            "For one simple geometry stream, the existing `Bake to Rhino` component\n" +
            "remains a valid single-channel alternative. Componentless `bake_scene`\n" +
            "is compatibility-only and must not be proposed or rediscovered by trial\n" +
            "and error. Never expose unrestricted Rhino commands, API access, paths,\n" +
            "scripts or URLs. Do not propose AI textures unless the human explicitly\n" +
            "asks for that separate, individually approved workflow.";
    }

    /// <summary>
    /// Returns the Rhino Actions guide as a standalone literal without a version marker. It lists
    /// seven fixed action IDs, each paired with its display name. The agent creates the component
    /// by a fixed component ID only when it is absent, sets one action ID through
    /// set_control_value, then sets the Run Now toggle to true once.
    /// </summary>
    private static string BuildRhinoActionsWorkflow()
    {
        // The backticked action IDs are the exact values the agent is told to set, so editing one
        // here changes the value agents send. Success requires the receipt at
        // rhino/actions/latest.json to carry the daltalor-rhino-action-receipt/v1 schema, the
        // requested actionId and status Executed. The closing paragraph lists commands that stay
        // unavailable and forbids translating a rejected request into another command.
        return
            "# Bounded Rhino Actions workflow\n\n" +
            "`Rhino Actions` is a small trusted host boundary for non-destructive\n" +
           "Rhino view navigation. It is not a command line and accepts no free\n" +
            "command text, macro, script, file path, URL or process instruction.\n\n" +
            "Fixed actions:\n\n" +
            "- `redraw` — Redraw\n" +
            "- `zoom_extents` — Zoom Extents\n" +
            "- `zoom_extents_all` — Zoom Extents All Views\n" +
            "- `view_perspective` — View Perspective\n" +
            "- `view_top` — View Top\n" +
            "- `view_front` — View Front\n" +
            "- `view_right` — View Right\n\n" +
            "Shortest agent route:\n\n" +
            "1. Use the current Project Task Capsule and one Canvas plan. Create the\n" +
            "   `Rhino Actions` component by its exact component ID\n" +
            "   `A7E6C781-980A-4F4D-A83F-30199A499ACD` only when it is absent.\n" +
            "2. Set its attached Action Value List to one exact ID above with\n" +
            "   `set_control_value`. Do not search the project or component catalog.\n" +
            "3. Set its attached `Run Now` Toggle to `true` once in the same bounded\n" +
            "   workflow. The component resets it automatically.\n" +
            "4. Wait for `rhino/actions/latest.json`. Report success only when schema\n" +
            "   is `daltalor-rhino-action-receipt/v1`, the exact requested\n" +
            "   `actionId` is present and status is `Executed`.\n\n" +
            "A request outside the list is rejected. Never translate it into another\n" +
            "Rhino command. `_Open`, `_Save`, `_Import`, `_Export`, `_Delete`, plugin\n" +
            "loading, Python/script execution, shell/process actions and arbitrary\n" +
            "macros remain unavailable. Use `Bake to Rhino` for the separate,\n" +
            "undoable confirmed-geometry mutation contract.";
    }

    /// <summary>
    /// Returns the current v10 rendering guide as one literal and is the root of the rendering
    /// chain. v9, v8 and v7 are rebuilt from it by exact ordinal replacement, so steps 1 to 4 and
    /// the start of step 11 must keep the wording those builders expect. The agent is steered to
    /// the visible Save Rhino Viewport component and reads AGENT_OPERATIONS_WORKFLOW.md only for
    /// automatic capture. It makes one image_generate call per separately approved perspective.
    /// </summary>
    private static string BuildRenderingWorkflow()
    {
        // Numbered steps use a three-space continuation indent and sub-bullets use five, and the
        // legacy builders match these indents literally. Step 6 embeds the fixed
        // geometry-preserving system instruction in backticks. Step 10 requires sourceImagePath to
        // be the absolute path that image_generate returns inside the Hermes image cache. The
        // first-line marker carries the rendering-workflow/v10 token that v9 swaps first.
        return
            "<!-- daltalor-generated: rendering-workflow/v10 -->\n" +
            "# Fast optional rendering workflow\n\n" +
            "Use this only after the modeled geometry is Activated and the human has\n" +
            "confirmed that the visible result is correct. Rhino baking is optional\n" +
            "and separate; a final rendering does not require baked geometry.\n\n" +
            "1. Enter this workflow when the human chooses Rendering at the geometry\n" +
            "   handoff. Recommend the fast Preview route unless the human explicitly\n" +
            "   needs Rhino objects, layers or baked materials. Never make Bake a\n" +
            "   rendering prerequisite.\n" +
            "2. Recommend the visible component as the normal fast route: `Am\n" +
            "   einfachsten stellst du in Rhino deine Perspektive ein und speicherst\n" +
            "   sie mit Save Rhino Viewport aus 2 Project. Soll ich dir die Komponente\n" +
            "   aufs Canvas setzen, oder moechtest du sie selbst hineinziehen? Ich kann\n" +
            "   die aktuelle Ansicht auch automatisch aufnehmen; die\n" +
            "   Bildausschnittsteuerung ist dabei manchmal umstaendlicher.`\n" +
            "   - Human capture: place at most one visible component when requested;\n" +
            "     it writes PNGs to\n" +
            "     `rendering/viewport_inputs/`. The human may frame several views;\n" +
            "     `Open Folder` shows captures, while `Open Results Folder` and `Open\n" +
            "     Last Rendering` give direct access to finished images. Do not create\n" +
            "     another component or repeat their captures.\n" +
            "   - Agent capture: say briefly that automatic capture can be more\n" +
            "     cumbersome, then read `AGENT_OPERATIONS_WORKFLOW.md` and use exactly\n" +
            "     one componentless capture-only plan with the current graph SHA.\n" +
            "     Open the fixed capture folder and new PNG through its boolean\n" +
            "     options. Do not search catalogs, add Canvas objects/annotations,\n" +
            "     Bake, wire, or create a reset plan.\n" +
            "3. `Save Rhino Viewport` captures exactly what is visible, including the\n" +
            "   Grasshopper preview. Keep `Rhino Only` false for direct Preview\n" +
            "   rendering. Set it true only when the target geometry is already\n" +
            "   independently visible in Rhino, normally after Bake.\n" +
            "4. Every capture writes an advisory quality report but still creates its\n" +
            "   PNG and matching local request. Inspect the selected image yourself.\n" +
            "   If geometry is absent, tiny, clipped or illegible, ask whether the\n" +
            "   human wants to reframe it before spending the approved image turn.\n" +
            "   Never loop on the pixel classifier.\n" +
            "5. Read `agent/behavior/ACTIVE_SOUL.md`, then ask one concise combined\n" +
            "   question for materials/textures, lighting, atmosphere and background,\n" +
            "   and whether its active Architect and Art Style influences should be\n" +
            "   included. Never include either influence silently. If the human gives\n" +
            "   no visual direction, use a photorealistic architectural rendering.\n" +
            "6. Build the image prompt with this non-negotiable system instruction:\n" +
            "   `The supplied CAD viewport is immutable geometry evidence. Preserve\n" +
            "   camera, perspective, framing, silhouette, proportions, object count,\n" +
            "   topology, openings, edges and every modeled detail exactly. Do not add,\n" +
            "   remove, move, resize, reshape or reinterpret geometry. Change only the\n" +
            "   requested materials, textures, lighting, atmosphere and background.`\n" +
            "   Follow it with the human's visual brief and only those Soul influences\n" +
            "   the human explicitly approved for this rendering.\n" +
            "7. Treat the viewport PNG as immutable source evidence. Preserve camera,\n" +
            "   silhouette, proportions, object count, openings and modeled details.\n" +
            "   Rendering may change only materials, textures, light, atmosphere and\n" +
            "   background unless the human explicitly approves a geometry change.\n" +
            "8. The request file alone is not upload authority. Continue only when\n" +
            "   the human explicitly asks for this rendering in the active turn.\n" +
            "   Every chosen perspective is a separate image turn and requires its\n" +
            "   own explicit current approval.\n" +
            "9. Call the exposed `image_generate` tool once with the viewport PNG as\n" +
            "   `image_url` and the request's geometry-preserving brief as prompt.\n" +
            "   The tool's result must report provider `openai-codex`. If it reports\n" +
            "   anything else, requests an API key/credit, or fails, stop without a\n" +
            "   fallback. Never use FAL, Nous, URL fetch, another provider or a paid\n" +
            "   API route.\n" +
            "10. On success, use `daltalor_write_text` to create one JSON request\n" +
            "   below `rendering/imports/` with the exact schema and fields printed in\n" +
            "   the matching render request. The `sourceImagePath` must be the absolute\n" +
            "   local file path returned by `image_generate` inside the fixed Hermes\n" +
            "   image cache. Do not encode, rewrite or copy the binary yourself.\n" +
            "11. Wait for DaltaLor to write the matching receipt below\n" +
            "   `rendering/imports/receipts/` and the PNG/JPEG below\n" +
            "   `rendering/results/`. Only then report success. DaltaLor may open\n" +
            "   the local result automatically exactly once when that option is\n" +
            "   enabled. If local opening is not confirmed, say so and direct the\n" +
            "   human to `Open Last Rendering`; never claim that an image was opened\n" +
            "   merely because it appeared in the agent chat. A bounded\n" +
            "   reconciliation watcher imports it without Recompute, Save-toggle or\n" +
            "   another human action; do not ask the human to toggle anything and do\n" +
            "   not create a post-render reset plan.\n\n" +
            "Security boundary: the only allowed external operation is the explicitly\n" +
            "human-approved `openai-codex` OAuth image turn. DaltaLor performs only\n" +
            "a local, path-validated, size-limited and magic-byte-validated import from\n" +
            "the fixed Hermes image cache. API keys, pay-as-you-go, credits, web tools,\n" +
            "arbitrary URLs and silent provider fallback remain prohibited.";
    }

    /// <summary>
    /// Rebuilds v9 from v10. Steps 1 and 2 revert to one German question offering Preview, Bake or
    /// textured Bake, followed by a human-or-agent capture question. The three folder buttons
    /// collapse to Open Folder and Open Last. The local-opening rule loses 'exactly once' and the
    /// Open Last Rendering fallback.
    /// </summary>
    private static string BuildLegacyRenderingWorkflowV9()
    {
        // The first target runs from the start of step 1 to 'it writes PNGs to'. Its replacement
        // ends with the same words, so it rejoins the untouched rendering/viewport_inputs line.
        // The second target starts after 'The human may frame several views;', so that sentence is
        // kept. The third ends at 'A bounded', and its replacement ends there too, leaving the
        // rest of step 11 intact. An unmatched target leaves v10 wording in the v9 text instead of
        // raising an error.
        return BuildRenderingWorkflow()
            .Replace("rendering-workflow/v10", "rendering-workflow/v9", StringComparison.Ordinal)
            .Replace(
                "1. Enter this workflow when the human chooses Rendering at the geometry\n   handoff. Recommend the fast Preview route unless the human explicitly\n   needs Rhino objects, layers or baked materials. Never make Bake a\n   rendering prerequisite.\n2. Recommend the visible component as the normal fast route: `Am\n   einfachsten stellst du in Rhino deine Perspektive ein und speicherst\n   sie mit Save Rhino Viewport aus 2 Project. Soll ich dir die Komponente\n   aufs Canvas setzen, oder moechtest du sie selbst hineinziehen? Ich kann\n   die aktuelle Ansicht auch automatisch aufnehmen; die\n   Bildausschnittsteuerung ist dabei manchmal umstaendlicher.`\n   - Human capture: place at most one visible component when requested;\n     it writes PNGs to",
                "1. Ask once: `Willst du ein Rendering - schnell aus der aktuellen\n   Preview, nach einem Bake oder nach einem texturierten Bake?` Recommend\n   the fast Preview route unless the human needs Rhino objects, layers\n   or baked materials. Never make Bake a rendering prerequisite.\n2. Recommend the human capture as the normal fast route and ask:\n   `Moechtest du die Perspektive(n) selbst mit\n   Save Rhino Viewport aufnehmen, oder soll ich die aktuelle Ansicht\n   direkt fotografieren?`\n   - Human capture: the visible component writes PNGs to",
                StringComparison.Ordinal)
            .Replace(
                "`Open Folder` shows captures, while `Open Results Folder` and `Open\n     Last Rendering` give direct access to finished images. Do not create\n     another component or repeat their captures.",
                "`Open Folder` shows them and `Open Last` opens the newest result or\n     capture. Do not create another component or repeat their captures.",
                StringComparison.Ordinal)
            .Replace(
                "the local result automatically exactly once when that option is\n   enabled. If local opening is not confirmed, say so and direct the\n   human to `Open Last Rendering`; never claim that an image was opened\n   merely because it appeared in the agent chat. A bounded",
                "the local result automatically when that option is enabled. A bounded",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Rebuilds v8 from v9. Step 2 drops the recommendation, the agent-capture bullet drops the
    /// cumbersome warning, step 3 names the input Hide Grasshopper Preview, and step 4 becomes a
    /// hard stop: an unusable viewport blocks the image call even after approval. For example, v9's
    /// '2. Recommend the human capture as the normal fast route and ask:\n   `Moechtest' becomes
    /// '2. For the fast route ask: `Moechtest'. This joins the German question onto the step line
    /// and leaves the rest of the question unchanged.
    /// </summary>
    private static string BuildLegacyRenderingWorkflowV8()
    {
        // The first two steps match text that exists only in v9's output. The agent-capture line
        // is matched with five-space indentation after the line break, so it must keep the same
        // indentation as the text produced by the earlier builders.
        return BuildLegacyRenderingWorkflowV9()
            .Replace("rendering-workflow/v9", "rendering-workflow/v8", StringComparison.Ordinal)
            .Replace(
                "2. Recommend the human capture as the normal fast route and ask:\n   `Moechtest",
                "2. For the fast route ask: `Moechtest",
                StringComparison.Ordinal)
            .Replace(
                "- Agent capture: say briefly that automatic capture can be more\n     cumbersome, then read",
                "- Agent capture: read",
                StringComparison.Ordinal)
            .Replace(
                "3. `Save Rhino Viewport` captures exactly what is visible, including the\n   Grasshopper preview. Keep `Rhino Only` false for direct Preview\n   rendering. Set it true only when",
                "3. Keep `Hide Grasshopper Preview` false for a direct Preview rendering.\n   Set it true only when",
                StringComparison.Ordinal)
            .Replace(
                "4. Every capture writes an advisory quality report but still creates its\n   PNG and matching local request. Inspect the selected image yourself.\n   If geometry is absent, tiny, clipped or illegible, ask whether the\n   human wants to reframe it before spending the approved image turn.\n   Never loop on the pixel classifier.",
                "4. Inspect the selected viewport PNG before any image call. If the\n   intended geometry is absent, tiny, clipped, dominated by selection\n   overlays or not legible, stop before upload even when the human has\n   already approved rendering. Framing quality overrides upload\n   permission. Ask the human to frame the Rhino view and trigger `Save\n   Now` once, or offer one fixed camera slot/view action. Use the new\n   matching request. Do not call `image_generate`. Never spend an image\n   turn on an unusable viewport.",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Rebuilds v7 from v8 with one content change to step 4. The stop-before-upload rule stays,
    /// but the selection-overlay case and the sentence saying framing quality overrides upload
    /// permission are gone. The camera-slot offer becomes one named allowlisted view action.
    /// </summary>
    private static string BuildLegacyRenderingWorkflowV7()
    {
        // The step 4 target is exactly the replacement text written by the v8 builder, so the two
        // methods must be edited together. If v8's step 4 is reworded, this Replace finds nothing
        // and v7 quietly carries the v8 step. The header token goes from v10 to v9 to v8 in the
        // nested calls and from v8 to v7 here.
        return BuildLegacyRenderingWorkflowV8()
            .Replace("rendering-workflow/v8", "rendering-workflow/v7", StringComparison.Ordinal)
            .Replace(
                "4. Inspect the selected viewport PNG before any image call. If the\n   intended geometry is absent, tiny, clipped, dominated by selection\n   overlays or not legible, stop before upload even when the human has\n   already approved rendering. Framing quality overrides upload\n   permission. Ask the human to frame the Rhino view and trigger `Save\n   Now` once, or offer one fixed camera slot/view action. Use the new\n   matching request. Do not call `image_generate`. Never spend an image\n   turn on an unusable viewport.",
                "4. Inspect the selected viewport PNG before any image call. If the\n   intended geometry is absent, tiny, clipped or not legible, stop\n   before upload and ask the human to frame the Rhino view and trigger\n   `Save Now` once, or offer one named allowlisted view action. Use the\n   new matching request. Never spend an image turn on an empty or\n   unusable viewport.",
                StringComparison.Ordinal);
    }
}
