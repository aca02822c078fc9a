/*
 * Rewires and lays out the Grasshopper canvas objects of freshly generated Scene and Bake
 * workflows. PrepareFreshSceneInputs puts a hidden geometry container between each wired Scene
 * input and its sources. It tags that container through its Description so HasHiddenSceneInputRole
 * and LayoutFreshSceneInputs can find it, and so later runs skip it. PlaceFreshBakeFlows pairs
 * each fresh Bake with its fresh Scene and moves each pair past station objects. It adds every
 * placed cluster to a reservation list so later pairs avoid earlier ones. PrepareFreshBakeButtons
 * adds a labelled front button group per Bake and routes that button through a Boolean relay into
 * input 3.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace DaltaLor;
internal static partial class GrasshopperCanvasPlanExecutor
{
    /// <summary>
    /// Description prefixes for generated objects; BakeFrontMarker and BakeRelayMarker are followed
    /// here by the owning Bake's GUID in "D" format, which ties each created object to its Bake.
    /// </summary>
    internal const string BakeFrontMarker = "DaltaLor bake-front:";
    internal const string BakeRelayMarker = "DaltaLor bake-relay:";
    private const string ControlGroupMarker = "DaltaLor control-group:";
    [ThreadStatic] private static GH_Document _activeMutationDocument;
    internal const string ScenePackageOutputMarker = "DaltaLor scene-package-output:";
    internal const string ScenePackageInputMarker = "DaltaLor scene-package-input:";
    internal static void PrepareFreshSceneInputs(GH_Document document,
        IReadOnlyList<DaltaLorSceneLayersComponent> scenes)
    {
        foreach (var scene in scenes)
        {
            for (var index = 0; index < scene.Params.Input.Count; index++)
            {
                var source = scene.Params.Input[index];
                // Unwired inputs get no container.
                if (source.SourceCount == 0)
                {
                    continue;
                }
                // For input 2 this gives "DaltaLor scene-input:<scene guid>:2", and the hidden
                // form appends ":hidden".
                var marker = $"DaltaLor scene-input:{scene.InstanceGuid:D}:{index}";
                var hidden = marker + ":hidden";
                // A sole source already carrying either marker means the input was wrapped before,
                // so repeated calls leave it alone.
                if (source.SourceCount == 1 &&
                    (source.Sources[0].Description == hidden ||
                        source.Sources[0].Description == marker))
                {
                    continue;
                }
                // Tree access lets the container pass data through with its branch structure
                // intact.
                var container = new Param_Geometry
                {
                    Access = GH_ParamAccess.tree,
                    Hidden = true,
                    WireDisplay = GH_ParamWireDisplay.hidden,
                    Description = hidden
                };
                container.Name = container.NickName = StationEndpointDisplay.TypedName(
                    container, source.NickName);
                container.CreateAttributes();
                if (!document.AddObject(container, false, int.MaxValue))
                {
                    throw new InvalidOperationException("Cannot create Scene input container.");
                }
                // The sources are copied to an array before RemoveAllSources changes the list; the
                // container takes over every original source and becomes the input's only source.
                foreach (var sourceRole in source.Sources.ToArray())
                {
                    container.AddSource(sourceRole);
                }
                source.RemoveAllSources();
                source.AddSource(container);
                source.WireDisplay = GH_ParamWireDisplay.faint;
            }
        }
        // Layout runs only after all inputs are rewired, so every container is found.
        LayoutFreshSceneInputs(scenes);
    }
    /// <summary>
    /// Matches only Param_Geometry sources whose Description has this owner's GUID prefix and the
    /// ":hidden" suffix; the plain marker form accepted in PrepareFreshSceneInputs does not match
    /// here.
    /// </summary>
    internal static bool HasHiddenSceneInputRole(GH_Component owner, IGH_Param source) =>
        owner is DaltaLorSceneLayersComponent &&
        source is Param_Geometry &&
        source.Description.StartsWith(
            $"DaltaLor scene-input:{owner.InstanceGuid:D}:",
            StringComparison.Ordinal) &&
        source.Description.EndsWith(":hidden", StringComparison.Ordinal);
    internal static void LayoutFreshSceneInputs(
        IEnumerable<DaltaLorSceneLayersComponent> scenes)
    {
        foreach (var scene in scenes)
        {
            // The Scene is laid out first so its bounds are current before containers are placed
            // against them.
            scene.Attributes.PerformLayout();
            // Distinct keeps a container that feeds several inputs from being placed twice.
            var containers = scene.Params.Input.SelectMany(p => p.Sources)
                .Where(p => HasHiddenSceneInputRole(scene, p)).Distinct().ToArray();
            if (containers.Length == 0)
            {
                continue;
            }
            foreach (var container in containers)
            {
                container.Attributes.PerformLayout();
            }
            // Stack height with 20 px gaps: containers 40 and 60 high give 40 + 60 + 20 = 120.
            var total = containers.Sum(p => p.Attributes.Bounds.Height) + 20f * (containers.Length - 1);
            // Centres the stack on the Scene: top 100 and height 200 give y = 100 + (200 - 120) /
            // 2 = 140.
            var y = scene.Attributes.Bounds.Top + (scene.Attributes.Bounds.Height - total) / 2f;
            // Every container shares one left edge, putting the widest one's right edge 180 px
            // left of the Scene.
            var x = scene.Attributes.Bounds.Left - 180f - containers.Max(p => p.Attributes.Bounds.Width);
            foreach (var container in containers)
            {
                var bounds = container.Attributes.Bounds;
                MoveVisibleBoundsTo(container, x, y);
                // Uses the height read before the move, which moving does not change.
                y += bounds.Height + 20f;
            }
        }
    }
    /// <summary>
    /// Returns the Scene and Bake roots that were moved, or an empty set when no fresh pair exists.
    /// </summary>
    private static System.Collections.Generic.HashSet<IGH_Component>
        PlaceFreshBakeFlows(GH_Document document, IReadOnlyList<IGH_Component> fresh)
    {
        var movedFreshRoots = new System.Collections.Generic.HashSet<IGH_Component>();
        (DaltaLorStructuredBakeComponent Bake, DaltaLorSceneLayersComponent? Scene)[] ownedFreshBakeFlows =
            fresh.OfType<DaltaLorStructuredBakeComponent>()
                .Select(bake => (bake, Scene: SceneForBake(bake)))
                .Where(pair => pair.Scene is not null && fresh.Contains(pair.Scene)).ToArray();
        // Two fresh Bakes pointing at the same fresh Scene would give duplicate Scenes here, so
        // that case throws.
        if (ownedFreshBakeFlows.Select(p => p.Scene).Distinct().Count() !=
            ownedFreshBakeFlows.Length)
        {
            throw new InvalidOperationException("BAKE_LAYOUT: one fresh collector per Bake workflow required.");
        }
        if (ownedFreshBakeFlows.Length == 0)
        {
            return movedFreshRoots;
        }
        LayoutFreshSceneInputs(ownedFreshBakeFlows.Select(p => p.Scene!));
        foreach (var flow in ownedFreshBakeFlows)
        {
            LayoutFreshScenePackages(document, flow.Scene!, flow.Bake);
        }
        // Fresh clusters are left out of the reservations so a pair never collides with its own
        // objects.
        var allFresh = ownedFreshBakeFlows.SelectMany(p => Cluster(document, p.Scene!)
            .Concat(Cluster(document, p.Bake))).ToHashSet();
        var reservations = document.Objects.Where(o => !allFresh.Contains(o))
            .Select(BuildReservation).ToList();
        var stationAnchors = document.Objects.Where(o => o is DaltaLorStationComponent ||
            StationModuleLayout.Identity(o).Id is not null)
            .Select(o => o.Attributes.Bounds).ToArray();
        // With no stations the cursor starts at x = 0 + 100 and y = 300 + 40.
        var x = (stationAnchors.Select(b => b.Right).DefaultIfEmpty(0).Max()) + 100;
        var y = (stationAnchors.Select(b => b.Bottom).DefaultIfEmpty(300).Max()) + 40;
        var oldScenes = document.Objects.OfType<DaltaLorSceneLayersComponent>()
            .Where(s => !fresh.Contains(s)).ToArray();
        if (oldScenes.Length > 0)
        {
            // When older Scenes exist, x is raised to at least the leftmost edge of their
            // clusters.
            x = Math.Max(x, oldScenes.SelectMany(s => Cluster(document, s))
                .Select(o => BuildReservation(o).Bounds.Left).Min());
            var freshPackages = document.Objects.OfType<IGH_Component>().Where(c =>
                !fresh.Contains(c) && c is DaltaLorSceneLayersComponent or DaltaLorStructuredBakeComponent);
            // y moves 220 below the lowest non-fresh Scene or Bake cluster; DefaultIfEmpty(y -
            // 220) leaves y unchanged when there is none.
            y = Math.Max(y, (freshPackages.SelectMany(c => Cluster(document, c))
                .Select(o => BuildReservation(o).Bounds.Bottom).DefaultIfEmpty(y - 220))
                .Max() + 220);
        }
        foreach (var pair in ownedFreshBakeFlows)
        {
            var scene = Cluster(document, pair.Scene!);
            var bake = Cluster(document, pair.Bake);
            // The Scene cluster is put at the cursor, nudged off existing reservations, then
            // reserved itself before the Bake is placed.
            MoveCluster(scene, x, y);
            PlaceBundleWithoutCollision(scene, reservations, measuredCompanions: true);
            var sceneBounds = Union(scene.Select(o => BuildReservation(o).Bounds).ToArray());
            reservations.AddRange(scene.Select(BuildReservation));
            // The Bake starts 160 px right of the placed Scene, on the same row.
            MoveCluster(bake, sceneBounds.Right + 160, y);
            PlaceBundleWithoutCollision(bake, reservations, measuredCompanions: true);
            reservations.AddRange(bake.Select(BuildReservation));
            // The next pair starts 220 px below the lower of the two clusters.
            y = Math.Max(sceneBounds.Bottom, bake.Select(o => BuildReservation(o).Bounds.Bottom).Max()) + 220;
            movedFreshRoots.Add(pair.Scene!);
            movedFreshRoots.Add(pair.Bake);
        }
        return movedFreshRoots;
    }
    /// <summary>
    /// Gives the component first, then its plan companions, without duplicates; the cast throws for
    /// a component that does not implement IDaltaLorPlanCompanionOwner.
    /// </summary>
    private static IGH_DocumentObject[] Cluster(GH_Document document, IGH_Component component) =>
        ((IDaltaLorPlanCompanionOwner)component).PlanCompanions(document)
            .Prepend<IGH_DocumentObject>(component).Distinct().ToArray();
    /// <summary>
    /// Shifts the cluster so the top-left of its union lands at (left, top) and keeps relative
    /// offsets. With union (50, 10), an item at (70, 30) moved to (200, 100) ends at (220, 120).
    /// </summary>
    private static void MoveCluster(IGH_DocumentObject[] cluster, float left, float top)
    {
        var original = Union(cluster.Select(o => BuildReservation(o).Bounds).ToArray());
        foreach (var item in cluster)
        {
            var bounds = BuildReservation(item).Bounds;
            MoveVisibleBoundsTo(item,
                bounds.Left + left - original.Left, bounds.Top + top - original.Top);
        }
    }
    private static void PrepareFreshBakeButtons(GH_Document document,
        IReadOnlyList<DaltaLorStructuredBakeComponent> bakes)
    {
        foreach (var bake in bakes.Where(b => b.SupportsFrontButton))
        {
            // Input 3 needs exactly one source that is a button. More than one source makes
            // SingleOrDefault throw, and no source or a non-button one reaches the ownership
            // error.
            var existingButton = bake.Params.Input[3].Sources
                .SingleOrDefault() as GH_ButtonObject
                ?? throw new InvalidOperationException("BAKE_FRONT_OWNERSHIP: expected one fresh momentary button.");
            var marker = BakeFrontMarker + bake.InstanceGuid.ToString("D") + ":";
            // The label comes from the first Panel on input 1, trimmed, and falls back to the
            // Bake's NickName when blank.
            var label = bake.Params.Input[1].Sources.OfType<GH_Panel>()
                .Select(p => p.UserText.Trim()).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(label))
            {
                label = bake.NickName;
            }
            var button = new GH_ButtonObject
            {
                Name = "Bake Now — " + label,
                NickName = "Bake Now",
                Description = marker + "button"
            };
            var title = new GH_Scribble { Text = "Bake — " + label,
                Font = new Font("Arial", 16f), Description = marker + "title" };
            var group = new GH_Group { Name = "Bake — " + label,
                NickName = "Bake — " + label, Description = marker + "group",
                Colour = Color.White };
            var buttonRelay = new Param_Boolean
            {
                Name = "Bool-Bake",
                NickName = "Bool-Bake",
                Description = BakeRelayMarker + bake.InstanceGuid.ToString("D"),
                Access = GH_ParamAccess.list,
                WireDisplay = GH_ParamWireDisplay.hidden
            };
            foreach (var item in new IGH_DocumentObject[] { button, title, group, buttonRelay })
            {
                item.CreateAttributes();
                if (!document.AddObject(item, false, int.MaxValue))
                {
                    throw new InvalidOperationException("Cannot create front Bake controls.");
                }
            }
            // Title at the origin, button 12 px below it, before both are grouped.
            MoveVisibleBoundsTo(title, 0, 0);
            MoveVisibleBoundsTo(button, 0, title.Attributes.Bounds.Bottom + 12);
            group.AddObject(title.InstanceGuid);
            group.AddObject(button.InstanceGuid);
            // The group's layout is expired and redone so its bounds wrap the title and button
            // just added.
            group.Attributes.ExpireLayout();
            group.Attributes.PerformLayout();
            buttonRelay.AddSource(button);
            // Removing and re-adding the existing button puts the relay first and the original
            // button second among input 3's sources.
            bake.Params.Input[3].RemoveSource(existingButton);
            bake.Params.Input[3].AddSource(buttonRelay);
            bake.Params.Input[3].AddSource(existingButton);
            bake.Params.Input[3].WireDisplay = GH_ParamWireDisplay.faint;
            // Attached default objects are laid out again after input 3's sources change.
            DaltaLorCanvasLayout.LayoutAttachedDefaults(bake,
                DaltaLorCanvasLayout.CollectOwnedAttachedDefaults(bake));
        }
    }
}
