namespace DaltaLor.Core;

/// <summary>
/// Captured canvas graph (structural fingerprint).
/// </summary>
public sealed record CanvasGraphSnapshot(
    string Schema,
    string DocumentName,
    string DocumentPathSha256,
    string Scope,
    string GeneratedAtUtc,
    string GraphSha256,
    IReadOnlyList<CanvasNodeSnapshot> Nodes,
    IReadOnlyList<CanvasEdgeSnapshot> Edges,
    IReadOnlyList<CanvasBoundaryConnectionSnapshot> BoundaryConnections);
