/*
 * Records one station's result within a workflow bundle, with its hash, status and input and
 * output counts.
 */
namespace DaltaLor.Core;

/// <summary>
/// Members after Diagnostic may be omitted; FirstSolutionCompleted then defaults to false and the
/// rest default to null.
/// </summary>
public sealed record WorkflowBundleStationReceipt(
    string StationId,
    string Name,
    string StationSha256,
    string Status,
    int InputCount,
    int OutputCount,
    int OutputValueCount,
    string OutputEvidence,
    string Diagnostic,
    bool FirstSolutionCompleted = false,
    IReadOnlyList<WorkflowOutputReceipt>? Outputs = null,
    IReadOnlyList<string>? ReportMessages = null,
    string? SolutionPhase = null);
