using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaltaLor.Core;

/// <summary>
/// Named project parameter variants: the input defaults of every station.md listed in the project
/// manifest, saved as JSON in project/variants and registered in the manifest.
/// </summary>
public static class VariantStore
{
    /// <summary>
    /// Comments and trailing commas are accepted so hand-edited variant files still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public static string CreateAndSaveFromProject(ProjectLayout layout, string variantName, string description, VariantSelection? selection = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ProjectManifest manifest = ProjectManifestStore.LoadOrCreate(layout);
        DateTimeOffset created = DateTimeOffset.UtcNow;
        var variant = new VariantDefinition
        {
            VariantId = Guid.NewGuid().ToString("D"),
            VariantName = string.IsNullOrWhiteSpace(variantName) ? $"Variant {created:yyyy-MM-dd HH-mm-ss}" : variantName.Trim(),
            Description = description ?? string.Empty,
            CreatedAtUtc = created.ToString("O"),
            SourceProjectId = manifest.ProjectId,
            SourceProjectName = manifest.ProjectName,
            Entries = ReadProjectEntries(layout, manifest).Where(entry => selection is null || selection.Matches(entry)).ToList()
        };
        // Shape is <yyyyMMdd_HHmmss>_<identifier from name>_<first 8 chars of the GUID>.json.
        string path = Path.Combine(layout.VariantsDirectory,
            $"{created:yyyyMMdd_HHmmss}_{MachineIdentifier.FromDisplayName(variant.VariantName, "Variant", 60)}_{variant.VariantId[..8]}.json");
        // The file is written before the manifest entry, so the manifest never lists a variant
        // file that was not written.
        StationDocumentStore.WriteAtomically(path, JsonSerializer.Serialize(variant, JsonOptions));
        ProjectManifestStore.UpsertVariant(layout, variant, path);
        return path;
    }

    public static VariantDefinition Load(string path)
    {
        VariantDefinition? variant;
        try { variant = JsonSerializer.Deserialize<VariantDefinition>(File.ReadAllText(path), JsonOptions); }
        catch (JsonException exception) { throw new VariantDefinitionException($"Variant file '{Path.GetFileName(path)}' is not valid JSON.", exception); }
        // Only schemaVersion 1 with a GUID variantId is accepted. Anything else throws.
        if (variant is null || variant.SchemaVersion != 1 || !Guid.TryParse(variant.VariantId, out _))
            throw new VariantDefinitionException($"Variant file '{Path.GetFileName(path)}' is not a schemaVersion 1 variant with a GUID variantId.");
        return variant;
    }

    /// <summary>Registered variants whose file still exists, newest first (the manifest re-roots moved projects).</summary>
    public static IReadOnlyList<ProjectVariantManifestEntry> ListProjectVariants(ProjectLayout layout) =>
        ProjectManifestStore.LoadOrCreate(layout).Variants.Where(entry => File.Exists(entry.VariantFilePath)).ToArray();

    public static VariantComparisonResult CompareToProject(ProjectLayout layout, string? variantReference, VariantSelection? selection = null)
    {
        var (path, variant) = Resolve(layout, variantReference);
        ProjectManifest manifest = ProjectManifestStore.LoadOrCreate(layout);
        // Keys are "instance::parameter", ignoring case. A duplicate key makes ToDictionary throw.
        var current = ReadProjectEntries(layout, manifest).ToDictionary(Key, StringComparer.OrdinalIgnoreCase);
        // A station counts as present when its station.md exists, even if no input has a value.
        var stations = manifest.Stations.Where(station => File.Exists(station.StationFilePath)).Select(station => station.InstanceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var entries = Select(variant, selection).Select(entry =>
        {
            current.TryGetValue(Key(entry), out var currentEntry);
            // A missing station is reported before a missing parameter. A present station whose
            // input has no default shows as MissingParameter.
            var state = !stations.Contains(entry.InstanceId) ? VariantComparisonState.MissingStation
                : currentEntry is null ? VariantComparisonState.MissingParameter
                : ValuesEqual(currentEntry.Value, entry.Value) ? VariantComparisonState.Current : VariantComparisonState.Changed;
            return new VariantComparisonEntry(entry.InstanceId, entry.StationName, entry.ParameterId, entry.ParameterName, state, Text(currentEntry?.Value), Text(entry.Value));
        }).ToArray();
        return new VariantComparisonResult(variant.VariantId, variant.VariantName, path, entries);
    }

    public static VariantPairComparisonResult CompareVariants(ProjectLayout layout, string? baselineReference, string? selectedReference, VariantSelection? selection = null)
    {
        var (baselinePath, baseline) = Resolve(layout, baselineReference);
        var (selectedPath, selected) = Resolve(layout, selectedReference);
        // Both sides go through the same selection, so only the selected inputs are compared.
        var before = Select(baseline, selection).ToDictionary(Key, StringComparer.OrdinalIgnoreCase);
        var after = Select(selected, selection).ToDictionary(Key, StringComparer.OrdinalIgnoreCase);
        // Baseline keys come first in their own order, followed by keys that exist only in the
        // selected variant.
        var entries = before.Keys.Concat(after.Keys.Where(key => !before.ContainsKey(key))).Select(key =>
        {
            before.TryGetValue(key, out var baselineEntry);
            after.TryGetValue(key, out var selectedEntry);
            // Every key came from one of the two sides, so at least one entry is non-null.
            var any = selectedEntry ?? baselineEntry!;
            var state = baselineEntry is null ? VariantPairComparisonState.MissingInBaseline
                : selectedEntry is null ? VariantPairComparisonState.MissingInSelected
                : ValuesEqual(baselineEntry.Value, selectedEntry.Value) ? VariantPairComparisonState.Same : VariantPairComparisonState.Changed;
            return new VariantPairComparisonEntry(any.InstanceId, any.StationName, any.ParameterId, any.ParameterName, state, Text(baselineEntry?.Value), Text(selectedEntry?.Value));
        }).ToArray();
        return new VariantPairComparisonResult(baseline.VariantId, baseline.VariantName, baselinePath, selected.VariantId, selected.VariantName, selectedPath, entries);
    }

    /// <summary>
    /// Writes the selected variant values as input defaults into each station.md registered in the
    /// manifest; files whose defaults already match are left untouched.
    /// </summary>
    public static VariantApplicationResult ApplyFromProjectManifest(ProjectLayout layout, string? variantReference, VariantSelection? selection = null)
    {
        var (path, variant) = Resolve(layout, variantReference);
        VariantParameterEntry[] selected = Select(variant, selection).ToArray();
        int stations = 0, parameters = 0;
        foreach (ProjectStationManifestEntry station in ProjectManifestStore.LoadOrCreate(layout).Stations)
        {
            // If a variant lists the same parameter twice for an instance, the last entry wins.
            var values = selected.Where(entry => entry.InstanceId.Equals(station.InstanceId, StringComparison.OrdinalIgnoreCase))
                .GroupBy(entry => entry.ParameterId, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
            string stationFile = station.StationFilePath;
            if (values.Count == 0 || !File.Exists(stationFile)) continue;
            ParsedStation parsed = StationParser.ParseFile(stationFile);
            // The definition is edited as JSON so every other field survives unchanged.
            JsonNode node = JsonSerializer.SerializeToNode(parsed.Definition)!;
            int changed = 0;
            foreach (JsonNode? input in node["inputs"]!.AsArray())
            {
                string id = (string?)input?["id"] ?? string.Empty;
                // The node was serialized from this same Definition, so each id has a matching
                // input. An id absent from Inputs would make First throw.
                StationParameterDefinition current = parsed.Definition.Inputs.First(item => item.Id == id);
                // Inputs already holding the value are skipped, so they do not count as changed.
                if (!values.TryGetValue(id, out var entry) || ValuesEqual(current.Default, entry.Value)) continue;
                // A null variant value writes JSON null as the default.
                input!["default"] = entry.Value is { } value ? JsonNode.Parse(value.GetRawText()) : null;
                changed++;
            }
            // A station with no changes is never rewritten.
            if (changed == 0) continue;
            StationDocumentStore.Save(stationFile, node.Deserialize<StationDefinition>()!, parsed.Markdown);
            stations++;
            parameters += changed;
        }
        // Stations and parameters count only what was written. The selected entries are returned
        // in full, including skipped ones.
        return new VariantApplicationResult(variant.VariantId, variant.VariantName, path, stations, parameters, selected);
    }

    /// <summary>Empty selects the latest; otherwise a variant ID, exact name, file name or path.</summary>
    private static (string Path, VariantDefinition Variant) Resolve(ProjectLayout layout, string? reference)
    {
        IReadOnlyList<ProjectVariantManifestEntry> variants = ListProjectVariants(layout);
        if (variants.Count == 0) throw new VariantDefinitionException("No project variant exists yet.");
        string text = (reference ?? string.Empty).Trim();
        // An empty reference takes the first registered variant. Otherwise each entry is tried
        // against ID, name, file name, file name without extension, or full path, and the first
        // entry in list order wins.
        ProjectVariantManifestEntry entry = text.Length == 0 ? variants[0] : variants.FirstOrDefault(item =>
                item.VariantId.Equals(text, StringComparison.OrdinalIgnoreCase)
                || item.VariantName.Equals(text, StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(item.VariantFilePath).Equals(text, StringComparison.OrdinalIgnoreCase)
                || Path.GetFileNameWithoutExtension(item.VariantFilePath).Equals(text, StringComparison.OrdinalIgnoreCase)
                || item.VariantFilePath.Equals(text, StringComparison.OrdinalIgnoreCase))
            ?? throw new VariantDefinitionException($"Variant '{text}' was not found.");
        return (entry.VariantFilePath, Load(entry.VariantFilePath));
    }

    /// <summary>Every input with a default value of every existing station.md in the manifest.</summary>
    private static IEnumerable<VariantParameterEntry> ReadProjectEntries(ProjectLayout layout, ProjectManifest manifest)
    {
        foreach (ProjectStationManifestEntry station in manifest.Stations)
        {
            string stationFile = station.StationFilePath;
            if (!File.Exists(stationFile)) continue;
            StationDefinition definition = StationParser.ParseFile(stationFile).Definition;
            // Inputs whose default is null or JSON null are left out. Clone lets the value outlive
            // the parsed station document.
            foreach (StationParameterDefinition input in definition.Inputs.Where(input => input.Default is { ValueKind: not JsonValueKind.Null }))
                yield return new VariantParameterEntry
                {
                    InstanceId = station.InstanceId, StationId = definition.StationId, StationName = definition.Name,
                    ParameterId = input.Id, ParameterName = input.Name, ParameterType = input.Type, Access = input.Access,
                    SemanticLabel = input.SemanticLabel, Unit = input.Unit, Tags = input.Tags.ToList(), Value = input.Default!.Value.Clone()
                };
        }
    }

    private static IEnumerable<VariantParameterEntry> Select(VariantDefinition variant, VariantSelection? selection) =>
        variant.Entries.Where(entry => selection is null || selection.Matches(entry));

    /// <summary>
    /// Example: instance "A1" and parameter "width" give "A1::width".
    /// </summary>
    private static string Key(VariantParameterEntry entry) => entry.InstanceId + "::" + entry.ParameterId;

    /// <summary>
    /// Compact JSON text, or null when there is no value.
    /// </summary>
    private static string? Text(JsonElement? value) => value is { } element ? JsonSerializer.Serialize(element) : null;

    /// <summary>
    /// Two nulls are equal, and null against a value is unequal. Otherwise the JSON structures are
    /// compared deeply.
    /// </summary>
    private static bool ValuesEqual(JsonElement? left, JsonElement? right) =>
        left is null || right is null ? (left is null) == (right is null) : JsonElement.DeepEquals(left.Value, right.Value);
}
