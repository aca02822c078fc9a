/*
 * Lays out and paints read-only text panels. Measure splits the text into lines, picks a font
 * style per line, syntax-colours code, and wraps each line into rows by binary-searching the
 * longest prefix that fits. DrawPanel paints a title banner, then the rows shifted by a scroll
 * fraction from 0 to 1, and a proportional scrollbar. Cache keeps the last row list and
 * re-measures only when the text, mode, width or vertical DPI changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;

namespace DaltaLor;

/// <summary>Whole-text layout and drawing for native Station panels; the source text is never rewritten.</summary>
internal static class StationTextLayout {
    private static readonly Color Ink = Color.FromArgb(32, 35, 38);
    /// <summary>
    /// Typographic format drops the default padding and counts trailing spaces, so run widths
    /// summed while drawing place runs edge to edge and match the widths Fit measured.
    /// </summary>
    private static readonly StringFormat TextFormat = new(StringFormat.GenericTypographic) {
        FormatFlags = StringFormat.GenericTypographic.FormatFlags | StringFormatFlags.MeasureTrailingSpaces
    };
    /// <summary>
    /// Alternation order sets precedence: comment to line end, string literal with escapes, listed
    /// keywords, then numbers. Each call gets one line, so $ is that line's end, and the timeout
    /// makes Matches throw rather than run on.
    /// </summary>
    private static readonly Regex Tokens = new(@"(?<comment>//.*$)|(?<str>""(?:\\.|[^""\\])*"")|(?<key>\b(?:bool|break|catch|class|const|continue|double|else|false|float|for|foreach|if|int|is|new|null|out|private|public|return|static|string|throw|true|try|using|var|void|while)\b)|(?<num>\b\d+(?:\.\d+)?\b)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// The array index is the style number: code has only 0, while prose has 0 body, 1 section
    /// heading and 2 top heading. Every call creates new fonts that the caller disposes.
    /// </summary>
    internal static Font[] Fonts(bool code) => code
        ? [new Font(FontFamily.GenericMonospace, 13f, FontStyle.Regular, GraphicsUnit.Pixel)]
        : [new Font(FontFamily.GenericSansSerif, 14f, FontStyle.Regular, GraphicsUnit.Pixel), new Font(FontFamily.GenericSansSerif, 15f, FontStyle.Bold, GraphicsUnit.Pixel), new Font(FontFamily.GenericSansSerif, 19f, FontStyle.Bold, GraphicsUnit.Pixel)];

    /// <summary>
    /// Row tops count from 0 at the start of the text. An empty line still yields one empty row,
    /// because the do-while runs once and Fit returns 0.
    /// </summary>
    internal static List<Row> Measure(Graphics g, string text, bool code, float width, Font[] fonts) {
        List<Row> rows = [];
        float y = 0;
        // Syntax colour is decorative. Bound the rendered length of very large
        // text; the caller's text itself is left unchanged.
        if (text.Length > 300_000) text = text[..300_000] + "\n… Anzeige begrenzt; Originaltext vollständig.";
        foreach (string raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')) {
            string line = raw.Replace("\t", "    ");
            // Gives '# ' style 2 and '## ' style 1. A line like '### x' matches neither prefix, so
            // it stays at 0 unless IsGuideHeading accepts it.
            int style = code ? 0 : line.StartsWith("# ") ? 2 : line.StartsWith("## ") || DaltaLorStationTextDisplay.IsGuideHeading(line) ? 1 : 0;
            // All leading # and spaces are stripped from every prose line, so prose indentation is
            // not kept.
            if (!code) line = line.TrimStart('#', ' ');
            // Clamping lets a single-font array, such as the title font, serve lines that would
            // otherwise be headings.
            style = Math.Min(style, fonts.Length - 1);
            Font font = fonts[style];
            // A font height of 16.3 gives 17 + 5 = 22 px for body text, or 25 px for a heading.
            float h = (float)Math.Ceiling(font.GetHeight(g)) + (style == 0 ? 5f : 8f);
            if (style > 0 && rows.Count > 0) y += 8;
            // Code is coloured over the whole line before wrapping, so a token split across rows
            // keeps its colour.
            List<Run> all = code ? Colour(line) : [new(line, Ink)];
            int index = 0;
            do {
                // Code retains every leading space. Keep the visual gutter of continuation rows separate from the text.
                float gutter = code && index > 0 ? Math.Min(24f, width / 5f) : 0f;
                // At least 10 px is offered, and Fit returns at least 1 for non-empty text, so
                // index always advances.
                int n = Fit(g, line.AsSpan(index), font, Math.Max(10f, width - gutter));
                // Break long prose at a preceding whitespace if one exists within this
                // single display row. The split stays between whole substrings; no
                // character is discarded.
                if (!code && index + n < line.Length && n > 1) {
                    // Searches backward only within this row; keeping the space in the row makes
                    // the next row start after it. For 'hello world' with n 10, the space at 5
                    // makes n 6.
                    int space = line.LastIndexOf(' ', index + n - 1, n);
                    if (space >= index) n = space - index + 1;
                }
                rows.Add(new(Slice(all, index, n), y, h, gutter, style));
                y += h; index += n;
                // Stop this single layout once the row count becomes extreme.
                if (rows.Count >= 30_000) return rows;
            } while (index < line.Length);
        }
        return rows;
    }

    private static int Fit(Graphics g, ReadOnlySpan<char> text, Font font, float width) {
        if (text.Length == 0) return 0;
        // Binary search over the prefix length so a variable-advance font
        // is measured as a whole substring rather than per character.
        int low = 1, high = text.Length, best = 1;
        while (low <= high) {
            // For 8 characters where 5 fit: mid 4 fits, mid 6 fails, mid 5 fits, so best is 5.
            int mid = low + (high - low) / 2;
            if (g.MeasureString(text[..mid].ToString(), font, int.MaxValue, TextFormat).Width <= width) { best = mid; low = mid + 1; }
            else high = mid - 1;
        }
        // Keeps a surrogate pair together by stepping back one; if that would leave zero
        // characters, the pair is taken whole.
        if (best < text.Length && char.IsHighSurrogate(text[best - 1])) best = best == 1 ? 2 : best - 1;
        return best;
    }

    private static List<Run> Colour(string line) {
        List<Run> runs = [];
        int last = 0;
        foreach (Match match in Tokens.Matches(line)) {
            if (match.Index > last) runs.Add(new(line[last..match.Index], Ink));
            // Numbers get the fallback colour, because num is the only group left when the other
            // three fail.
            runs.Add(new(match.Value, match.Groups["comment"].Success ? Color.FromArgb(30, 100, 42) : match.Groups["str"].Success ? Color.FromArgb(155, 48, 30) : match.Groups["key"].Success ? Color.FromArgb(26, 62, 150) : Color.FromArgb(100, 42, 120)));
            last = match.Index + match.Length;
        }
        if (last < line.Length) runs.Add(new(line[last..], Ink));
        return runs;
    }

    /// <summary>
    /// Returns the parts of the runs overlapping [start, start+length) with their colours. For
    /// 'int' and ' x', start 2 and length 2 give 't' and ' '.
    /// </summary>
    private static List<Run> Slice(List<Run> runs, int start, int length) {
        List<Run> result = [];
        int pos = 0;
        foreach (Run run in runs) {
            int from = Math.Max(start, pos), to = Math.Min(start + length, pos + run.Text.Length);
            if (to > from) result.Add(new(run.Text[(from - pos)..(to - pos)], run.Color));
            pos += run.Text.Length;
        }
        return result;
    }

    /// <summary>Draw exact text and a scrollbar only when the buffer is longer than the panel.</summary>
    internal static Result DrawPanel(Graphics g, RectangleF bounds, string title, string text, bool code, double scroll, Cache cache = null) {
        // The state is restored in finally, so the clips set here never reach the caller; the
        // per-call fonts are disposed there too.
        GraphicsState saved = g.Save();
        Font[] fonts = Fonts(code);
        using Font titleFont = new(FontFamily.GenericSansSerif, 15f, FontStyle.Bold, GraphicsUnit.Pixel);
        using SolidBrush paper = new(Color.FromArgb(250, 250, 248));
        using SolidBrush rail = new(Color.FromArgb(232, 238, 242));
        using SolidBrush ink = new(Ink);
        try {
            g.SetClip(bounds, CombineMode.Intersect); g.FillRectangle(paper, bounds);
            // The single title font forces style 0, so '#' markers in the title are stripped, not
            // enlarged.
            var heading = Measure(g, title, false, bounds.Width - 40, [titleFont]);
            // The banner is the title rows plus 16 px, at least 34 px and at most a third of the
            // panel; two 25 px rows in a 300 px panel give 66.
            float bannerHeight = Math.Min(bounds.Height / 3, Math.Max(34, heading.Sum(row => row.Height) + 16));
            RectangleF banner = new(bounds.Left, bounds.Top, bounds.Width, bannerHeight);
            g.FillRectangle(rail, banner);
            // The nested save lets the banner clip be undone before the text clip is set.
            GraphicsState bannerClip = g.Save(); g.SetClip(banner, CombineMode.Intersect);
            foreach (var row in heading) g.DrawString(string.Concat(row.Runs.Select(run => run.Text)), titleFont, ink, bounds.Left + 10, bounds.Top + 8 + row.Top, TextFormat);
            g.Restore(bannerClip);
            // The 42 px width reduction leaves room on the right for the 14 px track at Right -
            // 20.
            RectangleF area = new(bounds.Left + 12, banner.Bottom + 12, Math.Max(10, bounds.Width - 42), Math.Max(10, bounds.Height - bannerHeight - 24));
            var rows = cache?.Get(g, text, code, area.Width, fonts) ?? Measure(g, text, code, area.Width, fonts);
            float total = rows.Count == 0 ? 0 : rows[^1].Top + rows[^1].Height;
            // A total of 1000, area 400 and scroll 0.5 shift the text up by 300; a scroll of 1
            // puts the last row at the bottom edge.
            float offset = (float)Math.Clamp(scroll, 0, 1) * Math.Max(0, total - area.Height);
            GraphicsState textClip = g.Save(); g.SetClip(area, CombineMode.Intersect);
            foreach (Row row in rows) {
                float y = area.Top + row.Top - offset;
                // Rows wholly outside the area are skipped; partly visible rows are clipped.
                if (y + row.Height < area.Top || y > area.Bottom) continue;
                float x = area.Left + row.Indent;
                foreach (Run run in row.Runs) {
                    using SolidBrush subordinate = new(run.Color);
                    g.DrawString(run.Text, fonts[row.Style], subordinate, x, y, TextFormat);
                    x += g.MeasureString(run.Text, fonts[row.Style], int.MaxValue, TextFormat).Width;
                }
            }
            g.Restore(textClip);
            RectangleF track = new(bounds.Right - 20, area.Top, 14, area.Height);
            if (total > area.Height) {
                using SolidBrush trackBrush = new(Color.FromArgb(223, 226, 228)); using SolidBrush thumb = new(Color.FromArgb(105, 115, 125));
                // The thumb is proportional with a 20 px minimum; a 400 px track with total 1000
                // gives 160.
                g.FillRectangle(trackBrush, track); float h = Math.Max(20, track.Height * area.Height / total);
                g.FillRectangle(thumb, track.Left, track.Top + (track.Height - h) * (float)Math.Clamp(scroll, 0, 1), track.Width, h);
            }
            // The track is returned even when it is not drawn; CanScroll tells whether it is
            // active.
            return new(track, total > area.Height, total);
        } finally { foreach (Font font in fonts) font.Dispose(); g.Restore(saved); }
    }

    internal sealed record Run(string Text, Color Color);
    /// <summary>
    /// Indent is the code continuation gutter; Style indexes the font array used to measure the
    /// row.
    /// </summary>
    internal sealed record Row(IReadOnlyList<Run> Runs, float Top, float Height, float Indent, int Style);
    internal sealed record Result(RectangleF Track, bool CanScroll, float TotalHeight);

    /// <summary>Reuse the row calculation for one text, panel width and font DPI.</summary>
    internal sealed class Cache {
        private string _text;
        private bool _code;
        private float _width, _dpi;
        private List<Row> _rows;

        internal List<Row> Get(Graphics g, string text, bool code, float width, Font[] fonts) {
            // Text is compared by value; the fonts argument is not part of the key.
            if (_rows == null || _text != text || _code != code || _width != width || _dpi != g.DpiY) {
                _rows = Measure(g, text, code, width, fonts);
                _text = text; _code = code; _width = width; _dpi = g.DpiY;
            }
            return _rows;
        }
    }
}
