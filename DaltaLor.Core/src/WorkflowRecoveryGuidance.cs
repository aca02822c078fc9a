/*
 * Upgrades previously written guidance texts to their next version by plain string replacement.
 * Each method takes the prior text, bumps its version marker and swaps known passages for revised
 * wording; Canvas and Presentation also append a paragraph. Replace is ordinal and replaces every
 * occurrence. A passage whose exact text, including line breaks and leading spaces, is not found
 * is left unchanged without error, so the output can mix old and new wording. The version marker
 * is bumped even when no passage matches.
 */
namespace DaltaLor.Core;
/// <summary>Small canonical patches applied to versioned project guidance texts.</summary>
public static class WorkflowRecoveryGuidance
{
    /// <summary>
    /// The order of replacements matters. The second replacement inserts a sentence ending in
    /// "geometry_references/user/; use available readers, never claim unread images.", and the last
    /// replacement rewrites that same sentence. The net text therefore reads
    /// "geometry_references/user/. For selected references read geometry_references/README.md."
    /// Moving the last step earlier would leave the intermediate wording. Running Agents again on
    /// its own output changes nothing, since none of the original patterns remain.
    /// </summary>
    public static string Agents(string prior) => prior
        .Replace("project-agent-instructions/v38", "project-agent-instructions/v39")
        .Replace("or a demo prompt. Do not mention engineering sources yet. Vision is discussion.",
            "or a demo prompt. Mention once: photos/plans can be sent in chat or placed in\ngeometry_references/user/; use available readers, never claim unread images.\nDo not mention engineering sources yet. Vision is discussion.")
        .Replace("two repairs across the WHOLE workflow; planned steps are separate.",
            "two code repairs across the WHOLE workflow; stale refreshes are separate.\nUse FIRST_BUILD.md for recovery; distinguish host rejection from your own stop.")
        .Replace("object/port IDs. Do not reread unchanged manifest/graph. If no capsule is available, read\n`project/project_manifest.json` and `canvas/OVERVIEW.md` once. Load only relevant\ndetail. Refresh after a changed/stale state, never rely on an old candidate as\nproof of the active Last-Good Station.",
            "object/port IDs. Reuse unchanged context. Without capsule read\n`project/project_manifest.json` and `canvas/OVERVIEW.md` once. Refresh stale state;\nold candidates are not active proof.")
        .Replace("Work only inside this confirmed generated project root. Preserve the human's\nlanguage and preferences from `agent/behavior/ACTIVE_SOUL.md`; Soul never grants\npermissions. Explain results in ordinary language, not compiler/SHA jargon.",
            "Work in this confirmed project root. Use the human's language and\n`agent/behavior/ACTIVE_SOUL.md` preferences; Soul grants no permissions.\nExplain results plainly.")
        .Replace("- Edit an existing Station: read its canonical `station.md` with the exact task;\n  use the returned StationEditCapsule. File-only agents read\n  `agent/knowledge/STATION_EDIT_WORKFLOW.md` for the same protected candidate path.",
            "- Existing Station: canonical `station.md` + task, returned StationEditCapsule;\n  file-only: `agent/knowledge/STATION_EDIT_WORKFLOW.md` (same protected path).")
        .Replace("geometry_references/user/; use available readers, never claim unread images.",
            "geometry_references/user/. For selected references read geometry_references/README.md.");

