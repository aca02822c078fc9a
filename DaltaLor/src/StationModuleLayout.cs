/*
 * Lays out the Grasshopper canvas objects generated for station components. Generated panels,
 * titles, control groups, navigation and containers are tagged with description markers that carry
 * the owning station's GUID, and ownership is read back from those markers. Prepare and Apply must
 * run inside the active canvas plan transaction. Apply validates options, creates or removes
 * titles and panels, regroups loose controls and builds tiered control views. It then places each
 * station in dependency order against a growing list of reserved rectangles, and many checks throw
 * InvalidOperationException instead of changing objects a user has altered, so the transaction can
 * roll back.
 */
using System.Drawing;
using DaltaLor.Core;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;

namespace DaltaLor;

/// <summary>
/// Stateless helpers. Every method reads the document's current objects, so results depend on the
/// descriptions and groupings present at call time.
/// </summary>
internal static class StationModuleLayout
{
    /// <summary>
    /// Description prefixes written on generated objects. Each is followed by the owning station
    /// GUID in "D" format and, for some, a further ':'-separated role, which Identity parses back.
    /// </summary>
    internal const string PanelMarker = "DaltaLor station-panel:";
    internal const string GroupMarker = "DaltaLor control-group:";
    internal const string StateGroupMarker = "DaltaLor station-state-group:";
    internal const string TitleMarker = "DaltaLor station-title:";
    internal const string TitleGroupMarker = "DaltaLor station-title-group:";
    internal const string NavigationMarker = "DaltaLor station-nav:";
    /// <summary>
    /// Control groups whose description ends with this suffix are never adopted by FindGroups, so
    /// they stay shared across stations.
    /// </summary>
    internal const string SharedGroupSuffix = ":scope:shared";
    /// <summary>
    /// Vertical distance between offset lanes, and also the extra row shift Apply adds when any
    /// station uses Offset flow.
    /// </summary>
    private const float OffsetSpan = 1000;

    /// <summary>
    /// A control counts as bound in any of three ways: its description carries the legacy auto-ui
    /// prefix for this station; a definition input names its GUID as ProjectSource ControlId
    /// (case-insensitive); or it is the top-level owner of a direct source of a station input, or
    /// of a source one step further upstream. The last case covers a single intermediate parameter
    /// between the control and the station.
    /// </summary>
    internal static bool IsBoundModelControl(GH_Component station, StationDefinition definition,
        IGH_DocumentObject control)
    {
        var legacyPrefix = $"DaltaLor auto-ui:{station.InstanceGuid:D}:";
        return control.Description.StartsWith(legacyPrefix, StringComparison.Ordinal)
            || definition.Inputs.Any(input => string.Equals(
                input.ProjectSource?.ControlId, control.InstanceGuid.ToString("D"),
                StringComparison.OrdinalIgnoreCase))
            || station.Params.Input.Any(input => input.Sources.Concat(input.Sources.SelectMany(source => source.Sources))
                .Any(source => ReferenceEquals(source.Attributes.GetTopLevel.DocObject, control)));
    }

