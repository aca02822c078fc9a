/*
 * Subclasses the full-station host transaction adapter, forwarding component, active station and
 * source fingerprint to the base unchanged.
 */
using DaltaLor.Core;
using Grasshopper.Kernel;

namespace DaltaLor;

internal sealed class GrasshopperFullStationHostTransactionTestAdapter : GrasshopperFullStationHostTransactionAdapter
{
    /// <summary>
    /// Supplies null for undoRedoCompleted, so no completion callback reaches the base.
    /// </summary>
    internal GrasshopperFullStationHostTransactionTestAdapter(
        GH_Component component,
        ParsedStation activeStation,
        string sourceFingerprint)
        : base(component, activeStation, sourceFingerprint, undoRedoCompleted: null)
    {
    }
}
