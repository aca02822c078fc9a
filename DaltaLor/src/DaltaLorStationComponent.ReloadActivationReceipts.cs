/*
 * Activates station.md reload candidates for a Grasshopper component and records each outcome as a
 * reload receipt. A confirmed structural candidate either goes to the verified-reload path or is
 * compiled and applied through a host transaction that supports undo/redo and manifest rollback.
 * Unresolved reloads live in _verifiedReload or _pendingExternalReloadExecution. The completion,
 * supersede and dispose methods resolve them by committing the candidate to the project manifest
 * or by restoring the previous station. Compiled stations are disposable and pass between fields
 * and pending records, so each path disposes only an instance that is no longer active. Receipts
 * carry a diff summary capped at twenty changes and a first-execution output summary with counts
 * and a bounding box.
 */
using System.Text;
using Grasshopper.Kernel;
using DaltaLor.Core;
using DaltaLor.Runtime;

namespace DaltaLor;

public partial class DaltaLorStationComponent
{
    /// <summary>
    /// Returns false when the candidate is not taken up, true once it is activated, and throws when
    /// a grant is refused or a stage fails. The ref flags are set as each stage passes, so if a
    /// later step throws they still show how far validation got.
    /// </summary>
    private bool TryActivateConfirmedStructuralCandidate(StationFileChangeNotice notice, ParsedStation loadedStation, string loadedFingerprint, ParsedStation candidate, FullStationCandidateDiffResult? diff, ref bool interfacePassed, ref bool compilerPassed)
    {
        // Without a layout or an active compiled station there is nothing to transact against, so
        // the candidate is declined instead of throwing.
        if (_layout is null || _compiledStation is null) return false;
        StationStructuralEditGrantAcquireResult acquired = StationStructuralEditGrantStore.TryAcquire(
            _layout.StationFilePath, loadedFingerprint, candidate, notice.Fingerprint);
        // A missing grant is tolerated only while the component still shows the pristine template,
        // in which case the candidate activates as the first definition without confirmation.
        // A blocked (security-sensitive) first definition needs no receipt kind and is left for review.
        bool firstExecution = acquired.State == StationStructuralEditGrantAcquireState.Missing && CanInitializeFirstDefinition(loadedStation)
            && FullStationCandidateAcceptancePolicy.Evaluate(diff!).RequiredConfirmation != FullStationConfirmationKind.None;
        // A missing grant outside the first-definition case ends quietly with false, while every
        // other unaccepted grant state throws on the next line.
        if (acquired.State == StationStructuralEditGrantAcquireState.Missing && !firstExecution) return false;
        // This throws for an acquire result that is not acquired, and also for one that reports
        // acquired but carries no grant.
        if (!firstExecution && (!acquired.IsAcquired || acquired.Grant is null))
            throw new StationFormatException("Protected structural confirmation was not accepted: " + acquired.Message);

        StationExecutionProfile candidateProfile = ExecutionContract.Resolve(candidate.Definition.ExecutionMode, candidate.Definition.Execution);
        // Synchronous profiles that arrive with a real grant skip the transaction below and go
        // through BeginVerifiedReload. A first definition always takes the transactional path.
        if (!firstExecution && (candidateProfile.RunsInCurrentRhinoSynchronously || IsSynchronousLocalComputeProfile(candidateProfile)))
        {
            BeginVerifiedReload(candidate, notice.Fingerprint, "confirmed automatic structural reload", FormatReloadDiff(diff), acquired.Grant!);
            interfacePassed = compilerPassed = true;
            ExpireSolution(false);
            return true;
        }
        // The document is resolved before compiling because the undo/redo callback built below
        // needs it.
        GH_Document document = OnPingDocument() ?? throw new InvalidOperationException("The Grasshopper document is unavailable for the structural transaction.");
        AiStationWorkflow.ValidateGeneratedCodeAgainstInterface(candidate, candidate.Code);
        interfacePassed = true;
        // If Compile throws, compilerPassed stays false while interfacePassed is already true.
        CompiledStation nextCompiled = _compiler.Compile(candidate.Code, candidate.Definition.Outputs);
        compilerPassed = true;
        // The manifest text is captured before the transaction so rollbackExternalState can write
        // back exactly this content.
        CompiledStation previousCompiled = _compiledStation; string manifestBefore = File.ReadAllText(_layout.ProjectManifestFilePath, Encoding.UTF8);
        string sourceSha = FullStationCandidate.ComputeSourceSha256(loadedStation.Markdown), candidateSha = FullStationCandidate.ComputeSourceSha256(candidate.Markdown);
        // station.md may change during compilation. nextCompiled is disposed here because no field
        // owns it yet.
        if (!StationFileFingerprint.ComputeSha256(_layout.StationFilePath).Equals(notice.Fingerprint, StringComparison.OrdinalIgnoreCase))
        { nextCompiled.Dispose(); throw new IOException("station.md changed while its confirmed structural candidate was compiling."); }
        FullStationCandidate transactionCandidate = FullStationCandidate.Create(sourceSha, candidate.Markdown);
        // A first definition has no grant, so its receipt uses the confirmation kind the
        // acceptance policy requires. Otherwise the grant's own kind is used.
        FullStationConfirmationReceipt receipt = FullStationConfirmationReceipt.Create(
            sourceSha, candidateSha, firstExecution ? FullStationCandidateAcceptancePolicy.Evaluate(diff!).RequiredConfirmation : acquired.Grant!.ConfirmationKind);
        // These values are copied into locals so the undo/redo callback keeps this transaction's
        // paths and markdown even if _layout or the loaded station change later.
        string sourceMarkdown = loadedStation.Markdown, candidateMarkdown = candidate.Markdown, stationPath = _layout.StationFilePath,
            manifestPath = _layout.ProjectManifestFilePath;
        // Redo writes the candidate markdown back to station.md and undo writes the source
        // markdown, each scheduled through ScheduleStructuralUndoRedo.
        GrasshopperFullStationHostTransactionAdapter adapter = new(this, loadedStation, sourceSha,
            redo => ScheduleStructuralUndoRedo(document, stationPath, redo ? candidateMarkdown : sourceMarkdown,
                redo ? "Redo structural Station edit" : "Undo structural Station edit"));
        FullStationHostExecutionResult execution = FullStationHostTransactionExecutor.Execute(
            loadedStation, transactionCandidate, receipt, sourceSha, adapter,
            beforeCommit: () =>
            {
                // This second fingerprint check runs just before commit, after the host has done
                // its own work, and guards against edits made during the transaction itself.
                if (!StationFileFingerprint.ComputeSha256(stationPath).Equals(notice.Fingerprint, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("station.md changed before the confirmed host transaction could commit.");
                EnsureAutoInputUi(document, candidate.Definition);
                ProjectManifestStore.UpsertStation(_layout, candidate.Definition, InstanceGuid,
                    clock: null, notice.Fingerprint);
            },
            rollbackExternalState: () => StationDocumentStore.WriteAtomically(manifestPath, manifestBefore));
        // Any state other than Committed leaves the previous compiled station active, so only the
        // new one is disposed.
        if (execution.State != FullStationHostExecutionState.Committed)
        { nextCompiled.Dispose(); throw new InvalidOperationException("Confirmed structural host transaction did not commit: " + string.Join(" ", execution.Messages)); }

        // The fields are swapped only after the commit. The previous compiled station is disposed
        // after _compiledStation no longer points at it.
        ResetLocalWorkerState();
        _compiledStation = nextCompiled; _station = candidate; _loadedStationContentSha256 = notice.Fingerprint;
        _loadError = null; _structuralReloadPending = null; previousCompiled.Dispose();
        _firstDefinitionPending = false;
        // Only a grant that was actually acquired is completed. The first-definition path never
        // has one.
        if (acquired.Grant is not null) StationStructuralEditGrantStore.CompleteSuccess(stationPath, acquired.Grant);
        string summary = FormatReloadDiff(diff);
        WriteStationLog(StationLogLevel.Information,
            "Automatically activated confirmed structural station.md candidate " + notice.Fingerprint +
            " in one rollback-capable Grasshopper transaction.");
        StationExecutionProfile activeProfile = GetExecutionProfile();
        // For synchronous profiles the receipt is deferred until the first execution. The pending
        // record has no previous station or compiled station, so
        // CompletePendingExternalReloadExecution skips manifest commit and rollback and only
        // writes the receipt.
        if (activeProfile.RunsInCurrentRhinoSynchronously || IsSynchronousLocalComputeProfile(activeProfile))
            _pendingExternalReloadExecution = new PendingExternalReloadExecution(
                notice.Fingerprint, loadedFingerprint, summary, null, null, "automatic file watcher");
        else
        {
            _pendingExternalReloadExecution = null;
            // Asynchronous profiles get an Activated receipt immediately, with every stage flag
            // and reloadActivated true.
            WriteReloadReceipt(StationReloadReceiptStatus.Activated, notice.Fingerprint,
                true, true, true, true, summary,
                "Confirmed structural candidate activated transactionally. Its asynchronous execution still requires a later runtime and visual check.",
                sourceFingerprint: loadedFingerprint);
        }
        // The monitor is rebound to the new fingerprint so the file just activated is not treated
        // as a fresh change.
        BindStationFileMonitor(_layout, notice.Fingerprint);
        SetCanvasStatus("Structural auto reload");
        ExpireSolution(true);
        return true;
    }
    /// <summary>
    /// True only while a first definition is pending and the definition is still the pristine
    /// template. Also, no declared output may feed a consumer: a non-container recipient, or a
    /// container that has recipients of its own. Every declared input must hold only template
    /// values. For example, a radius slider set to 2 makes this false.
    /// </summary>
    private bool CanInitializeFirstDefinition(ParsedStation active)
    {
        if (!_firstDefinitionPending || !StationFirstDefinitionPolicy.IsPristineTemplate(active)) return false;
        foreach (IGH_Param output in Params.Output)
        {
            if (ParameterIdentity.TryReadId(output.Description, out string? id) &&
                active.Definition.Outputs.Any(p => p.Id == id) &&
                output.Recipients.Any(r => !StationContainerLayout.IsContainer(r) || r.Recipients.Count > 0)) return false;
        }
        foreach (IGH_Param input in Params.Input)
        {
            // Inputs whose description carries no id, or an id the definition does not declare,
            // are ignored.
            if (!ParameterIdentity.TryReadId(input.Description, out string? id) || !active.Definition.Inputs.Any(p => p.Id == id)) continue;
            if (!HasOnlyTemplatePersistentValue(input, id)) return false;
            // Sources are inspected after passing through ThroughContainer.
            foreach (IGH_Param source in input.Sources.Select(ThroughContainer))
            {
                // A source must carry the auto-UI marker for this id, have no upstream sources,
                // and feed exactly one recipient.
                if (!MatchesCurrentAutoUiMarker(source.Description, id) ||
                    source.Sources.Count != 0 || source.Recipients.Count != 1) return false;
                // Only a radius slider at exactly 1 and a center point parameter holding its
                // template value are accepted. Any other source fails the check.
                if (id == "radius" && source is Grasshopper.Kernel.Special.GH_NumberSlider { CurrentValue: 1m }) continue;
                if (id == "center" && source is Grasshopper.Kernel.Parameters.Param_Point && HasOnlyTemplatePersistentValue(source, id)) continue;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A radius number parameter qualifies when it is empty or holds the single value 1. A center
    /// point parameter qualifies when it is empty or holds only the origin. Any other type and id
    /// pairing is false, so a Param_Number with id "center" does not qualify.
    /// </summary>
    private static bool HasOnlyTemplatePersistentValue(IGH_Param parameter, string id) => parameter switch
    {
        Grasshopper.Kernel.Parameters.Param_Number number when id == "radius" =>
            number.PersistentData.DataCount == 0 ||
            (number.PersistentData.DataCount == 1 && number.PersistentData.AllData(true).Single() is Grasshopper.Kernel.Types.GH_Number { Value: 1 }),
        Grasshopper.Kernel.Parameters.Param_Point point when id == "center" =>
            point.PersistentData.DataCount == 0 ||
            (point.PersistentData.DataCount == 1 && point.PersistentData.AllData(true).Single() is Grasshopper.Kernel.Types.GH_Point { Value: var value } && value == Rhino.Geometry.Point3d.Origin),
        _ => false
    };

    private void ScheduleStructuralUndoRedo(GH_Document document, string stationFilePath, string stationMarkdown, string action)
    {
        try
        {
            // The file monitor is disposed before station.md is rewritten. LoadStation, scheduled
            // one millisecond later, then reconciles the file and the canvas.
            DisposeStationFileMonitor();
            StationDocumentStore.WriteAtomically(stationFilePath, stationMarkdown);
            WriteStationLog(StationLogLevel.Information, action + "; station.md and Canvas structure will be reconciled on the next solution.");
            document.ScheduleSolution(1, scheduledDocument => LoadStation(scheduledDocument));
        }
        catch (Exception exception)
        {
            WriteStationLog(StationLogLevel.Error, action + " could not reconcile station.md: " + exception.Message);
            // The failure is logged and then rethrown, so the undo or redo caller still sees it.
            throw;
        }
    }

    /// <summary>
    /// A verified reload takes precedence: it only counts executions and keeps the first failure
    /// diagnostic, then returns without writing a receipt. Otherwise the pending record is cleared
    /// before it is handled, so it is resolved once.
    /// </summary>
    private void CompletePendingExternalReloadExecution(bool success, string diagnostic, IReadOnlyDictionary<string, object?>? outputs = null)
    {
        VerifiedReload? verified = _verifiedReload;
        if (verified is not null)
        {
            verified.Executions++;
            if (!success) verified.Failure ??= diagnostic;
            return;
        }
        PendingExternalReloadExecution? pending = _pendingExternalReloadExecution;
        if (pending is null) return;
        _pendingExternalReloadExecution = null;
        if (pending.Trigger.StartsWith("workflow bundle:", StringComparison.Ordinal)) _workflowBundleFirstSolveCompleted = success;
        // Only records that carry a previous station and compiled station can commit to the
        // manifest or roll back. Records without them just receive a receipt.
        if (pending.PreviousStation is not null && pending.PreviousCompiledStation is not null)
        {
            if (success)
            {
                try
                {
                    if (_layout is null || _station is null)
                        throw new InvalidOperationException("The Station layout disappeared before activation commit.");
                    // The previous compiled station is disposed only after the manifest upsert
                    // succeeds, so a failed upsert can still roll back to it.
                    ProjectManifestStore.UpsertStation(_layout, _station.Definition, InstanceGuid,
                        stationContentSha256: pending.CandidateFingerprint);
                    pending.PreviousCompiledStation.Dispose();
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or
                    ProjectManifestException or InvalidOperationException)
                {
                    // A passed execution whose manifest commit fails is reported as RolledBack,
                    // and its diagnostic replaces the caller's.
                    success = false;
                    diagnostic = "Candidate execution passed, but Last-Good commit failed and was rolled back: " + exception.Message;
                    RollBackPendingCandidate(pending);
                }
            }
            else
            {
                RollBackPendingCandidate(pending);
            }
        }
        // Output evidence is summarized only for a successful activation. A rollback receipt gets
        // an empty summary.
        WriteReloadReceipt(
            success ? StationReloadReceiptStatus.Activated : StationReloadReceiptStatus.RolledBack,
            pending.CandidateFingerprint, true, true, true, success,
            pending.ChangeSummary, diagnostic, pending.Trigger,
            pending.SourceFingerprint, success ? BuildOutputSummary(outputs) : string.Empty);
    }
    private void RollBackPendingCandidate(PendingExternalReloadExecution pending)
    {
        // Without both previous objects there is nothing to restore, and the current state is left
        // untouched.
        if (pending.PreviousStation is null || pending.PreviousCompiledStation is null) return;
        CompiledStation? failed = _compiledStation;
        _compiledStation = pending.PreviousCompiledStation;
        _station = pending.PreviousStation;
        _loadedStationContentSha256 = pending.SourceFingerprint;
        _loadError = "The candidate failed its first execution or output contract. The last working Station remains active.";
        _structuralReloadPending = null;
        // The failed compiled station is disposed unless it is the same instance being restored,
        // which would otherwise dispose the now-active station.
        if (!ReferenceEquals(failed, pending.PreviousCompiledStation)) failed?.Dispose();
        SetCanvasStatus("Candidate rolled back");
    }
    /// <summary>
    /// A verified reload is finished with a supersede message. A pending record is rolled back when
    /// possible and receives a RuntimeError receipt with reloadActivated false.
    /// </summary>
    private void RejectSupersededPendingExternalReload()
    {
        if (_verifiedReload is not null)
        {
            FinishVerifiedReload("Superseded before the complete first solution committed.");
            return;
        }
        PendingExternalReloadExecution? pending = _pendingExternalReloadExecution;
        if (pending is null) return;
        _pendingExternalReloadExecution = null;
        if (pending.PreviousStation is not null && pending.PreviousCompiledStation is not null)
            RollBackPendingCandidate(pending);
        WriteReloadReceipt(
            StationReloadReceiptStatus.RuntimeError, pending.CandidateFingerprint,
            true, true, true, false, pending.ChangeSummary,
            "The candidate was superseded before its first execution could commit. Consult the active source; this receipt alone does not prove a full rollback.",
            pending.Trigger, pending.SourceFingerprint);
    }
    /// <summary>
    /// Drops the pending record without restoring any state. Its previous compiled station is
    /// disposed only when it is not the one currently active.
    /// </summary>
    private void DisposePendingExternalReloadExecution()
    {
        PendingExternalReloadExecution? pending = _pendingExternalReloadExecution;
        _pendingExternalReloadExecution = null;
        if (pending?.PreviousCompiledStation is not null &&
            !ReferenceEquals(pending.PreviousCompiledStation, _compiledStation))
            pending.PreviousCompiledStation.Dispose();
    }
    /// <summary>
    /// Throws unless the manifest holds exactly one entry for this station and its path matches the
    /// layout. Both paths go through GetFullPath and are compared ignoring case, so
    /// "C:\P\x\..\station.md" matches "c:\p\station.md".
    /// </summary>
    private void EnsureCanonicalRegisteredStationPath(ProjectLayout layout)
    {
        ProjectManifest manifest = ProjectManifestStore.Load(layout.ProjectManifestFilePath);
        ProjectStationManifestEntry[] matches = manifest.Stations.Where(IsOwnStationEntry).ToArray();
        if (matches.Length != 1) throw new InvalidOperationException($"Expected exactly one manifest entry for this Station, found {matches.Length}.");
        if (!Path.GetFullPath(matches[0].StationFilePath).Equals(Path.GetFullPath(layout.StationFilePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The manifest and component disagree about the canonical station.md path. Use explicit manual Reload to reconcile the Station.");
    }

    private void WriteReloadReceipt(StationReloadReceiptStatus status, string? candidateFingerprint, bool parserPassed, bool interfacePassed, bool compilerPassed, bool reloadActivated, string changeSummary, string? diagnostic, string trigger = "automatic station.md file watch", string? sourceFingerprint = null, string outputSummary = "")
    {
        // Without a layout there is nowhere to save, so no receipt is written.
        if (_layout is null) return;
        try
        {
            // The source fingerprint falls back to the loaded content hash and then to an empty
            // string. The station id falls back to the instance GUID in "D" format.
            StationReloadReceiptStore.Save(_layout, new StationReloadReceipt(
                status, DateTimeOffset.UtcNow, trigger, _station?.Definition.StationId ?? InstanceGuid.ToString("D"), _layout.StationFilePath,
                sourceFingerprint ?? _loadedStationContentSha256 ?? string.Empty, candidateFingerprint, parserPassed, interfacePassed, compilerPassed,
                reloadActivated, changeSummary, diagnostic, VisualCheckRequired: true, OutputSummary: outputSummary));
            // Active state is saved only outside a verified reload and never for OutcomeUnknown.
            if (_station is not null && _verifiedReload is null && status != StationReloadReceiptStatus.OutcomeUnknown)
                StationActiveStateStore.Save(_layout.StationFilePath, _loadedStationContentSha256 ?? "", _station);
            // A first definition stays pending while the active station is still the pristine
            // template, even after an activation.
            if (reloadActivated && (_station is null || !StationFirstDefinitionPolicy.IsPristineTemplate(_station)))
                _firstDefinitionPending = false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            WriteStationLog(StationLogLevel.Warning, "Could not write reload receipt: " + exception.Message);
        }
    }
    private static string FormatReloadDiff(FullStationCandidateDiffResult? diff)
    {
        if (diff is null) return "No deterministic diff was available.";
        // At most twenty changes are listed. With 25 changes, 20 lines are shown followed by "...
        // 5 additional change(s) omitted."
        string[] shown = diff.Changes.Take(20).Select(change => $"- [{change.Impact}] {change.Path}: {change.Message}").ToArray();
        string extra = diff.Changes.Count > shown.Length
            ? $"\n- ... {diff.Changes.Count - shown.Length} additional change(s) omitted."
            : string.Empty;
        // Trim removes the leading newline that an empty summary would leave.
        return (diff.Summary + "\n" + string.Join("\n", shown) + extra).Trim();
    }
    private string BuildOutputSummary(IReadOnlyDictionary<string, object?>? outputs)
    {
        // Any failure while summarizing becomes a message naming the exception type, so writing
        // the receipt is never blocked by it.
        try { return BuildOutputSummaryCore(outputs); }
        catch (Exception exception)
        {
            return "First-execution output evidence could not be summarized (" + exception.GetType().Name +
                "); activation remains valid and visual confirmation is still required.";
        }
    }
    private string BuildOutputSummaryCore(IReadOnlyDictionary<string, object?>? outputs)
    {
        if (outputs is null || outputs.Count == 0) return "The first execution produced no declared output values.";
        // Declared outputs are keyed ignoring case. Ids differing only in case make ToDictionary
        // throw, which BuildOutputSummary catches.
        Dictionary<string, StationParameterDefinition> declared = _station?.Definition.Outputs
            .ToDictionary(definition => definition.Id, StringComparer.OrdinalIgnoreCase) ??
            new Dictionary<string, StationParameterDefinition>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        foreach (KeyValuePair<string, object?> entry in outputs.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Null values are dropped before counting. Both GeometryBase objects and Point3d
            // values count as preview geometry, but only GeometryBase types are listed by runtime
            // type name.
            object?[] values = FlattenOutputValues(entry.Value).Where(value => value is not null).ToArray();
            Rhino.Geometry.GeometryBase[] geometry = values.OfType<Rhino.Geometry.GeometryBase>().ToArray();
            Rhino.Geometry.Point3d[] points = values.OfType<Rhino.Geometry.Point3d>().ToArray();
            string[] types = geometry.GroupBy(value => value.GetType().Name, StringComparer.Ordinal)
                .OrderBy(group => group.Key, StringComparer.Ordinal)
                .Select(group => $"{group.Key}={group.Count()}").ToArray();
            string declaredType = declared.TryGetValue(entry.Key, out StationParameterDefinition? definition)
                ? $"{definition.Type}/{definition.Access}" : "undeclared";
            var parts = new List<string> { $"{values.Length} value(s)", $"{geometry.Length + points.Length} preview-geometry value(s)" };
            if (types.Length > 0) parts.Add(string.Join(", ", types));
            if (TryBuildOutputBoundingBox(geometry, points, out string bounds)) parts.Add(bounds);
            lines.Add($"- `{entry.Key}` ({declaredType}): {string.Join("; ", parts)}.");
        }
        // This closing line is always appended, even when every entry is empty.
        lines.Add("- This is first-execution output evidence, not proof that the Rhino viewport is framed, visible or visually correct.");
        return string.Join("\n", lines);
    }
    private static bool TryBuildOutputBoundingBox(IReadOnlyList<Rhino.Geometry.GeometryBase> geometry, IReadOnlyList<Rhino.Geometry.Point3d> points, out string summary)
    {
        // Geometry with an invalid bounding box is skipped. Each point becomes a zero-size box, so
        // a single point yields identical min and max corners.
        List<Rhino.Geometry.BoundingBox> boxes = geometry.Select(value => value.GetBoundingBox(accurate: true)).Where(box => box.IsValid).ToList();
        boxes.AddRange(points.Select(point => new Rhino.Geometry.BoundingBox(point, point)));
        if (boxes.Count == 0) { summary = string.Empty; return false; }
        // The combined box takes the minimum and maximum per axis across all boxes. Coordinates
        // are formatted invariantly to at most three decimals, so 1.23456 prints as 1.235.
        var minimum = new Rhino.Geometry.Point3d(boxes.Min(box => box.Min.X), boxes.Min(box => box.Min.Y), boxes.Min(box => box.Min.Z));
        var maximum = new Rhino.Geometry.Point3d(boxes.Max(box => box.Max.X), boxes.Max(box => box.Max.Y), boxes.Max(box => box.Max.Z));
        summary = System.FormattableString.Invariant($"bbox min ({minimum.X:0.###}, {minimum.Y:0.###}, {minimum.Z:0.###}) max ({maximum.X:0.###}, {maximum.Y:0.###}, {maximum.Z:0.###})");
        return true;
    }
}
