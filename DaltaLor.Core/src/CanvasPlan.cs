/*
 * Validates a JSON canvas plan or workflow bundle and rejects it before any Canvas change happens.
 * Parse deserializes the plan and checks its top-level fields. For each operation it lower-cases
 * the name, turns a stationDefinition plus stationCode pair into stationMarkdown, and runs the
 * checks for that operation kind. Along the way it fills a shared case-insensitive ref set and a
 * confirmation flag. The flag decides whether a quote from humanTask is required. The ref set
 * later decides whether sourceGraphSha256 "current" is allowed, and bundles finish with one
 * preflight over all Station documents that reports every invalid document together.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// Parsed form of a plan; Parse returns a copy whose Operations are normalized and whose
/// SourceGraphSha256 and CreatedAtUtc may be rewritten.
/// </summary>
public sealed record CanvasPlan(string Schema, string PlanId, string SourceGraphSha256, string HumanTask,
    string ConfirmationExcerpt, string CreatedAtUtc, bool Recompute, bool SaveDocument,
    IReadOnlyList<CanvasPlanOperation> Operations, WorkflowStep? WorkflowStep = null);

/// <summary>
/// Position of a plan inside a workflow; Parse accepts it only under the bundle schema and does not
/// check its numbers.
/// </summary>
public sealed record WorkflowStep(string WorkflowId, int Index, int Count, string? PreviousPlanId = null);

/// <summary>
/// The only exception Parse raises for rejected content, so callers can catch plan errors
/// separately from other failures.
/// </summary>
public sealed class CanvasPlanException(string message) : Exception(message);

public static class CanvasPlanParser
{
    public const string Schema = "daltalor-canvas-plan/v1";
    public const string WorkflowBundleSchema = "daltalor-workflow-bundle/v1";
    /// <summary>
    /// Placeholder accepted in sourceGraphSha256 instead of a hash, and only for pure additive
    /// bundles.
    /// </summary>
    public const string BindCurrentFullGraph = "current";
    public const int MaximumOperations = 100;
    /// <summary>
    /// Case-insensitive names let JSON keys such as planId or humanTask bind to the PascalCase
    /// record members.
    /// </summary>
    private static readonly JsonSerializerOptions ParseOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Parses one canvas plan or workflow bundle and rejects it before any Canvas mutation when a
    /// field its operations need is missing, ambiguous or not authorized by humanTask.</summary>
    public static CanvasPlan Parse(string json)
    {
        CanvasPlan? plan;
        try { plan = JsonSerializer.Deserialize<CanvasPlan>(json, ParseOptions); }
        catch (JsonException exception) { throw new CanvasPlanException("Canvas plan is not valid JSON: " + exception.Message); }
        // A JSON literal null deserializes to a null plan rather than throwing, so it is caught
        // here.
        if (plan is null) throw new CanvasPlanException("Canvas plan is empty.");
        var bundle = plan.Schema == WorkflowBundleSchema;
        if (!bundle && plan.Schema != Schema) throw new CanvasPlanException($"Canvas plan schema must be {Schema} or {WorkflowBundleSchema}.");
        // Guid.Empty parses successfully, so it needs its own check to be rejected.
        if (!Guid.TryParse(plan.PlanId, out var planId) || planId == Guid.Empty) throw new CanvasPlanException("Canvas plan needs a new non-empty GUID planId.");
        if (string.IsNullOrWhiteSpace(plan.HumanTask)) throw new CanvasPlanException("Canvas plan needs the exact current human request in humanTask.");
        // Both a missing array and more than 100 entries are rejected, e.g. 101 operations fail.
        if (plan.Operations is null || plan.Operations.Count is < 1 or > MaximumOperations)
            throw new CanvasPlanException($"Canvas plan needs 1 to {MaximumOperations} operations.");
        if (plan.WorkflowStep is not null && !bundle) throw new CanvasPlanException("workflowStep requires " + WorkflowBundleSchema + ".");
        var operations = new List<CanvasPlanOperation>();
        // Refs collide regardless of case, so "Slider" and "slider" count as duplicates.
        var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Saving always needs confirmation; the destructive cases below can only turn this on,
        // never off.
        var needsConfirmation = plan.SaveDocument;
        foreach (var raw in plan.Operations)
        {
            if (raw is null || string.IsNullOrWhiteSpace(raw.Op)) throw new CanvasPlanException("Every operation needs op.");
            // The executor switches on the exact lower-case name, so the name is normalized once here.
            var operation = ExpandStationDocument(raw with { Op = raw.Op.Trim().ToLowerInvariant() });
            // Runs after normalization, so "Create_Native" is also refused outside a bundle.
            if (!bundle && operation.Op is "create_native" or "create_station" or "set_script_code" or "create_control_group")
                throw new CanvasPlanException(operation.Op + " is a workflow-only operation; use " + WorkflowBundleSchema + ".");
            switch (operation.Op)
            {
                case "create":
                case "create_native":
                    RequireUniqueRef(operation, refs);
                    RequirePoint(operation);
                    // An empty GUID parses but is refused, so a real component id must be named.
                    if (!Guid.TryParse(operation.ComponentGuid, out var componentGuid) || componentGuid == Guid.Empty)
                        throw new CanvasPlanException(operation.Op + " operation needs an exact installed componentGuid.");
                    break;
                case "create_station":
                    RequireUniqueRef(operation, refs);
                    RequirePoint(operation);
                    if (!Guid.TryParse(operation.InstanceGuid, out var instanceGuid) || instanceGuid == Guid.Empty)
                        throw new CanvasPlanException("create_station operation needs an exact new instanceGuid.");
                    if (string.IsNullOrWhiteSpace(operation.StationMarkdown))
                        throw new CanvasPlanException("create_station operation needs complete stationMarkdown.");
                    break;
                case "create_group":
                case "create_control_group":
                    RequireUniqueRef(operation, refs);
                    RequireMembers(operation);
                    break;
                case "create_scribble":
                    RequireUniqueRef(operation, refs);
                    RequirePoint(operation);
                    if (string.IsNullOrWhiteSpace(operation.Text)) throw new CanvasPlanException("create_scribble operation needs text.");
                    // fontSize is optional; when given it must be in (0, 400], so 400 passes and
                    // 400.5 or 0 fail.
                    if (operation.FontSize is { } fontSize && (!double.IsFinite(fontSize) || fontSize <= 0 || fontSize > 400))
                        throw new CanvasPlanException("create_scribble fontSize must be a finite size above 0 and at most 400.");
                    break;
                case "move":
                    RequireTarget(operation);
                    RequirePoint(operation);
                    break;
                case "nickname":
                    RequireTarget(operation);
                    if (string.IsNullOrWhiteSpace(operation.NickName)) throw new CanvasPlanException("nickname operation needs nickName.");
                    break;
                case "set_control_value":
                    RequireTarget(operation);
                    // Objects, arrays and JSON null are refused; only strings, numbers and
                    // booleans pass.
                    if (operation.Value is not { ValueKind: JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False })
                        throw new CanvasPlanException("set_control_value operation needs a scalar value.");
                    // Null bounds pass the finiteness test, and the minimum > maximum comparison
                    // is false when either bound is null, so the order is only checked when both
                    // are given. For example, minimum 5 with maximum 1 fails. A null decimalPlaces
                    // does not match the range pattern and passes.
                    if (new[] { operation.Minimum, operation.Maximum }.Any(bound => bound is { } number && !double.IsFinite(number))
                        || operation.Minimum > operation.Maximum || operation.DecimalPlaces is < 0 or > 12)
                        throw new CanvasPlanException("set_control_value needs finite minimum <= maximum and decimalPlaces 0..12.");
                    break;
                case "set_script_code":
                    RequireTarget(operation);
                    // The script policy decides what is allowed, and its message becomes the
                    // rejection text unchanged.
                    var script = ScriptNodeLabPolicy.Validate(operation.ScriptLanguage, operation.ScriptCode);
                    if (!script.IsAllowed) throw new CanvasPlanException(script.Message);
                    needsConfirmation = true;
                    break;
                case "configure_scene_layers":
                    RequireTarget(operation);
                    // Names must be 1 to 32 non-blank entries, unique ignoring case, so ["R", "r"]
                    // is rejected.
                    if (operation.ChannelNames is not { Count: >= 1 and <= 32 } channels || channels.Any(string.IsNullOrWhiteSpace)
                        || channels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != channels.Count)
                        throw new CanvasPlanException("configure_scene_layers needs 1..32 unique channelNames.");
                    break;
                case "connect":
                    RequireConnection(operation);
                    // A plain connect adds no confirmation need; only replaceExisting does.
                    needsConfirmation |= operation.ReplaceExisting;
                    break;
                case "disconnect":
                    RequireConnection(operation);
                    needsConfirmation = true;
                    break;
                case "delete":
                    RequireTarget(operation);
                    needsConfirmation = true;
                    break;
                case "set_station_layout":
                    RequireTarget(operation);
                    (operation.Presentation ?? throw new CanvasPlanException("set_station_layout operation needs presentation.")).Validate();
                    break;
                case "layout_stations":
                    RequireMembers(operation);
                    // Presentation is optional for layout_stations and is only validated when
                    // present.
                    operation.Presentation?.Validate();
                    break;
                case "set_preview":
                    RequireTarget(operation);
                    if (operation.PreviewHidden is null) throw new CanvasPlanException("set_preview operation needs previewHidden.");
                    break;
                default:
                    throw new CanvasPlanException($"Unsupported Canvas operation '{operation.Op}'.");
            }
            operations.Add(operation);
        }
        // The excerpt must be an ordinal, case-sensitive substring of humanTask. For example,
        // humanTask "please delete the old slider" accepts "delete the old slider" but not "Delete
        // the old slider".
        if (needsConfirmation && (string.IsNullOrWhiteSpace(plan.ConfirmationExcerpt) || !plan.HumanTask.Contains(plan.ConfirmationExcerpt, StringComparison.Ordinal)))
            throw new CanvasPlanException("Delete, disconnect, replaceExisting, set_script_code and saveDocument need confirmationExcerpt: an exact short quote contained in humanTask.");
        // From here on, the result carries the normalized and expanded operations instead of the
        // raw ones.
        var parsed = plan with { Operations = operations };
        // "current" is matched ignoring case but stored in its canonical lower-case form.
        if (string.Equals(plan.SourceGraphSha256, BindCurrentFullGraph, StringComparison.OrdinalIgnoreCase))
        {
            // Only a pure additive bundle may let the host bind its receive time and current full graph.
            if (!bundle || !IsPureAdditiveWorkflowBundle(parsed, refs))
                throw new CanvasPlanException("sourceGraphSha256 'current' is only for pure additive workflow bundles; any operation touching an existing Canvas object needs the exact current full-graph SHA.");
            // A blank createdAtUtc is filled with the receive time in round-trip "O" format; a
            // given one is kept and checked below.
            parsed = parsed with { SourceGraphSha256 = BindCurrentFullGraph, CreatedAtUtc = string.IsNullOrWhiteSpace(plan.CreatedAtUtc) ? DateTimeOffset.UtcNow.ToString("O") : plan.CreatedAtUtc };
        }
        else if (!StationFileFingerprint.IsValidSha256(plan.SourceGraphSha256))
            throw new CanvasPlanException("Canvas plan needs sourceGraphSha256 bound to the current full-graph SHA-256.");
        // Runs after the fill above, so a non-"current" plan with a blank createdAtUtc fails here.
        // A value without an offset is read as UTC.
        if (!DateTimeOffset.TryParse(parsed.CreatedAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out _))
            throw new CanvasPlanException("Canvas plan needs an ISO-8601 createdAtUtc.");
        // The Station preflight only runs after every other check has passed.
        if (bundle) ValidateAllWorkflowStationDocuments(operations);
        return parsed;
    }

    private static void RequireMembers(CanvasPlanOperation operation)
    {
        // Members must be a non-empty list with no blank entries; duplicate entries are not
        // checked.
        if (operation.Members is not { Count: > 0 } members || members.Any(string.IsNullOrWhiteSpace))
            throw new CanvasPlanException(operation.Op + " operation needs members.");
    }

    /// <summary>
    /// Operations with neither stationDefinition nor stationCode pass unchanged. Otherwise the pair
    /// is accepted only on create_station, only with a non-blank code, and only without a
    /// stationMarkdown.
    /// </summary>
    private static CanvasPlanOperation ExpandStationDocument(CanvasPlanOperation operation)
    {
        if (operation.StationDefinition is null && operation.StationCode is null) return operation;
        if (!string.Equals(operation.Op, "create_station", StringComparison.OrdinalIgnoreCase)
            || operation.StationDefinition is null
            || string.IsNullOrWhiteSpace(operation.StationCode)
            || operation.StationMarkdown is not null)
            throw new CanvasPlanException("Use either stationMarkdown or stationDefinition plus stationCode, only on create_station.");
        var json = JsonSerializer.Serialize(operation.StationDefinition, new JsonSerializerOptions { WriteIndented = true });
        // Builds a document with an indented JSON block fenced by "---json" and "---", followed by
        // the code in a csharp fence.
        var markdown = "---json\n" + json + "\n---\n\n```csharp\n" + operation.StationCode + "\n```\n";
        // Clearing both fields leaves stationMarkdown as the single form that later checks and the
        // preflight read.
        return operation with { StationMarkdown = markdown, StationDefinition = null, StationCode = null };
    }

    /// <summary>Pure additive task batches may omit a save; any plan that saves the document or touches
    /// objects it did not create itself is not pure additive.</summary>
    private static bool IsPureAdditiveWorkflowBundle(CanvasPlan plan, ISet<string> refs)
    {
        // Saving touches the document, so any save disqualifies the bundle.
        if (plan.SaveDocument) return false;
        foreach (var operation in plan.Operations)
        {
            switch (operation.Op.Trim().ToLowerInvariant())
            {
                case "create":
                case "create_native":
                case "create_station":
                case "create_scribble":
                    break;
                case "create_group":
                case "create_control_group":
                    // Group members must be refs created by create operations in this plan,
                    // wherever those operations appear in it, because refs holds every ref
                    // collected by Parse.
                    if (operation.Members is null || operation.Members.Any(member => !refs.Contains(member))) return false;
                    break;
                case "set_script_code":
                case "move":
                case "nickname":
                case "set_control_value":
                case "configure_scene_layers":
                    // Edits may only target objects this plan creates itself.
                    if (string.IsNullOrWhiteSpace(operation.Target) || !refs.Contains(operation.Target)) return false;
                    break;
                // A connect counts as additive only without replaceExisting and only when both
                // ends are plan-created refs.
                case "connect" when !operation.ReplaceExisting
                    && !string.IsNullOrWhiteSpace(operation.Source) && refs.Contains(operation.Source!)
                    && !string.IsNullOrWhiteSpace(operation.Destination) && refs.Contains(operation.Destination!):
                    break;
                // Delete, disconnect, layout, preview and any other connect all touch existing
                // Canvas state.
                default:
                    return false;
            }
        }
        return true;
    }

    /// <summary>Canonical SHA-256 of the exact plan bytes a user confirmed.</summary>
    public static string ComputeSha256(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json.Replace("\r\n", "\n", StringComparison.Ordinal))));

    /// <summary>Resolve the exact non-nil native-control instance GUID that a plan operation will create.</summary>
    public static Guid? ResolveNewNativeInstanceId(CanvasPlanOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Only create_native whose ref is itself a non-empty GUID yields an id; an alias ref such
        // as "slider1" yields null.
        return operation.Op.Equals("create_native", StringComparison.OrdinalIgnoreCase)
            && Guid.TryParse(operation.Ref, out var instanceId) && instanceId != Guid.Empty
                ? instanceId
                : null;
    }

    /// <summary>Checks every create_station document of a workflow bundle up front and reports all invalid
    /// documents at once: a projection source that names a create_native of the same plan must use that
    /// operation's non-empty GUID ref, and a stationId must match the operation's instanceGuid.</summary>
    private static void ValidateAllWorkflowStationDocuments(IReadOnlyList<CanvasPlanOperation> operations)
    {
        var errors = new List<string>();
        // Collects errors from every create_station instead of stopping at the first one, so one
        // submission reports all problems.
        foreach (var stationOperation in operations.Where(candidate => string.Equals(candidate.Op?.Trim(), "create_station", StringComparison.OrdinalIgnoreCase)))
        {
            var label = string.IsNullOrWhiteSpace(stationOperation.Ref) ? "<missing ref>" : stationOperation.Ref!;
            // Parse has already refused blank stationMarkdown, so this skip only guards direct
            // use.
            if (string.IsNullOrWhiteSpace(stationOperation.StationMarkdown)) continue;
            try
            {
                // A format error from the Station parser is recorded and the loop continues with
                // the next document.
                var station = StationParser.Parse(stationOperation.StationMarkdown!);
                foreach (var input in station.Definition.Inputs.Where(input => input.ProjectSource is not null))
                {
                    // Operation names are already lower-case here, so an exact compare is enough;
                    // controlIds that match no create_native in this plan are left alone.
                    var producer = operations.FirstOrDefault(candidate =>
                        candidate.Op == "create_native"
                        && string.Equals(candidate.Ref, input.ProjectSource!.ControlId, StringComparison.OrdinalIgnoreCase));
                    if (producer is null) continue;
                    // For example, create_native ref "slider1" together with projectSource
                    // controlId "slider1" is reported. Using the same GUID in both places passes.
                    if (ResolveNewNativeInstanceId(producer) is null)
                        errors.Add($"create_station '{label}': projectSource '{input.Id}' uses the new alias '{producer.Ref}' as a controlId. Use the same non-empty GUID for create_native.ref and projectSource.controlId before submitting.");
                }
                // The ids are compared only when both parse as GUIDs; any other value is left to
                // other checks.
                if (Guid.TryParse(stationOperation.InstanceGuid, out var instanceId)
                    && Guid.TryParse(station.Definition.StationId, out var stationId)
                    && instanceId != stationId)
                    errors.Add($"create_station '{label}': stationId must exactly match instanceGuid.");
            }
            catch (StationFormatException exception)
            {
                errors.Add($"create_station '{label}': {exception.Message}");
            }
        }
        // All messages go into one exception, separated by " | ".
        if (errors.Count > 0)
            throw new CanvasPlanException($"Workflow bundle Station preflight found {errors.Count} invalid Station document(s): {string.Join(" | ", errors)}");
    }

    private static void RequireTarget(CanvasPlanOperation operation)
    {
        if (string.IsNullOrWhiteSpace(operation.Target)) throw new CanvasPlanException(operation.Op + " operation needs target.");
    }

    private static void RequireUniqueRef(CanvasPlanOperation operation, ISet<string> refs)
    {
        // Add returns false for a ref already in the shared set, so a duplicate is caught in the
        // same call that registers the ref.
        if (string.IsNullOrWhiteSpace(operation.Ref) || !refs.Add(operation.Ref))
            throw new CanvasPlanException("Every " + operation.Op + " operation needs a unique ref.");
    }

    private static void RequirePoint(CanvasPlanOperation operation)
    {
        // Both coordinates must be present, finite and within ±1,000,000, so 1000000 passes and
        // 1000000.5 fails.
        if (operation.X is not { } x || operation.Y is not { } y || !double.IsFinite(x) || !double.IsFinite(y)
            || Math.Abs(x) > 1_000_000 || Math.Abs(y) > 1_000_000)
            throw new CanvasPlanException(operation.Op + " operation needs finite x/y Canvas coordinates.");
    }

    private static void RequireConnection(CanvasPlanOperation operation)
    {
        var refsMissing = string.IsNullOrWhiteSpace(operation.Source) || string.IsNullOrWhiteSpace(operation.Destination);
        // A side lacks a selector when it has neither a non-negative index nor a non-blank port
        // id; -1 with no port id counts as missing.
        var sourceAmbiguous = !refsMissing && (operation.SourceOutput is not { } output || output < 0)
            && string.IsNullOrWhiteSpace(operation.SourcePortId);
        var destinationAmbiguous = !refsMissing && (operation.DestinationInput is not { } input || input < 0)
            && string.IsNullOrWhiteSpace(operation.DestinationPortId);
        // A side that sets both an index and a port id is also rejected, even when the index is
        // negative. So each side ends up with exactly one selector, e.g. sourceOutput 0 alone or
        // sourcePortId alone.
        var ambiguous = refsMissing || sourceAmbiguous || destinationAmbiguous
            || (operation.SourceOutput is not null && !string.IsNullOrWhiteSpace(operation.SourcePortId))
            || (operation.DestinationInput is not null && !string.IsNullOrWhiteSpace(operation.DestinationPortId));
        if (ambiguous)
            throw new CanvasPlanException(operation.Op + " needs source and destination plus exactly one sourceOutput/sourcePortId and destinationInput/destinationPortId selector.");
    }
}
