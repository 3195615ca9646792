/*
 * Links a signed-in session to the server's account summary and runs the account form's payment
 * flows. AuthenticatedAccount.Validate accepts a server summary only when its user matches the
 * session. CreateOrderAsync reloads the summary and config, rechecks the order, settles the
 * payment method, asks the server for a payment link and opens it. MorePlaces places a device
 * upgrade order and hands its id to CreateOrderAsync. The form's session, summary and config
 * fields are shared state, so the flows recheck the owning session after awaits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Quaratra {
    /// <summary>
    /// Can only be built through Validate, because the constructor is private, so each instance
    /// holds a summary that passed those checks.
    /// </summary>
    public sealed class AuthenticatedAccount {
        public AccountSession Session { get; private set; }
        public IDictionary<string, object> Summary { get; private set; }

        AuthenticatedAccount(AccountSession session, IDictionary<string, object> summary) {
            Session = session;
            Summary = summary;
        }

        /// <summary>
        /// Checks the session with AccountStore first. It then requires the summary's "user" map to
        /// be verified and not blocked, to have the session's UserId, and to have the same address
        /// once both sides go through AccountPolicy.Email. Any mismatch throws one message that
        /// asks the user to sign in again.
        /// </summary>
        public static AuthenticatedAccount Validate(AccountSession session, IDictionary<string, object> summary) {
            AccountStore.Validate(session);
            var user = AccountApi.Map(summary, "user");
            if (user == null || !AccountApi.Flag(user, "verified") || AccountApi.Flag(user, "blocked") ||
                AccountApi.Text(user, "id") != session.UserId || AccountPolicy.Email(AccountApi.Text(user, "email")) !=
                    AccountPolicy.Email(session.Email)) throw new InvalidOperationException("Сервер не подтвердил аккаунт. Войдите ещё раз.");
            return new AuthenticatedAccount(session, summary);
        }

        /// <summary>
        /// Fetches "me" with the session's own token, so the result is validated against the
        /// session that asked for it.
        /// </summary>
        public static async Task<AuthenticatedAccount> Refresh(AccountSession session) {
            var summary = await AccountApi.Request("me", "GET", null, session.Token).ConfigureAwait(true);
            return Validate(session, summary);
        }

        public bool Owns(DeviceProfile profile) {
            // A null profile yields false without consulting the summary.
            return profile != null && AccountApi.OwnsDevice(Summary, profile);
        }
    } // /AuthenticatedAccount

    public sealed partial class AccountForm : Form {
        /// <summary>
        /// Captures the session, its user id and its token before any await. stillActive turns
        /// false once the form is disposing, the session field is replaced, or the payment account
        /// no longer matches, and each later step then returns quietly rather than acting for
        /// another account.
        /// </summary>
        async Task CreateOrderAsync(string id) {
            var owner = session;
            if (owner == null) return;
            var ownerId = owner.UserId;
            var ownerToken = owner.Token;
            Func<bool> stillActive = delegate {
                return !IsDisposed && !Disposing && ReferenceEquals(session, owner) &&
                    AccountFeatures.SamePaymentAccount(session, ownerId, ownerToken);
            };
            // Выбранная строка могла устареть, пока открыт диалог подтверждения.
            await LoadSummary().ConfigureAwait(true);
            if (!stillActive()) return;
            await LoadConfig().ConfigureAwait(true);
            if (!stillActive()) return;
            if (!PaymentsEnabled) throw new InvalidOperationException("Онлайн-оплата пока недоступна.");
            var methods = AccountFeatures.PaymentMethods(config);
            if (methods.Count == 0) throw new InvalidOperationException("Способы оплаты временно недоступны. Попробуйте позже.");
            // Zero means no method chosen yet; stored ids are read within 1 to 1000.
            int methodId = 0;
            var currentOrder = AccountFeatures.Items(summary, "orders").FirstOrDefault(delegate(IDictionary<string, object> o) {
                return AccountApi.Text(o, "id") == id;
            });
            // The order is looked up again in the freshly loaded summary and must still pass
            // OrderAllowed against it.
            if (currentOrder == null || !AccountFeatures.OrderAllowed(currentOrder, summary))
                throw new InvalidOperationException("Условия этого счёта больше не подходят к подписке. Обновите подписку и оформите новый расчёт.");
            // An order that already has a method keeps it. That method must still be offered, and
            // the user confirms before continuing.
            if (currentOrder != null && currentOrder.ContainsKey("paymentMethod") && currentOrder["paymentMethod"] != null) {
                methodId = AccountFeatures.Number(currentOrder, "paymentMethod", 1, 1000);
                if (!methods.Contains(methodId)) throw new InvalidOperationException(
                    "Способ оплаты этого счёта временно недоступен. Попробуйте позже.");
                if (MessageBox.Show(this, "Этот счёт уже создан: " + (methodId == 44 ? "СБП" : "банковская карта") +
                    ".\nПродолжить оплату этого счёта?", "Поток — способ оплаты",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                    message.Text = "Счёт сохранён. Оплата не открывалась.";
                    return;
                }
            }
            // A declined dialog leaves the order saved on the server; only the payment step is
            // skipped.
            if (methodId == 0) {
                using (var dialog = new PaymentMethodForm(methods)) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) {
                        message.Text = "Счёт сохранён. Чтобы продолжить, выберите тот же тариф.";
                        return;
                    }
                    methodId = dialog.MethodId;
                }
            }
            // The modal dialog may have run while the session changed, so ownership is checked
            // again before any request.
            if (!stillActive()) return;
            // The price, read within 1 to 10,000,000, is checked against config for the chosen
            // method before the POST.
            AccountFeatures.ValidatePaymentAmount(config, methodId,
                AccountFeatures.Number(currentOrder, "priceRub", 1, 10000000));
            // Escaping keeps the id a single path segment. The token used is the captured
            // ownerToken.
            var payment = await AccountApi.Request("orders/" + Uri.EscapeDataString(id) + "/payment", "POST",
                new { paymentMethod = methodId }, ownerToken).ConfigureAwait(true);
            if (!stillActive()) return;
            // The server's link goes through PaymentUrl before it reaches the shell.
            var url = AccountFeatures.PaymentUrl(AccountApi.Text(payment, "paymentUrl"));
            var open = new ProcessStartInfo(url);
            open.UseShellExecute = true;
            // Mono has no shell to open a URL with where no browser is registered: the link is shown instead.
            try { Process.Start(open); } catch (System.ComponentModel.Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix) { message.Text = "Откройте оплату в браузере: " + url; return; }
            message.Text = "Открыта оплата в браузере. После оплаты откройте подписку снова.";
        }

        UpgradePicker upgradePicker;
        /// <summary>
        /// Validation errors are shown in the message label instead of being thrown. This handler
        /// is async void, and the request itself runs inside Run.
        /// </summary>
        async void MorePlaces(object sender, EventArgs e) {
            if (!PaymentsEnabled) { message.Text = "Оплата временно недоступна. Попробуйте позже."; return; }
            var selected = upgradePicker.devices.SelectedItem as AccountDeviceUpgrade;
            if (selected == null) return;
            try { AccountFeatures.ValidateOrderAmount(config, selected.PriceRub); }
            catch (InvalidOperationException ex) { message.Text = ex.Message; return; }
            // Added places are Devices minus FromDevices; for example, 5 total from 2 shows 3
            // added.
            if (MessageBox.Show(this,
                "Аккаунт: " + session.Email + "\nДобавляем мест: " + (selected.Devices - selected.FromDevices) +
                ". Всего: " + selected.Devices + ".\nДоступ до: " + AccountFeatures.Expiry(selected.ExpiresAt) +
                " (без изменения).\nДоплата: " + selected.PriceRub + " ₽.", "Поток — добавить устройства",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            await Run(async delegate {
                var payment = await AccountApi.Request("orders/upgrade", "POST", new {
                    devices = selected.Devices, priceRub = selected.PriceRub, expiresAt = selected.ExpiresAt,
                    fromDevices = selected.FromDevices
                }, session.Token).ConfigureAwait(true);
                var placed = AccountApi.Map(payment, "order");
                var id = AccountFeatures.OrderId(placed);
                // The summary is reloaded and redrawn before the comparison, so the new order is
                // visible even when its terms differ from the selection.
                await LoadSummary().ConfigureAwait(true);
                ShowAccount();
                // A placed order whose terms differ from the selection is not paid.
                if (!AccountFeatures.UpgradeMatches(selected, placed)) {
                    message.Text = "Проверьте условия сохранённого заказа перед оплатой.";
                    return;
                }
                await CreateOrderAsync(id).ConfigureAwait(true);
            }).ConfigureAwait(true);
        }

        async void RefreshPrices(object sender, EventArgs e) {
            await Run(async delegate {
                await LoadSummary().ConfigureAwait(true);
                ShowDeviceUpgrades();
                message.Text = "Расчёт обновлён.";
            }).ConfigureAwait(true);
        }
    } // /AccountForm
} // /Quaratra
