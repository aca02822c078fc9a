/*
 * Brings stored agent instruction texts up to the current wording by running them through chains
 * of exact ordinal string replacements, with one method per text revision. Each method first calls
 * the method for the prior revision, then bumps the revision marker in the text, swaps whole
 * sentences and sometimes appends lines. Later steps search for sentences that earlier steps
 * inserted, so the chain order is required. A search string that no longer matches leaves that
 * part unchanged, with no error. The presentation contract is derived the same way, from the
 * LegacyPresentation constant through a readonly field and recomputing properties up to
 * Presentation.
 */
namespace DaltaLor.Core;

/// <summary>Single normative prompt and agent guidance for Station presentation made by humans, external agents and the native assistant.</summary>
public static class AgentPresentationGuidance
{
    /// <summary>Legacy only: preserved for backward-compatible readback.</summary>
    public const string LegacyPresentation = "<!-- daltalor-generated: station-presentation/v2 -->\n# Station layout and preview: one human/agent contract\n\nAgent Start > right-click > Station layout: defaults for NEW Stations.\nSeparate Apply current layout acts only on selected/all managed Stations (1..32).\nA new Agent Start uses: a large Station title; one named parameter group + Scribble\nABOVE; compact untitled State controls; a narrower formatted Guide left + wider\nsyntax-coloured code view right BELOW; tall 640-unit views; stepped flow; named\nendpoint containers and geometry waypoints. All controls start below the Canvas\norigin line. Old saved choices\nsurvive; do not migrate an existing scene without a layout request.\n\nThe right view formats only the code from the currently running canonical definition,\nnever an unactivated candidate. The Guide uses bold human headings and reports the\nactive purpose, inputs, logic hints, outputs and status. Views scroll: arbitrary long\ncode does not fit completely without scrolling. They are display, NOT editable\ncanonical source; station.md and ordinary text outputs remain unchanged.\nTall panels up to 2000 units are optional; a stable bound prevents huge canvases.\n\nRead current canvas/graph.full.json with recordKey=object GUID; node.presentation\ncontains choices, managedStationId/managedRole identify managed companions.\nDo not infer a supported tool merely from a guide: use the available file bridge.\nSubmit a normal daltalor-canvas-plan/v1 (NOT workflow bundle), exact current\nfull graph SHA, fresh planId/time, original humanTask and an exact non-empty\nconfirmationExcerpt from it. Recompute=true for layout_stations. One Undo.\nNo shell, direct infrastructure edits, station replacement or structural reload.\n\n```json\n{\"schema\":\"daltalor-canvas-plan/v1\",\"planId\":\"<new GUID>\",\n \"sourceGraphSha256\":\"<current full graph SHA>\",\"createdAtUtc\":\"<current UTC>\",\n \"humanTask\":\"Put the selected Stations in the full layout\",\n \"confirmationExcerpt\":\"Put the selected Stations in the full layout\",\n \"recompute\":true,\"saveDocument\":false,\"operations\":[\n  {\"op\":\"layout_stations\",\"members\":[\"<actual Station GUID>\"],\n   \"presentation\":{\"controls\":\"AboveStation\",\"panels\":\"Below\",\"guide\":true,\n    \"code\":true,\"containers\":true,\"waypoints\":true,\"flow\":\"Stepped\",\"panelHeight\":640,\n    \"richPanels\":true,\"stationTitle\":true}}\n ]}\n```\n\nOperations (reuse the full current profile, change only requested fields):\n- set_station_layout: target=Agent Start GUID, presentation=full profile.\n  Future defaults only. Does not change existing modules.\n- layout_stations: members=exact unique Station GUIDs, presentation=optional\n  full profile. Omitted: apply current Agent Start defaults. Explicitly include\n  all involved Stations when removing connected containers. No wider guessing.\n- set_preview: target=actual mutable preview-capable object GUID,\n  previewHidden=true/false. Does not Bake/delete/recolor. Managed containers and\n  Scene Layers stay non-drawing; toggle the originating Station instead.\n\ncontrols: AboveStation | BelowStation | FileStart; panels: Below | Right;\nflow: Stepped | Straight; guide/code/containers/waypoints/richPanels/stationTitle: booleans;\npanelHeight: integer 160..2000. Waypoints require containers. Names come from\nsemantic port names, not opaque IDs. Only geometry gets middle waypoints.\nEvery non-geometry Station wire is hidden. Geometry wires, including their named\nendpoint and optional middle waypoint containers, are faint; selection still\nreveals Grasshopper's detailed wire. Non-geometry values get no middle waypoint.\nProject-bound [P] inputs get no empty container. One shared control\nremains ONE values source in its owner's group; never clone it per consumer.\n\nA relayout may only move/delete/rewire identified managed presentation objects.\nUnknown/locked/repurposed objects or out-of-scope recipients cause rollback.\nPreserve user groups/panels, source order, tree modifiers, control values and IDs.\nExisting targets must be successfully computed. After recompute the host checks\noutput tree paths/counts and returns Station evidence; this is not geometric\nequivalence proof or a guarantee for nondeterministic/external computations.\nDuring a progressive additive build, a later step may be rebound automatically\nonly when the host journal proves that the preceding Activated graph differs solely\nin object position/rendered bounds. Any changed object, port, wire, order, value,\npreview or presentation property still rejects as stale. The normal full graph SHA\nremains mandatory everywhere else.\n\nOn rejection quote the exact receipt code and reason; never describe STALE_CANVAS_PLAN\nas a permission failure. Inspect the current graph; do not retry by deleting\narbitrary objects or bypassing a boundary. Standard repair limits still apply.\nRequire Activated + changed snapshot; Undo/Redo and visible aesthetics need\nhuman checking. Rendering and engineering knowledge remain separate opt-ins.";

    /// <summary>Generate the current resident agent instructions.</summary>
    public static string Agents(string previous)
    {
        // Compose the bounded LATEST resident deltas without themselves embedding the full
        // legacy resident block.
        return AgentPlanningGuidance.Agents(LegacyAgentsV37(previous));
    }

