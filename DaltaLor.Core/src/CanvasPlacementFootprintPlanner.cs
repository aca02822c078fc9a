using System.Drawing;

namespace DaltaLor.Core;

/// <summary>
/// Conservative occupied-rectangle arithmetic for adding one already-measured Canvas node.
/// Only measured boundaries are considered; individual node types are not interpreted.
/// </summary>
public static class CanvasPlacementFootprintPlanner
{
    public const float HorizontalGutter = 234f;
    public const float VerticalGutter = 156f;
    private const float StandardStationLeftReserve = 340f;
    private const float StandardStationRightReserve = 480f;
    private const float StandardStationBottomReserve = 230f;
    private const float GenericDaltaLorLeftReserve = 460f;
    private const float GenericDaltaLorTopReserve = 260f;
    private const float GenericDaltaLorRightReserve = 640f;
    private const float GenericDaltaLorBottomReserve = 360f;

    /// <summary>
    /// Standard Stations own host-drawn run, completion, edit-intent, and review satellites outside
    /// their physical component boundary. Their measured footprint therefore includes generous
    /// left/right reservations, while their visible top edge remains the compact lane anchor.
    /// </summary>
    public static RectangleF ReserveDaltaLorComponent(RectangleF visibleBounds, bool isStandardStation)
    {
        // Empty or negative bounds come back unchanged, with no reserve added.
        if (visibleBounds.Width <= 0f || visibleBounds.Height <= 0f) return visibleBounds;
        if (!isStandardStation)
            return RectangleF.FromLTRB(
                visibleBounds.Left - GenericDaltaLorLeftReserve,
                visibleBounds.Top - GenericDaltaLorTopReserve,
                visibleBounds.Right + GenericDaltaLorRightReserve,
                visibleBounds.Bottom + GenericDaltaLorBottomReserve);

        // The top edge is not extended, so the visible top stays the lane anchor while left, right
        // and bottom get reserves.
        return RectangleF.FromLTRB(
            visibleBounds.Left - StandardStationLeftReserve,
            visibleBounds.Top,
            visibleBounds.Right + StandardStationRightReserve,
            visibleBounds.Bottom + StandardStationBottomReserve);
    }

    public static bool IntersectsWithClearance(RectangleF first, RectangleF second)
    {
        // Each side is inflated by half the gutter, so two rectangles count as clear only when 234
        // apart horizontally and 156 apart vertically.
        return Inflate(first, HorizontalGutter / 2, VerticalGutter / 2)
            .IntersectsWith(Inflate(second, HorizontalGutter / 2, VerticalGutter / 2));
    }

    /// <summary>
    /// Finds one common horizontal shift for a moved selection without changing its arrangement.
    /// The shift is the union's next right clearance, so every selected member still has the
    /// configured horizontal gutter and their pairwise offsets remain the user's own arrangement.
    /// </summary>
    public static SizeF FindMoveBundleTranslationInHorizontalLane(
        IReadOnlyList<RectangleF> requestedMembers,
        IReadOnlyCollection<RectangleF> occupied)
    {
        ArgumentNullException.ThrowIfNull(requestedMembers);
        ArgumentNullException.ThrowIfNull(occupied);
        var members = requestedMembers.Where(IsUsable).ToArray();
        // When no member has positive size, a zero shift is returned.
        if (members.Length == 0) return SizeF.Empty;
        var union = RectangleF.FromLTRB(
            members.Min(bounds => bounds.Left),
            members.Min(bounds => bounds.Top),
            members.Max(bounds => bounds.Right),
            members.Max(bounds => bounds.Bottom));
        // The whole union is moved as one block, so every member gets the same shift and their
        // spacing is kept.
        var shifted = FindNextFreePlacementInHorizontalLane(union, occupied);
        return new SizeF(shifted.Left - union.Left, shifted.Top - union.Top);
    }

    /// <summary>
    /// Arrange already-measured Stations and satellites in ascending workflow order. All members
    /// share the first member's top boundary and are laid out left to right from its left edge,
    /// separated by the horizontal gutter.
    /// </summary>
    public static IReadOnlyList<RectangleF> ArrangeCompactLanes(
        IReadOnlyList<RectangleF> ordered,
        int maximumPerRow = 6)
    {
        ArgumentNullException.ThrowIfNull(ordered);
        if (maximumPerRow < 1) throw new ArgumentOutOfRangeException(nameof(maximumPerRow));
        if (ordered.Count == 0) return Array.Empty<RectangleF>();

        // Rows are not wrapped: maximumPerRow is only validated, and every member is placed on the
        // first member's top.
        var left = ordered[0].Left;
        var top = ordered[0].Top;
        var x = left;
        var result = new List<RectangleF>(ordered.Count);
        for (var index = 0; index < ordered.Count; index++)
        {
            var source = ordered[index];
            var target = new RectangleF(x, top, source.Width, source.Height);
            result.Add(target);
            x = target.Right + HorizontalGutter;
        }
        return result;
    }

