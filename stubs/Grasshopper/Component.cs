// Stand-in for Grasshopper (the host program): not the real product; only the members DaltaLor calls.
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public sealed class GH_ComponentParamServer
    {
        private readonly GH_Component _owner;
        internal GH_ComponentParamServer(GH_Component owner) { _owner = owner; }
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
        public bool RegisterInputParam(IGH_Param param) => RegisterInputParam(param, Input.Count);
        public bool RegisterInputParam(IGH_Param param, int index) { Attach(param); Input.Insert(Math.Min(index, Input.Count), param); return true; }
        public bool RegisterOutputParam(IGH_Param param) => RegisterOutputParam(param, Output.Count);
        public bool RegisterOutputParam(IGH_Param param, int index) { Attach(param); Output.Insert(Math.Min(index, Output.Count), param); return true; }
        public bool UnregisterInputParameter(IGH_Param param) => UnregisterInputParameter(param, true);
        public bool UnregisterInputParameter(IGH_Param param, bool isolate) { if (isolate) param.RemoveAllSources(); return Input.Remove(param); }
        public bool UnregisterOutputParameter(IGH_Param param) => UnregisterOutputParameter(param, true);
        public bool UnregisterOutputParameter(IGH_Param param, bool isolate)
        {
            if (isolate) foreach (var r in param.Recipients.ToList()) r.RemoveSource(param);
            return Output.Remove(param);
        }
        public void OnParametersChanged() { _owner.OnObjectChanged(GH_ObjectEventType.Layout); _owner.Attributes?.ExpireLayout(); }
        private void Attach(IGH_Param param) { param.Attributes = new GH_LinkedParamAttributes(param, _owner.Attributes); }
        public IEnumerable<IGH_Param> All => Input.Concat(Output);
    }

    /// <summary>A component: registers its params, and the solution calls SolveInstance once per iteration.</summary>
    public abstract class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            CreateAttributes();
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        public string Message { get; set; }
        public bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => Params.Output.OfType<IGH_PreviewObject>().Any(p => p.IsPreviewCapable);
        public int RunCount { get; private set; }
        public int Iteration { get; private set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }
        public virtual bool AppendMenuItemsBase => true;

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);
        /// <summary>
        /// Only the component's additional items are appended here; Grasshopper's own component
        /// menu also adds its standard items, such as preview, enable and bake, before these.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }

        public override void ClearData()
        {
            base.ClearData();
            foreach (var p in Params.All) p.ClearData();
        }

        public override void CollectData()
        {
            foreach (var p in Params.Input) p.CollectData();
        }

        /// <summary>Runs SolveInstance once per item of the longest item-access input (once if none).</summary>
        public override void ComputeData()
        {
            Phase = GH_SolutionPhase.Computing;
            foreach (var p in Params.Output) p.ClearData();
            var access = new GH_DataAccess(this);
            var count = access.IterationCount();
            RunCount = 0;
            BeforeSolveInstance();
            try
            {
                for (Iteration = 0; Iteration < count; Iteration++)
                {
                    access.Iteration = Iteration;
                    if (!access.MissingRequired()) SolveInstance(access);
                    RunCount++;
                }
                Phase = GH_SolutionPhase.Computed;
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, (ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex).Message);
                Phase = GH_SolutionPhase.Failed;
            }
            AfterSolveInstance();
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("Message", Message ?? string.Empty);
            writer.SetBoolean("Hidden", Hidden);
            for (var i = 0; i < Params.Input.Count; i++) WriteParam(writer.CreateChunk("param_input", i), Params.Input[i]);
            for (var i = 0; i < Params.Output.Count; i++) WriteParam(writer.CreateChunk("param_output", i), Params.Output[i]);
            return base.Write(writer);
        }

        private static void WriteParam(GH_IWriter chunk, IGH_Param p)
        {
            chunk.SetGuid("TypeGuid", p.ComponentGuid);
            chunk.SetString("Type", p.GetType().AssemblyQualifiedName);
            p.Write(chunk);
            chunk.SetString("ParamName", p.Name ?? string.Empty);
        }

        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("Message")) Message = reader.GetString("Message");
            if (reader.ItemExists("Hidden")) Hidden = reader.GetBoolean("Hidden");
            ReadParams(reader, "param_input", Params.Input, true);
            ReadParams(reader, "param_output", Params.Output, false);
            return base.Read(reader);
        }

        /// <summary>Params are matched by index; missing ones, or ones of another type (variable components), are made from their saved type.</summary>
        private void ReadParams(GH_IReader reader, string name, List<IGH_Param> list, bool input)
        {
            for (var i = 0; reader.FindChunk(name, i) is { } chunk; i++)
            {
                var type = Type.GetType(chunk.GetString("Type"));
                if (i >= list.Count || (type != null && list[i].GetType() != type))
                {
                    if (type == null || Activator.CreateInstance(type) is not IGH_Param created) return;
                    if (i < list.Count) list.RemoveAt(i);
                    if (input) Params.RegisterInputParam(created, i); else Params.RegisterOutputParam(created, i);
                }
                if (chunk.ItemExists("ParamName")) list[i].Name = chunk.GetString("ParamName");
                list[i].Read(chunk);
            }
        }

        public abstract class GH_ParamManager
        {
            protected readonly GH_Component Owner;
            protected GH_ParamManager(GH_Component owner) { Owner = owner; }
            protected abstract List<IGH_Param> List { get; }
            protected abstract void Register(IGH_Param param);
            public int ParamCount => List.Count;
            public IGH_Param this[int index] => List[index];
            public int AddParameter(IGH_Param param) { Register(param); return List.Count - 1; }
            public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            {
                param.Name = name; param.NickName = nickname; param.Description = description; param.Access = access;
                return AddParameter(param);
            }
            private int Add<TParam>(TParam p, string name, string nickname, string description, GH_ParamAccess access, object[] defaults) where TParam : IGH_Param
            {
                var index = AddParameter(p, name, nickname, description, access);
                if (defaults.Length > 0 && p is GH_PersistentParam<GH_Number> or GH_PersistentParam<GH_Integer> or GH_PersistentParam<GH_Boolean> or GH_PersistentParam<GH_String> or GH_PersistentParam<GH_Point> or GH_PersistentParam<IGH_Goo>)
                    p.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) }).Invoke(p, new object[] { defaults });
                return index;
            }
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access, new object[0]);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(new Param_String(), name, nickname, description, access, new object[] { @default });
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Boolean(), name, nickname, description, access, new object[0]);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new Param_Boolean(), name, nickname, description, access, new object[] { @default });
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access, new object[0]);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(), name, nickname, description, access, new object[] { @default });
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, nickname, description, access, new object[0]);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(), name, nickname, description, access, new object[] { @default });
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access, new object[0]);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Geometry(), name, nickname, description, access, new object[0]);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access, new object[0]);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Mesh(), name, nickname, description, access, new object[0]);
        }

        public sealed class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner) { }
            protected override List<IGH_Param> List => Owner.Params.Input;
            protected override void Register(IGH_Param param) => Owner.Params.RegisterInputParam(param);
        }

        public sealed class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner) { }
            protected override List<IGH_Param> List => Owner.Params.Output;
            protected override void Register(IGH_Param param) => Owner.Params.RegisterOutputParam(param);
        }
    }

    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetData(string name, object data);
        bool SetDataList(int index, System.Collections.IEnumerable data);
        bool SetDataList(string name, System.Collections.IEnumerable data);
        bool SetDataTree(int index, IGH_Structure tree);
        void AbortComponentSolution();
    }

    /// <summary>Hands each iteration its inputs and collects the outputs.</summary>
    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _owner;
        internal GH_DataAccess(GH_Component owner) { _owner = owner; }
        public int Iteration { get; set; }
        private IGH_Param In(int i) => _owner.Params.Input[i];
        private IGH_Param Out(int i) => _owner.Params.Output[i];
        private int InIndex(string name) => _owner.Params.Input.FindIndex(p => p.Name == name || p.NickName == name);
        private int OutIndex(string name) => _owner.Params.Output.FindIndex(p => p.Name == name || p.NickName == name);

        // Item inputs line up branch by branch: iteration i takes the i-th item (the last one when shorter).
        private List<object> Items(IGH_Param p) => p.VolatileData.AllData(false).Cast<object>().ToList();

        /// <summary>
        /// Unlike Grasshopper, which matches input trees branch by branch, this stub flattens each
        /// item-access input across all its branches and runs as many times as the longest one. For
        /// example, item inputs of 3 and 5 items give 5 iterations, with the shorter input
        /// repeating its last item. If any item input is empty it runs once.
        /// </summary>
        internal int IterationCount()
        {
            var counts = _owner.Params.Input.Where(p => p.Access == GH_ParamAccess.item).Select(p => Items(p).Count).ToList();
            if (counts.Count == 0) return 1;
            return counts.Any(c => c == 0) ? 1 : counts.Max();
        }

        internal bool MissingRequired()
        {
            foreach (var p in _owner.Params.Input.Where(p => !p.Optional && p.VolatileDataCount == 0))
            {
                _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
                return true;
            }
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= _owner.Params.Input.Count) return false;
            var items = Items(In(index));
            if (items.Count == 0) return false;
            var item = items[Math.Min(Iteration, items.Count - 1)];
            return Cast(item, out destination, In(index));
        }
        public bool GetData<T>(string name, ref T destination) => GetData(InIndex(name), ref destination);

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= _owner.Params.Input.Count) return false;
            var items = Items(In(index));
            if (items.Count == 0) return false;
            foreach (var item in items) if (Cast(item, out T value, In(index))) list.Add(value);
            return true;
        }
        public bool GetDataList<T>(string name, List<T> list) => GetDataList(InIndex(name), list);

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            if (index < 0 || index >= _owner.Params.Input.Count) return false;
            var source = In(index).VolatileData;
            for (var i = 0; i < source.PathCount; i++)
            {
                var branch = tree.EnsurePath(source.get_Path(i));
                foreach (var item in source.get_Branch(i)) if (item is T t) branch.Add(t); else if (Cast(item, out T c, In(index))) branch.Add(c);
            }
            return true;
        }

        private static bool Cast<T>(object item, out T value, IGH_Param p)
        {
            value = default;
            if (item == null) return false;
            if (item is T direct) { value = direct; return true; }
            if (item is IGH_Goo goo)
            {
                if (goo.CastTo(out value)) return true;
                if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)) && !typeof(T).IsInterface && !typeof(T).IsAbstract)
                {
                    var target = (IGH_Goo)Activator.CreateInstance(typeof(T));
                    if (target.CastFrom(goo)) { value = (T)target; return true; }
                }
            }
            (p as GH_ActiveObject)?.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {(item as IGH_Goo)?.TypeName ?? item.GetType().Name} to {typeof(T).Name}");
            return false;
        }

        private GH_Path OutPath => new GH_Path(Iteration);

        public bool SetData(int index, object data)
        {
            if (index < 0 || index >= _owner.Params.Output.Count) return false;
            // Output paths here never follow the input tree. SetData always writes to branch {0}
            // at the iteration's slot, and SetDataList writes iteration i to branch {i}.
            // Grasshopper instead derives output paths from the input branches.
            return Out(index).AddVolatileData(new GH_Path(0), Iteration, data);
        }
        public bool SetData(string name, object data) => SetData(OutIndex(name), data);

        public bool SetDataList(int index, System.Collections.IEnumerable data)
        {
            if (index < 0 || index >= _owner.Params.Output.Count) return false;
            Out(index).AddVolatileDataList(OutPath, (data ?? new object[0]).Cast<object>());
            return true;
        }
        public bool SetDataList(string name, System.Collections.IEnumerable data) => SetDataList(OutIndex(name), data);

        public bool SetDataTree(int index, IGH_Structure tree)
        {
            if (index < 0 || index >= _owner.Params.Output.Count || tree == null) return false;
            Out(index).AddVolatileDataTree(tree);
            return true;
        }

        /// <summary>
        /// This only adds a warning, and the loop in ComputeData goes on with the remaining
        /// iterations. In Grasshopper, aborting stops the component's further iterations.
        /// </summary>
        public void AbortComponentSolution() => _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Solution aborted");
    }
}
