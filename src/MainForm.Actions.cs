using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Quaratra {
public sealed partial class MainForm : Form {
    static readonly Color Background = Theme.Background, Surface = Theme.Surface, Mint = Theme.Accent, Muted = Theme.Muted;

    private void DisableConnectionControls() {
        this.connect.Enabled = this.setup.Enabled = this.fullMode.Enabled = this.youtubeMode.Enabled = this.tun.Enabled = this.ads.Enabled = false;
    }
    /// <summary>
    /// Bumping the revision first makes every callback captured under the old value stale. Both the
    /// degradation handler and NetworkChanged compare against it on the UI thread and do nothing
    /// once it has moved.
    /// </summary>
    private void StopSystemProxy() {
        // Invalidate every callback before releasing the session.  A queued
        // degradation can no longer stop the new connection we're about to start
        // if the user reconnects before that handler reaches the UI thread.
        this.proxyRevision++;
        // The cancellation source is detached from the field before it is cancelled. A
        // StartSystemProxy still awaiting then fails its ReferenceEquals check and closes only its
        // own session.
        var cancel = this.proxyCancellation;
        this.proxyCancellation = null;
        SystemProxySession session = this.systemProxy;
        try {
            if (cancel != null) cancel.Cancel();
            if (session != null) session.Dispose();
            // Clear the field only if it still holds the session just disposed, so a session
            // published meanwhile is not lost.
            if (ReferenceEquals(session, this.systemProxy)) this.systemProxy = null;
        } catch {
            // The notice is set before rethrowing, so callers that swallow the exception still
            // leave the user a retry hint. Those callers are ExitApplication, OnClosing and
            // Dispose.
            this.systemProxyNotice = "Не удалось восстановить настройки прокси. Нажмите «Отключить», чтобы повторить.";
            throw;
        } finally {
            // The source is disposed only after Cancel and session disposal have run, even when
            // disposal throws.
            if (cancel != null) cancel.Dispose();
        }
    }
#if STALE_COPY
    private async Task StartSystemProxy() {
        // Stopping first also bumps proxyRevision, and the revision is captured only after that.
        // Callbacks from an earlier session therefore can never match this one.
        this.StopSystemProxy();
        this.systemProxyNotice = null;
        CancellationTokenSource cancel = new CancellationTokenSource();
        SystemProxySession createdSession = null;
        try {
            this.proxyCancellation = cancel;
            // Captured after StopSystemProxy and compared again after each await. Any disconnect
            // or restart in between changes it and marks this attempt as stale.
            int revision = this.proxyRevision;
            Action onDegraded = () => {
                // This may run on a session thread after the form is gone. BeginInvoke would throw
                // without a handle, and the catch below covers the remaining race with handle
                // destruction.
                if (this.IsDisposed || !this.IsHandleCreated) return;
                try {
                    this.BeginInvoke((Action)(() => {
                        // Only the session that is still current may tear itself down. A
                        // degradation queued from a replaced session must not stop the new one.
                        if (!this.IsDisposed && revision == this.proxyRevision) {
                            this.StopSystemProxy();
                            this.systemProxyNotice = "Трафик больше не проходит через обход. Нажмите «Подключить», чтобы открыть новый доступ.";
                            this.RefreshStatus().FireAndForget();
                        }
                    }));
                } catch (InvalidOperationException) { }
            };
            // These host names are passed to the session unchanged. How they are used is decided
            // inside SystemProxySession.
            createdSession = new SystemProxySession(this.youtube.Endpoint, cancel.Token, onDegraded, "marketplace.visualstudio.com", "vscode.blob.core.windows.net", "gallerycdn.vsassets.io");
            await createdSession.Start().ConfigureAwait(true);
            // Disconnect may happen while the listener starts. Only the current
            // unchanged operation may publish shared state or begin ongoing
            // monitoring; a stale one closes its exact temporary session.
            if (revision != this.proxyRevision || !ReferenceEquals(cancel, this.proxyCancellation)) {
                createdSession.Dispose();
                return;
            }
            // Published before warm-up so that a disconnect during verification can reach and
            // dispose this session through StopSystemProxy.
            this.systemProxy = createdSession;
            var primed = await createdSession.WarmUpAndVerify(null, cancel.Token).ConfigureAwait(true);
            // The attempt became stale during warm-up. Throwing sends control to the catch, which
            // disposes this exact session rather than whatever is current.
            if (revision != this.proxyRevision || !ReferenceEquals(cancel, this.proxyCancellation)) throw new InvalidOperationException();
            if (!primed) {
                // Stopping here disposes the published session and bumps the revision. The catch
                // then disposes it again, so Dispose must tolerate a second call.
                this.StopSystemProxy();
                throw new InvalidOperationException("Помощник YouTube не получил полный страничный доступ. Режим не запущен.");
            }
        } catch {
            // When no session was created, the failure happened before anything was published, so
            // StopSystemProxy releases the cancellation source stored above.
            if (createdSession != null) createdSession.Dispose(); else this.StopSystemProxy();
            throw;
        }
    }
    private void NetworkChanged() {
        // Called from outside the UI thread. The handle check avoids BeginInvoke throwing before
        // the window exists.
        if (this.preview || this.IsDisposed || !this.IsHandleCreated) return;
        int revision = this.proxyRevision;
        try { this.BeginInvoke((Action)(() => {
            // The revision captured before marshalling keeps a network change from being applied
            // to a session started after it was observed.
            if (revision == this.proxyRevision && this.systemProxy != null && this.youtube != null) this.systemProxy.MarkNetworkChanged();
            this.RefreshStatus().FireAndForget();
        })); } catch (InvalidOperationException) { }
    }
#endif
    /// <summary>
    /// Shared factory for transparent Segoe UI labels, so that text keeps the parent's background.
    /// </summary>
    public static Label Label(string text, int x, int y, int width, int height, float size, Color color, FontStyle style = FontStyle.Regular) { return new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), Font = new Font("Segoe UI", size, style), ForeColor = color, BackColor = Color.Transparent }; }
    public static void StyleButton(Button button, bool primary) {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = primary ? Mint : Surface;
        button.ForeColor = primary ? Background : Color.White;
        button.Cursor = Cursors.Hand;
        // Only NeonButton draws its own capsule and needs the Primary flag. Ordinary buttons rely
        // on the flat colours set above.
        NeonButton capsule = button as NeonButton;
        if (capsule != null) capsule.Primary = primary;
    }
    public void SetUpdateState(string title, string text, string action, bool enabled) {
        // Updates can report after the form has closed. Writing to disposed controls would throw.
        if (this.IsDisposed) return;
        this.updateTitle.Text = title;
        this.updateNote.Text = text;
        this.updateButton.Text = action;
        this.updateButton.Enabled = enabled;
    }
