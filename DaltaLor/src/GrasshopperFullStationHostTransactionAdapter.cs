/*
 * Wraps one Grasshopper component as a transactional host: it adds, removes, replaces, reorders
 * and edits the component's station parameters while keeping per-direction definition lists in
 * step with the live parameter lists. A caller must first capture a rollback state, then open a
 * transaction, apply edits, and either commit or roll back. Commit captures an "after" state and
 * records an undo event holding both states, so Grasshopper undo and redo replay either one
 * through RestoreState. Restoration rebuilds parameter registration, order, serialized payloads,
 * wires and owned auto-UI objects from the captured state, and every step checks that the
 * component still lives in the document it was bound to.
 */
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Undo;
using GH_IO.Serialization;
using DaltaLor.Core;

namespace DaltaLor;

internal class GrasshopperFullStationHostTransactionAdapter
    : IFullStationHostTransactionAdapter
{
    /// <summary>
    /// Owned auto-UI objects are found by a description prefix built from this text, the
    /// component's instance GUID in "D" format and a trailing colon.
    /// </summary>
    private const string AutoUiMarkerPrefix = "DaltaLor auto-ui:";

    private readonly GH_Component _component;
    private readonly GH_Document _document;
    /// <summary>
    /// Every fingerprint passed to CaptureRollbackState and CaptureSnapshot must match this value,
    /// compared case-insensitively.
    /// </summary>
    private readonly string _boundSourceFingerprint;
    /// <summary>
    /// Working copies of the station definitions, made with ToList so edits here leave the active
    /// station's own lists alone; they are mutated in place and restored on rollback or undo.
    /// </summary>
    private readonly List<StationParameterDefinition> _inputDefinitions;
    private readonly List<StationParameterDefinition> _outputDefinitions;
    /// <summary>
    /// Optional callback run after an undo (with false) or a redo (with true) has restored state.
    /// </summary>
    private readonly Action<bool> _undoRedoCompleted;

    /// <summary>
    /// Set by CaptureRollbackState and required before BeginTransaction; commit and rollback both
    /// clear it, so each transaction needs a fresh capture.
    /// </summary>
    private GrasshopperFullStationHostRollbackState? _capturedRollback;
    private string? _transactionName;
    private bool _transactionOpen;
    /// <summary>
    /// Set by SetReloadDefinitions and reset by BeginTransaction; when set, CommitTransaction skips
    /// its extra parameter-change notification.
    /// </summary>
    private bool _reloadDefinitionsApplied;

    internal GrasshopperFullStationHostTransactionAdapter(
        GH_Component component,
        ParsedStation activeStation,
        string sourceFingerprint,
        Action<bool>? undoRedoCompleted = null)
    {
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(activeStation);
        // The document is fixed here, and later operations compare it by reference with the
        // component's current document to detect a move to another document.
        _document = component.OnPingDocument()
            ?? throw new InvalidOperationException(
                "The isolated transaction adapter requires a loaded Grasshopper document.");
        _component = component;
        _boundSourceFingerprint = sourceFingerprint;
        _inputDefinitions = activeStation.Definition.Inputs.ToList();
        _outputDefinitions = activeStation.Definition.Outputs.ToList();
        _undoRedoCompleted = undoRedoCompleted;
        // The result is discarded, so only the call's side effects matter here, including any
        // exception it throws.
        _ = GrasshopperFullStationHostSnapshotCapture.Capture(
            component,
            activeStation,
            sourceFingerprint);
    }

    public IFullStationHostRollbackState CaptureRollbackState(string sourceFingerprint)
    {
        RequireBoundSource(sourceFingerprint);
        // Capturing while a transaction is open would make the mid-edit state the rollback target,
        // so this is refused.
        if (_transactionOpen)
        {
            throw new InvalidOperationException(
                "Rollback state cannot be captured during an open transaction.");
        }

        _capturedRollback = CaptureState(sourceFingerprint);
        return _capturedRollback;
    }

    /// <summary>
    /// Replaces both definition lists wholesale, in place, during an open transaction. Setting the
    /// flag stops CommitTransaction from notifying again.
    /// </summary>
    internal void SetReloadDefinitions(StationDefinition definition)
    {
        RequireOpenTransaction();
        _inputDefinitions.Clear();
        _inputDefinitions.AddRange(definition.Inputs);
        _outputDefinitions.Clear();
        _outputDefinitions.AddRange(definition.Outputs);
        _reloadDefinitionsApplied = true;
    }

    public FullStationHostSnapshot CaptureSnapshot(string sourceFingerprint)
    {
        RequireBoundSource(sourceFingerprint);
        // Builds the snapshot from the live component and the current working definitions, so it
        // reflects any uncommitted edits.
        return GrasshopperFullStationHostSnapshotCapture.CaptureCurrent(
            _component,
            _inputDefinitions,
            _outputDefinitions,
            sourceFingerprint).Snapshot;
    }

    public void BeginTransaction(string transactionName)
    {
        if (_transactionOpen)
        {
            throw new InvalidOperationException(
                "An isolated Grasshopper transaction is already open.");
        }
        if (_capturedRollback is null)
        {
            throw new InvalidOperationException(
                "A complete rollback state must be captured before beginning.");
        }
        // Guards against the component having been moved to another document since the adapter was
        // bound.
        if (!ReferenceEquals(_component.OnPingDocument(), _document))
        {
            throw new InvalidOperationException(
                "The Grasshopper document changed after rollback capture.");
        }
        if (string.IsNullOrWhiteSpace(transactionName))
        {
            throw new ArgumentException("Transaction name is required.", nameof(transactionName));
        }

        _transactionName = transactionName;
        _transactionOpen = true;
        // Each transaction starts without reload definitions applied, whatever the previous
        // transaction did.
        _reloadDefinitionsApplied = false;
    }

    /// <summary>
    /// Edits the existing host parameter in place, so its object identity and wires survive. Only
    /// name, nickname, description, access, optional flag and default change. It sends no change
    /// notification itself; the commit does that unless reload definitions were applied.
    /// </summary>
    public void UpdateExisting(
        StationParameterDirection direction,
        string parameterId,
        string expectedHostInstanceId,
        StationParameterDefinition candidateDefinition)
    {
        RequireOpenTransaction();
        IGH_Param parameter = RequireParameter(direction, parameterId, expectedHostInstanceId);
        StationParameterDefinition current = RequireDefinition(direction, parameterId);
        // Type and access must match the current definition, ignoring case, because a different
        // type would need a different IGH_Param class; Replace covers that case.
        if (!current.Type.Equals(candidateDefinition.Type, StringComparison.OrdinalIgnoreCase) ||
            !current.Access.Equals(candidateDefinition.Access, StringComparison.OrdinalIgnoreCase))
        {
            throw new StationFormatException(
                $"Type/access replacement remains blocked for '{direction}.{parameterId}'.");
        }

        UpdateParameter(parameter, candidateDefinition);
        ReplaceDefinition(direction, candidateDefinition);
    }

    public void Add(
        StationParameterDirection direction,
        StationParameterDefinition candidateDefinition,
        int targetIndex)
    {
        RequireOpenTransaction();
        var definitions = Definitions(direction);
        // Unlike MoveExisting, targetIndex may equal Count, which appends; with 2 definitions the
        // valid range is 0 to 2.
        if (targetIndex < 0 || targetIndex > definitions.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(targetIndex));
        }
        // Ids are unique per direction, ignoring case, so adding "Width" fails when "width"
        // already exists.
        if (definitions.Any(definition => definition.Id.Equals(
            candidateDefinition.Id,
            StringComparison.OrdinalIgnoreCase)))
        {
            throw new StationFormatException(
                $"Parameter '{direction}.{candidateDefinition.Id}' already exists.");
        }

        // The parameter is configured before registration, so the host never holds one without its
        // id-bearing description.
        IGH_Param parameter = CreateParameter(candidateDefinition);
        UpdateParameter(parameter, candidateDefinition);
        Register(direction, parameter, targetIndex);
        definitions.Insert(targetIndex, candidateDefinition);
        NotifyParameterChange();
    }

    public void Remove(
        StationParameterDirection direction,
        string parameterId,
        string expectedHostInstanceId)
    {
        RequireOpenTransaction();
        IGH_Param parameter = RequireParameter(direction, parameterId, expectedHostInstanceId);
        List<StationParameterDefinition> definitions = Definitions(direction);
        // Single throws if the live parameter exists but no definition, or more than one, carries
        // its id.
        StationParameterDefinition current = definitions.Single(candidate =>
            candidate.Id.Equals(parameterId, StringComparison.OrdinalIgnoreCase));
        Unregister(direction, parameter);
        _ = definitions.Remove(current);
        NotifyParameterChange();
    }

    /// <summary>
    /// Swaps the live parameter for a newly created one, allowing a type or access change, and
    /// moves it to targetIndex. The original's wires are not carried over to the replacement.
    /// </summary>
    public void Replace(
        StationParameterDirection direction,
        string parameterId,
        string expectedHostInstanceId,
        StationParameterDefinition candidateDefinition,
        int targetIndex)
    {
        RequireOpenTransaction();
        IGH_Param original = RequireParameter(direction, parameterId, expectedHostInstanceId);
        List<StationParameterDefinition> definitions = Definitions(direction);
        StationParameterDefinition currentDefinition = definitions.Single(candidate =>
            candidate.Id.Equals(parameterId, StringComparison.OrdinalIgnoreCase));
        int currentIndex = definitions.IndexOf(currentDefinition);
        // Checked against the count before removal, so targetIndex may equal the current count.
        if (targetIndex < 0 || targetIndex > definitions.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(targetIndex));
        }

        Unregister(direction, original);
        definitions.RemoveAt(currentIndex);
        IGH_Param replacement = CreateParameter(candidateDefinition);
        UpdateParameter(replacement, candidateDefinition);
        // The clamp covers the list having shrunk by one: with 3 definitions, targetIndex 3 passes
        // the check, the count drops to 2 after removal, and Min(3, 2) = 2 appends the
        // replacement.
        int index = Math.Min(targetIndex, definitions.Count);
        Register(direction, replacement, index);
        definitions.Insert(index, candidateDefinition);
        NotifyParameterChange();
    }

    public void MoveExisting(
        StationParameterDirection direction,
        string parameterId,
        string expectedHostInstanceId,
        int targetIndex)
    {
        RequireOpenTransaction();
        IGH_Param parameter = RequireParameter(direction, parameterId, expectedHostInstanceId);
        List<StationParameterDefinition> definitions = Definitions(direction);
        // Only existing slots are valid targets, so with 3 definitions targetIndex must be 0 to 2.
        if (targetIndex < 0 || targetIndex >= definitions.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(targetIndex));
        }

        List<IGH_Param> hostParameters = HostParameters(direction);
        int currentIndex = hostParameters.IndexOf(parameter);
        if (currentIndex < 0)
        {
            throw new InvalidOperationException($"Parameter '{direction}.{parameterId}' left the host.");
        }
        // The host list is reordered directly by removing and reinserting the same object, so the
        // parameter stays registered and keeps its wires.
        hostParameters.RemoveAt(currentIndex);
        hostParameters.Insert(targetIndex, parameter);

        StationParameterDefinition definition = definitions.Single(candidate =>
            candidate.Id.Equals(parameterId, StringComparison.OrdinalIgnoreCase));
        _ = definitions.Remove(definition);
        definitions.Insert(targetIndex, definition);
        NotifyParameterChange();
    }

    /// <summary>
    /// The "after" state is captured before notification and undo recording, so redo restores
    /// exactly the edited layout. The transaction is closed only once Grasshopper accepts the undo
    /// record; if any step throws, it stays open and the captured rollback remains usable.
    /// </summary>
    public void CommitTransaction()
    {
        RequireOpenTransaction();
        GrasshopperFullStationHostRollbackState before = _capturedRollback
            ?? throw new InvalidOperationException("The original rollback state is missing at commit.");
        GrasshopperFullStationHostRollbackState after = CaptureState(_boundSourceFingerprint);
        string transactionName = _transactionName
            ?? throw new InvalidOperationException("The transaction name is missing at commit.");
        if (!_reloadDefinitionsApplied)
        {
            NotifyParameterChange();
        }

        Guid undoId = _document.UndoUtil.RecordEvent(
            transactionName,
            new GrasshopperFullStationHostStateUndoAction(this, before, after));
        // An empty Guid is treated as Grasshopper declining the undo record. Throwing here leaves
        // the transaction open so the caller can still roll back.
        if (undoId == Guid.Empty)
        {
            throw new InvalidOperationException("Grasshopper refused to record the exact host transaction undo.");
        }
        _transactionOpen = false;
        _capturedRollback = null;
        _transactionName = null;
    }

    /// <summary>
    /// Accepts only the exact object returned by CaptureRollbackState for the pending transaction,
    /// compared by reference; a state from another adapter or an older capture is rejected. It does
    /// not itself require BeginTransaction to have run.
    /// </summary>
    public void RollbackTransaction(IFullStationHostRollbackState rollbackState)
    {
        if (rollbackState is not GrasshopperFullStationHostRollbackState state
            || !ReferenceEquals(state, _capturedRollback))
        {
            throw new InvalidOperationException(
                "The rollback state does not belong to this exact isolated transaction.");
        }
        if (!ReferenceEquals(_component.OnPingDocument(), _document))
        {
            throw new InvalidOperationException(
                "The Grasshopper document changed before rollback.");
        }

        RestoreState(state);
        _transactionOpen = false;
        _capturedRollback = null;
        _transactionName = null;
    }

    /// <summary>
    /// Combines the snapshot capture with live references to each station parameter, its input
    /// sources and its recipients, plus serialized copies of the owned auto-UI objects and the
    /// current definitions.
    /// </summary>
    private GrasshopperFullStationHostRollbackState CaptureState(string sourceFingerprint)
    {
        GrasshopperFullStationHostCapture capture =
            GrasshopperFullStationHostSnapshotCapture.CaptureCurrent(
                _component,
                _inputDefinitions,
                _outputDefinitions,
                sourceFingerprint);
        GrasshopperFullStationParameterRollback[] parameters = capture.Snapshot.Parameters
            .Select(snapshot =>
            {
                // Resolving each snapshot entry against the live host also confirms that its
                // instance id still matches, so the captured references are the objects being
                // edited.
                IGH_Param parameter = RequireParameter(
                    snapshot.Direction,
                    snapshot.ParameterId,
                    snapshot.HostInstanceId);
                return new GrasshopperFullStationParameterRollback(
                    snapshot.Direction,
                    snapshot.ParameterId,
                    snapshot.Index,
                    parameter,
                    [.. parameter.Sources],
                    [.. parameter.Recipients.Select(recipient => new GrasshopperFullStationWireTarget(
                        recipient,
                        Math.Max(0, recipient.Sources.IndexOf(parameter))))]);
            })
            .ToArray();
        IReadOnlyList<GrasshopperFullStationOwnedObjectRollback> ownedAutoUiObjects =
            CaptureOwnedAutoUiObjects();
        return new GrasshopperFullStationHostRollbackState(
            capture,
            parameters,
            ownedAutoUiObjects,
            _inputDefinitions,
            _outputDefinitions);
    }

    /// <summary>
    /// The order matters. All station wires are cut first, so re-adding them later cannot duplicate
    /// links. Added parameters are then removed before the originals are re-registered and
    /// reordered. Payloads are read next, and wires are rebuilt last, from live references, because
    /// reading a payload clears the connections. Definitions and notification come after the host
    /// is consistent.
    /// </summary>
    private void RestoreState(GrasshopperFullStationHostRollbackState state)
    {
        if (!ReferenceEquals(_component.OnPingDocument(), _document))
        {
            throw new InvalidOperationException(
                "The Grasshopper document changed before state restoration.");
        }

        DisconnectCurrentStationParameters();
        RestoreOwnedAutoUiObjects(state);
        RemoveAddedParameters(state);
        RestoreOriginalParameters(state);
        RestorePayloads(state);
        RestoreWires(state);
        RestoreDefinitions(state);
        NotifyParameterChange();
    }

    private IReadOnlyList<GrasshopperFullStationOwnedObjectRollback> CaptureOwnedAutoUiObjects()
    {
        // For example, with an instance GUID g, the marker is the prefix text followed by g in "D"
        // format and a colon; a description matches only if it starts with this, compared
        // ordinally.
        string marker = $"{AutoUiMarkerPrefix}{_component.InstanceGuid:D}:";
        return _document.Objects
            .Where(candidate => (candidate.Description ?? string.Empty)
                .StartsWith(marker, StringComparison.Ordinal))
            .Select(candidate => new GrasshopperFullStationOwnedObjectRollback(
                candidate,
                SerializeDocumentObject(candidate)))
            .ToArray();
    }

    private void RestoreOwnedAutoUiObjects(GrasshopperFullStationHostRollbackState state)
    {
        // Reference equality is used so that only the exact captured objects count as targets,
        // whatever their own equality rules are.
        HashSet<object> targetObjects = state.OwnedAutoUiObjects
            .Select(entry => entry.DocumentObject)
            .ToHashSet(ReferenceEqualityComparer.Instance);
        // Marked objects that exist now but were absent at capture are removed. ToArray
        // materializes the list first because removal changes the document's collection.
        foreach (IGH_DocumentObject currentAutoUi in CaptureOwnedAutoUiObjects()
            .Select(entry => entry.DocumentObject)
            .Where(candidate => !targetObjects.Contains(candidate))
            .ToArray())
        {
            _ = _document.RemoveObject(currentAutoUi, false);
        }

        // Each captured object is restored from its serialized payload, and added back to the
        // document only if it had been removed.
        foreach (GrasshopperFullStationOwnedObjectRollback owned in state.OwnedAutoUiObjects)
        {
            var chunk = new GH_LooseChunk("DaltaLorOwnedAutoUiRollback");
            chunk.Deserialize_Binary(owned.Payload);
            if (!owned.DocumentObject.Read(chunk))
            {
                throw new InvalidOperationException(
                    $"Grasshopper refused to restore auto UI object '{owned.DocumentObject.NickName}'.");
            }
            if (!_document.Objects.Contains(owned.DocumentObject))
            {
                _ = _document.AddObject(
                    owned.DocumentObject,
                    false,
                    int.MaxValue);
            }
        }
    }

    /// <summary>
    /// Writes the object into a binary Grasshopper chunk so its whole state can later be read back
    /// into the same instance.
    /// </summary>
    private static byte[] SerializeDocumentObject(IGH_DocumentObject documentObject)
    {
        var chunk = new GH_LooseChunk("DaltaLorOwnedAutoUiRollback");
        if (!documentObject.Write(chunk))
        {
            throw new InvalidOperationException(
                $"Grasshopper refused to capture auto UI object '{documentObject.NickName}'.");
        }
        return chunk.Serialize_Binary();
    }

    /// <summary>
    /// Only parameters that carry a station id are touched. ToArray copies are iterated because
    /// removing sources and recipients changes the collections being walked.
    /// </summary>
    private void DisconnectCurrentStationParameters()
    {
        foreach (IGH_Param current in CurrentStationParameters().ToArray())
        {
            current.RemoveAllSources();
            foreach (IGH_Param recipient in current.Recipients.ToArray())
            {
                recipient.RemoveSource(current);
            }
            current.ClearProxySources();
        }
    }

    private void RemoveAddedParameters(GrasshopperFullStationHostRollbackState state)
    {
        // Any station parameter that is live now but absent from the captured set was added during
        // the transaction and is unregistered.
        HashSet<object> originals = state.Parameters
            .Select(entry => entry.Parameter)
            .ToHashSet(ReferenceEqualityComparer.Instance);
        foreach (IGH_Param current in CurrentStationParameters()
            .Where(parameter => !originals.Contains(parameter))
            .ToArray())
        {
            // The direction is inferred from membership in the input list; anything else is
            // treated as an output.
            StationParameterDirection direction = _component.Params.Input.Contains(current)
                ? StationParameterDirection.Input
                : StationParameterDirection.Output;
            Unregister(direction, current);
        }
    }

    /// <summary>
    /// The first pass re-registers originals that are missing, in ascending saved index, clamped to
    /// the current count. The second pass fixes the exact order per direction. For example, with
    /// saved order A at 0 and B at 1 but a live order of B, A: A is removed and inserted at 0,
    /// giving A, B, and B is reinserted at 1, leaving A, B.
    /// </summary>
    private void RestoreOriginalParameters(GrasshopperFullStationHostRollbackState state)
    {
        foreach (GrasshopperFullStationParameterRollback entry in state.Parameters
            .OrderBy(entry => entry.Index))
        {
            List<IGH_Param> parameters = HostParameters(entry.Direction);
            if (!parameters.Contains(entry.Parameter))
            {
                Register(entry.Direction, entry.Parameter, Math.Min(entry.Index, parameters.Count));
            }
        }

        foreach (StationParameterDirection direction in new[]
            {
                StationParameterDirection.Input,
                StationParameterDirection.Output,
            })
        {
            List<IGH_Param> parameters = HostParameters(direction);
            foreach (GrasshopperFullStationParameterRollback entry in state.Parameters
                .Where(entry => entry.Direction == direction)
                .OrderBy(entry => entry.Index))
            {
                _ = parameters.Remove(entry.Parameter);
                // The clamp keeps Insert within bounds when the list holds fewer parameters than
                // the saved index.
                parameters.Insert(Math.Min(entry.Index, parameters.Count), entry.Parameter);
            }
        }
    }

    /// <summary>
    /// Each original parameter reads its saved payload back in, with the payload looked up by its
    /// direction and id key. Sources, proxy sources and recipient links are then cleared, so
    /// RestoreWires alone decides the final connections.
    /// </summary>
    private static void RestorePayloads(GrasshopperFullStationHostRollbackState state)
    {
        foreach (GrasshopperFullStationParameterRollback entry in state.Parameters)
        {
            string key = Key(entry.Direction, entry.ParameterId);
            if (!state.Capture.RollbackParameterPayloads.TryGetValue(key, out byte[]? payload))
            {
                throw new InvalidOperationException($"Rollback payload '{key}' is missing.");
            }
            var chunk = new GH_LooseChunk("DaltaLorParameterRollback");
            chunk.Deserialize_Binary(payload);
            if (!entry.Parameter.Read(chunk))
            {
                throw new InvalidOperationException($"Grasshopper refused to restore parameter '{key}'.");
            }
            entry.Parameter.ClearProxySources();
            entry.Parameter.RemoveAllSources();
            foreach (IGH_Param recipient in entry.Parameter.Recipients.ToArray())
            {
                recipient.RemoveSource(entry.Parameter);
            }
        }
    }

    /// <summary>
    /// Input sources are re-added in their saved order at indices 0, 1, 2 and so on, which rebuilds
    /// the original source list.
    /// </summary>
    private static void RestoreWires(GrasshopperFullStationHostRollbackState state)
    {
        foreach (GrasshopperFullStationParameterRollback entry in state.Parameters)
        {
            for (int sourceIndex = 0; sourceIndex < entry.InputSources.Count; sourceIndex++)
            {
                entry.Parameter.AddSource(entry.InputSources[sourceIndex], sourceIndex);
            }
            foreach (GrasshopperFullStationWireTarget target in entry.OutputRecipients)
            {
                // A recipient that now has fewer sources gets the wire at its end instead: a saved
                // slot of 2 with a SourceCount of 1 inserts at 1.
                target.Parameter.AddSource(
                    entry.Parameter,
                    Math.Min(target.SourceIndex, target.Parameter.SourceCount));
            }
        }
    }

    private void RestoreDefinitions(GrasshopperFullStationHostRollbackState state)
    {
        _inputDefinitions.Clear();
        _outputDefinitions.Clear();
        _inputDefinitions.AddRange(state.InputDefinitions);
        _outputDefinitions.AddRange(state.OutputDefinitions);
    }

    /// <summary>
    /// Resolves a live parameter by the station id embedded in its description. Exactly one match
    /// must exist, and its instance GUID in "D" format must equal the expected id, ignoring case;
    /// otherwise a StationFormatException is thrown.
    /// </summary>
    private IGH_Param RequireParameter(
        StationParameterDirection direction,
        string parameterId,
        string expectedHostInstanceId)
    {
        IGH_Param[] matches = HostParameters(direction)
            .Where(parameter => ParameterIdentity.TryReadId(
                    parameter.Description,
                    out string? id)
                && id.Equals(parameterId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length != 1)
        {
            throw new StationFormatException(
                $"Expected one live parameter '{direction}.{parameterId}', found {matches.Length}.");
        }
        if (!matches[0].InstanceGuid.ToString("D")
            .Equals(expectedHostInstanceId, StringComparison.OrdinalIgnoreCase))
        {
            throw new StationFormatException(
                $"Host instance changed for '{direction}.{parameterId}'.");
        }
        return matches[0];
    }

    private StationParameterDefinition RequireDefinition(
        StationParameterDirection direction,
        string parameterId)
    {
        // Single throws when the id has no definition or more than one, compared ignoring case.
        return Definitions(direction).Single(definition =>
            definition.Id.Equals(parameterId, StringComparison.OrdinalIgnoreCase));
    }

    private void ReplaceDefinition(
        StationParameterDirection direction,
        StationParameterDefinition candidate)
    {
        List<StationParameterDefinition> definitions = Definitions(direction);
        int index = definitions.FindIndex(definition =>
            definition.Id.Equals(candidate.Id, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            throw new InvalidOperationException(
                $"Definition '{direction}.{candidate.Id}' is missing.");
        }
        // The definition keeps its position in the list; only the entry at that index is swapped.
        definitions[index] = candidate;
    }

    private List<StationParameterDefinition> Definitions(StationParameterDirection direction)
    {
        return direction == StationParameterDirection.Input
            ? _inputDefinitions
            : _outputDefinitions;
    }

    /// <summary>
    /// Returns the component's own live lists, so callers that insert or remove here change the
    /// host directly.
    /// </summary>
    private List<IGH_Param> HostParameters(StationParameterDirection direction)
    {
        return direction == StationParameterDirection.Input
            ? _component.Params.Input
            : _component.Params.Output;
    }

    /// <summary>
    /// Parameters without a readable station id belong to the component's other inputs or outputs
    /// and are left out of restoration and disconnection.
    /// </summary>
    private IEnumerable<IGH_Param> CurrentStationParameters()
    {
        return _component.Params.Input.Concat(_component.Params.Output)
            .Where(parameter => ParameterIdentity.TryReadId(
                parameter.Description,
                out _));
    }

    private void Register(
        StationParameterDirection direction,
        IGH_Param parameter,
        int index)
    {
        bool registered = direction == StationParameterDirection.Input
            ? _component.Params.RegisterInputParam(parameter, index)
            : _component.Params.RegisterOutputParam(parameter, index);
        if (!registered)
        {
            throw new InvalidOperationException(
                $"Grasshopper refused to register '{direction}.{parameter.NickName}'.");
        }
    }

    private void Unregister(
        StationParameterDirection direction,
        IGH_Param parameter)
    {
        bool unregistered = direction == StationParameterDirection.Input
            ? _component.Params.UnregisterInputParameter(parameter, true)
            : _component.Params.UnregisterOutputParameter(parameter, true);
        if (!unregistered)
        {
            throw new InvalidOperationException(
                $"Grasshopper refused to unregister '{direction}.{parameter.NickName}'.");
        }
    }

    /// <summary>
    /// Runs variable-parameter maintenance when the component supports it, then raises the
    /// parameter-changed event and expires the solution without recomputing it immediately.
    /// </summary>
    private void NotifyParameterChange()
    {
        if (_component is IGH_VariableParameterComponent variableParameterComponent)
        {
            variableParameterComponent.VariableParameterMaintenance();
        }
        _component.Params.OnParametersChanged();
        _component.ExpireSolution(recompute: false);
    }

    private void RequireBoundSource(string sourceFingerprint)
    {
        if (!_boundSourceFingerprint.Equals(sourceFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The isolated adapter is bound to another Station source fingerprint.");
        }
    }

    private void RequireOpenTransaction()
    {
        if (!_transactionOpen)
        {
            throw new InvalidOperationException("No isolated Grasshopper transaction is open.");
        }
        if (!ReferenceEquals(_component.OnPingDocument(), _document))
        {
            throw new InvalidOperationException(
                "The Grasshopper document changed during the transaction.");
        }
    }

    private static IGH_Param CreateParameter(StationParameterDefinition definition)
    {
        // Matching ignores case, so "Number" and "number" both map to Param_Number; an unknown
        // type name throws a StationFormatException.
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
            _ => throw new StationFormatException($"Unknown parameter type '{definition.Type}'."),
        };
    }

    private static void UpdateParameter(
        IGH_Param parameter,
        StationParameterDefinition definition)
    {
        parameter.Name = definition.Name;
        parameter.NickName = definition.Nickname;
        // When a project source is present, its description is appended after a blank line and the
        // whole text is trimmed: "Width " becomes "Width" followed by the source line.
        string description = definition.ProjectSource is null
            ? definition.Description
            : (
                definition.Description.Trim()
                + "\n\nRead-only project source: "
                + StationProjectInputResolver.Describe(definition.ProjectSource)).Trim();
        // The id is passed to BuildDescription here; RequireParameter and CurrentStationParameters
        // later read it back through TryReadId.
        parameter.Description = ParameterIdentity.BuildDescription(description, definition.Id);
        parameter.Access = ParseAccess(definition.Access);
        parameter.Optional = definition.Optional;
        // ApplyDefault runs after Access is set, because it acts only on item-access parameters.
        ApplyDefault(parameter, definition.Default);
    }

    private static GH_ParamAccess ParseAccess(string access)
    {
        return access.ToLowerInvariant() switch
        {
            "item" => GH_ParamAccess.item,
            "list" => GH_ParamAccess.list,
            "tree" => GH_ParamAccess.tree,
            _ => throw new StationFormatException($"Unknown parameter access '{access}'."),
        };
    }

    /// <summary>
    /// A default is applied only when the value is present, the parameter has no wired sources and
    /// has item access, and the matching case finds no persistent data and a JSON value of the
    /// right kind. Otherwise nothing happens: a JSON string given for a number parameter is
    /// silently ignored.
    /// </summary>
    private static void ApplyDefault(IGH_Param parameter, JsonElement? defaultValue)
    {
        if (defaultValue is null
            || parameter.SourceCount > 0
            || parameter.Access != GH_ParamAccess.item)
        {
            return;
        }

        JsonElement value = defaultValue.Value;
        switch (parameter)
        {
            case Param_Number number when number.PersistentDataCount == 0
                && value.ValueKind == JsonValueKind.Number:
                number.SetPersistentData(new Grasshopper.Kernel.Types.GH_Number(value.GetDouble()));
                break;
            case Param_Integer integer when integer.PersistentDataCount == 0
                && value.ValueKind == JsonValueKind.Number:
                integer.SetPersistentData(
                    new Grasshopper.Kernel.Types.GH_Integer(value.GetInt32()));
                break;
            case Param_Boolean boolean when boolean.PersistentDataCount == 0
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                boolean.SetPersistentData(
                    new Grasshopper.Kernel.Types.GH_Boolean(value.GetBoolean()));
                break;
            case Param_String text when text.PersistentDataCount == 0
                && value.ValueKind == JsonValueKind.String:
                text.SetPersistentData(new Grasshopper.Kernel.Types.GH_String(value.GetString()));
                break;
            // A default of [1, 2, 3] becomes the point (1, 2, 3); TryReadPoint rejects other
            // shapes.
            case Param_Point point when point.PersistentDataCount == 0
                && TryReadPoint(value, out Rhino.Geometry.Point3d parsedPoint):
                point.SetPersistentData(new Grasshopper.Kernel.Types.GH_Point(parsedPoint));
                break;
        }
    }

    private static bool TryReadPoint(
        JsonElement value,
        out Rhino.Geometry.Point3d point)
    {
        // On failure the out value stays Point3d.Unset.
        point = Rhino.Geometry.Point3d.Unset;
        if (value.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        JsonElement[] coordinates = value.EnumerateArray().ToArray();
        // Exactly three numeric elements are required, so [1, 2] or [1, "2", 3] returns false.
        if (coordinates.Length != 3
            || coordinates.Any(coordinate => coordinate.ValueKind != JsonValueKind.Number))
        {
            return false;
        }

        point = new Rhino.Geometry.Point3d(
            coordinates[0].GetDouble(),
            coordinates[1].GetDouble(),
            coordinates[2].GetDouble());
        return true;
    }

    private static string Key(StationParameterDirection direction, string parameterId)
    {
        // Gives keys such as "Input.width", used to look up payloads in the capture's
        // RollbackParameterPayloads.
        return $"{direction}.{parameterId}";
    }

    /// <summary>
    /// Undo record that replays a whole captured state instead of reversing individual edits. It
    /// holds both states and the adapter that restores them.
    /// </summary>
    private sealed class GrasshopperFullStationHostStateUndoAction : GH_UndoAction
    {
        private readonly GrasshopperFullStationHostTransactionAdapter _owner;
        private readonly GrasshopperFullStationHostRollbackState _before;
        private readonly GrasshopperFullStationHostRollbackState _after;

        internal GrasshopperFullStationHostStateUndoAction(
            GrasshopperFullStationHostTransactionAdapter owner,
            GrasshopperFullStationHostRollbackState before,
            GrasshopperFullStationHostRollbackState after)
        {
            _owner = owner;
            _before = before;
            _after = after;
        }

        /// <summary>
        /// Returning true tells Grasshopper that undoing or redoing this record expires the
        /// solution.
        /// </summary>
        public override bool ExpiresSolution { get { return true; } }

        protected override void Internal_Undo(GH_Document document)
        {
            // Restoring into another document would act on parameters the captured references
            // don't belong to, so a GH_UndoException is thrown instead.
            if (!ReferenceEquals(document, _owner._document))
            {
                throw new GH_UndoException(
                    "The exact host transaction belongs to another document.");
            }
            _owner.RestoreState(_before);
            _owner._undoRedoCompleted?.Invoke(false);
        }

        protected override void Internal_Redo(GH_Document document)
        {
            if (!ReferenceEquals(document, _owner._document))
            {
                throw new GH_UndoException(
                    "The exact host transaction belongs to another document.");
            }
            _owner.RestoreState(_after);
            _owner._undoRedoCompleted?.Invoke(true);
        }
    }
}
