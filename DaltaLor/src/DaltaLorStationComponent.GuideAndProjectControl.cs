/*
 * Builds the on-canvas guide text for a Station and carries the project-control side of the
 * component: status reporting, reload, input-default sync, variant naming, readable-name handling,
 * station-folder reconciliation and the station log. Every method reads shared component state
 * rather than taking it as parameters: _station and _compiledStation decide which guide is shown
 * and whether a status counts as loaded, _layout decides whether anything file-based can happen at
 * all, and _loadError, _lastReportMessages and _schemaWarnings carry diagnostics between loading,
 * solving and these helpers. Guide text is assembled per language and handed to
 * DaltaLorGuidance.Text as parallel arguments in a fixed order, so each call must keep its
 * variants aligned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Grasshopper;
using Grasshopper.Kernel;
using DaltaLor.Core;
using DaltaLor.Runtime;
using Rhino;

namespace DaltaLor;

public partial class DaltaLorStationComponent : GH_Component, IGH_VariableParameterComponent, IDaltaLorAttachedLayoutProfile, IDaltaLorDeferredCanvasPlacement, IDaltaLorWorkflowBundleStation
{
    /// <summary>
    /// Picks one of three guide shapes by state and definition: a save-first notice when the state
    /// is needs_save, a definition summary when a named, compiled, non-default definition is
    /// loaded, and otherwise the general onboarding guide for the current state, whose first
    /// paragraph is swapped for a named greeting when the definition has a name.
    /// </summary>
    private string BuildStationGuide(StationDevelopmentStatus status)
    {
        // Renders at most the first 12 ports, one per line, as "- Name (Type/Access)" plus ":
        // description" when a description is present; for example Width, Number, Item and " Panel
        // width " gives "- Width (Number/Item): Panel width". An empty sequence yields a single
        // "none" line in the requested language, so the caller never embeds an empty section.
        static string DescribePorts(IEnumerable<StationParameterDefinition> parameters, bool german)
        {
            var lines = parameters
                .Take(12)
                .Select(parameter => $"- {parameter.Name} ({parameter.Type}/{parameter.Access})"
                    + (string.IsNullOrWhiteSpace(parameter.Description) ? "" : ": " + parameter.Description.Trim()))
                .ToArray();
            // The joined lines use "\n" only, matching the line breaks used everywhere else in the
            // guide strings.
            return lines.Length == 0 ? (german ? "- Keine" : "- None") : string.Join("\n", lines);
        }

        // This check runs before any definition is inspected, so an unsaved document always gets
        // the short save notice, even when a named and compiled definition is already present.
        if (status.State == "needs_save")
        {
            // Two-argument form of DaltaLorGuidance.Text: German first, English second, the same
            // order used by the definition summary and the greeting below.
            return DaltaLorGuidance.Text(
                "Zuerst die Grasshopper-Datei speichern (Strg+S).\n\nDie Station wartet auf ihren Projektpfad. Deshalb sind noch keine Geometrie-Inputs vorhanden. Nach dem Speichern werden die Standard-Station, ihre Inputs, Regler und Panels automatisch erstellt. Kein manuelles Recompute nötig.\n\nStatus: needs_save",
                "Save the Grasshopper file first (Ctrl+S).\n\nThis Station is waiting for its project path, so geometry inputs do not exist yet. Saving automatically initializes the default Station, inputs, controls and panels. No manual recompute required.\n\nStatus: needs_save");
        }

        // State-specific "what to do now" sentence for the German variant; any state not listed,
        // including a fully working one, falls to the default arm describing the ready Station.
        string de = status.State switch
        {
            "needs_save" => "Speichere zuerst dein Grasshopper-File. Im gleichen Projektordner legt DaltaLor danach für mich einen eigenen Bereich mit Vision, Schnittstelle und Code an.",
            "needs_name" => "Gib mir zuerst einen verständlichen Namen, der meine geplante Rolle beschreibt – zum Beispiel Fassadenraster, Variantenfilter oder Geometrieprüfung. So wissen Mensch und Agent immer, welche Aufgabe zu mir gehört.",
            "needs_vision" => "Erzähle deinem Agenten in normaler Alltagssprache, was ich für dich tun soll. Ihr könnt zuerst gemeinsam eine klare Vision formulieren und sie als vision.md in meinem Stationsordner speichern. Der effektive Code kommt bewusst erst danach.",
            "needs_interface" => "Meine Vision ist vorhanden. Bitte deinen Agenten jetzt, daraus verständliche Inputs und Outputs zu definieren. Diese Anschlüsse erscheinen anschließend direkt an meiner Grasshopper-Komponente; der endgültige Code folgt erst nach der Verkabelung.",
            "ready_for_wiring" => "Mein Interface ist sichtbar. Verbinde die Inputs und Outputs jetzt auf dem Canvas.",
            "ready_for_code" => "Meine Anschlüsse sind verkabelt. Bitte deinen Agenten jetzt, den eigentlichen Code passend zur Vision und zu den sichtbaren Inputs und Outputs zu schreiben.",
            "reload_pending" => "station.md wurde geändert. Lade mich über GL Project oder per Rechtsklick neu.",
            "compile_error" => "Die neue Definition konnte nicht geladen oder kompiliert werden. Öffne station.md bzw. mein Log; eine letzte funktionierende Version bleibt wenn möglich aktiv.",
            "runtime_error" => "Der geladene Code ist bei der Ausführung fehlgeschlagen. Prüfe Inputs, Fehlermeldung und Stationslog.",
            _ => "Ich bin bereit und führe meine Aufgabe aus. Du kannst mich verwenden, meine Vision weiterentwickeln oder im Kontextmenü zwischen synchroner und lokaler asynchroner Ausführung wählen."
        };
        // English counterpart of the switch above; its arms must stay in step with the German ones
        // so both guide variants describe the same state.
        string en = status.State switch
        {
            "needs_save" => "Save the Grasshopper file first so my stable project and Station folders can be created.",
            "needs_name" => "First give me a readable name that describes my intended role – for example Facade Grid, Variant Filter or Geometry Check. Humans and agents will then know which task belongs to me.",
            "needs_vision" => "Tell your agent in everyday language what I should do for you. You can first develop a clear vision together and save it as vision.md in my Station folder. The actual code deliberately comes later.",
            "needs_interface" => "My vision exists. Ask your agent to turn it into understandable inputs and outputs. Those connectors will appear directly on my Grasshopper component; final code comes after wiring.",
            "ready_for_wiring" => "My interface is visible. Connect the inputs and outputs on the Canvas now.",
            "ready_for_code" => "My connectors are wired. Ask your agent to write the actual code from the vision and the visible inputs and outputs.",
            "reload_pending" => "station.md changed. Reload me through GL Project or the context menu.",
            "compile_error" => "The new definition could not be loaded or compiled. Open station.md or my log; the last working version remains active when possible.",
            "runtime_error" => "The loaded code failed during execution. Check the inputs, error message and Station log.",
            _ => "I am ready and performing my task. Use me, refine my vision, or choose synchronous versus local asynchronous execution from the context menu."
        };
        // The summary guide needs all four conditions: a definition exists, it has a non-blank
        // name, it is not the default sphere implementation, and a compiled station is present. If
        // any fails, control continues to the onboarding guide.
        var definition = _station?.Definition;
        if (definition is not null
            && !string.IsNullOrWhiteSpace(definition.Name)
            && !IsDefaultSphereImplementation()
            && _compiledStation is not null)
        {
            // With no description, a generic sentence built from the trimmed name is used, so the
            // "what this Station does" section is never empty.
            var deDescription = string.IsNullOrWhiteSpace(definition.Description)
                ? "Diese Station erzeugt oder verarbeitet «" + definition.Name.Trim() + "» anhand ihrer aktiven Definition."
                : definition.Description.Trim();
            var enDescription = string.IsNullOrWhiteSpace(definition.Description)
                ? "This Station creates or processes '" + definition.Name.Trim() + "' from its active definition."
                : definition.Description.Trim();
            // Inputs and outputs are each rendered twice because DescribePorts only localizes its
            // empty-list line; the port lines themselves are identical in both languages.
            var deInputs = DescribePorts(definition.Inputs, true);
            var deOutputs = DescribePorts(definition.Outputs, true);
            var enInputs = DescribePorts(definition.Inputs, false);
            var enOutputs = DescribePorts(definition.Outputs, false);
            // Takes the first eight non-blank messages from the last report; the same list feeds
            // both the German and the English summary, trimmed and prefixed with "- ".
            var deNotes = _lastReportMessages.Where(message => !string.IsNullOrWhiteSpace(message)).Take(8).ToArray();
            var deSummary = deNotes.Length == 0
                ? "- Die aktive station.md definiert die Geometrie- und Datenlogik."
                : string.Join("\n", deNotes.Select(message => "- " + message.Trim()));
            // When no report messages exist, a fixed line pointing at station.md stands in, so the
            // section always has at least one entry.
            var enSummary = deNotes.Length == 0
                ? "- The active station.md defines the geometry and data logic."
                : string.Join("\n", deNotes.Select(message => "- " + message.Trim()));

            // Markdown-style headings separate name, description, inputs, logic notes, results and
            // status; the shared-controls section is appended only when HasProjectInputBindings is
            // true, telling the user to refresh canvas and sliders after a change.
            return DaltaLorGuidance.Text(
                $"# {definition.Name.Trim()}\n\n" +
                $"## Was diese Station macht\n{deDescription}\n\n" +
                $"## Eingaben\n{deInputs}\n\n" +
                $"## Logik und Hinweise\n{deSummary}\n\n" +
                $"## Ergebnisse\n{deOutputs}\n\n" +
                $"## Status\nAktive Definition geladen. Die letzte Berechnung und ihre Diagnose bleiben technisch im Projekt belegt." +
                (HasProjectInputBindings ? "\n\n## Gemeinsame Regler\nZentrale Slider steuern diese Station. Nach einer Änderung bei GL Agent Start «Refresh Canvas + Sliders» drücken." : string.Empty),
                $"# {definition.Name.Trim()}\n\n" +
                $"## What this Station does\n{enDescription}\n\n" +
                $"## Inputs\n{enInputs}\n\n" +
                $"## Logic and notes\n{enSummary}\n\n" +
                $"## Results\n{enOutputs}\n\n" +
                $"## Status\nActive definition loaded. The last computation and its diagnostics remain technically evidenced in the project." +
                (HasProjectInputBindings ? "\n\n## Shared controls\nCentral sliders drive this Station. After a change, press 'Refresh Canvas + Sliders' on GL Agent Start." : string.Empty));
        }

        // The remaining variants repeat the same state mapping in four further languages; each
        // switch has the same arms, and the default arm covers every unlisted state.
        string swissGerman = status.State switch
        {
            "needs_save" => "Speicher zerscht dis Grasshopper-File. Nachher legt DaltaLor im gliiche Projektordner min eigene Bereich für Vision, Aschlüss und Code aa.",
            "needs_name" => "Gib mer zerscht en verständliche Name für mini Rolle – zum Biispiel Fassaderaster, Variantefilter oder Geometrieprüefig.",
            "needs_vision" => "Verzell dim Agent i normaler Alltagssproch, was ich für dich söll mache. Formuliered zerscht mini Vision und speichered sie als vision.md; de effektiv Code chunnt bewusst spöter.",
            "needs_interface" => "Mini Vision isch parat. Jetzt söll din Agent verständlich Inputs und Outputs definiere, wo nachher direkt a mir sichtbar sind.",
            "ready_for_wiring" => "Mini Aschlüss sind sichtbar. Verbind sie jetzt uf em Canvas.",
            "ready_for_code" => "Mini Aschlüss sind verkablet. Jetzt cha din Agent de Code passend zur Vision schribe.",
            "reload_pending" => "Mini station.md isch gänderet worde. Lad mi über GL Project oder per Rächtsklick neu.",
            "compile_error" => "D'neui Version het nöd chönne glade oder kompiliert werde. Lueg i station.md oder is Log; wenn möglich lauft die letschti gueti Version wiiter.",
            "runtime_error" => "De gladen Code het bim Uusfüehre en Fähler gha. Prüef Inputs, Fählertext und Stationslog.",
            _ => "Ich bi parat und mach mini Ufgab. Du chasch mini Vision wiiterentwickle oder d'Uusfüehrig im Kontextmenü wähle."
        };
        string bavarian = status.State switch
        {
            "needs_save" => "Speicher zerscht dei Grasshopper-Datei. Danach legt DaltaLor im selben Projektordner meinen Bereich für Vision, Anschlüsse und Code an.",
            "needs_name" => "Gib ma zerscht an verständlichen Namen für mei Rolle – zum Beispiel Fassadenraster, Variantenfilter oder Geometrieprüfung.",
            "needs_vision" => "Erzähl deim Agent in normaler Alltagssprache, was i für di tun soll. Formuliert zerscht mei Vision und speichert's als vision.md; der echte Code kimmt bewusst später.",
            "needs_interface" => "Mei Vision is da. Jetzt soll dei Agent verständliche Inputs und Outputs definieren, die direkt an mir sichtbar werden.",
            "ready_for_wiring" => "Meine Anschlüsse san sichtbar. Verbind's jetzt aufm Canvas.",
            "ready_for_code" => "Meine Anschlüsse san verkabelt. Jetzt kann dei Agent den Code passend zur Vision schreiben.",
            "reload_pending" => "Mei station.md is geändert. Lad mi über GL Project oder per Rechtsklick neu.",
            "compile_error" => "Die neue Version hat ned geladen oder kompiliert werden können. Schau in station.md oder ins Log; wenn möglich laaft die letzte guade Version weiter.",
            "runtime_error" => "Der geladene Code is bei der Ausführung auf an Fehler glaufen. Prüf Inputs, Fehlermeldung und Stationslog.",
            _ => "I bin bereit und mach mei Aufgab. Du kannst mei Vision weiterentwickeln oder die Ausführung im Kontextmenü wählen."
        };
        string chinese = status.State switch
        {
            "needs_save" => "请先保存 Grasshopper 文件。之后 DaltaLor 会在同一项目目录中为我建立包含 Vision、接口和代码的独立区域。",
            "needs_name" => "请先给我一个能说明用途的名称，例如“立面网格”“方案过滤”或“几何检查”。这样人和智能代理都知道我的职责。",
            "needs_vision" => "请用日常语言告诉智能代理你希望我完成什么。可以先一起整理清楚的 Vision，并保存为我目录中的 vision.md；实际代码有意放在后面完成。",
            "needs_interface" => "Vision 已经存在。现在请让智能代理把它转换为清楚的输入和输出；这些接口会直接出现在我的 Grasshopper 组件上。",
            "ready_for_wiring" => "接口已经显示。请在画布上连接输入和输出。",
            "ready_for_code" => "接口已经连接。现在请让智能代理根据 Vision 和可见接口编写实际代码。",
            "reload_pending" => "station.md 已更改。请通过 GL Project 或右键菜单重新载入。",
            "compile_error" => "新版本无法载入或编译。请检查 station.md 或日志；如果可能，最后一个可用版本会继续运行。",
            "runtime_error" => "代码在运行时出错。请检查输入、错误信息和 Station 日志。",
            _ => "我已经准备好并正在执行任务。你可以继续使用我、完善 Vision，或在右键菜单中选择同步或本地异步执行。"
        };
        string japanese = status.State switch
        {
            "needs_save" => "まず Grasshopper ファイルを保存してください。同じプロジェクトフォルダ内に、Vision、接続、コードを持つ私専用の領域が作られます。",
            "needs_name" => "まず役割が分かる名前を付けてください。例：ファサード格子、案のフィルター、形状チェック。人とエージェントの両方が私の担当を理解できます。",
            "needs_vision" => "私に何をしてほしいか、日常の言葉でエージェントに伝えてください。最初に明確な Vision を一緒に作り、私のフォルダの vision.md に保存できます。実際のコードはその後です。",
            "needs_interface" => "Vision は用意できました。エージェントに、分かりやすい入力と出力へ変換するよう頼んでください。接続端子が Grasshopper コンポーネントに表示されます。",
            "ready_for_wiring" => "接続端子が表示されています。Canvas 上で入力と出力を接続してください。",
            "ready_for_code" => "接続が完了しました。Vision と表示された入出力に合わせて、エージェントに実際のコードを書いてもらってください。",
            "reload_pending" => "station.md が変更されています。GL Project または右クリックメニューから Reload してください。",
            "compile_error" => "新しい定義を読み込みまたはコンパイルできませんでした。station.md またはログを確認してください。可能なら直前の動作版を保ちます。",
            "runtime_error" => "読み込まれたコードの実行中にエラーが発生しました。入力、エラー表示、Station ログを確認してください。",
            _ => "準備ができ、役割を実行しています。使用を続ける、Vision を改善する、または右クリックメニューで同期／ローカル非同期実行を選べます。"
        };
        string lowGerman = status.State switch
        {
            "needs_save" => "Spieker eerst dien Grasshopper-Datei. Denn krieg ik blangenan mien egen Tohuus för Vision, Anschlüsse un Code.",
            "needs_name" => "Giff mi eerst en Namen, de seggt, wat ik warrn schall – ton Bispeel Fassadenraster, Variantenfilter oder Geometrieprööv.",
            "needs_vision" => "Vertell dien KI-Agent mit normale Wöör, wat ik doon schall. Ji köönt eerst mien Vision as vision.md fastschrieven; de echte Code kummt later.",
            "needs_interface" => "Mien Vision is dor. Nu schall dien Agent dor verstahnbor Inputs un Outputs ut maken.",
            "ready_for_wiring" => "Mien Anschlüsse sünd sichtbor. Verbind se nu op den Canvas.",
            "ready_for_code" => "Mien Anschlüsse sünd verkabelt. Nu kann dien Agent den Code na Vision un Anschlüsse schrieven.",
            "reload_pending" => "Mien station.md hett sik ännert. Laad mi över GL Project oder Rechtsklick nieg.",
            "compile_error" => "De niege Verschoon kunn nich laden oder kompileren. Kiek in station.md oder in't Log; wenn't geiht, löppt de letzte gode Verschoon wieder.",
            "runtime_error" => "De Code is bi't Lopen över en Fehler stolpert. Prööv Inputs, Fehlermellen un Stationslog.",
            _ => "Ik bün fardig un do mien Arbeit. Du kannst mien Vision wieder utboen oder de Utföhren in't Kontextmenü wählen."
        };

        // Seven-argument call to DaltaLorGuidance.Text in the order German, English, Swiss German,
        // Bavarian, Chinese, Japanese, Low German, matching the per-state sentences built above.
        // Every variant ends with the raw status.State string so an agent reading the guide can
        // see the exact machine state.
        var guide = DaltaLorGuidance.Text(
            "HALLO DU! Ich bin eine DaltaLor Station – eine kleine Rolle auf deinem Canvas, die noch fast alles werden kann. Erzähl einfach dem KI-Agenten deiner Wahl, was ich für dich spielen soll: Geometrie erzeugen, Daten prüfen, Varianten filtern, einen Prozess kapseln oder gemeinsam mit vielen meiner Stationsfreunde eine ganze Berechnungskette bilden.\n\n" +
            "Sobald dein Grasshopper-File gespeichert ist, bekomme ich daneben einen eigenen Ordner, in dem ich wohne. Meine station.md ist gleichzeitig Rollenbuch und Maschine: Darin stehen meine Inputs, Outputs und der Code, den ich ausführe. Am elegantesten beginnt ihr bei GL Project Vision mit der Gesamtidee. Daraus leitet ihr meine ausführliche lokale vision.md ab. GL Project Vision fasst sie nicht selbst zusammen und kopiert sie nicht: Du beauftragst deinen Agenten, dort nur eine kurze Projektzusammenfassung mit Link zurück zu meiner Vision zu pflegen. Danach verwandelt ihr Vision und Schnittstellen in funktionierenden Code.\n\n" +
            "MEINE PROJEKTREGEL: Ich darf im ganzen DaltaLor-Projekt lesen, schreibe aber mit den vorgesehenen Plugin-Funktionen nur in meinen eigenen Stationsordner. Ein Input kann über projectSource einen bestehenden Wert aus all_sliders.md oder einer benannten Slider Group lesen. So darf dein zentraler Längen-, Höhen- oder Breitenregler irgendwo auf dem Canvas wohnen, ohne dass neben jeder Station ein zweiter Slider entstehen muss.\n\n" +
            "WAS JETZT ZU TUN IST: " + de + "\n\n" +
            "WO DU MEINE DATEIEN FINDEST: Neben deinem gespeicherten Grasshopper-File liegt der Ordner DaltaLor. Unter active/stations besitzt jede Station ihren eigenen benannten Ordner mit station.md und – sobald angelegt – vision.md.\n\n" +
            "Technischer Zustand für Agenten: " + status.State,

            "HELLO YOU! I am a DaltaLor Station – a small role on your Canvas that can still become almost anything. Tell the AI agent of your choice what I should play for you: create geometry, validate data, filter variants, encapsulate a process, or join my Station friends in a complete computation chain.\n\n" +
            "Once your Grasshopper file is saved, I get my own folder next to it. My station.md is both script and machine: it contains my inputs, outputs and executable code. The elegant workflow begins with the overall idea in GL Project Vision and derives my detailed local vision.md. GL Project Vision neither summarizes nor copies it by itself: you instruct your external agent to maintain only a short project summary there with a link back to my vision. Then you turn vision and interfaces into working code.\n\n" +
            "MY PROJECT RULE: I may read across the DaltaLor project, while supported plugin writes stay inside my own Station folder. A projectSource input can read an existing value from all_sliders.md or a named Slider Group. Central controls can therefore live anywhere on the Canvas without creating a duplicate slider beside every Station.\n\n" +
            "WHAT TO DO NOW: " + en + "\n\n" +
            "WHERE TO FIND MY FILES: Next to your saved Grasshopper file is the DaltaLor folder. Under active/stations, each Station has its own named folder containing station.md and, once created, vision.md.\n\n" +
            "Technical state for agents: " + status.State,

            "SALÜ DU! Ich bi e DaltaLor Station – e chliini Rolle uf dim Canvas, wo no fascht alles cha werde. Verzell em KI-Agent vo diner Wahl, was ich söll spiele: Geometrie brutzle, Date prüefe, Variante sortiere oder mit mine Stationsgspänli e ganzi Berächnigskette bilde.\n\n" +
            "Sobald dis Grasshopper-File gspeicheret isch, bechum ich grad näbedra min eigete Ordner. Mini station.md isch Drehbuech und Maschine zäme: det stönd Inputs, Outputs und de Code. Oder ihr mached's elegant und schribet zerscht e vision.md für mich und mini Gspänli. Du blibsch Regisseur uf em Canvas; din Agent schriibt hinder de Kulisse d'Textdateie.\n\n" +
            "WAS JETZT DRAN ISCH: " + swissGerman + "\n\n" +
            "MINI DATEIE: Näbed dim gspeicherte Grasshopper-File findsch de Ordner DaltaLor. Under active/stations het jedi Station ihre eigete Ordner mit station.md und spöter vision.md.\n\n" +
            "Technische Zustand für Agenten: " + status.State,

            "SERVUS DU! I bin a DaltaLor Station – a kloane Rolle auf deim Canvas, aus der fast ois werden kann. Sag deim KI-Agenten, was i für di spuin soll: Geometrie zammbauen, Daten abklopfen, Varianten aussortieren oder mit meine Stationsspezln a ganze Berechnungskette stemmen.\n\n" +
            "Sobald dei Grasshopper-Datei gespeichert is, kriag i direkt danebn mei eigenes Platzerl. Mei station.md is Drehbuch und Maschin zamm: Inputs, Outputs und da Code stehn da drin. Oder ihr macht's gscheid und schreibt zerscht a vision.md für mi und meine Spezln. Du bleibst da Regisseur am Canvas; dei Agent werkelt hinter da Bühnen an de Textdateien.\n\n" +
            "WAS JETZT DRAN IS: " + bavarian + "\n\n" +
            "MEINE DATEIEN: Neben deiner gespeicherten Grasshopper-Datei liegt der Ordner DaltaLor. Unter active/stations hat jede Station ihren eigenen Ordner mit station.md und später vision.md.\n\n" +
            "Technischer Zustand für Agenten: " + status.State,

            "我是：一个可编程的 DaltaLor Station。我可以生成几何、检查数据、封装流程，也可以成为大型计算链中的一个环节。我的接口和逻辑以文本描述，因此你可以在 Grasshopper 中进行可视化工作，而智能代理可以通过文件理解并继续开发同一个 Station。\n\n" +
            "现在要做什么：" + chinese + "\n\n" +
            "文件位置：在已保存的 Grasshopper 文件旁边有 DaltaLor 文件夹。每个 Station 在 active/stations 下都有自己的命名目录，其中包含 station.md，以及创建后的 vision.md。\n\n" +
            "供智能代理读取的技术状态：" + status.State,

            "私は：プログラム可能な DaltaLor Station です。形状の生成、データ確認、処理のカプセル化、大きな計算チェーンの一部になることができます。接続とロジックはテキストで記述されるため、あなたは Grasshopper で視覚的に作業し、エージェントはファイルを通して同じ Station を理解・発展させられます。\n\n" +
            "今すること：" + japanese + "\n\n" +
            "ファイルの場所：保存した Grasshopper ファイルの隣に DaltaLor フォルダがあります。active/stations の下に各 Station 専用の名前付きフォルダがあり、station.md と、作成後の vision.md が入ります。\n\n" +
            "エージェント用の技術状態：" + status.State,

            "MOIN DU! Ik bün en DaltaLor Station – en lütte Rull op dien Canvas, ut de meist allens warrn kann. Vertell dien KI-Agent, wat ik för di spelen schall: Geometrie maken, Daten pröven, Varianten sorteern oder mit mien Stationsfrünnen en hele Rekenkedden opstellen.\n\n" +
            "Wenn dien Grasshopper-Datei spiekert is, krieg ik glieks blangenan mien egen Tohuus. Mien station.md is Speelbook un Maschien in een: Dor staht Inputs, Outputs un de Code binnen. Oder ji maakt dat fein un schrifft eerst en vision.md för mi un mien Frünnen. Du bliffst de Regisseur op'n Canvas; dien Agent schrifft achtern Vörhang de Textdateien.\n\n" +
            "WAT NU DRAN IS: " + lowGerman + "\n\n" +
            "MIEN DATEIEN: Blangen dien spiekerte Grasshopper-Datei liggt de Ordner DaltaLor. Ünner active/stations hett elke Station ehr egen Ordner mit station.md un later vision.md.\n\n" +
            "Technischen Tostand för Agenten: " + status.State);

        // Read again because this point is also reached when a named definition failed the summary
        // conditions above, for example while it is still the default sphere implementation or has
        // no compiled station.
        var namedDefinition = _station?.Definition;
        if (namedDefinition is null || string.IsNullOrWhiteSpace(namedDefinition.Name))
        {
            // An unnamed or missing definition keeps the generic onboarding guide unchanged,
            // including its opening greeting.
            return guide;
        }

        // A blank description falls back to a fixed sentence saying the task lives in station.md.
        var currentTask = string.IsNullOrWhiteSpace(namedDefinition.Description)
            ? "Die aktuelle Stationsaufgabe ist in station.md definiert."
            : namedDefinition.Description.Trim();
        var greeting = DaltaLorGuidance.Text(
            "HALLO! Ich bin «" + namedDefinition.Name.Trim() + "». Meine aktuelle Aufgabe: " + currentTask,
            "HELLO! I am '" + namedDefinition.Name.Trim() + "'. My current job: " + currentTask);
        // Replaces only the text before the first blank line with the named greeting and keeps the
        // rest, separator included; for "A\n\nB" the result is greeting + "\n\nB". If the guide
        // has no blank line, the greeting is prepended instead, so no guide text is lost.
        var firstBreak = guide.IndexOf("\n\n", StringComparison.Ordinal);
        return firstBreak < 0
            ? greeting + "\n\n" + guide
            : greeting + guide.Substring(firstBreak);
    }

    /// <summary>
    /// Reports this Station's state to project control. Without a layout it returns NeedsAmendment
    /// with an empty file path; otherwise it builds a manifest entry from the current identifiers
    /// and content hash and forwards the state and message from ProjectChangeTracker.Inspect.
    /// </summary>
    internal DaltaLorStationStatus GetProjectControlStatus()
    {
        // The display name prefers the definition name, then the component nickname, then the
        // component name.
        var displayName = _station?.Definition.Name ?? NickName ?? Name;
        if (_layout is null)
        {
            // The loaded flag is true only when both a station and its compiled form exist, in
            // this branch and in the normal one; the last load error is passed through unchanged.
            return new DaltaLorStationStatus(
                InstanceGuid,
                displayName,
                string.Empty,
                ProjectStationFileState.NeedsAmendment,
                _station is not null && _compiledStation is not null,
                "Station has not been initialized for a saved Grasshopper document.",
                _loadError);
        }

        // The instance id and fallback station id use the GUID "D" format (hyphenated, no braces),
        // so an entry without a definition gets the instance GUID as its station id.
        var entry = new ProjectStationManifestEntry
        {
            InstanceId = InstanceGuid.ToString("D"),
            StationId = _station?.Definition.StationId ?? InstanceGuid.ToString("D"),
            Name = displayName,
            StationFilePath = _layout.StationFilePath,
            StationContentSha256 = _loadedStationContentSha256 ?? string.Empty
        };
        var inspection = ProjectChangeTracker.Inspect(entry);
        return new DaltaLorStationStatus(
            InstanceGuid,
            displayName,
            _layout.StationFilePath,
            inspection.State,
            _station is not null && _compiledStation is not null,
            inspection.Message,
            _loadError);
    }

    /// <summary>
    /// Reloads the station definition for the given document, then marks the solution expired
    /// without asking for an immediate recompute. The return value is true only when the reload
    /// left no load error.
    /// </summary>
    internal bool ReloadFromProjectControl(GH_Document document)
    {
        LoadStation(document);
        ExpireSolution(recompute: false);
        return _loadError is null;
    }

    /// <summary>
    /// Project-control entry point for writing the current input values back as defaults: it
    /// suppresses canvas reporting and asks for failures to be thrown, so the caller handles errors
    /// itself.
    /// </summary>
    internal DaltaLorStationInputSyncSummary SyncCurrentInputDefaultsForProject()
        => SyncCurrentInputDefaultsToStationFile(reportToCanvas: false, throwOnFailure: true);

    private string BuildVariantName()
    {
        var projectName = _layout is null
            ? "Project"
            : Path.GetFileNameWithoutExtension(_layout.GrasshopperDocumentPath);
        return $"{projectName} Variant {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
    }

    /// <summary>
    /// Reads the human-readable suffix of the station folder name, turns underscores into spaces
    /// and normalizes it; a missing or blank suffix yields null so callers can fall back to another
    /// name source.
    /// </summary>
    private static string? ExtractReadableFolderName(ProjectLayout layout)
    {
        var suffix = ProjectLayout.ExtractHumanReadableSuffix(Path.GetFileName(layout.StationDirectory));
        return string.IsNullOrWhiteSpace(suffix)
            ? null
            : StationReadableNameSynchronizer.Normalize(suffix.Replace('_', ' '));
    }

    /// <summary>
    /// Sets the nickname with _isApplyingReadableName raised for the duration of the assignment and
    /// records the same value as the last synchronized name. The finally block clears the flag even
    /// if the nickname setter throws.
    /// </summary>
    private void ApplyReadableNameToComponent(string readableName)
    {
        _isApplyingReadableName = true;
        try
        {
            NickName = readableName;
            _syncedReadableName = readableName;
        }
        finally
        {
            _isApplyingReadableName = false;
        }
    }

    /// <summary>
    /// Maps a readable-name source to the phrase used in messages; any value not listed, not only
    /// the last-synchronized case, is reported as "last synchronized name".
    /// </summary>
    private static string FormatReadableNameSource(StationReadableNameSource source) => source switch
    {
        StationReadableNameSource.ComponentNickname => "Grasshopper component name",
        StationReadableNameSource.StationDefinition => "station.md nickname",
        StationReadableNameSource.FolderName => "station folder name",
        _ => "last synchronized name"
    };

    /// <summary>
    /// Aligns the station folders and the project manifest with the Station components that are
    /// currently in the document, then reports the outcome through the station log and schema
    /// warnings.
    /// </summary>
    private void ReconcileStationFolders(GH_Document document, ProjectLayout layout)
    {
        // Collects the instance GUIDs of every DaltaLorStationComponent in the document, including
        // this one, as the set of live stations.
        var liveInstanceIds = document.Objects
            .OfType<DaltaLorStationComponent>()
            .Select(component => component.InstanceGuid)
            .ToArray();

        // Folder reconciliation runs first with a hash set of live ids; the manifest is then
        // reconciled with the same ids as an array and null as the third argument.
        var result = StationFolderLifecycle.Reconcile(layout, liveInstanceIds.ToHashSet());
        ProjectManifestStore.ReconcileStations(layout, liveInstanceIds, null);

        // Archived folders are logged once as a single information entry naming every moved
        // folder; nothing is logged when none moved.
        if (result.ArchivedDirectoryNames.Count > 0)
        {
            WriteStationLog(
                StationLogLevel.Information,
                $"Moved {result.ArchivedDirectoryNames.Count} orphaned station folder(s) from active to removed: " +
                string.Join(", ", result.ArchivedDirectoryNames));
        }

        // Each conflicting folder adds its own schema warning stating that the folder was kept and
        // nothing was overwritten.
        foreach (var conflict in result.ConflictDirectoryNames)
        {
            _schemaWarnings.Add(
                "Station folder '" + conflict + "' was preserved because its ownership is unverified or its removed destination already exists; nothing was overwritten.");
        }
    }

    /// <summary>
    /// Appends a message to this Station's log file. Without a layout there is no log path and the
    /// message is dropped silently.
    /// </summary>
    protected void WriteStationLog(StationLogLevel level, string message)
    {
        if (_layout is null)
        {
            return;
        }

        try
        {
            // The entry is tagged with the short instance id from the layout, so entries from
            // different Stations can be told apart.
            StationLog.Append(_layout.StationLogFilePath, level, _layout.ShortInstanceId, message);
        }
        catch (Exception ioException)
        {
            var warning = "Could not write station log: " + ioException.Message;
            // The warning text includes the exception message and is compared ordinally, so
            // repeated failures with the same message add only one warning while a different
            // message adds another.
            if (!_schemaWarnings.Contains(warning, StringComparer.Ordinal))
            {
                _schemaWarnings.Add(warning);
            }
        }
    }
}
