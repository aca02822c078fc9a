/*
 * Wraps one Grasshopper number slider, toggle, value list or panel behind a common id, name and
 * type. Its value can be read out as JSON into a SliderFamilyEntry and written back from one.
 * CanApply checks an entry's type and value against the wrapped control, and Apply writes the
 * value. Apply skips unchanged values, can record an undo step, and expires the control's
 * solution. ConfigureNumberSlider separately changes a slider's bounds and decimal places.
 */
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>
/// The DaltaLor-owned boundary around a native Grasshopper slider, toggle,
/// value list or panel.
///
/// This adapter accepts only a declared number, boolean, value-list selection,
/// or Panel text. Automatically generated controls carry a stable DaltaLor
/// identifier in their description; that identifier is used instead of the
/// instance GUID when present.
/// </summary>
internal sealed class SliderFamilyCanvasControl
{
    /// <summary>
    /// Exactly one of these four is non-null, set by the For overload that built the instance.
    /// ReadValue treats the value list as the last remaining case, and Apply treats the panel as
    /// the last case.
    /// </summary>
    private readonly GH_NumberSlider? _slider;
    private readonly GH_BooleanToggle? _toggle;
    private readonly GH_ValueList? _valueList;
    private readonly GH_Panel? _panel;

    /// <summary>
    /// Dispatches on runtime type; any other document object throws SliderFamilyException.
    /// </summary>
    internal static SliderFamilyCanvasControl FromObject(IGH_DocumentObject control)
    {
        return control switch
        {
            GH_NumberSlider slider => For(slider),
            GH_BooleanToggle toggle => For(toggle),
            GH_ValueList valueList => For(valueList),
            GH_Panel panel => For(panel),
            _ => throw new SliderFamilyException("Unsupported linked control type.")
        };
    }

    public string Id { get; }
    public string Name { get; }
    public string Type { get; }

    private SliderFamilyCanvasControl(string id, string name, string type, GH_NumberSlider? slider = null, GH_BooleanToggle? toggle = null, GH_ValueList? valueList = null, GH_Panel? panel = null)
    {
        Id = id;
        // A blank nickname falls back to the type string, so an unnamed toggle is named "toggle".
        Name = string.IsNullOrWhiteSpace(name) ? type : name;
        Type = type;
        _slider = slider;
        _toggle = toggle;
        _valueList = valueList;
        _panel = panel;
    }

    public static SliderFamilyCanvasControl For(GH_NumberSlider slider) => new(BuildStableId(slider), SemanticName(slider), "number_slider", slider: slider);
    public static SliderFamilyCanvasControl For(GH_BooleanToggle toggle) => new(BuildStableId(toggle), SemanticName(toggle), "toggle", toggle: toggle);
    public static SliderFamilyCanvasControl For(GH_ValueList valueList) => new(BuildStableId(valueList), SemanticName(valueList), "value_list", valueList: valueList);
    /// <summary>
    /// Panels keep their nickname as it is, while the other three kinds go through SemanticName.
    /// </summary>
    public static SliderFamilyCanvasControl For(GH_Panel panel) => new(BuildStableId(panel), panel.NickName, "panel", panel: panel);

    private static string SemanticName(IGH_DocumentObject control)
    {
        // A control is a data source when any linked control view in its document has a
        // Link.Source equal to this control's instance GUID. In that case its nickname is reduced
        // by LinkedControlPolicy.BaseLabel. A control with no document keeps its nickname.
        var document = control.OnPingDocument();
        var isDataSource = document?.Objects.OfType<ILinkedControlView>().Any(view => view.Link.Source == control.InstanceGuid) == true;
        return isDataSource ? LinkedControlPolicy.BaseLabel(control.NickName) : control.NickName;
    }

