/*
 * Creates a verified backup of the saved Grasshopper document and its DaltaLor project, started by
 * a rising edge on the first input or by a menu command. SolveInstance reads the inputs, parses
 * the category into a stored request and, on a false-to-true trigger, calls ScheduleSnapshot. That
 * method validates the request right away and then runs SnapshotStore.Create inside a document
 * ScheduleSolution callback. The callback writes the outcome into fields and expires the
 * component, so the next solve sends the outcome to the outputs. On insertion the component also
 * schedules companion objects (a button, a value list, panels and toggles) tagged with description
 * markers holding its InstanceGuid; removing the component deletes the tagged objects that feed
 * only this component.
 */
using System.Diagnostics;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DaltaLor;

public sealed class DaltaLorProjectSnapshotComponent : GH_Component
{
    /// <summary>
    /// Trigger value from the previous solve. Only a false-to-true change schedules a backup, so a
    /// button held at true backs up once.
    /// </summary>
    private bool _previousTrigger;
    /// <summary>
    /// Set just before ScheduleSolution and cleared at the start of its callback. While it is set,
    /// further schedule requests are dropped and the message and guide report a backup in progress.
    /// </summary>
    private bool _snapshotScheduled;
    /// <summary>
    /// Keeps repeated AddedToDocument calls from queuing more than one companion-UI callback before
    /// the first one runs.
    /// </summary>
    private bool _companionUiScheduled;
    /// <summary>
    /// Results of the latest attempt. Only ScheduleSnapshot and its callback set them; every solve
    /// copies them to outputs 0 to 3, so those outputs describe that attempt rather than the
    /// current inputs.
    /// </summary>
    private bool _lastSuccess;
    /// <summary>
    /// Request that the menu command uses. SolveInstance replaces it only when the category text
    /// parses, so an invalid category leaves the last parsed request in place.
    /// </summary>
    private SnapshotCreationRequest _lastRequest = new(SnapshotCategory.WorkingBackup, string.Empty, "2.40.2", new SnapshotChecklist());
    private string _lastSnapshotDirectory = string.Empty;
    private string _lastManifestPath = string.Empty;
    private string _lastReport = "No file backup created yet.";

    public DaltaLorProjectSnapshotComponent()
        : base(
            "File Backup",
            "File Backup",
            "Copies the last saved Grasshopper document and its DaltaLor project into a verified, self-contained backup folder.",
            "DaltaLor",
            "2 Project")
    {
    }

