/*
 * Maintains one document-level number slider, recognised by its Description marker, that supplies
 * a 0–1 preview opacity to stations. Ensure reuses or creates that slider above the file start
 * origin and subscribes its expiry to a Rhino viewport redraw. Resolve prefers a station's own
 * preview_opacity input, then the slider, then 0.5 when the station uses the global preview.
 */
using System;
using System.Linq;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using DaltaLor.Core;
using Rhino;

namespace DaltaLor
{
    internal static class GlobalPreviewOpacity
    {
        /// <summary>
        /// Find matches the slider only by this Description text, so editing the description on the
        /// canvas detaches it.
        /// </summary>
        internal const string Marker = "DaltaLor global preview opacity/v1";

        internal static GH_NumberSlider Find(GH_Document document)
        {
            return document.Objects
                .OfType<GH_NumberSlider>()
                .FirstOrDefault(s => s.Description == Marker);
        }

        internal static void Ensure(GH_Document document)
        {
            var existing = Find(document);
            if (existing != null)
            {
                // Removing before adding keeps exactly one handler attached when Ensure runs
                // repeatedly on the same slider.
                existing.SolutionExpired -= OnSliderExpired;
                existing.SolutionExpired += OnSliderExpired;
                return;
            }
            var origin = StationModuleLayout.FileStartOrigin(document);
            var slider = new GH_NumberSlider
            {
                Name = "Transparenz",
                NickName = "Transparenz",
                Description = Marker
            };
            slider.CreateAttributes();
            slider.Slider.Minimum = 0;
            slider.Slider.Maximum = 1;
            slider.Slider.DecimalPlaces = 2;
            slider.SetSliderValue(0.5M);
            // Pivot and bounds sit 90 units above the layout origin with a 640-wide track.
            slider.Attributes.Pivot = new PointF(origin.X, origin.Y - 90);
            slider.Attributes.Bounds = new RectangleF(origin.X, origin.Y - 90, 640, 24);
            document.AddObject(slider, false, int.MaxValue);
            slider.SolutionExpired += OnSliderExpired;
        }

        private static void OnSliderExpired(IGH_DocumentObject sender, GH_SolutionExpiredEventArgs e)
        {
            // Redraws so opacity changes show at once; with no active Rhino document nothing
            // happens.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Resolves official preview_opacity wiring first; legacy stations without that input use the document slider.
        /// </summary>
        internal static double? Resolve(DaltaLorStationComponent station)
        {
            var local = station.PresentationDefinition?.Inputs
                .FirstOrDefault(p => p.Id == "preview_opacity");
            if (local != null)
            {
                var param = station.Params.Input.FirstOrDefault(p =>
                    ParameterIdentity.TryReadId(p.Description, out var id) && id == local.Id);
                // Takes the first GH_Number across all branches; unwired, non-numeric, NaN or
                // infinite data falls through to the slider, while 1.4 clamps to 1.
                double? value = param?.VolatileData.AllData(true).OfType<GH_Number>()
                    .FirstOrDefault()?.Value;
                if (value is double v && double.IsFinite(v))
                    return Math.Clamp(v, 0, 1);
            }

            var slider = station.OnPingDocument() is { } document ? Find(document) : null;
            if (slider == null)
                return station.UseGlobalPreview ? 0.5 : (double?)null;
            // The slider's range can be edited on the canvas, so a value of 2 still resolves to 1.
            return Math.Clamp((double)slider.CurrentValue, 0, 1);
        }
    }
}
