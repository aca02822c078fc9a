using System.Drawing;

namespace DaltaLor.Core;

/// <summary>One rail-oriented presentation block: station nodes, control rail, and explanation rail.</summary>
public sealed record StationModulePlacement(
    RectangleF Station, RectangleF Rail, RectangleF? Controls, RectangleF? Guide,
    RectangleF? Code, RectangleF Bounds, RectangleF? StateControls = null,
    RectangleF? Title = null, RectangleF? ExtraControls = null);
