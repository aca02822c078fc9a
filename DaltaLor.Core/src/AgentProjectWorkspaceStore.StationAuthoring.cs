/*
 * Builds the Markdown guidance texts for agents that work on Stations: a project-orchestration
 * guide, a Station runbook, a Station edit workflow, geometry recipes, a coding guide and a short
 * pointer text. Most texts open with an HTML comment that carries a document kind and a revision
 * tag. Many revisions are not stored whole. They are produced by taking another builder's text and
 * applying ordinal String.Replace calls that swap the tag and insert, rewrite or remove whole
 * sections. Every builder returns a new string and shares no state, so call order never matters. A
 * derived builder does depend on the exact characters of the text it edits, because a Replace that
 * finds no match returns its input unchanged without any error.
 */
using System;
using System.Text.Json;

namespace DaltaLor.Core
{
    public static partial class AgentProjectWorkspaceStore
    {
        /// <summary>
        /// Returns one fixed literal tagged project-orchestration/v1. Nothing is derived here, and
        /// no other builder in this class edits this text, so wording changes here affect only this
        /// output.
        /// </summary>
        private static string BuildProjectOrchestration()
        {
            // Line breaks inside this verbatim literal are whatever the source file contains, and
            // backticks are ordinary characters that pass straight into the Markdown.
            return
@"<!-- daltalor-generated: project-orchestration/v1 -->
# Project and Station orchestration

Use this route only when the human supplied a broad goal or wants help
deciding how DaltaLor should represent it. Do not turn a clear
existing-Station edit into an architecture interview.

## Human conversation

1. Read the manifest and briefly name what already exists.
2. Reflect the desired outcome in plain language.
3. Ask at most one question when the answer changes geometry,
   interface or Station decomposition.
4. Recommend one route. Mention a second only when it has a real
   trade-off the human should choose.
5. Explain the next Canvas action without dumping the whole plugin.

## How many Stations?

Keep work in one Station when it is one cohesive transformation with
one stable responsibility, shared intermediate geometry and a compact
interface. Several sequential RhinoCommon calls do not by themselves
justify several Stations.

Split into multiple Stations when at least one is true:

- a result is independently reusable or replaceable;
- a stage needs its own clear inputs/outputs, validation or history;
- separate people/agents should work on the stages;
- an expensive stage benefits from an explicit compute/cache boundary;
- downstream alternatives should branch from one stable intermediate;
- the human explicitly wants separately inspectable Canvas steps.

Avoid both extremes: one giant Station with unrelated responsibilities,
and one Station per RhinoCommon method call.

## Recommended planning output

Return a short plan containing:

- desired visible result and measurable invariants;
- existing Stations to preserve or modify;
- proposed Station count and one-sentence responsibility per Station;
- stable interface between Stations in human terms;
- the first smallest end-to-end slice to build and verify.

When the current Canvas mirror and typed transaction bridge are active,
execute an agreed component/wire plan through `CANVAS_WORKFLOW.md`.
Otherwise keep new Grasshopper components and wires as visible human
Canvas actions.";
        }

