// Stand-in for Grasshopper (the host program): not the real product; only the members DaltaLor calls.
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    /// <summary>A parameter: wires (Sources/Recipients) and the volatile data of the last solution.</summary>
    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_PreviewObject where T : class, IGH_Goo
    {
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly List<IGH_Param> _recipients = new List<IGH_Param>();
        protected GH_Structure<T> m_data = new GH_Structure<T>();

        protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory) { Access = access; }

        public IList<IGH_Param> Sources => _sources;
        public IList<IGH_Param> Recipients => _recipients;
        public int SourceCount => _sources.Count;
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public GH_ParamWireDisplay WireDisplay { get; set; }
        /// <summary>
        /// This stub only stores Simplify, and CollectData never applies it, whereas Grasshopper
        /// simplifies the collected paths when it is set; this stub's Write does not save it
        /// either.
        /// </summary>
        public bool Simplify { get; set; }
        public bool Reverse { get; set; }
        public bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => typeof(IGH_GeometricGoo).IsAssignableFrom(typeof(T));
        public Type Type => typeof(T);
        public virtual string TypeName => typeof(T).Name.Replace("GH_", string.Empty);
        public GH_ParamKind Kind => Attributes?.Parent == null ? GH_ParamKind.floating : ((GH_Component)Attributes.Parent.DocObject).Params.Input.Contains(this) ? GH_ParamKind.input : GH_ParamKind.output;
        public virtual GH_ParamData DataType => SourceCount > 0 ? GH_ParamData.remote : GH_ParamData.@void;
        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        public void AddSource(IGH_Param source) => AddSource(source, _sources.Count);
        public void AddSource(IGH_Param source, int index)
        {
            if (source == null || source == this || _sources.Contains(source)) return;
            _sources.Insert(Math.Min(index, _sources.Count), source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
            OnObjectChanged(GH_ObjectEventType.Sources);
        }
        public void RemoveSource(IGH_Param source)
        {
            if (!_sources.Remove(source)) return;
            source.Recipients.Remove(this);
            OnObjectChanged(GH_ObjectEventType.Sources);
        }
        public void RemoveSource(Guid sourceId) { foreach (var s in _sources.Where(s => s.InstanceGuid == sourceId).ToList()) RemoveSource(s); }
        /// <summary>
        /// This stub does nothing here, whereas Grasshopper drops the proxy sources that stand in
        /// for unresolved wires after a file is loaded.
        /// </summary>
        public void ClearProxySources() { }
        public void RemoveAllSources() { foreach (var s in _sources.ToList()) RemoveSource(s); }

        public override void ClearData() { base.ClearData(); m_data.Clear(); }

        /// <summary>Copies the sources' data in (or the param's own data when it has none).</summary>
        public override void CollectData()
        {
            m_data.Clear();
            if (SourceCount == 0) { CollectVolatileData_Custom(); }
            else
                foreach (var source in _sources)
                {
                    var tree = source.VolatileData;
                    for (var i = 0; i < tree.PathCount; i++)
                    {
                        var path = tree.get_Path(i);
                        var branch = m_data.EnsurePath(path);
                        foreach (var item in tree.get_Branch(i)) branch.Add(Convert(item));
                    }
                }
            if (DataMapping == GH_DataMapping.Flatten) { var all = m_data.ToList(); m_data.Clear(); m_data.AppendRange(all, new GH_Path(0)); }
            else if (DataMapping == GH_DataMapping.Graft)
            {
                var old = m_data.Duplicate(); m_data.Clear();
                foreach (var path in old.Paths) { var b = old.get_DataList(path); for (var i = 0; i < b.Count; i++) m_data.Append(b[i], path.AppendElement(i)); }
            }
            if (Reverse) foreach (var path in m_data.Paths) m_data.get_DataList(path).Reverse();
            Phase = GH_SolutionPhase.Collected;
        }

        protected virtual void CollectVolatileData_Custom() { }

        internal T Convert(object item)
        {
            if (item == null) return null;
            if (item is T t) return t;
            var raw = item is IGH_Goo g ? g.ScriptVariable() : item;
            if (typeof(T) == typeof(IGH_Goo) || typeof(T) == typeof(IGH_GeometricGoo)) return GH_Convert.ToGoo(raw) as T;
            var target = (T)Activator.CreateInstance(typeof(T));
            if (target.CastFrom(item)) return target;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {item.GetType().Name} to {TypeName}");
            return null;
        }

        public bool AddVolatileData(GH_Path path, int index, object data)
        {
            var goo = Convert(data);
            if (goo == null && data != null) return false;
            m_data.Append(goo, path);
            return true;
        }
        public void AddVolatileDataList(GH_Path path, IEnumerable<object> list) { var branch = m_data.EnsurePath(path); foreach (var item in list) branch.Add(Convert(item)); }
        public bool AddVolatileDataTree(IGH_Structure tree)
        {
            for (var i = 0; i < tree.PathCount; i++) AddVolatileDataList(tree.get_Path(i), tree.get_Branch(i).Cast<object>());
            return true;
        }

        public override void CreateAttributes() => m_attributes = new GH_FloatingParamAttributes(this);
        /// <summary>
        /// Only GH_Brep items are drawn in this stub, so curves, points, meshes and other geometry
        /// in the parameter show no preview, whereas Grasshopper previews every kind of geometry a
        /// parameter holds; the same holds for the shaded pass on the next line.
        /// </summary>
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { foreach (var b in m_data.AllData(true).OfType<GH_Brep>()) args.Display.DrawBrepWires(b.Value, args.WireColour, 1); }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { foreach (var b in m_data.AllData(true).OfType<GH_Brep>()) args.Display.DrawBrepShaded(b.Value, args.ShadeMaterial); }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("Access", (int)Access);
            writer.SetBoolean("Optional", Optional);
            writer.SetInt32("Mapping", (int)DataMapping);
            writer.SetInt32("WireDisplay", (int)WireDisplay);
            writer.SetBoolean("Hidden", Hidden);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("Access")) Access = (GH_ParamAccess)reader.GetInt32("Access");
            if (reader.ItemExists("Optional")) Optional = reader.GetBoolean("Optional");
            if (reader.ItemExists("Mapping")) DataMapping = (GH_DataMapping)reader.GetInt32("Mapping");
            if (reader.ItemExists("WireDisplay")) WireDisplay = (GH_ParamWireDisplay)reader.GetInt32("WireDisplay");
            if (reader.ItemExists("Hidden")) Hidden = reader.GetBoolean("Hidden");
            return base.Read(reader);
        }
    }

    /// <summary>A parameter that can hold its own (persistent) data, used when nothing is wired in.</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory, GH_ParamAccess.item) { }
        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();
        public int PersistentDataCount => PersistentData.DataCount;
        public override GH_ParamData DataType => SourceCount > 0 ? GH_ParamData.remote : PersistentData.IsEmpty ? GH_ParamData.@void : GH_ParamData.local;
        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var v in values)
            {
                if (v is IGH_Structure tree) { for (var i = 0; i < tree.PathCount; i++) PersistentData.AppendRange(tree.get_Branch(i).Cast<object>().Select(Convert), tree.get_Path(i)); }
                else PersistentData.Append(Convert(v), new GH_Path(0));
            }
            OnObjectChanged(GH_ObjectEventType.PersistentData);
        }
        public void SetPersistentData(GH_Structure<T> data) { PersistentData.Clear(); foreach (var p in data.Paths) PersistentData.AppendRange(data.get_DataList(p), p); OnObjectChanged(GH_ObjectEventType.PersistentData); }
        protected override void CollectVolatileData_Custom()
        {
            foreach (var path in PersistentData.Paths) m_data.AppendRange(PersistentData.get_DataList(path).Select(i => i == null ? null : (T)i.Duplicate()), path);
        }

        public override bool Write(GH_IWriter writer)
        {
            var chunk = writer.CreateChunk("PersistentData");
            var k = 0;
            foreach (var path in PersistentData.Paths)
                foreach (var item in PersistentData.get_DataList(path))
                {
                    var text = GooText.Write(item);
                    // Any goo other than numbers, integers, booleans, text and points gets null
                    // from GooText and is not saved by this stub, whereas Grasshopper writes each
                    // persistent item through the item's own serialization, so curves and other
                    // geometry survive a save there.
                    if (text == null) continue;
                    var c = chunk.CreateChunk("Item", k++);
                    c.SetString("Path", string.Join(";", path.Indices));
                    c.SetString("Value", text);
                }
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            var chunk = reader.FindChunk("PersistentData");
            if (chunk != null)
            {
                PersistentData.Clear();
                foreach (var c in chunk.Chunks)
                {
                    var path = new GH_Path(c.GetString("Path").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray());
                    PersistentData.Append(Convert(GooText.Read(typeof(T), c.GetString("Value"))), path);
                }
            }
            return base.Read(reader);
        }
    }

    /// <summary>Text form of the simple goo kinds, for saving persistent data.</summary>
    internal static class GooText
    {
        public static string Write(IGH_Goo goo) => goo switch
        {
            GH_Number n => "n:" + n.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            GH_Integer i => "i:" + i.Value,
            GH_Boolean b => "b:" + b.Value,
            GH_String s => "s:" + s.Value,
            GH_Point p => "p:" + p.Value,
            _ => null
        };

        public static object Read(Type type, string text)
        {
            var value = text.Substring(2);
            switch (text[0])
            {
                case 'n': return double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                case 'i': return int.Parse(value);
                case 'b': return bool.Parse(value);
                case 'p': var c = value.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); return new Point3d(c[0], c[1], c[2]);
                default: return value;
            }
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public sealed class Param_Number : GH_PersistentParam<GH_Number> { public Param_Number() : base("Number", "Num", "Contains a collection of numbers", "Params", "Primitive") { } public override Guid ComponentGuid => new Guid("3e8ca6be-fda8-4aaf-b5c0-3c54c8bb7312"); }
    public sealed class Param_Integer : GH_PersistentParam<GH_Integer> { public Param_Integer() : base("Integer", "Int", "Contains a collection of integers", "Params", "Primitive") { } public override Guid ComponentGuid => new Guid("2e3ab970-8545-46bb-836c-1c11e5610bce"); }
    public sealed class Param_Boolean : GH_PersistentParam<GH_Boolean> { public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of booleans", "Params", "Primitive") { } public override Guid ComponentGuid => new Guid("cb95db89-6165-43b6-9c41-5702bc5bf137"); }
    public sealed class Param_String : GH_PersistentParam<GH_String> { public Param_String() : base("Text", "Txt", "Contains a collection of text", "Params", "Primitive") { } public override Guid ComponentGuid => new Guid("3ede854e-c753-40eb-84cb-b48008f14fd4"); }
    public sealed class Param_Point : GH_PersistentParam<GH_Point> { public Param_Point() : base("Point", "Pt", "Contains a collection of points", "Params", "Geometry") { } public override Guid ComponentGuid => new Guid("fbac3e32-f100-4292-8692-77240a42fd1a"); }
    public sealed class Param_Vector : GH_PersistentParam<GH_Vector> { public Param_Vector() : base("Vector", "Vec", "Contains a collection of vectors", "Params", "Geometry") { } public override Guid ComponentGuid => new Guid("16ef3e75-e315-4899-b531-d3166b42dac9"); }
    public sealed class Param_Plane : GH_PersistentParam<GH_Plane> { public Param_Plane() : base("Plane", "Pln", "Contains a collection of planes", "Params", "Geometry") { } public override Guid ComponentGuid => new Guid("4f8984c4-7c7a-4d69-b0a2-183cbb330d20"); }
    public sealed class Param_Curve : GH_PersistentParam<GH_Curve> { public Param_Curve() : base("Curve", "Crv", "Contains a collection of curves", "Params", "Geometry") { } public override Guid ComponentGuid => new Guid("d5967b9f-e8ee-436b-a8ad-29fdcecf32d5"); }
    public sealed class Param_Surface : GH_PersistentParam<GH_Surface> { public Param_Surface() : base("Surface", "Srf", "Contains a collection of surfaces", "Params", "Geometry") { } public override Guid ComponentGuid => new Guid("deaf8653-5528-4286-807c-3de8b8dad781"); }
    public sealed class Param_Brep : GH_PersistentParam<GH_Brep> { public Param_Brep() : base("Brep", "Brep", "Contains a collection of breps", "Params", "Geometry") { } public override Guid ComponentGuid => new Guid("919e146f-30ae-4aae-be34-4d72f555e7da"); }
    public sealed class Param_Mesh : GH_PersistentParam<GH_Mesh> { public Param_Mesh() : base("Mesh", "Mesh", "Contains a collection of meshes", "Params", "Geometry") { } public override Guid ComponentGuid => new Guid("1e936df3-0eea-4246-8549-514cb8862b7a"); }
    public sealed class Param_Geometry : GH_Param<IGH_GeometricGoo> { public Param_Geometry() : base("Geometry", "Geo", "Contains a collection of generic geometry", "Params", "Geometry", GH_ParamAccess.item) { } public override Guid ComponentGuid => new Guid("ac2bc2cb-70fb-4dd5-9c78-7e1ea97fe278"); }
    public sealed class Param_GenericObject : GH_PersistentParam<IGH_Goo> { public Param_GenericObject() : base("Generic Data", "Generic", "Contains a collection of generic data", "Params", "Primitive") { } public override Guid ComponentGuid => new Guid("8ec86459-bf01-4409-baee-174d0d2b13d0"); }
}

namespace Grasshopper.Kernel.Parameters.Hints { internal static class HintsNamespace { } }
namespace Grasshopper.Kernel.Expressions { internal static class ExpressionsNamespace { } }
