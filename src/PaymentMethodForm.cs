/*
 * Builds a modal dialog that stacks one choice card per method id, in the given order. A click
 * stores that id in MethodId and closes with OK. The window height grows to fit the list, with
 * Cancel placed below it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Quaratra;

/// <summary>
/// Themed choice of a payment method: one card per allowed method id (44 is СБП, any other is a bank
/// card); a click sets MethodId and closes with OK.
/// </summary>
internal sealed partial class PaymentMethodForm
{
    internal PaymentMethodForm(IEnumerable<int> methods)
    {
        Text = "Поток — способ оплаты";
        ClientSize = new Size(520, 300);
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        Theme.Window(this, "ПОТОК  /  ОПЛАТА", false);
        Controls.Add(new BrandMark { Location = new Point(28, 64), Size = new Size(32, 32) });
        Controls.Add(MainForm.Label("Способ оплаты", 73, 55, 410, 46, 26, Color.White, FontStyle.Bold));
        Controls.Add(MainForm.Label("Выберите, как оплатить счёт.", 28, 116, 464, 30, 11, Theme.Muted, FontStyle.Regular));
        // Cards start at 164 and step 89 pixels, which is a 75-pixel card plus a 14-pixel gap.
        var y = 164;
        foreach (var id in methods)
        {
            var choice = new ModeButton { Text = id == 44 ? "СБП" : "Банковская карта", SecondaryText = id == 44 ? "Через приложение вашего банка" : "Карта российского банка", Bounds = new Rectangle(28, y, 464, 75) };
            // Each foreach iteration has its own id, so each card reports its own method.
            choice.Click += (_, _) => { MethodId = id; DialogResult = DialogResult.OK; };
            Controls.Add(choice);
            y += 89;
        }
        var cancel = new NeonButton { Text = "Отмена", Bounds = new Rectangle(28, y + 8, 464, 45), Font = new Font("Segoe UI", 10, FontStyle.Bold), DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);
        // Esc closes the dialog as cancelled through this button.
        CancelButton = cancel;
        // With two methods y ends at 342, Cancel spans 350 to 395, and the client area is 423
        // high.
        ClientSize = new Size(520, y + 81);
    }
}
