/*
 * Checks, against real Grasshopper components, that inserting station containers between two wired
 * components keeps the data unchanged and reroutes the wires correctly. An upstream fixture emits
 * a fixed number tree and a downstream fixture passes it through. The test solves once to take a
 * textual baseline, then inserts containers for both components through StationContainerLayout and
 * solves again. It then checks the new wire chain, the container count, the hidden wire style, and
 * the node and edge counts of the filtered canvas graph.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>
/// Verifies the detached, data-neutral, persistent Grasshopper host seam against
/// real Grasshopper components rather than a second model of custom ports.
/// </summary>
internal static class StationContainerHostChecks
{
    internal static void TreeAndConnections()
    {
        using var document = new GH_Document();
        var upstream = new TreeStation(false);
        var downstream = new TreeStation(true);
        // Both fixtures are added with a document index of int.MaxValue, placing them at the end
        // of the object list before they are wired and solved.
        document.AddObject(upstream, false, int.MaxValue);
        document.AddObject(downstream, false, int.MaxValue);
        downstream.Params.Input[0].AddSource(upstream.Params.Output[0]);
        document.NewSolution(false);
        var before = Values(downstream.Params.Output[0]);
        if (before.Length == 0)
        {
            throw new("Host baseline produced no data.");
        }

        StationContainerLayout.Insert(document,
        [
            (upstream, Definition(false)), (downstream, Definition(true)),
        ]);
        document.NewSolution(false);
        // Plain string comparison of the serialized tree, so any change in path, value or item
        // order within a branch fails the check.
        if (Values(downstream.Params.Output[0]) != before)
        {
            throw new("Container changed a data-tree path, value or item order.");
        }

        // After insertion the downstream input must have exactly one source, the output container,
        // which in turn has exactly one source, the input container; Single throws if either has
        // zero or several.
        var outputContainer = downstream.Params.Input[0].Sources.Single();
        var inputContainer = outputContainer.Sources.Single();
        if (!ReferenceEquals(inputContainer.Sources.Single(), upstream.Params.Output[0]))
        {
            throw new("Station → output container → input container → Station path missing.");
        }

        // Three container objects are expected in the document after inserting for these two
        // stations.
        if (document.Objects.Count(item => StationContainerLayout.IsContainer(item)) != 3
            || outputContainer.WireDisplay != GH_ParamWireDisplay.hidden
            || inputContainer.WireDisplay != GH_ParamWireDisplay.hidden)
        {
            throw new("Wrong container count or numeric wire style.");
        }

        var graph = CanvasGraphContract.BuildDaltaLorView(GrasshopperCanvasMirrorCapture.Capture(document));
        // The filtered view is expected to show 5 nodes joined by 4 edges.
        if (graph.Nodes.Count != 5 || graph.Edges.Count != 4)
        {
            throw new("Filtered graph lost real container dependency edges.");
        }
    }

    private static string Values(IGH_Param parameter)
    {
        // Serializes every branch as path and comma-joined item text, branches joined by "|"; the
        // upstream fixture yields "{0;1}:2,3|{4}:8".
        return string.Join("|", parameter.VolatileData.Paths.Select(path =>
            path + ":" + string.Join(",", parameter.VolatileData.get_Branch(path).Cast<IGH_Goo>()
                .Select(value => value.ToString()))));
    }

    /// <summary>
    /// The upstream station gets only an output port and the downstream one gets an input and an
    /// output port, matching what TreeStation registers in each mode.
    /// </summary>
    private static StationDefinition Definition(bool input)
    {
        return new()
        {
            Inputs = input ? [Port()] : [], Outputs = [Port()],
        };
    }

    /// <summary>
    /// The port id "values" and tree access mirror the fixture parameters, whose descriptions are
    /// built from the same "values" key.
    /// </summary>
    private static StationParameterDefinition Port()
    {
        return new()
        {
            Id = "values",
            Name = "Values",
            Nickname = "Values",
            Type = "number",
            Access = "tree",
        };
    }

    private sealed class TreeStation : GH_Component
    {
        private readonly bool input;

        public TreeStation(bool input) : base("Tree", "Tree", "Host fixture", "DaltaLor", "Test")
        {
            this.input = input;
        }

        /// <summary>
        /// Each mode reports its own component GUID.
        /// </summary>
        public override Guid ComponentGuid => input
            ? new("F3D576EA-280D-47E8-B08B-48FD633C4458")
            : new("B51EB3B1-1965-4EF4-9013-F3A477028F94");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            if (input)
            {
                p.AddParameter(new Param_Number
                {
                    Description = ParameterIdentity.BuildDescription("", "values"),
                    Access = GH_ParamAccess.tree,
                });
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(new Param_Number
            {
                Description = ParameterIdentity.BuildDescription("", "values"),
                Access = GH_ParamAccess.tree,
            });
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Number> tree;
            if (input)
            {
                // With no incoming tree, the component returns without setting any output.
                if (!da.GetDataTree(0, out tree))
                {
                    return;
                }
            }
            else
            {
                tree = new();
                // Two items at path {0;1} and one at {4}, so the baseline spans non-adjacent,
                // multi-level paths and several items per branch.
                tree.AppendRange([new GH_Number(2), new GH_Number(3)], new(0, 1));
                tree.Append(new GH_Number(8), new(4));
            }

            da.SetDataTree(0, tree);
        }
    }
}
