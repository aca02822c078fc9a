using System.Drawing;

namespace DaltaLor.Core;

/// <summary>One public default attached to the currently selected data owner.</summary>
public sealed record AttachedDefaultPlacement(
    int InputIndex,
    int StableOrder,
    RectangleF OriginalBounds,
    PointF PivotDelta,
    RectangleF TargetBounds);

/// <summary>
/// Compact prospective padlock slots are not Canvas occupancy. They collapse toward the selected
/// owner's pivot and occupy one uniform, gap-separated vertical lane. The caller only names public
/// scalar defaults; control internals, layouts, ports, and workflow state stay outside this pure
/// planner. Measured bounds may describe only not-yet-created anchor cards, so callers validate
/// that the requested family is new before applying this formula.
/// </summary>
public static class AttachedDefaultLayoutPlanner
{
    /// <summary>
    /// The column's right edge sits this far left of the owner, measured from the widest item so
    /// every item shares one x.
    /// </summary>
    public const float DefaultHorizontalGapToOwner = 70f;
    public const float DefaultVerticalGap = 24f;
    public const float DefaultTopOffset = 0f;

    public static IReadOnlyList<AttachedDefaultPlacement> Plan(
        RectangleF ownerBounds,
        IReadOnlyList<AttachedDefaultMeasurement> measurements,
        float horizontalGapToOwner = DefaultHorizontalGapToOwner,
        float verticalGap = DefaultVerticalGap,
        float topOffset = DefaultTopOffset,
        bool centerVerticallyOnOwner = false)
    {
        ArgumentNullException.ThrowIfNull(measurements);
        if (horizontalGapToOwner < 0f) throw new ArgumentOutOfRangeException(nameof(horizontalGapToOwner));
        if (verticalGap < 0f) throw new ArgumentOutOfRangeException(nameof(verticalGap));
        // Empty input yields no placements, so the Max and Sum below never run on an empty
        // sequence.
        if (measurements.Count == 0) return Array.Empty<AttachedDefaultPlacement>();
        if (measurements.Any(item => item.Bounds.Width <= 0f || item.Bounds.Height <= 0f))
            throw new ArgumentException("Every attached default must have positive measured bounds.", nameof(measurements));

        // Items are sorted by input index, with stable order breaking ties, so equal indices keep
        // a repeatable sequence.
        var ordered = measurements.OrderBy(item => item.InputIndex).ThenBy(item => item.StableOrder).ToArray();
        var maximumWidth = ordered.Max(item => item.Bounds.Width);
        // Example: owner left 500, gap 70, widest 120 gives x = 310, so the widest item ends
        // exactly 70 left of the owner.
        float x = ownerBounds.Left - horizontalGapToOwner - maximumWidth;
        // Gaps fall only between items: heights 40 and 60 with gap 24 give 124.
        var totalHeight = ordered.Sum(item => item.Bounds.Height) + (ordered.Length - 1) * verticalGap;
        // Centering example: owner top 0, height 200, total 124 gives y = 38 before topOffset is
        // added.
        float y = centerVerticallyOnOwner
            ? ownerBounds.Top + (ownerBounds.Height - totalHeight) / 2f + topOffset
            : ownerBounds.Top + topOffset;

        var placements = new List<AttachedDefaultPlacement>(ordered.Length);
        foreach (var item in ordered)
        {
            var target = new RectangleF(x, y, item.Bounds.Width, item.Bounds.Height);
            placements.Add(new AttachedDefaultPlacement(
                item.InputIndex,
                item.StableOrder,
                item.Bounds,
                new PointF(target.Left - item.Bounds.Left, target.Top - item.Bounds.Top),
                target));
            // The next item starts one gap below this item's bottom, so spacing stays uniform.
            y = target.Bottom + verticalGap;
        }

        return placements;
    }

    /// <summary>
    /// Returns the vertical translation that centers already-placed sibling defaults on
    /// the owner's pivot without changing the x column or any pairwise gap. Callers are
    /// expected to reject non-first attachment families before applying the correction.
    /// </summary>
    /// <param name="centerOffset">Lets the caller compensate for measured text/padlock slack when
    /// the physical pad centers, rather than the whole measured ensemble bounds, require centering.</param>
    public static float CalculateVerticalCenterCorrection(
        RectangleF ownerBounds,
        IReadOnlyList<RectangleF> finalBounds,
        float centerOffset = 0f)
    {
        ArgumentNullException.ThrowIfNull(finalBounds);
        // With nothing placed, no correction is needed.
        if (finalBounds.Count == 0) return 0f;
        if (finalBounds.Any(bounds => bounds.Width <= 0f || bounds.Height <= 0f))
            throw new ArgumentException("Every final bound must have positive dimensions.", nameof(finalBounds));
        var top = finalBounds.Min(bounds => bounds.Top);
        var bottom = finalBounds.Max(bounds => bounds.Bottom);
        var ensembleCenter = (top + bottom) / 2f;
        // A positive result moves the ensemble down. Example: owner top 0, height 200, extents
        // 10..110 give 100 - 60 = 40.
        return ownerBounds.Top + ownerBounds.Height / 2f + centerOffset - ensembleCenter;
    }
}
