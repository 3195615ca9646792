/*
 * Builds the main window of a desktop connection client: a sidebar with section buttons, a status
 * card around the power button, account and update cards, two mode buttons and a card of toggles
 * for TUN, start with Windows and the DNS ad filter. The constructor wires each control to async
 * handlers defined in the class's other partial files. Outside preview mode it also creates the
 * tray icon, a network wake monitor and the first-show hook. Hiding goes through HideToTray, and
 * RestoreFromTray falls back to the login gate when no account is held. UpdateModes derives the
 * mode texts and which toggles are enabled from youtubeSelected, the TUN toggle, busy, polling and
 * HasConnection, so the labels are only as current as its last call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Quaratra {
    public sealed partial class MainForm : Form {
        readonly Panel connectionPage = new Panel();
        readonly Panel accountPage = new Panel();
        readonly Panel settingsPage = new Panel();
        readonly Panel supportPage = new Panel();
        readonly Dictionary<string,NeonButton> navigation = new Dictionary<string,NeonButton>();
        string currentSection="connection";
        readonly Label status = new Label(), detail = new Label(), profileLabel = new Label(), modeNote = new Label();
        readonly Label accountTitle = new Label(), accountNote = new Label(), updateTitle = new Label(), updateNote = new Label();
        readonly PowerButton connect = new PowerButton();
        readonly NeonButton setup = new NeonButton(), updateButton = new NeonButton();
        readonly ModeButton fullMode = new ModeButton(), youtubeMode = new ModeButton();
        readonly ToggleSwitch startup = new ToggleSwitch(), ads = new ToggleSwitch(), tun = new ToggleSwitch();
        readonly Label tunNote = new Label(), filterNote = new Label();
        /// <summary>
        /// The status label starts with the larger font. Both fonts are kept as fields so the label
        /// can switch between them without creating a new Font for each change.
        /// </summary>
        readonly Font normalStatusFont = new Font("Segoe UI", 19F, FontStyle.Bold), proxyStatusFont = new Font("Segoe UI", 16F, FontStyle.Bold);
        /// <summary>
        /// Its interval (4000 ms) and Tick handler are set at the end of the constructor, which
        /// never starts it.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Ordinal comparison means version strings must match exactly, character for character, to
        /// count as the same entry.
        /// </summary>
        readonly HashSet<string> notifiedUpdateVersions = new HashSet<string>(StringComparer.Ordinal);
        string accessInfoNote = "";
        /// <summary>
        /// Starting at DateTime.MinValue means any comparison against the current time finds these
        /// checks already due.
        /// </summary>
        DateTime nextInfoCheck = DateTime.MinValue, nextAccessCheck = DateTime.MinValue, nextUpdateCheck = DateTime.MinValue;

        /// <summary>
        /// Without an authenticated account the window can only be built in preview mode. Preview
        /// skips the tray, the network monitor, the first-show hook and the startup registry read,
        /// and it forces the TUN toggle on and the ad filter off.
        /// </summary>
        public MainForm(bool connectOnOpen, bool previewOnly = false, bool startHidden = false, AuthenticatedAccount authenticated = null) {
            if (!previewOnly && authenticated == null) throw new InvalidOperationException("Сначала войдите в аккаунт Потока.");
            authentication = authenticated;
            autoConnect = connectOnOpen;
            preview = previewOnly;
            hideRequested = startHidden;
            Text = "Поток"; ClientSize = new Size(960, 724); MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true; Theme.Window(this, "ПОТОК", true);

            Panel sidebar = new Panel { Location = new Point(1, 39), Size = new Size(195, 684), BackColor = Color.FromArgb(10, 14, 12) };
            // Draws a one-pixel border down the sidebar's right edge as a divider from the content
            // area.
            sidebar.Paint += (s,e) => { using (Pen pen=new Pen(Theme.Border)) e.Graphics.DrawLine(pen, sidebar.Width-1, 0, sidebar.Width-1, sidebar.Height); };
            sidebar.Controls.Add(new BrandMark { Location = new Point(25,29), Size = new Size(37,35) });
            sidebar.Controls.Add(Label("поток", 70,24,120,43,22,Color.White,FontStyle.Bold));
            sidebar.Controls.Add(Label("ВАШ ИНТЕРНЕТ", 27,81,150,20,8,Muted,FontStyle.Bold));
            NeonButton connectSection = new NeonButton { Text="Подключение", Location=new Point(18,135), Size=new Size(159,43), Font=new Font("Segoe UI",10F,FontStyle.Bold), Primary=true };
            connectSection.Click += async (s,e)=>ShowSection("connection"); sidebar.Controls.Add(connectSection);
            // This sidebar button opens the "subscription" section, while the account card below
            // opens "account".
            setup.SetBounds(18,188,159,43); setup.Text="Личный кабинет"; setup.Font=new Font("Segoe UI",10F); setup.Click += async (s,e)=>await ShowSectionAsync("subscription"); sidebar.Controls.Add(setup);
            NeonButton supportSection = new NeonButton { Text="Поддержка", Location=new Point(18,241), Size=new Size(159,43), Font=new Font("Segoe UI",10F) };
            supportSection.Click += async (s,e)=>await ShowSectionAsync("support"); sidebar.Controls.Add(supportSection);
            sidebar.Controls.Add(SupportContact.Link(18,289,175));
            sidebar.Controls.Add(Label("ВСЕГДА ПОД РУКОЙ",25,445,160,22,8,Muted,FontStyle.Bold));
            sidebar.Controls.Add(Label("Закройте окно — Поток\nостанется в трее рядом\nс часами Windows.",25,480,156,67,9,Muted,FontStyle.Regular));
            NeonButton exit = new NeonButton { Text="Выйти из приложения", Location=new Point(18,573), Size=new Size(159,37), Font=new Font("Segoe UI",8.5F) };
            exit.Click += async (s,e)=>await ExitFromTrayAsync(); sidebar.Controls.Add(exit);
            Controls.Add(sidebar);
            Controls.Add(Label("Подключение",220,64,490,43,27,Color.White,FontStyle.Bold));
            Controls.Add(Label("Выберите свой режим. Остальное сделает Поток.",222,111,660,24,10,Muted,FontStyle.Regular));
            Label versionLabel = Label("WINDOWS  /  0.5.28",744,78,191,22,8,Muted,FontStyle.Bold); versionLabel.TextAlign=ContentAlignment.MiddleRight; Controls.Add(versionLabel);

            RoundedCard statusCard = new RoundedCard { Location = new Point(220,153), Size = new Size(436,284) };
            status.SetBounds(20,19,396,34); status.Font=normalStatusFont; status.BackColor=Color.Transparent; status.TextAlign=ContentAlignment.MiddleCenter; status.AutoEllipsis=true; status.Text="Готовы подключиться?";
            detail.SetBounds(25,60,386,38); detail.Font=new Font("Segoe UI",9F); detail.BackColor=Color.Transparent; detail.ForeColor=Muted; detail.TextAlign=ContentAlignment.MiddleCenter; detail.Text="Выберите режим и нажмите «Подключить».\nДоступ привязан к вашему аккаунту.";
            connect.SetBounds(130,104,176,137); connect.Text="Подключить"; connect.Font=new Font("Segoe UI",11F,FontStyle.Bold); connect.Click += async (s,e)=>await ToggleAsync();
            profileLabel.SetBounds(28,247,380,23); profileLabel.Font=new Font("Segoe UI",8.5F); profileLabel.TextAlign=ContentAlignment.MiddleCenter; profileLabel.ForeColor=Muted; profileLabel.BackColor=Color.Transparent; profileLabel.Text="Один аккаунт для ваших устройств";
            statusCard.Controls.AddRange(new Control[] { status, detail, connect, profileLabel }); Controls.Add(statusCard);

            RoundedCard accountCard = new RoundedCard { Location = new Point(672,153), Size = new Size(264,164) };
            accountCard.Controls.Add(Label("ВАШ ДОСТУП",18,16,228,20,8,Muted,FontStyle.Bold));
            accountTitle.SetBounds(18,43,228,28); accountTitle.Font=new Font("Segoe UI",14F,FontStyle.Bold); accountTitle.BackColor=Color.Transparent; accountTitle.Text="Ваш аккаунт";
            accountNote.SetBounds(18,79,228,68); accountNote.Font=new Font("Segoe UI",9F); accountNote.ForeColor=Muted; accountNote.BackColor=Color.Transparent; accountNote.Text="Доступ и устройства —\nв личном кабинете.";
            accountCard.Controls.AddRange(new Control[] { accountTitle, accountNote }); Controls.Add(accountCard);
            // WinForms does not pass a click on a child label up to its parent card, so the card
            // and both labels each need their own hand cursor and their own click handler.
            accountCard.Cursor=accountTitle.Cursor=accountNote.Cursor=Cursors.Hand;
            accountCard.Click += async (s,e)=>await ShowSectionAsync("account");
            accountTitle.Click += async (s,e)=>await ShowSectionAsync("account");
            accountNote.Click += async (s,e)=>await ShowSectionAsync("account");

            RoundedCard updateCard = new RoundedCard { Location = new Point(672,333), Size = new Size(264,104) };
            updateTitle.SetBounds(18,10,228,20); updateTitle.Font=new Font("Segoe UI",10F,FontStyle.Bold); updateTitle.BackColor=Color.Transparent; updateTitle.Text="Поток 0.5.28";
            updateNote.SetBounds(18,33,228,28); updateNote.Font=new Font("Segoe UI",8.5F); updateNote.ForeColor=Muted; updateNote.BackColor=Color.Transparent; updateNote.Text="Новые версии появятся здесь.";
            updateButton.SetBounds(16,66,232,28); updateButton.Font=new Font("Segoe UI",9F); updateButton.Text="Проверить обновления"; updateButton.Click += async (s,e)=>await UpdateAsync();
            updateCard.Controls.AddRange(new Control[] { updateTitle, updateNote, updateButton }); Controls.Add(updateCard);

            Controls.Add(Label("РЕЖИМ ПОДКЛЮЧЕНИЯ",222,458,500,22,8,Muted,FontStyle.Bold));
            fullMode.SetBounds(220,490,350,75); fullMode.Text="Весь интернет"; fullMode.SecondaryText="Российские сайты напрямую";
            youtubeMode.SetBounds(586,490,350,75); youtubeMode.Text="Только YouTube"; youtubeMode.SecondaryText="Видео в браузере, остальное напрямую";
            // SelectMode receives false for the full-internet mode and true for the YouTube-only
            // mode.
            fullMode.Click += async (s,e)=>await SelectMode(false); youtubeMode.Click += async (s,e)=>await SelectMode(true); Controls.Add(fullMode); Controls.Add(youtubeMode);
            modeNote.SetBounds(224,574,708,32); modeNote.Font=new Font("Segoe UI",8.5F); modeNote.ForeColor=Muted; modeNote.BackColor=Color.Transparent; Controls.Add(modeNote);

            RoundedCard options = new RoundedCard { Location = new Point(220,608), Size = new Size(716,102) };
            // The initial Checked value is assigned before CheckedChanged is subscribed on the
            // next line, so loading the saved preference cannot call ChangeTunPreference.
            tun.Name="tunToggle"; tun.AccessibleName="TUN — все приложения"; tun.Text="TUN — все приложения"; tun.SetBounds(16,7,267,25); tun.ForeColor=Color.FromArgb(221,231,224); tun.Font=new Font("Segoe UI",9F); tun.BackColor=Color.Transparent; tun.Checked=preview || TunPreference.Enabled;
            tun.CheckedChanged += (s,e)=>ChangeTunPreference(); options.Controls.Add(tun); tunNote.SetBounds(293,9,403,22); tunNote.Font=new Font("Segoe UI",8.5F); tunNote.ForeColor=Muted; tunNote.BackColor=Color.Transparent; tunNote.TextAlign=ContentAlignment.MiddleRight; options.Controls.Add(tunNote);
            startup.Text="Запускать с Windows"; startup.SetBounds(16,38,267,25); startup.ForeColor=Color.FromArgb(221,231,224); startup.Font=new Font("Segoe UI",9F); startup.BackColor=Color.Transparent;
            // This read also happens before the handler is attached. If it throws, the toggle
            // stays unchecked and no error is shown.
            if (!preview) { try { startup.Checked=DesktopPreferences.StartsWithWindows(Application.ExecutablePath); } catch {} }
            // On a failed write the toggle is flipped back. The startupChanging flag makes that
            // flip return early from this same handler, so it is not written again. Example: the
            // user switches it on, SetStartsWithWindows throws, the flag is set, Checked returns
            // to false, the handler exits at its guard, the flag is cleared and the message is
            // shown.
            startup.CheckedChanged += (s,e)=>{ if (preview || startupChanging) return; try { DesktopPreferences.SetStartsWithWindows(Application.ExecutablePath, startup.Checked); } catch { startupChanging=true; startup.Checked=!startup.Checked; startupChanging=false; MessageBox.Show(this,"Не удалось изменить автозапуск. Попробуйте ещё раз.","Поток"); } };
            options.Controls.Add(startup); Label launchNote=Label("Запуск в трее · подключение вручную",293,40,403,23,8.5F,Muted,FontStyle.Regular); launchNote.TextAlign=ContentAlignment.MiddleRight; options.Controls.Add(launchNote);
            ads.Text="Фильтр рекламы DNS"; ads.SetBounds(16,69,267,25); ads.ForeColor=Color.FromArgb(221,231,224); ads.Font=new Font("Segoe UI",9F); ads.BackColor=Color.Transparent; ads.Checked=!preview && VpnDnsPolicy.Enabled;
            // A change is refused while busy, while polling, in YouTube mode or while a connection
            // exists. Throwing sends those cases down the same revert path as a failed save, so
            // the toggle snaps back and the message is shown.
            ads.CheckedChanged += (s,e)=>{ if (preview || adsChanging) return; try { if (busy || polling || youtubeSelected || HasConnection()) throw new InvalidOperationException(); VpnDnsPolicy.Save(ads.Checked); } catch { adsChanging=true; ads.Checked=!ads.Checked; adsChanging=false; Theme.ShowMessage(this,"Отключите VPN перед сменой фильтра. В режиме YouTube фильтр не применяется.","Фильтр рекламы"); } };
            options.Controls.Add(ads); filterNote.SetBounds(293,71,403,23); filterNote.Font=new Font("Segoe UI",8.5F); filterNote.ForeColor=Muted; filterNote.BackColor=Color.Transparent; filterNote.TextAlign=ContentAlignment.MiddleRight; options.Controls.Add(filterNote);
            Controls.Add(options);

            // Runs only after every toggle and label exists, because it reads tun.Checked and
            // writes modeNote, tunNote and filterNote.
            UpdateModes();
            ConfigureNavigation(sidebar,connectSection,supportSection,updateCard,options);
            // Pressing Enter in the window activates the connect button.
            AcceptButton=connect;
            if (!preview) {
                networkWake=new NetworkWakeMonitor(NetworkChanged,true);
                CreateTray();
                Shown += async (s,e)=>await AfterFirstShowAsync();
                // Minimizing hides the window to the tray without the balloon notice.
                Resize += (s,e)=>{ if (WindowState==FormWindowState.Minimized) HideToTray(false); };
            }
            // The timer is configured here, but nothing in this constructor starts it.
            timer.Interval=4000; timer.Tick += async (s,e)=>await CheckRuntimeStatusAsync(); FormClosing += OnClosing;
        }

        /// <summary>
        /// Builds the tray icon and its menu. The disconnect item starts disabled. Double-clicking
        /// the icon and clicking its balloon both restore the window.
        /// </summary>
        void CreateTray() {
            ContextMenuStrip menu = new ContextMenuStrip { BackColor=Theme.Surface, ForeColor=Color.White, ShowImageMargin=false };
            menu.Items.Add("Открыть Поток",null,(s,e)=>RestoreFromTray());
            trayDisconnect = new ToolStripMenuItem("Отключить",null,async(s,e)=>await DisconnectFromTrayAsync()) { Enabled=false };
            menu.Items.Add(trayDisconnect);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Выйти из приложения",null,async(s,e)=>await ExitFromTrayAsync());
            tray = new NotifyIcon { Icon=Theme.AppIcon(), Text="Поток", Visible=true, ContextMenuStrip = menu };
            tray.DoubleClick += (s,e)=>RestoreFromTray();
            tray.BalloonTipClicked += (s,e)=>RestoreFromTray();
        }
        /// <summary>
        /// Does nothing in preview mode or before CreateTray has run. ShowInTaskbar is cleared
        /// after Hide on every platform.
        /// </summary>
        void HideToTray(bool notify) {
            if (preview || tray == null) return;
            // Mono re-maps a hidden window when ShowInTaskbar changes, so there it changes before Hide.
            if (Environment.OSVersion.Platform==PlatformID.Unix) ShowInTaskbar=false; Hide(); ShowInTaskbar=false;
            // The balloon is shown at most once per window, guarded by trayNoticeShown. It is
            // requested with a 2500 ms timeout.
            if (notify && !trayNoticeShown) { trayNoticeShown=true; tray.ShowBalloonTip(2500,"Поток работает в фоне","Откройте окно через значок рядом с часами. Для полного выхода используйте меню значка.",ToolTipIcon.Info); }
        }
        /// <summary>
        /// Callable from any thread: off the UI thread it re-queues itself through BeginInvoke. It
        /// also returns early if the form is disposed.
        /// </summary>
        public void RestoreFromTray() {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(RestoreFromTray)); return; }
            // With no account held, the login gate replaces the restore. Clearing hideRequested
            // marks the window as intentionally shown.
            if (!preview && authentication == null) { ShowLoginGate(); return; }
            hideRequested=false; ShowInTaskbar=true; Show(); WindowState=FormWindowState.Normal; Activate(); BringToFront();
        }
        /// <summary>
        /// Shows a modal AccountForm while the main window is hidden. If the form is already open,
        /// it is brought forward instead of opening a second one, which covers restore requests
        /// made while the gate is up.
        /// </summary>
        void ShowLoginGate() {
            if (preview || IsDisposed) return;
            if (loginDialog != null) { loginDialog.Show(); loginDialog.WindowState=FormWindowState.Normal; loginDialog.Activate(); loginDialog.BringToFront(); return; }
            if (Environment.OSVersion.Platform==PlatformID.Unix) ShowInTaskbar=false; Hide(); ShowInTaskbar=false;
            // On OK, the returned account and profile replace the current ones. Cached access info
            // and the profile read error are reset so they are loaded again for the new account.
            using (AccountForm auth=new AccountForm(profile,false,CanChangeLocalProfile,true,null,StopOwnedForAccount,SignOutAccount,false)) {
                loginDialog=auth;
                try {
                    if (auth.ShowDialog(this)==DialogResult.OK) {
                        authentication=auth.Authentication; profile=auth.Profile; accessInfo=null; profileReadFailed=false;
                    }
                    // An incomplete logout sets closeApproved before Close, so the window closes
                    // instead of staying on the gate.
                    if (auth.LogoutIncomplete) { closeApproved=true; Close(); return; }
                } finally { loginDialog=null; }
            }
            // If the dialog was cancelled and no account is held, the main window stays hidden. On
            // success the account pages are reset and auto enrollment may run again.
            // AfterFirstShowAsync is queued through BeginInvoke so it runs after this handler
            // returns.
            if (authentication != null) {
                ResetAccountPages();
                autoEnrollmentAttempted=false;
                RestoreFromTray();
                BeginInvoke(new Action(async()=>await AfterFirstShowAsync()));
            }
        }
        /// <summary>
        /// Example: YouTube mode off and TUN unchecked gives the "system proxy" title and the
        /// proxy-only notes. Turning TUN on switches to the full-internet title and the
        /// disconnect-first note.
        /// </summary>
        void UpdateModes() {
            fullMode.Selected=!youtubeSelected; youtubeMode.Selected=youtubeSelected;
            fullMode.Text=tun.Checked ? "Весь интернет" : "Системный прокси";
            fullMode.SecondaryText=tun.Checked ? "Российские сайты напрямую" : "Браузер и приложения с поддержкой прокси";
            modeNote.Text=youtubeSelected ? "YouTube работает в браузере с настройками прокси Windows. TUN для этого режима не нужен." : tun.Checked ? "Для смены режима или TUN сначала отключите текущее подключение." : "Без TUN: только браузер и приложения с поддержкой прокси Windows. Остальные приложения идут напрямую.";
            tunNote.Text=youtubeSelected ? "Режим YouTube работает без TUN" : tun.Checked ? "Все приложения · системный туннель Windows" : "Браузер и приложения с поддержкой прокси";
            filterNote.Text=youtubeSelected ? "Фильтр DNS не применяется к режиму YouTube" : tun.Checked ? "Полный VPN · не скрывает рекламу YouTube" : "Прокси · фильтр по доменам, не по IP-адресам";
            bool activeConnection=!preview && HasConnection();
            // The ad filter is enabled only outside YouTube mode, with no operation busy or
            // polling and no active connection. These are the same conditions its handler
            // enforces.
            tun.Enabled=DesktopConnectionPolicy.CanChangeTun(youtubeSelected,busy,polling,activeConnection,false);
            ads.Enabled=!youtubeSelected && !busy && !polling && !activeConnection;
            bool conflict=!preview && !youtubeSelected && tun.Checked && VpnDiagnostics.HasLocalProxyConflict();
            modeNote.ForeColor=conflict ? Color.FromArgb(235,193,119) : Muted;
            if (conflict) modeNote.Text="В Windows включён прокси другой программы. Для проверки полного VPN отключите системный прокси в этой программе.";
        }
        /// <summary>
        /// A connection counts from any of four inputs passed to the policy: a YouTube session, a
        /// system proxy or proxy cancellation source, the engine's full mode, or the engine status.
        /// </summary>
        bool HasConnection() { return DesktopConnectionPolicy.RequiresDisconnect(youtube != null, systemProxy != null || proxyCancellation != null, Engine.FullActive, Engine.Status()); }
    }
}
