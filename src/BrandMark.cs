/*
 * Paints a logo control: a rounded dark tile with an accent border and three accent waves, all
 * sized as fractions of the rectangle so the mark scales. Both OnPaintBackground and OnPaint first
 * paint the parent's surface through Theme, so with the transparent back colour the tile sits on
 * whatever is behind it; Draw is static, so the same mark can be painted onto any Graphics and
 * rectangle.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Quaratra;

/// <summary>
/// The painted «Поток» logo: a rounded tile carrying three accent-coloured stream waves.
/// </summary>
public sealed class BrandMark : Control
{
    public BrandMark()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Color.Transparent;
        AccessibleName = "Поток";
    }

    protected override void OnPaintBackground(PaintEventArgs e) => Theme.PaintParentSurface(this, e.Graphics);

    protected override void OnPaint(PaintEventArgs e)
    {
        Theme.PaintParentSurface(this, e.Graphics);
        Draw(e.Graphics, new RectangleF(0, 0, Width, Height));
    }

    internal static void Draw(Graphics graphics, RectangleF r)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Tile inset 1 pixel on each side; corner radius is 28% and border 5% of the width.
        using (var tile = Theme.Rounded(new RectangleF(r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2), r.Width * 0.28f))
        using (var fill = new SolidBrush(Color.FromArgb(27, 43, 27)))
        using (var edge = new Pen(Theme.Accent, r.Width * 0.05f))
        {
            graphics.FillPath(fill, tile);
            graphics.DrawPath(edge, tile);
        }
        using var wave = new Pen(Theme.Accent, r.Width * 0.09f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        for (var i = 0; i < 3; i++)
        {
            // For i = 0, 1, 2 the waves sit at 32%, 50% and 68% of the height; each runs from 24%
            // to 76% of the width with control points 12% of the height above and below, giving an
            // S shape.
            var y = r.Y + r.Height * (0.32f + i * 0.18f);
            graphics.DrawBezier(wave, r.X + r.Width * 0.24f, y, r.X + r.Width * 0.42f, y - r.Height * 0.12f, r.X + r.Width * 0.58f, y + r.Height * 0.12f, r.X + r.Width * 0.76f, y);
        }
    }
}