    /// <summary>
    /// Most patterns start with three spaces of indentation and contain embedded line breaks, so
    /// they match only text laid out exactly that way. Several replacements keep a trailing
    /// fragment such as "OutcomeUnknown, unresolved timeout," or "Host supplies". That lets the
    /// unchanged continuation of the line still join the new wording.
    /// </summary>
    public static string FirstBuild(string prior) => prior
        .Replace("first-build-card/v18", "first-build-card/v19")
        .Replace("   Describe ports; expose useful adjustments, even if unrequested;",
            "   Audit each independent design dimension/count/spacing before code. Expose useful\n   local refinements as secondary, even if unrequested; declare sensible bounds;")
        .Replace("   main at GLOBAL file start too. A row move never implies local-only controls.",
            "   main in the GLOBAL left column, at their row height. A row move is not local-only.")
        .Replace("5. Rejection: repair the specific issue, same step and fresh planId. Maximum two\n   repair submissions for the entire workflow, including pre-write validation\n   errors. Never restart IDs to evade this. OutcomeUnknown, unresolved timeout,",
            "5. Rejected STALE_CANVAS_PLAN: no code repair. Refresh full graph, preserve user edits;\n   one fresh plan, repeated stale: pause. Other errors: two code repairs/workflow,\n   including evidenced pre-write errors. Exhausted: human Agent Start > Approve one\n   workflow repair. CANVAS_WORKFLOW.md for details. OutcomeUnknown, unresolved timeout,")
        .Replace("   WorkflowSummary is advisory. Continue only after proven Activated steps.",
            "   Summary is advisory; check receipt reasons. Missing evidence is not a failure.")
        .Replace("   Multi-Station: workflowStep:\n   new GUID workflowId, index=1, count=agreed Stations in THIS increment, previousPlanId=null.",
            "   Multi-Station workflowStep: new workflowId, index=1, count=agreed, previousPlanId=null.")
        .Replace("   Deliver its real result BEFORE generating later Stations' complete code.",
            "   Verify its result BEFORE writing later Stations.")
        .Replace("   Create ONE complete local_sync Station with valid non-empty geometry.",
            "   ONE complete local_sync Station per step, valid non-empty geometry.")
        .Replace("   No manual copies/old regrouping; straight Station row, no layout loops.",
            "   No manual copies/old regrouping; straight Station row.")
        .Replace("   destinationPortId is the new input ID. AddedConnections includes UI/Guide\n   wires too; these are not geometry dependencies.",
            "   destinationPortId=new input ID. UI/Guide wires are not geometry dependencies.")
        .Replace("Point/vector/plane\nanchors may use tags:[\"reference\"]: hides only preview, not data/wires.",
            "Anchors: tags:[\"reference\"] hide preview only.")
        .Replace("   (theme 1..60 chars). No artificial extras. Names/units; create_control_group with ref,\n   nickName, members (1..32 NEW sliders/toggles/value lists/panels). Host supplies",
            "   (theme 1..60 chars). No artificial extras. Names/units; create_control_group:\n   ref,nickName,members (1..32 NEW controls). Host supplies")
        .Replace("First pure-additive bundles may use sourceGraphSha256=current and omit\ncreatedAtUtc. Later steps need the exact full-graph SHA.",
            "First pure-additive bundles: sourceGraphSha256=current, createdAtUtc optional.\nLater steps: exact full-graph SHA.");

    /// <summary>
    /// Bumps the version marker and rewrites the single repair-count sentence; both must match
    /// exactly, line break included.
    /// </summary>
    public static string Planning(string prior) => prior
        .Replace("station-planning/v1", "station-planning/v2")
        .Replace("Two repairs across each agreed workflow remain separate\nfrom planned steps.",
            "Two code repairs across each agreed workflow remain separate\nfrom planned steps and verified stale refreshes; FIRST_BUILD.md defines recovery.");

    /// <summary>
    /// Replace applies only to prior, and the paragraph is concatenated after it. Each call appends
    /// the paragraph again, so patching an already patched text adds a second copy.
    /// </summary>
    public static string Canvas(string prior) => prior
        .Replace("canvas-workflow/v21", "canvas-workflow/v22") + "\n" +
        "STALE_CANVAS_PLAN is a concurrency refusal before geometry mutation, not a code failure.\n" +
        "Read the fresh full graph, preserve human moves/preview, then one fresh plan in the\n" +
        "same authorized scope. Repeated staleness: coordinate a pause, no retry loop.\n" +
        "Do not count verified stale refreshes as code repairs or invent absent failures.\n" +
        "For progressive recovery and one human-approved extra repair use FIRST_BUILD.md.\n";

    /// <summary>
    /// Same shape as Canvas: the version bump is followed by an appended paragraph that repeats on
    /// every call.
    /// </summary>
    public static string Presentation(string prior) => prior
        .Replace("station-presentation/v13", "station-presentation/v14") + "\n" +
        "New front controls stay in the global LEFT column, starting near their own row's\n" +
        "measured title height; collision avoidance may put later groups lower. Existing\n" +
        "rows are preserved. Main copies stay local; useful secondary refinements should\n" +
        "be exposed, not buried in code. No quota, tolerance sliders or duplicate values.\n";
}
