/*
 * Two WinForms controls, a tab strip and a progress bar, that paint themselves from
 * StudioTheme.Current instead of the native renderer. Both read the palette on every paint, so a
 * theme change appears at the next repaint. The progress bar runs its own timer to advance a
 * marquee position. Its Value and Style setters invalidate the control so the custom drawing
 * follows state changes.
 */
using System.ComponentModel;

namespace YoutubeDownloader;

/// <summary>TabControl with native rendering disabled so headers and borders follow the selected studio theme.</summary>
internal sealed class StudioTabs : TabControl
{
    public StudioTabs()
    {
        // UserPaint hands all drawing to OnPaint and OnPaintBackground, and AllPaintingInWmPaint
        // with double buffering keeps the erase and the paint in one buffered pass.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e) => e.Graphics.Clear(StudioTheme.Current.Card);

    protected override void OnPaint(PaintEventArgs e)
    {
        var palette = StudioTheme.Current;
        e.Graphics.Clear(palette.Card);
        for (var index = 0; index < TabCount; index++)
        {
            // Header bounds still come from the native layout, so only colors and text are custom;
            // the selected tab gets the accent fill and OnAccent text.
            var rectangle = GetTabRect(index);
            using var background = new SolidBrush(index == SelectedIndex ? palette.Accent : palette.Input);
            e.Graphics.FillRectangle(background, rectangle);
            TextRenderer.DrawText(e.Graphics, TabPages[index].Text, Font, rectangle, index == SelectedIndex ? palette.OnAccent : palette.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        using var border = new Pen(palette.Border);
        // Frames only the page area, starting 2 pixels below the header height; Math.Max keeps
        // width and height from going negative on a very small control.
        e.Graphics.DrawRectangle(border, new Rectangle(0, ItemSize.Height + 2, Math.Max(0, Width - 1), Math.Max(0, Height - ItemSize.Height - 3)));
    }
}

/// <summary>Determinate and visible indeterminate progress bars with theme-controlled colors.</summary>
internal sealed class StudioProgressBar : ProgressBar
{
    private int _position;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 120 };

    public StudioProgressBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        // The timer runs for the control's whole life but repaints only while the bar is visible
        // in marquee style. A step of 5 in a 140 cycle every 120 ms gives a full sweep in 28
        // ticks, about 3.4 s.
        _timer.Tick += (_, _) =>
        {
            if (Visible && Style == ProgressBarStyle.Marquee)
            {
                _position = (_position + 5) % 140;
                Invalidate();
            }
        };
        _timer.Start();
    }

    /// <summary>
    /// Hides the base property so every set repaints; an assignment through a ProgressBar-typed
    /// reference reaches the base property and does not invalidate.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public new int Value { get => base.Value; set { base.Value = value; Invalidate(); } }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public new ProgressBarStyle Style { get => base.Style; set { base.Style = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var palette = StudioTheme.Current;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        e.Graphics.Clear(Parent?.BackColor ?? palette.Card);
        // Clipping to the rounded track lets the rectangular fill below keep the track's rounded
        // ends.
        using var track = StudioTheme.Rounded(new RectangleF(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)), 5);
        using var trackBrush = new SolidBrush(palette.Input);
        e.Graphics.FillPath(trackBrush, track);
        e.Graphics.SetClip(track);
        // Determinate fill scales Value to Width: Width 200, Value 30 and Maximum 100 give 60.
        // Marquee uses a block a quarter of the width, at least 24 pixels.
        var fill = Style == ProgressBarStyle.Marquee ? Math.Max(24, Width / 4) : Width * Value / Math.Max(1, Maximum);
        // The marquee block moves from -fill, hidden at the left, toward the right edge; with
        // Width 200 and fill 50, position 70 gives 250*70/140-50 = 75.
        var x = Style == ProgressBarStyle.Marquee ? (Width + fill) * _position / 140 - fill : 0;
        using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height)), palette.Accent, palette.Secondary, 0F);
        e.Graphics.FillRectangle(brush, x, 0, fill, Height);
        e.Graphics.ResetClip();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is created by this control, so it is disposed along with it.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
