using System.Drawing;

namespace DaltaLor.Core;

/// <summary>
/// Moves a bundle whose companions re-measure themselves after a move: the shared shift is taken
/// from fresh measurements each pass until the bundle clears every occupied footprint.
/// </summary>
public static class MeasuredBundlePlacement
{
    private const int MaximumPasses = 8;

    /// <summary>Returns true when the bundle had to move.</summary>
    public static bool Place(Func<IReadOnlyList<RectangleF>> measure, Action<SizeF> move, IReadOnlyCollection<RectangleF> occupied)
    {
        ArgumentNullException.ThrowIfNull(measure);
        ArgumentNullException.ThrowIfNull(move);
        var moved = false;
        for (var pass = 0; pass < MaximumPasses; pass++)
        {
            var shift = CanvasPlacementFootprintPlanner.FindMoveBundleTranslationInHorizontalLane(measure(), occupied);
            // Shifts within 0.1 canvas units count as none, as in the executor's own checks.
            if (Math.Abs(shift.Width) <= 0.1f && Math.Abs(shift.Height) <= 0.1f) return moved;
            move(shift);
            moved = true;
        }
        throw new InvalidOperationException("The measured Canvas bundle did not settle on a collision-free target.");
    }
}
