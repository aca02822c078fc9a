/*
 * Rules for placing station control groups: mapping saved layout modes, finding a single owning
 * station, and stacking a measured group below blocks already placed, within a bounded zone.
 */
using System.Drawing;

namespace DaltaLor.Core;

public static class StationControlLayoutPolicy
{
    public const StationControlLayoutMode Default = StationControlLayoutMode.MainAndStation;

    public static bool Above(StationControlLayoutMode mode) =>
        mode is StationControlLayoutMode.AboveStation or
            StationControlLayoutMode.MainAndStation;

    /// <summary>
    /// Saved values 0, 2 and 3 map to modes; null, 1 and any other value fall back to FileStart.
    /// </summary>
    public static StationControlLayoutMode FromSavedValue(int? value) => value switch
    {
        0 => StationControlLayoutMode.BelowStation,
        2 => StationControlLayoutMode.AboveStation,
        3 => StationControlLayoutMode.MainAndStation,
        _ => StationControlLayoutMode.FileStart
    };

    /// <summary>
    /// Returns the id only when every id names one station, ignoring case: ["a","A"] gives "a",
    /// while none or two different ids give "". Take(2) stops reading after a second distinct id.
    /// </summary>
    public static string Owner(IEnumerable<string> stationIds)
    {
        var owners = stationIds.Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToArray();
        return owners.Length == 1 ? owners[0] : "";
    }

    public static RectangleF PlaceColumn(
        PointF origin,
        SizeF size,
        IReadOnlyList<RectangleF> occupied)
    {
        // Non-finite, non-positive or oversized bounds are rejected before any placement is tried.
        if (!float.IsFinite(origin.X) || !float.IsFinite(origin.Y) ||
            !float.IsFinite(size.Width) || !float.IsFinite(size.Height) ||
            size.Width <= 0 || size.Width > ControlGroupLayoutPlanner.ZoneWidth ||
            size.Height <= 0 || size.Height > ControlGroupLayoutPlanner.MaximumZoneHeight)
        {
            throw new InvalidOperationException("CONTROL_GROUP_SIZE: invalid measured group bounds.");
        }

        var top = origin.Y;
        // Blocks are visited by top edge, and each overlap pushes the column below that block plus
        // GroupGap.
        foreach (var block in occupied.OrderBy(block => block.Top))
        {
            if (ControlGroupLayoutPlanner.Overlaps(
                    new RectangleF(origin.X, top, size.Width, size.Height), block))
            {
                top = Math.Max(top, block.Bottom + ControlGroupLayoutPlanner.GroupGap);
            }
        }

        var result = new RectangleF(origin.X, top, size.Width, size.Height);
        // A final pass re-checks every block, because pushing down can reach a block already
        // visited. Together with the zone-height bound, this throws instead of moving existing
        // objects.
        if (result.Bottom > origin.Y + ControlGroupLayoutPlanner.MaximumZoneHeight ||
            occupied.Any(block => ControlGroupLayoutPlanner.Overlaps(result, block)))
        {
            throw new InvalidOperationException("CONTROL_ZONE_FULL: preserve existing objects; request a layout decision.");
        }

        return result;
    }
}