#if STALE_COPY
    private async Task CheckForUpdates() {
        await this.NavigateSection("settings");
        // A release already found is kept, so the button shows it instead of checking again. A
        // check is also skipped while another operation holds busy.
        if (this.busy || this.updateRelease != null) return;
        this.SetUpdateState("Проверяем обновления", "Подключаемся к серверу…", "Проверка", false);
        try {
            this.updateRelease = await UpdaterService.CheckAsync(this.lifetime.Token);
            if (this.updateRelease == null) { this.SetUpdateState("Поток актуален", "На компьютере установлена последняя версия.", "Проверить", true); return; }
            // Recording the version here stops NotifyAvailableUpdate from showing a tray balloon
            // for a release the user has already seen in the window.
            this.notifiedUpdateVersions.Add(this.updateRelease.version);
            this.SetUpdateState("Доступна " + this.updateRelease.version, "Файл соответствует текущей версии системы.", "Обновить", true);
        } catch { this.SetUpdateState("Обновления временно недоступны", "Повторите проверку позже — это не влияет на текущую работу.", "Повторить", true); }
    }
#endif
    private void NotifyAvailableUpdate() {
        // The balloon is shown only while the window is hidden, and only once per version.
        if (this.preview || this.IsDisposed || this.Visible || this.tray == null || this.updateRelease == null || this.notifiedUpdateVersions.Contains(this.updateRelease.version)) return;
        try {
            this.tray.ShowBalloonTip(5000, "Новая версия Потока", "Доступна версия " + this.updateRelease.version + ". Нажмите, чтобы открыть приложение и обновиться.", ToolTipIcon.Info);
            // The version is recorded only after the balloon succeeds, so a failed attempt can be
            // retried later.
            this.notifiedUpdateVersions.Add(this.updateRelease.version);
        } catch { }
    }
