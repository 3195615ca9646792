/*
 * Paints a pill-shaped button over the parent surface. Hover and Enabled changes only invalidate
 * it. OnPaint then picks the fill, text and border colours from Enabled, Primary, hover and
 * Focused.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Quaratra;

/// <summary>
/// Capsule button: filled with the accent colour when primary, with the surface colour and a border
/// otherwise, and dimmed when disabled.
/// </summary>
public sealed class NeonButton : PaintedButton
{
    private bool primary;
    private bool hover;

    public bool Primary { get => primary; set { primary = value; Invalidate(); } }

    public NeonButton() => ForeColor = Color.White;

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        PaintSurfaceBackground(e.Graphics);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The path is inset half a pixel and made two pixels smaller, so the anti-aliased edge
        // stays inside the control. A radius of half the inner height makes the ends fully round,
        // so a 45-pixel button gets radius 21.5.
        using var path = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), (Height - 2) / 2f);
        Color fill, text;
        // Disabled is checked first, so a disabled primary button looks the same as a disabled
        // secondary one.
        if (!Enabled) { fill = Color.FromArgb(19, 25, 21); text = Theme.Muted; }
        else if (Primary) { fill = hover ? Color.FromArgb(146, 238, 118) : Theme.Accent; text = Theme.Background; }
        else { fill = hover ? Color.FromArgb(28, 40, 32) : Theme.Surface; text = Color.White; }
        using var brush = new SolidBrush(fill);
        graphics.FillPath(brush, path);
        // The border is left out only for an enabled, unfocused primary button. Focus on an
        // enabled button draws it in the accent colour.
        if (!Primary || !Enabled || Focused)
        {
            using var border = new Pen(Focused && Enabled ? Theme.Accent : Theme.Border);
            graphics.DrawPath(border, path);
        }
        // The text area leaves 8 pixels on each side. NoPrefix shows ampersands literally, and
        // long captions end in an ellipsis.
        TextRenderer.DrawText(graphics, Text, Font, new Rectangle(8, 0, Width - 16, Height), text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
