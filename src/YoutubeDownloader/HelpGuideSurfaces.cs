/*
 * Custom-painted controls for the help window: a bordered card panel, a banner that crops bundled
 * artwork under dark overlays, chapter buttons with hover, selection and focus states, and a
 * chapter page header. The chapter-specific controls take their title, accent and icon key from
 * the HelpChapter they are built with. They paint glyphs through HelpGlyphPainter.Draw over a
 * translucent accent circle. Colors come from StudioTheme.Current: HelpSurface reads it at
 * construction and border paint, the other controls mostly at paint time.
 */
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace YoutubeDownloader;

internal sealed class HelpSurface : Panel
{
    public HelpSurface()
    {
        DoubleBuffered = true;
        BackColor = StudioTheme.Current.Card;
        ForeColor = StudioTheme.Current.Text;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using Pen border = new(StudioTheme.Current.Border);
        // The rectangle is drawn one pixel smaller in each direction because a one-pixel pen
        // covers one pixel past the given size. Math.Max keeps the size non-negative when the
        // panel is collapsed.
        e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
    }
}

internal sealed class HelpHeroPanel : Panel
{
    /// <summary>
    /// The panel's own copy of the banner image. It stays null when the resource is missing or
    /// unreadable, and painting then falls back to a gradient.
    /// </summary>
    private readonly Image? _artwork;

    public HelpHeroPanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        try
        {
            using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("YoutubeDownloader.Assets.StudioArt.png");
            if (stream is not null)
            {
                using Image source = Image.FromStream(stream);
                // Copies the image into a new Bitmap because an image from Image.FromStream needs
                // its stream kept open. The copy lets both the stream and the source be disposed
                // right here.
                _artwork = new Bitmap(source);
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Rectangle bounds = new(0, 0, Width, Height);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (_artwork is not null)
        {
            // Cover scaling: the larger ratio makes the image fill both dimensions, and the
            // centred source rectangle crops the excess. Example: a 1068×178 panel over 1600×900
            // art gives ratios 0.6675 and 0.198, so scale = 0.6675. The source is then 1600 wide
            // and about 267 tall, starting near y = 317.
            float scale = Math.Max(Width / (float)_artwork.Width, Height / (float)_artwork.Height);
            float width = Width / scale;
            float height = Height / scale;
            RectangleF source = new((_artwork.Width - width) / 2, (_artwork.Height - height) / 2, width, height);
            e.Graphics.DrawImage(_artwork, bounds, source, GraphicsUnit.Pixel);
        }
        else
        {
            using LinearGradientBrush fallback = new(bounds, Color.FromArgb(28, 29, 33), Color.FromArgb(3, 3, 4), 0F);
            e.Graphics.FillRectangle(fallback, bounds);
        }

        using LinearGradientBrush shade = new(bounds, Color.FromArgb(248, 7, 8, 10), Color.FromArgb(18, 7, 8, 10), 0F);
        e.Graphics.FillRectangle(shade, bounds);
        using SolidBrush accent = new(Color.FromArgb(255, 32, 40));
        e.Graphics.FillRectangle(accent, 0, 0, 5, Height);
        using LinearGradientBrush floor = new(new Rectangle(0, Math.Max(0, Height - 4), Math.Max(1, Width), 4), Color.FromArgb(0, 255, 32, 40), Color.FromArgb(220, 255, 32, 40), 0F);
        e.Graphics.FillRectangle(floor, 5, Height - 3, Width - 5, 3);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The panel owns the copied bitmap, so it releases it with itself.
            _artwork?.Dispose();
        }

        base.Dispose(disposing);
    }
}

internal sealed class HelpNavButton : Button
{
    private readonly HelpChapter _chapter;
    /// <summary>
    /// Hover and selection are tracked separately. Selection wins when painting, and each change
    /// calls Invalidate to repaint.
    /// </summary>
    private bool _hover;
    private bool _selected;

    public void SetSelected(bool selected)
    {
        _selected = selected;
        Invalidate();
    }

