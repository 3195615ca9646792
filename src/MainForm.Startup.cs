/*
 * Runs the form's startup sequence and its recurring checks: after the first show it binds the
 * account's local profile, enrolls, refreshes status and access info, starts the timer, optionally
 * auto-connects, then checks for updates. Mode and TUN changes are gated on the connection being
 * idle. System proxy sessions are tracked by the shared proxyRevision counter and
 * proxyCancellation, so stale starts and network notifications can be discarded. Update checks
 * share updateBusy and nextUpdateCheck with the periodic timer check.
 */
using Microsoft.Win32;
using System;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Quaratra
{
    public sealed partial class MainForm : Form
    {
        private async Task AfterFirstShowAsync()
        {
            // Hiding happens before any awaited work, so a tray-only start never waits on profile
            // binding.
            if (hideRequested) HideToTray(false);
            // Controls stay disabled while binding; the finally clears busy even when binding
            // throws, so later steps still run.
            busy = true;
            DisableConnectionControls();
            try
            {
                profile = await AccountLocalLifecycle.Bind(authentication, StopOwnedForAccount);
            }
            catch
            {
                profileReadFailed = true;
                detail.Text = "Не удалось завершить смену доступа. Отключите прежний VPN и повторите вход.";
            }
            finally { busy = false; }
            await EnrollAfterLogin();
            await RefreshStatus();
            timer.Start();
            await RefreshAccessInfo();
            // Auto-connect needs a profile, so it is skipped when no profile is set.
            if (autoConnect && profile != null) await ToggleConnection();
            await CheckForUpdates();
        }

        private async Task CheckRuntimeStatusAsync()
        {
            await RefreshStatus();
            // Access info and update checks run only once their scheduled times pass; updates also
            // wait while a check is running or a prepared update is pending.
            if (DateTime.UtcNow >= nextInfoCheck) await RefreshAccessInfo();
            if (DateTime.UtcNow >= nextUpdateCheck && !updateBusy && preparedUpdate == null)
                await CheckForUpdates();
        }

        private async void Tray_DoubleClick(object sender, EventArgs e)
        {
            if (authentication != null) RestoreFromTray();
            // Runs whether or not the window was restored.
            await PrepareForUpdate();
        }

        private async void Exit_Click(object sender, EventArgs e) { await ExitFromTrayAsync(); }

        private async void Enroll_Click(object sender, EventArgs e) { await EnrollAfterLogin(); }

        private async Task SelectMode(bool youtubeOnly)
        {
            // Preview mode skips the idle check; otherwise the choice is ignored while busy,
            // polling or connected.
            if (!preview) { if (busy || polling || HasConnection()) return; }
            youtubeSelected = youtubeOnly;
            systemProxyNotice = null;
            UpdateModes();
            await RefreshStatus();
        }

        private async void ChangeTunPreference()
        {
            // The flag is set around the programmatic revert in the catch block, so a re-entrant
            // call returns at once.
            if (tunChanging) return;
            if (preview) { UpdateModes(); return; }
            try
            {
                if (!DesktopConnectionPolicy.CanChangeTun(youtubeSelected, busy, polling, HasConnection(), false))
                    throw new InvalidOperationException("Отключите подключение перед сменой TUN.");
                // The preference is saved only after the policy allows the change; on any failure
                // the checkbox is flipped back to match the unsaved state.
                TunPreference.Save(tun.Checked);
                systemProxyNotice = null;
                UpdateModes();
                await RefreshStatus();
            }
            catch (Exception error)
            {
                tunChanging = true;
                tun.Checked = !tun.Checked;
                tunChanging = false;
                UpdateModes();
                Theme.ShowMessage(this, FriendlyError(error), "Не удалось изменить TUN");
            }
        }

        private async Task StartSystemProxy()
        {
            // Each start bumps the counter, so an earlier start still awaiting sees a different
            // revision and gives up.
            var revision = ++proxyRevision;
            DeviceProfile captured = profile;
            AuthenticatedAccount capturedAccount = authentication;
            // Linked to the form lifetime so shutdown cancels the pending start.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            proxyCancellation = cancellation;
            SystemProxySession started = null;
            try
            {
                try
                {
                    started = await SystemProxySession.Start(captured, cancellation.Token);
                    // State may change during the await; if the form closed, a newer start began,
                    // or profile or account was replaced, the session is treated as cancelled.
                    if (IsDisposed || closeApproved || revision != proxyRevision ||
                        cancellation.IsCancellationRequested || !object.ReferenceEquals(profile, captured) ||
                        !object.ReferenceEquals(authentication, capturedAccount))
                        throw new OperationCanceledException();
                    // Clearing started hands ownership to systemProxy so the finally does not
                    // dispose it.
                    systemProxy = started; started = null;
                    systemProxyNotice = null;
                }
                catch
                {
                    // Only the current attempt tears down; a stale one must not stop a newer
                    // proxy.
                    if (revision == proxyRevision) StopSystemProxy();
                    throw;
                }
            }
            finally { started?.Dispose(); }
        }

        private void NetworkChanged()
        {
            // The revision is captured now and rechecked on the UI thread, dropping notifications
            // that arrive after a newer start.
            var revision = proxyRevision;
            BeginInvoke(new Action(async () =>
            {
                if (IsDisposed || closeApproved || lifetime.IsCancellationRequested || revision != proxyRevision) return;
                // An active proxy session gets the notice; otherwise the policy decides whether
                // the engine is told.
                if (systemProxy != null) systemProxy.NetworkChanged();
                else if (DesktopConnectionPolicy.ForwardWakeToTun(false, tun.Checked, youtubeSelected,
                    systemProxyPresent: proxyCancellation != null, fullActive: Engine.FullActive))
                    Engine.NetworkChanged();
                await RefreshStatus();
            }));
        }

        private async Task CheckForUpdates()
        {
            if (preview || updateBusy || IsDisposed) return;
            updateBusy = true;
            updateRelease = null;
            // The next check is scheduled an hour ahead before the request, so failures also wait
            // an hour.
            nextUpdateCheck = DateTime.UtcNow.AddHours(1);
            SetUpdateState("Проверяем обновления", "Это займёт несколько секунд.", "Проверяем…", false);
            try
            {
                updateRelease = await Updates.CheckAsync(lifetime.Token);
                if (IsDisposed) return;
                if (updateRelease == null) SetUpdateState("У вас свежая версия", "Поток 0.5.28 · всё актуально",
                    "Проверить обновления", true);
                else
                {
                    SetUpdateState("Доступна версия " + updateRelease.version, "Обновите Поток прямо отсюда.",
                        "Скачать обновление", true);
                    NotifyAvailableUpdate();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from shutdown leaves the UI alone; other cancellations show as no
                // server response.
                if (!IsDisposed && !lifetime.IsCancellationRequested)
                    SetUpdateState("Нет ответа от сервера", "Проверьте интернет и повторите попытку.",
                        "Повторить проверку", true);
            }
            catch
            {
                if (!IsDisposed) SetUpdateState("Проверим позже", "Не удалось проверить новые версии.",
                    "Повторить проверку", true);
            }
            finally { updateBusy = false; }
        }
    }
}