    /// <summary>
    /// Runs the v36 chain first because several searches here only match text that earlier steps
    /// produced. The skip-the-question line comes from the v35 step, and the 'Say we have' and 'In
    /// that offer mention' lines come from the v36 step. Each Replace is ordinal, so case,
    /// punctuation and the \n line breaks must match exactly; text with \r\n line endings would
    /// leave these multi-line sentences as they are. A missing sentence is not an error, because
    /// String.Replace just returns the text without that edit. The marker can therefore read v37
    /// even when some wording was never updated.
    /// </summary>
    public static string LegacyAgentsV37(string previous) => LegacyAgentsV36(previous)
        .Replace("project-agent-instructions/v36", "project-agent-instructions/v37", System.StringComparison.Ordinal)
        .Replace("Simple geometry or an explicitly quick/direct build: skip the question.", "Simple geometry: skip. Technical 'directly implement' requests STILL get this offer;\nonly explicit rejection or an already answered knowledge choice skips it.", System.StringComparison.Ordinal)
        .Replace("Say we have\nbasic topic/material knowledge; ask whether to use it or build directly.", "Use 2–3 friendly lines:\n\"Wir haben Grundlagen zu diesem Thema und Materialien. Soll ich kurz nachschauen\noder ohne Fachwissen starten? Eigene Unterlagen kannst du im Projektordner unter\nknowledge/user/inbox/ ergänzen; ich nutze sie auf Wunsch.\"", System.StringComparison.Ordinal)
        .Replace("In that offer mention: own documents go in project-root knowledge/user/inbox.\nNo bulk reads, RAG or certification.", "No bulk reads, RAG or certification.", System.StringComparison.Ordinal)
        .Replace("If the human supplied a clear goal, act; otherwise ask one useful\nquestion. Explain results in ordinary language, not compiler/SHA terminology.", "Explain results in ordinary language, not compiler/SHA jargon.", System.StringComparison.Ordinal)
        .Replace("Reuse the returned ProjectTaskCapsule. It contains the full-graph fingerprint,\ncurrent Station paths/interfaces and exact object/port IDs. Do not also read\nthe unchanged manifest and graph.", "Reuse ProjectTaskCapsule: full-graph fingerprint, Station paths/interfaces,\nobject/port IDs. Do not reread unchanged manifest/graph.", System.StringComparison.Ordinal)
        .Replace("It is an index, not a reading list.", "Index, not required reading.", System.StringComparison.Ordinal)
        .Replace("(complete workflow card).", "(workflow).", System.StringComparison.Ordinal);

    /// <summary>
    /// Depends on the v35 step having inserted its knowledge-offer paragraph. The first search is
    /// that insert's German example sentence, and the second is its closing 'Mention
    /// knowledge/user/inbox only if useful' line. The two edits are independent: the first
    /// replacement's output does not contain the second search string. Example: input still marked
    /// v33 passes V34 (marker becomes v34), then V35 (v35, paragraph inserted), then here becomes
    /// v36, with the example sentence replaced by the 'Say we have basic topic/material knowledge'
    /// wording.
    /// </summary>
    public static string LegacyAgentsV36(string previous) => LegacyAgentsV35(previous)
        .Replace("project-agent-instructions/v35", "project-agent-instructions/v36", System.StringComparison.Ordinal)
        .Replace("knowledge offer; wait for the choice. This includes visual models. Example:\n\"Soll ich kurz unser Flugzeug- und Materialwissen einbeziehen, oder direkt losbauen?\"", "knowledge offer; wait for the choice. This includes visual models. Say we have\nbasic topic/material knowledge; ask whether to use it or build directly.", System.StringComparison.Ordinal)
        .Replace("Mention knowledge/user/inbox only if useful. No bulk reading, RAG or certification.", "In that offer mention: own documents go in project-root knowledge/user/inbox.\nNo bulk reads, RAG or certification.", System.StringComparison.Ordinal);

    /// <summary>
    /// Replaces the whole 'After the first concrete goal' paragraph that the v34 step inserts
    /// before the '## Choose one route' heading. The search spans six lines and must match that
    /// insert character for character, including its \n breaks. The new paragraph makes the
    /// knowledge offer mandatory for technical subjects. It is also the search target of the v36
    /// and v37 steps, so changing its wording here means changing their search strings too. Only
    /// the v34 marker is bumped, so the text must already have passed through LegacyAgentsV34.
    /// </summary>
    public static string LegacyAgentsV35(string previous) => LegacyAgentsV34(previous)
        .Replace("project-agent-instructions/v34", "project-agent-instructions/v35", System.StringComparison.Ordinal)
        .Replace("After the first concrete goal: a clear quick model starts immediately. For a\ngenuinely technical/material/standards task, offer once, naturally and in one\nshort sentence, either direct modelling or one relevant local source card.\nMention knowledge/user/inbox only when useful. If the human already requested\ntechnical knowledge, read only the relevant indexed card and continue without\nasking again. Never make optional knowledge mandatory or read all cards.", "AFTER the first concrete modelling prompt, BEFORE building: technical subjects\n(aircraft with interiors/engines, structures, machines) MUST get one brief\nknowledge offer; wait for the choice. This includes visual models. Example:\n\"Soll ich kurz unser Flugzeug- und Materialwissen einbeziehen, oder direkt losbauen?\"\nSimple geometry or an explicitly quick/direct build: skip the question.\nIf the human already requested knowledge, read one indexed card without asking.\nMention knowledge/user/inbox only if useful. No bulk reading, RAG or certification.", System.StringComparison.Ordinal);
    /// <summary>
    /// Base of the resident instruction chain, applied to previous directly. It accepts text marked
    /// v32 or v33 and maps both to v34, so later steps only look for one marker. Both insertions
    /// keep their anchor at the end of the replacement ('## Choose one route' and '-
    /// Existing/native Canvas changes:'). The heading and list entry therefore survive, and the new
    /// text lands just before them. If an anchor is absent, nothing is inserted there. A null
    /// previous throws NullReferenceException at the first Replace, and an empty string stays empty
    /// through every step of this chain.
    /// </summary>
    public static string LegacyAgentsV34(string previous) => previous
        .Replace("project-agent-instructions/v32", "project-agent-instructions/v34", System.StringComparison.Ordinal)
        .Replace("project-agent-instructions/v33", "project-agent-instructions/v34", System.StringComparison.Ordinal)
        .Replace("## Choose one route", "If the Canvas is empty and the human has not yet described a goal, ask only\nin friendly everyday language: \"Shall we build geometry directly, or first\ndiscuss the vision and strategy?\" Do not mention engineering sources yet.\n\nAfter the first concrete goal: a clear quick model starts immediately. For a\ngenuinely technical/material/standards task, offer once, naturally and in one\nshort sentence, either direct modelling or one relevant local source card.\nMention knowledge/user/inbox only when useful. If the human already requested\ntechnical knowledge, read only the relevant indexed card and continue without\nasking again. Never make optional knowledge mandatory or read all cards.\n\n## Choose one route", System.StringComparison.Ordinal)
        .Replace("- Existing/native Canvas changes:", "- Station layout / Guide / code panels / preview: `agent/knowledge/STATION_PRESENTATION.md`.\n- Existing/native Canvas changes:", System.StringComparison.Ordinal);

