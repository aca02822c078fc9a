/*
 * Holds the outcome of one canvas plan run as an immutable record: identity, status, graph hashes
 * before and after, and optional details.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// The trailing members may be omitted; the collections then default to null and TransactionKind
/// defaults to canvas_plan.
/// </summary>
public sealed record CanvasPlanReceipt(
    string Schema,
    string PlanId,
    string PlanSha256,
    string Status,
    string SourceGraphSha256,
    string ResultGraphSha256,
    string Message,
    IReadOnlyList<string> Diagnostics,
    string CompletedAtUtc,
    CanvasPlanTiming? Timing = null,
    IReadOnlyList<WorkflowBundleStationReceipt>? Stations = null,
    string TransactionKind = "canvas_plan",
    IReadOnlyList<CanvasEdgeSnapshot>? AddedConnections = null,
    WorkflowStep? WorkflowStep = null,
    IReadOnlyList<NativeComponentReceipt>? NativeComponents = null);
