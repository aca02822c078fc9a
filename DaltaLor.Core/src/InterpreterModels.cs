/*
 * Maps a path an agent wrote or read to advisory proof data, never to authority to act. ForWrite
 * turns a pending Canvas or operations request into the receipt path expected for it. For a
 * rendering import request, it reads the JSON to derive the receipt, expected result and status
 * paths. ForJournalRead checks a Progressive Workflow journal's file name and shape and summarizes
 * its attempts. Paths or content that fail their checks give null.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>A suggested follow-up path tied to an immutable Receipt proof, never to write authority.</summary>
/// <param name="Rule">Machine-readable sentence repeated in tool responses and recovered state.</param>
/// <param name="StatusRelativePath">Lifecycle Status sibling of the current Receipt for local import requests.</param>
public sealed record ProjectProofHint(
    string ReceiptRelativePath,
    string? ExpectedResultRelativePath,
    string Rule = "Paths only, not execution proof. Read StatusRelativePath first when present: Rejected is terminal, not pending. Require result and SHA receipt for Imported. Never repeat image generation to repair a local import.",
    string? StatusRelativePath = null);

/// <summary>Actual small state read while recovering one Progressive Workflow journal. No Canvas operation is implied.</summary>
public sealed record WorkflowJournalSummary(
    string WorkflowId,
    int PlannedSteps,
    int ActivatedSteps,
    int RepairSubmissions,
    string? LastActivatedPlanId,
    string LastState,
    string Rule = "Advisory summary of this journal read, not fresh Canvas authority. Resume only with matching receipts and current project state; Started is not success.");
public static class ProjectProofHints
{
    /// <summary>Expected proof for Canvas requests or a rendering.v1 local-result import, or null.</summary>
    public static ProjectProofHint? ForWrite(string relativePath, string content)
    {
        // Backslashes become slashes so Windows-style paths match the prefixes below, and every
        // returned path uses forward slashes.
        var path = relativePath.Replace('\\', '/');
        foreach (var root in new[] { "canvas", "operations" })
        {
            var pending = $"{root}/requests/pending/";
            if (!path.StartsWith(pending, StringComparison.OrdinalIgnoreCase)) continue;
            var name = path[pending.Length..];
            // A request must sit directly in pending and be named by a hyphenated GUID, e.g.
            // "canvas/requests/pending/<guid>.json" maps to "canvas/receipts/current/<guid>.json";
            // a nested or non-GUID name gives null.
            if (name.Contains('/') || !Guid.TryParseExact(Path.GetFileNameWithoutExtension(name), "D", out _)) return null;
            return new ProjectProofHint($"{root}/receipts/current/{name}", null);
        }
        const string imports = "rendering/imports/";
        if (!path.StartsWith(imports, StringComparison.OrdinalIgnoreCase)) return null;
        var request = path[imports.Length..];
        // Only a .json file directly in rendering/imports counts as a request; files in its
        // receipts or status subfolders fail the slash check.
        if (request.Contains('/') || !request.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return null;

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(content);
            var root = document.RootElement;
            // A non-string schema makes GetString throw InvalidOperationException, which the catch
            // below turns into null like any other schema mismatch.
            if (!root.TryGetProperty("schema", out var schema)
                || schema.GetString() != "daltalor-render-result-import/v1"
                || !root.TryGetProperty("resultFileName", out var sourceName)
                || sourceName.ValueKind != System.Text.Json.JsonValueKind.String)
                return null;

            var original = sourceName.GetString()!;
            // A result name holding a separator or drive colon is refused rather than sanitized.
            if (original.IndexOfAny(['/', '\\', ':']) >= 0) return null;
            var extension = root.TryGetProperty("sourceImagePath", out var source) && source.ValueKind == System.Text.Json.JsonValueKind.String
                ? Path.GetExtension(source.GetString()!)
                : ".png";
            var match = ViewportRenderWorkspaceStore.SanitizeResultFileName(original, extension ?? ".png");
            // Receipt and status reuse the request's name, e.g. "a.json" gives
            // "rendering/imports/receipts/a.md" and "rendering/imports/status/a.json", while the
            // expected result uses the sanitized name.
            return new ProjectProofHint(
                $"rendering/imports/receipts/{Path.GetFileNameWithoutExtension(request)}.md",
                $"rendering/results/{match}",
                StatusRelativePath: $"rendering/imports/status/{request}");
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException or ArgumentException or InvalidDataException) { return null; }
    }

    /// <summary>Advisory summary only when the journal has the durable file and plan-ID shape.</summary>
    public static WorkflowJournalSummary? ForJournalRead(string relativePath, string content, string? projectRoot = null)
    {
        // Unlike ForWrite, this prefix check does not normalize backslashes, so only forward-slash
        // journal paths are summarized.
        if (!relativePath.StartsWith("canvas/workflows/", StringComparison.OrdinalIgnoreCase)) return null;
        var fileName = relativePath["canvas/workflows/".Length..];
        if (fileName.Contains('/') || fileName.Contains('\\') || !fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var state = System.Text.Json.JsonSerializer.Deserialize<ProgressiveWorkflowState>(content,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Requires WorkflowId to equal the file name and be a hyphenated GUID, at least one
            // step, and every attempt to target a step from 1 to StepCount with a known state and
            // a GUID plan ID.
            if (state is null || state.Schema != "daltalor-progressive-workflow/v1"
                || state.WorkflowId != Path.GetFileNameWithoutExtension(fileName)
                || !Guid.TryParseExact(state.WorkflowId, "D", out _)
                || state.StepCount < 1
                || state.Attempts is null
                || state.Attempts.Any(a => a is null || a.Index < 1 || a.Index > state.StepCount
                    || a.State is not ("Started" or "Activated" or "Rejected")
                    || !Guid.TryParseExact(a.PlanId, "D", out _)))
                return null;
            var activated = state.Attempts.Where(a => a.State == "Activated").ToArray();
            // Without a project root, repairs are the extra attempts per step, e.g. indexes
            // 1,1,2,2,2 give (2-1)+(3-1)=3. With a root, CountRepairs supplies the count.
            // LastState falls back to "NotStarted" when there are no attempts.
            return new WorkflowJournalSummary(state.WorkflowId, state.StepCount, activated.Length,
                projectRoot is null ? state.Attempts.GroupBy(a => a.Index).Sum(group => group.Count() - 1) : ProgressiveWorkflowStore.CountRepairs(projectRoot, state),
                activated.LastOrDefault()?.PlanId, state.Attempts.LastOrDefault()?.State ?? "NotStarted",
                $"Advisory, not fresh Canvas authority. Automatic code repairs: {ProgressiveWorkflowStore.MaximumRepairs}; human one-attempt grants: {state.HumanRepairGrants?.Count ?? 0}. Verified stale receipts are excluded when project evidence is available. Missing/pre-write errors need actual evidence; never infer a host lock from this summary. Started means stop.");
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
