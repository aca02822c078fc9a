/*
 * Immutable outcome of running a canvas plan: graph snapshots before and after, operation and
 * reposition counts, a message, and optional receipts.
 */
namespace DaltaLor;

internal sealed record GrasshopperCanvasPlanExecutionResult(
    DaltaLor.Core.CanvasGraphSnapshot Before,
    DaltaLor.Core.CanvasGraphSnapshot After,
    int AppliedOperationCount,
    int AutomaticRepositionCount,
    string Message,
    System.Collections.Generic.IReadOnlyList<DaltaLor.Core.WorkflowBundleStationReceipt>? WorkflowStations = null,
    System.Collections.Generic.IReadOnlyList<DaltaLor.Core.NativeComponentReceipt>? NativeComponents = null);
