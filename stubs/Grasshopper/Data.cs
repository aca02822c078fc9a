// Stand-in for Grasshopper (the host program): not the real product; only the members DaltaLor calls.
using System.Collections;
using System.Globalization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] _indices;
        public GH_Path() : this(0) { }
        public GH_Path(params int[] indices) { _indices = (indices ?? new int[0]).ToArray(); }
        public GH_Path(GH_Path other) : this(other._indices) { }
        public int[] Indices => _indices.ToArray();
        public int Length => _indices.Length;
        public int this[int index] => _indices[index];
        public GH_Path AppendElement(int index) => new GH_Path(_indices.Concat(new[] { index }).ToArray());
        public bool Equals(GH_Path other) => other != null && _indices.SequenceEqual(other._indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => _indices.Aggregate(17, (h, i) => h * 31 + i);
        public int CompareTo(GH_Path other)
        {
            for (var i = 0; i < Math.Min(_indices.Length, other._indices.Length); i++)
                if (_indices[i] != other._indices[i]) return _indices[i].CompareTo(other._indices[i]);
            return _indices.Length.CompareTo(other._indices.Length);
        }
        public override string ToString() => "{" + string.Join(";", _indices) + "}";
    }

    public interface IGH_Structure
    {
        int PathCount { get; }
        int DataCount { get; }
        IList<GH_Path> Paths { get; }
        GH_Path get_Path(int index);
        IList get_Branch(int index);
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        void Clear();
    }

    /// <summary>A tree: ordered branches of goo under paths.</summary>
    public class GH_Structure<T> : IGH_Structure, IEnumerable<T> where T : IGH_Goo
    {
        private readonly SortedDictionary<GH_Path, List<T>> _branches = new SortedDictionary<GH_Path, List<T>>();
        public GH_Structure() { }
        public int PathCount => _branches.Count;
        public int DataCount => _branches.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;
        public IList<GH_Path> Paths => _branches.Keys.ToList();
        public IList<List<T>> Branches => _branches.Values.ToList();
        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch)) _branches[path] = branch = new List<T>();
            return branch;
        }
        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));
        public void Append(T item, GH_Path path) => EnsurePath(path).Add(item);
        public void Append(T item) => Append(item, new GH_Path(0));
        public void AppendRange(IEnumerable<T> items, GH_Path path) => EnsurePath(path).AddRange(items);
        public void AppendRange(IEnumerable<T> items) => AppendRange(items, new GH_Path(0));
        public GH_Path get_Path(int index) => _branches.Keys.ElementAt(index);
        public List<T> get_DataList(int index) => _branches.Values.ElementAt(index);
        public List<T> get_DataList(GH_Path path) => _branches.TryGetValue(path, out var b) ? b : null;
        IList IGH_Structure.get_Branch(int index) => get_DataList(index);
        IList IGH_Structure.get_Branch(GH_Path path) => get_DataList(path);
        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => _branches.Values.SelectMany(b => b).Where(i => !skipNulls || i != null).Cast<IGH_Goo>();
        public void Clear() => _branches.Clear();
        public GH_Structure<T> Duplicate()
        {
            var copy = new GH_Structure<T>();
            foreach (var b in _branches) copy.AppendRange(b.Value.Select(i => i == null ? i : (T)i.Duplicate()), b.Key);
            return copy;
        }
        public IEnumerator<T> GetEnumerator() => _branches.Values.SelectMany(b => b).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => $"Tree ({PathCount} branches, {DataCount} items)";
    }
}

