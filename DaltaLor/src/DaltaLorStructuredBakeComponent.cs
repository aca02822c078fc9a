/*
 * Bakes one Scene Layers package into Rhino as one project layer with a sublayer per channel.
 * SolveInstance reads the inputs, serializes the bake settings to JSON and samples the button
 * gate. On a pulse it validates the inputs and builds one RhinoBakeHostChannel per package
 * channel. It then either runs RhinoBakeHostService.Execute at once or, while Rhino is busy in a
 * command or Undo record, stores a snapshot in _pendingBake and retries from RhinoApp.Idle.
 * Companion sources carry a Description marker holding this component's InstanceGuid, which is how
 * they are found again and removed; the last results persist in lists and are re-emitted on every
 * solve.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using DaltaLor.Core;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
namespace DaltaLor
{
    public sealed class DaltaLorStructuredBakeComponent : GH_Component, IDaltaLorDeferredCanvasPlacement, IDaltaLorPlanCompanionOwner
    {
        /// <summary>
        /// Holds everything a deferred bake needs later. Settings is the JSON string that
        /// SolveInstance compares against the current settings, and Deadline is a UTC time 30
        /// seconds after the request.
        /// </summary>
        private sealed record PendingBake(GH_Document Document, RhinoDoc Rhino, ProjectLayout Layout, IReadOnlyList<RhinoBakeHostChannel> Channels, DaltaLorSceneLayerPackage Package, DateTime Deadline, string Settings);
        /// <summary>
        /// A companion's Description is this prefix, then the InstanceGuid in "D" format, then ":"
        /// and the input index. For example, the Bake Now button ends in ":3".
        /// </summary>
        private const string MarkerPrefix = "DaltaLor structured-bake-ui:";
        private readonly MomentaryBakeGate _bakeGate = new();
        /// <summary>
        /// _resetScheduled keeps more than one toggle reset from being queued at a time.
        /// _clearingWireSelection blocks re-entry while selection events are being raised.
        /// </summary>
        private bool _resetScheduled, _clearingWireSelection;
        /// <summary>
        /// When true, Bake Now is read as a list. Read sets it to false when the stored key is
        /// missing and switches input 3 to item access to match.
        /// </summary>
        private bool _aggregateBakeButtons = true;
        private PendingBake? _pendingBake;
        /// <summary>
        /// A non-null _bakeError makes the solve add an error message and show "Bake rejected".
        /// </summary>
        private string _bakeError, _status = "Connect Scene Layers and trigger Bake Now once.";
        /// <summary>
        /// These result lists survive between solves, so the outputs keep showing the latest bake
        /// until another bake completes.
        /// </summary>
        private readonly List<Guid> _lastObjectIds = [];
        private readonly List<string> _lastReceipts = [], _lastLayers = [];
        private string _currentBakeSettings = string.Empty;
        private bool _variantUi = true;
        /// <summary>
        /// Set only by OnBakeIdle after a deferred bake succeeds. The next SolveInstance reads and
        /// clears it, so Success is true for exactly that one solve.
        /// </summary>
        private bool _completedBakePulse;
        internal bool SupportsFrontButton => _aggregateBakeButtons;
        /// <summary>
        /// Listens to its own change events so that deselecting the component also clears
        /// highlighted wires.
        /// </summary>
        public DaltaLorStructuredBakeComponent() : base("Structured Bake to Rhino", "Structured Bake", "Bake one Scene Layers package into one project layer with semantic sublayers and materials.", "DaltaLor", "2 Project") { ObjectChanged += OnObjectChanged; }
        private void ClearWireSelection()
        {
            // Raising selection notifications below could lead back here; the flag stops a nested
            // pass, and the finally block clears it even if a handler throws.
            if (_clearingWireSelection) return;
            _clearingWireSelection = true;
            try
            {
                foreach (var parameter in Params.Input.Concat<IGH_Param>(Params.Output))
                    if (parameter.Attributes is { Selected: true })
                    {
                        parameter.Attributes.Selected = false;
                        parameter.OnObjectChanged(GH_ObjectEventType.Selection);
                    }
            }
            finally { _clearingWireSelection = false; }
        }
        public override Guid ComponentGuid => new("F37184F2-A0E2-43A7-B0B1-C86EE42A7F2B");
        protected override Bitmap Icon => DaltaLorIcons.Bake;
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        void IDaltaLorDeferredCanvasPlacement.ActivateDeferredCanvasPlacement(GH_Document document)
        {
            // Repositions the default sources and output panels owned by this component once
            // deferred placement is activated.
            DaltaLorCanvasLayout.LayoutAttachedDefaults(this, DaltaLorCanvasLayout.CollectOwnedAttachedDefaults(this));
            DaltaLorCanvasLayout.LayoutAttachedOutputPanels(this, DaltaLorCanvasLayout.CollectOwnedOutputPanels(this));
        }
        /// <summary>
        /// Companions are matched by four Description patterns: the structured-bake marker and
        /// guidance panels by prefix, and the scene-package input and bake relay by exact text.
        /// </summary>
        IEnumerable<IGH_DocumentObject> IDaltaLorPlanCompanionOwner.PlanCompanions(GH_Document document) => document.Objects.Where(item => item.Description.StartsWith($"{MarkerPrefix}{InstanceGuid:D}:", StringComparison.Ordinal) || item.Description == $"DaltaLor scene-package-input:{InstanceGuid:D}" || item.Description == $"DaltaLor bake-relay:{InstanceGuid:D}" || item.Description.StartsWith($"DaltaLor guidance-ui:{InstanceGuid:D}", StringComparison.Ordinal));
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // During a canvas plan mutation the companions and guidance panel are created
            // immediately. Otherwise creation runs in a scheduled solution callback against the
            // document passed to it.
            if (GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
            {
                EnsureCompanions(document);
                DaltaLorGuidance.EnsurePanel(this, document, 4, "DaltaLor Erklärung & Status", 0, 1, 360f, 160f);
                return;
            }
            document.ScheduleSolution(1, scheduled => { EnsureCompanions(scheduled); DaltaLorGuidance.EnsurePanel(this, scheduled, 4, "DaltaLor Erklärung & Status", 0, 1, 360f, 160f); });
        }
        public override void RemovedFromDocument(GH_Document document)
        {
            // Detaches the Idle handler first so that no deferred bake can run for a removed
            // component.
            CancelPendingBake();
            // The scene-package source is deleted only if all of these hold: it is a generic
            // parameter with this component's exact marker, it is unlocked, it feeds only the
            // Scene input, and no group contains it.
            var packageInput = Params.Input[0].Sources.SingleOrDefault();
            if (packageInput is Param_GenericObject
                && packageInput.Description == $"DaltaLor scene-package-input:{InstanceGuid:D}"
                && !packageInput.Locked
                && packageInput.Recipients.All(p => p == Params.Input[0])
                && !document.Objects.OfType<GH_Group>().Any(g => g.ObjectIDs.Contains(packageInput.InstanceGuid)))
                document.RemoveObject(packageInput, false);
            RemoveFrontControls(document);
            DaltaLorGuidance.RemovePanel(this, document);
            var prefix = $"{MarkerPrefix}{InstanceGuid:D}:";
            // The matches are copied to an array because RemoveObject changes document.Objects
            // while the loop runs. A null Description counts as empty here.
            foreach (var companion in document.Objects.Where(item => (item.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)).ToArray()) document.RemoveObject(companion, false);
            base.RemovedFromDocument(document);
        }
        private void RemoveFrontControls(GH_Document document)
        {
            // Only front-button objects whose Description carries this component's prefix belong
            // to the family; the relay is matched by its exact marker.
            var prefix = $"DaltaLor bake-front:{InstanceGuid:D}:";
            var owned = document.Objects.Where(o => o.Description.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
            var relay = document.Objects.OfType<Param_Boolean>().SingleOrDefault(o => o.Description == $"DaltaLor bake-relay:{InstanceGuid:D}");
            var family = relay is null ? owned : [.. owned, relay];
            // Removal is skipped if the family is wired or grouped beyond itself. Cases: an owned
            // parameter has sources or feeds something other than Bake Now or the relay; the relay
            // is locked, fed from outside the family, or feeds elsewhere; an owned group holds
            // foreign objects; or a foreign group holds a family member.
            if (owned.OfType<IGH_Param>().Any(p => p.SourceCount != 0 || p.Recipients.Any(r => r != Params.Input[3] && r != relay))
                || relay is { Locked: true } || relay?.Sources.Any(s => !owned.Contains(s)) == true || relay?.Recipients.Any(r => r != Params.Input[3]) == true
                || owned.OfType<GH_Group>().Any(g => g.ObjectIDs.Any(id => owned.All(o => o.InstanceGuid != id)))
                || document.Objects.OfType<GH_Group>().Any(g => !owned.Contains(g) && family.Any(o => g.ObjectIDs.Contains(o.InstanceGuid))))
                return;
            foreach (var item in family) document.RemoveObject(item, false);
        }
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Scene", "Scene", "Scene package from Scene Layers.", GH_ParamAccess.item);
            p.AddTextParameter("Project Layer", "Project Layer", "Top layer below DaltaLor. Empty uses the Grasshopper document name.", GH_ParamAccess.item, string.Empty);
            p.AddBooleanParameter("Replace Previous", "Replace Previous", "Replace only Rhino objects previously baked by the same scene channels.", GH_ParamAccess.item, true);
            p.AddBooleanParameter("Bake Now", "Bake Now", "Any pressed button produces one rising edge for one structured Rhino transaction.", GH_ParamAccess.list, false);
            p.AddNumberParameter("Offset X", "Offset X", "Bake translation in model units; source geometry stays unchanged.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Offset Y", "Offset Y", "Bake translation in model units.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Offset Z", "Offset Z", "Bake translation in model units.", GH_ParamAccess.item, 0.0);
            p.AddTextParameter("Variant Name", "Variant Name", "Optional variant: distinct names keep separate baked results. Empty preserves the original replacement behavior.", GH_ParamAccess.item, string.Empty);
            p.AddBooleanParameter("Label Variant", "Label Variant", "Bake one text label with this variant; empty name uses Project Layer. Off by default.", GH_ParamAccess.item, false);
            // Inputs 4 to 8 (offsets, variant name, label) may stay unconnected; inputs 1 to 3
            // fall back to their registered defaults.
            for (var i=4;i<9;i++) p[i].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBooleanParameter("Success", "Success", "True on a completed structured bake.", GH_ParamAccess.item);
            p.AddTextParameter("Baked Object IDs", "Object IDs", "Rhino object GUIDs from the latest structured bake.", GH_ParamAccess.list);
            p.AddTextParameter("Layer Paths", "Layers", "Resolved Rhino sublayer paths.", GH_ParamAccess.list);
            p.AddTextParameter("Bake Receipts", "Receipts", "Project-local receipts, one per semantic channel.", GH_ParamAccess.list);
            p.AddTextParameter("Explanation & Status", "Guide", "Structured Bake behavior and safety boundary.", GH_ParamAccess.item);
        }
        protected override void SolveInstance(IGH_DataAccess da)
        {
            object? packageObject = null; string projectLayer = string.Empty; bool replacePrevious = true;
            var pressed = new List<bool>();
            da.GetData(0, ref packageObject); da.GetData(1, ref projectLayer); da.GetData(2, ref replacePrevious);
            double offsetX = 0, offsetY = 0, offsetZ = 0;
            string variantName = string.Empty;
            bool labelVariant = false;
            // Reads inputs 4 to 8 only when those parameters exist. Otherwise offsets stay 0, the
            // variant stays empty and no label is baked.
            if (Params.Input.Count >= 9) { da.GetData(4, ref offsetX); da.GetData(5, ref offsetY); da.GetData(6, ref offsetZ); da.GetData(7, ref variantName); da.GetData(8, ref labelVariant); }
            // In list mode any true entry across several buttons can trigger a pulse. In item mode
            // the single value is wrapped in a one-element list, so the gate always gets a list.
            if (_aggregateBakeButtons) da.GetDataList(3, pressed);
            else { var one = false; da.GetData(3, ref one); pressed.Add(one); }
            // Offsets use the "R" format with the invariant culture, so equal values always give
            // the same text; for example, 1.5 becomes "1.5" in any locale. That keeps the string
            // comparison against a pending bake stable.
            _currentBakeSettings = System.Text.Json.JsonSerializer.Serialize(new { ProjectLayer = projectLayer, ReplacePrevious = replacePrevious, OffsetX = offsetX.ToString("R", System.Globalization.CultureInfo.InvariantCulture), OffsetY = offsetY.ToString("R", System.Globalization.CultureInfo.InvariantCulture), OffsetZ = offsetZ.ToString("R", System.Globalization.CultureInfo.InvariantCulture), Variant = variantName, LabelVariant = labelVariant });
            var pulsed = _bakeGate.Sample(pressed);
            // Take-and-clear: a completed deferred bake reports true on this solve only.
            var completed = _completedBakePulse; _completedBakePulse = false;
            // The package is compared by reference, so even an equal but newly produced package
            // cancels a waiting bake, as does any change in the settings JSON.
            if (_pendingBake is not null && (!ReferenceEquals(Unwrap(packageObject), _pendingBake.Package) || _currentBakeSettings != _pendingBake.Settings)) { CancelPendingBake(); RejectBake("Scene or Bake settings changed while waiting; no Bake was performed. Press Bake Now again for the current Scene."); }
            var document = OnPingDocument();
            // A pulse that arrives while a bake is pending is ignored; it neither queues nor
            // replaces the pending one.
            if (pulsed && _pendingBake is null)
            {
                try
                {
                    _bakeError = null;
                    // A layout from SliderFamilyCanvasService is required; when there is no
                    // document or no layout, the bake is rejected with the save message.
                    if (document is null || !SliderFamilyCanvasService.TryGetLayout(document, out var layout)) throw new InvalidOperationException("Save the Grasshopper document before baking.");
                    var package = Unwrap(packageObject)
                        ?? throw new InvalidDataException("Connect a Scene Layers output containing at least one non-empty channel.");
                    if (package.Channels.Count == 0) throw new InvalidDataException("The Scene Layers package contains no geometry.");
                    // An empty or whitespace Project Layer falls back to the document file name
                    // without its extension; for example, a document path ending in "Site.gh"
                    // gives "Site".
                    var project = string.IsNullOrWhiteSpace(projectLayer)
                        ? Path.GetFileNameWithoutExtension(layout.GrasshopperDocumentPath)
                        : projectLayer.Trim();
                    variantName = NormalizeVariant(variantName);
                    // Rejects NaN, infinities and any magnitude above 1,000,000. For example, an
                    // Offset X of 2000000 rejects the whole bake.
                    if (new[] { offsetX, offsetY, offsetZ }.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1000000)) throw new InvalidDataException("Bake offsets must be finite and within +/-1,000,000 model units.");
                    // With project "Site" and variant "A", the target layer is "Site::A", and a
                    // channel named "Walls" lands in "Site::A::Walls".
                    var targetLayer = string.IsNullOrEmpty(variantName) ? project : project + "::" + variantName;
                    // Per channel: the id comes from VariantChannel, the layer path is
                    // target::name, the second name is "target - name", and the channel's color,
                    // replace flag, geometry and display are carried over. The same offset vector
                    // is applied to every channel.
                    var channels = package.Channels.Select(channel => new RhinoBakeHostChannel(
                        VariantChannel(channel.ChannelId, variantName), targetLayer + "::" + channel.Name,
                        targetLayer + " - " + channel.Name, channel.MaterialColor, null, replacePrevious,
                        channel.Geometry, channel.Display) { Offset = new Vector3d(offsetX, offsetY, offsetZ) }).ToArray();
                    // The label goes only on the first channel; the check above guarantees at
                    // least one channel exists.
                    if (labelVariant) channels[0] = channels[0] with
                    {
                        LabelText = string.IsNullOrEmpty(variantName) ? project : variantName
                    };
                    // Layer paths must stay distinct after normalization, compared
                    // case-insensitively, so channels named "Wall" and "wall" are rejected
                    // together.
                    if (channels.Select(channel => RhinoBakeContract.NormalizeLayerPath(channel.LayerPath)).Distinct(StringComparer.OrdinalIgnoreCase).Count() != channels.Length)
                        throw new InvalidDataException("Every Scene Layers input needs a unique semantic name after Rhino layer normalization.");
                    // BeginBake returns true only when it baked immediately; a deferred bake
                    // reports Success later through _completedBakePulse.
                    completed = BeginBake(document, layout, channels, package);
                }
                catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException)
                { RejectBake(exception.Message); }
                finally { if (document is not null) ResetAttachedBakeToggle(document); }
            }
            da.SetData(0, completed);
            da.SetDataList(1, _lastObjectIds.Select(id => id.ToString("D")));
            da.SetDataList(2, _lastLayers);
            da.SetDataList(3, _lastReceipts);
            // The status text leads the Guide output, followed by a fixed description of the
            // component's behavior.
            da.SetData(4, _status + " Each Scene Layers input becomes one material and one sublayer below DaltaLor::<Project Layer>. The document name is the default project layer. Offsets affect only baked copies; nonempty Variant Name keeps separate variants. Label Variant adds one text label. Changing inputs never bakes. Existing Bake to Rhino and componentless bake_scene remain available. No unrestricted Rhino command or API is exposed.");
            // The error balloon shows _status, which RejectBake sets to the prefixed reason.
            if (_bakeError is not null) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _status);
            // Precedence: pending, then rejected, then a count of baked objects, then ready.
            Message = _pendingBake is not null ? "Bake pending" : _bakeError is not null ? "Bake rejected" : _lastObjectIds.Count > 0 ? $"Baked {_lastObjectIds.Count}" : "Structured Bake ready";
            DaltaLorCanvasLayout.ApplyFaintWireDisplay(this);
        }
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
            Menu_AppendItem(menu, "Kabelmarkierung aufheben / Clear wire highlights", (_, _) => { ClearWireSelection(); Instances.ActiveCanvas?.Refresh(); });
        }
        public override bool Write(GH_IO.Serialization.GH_IWriter writer) { writer.SetBoolean("AggregateBakeButtons", _aggregateBakeButtons); writer.SetBoolean("VariantUi239", _variantUi); return base.Write(writer); }
        /// <summary>
        /// Base data is read first; a missing key reads as false. Input 3's access is then switched
        /// so the parameter matches the stored button mode.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader) { var read = base.Read(reader); _variantUi = reader.ItemExists("VariantUi239") && reader.GetBoolean("VariantUi239"); _aggregateBakeButtons = reader.ItemExists("AggregateBakeButtons") && reader.GetBoolean("AggregateBakeButtons"); Params.Input[3].Access = _aggregateBakeButtons ? GH_ParamAccess.list : GH_ParamAccess.item; return read; }
        /// <summary>
        /// Accepts the package directly or inside a GH_ObjectWrapper; anything else, including
        /// null, yields null.
        /// </summary>
        private static DaltaLorSceneLayerPackage? Unwrap(object? value) => value switch { DaltaLorSceneLayerPackage package => package, GH_ObjectWrapper wrapper when wrapper.Value is DaltaLorSceneLayerPackage package => package, _ => null };
        /// <summary>
        /// Adds a default source only for inputs that have no source, so running it again does not
        /// duplicate companions.
        /// </summary>
        private void EnsureCompanions(GH_Document document)
        {
            if (Params.Input[1].SourceCount == 0)
            {
                var panel = new GH_Panel { Name = "Project Layer", NickName = "Project Layer", Description = Marker(1) };
                panel.SetUserText(string.Empty);
                AddCompanion(document, 1, panel);
            }
            if (Params.Input[2].SourceCount == 0)
                AddCompanion(document, 2, new GH_BooleanToggle { Name = "Replace Previous", NickName = "Replace Previous", Description = Marker(2), Value = true });
            if (Params.Input[3].SourceCount == 0)
                AddCompanion(document, 3, new GH_ButtonObject { Name = "Bake Now", NickName = "Bake Now", Description = Marker(3) });
            EnsureVariantCompanions(document);
        }
        internal void SetFreshProjectLayerDefault(GH_Document document)
        {
            // Valid only inside a canvas plan mutation; calling it elsewhere throws.
            if (!GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document)) throw new InvalidOperationException("Bake defaults require a fresh Canvas transaction.");
            // Changes nothing unless the Project Layer input is fed by exactly this component's
            // marked panel and that panel's text is still blank.
            if (Params.Input[1].Sources.SingleOrDefault() is not GH_Panel { Description: var description, UserText: var current } panel || description != Marker(1) || !string.IsNullOrWhiteSpace(current)) return;
            var scene = GrasshopperCanvasPlanExecutor.SceneForBake(this); if (scene is null) return;
            // The base name is the scene's nickname, or "Bake" when the nickname is the default
            // "Scene Layers", normalized with "DaltaLor::" stripped out.
            var baseName = RhinoBakeContract.NormalizeLayerPath(scene.NickName == "Scene Layers" ? "Bake" : scene.NickName).Replace("DaltaLor::", "", StringComparison.Ordinal);
            // Collects the project-layer panel texts already used by other Structured Bake
            // components, case-insensitively.
            var used = document.Objects.OfType<DaltaLorStructuredBakeComponent>().Where(b => !ReferenceEquals(b, this)).SelectMany(b => b.Params.Input[1].Sources.OfType<GH_Panel>()).Select(p => p.UserText.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Numbers from 2 upward until the name is free; with "Bake" and "Bake 2" taken, the
            // result is "Bake 3".
            var candidate = baseName; var suffix = 2; while (used.Contains(candidate)) candidate = $"{baseName} {suffix++}";
            panel.SetUserText(candidate);
        }
        private void AddCompanion(GH_Document document, int inputIndex, IGH_Param source)
        {
            // Attributes are created before the object is added to the document, and the source is
            // wired only after it is on the canvas.
            source.CreateAttributes(); document.AddObject(source, false, int.MaxValue); Params.Input[inputIndex].AddSource(source);
            DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
        }
        private void ResetAttachedBakeToggle(GH_Document document)
        {
            if (_resetScheduled) return;
            // Only a toggle carrying the Bake Now marker is reset. A button is not a toggle, so
            // nothing is scheduled when a button is attached.
            var toggle = Params.Input[3].Sources.OfType<GH_BooleanToggle>().FirstOrDefault(source => source.Description == Marker(3)); if (toggle is null) return;
            _resetScheduled = true;
            // Switching the toggle off, expiring it and resetting the gate in a later solution
            // makes the next press register as a new pulse.
            document.ScheduleSolution(1, _ => { toggle.Value = false; toggle.ExpireSolution(false); _bakeGate.Reset(); _resetScheduled = false; });
        }
        private string Marker(int index) => $"{MarkerPrefix}{InstanceGuid:D}:{index}";
        private bool BeginBake(GH_Document document, ProjectLayout layout, IReadOnlyList<RhinoBakeHostChannel> channels, DaltaLorSceneLayerPackage package)
        {
            var rhino = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No active Rhino document is available.");
            // Disabled Undo recording is a hard rejection, not a reason to wait.
            if (!rhino.UndoRecordingEnabled) throw new InvalidOperationException("Rhino Undo recording is disabled. Enable Undo before pressing Bake Now again.");
            // Bakes at once when Rhino is neither recording Undo nor running a command.
            if (!rhino.UndoRecordingIsActive && !Command.InCommand())
            { CompleteBake(RhinoBakeHostService.Execute(layout, channels)); return true; }
            // Geometry is duplicated so that upstream changes made while waiting do not alter what
            // gets baked.
            var snapshot = channels.Select(channel => channel with { Geometry = channel.Geometry.Select(g => g.DuplicateGeometry()).ToArray() }).ToArray();
            _pendingBake = new PendingBake(document, rhino, layout, snapshot, package, DateTime.UtcNow.AddSeconds(30), _currentBakeSettings);
            _status = "Bake requested; waiting for the current Rhino command/Undo transaction to finish. No geometry written yet.";
            // From here OnBakeIdle runs on every Rhino idle event until CancelPendingBake detaches
            // it.
            RhinoApp.Idle += OnBakeIdle;
            return false;
        }
        private void OnBakeIdle(object? sender, EventArgs args)
        {
            if (_pendingBake is not { } pending) return;
            string? reason = null;
            // Any change of Grasshopper or Rhino document, file path, lock state, enabled state or
            // solution phase turns the wait into a rejection.
            if (OnPingDocument() != pending.Document || RhinoDoc.ActiveDoc != pending.Rhino || pending.Document.FilePath != pending.Layout.GrasshopperDocumentPath || Locked || !pending.Document.Enabled || !GH_Document.EnableSolutions || Phase != GH_SolutionPhase.Computed) reason = "Document or component changed while waiting; no Bake was performed.";
            else if (DateTime.UtcNow > pending.Deadline) reason = "Rhino stayed busy for 30 seconds; no Bake was performed. Press Bake Now again when ready.";
            else if (!pending.Rhino.UndoRecordingEnabled) reason = "Rhino Undo recording was disabled; no Bake was performed.";
            // While Rhino is still busy and no rejection reason exists, the handler returns and
            // keeps waiting; a reason ends the wait even when Rhino is busy.
            if (reason is null && (pending.Rhino.UndoRecordingIsActive || Command.InCommand() || pending.Document.SolutionDepth > 0)) return;
            // The handler is detached before executing, so each pending bake is attempted only
            // once.
            CancelPendingBake();
            // Here, unlike in SolveInstance, any exception becomes a rejection, so it cannot
            // escape the idle event.
            try { if (reason is not null) RejectBake(reason); else { CompleteBake(RhinoBakeHostService.Execute(pending.Layout, pending.Channels)); _completedBakePulse = true; } }
            catch (Exception exception) { RejectBake(exception.Message); }
            // A re-solve is scheduled only if the component is still in the same document; that
            // solve publishes the new results and the Success pulse.
            if (OnPingDocument() == pending.Document) pending.Document.ScheduleSolution(1, _ => ExpireSolution(false));
        }
        private void CancelPendingBake() { RhinoApp.Idle -= OnBakeIdle; _pendingBake = null; }
        private void RejectBake(string reason) { _bakeError = reason; _status = "Structured Bake rejected: " + reason; }
        private void CompleteBake(IReadOnlyList<RhinoBakeHostResult> results)
        {
            // The previous results are replaced, not appended to; object ids are flattened across
            // all channels.
            _lastObjectIds.Clear(); _lastObjectIds.AddRange(results.SelectMany(r => r.ObjectIds));
            _lastReceipts.Clear(); _lastReceipts.AddRange(results.Select(r => r.ReceiptPath));
            _lastLayers.Clear(); _lastLayers.AddRange(results.Select(r => r.LayerPath));
            _bakeError = null; _status = $"Baked {_lastObjectIds.Count} object(s) through {results.Count} semantic channel(s) in one Rhino Undo transaction.";
        }
        internal static string NormalizeVariant(string value)
        {
            // Trims the text and applies Unicode FormC. An empty result is allowed and means no
            // variant.
            var normalized = value.Trim().Normalize(System.Text.NormalizationForm.FormC);
            // More than 80 characters, any control character, or any of the listed path characters
            // rejects the bake.
            if (normalized.Length > 80 || normalized.Any(c => char.IsControl(c) || @"<>:""/\|?*".Contains(c))) throw new InvalidDataException("Variant Name must be at most 80 characters without path separators or control characters.");
            return normalized;
        }
        internal static Guid VariantChannel(Guid channel, string name)
        {
            // An empty variant keeps the original channel id, so replacement works as it does
            // without variants.
            if (string.IsNullOrEmpty(name)) return channel;
            // Hashes the channel id, a newline and the upper-cased name with SHA-256 and takes the
            // first 16 bytes as a GUID. The result is deterministic and case-insensitive, so
            // variants "a" and "A" share an id.
            var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(channel.ToString("D") + "\n" + name.ToUpperInvariant()));
            return new(bytes.AsSpan(0, 16).ToArray());
        }
        private void EnsureVariantCompanions(GH_Document document)
        {
            // Skipped when variant companions are turned off or the extra inputs do not exist.
            if (!_variantUi || Params.Input.Count < 9) return;
            for (var index = 4; index <= 6; index++) if (Params.Input[index].SourceCount <= 0)
            {
                var slider = new GH_NumberSlider { Name = Params.Input[index].Name, NickName = Params.Input[index].Name, Description = Marker(index) };
                // The default sliders run from 0 to 1,000,000 with two decimals, which matches the
                // upper offset limit; negative offsets can only come from other sources.
                slider.CreateAttributes(); slider.Slider.Minimum = 0m; slider.Slider.Maximum = 1000000m; slider.Slider.DecimalPlaces = 2; slider.SetSliderValue(0m);
                slider.Attributes.Bounds = new RectangleF(0, 0, 320, 24); AddCompanion(document, index, slider);
            }
            if (Params.Input[7].SourceCount == 0)
            {
                var panel = new GH_Panel { Name = "Variant Name", NickName = "Variant Name", Description = Marker(7) };
                panel.SetUserText(string.Empty);
                AddCompanion(document, 7, panel);
            }
            if (Params.Input[8].SourceCount == 0) AddCompanion(document, 8, new GH_BooleanToggle { Name = "Label Variant", NickName = "Label Variant", Description = Marker(8), Value = false });
        }
        private void OnObjectChanged(IGH_DocumentObject sender, GH_ObjectChangedEventArgs args)
        {
            // Fires when the component itself is deselected and clears any wire selection still
            // left on its parameters.
            if (args.Type == GH_ObjectEventType.Selection && Attributes is { Selected: false })
                ClearWireSelection();
        }
    }
}
