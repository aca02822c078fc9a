// Stand-in for RhinoCommon (the host program): not the real product; only the members DaltaLor calls.
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly Queue<(Delegate Method, object[] Args)> Pending = new Queue<(Delegate, object[])>();
        public static event EventHandler Idle;
        public static List<string> CommandHistory { get; } = new List<string>();

        /// <summary>Queued; the host's pump (RunPendingUiWork) runs it later on its own thread.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) { lock (Pending) Pending.Enqueue((method, args)); }

        public static int RunPendingUiWork()
        {
            var count = 0;
            while (true)
            {
                (Delegate Method, object[] Args) next;
                lock (Pending) { if (Pending.Count == 0) return count; next = Pending.Dequeue(); }
                next.Method.DynamicInvoke(next.Args);
                count++;
            }
        }

        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>
        /// Prints to the process console, where Rhino writes to its command-line window.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Knows the view commands: redraw, zoom extents and named standard views.</summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo) WriteLine(script);
            CommandHistory.Add(script);
            Commands.Command.Running++;
            try { return RunCommand(script); }
            finally { Commands.Command.Running--; }
        }

        private static bool RunCommand(string script)
        {
            var doc = RhinoDoc.ActiveDoc;
            var view = doc?.Views.ActiveView;
            if (view == null || string.IsNullOrWhiteSpace(script)) return false;
            var words = script.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.TrimStart('_', '-', '!').ToLowerInvariant()).ToArray();
            // Any script containing the word zoom zooms to extents whatever its options, and only
            // these few words are understood. Rhino would run the full command instead.
            if (words.Contains("zoom")) view.ActiveViewport.ZoomExtents(doc);
            else if (words.Contains("setview") || words.Contains("perspective") || words.Contains("top") || words.Contains("front") || words.Contains("right"))
                view.ActiveViewport.Name = words.LastOrDefault(w => w is "perspective" or "top" or "front" or "right") ?? view.ActiveViewport.Name;
            else if (!words.Contains("redraw")) return false;
            doc.Views.Redraw();
            return true;
        }
    }

    public sealed class RhinoDoc
    {
        private readonly List<(uint Id, string Name, Snapshot State)> _undo = new List<(uint, string, Snapshot)>();
        private uint _nextUndo = 1;
        public RhinoDoc()
        {
            Layers = new LayerTable(this);
            Materials = new MaterialTable();
            Objects = new ObjectTable();
            NamedViews = new NamedViewTable();
            Views = new ViewTable(this);
            Views.Init();
        }
        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public ObjectTable Objects { get; }
        public NamedViewTable NamedViews { get; }
        public ViewTable Views { get; }
        public bool UndoRecordingEnabled { get; set; } = true;
        public bool UndoRecordingIsActive { get; private set; }

        private sealed class Snapshot
        {
            public List<Layer> Layers; public List<Material> Materials; public List<RhinoObject> Objects;
        }

        public uint BeginUndoRecord(string description)
        {
            if (!UndoRecordingEnabled || UndoRecordingIsActive) return 0;
            UndoRecordingIsActive = true;
            _undo.Add((_nextUndo, description, new Snapshot { Layers = Layers.Items.Select(l => l.Clone()).ToList(), Materials = Materials.Items.Select(m => m.Clone()).ToList(), Objects = Objects.Items.ToList() }));
            return _nextUndo++;
        }

        public bool EndUndoRecord(uint id) { if (!UndoRecordingIsActive || _undo.Count == 0 || _undo[_undo.Count - 1].Id != id) return false; UndoRecordingIsActive = false; return true; }

        /// <summary>Puts the tables back as they were when the last record began.</summary>
        public bool Undo()
        {
            if (UndoRecordingIsActive || _undo.Count == 0) return false;
            var state = _undo[_undo.Count - 1].State;
            _undo.RemoveAt(_undo.Count - 1);
            Layers.Items.Clear(); Layers.Items.AddRange(state.Layers);
            Materials.Items.Clear(); Materials.Items.AddRange(state.Materials);
            Objects.Items.Clear(); Objects.Items.AddRange(state.Objects);
            return true;
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public static class Command
    {
        internal static int Running;

        /// <summary>True while a script command runs (RhinoApp.RunScript).</summary>
        public static bool InCommand() => Running > 0;
    }
}

namespace Rhino.Runtime
{
    /// <summary>JSON form {"version","archive3dm","data"}; data is base64 of the stand-in's own archive: type name, then the object's fields.</summary>
    public abstract class CommonObject
    {
        public string ToJSON()
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) { writer.Write(GetType().FullName); Write(writer); }
            return "{\"version\":10000,\"archive3dm\":80,\"data\":\"" + Convert.ToBase64String(stream.ToArray()) + "\"}";
        }

        public static CommonObject FromJSON(string json)
        {
            var data = System.Text.RegularExpressions.Regex.Match(json ?? string.Empty, "\"data\"\\s*:\\s*\"([^\"]+)\"");
            if (!data.Success) return null;
            using (var reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(data.Groups[1].Value))))
            {
                var type = typeof(CommonObject).Assembly.GetType(reader.ReadString());
                if (type == null || !typeof(CommonObject).IsAssignableFrom(type)) return null;
                var obj = (CommonObject)Activator.CreateInstance(type);
                obj.Read(reader);
                return obj;
            }
        }

        /// <summary>
        /// Rhino can serialize any CommonObject to JSON. Here ToJSON and FromJSON throw
        /// NotSupportedException for any type that does not override Write and Read.
        /// </summary>
        internal virtual void Write(BinaryWriter writer) => throw new NotSupportedException(GetType().Name + " has no archive form in the stand-in.");
        internal virtual void Read(BinaryReader reader) => throw new NotSupportedException(GetType().Name + " has no archive form in the stand-in.");
    }
}

