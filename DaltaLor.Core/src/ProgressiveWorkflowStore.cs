/*
 * Keeps a JSON journal for each progressive workflow so that a multi-step canvas plan advances one
 * verified step at a time. The expected order for each attempt is Begin, which appends a "Started"
 * attempt, and then Complete, which closes that attempt as Activated or Rejected and records
 * hashes of the result graph. Load rechecks the whole journal on every read. CountRepairs,
 * IsProvenStale and the human grants from ApproveOneRepair together set how many retries are
 * allowed. Save writes the journal atomically to root/canvas/workflows/<workflowId>.json.
 */
using System.Text.Json;

namespace DaltaLor.Core;

public static class ProgressiveWorkflowStore
{
    /// <summary>
    /// New journals are stamped with this schema, and Load rejects any journal whose schema
    /// differs.
    /// </summary>
    public const string Schema = "daltalor-progressive-workflow/v1";
    /// <summary>
    /// This is the automatic retry budget for the workflow. Each human repair grant raises the
    /// ceiling by one, so two grants allow 5 repairs.
    /// </summary>
    public const int MaximumRepairs = 3;
    private static readonly JsonSerializerOptions Json = new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true,WriteIndented=true};

    /// <summary>
    /// Runs the shared control-group policy first, so that check applies even to plans without a
    /// workflow step. Later checks only run when a step is present.
    /// </summary>
    public static void ValidateShape(CanvasPlan plan)
    {
        ControlGroupPlanPolicy.Validate(plan);
        var step=plan.WorkflowStep;if(step is null)return;
        if(plan.Schema!="daltalor-workflow-bundle/v1"||!plan.Recompute||plan.SaveDocument)throw new CanvasPlanException("WORKFLOW_STEP_INVALID: steps require a recomputing, non-saving workflow bundle.");
        // The workflowId must be a hyphenated 36-character GUID that is not all zeros. The index
        // must lie in 1..Count, so Count 3 admits indices 1, 2 and 3.
        if(!Guid.TryParseExact(step.WorkflowId,"D",out var workflowGuid)||workflowGuid==Guid.Empty||step.Count<1||step.Index<1||step.Index>step.Count)throw new CanvasPlanException("WORKFLOW_STEP_INVALID: use a new workflowId, a positive declared count and an index within that count.");
        // Step 1 must carry no PreviousPlanId. Any later step needs one that parses as a GUID in
        // any format.
        if(step.Index==1?step.PreviousPlanId is not null:!Guid.TryParse(step.PreviousPlanId,out _))throw new CanvasPlanException("WORKFLOW_STEP_INVALID: only later steps require the previous Activated planId.");
        // Later steps must carry a concrete hash; the literal placeholder "current" is refused.
        if(step.Index>1&&plan.SourceGraphSha256=="current")throw new CanvasPlanException("WORKFLOW_STEP_STALE: later steps require the exact current full-graph SHA.");
        var creations=plan.Operations.Where(operation=>operation.Op.Equals("create_station",StringComparison.OrdinalIgnoreCase)).ToArray();
        // Zero or two create_station operations are both rejected.
        if(creations.Length!=1)throw new CanvasPlanException("WORKFLOW_STEP_INVALID: each step creates exactly one complete local_sync Station.");
        // The single creation's markdown is parsed to read its execution mode and target.
        var creation=StationParser.Parse(creations[0].StationMarkdown!).Definition;
        if(creation.ExecutionMode!="local_sync"||!ExecutionContract.Resolve(creation.ExecutionMode,creation.Execution).RunsInCurrentRhinoSynchronously)throw new CanvasPlanException("WORKFLOW_STEP_INVALID: progressive execution requires sync/current_rhino, not a worker or Compute target.");
        // These refs name objects this plan itself creates. Edits and incoming wires may only aim
        // at them.
        var newRefs=plan.Operations.Where(operation=>operation.Op.ToLowerInvariant() is "create_station" or "create_native").Select(operation=>operation.Ref).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach(var operation in plan.Operations) {
            // Creations are always allowed. Nickname, value and move operations must target a new
            // ref. A connect must end at a new ref and must not replace existing wires. Its source
            // is checked later in Begin.
            var accepted=operation.Op.ToLowerInvariant() switch {"create_station" or "create_native" or "create_control_group"=>true,"nickname" or "set_control_value" or "move"=>operation.Target is not null&&newRefs.Contains(operation.Target),"connect"=>!operation.ReplaceExisting&&operation.Destination is not null&&newRefs.Contains(operation.Destination),_=>false};
            if(!accepted)throw new CanvasPlanException("WORKFLOW_STEP_SCOPE: steps only add Stations, controls and incoming wires; existing objects are not edit targets.");
        }
    }

    /// <summary>
    /// Returns null only when no journal file exists, which Begin treats as a fresh workflow.
    /// </summary>
    public static ProgressiveWorkflowState? Load(string root,string workflowId)
    {
        var path=PathFor(root,workflowId);if(!File.Exists(path))return null;
        using var stream=File.OpenRead(path);var state=JsonSerializer.Deserialize<ProgressiveWorkflowState>(stream,Json);
        // A journal that fails any of these checks throws instead of returning null. A damaged
        // journal therefore stops the workflow rather than being replaced by a new one in Begin.
        if(state is null||state.Schema!=Schema||state.WorkflowId!=workflowId||state.Attempts is null||state.StepCount<1||!ValidGrants(state)||state.InitialSourceObjectIds?.Any(id=>!Guid.TryParseExact(id,"D",out var parsed)||parsed==Guid.Empty)==true||state.Attempts.Any(attempt=>attempt is null||attempt.Index<1||attempt.Index>state.StepCount||!Guid.TryParseExact(attempt.PlanId,"D",out _)||attempt.PlanSha256?.Length!=64||attempt.ResultGraphSha256 is not null&&!StationFileFingerprint.IsValidSha256(attempt.ResultGraphSha256)||attempt.ResultLayoutIndependentSha256 is not null&&!StationFileFingerprint.IsValidSha256(attempt.ResultLayoutIndependentSha256)||attempt.ResultInteractionIndependentSha256 is not null&&!StationFileFingerprint.IsValidSha256(attempt.ResultInteractionIndependentSha256)||!(attempt.State is "Started" or "Activated" or "Rejected")))
            throw new CanvasPlanException("WORKFLOW_JOURNAL_INVALID: cannot establish the last proven state.");
        // This caps the number of attempts at StepCount + 3 + grants + proven-stale rejections.
        // For example, 2 steps with no grants and no stale rejections allow at most 5 attempts.
        if(state.Attempts.Count>state.StepCount+MaximumRepairs+(state.HumanRepairGrants?.Count??0)+state.Attempts.Count(a=>IsProvenStale(root,a)))throw new CanvasPlanException("WORKFLOW_JOURNAL_INVALID: attempt count lacks matching repair/stale evidence.");
        return state;
    }

    public static void Begin(string root,CanvasPlan plan,string planSha,CanvasGraphSnapshot graph)
    {
        // Plans without a step bypass the journal entirely.
        var step=plan.WorkflowStep;if(step is null)return;ValidateShape(plan);
        var taskSha=CanvasPlanParser.ComputeSha256(plan.HumanTask);
        // A fresh state snapshots the distinct object IDs of the current graph as initial sources.
        // It is only persisted by the Save at the end of this method.
        var state=Load(root,step.WorkflowId)??new ProgressiveWorkflowState(Schema,step.WorkflowId,taskSha,graph.DocumentPathSha256,step.Count,Array.Empty<WorkflowAttempt>(),graph.Nodes.Select(node=>node.ObjectId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),null);
        // The task hash, declared step count and document hash are fixed by the first Begin and
        // must match on every later step.
        if(state.HumanTaskSha256!=taskSha||state.StepCount!=step.Count||state.DocumentPathSha256!=graph.DocumentPathSha256)throw new CanvasPlanException("WORKFLOW_IDENTITY_CHANGED: preserve the exact task, document and declared step count.");
        // A Started attempt means a previous Begin was never closed by Complete, so its effect on
        // the canvas is unknown.
        if(state.Attempts.Any(attempt=>attempt.State is not "Activated" and not "Rejected"))throw new CanvasPlanException("WORKFLOW_OUTCOME_UNKNOWN: an earlier intent has no proven outcome. Stop; do not replay or create replacement IDs.");
        var completed=state.Attempts.Where(attempt=>attempt.State=="Activated").ToArray();
        // The index must follow the activated count. With two activated steps, index must be 3 and
        // PreviousPlanId must equal the second step's PlanId. For step 1, LastOrDefault yields
        // null, matching the null required by ValidateShape.
        if(step.Index!=completed.Length+1||step.PreviousPlanId!=completed.LastOrDefault()?.PlanId)throw new CanvasPlanException("WORKFLOW_STEP_ORDER: continue only after the preceding Activated step; never replay completed steps.");
        // The limit only applies when this index already has an attempt, which makes the new
        // attempt a retry.
        var repairs=CountRepairs(root,state);var grants=state.HumanRepairGrants??Array.Empty<WorkflowRepairGrant>();if(state.Attempts.Any(attempt=>attempt.Index==step.Index)&&repairs>=MaximumRepairs+grants.Count)throw new CanvasPlanException("WORKFLOW_REPAIR_LIMIT: automatic repairs exhausted. Emergency only: ask the human to right-click the BLACK TITLE BAR of Agent Start on the Grasshopper Canvas > Approve one workflow repair > failed step > confirm; preserve workflow/task/step IDs.");
        // Only the newest grant is checked, and only if no attempt has been recorded since it was
        // approved. The canvas hash must still equal the one stored at approval.
        var grant=grants.LastOrDefault();if(grant is not null&&grant.AfterAttemptCount==state.Attempts.Count&&grant.GraphSha256!=graph.GraphSha256)throw new CanvasPlanException("WORKFLOW_REPAIR_GRANT_STALE: Canvas changed since human approval. Ask for a fresh approval; no attempt was started.");
        // Holds the objects created by activated steps, which later steps may wire from while they
        // still exist.
        var known=completed.SelectMany(attempt=>attempt.CreatedObjectIds??Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var newRefs=plan.Operations.Where(operation=>operation.Op is "create_station" or "create_native").Select(operation=>operation.Ref).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var initialSources=(state.InitialSourceObjectIds??Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);var currentIds=graph.Nodes.Select(node=>node.ObjectId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each wire source must be an object this plan creates, or a workflow-created or initial
        // object that is still on the canvas.
        foreach(var operation in plan.Operations.Where(operation=>operation.Op=="connect")) {
            var source=operation.Source;
            if(source is null||!(newRefs.Contains(source)||(known.Contains(source)||initialSources.Contains(source))&&currentIds.Contains(source)))throw new CanvasPlanException("WORKFLOW_SOURCE_CHANGED: incoming sources must be new objects or still-present objects from this workflow or its initial document snapshot.");
        }
        // Project-bound inputs follow the same membership rule, and their controlId must also be a
        // non-empty GUID.
        foreach(var input in plan.Operations.Where(operation=>operation.Op=="create_station").SelectMany(operation=>StationParser.Parse(operation.StationMarkdown!).Definition.Inputs)) {
            if(input.ProjectSource is not null&&(!Guid.TryParse(input.ProjectSource.ControlId,out var sourceId)||sourceId==Guid.Empty||input.ProjectSource.ControlId is null||!(newRefs.Contains(input.ProjectSource.ControlId)||(known.Contains(input.ProjectSource.ControlId)||initialSources.Contains(input.ProjectSource.ControlId))&&currentIds.Contains(input.ProjectSource.ControlId))))throw new CanvasPlanException("WORKFLOW_SOURCE_CHANGED: projectSource needs an exact controlId from this workflow, not a foreign or name-only binding.");
        }
        // Every object created by earlier activated steps must still be present in the current
        // graph.
        if(known.Any(id=>!currentIds.Contains(id)))throw new CanvasPlanException("WORKFLOW_PREFIX_CHANGED: a previously created object is missing. Stop and inspect the last proven state.");
        // A PlanId may appear once across all attempts, including rejected ones.
        if(state.Attempts.Any(attempt=>attempt.PlanId==plan.PlanId))throw new CanvasPlanException("WORKFLOW_PLAN_REUSED: pending plans are immutable.");
        // This is the only write in Begin, so any earlier exception leaves the journal as it was.
        Save(root,state with{Attempts=state.Attempts.Append(new WorkflowAttempt(step.Index,plan.PlanId,planSha,"Started")).ToArray()});
    }

    // A native wire/model move occurring after the previous step was activated is not a new
    // replacement contract. Re-admit that progressive step only when both the current full SHA and
    // the stored semantic shape are unchanged; every content drift remains fail-closed.
    public static bool CanRebindAfterLayoutOnlyChange(string root,CanvasPlan plan,CanvasGraphSnapshot current)
    {
        // Step 1 has no predecessor to rebind to, and a source hash that is not a valid SHA-256
        // cannot match a stored result.
        var step=plan.WorkflowStep;if(step is null||step.Index<=1||!StationFileFingerprint.IsValidSha256(plan.SourceGraphSha256))return false;
        // ValidateShape can throw here. A missing journal simply yields false.
        ValidateShape(plan);var state=Load(root,step.WorkflowId);if(state is null)return false;
        var previous=state.Attempts.LastOrDefault(attempt=>attempt.State=="Activated");
        // Requires that the last activated attempt is the immediately preceding step named by
        // PreviousPlanId. Its full result hash must equal the plan's source hash, and either its
        // layout-independent or its interaction-independent hash must equal the one recomputed
        // from the current graph.
        return previous is not null&&previous.Index==step.Index-1&&previous.PlanId==step.PreviousPlanId&&previous.ResultGraphSha256 is not null&&previous.ResultLayoutIndependentSha256 is not null&&previous.ResultGraphSha256.Equals(plan.SourceGraphSha256,StringComparison.OrdinalIgnoreCase)&&(previous.ResultLayoutIndependentSha256.Equals(CanvasGraphContract.ComputeLayoutIndependentSha256(current),StringComparison.OrdinalIgnoreCase)||previous.ResultInteractionIndependentSha256?.Equals(CanvasGraphContract.ComputeInteractionIndependentSha256(current),StringComparison.OrdinalIgnoreCase)==true);
    }

    public static void Complete(string root,CanvasPlan plan,string planSha,string outcome,IReadOnlyList<string>? created=null,CanvasGraphSnapshot? resultGraph=null)
    {
        // A Started outcome cannot be written here, so each attempt is closed exactly once.
        var step=plan.WorkflowStep;if(step is null)return;if(outcome is not "Activated" and not "Rejected")throw new CanvasPlanException("WORKFLOW_OUTCOME_INVALID: only proven activation or rejection can close an intent.");
        var state=Load(root,step.WorkflowId)??throw new CanvasPlanException("WORKFLOW_JOURNAL_MISSING");
        var active=state.Attempts.LastOrDefault();
        // The outcome must belong to the last attempt, with the same plan ID and plan hash, and
        // that attempt must still be Started.
        if(active is null||active.PlanId!=plan.PlanId||active.PlanSha256!=planSha||active.State!="Started")throw new CanvasPlanException("WORKFLOW_JOURNAL_CONFLICT: outcome does not match the active intent.");
        // Replaces the last attempt in place. Without a result graph the hashes stay null, so
        // CanRebindAfterLayoutOnlyChange returns false for the next step.
        Save(root,state with{Attempts=state.Attempts.Take(state.Attempts.Count-1).Append(active with{State=outcome,CreatedObjectIds=created,ResultGraphSha256=resultGraph?.GraphSha256,ResultLayoutIndependentSha256=resultGraph is null?null:CanvasGraphContract.ComputeLayoutIndependentSha256(resultGraph),ResultInteractionIndependentSha256=resultGraph is null?null:CanvasGraphContract.ComputeInteractionIndependentSha256(resultGraph)}).ToArray()});
    }

    /// <summary>
    /// Groups non-stale attempts by step index, and each attempt beyond the first at an index
    /// counts as one repair. Attempts at indices 1, 2, 2, 2 give 2 repairs.
    /// </summary>
    public static int CountRepairs(string root,ProgressiveWorkflowState state)=>state.Attempts.Where(a=>!IsProvenStale(root,a)).GroupBy(a=>a.Index).Sum(g=>Math.Max(0,g.Count()-1));
    private static bool IsProvenStale(string root,WorkflowAttempt attempt)
    {
        // Only rejections can be excused. Activated and Started attempts always count.
        if(attempt.State!="Rejected")return false;
        var receipt=CanvasPlanReceiptStore.TryLoadCurrent(root,attempt.PlanId);
        // The receipt must match the attempt's plan hash and hold exactly one diagnostic with the
        // stale-plan prefix. It must also report no stations and no added connections, which shows
        // the canvas was left untouched.
        return receipt is not null&&receipt.Status=="Rejected"&&receipt.PlanSha256==attempt.PlanSha256&&receipt.Diagnostics is{Count:1}&&receipt.Diagnostics[0].StartsWith("STALE_CANVAS_PLAN:",StringComparison.Ordinal)&&(receipt.Stations?.Count??0)==0&&(receipt.AddedConnections?.Count??0)==0;
    }

    private static bool ValidGrants(ProgressiveWorkflowState state)
    {
        var grants=state.HumanRepairGrants??Array.Empty<WorkflowRepairGrant>();
        // Grants must be non-null and have distinct AfterPlanId values. AfterAttemptCount is a
        // 1-based position that must point at a Rejected attempt with that plan ID. Each grant
        // also needs a valid graph hash and a parseable timestamp.
        return grants.All(g=>g is not null)&&grants.Select(g=>g.AfterPlanId).Distinct().Count()==grants.Count&&grants.All(g=>g.AfterAttemptCount>0&&g.AfterAttemptCount<=state.Attempts.Count&&state.Attempts[g.AfterAttemptCount-1] is{State:"Rejected"}attempt&&attempt.PlanId==g.AfterPlanId&&StationFileFingerprint.IsValidSha256(g.GraphSha256)&&DateTimeOffset.TryParse(g.GrantedAtUtc,out _));
    }

    // Human path for the otherwise-bounded progressive agent. It grants at most one additional
    // repair and binds it to the exact rejected plan plus the current Canvas graph.
    public static void ApproveOneRepair(string root,string workflowId,string expectedLastPlanId,CanvasGraphSnapshot current)
    {
        var state=Load(root,workflowId)??throw new CanvasPlanException("WORKFLOW_JOURNAL_MISSING");
        // Requires the same document, no open attempt, and a last attempt that is a rejection of
        // the plan the caller expects.
        if(state.DocumentPathSha256==current.DocumentPathSha256&&!state.Attempts.Any(a=>a.State=="Started")&&state.Attempts.LastOrDefault() is{State:"Rejected"}last&&last.PlanId==expectedLastPlanId){}else throw new CanvasPlanException("WORKFLOW_RESUME_CONFLICT: preserve state; no matching terminal rejection.");
        // The journal's rejection must be confirmed by a stored receipt with the same plan hash.
        var rejection=CanvasPlanReceiptStore.TryLoadCurrent(root,last.PlanId);if(rejection is null||rejection.Status!="Rejected"||rejection.PlanSha256!=last.PlanSha256)throw new CanvasPlanException("WORKFLOW_RESUME_CONFLICT: matching rejection receipt required; no unknown outcome override.");
        // Objects from activated steps must still be on the canvas before more retries are
        // granted.
        if(state.Attempts.Where(a=>a.State=="Activated").SelectMany(a=>a.CreatedObjectIds??Array.Empty<string>()).Except(current.Nodes.Select(n=>n.ObjectId),StringComparer.OrdinalIgnoreCase).Any())throw new CanvasPlanException("WORKFLOW_PREFIX_CHANGED: a prior object is missing.");
        var grants=(state.HumanRepairGrants??Array.Empty<WorkflowRepairGrant>()).ToList();var existing=grants.FindIndex(g=>g.AfterPlanId==last.PlanId);
        // Approval is refused while automatic repairs remain, unless this rejection already has a
        // grant to refresh.
        if(CountRepairs(root,state)<MaximumRepairs+grants.Count&&existing<0)throw new CanvasPlanException("WORKFLOW_REPAIR_AVAILABLE: automatic repair budget remains; refresh the current state.");
        // Re-approving the same rejection replaces its grant with the current attempt count and
        // canvas hash instead of adding another one. The grant time is stored as a round-trip UTC
        // string, which ValidGrants later parses.
        var grant=new WorkflowRepairGrant(last.PlanId,state.Attempts.Count,current.GraphSha256,DateTimeOffset.UtcNow.ToString("O"));if(existing>=0)grants[existing]=grant;else grants.Add(grant);Save(root,state with{HumanRepairGrants=grants});
    }

    /// <summary>
    /// Creates the workflows directory on first use before the atomic write.
    /// </summary>
    private static void Save(string root,ProgressiveWorkflowState state)
    {var path=PathFor(root,state.WorkflowId);Directory.CreateDirectory(Path.GetDirectoryName(path)!);StationDocumentStore.WriteAtomically(path,JsonSerializer.Serialize(state,Json));}
    private static string PathFor(string root,string id)
    {
        // Requiring a canonical GUID keeps the ID from adding path separators or parent segments
        // to the file name.
        if(!Guid.TryParseExact(id,"D",out var parsed)||parsed==Guid.Empty)throw new CanvasPlanException("WORKFLOW_ID_INVALID: expected a non-empty canonical GUID.");
        var path=Path.Combine(root,"canvas","workflows",id+".json");
        // Checks every existing component from the journal path up to the volume root, so a link
        // anywhere on the path is refused.
        for(string? current=Path.GetFullPath(path);current is not null;current=Path.GetDirectoryName(current))
            if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new CanvasPlanException("WORKFLOW_JOURNAL_PATH: reparse points are forbidden.");
        return path;
    }
}
