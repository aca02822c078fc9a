/*
 * Builds a serialisable picture of a live Grasshopper document (nodes, ports and wires) and of
 * every loaded component type, and passes both through CanvasGraphContract.NormalizeAndHash before
 * returning. CaptureCore makes three passes. The first visits every document object, building node
 * snapshots and a map from each parameter to its owning node and port index. The second promotes
 * groups that contain admitted objects. The third reads that map to emit one edge per incoming
 * wire. ResolveInput, ResolveOutput and EnumerateInputParameters turn a node plus index back into
 * an IGH_Param, using the same numbering the snapshot uses: a standalone parameter is port 0.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DaltaLor;

internal static class GrasshopperCanvasMirrorCapture
{
    /// <summary>
    /// Component ids for the agent-start components; a node whose ComponentGuid equals any of these
    /// three counts as admitted whatever its description says.
    /// </summary>
    private static readonly Guid AgentStartComponentGuid = new("CC14D86C-A4DB-4732-AB93-48AABA88AE14");
    private static readonly Guid AgentStartV2ComponentGuid = new("C4C6AD36-C5F4-4478-8FAE-55C0879E904B");
    private static readonly Guid AgentStartV3ComponentGuid = new("5D62313B-C7D4-45DA-A8EC-61C6B958F6EA");

    /// <summary>
    /// Resolves library proxies, so the plugin name and library guid come from the component server
    /// entry when one is found.
    /// </summary>
    internal static DaltaLor.Core.CanvasGraphSnapshot Capture(GH_Document document)
    {
        return CaptureCore(document, true);
    }

    /// <summary>
    /// Skips the proxy lookup, so every node's plugin is its assembly name and its library guid is
    /// Guid.Empty formatted as "D".
    /// </summary>
    internal static DaltaLor.Core.CanvasGraphSnapshot CaptureForManualPresentation(GH_Document document)
    {
        return CaptureCore(document, false);
    }

    private static DaltaLor.Core.CanvasGraphSnapshot CaptureCore(GH_Document document, bool resolveLibraryProxy)
    {
        ArgumentNullException.ThrowIfNull(document);
        var objects = document.Objects.ToArray();
        var nodes = new List<DaltaLor.Core.CanvasNodeSnapshot>(objects.Length);
        // Keyed by reference so each parameter object is found by identity, not by any Equals
        // override; edges are later resolved through this map.
        var ownerByParam = new Dictionary<IGH_Param, PortOwner>(ReferenceEqualityComparer.Instance);
        // Caches lookups per ComponentGuid, null results included, so each distinct component type
        // queries the component server at most once per capture.
        var proxies = new Dictionary<Guid, IGH_ObjectProxy?>();
        foreach (var documentObject in objects)
        {
            // Bounds are read further down, so attributes must exist and be laid out first;
            // without this an object with no attributes would report empty bounds.
            EnsureAttributes(documentObject);
            var id = documentObject.InstanceGuid.ToString("D");
            var inputs = new List<DaltaLor.Core.CanvasPortSnapshot>();
            var outputs = new List<DaltaLor.Core.CanvasPortSnapshot>();
            if (documentObject is IGH_Component component)
            {
                for (var index = 0; index < component.Params.Input.Count; index++)
                {
                    var parameter = component.Params.Input[index];
                    inputs.Add(BuildPort(parameter, "input", index));
                    ownerByParam[parameter] = new PortOwner(id, index, true);
                }

                for (var index = 0; index < component.Params.Output.Count; index++)
                {
                    var parameter = component.Params.Output[index];
                    outputs.Add(BuildPort(parameter, "output", index));
                    ownerByParam[parameter] = new PortOwner(id, index, false);
                }
            }
            else if (documentObject is IGH_Param parameter)
            {
                // A standalone parameter appears as both input 0 and output 0, while its owner
                // entry records port 0 with IsInput false.
                inputs.Add(BuildPort(parameter, "input", 0));
                outputs.Add(BuildPort(parameter, "output", 0));
                ownerByParam[parameter] = new PortOwner(id, 0, false);
            }

            IGH_ObjectProxy? proxy = null;
            // When resolveLibraryProxy is false the proxy stays null; otherwise a cached entry,
            // which may itself be null, is reused before any server lookup.
            if (resolveLibraryProxy && !proxies.TryGetValue(documentObject.ComponentGuid, out proxy))
            {
                proxy = Grasshopper.Instances.ComponentServer.FindObjects(documentObject.ComponentGuid).FirstOrDefault();
                proxies[documentObject.ComponentGuid] = proxy;
            }
            var type = documentObject.GetType();
            var assembly = type.Assembly.GetName().Name ?? "Unknown";
            // Prefers the proxy's file name without extension, so a location ending in "Tools.gha"
            // gives "Tools"; with no proxy or a blank location it falls back to the assembly name.
            var plugin = proxy is null ? assembly : string.IsNullOrWhiteSpace(proxy.Location) ? assembly : System.IO.Path.GetFileNameWithoutExtension(proxy.Location);
            var bounds = documentObject.Attributes?.Bounds ?? System.Drawing.RectangleF.Empty;
            var description = documentObject.Description ?? string.Empty;
            // Editable only for GH_Component instances whose category is exactly "DaltaLor", with
            // case compared ordinally, or for objects that StationContainerLayout treats as
            // containers.
            var guiEditable = (documentObject is GH_Component canonicalComponent && string.Equals(canonicalComponent.Category, "DaltaLor", StringComparison.Ordinal))
                || StationContainerLayout.IsContainer(documentObject);
            // Admission matches either a known component id or a case-sensitive description
            // prefix, so a plain object whose description starts with "DaltaLor settings-ui:" is
            // admitted too.
            var isAdmitted = documentObject.ComponentGuid == AgentStartComponentGuid
                || documentObject.ComponentGuid == AgentStartV2ComponentGuid
                || documentObject.ComponentGuid == AgentStartV3ComponentGuid
                || description.StartsWith("DaltaLor agent-start-ui:", StringComparison.Ordinal)
                || description.StartsWith("DaltaLor agent-start-v2-ui:", StringComparison.Ordinal)
                || description.StartsWith("DaltaLor agent-start-v3-ui:", StringComparison.Ordinal)
                || description.StartsWith("DaltaLor settings-ui:", StringComparison.Ordinal);
            // Geometry is rounded to three decimals, so a left edge of 12.34567 becomes 12.346. A
            // linked control view reports its link's station id and the role
            // "linked-control-view", plus its source's slider-family id when the source is in the
            // document; other objects take id and role from StationModuleLayout.Identity.
            nodes.Add(new DaltaLor.Core.CanvasNodeSnapshot(
                id,
                documentObject.ComponentGuid.ToString("D"),
                ObjectKind(documentObject),
                documentObject.Name ?? string.Empty,
                documentObject.NickName ?? string.Empty,
                documentObject.Category ?? string.Empty,
                documentObject.SubCategory ?? string.Empty,
                type.FullName ?? type.Name,
                plugin,
                (proxy?.LibraryGuid ?? Guid.Empty).ToString("D"),
                Math.Round(bounds.Left, 3),
                Math.Round(bounds.Top, 3),
                guiEditable,
                isAdmitted,
                inputs,
                outputs,
                Math.Round(bounds.Width, 3),
                Math.Round(bounds.Height, 3),
                BuildAnnotation(documentObject),
                (documentObject as IGH_PreviewObject)?.Hidden,
                (documentObject as DaltaLorAgentStartV3Component)?.Presentation
                    ?? (documentObject as DaltaLorStationComponent)?.Presentation,
                documentObject is ILinkedControlView view ? view.Link.Station.ToString("D") : StationModuleLayout.Identity(documentObject).Id,
                documentObject is ILinkedControlView ? "linked-control-view" : StationModuleLayout.Identity(documentObject).Role,
                (documentObject as ILinkedControlView) is { } linkedView
                    && document.FindObject(linkedView.Link.Source, false) is { } source
                        ? SliderFamilyCanvasControl.FromObject(source).Id
                        : null,
                NumberControl(documentObject, objects)));
        }
        // Built only from first-pass results, with ids compared case-insensitively to match
        // nodeById below.
        var admitted = nodes.Where(node => node.IsDaltaLor).Select(node => node.ObjectId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < nodes.Count; index++)
        {
            var node = nodes[index];
            // A group becomes admitted if any member id was admitted in the first pass. Promoted
            // groups are not added to the set, so a group whose only admitted member is another
            // promoted group stays unadmitted.
            if (node.ObjectKind.Equals("group", StringComparison.Ordinal) && node.Annotation?.MemberObjectIds.Any(admitted.Contains) == true)
            {
                nodes[index] = node with { IsDaltaLor = true };
            }
        }
        var edges = new List<DaltaLor.Core.CanvasEdgeSnapshot>();
        var nodeById = nodes.ToDictionary(node => node.ObjectId, StringComparer.OrdinalIgnoreCase);
        // Wires are stored on the receiving parameter, so only parameters with at least one source
        // produce edges; the target owner is resolved once per receiving parameter.
        foreach (var entry in ownerByParam.Where(entry => entry.Key.SourceCount > 0))
        {
            var target = ResolveOwner(entry.Key, ownerByParam);
            foreach (var source in entry.Key.Sources)
            {
                // ResolveOwner falls back to attribute lookup for sources missing from the map.
                // The nodeById indexer requires both owners to be captured nodes and throws
                // KeyNotFoundException otherwise.
                var from = ResolveOwner(source, ownerByParam);
                var sourceNode = nodeById[from.NodeId];
                var targetNode = nodeById[target.NodeId];
                // An edge is flagged as crossing when exactly one end is admitted; the last
                // argument is the source's position in the receiving parameter's source list.
                edges.Add(new DaltaLor.Core.CanvasEdgeSnapshot(
                    from.NodeId,
                    source.InstanceGuid.ToString("D"),
                    from.Index,
                    target.NodeId,
                    entry.Key.InstanceGuid.ToString("D"),
                    target.Index,
                    sourceNode.IsDaltaLor != targetNode.IsDaltaLor,
                    entry.Key.Sources.IndexOf(source)));
            }
        }
        // The document id is the uppercase hex SHA-256 of the full file path; every unsaved
        // document hashes the same empty path and so shares one id.
        var documentPath = document.IsFilePathDefined ? Path.GetFullPath(document.FilePath) : string.Empty;
        var documentId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(documentPath)));
        // Schema tag, display name with a fallback for unnamed documents, fixed scope
        // "FullDefinition", a round-trip ("O") UTC timestamp, an empty string field, and no
        // boundary connections.
        var draft = new DaltaLor.Core.CanvasGraphSnapshot(
            "daltalor-canvas-graph/v1",
            string.IsNullOrWhiteSpace(document.DisplayName) ? "Unsaved Grasshopper Definition" : document.DisplayName,
            documentId,
            "FullDefinition",
            DateTimeOffset.UtcNow.ToString("O"),
            string.Empty,
            nodes,
            edges,
            Array.Empty<DaltaLor.Core.CanvasBoundaryConnectionSnapshot>());
        return DaltaLor.Core.CanvasGraphContract.NormalizeAndHash(draft);
    }

    /// <summary>
    /// Lists every registered proxy with a non-empty Guid. Duplicates of a component id, compared
    /// case-insensitively, collapse to the first one in server order, and the plugin name follows
    /// the same location-then-assembly rule as node capture.
    /// </summary>
    internal static DaltaLor.Core.CanvasComponentCatalog CaptureCatalog()
    {
        var entries = Grasshopper.Instances.ComponentServer.ObjectProxies
            .Where(proxy => proxy.Guid != Guid.Empty)
            .Select(proxy =>
            {
                var type = proxy.Type;
                var assembly = type?.Assembly.GetName().Name ?? "Unknown";
                return new DaltaLor.Core.CanvasComponentCatalogEntry(
                    proxy.Guid.ToString("D"),
                    proxy.Desc?.Name ?? string.Empty,
                    proxy.Desc?.NickName ?? string.Empty,
                    proxy.Desc?.Category ?? string.Empty,
                    proxy.Desc?.SubCategory ?? string.Empty,
                    proxy.LibraryGuid.ToString("D"),
                    string.IsNullOrWhiteSpace(proxy.Location) ? assembly : System.IO.Path.GetFileNameWithoutExtension(proxy.Location),
                    type?.FullName ?? string.Empty,
                    proxy.Obsolete);
            })
            .GroupBy(entry => entry.ComponentGuid, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        return DaltaLor.Core.CanvasGraphContract.NormalizeAndHash(new DaltaLor.Core.CanvasComponentCatalog(
            "daltalor-component-catalog/v1",
            string.Empty,
            entries));
    }

    /// <summary>
    /// Components accept output indices 0 to Count-1, a standalone parameter accepts only 0, and
    /// anything else throws InvalidOperationException. This matches the port numbering written into
    /// the snapshot.
    /// </summary>
    internal static IGH_Param ResolveOutput(IGH_DocumentObject documentObject, int index)
    {
        if (documentObject is IGH_Component component)
        {
            if (index < 0 || index >= component.Params.Output.Count)
            {
                throw new InvalidOperationException($"Output index {index} is outside '{documentObject.NickName}'.");
            }
            return component.Params.Output[index];
        }
        if (documentObject is IGH_Param parameter && index == 0)
        {
            return parameter;
        }
        throw new InvalidOperationException($"'{documentObject.NickName}' has no output index {index}.");
    }

    /// <summary>
    /// Same rule as ResolveOutput on the input side: a component's input list by index, or the
    /// parameter itself at index 0.
    /// </summary>
    internal static IGH_Param ResolveInput(IGH_DocumentObject documentObject, int index)
    {
        if (documentObject is IGH_Component component)
        {
            if (index < 0 || index >= component.Params.Input.Count)
            {
                throw new InvalidOperationException($"Input index {index} is outside '{documentObject.NickName}'.");
            }
            return component.Params.Input[index];
        }
        if (documentObject is IGH_Param parameter && index == 0)
        {
            return parameter;
        }
        throw new InvalidOperationException($"'{documentObject.NickName}' has no input index {index}.");
    }

    /// <summary>
    /// Lazily yields every input of each component and each standalone parameter itself; other
    /// objects such as groups or scribbles contribute nothing.
    /// </summary>
    internal static IEnumerable<IGH_Param> EnumerateInputParameters(IEnumerable<IGH_DocumentObject> objects)
    {
        foreach (var documentObject in objects)
        {
            if (documentObject is IGH_Component component)
            {
                foreach (var parameter in component.Params.Input)
                {
                    yield return parameter;
                }
            }
            else if (documentObject is IGH_Param parameter)
            {
                yield return parameter;
            }
        }
    }

    /// <summary>
    /// Access becomes lowercase text, for example "item" or "list", while DataMapping and
    /// WireDisplay keep their enum names unchanged.
    /// </summary>
    private static DaltaLor.Core.CanvasPortSnapshot BuildPort(IGH_Param parameter, string direction, int index)
    {
        return new DaltaLor.Core.CanvasPortSnapshot(
            parameter.InstanceGuid.ToString("D"),
            direction,
            index,
            parameter.Name ?? string.Empty,
            parameter.NickName ?? string.Empty,
            ReadParameterTypeWithoutInstantiation(parameter),
            parameter.Access.ToString().ToLowerInvariant(),
            parameter.Optional,
            parameter.DataMapping.ToString(),
            parameter.Reverse,
            parameter.Simplify,
            parameter.WireDisplay.ToString());
    }

    // Type names live in the Param_* metadata (set by every constructor) and
    // Param<T>'s closed-generic chain. IGH_Param.Type is the only declared
    // member that runs TryGetTypeHint against Instances.DocumentEditor, which
    // is null in a headless Rhino host; calling it from the wire pump kills
    // the pipe (GH_InstanceServerException in the constructor's SheepAdapter).
    private static string ReadParameterTypeWithoutInstantiation(IGH_Param parameter)
    {
        // The first matching case wins; a parameter matching none of the listed classes falls back
        // to its full runtime type name.
        return parameter switch
        {
            Grasshopper.Kernel.Parameters.Param_Number => "number",
            Grasshopper.Kernel.Parameters.Param_Integer => "integer",
            Grasshopper.Kernel.Parameters.Param_Boolean => "boolean",
            Grasshopper.Kernel.Parameters.Param_String => "text",
            Grasshopper.Kernel.Parameters.Param_Point => "point",
            Grasshopper.Kernel.Parameters.Param_Vector => "vector",
            Grasshopper.Kernel.Parameters.Param_Plane => "plane",
            Grasshopper.Kernel.Parameters.Param_Curve => "curve",
            Grasshopper.Kernel.Parameters.Param_Brep => "brep",
            Grasshopper.Kernel.Parameters.Param_Mesh => "mesh",
            Grasshopper.Kernel.Parameters.Param_Geometry => "geometry",
            _ => parameter.GetType().FullName ?? parameter.GetType().Name
        };
    }

    /// <summary>
    /// Uses the capture map first. Otherwise it takes the top-level attributes' DocObject and
    /// searches its outputs before its inputs. A non-component owner, or one holding the parameter
    /// in neither list, gives port 0 as an output; missing attributes throw.
    /// </summary>
    private static PortOwner ResolveOwner(IGH_Param parameter, IReadOnlyDictionary<IGH_Param, PortOwner> ports)
    {
        if (ports.TryGetValue(parameter, out var owner))
        {
            return owner;
        }
        var owningObject = parameter.Attributes?.GetTopLevel?.DocObject;
        if (owningObject is null)
        {
            throw new InvalidOperationException($"Cannot resolve owner for port '{parameter.NickName}'.");
        }
        if (owningObject is IGH_Component component)
        {
            var output = component.Params.Output.IndexOf(parameter);
            if (output >= 0)
            {
                return new PortOwner(owningObject.InstanceGuid.ToString("D"), output, false);
            }
            var input = component.Params.Input.IndexOf(parameter);
            if (input >= 0)
            {
                return new PortOwner(owningObject.InstanceGuid.ToString("D"), input, true);
            }
        }
        return new PortOwner(owningObject.InstanceGuid.ToString("D"), 0, false);
    }

    /// <summary>
    /// Objects with no attributes get them created and laid out. Existing attributes are laid out
    /// again only when their bounds are empty.
    /// </summary>
    private static void EnsureAttributes(IGH_DocumentObject documentObject)
    {
        if (documentObject.Attributes is null)
        {
            documentObject.CreateAttributes();
            documentObject.Attributes?.PerformLayout();
            return;
        }
        if (documentObject.Attributes.Bounds.IsEmpty)
        {
            documentObject.Attributes.PerformLayout();
        }
    }

    /// <summary>
    /// Concrete special types are tested before the component and parameter interfaces. The "group"
    /// string returned here is what the group-promotion pass checks.
    /// </summary>
    private static string ObjectKind(IGH_DocumentObject documentObject)
    {
        return documentObject switch
        {
            GH_JumpObject => "jump",
            GH_Group => "group",
            GH_Scribble => "scribble",
            IGH_Component => "component",
            IGH_Param => "parameter",
            _ => "document_object"
        };
    }

    /// <summary>
    /// Jump objects carry their jump-group id, groups carry their canonical colour and member ids,
    /// and scribbles carry text and font size rounded to three decimals. Every other kind gets no
    /// annotation.
    /// </summary>
    private static DaltaLor.Core.CanvasNodeAnnotationSnapshot? BuildAnnotation(IGH_DocumentObject documentObject)
    {
        return documentObject switch
        {
            GH_JumpObject jump => new DaltaLor.Core.CanvasNodeAnnotationSnapshot(
                jump.JumpGroup.ToString("D"), null, null,
                []),
            GH_Group group => new DaltaLor.Core.CanvasNodeAnnotationSnapshot(
                null, null,
                CanonicalGroupColour(group.Colour),
                group.ObjectIDs.Select(id => id.ToString("D")).ToArray()),
            GH_Scribble note => new DaltaLor.Core.CanvasNodeAnnotationSnapshot(
                note.Text, Math.Round(note.Font.Size, 3), null,
                []),
            _ => null
        };
    }

    /// <summary>
    /// Delegates to GroupColourIdentity so group colours have one canonical string form.
    /// </summary>
    internal static string CanonicalGroupColour(Color colour) => GroupColourIdentity.Canonical(colour);

    /// <summary>
    /// Only number sliders produce a snapshot. A linked view resolves its source slider from
    /// objects, and SingleOrDefault throws if several objects share that guid. The id comes from
    /// the source slider, while value, limits and decimals come from the item itself. Linked view
    /// ids are sorted ordinally.
    /// </summary>
    internal static DaltaLor.Core.CanvasNumberControlSnapshot? NumberControl(
        IGH_DocumentObject item, IReadOnlyList<IGH_DocumentObject> objects)
    {
        if (item is not GH_NumberSlider slider) return null;
        var view = item as ILinkedControlView;
        var canonical = view is null
            ? item
            : objects.SingleOrDefault(o => o.InstanceGuid == view.Link.Source);
        if (canonical is not GH_NumberSlider canonicalSlider) return null;
        var control = slider.Slider;
        return new DaltaLor.Core.CanvasNumberControlSnapshot(
            SliderFamilyCanvasControl.FromObject(canonicalSlider).Id,
            slider.CurrentValue,
            control.Minimum, control.Maximum, control.DecimalPlaces,
            control.Type.ToString(),
            objects.OfType<ILinkedControlView>()
                .Where(v => v.Link.Source == canonicalSlider.InstanceGuid)
                .Select(v => ((IGH_DocumentObject)v).InstanceGuid.ToString("D"))
                .Order(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Locates a port: its node id, its index within that node's input or output list, and which of
    /// the two lists it belongs to.
    /// </summary>
    private sealed record PortOwner(string NodeId, int Index, bool IsInput);
}
