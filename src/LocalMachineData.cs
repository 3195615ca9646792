/*
 * Clears machine-wide VPN data, either directly with administrator rights or by relaunching this
 * executable elevated with --clear-machine-state. A broker setup routes the clear through the
 * broker instead.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace Quaratra {
    public static class LocalMachineData {
        public static void Clear() {
            if (!Engine.IsAdministrator) throw new System.InvalidOperationException("Для очистки системных данных VPN нужны права администратора.");
            // The tunnel must be down, and any existing service must be ours, before the folder is
            // touched.
            Engine.RequireDisconnected();
            if (Engine.Status().HasValue && !Engine.OwnedService()) throw new System.InvalidOperationException("Чужой туннель не изменён.");
            LocalAccountData.ClearMachineFolder();
        }
        public static async Task ClearFromWindow() {
            if (Engine.UseBroker) { await BrokerClient.Disconnect(true); return; }
            // Without a config folder there is nothing to clear, so no elevation prompt is shown.
            if (!System.IO.Directory.Exists(Engine.ConfigFolder)) return;
            if (Engine.IsAdministrator) Clear();
            else {
                using (var process = Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, "--clear-machine-state") {
                    UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })) {
                    // Waits up to 30 seconds off the calling thread. No process, a timeout or a
                    // nonzero exit code all end in the same error.
                    if (process == null || !await Task.Run(() => process.WaitForExit(30000)) || process.ExitCode != 0)
                        throw new System.InvalidOperationException("Не удалось очистить системные данные. Повторите выход и подтвердите запрос Windows.");
                }
            }
        }
    }
}