    /// <summary>
    /// Builds the current first-build card. The v8 step runs first on previous, and each Legacy
    /// step up to v15 wraps the one before. AgentPlanningGuidance.FirstBuild then receives the v15
    /// text, and IncrementPresentationGuidance.FirstBuild receives that result. Reading the nesting
    /// from the inside out gives the order in which edits are applied. Example: a card marked
    /// first-build-card/v7 becomes v8, then v9 and so on up to v15 before leaving this class's own
    /// replacements. A card marked v5 or lower never has its marker matched, so only its sentence
    /// edits can apply.
    /// </summary>
    public static string FirstBuild(string previous) => IncrementPresentationGuidance.FirstBuild(LegacyFirstBuildV16(previous));

    /// <summary>
    /// Adds no replacements of its own: the v16 card is whatever AgentPlanningGuidance.FirstBuild
    /// returns for the finished v15 text. As a named step it pins where that call sits in
    /// FirstBuild: after every replacement from v8 to v15, and before
    /// IncrementPresentationGuidance.FirstBuild. The text it receives therefore already carries the
    /// first-build-card/v15 marker and the humanTask line with the 64,000-character limit.
    /// </summary>
    public static string LegacyFirstBuildV16(string previous) => AgentPlanningGuidance.FirstBuild(LegacyFirstBuildV15(previous));

    /// <summary>
    /// Each search here targets wording from the v13 or v14 steps. The 'Plan responsibilities'
    /// sentence is the v14 insert minus its trailing 'Multi-Station: workflowStep:' line, which
    /// stays in place after the new text. The 'Small coherent single Station' sentence is exactly
    /// what v14 wrote. 'Create known shared controls once in step 1.' must come from the input
    /// itself, since no earlier step writes it. The new text makes many small connected Stations
    /// the default and ties control creation to the first consuming Station.
    /// </summary>
    public static string LegacyFirstBuildV15(string previous) => LegacyFirstBuildV14(previous)
        .Replace("first-build-card/v14", "first-build-card/v15", System.StringComparison.Ordinal)
        .Replace("Plan responsibilities/shared controls/stable ports, not all code. Prefer progressive\n   connected Stations for distinct responsibilities; no minimum count. Explain first result.", "DEFAULT: many small connected Stations, split distinct themes for easy later edits.\n   Tiny tasks may use 1–2; no minimum count. Plan ports/shared controls, not all code.", System.StringComparison.Ordinal)
        .Replace("Create known shared controls once in step 1.", "Create controls with their first consuming Station; reuse shared IDs.", System.StringComparison.Ordinal)
        .Replace("Small coherent single Station or explicitly chosen atomic build: omit workflowStep.", "Only tiny tasks or explicit human/profile single-Station choice: omit workflowStep.", System.StringComparison.Ordinal);

    /// <summary>
    /// Mostly shortens sentences produced by the v11 to v13 steps, so it needs their exact output.
    /// For example, the 'Describe Station/ports; expose controls:' search runs across v12's
    /// dimensions line and v13's MAIN line. Two edits keep their anchor in place. The 'Explain
    /// first result' edit keeps 'Multi-Station: workflowStep:' at its end. The '(whole task, not
    /// clarification alone).' edit keeps that phrase and adds a 64,000-character limit. The
    /// 'ID/name must resolve' sentence is v13's result, shortened again here to 'ID/name must
    /// agree.'
    /// </summary>
    public static string LegacyFirstBuildV14(string previous) => LegacyFirstBuildV13(previous)
        .Replace("first-build-card/v13", "first-build-card/v14", System.StringComparison.Ordinal)
        .Replace("Explain first result; plan responsibilities/shared controls/stable port IDs,\n   not all code. Multi-Station: workflowStep:", "Plan responsibilities/shared controls/stable ports, not all code. Prefer progressive\n   connected Stations for distinct responsibilities; no minimum count. Explain first result.\n   Multi-Station: workflowStep:", System.StringComparison.Ordinal)
        .Replace("Describe Station/ports; expose controls:\n   Expose useful dimensions/spacing/counts/thickness, even if unrequested;\n   not loop counters, math constants, tolerances or derived values. MAIN = key independent design choices PER Station (including essential sections);\n   extras = useful finer adjustments, not a fixed topic. Extras: tags:[\"secondary\",\"group:Details\"]\n   (theme 1..60 chars). No artificial controls/groups. Names/units;", "Describe ports; expose useful adjustments, even if unrequested;\n   not loop counters, math constants, tolerances or derived values. Classify PER Station\n   BEFORE coding: MAIN = few central choices for simple design operation, NOT every\n   adjustable input. Respect human priorities. Finer adjustments: tags:[\"secondary\",\"group:Details\"]\n   (theme 1..60 chars). No artificial extras. Names/units;", System.StringComparison.Ordinal)
        .Replace("Single Station or explicitly chosen atomic whole build: omit workflowStep.", "Small coherent single Station or explicitly chosen atomic build: omit workflowStep.", System.StringComparison.Ordinal)
        .Replace("ID/name must resolve to the same control.", "ID/name must agree.", System.StringComparison.Ordinal)
        .Replace("WORKFLOW_BUNDLE_TEMPLATE.json once: TEXT stationDefinition + stationCode -> station.md;\nOR stationMarkdown, not GH binaries. Reuse capsule; WORKFLOW_EXAMPLES.md only for wiring gaps.", "WORKFLOW_BUNDLE_TEMPLATE.json once: stationDefinition + stationCode -> station.md;\nor stationMarkdown, never GH binaries. Reuse capsule; WORKFLOW_EXAMPLES.md for wiring gaps.", System.StringComparison.Ordinal)
        .Replace("the last Activated step. Use its ResultGraphSha256 as sourceGraphSha256;\n   refresh the capsule once only on stale graph. Include the new Station AND\n   incoming wires. Source uses the prior real object GUID; destination uses\n   this step's new ref.", "last Activated step. ResultGraphSha256 -> sourceGraphSha256;\n   refresh capsule once only if stale. Include Station AND incoming wires:\n   source=prior real object GUID, destination=new ref.", System.StringComparison.Ordinal)
        .Replace("Stop/cancel: submit nothing further. Undo is one\n   completed step, not the whole task across later human edits.", "Stop/cancel: no further submissions. Undo covers one step, not later human edits.", System.StringComparison.Ordinal)
        .Replace("Input defaults are matching JSON scalars/arrays. Types:", "Defaults: matching JSON scalars/arrays. Types:", System.StringComparison.Ordinal)
        .Replace("(whole task, not clarification alone).", "(whole task, not clarification alone). Up to 64,000 characters; no needless reconfirmation.", System.StringComparison.Ordinal);