        /// <summary>
        /// Produces the v4 runbook by editing the v1 literal instead of storing a copy. It makes
        /// two ordinal replacements and then appends the Test 104 section, the V3 first-build rule
        /// and the Test 107 section. BuildLegacyFreshAgentStationRunbookV3 and V2 remove those
        /// appended blocks again by exact match, so any edit to the appended wording must be
        /// repeated in their search strings. Otherwise the block stays in the older outputs.
        /// </summary>
        private static string BuildFreshAgentStationRunbook()
        {
            // The second Replace swaps the step-6 sentence about Activated. Its search text writes
            // the line break as \n followed by three spaces of list indentation, so it matches
            // only where the v1 literal has exactly those characters. If they differ, the old
            // sentence stays and the result still carries the v4 tag. The appended string starts
            // with two line breaks. The result therefore reads v1's final 'stateful behavior.'
            // paragraph, then a blank line, then the Test 104 heading.
            return
BuildLegacyFreshAgentStationRunbookV1()
    .Replace(
        "fresh-agent-station-runbook/v1",
        "fresh-agent-station-runbook/v4",
        StringComparison.Ordinal)
    .Replace(
        "`Activated` proves parser, interface,\n   compiler, activation and one execution without runtime exception.",
        "`Activated` proves technical activation. Check Output evidence separately\n   for a successful execution; a manual reload may not have solved yet.",
        StringComparison.Ordinal)
    + @"

## Test 104: active state, bounded recovery and complete dataflow

These rules are agent-neutral: no personal memory, Hermes modification,
special model or external service is required.

- `agent/runtime/host_contract.json` identifies the running plugin contract.
  Plugin and DaltaLor file service must be released together. On
  `HOST_BRIDGE_VERSION_MISMATCH`, stop writes and report the mismatch;
  changing models or repeating the same candidate cannot repair it.
- The file candidate, active Last-Good Station and visible geometry are
  different states. Capsules expose ActiveSourceSha256 and ActiveInterface;
  the host-owned `assist/reload/active.json` is evidence, never an edit target.
  A repaired structural candidate must target the active interface, not
  silently treat the failed candidate's new ports as already installed.
- Newly created, untouched, unconnected default Stations can accept their
  first definition through the checked host transaction. Existing/customized
  or connected Stations retain the structural review and wire-safety gates.
  Do not repurpose `radius` as a floor count to avoid a review. Give inputs
  their true semantic names. If review is needed, explain it once in plain
  language: compiled, not broken, waiting for Review & Reload station.md.
- After ReceiptTimeout, read the exact latest receipt once, matching Station
  ID and candidate SHA. A late matching Activated receipt counts; an old or
  unrelated receipt does not. If still unresolved, report the last proven
  state. Do not rewrite identical code, add dummy status text or start loops.
- After creating a modular scene, connect each intended producer/consumer
  using actual live port IDs. Check the compact graph's direct connections
  and per-output counts. An Activated facade with zero window objects is
  not a complete skyscraper. Never replace the requested architecture with
  a single default Brep port merely to get a green technical status.
- For slabs/extrusions use RHINOCOMMON_GEOMETRY_RECIPES.md. Do not invent
  `Brep.CreateFromExtrusion`. Read the local API only for an actual gap.
- Report separately transport/receipt wait and visible completion. Host
  milliseconds do not measure model thinking, user review or total latency.

## V3 first-build rule

When one task creates and implements new Stations, use a single
`daltalor-workflow-bundle/v1` rather than the per-Station watcher
sequence above. Put every complete first Station definition, shared
control, stable-port dependency and final left-to-right placement in the
same bundle. DaltaLor preflights all definitions, commits one Undo
action, solves once and returns one overall receipt with Station evidence.

The ordinary task-bound candidate workflow remains mandatory for edits
to existing, reopened, customized or externally connected Stations.
Native Graph and direct C#/Python nodes are optional explicit workflows;
they never replace the canonical text-backed Station architecture by
default. Script Node Lab always requires the human's exact confirmation.

## Test 107: exact first-build template and bounded progress

For a new workflow, read `WORKFLOW_BUNDLE_TEMPLATE.json` once. Copy its
exact JSON shapes, give every Station and port an explicit nickname, and
use valid JSON decimals such as `0.4`. A shared native control uses a new
GUID-shaped `ref`; that same GUID is its stable `projectSource` controlId
inside Stations created by the same atomic bundle.

Before long preparation, send one short visible human-facing progress
sentence. If preflight rejects the non-destructive first build, report the
exact issue briefly and continue within the existing three-attempt budget.
Do not ask for fresh permission merely to correct the same authorized
bundle. One final Activated or Rejected receipt ends the attempt.";
        }

