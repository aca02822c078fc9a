/*
 * Wraps preview arguments so geometry draws faded: viewport, display, document, meshing and curve
 * thickness pass straight through, while shade materials and wire colours are copies with opacity
 * applied. This object owns the copied materials, so dispose it after drawing.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;

namespace DaltaLor;

internal sealed class OpacityPreviewArgs : IGH_PreviewArgs, IDisposable
{
    private readonly IGH_PreviewArgs _source;

    public OpacityPreviewArgs(IGH_PreviewArgs source, double opacity)
    {
        _source = source;
        // Opacity 0.25 gives transparency 0.75.
        ShadeMaterial = new DisplayMaterial(source.ShadeMaterial) { Transparency = 1.0 - opacity };
        ShadeMaterial_Selected = new DisplayMaterial(source.ShadeMaterial_Selected) { Transparency = 1.0 - opacity };
        // Opacity 0.5 gives alpha 128 (127.5 rounded to even), and opacity outside 0 to 1 makes
        // FromArgb throw.
        WireColour = Color.FromArgb((int)Math.Round(opacity * 255d), source.WireColour);
        WireColour_Selected = Color.FromArgb((int)Math.Round(opacity * 255d), source.WireColour_Selected);
    }

    public int DefaultCurveThickness => _source.DefaultCurveThickness;
    public Color WireColour { get; }
    public Color WireColour_Selected { get; }
    public DisplayMaterial ShadeMaterial { get; }
    public DisplayMaterial ShadeMaterial_Selected { get; }
    public RhinoViewport Viewport => _source.Viewport;
    public DisplayPipeline Display => _source.Display;
    public GH_Document Document => _source.Document;
    public MeshingParameters MeshingParameters => _source.MeshingParameters;

    /// <summary>
    /// Frees only the two materials made in the constructor and leaves the source's materials
    /// alone.
    /// </summary>
    public void Dispose()
    {
        ShadeMaterial.Dispose();
        ShadeMaterial_Selected.Dispose();
    }
}
