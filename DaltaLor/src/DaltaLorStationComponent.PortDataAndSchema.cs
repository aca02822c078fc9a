/*
 * Moves station data between the component's Grasshopper parameters and dictionaries keyed by the
 * parameter id stored in each parameter's description. During a solve, inputs are read through
 * IGH_DataAccess. Outside a solve, they are read from each parameter's volatile data. In both
 * cases, layout project-source bindings then override the canvas values. Input and output
 * dictionaries are fingerprinted by turning their values into JSON-ready shapes with invariant
 * number text, serializing them, and hashing the result with SHA-256. The schema methods register
 * parameters from a StationDefinition, place the station-control inputs after the definition
 * inputs, and create canvas input objects for inputs whose spec asks for one.
 */
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using DaltaLor.Core;
using DaltaLor.Runtime;
using Rhino.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace DaltaLor
{
    public partial class DaltaLorStationComponent : GH_Component,
        IGH_VariableParameterComponent,
        IDaltaLorAttachedLayoutProfile,
        IDaltaLorDeferredCanvasPlacement,
        IDaltaLorWorkflowBundleStation
    {
        /// <summary>
        /// Builds the solve-time input map. Parameters whose description carries no id are skipped.
        /// Keys compare case-insensitively, so two ids that differ only in case share one entry and
        /// the later parameter wins.
        /// </summary>
        private IReadOnlyDictionary<string, object> ReadInputs(IGH_DataAccess dataAccess)
        {
            var inputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < Params.Input.Count; index += 1)
            {
                var param = Params.Input[index];
                if (!ParameterIdentity.TryReadId(param.Description, out var parameterId))
                    continue;

                switch (param.Access)
                {
                    case GH_ParamAccess.item:
                        object value = null;
                        if (dataAccess.GetData(index, ref value)) // Null is a valid optional input.
                            inputs[parameterId] = value;
                        break;

                    case GH_ParamAccess.list:
                        var values = new List<object>();
                        if (dataAccess.GetDataList(index, values)) // An empty list is a valid optional input.
                            inputs[parameterId] = values;
                        break;

                    // Tree access bypasses dataAccess and stores the parameter's own volatile data
                    // object, not a copy. It is stored only when it holds at least one item, so an
                    // empty tree leaves the key absent.
                    case GH_ParamAccess.tree:
                        if (param.VolatileData.DataCount > 0)
                            inputs[parameterId] = param.VolatileData;
                        break;
                }
            }
            return inputs;
        }

        /// <summary>
        /// Returns the canvas map itself when there is no station, no layout, or no definition
        /// input with a ProjectSource. Otherwise it copies the map into a new case-insensitive
        /// dictionary and overwrites every key the resolver produced.
        /// </summary>
        private IReadOnlyDictionary<string, object> ApplyProjectInputBindings(
            IReadOnlyDictionary<string, object> canvasInputs,
            bool reportDiagnostics)
        {
            if (_station == null || _layout == null || !HasProjectInputBindings)
                return canvasInputs;

            var resolution = StationProjectInputResolver.Resolve(_layout, _station.Definition.Inputs);
            var inputs = canvasInputs.ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase);
            foreach (var entry in resolution.Values)
            {
                inputs[entry.Key] = entry.Value;
                if (reportDiagnostics)
                {
                    // A warning is raised only when the canvas parameter for the overridden id has
                    // at least one wired source. An unwired parameter is replaced without comment.
                    var replacedCanvasSource = Params.Input.FirstOrDefault(candidate =>
                        ParameterIdentity.TryReadId(candidate.Description, out var id) &&
                        id.Equals(entry.Key, StringComparison.OrdinalIgnoreCase));
                    if ((replacedCanvasSource?.SourceCount ?? 0) > 0)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"Input '{entry.Key}' has a projectSource and a Canvas wire; the explicit read-only projectSource is authoritative.");
                }
            }

            if (reportDiagnostics)
            {
                // Resolver diagnostics are reported at the Blank level, not as warnings.
                foreach (var diagnostic in resolution.Diagnostics)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, diagnostic);
            }

            return inputs;
        }

        /// <summary>
        /// The comparison with true turns the null produced by a missing station into false.
        /// </summary>
        internal bool HasProjectInputBindings =>
            _station?.Definition.Inputs.Any(input => input.ProjectSource != null) == true;

        /// <summary>
        /// Gathers each distinct, non-blank ControlId named by a definition input's ProjectSource,
        /// matching case-insensitively. Without a station it returns an empty array rather than
        /// null.
        /// </summary>
        internal IReadOnlyList<string> ProjectSourceControlIds =>
            _station?.Definition.Inputs
                .Select(input => input.ProjectSource?.ControlId)
                .OfType<string>()
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray() ??
            Array.Empty<string>();

        /// <summary>
        /// Finds the first output parameter whose description id matches, ignoring case. On a miss,
        /// the out value is null and the method returns false.
        /// </summary>
        internal bool TryGetOutputParameter(string outputId, out IGH_Param parameter)
        {
            parameter = Params.Output.FirstOrDefault(candidate =>
                ParameterIdentity.TryReadId(candidate.Description, out var id) &&
                id.Equals(outputId, StringComparison.OrdinalIgnoreCase));
            return parameter != null;
        }

        /// <summary>
        /// Builds a snapshot outside a solve, with diagnostics off so no runtime messages are
        /// added. Any exception while reading, binding or building turns into null, so callers must
        /// treat null as "no snapshot".
        /// </summary>
        private StationLocalWorkerSnapshot TryBuildCurrentLocalWorkerSnapshot()
        {
            if (_station == null)
                return null;

            try
            {
                var inputs = ApplyProjectInputBindings(ReadCurrentInputsFromParameters(), reportDiagnostics: false);
                return BuildLocalWorkerSnapshot(inputs, GetExecutionProfile());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads inputs straight from volatile data instead of through IGH_DataAccess. Goo is
        /// unwrapped with ScriptVariable, parameters holding no data are skipped, and trees are
        /// deep-cloned instead of stored by reference.
        /// </summary>
        private IReadOnlyDictionary<string, object> ReadCurrentInputsFromParameters()
        {
            var inputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < Params.Input.Count; index += 1)
            {
                var parameter = Params.Input[index];
                if (!ParameterIdentity.TryReadId(parameter.Description, out var parameterId) ||
                    parameter.VolatileData.DataCount == 0)
                {
                    continue;
                }

                switch (parameter.Access)
                {
                    case GH_ParamAccess.item:
                        // AllData(true) skips null entries. If several items are present, only the
                        // first non-null one is used.
                        if (parameter.VolatileData.AllData(true).FirstOrDefault() is { } item)
                            inputs[parameterId] = item.ScriptVariable();
                        break;
                    case GH_ParamAccess.list:
                        inputs[parameterId] = parameter.VolatileData
                            .AllData(true)
                            .Select(itemValue => itemValue.ScriptVariable())
                            .ToList();
                        break;
                    case GH_ParamAccess.tree:
                        inputs[parameterId] = CloneStructure(parameter.VolatileData);
                        break;
                }
            }
            return inputs;
        }

        /// <summary>
        /// Convenience overload that writes the outputs held by the station context.
        /// </summary>
        private void WriteOutputs(IGH_DataAccess dataAccess, StationContext context)
        {
            WriteOutputs(dataAccess, context.Outputs);
        }

        /// <summary>
        /// Writes each output whose id appears in the dictionary. Output parameters without an id,
        /// or without a matching entry, are left unset.
        /// </summary>
        private void WriteOutputs(IGH_DataAccess dataAccess, IReadOnlyDictionary<string, object> outputs)
        {
            for (var index = 0; index < Params.Output.Count; index += 1)
            {
                var param = Params.Output[index];
                if (!ParameterIdentity.TryReadId(param.Description, out var parameterId) ||
                    !outputs.TryGetValue(parameterId, out var value))
                    continue;

                var compatible = true;
                switch (param.Access)
                {
                    case GH_ParamAccess.item:
                        dataAccess.SetData(index, value);
                        break;
                    case GH_ParamAccess.list:
                        // Strings are excluded because they are also IEnumerable. A string sent to
                        // a list output is rejected instead of being split into characters.
                        if (value is IEnumerable values && value is not string)
                            dataAccess.SetDataList(index, values);
                        else
                            compatible = false;
                        break;
                    case GH_ParamAccess.tree:
                        if (value is IGH_Structure resultTree)
                            dataAccess.SetDataTree(index, resultTree);
                        else
                            compatible = false;
                        break;
                    default:
                        compatible = false;
                        break;
                }

                // The throw happens inside the loop, so outputs at lower indices may already have
                // been set when it fires.
                if (!compatible)
                    throw new InvalidOperationException(
                        $"Output '{parameterId}' does not provide data compatible with {param.Access} access.");
            }
        }

        /// <summary>
        /// Normalizes every value and hashes the sorted map. Key order, and so the hash, does not
        /// depend on insertion order. Keys that differ only in case collapse into one entry.
        /// </summary>
        private static string ComputeInputFingerprint(IReadOnlyDictionary<string, object> inputs)
        {
            var normalized = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in inputs.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
                normalized[entry.Key] = NormalizeExecutionValueForFingerprint(entry.Value);

            return ComputeFingerprint(normalized);
        }

        /// <summary>
        /// Uses the same algorithm as the input fingerprint, so equal dictionaries give equal
        /// hashes whichever side they came from.
        /// </summary>
        private static string ComputeOutputFingerprint(IReadOnlyDictionary<string, object> outputs)
        {
            var normalized = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in outputs.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
                normalized[entry.Key] = NormalizeExecutionValueForFingerprint(entry.Value);

            return ComputeFingerprint(normalized);
        }

        /// <summary>
        /// Copies each value so that later changes to a tree or collection do not alter the
        /// snapshot. Scalars and other objects are kept as the same references.
        /// </summary>
        private static IReadOnlyDictionary<string, object> SnapshotInputs(IReadOnlyDictionary<string, object> inputs)
        {
            var snapshot = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in inputs)
                snapshot[entry.Key] = CloneExecutionValue(entry.Value);
            return snapshot;
        }

        /// <summary>
        /// Structures are rebuilt, and arrays and other non-string enumerables become object
        /// arrays, recursively. A List of two items therefore comes back as an object array of
        /// length two.
        /// </summary>
        private static object CloneExecutionValue(object value)
        {
            if (value is null)
                return null;

            if (value is IGH_Structure structure)
                return CloneStructure(structure);

            if (value is Array array)
                return array.Cast<object>().Select(CloneExecutionValue).ToArray();

            if (value is IEnumerable values && value is not string)
                return values.Cast<object>().Select(CloneExecutionValue).ToArray();

            return value;
        }

        /// <summary>
        /// Copies every path into a new structure, keeping empty branches through EnsurePath. Only
        /// IGH_Goo items are appended; any other item in a branch is dropped.
        /// </summary>
        private static GH_Structure<IGH_Goo> CloneStructure(IGH_Structure source)
        {
            var clone = new GH_Structure<IGH_Goo>();
            for (var pathIndex = 0; pathIndex < source.PathCount; pathIndex += 1)
            {
                var path = new GH_Path(source.get_Path(pathIndex));
                var branch = source.get_Branch(pathIndex);
                if (branch.Count == 0)
                {
                    clone.EnsurePath(path);
                    continue;
                }

                foreach (var item in branch)
                {
                    if (item is IGH_Goo goo)
                        clone.Append(goo, path);
                }
            }
            return clone;
        }

        /// <summary>
        /// Two snapshots match when the instance id, the station content hash and the input
        /// fingerprint are equal, ignoring case. Any other snapshot fields are not compared.
        /// </summary>
        private static bool SnapshotMatches(StationLocalWorkerSnapshot left, StationLocalWorkerSnapshot right)
        {
            return left.InstanceId.Equals(right.InstanceId, StringComparison.OrdinalIgnoreCase) &&
                left.StationContentSha256.Equals(right.StationContentSha256, StringComparison.OrdinalIgnoreCase) &&
                left.InputFingerprintSha256.Equals(right.InputFingerprintSha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each branch becomes a path and values pair. For example, path {0;1} holding the double
        /// 2.5 becomes {"path":[0,1],"values":["2.5"]}.
        /// </summary>
        private static object CreateStructureFingerprintValue(IGH_Structure structure)
        {
            var branches = new List<object>(structure.PathCount);
            for (var pathIndex = 0; pathIndex < structure.PathCount; pathIndex += 1)
            {
                var path = structure.get_Path(pathIndex);
                var branch = structure.get_Branch(pathIndex);
                branches.Add(new Dictionary<string, object>
                {
                    ["path"] = path.Indices.ToArray(),
                    ["values"] = branch.Cast<object>().Select(NormalizeExecutionValueForFingerprint).ToArray()
                });
            }
            return branches;
        }

        private static object NormalizeExecutionValueForFingerprint(object value)
        {
            if (value is null)
                return null;

            // Goo is unwrapped and its script value is normalized recursively. If ScriptVariable
            // throws, the goo's type name and ToString text are used instead.
            if (value is IGH_Goo goo)
            {
                try
                {
                    return NormalizeExecutionValueForFingerprint(goo.ScriptVariable());
                }
                catch
                {
                    return new Dictionary<string, object>
                    {
                        ["type"] = goo.GetType().FullName ?? goo.GetType().Name,
                        ["text"] = goo.ToString()
                    };
                }
            }

            switch (value)
            {
                // Strings, booleans and integral types pass through as JSON primitives. Floating
                // and decimal values become strings, which keeps their text stable.
                case string text:
                    return text;
                case bool boolean:
                    return boolean;
                case byte b:
                    return b;
                case short s:
                    return s;
                case int i:
                    return i;
                case long l:
                    return l;
                // A float is widened to double before formatting. For example, 0.1f is written as
                // "0.10000000149011612", not "0.1".
                case float f:
                    return FormatNumber(f);
                case double d:
                    return FormatNumber(d);
                case decimal m:
                    return FormatNumber(m);
                case Guid guid:
                    return guid.ToString("D");
                // Points and vectors reduce to three coordinate strings. A plane is described by
                // its origin and its three axes.
                case Point3d point:
                    return new[] { FormatNumber(point.X), FormatNumber(point.Y), FormatNumber(point.Z) };
                case Vector3d vector:
                    return new[] { FormatNumber(vector.X), FormatNumber(vector.Y), FormatNumber(vector.Z) };
                case Plane plane:
                    return new Dictionary<string, object>
                    {
                        ["origin"] = new[] { FormatNumber(plane.OriginX), FormatNumber(plane.OriginY), FormatNumber(plane.OriginZ) },
                        ["xAxis"] = new[] { FormatNumber(plane.XAxis.X), FormatNumber(plane.XAxis.Y), FormatNumber(plane.XAxis.Z) },
                        ["yAxis"] = new[] { FormatNumber(plane.YAxis.X), FormatNumber(plane.YAxis.Y), FormatNumber(plane.YAxis.Z) },
                        ["zAxis"] = new[] { FormatNumber(plane.ZAxis.X), FormatNumber(plane.ZAxis.Y), FormatNumber(plane.ZAxis.Z) }
                    };
                case IGH_Structure structure:
                    return CreateStructureFingerprintValue(structure);
                // Geometry is summarized by type, bounding box and ToString text, not by its full
                // contents. Two shapes that agree on all three give the same fingerprint.
                case GeometryBase geometry:
                    return new Dictionary<string, object>
                    {
                        ["type"] = geometry.GetType().FullName ?? geometry.GetType().Name,
                        ["boundingBox"] = CreateBoundingBoxFingerprintValue(geometry),
                        ["text"] = geometry.ToString()
                    };
                case IEnumerable values when value is not string:
                    return values.Cast<object>().Select(NormalizeExecutionValueForFingerprint).ToArray();
                // Any other type is represented by its type name and ToString text. A null
                // ToString result becomes an empty string.
                default:
                    return new Dictionary<string, object>
                    {
                        ["type"] = value.GetType().FullName ?? value.GetType().Name,
                        ["text"] = value.ToString() ?? string.Empty
                    };
            }
        }

        /// <summary>
        /// Uses the accurate bounding box. An invalid box, such as one for empty geometry, becomes
        /// the string "invalid".
        /// </summary>
        private static object CreateBoundingBoxFingerprintValue(GeometryBase geometry)
        {
            var bounds = geometry.GetBoundingBox(true);
            if (!bounds.IsValid)
                return "invalid";

            return new Dictionary<string, object>
            {
                ["min"] = new[] { FormatNumber(bounds.Min.X), FormatNumber(bounds.Min.Y), FormatNumber(bounds.Min.Z) },
                ["max"] = new[] { FormatNumber(bounds.Max.X), FormatNumber(bounds.Max.Y), FormatNumber(bounds.Max.Z) }
            };
        }

        /// <summary>
        /// Round-trip "R" format with invariant culture, so the decimal separator is always '.' and
        /// a parsed value reproduces the same double.
        /// </summary>
        private static string FormatNumber(double value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        private static string FormatNumber(decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Serializes the normalized value to JSON and hashes its UTF-8 bytes. The result is 64
        /// lowercase hex characters.
        /// </summary>
        private static string ComputeFingerprint(object value)
        {
            var json = JsonSerializer.Serialize(value);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
        }

        /// <summary>
        /// Applies definition inputs first, then station controls, whose insertion index depends on
        /// the definition input count, then outputs. Parameter maintenance and the change
        /// notification run only after all three sets are in place.
        /// </summary>
        private void ApplyParameterSchema(StationDefinition definition)
        {
            ApplyParameterSet(GH_ParameterSide.Input, definition.Inputs);
            ApplyStationControlInputs(definition);
            ApplyParameterSet(GH_ParameterSide.Output, definition.Outputs);
            VariableParameterMaintenance();
            Params.OnParametersChanged();
            DaltaLorCanvasLayout.ApplyFaintWireDisplay(this);
        }

        /// <summary>
        /// Removes control parameters whose id is no longer wanted. It reuses an existing control
        /// parameter when its type still fits and replaces it when the type differs. New controls
        /// are inserted just after the definition inputs, in list order.
        /// </summary>
        private void ApplyStationControlInputs(StationDefinition definition)
        {
            var controls = GetStationControlDefinitions();
            var desiredIds = controls.Select(control => control.ControlId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var obsolete = Params.Input
                .Where(parameter => TryReadStationControlId(parameter.Description, out var id) && !desiredIds.Contains(id))
                .ToArray();
            foreach (var parameter in obsolete)
                Unregister(GH_ParameterSide.Input, parameter);

            for (var index = 0; index < controls.Count; index += 1)
            {
                var insertionIndex = definition.Inputs.Count + index;
                var control = controls[index];
                var existing = Params.Input.FirstOrDefault(parameter =>
                    TryReadStationControlId(parameter.Description, out var id) &&
                    id.Equals(control.ControlId, StringComparison.OrdinalIgnoreCase));
                // A fresh parameter is built on every pass, even when the existing one is kept,
                // because it serves as the type to compare against.
                var desiredParameter = CreateStationControlParameter(control);
                if (existing != null && existing.GetType() != desiredParameter.GetType())
                {
                    Unregister(GH_ParameterSide.Input, existing);
                    existing = null;
                }
                var parameter = existing ?? desiredParameter;
                UpdateStationControlParameter(parameter, control);
                if (existing == null)
                    Register(GH_ParameterSide.Input, parameter, Math.Min(insertionIndex, Params.Input.Count));
            }
        }

        /// <summary>
        /// Virtual so a subclass can supply a different control set. The default set has four
        /// controls: two Boolean triggers and two text inputs.
        /// </summary>
        protected virtual IReadOnlyList<StationControlDefinition> GetStationControlDefinitions() =>
            new[]
            {
                new StationControlDefinition(
                    SaveStateControlId,
                    "Save Station State",
                    "Save State",
                    "Create a timestamped station.md history copy on the rising edge.",
                    typeof(Param_Boolean)),
                new StationControlDefinition(
                    StateNameControlId,
                    "Station State Name",
                    "State Name",
                    "Optional name for the next saved station state. Empty uses the automatic timestamped name.",
                    typeof(Param_String)),
                new StationControlDefinition(
                    StateReferenceControlId,
                    "Station State",
                    "State",
                    "Saved station state reference. Empty selects the latest saved state.",
                    typeof(Param_String)),
                new StationControlDefinition(
                    RestoreStateControlId,
                    "Restore Station State",
                    "Restore State",
                    "Restore the selected station state back into the active station.md on the rising edge.",
                    typeof(Param_Boolean))
            };

        /// <summary>
        /// Any ParameterType other than Param_Boolean or Param_Integer falls back to Param_String.
        /// </summary>
        private static IGH_Param CreateStationControlParameter(StationControlDefinition control)
        {
            return control.ParameterType == typeof(Param_Boolean)
                ? new Param_Boolean()
                : control.ParameterType == typeof(Param_Integer)
                    ? new Param_Integer()
                    : new Param_String();
        }

        /// <summary>
        /// Embeds the control id in the description so TryReadStationControlId can find this
        /// parameter on later passes. Every control is an optional item input.
        /// </summary>
        private static void UpdateStationControlParameter(IGH_Param parameter, StationControlDefinition control)
        {
            parameter.Name = control.Name;
            parameter.NickName = control.NickName;
            parameter.Description = BuildStationControlDescription(control.Description, control.ControlId);
            parameter.Access = GH_ParamAccess.item;
            parameter.Optional = true;
        }

        /// <summary>
        /// Runs layout first so the component's bounds are current. Next it reconciles existing
        /// auto-input objects, then walks the definition inputs and creates the canvas object each
        /// spec's kind requires. Inputs with no matching parameter, or with kind None, are skipped.
        /// </summary>
        private void EnsureAutoInputUi(GH_Document document, StationDefinition definition)
        {
            Attributes?.PerformLayout();
            ReconcileAutoInputUi(document, definition);
            foreach (var inputDefinition in definition.Inputs)
            {
                var parameter = Params.Input.FirstOrDefault(candidate =>
                    ParameterIdentity.TryReadId(candidate.Description, out var id) &&
                    id.Equals(inputDefinition.Id, StringComparison.OrdinalIgnoreCase));
                if (parameter == null)
                    continue;

                var spec = StationAutoInputUi.CreateSpec(inputDefinition);
                if (spec.Kind == StationAutoInputUiKind.None)
                    continue;

                switch (spec.Kind)
                {
                    case StationAutoInputUiKind.Number:
                        EnsureSlider(document, parameter, spec);
                        break;
                    case StationAutoInputUiKind.Boolean:
                        EnsureToggle(document, parameter, spec);
                        break;
                    case StationAutoInputUiKind.Text:
                        EnsurePanel(document, parameter, spec);
                        break;
                    case StationAutoInputUiKind.Action:
                        EnsureButton(document, parameter, spec);
                        break;
                    case StationAutoInputUiKind.Enumeration:
                        EnsureValueList(document, parameter, spec);
                        break;
                    case StationAutoInputUiKind.Geometry:
                        EnsureGeometryInput(document, parameter, inputDefinition, spec);
                        break;
                }
            }
        }
    }
}
