/*
 * Turns station inputs that have a project source into typed values read from Slider Family files.
 * Resolve loads the whole document for each such input and checks that the file's declared scope
 * matches the source. It then picks exactly one entry, by control ID or else by name, and converts
 * that entry's JSON value to the parameter's type. A missing file, scope mismatch, missing or
 * ambiguous entry, or type mismatch throws StationProjectInputException, so one bad input stops
 * the whole resolution. Each successful read adds one diagnostic line.
 */
using System.Text.Json;

namespace DaltaLor.Core;

public sealed record StationProjectInputResolution(
    IReadOnlyDictionary<string, object?> Values,
    IReadOnlyList<string> Diagnostics);

public sealed class StationProjectInputException : Exception
{
    public StationProjectInputException(string message)
        : base(message)
    {
    }

    public StationProjectInputException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Resolves Station Project-panel inputs from the existing title-owned Slider
/// Family documents. It deliberately accepts no user-authored binding metadata:
/// synchronization always uses each control's recorded name and stable ID.
/// </summary>
public static class StationProjectInputResolver
{
    public static StationProjectInputResolution Resolve(
        ProjectLayout layout,
        IReadOnlyCollection<StationParameterDefinition> inputs)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(inputs);

        // Keys are input IDs compared case-insensitively, so IDs differing only by case share one
        // slot and the later input overwrites the earlier.
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var diagnostics = new List<string>();
        // Inputs without a ProjectSource are skipped and never appear in Values or Diagnostics.
        foreach (var input in inputs.Where(candidate => candidate.ProjectSource is not null))
        {
            var source = input.ProjectSource!;
            // The caller supplies the same boundary Store.cs passes to the
            // title-owned Slider Family root. Passing the raw project root here
            // would join a second plugins/DaltaLor path and miss the file.
            string sourcePath = BuildSourcePath(layout, source);
            // Existence is checked first so the error names the input and the exact resolved path.
            if (!File.Exists(sourcePath))
            {
                throw new StationProjectInputException(
                    $"Input '{input.Id}' cannot read its Slider Family source because the file does not exist: {sourcePath}");
            }

            var document = SliderFamilyStore.Load(sourcePath);
            ValidateDocumentScope(input.Id, source, document);

            // Choose the source entry after loading its full document. Never
            // filter inside a potentially damaged raw JSON fragment: one typed
            // control must not bypass or crash on unrelated malformed entries.
            var entry = FindEntry(input.Id, source, document);
            values[input.Id] = ConvertValue(input, entry.Value);
            diagnostics.Add($"Project input '{input.Id}' read '{entry.ControlName}' ({entry.ControlId}) from {Describe(source)}.");
        }

        return new(values, diagnostics);
    }

    public static string Describe(StationProjectInputSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Any scope other than "group" is described as All Sliders, matching how BuildSourcePath
        // routes it.
        string scope = source.Scope.Equals("group", StringComparison.OrdinalIgnoreCase)
            ? $"Slider Group '{source.GroupName}'"
            : "All Sliders";
        // A non-blank ControlId takes precedence over ControlName, the same order FindEntry
        // matches in.
        string identity = string.IsNullOrWhiteSpace(source.ControlId)
            ? $"controlName '{source.ControlName}'"
            : $"controlId '{source.ControlId}'";
        return scope + " via " + identity;
    }

    // This deliberately mirrors SliderControlCatalog.Store.cs's public path
    // policy instead of exposing that private server path: the Core station
    // component needs the same source location without taking a dependency on
    // the Rhino-hosted slider server implementation.
    private static string BuildSourcePath(ProjectLayout layout, StationProjectInputSource source)
    {
        // Only a case-insensitive "group" scope reads a group file; every other scope value, not
        // just "all_sliders", reads the All Sliders file.
        if (!source.Scope.Equals("group", StringComparison.OrdinalIgnoreCase))
        {
            return SliderFamilyStore.BuildAllSlidersFilePath(layout);
        }

        return SliderFamilyStore.BuildGroupFilePath(layout, source.GroupName);
    }

