/*
 * Runs pixel-level regression checks on the custom painted controls. Each control is painted into
 * a bitmap cleared to magenta by invoking its protected OnPaint through reflection, so any pixel
 * the control leaves unpainted stays magenta and fails the comparison against the colour behind
 * it. Run returns the number of passed checks and throws on the first mismatch.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace Quaratra;

public static class ThemeRenderingTests
{
    /// <summary>
    /// Only OnPaint is invoked, not OnPaintBackground, so a control must cover its own background
    /// inside OnPaint to pass.
    /// </summary>
    private static Bitmap PaintOnly(Control control)
    {
        var bitmap = new Bitmap(control.Width, control.Height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Magenta);
            control.GetType().GetMethod("OnPaint", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(control, new object[] { new PaintEventArgs(graphics, control.ClientRectangle) });
        }
        return bitmap;
    }

    private static void Equal(Color actual, Color expected, string description)
    {
        // Colours are compared by ToArgb because Color equality treats a named colour and the same
        // ARGB value as different.
        if (actual.ToArgb() != expected.ToArgb())
            throw new Exception("Paint background regression: " + description);
    }

    public static int Run()
    {
        var checks = 0;
        using (var surface = new Panel { BackColor = Color.FromArgb(10, 14, 12), Size = new Size(300, 300) })
        {
            var button = new NeonButton { Location = new Point(15, 15), Size = new Size(159, 43), Text = "Подключение", Primary = true };
            surface.Controls.Add(button);
            using (var bitmap = PaintOnly(button))
            {
                // Opposite corners lie outside the rounded outline, so they must show the panel
                // colour.
                Equal(bitmap.GetPixel(0, 0), surface.BackColor, "sidebar rounded corner");
                checks++;
                Equal(bitmap.GetPixel(bitmap.Width - 1, bitmap.Height - 1), surface.BackColor, "sidebar opposite corner");
                checks++;
            }
            // The disabled state is checked separately because disabling changes the colours the
            // button draws.
            button.Enabled = false;
            using (var bitmap = PaintOnly(button))
            {
                Equal(bitmap.GetPixel(0, 0), surface.BackColor, "disabled sidebar corner");
                checks++;
            }

            var mode = new ModeButton { Location = new Point(15, 70), Size = new Size(250, 75), Text = "Весь интернет", Selected = true };
            surface.Controls.Add(mode);
            using (var bitmap = PaintOnly(mode))
            {
                Equal(bitmap.GetPixel(0, 0), surface.BackColor, "selected mode corner");
                checks++;
            }

            var close = new CaptionButton { Location = new Point(15, 160), Size = new Size(38, 30), IsClose = true };
            surface.Controls.Add(close);
            using (var bitmap = PaintOnly(close))
            {
                Equal(bitmap.GetPixel(0, 0), surface.BackColor, "caption fully repaints");
                checks++;
            }
        }

        // The card's own surface is rendered into a reference bitmap. Each child pixel is then
        // compared with the card pixel offset by the child's location: for the power button at
        // (130,104), pixel (4,4) maps to (134,108), and (171,132) maps to (301,236).
        using (var card = new RoundedCard { Size = new Size(436, 284) })
        {
            using (var bitmap = new Bitmap(card.Width, card.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Theme.Surface);
                    card.PaintSurface(graphics);
                }

                var power = new PowerButton { Location = new Point(130, 104), Size = new Size(176, 137), Text = "Подключить" };
                card.Controls.Add(power);
                using (var owned = PaintOnly(power))
                {
                    // At scale 1 the unlit disc spans x 40..136 and no halo is drawn, so (4,4) is
                    // pure background.
                    Equal(owned.GetPixel(4, 4), bitmap.GetPixel(134, 108), "power uses translated parent gradient");
                    checks++;
                    Equal(owned.GetPixel(owned.Width - 5, owned.Height - 5), bitmap.GetPixel(301, 236), "power lower background");
                    checks++;
                }

                var toggle = new ToggleSwitch { Location = new Point(15, 15), Size = new Size(246, 25), Text = "Запускать с Windows" };
                card.Controls.Add(toggle);
                using (var owned = PaintOnly(toggle))
                {
                    Equal(owned.GetPixel(0, 0), bitmap.GetPixel(15, 15), "toggle uses parent gradient");
                    checks++;
                }
                toggle.Checked = true;
                using (var owned = PaintOnly(toggle))
                {
                    // At scale 1 the track spans x 1..35 and y 3..22, while the checked knob
                    // covers x 19..32, so (8,12) lands on the accent-coloured track.
                    Equal(owned.GetPixel(8, 12), Theme.Accent, "checked custom toggle");
                    checks++;
                }
            }
        }

        // The dialog is only constructed, never shown. The test reads the single label inside the
        // card and requires it to stay at most 445 wide and at least two lines tall.
        using (var dialog = new MessageDialog("Служба подключения VPN не установлена. Переустановите Поток, чтобы вернуть службу подключения.", "Не удалось подключиться"))
        {
            // A long message wraps inside the card instead of being cut after one line.
            var body = dialog.Controls.OfType<RoundedCard>().Single().Controls.OfType<Label>().Single();
            if (body.Width > 445 || body.Height < 2 * body.Font.Height) throw new Exception("long error message wraps in its dialog");
            checks++;
        }
        return checks;
    }
}
