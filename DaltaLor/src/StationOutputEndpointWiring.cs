/*
 * Picks the parameter to use as an output endpoint. With no candidates it returns the source
 * itself. Otherwise there must be exactly one candidate, and it must match the conditions checked
 * below, or an exception stops the operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;

namespace DaltaLor;

/// <summary>Resolve the expected output endpoint, rejecting one that is locked or whose conversion was altered.</summary>
internal static class StationOutputEndpointWiring {
    internal static IGH_Param Resolve(IGH_Param source, IEnumerable<IGH_Param> candidates) {
        IGH_Param[] array = candidates.ToArray();
        if (array.Length == 0) return source;
        // The candidate must be unlocked, of the source's exact type and fed only by that source.
        // It must also use no data mapping, reverse or simplify, and have tree access.
        if (array.Length != 1 || array[0].Locked || array[0].GetType() != source.GetType() || array[0].SourceCount != 1 || !ReferenceEquals(array[0].Sources[0], source)
            || array[0].DataMapping != GH_DataMapping.None || array[0].Reverse || array[0].Simplify || array[0].Access != GH_ParamAccess.tree)
            throw new InvalidOperationException("STATION_ENDPOINT_NOT_NEUTRAL: preserve the altered output container; human inspection required.");
        return array[0];
    }
}
