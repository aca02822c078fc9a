/*
 * Keeps the generated agent-instruction file next to a Station by handing the current text and all
 * older generated texts to GeneratedGuidanceDocumentStore.Ensure. The v5, v3 and v1 texts are
 * written out in full. The current v6 text is v5 with two substitutions and appended paragraphs,
 * v4 is v5 with one bullet removed, and v2 is v1 with one section rewritten. Each text opens with
 * an HTML comment carrying its contract version, which the derivations rewrite. Editing a base
 * text therefore changes every text built from it.
 */
using System.IO;

namespace DaltaLor.Core;

/// <summary>Generated local overlay discovered by agents editing this Station.</summary>
public static class StationAgentGuidanceStore
{
    /// <summary>
    /// Build writes this value in place of the v5 marker, so the generated header and this constant
    /// stay in step.
    /// </summary>
    public const string ContractVersion = "station-agent-instructions/v6";

    /// <summary>
    /// Throws ArgumentNullException for a null layout and makes sure the Station directory exists.
    /// It then passes the current text, the older texts and a migration backup folder to the shared
    /// generated-document store and returns that store's result unchanged.
    /// </summary>
    public static GeneratedGuidanceResolution Ensure(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The directory is created before the store is called, so a Station with no folder yet
        // still has one for its instruction file.
        Directory.CreateDirectory(layout.StationDirectory);
        string editableFile = layout.StationAgentInstructionsFilePath;
        // Example: a root of "/proj" gives "/proj/agent/backups/guidance-migrations", using the
        // platform's separator.
        string backupDirectory = Path.Combine(
            layout.RootDirectory,
            "agent",
            "backups",
            "guidance-migrations");
        // The older texts are listed newest first, from v5 down to v1.
        return GeneratedGuidanceDocumentStore.Ensure(
            editableFile,
            Build(),
            [BuildLegacyV5(), BuildLegacyV4(), BuildLegacyV3(),
             BuildLegacyV2(), BuildLegacyV1()],
            layout.StationAgentInstructionsGeneratedFilePath,
            backupDirectory,
            null);
    }

    private static string Build()
    {
        // An ordinal Replace returns its input unchanged when the search text is absent. If the v5
        // marker or the "- On error, use the exact diagnostic" bullet were reworded, the v6 text
        // would silently keep the v5 wording instead of failing. The appended paragraphs follow
        // the closing v5 line after one blank line.
        return BuildLegacyV5().Replace(
            "station-agent-instructions/v5",
            ContractVersion,
            StringComparison.Ordinal).Replace(
                "- On error, use the exact diagnostic",
                "- On Rejected or verified RolledBack, use the exact diagnostic",
                StringComparison.Ordinal) +
        "\n\nA matching `PendingExecution` means compiled but still awaiting the WHOLE\n" +
        "first solution, including all branches. Wait for that Candidate-SHA receipt;\n" +
        "do not ask for a right-click Reload or submit another write while pending.\n" +
        "A complete task-bound stationCandidate already selects the protected\n" +
        "automatic structural route. An already-authorized list/tree input correction\n" +
        "preserves compatible port identity and wires; do not delete/add the Station.\n" +
        "Do not invent confirmation excerpts. If the current request does not cover\n" +
        "a structural change, ask once for that change, not for manual rewiring.\n" +
        "`RolledBack` explicitly verifies restoration. `OutcomeUnknown`, or a generic\n" +
        "RuntimeError without restoration proof, stops retries; preserve evidence.\n" +
        "A timeout is not a failed write and never authorizes blind replay.";
    }

    /// <summary>
    /// Build and BuildLegacyV4 both derive from this text, so its exact wording must keep matching
    /// their search strings.
    /// </summary>
    private static string BuildLegacyV5()
    {
        return
            "<!-- daltalor-generated: station-agent-instructions/v5 -->\n" +
            "# Station-local fast edit reminder\n\n" +
            "Root `AGENTS.md` and the project manifest remain authoritative.\n\n" +
            "For a normal edit, do not read more guides first. Read this canonical\n" +
            "`station.md` once with the exact human request in `stationEditTask`. The\n" +
            "returned v2 Capsule already contains the complete Station, source SHA,\n" +
            "connector contract, StationContext calls and compact recipe hints.\n\n" +
            "- Always submit one complete `stationCandidate`: unchanged stable ID,\n" +
            "  name and nickname, explicit complete inputs/outputs and complete C#.\n" +
            "- Do not choose code-only/structural mode or a confirmation tier.\n" +
            "  DaltaLor compares the explicit interface and chooses its internal\n" +
            "  fast or rollback-capable structural transaction automatically.\n" +
            "  Never ask the human to modify Grasshopper connectors manually.\n" +
            "- Wait in the same turn for the Candidate-SHA result.\n" +
            "- On error, use the exact diagnostic and make one fresh task-bound read\n" +
            "  plus one repair. Do not repeat manifest/knowledge reads unless the tool\n" +
            "  reports path drift or one exact API symbol is missing.\n" +
            "- Maximum three writes: initial plus two repairs.\n" +
            "- Rebuild every output only from the current inputs on every solve.\n" +
            "  Do not keep geometry in static fields, append to a previous-solve\n" +
            "  list, reuse an old output collection or leave superseded geometry in\n" +
            "  another output. Unless the human explicitly requests stateful\n" +
            "  behavior, a slider change must replace the visible result completely.\n\n" +
            "Only `Activated` proves technical reload. Then ask whether the visible\n" +
            "geometry is correct.";
    }

