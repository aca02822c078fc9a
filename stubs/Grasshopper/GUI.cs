// Stand-in for Grasshopper (the host program): not the real product; only the members DaltaLor calls.
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; set; }
        IGH_Attributes GetTopLevel { get; }
        bool IsTopLevel { get; }
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        Guid InstanceGuid { get; }
        void ExpireLayout();
        void PerformLayout();
    }

    public interface IGH_PreviewArgs
    {
        GH_Document Document { get; }
        RhinoViewport Viewport { get; }
        DisplayPipeline Display { get; }
        Color WireColour { get; }
        Color WireColour_Selected { get; }
        DisplayMaterial ShadeMaterial { get; }
        DisplayMaterial ShadeMaterial_Selected { get; }
        int DefaultCurveThickness { get; }
        MeshingParameters MeshingParameters { get; }
    }

    public interface IGH_PreviewData
    {
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(GH_PreviewWireArgs args);
        void DrawViewportMeshes(GH_PreviewMeshArgs args);
    }

    public sealed class GH_PreviewMeshArgs
    {
        public GH_PreviewMeshArgs(RhinoViewport viewport, DisplayPipeline pipeline, DisplayMaterial material, MeshingParameters meshing) { Viewport = viewport; Pipeline = pipeline; Material = material; MeshingParameters = meshing; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Pipeline { get; }
        public DisplayMaterial Material { get; }
        public MeshingParameters MeshingParameters { get; }
    }

    public sealed class GH_PreviewWireArgs
    {
        public GH_PreviewWireArgs(RhinoViewport viewport, DisplayPipeline pipeline, Color color, int thickness) { Viewport = viewport; Pipeline = pipeline; Color = color; Thickness = thickness; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Pipeline { get; }
        public Color Color { get; }
        public int Thickness { get; }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>Position, size and selection of an object on the canvas; also renders and takes mouse events.</summary>
    public abstract class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        private bool _layoutExpired = true;
        protected GH_Attributes(T owner) { Owner = owner; }
        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public IGH_Attributes Parent { get; set; }
        public IGH_Attributes GetTopLevel => Parent?.GetTopLevel ?? this;
        public bool IsTopLevel => Parent == null;
        public virtual PointF Pivot { get; set; }
        public virtual RectangleF Bounds { get; set; }
        public virtual bool Selected { get; set; }
        public Guid InstanceGuid => Owner.InstanceGuid;
        public virtual void ExpireLayout() => _layoutExpired = true;
        public void PerformLayout() { Layout(); _layoutExpired = false; }
        public bool LayoutExpired => _layoutExpired;
        protected virtual void Layout()
        {
            var size = Bounds.Size.IsEmpty ? new SizeF(50, 20) : Bounds.Size;
            Bounds = new RectangleF(Pivot.X - size.Width / 2, Pivot.Y - size.Height / 2, size.Width, size.Height);
        }

        /// <summary>
        /// This stub draws into a throwaway 1×1 bitmap, so nothing is shown, unlike Grasshopper,
        /// which renders onto the canvas's own graphics.
        /// </summary>
        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel) { using var bmp = new Bitmap(1, 1); using var g = Graphics.FromImage(bmp); Render(canvas, g, channel); }
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            graphics.FillRectangle(Selected ? Brushes.LightGreen : Brushes.LightGray, Bounds);
            graphics.DrawRectangle(Pens.Black, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
        }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }

    /// <summary>Components are laid out as a box with their params in rows on either side.</summary>
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }
        /// <summary>
        /// This stub uses fixed sizes (a box 120 wide, 20 per row, and parameter columns 50 wide),
        /// unlike Grasshopper, which sizes the box and parameter columns from the widths of their
        /// name texts.
        /// </summary>
        protected override void Layout()
        {
            var rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            var height = rows * 20f;
            Bounds = new RectangleF(Pivot.X - 60, Pivot.Y - height / 2, 120, height);
            LayoutSide(Owner.Params.Input, Bounds.Left - 50, height);
            LayoutSide(Owner.Params.Output, Bounds.Right, height);
        }
        private void LayoutSide(List<IGH_Param> list, float left, float height)
        {
            for (var i = 0; i < list.Count; i++)
            {
                var row = new RectangleF(left, Bounds.Top + i * height / list.Count, 50, height / list.Count);
                list[i].Attributes.Bounds = row;
                list[i].Attributes.Pivot = new PointF(row.X + row.Width / 2, row.Y + row.Height / 2);
            }
        }
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner) : base(owner) { }
    }

    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_LinkedParamAttributes(IGH_Param owner, IGH_Attributes parent) : base(owner) { Parent = parent; }
    }
}

namespace Grasshopper.GUI
{
    public sealed class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(PointF canvasLocation, MouseButtons button) { CanvasLocation = canvasLocation; Button = button; }
        public PointF CanvasLocation { get; }
        public MouseButtons Button { get; }
    }

    /// <summary>The editor window; only a holder for the active canvas here.</summary>
    public sealed class GH_DocumentEditor
    {
        public GH_Canvas Canvas => Instances.ActiveCanvas;
    }
}

namespace Grasshopper.GUI.Base { public enum GH_SliderAccuracy { Float, Integer, Even, Odd } }
namespace Grasshopper.GUI.Ribbon { internal static class RibbonNamespace { } }

