/*
 * Draws an owner-painted round power button with a caption beneath it. It paints a gradient disc,
 * an outline, and a power symbol made of an open arc and a vertical stroke, plus a faint halo
 * while the button is connected or hovered. Connected selects the bright gradient and a dark icon;
 * disabled switches the border, icon and caption to muted colours.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Quaratra;

public sealed class PowerButton : PaintedButton
{
    private bool connected;
    private bool hover;
    public bool Connected { get => connected; set { connected = value; Invalidate(); } }

    public PowerButton()
    {
        ForeColor = Color.White;
        AccessibleName = "Подключение";
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        PaintSurfaceBackground(e.Graphics);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var scale = UiScale;
        // The disc is 96 scaled wide unless the control is too narrow to leave 10 scaled on each
        // side. For example, width 176 at scale 1 gives min(96, 156) = 96 and x = 40.
        float diameter = Math.Min(96 * scale, Width - 20 * scale);
        float x = (Width - diameter) / 2f, y = 2 * scale;
        var rect = new RectangleF(x, y, diameter, diameter);
        if (Connected || hover)
        {
            // Five rings are drawn from the outermost inward, each 2 scaled pixels further out per
            // step, with alpha 8 + ring. That gives alpha 13 for the outer ring and alpha 9 for
            // the inner one.
            for (var ring = 5; ring > 0; ring--)
            {
                using var glow = new Pen(Color.FromArgb(8 + ring, Theme.Accent), 2f * scale);
                graphics.DrawEllipse(glow, x - ring * 2 * scale, y - ring * 2 * scale, diameter + ring * 4 * scale, diameter + ring * 4 * scale);
            }
        }
        using var brush = new LinearGradientBrush(rect, Connected ? Theme.Accent : Color.FromArgb(39, 62, 39), Connected ? Color.FromArgb(105, 219, 73) : Color.FromArgb(23, 36, 27), 65f);
        using var border = new Pen(Enabled ? Theme.Accent : Theme.Border, (Focused ? 2.5f : 1.4f) * scale);
        graphics.FillEllipse(brush, rect);
        graphics.DrawEllipse(border, rect);
        var iconColor = Connected ? Color.FromArgb(16, 44, 15) : Enabled ? Theme.Accent : Theme.Muted;
        using var icon = new Pen(iconColor, 3.4f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // A 274-degree sweep starting at -47 leaves an 86-degree gap centred on the top. The arc
        // box centre is x + 48, which matches the vertical stroke drawn next.
        graphics.DrawArc(icon, x + 30 * scale, y + 29 * scale, 36 * scale, 38 * scale, -47, 274);
        graphics.DrawLine(icon, x + 48 * scale, y + 23 * scale, x + 48 * scale, y + 45 * scale);
        // The caption band covers 105..135 scaled, below the disc, which ends at 98 when the
        // diameter is 96.
        TextRenderer.DrawText(graphics, Text, Font, new Rectangle(0, (int)(105 * scale), Width, (int)(30 * scale)), Enabled ? Color.FromArgb(231, 241, 233) : Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
