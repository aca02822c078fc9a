namespace DaltaLor.Core;

/// <summary>
/// A single connection that crosses the boundary between the current canvas
/// scope (e.g. selected nodes) and an outside node (e.g. a Slider whose target
/// is a node inside the scope).
/// </summary>
public sealed record CanvasBoundaryConnectionSnapshot(
    string DaltaLorNodeId,
    string DaltaLorNodeName,
    string ExternalNodeId,
    string ExternalNodeName,
    string Direction,
    int DaltaLorPortIndex,
    int ExternalPortIndex);
