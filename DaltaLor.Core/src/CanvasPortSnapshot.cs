/*
 * Immutable record describing one port by id, direction, index, names, type and access; the last
 * four parameters default to null or false, so callers may leave them out.
 */
namespace DaltaLor.Core;

public sealed record CanvasPortSnapshot(
    string PortId,
    string Direction,
    int Index,
    string Name,
    string NickName,
    string TypeName,
    string Access,
    bool Optional,
    string? DataMapping = null,
    bool Reverse = false,
    bool Simplify = false,
    string? WireDisplay = null);