    /// <summary>
    /// Rewrites text from the earlier steps and the tail that the v12 step appended. '(e.g. timber
    /// brief + verbatim direction clarification, not clarification alone).' only exists because
    /// LegacyFirstBuildV12 concatenates it after its replacements. Replacements run left to right,
    /// so a search could hit text inserted earlier in the same chain; the ones listed here do not
    /// overlap. The 'Few main controls' search combines v11's group:Querschnitte extras line with
    /// v12's shortened 'Few main controls' and 'Names/units; then' fragments.
    /// </summary>
    public static string LegacyFirstBuildV13(string previous) => LegacyFirstBuildV12(previous)
        .Replace("first-build-card/v12", "first-build-card/v13", System.StringComparison.Ordinal)
        .Replace("Describe each Station/port; create its controls there.", "Describe Station/ports; expose controls:", System.StringComparison.Ordinal)
        .Replace("Few main controls. Extras: tags:[\"secondary\",\"group:Querschnitte\"], optional group: label\n   1..60 chars. Names/units; then", "MAIN = key independent design choices PER Station (including essential sections);\n   extras = useful finer adjustments, not a fixed topic. Extras: tags:[\"secondary\",\"group:Details\"]\n   (theme 1..60 chars). No artificial controls/groups. Names/units;", System.StringComparison.Ordinal)
        .Replace("main twins at file start and local (Copy), themed extras local only. No manual\n   copies or old-object regrouping. Controls ABOVE, Guide/code below, straight Station row.", "main twins at file start and local (Copy), extras local only. Check: main front,\n   ALL controls local; Jump there/back. Main ABOVE, small extras below main, large\n   extras below Guide/code. No manual copies/old regrouping; straight Station row.", System.StringComparison.Ordinal)
        .Replace("TEXT bundles, not .gh/.ghs binaries. WORKFLOW_BUNDLE_TEMPLATE.json once:\nstationDefinition + stationCode -> station.md; OR stationMarkdown. Reuse capsule.\nWORKFLOW_EXAMPLES.md only for wiring gaps.", "WORKFLOW_BUNDLE_TEMPLATE.json once: TEXT stationDefinition + stationCode -> station.md;\nOR stationMarkdown, not GH binaries. Reuse capsule; WORKFLOW_EXAMPLES.md only for wiring gaps.", System.StringComparison.Ordinal)
        .Replace("Named containers default ON for new Agent Starts; host inserts them. Submit unchanged ports/wires.\nFollow actual addedConnections paths; no duplicates/retrofit. See CANVAS_WORKFLOW.md.", "Named containers default ON, host-inserted. Keep ports/wires; follow addedConnections.\nNo duplicates/retrofit; CANVAS_WORKFLOW.md.", System.StringComparison.Ordinal)
        .Replace("(e.g. timber brief + verbatim direction clarification, not clarification alone).", "(whole task, not clarification alone).", System.StringComparison.Ordinal)
        .Replace("Tell the human what appears first. Plan responsibilities, shared controls\n   and stable port IDs, not all code.", "Explain first result; plan responsibilities/shared controls/stable port IDs,\n   not all code.", System.StringComparison.Ordinal)
        .Replace("No placeholders, animation, delay or approval between planned steps.", "No placeholders, animation, delay or inter-step approval.", System.StringComparison.Ordinal)
        .Replace("(returned by the write). A write is not success.", "(returned by write).", System.StringComparison.Ordinal)
        .Replace("Otherwise use rhinocommon-api/CURRENT.md: exact installed XML member/chunk,\nnot the whole index. No invented overloads/web. Compiler diagnostics prevail.", "Else rhinocommon-api/CURRENT.md: exact installed XML chunk, not whole index.\nNo invented overloads/web; compiler diagnostics prevail.", System.StringComparison.Ordinal)
        .Replace("ID and name, if both present, must resolve to the same control.", "ID/name must resolve to the same control.", System.StringComparison.Ordinal);

    /// <summary>
    /// The trailing string is concatenated after the whole Replace chain, not to the last
    /// replacement's argument. The tags and humanTask lines are therefore appended to the end of
    /// the card on every call, whether or not any marker or sentence matched. With an empty
    /// previous, every search fails and the result is just that appended block; the v13 and v14
    /// steps still rewrite its humanTask example sentence. The other edits shorten sentences from
    /// the v11 block, for example 'Main controls\n   are few. Extras:' becomes 'Few main controls.
    /// Extras:'.
    /// </summary>
    public static string LegacyFirstBuildV12(string previous) => LegacyFirstBuildV11(previous)
        .Replace("first-build-card/v11", "first-build-card/v12", System.StringComparison.Ordinal)
        .Replace("Create controls with each Station. Describe purpose/ports in human language.", "Describe each Station/port; create its controls there.", System.StringComparison.Ordinal)
        .Replace("Main controls\n   are few. Extras:", "Few main controls. Extras:", System.StringComparison.Ordinal)
        .Replace("Use names/units. After values/names,", "Names/units; then", System.StringComparison.Ordinal)
        .Replace("Submit left-to-right pivots; host aligns modules. No layout loops.", "Submit left-to-right pivots; no layout loops.", System.StringComparison.Ordinal)
        .Replace("Mesh faces, colored tube/ellipsoid and transform patterns. Copy only what fits.", "Mesh faces, colored tube/ellipsoid, transforms. Use only what fits.", System.StringComparison.Ordinal)
        .Replace("Expose useful dimensions, spacing, counts and thickness, even if unrequested;", "Expose useful dimensions/spacing/counts/thickness, even if unrequested;", System.StringComparison.Ordinal)
        .Replace("no retained old geometry or mutation of shared input geometry. No expensive\nparameter-matrix self-tests on every solve; compute the requested state once. Use semantic\nchannels and genuine dependencies. Expose a few useful anchors (hand point,\nattachment plane, axis) when later parts plausibly need them; no unused port\ncatalog or reconstruction of anchors from colored meshes.", "No old geometry cache/shared input mutation. Compute only the requested state,\nnot parameter-matrix self-tests. Use real dependencies and needed anchors\n(hand point, attachment plane, axis); no unused ports or recovery from colored meshes.", System.StringComparison.Ordinal)
        + "\ntags: stationDefinition.inputs/outputs ONLY, never create_native.\nhumanTask = full modeling task + EXACT current authorizationExcerpt\n(e.g. timber brief + verbatim direction clarification, not clarification alone).\n";

