/*
 * Paints help tips as owner-drawn cards. HelpFactCard draws a rounded themed panel, a faintly
 * tinted circle and the tip's title and body, then hands the circle to HelpGlyphPainter.
 * HelpGlyphPainter picks a small line icon by name and strokes it inside the middle of the circle
 * with the accent colour. Every paint reads the current theme again, so a theme switch shows on
 * the next repaint.
 */
using System.Drawing.Drawing2D;

namespace YoutubeDownloader;

/// <summary>One help tip as a card: its glyph in a tinted circle, its title and its wrapped text.</summary>
internal sealed class HelpFactCard : Panel
{
    private readonly HelpTip _tip;
    private readonly Color _accent;

    public HelpFactCard(HelpTip tip, Color accent)
    {
        _tip = tip;
        _accent = accent;
        // Double buffering avoids flicker, and ResizeRedraw repaints the whole card on each resize
        // because the wrapped text and the rounded border depend on its size.
        DoubleBuffered = true;
        ResizeRedraw = true;
        // The card is painted rather than built from child controls, so these properties are what
        // assistive tools can read.
        AccessibleName = tip.Title;
        AccessibleDescription = tip.Body;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        StudioPalette p = StudioTheme.Current;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing with the parent's colour fills the corners outside the rounded shape; when
        // there is no parent, the card colour is used.
        g.Clear(Parent?.BackColor ?? p.Card);
        using GraphicsPath card = StudioTheme.Rounded(new RectangleF(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3)), 10F);
        using SolidBrush background = new(p.Input);
        // The path is inset one pixel and never smaller than 1 by 1, so the pen stays inside the
        // bounds. For a 300 by 80 card it spans 297 by 77 from (1, 1).
        g.FillPath(background, card);
        using Pen border = new(p.Border);
        g.DrawPath(border, card);
        // A 36-pixel circle at (16, 16). Text starts at x 66, which leaves 14 pixels to its right.
        Rectangle icon = new(16, 16, 36, 36);
        using SolidBrush iconFill = new(Color.FromArgb(p.Dark ? 40 : 26, _accent));
        // The accent is drawn with alpha 40 on dark and 26 on light, so the tint stays faint in
        // both themes.
        g.FillEllipse(iconFill, icon);
        HelpGlyphPainter.Draw(g, _tip.Icon, icon, _accent);
        using Font title = new("Segoe UI", 11F, FontStyle.Bold);
        // The title is one line with an ellipsis. Its width of Width − 82, starting at x 66,
        // leaves a 16-pixel right margin.
        TextRenderer.DrawText(g, _tip.Title, title, new Rectangle(66, 12, Width - 82, 26), p.Text, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        // The body wraps below the title and ends in an ellipsis when it is taller than the
        // remaining height.
        TextRenderer.DrawText(g, _tip.Body, Font, new Rectangle(66, 40, Width - 82, Height - 48), p.Muted, TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>Draws the help's line glyphs by name inside a square; an unknown name draws a question mark.</summary>
internal static class HelpGlyphPainter
{
    public static void Draw(Graphics g, string icon, Rectangle bounds, Color color)
    {
        // The glyph uses the middle half of the square, so it sits inside the tinted circle.
        RectangleF r = RectangleF.Inflate(bounds, -bounds.Width / 4F, -bounds.Height / 4F);
        // Example: a 36-pixel square at (16, 16) shrinks by 9 on each side to r = (25, 25, 18,
        // 18), giving cx = cy = 34.
        float x = r.X, y = r.Y, w = r.Width, h = r.Height, cx = x + w / 2, cy = y + h / 2;
        using Pen pen = new(color, Math.Max(1.5F, bounds.Width / 14F)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using SolidBrush brush = new(color);
        // Joins consecutive (x, y) pairs into a polyline: six numbers draw two segments, and an
        // odd trailing number is ignored.
        void Lines(params float[] points) { for (int i = 0; i + 3 < points.Length; i += 2) g.DrawLine(pen, points[i], points[i + 1], points[i + 2], points[i + 3]); }
        // Draws count horizontal lines, each in the middle of an equal band. With 3 they sit at
        // 1/6, 1/2 and 5/6 of the height.
        void Bars(int count) { for (int i = 0; i < count; i++) g.DrawLine(pen, x, y + h * (i + 0.5F) / count, x + w, y + h * (i + 0.5F) / count); }
        // Names are matched exactly and case-sensitively, and some names share a shape.
        switch (icon)
        {
            case "play": g.FillPolygon(brush, [new PointF(x + w * 0.2F, y), new PointF(x + w, cy), new PointF(x + w * 0.2F, y + h)]); break;
            case "link": g.DrawEllipse(pen, x, y + h * 0.3F, w * 0.55F, h * 0.4F); g.DrawEllipse(pen, x + w * 0.45F, y + h * 0.3F, w * 0.55F, h * 0.4F); break;
            case "format": g.DrawRectangle(pen, x + w * 0.15F, y, w * 0.7F, h); Lines(x + w * 0.35F, y + h * 0.35F, x + w * 0.65F, y + h * 0.35F); Lines(x + w * 0.35F, y + h * 0.65F, x + w * 0.65F, y + h * 0.65F); break;
            case "check": Lines(x, cy, x + w * 0.4F, y + h * 0.85F, x + w, y + h * 0.15F); break;
            case "video": g.DrawRectangle(pen, x, y + h * 0.2F, w * 0.7F, h * 0.6F); Lines(x + w * 0.7F, cy, x + w, y + h * 0.2F, x + w, y + h * 0.8F, x + w * 0.7F, cy); break;
            case "audio": Lines(x + w * 0.35F, y + h * 0.8F, x + w * 0.35F, y, x + w, y + h * 0.15F, x + w, y + h * 0.65F); g.FillEllipse(brush, x, y + h * 0.65F, w * 0.4F, h * 0.35F); g.FillEllipse(brush, x + w * 0.65F, y + h * 0.5F, w * 0.4F, h * 0.35F); break;
            case "quality": Lines(x, y + h, x, y + h * 0.6F); Lines(cx, y + h, cx, y + h * 0.3F); Lines(x + w, y + h, x + w, y); break;
            // The arc's ellipse is 1.6 times as tall as r, so drawing its top half (180° to 360°)
            // gives a shallow dial 0.8 of r high.
            case "speed": g.DrawArc(pen, x, y, w, h * 1.6F, 180, 180); Lines(cx, y + h * 0.8F, x + w * 0.8F, y + h * 0.25F); break;
            case "queue": case "menu": Bars(3); break;
            case "playlist": Bars(3); g.FillPolygon(brush, [new PointF(x + w * 0.6F, y + h * 0.6F), new PointF(x + w, y + h * 0.8F), new PointF(x + w * 0.6F, y + h)]); break;
            case "pause": Lines(x + w * 0.3F, y, x + w * 0.3F, y + h); Lines(x + w * 0.7F, y, x + w * 0.7F, y + h); break;
            // Starting at −60° and sweeping 300° leaves a 60° gap at the top, beside the
            // arrowhead.
            case "retry": g.DrawArc(pen, r, -60, 300); Lines(x + w, y, x + w * 0.95F, y + h * 0.4F, x + w * 0.55F, y + h * 0.3F); break;
            case "folder": case "open": g.DrawPolygon(pen, [new PointF(x, y + h * 0.15F), new PointF(x + w * 0.4F, y + h * 0.15F), new PointF(x + w * 0.5F, y + h * 0.3F), new PointF(x + w, y + h * 0.3F), new PointF(x + w, y + h * 0.9F), new PointF(x, y + h * 0.9F)]); if (icon == "open") Lines(cx, y + h * 0.75F, cx, y + h * 0.45F); break;
            // Eight spokes at 45° steps, each running from 0.35 to 0.5 of r's size out from the
            // centre.
            case "settings": g.DrawEllipse(pen, x + w * 0.3F, y + h * 0.3F, w * 0.4F, h * 0.4F); for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; Lines(cx + (float)Math.Cos(a) * w * 0.35F, cy + (float)Math.Sin(a) * h * 0.35F, cx + (float)Math.Cos(a) * w * 0.5F, cy + (float)Math.Sin(a) * h * 0.5F); } break;
            case "screen": g.DrawRectangle(pen, x, y, w, h * 0.7F); Lines(x + w * 0.3F, y + h, x + w * 0.7F, y + h); break;
            // Fills the half from 90° to 270°, which is the left half in screen coordinates.
            case "theme": g.DrawEllipse(pen, r); g.FillPie(brush, x, y, w, h, 90, 180); break;
            case "progress": g.DrawRectangle(pen, x, y + h * 0.35F, w, h * 0.3F); g.FillRectangle(brush, x, y + h * 0.35F, w * 0.6F, h * 0.3F); break;
            case "shield": g.DrawPolygon(pen, [new PointF(cx, y), new PointF(x + w, y + h * 0.2F), new PointF(x + w * 0.85F, y + h * 0.75F), new PointF(cx, y + h), new PointF(x + w * 0.15F, y + h * 0.75F), new PointF(x, y + h * 0.2F)]); break;
            case "clock": g.DrawEllipse(pen, r); Lines(cx, y + h * 0.2F, cx, cy, x + w * 0.75F, cy); break;
            case "heart": g.FillEllipse(brush, x, y + h * 0.05F, w * 0.55F, h * 0.5F); g.FillEllipse(brush, x + w * 0.45F, y + h * 0.05F, w * 0.55F, h * 0.5F); g.FillPolygon(brush, [new PointF(x + w * 0.03F, y + h * 0.4F), new PointF(x + w * 0.97F, y + h * 0.4F), new PointF(cx, y + h)]); break;
            // The question mark uses the system default font, not the card's font.
            default: g.DrawEllipse(pen, r); TextRenderer.DrawText(g, "?", SystemFonts.DefaultFont, Rectangle.Round(r), color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); break;
        }
    }
}
