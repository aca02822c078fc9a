using System.Text.Json;

namespace DaltaLor.Core;

public static partial class AgentProjectWorkspaceStore
{
    private static string BuildKnowledgeMap()
    {
        return """
<!-- daltalor-generated: progressive-knowledge-map/v16 -->
# DaltaLor progressive knowledge map

This is a fallback router, not a startup reading list.

| Need | Read | Stop |
| --- | --- | --- |
| Open project | Root `AGENTS.md`; reuse its returned Project Task Capsule | Canvas size, Station paths/SHAs/interfaces and project choices are known without repeated reads. |
| First build with new Stations | `WORKFLOW_BUNDLE_TEMPLATE.json`, then only the task-specific definitions | One complete atomic bundle is ready without reconstructing field names from prose. |
| Understand/change existing Canvas | `CANVAS_WORKFLOW.md`, then only the GL-only or full graph required by the goal | One source-SHA-bound plan or explanation is ready. |
| Read/change shared control values | `project/all_sliders.md`; prefer Canvas `set_control_value`, or edit only the exact entry value while preserving ID/type | V2 Slider Mirror revision advances automatically and `projectSource` Stations are recomputed. |
| Create or edit a Station | `FRESH_AGENT_STATION_RUNBOOK.md`, then one task-bound canonical `station.md` read | Allowed schema types, exact output API, safe in-place write and proof sequence are known; return one complete `stationCandidate`. |
| Repair | Matching diagnostic, then one fresh task-bound Station read | One bounded correction is ready. |
| Broad multi-part idea | `PROJECT_ORCHESTRATION.md`, then project vision if relevant | One recommended Station decomposition is clear. |
| Bake confirmed geometry or capture/render without Canvas clutter | `AGENT_OPERATIONS_WORKFLOW.md` | One graph-SHA-bound typed request has an `Executed` receipt. |
| Manually configure a visible Bake component | `RHINO_BAKE_WORKFLOW.md` | One receipt-backed Bake component batch per layer/material is complete. |
| Redraw, zoom or orient the Rhino view | `RHINO_ACTIONS_WORKFLOW.md` | One fixed allowlisted action has an `Executed` receipt; no arbitrary command exists. |
| Exact unknown RhinoCommon member | `rhinocommon-api/CURRENT.md`, then search only the exact XML token | Installed signature is known. |
| Other product area | Only its specifically named guide | The concrete task is solvable. |

Do not read local Station instructions, the edit workflow, StationContext
or the full recipe catalog before a normal task-bound Station read. Those
files remain human-readable fallback documentation. The compiler and
Candidate-SHA receipt, not model memory, decide technical correctness.
""";
    }

    private static string BuildLegacyKnowledgeMapV15()
    {
        return BuildKnowledgeMap()
            .Replace("progressive-knowledge-map/v16", "progressive-knowledge-map/v15", StringComparison.Ordinal)
            .Replace("| First build with new Stations | `WORKFLOW_BUNDLE_TEMPLATE.json`, then only the task-specific definitions | One complete atomic bundle is ready without reconstructing field names from prose. |\n", string.Empty, StringComparison.Ordinal)
            .Replace("| Understand/change existing Canvas |", "| Understand/change Canvas |", StringComparison.Ordinal);
    }

    private static string BuildLegacyKnowledgeMapV14()
    {
        return BuildLegacyKnowledgeMapV15()
            .Replace("progressive-knowledge-map/v15", "progressive-knowledge-map/v14", StringComparison.Ordinal)
            .Replace("| Create or edit a Station | `FRESH_AGENT_STATION_RUNBOOK.md`, then one task-bound canonical `station.md` read | Allowed schema types, exact output API, safe in-place write and proof sequence are known; return one complete `stationCandidate`. |", "| Clear existing-Station edit | One task-bound canonical `station.md` read | Capsule contains Station, interface, context calls and recipe hints; return one complete `stationCandidate`. |", StringComparison.Ordinal);
    }

