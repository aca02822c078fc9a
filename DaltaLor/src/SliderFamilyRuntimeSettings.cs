/*
 * Holds one static settable IncludePanels flag, which starts as true.
 */
using System.Windows.Forms;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Rhino;

namespace DaltaLor;

internal static class SliderFamilyRuntimeSettings
{
    public static bool IncludePanels { get; set; } = true;
}
