using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Quaratra
{
    public sealed partial class AccountForm : Form
    {
        async void RefreshDevices()
        {
            await Run(async () =>
            {
                await LoadSummary();
                ShowDevices();
                message.Text = string.Empty;
            });
        }

        async void RefreshAccount()
        {
            await Run(async () =>
            {
                await LoadSummary();
                ShowAccount();
                message.Text = "Данные обновлены.";
            });
        }

        async Task LogOut()
        {
            await Run(async () =>
            {
                // Values are captured before the fields are cleared so the deferred logout still
                // has the old session, profile and token after the window's own state is null.
                AccountSession oldSession = session;
                DeviceProfile oldProfile = current;
                // Ownership is decided while Authentication is still set, because it is nulled two
                // lines later.
                bool owns = Authentication != null && Authentication.Owns(oldProfile);
                // The pending mark is written before any local state is cleared, so an interrupted
                // logout can still be detected and finished.
                LocalAccountData.MarkLogoutPending();
                Authentication = null;
                session = null;
                summary = null;
                Profile = current = null;
                ProfileChanged = true;
                // A custom signOut handler, when present, replaces the whole default path of
                // disconnecting, clearing local data and notifying the server.
                pendingSignOut = async () =>
                {
                    if (signOut != null)
                    {
                        await signOut(oldSession, oldProfile, owns);
                        return;
                    }
                    await AccountLocalLifecycle.SignOut(oldSession, oldProfile, owns,
                        () => SavedVpnDisconnect.FromWindow(),
                        LocalAccountData.ClearCurrent,
                        async (path, method) =>
                        {
                            // POST sends an empty JSON object, other methods send no body. The
                            // request uses the captured token with a value of 5 passed alongside
                            // it.
                            await AccountApi.Request(path, method,
                                method == "POST" ? new { } : null,
                                oldSession.Token, 5, default(CancellationToken));
                        });
                };
                signup = false;
                ShowPendingLogout();
            });
            await FinishSignOut();
        }

        async void RefreshUpgrades()
        {
            await Run(async () =>
            {
                await LoadSummary();
                await LoadConfig();
                ShowDeviceUpgrades();
                message.Text = "Актуальный расчёт для " + session.Email;
            });
        }

        async void SignOut()
        {
            await Run(async () =>
            {
                AccountSession oldSession = session;
                DeviceProfile oldProfile = current;
                bool owns = Authentication != null && Authentication.Owns(oldProfile);
                LocalAccountData.MarkLogoutPending();
                Authentication = null;
                session = null;
                summary = null;
                Profile = current = null;
                ProfileChanged = true;
                // This block matches LogOut step for step, so any change to the logout order has
                // to be made in both places.
                pendingSignOut = async () =>
                {
                    if (signOut != null)
                    {
                        await signOut(oldSession, oldProfile, owns);
                        return;
                    }
                    await AccountLocalLifecycle.SignOut(oldSession, oldProfile, owns,
                        () => SavedVpnDisconnect.FromWindow(),
                        LocalAccountData.ClearCurrent,
                        async (path, method) =>
                        {
                            await AccountApi.Request(path, method,
                                method == "POST" ? new { } : null,
                                oldSession.Token, 5, default(CancellationToken));
                        });
                };
                signup = false;
                ShowPendingLogout();
            });
            await FinishSignOut();
        }

#if STALE_COPY
        async void Rotate()
        {
            await Run(async () =>
            {
                DeviceProfile result = await Task.Run(
                    () => AccountLocalLifecycle.Rotate(session, current));
                if (result == null) return;
                // A null result leaves the session and view unchanged. Otherwise the rotated
                // profile is stored on the session before it is saved.
                session.Device = result;
                SaveSession(session, null);
                // Saving can leave session null, so the check stops LoadSummary from running
                // without a session.
                if (session == null) return;
                await LoadSummary();
                ShowDevices();
                message.Text = string.Empty;
            });
        }
#endif
    }
}
