/*
 * Runs the update flow and the connection teardown for the main window. The first call checks for
 * a release, the next downloads the installer with progress, and a later one stops the tunnel
 * through PrepareForUpdate, then launches the installer and closes. PrepareForUpdate is also used
 * by tray disconnect and tray exit. Access refresh and sign-out capture the profile before
 * awaiting and drop results for a replaced profile; sign-out cancels the lifetime token and waits
 * for in-flight update and polling work before clearing data.
 */
namespace Quaratra;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
public sealed partial class MainForm : Form {
    /// <summary>
    /// Which step runs depends on updateRelease and preparedUpdate; updateBusy blocks re-entry only
    /// while the download is running.
    /// </summary>
    async Task UpdateAsync() {
        if (updateBusy || IsDisposed) return;
        if (updateRelease == null) {
            await CheckForUpdates();
            return;
        }
        if (preparedUpdate != null) {
            bool ready = await PrepareForUpdate();
            if (!ready) return;
            try {
                Updates.LaunchInstaller(preparedUpdate);
                // closeApproved is set only after the launch returns without throwing, so a failed
                // launch keeps the window and preparedUpdate for another try.
                closeApproved = true;
                Close();
            } catch (Exception ex) {
                RestoreFromTray();
                SetUpdateState("Обновление не запущено", FriendlyError(ex), "Установить обновление", true);
            }
            return;
        }
        updateBusy = true;
        SetUpdateState("Загружаем обновление", "Подключение продолжает работать.", "Загрузка · 0%", false);
        try {
            var progress = new Progress<int>(percent => {
                // Clamps the shown value: a report of 3% shows as 8% and 100% as 95%, so the label
                // never reads 100% before DownloadAsync returns.
                int value = Math.Max(8, Math.Min(95, percent));
                SetUpdateState("Загружаем обновление", "Подключение продолжает работать.", "Загрузка · " + value + "%", false);
            });
            preparedUpdate = await Updates.DownloadAsync(updateRelease, progress, lifetime.Token);
            if (!IsDisposed) {
                updateButton.Primary = true;
                SetUpdateState("Обновление готово", "Установка отключит VPN и закроет Поток.", "Установить обновление", true);
            }
        } catch (OperationCanceledException) {
            // Cancellation through lifetime, as sign-out does, stays silent; any other
            // cancellation is reported as a timeout.
            if (!IsDisposed && !lifetime.IsCancellationRequested) {
                SetUpdateState("Время загрузки истекло", "Проверьте интернет и повторите загрузку.", "Повторить загрузку", true);
            }
        } catch (Exception ex) {
            if (!IsDisposed) SetUpdateState("Загрузка не завершена", FriendlyError(ex), "Повторить загрузку", true);
        } finally {
            // Cleared in finally so SignOutAccount's wait loop can end even after a failed
            // download.
            updateBusy = false;
        }
    }

    internal async Task<bool> PrepareForUpdate() {
        // Refuses while another operation is running and returns false without touching busy.
        if (busy || polling || (embeddedAccount != null && embeddedAccount.IsBusy)) {
            if (authentication != null) RestoreFromTray();
            detail.Text = "Дождитесь завершения текущей операции.";
            return false;
        }
        busy = true;
        DisableConnectionControls();
        bool stopped = false;
        try {
            StopSystemProxy();
            if (youtube != null) { youtube.Dispose(); youtube = null; }
            ServiceControllerStatus? service = Engine.Status();
            if (Engine.FullActive || (service.HasValue && service.Value != ServiceControllerStatus.Stopped)) {
                // A running service with the tunnel's name is stopped only if Engine.OwnedService
                // accepts it; otherwise the exception reaches the warning dialog and the result is
                // false.
                if (service.HasValue && !Engine.OwnedService()) throw new InvalidOperationException("Туннель с этим именем не принадлежит Потоку.");
                await Engine.Disconnect();
            }
            stopped = true;
        } catch (Exception ex) {
            if (authentication != null) RestoreFromTray();
            MessageBox.Show(this, FriendlyError(ex), "Сначала отключите подключение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } finally {
            busy = false;
        }
        // Status is refreshed whether or not teardown succeeded; true means every stop step
        // completed.
        await RefreshStatus();
        return stopped;
    }

    /// <summary>
    /// Tray disconnect reuses the same teardown and ignores its result.
    /// </summary>
    Task DisconnectFromTrayAsync() => PrepareForUpdate();

    async Task ExitFromTrayAsync() {
        bool ready = await PrepareForUpdate();
        if (ready) {
            closeApproved = true;
            Close();
        }
    }

    async Task StopOwnedForAccount() {
        StopSystemProxy();
        if (youtube != null) { youtube.Dispose(); youtube = null; }
        if (Engine.FullActive) {
            await Engine.Disconnect();
        } else if (SavedVpnDisconnect.Available) {
            await SavedVpnDisconnect.FromWindow();
        }
        // Checked after either disconnect path, so a tunnel that is still up stops the sign-out
        // before proxy recovery.
        Engine.RequireDisconnected();
        ProxyRecovery.Recover();
    }

    async Task RefreshAccessInfo() {
        if (preview || accessInfoBusy || busy || profile == null || IsDisposed) return;
        accessInfoBusy = true;
        var currentProfile = profile;
        // Set before the request, so the 45-second spacing holds whether the read succeeds or
        // fails.
        nextInfoCheck = DateTime.UtcNow.AddSeconds(45);
        try {
            DeviceAccessInfo info = await AccountFeatures.ReadAccess(currentProfile);
            // The profile may have changed or been cleared to null during the await, so the result
            // is applied only to the same object.
            if (!IsDisposed && ReferenceEquals(profile, currentProfile)) {
                accessInfo = info;
                accessInfoNote = "";
                RenderAccessInfo();
            }
        } catch {
            // On failure the earlier accessInfo stays; only the note is changed.
            if (!IsDisposed && ReferenceEquals(profile, currentProfile)) {
                accessInfoNote = "Не удалось обновить · данные сохранены";
                RenderAccessInfo();
            }
        } finally {
            accessInfoBusy = false;
        }
    }

    async Task SignOutAccount(AccountSession oldSession, DeviceProfile oldProfile, bool owns) {
        authentication = null;
        profile = null;
        accessInfo = null;
        timer.Stop();
        // Cancelling first ends a running download; the loop then checks every 50 ms for up to 30
        // seconds and throws if work is still going.
        lifetime.Cancel();
        StopSystemProxy();
        DateTime until = DateTime.UtcNow.AddSeconds(30);
        while (updateBusy || polling) {
            if (DateTime.UtcNow >= until)
                throw new InvalidOperationException("Операция ещё завершается. Повторите выход через несколько секунд.");
            await Task.Delay(50);
        }
        // Cleared after the wait, so a finishing download cannot write preparedUpdate back
        // afterwards.
        preparedUpdate = null;
        updateRelease = null;
        await AccountLocalLifecycle.SignOut(
            oldSession,
            oldProfile,
            owns,
            async () => {
                await StopOwnedForAccount();
                await LocalMachineData.ClearFromWindow();
            },
            LocalAccountData.ClearCurrent,
            (path, method) => AccountApi.Request(path, method, method == "POST" ? new Dictionary<string, object>() : null, oldSession.Token, 5)
        );
        // Set only if the sign-out steps finished without throwing.
        SignedOut = true;
    }

    async Task OpenLink() {
        await NavigateSection("subscription");
    }

}