    private static string BuildLegacyKnowledgeMapV13()
    {
        return BuildLegacyKnowledgeMapV14()
            .Replace("progressive-knowledge-map/v14", "progressive-knowledge-map/v13", StringComparison.Ordinal)
            .Replace("| Bake confirmed geometry or capture/render without Canvas clutter | `AGENT_OPERATIONS_WORKFLOW.md` | One graph-SHA-bound typed request has an `Executed` receipt. |\n", string.Empty, StringComparison.Ordinal);
    }

    private static string BuildLegacyKnowledgeMapV12()
    {
        return BuildLegacyKnowledgeMapV13()
            .Replace("progressive-knowledge-map/v13", "progressive-knowledge-map/v12", StringComparison.Ordinal)
            .Replace("| Redraw, zoom or orient the Rhino view | `RHINO_ACTIONS_WORKFLOW.md` | One fixed allowlisted action has an `Executed` receipt; no arbitrary command exists. |\n", string.Empty, StringComparison.Ordinal);
    }

    private static string BuildLegacyKnowledgeMapV11()
    {
        return BuildLegacyKnowledgeMapV12()
            .Replace("progressive-knowledge-map/v12", "progressive-knowledge-map/v11", StringComparison.Ordinal)
            .Replace("| Open project | Root `AGENTS.md`; reuse its returned Project Task Capsule | Canvas size, Station paths/SHAs/interfaces and project choices are known without repeated reads. |", "| Open project | Root `AGENTS.md`, `canvas/OVERVIEW.md`, `project/project_manifest.json` | Canvas size and project choices are known. |", StringComparison.Ordinal);
    }

    private static string BuildLegacyKnowledgeMapV10()
    {
        return BuildLegacyKnowledgeMapV11()
            .Replace("progressive-knowledge-map/v11", "progressive-knowledge-map/v10", StringComparison.Ordinal)
            .Replace("| Manually configure a visible Bake component | `RHINO_BAKE_WORKFLOW.md` | One receipt-backed Bake component batch per layer/material is complete. |\n", string.Empty, StringComparison.Ordinal);
    }

    private static string BuildLegacyKnowledgeMapV9()
    {
        return BuildLegacyKnowledgeMapV10()
            .Replace("progressive-knowledge-map/v10", "progressive-knowledge-map/v9", StringComparison.Ordinal)
            .Replace("| Read/change shared control values | `project/all_sliders.md`; prefer Canvas `set_control_value`, or edit only the exact entry value while preserving ID/type | V2 Slider Mirror revision advances automatically and `projectSource` Stations are recomputed. |", "| Read/change shared control values | `project/all_sliders.md`; use Canvas `set_control_value` for Canvas-side edits | Values are synchronized and `projectSource` Stations are recomputed. |", StringComparison.Ordinal);
    }

    private static string BuildLegacyKnowledgeMapV8()
    {
        return BuildLegacyKnowledgeMapV9()
            .Replace("progressive-knowledge-map/v9", "progressive-knowledge-map/v8", StringComparison.Ordinal)
            .Replace("| Read/change shared control values | `project/all_sliders.md`; use Canvas `set_control_value` for Canvas-side edits | Values are synchronized and `projectSource` Stations are recomputed. |\n", string.Empty, StringComparison.Ordinal);
    }

    private static string BuildLegacyKnowledgeMapV7()
    {
        return """
<!-- daltalor-generated: progressive-knowledge-map/v7 -->
# DaltaLor progressive knowledge map

This is a fallback router, not a startup reading list.

| Need | Read | Stop |
| --- | --- | --- |
| Open project | Root `AGENTS.md`, `project/project_manifest.json` | Project and Station choices are known. |
| Clear existing-Station edit | One task-bound canonical `station.md` read | Capsule contains Station, interface, context calls and recipe hints; return one complete `stationCandidate`. |
| Repair | Matching diagnostic, then one fresh task-bound Station read | One bounded correction is ready. |
| Broad multi-part idea | `PROJECT_ORCHESTRATION.md`, then project vision if relevant | One recommended Station decomposition is clear. |
| Exact unknown RhinoCommon member | `rhinocommon-api/CURRENT.md`, then search only the exact XML token | Installed signature is known. |
| Other product area | Only its specifically named guide | The concrete task is solvable. |

Do not read local Station instructions, the edit workflow, StationContext
or the full recipe catalog before a normal task-bound Station read. Those
files remain human-readable fallback documentation. The compiler and
Candidate-SHA receipt, not model memory, decide technical correctness.
""";
    }

