/*
 * Immutable records capture canvas nodes, with their ports, position, size and optional annotation
 * data, and the edges that run from output ports to input ports. System.Text.Json leaves
 * LinkedControlSourceId and NumberControl out of the written JSON when they are null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// Width and Height default to 0, and the later optional members default to null, so callers may
/// omit them.
/// </summary>
public sealed record CanvasNodeSnapshot(
    string ObjectId,
    string? ComponentGuid,
    string ObjectKind,
    string? Name,
    string? NickName,
    string? Category,
    string? SubCategory,
    string? RuntimeType,
    string? LibraryName,
    string? LibraryGuid,
    double X,
    double Y,
    bool IsDaltaLor,
    bool IsDaltaLorInfrastructure,
    IReadOnlyList<CanvasPortSnapshot> Inputs,
    IReadOnlyList<CanvasPortSnapshot> Outputs,
    double Width = 0,
    double Height = 0,
    CanvasNodeAnnotationSnapshot? Annotation = null,
    bool? PreviewHidden = null,
    StationPresentationOptions? Presentation = null,
    string? ManagedStationId = null,
    string? ManagedRole = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? LinkedControlSourceId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CanvasNumberControlSnapshot? NumberControl = null);

/// <summary>
/// Each end of an edge is located by node id, port id and positional index, and SourceOrder
/// defaults to 0.
/// </summary>
public sealed record CanvasEdgeSnapshot(
    string SourceNodeId,
    string SourcePortId,
    int SourceOutputIndex,
    string TargetNodeId,
    string TargetPortId,
    int TargetInputIndex,
    bool CrossesDaltaLorBoundary,
    int SourceOrder = 0);
