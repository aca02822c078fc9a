/*
 * Creates, reuses and reads back the canvas objects that feed this Station's inputs, and records
 * where each input's value comes from. Each auto-created source is tagged in its Description with
 * a marker built from this component's InstanceGuid and the parameter id. A source counts as owned
 * only when it is the input's sole source and carries that marker; any other wiring is left
 * untouched. Current values from owned sources, or from manually wired serializable sources, are
 * turned into JSON defaults and compared against the project manifest. Control inputs are found by
 * a bracketed id marker in their description, and definitions are cloned with replaced inputs,
 * execution or default.
 */
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using DaltaLor.Core;

namespace DaltaLor;

public partial class DaltaLorStationComponent : GH_Component, IGH_VariableParameterComponent, IDaltaLorAttachedLayoutProfile, IDaltaLorDeferredCanvasPlacement, IDaltaLorWorkflowBundleStation
{
    /// <summary>
    /// Handles three cases. An owned panel is reconfigured in place. A parameter with any other
    /// source is treated as user-wired and skipped. A parameter with no source gets a new panel
    /// wired in.
    /// </summary>
    private void EnsurePanel(GH_Document document, IGH_Param targetParam, StationAutoInputUiSpec spec)
    {
        if (TryGetOwnedSource<GH_Panel>(targetParam, spec.ParameterId, out var panel))
        {
            ConfigurePanel(panel!, spec, BuildAutoUiMarker(spec.ParameterId));
            return;
        }

        // Reached when the sole source is unmarked or is not a panel, or when there are several
        // sources, so nothing is replaced.
        if (targetParam.SourceCount > 0)
        {
            return;
        }

        panel = new GH_Panel();
        ConfigurePanel(panel, spec, BuildAutoUiMarker(spec.ParameterId));
        AddAutoSource(document, targetParam, panel, spec);
    }

    /// <summary>
    /// Follows the same reuse, skip or create steps as EnsurePanel, for a button source.
    /// </summary>
    private void EnsureButton(GH_Document document, IGH_Param targetParam, StationAutoInputUiSpec spec)
    {
        if (TryGetOwnedSource<GH_ButtonObject>(targetParam, spec.ParameterId, out var button))
        {
            ConfigureButton(button!, spec, BuildAutoUiMarker(spec.ParameterId));
            return;
        }

        if (targetParam.SourceCount > 0)
        {
            return;
        }

        button = new GH_ButtonObject();
        ConfigureButton(button, spec, BuildAutoUiMarker(spec.ParameterId));
        AddAutoSource(document, targetParam, button, spec);
    }

    /// <summary>
    /// Follows the same reuse, skip or create steps as EnsurePanel, for a value list source.
    /// </summary>
    private void EnsureValueList(GH_Document document, IGH_Param targetParam, StationAutoInputUiSpec spec)
    {
        if (TryGetOwnedSource<GH_ValueList>(targetParam, spec.ParameterId, out var valueList))
        {
            ConfigureValueList(valueList!, spec, BuildAutoUiMarker(spec.ParameterId));
            return;
        }

        if (targetParam.SourceCount > 0)
        {
            return;
        }

        valueList = new GH_ValueList();
        ConfigureValueList(valueList, spec, BuildAutoUiMarker(spec.ParameterId));
        AddAutoSource(document, targetParam, valueList, spec);
    }