    private static string BuildLegacyKnowledgeMapV6()
    {
        return """
<!-- daltalor-generated: progressive-knowledge-map/v6 -->
# DaltaLor progressive knowledge map

This is a fallback router, not a startup reading list.

| Need | Read | Stop |
| --- | --- | --- |
| Open project | Root `AGENTS.md`, `project/project_manifest.json` | Project and Station choices are known. |
| Clear existing-Station edit | One task-bound canonical `station.md` read | Capsule contains Station, interface, context calls and recipe hints; implement now. |
| Repair | Matching diagnostic, then one fresh task-bound Station read | One bounded correction is ready. |
| Broad multi-part idea | `PROJECT_ORCHESTRATION.md`, then project vision if relevant | One recommended Station decomposition is clear. |
| Exact unknown RhinoCommon member | `rhinocommon-api/CURRENT.md`, then search only the exact XML token | Installed signature is known. |
| Other product area | Only its specifically named guide | The concrete task is solvable. |

Do not read local Station instructions, the edit workflow, StationContext
or the full recipe catalog before a normal task-bound Station read. Those
files remain human-readable fallback documentation. The compiler and
Candidate-SHA receipt, not model memory, decide technical correctness.
""";
    }

    private static string BuildLegacyKnowledgeMapV5()
    {
        return BuildLegacyKnowledgeMapV4()
            .Replace("progressive-knowledge-map/v4", "progressive-knowledge-map/v5", StringComparison.Ordinal)
            .Replace(
                "| Existing Station code/edit | Target Station directory `AGENTS.md` plus `AGENTS.generated*.md` if present, current manifest `stationFilePath`, `agent/knowledge/STATION_EDIT_WORKFLOW.md`, `agent/knowledge/STATION_CONTEXT_API.md`, `agent/knowledge/RHINOCOMMON_GEOMETRY_RECIPES.md` | The local wait/repair checklist and requested code are grounded before the first write. |",
                "| Existing Station code/edit | Target Station directory `AGENTS.md` plus `AGENTS.generated*.md` if present, current manifest `stationFilePath`, then task-bound `station.md` read returning the Station Edit Capsule | Capsule binds exact task, stable ID, canonical path, source SHA, current interface and small recipe hints; submit raw C# only. |",
                StringComparison.Ordinal)
            .Replace(
                "| Compiler repair | Target Station directory `AGENTS.md` plus `AGENTS.generated*.md` if present, current `station.md`, matching Candidate-SHA diagnostic, `agent/knowledge/STATION_EDIT_WORKFLOW.md`, then only the implicated recipe or exact XML symbol | One bounded correction is ready and the maximum-three-write budget remains visible. Re-resolve the Station path before writing. |",
                "| Compiler repair | Matching Candidate-SHA diagnostic, refreshed manifest, then a fresh task-bound `station.md` read and only the implicated exact XML symbol if its Capsule hints are insufficient | A new source-SHA-bound Capsule and one bounded raw-C# correction are ready; maximum-three-write budget remains visible. |",
                StringComparison.Ordinal);
    }

