/*
 * A Grasshopper component that turns a rising edge on one of four boolean inputs into one global
 * Slider Family action: sync Canvas to files, stream files to Canvas, save a backup bundle, or
 * restore one. SolveInstance finds the edges by comparing each input with its stored previous
 * value, rejects more than one edge per solution, and passes the chosen action to ScheduleAction.
 * ScheduleAction runs the work inside a later scheduled solution and then expires the component.
 * Results are kept in private fields between solutions and written to the outputs on every solve.
 * When added to a document, the component schedules buttons, a name panel, a backup dropdown and a
 * guidance panel for its unwired inputs; after save or restore, the dropdown on every instance is
 * repopulated.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DaltaLor.Core;

namespace DaltaLor
{
    /// <summary>
    /// The single global Slider Family workbench: Sync, Stream, Save and Restore operate on every
    /// active Slider Family view rather than a selected Station or slider group.
    /// </summary>
    public sealed class DaltaLorSliderBackupComponent : GH_Component
    {
        /// <summary>
        /// Input values from the previous solve. Comparing against them turns a held-true input
        /// into a single trigger.
        /// </summary>
        private bool _previousSync;
        private bool _previousStream;
        private bool _previousSave;
        private bool _previousRestore;
        /// <summary>
        /// Set while an action waits in a scheduled solution. It blocks a second action from being
        /// queued and drives the "Action scheduled" message and the guide text.
        /// </summary>
        private bool _actionScheduled;
        /// <summary>
        /// Keeps repeated solves from queueing more than one backup-selector creation while one is
        /// already pending.
        /// </summary>
        private bool _selectorScheduled;
        /// <summary>
        /// The _last* fields keep the outcome of the latest transaction, so every solve can
        /// republish it, including solves where no action fires.
        /// </summary>
        private bool _lastSuccess;
        private int _lastFileCount;
        private int _lastControlCount;
        private string _lastReport = "Use Sync to Files or Stream to Sliders to reconcile the complete Slider Family.";
        private string _lastBackupId = string.Empty;

        /// <summary>Initializes the global Slider-family backup component.</summary>
        public DaltaLorSliderBackupComponent()
            : base(
                "DaltaLor Slider Backup",
                "GL Slider Backup",
                "Global Sync, Stream, Save and Restore transaction boundary for every active Slider Family view.",
                "DaltaLor",
                "Project")
        {
        }

        /// <summary>Gets the stable Grasshopper component identifier.</summary>
        public override Guid ComponentGuid
        {
            // Saved Grasshopper documents refer to the component by this identifier, so it must
            // stay fixed.
            get { return new Guid("E6A7A911-5CB8-4E43-8B51-52A8D5D44F39"); }
        }

        /// <summary>Icon rendered in the Grasshopper component panel and on Canvas.</summary>
        protected override System.Drawing.Bitmap Icon
        {
            get { return DaltaLorIcons.SliderBackup; }
        }

        /// <summary>The component is hidden from the component panel.</summary>
        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.hidden; }
        }

        /// <summary>
        /// The companion UI is created in a scheduled callback rather than directly in this event.
        /// By then the component sits in the document, and the new objects are added between
        /// solutions.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            document.ScheduleSolution(1, scheduledDocument =>
            {
                EnsureCompanionUi(scheduledDocument);
                EnsureBackupSelector(scheduledDocument);
                DaltaLorGuidance.EnsurePanel(
                    this, scheduledDocument, 5, "DaltaLor Erklärung & Status",
                    0, 1, 360.0F, 160.0F);
            });
        }

        /// <summary>
        /// The guidance panel is removed before the base class detaches the component from the
        /// document.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            DaltaLorGuidance.RemovePanel(this, document);
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// The input order is load-bearing. SolveInstance reads indices 0 to 5, EnsureCompanionUi
        /// wires indices 0, 1, 2, 3 and 5, and index 4 is where the backup dropdown is attached.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter(
                "Sync To Files",
                "Sync to Files",
                "Make the current Canvas authoritative and update every active Slider Family file view.",
                GH_ParamAccess.item,
                false);
            pManager.AddBooleanParameter(
                "Stream To Sliders",
                "Stream to Sliders",
                "Reconcile every active file view by stable control ID and entry timestamp, then apply the winners globally.",
                GH_ParamAccess.item,
                false);
            pManager.AddTextParameter(
                "Backup Name",
                "Backup Name",
                "Optional human-readable name for the complete Slider Family state.",
                GH_ParamAccess.item,
                string.Empty);
            pManager.AddBooleanParameter(
                "Save Backup",
                "Save Backup",
                "First perform a global Canvas sync, then save every active Slider Family file as one bundle.",
                GH_ParamAccess.item,
                false);
            pManager.AddTextParameter(
                "Backup",
                "Backup",
                "Backup ID to restore; empty selects the latest backup.",
                GH_ParamAccess.item,
                string.Empty);
            pManager.AddBooleanParameter(
                "Restore Backup",
                "Restore Backup",
                "Restore the complete bundle and stream its state globally to the Canvas.",
                GH_ParamAccess.item,
                false);
        }

        /// <summary>
        /// SolveInstance writes the outputs by these indices, 0 to 5, so reordering them would
        /// shift the data.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Success", "Success", "True when the latest global transaction succeeded.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "Report", "Detailed result or blocking conflict report.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Files", "Files", "Number of Slider Family view files in the latest transaction.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Controls", "Controls", "Number of supported Canvas controls in the latest transaction.", GH_ParamAccess.item);
            pManager.AddTextParameter("Backup", "Backup", "Latest saved or restored backup ID.", GH_ParamAccess.item);
            pManager.AddTextParameter("Explanation & Status", "Guide", "What this component does, its current state and the next useful action.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess dataAccess)
        {
            bool sync = false;
            bool stream = false;
            string backupName = string.Empty;
            bool save = false;
            string backupReference = string.Empty;
            bool restore = false;
            // Each local keeps its initial value unless GetData supplies one, so unwired or empty
            // inputs count as false or empty text.
            dataAccess.GetData(0, ref sync);
            dataAccess.GetData(1, ref stream);
            dataAccess.GetData(2, ref backupName);
            dataAccess.GetData(3, ref save);
            dataAccess.GetData(4, ref backupReference);
            dataAccess.GetData(5, ref restore);

            // An action fires only on a false-to-true transition. If the previous Sync was false
            // and it is now true, syncRose is true. On the next solve with Sync still true, it is
            // false, so a held button or toggle runs the action once.
            bool syncRose = sync && !_previousSync;
            bool streamRose = stream && !_previousStream;
            bool saveRose = save && !_previousSave;
            bool restoreRose = restore && !_previousRestore;
            // The previous values are stored before any action is scheduled or rejected. A
            // rejected or failed request therefore does not fire again while its input stays true.
            _previousSync = sync;
            _previousStream = stream;
            _previousSave = save;
            _previousRestore = restore;

            // Whenever the Backup input has no source (for example after its dropdown is deleted),
            // a new selector is queued for creation, but only once the document is saved.
            GH_Document document = OnPingDocument();
            if (document != null && Params.Input[4].SourceCount == 0)
                ScheduleBackupSelector(document);

            // Edges are counted rather than tested one by one. Two buttons rising in the same
            // solution fail the whole request, and neither action runs.
            int requested = new[] { syncRose, streamRose, saveRose, restoreRose }.Count(edge => edge);
            if (requested > 1)
                Fail("Run only one global Slider Family action per solution.");
            else if (document != null && requested == 1)
            {
                // Since exactly one edge is true at this point, the nested conditional only maps
                // that edge to its action; the order of the tests does not act as a priority.
                SliderBackupAction action = restoreRose
                    ? SliderBackupAction.Restore
                    : saveRose
                        ? SliderBackupAction.Save
                        : streamRose
                            ? SliderBackupAction.Stream
                            : SliderBackupAction.Sync;
                ScheduleAction(document, action, backupName, backupReference);
            }
            // The control count is rescanned on every solve, so the Controls output follows the
            // current Canvas even when no action runs.
            if (document != null)
                _lastControlCount = SliderFamilyCanvasService.ScanControls(document, AgentParameterScope.AllControls).Count;

            dataAccess.SetData(0, _lastSuccess);
            dataAccess.SetData(1, _lastReport);
            dataAccess.SetData(2, _lastFileCount);
            dataAccess.SetData(3, _lastControlCount);
            dataAccess.SetData(4, _lastBackupId);
            dataAccess.SetData(5, BuildGuide());
            // The message shows the pending state first, then whether the last transaction
            // succeeded.
            Message = _actionScheduled
                ? "Action scheduled"
                : _lastSuccess ? "Global state ready" : "Ready for action";
        }

        /// <summary>
        /// The base menu items are kept, and a separator and the language submenu are appended
        /// after them.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(
            System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
        }

        /// <summary>
        /// Builds the guide text from three states checked in order: an action pending, the last
        /// action succeeded, or nothing has succeeded yet. Only the success branches use the stored
        /// control and file counts.
        /// </summary>
        private string BuildGuide()
        {
            string german = _actionScheduled
                    ? "Die gewählte Aktion wird gerade ausgeführt."
                    : _lastSuccess
                        ? $"Die letzte Aktion war erfolgreich: {_lastControlCount} Controls und {_lastFileCount} Textdateien wurden berücksichtigt."
                        : "Ich bin bereit. Es wurde noch keine erfolgreiche Aktion ausgeführt.";
            string english = _actionScheduled
                ? "The selected action is running now."
                : _lastSuccess
                    ? $"The latest action succeeded and included {_lastControlCount} controls across {_lastFileCount} text files."
                    : "I am ready. No successful action has run yet.";

            // DaltaLorGuidance.Text receives one text per language in a fixed order. Each text
            // repeats the same three-state status choice made above.
            return DaltaLorGuidance.Text(
                $"HALLO AUS DEM KONTROLLTURM! Ich bin die einzige Schaltzentrale für alle Sliderwerte im Projekt. Ich funke zwischen deinem visuellen Grasshopper-Canvas und den Markdown-Dateien, in denen Agenten dieselben Parameter lesen und verändern können.\n\nSO FUNKTIONIERT ES: 'Sync to Files' schreibt den aktuellen Canvas in alle Textdateien. 'Stream to Sliders' sucht pro Parameter die zuletzt geänderte Version und bringt sie zurück auf den Canvas. 'Save Backup' merkt sich eine gelungene Wertekombination; 'Restore Backup' holt sie später zurück.\n\nSTATIONEN HÖREN MIT: Nach meinen globalen Aktionen werden Stationen mit projectSource-Inputs erneut berechnet. Sie lesen dabei ihre gebundenen Werte aus All Sliders oder der gewählten Gruppe; ich bleibe die einzige Stelle, die diese gemeinsamen Sichten synchronisiert und sichert.\n\nGERADE JETZT: {german}\n\nALS NÄCHSTES: Wähle immer nur eine Aktion. Für eine neue Designvariante zuerst einen Namen eintragen und dann 'Save Backup' drücken.",
                $"MY JOB: I am the shared control center for every Slider value in the project. I connect the visual Grasshopper Canvas with the Markdown files where agents can read and change the same parameter values.\n\nHOW IT WORKS: Sync to Files writes the current Canvas into every text file. Stream to Sliders finds the latest edit for each parameter and brings it back to the Canvas. Save Backup remembers a successful value combination; Restore Backup brings it back later.\n\nSTATIONS LISTEN TOO: After a global action, Stations with projectSource inputs are recomputed and read their bound values from All Sliders or the selected group. I remain the single place that synchronizes and backs up those shared views.\n\nRIGHT NOW: {english}\n\nNEXT: Run only one action at a time. To save a design state, enter a name and press Save Backup.",
                $"MINI UFGAB: Ich bi d'Schaltzentrale für alli Sliderwärt im Projekt. Ich verbinde de visuell Grasshopper-Canvas mit de Markdown-Files, wo din Agent die gliiche Parameter läse und ändere cha.\n\nSO GAHT'S: Sync to Files schribt de Canvas i alli Textfiles. Stream to Sliders holt pro Parameter die nöischti Änderig zrugg. Mit Save Backup merksch der e gueti Kombination.\n\nIM MOMÄNT: {(_actionScheduled ? "D'Aktion lauft." : _lastSuccess ? "Die letschti Aktion isch guet gange." : "Ich bi parat.")}\n\nALS NÄCHSTS: Immer nume ei Aktion uf einisch starte.",
                $"MEI AUFGAB: I bin d'Zentrale für olle Sliderwerte im Projekt. I verbind den visuellen Grasshopper-Canvas mit de Markdown-Dateien, in denen dei Agent dieselben Parameter lesen und ändern kann.\n\nSO GEHT'S: Sync to Files schreibt den Canvas in olle Textdateien. Stream to Sliders holt pro Parameter die neueste Änderung zurück. Mit Save Backup merkst da a guade Kombination.\n\nGRAD EBEN: {(_actionScheduled ? "D'Aktion laaft." : _lastSuccess ? "De letzte Aktion war erfolgreich." : "I bin bereit.")}\n\nOIS NÄCHSTS: Immer bloß oa Aktion gleichzeitig starten.",
                "我的任务：我是项目中所有滑块数值的统一控制中心。我把可视化的 Grasshopper 画布与 Markdown 文本文件连接起来，让智能代理能够读取和修改相同的参数。\n\n工作方式：Sync to Files 把当前画布写入所有文本文件；Stream to Sliders 找出每个参数最后修改的版本并传回画布；Save Backup 保存一组满意的设计数值；Restore Backup 可在以后恢复它。\n\n当前状态：" + (_actionScheduled ? "正在执行操作。" : _lastSuccess ? "上一次操作已成功完成。" : "已经准备好，尚未执行成功的操作。") + "\n\n下一步：一次只运行一个操作。要保存设计状态，请先填写名称。",
                "私の役割：プロジェクト内のすべてのスライダー値をまとめる操作センターです。Grasshopper の視覚的な Canvas と、エージェントが同じ値を読み書きする Markdown ファイルをつなぎます。\n\n使い方：Sync to Files は Canvas の値を全テキストファイルへ書きます。Stream to Sliders は各パラメータの最新編集を Canvas に戻します。Save Backup は気に入った値の組み合わせを保存し、Restore Backup で復元します。\n\n現在：" + (_actionScheduled ? "処理を実行中です。" : _lastSuccess ? "直前の処理は成功しました。" : "準備完了です。まだ成功した処理はありません。") + "\n\n次の操作：同時に一つだけ実行してください。設計状態を保存する場合は、先に名前を入力します。",
                "MOIN UT'N KONTROLLTOORN! Ik bün de Schaltsteed för all Sliderweerten. Ik funk twischen dien Grasshopper-Canvas un de Markdown-Dateien, de dien Agent lesen un ännern kann.\n\nSO LÖPPT DAT: Sync to Files schrifft den Canvas rut, Stream to Sliders haalt de neesten Ännern torüch, Save Backup spiekert en gode Kombinaschoon.\n\nNU JÜST: " + (_actionScheduled ? "De Akschoon löppt." : _lastSuccess ? "De letzte Akschoon weer goot." : "Ik bün praat.") + "\n\nDENN: Jümmer bloots een Akschoon op eenmaal.");
        }

        /// <summary>
        /// Queues one global action and returns immediately. The work runs in a solution scheduled
        /// one millisecond later, and its outcome lands in the _last* fields that SolveInstance
        /// publishes.
        /// </summary>
        private void ScheduleAction(GH_Document document, SliderBackupAction action, string backupName, string backupReference)
        {
            // Any request made while another action is pending is dropped silently, not queued.
            if (_actionScheduled)
                return;
            // The layout is checked up front so that an unsaved document fails in the current
            // solve, with no callback scheduled.
            if (!SliderFamilyCanvasService.TryGetLayout(document, out ProjectLayout layout))
            {
                Fail("Save the Grasshopper document before using GL Slider Backup.");
                return;
            }
            _actionScheduled = true;
            document.ScheduleSolution(1, scheduledDocument =>
            {
                // The pending flag is cleared before the work runs. A failure inside the try block
                // therefore cannot leave later actions blocked.
                _actionScheduled = false;
                try
                {
                    // The layout is read again because the document may have changed between
                    // scheduling and execution. An exception here is reported through the catch
                    // below.
                    if (!SliderFamilyCanvasService.TryGetLayout(scheduledDocument, out var currentLayout))
                        throw new InvalidOperationException("Grasshopper document is not saved.");

                    switch (action)
                    {
                        case SliderBackupAction.Sync:
                            {
                                var result = SliderFamilyCanvasService.SyncCanvasToFiles(
                                    scheduledDocument, currentLayout, "canvas", AgentParameterScope.AllControls);
                                // For Sync, the control and file counts come straight from the
                                // sync result.
                                _lastControlCount = result.ControlCount;
                                _lastFileCount = result.FilePaths.Count;
                                _lastReport = $"Synced {result.ControlCount} Canvas control(s) to {result.FilePaths.Count} active Slider Family view(s).";
                                break;
                            }
                        case SliderBackupAction.Stream:
                            {
                                var result = SliderFamilyCanvasService.StreamFilesToCanvas(
                                    scheduledDocument,
                                    currentLayout,
                                    sourcePaths: null,
                                    origin: "files",
                                    recordUndo: true,
                                    scope: AgentParameterScope.AllControls);
                                // The stream result reports only the updated and missing controls,
                                // so the total supported control count is obtained by a fresh
                                // Canvas scan.
                                _lastControlCount = SliderFamilyCanvasService.ScanControls(scheduledDocument, AgentParameterScope.AllControls).Count;
                                _lastFileCount = result.FilePaths.Count;
                                _lastReport = BuildStreamReport(result);
                                break;
                            }
                        case SliderBackupAction.Save:
                            {
                                // Save always syncs the Canvas to the files first, so the bundle
                                // captures the current Canvas values. Only the file paths returned
                                // by that sync are handed to the backup store.
                                var sync = SliderFamilyCanvasService.SyncCanvasToFiles(
                                    scheduledDocument, currentLayout, "canvas", AgentParameterScope.AllControls);
                                var backup = SliderFamilyBackupStore.Save(currentLayout, sync.FilePaths, backupName);
                                _lastBackupId = backup.BackupId;
                                _lastControlCount = sync.ControlCount;
                                _lastFileCount = backup.Files.Count;
                                RefreshAllBackupSelectors(scheduledDocument, currentLayout, backup.BackupId);
                                _lastReport = $"Synced {sync.ControlCount} control(s) and saved complete Slider Family backup '{backup.BackupId}' with {backup.Files.Count} view file(s).";
                                break;
                            }
                        case SliderBackupAction.Restore:
                            {
                                var restored = SliderFamilyBackupStore.Restore(currentLayout, backupReference);
                                // The restored bundle lists paths relative to the project root.
                                // Each one is combined with RootDirectory and normalised to a full
                                // path before only those files are streamed to the Canvas.
                                string[] files = restored.Files
                                    .Select(relative => System.IO.Path.GetFullPath(
                                        System.IO.Path.Combine(currentLayout.RootDirectory, relative)))
                                    .ToArray();
                                var stream = SliderFamilyCanvasService.StreamFilesToCanvas(
                                    scheduledDocument, currentLayout, files, "files", true, AgentParameterScope.AllControls);
                                // The shown backup ID changes only on a successful save or
                                // restore. A later failure leaves the previous ID in place.
                                _lastBackupId = restored.BackupId;
                                _lastControlCount = SliderFamilyCanvasService.ScanControls(scheduledDocument, AgentParameterScope.AllControls).Count;
                                _lastFileCount = restored.Files.Count;
                                RefreshAllBackupSelectors(scheduledDocument, currentLayout, restored.BackupId);
                                _lastReport = $"Restored complete Slider Family backup '{restored.BackupId}' with {restored.Files.Count} view file(s). {BuildStreamReport(stream)}";
                                break;
                            }
                        default:
                            throw new ArgumentOutOfRangeException(nameof(action));
                    }
                    // Stations with projectSource inputs are expired only after the switch
                    // completes without an exception, so they recompute against the updated shared
                    // views.
                    SliderFamilyCanvasService.ExpireProjectSourceStations(scheduledDocument);
                    // Success is set only on this path. Any exception from the layout check, the
                    // services or the default case goes to Fail instead.
                    _lastSuccess = true;
                }
                catch (Exception exception)
                {
                    Fail("Global Slider Family action failed: " + exception.Message);
                }
                // Expiring without an immediate recompute lets the pending scheduled solution
                // solve this component again, which republishes the stored results.
                ExpireSolution(false);
            });
        }

        /// <summary>
        /// Formats the reconciliation summary with singular or plural wording. With 1 entry, 2
        /// views, 5 applied values and 0 missing it reads "Reconciled 1 differing file entry across
        /// 2 active view(s); applied 5 Canvas value(s)." A non-zero missing count replaces the
        /// final period with an "ignored" clause.
        /// </summary>
        private static string BuildStreamReport(SliderFamilyCanvasStreamResult result)
        {
            return $"Reconciled {result.ReconciledEntryCount} differing file entr{(result.ReconciledEntryCount == 1 ? "y" : "ies")} across {result.FilePaths.Count} active view(s); "
                + $"applied {result.UpdatedControlCount} Canvas value(s)"
                + (result.MissingControlCount == 0
                    ? "."
                    : $"; ignored {result.MissingControlCount} missing Canvas control(s).");
        }

        /// <summary>
        /// Index 4 is skipped here because the backup dropdown depends on a saved layout;
        /// EnsureBackupSelector handles it separately.
        /// </summary>
        private void EnsureCompanionUi(GH_Document document)
        {
            EnsureActionButton(document, 0, "Sync to Files");
            EnsureActionButton(document, 1, "Stream to Sliders");
            EnsureTextPanel(document, 2, "Backup Name");
            EnsureActionButton(document, 3, "Save Backup");
            EnsureActionButton(document, 5, "Restore Backup");
        }

        /// <summary>
        /// Adds a button and wires it only when the input has no source, so a user's own wiring is
        /// never replaced. The description carries this instance's GUID and the input index, so the
        /// companion object can be traced back to its owner and slot.
        /// </summary>
        private void EnsureActionButton(GH_Document document, int inputIndex, string label)
        {
            IGH_Param input = Params.Input[inputIndex];
            if (input.SourceCount > 0)
                return;
            var button = new GH_ButtonObject
            {
                Name = label,
                NickName = label,
                Description = $"DaltaLor slider-backup-ui:{InstanceGuid:D}:{inputIndex}"
            };
            button.CreateAttributes();
            // The object is added with no immediate document update. The layout step is then
            // scheduled to position it next to the component.
            document.AddObject(button, false, int.MaxValue);
            input.AddSource(button);
            DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
        }

        private void EnsureTextPanel(GH_Document document, int inputIndex, string label)
        {
            IGH_Param input = Params.Input[inputIndex];
            if (input.SourceCount > 0)
                return;
            var panel = new GH_Panel
            {
                Name = label,
                NickName = label,
                Description = $"DaltaLor slider-backup-ui:{InstanceGuid:D}:{inputIndex}"
            };
            // The panel starts empty, so the Backup Name input receives empty text until the user
            // types a name.
            panel.SetUserText(string.Empty);
            panel.CreateAttributes();
            document.AddObject(panel, false, int.MaxValue);
            input.AddSource(panel);
            DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
        }

        /// <summary>
        /// The dropdown is created in a scheduled solution, not during the current solve. The flag
        /// ensures that many solves queue at most one creation.
        /// </summary>
        private void ScheduleBackupSelector(GH_Document document)
        {
            if (_selectorScheduled || !SliderFamilyCanvasService.TryGetLayout(document, out _))
                return;
            _selectorScheduled = true;
            document.ScheduleSolution(1, scheduledDocument =>
            {
                _selectorScheduled = false;
                EnsureBackupSelector(scheduledDocument);
            });
        }

        private void EnsureBackupSelector(GH_Document document)
        {
            IGH_Param input = Params.Input[4];
            // The source count is checked again because the input may have been wired after the
            // creation was scheduled. Without a saved layout there are no backups to list, so no
            // dropdown is created.
            if (input.SourceCount > 0 || !SliderFamilyCanvasService.TryGetLayout(document, out var layout))
                return;
            var selector = new GH_ValueList
            {
                Name = "Slider Family Backup",
                NickName = "Backup",
                Description = $"DaltaLor slider-backup-ui:{InstanceGuid:D}:4",
                ListMode = GH_ValueListMode.DropDown
            };
            // An empty selection ID selects the "<Latest backup>" entry.
            PopulateBackupSelector(selector, layout, string.Empty);
            selector.CreateAttributes();
            document.AddObject(selector, false, int.MaxValue);
            input.AddSource(selector);
            DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
        }

        /// <summary>
        /// Only the first value-list source on the Backup input is refreshed. Expiring it pushes
        /// the new selection downstream.
        /// </summary>
        private void UpdateBackupSelector(ProjectLayout layout, string selectedId)
        {
            var selector = Params.Input[4].Sources.OfType<GH_ValueList>().FirstOrDefault();
            if (selector == null)
                return;
            PopulateBackupSelector(selector, layout, selectedId);
            selector.ExpireSolution(false);
        }

        /// <summary>
        /// Rebuilds the list from scratch. The first item always evaluates to empty text, which
        /// Restore reads as "latest backup". Each stored backup follows it, shown with underscores
        /// as spaces and carrying its quoted ID; for example ID "Variant_A" is shown as "Variant A"
        /// with value "\"Variant_A\"". The selected ID is matched case-insensitively, and a blank
        /// ID selects the first item.
        /// </summary>
        private static void PopulateBackupSelector(
            GH_ValueList selector,
            ProjectLayout layout,
            string selectedId)
        {
            selector.ListItems.Clear();
            selector.ListItems.Add(new GH_ValueListItem("<Latest backup>", "\"\"")
            {
                Selected = string.IsNullOrWhiteSpace(selectedId)
            });
            foreach (var entry in SliderFamilyBackupStore.List(layout))
            {
                selector.ListItems.Add(new GH_ValueListItem(entry.BackupId.Replace('_', ' '), "\"" + entry.BackupId + "\"")
                {
                    Selected = entry.BackupId.Equals(selectedId, StringComparison.OrdinalIgnoreCase)
                });
            }
        }

        /// <summary>
        /// Every backup component in the document gets the new list, so no instance's dropdown
        /// misses a backup that was just saved or restored.
        /// </summary>
        private static void RefreshAllBackupSelectors(
            GH_Document document,
            ProjectLayout layout,
            string selectedId)
        {
            foreach (var backup in document.Objects.OfType<DaltaLorSliderBackupComponent>())
                backup.UpdateBackupSelector(layout, selectedId);
        }

        /// <summary>
        /// Records a failure in the published state and adds an error balloon to the component. The
        /// file count and backup ID are left unchanged.
        /// </summary>
        private void Fail(string message)
        {
            _lastSuccess = false;
            _lastReport = message;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
        }

        /// <summary>
        /// Identifies the single action carried from SolveInstance into the scheduled callback.
        /// </summary>
        private enum SliderBackupAction
        {
            Sync,
            Stream,
            Save,
            Restore
        }
    }
}
