/*
 * Decides how wires into and out of station ports and their containers are drawn, and builds the
 * type-prefixed names that containers display. Geometry-typed wires stay faint, while value wires
 * are hidden when the station's options ask for it. LocalWire holds this shared rule and is used
 * both by the layout code when it creates containers and by Apply when display is re-applied to
 * existing ones.
 */
using Grasshopper.Kernel;
using DaltaLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using GrasshopperParameters = Grasshopper.Kernel.Parameters;

namespace DaltaLor
{
    internal static class StationEndpointDisplay
    {
        /// <summary>
        /// Each type is mapped to the NickName of a default instance, so the labels are whatever
        /// Grasshopper gives those parameters. TypedName can label only these twelve types.
        /// </summary>
        private static readonly IReadOnlyDictionary<Type, string> NativeTypeLabels =
            new IGH_Param[]
            {
                new GrasshopperParameters.Param_Number(),
                new GrasshopperParameters.Param_Integer(),
                new GrasshopperParameters.Param_Boolean(),
                new GrasshopperParameters.Param_String(),
                new GrasshopperParameters.Param_Point(),
                new GrasshopperParameters.Param_Vector(),
                new GrasshopperParameters.Param_Plane(),
                new GrasshopperParameters.Param_Curve(),
                new GrasshopperParameters.Param_Surface(),
                new GrasshopperParameters.Param_Brep(),
                new GrasshopperParameters.Param_Mesh(),
                new GrasshopperParameters.Param_Geometry()
            }.ToDictionary(parameter => parameter.GetType(), parameter => parameter.NickName);

        /// <summary>
        /// Geometry parameter kinds always get a faint wire; every other input and output is hidden
        /// only when hideLocalValues is true.
        /// </summary>
        internal static void ApplyPortDefaults(
            GH_Component owner,
            bool hideLocalValues)
        {
            foreach (var parameter in owner.Params.Input.Concat(owner.Params.Output))
            {
                var hide = hideLocalValues && parameter is not (
                    GrasshopperParameters.Param_Point or
                    GrasshopperParameters.Param_Vector or
                    GrasshopperParameters.Param_Plane or
                    GrasshopperParameters.Param_Curve or
                    GrasshopperParameters.Param_Surface or
                    GrasshopperParameters.Param_Brep or
                    GrasshopperParameters.Param_Mesh or
                    GrasshopperParameters.Param_Geometry);
                parameter.WireDisplay = hide
                    ? GH_ParamWireDisplay.hidden
                    : GH_ParamWireDisplay.faint;
            }
        }

        private static GH_ParamWireDisplay CrossWire(string type) =>
            StationContainerPolicy.IsGeometry(type)
                ? GH_ParamWireDisplay.faint
                : GH_ParamWireDisplay.hidden;

        /// <summary>
        /// When local value wires are not hidden, every type gets a faint wire; otherwise the
        /// geometry test picks between faint and hidden.
        /// </summary>
        internal static GH_ParamWireDisplay LocalWire(
            string type,
            StationPresentationOptions options) =>
            options.HideLocalValueWires ? CrossWire(type) : GH_ParamWireDisplay.faint;

        /// <summary>
        /// Re-applies the wire display of a Station's endpoint containers: input containers take
        /// the cross wire, the Station inputs they feed and the output containers the local wire.
        /// </summary>
        internal static void Apply(
            IReadOnlyList<IGH_Param> parameters,
            GH_Component station,
            StationDefinition definition,
            StationPresentationOptions options)
        {
            // Each port is paired with its side so that one loop handles inputs and outputs alike.
            foreach (var (port, side) in definition.Inputs.Select(p => (p, "input"))
                .Concat(definition.Outputs.Select(p => (p, "output"))))
            {
                var marker = StationContainerPolicy.Description(station.InstanceGuid, side, port.Id);
                // Every container that carries the marker is updated, not just the first one.
                foreach (var container in parameters.Where(p => p.Description == marker))
                {
                    if (side == "output") { container.WireDisplay = LocalWire(port.Type, options); continue; }
                    container.WireDisplay = CrossWire(port.Type);
                    // Only station inputs whose source list contains this container take the local
                    // wire.
                    foreach (var input in station.Params.Input.Where(i => i.Sources.Contains(container)))
                        input.WireDisplay = LocalWire(port.Type, options);
                }
            }
        }

        /// <summary>
        /// Prefixes the type label unless the trimmed name already equals it or starts with the
        /// label followed by a space, compared case-insensitively. With label L, " Height " becomes
        /// "L Height" and "l Height" is kept as it is. A parameter type not in the table throws.
        /// </summary>
        internal static string TypedName(IGH_Param parameter, string name)
        {
            if (!NativeTypeLabels.TryGetValue(parameter.GetType(), out var typeName))
                throw new InvalidOperationException(
                    "Unknown Station container label type.");
            var trimmed = name.Trim();
            return trimmed.Equals(typeName, StringComparison.OrdinalIgnoreCase) ||
                   trimmed.StartsWith(typeName + " ", StringComparison.OrdinalIgnoreCase)
                    ? trimmed
                    : typeName + " " + trimmed;
        }
    }
}