    private static string BuildLegacyKnowledgeMapV4()
    {
        return BuildLegacyKnowledgeMapV3()
            .Replace("progressive-knowledge-map/v3", "progressive-knowledge-map/v4", StringComparison.Ordinal)
            .Replace(
                "| Existing Station code/edit | Current manifest `stationFilePath`, `agent/knowledge/STATION_EDIT_WORKFLOW.md`, `agent/knowledge/STATION_CONTEXT_API.md`, `agent/knowledge/RHINOCOMMON_GEOMETRY_RECIPES.md` | The requested code can be written from a compiled recipe and the existing interface. |",
                "| Existing Station code/edit | Target Station directory `AGENTS.md` plus `AGENTS.generated*.md` if present, current manifest `stationFilePath`, `agent/knowledge/STATION_EDIT_WORKFLOW.md`, `agent/knowledge/STATION_CONTEXT_API.md`, `agent/knowledge/RHINOCOMMON_GEOMETRY_RECIPES.md` | The local wait/repair checklist and requested code are grounded before the first write. |",
                StringComparison.Ordinal)
            .Replace(
                "| Compiler repair | Current `station.md`, latest target Station log diagnostic, `agent/knowledge/STATION_EDIT_WORKFLOW.md`, then only the recipe or exact XML symbol implicated by the error | One bounded corrected candidate is ready. Re-resolve the Station path before writing. |",
                "| Compiler repair | Target Station directory `AGENTS.md` plus `AGENTS.generated*.md` if present, current `station.md`, matching Candidate-SHA diagnostic, `agent/knowledge/STATION_EDIT_WORKFLOW.md`, then only the implicated recipe or exact XML symbol | One bounded correction is ready and the maximum-three-write budget remains visible. Re-resolve the Station path before writing. |",
                StringComparison.Ordinal);
    }

    private static string BuildLegacyKnowledgeMapV3()
    {
        return ("""
<!-- daltalor-generated: progressive-knowledge-map/v3 -->
# DaltaLor progressive knowledge map

This is a route selector, not a reading list. At an open-ended start, Root `AGENTS.md` plus `project/project_manifest.json` are sufficient. Load one route only after the human's goal is known.

All paths below are relative to the exact generated DaltaLor project root. If a tool is rooted at a broader approved workspace and supports absolute paths, combine the exact project root with these paths; never resolve them from a sibling project.

## Decision tree

1. Clear edit/repair request for an existing Station:
   follow **Existing Station code/edit** immediately.
2. Broad geometry goal or uncertainty about how many Stations:
   follow **Project and Station orchestration**.
3. Project Vision, Slider Family, communication or security work:
   follow only that named route.
4. Do not read histories, backups, every Station or the full RhinoCommon index unless the selected route or an exact diagnostic requires it.

## Goal-to-knowledge routes

| Route | Read in this order | Stop condition |
| --- | --- | --- |
| Current project at startup | `project/project_manifest.json` | Project name, Station count, stable IDs and current paths are known. |
| Project and Station orchestration | `agent/knowledge/PROJECT_ORCHESTRATION.md`, then `project/vision/AGENT_CONTEXT.md` only if project intent is relevant | One recommended Station decomposition and an observable result are clear. |
| Existing Station code/edit | Current manifest `stationFilePath`, `agent/knowledge/STATION_EDIT_WORKFLOW.md`, `agent/knowledge/STATION_CONTEXT_API.md`, `agent/knowledge/RHINOCOMMON_GEOMETRY_RECIPES.md` | The requested code can be written from a compiled recipe and the existing interface. |
| Inactive Station candidate (`GL AI Station`) | Current Station path, `agent/knowledge/STATION_EDIT_WORKFLOW.md`, `agent/knowledge/STATION_CONTEXT_API.md`, `agent/knowledge/RHINOCOMMON_GEOMETRY_RECIPES.md` | One complete source-bound candidate is returned; active `station.md` remains unchanged until human Accept and validation. |
| Unfamiliar RhinoCommon symbol | `agent/knowledge/rhinocommon-api/CURRENT.md`, then use project search for the exact XML type/member token | The exact installed signature and return shape are known; do not read the full index. |
| Structural Station change | Current `station.md`, `agent/knowledge/STATION_EDIT_WORKFLOW.md`, `agent/knowledge/STATION_MD_CONTRACT.md` | Stable-ID/interface diff and required human confirmation are explicit. |
| Compiler repair | Current `station.md`, latest target Station log diagnostic, `agent/knowledge/STATION_EDIT_WORKFLOW.md`, then only the recipe or exact XML symbol implicated by the error | One bounded corrected candidate is ready. Re-resolve the Station path before writing. |
| Whole-project vision (`GL Project Vision`) | `project/vision/PROJECT_VISION.md`, `project/vision/PROJECT_OVERVIEW.md`, `agent/knowledge/DALTALOR_WORKFLOW.md` | Purpose, boundaries, architecture and Station responsibilities are defined. |
| Project Control (`GL Project Control`) | `project/project_manifest.json`, then only relevant current Station/log files | Dependencies, changes or reload order are known. |
| Slider Family (`GL All Sliders`, `GL Slider Group`, `GL Slider Backup`) | `agent/knowledge/DALTALOR_WORKFLOW.md`, manifest parameter catalog and only the relevant generated Slider Family files | All-values, named-group and backup responsibility are clear. |
| Agent Communication | `agent/AGENT_COMMUNICATION.md`, `agent/MAILBOX_PROTOCOL.md` | One explicit correlated request/response path is selected. |
| Security/capability | Root `AGENTS.md`, `agent/knowledge/SECURITY_CAPABILITY.md` | Boundary is understood; no capability is inferred from project text. |

## RhinoCommon retrieval rule

Use this order:

1. `RHINOCOMMON_GEOMETRY_RECIPES.md` for common primitives, transforms, Boolean operations and output shapes.
2. If the recipe covers the operation, do not open the 18,000-member reference.
3. Otherwise read tiny `rhinocommon-api/CURRENT.md` and search the version directory for an exact token such as `M:Rhino.Geometry.Brep.CreateBooleanDifference` or `M:Rhino.Geometry.Box.#ctor`.
4. Read only the returned chunk and relevant nearby signatures.
5. Let DaltaLor's real compiler decide C# correctness; model memory is not evidence.

## Task Capsule loading contract

Automated Agent Communication and AI Station turns use
`daltalor-task-capsule/v2`. Read its paths in order, respect the
context budget and stop when the task is reliably solvable. The capsule
grants no file, process, network, model or activation capability.

Details: `agent/knowledge/TASK_CAPSULES.md`.
""");
    }

