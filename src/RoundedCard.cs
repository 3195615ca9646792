using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Quaratra;

/// <summary>
/// Panel painted as a rounded card with a soft vertical gradient; transparent children repeat the
/// same surface through Theme.PaintParentSurface.
/// </summary>
public sealed class RoundedCard : Panel
{
    public RoundedCard()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Theme.Surface;
        ForeColor = Color.White;
    }

    /// <summary>
    /// Paints the whole card rectangle in card coordinates: the parent colour outside the rounded
    /// shape, then the gradient and the border.
    /// </summary>
    public void PaintSurface(Graphics graphics)
    {
        using (var outside = new SolidBrush(Parent?.BackColor ?? Theme.Background)) graphics.FillRectangle(outside, 0, 0, Width, Height);
        var smoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new RectangleF(0.5f, 0.5f, Width - 2, Height - 2);
        using var path = Theme.Rounded(rect, 16);
        using var brush = new LinearGradientBrush(new RectangleF(0, 0, Width, Height + 1), Color.FromArgb(25, 35, 29), Theme.Surface, 90f);
        using var border = new Pen(Theme.Border);
        graphics.FillPath(brush, path);
        graphics.DrawPath(border, path);
        graphics.SmoothingMode = smoothing;
    }

    protected override void OnPaintBackground(PaintEventArgs e) => PaintSurface(e.Graphics);
}
