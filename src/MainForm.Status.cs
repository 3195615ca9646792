/*
 * Polls the system proxy session, the optional broker, the engine's service and the youtube
 * session, then sets the text and enabled state of the form's controls from what it finds. The
 * polling flag blocks overlapping runs, and the method skips while busy, disposed, closing or
 * cancelled; in preview it only refreshes the modes. Every await resumes on the UI thread through
 * ConfigureAwait(true). After each await the method checks the form's lifetime again, and for the
 * proxy also the revision and instance, so stale results are dropped. Status text follows a fixed
 * priority: profile read failure, a service conflict, use by another account, a service in
 * transition, then the active mode.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;

using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using MessageBoxResult = System.Windows.Forms.DialogResult;
using DragEventArgs = System.Windows.Forms.DragEventArgs;

namespace Quaratra
{
    public sealed partial class MainForm : Form
    {
        private async Task RefreshStatus()
        {
            // A call that arrives while an earlier one is still awaiting returns at once rather
            // than queuing, so at most one refresh is in flight.
            if (polling || busy || IsDisposed || closeApproved || lifetime.IsCancellationRequested)
            {
                return;
            }
            if (preview)
            {
                UpdateModes();
                return;
            }

            // Set before the first await so calls arriving during the awaits are rejected; the
            // finally block clears it on every exit path, early returns included.
            polling = true;
            try
            {
                string proxyNotice = null;
                // Starts true so an exception from Check, which never assigns it, counts as a
                // failure; only a true result from Check clears it.
                bool proxyFailed = true;
                if (systemProxy != null)
                {
                    // The instance and revision are captured before awaiting so the code can later
                    // tell whether the session was replaced or restarted while Check ran.
                    SystemProxySession ownedProxy = systemProxy;
                    int expectedRevision = proxyRevision;
                    try
                    {
                        // Uses the proxy's own cancellation source when one exists, otherwise the
                        // form lifetime token.
                        proxyFailed = !await ownedProxy.Check(proxyCancellation == null
                            ? lifetime.Token
                            : proxyCancellation.Token).ConfigureAwait(true);
                    }
                    catch (Exception error)
                    {
                        proxyNotice = FriendlyError(error);
                    }
                    // A changed revision or instance means the result belongs to an older session,
                    // so it is discarded without stopping the current proxy.
                    if (IsDisposed || closeApproved || lifetime.IsCancellationRequested ||
                        expectedRevision != proxyRevision ||
                        !ReferenceEquals(ownedProxy, systemProxy))
                    {
                        return;
                    }
                    if (proxyFailed)
                    {
                        // The notice is tested again after StopSystemProxy, and a default message
                        // is used when Check returned false without an exception.
                        systemProxyNotice = proxyNotice;
                        StopSystemProxy();
                        if (String.IsNullOrEmpty(systemProxyNotice))
                        {
                            systemProxyNotice = "Подключение прервано: проверьте доступ и сеть, затем подключитесь снова.";
                        }
                    }
                }
                if (!preview && Engine.UseBroker)
                {
                    // The broker snapshot is refreshed here so the OtherUser check further down
                    // reads current data.
                    await BrokerClient.Refresh().ConfigureAwait(true);
                }
                if (IsDisposed || closeApproved || lifetime.IsCancellationRequested) return;
                // A null status is treated below as "no service": every service-based condition
                // first checks HasValue.
                ServiceControllerStatus? serviceStatus = Engine.Status();
                bool fullConnected = Engine.FullConnected;
                // A running Quaratra service owned by this app counts as full mode even when the
                // engine itself has not flagged it active.
                bool fullActive = Engine.FullActive || (serviceStatus == ServiceControllerStatus.Running && Engine.OwnedService());
                bool accessActive = youtube != null && youtube.Active;
                bool proxyActive = systemProxy != null && systemProxy.Active &&
                    systemProxy.TransportRunning && systemProxy.SettingsOwned;
                // True only for states other than Running and Stopped, such as pending or paused;
                // a null status or either settled state gives false.
                bool fullServiceLimited = serviceStatus.HasValue &&
                    (serviceStatus.Value != ServiceControllerStatus.Running &&
                     serviceStatus.Value != ServiceControllerStatus.Stopped);
                // The system proxy is not kept alongside a full connection or a service in
                // transition, so it is stopped here and a notice explains why.
                if (systemProxy != null && (fullActive || fullServiceLimited))
                {
                    StopSystemProxy();
                    proxyActive = false;
                    systemProxyNotice = "Системный прокси выключен: обнаружено подключение TUN.";
                }
                if (accessActive)
                {
                    // Unlike the proxy check, any existing service not in Stopped state ends the
                    // youtube session, including Running without full mode active; the early
                    // return skips the remaining control updates.
                    if (fullActive ||
                        (serviceStatus.HasValue &&
                         serviceStatus.Value != ServiceControllerStatus.Stopped))
                    {
                        youtube.Dispose();
                        youtube = null;
                        youtubeSelected = false;
                        UpdateModes();
                        status.Text = "Обнаружен полный VPN";
                        detail.Text = "Режим YouTube выключен: запущено полное подключение.";
                        return;
                    }
                }
                // Counts sessions that merely exist, even unconfirmed or recovering ones, so the
                // button offers to disconnect anything that is still starting up.
                bool busyOrActive = fullActive || youtube != null || systemProxy != null;
                // Reflects confirmed connections only; the proxy branch below can still lower it
                // while recovering.
                connect.Connected = fullConnected || accessActive || proxyActive;
                ads.Enabled = !busyOrActive && !busy && !fullServiceLimited && !youtubeSelected;
                tun.Enabled = DesktopConnectionPolicy.CanChangeTun(
                    youtubeSelected, busy, false, busyOrActive, fullServiceLimited);
                if (tray != null)
                {
                    // The first matching condition wins, so proxy state is reported before full
                    // mode and full mode before youtube.
                    tray.Text = proxyActive ? (systemProxy.Recovering ? "Поток · восстанавливаем прокси" : "Поток · системный прокси") :
                        fullActive && !fullConnected ? "Поток · восстанавливаем связь" :
                        (accessActive && youtube.Recovering) ? "Поток · восстанавливаем связь" :
                        fullConnected || accessActive ? "Поток · подключён" : "Поток · не подключён";
                }
                if (trayDisconnect != null) trayDisconnect.Enabled = busyOrActive;
                connect.Text = busyOrActive ? "Отключить" : "Подключить";
                setup.Enabled = !fullServiceLimited;
                fullMode.Enabled = youtubeMode.Enabled = !busyOrActive && !fullServiceLimited;
                // Three cases: no profile yet, a profile this authentication does not own, or an
                // owned profile.
                profileLabel.Text = profile == null ? "Один аккаунт для ваших устройств" :
                    authentication != null && !authentication.Owns(profile) ? "Сохранён отдельный доступ этого ПК" :
                    "Устройство добавлено в Поток";
                RenderAccessInfo();
                // The alternative font is used while the proxy is active or a proxy notice is
                // still pending.
                status.Font = proxyActive || systemProxyNotice != null ? proxyStatusFont : normalStatusFont;
                if (profileReadFailed)
                {
                    status.Text = "Доступ сохранён, но недоступен";
                    detail.Text = "Не удалось прочитать данные этого компьютера.\nОбратитесь в поддержку; ключи не изменены.";
                    connect.Enabled = false;
                }
                else if (serviceStatus.HasValue && !Engine.OwnedService())
                {
                    status.Text = "Конфликт имени туннеля";
                    detail.Text = "Существующая служба Quaratra не принадлежит этому приложению.";
                    connect.Enabled = false;
                }
                else if (!preview && Engine.UseBroker && BrokerClient.Snapshot.OtherUser)
                {
                    // When another account holds the connection through the broker, the local
                    // proxy is stopped as well.
                    if (systemProxy != null)
                    {
                        StopSystemProxy();
                    }
                    status.Text = "VPN уже используется";
                    detail.Text = "Подключение включено в другой учётной записи Windows.";
                    connect.Enabled = false;
                    ads.Enabled = false;
                    tun.Enabled = false;
                }
                else if (fullServiceLimited)
                {
                    status.Text = "Завершаем старое подключение";
                    detail.Text = "Дождитесь завершения операции перед сменой режима.";
                    connect.Enabled = false;
                    setup.Enabled = false;
                }
                else
                {
                    // Needs authentication (or preview) and some reason the action can run.
                    // Example: profile set, tun checked, engine unavailable and nothing active
                    // gives false, matching the component-missing message below.
                    connect.Enabled = (preview || authentication != null) &&
                        (profile == null || youtubeSelected || !tun.Checked ||
                        Engine.Available || busyOrActive);
                    if (proxyActive)
                    {
                        status.Text = systemProxy.Recovering ? "Восстанавливаем прокси" : "Системный прокси подключён";
                        status.ForeColor = systemProxy.Recovering ?
                            Color.FromArgb(255, 206, 122) : Mint;
                        // Overrides the value set earlier so a recovering proxy does not show as
                        // connected.
                        connect.Connected = !systemProxy.Recovering;
                        detail.Text = systemProxy.Recovering ? "Проверяем связь прокси с сервером.\nДля браузера и приложений с поддержкой прокси." :
                            "Браузер и приложения с поддержкой прокси Windows.\nРоссийские сайты напрямую, остальное через прокси.";
                        return;
                    }
                    // A proxy session that exists but failed the active, transport and ownership
                    // checks is reported as still unconfirmed.
                    if (systemProxy != null)
                    {
                        status.Text = "Проверяем системный прокси";
                        status.ForeColor = Color.FromArgb(255, 206, 122);
                        detail.Text = systemProxyNotice ??
                            "Подключение пока не подтверждено.\nМожно отключить прокси и повторить подключение.";
                        return;
                    }
                    if (accessActive)
                    {
                        // Verification runs when the 30-second interval has passed or the session
                        // flags a due check, expiry or lost settings; a success at time t defers
                        // the next timed check to t plus 30 seconds.
                        if (DateTime.UtcNow >= nextAccessCheck || youtube.AccessCheckDue ||
                            youtube.AccessExpired || !youtube.OwnsSettings)
                        {
                            try
                            {
                                await youtube.VerifyAccess().ConfigureAwait(true);
                                // Only disposal and lifetime cancellation are checked after this
                                // await.
                                if (IsDisposed || lifetime.IsCancellationRequested)
                                    return;
                                nextAccessCheck = DateTime.UtcNow.AddSeconds(30);
                            }
                            catch (Exception error)
                            {
                                // A failed verification ends the session and re-enables mode
                                // selection so the user can reconnect.
                                youtube.Dispose();
                                youtube = null;
                                status.Text = "YouTube отключён";
                                status.ForeColor = Color.White;
                                detail.Text = FriendlyError(error);
                                connect.Text = "Подключить";
                                setup.Enabled = fullMode.Enabled = youtubeMode.Enabled = true;
                                return;
                            }
                        }
                        status.Text = youtube.Recovering ? "Восстанавливаем YouTube" : "YouTube · в браузере";
                        status.ForeColor = youtube.Recovering ?
                            Color.FromArgb(255, 206, 122) : Mint;
                        detail.Text = youtube.Recovering ? "Поток автоматически проверяет серверы.\nРежим YouTube остаётся включён." :
                            "Защищённый прокси включён.\nОстальные сайты идут напрямую.";
                    }
                    else if (profile == null)
                    {
                        status.Text = "Готовы подключиться?";
                        detail.Text = "Выберите режим и нажмите «Подключить».\nЭтот компьютер будет добавлен в ваш аккаунт.";
                        status.ForeColor = Color.White;
                    }
                    else if (!youtubeSelected && tun.Checked && !Engine.Available)
                    {
                        status.Text = "Нужен компонент VPN";
                        detail.Text = "Переустановите Поток, чтобы восстановить компонент подключения.";
                        status.ForeColor = Color.White;
                    }
                    else if (fullConnected)
                    {
                        // A confirmed full connection clears any youtube selection and refreshes
                        // the mode controls to match.
                        youtubeSelected = false;
                        UpdateModes();
                        status.Text = "VPN подключён";
                        status.ForeColor = Mint;
                        detail.Text = "Российские сайты напрямую, остальное через VPN.\nВыход через VPN-сервер подтверждён.";
                    }
                    else if (fullActive)
                    {
                        status.Text = "Восстанавливаем связь";
                        status.ForeColor = Color.FromArgb(255, 206, 122);
                        detail.Text = "Проверяем сеть и восстанавливаем VPN.\nЖдём подтверждения защищённого подключения.";
                    }
                    else
                    {
                        // A notice left by a proxy shutdown takes precedence; the engine's last
                        // full-mode error is shown only when tun is checked.
                        status.Text = systemProxyNotice == null ? "Не подключено" : "Системный прокси отключён";
                        status.ForeColor = Color.White;
                        detail.Text = systemProxyNotice ??
                            (tun.Checked ? Engine.LastFullError : null) ??
                            "Ваш интернет использует обычное подключение.";
                    }
                }
            }
            catch
            {
                // Any exception during the refresh ends in a generic message, but only while the
                // form is still alive; controls set before the failure keep their values.
                if (!IsDisposed && !lifetime.IsCancellationRequested)
                {
                    status.Text = "Статус недоступен";
                    detail.Text = systemProxyNotice ??
                        "Не удалось проверить подключение. Попробуйте отключить его.";
                }
            }
            finally
            {
                // Cleared on every exit path so the next scheduled refresh can run.
                polling = false;
            }
        }
    }
}
