/*
 * Reconciles the locally saved device profile with the signed-in account, and tears local state
 * down on sign-out. Bind reuses a profile the account owns and otherwise returns null. Before
 * returning null it runs a teardown if there is a leftover profile, an unreadable store or an
 * active tunnel. SignOut clears local state first, then makes best-effort server calls.
 */
using System;
using System.Threading.Tasks;

namespace Quaratra {
    public static class AccountLocalLifecycle {
        public static async Task<DeviceProfile> Bind(AuthenticatedAccount account, Func<Task> stopOwnedVpn = null) {
            return await Bind(account, LocalStore.Load,
                () => Engine.FullActive || SavedVpnDisconnect.Available, stopOwnedVpn ?? (() => SavedVpnDisconnect.FromWindow()),
                Engine.RequireDisconnected, ProxyRecovery.Recover, LocalAccountData.ClearIdentity);
        }
        /// <summary>
        /// Every side effect comes in as a delegate; the public overload passes the live store,
        /// engine and cleanup actions.
        /// </summary>
        internal static async Task<DeviceProfile> Bind(AuthenticatedAccount account, Func<DeviceProfile> read, Func<bool> active,
            Func<Task> stop, Action requireDisconnected, Action recover, Action clear) {
            if (account == null) throw new InvalidOperationException("Сначала войдите в аккаунт.");
            DeviceProfile previous = null;
            bool unreadable = false;
            try { previous = read(); } catch { unreadable = true; }
            if (!unreadable && previous != null && account.Owns(previous)) return previous;
            // Teardown order: stop the tunnel, check it is disconnected, recover the proxy, clear
            // identity. If requireDisconnected throws, the proxy and identity are left alone.
            if (previous != null || unreadable || active()) {
                await stop();
                requireDisconnected();
                recover();
                clear();
            }
            return null;
        }
        internal static async Task SignOut(AccountSession session, DeviceProfile profile, bool ownsProfile,
            Func<Task> stop, Action clear, Func<string, string, Task> remote) {
            await stop();
            clear();
            // Local stop and clear run even without a session. Remote errors are swallowed, so a
            // server failure does not fail sign-out.
            if (session == null) return;
            if (ownsProfile && profile != null) {
                // The device is deleted only when this account owns the profile. Its id is
                // URL-escaped into the path, so a slash in the id becomes %2F.
                try { await remote("devices/" + Uri.EscapeDataString(profile.DeviceId), "DELETE"); }
                catch { }
            }
            try { await remote("logout", "POST"); } catch { }
        }
    }
}
