/*
 * Defines a shared dark colour palette and set of fonts, plus a small circular gauge control that
 * shows a percentage as a ring with its number in the centre. Dial takes its default accent from
 * Theme.Green and draws its track in Theme.LineBright. All of its drawing happens in OnPaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PuenteGalvilix;

internal static class Theme
{
    public static readonly Color Background = Color.FromArgb( 5,  6,  7);
    public static readonly Color Panel     = Color.FromArgb(10, 13, 15);
    public static readonly Color Line      = Color.FromArgb(27, 34, 38);
    public static readonly Color LineBright= Color.FromArgb(44, 52, 57);
    public static readonly Color Text      = Color.FromArgb(219, 227, 231);
    public static readonly Color Sub       = Color.FromArgb( 92, 106, 113);
    public static readonly Color Green     = Color.FromArgb(61, 255, 160);
    public static readonly Color Amber     = Color.FromArgb(255, 176, 32);
    public static readonly Color Red       = Color.FromArgb(255, 82, 82);

    public static readonly Font Mono       = new("Consolas", 9f);
    public static readonly Font MonoSmall  = new("Consolas", 8f);
    public static readonly Font MonoBold   = new("Consolas", 10f, FontStyle.Bold);
    public static readonly Font MonoCode   = new("Consolas", 15f, FontStyle.Bold);
    public static readonly Font Word       = new("Segoe UI", 25f, FontStyle.Bold);
    public static readonly Font StatusBig  = new("Segoe UI", 17f, FontStyle.Bold);
}

internal sealed class Dial : Control
{
    public int Percent { get; set; } = 99;
    public Color Accent { get; set; } = Theme.Green;

    public Dial()
    {
        // UserPaint and AllPaintingInWmPaint send all drawing through OnPaint, and double
        // buffering avoids flicker. SupportsTransparentBackColor is needed for the Transparent
        // BackColor set next.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new Size(76, 76);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The radius is half the smaller side minus 6 pixels, so the 5-pixel stroke stays inside
        // the bounds. At the default 76x76 size, r is 32 and the ring's box runs from 6 to 70.
        float r = Math.Min(Width, Height) / 2f - 6;
        var rect = new RectangleF(Width / 2f - r, Height / 2f - r, r * 2, r * 2);
        using (var p = new Pen(Theme.LineBright, 5f)) g.DrawEllipse(p, rect);
        // The arc uses Percent clamped to 0..100, so the default 99 sweeps 356.4 degrees. The text
        // label below shows the unclamped value.
        float sweep = 360f * Math.Clamp(Percent, 0, 100) / 100f;
        if (sweep > 0)
        {
            using var p = new Pen(Accent, 5f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            // A start angle of -90 degrees puts the arc's start at twelve o'clock, and a positive
            // sweep runs clockwise.
            g.DrawArc(p, rect, -90f, sweep);
        }
        using var b = new SolidBrush(Accent);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using var f = new Font("Consolas", 9f, FontStyle.Bold);
        g.DrawString(Percent + "%", f, b, new RectangleF(0, 0, Width, Height), sf);
    }
}
