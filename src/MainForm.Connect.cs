/*
 * Runs the main window's connect and disconnect button. ToggleConnection refreshes the account
 * session, binds a local profile and, if none results, calls EnsureAccess to enroll this PC before
 * it starts or stops a connection. The connection is a YouTube proxy, a system proxy or a full
 * tunnel through Engine. Both methods share the busy flag and the authentication and profile
 * fields, disable the connection controls while working and end with RefreshStatus. An expired
 * session clears the stored account and shows the login gate.
 */
using System;
using System.Drawing;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Quaratra {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// Returns true only when activation succeeded and the refreshed account confirms it owns
        /// the new profile. With quiet set, no dialog is shown, but autoEnrollmentNote is still
        /// recorded on failure.
        /// </summary>
        async Task<bool> EnsureAccess(bool quiet) {
            // Returns before busy is set, so an embedded account page that is still working is
            // left undisturbed.
            if (embeddedAccount != null && embeddedAccount.IsBusy) return false;
            bool enrolled = false;
            busy = true; DisableConnectionControls();
            status.Text = "Готовим доступ…"; status.ForeColor = Color.White;
            detail.Text = "Добавляем этот компьютер к вашему аккаунту.\nИспользуем доступ и лимит вашей подписки.";
            try {
                // The session is refreshed after activation so that Owns checks the server's
                // current state. A mismatch throws into the catch, so enrolled stays false even
                // though profile has already been replaced.
                profile = await AccountEnrollment.Activate(authentication, CanChangeLocalProfile); authentication = await AuthenticatedAccount.Refresh(authentication.Session); if (!authentication.Owns(profile)) throw new InvalidOperationException("Сервер не подтвердил принадлежность устройства этому аккаунту."); InvalidateAccountPage(); enrolled = true;
            } catch(Exception ex) {
                // Clearing the store is best effort: its exceptions are swallowed, so the login
                // gate below still appears.
                if (AccountPolicy.SessionExpired(ex)) { authentication = null; try { AccountStore.Clear(); } catch { } }
                else { autoEnrollmentNote = "Не удалось добавить ПК. Повторите подключение."; if (!quiet) { RestoreFromTray(); Theme.ShowMessage(this, FriendlyError(ex), "Не удалось подготовить доступ", null); } }
            } finally { busy = false; }
            // This runs after finally has reset busy, so the login gate opens with the controls no
            // longer marked busy.
            if (authentication == null) ShowLoginGate();
            await RefreshStatus();
            return enrolled;
        }
        Task ToggleAsync() => ToggleConnection();
        async Task ToggleConnection() {
            if (embeddedAccount != null && embeddedAccount.IsBusy) { detail.Text = "Обновляем доступ аккаунта. Подключение станет доступно через несколько секунд."; return; }
            if (preview) return;
            if (LocalAccountData.LogoutPending) { ShowLoginGate(); return; }
            if (authentication == null) { ShowLoginGate(); return; }
            // Re-entrancy guard: clicks that arrive while an operation or a poll is running are
            // ignored.
            if (busy || polling) return;
            if (profileReadFailed) { Theme.ShowMessage(this, "Сохранённый доступ не удалось прочитать. Ключи не изменены; обратитесь в поддержку.", "Доступ недоступен", null); return; }
            // Records the state at click time. A connected state skips the refresh and rebind and
            // goes straight to disconnecting.
            bool wasConnected = HasConnection();
            if (!wasConnected) {
                busy = true; DisableConnectionControls(); Exception failure = null;
                // Clearing accessInfo and invalidating the account page makes both reload from the
                // rebound profile.
                try { authentication = await AuthenticatedAccount.Refresh(authentication.Session); profile = await AccountLocalLifecycle.Bind(authentication, StopOwnedForAccount); accessInfo = null; InvalidateAccountPage(); } catch (Exception ex) { failure = ex; }
                finally { busy = false; }
                // The form may have closed during the awaits, so the method stops here without
                // dialogs.
                if (IsDisposed || closeApproved || lifetime.IsCancellationRequested) return;
                if (failure != null)
                {
                    if (AccountPolicy.SessionExpired(failure)) { authentication = null; try { AccountStore.Clear(); } catch { } ShowLoginGate(); }
                    else Theme.ShowMessage(this, FriendlyError(failure), "Не удалось проверить доступ аккаунта", null);
                    await RefreshStatus(); return;
                }
            }
            // Applies only when Bind produced no profile. EnsureAccess(false) shows its own
            // errors, so a failure just returns.
            if (!wasConnected && profile == null && !await EnsureAccess(false)) return;
            if (IsDisposed || closeApproved || lifetime.IsCancellationRequested) return;
            busy = true;
            DisableConnectionControls();
            // Read again because the state may have changed during the awaits above.
            bool connected = HasConnection();
            DesktopConnectionRoute route = DesktopConnectionPolicy.Route(youtubeSelected, tun.Checked);
            // Only tunnel connect attempts collect diagnostics, and the report is attached to the
            // error dialog.
            bool diagnose = !connected && route == DesktopConnectionRoute.Tun;
            if (diagnose) FullVpnDiagnostic.Clear();
            status.Text = connected ? "Отключаем…" : "Подключаемся…"; status.ForeColor = Color.White;
            detail.Text = connected ? "Возвращаем обычное подключение." : youtubeSelected ? "Проверяем доступ и готовим YouTube." : route == DesktopConnectionRoute.SystemProxy ? "Проверяем защищённый прокси\nдля браузера и совместимых приложений." : "Проверяем связь с сервером\nи маршруты Windows.";
            try {
                if (!connected) ProxyRecovery.Recover();
                if (connected) {
                    connect.Text = "Отключаем…";
                    StopSystemProxy();
                    systemProxyNotice = null;
                    if (youtube != null) { youtube.Dispose(); youtube = null; }
                    ServiceControllerStatus? service = Engine.Status();
                    // Disconnects when the tunnel is active or the service is in any state other
                    // than Stopped. An unknown (null) status alone does not trigger it.
                    if (Engine.FullActive || (service.HasValue && service.Value != ServiceControllerStatus.Stopped)) await Engine.Disconnect();
                } else if (route == DesktopConnectionRoute.YouTube) {
                    connect.Text = "Проверяем YouTube…";
                    ServiceControllerStatus? service = Engine.Status();
                    if (Engine.FullActive || (service.HasValue && service.Value != ServiceControllerStatus.Stopped)) throw new InvalidOperationException("Сначала дождитесь отключения полного VPN.");
                    await XrayPoolPolicy.RefreshForConnection(profile);
                    // A direct grant is requested only when the profile has neither Xray pool.
                    ProxyGrant grant = profile.XrayPool != null || profile.XrayHttpsPool != null ? null : await ProxyApi.Get(profile);
                    // The status is checked again because the full VPN may have started during the
                    // awaits.
                    service = Engine.Status();
                    if (Engine.FullActive || (service.HasValue && service.Value != ServiceControllerStatus.Stopped)) throw new InvalidOperationException("Сначала дождитесь отключения полного VPN.");
                    YouTubeProxy proxy = new YouTubeProxy(profile, grant);
                    // The proxy is stored in youtube only after Start succeeds and the form is
                    // still alive. Otherwise it is disposed and the exception is rethrown.
                    try { await proxy.Start(); if (IsDisposed || closeApproved || lifetime.IsCancellationRequested) throw new OperationCanceledException(); youtube = proxy; nextAccessCheck = DateTime.UtcNow.AddSeconds(30); }
                    catch { proxy.Dispose(); throw; }
                } else if (route == DesktopConnectionRoute.SystemProxy) {
                    // With the broker in use, a fresh snapshot is taken first, so that a VPN held
                    // by another Windows account is refused before the system proxy starts.
                    connect.Text = "Проверяем прокси…"; if (Engine.UseBroker) await BrokerClient.Refresh(); if (IsDisposed || closeApproved || lifetime.IsCancellationRequested) throw new OperationCanceledException(); if (Engine.UseBroker && BrokerClient.Snapshot.OtherUser) throw new InvalidOperationException("VPN уже используется в другой учётной записи Windows."); Engine.RequireDisconnected(); profile.FilterAds=ads.Checked; await StartSystemProxy();
                } else {
                    connect.Text = "Подключаем…";
                    await Engine.Connect(profile, authentication.Session, ads.Checked);
                }
            } catch(Exception ex) {
                // Errors are reported only while the form is still alive, so a cancellation during
                // closing stays silent.
                if (!IsDisposed && !closeApproved && !lifetime.IsCancellationRequested) { RestoreFromTray(); Theme.ShowMessage(this, FriendlyError(ex), connected ? "Не удалось отключить подключение" : "Не удалось подключиться", diagnose ? FullVpnDiagnostic.LastReport : null); }
            } finally { busy = false; }
            await RefreshStatus();
        }
    }
}
