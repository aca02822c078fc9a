/*
 * Ends a pending Station reload once its candidate has run. It either commits the candidate
 * through the manifest, the active-state store, the host transaction and the edit grant, or rolls
 * back to the previous Station, its compiled code, output data and wiring. A rollback is checked
 * by comparing serialized host snapshots. A separate path rebuilds the Station from history
 * markdown and rebinds the file monitor. These paths share _verifiedReload, _station,
 * _compiledStation, _loadedStationContentSha256, _layout and _reloadRecoveryBlocked, and each
 * outcome is recorded in a reload receipt and the canvas status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using DaltaLor.Core;
using DaltaLor.Runtime;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Ribbon;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Expressions;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.DocObjects;

namespace DaltaLor;

public partial class DaltaLorStationComponent : GH_Component, IGH_VariableParameterComponent,
    IDaltaLorAttachedLayoutProfile, IDaltaLorDeferredCanvasPlacement,
    IDaltaLorWorkflowBundleStation
{
    /// <summary>
    /// Holds everything needed to either commit the candidate or put the previous Station back
    /// exactly as it was.
    /// </summary>
    private sealed class VerifiedReload
    {
        public required ParsedStation Previous;
        public required CompiledStation PreviousCompiled;
        public required string SourceSha;
        public required string CandidateSha;
        public required string Trigger;
        public required string Changes;
        public required GrasshopperFullStationHostTransactionAdapter Adapter;
        public required IFullStationHostRollbackState Snapshot;
        /// <summary>
        /// Output trees captured before the candidate ran; on rollback they are written back into
        /// the same parameters.
        /// </summary>
        public required List<(IGH_Param Parameter, GH_Structure<IGH_Goo> Data)> Data;
        public StationStructuralEditGrant? Grant;
        /// <summary>
        /// Counts candidate solutions; zero at finish means the candidate never completed a
        /// solution and is rejected.
        /// </summary>
        public int Executions;
        public string? Failure;
    }

    /// <summary>
    /// A non-null abort reason takes precedence over any Failure recorded during the candidate's
    /// run.
    /// </summary>
    private void FinishVerifiedReload(string? abort = null)
    {
        var verified = _verifiedReload;
        if (verified is null) return;
        // Clearing both fields before any other work means a second call returns at the null
        // check, so a reload is finished at most once.
        _verifiedReload = null; _pendingExternalReloadExecution = null;
        string? failure = abort ?? verified.Failure;
        if (failure is null)
        {
            // The candidate counts as solved only if it ran at least once, the phase is Computed
            // and there are no error messages.
            if (verified.Executions == 0 || Phase != GH_SolutionPhase.Computed
                || RuntimeMessages(GH_RuntimeMessageLevel.Error).Count > 0)
                failure = "Candidate did not complete its full first solution, including required input collection.";
        }
        if (failure is null)
        {
            // Rehashes the file on disk so that an edit made after verification is never activated
            // under the verified hash; hex case is ignored.
            if (_layout is null || !StationFileFingerprint.ComputeSha256(_layout.StationFilePath)
                .Equals(verified.CandidateSha, StringComparison.OrdinalIgnoreCase))
                failure = "Candidate changed before activation commit.";
        }
        if (failure is null)
        {
            // Failures before the host commit can still be rolled back, but failures after it
            // cannot, so this flag chooses between the two recovery paths.
            var hostCommitEntered = false;
            try
            {
                // Manifest and active state are written before the host commit; if either throws,
                // control falls through to the rollback below.
                ProjectManifestStore.UpsertStation(_layout!, _station!.Definition, InstanceGuid, stationContentSha256: verified.CandidateSha);
                StationActiveStateStore.Save(_layout!.StationFilePath, verified.CandidateSha, _station);
                verified.Adapter.CommitTransaction();
                hostCommitEntered = true;
                if (verified.Grant is not null)
                    StationStructuralEditGrantStore.CompleteSuccess(_layout!.StationFilePath, verified.Grant);
                WriteReloadReceipt(StationReloadReceiptStatus.Activated, verified.CandidateSha,
                    true, true, true, true, verified.Changes,
                    $"Complete first solution passed ({verified.Executions} execution(s)); Station activation committed.",
                    verified.Trigger, verified.SourceSha, AggregateReloadOutputs());
                SetCanvasStatus("Reload verified");
                var document = OnPingDocument();
                if (document is not null) ScheduleManualPresentationRefresh(document);
                // The previous compiled station is disposed only after success, because rollback
                // needs it alive.
                verified.PreviousCompiled.Dispose();
            }
            catch (Exception exception)
            {
                failure = $"Reload commit failed: {exception.Message}";
                // Once the host transaction has committed, the old state cannot be reapplied, so
                // reloads are blocked and the outcome is recorded as unknown instead of rolled
                // back.
                if (hostCommitEntered)
                {
                    _reloadRecoveryBlocked = true; verified.PreviousCompiled.Dispose();
                    WriteReloadReceipt(StationReloadReceiptStatus.OutcomeUnknown, verified.CandidateSha,
                        true, true, true, false, verified.Changes,
                        failure + " Host commit finished but its final bookkeeping did not; do not retry.",
                        verified.Trigger, verified.SourceSha, "");
                    SetCanvasStatus("Reload outcome unknown");
                    return;
                }
            }
            // Null here means the commit succeeded; a commit exception leaves failure set and
            // continues into rollback.
            if (failure is null) return;
        }
        var restored = false;
        try
        {
            // Host parameters and wires are restored first, then the in-memory Station, compiled
            // code and source hash are swapped back.
            verified.Adapter.RollbackTransaction(verified.Snapshot);
            var previousPendingCompiled = _compiledStation;
            _station = verified.Previous; _compiledStation = verified.PreviousCompiled; _loadedStationContentSha256 = verified.SourceSha;
            // Disposes the candidate's compiled station unless it is the same instance being
            // restored.
            if (!ReferenceEquals(previousPendingCompiled, verified.PreviousCompiled)) previousPendingCompiled?.Dispose();
            foreach (var (parameter, tree) in verified.Data)
            {
                parameter.ClearData();
                // A tree that cannot be re-added aborts the restore, which leaves restored false.
                if (!parameter.AddVolatileDataTree(tree)) throw new InvalidOperationException("Output data restore failed.");
            }
            // Verification takes a fresh snapshot keyed by the previous markdown's hash and
            // requires its JSON to match the captured snapshot exactly.
            var restoredJson = JsonSerializer.Serialize(verified.Adapter.CaptureSnapshot(
                FullStationCandidate.ComputeSourceSha256(verified.Previous.Markdown)));
            var beforeJson = JsonSerializer.Serialize(verified.Snapshot.Snapshot);
            if (restoredJson != beforeJson) throw new InvalidOperationException("Restored Station parameters or wires differ from the captured source.");
            ProjectManifestStore.UpsertStation(_layout!, verified.Previous.Definition, InstanceGuid, stationContentSha256: verified.SourceSha);
            StationActiveStateStore.Save(_layout!.StationFilePath, verified.SourceSha, verified.Previous);
            restored = true;
        }
        catch (Exception exception) { failure = $"{failure} Restoration could not be verified: {exception.Message}"; }
        // An unverified restore blocks further reload recovery and tells the user to inspect the
        // evidence rather than retry.
        _reloadRecoveryBlocked = !restored;
        _loadError = restored ? "Reload rejected; previous Station and connections restored." : "Reload outcome unknown; stop and inspect the saved evidence.";
        WriteReloadReceipt(restored ? StationReloadReceiptStatus.RolledBack : StationReloadReceiptStatus.OutcomeUnknown,
            verified.CandidateSha, true, true, true, false, verified.Changes, failure,
            verified.Trigger, verified.SourceSha, "");
        SetCanvasStatus(restored ? "Reload rolled back" : "Reload outcome unknown");
    }

    /// <summary>
    /// Lists one markdown bullet per output whose Description carries a readable parameter id, with
    /// value and branch counts. It returns an empty string when there are none.
    /// </summary>
    private string AggregateReloadOutputs()
    {
        return string.Join(Environment.NewLine, Params.Output
            .Where(p => ParameterIdentity.TryReadId(p.Description, out _))
            .Select(p => $"- `{p.NickName}`: {p.VolatileData.DataCount} value(s), {p.VolatileData.PathCount} branch(es), complete first solution."));
    }

    /// <summary>
    /// Only the Station file bound to this component in its own document is accepted.
    /// </summary>
    private void RestoreVerifiedReloadHistory(GH_Document document, string path, string markdown)
    {
        if (_layout is null || !ReferenceEquals(document, OnPingDocument()) ||
            !Path.GetFullPath(path).Equals(Path.GetFullPath(_layout.StationFilePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Reload history belongs to another Station document.");
        // Parsing and compiling happen before the file is touched, so invalid markdown throws
        // before anything changes.
        var parsed = StationParser.Parse(markdown);
        var compiled = _compiler.Compile(parsed.Code, parsed.Definition.Outputs);
        // The monitor is released before the write so this component's own write is not seen as an
        // external change; it is rebound with the new fingerprint afterwards.
        DisposeStationFileMonitor();
        StationDocumentStore.WriteAtomically(path, markdown);
        // The fingerprint is taken from the file as written, not from the markdown string.
        var fingerprint = StationFileFingerprint.ComputeSha256(path);
        _compiledStation?.Dispose();
        _compiledStation = compiled; _station = parsed; _loadedStationContentSha256 = fingerprint;
        _loadError = null; _lastRuntimeError = null; _structuralReloadPending = null;
        ProjectManifestStore.UpsertStation(_layout, parsed.Definition, InstanceGuid, stationContentSha256: fingerprint);
        StationActiveStateStore.Save(path, fingerprint, parsed);
        BindStationFileMonitor(_layout, fingerprint);
        // Marks the component for recomputation without starting a new solution immediately.
        ExpireSolution(false);
    }

    /// <summary>
    /// Ensures global preview opacity only for the document this component belongs to.
    /// </summary>
    private void EnsurePreviewOpacityForDocument(GH_Document doc)
    {
        if (ReferenceEquals(OnPingDocument(), doc)) GlobalPreviewOpacity.Ensure(doc);
    }

    /// <summary>
    /// Manifest ownership compares InstanceId with the GUID in hyphenated "D" form, ignoring case.
    /// </summary>
    private bool IsOwnStationEntry(ProjectStationManifestEntry entry) =>
        entry.InstanceId.Equals(InstanceGuid.ToString("D"), StringComparison.OrdinalIgnoreCase);
    private bool IsThisComponent(IGH_DocumentObject candidate) => ReferenceEquals(candidate, this);
    private bool IsOwnManifestStation(ProjectStationManifestEntry entry) =>
        entry.InstanceId.Equals(InstanceGuid.ToString("D"), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A recipient is owned when its top-level attributes belong to this component.
    /// </summary>
    private bool IsOwnedRecipient(IGH_Param recipient) => ReferenceEquals(recipient.Attributes?.GetTopLevel?.DocObject, this);
    /// <summary>
    /// These factories create the save, name, reference and restore controls for Station history;
    /// the reference list defaults to the latest state.
    /// </summary>
    private IGH_Param CreateSaveStateButton() => CreateStationHistoryButton(SaveStateControlId, "Save Station State", "Save State");
    private IGH_Param CreateStateNamePanel() => CreateStationHistoryPanel(StateNameControlId, "Station State Name", "State Name");
    private IGH_Param CreateStateReferenceList() => CreateStationHistoryValueList(StateReferenceControlId, "Station State", "State", "<Latest state>");
    private IGH_Param CreateRestoreStateButton() => CreateStationHistoryButton(RestoreStateControlId, "Restore Station State", "Restore State");
    private bool IsOwnParameterEntry(ProjectParameterManifestEntry parameter) =>
        parameter.InstanceId.Equals(InstanceGuid.ToString("D"), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike the helpers above, this comparison is case-sensitive.
    /// </summary>
    private bool IsCurrentStationEntry(ProjectStationManifestEntry s) => s.InstanceId == InstanceGuid.ToString("D");
    /// <summary>
    /// Records a reload started by an external change; the previous Station and compiled code are
    /// optional, and the trigger defaults to the file watcher.
    /// </summary>
    private sealed record PendingExternalReloadExecution(
        string CandidateFingerprint,
        string SourceFingerprint,
        string ChangeSummary,
        ParsedStation? PreviousStation = null,
        CompiledStation? PreviousCompiledStation = null,
        string Trigger = "automatic file watcher");

    /// <summary>
    /// Describes a control parameter by id, names, description and the parameter type to create.
    /// </summary>
    protected sealed record StationControlDefinition(
        string ControlId,
        string Name,
        string NickName,
        string Description,
        Type ParameterType);
}