    /// <summary>
    /// Grasshopper matches saved component instances to this class by this GUID, so it must stay
    /// fixed.
    /// </summary>
    public override Guid ComponentGuid => new("41A49B54-13D1-4C6A-A068-89B5A9D8EC38");
    protected override System.Drawing.Bitmap Icon => DaltaLorIcons.FileBackup;
    /// <summary>
    /// Hidden exposure keeps the component off the toolbar panels.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    /// <summary>
    /// Companion objects are not created here. They are created in a later scheduled solution
    /// through ScheduleCompanionUi.
    /// </summary>
    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        ScheduleCompanionUi(document);
    }

    /// <summary>
    /// Removes the guidance panel and the marker-tagged companion objects before the base class
    /// detaches the component.
    /// </summary>
    public override void RemovedFromDocument(GH_Document document)
    {
        RemoveExclusiveCompanionUi(document);
        base.RemovedFromDocument(document);
    }

    /// <summary>
    /// SolveInstance reads these inputs by index 0 to 5, and EnsureCompanionUi uses the same
    /// indices. Reordering inputs means updating both.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBooleanParameter("Create File Backup", "Backup", "Creates one verified file backup on the rising edge. Save the Grasshopper document first.", GH_ParamAccess.item, false);
        pManager.AddTextParameter("Category", "Category", "play_test, working_backup, milestone, final, production or protected_archive.", GH_ParamAccess.item, "working_backup");
        pManager.AddTextParameter("Description", "Description", "Version description. Required from milestone upward.", GH_ParamAccess.item, string.Empty);
        pManager.AddBooleanParameter("Geometry Checked", "Geometry", "Required for final, production and protected archive snapshots.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Inputs Validated", "Inputs", "Required for final, production and protected archive snapshots.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Fabrication Parameters Checked", "Fabrication", "Required for production and protected archive snapshots.", GH_ParamAccess.item, false);
    }

    /// <summary>
    /// Outputs 0 to 3 are written from the stored fields. Output 3 (report), output 4
    /// (requirements) and output 5 (guide) get companion panels by index in EnsureCompanionUi.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBooleanParameter("Success", "Success", "True when the latest file backup was created and verified.", GH_ParamAccess.item);
        pManager.AddTextParameter("File Backup Directory", "Directory", "Directory of the latest created file backup.", GH_ParamAccess.item);
        pManager.AddTextParameter("Backup Manifest", "Manifest", "Path to the internal snapshot_manifest.json verification file.", GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "Report", "Latest file-backup result or validation error.", GH_ParamAccess.item);
        pManager.AddTextParameter("Requirements", "Requirements", "Requirements for the selected maturity category.", GH_ParamAccess.list);
        pManager.AddTextParameter("Explanation & Status", "Guide", "What this component does, its current state and the next useful action.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess dataAccess)
    {
        var trigger = false;
        var categoryText = "working_backup";
        var description = string.Empty;
        var geometryChecked = false;
        var inputsValidated = false;
        var fabricationChecked = false;

        // If an input supplies no data, GetData leaves the local's initial value in place. These
        // initial values match the registered defaults.
        dataAccess.GetData(0, ref trigger);
        dataAccess.GetData(1, ref categoryText);
        dataAccess.GetData(2, ref description);
        dataAccess.GetData(3, ref geometryChecked);
        dataAccess.GetData(4, ref inputsValidated);
        dataAccess.GetData(5, ref fabricationChecked);

        SnapshotCategory? category = null;
        try
        {
            // A SnapshotDefinitionException from Parse or from the request constructor leaves
            // category null. No backup can then be scheduled in this solve, and the message shows
            // "Invalid category".
            category = SnapshotCategoryPolicy.Parse(categoryText);
            _lastRequest = new SnapshotCreationRequest(
                category.Value,
                description,
                "2.40.2",
                new SnapshotChecklist
                {
                    GeometryChecked = geometryChecked,
                    InputsValidated = inputsValidated,
                    FabricationParametersChecked = fabricationChecked
                });
        }
        catch (SnapshotDefinitionException exception)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, exception.Message);
        }

        var document = OnPingDocument();
        // Schedules only on a rising edge, with a valid category and an owning document. Trigger
        // values true, true, false, true schedule twice: on the first true and on the last.
        if (trigger && !_previousTrigger && category.HasValue && document is not null)
        {
            ScheduleSnapshot(document, _lastRequest);
        }

        // Updated whether or not scheduling succeeded. A trigger rejected for an unsaved file or
        // failed validation does not retry until it goes false and then true again.
        _previousTrigger = trigger;
        dataAccess.SetData(0, _lastSuccess);
        dataAccess.SetData(1, _lastSnapshotDirectory);
        dataAccess.SetData(2, _lastManifestPath);
        dataAccess.SetData(3, _lastReport);
        // Requirements follow the category currently selected, even when outputs 0 to 3 still
        // describe an earlier backup.
        dataAccess.SetDataList(4, category.HasValue ? BuildRequirements(category.Value) : new[] { "Select a valid snapshot category." });
        dataAccess.SetData(5, BuildGuide(category));
        // Priority is pending backup first, then invalid category, then the category display name
        // with "verified" or "ready" taken from the last attempt.
        Message = _snapshotScheduled ? "File backup scheduled"
            : category is null ? "Invalid category"
            : $"{SnapshotCategoryPolicy.GetDisplayName(category.Value)} - {(_lastSuccess ? "verified" : "ready")}";
    }

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        // Uses _lastRequest from the last solve without re-reading inputs or checking the trigger
        // edge.
        Menu_AppendItem(menu, "Create file backup with current inputs", (_, _) => CreateFromMenu());
        // Enabled only while the latest backup directory exists on disk.
        Menu_AppendItem(menu, "Open latest file backup folder", (_, _) => OpenLatestSnapshotFolder(), Directory.Exists(_lastSnapshotDirectory));
        Menu_AppendSeparator(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    private void CreateFromMenu()
    {
        var document = OnPingDocument();
        if (document is not null)
        {
            ScheduleSnapshot(document, _lastRequest);
        }
    }

    /// <summary>
    /// Checks the saved file and validates the request synchronously, so errors show in this solve.
    /// Only the copy itself is deferred to the scheduled callback.
    /// </summary>
    private void ScheduleSnapshot(GH_Document document, SnapshotCreationRequest request)
    {
        // A call made while a backup is pending is dropped. Its request is not queued.
        if (_snapshotScheduled)
        {
            return;
        }

        // The snapshot copies the on-disk file, so the document needs a defined path whose file
        // exists. Unsaved edits are not included.
        if (!document.IsFilePathDefined || string.IsNullOrWhiteSpace(document.FilePath) || !File.Exists(document.FilePath))
        {
            _lastSuccess = false;
            _lastReport = "Save the Grasshopper document before creating a snapshot.";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _lastReport);
            return;
        }

        try
        {
            // Validate applies the category's description and checklist rules. On failure the
            // report holds the message and nothing is scheduled.
            SnapshotCategoryPolicy.Validate(request);
        }
        catch (SnapshotDefinitionException exception)
        {
            _lastSuccess = false;
            _lastReport = exception.Message;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, exception.Message);
            return;
        }

        // Set before scheduling so later calls in the same solve return at the guard above.
        _snapshotScheduled = true;
        document.ScheduleSolution(1, scheduledDocument =>
        {
            // Cleared first so a later request can be scheduled even if creation below throws.
            _snapshotScheduled = false;
            try
            {
                // The layout is built from the document path as it is when the callback runs.
                // Bootstrap.Ensure runs on that layout before SnapshotStore.Create uses it.
                var layout = ProjectLayout.FromDocument(scheduledDocument.FilePath, Guid.Empty);
                DaltaLorProjectBootstrap.Ensure(layout);
                var result = SnapshotStore.Create(layout, request);
                _lastSnapshotDirectory = result.SnapshotDirectory;
                _lastManifestPath = result.ManifestFilePath;
                _lastSuccess = true;
                var changes = result.Definition.ChangeSummary;
                // For example, 12 files with 3 added, 1 changed, 0 removed and an empty
                // description give "…with 12 file(s). Changes: 3 added, 1 changed, 0 removed.
                // Description: (none)." followed by the path of SNAPSHOT_INFO.md.
                _lastReport = $"Verified {result.Definition.CategoryDisplayName} snapshot with {result.Definition.Files.Count} file(s). " +
                              $"Changes: {changes.AddedFiles.Count} added, {changes.ChangedFiles.Count} changed, {changes.RemovedFiles.Count} removed. " +
                              $"Description: {(string.IsNullOrWhiteSpace(result.Definition.Description) ? "(none)" : result.Definition.Description)}. "+
                              $"Human-readable summary: {Path.Combine(result.SnapshotDirectory, "SNAPSHOT_INFO.md")}. " +
                              "The Grasshopper file is copied from its last saved on-disk state.";
            }
            catch (Exception exception)
            {
                // Every exception type lands here. The directory and manifest fields keep their
                // earlier values, so Success false can appear beside an older backup folder.
                _lastSuccess = false;
                _lastReport = "Snapshot failed: " + exception.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _lastReport);
            }

            // Marks the component expired without starting a solution itself; the scheduled
            // solution then recomputes it, publishing the updated fields.
            ExpireSolution(false);
        });
    }

    private void ScheduleCompanionUi(GH_Document document)
    {
        if (_companionUiScheduled)
        {
            return;
        }

        _companionUiScheduled = true;
        // Builds the companion objects in a scheduled callback and then expires the component so
        // the new wires are solved.
        document.ScheduleSolution(1, scheduledDocument =>
        {
            _companionUiScheduled = false;
            EnsureCompanionUi(scheduledDocument);
            ExpireSolution(false);
        });
    }

    private void EnsureCompanionUi(GH_Document document)
    {
        // Refreshes the component's layout first, because BuildOutputPivot places output panels
        // relative to the component.
        Attributes?.PerformLayout();
        // Each index matches the input registered at that position. An input that already has a
        // source is skipped, so existing wiring is kept.
        EnsureCompanionSource(document, 0, CreateSnapshotButton);
        EnsureCompanionSource(document, 1, CreateCategoryValueList);
        EnsureCompanionSource(document, 2, CreateDescriptionPanel);
        EnsureCompanionSource(document, 3, () => CreateChecklistToggle(3, "Geometry Checked", "Geometry"));
        EnsureCompanionSource(document, 4, () => CreateChecklistToggle(4, "Inputs Validated", "Inputs"));
        EnsureCompanionSource(document, 5, () => CreateChecklistToggle(5, "Fabrication Parameters Checked", "Fabrication"));
        // Report and Requirements panels share two lanes, 0 and 1, beside the component.
        EnsureCompanionOutputPanel(document, 3, 0, 2, "File Backup Report", "Backup Report");
        EnsureCompanionOutputPanel(document, 4, 1, 2, "File Backup Requirements", "Requirements");
        DaltaLorGuidance.EnsurePanel(this, document, 5, "DaltaLor Erklärung & Status", 2, 3, 360, 160);
    }

    /// <summary>
    /// Does nothing when the input already has a source. A reloaded document that still holds its
    /// companions therefore gets no duplicates.
    /// </summary>
    private void EnsureCompanionSource(GH_Document document, int inputIndex, Func<IGH_Param> createSource)
    {
        var input = Params.Input[inputIndex];
        if (input.SourceCount > 0)
        {
            return;
        }

        var source = createSource();
        source.CreateAttributes();
        document.AddObject(source, false, int.MaxValue);
        input.AddSource(source);
        // A layout pass is scheduled after each added source.
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    private IGH_Param CreateSnapshotButton()
    {
        // The description marker is what RemoveExclusiveCompanionUi matches on; the companion's
        // tooltip text is replaced by it.
        var button = new GH_ButtonObject
        {
            Name = "Create DaltaLor File Backup",
            NickName = "Create File Backup",
            Description = BuildCompanionMarker(0),
        };
        return button;
    }

    private void EnsureCompanionOutputPanel(GH_Document document, int outputIndex, int laneIndex, int laneCount, string name, string nickname)
    {
        var output = Params.Output[outputIndex];
        // Skips an output that already feeds any recipient, whatever that recipient is.
        if (output.Recipients.Count > 0)
        {
            return;
        }

        var panel = new GH_Panel
        {
            Name = name,
            NickName = nickname,
            Description = BuildCompanionOutputMarker(outputIndex),
        };
        panel.CreateAttributes();
        panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(this, laneIndex, laneCount, 360, 180);
        document.AddObject(panel, false, int.MaxValue);
        panel.AddSource(output);
    }

    private IGH_Param CreateCategoryValueList()
    {
        var list = new GH_ValueList
        {
            Name = "File Backup Category",
            NickName = "Backup Category",
            Description = BuildCompanionMarker(1),
            ListMode = GH_ValueListMode.DropDown,
        };
        list.ListItems.Clear();
        // One item per enum value, in enum order. Each expression is the quoted id text that Parse
        // reads, and WorkingBackup starts selected to match the input default.
        foreach (var category in Enum.GetValues<SnapshotCategory>())
        {
            list.ListItems.Add(new GH_ValueListItem(
                SnapshotCategoryPolicy.GetDisplayName(category),
                $"\"{SnapshotCategoryPolicy.GetId(category)}\"")
            {
                Selected = category == SnapshotCategory.WorkingBackup
            });
        }

        return list;
    }

    private IGH_Param CreateDescriptionPanel()
    {
        var panel = new GH_Panel
        {
            Name = "File Backup Description",
            NickName = "Description",
            Description = BuildCompanionMarker(2),
        };
        // Starts empty, matching the Description input's default of an empty string.
        panel.SetUserText(string.Empty);
        return panel;
    }

    private IGH_Param CreateChecklistToggle(int inputIndex, string name, string nickname)
    {
        var toggle = new GH_BooleanToggle
        {
            Name = name,
            NickName = nickname,
            Description = BuildCompanionMarker(inputIndex),
            Value = false,
        };
        return toggle;
    }

    /// <summary>
    /// Produces "DaltaLor snapshot-ui:" followed by the instance GUID in hyphenated D format and
    /// the input index, e.g. ending ":2" for the description panel.
    /// </summary>
    private string BuildCompanionMarker(int inputIndex) => $"DaltaLor snapshot-ui:{InstanceGuid:D}:{inputIndex}";

    private string BuildCompanionOutputMarker(int outputIndex) => $"DaltaLor snapshot-ui:{InstanceGuid:D}:output:{outputIndex}";

    private void RemoveExclusiveCompanionUi(GH_Document document)
    {
        DaltaLorGuidance.RemovePanel(this, document);
        var markerPrefix = $"DaltaLor snapshot-ui:{InstanceGuid:D}:";
        // Scans every parameter in the document for this instance's marker prefix, using an
        // ordinal comparison.
        var candidates = document.Objects
            .OfType<IGH_Param>()
            .Where(source => source.Description.StartsWith(markerPrefix, StringComparison.Ordinal))
            .ToArray();
        foreach (var source in candidates)
        {
            // Removes a tagged object only if every recipient's top-level object is this
            // component. All returns true when there are no recipients, so unwired companions and
            // the output panels are removed; a source also wired elsewhere stays.
            if (source.Recipients.All(recipient => ReferenceEquals(recipient.Attributes?.GetTopLevel?.DocObject, this)))
            {
                document.RemoveObject(source, false);
            }
        }
    }

    private void OpenLatestSnapshotFolder()
    {
        // Checked again because the folder may be deleted after the menu is built.
        if (!Directory.Exists(_lastSnapshotDirectory))
        {
            return;
        }

        try
        {
            // Shell execution lets the operating system open the folder. Any failure becomes a
            // warning, not an error.
            Process.Start(new ProcessStartInfo { FileName = _lastSnapshotDirectory, UseShellExecute = true });
        }
        catch (Exception exception)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not open snapshot folder: " + exception.Message);
        }
    }

    /// <summary>
    /// Status lines follow the same priority as the component message: pending first, then last
    /// success. Only the first two texts change their next-step sentence when the category is
    /// invalid. DaltaLorGuidance.Text receives the language variants in a fixed argument order.
    /// </summary>
    private string BuildGuide(SnapshotCategory? category)
    {
        var de = _snapshotScheduled
            ? "Das Backup wird gerade erstellt und geprüft."
            : _lastSuccess
                ? "Das letzte vollständige File Backup wurde erfolgreich erstellt und geprüft."
                : "Es wurde in dieser Sitzung noch kein vollständiges File Backup erstellt.";
        var en = _snapshotScheduled
            ? "The backup is being created and verified now."
            : _lastSuccess
                ? "The latest complete File Backup was created and verified successfully."
                : "No complete File Backup has been created in this session yet.";
        return DaltaLorGuidance.Text(
            $"ICH BIN DEIN SICHERHEITSNETZ! Wenn dein Projekt gerade einen Stand erreicht hat, den du nie wieder verlieren möchtest, komme ich ins Spiel. Ich packe das zuletzt gespeicherte Grasshopper-File zusammen mit dem gesamten DaltaLor-Projektordner ein – Stations, Visionen, Textdateien und Metadaten inklusive – und mache daraus einen eigenen geprüften Backup-Ordner.\n\n" +
            "WARUM DAS HILFT: Slider Backup merkt sich nur Parameterkombinationen. Ich sichere dagegen auch Aufbau und Logik des Projekts. So kannst du einen wichtigen Entwicklungsstand später wieder öffnen oder mit GL File Restore an einen neuen Arbeitsort kopieren.\n\n" +
            $"GERADE JETZT: {de}\n\n" +
            (category is null
                ? $"ALS NÄCHSTES: Wähle eine gültige Backup-Kategorie."
                : $"ALS NÄCHSTES: Speichere zuerst das Grasshopper-File, wähle Kategorie und nötige Prüfungen und drücke dann Backup. Ich sichere immer den zuletzt auf der Festplatte gespeicherten GH-Stand."),
            $"MY JOB: I save your complete stored working state: the Grasshopper file and its DaltaLor project folder with Stations, visions, text files and metadata. The result is a separate verified backup folder.\n\n" +
            $"WHY THIS HELPS: Slider Backup remembers parameter combinations only. I also preserve the structure and logic of the project, so you can open an important development state later or copy it to a new workplace through GL File Restore.\n\n" +
            $"RIGHT NOW: {en}\n\n" +
            (category is null
                ? "NEXT: Select a valid backup category."
                : "NEXT: Save the Grasshopper file, choose the category and required checks, then press Backup. I always copy the latest GH state stored on disk."),
            $"MINI UFGAB: Ich sichere din ganze gspeicherte Arbeitsstand: s'Grasshopper-File und de DaltaLor-Projektordner mit Stations, Visione und Textfiles. Drus git's en eigene, überprüefte Backup-Ordner.\n\nWARUM DAS GUET ISCH: Slider Backup merkt sich nume Parameterkombinatione; ich sichere au de Ufbau und d'Logik vom Projekt.\n\nIM MOMÄNT: {(_snapshotScheduled ? "S'Backup wird grad erstellt." : _lastSuccess ? "S'letschte File Backup isch guet erstellt worde." : "No kei File Backup i dere Sitzig.")}\n\nALS NÄCHSTS: GH-File speichere, Kategorie wähle und Backup drücke.",
            $"MEI AUFGAB: I sicher deinen ganzen gespeicherten Arbeitsstand: d'Grasshopper-Datei und den DaltaLor-Projektordner mit Stations, Visionen und Textdateien. Draus wird a eigener geprüfter Backup-Ordner.\n\nWARUM DES GUAD IS: Slider Backup merkt sich bloß Parameterkombinationen; i sicher a den Aufbau und die Logik vom Projekt.\n\nGRAD EBEN: {(_snapshotScheduled ? "S'Backup wird grad erstellt." : _lastSuccess ? "S'letzte File Backup is erfolgreich erstellt." : "No koa File Backup in der Sitzung.")}\n\nOIS NÄCHSTS: GH-Datei speichern, Kategorie wählen und Backup drücken.",
            $"我的任务：我会保存完整的工作状态，包括已保存的 Grasshopper 文件，以及包含 Station、Vision、文本文件和元数据的 DaltaLor 项目文件夹，并生成一个经过验证的独立备份目录。\n\n这样做的意义：Slider Backup 只保存参数组合；我还会保存项目结构和逻辑。之后可以重新打开该版本，或通过 GL File Restore 把它复制到新的工作位置。\n\n当前状态：{(_snapshotScheduled ? "正在创建并验证备份。" : _lastSuccess ? "上一次完整备份已成功创建并验证。" : "本次运行中还没有创建完整备份。")}\n\n下一步：先保存 Grasshopper 文件，选择类别和必要检查，然后按 Backup。",
            $"私の役割：保存済みの Grasshopper ファイルと、Station、Vision、テキスト、メタデータを含む DaltaLor プロジェクトフォルダをまとめて保存し、検証済みの独立したバックアップフォルダを作ります。\n\n役立つ理由：Slider Backup はパラメータの組み合わせだけを保存します。私はプロジェクトの構造とロジックも保存するため、後で開き直したり、GL File Restore で新しい作業場所へコピーできます。\n\n現在：{(_snapshotScheduled ? "バックアップを作成・検証中です。" : _lastSuccess ? "直前の完全バックアップは正常に作成・検証されました。" : "このセッションでは完全バックアップをまだ作成していません。")}\n\n次の操作：Grasshopper ファイルを保存し、カテゴリと必要な確認を選んで Backup を押してください。",
            $"IK BÜN DIEN SÄKERHEIDSNETT! Wenn dien Projekt en Stand hett, den du nich wedder verleern wullt, pack ik de letzte spiekerte Grasshopper-Datei un den helen DaltaLor-Ordner in en pröövten Backup-Ordner. Stations, Visionen un Textdateien kaamt all mit.\n\nSlider Backup spiekert bloots Weerten; ik spieker ok den Opbo un de Logik.\n\nNU JÜST: {(_snapshotScheduled ? "Dat Backup warrt maakt." : _lastSuccess ? "Dat letzte Backup is fardig un pröövt." : "Noch keen File Backup in düsse Sitzung.")}\n\nDENN: GH-Datei spiekern, Kategorie wählen un Backup drücken.");
    }

    /// <summary>
    /// Requirements build up with maturity, because the comparisons use the enum's numeric order.
    /// WorkingBackup gives 2 lines, Milestone 3, Final 5, Production 6, and ProtectedArchive 7 if
    /// it sorts above Production.
    /// </summary>
    private static IReadOnlyList<string> BuildRequirements(SnapshotCategory category)
    {
        var requirements = new List<string>
        {
            "Save the Grasshopper document before triggering; snapshots copy the last saved .gh/.ghx file.",
            "Existing snapshots are never overwritten."
        };
        if (category >= SnapshotCategory.Milestone)
        {
            requirements.Add("A version description is required.");
        }

        if (category >= SnapshotCategory.Final)
        {
            requirements.Add("Geometry Checked must be true.");
            requirements.Add("Inputs Validated must be true.");
        }

        if (category >= SnapshotCategory.Production)
        {
            requirements.Add("Fabrication Parameters Checked must be true.");
        }

        if (category == SnapshotCategory.ProtectedArchive)
        {
            requirements.Add("Protected archive is the highest maturity level; deletion protection metadata is recorded.");
        }

        return requirements;
    }
}
