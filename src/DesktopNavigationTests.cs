/*
 * Runs one sequence of checks on the desktop shell's section navigation, automatic device
 * enrollment, the embedded account and support pages and the device-upgrade quote text, and
 * returns how many passed. Each check either increments a shared static counter or throws at once,
 * so the first failure stops the run. Private state of the forms is read and changed through
 * reflection helpers, and nested controls are found by a recursive walk. Two hidden windows are
 * used in turn: a full main shell, then a standalone account page hosted in a plain parent form
 * whose pending network read is held open by a task source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Quaratra
{
    /// <summary>
    /// The counter is static, so Run must reset it before its first check or a second run would add
    /// to the first total.
    /// </summary>
    internal static class DesktopNavigationTests
    {
        private static int passed;

        /// <summary>
        /// A failing check throws rather than recording a failure, so every later check is skipped
        /// and the returned count is only reached when every check has passed.
        /// </summary>
        private static void Check(bool result, string message)
        {
            if (!result) throw new Exception("Desktop navigation: " + message);
            passed++;
        }

        /// <summary>
        /// Looks up a non-public instance field on the object's runtime type by exact name; a field
        /// declared only on a base class is not found that way, and the lookup then returns null
        /// and the GetValue call throws.
        /// </summary>
        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>
        /// Counterpart of Field that writes the value, used to force flags such as busy or to age
        /// cached timestamps without going through the form's own logic.
        /// </summary>
        private static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);
        }

        /// <summary>
        /// Depth-first, pre-order walk: each child is yielded before its own descendants, so First
        /// and Any searches see controls at every nesting level.
        /// </summary>
        private static IEnumerable<Control> Children(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control nested in Children(child)) yield return nested;
            }
        }

        /// <summary>
        /// JavaScriptSerializer turns a JSON object into a string-keyed dictionary; the cast yields
        /// null if the text is an array or a scalar.
        /// </summary>
        private static IDictionary<string, object> Data(string json)
        {
            return new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>;
        }

        /// <summary>
        /// Starts from one fixed JSON account, overwrites the three subscription values and, when a
        /// device id is given, replaces the empty device list with a single unrevoked Windows
        /// device, then builds the account through the same Validate path the application uses. For
        /// example Account(true, 3, 3, null) gives an active plan with all three places taken and
        /// no devices.
        /// </summary>
        private static AuthenticatedAccount Account(bool active, int used, int maximum, string deviceId = null)
        {
            var root = Data("{\"user\":{\"id\":\"navigation-user\",\"email\":\"navigation@example.test\",\"verified\":true,\"blocked\":false},\"subscription\":{\"active\":true,\"usedDevices\":0,\"maxDevices\":3},\"devices\":[]}");
            var subscription = AccountApi.Map(root, "subscription");
            subscription["active"] = active;
            subscription["usedDevices"] = used;
            subscription["maxDevices"] = maximum;
            if (deviceId != null) root["devices"] = new object[] { new Dictionary<string, object>
            {
                { "id", deviceId }, { "kind", "device" }, { "platform", "windows" }, { "revoked", false }
            } };
            return AuthenticatedAccount.Validate(new AccountSession { UserId = "navigation-user", Email = "navigation@example.test", Token = new string('b', 64) }, root);
        }

        public static int Run()
        {
            // Reset because the counter outlives each call.
            passed = 0;
            var active = Account(true, 0, 3, null);
            var owned = new DeviceProfile { DeviceId = "owned-pc", ServerUrl = "https://vpn-server.example", AccessToken = "owned-token" };
            // Each enrollment case varies one input from the fresh active account: null account,
            // inactive plan, used equal to or above the maximum, a one-place plan, or an existing
            // saved profile.
            Check(MainForm.NeedsAutomaticEnrollment(active, null), "fresh active account with a free place enrolls automatically");
            Check(!MainForm.NeedsAutomaticEnrollment(null, null), "unauthenticated application does not enroll");
            Check(!MainForm.NeedsAutomaticEnrollment(Account(false, 0, 3, null), null), "expired or inactive access does not auto-enroll");
            Check(!MainForm.NeedsAutomaticEnrollment(Account(true, 3, 3, null), null), "full subscription does not consume a new place");
            Check(!MainForm.NeedsAutomaticEnrollment(Account(true, 4, 3, null), null), "over-limit account does not try an automatic enrollment");
            Check(MainForm.NeedsAutomaticEnrollment(Account(true, 0, 1, null), null), "fresh trial can activate its single included place");
            Check(!MainForm.NeedsAutomaticEnrollment(Account(true, 1, 3, "owned-pc"), owned), "owned saved profile is reused without rotating credentials");
            Check(!MainForm.NeedsAutomaticEnrollment(active, owned), "an unbound saved profile is not overwritten before the account lifecycle clears it");
            // This mutates the shared active account, so it comes after every check that needed
            // the subscription entry.
            active.Summary.Remove("subscription");
            Check(!MainForm.NeedsAutomaticEnrollment(active, null), "missing entitlement cannot start enrollment");

            var account = Account(true, 1, 3, "owned-pc");
            // Counters record which callbacks Activate actually invokes, so the check can prove
            // that no access-code or enrollment request was issued.
            int reads = 0, codes = 0, activations = 0;
            var reused = AccountEnrollment.Activate(account,
                () => owned,
                () => true,
                _ => { reads++; return Task.FromResult(account.Summary); },
                _ => { codes++; return Task.FromResult(Data("{\"accessCode\":\"unused\"}")); },
                (_, __) => { activations++; return Task.FromResult(new DeviceProfile()); }).GetAwaiter().GetResult();
            // Reference equality proves the very same profile object came back, not a copy holding
            // the same values.
            Check(ReferenceEquals(reused, owned) && reads == 1 && codes == 0 && activations == 0,
                "fresh ownership confirmation reuses the precise existing profile without access-code or enrollment requests");

            // The summary read back now names a different user than the account that started the
            // activation.
            var foreign = Account(true, 0, 3, null);
            AccountApi.Map(foreign.Summary, "user")["id"] = "different-user";
            bool rejected = false;
            // The counters carry over from the previous case, where both ended at zero, so any
            // call from this case would make them non-zero.
            try
            {
                AccountEnrollment.Activate(account, () => null, () => true,
                    _ => Task.FromResult(foreign.Summary), _ => { codes++; return Task.FromResult(Data("{\"accessCode\":\"unused\"}")); },
                    (_, __) => { activations++; return Task.FromResult(new DeviceProfile()); }).GetAwaiter().GetResult();
            }
            catch (InvalidOperationException) { rejected = true; }
            Check(rejected && codes == 0 && activations == 0, "changed account identity cannot enroll or fall back to a different access");

            // Opacity zero and no taskbar entry keep the window unseen while it is still shown;
            // WinForms reports a child as Visible only when its parents are visible too, so Show
            // is needed for the page checks.
            using (var form = new MainForm(false, true, false, null) { Opacity = 0, ShowInTaskbar = false })
            {
                form.Show();
                // Index 0 is connection, 1 the account page, which hosts both subscription and
                // devices, 2 settings and 3 support.
                var pages = new[] { "connectionPage", "accountPage", "settingsPage", "supportPage" }
                    .Select(name => Field<Panel>(form, name)).ToArray();
                var navigation = Field<Dictionary<string, NeonButton>>(form, "navigation");
                // Keys are sorted before comparison, so the dictionary's own order does not
                // matter.
                Check(navigation.Keys.OrderBy(x => x).SequenceEqual(new[]
                {
                    "connection", "devices", "settings", "subscription", "support"
                }),
                    "all five sections have a dedicated persistent menu item");
                Check(pages.Count(p => p.Visible) == 1 && pages[0].Visible, "initial shell shows only connection page");
                // First throws if no control carries the caption tag, which also fails the run.
                var captionPanel = Children(form).First(c => c.Tag as string == "quaratra-caption");
                Check(captionPanel.Visible && Children(captionPanel).OfType<CaptionButton>().Count() == 2,
                    "caption buttons remain visible outside all section pages");
                var tun = Field<ToggleSwitch>(form, "tun");
                var startup = Field<ToggleSwitch>(form, "startup");
                var update = Field<NeonButton>(form, "updateButton");
                Check(!tun.Visible && !startup.Visible && !update.Visible, "settings are not overlaid on connection screen");
                // Navigation is async and awaited synchronously here; each later check reads the
                // state that call left behind.
                form.PreviewSection("settings").GetAwaiter().GetResult();
                Check(form.CurrentSection == "settings" && pages[2].Visible && pages.Count(p => p.Visible) == 1,
                    "settings navigation changes only the embedded page");
                Check(tun.Visible && startup.Visible && update.Visible && form.AcceptButton == null,
                    "TUN, autostart and update controls are reachable in settings without a stray connect default button");
                Check(navigation["settings"].Primary && navigation.Count(n => n.Value.Primary) == 1,
                    "menu highlights exactly the current section");

                // Opening subscription creates the embedded account form on first use; the devices
                // check then proves it is reused.
                form.PreviewSection("subscription").GetAwaiter().GetResult();
                var embedded = form.EmbeddedAccount;
                Check(embedded != null && !embedded.TopLevel && !embedded.Modal && embedded.Parent == pages[1] && embedded.Visible,
                    "subscription is a child of the same window, not a modal dialog");
                form.PreviewSection("devices").GetAwaiter().GetResult();
                Check(ReferenceEquals(form.EmbeddedAccount, embedded) && form.CurrentSection == "devices",
                    "devices reuse the same embedded account instance");
                Check(Children(embedded).Any(c => c.Visible && c.Text == "Добавить устройство"),
                    "device management exposes its add-device action");
                form.PreviewSection("subscription").GetAwaiter().GetResult();
                Check(form.CurrentSection == "subscription" && !Children(embedded).Any(c => c.Visible && c.Text == "Обновить заказы"),
                    "subscription has no payment history");
                // Forcing the embedded form busy models an account operation in progress;
                // navigation and update preparation must both refuse to proceed.
                Set(embedded, "busy", true);
                form.PreviewSection("connection").GetAwaiter().GetResult();
                Check(form.CurrentSection == "subscription", "navigation does not replace a pending account operation");
                Check(!form.PrepareForUpdate().GetAwaiter().GetResult() && !embedded.IsDisposed,
                    "exit or update cannot destroy a pending account operation");
                Set(embedded, "busy", false);
                // Busy combined with NavigationRefreshing models a read-only refresh, which is
                // expected to let the menu move on while still blocking enrollment.
                Set(embedded, "busy", true);
                typeof(AccountForm).GetProperty("NavigationRefreshing",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(embedded, true, null);
                form.PreviewSection("connection").GetAwaiter().GetResult();
                Check(form.CurrentSection == "connection", "a read-only refresh cannot freeze the persistent menu");
                // Invoked with true through reflection; the returned task must already be complete
                // with false, so nothing was started before the refusal.
                var ownershipGate = (Task<bool>)typeof(MainForm).GetMethod("EnsureAccess",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { true });
                Check(ownershipGate.IsCompleted && !ownershipGate.GetAwaiter().GetResult(),
                    "pending account ownership read prevents concurrent enrollment before any local or network mutation");
                ((Task)typeof(MainForm).GetMethod("ToggleConnection",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(form, null)).GetAwaiter().GetResult();
                // The status label is expected to explain the wait after the connect toggle is run
                // through reflection above.
                Check(Field<Label>(form, "detail").Text.Contains("Обновляем доступ"),
                    "connection action explains the ownership gate while the menu stays usable");
                // Both flags are cleared so later navigation is not blocked by the simulated
                // refresh.
                Set(embedded, "busy", false);
                typeof(AccountForm).GetProperty("NavigationRefreshing",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(embedded, false, null);

                form.PreviewSection("support").GetAwaiter().GetResult();
                var support = Field<SupportForm>(form, "embeddedSupport");
                Check(support != null && !support.TopLevel && !support.Modal && support.Parent == pages[3] && support.Visible,
                    "support is embedded instead of opening another window");
                Check(Children(support).Any(c => c.Visible && c.Text == "Отправить обращение"), "embedded support composer remains usable");
                // The main form's own busy flag stands for a VPN transition and must block any
                // section change.
                Set(form, "busy", true);
                form.PreviewSection("settings").GetAwaiter().GetResult();
                Check(form.CurrentSection == "support", "VPN transition blocks competing section change");
                Set(form, "busy", false);
                form.PreviewSection("connection").GetAwaiter().GetResult();
                // Only the connection page restores its power button as the form's default button.
                Check(pages[0].Visible && form.AcceptButton is PowerButton, "return to connection restores its default button");
                // Invalidating the account page disposes the embedded account form alone; the
                // support form must survive.
                typeof(MainForm).GetMethod("InvalidateAccountPage",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, null);
                Check(embedded.IsDisposed && form.EmbeddedAccount == null && !support.IsDisposed,
                    "main-window account changes discard stale logout profile without discarding support draft");
                form.PreviewSection("subscription").GetAwaiter().GetResult();
                var replacement = form.EmbeddedAccount;
                Check(replacement != null && !ReferenceEquals(embedded, replacement),
                    "account navigation recreates the child after main-window enrollment");
                // A full reset disposes the recreated account form and the support form alike.
                typeof(MainForm).GetMethod("ResetAccountPages",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, null);
                Check(replacement.IsDisposed && support.IsDisposed && form.EmbeddedAccount == null,
                    "session reset disposes both old account pages and support draft session");
                Check(form.OwnedForms.Length == 0 && pages.Count(p => p.Visible) == 1,
                    "menu never leaves owned dialogs or two visible content pages");
            }
            // Second scenario: the account page hosted directly in a plain parent window, so its
            // network read can be controlled step by step.
            using (var parent = new Form { Opacity = 0, ShowInTaskbar = false })
            using (var actualAccount = new AccountForm(null, false, () => false, false,
                Account(true, 0, 3, null), null, null, true))
            {
                parent.Controls.Add(actualAccount);
                parent.Show();
                actualAccount.Show();
                // Replacing the cached config gives rendering a known state with payments disabled
                // and no plans.
                var refreshedConfig = Data("{\"payments\":{\"enabled\":false},\"plans\":[]}");
                Set(actualAccount, "config", refreshedConfig);
                int realNavigationCalls = 0;
                var releaseNavigationRead = new TaskCompletionSource<bool>();
                // The loader counts each call and then waits on the task source, so the read stays
                // pending until the test releases it.
                actualAccount.NavigationLoader = async () =>
                {
                    realNavigationCalls++;
                    await releaseNavigationRead.Task;
                };
                var secondarySection = actualAccount.OpenSection("subscription");
                Check(!secondarySection.IsCompleted && actualAccount.NavigationRefreshing && actualAccount.IsBusy,
                    "navigation fetch remains pending without blocking the UI thread");
                Check(Children(actualAccount).Any(c => c.Text == "Ваша подписка"), "cached subscription is rendered before the network completes");
                // Switching to devices returns at once and must reuse the same pending read, so
                // the call count stays at 1.
                actualAccount.OpenSection("devices").GetAwaiter().GetResult();
                Check(realNavigationCalls == 1 && Children(actualAccount).Any(c => c.Text == "Ваши устройства"),
                    "another account section is immediate and shares the pending read");
                Check(!Children(actualAccount).OfType<NeonButton>().Any(c => c.Enabled),
                    "account mutations stay disabled while ownership is being refreshed");
                releaseNavigationRead.SetResult(true);
                while (!secondarySection.IsCompleted) Application.DoEvents();
                secondarySection.GetAwaiter().GetResult();
                Check(!actualAccount.IsBusy && !actualAccount.NavigationRefreshing && Children(actualAccount).Any(c => c.Text == "Ваши устройства"),
                    "read completion preserves the latest requested section and unlocks controls");
                actualAccount.OpenSection("subscription").GetAwaiter().GetResult();
                Check(realNavigationCalls == 1 && Children(actualAccount).Any(c => c.Text == "Ваша подписка"),
                    "fresh navigation data is reused instead of repeating HTTP reads");
                // A timestamp one minute old counts as stale, so the next open runs the loader
                // again, bringing the count to 2.
                Set(actualAccount, "navigationLoadedAt", DateTime.UtcNow.AddMinutes(-1));
                releaseNavigationRead = new TaskCompletionSource<bool>();
                var obsoleteRead = actualAccount.OpenSection("devices");
                int highlightChanges = 0;
                // Subscribed after the read starts, so only a section change raised when the read
                // completes is counted.
                actualAccount.SectionChanged += _ => highlightChanges++;
                // Hiding the page before release simulates the user having moved to another shell
                // page.
                actualAccount.Hide();
                releaseNavigationRead.SetResult(true);
                while (!obsoleteRead.IsCompleted) Application.DoEvents();
                obsoleteRead.GetAwaiter().GetResult();
                Check(highlightChanges == 0 && realNavigationCalls == 2, "finishing a hidden read cannot steal navigation from another shell page");
                actualAccount.Show();
                // MinValue forces another reload; this loader throws synchronously, making the
                // third call.
                Set(actualAccount, "navigationLoadedAt", DateTime.MinValue);
                actualAccount.NavigationLoader = () => { realNavigationCalls++; throw new InvalidOperationException("Test offline"); };
                actualAccount.OpenSection("subscription").GetAwaiter().GetResult();
                Check(!actualAccount.IsBusy && Children(actualAccount).Any(c => c.Text == "Ваша подписка"), "network errors preserve visible account data and release controls");
                // Call count trace: 1 first read, 2 stale reload, 3 failed read, 4 this retry,
                // which proves the failure left no fresh timestamp.
                actualAccount.NavigationLoader = () => { realNavigationCalls++; return Task.FromResult(true); };
                actualAccount.OpenSection("devices").GetAwaiter().GetResult();
                Check(realNavigationCalls == 4, "failed refresh is not cached as success");
            }

            // Going from 10 to 11 places the text must lead with the single added place and total
            // 11, and show 52 as given rather than multiplied by any device count.
            var upgrade = new AccountDeviceUpgrade { FromDevices = 10, Devices = 11, PriceRub = 52 };
            Check(upgrade.ToString().StartsWith("+1 мест · всего 11") && upgrade.ToString().Contains("52"),
                "upgrade choice exposes added places and the exact quote without multiplying it");
            // Reached only when every check has passed, so this equals the total number of checks.
            return passed;
        }
    }
}
