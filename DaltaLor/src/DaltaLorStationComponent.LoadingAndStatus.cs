/*
 * Keeps the station component tied to its folder on disk. When the component is deleted from the
 * canvas, its folder is archived and its entry is removed from the project manifest. LoadStation
 * resets per-load state, then parses, validates and compiles station.md before it changes any file
 * or folder, and rolls those changes back if a later step fails. Before and after each change it
 * compares SHA-256 fingerprints of station.md, so an edit made mid-reload aborts the reload, and
 * its finally block rebinds the file monitor. The remaining methods build the canvas message and
 * the development-status flags that feed the guidance output.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using DaltaLor.Core;
using DaltaLor.Runtime;
using Rhino.Geometry;
using StationCore = global::DaltaLor.Core;

namespace DaltaLor
{
    public partial class DaltaLorStationComponent : GH_Component, IGH_VariableParameterComponent, IDaltaLorAttachedLayoutProfile, IDaltaLorDeferredCanvasPlacement, IDaltaLorWorkflowBundleStation
    {
        /// <summary>
        /// Runs for any deletion in the document and returns early unless this component is among
        /// the deleted objects. The folder is archived only when the document is not closing, no
        /// canvas plan mutation is running, and the document has a saved file path, because the
        /// project layout is derived from that path.
        /// </summary>
        private void DocumentObjectsDeleted(object? sender, GH_DocObjectEventArgs args)
        {
            if (!args.Objects.Any(candidate => ReferenceEquals(candidate, this)))
                return;
            try
            {
                GH_Document? document;
                if (!_documentIsClosing
                    && (document = sender as GH_Document) is not null
                    && !GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document)
                    && document.IsFilePathDefined
                    && !string.IsNullOrWhiteSpace(document.FilePath))
                {
                    // _layout is replaced with the removed station's resolved layout before the
                    // log entry and the archive move.
                    var removedLayout = StationFolderLifecycle.ResolveActiveLayout(ProjectLayout.FromDocument(document.FilePath, InstanceGuid));
                    DaltaLorProjectBootstrap.Ensure(removedLayout);
                    _layout = removedLayout;
                    WriteStationLog(StationLogLevel.Information, "Component removed from canvas; moving its station folder from active to removed.");
                    StationFolderLifecycle.Archive(removedLayout);
                    ProjectManifestStore.RemoveStation(removedLayout, InstanceGuid);
                }
            }
            catch (Exception ex)
            {
                // The error is logged, not rethrown, so a failed folder move does not escape the
                // deletion event handler.
                WriteStationLog(StationLogLevel.Error, "Could not move removed component folder: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // Sits in finally so the component stops receiving document events even when
                // archiving throws.
                UnsubscribeFromDocumentEvents();
            }
        }

        /// <summary>
        /// KeepPendingReload can veto the whole load. Otherwise the previous station, compiled
        /// station and fingerprint are captured before any state is reset, so a failed candidate
        /// can be compared with them and reported against them.
        /// </summary>
        private void LoadStation(GH_Document document)
        {
            if (KeepPendingReload()) return;
            DisposeStationFileMonitor();
            RejectSupersededPendingExternalReload();
            // A station counts as working only when both the parsed and the compiled station are
            // present.
            bool hadWorkingStation = _station is not null && _compiledStation is not null;
            ParsedStation? oldWorkingStation = _station;
            string oldWorkingFingerprint = _loadedStationContentSha256 ?? string.Empty;
            string? stationFingerprint = null;
            ProjectLayout? reloadedLayout = null;
            FullStationCandidateDiffResult? workDiff = null;
            bool candidateParsed = false, candidateCompiled = false;
            // Errors, warnings and worker state from the previous load are cleared up front, so
            // every outcome below starts from a clean slate.
            _loadError = null;
            _structuralReloadPending = null;
            _lastRuntimeError = null;
            _schemaWarnings.Clear();
            ResetLocalWorkerState();
            _projectId = null;
            SetCanvasStatus("Reloading");

            // For an unsaved document there is no folder to load from. Layout and station are
            // cleared, the status stays "Reloading", and no monitor is bound because
            // reloadedLayout is still null.
            if (!document.IsFilePathDefined || string.IsNullOrWhiteSpace(document.FilePath))
            {
                _layout = null;
                _station = null;
                return;
            }

            try
            {
                var candidateBaseLayout = ProjectLayout.FromDocument(document.FilePath, InstanceGuid);
                DaltaLorProjectBootstrap.Ensure(candidateBaseLayout);
                // Restore reports whether the folder had been archived. That value picks the
                // "Restored removed station folder" message at the end.
                bool wasArchived = StationFolderLifecycle.Restore(candidateBaseLayout);
                var layout = StationFolderLifecycle.ResolveActiveLayout(candidateBaseLayout);
                layout.EnsureDirectories();
                var manifest = ProjectManifestStore.LoadOrCreate(layout);
                _projectId = manifest.ProjectId;
                string? manifestNickname = manifest.Stations
                    .FirstOrDefault(entry => entry.InstanceId.Equals(InstanceGuid.ToString("D"), StringComparison.OrdinalIgnoreCase))?.Nickname;
                _layout = layout;
                reloadedLayout = layout;
                var bootstrapResult = StationFileBootstrap.EnsureStationFile(layout, InstanceGuid);
                // The |= only sets the flag here and never clears it, so a pending first
                // definition survives later reloads.
                _firstDefinitionPending |= bootstrapResult.Action == StationFileBootstrapAction.CreatedDefault;
                if (bootstrapResult.Action == StationFileBootstrapAction.CreatedDefault
                    && !GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document)
                    && Presentation is null)
                {
                    // A new manual presentation is requested only for a freshly created default
                    // file, outside a plan mutation, and only when no presentation exists yet.
                    _newManualPresentationPending = true;
                }
                string parsedFingerprint = StationFileFingerprint.ComputeSha256(layout.StationFilePath);
                stationFingerprint = parsedFingerprint;
                // On a load with no working station, a retained source verified against this
                // fingerprint can satisfy the load. The early return still reaches finally, which
                // binds the monitor.
                if (!hadWorkingStation && LoadVerifiedRetainedSource(layout, parsedFingerprint, manifest)) return;
                var parsed = StationParser.ParseFile(layout.StationFilePath);
                // The file's station ID must parse as a GUID equal to this component's
                // InstanceGuid. Otherwise the load aborts before anything is written.
                if (!Guid.TryParse(parsed.Definition.StationId, out var parsedStationId) || parsedStationId != InstanceGuid)
                    throw new StationFormatException("station.md belongs to a different full Station ID; nothing was adopted or overwritten.");
                // The unmodified markdown is kept so that the rollback below can restore it if the
                // renamed version has already been written.
                string original = parsed.Markdown;
                candidateParsed = true;
                var profile = ExecutionContract.Resolve(parsed.Definition.ExecutionMode, parsed.Definition.Execution);
                if (!IsSupportedExecutionProfile(profile)) throw new InvalidOperationException($"Execution profile '{profile.DisplayName}' is valid but its executor is not available yet.");
                // The readable name is chosen from the manifest nickname, the component NickName,
                // the definition's nickname and the current folder name.
                var naming = StationReadableNameSynchronizer.Resolve(new StationReadableNameRequest(manifestNickname, NickName, parsed.Definition.Nickname, ExtractReadableFolderName(layout)));
                var namedDefinition = StationReadableNameSynchronizer.ApplyToDefinition(parsed.Definition, naming.ReadableName);
                bool definitionChanged = !ReferenceEquals(namedDefinition, parsed.Definition);
                // When the name changes the definition, the rebuilt markdown is parsed again so
                // that parsed matches exactly what will be written to disk.
                if (definitionChanged) parsed = StationParser.Parse(StationDocumentStore.Build(namedDefinition, parsed.Markdown));
                if (oldWorkingStation is not null && !oldWorkingStation.Definition.StationId.Equals(parsed.Definition.StationId, StringComparison.OrdinalIgnoreCase))
                    throw new StationFormatException("The candidate changed the stable Station ID. The last working Station and registered path remain authoritative.");
                workDiff = oldWorkingStation is null ? null : FullStationCandidateDiffer.Compare(oldWorkingStation, parsed);
                // A content change to a working station, beyond a pure rename, is not compiled
                // here for synchronous profiles; it goes to BeginVerifiedReload instead. A rename
                // combined with a code or interface change is rejected outright.
                if (hadWorkingStation && oldWorkingStation is not null && !parsedFingerprint.Equals(oldWorkingFingerprint, StringComparison.OrdinalIgnoreCase) && !IsOnlyReadableNameChange(oldWorkingStation, parsed))
                {
                    if (profile.RunsInCurrentRhinoSynchronously || IsSynchronousLocalComputeProfile(profile))
                    {
                        if (definitionChanged || !StationReadableNameSynchronizer.AreEquivalent(oldWorkingStation.Definition.Nickname, parsed.Definition.Nickname))
                            throw new StationFormatException("Rename the Station separately before changing its code or interface.");
                        BeginVerifiedReload(parsed, parsedFingerprint, "explicit manual Reload", FormatReloadDiff(workDiff));
                        return;
                    }
                }
                var candidateLayout = layout.WithReadableName(naming.ReadableName);
                // Compilation runs before any file, folder or manifest change, so compile errors
                // leave the disk untouched. Until it is committed, this compiled station is owned
                // locally.
                var compiled = _compiler.Compile(parsed.Code, parsed.Definition.Outputs);
                candidateCompiled = true;
                bool markdownWritten = false, directoryChanged = false;
                string nextFingerprint;
                try
                {
                    // Guards against an external edit between hashing and compiling: the file must
                    // still match the parsed fingerprint.
                    string currentFingerprint = StationFileFingerprint.ComputeSha256(layout.StationFilePath);
                    if (!parsedFingerprint.Equals(currentFingerprint, StringComparison.OrdinalIgnoreCase)) throw new IOException("station.md changed while it was being prepared; retry the reload.");
                    if (definitionChanged)
                    {
                        StationDocumentStore.WriteAtomically(layout.StationFilePath, parsed.Markdown);
                        markdownWritten = true;
                        // The fingerprint is recomputed after the renamed markdown is written, so
                        // the manifest and the later check describe the written content.
                        parsedFingerprint = StationFileFingerprint.ComputeSha256(layout.StationFilePath);
                    }
                    // AlignActiveDirectory reports whether the folder moved, and that result
                    // drives the rollback.
                    directoryChanged = StationFolderLifecycle.AlignActiveDirectory(layout, candidateLayout);
                    candidateLayout.EnsureDirectories();
                    ApplyParameterSchema(parsed.Definition);
                    EnsureAutoInputUi(document, parsed.Definition);
                    // After the schema and UI updates, the file is hashed again at its possibly
                    // new location to catch edits made during those steps.
                    nextFingerprint = StationFileFingerprint.ComputeSha256(candidateLayout.StationFilePath);
                    if (!string.Equals(parsedFingerprint, nextFingerprint, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("station.md changed while it was being reloaded; retry the reload.");
                    ProjectManifestStore.UpsertStation(candidateLayout, parsed.Definition, InstanceGuid, stationContentSha256: parsedFingerprint);
                }
                catch
                {
                    // Disposes the uncommitted compiled station. The folder is moved back before
                    // the markdown is restored, because the original path lies under the old
                    // layout. A rollback failure is wrapped in an IOException; otherwise the
                    // original exception is rethrown to the outer handler.
                    compiled.Dispose();
                    try
                    {
                        if (directoryChanged) StationFolderLifecycle.AlignActiveDirectory(candidateLayout, layout);
                        if (markdownWritten) StationDocumentStore.WriteAtomically(layout.StationFilePath, original);
                    }
                    catch (Exception rollback)
                    {
                        throw new IOException("Reload failed and the Station file/folder rollback also failed: " + rollback.Message, rollback);
                    }
                    throw;
                }
                // Commit point: layout, compiled station, parsed station and fingerprint change
                // together, and the old compiled station is disposed only after its replacement is
                // ready.
                _layout = candidateLayout;
                reloadedLayout = candidateLayout;
                _compiledStation?.Dispose();
                _compiledStation = compiled;
                _station = parsed;
                _loadedStationContentSha256 = parsedFingerprint;
                stationFingerprint = parsedFingerprint;
                ApplyReadableNameToComponent(naming.ReadableName);
                ScheduleStationHistoryUi(document);
                try
                {
                    // A reconciliation failure does not undo the commit; it becomes a schema
                    // warning and a log entry.
                    ReconcileStationFolders(document, candidateLayout);
                }
                catch (Exception ex)
                {
                    _schemaWarnings.Add("Station loaded, but project folder reconciliation needs attention: " + ex.Message);
                    WriteStationLog(StationLogLevel.Warning, "Post-reload folder reconciliation failed: " + ex.GetType().Name + ": " + ex.Message);
                }
                if (!string.Equals(parsed.Definition.StationId, InstanceGuid.ToString("D"), StringComparison.OrdinalIgnoreCase))
                    _schemaWarnings.Add("stationId differs from this component InstanceGuid. The component InstanceGuid remains authoritative for the folder mapping.");

                // Message precedence: a restored archive wins, then a name synchronization, then a
                // folder rename, then the bootstrap action.
                string result = wasArchived
                    ? "Restored removed station folder and reloaded"
                    : naming.Source != StationReadableNameSource.None && (naming.ChangedFromBaseline || definitionChanged || directoryChanged)
                        ? $"Synchronized readable name '{naming.ReadableName}' from {FormatReadableNameSource(naming.Source)} and reloaded"
                        : directoryChanged
                            ? "Renamed station folder to '" + Path.GetFileName(candidateLayout.StationDirectory) + "' and reloaded"
                            : bootstrapResult.Action switch
                            {
                                StationFileBootstrapAction.AdoptedAlternative => "Adopted '" + bootstrapResult.AdoptedFileName + "' as station.md and reloaded",
                                StationFileBootstrapAction.CreatedDefault => "Created default station.md and reloaded",
                                _ => "Reloaded"
                            };
                WriteStationLog(StationLogLevel.Information, $"{result} '{parsed.Definition.Name}' with {parsed.Definition.Inputs.Count} input(s) and {parsed.Definition.Outputs.Count} output(s).");
                // A receipt is written only when a working station existed and the content
                // fingerprint changed. The pending execution keeps both fingerprints and the diff
                // for the first solution after this reload.
                if (hadWorkingStation && !parsedFingerprint.Equals(oldWorkingFingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    WriteReloadReceipt(StationReloadReceiptStatus.PendingExecution, parsedFingerprint, true, workDiff?.IsComparable == true, true, true, FormatReloadDiff(workDiff),
                        "The user explicitly invoked Review & Reload station.md. Compilation completed before any Station name or folder mutation. Visual output and wires still require human verification.", "explicit manual Reload", oldWorkingFingerprint, string.Empty);
                    _pendingExternalReloadExecution = new PendingExternalReloadExecution(parsedFingerprint, oldWorkingFingerprint, FormatReloadDiff(workDiff), null, null, "explicit manual Reload: first solution");
                }
                SetCanvasStatus("Ready");
                ScheduleManualPresentationRefresh(document);
            }
            catch (Exception ex)
            {
                // The previous _station and _compiledStation stay in place, since they are
                // assigned only at the commit point. _layout may already point at the newly
                // resolved layout.
                _loadError = "station.md reload failed: " + ex.Message;
                WriteStationLog(StationLogLevel.Error, "Reload failed: " + ex.GetType().Name + ": " + ex.Message);
                // The rejected receipt records how far the candidate got. The fingerprint is empty
                // if the failure came before hashing.
                if (hadWorkingStation) WriteReloadReceipt(StationReloadReceiptStatus.Rejected, stationFingerprint ?? string.Empty, candidateParsed, workDiff?.IsComparable == true, candidateCompiled, false, FormatReloadDiff(workDiff), _loadError, "explicit manual Reload");
                SetCanvasStatus("Reload failed");
            }
            finally
            {
                // The monitor is rebound to whichever layout was reached, using a fresh hash of
                // the current file. A hashing failure is swallowed only when an earlier
                // fingerprint exists, and that fingerprint is then used.
                if (reloadedLayout is not null && File.Exists(reloadedLayout.StationFilePath))
                {
                    try { stationFingerprint = StationFileFingerprint.ComputeSha256(reloadedLayout.StationFilePath); } catch (Exception) when (stationFingerprint is not null) { }
                    if (stationFingerprint is not null)
                        BindStationFileMonitor(reloadedLayout, stationFingerprint);
                }
            }
        }

        /// <summary>
        /// Example: with a loaded "Sphere Station" that is ready, the message is "Sphere Station",
        /// a newline, then the short instance ID, "Ready" and the profile's compact name joined by
        /// " | ". With no station loaded, the title is "DaltaLor Station".
        /// </summary>
        protected void SetCanvasStatus(string status)
        {
            string title = _station?.Definition.Name ?? "DaltaLor Station";
            var profile = GetExecutionProfile();
            Message = $"{title}\n{ProjectLayout.GetShortInstanceId(InstanceGuid)} | {status} | {profile.CompactDisplayName}";
        }

        /// <summary>
        /// Returns the first output whose description starts with the guidance marker (ordinal
        /// compare), or -1 if there is none.
        /// </summary>
        private int FindGuidanceOutputIndex()
        {
            for (int index = 0; index < Params.Output.Count; index++)
            {
                if ((Params.Output[index].Description ?? string.Empty).StartsWith(GuidanceOutputMarker, StringComparison.Ordinal))
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// Does nothing when the component has no guidance output; otherwise it writes the guide
        /// built from the current development status.
        /// </summary>
        private void WriteGuidanceOutput(IGH_DataAccess dataAccess, GH_Document? document)
        {
            int index = FindGuidanceOutputIndex();
            if (index < 0)
                return;

            var status = ResolveDevelopmentStatus(document);
            dataAccess.SetData(index, BuildStationGuide(status));
        }

        private void WriteRunningStationMarkdownOutput(IGH_DataAccess dataAccess)
        {
            int index = FindOutputIndex(RunningStationMarkdownOutputMarker);
            // Writes an empty string when no station is loaded.
            if (index >= 0)
                dataAccess.SetData(index, _station?.Markdown ?? string.Empty);
        }

        /// <summary>
        /// Same prefix search as FindGuidanceOutputIndex, for any marker; returns the first match
        /// or -1.
        /// </summary>
        private int FindOutputIndex(string marker)
        {
            for (int index = 0; index < Params.Output.Count; index++)
            {
                if ((Params.Output[index].Description ?? string.Empty).StartsWith(marker, StringComparison.Ordinal))
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// Turns component, layout and station state into boolean milestones for
        /// StationDevelopmentStatusResolver.
        /// </summary>
        private StationDevelopmentStatus ResolveDevelopmentStatus(GH_Document? document)
        {
            bool saved = document is not null && document.IsFilePathDefined && !string.IsNullOrWhiteSpace(document.FilePath);
            bool defaultImplementation = IsDefaultSphereImplementation();
            string? nickname = StationReadableNameSynchronizer.Normalize(NickName);
            // The two generic default names never count as named. "Sphere" is excluded only while
            // the default sphere implementation is still in place.
            bool named = nickname is not null
                && !nickname.Equals("GL Station", StringComparison.OrdinalIgnoreCase)
                && !nickname.Equals("DaltaLor Station", StringComparison.OrdinalIgnoreCase)
                && (!defaultImplementation || !nickname.Equals("Sphere", StringComparison.OrdinalIgnoreCase));
            bool visionWritten = _layout is not null && HasMeaningfulText(ResolveStationVisionPath(_layout));
            bool tested = _station is not null && _station.Definition.Outputs.Count > 0 && !defaultImplementation;
            // Only parameters whose description carries an identity ID count. The station is
            // connected if such an input has sources, a definition input has a project source, or
            // such an output has recipients.
            bool connected = Params.Input.Where(parameter => ParameterIdentity.TryReadId(parameter.Description, out _))
                    .Any(parameter => parameter.SourceCount > 0)
                || (_station?.Definition.Inputs.Any(input => input.ProjectSource is not null) ?? false)
                || Params.Output.Where(parameter => ParameterIdentity.TryReadId(parameter.Description, out _))
                    .Any(parameter => parameter.Recipients.Count > 0);
            bool kernelReady = _station is not null && !string.IsNullOrWhiteSpace(_station.Code) && !defaultImplementation;
            bool reloadPending = false;
            if (saved && _layout is not null)
            {
                // If project control status cannot be read, the failure is swallowed and treated
                // as no reload pending.
                try { reloadPending = GetProjectControlStatus().RequiresReload; }
                catch
                {
                }
            }

            return StationDevelopmentStatusResolver.Resolve(new StationDevelopmentStatusRequest(
                saved,
                named,
                visionWritten,
                tested,
                connected,
                kernelReady,
                reloadPending,
                _loadError,
                _lastRuntimeError));
        }

        /// <summary>
        /// Recognises the untouched default station: the name, the center and radius inputs, the
        /// geometry output and the sphere constructor text must all match.
        /// </summary>
        private bool IsDefaultSphereImplementation()
        {
            if (_station is null)
                return false;
            var definition = _station.Definition;
            return definition.Name.Equals("Sphere Station", StringComparison.OrdinalIgnoreCase)
                && definition.Inputs.Any(input => input.Id.Equals("center", StringComparison.OrdinalIgnoreCase))
                && definition.Inputs.Any(input => input.Id.Equals("radius", StringComparison.OrdinalIgnoreCase))
                && definition.Outputs.Any(output => output.Id.Equals("geometry", StringComparison.OrdinalIgnoreCase))
                && _station.Code.Contains("new Sphere(center, radius)", StringComparison.Ordinal);
        }

        /// <summary>
        /// A missing file, whitespace-only content or a read error all yield false.
        /// </summary>
        private static bool HasMeaningfulText(string path)
        {
            try { return File.Exists(path) && !string.IsNullOrWhiteSpace(File.ReadAllText(path)); }
            catch { return false; }
        }

        private static string ResolveStationVisionPath(ProjectLayout layout)
        {
            // Falls back to the layout's default vision path only on AiStationWorkflowException;
            // other exceptions propagate.
            try { return AiStationWorkflow.ResolveVisionFilePath(layout); }
            catch (AiStationWorkflowException) { return layout.VisionFilePath; }
        }
    }
}
