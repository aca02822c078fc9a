/*
 * Immutable records nest into a project snapshot: ports belong to canvas nodes, and the task
 * capsule holds node and station lists beside manifest and canvas-graph paths with their hashes.
 */
using System.Collections.Generic;

namespace DaltaLor.Core;

/// <summary>
/// Direction and Access are plain strings, so this record accepts any value for them.
/// </summary>
public sealed record HermesCanvasPortCapsule(
    string PortId,
    string Direction,
    int Index,
    string DisplayName,
    string Type,
    string Access);

public sealed record HermesCanvasNodeCapsule(
    string ObjectId,
    string ComponentGuid,
    string DisplayName,
    double X,
    double Y,
    double Width,
    double Height,
    IReadOnlyList<HermesCanvasPortCapsule> Ports);

public sealed record HermesProjectTaskCapsule(
    string Schema,
    string ProjectId,
    string ProjectName,
    string ManifestFilePath,
    string ManifestSha256,
    string CanvasGraphFilePath,
    string CanvasGraphSha256,
    IReadOnlyList<HermesProjectStationCapsule> Stations,
    IReadOnlyList<HermesCanvasNodeCapsule> DaltaLorCanvasNodes,
    string ReuseRule);