        /// <summary>
        /// Derives v3 from the current v4 output, not from v1. It swaps the tag back to v3 and then
        /// deletes the Test 107 block, including the two line breaks before its heading. That block
        /// is the last text appended by BuildFreshAgentStationRunbook, so the v3 result ends at the
        /// paragraph closing the V3 first-build rule.
        /// </summary>
        private static string BuildLegacyFreshAgentStationRunbookV3()
        {
            // The removal pattern must equal the appended Test 107 text character for character,
            // down to the final 'ends the attempt.'. If the two ever diverge, Replace finds
            // nothing and the v3 text silently keeps Test 107 under a v3 tag.
            return BuildFreshAgentStationRunbook()
                .Replace("fresh-agent-station-runbook/v4",
                         "fresh-agent-station-runbook/v3", StringComparison.Ordinal)
                .Replace(@"

## Test 107: exact first-build template and bounded progress

For a new workflow, read `WORKFLOW_BUNDLE_TEMPLATE.json` once. Copy its
exact JSON shapes, give every Station and port an explicit nickname, and
use valid JSON decimals such as `0.4`. A shared native control uses a new
GUID-shaped `ref`; that same GUID is its stable `projectSource` controlId
inside Stations created by the same atomic bundle.

Before long preparation, send one short visible human-facing progress
sentence. If preflight rejects the non-destructive first build, report the
exact issue briefly and continue within the existing three-attempt budget.
Do not ask for fresh permission merely to correct the same authorized
bundle. One final Activated or Rejected receipt ends the attempt.",
                         string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Built on top of the v3 output. It swaps the tag to v2 and removes the V3 first-build
        /// rule block. Trace: start from the v1 literal with its two edits, add Test 104, add the
        /// first-build rule, add Test 107. V3 drops Test 107 and this method drops the first-build
        /// rule. That leaves v1 with the two edits plus Test 104, tagged v2.
        /// </summary>
        private static string BuildLegacyFreshAgentStationRunbookV2()
        {
            // The first Replace searches for the v3 tag, which exists only because
            // BuildLegacyFreshAgentStationRunbookV3 already changed v4 to v3. When this runs, the
            // first-build block is the tail of the string, so removing it together with its two
            // leading line breaks leaves Test 104 as the final section.
            return BuildLegacyFreshAgentStationRunbookV3()
                .Replace("fresh-agent-station-runbook/v3",
                         "fresh-agent-station-runbook/v2", StringComparison.Ordinal)
                .Replace(@"

## V3 first-build rule

When one task creates and implements new Stations, use a single
`daltalor-workflow-bundle/v1` rather than the per-Station watcher
sequence above. Put every complete first Station definition, shared
control, stable-port dependency and final left-to-right placement in the
same bundle. DaltaLor preflights all definitions, commits one Undo
action, solves once and returns one overall receipt with Station evidence.

The ordinary task-bound candidate workflow remains mandatory for edits
to existing, reopened, customized or externally connected Stations.
Native Graph and direct C#/Python nodes are optional explicit workflows;
they never replace the canonical text-backed Station architecture by
default. Script Node Lab always requires the human's exact confirmation.",
                         string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Root of the whole runbook chain. A sentence changed here flows into the v2, v3 and v4
        /// outputs. The exception is the step-6 sentence about Activated, which
        /// BuildFreshAgentStationRunbook finds by exact text. Changing that sentence here also
        /// requires changing the search string there, or v4 keeps the changed v1 sentence.
        /// </summary>
        private static string BuildLegacyFreshAgentStationRunbookV1()
        {
            // Inside a verbatim literal, each doubled quote becomes one quote. So ""outputId"" is
            // emitted as "outputId", and the Markdown shows context.Set("outputId", value). The
            // marker token appears only once, in the first line, so the tag replacements
            // downstream change only that header.
            return
@"<!-- daltalor-generated: fresh-agent-station-runbook/v1 -->
# Fresh-agent Station runbook

Use this short contract for every Station create, edit or repair. It is
the minimum knowledge required by an agent with no prior DaltaLor
memory or skill.

1. Work only below the confirmed absolute generated-project root. Read
   root `AGENTS.md`, `project/project_manifest.json` and the compact
   Canvas overview/task capsule before choosing a Station path.
2. Before each Station write, read the canonical current `station.md`
   with the exact unchanged human task. Preserve its stable Station ID,
   name and nickname. Submit one complete target definition: all inputs,
   all outputs and the complete C# implementation.
3. Public Station schema types are exactly: `number`, `integer`,
   `boolean`, `text`, `point`, `vector`, `plane`, `curve`, `brep`,
   `mesh`, `geometry`. RhinoCommon type names such as `line` are not
   automatically valid Station schema types. Use `curve` for a
   `LineCurve`, or `geometry` for a mixed geometry collection.
4. Match output access to the API exactly:
   - `item` -> `context.Set(""outputId"", value)`
   - `list` -> `context.SetList(""outputId"", values)`
   - `tree` -> `context.SetTree(""outputId"", tree)`
   Every literal output ID used in code must be declared once in the
   same frontmatter.
5. Update an existing `station.md` in place or through the bounded
   candidate-write contract. Never replace it with a delete-then-add
   sequence: the watcher can observe the missing intermediate file and
   safely restore the last working Station. Never edit Grasshopper
   connectors manually.
6. Wait for the candidate result. `Activated` proves parser, interface,
   compiler, activation and one execution without runtime exception.
   `StructuralReviewRequired` means the candidate compiled but the last
   working Station remains active until the human reviews wires and
   chooses `Review & Reload station.md`. `Rejected` and `RuntimeError`
   are unfinished.
7. Diagnose in this order: candidate receipt/diagnostic, current Canvas
   ports, then Rhino preview. Old ports or old geometry normally mean
   that the last working Station is still active, not that Rhino failed.
   After a failure, perform one fresh task-bound read and a targeted
   repair; stop after at most three total writes.
8. Technical activation and visible geometry are separate evidence.
   Confirm current output counts/types and then ask the human whether
   the intended geometry is visible and correct. Never claim visible
   success from a file write or `Activated` alone.

Build every solve from current inputs into fresh local output
collections. Do not retain or append superseded geometry unless the
human explicitly requested stateful behavior.";
        }

        /// <summary>
        /// The current edit workflow is the v9 literal passed through ReloadCollectorGuidance.Edit.
        /// The text handed over is exactly BuildLegacyStationEditWorkflowV9's output, still
        /// carrying the station-edit-workflow/v9 tag.
        /// </summary>
        private static string BuildStationEditWorkflow()
        {
            return ReloadCollectorGuidance.Edit(BuildLegacyStationEditWorkflowV9());
        }

        /// <summary>
        /// Stored whole rather than derived. BuildLegacyStationEditWorkflowV8 and V7 are cut down
        /// from this text by exact-match removal, so the runbook-pointer paragraph and the
        /// stateless-execution paragraph must keep their wording here. If either changes, the
        /// matching removal stops working.
        /// </summary>
        private static string BuildLegacyStationEditWorkflowV9()
        {
            // This literal is also the input handed to ReloadCollectorGuidance.Edit for the
            // current workflow, so any change here reaches both the current output and the v8 and
            // v7 outputs.
            return
@"<!-- daltalor-generated: station-edit-workflow/v9 -->
# Fast Station edit workflow

This file is fallback documentation. The normal route is shorter:

First read `FRESH_AGENT_STATION_RUNBOOK.md`. Its schema, output API,
in-place-write and proof rules apply to every agent, including agents
without a DaltaLor skill or bounded candidate-write tool.

1. Resolve the Station once by stable manifest ID.
2. Read canonical `station.md` once with the exact human request in
   `stationEditTask`.
3. Use the returned v2 Capsule as the complete bounded implementation
   packet. Do not fetch other guides unless one exact symbol is missing.
4. Send one complete `stationCandidate`: unchanged stable Station ID,
   name and nickname, explicit complete input/output definitions and
   complete C#. Do not choose an edit mode or confirmation tier.
5. Keep the turn open for the Candidate-SHA result. DaltaLor performs
   deterministic interface comparison, internal fast/structural path
   selection, output type/access validation, compiler, fingerprint,
   transactional Canvas and reload gates. The human never edits
   connectors manually.
6. On `Rejected` or `RuntimeError`, use the exact diagnostic, make one
   fresh task-bound Station read and repair. Re-read the manifest only on
   path/identity mismatch. Maximum three writes in total.

Every Station execution is stateless unless the human explicitly asks
otherwise. Build fresh local geometry and output collections from the
current inputs, and assign each output exactly once. Never retain static
geometry, append to an earlier solve, or expose both superseded and
current geometry after a Slider change.

Structural changes are one Grasshopper Undo operation. Existing compatible
parameters retain their objects and wires. Removed or incompatible
connectors and DaltaLor-owned automatic controls are included in the
rollback snapshot. User-created controls are never silently deleted.";
        }

        /// <summary>
        /// Produces v8 from v9 by swapping the tag and deleting the paragraph that points to
        /// FRESH_AGENT_STATION_RUNBOOK.md. The pattern starts and ends with one line break. Trace:
        /// 'shorter:', blank line, pointer paragraph, blank line, '1. Resolve' becomes 'shorter:',
        /// one blank line, '1. Resolve'. The list therefore follows the intro exactly as it does in
        /// the v6 literal.
        /// </summary>
        private static string BuildLegacyStationEditWorkflowV8()
        {
            // The two Replace calls touch disjoint text, so their order here does not change the
            // result. Each call still operates on the previous call's output.
            return BuildLegacyStationEditWorkflowV9()
                .Replace("station-edit-workflow/v9",
                         "station-edit-workflow/v8", StringComparison.Ordinal)
                .Replace(
@"
First read `FRESH_AGENT_STATION_RUNBOOK.md`. Its schema, output API,
in-place-write and proof rules apply to every agent, including agents
without a DaltaLor skill or bounded candidate-write tool.
",
                         string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Produces v7 from v8 by swapping the tag and removing the stateless-execution paragraph.
        /// Trace: 'three writes in total.', blank line, the stateless paragraph, blank line,
        /// 'Structural changes' collapses to 'three writes in total.', one blank line, 'Structural
        /// changes'.
        /// </summary>
        private static string BuildLegacyStationEditWorkflowV7()
        {
            // The tag swap searches for station-edit-workflow/v8, which exists only after
            // BuildLegacyStationEditWorkflowV8 has run. Feeding the v9 literal straight in would
            // leave the v9 tag untouched while still removing the paragraph.
            return BuildLegacyStationEditWorkflowV8()
                .Replace("station-edit-workflow/v8",
                         "station-edit-workflow/v7", StringComparison.Ordinal)
                .Replace(
@"
Every Station execution is stateless unless the human explicitly asks
otherwise. Build fresh local geometry and output collections from the
current inputs, and assign each output exactly once. Never retain static
geometry, append to an earlier solve, or expose both superseded and
current geometry after a Slider change.
",
                         string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Stored as an independent literal, not derived from v5 or v7. Its step 4 describes
        /// sending stationCode, or complete stationMarkdown with a confirmation kind, and its step
        /// 5 lists fewer gates than v9. Edits to the chained builders never reach this text.
        /// </summary>
        private static string BuildLegacyStationEditWorkflowV6()
        {
            // Because nothing derives from this literal, it can be reworded without breaking any
            // Replace elsewhere in the class.
            return
@"<!-- daltalor-generated: station-edit-workflow/v6 -->
# Fast Station edit workflow

This file is fallback documentation. The normal route is shorter:

1. Resolve the Station once by stable manifest ID.
2. Read canonical `station.md` once with the exact human request in
   `stationEditTask`.
3. Use the returned v2 Capsule as the complete bounded implementation
   packet. Do not fetch other guides unless one exact symbol is missing.
4. Send raw C# through `stationCode`, or—only when the human requested
   interface changes—send complete `stationMarkdown` with its exact
   confirmation kind and excerpt.
5. Keep the turn open for the Candidate-SHA result. DaltaLor performs
   parser, interface, compiler, fingerprint, transactional Canvas and
   reload gates. The human never edits connectors manually.
6. On `Rejected` or `RuntimeError`, use the exact diagnostic, make one
   fresh task-bound Station read and repair. Re-read the manifest only on
   path/identity mismatch. Maximum three writes in total.

Structural changes are one Grasshopper Undo operation. Existing compatible
parameters retain their objects and wires. Removed or incompatible
connectors and DaltaLor-owned automatic controls are included in the
rollback snapshot. User-created controls are never silently deleted.";
        }

        /// <summary>
        /// Produces v5 by taking the v4 output, swapping the tag from v4 to v5 and rewriting
        /// section 4. The search text is the v1 literal's section 4. The v2, v3 and v4 replacements
        /// only touch sections 3 and 5, so section 4 reaches this point unchanged. Trace: the
        /// heading '## 4. Plan code before writing' becomes '## 4. Obtain the technical Station
        /// Edit Capsule', and the new text ends with the single-use Capsule and structural-workflow
        /// paragraph.
        /// </summary>
        private static string BuildLegacyStationEditWorkflowV5()
        {
            // This call uses the three-argument Replace: search text, replacement text, then the
            // ordinal comparison. The search must match through 'compiler-repair loop.' with no
            // trailing line break, so the blank line before section 5 survives.
            return BuildLegacyStationEditWorkflowV4()
                .Replace("station-edit-workflow/v4",
                         "station-edit-workflow/v5", StringComparison.Ordinal)
                .Replace(
@"## 4. Plan code before writing

Translate the request into invariants such as dimensions, count,
position, output cardinality, validity and solid state. Select the
smallest compiled recipe, preserve the declared item/list/tree shape
and add explicit null/empty/failure checks for operations that can fail.

Prefer one coherent implementation and one write. Do not rename the
Station during a compiler-repair loop.",
@"## 4. Obtain the technical Station Edit Capsule

Immediately before code generation, re-read the canonical
`station.md` with the exact current human request in
`stationEditTask`. The tool result must return
`daltalor-station-edit-capsule/v1`, bound to the stable Station
ID, canonical path, source SHA, current connector contract and small
relevant recipe hints.

Translate the request into invariants such as dimensions, count,
position, output cardinality, validity and solid state. Respect the
Capsule interface exactly. Submit only the complete raw C# body
through `stationCode`, together with its Capsule ID and source SHA.
Never send frontmatter or Markdown fences through this code-only
route. The trusted layer preserves the Station envelope.

A Capsule is single-use and becomes stale after every write. Before
each automatic repair, refresh manifest/path and request a new
task-bound Capsule. Complete-file, name or connector changes require
a separate human-confirmed structural workflow.",
                         StringComparison.Ordinal);
        }

        /// <summary>
        /// Produces v4 from the v3 output with a tag swap and three replacements. First, the
        /// section-3 reading list grows from four entries to five by adding the Station-local
        /// AGENTS.md. Second, the bounded-write bullet gains a ten-second wait and a
        /// keep-the-turn-open rule. Third, the budget sentence is restated as at most three total
        /// writes.
        /// </summary>
        private static string BuildLegacyStationEditWorkflowV4()
        {
            // The second and third search strings appear only in text that
            // BuildLegacyStationEditWorkflowV3 inserted. This method therefore works only on the
            // v3 output, and rewording that inserted text requires matching edits here. The three
            // targets do not overlap, so their relative order does not change the result.
            return BuildLegacyStationEditWorkflowV3()
                .Replace("station-edit-workflow/v3",
                         "station-edit-workflow/v4", StringComparison.Ordinal)
                .Replace(
@"## 3. Read the minimum reliable bundle

1. current target `station.md`;
2. this workflow;
3. `agent/knowledge/STATION_CONTEXT_API.md`;
4. `agent/knowledge/RHINOCOMMON_GEOMETRY_RECIPES.md`.",
@"## 3. Read the minimum reliable bundle

1. target Station directory `AGENTS.md`, plus its
   `AGENTS.generated*.md` companion if present;
2. current target `station.md`;
3. this workflow;
4. `agent/knowledge/STATION_CONTEXT_API.md`;
5. `agent/knowledge/RHINOCOMMON_GEOMETRY_RECIPES.md`.

The Station-local instruction is mandatory just-in-time
guidance. It repeats the write/wait/repair boundary beside the
code so it is not lost during implementation.",
                         StringComparison.Ordinal)
                .Replace(
@"- The bounded Station write waits for the reload result carrying the
  exact Candidate SHA. Use that tool result as the primary proof.",
@"- The bounded Station write waits up to ten seconds for the reload
  result carrying the exact Candidate SHA. Keep the same turn open and do
  not answer, claim completion or ask for manual error transfer while the
  write call is pending. Use that tool result as the primary proof.",
                         StringComparison.Ordinal)
                .Replace(
@"The budget is the initial write plus at most two automatic repair
writes.",
@"The budget is at most three total writes: the initial write plus at
most two automatic repair writes.",
                         StringComparison.Ordinal);
        }

        /// <summary>
        /// Produces v3 by taking the v2 output and replacing its whole section 5. The receipt and
        /// one-word OK/ERROR proof route becomes a write, wait and repair loop inside the same
        /// agent turn, with a two-repair budget and a closing question about visible geometry.
        /// </summary>
        private static string BuildLegacyStationEditWorkflowV3()
        {
            // The search text is exactly the section 5 that BuildLegacyStationEditWorkflowV2
            // inserted, running to the end of the document. The replacement therefore swaps the
            // string's tail, and whatever this replacement inserts becomes the text that
            // BuildLegacyStationEditWorkflowV4 searches.
            return BuildLegacyStationEditWorkflowV2()
                .Replace("station-edit-workflow/v2",
                         "station-edit-workflow/v3", StringComparison.Ordinal)
                .Replace(
@"## 5. Write, receive the reload receipt and ask for one-word proof

- Re-read manifest and target; use the current SHA-256 when required.
- Write only the canonical registered Station path.
- A normal GL Station watches this file. Do not press buttons, rename
  folders or create a second Station path on its behalf.
- For a code-only edit, wait for `assist/reload/latest.md`. Parser,
  unchanged-interface, compiler and fresh-fingerprint gates must all
  pass before its status is `Activated`.
- A structural edit returns `StructuralReviewRequired`; it remains
  inactive until the human reviews wires and explicitly uses
  `Reload station.md`.
- After an `Activated` receipt, tell the human:
  `The component should have reloaded. Please reply OK or ERROR.`
  This is a visual-result question, not another architecture prompt.
- Never claim visible Rhino geometry from the receipt alone.

On `ERROR`, or on a `Rejected` receipt:

1. re-read `project/project_manifest.json`;
2. resolve the same stable ID to its current `stationFilePath`;
3. read `assist/reload/latest.md`, the current `station.md` and only
   the exact implicated recipe/API symbol;
4. produce one bounded correction without renaming the Station.

If no receipt appears, say so truthfully and ask the human to use
explicit manual Reload once. Never treat a text write as proof of a
successful Station repair.",
@"## 5. Write, wait and repair within the same turn

- Re-read manifest and target; use the current SHA-256 when required.
- Write only the canonical registered Station path.
- A normal GL Station watches this file. Do not press buttons, rename
  folders or create a second Station path on its behalf.
- The bounded Station write waits for the reload result carrying the
  exact Candidate SHA. Use that tool result as the primary proof.
  If proof is unavailable, inspect the single SHA-bound marker in
  `assist/reload/current/`, then `assist/reload/latest.md`.
- `Activated` means parser, unchanged-interface, compiler and
  fresh-fingerprint gates passed. For a synchronous Station it also
  means one execution completed without a runtime exception. It does
  not prove visual quality.
- `StructuralReviewRequired` remains inactive. Stop and ask the human
  to review wires and explicitly use `Reload station.md`.
- `ReceiptTimeout` is not success. Ask the human to confirm that Rhino,
  Grasshopper and the target Station are open, then offer one manual
  Reload.

On a `Rejected` or `RuntimeError` result, stay in this same agent turn:

1. re-read `project/project_manifest.json`;
2. resolve the same stable ID to its current `stationFilePath`;
3. use the exact returned diagnostic, current `station.md` and only
   the implicated recipe/API symbol;
4. write one bounded code-only correction without renaming;
5. inspect the new Candidate-SHA result before deciding what follows.

The budget is the initial write plus at most two automatic repair
writes. After two failed repairs, stop and ask the human whether to
try again. Never start an endless loop and never claim a successful
Station repair from a text write alone.

After `Activated`, tell the human:
`Technical reload succeeded. Does the visible geometry look correct?`",
                         StringComparison.Ordinal);
        }

        /// <summary>
        /// Produces v2 by taking the v1 literal, swapping the tag and replacing section 5. 'Write
        /// and verify truthfully' becomes 'Write, receive the reload receipt and ask for one-word
        /// proof'. The new section adds the watcher rules, the Activated and
        /// StructuralReviewRequired statuses and a numbered re-read list for failures.
        /// </summary>
        private static string BuildLegacyStationEditWorkflowV2()
        {
            // Section 5 is the final block of the v1 literal, so the search runs from its heading
            // to the last character, and the replacement also ends the document. Any trailing
            // characters added to v1 after 'Station repair.' would stop this match.
            return BuildLegacyStationEditWorkflowV1()
                .Replace("station-edit-workflow/v1",
                         "station-edit-workflow/v2", StringComparison.Ordinal)
                .Replace(
@"## 5. Write and verify truthfully

- Re-read manifest and target; use the current SHA-256 when required.
- Write only the canonical registered Station path.
- Before DaltaLor reload: say
  `Candidate written; compile/reload not yet verified.`
- After reload, inspect the latest target log/manifest state.
- Claim completion only when parser/compiler/reload passed and the
  requested invariants that can be checked are satisfied.
- Keep visual Rhino/Grasshopper confirmation separate from compile
  success.

On a compiler error, use the exact diagnostic, refresh the manifest,
search only the implicated symbol/overload and produce one bounded
correction. Never report a successful text write as a successful
Station repair.",
@"## 5. Write, receive the reload receipt and ask for one-word proof

- Re-read manifest and target; use the current SHA-256 when required.
- Write only the canonical registered Station path.
- A normal GL Station watches this file. Do not press buttons, rename
  folders or create a second Station path on its behalf.
- For a code-only edit, wait for `assist/reload/latest.md`. Parser,
  unchanged-interface, compiler and fresh-fingerprint gates must all
  pass before its status is `Activated`.
- A structural edit returns `StructuralReviewRequired`; it remains
  inactive until the human reviews wires and explicitly uses
  `Reload station.md`.
- After an `Activated` receipt, tell the human:
  `The component should have reloaded. Please reply OK or ERROR.`
  This is a visual-result question, not another architecture prompt.
- Never claim visible Rhino geometry from the receipt alone.

On `ERROR`, or on a `Rejected` receipt:

1. re-read `project/project_manifest.json`;
2. resolve the same stable ID to its current `stationFilePath`;
3. read `assist/reload/latest.md`, the current `station.md` and only
   the exact implicated recipe/API symbol;
4. produce one bounded correction without renaming the Station.

If no receipt appears, say so truthfully and ask the human to use
explicit manual Reload once. Never treat a text write as proof of a
successful Station repair.",
                         StringComparison.Ordinal);
        }

        /// <summary>
        /// Root of the v2 to v5 edit-workflow chain. Three of its sections are later search
        /// targets: section 5 for v2, section 3 for v4 and section 4 for v5. Changing any of them
        /// here means updating the matching search string, or that derived revision silently keeps
        /// the v1 wording. The v6 and v9 literals are separate and are not affected.
        /// </summary>
        private static string BuildLegacyStationEditWorkflowV1()
        {
            // Section 1's stop conditions list duplicate IDs, missing entries, outside-project
            // paths and an unregistered station.md. Section 2 defines any change to identity,
            // ports, defaults or settings as structural. None of these lines is edited by the
            // derived revisions.
            return
@"<!-- daltalor-generated: station-edit-workflow/v1 -->
# Fast and reliable Station edit workflow

## 1. Resolve identity and current path

- Re-read `project/project_manifest.json`.
- Match exactly one Station by stable `instanceId`/`stationId`.
- Use that entry's current `stationFilePath`.
- Treat readable folder names as changeable labels, never identity.
- Stop on duplicate IDs, missing entries, outside-project paths or an
  unregistered `station.md`.

Resolve again immediately before every write. A rename or reload may
move the readable folder; never repair through a cached path.

## 2. Classify the request

Default is **code-only**. Preserve byte-for-byte where practical:

- Station ID, name and nickname;
- input/output IDs, types, access and order;
- defaults, UI metadata, execution/trust settings and unrelated text.

Changing any of those is structural. Ask one concise question or use
the explicit structural diff/confirmation route before proceeding.

## 3. Read the minimum reliable bundle

1. current target `station.md`;
2. this workflow;
3. `agent/knowledge/STATION_CONTEXT_API.md`;
4. `agent/knowledge/RHINOCOMMON_GEOMETRY_RECIPES.md`.

Read `STATION_MD_CONTRACT.md` only for full-document/interface work.
Use `rhinocommon-api/CURRENT.md` only when the recipe catalog does not
cover a concrete symbol.

## 4. Plan code before writing

Translate the request into invariants such as dimensions, count,
position, output cardinality, validity and solid state. Select the
smallest compiled recipe, preserve the declared item/list/tree shape
and add explicit null/empty/failure checks for operations that can fail.

Prefer one coherent implementation and one write. Do not rename the
Station during a compiler-repair loop.

## 5. Write and verify truthfully

- Re-read manifest and target; use the current SHA-256 when required.
- Write only the canonical registered Station path.
- Before DaltaLor reload: say
  `Candidate written; compile/reload not yet verified.`
- After reload, inspect the latest target log/manifest state.
- Claim completion only when parser/compiler/reload passed and the
  requested invariants that can be checked are satisfied.
- Keep visual Rhino/Grasshopper confirmation separate from compile
  success.

On a compiler error, use the exact diagnostic, refresh the manifest,
search only the implicated symbol/overload and produce one bounded
correction. Never report a successful text write as a successful
Station repair.";
        }

        /// <summary>
        /// Produces the v2 recipes by swapping the v1 tag and appending a floor-slab section.
        /// Inside the emitted snippet, each step checks for null before making the next call.
        /// Trace: if Surface.CreateExtrusion returns null, slab becomes null, then capped becomes
        /// null, and the final check throws. An invalid or non-solid capped Brep also throws.
        /// </summary>
        private static string BuildRhinoCommonGeometryRecipes()
        {
            // The appended text starts with two line breaks, so the slab heading appears after one
            // blank line following v1's closing 'infer a signature from memory.' sentence. The v1
            // tag occurs once, in the header line.
            return BuildLegacyRhinoCommonGeometryRecipesV1()
                .Replace("rhinocommon-geometry-recipes/v1",
                         "rhinocommon-geometry-recipes/v2",
                         StringComparison.Ordinal)
                + @"

## Closed planar floor slab by surface extrusion

`Brep.CreateFromExtrusion` is not an available RhinoCommon method here.
For a closed planar profile and a nonzero extrusion vector, use:

```csharp
var surface = Surface.CreateExtrusion(profile, extrusionVector);
var slab = surface == null ? null : surface.ToBrep();
var capped = slab == null ? null : slab.CapPlanarHoles(tolerance);
if (capped == null || !capped.IsValid || !capped.IsSolid)
    throw new InvalidOperationException(""Floor extrusion did not produce a valid closed Brep."");
```

Collect multiple slabs in a fresh Brep list and use SetList on a declared
brep/list output. Preserve semantic inputs and separate connected outputs;
do not pack a building into a Sphere template's radius/brep-item contract.";
        }

        /// <summary>
        /// The only stored recipe text. BuildRhinoCommonGeometryRecipes changes nothing in it
        /// except the revision tag, so every recipe here, including the doubled-quote escapes,
        /// passes unchanged into v2.
        /// </summary>
        private static string BuildLegacyRhinoCommonGeometryRecipesV1()
        {
            // The doubled quotes in the C# snippets come out as single quotes. For example,
            // ""Geometry transform failed."" is emitted as "Geometry transform failed.", so the
            // generated Markdown shows compilable string literals.
            return
@"<!-- daltalor-generated: rhinocommon-geometry-recipes/v1 -->
# Compiled RhinoCommon geometry recipes

These small patterns are the preferred first source for common
DaltaLor Station code. Their signatures are covered by the local
compiler regression suite. Adapt IDs and values to the current
`station.md`; do not copy an interface from a recipe.

## Centered cube as a Brep

Prefer `BoundingBox` when only an axis-aligned cube/Brep is needed:

```csharp
var half = edgeLength * 0.5;
var min = new Point3d(center.X - half, center.Y - half, center.Z - half);
var max = new Point3d(center.X + half, center.Y + half, center.Z + half);
var cube = new BoundingBox(min, max).ToBrep();
```

For an oriented `Box`, numeric extents are not valid constructor
arguments. Use explicit intervals:

```csharp
var half = edgeLength * 0.5;
var cube = new Box(
    new Plane(center, Vector3d.ZAxis),
    new Interval(-half, half),
    new Interval(-half, half),
    new Interval(-half, half)).ToBrep();
```

## Sphere and capped cylinder

```csharp
var sphere = new Sphere(center, radius).ToBrep();
var cylinder = new Cylinder(new Circle(basePlane, radius), height)
    .ToBrep(true, true);
```

## Checked Boolean difference

Boolean results are arrays. Validate them and deliberately choose the
output cardinality:

```csharp
var difference = Brep.CreateBooleanDifference(source, cutter, tolerance);
if (difference == null || difference.Length != 1 ||
    !difference[0].IsValid || !difference[0].IsSolid)
{
    throw new InvalidOperationException(
        ""Boolean difference did not produce one valid solid Brep."");
}
var result = difference[0];
```

## Duplicate and transform without mutating the source

```csharp
var copy = source.DuplicateBrep();
if (!copy.Transform(Transform.Translation(x, y, z)))
    throw new InvalidOperationException(""Geometry transform failed."");
```

## Item and list outputs

```csharp
context.Set(""geometry"", result);
context.SetList(""geometry"", results);
```

Use exactly one of these according to the declared output access.
`brep/item` requires one `Brep`; `brep/list` requires an enumerable.

## Exact offline lookup for an unfamiliar operation

Read `agent/knowledge/rhinocommon-api/CURRENT.md`, then search its
version directory instead of opening the full index. Useful exact
search tokens include:

- `M:Rhino.Geometry.Box.#ctor`
- `M:Rhino.Geometry.Brep.CreateBooleanDifference`
- `M:Rhino.Geometry.Brep.CreateBooleanUnion`
- `M:Rhino.Geometry.Brep.CreateBooleanIntersection`
- `M:Rhino.Geometry.Transform.Translation`

Read only the returned chunk and nearby overloads. Compile the complete
candidate with DaltaLor; do not infer a signature from memory.";
        }

        /// <summary>
        /// Unlike most builders here, this text has no daltalor-generated marker line, and no other
        /// builder derives from it or edits it.
        /// </summary>
        private static string BuildRhinoCommonCoding()
        {
            // The seven numbered rules restate checks that also appear in the recipes text: item
            // versus list cardinality, a real Boolean tolerance, a null or empty array check, and
            // IsValid or IsSolid before claiming success.
            return
@"# RhinoCommon coding workflow for DaltaLor

1. Translate the prompt into measurable invariants: counts, sizes, validity, solid state and output cardinality.
2. Build and validate one geometric operation at a time.
3. Match `item`, `list` and `tree` exactly. A `brep/item` output requires one `Brep`; a `Brep[]` is a list.
4. `Box.ToBrep()` and `Sphere.ToBrep()` produce Breps. `Brep.Append` is not a Boolean union.
5. Boolean calls require a real tolerance. There is no `Brep.JoinToleranceDefault`.
6. `Brep.CreateBooleanDifference` returns `Brep[]`; check null or empty results and deliberately match the declared output cardinality.
7. Check `IsValid` and, when required, `IsSolid` before claiming success.

Preserve the complete Station interface and exact `---json` envelope. Compilation is necessary but not sufficient; state which invariants still require Rhino/Grasshopper visual testing.";
        }

        /// <summary>
        /// Returns a short pointer text with no marker line. It names RHINOCOMMON_CODING_GUIDE.md
        /// and the rhinocommon-api/ directory instead of repeating any guidance.
        /// </summary>
        private static string BuildLegacyRhinoCommonPointer()
        {
            // The pointer's only instructions are these file and directory names, so renaming
            // either target requires editing this literal too.
            return
@"# RhinoCommon coding guidance moved

Read `RHINOCOMMON_CODING_GUIDE.md` and the versioned local reference under `rhinocommon-api/`. This compatibility file remains for older prompts.";
        }
    }
}
