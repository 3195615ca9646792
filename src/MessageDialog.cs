/*
 * Builds a fixed-size 540x345 message window with a heading, a rounded card holding the wrapped
 * message, and an acknowledge button. When short diagnostics text is supplied, it also adds a
 * button that copies that text to the clipboard. The acknowledge button returns DialogResult.OK
 * and serves as both accept and cancel button, so Enter and Escape close the window the same way.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Quaratra;

public sealed class MessageDialog : Form
{
    public MessageDialog(string message, string title, string diagnostics = null)
    {
        // A null title falls back to the fixed caption, and the heading label uses the same
        // fallback.
        Text = title ?? "Поток";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(540, 345);
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        Theme.Window(this, "ПОТОК / ПОДКЛЮЧЕНИЕ", false);
        Controls.Add(new BrandMark { Location = new Point(28, 65), Size = new Size(32, 30) });
        var heading = new Label
        {
            Text = title ?? "Поток",
            Location = new Point(75, 59),
            Size = new Size(435, 53),
            Font = new Font("Segoe UI", 19, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoEllipsis = true
        };
        Controls.Add(heading);
        // AutoScroll lets a message taller than the 124-pixel card scroll instead of being
        // clipped.
        var surface = new RoundedCard { Location = new Point(28, 126), Size = new Size(484, 124), AutoScroll = true };
        // MaximumSize with width 445 and height 0 lets AutoSize grow the height only, so text
        // wraps at 445; 18 + 445 = 463 still fits inside the 484-wide card.
        var body = new Label
        {
            Text = message ?? "",
            Location = new Point(18, 16),
            MaximumSize = new Size(445, 0),
            AutoSize = true,
            Font = new Font("Segoe UI", 10),
            ForeColor = Theme.Muted,
            BackColor = Color.Transparent,
            AccessibleName = "Описание ошибки"
        };
        // Mono does not wrap an AutoSize label at its MaximumSize, so there the wrapped height is measured.
        if (UnixMutex.Unix) { body.AutoSize = false; body.Size = TextRenderer.MeasureText(body.Text, body.Font, new Size(445, 0), TextFormatFlags.WordBreak); body.Width = 445; }
        surface.Controls.Add(body);
        Controls.Add(surface);
        // The copy button appears only for non-empty diagnostics of at most 1024 characters. With
        // 2000 characters, for example, there is no copy button and the acknowledge button spans
        // the full width, 484 pixels from x = 28.
        var showCopy = !string.IsNullOrEmpty(diagnostics) && diagnostics.Length <= 1024;
        // With the copy button shown, the copy button covers x 28..320, this button covers
        // 332..512, and a 12-pixel gap separates them.
        var action = new NeonButton
        {
            Text = "Понятно",
            Location = new Point(showCopy ? 332 : 28, 274),
            Size = new Size(showCopy ? 180 : 484, 45),
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Primary = true,
            DialogResult = DialogResult.OK
        };
        Controls.Add(action);
        AcceptButton = CancelButton = action;
        if (showCopy)
        {
            var copy = new NeonButton
            {
                Name = "copyDiagnostics",
                Text = "Скопировать диагностику",
                AccessibleName = "Скопировать диагностику подключения",
                Location = new Point(28, 274),
                Size = new Size(292, 45),
                Font = new Font("Segoe UI", 10, FontStyle.Regular)
            };
            // The button caption reports the outcome. Clipboard.SetText throws ExternalException
            // when the clipboard cannot be set, and the handler stays attached, so clicking again
            // retries.
            copy.Click += (_, _) =>
            {
                try
                {
                    Clipboard.SetText(diagnostics, TextDataFormat.UnicodeText);
                    copy.Text = "Диагностика скопирована";
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    copy.Text = "Повторить копирование";
                }
            };
            Controls.Add(copy);
        }
        // Focus is requested once the window is shown, because a control that is not yet visible
        // cannot take focus.
        Shown += (_, _) => action.Focus();
    }
}
