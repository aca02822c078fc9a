/*
 * Copies a saved variant's parameter values back onto the editable controls wired into
 * DaltaLorStationComponent inputs on a Grasshopper canvas. Apply matches each entry to a station
 * by instance GUID and to an input by the id stored in its description, then keeps only inputs fed
 * by exactly one supported source that does not carry the auto-ui marker. Candidates are grouped
 * by source, so a source shared by several entries changes only when they all agree. Each update
 * records an undo event before mutating and expires the solution without recomputing. Apply
 * returns counts of changed, unchanged and skipped sources, plus messages.
 */
using System.Text.Json;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;

namespace DaltaLor;

internal static class DaltaLorVariantSourceUpdater
{
    /// <summary>
    /// Sources whose description begins with this prefix are passed over silently and left
    /// unchanged.
    /// </summary>
    private const string AutoUiMarkerPrefix = "DaltaLor auto-ui:";
    /// <summary>
    /// Shared undo label, so each source update records its undo event under the same name.
    /// </summary>
    private const string UndoName = "Apply DaltaLor variant";

    public static DaltaLorVariantSourceUpdateSummary Apply(
        GH_Document document,
        IReadOnlyCollection<VariantParameterEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(entries);

        // Index of stations by instance GUID, so each entry's InstanceId string resolves in one
        // lookup.
        var stationsById = document.Objects
            .OfType<DaltaLorStationComponent>()
            .ToDictionary(station => station.InstanceGuid);

        var candidates = new List<SourceCandidate>();
        var messages = new List<string>();
        var ambiguousCount = 0;

        foreach (var entry in entries)
        {
            // An unparsable id or one that matches no station is skipped without a message or a
            // count.
            if (!Guid.TryParse(entry.InstanceId, out var instanceId) ||
                !stationsById.TryGetValue(instanceId, out var station))
            {
                continue;
            }

            // The first input whose description yields a matching id is used; the id comparison
            // ignores case.
            var parameter = station.Params.Input.FirstOrDefault(candidate =>
                ParameterIdentity.TryReadId(candidate.Description, out var parameterId) &&
                parameterId.Equals(entry.ParameterId, StringComparison.OrdinalIgnoreCase));

            // Unconnected or unknown inputs are silently skipped and do not count as ambiguous.
            if (parameter is null || parameter.SourceCount == 0)
            {
                continue;
            }

            if (parameter.SourceCount != 1)
            {
                ambiguousCount++;
                messages.Add($"{entry.StationName}.{entry.ParameterName}: {parameter.SourceCount} sources are connected; " +
                             "DaltaLor will not guess which source to change.");
                continue;
            }

            // Only the source returned by ThroughContainer is inspected and edited from here on.
            var source = DaltaLorStationComponent.ThroughContainer(parameter.Sources[0]);
            if (source.Description.StartsWith(AutoUiMarkerPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            if (!IsSupportedMutableSource(source))
            {
                ambiguousCount++;
                messages.Add($"{entry.StationName}.{entry.ParameterName}: connected {source.GetType().Name} " +
                             "is not a directly editable Slider, Toggle, Panel, Value List or standalone persistent parameter.");
                continue;
            }

            if (!entry.Value.HasValue)
            {
                ambiguousCount++;
                messages.Add($"{entry.StationName}.{entry.ParameterName}: the variant has no value.");
                continue;
            }

            // JsonElement.Clone gives a copy that does not depend on the entry's JsonDocument
            // remaining alive.
            candidates.Add(new SourceCandidate(source, entry, entry.Value.Value.Clone()));
        }

        var changed = 0;
        var noop = 0;
        // Grouping by source GUID catches several variant parameters wired to one control.
        foreach (var group in candidates.GroupBy(candidate => candidate.Source.InstanceGuid))
        {
            // Signatures are compared ordinally on raw JSON, so "number:5" and "number:5.0" count
            // as a conflict even though they are numerically equal.
            var uniqueValues = group
                .Select(candidate => BuildValueSignature(candidate.Entry.ParameterType, candidate.Value))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (uniqueValues.Length != 1)
            {
                // Every entry in a rejected group adds to the ambiguous count, not just one per
                // source.
                ambiguousCount += group.Count();
                messages.Add($"Connected source {group.Key:D} is shared by variant parameters with conflicting values; it was not changed.");
                continue;
            }

            // All values in the group agree, so applying the first candidate is enough for the
            // whole group.
            var outcome = ApplyCandidate(group.First(), out var warning);
            switch (outcome)
            {
                case SourceUpdateOutcome.Updated:
                    changed++;
                    break;

                case SourceUpdateOutcome.Unchanged:
                    noop++;
                    break;

                default:
                    ambiguousCount += group.Count();
                    if (!string.IsNullOrWhiteSpace(warning))
                    {
                        messages.Add(warning);
                    }

                    break;
            }
        }

        return new DaltaLorVariantSourceUpdateSummary(changed, noop, ambiguousCount, messages);
    }

    /// <summary>
    /// Dispatches on the concrete source type; any exception thrown during an update becomes a
    /// Skipped outcome with a warning instead of aborting the remaining sources.
    /// </summary>
    private static SourceUpdateOutcome ApplyCandidate(SourceCandidate candidate, out string warning)
    {
        warning = string.Empty;
        try
        {
            // Each persistent-parameter arm passes a converter that returns null for a JSON kind
            // it cannot accept; TryBuildPersistentStructure treats that null as a rejection.
            return candidate.Source switch
            {
                GH_NumberSlider slider => ApplySlider(slider, candidate, out warning),
                GH_BooleanToggle toggle => ApplyToggle(toggle, candidate, out warning),
                GH_Panel panel => ApplyPanel(panel, candidate, out warning),
                GH_ValueList valueList => ApplyValueList(valueList, candidate, out warning),
                Param_Number numbers => ApplyPersistentParameter(numbers, candidate,
                    value => value.ValueKind == JsonValueKind.Number ? new GH_Number(value.GetDouble()) : null,
                    out warning),
                Param_Integer integers => ApplyPersistentParameter(integers, candidate,
                    value => value.TryGetInt32(out var integer) ? new GH_Integer(integer) : null,
                    out warning),
                Param_Boolean booleans => ApplyPersistentParameter(booleans, candidate,
                    value => value.ValueKind is JsonValueKind.True or JsonValueKind.False
                        ? new GH_Boolean(value.GetBoolean())
                        : null,
                    out warning),
                Param_String strings => ApplyPersistentParameter(strings, candidate,
                    value => value.ValueKind == JsonValueKind.String ? new GH_String(value.GetString()) : null,
                    out warning),
                _ => SourceUpdateOutcome.Skipped
            };
        }
        catch (Exception ex)
        {
            warning = $"{candidate.Entry.StationName}.{candidate.Entry.ParameterName}: connected control could not " +
                      $"be updated: {ex.Message}";
            return SourceUpdateOutcome.Skipped;
        }
    }

    /// <summary>
    /// Works in decimal so the range and equality checks compare against the slider's own decimal
    /// values.
    /// </summary>
    private static SourceUpdateOutcome ApplySlider(
        GH_NumberSlider slider,
        SourceCandidate candidate,
        out string warning)
    {
        warning = string.Empty;
        if (candidate.Value.ValueKind != JsonValueKind.Number || !candidate.Value.TryGetDecimal(out var converted))
        {
            warning = BuildTypeWarning(candidate, "a finite number");
            return SourceUpdateOutcome.Skipped;
        }

        // For integer parameters a fractional value is refused; for example, 2.5 fails because
        // Truncate gives 2.
        if (candidate.Entry.ParameterType.Equals("integer", StringComparison.OrdinalIgnoreCase) &&
            converted != decimal.Truncate(converted))
        {
            warning = BuildTypeWarning(candidate, "an integer");
            return SourceUpdateOutcome.Skipped;
        }

        // The range is inclusive and never widened: with a 0..10 slider, 10 is applied but 12 is
        // skipped with a warning.
        if (converted < slider.Slider.Minimum || converted > slider.Slider.Maximum)
        {
            warning = $"{candidate.Entry.StationName}.{candidate.Entry.ParameterName}: variant value {converted} is outside " +
                      $"the connected slider range {slider.Slider.Minimum}..{slider.Slider.Maximum}; the range was not changed.";
            return SourceUpdateOutcome.Skipped;
        }

        // Checking equality first means an unchanged slider adds no undo entry and expires
        // nothing.
        if (slider.CurrentValue == converted)
        {
            return SourceUpdateOutcome.Unchanged;
        }

        // The undo event is recorded before mutation so that it captures the previous value.
        slider.RecordUndoEvent(UndoName);
        slider.SetSliderValue(converted);
        slider.Slider.FixValue();
        // The solution is only marked expired here, so recomputation happens later rather than
        // once per source.
        slider.ExpireSolution(recompute: false);
        return SourceUpdateOutcome.Updated;
    }

    private static SourceUpdateOutcome ApplyToggle(
        GH_BooleanToggle toggle,
        SourceCandidate candidate,
        out string warning)
    {
        warning = string.Empty;
        // Only JSON true or false is accepted; strings such as "true" and numbers such as 1 are
        // rejected.
        if (candidate.Value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            warning = BuildTypeWarning(candidate, "a boolean");
            return SourceUpdateOutcome.Skipped;
        }

        var newValue = candidate.Value.GetBoolean();
        if (toggle.Value == newValue)
        {
            return SourceUpdateOutcome.Unchanged;
        }

        toggle.RecordUndoEvent(UndoName);
        toggle.Value = newValue;
        toggle.ExpireSolution(recompute: false);
        return SourceUpdateOutcome.Updated;
    }

    private static SourceUpdateOutcome ApplyPanel(
        GH_Panel panel,
        SourceCandidate candidate,
        out string warning)
    {
        warning = string.Empty;
        if (candidate.Value.ValueKind != JsonValueKind.String)
        {
            warning = BuildTypeWarning(candidate, "text");
            return SourceUpdateOutcome.Skipped;
        }

        // A JSON null string is treated as empty text, and the comparison is case-sensitive.
        var newText = candidate.Value.GetString() ?? string.Empty;
        if (panel.UserText.Equals(newText, StringComparison.Ordinal))
        {
            return SourceUpdateOutcome.Unchanged;
        }

        panel.RecordUndoEvent(UndoName);
        panel.SetUserText(newText);
        panel.ExpireSolution(recompute: false);
        return SourceUpdateOutcome.Updated;
    }

    private static SourceUpdateOutcome ApplyValueList(
        GH_ValueList valueList,
        SourceCandidate candidate,
        out string warning)
    {
        warning = string.Empty;
        // Each option's Expression is parsed as JSON and compared with the variant value, so a
        // text option must be written with quotes to match a string value.
        var matches = valueList.ListItems
            .Where(item => ExpressionMatchesValue(item.Expression, candidate.Value))
            .ToArray();
        // Both zero matches and several identical options are refused rather than picking one.
        if (matches.Length != 1)
        {
            warning = $"{candidate.Entry.StationName}.{candidate.Entry.ParameterName}: connected Value List has {matches.Length} " +
                      "unambiguous option matches for the variant value; it was not changed.";
            return SourceUpdateOutcome.Skipped;
        }

        // The list counts as unchanged only when the match is the sole selected item; any extra
        // selection forces a rewrite.
        if (matches[0].Selected &&
            valueList.ListItems.Count(item => item.Selected) == 1)
        {
            return SourceUpdateOutcome.Unchanged;
        }

        valueList.RecordUndoEvent(UndoName);
        foreach (var item in valueList.ListItems)
        {
            // Selection is rebuilt so that exactly the matched item ends up selected.
            item.Selected = ReferenceEquals(item, matches[0]);
        }

        valueList.ExpireSolution(recompute: false);
        return SourceUpdateOutcome.Updated;
    }

    private static SourceUpdateOutcome ApplyPersistentParameter<TGoo>(
        GH_PersistentParam<TGoo> parameter,
        SourceCandidate candidate,
        Func<JsonElement, TGoo?> convert,
        out string warning)
        where TGoo : class, IGH_Goo
    {
        warning = string.Empty;
        // The new data is built in full before anything is touched, so a bad value leaves the
        // parameter and the undo stack as they were.
        if (!TryBuildPersistentStructure(candidate, convert, out var structure))
        {
            warning = BuildTypeWarning(candidate, $"a serializable {candidate.Entry.Access} value of type {candidate.Entry.ParameterType}");
            return SourceUpdateOutcome.Skipped;
        }

        // The current data is serialized and compared with the variant's raw JSON text character
        // by character, so any formatting difference counts as a change.
        if (TrySerializePersistentData(parameter.PersistentData, candidate.Entry, out var currentValue) &&
            currentValue.HasValue &&
            currentValue.Value.GetRawText().Equals(candidate.Value.GetRawText(), StringComparison.Ordinal))
        {
            return SourceUpdateOutcome.Unchanged;
        }

        parameter.RecordUndoEvent(UndoName);
        parameter.SetPersistentData(structure);
        parameter.ExpireSolution(recompute: false);
        return SourceUpdateOutcome.Updated;
    }

    /// <summary>
    /// Converts the variant JSON into a data tree according to the entry's Access, which is matched
    /// case-insensitively. Any element the converter rejects fails the whole build, so partial data
    /// is never returned as success.
    /// </summary>
    private static bool TryBuildPersistentStructure<TGoo>(
        SourceCandidate candidate,
        Func<JsonElement, TGoo?> convert,
        out GH_Structure<TGoo> structure)
        where TGoo : class, IGH_Goo
    {
        structure = new GH_Structure<TGoo>();
        switch (candidate.Entry.Access.ToLowerInvariant())
        {
            case "item":
                var item = convert(candidate.Value);
                if (item is null)
                {
                    return false;
                }

                // Item access stores a single value on path {0}.
                structure.Append(item, new GH_Path(0));
                return true;

            case "list":
                if (candidate.Value.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }

                var values = new List<TGoo>();
                foreach (var element in candidate.Value.EnumerateArray())
                {
                    var converted = convert(element);
                    if (converted is null)
                    {
                        return false;
                    }

                    values.Add(converted);
                }

                // List access stores the array elements in order on path {0}.
                structure.AppendRange(values, new GH_Path(0));
                return true;

            case "tree":
                if (!StationScalarValueSerializer.TryReadTree(
                        candidate.Entry.ParameterType,
                        candidate.Value,
                        out var branches))
                {
                    return false;
                }

                foreach (var branch in branches)
                {
                    var path = new GH_Path(branch.Path.ToArray());
                    var branchValues = new List<TGoo>();
                    foreach (var element in branch.Values)
                    {
                        var converted = convert(element);
                        if (converted is null)
                        {
                            return false;
                        }

                        branchValues.Add(converted);
                    }

                    // EnsurePath keeps branches that have no values, which AppendRange alone would
                    // not create.
                    structure.EnsurePath(path);
                    structure.AppendRange(branchValues, path);
                }

                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Serializes the parameter's current persistent data into the same JSON shape as a variant
    /// value, so the two can be compared as text.
    /// </summary>
    private static bool TrySerializePersistentData<TGoo>(
        GH_Structure<TGoo> structure,
        VariantParameterEntry entry,
        out JsonElement? value)
        where TGoo : class, IGH_Goo
    {
        value = null;
        switch (entry.Access.ToLowerInvariant())
        {
            case "item":
                // Item access succeeds only when exactly one non-null value exists across all
                // branches.
                var items = structure.AllData(true).ToArray();
                return items.Length == 1 &&
                       StationScalarValueSerializer.TrySerialize(entry.ParameterType, items[0].ScriptVariable(), out value);

            case "list":
                // List access flattens every branch into one array, so the branch structure is
                // lost.
                return StationScalarValueSerializer.TrySerializeList(
                    entry.ParameterType,
                    structure.AllData(true).Select(item => item.ScriptVariable()).ToArray(),
                    out value);

            case "tree":
                var treeValues = new List<StationTreeBranchValue>(structure.PathCount);
                // Tree access pairs each path's indices with its branch values in the structure's
                // path order.
                for (var index = 0; index < structure.PathCount; index++)
                {
                    treeValues.Add(new StationTreeBranchValue(
                        structure.Paths[index].Indices.ToArray(),
                        structure.Branches[index].Select(item => item.ScriptVariable()).ToArray()));
                }

                return StationScalarValueSerializer.TrySerializeTree(entry.ParameterType, treeValues, out value);

            default:
                return false;
        }
    }

    /// <summary>
    /// Needs both the same JSON kind and identical raw text; an expression that is not valid JSON,
    /// such as a bare word, never matches.
    /// </summary>
    private static bool ExpressionMatchesValue(string expression, JsonElement value)
    {
        try
        {
            using var current = JsonDocument.Parse(expression);
            return current.RootElement.ValueKind == value.ValueKind &&
                   current.RootElement.GetRawText().Equals(value.GetRawText(), StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool IsSupportedMutableSource(IGH_Param source)
    {
        // Only the four dedicated controls or an unwired standalone persistent parameter qualify;
        // other sources are reported as not editable.
        return source is GH_NumberSlider or
               GH_BooleanToggle or
               GH_Panel or
               GH_ValueList ||
               IsStandalonePersistentParameter(source);
    }

    private static bool IsStandalonePersistentParameter(IGH_Param source)
    {
        // The top-level check requires the parameter to be its own document object, which excludes
        // inputs that belong to a component; having no sources keeps wired parameters out.
        return source is Param_Number or Param_Integer or Param_Boolean or Param_String &&
               source.SourceCount == 0 &&
               source.Attributes?.GetTopLevel?.DocObject == source;
    }

    private static string BuildValueSignature(string type, JsonElement value)
    {
        // The type is lowercased so that "Integer" and "integer" produce the same signature, while
        // the value part stays exact raw JSON.
        return type.ToLowerInvariant() + ":" + value.GetRawText();
    }

    private static string BuildTypeWarning(SourceCandidate candidate, string expected)
    {
        return $"{candidate.Entry.StationName}.{candidate.Entry.ParameterName}: variant value is not {expected}.";
    }

    /// <summary>
    /// Value is the cloned JSON taken from Entry.Value, held separately so it remains valid while
    /// candidates are grouped and applied.
    /// </summary>
    private sealed record SourceCandidate(IGH_Param Source, VariantParameterEntry Entry, JsonElement Value);

    private enum SourceUpdateOutcome
    {
        Updated,
        Unchanged,
        /// <summary>
        /// Covers both rejected values and unsupported source types; Apply counts it as ambiguous.
        /// </summary>
        Skipped
    }
}
