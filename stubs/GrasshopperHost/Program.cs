// Stand-in for Grasshopper's start (the host program): loads one plug-in and drives the host stand-ins from a script.
// Usage: xvfb-run -a mono GrasshopperHost.exe <plugin.dll> [script.txt | -]   (no script or "-": commands from stdin)
// Prints the plug-in's GH_AssemblyInfo and its registered components, then runs one command a line (# starts a comment):
//   new [path.gh]  open <path.gh>  save [path.gh]    objects    solve [all]    print <obj>    pump [ms]
//   place <Name, NickName or component Guid> [as <alias>] [at x y]   (runs the object's own AddedToDocument work)
//   set <obj>.<input> <value>   numbers, true/false, text (or sets the control wired into that input); set <slider> <v>, set <slider>.min|max|digits <v>; toggle, panel, button true|false, value list <item name>
//   wire <obj>.<output> <obj>.<input>   (a floating param or slider is named without .<param>)
//   menu <obj> [<item text>[ > <submenu item>]]   builds the object's own context menu; clicks the item, or lists the menu
//   undo   lists the undo records (latest first) and undoes the latest
//   answer yes|no|ok|cancel|<text>   queued for the next modal dialog (text goes into its text box, or is the folder chosen, then OK)
//   input add <obj> [<nickname>] | input remove <obj>.<input> | input rename <obj>.<input> <nickname>   (zoomed-in +/-, rename)
//   draw   runs one viewport preview (draw calls counted) and canvas render of every object
//   rhino   lists the Rhino document: layers, materials, objects, undo records, the active view and the commands run
//   rhino busy <command>   runs one of these commands while Rhino is inside a command (Command.InCommand() is true)
// <obj> is an alias, a nickname, a name or an index from `objects`. Solutions run on `solve` (and when the plug-in asks).
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;

namespace GrasshopperHost;