    /// <summary>
    /// The first search is one long block assembled by the v8, v9 and v10 steps plus surrounding
    /// input text. If any part of it differs, for example because an earlier edit did not match,
    /// the whole block stays as it was and only the marker changes. The 'Every output ID must be
    /// declared.' edit keeps that sentence at the end and puts the literal-ID rule before it.
    /// Get&lt;double&gt;("length") is the valid case and Get&lt;double&gt;(idVariable) the invalid
    /// one. The last edit compresses the workflow bundle paragraph that v13 and v14 later search
    /// for in this shorter form.
    /// </summary>
    public static string LegacyFirstBuildV11(string previous) => LegacyFirstBuildV10(previous)
        .Replace("first-build-card/v10", "first-build-card/v11", System.StringComparison.Ordinal)
        .Replace("Create controls with their Station, not all in step 1. Give the Station a\n   concise human description and every non-obvious port a useful description. Expose useful extra adjustments;\n   use meaningful control/port names and units. After naming/setting fresh controls, add\n   create_control_group: ref, short localized nickName, members=[new control refs].\n   Host links main controls at file start; all stay ABOVE their Station. Input\n   tags:[\"secondary\"] form a local extra group. ONE control/value; no manual copies.\n   Guide/code below, a straight Station row. Groups take 1..32\n   new sliders/toggles/value lists/panels only. Never move/regroup old objects.\n   Submit left-to-right pivots; host measures/aligns whole modules. No layout loops.", "Create controls with each Station. Describe purpose/ports in human language.\n   Expose useful dimensions, spacing, counts and thickness, even if unrequested;\n   not loop counters, math constants, tolerances or derived values. Main controls\n   are few. Extras: tags:[\"secondary\",\"group:Querschnitte\"], optional group: label\n   1..60 chars. Use names/units. After values/names, create_control_group with ref,\n   nickName, members (1..32 NEW sliders/toggles/value lists/panels). Host supplies\n   main twins at file start and local (Copy), themed extras local only. No manual\n   copies or old-object regrouping. Controls ABOVE, Guide/code below, straight Station row.\n   Submit left-to-right pivots; host aligns modules. No layout loops.", System.StringComparison.Ordinal)
        .Replace("Every output ID must be declared.", "Every input read needs a LITERAL declared ID: Get<double>(\"length\") valid,\nGet<double>(idVariable) invalid, also in helpers. Read once, pass values.\nEvery output ID must be declared.", System.StringComparison.Ordinal)
        .Replace("New Stations are TEXT workflow bundles, not .gh/.ghs or binary files.\nRead WORKFLOW_BUNDLE_TEMPLATE.json once. stationDefinition + stationCode ->\ncanonical station.md; or stationMarkdown, never both. Reuse the capsule.\nWORKFLOW_EXAMPLES.md only for a wiring gap; no guide preloading.", "TEXT bundles, not .gh/.ghs binaries. WORKFLOW_BUNDLE_TEMPLATE.json once:\nstationDefinition + stationCode -> station.md; OR stationMarkdown. Reuse capsule.\nWORKFLOW_EXAMPLES.md only for wiring gaps.", System.StringComparison.Ordinal);

    /// <summary>
    /// Replaces the v9 form of the host-placement sentence (straight Station row, endpoint
    /// containers, no middle waypoints) with control-linking rules. It must therefore run after
    /// LegacyFirstBuildV9 has rewritten the v8 wording. The 'Use\n   meaningful control/port names'
    /// search matches the v8 insert, where the line break falls after 'Use'. The replacement puts
    /// 'Expose useful extra adjustments;' in front, and the resulting sentence is part of the long
    /// block that the v11 step replaces.
    /// </summary>
    public static string LegacyFirstBuildV10(string previous) => LegacyFirstBuildV9(previous)
        .Replace("first-build-card/v9", "first-build-card/v10", System.StringComparison.Ordinal)
        .Replace("Host places named groups + Scribbles ABOVE each Station, Guide/code pillars\n   below, a straight Station row and named endpoint containers (no middle waypoints). No outer umbrella group.", "Host links main controls at file start; all stay ABOVE their Station. Input\n   tags:[\"secondary\"] form a local extra group. ONE control/value; no manual copies.\n   Guide/code below, a straight Station row.", System.StringComparison.Ordinal)
        .Replace("Use\n   meaningful control/port names and units.", "Expose useful extra adjustments;\n   use meaningful control/port names and units.", System.StringComparison.Ordinal);

    /// <summary>
    /// Both searches target the v8 insert. 'below, stepped modules and named geometry waypoints.'
    /// is that insert's second line, and 'host measures/steps whole modules' sits inside its
    /// left-to-right pivot sentence. The change from stepped to a straight row, and from
    /// measures/steps to measures/aligns, produces exactly the wording the v10 and v11 searches
    /// expect. Without this step, their longer matches would fail and leave those blocks untouched.
    /// </summary>
    public static string LegacyFirstBuildV9(string previous) => LegacyFirstBuildV8(previous)
        .Replace("first-build-card/v8", "first-build-card/v9", System.StringComparison.Ordinal)
        .Replace("below, stepped modules and named geometry waypoints.", "below, a straight Station row and named endpoint containers (no middle waypoints).", System.StringComparison.Ordinal)
        .Replace("host measures/steps whole modules", "host measures/aligns whole modules", System.StringComparison.Ordinal);