    /// <summary>
    /// Shift requested rightward until it clears the actual footprints. A conservative rightward
    /// move preserves that lane and lets the user continue moving the node to find their intended
    /// empty location.
    /// </summary>
    public static RectangleF FindNextFreePlacementInHorizontalLane(
        RectangleF requested,
        IReadOnlyCollection<RectangleF> occupied)
    {
        // With no occupants, or an empty requested size, the request is returned as is.
        if (requested.Width <= 0 || requested.Height <= 0 || occupied.Count == 0) return requested;
        RectangleF candidate = requested;

        // Each pass jumps past at least one colliding occupant, so count + 1 passes are enough
        // unless progress stalls.
        for (var iteration = 0; iteration <= occupied.Count; iteration++)
        {
            var colliding = occupied
                .Where(IsUsable)
                .Where(bounds => IntersectsWithClearance(bounds, candidate))
                .ToArray();
            if (colliding.Length == 0) return candidate;
            // The candidate jumps a full gutter right of the rightmost collider, clearing that
            // collider's inflated span.
            var nextX = colliding.Max(bounds => bounds.Right) + HorizontalGutter;
            // If the jump would not move right, it can never succeed, so the search stops and
            // throws.
            if (nextX <= candidate.Left) break;
            candidate.X = nextX;
        }

        throw new InvalidOperationException(
            "No collision-free horizontal Canvas placement could be derived from the current footprints.");
    }

    public static RectangleF FindNearestFreePlacement(
        RectangleF requested,
        IReadOnlyCollection<RectangleF> occupied)
    {
        if (requested.Width <= 0 || requested.Height <= 0 || occupied.Count == 0) return requested;

        // Candidate rows are the requested top plus the rows that sit one gutter above or below
        // each occupant.
        var rowAnchors = new HashSet<float> { requested.Top };
        foreach (var bounds in occupied.Where(IsUsable))
        {
            rowAnchors.Add(bounds.Top - requested.Height - VerticalGutter);
            rowAnchors.Add(bounds.Bottom + VerticalGutter);
        }

        RectangleF? best = null;
        var bestScore = double.MaxValue;
        foreach (var y in rowAnchors)
        {
            var candidate = new RectangleF(requested.Left, y, requested.Width, requested.Height);
            // Within each row the same rightward jump is used as in the horizontal-lane search.
            for (var iteration = 0; iteration <= occupied.Count; iteration++)
            {
                var colliding = occupied
                    .Where(IsUsable)
                    .Where(bounds => IntersectsWithClearance(bounds, candidate))
                    .ToArray();
                if (colliding.Length == 0) break;
                var nextX = colliding.Max(bounds => bounds.Right) + HorizontalGutter;
                if (nextX <= candidate.Left) break;
                candidate.X = nextX;
            }

            // A row can stop early while still colliding, so it is checked again here and skipped
            // if not clear.
            if (occupied.Where(IsUsable).Any(bounds => IntersectsWithClearance(bounds, candidate))) continue;
            var deltaX = candidate.Left - requested.Left;
            var deltaY = candidate.Top - requested.Top;
            // Vertical movement is weighted 1.5 times, so a same-row shift wins over an equal
            // vertical one.
            var score = deltaX * deltaX + deltaY * deltaY * 1.5;
            // On an equal score the row found first is kept, and HashSet iteration order decides
            // between ties.
            if (score >= bestScore) continue;
            best = candidate;
            bestScore = score;
        }

        return best ?? throw new InvalidOperationException(
            "No collision-free Canvas placement could be derived from the current footprints.");
    }

    private static bool IsUsable(RectangleF bounds) => bounds.Width > 0 && bounds.Height > 0;

    private static RectangleF Inflate(RectangleF bounds, float horizontal, float vertical)
    {
        // RectangleF is a struct, so the caller's copy is left unchanged.
        bounds.Inflate(horizontal, vertical);
        return bounds;
    }
}
