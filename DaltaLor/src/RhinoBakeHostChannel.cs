/*
 * Immutable bake request for one channel: target layer, material and color, prepared texture,
 * geometry, replace flag and optional display style.
 */
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using DaltaLor.Core;

namespace DaltaLor;

internal sealed record RhinoBakeHostChannel(
    Guid ChannelId,
    string LayerPath,
    string MaterialName,
    string MaterialColor,
    RhinoBakePreparedTexture Texture,
    bool ReplacePrevious,
    IReadOnlyList<IGH_GeometricGoo> Geometry,
    StationDisplayStyle? Display = null)
{
    public Vector3d Offset { get; init; }

    public string? LabelText { get; init; }
}
