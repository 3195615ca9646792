/*
 * Runs one full-tunnel VPN session in this process or hands the work to a broker, and manages the
 * WireGuard tunnel service and its config file. When UseBroker is set, status, connect and
 * disconnect go through BrokerClient. Otherwise ConnectLocal builds a FullVpnRecovery session over
 * an Xray tunnel and publishes it in fullSession, and Disconnect or StopForExit tears it down. A
 * lock on transportGate guards connectionEpoch, fullSession and pendingConnect, and every teardown
 * bumps the epoch so that a connect still in flight sees it is stale and drops its session. Run
 * launches wireguard.exe and wg.exe, and OwnedService checks the registry before the service is
 * queried or removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Quaratra {
    public static class Engine {
        public const string TunnelName="Quaratra";
        public const string ServiceName="WireGuardTunnel$Quaratra";
        internal static bool UseBroker;
        internal static bool ServiceRuntime;
        static readonly object transportGate=new object();
        static volatile FullVpnRecovery fullSession;
        static volatile bool connecting;
        /// <summary>
        /// Incremented by each connect start and by each Disconnect or StopForExit, and read or
        /// written only under transportGate. A connect whose captured value no longer matches has
        /// been superseded.
        /// </summary>
        static int connectionEpoch;
        /// <summary>
        /// Cancellation source of the connect in progress, so a teardown can cancel it. Only the
        /// connect that set it clears it, found by reference comparison.
        /// </summary>
        static CancellationTokenSource pendingConnect;
        static string lastFullError;
        /// <summary>
        /// Also true while a local connect is still running before any session is published, so
        /// RequireDisconnected blocks profile changes in the middle of a connect.
        /// </summary>
        public static bool FullActive { get {
            if(UseBroker) return BrokerClient.Snapshot.owned&&BrokerClient.Snapshot.active;
            // The volatile field is copied once, so the null check and the member access see the
            // same session.
            var session=fullSession;
            return connecting||(session!=null&&session.Active);
        } }
        public static bool FullConnected { get {
            if(UseBroker) return BrokerClient.Snapshot.connected;
            var session=fullSession;
            return session!=null&&session.Connected;
        } }
        internal static bool FullAccessCurrent { get {
            var session=fullSession;
            return session!=null&&session.AccessValid;
        } }
        public static string FullInterfaceName { get {
            var session=fullSession;
            return session==null?null:session.InterfaceName;
        } }
        public static int FullProcessId { get {
            var session=fullSession;
            return session==null?0:session.ProcessId;
        } }
        public static string LastFullError { get {
            if(UseBroker) return BrokerClient.Snapshot.error==null?null:BrokerError.Message(BrokerClient.Snapshot.error);
            var session=fullSession;
            // The live session's own error wins. lastFullError keeps the failure message after a
            // failed connect has cleared the session.
            return session!=null&&session.LastError!=null?session.LastError:lastFullError;
        } private set { lastFullError=value; } }
        public static void NetworkChanged() {
            if(UseBroker) return;
            var session=fullSession; if(session!=null) session.NetworkChanged();
        }
        public static readonly string ConfigFolder=Path.Combine(Environment.GetFolderPath
            (Environment.SpecialFolder.CommonApplicationData),"QuaratraVPN");
        public static readonly string ConfigFile=Path.Combine(ConfigFolder,"Quaratra.conf.dpapi");
        public static string WireGuardPath { get{return Path.Combine(Environment.GetFolderPath
            (Environment.SpecialFolder.ProgramFiles),"WireGuard","wireguard.exe");} }
        public static string WgPath { get { return Path.Combine(Environment.GetFolderPath
            (Environment.SpecialFolder.ProgramFiles),"WireGuard","wg.exe"); } }
        public static bool Available { get { return XrayTunnel.Available; } }
        public static bool IsAdministrator { get {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);
        } }
        public static async Task<CommandResult> Run(string file,string arguments,
                                                    string stdin,int timeoutMilliseconds=12000) {
            using(var process=new Process()) {
                process.StartInfo=new ProcessStartInfo(file,arguments) {
                    UseShellExecute=false,CreateNoWindow=true,
                    RedirectStandardOutput=true,RedirectStandardError=true,
                    RedirectStandardInput=true
                };
                process.Start();
                // Both redirected streams start draining before the wait, so a child that fills a
                // pipe buffer cannot stall until the timeout.
                var output=process.StandardOutput.ReadToEndAsync();
                var error=process.StandardError.ReadToEndAsync();
                if(stdin!=null) {
                    await process.StandardInput.WriteAsync(stdin).ConfigureAwait(false);
                }
                // Input is closed even when stdin is null, so the child sees end of input instead
                // of waiting for more.
                process.StandardInput.Close();
                // WaitForExit blocks, so it runs on the thread pool. On timeout, which defaults to
                // 12000 ms, the kill is best effort and a TimeoutException follows.
                if(!await System.Threading.Tasks.Task.Run(()=>process.WaitForExit(timeoutMilliseconds)).ConfigureAwait(false)) {
                    try { process.Kill(); } catch { }
                    throw new System.TimeoutException("Превышено время ожидания VPN-службы.");
                }
                // The stderr text is awaited only to drain it and is then discarded. The result
                // carries just the exit code and the trimmed stdout.
                await error.ConfigureAwait(false);
                return new CommandResult{Code=process.ExitCode,
                    Output=(await output.ConfigureAwait(false)).Trim()};
            }
        }
        public static Task<string[]> GenerateKeys() { return DeviceKeys.Create(); }
        public static ServiceControllerStatus? Status() {
            // Null means no such service can be queried, because ServiceController throws
            // InvalidOperationException for a service that is not installed.
            try { using(var controller=new ServiceController(ServiceName))
                return controller.Status; }
            catch(InvalidOperationException) { return null; }
            // Mono has no service manager to ask, so no tunnel service exists there.
            catch(NotImplementedException) { return null; }
        }
        /// <summary>
        /// Throws while a local or brokered session is active, or when AccountPolicy refuses a
        /// profile change for the current service status.
        /// </summary>
        public static void RequireDisconnected() {
            if(FullActive||!AccountPolicy.CanChangeProfile(Status()))
                throw new InvalidOperationException("Сначала отключите VPN и дождитесь остановки подключения.");
        }
        public static bool OwnedService() {
            using(RegistryKey key=Registry.LocalMachine.OpenSubKey
                (@"SYSTEM\CurrentControlSet\Services\WireGuardTunnel$Quaratra")) {
                if(key==null) return false;
                string image=key.GetValue("ImagePath","") as string;
                // The service counts as owned only if ImagePath splits into exactly three
                // arguments: this wireguard.exe path, "/tunnelservice", and this ConfigFile. Paths
                // are compared case-insensitively. A fourth argument or a different config path
                // yields false.
                var arguments=NativeCommandLine.Split(image);
                return arguments.Length==3
                    &&string.Equals(arguments[0],WireGuardPath,StringComparison.OrdinalIgnoreCase)
                    &&arguments[1]=="/tunnelservice"
                    &&string.Equals(arguments[2],ConfigFile,StringComparison.OrdinalIgnoreCase);
            }
        }
        public static Task Connect(DeviceProfile profile) {
            if(UseBroker) throw new InvalidOperationException("Для подключения нужен аккаунт Потока.");
            return ConnectLocal(profile,CancellationToken.None,false);
        }
        internal static Task Connect(DeviceProfile profile,AccountSession session,bool filterAds){
            // Without the broker, the filter choice is stored on the profile before the local
            // connect uses it.
            if(!UseBroker) { profile.FilterAds=filterAds; return ConnectLocal(profile,CancellationToken.None,false); }
            return BrokerClient.Connect(profile,session,filterAds);
        }
        internal static async Task ConnectLocal(DeviceProfile profile,CancellationToken external,bool authorized) {
            if(!IsAdministrator) throw new InvalidOperationException("Для подключения требуются права администратора.");
            if(!Available) throw new InvalidOperationException("Компонент VPN отсутствует. Переустановите Поток.");
            if(connecting) throw new InvalidOperationException("Дождитесь завершения текущего подключения.");
            // In service runtime any existing tunnel service, even an owned one, is refused rather
            // than replaced.
            if(ServiceRuntime) { var stale=Status();
                if(stale.HasValue)
                    throw new InvalidOperationException("Сначала остановите прежнее подключение Потока и повторите установку.");
            }
            // An owned leftover service or session is torn down first. A foreign service aborts
            // the connect before anything is changed.
            if(Status().HasValue||fullSession!=null) {
                if(Status().HasValue&&!OwnedService())
                    throw new InvalidOperationException("Имя Quaratra занято другим туннелем. Его настройки не изменены.");
                await Disconnect().ConfigureAwait(false);
            }
            LastFullError=null;
            connecting=true;
            // Linking the token means either the caller's token or a teardown's Cancel stops the
            // start.
            var startCancellation=CancellationTokenSource.CreateLinkedTokenSource(external);
            int epoch;
            lock(transportGate) { epoch=++connectionEpoch; pendingConnect=startCancellation; }
            Exception initialError=null;
            try {
                try {
                    if(!authorized) await XrayPoolPolicy.RefreshForConnection(profile,
                        action=>{lock(transportGate){if(epoch!=connectionEpoch)return false;action();return true;}},
                        startCancellation.Token).ConfigureAwait(false);
                    startCancellation.Token.ThrowIfCancellationRequested();
                    // The session gets a factory that starts a fresh Xray tunnel for each attempt,
                    // plus a delegate that refreshes the profile through Api.
                    var session=new FullVpnRecovery(profile,async stop=>{
                        var tunnel=await XrayTunnel.Start(profile,stop).ConfigureAwait(false);
                        return new XrayRecoveryTransport(tunnel);
                    },(guard,stop)=>Api.Refresh(profile,guard,stop,ServiceRuntime?_=>{}:(Action<DeviceProfile>)null),
                    null,null,null,true);
                    // If a teardown ran between creating and publishing the session, the session
                    // is disposed and the connect is cancelled, so a stale session never lands in
                    // fullSession.
                    lock(transportGate) { if(epoch!=connectionEpoch) { session.Dispose(); throw new OperationCanceledException(); }
                        fullSession=session; }
                    // Cancellation during StartInitial calls RequestStop. Disposing the
                    // registration afterwards stops later cancellations from reaching this
                    // session.
                    var registration=startCancellation.Token.Register(session.RequestStop);
                    try { await session.StartInitial().ConfigureAwait(false); }
                    finally { registration.Dispose(); }
                    // Cancellation that arrives after a successful start still counts as a
                    // failure.
                    startCancellation.Token.ThrowIfCancellationRequested();
                } catch(Exception error) { initialError=error; }
            } finally { connecting=false; lock(transportGate) { if(ReferenceEquals(pendingConnect,startCancellation)) pendingConnect=null; } startCancellation.Dispose(); }
            // Any failure leads to a full Disconnect. If that also throws, a generic message
            // replaces the original error. Otherwise the sanitized error is stored and rethrown
            // with the notice that the normal connection is back.
            if(initialError!=null) { try { await Disconnect().ConfigureAwait(false); }
                catch { throw new InvalidOperationException(
                    "Подключение не подтверждено, а остановить VPN автоматически не удалось. Нажмите «Отключить» или выйдите из приложения через меню в трее."); }
                LastFullError = VpnConnectionChecks.SafeFailure(initialError);
                throw new InvalidOperationException(LastFullError+" VPN отключён, обычное подключение восстановлено.");
            }
        }
        public static async Task Disconnect() {
            if(UseBroker) { await BrokerClient.Disconnect(false).ConfigureAwait(false); return; }
            if(!IsAdministrator) throw new InvalidOperationException("Для отключения требуются права администратора.");
            FullVpnRecovery session;
            CancellationTokenSource pending;
            // Bumping the epoch makes an in-flight connect discard its session instead of
            // publishing it.
            lock(transportGate) { connectionEpoch++; session=fullSession; pending=pendingConnect; }
            if(pending!=null) { try { pending.Cancel(); } catch(ObjectDisposedException) { } }
            if(session!=null) session.RequestStop();
            if(session!=null) await session.Stop().ConfigureAwait(false);
            // The field is cleared only if it still holds the stopped session, so a session
            // published by a newer connect survives.
            lock(transportGate) { if(ReferenceEquals(fullSession,session)) fullSession=null; }
            var status=Status();
            // The service is removed only if it is owned. A non-zero exit code throws, and the
            // config file is then left in place.
            if(status.HasValue) {
                if(!OwnedService())
                    throw new InvalidOperationException("Туннель Quaratra принадлежит другой программе; остановка отменена.");
                var result=await Run(WireGuardPath,
                    "/uninstalltunnelservice "+TunnelName,null).ConfigureAwait(false);
                if(result.Code!=0)
                    throw new InvalidOperationException("Не удалось остановить службу VPN.");
            }
            if(File.Exists(ConfigFile)) File.Delete(ConfigFile);
        }
        /// <summary>
        /// Detaches and disposes the session synchronously without awaiting Stop, and leaves the
        /// tunnel service and config file untouched.
        /// </summary>
        public static void StopForExit() {
            if(UseBroker){BrokerClient.Close();return;}
            FullVpnRecovery session; CancellationTokenSource pending; lock(transportGate) { connectionEpoch++; session=fullSession; fullSession=null;
                pending=pendingConnect; }
            if(pending!=null) { try { pending.Cancel(); } catch(ObjectDisposedException) { } }
            if(session!=null) session.Dispose();
        }
        public static async Task<long> LatestHandshake() {
            // A result of 0 means no handshake is known: the tool is missing, the process is not
            // elevated, the service is foreign, or wg failed.
            if(!File.Exists(WgPath)||!IsAdministrator||!OwnedService()) return 0;
            var result=await Run(WgPath,"show "+TunnelName+" latest-handshakes",
                null,2500).ConfigureAwait(false);
            if(result.Code!=0) return 0;
            long latest=0;
            // Each line is expected as a peer key and a timestamp. For example, "KEY\t42" splits
            // into two columns and 42 is parsed. The largest value across peers is kept, and lines
            // of any other shape are skipped.
            foreach(string line in result.Output.Split('\n')) {
                string[] columns=line.Trim().Split(
                    new[]{'\t',' '},StringSplitOptions.RemoveEmptyEntries);
                long value;
                if(columns.Length==2&&long.TryParse(columns[1],out value))
                    latest=Math.Max(latest,value);
            }
            return latest;
        }
    }
}