namespace Grasshopper.GUI.Canvas
{
    public enum GH_ObjectResponse { Ignore, Capture, Handled, Release }
    public enum GH_CanvasChannel { Groups, Wires, Objects, Overlay, First, Last }

    public sealed class GH_Viewport
    {
        public PointF Target { get; private set; }
        public float Zoom { get; set; } = 1;
        public void Focus(IGH_Attributes attributes) { if (attributes != null) Target = new PointF(attributes.Bounds.X + attributes.Bounds.Width / 2, attributes.Bounds.Y + attributes.Bounds.Height / 2); }
    }

    /// <summary>No window: the canvas only tracks its document, view and redraw requests.</summary>
    public sealed class GH_Canvas
    {
        public GH_Document Document { get; set; }
        public GH_Viewport Viewport { get; } = new GH_Viewport();
        public int RefreshCount { get; private set; }
        public bool IsDocument => Document != null;
        /// <summary>
        /// Refresh and Invalidate only count requests in this stub and paint nothing, unlike
        /// Grasshopper, where the canvas is a window control that repaints.
        /// </summary>
        public void Refresh() => RefreshCount++;
        public void Invalidate() => RefreshCount++;
    }
}

namespace Grasshopper.Kernel.Undo
{
    public sealed class GH_UndoException : Exception { public GH_UndoException(string message) : base(message) { } }

    public interface IGH_UndoAction
    {
        bool ExpiresSolution { get; }
        void Undo(GH_Document document);
        void Redo(GH_Document document);
    }

    public abstract class GH_UndoAction : IGH_UndoAction
    {
        public virtual bool ExpiresSolution => false;
        public void Undo(GH_Document document) => Internal_Undo(document);
        public void Redo(GH_Document document) => Internal_Redo(document);
        protected abstract void Internal_Undo(GH_Document document);
        protected abstract void Internal_Redo(GH_Document document);
    }

    public sealed class GH_UndoRecord
    {
        public GH_UndoRecord(string name, params IGH_UndoAction[] actions) { Name = name; Actions.AddRange(actions); }
        public Guid Guid { get; } = Guid.NewGuid();
        public string Name { get; }
        public List<IGH_UndoAction> Actions { get; } = new List<IGH_UndoAction>();
        public bool ExpiresSolution => Actions.Any(a => a.ExpiresSolution);
    }

    /// <summary>Undo and redo stacks of a document.</summary>
    public sealed class GH_UndoServer
    {
        private readonly GH_Document _document;
        private readonly List<GH_UndoRecord> _undo = new List<GH_UndoRecord>();
        private readonly List<GH_UndoRecord> _redo = new List<GH_UndoRecord>();
        internal GH_UndoServer(GH_Document document) { _document = document; }
        public int UndoCount => _undo.Count;
        public int RedoCount => _redo.Count;
        public IEnumerable<string> UndoNames => _undo.Select(r => r.Name).Reverse();
        public void PushUndoRecord(GH_UndoRecord record) { _undo.Add(record); _redo.Clear(); _document.RaiseUndoStateChanged(); }
        public bool RemoveRecord(Guid id)
        {
            var removed = _undo.RemoveAll(r => r.Guid == id) + _redo.RemoveAll(r => r.Guid == id);
            if (removed > 0) _document.RaiseUndoStateChanged();
            return removed > 0;
        }
        public void Undo() => Step(_undo, _redo, true);
        public void Redo() => Step(_redo, _undo, false);
        private void Step(List<GH_UndoRecord> from, List<GH_UndoRecord> to, bool undo)
        {
            if (from.Count == 0) return;
            var record = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            foreach (var action in undo ? Enumerable.Reverse(record.Actions) : record.Actions) { if (undo) action.Undo(_document); else action.Redo(_document); }
            to.Add(record);
            _document.RaiseUndoStateChanged();
            if (record.ExpiresSolution) _document.NewSolution(false);
        }
    }

    public sealed class GH_UndoUtil
    {
        private readonly GH_Document _document;
        internal GH_UndoUtil(GH_Document document) { _document = document; }
        public Guid RecordEvent(string name, params IGH_UndoAction[] actions)
        {
            var record = new GH_UndoRecord(name, actions);
            _document.UndoServer.PushUndoRecord(record);
            return record.Guid;
        }
        public Guid RecordEvent(string name, IGH_DocumentObject obj) => RecordEvent(name, new GH_ObjectStateAction(obj));
    }

    /// <summary>Keeps an object's saved state; undo and redo swap it back in.</summary>
    internal sealed class GH_ObjectStateAction : GH_UndoAction
    {
        private readonly IGH_DocumentObject _obj;
        private GH_IO.Serialization.GH_LooseChunk _state;
        internal GH_ObjectStateAction(IGH_DocumentObject obj) { _obj = obj; _state = Capture(); }
        public override bool ExpiresSolution => true;
        private GH_IO.Serialization.GH_LooseChunk Capture() { var c = new GH_IO.Serialization.GH_LooseChunk("State"); _obj.Write(c); return c; }
        private void Swap() { var now = Capture(); _obj.Read(_state); _state = now; _obj.ExpireSolution(false); }
        protected override void Internal_Undo(GH_Document document) => Swap();
        protected override void Internal_Redo(GH_Document document) => Swap();
    }
}
