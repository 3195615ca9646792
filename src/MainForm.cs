using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Quaratra
{
  public sealed partial class MainForm : Form
  {
#if STALE_COPY
    readonly Panel connectionPage, accountPage, settingsPage, supportPage;
    readonly System.Collections.Generic.Dictionary<string, NeonButton> navigation =
      new System.Collections.Generic.Dictionary<string, NeonButton>();
#endif
    AccountForm embeddedAccount;
    SupportForm embeddedSupport;
    bool navigating, autoEnrollmentAttempted;
#if STALE_COPY
    string currentSection = "";
#endif
    string autoEnrollmentNote;
#if STALE_COPY
    readonly Label status, detail, profileLabel, modeNote, accountTitle, accountNote,
      updateTitle, updateNote;
    readonly PowerButton connect;
    readonly NeonButton setup, updateButton;
    readonly ModeButton fullMode, youtubeMode;
    readonly ToggleSwitch startup, ads, tun;
    readonly Label tunNote, filterNote;
    readonly Font normalStatusFont, proxyStatusFont;
#endif
    bool adsChanging, tunChanging;
#if STALE_COPY
    readonly System.Windows.Forms.Timer timer;
#endif
    NetworkWakeMonitor networkWake;
#if STALE_COPY
    readonly CancellationTokenSource lifetime;
    readonly System.Collections.Generic.HashSet<string> notifiedUpdateVersions;
#endif
    NotifyIcon tray;
    ToolStripMenuItem trayDisconnect;
    DeviceProfile profile;
    YouTubeProxy youtube;
    SystemProxySession systemProxy;
    CancellationTokenSource proxyCancellation;
    int proxyRevision;
    string systemProxyNotice;
    AuthenticatedAccount authentication;
    AccountForm loginDialog;
    bool profileReadFailed;
    DeviceAccessInfo accessInfo;
    bool accessInfoBusy;
#if STALE_COPY
    string accessInfoNote;
    DateTime nextInfoCheck;
#endif
    UpdateRelease updateRelease;
    PreparedUpdate preparedUpdate;
    bool youtubeSelected, busy, polling, closeApproved, startupChanging, updateBusy,
      hideRequested, trayNoticeShown;
#if STALE_COPY
    DateTime nextAccessCheck, nextUpdateCheck;
#endif
    readonly bool autoConnect;
    readonly bool preview;

    public bool SignedOut { get; private set; }

    void ConfigureNavigation(Panel sidebar, NeonButton home, NeonButton support,
      RoundedCard updates, RoundedCard preferences)
    {
      connectionPage.Name = "connectionPage";
      accountPage.Name = "accountPage";
      settingsPage.Name = "settingsPage";
      supportPage.Name = "supportPage";
      // Everything already on the form at x >= 196 is taken as connection-page content; this
      // snapshot must be taken before the page panels are added, or the panels themselves would be
      // captured and moved into connectionPage.
      Control[] connectionControls = Controls.Cast<Control>()
        .Where(c => c.Left >= 196).ToArray();
      foreach (Panel page in new[] { connectionPage, accountPage, settingsPage, supportPage })
      {
        page.SetBounds(196, 39, 764, 684);
        page.BackColor = Background;
        Controls.Add(page);
        page.Visible = false;
      }
      foreach (Control item in connectionControls)
      {
        // Children keep form coordinates until here; shifting by the page origin (196, 39) keeps
        // each one at the same place on screen once it is inside connectionPage.
        item.Left -= 196;
        item.Top -= 39;
        connectionPage.Controls.Add(item);
      }
      settingsPage.Controls.Add(Label("Настройки", 28, 25, 700, 45, 27f,
        Color.White, FontStyle.Bold));
      settingsPage.Controls.Add(Label(
        "Подключение, запуск и новые версии Потока.", 30, 77, 700, 30, 10f, Muted));
      settingsPage.Controls.Add(Label("ПОДКЛЮЧЕНИЕ И ЗАПУСК", 30, 126, 700, 25,
        9f, Muted, FontStyle.Bold));
      preferences.Location = new Point(24, 164);
      settingsPage.Controls.Add(preferences);
      settingsPage.Controls.Add(Label("ОБНОВЛЕНИЯ", 30, 298, 700, 25, 9f, Muted, FontStyle.Bold));
      updates.SetBounds(24, 337, 716, 127);
      settingsPage.Controls.Add(updates);
      updateTitle.SetBounds(20, 17, 395, 25);
      updateNote.SetBounds(20, 53, 393, 55);
      updateButton.SetBounds(436, 38, 256, 47);
      settingsPage.Controls.Add(Label("АККАУНТ", 30, 498, 700, 25, 9f, Muted, FontStyle.Bold));
      NeonButton profileSettings = new NeonButton { Text = "Данные аккаунта и выход",
        Location = new Point(24, 536), Size = new Size(716, 48),
        Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
      profileSettings.Click += async (s, e) => await NavigateSection("profile");
      settingsPage.Controls.Add(profileSettings);
      settingsPage.Controls.Add(SupportContact.Link(30, 610, 700));
      RoundedCard help = new RoundedCard { Location = new Point(476, 294), Size = new Size(264, 104) };
      help.Controls.Add(Label("НУЖНА ПОМОЩЬ?", 18, 14, 228, 22, 9f, Muted, FontStyle.Bold));
      NeonButton contact = new NeonButton { Text = "Написать в поддержку",
        Location = new Point(16, 50), Size = new Size(232, 37), Font = new Font("Segoe UI", 9f) };
      contact.Click += async (s, e) => await NavigateSection("support");
      help.Controls.Add(contact);
      connectionPage.Controls.Add(help);
      RoundedCard linked = new RoundedCard { Location = new Point(24, 569), Size = new Size(716, 79) };
      linked.Controls.Add(Label("Ваш доступ всегда под рукой", 18, 11,
        680, 24, 11f, Color.White, FontStyle.Bold));
      linked.Controls.Add(Label(
        "Срок и устройства — в «Подписке». Автозапуск и TUN — в «Настройках».",
        18, 41, 680, 26, 9f, Muted));
      connectionPage.Controls.Add(linked);
      // Sidebar labels from y 289 down would sit under the buttons placed below, so they are
      // hidden rather than removed.
      foreach (Control item in sidebar.Controls.Cast<Control>().ToArray())
        if (item is Label && item.Top >= 289) item.Visible = false;
      home.SetBounds(18, 135, 159, 43);
      setup.SetBounds(18, 188, 159, 43);
      setup.Text = "Подписка";
      support.SetBounds(18, 294, 159, 43);
      // Keys here must match the section strings NavigateSection compares against; Dictionary.Add
      // throws on a duplicate key, so each key may be registered only once.
      navigation.Add("connection", home);
      navigation.Add("subscription", setup);
      navigation.Add("support", support);
      AddNavigation(sidebar, "devices", "Устройства", 241);
      AddNavigation(sidebar, "settings", "Настройки", 347);
      sidebar.Controls.Add(Label("ПОТОК РЯДОМ", 25, 481, 160, 22, 8f, Muted, FontStyle.Bold));
      sidebar.Controls.Add(Label("При закрытии окна\nVPN остаётся в трее.",
        25, 514, 155, 50, 9f, Muted));
      connectionPage.Visible = true;
      connectionPage.BringToFront();
    }

    void AddNavigation(Panel sidebar, string key, string text, int top)
    {
      NeonButton button = new NeonButton { Text = text, Location = new Point(18, top),
        Size = new Size(159, 43), Font = new Font("Segoe UI", 10f) };
      button.Click += async (s, e) => await NavigateSection(key);
      sidebar.Controls.Add(button);
      navigation.Add(key, button);
    }

    void HighlightSection(string section)
    {
      currentSection = section; foreach (var item in navigation)
      {
        item.Value.Primary = item.Key == section; item.Value.Invalidate(); }
    }

    void RevealPage(Panel page, string section)
    {
      foreach (Panel item in new[] { connectionPage, accountPage, settingsPage, supportPage })
        item.Visible = item == page;
      page.BringToFront();
      HighlightSection(section);
      AcceptButton = section == "connection" ? connect : null;
    }

    internal string CurrentSection { get { return currentSection; } }
    internal AccountForm EmbeddedAccount { get { return embeddedAccount; } }
    internal Task PreviewSection(string section)
    {
      if (!preview) throw new InvalidOperationException();
      return NavigateSection(section);
    }

    void ResetAccountPages()
    {
      if (embeddedAccount != null) { embeddedAccount.Dispose(); embeddedAccount = null; }
      if (embeddedSupport != null) { embeddedSupport.Dispose(); embeddedSupport = null; }
      RevealPage(connectionPage, "connection");
    }

    void InvalidateAccountPage()
    {
      if (embeddedAccount == null) return;
      if (embeddedAccount.IsBusy)
        throw new InvalidOperationException("Обновление аккаунта ещё не завершено.");
      embeddedAccount.Dispose();
      embeddedAccount = null;
    }

#if STALE_COPY
    async Task NavigateSection(string section)
    {
      // A single guard blocks navigation during any connect, poll, update, wake handling or
      // earlier navigation, so pages are never swapped while one of those is running; previews
      // never navigate through this path.
      if (navigating || busy || polling || updateBusy || networkWake != null || preview)
        return;
      try
      {
        navigating = true;
        // Close and minimize stay disabled while an embedded page awaits, and the finally block
        // restores them only when no other busy flag remains.
        close.Enabled = minimize.Enabled = false;
        // The previous embedded page is always disposed first, so at most one AccountForm or
        // SupportForm is ever hosted.
        InvalidateAccountPage();
        ResetAccountPages();
        if (section == "devices" || section == "subscription" || section == "account")
        {
          // Throws if the account page is still working, which aborts navigation before a second
          // AccountForm is created; the finally block still clears the navigating flag.
          InvalidateAccountPage();
          embeddedAccount = new AccountForm(tunnels, connection, client,
            AccountForm.Portal.Interactive) { TopLevel = false,
              FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill,
              ShowBackButton = section != "account" };
          // The standalone account view has no back button, so its close action closes the window;
          // the subscription and devices views return to the connection page instead.
          embeddedAccount.CloseCurrentSurface = section == "account"
            ? (Action)(() => close.PerformClick()) : ResetAccountPages;
          accountPage.Controls.Add(embeddedAccount);
          RevealPage(accountPage, section);
          // Both "subscription" and "account" open the overview; only "devices" opens the device
          // list.
          await embeddedAccount.Rebuild(section == "devices" ? "devices" : "overview", cancel.Token);
          AccountPageChanged();
          return;
        }
        if (section == "support")
        {
          embeddedSupport = new SupportForm(tunnels, client)
          { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill };
          embeddedSupport.SetAccess(authentication, Account);
          // Closing the support form returns to the connection page and disposes it.
          embeddedSupport.Closed += (s, e) => ResetAccountPages();
          supportPage.Controls.Add(embeddedSupport);
          RevealPage(supportPage, "support");
          embeddedSupport.RefreshInfo();
          return;
        }
        if (section == "settings")
        {
          RevealPage(settingsPage, "settings");
          return;
        }
        RevealPage(connectionPage, "connection");
        Activate(); await RefreshAccessInfo();
      }
      finally
      {
        navigating = false;
        close.Enabled = minimize.Enabled = !busy && !polling && !updateBusy;
      }
    }
#endif

    void AccountPageChanged()
    {
      // Results are read only once the account form has finished, so no half-updated
      // authentication or profile is copied.
      if (IsDisposed || embeddedAccount == null || embeddedAccount.IsBusy || preview) return;
      authentication = embeddedAccount.Authentication;
      if (embeddedAccount.ProfileChanged)
      {
        // A changed profile invalidates the cached access info and any earlier read failure;
        // AcceptProfileChanges clears the flag so the same change is not applied twice.
        profile = embeddedAccount.Profile; profileReadFailed = false; accessInfo = null;
        embeddedAccount.AcceptProfileChanges();
      }
      // DateTime.MinValue forces the next timer tick to refresh access info immediately.
      nextInfoCheck = DateTime.MinValue;
      RenderAccessInfo();
      // Close runs through BeginInvoke so the form is not closed from inside this handler;
      // closeApproved lets the closing logic skip its own prompt.
      if (SignedOut) { closeApproved = true; BeginInvoke(new Action(Close)); return; }
      // A finished sign-out without a pending logout shows the login gate; an incomplete logout
      // leaves the page open so it can be retried.
      if (authentication == null && !embeddedAccount.LogoutIncomplete)
        BeginInvoke(new Action(ShowLoginGate));
    }

    internal static bool NeedsAutomaticEnrollment(AuthenticatedAccount account,
      DeviceProfile profile)
    {
      // Enrollment applies only to a signed-in account with no device profile yet.
      if (account == null || profile != null) return false;
      var subscription = AccountApi.Map(account.Summary, "subscription");
      // Enrolls only while the subscription is active and used devices are below the limit;
      // maxDevices is read with a floor of 1, so a 0 or missing value still allows one device, for
      // example 0 used of 1 gives true.
      return subscription != null && AccountApi.Flag(subscription, "active") &&
        AccountFeatures.Number(subscription, "usedDevices", 0, 100) <
        AccountFeatures.Number(subscription, "maxDevices", 1, 100);
    }

#if STALE_COPY
    async Task EnrollAfterLogin()
    {
      // Enrollment is tried at most once per window, whether it succeeds or fails, so a failed
      // attempt is not repeated on every sign-in refresh.
      if (preview || autoEnrollmentAttempted)
        return;
      if (!NeedsAutomaticEnrollment(authentication, profile)) return;
      // The flag is set before the network call so that a second caller during the await does not
      // enroll again.
      autoEnrollmentAttempted = true;
      try
      {
        // The note label is captured before the await because embeddedAccount may be replaced or
        // disposed while enrollment runs.
        Label note = null; if (embeddedAccount != null) note = embeddedAccount.Note;
        profile = await tunnels.Enroll(authentication.Bearer, authentication.AccountId,
          Environment.MachineName, lifetime.Token);
        autoEnrollmentNote = "";
        profileLabel.Text = "Устройство добавлено в Потоке";
        if (note != null) { note.Text = "Устройство добавлено автоматически."; note.ForeColor = Mint; }
        accessInfo = await FetchAccountInfo(lifetime.Token);
        nextInfoCheck = NextDeviceInfoCheck();
        RenderAccessInfo();
      }
      catch (OperationCanceledException) { throw; }
      catch (TunnelException ex)
      {
        // Tunnel errors are shown to the user and logged but not rethrown, leaving the window
        // usable without a profile.
        autoEnrollmentNote = UserMessage.Text(ex.Message);
        if (embeddedAccount != null) embeddedAccount.Note.Text = autoEnrollmentNote;
        connection.NoteError("Устройство", ex, "подключения устройства", lifetime.Token);
      }
    }
#endif

    internal void PreviewSubscription()
    {
      if (!preview) return;
      // Preview-only sample data: one of three devices in use, two remaining.
      profile = new DeviceProfile { ExpiresAt = "2026-12-20T12:00:00Z" };
      accessInfo = new DeviceAccessInfo { active = true, expiresAt = profile.ExpiresAt,
        maxDevices = 3, usedDevices = 1, remainingDevices = 2, accountLinked = true };
      profileLabel.Text = "Устройство добавлено в Поток";
      RenderAccessInfo();
    }

    internal void PreviewSystemProxyMode(bool connected = false)
    {
      if (!preview) return;
      youtubeSelected = false;
      tun.Checked = false;
      UpdateModes();
      if (connected)
      {
        status.Font = proxyStatusFont;
        status.Text = "Системный прокси подключён";
        status.ForeColor = Mint;
        detail.Text = "Браузер и приложения с поддержкой прокси Windows.\n" +
          "Российские сайты напрямую, остальное через прокси.";
        connect.Connected = true;
        connect.Text = "Отключить";
        // In the preview connected state, mode and option controls are disabled just as they would
        // be during a real connection.
        tun.Enabled = ads.Enabled = fullMode.Enabled = youtubeMode.Enabled = false;
      }
    }
  }
}
