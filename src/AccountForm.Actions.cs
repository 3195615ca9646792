/*
 * Account-window actions (login, registration, password-reset codes and disconnecting a saved VPN)
 * all run through Run. Run allows one action at a time, disables the action controls meanwhile and
 * shows any error in the message label. On an expired-session error it drops the session and
 * returns to the login view. Once an action finishes, a set completedResult closes a non-embedded
 * dialog with that result.
 */
using System;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.ServiceProcess;
using Wf=System.Windows.Forms;
using System.Net.Http;
namespace Quaratra{public sealed partial class AccountForm:Form{
/// <summary>
/// A second click while busy is simply ignored. Outside a navigation refresh, navigationLoadedAt is
/// reset to MinValue.
/// </summary>
async Task Run(Func<Task> action){if(busy)return;if(!NavigationRefreshing)navigationLoadedAt=DateTime.MinValue;busy=true;foreach(Control item in actions)item.Enabled=false;
message.Text=NavigationRefreshing?"Обновляем данные… Меню доступно.":"Подождите…";if(StateChanged!=null)StateChanged();
// Errors are shown only while the form is alive. A failing AccountStore.Clear is swallowed so the
// logout still completes.
try{try{await action();}catch(Exception error){if(!IsDisposed&&!Disposing){if(AccountPolicy.SessionExpired(error)&&session!=null){Authentication=null;session=null;summary=null;try{AccountStore.Clear();}catch{}signup=false;ShowLogin();message.Text="Сессия завершена. Войдите в аккаунт ещё раз.";}else message.Text=MainForm.FriendlyError(error);}}}
finally{busy=false;if(!IsDisposed&&!Disposing){foreach(Control item in actions)item.Enabled=true;RefreshResetControls();if(StateChanged!=null)StateChanged();if(completedResult!=DialogResult.None&&!embedded){DialogResult=completedResult;Close();}}}}

/// <summary>
/// In signup mode the registration config is loaded first, unless preview is set. Register returns
/// a challenge id, and the verify view opens only when it is non-empty.
/// </summary>
async void LoginClick(object s,EventArgs e){await Run(async()=>{var address=AccountPolicy.Email(email.Text);AccountPolicy.Password(password.Text);if(signup){if(!preview)await LoadConfig();if(!registrationEnabled)throw new InvalidOperationException("Регистрация временно недоступна. Попробуйте позже.");
var first=await AccountApi.Request("register","POST",new {email=address,password=password.Text,client="native"});challenge=AccountApi.Text(first,"challengeId");password.Clear();if(String.IsNullOrEmpty(challenge))throw new InvalidOperationException("Не удалось начать подтверждение.");ShowVerify();message.Text="Введите проверочный код из письма. Код действует ограниченное время.";return;}
var response=await AccountApi.Request("login","POST",new{email=address,password=password.Text,client="native"});password.Clear();await ApplyAsyncResult(response);});}

/// <summary>
/// ResendOtp resends to the address already held by passwordReset, while ResendReset takes it from
/// the email box.
/// </summary>
async void ResendOtp(object s,EventArgs e){await Run(async()=>{await passwordReset.Request(passwordReset.Email);if(IsDisposed||Disposing)return;
ClearSensitiveFields();message.Text="Если аккаунт с этой почтой существует, мы отправим код для восстановления пароля.";});}async void ResendReset(object s,EventArgs e){await Run(async()=>{await passwordReset.Request(email.Text);if(IsDisposed||Disposing)return;ShowResetCode(passwordReset.Email);message.Text="Если аккаунт с этой почтой существует, мы отправим код для восстановления пароля.";});}

/// <summary>
/// Confirm returns the confirmed address, which prefills the login form.
/// </summary>
async void CompleteReset(object s,EventArgs e){await Run(async()=>{var confirmedEmail=await passwordReset.Confirm(otp.Text,password.Text);
if(IsDisposed||Disposing)return;ShowLogin();email.Text=confirmedEmail;message.Text="Пароль изменён. Войдите с новым паролем.";});}

/// <summary>
/// The button is hidden only after the disconnect succeeds. On failure, Run shows the error and the
/// button stays.
/// </summary>
EventHandler ConsumeSavedPasswordVpn(Control button){return async(s,e)=>await Run(async()=>{await SavedVpnDisconnect.FromWindow();button.Visible=false;message.Text="Сохранённый VPN отключён. Профиль и ключи сохранены. Теперь можно повторить вход.";});}
}}
