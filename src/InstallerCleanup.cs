/*
 * Decides whether an installer may go ahead and, if so, removes the app's local traces. Whether
 * the app is running is checked through named mutexes, or on Unix through file locks in a shared
 * folder that take their place. Execute returns 0 to continue, 10 while an app instance still
 * runs, and 20 on any refusal or error. Prepare then clears machine data, every user's account
 * data and the startup entry, turning a failure there into 20.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;

namespace Quaratra {
    /// <summary>
    /// Mono on Unix keeps named mutexes inside one process. There a locked file in one folder that
    /// every user's process sees carries the mutex name across processes: Take holds it for the
    /// rest of the process, Present tells whether another process holds it.
    /// </summary>
    internal static class UnixMutex {
        internal static bool Unix { get { return Environment.OSVersion.Platform == PlatformID.Unix; } }
        static readonly List<FileStream> held = new List<FileStream>();
        const string Folder = "/tmp/QuaratraVPN.locks";
        static FileStream Open(string name) {
            // The folder and its lock files are open to every user, like a Global\ mutex.
            if (!Directory.Exists(Folder)) { Directory.CreateDirectory(Folder); LocalStore.chmod(Folder, 0x1FF); }
            // Backslashes become dots, so Global\QuaratraVPN.Desktop.Running maps to the single
            // file Global.QuaratraVPN.Desktop.Running.lock rather than a subpath.
            string path = Path.Combine(Folder, name.Replace('\\', '.') + ".lock");
            var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            LocalStore.chmod(path, 0x1B6);
            return file;
        }
        internal static bool Take(string name, int timeout) {
            var file = Open(name);
            // Retries every 100 ms until the first byte locks or timeout milliseconds pass. A
            // timeout of 0 still makes one attempt.
            for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(100)) {
                // On success the stream stays in held and is never disposed, so the lock lasts
                // until the process ends.
                try { file.Lock(0, 1); lock (held) held.Add(file); return true; }
                catch (IOException) { if (clock.ElapsedMilliseconds >= timeout) { file.Dispose(); return false; } }
            }
        }
        internal static bool Present(string name) {
            using (var file = Open(name)) {
                // If the byte can be locked and released at once, nobody holds it. An IOException
                // means another holder has it.
                try { file.Lock(0, 1); file.Unlock(0, 1); return false; } catch (IOException) { return true; }
            }
        }
    }

    public static class InstallerCleanup {
        public const string PresenceName = @"Global\QuaratraVPN.Desktop.Running";
        public static string UserMutexName { get { return @"Local\QuaratraVPN." + LocalStore.CurrentUser().Value; } }
        public static bool AppRunning() { return MutexPresent(PresenceName) || MutexPresent(UserMutexName); }
        public static bool MutexPresent(string name) {
            if (UnixMutex.Unix) return UnixMutex.Present(name);
            // A mutex that exists but denies access still counts as present.
            try { using (Mutex.OpenExisting(name)) return true; }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
        }
        public static int Prepare() {
            int result = Execute(AppRunning, () => Engine.Status().HasValue, Engine.OwnedService, () => Engine.IsAdministrator,
                ProxyRecovery.Recover, () => Engine.Disconnect());
            // Cleanup runs only after Execute allowed it, so nothing is removed while the app runs
            // or a foreign tunnel is up.
            if (result == 0) {
                try {
                    LocalMachineData.Clear();
                    LocalAccountData.ClearInstallationUsers();
                    DesktopPreferences.RemoveOwnedStartup(System.Reflection.Assembly.GetExecutingAssembly().Location);
                } catch { return 20; }
            }
            return result;
        }
        public static int Execute(Func<bool> running, Func<bool> serviceExists, Func<bool> owned, Func<bool> administrator, Action restoreProxy, Func<System.Threading.Tasks.Task> stopTunnel) {
            try {
                if (running()) return 10;
                bool service = serviceExists();
                // A tunnel service that isn't ours, or that needs administrator rights we lack, is
                // refused before anything changes.
                if (service && (!owned() || !administrator())) return 20;
                restoreProxy();
                // The proxy is restored before the tunnel is stopped. The stop is awaited
                // synchronously, and its exceptions reach the catch and give 20.
                if (service) stopTunnel().GetAwaiter().GetResult();
                return 0;
            } catch { return 20; }
        }
    }
}
