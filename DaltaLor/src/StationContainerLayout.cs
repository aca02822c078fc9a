/*
 * Creates, wires and positions the loose Grasshopper parameters, or containers, that sit beside a
 * station component and stand in for its ports on the canvas. Each container is tagged through its
 * Description, and every method finds containers again by that tag: Create stamps it, Insert and
 * PublicOutput look it up before creating one, and Arrange collects containers by prefix to lay
 * them out. Insert builds output containers for all fresh stations before any input containers.
 * That way an input can be routed through an output container made in the same call. PublicOutput
 * resolves an output endpoint on demand and can create a missing container inside an active plan
 * mutation.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using DaltaLor.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DaltaLor
{
    internal static class StationContainerLayout
    {
        /// <summary>
        /// Layout is on when at least one document object implementing the preference interface
        /// opts in, so a document with none returns false.
        /// </summary>
        internal static bool Enabled(GH_Document document) =>
            document.Objects.OfType<IStationContainerPreference>().Any(start => start.UseStationContainers);
        /// <summary>
        /// A container is recognised only by its ordinal Description prefix, and it must be a
        /// parameter rather than a component.
        /// </summary>
        internal static bool IsContainer(IGH_DocumentObject item) =>
            item is IGH_Param && item.Description.StartsWith("DaltaLor station-container:", StringComparison.Ordinal);
        /// <summary>
        /// Insert uses this to skip an input already fed by an input-side container, so calling
        /// Insert again does not stack a second container in front of it.
        /// </summary>
        internal static bool HasInputContainer(IGH_Param input) => input.Sources.Any(
            source => IsContainer(source) && source.Description.Contains(":input:", StringComparison.Ordinal));

        /// <summary>
        /// Returns the parameter that downstream wiring should use for a station output. A source
        /// on a non-station object, or one whose id is not in the presentation definition, comes
        /// back unchanged. Otherwise the matching containers go to
        /// StationOutputEndpointWiring.Resolve, and when createMissing is set a missing container
        /// is created first.
        /// </summary>
        internal static IGH_Param PublicOutput(
            GH_Document document,
            IGH_DocumentObject sourceObject,
            IGH_Param source,
            bool createMissing = false)
        {
            if (sourceObject is DaltaLorStationComponent station &&
                ParameterIdentity.TryReadId(source.Description, out var id) &&
                station.PresentationDefinition?.Outputs.Any(port => port.Id == id) == true)
            {
                var marker = StationContainerPolicy.Description(
                    station.InstanceGuid,
                    "output",
                    id);
                // The match is exact Description equality, so several containers can match, and
                // all of them are handed to Resolve.
                var render = document.Objects.OfType<IGH_Param>()
                    .Where(item => item.Description == marker).ToArray();
                if (render.Length == 0 && createMissing)
                {
                    // If the presentation does not enable containers, nothing is created and
                    // Resolve receives the empty array.
                    if (!(station.Presentation?.Containers ?? false))
                        return StationOutputEndpointWiring.Resolve(source, render);
                    // Creating a container changes the document, so it is allowed only during an
                    // active plan mutation and only on an unlocked station; in any other case the
                    // method throws rather than edit the canvas.
                    if (!GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document) ||
                        station.Locked)
                    {
                        throw new InvalidOperationException(
                          "STATION_ENDPOINT_SCOPE: current transaction and unlocked source required.");
                    }
                    // The outer check guarantees at least one port with this id, but Single still
                    // throws if the definition lists the id twice.
                    var definition = station.PresentationDefinition.Outputs.Single(p => p.Id == id);
                    var created = Create(document, station, definition, "output");
                    created.AddSource(source);
                    created.WireDisplay = StationEndpointDisplay.LocalWire(
                        definition.Type,
                        Options(station));
                    // Layout runs first so Bounds holds the real width and height used for
                    // placement.
                    created.Attributes.PerformLayout();
                    // The other output containers of the same station, not counting the new one,
                    // decide where the new one stacks.
                    var containers = document.Objects.OfType<IGH_Param>().Where(p =>
                        !ReferenceEquals(p, created) &&
                        p.Description.StartsWith(
                            $"DaltaLor station-container:{station.InstanceGuid:D}:output:",
                            StringComparison.Ordinal)).ToArray();
                    // The new container right-aligns with the existing column, or goes 300 units
                    // right of the station if there is no column yet. For example, a station with
                    // right edge 500 and no siblings gives right = 800 and top = station top + 35.
                    // With siblings whose lowest bottom is 420, top = 455.
                    var right = containers.Select(p => p.Attributes.Bounds.Right).DefaultIfEmpty(
                        station.Attributes.Bounds.Right + 300f).Max();
                    var top = containers.Select(p => p.Attributes.Bounds.Bottom).DefaultIfEmpty(
                        station.Attributes.Bounds.Top) .Max() + 35f;
                    var requested = new RectangleF(
                        right - created.Attributes.Bounds.Width,
                        top,
                        created.Attributes.Bounds.Width,
                        created.Attributes.Bounds.Height);
                    // Only offset.X is applied below, so the container keeps the requested row and
                    // is moved sideways to avoid overlap.
                    var offset = StationModuleLayoutPlanner.FreeOffset(
                        requested,
                        document.Objects.Where(o => !ReferenceEquals(o, created) &&
                                                   o.Attributes != null)
                                .Select(o => o.Attributes.Bounds)
                                .ToArray());
                    // Pivot and Bounds.Left/Top need not coincide, so the pivot is shifted by the
                    // gap between the current bounds and the requested rectangle.
                    created.Attributes.Pivot = new PointF(
                        created.Attributes.Pivot.X + requested.Left + offset.X -
                        created.Attributes.Bounds.Left,
                        created.Attributes.Pivot.Y + requested.Top - created.Attributes.Bounds.Top);
                    // The layout is recomputed so Bounds reflects the moved pivot.
                    created.Attributes.ExpireLayout();
                    created.Attributes.PerformLayout();
                    render = new[] { created };
                }
                return StationOutputEndpointWiring.Resolve(source, render);
            }
            return source;
        }

        /// <summary>
        /// For freshly placed stations, this gives each output port a container and routes each
        /// qualifying input through a new input container.
        /// </summary>
        internal static void Insert(
            GH_Document document,
            IReadOnlyList<(GH_Component Component, StationDefinition Definition)> fresh)
        {
            foreach (var pair in fresh)
            {
                var station = pair.Component;
                foreach (var port in pair.Definition.Outputs)
                {
                    // An output that already has a container with the exact marker is skipped.
                    if (document.Objects.Any(item => item.Description ==
                        StationContainerPolicy.Description(
                            station.InstanceGuid,
                            "output",
                            port.Id))) continue;
                    // Find throws if no port carries this id or more than one does.
                    var stationOutput = Find(station.Params.Output, port.Id);
                    var render = Create(document, station, port, "output");
                    render.AddSource(stationOutput);
                    render.WireDisplay = StationEndpointDisplay.LocalWire(
                        port.Type,
                        Options(station));
                }
            }
            foreach (var pair in fresh)
            {
                var station = pair.Component;
                foreach (var input in pair.Definition.Inputs)
                {
                    var stationInput = Find(station.Params.Input, input.Id);
                    // An input is skipped if a container already feeds it, or if the policy says
                    // it needs none for its current source count.
                    if (HasInputContainer(stationInput) ||
                        !StationContainerPolicy.NeedsInput(input, stationInput.SourceCount)) continue;
                    // The sources are copied first, because RemoveAllSources below empties the
                    // live list.
                    var upstream = stationInput.Sources.ToArray();
                    var render = Create(document, station, input, "input");
                    foreach (var source in upstream)
                    {
                        // The code prefers an existing output container that passes this exact
                        // source through unchanged. Such a container has the same parameter type,
                        // a single source, and no mapping, reverse, simplify or lock. The new
                        // input container then reads from the upstream station's container instead
                        // of from the raw output.
                        var exact = document.Objects.OfType<IGH_Param>().FirstOrDefault(
                            candidate => IsContainer(candidate) &&
                                 candidate.Description.Contains(":output:", StringComparison.Ordinal) &&
                                 candidate.GetType() == source.GetType() &&
                                 candidate.SourceCount == 1 &&
                                 candidate.DataMapping == GH_DataMapping.None &&
                                 !candidate.Reverse && !candidate.Simplify && !candidate.Locked &&
                                 ReferenceEquals(candidate.Sources[0], source));
                        render.AddSource(exact ?? source);
                    }
                    render.WireDisplay = Wire(input.Type);
                    // The container takes the upstream sources first, and only then does the
                    // station input switch to reading from the container alone.
                    stationInput.RemoveAllSources();
                    stationInput.AddSource(render);
                    stationInput.WireDisplay = StationEndpointDisplay.LocalWire(input.Type, Options(station));
                }
            }
        }

        /// <summary>
        /// Places a station's containers in two columns, 190 units left and right of the station,
        /// in rows around its vertical centre. It then pushes that station's auto, guidance and
        /// history UI objects clear of each column.
        /// </summary>
        internal static void Arrange(GH_Document document, GH_Component station)
        {
            // The station is laid out again so its bounds are current before anything is
            // positioned against them.
            station.Attributes.PerformLayout();
            var bounds = station.Attributes.Bounds;
            foreach (var side in new[] { "input", "output" })
            {
                var prefix = $"DaltaLor station-container:{station.InstanceGuid:D}:{side}:";
                var ports = document.Objects.OfType<IGH_Param>().Where(p => p.Description.StartsWith(
                    prefix,
                    StringComparison.Ordinal)).ToArray();
                // The rows follow the order of document.Objects.
                for (var i = 0; i < ports.Length; i++)
                {
                    var port = ports[i];
                    port.Attributes.Pivot = new PointF(
                        side == "input" ? bounds.Left - 190f :
                                          bounds.Right + 190f,
                        StationContainerPolicy.RowY(
                            bounds.Top + bounds.Height / 2, ports.Length, i));
                    port.Attributes.ExpireLayout();
                    port.Attributes.PerformLayout();
                }

                var portBounds = ports.Select(p => p.Attributes.Bounds).ToArray();
                // A side with no containers moves nothing.
                if (portBounds.Length == 0) continue;
                var occupied = portBounds.Aggregate(RectangleF.Union);
                var description = $"DaltaLor auto-ui:{station.InstanceGuid:D}:";
                var guidance = $"DaltaLor guidance-ui:{station.InstanceGuid:D}";
                var history = $"DaltaLor station-history-ui:{station.InstanceGuid:D}:";
                foreach (var item in document.Objects.Where(item =>
                    item.Description.StartsWith(description, StringComparison.Ordinal) ||
                    item.Description.StartsWith(guidance, StringComparison.Ordinal) ||
                    item.Description.StartsWith(history, StringComparison.Ordinal)))
                {
                    item.Attributes.PerformLayout();
                    var current = item.Attributes.Bounds;
                    // The protected area adds 40 units on each horizontal side and 20 on each
                    // vertical side. A 100 by 200 column therefore guards a 180 by 240 area.
                    var protectedArea = RectangleF.Inflate(occupied, 40f, 20f);
                    if (!current.IntersectsWith(protectedArea)) continue;
                    // On the input side the item moves left until its right edge meets the area's
                    // left edge; on the output side it moves right until its left edge meets the
                    // area's right edge. For example, Left 100 and item Right 130 give a delta of
                    // -30. Only X changes.
                    var delta = side == "input" ? protectedArea.Left - current.Right :
                        protectedArea.Right - current.Left;
                    item.Attributes.Pivot = new PointF(
                        item.Attributes.Pivot.X + delta, item.Attributes.Pivot.Y);
                    item.Attributes.ExpireLayout();
                    item.Attributes.PerformLayout();
                }
            }
        }

        /// <summary>
        /// Ids are compared case-insensitively, and descriptions without a readable id are ignored.
        /// Single throws on zero or duplicate matches.
        /// </summary>
        private static IGH_Param Find(IEnumerable<IGH_Param> ports, string id) =>
            ports.Single(p => ParameterIdentity.TryReadId(p.Description, out var value) &&
                              value.Equals(id, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Geometry types get a faint wire and all others a hidden one; Insert uses this for new
        /// input containers.
        /// </summary>
        private static GH_ParamWireDisplay Wire(string type) =>
            StationContainerPolicy.IsGeometry(type) ? GH_ParamWireDisplay.faint : GH_ParamWireDisplay.hidden;
        /// <summary>
        /// Components that are not DaltaLor stations, or stations with no presentation, fall
        /// back to legacy options with local value wires hidden.
        /// </summary>
        private static StationPresentationOptions Options(GH_Component station) =>
            (station as DaltaLorStationComponent)?.Presentation ??
            StationPresentationOptions.Legacy(
                true,
                StationControlLayoutMode.MainAndStation);

        /// <summary>
        /// Returns a new, empty parameter of the same geometry kind as the source. Any other
        /// parameter type throws.
        /// </summary>
        internal static IGH_Param CreateParameter(IGH_Param source) => source switch
        {
            Param_Mesh => new Param_Mesh(),
            Param_Brep => new Param_Brep(),
            Param_Surface => new Param_Surface(),
            Param_Curve => new Param_Curve(),
            Param_Geometry => new Param_Geometry(),
            Param_Point => new Param_Point(),
            _ => throw new InvalidOperationException(
                "LAYOUT_WAYPOINT_TYPE: only known geometry containers are supported.")
        };

        private static IGH_Param Create(
            GH_Document document,
            GH_Component station,
            StationParameterDefinition port,
            string side)
        {
            // The type string is lower-cased invariantly before matching, and an unlisted type
            // throws.
            IGH_Param parameter = port.Type.ToLowerInvariant() switch
            {
                "number" => new Param_Number(),
                "integer" => new Param_Integer(),
                "boolean" => new Param_Boolean(),
                "text" => new Param_String(),
                "point" => new Param_Point(),
                "vector" => new Param_Vector(),
                "plane" => new Param_Plane(),
                "curve" => new Param_Curve(),
                "brep" => new Param_Brep(),
                "mesh" => new Param_Mesh(),
                "geometry" => new Param_Geometry(),
                _ => throw new InvalidOperationException("Unsupported Station container type.")
            };
            parameter.NickName = parameter.Name = StationEndpointDisplay.TypedName(
                parameter,
                port.Name);
            parameter.Description = StationContainerPolicy.Description(
                station.InstanceGuid,
                side,
                port.Id);
            // Tree access with no mapping, reverse or simplify passes data through with its
            // structure unchanged.
            parameter.Access = GH_ParamAccess.tree;
            parameter.DataMapping = GH_DataMapping.None;
            parameter.Reverse = parameter.Simplify = false;
            // The preview is hidden so the container does not draw its geometry again on the
            // canvas.
            if (parameter is IGH_PreviewObject preview) preview.Hidden = true;
            // The attributes must exist before the object is added and before the later layout
            // calls use them.
            parameter.CreateAttributes();
            // If the document refuses the object, the method throws instead of returning a
            // parameter that was never added.
            if (!document.AddObject(parameter, false, int.MaxValue))
                throw new InvalidOperationException("Cannot add Station container.");
            return parameter;
        }
    }
}
