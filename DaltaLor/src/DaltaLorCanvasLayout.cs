/*
 * Places the small Grasshopper objects that belong to a component on the canvas. Its input-side
 * defaults go in a stack to the left and its labelled output panels in a stack to the right, and
 * their wire display is set to faint or hidden. Each public schedule method runs the matching
 * collect and layout pair, either at once when a canvas plan is being executed or from a later
 * document solution. Positions are taken from final measured bounds, not from pivots. Each move
 * re-runs layout and re-applies any requested size until the visible bounds line up.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using DaltaLor.Core;

namespace DaltaLor;

internal static class DaltaLorCanvasLayout
{
  /// <summary>
  /// Gap between the owner's edge and the attached stack. A layout profile on the owner can
  /// override it.
  /// </summary>
  public const float HorizontalGapToOwner = 70.0f;
  public const float VerticalGap = 24.0f;
  public const float TopOffset = 0.0f;
  /// <summary>
  /// Only right-edge pivots built by BuildPivot get this bias, which lifts output lanes above the
  /// centred position.
  /// </summary>
  public const float OutputTopBias = -45.0f;
  /// <summary>
  /// Allowed difference when comparing bounds, sizes and centring corrections; anything inside it
  /// counts as already aligned.
  /// </summary>
  private const float AlignmentTolerance = 0.1f;
  /// <summary>
  /// Keyed weakly by component, so a pending-layout flag never keeps a deleted component alive.
  /// Each owner gets its own entry, and input and output layouts are tracked in separate tables.
  /// </summary>
  private static readonly ConditionalWeakTable<GH_Component, ScheduledLayoutState> ScheduledLayouts = new();
  private static readonly ConditionalWeakTable<GH_Component, ScheduledLayoutState> ScheduledOutputLayouts = new();

  public static void ScheduleAttachedDefaultsLayout(GH_Component owner, GH_Document document)
  {
    ArgumentNullException.ThrowIfNull(owner);
    ArgumentNullException.ThrowIfNull(document);

    ApplyFaintWireDisplay(owner);
    if (GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
    {
      // Plan execution already runs at the end of a solution. A nested schedule would
      // wait for a later document cycle and could therefore miss the very first drain.
      LayoutAttachedDefaults(owner, CollectOwnedAttachedDefaults(owner));
      return;
    }

    // The flag is read and set under the lock, so repeated requests for one owner fold into a
    // single pending callback.
    var state = ScheduledLayouts.GetOrCreateValue(owner);
    lock (state)
    {
      if (state.IsScheduled)
        return;
      state.IsScheduled = true;
    }

    // If scheduling throws, the flag is cleared and the exception dropped, so a later request can
    // still schedule.
    try
    {
      // Re-collect after Grasshopper has executed solution recalculation. A default
      // source can become orphaned while its owner is being deleted/converted, and
      // placing it then would create a desired canvas change with no supported owner.
      document.ScheduleSolution(1, _ =>
      {
        try
        {
          if (!IsOwnerAttached(owner, document))
            return;
          LayoutAttachedDefaults(owner, CollectOwnedAttachedDefaults(owner));
        }
        finally
        {
          // Cleared in finally so that an early return or a layout exception does not leave the
          // owner blocked from future schedules.
          lock (state)
            state.IsScheduled = false;
        }
      });
    }
    catch
    {
      lock (state) state.IsScheduled = false;
    }
  }

  /// <summary>
  /// Walks every input's sources in input order and keeps only those that pass
  /// IsDaltaLorOwnedInputDefault. StableOrder counts kept items across all inputs, so it is unique
  /// and rising, for example 0,1,2 for two sources on input 0 and one on input 1.
  /// </summary>
  public static IReadOnlyList<AttachedDefaultObject> CollectOwnedAttachedDefaults(GH_Component owner)
  {
    ArgumentNullException.ThrowIfNull(owner);
    var attachedObjects = new List<AttachedDefaultObject>();
    var stableOrder = 0;
    for (var inputIndex = 0; inputIndex < owner.Params.Input.Count; inputIndex++)
    {
      foreach (var input in owner.Params.Input[inputIndex].Sources)
      {
        var documentObject = input as IGH_DocumentObject;
        if (documentObject is null || !IsDaltaLorOwnedInputDefault(owner, input)) continue;
        // Control groups own their UI geometry together with their defaults.
        var documentGroups = owner.OnPingDocument();
        // A null document means no group can own the source, so it is still laid out.
        var owningGroup = documentGroups?.Objects.OfType<GH_Group>().Any(group =>
          group.Description.StartsWith("DaltaLor control-group:", StringComparison.Ordinal)
          && group.ObjectIDs.Contains(documentObject.InstanceGuid)) == true;
        if (owningGroup) continue;
        if (documentObject.Attributes is null) documentObject.CreateAttributes();
        // Only panels with a positive measured size carry a desired size. Other objects get null
        // and keep whatever size their own layout produces.
        SizeF? desiredSize = documentObject is GH_Panel && documentObject.Attributes is { } attributes
          && attributes.Bounds.Width > 0.0f && attributes.Bounds.Height > 0.0f
          ? attributes.Bounds.Size
          : null;
        attachedObjects.Add(new AttachedDefaultObject(documentObject, inputIndex, stableOrder++, desiredSize));
      }
    }

    return attachedObjects;
  }

  /// <summary>
  /// Skipped entirely for a station that has a presentation and for the v3 start component with its
  /// modern UI, so those owners keep their own arrangement.
  /// </summary>
  public static void LayoutAttachedDefaults(GH_Component owner, IReadOnlyList<AttachedDefaultObject> attachedObjects)
  {
    ArgumentNullException.ThrowIfNull(owner);
    ArgumentNullException.ThrowIfNull(attachedObjects);
    if (owner is DaltaLorStationComponent { Presentation: not null }) return;
    if (owner is DaltaLorAgentStartV3Component { ModernStartUi: true }) return;

    if (attachedObjects.Count == 0)
      return;

    if (owner.Attributes is null) owner.CreateAttributes();
    // Forces a fresh layout so ownerBounds reflects the component's current ports, not stale
    // geometry.
    owner.Attributes.ExpireLayout();
    owner.Attributes.PerformLayout();
    var ownerBounds = owner.Attributes.Bounds;

    // Panel creation can expand during its first placement. Normalize the requested
    // width before stacking, then re-measure the whole stack from final bounds.
    var measured = new List<(AttachedDefaultObject Default, RectangleF Bounds)>(attachedObjects.Count);
    foreach (var item in attachedObjects)
      measured.Add((item, MeasureFinalBounds(item)));
    var profile = owner as IDaltaLorAttachedLayoutProfile;
    if (profile is { NormalizeAttachedPanelWidths: true })
      NormalizePanelWidths(measured);
    var measurements = measured
      .Select(pair => new AttachedDefaultMeasurement(pair.Default.InputIndex, pair.Default.StableOrder, pair.Bounds))
      .ToArray();
    // The planner gets plain measurements, and its placements come back keyed by StableOrder. Gap,
    // top offset and centring come from the profile when the owner has one.
    var placements = AttachedDefaultLayoutPlanner.Plan(ownerBounds, measurements,
      profile?.AttachedDefaultsHorizontalGap ?? HorizontalGapToOwner, VerticalGap, TopOffset,
      profile is { CenterAttachedDefaultsVertically: true });
    // ToDictionary throws if two items share a StableOrder, so the list passed in must have unique
    // orders, as CollectOwnedAttachedDefaults produces.
    var byOrder = measured.ToDictionary(pair => pair.Default.StableOrder);
    foreach (var placement in placements)
    {
      var target = byOrder[placement.StableOrder].Default;
      MoveVisibleBoundsTo(target, placement.TargetBounds.Left, placement.TargetBounds.Top);
    }

    // The re-centring runs after the moves because placement can change bounds. It corrects from
    // what actually ended up on the canvas.
    if (profile is { CenterAttachedDefaultsVertically: true })
      CenterFinalMeasuredStackOnOwner(ownerBounds, byOrder.Values.Select(pair => pair.Default).ToArray(), 0.0f);
  }

  public static void ScheduleAttachedOutputPanelsLayout(GH_Component owner, GH_Document document)
  {
    ArgumentNullException.ThrowIfNull(owner);
    ArgumentNullException.ThrowIfNull(document);

    ApplyFaintWireDisplay(owner);
    if (GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
    {
      LayoutAttachedOutputPanels(owner, CollectOwnedOutputPanels(owner));
      return;
    }

    var state = ScheduledOutputLayouts.GetOrCreateValue(owner);
    lock (state)
    {
      if (state.IsScheduled) return;
      state.IsScheduled = true;
    }

    try
    {
      document.ScheduleSolution(1, _ =>
      {
        try
        {
          if (!IsOwnerAttached(owner, document)) return;
          LayoutAttachedOutputPanels(owner, CollectOwnedOutputPanels(owner));
        }
        finally { lock (state) state.IsScheduled = false; }
      });
    }
    catch { lock (state) state.IsScheduled = false; }
  }

  /// <summary>
  /// Keeps a panel only if it is a recipient of one of the owner's outputs, its description has the
  /// DaltaLor prefix, every one of its sources belongs to the owner, and it measures to a positive
  /// size.
  /// </summary>
  public static IReadOnlyList<AttachedOutputPanel> CollectOwnedOutputPanels(GH_Component owner)
  {
    var result = new List<AttachedOutputPanel>();
    var stableOrder = 0;
    for (var outputIndex = 0; outputIndex < owner.Params.Output.Count; outputIndex++)
    {
      foreach (var panel in owner.Params.Output[outputIndex].Recipients.OfType<GH_Panel>())
      {
        var label = panel.Description ?? string.Empty;
        if (!label.StartsWith("DaltaLor ", StringComparison.Ordinal)) continue;
        // A panel also fed by some other component is shared, so it is left where the user put it.
        if (panel.Sources.Any(source => source.Attributes?.GetTopLevel?.DocObject != owner))
          continue;
        if (panel.Attributes is null) panel.CreateAttributes();
        panel.Attributes.ExpireLayout();
        panel.Attributes.PerformLayout();
        var size = panel.Attributes.Bounds.Size;
        if (size.Width <= 0.0f || size.Height <= 0.0f) continue;
        result.Add(new AttachedOutputPanel(panel, outputIndex, stableOrder++, size));
      }
    }
    return result;
  }

  public static void LayoutAttachedOutputPanels(GH_Component owner, IReadOnlyList<AttachedOutputPanel> outputPanels)
  {
    if (owner is DaltaLorStationComponent { Presentation: not null }) return;
    if (owner is DaltaLorAgentStartV3Component { ModernStartUi: true }) return;

    if (outputPanels.Count == 0) return;
    if (owner.Attributes is null) owner.CreateAttributes();
    owner.Attributes.ExpireLayout();
    owner.Attributes.PerformLayout();
    var ownerBounds = owner.Attributes.Bounds;
    var profile = owner as IDaltaLorAttachedLayoutProfile;
    // Sorting by output index, then by order within it, gives a top-to-bottom stack that follows
    // the port order.
    var ordered = outputPanels.OrderBy(item => item.OutputIndex).ThenBy(item => item.StableOrder).ToArray();
    // With the profile flag, every panel takes the widest one's width, for example 180 and 240
    // both become 240. Otherwise commonWidth stays 0 and each panel keeps its measured size.
    var commonWidth = profile is { NormalizeAttachedOutputPanelWidths: true }
      ? ordered.Max(item => item.DesiredSize.Width) : 0;
    var measured = ordered.Select(item =>
    {
      var size = commonWidth > 0 ? new SizeF(commonWidth, item.DesiredSize.Height) : item.DesiredSize;
      var attached = new AttachedDefaultObject(item.Panel, item.OutputIndex, item.StableOrder, size);
      return (Item: attached, Bounds: MeasureFinalBounds(attached));
    }).ToArray();
    // The earlier empty check guarantees at least one item, so the gap count is never negative.
    // For heights 40 and 60 the total is 40 + 60 + 24 = 124.
    var totalHeight = measured.Sum(item => item.Bounds.Height) + (measured.Length - 1) * VerticalGap;
    // Centring example: owner top 100 and height 80 with a total of 124 gives a start of 100 + (80
    // - 124) / 2 = 78.
    var top = profile is { CenterAttachedOutputsVertically: true }
      ? ownerBounds.Top + (ownerBounds.Height - totalHeight) * 0.5f
      : ownerBounds.Top + TopOffset;
    // Without a profile, outputs sit 90 units right of the owner, further out than the 70-unit
    // input gap.
    var right = ownerBounds.Right + (profile?.AttachedOutputsHorizontalGap ?? 90.0f);
    foreach (var panel in measured)
    {
      var bounds = MoveVisibleBoundsTo(panel.Item, right, top);
      // Each next top comes from the previous panel's actual bottom after the move, so height
      // changes during placement do not make panels overlap.
      top = bounds.Bottom + VerticalGap;
    }

    if (profile is { CenterAttachedOutputsVertically: true })
      CenterFinalMeasuredStackOnOwner(ownerBounds, measured.Select(pair => pair.Item).ToArray(), 0.0f);
  }

  /// <summary>
  /// Sets port defaults, then chooses faint or hidden wires for each owned default source. The hide
  /// flag is the presentation's setting, or when there is no presentation, true for any station and
  /// false for other owners.
  /// </summary>
  public static void ApplyFaintWireDisplay(GH_Component owner)
  {
    ArgumentNullException.ThrowIfNull(owner);
    var station = owner as DaltaLorStationComponent;
    var presentation = station?.Presentation;
    StationEndpointDisplay.ApplyPortDefaults(owner, presentation?.HideLocalValueWires ?? station is not null);
    foreach (var input in owner.Params.Input
      .SelectMany(input => input.Sources)
      // Defaults are local documentation, not user data sources. Large panel/toggle fans
      // stay visible on the canvas but do not leave one operational wire per row.
      .Where(source => IsDaltaLorOwnedInputDefault(owner, source)))
    {
      // Station history UI sources are left untouched here, so their wire display is whatever the
      // caller already set. Description is dereferenced without a null check because
      // IsDaltaLorOwnedInputDefault already proved it starts with the DaltaLor prefix.
      if (owner is DaltaLorStationComponent
        && input.Description!.StartsWith(
          $"DaltaLor station-history-ui:{owner.InstanceGuid:D}:", StringComparison.Ordinal)) continue;
      // The conditional covers the whole chain: hidden for the bake relay, for a hidden scene
      // input role, or for a non-geometry station source when the station is not manually managed
      // or its presentation hides local wires or is absent. Every other case is faint.
      input.WireDisplay = input.Description == $"DaltaLor bake-relay:{owner.InstanceGuid:D}"
        || GrasshopperCanvasPlanExecutor.HasHiddenSceneInputRole(owner, input)
        || owner is DaltaLorStationComponent hiddenStation
          // Once v3 chooses complete-declaration display, its GUI pins must stay wired and
          // visible even if a host posture would otherwise hide local default wires.
          && (!hiddenStation.ManualPresentationManaged || (hiddenStation.Presentation?.HideLocalValueWires ?? true))
          && !IsGeometry(input)
        ? GH_ParamWireDisplay.hidden : GH_ParamWireDisplay.faint;
    }
  }

  /// <summary>
  /// Geometry parameters stay faint on stations, so their wires remain visible.
  /// </summary>
  private static bool IsGeometry(IGH_Param parameter) =>
    parameter is Param_Point or Param_Vector or Param_Plane or Param_Curve
      or Param_Surface or Param_Brep or Param_Mesh or Param_Geometry;

  internal sealed record AttachedDefaultObject(IGH_DocumentObject Object, int InputIndex, int StableOrder,
    SizeF? DesiredSize = null);

  internal sealed record AttachedOutputPanel(GH_Panel Panel, int OutputIndex, int StableOrder, SizeF DesiredSize);

  private sealed class ScheduledLayoutState { public bool IsScheduled { get; set; } }

  /// <summary>
  /// With fewer than two positively sized panels there is nothing to match. Otherwise each panel is
  /// re-measured at the widest width and keeps its own requested or measured height.
  /// </summary>
  private static void NormalizePanelWidths(List<(AttachedDefaultObject Default, RectangleF Bounds)> measured)
  {
    // Normalize only panel geometry. Sliders and other value providers retain their
    // own measured width/value presentation; panels are the documentation/control lane.
    var widths = measured.Where(pair => pair.Default.Object is GH_Panel)
      .Select(pair => pair.Bounds.Width).Where(width => width > 0.0f).ToArray();
    if (widths.Length < 2) return;
    var commonWidth = widths.Max();
    for (var index = 0; index < measured.Count; index++)
    {
      var item = measured[index];
      if (item.Default.Object is not GH_Panel) continue;
      var height = item.Default.DesiredSize?.Height ?? item.Bounds.Height;
      var resized = item.Default with
      {
        DesiredSize = new SizeF(commonWidth, height)
      };
      // The list slot is replaced with a copy that carries the new size, so the later placement
      // re-applies the normalized width too.
      measured[index] = (resized, MeasureFinalBounds(resized));
    }
  }

  /// <summary>
  /// Runs two layout passes, each followed by re-applying the requested size, so that a panel's own
  /// sizing cannot overwrite it.
  /// </summary>
  private static RectangleF MeasureFinalBounds(AttachedDefaultObject item)
  {
    if (item.Object.Attributes is null) item.Object.CreateAttributes();
    // GH_Panel normally measures only as it is painted. Expiring before and after a
    // layout pass lets subsequent stack planning see its final width without a drag.
    var attributes = item.Object.Attributes ?? throw new InvalidOperationException("Grasshopper object did not create attributes.");
    attributes.ExpireLayout();
    attributes.PerformLayout();
    ReapplyDesiredSize(attributes, item.DesiredSize);
    attributes.ExpireLayout();
    attributes.PerformLayout();
    ReapplyDesiredSize(attributes, item.DesiredSize);
    return attributes.Bounds;
  }

  /// <summary>
  /// Moves by shifting the pivot by the gap between the visible bounds and the target, because
  /// bounds and pivot need not coincide. After three attempts it returns whatever bounds were
  /// reached, even if they are still outside tolerance.
  /// </summary>
  private static RectangleF MoveVisibleBoundsTo(AttachedDefaultObject item, float targetLeft, float targetTop)
  {
    var attributes = item.Object.Attributes ?? throw new InvalidOperationException("Grasshopper object has no attributes during placement.");
    // Up to three passes correct any drift that a layout pass introduces after the pivot moves.
    for (var attempt = 0; attempt < 3; attempt++)
    {
      var bounds = attributes.Bounds;
      var deltaX = targetLeft - bounds.Left;
      var deltaY = targetTop - bounds.Top;
      if (MathF.Abs(deltaX) <= AlignmentTolerance && MathF.Abs(deltaY) <= AlignmentTolerance) break;
      var pivot = attributes.Pivot;
      attributes.Pivot = new PointF(pivot.X + deltaX, pivot.Y + deltaY);
      attributes.ExpireLayout();
      attributes.PerformLayout();
      ReapplyDesiredSize(attributes, item.DesiredSize);
    }
    return attributes.Bounds;
  }

  /// <summary>
  /// Works on the bounds already on the canvas and ignores items with no size. Every item moves by
  /// the same vertical correction, keeping its left edge and the spacing within the stack.
  /// </summary>
  private static void CenterFinalMeasuredStackOnOwner(
    RectangleF ownerBounds,
    IReadOnlyList<AttachedDefaultObject> items,
    float centerOffset)
  {
    if (items.Count == 0)
      return;

    var measuredItems = items
      .Select(item => (Item: item, Bounds: item.Object.Attributes?.Bounds ?? RectangleF.Empty))
      .Where(pair => pair.Bounds.Width > 0.0f && pair.Bounds.Height > 0.0f)
      .ToArray();
    if (measuredItems.Length == 0)
      return;

    var correction = AttachedDefaultLayoutPlanner.CalculateVerticalCenterCorrection(
      ownerBounds,
      measuredItems.Select(pair => pair.Bounds).ToArray(),
      centerOffset);
    if (MathF.Abs(correction) <= AlignmentTolerance)
      return;
    foreach (var pair in measuredItems)
      MoveVisibleBoundsTo(pair.Item, pair.Bounds.Left, pair.Bounds.Top + correction);
  }

  /// <summary>
  /// A null or non-positive size means no override. Left and top are kept, and only the size
  /// changes when it differs beyond tolerance.
  /// </summary>
  private static void ReapplyDesiredSize(IGH_Attributes attributes, SizeF? desiredSize)
  {
    if (desiredSize is not { Width: > 0.0f, Height: > 0.0f } size) return;
    var bounds = attributes.Bounds;
    if (MathF.Abs(bounds.Width - size.Width) <= AlignmentTolerance
        && MathF.Abs(bounds.Height - size.Height) <= AlignmentTolerance) return;
    attributes.Bounds = new RectangleF(bounds.Left, bounds.Top, size.Width, size.Height);
  }

  /// <summary>
  /// A source with no recipients is never owned. One recipient belonging to another component also
  /// disqualifies it, so shared sources are not moved or rewired.
  /// </summary>
  private static bool IsDaltaLorOwnedInputDefault(GH_Component owner, IGH_Param source)
  {
    // Bake-front sources carry the DaltaLor prefix but are excluded from defaults.
    if ((source.Description ?? string.Empty).StartsWith("DaltaLor bake-front:", StringComparison.Ordinal))
      return false;
    if (!(source.Description ?? string.Empty).StartsWith("DaltaLor ", StringComparison.Ordinal))
      return false;
    return source.Recipients.Count > 0
      && source.Recipients.All(recipient => recipient.Attributes?.GetTopLevel?.DocObject == owner);
  }

  /// <summary>
  /// Compared by reference, so a deleted or replaced owner no longer counts even if an
  /// equal-looking object is present.
  /// </summary>
  private static bool IsOwnerAttached(GH_Component owner, GH_Document document) =>
    document.Objects.Any(candidate => ReferenceEquals(candidate, owner));

  public static PointF BuildOutputPivot(GH_Component owner, int laneIndex, int laneCount, float horizontalGap,
    float verticalSpacing)
  {
    // Output lanes hang off the right edge and receive OutputTopBias.
    return BuildPivot(owner, laneIndex, laneCount, horizontalGap, verticalSpacing, true);
  }

  private static PointF BuildPivot(GH_Component owner, int laneIndex, int laneCount, float horizontalOffset,
    float verticalSpacing, bool useRightEdge)
  {
    // Without attributes the owner is treated as a 120 by 60 box at its pivot, or at the origin
    // when it has no pivot at all.
    owner.Attributes?.PerformLayout();

    var ownerPivot = owner.Attributes?.Pivot ?? PointF.Empty;
    var bounds = owner.Attributes?.Bounds
      ?? new RectangleF(ownerPivot.X, ownerPivot.Y, 120.0f, 60.0f);

    // Lane count is at least 1 and the index is clamped into range. For example, index 5 of 3
    // lanes becomes 2, and a count of 0 acts as 1.
    var clampedLaneCount = Math.Max(1, laneCount);
    var clampedLaneIndex = Math.Clamp(laneIndex, 0, clampedLaneCount - 1);

    // Lanes are spread evenly around the owner's vertical centre. Top 0, height 60, 3 lanes and
    // spacing 30 give startY 0, and lane 2 of an output lands at 60 - 45 = 15.
    var verticalSpan = (clampedLaneCount - 1) * verticalSpacing;
    var startY = bounds.Top + (bounds.Height / 2.0f) - (verticalSpan / 2.0f);

    var anchorX = useRightEdge ? bounds.Right : bounds.Left;
    var topBias = useRightEdge ? OutputTopBias : 0.0f;
    return new PointF(
      anchorX + horizontalOffset,
      startY + (clampedLaneIndex * verticalSpacing) + topBias
    );
  }
}
