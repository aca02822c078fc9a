/*
 * Puts a read-only Grasshopper panel on the canvas that draws either a guide or C# code with its
 * own layout and a draggable scrollbar. The panel joins its incoming string data, or uses its user
 * text when there is none. For code it caches the FormatReadingCode result until the source text
 * or the reading-aid setting changes. Text kind, title and the reading-aid flag are saved
 * alongside the base panel data. The attributes class keeps the base panel's scroll ratio and
 * graphics state unchanged. It then draws through StationTextLayout in the Objects channel and
 * uses the scroll track rectangle from the last draw to turn mouse drags into a scroll ratio.
 */
using System;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DaltaLor;

/// <summary>Schreibgeschütztes, dem Canvas-Zoom mitfolgendes Textfenster für DaltaLor-Anleitungen.</summary>
public sealed class DaltaLorStationTextPanel : GH_Panel
{
    /// <summary>
    /// Cache key holding the source that _formattedCode was built from. Null forces a rebuild.
    /// </summary>
    private string? _formattedSource;
    private string _formattedCode = string.Empty;

    // The public constructor is required for registration; instances are normally deserialized.
    public DaltaLorStationTextPanel() : this(DaltaLorStationTextKind.Guide, "DaltaLor") { }
    internal string DisplayTitle { get; private set; } = "DaltaLor";
    /// <summary>
    /// Reading aids start on for new panels, but Read sets the value from the file.
    /// </summary>
    internal bool ReadingComments { get; private set; } = true;
    internal DaltaLorStationTextPanel(DaltaLorStationTextKind kind, string title) { TextKind = kind; DisplayTitle = title; }
    internal DaltaLorStationTextKind TextKind { get; private set; }

    /// <summary>
    /// Clears the cache key so the next DisplayText call formats again with the new setting.
    /// Setting the same value keeps the cache.
    /// </summary>
    internal void SetReadingComments(bool value)
    {
        if (ReadingComments == value) return;
        ReadingComments = value;
        _formattedSource = null;
    }

    /// <summary>
    /// Guide text is returned raw. Code is formatted again only when the current text differs
    /// ordinally from the cached source. CurrentText never returns null, so a cleared key always
    /// fails the comparison.
    /// </summary>
    internal string DisplayText()
    {
        var source = CurrentText();
        if (TextKind != DaltaLorStationTextKind.Code) return source;
        if (!string.Equals(source, _formattedSource, StringComparison.Ordinal))
        {
            _formattedSource = source;
            _formattedCode = DaltaLorStationTextDisplay.FormatReadingCode(source, ReadingComments);
        }
        return _formattedCode;
    }

    /// <summary>
    /// Grasshopper identifies this object type in saved documents by this GUID, so changing it
    /// stops existing files from loading the panel.
    /// </summary>
    public override Guid ComponentGuid => new("cd44e397-eb18-4ceb-bf9b-8611081e4d10");

    /// <summary>
    /// Keeps the panel out of the component toolbars, so it appears only when code creates or
    /// deserializes it.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    public override void CreateAttributes() => m_attributes = new DaltaLorStationTextPanelAttributes(this);

    public override bool Write(GH_IWriter writer)
    {
        // The three extra keys are written before the base panel data, and Read looks them up by
        // these exact names.
        writer.SetInt32("DaltaLorTextKind", (int)TextKind);
        writer.SetString("DaltaLorDisplayTitle", DisplayTitle);
        writer.SetBoolean("DaltaLorReadingComments", ReadingComments);
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        // A file without this key turns reading aids off.
        SetReadingComments(reader.ItemExists("DaltaLorReadingComments") && reader.GetBoolean("DaltaLorReadingComments"));
        // Only a stored value that is a defined enum member is taken. Otherwise the kind set at
        // construction stays.
        if (reader.ItemExists("DaltaLorTextKind") && Enum.IsDefined(typeof(DaltaLorStationTextKind), reader.GetInt32("DaltaLorTextKind"))) TextKind = (DaltaLorStationTextKind)reader.GetInt32("DaltaLorTextKind");
        if (reader.ItemExists("DaltaLorDisplayTitle")) DisplayTitle = reader.GetString("DaltaLorDisplayTitle");
        return base.Read(reader);
    }

    internal string CurrentText()
    {
        var values = VolatileData.AllData(true).OfType<Grasshopper.Kernel.Types.GH_String>().Select(item => item.Value).ToArray();
        // Multiple strings are joined with the platform newline. NormalizeLines later turns CRLF
        // into "\n".
        return values.Length == 0 ? UserText ?? string.Empty : string.Join(Environment.NewLine, values);
    }
}

internal sealed class DaltaLorStationTextPanelAttributes : GH_PanelAttributes
{
    /// <summary>
    /// Track rectangle in canvas coordinates from the last Objects-channel draw, used to hit-test
    /// mouse presses.
    /// </summary>
    private System.Drawing.RectangleF _scrollTrack;
    private bool _canScroll;
    private bool _dragScroll;
    /// <summary>
    /// Layout cache owned by this attribute instance and passed to every DrawPanel call.
    /// </summary>
    private readonly StationTextLayout.Cache _textLayoutCache = new();

