/*
 * Immutable result holding a slot number, a named view name and a receipt path.
 */
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace DaltaLor;

internal sealed record DaltaLorCameraViewHostResult(int Slot, string NamedView, string ReceiptPath);
