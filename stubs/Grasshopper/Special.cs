// Stand-in for Grasshopper (the host program): not the real product; only the members DaltaLor calls.
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.GUI.Base;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    /// <summary>The slider's numeric model: domain, accuracy and the (rounded) value.</summary>
    public sealed class GH_SliderBase
    {
        private decimal _value;
        public GH_SliderAccuracy Type { get; set; } = GH_SliderAccuracy.Float;
        public int DecimalPlaces { get; set; } = 3;
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 1;
        public decimal Value { get => _value; set => _value = Round(value); }
        private decimal Round(decimal v)
        {
            v = Math.Min(Math.Max(v, Math.Min(Minimum, Maximum)), Math.Max(Minimum, Maximum));
            // Every accuracy other than Float only rounds to a whole number here, while the real
            // slider's Even and Odd modes also snap to even or odd values.
            return Math.Round(v, Type == GH_SliderAccuracy.Float ? DecimalPlaces : 0, MidpointRounding.AwayFromZero);
        }
        public void FixDomain() { if (Minimum > Maximum) (Minimum, Maximum) = (Maximum, Minimum); if (Type != GH_SliderAccuracy.Float) { Minimum = Math.Round(Minimum); Maximum = Math.Round(Maximum); } }
        public void FixValue() => _value = Round(_value);
    }

    /// <summary>Floating params whose data is their own state (slider value, toggle, list selection, panel text).</summary>
    public abstract class GH_ControlParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        protected GH_ControlParam(string name, string nickname, string description) : base(name, nickname, description, "Params", "Input", GH_ParamAccess.item) { }
        protected abstract IEnumerable<T> Values();
        protected override void CollectVolatileData_Custom() { foreach (var v in Values()) m_data.Append(v, new GH_Path(0)); }
    }

    public class GH_NumberSlider : GH_ControlParam<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values") { }
        public override Guid ComponentGuid => new Guid("57da07bd-ecab-415d-9d86-af36d7073abc");
        public GH_SliderBase Slider { get; } = new GH_SliderBase();
        public decimal CurrentValue => Slider.Value;
        public bool SetSliderValue(decimal value) { var old = Slider.Value; Slider.Value = value; if (old != Slider.Value) ExpireSolution(false); return true; }
        protected override IEnumerable<GH_Number> Values() { yield return new GH_Number((double)Slider.Value); }
        public override bool Write(GH_IWriter writer)
        {
            var s = writer.CreateChunk("Slider");
            s.SetInt32("Type", (int)Slider.Type); s.SetInt32("Digits", Slider.DecimalPlaces);
            s.SetString("Min", Slider.Minimum.ToString(CultureInfo.InvariantCulture)); s.SetString("Max", Slider.Maximum.ToString(CultureInfo.InvariantCulture)); s.SetString("Value", Slider.Value.ToString(CultureInfo.InvariantCulture));
            return base.Write(writer);
        }
        public override bool Read(GH_IReader reader)
        {
            if (reader.FindChunk("Slider") is { } s)
            {
                Slider.Type = (GH_SliderAccuracy)s.GetInt32("Type"); Slider.DecimalPlaces = s.GetInt32("Digits");
                Slider.Minimum = decimal.Parse(s.GetString("Min"), CultureInfo.InvariantCulture); Slider.Maximum = decimal.Parse(s.GetString("Max"), CultureInfo.InvariantCulture); Slider.Value = decimal.Parse(s.GetString("Value"), CultureInfo.InvariantCulture);
            }
            return base.Read(reader);
        }
    }

    public class GH_BooleanToggle : GH_ControlParam<GH_Boolean>
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Boolean (true/false) toggle") { }
        public override Guid ComponentGuid => new Guid("2e78987b-9dfb-42a2-8b76-3923ac8bd91a");
        public bool Value { get; set; }
        protected override IEnumerable<GH_Boolean> Values() { yield return new GH_Boolean(Value); }
        public override bool Write(GH_IWriter writer) { writer.SetBoolean("ToggleValue", Value); return base.Write(writer); }
        public override bool Read(GH_IReader reader) { if (reader.ItemExists("ToggleValue")) Value = reader.GetBoolean("ToggleValue"); return base.Read(reader); }
    }

    /// <summary>A button: true while pressed, false otherwise.</summary>
    public class GH_ButtonObject : GH_ControlParam<GH_Boolean>
    {
        public GH_ButtonObject() : base("Button", "Button", "Button object with two values") { }
        public override Guid ComponentGuid => new Guid("a8b97322-2d53-47cd-905e-b932c3ccd74e");
        public bool ButtonDown { get; set; }
        protected override IEnumerable<GH_Boolean> Values() { yield return new GH_Boolean(ButtonDown); }
    }

    public enum GH_ValueListMode { CheckList, DropDown, Sequence, Cycle }

    public sealed class GH_ValueListItem
    {
        public GH_ValueListItem() { }
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }
        public bool IsVisible => true;
        /// <summary>The expression as a value: a quoted string, a number, true/false, or the text itself.</summary>
        public IGH_Goo Value
        {
            // Only literal values are read here, while the real value list evaluates the
            // expression, so a formula such as "1+1" gives 2 there but the text "1+1" here.
            get
            {
                var e = (Expression ?? string.Empty).Trim();
                if (e.Length >= 2 && e[0] == '"' && e[e.Length - 1] == '"') return new GH_String(e.Substring(1, e.Length - 2));
                if (bool.TryParse(e, out var b)) return new GH_Boolean(b);
                if (int.TryParse(e, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return new GH_Integer(i);
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new GH_Number(d);
                return new GH_String(e);
            }
        }
    }

    public class GH_ValueList : GH_ControlParam<IGH_Goo>
    {
        public GH_ValueList() : base("Value List", "List", "Provides a list of preset values to choose from") { foreach (var (n, e) in new[] { ("One", "1"), ("Two", "2"), ("Three", "3"), ("Four", "4") }) ListItems.Add(new GH_ValueListItem(n, e) { Selected = e == "1" }); }
        public override Guid ComponentGuid => new Guid("00027467-0d24-4fa7-b178-8dc0ac5f42ec");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;
        public GH_ValueListItem FirstSelectedItem => SelectedItems.FirstOrDefault();
        public List<GH_ValueListItem> SelectedItems { get { if (ListItems.Count > 0 && !ListItems.Any(i => i.Selected)) ListItems[0].Selected = true; return ListItems.Where(i => i.Selected).ToList(); } }
        public void SelectItem(int index)
        {
            if (index < 0 || index >= ListItems.Count) return;
            for (var i = 0; i < ListItems.Count; i++) ListItems[i].Selected = i == index;
            ExpireSolution(false);
        }
        protected override IEnumerable<IGH_Goo> Values() => SelectedItems.Select(i => i.Value);
        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("ListMode", (int)ListMode);
            for (var i = 0; i < ListItems.Count; i++)
            {
                var c = writer.CreateChunk("ListItem", i);
                c.SetString("Name", ListItems[i].Name ?? string.Empty); c.SetString("Expression", ListItems[i].Expression ?? string.Empty); c.SetBoolean("Selected", ListItems[i].Selected);
            }
            return base.Write(writer);
        }
        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("ListMode")) ListMode = (GH_ValueListMode)reader.GetInt32("ListMode");
            if (reader.FindChunk("ListItem", 0) != null) ListItems.Clear();
            for (var i = 0; reader.FindChunk("ListItem", i) is { } c; i++) ListItems.Add(new GH_ValueListItem(c.GetString("Name"), c.GetString("Expression")) { Selected = c.GetBoolean("Selected") });
            return base.Read(reader);
        }
    }

    public sealed class GH_PanelProperties
    {
        public bool Multiline { get; set; } = true;
        public bool DrawIndices { get; set; } = true;
        public bool DrawPaths { get; set; } = true;
        public bool Wrap { get; set; } = true;
        public Color Colour { get; set; } = Color.FromArgb(255, 255, 250, 90);
        public Font Font { get; set; }
    }

    /// <summary>A text panel: shows its incoming data, or passes on its own text when nothing is wired in.</summary>
    public class GH_Panel : GH_ControlParam<GH_String>
    {
        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values") { }
        public override Guid ComponentGuid => new Guid("59e0b89a-e487-49f8-bab8-b5bab16be14c");
        public string UserText { get; private set; } = string.Empty;
        public GH_PanelProperties Properties { get; } = new GH_PanelProperties();
        public double ScrollRatio { get; set; }
        public void SetUserText(string text) { UserText = text ?? string.Empty; ExpireSolution(false); }
        /// <summary>
        /// The panel always gives its whole text as one item here, while the real panel with
        /// Multiline Data off gives each line as a separate item.
        /// </summary>
        protected override IEnumerable<GH_String> Values() { yield return new GH_String(UserText); }
        public override void CreateAttributes() => m_attributes = new GH_PanelAttributes(this);
        public override bool Write(GH_IWriter writer) { writer.SetString("UserText", UserText); writer.SetInt32("PanelColour", Properties.Colour.ToArgb()); return base.Write(writer); }
        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("UserText")) UserText = reader.GetString("UserText");
            if (reader.ItemExists("PanelColour")) Properties.Colour = Color.FromArgb(reader.GetInt32("PanelColour"));
            return base.Read(reader);
        }
    }

    public class GH_PanelAttributes : GH_Attributes<GH_Panel>
    {
        public GH_PanelAttributes(GH_Panel owner) : base(owner) { Bounds = new RectangleF(0, 0, 160, 100); }
        protected override void Layout() => Bounds = new RectangleF(Pivot, Bounds.Size.IsEmpty ? new SizeF(160, 100) : Bounds.Size);
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            using var brush = new SolidBrush(Owner.Properties.Colour);
            graphics.FillRectangle(brush, Bounds);
            graphics.DrawString(Owner.UserText, SystemFonts.DefaultFont, Brushes.Black, Bounds);
        }
    }

    public sealed class GH_NoteAttributes<T> : GH_Attributes<T> where T : IGH_DocumentObject
    {
        public GH_NoteAttributes(T owner) : base(owner) { }
    }

    /// <summary>A group's box is the box around its objects, with a margin.</summary>
    public sealed class GH_GroupAttributes : GH_Attributes<GH_Group>
    {
        public GH_GroupAttributes(GH_Group owner) : base(owner) { }
        protected override void Layout()
        {
            var boxes = Owner.OnPingDocument()?.Objects.Where(o => Owner.ObjectIDs.Contains(o.InstanceGuid) && o.Attributes != null).Select(o => o.Attributes.Bounds).ToList();
            if (boxes == null || boxes.Count == 0) { base.Layout(); return; }
            var box = boxes.Aggregate(RectangleF.Union);
            box.Inflate(6, 6);
            Bounds = box;
        }
    }

    /// <summary>A coloured frame around a set of objects (by instance id).</summary>
    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "A group of Grasshopper objects", "Params", "Util") { }
        public override Guid ComponentGuid => new Guid("c552a431-af5b-46a9-a8a4-0fcbc27ef596");
        public List<Guid> ObjectIDs { get; } = new List<Guid>();
        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);
        public int Border { get; set; }
        public void AddObject(Guid id) { if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id); }
        public void RemoveObject(Guid id) => ObjectIDs.Remove(id);
        public override void CreateAttributes() => m_attributes = new GH_GroupAttributes(this);
        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("Colour", Colour.ToArgb());
            writer.SetString("ObjectIDs", string.Join(";", ObjectIDs));
            return base.Write(writer);
        }
        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("Colour")) Colour = Color.FromArgb(reader.GetInt32("Colour"));
            if (reader.ItemExists("ObjectIDs")) { ObjectIDs.Clear(); ObjectIDs.AddRange(reader.GetString("ObjectIDs").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse)); }
            return base.Read(reader);
        }
    }

    public class GH_Scribble : GH_DocumentObject
    {
        public GH_Scribble() : base("Scribble", "Scribble", "A quick note", "Params", "Util") { }
        public override Guid ComponentGuid => new Guid("7f5c6c55-f846-4a08-9c9a-cfdc285cc6fe");
        public string Text { get; set; } = "Double click to edit";
        public Font Font { get; set; } = SystemFonts.DefaultFont;
        public override void CreateAttributes() => m_attributes = new GH_NoteAttributes<GH_Scribble>(this);
        public override bool Write(GH_IWriter writer) { writer.SetString("Text", Text); writer.SetDouble("FontSize", Font.Size); return base.Write(writer); }
        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("Text")) Text = reader.GetString("Text");
            if (reader.ItemExists("FontSize")) Font = new Font(FontFamily.GenericSansSerif, (float)reader.GetDouble("FontSize"));
            return base.Read(reader);
        }
    }

    /// <summary>Passes on the data of its target jump elsewhere on the canvas.</summary>
    public class GH_JumpObject : GH_DocumentObject
    {
        public GH_JumpObject() : base("Jump", "Jump", "Jump to another place on the canvas", "Params", "Util") { }
        public override Guid ComponentGuid => new Guid("e2a1a2b3-6d1c-4a7e-9f3c-7f0b5c2d8e41");
        public Guid JumpGroup { get; set; }
        public override bool Write(GH_IWriter writer) { writer.SetGuid("JumpGroup", JumpGroup); return base.Write(writer); }
        public override bool Read(GH_IReader reader) { if (reader.ItemExists("JumpGroup")) JumpGroup = reader.GetGuid("JumpGroup"); return base.Read(reader); }
        public override void CreateAttributes() => m_attributes = new GH_NoteAttributes<GH_JumpObject>(this);
    }
}