    private void EnsureGeometryInput(GH_Document document, IGH_Param targetParam, StationParameterDefinition definition, StationAutoInputUiSpec spec)
    {
        // Unlike the typed helpers, this check reads Sources[0] directly and also requires the
        // source's type to match the spec's geometry type. A marked source of the wrong geometry
        // kind is therefore treated as foreign and left alone by the next check.
        if (targetParam.SourceCount == 1
            && targetParam.Sources[0] is { } currentSource
            && MatchesCurrentAutoUiMarker(currentSource.Description, spec.ParameterId)
            && DoesAutoSourceMatchSpec(currentSource, spec))
        {
            ConfigureGeometryInput(currentSource, spec, BuildAutoUiMarker(spec.ParameterId));
            return;
        }

        if (targetParam.SourceCount > 0)
        {
            return;
        }

        var geometryParam = CreateParameter(definition);
        // The created parameter is forced to item access, whatever access the definition declares.
        geometryParam.Access = GH_ParamAccess.item;
        ApplyDefault(geometryParam, definition.Default);
        ConfigureGeometryInput(geometryParam, spec, BuildAutoUiMarker(spec.ParameterId));
        AddAutoSource(document, targetParam, geometryParam, spec);
    }

    /// <summary>
    /// The source is added to the document before it is wired to the target, and layout is only
    /// scheduled, not run here. Name, NickName and Description are set again after the Configure
    /// call, using the same marker.
    /// </summary>
    private void AddAutoSource(GH_Document document, IGH_Param targetParam, IGH_Param sourceParam, StationAutoInputUiSpec spec)
    {
        sourceParam.CreateAttributes();
        sourceParam.Name = spec.ParameterId + " Input";
        sourceParam.NickName = spec.Label;
        sourceParam.Description = BuildAutoUiMarker(spec.ParameterId);
        document.AddObject(sourceParam, false, int.MaxValue);
        targetParam.AddSource(sourceParam);
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    /// <summary>
    /// The out value can be non-null even when false is returned, because the candidate is assigned
    /// before the marker check. Callers must rely on the return value. The lookup passes through
    /// the container, so the marker checked is the one on the object behind it.
    /// </summary>
    private bool TryGetOwnedSource<T>(IGH_Param targetParam, string parameterId, out T? source)
        where T : class, IGH_Param
    {
        source = null;
        if (targetParam.SourceCount != 1 || ThroughContainer(targetParam.Sources[0]) is not T candidate)
        {
            return false;
        }

        source = candidate;
        return MatchesCurrentAutoUiMarker(source.Description, parameterId);
    }

    /// <summary>
    /// The GUID is written in "D" format (hyphenated). For parameter "width", the marker is the
    /// prefix, then the GUID, then ":width".
    /// </summary>
    private string BuildAutoUiMarker(string parameterId) => $"{AutoUiMarkerPrefix}{InstanceGuid:D}:{parameterId}";

    /// <summary>
    /// Two ordinal, case-sensitive forms are accepted: the instance-qualified marker, or the prefix
    /// followed directly by the parameter id with no owner. A marker naming another instance's GUID
    /// does not match.
    /// </summary>
    private bool MatchesCurrentAutoUiMarker(string? description, string parameterId)
    {
        if (string.Equals(description, BuildAutoUiMarker(parameterId), StringComparison.Ordinal))
        {
            return true;
        }

        return string.Equals(description, AutoUiMarkerPrefix + parameterId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Works on the text after the prefix. With no colon, the whole payload is the parameter id and
    /// the owner stays empty. Otherwise the payload splits at the first colon, so "abc:width" gives
    /// owner "abc" and parameter "width". Blank parts fail.
    /// </summary>
    private static bool TryParseAutoUiMarker(string? description, out string ownerComponentId, out string parameterId)
    {
        ownerComponentId = string.Empty;
        parameterId = string.Empty;
        if (string.IsNullOrWhiteSpace(description) || !description.StartsWith(AutoUiMarkerPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var payload = description[AutoUiMarkerPrefix.Length..];
        var separator = payload.IndexOf(':');
        if (separator < 0)
        {
            parameterId = payload;
            return !string.IsNullOrWhiteSpace(parameterId);
        }

        ownerComponentId = payload[..separator];
        parameterId = payload[(separator + 1)..];
        return !string.IsNullOrWhiteSpace(ownerComponentId) && !string.IsNullOrWhiteSpace(parameterId);
    }

    /// <summary>
    /// Maps each UI kind to the Grasshopper object type it must be. Unlisted kinds never match.
    /// </summary>
    private static bool DoesAutoSourceMatchSpec(IGH_Param sourceParam, StationAutoInputUiSpec spec) =>
        spec.Kind switch
        {
            StationAutoInputUiKind.Slider => sourceParam is GH_NumberSlider,
            StationAutoInputUiKind.Toggle => sourceParam is GH_BooleanToggle,
            StationAutoInputUiKind.Panel => sourceParam is GH_Panel,
            StationAutoInputUiKind.Button => sourceParam is GH_ButtonObject,
            StationAutoInputUiKind.ValueList => sourceParam is GH_ValueList,
            StationAutoInputUiKind.GeometryInput => IsGeometryInputType(sourceParam, spec.ParameterType),
            _ => false,
        };

    private static bool IsGeometryInputType(IGH_Param sourceParam, string parameterType)
    {
        // The type name is compared case-insensitively. Any type outside these seven never
        // matches, so such a source is never reused.
        return parameterType.ToLowerInvariant() switch
        {
            "point" => sourceParam is Param_Point,
            "vector" => sourceParam is Param_Vector,
            "plane" => sourceParam is Param_Plane,
            "curve" => sourceParam is Param_Curve,
            "brep" => sourceParam is Param_Brep,
            "mesh" => sourceParam is Param_Mesh,
            "geometry" => sourceParam is Param_Geometry,
            _ => false,
        };
    }

    /// <summary>
    /// This is the untyped counterpart of TryGetOwnedSource. It fails when the input is missing,
    /// has zero or several sources, or its source behind the container lacks the marker.
    /// </summary>
    private bool TryGetCurrentAutoUiSource(StationParameterDefinition input, out IGH_Param? source)
    {
        source = null;
        var targetParam = FindInputParameter(input.Id);
        if (targetParam is null || targetParam.SourceCount != 1)
        {
            return false;
        }

        var candidate = ThroughContainer(targetParam.Sources[0]);
        if (!MatchesCurrentAutoUiMarker(candidate.Description, input.Id))
        {
            return false;
        }

        source = candidate;
        return true;
    }

    private string ResolveCurrentProjectParameterValueSource(StationParameterDefinition input)
    {
        if (TryGetCurrentAutoUiSource(input, out var source))
        {
            // The object type of an owned source decides the value source. An owned source of
            // another type, such as a geometry parameter, falls back to the definition's UI hint.
            return source switch
            {
                GH_NumberSlider => "ui_slider",
                GH_BooleanToggle => "ui_toggle",
                GH_Panel => "ui_panel",
                GH_ButtonObject => "ui_button",
                GH_ValueList => "ui_value_list",
                _ => ResolveDefinitionProjectParameterValueSource(input),
            };
        }

        // With no owned source, user wiring of a serializable type reports "manual_live".
        // Otherwise the definition's hint decides.
        return IsManualSerializableSourceCandidate(input) ? "manual_live" : ResolveDefinitionProjectParameterValueSource(input);
    }

    /// <summary>
    /// Returns false when no layout or station is loaded, so nothing is reported as changed.
    /// </summary>
    private bool HasProjectParameterSourceCatalogChanges(IReadOnlyDictionary<string, string> parameterValueSources)
    {
        if (_layout is null || _station is null)
        {
            return false;
        }

        var manifest = ProjectManifestStore.LoadOrCreate(_layout);
        // Keeps only manifest entries for this instance, matching the "D"-format GUID
        // case-insensitively, and keys them by parameter id, also case-insensitively.
        var existing = manifest.Parameters
            .Where(parameter => string.Equals(parameter.InstanceId, InstanceGuid.ToString("D"), StringComparison.OrdinalIgnoreCase))
            .ToDictionary(parameter => parameter.ParameterId, StringComparer.OrdinalIgnoreCase);

        foreach (var input in _station.Definition.Inputs)
        {
            // A value source supplied by the caller takes priority. Inputs absent from the
            // dictionary use the definition's hint.
            var resolvedValueSource = parameterValueSources.TryGetValue(input.Id, out var previewValueSource)
                ? previewValueSource
                : ResolveDefinitionProjectParameterValueSource(input);
            if (!existing.TryGetValue(input.Id, out var current))
            {
                return true;
            }

            if (!string.Equals(current.ValueSource, resolvedValueSource, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // After every input has matched, a count difference means the manifest holds extra
        // entries. For example, inputs a and b against entries a, b and c give 3 != 2, which
        // returns true.
        return existing.Count != _station.Definition.Inputs.Count;
    }

    /// <summary>
    /// "ui_button", "ui_geometry_input" and "station_default" are not tracked.
    /// </summary>
    private static bool IsTrackedProjectParameterValueSource(string valueSource) =>
        valueSource.Equals("ui_slider", StringComparison.OrdinalIgnoreCase)
        || valueSource.Equals("ui_toggle", StringComparison.OrdinalIgnoreCase)
        || valueSource.Equals("ui_panel", StringComparison.OrdinalIgnoreCase)
        || valueSource.Equals("ui_value_list", StringComparison.OrdinalIgnoreCase)
        || valueSource.Equals("manual_live", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The hint is matched case-insensitively. Any unknown hint, including an empty one, gives
    /// "station_default".
    /// </summary>
    private static string ResolveDefinitionProjectParameterValueSource(StationParameterDefinition input) => input.UiHint.ToLowerInvariant() switch
    {
        "slider" => "ui_slider",
        "toggle" => "ui_toggle",
        "panel" => "ui_panel",
        "button" => "ui_button",
        "value_list" => "ui_value_list",
        "geometry_input" => "ui_geometry_input",
        _ => "station_default",
    };

    private bool TryReadCurrentAutoUiDefault(StationParameterDefinition input, out JsonElement? value)
    {
        value = null;
        if (!TryGetCurrentAutoUiSource(input, out var source))
        {
            return false;
        }

        switch (source)
        {
            // The decimal slider value is rounded with Math.Round's default to-even rule, so 2.5
            // becomes 2 and 3.5 becomes 4.
            case GH_NumberSlider slider when input.Type.Equals("integer", StringComparison.OrdinalIgnoreCase):
                value = JsonSerializer.SerializeToElement((int)Math.Round((double)slider.CurrentValue));
                return true;
            case GH_NumberSlider slider when input.Type.Equals("number", StringComparison.OrdinalIgnoreCase):
                value = JsonSerializer.SerializeToElement((double)slider.CurrentValue);
                return true;
            case GH_BooleanToggle toggle when input.Type.Equals("boolean", StringComparison.OrdinalIgnoreCase):
                value = JsonSerializer.SerializeToElement(toggle.Value);
                return true;
            // Each case also requires a matching input type. A slider on a "text" input, for
            // instance, falls through and returns false.
            case GH_Panel panel when input.Type.Equals("text", StringComparison.OrdinalIgnoreCase):
                value = JsonSerializer.SerializeToElement(panel.UserText);
                return true;
            case GH_ValueList valueList:
                // With nothing selected, the expression is null, no option's Expression equals it,
                // and the method returns false.
                var selectedExpression = valueList.ListItems.FirstOrDefault(item => item.Selected)?.Expression;
                var matchingOption = StationAutoInputUi.CreateSpec(input).Options?
                    .FirstOrDefault(option => option.Expression.Equals(selectedExpression, StringComparison.Ordinal));
                if (matchingOption is not null)
                {
                    // Clone detaches the element from the spec's underlying JSON document, so the
                    // returned value stays usable after the spec is gone.
                    value = matchingOption.Value.Clone();
                    return true;
                }

                break;
        }

        return false;
    }

    private bool TryReadCurrentManualSerializableDefault(StationParameterDefinition input, out JsonElement? value)
    {
        value = null;
        // The candidate check guarantees the input exists and has only unmarked sources, so
        // FindInputParameter below cannot return null.
        if (!IsManualSerializableSourceCandidate(input))
        {
            return false;
        }

        var sourceParam = FindInputParameter(input.Id);
        // Reads VolatileData, the data already collected on the input. An input that has not yet
        // been solved or is empty gives no default.
        if (sourceParam.VolatileData.DataCount == 0)
        {
            return false;
        }

        try
        {
            switch (input.Access.ToLowerInvariant())
            {
                case "item":
                {
                    // AllData(true) skips nulls, and any number of values other than exactly one
                    // fails. For example, one value in each of two branches is rejected.
                    var values = sourceParam.VolatileData.AllData(true).ToArray();
                    return values.Length == 1
                        && values[0] is not null
                        && values[0].IsValid
                        && StationScalarValueSerializer.TrySerialize(input.Type, values[0].ScriptVariable(), out value);
                }
                case "list":
                {
                    var values = sourceParam.VolatileData.AllData(true).ToArray();
                    // A single invalid or null item rejects the whole list rather than dropping
                    // that item.
                    if (values.Any(item => item is null || !item.IsValid))
                    {
                        return false;
                    }

                    return StationScalarValueSerializer.TrySerializeList(
                        input.Type,
                        values.Select(item => item.ScriptVariable()).ToArray(),
                        out value);
                }
                case "tree":
                {
                    var tree = sourceParam.VolatileData;
                    var branches = new List<StationTreeBranchValue>(tree.PathCount);
                    // Each branch keeps its path indices and its items in order. An invalid item
                    // in any branch aborts the whole tree.
                    for (var branchIndex = 0; branchIndex < tree.PathCount; branchIndex++)
                    {
                        var branch = tree.get_Branch(branchIndex);
                        var mappedItems = new List<object?>(branch.Count);
                        foreach (var item in branch)
                        {
                            if (item is not IGH_Goo goo || !goo.IsValid)
                            {
                                return false;
                            }

                            mappedItems.Add(goo.ScriptVariable());
                        }

                        var path = tree.get_Path(branchIndex).Indices;
                        branches.Add(new StationTreeBranchValue(path.ToArray(), mappedItems));
                    }

                    return StationScalarValueSerializer.TrySerializeTree(input.Type, branches, out value);
                }
                default:
                    return false;
            }
        }
        catch
        {
            // Any exception raised during conversion or serialization is reported as "no default"
            // instead of propagating.
            return false;
        }
    }

    private bool IsManualSerializableSourceCandidate(StationParameterDefinition input)
    {
        if (!StationScalarValueSerializer.IsSupportedType(input.Type))
        {
            return false;
        }

        var targetParam = FindInputParameter(input.Id);
        // All three must hold: the parameter exists, it has at least one source, and no source,
        // seen through its container, carries this input's auto-UI marker.
        return targetParam is not null
            && targetParam.SourceCount > 0
            && targetParam.Sources.All(source => !MatchesCurrentAutoUiMarker(ThroughContainer(source).Description, input.Id));
    }

    /// <summary>The Station's own input container passes on the auto-created UI behind it.</summary>
    internal static IGH_Param ThroughContainer(IGH_Param source) =>
        StationContainerLayout.IsContainer(source) && source.Sources.Count == 1 ? source.Sources[0] : source;

    /// <summary>
    /// The return value is the boolean read, which stays false when GetData finds no data.
    /// foundInput separates "control absent" from "control present but false".
    /// </summary>
    protected bool TryGetStationControlBooleanValue(IGH_DataAccess dataAccess, string controlId, out bool foundInput)
    {
        foundInput = false;
        var targetParam = FindStationControlInput(controlId);
        if (targetParam is null)
        {
            return false;
        }

        var index = Params.Input.IndexOf(targetParam);
        if (index < 0)
        {
            return false;
        }

        foundInput = true;
        bool value = false;
        dataAccess.GetData(index, ref value);
        return value;
    }

    protected string TryGetStationControlTextValue(IGH_DataAccess dataAccess, string controlId)
    {
        var targetParam = FindStationControlInput(controlId);
        if (targetParam is null)
        {
            return string.Empty;
        }

        var index = Params.Input.IndexOf(targetParam);
        if (index < 0)
        {
            return string.Empty;
        }

        var value = string.Empty;
        dataAccess.GetData(index, ref value);
        return value ?? string.Empty;
    }

    /// <summary>
    /// The fallback, -1 by default, is returned when the control is absent and is also kept when
    /// GetData reads nothing.
    /// </summary>
    protected int TryGetStationControlIntegerValue(IGH_DataAccess dataAccess, string controlId, int fallback = -1)
    {
        var targetParam = FindStationControlInput(controlId);
        if (targetParam is null)
        {
            return fallback;
        }

        var index = Params.Input.IndexOf(targetParam);
        if (index < 0)
        {
            return fallback;
        }

        var value = fallback;
        dataAccess.GetData(index, ref value);
        return value;
    }

    protected IGH_Param? FindStationControlInput(string controlId)
    {
        // The first input whose description holds a matching control marker wins. Ids are compared
        // case-insensitively.
        return Params.Input.FirstOrDefault(candidate => TryReadStationControlId(candidate.Description, out var candidateControlId)
            && candidateControlId.Equals(controlId, StringComparison.OrdinalIgnoreCase));
    }

    private IGH_Param? FindInputParameter(string parameterId)
    {
        // The first input whose description yields a matching id wins. Ids are compared
        // case-insensitively.
        return Params.Input.FirstOrDefault(candidate => ParameterIdentity.TryReadId(candidate.Description, out var candidateParameterId)
            && candidateParameterId.Equals(parameterId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The marker is appended after a blank line and closed by "]", which TryReadStationControlId
    /// relies on. "Run solver" with id "run" becomes "Run solver", an empty line, then the prefix
    /// and "run]". An empty description gives the marker alone.
    /// </summary>
    private static string BuildStationControlDescription(string? description, string controlId)
    {
        var trimmed = (description ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return StationControlMarkerPrefix + controlId + "]";
        }

        return $"{trimmed}{Environment.NewLine}{Environment.NewLine}{StationControlMarkerPrefix}{controlId}]";
    }

    private static bool TryReadStationControlId(string? description, out string controlId)
    {
        controlId = string.Empty;
        if (string.IsNullOrWhiteSpace(description))
        {
            return false;
        }

        // Only the first prefix occurrence is read. The id runs to the first "]" after it and is
        // trimmed, so a prefix followed by " run ]" yields "run". An empty or whitespace-only id
        // fails.
        var start = description.IndexOf(StationControlMarkerPrefix, StringComparison.Ordinal);
        if (start < 0)
        {
            return false;
        }

        var idStart = start + StationControlMarkerPrefix.Length;
        var idEnd = description.IndexOf(']', idStart);
        if (idEnd <= idStart)
        {
            return false;
        }

        controlId = description[idStart..idEnd].Trim();
        return !string.IsNullOrWhiteSpace(controlId);
    }

    private static bool JsonDefaultsEqual(JsonElement? first, JsonElement? second)
    {
        // Two nulls count as equal, and null against a value counts as unequal.
        if (!first.HasValue || !second.HasValue)
        {
            return !first.HasValue && !second.HasValue;
        }

        // Raw JSON text is compared, so 1 and 1.0, or objects that differ only in whitespace or
        // property order, count as different.
        return string.Equals(first.Value.GetRawText(), second.Value.GetRawText(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Inputs come from the caller and Outputs is copied into a new list. Every other member is
    /// assigned as is.
    /// </summary>
    private static StationDefinition CloneDefinitionWithInputs(StationDefinition definition, List<StationParameterDefinition> inputs)
    {
        return new StationDefinition
        {
            SchemaVersion = definition.SchemaVersion,
            FileVersion = definition.FileVersion,
            StationId = definition.StationId,
            Name = definition.Name,
            Nickname = definition.Nickname,
            Description = definition.Description,
            ExecutionMode = definition.ExecutionMode,
            Execution = definition.Execution,
            Compute = definition.Compute,
            TrustedLocalCode = definition.TrustedLocalCode,
            Status = definition.Status,
            Inputs = inputs,
            Outputs = definition.Outputs.ToList(),
        };
    }

    /// <summary>
    /// Only Execution is replaced. Inputs and Outputs are copied into new lists.
    /// </summary>
    private static StationDefinition CloneDefinitionWithExecution(StationDefinition definition, StationExecutionSettings execution)
    {
        return new StationDefinition
        {
            SchemaVersion = definition.SchemaVersion,
            FileVersion = definition.FileVersion,
            StationId = definition.StationId,
            Name = definition.Name,
            Nickname = definition.Nickname,
            Description = definition.Description,
            ExecutionMode = definition.ExecutionMode,
            Execution = execution,
            Compute = definition.Compute,
            TrustedLocalCode = definition.TrustedLocalCode,
            Status = definition.Status,
            Inputs = definition.Inputs.ToList(),
            Outputs = definition.Outputs.ToList(),
        };
    }

    /// <summary>
    /// Only Default changes. Tags, Options and DependsOn are copied into new lists, and the
    /// remaining members are assigned as is.
    /// </summary>
    private static StationParameterDefinition CloneParameterWithDefault(StationParameterDefinition parameter, JsonElement? defaultValue)
    {
        return new StationParameterDefinition
        {
            Id = parameter.Id,
            Name = parameter.Name,
            Nickname = parameter.Nickname,
            Description = parameter.Description,
            Display = parameter.Display,
            Type = parameter.Type,
            Access = parameter.Access,
            Optional = parameter.Optional,
            Default = defaultValue,
            SemanticLabel = parameter.SemanticLabel,
            Unit = parameter.Unit,
            Min = parameter.Min,
            Max = parameter.Max,
            Step = parameter.Step,
            Tags = parameter.Tags.ToList(),
            UiHint = parameter.UiHint,
            Options = parameter.Options.ToList(),
            DependsOn = parameter.DependsOn.ToList(),
        };
    }

    private static void ConfigureSlider(GH_NumberSlider slider, StationAutoInputUiSpec spec, string marker)
    {
        slider.Name = spec.ParameterId + " Input";
        slider.NickName = spec.Label;
        slider.Description = marker;
        // The slider's accuracy follows the spec, so integer specs step in whole numbers.
        slider.Slider.Type = spec.IsInteger
            ? Grasshopper.GUI.Base.GH_SliderAccuracy.Integer
            : Grasshopper.GUI.Base.GH_SliderAccuracy.Float;
        slider.Slider.DecimalPlaces = spec.DecimalPlaces;
        // Missing bounds default to the range 0 to 10.
        slider.Slider.Minimum = Convert.ToDecimal(spec.Minimum ?? 0d);
        slider.Slider.Maximum = Convert.ToDecimal(spec.Maximum ?? 10d);
        // Both bounds are set before FixDomain runs, and the value is assigned only afterwards, so
        // it is checked against the final domain.
        slider.Slider.FixDomain();
        // The start value is the default if there is one, else the minimum, else 0. A spec with no
        // numbers gives the range 0 to 10 starting at 0.
        slider.SetSliderValue(Convert.ToDecimal(spec.DefaultNumber ?? spec.Minimum ?? 0d));
        slider.Slider.FixValue();
    }
}