#if STALE_COPY
    private async Task UpdateAction() {
        if (this.busy) return;
        // With no known release, the button acts as "check for updates".
        if (this.updateRelease == null) { await this.CheckForUpdates(); return; }
        this.busy = true;
        this.updateButton.Enabled = false;
        this.updateButton.Text = "Проверяем файл…";
        var progress = new Progress<int>(p => { if (!this.IsDisposed) this.updateButton.Text = "Загрузка · " + p + "%"; });
        string target = null;
        try {
            // The package is written next to the executable, so the update needs write access to
            // the install folder.
            string package = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Quaratra.zip");
            await UpdaterService.DownloadAndVerifyAsync(this.updateRelease, package, progress, this.lifetime.Token);
            // The current process id goes to the installer script, presumably so it can wait for
            // this process. The script name includes the version to keep different releases apart.
            target = UpdaterService.CreateInstaller(this.updateRelease, package, Path.Combine(Path.GetTempPath(), "Quaratra-update-" + this.updateRelease.version + ".ps1"), Process.GetCurrentProcess().Id);
        } catch {
            this.SetUpdateState("Обновление не установлено", "Файл не прошёл проверку или сервер временно недоступен. Текущая версия не изменялась.", "Повторить", true);
            // Any failure in the download, verification or script creation leaves the current
            // version untouched and frees the busy flag.
            this.busy = false;
            return;
        }
        this.SetUpdateState("Перезапускаем Поток", "Сохраняем настройки и включаем новую версию…", "Обновление", false);
        // ExitApplication is started but not awaited here. The gate decides whether the installer
        // may run, based on how the exit finishes.
        var exiting = this.ExitApplication();
        // If the gate refuses, the first callback restores the UI and lets the user close again
        // from the tray. The second marks the script as ready to run.
        if (!await UpdateInstallationGate.RunAsync(exiting, () => { this.busy = false; this.SetUpdateState("Перезапуск остановлен", "Поиск обновлений запущен, но не завершён до установки. Текущая версия продолжает работать.", "Обновить снова", true); this.AllowClosingOnceFromTray(); }, () => UpdateInstallationGate.SignalReady(target))) return;
        try // Do not start a replacement against executables that still have handles
        {
            // The script path is quoted, and the window is suppressed both by PowerShell arguments
            // and by process settings.
            Process.Start(new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + target + "\"", WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true, UseShellExecute = false });
        } catch {
            this.SetUpdateState("Обновление не запустилось", "Текущая версия была сохранена. Выйдите из Потока и запустите его снова.", "Повторить", true);
            // Process.Start failed after the exit had already begun. Closing from the tray is
            // allowed once so the user can leave and restart by hand.
            this.AllowClosingOnceFromTray();
        }
    }
    public async Task<bool> PrepareForUpdate() {
        if (this.busy) return false;
        this.busy = true;
        // Set before exiting so ExitApplication skips SynchronizeStartupOwnership during an update
        // install. It is reset if the exit fails.
        this.allowPortableInstall = true;
        this.DisableConnectionControls();
        this.SetUpdateState("Перезапускаем Поток", "Закрываем текущее соединение и подготавливаем установку…", "Обновление", false);
        // Returns true only once teardown has finished and Close has been called.
        try { await this.ExitApplication(); return true; }
        catch {
            this.allowPortableInstall = false;
            this.busy = false;
            this.SetUpdateState("Обновление не запущено", "Компьютер ещё защищён. Отключите соединение и запустите обновление снова.", "Обновить", true);
            return false;
        }
    }

    private async Task ExitApplication() {
        if (this.timer != null) this.timer.Stop();
        // Set before any teardown so the Close at the end passes through OnClosing instead of
        // hiding to the tray.
        this.closeApproved = true;
        // Each step swallows its own failure, so one failed restore does not prevent the rest of
        // the teardown or the close.
        try { this.StopSystemProxy(); } catch { }
        if (this.youtube != null) { try { this.youtube.Dispose(); } catch { } this.youtube = null; }
        try { await Engine.StopOwnedAndRemoveDns(); } catch { }
        if (!this.allowPortableInstall) try { await Engine.SynchronizeStartupOwnership(AppDataPaths.Root); } catch { }
        this.Close();
    }
#endif

    /// <summary>
    /// Closes the user starts are turned into hiding to the tray. Only shutdown, Task Manager and
    /// Application.Exit really close the form.
    /// </summary>
    private void OnClosing(object sender, FormClosingEventArgs e) {
        if (this.closeApproved || this.preview) return;
        if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing || e.CloseReason == CloseReason.ApplicationExitCall) {
            this.closeApproved = true;
            // Only the proxy session and the YouTube helper are released on this path. Engine DNS
            // and ownership cleanup is not awaited here.
            this.timer.Stop();
            try { this.StopSystemProxy(); } catch { }
            if (this.youtube != null) { try { this.youtube.Dispose(); } catch { } this.youtube = null; }
            return;
        }
        e.Cancel = true;
        this.HideToTray(true);
    }

    private bool CanChangeLocalProfile() {
        return !this.HasConnection();
    }

