/*
 * Compares an active parsed Station with a candidate replacement and produces an ordered list of
 * classified changes plus summary flags. The Compare overload that takes a FullStationCandidate
 * first checks that the candidate was built from the same active Markdown, using a SHA-256
 * fingerprint. Only after that check passes does it parse the candidate and pass it to the
 * ParsedStation overload. That overload checks Station identity, then appends changes in a fixed
 * order: definition fields, code, inputs and outputs, with each parameter's own fields and options
 * under it. Every helper appends to one shared list, and BuildResult derives the wire-breaking and
 * explicit-mapping flags from the impacts collected.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// Stateless: every method is static and each call builds its own change list, so separate calls
/// share no data.
/// </summary>
public static class FullStationCandidateDiffer
{
    /// <summary>
    /// Entry point for a serialized candidate, which records the SHA-256 of the Station text it was
    /// derived from.
    /// </summary>
    public static FullStationCandidateDiffResult Compare(ParsedStation active, FullStationCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(candidate);

        var activeFingerprint = FullStationCandidate.ComputeSourceSha256(active.Markdown);
        // The digest comparison ignores letter case, so uppercase and lowercase hex of the same
        // hash match. On a mismatch the result is not comparable and holds one Destructive change:
        // the before value is the current digest and the after value is the digest the candidate
        // expected.
        if (!activeFingerprint.Equals(candidate.ExpectedSourceSha256, StringComparison.OrdinalIgnoreCase))
        {
            return BuildResult(false, [new StationCandidateChange(
                StationCandidateChangeKind.SourceFingerprintMismatch,
                StationCandidateImpact.Destructive,
                "expectedSourceSha256",
                activeFingerprint,
                candidate.ExpectedSourceSha256,
                "The active Station changed after this full candidate was created.")]);
        }

        // Parsing waits until the fingerprint matches, so a stale candidate is reported without
        // being parsed.
        return Compare(active, candidate.Parse());
    }

    /// <summary>
    /// Diffs two parsed Stations field by field. Station ids are compared ignoring case, so 'Abc'
    /// and 'abc' count as the same Station.
    /// </summary>
    public static FullStationCandidateDiffResult Compare(ParsedStation active, ParsedStation candidate)
    {
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(candidate);

        var changes = new List<StationCandidateChange>();
        if (!active.Definition.StationId.Equals(candidate.Definition.StationId, StringComparison.OrdinalIgnoreCase))
        {
            changes.Add(new StationCandidateChange(
                StationCandidateChangeKind.StationIdentityChanged,
                StationCandidateImpact.Destructive,
                "stationId",
                active.Definition.StationId,
                candidate.Definition.StationId,
                "The candidate belongs to a different Station identity."));
            // An identity mismatch ends the diff here, so no field, code or parameter changes are
            // listed. The result is not comparable, which in BuildResult also forces
            // requiresExplicitMapping.
            return BuildResult(false, changes);
        }

        // The order of these calls fixes the order of the changes list: definition fields, then
        // code, then inputs, then outputs.
        CompareDefinition(active.Definition, candidate.Definition, changes);
        CompareCode(active.Code, candidate.Code, changes);
        CompareParameters(active.Definition.Inputs, candidate.Definition.Inputs, StationParameterDirection.Input, changes);
        CompareParameters(active.Definition.Outputs, candidate.Definition.Outputs, StationParameterDirection.Output, changes);
        return BuildResult(true, changes);
    }

    /// <summary>
    /// Summarizes the collected changes into the result, with hasChanges true whenever the list is
    /// non-empty. Example: a candidate that only edits code yields one Behavioral change, so
    /// hasChanges is true while wireBreaking and requiresExplicitMapping stay false.
    /// </summary>
    private static FullStationCandidateDiffResult BuildResult(bool isComparable, IReadOnlyList<StationCandidateChange> changes)
    {
        // A parameter removal is recorded as Destructive, not WireBreaking, so this kind check is
        // what makes a removal count as wire-breaking.
        var wireBreaking = changes.Any(change => change.Impact == StationCandidateImpact.WireBreaking ||
            change.Kind == StationCandidateChangeKind.ParameterRemoved);
        // A non-comparable result always requires mapping. Otherwise any WireBreaking, Destructive
        // or SecuritySensitive change does, while Informational, Additive and Behavioral changes
        // on their own do not.
        var requiresExplicitMapping = !isComparable || changes.Any(change =>
            change.Impact is StationCandidateImpact.WireBreaking or StationCandidateImpact.Destructive or StationCandidateImpact.SecuritySensitive);
        return new FullStationCandidateDiffResult(
            FullStationCandidateDiffResult.CurrentContractVersion,
            isComparable,
            changes.Count > 0,
            wireBreaking,
            requiresExplicitMapping,
            changes);
    }

    /// <summary>
    /// Compares top-level definition fields with one helper call each. The impact passed decides
    /// how a difference weighs in BuildResult: schema, execution, compute and trust edits are
    /// SecuritySensitive and so require explicit mapping, while file version, name, nickname,
    /// description and status edits are Informational.
    /// </summary>
    private static void CompareDefinition(
        StationDefinition active,
        StationDefinition candidate,
        ICollection<StationCandidateChange> changes)
    {
        // AddIfChanged without a comparer uses default equality, so string fields here compare
        // ordinally and case-only edits count. executionMode is the only field that passes an
        // ignore-case comparer.
        AddIfChanged(active.SchemaVersion, candidate.SchemaVersion, StationCandidateChangeKind.SchemaChanged, StationCandidateImpact.SecuritySensitive, "schemaVersion", "The Station schema version changed.", changes);
        AddIfChanged(active.FileVersion, candidate.FileVersion, StationCandidateChangeKind.MetadataChanged, StationCandidateImpact.Informational, "fileVersion", "The Station file version changed.", changes);
        AddIfChanged(active.Name, candidate.Name, StationCandidateChangeKind.MetadataChanged, StationCandidateImpact.Informational, "name", "The Station name changed.", changes);
        AddIfChanged(active.Nickname, candidate.Nickname, StationCandidateChangeKind.MetadataChanged, StationCandidateImpact.Informational, "nickname", "The Station nickname changed.", changes);
        AddIfChanged(active.Description, candidate.Description, StationCandidateChangeKind.MetadataChanged, StationCandidateImpact.Informational, "description", "The Station description changed.", changes);
        AddIfChanged(active.ExecutionMode, candidate.ExecutionMode, StationCandidateChangeKind.ExecutionChanged, StationCandidateImpact.SecuritySensitive, "executionMode", "The Station execution mode changed.", changes, StringComparer.OrdinalIgnoreCase);
        // Execution, compute and status are compared by their JsonSerializer text, so a difference
        // in any serialized member is reported. For these fields the before and after values are
        // that JSON text.
        AddSerializedIfChanged(active.Execution, candidate.Execution, StationCandidateChangeKind.ExecutionChanged, StationCandidateImpact.SecuritySensitive, "execution", "The Station execution settings changed.", changes);
        AddSerializedIfChanged(active.Compute, candidate.Compute, StationCandidateChangeKind.ExecutionChanged, StationCandidateImpact.SecuritySensitive, "compute", "The Station compute settings changed.", changes);
        AddIfChanged(active.TrustedLocalCode, candidate.TrustedLocalCode, StationCandidateChangeKind.TrustChanged, StationCandidateImpact.SecuritySensitive, "trustedLocalCode", "The trusted-local-code declaration changed.", changes);
        AddSerializedIfChanged(active.Status, candidate.Status, StationCandidateChangeKind.MetadataChanged, StationCandidateImpact.Informational, "status", "The Station status changed.", changes);
    }

    /// <summary>
    /// The code text is compared ordinally as a whole, so edits to whitespace or line endings also
    /// count as a Behavioral code change. The change carries SHA-256 digests of the two texts
    /// instead of the source itself.
    /// </summary>
    private static void CompareCode(string active, string candidate, ICollection<StationCandidateChange> changes)
    {
        if (active.Equals(candidate, StringComparison.Ordinal)) return;
        changes.Add(new StationCandidateChange(
            StationCandidateChangeKind.CodeChanged,
            StationCandidateImpact.Behavioral,
            "code",
            HashText(active),
            HashText(candidate),
            "The C# implementation changed."));
    }

    /// <summary>
    /// Diffs one parameter list, inputs or outputs, keyed by id while ignoring case. Ids must be
    /// unique within each list ignoring case, because ToDictionary throws ArgumentException on a
    /// duplicate key. Changes are appended in four passes: removals in active order, additions in
    /// candidate order, at most one reorder entry, then per-parameter field diffs.
    /// </summary>
    private static void CompareParameters(
        IReadOnlyList<StationParameterDefinition> active,
        IReadOnlyList<StationParameterDefinition> candidate,
        StationParameterDirection direction,
        ICollection<StationCandidateChange> changes)
    {
        // side becomes the path prefix of every change recorded here, giving paths such as
        // inputs.<id>.
        var side = direction == StationParameterDirection.Input ? "inputs" : "outputs";
        var activeById = active.ToDictionary(parameter => parameter.Id, StringComparer.OrdinalIgnoreCase);
        var candidateById = candidate.ToDictionary(parameter => parameter.Id, StringComparer.OrdinalIgnoreCase);

        // A removed parameter is Destructive, and BuildResult also counts the ParameterRemoved
        // kind as wire-breaking.
        foreach (var removed in active.Where(parameter => !candidateById.ContainsKey(parameter.Id)))
        {
            changes.Add(new StationCandidateChange(
                StationCandidateChangeKind.ParameterRemoved,
                StationCandidateImpact.Destructive,
                side + "." + removed.Id,
                DescribeParameter(removed),
                "<removed>",
                DirectionName(direction) + " '" + removed.Id + "' was removed; existing wires or saved values may be lost.",
                direction,
                removed.Id));
        }

        // An added parameter is Additive and does not by itself require explicit mapping.
        foreach (var added in candidate.Where(parameter => !activeById.ContainsKey(parameter.Id)))
        {
            changes.Add(new StationCandidateChange(
                StationCandidateChangeKind.ParameterAdded,
                StationCandidateImpact.Additive,
                side + "." + added.Id,
                "<missing>",
                DescribeParameter(added),
                DirectionName(direction) + " '" + added.Id + "' was added.",
                direction,
                added.Id));
        }

        // Order is checked only among ids present on both sides, so additions and removals alone
        // never count as a reorder. Example: active [a, b, c] and candidate [c, a, d] give b
        // removed, d added, and common orders [a, c] versus [c, a], so one WireBreaking reorder
        // change is also recorded.
        var commonActiveOrder = active.Where(parameter => candidateById.ContainsKey(parameter.Id)).Select(parameter => parameter.Id).ToArray();
        var commonCandidateOrder = candidate.Where(parameter => activeById.ContainsKey(parameter.Id)).Select(parameter => parameter.Id).ToArray();
        if (!commonActiveOrder.SequenceEqual(commonCandidateOrder, StringComparer.OrdinalIgnoreCase))
        {
            // The reorder entry covers the whole list, so its path is just the side and its
            // parameter id is empty.
            changes.Add(new StationCandidateChange(
                StationCandidateChangeKind.ParameterReordered,
                StationCandidateImpact.WireBreaking,
                side,
                string.Join(", ", commonActiveOrder),
                string.Join(", ", commonCandidateOrder),
                "The relative order of existing " + side + " changed; host reconstruction must preserve wires explicitly.",
                direction,
                ""));
        }

        // Field diffs run in active order and pair each parameter with its candidate by id. A
        // renamed id therefore appears as one removal plus one addition, never as a field change.
        foreach (var activeParameter in active.Where(parameter => candidateById.ContainsKey(parameter.Id)))
        {
            CompareParameter(activeParameter, candidateById[activeParameter.Id], side, direction, changes);
        }
    }

    /// <summary>
    /// Compares every field of one matched parameter under the path side.&lt;id&gt;. The path and
    /// the parameter id come from the active side, and ids were matched ignoring case, so a
    /// case-only id change is not reported. Type and access are WireBreaking, optionality, default,
    /// constraints, UI hint, dependencies, project source and display are Behavioral, and the
    /// naming and labeling fields are Informational.
    /// </summary>
    private static void CompareParameter(
        StationParameterDefinition active,
        StationParameterDefinition candidate,
        string side,
        StationParameterDirection direction,
        ICollection<StationCandidateChange> changes)
    {
        var path = side + "." + active.Id;

        AddParameterStringChange(active.Name, candidate.Name, StationCandidateChangeKind.MetadataChanged, StationCandidateImpact.Informational, path + ".name", "Parameter name changed.", direction, active.Id, changes);
        AddParameterStringChange(active.Nickname, candidate.Nickname, StationCandidateChangeKind.MetadataChanged, StationCandidateImpact.Informational, path + ".nickname", "Parameter nickname changed.", direction, active.Id, changes);
        AddParameterStringChange(active.Description, candidate.Description, StationCandidateChangeKind.MetadataChanged, StationCandidateImpact.Informational, path + ".description", "Parameter description changed.", direction, active.Id, changes);
        // Type and access compare ignoring case, so only a real change in text, not a change in
        // capitalization, breaks wires.
        AddParameterStringChange(active.Type, candidate.Type, StationCandidateChangeKind.ParameterTypeChanged, StationCandidateImpact.WireBreaking, path + ".type", "Parameter type changed; existing wires may be incompatible.", direction, active.Id, changes, StringComparer.OrdinalIgnoreCase);
        AddParameterStringChange(active.Access, candidate.Access, StationCandidateChangeKind.ParameterAccessChanged, StationCandidateImpact.WireBreaking, path + ".access", "Parameter item/list/tree access changed; existing wires may be incompatible.", direction, active.Id, changes, StringComparer.OrdinalIgnoreCase);
        AddParameterValueChange(active.Optional, candidate.Optional, StationCandidateChangeKind.ParameterOptionalityChanged, StationCandidateImpact.Behavioral, path + ".optional", "Parameter optionality changed.", direction, active.Id, changes);
        AddParameterJsonChange(active.Default, candidate.Default, StationCandidateChangeKind.ParameterDefaultChanged, StationCandidateImpact.Behavioral, path + ".default", "Parameter default changed.", direction, active.Id, changes);
        AddParameterStringChange(active.SemanticLabel, candidate.SemanticLabel, StationCandidateChangeKind.MetadataChanged, StationCandidateImpact.Informational, path + ".semanticLabel", "Parameter semantic label changed.", direction, active.Id, changes);
        AddParameterStringChange(active.Unit, candidate.Unit, StationCandidateChangeKind.MetadataChanged, StationCandidateImpact.Informational, path + ".unit", "Parameter unit changed.", direction, active.Id, changes);
        AddParameterJsonChange(active.Min, candidate.Min, StationCandidateChangeKind.ParameterConstraintChanged, StationCandidateImpact.Behavioral, path + ".min", "Parameter minimum changed.", direction, active.Id, changes);
        AddParameterJsonChange(active.Max, candidate.Max, StationCandidateChangeKind.ParameterConstraintChanged, StationCandidateImpact.Behavioral, path + ".max", "Parameter maximum changed.", direction, active.Id, changes);
        AddParameterJsonChange(active.Step, candidate.Step, StationCandidateChangeKind.ParameterConstraintChanged, StationCandidateImpact.Behavioral, path + ".step", "Parameter step changed.", direction, active.Id, changes);
        // Tags and dependsOn are compared as unordered collections through AddParameterSetChange.
        AddParameterSetChange(active.Tags, candidate.Tags, StationCandidateChangeKind.MetadataChanged, StationCandidateImpact.Informational, path + ".tags", "Parameter tags changed.", direction, active.Id, changes);
        AddParameterStringChange(active.UiHint, candidate.UiHint, StationCandidateChangeKind.ParameterUiChanged, StationCandidateImpact.Behavioral, path + ".uiHint", "Parameter UI hint changed.", direction, active.Id, changes, StringComparer.OrdinalIgnoreCase);
        AddParameterSetChange(active.DependsOn, candidate.DependsOn, StationCandidateChangeKind.ParameterDependencyChanged, StationCandidateImpact.Behavioral, path + ".dependsOn", "Parameter dependencies changed.", direction, active.Id, changes);
        AddParameterSerializedChange(active.ProjectSource, candidate.ProjectSource, StationCandidateChangeKind.ParameterProjectSourceChanged, StationCandidateImpact.Behavioral, path + ".projectSource", "Parameter project source changed.", direction, active.Id, changes);

        CompareOptions(active.Options, candidate.Options, path, direction, active.Id, changes);

        AddParameterSerializedChange(active.Display, candidate.Display, StationCandidateChangeKind.ParameterUiChanged, StationCandidateImpact.Behavioral, path + ".display", "Output display/bake style changed.", direction, active.Id, changes);
    }

    /// <summary>
    /// Follows the same passes as CompareParameters for one parameter's options, but weighs them
    /// differently. Removals and value changes are Destructive because a saved selection points at
    /// an option, additions are Additive, a reorder is only Behavioral and a label edit is
    /// Informational. Option ids must also be unique ignoring case, or ToDictionary throws.
    /// </summary>
    private static void CompareOptions(
        IReadOnlyList<StationParameterOptionDefinition> active,
        IReadOnlyList<StationParameterOptionDefinition> candidate,
        string parameterPath,
        StationParameterDirection direction,
        string parameterId,
        ICollection<StationCandidateChange> changes)
    {
        var activeById = active.ToDictionary(option => option.Id, StringComparer.OrdinalIgnoreCase);
        var candidateById = candidate.ToDictionary(option => option.Id, StringComparer.OrdinalIgnoreCase);

        foreach (var removed in active.Where(option => !candidateById.ContainsKey(option.Id)))
        {
            changes.Add(new StationCandidateChange(StationCandidateChangeKind.OptionRemoved, StationCandidateImpact.Destructive, parameterPath + ".options." + removed.Id, DescribeOption(removed), "<removed>", "Option '" + removed.Id + "' was removed; a saved selection may no longer resolve.", direction, parameterId));
        }

        foreach (var added in candidate.Where(option => !activeById.ContainsKey(option.Id)))
        {
            changes.Add(new StationCandidateChange(StationCandidateChangeKind.OptionAdded, StationCandidateImpact.Additive, parameterPath + ".options." + added.Id, "<missing>", DescribeOption(added), "Option '" + added.Id + "' was added.", direction, parameterId));
        }

        // As with parameters, only ids present on both sides are checked for order.
        var commonActiveOrder = active.Where(option => candidateById.ContainsKey(option.Id)).Select(option => option.Id).ToArray();
        var commonCandidateOrder = candidate.Where(option => activeById.ContainsKey(option.Id)).Select(option => option.Id).ToArray();
        if (!commonActiveOrder.SequenceEqual(commonCandidateOrder, StringComparer.OrdinalIgnoreCase))
        {
            changes.Add(new StationCandidateChange(StationCandidateChangeKind.OptionReordered, StationCandidateImpact.Behavioral, parameterPath + ".options", string.Join(", ", commonActiveOrder), string.Join(", ", commonCandidateOrder), "The relative order of existing options changed.", direction, parameterId));
        }

        foreach (var activeOption in active.Where(option => candidateById.ContainsKey(option.Id)))
        {
            var candidateOption = candidateById[activeOption.Id];
            // Labels compare ordinally, so a case-only edit counts as a change.
            if (!activeOption.Label.Equals(candidateOption.Label, StringComparison.Ordinal))
            {
                changes.Add(new StationCandidateChange(StationCandidateChangeKind.OptionChanged, StationCandidateImpact.Informational, parameterPath + ".options." + activeOption.Id + ".label", activeOption.Label, candidateOption.Label, "Option '" + activeOption.Id + "' label changed.", direction, parameterId));
            }
            // Values compare semantically through JsonEquals, so 2 and 2.0 are equal and the order
            // of object properties does not matter.
            if (!JsonEquals(activeOption.Value, candidateOption.Value))
            {
                changes.Add(new StationCandidateChange(StationCandidateChangeKind.OptionChanged, StationCandidateImpact.Destructive, parameterPath + ".options." + activeOption.Id + ".value", RenderJson(activeOption.Value), RenderJson(candidateOption.Value), "Option '" + activeOption.Id + "' value changed; a saved selection may change meaning.", direction, parameterId));
            }
        }
    }

    /// <summary>
    /// Compares two strings, ordinally unless a comparer is given. StringComparer treats two nulls
    /// as equal and null versus an empty string as different.
    /// </summary>
    private static void AddParameterStringChange(
        string active,
        string candidate,
        StationCandidateChangeKind kind,
        StationCandidateImpact impact,
        string path,
        string message,
        StationParameterDirection direction,
        string parameterId,
        ICollection<StationCandidateChange> changes,
        StringComparer? comparer = null)
    {
        comparer ??= StringComparer.Ordinal;
        if (comparer.Equals(active, candidate)) return;
        changes.Add(new StationCandidateChange(kind, impact, path, active, candidate, message, direction, parameterId));
    }

    /// <summary>
    /// Uses the type's default equality and records the ToString text of each value, with null
    /// rendered as an empty string.
    /// </summary>
    private static void AddParameterValueChange<T>(
        T active,
        T candidate,
        StationCandidateChangeKind kind,
        StationCandidateImpact impact,
        string path,
        string message,
        StationParameterDirection direction,
        string parameterId,
        ICollection<StationCandidateChange> changes)
    {
        if (EqualityComparer<T>.Default.Equals(active, candidate)) return;
        changes.Add(new StationCandidateChange(kind, impact, path, active?.ToString() ?? string.Empty, candidate?.ToString() ?? string.Empty, message, direction, parameterId));
    }

    /// <summary>
    /// Compares optional JSON values semantically and records their raw JSON text, or
    /// '&lt;unset&gt;' when a value is absent.
    /// </summary>
    private static void AddParameterJsonChange(
        JsonElement? active,
        JsonElement? candidate,
        StationCandidateChangeKind kind,
        StationCandidateImpact impact,
        string path,
        string message,
        StationParameterDirection direction,
        string parameterId,
        ICollection<StationCandidateChange> changes)
    {
        if (JsonEquals(active, candidate)) return;
        changes.Add(new StationCandidateChange(kind, impact, path, RenderJson(active), RenderJson(candidate), message, direction, parameterId));
    }

    /// <summary>
    /// Treats both sequences as multisets that ignore case: each side is sorted and then compared
    /// ignoring case, so order and casing do not matter but repeated entries do. Example: [Beta,
    /// alpha] and [ALPHA, beta] sort to [alpha, Beta] and [ALPHA, beta] and are equal, while [a, a]
    /// versus [a] differs. The change records the sorted lists joined with ', '.
    /// </summary>
    private static void AddParameterSetChange(
        IEnumerable<string> active,
        IEnumerable<string> candidate,
        StationCandidateChangeKind kind,
        StationCandidateImpact impact,
        string path,
        string message,
        StationParameterDirection direction,
        string parameterId,
        ICollection<StationCandidateChange> changes)
    {
        var activeSet = active.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
        var candidateSet = candidate.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
        if (activeSet.SequenceEqual(candidateSet, StringComparer.OrdinalIgnoreCase)) return;
        changes.Add(new StationCandidateChange(kind, impact, path, string.Join(", ", activeSet), string.Join(", ", candidateSet), message, direction, parameterId));
    }

    /// <summary>
    /// Uses the same serialize-and-compare approach as AddSerializedIfChanged, but also attaches
    /// the parameter direction and id.
    /// </summary>
    private static void AddParameterSerializedChange<T>(
        T active,
        T candidate,
        StationCandidateChangeKind kind,
        StationCandidateImpact impact,
        string path,
        string message,
        StationParameterDirection direction,
        string parameterId,
        ICollection<StationCandidateChange> changes)
    {
        var activeJson = JsonSerializer.Serialize(active);
        var candidateJson = JsonSerializer.Serialize(candidate);
        if (activeJson.Equals(candidateJson, StringComparison.Ordinal)) return;
        changes.Add(new StationCandidateChange(kind, impact, path, activeJson, candidateJson, message, direction, parameterId));
    }

    /// <summary>
    /// Top-level counterpart of AddParameterValueChange, so changes recorded here carry no
    /// direction or parameter id. A comparer passed by the caller replaces default equality.
    /// </summary>
    private static void AddIfChanged<T>(
        T active,
        T candidate,
        StationCandidateChangeKind kind,
        StationCandidateImpact impact,
        string path,
        string message,
        ICollection<StationCandidateChange> changes,
        IEqualityComparer<T>? comparer = null)
    {
        comparer ??= EqualityComparer<T>.Default;
        if (comparer.Equals(active, candidate)) return;
        changes.Add(new StationCandidateChange(kind, impact, path, active?.ToString() ?? string.Empty, candidate?.ToString() ?? string.Empty, message));
    }

    /// <summary>
    /// Serializes both values with default JsonSerializer options and compares the text ordinally.
    /// A null value serializes to null, so null versus a set value is reported.
    /// </summary>
    private static void AddSerializedIfChanged<T>(
        T active,
        T candidate,
        StationCandidateChangeKind kind,
        StationCandidateImpact impact,
        string path,
        string message,
        ICollection<StationCandidateChange> changes)
    {
        var activeJson = JsonSerializer.Serialize(active);
        var candidateJson = JsonSerializer.Serialize(candidate);
        if (activeJson.Equals(candidateJson, StringComparison.Ordinal)) return;
        changes.Add(new StationCandidateChange(kind, impact, path, activeJson, candidateJson, message));
    }

    /// <summary>
    /// An absent value equals only another absent value. An absent value and an explicit JSON null
    /// are therefore unequal, and they render as '&lt;unset&gt;' and 'null'.
    /// </summary>
    private static bool JsonEquals(JsonElement? active, JsonElement? candidate)
    {
        if (!active.HasValue || !candidate.HasValue) return !active.HasValue && !candidate.HasValue;
        return JsonEquals(active.Value, candidate.Value);
    }

    /// <summary>
    /// Structural comparison in which the value kinds must match first, so the string "1" never
    /// equals the number 1. Arrays compare element by element in order. Strings compare their
    /// decoded text ordinally, so two escapings of the same characters are equal. Null and
    /// undefined values are equal by kind alone.
    /// </summary>
    private static bool JsonEquals(JsonElement active, JsonElement candidate)
    {
        if (active.ValueKind != candidate.ValueKind) return false;
        return active.ValueKind switch
        {
            JsonValueKind.Object => JsonObjectEquals(active, candidate),
            JsonValueKind.Array => active.EnumerateArray().SequenceEqual(candidate.EnumerateArray(), JsonElementSemanticComparer.Instance),
            JsonValueKind.String => string.Equals(active.GetString(), candidate.GetString(), StringComparison.Ordinal),
            JsonValueKind.Number => JsonNumberEquals(active, candidate),
            JsonValueKind.True or JsonValueKind.False => active.GetBoolean() == candidate.GetBoolean(),
            JsonValueKind.Null or JsonValueKind.Undefined => true,
            _ => active.GetRawText().Equals(candidate.GetRawText(), StringComparison.Ordinal),
        };
    }

    /// <summary>
    /// Property order is ignored and names compare ordinally. Equal counts, plus every left name
    /// found in right with an equal value, mean the two name sets are identical. An object that
    /// repeats a property name makes ToDictionary throw ArgumentException.
    /// </summary>
    private static bool JsonObjectEquals(JsonElement active, JsonElement candidate)
    {
        var left = active.EnumerateObject().ToDictionary(property => property.Name, property => property.Value, StringComparer.Ordinal);
        var right = candidate.EnumerateObject().ToDictionary(property => property.Name, property => property.Value, StringComparer.Ordinal);
        return left.Count == right.Count && left.All(entry => right.TryGetValue(entry.Key, out var other) && JsonEquals(entry.Value, other));
    }

    /// <summary>
    /// Numbers compare by decimal value, so 1 and 1.00 are equal. If either number does not fit in
    /// decimal, for example 1e400, the raw JSON text is compared exactly instead.
    /// </summary>
    private static bool JsonNumberEquals(JsonElement active, JsonElement candidate)
    {
        if (active.TryGetDecimal(out var leftDecimal) && candidate.TryGetDecimal(out var rightDecimal))
        {
            return leftDecimal == rightDecimal;
        }
        return active.GetRawText().Equals(candidate.GetRawText(), StringComparison.Ordinal);
    }

    /// <summary>
    /// A missing value renders as '&lt;unset&gt;', so it stays distinct from an explicit JSON null,
    /// which renders as 'null'.
    /// </summary>
    private static string RenderJson(JsonElement? value) => value?.GetRawText() ?? "<unset>";

    /// <summary>
    /// Summarizes a parameter as id:type/access for removal and addition entries.
    /// </summary>
    private static string DescribeParameter(StationParameterDefinition parameter) => $"{parameter.Id}:{parameter.Type}/{parameter.Access}";

    /// <summary>
    /// Summarizes an option as id=value, where the value is raw JSON or '&lt;unset&gt;'.
    /// </summary>
    private static string DescribeOption(StationParameterOptionDefinition option) => option.Id + "=" + RenderJson(option.Value);

    private static string DirectionName(StationParameterDirection direction) => direction == StationParameterDirection.Input ? "Input" : "Output";

    /// <summary>
    /// Produces 'sha256:' followed by the lowercase hex SHA-256 of the text's UTF-8 bytes.
    /// </summary>
    private static string HashText(string value) => "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Wraps the semantic JsonEquals as an IEqualityComparer so that array comparison can recurse
    /// through SequenceEqual element by element. Instance is one shared comparer that holds no
    /// state.
    /// </summary>
    private sealed class JsonElementSemanticComparer : IEqualityComparer<JsonElement>
    {
        public static JsonElementSemanticComparer Instance { get; } = new();

        public bool Equals(JsonElement x, JsonElement y) => JsonEquals(x, y);

        public int GetHashCode(JsonElement obj) => obj.GetRawText().GetHashCode(StringComparison.Ordinal);
    }
}
