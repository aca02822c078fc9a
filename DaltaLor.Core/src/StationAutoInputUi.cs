/*
 * Turns a station parameter definition into a description of the input control to show for it: a
 * geometry picker, slider, toggle, action button, text panel, dropdown or none. CreateSpec tests
 * the type and UI hint in a fixed order and returns the first match. Definitions with a project
 * source, or with an access other than "item", get kind None. Slider bounds, default and precision
 * come from the optional JSON min, max, default and step values. Dropdown options carry a display
 * expression, a cloned JSON value and a flag marking the option that equals the default.
 */
using System.Globalization;
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// One generated control; only the fields its Kind uses are filled, and the rest keep these
/// defaults, such as DecimalPlaces 3.
/// </summary>
public sealed record StationAutoInputUiSpec(
    StationAutoInputUiKind Kind,
    string ParameterId,
    string Label,
    double? Minimum = null,
    double? Maximum = null,
    double? DefaultNumber = null,
    bool? DefaultBoolean = null,
    string? DefaultText = null,
    bool IsInteger = false,
    int DecimalPlaces = 3,
    IReadOnlyList<StationAutoInputUiOptionSpec>? Options = null,
    string ParameterType = ""
);

public static class StationAutoInputUi
{
    public static StationAutoInputUiSpec CreateSpec(StationParameterDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (definition.ProjectSource is not null) return None(definition);
        if (!definition.Access.Equals("item", StringComparison.OrdinalIgnoreCase)) return None(definition);
        // Both the hint and one of the seven geometry type names must match; the type is stored
        // lower-cased.
        if (definition.UiHint.Equals("geometry_input", StringComparison.OrdinalIgnoreCase) && IsGeometryType(definition.Type))
        {
            return new StationAutoInputUiSpec(
                StationAutoInputUiKind.Geometry,
                definition.Id,
                definition.Nickname,
                ParameterType: definition.Type.ToLowerInvariant()
            );
        }
        if (definition.Type.Equals("number", StringComparison.OrdinalIgnoreCase)
            && definition.UiHint.Equals("slider", StringComparison.OrdinalIgnoreCase))
        {
            return CreateSlider(definition, isInteger: false);
        }
        if (definition.Type.Equals("integer", StringComparison.OrdinalIgnoreCase)
            && definition.UiHint.Equals("slider", StringComparison.OrdinalIgnoreCase))
        {
            return CreateSlider(definition, isInteger: true);
        }
        if (definition.Type.Equals("boolean", StringComparison.OrdinalIgnoreCase)
            && definition.UiHint.Equals("toggle", StringComparison.OrdinalIgnoreCase))
        {
            return new StationAutoInputUiSpec(
                StationAutoInputUiKind.Toggle,
                definition.Id,
                definition.Nickname,
                DefaultBoolean: TryReadBoolean(definition.Default)
            );
        }
        if (definition.Type.Equals("boolean", StringComparison.OrdinalIgnoreCase)
            && definition.UiHint.Equals("button", StringComparison.OrdinalIgnoreCase))
        {
            // A button always starts false, whatever default the definition declares.
            return new StationAutoInputUiSpec(
                StationAutoInputUiKind.Action,
                definition.Id,
                definition.Nickname,
                DefaultBoolean: false
            );
        }
        if (definition.Type.Equals("text", StringComparison.OrdinalIgnoreCase) && definition.UiHint.Equals("panel", StringComparison.OrdinalIgnoreCase))
        {
            return new StationAutoInputUiSpec(StationAutoInputUiKind.Text, definition.Id, definition.Nickname, DefaultText: TryReadString(definition.Default));
        }
        // Matched on the hint alone, so any type can land here, but only after the typed pairs
        // above failed; a "number" with hint "slider" never becomes a dropdown.
        if (definition.UiHint.Equals("value_list", StringComparison.OrdinalIgnoreCase))
        {
            // Clone makes each value independent of its source JsonDocument, so the spec stays
            // usable after that document is disposed. More than one option is flagged if several
            // values equal the default.
            var options = definition.Options.Select(option => new StationAutoInputUiOptionSpec(
                option.Id,
                option.Label,
                FormatValueListExpression(option.Value.Value),
                option.Value.Value.Clone(),
                JsonValuesEqual(option.Value, definition.Default)
            )).ToArray();
            return new StationAutoInputUiSpec(StationAutoInputUiKind.Dropdown, definition.Id, definition.Nickname, Options: options);
        }
        return None(definition);
    }

