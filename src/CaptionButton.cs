/*
 * Draws a caption button that reacts to the mouse. Entering sets the hover flag, leaving clears
 * it, and both repaint. Hover chooses the fill and stroke colours, and IsClose chooses between a
 * cross and a single dash.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Quaratra;

/// <summary>
/// Close or minimize button of the themed caption strip; it repaints its whole rectangle.
/// </summary>
public sealed class CaptionButton : Control
{
    private bool hover;

    public bool IsClose { get; set; }

    public CaptionButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        // Not selectable, so clicking it never takes keyboard focus away from the form's other
        // controls.
        SetStyle(ControlStyles.Selectable, false);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        // Without hover the fill copies the parent's colour, or Theme.Background when there is no
        // parent, so the button blends into the strip.
        using (var fill = new SolidBrush(hover ? (IsClose ? Color.FromArgb(196, 43, 28) : Theme.Surface) : Parent?.BackColor ?? Theme.Background))
            graphics.FillRectangle(fill, ClientRectangle);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(hover ? Color.White : Theme.Muted, 1.2f);
        // The glyph is centred, and each stroke spans 5 pixels on either side of the midpoint. On
        // a 46 by 30 button the cross runs from (18,10) to (28,20).
        float x = Width / 2f, y = Height / 2f;
        if (IsClose)
        {
            graphics.DrawLine(pen, x - 5, y - 5, x + 5, y + 5);
            graphics.DrawLine(pen, x + 5, y - 5, x - 5, y + 5);
        }
        else graphics.DrawLine(pen, x - 5, y, x + 5, y);
    }
}
