/*
 * Draws an owner-painted option tile: a rounded card, a radio-style circle that gets a filled dot
 * when selected, a bold title, and a smaller secondary line. Selection, hover, focus and enabled
 * state each change the fill, border or text colour, so every setter and mouse or enabled event
 * invalidates the tile. All geometry is multiplied by the base class's UiScale.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Quaratra;

public sealed class ModeButton : PaintedButton
{
    private bool selected;
    private bool hover;

    /// <summary>
    /// Setting Selected only stores the value and repaints; it never changes other buttons, and it
    /// repaints even when the value is unchanged.
    /// </summary>
    public bool Selected { get => selected; set { selected = value; Invalidate(); } }
    public string SecondaryText { get; set; }

    public ModeButton() => ForeColor = Color.White;

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The background is painted first because FillPath leaves the corners outside the rounded
        // path untouched; ThemeRenderingTests checks pixel (0,0) of a selected tile against the
        // surface colour.
        PaintSurfaceBackground(e.Graphics);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var scale = UiScale;
        // The 1-pixel inset and width minus 3 keep the border stroke inside the control bounds.
        using var path = Theme.Rounded(new RectangleF(1, 1, Width - 3, Height - 3), 14 * scale);
        // Selected takes precedence over hover, and hover takes precedence over the plain surface
        // colour.
        using var brush = new SolidBrush(Selected ? Color.FromArgb(27, 43, 27) : hover ? Color.FromArgb(24, 34, 27) : Theme.Surface);
        using var border = new Pen(Selected || Focused ? Theme.Accent : Theme.Border, Selected || Focused ? 1.4f : 1f);
        graphics.FillPath(brush, path);
        graphics.DrawPath(border, path);

        using var circle = new Pen(Selected ? Theme.Accent : Theme.Muted, 1.5f * scale);
        // The circle is 18 wide starting at x 19, and the 8-wide dot starts at x 24, so both
        // centres fall at 28 scaled and at half the height.
        graphics.DrawEllipse(circle, 19 * scale, Height / 2f - 9 * scale, 18 * scale, 18 * scale);
        if (Selected)
        {
            using var dot = new SolidBrush(Theme.Accent);
            graphics.FillEllipse(dot, 24 * scale, Height / 2f - 4 * scale, 8 * scale, 8 * scale);
        }

        using var titleFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        // The title row spans 12..38 scaled and the secondary row 39..62, with 51 left and 14
        // right margin. The font sizes are in points and are not multiplied by scale.
        TextRenderer.DrawText(graphics, Text, titleFont, new Rectangle((int)(51 * scale), (int)(12 * scale), Width - (int)(65 * scale), (int)(26 * scale)), Enabled ? Color.FromArgb(235, 244, 237) : Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        using var secondaryFont = new Font("Segoe UI", 8.5f);
        TextRenderer.DrawText(graphics, SecondaryText ?? "", secondaryFont, new Rectangle((int)(51 * scale), (int)(39 * scale), Width - (int)(65 * scale), (int)(23 * scale)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
