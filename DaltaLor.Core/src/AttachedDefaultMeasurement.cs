using System.Drawing;

namespace DaltaLor.Core;

/// <summary>One visual-bounds candidate for a connected default value.</summary>
public sealed record AttachedDefaultMeasurement(
    int InputIndex,
    int StableOrder,
    RectangleF Bounds);
