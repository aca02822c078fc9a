/*
 * Restores a snapshot directory into a target directory as a Grasshopper component, triggered by a
 * false-to-true change on the Restore input or by a context menu item. SolveInstance only reads
 * and trims the inputs, detects that rising edge and publishes cached results. The
 * SnapshotStore.Restore call runs later inside a document-scheduled solution callback, which
 * writes the cached fields and expires the component so the next solve outputs them. On insertion
 * it schedules companion objects (a button and panels) wired to unconnected inputs and outputs,
 * each tagged by a description marker containing this instance's GUID. On removal, tagged
 * companions that feed only this component are deleted.
 */
using System.Diagnostics;

using System.Drawing;

using System.Windows.Forms;

using Grasshopper.Kernel;

using Grasshopper.Kernel.Special;

using DaltaLor.Core;



namespace DaltaLor;



/// <summary>

/// Restores a verified snapshot into a new target directory.

/// </summary>

public sealed class DaltaLorProjectSnapshotRestoreComponent : GH_Component

{

    /// <summary>
    /// Restore input value from the previous solve, used for rising-edge detection; example: inputs
    /// false, true, true, false, true schedule a restore only on the second and fifth solves.
    /// </summary>
    private bool _previousTrigger;

    /// <summary>
    /// Set when a restore callback is queued and cleared as that callback starts, so at most one
    /// restore is pending; also selects the "Restore scheduled" message and the guide's running
    /// status.
    /// </summary>
    private bool _restoreScheduled;

    /// <summary>
    /// Same single-pending guard as the restore flag, but for the deferred companion creation.
    /// </summary>
    private bool _companionUiScheduled;

    /// <summary>
    /// True from a successful restore until the next Fail call; feeds output 0, the message and the
    /// guide.
    /// </summary>
    private bool _lastSuccess;

    /// <summary>
    /// Trimmed input from the latest solve; the menu restore reuses it, so the menu acts on
    /// whatever was last solved.
    /// </summary>
    private string _lastSnapshotDirectory = string.Empty;

    /// <summary>
    /// After a successful restore this holds the target reported by the store, but the following
    /// solve overwrites it again with the trimmed input.
    /// </summary>
    private string _lastTargetDirectory = string.Empty;

    /// <summary>
    /// Result paths of the last successful restore; Fail resets each of them to empty.
    /// </summary>
    private string _lastRestoredDocumentPath = string.Empty;

    private string _lastProjectRootDirectory = string.Empty;

    private string _lastProjectManifestPath = string.Empty;

    /// <summary>
    /// Text for output 4, replaced by the success summary or by the Fail message.
    /// </summary>
    private string _lastReport = "No file-backup restore requested yet.";



    /// <summary>

    /// Initializes a new instance of the <see cref="DaltaLorProjectSnapshotRestoreComponent"/> class.

    /// </summary>

    public DaltaLorProjectSnapshotRestoreComponent()

        : base(

            "DaltaLor File Restore",

            "GL File Restore",

            "Verifies a DaltaLor file backup and copies it into a new target directory without overwriting existing files.",

            "DaltaLor",

            "Project")

    {

    }



    /// <inheritdoc />

    public override Guid ComponentGuid => new("F4BA02B3-7182-45D2-91F0-EA2D16C861D0");



    /// <inheritdoc />

    protected override Bitmap Icon => DaltaLorIcons.FileRestore;



    /// <inheritdoc />

    public override GH_Exposure Exposure => GH_Exposure.hidden;



    /// <inheritdoc />

    public override void AddedToDocument(GH_Document document)

    {

        base.AddedToDocument(document);

        // Companion creation is deferred to a scheduled solution rather than done here, so it runs
        // once this component is already part of the document.
        ScheduleCompanionUi(document);

    }



    /// <inheritdoc />

    public override void RemovedFromDocument(GH_Document document)

    {

        // Companions are removed before the base call, while this component is still the document
        // object their wiring points to.
        RemoveExclusiveCompanionUi(document);

        base.RemovedFromDocument(document);

    }



    /// <inheritdoc />