namespace Grasshopper
{
    /// <summary>The script-facing tree of plain values.</summary>
    public class DataTree<T>
    {
        private readonly SortedDictionary<GH_Path, List<T>> _branches = new SortedDictionary<GH_Path, List<T>>();
        public int BranchCount => _branches.Count;
        public int DataCount => _branches.Values.Sum(b => b.Count);
        public IList<GH_Path> Paths => _branches.Keys.ToList();
        public List<T> EnsurePath(GH_Path path) { if (!_branches.TryGetValue(path, out var b)) _branches[path] = b = new List<T>(); return b; }
        public void Add(T item, GH_Path path) => EnsurePath(path).Add(item);
        public void AddRange(IEnumerable<T> items, GH_Path path) => EnsurePath(path).AddRange(items);
        public GH_Path Path(int index) => _branches.Keys.ElementAt(index);
        public List<T> Branch(int index) => _branches.Values.ElementAt(index);
        public List<T> Branch(GH_Path path) => _branches.TryGetValue(path, out var b) ? b : null;
        public IEnumerable<T> AllData() => _branches.Values.SelectMany(b => b);
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        object ScriptVariable();
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        IGH_GeometricGoo DuplicateGeometry();
        bool LoadGeometry(RhinoDoc doc);
        IGH_GeometricGoo DuplicateGeometricGoo();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo() { }
        protected GH_Goo(T value) { Value = value; }
        public T m_value;
        public virtual T Value { get => m_value; set => m_value = value; }
        public virtual bool IsValid => m_value != null;
        public virtual string TypeName => typeof(T).Name;
        public virtual string TypeDescription => TypeName;
        public virtual IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
        public virtual object ScriptVariable() => Value;
        public virtual bool CastFrom(object source)
        {
            source = source is IGH_Goo goo ? goo.ScriptVariable() : source;
            if (source is T t) { Value = t; return true; }
            try { if (source is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T))) { Value = (T)Convert.ChangeType(source, typeof(T), CultureInfo.InvariantCulture); return true; } } catch (FormatException) { } catch (InvalidCastException) { }
            return false;
        }
        public virtual bool CastTo<Q>(out Q target)
        {
            if (Value is Q q) { target = q; return true; }
            if (typeof(Q) == typeof(string)) { target = (Q)(object)ToString(); return true; }
            try { if (Value is IConvertible) { target = (Q)Convert.ChangeType(Value, typeof(Q), CultureInfo.InvariantCulture); return true; } } catch (FormatException) { } catch (InvalidCastException) { }
            target = default;
            return false;
        }
        public override string ToString() => Value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Value?.ToString() ?? "<null>";
    }

    public sealed class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override bool IsValid => RhinoMath.IsValid(Value);
        public override string TypeName => "Number";
    }

    public sealed class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Integer";
    }

    public sealed class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Boolean";
        public override string ToString() => Value ? "True" : "False";
    }

    public sealed class GH_String : GH_Goo<string>
    {
        public GH_String() : base(string.Empty) { }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";
    }

    public sealed class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
        public override string TypeName => "Generic Data";
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }
        public abstract BoundingBox Boundingbox { get; }
        public IGH_GeometricGoo DuplicateGeometry() => (IGH_GeometricGoo)Duplicate();
        /// <summary>
        /// This always reports success without loading anything, where Grasshopper's geometric goo
        /// reloads referenced geometry from the Rhino document.
        /// </summary>
        public bool LoadGeometry(RhinoDoc doc) => true;
        public IGH_GeometricGoo DuplicateGeometricGoo() => DuplicateGeometry();
        public override bool IsValid => Boundingbox.IsValid;
    }

    public sealed class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override string TypeName => "Point";
        public override BoundingBox Boundingbox => new BoundingBox(Value, Value);
        public override bool CastFrom(object source)
        {
            if (base.CastFrom(source)) return true;
            var xyz = ((source as IGH_Goo)?.ScriptVariable() ?? source) is string text ? text.Trim('{', '}', ' ').Split(',') : new string[0];
            if (xyz.Length != 3 || !xyz.All(c => double.TryParse(c, NumberStyles.Float, CultureInfo.InvariantCulture, out _))) return false;
            Value = new Point3d(double.Parse(xyz[0], CultureInfo.InvariantCulture), double.Parse(xyz[1], CultureInfo.InvariantCulture), double.Parse(xyz[2], CultureInfo.InvariantCulture));
            return true;
        }
    }

    public sealed class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Vector";
    }

    public sealed class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Plane";
    }

    public class GH_GeometryGoo<T> : GH_GeometricGoo<T> where T : GeometryBase
    {
        public GH_GeometryGoo() { }
        public GH_GeometryGoo(T value) : base(value) { }
        public override BoundingBox Boundingbox => Value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override IGH_Goo Duplicate() { var copy = (GH_GeometryGoo<T>)MemberwiseClone(); copy.m_value = (T)Value?.Duplicate(); return copy; }
    }

    public sealed class GH_Curve : GH_GeometryGoo<Curve> { public GH_Curve() { } public GH_Curve(Curve value) : base(value) { } public override string TypeName => "Curve"; }
    public sealed class GH_Brep : GH_GeometryGoo<Brep> { public GH_Brep() { } public GH_Brep(Brep value) : base(value) { } public override string TypeName => "Brep"; }
    public sealed class GH_Surface : GH_GeometryGoo<Brep> { public GH_Surface() { } public GH_Surface(Brep value) : base(value) { } public override string TypeName => "Surface"; }
    public sealed class GH_Mesh : GH_GeometryGoo<Mesh> { public GH_Mesh() { } public GH_Mesh(Mesh value) : base(value) { } public override string TypeName => "Mesh"; }
}

namespace Grasshopper.Kernel
{
    /// <summary>
    /// ToGoo turns a Line into a GH_Curve holding a LineCurve, where Grasshopper has a separate
    /// GH_Line goo for lines.
    /// </summary>
    public static class GH_Convert
    {
        /// <summary>Wraps a plain value in the matching goo; unknown objects go in a GH_ObjectWrapper.</summary>
        public static IGH_Goo ToGoo(object data) => data switch
        {
            null => null,
            IGH_Goo goo => goo,
            double d => new GH_Number(d),
            float f => new GH_Number(f),
            int i => new GH_Integer(i),
            long l => new GH_Number(l),
            bool b => new GH_Boolean(b),
            string s => new GH_String(s),
            Point3d p => new GH_Point(p),
            Vector3d v => new GH_Vector(v),
            Plane pl => new GH_Plane(pl),
            Line line => new GH_Curve(new LineCurve(line)),
            Sphere sphere => new GH_Brep(sphere.ToBrep()),
            Brep brep => new GH_Brep(brep),
            Mesh mesh => new GH_Mesh(mesh),
            Curve curve => new GH_Curve(curve),
            _ => new GH_ObjectWrapper(data)
        };
    }
}