namespace Rhino.DocObjects
{
    public abstract class UserStrings
    {
        private Dictionary<string, string> _strings = new Dictionary<string, string>();
        public bool SetUserString(string key, string value) { _strings[key] = value; return true; }
        public string GetUserString(string key) => _strings.TryGetValue(key, out var v) ? v : null;
        /// <summary>
        /// Does nothing in this stub, whereas RhinoCommon makes the object hold its own copy of its
        /// data.
        /// </summary>
        public void EnsurePrivateCopy() { }
        public void Dispose() { }
        protected T CloneStrings<T>() where T : UserStrings { var c = (T)MemberwiseClone(); c._strings = new Dictionary<string, string>(_strings); return c; }
    }

    public sealed class Layer : UserStrings, IDisposable
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; internal set; } = string.Empty;
        public Color Color { get; set; } = Color.Black;
        public int RenderMaterialIndex { get; set; } = -1;
        public Guid ParentLayerId { get; set; }
        public bool IsVisible { get; set; } = true;
        internal Layer Clone() => CloneStrings<Layer>();
    }

    public sealed class Material : UserStrings, IDisposable
    {
        public int Index { get; internal set; } = -1;
        public string Name { get; set; } = string.Empty;
        public Color DiffuseColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public string BitmapTexture { get; private set; }
        public bool SetBitmapTexture(string path) { if (!File.Exists(path)) return false; BitmapTexture = path; return true; }
        internal Material Clone() => CloneStrings<Material>();
    }

    public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject, MaterialFromParent }
    public enum ObjectColorSource { ColorFromLayer, ColorFromObject, ColorFromMaterial, ColorFromParent }

    public sealed class ObjectAttributes : UserStrings, IDisposable
    {
        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public int WireDensity { get; set; } = 1;
        public ObjectAttributes Duplicate() => CloneStrings<ObjectAttributes>();
    }

    public sealed class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes) { Geometry = geometry; Attributes = attributes ?? new ObjectAttributes(); }
        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        public bool IsSelected { get; internal set; }
    }

    public sealed class ViewportInfo
    {
        public Point3d CameraLocation { get; set; }
        public Vector3d CameraDirection { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc _doc;
        internal LayerTable(RhinoDoc doc) { _doc = doc; }
        internal List<Layer> Items { get; } = new List<Layer>();
        public int Count => Items.Count;
        public Layer this[int index] => Items[index];
        public IEnumerator<Layer> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public int FindByFullPath(string path, int notFoundReturnValue) => Items.FindIndex(l => string.Equals(l.FullPath, path, StringComparison.OrdinalIgnoreCase)) is var i && i >= 0 ? i : notFoundReturnValue;
        public Layer FindId(Guid id) => Items.FirstOrDefault(l => l.Id == id);

        public int Add(Layer layer)
        {
            if (string.IsNullOrWhiteSpace(layer.Name) || layer.Name.Contains("::")) return -1;
            var parent = layer.ParentLayerId == Guid.Empty ? null : FindId(layer.ParentLayerId);
            if (layer.ParentLayerId != Guid.Empty && parent == null) return -1;
            var full = parent == null ? layer.Name : parent.FullPath + "::" + layer.Name;
            if (FindByFullPath(full, -1) >= 0) return -1;
            var stored = layer.Clone();
            stored.FullPath = full;
            stored.Index = Items.Count;
            Items.Add(stored);
            return stored.Index;
        }

        /// <summary>Adds each missing layer along a "A::B::C" path; returns the index of the last one.</summary>
        public int AddPath(string path, Color color)
        {
            var index = -1;
            var parent = Guid.Empty;
            var parts = path.Split(new[] { "::" }, StringSplitOptions.None);
            for (var i = 0; i < parts.Length; i++)
            {
                var sub = string.Join("::", parts.Take(i + 1));
                index = FindByFullPath(sub, -1);
                if (index < 0) index = Add(new Layer { Name = parts[i], Color = color, ParentLayerId = parent });
                if (index < 0) return -1;
                parent = Items[index].Id;
            }
            return index;
        }

        /// <summary>
        /// Only Color, RenderMaterialIndex and IsVisible are copied, and quiet is ignored. Rhino's
        /// Modify applies the layer's other settings too, such as its name.
        /// </summary>
        public bool Modify(Layer layer, int index, bool quiet)
        {
            if (index < 0 || index >= Items.Count) return false;
            var stored = Items[index];
            stored.Color = layer.Color;
            stored.RenderMaterialIndex = layer.RenderMaterialIndex;
            stored.IsVisible = layer.IsVisible;
            return true;
        }
    }

    public sealed class MaterialTable : IEnumerable<Material>
    {
        internal List<Material> Items { get; } = new List<Material>();
        public int Count => Items.Count;
        public Material this[int index] => Items[index].Clone();
        public IEnumerator<Material> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// ignoreDeleted is ignored here, and matching ignores case.
        /// </summary>
        public int Find(string name, bool ignoreDeleted) => Items.FindIndex(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        public int Add(Material material) { var stored = material.Clone(); stored.Index = Items.Count; Items.Add(stored); return stored.Index; }
        public bool Modify(Material material, int index, bool quiet)
        {
            if (index < 0 || index >= Items.Count) return false;
            var stored = material.Clone();
            stored.Index = index;
            Items[index] = stored;
            return true;
        }
    }

    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        internal List<RhinoObject> Items { get; } = new List<RhinoObject>();
        public int Count => Items.Count;
        public IEnumerator<RhinoObject> GetEnumerator() => Items.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var item = new RhinoObject(geometry.Duplicate(), attributes?.Duplicate());
            Items.Add(item);
            return item.Id;
        }
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);
        public RhinoObject FindId(Guid id) => Items.FirstOrDefault(o => o.Id == id);
        public bool Delete(Guid id, bool quiet) => Items.RemoveAll(o => o.Id == id) > 0;
        public int Delete(IEnumerable<Guid> ids, bool quiet) => ids.Count(id => Delete(id, quiet));
        public int Delete(IEnumerable<RhinoObject> objects, bool quiet) => Delete(objects.Select(o => o.Id).ToList(), quiet);
        /// <summary>
        /// includeLights and includeGrips are ignored. Selection is only the IsSelected flag.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => Items.Where(o => o.IsSelected).ToList();
        public int Select(IEnumerable<Guid> ids) { var set = new HashSet<Guid>(ids); var n = 0; foreach (var o in Items.Where(o => set.Contains(o.Id))) { o.IsSelected = true; n++; } return n; }
        public int UnselectAll() { var n = Items.Count(o => o.IsSelected); Items.ForEach(o => o.IsSelected = false); return n; }
    }

    public sealed class NamedViewTable
    {
        private readonly List<(string Name, ViewportInfo View)> _views = new List<(string, ViewportInfo)>();
        public int Count => _views.Count;
        /// <summary>
        /// Only the camera location and direction are kept, taken from RhinoDoc.ActiveDoc's views,
        /// where Rhino saves the whole viewport.
        /// </summary>
        public int Add(string name, Guid viewportId)
        {
            var viewport = RhinoDoc.ActiveDoc?.Views.Find(viewportId);
            if (viewport == null || string.IsNullOrWhiteSpace(name)) return -1;
            var info = new ViewportInfo { CameraLocation = viewport.CameraLocation, CameraDirection = viewport.CameraDirection };
            var index = FindByName(name);
            if (index >= 0) { _views[index] = (name, info); return index; }
            _views.Add((name, info));
            return _views.Count - 1;
        }
        public int FindByName(string name) => _views.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Restore(int index, RhinoViewport viewport)
        {
            if (index < 0 || index >= _views.Count) return false;
            viewport.CameraLocation = _views[index].View.CameraLocation;
            viewport.CameraDirection = _views[index].View.CameraDirection;
            return true;
        }
    }

    public sealed class ViewTable : IEnumerable<RhinoView>
    {
        private readonly List<RhinoView> _views;
        internal ViewTable(RhinoDoc doc) { _views = new List<RhinoView> { new RhinoView(doc) }; }
        public RhinoView ActiveView { get; set; }
        public int RedrawCount { get; private set; }
        /// <summary>
        /// Only counts the call; nothing is drawn, unlike Rhino, which redraws the views.
        /// </summary>
        public void Redraw() => RedrawCount++;
        internal RhinoViewport Find(Guid viewportId) => _views.Select(v => v.ActiveViewport).FirstOrDefault(v => v.Id == viewportId);
        public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        internal void Init() => ActiveView ??= _views[0];
    }
}

