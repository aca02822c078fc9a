/*
 * Keeps a global all_sliders.md text view of the canvas controls in step with the document and
 * reports its state on five outputs. When the component is added, a scheduled solution clears
 * older companion objects, queues creation of the file view and ensures a guidance panel. Each
 * solve counts the supported controls, resolves the file path from the layout and checks whether
 * the file exists. If it is missing, creation is queued through ScheduleViewCreation, whose
 * callback writes the results into the shared fields and then expires the component. The next
 * solve publishes those field values.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using DaltaLor.Core;

namespace DaltaLor;

public sealed class DaltaLorAllSlidersComponent : GH_Component
{
    /// <summary>
    /// True from the moment a creation callback is queued until that callback starts. It stops a
    /// second callback from being queued, and while it is set the canvas message reads "Creating
    /// view".
    /// </summary>
    private bool _creationScheduled;
    /// <summary>Set by a failed creation callback and cleared by the solve that it expires.</summary>
    private bool _creationFailed;
    /// <summary>
    /// These three fields keep their values between solves, because the scheduled callback writes
    /// them and the following SolveInstance reads them back for the outputs.
    /// </summary>
    private bool _lastSuccess;
    private string _lastPath = string.Empty;
    private string _lastReport = "Save the Grasshopper document to create all_sliders.md.";

    public DaltaLorAllSlidersComponent()
        : base("DaltaLor All Sliders", "GL All Sliders",
            "Input-free global Slider Family file view. Use GL Slider Backup for Sync, Stream, Save and Restore.",
            "DaltaLor", "Project")
    {
    }

    /// <summary>
    /// The fixed GUID identifies this component type in saved Grasshopper files, so changing it
    /// would stop existing documents from finding the component.
    /// </summary>
    public override Guid ComponentGuid => new("4D5ECBA6-74D3-4329-B8D7-2B156506B263");
    protected override Bitmap Icon => DaltaLorIcons.AllSliders;
    /// <summary>
    /// Hidden exposure keeps the component out of the toolbar tabs, although saved documents can
    /// still contain it.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // The work is deferred to a scheduled solution rather than done in the add event. The
        // cleanup runs before creation is queued.
        document.ScheduleSolution(1, scheduledDocument =>
        {
            RemoveLegacyCompanionUi(scheduledDocument);
            ScheduleViewCreation(scheduledDocument);
            DaltaLorGuidance.EnsurePanel(this, scheduledDocument, 4,
                "DaltaLor Erklärung & Status", 0, 1, 360f, 160f);
        });
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // The panel is removed while the component is still attached, before the base removal
        // runs.
        DaltaLorGuidance.RemovePanel(this, document);
        base.RemovedFromDocument(document);
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBooleanParameter("Ready", "Ready", "True when all_sliders.md exists.", GH_ParamAccess.item);
        pManager.AddTextParameter("File", "File", "Global all_sliders.md path.", GH_ParamAccess.item);
        pManager.AddTextParameter("Status", "Status", "Current file-view status.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Controls", "Controls", "Current supported controls on the Canvas.", GH_ParamAccess.item);
        pManager.AddTextParameter("Explanation & Status", "Guide",
            "What this component does, its current state and the next useful action.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess dataAccess)
    {
        var document = OnPingDocument();
        // Without a document the count is 0, but the layout lookup below still runs.
        var controls = document is null
            ? 0
            : SliderFamilyCanvasService.ScanControls(document, AgentParameterScope.AllControls).Count;
        if (SliderFamilyCanvasService.TryGetLayout(document, out var layout))
        {
            _lastPath = SliderFamilyStore.BuildAllSlidersFilePath(layout);
            _lastSuccess = File.Exists(_lastPath);
            // After a failure, the callback's error text is kept for one solve instead of being
            // replaced by the "Creating" message.
            _lastReport = _lastSuccess
                ? "Global file view is ready. Use GL Slider Backup for all state actions."
                : _creationFailed ? _lastReport : "Creating global file view from the current Canvas.";
            // Creation is deferred through ScheduleSolution rather than done inside SolveInstance,
            // so the canvas is not changed while a solution is running. The solve that a failed
            // creation expires keeps that outcome and schedules nothing, so a failure does not
            // repeat in a loop; a later solve tries again.
            if (!_lastSuccess && document is not null && !_creationFailed)
            {
                ScheduleViewCreation(document);
            }
            _creationFailed = false;
        }
        else
        {
            _lastSuccess = false;
            _lastPath = string.Empty;
            _lastReport = "Save the Grasshopper document to create all_sliders.md.";
        }

        dataAccess.SetData(0, _lastSuccess);
        dataAccess.SetData(1, _lastPath);
        dataAccess.SetData(2, _lastReport);
        dataAccess.SetData(3, controls);
        dataAccess.SetData(4, BuildGuide(controls));
        // For example, with 12 controls and no creation pending, the message reads "12 controls".
        Message = _creationScheduled ? "Creating view" : $"{controls} controls";
    }

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    /// <summary>
    /// The status line depends only on _lastSuccess. An unsaved document and a failed creation
    /// therefore both give the "save first" text. The first two language variants use the prepared
    /// statusDe and statusEn sentences, and the later variants build a shorter status inline.
    /// DaltaLorGuidance.Text receives all seven variants.
    /// </summary>
    private string BuildGuide(int controlCount)
    {
        string statusDe = _lastSuccess
            ? $"Ich habe {controlCount} unterstützte Bedienelemente gefunden und ihre gemeinsame Textdatei ist bereit."
            : "Speichere zuerst dein Grasshopper-File; danach kann ich die gemeinsame Textdatei anlegen.";
        string statusEn = _lastSuccess
            ? $"I found {controlCount} supported controls and their shared text file is ready."
            : "Save your Grasshopper file first; then I can create the shared text file.";

        return DaltaLorGuidance.Text(
            "HALLO DU! Ich bin der Dolmetscher zwischen deinem Grasshopper-Canvas und der Agentenwelt. Sobald ich hier liege, kenne ich alle unterstützten Slider, Toggles, Value Lists und – wenn du es im GL Project erlaubst – Panels. Beim Synchronisieren bekommt der ganze Canvas automatisch sein textliches Spiegelbild in all_sliders.md.\n\nMEIN BESTER TRICK: Du schiebst weiterhin visuell an deinen Reglern. Dein Agent liest und verändert dieselben Werte bequem als Text. Und weil die Reise in beide Richtungen funktioniert, treffen sich Mensch und KI immer wieder am gleichen Entwurf.\n\nUND NOCH BESSER: Eine Station kann einen ihrer Inputs mit projectSource direkt an einen Wert in meiner all_sliders.md binden. Der Slider darf zentral irgendwo auf dem Canvas liegen; mehrere Stationen können ihn lesen, ohne eigene Kopien zu erzeugen. Die stabile Control-ID ist dafür sicherer als nur der sichtbare Name.\n\nGERADE JETZT: " + statusDe + "\n\nALS NÄCHSTES: Die eigentlichen Aktionen startest du bei GL Slider Backup: Canvaswerte in die Textdateien schreiben, Textänderungen zurückholen oder einen gefallenden Wertestand sichern.",
            "MY JOB: When I am on your Canvas, I collect every supported slider, toggle, value list and – when enabled in GL Project – panel. During synchronization their values are mirrored into all_sliders.md.\n\nWHY THIS HELPS: You keep working visually in Grasshopper while your agent can read and edit the same values as clear text. Human and agent can work on the same design.\n\nEVEN BETTER: A Station projectSource input can bind directly to one value in all_sliders.md. A central control may live anywhere on the Canvas and feed several Stations without duplicate sliders. Stable control IDs are safer than names alone.\n\nRIGHT NOW: " + statusEn + "\n\nNEXT: Use GL Slider Backup to write Canvas values to the text files, bring text edits back, or save a design state you like.",
            "MINI UFGAB: Wenn ich uf dim Canvas bi, sammle ich alli unterstützte Slider, Toggles, Value Lists und – wenn du's im GL Project erlaubsch – Panels. Biim Synchronisiere werde d'Wärt i all_sliders.md gspieglet.\n\nWARUM DAS GUET ISCH: Du schaffsch wiiter visuell im Grasshopper, und din Agent cha die gliiche Wärt als Text läse und ändere. So schaffed Mensch und Agent am gliiche Entwurf.\n\nIM MOMÄNT: " + (_lastSuccess ? $"{controlCount} Bedienelement sind parat." : "Speicher zerscht dis Grasshopper-File.") + "\n\nALS NÄCHSTS: D'Aktione machsch bim GL Slider Backup.",
            "MEI AUFGAB: Wenn i auf deim Canvas lieg, sammel i olle unterstützten Slider, Toggles, Value Lists und – wenn's im GL Project erlaubt is – Panels. Beim Synchronisieren landen de Werte in all_sliders.md.\n\nWARUM DES GUAD IS: Du arbeitst weiter visuell in Grasshopper, und dei Agent kann dieselben Werte als Text lesen und ändern.\n\nGRAD EBEN: " + (_lastSuccess ? $"{controlCount} Bedienelemente san bereit." : "Speicher zerscht dei Grasshopper-Datei.") + "\n\nOIS NÄCHSTS: Die Aktionen startest beim GL Slider Backup.",
            "我的任务：当我放在画布上时，我会收集所有支持的滑块、开关、值列表，以及在 GL Project 中启用的面板。同步时，这些数值会镜像到 all_sliders.md。\n\n这样做的意义：你可以继续在 Grasshopper 中进行可视化操作，而智能代理可以通过文本读取和修改相同的数值。\n\n当前状态：" + (_lastSuccess ? $"已找到 {controlCount} 个控件，文本文件已准备好。" : "请先保存 Grasshopper 文件。") + "\n\n下一步：请使用 GL Slider Backup 执行同步、回传或保存设计状态。",
            "私の役割：Canvas 上に置くと、対応するスライダー、トグル、Value List、そして GL Project で許可された Panel を集めます。同期時に、それらの値を all_sliders.md に反映します。\n\n役立つ理由：あなたは Grasshopper で視覚的に作業を続け、エージェントは同じ値をテキストとして読み書きできます。\n\n現在：" + (_lastSuccess ? $"{controlCount} 個のコントロールとテキストファイルの準備ができています。" : "まず Grasshopper ファイルを保存してください。") + "\n\n次の操作：同期、書き戻し、設計状態の保存は GL Slider Backup で行います。",
            "MOIN! Ik bün de Dolmetscher twischen dien Grasshopper-Canvas un de Agentenwelt. Wenn ik hier ligg, kenn ik de Slider, Toggles, Value Lists un erlaubte Panels. Bi't Synkroniseren kriggt de Canvas sien Spegelbild in all_sliders.md.\n\nMIEN BESTE TRICK: Du schuuvst wieder an de Regler, dien Agent leest un ännert de sülven Weerten as Text. Dat geiht in beide Richtungen.\n\nNU JÜST: " + (_lastSuccess ? $"{controlCount} Bedenelement sünd praat." : "Spieker eerst dien Grasshopper-Datei.") + "\n\nDENN: För Synkroniseren un Backup bruukst du GL Slider Backup.");
    }

    private void ScheduleViewCreation(GH_Document document)
    {
        // Without a layout nothing is queued, and the flag stays clear so a later call can try
        // again.
        if (_creationScheduled || !SliderFamilyCanvasService.TryGetLayout(document, out _))
        {
            return;
        }

        _creationScheduled = true;
        document.ScheduleSolution(1, scheduledDocument =>
        {
            // The flag is cleared first, so a solve triggered from inside this callback may queue
            // another creation.
            _creationScheduled = false;
            try
            {
                // The layout is looked up again because the document may have changed since the
                // creation was queued. Returning here leaves the try block, so _creationFailed is
                // not updated and the component is not expired.
                if (!SliderFamilyCanvasService.TryGetLayout(scheduledDocument, out var currentLayout))
                {
                    return;
                }

                SliderFamilyCanvasService.EnsureAllView(scheduledDocument, currentLayout, AgentParameterScope.AllControls);
                _lastPath = SliderFamilyStore.BuildAllSlidersFilePath(currentLayout);
                // Success means the file exists after EnsureAllView, not that the call completed.
                _lastSuccess = File.Exists(_lastPath);
                _lastReport = _lastSuccess
                    ? "Global file view created from the current Canvas."
                    : "Global file view could not be created.";
            }
            catch (Exception exception)
            {
                _lastSuccess = false;
                // The exception message goes both to the Status output and to an error runtime
                // message on the component.
                _lastReport = "All Sliders view failed: " + exception.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _lastReport);
            }
            // This flag lets the next solve keep the failure report and skip rescheduling. That
            // solve then clears the flag, so a later solve tries again.
            _creationFailed = !_lastSuccess;
            // Passing false marks the component expired without starting a new solution from here.
            // The recompute comes from the scheduled solution this callback belongs to.
            ExpireSolution(false);
        });
    }

    private void RemoveLegacyCompanionUi(GH_Document document)
    {
        // Only objects tagged with this instance's GUID match, so companions that belong to other
        // instances are left alone. A null description counts as empty and never matches.
        var uiPrefix = "DaltaLor all-sliders-ui:" + InstanceGuid.ToString("D") + ":";
        var backupPrefix = "DaltaLor all-sliders-backup:" + InstanceGuid.ToString("D");
        var objects = document.Objects
            .Where(obj =>
            {
                var description = obj.Description ?? string.Empty;
                return description.StartsWith(uiPrefix, StringComparison.Ordinal)
                    || description.StartsWith(backupPrefix, StringComparison.Ordinal);
            })
            .ToArray();
        foreach (var obj in objects)
        {
            document.RemoveObject(obj, false);
        }
    }
}
