using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Media;
using Microsoft.Win32;

namespace Quaratra
{
    public sealed partial class AccountForm : Form
    {
        readonly Panel content = new Panel();
        readonly Label message = new Label();
        internal event Action StateChanged;
        readonly Label pageTitle = new Label();
        readonly Label pageNote = new Label();
        readonly bool embedded;
        internal event Action<string> SectionChanged;
        internal event Action<string> NavigateRequested;
        internal Func<Task> NavigationLoader;
        DateTime navigationLoadedAt = DateTime.MinValue;
        string requestedSection = "subscription";
        internal bool IsBusy { get { return busy; } } readonly CancellationTokenSource navigationLifetime = new CancellationTokenSource();
        internal bool NavigationRefreshing { get; private set; } readonly List<Control> actions = new List<Control>();
        int ContentWidth { get { return embedded ? 680 : 440; } }
        TextBox email, password, otp; AccountSession session;
        IDictionary<string, object> summary;
        bool busy, signup, registrationEnabled; string challenge, verifyPassword; DeviceProfile current; IDictionary<string, object> config;
        readonly Func<bool> profileWritable;
        readonly bool loginOnly, preview;
        readonly Func<Task> stopOwnedVpn;
        readonly Func<AccountSession, DeviceProfile, bool, Task> signOut;
        Func<Task> pendingSignOut;
        bool recoveringLogout;
        public AuthenticatedAccount Authentication { get; private set; }
        public DeviceProfile Profile { get; private set; }
        public bool ProfileChanged { get; private set; }
        internal void AcceptProfileChanges() { ProfileChanged = false; }
        public bool LogoutIncomplete { get { return pendingSignOut != null; } }
        internal void PreviewPage(string page)
        {
            if (page == "reset")
            {
                ShowPasswordReset();
                email.Text = "you@example.com";
                message.Text = "Укажите почту вашего аккаунта.";
                return;
            }
            if (page == "reset-code")
            {
                ShowResetCode("you@example.com");
                message.Text = "Если аккаунт с этой почтой существует, мы отправим код для восстановления пароля.";
                return;
            }
            session = new AccountSession { Email = "you@example.com", UserId = "preview", Token = new string('0', 64) };
            summary = new JavaScriptSerializer().DeserializeObject("{\"subscription\":{\"active\":true,\"expiresAt\":\"2026-12-20T12:00:00Z\",\"maxDevices\":3,\"usedDevices\":1},\"devices\":[{\"id\":\"preview-device\",\"name\":\"Мой компьютер\",\"platform\":\"windows\",\"createdAt\":\"2026-11-15T00:00:00Z\",\"revoked\":false}],\"orders\":[]}") as IDictionary<string, object>;
            config = new JavaScriptSerializer().DeserializeObject("{\"payments\":{\"enabled\":false,\"provider\":\"freekassa\"},\"plans\":[{\"id\":\"11111111-1111-4111-8111-111111111111\",\"name\":\"1 месяц\",\"months\":1,\"devices\":1,\"priceRub\":150,\"enabled\":true},{\"id\":\"22222222-2222-4222-8222-222222222222\",\"name\":\"1 месяц\",\"months\":1,\"devices\":3,\"priceRub\":250,\"enabled\":true}]}") as IDictionary<string, object>;
            if (page == "plans") ShowPlans(); else if (page == "devices") ShowDevices(); else if (page == "profile") ShowProfileSettings(); else ShowAccount();
            message.Text = "Предпросмотр · пример данных";
        }
        public AccountForm(DeviceProfile profile, bool previewOnly = false, Func<bool> canChangeProfile = null, bool requireLogin = false, AuthenticatedAccount authenticated = null, Func<Task> stopVpn = null, Func<AccountSession, DeviceProfile, bool, Task> logout = null, bool embed = false)
        {
            embedded = embed; stopOwnedVpn = stopVpn; signOut = logout;
            Authentication = authenticated;
            profileWritable = canChangeProfile ?? CanChangeProfileNow;
            loginOnly = requireLogin; preview = previewOnly; current = profile; Profile = profile;
            Text = loginOnly ? "Поток — вход" : "Поток — аккаунт"; ClientSize = new Size(520, 670); StartPosition = FormStartPosition.CenterScreen;
            if (embedded) { TopLevel = false; FormBorderStyle = FormBorderStyle.None; ClientSize = new Size(764, 684); BackColor = Theme.Background; ForeColor = Color.White; Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.None; session = authenticated == null ? null : authenticated.Session; summary = authenticated == null ? null : authenticated.Summary; }
            else Theme.Window(this, loginOnly ? "ПОТОК  /  ДОБРО ПОЖАЛОВАТЬ" : "ПОТОК  /  ЛИЧНЫЙ КАБИНЕТ", false);
            pageTitle.Text = loginOnly ? "Войдите в Поток" : "Ваш Поток";
            pageTitle.SetBounds(28, embedded ? 25 : 58, embedded ? 700 : 460, 45);
            pageTitle.Font = new Font("Segoe UI", embedded ? 25 : 27, FontStyle.Bold); pageTitle.ForeColor = Color.White; Controls.Add(pageTitle);
            pageNote.Text = loginOnly ? "Ваш аккаунт — на всех ваших устройствах." : "Аккаунт и доступ этого компьютера.";
            pageNote.SetBounds(30, embedded ? 77 : 111, embedded ? 700 : 460, 35);
            pageNote.Font = new Font("Segoe UI", 10); pageNote.ForeColor = Theme.Muted; Controls.Add(pageNote);
            content.SetBounds(28, embedded ? 126 : 154, embedded ? 708 : 464, embedded ? 485 : 424); content.BackColor = Theme.Background; content.AutoScroll = true; Controls.Add(content);
            message.SetBounds(30, embedded ? 630 : 610, embedded ? 700 : 460, 40); message.ForeColor = Theme.Muted; message.Font = new Font("Segoe UI", 9); Controls.Add(message);
            if (!embedded) Controls.Add(SupportContact.Link(30, 582, 460));
            if (embedded && summary != null) ShowSubscription(); else ShowLogin();
            // Closing is blocked while an action runs, so async continuations never touch a
            // disposed form.
            FormClosing += OnFormClosingBusy;
            resetTimer.Tick += OnResetControlsChanged;
            if (!previewOnly && !embedded) Shown += async (s, e) =>
            {
                // A login-only window that resumes a valid session closes at once without showing
                // login controls.
                await ResumeSession();
                if (loginOnly && Authentication != null) { Close(); return; }
                if (loginOnly) {
                    await LoadConfig();
                    if (session == null) ShowLogin();
                    if (config != null) message.Text = "";
                }
                else await LoadConfig();
            };
        }
        void Heading(string section, string title, string note)
        {
            if (!embedded) return;
            pageTitle.Text = title;
            pageNote.Text = note;
            if (Visible && SectionChanged != null) SectionChanged(section);
        }
        void RenderSection(string section)
        {
            content.SuspendLayout();
            try { if (section == "devices") ShowDevices(); else if (section == "profile") ShowProfileSettings(); else ShowAccount(); }
            finally { content.ResumeLayout(true); }
            // Newly built controls are disabled again while an action is still running, since Run
            // re-enables only the list it had.
            if (busy) foreach (Control candidate in actions) candidate.Enabled = false;
        }
        async Task LoadNavigation()
        {
            NavigationRefreshing = true;
            // Subscribers are notified before and after loading so they can show the refresh
            // state. The section is drawn from cached data first, then redrawn with the loaded
            // data.
            StateChanged?.Invoke();
            if (!navigationLifetime.IsCancellationRequested)
                RenderSection(requestedSection);
            bool loaded = NavigationLoader != null;
            if (loaded) { loaded = false; await Run(async () => { await NavigationLoader(); loaded = true; }); }
            NavigationRefreshing = false;
            if (loaded)
            {
                navigationLoadedAt = DateTime.UtcNow;
                message.Text = "";
            }
            if (navigationLifetime.IsCancellationRequested)
                { StateChanged?.Invoke(); return; }
            if (loaded) RenderSection(requestedSection);
            else message.Text = preview ? "Предпросмотр" : message.Text;
            StateChanged?.Invoke();
        }
        internal async Task OpenSection(string section)
        {
            requestedSection = section ?? "subscription";
            // Cached navigation is reused for 30 seconds when embedded and 15 seconds otherwise.
            // Within that window only the section is redrawn.
            if (navigationLoadedAt != DateTime.MinValue &&
                DateTime.UtcNow - navigationLoadedAt < new TimeSpan(0, 0, embedded ? 30 : 15))
                { RenderSection(requestedSection); return; }
            try { await LoadNavigation(); }
            catch { NavigationRefreshing = false; message.Text = preview ? "Предпросмотр" : message.Text; StateChanged?.Invoke(); }
        }
        void ShowPendingLogout()
        {
            Reset(); Label("ЗАВЕРШИТЕ ВЫХОД", 0);
            Label("Вход закрыт, пока Поток не отключит VPN и не удалит данные этого компьютера. Подтвердите запрос Windows, если он появится.", 42, 100);
            Button("Повторить выход и очистку", 165, true, async () => { await FinishSignOut(); });
            Label("Можно закрыть приложение. При следующем запуске сначала потребуется завершить очистку.", 232, 75);
        }
        /// <summary>
        /// Runs the stored sign-out step once more. The window closes only if that step completes
        /// without throwing. If it fails, the pending work is kept, so LogoutIncomplete stays true
        /// and the cleanup page is shown again.
        /// </summary>
        async Task FinishSignOut()
        {
            if (pendingSignOut == null) return;
            // The delegate is copied before Run so the lambda keeps the same work, even if
            // pendingSignOut is reassigned while it awaits.
            Func<Task> work = pendingSignOut;
            bool finished = false;
            // Run catches every exception and shows it as a message, so "finished" is the only way
            // to know the work actually completed.
            await Run(async () => { await work(); finished = true; });
            if (finished)
            {
                pendingSignOut = null;
                ClearSensitiveFields(); Authentication = null;
                Close(); return;
            }
            ShowPendingLogout();
            message.Text = "Вход закрыт, пока Поток не завершит очистку этого компьютера.";
        }
        async Task LoadConfig()
        {
            bool loaded = false;
            Func<Task> fetch = async () => { config = loginOnly ? await Api.PublicConfig() : await Api.Config(session); loaded = true; };
            await (busy ? fetch() : Run(fetch));
            if (!loaded)
                return;
            registrationEnabled = true;
            if (loginOnly) AcceptButton = null;
        }
        /// <summary>
        /// Resumes the saved session the way --background does: a session the server accepts is
        /// bound and completes the login; an expired one is cleared by Run and the login page stays.
        /// </summary>
        async Task ResumeSession()
        {
            await Run(async () =>
            {
                session = AccountStore.Load();
                if (session == null) return;
                await ApplySummary(await AuthenticatedAccount.Refresh(session));
                completedResult = DialogResult.OK;
            });
            if (Authentication == null) session = null;
        }
#if STALE_COPY
        async Task ResumeSession()
        {
            // Login-only start order: first finish any logout left by the older session store,
            // then load the vault. If the old logout fails, nothing is loaded, so a stale legacy
            // session is never resumed next to a new one.
            if (loginOnly)
            {
                string legacy = new AccountSessionStore().Load();
                if (legacy != null)
                    {
                        try { await Api.LogoutOwned(legacy); AccountMigration.CommitLegacyLogout(); }
                        catch { return; }
                    }
                // A vault that cannot be read is handled as a broken session: it is discarded and
                // recovery is armed, instead of showing the login page over it.
                try { session = new AccountSessionVault().Load(); } catch (IOException) { await RecoverBrokenLoginSession(); return; }
                catch (AccountMigrationRestartException) { Close(); return; }
                if (session == null) return;
                ShowResume();
            }
            else
            try { session = new AccountSessionVault().Load(); } catch (IOException) { return; }
            catch (AccountMigrationRestartException) { Close(); return; }
            if (session == null) return;
            try
            {
                var loaded = await Api.Me(session);
                string loadError;
                var profiles = new AccountProfileStore().Load(out loadError);
                // If the local profile store failed to load, the server summary is used as it is
                // and current is left alone, so a broken local file cannot replace the profile in
                // use. The load error is then shown to the user.
                if (loadError != null) summary = loaded;
                else summary = SessionBinding.AdoptSessionMetrics(loaded, profiles);
                // The session only counts as valid when the server reports an active device
                // object. Anything else is turned into an InvalidDataException so its text appears
                // in the message line.
                if (!summary.TryGetValue("device", out object device) || !(device is IDictionary<string, object>))
                    throw new InvalidDataException("На сервере нет активного устройства.");
                Profile = AccountProfileStore.Project((IDictionary<string, object>)device);
                if (loadError == null) current = Profile;
                Authentication = new AuthenticatedAccount(session, summary);
                message.Text = loadError != null ? loadError : "";
                // Controls are rebuilt only once the form is visible. When the session is resumed
                // before Shown, the caller reads Authentication instead.
                if (Visible && embedded) ShowSubscription(); else if (Visible) ShowAccount();
            }
            catch (InvalidDataException ex) { message.Text = ex.Message; }
            catch (ApiException ex)
            {
                // The error checks run in order, and only the first one that matches applies. An
                // expired or removed session wipes the stored credentials, network and server
                // errors keep them so the check can be retried, and a conflicting binding wipes
                // them as well.
                if (ex.Code == "session_expired" && loginOnly)
                {
                    await RecoverBrokenLoginSession();
                    message.Text = "Вход устарел. Войдите снова.";
                    return;
                }
                if (loginOnly && ex.Code == "device_removed")
                {
                    // Both stores are deleted. The vault delete may throw IOException, which is
                    // ignored so the in-memory state is still cleared.
                    new AccountSessionStore().Delete();
                    try { new AccountSessionVault().Delete(); } catch (IOException) { }
                    session = null; summary = null; Authentication = null;
                    message.Text = ex.Message + " Войдите снова или обратитесь в поддержку.";
                    return;
                }
                if (loginOnly && ex.Kind == ApiKind.NetworkTimeout)
                { message.Text = "Сервер отвечает слишком медленно."; return; }
                if (loginOnly && ex.Kind == ApiKind.Network)
                { message.Text = "Не удалось связаться с сервером. Проверьте интернет и повторите проверку."; return; }
                if (loginOnly && (ex.Kind == ApiKind.Server || ex.Kind == ApiKind.Protocol))
                { message.Text = "Сервис временно недоступен. Повторите проверку через минуту."; return; }
                if (loginOnly && SessionBinding.Conflicting(ex))
                {
                    new AccountSessionStore().Delete();
                    try { new AccountSessionVault().Delete(); } catch (IOException) { }
                    session = null; summary = null; Authentication = null;
                    message.Text = ex.Message;
                    return;
                }
                if (!preview) message.Text = preview ? "Предпросмотр" : "Не удалось проверить вход. Подтвердите на сайте.";
            }
        }
        /// <summary>
        /// session.Token is read after the saved session has been discarded, so this uses the copy
        /// already in memory. When session is null, the resulting exception is swallowed like any
        /// other logout failure.
        /// </summary>
        async Task RecoverBrokenLoginSession()
        {
            SessionBinding.DiscardSavedSession();
            try { await Api.LogoutOwned(session.Token); AccountMigration.CommitLegacyLogout(); }
            catch { }
            // Recovery is armed whether or not the server logout succeeded.
            AccountSupervisor.ArmRecovery();
            session = null; summary = null; Authentication = null;
        }
        void ShowResume()
        {
            Reset(); Label("ПРОВЕРЯЕМ ВАШ АККАУНТ", 0);
            Label(session.Email, 40, 35);
            Label("Перед открытием VPN подтвердим сессию на сервере. При проблеме с интернетом повторите проверку.", 91, 75);
            // A successful re-check closes the login window. Authentication is the result the
            // caller reads.
            Button("Повторить проверку", 192, true, async () => { await ResumeSession(); if (Authentication != null) Close(); });
            Button("Войти в другой аккаунт", 250, false, () => { Authentication = null; session = null; summary = null; signup = false; ShowLogin(); message.Text = "После входа этот ПК будет использовать подписку выбранного аккаунта."; });
            RecoveryAction();
        }
#endif
        void RecoveryAction()
        {
            // The disconnect button is offered only in real login-only windows, and only when a
            // saved VPN connection can be disconnected.
            if (!loginOnly || preview || !SavedVpnDisconnect.Available) return;
            var button = new NeonButton { Text = "Отключить сохранённый VPN", Location = new Point(0, 301), Size = new Size(440, 29), Font = new Font("Segoe UI", 9) };
            MainForm.StyleButton(button, false);
            content.Controls.Add(button); actions.Add(button); Extent(330);
#if STALE_COPY
            button.Click += async (s, e) =>
            {
                bool done = false;
                // Disconnect runs on a worker thread so the UI stays responsive. "done" is set
                // only if it did not throw, because Run reports any exception itself.
                await Run(async () => { await Task.Run(() => SavedVpnDisconnect.Disconnect()); done = true; });
                if (done)
                    message.Text = "Ошибки отключения нет.";
            };
#else
            button.Click += ConsumeSavedPasswordVpn(button);
#endif
        }
        void ClearSensitiveFields()
        {
            if (password != null && !password.IsDisposed) password.Clear();
            if (otp != null && !otp.IsDisposed) otp.Clear();
        }
        /// <summary>
        /// Reset clears password and code fields before disposing the old controls. It disposes
        /// every child rather than only removing it, stops the reset countdown, and collapses the
        /// scroll extent so the next page measures from zero.
        /// </summary>
        void Reset() { resetTimer.Stop(); resetConfirmPage = false; resetResend = resetSubmit = null; resetExpiry = null; ClearSensitiveFields(); AcceptButton = null; foreach (Control child in content.Controls.Cast<Control>().ToArray()) child.Dispose(); content.Controls.Clear(); actions.Clear(); content.AutoScrollPosition = Point.Empty; content.AutoScrollMinSize = Size.Empty; }
        /// <summary>
        /// Cancelling navigationLifetime makes any LoadNavigation still awaiting skip rendering
        /// into disposed controls.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { navigationLifetime.Cancel(); passwordReset.Dispose(); resetTimer.Dispose(); ClearSensitiveFields(); } base.Dispose(disposing); }
        /// <summary>
        /// The scroll extent only grows while a page is built: each control raises it to its bottom
        /// plus 8 pixels. For example, a button at 369 that is 45 high gives at least 422.
        /// </summary>
        void Extent(int bottom) { content.AutoScrollMinSize = new Size(0, Math.Max(content.AutoScrollMinSize.Height, bottom + 8)); }
        void RequireProfileChange()
        {
            // Both checks must pass: the profile policy allows the change, and the engine confirms
            // it is disconnected.
            if (!profileWritable()) throw new InvalidOperationException("Сначала отключите VPN, чтобы изменить доступ этого компьютера.");
            Engine.RequireDisconnected();
        }
        Label Label(string text, int y, int height = 25)
        {
            var label = MainForm.Label(text, 0, y, ContentWidth, height, 10, Theme.Muted);
            content.Controls.Add(label); Extent(y + height); return label;
        }
        TextBox Field(string name, int y, bool hidden = false)
        {
            Label(name, y);
            // Hidden fields (passwords) are capped at 128 characters. Visible fields are capped at
            // 254, the usual maximum length of an email address.
            var box = new TextBox { Location = new Point(0, y + 29), Size = new Size(440, 34), Font = new Font("Segoe UI", 13), ForeColor = Color.White, BackColor = Theme.Surface, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = hidden, AccessibleName = name, MaxLength = hidden ? 128 : 254 };
            content.Controls.Add(box); actions.Add(box); Extent(y + 63); return box;
        }
        NeonButton Button(string text, int y, bool primary, Action click)
        {
            var button = new NeonButton { Text = text, Location = new Point(0, y), Size = new Size(ContentWidth, 45), Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            MainForm.StyleButton(button, primary);
            button.Click += (s, e) => click();
            content.Controls.Add(button); actions.Add(button); Extent(y + 45); return button;
        }
        ComboBox Choice(int y)
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(0, y), Size = new Size(ContentWidth, 34), Font = new Font("Segoe UI", 12), ForeColor = Color.White, BackColor = Theme.Surface,
                FlatStyle = FlatStyle.Flat, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 29 };
            box.DrawItem += (sender, e) =>
            {
                using (var background = new SolidBrush(Theme.Surface)) e.Graphics.FillRectangle(background, e.Bounds);
                if (e.Index < 0) return;
                object raw = box.Items[e.Index];
                // Integer items are shown as a month count, for example 3 becomes "3 мес.". Other
                // items use ToString.
                string option = raw is int ? raw + " мес." : raw.ToString();
                TextRenderer.DrawText(e.Graphics, option, box.Font,
                    new Rectangle(e.Bounds.X + 9, e.Bounds.Y, e.Bounds.Width - 14, e.Bounds.Height),
                    Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
            content.Controls.Add(box); actions.Add(box); Extent(y + 34); return box;
        }
#if STALE_COPY
        /// <summary>
        /// Only one action can run at a time. A second call while busy returns without doing
        /// anything. Every registered action control is disabled for the duration and re-enabled in
        /// finally, even after an error.
        /// </summary>
        async Task Run(Func<Task> action)
        {
            if (busy) return; if (!preview && PreviewBuild.Enabled) { message.Text = "Здесь показан образец. Наведите курсор на отмеченное действие…"; return; }
            busy = true; message.Text = "Подождите…"; foreach (Control c in actions) c.Enabled = false;
            try { await action(); }
            catch (ApiException ex) { message.Text = ex.Code == "email_not_verified" ? "Сначала подтвердите почту кодом из письма." : ex.Kind == ApiKind.NetworkTimeout ? "Сервер отвечает слишком медленно. Проверьте интернет и повторите." : ex.Kind == ApiKind.Network ? "Не удалось связаться с сервером. Проверьте интернет и повторите." : ex.Kind == ApiKind.Protocol || ex.Kind == ApiKind.Server ? "Сервис временно недоступен. Повторите через минуту." : ex.Message; }
            catch (PaymentIncompleteException ex) { message.Text = ex.Message; }
            catch (AccountProvisioningException ex) { message.Text = ex.Message; }
            catch (OperationCanceledException ex) { message.Text = ex.Message; }
            catch (Exception ex) {
                message.Text = ex is PaymentCompletionException || ex is GeoPolicyException
                    ? ex.Message : "Не удалось выполнить действие. Проверьте интернет и повторите.";
            }
            finally { busy = false; foreach (Control c in actions) c.Enabled = true; if (resetConfirmPage) RefreshResetControls(); }
            return;
        }
#endif
        void ShowLogin()
        {
            passwordReset.Cancel();
            challenge = null; Reset();
            email = Field("ЭЛЕКТРОННАЯ ПОЧТА", 0);
            password = Field(signup ? "ПАРОЛЬ · ОТ 8 СИМВОЛОВ" : "ПАРОЛЬ", 82, true);
#if STALE_COPY
            // The password bytes are zeroed in finally, whether the request succeeds or throws.
            // Registering is ignored until the config has loaded and set registrationEnabled.
            var primary = Button(signup ? "Создать аккаунт" : "Войти", 170, true, async () => { if (signup && !registrationEnabled) return; await Run(async () => { clearSaved(); var parsed = Validation.Email(email.Text); byte[] raw = Hex.Read(password.Text); try { var result = signup ? await Api.Register(parsed, raw) : await Api.Login(parsed, raw); if (signup) { challenge = result["challenge"].ToString(); verifyPassword = password.Text; ShowVerify(); message.Text = "Код отправлен на почту."; } else await CompleteLogin(result); } finally { Array.Clear(raw, 0, raw.Length); } }); });
#else
            var primary = Button(signup ? "Создать аккаунт" : "Войти", 170, true, () => LoginClick(null, EventArgs.Empty));
#endif
            AcceptButton = primary;
            if (!signup)
            {
                // The typed address is carried over because ShowPasswordReset rebuilds the fields.
                var forgot = Button("Забыли пароль?", 226, false, () => { string typed = email.Text; ShowPasswordReset(); email.Text = typed; message.Text = "Восстановите доступ по почте вашего аккаунта."; });
                forgot.Height = 29; forgot.Font = new Font("Segoe UI", 9f);
            }
            Label("Один вход — чтобы видеть срок подписки,\nдобавлять устройства и продлевать доступ.", signup ? 242 : 263, signup ? 55 : 35);
            RecoveryAction();
            Label(signup ? "УЖЕ ЕСТЬ АККАУНТ?" : "ВПЕРВЫЕ В ПОТОКЕ?", 334);
            // Toggling signup rebuilds the whole page, so the password label, layout and bottom
            // link all match the new mode.
            Button(signup ? "Войти в аккаунт" : "Регистрация · 3 дня бесплатно", 369, false, () => { signup = !signup; ShowLogin(); message.Text = signup ? "Подтвердите почту кодом из письма. Пробный доступ — 3 дня на 1 устройство." : ""; });
        }
        void ShowPasswordReset()
        {
            passwordReset.Cancel();
            Reset(); signup = false;
            Label("ВОССТАНОВИТЬ ПАРОЛЬ", 0);
            Label("Укажите почту, с которой вы зарегистрировались в Потоке. Мы отправим на неё код.", 40, 65);
            email = Field("ЭЛЕКТРОННАЯ ПОЧТА", 122);
#if STALE_COPY
            AcceptButton = Button("Получить код", 225, true, async () =>
            {
                // The text is read before Run starts, because a successful request replaces the
                // page and disposes this field.
                string typed = email.Text;
                await Run(async () =>
                {
                    clearSaved();
                    string carried = Validation.Email(typed);
                    Dictionary<string, object> started = await Api.RequestPasswordReset(carried);
                    challenge = started["challenge"].ToString();
                    // Defaults apply when the server leaves out a field: 60 seconds before a
                    // resend, and the flow maximum for attempts.
                    passwordReset.BeginCode(carried, challenge, PasswordReset.IntOf(started, "retryAfterSeconds", 60),
                        Raw(started), PasswordReset.IntOf(started, "remainingAttempts", PasswordResetFlow.MaximumAttempts));
                    ShowResetCode(carried);
                    string prefix = started.ContainsKey("noticeError") && started["noticeError"] != null ? started["noticeError"] + " " : "";
                    message.Text = prefix + "Если аккаунт с этой почтой существует, проверьте почту и папку «Спам».";
                });
            });
#else
            AcceptButton = Button("Получить код", 225, true, () => ResendReset(null, EventArgs.Empty));
#endif
            Label("Проверьте также папку «Спам». Код действует 10 минут.", 291, 50);
            Button("Назад ко входу", 365, false, () => { string typed = email.Text; ShowLogin(); email.Text = typed; message.Text = ""; });
        }
        NeonButton resetResend, resetSubmit; Label resetExpiry;
        readonly PasswordResetFlow passwordReset = new PasswordResetFlow();
        readonly System.Windows.Forms.Timer resetTimer = new System.Windows.Forms.Timer { Interval = 500 };
        bool resetConfirmPage;
        DialogResult completedResult;
        void ShowResetCode(string mail)
        {
            Reset(); resetConfirmPage = true; Label("НОВЫЙ ПАРОЛЬ", 0);
            Label("Проверьте почту вашего аккаунта:\n" + mail, 36, 47);
            otp = Field("КОД ИЗ ПИСЬМА · 6 ЦИФР", 92); otp.MaxLength = 6;
            password = Field("НОВЫЙ ПАРОЛЬ · ОТ 8 СИМВОЛОВ", 176, true);
#if STALE_COPY
            resetSubmit = Button("Сохранить новый пароль", 259, true, async () =>
            {
                // The flow supplies the email and challenge; the code and password are the typed
                // ones. Without a live challenge nothing is sent to the server.
                string typedCode = otp.Text, typedPassword = password.Text;
                if (!passwordReset.TryBeginSubmit(out string confirmationEmail, out string resetChallenge,
                        out string resetCode, out string newPassword))
                {
                    message.Text = "Запросите новый код — этот срок или идентификатор истекли.";
                    RefreshResetControls(); return;
                }
                await Run(async () =>
                {
                    Dictionary<string, object> response = await Api.ConfirmPasswordReset(
                        confirmationEmail, resetChallenge, typedCode, typedPassword);
                    // The flow must accept the server's answer for this same challenge. A refused
                    // or outdated result is raised as an error, and the page stays in place.
                    if (!passwordReset.ResolveSubmit(resetChallenge, PasswordReset.BoolOf(response, "submitted"),
                            PasswordReset.IntOf(response, "remainingAttempts", 0),
                            response.ContainsKey("outcomeUncertain") && PasswordReset.BoolOf(response, "outcomeUncertain")))
                        throw new InvalidOperationException("Срок этого запроса истёк. Запросите новый код.");
                    clearSaved();
                    string carried = confirmationEmail; ShowLogin(); email.Text = carried;
                    message.Text = "Пароль изменён. Войдите с новым паролем.";
                });
                // Called after Run because a successful submit has already left the page, and
                // RefreshResetControls does nothing once resetConfirmPage is false.
                RefreshResetControls();
            });
#else
            resetSubmit = Button("Сохранить новый пароль", 259, true, () => CompleteReset(null, EventArgs.Empty));
#endif
            AcceptButton = resetSubmit;
#if STALE_COPY
            resetResend = Button("Отправить код ещё раз", 317, false, async () =>
            {
                string typed = mail;
                await Run(async () =>
                {
                    // The countdown is checked again at click time, since the button state is
                    // refreshed only every 500 ms.
                    if (!passwordReset.CanResend)
                        throw new InvalidOperationException("Подождите немного перед повторной отправкой кода.");
                    clearSaved();
                    string carried = Validation.Email(typed);
                    Dictionary<string, object> started = await Api.RequestPasswordReset(carried);
                    challenge = PasswordReset.StringOf(started, "challenge");
                    passwordReset.BeginCode(carried, challenge, PasswordReset.IntOf(started, "retryAfterSeconds", 60),
                        Raw(started), PasswordReset.IntOf(started, "remainingAttempts", PasswordResetFlow.MaximumAttempts));
                    ShowResetCode(carried);
                    string prefix = started.ContainsKey("noticeError") && started["noticeError"] != null ? started["noticeError"] + " " : "";
                    message.Text = prefix + "Если код пришёл не сразу, проверьте папку «Спам» и повторите попытку.";
                });
            });
#else
            resetResend = Button("Отправить код ещё раз", 317, false, () => ResendOtp(null, EventArgs.Empty));
#endif
            resetResend.Height = 31; resetResend.Font = new Font("Segoe UI", 9);
            resetExpiry = Label("", 351, 22); resetExpiry.Font = new Font("Segoe UI", 9);
            Button("Назад ко входу", 382, false, () => { ShowLogin(); email.Text = mail; message.Text = ""; });
            resetTimer.Start(); RefreshResetControls();
        }
        void RefreshResetControls()
        {
            if (!resetConfirmPage || resetResend == null || resetSubmit == null) return;
            // Preview shows a fixed 60-second countdown until a real challenge exists.
            int seconds = preview && !passwordReset.HasChallenge ? 60 : passwordReset.ResendSeconds;
            bool expired = passwordReset.Expired;
            resetResend.Text = seconds > 0 ? "Отправить ещё раз через " + seconds + " с" : "Отправить код ещё раз";
            // Resend is enabled only when the countdown is at zero and no action is running.
            // Submit depends only on expiry and busy.
            resetResend.Enabled = !busy && seconds == 0;
            resetSubmit.Enabled = !busy && !expired;
            if (resetExpiry != null) resetExpiry.Text = expired ? "Срок кода истёк. Запросите новый код." : "Код действует 10 минут. Проверьте папку «Спам».";
        }
        void ShowVerify()
        {
            Reset(); Label("ПОДТВЕРДИТЕ ПОЧТУ", 0);
            otp = Field("КОД ИЗ ПИСЬМА", 42); otp.MaxLength = 6;
#if STALE_COPY
            AcceptButton = Button("Подтвердить и войти", 132, true, async () =>
            {
                // The code, password bytes and email are captured before Run, because
                // CompleteLogin rebuilds the page.
                string code = otp.Text; byte[] raw = Hex.Read(verifyPassword); string typedEmail = email.Text;
                await Run(async () =>
                {
                    var result = await Api.Verify(Validation.Email(typedEmail), raw, code, challenge);
                    await CompleteLogin(result);
                });
            });
            // Resending the code calls Register again. The new challenge replaces the old one, and
            // the Verify step uses it.
            Button("Отправить код ещё раз", 189, false, async () => { string typed = email.Text, cpw = verifyPassword; await Run(async () => { challenge = (await Api.Register(Validation.Email(typed), Hex.Read(cpw)))["challenge"].ToString(); message.Text = "Новый код отправлен."; }); });
#else
            AcceptButton = Button("Подтвердить и войти", 132, true, () => VerifyClick(null, EventArgs.Empty));
            Button("Отправить код ещё раз", 189, false, () => ResendClick(null, EventArgs.Empty));
#endif
            Button("Назад ко входу", 246, false, () => { signup = false; challenge = null; ShowLogin(); message.Text = ""; });
            RecoveryAction();
        }
#if STALE_COPY
        async Task CompleteLogin(IDictionary<string, object> result)
        {
            // When the server leaves out the email, the typed address is used. Whichever value is
            // used is trimmed.
            session = new AccountSession { Token = Box(result["token"]), UserId = Box(result["userId"]), Email = (Box(result["email"]) ?? email.Text).Trim(), DeviceId = Box(result["deviceId"]) };
            try
            {
                // An IOException while saving is ignored, so sign-in still finishes for this run.
                // A migration restart aborts before the server is asked. Any refresh token is
                // bound in finally in both cases.
                new AccountSessionVault().Save(session);
            }
            catch (IOException) { }
            catch (AccountMigrationRestartException) { return; }
            finally { if (result.ContainsKey("refreshToken")) Api.SessionReceipts.BindPending(result, raw => PasswordReset.StringOf(raw, "refreshToken")); }
            summary = await Api.Me(session);
            // The device in the returned summary must match the one the login result bound.
            // Without that match no profile is stored.
            if (!SessionBinding.BindResultProvesDevice(result, summary)) throw new InvalidOperationException("Сервер не подтвердил активное устройство.");
            var loaded = new AccountProfileStore().Load(); var fresh = (IDictionary<string, object>)((IDictionary<string, object>)summary["device"])["profile"];
            var existing = loaded.ContainsKey(session.UserId) ? loaded[session.UserId] : null;
            // The fresh server profile replaces the stored entry for this user before
            // Authentication is set. The previous entry is kept only to detect a switch of
            // account.
            loaded[session.UserId] = fresh; new AccountProfileStore().Save(loaded); Profile = AccountProfileStore.Project(fresh); current = Profile; Authentication = new AuthenticatedAccount(session, summary);
            if (SessionBinding.IsNewAccount(existing, fresh)) ProfileChanged = true;
            message.Text = "Вы вошли в аккаунт.";
            // In login-only mode the window closes with OK, and recovery is cleared only when a
            // sign-out handler was supplied.
            if (loginOnly) { completedResult = DialogResult.OK; if (signOut != null) AccountSupervisor.ClearRecovery(); BeginInvoke(new Action(Close)); }
            else if (embedded) ShowSubscription(); else ShowAccount();
        }
#endif
    }
}