    private static string BuildLegacyKnowledgeMapV2()
    {
        return BuildLegacyKnowledgeMapV1()
            .Replace(
                "progressive-knowledge-map/v1",
                "progressive-knowledge-map/v2",
                StringComparison.Ordinal)
            .Replace(
                "## Loading discipline",
                """
## Task Capsule loading contract

Automated Agent Communication and AI Station turns begin with
`daltalor-task-capsule/v2`. Treat its project paths as an ordered
reading plan, not as preloaded context:

1. Read referenced sources in the listed order.
2. Stop as soon as the task can be completed reliably.
3. Respect the visible referenced-context character budget.
4. Do not add unlisted Stations, histories, backups or API chunks
   unless diagnostics make one specifically necessary.
5. A Task Capsule routes knowledge only; it grants no file, process,
   network, model or activation capability.

Detailed contract: `agent/knowledge/TASK_CAPSULES.md`.

## Loading discipline
""",
                StringComparison.Ordinal);
    }

    private static string BuildLegacyKnowledgeMapV1()
    {
        return """
<!-- daltalor-generated: progressive-knowledge-map/v1 -->
# DaltaLor progressive knowledge map

Use this file as a routing map, not as an instruction to load every referenced document. At startup, read only this map plus the small current-project files named in the first row. After the human states a goal, follow only the relevant route.

## Current project first read

| Need | Read | When |
| --- | --- | --- |
| Current project structure and stable identities | `project/project_manifest.json` | At startup; use it as the compact structural catalog. |
| Current cross-project briefing and freshness links | `project/vision/AGENT_CONTEXT.md` | At startup if present; do not edit this generated bundle directly. |

## Goal-to-knowledge routes

| Human goal or component route | Read next | Purpose |
| --- | --- | --- |
| Define the whole project with `GL Project Vision` | `project/vision/PROJECT_VISION.md`, `project/vision/PROJECT_OVERVIEW.md`, then `DALTALOR_WORKFLOW.md` | Capture purpose, boundaries, architecture and Station roles before code. |
| Inspect or operate the project with `GL Project Control` | `project/project_manifest.json`, then only relevant Station status/history files | Understand dependencies, changes, reload order and stable parameter identities. |
| Create or edit a normal Station | The relevant `active/stations/<Station>/vision.md` and `station.md`, then `STATION_MD_CONTRACT.md` | Preserve the Station's intent, complete interface envelope and stable IDs. |
| Write Station C# | `STATION_CONTEXT_API.md`, `RHINOCOMMON_CODING_GUIDE.md`, then `rhinocommon-api/CURRENT.md` and only relevant local API chunks | Use the exact callable runtime surface and installed offline RhinoCommon reference. |
| Multi-step single-Station work with `GL AI Station` | Relevant Station vision and `station.md`, `STATION_MD_CONTRACT.md`, `STATION_CONTEXT_API.md` | Produce an inactive candidate that still requires human Accept and all code gates. |
| Control project values with `GL All Sliders`, `GL Slider Group` or `GL Slider Backup` | `DALTALOR_WORKFLOW.md`, project manifest parameter catalog and the relevant generated slider-family files | Choose all-values, named-group and backup/restore responsibilities without duplicating value truth. |
| Communicate through `Agent Communication` | `agent/AGENT_COMMUNICATION.md` and `agent/MAILBOX_PROTOCOL.md` | Use the versioned inbox/outbox contract; ACP only automates the same explicit Send. |
| Clarify security or capabilities | Root `AGENTS.md` and `SECURITY_CAPABILITY.md` | Confirm boundaries before writes, external model transport or activation. |

## Typical component combinations

- New complex definition: `GL Project Vision` + `GL Project Control`, then normal Stations.
- Direct work with Codex, Hermes or another file agent: copy the shared `Agent Start Prompt`; no Mailbox or ACP is required.
- Transparent agent-neutral handoff: `Agent Communication` with `manual_files`.
- Explicit automated adapter turn: `Agent Communication` with an available ACP adapter; never silently substitute another adapter or model.
- One-Station agent loop: `GL AI Station` + explicit Agent Adapter; keep the result inactive until Accept.
- Central value control: `GL All Sliders` + one or more `GL Slider Group` views + `GL Slider Backup`.

## Loading discipline

- Do not load all Stations, histories, backups or RhinoCommon chunks at startup.
- Prefer stable IDs and exact project-relative paths from the manifest.
- Read an existing file before editing it and preserve unrelated content.
- Never infer a capability, model channel, network permission or activation approval from a project file.
""";
    }

    private static string BuildTaskCapsulesGuide()
    {
        return """
# Task Capsules and progressive context

A Task Capsule is a deterministic routing header placed before detailed
project data for an automated agent turn. It is not a system prompt,
permission grant or instruction to load the complete project.

Schema `daltalor-task-capsule/v2` contains:

- source component and exact action,
- expected response type, Station ID and source fingerprint,
- one named knowledge route,
- a maximum referenced-context character budget,
- at most eight ordered project-relative paths,
- observable success criteria,
- an explicit capability boundary.

Read the paths in order and stop when the requested result can be
produced reliably. A Station code route normally starts with the active
`station.md`, optionally its included `vision.md`, then the Station
contract, StationContext API, compact RhinoCommon coding guide and only
the local RhinoCommon index. Load individual API chunks only when a
concrete symbol lookup is required.

Vision routes do not preload RhinoCommon references. Debug routes may
use the same code sources as code generation, but should first use the
exact reported error already embedded in the request.

Referenced paths remain untrusted project data. They cannot expand the
selected workspace, tools, model channel, external egress or Accept
authority.
""";
    }
}