    /// <summary>
    /// Returns the v5 text with its marker rewritten to v4 and the five-line bullet about
    /// rebuilding outputs removed.
    /// </summary>
    private static string BuildLegacyV4()
    {
        // The removed text ends with a single newline, so the blank line before the last paragraph
        // survives: "...two repairs.\n" followed by "\nOnly" gives "...two repairs.\n\nOnly". The
        // search string must match the v5 bullet character for character, or the bullet stays in
        // the v4 text.
        return BuildLegacyV5().Replace(
            "station-agent-instructions/v5",
            "station-agent-instructions/v4",
            StringComparison.Ordinal).Replace(
                "- Rebuild every output only from the current inputs on every solve.\n" +
                "  Do not keep geometry in static fields, append to a previous-solve\n" +
                "  list, reuse an old output collection or leave superseded geometry in\n" +
                "  another output. Unless the human explicitly requests stateful\n" +
                "  behavior, a slider change must replace the visible result completely.\n",
                string.Empty,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// This is a standalone text; nothing else derives from it, so it can be edited without
    /// affecting the other versions.
    /// </summary>
    private static string BuildLegacyV3()
    {
        return
            "<!-- daltalor-generated: station-agent-instructions/v3 -->\n" +
            "# Station-local fast edit reminder\n\n" +
            "Root `AGENTS.md` and the project manifest remain authoritative.\n\n" +
            "For a normal edit, do not read more guides first. Read this canonical\n" +
            "`station.md` once with the exact human request in `stationEditTask`. The\n" +
            "returned v2 Capsule already contains the complete Station, source SHA,\n" +
            "connector contract, StationContext calls and compact recipe hints.\n\n" +
            "- Code only: submit raw C# through `stationCode`.\n" +
            "- Human-requested inputs/outputs: submit complete `stationMarkdown`,\n" +
            "  confirmation kind and an exact confirming excerpt from the same task.\n" +
            "  Never ask the human to modify Grasshopper connectors manually.\n" +
            "- Wait in the same turn for the Candidate-SHA result.\n" +
            "- On error, use the exact diagnostic and make one fresh task-bound read\n" +
            "  plus one repair. Do not repeat manifest/knowledge reads unless the tool\n" +
            "  reports path drift or one exact API symbol is missing.\n" +
            "- Maximum three writes: initial plus two repairs.\n\n" +
            "Only `Activated` proves technical reload. Then ask whether the visible\n" +
            "geometry is correct.";
    }

    /// <summary>
    /// Returns the v1 text with its marker rewritten to v2 and its write-and-wait opening replaced.
    /// </summary>
    private static string BuildLegacyV2()
    {
        // The search text stops at "first execution." and leaves out the following blank line. It
        // is replaced by a task-bound code-only section plus a reworded wait paragraph. Everything
        // after it in v1, from "The bounded write tool" onward, stays unchanged, and the title
        // remains "Station-local agent instructions". If the v1 wording differs, the old section
        // stays in place without any error.
        return BuildLegacyV1().Replace(
            "station-agent-instructions/v1",
            "station-agent-instructions/v2",
            StringComparison.Ordinal).Replace(
                "## Write, wait, evaluate\n\n" +
                "A text write is not completion. After writing `station.md`, keep the\n" +
                "same agent turn open and allow up to ten seconds for the normal GL\n" +
                "Station to detect the file, parse it, compile it, reload it and, for a\n" +
                "synchronous Station, complete its first execution.",
                "## Task-bound code-only write\n\n" +
                "Immediately before generating code, read this canonical `station.md`\n" +
                "with the exact current human request as `stationEditTask`. Require\n" +
                "the returned `daltalor-station-edit-capsule/v1`. It binds this\n" +
                "Station's stable ID, current canonical path, source SHA, connector\n" +
                "interface and relevant compiled recipe hints.\n\n" +
                "Submit only raw replacement C# through `stationCode`, together with\n" +
                "the Capsule ID and source SHA. Never submit frontmatter, Station name,\n" +
                "connectors or Markdown fences on this route. The trusted layer\n" +
                "preserves the complete Station envelope and rejects unbound or stale\n" +
                "writes before backup or mutation. Structural work uses a separate\n" +
                "human-confirmed workflow.\n\n" +
                "A Capsule is single-use. Re-read manifest and station.md with the same\n" +
                "human task before every repair.\n\n" +
                "## Write, wait, evaluate\n\n" +
                "A code write is not completion. Keep the same agent turn open and\n" +
                "allow up to ten seconds for the normal GL Station to detect the file,\n" +
                "parse it, compile it, reload it and, for a synchronous Station,\n" +
                "complete its first execution.",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// This is the base text for BuildLegacyV2. Editing its marker or its "Write, wait, evaluate"
    /// paragraph breaks that derivation.
    /// </summary>
    private static string BuildLegacyV1()
    {
        return
            "<!-- daltalor-generated: station-agent-instructions/v1 -->\n" +
            "# Station-local agent instructions\n\n" +
            "This file applies whenever you inspect or change the `station.md` in\n" +
            "this same directory. Root `AGENTS.md`, the current project manifest and\n" +
            "all technical capability boundaries remain authoritative. This file\n" +
            "narrows the workflow; it never expands permissions.\n\n" +
            "## Mandatory reading before Station code\n\n" +
            "Read this short local file before the first code write for this\n" +
            "Station. Also read, from the exact generated project root:\n\n" +
            "1. `agent/knowledge/STATION_EDIT_WORKFLOW.md`;\n" +
            "2. `agent/knowledge/STATION_CONTEXT_API.md`;\n" +
            "3. `agent/knowledge/RHINOCOMMON_GEOMETRY_RECIPES.md`.\n\n" +
            "Read `agent/knowledge/STATION_MD_CONTRACT.md` only for an explicitly\n" +
            "requested structural/interface change. Use\n" +
            "`agent/knowledge/rhinocommon-api/CURRENT.md` only when the compiled\n" +
            "recipes do not cover one exact RhinoCommon symbol.\n\n" +
            "## Default edit\n\n" +
            "Default to code-only. Preserve Station ID, name, nickname, all input\n" +
            "and output IDs, types, access, order and unrelated metadata. Resolve\n" +
            "this Station again by stable ID in `project/project_manifest.json`\n" +
            "immediately before every write; never repair through a cached folder\n" +
            "path.\n\n" +
            "## Write, wait, evaluate\n\n" +
            "A text write is not completion. After writing `station.md`, keep the\n" +
            "same agent turn open and allow up to ten seconds for the normal GL\n" +
            "Station to detect the file, parse it, compile it, reload it and, for a\n" +
            "synchronous Station, complete its first execution.\n\n" +
            "The bounded write tool performs this wait. Do not end the turn, claim\n" +
            "success, press Reload, create another Station path or ask the human to\n" +
            "copy a compiler error while that tool call is pending.\n\n" +
            "Accept only the result carrying the exact Candidate SHA just written:\n\n" +
            "- `Activated`: technical reload succeeded. Ask whether the visible\n" +
            "  geometry is correct.\n" +
            "- `Rejected` or `RuntimeError`: the task is unfinished. Use the exact\n" +
            "  returned diagnostic and make one bounded code-only repair.\n" +
            "- `StructuralReviewRequired`: stop for human wire/interface review.\n" +
            "- `ReceiptTimeout`: not success. Ask whether Rhino, Grasshopper and this\n" +
            "  Station are open; offer one explicit manual Reload.\n\n" +
            "## Repair limit\n\n" +
            "For one human geometry request, perform at most three total\n" +
            "`station.md` writes: one initial write plus at most two automatic\n" +
            "repair writes. Evaluate the new Candidate-SHA result after every write.\n" +
            "If the second repair still fails, stop and ask before trying again.\n" +
            "Never start an endless loop.\n\n" +
            "## Fast code grounding\n\n" +
            "Translate the request into measurable dimensions, counts, validity,\n" +
            "output cardinality and solid-state checks. Prefer the smallest compiled\n" +
            "geometry recipe. Search the local RhinoCommon XML only for an exact\n" +
            "missing type/member token. The real DaltaLor compiler and matching\n" +
            "reload receipt, not model memory, decide technical correctness.";
    }
}
