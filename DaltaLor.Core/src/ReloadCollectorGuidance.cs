/*
 * Supplies agent guidance text for generated projects: two raw-string constants and two functions
 * that upgrade earlier card texts. FirstBuild moves the first-build card from v17 to v18, and Edit
 * moves the station-edit workflow from v9 to v10. Each does this with exact ordinal replacements
 * and then appends fixed lines, so changing ReloadRule changes Edit's output.
 */
namespace DaltaLor.Core;

/// <summary>
/// Agent-facing reload and tree/collector guidance for generated projects.
/// </summary>
public static class ReloadCollectorGuidance
{
    /// <summary>
    /// This is a raw string literal. The closing quotes' indentation is stripped from every line,
    /// and the text ends after its last sentence with no trailing newline, so a card built by Edit
    /// ends without a final line break.
    /// </summary>
    public const string ReloadRule = """
        A matching `PendingExecution` means compiled but still awaiting the WHOLE
        first solution, including all branches. Wait for that Candidate-SHA receipt;
        do not ask for a right-click Reload or submit another write while pending.
        A complete task-bound stationCandidate already selects the protected
        automatic structural route. An already-authorized list/tree input correction
        preserves compatible port identity and wires; do not delete/add the Station.
        Do not invent confirmation excerpts. If the current request does not cover
        a structural change, ask once for that change, not for manual rewiring.
        `RolledBack` explicitly verifies restoration. `OutcomeUnknown`, or a generic
        RuntimeError without restoration proof, stops retries; preserve evidence.
        A timeout is not a failed write and never authorizes blind replay.
        """;

    /// <summary>
    /// Starts with an empty line so the heading is set off from whatever text it is concatenated
    /// after. The raw literal lets the embedded C# sample keep its quotes and fenced block without
    /// escaping.
    /// </summary>
    public const string Collector = """

        ## Whole-collection stations and branchwise stations

        Decide before writing whether this Station processes each data branch or
        collects the complete model once. Native list inputs can cause one execution
        per branch and repeat other inputs or locally generated environment meshes.
        For a whole-model collector, declare each relevant multi-branch geometry
        input as tree and read its full tree. Combine only inside that collector;
        keep meaningful source paths intact elsewhere. Do not globally flatten
        Stations or make required geometry optional to hide a missing connection.

        Example for a declared mesh/tree input `walls` and mesh/list output `result`:
        ```csharp
        var source = context.GetTree<Rhino.Geometry.Mesh>("walls").AllData();
        var result = new System.Collections.Generic.List<Rhino.Geometry.Mesh>();
        foreach (var mesh in source) result.Add(mesh.DuplicateMesh());
        context.SetList("result", result);
        ```
        For branchwise list processing, GetList<T> returns IReadOnlyList<T>.
        Helpers should accept IReadOnlyList<T> or IEnumerable<T>; copy to List<T>
        only when local mutation is needed, never mutate shared input geometry.
        Verify final family counts across the COMPLETE solution, not only one
        execution. Switching just one input to tree does not prove all remaining
        list/item inputs are single-branch. Preserve the intended branchwise cases.
        """;

    /// <summary>
    /// Member access binds tighter than +, so the whole Replace chain runs first. The collector
    /// pointer and a final newline are then appended even when no replacement matched. For example,
    /// a prior of "first-build-card/v17" becomes "first-build-card/v18\nCollectors:
    /// STATION_CONTEXT_API.md (tree inputs).\n".
    /// </summary>
    public static string FirstBuild(string prior) => prior
        .Replace("first-build-card/v17", "first-build-card/v18", StringComparison.Ordinal)
        .Replace(
            "list: context.GetList<T>(\"id\") ->",
            "list: context.GetList<T>(\"id\") [IReadOnlyList] ->",
            StringComparison.Ordinal)
        .Replace(
            "WORKFLOW_BUNDLE_TEMPLATE.json once: stationDefinition + stationCode -> station.md;\nor stationMarkdown, never GH binaries.",
            "WORKFLOW_BUNDLE_TEMPLATE.json once: stationDefinition + stationCode or stationMarkdown.\nNever GH binaries.",
            StringComparison.Ordinal)
        .Replace("Each port: stable id, name, nickname, type, access. Omit uiHint on outputs.",
            "Ports: stable id, name, nickname, type, access; no output uiHint.",
            StringComparison.Ordinal)
        .Replace("Visible geometry stays untagged.", "Visible geometry: untagged.",
            StringComparison.Ordinal)
        .Replace("No invented overloads/web; compiler diagnostics prevail.",
            "No API guesses/web; compiler diagnostics prevail.",
            StringComparison.Ordinal)
        .Replace("Default new Station row: y=300, below the Canvas zero axis, not Agent Start.",
            "Default new row: y=300 below Canvas zero, not Agent Start.",
            StringComparison.Ordinal)
        + "\n" + "Collectors: STATION_CONTEXT_API.md (tree inputs)."
        + "\n";

    /// <summary>
    /// Appends two line breaks and then ReloadRule, so a prior ending in "done." is followed by one
    /// blank line and then "A matching `PendingExecution`". Only the exact phrase pairing Rejected
    /// with RuntimeError is rewritten; other mentions of RuntimeError stay.
    /// </summary>
    public static string Edit(string prior) => prior
        .Replace("station-edit-workflow/v9", "station-edit-workflow/v10", StringComparison.Ordinal)
        .Replace("On `Rejected` or `RuntimeError`", "On `Rejected` or verified `RolledBack`", StringComparison.Ordinal)
        + "\n" + "\n" + ReloadRule;
}