#if STALE_COPY
    private async Task StopOwnedForAccount() {
        try {
            // The proxy session must end before the helper it points at is disposed.
            if (this.youtubeSelected || this.youtube != null) this.StopSystemProxy();
            if (this.youtube != null) { this.youtube.Dispose(); this.youtube = null; }
            await Engine.StopOwnedAndRemoveDns();
        }
        catch (Exception ex) { throw new BrokerException(Theme.ConnectionStopFailure(ex)); }
        // These are reset only when everything stopped. If stopping threw, the state still
        // reflects a live connection.
        this.youtubeSelected = false;
        // Interlocked.Exchange is used because publicIp may be read from other threads.
        Interlocked.Exchange(ref this.publicIp, "Узнаём…");
    }

    private async Task SignOutAccount(AccountSession oldSession, DeviceProfile oldProfile, bool owns) {
        try {
            // The connection is stopped before the profile is dropped. Once the profile is null,
            // nothing else can tell that an owned connection existed.
            if (!this.CanChangeLocalProfile()) await this.StopOwnedForAccount();
            this.profile = null;
            if (owns) this.fullMode.Selected = false;
            this.buyButton.Text = "Подписка";
            this.supportButton.Text = "Поддержка";
            this.SwitchSection("access");
            this.RenderConnectionState();
            this.connect.Enabled = false;
            // Server sign-out and certificate removal are best effort. Failure only adds a status
            // note, and local cleanup still happens.
            try { await BackendClient.SignOut(oldSession); if (owns) await Engine.RemoveOldCertificate(oldProfile); }
            catch (Exception ex) { this.SetStatus("На сервере осталась только эта сессия.\n" + WebActivation.Friendly(ex)); }
        } finally {
            oldSession.EraseSecret();
            oldProfile.Revoke();
            try { LocalSecureStore.Delete(AccountSessionStore.ProfilePath); } catch { }
            this.OpenSignIn();
        }
    }

    private async Task ConfigureAccess() {
        if (this.profile == null) {
            if (this.authentication == null) { this.SetStatus("Сначала войдите в аккаунт.\n" + this.accessInfoNote); return; }
            try {
                // Without a profile, the server must report ready before the local tunnel profile
                // is installed and saved.
                var response = await BackendClient.Start(this.authentication.Session, BackendClient.DeviceInfo(), "tunnelblick");
                if (AccountApi.Bool(response, "ready") != true) { this.SetStatus((response.ContainsKey("message") ? Dynamic.Text(response["message"]) : "Аккаунт ещё не готов к подключению") + "\nНажмите «Подключить» позже."); return; }
                var installed = await Engine.EnsureTunnelblick();
                var parsed = new DeviceProfile(installed.ParsedProfile);
                parsed.TunConfigurationSha = installed.TunConfigurationSha;
                DeviceProfileStore.Save(parsed);
                this.profile = parsed;
                this.accessInfoNote = installed.Note;
                // AccountFeatures.Expiry returns date and time separated by a space, and only the
                // part before the first space is shown.
                this.accountTitle.Text = "До " + (AccountFeatures.Expiry(response, "expiresAt").Split(new char[]{' '})[0]);
                this.SetStatus("Вход выполнен" + (LocalityPolicy.ShouldTryTunblick() ? "\nВыберите «Подключить»." : ""));
                await this.RefreshAccessInfo(); return;
            } catch (Exception ex) { this.SetStatus(WebActivation.Friendly(ex)); return; }
        }
        // Device data is fetched only for profiles this account owns. Personal profiles keep the
        // values they have cached.
        if (this.accessInfo == null && (this.authentication == null || this.authentication.Owns(this.profile))) await this.RefreshAccessInfo();
        // Personal means signed in with a device profile the account does not own.
        bool personal = this.authentication != null && !this.authentication.Owns(this.profile);
        string expiry = AccountFeatures.Expiry(this.accessInfo == null ? this.profile.ExpiresAt : this.accessInfo.expiresAt);
        this.accountTitle.Text = this.accessInfo != null && !this.accessInfo.active ? "Доступ завершён" : "До " + expiry.Split(new char[]{' '})[0];
        // Expired access is shown in amber and active access in white.
        this.accountTitle.ForeColor = this.accessInfo != null && !this.accessInfo.active ? Color.FromArgb(235, 193, 119) : Color.White;
        this.accountNote.Text = this.accessInfo == null
            ? "Лимит устройств уточняется.\n" + (personal ? "Сохранён отдельный доступ ПК." : this.accessInfoNote != "" ? "Нажмите, чтобы открыть кабинет." : "Нажмите, чтобы продлить и добавить устройство.")
            : "Устройств: " + this.accessInfo.usedDevices + " из " + this.accessInfo.maxDevices + " · свободно " + this.accessInfo.remainingDevices + "\n" + (personal ? "Отдельный доступ · кабинет →" : this.accessInfoNote != "" ? "Данные пока не обновлены" : "Продлить и добавить устройство →");
        if (this.profile.IsUsable()) this.SetStatus("Доступ сохранён" + (LocalityPolicy.ShouldTryTunblick() ? "\nВыберите «Подключить»." : ""));
    }

    private async Task RefreshAccessInfo() {
        // With no device profile, the title and device counts come from the account summary.
        // Numbers are clamped through AccountFeatures.Number to between 0 and 100 used and 1 and
        // 100 maximum.
        if (this.profile == null) { this.accountTitle.Text = this.authentication == null ? "Ваш аккаунт" : "До " + AccountFeatures.Expiry(AccountApi.Text(AccountApi.Map(this.authentication.Summary, "subscription"), "expiresAt"), "дата уточняется").Split(new char[]{' '})[0]; this.accountNote.Text = this.authentication == null ? "Выберите тариф в разделе «Подписка»." : "Устройств: " + AccountFeatures.Number(AccountApi.Map(this.authentication.Summary, "subscription"), "usedDevices", 0, 100) + " из " + AccountFeatures.Number(AccountApi.Map(this.authentication.Summary, "subscription"), "maxDevices", 1, 100) + "\n" + (this.autoEnrollmentNote ?? "Готовим доступ этого компьютера."); return; }
        try {
            this.accessInfo = await BackendClient.GetDevices(this.profile);
            // An empty note means the device data is fresh. The render methods test for "" to
            // choose their wording.
            this.accessInfoNote = "";
        } catch (Exception ex) { this.accountTitle.Text = AccountFeatures.Expiry(this.profile.ExpiresAt).Split(new char[]{' '})[0]; this.accountNote.Text = "Лимит устройств уточняется.\n" + WebActivation.Friendly(ex); }
        this.RenderAccessInfo();
    }
