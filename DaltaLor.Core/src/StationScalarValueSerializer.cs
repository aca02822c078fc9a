using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// Serializes supported station parameter runtime values into JSON element contents.
/// </summary>
public static class StationScalarValueSerializer
{
    private const string TreeKind = "daltalor_tree_v1";

    /// <summary>
    /// Converts a supported station parameter runtime value into the JSON element
    /// that is stored in the parameter's <c>contents</c> mapping.
    /// </summary>
    /// <param name="parameterType">The parameter type from station metadata.</param>
    /// <param name="value">The runtime value or JSON element to serialize.</param>
    /// <param name="serialized">The JSON element representation when serialization succeeds.</param>
    /// <returns><see langword="true"/> when the value matches the declared parameter type; otherwise, <see langword="false"/>.</returns>
    public static bool TrySerialize(string parameterType, object value, out JsonElement? serialized)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(parameterType);

        serialized = null;
        // JSON elements take a separate path so already-stored contents can be revalidated and
        // re-canonicalised; a raw JSON number is not treated as a CLR number here.
        if (value is JsonElement jsonElement)
        {
            return TrySerializeJson(parameterType, jsonElement, out serialized);
        }

        // Type names match case-insensitively, consistent with IsSupportedType; an unknown type
        // falls through every case and returns false rather than throwing.
        switch (parameterType.ToLowerInvariant())
        {
            case "number":
                if (TryReadFiniteDouble(value, out double number))
                {
                    serialized = JsonSerializer.SerializeToElement(number);
                    return true;
                }
                break;
            case "integer":
                if (TryReadInt32(value, out int integer))
                {
                    serialized = JsonSerializer.SerializeToElement(integer);
                    return true;
                }
                break;
            case "boolean":
                // Only a real bool is accepted; the strings "true"/"false" or 0/1 do not match a
                // boolean parameter.
                if (value is bool boolean)
                {
                    serialized = JsonSerializer.SerializeToElement(boolean);
                    return true;
                }
                break;
            case "text":
                // A null value matches no pattern, so a null item always fails serialization for
                // every type.
                if (value is string text)
                {
                    serialized = JsonSerializer.SerializeToElement(text);
                    return true;
                }
                break;
        }

