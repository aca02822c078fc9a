/*
 * Flattens an output value of any shape into one ordered stream of plain leaf values, depth-first.
 * Null gives nothing, goo is unwrapped to its script value, data trees are walked branch by
 * branch, and any other non-string collection is walked item by item.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace DaltaLor
{
    public partial class DaltaLorStationComponent : GH_Component, IGH_VariableParameterComponent, IDaltaLorAttachedLayoutProfile, IDaltaLorDeferredCanvasPlacement, IDaltaLorWorkflowBundleStation
    {
        private enum StationHistoryAction
        {
            Save,
            Restore
        }

        private static IEnumerable<object> FlattenOutputValues(object value)
        {
            if (value is null)
            {
                yield break;
            }
            if (value is IGH_Goo goo)
            {
                // The unwrapped value may itself be a list or tree, so it goes back through the
                // same checks.
                foreach (var item in FlattenOutputValues(goo.ScriptVariable()))
                {
                    yield return item;
                }
                yield break;
            }
            if (value is IGH_Structure structure)
            {
                // Branches follow path index order, and a null item in a branch is dropped by the
                // first check.
                for (var pathIndex = 0; pathIndex < structure.PathCount; pathIndex++)
                {
                    foreach (var item in structure.get_Branch(pathIndex).Cast<object>())
                    {
                        foreach (var scriptValue in FlattenOutputValues(item))
                        {
                            yield return scriptValue;
                        }
                    }
                }
                yield break;
            }
            // Strings stay whole: otherwise "ab" would come out as 'a' and 'b'.
            if (value is IEnumerable enumerable and not string)
            {
                foreach (var item in enumerable.Cast<object>())
                {
                    foreach (var scriptValue in FlattenOutputValues(item))
                    {
                        yield return scriptValue;
                    }
                }
                yield break;
            }
            yield return value;
        }
    }
}