#endif

    /// <summary>
    /// Renders from cached state only and makes no network calls.
    /// </summary>
    private void RenderAccessInfo() {
        if (this.profile == null) {
            var subscription = this.authentication == null ? null : AccountApi.Map(this.authentication.Summary, "subscription");
            this.accountTitle.Text = subscription == null ? "Ваш аккаунт" : "До " + AccountFeatures.Expiry(AccountApi.Text(subscription, "expiresAt")).Split(new char[]{' '})[0];
            this.accountNote.Text = subscription == null ? "Выберите тариф в разделе «Подписка»." : "Устройств: " + AccountFeatures.Number(subscription, "usedDevices", 0, 100) + " из " + AccountFeatures.Number(subscription, "maxDevices", 1, 100) + "\n" + (this.autoEnrollmentNote ?? "Готовим доступ этого компьютера.");
            return;
        }
        string expiry = AccountFeatures.Expiry(this.accessInfo == null ? this.profile.ExpiresAt : this.accessInfo.expiresAt);
        this.accountTitle.Text = this.accessInfo != null && !this.accessInfo.active ? "Доступ завершён" : "До " + expiry.Split(new char[]{' '})[0];
        this.accountTitle.ForeColor = this.accessInfo != null && !this.accessInfo.active ? Color.FromArgb(235, 193, 119) : Color.White;
        bool personal = this.authentication != null && !this.authentication.Owns(this.profile);
        this.accountNote.Text = this.accessInfo == null
            ? "Лимит устройств уточняется.\n" + (personal ? "Сохранён отдельный доступ ПК." : "Нажмите, чтобы открыть кабинет.")
            : "Устройств: " + this.accessInfo.usedDevices + " из " + this.accessInfo.maxDevices + " · свободно " + this.accessInfo.remainingDevices + "\n" + (personal ? "Отдельный доступ · кабинет →" : this.accessInfoNote != "" ? "Данные пока не обновлены" : "Продлить и добавить устройство →");
    }

