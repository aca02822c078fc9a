/*
 * Draws Grasshopper preview geometry in a Station's display style and works out which single style
 * reaches a parameter through its upstream wires. Per-object state lives in weak tables keyed by
 * mesh, Brep or style, so cached face indexes, opacity variants, display materials and silhouette
 * curves last only as long as their key. Draw chooses the material and edge colour, then
 * dispatches on the geometry type. For unshaded Breps it draws non-seam edges plus silhouettes,
 * which are recomputed only when the camera changes. Resolve walks the source graph and rejects
 * mixed styles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using DaltaLor.Core;
using Rhino.Display;
using Rhino.Geometry;

namespace DaltaLor;

/// <summary>
/// Draws each value with the latest upstream Station front appearance.
/// </summary>
internal static class StationCadPreview
{
    /// <summary>
    /// One face-index array per mesh, covering every face, so the ByFace overload of DrawMeshShaded
    /// can be called without rebuilding the list on each repaint.
    /// </summary>
    private static readonly ConditionalWeakTable<Mesh, FaceIndices> MeshFaces = new();

    /// <summary>
    /// Per base style, the opacity variants keyed by whole percent, so repeated requests hand back
    /// the same style instance and therefore hit the same Materials entry.
    /// </summary>
    private static readonly ConditionalWeakTable<DaltaLor.Core.StationDisplayStyle,
        Dictionary<int, DaltaLor.Core.StationDisplayStyle>> OpacityStyles = new();

    // This small internal cache avoids recalculating Rhino colours on every repaint.
    private static readonly ConditionalWeakTable<DaltaLor.Core.StationDisplayStyle, Materials>
        Cache = new();

    /// <summary>
    /// Silhouette curves per Brep, together with the camera they were computed for.
    /// </summary>
    private static readonly ConditionalWeakTable<Brep, Outlines> OutlineCache = new();

    internal static void DrawColoredMesh(IGH_PreviewArgs args, Mesh mesh)
    {
        var faces = MeshFaces.GetValue(mesh, static _ => new FaceIndices());
        // Rebuilds the 0..n-1 index list whenever the mesh's face count no longer matches the
        // cached length, including on first use when the array is empty.
        if (faces.Values.Length != mesh.Faces.Count)
        {
            faces.Values = Enumerable.Range(0, mesh.Faces.Count).ToArray();
        }

        // DrawMeshShaded() still belongs to Grasshopper's current shaded-mesh
        // technique and visual material. Passing the selected face indexes lets
        // different ByFace colours cross that same meshing pass.
        args.Display.DrawMeshShaded(mesh, args.ShadeMaterial, faces.Values);
    }

    internal static DaltaLor.Core.StationDisplayStyle WithOpacity(
        DaltaLor.Core.StationDisplayStyle style,
        double? opacity)
    {
        // A null opacity leaves the style untouched.
        if (opacity is not { } value)
        {
            return style;
        }

        // Opacity is clamped to 0..1 and rounded to whole percent, so 0.456 becomes 46 and is
        // stored with Transparency 0.54, while 1.7 becomes 100 with Transparency 0.
        var percent = (int)Math.Round(Math.Clamp((double)value, 0, 1) * 100);
        var variants = OpacityStyles.GetValue(style, static _ => new Dictionary<int, DaltaLor.Core.StationDisplayStyle>());
        if (!variants.TryGetValue(percent, out var stylized))
        {
            variants[percent] = stylized = style with
            {
                Transparency = 1 - percent / 100.0,
            };
        }

        return stylized;
    }

    private static IEnumerable<Curve> Silhouettes(Brep brep, RhinoViewport viewport, int remainingMilliseconds)
    {
        var outline = OutlineCache.GetValue(brep, static _ => new Outlines());
        // The cache is reused only when it has been filled and the camera location, direction and
        // projection kind all match exactly.
        if (outline is {
            Ready: true
        } && outline.Camera == viewport.CameraLocation && outline.Direction == viewport.CameraDirection
                                                       && outline.Perspective == viewport.IsPerspectiveProjection)
        {
            return outline.Curves;
        }

        // With no time left, an empty set is returned and the stale cache is left as it is, so a
        // later call with budget can still refresh it.
        if (remainingMilliseconds <= 0)
        {
            return [];
        }

        foreach (var curve in outline.Curves)
        {
            curve.Dispose();
        }
        outline.Curves = [];
        outline.Camera = viewport.CameraLocation;
        outline.Direction = viewport.CameraDirection;
        outline.Perspective = viewport.IsPerspectiveProjection;
        // Ready is set before the early exit below, so Breps with more than 64 faces, or Breps
        // whose faces are all planar, cache an empty outline for this camera and are not retried
        // until the view moves.
        outline.Ready = true;

        // Proper outlines can be expensive, so the whole batch has one small wall-clock budget.
        if (brep.Faces.Count is > 64 || brep.Faces.All(static face => face.IsPlanar(1e-7)))
        {
            return outline.Curves;
        }

        using CancellationTokenSource time = new(TimeSpan.FromMilliseconds(remainingMilliseconds));
        try
        {
            // Perspective views project from the camera point, while parallel views use the view
            // direction.
            var silhouettes = viewport.IsPerspectiveProjection
                ? Silhouette.Compute(brep, SilhouetteType.Projecting | SilhouetteType.Tangent, viewport.CameraLocation, 0.001, 0.01, null, time.Token)
                : Silhouette.Compute(brep, SilhouetteType.Projecting | SilhouetteType.Tangent, viewport.CameraDirection, 0.001, 0.01, null, time.Token);
            // Silhouettes without a curve are dropped; if the timer cancels the computation, the
            // cleared empty array stays in place.
            outline.Curves = silhouettes?.Select(static s => s.Curve).Where(static c => c is not null).ToArray() ?? [];
        }
        catch (OperationCanceledException)
        {
        }

        return outline.Curves;
    }

    internal static void Draw(IGH_PreviewArgs args, IGH_GeometricGoo goo, DaltaLor.Core.StationDisplayStyle style, bool shaded, bool selected, int outlineMilliseconds)
    {
        // Selected objects use Grasshopper's selection material and wire colour; otherwise the
        // material is built once per style instance.
        var material = selected ? args.ShadeMaterial_Selected : Cache.GetValue(style, static item => new Materials(item)).Material;
        // The alpha comes from an OpacityPreviewArgs wire colour when the args are of that type,
        // and is 255 otherwise; the RGB is parsed from the style's HTML edge colour.
        var drawing = selected ? args.WireColour_Selected : Color.FromArgb(args is OpacityPreviewArgs stylized ? stylized.WireColour.A : 255, ColorTranslator.FromHtml(style.EdgeColor));
        switch (goo.ScriptVariable())
        {
            case Brep brep:
                if (shaded)
                {
                    args.Display.DrawBrepShaded(brep, material);
                    break;
                }

                foreach (var edge in brep.Edges)
                {
                    var adjacent = edge.AdjacentFaces();
                    // Only seam edges, whose two adjacent faces are the same face, are skipped;
                    // naked, non-manifold and ordinary interior edges are all drawn.
                    if (adjacent.Length != 2 || adjacent[0] != adjacent[1])
                    {
                        args.Display.DrawCurve(edge, drawing, style.EdgeThickness);
                    }
                }

                foreach (var outline in Silhouettes(brep, args.Viewport, outlineMilliseconds))
                {
                    args.Display.DrawCurve(outline, drawing, style.EdgeThickness);
                }
                break;
            case Mesh mesh:
                // Unselected meshes draw nothing in wire mode; their wires appear only when
                // selected.
                if (shaded)
                {
                    args.Display.DrawMeshShaded(mesh, material);
                }
                else if (selected)
                {
                    args.Display.DrawMeshWires(mesh, drawing, style.EdgeThickness);
                }
                break;
            // Shaded passes skip plain curves, so each curve is drawn once, in the wire pass.
            case Curve curve when !shaded:
                args.Display.DrawCurve(curve, drawing, style.EdgeThickness);
                break;
            default:
                // Any other geometry falls back to its own preview code, with the style's material
                // or edge colour and thickness substituted.
                if (goo is IGH_PreviewData preview)
                {
                    if (shaded)
                    {
                        preview.DrawViewportMeshes(new GH_PreviewMeshArgs(args.Viewport, args.Display, material,
                            args.MeshingParameters));
                    }
                    else
                    {
                        preview.DrawViewportWires(new GH_PreviewWireArgs(args.Viewport, args.Display, drawing,
                            style.EdgeThickness));
                    }
                }
                break;
        }
    }

    internal static DaltaLor.Core.StationDisplayStyle? Resolve(IGH_Param input)
    {
        // Styles go into a set, so several sources with equal styles count as one.
        var styles = new HashSet<DaltaLor.Core.StationDisplayStyle>();
        var seen = new HashSet<Guid>();
        var unstyled = false;

        void Visit(IGH_Param port)
        {
            // The instance-GUID set stops repeated visits and cycles through relay parameters.
            if (!seen.Add(port.InstanceGuid))
            {
                return;
            }

            // Reaching an output of a Station component ends the walk: it records that output's
            // style, or marks the input unstyled when the output has none.
            if (port.Attributes?.GetTopLevel.DocObject is DaltaLorStationComponent generatorStation
                && generatorStation.Params.Output.Contains(port))
            {
                if (generatorStation.OutputDisplay(port) is { } resolved)
                {
                    styles.Add(resolved);
                    return;
                }

                unstyled = true;
                return;
            }

            // An input-side relay preserves only the geometry data. Continue from its sources.
            if (ReferenceEquals(port.Attributes?.GetTopLevel.DocObject, port)
                && port.Sources.Count > 0)
            {
                foreach (var source in port.Sources)
                {
                    Visit(source);
                }
            }
            else
            {
                unstyled = true;
            }
        }

        foreach (var source in input.Sources)
        {
            Visit(source);
        }

        // One style plus any unstyled source also counts as mixed, not just two different styles.
        if (styles.Count > 1 || (styles.Count > 0 && unstyled))
        {
            throw new InvalidDataException("Scene input mixes different display styles. Use separate named Scene channels for each material.");
        }

        // Returns null when no source provided a style, including when the input has no sources.
        return styles.SingleOrDefault();
    }

    private sealed class FaceIndices
    {
        internal int[] Values = [];
    }

    private sealed class Materials
    {
        internal readonly DisplayMaterial Material;

        public Materials(DaltaLor.Core.StationDisplayStyle style)
        {
            Material = new(ColorTranslator.FromHtml(style.Color), style.Transparency);
        }

        /// <summary>
        /// The material is released when the style key, and with it this cache entry, is collected.
        /// </summary>
        ~Materials() => Material.Dispose();
    }

    private sealed class Outlines
    {
        internal Curve[] Curves = [];
        internal Point3d Camera;
        internal Vector3d Direction;
        internal bool Perspective;
        internal bool Ready;

        /// <summary>
        /// Cached silhouette curves are released when the Brep key is collected; replaced curves
        /// are disposed earlier, in Silhouettes.
        /// </summary>
        ~Outlines()
        {
            foreach (var curve in Curves)
            {
                curve.Dispose();
            }
        }
    }
}
