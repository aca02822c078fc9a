/*
 * Turns the controls wired into this component into a named, file-backed group view, and saves or
 * restores variants that cover only those controls. Creating the file, building the companion UI
 * and running variant actions all happen in callbacks scheduled from a solve or from
 * AddedToDocument. Flags stop a second callback of a kind from being queued while one is pending.
 * Each callback updates the shared status fields and expires the component, so the next solve
 * reports the outcome. Companion panels, buttons and the value list are tagged by description with
 * this instance's GUID, which lets them be found again and removed together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DaltaLor;

/// <summary>
/// Creates a named markdown view that contains only its connected Slider Family controls.
/// </summary>
public sealed class DaltaLorSliderGroupComponent : GH_Component
{
    /// <summary>
    /// True while a view-creation callback is queued. It stops repeated solves from queuing more
    /// than one, and it switches the component Message to "Creating view".
    /// </summary>
    private bool _creationScheduled;
    /// <summary>Set by a failed creation callback and cleared by the solve that it expires.</summary>
    private bool _creationFailed;
    /// <summary>
    /// Values from the last solve or callback, written to the Ready, File and Status outputs.
    /// Callbacks overwrite them, so the next solve sees the newest outcome.
    /// </summary>
    private string _lastPath = string.Empty;
    private string _lastReport = "Connect controls and provide a group name.";
    private bool _lastSuccess;
    /// <summary>
    /// Trimmed Group Name from the last solve. Scheduled callbacks read it when they run, not when
    /// they were queued.
    /// </summary>
    private string _currentGroupName = string.Empty;
    /// <summary>
    /// Input values from the previous solve. A Save or Restore request fires only on a
    /// false-to-true change.
    /// </summary>
    private bool _previousSaveVariant;
    private bool _previousRestoreVariant;
    /// <summary>
    /// Guards that keep at most one variant action and one selector-creation callback pending at a
    /// time.
    /// </summary>
    private bool _variantActionScheduled;
    private bool _variantSelectorScheduled;
    /// <summary>
    /// Outcome of the last variant action. Status shows it only while the group file exists.
    /// </summary>
    private string _variantReport = "No group variant action yet.";

    internal string CurrentGroupName => _currentGroupName;
    /// <summary>
    /// Worked out again on each access from the controls currently connected. Nothing is cached.
    /// </summary>
    internal IReadOnlyList<string> ConnectedControlIds => SliderFamilyCanvasService.GetConnectedControls(this)
        .Select(control => control.Id).ToArray();

    public DaltaLorSliderGroupComponent()
        : base(
            "Slider Group",
            "Slider Group",
            "Named contextual file view of selected Slider Family controls. All state actions remain global in GL Slider Backup.",
            "DaltaLor",
            "2 Project")
    {
    }

    /// <summary>
    /// Grasshopper identifies this component type in saved documents by this GUID, so it must stay
    /// fixed.
    /// </summary>
    public override Guid ComponentGuid => new("A135DD5F-1786-4826-9874-801CD994C0A7");

    protected override System.Drawing.Bitmap Icon => DaltaLorIcons.SliderGroup;

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Companion objects are added inside a scheduled callback so the document is not changed
        // during a running solution. Removal comes first, so only the Name panel marker (suffix 1)
        // survives from the ui-prefixed set before EnsureNamePanel checks for a source.
        document.ScheduleSolution(1, scheduled =>
        {
            RemoveLegacyCompanionUi(scheduled);
            EnsureNamePanel(scheduled);
            EnsureVariantUi(scheduled);
            DaltaLorGuidance.EnsurePanel(this, scheduled, 4, "DaltaLor Erklärung & Status", 0, 1, 360f, 160f);
        });
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        DaltaLorGuidance.RemovePanel(this, document);

        // Both companion tag prefixes with this instance's GUID. Every panel, button and value
        // list created by this component starts with one of them.
        string[] prefixes =
        [
            $"DaltaLor slider-group-ui:{InstanceGuid:D}:",
            $"DaltaLor slider-group-backup:{InstanceGuid:D}:"
        ];
        // Copied into an array first, so removing objects does not change the collection being
        // enumerated.
        var companions = document.Objects
            .Where(item => prefixes.Any(prefix => (item.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)))
            .ToArray();
        foreach (var companion in companions)
        {
            document.RemoveObject(companion, false);
        }

        base.RemovedFromDocument(document);
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter(
            "Controls",
            "Controls",
            "Connect the Slider, Toggle, Value List or enabled Panel sources in this view.",
            GH_ParamAccess.list);
        pManager.AddTextParameter("Group Name", "Name", "Name of this contextual Slider Family file view.", GH_ParamAccess.item, string.Empty);
        pManager.AddTextParameter("Variant Name", "Variant Name",
            "Name for a backup of only this Slider Group.",
            GH_ParamAccess.item, "V1");
        pManager.AddBooleanParameter("Save Variant", "Save Variant",
            "Save only the currently connected group controls.",
            GH_ParamAccess.item, false);
        pManager.AddTextParameter("Variant", "Variant",
            "Group-local variant to restore.",
            GH_ParamAccess.item, string.Empty);
        pManager.AddBooleanParameter("Restore Variant", "Restore Variant",
            "Restore only this group's controls as one Canvas Undo action.",
            GH_ParamAccess.item, false);

        // Only Controls is optional, so the component still solves with nothing connected and
        // reports 0 controls.
        pManager[0].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBooleanParameter("Ready", "Ready", "True when the named group file exists.", GH_ParamAccess.item);
        pManager.AddTextParameter("File", "File", "Current group file path.", GH_ParamAccess.item);
        pManager.AddTextParameter("Status", "Status", "Current group-view status.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Controls", "Controls", "Number of supported connected controls.", GH_ParamAccess.item);
        pManager.AddTextParameter("Explanation & Status", "Guide", "What this component does, its current state and the next useful action.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess dataAccess)
    {
        var name = string.Empty;
        var variantName = "V1";
        var saveVariant = false;
        var variantId = string.Empty;
        var restoreVariant = false;
        dataAccess.GetData(1, ref name);
        dataAccess.GetData(2, ref variantName);
        dataAccess.GetData(3, ref saveVariant);
        dataAccess.GetData(4, ref variantId);
        dataAccess.GetData(5, ref restoreVariant);
        // Trimmed so that a name made only of whitespace counts as empty, and the file path is
        // built from the same text that is checked.
        _currentGroupName = name.Trim();

        var document = OnPingDocument();
        var controls = SliderFamilyCanvasService.GetConnectedControls(this);
        // Rising-edge detection. A button that gives true, then false, triggers one action. A
        // toggle left on triggers only in the first solve where it is true.
        var saveRequested = saveVariant && !_previousSaveVariant;
        var restoreRequested = restoreVariant && !_previousRestoreVariant;
        _previousSaveVariant = saveVariant;
        _previousRestoreVariant = restoreVariant;
        // If the Variant input has lost its source, the selector is rebuilt. It is also retried on
        // each solve until the document is saved and a layout exists.
        if (document is not null && Params.Input[4].SourceCount == 0)
        {
            ScheduleVariantSelector(document);
        }

        if (document is not null && (saveRequested || restoreRequested))
        {
            ScheduleVariantAction(document, saveRequested, restoreRequested, variantName, variantId);
        }
        // Three outcomes: no name, a saved document with a layout (file check and creation), or an
        // unsaved document.
        if (string.IsNullOrWhiteSpace(_currentGroupName))
        {
            _lastSuccess = false;
            _lastPath = string.Empty;
            _lastReport = "Provide a Group Name to create the contextual file view.";
        }
        else if (SliderFamilyCanvasService.TryGetLayout(document, out var layout))
        {
            try
            {
                _lastPath = SliderFamilyStore.BuildGroupFilePath(layout, _currentGroupName);
                _lastSuccess = File.Exists(_lastPath);
                _lastReport = _lastSuccess
                    ? $"Group file view is ready. {_variantReport}"
                    : _creationFailed ? _lastReport : "Creating group file view from the current Canvas.";
                // A missing group file triggers one deferred creation. The report above describes
                // the pending creation, and the scheduled callback later overwrites it with the
                // outcome. The solve that a failed creation expires keeps that outcome and schedules
                // nothing, so a failure does not repeat in a loop; a later solve tries again.
                if (!_lastSuccess && document is not null && !_creationFailed)
                {
                    ScheduleViewCreation(document);
                }
                // The failure flag is used by exactly one solve, the one the failed callback
                // expired. Solves after that try creation again.
                _creationFailed = false;
            }
            catch (ArgumentException exception)
            {
                _lastSuccess = false;
                _lastPath = string.Empty;
                _lastReport = exception.Message;
            }
        }
        else
        {
            _lastSuccess = false;
            _lastPath = string.Empty;
            _lastReport = "Save the Grasshopper document to create the group file view.";
        }

        dataAccess.SetData(0, _lastSuccess);
        dataAccess.SetData(1, _lastPath);
        dataAccess.SetData(2, _lastReport);
        dataAccess.SetData(3, controls.Count);
        dataAccess.SetData(4, BuildGuide(controls.Count));
        // While a creation callback is pending, the message shows that instead of the control
        // count.
        Message = _creationScheduled ? "Creating view" : $"{controls.Count} controls";
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    /// <summary>
    /// Seven language variants are passed to DaltaLorGuidance.Text, which chooses among them.
    /// The argument order must match what that method expects, with German first.
    /// </summary>
    private string BuildGuide(int controlCount)
    {
        // Only the English and German texts contain the paragraph about the group as an input
        // source. The other texts skip it.
        var hasName = !string.IsNullOrWhiteSpace(_currentGroupName);
        var enTxt = "MY JOB: Connect selected sliders, toggles, value lists or panels to my Controls input and give the group a readable name. I create a dedicated Markdown file that still stays synchronized with the entire Slider Family.\n\n"
            + "WHY THIS HELPS: In a large project your agent does not need to search hundreds of parameters. It receives one small, clearly named text file containing exactly the values needed for this task.\n\n"
            + "I AM ALSO AN INPUT SOURCE: A Station can use projectSource to read a selected value from my group. A group such as G1 can become the shared compact input set for several Stations. If names are duplicated, use the stable control ID so nothing is guessed.\n\n"
            + $"RIGHT NOW: {controlCount} controls are connected. {(hasName ? "The group is called '" + _currentGroupName + "'." : "The group still needs a name.")}\n\n"
            + "NEXT: Connect the controls and set the name. Save Variant stores only this small group; Restore Variant restores only these group values.";
        var deTxt = "PSST – ich bin dein Abkürzungsprofi! Hänge genau die Slider, Toggles, Value Lists oder Panels an meinen Controls-Eingang, die zusammengehören, und gib uns einen guten Gruppennamen. Schon entsteht eine eigene Markdown-Datei, die trotzdem mit dem ganzen Slider-System verbunden bleibt.\n\n"
            + "WARUM DU MICH MAGST: Statt deinen Agenten durch hunderte Parameter zu schicken, gibst du ihm eine kleine, sauber benannte Arbeitsmappe mit genau den richtigen Werten. Weniger Suchen, mehr Entwerfen.\n\n"
            + "ICH BIN AUCH EINE INPUT-QUELLE: Eine Station kann über projectSource gezielt einen Wert aus meiner Gruppe lesen. So wird zum Beispiel G1 zur gemeinsamen, kleinen Eingabemaske für mehrere Stationen. Bei gleichen Namen muss der Agent die stabile Control-ID verwenden, damit nichts geraten wird.\n\n"
            + $"GERADE JETZT: {controlCount} Controls sind verbunden. {(hasName ? "Die Gruppe heisst '" + _currentGroupName + "'." : "Ein Gruppenname fehlt noch.")}\n\n"
            + "ALS NÄCHSTES: Controls verbinden und Namen setzen. Mit Save Variant sicherst du nur diese kleine Gruppe; Restore Variant stellt nur diese Gruppenwerte wieder her.";
        var chTxt = "MINI UFGAB: Häng dini usgwählte Slider, Toggles, Value Lists oder Panels a Controls und gib de Gruppe en guete Name. Ich mach drus es eigets Markdown-File, wo trotzdem mit em ganze Slider-System synchron bliibt.\n\n"
            + "WARUM DAS GUET ISCH: Din Agent muess nöd hunderti Wärt durchsueche, sondern bechunnt genau die chli Gruppe für sini Ufgab.\n\n"
            + $"IM MOMÄNT: {controlCount} Controls sind verbunde. {(hasName ? "D'Gruppe heisst '" + _currentGroupName + "'." : "De Gruppenname fehlt no.")}\n\n"
            + "ALS NÄCHSTS: Controls verbinde, Name setze und bim GL Slider Backup synchronisiere.";
        var bavarianTxt = "MEI AUFGAB: Häng de ausgewählten Slider, Toggles, Value Lists oder Panels an Controls und gib der Gruppn an gscheidn Nam. I mach draus a eigenes Markdown-File, des trotzdem mitm ganzen Slider-System synchron bleibt.\n\n"
            + "WARUM DES GUAD IS: Dei Agent muaß ned hunderte Werte durchsuchen, sondern kriagt genau de kloane Gruppn für sei Aufgab.\n\n"
            + $"GRAD EBEN: {controlCount} Controls san verbunden. {(hasName ? "D'Gruppn hoaßt '" + _currentGroupName + "'." : "A Gruppenname fehlt no.")}\n\n"
            + "OIS NÄCHSTS: Controls verbinden, Namen setzen und beim GL Slider Backup synchronisieren.";
        var zhTxt = "我的任务：把选定的滑块、开关、值列表或面板连接到 Controls 输入端，并给它们一个清楚的组名。我会创建一份单独的 Markdown 文件，同时仍与整个 Slider 系统保持同步。\n\n这样做的意义：在大型项目中，智能代理无需搜索数百个参数，只需处理这份小而明确的任务文件。\n\n"
            + $"当前状态：已连接 {controlCount} 个控件。{(hasName ? "组名为“" + _currentGroupName + "”。" : "还需要填写组名。")}\n\n"
            + "下一步：连接控件、填写名称，然后通过 GL Slider Backup 同步。";
        var jaTxt = "私の役割：選んだスライダー、トグル、Value List、Panel を Controls 入力につなぎ、分かりやすいグループ名を付けてください。専用の Markdown ファイルを作り、Slider 全体との同期も保ちます。\n\n役立つ理由：大きなプロジェクトでも、エージェントは数百の値を探さず、この作業に必要な小さなファイルだけを扱えます。\n\n"
            + $"現在：{controlCount} 個のコントロールが接続されています。{(hasName ? "グループ名は「" + _currentGroupName + "」です。" : "グループ名が必要です。")}\n\n"
            + "次の操作：コントロールと名前を設定し、GL Slider Backup で同期してください。";
        var lowGermanTxt = "MOIN, ik bün de Afkörten! Häng de tohopenhören Slider, Toggles, Value Lists oder Panels an Controls un giff uns en goden Gruppennamen. Denn gifft dat en egen Markdown-Datei, man se blifft mit dat hele Slider-System synkron.\n\n"
            + "DAT IS PRAKTISCH: Dien Agent mutt nich hunnert Weerten söken, he kriggt en lütte Arbeitsmapp mit jüst de richtigen Weerten.\n\n"
            + $"NU JÜST: {controlCount} Controls sünd verbunnen. {(hasName ? "De Grupp heet '" + _currentGroupName + "'." : "En Gruppennamen fehlt noch.")}\n\n"
            + "DENN: Controls un Namen klarmaken un mit GL Slider Backup synkroniseren.";
        return DaltaLorGuidance.Text(deTxt, enTxt, chTxt, bavarianTxt, zhTxt, jaTxt, lowGermanTxt);
    }

    private void ScheduleViewCreation(GH_Document document)
    {
        // Nothing is queued when a callback is already pending or the document has no layout (for
        // example, it is unsaved).
        if (_creationScheduled || !SliderFamilyCanvasService.TryGetLayout(document, out var layout))
        {
            return;
        }

        // Example: name "G1" with no file. This solve queues the callback and reports "Creating
        // group file view…". The callback creates the file and expires the component. The next
        // solve finds the file and reports "Group file view is ready. No group variant action
        // yet."
        _creationScheduled = true;
        document.ScheduleSolution(1, scheduled =>
        {
            // Cleared first, so a later solve can queue creation again even when this attempt
            // throws.
            _creationScheduled = false;
            try
            {
                // If the layout is gone when the callback runs, it returns without changing status
                // or expiring the component.
                if (!SliderFamilyCanvasService.TryGetLayout(scheduled, out var scheduledLayout))
                {
                    return;
                }

                SliderFamilyCanvasService.EnsureGroupView(scheduled, scheduledLayout, this);
                _lastPath = SliderFamilyStore.BuildGroupFilePath(scheduledLayout, _currentGroupName);
                _lastSuccess = File.Exists(_lastPath);
                _lastReport = _lastSuccess
                    ? "Group file view created from the current Canvas."
                    : "Group file view could not be created.";
            }
            catch (Exception exception)
            {
                _lastSuccess = false;
                _lastReport = "Slider Group view failed: " + exception.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _lastReport);
            }

            // Marks a failure so the solve triggered next keeps this report instead of scheduling
            // again right away.
            _creationFailed = !_lastSuccess;
            // Marks the component expired without solving now. The solution that follows the
            // scheduled callback recomputes it.
            ExpireSolution(false);
        });
    }

    private void EnsureNamePanel(GH_Document document)
    {
        var namedInput = Params.Input[1];
        // An existing source on Group Name is left alone. A panel is only added when nothing is
        // connected.
        if (namedInput.SourceCount > 0)
        {
            return;
        }

        var panel = new GH_Panel
        {
            Name = "Group Name",
            NickName = "Name",
            Description = $"DaltaLor slider-group-ui:{InstanceGuid:D}:1"
        };
        panel.SetUserText(string.Empty);
        panel.CreateAttributes();
        document.AddObject(panel, false);
        namedInput.AddSource(panel);
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    private void EnsureVariantUi(GH_Document document)
    {
        // Input indices are 2 for the Variant Name panel with default "V1", 3 for the Save button
        // and 5 for the Restore button. Index 4 is the selector, which is queued separately
        // because filling it needs a layout.
        EnsureVariantPanel(document, 2, "Variant Name", "V1");
        EnsureVariantButton(document, 3, "Save Variant");
        ScheduleVariantSelector(document);
        EnsureVariantButton(document, 5, "Restore Variant");
    }

    private void EnsureVariantPanel(GH_Document document, int inputIndex, string name, string value)
    {
        // Skipped when the input already has a source, so user wiring is never replaced.
        if (Params.Input[inputIndex].SourceCount > 0)
        {
            return;
        }

        var companion = new GH_Panel
        {
            Name = name,
            NickName = name,
            Description = $"DaltaLor slider-group-backup:{InstanceGuid:D}:{inputIndex}"
        };
        companion.SetUserText(value);
        AddVariantCompanion(document, inputIndex, companion);
    }

    private void EnsureVariantButton(GH_Document document, int inputIndex, string name)
    {
        if (Params.Input[inputIndex].SourceCount > 0)
        {
            return;
        }

        var button = new GH_ButtonObject
        {
            Name = name,
            NickName = name,
            Description = $"DaltaLor slider-group-backup:{InstanceGuid:D}:{inputIndex}"
        };
        AddVariantCompanion(document, inputIndex, button);
    }

    private void AddVariantCompanion(GH_Document document, int inputIndex, IGH_Param source)
    {
        // Attributes are created before the object is added to the document and wired as the
        // input's source.
        source.CreateAttributes();
        document.AddObject(source, false);
        Params.Input[inputIndex].AddSource(source);
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    private void ScheduleVariantSelector(GH_Document document)
    {
        if (_variantSelectorScheduled || !SliderFamilyCanvasService.TryGetLayout(document, out var layout))
        {
            return;
        }

        _variantSelectorScheduled = true;
        document.ScheduleSolution(1, scheduled =>
        {
            _variantSelectorScheduled = false;
            // Checked again when the callback runs, because a source may have been connected after
            // the callback was queued.
            if (Params.Input[4].SourceCount > 0
                || !SliderFamilyCanvasService.TryGetLayout(scheduled, out var scheduledLayout))
            {
                return;
            }

            var selector = new GH_ValueList
            {
                Name = "Variant",
                NickName = "Variant",
                Description = $"DaltaLor slider-group-backup:{InstanceGuid:D}:4",
                ListMode = GH_ValueListMode.DropDown
            };
            // Filled with no selection, so the "<Latest variant>" entry starts selected.
            PopulateVariantSelector(selector, scheduledLayout, string.Empty);
            AddVariantCompanion(scheduled, 4, selector);
        });
    }

    private void PopulateVariantSelector(GH_ValueList list, ProjectLayout layout, string selectedId)
    {
        list.ListItems.Clear();
        // The value is a quoted empty string, so the Variant input gets empty text. A restore then
        // falls back to the first variant returned by SliderGroupVariantStore.List.
        list.ListItems.Add(new GH_ValueListItem("<Latest variant>", "\"\"")
        {
            Selected = string.IsNullOrWhiteSpace(selectedId)
        });
        // With no group name, the list holds only the "<Latest variant>" entry.
        if (string.IsNullOrWhiteSpace(_currentGroupName))
        {
            return;
        }

        foreach (var variant in SliderGroupVariantStore.List(layout, _currentGroupName))
        {
            // Each entry shows the display name and yields the variant ID as quoted text. The
            // entry whose ID matches selectedId is selected.
            list.ListItems.Add(new GH_ValueListItem(
                variant.Manifest.DisplayName,
                "\"" + variant.Manifest.VariantId + "\"")
            {
                Selected = variant.Manifest.VariantId == selectedId
            });
        }
    }

    private void ScheduleVariantAction(
        GH_Document document,
        bool save,
        bool restore,
        string variantName,
        string variantId)
    {
        // A request that arrives while an action is pending is dropped. The rising edge has
        // already been used, so the button must be pressed again.
        if (_variantActionScheduled)
        {
            return;
        }
        // Both edges in one solve are rejected with an error. Neither action runs.
        if (save && restore)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Choose Save Variant or Restore Variant, not both.");
            return;
        }
        if (string.IsNullOrWhiteSpace(_currentGroupName))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Set a Group Name first.");
            return;
        }

        _variantActionScheduled = true;
        // Variant name and ID are captured when queued, but the group name is read when the
        // callback runs.
        document.ScheduleSolution(1, scheduled =>
        {
            _variantActionScheduled = false;
            try
            {
                if (!SliderFamilyCanvasService.TryGetLayout(scheduled, out var layout))
                {
                    // Thrown so that the catch below turns it into the variant report and an error
                    // message.
                    throw new InvalidOperationException("Save the Grasshopper document first.");
                }

                // Makes sure the group file view exists before its path is used for save or
                // restore.
                SliderFamilyCanvasService.EnsureGroupView(scheduled, layout, this);
                var path = SliderFamilyStore.BuildGroupFilePath(layout, _currentGroupName);
                string selectedId;
                if (save)
                {
                    var saved = SliderGroupVariantStore.Save(layout, _currentGroupName, path, variantName);
                    selectedId = saved.Manifest.VariantId;
                    _variantReport = $"Saved group variant '{saved.Manifest.DisplayName}'.";
                }
                else
                {
                    var variants = SliderGroupVariantStore.List(layout, _currentGroupName);
                    // Example: Variant is empty (the "<Latest variant>" entry), so the first
                    // listed variant's ID is used. If no variants exist, a SliderFamilyException
                    // is thrown.
                    var selected = string.IsNullOrWhiteSpace(variantId)
                        ? variants.FirstOrDefault()?.Manifest.VariantId
                        : variantId;
                    if (string.IsNullOrWhiteSpace(selected))
                    {
                        throw new SliderFamilyException("No group variant exists yet.");
                    }

                    // Loads the chosen variant using the IDs of the controls connected at this
                    // moment.
                    var restored = SliderGroupVariantStore.LoadForRestore(
                        layout,
                        _currentGroupName,
                        selected,
                        ConnectedControlIds);
                    // The restored content is written to the group file. The active files are then
                    // streamed to the canvas in one transaction, and project-source stations are
                    // queued for refresh.
                    SliderFamilyStore.Save(path, restored);
                    var activePaths = SliderFamilyCanvasService.GetActiveFilePaths(scheduled, layout);
                    var result = SliderFamilyCanvasService.StreamFilesToCanvasAsTransaction(
                        scheduled,
                        layout,
                        activePaths,
                        "group-variant-restore",
                        AgentParameterScope.AllControls);
                    SliderFamilyCanvasService.ScheduleProjectSourceStationRefresh(scheduled);
                    selectedId = selected;
                    _variantReport = $"Restored {result.UpdatedControlCount} value(s) from this group variant.";
                }

                // Only a GH_ValueList source is refilled. It is refilled with the saved or
                // restored ID so the dropdown shows that variant.
                if (Params.Input[4].Sources.OfType<GH_ValueList>().FirstOrDefault() is { } selector)
                {
                    PopulateVariantSelector(selector, layout, selectedId);
                    selector.ExpireSolution(false);
                }
            }
            catch (Exception exception) when (
                exception is IOException or InvalidOperationException or SliderFamilyException or ArgumentException)
            {
                _variantReport = "Group variant failed: " + exception.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _variantReport);
            }

            // Expired so the next solve shows the new _variantReport in Status.
            ExpireSolution(false);
        });
    }

    private void RemoveLegacyCompanionUi(GH_Document document)
    {
        // Removes objects carrying this instance's ui prefix, except the Name panel marker (suffix
        // 1). Backup-prefixed companions do not match and stay.
        var uiPrefix = $"DaltaLor slider-group-ui:{InstanceGuid:D}:";
        var nameMarker = uiPrefix + "1";
        var companions = document.Objects
            .Where(obj =>
            {
                var description = obj.Description ?? string.Empty;
                return description.StartsWith(uiPrefix, StringComparison.Ordinal) &&
                       !description.Equals(nameMarker, StringComparison.Ordinal);
            })
            .ToArray();
        foreach (var companion in companions)
        {
            document.RemoveObject(companion, false);
        }
    }
}