    /// <summary>
    /// Only in MainAndStation mode, and only when the stacked group heights (each plus 36 spacing)
    /// exceed 420, are the secondary-tier groups split out for the extra-controls area. Example:
    /// three groups 120 high give 3 × 156 = 468, so the secondary ones overflow.
    /// </summary>
    private static GH_Group[] OverflowGroups(IReadOnlyList<GH_Group> groups, StationPresentationOptions options)
        => options.Controls != StationControlLayoutMode.MainAndStation || groups.Sum(g => Bounds(g).Height + 36) <= 420
            ? Array.Empty<GH_Group>()
            : groups.Where(g => g.Description.Contains(":tier:secondary:", StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// Packs the group sizes with the Core planner and returns the size of the union of the packed
    /// rectangles. With no groups the result is SizeF.Empty, because Aggregate cannot run on an
    /// empty list.
    /// </summary>
    private static SizeF ControlArea(IReadOnlyList<GH_Group> groups)
    {
        var rectangles = StationModuleLayoutPlanner.ControlGroups(groups.Select(g => Bounds(g).Size).ToArray());
        return rectangles.Count == 0 ? SizeF.Empty : rectangles.Aggregate(RectangleF.Union).Size;
    }

    /// <summary>
    /// Uses the presentation of the single agent start component. With none it falls back to legacy
    /// options in FileStart mode, and Single throws when the document holds more than one start
    /// component.
    /// </summary>
    internal static StationPresentationOptions DocumentOptions(GH_Document document)
        => document.Objects.OfType<DaltaLorAgentStartV3Component>()
            .Select(start => start.Presentation)
            .DefaultIfEmpty(StationPresentationOptions.Legacy(false, StationControlLayoutMode.FileStart))
            .Single();

    /// <summary>
    /// Returns the owning station GUID and role encoded in an object's description, or (null, null)
    /// when the object is not managed.
    /// </summary>
    internal static (string Id, string Role) Identity(IGH_DocumentObject item)
    {
        var description = item.Description ?? "";
        // Linked-control views are owned only when the segment after the GUID is "local". Front
        // views ("…:front:…") resolve to no owner, so Members and FindGroups never pick them up
        // through identity.
        if (description.StartsWith("DaltaLor linked-control:", StringComparison.Ordinal))
        {
            var linked = description["DaltaLor linked-control:".Length..].Split(':');
            return linked.Length >= 2 && linked[1] == "local" && Guid.TryParse(linked[0], out var linkedId)
                ? (linkedId.ToString("D"), "linked-control") : (null, null);
        }
        // Prefixes are tried in order, and a matching prefix whose first segment is not a GUID
        // falls through to the next. Title, title-group and state-group get fixed roles; the
        // others use the second segment. For example, "…station-panel:<id>:code" gives "code", and
        // a bare GUID such as the legacy guidance panel gives "guide".
        foreach (var prefix in new[] { PanelMarker, "DaltaLor station-container:", TitleMarker, NavigationMarker, StateGroupMarker, TitleGroupMarker, "DaltaLor auto-ui:", "DaltaLor station-history-ui:", "DaltaLor guidance-ui:" })
        {
            if (!description.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var parts = description[prefix.Length..].Split(':');
            if (Guid.TryParse(parts[0], out var id)) return (id.ToString("D"), prefix == TitleMarker ? "title" : prefix == TitleGroupMarker ? "title-group" : prefix == StateGroupMarker ? "state-group" : parts.Length > 1 ? parts[1] : "guide");
        }
        // Control groups and their title scribbles end with ":owner:<station>", after the title
        // GUID and any ":tier:…" segment. The 7 skipped characters are ":owner:", and the rest
        // must parse as a GUID.
        var ownerIndex = description.IndexOf(":owner:", StringComparison.Ordinal);
        return description.StartsWith(GroupMarker, StringComparison.Ordinal) && ownerIndex >= 0
                && Guid.TryParse(description[(ownerIndex + 7)..], out var owner)
            ? (owner.ToString("D"), item is GH_Group ? "control-group" : "control-title") : (null, null);
    }

    /// <summary>
    /// Creates, keeps, recreates or deletes the guide and code panels fed by the station's
    /// presentation outputs, one panel per role.
    /// </summary>
    internal static void EnsurePanels(GH_Document document, DaltaLorStationComponent station)
    {
        var options = station.Presentation;
        if (options is null) return;
        // Each tuple holds a role, its enabled flag, an output index and a label. An index outside
        // the output list skips that role silently.
        var generated = new[] {
            ("guide", options.Guide, station.PresentationGuideIndex, "Guide"),
            ("code", options.Code, station.PresentationCodeIndex, "Running station.md / code")
        };
        foreach (var (role, enabled, index, label) in generated)
        {
            if (index < 0 || index >= station.Params.Output.Count) continue;
            var output = station.Params.Output[index];
            // The legacy guidance-ui description is accepted as an owned guide panel, so older
            // documents are taken over instead of getting a duplicate panel.
            var owned = document.Objects.OfType<GH_Panel>().Where(panel =>
                panel.Description == $"{PanelMarker}{station.InstanceGuid:D}:{role}"
                || (role == "guide" && panel.Description == $"DaltaLor guidance-ui:{station.InstanceGuid:D}")).ToArray();
            // Every owned panel must still read exactly the station output, feed nothing
            // downstream and be unlocked. This is checked before deletion too, so a user-modified
            // panel is never removed or replaced.
            foreach (var panel in owned)
                if (panel.SourceCount != 1 || !ReferenceEquals(panel.Sources[0], output)
                    || panel.Recipients.Count != 0 || panel.Locked)
                    throw new InvalidOperationException("LAYOUT_PANEL_OWNERSHIP: a managed panel was rewired/locked or is used downstream; preserve it.");
            // A disabled role deletes all of its owned panels.
            if (!enabled) { foreach (var panel in owned) document.RemoveObject(panel, false); continue; }
            // More than one owned panel for an enabled role stops for manual inspection.
            if (owned.Length > 1) throw new InvalidOperationException("LAYOUT_PANEL_OWNERSHIP: duplicate owned panels require human inspection.");
            var rich = options.RichPanels;
            // A panel whose kind (rich text panel or plain GH_Panel) no longer matches RichPanels
            // is deleted and rebuilt below.
            if (owned.Length == 1 && owned[0] is DaltaLorStationTextPanel != rich) { document.RemoveObject(owned[0], false); owned = Array.Empty<GH_Panel>(); }
            // A kept panel only has its reading-comment setting and hidden wire refreshed; Apply
            // sets its position later.
            if (owned.Length != 0) { if (owned[0] is DaltaLorStationTextPanel existing) existing.SetReadingComments(options.CodeComments); owned[0].WireDisplay = GH_ParamWireDisplay.hidden; continue; }
            GH_Panel created = rich
                ? new DaltaLorStationTextPanel(role == "guide" ? DaltaLorStationTextKind.Guide : DaltaLorStationTextKind.Code, role == "guide" ? "Guide — " + StationModuleLayoutPlanner.DisplayTitle(station.NickName) : "Code — " + StationModuleLayoutPlanner.DisplayTitle(station.NickName))
                : new GH_Panel();
            created.Name = label + " — " + station.NickName;
            if (created is DaltaLorStationTextPanel textPanel) textPanel.SetReadingComments(options.CodeComments);
            created.NickName = label + " — " + station.NickName;
            created.Description = $"{PanelMarker}{station.InstanceGuid:D}:{role}";
            created.WireDisplay = GH_ParamWireDisplay.hidden;
            created.CreateAttributes();
            // Initial bounds are 380 wide by PanelHeight at the station pivot; Apply later moves
            // the panel to its planned box.
            created.Attributes.Bounds = new RectangleF(station.Attributes.Pivot, new SizeF(380, options.PanelHeight));
            if (!document.AddObject(created, false)) throw new InvalidOperationException("Cannot create owned Station panel.");
            created.AddSource(output);
            // When the station has already computed, the new panel collects and computes at once
            // instead of staying empty until the next solution.
            if (station.Phase == GH_SolutionPhase.Computed) { created.CollectData(); created.ComputeData(); }
        }
    }

    /// <summary>
    /// Runs the relay and container steps that Apply skips for a fresh layout. The station set
    /// forms the scope in which containers feeding other listed stations may be removed.
    /// </summary>
    internal static void Prepare(GH_Document document, IReadOnlyList<DaltaLorStationComponent> stations)
    {
        if (!GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
            throw new InvalidOperationException("LAYOUT_TRANSACTION: preparation requires the Canvas transaction.");
        var scope = stations.Select(station => station.InstanceGuid).ToHashSet();
        foreach (var station in stations)
        {
            EnsureStateButtonRelays(document, station, station.Presentation);
            ReconcileContainers(document, station, station.Presentation, scope);
        }
    }

    /// <summary>
    /// Applies presentation to 1 to 32 distinct stations inside the canvas transaction. requested
    /// overrides each station's stored options, which in turn override the document default. fresh
    /// skips relay and container reconciliation, aligns rows with earlier workflow steps and always
    /// snaps each module 700 units right of its sources.
    /// </summary>
    internal static void Apply(GH_Document document, IReadOnlyList<DaltaLorStationComponent> stations,
        StationPresentationOptions? requested, bool fresh)
    {
        if (!GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
            throw new InvalidOperationException("LAYOUT_TRANSACTION: presentation must use the shared Canvas transaction.");
        // Duplicate references are rejected because each station is laid out and reserved exactly
        // once.
        if (stations.Count is < 1 or > 32 || stations.Distinct().Count() != stations.Count)
            throw new InvalidOperationException("LAYOUT_SCOPE: 1..32 distinct Stations required.");
        var scope = stations.Select(station => station.InstanceGuid).ToHashSet();
        foreach (var station in stations)
        {
            // Each target must be in the document, unlocked and carrying a loaded presentation
            // definition.
            if (!document.Objects.Contains(station) || station.Locked || station.PresentationDefinition is null)
                throw new InvalidOperationException("LAYOUT_SCOPE: target must be an attached, loaded, unlocked Station.");
            // Options are validated and stored on the station before anything is built, so later
            // helpers read station.Presentation rather than this local.
            var options = requested ?? station.Presentation ?? DocumentOptions(document);
            options.Validate();
            station.Presentation = options;
            EnsureTitle(document, station, options);
            EnsurePanels(document, station);
            // A fresh layout skips relays and container reconciliation for this station.
            if (fresh) continue;
            EnsureStateButtonRelays(document, station, options);
            ReconcileContainers(document, station, options, scope);
        }
        // Stations are placed after the stations that feed them, so the source bounds used for
        // rows and clearances are already final.
        var stationOrder = DependencyOrder(stations);
        var groups = stationOrder.ToDictionary(
            station => station, station => FindGroups(document, station));
        foreach (var station in stationOrder)
        {
            // Managed auto-ui and history controls of the supported types that sit in none of the
            // station's groups are collected for adoption.
            var controls = groups[station].SelectMany(group => GroupObjects(document, group)).ToHashSet();
            var inputs = document.Objects.Where(item => Identity(item).Id == station.InstanceGuid.ToString("D")
                    && (item.Description.StartsWith("DaltaLor auto-ui:", StringComparison.Ordinal)
                        || item.Description.StartsWith("DaltaLor station-history-ui:", StringComparison.Ordinal))
                    && (item is GH_NumberSlider or GH_BooleanToggle or GH_ButtonObject or GH_ValueList or GH_Panel or Param_Boolean)
                    && !controls.Contains(item)).ToArray();
            if (inputs.Length != 0)
            {
                // Adoption is refused when a loose input is locked or already sits in any group,
                // since that group would be the user's own.
                if (inputs.OfType<IGH_ActiveObject>().Any(item => item.Locked)
                    || inputs.Any(item => document.Objects.OfType<GH_Group>()
                        .Any(group => group.ObjectIDs.Contains(item.InstanceGuid))))
                    throw new InvalidOperationException("LAYOUT_GROUP_OWNERSHIP: an input is locked or belongs to a user group; preserve it.");
                var primary = inputs.Where(item => item.Description.StartsWith(
                    "DaltaLor auto-ui:", StringComparison.Ordinal)).ToArray();
                var history = inputs.Where(item => item.Description.StartsWith(
                    "DaltaLor station-history-ui:", StringComparison.Ordinal)).ToArray();
                if (primary.Length != 0)
                {
                    // Primary controls join the first non-State group, or a new "<title>
                    // Parameter" group when the station has none.
                    var existing = groups[station].FirstOrDefault(group => !group.Description.StartsWith(
                        StateGroupMarker, StringComparison.Ordinal));
                    if (existing is null) groups[station].Add(MakeGroup(document, station, primary,
                        StationModuleLayoutPlanner.DisplayTitle(station.NickName) + " Parameter"));
                    else foreach (var input in primary) existing.AddObject(input.InstanceGuid);
                }
                if (history.Length != 0)
                {
                    // New State controls join the existing State group. Only when none exists is
                    // a new one made.
                    var stateGroup = groups[station].FirstOrDefault(group => group.Description.StartsWith(
                        StateGroupMarker, StringComparison.Ordinal));
                    if (stateGroup is null) groups[station].Add(MakeStateGroup(document, station, history));
                    else foreach (var input in history) stateGroup.AddObject(input.InstanceGuid);
                }
            }
        }
        // Control views are prepared before slider widths are normalised, so linked views and
        // regrouped controls take part in the width pass. Front objects are added because they are
        // not station members.
        foreach (var station in stationOrder)
        PrepareControlViews(document, station, groups[station]);
        StationSliderWidth.Normalize(stationOrder.SelectMany(station => groups[station]
            .SelectMany(group => GroupObjects(document, group)).Concat(FrontObjects(document, station))));
        // Styling restacks each control group at the origin; MoveGroup later shifts it to its
        // planned place.
        foreach (var station in stationOrder)
        {
            StyleControlGroups(document, station, groups[station]);
            foreach (var state in groups[station].Where(group => group.Description.StartsWith(StateGroupMarker, StringComparison.Ordinal)))
                ArrangeStateGroup(document, station, state);
        }

        // A locked member aborts the whole layout instead of letting part of a module move.
        var allMembers = stationOrder.SelectMany(station => Members(document, station, groups[station])).ToHashSet();
        if (allMembers.OfType<IGH_ActiveObject>().Any(item => item.Locked))
            throw new InvalidOperationException("LAYOUT_LOCKED: a managed module member is locked; preserve the entire module.");
        // Waypoints of stations in scope are not obstacles, because ArrangeWaypoints repositions
        // them at the end.
        var movingWaypoints = document.Objects.Where(item => Identity(item).Role == "waypoint"
            && Guid.TryParse(Identity(item).Id, out var owner) && scope.Contains(owner)).ToHashSet();
        // The bounds of every other object are obstacles, and this list grows as each module is
        // placed.
        var reserved = document.Objects.Where(item => !allMembers.Contains(item) && !movingWaypoints.Contains(item))
            .Select(Bounds).ToList();
        // The first pass computes a shared row and header height, so titles and controls placed
        // above fit over the row for all stations. Example: topology height 200 and a title 60
        // high with no controls above give reserve 100 + 92 = 192, so the row is at least 292.
        float row = stationOrder.Min(station => Bounds(station).Top + Bounds(station).Height / 2);
        var sharedHeaderHeight = 0f;
        foreach (var station in stationOrder)
        {
            ArrangeContainerRails(document, station);
            var box = Bounds(station);
            var topologyHeight = box.Height;
            // Topology height also covers endpoint containers and geometry defaults, which
            // ArrangeContainerRails has just placed beside the station.
            box = Union(EndpointContainers(document, station).Cast<IGH_DocumentObject>().Concat(AutoGeometryInputs(document, station))
                .Select(Bounds).Append(Bounds(station)));
            topologyHeight = Math.Max(topologyHeight, box.Height);
            var groupList = groups[station].Where(group => !group.Description.StartsWith(
                StateGroupMarker, StringComparison.Ordinal)).ToArray();
            var overflow = OverflowGroups(groupList, station.Presentation);
            // Overflow groups go to the extra area, not into the control block.
            groupList = groupList.Except(overflow).ToArray();
            var title = document.Objects.FirstOrDefault(item =>
                item.Description == $"{TitleMarker}{station.InstanceGuid:D}");
            // Controls placed above the station add their packed height plus 64, and a title adds
            // its height plus 32.
            var titleHeight = StationControlLayoutPolicy.Above(station.Presentation.Controls) && groupList.Length != 0
                ? ControlArea(groupList).Height + 64 : 0;
            if (title is not null) titleHeight += Bounds(title).Height + 32;
            var reserve = topologyHeight / 2 + titleHeight;
            if (station.Presentation.Flow == StationFlowLayout.Straight && title is not null)
                reserve = Math.Max(reserve, StationModuleLayoutPlanner.HeaderReserve(station.Presentation.Controls));
            row = Math.Max(row, 100 + reserve);
            sharedHeaderHeight = Math.Max(sharedHeaderHeight, reserve);
            // Sources outside the set keep their positions, so the height of their titles above
            // their centres also widens the shared header.
            foreach (var source in SourceStations(station).Where(source => !stations.Contains(source)))
            {
                var sourceTitle = document.Objects.FirstOrDefault(item => item.Description == $"{TitleMarker}{source.InstanceGuid:D}");
                if (sourceTitle is not null) sharedHeaderHeight = Math.Max(sharedHeaderHeight, Bounds(source).Top + Bounds(source).Height / 2 - Bounds(sourceTitle).Top);
            }
            // In Straight flow the row also moves down to the lowest centre of any outside source,
            // keeping the flow level with it.
            if (station.Presentation.Flow == StationFlowLayout.Straight)
                row = Math.Max(row, SourceStations(station).Where(source => !stations.Contains(source))
                    .Select(source => Bounds(source).Top + Bounds(source).Height / 2).DefaultIfEmpty(row).Max());
        }

        var clusterOrigin = FileStartOrigin(document);
        // In the second pass each station is planned, shifted clear of obstacles, moved, and its
        // final bounds reserved for the next. With any Offset-flow station the row first moves
        // down one lane span so lanes above it have room.
        if (stationOrder.Any(station => station.Presentation.Flow == StationFlowLayout.Offset)) row += OffsetSpan;
        var vertical = 0;
        foreach (var station in stationOrder)
        {
            var options = station.Presentation;
            var groupList = groups[station].Where(group => !group.Description.StartsWith(StateGroupMarker, StringComparison.Ordinal)).ToArray();
            var overflow = OverflowGroups(groupList, options);
            groupList = groupList.Except(overflow).ToArray();
            var localNavigation = LocalNavigation(document, station).ToArray();
            // Return navigation height adds 28 spacing; its width is the jump plus label widths
            // plus 24 for the gap.
            var navigationHeight = localNavigation.Length == 0 ? 0 : localNavigation.Max(o => Bounds(o).Height) + 28;
            var navigationWidth = localNavigation.Sum(o => Bounds(o).Width) + 24;
            // The extra area stacks navigation above the overflow groups, and each overflow group
            // takes its height plus 36.
            var extraSize = overflow.Length == 0 && localNavigation.Length == 0 ? SizeF.Empty
                : new SizeF(Math.Max(navigationWidth,
                    overflow.Select(g => Bounds(g).Width).DefaultIfEmpty(0).Max()),
                    navigationHeight + overflow.Sum(g => Bounds(g).Height + 36));
            // SingleOrDefault throws if a station owns more than one State group.
            var state = groups[station].SingleOrDefault(group => group.Description.StartsWith(StateGroupMarker, StringComparison.Ordinal));
            var title = document.Objects.FirstOrDefault(item =>
                item.Description == $"{TitleMarker}{station.InstanceGuid:D}");
            ArrangeContainerRails(document, station);
            var stationBox = Bounds(station);
            var railBox = EndpointContainers(document, station).Cast<IGH_DocumentObject>().Concat(AutoGeometryInputs(document, station))
                .Select(Bounds).Append(stationBox).ToArray();
            // center starts at the station's current centre and is shifted by each step below.
            var center = new PointF(stationBox.Left + stationBox.Width / 2, stationBox.Top + stationBox.Height / 2);
            var rail = Union(railBox);
            // The rail size is made symmetric around the station centre by doubling the larger
            // side. Example: centre X 500 with rails from 300 to 650 gives width 2 × max(200, 150)
            // = 400.
            var railSize = new SizeF(2 * Math.Max(center.X - rail.Left, rail.Right - center.X),
                2 * Math.Max(center.Y - rail.Top, rail.Bottom - center.Y));
            var controlSizes = groupList.Select(group => Bounds(group).Size).ToArray();
            var controlSize = ControlArea(groupList);
            var stateSize = state is null ? SizeF.Empty : Bounds(state).Size;
            var titleSize = title is null ? SizeF.Empty : Bounds(title).Size;
            var sources = SourceStations(station).Where(source => source != station).ToArray();
            // A fresh layout aligns with the base row of an earlier step in the same workflow.
            // That row then stays fixed unless the flow is Stepped.
            float? alignedRow = fresh ? WorkflowRow(document, station, stations) : null;
            // row carries over between stations, so in Straight flow each later station sits no
            // higher than its sources' centres.
            if (options.Flow == StationFlowLayout.Straight && sources.Length != 0 && alignedRow is null)
                row = Math.Max(row, sources.Max(source => Bounds(source).Top + Bounds(source).Height / 2));
            var targetRow = alignedRow ?? row;
            // Stepped flow puts the centre at least 180 below every source centre, and uses row
            // when there are no sources.
            center.Y = options.Flow == StationFlowLayout.Stepped
                ? Math.Max(row, sources.Select(source => Bounds(source).Top + Bounds(source).Height / 2 + 180).DefaultIfEmpty(row).Max())
                : targetRow;
            var fixedRow = alignedRow is not null && options.Flow != StationFlowLayout.Stepped;
            // The plan is recomputed after every change to center, since all planned rectangles
            // derive from it.
            StationModulePlacement Plan() => StationModuleLayoutPlanner.Plan(center, stationBox.Size, railSize, controlSize, options, stateSize, titleSize, sharedHeaderHeight, extraSize, fixedRow);
            var plan = Plan();
            if (options.Controls is StationControlLayoutMode.FileStart or StationControlLayoutMode.MainAndStation)
            {
                // In these modes a module must start 700 units right of the file-start origin plus
                // the widest control group of any station (360 when there are none). Example:
                // origin X 800 and widest group 300 give clearance 1800, so a plan starting at
                // 1500 moves right by 300.
                var clearance = clusterOrigin.X + groups.Values.SelectMany(value => value).Select(group => Bounds(group).Width).DefaultIfEmpty(360).Max() + 700;
                if (plan.Bounds.Left < clearance)
                { center.X += clearance - plan.Bounds.Left; plan = Plan(); }
            }
            // This is the rightmost edge of all source modules, including their owned groups, or
            // negative infinity when there are no sources.
            var sourceRight = sources.Select(source => Union(
                Members(document, source, document.Objects.OfType<GH_Group>().Where(group =>
                    Identity(group).Id == source.InstanceGuid.ToString("D")).ToArray()).Select(Bounds)).Right)
                .DefaultIfEmpty(float.NegativeInfinity).Max();
            // A fresh layout always snaps the module 700 right of its sources, which can also move
            // it left. Otherwise the module only moves right, and only when it is closer than 700.
            if (sources.Length != 0 && (fresh || plan.Bounds.Left < sourceRight + 700))
            {
                center.X += sourceRight + 700 - plan.Bounds.Left;
                plan = Plan();
            }
            // The free offset from obstacles is applied on both axes, and the plan is rebuilt
            // before anything moves.
            var free = StationModuleLayoutPlanner.FreeOffset(plan.Bounds, reserved);
            center.X += free.X;
            center.Y += free.Y;
            // Offset flow picks a lane per station. A stored step number from a fresh workflow
            // sets the ordinal; otherwise the order within this call does. Only the X part of the
            // second free offset is applied, so the chosen lane row is kept.
            if (options.Flow == StationFlowLayout.Offset)
            {
                var ordinal = fresh && station.LayoutStep > 0 ? station.LayoutStep - 1 : vertical;
                station.LayoutLaneOffset = ChooseLane(document, station, center, targetRow, ordinal);
                center.Y = targetRow + station.LayoutLaneOffset;
                plan = Plan();
                var clear = StationModuleLayoutPlanner.FreeOffset(plan.Bounds, reserved);
                center.X += clear.X;
            }
            else
                station.LayoutLaneOffset = 0;
            vertical++;
            plan = Plan();
            // The station moves to its planned box, and the rails follow it.
            MoveTo(station, plan.Station.Left, plan.Station.Top);
            // Input rails align to the guide panel's left edge and output rails to the code
            // panel's right edge, when those panels are planned.
            ArrangeContainerRails(document, station, plan.Guide?.Left, plan.Code?.Right);
            if (title is not null && plan.Title is RectangleF titleBox)
            {
                MoveTo(title, titleBox.Left, titleBox.Top);
                // Relayout makes the title group's frame follow the moved title.
                foreach (var titleGroup in document.Objects.OfType<GH_Group>()
                    .Where(group => group.Description == $"{TitleGroupMarker}{station.InstanceGuid:D}"))
                {
                    titleGroup.Attributes.ExpireLayout();
                    titleGroup.Attributes.PerformLayout();
                }
            }
            // With no planned control rectangle, the top falls back to the file-start origin.
            var controlTop = plan.Controls?.Top ?? clusterOrigin.Y;
            var blocks = DaltaLor.Core.StationModuleLayoutPlanner.ControlGroups(controlSizes);
            foreach (var group in groupList)
            {
                PointF target;
                // FileStart mode stacks groups in a column beside the start component, 40 apart,
                // and reserves each at once so the next group and later modules avoid it. Other
                // modes place each group in its packed block, centred horizontally on the station.
                if (options.Controls == StationControlLayoutMode.FileStart)
                {
                    var rectangle = StationControlLayoutPolicy.PlaceColumn(clusterOrigin, Bounds(group).Size, reserved);
                    target = rectangle.Location; clusterOrigin.Y = rectangle.Bottom + 40;
                }
                else
                {
                    // blocks is in the same order as controlSizes and groupList, so the index
                    // links each group to its block.
                    var block = blocks[Array.IndexOf(groupList, group)];
                    target = new PointF(center.X - controlSize.Width / 2 + block.Left,
                        controlTop + block.Top);
                }
                MoveGroup(document, group, target);
                if (options.Controls == StationControlLayoutMode.FileStart) reserved.Add(Bounds(group));
            }
            if (state is not null && plan.StateControls is RectangleF stateControls) MoveGroup(document, state, stateControls.Location);
            if (plan.ExtraControls is RectangleF extra)
            {
                foreach (var item in localNavigation)
                    MoveTo(item, extra.Left + (item is GH_JumpObject ? 0 : Bounds(localNavigation.Single(o => o is GH_JumpObject)).Width + 16), extra.Top + 8);
                var extraY = extra.Top + navigationHeight;
                foreach (var group in overflow)
                {
                    MoveGroup(document, group, new PointF(extra.Left, extraY));
                    extraY += Bounds(group).Height + 36;
                }
            }
            foreach (var guide in OwnedPanels(document, station))
            {
                var panelBox = Identity(guide).Role == "guide" ? plan.Guide : plan.Code;
                if (panelBox is RectangleF panelBounds) SetPanelBounds(guide, panelBounds);
            }
            // In FileStart mode the control groups and their contents are left out of the measured
            // module, since they sit in the file-start column and were already reserved.
            var members = Members(document, station, groups[station]).Where(item =>
                options.Controls != StationControlLayoutMode.FileStart
                || (!(item is GH_Group candidate && groups[station].Contains(candidate))
                    && !groups[station].SelectMany(owned => GroupObjects(document, owned)).Contains(item))).ToArray();
            var actual = Union(members.Select(Bounds));
            // FirstOrDefault on rectangles yields the empty rectangle when nothing collides, so
            // the pattern only matches a real obstacle. Obstacles are inflated by 2 units before
            // the test.
            if (reserved.FirstOrDefault(block => RectangleF.Inflate(block, 2, 2)
                .IntersectsWith(actual)) is { IsEmpty: false } collided)
                throw new InvalidOperationException($"LAYOUT_COLLISION: final measured module {actual} collides with {collided}; the transaction will roll back.");
            // The final module box becomes an obstacle for the stations placed after it.
            reserved.Add(actual);
        }
        // Waypoints and front views are placed last, against the final positions of all modules.
        ArrangeWaypoints(document, stations);
        PlaceFrontControlViews(document, stations);
    }

    /// <summary>
    /// Returns the station's control and State groups: those tagged with its GUID plus unowned
    /// control groups it adopts. Each group is first checked for its expected title and members.
    /// </summary>
    internal static List<GH_Group> FindGroups(GH_Document document, DaltaLorStationComponent station)
    {
        var id = station.InstanceGuid.ToString("D");
        var result = document.Objects.OfType<GH_Group>().Where(group =>
            Identity(group).Id == id
            && !group.Description.StartsWith(TitleGroupMarker, StringComparison.Ordinal)).ToList();
        // controlIds holds every object GUID this station may own: project-source control ids,
        // objects tagged with its GUID, and model controls bound to it.
        var controlIds = new HashSet<string>(station.PresentationDefinition?.Inputs
            .Select(input => input.ProjectSource?.ControlId).Where(value => value is not null).Select(value => value!) ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var item in document.Objects.Where(item => Identity(item).Id == id))
            controlIds.Add(item.InstanceGuid.ToString("D"));
        if (station.PresentationDefinition is { } definition)
            foreach (var item in document.Objects.Where(item => IsBoundModelControl(station, definition, item)))
                controlIds.Add(item.InstanceGuid.ToString("D"));
        // An unowned, non-shared control group is adopted only if all its non-title members belong
        // to this station and, among all stations that bind every member, this one is leftmost
        // (ties broken by GUID). A group serving several stations therefore goes to exactly one of
        // them.
        foreach (var group in document.Objects.OfType<GH_Group>().Where(group =>
            group.Description.StartsWith(GroupMarker, StringComparison.Ordinal)
            && Identity(group).Id is null && !group.Description.EndsWith(SharedGroupSuffix, StringComparison.Ordinal)))
        {
            var members = GroupObjects(document, group).Where(item => item is not GH_Scribble).ToArray();
            if (members.Length != 0 && members.All(item => controlIds.Contains(item.InstanceGuid.ToString("D")))
                && ReferenceEquals(document.Objects.OfType<DaltaLorStationComponent>()
                    .Where(candidate => candidate.PresentationDefinition is not null && members.All(item =>
                        IsBoundModelControl(candidate, candidate.PresentationDefinition, item)
                        || Identity(item).Id == candidate.InstanceGuid.ToString("D")))
                    .OrderBy(candidate => Bounds(candidate).Left).ThenBy(candidate => candidate.InstanceGuid).FirstOrDefault(), station))
                result.Add(group);
        }
        foreach (var group in result)
        {
            var objects = GroupObjects(document, group);
            if (!group.Description.StartsWith(StateGroupMarker, StringComparison.Ordinal))
            {
                // The title GUID is the first segment after the group marker. Exactly one scribble
                // must be in the group, and it must carry that GUID.
                var titleId = group.Description[GroupMarker.Length..].Split(':')[0];
                if (objects.OfType<GH_Scribble>().Count() != 1
                    || !objects.OfType<GH_Scribble>().Any(title =>
                        title.InstanceGuid.ToString("D").Equals(titleId, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("LAYOUT_GROUP_OWNERSHIP: a managed group title was replaced or extra titles were added.");
            }
            else if (objects.OfType<GH_Scribble>().Any())
            {
                throw new InvalidOperationException("LAYOUT_GROUP_OWNERSHIP: the compact State group must not acquire a title object.");
            }
            // A member is invalid when it is locked or, unless it is a title scribble, when it is
            // not owned by this station or is not one of the supported control types.
            var changed = objects.Where(item => item is IGH_ActiveObject { Locked: true }
                || (item is not GH_Scribble && (!controlIds.Contains(item.InstanceGuid.ToString("D"))
                || item is not (GH_NumberSlider or GH_BooleanToggle or GH_ButtonObject or GH_ValueList or GH_Panel or Param_Boolean)))).ToArray();
            if (changed.Length != 0)
            {
                // Up to four invalid members are described, with nicknames shortened by
                // Abbreviate, to keep the message bounded.
                var details = string.Join("; ", changed.Take(4).Select(item => $"{item.InstanceGuid:D} '{Abbreviate(item.NickName)}' {item.GetType().Name} "
                    + (item is IGH_ActiveObject { Locked: true } ? "locked"
                        : controlIds.Contains(item.InstanceGuid.ToString("D")) ? "unsupported group member" : "not bound to this Station")));
                throw new InvalidOperationException($"LAYOUT_GROUP_OWNERSHIP: altered group membership; preserve it. "
                    + $"Station {id} '{Abbreviate(station.NickName)}', group {group.InstanceGuid:D}: {details}. "
                    + $"Invalid members: {changed.Length}. Keep future/shared controls separate; do not rename groups or bypass ownership.");
            }
        }
        return result;
    }

    /// <summary>
    /// Keeps at most one managed title scribble and one title group per station, and removes both
    /// when titles are switched off.
    /// </summary>
    private static void EnsureTitle(GH_Document document, DaltaLorStationComponent station, StationPresentationOptions options)
    {
        bool InTitleGroup(GH_Group group, GH_Scribble title)
            => group.ObjectIDs.Contains(title.InstanceGuid);
        var description = $"{TitleMarker}{station.InstanceGuid:D}";
        var titles = document.Objects.OfType<GH_Scribble>()
            .Where(item => item.Description == description).ToArray();
        var groups = document.Objects.OfType<GH_Group>()
            .Where(item => item.Description == $"{TitleGroupMarker}{station.InstanceGuid:D}").ToArray();
        // A title group must hold exactly the managed title and nothing else; more than one title
        // group also throws.
        if (groups.Length > 1 || groups.Any(group => group.ObjectIDs.Count != 1
            || !titles.Any(title => InTitleGroup(group, title))))
            throw new InvalidOperationException("LAYOUT_TITLE_OWNERSHIP: altered title group; preserve it.");
        if (titles.Length > 1) throw new InvalidOperationException("LAYOUT_TITLE_OWNERSHIP: duplicate or locked managed Station title.");
        if (!options.StationTitle)
        {
            foreach (var group in groups) document.RemoveObject(group, false);
            foreach (var managed in titles) document.RemoveObject(managed, false);
            return;
        }
        var text = StationModuleLayoutPlanner.DisplayTitle(station.NickName);
        var title = titles.SingleOrDefault();
        if (title is null)
        {
            title = new GH_Scribble { Description = description };
            title.CreateAttributes();
            if (!document.AddObject(title, false)) throw new InvalidOperationException("Cannot create managed Station title.");
        }
        // Text and nickname follow the station nickname on every run, at font size 100.
        title.Text = title.NickName = text;
        title.Font = new Font(FontFamily.GenericSansSerif, 100);
        title.Attributes.ExpireLayout(); title.Attributes.PerformLayout();
        // A group is only made when no group of any kind already contains the title, so a user
        // group around it is left as it is.
        if (groups.Length == 0 && !document.Objects.OfType<GH_Group>().Any(group => group.ObjectIDs.Contains(title.InstanceGuid)))
        {
            var group = new GH_Group { Description = $"{TitleGroupMarker}{station.InstanceGuid:D}", NickName = string.Empty, Colour = Color.White };
            group.AddObject(title.InstanceGuid);
            group.CreateAttributes();
            if (!document.AddObject(group, false)) throw new InvalidOperationException("Cannot create title group.");
        }
    }

    /// <summary>
    /// State-button relays are inserted only with rich panels. The callback gives each relay
    /// attributes and adds it, and a refused add aborts.
    /// </summary>
    private static void EnsureStateButtonRelays(GH_Document document, DaltaLorStationComponent station,
        StationPresentationOptions options)
    {
        if (!options.RichPanels) return;
        StationStateRelayWiring.Insert(station, relay =>
        {
            relay.CreateAttributes();
            if (!document.AddObject(relay, false)) throw new InvalidOperationException("Cannot create managed Station history relay.");
        });
    }

    /// <summary>
    /// Retitles and restacks every managed control group. The title goes to (0,0) and members
    /// follow below it, first 16 then 12 apart, ordered by their current top and then GUID, so the
    /// user's vertical order survives.
    /// </summary>
    private static void StyleControlGroups(GH_Document document, DaltaLorStationComponent station,
        IEnumerable<GH_Group> groups)
    {
        var visible = StationModuleLayoutPlanner.DisplayTitle(station.NickName) + " Parameter";
        foreach (var group in groups.Where(item => item.Description.StartsWith(GroupMarker, StringComparison.Ordinal)))
        {
            var objects = GroupObjects(document, group);
            var title = objects.OfType<GH_Scribble>().Single();
            // Secondary-tier titles keep their theme text. Other groups are titled
            // "Hauptparameter" in MainAndStation mode and "Parameter" otherwise.
            title.Text = title.NickName = group.Description.Contains(":tier:secondary:", StringComparison.Ordinal)
                ? title.Text
                : station.Presentation.Controls == StationControlLayoutMode.MainAndStation
                    ? StationModuleLayoutPlanner.DisplayTitle(station.NickName) + " Hauptparameter" : visible;
            title.Font = new Font(FontFamily.GenericSansSerif, 25);
            title.Attributes.ExpireLayout(); title.Attributes.PerformLayout();
            MoveTo(title, 0, 0);
            var y = Bounds(title).Bottom + 16;
            foreach (var item in objects.Where(item => item is not GH_Scribble).OrderBy(item => Bounds(item).Top)
                .ThenBy(item => item.InstanceGuid))
            { MoveTo(item, 0, y); y += Bounds(item).Height + 12; }
            group.Attributes.ExpireLayout(); group.Attributes.PerformLayout();
            // The visible heading is the title scribble, so the group's own nickname is cleared.
            group.NickName = string.Empty;
        }
    }

    /// <summary>
    /// Builds a titled group at the origin for up to 32 controls, stacking them 12 apart below the
    /// title.
    /// </summary>
    private static GH_Group MakeGroup(GH_Document document, DaltaLorStationComponent station, IGH_DocumentObject[] controls, string label)
    {
        if (controls.Length > 32) throw new InvalidOperationException("LAYOUT_CONTROLS: more than 32 owned controls.");
        // The title's description carries a fresh GUID plus the owner, so Identity reads it as a
        // control-title. The group description below uses the title's own GUID, which FindGroups
        // checks.
        var title = new GH_Scribble
        {
            Text = label,
            NickName = label,
            Font = new Font(FontFamily.GenericSansSerif, 20),
            Description = $"{GroupMarker}{Guid.NewGuid():D}:owner:{station.InstanceGuid:D}"
        };
        title.CreateAttributes();
        document.AddObject(title, false);
        MoveTo(title, 0, 0);
        var y = Bounds(title).Bottom + 16;
        foreach (var control in controls) { MoveTo(control, 0, y); y += Bounds(control).Height + 12; }
        var group = new GH_Group
        {
            NickName = label,
            Colour = Color.FromArgb(235, 255, 255, 255),
            Description = $"{GroupMarker}{title.InstanceGuid:D}:owner:{station.InstanceGuid:D}"
        };
        foreach (var item in controls.Append(title)) group.AddObject(item.InstanceGuid);
        group.CreateAttributes();
        document.AddObject(group, false);
        // Calling Bounds forces a layout, so the new group has measured bounds immediately.
        Bounds(group);
        return group;
    }

    /// <summary>
    /// Works like MakeGroup for State controls but without a title, which FindGroups forbids in
    /// State groups.
    /// </summary>
    private static GH_Group MakeStateGroup(GH_Document document, DaltaLorStationComponent station,
        IGH_DocumentObject[] controls)
    {
        if (controls.Length > 32) throw new InvalidOperationException("LAYOUT_CONTROLS: more than 32 owned State controls.");
        var y = 0f;
        foreach (var item in controls) { MoveTo(item, 0, y); y += Bounds(item).Height + 12; }
        var group = new GH_Group
        {
            NickName = string.Empty,
            Colour = Color.FromArgb(235, 255, 255, 255),
            Description = $"{StateGroupMarker}{station.InstanceGuid:D}"
        };
        foreach (var item in controls) group.AddObject(item.InstanceGuid);
        group.CreateAttributes();
        document.AddObject(group, false);
        Bounds(group);
        return group;
    }

    /// <summary>
    /// Stacks State controls in the fixed order save, name, reference, restore, skipping any
    /// missing role.
    /// </summary>
    private static void ArrangeStateGroup(GH_Document document, DaltaLorStationComponent station, GH_Group group)
    {
        var members = GroupObjects(document, group);
        var prefix = $"DaltaLor station-history-ui:{station.InstanceGuid:D}:";
        var reference = members.SingleOrDefault(item => item.Description == prefix + "state_reference");
        // The width of the reference control, or 250 without one, sets the panel width and the
        // right edge for relays.
        var width = reference is null ? 250 : Bounds(reference).Width;
        var y = 0f;
        foreach (var role in new[] { "save_state", "state_name", "state_reference", "restore_state" })
        {
            var item = members.SingleOrDefault(item => item.Description == prefix + role);
            if (item is null) continue;
            if (item is GH_Panel panel) SetPanelBounds(panel, new RectangleF(0, y, width, 48));
            else MoveTo(item, 0, y);
            var relay = members.SingleOrDefault(item => item.Description == prefix + role + ":relay");
            // Relays sit right-aligned at that width and vertically centred on their control.
            if (relay is not null) MoveTo(relay, width - Bounds(relay).Width,
                y + (Bounds(item).Height - Bounds(relay).Height) / 2);
            if (item is IGH_Param input) input.WireDisplay = GH_ParamWireDisplay.faint;
            if (relay is IGH_Param output) output.WireDisplay = GH_ParamWireDisplay.faint;
            // Each row advances by the taller of control and relay plus 14. Example: a 20-high
            // button with a 24-high relay advances y by 38.
            y += Math.Max(Bounds(item).Height, relay is null ? 0 : Bounds(relay).Height) + 14;
        }
        // Station inputs fed directly by State members also get faint wires.
        foreach (var binding in station.Params.Input.Where(input => input.Sources.Any(source => members.Contains(source))))
            binding.WireDisplay = GH_ParamWireDisplay.faint;
        group.Attributes.ExpireLayout(); group.Attributes.PerformLayout();
    }

    /// <summary>
    /// Everything that is moved and measured as one module: the station, objects tagged with its
    /// GUID except waypoints, the given groups and their contents, each listed once.
    /// </summary>
    internal static IEnumerable<IGH_DocumentObject> Members(GH_Document document,
        DaltaLorStationComponent station, IReadOnlyList<GH_Group> groups)
        => new IGH_DocumentObject[] { station }
            .Concat(document.Objects.Where(item => Identity(item).Id == station.InstanceGuid.ToString("D")
                && Identity(item).Role != "waypoint")).Concat(groups)
            .Concat(groups.SelectMany(group => GroupObjects(document, group))).Distinct();

    private static IEnumerable<GH_Panel> OwnedPanels(GH_Document document, DaltaLorStationComponent station)
        => document.Objects.OfType<GH_Panel>().Where(panel =>
            Identity(panel).Id == station.InstanceGuid.ToString("D")
            && Identity(panel).Role is "guide" or "code");

    /// <summary>
    /// Returns members in document order; GUIDs in the group with no matching object are dropped.
    /// </summary>
    private static IGH_DocumentObject[] GroupObjects(GH_Document document, GH_Group group)
        => document.Objects.Where(item => group.ObjectIDs.Contains(item.InstanceGuid)).ToArray();

    private static IEnumerable<IGH_Param> EndpointContainers(GH_Document document, DaltaLorStationComponent station)
        => document.Objects.OfType<IGH_Param>().Where(item => StationContainerLayout.IsContainer(item)
            && Identity(item).Id == station.InstanceGuid.ToString("D") && Identity(item).Role is "input" or "output");

    /// <summary>
    /// Geometry-type auto-ui parameters feeding the station's input containers. They sit left of
    /// the rails and count toward the module size.
    /// </summary>
    private static IEnumerable<IGH_Param> AutoGeometryInputs(GH_Document document, DaltaLorStationComponent station)
        => document.Objects.OfType<IGH_Param>()
            .Where(item => StationContainerLayout.IsContainer(item) && Identity(item).Id == station.InstanceGuid.ToString("D") && Identity(item).Role == "input")
            .SelectMany(port => port.Sources).Select(source => source.Attributes.GetTopLevel.DocObject).OfType<IGH_Param>()
            .Where(endpoint => endpoint.Description.StartsWith($"DaltaLor auto-ui:{station.InstanceGuid:D}:", StringComparison.Ordinal)
                && IsGeometryDefault(endpoint) && !StationContainerLayout.IsContainer(endpoint)).Distinct();

    private static bool IsGeometryDefault(IGH_Param endpoint)
        => endpoint is Param_Point or Param_Vector or Param_Plane or Param_Curve or Param_Brep or Param_Mesh or Param_Geometry;

    /// <summary>
    /// Places input containers left and output containers right of the station, 90 units away, with
    /// rows from StationContainerPolicy around the station's vertical centre. When aligned edges
    /// are given, inputs start at alignedInputLeft and outputs end at alignedOutputRight.
    /// </summary>
    private static void ArrangeContainerRails(GH_Document document, DaltaLorStationComponent station,
        float? alignedInputLeft = null, float? alignedOutputRight = null)
    {
        var box = Bounds(station);
        foreach (var role in new[] { "input", "output" })
        {
            var ports = EndpointContainers(document, station).Where(port => Identity(port).Role == role).ToArray();
            for (var index = 0; index < ports.Length; index++)
            {
                var size = Bounds(ports[index]).Size;
                // If alignedOutputRight is null, the lifted subtraction is null too, so ?? falls
                // back to 90 right of the station.
                MoveTo(ports[index], role == "input" ? alignedInputLeft ?? box.Left - 90 - size.Width
                    : alignedOutputRight - size.Width ?? box.Right + 90, StationContainerPolicy.RowY(box.Top + box.Height / 2, ports.Length, index) - size.Height / 2);
                // Geometry defaults feeding an input container are moved 36 units to its left and
                // centred vertically on it.
                if (role == "input") foreach (var source in ports[index].Sources)
                    if (source.Attributes.GetTopLevel.DocObject is IGH_Param utility &&
                        utility.Description.StartsWith($"DaltaLor auto-ui:{station.InstanceGuid:D}:", StringComparison.Ordinal)
                        && IsGeometryDefault(utility) && !StationContainerLayout.IsContainer(utility))
                    {
                        var port = Bounds(ports[index]);
                        var size2 = Bounds(utility).Size;
                        MoveTo(utility, port.Left - size2.Width - 36, port.Top + (port.Height - size2.Height) / 2);
                    }
            }
        }
    }

    /// <summary>
    /// Walks upstream from the station inputs through container parameters only, stopping at the
    /// first station component on each path; any other source ends its path. The walk stops after
    /// 10000 distinct parameters.
    /// </summary>
    private static IEnumerable<DaltaLorStationComponent> SourceStations(DaltaLorStationComponent station)
    {
        var visited = new HashSet<IGH_Param>();
        var queue = new Queue<IGH_Param>(station.Params.Input.SelectMany(input => input.Sources));
        var result = new HashSet<DaltaLorStationComponent>();
        while (queue.Count > 0 && visited.Count < 10000)
        {
            var item = queue.Dequeue();
            if (!visited.Add(item)) continue;
            if (item.Attributes.GetTopLevel.DocObject is DaltaLorStationComponent producer) result.Add(producer);
            else if (StationContainerLayout.IsContainer(item)) foreach (var source in item.Sources) queue.Enqueue(source);
        }
        return result;
    }

    /// <summary>
    /// Orders stations so each follows the pending stations that feed it, choosing among ready
    /// stations the leftmost, then by GUID. Example: A left of B but fed by B gives B, A. Sources
    /// outside the list do not constrain the order.
    /// </summary>
    private static List<DaltaLorStationComponent> DependencyOrder(IReadOnlyList<DaltaLorStationComponent> stations)
    {
        var pending = stations.OrderBy(station => Bounds(station).Left).ThenBy(station => station.InstanceGuid).ToList();
        var ordered = new List<DaltaLorStationComponent>();
        while (pending.Count > 0)
        {
            var next = pending.FirstOrDefault(station => !SourceStations(station).Any(pending.Contains));
            // If no pending station is free of pending sources, the graph has a cycle.
            if (next is null) throw new InvalidOperationException("LAYOUT_CYCLE: cyclic Station graph requires an explicit manual layout.");
            ordered.Add(next); pending.Remove(next);
        }
        return ordered;
    }

    /// <summary>
    /// Removes containers the options no longer allow and splices their sources back into the
    /// recipients. It then reinserts containers and waypoints when they are enabled.
    /// </summary>
    private static void ReconcileContainers(GH_Document document, DaltaLorStationComponent station,
        StationPresentationOptions options, HashSet<Guid> scope)
    {
        var containers = document.Objects.OfType<IGH_Param>().Where(item =>
            StationContainerLayout.IsContainer(item) && Identity(item).Id == station.InstanceGuid.ToString("D")).ToArray();
        if (containers.Any(item => item.Locked))
            throw new InvalidOperationException("LAYOUT_LOCKED: a managed container is locked.");
        var removable = containers.Where(item =>
            !options.Containers || (!options.Waypoints && Identity(item).Role == "waypoint")).ToArray();
        foreach (var item in removable)
        {
            // Only untouched containers are removed: at least one source, and no data mapping,
            // reverse or simplify.
            if (item.Locked || item.SourceCount < 1 || item.DataMapping != GH_DataMapping.None || item.Reverse || item.Simplify)
                throw new InvalidOperationException("LAYOUT_CONTAINER_OWNERSHIP: modified container cannot be removed automatically.");
            foreach (var recipient in item.Recipients.ToArray())
            {
                var owner = recipient.Attributes.GetTopLevel.DocObject;
                // A recipient's owner is identified either as a station or by its description. A
                // recipient outside the scope stops the removal.
                var owningId = owner is DaltaLorStationComponent serviceStation ? serviceStation.InstanceGuid.ToString("D") : Identity(owner).Id;
                if (!Guid.TryParse(owningId, out var id) || !scope.Contains(id))
                    throw new InvalidOperationException("LAYOUT_CONTAINER_SCOPE: a container serves an object outside the selected Stations; preserve it.");
                // The container is replaced in place by its own sources, keeping their order.
                // Example: sources [X, C, Y] where C reads [P, Q] become [X, P, Q, Y].
                var original = recipient.Sources.SelectMany(source => ReferenceEquals(source, item)
                    ? item.Sources.ToArray() : new[] { source }).ToArray();
                // Duplicate sources after splicing would merge wires, so removal is refused.
                if (original.Distinct().Count() != original.Length)
                    throw new InvalidOperationException("LAYOUT_CONTAINER_ORDER: removing this container would merge repeated sources; preserve it.");
                recipient.RemoveAllSources();
                foreach (var source in original) recipient.AddSource(source);
            }
            document.RemoveObject(item, false);
        }
        if (!options.Containers) return;
        // Insert and endpoint display run on each call. Waypoint insertion below only wraps
        // sources that are output containers, so a source that is already a waypoint is skipped.
        StationContainerLayout.Insert(document, [(station, station.PresentationDefinition)]);
        StationEndpointDisplay.Apply(document.Objects.OfType<IGH_Param>().ToArray(),
            station, station.PresentationDefinition, options);
        if (!options.Waypoints)
            return;
        foreach (var port in EndpointContainers(document, station)
            .Where(port => Identity(port).Role == "input").ToArray())
        {
            // Waypoints are only inserted into geometry-type input ports.
            if (port is Param_Mesh or Param_Brep or Param_Surface or Param_Curve or Param_Geometry or Param_Point)
            {
                var sources = port.Sources.ToArray();
                for (var source = 0; source < sources.Length; source++)
                {
                    var original = sources[source];
                    if ((!StationContainerLayout.IsContainer(original) || (Identity(original).Role != "output"))) continue;
                    var waypoint = StationContainerLayout.CreateParameter(port);
                    waypoint.Name = waypoint.NickName = original.NickName;
                    // The description records station, port and original source, and Identity
                    // reads its role as "waypoint".
                    waypoint.Description = $"DaltaLor station-container:{station.InstanceGuid:D}:waypoint:{port.InstanceGuid:D}:{original.InstanceGuid:D}";
                    waypoint.Access = GH_ParamAccess.tree; waypoint.WireDisplay = GH_ParamWireDisplay.faint;
                    if (waypoint is IGH_PreviewObject preview) preview.Hidden = true;
                    waypoint.CreateAttributes(); document.AddObject(waypoint, false);
                    waypoint.AddSource(original); sources[source] = waypoint;
                }
                // Sources are rewired only when something changed; otherwise the existing wiring
                // stays untouched.
                if (!sources.SequenceEqual(port.Sources))
                {
                    port.RemoveAllSources();
                    foreach (var source in sources) port.AddSource(source);
                }
            }
        }
    }

    /// <summary>
    /// Places each waypoint of the given stations between its source's right edge and its
    /// recipient's left edge, using the planner with a running ordinal.
    /// </summary>
    private static void ArrangeWaypoints(GH_Document document,
        IReadOnlyList<DaltaLorStationComponent> stations)
    {
        var ids = stations.Select(station => station.InstanceGuid.ToString("D")).ToHashSet();
        var waypoints = document.Objects.OfType<IGH_Param>().Where(item => Identity(item).Role == "waypoint"
            && ids.Contains(Identity(item).Id)).ToArray();
        var reserved = document.Objects.Where(item => !waypoints.Contains(item)).Select(Bounds).ToList();
        var ordinal = 0;
        foreach (var waypoint in waypoints)
        {
            if (waypoint.SourceCount != 1 || waypoint.Recipients.Count != 1)
                throw new InvalidOperationException("LAYOUT_WAYPOINT_OWNERSHIP: altered waypoint requires inspection.");
            var sourceBox = Bounds(waypoint.Sources[0]); var recipientBox = Bounds(waypoint.Recipients[0]);
            var position = StationModuleLayoutPlanner.Waypoint(new PointF(sourceBox.Right, sourceBox.Top + sourceBox.Height / 2),
                new PointF(recipientBox.Left, recipientBox.Top + recipientBox.Height / 2), ordinal++);
            var size = Bounds(waypoint).Size;
            var target = new RectangleF(position.X - size.Width / 2, position.Y - size.Height / 2, size.Width, size.Height);
            // A waypoint within 20 units of an obstacle is pushed down 40 at a time, at most 200
            // times (8000 units), before the layout fails.
            for (var attempt = 0; attempt < 200 && reserved.Any(box =>
                RectangleF.Inflate(box, 20, 20).IntersectsWith(target)); attempt++) target.Y += 40;
            if (reserved.Any(box => RectangleF.Inflate(box, 20, 20).IntersectsWith(target)))
                throw new InvalidOperationException("LAYOUT_WAYPOINT_SPACE: no free bounded waypoint position.");
            MoveTo(waypoint, target.Left, target.Top);
            // Each placed waypoint becomes an obstacle for the next.
            reserved.Add(Bounds(waypoint));
        }
    }

    /// <summary>
    /// The origin for file-start controls is 100 right of the start component and its UI objects,
    /// at Y 100, or (800, 100) with no start component. SingleOrDefault throws if there is more
    /// than one.
    /// </summary>
    internal static PointF FileStartOrigin(GH_Document document)
    {
        var start = document.Objects.OfType<DaltaLorAgentStartV3Component>().SingleOrDefault();
        if (start is null) return new PointF(800, 100);
        var box = Union(document.Objects.Where(item => ReferenceEquals(item, start) || item.Description.StartsWith(
            $"DaltaLor agent-start-v3-ui:{start.InstanceGuid:D}:", StringComparison.Ordinal)).Select(Bounds));
        return new PointF(box.Right + 100, 100);
    }

    /// <summary>
    /// Ensures attributes exist and are laid out before reading bounds, so freshly created objects
    /// measure correctly.
    /// </summary>
    internal static RectangleF Bounds(IGH_DocumentObject item)
    {
        if (item.Attributes is null) item.CreateAttributes();
        item.Attributes.PerformLayout();
        return item.Attributes.Bounds;
    }

    /// <summary>
    /// Needs at least one rectangle, because Aggregate without a seed throws on an empty sequence.
    /// </summary>
    private static RectangleF Union(IEnumerable<RectangleF> boxes) => boxes.Aggregate(RectangleF.Union);

    /// <summary>
    /// Moves by the pivot delta, so the box's top-left lands on the target even when the pivot is
    /// not at the corner.
    /// </summary>
    private static void MoveTo(IGH_DocumentObject item, float left, float top)
    {
        var box = Bounds(item);
        item.Attributes.Pivot = new PointF(item.Attributes.Pivot.X + left - box.Left,
            item.Attributes.Pivot.Y + top - box.Top);
        item.Attributes.ExpireLayout(); item.Attributes.PerformLayout();
    }

    /// <summary>
    /// Every member moves by the same delta, which keeps the layout inside the group; the group
    /// frame is then recomputed.
    /// </summary>
    private static void MoveGroup(GH_Document document, GH_Group group, PointF target)
    {
        var box = Bounds(group);
        var delta = new PointF(target.X - box.Left, target.Y - box.Top);
        foreach (var item in GroupObjects(document, group))
        {
            var itemBox = Bounds(item);
            MoveTo(item, itemBox.Left + delta.X, itemBox.Top + delta.Y);
        }
        group.Attributes.ExpireLayout(); group.Attributes.PerformLayout();
    }

    /// <summary>
    /// Sets size and location, then MoveTo corrects any offset that layout introduced between pivot
    /// and bounds.
    /// </summary>
    private static void SetPanelBounds(GH_Panel panel, RectangleF box)
    {
        panel.Attributes.Pivot = box.Location;
        panel.Attributes.Bounds = box;
        panel.Attributes.ExpireLayout();
        panel.Attributes.PerformLayout();
        MoveTo(panel, box.Left, box.Top);
    }

    /// <summary>
    /// Rebuilds a station's control views. In MainAndStation mode it builds tiered control groups
    /// at the station plus a front group of linked views near the file start, with jump navigation.
    /// In other modes it removes all views and navigation.
    /// </summary>
    private static void PrepareControlViews(GH_Document document, DaltaLorStationComponent station, List<GH_Group> groups)
    {
        var final = station.Presentation.Controls == StationControlLayoutMode.MainAndStation;
        var front = FrontObjects(document, station).ToArray();
        var navigation = LocalNavigation(document, station).ToArray();
        // Navigation, when present, must be exactly one jump and one label.
        if (navigation.Length != 0 && (navigation.Count(item => item is GH_JumpObject) != 1 || navigation.Count(item => item is GH_Scribble) != 1))
            throw new InvalidOperationException("JUMP_OWNERSHIP: incomplete or duplicated return navigation; preserve it.");
        // A front group may only contain front objects, front objects may not sit in other groups,
        // and every jump must target this station.
        foreach (var group in front.OfType<GH_Group>())
            if (group.ObjectIDs.Any(id => front.All(o => o.InstanceGuid != id))) throw new InvalidOperationException("JUMP_OWNERSHIP: altered front group; preserve it.");
        foreach (var item in front.Where(o => o is not GH_Group))
            if (document.Objects.OfType<GH_Group>().Any(g => g.ObjectIDs.Contains(item.InstanceGuid) && !front.Contains(g)))
                throw new InvalidOperationException("JUMP_OWNERSHIP: regrouped front navigation; preserve it.");
        foreach (var jump in front.Concat(navigation).OfType<GH_JumpObject>())
            if (jump.JumpGroup != station.InstanceGuid) throw new InvalidOperationException("JUMP_OWNERSHIP: changed jump target; preserve it.");
        // Return anchors must be jumps or scribbles and must sit outside every group.
        foreach (var anchor in navigation)
            if (anchor is not GH_JumpObject and not GH_Scribble || document.Objects.OfType<GH_Group>().Any(g => g.ObjectIDs.Contains(anchor.InstanceGuid)))
                throw new InvalidOperationException("JUMP_OWNERSHIP: changed navigation membership; preserve it.");
        // Front views must be unwired, unlocked and grouped only in front groups before they can
        // be deleted or reused.
        foreach (var view in front.OfType<IGH_Param>()) RequireUnwiredView(document, view, front.OfType<GH_Group>().ToArray());
        if (!final)
        {
            foreach (var anchor in navigation) document.RemoveObject(anchor, false);
            // Restores base labels on supported controls, dropping the copy suffixes added in
            // MainAndStation mode.
            foreach (var view in groups.SelectMany(group => GroupObjects(document, group)).Where(LinkedControlViews.Supported))
                view.NickName = DaltaLor.Core.LinkedControlPolicy.BaseLabel(view.NickName);
            foreach (var item in front) document.RemoveObject(item, false);
            foreach (var group in groups.ToArray())
            {
                foreach (var view in GroupObjects(document, group).OfType<ILinkedControlView>().Cast<IGH_DocumentObject>().ToArray())
                {
                    RequireUnwiredView(document, (IGH_Param)view, new[] { group });
                    group.RemoveObject(view.InstanceGuid);
                    document.RemoveObject(view, false);
                }
                // A group left with only its title is deleted together with the title.
                if (GroupObjects(document, group).All(item => item is GH_Scribble)) { foreach (var item in GroupObjects(document, group)) document.RemoveObject(item, false); document.RemoveObject(group, false); groups.Remove(group); }
            }
            return;
        }
        var secondaryGroups = groups.Where(group => !group.Description.StartsWith(StateGroupMarker, StringComparison.Ordinal)).ToArray();
        var controls = secondaryGroups.SelectMany(group => GroupObjects(document, group))
            .Where(o => o is not GH_Scribble).Distinct().ToList();
        var ports = station.PresentationDefinition!.Inputs;
        foreach (var port in ports.Where(p => p.ProjectSource is not null))
        {
            // For each input with a project source, the matching supported control is looked up.
            // When the station's groups do not already hold it or a view of it, a local linked
            // view is created.
            var source = document.Objects.FirstOrDefault(o => LinkedControlViews.Supported(o)
                && SliderFamilyCanvasControl.FromObject(o).Id.Equals(port.ProjectSource!.ControlId, StringComparison.OrdinalIgnoreCase));
            if (source is not null && !controls.Any(o => ReferenceEquals(o, source)
                || o is ILinkedControlView linked && linked.Link.Source == source.InstanceGuid))
                controls.Add(LinkedControlViews.Create(document, source, station.InstanceGuid, false));
        }
        if (controls.Count == 0) { foreach (var item in front.Concat(navigation)) document.RemoveObject(item, false); return; }
        // A station may have at most 64 controls.
        if (controls.Count > 64) throw new InvalidOperationException("TWIN_LIMIT: at most 64 controls per Station.");
        // Finds the definition input a control or view belongs to: by the project-source id of the
        // view's source, by the auto-ui description, or by being a direct source of the station
        // input carrying that id.
        StationParameterDefinition? PortOf(IGH_DocumentObject item)
        {
            var view = item as ILinkedControlView;
            var source = view is null ? item : document.FindObject(view.Link.Source, false);
            if (source is null) return null;
            var id = LinkedControlViews.Supported(source) ? SliderFamilyCanvasControl.FromObject(source).Id : null;
            return ports.FirstOrDefault(p => id is not null && string.Equals(p.ProjectSource?.ControlId, id, StringComparison.OrdinalIgnoreCase)
                || source.Description == $"DaltaLor auto-ui:{station.InstanceGuid:D}:{p.Id}"
                || station.Params.Input.Any(input => DaltaLor.Core.ParameterIdentity.TryReadId(input.Description, out var value) && value == p.Id && input.Sources.Cast<IGH_DocumentObject>().Contains(source)));
        }
        var primary = controls.Where(o =>
        {
            var port = PortOf(o);
            // Controls with no matching input count as primary.
            return port is null || !DaltaLor.Core.LinkedControlPolicy.IsExtra(port);
        }).ToArray();
        var extra = controls.Except(primary).ToArray();
        // All previous non-State groups and their titles are deleted and rebuilt as tiers.
        foreach (var old in secondaryGroups)
        {
            foreach (var scribble in GroupObjects(document, old).OfType<GH_Scribble>()) document.RemoveObject(scribble, false);
            document.RemoveObject(old, false); groups.Remove(old);
        }
        var tiers = new List<(IGH_DocumentObject[] Items, string Role, string Label)>();
        if (primary.Length != 0) tiers.Add((primary, "primary", "Hauptparameter"));
        // Extra controls are grouped by theme and split into chunks of eight, and themes with
        // several chunks get numbered labels. Example: 19 extras in one theme give groups "… 1",
        // "… 2" and "… 3" holding 8, 8 and 3.
        foreach (var theme in extra.GroupBy(o => DaltaLor.Core.LinkedControlPolicy.ExtraTheme(PortOf(o))))
        {
            var chunks = theme.Chunk(8).ToArray();
            for (var index = 0; index < chunks.Length; index++) tiers.Add((chunks[index], "secondary", "Zusatzparameter – " + theme.Key + (chunks.Length > 1 ? " " + (index + 1) : "")));
        }
        foreach (var tier in tiers)
        {
            if (tier.Items.Length == 0) continue;
            var group = MakeGroup(document, station, tier.Items, StationModuleLayoutPlanner.DisplayTitle(station.NickName) + " " + tier.Label);
            // The tier role is inserted before ":owner:", so OverflowGroups and StyleControlGroups
            // can find secondary groups while Identity still finds the owner.
            group.Description = group.Description.Replace(":owner:", ":tier:" + tier.Role + ":owner:", StringComparison.Ordinal);
            groups.Add(group);
        }
        // Front views are needed for the source controls of the primary items.
        var needed = primary.Select(item => item is ILinkedControlView linked ? document.FindObject(linked.Link.Source, false) : item)
            .OfType<IGH_DocumentObject>().Where(LinkedControlViews.Supported).Distinct().ToArray();
        var oldViews = front.OfType<ILinkedControlView>().ToArray();
        // Old front views whose source is no longer needed are removed; the rest are reused
        // instead of recreated.
        foreach (var view in oldViews.Where(v => needed.All(s => s.InstanceGuid != v.Link.Source))) document.RemoveObject((IGH_DocumentObject)view, false);
        var sources = needed.Select(source => oldViews.Where(v => v.Link.Source == source.InstanceGuid).Cast<IGH_DocumentObject>().SingleOrDefault()
            ?? LinkedControlViews.Create(document, source, station.InstanceGuid, true)).ToArray();
        foreach (var view in sources)
        {
            var sourceId = ((ILinkedControlView)view).Link.Source;
            var label = DaltaLor.Core.LinkedControlPolicy.BaseLabel(needed.Single(o => o.InstanceGuid == sourceId).NickName);
            view.NickName = label;
            // Primary items at the station get the base label plus " (Copy)", while the front view
            // takes the plain base label.
            foreach (var repeated in primary.Where(o => o.InstanceGuid == sourceId || o is ILinkedControlView linked && linked.Link.Source == sourceId)) repeated.NickName = label + " (Copy)";
        }
        // The old front group, its title and its jump and label are removed; the surviving views
        // join the new front group.
        foreach (var anchor in front.Where(o => o is not ILinkedControlView)) document.RemoveObject(anchor, false);
        if (sources.Length == 0) { foreach (var anchor in navigation) document.RemoveObject(anchor, false); return; }
        var generatedFront = MakeGroup(document, station, sources, StationModuleLayoutPlanner.DisplayTitle(station.NickName) + " Hauptparameter");
        // The front group and its title are retagged so Identity gives them no owner; FrontObjects
        // finds them instead.
        generatedFront.Description = "DaltaLor front-controls:" + station.InstanceGuid.ToString("D");
        foreach (var title in GroupObjects(document, generatedFront).OfType<GH_Scribble>()) title.Description = "DaltaLor front-controls:" + station.InstanceGuid.ToString("D");
        AddNavigation(document, station, generatedFront);
    }

    private static IEnumerable<IGH_DocumentObject> LocalNavigation(GH_Document document, DaltaLorStationComponent station)
        => document.Objects.Where(o => o.Description.StartsWith(NavigationMarker + station.InstanceGuid.ToString("D") + ":", StringComparison.Ordinal));

    /// <summary>
    /// Adds a jump and label under the front group and, once per station, a return jump and label
    /// at the station.
    /// </summary>
    private static void AddNavigation(GH_Document document, DaltaLorStationComponent station, GH_Group frontGroup)
    {
        var displayName = StationModuleLayoutPlanner.DisplayTitle(station.NickName);
        var frontBox = Bounds(frontGroup);
        var frontJump = new GH_JumpObject
        {
            JumpGroup = station.InstanceGuid,
            NickName = "Jump to " + displayName,
            Description = "DaltaLor front-controls:" + station.InstanceGuid.ToString("D")
        };
        var hasExtraControls = station.PresentationDefinition!.Inputs.Any(DaltaLor.Core.LinkedControlPolicy.IsExtra);
        var frontLabel = new GH_Scribble
        {
            Text = "Jump to " + displayName + (hasExtraControls ? "\nHaupt- und Zusatzparameter bei der Station" : "\nParameter bei der Station"),
            Description = "DaltaLor front-controls:" + station.InstanceGuid.ToString("D"),
            Font = new Font("Arial", 16)
        };
        foreach (var item in new IGH_DocumentObject[] { frontJump, frontLabel })
        {
            item.CreateAttributes();
            if (!document.AddObject(item, false)) throw new InvalidOperationException("Cannot create native navigation.");
            // The jump goes 12 from the group's left edge and the label after the jump width plus
            // 28, both 12 below the group.
            MoveTo(item, frontBox.Left + (item == frontJump ? 12 : Bounds(frontJump).Width + 28), frontBox.Bottom + 12);
            frontGroup.AddObject(item.InstanceGuid);
        }
        frontGroup.Attributes.ExpireLayout(); frontGroup.Attributes.PerformLayout();
        // Return anchors are only created when missing; Apply positions them in the extra-controls
        // area.
        if (LocalNavigation(document, station).Any()) return;
        var jump = new GH_JumpObject { JumpGroup = station.InstanceGuid, NickName = "Jump Back to Main Input",
            Description = NavigationMarker + station.InstanceGuid.ToString("D") + ":jump" };
        var label = new GH_Scribble { Text = "Jump Back to Main Input",
            Description = NavigationMarker + station.InstanceGuid.ToString("D") + ":label", Font = new Font("Arial", 16) };
        foreach (var item in new IGH_DocumentObject[] { jump, label })
        {
            item.CreateAttributes();
            if (!document.AddObject(item, false)) throw new InvalidOperationException("Cannot create native return navigation.");
        }
    }

    /// <summary>
    /// Front objects are the front group, its title and jump, and the views tagged as front for
    /// this station.
    /// </summary>
    private static IEnumerable<IGH_DocumentObject> FrontObjects(GH_Document document, DaltaLorStationComponent station)
        => document.Objects.Where(o => o.Description == "DaltaLor front-controls:" + station.InstanceGuid.ToString("D")
            || o.Description.StartsWith("DaltaLor linked-control:" + station.InstanceGuid.ToString("D") + ":front:", StringComparison.Ordinal));

    private static void RequireUnwiredView(GH_Document document, IGH_Param view, IReadOnlyList<GH_Group> allowed)
    {
        if (view.Locked || view.SourceCount != 0 || view.Recipients.Count != 0 || document.Objects.OfType<GH_Group>().Any(g => g.ObjectIDs.Contains(view.InstanceGuid) && !allowed.Contains(g)))
            throw new InvalidOperationException("TWIN_OWNERSHIP: preserve wired, locked or regrouped views.");
    }

    /// <summary>
    /// Stacks each station's front group in a column from the file-start origin, 40 apart, avoiding
    /// all other objects. No group is placed above its station's title group top, or the station
    /// top when there is no title group.
    /// </summary>
    private static void PlaceFrontControlViews(GH_Document document, IReadOnlyList<DaltaLorStationComponent> stations)
    {
        var front = stations.SelectMany(station => FrontObjects(document, station)).ToHashSet();
        var reserved = document.Objects.Where(o => !front.Contains(o)).Select(Bounds).ToList();
        var origin = FileStartOrigin(document);
        foreach (var station in stations)
            foreach (var group in FrontObjects(document, station).OfType<GH_Group>())
            {
                var title = document.Objects.FirstOrDefault(o => o.Description == TitleGroupMarker + station.InstanceGuid.ToString("D"));
                var top = title is null ? Bounds(station).Top : Bounds(title).Top;
                // The lane offset is subtracted so the front controls of offset stations line up
                // with the base row.
                if (station.Presentation?.Flow == StationFlowLayout.Offset) top -= station.LayoutLaneOffset;
                origin.Y = Math.Max(origin.Y, top);
                var target = StationControlLayoutPolicy.PlaceColumn(origin, Bounds(group).Size, reserved);
                MoveGroup(document, group, target.Location); reserved.Add(Bounds(group)); origin.Y = target.Bottom + 40;
            }
    }

    /// <summary>
    /// Returns the row of the lowest-numbered earlier step of the same workflow that is not being
    /// moved, as its centre minus its lane offset. Returns null when there is no workflow or no
    /// such step.
    /// </summary>
    private static float? WorkflowRow(GH_Document document, DaltaLorStationComponent station,
        IReadOnlyList<DaltaLorStationComponent> moving)
    {
        if (station.LayoutWorkflowId == Guid.Empty) return null;
        var previous = document.Objects.OfType<DaltaLorStationComponent>()
            .Where(s => !moving.Contains(s) && s.LayoutWorkflowId == station.LayoutWorkflowId && s.LayoutStep < station.LayoutStep)
            .OrderBy(s => s.LayoutStep).ThenBy(s => s.InstanceGuid).FirstOrDefault();
        if (previous is null) return null;
        var box = Bounds(previous);
        return box.Top + box.Height / 2 - previous.LayoutLaneOffset;
    }

    /// <summary>
    /// Picks a vertical lane offset: 0 for the first ordinal, otherwise a lane chosen by crossing
    /// count with a preferred lane that cycles +1000, -1000, 0.
    /// </summary>
    private static float ChooseLane(GH_Document document, DaltaLorStationComponent station, PointF center, float row, int ordinal)
    {
        if (ordinal <= 0) return 0;
        var sources = SourceStations(station).Where(source => source != station).ToArray();
        // Obstacles are the whole modules of other stations lying left of the target, excluding
        // its sources.
        var obstacles = document.Objects.OfType<DaltaLorStationComponent>()
            .Where(source => source != station && !sources.Contains(source) && Bounds(source).Right < center.X)
            .Select(source => Union(Members(document, source,
                document.Objects.OfType<GH_Group>().Where(group => Identity(group).Id == source.InstanceGuid.ToString("D")).ToArray()).Select(Bounds)))
            .ToArray();
        // Example: ordinal 4 gives 4 % 3 = 1, so +1000 is preferred.
        var preferred = ordinal % 3 == 1 ? OffsetSpan : ordinal % 3 == 2 ? -OffsetSpan : 0;
        return new[] { preferred, 0, OffsetSpan, -OffsetSpan }.Distinct().OrderBy(lane =>
        {
            var crossings = 0;
            foreach (var source in sources)
            {
                var start = Bounds(source);
                var beginning = new PointF(start.Right, start.Top + start.Height / 2);
                // Samples 19 points of a cubic Bézier from the source's right middle to the target
                // at row plus lane, with horizontal tangents at both ends, and counts the points
                // inside obstacles.
                for (var step = 1; step < 20; step++)
                {
                    var t = step / 20f; var p = 1 - t;
                    var bend = center.X - beginning.X;
                    var x = p * p * p * beginning.X + 3 * p * p * t * (beginning.X + bend * .5f)
                        + 3 * p * t * t * (center.X - bend * .5f) + t * t * t * center.X;
                    var y = (p * p * p + 3 * p * p * t) * beginning.Y + (3 * p * t * t + t * t * t) * (row + lane);
                    crossings += obstacles.Count(box => box.Contains(x, y));
                }
            }
            // Each crossing costs 10 and a non-preferred lane costs 1. OrderBy is stable, so ties
            // keep the candidate order.
            return crossings * 10 + (lane == preferred ? 0 : 1);
        }).First();
    }

    /// <summary>
    /// Line breaks become spaces and the result is cut to 64 characters. Replace keeps the length,
    /// so the range stays inside the string.
    /// </summary>
    internal static string Abbreviate(string text) => text.Replace('\r', ' ').Replace('\n', ' ')[..Math.Min(text.Length, 64)];
}