    public HelpNavButton(HelpChapter chapter)
    {
        _chapter = chapter;
        Text = _chapter.Title;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        // UserPaint makes OnPaint replace the standard button drawing completely.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleName = _chapter.Number + ". " + _chapter.Title;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        StudioPalette p = StudioTheme.Current;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clears to the parent's background so the corners outside the rounded shape blend into
        // the navigation panel.
        g.Clear(Parent?.BackColor ?? p.Card);
        // Insets the card by one pixel on each side so the anti-aliased rounded edge stays inside
        // the control. Math.Max keeps the size positive on tiny buttons.
        Rectangle bounds = new(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
        using GraphicsPath card = StudioTheme.Rounded(bounds, 8F);
        // Selected uses the palette's input color. Hover uses a translucent accent, alpha 30 on
        // dark palettes and 14 on light ones. Otherwise the fill is transparent.
        Color fill = _selected ? p.Input : (_hover ? Color.FromArgb(p.Dark ? 30 : 14, _chapter.Accent) : Color.Transparent);
        using SolidBrush background = new(fill);
        g.FillPath(background, card);
        if (_selected)
        {
            using SolidBrush rail = new(_chapter.Accent);
            g.FillRectangle(rail, bounds.X, bounds.Y + 8, 3, bounds.Height - 16);
        }

        // A 30 px circle centred vertically; on a 48 px button, y = 9.
        Rectangle iconBounds = new(12, (Height - 30) / 2, 30, 30);
        using SolidBrush iconFill = new(Color.FromArgb(p.Dark ? 34 : 24, _chapter.Accent));
        g.FillEllipse(iconFill, iconBounds);
        HelpGlyphPainter.Draw(g, _chapter.Icon, iconBounds, _chapter.Accent);
        // The text box starts at x 50, past the icon circle. Long titles end in an ellipsis on a
        // single line.
        TextRenderer.DrawText(g, _chapter.Title, Font, new Rectangle(50, 4, Width - 58, Height - 8), _selected ? p.Text : p.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        if (Focused)
        {
            // The focus rectangle is inset 4 px inside the card. It is drawn only while the button
            // has keyboard focus.
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(bounds, -4, -4), p.Text, fill);
        }
    }
}

internal sealed class HelpPageHeader : Panel
{
    private readonly HelpChapter _chapter;

    public HelpPageHeader(HelpChapter chapter)
    {
        _chapter = chapter;
        DoubleBuffered = true;
        AccessibleName = _chapter.Title;
        AccessibleDescription = _chapter.Intro;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        StudioPalette p = StudioTheme.Current;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using SolidBrush accent = new(_chapter.Accent);
        g.FillRectangle(accent, 2, 9, 4, Height - 18);
        using Font kicker = new("Segoe UI", 8F, FontStyle.Bold);
        using Font title = new("Segoe UI", 21F, FontStyle.Bold);
        using Font intro = new("Segoe UI", 10F);
        // The kicker's width stops 92 px short of the right edge so the text doesn't run under the
        // icon drawn there.
        TextRenderer.DrawText(g, "GUÍA " + _chapter.Number + "   /   SUPER TUBE", kicker, new Rectangle(18, 8, Width - 92, 20), _chapter.Accent, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, _chapter.Title, title, new Rectangle(16, 30, Width - 30, 36), p.Text, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, _chapter.Intro, intro, new Rectangle(18, 72, Width - 40, 36), p.Muted, TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        using Pen divider = new(p.Border);
        g.DrawLine(divider, 18, Height - 5, Width - 8, Height - 5);
        using SolidBrush iconFill = new(Color.FromArgb(p.Dark ? 30 : 20, _chapter.Accent));
        // The icon is anchored 53 px from the right edge. Math.Max keeps it at x 10 or beyond when
        // the header is very narrow.
        g.FillEllipse(iconFill, Math.Max(Width - 53, 10), 13, 28, 28);
        HelpGlyphPainter.Draw(g, _chapter.Icon, new Rectangle(Math.Max(Width - 53, 10), 13, 28, 28), _chapter.Accent);
    }
}
