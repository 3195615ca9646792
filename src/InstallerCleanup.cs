using System;
using System.Security.Principal;
using System.Threading;

namespace Quaratra {
    public static class InstallerCleanup {
        /// <summary>
        /// Machine-wide presence mutex; the per-user name below also catches an instance running
        /// under the current account only.
        /// </summary>
        public const string PresenceName = @"Global\QuaratraVPN.Desktop.Running";
        public static string UserMutexName { get { return @"Local\QuaratraVPN." + WindowsIdentity.GetCurrent().User.Value; } }
        public static bool AppRunning() { return MutexPresent(PresenceName) || MutexPresent(UserMutexName); }
        public static bool MutexPresent(string name) {
            // Access denied still means the mutex exists, so an unreadable mutex counts as a
            // running app.
            try { using (Mutex.OpenExisting(name)) return true; }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
        }
        public static int Prepare() {
            // Exit codes: 0 done, 10 app still running, 20 refused or failed.
            int result = Execute(AppRunning, () => Engine.Status().HasValue, Engine.OwnedService, () => Engine.IsAdministrator,
                ProxyRecovery.Recover, () => Engine.Disconnect());
            // Data is deleted only after the tunnel check passed and the tunnel was stopped; any
            // failure here also yields 20.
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
                // A tunnel service this process does not own, or cannot control without elevation,
                // is left untouched.
                if (service && (!owned() || !administrator())) return 20;
                // Proxy is restored before the tunnel stops, and even when no service exists.
                restoreProxy();
                if (service) stopTunnel().GetAwaiter().GetResult();
                return 0;
            } catch { return 20; }
        }
    }
}
