/*
 * Gives station code a per-run view of its inputs and a checked place to write outputs,
 * diagnostics and progress. Every read goes through ConvertValue, which unwraps Grasshopper goo
 * and then either returns the value as is or converts IConvertible values with the invariant
 * culture. Every write ends in SetCore. When output definitions were supplied, SetCore checks that
 * the id is declared, that the access kind ("item", "list" or "tree") matches, and that each value
 * fits the declared type. Output ids and definition ids ignore case. Input lookups use the
 * comparer of the dictionary passed in.
 */
using DaltaLor.Core;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace DaltaLor.Runtime;

public sealed class StationContext
{
    private readonly IReadOnlyDictionary<string, object?> _inputs;
    private readonly CancellationToken _cancellationToken;
    private readonly Action<double>? _progressReporter;
    private readonly IReadOnlyDictionary<string, StationParameterDefinition>? _outputDefinitions;
    private readonly Dictionary<string, object?> _outputs = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _diagnostics = [];
    private double _progress;

    public StationContext(
        IReadOnlyDictionary<string, object?> inputs,
        CancellationToken cancellationToken = default,
        Action<double>? progressReporter = null,
        IReadOnlyList<StationParameterDefinition>? outputDefinitions = null)
    {
        _inputs = inputs ?? throw new ArgumentNullException(nameof(inputs));
        _cancellationToken = cancellationToken;
        _progressReporter = progressReporter;
        // ToDictionary throws on duplicate ids, including ids that differ only in case. With no
        // definitions, the output contract is not checked at all, and any non-blank id and any
        // value can be written.
        _outputDefinitions = outputDefinitions?.ToDictionary(
            definition => definition.Id,
            StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyDictionary<string, object?> Inputs => _inputs;

    public IReadOnlyDictionary<string, object?> Outputs => _outputs;

    public IReadOnlyList<string> Diagnostics => _diagnostics;

    public bool IsCancellationRequested => _cancellationToken.IsCancellationRequested;

    public double Progress => _progress;

    public void ThrowIfCancellationRequested()
    {
        _cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Accepts finite values in [0,1] that are not below the last stored value. Repeating 0.5
    /// passes, but 0.4 after 0.5 throws. The reporter runs only after the new value is stored.
    /// </summary>
    public void ReportProgress(double progress)
    {
        if (!double.IsFinite(progress) || progress is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(progress), "Progress must be between 0 and 1.");
        }

        if (progress < _progress)
        {
            throw new InvalidOperationException("Station progress must not move backwards.");
        }

        _progress = progress;
        _progressReporter?.Invoke(progress);
    }

    public T? Get<T>(string id, T? fallback = default)
    {
        // A missing key and a null value both give the fallback. ConvertValue also returns the
        // fallback when a goo wrapper unwraps to null.
        if (!_inputs.TryGetValue(id, out var value) || value is null)
        {
            return fallback;
        }

        return ConvertValue(id, value, fallback, "item");
    }

    public IReadOnlyList<T> GetList<T>(string id)
    {
        if (!_inputs.TryGetValue(id, out var value) || value is null)
        {
            return [];
        }

        // Strings are rejected even though they are enumerable, so text is never split into
        // characters.
        if (value is not System.Collections.IEnumerable enumerable || value is string)
        {
            throw new InvalidCastException($"Input '{id}' contains {Unwrap(value)?.GetType().Name ?? "null"}, expected a list.");
        }

        var converted = new List<T>();
        var index = 0;
        foreach (var item in enumerable)
        {
            // A null element becomes default(T), for example null for a reference type or 0 for
            // int. The error location names the element index.
            converted.Add(ConvertValue<T>(id, item, default, $"list item {index}")!);
            index += 1;
        }

        return converted;
    }

    public DataTree<T> GetTree<T>(string id)
    {
        var tree = new DataTree<T>();
        if (!_inputs.TryGetValue(id, out var value) || value is null)
        {
            return tree;
        }

        // Only an IGH_Structure is accepted, and each branch is rebuilt under the same path. A
        // conversion error names the path and the index, such as "tree item {0;1}[2]".
        if (value is not IGH_Structure structure)
        {
            throw new InvalidCastException($"Input '{id}' contains {Unwrap(value)?.GetType().Name ?? "null"}, expected a Grasshopper Data Tree.");
        }

        for (var branchIndex = 0; branchIndex < structure.PathCount; branchIndex += 1)
        {
            var path = structure.get_Path(branchIndex);
            var branch = structure.get_Branch(branchIndex);
            var converted = new List<T>(branch.Count);
            for (var itemIndex = 0; itemIndex < branch.Count; itemIndex += 1)
            {
                converted.Add(ConvertValue<T>(id, branch[itemIndex], default, $"tree item {path}[{itemIndex}]")!);
            }

            tree.AddRange(converted, new GH_Path(path));
        }

        return tree;
    }

    public void Set(string id, object? value)
    {
        SetCore(id, value, "item");
    }

    public void SetList<T>(string id, IEnumerable<T> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The sequence is read once here, so a lazy source is enumerated a single time, and what
        // is stored is an array rather than the caller's sequence.
        var concreteValues = values.ToArray();
        SetCore(id, concreteValues, "list");
    }

    public void SetTree<T>(string id, DataTree<T> tree)
    {
        ArgumentNullException.ThrowIfNull(tree);
        // Each item is type-checked and wrapped as IGH_Goo here. SetCore then checks only the
        // "tree" access and skips value checks, because the structure itself is not a scalar.
        var structure = new GH_Structure<IGH_Goo>();
        for (var branchIndex = 0; branchIndex < tree.BranchCount; branchIndex += 1)
        {
            var path = tree.Path(branchIndex);
            foreach (var item in tree.Branch(branchIndex))
            {
                if (_outputDefinitions is not null)
                {
                    // When the tree has no items, an undeclared id is still caught by SetCore.
                    ValidateScalarValue(id, item, RequireOutputDefinition(id).Type);
                }

                var goo = GH_Convert.ToGoo(item);
                if (goo is null)
                {
                    throw new InvalidCastException($"Output '{id}' contains a tree item that Grasshopper cannot convert.");
                }

                structure.Append(goo, new GH_Path(path));
            }

            // Empty branches are kept as paths, so the output tree has the same branch layout as
            // the input tree.
            if (tree.Branch(branchIndex).Count == 0)
            {
                structure.EnsurePath(new GH_Path(path));
            }
        }

        SetCore(id, structure, "tree", validateValue: false);
    }

    public void Report(string message)
    {
        // Blank or null messages are dropped, and the rest are stored trimmed.
        if (!string.IsNullOrWhiteSpace(message))
        {
            _diagnostics.Add(message.Trim());
        }
    }

    private static object? Unwrap(object? value)
    {
        // Goo is replaced by its script value, so checks see a plain double rather than a
        // GH_Number.
        return value is IGH_Goo goo ? goo.ScriptVariable() : value;
    }

    private void SetCore(string id, object? value, string actualAccess, bool validateValue = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        if (_outputDefinitions is not null)
        {
            var definition = RequireOutputDefinition(id);
            if (!definition.Access.Equals(actualAccess, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidCastException(
                    $"Output contract mismatch for '{id}': declared access is '{definition.Access}', but the code wrote '{actualAccess}'.");
            }

            if (validateValue)
            {
                // For list access, the value must be a non-string enumerable, and every element is
                // checked against the declared type.
                if (actualAccess.Equals("list", StringComparison.OrdinalIgnoreCase))
                {
                    if (value is not System.Collections.IEnumerable enumerable || value is string)
                    {
                        throw new InvalidCastException(
                            $"Output contract mismatch for '{id}': declared list access, but the value is not a list.");
                    }

                    foreach (var item in enumerable)
                    {
                        ValidateScalarValue(id, item, definition.Type);
                    }
                }
                else
                {
                    ValidateScalarValue(id, value, definition.Type);
                }
            }
        }

        // Writing the same id again replaces the earlier output, whatever case the id was written
        // in.
        _outputs[id] = value;
    }

    private StationParameterDefinition RequireOutputDefinition(string id)
    {
        if (_outputDefinitions is null)
        {
            throw new InvalidOperationException("No output contract was supplied for this Station execution.");
        }

        if (!_outputDefinitions.TryGetValue(id, out var definition))
        {
            throw new InvalidCastException($"Output contract mismatch: '{id}' is not a declared Station output.");
        }

        return definition;
    }

    /// <summary>
    /// Null passes every type. "number" accepts all integer and floating types, while "integer"
    /// rejects float, double and decimal. The type name is matched without regard to case. An
    /// unknown type name makes every non-null value fail. "geometry" accepts any GeometryBase, so
    /// curves, breps and meshes also pass.
    /// </summary>
    private static void ValidateScalarValue(string id, object? value, string parameterType)
    {
        value = Unwrap(value);
        if (value is null)
        {
            return;
        }

        var isValid = parameterType.ToLowerInvariant() switch
        {
            "number" => value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal,
            "integer" => value is byte or sbyte or short or ushort or int or uint or long or ulong,
            "boolean" => value is bool,
            "text" => value is string,
            "point" => value is Rhino.Geometry.Point3d,
            "vector" => value is Rhino.Geometry.Vector3d,
            "plane" => value is Rhino.Geometry.Plane,
            "curve" => value is Rhino.Geometry.Curve,
            "brep" => value is Rhino.Geometry.Brep,
            "mesh" => value is Rhino.Geometry.Mesh,
            "geometry" => value is Rhino.Geometry.GeometryBase,
            _ => false
        };

        if (!isValid)
        {
            throw new InvalidCastException(
                $"Output contract mismatch for '{id}': declared type is '{parameterType}', but the value is {value.GetType().FullName}.");
        }
    }

    private static T? ConvertValue<T>(string id, object? value, T? fallback, string location)
    {
        value = Unwrap(value);
        if (value is null)
        {
            return fallback;
        }

        // A value already of type T, or assignable to it, is returned without conversion.
        if (value is T matching)
        {
            return matching;
        }

        try
        {
            // For int? the target is int. A double 2.7 then goes through Convert.ChangeType and
            // rounds to 3. The string "abc" raises a FormatException, which is rewrapped with the
            // location. A value or target that is not IConvertible skips this step and falls
            // through to the final throw.
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
            {
                return (T)Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        catch (Exception exception) when (exception is InvalidCastException or FormatException or OverflowException)
        {
            throw new InvalidCastException($"Input '{id}' {location} cannot be converted to {typeof(T).Name}.", exception);
        }

        throw new InvalidCastException($"Input '{id}' {location} contains {value.GetType().Name}, expected {typeof(T).Name}.");
    }
}