    public DaltaLorStationTextPanelAttributes(DaltaLorStationTextPanel owner) : base(owner) { }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        // Preserve the graphics state and scroll ratio around the base panel rendering.
        var graphicsState = graphics.Save();
        var previousScroll = Owner.ScrollRatio;
        try { base.Render(canvas, graphics, channel); }
        finally { graphics.Restore(graphicsState); Owner.ScrollRatio = previousScroll; }
        // The custom text is drawn once per frame, in the Objects channel only, after the base
        // panel.
        if (channel != GH_CanvasChannel.Objects) return;

        var owner = (DaltaLorStationTextPanel)Owner;
        var area = Bounds;
        // Panels smaller than 60×50 show only the base rendering.
        if (area.Width < 60 || area.Height < 50) return;
        var state = graphics.Save();
        try
        {
            // Draws inside a rectangle inset 4 units on each side. The returned track and scroll
            // flag feed the mouse handlers.
            var result = StationTextLayout.DrawPanel(graphics, RectangleF.Inflate(area, -4, -4), owner.DisplayTitle, owner.DisplayText(), owner.TextKind == DaltaLorStationTextKind.Code, owner.ScrollRatio, _textLayoutCache);
            _scrollTrack = result.Track;
            _canScroll = result.CanScroll;
        }
        catch (Exception problem) when (problem is not OutOfMemoryException and not StackOverflowException)
        {
            // A single odd .NET text layout must not abort a large canvas render.
            using var font = new Font(FontFamily.GenericSansSerif, 8.5F);
            using var brush = new SolidBrush(Color.DarkRed);
            graphics.DrawString("Anzeige nicht formatiert: " + problem.Message, font, brush, area);
        }
        finally { graphics.Restore(state); }
    }

    /// <summary>
    /// A left press inside the scroll track starts a drag, jumps to that position and captures the
    /// mouse. Any other press goes to the base panel.
    /// </summary>
    public override Grasshopper.GUI.Canvas.GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (_canScroll && e.Button == System.Windows.Forms.MouseButtons.Left && _scrollTrack.Contains(e.CanvasLocation))
        {
            _dragScroll = true;
            SetScroll(sender, e.CanvasLocation.Y);
            return GH_ObjectResponse.Capture;
        }
        return base.RespondToMouseDown(sender, e);
    }

    public override Grasshopper.GUI.Canvas.GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // While a drag is active, moves go only to the scrollbar.
        if (!_dragScroll) return base.RespondToMouseMove(sender, e);
        SetScroll(sender, e.CanvasLocation.Y);
        return GH_ObjectResponse.Handled;
    }

    public override Grasshopper.GUI.Canvas.GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Releasing ends the drag, applies the final position and releases the capture.
        if (!_dragScroll) return base.RespondToMouseUp(sender, e);
        _dragScroll = false;
        SetScroll(sender, e.CanvasLocation.Y);
        return GH_ObjectResponse.Release;
    }

    private void SetScroll(GH_Canvas canvas, float y)
    {
        // Maps y onto the track. For example, top 100, height 200 and y 150 give (150-100)/200 =
        // 0.25. Clamping keeps the result in 0..1, and a minimum height of 1 avoids dividing by
        // zero.
        Owner.ScrollRatio = Math.Clamp((y - _scrollTrack.Top) / Math.Max(1F, _scrollTrack.Height), 0, 1);
        canvas.Invalidate();
    }

    /// <summary>
    /// "# " lines use the large bold font; "## " lines and IsGuideHeading matches use the smaller
    /// bold font. Marker characters are stripped before wrapping, and only the first 5000 source
    /// lines are read.
    /// </summary>
    private static void RenderGuide(Graphics graphics, RectangleF area, string text, double scroll)
    {
        using var normal = new Font(FontFamily.GenericSansSerif, 9.2F);
        using var subheading = new Font(FontFamily.GenericSansSerif, 10.2F, FontStyle.Bold);
        using var heading = new Font(FontFamily.GenericSansSerif, 13F, FontStyle.Bold);
        using var brush = new SolidBrush(Color.FromArgb(32, 35, 38));
        var lines = new System.Collections.Generic.List<(string Text, Font Font)>();
        foreach (var raw in NormalizeLines(text).Take(5000))
        {
            var line = raw.TrimEnd();
            var font = line.StartsWith("# ", StringComparison.Ordinal) ? heading : line.StartsWith("## ", StringComparison.Ordinal) || IsHumanHeading(line) ? subheading : normal;
            foreach (var wrapped in Wrap(graphics, line.TrimStart('#', ' '), font, area.Width)) lines.Add((wrapped, font));
            // A blank source line gives two empty entries: one from Wrap and one added here.
            if (line.Length == 0) lines.Add((string.Empty, normal));
        }

        // Rendering is bounded to the visible lines.
        const float LineHeight = 17;
        var visibleLines = Math.Max(1, (int)(area.Height / LineHeight));
        // The scroll ratio picks the first visible line. For example, 100 lines, 20 visible and
        // scroll 0.5 give first = round(0.5 × 80) = 40.
        var first = (int)Math.Round(Math.Clamp(scroll, 0, 1) * Math.Max(0, lines.Count - visibleLines));
        for (var index = first; index < lines.Count && index < first + visibleLines; index++)
            graphics.DrawString(lines[index].Text, lines[index].Font, brush, area.Left, area.Top + (index - first) * LineHeight);
    }

    /// <summary>
    /// Uses FormatCode without reading aids, at most 5000 lines, 15 units per line, and the same
    /// scroll mapping as RenderGuide.
    /// </summary>
    private static void RenderCode(Graphics graphics, RectangleF area, string markdown, double scroll)
    {
        using var font = new Font(FontFamily.GenericMonospace, 8.7F);
        var lines = NormalizeLines(DaltaLorStationTextDisplay.FormatCode(markdown)).Take(5000).ToArray();
        const float LineHeight = 15;
        var visibleLines = Math.Max(1, (int)(area.Height / LineHeight));
        var first = (int)Math.Round(Math.Clamp(scroll, 0, 1) * Math.Max(0, lines.Length - visibleLines));
        for (var index = first; index < lines.Length && index < first + visibleLines; index++)
            DrawCodeLine(graphics, new PointF(area.Left, area.Top + (index - first) * LineHeight), lines[index], font, area.Right);
    }

    /// <summary>
    /// Draws code at scroll 0 with no layout cache and without reading aids.
    /// </summary>
    internal static void RenderCodeForTest(Graphics graphics, RectangleF area, string markdown) =>
        StationTextLayout.DrawPanel(graphics, area, "Code", DaltaLorStationTextDisplay.FormatCode(markdown), true, 0, null);

    private static void DrawCodeLine(Graphics graphics, PointF origin, string line, Font font, float right)
    {
        float x = origin.X;
        // Each piece is drawn at x, and x then moves by the piece's typographic width. Pieces
        // starting at or past the right edge are skipped.
        void Draw(string value, Color color)
        {
            if (value.Length == 0 || x >= right) return;
            using var brush = new SolidBrush(color);
            graphics.DrawString(value, font, brush, x, origin.Y, StringFormat.GenericTypographic);
            x += graphics.MeasureString(value, font, int.MaxValue, StringFormat.GenericTypographic).Width;
        }

        var last = 0;
        foreach (System.Text.RegularExpressions.Match token in Token.Matches(line))
        {
            // Plain text between the previous token and this one.
            Draw(line[last..token.Index], Color.FromArgb(35, 38, 42));
            // Alternatives are tested in order: comment, string, keyword. Anything else can only
            // be the number group.
            Color color =
                token.Groups["comment"].Success ? Color.FromArgb(46, 125, 50) :
                token.Groups["string"].Success ? Color.FromArgb(174, 67, 48) :
                token.Groups["keyword"].Success ? Color.FromArgb(37, 84, 170) :
                Color.FromArgb(118, 64, 145);
            Draw(token.Value, color);
            last = token.Index + token.Length;
            if (x >= right) break;
        }
        // Draws any plain text after the last token, unless the edge was already reached.
        if (x < right) Draw(line[last..], Color.FromArgb(35, 38, 42));
    }

    /// <summary>
    /// Wraps greedily by measured width. A single word wider than the area stays on one line, and
    /// consecutive spaces give empty words that keep the gaps.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> Wrap(Graphics graphics, string text, Font font, float width)
    {
        if (text.Length == 0) { yield return string.Empty; yield break; }
        var current = new System.Text.StringBuilder();
        foreach (var word in text.Split(' '))
        {
            var candidate = current.Length == 0 ? word : current + " " + word;
            if (current.Length > 0 && graphics.MeasureString(candidate, font).Width > width) { yield return current.ToString(); current.Clear(); }
            if (current.Length > 0) current.Append(' ');
            current.Append(word);
        }
        if (current.Length > 0) yield return current.ToString();
    }

    private static bool IsHumanHeading(string value) => DaltaLorStationTextDisplay.IsGuideHeading(value);
    /// <summary>
    /// CRLF is replaced before lone CR, so a CRLF pair becomes one break and not two.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> NormalizeLines(string? value) => (value ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
    /// <summary>
    /// Because of IgnoreCase, a name such as "List" or "String" is also colored as a keyword. A
    /// "//" match takes the rest of the line, so tokens after it get no further coloring. A 50 ms
    /// timeout limits each scan.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Token = new("(?<comment>//.*$)|(?<string>\"(?:\\\\.|[^\"\\\\])*\")|(?<keyword>\\b(?:bool|break|case|catch|class|const|continue|default|do|double|else|enum|false|finally|float|for|foreach|if|int|interface|internal|is|list|long|namespace|new|null|object|out|private|protected|public|record|return|static|string|struct|switch|this|throw|true|try|using|var|void|while)\\b)|(?<number>\\b\\d+(?:\\.\\d+)?(?:[fFdDmM])?\\b)", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50));
}
