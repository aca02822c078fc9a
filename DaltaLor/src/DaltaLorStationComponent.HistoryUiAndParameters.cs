/*
 * Keeps the station component's Grasshopper parameters and its companion canvas objects in step
 * with a station definition. ApplyParameterSet matches existing parameters to definitions by the
 * id stored in each parameter's description, reusing a parameter whose type still fits so its
 * wires survive, and records a schema warning when a connected parameter is dropped or replaced.
 * Auto-input sliders and toggles, and the four station-history controls, are tagged through their
 * descriptions with markers tied to this component's InstanceGuid; the reconcile and remove
 * methods use these markers to tell owned objects apart. History UI work runs immediately while a
 * canvas plan mutation is active and is otherwise deferred through ScheduleSolution, with the two
 * scheduled flags and _stationHistoryListSignature shared between calls.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using DaltaLor.Core;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace DaltaLor;

/// <summary>
/// Host component for a DaltaLor public workbench definition.
/// Inputs and outputs are synchronized from the station JSON and preserve
/// matching parameter instances (therefore Grasshopper graph wires) whenever
/// possible.
/// </summary>
public partial class DaltaLorStationComponent :
    GH_Component,
    IGH_VariableParameterComponent,
    IDaltaLorAttachedLayoutProfile,
    IDaltaLorDeferredCanvasPlacement,
    IDaltaLorWorkflowBundleStation
{
    private void ReconcileAutoInputUi(
        GH_Document document,
        StationDefinition definition)

    {
        // Only item-access inputs can have auto UI. Ids are keyed case-insensitively, so two
        // inputs whose ids differ only by case would make ToDictionary throw.
        var sourceSpecs = definition.Inputs
            .Where(input => input.Access.Equals(
                "item",
                StringComparison.OrdinalIgnoreCase))
            .ToDictionary(
                input => input.Id,
                StationAutoInputUi.CreateSpec,
                StringComparer.OrdinalIgnoreCase);

        foreach (var targetParam in
            base.Params.Input)
        {
            // Only inputs carrying a DaltaLor id and exactly one wire are examined; unwired,
            // multi-wired or foreign parameters are left untouched.
            if (!ParameterIdentity.TryReadId(
                    targetParam.Description,
                    out string? parameterId)
                || targetParam.SourceCount != 1)
            {
                continue;
            }

            IGH_Param source = targetParam.Sources[0];
            if (source is null ||
                !TryParseAutoUiMarker(
                    source.Description,
                    out string? sourceInstance,
                    out string? controlledId))
            {
                continue;
            }

            // A marker naming another component instance belongs to that instance and is skipped.
            // A marker with an empty instance part is a legacy marker and is accepted here.
            if (!string.IsNullOrWhiteSpace(sourceInstance) &&
                !sourceInstance.Equals(
                    InstanceGuid.ToString("D"),
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            bool isLegacyMarker = string.IsNullOrWhiteSpace(sourceInstance);
            // The marker must point at the very input it feeds; a marked source wired into a
            // different input is left alone.
            if (!controlledId.Equals(
                    parameterId,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The source is detached when the input no longer exists as an item input, its spec
            // asks for no UI, or the source's kind or settings no longer match the spec.
            if (!sourceSpecs.TryGetValue(parameterId, out StationAutoInputUiSpec? expected)
                || expected.Kind == StationAutoInputUiKind.None
                || !DoesAutoSourceMatchSpec(source, expected))
            {
                targetParam.RemoveSource(source);
                // The object itself is deleted only when this was its last recipient, so a source
                // the user also wired elsewhere stays on the canvas.
                if (source.Recipients.Count == 0)
                {
                    document.RemoveObject(source, false);
                }
                continue;
            }

            if (isLegacyMarker)
            {
                // A legacy marker that still matches is rewritten with this instance's GUID, so
                // later passes treat it as owned.
                source.Description = BuildAutoUiMarker(parameterId);
            }
        }

        // Snapshot the objects first, because RemoveObject changes document.Objects while the loop
        // runs.
        IGH_Param[] markedParams = document.Objects
            .OfType<IGH_Param>()
            .ToArray();

        foreach (var source in markedParams)
        {
            if (!TryParseAutoUiMarker(
                    source.Description,
                    out string? instance,
                    out _))
            {
                continue;
            }

            bool isLegacyMarker = string.IsNullOrWhiteSpace(instance);
            if (!isLegacyMarker &&
                !instance.Equals(
                    InstanceGuid.ToString("D"),
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only sources with no recipients at all are deleted, for example one detached in the
            // loop above. Marked sources still wired anywhere survive this pass.
            if (!source.Recipients.Any(recipient =>
                    recipient.Attributes?.GetTopLevel?.DocObject == this)
                && source.Recipients.Count == 0)
            {
                document.RemoveObject(source, false);
            }
        }
    }

    /// <summary>
    /// While a canvas plan mutation is active, the history UI and value list are built
    /// synchronously and no re-solve is requested. Otherwise the work is deferred into a scheduled
    /// solution.
    /// </summary>
    private void ScheduleStationHistoryUi(GH_Document document)
    {
        if (GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
        {
            EnsureStationHistoryUi(document);
            if (_layout is not null)
            {
                var histories = StationHistoryStore.List(_layout);
                UpdateOwnedStationHistoryValueList(histories);
                _stationHistoryListSignature = BuildStationHistoryListSignature(histories);
            }
            return;
        }
        // Several calls before the callback fires collapse into one scheduled callback.
        if (_stationHistoryUiScheduled)
        {
            return;
        }

        _stationHistoryUiScheduled = true;
        document.ScheduleSolution(1, scheduledDocument =>
        {
            // The flag is cleared first, so a later call can schedule again even when the callback
            // returns early because the component was detached.
            _stationHistoryUiScheduled = false;
            if (!IsAttachedTo(scheduledDocument))
            {
                return;
            }

            EnsureStationHistoryUi(scheduledDocument);
            if (_layout is not null)
            {
                var histories = StationHistoryStore.List(_layout);
                UpdateOwnedStationHistoryValueList(histories);
                _stationHistoryListSignature = BuildStationHistoryListSignature(histories);
            }
            // Re-solves this component so that the newly wired companion sources feed its inputs.
            ExpireSolution(false);
        });
    }

    /// <summary>
    /// Adds, in a fixed order, the save button, state-name panel, state dropdown and restore
    /// button. Each one is added only when its control input exists and has no wire yet.
    /// </summary>
    private void EnsureStationHistoryUi(GH_Document document)
    {
        Attributes?.PerformLayout();
        EnsureStationHistoryCompanionSource(
            document,
            SaveStateControlId,
            () => CreateStationHistoryButton(SaveStateControlId, "Save Station State", "Save State"));
        EnsureStationHistoryCompanionSource(
            document,
            StateNameControlId,
            () => CreateStationHistoryPanel(StateNameControlId, "Station State Name", "State Name"));
        EnsureStationHistoryCompanionSource(
            document,
            StateReferenceControlId,
            () => CreateStationHistoryValueList(StateReferenceControlId, "Station State", "State", "<Latest state>"));
        EnsureStationHistoryCompanionSource(
            document,
            RestoreStateControlId,
            () => CreateStationHistoryButton(RestoreStateControlId, "Restore Station State", "Restore State"));
    }

    private void EnsureStationHistoryCompanionSource(
        GH_Document document,
        string controlId,
        Func<IGH_Param> createSource)
    {
        IGH_Param? target = FindStationControlInput(controlId);
        // A missing control input means nothing is created. An input that is already wired,
        // whether by the user or by an earlier companion, is never given a second source.
        if (target is null || target.SourceCount > 0)
        {
            return;
        }

        IGH_Param source = createSource();
        source.CreateAttributes();
        // Adds the object without an update pass and at the end of the document's object list. It
        // is wired to its control input immediately afterwards.
        document.AddObject(source, false, int.MaxValue);
        target.AddSource(source);
        // Positioning is left to the scheduled attached-defaults layout rather than being done
        // here.
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    private GH_ButtonObject CreateStationHistoryButton(
        string controlId,
        string name,
        string nickname)
    {
        return new GH_ButtonObject
        {
            Name = name,
            NickName = nickname,
            Description = BuildStationHistoryUiMarker(controlId)
        };
    }

    private GH_ValueList CreateStationHistoryValueList(
        string controlId,
        string name,
        string nickname,
        string emptyLabel)
    {
        var valueList = new GH_ValueList
        {
            Name = name,
            NickName = nickname,
            Description = BuildStationHistoryUiMarker(controlId),
            ListMode = GH_ValueListMode.DropDown
        };
        // The list starts with one selected item whose expression is an empty string literal.
        // UpdateOwnedStationHistoryValueList reads that same expression as meaning the latest
        // state.
        valueList.ListItems.Clear();
        valueList.ListItems.Add(new GH_ValueListItem(emptyLabel, "\"\"") { Selected = true });
        return valueList;
    }

    private GH_Panel CreateStationHistoryPanel(
        string controlId,
        string name,
        string nickname)
    {
        var panel = new GH_Panel
        {
            Name = name,
            NickName = nickname,
            Description = BuildStationHistoryUiMarker(controlId)
        };
        // Only the state-name panel gets the starting text "V1"; any other control id gets an
        // empty panel.
        if (controlId.Equals(StateNameControlId, StringComparison.OrdinalIgnoreCase))
        {
            panel.SetUserText("V1");
        }
        return panel;
    }

    private void ScheduleStationHistoryListRefresh(
        GH_Document document,
        IReadOnlyList<StationHistoryEntry> histories)
    {
        // The signature changes only when a reference, timestamp, id, station name or state name
        // changes, or when the order changes. Unchanged histories therefore cause no rebuild.
        string signature = BuildStationHistoryListSignature(histories);
        if (_stationHistoryListRefreshScheduled ||
            signature.Equals(_stationHistoryListSignature, StringComparison.Ordinal))
        {
            return;
        }

        // Without an owned dropdown the signature is left as it was, so a later call once the
        // dropdown exists will still refresh it.
        if (FindOwnedStationHistoryValueList() is null)
        {
            return;
        }

        if (GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
        {
            UpdateOwnedStationHistoryValueList(histories);
            _stationHistoryListSignature = signature;
            return;
        }

        _stationHistoryListRefreshScheduled = true;
        document.ScheduleSolution(1, _ =>
        {
            _stationHistoryListRefreshScheduled = false;
            // The live document is fetched when the callback runs, because the component may have
            // been removed or moved since scheduling.
            GH_Document? liveDocument = OnPingDocument();
            if (liveDocument is null || !IsAttachedTo(liveDocument))
            {
                return;
            }

            // Uses the history list captured when the refresh was scheduled, not a fresh read from
            // the store.
            UpdateOwnedStationHistoryValueList(histories);
            _stationHistoryListSignature = signature;
            ExpireSolution(false);
        });
    }

    /// <summary>
    /// Rebuilds the owned dropdown from the histories while keeping the current selection where
    /// possible. A non-null selectedReference overrides the current selection.
    /// </summary>
    private void UpdateOwnedStationHistoryValueList(
        IReadOnlyList<StationHistoryEntry> histories,
        string? selectedReference = null)
    {
        GH_ValueList? valueList = FindOwnedStationHistoryValueList();
        if (valueList is null)
        {
            return;
        }

        // Without an explicit reference, the currently selected expression is kept, with the empty
        // literal as fallback. For example, if "\"abc\"" was selected and abc is still among the
        // histories, it stays selected after the rebuild.
        string selectedExpression = selectedReference is null
            ? valueList.ListItems.FirstOrDefault(item => item.Selected)?.Expression ?? "\"\""
            : "\"" + selectedReference + "\"";

        valueList.ListItems.Clear();
        valueList.ListItems.Add(new GH_ValueListItem("<Latest state>", "\"\"")
        {
            Selected = selectedExpression == "\"\""
        });

        foreach (StationHistoryEntry history in histories)
        {
            // Timestamps that parse are shown in local time to the minute. When CreatedAtUtc
            // cannot be parsed, the entry's file name is shown instead.
            string timestamp = DateTimeOffset.TryParse(history.CreatedAtUtc, out DateTimeOffset parsed)
                ? parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : history.FileName;
            string? stateName = string.IsNullOrWhiteSpace(history.StateName)
                ? null
                : history.StateName;
            // Named states lead with their name. Unnamed ones lead with the station name and end
            // with the history id so that they remain distinguishable.
            string label = stateName is null
                ? $"{history.StationName} | {timestamp} | {history.HistoryId}"
                : $"{stateName} | {timestamp} | {history.StationName}";
            string expression = "\"" + history.Reference + "\"";
            valueList.ListItems.Add(new GH_ValueListItem(label, expression)
            {
                Selected = expression.Equals(selectedExpression, StringComparison.Ordinal)
            });
        }

        // When the previous selection is no longer present, the "<Latest state>" entry at index 0
        // is selected instead, so the dropdown never ends up with nothing selected.
        if (!valueList.ListItems.Any(item => item.Selected))
        {
            valueList.ListItems[0].Selected = true;
        }

        // Expiring the list pushes the rebuilt selection downstream to the state input.
        valueList.ExpireSolution(false);
    }

    private GH_ValueList? FindOwnedStationHistoryValueList()
    {
        IGH_Param? target = FindStationControlInput(StateReferenceControlId);
        // Only a value list whose description equals this instance's marker exactly counts as
        // owned. A value list the user wired to the state input is never rewritten.
        return target?.Sources.OfType<GH_ValueList>().FirstOrDefault(valueList =>
            valueList.Description.Equals(
                BuildStationHistoryUiMarker(StateReferenceControlId),
                StringComparison.Ordinal));
    }

    private string BuildStationHistoryUiMarker(string controlId)
    {
        // The format is the prefix, then the GUID in hyphenated D form, then a colon and the
        // control id. RemoveExclusiveStationHistoryUi relies on the part before the control id.
        return $"{StationHistoryUiMarkerPrefix}{InstanceGuid:D}:{controlId}";
    }

    private string BuildStationHistoryListSignature(
        IEnumerable<StationHistoryEntry> histories)
    {
        return string.Join("|", histories.Select(history =>
            $"{history.Reference}:{history.CreatedAtUtc}:{history.HistoryId}:{history.StationName}:{history.StateName}"));
    }

    /// <summary>
    /// Deletes this instance's history controls unless they also feed another object. All() is true
    /// for an empty recipient list, so unwired controls are deleted as well.
    /// </summary>
    private void RemoveExclusiveStationHistoryUi(GH_Document document)
    {
        string markerPrefix =
            $"{StationHistoryUiMarkerPrefix}{InstanceGuid:D}:";
        // A snapshot is taken because RemoveObject changes document.Objects during the loop.
        foreach (IGH_Param source in document.Objects
            .OfType<IGH_Param>()
            .Where(source => source.Description.StartsWith(
                markerPrefix,
                StringComparison.Ordinal))
            .ToArray())
        {
            if (source.Recipients.All(recipient =>
                    recipient.Attributes?.GetTopLevel?.DocObject == this))
            {
                document.RemoveObject(source, false);
            }
        }
    }

    /// <summary>
    /// First removes parameters whose ids are no longer defined, then walks the definitions in
    /// order, reusing, replacing or adding a parameter for each. Parameters without a readable id
    /// are never removed here.
    /// </summary>
    private void ApplyParameterSet(
        GH_ParameterSide side,
        IReadOnlyList<StationParameterDefinition> definitions)
    {
        var current = side == GH_ParameterSide.Input ? Params.Input : Params.Output;
        var desiredIds = definitions.Select(d => d.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var stale in current
            .Where(p => ParameterIdentity.TryReadId(p.Description, out string id) && !desiredIds.Contains(id))
            .ToArray())
        {
            WarnIfConnected(stale, side, "was removed");
            Unregister(side, stale);
        }

        for (int index = 0; index < definitions.Count; index++)
        {
            StationParameterDefinition definition = definitions[index];
            IGH_Param? existing = current.FirstOrDefault(p => ParameterIdentity.TryReadId(
                p.Description,
                out string id) && id.Equals(definition.Id, StringComparison.OrdinalIgnoreCase));

            // A fresh parameter is built for every definition even when one is reused, so that its
            // runtime type can be compared. An unknown type throws here, after the stale
            // parameters have already been removed.
            IGH_Param expected = CreateParameter(definition);
            // Any type change, for example from number to integer, replaces the parameter, and its
            // wires are lost.
            if (existing is not null && existing.GetType() != expected.GetType())
            {
                WarnIfConnected(existing, side, "changed type and was replaced");
                Unregister(side, existing);
                existing = null;
            }

            // A reused parameter keeps its current slot; only newly registered parameters are
            // placed by definition index.
            IGH_Param parameter = existing ?? expected;
            UpdateParameter(parameter, definition, side == GH_ParameterSide.Output);

            if (existing is null)
            {
                // current is the live parameter list, so the index is clamped to its present size.
                // For example, definition index 2 with one existing parameter registers at index
                // 1.
                Register(side, parameter, Math.Min(index, current.Count));
            }
        }
    }

    private void WarnIfConnected(IGH_Param parameter, GH_ParameterSide side, string reason)
    {
        // Inputs count as connected when they have sources, outputs when they have recipients.
        bool connected = side == GH_ParameterSide.Input
            ? parameter.SourceCount > 0
            : parameter.Recipients.Count > 0;
        if (connected && ParameterIdentity.TryReadId(parameter.Description, out string id))
        {
            _schemaWarnings.Add($"Parameter '{id}' {reason}; its cable connections could not be preserved.");
        }
    }

    private void Register(GH_ParameterSide side, IGH_Param parameter, int index)
    {
        if (side == GH_ParameterSide.Input)
        {
            Params.RegisterInputParam(parameter, index);
        }
        else
        {
            Params.RegisterOutputParam(parameter, index);
        }
    }

    private void Unregister(GH_ParameterSide side, IGH_Param parameter)
    {
        if (side == GH_ParameterSide.Input)
        {
            // Passing true isolates the parameter from its wires as it is unregistered.
            Params.UnregisterInputParameter(parameter, true);
        }
        else
        {
            Params.UnregisterOutputParameter(parameter, true);
        }
    }

    private static IGH_Param CreateParameter(StationParameterDefinition definition)
    {
        // Type names are matched case-insensitively; any other name throws StationFormatException
        // and stops the synchronization.
        return definition.Type.ToLowerInvariant() switch
        {
            "number" => new Param_Number(),
            "integer" => new Param_Integer(),
            "boolean" => new Param_Boolean(),
            "text" => new Param_String(),
            "point" => new Param_Point(),
            "vector" => new Param_Vector(),
            "plane" => new Param_Plane(),
            "curve" => new Param_Curve(),
            "brep" => new Param_Brep(),
            "mesh" => new Param_Mesh(),
            "geometry" => new Param_Geometry(),
            _ => throw new StationFormatException($"Unknown parameter type '{definition.Type}'.")
        };
    }

    private static void UpdateParameter(
        IGH_Param parameter,
        StationParameterDefinition definition,
        bool isOutput)
    {
        // The hidden-preview tag is read from the old description before it is overwritten below.
        bool hideAudit = parameter.Description?.Contains(
            "[DaltaLor:reference-preview=hidden]",
            StringComparison.Ordinal) ?? false;
        bool hideReference = isOutput &&
            StationPresentationPolicy.HideReferenceOutput(definition);
        parameter.Name = definition.Name;
        parameter.NickName = isOutput
            ? definition.Nickname
            : StationPresentationPolicy.InputLabel(definition);
        // Project-sourced inputs have a note appended saying that the project value wins even when
        // a wire is attached.
        string description = definition.ProjectSource is null
            ? definition.Description
            : (definition.Description.Trim() +
              "\n\n[P] Global project input: " +
              $"{StationProjectInputResolver.Describe(definition.ProjectSource)}. " +
              "This project value has priority even when a Canvas wire is attached.").Trim();
        if (hideReference)
        {
            description += "\n[DaltaLor:reference-preview=hidden]";
        }

        // Embeds the definition id in the description, which is how ApplyParameterSet and
        // ReconcileAutoInputUi recognise the parameter later.
        parameter.Description = ParameterIdentity.BuildDescription(
            description,
            definition.Id);
        // Preview visibility is changed only for parameters hidden now or tagged earlier. A
        // parameter that was tagged but is no longer hidden is shown again, while untagged ones
        // keep whatever preview setting the user chose.
        if (parameter is IGH_PreviewObject previewObject &&
            (hideReference || hideAudit))
        {
            previewObject.Hidden = hideReference;
        }
        parameter.Access = ParseAccess(definition.Access);
        parameter.Optional = definition.Optional;

        ApplyDefault(parameter, definition.Default);
    }

    private static GH_ParamAccess ParseAccess(string access)
    {
        return access.ToLowerInvariant() switch
        {
            "item" => GH_ParamAccess.item,
            "list" => GH_ParamAccess.list,
            "tree" => GH_ParamAccess.tree,
            _ => throw new StationFormatException($"Unknown parameter access '{access}'.")
        };
    }

    /// <summary>
    /// A default is written only for a non-null value on an unwired item parameter with no
    /// persistent data of its own, so values the user entered are never overwritten. When the JSON
    /// kind does not fit the parameter type, nothing is set.
    /// </summary>
    private static void ApplyDefault(IGH_Param parameter, JsonElement? defaultValue)
    {
        if (defaultValue is not JsonElement value ||
            parameter.SourceCount > 0 ||
            parameter.Access != GH_ParamAccess.item)
        {
            return;
        }

        switch (parameter)
        {
            case Param_Number number
                when number.PersistentDataCount == 0 &&
                     value.ValueKind == JsonValueKind.Number:
                number.SetPersistentData(new Grasshopper.Kernel.Types.GH_Number(value.GetDouble()));
                break;

            case Param_Integer integer
                when integer.PersistentDataCount == 0 &&
                     value.ValueKind == JsonValueKind.Number:
                integer.SetPersistentData(new Grasshopper.Kernel.Types.GH_Integer(value.GetInt32()));
                break;

            case Param_Boolean boolean
                when boolean.PersistentDataCount == 0 &&
                     value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                boolean.SetPersistentData(new Grasshopper.Kernel.Types.GH_Boolean(value.GetBoolean()));
                break;

            case Param_String text
                when text.PersistentDataCount == 0 &&
                     value.ValueKind == JsonValueKind.String:
                text.SetPersistentData(new Grasshopper.Kernel.Types.GH_String(value.GetString()));
                break;

            case Param_Point point
                when point.PersistentDataCount == 0 &&
                     TryReadPoint(value, out Point3d defaultPoint):
                point.SetPersistentData(new Grasshopper.Kernel.Types.GH_Point(defaultPoint));
                break;
        }
    }

    /// <summary>
    /// Accepts only a JSON array of exactly three numbers: [1, 2, 3] gives Point3d(1, 2, 3), while
    /// [1, 2] returns false and leaves the point Unset.
    /// </summary>
    private static bool TryReadPoint(JsonElement value, out Point3d point)
    {
        point = Point3d.Unset;
        if (value.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        JsonElement[] coords = value.EnumerateArray().ToArray();
        if (coords.Length != 3 || coords.Any(c => c.ValueKind != JsonValueKind.Number))
        {
            return false;
        }

        point = new Point3d(
            coords[0].GetDouble(),
            coords[1].GetDouble(),
            coords[2].GetDouble());
        return true;
    }

    /// <summary>
    /// An owned slider is reconfigured in place so that it keeps its wire. A slider is created only
    /// when the input has no other source, so a user's own wire is never displaced.
    /// </summary>
    private void EnsureSlider(
        GH_Document document,
        IGH_Param targetParam,
        StationAutoInputUiSpec spec)
    {
        if (TryGetOwnedSource(
                targetParam,
                spec.ParameterId,
                out GH_NumberSlider? existingSlider))
        {
            ConfigureSlider(existingSlider!, spec, BuildAutoUiMarker(spec.ParameterId));
            return;
        }

        if (targetParam.SourceCount > 0)
        {
            return;
        }

        GH_NumberSlider source = new();
        ConfigureSlider(source, spec, BuildAutoUiMarker(spec.ParameterId));
        AddAutoSource(document, targetParam, source, spec);
    }

    /// <summary>
    /// Works the same way as EnsureSlider, but for boolean toggles: an owned toggle is
    /// reconfigured, and a new one is added only to an unwired input.
    /// </summary>
    private void EnsureToggle(
        GH_Document document,
        IGH_Param targetParam,
        StationAutoInputUiSpec spec)
    {
        if (TryGetOwnedSource(
                targetParam,
                spec.ParameterId,
                out GH_BooleanToggle? existingToggle))
        {
            ConfigureToggle(existingToggle!, spec, BuildAutoUiMarker(spec.ParameterId));
            return;
        }

        if (targetParam.SourceCount > 0)
        {
            return;
        }

        GH_BooleanToggle source = new();
        ConfigureToggle(source, spec, BuildAutoUiMarker(spec.ParameterId));
        AddAutoSource(document, targetParam, source, spec);
    }
}