    /// <summary>
    /// Base of the first-build chain, applied directly to previous; both v6 and v7 markers become
    /// v8. The two 'Create controls' searches cover two different input wordings and produce the
    /// same sentence, so either form converges. The first one's output does not contain the second
    /// one's search text, so the sentence is not rewritten twice. Example: 'Create Station-specific
    /// controls with that Station, not all future sliders in step 1.' becomes the three-line
    /// 'Create controls with their Station, not all in step 1. Give the Station a…' text that v10
    /// and v11 later search for.
    /// </summary>
    public static string LegacyFirstBuildV8(string previous) => previous
        .Replace("first-build-card/v6", "first-build-card/v8", System.StringComparison.Ordinal)
        .Replace("first-build-card/v7", "first-build-card/v8", System.StringComparison.Ordinal)
        .Replace("Host supplies a separate named group + Scribble per Station, normally below\n   it; Agent Start offers stacked groups at file start. No outer umbrella group.", "Host places named groups + Scribbles ABOVE each Station, Guide/code pillars\n   below, stepped modules and named geometry waypoints. No outer umbrella group.", System.StringComparison.Ordinal)
        .Replace("Keep ONE left-to-right Station lane; host avoids collisions. No layout loops.", "Submit left-to-right pivots; host measures/steps whole modules. No layout loops.", System.StringComparison.Ordinal)
        .Replace("Create Station-specific controls with that Station, not all future sliders in step 1.", "Create controls with their Station, not all in step 1. Give the Station a\n   concise human description and every non-obvious port a useful description. Use\n   meaningful control/port names and units.", System.StringComparison.Ordinal)
        .Replace("Create controls with their Station, not all in step 1. Use meaningful\n   control/port names and units.", "Create controls with their Station, not all in step 1. Give the Station a\n   concise human description and every non-obvious port a useful description. Use\n   meaningful control/port names and units.", System.StringComparison.Ordinal)
        .Replace("Preserve existing rows.", "Preserve existing modules.", System.StringComparison.Ordinal);

    /// <summary>
    /// Accepts a knowledge map marked v19 or v20 and writes v21, then appends the presentation and
    /// optional engineering-knowledge lines. Because + applies after both Replace calls, the lines
    /// are appended even when neither marker is found. An empty previous yields only the appended
    /// block, which starts with a line break. Example: a map marked knowledge-map/v19 has the
    /// marker changed to v21, the v20 search then finds nothing, and the block is added at the end.
    /// </summary>
    public static string Index(string previous) => previous
        .Replace("knowledge-map/v19", "knowledge-map/v21", System.StringComparison.Ordinal)
        .Replace("knowledge-map/v20", "knowledge-map/v21", System.StringComparison.Ordinal) + "\n- Human/agent layout switches, named containers, preview: STATION_PRESENTATION.md.\n- ONLY when requested: engineering/INDEX.md -> one relevant material/structure/\n  CFD/aircraft/ship/standards card. Optional user documents: knowledge/user/inbox\n  at PROJECT ROOT (not inside agent). No automatic RAG, browsing or engineering claim.";

    /// <summary>
    /// Runs the v19 and v20 steps first, then bumps v20 to v21. It replaces the one-time
    /// verification sentence with rules for following declared output IDs through neutral
    /// containers to the exact target input. It also adds rules for checking boundaryConnections
    /// before calling an edge missing and for not mixing old receipts with new snapshots. The
    /// search spans two lines, with a \n after 'direct Station connections', so it must match the
    /// input's line breaks exactly.
    /// </summary>
    public static string Canvas(string previous) => LegacyCanvasV20(previous)
        .Replace("canvas-workflow/v20", "canvas-workflow/v21", System.StringComparison.Ordinal)
        .Replace("Verify the bundle receipt and real Station dependency paths once (direct Station connections\nor real paths through the optional named containers).", "Verify required semantic paths using current records: map declared output IDs\nto actual graph ports and follow only neutral containers to the exact target input.\nA path through another computing Station is not a direct connection. Connection\ncounts alone are insufficient. For an omitted edge in a reduced mirror, check\nboundaryConnections or the matching full graph before declaring it missing.\nReceipts corroborate their own execution time; do not combine old receipts and\nnew snapshots as proof of one current state. Reuse records; no diagnostic relayout.", System.StringComparison.Ordinal);
    /// <summary>
    /// Bumps v19 to v20 and rewrites 'stepped modules, named endpoints/geometry waypoints.' to
    /// straight modules without middle waypoints by default. That phrase only exists after
    /// LegacyCanvasV19 has inserted its max-presentation sentence. The calls are written on one
    /// line but still run left to right, so the marker bump happens before the phrase edit; the two
    /// edits do not touch the same text.
    /// </summary>
    public static string LegacyCanvasV20(string previous) => LegacyCanvasV19(previous).Replace("canvas-workflow/v19", "canvas-workflow/v20", System.StringComparison.Ordinal).Replace("stepped modules, named endpoints/geometry waypoints.", "straight modules, named endpoints, no middle waypoints by default.", System.StringComparison.Ordinal);

    /// <summary>
    /// Base of the canvas chain, applied directly to previous; v17 and v18 markers both become v19.
    /// The replacement swaps the named-container and slider-layout paragraph for a max-presentation
    /// paragraph that points to STATION_PRESENTATION.md. That paragraph ends in the phrase the v20
    /// step rewrites. If the old three-line paragraph is absent, only the marker changes and the
    /// v20 phrase edit also finds nothing. A null previous throws NullReferenceException at the
    /// first Replace.
    /// </summary>
    public static string LegacyCanvasV19(string previous) => previous
        .Replace("canvas-workflow/v17", "canvas-workflow/v19", System.StringComparison.Ordinal)
        .Replace("canvas-workflow/v18", "canvas-workflow/v19", System.StringComparison.Ordinal)
        .Replace("Named containers default ON for new Agent Starts, never retrofit old Stations.\nInput slider layout is an Agent Start menu choice: Below Station (new default)\nor File Start. Separate group AND Scribble per Station; no outer umbrella group.", "Max presentation is ON for new Agent Starts: groups ABOVE, Guide/code BELOW,\nstepped modules, named endpoints/geometry waypoints. STATION_PRESENTATION.md defines\ntyped human/agent options and explicitly scoped existing-module relayout. No silent retrofit.", System.StringComparison.Ordinal);

