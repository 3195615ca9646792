/*
 * Self-checking tests for a password-reset flow and its account form: each assertion adds one to a
 * counter, and the first failure throws with the check's name. FlowTests drives PasswordResetFlow
 * through fake transport delegates and a clock it can move by hand. Each transport call's path and
 * payload are recorded, so checks can prove what was sent, or that nothing was sent. Run executes
 * those tests on a thread-pool task, then shows an invisible AccountForm and clicks its real
 * buttons. A reflection swap puts in a fake-backed flow, so the UI can be checked without a
 * network. Run returns the total number of passed checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Quaratra {
    internal static class PasswordResetTests {
        /// <summary>
        /// Builds a valid-looking request reply: a 64-character challenge id of one repeated char,
        /// a 60-second cooldown and a 600-second expiry. Passing 'b' or 'G' lets a test tell
        /// challenges apart or send an id that is not hex.
        /// </summary>
        private static IDictionary<string, object> Reply(char id = 'a') {
            return new Dictionary<string, object>{{"challengeId", new string(id, 64)},{"resendAfterSeconds",60},{"expiresInSeconds",600},
                {"message","Если аккаунт с этой почтой существует, мы отправим код для восстановления пароля."}};
        }
        /// <summary>
        /// Serializes the payload to JSON and reads it back, so any payload object becomes the
        /// string-keyed dictionary the checks inspect, key count included. The as-cast gives null
        /// if the JSON is not an object.
        /// </summary>
        private static IDictionary<string, object> Payload(object value) {
            return new JavaScriptSerializer().DeserializeObject(new JavaScriptSerializer().Serialize(value)) as IDictionary<string, object>;
        }
        /// <summary>
        /// Only ArgumentException and InvalidOperationException, and their subclasses, count as an
        /// expected rejection. Any other exception, such as a cancellation, propagates and aborts
        /// the run.
        /// </summary>
        private static async Task<bool> Fails(Func<Task> operation) {
            try { await operation(); return false; } catch (ArgumentException) { return true; } catch (InvalidOperationException) { return true; }
        }
        private static async Task<int> FlowTests() {
            // count grows only when a check passes, so the returned number equals the passed
            // checks.
            int count=0; Action<bool,string> assert=(ok,name)=>{ if(!ok) throw new Exception(name); count++; };
            // now is the flow's clock in seconds. calls and paths count every transport hit, so a
            // check like "calls==1" proves the flow rejected input before reaching the server.
            // next chooses the challenge char of the next request reply, and last keeps the most
            // recent payload.
            double now=1000; int calls=0; bool serverReject=false; char next='a'; List<string> paths=new List<string>(); IDictionary<string,object> last=null;
            TaskCompletionSource<IDictionary<string,object>> late=null, lateConfirm=null;
            // Records the call before it may throw, so even a server-rejected confirm counts in
            // calls.
            Func<string,object,CancellationToken,Task<IDictionary<string,object>>> fake=(path,payload,token)=>{
                calls++; paths.Add(path); last=Payload(payload);
                if (serverReject) throw new AccountRequestException(400,"Код недействителен или истёк. Запросите новый код.");
                return Task.FromResult<IDictionary<string,object>>(path.EndsWith("request",StringComparison.Ordinal)?Reply(next):new Dictionary<string,object>{{"message","Пароль изменён. Войдите с новым паролем."}});
            };
            using(PasswordResetFlow flow=new PasswordResetFlow(fake,()=>now)) {
                assert(await Fails(()=>flow.Request("not-an-email")) && calls==0,"invalid reset email cannot send request");
                await flow.Request(" A@Example.Test ");
                assert(flow.Email=="a@example.test" && flow.HasChallenge,"reset preserves normalized mailbox and challenge in memory");
                assert(AccountApi.Text(last,"email")=="a@example.test" && AccountApi.Text(last,"client")=="native" && last.Count==2,"request contains only email and native client, no session token");
                assert(flow.ResendSeconds==60 && !flow.Expired,"reset obeys server cooldown and expiry");
                // At the same clock time, 60 seconds of cooldown remain, so the resend is refused
                // locally and calls stays 1.
                assert(await Fails(()=>flow.Request("a@example.test")) && calls==1,"repeated send before cooldown cannot contact server");
                // Together with the next three checks, this pins the local bounds: a 6-character
                // code, and a password of 8 to 128 characters. Five digits, a trailing newline, 7
                // characters and 129 characters are each rejected without a call.
                assert(await Fails(()=>flow.Confirm("12345","12345678")) && calls==1,"short OTP rejected before server");
                assert(await Fails(()=>flow.Confirm("123456\n","12345678")) && calls==1,"OTP control suffix rejected");
                assert(await Fails(()=>flow.Confirm("001234",new string('p',7))) && calls==1,"reset seven-character password rejected");
                assert(await Fails(()=>flow.Confirm("001234",new string('p',129))) && calls==1,"reset overlong password rejected");
                serverReject=true;
                // A server rejection must keep the challenge and clear Pending, so the user can
                // retry the same code.
                assert(await Fails(()=>flow.Confirm("001234","12345678")) && flow.HasChallenge && !flow.Pending,"wrong server OTP keeps a retryable challenge");
                serverReject=false; now += 60; next='b'; await flow.Request(flow.Email); assert(flow.ResendSeconds==60,"resend starts a new cooldown");
                // 128 characters is the largest password accepted, and the result is the mailbox
                // the flow was using.
                string bad=await flow.Confirm("001234",new string('p',128));
                assert(bad=="a@example.test" && !flow.HasChallenge && flow.Email==null,"success clears challenge and returns only mailbox for login");
                assert(AccountApi.Text(last,"code")=="001234" && AccountApi.Text(last,"password").Length==128 && AccountApi.Text(last,"challengeId")==new string('b',64),"confirm preserves leading-zero code, password length and new challenge");
                // The four keys are code, password, challengeId and client; nothing else is
                // allowed in.
                assert(last.Count==4 && AccountApi.Text(last,"client")=="native","confirm sends no bearer/session payload");
                // Snapshot of the call count, so the next check can prove no call was made.
                int reused=calls;
                assert(await Fails(()=>flow.Confirm("001234","12345678")) && calls==reused,"consumed challenge cannot submit again");
                await flow.Request("a@example.test");
                // 601 seconds passes the 600-second expiry, so the flow reports itself expired,
                // and resend becomes possible at once.
                now += 601; reused=calls;
                assert(flow.Expired && flow.ResendSeconds==0,"monotonic expiry enables resend after ten minutes");
                assert(await Fails(()=>flow.Confirm("001234","12345678")) && calls==reused,"locally expired OTP cannot submit");
                // A fresh challenge at the same clock time, then a confirm with an 8-character
                // password, the smallest allowed.
                await flow.Request("a@example.test");
                await flow.Confirm("001234","12345678");
                assert(AccountApi.Text(last,"password").Length==8,"eight-character reset password accepted");
                assert(paths.All(p=>p=="password-reset/request" || p=="password-reset/confirm"),
                    "reset never logs in, enrolls, logs out, or accesses profile endpoints");
            }
            string[] fields={"challengeId","resendAfterSeconds","expiresInSeconds"};
            // Each pass drops one required field from an otherwise valid reply. The flow must
            // reject it and keep no challenge and no pending state.
            foreach(string field in fields) {
                using(PasswordResetFlow flow=new PasswordResetFlow((path,payload,token)=>{
                    IDictionary<string,object> reply=Reply('a'); reply.Remove(field); return Task.FromResult<IDictionary<string,object>>(reply);
                },()=>now)) assert(await Fails(()=>flow.Request("a@example.test")) && !flow.HasChallenge && !flow.Pending,"malformed reset reply rejected: "+field);
            }
            using(PasswordResetFlow flow=new PasswordResetFlow((path,payload,token)=>Task.FromResult<IDictionary<string,object>>(Reply('G')),()=>now))
                assert(await Fails(()=>flow.Request("a@example.test")) && !flow.HasChallenge,"non-hex challenge rejected");
            // This reply is completed only by hand, so the request stays pending while the test
            // calls a second Request and then Cancel.
            late=new TaskCompletionSource<IDictionary<string,object>>();
            using(PasswordResetFlow flow=new PasswordResetFlow((path,payload,token)=>late.Task,()=>now)) {
                Task pending=flow.Request("a@example.test");
                assert(await Fails(()=>flow.Request("b@example.test")),"second request cannot race pending request");
                // The reply arrives after Cancel and must not restore the challenge. The await of
                // the cancelled request throws a cancellation exception, which the catch below
                // detects.
                flow.Cancel(); late.SetResult(Reply('a'));
                bool canceled=false; try { await pending; } catch(OperationCanceledException) { canceled=true; }
                assert(canceled && !flow.HasChallenge && flow.Email==null && !flow.Pending,"cancel prevents late challenge from restoring abandoned reset");
            }
            lateConfirm=new TaskCompletionSource<IDictionary<string,object>>();
            using(PasswordResetFlow flow=new PasswordResetFlow((path,payload,token)=>path.EndsWith("request",StringComparison.Ordinal)
                ? Task.FromResult<IDictionary<string,object>>(Reply('a')) : lateConfirm.Task,()=>now)) {
                await flow.Request("a@example.test");
                // Disposing while the confirm is in flight must turn the later success reply into
                // a cancellation, not a completed reset.
                Task<string> pending=flow.Confirm("001234","12345678"); flow.Dispose();
                lateConfirm.SetResult(new Dictionary<string,object>{{"message","Пароль изменён. Войдите с новым паролем."}});
                bool canceled=false; try { await pending; } catch(OperationCanceledException) { canceled=true; }
                assert(canceled && !flow.HasChallenge && flow.Email==null,"disposed flow cannot publish late reset success");
            }
            // Abandoning a request can leave a transport that ignores cancellation pending.
            using(PasswordResetFlow flow=new PasswordResetFlow((path,payload,token)=>new TaskCompletionSource<IDictionary<string,object>>().Task,()=>now)) {
                // This transport's task never completes. The one-second WhenAny bound keeps the
                // test from hanging if Cancel fails to release the request.
                Task pending=flow.Request("a@example.test"); flow.Cancel();
                await Task.WhenAny(pending,Task.Delay(1000));
                assert(pending.IsCanceled,"cancel releases pending reset even when transport ignores cancellation");
            }
            // A 401 from login is replaced by a generic message whatever the server says. In these
            // checks, 429 and 503 on login and 401 on "me" keep the server text.
            assert(AccountApi.ErrorMessage("login","POST",401,"unknown user")=="Неверный пароль или адрес почты. Проверьте данные или восстановите пароль."
                ,"wrong and unknown login use helpful generic 401 message");
            assert(AccountApi.ErrorMessage("login","POST",429,"Подождите")=="Подождите","login rate-limit is not called wrong password");
            assert(AccountApi.ErrorMessage("login","POST",503,"Недоступно")=="Недоступно","login server error remains distinct");
            assert(AccountApi.ErrorMessage("me","GET",401,"Сессия истекла")=="Сессия истекла","expired account session remains distinct from incorrect password");
            return count;
        }
        /// <summary>
        /// Walks all descendants depth-first, so lookups find controls nested in panels. Each
        /// Single lookup also acts as a check: it throws when zero or several controls match.
        /// </summary>
        private static IEnumerable<Control> Children(Control control){foreach(Control child in control.Controls){yield return child;foreach(Control nested in Children(child))yield return nested;}}
        public static int Run() {
            // Task.Run runs the async tests where there is no UI synchronization context, so
            // blocking on GetResult cannot stall their continuations.
            int count=Task.Run(()=>FlowTests()).GetAwaiter().GetResult();
            Action<bool,string> assert=(ok,name)=>{if(!ok)throw new Exception(name);count++;};
            // Marker values; the identity checks later prove the form never replaced this object.
            DeviceProfile original=new DeviceProfile{DeviceId="untouched-legacy",PrivateKey="unchanged"};
            using(AccountForm form=new AccountForm(original,true,null,true)){
                int sends=0;Func<string,object,CancellationToken,Task<IDictionary<string,object>>> transport=(p,v,t)=>{sends++;return Task.FromResult<IDictionary<string,object>>(p.EndsWith("request",StringComparison.Ordinal)?Reply('a'):new Dictionary<string,object>{{"message","Пароль изменён. Войдите с новым паролем."}});};
                // Puts the form off-screen, fully transparent and out of the taskbar, then pumps
                // messages so its controls exist before the lookups run.
                form.StartPosition=FormStartPosition.Manual;form.Location=new Point(-30000,-30000);form.ShowInTaskbar=false;form.Opacity=0;form.Show();Application.DoEvents();
                // Buttons are found by their visible text, so changing a caption breaks these
                // lookups.
                var forgot=Children(form).OfType<NeonButton>().Single(b=>b.Text=="Забыли пароль?");
                var register=Children(form).OfType<NeonButton>().Single(b=>b.Text.StartsWith("Регистрация",StringComparison.Ordinal));assert(register.Top>forgot.Bottom,"registration remains below login and password reset");
                // Text typed into the login password field, used to prove it is neither carried
                // over nor restored.
                var oldPassword=Children(form).OfType<TextBox>().Single(b=>b.UseSystemPasswordChar);oldPassword.Text="not-persisted";
                Children(form).OfType<TextBox>().Single(b=>!b.UseSystemPasswordChar).Text="a@example.test";forgot.PerformClick();
                assert(oldPassword.IsDisposed,"opening reset disposes the previous password field");
                assert(Children(form).OfType<TextBox>().Single().Text=="a@example.test","reset prefills typed login mailbox");
                Children(form).OfType<NeonButton>().Single(b=>b.Text=="Назад ко входу").PerformClick();
                assert(Children(form).OfType<TextBox>().Single(b=>b.UseSystemPasswordChar).Text=="","return to login never restores old password");
                // PreviewPage opens the code page without any request, so field limits and the
                // disabled resend button can be checked on their own.
                form.PreviewPage("reset-code");var resetPassword=Children(form).OfType<TextBox>().Single(b=>b.UseSystemPasswordChar);var otp=Children(form).OfType<TextBox>().Single(b=>!b.UseSystemPasswordChar);
                assert(resetPassword.MaxLength==128 && otp.MaxLength==6,"reset fields enforce password and OTP maximums");
                assert(!Children(form).OfType<NeonButton>().Single(b=>b.Text.StartsWith("Отправить ещё",StringComparison.Ordinal)).Enabled,"reset resend button respects countdown");
                resetPassword.Text="not-persisted";otp.Text="001234";Children(form).OfType<NeonButton>().Single(b=>b.Text=="Назад ко входу").PerformClick();
                assert(resetPassword.IsDisposed && otp.IsDisposed,"abandoning reset disposes password and OTP fields");
                assert(form.Authentication==null && ReferenceEquals(form.Profile,original) && !form.ProfileChanged && form.DialogResult==DialogResult.None,"reset navigation never authenticates or replaces existing profile");
                // Reflection reads the private passwordReset field, disposes the form's own flow
                // and puts in one with a counting transport and a fixed clock. This way the real
                // buttons below run against the fake.
                FieldInfo field=typeof(AccountForm).GetField("passwordReset",BindingFlags.Instance|BindingFlags.NonPublic);((PasswordResetFlow)field.GetValue(form)).Dispose();
                sends=0;field.SetValue(form,new PasswordResetFlow(transport,()=>1000));
                Children(form).OfType<NeonButton>().Single(b=>b.Text=="Забыли пароль?").PerformClick();
                Children(form).OfType<TextBox>().Single().Text="test@example.test";Children(form).OfType<NeonButton>().Single(b=>b.Text=="Получить код").PerformClick();
                // Pumps messages so UI work queued by the click can run before the counts are
                // checked.
                Application.DoEvents();
                // Two text boxes means the code-and-new-password page is showing.
                assert(sends==1 && Children(form).Count(b=>b is TextBox)==2,"actual send button opens reset code page with fake transport");
                Children(form).OfType<TextBox>().Single(b=>!b.UseSystemPasswordChar).Text="001234";
                Children(form).OfType<TextBox>().Single(b=>b.UseSystemPasswordChar).Text="12345678";
                Children(form).OfType<NeonButton>().Single(b=>b.Text=="Сохранить новый пароль").PerformClick();Application.DoEvents();
                // After success the form must be back on the login page with only the mailbox
                // filled in.
                assert(sends==2 && Children(form).OfType<NeonButton>().Any(b=>b.Text=="Войти") && Children(form).OfType<TextBox>().Single(b=>!b.UseSystemPasswordChar).Text=="test@example.test","actual confirm button returns to login with mailbox only");
                assert(Children(form).OfType<TextBox>().Single(b=>b.UseSystemPasswordChar).Text=="" && form.Authentication==null && ReferenceEquals(form.Profile,original) && !form.ProfileChanged && form.DialogResult==DialogResult.None,"successful UI reset cannot auto-login or mutate existing device profile");
                assert(Children(form).OfType<Label>().Any(b=>b.Text=="Пароль изменён. Войдите с новым паролем."),"successful UI reset tells user to sign in with new password");
            }
            return count;
        }
    }
}
