/*
 * Carries out the station component's menu commands and its automatic reload of station.md. The
 * commands save and restore history snapshots, create and apply project variants, write live input
 * values back into station.md defaults and open the station folders or log in the system shell.
 * Reloads are requested when the nickname changes, when an unsaved document first gets a file
 * path, or when the file monitor reports a change to station.md. Monitor notices may arrive off
 * the UI thread, so they are passed to the UI thread and then into a scheduled solution. There, a
 * candidate must pass the parse, interface, compile and fingerprint gates before it replaces the
 * active Station. All of this shares _layout, _station, _compiledStation,
 * _loadedStationContentSha256, _loadError and _structuralReloadPending, plus flags that let only
 * one reload be scheduled at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using DaltaLor.Core;
using DaltaLor.Runtime;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace DaltaLor
{
    public partial class DaltaLorStationComponent : GH_Component, IGH_VariableParameterComponent, IDaltaLorAttachedLayoutProfile, IDaltaLorDeferredCanvasPlacement, IDaltaLorWorkflowBundleStation
    {
        /// <summary>
        /// Syncs first so that the snapshot holds the live input values. The sync throws on failure
        /// and nothing here catches it, so a failed sync aborts the save instead of storing stale
        /// defaults.
        /// </summary>
        private void ExecuteSaveStationState(string stateName)
        {
            if (_layout == null || _station == null)
            {
                return;
            }

            // reportToCanvas is false, so the sync adds no canvas message of its own; only the
            // remark at the end of this method appears.
            DaltaLorStationInputSyncSummary inputSummary = SyncCurrentInputDefaultsToStationFile(false, true);
            StationHistorySaveResult result = StationHistoryStore.SaveCurrent(_layout, _station.Definition.Name, null, null, stateName);
            // The list is read again after the save, so the new entry is in it and becomes the
            // selected item of the owned value list.
            UpdateOwnedStationHistoryValueList(StationHistoryStore.List(_layout), result.Entry.Reference);
            // Keeps the stored signature in step with the list that was just written into the
            // value list.
            _stationHistoryListSignature = BuildStationHistoryListSignature(StationHistoryStore.List(_layout));
            WriteStationLog(StationLogLevel.Information, string.Format(
                CultureInfo.InvariantCulture,
                "Saved station state '{0}' after syncing {1} current input value(s) to station.md.",
                result.Entry.FileName,
                inputSummary.UpdatedCount));
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Saved station state: " + result.Entry.FileName);
        }

        /// <summary>
        /// The restore happens before LoadStation, so the load reads the restored station.md and
        /// _station matches the selected history entry.
        /// </summary>
        private void ExecuteRestoreStationState(GH_Document document, string stateReference)
        {
            if (_layout == null)
            {
                return;
            }

            StationHistoryRestoreResult result = StationHistoryStore.Restore(_layout, stateReference);
            LoadStation(document);
            UpdateOwnedStationHistoryValueList(StationHistoryStore.List(_layout), result.Entry.Reference);
            _stationHistoryListSignature = BuildStationHistoryListSignature(StationHistoryStore.List(_layout));
            WriteStationLog(StationLogLevel.Information, "Restored station state '" + result.Entry.FileName + "' into active station.md.");
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Restored station state: " + result.Entry.FileName);
        }

        /// <summary>
        /// A menu click does not save at once; it schedules the save against the document. With no
        /// document, meaning the component is not on a canvas, it does nothing.
        /// </summary>
        private void SaveStationStateFromMenu()
        {
            GH_Document document = OnPingDocument();
            if (document == null)
            {
                return;
            }

            ScheduleStationHistoryAction(
                document,
                StationHistoryAction.Save,
                string.Empty);
        }

        /// <summary>
        /// Restore also goes through the scheduler, passing an empty reference, in the same way as
        /// the save.
        /// </summary>
        private void RestoreStationStateFromMenu()
        {
            GH_Document document = OnPingDocument();
            if (document == null)
            {
                return;
            }

            ScheduleStationHistoryAction(
                document,
                StationHistoryAction.Restore,
                string.Empty);
        }

        /// <summary>
        /// Syncs live inputs into station.md first so the variant captures them. Because
        /// throwOnFailure is true, a sync failure lands in the catch below, and no variant file is
        /// written.
        /// </summary>
        private void CreateProjectVariant()
        {
            if (_layout == null)
            {
                return;
            }

            try
            {
                SyncCurrentInputDefaultsToStationFile(false, true);
                string variantName = BuildVariantName();
                string path = VariantStore.CreateAndSaveFromProject(
                    _layout,
                    variantName,
                    "Created from project state via DaltaLor Station " + ProjectLayout.GetShortInstanceId(InstanceGuid) + ".");
                WriteStationLog(StationLogLevel.Information, "Created project variant '" + Path.GetFileName(path) + "'.");
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Created project variant: " + Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                WriteStationLog(StationLogLevel.Error, "Variant creation failed: " + ex.GetType().Name + ": " + ex.Message);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Project variant creation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies each input's current canvas value into its station.md default. For each input, a
        /// differing auto UI value wins first. Otherwise a readable manual serializable value is
        /// used, and it is kept as is when equal. A manual candidate with no readable value is only
        /// counted as skipped. An auto UI value equal to the stored default falls through to the
        /// manual check. Example: A auto differs, B manual equal, C manual unreadable gives 1 auto,
        /// 0 manual and 1 skipped, with the list order kept.
        /// </summary>
        private DaltaLorStationInputSyncSummary SyncCurrentInputDefaultsToStationFile(
            bool reportToCanvas = true,
            bool throwOnFailure = false)
        {
            if (_layout == null || _station == null)
            {
                return DaltaLorStationInputSyncSummary.Empty;
            }

            try
            {
                int autoUiUpdatedCount = 0;
                int manualLiveUpdatedCount = 0;
                int manualLiveSkippedCount = 0;
                // Keyed by input id without regard to case, so two ids that differ only in case
                // collapse to one entry and the later one wins.
                Dictionary<string, string> currentValueSources =
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Built in the same order as Definition.Inputs, so the rewritten definition keeps
                // the inputs in order.
                List<StationParameterDefinition> updatedInputs =
                    new List<StationParameterDefinition>(_station.Definition.Inputs.Count);
                foreach (StationParameterDefinition input in _station.Definition.Inputs)
                {
                    currentValueSources[input.Id] = ResolveCurrentProjectParameterValueSource(input);
                    JsonElement? autoDefault;
                    if (TryReadCurrentAutoUiDefault(input, out autoDefault) &&
                        !JsonDefaultsEqual(input.Default, autoDefault))
                    {
                        updatedInputs.Add(CloneParameterWithDefault(input, autoDefault));
                        autoUiUpdatedCount++;
                        continue;
                    }

                    JsonElement? manualDefault;
                    if (TryReadCurrentManualSerializableDefault(input, out manualDefault))
                    {
                        if (JsonDefaultsEqual(input.Default, manualDefault))
                        {
                            updatedInputs.Add(input);
                            continue;
                        }

                        updatedInputs.Add(CloneParameterWithDefault(input, manualDefault));
                        manualLiveUpdatedCount++;
                        continue;
                    }

                    if (IsManualSerializableSourceCandidate(input))
                    {
                        manualLiveSkippedCount++;
                    }

                    updatedInputs.Add(input);
                }

                // Only value sources that IsTrackedProjectParameterValueSource accepts are counted
                // toward the tracked total.
                int trackedProjectParameterCount = currentValueSources.Values.Count(
                    IsTrackedProjectParameterValueSource);
                bool sourceCatalogChanged = HasProjectParameterSourceCatalogChanges(currentValueSources);
                DaltaLorStationInputSyncSummary summary = new DaltaLorStationInputSyncSummary(
                    autoUiUpdatedCount,
                    manualLiveUpdatedCount,
                    manualLiveSkippedCount,
                    trackedProjectParameterCount,
                    sourceCatalogChanged);
                // When no default changed, station.md is not rewritten. Only the manifest catalog
                // is refreshed, and only if the value sources changed.
                if (summary.UpdatedCount == 0)
                {
                    if (summary.SourceCatalogChanged)
                    {
                        // The fingerprint is computed lazily when nothing has been loaded yet; it
                        // becomes an empty string if the file is missing.
                        if (_loadedStationContentSha256 == null)
                        {
                            _loadedStationContentSha256 = File.Exists(_layout.StationFilePath)
                                ? StationFileFingerprint.ComputeSha256(_layout.StationFilePath)
                                : string.Empty;
                        }

                        ProjectManifestStore.UpsertStation(
                            _layout,
                            _station.Definition,
                            InstanceGuid,
                            null,
                            _loadedStationContentSha256,
                            currentValueSources);
                    }

                    if (reportToCanvas)
                    {
                        AddRuntimeMessage(
                            GH_RuntimeMessageLevel.Remark,
                            summary.SourceCatalogChanged
                                ? "Serializable inputs are already synced to station.md; the tracked project-parameter catalog was refreshed."
                                : "Serializable inputs are already synced to station.md.");
                    }

                    // The skipped warning is raised even when nothing was updated, so manual
                    // inputs with no usable value stay visible.
                    if (reportToCanvas && summary.ManualLiveSkippedCount > 0)
                    {
                        AddRuntimeMessage(
                            GH_RuntimeMessageLevel.Warning,
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Skipped {0} manual input(s) without a valid serializable live value.",
                                summary.ManualLiveSkippedCount));
                    }

                    return summary;
                }

                // The rewritten definition keeps the existing Markdown body; only the input
                // defaults differ.
                StationDefinition updatedDefinition = CloneDefinitionWithInputs(_station.Definition, updatedInputs);
                StationDocumentStore.Save(_layout.StationFilePath, updatedDefinition, _station.Markdown);
                // Parses again from disk so _station reflects exactly what was written, and not
                // the in-memory clone.
                _station = StationParser.ParseFile(_layout.StationFilePath);
                _loadedStationContentSha256 = StationFileFingerprint.ComputeSha256(_layout.StationFilePath);
                ProjectManifestStore.UpsertStation(
                    _layout,
                    _station.Definition,
                    InstanceGuid,
                    null,
                    _loadedStationContentSha256,
                    currentValueSources);
                // Rebinds the monitor to the fingerprint of this method's own write, so saving
                // station.md here does not come back as an external change notice.
                BindStationFileMonitor(_layout, _loadedStationContentSha256);
                WriteStationLog(StationLogLevel.Information, string.Format(
                    CultureInfo.InvariantCulture,
                    "Synced {0} current input value(s) to station.md defaults " +
                    "({1} auto UI, {2} manual live; {3} manual skipped).",
                    summary.UpdatedCount,
                    summary.AutoUiUpdatedCount,
                    summary.ManualLiveUpdatedCount,
                    summary.ManualLiveSkippedCount));
                if (reportToCanvas)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, string.Format(
                        CultureInfo.InvariantCulture,
                        "Synced {0} current input value(s) to station.md " +
                        "({1} auto UI, {2} manual live).",
                        summary.UpdatedCount,
                        summary.AutoUiUpdatedCount,
                        summary.ManualLiveUpdatedCount));
                    if (summary.ManualLiveSkippedCount > 0)
                    {
                        AddRuntimeMessage(
                            GH_RuntimeMessageLevel.Warning,
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Skipped {0} manual input(s) without a valid serializable live value.",
                                summary.ManualLiveSkippedCount));
                    }
                }

                return summary;
            }
            catch (Exception ex)
            {
                // Every failure is logged. The canvas message depends on reportToCanvas, and a
                // bare throw re-raises the exception with its original stack for callers that
                // asked for it.
                WriteStationLog(StationLogLevel.Error, "Current input sync failed: " + ex.GetType().Name + ": " + ex.Message);
                if (reportToCanvas)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Current input sync failed: " + ex.Message);
                }

                if (throwOnFailure)
                {
                    throw;
                }

                return DaltaLorStationInputSyncSummary.Empty;
            }
        }

        /// <summary>
        /// Passing null lets the manifest choose the variant. With a document, the connected
        /// controls are updated, every station component in the document reloads its station.md
        /// (this one included) and the solution is recomputed. Without a document, only the files
        /// and the log change.
        /// </summary>
        private void ApplyLatestProjectVariant()
        {
            if (_layout == null)
            {
                return;
            }

            try
            {
                VariantApplicationResult result = VariantStore.ApplyFromProjectManifest(_layout, null);
                GH_Document document = OnPingDocument();
                if (document != null)
                {
                    DaltaLorVariantSourceUpdateSummary sourceSummary =
                        DaltaLorVariantSourceUpdater.Apply(document, result.SelectedEntries);
                    // All station components are reloaded, not just this one, because a variant
                    // can change the defaults of several stations.
                    foreach (DaltaLorStationComponent component in document.Objects.OfType<DaltaLorStationComponent>())
                    {
                        component.LoadStation(document);
                    }

                    ExpireSolution(true);
                    foreach (string warning in sourceSummary.Warnings)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                    }

                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Remark,
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Updated {0} connected control(s); {1} already current, {2} skipped.",
                            sourceSummary.UpdatedCount,
                            sourceSummary.UnchangedCount,
                            sourceSummary.SkippedCount));
                }

                WriteStationLog(StationLogLevel.Information, string.Format(
                    CultureInfo.InvariantCulture,
                    "Applied project variant '{0}' to {1} station(s) and {2} parameter default(s).",
                    Path.GetFileName(result.VariantFilePath),
                    result.UpdatedStationCount,
                    result.UpdatedParameterCount));
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Applied project variant: " + Path.GetFileName(result.VariantFilePath));
            }
            catch (Exception ex)
            {
                WriteStationLog(StationLogLevel.Error, "Variant apply failed: " + ex.GetType().Name + ": " + ex.Message);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Applying latest project variant failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Needs an existing folder. Passing a directory path with UseShellExecute hands it to the
        /// shell's default handler, usually a file browser.
        /// </summary>
        private void OpenStationFolder()
        {
            if (_layout == null || !Directory.Exists(_layout.StationDirectory))
            {
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _layout.StationDirectory,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not open station folder: " + ex.Message);
            }
        }

        /// <summary>
        /// The history folder is created before opening, so an empty project still opens.
        /// CreateDirectory sits outside the try, so its exceptions are not turned into a warning.
        /// </summary>
        private void OpenStationHistoryFolder()
        {
            if (_layout == null)
            {
                return;
            }

            Directory.CreateDirectory(_layout.StationHistoryDirectory);
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _layout.StationHistoryDirectory,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not open station history folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Lays out, next to this component, only the attached default controls it owns.
        /// </summary>
        private void ArrangeOwnedInputUi()
        {
            DaltaLorCanvasLayout.LayoutAttachedDefaults(
                this,
                DaltaLorCanvasLayout.CollectOwnedAttachedDefaults(this));
        }

        /// <summary>
        /// As with the history folder, the variants folder is created first and only the shell
        /// launch is guarded.
        /// </summary>
        private void OpenVariantsFolder()
        {
            if (_layout == null)
            {
                return;
            }

            Directory.CreateDirectory(_layout.VariantsDirectory);
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _layout.VariantsDirectory,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not open variants folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing until a log file exists; unlike the folders, the log is never created here.
        /// </summary>
        private void OpenStationLog()
        {
            if (_layout == null || !File.Exists(_layout.StationLogFilePath))
            {
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _layout.StationLogFilePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not open station log: " + ex.Message);
            }
        }

        /// <summary>
        /// _reloadScheduled merges repeated requests into one scheduled solution. The flag is
        /// cleared at the start of the callback, so a request made during the load schedules a
        /// fresh reload.
        /// </summary>
        protected void ScheduleReload(GH_Document document)
        {
            if (_reloadScheduled)
            {
                return;
            }

            _reloadScheduled = true;
            SetCanvasStatus("Reloading");
            document.ScheduleSolution(1, scheduledDocument =>
            {
                _reloadScheduled = false;
                // The component may have been removed or moved to another document between
                // scheduling and the callback; in that case nothing loads.
                if (!IsAttachedTo(scheduledDocument))
                {
                    return;
                }

                LoadStation(scheduledDocument);
                // ExpireSolution(false) only marks the component as expired; the scheduled
                // solution that is about to run then computes it.
                ExpireSolution(false);
            });
        }

        /// <summary>
        /// Reacts only to nickname edits that produce a readable name different from the one last
        /// synced. _isApplyingReadableName suppresses the event while the name is being set
        /// programmatically. A null _syncedReadableName means no name has been synced yet.
        /// </summary>
        private void ComponentObjectChanged(
            IGH_DocumentObject sender,
            GH_ObjectChangedEventArgs args)
        {
            if (_isApplyingReadableName
                || (args.Type != GH_ObjectEventType.NickName && args.Type != GH_ObjectEventType.NickNameAccepted)
                || _syncedReadableName == null)
            {
                return;
            }

            string nickName = StationReadableNameSynchronizer.Normalize(NickName);
            if (nickName == null || StationReadableNameSynchronizer.AreEquivalent(nickName, _syncedReadableName))
            {
                return;
            }

            GH_Document document = OnPingDocument();
            // An unsaved document has no project location to reload from, so a rename there is
            // ignored.
            if (document == null || !document.IsFilePathDefined || string.IsNullOrWhiteSpace(document.FilePath))
            {
                return;
            }

            ScheduleReload(document);
        }

        /// <summary>
        /// Calling this again for the same document does nothing. For a different document, the
        /// handlers are first taken off the old one, so they are never attached to two documents.
        /// </summary>
        private void SubscribeToDocumentEvents(GH_Document document)
        {
            if (ReferenceEquals(_eventDocument, document))
            {
                return;
            }

            UnsubscribeFromDocumentEvents();
            _eventDocument = document;
            document.FilePathChanged += InitialDocumentFilePathChanged;
            document.ObjectsDeleted += DocumentObjectsDeleted;
            document.SolutionEnd += ReloadSolutionEnded;
        }

        /// <summary>
        /// Removes exactly the three handlers added in SubscribeToDocumentEvents and forgets the
        /// document.
        /// </summary>
        private void UnsubscribeFromDocumentEvents()
        {
            GH_Document document = _eventDocument;
            if (document == null)
            {
                return;
            }

            document.FilePathChanged -= InitialDocumentFilePathChanged;
            document.ObjectsDeleted -= DocumentObjectsDeleted;
            document.SolutionEnd -= ReloadSolutionEnded;
            _eventDocument = null;
        }

        /// <summary>
        /// Handles only the first save of a document that had no project yet: a component with a
        /// layout or a station already loaded is skipped. Closing, blocked recovery and an active
        /// canvas plan mutation also suppress the reload.
        /// </summary>
        private void InitialDocumentFilePathChanged(
            object sender,
            GH_DocFilePathEventArgs args)
        {
            GH_Document document = sender as GH_Document;
            if (document == null
                || !IsAttachedTo(document)
                || _documentIsClosing
                || _reloadRecoveryBlocked
                || (_layout != null || _station != null)
                || !document.IsFilePathDefined
                || string.IsNullOrWhiteSpace(document.FilePath))
            {
                return;
            }

            if (GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
            {
                return;
            }

            ScheduleReload(document);
        }

        /// <summary>
        /// The monitor is taken and cleared under the lock, then disposed after the lock is
        /// released, so the lock is not held while the monitor shuts down. Clearing
        /// _stationFileReloadScheduled lets a later monitor schedule again.
        /// </summary>
        private void DisposeStationFileMonitor()
        {
            StationFileChangeMonitor monitor;
            lock (_stationFileMonitorSync)
            {
                monitor = _stationFileMonitor;
                _stationFileMonitor = null;
                _stationFileReloadScheduled = false;
            }

            monitor?.Dispose();
        }

        /// <summary>
        /// Replaces any earlier monitor; the fingerprint is the content already loaded, so only a
        /// later change raises a notice.
        /// </summary>
        private void BindStationFileMonitor(ProjectLayout layout, string fingerprint)
        {
            DisposeStationFileMonitor();
            StationFileChangeMonitor monitor = new StationFileChangeMonitor(layout.StationFilePath, fingerprint, HandleStationFileChangeNotice);
            // Published under the same lock that DisposeStationFileMonitor uses to take the
            // monitor.
            lock (_stationFileMonitorSync)
            {
                _stationFileMonitor = monitor;
            }
        }

        /// <summary>
        /// May run on the monitor's thread. Checking and setting _stationFileReloadScheduled under
        /// the lock lets only one notice schedule work; notices that arrive while one is pending
        /// are dropped. The document is captured under the lock so the UI callback uses a
        /// consistent reference.
        /// </summary>
        private void HandleStationFileChangeNotice(StationFileChangeNotice notice)
        {
            GH_Document document;
            lock (_stationFileMonitorSync)
            {
                if (_documentIsClosing || _stationFileReloadScheduled)
                {
                    return;
                }

                document = _eventDocument;
                if (document == null)
                {
                    return;
                }

                _stationFileReloadScheduled = true;
            }

            try
            {
                // Grasshopper documents are scheduled from the UI thread, so the notice is sent
                // there before any solution is scheduled.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    // The document may have begun closing between the notice and the UI callback.
                    // The flag is cleared so the component does not stay blocked.
                    if (_documentIsClosing)
                    {
                        lock (_stationFileMonitorSync)
                        {
                            _stationFileReloadScheduled = false;
                        }
                        return;
                    }

                    document.ScheduleSolution(1, scheduledDocument =>
                    {
                        lock (_stationFileMonitorSync)
                        {
                            // The flag is cleared before processing, so a change that arrives
                            // while this candidate is being checked can schedule its own reload.
                            _stationFileReloadScheduled = false;
                        }
                        ProcessStationFileChange(notice);
                        ExpireSolution(false);
                    });
                }));
            }
            catch
            {
                lock (_stationFileMonitorSync)
                {
                    _stationFileReloadScheduled = false;
                }
            }
        }

        /// <summary>
        /// Acts only when a working Station is parsed and compiled, and only for notices about the
        /// registered station.md. The paths are compared after full normalisation, ignoring case.
        /// </summary>
        private void ProcessStationFileChange(StationFileChangeNotice notice)
        {
            if (_layout == null || _station == null || _compiledStation == null)
            {
                return;
            }

            string changedPath = Path.GetFullPath(notice.StationFilePath);
            string registeredPath = Path.GetFullPath(_layout.StationFilePath);
            if (!changedPath.Equals(registeredPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // An unavailable file is only a watcher warning. _loadError, the pending structural
            // state and the canvas status stay as they were.
            if (notice.State == StationFileChangeState.Unavailable)
            {
                WriteStationLog(StationLogLevel.Warning, notice.Message);
                WriteReloadReceipt(
                    StationReloadReceiptStatus.WatcherWarning,
                    notice.Fingerprint,
                    false,
                    false,
                    false,
                    false,
                    "No Station candidate was evaluated.",
                    notice.Message,
                    "automatic station.md file watch");
                return;
            }

            // A pending or unstable file counts as a rejection: _loadError is set and any
            // structural review in progress is cleared, while the active Station stays in use.
            if (notice.State == StationFileChangeState.Pending ||
                notice.State == StationFileChangeState.Unstable)
            {
                _loadError =
                    "Automatic station.md reload was rejected; the last working Station remains active. " +
                    notice.Message;
                _structuralReloadPending = null;
                WriteStationLog(StationLogLevel.Error, _loadError);
                WriteReloadReceipt(
                    StationReloadReceiptStatus.Rejected,
                    notice.Fingerprint,
                    false,
                    false,
                    false,
                    false,
                    "The Station file was not available for preflight.",
                    _loadError,
                    "automatic station.md file watch");
                SetCanvasStatus("Auto reload rejected");
                return;
            }

            TryActivateExternalStationCandidate(notice);
        }

        /// <summary>
        /// Gates an external edit before it can replace the active Station. The previous station,
        /// fingerprint and compile are kept for rollback. candidateParsed, candidateValidated and
        /// candidateCompiled record how far the candidate got, and the rejection receipt reports
        /// them.
        /// </summary>
        private void TryActivateExternalStationCandidate(StationFileChangeNotice notice)
        {
            if (KeepPendingReload() ||
                _layout == null || _station == null || _compiledStation == null)
            {
                return;
            }

            // Any earlier pending external reload is rejected before this newer candidate is
            // considered.
            RejectSupersededPendingExternalReload();
            ParsedStation previousStation = _station;
            string previousFingerprint = _loadedStationContentSha256 ?? string.Empty;
            CompiledStation previousCompiledStation = null;
            DirectStationReloadPreflightResult preflight = null;
            bool candidateParsed = false;
            bool candidateValidated = false;
            bool candidateCompiled = false;
            try
            {
                EnsureCanonicalRegisteredStationPath(_layout);
                // The file must still match the fingerprint that the notice reported. If it
                // changed since, this pass is rejected, and a later notice carries the newer
                // content.
                string currentFingerprint = StationFileFingerprint.ComputeSha256(_layout.StationFilePath);
                if (!currentFingerprint.Equals(notice.Fingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException(
                        "station.md changed again before automatic preflight; the newer stable change will be inspected.");
                }

                string content = File.ReadAllText(_layout.StationFilePath, Encoding.UTF8);
                // Compares the new text with the active station and chooses a disposition:
                // structural, invalid parse, identical, or code-only.
                preflight = DirectStationReloadPreflight.Evaluate(previousStation, content);
                candidateParsed = preflight.Candidate != null;

                if (preflight.Disposition == DirectStationReloadDisposition.StructuralPreflight)
                {
                    if (preflight.Candidate == null)
                    {
                        throw new StationFormatException("Structural preflight produced no candidate Station.");
                    }

                    // A structural candidate that was already confirmed can be activated here;
                    // otherwise it only goes to review.
                    if (TryActivateConfirmedStructuralCandidate(
                        notice,
                        previousStation,
                        previousFingerprint,
                        preflight.Candidate,
                        preflight.Diff,
                        ref candidateValidated,
                        ref candidateCompiled))
                    {
                        return;
                    }

                    // A stable external structural edit exposes a pending candidate for explicit
                    // review; it never changes the active Station behind the user's back.
                    AiStationWorkflow.ValidateGeneratedCodeAgainstInterface(
                        preflight.Candidate,
                        preflight.Candidate.Code);
                    candidateValidated = true;
                    // This compile only proves that the candidate builds. It is disposed right
                    // away and never becomes _compiledStation.
                    CompiledStation structuralCandidateCompile = _compiler.Compile(
                        preflight.Candidate.Code,
                        preflight.Candidate.Definition.Outputs);
                    try
                    {
                        candidateCompiled = true;
                    }
                    finally
                    {
                        structuralCandidateCompile?.Dispose();
                    }

                    // A change during compilation makes the proof stale, so no review receipt is
                    // written for it.
                    if (!StationFileFingerprint.ComputeSha256(_layout.StationFilePath)
                        .Equals(currentFingerprint, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException(
                            "station.md changed while its structural candidate was compiling; no review receipt was issued.");
                    }

                    _loadError = null;
                    _structuralReloadPending =
                        "The new station.md parsed and compiled successfully, but changes connectors, frontmatter or other structure. The last working Station remains active. Review wires, then use the component menu command 'Review & Reload station.md' to apply explicitly.";
                    WriteStationLog(StationLogLevel.Warning, _structuralReloadPending);
                    // The receipt marks the candidate as parsed, validated and compiled but not
                    // activated, and carries the structural diff for review.
                    WriteReloadReceipt(
                        StationReloadReceiptStatus.StructuralReviewRequired,
                        currentFingerprint,
                        true,
                        true,
                        true,
                        false,
                        FormatReloadDiff(preflight.Diff),
                        preflight.Message,
                        "automatic station.md file watch");
                    SetCanvasStatus("Compiled - review & reload");
                    return;
                }

                // An unparsable file goes through the shared catch, so it gets the same rejection
                // receipt and status.
                if (preflight.Disposition == DirectStationReloadDisposition.InvalidParse)
                {
                    throw new StationFormatException(preflight.Message);
                }
                if (preflight.Candidate == null)
                {
                    throw new StationFormatException("Automatic reload preflight produced no candidate Station.");
                }

                // From here on the candidate passed preflight parsing and validation, so a later
                // failure reports it as validated.
                candidateValidated = true;
                // The parsed Station matches the active one, so the candidate and the new
                // fingerprint are adopted without recompiling. _compiledStation stays, and the
                // monitor is rebound so this content raises no further notice.
                if (preflight.Disposition == DirectStationReloadDisposition.IdenticalFingerprint)
                {
                    candidateCompiled = true;
                    _station = preflight.Candidate;
                    _loadedStationContentSha256 = currentFingerprint;
                    _loadError = null;
                    _structuralReloadPending = null;
                    ProjectManifestStore.UpsertStation(
                        _layout,
                        _station.Definition,
                        InstanceGuid,
                        null,
                        currentFingerprint,
                        null);
                    WriteReloadReceipt(
                        StationReloadReceiptStatus.Activated,
                        currentFingerprint,
                        true,
                        true,
                        true,
                        true,
                        FormatReloadDiff(preflight.Diff),
                        "The parsed Station was unchanged; the current file fingerprint was accepted without recompilation.",
                        "automatic station.md file watch",
                        previousFingerprint);
                    BindStationFileMonitor(_layout, currentFingerprint);
                    SetCanvasStatus("Ready");
                    return;
                }

                StationExecutionProfile profile = ExecutionContract.Resolve(
                    preflight.Candidate.Definition.ExecutionMode,
                    preflight.Candidate.Definition.Execution);
                // Synchronous profiles are handed to BeginVerifiedReload, which owns their
                // activation and receipt; only the other profiles are compiled and swapped here.
                if (profile.RunsInCurrentRhinoSynchronously ||
                    IsSynchronousLocalComputeProfile(profile))
                {
                    BeginVerifiedReload(
                        preflight.Candidate,
                        currentFingerprint,
                        "automatic code reload",
                        FormatReloadDiff(preflight.Diff));
                    return;
                }

                CompiledStation existingCompile = _compiledStation;
                CompiledStation candidateCompile = _compiler.Compile(
                    preflight.Candidate.Code,
                    preflight.Candidate.Definition.Outputs);
                candidateCompiled = true;
                // Between compile and commit, a failure leaves candidateCompile set, and the
                // finally disposes it. After the commit it is null, so the now active compile
                // survives.
                try
                {
                    // A changed file means this result is stale.
                    if (!StationFileFingerprint.ComputeSha256(_layout.StationFilePath)
                        .Equals(currentFingerprint, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException(
                            "station.md changed while its candidate was compiling; no candidate was activated.");
                    }

                    // Worker state tied to the old compile is reset before the new compile takes
                    // its place.
                    ResetLocalWorkerState();
                    _compiledStation = candidateCompile;
                    candidateCompile = null;
                    _station = preflight.Candidate;
                    _loadedStationContentSha256 = currentFingerprint;
                    _loadError = null;
                    _structuralReloadPending = null;
                    // Set only once the swap is committed, so the catch below can tell whether
                    // there is anything to roll back.
                    previousCompiledStation = existingCompile;
                }
                finally
                {
                    candidateCompile?.Dispose();
                }
            }
            catch (Exception ex)
            when (ex is StationFormatException ||
                  ex is StationCompilationException ||
                  ex is IOException ||
                  ex is UnauthorizedAccessException ||
                  ex is InvalidOperationException ||
                  ex is JsonException ||
                  ex is ProjectManifestException ||
                  ex is AiStationWorkflowException)
            {
                // If a swap had been committed, the previous station, compile and fingerprint are
                // put back, and the committed candidate is disposed.
                if (previousCompiledStation != null &&
                    !ReferenceEquals(_compiledStation, previousCompiledStation))
                {
                    CompiledStation committedCandidate = _compiledStation;
                    _compiledStation = previousCompiledStation;
                    _station = previousStation;
                    _loadedStationContentSha256 = previousFingerprint;
                    committedCandidate?.Dispose();
                }
                _pendingExternalReloadExecution = null;

                _loadError =
                    "Automatic station.md reload was rejected; the last working Station remains active. " +
                    ex.Message;
                _structuralReloadPending = null;
                WriteStationLog(StationLogLevel.Error, _loadError);
                // The receipt reflects the stage reached. For example, a compile error leaves
                // parsed and validated true but compiled false.
                WriteReloadReceipt(
                    StationReloadReceiptStatus.Rejected,
                    notice.Fingerprint,
                    candidateParsed,
                    candidateValidated,
                    candidateCompiled,
                    false,
                    FormatReloadDiff(preflight?.Diff),
                    _loadError,
                    "automatic station.md file watch");
                SetCanvasStatus("Auto reload rejected");
                return;
            }

            // Reached only after the code-only swap; the structural, identical and synchronous
            // branches all return earlier.
            WriteStationLog(StationLogLevel.Information,
                "Automatically activated code-only station.md candidate " + notice.Fingerprint +
                " after parser, interface, compiler and fresh-fingerprint gates.");
            string diff = FormatReloadDiff(preflight?.Diff);
            StationExecutionProfile activeProfile = GetExecutionProfile();
            // For a synchronous active profile, the previous station and compile are kept in the
            // pending execution record instead of being disposed, so they are still available once
            // execution is checked.
            if (activeProfile.RunsInCurrentRhinoSynchronously || IsSynchronousLocalComputeProfile(activeProfile))
            {
                _pendingExternalReloadExecution = new PendingExternalReloadExecution(
                    notice.Fingerprint,
                    previousFingerprint,
                    diff,
                    previousStation,
                    previousCompiledStation,
                    "automatic file watcher");
            }
            else
            {
                _pendingExternalReloadExecution = null;
                // For other profiles the activation is final: the manifest records the new
                // fingerprint, the old compile is disposed and an activated receipt is written.
                ProjectManifestStore.UpsertStation(
                    _layout,
                    _station.Definition,
                    InstanceGuid,
                    null,
                    notice.Fingerprint,
                    null);
                previousCompiledStation?.Dispose();
                WriteReloadReceipt(
                    StationReloadReceiptStatus.Activated,
                    notice.Fingerprint,
                    true,
                    true,
                    true,
                    true,
                    diff,
                    "Station candidate activated through the internal fast path. Its asynchronous execution is not part of this bounded reload receipt; a later runtime and visual check are still required.",
                    "automatic station.md file watch",
                    previousFingerprint);
            }
            // Rebinding to the accepted fingerprint means only a later edit to station.md raises
            // another notice.
            BindStationFileMonitor(_layout, notice.Fingerprint);
            SetCanvasStatus("Auto reloaded");
        }
    }
}
