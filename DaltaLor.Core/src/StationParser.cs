/*
 * Turns a station document into a ParsedStation. The text must open with a JSON frontmatter block
 * between '---json' and '---' lines and contain exactly one csharp code fence after it. Parse
 * splits the two parts, deserializes the JSON into StationDefinition, extracts the code and hands
 * both to Validate. Validate gathers every problem into one list before throwing a single
 * StationFormatException. The parameter checks run separately for inputs and outputs and cover
 * identity, type, access, UI hints, range metadata, value_list options and project sources, with
 * helpers that compare JSON values by kind and numeric value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DaltaLor.Core;

/// <summary>
/// Parses and validates DaltaLor's single-file station document.
/// </summary>
public static partial class StationParser
{
    /// <summary>
    /// Lookups in these sets ignore case, so a parameter typed "Number" passes; the later type
    /// checks also compare without case.
    /// </summary>
    private static readonly HashSet<string> SupportedTypes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "number", "integer", "boolean", "text", "point", "vector",
            "plane", "curve", "brep", "mesh", "geometry"
        };

    private static readonly HashSet<string> SupportedAccess =
        new(StringComparer.OrdinalIgnoreCase) { "item", "list", "tree" };

    /// <summary>
    /// The empty string is listed so that a parameter with no uiHint passes this check.
    /// </summary>
    private static readonly HashSet<string> SupportedUiHints =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "", "auto", "slider", "toggle", "button", "panel",
            "value_list", "geometry_input"
        };

    /// <summary>
    /// Property names must match their JSON names exactly, while comments are skipped and trailing
    /// commas accepted so that hand-edited frontmatter still parses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public static ParsedStation ParseFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Parse(File.ReadAllText(path, System.Text.Encoding.UTF8));
    }

    public static ParsedStation Parse(string markdown)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        // Normalizing CRLF to LF lets the fence checks below look only for '\n'; the normalized
        // text, not the original, is stored in the result.
        var normalized = markdown.TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal);
        if (!normalized.StartsWith("---json\n", StringComparison.Ordinal))
            throw new StationFormatException("station.md must start with a '---json' frontmatter block.");

        const string openingFence = "---json\n";
        const string closingFence = "\n---\n";
        // The search starts right after the opening fence, and the closing fence needs a newline
        // on both sides. For example, '---json\n{}\n---\n' finds it at index 10 and yields '{}' as
        // the JSON, while a document ending in '\n---' with no final newline has no closing fence.
        var closingIndex = normalized.IndexOf(closingFence, openingFence.Length, StringComparison.Ordinal);
        if (closingIndex < 0)
            throw new StationFormatException("The JSON frontmatter is missing its closing '---' line.");

        var json = normalized[openingFence.Length..closingIndex];
        StationDefinition definition;
        try
        {
            // A literal JSON null deserializes to null and is reported as empty; blank or
            // malformed text throws JsonException instead.
            definition = JsonSerializer.Deserialize<StationDefinition>(json, JsonOptions)
                ?? throw new StationFormatException("The JSON frontmatter is empty.");
        }
        catch (JsonException ex)
        {
            // Wrapping the error keeps the serializer's position details in the message and the
            // original as the inner exception, so JSON syntax problems surface as the same
            // exception type as the other format errors.
            throw new StationFormatException($"Invalid JSON frontmatter: {ex.Message}", ex);
        }

        // Only the text after the closing fence is searched, so nothing inside the frontmatter can
        // count as the code block.
        var document = normalized[(closingIndex + closingFence.Length)..];
        var matches = CSharpFenceRegex().Matches(document);
        // Zero fences and two or more fences are both rejected, and a fence whose closing
        // backticks do not start a new line does not match at all.
        if (matches.Count != 1)
            throw new StationFormatException("station.md must contain exactly one fenced ```csharp code block.");

        // Group 1 is the body between the fence lines; trimming removes blank lines and
        // indentation at both ends.
        var code = matches[0].Groups[1].Value.Trim();
        Validate(definition, code);
        return new ParsedStation(definition, code, normalized);
    }

    private static void Validate(StationDefinition definition, string code)
    {
        // Every check appends to this list instead of throwing, so one exception reports all
        // problems, one per line.
        var errors = new List<string>();
        if (definition.SchemaVersion != 1)
            errors.Add($"Unsupported schemaVersion '{definition.SchemaVersion}'; expected 1.");
        if (!Guid.TryParse(definition.StationId, out _))
            errors.Add("stationId must be a GUID.");
        if (string.IsNullOrWhiteSpace(definition.Name)) errors.Add("name is required.");
        if (string.IsNullOrWhiteSpace(definition.Nickname)) errors.Add("nickname is required.");
        foreach (var error in ExecutionContract.Validate(definition.ExecutionMode, definition.Execution, "execution"))
            errors.Add(error);
        // The document must opt in explicitly, and a false value is reported as an error.
        if (!definition.TrustedLocalCode)
            errors.Add("trustedLocalCode must be true before dynamic code is compiled.");
        if (string.IsNullOrWhiteSpace(code))
            errors.Add("The csharp code block must not be empty.");

        ValidateParameters("input", definition.Inputs, errors);
        ValidateParameters("output", definition.Outputs, errors);
        foreach (var error in StationComputeContract.Validate(definition))
            errors.Add(error);

        if (errors.Count > 0)
            throw new StationFormatException(string.Join(Environment.NewLine, errors));
    }

    private static void ValidateParameters(
        string side,
        IReadOnlyCollection<StationParameterDefinition> parameters,
        ICollection<string> errors)
    {
        // Ids are compared without case, so 'Width' and 'width' on the same side count as
        // duplicates; inputs and outputs each get their own set, so the same id may appear on both
        // sides.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in parameters)
        {
            // Display styling is accepted only on outputs of brep, mesh, curve or geometry type,
            // and the style's own errors are still reported even when its placement is wrong.
            if (parameter.Display is { } display)
            {
                var isOutput = side == "output";
                var isGeometry = parameter.Type.ToLowerInvariant() is
                    "brep" or "mesh" or "curve" or "geometry";
                if (!isOutput || !isGeometry)
                    errors.Add($"{side} '{parameter.Id}': display is only supported on geometry outputs.");
                foreach (var displayError in StationDisplayStyle.Validate(display))
                    errors.Add($"{side} '{parameter.Id}': {displayError}");
            }

            // Invalid ids are never added to the set, so a bad id is reported once as invalid and
            // never also as a duplicate.
            if (string.IsNullOrWhiteSpace(parameter.Id) || !ParameterIdentity.IsValidId(parameter.Id))
                errors.Add($"{side} parameter id '{parameter.Id}' is invalid. Use letters, digits, '_' or '-'.");
            else if (!ids.Add(parameter.Id))
                errors.Add($"Duplicate {side} parameter id '{parameter.Id}'.");
            if (string.IsNullOrWhiteSpace(parameter.Name))
                errors.Add($"{side} '{parameter.Id}' requires a name.");
            if (string.IsNullOrWhiteSpace(parameter.Nickname))
                errors.Add($"{side} '{parameter.Id}' requires a nickname.");
            if (!SupportedTypes.Contains(parameter.Type))
                errors.Add($"{side} '{parameter.Id}' has unknown type '{parameter.Type}'.");
            if (!SupportedAccess.Contains(parameter.Access))
                errors.Add($"{side} '{parameter.Id}' has unknown access '{parameter.Access}'.");
            if (!SupportedUiHints.Contains(parameter.UiHint))
                errors.Add($"{side} '{parameter.Id}' has unknown uiHint '{parameter.UiHint}'.");
            if (parameter.Tags.Any(string.IsNullOrWhiteSpace))
                errors.Add($"{side} '{parameter.Id}' contains an empty tag.");
            if (parameter.DependsOn.Any(string.IsNullOrWhiteSpace))
                errors.Add($"{side} '{parameter.Id}' contains an empty dependsOn entry.");
            if (parameter.DependsOn.Any(dependency => dependency.Equals(parameter.Id, StringComparison.OrdinalIgnoreCase)))
                errors.Add($"{side} '{parameter.Id}' must not depend on itself.");
            // These three validators run for every parameter regardless of earlier errors, so one
            // parameter may add many messages.
            ValidateRangeMetadata(side, parameter, errors);
            ValidateUiMetadata(side, parameter, errors);
            ValidateProjectSource(side, parameter, errors);
        }
    }

    private static void ValidateProjectSource(
        string side,
        StationParameterDefinition parameter,
        ICollection<string> errors)
    {
        var source = parameter.ProjectSource;
        if (source is null)
            return;

        // A projectSource must be an item input of a scalar type with kind 'slider_family' and a
        // known scope, and each unmet requirement adds its own message.
        if (!side.Equals("input", StringComparison.Ordinal))
            errors.Add($"{side} '{parameter.Id}' may not define projectSource; project sources are input-only.");
        if (!parameter.Access.Equals("item", StringComparison.OrdinalIgnoreCase))
            errors.Add($"{side} '{parameter.Id}' projectSource currently requires item access.");
        if (!parameter.Type.Equals("number", StringComparison.OrdinalIgnoreCase)
            && !parameter.Type.Equals("integer", StringComparison.OrdinalIgnoreCase)
            && !parameter.Type.Equals("boolean", StringComparison.OrdinalIgnoreCase)
            && !parameter.Type.Equals("text", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"{side} '{parameter.Id}' projectSource supports number, integer, boolean or text.");
        }
        if (!source.Kind.Equals("slider_family", StringComparison.OrdinalIgnoreCase))
            errors.Add($"{side} '{parameter.Id}' projectSource.kind must be 'slider_family'.");
        if (!source.Scope.Equals("all_sliders", StringComparison.OrdinalIgnoreCase)
            && !source.Scope.Equals("group", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"{side} '{parameter.Id}' projectSource.scope must be 'all_sliders' or 'group'.");
        }
        // The scope decides groupName: 'group' needs one and 'all_sliders' forbids one, so scope
        // 'all_sliders' with groupName 'Main' is an error.
        if (source.Scope.Equals("group", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(source.GroupName))
        {
            errors.Add($"{side} '{parameter.Id}' group projectSource requires groupName.");
        }
        if (source.Scope.Equals("all_sliders", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(source.GroupName))
        {
            errors.Add($"{side} '{parameter.Id}' all_sliders projectSource must not define groupName.");
        }
        // Either controlId or controlName is enough; only when both are blank is it an error.
        if (string.IsNullOrWhiteSpace(source.ControlId)
            && string.IsNullOrWhiteSpace(source.ControlName))
        {
            errors.Add($"{side} '{parameter.Id}' projectSource requires controlId or controlName.");
        }
    }

    private static void ValidateUiMetadata(
        string side,
        StationParameterDefinition parameter,
        ICollection<string> errors)
    {
        // The hint is lowercased once so every comparison below ignores case, while the messages
        // echo the original spelling.
        var hint = parameter.UiHint.ToLowerInvariant();
        if (hint == "slider" && (!parameter.Access.Equals("item", StringComparison.OrdinalIgnoreCase)
                || (!parameter.Type.Equals("number", StringComparison.OrdinalIgnoreCase)
                    && !parameter.Type.Equals("integer", StringComparison.OrdinalIgnoreCase))))
        {
            errors.Add($"{side} '{parameter.Id}' uiHint 'slider' requires an item number or integer.");
        }

        if (hint is "toggle" or "button"
            && (!parameter.Access.Equals("item", StringComparison.OrdinalIgnoreCase)
                || !parameter.Type.Equals("boolean", StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add($"{side} '{parameter.Id}' uiHint '{parameter.UiHint}' requires an item boolean.");
        }

        if (hint == "panel" && (!parameter.Access.Equals("item", StringComparison.OrdinalIgnoreCase)
                || !parameter.Type.Equals("text", StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add($"{side} '{parameter.Id}' uiHint 'panel' requires item text.");
        }

        if (hint == "geometry_input")
        {
            // Point, vector and plane are allowed here, although they are not among the types that
            // accept display styling.
            var geometry = parameter.Type.Equals("point", StringComparison.OrdinalIgnoreCase)
                || parameter.Type.Equals("vector", StringComparison.OrdinalIgnoreCase)
                || parameter.Type.Equals("plane", StringComparison.OrdinalIgnoreCase)
                || parameter.Type.Equals("curve", StringComparison.OrdinalIgnoreCase)
                || parameter.Type.Equals("brep", StringComparison.OrdinalIgnoreCase)
                || parameter.Type.Equals("mesh", StringComparison.OrdinalIgnoreCase)
                || parameter.Type.Equals("geometry", StringComparison.OrdinalIgnoreCase);
            if (!side.Equals("input", StringComparison.Ordinal)
                || !parameter.Access.Equals("item", StringComparison.OrdinalIgnoreCase)
                || !geometry)
            {
                errors.Add($"{side} '{parameter.Id}' uiHint 'geometry_input' requires an item input of type point, vector, plane, curve, brep, mesh or geometry.");
            }
        }

        // A null options value is reported and stops the option checks; an empty array is the
        // normal case for hints other than value_list.
        if (parameter.Options == null)
        {
            errors.Add($"{side} '{parameter.Id}' options must be an array when provided.");
            return;
        }

        // Options apply only to value_list, so any other hint with a non-empty array is an error
        // and nothing further is checked.
        if (hint != "value_list")
        {
            if (parameter.Options.Count > 0)
                errors.Add($"{side} '{parameter.Id}' may only define options with uiHint 'value_list'.");
            return;
        }

        var scalar = parameter.Type.Equals("text", StringComparison.OrdinalIgnoreCase)
            || parameter.Type.Equals("number", StringComparison.OrdinalIgnoreCase)
            || parameter.Type.Equals("integer", StringComparison.OrdinalIgnoreCase);
        // A placement error does not stop the option checks, so bad options on a misplaced
        // value_list are still reported.
        if (!side.Equals("input", StringComparison.Ordinal)
            || !parameter.Access.Equals("item", StringComparison.OrdinalIgnoreCase)
            || !scalar)
        {
            errors.Add($"{side} '{parameter.Id}' uiHint 'value_list' requires an item input of type text, number or integer.");
        }
        // Returning here skips the default check, because with no options there is nothing to
        // match it against.
        if (parameter.Options.Count == 0)
        {
            errors.Add($"{side} '{parameter.Id}' uiHint 'value_list' requires at least one option.");
            return;
        }

        var optionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Option ids are unique without regard to case, but value keys compare ordinally because
        // they already encode the JSON kind and text.
        var optionValues = new HashSet<string>(StringComparer.Ordinal);
        // With no default there is nothing to match, so the flag starts true; otherwise at least
        // one option must equal the default.
        var hasMatchingDefault = !parameter.Default.HasValue;
        foreach (var option in parameter.Options)
        {
            if (string.IsNullOrWhiteSpace(option.Id) || !ParameterIdentity.IsValidId(option.Id))
                errors.Add($"{side} '{parameter.Id}' option id '{option.Id}' is invalid.");
            else if (!optionIds.Add(option.Id))
                errors.Add($"{side} '{parameter.Id}' has duplicate option id '{option.Id}'.");

            if (string.IsNullOrWhiteSpace(option.Label))
                errors.Add($"{side} '{parameter.Id}' option '{option.Id}' requires a label.");

            if (!option.Value.HasValue)
            {
                errors.Add($"{side} '{parameter.Id}' option '{option.Id}' requires a value.");
                // An option without a value cannot be type-checked, keyed or matched against the
                // default, so the rest of the loop is skipped.
                continue;
            }

            if (!OptionValueMatchesType(option.Value.Value, parameter.Type))
            {
                errors.Add($"{side} '{parameter.Id}' option '{option.Id}' value does not match type '{parameter.Type}'.");
            }
            // Duplicates are found by key, so the number 2 and the string "2" are different
            // values, while the same number written twice is a duplicate.
            var key = BuildOptionValueKey(option.Value.Value);
            if (!optionValues.Add(key))
                errors.Add($"{side} '{parameter.Id}' has duplicate option value {option.Value.Value.GetRawText()}.");
            // Default matching uses JsonValuesEqual, which compares numbers by value, so a default
            // of 1.0 matches an option of 1.
            if (JsonValuesEqual(option.Value, parameter.Default))
                hasMatchingDefault = true;
        }

        if (!hasMatchingDefault)
            errors.Add($"{side} '{parameter.Id}' default must match one of its value_list option values.");
    }

    private static bool OptionValueMatchesType(JsonElement value, string parameterType)
    {
        // Integer needs a JSON number that fits in a 64-bit integer, so 3 passes and 3.5 fails;
        // every other type rejects all options.
        return parameterType.ToLowerInvariant() switch
        {
            "text" => value.ValueKind == JsonValueKind.String,
            "number" => value.ValueKind == JsonValueKind.Number,
            "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
            _ => false
        };
    }

    private static string BuildOptionValueKey(JsonElement value)
    {
        // Numbers that fit in a decimal are keyed by their decimal text, and everything else by
        // its kind name and raw JSON text, so a string option keys as 'String:' plus its quoted
        // text.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
            return $"number:{number}";
        return $"{value.ValueKind}:{value.GetRawText()}";
    }

    private static bool JsonValuesEqual(JsonElement? left, JsonElement? right)
    {
        // Two missing values are equal, and one missing with one present are not.
        if (!left.HasValue || !right.HasValue)
            return !left.HasValue && !right.HasValue;

        if (left.Value.ValueKind == JsonValueKind.Number &&
            right.Value.ValueKind == JsonValueKind.Number)
        {
            // The decimal comparison treats 2 and 2.0 as equal, and numbers too large for a
            // decimal fall back to a double comparison.
            if (left.Value.TryGetDecimal(out var leftDecimal) && right.Value.TryGetDecimal(out var rightDecimal))
                return leftDecimal == rightDecimal;
            return left.Value.GetDouble().Equals(right.Value.GetDouble());
        }

        // Non-numbers of different kinds never match, and values of the same kind match only on
        // identical raw text, so spacing inside an array or object matters.
        if (left.Value.ValueKind != right.Value.ValueKind)
            return false;

        return left.Value.GetRawText().Equals(right.Value.GetRawText(), StringComparison.Ordinal);
    }

    private static void ValidateRangeMetadata(
        string side,
        StationParameterDefinition parameter,
        ICollection<string> errors)
    {
        // item is the only access contract where a single UI control binds to a
        // single value. List and tree bindings are intentionally out of the
        // slider MVP; silently serializing partial range metadata there would
        // make the stored bounds look authoritative when the binding cannot
        // express them.
        if (!parameter.Access.Equals("item", StringComparison.OrdinalIgnoreCase))
        {
            if (parameter.Min.HasValue)
                errors.Add($"{side} '{parameter.Id}' may only define min for item access.");
            if (parameter.Max.HasValue)
                errors.Add($"{side} '{parameter.Id}' may only define max for item access.");
            if (parameter.Step.HasValue)
                errors.Add($"{side} '{parameter.Id}' may only define step for item access.");
            return;
        }

        var numeric = parameter.Type.Equals("number", StringComparison.OrdinalIgnoreCase)
            || parameter.Type.Equals("integer", StringComparison.OrdinalIgnoreCase);
        if (!numeric)
        {
            if (parameter.Min.HasValue)
                errors.Add($"{side} '{parameter.Id}' may only define min for number or integer parameters.");
            if (parameter.Max.HasValue)
                errors.Add($"{side} '{parameter.Id}' may only define max for number or integer parameters.");
            if (parameter.Step.HasValue)
                errors.Add($"{side} '{parameter.Id}' may only define step for number or integer parameters.");
            return;
        }

        // Min, max and step are each read on their own, so a non-numeric value is reported and
        // then ignored by the comparisons below.
        var min = ReadNumericMetadata(parameter.Min, $"{side} '{parameter.Id}' min", errors);
        var max = ReadNumericMetadata(parameter.Max, $"{side} '{parameter.Id}' max", errors);
        var step = ReadNumericMetadata(parameter.Step, $"{side} '{parameter.Id}' step", errors);

        // Equal bounds are allowed; only min above max fails, for example min 10 with max 5.
        if (min.HasValue && max.HasValue && min.Value > max.Value)
            errors.Add($"{side} '{parameter.Id}' defines min greater than max.");
        // The pattern matches only a present value, so a missing step passes, while zero and
        // negative steps fail.
        if (step is <= 0)
            errors.Add($"{side} '{parameter.Id}' defines a non-positive step.");
    }

    private static double? ReadNumericMetadata(
        JsonElement? value,
        string label,
        ICollection<string> errors)
    {
        if (!value.HasValue)
            return null;
        if (value.Value.ValueKind != JsonValueKind.Number)
        {
            errors.Add($"{label} must be numeric.");
            return null;
        }
        return value.Value.GetDouble();
    }

    /// <summary>
    /// The pattern matches a csharp fence line with optional trailing spaces or tabs, then lazily
    /// captures text up to the first newline followed by a backtick fence, so the body ends at the
    /// earliest closing fence.
    /// </summary>
    private static readonly Regex CSharpFenceRegexInstance = new("```csharp[ \\t]*\\n([\\s\\S]*?)\\n```", RegexOptions.CultureInvariant);
    private static Regex CSharpFenceRegex() => CSharpFenceRegexInstance;
}

/// <summary>
/// Thrown by Parse for frontmatter, fence and validation problems; its message may hold several
/// lines, one per error.
/// </summary>
public sealed class StationFormatException : Exception
{
    public StationFormatException(string message) : base(message) { }
    public StationFormatException(string message, Exception innerException) : base(message, innerException) { }
}