    protected override void RegisterInputParams(GH_InputParamManager pManager)

    {

        // Input order is relied on elsewhere: SolveInstance reads indices 0 to 2 and
        // EnsureCompanionUi wires companions to the same indices.
        pManager.AddBooleanParameter(

            "Restore File Backup",

            "Restore",

            "Restores a verified file backup on the rising edge. The target directory must not exist yet.",

            GH_ParamAccess.item,

            false);

        pManager.AddTextParameter(

            "File Backup Directory",

            "Backup",

            "Path to a DaltaLor file backup directory that contains snapshot_manifest.json.",

            GH_ParamAccess.item,

            string.Empty);

        pManager.AddTextParameter(

            "Target Directory",

            "Target",

            "New target directory that will receive the restored Grasshopper document and DaltaLor folder.",

            GH_ParamAccess.item,

            string.Empty);

    }



    /// <inheritdoc />

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)

    {

        // Output indices 0 to 5 must match the SetData calls and the companion panel indices 1, 4
        // and 5.
        pManager.AddBooleanParameter("Success", "Success", "True when the latest restore request completed successfully.", GH_ParamAccess.item);

        pManager.AddTextParameter("Restored Document", "Document", "Full path to the restored Grasshopper document.", GH_ParamAccess.item);

        pManager.AddTextParameter("Project Root", "Project", "Full path to the restored DaltaLor root directory.", GH_ParamAccess.item);

        pManager.AddTextParameter("Project Manifest", "Manifest", "Full path to the restored project_manifest.json.", GH_ParamAccess.item);

        pManager.AddTextParameter("Report", "Report", "Latest file-backup restore result or validation error.", GH_ParamAccess.item);
        pManager.AddTextParameter("Explanation & Status", "Guide", "What this component does, its current state and the next useful action.", GH_ParamAccess.item);
    }



    /// <inheritdoc />

    protected override void SolveInstance(IGH_DataAccess dataAccess)

    {

        // GetData results are discarded, so an unconnected or empty input leaves these defaults in
        // place.
        var shouldRestore = false;

        var snapshotDirectory = string.Empty;

        var targetDirectory = string.Empty;

        _ = dataAccess.GetData(0, ref shouldRestore);

        _ = dataAccess.GetData(1, ref snapshotDirectory);

        _ = dataAccess.GetData(2, ref targetDirectory);

        // A null text input becomes empty, which both validation and the message treat as not
        // configured.
        _lastSnapshotDirectory = snapshotDirectory?.Trim() ?? string.Empty;

        _lastTargetDirectory = targetDirectory?.Trim() ?? string.Empty;



        // OnPingDocument yields null when the component is not in a document; then nothing is
        // scheduled.
        var document = OnPingDocument();

        // Only the false-to-true transition schedules; holding the input at true does not repeat
        // the restore.
        if (shouldRestore && !_previousTrigger && document is not null)

        {

            ScheduleRestore(document, _lastSnapshotDirectory, _lastTargetDirectory);

        }



        // Updated on every solve, even when scheduling was rejected, so a failed attempt needs the
        // input to drop to false before it can fire again.
        _previousTrigger = shouldRestore;

        // Outputs show cached results from the last completed restore; a restore scheduled in this
        // solve appears only in the solve its callback triggers, while a validation Fail above is
        // already visible here.
        dataAccess.SetData(0, _lastSuccess);

        dataAccess.SetData(1, _lastRestoredDocumentPath);

        dataAccess.SetData(2, _lastProjectRootDirectory);

        dataAccess.SetData(3, _lastProjectManifestPath);

        dataAccess.SetData(4, _lastReport);
        dataAccess.SetData(5, BuildGuide());

        // Priority is scheduled, then missing inputs, then success; example: after a successful
        // restore, clearing the target input shows "Configure restore" although the success output
        // stays true.
        Message = _restoreScheduled

            ? "Restore scheduled"

            : string.IsNullOrWhiteSpace(_lastSnapshotDirectory) || string.IsNullOrWhiteSpace(_lastTargetDirectory)

                ? "Configure restore"

                : _lastSuccess

                    ? "Restore verified"

                    : "Ready";

    }



    /// <inheritdoc />

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)

    {

        base.AppendAdditionalComponentMenuItems(menu);

        Menu_AppendSeparator(menu);

        // The menu restore bypasses rising-edge detection and uses the inputs stored by the latest
        // solve.
        _ = Menu_AppendItem(menu, "Restore file backup with current inputs", (_, _) => RestoreFromMenu());

        // Enabled state is evaluated when the menu is built, from the directory existing on disk
        // at that moment.
        _ = Menu_AppendItem(menu, "Open restored target folder", (_, _) => OpenRestoredTargetFolder(), Directory.Exists(_lastTargetDirectory));
        Menu_AppendSeparator(menu);
        _ = menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }



    private void RestoreFromMenu()

    {

        var document = OnPingDocument();

        if (document is not null)

        {

            ScheduleRestore(document, _lastSnapshotDirectory, _lastTargetDirectory);

        }

    }



    /// <summary>
    /// Validation failures call Fail immediately, clearing earlier results; blank paths never reach
    /// the store.
    /// </summary>
    private void ScheduleRestore(GH_Document document, string snapshotDirectory, string targetDirectory)

    {

        // A second request while one is pending is ignored silently, without a message.
        if (_restoreScheduled)

        {

            return;

        }



        if (string.IsNullOrWhiteSpace(snapshotDirectory))

        {

            Fail("Provide a snapshot directory before restoring.");

            return;

        }



        if (string.IsNullOrWhiteSpace(targetDirectory))

        {

            Fail("Provide a new target directory before restoring.");

            return;

        }



        // The flag is set before queuing so that another solve or menu click in the meantime is
        // rejected.
        _restoreScheduled = true;

        document.ScheduleSolution(1, _ =>

        {

            // Cleared before the try block so the flag resets whether the restore succeeds or
            // throws.
            _restoreScheduled = false;

            try

            {

                // Any exception from the store is caught below and turned into a Fail with its
                // message; no partial result fields are written on that path.
                var result = SnapshotStore.Restore(snapshotDirectory, new SnapshotRestoreRequest(targetDirectory));

                _lastSuccess = true;

                // Records the target as returned by the store rather than the requested string.
                _lastTargetDirectory = result.TargetDirectory;

                _lastRestoredDocumentPath = result.GrasshopperDocumentPath;

                _lastProjectRootDirectory = result.ProjectRootDirectory;

                _lastProjectManifestPath = result.ProjectManifestFilePath;

                _lastReport =

                    $"Restored verified {result.Definition.CategoryDisplayName} snapshot into a new target. " +

                    $"Document: {result.GrasshopperDocumentPath}. " +

                    $"Project: {result.ProjectRootDirectory}. " +

                    $"Source snapshot: {snapshotDirectory}.";

            }

            catch (Exception exception)

            {

                Fail("Snapshot restore failed: " + exception.Message);

            }



            // Expires without recomputing at once; the scheduled solution then solves this
            // component and publishes the updated fields.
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

        // Example: adding the component queues one callback; if AddedToDocument runs again before
        // it fires, the guard above prevents a second companion set.
        document.ScheduleSolution(1, scheduledDocument =>

        {

            _companionUiScheduled = false;

            EnsureCompanionUi(scheduledDocument);

            ExpireSolution(false);

        });

    }



    private void EnsureCompanionUi(GH_Document document)

    {

        // Refreshes this component's layout before companions are positioned relative to it.
        Attributes?.PerformLayout();

        EnsureCompanionSource(document, 0, CreateRestoreButton);

        EnsureCompanionSource(document, 1, CreateSnapshotDirectoryPanel);

        EnsureCompanionSource(document, 2, CreateTargetDirectoryPanel);

        // The two output panels share two lanes: the document path takes lane 0 and the report
        // takes lane 1.
        EnsureCompanionOutputPanel(document, 1, 0, 2, "Restored Grasshopper Document", "Restored Document");

        EnsureCompanionOutputPanel(document, 4, 1, 2, "File Backup Restore Report", "Restore Report");
        DaltaLorGuidance.EnsurePanel(this, document, 5, "DaltaLor Erklärung & Status", 2, 3, 360F, 160F);
    }



    /// <summary>
    /// Any existing source leaves the input alone, which keeps user wiring and prevents duplicates
    /// when the companion UI is ensured again.
    /// </summary>
    private void EnsureCompanionSource(GH_Document document, int inputIndex, Func<IGH_Param> createSource)

    {

        var input = Params.Input[inputIndex];

        if (input.SourceCount > 0)

        {

            return;

        }



        var source = createSource();

        // Attributes are created before the object is added so that the layout scheduled below has
        // attributes to position.
        source.CreateAttributes();

        _ = document.AddObject(source, false);

        input.AddSource(source);

        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);

    }



    private IGH_Param CreateRestoreButton()

    {

        // The marker in Description is what removal later uses to recognise this button as
        // belonging to this instance.
        var button = new GH_ButtonObject

        {

            Name = "Restore DaltaLor File Backup",

            NickName = "Restore File Backup",

            Description = BuildCompanionMarker(0)

        };

        return button;

    }



    private IGH_Param CreateSnapshotDirectoryPanel()

    {

        var panel = new GH_Panel

        {

            Name = "File Backup Directory",

            NickName = "Backup Directory",

            Description = BuildCompanionMarker(1)

        };

        // Empty text means the input trims to empty, so the component shows "Configure restore"
        // until a path is typed.
        panel.SetUserText(string.Empty);

        return panel;

    }



    private IGH_Param CreateTargetDirectoryPanel()

    {

        var panel = new GH_Panel

        {

            Name = "Restore Target Directory",

            NickName = "Target Directory",

            Description = BuildCompanionMarker(2)

        };

        panel.SetUserText(string.Empty);

        return panel;

    }



    private void EnsureCompanionOutputPanel(

        GH_Document document,

        int outputIndex,

        int laneIndex,

        int laneCount,

        string name,

        string nickname)

    {

        var output = Params.Output[outputIndex];

        // Skipped when anything already listens to this output, so user connections are never
        // replaced.
        if (output.Recipients.Count > 0)

        {

            return;

        }



        var panel = new GH_Panel

        {

            Name = name,

            NickName = nickname,

            Description = BuildCompanionOutputMarker(outputIndex)

        };

        panel.CreateAttributes();

        // Pivot is computed from this component's position, the lane index and count, and the 360
        // by 210 panel size.
        panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(this, laneIndex, laneCount, 360f, 210f);

        _ = document.AddObject(panel, false);

        panel.AddSource(output);

    }



    private string BuildCompanionMarker(int inputIndex)

    {

        // Example for input 2: "DaltaLor snapshot-restore-ui:" followed by the hyphenated GUID and
        // ":2"; the GUID keeps companions of different instances apart.
        return $"DaltaLor snapshot-restore-ui:{InstanceGuid:D}:{inputIndex}";

    }



    private string BuildCompanionOutputMarker(int outputIndex)

    {

        // Shares the prefix of the input marker, so one prefix match in removal finds both kinds
        // of companions.
        return $"DaltaLor snapshot-restore-ui:{InstanceGuid:D}:output:{outputIndex}";

    }



    private void RemoveExclusiveCompanionUi(GH_Document document)

    {

        DaltaLorGuidance.RemovePanel(this, document);

        var markerPrefix = $"DaltaLor snapshot-restore-ui:{InstanceGuid:D}:";

        // The matches are copied into an array first because removing objects while enumerating
        // document.Objects would change that collection.
        var companions = document.Objects

            .OfType<IGH_Param>()

            .Where(source => source.Description.StartsWith(markerPrefix, StringComparison.Ordinal))

            .ToArray();

        foreach (var companion in companions)

        {

            // Input companions are removed when every recipient belongs to this component; output
            // panels have no recipients, so All returns true and they are always removed; a
            // companion also wired to another component stays.
            if (companion.Recipients.All(recipient => ReferenceEquals(recipient.Attributes?.GetTopLevel?.DocObject, this)))

            {

                _ = document.RemoveObject(companion, false);

            }

        }

    }



    private void OpenRestoredTargetFolder()

    {

        // Checked again because the target may have vanished since the menu was built.
        if (!Directory.Exists(_lastTargetDirectory))

        {

            return;

        }



        try

        {

            // Shell execution lets the operating system open the directory in its file browser;
            // failures become a warning instead of an exception.
            _ = Process.Start(new ProcessStartInfo

            {

                FileName = _lastTargetDirectory,

                UseShellExecute = true

            });

        }

        catch (Exception exception)

        {

            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not open restored target folder: " + exception.Message);

        }

    }



    private void Fail(string message)

    {

        // Clears the result fields but keeps the directory fields, so the inputs stay available
        // for a retry; the error is also raised as a runtime message.
        _lastSuccess = false;

        _lastRestoredDocumentPath = string.Empty;

        _lastProjectRootDirectory = string.Empty;

        _lastProjectManifestPath = string.Empty;

        _lastReport = message;

        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);

    }

    private string BuildGuide()
    {
        // Configured requires both trimmed directories to be non-blank.
        var configured = !string.IsNullOrWhiteSpace(_lastSnapshotDirectory) && !string.IsNullOrWhiteSpace(_lastTargetDirectory);
        // Seven language variants are passed, each with its status sentence chosen in the order
        // running, success, configured, unconfigured, which differs from Message, where blank
        // inputs outrank success.
        return DaltaLorGuidance.Text(
            "ICH BIN DEIN ZEITREISE-ASSISTENT! Gib mir ein vollständiges GL File Backup und ich prüfe zuerst, ob noch alles heil und unverändert ist. Danach kopiere ich den ganzen damaligen Arbeitsstand in einen brandneuen Zielordner. Dort öffnest du das wiederhergestellte Grasshopper-File und arbeitest unabhängig weiter – als hättest du eine sichere Abzweigung in deiner Projektzeitlinie genommen.\n\nWARUM EIN NEUER ORDNER: Ich überschreibe absichtlich weder ein bestehendes Projekt noch dein gerade geöffnetes File. Dadurch bleibt das Original sicher und du entscheidest selbst, mit welcher Version du weiterarbeitest.\n\nGERADE JETZT: " + (_restoreScheduled ? "Die Wiederherstellung läuft." : _lastSuccess ? "Das letzte Backup wurde erfolgreich geprüft und in den neuen Arbeitsordner kopiert." : configured ? "Backup- und Zielordner sind eingetragen; ich bin bereit." : "Ich brauche noch den Backup-Ordner und einen neuen Zielpfad.") + "\n\nALS NÄCHSTES: Wähle den Backup-Ordner, der snapshot_manifest.json enthält. Gib als Ziel einen Pfad an, der noch nicht existiert, drücke Restore und öffne danach das wiederhergestellte .gh/.ghx-File im neuen Ordner.",
            "MY JOB: I take a complete GL File Backup, verify that every saved file is still intact, and copy the entire working state into a new target folder. You can open the restored Grasshopper file there and continue working independently.\n\nWHY A NEW FOLDER: I deliberately overwrite neither an existing project nor the file currently open. The original remains safe and you decide which version to continue with.\n\nRIGHT NOW: " + (_restoreScheduled ? "The restore is running." : _lastSuccess ? "The latest backup was verified and copied into its new working folder." : configured ? "Backup and target folders are configured; I am ready." : "I still need the backup folder and a new target path.") + "\n\nNEXT: Select the backup folder containing snapshot_manifest.json. Enter a target path that does not exist, press Restore, then open the restored .gh/.ghx file from the new folder.",
            "MINI UFGAB: Ich prüefe es vollständigs GL File Backup und kopiere de ganze Arbeitsstand i en neue Zielordner. Det chasch s'wiederhergstellt Grasshopper-File ufmache und unabhängig wiiterschaffe.\n\nWARUM EN NEUE ORDNER: Ich überschriibe weder es bestehends Projekt no dis offne File. S'Original bliibt sicher.\n\nIM MOMÄNT: " + (_restoreScheduled ? "D'Wiederherstellig lauft." : _lastSuccess ? "S'Backup isch erfolgreich i neue Arbeitsordner kopiert." : configured ? "Backup und Ziel sind parat." : "Backup-Ordner und neue Zielpfad fehled no.") + "\n\nALS NÄCHSTS: Backup wähle, en no nöd existierende Zielpfad iiträge, Restore drücke und s'GH-File det ufmache.",
            "MEI AUFGAB: I prüf a vollständigs GL File Backup und kopier den ganzen Arbeitsstand in an neuen Zielordner. Dort kannst die wiederhergestellte Grasshopper-Datei öffnen und unabhängig weiterarbeiten.\n\nWARUM A NEUER ORDNER: I überschreib weder a bestehendes Projekt noch dei offene Datei. S'Original bleibt sicher.\n\nGRAD EBEN: " + (_restoreScheduled ? "D'Wiederherstellung laaft." : _lastSuccess ? "S'Backup is erfolgreich in den neuen Arbeitsordner kopiert." : configured ? "Backup und Ziel san bereit." : "Backup-Ordner und neuer Zielpfad fehlen no.") + "\n\nOIS NÄCHSTS: Backup wählen, an no ned vorhandenen Zielpfad eingeben, Restore drücken und d'GH-Datei dort öffnen.",
            "我的任务：我会检查完整的 GL File Backup 是否保持完好，然后把整个工作状态复制到一个新的目标文件夹。你可以从那里打开恢复后的 Grasshopper 文件，并作为独立版本继续工作。\n\n为什么使用新文件夹：我不会覆盖现有项目，也不会替换当前打开的文件。原始版本保持安全，由你决定继续使用哪个版本。\n\n当前状态：" + (_restoreScheduled ? "正在恢复。" : _lastSuccess ? "备份已验证并复制到新的工作目录。" : configured ? "备份和目标目录已设置，可以开始。" : "还需要备份目录和新的目标路径。") + "\n\n下一步：选择包含 snapshot_manifest.json 的备份目录，输入一个尚不存在的目标路径，按 Restore，然后从新目录打开恢复后的 .gh/.ghx 文件。",
            "私の役割：完全な GL File Backup が壊れていないか確認し、作業状態全体を新しい保存先フォルダへコピーします。復元した Grasshopper ファイルをそこで開き、独立した版として作業を続けられます。\n\n新しいフォルダを使う理由：既存のプロジェクトや現在開いているファイルは上書きしません。元の版を安全に保ち、どの版で続けるかを自分で選べます。\n\n現在：" + (_restoreScheduled ? "復元中です。" : _lastSuccess ? "バックアップを検証し、新しい作業フォルダへコピーしました。" : configured ? "バックアップと保存先を設定済みです。" : "バックアップフォルダと新しい保存先が必要です。") + "\n\n次の操作：snapshot_manifest.json を含むバックアップフォルダを選び、まだ存在しない保存先を入力して Restore を押し、新しいフォルダ内の .gh/.ghx ファイルを開いてください。",
            "IK BÜN DIEN TIEDREIS-HELPER! Giff mi en komplett GL File Backup. Ik prööv eerst, wat allens heel is, un kopieer den olen Arbeitsstand in en splinterniegen Zielordner. Dor kannst du de wedderherstellte Grasshopper-Datei opmaken un alleen wiederarbeiten.\n\nWARUM NIEG: Ik överschrieven keen Projekt un keen apen Datei. Dat Original blifft seker.\n\nNU JÜST: " + (_restoreScheduled ? "Dat Wedderherstellen löppt." : _lastSuccess ? "Dat Backup is in den niegen Arbeitsordner kopieert." : configured ? "Backup un Ziel sünd praat." : "Backup-Ordner un niegen Zielpadd fehlt noch.") + "\n\nDENN: Backup wählen, en noch nich vörhannen Zielpadd ingeven, Restore drücken un de GH-Datei dor opmaken.");
    }

}