        return false;
    }

    /// <summary>
    /// Determines whether the station parameter metadata declares one of the
    /// leaf scalar types that runtime objects and wires may populate.
    /// </summary>
    /// <param name="parameterType">The parameter type from station metadata.</param>
    /// <returns><see langword="true"/> for the supported leaf scalar type names.</returns>
    public static bool IsSupportedType(string parameterType) =>
        parameterType.Equals("number", StringComparison.OrdinalIgnoreCase)
        || parameterType.Equals("integer", StringComparison.OrdinalIgnoreCase)
        || parameterType.Equals("boolean", StringComparison.OrdinalIgnoreCase)
        || parameterType.Equals("text", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Converts a one-dimensional list payload into a station parameter's JSON
    /// contents. Every item must match the declared scalar parameter type. Empty
    /// lists use a canonical empty JSON array.
    /// </summary>
    /// <param name="parameterType">The scalar parameter type from station metadata.</param>
    /// <param name="values">Ordered list items to serialize.</param>
    /// <param name="serialized">The JSON array element representation on success.</param>
    /// <returns><see langword="true"/> when every item matches the declared parameter type; otherwise, <see langword="false"/>.</returns>
    public static bool TrySerializeList(
        string parameterType,
        System.Collections.IEnumerable values,
        out JsonElement? serialized)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(parameterType);
        ArgumentNullException.ThrowIfNull(values);

        serialized = null;
        List<JsonElement> elements = [];
        foreach (object? value in values)
        {
            // One mismatching item fails the whole list, and serialized stays null; partial lists
            // are never produced.
            if (!TrySerialize(parameterType, value, out JsonElement? element) || element is null)
            {
                return false;
            }

            // Clone detaches the element from its backing document so the collected list stays
            // readable independently of the per-item element.
            elements.Add(element.Value.Clone());
        }

        // An empty input yields an empty JSON array, not null, so empty lists round-trip.
        serialized = JsonSerializer.SerializeToElement(elements);
        return true;
    }

    /// <summary>
    /// Converts concrete Grasshopper tree branches and reference-qualified item
    /// values into one canonical JSON tree payload. Branch paths and value order
    /// are preserved exactly; empty trees use an empty branches array. Every item
    /// must match the declared scalar parameter type.
    /// </summary>
    /// <param name="parameterType">The scalar parameter type from station metadata.</param>
    /// <param name="branches">Ordered tree branches to serialize.</param>
    /// <param name="serialized">The canonical JSON tree element on success.</param>
    /// <returns><see langword="true"/> when every branch and item matches the declared parameter type; otherwise, <see langword="false"/>.</returns>
    public static bool TrySerializeTree(
        string parameterType,
        IEnumerable<StationTreeBranchValue> branches,
        out JsonElement? serialized)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(parameterType);
        ArgumentNullException.ThrowIfNull(branches);

        serialized = null;
        List<SerializedTreeBranch> serializedBranches = [];
        foreach (StationTreeBranchValue branch in branches)
        {
            // A branch with a missing path or values is rejected outright rather than being
            // written as an empty branch.
            if (branch.Path is null || branch.Values is null)
            {
                return false;
            }

            List<JsonElement> elements = [];
            foreach (object? value in branch.Values)
            {
                if (!TrySerialize(parameterType, value, out JsonElement? element) || element is null)
                {
                    return false;
                }

                elements.Add(element.Value.Clone());
            }

            // The path is copied so later changes to the caller's list cannot alter the stored
            // tree. Duplicate or repeated paths are kept as given and in order.
            serializedBranches.Add(new SerializedTreeBranch(branch.Path.ToArray(), elements));
        }

        // The kind marker is what TryReadTree checks first; changing TreeKind makes previously
        // stored trees unreadable.
        serialized = JsonSerializer.SerializeToElement(new SerializedTree(TreeKind, serializedBranches));
        return true;
    }

    /// <summary>
    /// Reads a first-slice canonical scalar tree where <c>branches</c> contains
    /// concrete <see cref="int"/> paths and JSON values matching <paramref name="parameterType"/>.
    /// </summary>
    /// <param name="parameterType">The scalar parameter type from station metadata.</param>
    /// <param name="value">The JSON element read from <c>contents</c>.</param>
    /// <param name="branches">The validated branches on success.</param>
    /// <returns><see langword="true"/> for a valid daltalor_tree_v1 payload; otherwise, <see langword="false"/>.</returns>
    public static bool TryReadTree(
        string parameterType,
        JsonElement value,
        out IReadOnlyList<StationSerializedTreeBranch> branches)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(parameterType);

        // Starts empty so callers see an empty list, never null, whenever this returns false.
        branches = [];
        // The kind must match exactly and case-sensitively; any other shape, such as a bare array,
        // is rejected before the branches are examined.
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty("kind", out JsonElement kind) ||
            kind.ValueKind != JsonValueKind.String ||
            !string.Equals(kind.GetString(), TreeKind, StringComparison.Ordinal) ||
            !value.TryGetProperty("branches", out JsonElement branchesElement) ||
            branchesElement.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        List<StationSerializedTreeBranch> validatedBranches = [];
        foreach (JsonElement branchElement in branchesElement.EnumerateArray())
        {
            // Extra properties on a branch object are ignored; only path and values are required,
            // and both must be arrays.
            if (branchElement.ValueKind != JsonValueKind.Object ||
                !branchElement.TryGetProperty("path", out JsonElement pathElement) ||
                pathElement.ValueKind != JsonValueKind.Array ||
                !branchElement.TryGetProperty("values", out JsonElement valuesElement) ||
                valuesElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            List<int> path = [];
            foreach (JsonElement pathIndex in pathElement.EnumerateArray())
            {
                // TryGetInt32 rejects non-numbers, fractions such as 1.5 and values beyond int
                // range, so every path entry is a whole 32-bit integer. Negative indices are
                // accepted.
                if (!pathIndex.TryGetInt32(out int index))
                {
                    return false;
                }
                path.Add(index);
            }

            List<JsonElement> items = [];
            foreach (JsonElement item in valuesElement.EnumerateArray())
            {
                // Items are revalidated against the declared type and replaced by their canonical
                // form, so, for example, 2.0 stored for an integer parameter reads back as 2.
                if (!TrySerialize(parameterType, item, out JsonElement? canonical) || canonical is null)
                {
                    return false;
                }
                items.Add(canonical.Value.Clone());
            }

            validatedBranches.Add(new StationSerializedTreeBranch(path, items));
        }

        branches = validatedBranches;
        return true;
    }

    private static bool TrySerializeJson(
        string parameterType,
        JsonElement value,
        out JsonElement? serialized)
    {
        serialized = null;
        switch (parameterType.ToLowerInvariant())
        {
            // TryGetDouble can yield infinity for a huge literal such as 1e400, so finiteness is
            // checked explicitly as in the CLR path.
            case "number" when value.ValueKind == JsonValueKind.Number &&
                value.TryGetDouble(out double number) &&
                double.IsFinite(number):
                serialized = JsonSerializer.SerializeToElement(number);
                return true;
            // Integer accepts only JSON numbers that fit Int32 without a fraction; a quoted "5" is
            // rejected.
            case "integer" when value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt32(out int integer):
                serialized = JsonSerializer.SerializeToElement(integer);
                return true;
            case "boolean" when value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                serialized = JsonSerializer.SerializeToElement(value.GetBoolean());
                return true;
            case "text" when value.ValueKind == JsonValueKind.String:
                // GetString returns non-null for a String kind, so the fallback to an empty string
                // only guards the nullable signature.
                serialized = JsonSerializer.SerializeToElement(value.GetString() ?? string.Empty);
                return true;
        }

        return false;
    }

    private static bool TryReadFiniteDouble(object value, out double result)
    {
        result = 0;
        if (!IsNumeric(value))
        {
            return false;
        }

        try
        {
            // InvariantCulture only matters for string-like IConvertible inputs; IsNumeric already
            // limits this to primitive numeric types, so the cast is culture-independent.
            result = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // Rejects NaN and both infinities, including float/double inputs and conversions that
            // overflow to infinity, because JSON numbers cannot represent them.
            return double.IsFinite(result);
        }
        catch (Exception exception) when (
            exception is InvalidCastException or FormatException or OverflowException)
        {
            return false;
        }
    }

    private static bool TryReadInt32(object value, out int result)
    {
        result = 0;
        if (!IsNumeric(value))
        {
            return false;
        }

        try
        {
            // Going through decimal keeps the fractional part visible, so 3.0 is accepted as 3
            // while 3.5 is rejected instead of being rounded or truncated. Values outside
            // decimal's range, such as a double of 1e30 or NaN, throw OverflowException and are
            // caught below.
            decimal decimalValue = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            // Range is checked before ToInt32, so 2147483648 returns false here rather than
            // relying on the conversion to throw.
            if (decimalValue != decimal.Truncate(decimalValue) ||
                decimalValue < int.MinValue ||
                decimalValue > int.MaxValue)
            {
                return false;
            }

            result = decimal.ToInt32(decimalValue);
            return true;
        }
        catch (Exception exception) when (
            exception is InvalidCastException or FormatException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only built-in numeric types count; strings, chars, bools and boxed enums are rejected even
    /// though Convert could handle some of them.
    /// </summary>
    private static bool IsNumeric(object value) =>
        value is byte or sbyte or short or ushort or int or uint or long or ulong
            or float or double or decimal;

    private sealed record SerializedTree(
        [property: JsonPropertyName("kind")] string Kind,
        [property: JsonPropertyName("branches")] IReadOnlyList<SerializedTreeBranch> Branches);

    private sealed record SerializedTreeBranch(
        [property: JsonPropertyName("path")] IReadOnlyList<int> Path,
        [property: JsonPropertyName("values")] IReadOnlyList<JsonElement> Values);
}

/// <summary>Concrete data-tree branch supplied to the scalar tree serializer.</summary>
public sealed record StationTreeBranchValue(
    IReadOnlyList<int> Path,
    IReadOnlyList<object> Values);

/// <summary>Validated scalar branch decoded from a canonical tree payload.</summary>
public sealed record StationSerializedTreeBranch(
    IReadOnlyList<int> Path,
    IReadOnlyList<System.Text.Json.JsonElement> Values);
