/*
 * Upgrades a prior agent-instructions text to the v40 reference-intake wording through a chain of
 * exact, ordinal text replacements. The v39 tag and three whole passages are swapped for revised
 * or shorter ones, and the rest of the input is returned unchanged.
 */
namespace DaltaLor.Core;

/// <summary>
/// Reference intake wording for guide-v40.
/// </summary>
internal static class ReferenceStartGuidance
{
    /// <summary>
    /// Each Replace matches only the exact old passage, including its \n line breaks and backticks.
    /// A prior text that differs by one character keeps that old passage but still gets the v40
    /// tag. The steps are independent, since no replacement's output is what a later one searches
    /// for. A null prior throws at the first Replace call.
    /// </summary>
    internal static string Agents(string prior) => prior
        .Replace("project-agent-instructions/v39",
            "project-agent-instructions/v40", StringComparison.Ordinal)
        .Replace(
            "If the Canvas is empty and no goal was given: offer geometry, vision/strategy,\nor a demo prompt. Mention once: photos/plans can be sent in chat or placed in\ngeometry_references/user/. For selected references read geometry_references/README.md.\nDo not mention engineering sources yet. Vision is discussion.",
            "Check capsule/overview: Canvas is empty means no model, not no infrastructure.\nNo goal: offer vision, geometry, a demo prompt or reference-based modelling; for\nexisting models also edit/extend. FIRST reply: photos, PDF plans, Excel or text\nvia chat or geometry_references/user/; its README lists readers/limits.\nClear goal: skip menu. References describe geometry. Vision is discussion.\nDo not mention engineering sources yet.",
            StringComparison.Ordinal)
        .Replace(
            "- Rendering: `agent/knowledge/RENDERING_WORKFLOW.md` FIRST: choose capture with the human and verify the return path before generating once.",
            "- Rendering: `agent/knowledge/RENDERING_WORKFLOW.md` FIRST; agree capture, verify return, generate once.",
            StringComparison.Ordinal)
        .Replace(
            "Reuse ProjectTaskCapsule: full-graph fingerprint, Station paths/interfaces,\nobject/port IDs. Reuse unchanged context. Without capsule read\n`project/project_manifest.json` and `canvas/OVERVIEW.md` once. Refresh stale state;\nold candidates are not active proof.",
            "Reuse ProjectTaskCapsule (graph SHA, Station paths/ports). Without it read\n`project/project_manifest.json` and `canvas/OVERVIEW.md` once. Refresh stale state;\nold candidates are not active proof.",
            StringComparison.Ordinal);
}
