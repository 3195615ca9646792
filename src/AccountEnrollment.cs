/*
 * Enrolls this computer for a signed-in account and stops a saved VPN tunnel on request. The
 * public Activate plugs the real account requests, local profile store and identity clearing into
 * the internal Activate. That overload checks the account against the server's reply and reuses a
 * stored profile only if the account owns it. Otherwise it detaches that profile, fetches an
 * access code and activates a new device. The VPN-change check runs before any request and again
 * just before activation, and the profile is read a second time after the code request.
 * SavedVpnDisconnect acts only on a running or pending service that Engine reports as owned,
 * either in-process or through an elevated copy of this executable.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Quaratra {
    /// <summary>Body of POST account/access-code; the reply carries accessCode.</summary>
    public sealed class AccessCodeRequest { }

    public static class AccountEnrollment {
        /// <summary>
        /// canChange reports whether the current VPN state permits changing the device profile; it
        /// is asked twice during one enrollment.
        /// </summary>
        public static Task<DeviceProfile> Activate(AuthenticatedAccount account, Func<bool> canChange) {
            return Activate(
                account,
                LocalStore.Load,
                canChange,
                delegate(string token) {
                    return AccountApi.Request("me", "GET", null, token);
                },
                delegate(string token) {
                    return AccountApi.Request("access-code", "POST", new AccessCodeRequest(), token);
                },
                delegate(string code, string identity) {
                    return Api.Activate("https://" + XrayTunnel.Host, code, identity);
                },
                LocalAccountData.ClearIdentity);
        }

        /// <summary>
        /// Every step is a delegate so it can be replaced. With clearIdentity null, a stored
        /// profile the account does not own causes a throw instead of being detached.
        /// </summary>
        internal static async Task<DeviceProfile> Activate(
            AuthenticatedAccount account,
            Func<DeviceProfile> readProfile,
            Func<bool> canChange,
            Func<string, Task<IDictionary<string, object>>> readAccount,
            Func<string, Task<IDictionary<string, object>>> code,
            Func<string, string, Task<DeviceProfile>> activate,
            Action clearIdentity = null) {
            if (account == null) throw new InvalidOperationException("Сначала войдите в аккаунт Потока.");
            // This runs before any request, so a connected VPN blocks enrollment with no API calls
            // made.
            if (!canChange()) throw new InvalidOperationException("Сначала отключите VPN, чтобы добавить этот компьютер.");
            AccountSession session = account.Session;
            // Validate builds the checked account from the server's "me" reply. The tests expect
            // it to refuse a null, unverified or blocked reply, and one whose id or email differs
            // from the session.
            AuthenticatedAccount validated = AuthenticatedAccount.Validate(session,
                await readAccount(account.Session.Token).ConfigureAwait(false));
            // Exceptions from readProfile propagate. An unreadable profile is never treated as
            // absent, so it cannot lead to a fresh enrollment.
            DeviceProfile current = readProfile();
            // When the account owns the stored profile, it is returned without any further
            // request, so repeating Activate for the same account is harmless.
            if (current != null && validated.Owns(current)) return current;
            if (current != null) {
                if (clearIdentity == null) throw new InvalidOperationException(
                    "Сохранённый доступ принадлежит другому аккаунту.");
                clearIdentity();
            }
            IDictionary<string, object> value = await code(account.Session.Token).ConfigureAwait(false);
            // The store is read again because a profile may have been written while the access
            // code was being requested.
            current = readProfile();
            if (current != null) {
                // A profile that appeared in the meantime is returned only if the account owns it;
                // a foreign one throws, and activation is not attempted.
                if (!validated.Owns(current)) throw new InvalidOperationException(
                    "Доступ компьютера изменился. Повторите подключение.");
                return current;
            }
            // The second check catches a VPN that connected during the code request, before
            // activation changes the device.
            if (!canChange()) throw new InvalidOperationException("Сначала отключите VPN, чтобы добавить этот компьютер.");
            // The identity from PendingIdentity goes to the server with the code; the tests expect
            // "account:user-a" for user id "user-a".
            return await activate(AccountApi.Text(value, "accessCode"), AccountPolicy.PendingIdentity(account.Session.UserId))
                .ConfigureAwait(false);
        }
    }

    public static class SavedVpnDisconnect {
        public static bool Available {
            get {
                // Any exception while querying the service counts as not available.
                try { return Allowed(Engine.Status(), Engine.OwnedService()); }
                catch { return false; }
            }
        }

        internal static bool Allowed(ServiceControllerStatus? state, bool owned) {
            // A null status means no service was found. Running and pending states qualify, but
            // only when the service is owned.
            return state != null && state.Value != ServiceControllerStatus.Stopped && owned;
        }

        public static async Task Stop() {
            ServiceControllerStatus? status = Engine.Status();
            // A missing or stopped service needs no action, so this returns before the ownership
            // check.
            if (status == null || status.Value == ServiceControllerStatus.Stopped) return;
            if (!Allowed(status, Engine.OwnedService()))
                throw new InvalidOperationException(
                    "Сохранённый туннель не принадлежит Потоку. Его настройки не изменены.");
            await Engine.Disconnect().ConfigureAwait(false);
        }

        public static async Task FromWindow() {
            if (!Available) return;
            // An administrator stops the service in this process. Otherwise the executable
            // relaunches itself with the disconnect flag.
            if (Engine.IsAdministrator) { await Stop().ConfigureAwait(false); return; }
            var startInfo = new ProcessStartInfo(Application.ExecutablePath, "--disconnect-saved-vpn");
            startInfo.UseShellExecute = true;
            // The "runas" verb asks Windows for elevation, and it works only through the shell,
            // hence UseShellExecute.
            startInfo.Verb = "runas";
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(startInfo)) {
                // A null process or a wait past 30000 ms (30 s) throws. The blocking wait runs on
                // a pool thread so the caller's thread stays free.
                if (process == null || !await Task.Run(delegate() { return process.WaitForExit(30000); }).ConfigureAwait(false))
                    throw new InvalidOperationException(
                        "Отключение ещё не завершено. Проверьте статус и повторите попытку.");
                // The elevated copy signals failure through a nonzero exit code.
                if (process.ExitCode != 0) throw new InvalidOperationException(
                    "Не удалось отключить сохранённый VPN. Повторите с правами администратора.");
            }
        }
    }
}
