/*
 * Runs account-lifecycle self-checks and returns how many passed; the first failing check throws
 * and stops the run. It covers device ownership rules, the order of sign-out steps (using injected
 * delegates for stopping, local clearing and remote calls) and how Bind reuses or drops a saved
 * profile when an account signs in. It also tests LocalAccountData cleanup inside a throwaway temp
 * root, including a link that points out of the owned folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Quaratra {
    static class AccountLifecycleTests {
        public static int Run() {
            int passed = 0;
            // Each passing check increments passed. A failing check throws its text as the
            // message.
            Action<bool,string> check = delegate (bool ok, string text) { if (!ok) throw new Exception(text); passed++; };
            // DeserializeObject returns a non-dictionary for arrays or scalars, so parse yields
            // null for them.
            Func<string, IDictionary<string, object>> parse = delegate (string json) { return new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>; };
            DeviceProfile saved = new DeviceProfile { DeviceId = "own-device", ServerUrl = "https://vpn-server.example", PrivateKey = "old-key" };

            var expired = parse("{\"devices\":[{\"id\":\"own-device\",\"kind\":\"device\",\"platform\":\"windows\",\"revoked\":false}],\"subscription\":{\"active\":false}}");
            // The subscription is inactive, yet the listed Windows device still counts as owned.
            check(AccountApi.OwnsDevice(expired, saved), "expired same-account membership remains owned without granting active access");
            // Each entry differs from the owning case in one way: browser kind, android platform,
            // a missing revoked flag, or revoked true.
            string[] admittedLists = {
                "{\"id\":\"own-device\",\"kind\":\"browser\",\"platform\":\"browser\",\"revoked\":false}",
                "{\"id\":\"own-device\",\"kind\":\"device\",\"platform\":\"android\",\"revoked\":false}",
                "{\"id\":\"own-device\",\"kind\":\"device\",\"platform\":\"windows\"}",
                "{\"id\":\"own-device\",\"kind\":\"device\",\"platform\":\"windows\",\"revoked\":true}"
            };
            foreach (string deviceJson in admittedLists)
                check(!AccountApi.OwnsDevice(parse("{\"devices\":[" + deviceJson + "]}"), saved), "browser/android/missing-revoked/revoked cannot own a Windows profile");

            var session = new AccountSession { UserId = "account-a", Token = new string('a', 64), Email = "a@example.test" };
            var steps = new List<string>();
            bool cleared = false; int stops = 0, clears = 0;
            // The remote delegate throws for every call, yet the expected trace records both the
            // device DELETE and the logout POST. So SignOut must keep going past each remote
            // failure and must not rethrow.
            AccountLocalLifecycle.SignOut(session, saved, true, delegate { steps.Add("stop"); return Task.FromResult(0); },
                delegate { steps.Add("clear"); cleared = true; },
                delegate (string path, string method) { check(cleared, "remote cleanup begins only after local credentials are removed"); steps.Add(method + " " + path); throw new IOException("offline"); }).GetAwaiter().GetResult();
            check(string.Join(",", steps) == "stop,clear,DELETE devices/own-device,POST logout", "offline logout clears local state and tries only its current device before logout");
            steps.Clear();
            // With the flag false, only the logout POST is sent and no device deletion is
            // attempted.
            AccountLocalLifecycle.SignOut(session, saved, false, delegate { return Task.FromResult(0); }, delegate { }, delegate (string path, string method) { steps.Add(method + " " + path); return Task.FromResult(0); }).GetAwaiter().GetResult();
            check(string.Join(",", steps) == "POST logout", "legacy or foreign grant is never revoked on current account logout");
            steps.Clear();
            // With a null session, only local data is cleared. Any remote call would throw and
            // fail the run.
            AccountLocalLifecycle.SignOut(null, saved, false, delegate { return Task.FromResult(0); }, delegate { steps.Add("clear"); }, delegate (string path, string method) { throw new Exception("unexpected remote call"); }).GetAwaiter().GetResult();
            check(string.Join(",", steps) == "clear", "local logout without a network session still clears data");
            bool failed = false; steps.Clear();
            // A failed stop must surface as an exception before any clearing or remote call
            // happens.
            try { AccountLocalLifecycle.SignOut(session, saved, true, delegate { throw new IOException("stop failed"); }, delegate { steps.Add("clear"); }, delegate (string path, string method) { steps.Add("remote"); return Task.FromResult(0); }).GetAwaiter().GetResult(); }
            catch (IOException) { failed = true; }
            check(failed && steps.Count == 0, "failed disconnect never deletes recovery state or revokes remote device");
            failed = false;
            // A failed wipe surfaces as an exception and stops the remote calls that would follow
            // it.
            try { AccountLocalLifecycle.SignOut(session, saved, true, delegate { return Task.FromResult(0); }, delegate { throw new IOException("wipe failed"); }, delegate (string path, string method) { steps.Add("remote"); return Task.FromResult(0); }).GetAwaiter().GetResult(); }
            catch (IOException) { failed = true; }
            check(failed && steps.Count == 0, "failed local wipe remains a retryable logout failure");

            // The server response lists the saved device for the same user, so this account owns
            // it.
            var account = AuthenticatedAccount.Validate(session, parse("{\"user\":{\"id\":\"account-a\",\"email\":\"a@example.test\",\"verified\":true,\"blocked\":false},\"devices\":[{\"id\":\"own-device\",\"kind\":\"device\",\"platform\":\"windows\",\"revoked\":false}]}"));
            DeviceProfile current = saved;
            Func<DeviceProfile> currentProfile = delegate { return current; };
            Func<Task> stop = delegate { stops++; return Task.FromResult(0); };
            Action wipe = delegate { clears++; current = null; };
            // For the same account, Bind returns the existing profile instance and calls neither
            // stop nor wipe.
            var bound = AccountLocalLifecycle.Bind(account, currentProfile, delegate { return false; }, stop, delegate { }, delegate { }, wipe).GetAwaiter().GetResult();
            check(ReferenceEquals(bound, saved) && stops == 0 && clears == 0, "same account keeps its existing key without disconnecting");
            var otherSession = new AccountSession { UserId = "account-b", Email = "b@example.test", Token = new string('b', 64) };
            var otherAccount = AuthenticatedAccount.Validate(otherSession, parse("{\"user\":{\"id\":\"account-b\",\"email\":\"b@example.test\",\"verified\":true,\"blocked\":false},\"devices\":[]}"));
            // A different account forces one stop and one wipe and returns null. The saved
            // object's key stays untouched.
            var created = AccountLocalLifecycle.Bind(otherAccount, currentProfile, delegate { return true; }, stop, delegate { }, delegate { }, wipe).GetAwaiter().GetResult();
            check(created == null && current == null && stops == 1 && clears == 1 && saved.PrivateKey == "old-key", "account B cannot inherit account A profile and local detach does not mutate server identity");
            // The profile is restored so the next case starts again from account A's state.
            current = saved;
            failed = false;
            // When stop throws, Bind fails before it wipes, so current still refers to A's
            // profile.
            try { AccountLocalLifecycle.Bind(otherAccount, currentProfile, delegate { return true; }, delegate { throw new IOException("stop denied"); }, delegate { }, delegate { }, wipe).GetAwaiter().GetResult(); }
            catch (IOException) { failed = true; }
            check(failed && ReferenceEquals(current, saved), "failed account switch cannot return or overwrite the previous profile");
            // This sign-out's wipe sets current to null, so the next bind for B finds nothing to
            // reuse.
            AccountLocalLifecycle.SignOut(session, current, true, stop, wipe, delegate { return Task.FromResult(0); }).GetAwaiter().GetResult();
            created = AccountLocalLifecycle.Bind(otherAccount, currentProfile, delegate { return false; }, stop, delegate { }, delegate { }, wipe).GetAwaiter().GetResult();
            check(created == null && current == null, "A logout followed by B login starts without A credentials");

            bool rejectedRelative = false;
            // OwnedFolder throws IOException for a relative root.
            try { LocalAccountData.OwnedFolder("relative"); } catch (IOException) { rejectedRelative = true; }
            check(rejectedRelative, "cleanup rejects relative roots");
            // A unique root per run keeps these tests away from real data and from earlier runs.
            string root = Path.Combine(Path.GetTempPath(), "Quaratra-lifecycle-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try {
                string lifecycleFolder = LocalAccountData.OwnedFolder(root);
                Directory.CreateDirectory(Path.Combine(lifecycleFolder, "Updates"));
                // These placeholder files and the Updates folder stand in for every kind of data
                // the cleanup must remove.
                foreach (string file in new[] { "account.dat", "device.dat", "pending.dat", "bootstrap-pending.dat", "last-vpn-check.json" }) File.WriteAllText(Path.Combine(lifecycleFolder, file), "synthetic");
                LocalAccountData.MarkLogoutPendingAt(root);
                check(LocalAccountData.LogoutPendingAt(root), "persistent logout barrier survives while credentials still exist");
                File.WriteAllText(Path.Combine(lifecycleFolder, "Updates", "test.partial"), "synthetic");
                // This file sits in the root but outside the owned folder, so it must survive the
                // cleanup.
                string unrelated = Path.Combine(root, "unrelated.txt"); File.WriteAllText(unrelated, "keep");
                LocalAccountData.DeleteOwnedFolder(root);
                // After cleanup, the owned folder and the logout marker are gone and the unrelated
                // file remains.
                check(!Directory.Exists(lifecycleFolder) && File.Exists(unrelated) && !LocalAccountData.LogoutPendingAt(root), "completed cleanup removes barrier, account, keys and cache only inside Quaratra directory");

                Directory.CreateDirectory(lifecycleFolder);
                string outside = Path.Combine(root, "outside"); Directory.CreateDirectory(outside);
                File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
                string redirect = Path.Combine(lifecycleFolder, "redirect");
                // A directory junction inside the owned folder points outside it; cleanup must
                // refuse to follow it.
                // On Unix a symbolic link is the nearest equivalent (Mono reports it as a reparse point).
                var junction = Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("ln", "-s \"" + outside + "\" \"" + redirect + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }
                    : new ProcessStartInfo("cmd.exe", "/c mklink /J \"" + redirect + "\" \"" + outside + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                // Both output streams are read before WaitForExit, so a full pipe cannot block the
                // child process.
                using (Process process = Process.Start(junction)) { process.StandardOutput.ReadToEnd(); process.StandardError.ReadToEnd(); process.WaitForExit(); check(process.ExitCode == 0, "create isolated junction fixture"); }
                rejectedRelative = false;
                // The flag is reused here to record that the expected rejection happened.
                try { LocalAccountData.DeleteOwnedFolder(root); } catch (IOException) { rejectedRelative = true; }
                check(rejectedRelative && File.Exists(Path.Combine(outside, "keep.txt")), "reparse traversal is rejected before external data can be removed");
                // The link is renamed to the marker's name, so writing the marker would follow it
                // outside.
                Directory.Move(redirect, Path.Combine(lifecycleFolder, "logout.pending"));
                rejectedRelative = false;
                try { LocalAccountData.MarkLogoutPendingAt(root); } catch (IOException) { rejectedRelative = true; }
                // The outside file must still hold its original text, which proves nothing was
                // written through the link.
                check(rejectedRelative && File.ReadAllText(Path.Combine(outside, "keep.txt")) == "keep", "logout marker refuses a reparse leaf without writing outside owned folder");
                // A non-recursive delete removes the link entry itself, so the following cleanup
                // can succeed.
                Directory.Delete(Path.Combine(lifecycleFolder, "logout.pending"), false);
                LocalAccountData.DeleteOwnedFolder(root);
                File.Delete(Path.Combine(outside, "keep.txt")); Directory.Delete(outside, false); File.Delete(unrelated);
            } finally { if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length == 0) Directory.Delete(root, false); }

            // The number returned is the count of checks that passed.
            return passed;
        }
    }
}