    /// <summary>
    /// A description of the form "DaltaLor auto-ui:a:b" with both parts non-empty gives the
    /// lower-case id "station-auto:a:b", which stays the same when the object is recreated;
    /// otherwise the instance GUID is used.
    /// </summary>
    private static string BuildStableId(IGH_DocumentObject control)
    {
        var description = control.Description ?? string.Empty;
        const string prefix = "DaltaLor auto-ui:";
        if (description.StartsWith(prefix, StringComparison.Ordinal))
        {
            var payload = description[prefix.Length..];
            // The payload splits at the first colon, so any further colons stay in the second
            // part: "a:b:c" gives "station-auto:a:b:c". The prefix match is case-sensitive.
            var colon = payload.IndexOf(':');
            if (colon > 0 && colon < payload.Length - 1)
            {
                return $"station-auto:{payload[..colon].ToLowerInvariant()}:{payload[(colon + 1)..].ToLowerInvariant()}";
            }
        }

        // Falls back to the GUID in hyphenated "D" format.
        return control.InstanceGuid.ToString("D");
    }

    public SliderFamilyEntry ToEntry(string updatedAtUtc) => ToEntry(updatedAtUtc, ReadValue());

    public SliderFamilyEntry ToEntry(string updatedAtUtc, JsonElement value)
    {
        // Clone detaches the element from any JsonDocument that owns it, so the entry stays valid
        // after that document is disposed.
        return new SliderFamilyEntry(Id, Name, Type, value.Clone(), updatedAtUtc);
    }

    public JsonElement ReadValue()
    {
        // A slider yields its decimal as a JSON number, a toggle a boolean, and a panel its text.
        // The remaining case is the value list: it yields the expression of the first selected
        // item, or an empty string when nothing is selected.
        return _slider is not null
            ? JsonSerializer.SerializeToElement(_slider.CurrentValue)
            : _toggle is not null
                ? JsonSerializer.SerializeToElement(_toggle.Value)
                : _panel is not null
                    ? JsonSerializer.SerializeToElement(_panel.UserText)
                : JsonSerializer.SerializeToElement(_valueList!.ListItems.FirstOrDefault(item => item.Selected)?.Expression ?? string.Empty);
    }

    /// <summary>
    /// Apply assumes this check has passed: it calls GetDecimal, GetBoolean and First, which throw
    /// on a wrong kind or an unknown expression.
    /// </summary>
    public bool CanApply(SliderFamilyEntry entry, out string reason)
    {
        // Type names compare ignoring case, so "Number_Slider" matches "number_slider".
        if (!entry.ControlType.Equals(Type, StringComparison.OrdinalIgnoreCase))
        {
            reason = $"file type '{entry.ControlType}' does not match canvas type '{Type}'";
            return false;
        }

        if (_slider is not null)
        {
            // TryGetDecimal also rejects numbers beyond decimal's range. The bounds are inclusive:
            // with [0, 10], 10 passes and 10.01 fails.
            if (entry.Value.ValueKind != JsonValueKind.Number || !entry.Value.TryGetDecimal(out var value))
            {
                reason = "number slider value must be numeric";
                return false;
            }
            if (value < _slider.Slider.Minimum || value > _slider.Slider.Maximum)
            {
                reason = $"value {value} is outside [{_slider.Slider.Minimum}, {_slider.Slider.Maximum}]";
                return false;
            }
        }
        else if (_toggle is not null)
        {
            if (entry.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                reason = "toggle value must be true or false";
                return false;
            }
        }
        else if (_valueList is not null)
        {
            // The kind check comes first, so GetString runs only on strings. Expressions must
            // match exactly, case included.
            if (entry.Value.ValueKind != JsonValueKind.String
                || !_valueList.ListItems.Any(item => item.Expression.Equals(entry.Value.GetString() ?? string.Empty, StringComparison.Ordinal)))
            {
                reason = "value-list expression does not exist on the canvas";
                return false;
            }
        }
        else if (_panel is not null)
        {
            // Any text, including an empty string, is accepted for a panel.
            if (entry.Value.ValueKind != JsonValueKind.String)
            {
                reason = "panel value must be text";
                return false;
            }
        }

        reason = string.Empty;
        return true;
    }

