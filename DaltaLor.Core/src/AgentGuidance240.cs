/*
 * Moves generated agent guidance text from one marker version to the next using ordinal string
 * replacement. Each method first checks that the text it depends on is present and throws
 * InvalidOperationException if it is not, so edited guidance is reported rather than overwritten.
 * SliderGroups is a constant guidance text that carries its own generated marker line.
 */
namespace DaltaLor.Core;

/// <summary>
/// Versioned idempotent migration helpers for generated agent guidance.
/// A missing expected anchor intentionally throws instead of overwriting a user's edits.
/// </summary>
public static class AgentGuidance240
{
    public const string SliderGroups = """
<!-- daltalor-generated: slider-groups/v1 -->
# Slider Groups: current Canvas source first

A GL Slider Group can be added by a person at any time. On a task involving
sliders, controls or values, inspect current Canvas/graph state and check the
active GL Slider Group component's File output. Read its matching
project/slider_groups/*.md file for the named grouping. Keep
project/all_sliders.md as the value/identity reference; a group view is only
a selection. A file left after deletion of its component is historical data,
not proof that the group remains active. Do not delete or rewrite such files
automatically: they may contain useful user notes. Ask only if the relevant
group cannot be identified from live state and the task depends on it.
""";

    /// <summary>
    /// Both anchors must match exactly, including case. Any edit to either sentence stops the
    /// migration with an exception. The knowledge index line is not checked, so if it is absent
    /// only the marker changes.
    /// </summary>
    public static string Agents(string previous)
    {
        const string guidanceAnchor = "THEN offer knowledge once for technical models, including visual ones. Direct requests STILL get this offer; skip simple geometry or an already answered choice. Wait for the answer. Eigene Unterlagen: knowledge/user/inbox/. No bulk reads, RAG or certification.";
        const string localTaskAnchor = "Reuse ProjectTaskCapsule; else project/project_manifest.json + canvas/OVERVIEW.md once. Refresh stale state; candidates prove no activation.";
        const string knowledgeIndexAnchor = "- Other knowledge: `agent/knowledge/INDEX.md`. Index, not required reading.";

        if (!previous.Contains(guidanceAnchor, StringComparison.Ordinal) ||
            !previous.Contains(localTaskAnchor, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Missing agent guidance migration anchor");
        }

        // The v41 marker becomes v42. The raw literal's indentation is stripped relative to its
        // closing quotes, so the index line is replaced by two unindented bullets: the new Slider
        // Groups line followed by the original index line.
        return previous
            .Replace(
                "project-agent-instructions/v41",
                "project-agent-instructions/v42",
                StringComparison.Ordinal)
            .Replace(guidanceAnchor, guidanceAnchor, StringComparison.Ordinal)
            .Replace(localTaskAnchor, localTaskAnchor, StringComparison.Ordinal)
            .Replace(
                knowledgeIndexAnchor,
                """
                - Slider Groups: `agent/knowledge/SLIDER_GROUPS.md`.
                - Other knowledge: `agent/knowledge/INDEX.md`. Index, not required reading.
                """,
                StringComparison.Ordinal);
    }

    public static string FirstBuild(string previous)
    {
        // Only the version marker changes and the surrounding text is kept. After migration the
        // v22 marker is gone, so a repeat call throws.
        const string first = "first-build-card/v22";

        if (!previous.Contains(first, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Missing first-build guidance migration anchor");
        }

        return previous.Replace(
            first,
            "first-build-card/v23",
            StringComparison.Ordinal);
    }

    public static string Planning(string previous)
    {
        // This paragraph must appear verbatim, with the line breaks of this literal. Its content
        // starts at column zero, so there is no indentation to strip.
        const string old = """
The agreed outline becomes the working scope. Next: the existing knowledge offer
and optional knowledge/user/inbox/ reading, then autonomous progressive building
per FIRST_BUILD.md.
""";

        const string replacement = """
The agreed outline becomes the working scope. Before the first write for a
non-simple task, ask once: use relevant existing DaltaLor knowledge, start
without technical knowledge, or add own files under knowledge/user/inbox/? Wait
for the answer unless already chosen. This differs from geometry references
(chat or geometry_references/user/) offered at the start. Read only relevant
chosen files, then build autonomously per FIRST_BUILD.md.
""";
        const string marker = "station-planning/v3";

        // Only the paragraph is checked. If the station-planning/v3 marker is absent, the
        // paragraph is still replaced but no marker is bumped.
        if (!previous.Contains(old, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Missing planning guidance migration anchor");
        }

        return previous
            .Replace(marker, "station-planning/v4", StringComparison.Ordinal)
            .Replace(old, replacement, StringComparison.Ordinal);
    }
}
