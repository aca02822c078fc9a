// Stand-in for Grasshopper (the host program): not the real product; only the members DaltaLor calls.
using System.Collections;
using System.Drawing;
using System.Reflection;
using GH_IO.Serialization;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Undo;

namespace Grasshopper.Kernel
{
    public sealed class GH_DocObjectEventArgs : EventArgs
    {
        public GH_DocObjectEventArgs(GH_Document document, IEnumerable<IGH_DocumentObject> objects) { Document = document; Objects = objects.ToList(); }
        public GH_Document Document { get; }
        public IList<IGH_DocumentObject> Objects { get; }
        public int ObjectCount => Objects.Count;
    }
    public sealed class GH_SolutionEventArgs : EventArgs { public GH_SolutionEventArgs(GH_Document d, TimeSpan duration) { Document = d; Duration = duration; } public GH_Document Document { get; } public TimeSpan Duration { get; } }
    public sealed class GH_DocContextEventArgs : EventArgs { public GH_DocContextEventArgs(GH_Document d, GH_DocumentContext c) { Document = d; Context = c; } public GH_Document Document { get; } public GH_DocumentContext Context { get; } }
    public sealed class GH_DocFilePathEventArgs : EventArgs { public GH_DocFilePathEventArgs(GH_Document d, string o, string n) { Document = d; OldFilePath = o; NewFilePath = n; } public GH_Document Document { get; } public string OldFilePath { get; } public string NewFilePath { get; } }
    public sealed class GH_DocModifiedEventArgs : EventArgs { public GH_DocModifiedEventArgs(GH_Document d, bool m) { Document = d; Modified = m; } public GH_Document Document { get; } public bool Modified { get; } }
    public sealed class GH_DocUndoEventArgs : EventArgs { public GH_DocUndoEventArgs(GH_Document d) { Document = d; } public GH_Document Document { get; } }

    /// <summary>A canvas document: objects, wires (through the params), solutions, undo, file path.</summary>
    public sealed class GH_Document : IDisposable
    {
        public static bool EnableSolutions { get; set; } = true;
        public void Dispose() { foreach (var o in _objects.ToList()) RemoveObject(o, false); }
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private readonly List<ScheduleCallback> _scheduled = new List<ScheduleCallback>();
        private readonly HashSet<IGH_ActiveObject> _expired = new HashSet<IGH_ActiveObject>();
        private bool _modified;
        private string _filePath;

        public delegate void ScheduleCallback(GH_Document document);

        public GH_Document() { UndoServer = new GH_UndoServer(this); UndoUtil = new GH_UndoUtil(this); }

        public Guid DocumentID { get; } = Guid.NewGuid();
        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public int ObjectCount => _objects.Count;
        public GH_UndoServer UndoServer { get; }
        public GH_UndoUtil UndoUtil { get; }
        public bool Enabled { get; set; } = true;
        public GH_PreviewMode PreviewMode { get; set; } = GH_PreviewMode.Shaded;
        public GH_DocumentContext Context { get; private set; } = GH_DocumentContext.None;
        public GH_ProcessStep SolutionState { get; private set; } = GH_ProcessStep.PreProcess;
        public int SolutionDepth { get; private set; }
        public bool IsScheduled => _scheduled.Count > 0 || _pending;
        private bool _pending;
        public int SolutionCount { get; private set; }

        public event EventHandler<GH_DocObjectEventArgs> ObjectsAdded;
        public event EventHandler<GH_DocObjectEventArgs> ObjectsDeleted;
        public event EventHandler<GH_SolutionEventArgs> SolutionStart;
        public event EventHandler<GH_SolutionEventArgs> SolutionEnd;
        public event EventHandler<GH_DocContextEventArgs> ContextChanged;
        public event EventHandler<GH_DocFilePathEventArgs> FilePathChanged;
        public event EventHandler<GH_DocModifiedEventArgs> ModifiedChanged;
        public event EventHandler<GH_DocUndoEventArgs> UndoStateChanged;

