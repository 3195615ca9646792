/*
 * Repaints a checkbox as a pill-shaped switch with a sliding knob and a label to its right. User
 * painting replaces the system look, and both the background and foreground passes paint the
 * parent's surface so the track sits over the parent's gradient. Hover, focus, checked and enabled
 * changes invalidate because each one changes colours or the knob position.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Quaratra;

public sealed class ToggleSwitch : CheckBox
{
    private bool hover;

    public ToggleSwitch()
    {
        // SupportsTransparentBackColor must be set before BackColor becomes Transparent, because
        // WinForms rejects a transparent BackColor otherwise. AllPaintingInWmPaint and
        // OptimizedDoubleBuffer reduce flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        // With AutoSize off, the assigned Size holds and the fixed drawing offsets below stay
        // valid.
        AutoSize = false;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaintBackground(PaintEventArgs e) => Theme.PaintParentSurface(this, e.Graphics);

    protected override void OnPaint(PaintEventArgs e)
    {
        // OnPaint paints the parent surface again so that a call to OnPaint alone, as
        // ThemeRenderingTests makes, still covers every pixel.
        Theme.PaintParentSurface(this, e.Graphics);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var scale = Theme.DpiScale(this);
        var width = 34 * scale;
        var height = 19 * scale;
        var x = 1 * scale;
        // The track is centred vertically; a height of 25 with a 19-pixel track gives y = 3.
        var y = (Height - height) / 2;
        var rect = new RectangleF(x, y, width, height);
        using var path = Theme.Rounded(rect, height / 2);
        using var track = new SolidBrush(Checked ? Theme.Accent : Color.FromArgb(43, 58, 47));
        using var border = new Pen(Focused || hover ? Theme.Accent : Color.FromArgb(66, 85, 72), scale);
        graphics.FillPath(track, path);
        graphics.DrawPath(border, path);
        // When checked, the knob shifts by width minus height, which is 15 scaled. The knob is
        // height minus 6 = 13 wide with a 3-pixel inset, so it sits at x 4..17 unchecked and
        // 19..32 checked inside the 1..35 track.
        var knobX = x + (Checked ? width - height : 0) + 3 * scale;
        using var knob = new SolidBrush(Checked ? Color.FromArgb(18, 44, 16) : Color.FromArgb(210, 224, 214));
        graphics.FillEllipse(knob, knobX, y + 3 * scale, height - 6 * scale, height - 6 * scale);
        // The label starts at 45 scaled, 10 pixels past the track's right edge.
        TextRenderer.DrawText(graphics, Text, Font, new Rectangle((int)(45 * scale), 0, Width - (int)(45 * scale), Height), Enabled ? ForeColor : Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