    /// <summary>
    /// Missing bounds are filled from what exists. With neither bound, the range is default ±10, or
    /// ±10 around zero with no default. With only a maximum, the minimum is 20 below it. With only
    /// a minimum, the maximum is 20 above it. Integer ranges are widened outward with Floor and
    /// Ceiling. For example, an integer with default 3.5 and no bounds gets Floor(-6.5) = -7 and
    /// Ceiling(13.5) = 14.
    /// </summary>
    private static StationAutoInputUiSpec CreateSlider(StationParameterDefinition definition, bool isInteger)
    {
        var defaultValue = TryReadNumber(definition.Default);
        var minimum = TryReadNumber(definition.Min);
        var maximum = TryReadNumber(definition.Max);
        if (minimum is null && maximum is null)
        {
            var center = defaultValue ?? 0;
            minimum = isInteger ? Math.Floor(center - 10) : center - 10;
            maximum = isInteger ? Math.Ceiling(center + 10) : center + 10;
        }
        else if (minimum is null)
        {
            minimum = isInteger ? Math.Floor((maximum ?? 10) - 20) : (maximum ?? 10) - 20;
        }
        else if (maximum is null)
        {
            maximum = isInteger ? Math.Ceiling(minimum.Value + 20) : minimum.Value + 20;
        }
        // Without a default the slider starts at the minimum; otherwise the default is clamped, so
        // min 0, max 5, default 8 gives 5.
        defaultValue ??= minimum;
        if (defaultValue < minimum) defaultValue = minimum;
        if (defaultValue > maximum) defaultValue = maximum;
        return new StationAutoInputUiSpec(
            StationAutoInputUiKind.Slider,
            definition.Id,
            definition.Nickname,
            minimum.Value,
            maximum.Value,
            defaultValue.Value,
            IsInteger: isInteger,
            DecimalPlaces: DetermineDecimalPlaces(definition, isInteger)
        );
    }

    private static StationAutoInputUiSpec None(StationParameterDefinition definition) => new(StationAutoInputUiKind.None, definition.Id, definition.Nickname);

    private static bool IsGeometryType(string type) =>
        type.Equals("point", StringComparison.OrdinalIgnoreCase)
        || type.Equals("vector", StringComparison.OrdinalIgnoreCase)
        || type.Equals("plane", StringComparison.OrdinalIgnoreCase)
        || type.Equals("curve", StringComparison.OrdinalIgnoreCase)
        || type.Equals("brep", StringComparison.OrdinalIgnoreCase)
        || type.Equals("mesh", StringComparison.OrdinalIgnoreCase)
        || type.Equals("geometry", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each reader returns null for a value of the wrong JSON kind rather than throwing; a default
    /// written as the string "5" yields no numeric default.
    /// </summary>
    private static double? TryReadNumber(JsonElement? value) => value?.ValueKind == JsonValueKind.Number ? value.Value.GetDouble() : null;

    private static bool? TryReadBoolean(JsonElement? value) => value?.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.Value.GetBoolean() : null;

    private static string? TryReadString(JsonElement? value) => value?.ValueKind == JsonValueKind.String ? value.Value.GetString() : null;

    /// <summary>
    /// Precision is the number of digits after the point in the step's invariant text, capped at 6.
    /// For example, step 0.25 gives 2, step 2 gives 0, step 0.0000001 gives 7 and is capped to 6,
    /// and no step gives 3.
    /// </summary>
    private static int DetermineDecimalPlaces(StationParameterDefinition definition, bool isInteger)
    {
        if (isInteger) return 0;
        var step = TryReadNumber(definition.Step);
        if (step is null) return 3;
        var text = step.Value.ToString("0.################", CultureInfo.InvariantCulture);
        var separator = text.IndexOf('.');
        return separator < 0 ? 0 : Math.Min(6, text.Length - separator - 1);
    }

    /// <summary>
    /// A string is re-serialized as a quoted, escaped JSON literal, so abc becomes "abc"; any other
    /// kind keeps its raw JSON text.
    /// </summary>
    private static string FormatValueListExpression(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? JsonSerializer.Serialize(value.GetString()) : value.GetRawText();

    /// <summary>
    /// Two absent values are equal, while exactly one absent value is not. Numbers compare by
    /// value, so 1 and 1.0 match. Decimal is tried first, with double used when either value
    /// doesn't fit a decimal. Other kinds must match in kind and exact raw text, so objects that
    /// differ only in whitespace or key order count as different.
    /// </summary>
    private static bool JsonValuesEqual(JsonElement? left, JsonElement? right)
    {
        if (left is null || right is null) return left is null && right is null;
        if (left.Value.ValueKind == JsonValueKind.Number && right.Value.ValueKind == JsonValueKind.Number)
        {
            if (left.Value.TryGetDecimal(out var leftDecimal) && right.Value.TryGetDecimal(out var rightDecimal)) return leftDecimal == rightDecimal;
            return left.Value.GetDouble().Equals(right.Value.GetDouble());
        }
        return left.Value.ValueKind == right.Value.ValueKind
            && left.Value.GetRawText().Equals(right.Value.GetRawText(), StringComparison.Ordinal);
    }
}
