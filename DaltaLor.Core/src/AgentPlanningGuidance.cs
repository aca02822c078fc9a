/*
 * Holds agent guidance text and rewrites previously generated guidance documents through exact
 * ordinal string edits. Agents replaces the onboarding block of an agents document with Opening.
 * FirstBuild and Presentation swap version markers and whole paragraphs. Planning chains
 * LegacyPlanningV1 through three transforms defined elsewhere. A Replace that finds no match
 * leaves the text unchanged without error, whereas Agents throws when its anchors are missing.
 */
namespace DaltaLor.Core;

/// <summary>
/// Generated project coordination guidance. Keep the current increment agreed;
/// existing knowledge-offer, user-material and FIRST_BUILD rules continue later.
/// </summary>
public static class AgentPlanningGuidance
{
    /// <summary>
    /// Opening itself begins with the start anchor Agents searches for, so running Agents on its
    /// own output finds the anchors again and swaps the block once more.
    /// </summary>
    public const string Opening = """
If the Canvas is empty and no goal was given: offer geometry, vision/strategy,
or a demo prompt. Do not mention engineering sources yet. Vision is discussion.
Demo choice: read DEMO_PROMPTS.md in agent/knowledge; list actual demo_prompts/
files with short descriptions and let the human choose.
Concrete geometry goal: read agent/knowledge/STATION_PLANNING.md; agree one
count/outline (usually 2–5, justified exceptions), unless already agreed.
THEN offer knowledge once for technical models, including visual ones. Direct
requests STILL get this offer; skip simple geometry or an already answered choice.
Use 2–3 friendly lines: "Wir haben Grundlagen zu diesem Thema und Materialien.
Soll ich kurz nachschauen oder ohne Fachwissen starten? Eigene Unterlagen kannst
du unter knowledge/user/inbox/ im Projekt ergänzen; ich nutze sie auf Wunsch."
Wait for the answer; read only chosen relevant cards. No bulk reads, RAG or certification.
""";
    public const string LegacyPlanningV1 = """
<!-- daltalor-generated: station-planning/v1 -->
# Agree the current increment once
Before the knowledge offer and before code: propose a count and one short task
line per Station. Usually 2–5 cohesive Stations suit the CURRENT request, not
the eventual whole project. One suits very simple work; more than five is valid
for genuine complexity, with a brief functional reason. No minimum/maximum quota.
Group closely related work; separate responsibilities when that makes code easy
to find/edit or gives useful real dependencies. Never force artificial splitting,
merging or fake dependencies. Respect explicit human/profile choices.
Ask accept / fewer / more / own count and wait. An already agreed count/outline,
including one developed in the Vision discussion, needs no repeated question.
The agreed outline becomes the working scope. Next: the existing knowledge offer
and optional knowledge/user/inbox/ reading, then autonomous progressive building
per FIRST_BUILD.md. No inter-step approvals. Ask again only if new information
requires a material scope/count change; routine details do not need approval.
Do not mutate an already started workflow's declared count/task. Stop at the last
proven result when a material change requires a newly agreed continuation.

Projects grow by later requested increments, with no fixed Station count cap.
Do not preplan 50/100 Stations just to allow future growth. A later increment may
read existing document sources; its operations still create new destinations only.
Use the current graph and preserve existing objects. A new legitimate request is
distinct from retrying failed work: NEVER create new workflow IDs to evade repair
limits or OutcomeUnknown. Two repairs across each agreed workflow remain separate
from planned steps. For demo completion, follow DEMO_PROMPTS.md's verbatim return.
""";
    /// <summary>
    /// Line endings are normalized first so that the anchors and the "\n\n" separator line up. The
    /// text from the first anchor up to the "## Choose one route" heading is replaced, and the
    /// heading is kept. For example, "A\nIf the Canvas is empty…\n## Choose one route\nB" becomes
    /// "A\n" + Opening + "\n\n## Choose one route\nB".
    /// </summary>
    public static string Agents(string previous)
    {
        previous = previous.ReplaceLineEndings("\n");
        var start = previous.IndexOf("If the Canvas is empty", StringComparison.Ordinal);
        var end = start < 0 ? -1 : previous.IndexOf("## Choose one route", start, StringComparison.Ordinal);
        if (start < 0 || end < 0)
            throw new InvalidOperationException("Missing onboarding anchors");
        return (previous[..start] + Opening + "\n\n" + previous[end..]).Replace("project-agent-instructions/v37", "project-agent-instructions/v38", StringComparison.Ordinal);
    }
    /// <summary>
    /// These expression-bodied properties rebuild the whole chain on every access; nothing is
    /// cached.
    /// </summary>
    public static string LegacyPlanningV2
        => WorkflowRecoveryGuidance.Planning(LegacyPlanningV1);
    public static string LegacyPlanningV3
        => Onboarding238Guidance.Planning(LegacyPlanningV2);
    /// <summary>
    /// Order matters: each stage receives the previous stage's output, starting from
    /// LegacyPlanningV1.
    /// </summary>
    public static string Planning
        => AgentGuidance240.Planning(LegacyPlanningV3);
    /// <summary>
    /// The search strings contain "\n" followed by a three-space indent, so they match only after
    /// normalization and only when the indentation is exact.
    /// </summary>
    public static string FirstBuild(string previous)
        => previous.ReplaceLineEndings("\n")
            .Replace("first-build-card/v15", "first-build-card/v16", StringComparison.Ordinal)
            .Replace(
                "DEFAULT: many small connected Stations, split distinct themes for easy later edits.\n   Tiny tasks may use 1–2; no minimum count. Plan ports/shared controls, not all code.",
                "Use the agreed outline (AGENTS.md): usually 2–5 cohesive Stations, no quota.\n   One for simple tasks; more for justified complexity. Plan ports, not all code.",
                StringComparison.Ordinal)
            .Replace("count=planned 1..20 Stations", "count=agreed Stations in THIS increment", StringComparison.Ordinal)
            .Replace("Only tiny tasks or explicit human/profile single-Station choice", "Simple tasks or explicit human/profile single-Station choice", StringComparison.Ordinal);
    /// <summary>
    /// The replaced paragraph spans five lines joined by "\n"; any difference in wrapping or
    /// wording leaves the old paragraph in place while the version marker still changes.
    /// </summary>
    public static string Presentation(string previous)
        => previous.ReplaceLineEndings("\n")
            .Replace("station-presentation/v11", "station-presentation/v12", StringComparison.Ordinal)
            .Replace(
                "DEFAULT: build many small connected progressive Stations. Different themes or\nsubsystems MUST get separate, discoverable code, with real dependencies left to\nright. Do not merge them merely because one script can compute everything. Plan\ninterfaces first; activate and verify each step before writing the next. Tiny\ntasks may use one or two Stations; no artificial count or fake dependencies.",
                "DEFAULT: usually 2–5 cohesive progressive Stations for the current request.\nAgree count and responsibilities once per AGENTS.md before the knowledge offer.\nSimple tasks may use one; justified complexity may use more than five. No quota,\nno artificial splitting/merging or fake dependencies. Keep code discoverable and\neditable. Plan interfaces; activate and verify each step before writing the next.",
                StringComparison.Ordinal);
}