        public string FilePath
        {
            get => _filePath;
            set
            {
                if (_filePath == value) return;
                var old = _filePath;
                _filePath = value;
                FilePathChanged?.Invoke(this, new GH_DocFilePathEventArgs(this, old, value));
            }
        }
        public bool IsFilePathDefined => !string.IsNullOrEmpty(_filePath);
        public string DisplayName => IsFilePathDefined ? Path.GetFileNameWithoutExtension(_filePath) : "unnamed";

        public bool IsModified
        {
            get => _modified;
            set { if (_modified == value) return; _modified = value; ModifiedChanged?.Invoke(this, new GH_DocModifiedEventArgs(this, value)); }
        }

        public void SetContext(GH_DocumentContext context)
        {
            Context = context;
            foreach (var o in _objects.ToList()) o.DocumentContextChanged(this, context);
            ContextChanged?.Invoke(this, new GH_DocContextEventArgs(this, context));
        }

        internal void RaiseUndoStateChanged() => UndoStateChanged?.Invoke(this, new GH_DocUndoEventArgs(this));

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, _objects.Count);
        public bool AddObject(IGH_DocumentObject obj, bool redraw, int index)
        {
            if (obj == null || _objects.Contains(obj)) return false;
            if (FindObject(obj.InstanceGuid, true) != null) obj.NewInstanceGuid();
            _objects.Insert(Math.Max(0, Math.Min(index, _objects.Count)), obj);
            if (obj is GH_DocumentObject d) d.Document = this;
            if (obj.Attributes == null) obj.CreateAttributes();
            obj.Attributes.PerformLayout();
            obj.AddedToDocument(this);
            if (obj is IGH_ActiveObject active) _expired.Add(active);
            IsModified = true;
            ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(this, new[] { obj }));
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update) => RemoveObjects(new[] { obj }, update) > 0;
        public bool RemoveObject(IGH_DocumentObject obj, bool redraw, bool isolate = true) => RemoveObject(obj, redraw);
        public bool RemoveObject(IGH_Attributes attributes, bool update) => RemoveObject(attributes.GetTopLevel.DocObject, update);
        public int RemoveObjects(IEnumerable<IGH_DocumentObject> objects, bool update)
        {
            var removed = objects.Where(o => o != null && _objects.Contains(o)).Distinct().ToList();
            foreach (var obj in removed)
            {
                foreach (var p in Params(obj))
                {
                    p.RemoveAllSources();
                    foreach (var r in p.Recipients.ToList()) { r.RemoveSource(p); if (r is IGH_ActiveObject a) ExpireDownstream(TopLevel(a)); }
                }
                _objects.Remove(obj);
                obj.RemovedFromDocument(this);
                if (obj is GH_DocumentObject d) d.Document = null;
            }
            if (removed.Count == 0) return 0;
            IsModified = true;
            ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(this, removed));
            if (update) NewSolution(false);
            return removed.Count;
        }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var o in _objects)
            {
                if (o.InstanceGuid == id) return o;
                if (!topLevelOnly) { var p = Params(o).FirstOrDefault(x => x.InstanceGuid == id); if (p != null) return p; }
            }
            return null;
        }
        public T FindObject<T>(Guid id, bool topLevelOnly) where T : class, IGH_DocumentObject => FindObject(id, topLevelOnly) as T;
        public IGH_Component FindComponent(Guid id) => FindObject(id, true) as IGH_Component;
        public IGH_Param FindParameter(Guid id) => FindObject(id, false) as IGH_Param;
        public IEnumerable<IGH_ActiveObject> ActiveObjects() => _objects.OfType<IGH_ActiveObject>();
        public IEnumerable<IGH_DocumentObject> SelectedObjects() => _objects.Where(o => o.Attributes?.Selected == true).ToList();
        public void DeselectAll() { foreach (var o in _objects) if (o.Attributes != null) o.Attributes.Selected = false; }

        internal static IEnumerable<IGH_Param> Params(IGH_DocumentObject obj) => obj switch
        {
            IGH_Component c => c.Params.Input.Concat(c.Params.Output),
            IGH_Param p => new[] { p },
            _ => Enumerable.Empty<IGH_Param>()
        };
        internal static IGH_ActiveObject TopLevel(IGH_ActiveObject obj) => obj.Attributes?.GetTopLevel?.DocObject as IGH_ActiveObject ?? obj;

        /// <summary>Marks an object and everything fed by it as needing a new solution.</summary>
        internal void ExpireDownstream(IGH_DocumentObject start)
        {
            var stack = new Stack<IGH_DocumentObject>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                if (stack.Pop() is not IGH_ActiveObject obj || !_expired.Add(obj) && obj != start) continue;
                obj.ClearData();
                foreach (var p in obj is IGH_Component c ? c.Params.Output : Params(obj))
                    foreach (var r in p.Recipients) stack.Push(TopLevel(r));
            }
        }

        public void ExpireSolution() { foreach (var o in ActiveObjects()) ExpireDownstream(o); }

        /// <summary>Solves every expired object after its sources (by wires), each once.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (SolutionState == GH_ProcessStep.Process) { _pending = true; return; }
            if (!Enabled || !EnableSolutions) return;
            if (expireAllObjects) ExpireSolution();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            SolutionState = GH_ProcessStep.Process;
            SolutionDepth++;
            SolutionStart?.Invoke(this, new GH_SolutionEventArgs(this, TimeSpan.Zero));
            try
            {
                var done = new HashSet<IGH_ActiveObject>();
                foreach (var o in ActiveObjects().ToList()) Solve(o, done, new HashSet<IGH_ActiveObject>());
                _expired.Clear();
            }
            finally
            {
                SolutionState = GH_ProcessStep.PostProcess;
                SolutionDepth--;
                SolutionCount++;
            }
            SolutionEnd?.Invoke(this, new GH_SolutionEventArgs(this, watch.Elapsed));
            if (_pending) { _pending = false; ScheduleSolution(1); }
        }

        private void Solve(IGH_ActiveObject obj, HashSet<IGH_ActiveObject> done, HashSet<IGH_ActiveObject> visiting)
        {
            if (done.Contains(obj) || !visiting.Add(obj)) return;
            var inputs = obj is IGH_Component c ? c.Params.Input : Params(obj);
            foreach (var source in inputs.SelectMany(p => p.Sources).Select(TopLevel).ToList())
                if (_objects.Contains(source)) Solve(source, done, visiting);
            done.Add(obj);
            if (!_expired.Contains(obj) || obj.Locked) return;
            obj.ClearData();
            obj.CollectData();
            obj.ComputeData();
            if (obj is IGH_Component comp) foreach (var o in comp.Params.Output) o.Phase = GH_SolutionPhase.Computed;
        }

        /// <summary>Queued on the host's UI pump (RhinoApp.RunPendingUiWork): callbacks first, then one solution.</summary>
        public void ScheduleSolution(int delay) => ScheduleSolution(delay, null);
        /// <summary>
        /// The delay argument is ignored in this stub, which queues the solution for the next UI
        /// pump, unlike Grasshopper, which waits the given number of milliseconds before solving.
        /// </summary>
        public void ScheduleSolution(int delay, ScheduleCallback callback)
        {
            var first = _scheduled.Count == 0 && !_scheduledQueued;
            if (callback != null) _scheduled.Add(callback);
            if (!first && _scheduledQueued) return;
            _scheduledQueued = true;
            Rhino.RhinoApp.InvokeOnUiThread(new Action(RunScheduledSolution));
        }
        private bool _scheduledQueued;

        public void RunScheduledSolution()
        {
            _scheduledQueued = false;
            var callbacks = _scheduled.ToList();
            _scheduled.Clear();
            foreach (var cb in callbacks) cb(this);
            NewSolution(false);
        }

        public bool IsExpired(IGH_ActiveObject obj) => _expired.Contains(obj);
    }

    public enum GH_ProcessStep { PreProcess, Process, PostProcess }

    /// <summary>Saves and opens documents: one chunk per object, plus the wires.</summary>
    public sealed class GH_DocumentIO
    {
        public GH_DocumentIO() { }
        public GH_DocumentIO(GH_Document document) { Document = document; }
        public GH_Document Document { get; private set; }

        public bool SaveQuiet(string path)
        {
            if (Document == null || string.IsNullOrEmpty(path)) return false;
            var root = new GH_LooseChunk("Definition");
            var objects = root.CreateChunk("DefinitionObjects");
            var i = 0;
            foreach (var o in Document.Objects)
            {
                var chunk = objects.CreateChunk("Object", i++);
                chunk.SetGuid("GUID", o.ComponentGuid);
                chunk.SetString("Name", o.Name ?? string.Empty);
                if (!o.Write(chunk.CreateChunk("Container"))) return false;
                var w = 0;
                foreach (var p in GH_Document.Params(o))
                    foreach (var s in p.Sources)
                    {
                        var wire = chunk.CreateChunk("Wire", w++);
                        wire.SetGuid("Target", p.InstanceGuid);
                        wire.SetGuid("Source", s.InstanceGuid);
                    }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // This stub always writes XML text, whatever the file extension, unlike Grasshopper,
            // which writes binary for .gh files and XML for .ghx files.
            File.WriteAllText(path, root.Serialize_Xml());
            Document.FilePath = path;
            Document.IsModified = false;
            return true;
        }
        public bool Save() => SaveQuiet(Document?.FilePath);

        public bool Open(string path)
        {
            if (!File.Exists(path)) return false;
            var root = new GH_LooseChunk("Definition");
            // This stub only reads XML text, unlike Grasshopper, which also opens binary .gh
            // files.
            root.Deserialize_Xml(File.ReadAllText(path));
            var doc = new GH_Document();
            var wires = new List<(Guid Target, Guid Source)>();
            var list = root.FindChunk("DefinitionObjects");
            foreach (var chunk in list?.Chunks ?? new GH_IReader[0])
            {
                var obj = Instances.ComponentServer.EmitObject(chunk.GetGuid("GUID"));
                if (obj == null) continue;
                obj.CreateAttributes();
                if (!obj.Read(chunk.FindChunk("Container"))) continue;
                doc.AddObject(obj, false);
                foreach (var wire in chunk.Chunks.Where(c => c.ChunkName == "Wire")) wires.Add((wire.GetGuid("Target"), wire.GetGuid("Source")));
            }
            foreach (var (target, source) in wires)
                if (doc.FindParameter(target) is { } t && doc.FindParameter(source) is { } s) t.AddSource(s);
            doc.FilePath = path;
            doc.IsModified = false;
            Document = doc;
            return true;
        }
    }

    public sealed class GH_DocumentServer : IEnumerable<GH_Document>
    {
        private readonly List<GH_Document> _documents = new List<GH_Document>();
        public event Action<GH_DocumentServer, GH_Document> DocumentAdded;
        public event Action<GH_DocumentServer, GH_Document> DocumentRemoved;
        public int DocumentCount => _documents.Count;
        public GH_Document this[int index] => _documents[index];
        public void AddDocument(GH_Document document)
        {
            if (_documents.Contains(document)) return;
            _documents.Add(document);
            DocumentAdded?.Invoke(this, document);
        }
        public void RemoveDocument(GH_Document document)
        {
            if (!_documents.Remove(document)) return;
            DocumentRemoved?.Invoke(this, document);
        }
        public IEnumerator<GH_Document> GetEnumerator() => _documents.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => string.Empty;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string Version => string.Empty;
        public virtual Bitmap Icon => null;
    }

    public sealed class GH_ObjectProxy : IGH_ObjectProxy
    {
        private readonly Func<IGH_DocumentObject> _create;
        internal GH_ObjectProxy(IGH_DocumentObject sample, Func<IGH_DocumentObject> create, Guid library)
        {
            _create = create; Guid = sample.ComponentGuid; Desc = sample; Exposure = sample.Exposure; Type = sample.GetType(); LibraryGuid = library;
            Obsolete = sample is GH_DocumentObject d && d.Obsolete; Icon = sample.Icon_24x24;
        }
        public Guid Guid { get; }
        public IGH_InstanceDescription Desc { get; }
        public GH_Exposure Exposure { get; }
        public Type Type { get; }
        public Guid LibraryGuid { get; }
        public bool Obsolete { get; }
        public Bitmap Icon { get; }
        public string Location => Type.Assembly.Location;
        public IGH_DocumentObject CreateInstance() => _create();
    }

    /// <summary>Knows every object type: the stock ones and those of loaded plug-in assemblies.</summary>
    public sealed class GH_ComponentServer
    {
        private readonly List<IGH_ObjectProxy> _proxies = new List<IGH_ObjectProxy>();
        public List<GH_AssemblyInfo> Libraries { get; } = new List<GH_AssemblyInfo>();
        public IList<IGH_ObjectProxy> ObjectProxies => _proxies.AsReadOnly();

        internal GH_ComponentServer() { RegisterAssembly(typeof(GH_ComponentServer).Assembly, Guid.Empty); }

        /// <summary>Runs the assembly's GH_AssemblyPriority, then registers its public object types that have a public parameterless constructor.</summary>
        public GH_LoadingInstruction LoadAssembly(Assembly assembly)
        {
            foreach (var t in assembly.GetExportedTypes().Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t) && !t.IsAbstract))
                if (((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad() == GH_LoadingInstruction.Abort) return GH_LoadingInstruction.Abort;
            var info = assembly.GetExportedTypes().Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract).Select(t => (GH_AssemblyInfo)Activator.CreateInstance(t)).FirstOrDefault();
            if (info != null) Libraries.Add(info);
            RegisterAssembly(assembly, info?.Id ?? Guid.Empty);
            return GH_LoadingInstruction.Continue;
        }

        private void RegisterAssembly(Assembly assembly, Guid library)
        {
            foreach (var t in assembly.GetExportedTypes())
            {
                if (t.IsAbstract || t.IsGenericTypeDefinition || !typeof(IGH_DocumentObject).IsAssignableFrom(t) || t.GetConstructor(Type.EmptyTypes) == null) continue;
                var sample = (IGH_DocumentObject)Activator.CreateInstance(t);
                if (_proxies.Any(p => p.Guid == sample.ComponentGuid)) continue;
                _proxies.Add(new GH_ObjectProxy(sample, () => (IGH_DocumentObject)Activator.CreateInstance(t), library));
            }
        }

        public IEnumerable<IGH_ObjectProxy> FindObjects(Guid id) => _proxies.Where(p => p.Guid == id);
        /// <summary>
        /// The fuzzy argument is ignored in this stub, which only looks for an exact name match and
        /// then an exact nickname match, unlike Grasshopper, where fuzzy allows approximate
        /// matches.
        /// </summary>
        public IGH_ObjectProxy FindObjectByName(string name, bool ignoreCase, bool fuzzy) =>
            _proxies.FirstOrDefault(p => string.Equals(p.Desc.Name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            ?? _proxies.FirstOrDefault(p => string.Equals(p.Desc.NickName, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        public IGH_DocumentObject EmitObject(Guid id) => FindObjects(id).FirstOrDefault()?.CreateInstance();
    }
}

namespace Grasshopper
{
    using Grasshopper.Kernel;
    using Grasshopper.GUI;

    public static class Instances
    {
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        /// <summary>
        /// This stub creates a canvas from the start, unlike Grasshopper, where the active canvas
        /// is null until the editor window exists.
        /// </summary>
        public static GH_Canvas ActiveCanvas { get; set; } = new GH_Canvas();
        public static GH_DocumentEditor DocumentEditor { get; set; }
        public static void RedrawCanvas() => ActiveCanvas?.Refresh();
    }
}