    /// <summary>
    /// Applies the v4 and v5 steps, bumps v5 to v6 and appends a pointer to components/INDEX.md. As
    /// in Index, the appended text follows the whole Replace chain, so it is added to any input,
    /// including one where no marker matched. The appended sentence starts and ends with a line
    /// break, so it always forms its own line after the existing guide text.
    /// </summary>
    public static string Components(string previous) => LegacyComponentsV5(previous).Replace("component-quick-guide/v5", "component-quick-guide/v6", System.StringComparison.Ordinal) + "\nFor complete per-component inputs, outputs, defaults and behavior, read components/INDEX.md on demand, then only the relevant page. The host writes this reference from installed component contracts.\n";
    /// <summary>
    /// Runs LegacyComponentsV4 first, then bumps v4 to v5 and changes 'with geometry waypoints.' to
    /// 'without middle waypoints by default.' That phrase only appears in the sentence
    /// LegacyComponentsV4 inserts. If the v4 paragraph did not match, the phrase is absent and only
    /// the marker moves to v5, so the marker alone does not show that every sentence was updated.
    /// </summary>
    public static string LegacyComponentsV5(string previous) => LegacyComponentsV4(previous).Replace("component-quick-guide/v4", "component-quick-guide/v5", System.StringComparison.Ordinal).Replace("with geometry waypoints.", "without middle waypoints by default.", System.StringComparison.Ordinal);
    /// <summary>
    /// Base of the component guide chain: v2 and v3 markers both become v4, and the Agent Start
    /// paragraph is replaced by the Station layout menu description. The search runs from 'are ON
    /// for new Agent Starts' across three lines, each continuation indented by two spaces. The
    /// input's indentation and \n breaks must match exactly, or the paragraph stays unchanged. The
    /// inserted text keeps the same two-space indentation, and its first line ends in the phrase
    /// the v5 step searches for.
    /// </summary>
    public static string LegacyComponentsV4(string previous) => previous
        .Replace("component-quick-guide/v2", "component-quick-guide/v4", System.StringComparison.Ordinal)
        .Replace("component-quick-guide/v3", "component-quick-guide/v4", System.StringComparison.Ordinal)
        .Replace("are ON for new Agent Starts, future Stations only, never retrofits. Right-click\n  Input slider layout selects separate named groups below Stations (new default)\n  or stacked at file start. Every group also has a Scribble.", "are ON for new Agent Starts, with geometry waypoints. Right-click Station layout\n  chooses controls Above/Below/File Start, Guide/code panels Below/Right, straight/\n  stepped modules and containers. Defaults affect NEW Stations; explicit Apply affects\n  selected/all managed Stations. STATION_PRESENTATION.md gives the same agent controls.", System.StringComparison.Ordinal);

    /// <summary>Earlier complete contract, retained for exact round-trip of existing controllable workspaces.</summary>
    public static readonly string LegacyPresentationV3 = LegacyPresentation
        .Replace("station-presentation/v2", "station-presentation/v3", System.StringComparison.Ordinal)
        .Replace("tall 640-unit views; stepped flow; named\nendpoint containers and geometry waypoints.", "tall 640-unit views; straight flow; named\nendpoint containers, no middle waypoints by default.", System.StringComparison.Ordinal)
        .Replace("Every non-geometry Station wire is hidden.", "The four State controls and their Boolean relays use faint wires. Other non-geometry Station wires are hidden.", System.StringComparison.Ordinal)
        .Replace("\"waypoints\":true,\"flow\":\"Stepped\"", "\"waypoints\":false,\"flow\":\"Straight\"", System.StringComparison.Ordinal)
        + "\nNew connections from a Station reuse its existing unmodified named output endpoint, including Scene Layers. Do not bypass or alter that endpoint. State controls use four rows with Boolean relays beside Save/Restore; the large title has its own white group.\n";

    /// <summary>Earlier complete contract, retained for exact round-trip defaults without migrating stored modules.</summary>
    public static string LegacyPresentationV4 => LegacyPresentationV3
        .Replace("station-presentation/v3", "station-presentation/v4", System.StringComparison.Ordinal)
        .Replace("one named parameter group + Scribble", "one untitled parameter group + named Scribble", System.StringComparison.Ordinal)
        .Replace("\"richPanels\":true,\"stationTitle\":true", "\"richPanels\":true,\"stationTitle\":true,\"codeComments\":true", System.StringComparison.Ordinal)
        + "\nNew defaults: common title row, Station farther right above the panel pair, controls centred above Station; State Name matches the State list width and Bool relays align at its right edge.\ncodeComments (boolean, default true for new profiles) adds bounded labelled reading comments to the code VIEW only. Agent Start > Station layout > Code reading comments. Existing source comments remain visible when off. No source edits, execution or extra agent reading. Old profiles keep their previous view; Apply layout is explicit.\n";

    /// <summary>Earlier contract, retained for exact round-trip of already saved scenes.</summary>
    public static string LegacyPresentationV5 => LegacyPresentationV4
        .Replace("station-presentation/v4", "station-presentation/v5", System.StringComparison.Ordinal)
        .Replace("\"codeComments\":true", "\"codeComments\":true,\"hideLocalValueWires\":false", System.StringComparison.Ordinal)
        .Replace("Other non-geometry Station wires are hidden.", "Station-to-output and input-to-Station endpoint wires are faint, including numbers. Only cross-Station value wires entering input containers are hidden.", System.StringComparison.Ordinal)
        + "\nhideLocalValueWires: boolean, false for new profiles. Agent Start > Station layout > Hide local value wires switches local numeric/control endpoint wires to hidden; geometry stays faint. Old profiles retain true. Defaults affect future Stations; existing modules need explicit Apply layout. Container names keep the native type prefix followed by the semantic label (Num Length, Mesh Hull). No data/source/tree changes.\n";

    /// <summary>Earlier profile retained for exact round-trip defaults.</summary>
    public static string LegacyPresentationV6 => LegacyPresentationV5
        .Replace("station-presentation/v5", "station-presentation/v6", System.StringComparison.Ordinal)
        .Replace("one untitled parameter group + named Scribble", "main and extra parameter groups + named Scribbles", System.StringComparison.Ordinal)
        .Replace("controls: AboveStation | BelowStation | FileStart", "controls: MainAndStation | AboveStation | BelowStation | FileStart", System.StringComparison.Ordinal)
        .Replace("never clone it per consumer.", "host-linked views may serve several consumers without cloning its semantic identity.", System.StringComparison.Ordinal)
        + "\nMainAndStation is the NEW-profile default. All controls remain above their\nStation; main numeric sliders, toggles and single-select value lists also have\nlinked views in per-Station groups at file start. Input tags:[\"secondary\"] keeps\nadditional controls in a separate local Extra-Parameter group. Text panels are\nlocal only. Do not duplicate controls in agent plans: host creates these views.\nEither view changes the SAME canonical controlId and project/all_sliders.md.\nLinked views are not entries in all_sliders; inspect their linkedControlSourceId\nin the graph. Use the canonical controlId for projectSource and agent updates.\nRight-click a linked control > Select linked Station navigates to its Station.\nNo extra Jump component or wire is needed. Mirror scope Off pauses synchronization.\nCompeting edits, missing/locked sources or wired/locked views stop synchronization\nwith a diagnostic; align values or Undo instead of guessing which is intended.\nKeep twin limits/ranges/options equal; edit values, not twin bounds or options.\nDefault changes do not rearrange old files. Apply layout is explicit and Undoable.\nExisting saved Above/Below/FileStart profiles remain unchanged.";

