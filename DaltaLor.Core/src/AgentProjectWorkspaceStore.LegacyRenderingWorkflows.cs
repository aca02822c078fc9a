/*
 * Reproduces, word for word, six earlier versions of a generated Markdown "Optional rendering
 * workflow" guide. Each version is returned by its own parameterless static builder. V6 is the
 * base literal. V5, V4 and V3 are each built from the next newer version by chained ordinal
 * `Replace` calls that swap the version tag in the marker comment and cut or renumber exact
 * passages. V2 and V1 are separate literals. Because `Replace` returns its input unchanged when a
 * pattern does not match, any rewording or re-wrapping of the V6 text can quietly leave V3–V5
 * carrying V6 wording.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
namespace DaltaLor.Core;

public static partial class AgentProjectWorkspaceStore
{
    /// <summary>
    /// This is the full V6 text and the source for V5, V4 and V3. The later `Replace` patterns copy
    /// its exact spelling, its "\n" line breaks and its three-space continuation indents. Keep this
    /// literal and those patterns in step. The first line is an HTML comment carrying the
    /// "rendering-workflow/v6" tag, which each derived builder rewrites. Steps run from 1 to 10.
    /// Step 3 (viewport inspection), step 4 (soul question) and step 5 (fixed system instruction)
    /// are the passages that the older versions lack or renumber.
    /// </summary>
    private static string BuildLegacyRenderingWorkflowV6() => "<!-- daltalor-generated: rendering-workflow/v6 -->\n" +
        "# Optional rendering workflow\n\n" +
        "Use this only after the modeled geometry is Activated and the human has\n" +
        "confirmed that the visible result is correct. Rhino baking is optional\n" +
        "and separate; a final rendering does not require baked geometry.\n\n" +
        "1. Ask once: `Brauchst du ein Rendering?`\n" +
        "2. If yes, use or create the `Save Rhino Viewport` component. It writes\n" +
        "   a local PNG to `rendering/viewport_inputs/` and a matching request to\n" +
        "   `rendering/requests/`. After the geometry was baked, keep\n" +
        "   `Hide Grasshopper Preview` enabled so the capture contains clean Rhino\n" +
        "   geometry without red Grasshopper preview or selection overlays.\n" +
        "3. Inspect the selected viewport PNG before any image call. If the\n" +
        "   intended geometry is absent, tiny, clipped or not legible, stop\n" +
        "   before upload and ask the human to frame the Rhino view and trigger\n" +
        "   `Save Now` once. Use the new matching request. Never spend an image\n" +
        "   turn on an empty or unusable viewport.\n" +
        "4. Read `agent/behavior/ACTIVE_SOUL.md`, then ask one concise combined\n" +
        "   question for materials/textures, lighting, atmosphere and background,\n" +
        "   and whether its active Architect and Art Style influences should be\n" +
        "   included. Never include either influence silently. If the human gives\n" +
        "   no visual direction, use a photorealistic architectural rendering.\n" +
        "5. Build the image prompt with this non-negotiable system instruction:\n" +
        "   `The supplied CAD viewport is immutable geometry evidence. Preserve\n" +
        "   camera, perspective, framing, silhouette, proportions, object count,\n" +
        "   topology, openings, edges and every modeled detail exactly. Do not add,\n" +
        "   remove, move, resize, reshape or reinterpret geometry. Change only the\n" +
        "   requested materials, textures, lighting, atmosphere and background.`\n" +
        "   Follow it with the human's visual brief and only those Soul influences\n" +
        "   the human explicitly approved for this rendering.\n" +
        "6. Treat the viewport PNG as immutable source evidence. Preserve camera,\n" +
        "   silhouette, proportions, object count, openings and modeled details.\n" +
        "   Rendering may change only materials, textures, light, atmosphere and\n" +
        "   background unless the human explicitly approves a geometry change.\n" +
        "7. The request file alone is not upload authority. Continue only when\n" +
        "   the human explicitly asks for this rendering in the active turn.\n" +
        "8. Call the exposed `image_generate` tool once with the viewport PNG as\n" +
        "   `image_url` and the request's geometry-preserving brief as prompt.\n" +
        "   The tool's result must report provider `openai-codex`. If it reports\n" +
        "   anything else, requests an API key/credit, or fails, stop without a\n" +
        "   fallback. Never use FAL, Nous, URL fetch, another provider or a paid\n" +
        "   API route.\n" +
        "9. On success, use `daltalor_write_text` to create one JSON request\n" +
        "   below `rendering/imports/` with the exact schema and fields printed in\n" +
        "   the matching render request. The `sourceImagePath` must be the absolute\n" +
        "   local file path returned by `image_generate` inside the fixed Hermes\n" +
        "   image cache. Do not encode, rewrite or copy the binary yourself.\n" +
        "10. Wait for DaltaLor to write the matching receipt below\n" +
        "   `rendering/imports/receipts/` and the PNG/JPEG below\n" +
        "   `rendering/results/`. Only then report success. DaltaLor may open\n" +
        "   the local result automatically when that option is enabled. A bounded\n" +
        "   reconciliation watcher imports it without Recompute, Save-toggle or\n" +
        "   another human action; do not ask the human to toggle anything.\n\n" +
        "Security boundary: the only allowed external operation is the explicitly\n" +
        $"human-approved `openai-codex` OAuth image turn. DaltaLor performs only\n" +
        $"a local, path-validated, size-limited and magic-byte-validated import from\n" +
        $"the fixed Hermes image cache. API keys, pay-as-you-go, credits, web tools,\n" +
        $"arbitrary URLs and silent provider fallback remain prohibited.";

    /// <summary>
    /// V5 is V6 with the tag changed and two sentences removed: the `Hide Grasshopper Preview` note
    /// in step 2 and the reconciliation-watcher note in step 10. Each removed pattern starts with
    /// the space before its sentence. For example, step 2 then ends "`rendering/requests/`."
    /// directly followed by "\n3. Inspect", and step 10 ends "when that option is enabled."
    /// followed by "\n\nSecurity boundary". Step numbering stays 1–10.
    /// </summary>
    private static string BuildLegacyRenderingWorkflowV5() => BuildLegacyRenderingWorkflowV6()
        .Replace("rendering-workflow/v6", "rendering-workflow/v5", StringComparison.Ordinal)
        .Replace(" After the geometry was baked, keep\n   `Hide Grasshopper Preview` enabled so the capture contains clean Rhino\n   geometry without red Grasshopper preview or selection overlays.", string.Empty, StringComparison.Ordinal)
        .Replace(" A bounded\n   reconciliation watcher imports it without Recompute, Save-toggle or\n   another human action; do not ask the human to toggle anything.", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// V4 starts from V5, not V6, so the tag being replaced is "rendering-workflow/v5". The second
    /// pattern spans a line break inside the intro paragraph. It cuts the Rhino-baking sentence and
    /// leaves "confirmed that the visible result is correct." followed by the existing "\n\n1. Ask
    /// once". If the intro in V6 is re-wrapped, this pattern no longer matches and V4 keeps the
    /// baking sentence.
    /// </summary>
    private static string BuildLegacyRenderingWorkflowV4() => BuildLegacyRenderingWorkflowV5()
        .Replace("rendering-workflow/v5", "rendering-workflow/v4", StringComparison.Ordinal)
        .Replace("confirmed that the visible result is correct. Rhino baking is optional\n" +
                 "and separate; a final rendering does not require baked geometry.", "confirmed that the visible result is correct.", StringComparison.Ordinal);

    /// <summary>
    /// Dropping the viewport-inspection step leaves a gap in the numbering, so each later step is
    /// renumbered one at a time, from "5." down to "4." and so on. Each pattern includes the step's
    /// opening words, so a bare "5. " can't match inside the "10." step or elsewhere. For example,
    /// "10. Wait for DaltaLor" becomes "9. Wait for DaltaLor". The order matters: if "4.
    /// Read" were handled after "5. Build" became "4. Build", the inspection-block pattern would
    /// still work, but a shorter pattern on "4." alone would hit two steps.
    /// </summary>
    private static string BuildLegacyRenderingWorkflowV3() => BuildLegacyRenderingWorkflowV4()
        .Replace("rendering-workflow/v4", "rendering-workflow/v3", StringComparison.Ordinal)
        .Replace("3. Inspect the selected viewport PNG before any image call. If the\n" +
                 "   intended geometry is absent, tiny, clipped or not legible, stop\n" +
                 "   before upload and ask the human to frame the Rhino view and trigger\n" +
                 "   `Save Now` once. Use the new matching request. Never spend an image\n" +
                 "   turn on an empty or unusable viewport.\n" +
                 "4. Read", "3. Read", StringComparison.Ordinal)
        .Replace("5. Build the image prompt", "4. Build the image prompt", StringComparison.Ordinal)
        .Replace("6. Treat the viewport PNG", "5. Treat the viewport PNG", StringComparison.Ordinal)
        .Replace("7. The request file alone", "6. The request file alone", StringComparison.Ordinal)
        .Replace("8. Call the exposed", "7. Call the exposed", StringComparison.Ordinal)
        .Replace("9. On success", "8. On success", StringComparison.Ordinal)
        .Replace("10. Wait for DaltaLor", "9. Wait for DaltaLor", StringComparison.Ordinal);

    /// <summary>
    /// V2 is a standalone literal, so edits to V6 do not reach it. Compared with V3's derived text,
    /// it has neither the soul-reading question nor the fixed system-instruction prompt step. The
    /// remaining steps therefore run from 1 to 7: capture, immutable evidence, upload authority,
    /// one `image_generate` call, import request and receipt wait. Its closing security-boundary
    /// paragraph matches V6's.
    /// </summary>
    private static string BuildLegacyRenderingWorkflowV2() => "<!-- daltalor-generated: rendering-workflow/v2 -->\n" +
        "# Optional rendering workflow\n\n" +
        "Use this only after the modeled geometry is Activated and the human has\n" +
        "confirmed that the visible result is correct.\n\n" +
        "1. Ask once: `Brauchst du ein Rendering?`\n" +
        "2. If yes, use or create the `Save Rhino Viewport` component. It writes\n" +
        "   a local PNG to `rendering/viewport_inputs/` and a matching request to\n" +
        "   `rendering/requests/`.\n" +
        "3. Treat the viewport PNG as immutable source evidence. Preserve camera,\n" +
        "   silhouette, proportions, object count, openings and modeled details.\n" +
        "   Rendering may change only materials, textures, light, atmosphere and\n" +
        "   background unless the human explicitly approves a geometry change.\n" +
        "4. The request file alone is not upload authority. Continue only when\n" +
        "   the human explicitly asks for this rendering in the active turn.\n" +
        "5. Call the exposed `image_generate` tool once with the viewport PNG as\n" +
        "   `image_url` and the request's geometry-preserving brief as prompt.\n" +
        "   The tool's result must report provider `openai-codex`. If it reports\n" +
        "   anything else, requests an API key/credit, or fails, stop without a\n" +
        "   fallback. Never use FAL, Nous, URL fetch, another provider or a paid\n" +
        "   API route.\n" +
        "6. On success, use `daltalor_write_text` to create one JSON request\n" +
        "   below `rendering/imports/` with the exact schema and fields printed in\n" +
        "   the matching render request. The `sourceImagePath` must be the absolute\n" +
        "   local file path returned by `image_generate` inside the fixed Hermes\n" +
        "   image cache. Do not encode, rewrite or copy the binary yourself.\n" +
        "7. Wait for DaltaLor to write the matching receipt below\n" +
        "   `rendering/imports/receipts/` and the PNG/JPEG below\n" +
        "   `rendering/results/`. Only then report success. DaltaLor may open\n" +
        "   the local result automatically when that option is enabled.\n\n" +
        "Security boundary: the only allowed external operation is the explicitly\n" +
        $"human-approved `openai-codex` OAuth image turn. DaltaLor performs only\n" +
        $"a local, path-validated, size-limited and magic-byte-validated import from\n" +
        $"the fixed Hermes image cache. API keys, pay-as-you-go, credits, web tools,\n" +
        $"arbitrary URLs and silent provider fallback remain prohibited.";

    /// <summary>
    /// V1 has no "daltalor-generated" marker comment, unlike every later version. Its text
    /// describes only the local capture and result-folder contract, with no image tool step.
    /// </summary>
    private static string BuildLegacyRenderingWorkflowV1() => "# Optional rendering workflow\n\n" +
        "Use this only after the modeled geometry is Activated and the human has\n" +
        "confirmed that the visible result is correct.\n\n" +
        "1. Ask once: `Brauchst du ein Rendering?`\n" +
        "2. If yes, use or create the `Save Rhino Viewport` component. It writes\n" +
        "   a local PNG to `rendering/viewport_inputs/` and a matching request to\n" +
        "   `rendering/requests/`.\n" +
        "3. Treat the viewport PNG as immutable source evidence. Preserve camera,\n" +
        "   silhouette, proportions, object count, openings and modeled details.\n" +
        "   Rendering may change only materials, textures, light, atmosphere and\n" +
        "   background unless the human explicitly approves a geometry change.\n" +
        "4. Put a returned PNG or JPEG into `rendering/results/`. DaltaLor may\n" +
        "   open a new local result automatically when that option is enabled.\n\n" +
        "Current hard boundary: this project supplies the local capture, request\n" +
        "and result-folder contract. It does not authorize or expose an image API,\n" +
        "API key, pay-as-you-go service, web upload or silent cloud fallback. Do\n" +
        "not claim a rendering was generated unless a separately approved image\n" +
        "capability actually returned the file.";
}