internal static class Program
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly Dictionary<string, IGH_DocumentObject> Aliases = new Dictionary<string, IGH_DocumentObject>();
    private static readonly Queue<string> Answers = new Queue<string>();
    private static GH_Document Doc;
    private static DateTime? _modalSince;
    private static int _errors;

    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: mono GrasshopperHost.exe <plugin.dll> [script.txt | -]"); Environment.Exit(2); }
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Fail(e.Exception);
        var path = Path.GetFullPath(args[0]);
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            var file = Path.Combine(Path.GetDirectoryName(path), new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        };
        var asm = Assembly.LoadFrom(path);
        foreach (var info in asm.GetExportedTypes().Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract).Select(t => (GH_AssemblyInfo)Activator.CreateInstance(t)))
            Console.WriteLine($"plug-in: {info.Name} {info.Version} - {info.Description} - by {info.AuthorName} {info.AuthorContact} ({info.Id})");
        Instances.DocumentEditor = new GH_DocumentEditor();
        if (Instances.ComponentServer.LoadAssembly(asm) == GH_LoadingInstruction.Abort) Console.WriteLine("plug-in priority load said Abort: nothing registered");
        foreach (var p in Instances.ComponentServer.ObjectProxies.Where(p => p.Type.Assembly == asm))
            Console.WriteLine($"component: {p.Desc.Name} ({p.Desc.NickName}) {p.Desc.Category}/{p.Desc.SubCategory}{(p.Exposure == GH_Exposure.hidden ? " hidden" : "")}{(p.Obsolete ? " obsolete" : "")}");
        Activate(new GH_Document(), false);
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) => AnswerDialog();
        timer.Start();
        var input = args.Length > 1 && args[1] != "-" ? new StreamReader(args[1]) : Console.In;
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            Console.WriteLine("> " + line);
            try { Run(line); } catch (Exception ex) { Fail(ex); }
        }
        Activate(null, false);
        Console.WriteLine(_errors == 0 ? "done" : $"done, {_errors} error(s)");
        Environment.Exit(_errors == 0 ? 0 : 1);
    }

    private static void Fail(Exception ex)
    {
        while (ex is TargetInvocationException { InnerException: { } inner }) ex = inner;
        _errors++;
        Console.WriteLine("error: " + (ex is ArgumentException ? ex.Message : ex.ToString()));
    }

    private static void Run(string line)
    {
        var rest = line;
        var command = Next(ref rest).ToLowerInvariant();
        switch (command)
        {
            case "new": Activate(new GH_Document { FilePath = rest.Length > 0 ? Path.GetFullPath(rest) : null }, false); break;
            case "open":
                var io = new GH_DocumentIO();
                if (!io.Open(Path.GetFullPath(rest))) throw new ArgumentException("cannot open " + rest);
                Activate(io.Document, true);
                Console.WriteLine($"opened {Doc.FilePath}: {Doc.ObjectCount} objects");
                break;
            case "save":
                if (!new GH_DocumentIO(Doc).SaveQuiet(rest.Length > 0 ? Path.GetFullPath(rest) : Doc.FilePath)) throw new ArgumentException("save failed (no path?)");
                Console.WriteLine("saved " + Doc.FilePath);
                break;
            case "place": Place(rest); break;
            case "set":
                var spec = Next(ref rest);
                Set(spec, rest.Length > 1 && rest[0] == '"' && rest[rest.Length - 1] == '"' ? rest.Substring(1, rest.Length - 2) : rest);
                break;
            case "wire":
                var (from, output) = Split(Next(ref rest));
                var (to, input) = Split(Next(ref rest));
                Param(to, input, true).AddSource(Param(from, output, false));
                to.ExpireSolution(false);
                break;
            case "solve": Doc.NewSolution(rest == "all"); Console.WriteLine($"solution {Doc.SolutionCount} done"); break;
            case "print": Print(Obj(rest)); break;
            case "objects": Objects(); break;
            case "draw": Draw(); break;
            case "menu": var target = Obj(Next(ref rest)); Menu(target, rest); break;
            case "pump": Pump(rest.Length > 0 ? int.Parse(rest, Inv) : 0); break;
            case "answer": Answers.Enqueue(rest); break;
            case "rhino" when rest.StartsWith("busy "):
                var running = typeof(Rhino.Commands.Command).GetField("Running", BindingFlags.NonPublic | BindingFlags.Static);
                running.SetValue(null, (int)running.GetValue(null) + 1); // as inside RhinoApp.RunScript: Command.InCommand() is true
                try { Next(ref rest); Run(rest); } finally { running.SetValue(null, (int)running.GetValue(null) - 1); }
                break;
            case "rhino": PrintRhino(); break;
            case "input": Input(Next(ref rest).ToLowerInvariant(), Next(ref rest), rest); break;
            case "undo": Console.WriteLine("undo records: " + string.Join(" | ", Doc.UndoServer.UndoNames)); Doc.UndoServer.Undo(); break;
            default: throw new ArgumentException("unknown command: " + command);
        }
    }

    private static string Next(ref string rest)
    {
        rest = rest.TrimStart();
        var quoted = rest.StartsWith("\"");
        var end = quoted ? rest.IndexOf('"', 1) : rest.IndexOf(' ');
        if (end < 0) end = rest.Length;
        var token = quoted ? rest.Substring(1, end - 1) : rest.Substring(0, end);
        rest = rest.Substring(Math.Min(rest.Length, end + (quoted ? 1 : 0))).Trim();
        return token;
    }

    /// <summary>Puts a document on the canvas (the old one is unloaded and closed), as Grasshopper's editor does.</summary>
    private static void Activate(GH_Document doc, bool opened)
    {
        if (Doc != null) { Doc.SetContext(GH_DocumentContext.Unloaded); Doc.SetContext(GH_DocumentContext.Close); Instances.DocumentServer.RemoveDocument(Doc); Doc.Dispose(); }
        Aliases.Clear();
        Doc = doc;
        Instances.ActiveCanvas.Document = doc;
        if (doc == null) return;
        Instances.DocumentServer.AddDocument(doc);
        if (opened) doc.SetContext(GH_DocumentContext.Open);
        doc.SetContext(GH_DocumentContext.Loaded);
        Pump(0); // Grasshopper's message loop runs the new document's first scheduled solution before a person can drop anything.
    }

    private static void Place(string rest)
    {
        var words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        int asIndex = words.IndexOf("as"), atIndex = words.IndexOf("at");
        var end = new[] { asIndex, atIndex, words.Count }.Where(i => i >= 0).Min();
        var name = string.Join(" ", words.Take(end));
        var proxy = (Guid.TryParse(name, out var id) ? Instances.ComponentServer.FindObjects(id).FirstOrDefault() : Instances.ComponentServer.ObjectProxies.FirstOrDefault(p => p.Exposure != GH_Exposure.hidden && string.Equals(p.Desc.Name, name, StringComparison.OrdinalIgnoreCase)))
            ?? Instances.ComponentServer.FindObjectByName(name, true, false) ?? throw new ArgumentException("no component named " + name);
        var obj = proxy.CreateInstance();
        obj.CreateAttributes();
        obj.Attributes.Pivot = atIndex >= 0 ? new PointF(float.Parse(words[atIndex + 1], Inv), float.Parse(words[atIndex + 2], Inv)) : new PointF(200 * Doc.ObjectCount, 0);
        Doc.AddObject(obj, false);
        if (asIndex >= 0) Aliases[words[asIndex + 1]] = obj;
        Console.WriteLine($"placed {obj.Name} ({obj.NickName}) as {(asIndex >= 0 ? words[asIndex + 1] : "#" + Doc.Objects.IndexOf(obj))}, now {Doc.ObjectCount} objects");
    }

    private static IGH_DocumentObject Obj(string name) =>
        Aliases.TryGetValue(name, out var o) ? o
        : Doc.Objects.FirstOrDefault(x => x.NickName == name) ?? Doc.Objects.FirstOrDefault(x => x.Name == name)
        ?? (int.TryParse(name, out var i) && i >= 0 && i < Doc.ObjectCount ? Doc.Objects[i] : throw new ArgumentException("no object " + name));

    private static (IGH_DocumentObject Obj, string Param) Split(string spec)
    {
        var dot = spec.IndexOf('.');
        return dot < 0 ? (Obj(spec), "") : (Obj(spec.Substring(0, dot)), spec.Substring(dot + 1));
    }

    private static IGH_Param Param(IGH_DocumentObject o, string name, bool input)
    {
        if (name.Length == 0 && o is IGH_Param self) return self;
        var list = o is IGH_Component c ? input ? c.Params.Input : c.Params.Output : new List<IGH_Param>();
        return list.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(p.NickName, name, StringComparison.OrdinalIgnoreCase))
            ?? (int.TryParse(name, out var i) && i >= 0 && i < list.Count ? list[i]
            : throw new ArgumentException($"{o.NickName} has no {(input ? "input" : "output")} '{name}'; it has: {string.Join(", ", list.Select(p => p.Name))}"));
    }

    private static void Set(string spec, string value)
    {
        var (o, part) = Split(spec);
        if (o is IGH_Component && part.Length > 0 && Param(o, part, true).Sources.FirstOrDefault() is GH_NumberSlider or GH_BooleanToggle or GH_Panel or GH_ButtonObject or GH_ValueList)
            (o, part) = (Param(o, part, true).Sources[0], ""); // the control wired into that input
        if (o is GH_NumberSlider s)
        {
            var d = decimal.Parse(value, Inv);
            switch (part.ToLowerInvariant())
            {
                case "min": s.Slider.Minimum = d; break;
                case "max": s.Slider.Maximum = d; break;
                case "digits": s.Slider.DecimalPlaces = (int)d; break;
                default: s.RecordUndoEvent("Slider change"); s.SetSliderValue(d); break; // a user's slider change is an undo record
            }
            s.Slider.FixDomain(); s.Slider.FixValue();
        }
        else if (o is GH_BooleanToggle t) t.Value = bool.Parse(value);
        else if (o is GH_Panel panel) panel.SetUserText(value.Replace("\\n", "\n")); // \n in the text is a line break
        else if (o is GH_ButtonObject button) button.ButtonDown = bool.Parse(value);
        else if (o is GH_ValueList list) list.SelectItem((list.ListItems.FindIndex(i => i.Name == value) is var at and >= 0 ? at : list.ListItems.FindIndex(i => i.Name.StartsWith(value))) is var hit and >= 0 ? hit : throw new ArgumentException($"{list.NickName} has no item '{value}'; it has: {string.Join(" / ", list.ListItems.Select(i => i.Name))}"));
        else
        {
            var p = Param(o, part, true);
            object v = p.Type == typeof(GH_String) ? value : bool.TryParse(value, out var b) ? b : double.TryParse(value, NumberStyles.Float, Inv, out var n) ? n : value;
            var set = p.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) }) ?? throw new ArgumentException(p.Name + " keeps no data of its own");
            set.Invoke(p, new object[] { new[] { v } });
        }
        // ExpireSolution(false) only marks the object, and the wire command does the same for its
        // target. In Grasshopper, a change made on the canvas starts a new solution at once. Here
        // the changed values are not computed until a solve command runs, unless the plug-in
        // itself asks for a solution.
        o.ExpireSolution(false);
    }

    private static void Print(IGH_DocumentObject o)
    {
        var comp = o as IGH_Component;
        Console.WriteLine($"{o.Name} ({o.NickName}){(comp != null && !string.IsNullOrEmpty(comp.Message) ? " message: " + comp.Message : "")}");
        var ps = comp?.Params.Output ?? (o is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>());
        foreach (var param in ps)
        {
            var tree = param.VolatileData;
            Console.WriteLine($"  {param.Name}: {tree.DataCount} item(s)");
            for (var i = 0; i < tree.PathCount; i++)
                Console.WriteLine($"    {tree.get_Path(i)} " + string.Join(" | ", tree.get_Branch(i).Cast<object>().Select(x => x?.ToString() ?? "<null>")));
        }
        foreach (var a in new[] { o }.Concat(ps).OfType<IGH_ActiveObject>())
            foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                foreach (var m in a.RuntimeMessages(level)) Console.WriteLine($"  {level}{(a == o ? "" : " (" + a.Name + ")")}: {m}");
    }

    /// <summary>The zoomed-in +/- of a variable-parameter component, and renaming an input (its nickname), as on the canvas.</summary>
    private static void Input(string action, string spec, string name)
    {
        var (o, part) = Split(spec);
        if (o is not GH_Component c) throw new ArgumentException(spec + " is no component");
        var variable = c as IGH_VariableParameterComponent;
        var index = action == "add" ? c.Params.Input.Count : c.Params.Input.IndexOf(Param(c, part, true));
        if (action == "rename") c.Params.Input[index].NickName = name;
        else if (variable == null || !(action == "add" ? variable.CanInsertParameter(GH_ParameterSide.Input, index) : action == "remove" && variable.CanRemoveParameter(GH_ParameterSide.Input, index)))
            throw new ArgumentException($"{c.NickName} cannot {action} input {index}");
        else if (action == "add")
        {
            c.Params.RegisterInputParam(variable.CreateParameter(GH_ParameterSide.Input, index), index);
            if (name.Length > 0) c.Params.Input[index].NickName = name;
        }
        else if (variable.DestroyParameter(GH_ParameterSide.Input, index)) c.Params.UnregisterInputParameter(c.Params.Input[index], true);
        variable?.VariableParameterMaintenance();
        c.Params.OnParametersChanged();
        c.ExpireSolution(false);
        Console.WriteLine($"{c.NickName} inputs: {string.Join(", ", c.Params.Input.Select(p => p.NickName))}");
    }

    /// <summary>Lists the Rhino stand-in document: layers, materials, objects, undo records, view and commands run.</summary>
    private static void PrintRhino()
    {
        var doc = RhinoDoc.ActiveDoc;
        foreach (var l in doc.Layers) Console.WriteLine($"layer {l.FullPath} color {ColorTranslator.ToHtml(l.Color)} material {l.RenderMaterialIndex}");
        foreach (var m in doc.Materials) Console.WriteLine($"material {m.Index} {m.Name} color {ColorTranslator.ToHtml(m.DiffuseColor)}{(m.BitmapTexture != null ? " texture " + m.BitmapTexture : "")}");
        foreach (var o in doc.Objects) Console.WriteLine($"object {o.Id} {o.Geometry.GetType().Name} on {doc.Layers[o.Attributes.LayerIndex].FullPath} at {o.Geometry.GetBoundingBox(true).Center} '{o.Attributes.Name}'{(o.Geometry is Rhino.Geometry.TextEntity t ? " text " + t.PlainText : "")}");
        var undo = ((System.Collections.IList)typeof(RhinoDoc).GetField("_undo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(doc)).Cast<object>().Select(r => r.GetType().GetField("Item2").GetValue(r));
        Console.WriteLine($"undo records: {string.Join(" | ", undo)}; view {doc.Views.ActiveView.ActiveViewport.Name} camera {doc.Views.ActiveView.ActiveViewport.CameraLocation}; redraws {doc.Views.RedrawCount}; commands: {string.Join(" | ", RhinoApp.CommandHistory)}");
    }

    /// <summary>One viewport preview and canvas render of every object; prints each preview's draw calls and last shade transparency.</summary>
    private static void Draw()
    {
        foreach (var o in Doc.Objects.ToList())
        {
            if (o is IGH_PreviewObject { Hidden: false } p)
            {
                var args = new PreviewArgs(Doc);
                p.DrawViewportMeshes(args);
                p.DrawViewportWires(args);
                if (args.Display.DrawCalls > 0) Console.WriteLine($"preview {o.NickName}: {args.Display.DrawCalls} draw call(s), transparency {args.Display.LastTransparency.ToString(Inv)}");
            }
            foreach (var channel in new[] { Grasshopper.GUI.Canvas.GH_CanvasChannel.Wires, Grasshopper.GUI.Canvas.GH_CanvasChannel.Objects })
                o.Attributes?.GetType().GetMethod("RenderToCanvas")?.Invoke(o.Attributes, new object[] { Instances.ActiveCanvas, channel });
        }
    }

    private sealed class PreviewArgs : IGH_PreviewArgs
    {
        public PreviewArgs(GH_Document document) => Document = document;
        public GH_Document Document { get; }
        public Rhino.Display.RhinoViewport Viewport { get; } = new Rhino.Display.RhinoViewport();
        public Rhino.Display.DisplayPipeline Display { get; } = new Rhino.Display.DisplayPipeline();
        public Color WireColour => Color.DarkRed;
        public Color WireColour_Selected => Color.Green;
        public Rhino.Display.DisplayMaterial ShadeMaterial { get; } = new Rhino.Display.DisplayMaterial(Color.DarkRed, 0);
        public Rhino.Display.DisplayMaterial ShadeMaterial_Selected { get; } = new Rhino.Display.DisplayMaterial(Color.Green, 0);
        public int DefaultCurveThickness => 2;
        public Rhino.Geometry.MeshingParameters MeshingParameters { get; } = new Rhino.Geometry.MeshingParameters();
    }

    private static void Objects()
    {
        for (var i = 0; i < Doc.ObjectCount; i++)
        {
            var o = Doc.Objects[i];
            var alias = Aliases.FirstOrDefault(kv => kv.Value == o).Key ?? "-";
            Console.WriteLine($"#{i} {alias} {o.Name} ({o.NickName}) {o.GetType().FullName} at {o.Attributes?.Pivot.X},{o.Attributes?.Pivot.Y} {o.InstanceGuid}");
            foreach (var p in o is IGH_Component c ? c.Params.Input : o is IGH_Param self ? new List<IGH_Param> { self } : new List<IGH_Param>())
                foreach (var s in p.Sources) Console.WriteLine($"    {p.Name} <- {(s.Attributes?.GetTopLevel.DocObject ?? s).NickName}.{s.Name}");
        }
    }

    private static string Clean(string text) => (text ?? "").Replace("&", "").Trim().ToLowerInvariant();

    private static void Menu(IGH_DocumentObject o, string path)
    {
        using var menu = new ContextMenuStrip();
        o.AppendMenuItems(menu);
        if (path.Length == 0) { ListMenu(menu.Items, "  "); return; }
        var items = menu.Items;
        ToolStripMenuItem hit = null;
        foreach (var part in path.Split('>').Select(Clean))
        {
            var candidates = items.OfType<ToolStripMenuItem>().ToList();
            hit = candidates.FirstOrDefault(i => Clean(i.Text) == part) ?? candidates.FirstOrDefault(i => Clean(i.Text).StartsWith(part))
                ?? throw new ArgumentException($"no menu item '{part}'; there are: {string.Join(" / ", candidates.Select(i => i.Text))}");
            items = hit.DropDownItems;
        }
        if (!hit.Enabled) throw new ArgumentException($"menu item '{hit.Text}' is disabled");
        Console.WriteLine($"click '{hit.Text}'");
        hit.PerformClick();
    }

    private static void ListMenu(ToolStripItemCollection items, string indent)
    {
        foreach (ToolStripItem item in items)
        {
            Console.WriteLine(indent + (item is ToolStripSeparator ? "----" : item.Text + (item is ToolStripMenuItem { Checked: true } ? " [x]" : "") + (item.Enabled ? "" : " (disabled)")));
            if (item is ToolStripMenuItem m) ListMenu(m.DropDownItems, indent + "  ");
        }
    }

    /// <summary>Runs queued UI work, idle handlers and WinForms timers for ms, then until no queued work is left.</summary>
    private static void Pump(int ms)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        for (var round = 0; round < 10000; round++)
        {
            var work = RhinoApp.RunPendingUiWork();
            RhinoApp.RaiseIdle();
            Application.DoEvents();
            work += RhinoApp.RunPendingUiWork();
            if (work == 0 && DateTime.Now >= end) break;
            Thread.Sleep(10);
        }
    }

    /// <summary>Timer tick: types or clicks the next queued answer into the open modal dialog (cancels it after 10 s unanswered).</summary>
    private static void AnswerDialog()
    {
        var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
        if (form == null) { _modalSince = null; return; }
        if (Answers.Count == 0)
        {
            _modalSince ??= DateTime.Now;
            if (DateTime.Now - _modalSince < TimeSpan.FromSeconds(10)) return;
            Console.WriteLine("error: no answer queued for the dialog; cancelling it");
            _errors++;
            Answers.Enqueue("cancel");
        }
        _modalSince = null;
        var answer = Answers.Dequeue();
        var controls = All(form).ToList();
        var message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) ?? string.Join(" | ", controls.OfType<Label>().Select(l => l.Text));
        Console.WriteLine($"dialog '{form.Text}': {message}\n  answer: {answer}");
        var refuse = Clean(answer) is "no" or "cancel";
        var button = controls.OfType<Button>().FirstOrDefault(b => Clean(b.Text) == Clean(answer)) ?? (refuse ? controls.OfType<Button>().FirstOrDefault(b => Clean(b.Text) is "no" or "cancel") : null);
        if (button == null && refuse) form.DialogResult = DialogResult.Cancel;
        else if (button == null && form.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) is FolderBrowserDialog folder)
        {
            folder.SelectedPath = answer; // Mono's folder tree takes no typed path; the dialog itself does.
            form.DialogResult = DialogResult.OK;
        }
        else if (button == null)
        {
            var field = controls.FirstOrDefault(c => c.Visible && c.Enabled && (c is TextBoxBase { ReadOnly: false } || c is ComboBox { DropDownStyle: not ComboBoxStyle.DropDownList }));
            if (field != null) field.Text = answer;
            button = form.AcceptButton as Button ?? controls.OfType<Button>().FirstOrDefault(b => Clean(b.Text) is "ok" or "open" or "save" or "yes");
            if (button == null) form.DialogResult = DialogResult.OK;
        }
        button?.PerformClick();
    }

    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}
