/*
 * Captures the active Rhino viewport to a PNG in a render workspace's inputs directory, scores the
 * image, and writes a quality report and a render request for it. The layout overload only
 * resolves the workspace and passes it to the workspace overload, which does the work. Before
 * capturing, it clears both Grasshopper and Rhino selections and can disable Grasshopper preview,
 * so neither shows in the image. A finally block restores the selections and the preview mode even
 * when the capture throws. Analyze samples the pixels and passes summary statistics to the
 * workspace store, which builds the assessment.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using DaltaLor.Core;
using Rhino;

namespace DaltaLor;

/// <summary>
/// Holds the paths of the three files one capture produces, the assessment, and the workspace they
/// were written to.
/// </summary>
internal sealed record RhinoViewportCaptureHostResult(
    string ImagePath,
    string RenderRequestPath,
    string QualityReportPath,
    ViewportCaptureQualityAssessment Quality,
    ViewportRenderWorkspace Workspace);

internal static class RhinoViewportCaptureHostService
{
    internal static RhinoViewportCaptureHostResult Capture(
        GH_Document document,
        ProjectLayout layout,
        string? fileName,
        int width,
        int height,
        bool hideGrasshopperPreview)
    {
        var workspace = ViewportRenderWorkspaceStore.Ensure(layout);
        return Capture(document, workspace, fileName, width, height, hideGrasshopperPreview);
    }

    internal static RhinoViewportCaptureHostResult Capture(
        GH_Document document,
        ViewportRenderWorkspace workspace,
        string? fileName,
        int width,
        int height,
        bool hideGrasshopperPreview)
    {
        var previousPreviewMode = document.PreviewMode;
        // Selection and preview mode are recorded before anything changes, so the finally block
        // can restore them even when no active view is found.
        var selectedDocumentObjects = document.Objects.Where(item => item.Attributes?.Selected ?? false).ToArray();
        var doc = RhinoDoc.ActiveDoc;
        var selectedRhinoObjectIds = Array.Empty<Guid>();
        try
        {
            var view = doc?.Views.ActiveView
                ?? throw new InvalidOperationException("No active Rhino viewport is available.");
            // Sizes are clamped rather than rejected: a request of 100 by 10000 captures at 320 by
            // 8192.
            width = Math.Clamp(width, 320, 8192);
            height = Math.Clamp(height, 240, 8192);
            var safeName = MachineIdentifier.FromDisplayName(fileName, "viewport", 96);
            // A local-time stamp to the second prefixes the sanitized name, so captures with the
            // same display name taken in different seconds get different files.
            var imagePath = Path.Combine(workspace.InputsDirectory, $"{DateTime.Now:yyyyMMdd_HHmmss}_{safeName}.png");
            foreach (var item in selectedDocumentObjects)
            {
                if (item.Attributes is not null)
                {
                    item.Attributes.Selected = false;
                }
            }

            // Rhino selection ids are read just before UnselectAll. If anything throws earlier,
            // the array stays empty and the finally block reselects nothing in Rhino.
            selectedRhinoObjectIds = doc!.Objects.GetSelectedObjects(false, false).Select(item => item.Id).ToArray();
            doc.Objects.UnselectAll();
            if (hideGrasshopperPreview)
            {
                document.PreviewMode = GH_PreviewMode.Disabled;
            }

            // The redraw shows the cleared selection and preview change before the bitmap is
            // taken.
            doc.Views.Redraw();
            using var bitmap = view.CaptureToBitmap(new Size(width, height))
                ?? throw new InvalidOperationException("Rhino returned no viewport image.");
            // Quality is measured on the in-memory bitmap; the report and the request both refer
            // to the saved image path.
            var quality = Analyze(bitmap);
            bitmap.Save(imagePath, ImageFormat.Png);
            var qualityReportPath = ViewportRenderWorkspaceStore.WriteCaptureQualityReport(workspace, imagePath, quality);
            var requestPath = ViewportRenderWorkspaceStore.CreateRequest(workspace, imagePath);
            return new RhinoViewportCaptureHostResult(imagePath, requestPath, qualityReportPath, quality, workspace);
        }
        finally
        {
            document.PreviewMode = previousPreviewMode;
            foreach (var item in selectedDocumentObjects)
            {
                if (item.Attributes is not null)
                {
                    item.Attributes.Selected = true;
                }
            }
            if (doc is not null && selectedRhinoObjectIds.Length > 0)
            {
                doc.Objects.Select(selectedRhinoObjectIds);
            }
            // A last redraw shows the restored selection and preview mode.
            doc?.Views.Redraw();
        }
    }

    /// <summary>
    /// Converts to 24-bit RGB so each pixel is three bytes in blue, green, red order. It then
    /// samples a grid and reports the standard deviation of luma, the share of red-dominant
    /// samples, and the share of horizontal sample pairs whose luma differs by more than 18.
    /// </summary>
    private static ViewportCaptureQualityAssessment Analyze(Bitmap bitmap)
    {
        using var normalized = bitmap.PixelFormat == PixelFormat.Format24bppRgb
            ? (Bitmap)bitmap.Clone()
            : bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), PixelFormat.Format24bppRgb);
        var data = normalized.LockBits(
            new Rectangle(0, 0, normalized.Width, normalized.Height),
            ImageLockMode.ReadOnly,
            PixelFormat.Format24bppRgb);
        try
        {
            // Keeps roughly 120000 samples or somewhat more. For 1920x1080, sqrt(2073600 / 120000)
            // is about 4.16, giving a step of 4 and 480 × 270 = 129600 samples. For 320x240 the
            // root is 0.8, so the step is 1.
            var step = Math.Max(1, (int)Math.Floor(Math.Sqrt((normalized.Width * (double)normalized.Height) / 120000.0)));
            // Stride can be negative for bottom-up bitmaps, so the buffer uses its absolute value
            // while y * Stride still walks rows from Scan0.
            var row = new byte[Math.Abs(data.Stride)];
            var sampled = 0;
            var colorful = 0;
            var right = 0;
            var compared = 0;
            var sumLuma = 0.0;
            var sumLumaSquared = 0.0;
            for (var y = 0; y < normalized.Height; y += step)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                // Resetting per row means neighbour comparisons never pair the end of one row with
                // the start of the next.
                double? previous = null;
                for (var x = 0; x < normalized.Width; x += step)
                {
                    var offset = x * 3;
                    var blue = row[offset];
                    var green = row[offset + 1];
                    var red = row[offset + 2];
                    var luma = (0.2126 * red) + (0.7152 * green) + (0.0722 * blue);
                    sampled++;
                    sumLuma += luma;
                    sumLumaSquared += luma * luma;
                    // Counts red-dominant pixels: (200, 100, 100) passes because 200 exceeds 135,
                    // while (200, 160, 100) fails on green.
                    if (red > 100 && red > green * 1.35 && red > blue * 1.35)
                    {
                        colorful++;
                    }
                    if (previous.HasValue)
                    {
                        compared++;
                        if (Math.Abs(luma - previous.Value) > 18.0)
                        {
                            right++;
                        }
                    }
                    previous = luma;
                }
            }
            var mean = sampled == 0 ? 0.0 : sumLuma / sampled;
            // Uses E[x²] − mean². The clamp at zero absorbs a tiny negative result from
            // floating-point rounding on flat images.
            var variance = sampled == 0 ? 0.0 : Math.Max(0.0, (sumLumaSquared / sampled) - (mean * mean));
            return ViewportRenderWorkspaceStore.AssessCaptureQuality(
                normalized.Width,
                normalized.Height,
                sampled,
                Math.Sqrt(variance),
                sampled == 0 ? 0.0 : colorful / (double)sampled,
                compared == 0 ? 0.0 : right / (double)compared);
        }
        finally
        {
            normalized.UnlockBits(data);
        }
    }
}