#if STALE_COPY
    private async Task RefreshStatus() {
        // Skipped during user actions and while another poll runs, so overlapping timer and
        // network callbacks never run two polls at once.
        if (this.busy || this.polling) return;
        this.polling = true;
        try {
            bool vpn = this.profile != null && (await Engine.Owns(this.profile) || await Engine.IsTunblickActive(this.profile));
            // YouTube mode is derived from whether a proxy session exists. The flag can therefore
            // never outlive its session after a poll.
            this.youtubeSelected = this.systemProxy != null;
            this.RenderConnectionState();
            this.UpdateTrayText();
            this.tun.Checked = DesktopPreferences.StartsWithTun();
            var settings = VpnDnsPolicy.Read();
            // The ad filter does not apply in YouTube mode, so the box is shown unchecked there.
            this.adsChanging = true;
            try { this.ads.Checked = settings.BlockAds && !this.youtubeSelected; } finally { this.adsChanging = false; }
            if (settings.Changed || settings.BlockAds != VpnDnsPolicy.DesiredBlockAds) this.SetStatus(settings.BlockAds != VpnDnsPolicy.DesiredBlockAds ? "VPN-профиль ещё не получил фильтр рекламы" : "Изменение фильтра применится при следующем запуске VPN");
            // Polling may throw from here. The finally block still clears polling, but connect
            // stays as it was.
            if (this.profile != null) this.authentication = new AuthenticatedAccount(await BackendClient.GetMe(await AccountSessionStore.Get(), DeviceStore.GetClientDeviceId()));
            if (this.IsDisposed) return;
            if (vpn || this.youtubeSelected) { this.buyButton.Text = "Подписка"; this.supportButton.Text = "Поддержка"; } else { this.buyButton.Text = "Купить"; this.supportButton.Text = "Попробовать"; }
            // Authentication requests yield to the button.  The user can now
            // press the main action immediately even if polling is waiting.
            if (!this.busy) this.connect.Enabled = true;
        } finally { this.polling = false; }
    }

    private async Task ToggleConnection() {
        if (this.busy) return;
        // An active YouTube session is stopped on its own, before any of the environment checks
        // below.
        if (this.systemProxy != null) { this.StopSystemProxy(); this.youtubeSelected = false; await this.RefreshStatus(); return; }
        bool alreadyActive = false;
        // A failed ownership probe counts as not active.
        if (this.profile != null) { try { alreadyActive = await Engine.Owns(this.profile) || await Engine.IsTunblickActive(this.profile); } catch { } }
        // Only new connections are blocked on a virtual machine or an unready engine. Switching
        // off an active connection or YouTube mode still goes through.
        if (!this.youtubeSelected && !alreadyActive && HardwareIdentity.IsVirtual()) {
            Theme.ShowMessage(this, "Это визуальная среда: для ложного соединения и обращений к серверу вход отключён. Запустите Поток на реальном компьютере.", "Соединение", MessageBoxIcon.Information);
            return;
        }
        if (!this.youtubeSelected && !alreadyActive && !Engine.LocalEngineIsReady()) {
            Theme.ShowMessage(this, "Локальное ядро ещё устанавливается. Нажмите «Подключить» повторно через минуту — это не загрузка VPN-сервера.", "Ядро Потока", MessageBoxIcon.Information);
            return;
        }
        var butService = LocalityPolicy.CurrentService();
        // Service checks apply only to VPN connections, not to YouTube mode.
        if (!this.youtubeSelected && LocalityPolicy.ShouldEnforce() && RoamingPolicy.ShouldSendButService(butService)) {
            Theme.ShowMessage(this, RoamingPolicy.ButServiceMessage(), "Служба WARP", MessageBoxIcon.Information);
            await this.RefreshStatus();
            return;
        }
        this.busy = true;
        // From here busy is always cleared by the finally, including on the early returns below.
        this.DisableConnectionControls();
        this.SetStatus(this.profile != null ? "Отключаем Потоком и возвращаем сеть…" : "Отключаем маршрут и возвращаем интернет…");
        try {
            // On an untrusted network, anything active is stopped and nothing is started, whatever
            // the user asked for.
            if (await Engine.CurrentLocalityUntrusted()) {
                this.fullMode.Selected = false;
                Engine.Log("активный сетевой сценарий вне устойчивого окна");
                if (alreadyActive) { this.SetStatus("Запрос отклонён: отключаем активный Поток в недоверенной сети"); await Engine.StopOwnedAndRemoveDns(); await Engine.SynchronizeStartupOwnership(AppDataPaths.Root); return; }
                this.SetStatus(LocalityPolicy.Message());
                await Engine.StopOwnedAndRemoveDns();
                await Engine.SynchronizeStartupOwnership(AppDataPaths.Root);
                return;
            }

            if (this.youtubeSelected) {
                this.StopSystemProxy();
                this.youtubeSelected = false;
                this.SetStatus(VpnDnsPolicy.BlockAds() ? "Отключаем помощник YouTube и применяем фильтр рекламы…" : "Отключаем помощник YouTube и возвращаем настройки Windows…");
                await Engine.StopOwnedAndRemoveDns();
                await Engine.SynchronizeStartupOwnership(AppDataPaths.Root);
                Engine.Log("режим YouTube выключен");
                this.SetStatus("Режим YouTube выключен. Настройки прокси Windows возвращены.");
                return;
            }

            if (this.profile == null) {
                if (!await this.EnsureAccess()) return;
                // EnsureAccess can return true and still leave the profile null. In that case the
                // controls are re-enabled before returning.
                if (this.profile == null) { this.busy = false; this.connect.Enabled = true; return; }
            }

            Engine.EmitState("Активируем устройство в Потоке…");
            // The quiet call repeats the checks without dialogs. Its result is ignored.
            await this.EnsureAccess(true);
            if (alreadyActive)
            {
                this.SetStatus(this.fullMode.Selected ? "Проверяем полный VPN в Tunnelblick…" : "Отключаем Потоком и возвращаем сеть…");
                Engine.Log(this.fullMode.Selected ? "Поток одобрил полный VPN; отключаем Потоком без закрытия Tunnelblick" : "пользователь выключил активный Поток");
                if (this.fullMode.Selected)
                {
                    // Only the connection this app owns is stopped. The Tunnelblick session is
                    // left running and then checked.
                    await Engine.StopOwnedAndRemoveDns();
                    bool tunblickReady = await Engine.IsTunblickActive(this.profile);
                    if (tunblickReady)
                    {
                        this.SetStatus("Tunblick подключён и проверен. Полный VPN активен; через 5 секунд можно публиковать сборку.");
                        Engine.EmitState("TUNBLICK_CONNECTED");
                    }
                    else this.SetStatus("Профиль активен, но Tunblick не подтвердил подключение. Нажмите «Подключить» заново.");
                    return;
                }
                await Engine.StopOwnedAndRemoveDns();
                await Engine.SynchronizeStartupOwnership(AppDataPaths.Root);
                return;
            }
            this.SetStatus(this.youtubeMode.Selected ? "Запускаем телефонное преобразование YouTube, возвращаем сайты и ссылки без TLS-вмешательства… 0%" : (this.fullMode.Selected ? (VpnDnsPolicy.BlockAds() ? "Готовим Tunblick и проверяем НЕ РФ IP через ifconfig.me… 0%" : "Готовим Tunblick и публичную проверку IP первого сервера… 0%") : "Готовим локальный маршрут и проверку первого сервера… 0%"));
            Engine.EmitState(this.youtubeMode.Selected ? "Запускаем телефонное преобразование YouTube без TLS-вмешательства…" : (this.fullMode.Selected ? (VpnDnsPolicy.BlockAds() ? "Готовим Tunblick и проверяем НЕ РФ IP…" : "Готовим Tunblick и публичную проверку IP…") : "Готовим локальный маршрут и проверяем сервер…"));

            if (this.fullMode.Selected) {
                if (!VpnDnsPolicy.BlockAds()) {
                    this.SetStatus("Запускаем Tunblick и публичную проверку IP первого сервера… 0%");
                    Engine.EmitState("Запускаем Tunblick и публичную проверку IP первого сервера…");
                    await Engine.EnsureAccessRules(this.profile);
                    var result = await Engine.ConnectSelfManagedTunneblickProfile(this.profile, (status, fraction) => {
                        // The fraction is clamped to 0..1 before scaling. For example, 0.456 shows
                        // 46%, and -0.2 shows 0%.
                        int percent = (int)Math.Round(Math.Max(0, Math.Min(1, fraction)) * 100);
                        this.SetStatus(status + " " + percent + "%");
                        Engine.EmitState(status);
                    });
                    bool tunblickReady = result.Connected;
                    if (tunblickReady)
                    {
                        this.SetStatus("Tunblick подключён и проверен. Полный VPN активен; через 5 секунд можно публиковать сборку.");
                        Engine.EmitState("TUNBLICK_CONNECTED");
                        return;
                    }
                    // An observed IP means the tunnel came up but did not pass the check. That
                    // case is reported as a status rather than as an error.
                    if (!String.IsNullOrWhiteSpace(result.ObservedIp))
                    {
                        this.SetStatus(result.Message());
                        Engine.EmitState("TUNBLICK_SYNC_BLOCKED", stateDetail: result.Message());
                    }
                    else throw new BrokerException(Theme.ProofFailure(result));
                    return;
                }
                // Reset so a failure reports exit-check details only when this attempt reached the
                // check.
                this.exitCheckReached = false;
                await Engine.EnsureAccessRules(this.profile);
                // Any earlier owned connection is stopped before a new profile connects.
                await Engine.StopOwnedAndRemoveDns();
                try
                {
                    Engine.ConnectProfile(this.profile, true);
                    Engine.EmitState("OpenVPN запущен; стартовый поиск ifconfig.me…");
                    var result = await Engine.WaitForFakeIp(null, this.lifetime.Token,
                        foundIp => Engine.EmitState("QUARATRA_IP_FOUND", stateDetail: foundIp));
                    this.exitCheckReached = result.Connected;
                    if (result.Connected) {
                        this.SetStatus("Проверка IP первого сервера завершена. Только эта сессия остаётся подключённой.");
                        Engine.EmitState("QUARATRA_VPN_CONNECTED");
                        return;
                    }
                    throw new BrokerException("IP подходит для Tunnelblick, но полный VPN не получил трафик. Не закрывайте OpenVPN; отключите русский VPN/прокси или перепроверьте после смены сети.");
                }
                catch (BrokerException ex)
                {
                    Engine.EmitState("QUARATRA_VPN_FAILED: " + ex.Message);
                    throw;
                }
                catch (Exception ex)
                {
                    // Other exceptions are reported only after the exit check was reached, using a
                    // cleaned message.
                    if (this.exitCheckReached) Engine.EmitState("QUARATRA_VPN_FAILED: " + Engine.CleanDiagnostic(ex.Message));
                    throw;
                }
            }

            // Set before starting, so that a poll during the await sees YouTube mode as selected.
            this.youtubeSelected = true;
            string youtubeStatus;
            try {
                await this.StartSystemProxy();
                this.proxyGeneration.Reset();
                youtubeStatus = "Только HLS YouTube разделён на два независимых QUIC-носителя; service.example, bypass.example, SOCKS/VLESS/HTTPS-серверы и HTTP 204/CONNECT вернуты в обычный интернет. Системный прокси Windows не меняется.";
                ProductTelemetry.TraceBounded("windows.youtube_mode_ready", "YouTube video selected without system proxy " + this.youtube.Endpoint);
                this.SetStatus(youtubeStatus);
            } catch (Exception proxyEx) {
                // Any failure to start the proxy session leaves no proxy and no owned route
                // behind.
                this.StopSystemProxy();
                this.youtubeSelected = false;
                // Fail-closed anti-DPI: never reopen the verified probe tunnel.
                await Engine.StopOwnedAndRemoveDns();
                // UseWaitCursor is cleared on each failure path, since the flag is application
                // wide.
                Application.UseWaitCursor = false;
                Engine.Log("YouTube first-byte contract failed: " + proxyEx.GetType().Name);
                this.SetStatus("YouTube не принят без доказанного первого MP4-байта. Прокси Windows не меняется; попробуйте снова.");
                Engine.EmitState("YOUTUBE_CONTRACT_FAILED");
                return;
            }
            Engine.EmitState("YOUTUBE_READY", profileFile: VpnDnsPolicy.BlockAds(), stateDetail: youtubeStatus);
        } catch (Exception ex) {
            // Every failure tears down both the proxy session and the owned route before
            // reporting.
            this.connectionRecovery.TransientIpRefusal = false;
            this.StopSystemProxy();
            this.youtubeSelected = false;
            // Deliberately do not close the recorded Tunblick process here.
            await Engine.StopOwnedAndRemoveDns();
            Application.UseWaitCursor = false;
            Engine.Log("ошибка подключения: " + ex.Message);
            this.SetStatus(this.profile != null ? FriendlyError(ex) : "Не удалось подготовить локальный маршрут. Повторите попытку.");
            Engine.EmitState("QUARATRA_FATAL_FAILURE: " + ex.Message);
        } finally {
            // busy is cleared before RefreshStatus, which returns at once while busy is set.
            this.busy = false;
            this.RenderConnectionState();
            this.RefreshStatus().FireAndForget();
        }
    }
    private async Task<bool> EnsureAccess(bool quiet = false) {
        // A live connection that the server has not confirmed blocks provisioning.
        if (this.state.IsKnown && this.state.Phase == ExistingSetupPhase.UnverifiedLive) {
            if (!quiet) this.SetStatus("Соединение ещё не подтверждено сервером. Повторите проверку позже.");
            return false;
        }
        // A confirmed connection the app does not own makes the saved profile stale. The profile
        // is dropped and activation opens.
        if (this.state.Phase == ExistingSetupPhase.ConfirmedLive && this.state.OwnedLive != true) {
            if (!quiet) this.SetStatus("Сохранённое соединение устарело — открываем активацию.");
            this.profile = null;
            this.state = ConnectionState.Empty();
            this.SwitchSection("access");
        } else if (this.state.OwnedLive == true && quiet && this.profile == null) {
            return false; // Owned traffic is a runtime fact; never reprovision or activate over it.
        }
        if (this.profile != null && this.profile.IsUsable()) return true;
        var session = await AccountSessionStore.Get();
        // Anonymous or missing sessions cannot provision. Unless quiet, the window is brought
        // forward so the user can sign in.
        if (session == null || session.IsAnonymous) {
            if (!quiet) {
                this.WindowState = FormWindowState.Normal;
                this.Show();
                this.BringToFront();
                this.Activate();
            }
            return false;
        }
        try {
            // Only quiet calls ask the server for readiness first. Interactive calls go straight
            // to installing the tunnel profile.
            if (quiet) { var existing = await BackendClient.Start(session, BackendClient.DeviceInfo(), "tunnelblick"); if (AccountApi.Bool(existing, "ready") != true) return false; }
            var installed = await Engine.EnsureTunnelblick();
            var parsed = new DeviceProfile(installed.ParsedProfile);
            parsed.TunConfigurationSha = installed.TunConfigurationSha;
            DeviceProfileStore.Save(parsed);
            this.profile = parsed;
            this.accessInfoNote = installed.Note;
            this.accessInfo = session == null || session.IsAnonymous ? null : new DeviceAccessInfo(AccountApi.Map(await BackendClient.GetMe(session, DeviceStore.GetClientDeviceId()), "subscription"));
            await this.RefreshAccessInfo();
            return true;
        } catch (Exception ex) {
            if (!quiet) Theme.ShowMessage(this, WebActivation.Friendly(ex), "Потоком", MessageBoxIcon.Warning);
        }
        return false;
    }
