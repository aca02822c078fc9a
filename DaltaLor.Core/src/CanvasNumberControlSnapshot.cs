/*
 * Immutable record holding a number control's value, bounds, decimal places, accuracy and optional
 * view ids.
 */
namespace DaltaLor.Core;

public sealed record CanvasNumberControlSnapshot(
    string CanonicalControlId,
    decimal Value,
    decimal Minimum,
    decimal Maximum,
    int DecimalPlaces,
    string Accuracy,
    IReadOnlyList<string>? ViewObjectIds);
