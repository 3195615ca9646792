/*
 * Handles the account session part of the form. The button handlers pass async steps to Run.
 * Verification sends the entered code and hands the server result to ApplyAsyncResult, which
 * validates it, binds the local profile, saves the session and updates the shared fields Profile,
 * current, session, Authentication and summary. LoadSummary refreshes the account and rebinds the
 * profile the same way. SignOutAsync uses a supplied signOut delegate if there is one, or
 * AccountLocalLifecycle.SignOut otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Quaratra {
    public sealed partial class AccountForm : Form {
        private async void VerifyClick(object sender, EventArgs e) {
            await Run(VerifyAsync);
        }

        private async void ResendClick(object sender, EventArgs e) {
            await Run(ResendVerificationAsync);
        }

        private async void ChangeDevicesClick(object sender, EventArgs e) {
            await Run(ChangeDevicesAsync);
        }

        private async Task ApplyAsyncResult(IDictionary<string, object> result) {
            // Refuses a new session while a sign-out or local cleanup is still pending, so binding
            // cannot overlap with clearing.
            if (pendingSignOut!=null || LocalAccountData.LogoutPending) throw new InvalidOperationException("Сначала завершите выход и очистку.");
            var next=AccountApi.Session(result);
            var verified=AuthenticatedAccount.Validate(next,result);
            // The profile is bound before AccountStore.Save, so an exception from Bind leaves the
            // stored session untouched.
            var profile=await AccountLocalLifecycle.Bind(verified,stopOwnedVpn);
            AccountStore.Save(next);
            Profile=current=profile; ProfileChanged=true;
            session=next; Authentication=verified; summary=result;

            // In login-only mode the form records OK and skips the account view.
            if(loginOnly){ completedResult=DialogResult.OK; return; }
            ShowAccount();
            message.Text="Вы вошли. Этот компьютер использует подписку вашего аккаунта.";
        }

        private async Task SignOutAsync() {
            // Session and profile are captured first, so the work lambda uses the values from the
            // moment sign-out started.
            var oldSession=session;
            var oldProfile=Profile;
            // owns is true only when a profile exists and no stopOwnedVpn callback was supplied.
            var owns=Profile!=null && stopOwnedVpn==null;
            Func<Task> work=async()=>{
                if(signOut!=null){ await signOut(oldSession,oldProfile,owns); return; }
                // The request callback sends an empty object body for POST and null otherwise,
                // using the captured session token.
                await AccountLocalLifecycle.SignOut(
                    oldSession,
                    oldProfile,
                    owns,
                    ()=>SavedVpnDisconnect.FromWindow(),
                    ()=>LocalAccountData.ClearCurrent(),
                    async(path,method)=>{await AccountApi.Request(path,method,method=="POST"?new{}:null,oldSession.Token,5);});
            };
            // Any failure, including one from a custom signOut, is rethrown with a user message,
            // and the original is kept as the inner exception.
            try {await work();}
            catch (Exception ex) {throw new InvalidOperationException("Ключ не отозван на сервере. Проверьте сеть и повторите выход.",ex);}
        }

        private async Task ChangeDevicesAsync() {
            await LoadSummary();
            await LoadConfig();
            ShowPlans();
            message.Text="Выберите срок продления. Оплаченные дни сохранятся.";
        }

        private async Task UpgradeDevicesAsync() {
            await LoadSummary();
            await LoadConfig();
            ShowDeviceUpgrades();
            message.Text="Доплата за оставшийся срок подписки.";
        }

        private async Task VerifyAsync() {
            AccountPolicy.Code(otp.Text);
            var result=await AccountApi.Request("verify","POST",new {challenge=challenge,code=otp.Text,platform="native"},null,25);
            // The code box is cleared once the request succeeds and before the result is applied,
            // so it stays empty even if applying throws.
            otp.Clear();
            await ApplyAsyncResult(result);
        }

        private async Task ResendVerificationAsync() {
            await AccountApi.Request("resend","POST",new {challenge=challenge,platform="native"},null,25);
            message.Text="Запрос повторной отправки принят. Проверьте почту.";
        }

        internal async Task LoadSummary() {
            var refreshed=await AuthenticatedAccount.Refresh(session);
            await ApplySummary(refreshed);
        }

        private async Task ApplySummary(AuthenticatedAccount refreshed) {
            if(IsDisposed || Disposing) return;
            var profile=await AccountLocalLifecycle.Bind(refreshed,stopOwnedVpn);
            // Disposal is checked again after the await because the form can close while Bind
            // runs.
            if(IsDisposed || Disposing) return;
            Authentication=refreshed;
            summary=refreshed.Summary;
            // If the bound profile has the same DeviceId and AccessToken as current, the existing
            // object is kept. The reference check below then finds no change and leaves
            // ProfileChanged unset.
            if(profile!=null && current!=null && profile.DeviceId==current.DeviceId && profile.AccessToken==current.AccessToken) profile=current;
            if(!ReferenceEquals(profile,current)){ Profile=current=profile; ProfileChanged=true; }
        }
    }
}