#endif
    public static string FriendlyError(Exception ex) {
        // Order matters here. BrokerException, ArgumentException and InvalidOperationException
        // carry user text, while network and timeout errors get fixed wording.
        if (ex is BrokerException) return ex.Message;
        if (ex is HttpRequestException || ex is System.Security.Authentication.AuthenticationException) return "Не удалось установить защищённое соединение. Проверьте HTTPS-адрес сервера и интернет.";
        if (ex is TaskCanceledException || ex is OperationCanceledException || ex is TimeoutException) return "Сервер не ответил вовремя. Проверьте подключение и повторите попытку.";
        if (ex is ArgumentException || ex is InvalidOperationException) return ex.Message;
        return "Операция не завершена. Проверьте доступ к серверу и настройки сети.";
    }
    protected override void Dispose(bool disposing) {
        // Closing the window already disposes it, so the using in Program.Main disposes it a second time.
        if (disposing && !IsDisposed) {
            // Cancelling lifetime first stops pending downloads and waits before the objects they
            // use are disposed.
            this.lifetime.Cancel();
            this.timer.Dispose();
            if (this.networkWake != null) { this.networkWake.Dispose(); this.networkWake = null; }
            // The tray icon is hidden before disposal so it does not remain in the notification
            // area. The menu and icon are disposed separately after the tray.
            if (this.tray != null) { this.tray.Visible = false; ContextMenuStrip trayMenu = this.tray.ContextMenuStrip; Icon trayIcon = this.tray.Icon; this.tray.Dispose(); if (trayMenu != null) trayMenu.Dispose(); if (trayIcon != null) trayIcon.Dispose(); this.tray = null; }
            try { this.StopSystemProxy(); } catch { }
            if (this.youtube != null) { try { this.youtube.Dispose(); } catch { } this.youtube = null; }
            // Preview forms never start the engine, so they skip stopping it.
            if (!this.preview) { try { Engine.StopForExit(); } catch { } }
            this.lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// async void is used because this is an event-style handler with nothing to return the task
    /// to.
    /// </summary>
    private async void ShowSection(string next) {
        await this.NavigateSection(next);
    }
    private void OnTunChanged(object sender, EventArgs e) {
        this.ChangeTunPreference();
    }
    private void OnStartupChanged(object sender, EventArgs e) {
        if (this.preview || this.startupChanging) return;
        try {
            DesktopPreferences.SetStartsWithWindows(Application.ExecutablePath, this.startup.Checked);
        } catch {
            // The guard flag keeps the reverting Checked change from calling this handler again.
            this.startupChanging = true;
            this.startup.Checked = !this.startup.Checked;
            this.startupChanging = false;
            MessageBox.Show(this, "Не удалось изменить автозапуск. Попробуйте ещё раз.", "Поток");
        }
    }
    private void OnAdsChanged(object sender, EventArgs e) {
        if (this.preview || this.adsChanging) return;
        try {
            // The filter can be changed only when disconnected and idle. Otherwise the throw
            // routes to the revert below.
            if (this.busy || this.polling || this.youtubeSelected || this.HasConnection()) throw new InvalidOperationException();
            VpnDnsPolicy.Save(this.ads.Checked);
        } catch {
            this.adsChanging = true;
            this.ads.Checked = !this.ads.Checked;
            this.adsChanging = false;
            Theme.ShowMessage(this, "Отключите VPN перед сменой фильтра. В режиме YouTube фильтр не применяется.", "Фильтр рекламы", null);
        }
    }
    private void OnFormResized(object sender, EventArgs e) {
        if (this.WindowState == FormWindowState.Minimized) this.HideToTray(false);
    }
}
}
