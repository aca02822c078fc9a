/*
 * Gives every distinct number slider in the set one shared width. Each slider is first laid out
 * afresh, and the target is the larger of 640 and the widest result. Each slider is then resized,
 * laid out again and checked that the layout kept the width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DaltaLor;

/// <summary>Give all sliders one common width of at least the standard width.</summary>
internal static class StationSliderWidth {
    internal const float StandardWidth = 640f;

    internal static void Normalize(IEnumerable<IGH_DocumentObject> controls) {
        GH_NumberSlider[] sliders = controls.OfType<GH_NumberSlider>().Distinct().ToArray();
        if (sliders.Length == 0) return;
        foreach (GH_NumberSlider slider in sliders) {
            // A locked slider throws during this first loop, before any slider's bounds have been
            // changed.
            if (slider.Locked) throw new InvalidOperationException("LAYOUT_LOCKED: preserve locked slider width.");
            slider.Attributes.ExpireLayout();
            slider.Attributes.PerformLayout();
        }
        // For sliders measuring 500 and 720 the target is 720; for a lone 500 slider it is 640.
        float width = Math.Max(StandardWidth, sliders.Max(s => s.Attributes.Bounds.Width));
        foreach (GH_NumberSlider slider in sliders) {
            RectangleF b = slider.Attributes.Bounds;
            slider.Attributes.Bounds = new RectangleF(b.Left, b.Top, width, b.Height);
            slider.Attributes.ExpireLayout();
            slider.Attributes.PerformLayout();
            // A tolerance of 0.1 absorbs float rounding; any larger change made by the native
            // layout aborts the remaining sliders.
            if (Math.Abs(slider.Attributes.Bounds.Width - width) > 0.1f)
                throw new InvalidOperationException("SLIDER_WIDTH: native layout cannot retain the common width.");
        }
    }
}
