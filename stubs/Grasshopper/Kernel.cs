// Stand-in for Grasshopper (the host program): not the real product; only the members DaltaLor calls.
using System.Drawing;
using System.Windows.Forms;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    [Flags] public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32, senary = 64, septenary = 128, obscure = 256 }
    public enum GH_ParamWireDisplay { @default, faint, hidden }
    public enum GH_ParameterSide { Input, Output }
    public enum GH_ParamKind { unknown, floating, input, output }
    public enum GH_ParamData { unknown, @void, local, remote }
    public enum GH_DataMapping { None, Flatten, Graft }
    public enum GH_SolutionPhase { Blank, Collecting, Collected, Computing, Computed, Failed }
    public enum GH_ObjectEventType { NickName, NickNameAccepted, Icon, IconDisplayMode, Layout, Enabled, Preview, Selection, Sources, DataMatching, PersistentData, Options, Custom }
    public enum GH_LoadingInstruction { Continue, Abort }
    public enum GH_PreviewMode { Disabled, Wireframe, Shaded }
    public enum GH_DocumentContext { None, Loaded, Unloaded, Open, Close, Lock, Unlock }

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription, GH_ISerializable
    {
        IGH_Attributes Attributes { get; set; }
        GH_Exposure Exposure { get; }
        Bitmap Icon_24x24 { get; }
        bool MutableNickName { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        void ExpirePreview(bool redraw);
        void NewInstanceGuid();
        void NewInstanceGuid(Guid id);
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        void DocumentContextChanged(GH_Document document, GH_DocumentContext context);
        bool AppendMenuItems(ToolStripDropDown menu);
        void RecordUndoEvent(string name);
        void OnObjectChanged(GH_ObjectEventType type);
        event Action<IGH_DocumentObject, GH_ObjectChangedEventArgs> ObjectChanged;
        event Action<IGH_DocumentObject, GH_SolutionExpiredEventArgs> SolutionExpired;
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_SolutionPhase Phase { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearRuntimeMessages();
        void ClearData();
        void CollectData();
        void ComputeData();
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        void DrawViewportWires(IGH_PreviewArgs args);
        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        void AddSource(IGH_Param source, int index);
        void RemoveSource(IGH_Param source);
        void RemoveSource(Guid sourceId);
        void RemoveAllSources();
        void ClearProxySources();
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        GH_ParamKind Kind { get; }
        GH_ParamData DataType { get; }
        GH_DataMapping DataMapping { get; set; }
        GH_ParamWireDisplay WireDisplay { get; set; }
        bool Simplify { get; set; }
        bool Reverse { get; set; }
        Type Type { get; }
        string TypeName { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        bool AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, IEnumerable<object> list);
        bool AddVolatileDataTree(IGH_Structure tree);
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        IGH_InstanceDescription Desc { get; }
        GH_Exposure Exposure { get; }
        Type Type { get; }
        Guid LibraryGuid { get; }
        bool Obsolete { get; }
        Bitmap Icon { get; }
        string Location { get; }
        IGH_DocumentObject CreateInstance();
    }

    public sealed class GH_ObjectChangedEventArgs : EventArgs
    {
        public GH_ObjectChangedEventArgs(IGH_DocumentObject obj, GH_ObjectEventType type) { Object = obj; Type = type; }
        public IGH_DocumentObject Object { get; }
        public GH_ObjectEventType Type { get; }
    }

    public sealed class GH_SolutionExpiredEventArgs : EventArgs { }

    /// <summary>The base of everything on the canvas: identity, attributes, menu, state chunks.</summary>
    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        private Guid _instanceGuid = Guid.NewGuid();
        private string _nickName;
        internal GH_Document Document;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; _nickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName
        {
            get => _nickName;
            set { if (_nickName == value) return; _nickName = value; OnObjectChanged(GH_ObjectEventType.NickName); }
        }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid => _instanceGuid;
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        public virtual bool Obsolete => false;
        public bool MutableNickName { get; set; } = true;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        public IGH_Attributes Attributes
        {
            get { if (m_attributes == null) CreateAttributes(); return m_attributes; }
            set => m_attributes = value;
        }
        public abstract void CreateAttributes();

        public event Action<IGH_DocumentObject, GH_ObjectChangedEventArgs> ObjectChanged;
        public event Action<IGH_DocumentObject, GH_SolutionExpiredEventArgs> SolutionExpired;
        public void OnObjectChanged(GH_ObjectEventType type) => ObjectChanged?.Invoke(this, new GH_ObjectChangedEventArgs(this, type));
        protected void OnSolutionExpired() => SolutionExpired?.Invoke(this, new GH_SolutionExpiredEventArgs());

        public virtual GH_Document OnPingDocument() => Document ?? (Attributes?.Parent?.DocObject as GH_DocumentObject)?.Document;
        public void NewInstanceGuid() => NewInstanceGuid(Guid.NewGuid());
        public virtual void NewInstanceGuid(Guid id) => _instanceGuid = id;

        public virtual void ExpireSolution(bool recompute)
        {
            var doc = OnPingDocument();
            doc?.ExpireDownstream(this);
            if (doc == null) ClearDataOnExpire();
            OnSolutionExpired();
            if (recompute) doc?.NewSolution(false);
        }
        internal virtual void ClearDataOnExpire() { }
        /// <summary>
        /// This stub does nothing here, whereas Grasshopper marks the object's preview as out of
        /// date and, when redraw is true, asks the display to refresh.
        /// </summary>
        public virtual void ExpirePreview(bool redraw) { }

        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }
        public virtual void MovedBetweenDocuments(GH_Document oldDocument, GH_Document newDocument) { }

        public void RecordUndoEvent(string name) => OnPingDocument()?.UndoUtil.RecordEvent(name, this);

        // Context menu: the host builds it, the object adds its own items.
        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            // This stub adds only the object's own items, whereas Grasshopper's version also puts
            // its standard entries, such as the preview and enable toggles, around them.
            AppendAdditionalMenuItems(menu);
            return true;
        }
        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) => Menu_AppendItem(menu, text, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click) => Menu_AppendItem(menu, text, click, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled) => Menu_AppendItem(menu, text, click, enabled, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, Image icon, bool enabled, bool @checked)
        {
            var item = Menu_AppendItem(menu, text, click, enabled, @checked);
            item.Image = icon;
            return item;
        }
        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var separator = new ToolStripSeparator();
            menu.Items.Add(separator);
            return separator;
        }

        /// <summary>Identity and layout; subclasses add their own state.</summary>
        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name ?? string.Empty);
            writer.SetString("NickName", NickName ?? string.Empty);
            writer.SetString("Description", Description ?? string.Empty);
            if (m_attributes != null)
            {
                var a = writer.CreateChunk("Attributes");
                a.SetDouble("PivotX", m_attributes.Pivot.X);
                a.SetDouble("PivotY", m_attributes.Pivot.Y);
                a.SetDouble("Width", m_attributes.Bounds.Width);
                a.SetDouble("Height", m_attributes.Bounds.Height);
                a.SetDouble("X", m_attributes.Bounds.X);
                a.SetDouble("Y", m_attributes.Bounds.Y);
            }
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("InstanceGuid")) _instanceGuid = reader.GetGuid("InstanceGuid");
            if (reader.ItemExists("Name")) Name = reader.GetString("Name");
            if (reader.ItemExists("NickName")) _nickName = reader.GetString("NickName");
            if (reader.ItemExists("Description")) Description = reader.GetString("Description");
            var a = reader.FindChunk("Attributes");
            if (a != null)
            {
                if (m_attributes == null) CreateAttributes();
                m_attributes.Pivot = new PointF((float)a.GetDouble("PivotX"), (float)a.GetDouble("PivotY"));
                if (a.ItemExists("Width")) m_attributes.Bounds = new RectangleF(a.ItemExists("X") ? new PointF((float)a.GetDouble("X"), (float)a.GetDouble("Y")) : m_attributes.Pivot, new SizeF((float)a.GetDouble("Width"), (float)a.GetDouble("Height")));
            }
            return true;
        }

        public override string ToString() => $"{Name} ({NickName})";
    }

    /// <summary>Objects that take part in solutions: runtime messages, phase, lock.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();
        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }
        public bool Locked { get; set; }
        public GH_SolutionPhase Phase { get; set; } = GH_SolutionPhase.Blank;
        public GH_RuntimeMessageLevel RuntimeMessageLevel => _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) { if (!_messages.Contains((level, text))) _messages.Add((level, text)); }
        public void ClearRuntimeMessages() => _messages.Clear();
        public virtual void ClearData() { ClearRuntimeMessages(); Phase = GH_SolutionPhase.Blank; }
        internal override void ClearDataOnExpire() => ClearData();
        public virtual void CollectData() { }
        public virtual void ComputeData() { }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("Locked", Locked);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("Locked")) Locked = reader.GetBoolean("Locked");
            return base.Read(reader);
        }
    }
}
