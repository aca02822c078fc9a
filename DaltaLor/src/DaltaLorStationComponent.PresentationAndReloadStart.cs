/*
 * Builds and maintains a Grasshopper Station component's canvas presence and staged source
 * reloads. Static helpers stamp auto-input canvas objects from their specs, and parameter edits
 * and nickname changes are locked. Styled previews are drawn per output, and presentation and
 * layout settings are saved and restored. A manual presentation refresh can be scheduled for a
 * later solution. A verified reload first snapshots the current Station, its compiled code and its
 * parameter data, then swaps in the compiled candidate and writes a pending receipt; the pending
 * state in `_verifiedReload` is finished when a solution ends. `_reloadRecoveryBlocked` is shared
 * by these paths, and once it is set the presentation refresh stops and reloads are refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DaltaLor.Core;
using DaltaLor.Runtime;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
namespace DaltaLor { public partial class DaltaLorStationComponent : GH_Component, IGH_VariableParameterComponent, IDaltaLorAttachedLayoutProfile, IDaltaLorDeferredCanvasPlacement, IDaltaLorWorkflowBundleStation
    {
        /// <summary>
        /// Each Configure helper names the object from the spec's parameter id plus a suffix, shows
        /// the spec label as its nickname and stores the given marker in Description; a toggle with
        /// no default boolean starts false.
        /// </summary>
        private static void ConfigureToggle(GH_BooleanToggle toggle, StationAutoInputUiSpec spec, string marker)
        {
            toggle.Name = spec.ParameterId + " Input"; toggle.NickName = spec.Label; toggle.Description = marker;
            toggle.Value = spec.DefaultBoolean ?? false;
        }

        /// <summary>
        /// A missing default text leaves the panel empty rather than null.
        /// </summary>
        private static void ConfigurePanel(GH_Panel panel, StationAutoInputUiSpec spec, string marker)
        {
            panel.Name = spec.ParameterId + " Input"; panel.NickName = spec.Label; panel.Description = marker;
            panel.SetUserText(spec.DefaultText ?? string.Empty);
        }

        /// <summary>
        /// Buttons get only the shared name, nickname and marker fields; the spec holds no value
        /// for them.
        /// </summary>
        private static void ConfigureButton(GH_ButtonObject button, StationAutoInputUiSpec spec, string marker)
        {
            button.Name = spec.ParameterId + " Input"; button.NickName = spec.Label; button.Description = marker;
        }

        /// <summary>
        /// Rebuilds the drop-down from scratch, so items left over from an earlier configuration
        /// are discarded; a null Options list gives an empty list with nothing selected.
        /// </summary>
        private static void ConfigureValueList(GH_ValueList valueList, StationAutoInputUiSpec spec, string marker)
        {
            valueList.Name = spec.ParameterId + " Input"; valueList.NickName = spec.Label; valueList.Description = marker;
            valueList.ListMode = GH_ValueListMode.DropDown;
            valueList.ListItems.Clear();
            foreach (StationAutoInputUiOptionSpec option in spec.Options ?? Array.Empty<StationAutoInputUiOptionSpec>())
                valueList.ListItems.Add(new GH_ValueListItem(option.Label, option.Expression) { Selected = option.Selected });
            // When options exist but none is marked selected, the first becomes selected; for
            // example, options A, B, C all unselected make A the active value.
            if (valueList.ListItems.Count > 0 && !valueList.ListItems.Any(item => item.Selected)) valueList.ListItems[0].Selected = true;
            valueList.ExpireSolution(false);
        }

        /// <summary>
        /// Geometry inputs are marked optional, so leaving them unwired does not stop the component
        /// from solving; their name uses a different suffix from the canvas-object helpers.
        /// </summary>
        private static void ConfigureGeometryInput(IGH_Param parameter, StationAutoInputUiSpec spec, string marker)
        {
            parameter.Name = spec.ParameterId + " Geometry Input"; parameter.NickName = spec.Label; parameter.Description = marker;
            parameter.Optional = true;
        }

        /// <summary>
        /// All four variable-parameter hooks refuse changes, so ports cannot be added or removed
        /// from the canvas; the port set comes only from the applied schema.
        /// </summary>
        bool IGH_VariableParameterComponent.CanInsertParameter(GH_ParameterSide side, int index) => false;
        bool IGH_VariableParameterComponent.CanRemoveParameter(GH_ParameterSide side, int index) => false;
        IGH_Param IGH_VariableParameterComponent.CreateParameter(GH_ParameterSide side, int index) => null;
        bool IGH_VariableParameterComponent.DestroyParameter(GH_ParameterSide side, int index) => false;

        /// <summary>
        /// Nicknames of every input and output are made read-only on each maintenance pass.
        /// </summary>
        public void VariableParameterMaintenance()
        {
            foreach (IGH_Param param in Params.Input.Concat(Params.Output)) param.MutableNickName = false;
        }

        /// <summary>
        /// Returns a style only for an output port whose Description parses to an id found among
        /// the loaded definition's outputs; an input port, an unparsable description, an unknown id
        /// or no loaded Station all give null.
        /// </summary>
        internal StationDisplayStyle? OutputDisplay(IGH_Param port) { return Params.Output.Contains(port) && ParameterIdentity.TryReadId(port.Description, out string id) ? _station?.Definition.Outputs.FirstOrDefault(p => p.Id == id)?.Display : null; }
        /// <summary>
        /// Draws one preview pass, meshes or wires depending on the flag. Inputs that carry wired
        /// data are previewed together with the outputs.
        /// </summary>
        private void DrawStyledPreview(IGH_PreviewArgs args, bool meshes)
        {
            if (Hidden || Locked) return;
            double? opacity = GlobalPreviewOpacity.Resolve(this);
            // A null opacity means no override and drawing continues; only a resolved value of
            // zero or less skips the whole pass.
            if (opacity <= 0) return;
            using OpacityPreviewArgs? styled = opacity is { } value ? new OpacityPreviewArgs(args, value) : null; var previewArgs = styled ?? args;
            // One stopwatch spans all parameters, so styled drawing shares a single budget of
            // about 12 ms across the pass.
            Stopwatch watch = Stopwatch.StartNew();
            foreach (IGH_Param output in Params.Input.Where(p => p.DataType == GH_ParamData.remote).Concat(Params.Output))
            {
                if (output is not IGH_PreviewObject preview || preview.Hidden || !preview.IsPreviewCapable) continue;
                StationDisplayStyle? style = OutputDisplay(output);
                if (style is null)
                {
                    // Vertex-coloured meshes get custom drawing only under an opacity override and
                    // while the component is not selected; other unstyled data uses the
                    // parameter's own preview.
                    if (meshes && opacity is not null && Attributes?.Selected != true && output.VolatileData.AllData(true).OfType<GH_Mesh>().Any(m => m.Value?.VertexColors.Count > 0))
                    {
                        foreach (IGH_Goo item in output.VolatileData.AllData(true))
                            if (item is GH_Mesh gh && gh.Value is { VertexColors.Count: > 0 } mesh) StationCadPreview.DrawColoredMesh(previewArgs, mesh);
                            else if (item is IGH_PreviewData fallback) fallback.DrawViewportMeshes(new GH_PreviewMeshArgs(args.Viewport, args.Display, previewArgs.ShadeMaterial, args.MeshingParameters));
                    }
                    else if (meshes) preview.DrawViewportMeshes(previewArgs); else preview.DrawViewportWires(previewArgs);
                }
                else foreach (IGH_GeometricGoo geometry in output.VolatileData.AllData(true).OfType<IGH_GeometricGoo>())
                    StationCadPreview.Draw(previewArgs, geometry, StationCadPreview.WithOpacity(style, opacity), meshes, Attributes?.Selected == true, Math.Max(0, 12 - (int)watch.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Presentation, ManualPresentationManaged and the three Layout values are persisted by
        /// Write and restored by Read.
        /// </summary>
        internal StationPresentationOptions? Presentation { get; set; }
        internal bool ManualPresentationManaged { get; set; }
        internal Guid LayoutWorkflowId { get; set; }
        internal int LayoutStep { get; set; }
        internal float LayoutLaneOffset { get; set; }
        internal StationDefinition? PresentationDefinition => _station?.Definition;
        internal string ActivePresentationMarkdown => _station?.Markdown ?? string.Empty;
        /// <summary>
        /// Both indexes are looked up again on every access rather than cached.
        /// </summary>
        internal int PresentationGuideIndex => FindGuidanceOutputIndex();
        internal int PresentationCodeIndex => FindOutputIndex(RunningStationMarkdownOutputMarker);

        internal void PrepareManualPresentationControls(GH_Document document) => EnsureStationHistoryUi(document);

        /// <summary>
        /// Hashes only the interface-facing parts of a definition. Code, display styles and other
        /// fields leave the hash unchanged. The result is the uppercase hex of a SHA-256, 64
        /// characters, compared ordinally against the stored value.
        /// </summary>
        private static string PresentationInterfaceSha(StationDefinition definition)
        {
            string material = JsonSerializer.Serialize(new
            {
                Inputs = definition.Inputs.Select(p => new { p.Id, p.Name, p.Type, p.Access, p.UiHint, p.Tags, p.ProjectSource?.ControlId }),
                Outputs = definition.Outputs.Select(p => new { p.Id, p.Name, p.Type, p.Access })
            });
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        }

        private void RefreshManualPresentationIfNeeded(GH_Document document)
        {
            // No refresh happens while detached, with nothing loaded, during a pending verified
            // reload, or after an unverified rollback.
            if (!IsAttachedTo(document) || _station is null || _verifiedReload is not null || _reloadRecoveryBlocked) return;
            string definitionSha = PresentationInterfaceSha(_station.Definition);
            // Proceeds when a new presentation is pending, or when a managed presentation exists
            // and the interface hash differs from the stored one; a matching hash on a managed
            // Station returns here.
            if (!_newManualPresentationPending && (!ManualPresentationManaged || Presentation is null || definitionSha.Equals(ManualPresentationInterfaceSha,
                StringComparison.Ordinal))) return;
            // The pending flag is cleared before the attempt, so a failed layout is not retried
            // through this flag.
            _newManualPresentationPending = false;
            try
            {
                // Uses the Station's own options, otherwise the document's module layout options
                // when an agent-start component is on the canvas, otherwise the defaults.
                StationPresentationOptions options = Presentation ?? (document.Objects.OfType<DaltaLorAgentStartV3Component>().Any()
                    ? StationModuleLayout.DocumentOptions(document) : StationPresentationOptions.Default);
                GrasshopperCanvasPlanExecutor.ApplyManualStationPresentation(document, this, options, definitionSha);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
            {
                // An unknown canvas outcome sets the block flag, which also stops later refreshes
                // and verified reloads.
                if (exception is CanvasPlanOutcomeUnknownException) _reloadRecoveryBlocked = true;
                string message = exception is CanvasPlanOutcomeUnknownException
                    ? "Manual Station presentation rollback is unverified; stop and inspect the Canvas: " + exception.Message
                    : "Manual Station presentation was preserved after a layout failure: " + exception.Message;
                _schemaWarnings.Add(message);
                WriteStationLog(StationLogLevel.Error, message + " Diagnostic: " + exception);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            }
        }

        private void ScheduleManualPresentationRefresh(GH_Document document)
        {
            // Only one refresh is queued at a time, and only for managed Stations or a pending new
            // presentation.
            if ((!ManualPresentationManaged && !_newManualPresentationPending) || _manualPresentationRefreshScheduled) return;
            _manualPresentationRefreshScheduled = true;
            document.ScheduleSolution(2, scheduledDocument =>
            {
                // The flag is cleared inside the callback so a later change can queue another
                // refresh.
                _manualPresentationRefreshScheduled = false;
                RefreshManualPresentationIfNeeded(scheduledDocument);
                // Expiring without an immediate recompute lets the scheduled solution recompute
                // this component after its layout may have changed.
                if (IsAttachedTo(scheduledDocument)) ExpireSolution(false);
            });
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("GlobalPreview239", UseGlobalPreview);
            // The interface hash is written only for managed presentations, and the layout fields
            // only when a workflow id is set.
            if (ManualPresentationManaged)
            {
                writer.SetBoolean("ManualPresentation240", true);
                writer.SetString("ManualPresentationInterfaceSha240", ManualPresentationInterfaceSha);
            }
            if (Presentation is not null) writer.SetString("StationPresentationV1", Presentation.Serialize());
            if (LayoutWorkflowId != Guid.Empty)
            {
                writer.SetGuid("LayoutWorkflowId", LayoutWorkflowId);
                writer.SetInt32("LayoutStep", LayoutStep);
                writer.SetDouble("LayoutLaneOffset", LayoutLaneOffset);
            }
            return base.Write(writer);
        }
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Each missing key falls back to a default, so files without these entries read as
            // unmanaged, without a presentation and unassigned to a workflow.
            UseGlobalPreview = reader.ItemExists("GlobalPreview239") && reader.GetBoolean("GlobalPreview239");
            // Cleared on every read, whether or not the preview key was present.
            _createGlobalPreview = false;
            ManualPresentationManaged = reader.ItemExists("ManualPresentation240") && reader.GetBoolean("ManualPresentation240");
            ManualPresentationInterfaceSha = reader.ItemExists("ManualPresentationInterfaceSha240") ? reader.GetString("ManualPresentationInterfaceSha240") : string.Empty;
            Presentation = reader.ItemExists("StationPresentationV1") ? StationPresentationOptions.Parse(reader.GetString("StationPresentationV1")) : null;
            LayoutWorkflowId = reader.ItemExists("LayoutWorkflowId") ? reader.GetGuid("LayoutWorkflowId") : Guid.Empty;
            LayoutStep = reader.ItemExists("LayoutStep") ? reader.GetInt32("LayoutStep") : 0;
            LayoutLaneOffset = reader.ItemExists("LayoutLaneOffset") ? (float)reader.GetDouble("LayoutLaneOffset") : 0;
            // Offsets that are not finite or lie beyond ±1200 reset to 0; for example, 1500
            // becomes 0 and -800 is kept.
            if (!float.IsFinite(LayoutLaneOffset) || Math.Abs(LayoutLaneOffset) > 1200) LayoutLaneOffset = 0;
            return base.Read(reader);
        }
        /// <summary>
        /// True only when the code is identical and the serialized definitions match after the
        /// "name" and "nickname" keys are removed; members serialized under other keys stay in the
        /// comparison.
        /// </summary>
        private static bool IsOnlyReadableNameChange(ParsedStation before, ParsedStation after)
        {
            if (before.Code != after.Code) return false;
            JsonObject left = JsonSerializer.SerializeToNode(before.Definition)!.AsObject();
            JsonObject right = JsonSerializer.SerializeToNode(after.Definition)!.AsObject();
            left.Remove("name"); left.Remove("nickname"); right.Remove("name"); right.Remove("nickname");
            return JsonNode.DeepEquals(left, right);
        }
        private bool KeepPendingReload()
        {
            // A blocked recovery always keeps the pending state. Otherwise it is kept only while
            // the Station file still hashes, case-insensitively, to the pending candidate's
            // fingerprint.
            if (_reloadRecoveryBlocked) return true;
            VerifiedReload? pending = _verifiedReload;
            return pending is not null && _layout is not null && StationFileFingerprint.ComputeSha256(_layout.StationFilePath)
                .Equals(pending.CandidateSha, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Restores the previous source after a recorded rollback. Returns false when no receipt is
        /// readable, when it belongs to another Station, when it is not a rollback, or when its
        /// candidate hash differs from the current file hash.
        /// </summary>
        private bool LoadVerifiedRetainedSource(ProjectLayout layout, string fileSha, ProjectManifest manifest)
        {
            StationReloadReceiptProof proof;
            if (!StationReloadReceiptStore.TryReadProof(layout.StationReloadLatestReceiptFilePath, out proof) || proof is null ||
                proof.StationId != InstanceGuid.ToString("D")) return false;
            if (proof.Status == StationReloadReceiptStatus.OutcomeUnknown)
            {
                _reloadRecoveryBlocked = true;
                // An unknown outcome blocks automatic reloads as well as failing this load.
                throw new InvalidOperationException("RELOAD_OUTCOME_UNKNOWN: Preserve evidence; automatic reload is blocked until recovery is diagnosed.");
            }
            if (proof.Status != StationReloadReceiptStatus.RolledBack ||
                !proof.CandidateSha256.Equals(fileSha, StringComparison.OrdinalIgnoreCase)) return false;
            // Single throws unless the manifest holds exactly one entry for this instance id.
            if (!string.Equals(manifest.Stations.Single(s => s.InstanceId == InstanceGuid.ToString("D")).StationContentSha256,
                proof.LoadedSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Verified rollback and manifest disagree; preserve the candidate and diagnose.");
            ParsedStation previous = StationActiveStateStore.Read(layout.StationFilePath, InstanceGuid.ToString("D"), proof.LoadedSha256);
            StationExecutionProfile profile = ExecutionContract.Resolve(previous.Definition.ExecutionMode, previous.Definition.Execution);
            if (!IsSupportedExecutionProfile(profile)) throw new InvalidOperationException("Retained execution profile is unavailable.");
            // Compilation and the profile check come before any field is assigned, so a failure
            // leaves the current Station state untouched.
            CompiledStation compiled = _compiler.Compile(previous.Code, previous.Definition.Outputs);
            ApplyParameterSchema(previous.Definition); _station = previous; _compiledStation = compiled; _loadedStationContentSha256 = proof.LoadedSha256;
            ApplyReadableNameToComponent(previous.Definition.Nickname);
            // The load succeeds, but the error text is still set so the rollback stays visible
            // next to the restored source.
            _loadError = "The last reload was rolled back. The verified previous source is loaded; the rejected candidate remains available for repair.";
            SetCanvasStatus("Verified previous source");
            return true;
        }

        private void BeginVerifiedReload(ParsedStation candidate, string fingerprint, string trigger, string changes,
            StationStructuralEditGrant grant = null)
        {
            // Requires a loaded Station, its compiled code and a document, and refuses while
            // recovery is blocked; an earlier pending reload is finished as superseded.
            if (_layout is null || _station is null || _compiledStation is null) throw new InvalidOperationException("A loaded Station is required for a verified reload.");
            GH_Document document = OnPingDocument() ?? throw new InvalidOperationException("Document unavailable.");
            if (_reloadRecoveryBlocked) throw new InvalidOperationException("Reload recovery is unverified; stop and inspect evidence.");
            if (_verifiedReload is not null) FinishVerifiedReload("Superseded by another explicitly evaluated candidate.");
            ParsedStation previous = _station!; string oldSha = _loadedStationContentSha256!;
            // Validation and compilation happen before any state changes; a failure here throws
            // with the current Station still active.
            AiStationWorkflow.ValidateGeneratedCodeAgainstInterface(candidate, candidate.Code);
            CompiledStation compiled = _compiler.Compile(candidate.Code, candidate.Definition.Outputs);
            string stationPath = _layout.StationFilePath;
            GrasshopperFullStationHostTransactionAdapter adapter = new(this, previous,
                FullStationCandidate.ComputeSourceSha256(previous.Markdown),
                redo => RestoreVerifiedReloadHistory(document, stationPath, redo ? candidate.Markdown : previous.Markdown));
            VerifiedReload? pending = null;
            try
            {
                // The file must still hash to the fingerprint the candidate was read with;
                // otherwise nothing is activated.
                if (!StationFileFingerprint.ComputeSha256(stationPath).Equals(fingerprint, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Candidate changed before reload; no activation attempted.");
                IFullStationHostRollbackState snapshot = adapter.CaptureRollbackState(
                    FullStationCandidate.ComputeSourceSha256(previous.Markdown));
                // The pending record holds everything the finish step may need to restore the
                // earlier state: the earlier Station and compiled code, the rollback snapshot and
                // a copy of every parameter's data.
                pending = new VerifiedReload { Previous = previous, PreviousCompiled = _compiledStation!, SourceSha = oldSha, CandidateSha = fingerprint,
                    Trigger = trigger, Changes = changes, Adapter = adapter, Snapshot = snapshot, Data = CaptureReloadData(), Grant = grant };
                adapter.BeginTransaction("DaltaLor verified Station reload");
                _verifiedReload = pending;
                // From here the candidate's schema, source and compiled code replace the active
                // ones; the receipt marks them pending until a full solution completes.
                ApplyParameterSchema(candidate.Definition); EnsureAutoInputUi(document, candidate.Definition);
                adapter.SetReloadDefinitions(candidate.Definition);
                ResetLocalWorkerState(); _compiledStation = compiled; _station = candidate;
                _loadedStationContentSha256 = fingerprint; _loadError = null; _lastRuntimeError = null; _structuralReloadPending = null;
                _pendingExternalReloadExecution = new PendingExternalReloadExecution(fingerprint, oldSha, changes, null, null, trigger);
                WriteReloadReceipt(StationReloadReceiptStatus.PendingExecution, fingerprint, true, true, true, false, changes,
                    "Compiled candidate staged; activation awaits the complete Grasshopper solution.", trigger, oldSha, "");
                BindStationFileMonitor(_layout, fingerprint); SetCanvasStatus("Validating reload");
            }
            catch
            {
                if (pending is not null && ReferenceEquals(_verifiedReload, pending)) FinishVerifiedReload("Candidate staging failed before its first solution.");
                // The compiled candidate is disposed only if it was never installed as the active
                // compiled Station.
                if (!ReferenceEquals(_compiledStation, compiled)) compiled.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Copies every input and output tree with fresh paths and duplicated items, so later
        /// solutions do not alter the snapshot. Empty branches are kept through EnsurePath, and
        /// null items are kept as null.
        /// </summary>
        private List<(IGH_Param Param, GH_Structure<IGH_Goo> Data)> CaptureReloadData()
        {
            List<(IGH_Param, GH_Structure<IGH_Goo>)> snapshot = new();
            foreach (IGH_Param param in Params.Input.Concat(Params.Output))
            {
                GH_Structure<IGH_Goo> copy = new();
                foreach (GH_Path path in param.VolatileData.Paths)
                {
                    copy.EnsurePath(new GH_Path(path));
                    foreach (object? item in param.VolatileData.get_Branch(path))
                        copy.Append(((IGH_Goo?)item)?.Duplicate(), new GH_Path(path));
                }
                snapshot.Add((param, copy));
            }
            return snapshot;
        }

        private void ReloadSolutionEnded(object? sender, GH_SolutionEventArgs args)
        {
            // Any pending verified reload is finished with no reason text once a solution ends;
            // with none pending, nothing happens.
            if (_verifiedReload is not null) FinishVerifiedReload(null);
        }
    } }
