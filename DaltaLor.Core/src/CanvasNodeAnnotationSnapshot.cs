/*
 * Immutable record holding an annotation's text, with optional font size, color and member ids.
 */
namespace DaltaLor.Core;

public sealed record CanvasNodeAnnotationSnapshot(
    string Text,
    double? FontSize,
    string? Color,
    IReadOnlyList<string>? MemberObjectIds);
