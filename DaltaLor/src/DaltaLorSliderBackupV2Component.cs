/*
 * Saves the current values of all mirrored project controls as a named variant on a Grasshopper
 * canvas, and restores a chosen variant to files and canvas. SolveInstance reads four inputs and
 * detects rising edges on the two boolean inputs. It hands the real work to ScheduleAction, which
 * runs it in a scheduled solution callback. Results are kept in shared fields, and every later
 * solve copies them to the outputs. When placed, the component wires up companion panel, buttons
 * and a drop-down selector, each tagged in its Description with the marker prefix, instance GUID
 * and input index, and RemovedFromDocument deletes objects carrying that tag.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DaltaLor
{
    /// <summary>
    /// Saves and restores atomic Project Control system states.
    /// </summary>
    public sealed class DaltaLorSliderBackupV2Component : GH_Component
    {
        /// <summary>
        /// Companion tags take the form prefix + instance GUID + ":" + input index, so each
        /// companion can be traced back to the instance that created it.
        /// </summary>
        private const string MarkerPrefix = "DaltaLor slider-backup-v2-ui:";
        /// <summary>
        /// Last seen input values, kept for rising-edge detection so that an input held at true
        /// triggers only one action.
        /// </summary>
        private bool _previousSave;
        private bool _previousRestore;
        /// <summary>
        /// Set while a save or restore callback is queued; later presses are ignored until the
        /// callback starts and clears it.
        /// </summary>
        private bool _scheduled;
        /// <summary>
        /// Same guard for the deferred creation of the variant selector.
        /// </summary>
        private bool _selectorScheduled;
        /// <summary>
        /// Written both by the scheduled callback and by Fail; the outputs show the values only on
        /// the next solve.
        /// </summary>
        private bool _success;
        private int _controlCount;
        private string _report = "Automatic Slider Mirror ready. Name and save a useful design variant.";
        /// <summary>
        /// Stays empty until a save or restore completes.
        /// </summary>
        private string _variantId = string.Empty;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public DaltaLorSliderBackupV2Component()
            : base(
                "Slider Backup",
                "Slider Backup",
                "Save and restore named variants of every mirrored project control.",
                "DaltaLor",
                "2 Project")
        {
        }

        /// <inheritdoc />
        public override Guid ComponentGuid
        {
            // Grasshopper identifies the component type in saved definitions by this GUID, so it
            // must not change.
            get { return new Guid("F5D2BAE2-2C85-4F6F-BFF3-DEB5CF1FC30F"); }
        }

        /// <inheritdoc />
        protected override Bitmap Icon => DaltaLorIcons.SliderBackup;

        /// <inheritdoc />
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <inheritdoc />
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Companions are created in a scheduled callback, so the document is changed between
            // solutions rather than while this component is being added.
            document.ScheduleSolution(1, scheduledDocument =>
            {
                EnsureCompanionUi(scheduledDocument);
                EnsureVariantSelector(scheduledDocument);
                DaltaLorGuidance.EnsurePanel(
                    this,
                    scheduledDocument,
                    4,
                    "DaltaLor Erklärung & Status",
                    0,
                    1,
                    360f,
                    160f);
            });
        }

        /// <inheritdoc />
        public override void RemovedFromDocument(GH_Document document)
        {
            DaltaLorGuidance.RemovePanel(this, document);
            // Ending the prefix with ":" after the hyphenated GUID matches only this instance's
            // companions, not those of another instance.
            var prefix = $"{MarkerPrefix}{InstanceGuid:D}:";
            // ToArray snapshots the matches first, because removing objects while enumerating
            // document.Objects would change the collection being iterated.
            foreach (var owned in document.Objects
                .Where(candidate => (candidate.Description ?? string.Empty)
                    .StartsWith(prefix, StringComparison.Ordinal))
                .ToArray())
            {
                document.RemoveObject(owned, redraw: false);
            }

            base.RemovedFromDocument(document);
        }

        /// <inheritdoc />
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The default "V1" matches the text that EnsureTextPanel writes into the companion
            // panel.
            pManager.AddTextParameter(
                "Variant Name",
                "Variant Name",
                "Short human name for the design variant.",
                GH_ParamAccess.item,
                "V1");
            pManager.AddBooleanParameter(
                "Save Variant",
                "Save Variant",
                "Save the current synchronized Canvas values as one variant.",
                GH_ParamAccess.item,
                false);
            // An empty default is what the selector's "<Latest variant>" entry also sends.
            pManager.AddTextParameter(
                "Variant",
                "Variant",
                "Named variant to restore; empty selects the newest.",
                GH_ParamAccess.item,
                string.Empty);
            pManager.AddBooleanParameter(
                "Restore Variant",
                "Restore Variant",
                "Restore this variant to files and Canvas as one Undo action.",
                GH_ParamAccess.item,
                false);
        }

        /// <inheritdoc />
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter(
                "Success",
                "Success",
                "True when the latest action succeeded.",
                GH_ParamAccess.item);
            pManager.AddTextParameter(
                "Report",
                "Report",
                "Short result or blocking diagnostic.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter(
                "Controls",
                "Controls",
                "Mirrored controls in the current project.",
                GH_ParamAccess.item);
            pManager.AddTextParameter(
                "Variant",
                "Variant",
                "Internal ID of the latest saved or restored variant.",
                GH_ParamAccess.item);
            pManager.AddTextParameter(
                "Explanation & Status",
                "Guide",
                "Short purpose and current state.",
                GH_ParamAccess.item);
        }

        /// <inheritdoc />
        protected override void SolveInstance(IGH_DataAccess dataAccess)
        {
            string name = string.Empty;
            bool save = false;
            string variant = string.Empty;
            bool restore = false;
            dataAccess.GetData(0, ref name);
            dataAccess.GetData(1, ref save);
            dataAccess.GetData(2, ref variant);
            dataAccess.GetData(3, ref restore);
            // Rising edge: previous false and now true gives true, while a second solve with the
            // input still true gives false.
            bool saveRising = save && !_previousSave;
            bool restoreRising = restore && !_previousRestore;
            _previousSave = save;
            _previousRestore = restore;

            var document = OnPingDocument();
            // The selector is only created while the Variant input has no source; creation is
            // deferred and retried on later solves until the document has a layout.
            if (document is not null && Params.Input[2].SourceCount == 0)
            {
                ScheduleVariantSelector(document);
            }
            // If both inputs rise in the same solve, nothing is scheduled. Both inputs must go
            // false again before either can retrigger.
            if (saveRising && restoreRising)
            {
                Fail("Choose either Save Variant or Restore Variant.");
            }
            else if (document is not null && (saveRising || restoreRising))
            {
                // saveRising picks the mode, so when only restoreRising is true the callback
                // restores.
                ScheduleAction(document, saveRising, name, variant);
            }
            if (document is not null)
            {
                // The control count is rescanned on every solve that has a document, so it follows
                // canvas edits even without a save or restore.
                _controlCount = SliderFamilyCanvasService
                    .ScanControls(document, AgentParameterScope.AllControls)
                    .Count;
            }
            dataAccess.SetData(0, _success);
            dataAccess.SetData(1, _report);
            dataAccess.SetData(2, _controlCount);
            dataAccess.SetData(3, _variantId);
            dataAccess.SetData(4, BuildGuide());
            // A queued action takes precedence over the result of the last one.
            Message = _scheduled ? "Variant action running" : _success ? "Variant ready" : "Ready";
        }

        /// <inheritdoc />
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
        }

        /// <summary>
        /// Queues one save or restore. Its outcome reaches the outputs only after the callback
        /// expires this component and the scheduled solution recomputes it.
        /// </summary>
        private void ScheduleAction(
            GH_Document document,
            bool save,
            string name,
            string variant)
        {
            if (_scheduled)
            {
                return;
            }
            // A missing layout is reported as an unsaved document, and nothing is queued.
            if (!SliderFamilyCanvasService.TryGetLayout(document, out _))
            {
                Fail("Save the Grasshopper document before using Slider Backup.");
                return;
            }

            _scheduled = true;
            document.ScheduleSolution(1, scheduledDocument =>
            {
                _scheduled = false;
                try
                {
                    // Layout is checked again, because the document can change between queuing and
                    // running the callback.
                    if (!SliderFamilyCanvasService.TryGetLayout(
                        scheduledDocument,
                        out ProjectLayout layout))
                    {
                        throw new InvalidOperationException("Grasshopper document is not saved.");
                    }
                    if (save)
                    {
                        // Canvas values are synced to files first, so the backup captures what is
                        // on the canvas now rather than older file contents.
                        var sync = SliderFamilyCanvasService.SyncCanvasToFiles(
                            scheduledDocument,
                            layout,
                            "backup",
                            AgentParameterScope.AllControls);
                        var entry = SliderFamilyBackupStore.Save(
                            layout,
                            sync.FilePaths,
                            name);
                        _variantId = entry.BackupId;
                        _controlCount = sync.ControlCount;
                        _report = $"Saved variant '{DisplayName(entry.BackupId, layout)}' " +
                            $"with {_controlCount} control(s).";
                    }
                    else
                    {
                        SliderFamilyBackupResult entry =
                            SliderFamilyBackupStore.Restore(
                                layout,
                                variant);
                        // Stored file paths are relative to the project root and are resolved here
                        // to absolute paths before streaming.
                        string[] files = entry.Files.Select(relative =>
                            Path.GetFullPath(Path.Combine(layout.RootDirectory, relative))
                        ).ToArray();
                        // The streamed values are applied to the canvas as a single transaction,
                        // which the input description calls one Undo action.
                        var stream = SliderFamilyCanvasService.StreamFilesToCanvasAsTransaction(
                            scheduledDocument,
                            layout,
                            files,
                            "restore",
                            AgentParameterScope.AllControls);
                        _variantId = entry.BackupId;
                        // The count is rescanned after the restore; the stream's updated count is
                        // only used in the report.
                        _controlCount = SliderFamilyCanvasService
                            .ScanControls(scheduledDocument, AgentParameterScope.AllControls)
                            .Count;
                        _report = $"Restored variant '{DisplayName(entry.BackupId, layout)}'; " +
                            $"applied {stream.UpdatedControlCount} control value(s).";
                    }
                    // All Slider Backup instances get their selector rebuilt, with the new or
                    // restored variant preselected.
                    RefreshSelectors(scheduledDocument, layout, _variantId);
                    SliderFamilyCanvasService.ScheduleProjectSourceStationRefresh(
                        scheduledDocument);
                    // Success is only set after every step has finished, including the selector
                    // refresh.
                    _success = true;
                }
                catch (Exception exception) when (
                    exception is IOException ||
                    exception is UnauthorizedAccessException ||
                    exception is InvalidOperationException ||
                    exception is SliderFamilyException)
                {
                    Fail("Variant action failed: " + exception.Message);
                }
                // Runs on both success and failure, so the new report reaches the outputs.
                ExpireSolution(recompute: false);
            });
        }

        /// <summary>
        /// The last report is only added after a success; failure text goes to the Report output
        /// and a runtime error instead.
        /// </summary>
        private string BuildGuide()
        {
            return
                "Slider values and their Markdown views synchronize automatically. " +
                "Name a useful state and press Save Variant, or select a variant " +
                "and press Restore Variant. " +
                (_success ? _report : "No variant action has completed yet.");
        }

        /// <summary>
        /// Inputs 0, 1 and 3 get companions here. Input 2 is handled by EnsureVariantSelector,
        /// because it needs a saved layout to list variants.
        /// </summary>
        private void EnsureCompanionUi(GH_Document document)
        {
            EnsureTextPanel(document, 0, "Variant Name");
            EnsureButton(document, 1, "Save Variant");
            EnsureButton(document, 3, "Restore Variant");
        }

        private void EnsureTextPanel(GH_Document document, int inputIndex, string label)
        {
            // An input that already has a source is left alone, so placing the component again
            // does not create duplicate companions.
            if (Params.Input[inputIndex].SourceCount > 0)
            {
                return;
            }

            var panel = new GH_Panel
            {
                Name = label,
                NickName = label,
                Description = $"{MarkerPrefix}{InstanceGuid:D}:{inputIndex}"
            };
            panel.SetUserText("V1");
            AddCompanion(document, inputIndex, panel);
        }

        private void EnsureButton(GH_Document document, int inputIndex, string label)
        {
            if (Params.Input[inputIndex].SourceCount > 0)
            {
                return;
            }

            AddCompanion(document, inputIndex, new GH_ButtonObject
            {
                Name = label,
                NickName = label,
                Description = $"{MarkerPrefix}{InstanceGuid:D}:{inputIndex}"
            });
        }

        /// <summary>
        /// Attributes must exist before the object is added to the document and wired as a source
        /// of the input.
        /// </summary>
        private void AddCompanion(
            GH_Document document,
            int inputIndex,
            IGH_Param source)
        {
            source.CreateAttributes();
            document.AddObject(source, redraw: false, int.MaxValue);
            Params.Input[inputIndex].AddSource(source);
            DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
        }

        private void ScheduleVariantSelector(GH_Document document)
        {
            // Skips if a callback is already queued or the document is unsaved; a later solve
            // tries again.
            if (_selectorScheduled ||
                !SliderFamilyCanvasService.TryGetLayout(document, out _))
            {
                return;
            }
            _selectorScheduled = true;
            document.ScheduleSolution(1, scheduledDocument =>
            {
                _selectorScheduled = false;
                EnsureVariantSelector(scheduledDocument);
            });
        }

        private void EnsureVariantSelector(GH_Document document)
        {
            // Called both when the component is added and from the scheduled callback; the source
            // check keeps the two paths from adding two selectors.
            if (Params.Input[2].SourceCount > 0 ||
                !SliderFamilyCanvasService.TryGetLayout(document, out ProjectLayout layout))
            {
                return;
            }

            var selector = new GH_ValueList
            {
                Name = "Variant",
                NickName = "Variant",
                Description = $"{MarkerPrefix}{InstanceGuid:D}:2",
                ListMode = GH_ValueListMode.DropDown
            };
            // An empty selection marks "<Latest variant>" as the selected entry.
            PopulateSelector(selector, layout, string.Empty);
            AddCompanion(document, 2, selector);
        }

        /// <summary>
        /// Only the first value-list source of the Variant input is updated; sources of other types
        /// are ignored.
        /// </summary>
        private void UpdateSelector(ProjectLayout layout, string selectedId)
        {
            GH_ValueList? selector = Params.Input[2].Sources
                .OfType<GH_ValueList>()
                .FirstOrDefault();
            if (selector is null)
            {
                return;
            }
            PopulateSelector(selector, layout, selectedId);
            selector.ExpireSolution(recompute: false);
        }

        private static void PopulateSelector(
            GH_ValueList list,
            ProjectLayout layout,
            string selectedId)
        {
            // Rebuilt from scratch each time: the latest-variant entry first, then the stored
            // variants in the order List returns them.
            list.ListItems.Clear();
            // The item value is a quoted empty string, so picking it sends empty text, which the
            // input description says selects the newest variant.
            list.ListItems.Add(new GH_ValueListItem(
                "<Latest variant>",
                "\"\"")
                { Selected = string.IsNullOrWhiteSpace(selectedId) });
            foreach (var item in SliderFamilyBackupStore.List(layout))
            {
                // Backup IDs are quoted so they are sent as text. If selectedId is non-empty and
                // matches no entry, no item is selected.
                list.ListItems.Add(new GH_ValueListItem(
                    item.DisplayName,
                    "\"" + item.BackupId + "\"")
                    {
                        Selected = item.BackupId.Equals(
                            selectedId,
                            StringComparison.OrdinalIgnoreCase)
                    });
            }
        }

        /// <summary>
        /// Any other Slider Backup component in the same document also sees newly saved variants.
        /// </summary>
        private static void RefreshSelectors(
            GH_Document document,
            ProjectLayout layout,
            string selectedId)
        {
            foreach (DaltaLorSliderBackupV2Component component in document.Objects
                .OfType<DaltaLorSliderBackupV2Component>())
            {
                component.UpdateSelector(layout, selectedId);
            }
        }

        /// <summary>
        /// Case-insensitive lookup; if the ID is not listed, the raw ID is shown, for example in
        /// the saved or restored report.
        /// </summary>
        private static string DisplayName(string backupId, ProjectLayout layout)
        {
            return SliderFamilyBackupStore.List(layout)
                .FirstOrDefault(entry => entry.BackupId.Equals(
                    backupId,
                    StringComparison.OrdinalIgnoreCase))?.DisplayName ?? backupId;
        }

        /// <summary>
        /// Used both directly in SolveInstance and inside the scheduled callback, so the error is
        /// shown wherever the failure arises.
        /// </summary>
        private void Fail(string message)
        {
            _success = false;
            _report = message;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
        }
    }
}