namespace Rhino.Display
{
    public sealed class RhinoViewport
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; } = "Perspective";
        public Point3d CameraLocation { get; set; } = new Point3d(30, -30, 30);
        public Vector3d CameraDirection { get; set; } = new Vector3d(-1, 1, -1);
        /// <summary>
        /// Decided from the viewport's Name rather than from its projection as in Rhino, so
        /// renaming a viewport changes the result.
        /// </summary>
        public bool IsPerspectiveProjection => Name == "perspective" || Name == "Perspective";
        public void ZoomExtents(RhinoDoc doc)
        {
            var box = BoundingBox.Empty;
            foreach (var o in doc.Objects) box.Union(o.Geometry.GetBoundingBox(true));
            // Rhino fits the view to the objects. Here the camera only moves back from the box
            // centre, against its direction, by the box diagonal plus one unit.
            if (box.IsValid) CameraLocation = box.Center + CameraDirection * -(box.Diagonal.Length + 1);
        }
    }

    public sealed class RhinoView
    {
        private readonly RhinoDoc _doc;
        internal RhinoView(RhinoDoc doc) { _doc = doc; }
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
        public Guid ActiveViewportID => ActiveViewport.Id;
        public void Redraw() => _doc.Views.Redraw();

        /// <summary>Draws the document's objects seen from above (their bounding boxes, in layer colours).</summary>
        public Bitmap CaptureToBitmap(Size size)
        {
            if (size.Width <= 0 || size.Height <= 0) return null;
            var bitmap = new Bitmap(size.Width, size.Height);
            using var g = Graphics.FromImage(bitmap);
            g.Clear(Color.FromArgb(190, 190, 190));
            // Every object with a valid box is drawn, whatever its layer's visibility or the
            // viewport's camera, unlike Rhino's capture of the real view.
            var items = _doc.Objects.Select(o => (Object: o, Box: o.Geometry.GetBoundingBox(true))).Where(i => i.Box.IsValid).ToList();
            using (var grid = new Pen(Color.FromArgb(150, 150, 150)))
                for (var x = 0; x < size.Width; x += 20) g.DrawLine(grid, x, 0, x, size.Height);
            if (items.Count == 0) return bitmap;
            var all = BoundingBox.Empty;
            items.ForEach(i => all.Union(i.Box));
            var scale = 0.8 * Math.Min(size.Width / Math.Max(all.Diagonal.X, 1e-6), size.Height / Math.Max(all.Diagonal.Y, 1e-6));
            foreach (var (o, box) in items)
            {
                var layer = o.Attributes.LayerIndex >= 0 && o.Attributes.LayerIndex < _doc.Layers.Count ? _doc.Layers[o.Attributes.LayerIndex] : null;
                var color = o.Attributes.ColorSource == ObjectColorSource.ColorFromObject || layer == null ? o.Attributes.ObjectColor : layer.Color;
                var rect = new RectangleF((float)((size.Width - all.Diagonal.X * scale) / 2 + (box.Min.X - all.Min.X) * scale), (float)((size.Height + all.Diagonal.Y * scale) / 2 - (box.Max.Y - all.Min.Y) * scale),
                    (float)Math.Max(2, box.Diagonal.X * scale), (float)Math.Max(2, box.Diagonal.Y * scale));
                using var brush = new SolidBrush(Color.FromArgb(255, color));
                g.FillEllipse(brush, rect);
                g.DrawRectangle(Pens.Black, rect.X, rect.Y, rect.Width, rect.Height);
            }
            return bitmap;
        }
    }

    public sealed class DisplayMaterial : IDisposable
    {
        public DisplayMaterial() { }
        public DisplayMaterial(DisplayMaterial other) { Diffuse = other.Diffuse; Transparency = other.Transparency; }
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
        public Color Diffuse { get; set; } = Color.White;
        public double Transparency { get; set; }
        public void Dispose() { }
    }

    /// <summary>No screen here: draw calls are only counted.</summary>
    public sealed class DisplayPipeline
    {
        public int DrawCalls { get; private set; }
        public double LastTransparency { get; private set; }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { DrawCalls++; LastTransparency = material.Transparency; }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material, int[] faceIndices) { DrawCalls++; LastTransparency = material.Transparency; }
        public void DrawMeshWires(Mesh mesh, Color color, int thickness) => DrawCalls++;
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { DrawCalls++; LastTransparency = material.Transparency; }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) => DrawCalls++;
        public void DrawCurve(Curve curve, Color color, int thickness) => DrawCalls++;
        public void DrawPoint(Point3d point, Color color) => DrawCalls++;
    }
}
