using System.Drawing;
using System.Windows.Forms;

namespace Quaratra;

/// <summary>
/// Base of the owner-drawn buttons: user paint, double buffering and a background that repeats the
/// parent surface, so the area outside a rounded shape matches whatever lies behind it.
/// </summary>
public abstract class PaintedButton : Button
{
    protected PaintedButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
    }

    protected float UiScale => Theme.DpiScale(this);

    protected void PaintSurfaceBackground(Graphics graphics) => Theme.PaintParentSurface(this, graphics);

    protected override void OnPaintBackground(PaintEventArgs e) => PaintSurfaceBackground(e.Graphics);
}
