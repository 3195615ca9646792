/*
 * Runs self-checks for account validation, device enrollment and the rules for disconnecting a
 * saved VPN. Run returns how many checks passed and throws an Exception named after the first
 * check that fails. The validation cases edit one parsed server reply in place, restoring fields
 * between cases. The enrollment cases pass fake delegates that increment a shared call counter,
 * reset before each scenario, so each check can show which steps ran.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra {
    internal static class AuthenticationTests {
        /// <summary>
        /// The "as" cast yields null when the JSON's top level is not an object.
        /// </summary>
        private static IDictionary<string, object> Data(string json) {
            return new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>;
        }

        private static AccountSession Session() {
            // The id and email here match those in Summary, so Validate accepts this pair.
            return new AccountSession { UserId = "user-a", Email = "a@example.test", Token = new string('a', 64) };
        }

        private static IDictionary<string, object> Summary() {
            return Data("{\"user\":{\"id\":\"user-a\",\"email\":\"a@example.test\",\"verified\":true,\"blocked\":false},\"devices\":[]}");
        }

        public static int Run() {
            int count = 0;
            // Each passing check increments count. A failure throws with the check's name, which
            // ends Run at that point.
            Action<bool, string> check = delegate(bool ok, string name) {
                if (!ok) throw new Exception(name);
                count++;
            };
            // refused passes only when InvalidOperationException or ArgumentException is thrown.
            // Any other exception escapes Run.
            Action<Action, string> refused = delegate(Action act, string name) {
                bool threw = false;
                try { act(); } catch (InvalidOperationException) { threw = true; } catch (ArgumentException) { threw = true; }
                check(threw, name);
            };

            var session = Session();
            var summary = Summary();
            AuthenticatedAccount account = AuthenticatedAccount.Validate(session, summary);
            check(ReferenceEquals(account.Session, session), "validated account retains separate account token");
            refused(delegate() { AuthenticatedAccount.Validate(session, null); }, "token without server response does not unlock app");
            // The edits below are made through this nested "user" dictionary and are expected to
            // show up in summary itself.
            IDictionary<string, object> unverified = AccountApi.Map(summary, "user");
            unverified["verified"] = false;
            refused(delegate() { AuthenticatedAccount.Validate(session, summary); }, "unverified native response never unlocks app");
            unverified.Remove("verified");
            refused(delegate() { AuthenticatedAccount.Validate(session, summary); }, "missing verified marker never unlocks app");
            // Restore a valid response before naming each rejected server identity case.
            unverified["verified"] = true;
            unverified["blocked"] = true;
            refused(delegate() { AuthenticatedAccount.Validate(session, summary); }, "blocked account never unlocks app");
            unverified["blocked"] = false;
            unverified["id"] = "user-b";
            refused(delegate() { AuthenticatedAccount.Validate(session, summary); }, "server identity mismatch does not unlock saved session");
            unverified["id"] = "user-a";
            unverified["email"] = "b@example.test";
            refused(delegate() { AuthenticatedAccount.Validate(session, summary); }, "server email mismatch does not unlock saved session");

            // Creating the main form with a null account must be refused.
            refused(delegate() { new MainForm(true, false, true, null); }, "main and connect-ui cannot be created without validated account");

            account = AuthenticatedAccount.Validate(Session(), Summary());
            // old holds fixed values so the checks after enrollment can show that its key was left
            // unchanged.
            var old = new DeviceProfile { DeviceId = "legacy-device", PrivateKey = "unchanged-private", AccessToken = "unchanged-token", ServerUrl = "https://vpn.example" };
            int calls = 0;
            Func<string, Task<IDictionary<string, object>>> read = delegate(string token) {
                calls++;
                check(token == account.Session.Token, "enrollment uses account token");
                return Task.FromResult(Summary());
            };
            Func<string, Task<IDictionary<string, object>>> code = delegate(string token) {
                calls++;
                return Task.FromResult(Data("{\"accessCode\":\"account-code\"}"));
            };
            Func<string, string, Task<DeviceProfile>> activate = delegate(string value, string identity) {
                calls++;
                check(value == "account-code" && identity == "account:user-a", "fresh enrollment uses account grant and account-scoped retry key");
                return Task.FromResult(new DeviceProfile { DeviceId = "new-device" });
            };
            // stored stands for the local profile store; clear empties it just as clearIdentity
            // would.
            DeviceProfile stored = old;
            Func<DeviceProfile> readStored = delegate() { return stored; };
            Action clear = delegate() { stored = null; };

            DeviceProfile result = AccountEnrollment.Activate(account, readStored, delegate() { return true; }, read, code, activate, clear).GetAwaiter().GetResult();
            // calls == 3 means read, code and activate each ran once. A null stored shows that the
            // foreign profile was detached, not rewritten.
            check(result.DeviceId == "new-device" && calls == 3 && stored == null && old.PrivateKey == "unchanged-private",
                "legacy local profile is detached and current account gets its own grant without remote legacy revocation");
            check(!account.Owns(old), "legacy profile is not falsely attributed to newly signed-in account");
            calls = 0;
            refused(delegate() { AccountEnrollment.Activate(null, delegate() { return null; }, delegate() { return true; }, read, code, activate).GetAwaiter().GetResult(); }, "missing authentication cannot enroll a device");
            refused(delegate() { AccountEnrollment.Activate(account, delegate() { return null; }, delegate() { return false; }, read, code, activate).GetAwaiter().GetResult(); }, "running VPN prevents new profile enrollment");
            check(calls == 0, "blocked enrollment makes no API calls");

            // With no stored profile, enrollment runs the whole sequence: read, code, activate.
            result = AccountEnrollment.Activate(account, delegate() { return null; }, delegate() { return true; }, read, code, activate).GetAwaiter().GetResult();
            check(result.DeviceId == "new-device" && calls == 3, "fresh device follows verified me, account code, activation sequence");

            calls = 0;
            int reads = 0;
            refused(delegate() {
                AccountEnrollment.Activate(account,
                    delegate() { return ++reads == 1 ? null : old; },
                    delegate() { return true; }, read, code, activate).GetAwaiter().GetResult();
            }, "foreign profile appearing during request cannot become a legacy fallback");
            // Only read and code ran, so activate was never reached.
            check(calls == 2, "profile race prevents a new activation request");

            calls = 0;
            int checks = 0;
            refused(delegate() {
                AccountEnrollment.Activate(account,
                    delegate() { return null; },
                    delegate() { return ++checks == 1; }, read, code, activate).GetAwaiter().GetResult();
            }, "VPN transition during access-code request prevents profile mutation");
            check(calls == 2, "late connection state blocks activation request");

            calls = 0;
            bool unreadable = false;
            try {
                // The profile reader throws IOException, which refused does not catch, so it is
                // caught here. Only the account read has run by then.
                AccountEnrollment.Activate(account,
                    delegate() { throw new System.IO.IOException("unreadable"); },
                    delegate() { return true; }, read, code, activate).GetAwaiter().GetResult();
            } catch (System.IO.IOException) { unreadable = true; }
            check(unreadable && calls == 1, "unreadable profile cannot silently become a fresh trial");

            calls = 0;
            refused(delegate() {
                AccountEnrollment.Activate(account,
                    delegate() { return null; },
                    delegate() { return true; },
                    delegate(string token) { throw new AccountRequestException(401, "expired"); },
                    code, activate).GetAwaiter().GetResult();
            }, "expired account does not fall back to anonymous bootstrap");
            check(calls == 0, "expired account never requests grant or enrollment");

            // Running and start-pending services are accepted only when owned. An unowned service,
            // a missing one (null) and a stopped one are all refused.
            check(SavedVpnDisconnect.Allowed(System.ServiceProcess.ServiceControllerStatus.Running, true),
                "pre-login recovery allows an owned running legacy service");
            check(SavedVpnDisconnect.Allowed(System.ServiceProcess.ServiceControllerStatus.StartPending, true),
                "pre-login recovery allows an owned pending legacy service");
            check(!SavedVpnDisconnect.Allowed(System.ServiceProcess.ServiceControllerStatus.Running, false),
                "pre-login recovery never touches an unowned service");
            check(!SavedVpnDisconnect.Allowed(null, true) &&
                  !SavedVpnDisconnect.Allowed(System.ServiceProcess.ServiceControllerStatus.Stopped, true),
                "pre-login recovery cannot start a missing or stopped service");
            // The count of passed checks; reaching here means none failed.
            return count;
        }
    }
}
