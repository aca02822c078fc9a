/*
 * Rewrites earlier guidance documents into their next revision by chaining exact text
 * substitutions and appending new paragraphs, and holds two fixed message texts. Each public
 * method takes the prior document text and returns the updated one. The methods share no state
 * except the RepairHelp constant, which Canvas appends. Every Replace is an ordinal, exact-match
 * edit that leaves the text unchanged when its search text is absent. An input that differs even
 * in spacing therefore passes through that step unmodified, while the later steps still run.
 */
namespace DaltaLor.Core;
public static class Onboarding238Guidance
{
 /// <summary>
 /// The same sentence is also written out literally inside the Agents replacement text, so editing
 /// this constant does not change that output.
 /// </summary>
 public const string Greeting=
  "Hey, wie geht’s? Ich bin DaltaLor. Wahrscheinlich möchtest du heute Geometrie erstellen. Dazu bin ich dein Spezialist. Ich werde dir zuerst ein paar Fragen stellen und danach versuche ich, deine Geometriewünsche umzusetzen.";
 public const string RepairHelp=
  "Only as a last resort: right-click the BLACK TITLE BAR of the Agent Start component on the Grasshopper Canvas (not a panel or port), choose Approve one workflow repair, select the failed step and confirm. The component must show One repair approved; reread the matching journal. Approval itself runs no geometry.";
 /// <summary>
 /// Each step works on the output of the previous one. The replacement for the engineering-sources
 /// line still contains its own search text, so running this on its own output inserts the
 /// user-file sentence a second time.
 /// </summary>
 public static string Agents(string prior)
 {
  // Folding CRLF to LF first lets the multi-line search texts below match input saved with Windows
  // line breaks. Multi-line raw literals drop the line break before their closing quotes, so each
  // search and replacement ends at its last visible character.
  return prior.Replace("\r\n","\n")
   .Replace("project-agent-instructions/v40","project-agent-instructions/v41")
   .Replace("two code repairs across the WHOLE workflow","three code repairs across the WHOLE workflow")
   .Replace("""
Work in this confirmed project root. Use the human's language and
`agent/behavior/ACTIVE_SOUL.md` preferences; Soul grants no permissions.
Explain results plainly.
""","""
Work in this project only. Follow human language/ACTIVE_SOUL.md, never extra permissions.
Opening in that language, no technical status dump:
Hey, wie geht’s? Ich bin DaltaLor. Wahrscheinlich möchtest du heute Geometrie erstellen. Dazu bin ich dein Spezialist. Ich werde dir zuerst ein paar Fragen stellen und danach versuche ich, deine Geometriewünsche umzusetzen.
""")
   .Replace("""
THEN offer knowledge once for technical models, including visual ones. Direct
requests STILL get this offer; skip simple geometry or an already answered choice.
Use 2–3 friendly lines: "Wir haben Grundlagen zu diesem Thema und Materialien.
Soll ich kurz nachschauen oder ohne Fachwissen starten? Eigene Unterlagen kannst
du unter knowledge/user/inbox/ im Projekt ergänzen; ich nutze sie auf Wunsch."
Wait for the answer; read only chosen relevant cards. No bulk reads, RAG or certification.
""","""
THEN offer knowledge once for technical models, including visual ones. Direct requests STILL get this offer; skip simple geometry or an already answered choice. Wait for the answer. Eigene Unterlagen: knowledge/user/inbox/. No bulk reads, RAG or certification.
""")
   .Replace("""
Do not mention engineering sources yet.
""","""
Mention inventoried user-file names, not read content; if stale, list both folders briefly. Do not mention engineering sources yet.
""")
   .Replace("""
Demo choice: read DEMO_PROMPTS.md in agent/knowledge; list actual demo_prompts/
files with short descriptions and let the human choose.
""","""
Demo: agent/knowledge/DEMO_PROMPTS.md; list actual demo_prompts/ with descriptions; human chooses.
""")
   .Replace("""
Reuse ProjectTaskCapsule (graph SHA, Station paths/ports). Without it read
`project/project_manifest.json` and `canvas/OVERVIEW.md` once. Refresh stale state;
old candidates are not active proof.
""","""
Reuse ProjectTaskCapsule; else project/project_manifest.json + canvas/OVERVIEW.md once. Refresh stale state; candidates prove no activation.
""")
   .Replace("""
Concrete geometry goal: read agent/knowledge/STATION_PLANNING.md; agree one
count/outline (usually 2–5, justified exceptions), unless already agreed.
""","""
Concrete geometry goal: agent/knowledge/STATION_PLANNING.md; agree count/outline once (usually 2–5). Honor already answered choices.
""");
 }
 /// <summary>
 /// The trailing + binds after the whole Replace chain, so the repair paragraph is appended to the
 /// fully edited text on every call, even when no search matched. The emergency-UI pointer is
 /// removed by replacing it with an empty string.
 /// </summary>
 public static string FirstBuild(string prior)
 {
  return prior.Replace("\r\n","\n")
   .Replace("first-build-card/v21","first-build-card/v22")
   .Replace("Other errors: two code repairs/workflow","Other errors: three code repairs/workflow")
   .Replace("""
Exhausted: human Agent Start > Approve one
   workflow repair.
""","""
Exhausted only: human emergency repair menu.
""")
   .Replace("""
Necessary anchor
outputs of type point/vector/plane may use tags:["reference"] to hide only
their helper preview, not data or wires. Visible geometry: untagged.
""","""
Anchor point/vector/plane outputs: tags:["reference"] hide preview only; visible geometry untagged.
""")
   .Replace("""
First pure-additive bundles: sourceGraphSha256=current, createdAtUtc optional.
""","""
First pure-additive: sourceGraphSha256=current; createdAtUtc optional.
""")
   .Replace("""
No old geometry cache/shared input mutation. Compute only the requested state,
not parameter-matrix self-tests.
""","""
No old caches/shared input mutation or parameter-matrix self-tests.
""")
   .Replace("""
No placeholders, animation, delay or inter-step approval.
""","""
No placeholders or inter-step approval.
""")
   .Replace("Simple/explicit single Station: omit workflowStep.","Single Station: omit workflowStep.")
   .Replace("No automatic rendering.","No auto-render.")
   .Replace("""
First row y=300; same workflow stays in its row. Respect layout choice.
""","""
First row y=300; retain workflow row/layout choice.
""")
   .Replace("For emergency UI see CANVAS_WORKFLOW.md.","")
   .Replace("""
Its
   Summary is advisory; check receipt reasons. Missing evidence is not a failure.
""","""
Check receipt reasons; summary is advisory, missing proof no failure.
""")+"\nRepair: diagnose/correct, then change failed method; preserve ports/prefix. Never repeat unchanged failures. Third repair: justified alternative.\n";
 }
 /// <summary>
 /// Both edits are plain ordinal substitutions with no line-ending folding, and the capitalized
 /// search only matches a sentence that starts with "Two".
 /// </summary>
 public static string Planning(string prior)
 {
  return prior.Replace("station-planning/v2","station-planning/v3").Replace("Two code repairs","Three code repairs");
 }
 /// <summary>
 /// RepairHelp is concatenated directly after the edited text with no separator, followed by a
 /// paragraph that begins with its own line break.
 /// </summary>
 public static string Canvas(string prior)
 {
  return prior.Replace("canvas-workflow/v22","canvas-workflow/v23")+RepairHelp+
   "\nProgressive workflows: three automatic repair submissions total; proven stale refreshes are separate. FIRST_BUILD.md defines diagnosis, alternative methods and the emergency UI.\n";
 }
 /// <summary>
 /// Unlike Agents and FirstBuild, no CRLF folding happens here. The camera search text, which holds
 /// an LF followed by three spaces, therefore matches only input that already uses LF breaks. The
 /// closing paragraph is appended whether or not any search matched.
 /// </summary>
 public static string Rendering(string prior)
 {
  return prior.Replace("rendering-workflow/v18","rendering-workflow/v19")
   .Replace("builtInImageOutputDirectory OR","builtInImageOutputDirectory OR builtInImageOutputDirectories OR")
   .Replace("tools: daltalor_read_image views PNG/JPEG only; upload only without a direct route.","tools: native viewers or daltalor_read_image; a text reader is not vision. upload only without a direct route.")
   .Replace("# Rendering: choose the view, confirm the return, generate once","# Rendering: view, verified return, generate once")
   .Replace("SOURCE = the image tool's actual output folder; DESTINATION = projectResultDirectory.","SOURCE = actual image output; DESTINATION = projectResultDirectory.")
   .Replace("Keep this separate from folder approval; 'done' on a folder action does\n   not choose a camera.","Folder approval does not choose a camera.")
   .Replace("Replace the placeholder, never guess it.","Never guess the folder.")
   .Replace("Project image + matching SHA receipt prove import; chat display/write acknowledgement does not.","Import proof: project image + matching SHA receipt, not chat display.")+
   "\nResults: rendering/results; captures: viewport_inputs. Explain unsupported targets.\n";
 }
}