    /// <summary>Earlier complete contract, retained for exact round-trip of saved panel layouts.</summary>
    public static string LegacyPresentationV7 => LegacyPresentationV6
        .Replace("station-presentation/v6", "station-presentation/v7", System.StringComparison.Ordinal)
        .Replace("Keep twin limits/ranges/options equal; edit values, not twin bounds or options.", "Read node.numberControl via graph.full.json recordKey=control GUID: canonical ID,\nvalue, minimum/maximum, decimalPlaces, accuracy and view IDs. Use set_control_value\non the canonical object: send minimum AND maximum together plus value (optional\ndecimalPlaces). The host validates/applies the whole family atomically. No independent\nview range or list-option edits; existing conflicts still reject.", System.StringComparison.Ordinal)
        + "\nLocal main labels end in (Copy); front labels do not. IDs, not names, bind\nvalues. Local extras can use secondary + group:<theme> input tags. Expose\nmeaningful design choices, not all implementation constants. Groups remain\nseparate, main first; long extra banks split and use adjacent columns.\nMainAndStation reserves a common 1200-unit header for future inputs. Oversize\nmodules remain bounded/collision-checked; never move old modules implicitly.";

    /// <summary>Earlier complete contract, retained for exact round-trip of saved processing panel layouts.</summary>
    public static string LegacyPresentationV8 => LegacyPresentationV7
        .Replace("station-presentation/v7", "station-presentation/v8", System.StringComparison.Ordinal)
        .Replace("All controls remain above their\nStation;", "Main controls stay above their\nStation; overflowing extra groups go below Guide/code panels;", System.StringComparison.Ordinal)
        .Replace("No extra Jump component or wire is needed.", "Native paired Jump objects also link each front group to the Station's extra-parameter area and back.", System.StringComparison.Ordinal)
        .Replace("main first; long extra banks split and use adjacent columns.\nMainAndStation reserves a common 1200-unit header for future inputs.", "main first; long extra banks stack below the panels.\nMainAndStation reserves a common 850-unit header. Fresh dependent modules\nuse measured preceding module widths, not oversized suggested X distances.", System.StringComparison.Ordinal)
        + "\nSlider files now start with one editable Value table; the identity appendix has NO second value. Change only the matching stable-ID row value (JSON number/boolean/quoted text); preserve names/types/IDs. Old JSON-frontmatter files remain readable. Normal synchronization still validates conflicts and ranges; wait for the mirror revision. Navigation changes the view only, never values or Bake.\n";

    /// <summary>Earlier complete contract, retained for exact round-trip of saved theme-column layouts.</summary>
    public static string LegacyPresentationV9 => LegacyPresentationV8
        .Replace("station-presentation/v8", "station-presentation/v9", System.StringComparison.Ordinal)
        + "\nParameter selection is PER Station: MAIN means its key independent design\nchoices; EXTRA means useful finer adjustments. A theme such as cross-sections\nis not a priority tier: essential section sizes are main for a volume Station.\nBefore submitting, check that key choices are not hidden as extras. Do not\ninvent main/extra controls for a Station that only consumes derived data.\nFront groups are the simple main interface. Jump leads to COMPLETE local\noperation: all main (Copy) views PLUS separate 'Zusatzparameter – <theme>'\ngroups. No trip back is needed to find a main control; return Jump stays.\nSmall extras fit below local main copies, ABOVE the Station; larger measured\ngroups go below Guide/code (combined upper model groups + gaps: 420 units).\nHost gives new/explicitly laid-out sliders a common generous width. No\nsilent relayout of previous modules and no duplicate value source.";

    /// <summary>Earlier complete contract, retained for exact round-trip of saved theme-column layouts.</summary>
    public static string LegacyPresentationV10 => LegacyPresentationV9
        .Replace("station-presentation/v9", "station-presentation/v10", System.StringComparison.Ordinal)
        .Replace("Parameter selection is PER Station: MAIN means its key independent design\nchoices; EXTRA means useful finer adjustments. A theme such as cross-sections\nis not a priority tier: essential section sizes are main for a volume Station.\nBefore submitting, check that key choices are not hidden as extras. Do not\ninvent main/extra controls for a Station that only consumes derived data.", "Parameter selection is PER Station and applies to EVERY modeling domain. Before\ncoding, classify the controls: MAIN = few central choices for simple design\noperation; EXTRA = useful finer adjustments, tagged secondary. Being adjustable,\nindependent or supplied by the agent does not itself make an input main. Human\npriorities override defaults. Check why EACH front control belongs in the simple\ninterface; do not promote everything by omission of tags. Do not hide a central\nchoice or invent extras/a front group merely to fill a quota. Derived-only\nStations need no fabricated controls. Plan distinct responsibilities as connected\nprogressive Stations by default; a small coherent task can use one Station.", System.StringComparison.Ordinal);

    /// <summary>Earlier complete contract; retained for exact round-trip of saved one-station defaults.</summary>
    public static string LegacyPresentationV11 => LegacyPresentationV10
        .Replace("station-presentation/v10", "station-presentation/v11", System.StringComparison.Ordinal)
        .Replace("Plan distinct responsibilities as connected\nprogressive Stations by default; a small coherent task can use one Station.", "DEFAULT: build many small connected progressive Stations. Different themes or\nsubsystems MUST get separate, discoverable code, with real dependencies left to\nright. Do not merge them merely because one script can compute everything. Plan\ninterfaces first; activate and verify each step before writing the next. Tiny\ntasks may use one or two Stations; no artificial count or fake dependencies.\nRespect an explicit human/profile single-Station choice. Create controls with\ntheir first consumer; reuse shared IDs. Future controls are not owned by the\nonly existing Station and must not be pulled into its local groups.", System.StringComparison.Ordinal);

    /// <summary>Earlier full-prompt contract, retained for exact round-trip of saved refinement terms.</summary>
    public static string LegacyPresentationV12 => AgentPlanningGuidance.Presentation(LegacyPresentationV11);

    /// <summary>Earlier full-prompt contract, retained for exact round-trip before additive patch steps got their own higher-priority section.</summary>
    public static string LegacyPresentationV13 => IncrementPresentationGuidance.Presentation(LegacyPresentationV12);

    /// <summary>Earlier full-prompt contract, retained for exact round-trip before crash recovery moved it out.</summary>
    public static string LegacyPresentationV14 => WorkflowRecoveryGuidance.Presentation(LegacyPresentationV13);

    /// <summary>Current complete contract to install and recognize.</summary>
    public static string Presentation => LayoutImageGuidance.Presentation(LegacyPresentationV14);
}