    public bool ConfigureNumberSlider(double? minimum, double? maximum, int? decimalPlaces)
    {
        // With nothing requested, this returns false before the type check, so a non-slider
        // control with all arguments null does not throw.
        if (minimum is null && maximum is null && decimalPlaces is null)
        {
            return false;
        }
        if (_slider is null)
        {
            throw new SliderFamilyException("minimum, maximum and decimalPlaces are supported only for a number slider.");
        }
        decimal? nextMinimum;
        decimal? nextMaximum;
        try
        {
            // Casting NaN, infinity or a double beyond decimal's range throws OverflowException,
            // which is reported as SliderFamilyException.
            nextMinimum = minimum.HasValue ? (decimal)minimum.Value : (decimal?)null;
            nextMaximum = maximum.HasValue ? (decimal)maximum.Value : (decimal?)null;
        }
        catch (OverflowException error)
        {
            throw new SliderFamilyException($"Number slider range is outside Grasshopper's decimal range: {error.Message}");
        }
        // Order is checked only when both bounds are given: 5 and 5 is rejected, and so is 6 and
        // 5.
        if (nextMinimum.HasValue && nextMaximum.HasValue && nextMinimum.Value >= nextMaximum.Value)
        {
            throw new SliderFamilyException("Number slider minimum must be smaller than maximum.");
        }
        var changed = false;
        // Each setting is written only when it differs from the current one, and changed records
        // whether any was written.
        if (nextMinimum.HasValue && _slider.Slider.Minimum != nextMinimum.Value)
        {
            _slider.Slider.Minimum = nextMinimum.Value;
            changed = true;
        }
        if (nextMaximum.HasValue && _slider.Slider.Maximum != nextMaximum.Value)
        {
            _slider.Slider.Maximum = nextMaximum.Value;
            changed = true;
        }
        if (decimalPlaces.HasValue && _slider.Slider.DecimalPlaces != decimalPlaces.Value)
        {
            _slider.Slider.DecimalPlaces = decimalPlaces.Value;
            changed = true;
        }
        if (changed)
        {
            // FixValue runs only after at least one setting actually changed.
            _slider.Slider.FixValue();
        }
        return changed;
    }

    /// <summary>
    /// Returns true only when the control changed; an equal value returns false with no undo record
    /// and no expiry. The undo event is recorded before the change, so it captures the prior state.
    /// ExpireSolution(false) marks the control expired without starting a new solution immediately.
    /// </summary>
    public bool Apply(JsonElement value, bool recordUndo = true)
    {
        if (_slider is not null)
        {
            var next = value.GetDecimal();
            if (_slider.CurrentValue == next)
            {
                return false;
            }
            if (recordUndo)
            {
                _slider.RecordUndoEvent("Stream DaltaLor Slider Family");
            }
            _slider.SetSliderValue(next);
            _slider.Slider.FixValue();
            _slider.ExpireSolution(false);
            return true;
        }

        if (_toggle is not null)
        {
            var next = value.GetBoolean();
            if (_toggle.Value == next)
            {
                return false;
            }
            if (recordUndo)
            {
                _toggle.RecordUndoEvent("Stream DaltaLor Slider Family");
            }
            _toggle.Value = next;
            _toggle.ExpireSolution(false);
            return true;
        }

        if (_valueList is not null)
        {
            var expression = value.GetString() ?? string.Empty;
            // If several items share the expression, the first one is chosen.
            var match = _valueList.ListItems.First(item => item.Expression.Equals(expression, StringComparison.Ordinal));
            // The list is already in the requested state only when the match is selected and is
            // the sole selected item. If other items are also selected, the loop below clears
            // them.
            if (match.Selected && _valueList.ListItems.Count(item => item.Selected) == 1)
            {
                return false;
            }
            if (recordUndo)
            {
                _valueList.RecordUndoEvent("Stream DaltaLor Slider Family");
            }
            foreach (var item in _valueList.ListItems)
            {
                item.Selected = ReferenceEquals(item, match);
            }
            _valueList.ExpireSolution(false);
            return true;
        }

        // Reaching this point means the control is a panel, the last remaining case.
        var userText = value.GetString() ?? string.Empty;
        if (_panel!.UserText.Equals(userText, StringComparison.Ordinal))
        {
            return false;
        }
        if (recordUndo)
        {
            _panel.RecordUndoEvent("Stream DaltaLor Slider Family");
        }
        _panel.SetUserText(userText);
        _panel.ExpireSolution(false);
        return true;
    }
}
