/*
 * Holds the guidance text the native UX shows to an agent: a fixed Markdown quick guide to the
 * components, and two functions that upgrade a previously generated guidance card into its next
 * revision. Both functions work the same way. They first change the version marker, then rewrite
 * exact phrases with a chain of ordinal, case-sensitive Replace calls, and finally append a fixed
 * trailer. Each Replace works on the result of the one before it. A phrase that is absent from the
 * input is left alone and raises no error, but the trailer is still appended. A null input throws
 * as soon as the first Replace is called on it.
 */
namespace DaltaLor.Core;

/// <summary>Compact guidance resources for the native UX.</summary>
public static class AgentUxGuidance
{
    /// <summary>Component-by-component explanation source.</summary>
    public const string Components =
        "<!-- daltalor-generated: component-quick-guide/v1 -->\n" +
        "# Explain the right component at the right moment\n" +
        "Not startup reading. Answer in the human's language. Name purpose, connections,\n" +
        "the one human action and the visible result. Do not place every component.\n" +
        "\n" +
        "- Scene Layers: collects connected geometry into named channels. Rename each\n" +
        "  input (Glass, Concrete, Timber); zoom in for +/−. Scene connects to Structured\n" +
        "  Bake to Rhino. Collection alone does not create Rhino objects.\n" +
        "- Structured Bake to Rhino: the preferred multi-material Bake. One project\n" +
        "  layer plus a sublayer/material per nonempty Scene channel. The human presses\n" +
        "  Bake Now once; Rhino Undo and ownership receipts remain. Read RHINO_BAKE_WORKFLOW.md.\n" +
        "- Bake to Rhino: simple direct geometry → one chosen layer/material; optional\n" +
        "  existing local texture. Configure first, then human Bake Now. Not needed to render.\n" +
        "- Rhino Actions: fixed view/Zoom Extents/Redraw selection plus Run Now button.\n" +
        "  Changes the view, not geometry. Offer when the human wants framing/navigation;\n" +
        "  never change the camera merely because they accepted current-view capture.\n" +
        "  Read RHINO_ACTIONS_WORKFLOW.md only to operate it.\n" +
        "- Save Rhino Viewport: saves the framed current view to project viewport_inputs\n" +
        "  with a matching render request. Rhino Only false includes GH preview. Save Now\n" +
        "  captures; Open Results/Last Rendering show proven local results. Read RENDERING_WORKFLOW.md.\n" +
        "- DaltaLor Settings: optional expert controls, NOT needed for normal modeling.\n" +
        "  Canvas Scope selects mirrored context; Context Updates chooses automatic/manual;\n" +
        "  Parameters scopes shared controls; Refresh Now publishes current context.\n" +
        "  Defaults Full Definition / Automatic / All Controls suit normal use. Manual mode\n" +
        "  needs explicit refresh before another plan; no setting expands permissions.\n" +
        "- Agent Start: project entry and exact start prompt. Optional named containers\n" +
        "  are OFF by default and affect future Stations only, never existing networks.\n" +
        "  Data trees and geometry previews remain unchanged; containers do not replace Stations.\n" +
        "\n" +
        "The component Guide / Explanation & Status output provides in-file help.\n" +
        "Mention Settings when context updates are the issue, Rhino Actions when framing\n" +
        "is the issue, and Bake/render choices after visually accepted geometry. Otherwise\n" +
        "stay with the current task; this is not an extra mandatory reading sequence.";

    /// <summary>
    /// Turns a first-build card from revision v4 into v5. It keeps the searched sentence "Read
    /// WORKFLOW_BUNDLE_TEMPLATE.json once" and puts a new sentence, plus a newline, in front of it.
    /// For example, "...v4 ... Read WORKFLOW_BUNDLE_TEMPLATE.json once." becomes "...v5 ... New
    /// Stations are TEXT workflow bundles, not .gh/.ghs or binary files.\nRead
    /// WORKFLOW_BUNDLE_TEMPLATE.json once." with the two-line containers note after it. The
    /// searched sentence is still present in the output, so running the function on its own result
    /// inserts the Stations sentence again and appends the note a second time.
    /// </summary>
    public static string FirstBuild(string previous)
        => previous.Replace(
                "first-build-card/v4",
                "first-build-card/v5",
                System.StringComparison.Ordinal)
            .Replace(
                "Read WORKFLOW_BUNDLE_TEMPLATE.json once",
                "New Stations are TEXT workflow bundles, not .gh/.ghs or binary files.\nRead WORKFLOW_BUNDLE_TEMPLATE.json once",
                System.StringComparison.Ordinal)
            + "\nOptional containers: host inserts them; submit unchanged ports/wires.\n"
            + "Follow actual addedConnections paths; no duplicates/retrofit. See CANVAS_WORKFLOW.md.";

    /// <summary>
    /// Turns a canvas-workflow card from revision v15 into v16 using six ordinal rewrites. Together
    /// they require the exact human quote for set_script_code, keep confirmationExcerpt at the top
    /// level of the plan, describe wire display in named-container mode, and allow Station
    /// dependency paths that run through containers. None of the searched phrases is spelled out
    /// again in its own replacement. Running the function on its own output therefore changes no
    /// text and only appends the "Human-readable finish" section once more. That section starts
    /// with a newline, so its heading always begins on a new line, even when the input has no
    /// trailing newline.
    /// </summary>
    public static string Canvas(string previous)
        => previous.Replace(
            "canvas-workflow/v15",
            "canvas-workflow/v16",
            System.StringComparison.Ordinal)
            .Replace(
                "scriptCode and exact human confirmationExcerpt.",
                "scriptCode. The exact human confirmationExcerpt belongs ONLY at the top\nlevel of the plan, NEVER inside a set_script_code operation.",
                System.StringComparison.Ordinal)
            .Replace(
                "exact quote from `humanTask` only for delete, disconnect, replaceExisting or",
                "exact quote from `humanTask` for set_script_code, delete, disconnect, replaceExisting or",
                System.StringComparison.Ordinal)
            .Replace(
                "Delete, disconnect, replaceExisting and saveDocument require",
                "set_script_code, delete, disconnect, replaceExisting and saveDocument require",
                System.StringComparison.Ordinal)
            .Replace(
                "use faint display.",
                "use faint display, except the human-enabled named-container mode: numeric\nwires hidden, short geometry wires normal, cross-container geometry wires faint.",
                System.StringComparison.Ordinal)
            .Replace(
                "Verify the bundle receipt and direct Station connections once.",
                "Verify the bundle receipt and real Station dependency paths once (direct Station connections\nor real paths through the optional named containers).",
                System.StringComparison.Ordinal)
            + "\n## Human-readable finish\nLay new native graphs out by dependency, left to right with generous gaps;\navoid backward wires. Keep input controls together with meaningful names.\nDo not move existing user objects to tidy a new graph. After confirmed geometry,\noffer continued modeling, visible structured Bake, or rendering only when wanted.\nTo explain the project's components use COMPONENTS_QUICK_GUIDE.md; load the\nrelevant Bake/action/render card only when that task is actually chosen.";
}