    private static void ValidateDocumentScope(
        string inputId,
        StationProjectInputSource source,
        SliderFamilyDocument document)
    {
        // This check runs only when the source names "all_sliders" explicitly; other non-group
        // scopes read the All Sliders file without it.
        if (source.Scope.Equals("all_sliders", StringComparison.OrdinalIgnoreCase)
            && !document.Scope.Equals("all_sliders", StringComparison.OrdinalIgnoreCase))
        {
            throw new StationProjectInputException(
                $"Input '{inputId}' expected an All Sliders document but found scope '{document.Scope}'.");
        }

        if (!source.Scope.Equals("group", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A group source needs both a group document and a case-insensitively equal group name;
        // the message falls back to the document scope when no group name is declared.
        if (!document.Scope.Equals("group", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(document.GroupName, source.GroupName, StringComparison.OrdinalIgnoreCase))
        {
            throw new StationProjectInputException(
                $"Input '{inputId}' expected Slider Group '{source.GroupName}', but the file declares '{document.GroupName ?? document.Scope}'.");
        }
    }

    private static SliderFamilyEntry FindEntry(
        string inputId,
        StationProjectInputSource source,
        SliderFamilyDocument document)
    {
        // With a ControlId, matching is by ID alone and the name is only cross-checked afterwards;
        // a blank ID falls back to case-insensitive name matching.
        var matches = string.IsNullOrWhiteSpace(source.ControlId)
            ? document.Entries.Where(entry => entry.ControlName.Equals(source.ControlName, StringComparison.OrdinalIgnoreCase)).ToArray()
            : document.Entries.Where(entry => entry.ControlId.Equals(source.ControlId, StringComparison.OrdinalIgnoreCase)).ToArray();

        if (matches.Length == 0)
        {
            throw new StationProjectInputException(
                $"Input '{inputId}' found no Slider Family entry matching {Describe(source)}.");
        }

        // Several matches stop resolution instead of picking one; the message suggests the
        // controlId because names can repeat.
        if (matches.Length > 1)
        {
            throw new StationProjectInputException(
                $"Input '{inputId}' found {matches.Length} controls named '{source.ControlName}'. Use the stable controlId instead.");
        }

        var entry = matches[0];
        // When both ID and name are given they must agree, e.g. an ID that resolves to an entry
        // named 'Width' while the source says 'Height' throws.
        if (!string.IsNullOrWhiteSpace(source.ControlName)
            && !entry.ControlName.Equals(source.ControlName, StringComparison.OrdinalIgnoreCase))
        {
            throw new StationProjectInputException(
                $"Input '{inputId}' resolved controlId '{entry.ControlId}', but its name is '{entry.ControlName}' rather than '{source.ControlName}'.");
        }

        return entry;
    }

    private static object? ConvertValue(StationParameterDefinition input, JsonElement value)
    {
        try
        {
            // Type names are compared lower-cased; numbers become double, integers long, text a
            // string with null mapped to empty. An integer with a fraction or beyond the Int64
            // range fails TryGetInt64 and falls through to the mismatch throw, as does an unknown
            // type.
            return input.Type.ToLowerInvariant() switch
            {
                "number" when value.ValueKind == JsonValueKind.Number => value.GetDouble(),
                "integer" when value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var integer) => integer,
                "boolean" when value.ValueKind is JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
                "text" when value.ValueKind == JsonValueKind.String => value.GetString() ?? string.Empty,
                _ => throw new StationProjectInputException(
                    $"Input '{input.Id}' expects {input.Type}, but its Slider Family value is {value.ValueKind} ({value.GetRawText()})."),
            };
        }
        catch (FormatException exception)
        {
            // A FormatException from the JSON getters is rethrown with the input ID and raw value,
            // keeping the original as inner exception.
            throw new StationProjectInputException(
                $"Input '{input.Id}' could not convert Slider Family value {value.GetRawText()} to {input.Type}.",
                exception);
        }
    }
}
