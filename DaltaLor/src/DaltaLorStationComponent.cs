/*
 * Loads a station definition from a station.md file that belongs to the saved Grasshopper
 * document, compiles it, and runs it as a Grasshopper component whose ports follow that
 * definition. AddedToDocument and DocumentContextChanged attach or detach document events and call
 * ScheduleReload. SolveInstance checks a fixed series of conditions before it reads the inputs and
 * hands them to one of three execution paths, chosen by the station's execution profile. The
 * fields _layout, _station and _compiledStation together make up the loaded state. _loadError
 * holds load failures and _lastRuntimeError holds execution failures. The workflow-bundle
 * interface methods stage a first definition, report a receipt for it, and can undo the files they
 * created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace DaltaLor
{
    public partial class DaltaLorStationComponent : GH_Component, IGH_VariableParameterComponent, IDaltaLorAttachedLayoutProfile, IDaltaLorDeferredCanvasPlacement, IDaltaLorWorkflowBundleStation
    {
        private const string AutoUiMarkerPrefix = "DaltaLor auto-ui:";
        private const string StationControlMarkerPrefix = "[DaltaLor:station-control=";
        private const string StationHistoryUiMarkerPrefix = "DaltaLor station-history-ui:";
        /// <summary>
        /// Placed at the start of the Guide output's description (see RegisterOutputParams), so the
        /// marker travels with that parameter.
        /// </summary>
        private const string GuidanceOutputMarker = "DaltaLor station-guidance-output";
        /// <summary>
        /// Placed at the start of the Running station.md output's description in the same way as
        /// the guidance marker.
        /// </summary>
        private const string RunningStationMarkdownOutputMarker = "DaltaLor running-station-markdown-output";
        private const string SaveStateControlId = "save_state";
        private const string StateNameControlId = "state_name";
        private const string StateReferenceControlId = "state_reference";
        private const string RestoreStateControlId = "restore_state";
        private readonly DaltaLor.Runtime.StationScriptCompiler _compiler =
            new DaltaLor.Runtime.StationScriptCompiler();
        /// <summary>
        /// Replayed as Warning messages on every solve: both when loading failed outright and when
        /// a working station runs.
        /// </summary>
        private readonly List<string> _schemaWarnings = new List<string>();
        private readonly object _localWorkerSync = new object();
        private readonly object _stationFileMonitorSync = new object();
        /// <summary>
        /// _layout, _station and _compiledStation count as loaded only together (HasLoadedStation).
        /// InitializeFromWorkflowBundle refuses to run if any one of them is already set.
        /// </summary>
        private DaltaLor.Core.ProjectLayout _layout;
        private DaltaLor.Core.ParsedStation _station;
        private DaltaLor.Runtime.CompiledStation _compiledStation;
        private DaltaLor.Core.StationFileChangeMonitor _stationFileMonitor;
        /// <summary>
        /// Load failures are kept apart from _lastRuntimeError. When a station is still compiled, a
        /// non-null value here means the previous working station stays active.
        /// </summary>
        private string _loadError;
        private string _structuralReloadPending;
        private string _lastRuntimeError;
        /// <summary>
        /// Compared case-insensitively with a fresh hash of the station file after bundle
        /// initialization, to confirm that the loaded content is the content that was written.
        /// </summary>
        private string _loadedStationContentSha256;
        private string _projectId;
        private string _syncedReadableName;
        private bool _reloadScheduled;
        private bool _firstDefinitionPending;
        private bool _stationFileReloadScheduled;
        private bool _isApplyingReadableName;
        private bool _documentIsClosing;
        private bool _previousSaveStateTrigger;
        private bool _previousRestoreStateTrigger;
        private bool _stationHistoryActionScheduled;
        private bool _stationHistoryUiScheduled;
        private bool _stationHistoryListRefreshScheduled;
        private string _stationHistoryListSignature = string.Empty;
        private GH_Document _eventDocument;
        private DaltaLor.Runtime.StationLocalWorkerExecutionHandle _localWorkerExecution;
        private DaltaLor.Runtime.StationLocalWorkerSnapshot _queuedLocalWorkerSnapshot;
        private DaltaLor.Runtime.StationLocalWorkerResult _latestLocalWorkerResult;
        /// <summary>
        /// Passed into the bundle receipt only after the coordinated first solve has completed;
        /// before that the receipt carries an empty list.
        /// </summary>
        private IReadOnlyList<string> _lastReportMessages = Array.Empty<string>();
        /// <summary>
        /// Created by bundle initialization and completed with a failure result when project inputs
        /// cannot be read or the execution profile is unavailable.
        /// </summary>
        private PendingExternalReloadExecution _pendingExternalReloadExecution;
        /// <summary>
        /// These three fields let RollbackWorkflowBundleInitialization delete the created station
        /// folder and restore or remove the project manifest.
        /// </summary>
        private DaltaLor.Core.ProjectLayout _workflowBundleCreatedLayout;
        private string _workflowBundleManifestBefore;
        private bool _workflowBundleManifestExisted;
        private bool _newManualPresentationPending;
        private bool _workflowBundleFirstSolveCompleted;
        private bool _manualPresentationRefreshScheduled;
        private VerifiedReload _verifiedReload;
        /// <summary>
        /// While set, SolveInstance reports an error and returns before doing anything else,
        /// including writing its outputs.
        /// </summary>
        private bool _reloadRecoveryBlocked;
        /// <summary>
        /// One-shot flag, cleared the first time EnsureNewStationPreview schedules its preview
        /// opacity work.
        /// </summary>
        private bool _createGlobalPreview = true;

        internal bool UseGlobalPreview { get; set; } = true;

        internal string ManualPresentationInterfaceSha { get; set; } = string.Empty;
        /// <summary>
        /// Draws the styled preview first. Only when the component is visible, unlocked and
        /// selected does it also outline meshes from outputs that have no OutputDisplay, in the
        /// selected wire colour.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            DrawStyledPreview(args, false);

            if (Hidden || Locked || Attributes == null || !Attributes.Selected) return;
            foreach (var param in Params.Output)
            {
                // Outputs for which OutputDisplay returns a value are skipped here and get no
                // extra mesh outline.
                if (OutputDisplay(param) != null) continue;
                var preview = param as IGH_PreviewObject;
                if (preview == null || preview.Hidden) continue;
                foreach (var mesh in param.VolatileData.AllData(true).OfType<GH_Mesh>())
                {
                    var value = mesh.Value;
                    if (value == null) continue;
                    // The outline is never thinner than 2: a default curve thickness of 1 draws at
                    // 2, and a thickness of 3 draws at 3.
                    args.Display.DrawMeshWires(
                        value,
                        args.WireColour_Selected,
                        Math.Max(2, args.DefaultCurveThickness));
                }
            }
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            DrawStyledPreview(args, true);
        }


        /// <summary>
        /// Schedules EnsurePreviewOpacityForDocument at most once per component. During a canvas
        /// plan mutation it returns without clearing the flag, so a later call can still schedule
        /// it.
        /// </summary>
        internal void EnsureNewStationPreview(GH_Document document)
        {
            if (!_createGlobalPreview)
                return;
            if (GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
                return;
            // The flag is cleared before scheduling, so repeated calls such as a second
            // AddedToDocument do not queue the work twice.
            _createGlobalPreview = false;
            document.ScheduleSolution(1, EnsurePreviewOpacityForDocument);
        }

        /// <summary>
        /// Attached default inputs sit 70 units from the component and attached output panels sit
        /// 90 units away. Both groups are centred vertically, but only the output panels get equal
        /// widths.
        /// </summary>
        float IDaltaLorAttachedLayoutProfile.AttachedDefaultsHorizontalGap { get { return 70f; } }
        bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedPanelWidths { get { return false; } }
        bool IDaltaLorAttachedLayoutProfile.CenterAttachedDefaultsVertically { get { return true; } }
        float IDaltaLorAttachedLayoutProfile.AttachedOutputsHorizontalGap { get { return 90f; } }
        bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedOutputPanelWidths { get { return true; } }
        bool IDaltaLorAttachedLayoutProfile.CenterAttachedOutputsVertically { get { return true; } }

        public DaltaLorStationComponent()
            : this(
                "Geometry Station",
                "Geometry Station",
                "Runs a local station.md definition as a dynamic Grasshopper component."
            )
        {
        }

        /// <summary>
        /// ObjectChanged is subscribed for the component's whole lifetime. Name edits on the canvas
        /// reach ComponentObjectChanged through this subscription.
        /// </summary>
        protected DaltaLorStationComponent(string name, string nickname, string description)
            : base(name, nickname, description, "DaltaLor", "1 Start")
        {
            ObjectChanged += ComponentObjectChanged;
        }
        /// <summary>
        /// Grasshopper identifies saved components by this GUID, so it must stay constant or
        /// existing documents will no longer find this component type.
        /// </summary>
        public override Guid ComponentGuid => new Guid("13C5A273-E4F8-4F5A-A736-D1FF8FF1D3D0");
        protected override Bitmap Icon => DaltaLorIcons.Station;
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected DaltaLor.Core.ProjectLayout CurrentLayout
        {
            get { return _layout; }
        }

        protected DaltaLor.Core.ParsedStation CurrentStation
        {
            get { return _station; }
        }

        protected bool HasLoadedStation
        {
            get { return _layout != null && _station != null && _compiledStation != null; }
        }

        protected string CurrentLoadError
        {
            get { return _loadError; }
        }

        protected string CurrentRuntimeError
        {
            get { return _lastRuntimeError; }
        }

        /// <summary>
        /// A load error takes precedence over a runtime error when both are set.
        /// </summary>
        protected string CurrentStationError
        {
            get { return _loadError ?? _lastRuntimeError; }
        }

        /// <summary>
        /// Subclasses can override this to return false.
        /// </summary>
        protected virtual bool EnablesDirectStationFileWatch
        {
            get { return true; }
        }

        /// <summary>
        /// Registers no inputs. The component implements IGH_VariableParameterComponent, so its
        /// input list is not fixed at registration.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        /// <summary>
        /// These two text outputs always come first. Outputs declared by the station are identified
        /// separately through ids read from their descriptions (see CaptureWorkflowBundleEvidence).
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(
                "Explanation & Next Step",
                "Guide",
                GuidanceOutputMarker + ": What this Station can become, its deterministic lifecycle state and the next action.",
                GH_ParamAccess.item
            );
            pManager.AddTextParameter(
                "Running station.md",
                "Running station.md",
                RunningStationMarkdownOutputMarker + ": exact last successfully loaded station.md currently executed by this component.",
                GH_ParamAccess.item
            );
        }
        /// <summary>
        /// The closing flag is reset because a component can be re-added after its document was
        /// closing. Canvas placement is deferred while a plan mutation is active, and the plan
        /// executor can trigger it later through IDaltaLorDeferredCanvasPlacement.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            EnsureNewStationPreview(document);
            DaltaLorCanvasLayout.ApplyFaintWireDisplay(this);
            _documentIsClosing = false;
            SubscribeToDocumentEvents(document);

            if (!GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
            {
                ActivateDeferredCanvasPlacement(document);
            }
        }

        /// <summary>
        /// Does nothing for a component that is not in the document. The guidance panel is created
        /// in a solution scheduled 2 ms later, which checks attachment again because the component
        /// may have been removed in between.
        /// </summary>
        internal void ActivateDeferredCanvasPlacement(GH_Document document)
        {
            if (!IsAttachedTo(document)) return;
            ScheduleReload(document);
            document.ScheduleSolution(2, delegate(GH_Document scheduledDocument)
            {
                if (!IsAttachedTo(scheduledDocument)) return;
                DaltaLorGuidance.EnsurePanel(this, scheduledDocument, FindGuidanceOutputIndex(), "DaltaLor Erklärung & Status", 0, 1, 360f, 160f);
            });
        }

        void IDaltaLorDeferredCanvasPlacement.ActivateDeferredCanvasPlacement(GH_Document document)
        {
            ActivateDeferredCanvasPlacement(document);
        }

        /// <summary>
        /// Stages a first definition from markdown for a brand-new component in a saved document
        /// and throws InvalidOperationException on any precondition or verification failure. The
        /// caller can then undo the files with RollbackWorkflowBundleInitialization.
        /// </summary>
        void IDaltaLorWorkflowBundleStation.InitializeFromWorkflowBundle(
            GH_Document document,
            string stationMarkdown)
        {
            if (!IsAttachedTo(document)) throw new InvalidOperationException("Prepared Station is not attached to the active Grasshopper document.");
            if (!document.IsFilePathDefined || string.IsNullOrWhiteSpace(document.FilePath))
                throw new InvalidOperationException("A workflow bundle requires an already saved Grasshopper document.");
            if (_layout != null || _station != null || _compiledStation != null)
                throw new InvalidOperationException("Workflow bundles may initialize only a newly created Station.");

            Presentation = StationModuleLayout.DocumentOptions(document);
            DaltaLor.Core.ParsedStation parsed = DaltaLor.Core.StationParser.Parse(stationMarkdown);
            Guid prepared;
            // The prepared stationId must parse as a GUID equal to this component's InstanceGuid.
            // Any other id, or text that is not a GUID, is rejected before any file is touched.
            if (!Guid.TryParse(parsed.Definition.StationId, out prepared) || prepared != InstanceGuid)
                throw new InvalidOperationException("Prepared station.md stationId does not match the new component InstanceGuid.");

            // This layout is built without a nickname and is used only for the ownership check and
            // for project bootstrap. The station's own files use the nickname-aware layout built
            // below.
            DaltaLor.Core.ProjectLayout targetLayout = DaltaLor.Core.ProjectLayout.FromDocument(
                document.FilePath,
                InstanceGuid,
                null);
            if (DaltaLor.Core.StationFolderLifecycle.HasOwnedDirectory(targetLayout))
                throw new InvalidOperationException("Prepared Station ID already owns a project folder.");

            // The manifest is captured before DaltaLorProjectBootstrap.Ensure runs, so rollback
            // can restore its earlier text or delete a manifest that did not exist before.
            _workflowBundleManifestExisted = File.Exists(targetLayout.ProjectManifestFilePath);
            _workflowBundleManifestBefore = _workflowBundleManifestExisted ? File.ReadAllText(targetLayout.ProjectManifestFilePath, System.Text.Encoding.UTF8) : null;
            DaltaLorProjectBootstrap.Ensure(targetLayout);
            DaltaLor.Core.ProjectLayout preparedLayout = DaltaLor.Core.ProjectLayout.FromDocument(document.FilePath, InstanceGuid, parsed.Definition.Nickname);
            _workflowBundleCreatedLayout = preparedLayout;
            preparedLayout.EnsureDirectories();
            // The markdown is written first and LoadStation reads it back from disk, so the file
            // on disk is what gets compiled.
            DaltaLor.Core.StationDocumentStore.WriteAtomically(preparedLayout.StationFilePath, parsed.Markdown);
            LoadStation(document);
            // Records the layout LoadStation actually settled on, and falls back to the prepared
            // one, so rollback deletes the right folder.
            _workflowBundleCreatedLayout = _layout ?? preparedLayout;
            if (_station == null || _compiledStation == null || _layout == null || _loadError != null)
                throw new InvalidOperationException(_loadError ?? "Prepared Station did not reach its compiled active state.");
            string activatedSha = DaltaLor.Core.StationFileFingerprint.ComputeSha256(_layout.StationFilePath);
            // Activation succeeds only if the loaded stationId matches the staged one and the
            // loaded content hash equals the hash of the file on disk. Both comparisons ignore
            // case.
            if (!_station.Definition.StationId.Equals(parsed.Definition.StationId, StringComparison.OrdinalIgnoreCase) || !_loadedStationContentSha256.Equals(activatedSha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Prepared Station activation does not match its staged definition.");
            _firstDefinitionPending = false;
            _pendingExternalReloadExecution = new PendingExternalReloadExecution(
                activatedSha,
                new string('0', 64),
                "Initial Station definition, interface and code were committed by one workflow bundle.",
                null,
                null,
                "workflow bundle: coordinated first solution");
            SetCanvasStatus("Bundle staged");
        }

        /// <summary>
        /// Recreates the guidance panel and lays out the attached default inputs and output panels
        /// using the gaps and centring from the IDaltaLorAttachedLayoutProfile values.
        /// </summary>
        void IDaltaLorWorkflowBundleStation.FinalizeWorkflowBundlePlacement(GH_Document document)
        {
            if (!IsAttachedTo(document)) return;
            DaltaLorGuidance.EnsurePanel(this, document, FindGuidanceOutputIndex(), "DaltaLor Erklärung & Status", 0, 1, 360f, 160f);
            DaltaLorCanvasLayout.LayoutAttachedDefaults(this, DaltaLorCanvasLayout.CollectOwnedAttachedDefaults(this));
            DaltaLorCanvasLayout.LayoutAttachedOutputPanels(this, DaltaLorCanvasLayout.CollectOwnedOutputPanels(this));
        }

        /// <summary>
        /// Builds a receipt from current state. Generated outputs are those whose description
        /// yields a parameter id, so the Guide and Running station.md outputs count only if their
        /// descriptions carry one.
        /// </summary>
        DaltaLor.Core.WorkflowBundleStationReceipt IDaltaLorWorkflowBundleStation.CaptureWorkflowBundleEvidence()
        {
            var declaredOutputs = _station?.Definition.Outputs ?? new List<DaltaLor.Core.StationParameterDefinition>();
            IGH_Param[] generatedOutputs = Params.Output
                .Where(delegate(IGH_Param parameter) { string id; return DaltaLor.Core.ParameterIdentity.TryReadId(parameter.Description, out id); })
                .ToArray();
            int dataCount = generatedOutputs.Sum(delegate(IGH_Param parameter) { return parameter.VolatileData.DataCount; });
            // The summary lists each generated output as id=count. For example, outputs a and b
            // holding 3 and 0 items give "a=3; b=0".
            string summary = generatedOutputs.Length == 0
                ? "No declared output ports."
                : string.Join("; ", generatedOutputs.Select(delegate(IGH_Param parameter)
                {
                    string id;
                    DaltaLor.Core.ParameterIdentity.TryReadId(parameter.Description, out id);
                    return id + "=" + parameter.VolatileData.DataCount.ToString();
                }));
            string runtimeError = _lastRuntimeError ?? _loadError ?? string.Empty;
            // If the coordinated first solve has not completed and no error was recorded, a
            // diagnostic error is made up here, so the status below becomes RuntimeError.
            if (!_workflowBundleFirstSolveCompleted && runtimeError.Length == 0)
            {
                runtimeError = "The coordinated first Station execution has not completed successfully " +
                    "(solution phase: " + Phase.ToString() + "; pending activation: " +
                    (_pendingExternalReloadExecution == null ? "no" : "yes") + ").";
            }
            // The status is Activated only when a station is compiled and no load, runtime or
            // first-solve error is present.
            string status = _station != null && _compiledStation != null && runtimeError.Length == 0 ? "Activated" : "RuntimeError";
            return new DaltaLor.Core.WorkflowBundleStationReceipt(
                InstanceGuid.ToString("D"),
                _station?.Definition.Name ?? NickName,
                _loadedStationContentSha256 ?? string.Empty,
                status,
                _station?.Definition.Inputs.Count ?? Params.Input.Count,
                declaredOutputs.Count,
                dataCount,
                summary + ". Technical output evidence is not visual acceptance.",
                runtimeError,
                _workflowBundleFirstSolveCompleted,
                declaredOutputs.Select(delegate(DaltaLor.Core.StationParameterDefinition definition)
                {
                    IGH_Param parameter = generatedOutputs.FirstOrDefault(
                        delegate(IGH_Param candidate) { string id; return DaltaLor.Core.ParameterIdentity.TryReadId(candidate.Description, out id) && id == definition.Id; });
                    IGH_Param displayParameter = generatedOutputs.FirstOrDefault(
                        delegate(IGH_Param candidate) { string id; return DaltaLor.Core.ParameterIdentity.TryReadId(candidate.Description, out id) && id == definition.Id; });
                    // A declared output with no matching port reports 0 items and 0 valid
                    // geometries. Otherwise the data count and the number of valid
                    // IGH_GeometricGoo items come from that port.
                    return new DaltaLor.Core.WorkflowOutputReceipt(
                        definition.Id,
                        definition.Type,
                        definition.Access,
                        parameter == null ? 0 : parameter.VolatileData.DataCount,
                        displayParameter == null ? 0
                            : displayParameter.VolatileData.AllData(true)
                                .OfType<IGH_GeometricGoo>()
                                .Count(delegate(IGH_GeometricGoo item) { return item.IsValid; }));
                }).ToArray(),
                _workflowBundleFirstSolveCompleted ? _lastReportMessages : Array.Empty<string>(),
                Phase.ToString());
        }

        /// <summary>
        /// Stops the monitor, the local worker and the pending activation before deleting any
        /// files. Then it clears the loaded state so the component no longer counts as loaded.
        /// </summary>
        void IDaltaLorWorkflowBundleStation.RollbackWorkflowBundleInitialization()
        {
            DisposeStationFileMonitor();
            ResetLocalWorkerState();
            DisposePendingExternalReloadExecution();
            _compiledStation?.Dispose();
            _compiledStation = null;
            _station = null;
            DaltaLor.Core.ProjectLayout created = _workflowBundleCreatedLayout;
            if (created != null)
            {
                string stationDirectory = Path.GetFullPath(created.StationDirectory);
                string stationsRoot = Path.GetFullPath(created.StationsDirectory) + Path.DirectorySeparatorChar;
                // The folder is deleted only if its full path lies under the stations root
                // including the trailing separator. A folder "stations/abc" passes, while a
                // sibling such as "stations-old/abc" is never removed.
                if (stationDirectory.StartsWith(stationsRoot, StringComparison.OrdinalIgnoreCase) && Directory.Exists(stationDirectory))
                    Directory.Delete(stationDirectory, true);
                // Puts the manifest back to what InitializeFromWorkflowBundle captured: its
                // earlier text if it existed before, otherwise the file is deleted.
                if (_workflowBundleManifestExisted)
                    DaltaLor.Core.StationDocumentStore.WriteAtomically(created.ProjectManifestFilePath, _workflowBundleManifestBefore);
                else if (File.Exists(created.ProjectManifestFilePath))
                    File.Delete(created.ProjectManifestFilePath);
            }
            _workflowBundleCreatedLayout = null;
            _workflowBundleManifestBefore = null;
            _layout = null;
            _loadedStationContentSha256 = null;
        }
        /// <summary>
        /// Releases the monitor, worker, pending activation and compiled station before removing
        /// the history UI and guidance panel. The base class is called last.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            DisposeStationFileMonitor();
            ResetLocalWorkerState();
            DisposePendingExternalReloadExecution();

            _compiledStation?.Dispose();
            _compiledStation = null;

            RemoveExclusiveStationHistoryUi(document);
            DaltaLorGuidance.RemovePanel(this, document);

            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Scans the document's objects by reference, so a different component with the same
        /// InstanceGuid does not count as attached.
        /// </summary>
        private bool IsAttachedTo(GH_Document document)
        {
            return document.Objects.Any(delegate(IGH_DocumentObject candidate)
            {
                return object.ReferenceEquals(candidate, this);
            });
        }
        /// <summary>
        /// On close, marks the component as closing, stops the file monitor and detaches events. On
        /// open or load, it reattaches events and schedules a reload. Other contexts only reach the
        /// base class.
        /// </summary>
        public override void DocumentContextChanged(
            GH_Document document,
            GH_DocumentContext context)
        {
            if (context == GH_DocumentContext.Close)
            {
                _documentIsClosing = true;
                DisposeStationFileMonitor();
                UnsubscribeFromDocumentEvents();
            }
            else if (
                context == GH_DocumentContext.Open ||
                context == GH_DocumentContext.Loaded)
            {
                _documentIsClosing = false;
                SubscribeToDocumentEvents(document);
                ScheduleReload(document);
            }

            base.DocumentContextChanged(document, context);
        }

        /// <summary>
        /// Checks run in a fixed order: recovery block, document present, document saved, document
        /// path unchanged, readable name in sync, then load state. Only after all of them does it
        /// read inputs and choose an executor.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess dataAccess)
        {
            if (_reloadRecoveryBlocked)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Reload outcome unknown; execution stopped pending recovery diagnosis.");
                return;
            }
            GH_Document document = OnPingDocument();
            // Both fixed outputs are written before the document checks, so the guide and markdown
            // are filled even when the solve stops early below.
            WriteGuidanceOutput(dataAccess, document);
            WriteRunningStationMarkdownOutput(dataAccess);
            if (document == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Grasshopper document is unavailable.");
                SetCanvasStatus("Document unavailable");
                return;
            }

            if (!document.IsFilePathDefined || string.IsNullOrWhiteSpace(document.FilePath))
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "Save the Grasshopper document (.gh or .ghx) before initializing this station."
                );
                SetCanvasStatus("Save document");
                return;
            }

            // Compares full paths case-insensitively. A first solve (no layout yet) or a Save As
            // to a new path both lead to a reload instead of running the station.
            bool documentTargetChanged =
                _layout == null ||
                !string.Equals(
                    _layout.GrasshopperDocumentPath,
                    Path.GetFullPath(document.FilePath),
                    StringComparison.OrdinalIgnoreCase
                );

            if (documentTargetChanged)
            {
                ScheduleReload(document);
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Remark,
                    "Station initialization has been scheduled."
                );
                return;
            }

            string readableName =
                DaltaLor.Core.StationReadableNameSynchronizer.Normalize(NickName);
            // Name sync is checked only after one name has been synced. A nickname that normalizes
            // to null never triggers a reload.
            if (_syncedReadableName != null &&
                readableName != null &&
                !DaltaLor.Core.StationReadableNameSynchronizer.AreEquivalent(
                    readableName,
                    _syncedReadableName))
            {
                ScheduleReload(document);
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Remark,
                    "Readable station name synchronization has been scheduled."
                );
                SetCanvasStatus("Name sync pending");
                return;
            }

            // Hard failure: no working station exists, so warnings and the error are reported and
            // nothing runs.
            if (_loadError != null && (_station == null || _compiledStation == null))
            {
                foreach (string warning in _schemaWarnings)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _loadError);
                SetCanvasStatus("Reload failed");
                return;
            }

            if (_station == null || _compiledStation == null)
            {
                ScheduleReload(document);
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Remark,
                    "Station definition is loading."
                );
                return;
            }

            foreach (string warning in _schemaWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            }

            // Soft failure: the older compiled station is still run, and the failed reload only
            // adds a warning.
            if (_loadError != null)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "Latest reload failed; the last working station remains active. " + _loadError
                );
            }

            if (_structuralReloadPending != null)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    _structuralReloadPending
                );
            }

            DaltaLorStationStatus controlStatus = GetProjectControlStatus();
            // The external-change remark is left out while a load error is already being reported.
            if (_loadError == null && controlStatus.RequiresReload)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Remark,
                    "External station change detected: " + controlStatus.FileMessage
                );
            }
            // The history inputs are handled before the profile and inputs are read, so save and
            // restore triggers act in the same solve that sees them.
            HandleStationHistoryInputs(document, dataAccess);
            RefreshStationHistorySelectionIfNeeded(document);

            DaltaLor.Core.StationExecutionProfile executionProfile =
                GetExecutionProfile();

            IReadOnlyDictionary<string, object> inputs;
            // Only the listed project, slider, IO, access and JSON exceptions are turned into a
            // component error. Any other exception is not caught here.
            try
            {
                inputs = ApplyProjectInputBindings(ReadInputs(dataAccess), true);
            }
            catch (Exception exception)
                 when (exception is DaltaLor.Core.StationProjectInputException ||
                       exception is DaltaLor.Core.SliderFamilyException ||
                       exception is IOException ||
                       exception is UnauthorizedAccessException ||
                       exception is JsonException)
            {
                string message = "Project input read failed: " + exception.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
                // The log is written only when the message differs from the last one, so repeated
                // solves with the same failure log it once.
                if (!string.Equals(_lastRuntimeError, message, StringComparison.Ordinal))
                {
                    WriteStationLog(DaltaLor.Core.StationLogLevel.Error, message);
                    _lastRuntimeError = message;
                }
                CompletePendingExternalReloadExecution(
                    false,
                    message,
                    null
                );
                SetCanvasStatus("Project input error");
                return;
            }

            // Executors are tried in order: synchronous in Rhino, synchronous local compute, then
            // the local worker. A profile matching none of them ends with an error and fails any
            // pending activation.
            if (executionProfile.RunsInCurrentRhinoSynchronously)
            {
                SolveSynchronouslyInCurrentRhino(
                    dataAccess,
                    controlStatus,
                    inputs
                );
                return;
            }

            if (IsSynchronousLocalComputeProfile(executionProfile))
            {
                SolveSynchronouslyWithLocalCompute(
                    dataAccess,
                    controlStatus,
                    inputs,
                    executionProfile
                );
                return;
            }

            if (IsLocalWorkerExecutionProfile(executionProfile))
            {
                SolveWithLocalWorker(
                    document,
                    dataAccess,
                    controlStatus,
                    inputs,
                    executionProfile
                );
                return;
            }

            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Execution profile '" + executionProfile.DisplayName + "' is not available in this release."
            );
            CompletePendingExternalReloadExecution(
                false,
                "Execution profile '" + executionProfile.DisplayName + "' is not available in this release.",
                null
            );
            SetCanvasStatus("Executor unavailable");
        }

    }
}
