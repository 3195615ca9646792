/*
 * Starts and supervises an xray process that carries all Windows IPv4 traffic through a TUN
 * interface. Start first checks the device profile, administrator rights and the SHA-256 of both
 * bundled files, and takes an exclusive lock file. It then picks the physical outbound interface
 * and a transport whose egress has already been proven, writes a JSON config, has xray test it,
 * and runs xray inside a job. It waits for the TUN interface to come up and returns the tunnel
 * only after an egress probe through the normal OS path succeeds. Connected then depends on a
 * proof younger than 80 seconds, which Recheck renews, and Dispose (reached from Stop or from any
 * failed Start) releases everything in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;

namespace Quaratra
{
    public sealed class XrayTunnel : IDisposable
    {
        public const string Version = "26.11.9";
        public const string Host = "vpn-server.example";
        public const string ServerIp = "203.0.113.10";
        public const string WebSocketPath = "/quaratra-xray-v1";
        /// <summary>
        /// Expected hex digests for the two bundled files; ValidFile compares them ignoring case
        /// before any launch.
        /// </summary>
        public const string BinarySha256 = "87d8d1d52a615c6ce610659133067e2431dc32abefb63ad1f62ff45ab0793af1";
        public const string WintunSha256 = "828702752efa9faedabdd5ad05b7a650091f35a0c59fa3ff1b55ff36f8af7065";
        /// <summary>
        /// A monotonic clock, so changing the wall clock cannot stretch or shorten a proof's age.
        /// </summary>
        private readonly Stopwatch verificationClock = Stopwatch.StartNew();
        /// <summary>
        /// -1 means no proof yet; ProofRecent rejects negative values.
        /// </summary>
        private double lastVerifiedMilliseconds = -1;
        /// <summary>
        /// The public IPv4 addresses accepted as proof of egress. Start recomputes them from the
        /// live profile once a transport is selected.
        /// </summary>
        private string[] expectedIps;
        /// <summary>
        /// The physical interface chosen at start. Recheck and CanRecover fail once
        /// OutboundInterfaceSelection no longer reports it as current.
        /// </summary>
        private OutboundInterface outboundBinding;
        private TunRuntimeProbe runtimeProbe;
        private PoolAccessLease accessLease;
        /// <summary>
        /// Backing delegate for TransportExited, updated without locks by the custom add and remove
        /// accessors.
        /// </summary>
        private Action transportExited;
        private Process process;
        private KillOnCloseJob job;
        /// <summary>
        /// Held open with FileShare.None for the tunnel's lifetime so that a second Start fails. It
        /// is released last in Dispose.
        /// </summary>
        private FileStream exclusiveLock;
        /// <summary>
        /// Path of the generated config. It is deleted once the TUN interface is up, and again by
        /// Dispose if still set.
        /// </summary>
        private string configFile;
        /// <summary>
        /// Stays 0 until Dispose's CompareExchange sets it to 1; it is read through a volatile read
        /// in Disposed.
        /// </summary>
        private int disposeState;

        public static string ComponentFolder
        { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "components", "xray"); } }

        public static string BinaryPath
        { get { return Path.Combine(ComponentFolder, "xray.exe"); } }

        public static string WintunPath
        { get { return Path.Combine(ComponentFolder, "wintun.dll"); } }

        /// <summary>
        /// Checks only that both files exist; Start also verifies their hashes.
        /// </summary>
        public static bool Available
        { get { return File.Exists(BinaryPath) && File.Exists(WintunPath); } }

        public string InterfaceName { get; private set; }
        public bool Verified { get; private set; }
        public DateTime ConnectedUtc { get; private set; }
        public DateTime LastVerifiedUtc { get; private set; }
        public string PublicIpv4 { get; private set; }
        public bool UsesPool { get; private set; }
        internal bool AccessCurrent
        { get { return accessLease != null && accessLease.Current; } }
        /// <summary>
        /// These are the same three preconditions Recheck needs before it will probe.
        /// </summary>
        internal bool CanRecover
        { get { return Running && InterfaceReady() && OutboundInterfaceSelection.IsCurrent(outboundBinding); } }
        /// <summary>
        /// Passes a newer profile to the lease whose state AccessCurrent reports.
        /// </summary>
        internal void RefreshAccess(DeviceProfile profile) { accessLease.Refresh(profile); }

        public int ProcessId
        {
            get
            {
                // Copies the field to a local first so a concurrent Dispose that nulls it cannot
                // cause a null dereference. Any exception from Id is reported as 0.
                try { Process value = process; return value == null ? 0 : value.Id; }
                catch { return 0; }
            }
        }

        public bool Running
        {
            get
            {
                // Any exception, for example from a disposed Process, reads as not running.
                try { Process value = process; return !Disposed && value != null && !value.HasExited; }
                catch { return false; }
            }
        }

        public bool Connected
        {
            get
            {
                // All five conditions must hold at once: a proof exists, access is current, the
                // process is alive, the interface is up with its gateway address, and the proof is
                // under 80 seconds old.
                return Verified && AccessCurrent && Running && InterfaceReady()
                    && ProofRecent(lastVerifiedMilliseconds, verificationClock.Elapsed.TotalMilliseconds);
            }
        }

        public event Action TransportExited
        {
            // Reads the current delegate, combines it, and swaps it in only if nobody changed it
            // meanwhile. Otherwise it retries, so concurrent subscribers are never lost.
            add { Action current, updated; do { current = transportExited;
                updated = current == null ? value : (Action)Delegate.Combine(current, value);
            } while (Interlocked.CompareExchange(ref transportExited, updated, current) != current); }
            // Same compare-and-swap retry as add. Removing from an empty list leaves null.
            remove { Action current, updated; do { current = transportExited;
                updated = current == null ? null : (Action)Delegate.Remove(current, value);
            } while (Interlocked.CompareExchange(ref transportExited, updated, current) != current); }
        }

        private bool Disposed { get { return Thread.VolatileRead(ref disposeState) != 0; } }

        /// <summary>
        /// Example: verifiedAt 10000 and now 89999 gives 79999 &lt; 80000, so true; now 90000 gives
        /// false. A clock reading before verifiedAt, or verifiedAt -1, also gives false.
        /// </summary>
        internal static bool ProofRecent(double verifiedAt, double now)
        { return verifiedAt >= 0 && now >= verifiedAt && now - verifiedAt < 80000; }

        /// <param name="address">Запоминается только после прохождения полной точной проверки.</param>
        private void ConfirmEgress(string address)
        {
            // Sets every proof field together; Verified is set last, after the timestamps are in
            // place.
            PublicIpv4 = address;
            LastVerifiedUtc = DateTime.UtcNow;
            lastVerifiedMilliseconds = verificationClock.Elapsed.TotalMilliseconds;
            Verified = true;
        }

        public static void ValidateSettings(XraySettings value)
        {
            Guid id;
            if (value == null || value.protocol != "vless" || value.transport != "ws" ||
                value.server != ServerIp || value.port != 443 || value.serverName != Host ||
                value.path != WebSocketPath || !Guid.TryParseExact(value.id, "D", out id) || id == Guid.Empty ||
                value.dns == null || value.dns.Length < 1 || value.dns.Length > 2 ||
                value.dns.Distinct().Count() != value.dns.Length ||
                value.dns.Any(delegate(string x) { return x != "1.1.1.1" && x != "1.0.0.1"; }) ||
                value.mtu < 1280 || value.mtu > 1420)
            { throw new InvalidOperationException("Сервер прислал неподдерживаемые настройки полного VPN. Обновите Поток."); }
        }

        public static void ValidateProfile(DeviceProfile profile)
        {
            // Checks in order: server URL, presence of settings, the settings themselves, each
            // pool, the mode flags that need pools, and key separation.
            if (profile == null || Validation.ServerUrl(profile.ServerUrl) != "https://" + Host)
            { throw new InvalidOperationException("Полный VPN этого сервера не поддерживается приложением."); }
            if (profile.Xray == null)
            { throw new InvalidOperationException("Сервер ещё не подготовил полный VPN для устройства. Повторите подключение позже."); }
            ValidateSettings(profile.Xray);
            // Each pool is checked against the device id and the VPN key; the HTTPS pool is also
            // checked against the regular pool, which may be null.
            if (profile.XrayPool != null) { XrayPoolPolicy.Validate(profile.XrayPool, profile.DeviceId, profile.Xray.id); }
            if (profile.XrayHttpsPool != null)
            { XrayHttpsPoolPolicy.Validate(profile.XrayHttpsPool, profile.DeviceId, profile.Xray.id, profile.XrayPool); }
            // Each pool mode flag requires the pools it depends on, so combined mode implies a
            // non-null XrayPool.
            if (profile.UseHttpsPool && profile.XrayHttpsPool == null) { throw new InvalidOperationException("Резерв HTTPS недоступен."); }
            if (profile.UseCombinedPool && (profile.XrayPool == null || profile.XrayHttpsPool == null))
            { throw new InvalidOperationException("Общий пул недоступен."); }
            // Rejects a VPN key equal to the device id in any letter case.
            if (string.Equals(profile.Xray.id, profile.DeviceId, StringComparison.OrdinalIgnoreCase))
            { throw new InvalidOperationException("Сервер не выдал отдельный ключ полного VPN."); }
        }

        /// <param name="outboundName">Сетевой интерфейс основного обычного канала. xray должен использовать его жёстко.</param>
        /// <param name="sourceIpv4">локальный IPv4 выбранного канала Internet; null только для явно допущенного
        /// автоматического режима без безопасно определённого канала.</param>
        public static string BuildConfig(DeviceProfile profile, string interfaceName, string outboundName = "auto", string sourceIpv4 = null)
        {
            ValidateProfile(profile);
            // The name must be the prefix plus exactly 8 lowercase hex digits, which is the shape
            // Start produces from a GUID.
            if (!Regex.IsMatch(interfaceName ?? "", "^Quaratra-Xray-[a-f0-9]{8}$"))
            { throw new ArgumentException("Некорректное имя VPN-интерфейса."); }
            // Requires a non-blank name of at most 256 characters with no control characters; the
            // default "auto" passes.
            if (string.IsNullOrWhiteSpace(outboundName) || outboundName.Length > 256 || outboundName.Any(char.IsControl))
            { throw new ArgumentException("Некорректный исходящий интерфейс."); }
            XraySettings value = profile.Xray;
            // True in regular pool mode, in HTTPS pool mode, and in combined mode, since
            // ValidateProfile makes combined mode require XrayPool. Any of these hands the whole
            // config to XrayPoolPolicy.
            bool hardFailover = profile.XrayPool != null || profile.UseHttpsPool;
            if (hardFailover)
            {
                // Both branches pass their JSON through OutboundSourceBinding.Apply with the same
                // source address.
                return OutboundSourceBinding.Apply(XrayPoolPolicy.BuildTunConfig(profile, interfaceName, outboundName), sourceIpv4);
            }
            // Single-server config: logging is fully off, with one TUN inbound and one vless
            // outbound.
            Dictionary<string, object> config = new Dictionary<string, object>();
            config.Add("log", new { access = "none", error = "none", loglevel = "none" });
            config.Add("inbounds", new[]
            {
                new
                {
                    tag = "quaratra-tun",
                    protocol = "tun",
                    sniffing = RussianRoutingPolicy.Sniffing(),
                    settings = new
                    {
                        name = interfaceName,
                        description = "Quaratra VPN",
                        MTU = value.mtu,
                        gateway = new string[] { "172.31.253.1/30" },
                        dns = VpnDnsPolicy.Effective(profile),
                        autoSystemRoutingTable = new string[] { "0.0.0.0/0" },
                        autoOutboundsInterface = outboundName,
                        exclude = new string[] { "dns", "misconfigtun" }
                    }
                }
            });
            List<object> outbounds = new List<object>();
            // vless over WebSocket inside TLS 1.2 or later, with certificate checking left on,
            // only http/1.1 offered, and a 20-second WebSocket heartbeat.
            outbounds.Add(new
            {
                tag = "quaratra-vless",
                protocol = "vless",
                settings = new { address = value.server, port = value.port, id = value.id, encryption = "none" },
                streamSettings = new
                {
                    network = "ws",
                    security = "tls",
                    tlsSettings = new { serverName = value.serverName, allowInsecure = false, minVersion = "1.2", alpn = new string[] { "http/1.1" } },
                    wsSettings = new { path = value.path, host = value.serverName, heartbeatPeriod = 20 }
                }
            });
            config.Add("outbounds", outbounds);
            // The routing policy receives the dictionary before serialization and can change it in
            // place.
            RussianRoutingPolicy.Apply(config, profile, outboundName);
            return OutboundSourceBinding.Apply(new JavaScriptSerializer().Serialize(config), sourceIpv4);
        }

        public static bool ValidFile(string path, string hash)
        {
            // Missing files and reparse points fail without being read. BitConverter gives
            // hyphenated hex, so the hyphens are stripped before a case-insensitive compare.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { return false; }
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            { return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), hash, StringComparison.OrdinalIgnoreCase); }
        }

        public static ProcessStartInfo StartInfo(string file, bool test)
        {
            // The separator is appended so that a sibling folder sharing the config folder's name
            // prefix does not pass. Quotes are rejected because the path is quoted inside the
            // argument string.
            string fullFile = Path.GetFullPath(file);
            if (fullFile.IndexOf('"') >= 0 || !fullFile.StartsWith(Path.GetFullPath(Engine.ConfigFolder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            { throw new ArgumentException("Настройки VPN должны находиться в защищённом каталоге."); }
            // With test true, "-test" makes xray only check the config and exit.
            var info = new ProcessStartInfo(BinaryPath, "run " + (test ? "-test " : "") + "-format json -c \"" + fullFile + "\"");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WorkingDirectory = ComponentFolder;
            // Keys are copied to an array first so entries can be removed while looping. Proxy
            // variables, XRAY_ and V2RAY_ settings, certificate overrides and GODEBUG are removed
            // so the inherited environment cannot change the child's networking or TLS trust.
            foreach (string key in info.EnvironmentVariables.Keys.Cast<string>().ToArray())
            {
                if (key.IndexOf("proxy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    key.StartsWith("XRAY_", StringComparison.OrdinalIgnoreCase) ||
                    key.StartsWith("V2RAY_", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("SSL_CERT_FILE", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("SSL_CERT_DIR", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("GODEBUG", StringComparison.OrdinalIgnoreCase))
                { info.EnvironmentVariables.Remove(key); }
            }
            return info;
        }

        public static Task<XrayTunnel> Start(DeviceProfile profile) { return Start(profile, CancellationToken.None); }

        /// <summary>
        /// Каждая проверка ограничена отдельно: зависший сервер
        /// не сможет заблокировать подключение бесконечно.
        /// </summary>
        public static async Task<XrayTunnel> Start(DeviceProfile profile, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            FullVpnDiagnostic.Clear();
            ValidateProfile(profile);
            if (!Engine.IsAdministrator) { throw new InvalidOperationException("Для подключения требуются права администратора."); }
            if (!ValidFile(BinaryPath, BinarySha256) || !ValidFile(WintunPath, WintunSha256))
            { throw new InvalidOperationException("Компонент полного VPN отсутствует или повреждён. Переустановите Поток."); }
            // Created before the try so every later failure reaches Dispose through the catch
            // blocks.
            XrayTunnel tunnel = new XrayTunnel();
            // The first 8 hex digits of a fresh GUID; this matches the regex in BuildConfig.
            tunnel.InterfaceName = "Quaratra-Xray-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            tunnel.UsesPool = profile.XrayPool != null;
            tunnel.expectedIps = XrayPoolPolicy.ExpectedIps(profile);
            // The lease is built from the original profile. AccessCurrent is checked again after
            // each long wait, and a revocation throws AccessRevokedException.
            tunnel.accessLease = new PoolAccessLease(profile, null, null);
            // These locals track the stage reached. Each stage updates them before its risky work,
            // so a generic failure is recorded with the right section, kind and readiness flags.
            string failedSection = "runtime";
            string failedKind = "process";
            string failedOutbound = "unknown";
            bool failedRouteReady = false;
            bool failedProxyReady = false;
            OutboundInterface failedRoute = null;
            TunRouteSnapshot failedSnapshot = null;
            try
            {
                cancellation.ThrowIfCancellationRequested();
                // Guards against a live adapter that already has the freshly generated name.
                if (NetworkInterface.GetAllNetworkInterfaces().Any(delegate(NetworkInterface x) { return x.Name == tunnel.InterfaceName; }))
                { throw new InvalidOperationException("Имя VPN-интерфейса занято. Повторите подключение."); }
                LocalStore.SecureDirectory(Engine.ConfigFolder, true);
                string lockFile = Path.Combine(Engine.ConfigFolder, "full-vpn.lock");
                // A reparse-point lock file is refused before it is opened.
                if (File.Exists(lockFile) && (File.GetAttributes(lockFile) & FileAttributes.ReparsePoint) != 0)
                { throw new InvalidOperationException("Некорректный файл блокировки полного VPN."); }
                // With FileShare.None, a second holder gets IOException, which becomes the
                // "already in use" message.
                try
                { tunnel.exclusiveLock = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException)
                { throw new InvalidOperationException("Полный VPN уже используется другим окном или пользователем Windows."); }
                // Runs only once the lock is held, so another instance that holds the same lock
                // cannot lose its config file.
                CleanupStaleConfigs();
                failedSection = "route";
                failedKind = "unavailable";
                OutboundInterface route = OutboundInterfaceSelection.Resolve();
                failedRoute = route;
                failedOutbound = route.Kind;
                tunnel.outboundBinding = route;
                failedSection = "transport";
                failedKind = "unknown";
                // The selection gets the physical source address and a callback that reports
                // revoked access. Its Proof is an egress probe taken before any Windows route
                // changes.
                TransportSelection selectedTransport = await TransportFallback.Select(profile, cancellation, route.SourceIpv4,
                    delegate { return tunnel.AccessCurrent; }).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                DeviceProfile liveProfile = TransportFallback.LiveProfile(profile, selectedTransport.Profile);
                // Recomputed from the live profile, which can differ from the original; this time
                // HTTPS pool mode also counts.
                tunnel.UsesPool = liveProfile.XrayPool != null || liveProfile.UseHttpsPool;
                tunnel.expectedIps = XrayPoolPolicy.ExpectedIps(liveProfile);
                InternetProbeResult routeProof = selectedTransport.Proof;
                // The proof must succeed and report one of the expected addresses. A successful
                // probe with any other address is recorded as "wrong-egress".
                if (routeProof == null || !routeProof.Success || Array.IndexOf(tunnel.expectedIps, routeProof.PublicIpv4) < 0)
                {
                    string failure = routeProof == null ? "unknown" : routeProof.Success ? "wrong-egress" : routeProof.Failure;
                    failedProxyReady = false;
                    failedKind = failure;
                    throw new VpnConnectionException("Не удалось подтвердить передачу данных через Xray до включения VPN-маршрутов Windows. Скопируйте диагностику для проверки. Режим «Только YouTube» можно использовать отдельно.");
                }
                failedProxyReady = true;
                failedSection = "tun-interface";
                failedKind = "process";
                if (!tunnel.AccessCurrent) { throw new AccessRevokedException(); }
                // The physical route is checked again after each long wait, because a network
                // change makes the pinned interface stale.
                if (!OutboundInterfaceSelection.IsCurrent(route))
                {
                    failedSection = "route";
                    failedKind = "network";
                    throw new VpnConnectionException("Сетевое подключение изменилось во время проверки. Повторите подключение Потока.");
                }
                // The probe is reserved before the config is built, its Apply edits the config
                // text, and its reservation is released just before the real launch.
                tunnel.runtimeProbe = TunRuntimeProbe.Reserve();
                tunnel.configFile = Path.Combine(Engine.ConfigFolder, "xray-" + Guid.NewGuid().ToString("N") + ".json");
                byte[] json = Encoding.UTF8.GetBytes(tunnel.runtimeProbe.Apply(BuildConfig(liveProfile, tunnel.InterfaceName, route.Name, route.SourceIpv4), tunnel.UsesPool));
                try
                {
                    // CreateNew fails if the random file name already exists. Flush(true) writes
                    // the bytes to disk before xray reads them.
                    using (FileStream stream = new FileStream(tunnel.configFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { stream.Write(json, 0, json.Length); stream.Flush(true); }
                }
                finally { Array.Clear(json, 0, json.Length); }

                ProcessStartInfo validationInfo = StartInfo(tunnel.configFile, true);
                // Both streams are redirected and read concurrently from the start, so a full pipe
                // cannot stall the validator.
                validationInfo.RedirectStandardOutput = true;
                validationInfo.RedirectStandardError = true;
                using (Process validator = new Process { StartInfo = validationInfo })
                {
                    cancellation.ThrowIfCancellationRequested();
                    validator.Start();
                    Task<string> readOut = validator.StandardOutput.ReadToEndAsync();
                    Task<string> readErr = validator.StandardError.ReadToEndAsync();
                    try
                    {
                        // WaitForExit(15000) runs on the pool while Bounded adds cancellation. A
                        // false result means xray was still running after 15 seconds.
                        bool exited = await TransportProbe.Bounded(Task.Run(delegate { return validator.WaitForExit(15000); }), cancellation).ConfigureAwait(false);
                        if (!exited) { throw new InvalidOperationException("Компонент VPN не завершил проверку настроек."); }
                        await TransportProbe.Bounded(Task.WhenAll(readOut, readErr), cancellation).ConfigureAwait(false);
                        if (validator.ExitCode != 0)
                        { throw new InvalidOperationException("Компонент VPN не принял настройки сервера."); }
                    }
                    finally
                    {
                        // Kills a validator left running by a timeout or cancellation, and
                        // swallows its errors so the original exception survives. Observe keeps
                        // faults from the read tasks from going unobserved.
                        try { if (!validator.HasExited) { validator.Kill(); validator.WaitForExit(1000); } } catch { }
                        Observe(readOut); Observe(readErr);
                    }
                }
                cancellation.ThrowIfCancellationRequested();
                if (!tunnel.AccessCurrent) { throw new AccessRevokedException(); }
                if (!OutboundInterfaceSelection.IsCurrent(route))
                {
                    failedSection = "route";
                    failedKind = "network";
                    throw new VpnConnectionException("Сетевое подключение изменилось во время запуска. Повторите подключение Потока.");
                }
                // The job is created before launch and passed to XrayNativeProcess.Start along
                // with the start info.
                tunnel.job = new KillOnCloseJob();
                tunnel.runtimeProbe.ReleaseReservation();
                tunnel.process = XrayNativeProcess.Start(StartInfo(tunnel.configFile, false), tunnel.job);
                tunnel.process.EnableRaisingEvents = true;
                // After Dispose this does nothing, so a deliberate stop never raises
                // TransportExited. Otherwise it clears Verified and calls one snapshot of the
                // subscribers.
                tunnel.process.Exited += delegate
                {
                    if (!tunnel.Disposed)
                    {
                        tunnel.Verified = false;
                        Action handler = tunnel.transportExited;
                        if (handler != null) { handler(); }
                    }
                };
                // Polls every 250 ms for up to 25 seconds, and stops early if the process exits or
                // the interface comes up.
                Stopwatch creationWindow = Stopwatch.StartNew();
                while (creationWindow.Elapsed < TimeSpan.FromSeconds(25) && tunnel.Running && !tunnel.InterfaceReady())
                {
                    if (!tunnel.AccessCurrent) { throw new AccessRevokedException(); }
                    await Task.Delay(250, cancellation).ConfigureAwait(false);
                }
                cancellation.ThrowIfCancellationRequested();
                if (!tunnel.AccessCurrent) { throw new AccessRevokedException(); }
                // Recorded as route-ready only if the process is alive and the interface has its
                // gateway address.
                failedRouteReady = tunnel.Running && tunnel.InterfaceReady();
                if (!failedRouteReady)
                { throw new VpnConnectionException("Связь через Xray проверена, но Windows не запустила VPN-интерфейс. Скопируйте диагностику для проверки."); }
                // The config holds the key and is no longer needed once the interface exists.
                tunnel.DeleteConfig();

                // Итоговая проверка умышленно использует стандартный путь ОС.
                failedSection = "tun-internet";
                failedKind = "unknown";
                InternetProbeResult final = null;
                // Up to three probes with 2 seconds between them and none after the last, so at
                // most 4 seconds of pauses plus probe time. Each attempt first checks the process,
                // cancellation and access.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    if (!tunnel.Running) { failedSection = "runtime"; failedKind = "process"; throw new VpnConnectionException("Компонент полного VPN неожиданно остановился."); }
                    cancellation.ThrowIfCancellationRequested();
                    if (!tunnel.AccessCurrent) { throw new AccessRevokedException(); }
                    final = await VpnDiagnostics.ProbeExpectedEgress(tunnel.expectedIps, null, cancellation).ConfigureAwait(false);
                    cancellation.ThrowIfCancellationRequested();
                    if (!tunnel.AccessCurrent) { throw new AccessRevokedException(); }
                    if (!OutboundInterfaceSelection.IsCurrent(route))
                    {
                        failedSection = "route";
                        failedKind = "network";
                        throw new VpnConnectionException("Сетевое подключение изменилось. Повторите подключение Потока.");
                    }
                    if (final.Success && tunnel.Running && tunnel.InterfaceReady())
                    {
                        tunnel.ConfirmEgress(final.PublicIpv4);
                        // The connect time equals the first successful proof time.
                        tunnel.ConnectedUtc = tunnel.LastVerifiedUtc;
                        FullVpnDiagnostic.Clear();
                        return tunnel;
                    }
                    if (attempt < 2) { await Task.Delay(2000, cancellation).ConfigureAwait(false); }
                }
                string packetFailure = final == null ? "unknown" : final.Failure;
                failedKind = packetFailure;
                try
                {
                    // Diagnostic capture has its own bound, and any failure inside it is swallowed
                    // so the tunnel error below is still thrown. UserHint then receives a null
                    // snapshot.
                    failedSnapshot = await TransportProbe.Bounded(TunRouteDiagnostics.Capture(tunnel.InterfaceName, route,
                        VpnDnsPolicy.Effective(liveProfile), tunnel.expectedIps, cancellation, delegate(CancellationToken stop)
                        { return tunnel.runtimeProbe.Check(tunnel.expectedIps, stop); }), cancellation).ConfigureAwait(false);
                }
                catch { }
                cancellation.ThrowIfCancellationRequested();
                throw new VpnConnectionException("Связь через Xray до включения TUN проверена, но доступ через TUN не подтверждён. " + TunRouteDiagnostics.UserHint(failedSnapshot));
            }
            catch (OperationCanceledException) { tunnel.Dispose(); throw; }
            catch
            {
                // Cancellation is rethrown by the earlier catch without a diagnostic record. Every
                // other exception records the stage reached, then disposes the tunnel.
                FullVpnDiagnostic.Record(failedSection, failedKind, failedProxyReady, failedRouteReady, failedOutbound, failedSnapshot);
                tunnel.Dispose();
                throw;
            }
        }

        public Task<bool> Recheck() { return Recheck(CancellationToken.None); }

        /// <summary>
        /// Одной только живой ссылки на процесс недостаточно: выход в интернет проверяется заново.
        /// </summary>
        public async Task<bool> Recheck(CancellationToken cancellation)
        {
            // A proof is only attempted while the process, interface and pinned route are all
            // still valid; otherwise Verified is cleared at once.
            if (!Running || !InterfaceReady() || !OutboundInterfaceSelection.IsCurrent(outboundBinding))
            {
                Verified = false;
                return false;
            }
            // Any exception, including cancellation, clears Verified before it is rethrown.
            try
            {
                cancellation.ThrowIfCancellationRequested();
                InternetProbeResult probe = await VpnDiagnostics.ProbeExpectedEgress(expectedIps, null, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                // State is checked again after the probe, since the process or route may change
                // while it runs.
                if (probe.Success && Running && InterfaceReady()
                    && OutboundInterfaceSelection.IsCurrent(outboundBinding))
                {
                    ConfirmEgress(probe.PublicIpv4);
                    return true;
                }
                Verified = false;
                return false;
            }
            catch { Verified = false; throw; }
        }

        private bool InterfaceReady()
        {
            try
            {
                // Requires the exact generated name, an Up status and the TUN gateway address. A
                // NetworkInformationException reads as not ready.
                return NetworkInterface.GetAllNetworkInterfaces().Any(delegate(NetworkInterface x)
                {
                    return x.Name == InterfaceName && x.OperationalStatus == OperationalStatus.Up &&
                        x.GetIPProperties().UnicastAddresses.Any(delegate(UnicastIPAddressInformation a) { return a.Address.ToString() == "172.31.253.1"; });
                });
            }
            catch (NetworkInformationException) { return false; }
        }

        private static void Observe(Task task)
        {
            // Runs only for faulted tasks. Reading Exception marks the fault as observed, so it is
            // not reported as an unobserved task exception.
            task.ContinueWith(delegate(Task done) { GC.KeepAlive(done.Exception); },
                CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        private void DeleteConfig()
        {
            // Safe to call repeatedly; the field is nulled even when the file is already gone.
            if (configFile != null && File.Exists(configFile)) { File.Delete(configFile); }
            configFile = null;
        }

        /// <summary>
        /// Убирает только предыдущие файлы этой программы.
        /// </summary>
        private static void CleanupStaleConfigs()
        {
            // The wildcard is looser than the regex, so only "xray-" plus 32 lowercase hex digits
            // plus ".json", inside the folder and not a reparse point, is deleted.
            string root = Path.GetFullPath(Engine.ConfigFolder) + Path.DirectorySeparatorChar;
            foreach (string path in Directory.EnumerateFiles(Engine.ConfigFolder, "xray-*.json", SearchOption.TopDirectoryOnly))
            {
                string full = Path.GetFullPath(path);
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                    !Regex.IsMatch(Path.GetFileName(full), "^xray-[a-f0-9]{32}\\.json$") ||
                    (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) { continue; }
                File.Delete(full);
            }
        }

        /// <summary>
        /// Dispose can block for seconds on the graceful stop and WaitForExit(3000), so it runs on
        /// the thread pool.
        /// </summary>
        public Task Stop() { return Task.Run(delegate { Dispose(); }); }

        public void Dispose()
        {
            // Only the first call proceeds; later calls return at once.
            if (Interlocked.CompareExchange(ref disposeState, 1, 0) != 0) { return; }
            Verified = false;
            try
            {
                // Stops gracefully first, then disposes the job, then kills the process if it is
                // still alive. The nested finally blocks still release the probe, the config and
                // finally the lock even if stopping throws.
                if (process != null) { XrayNativeProcess.StopGracefully(process); }
                if (job != null) { job.Dispose(); job = null; }
                if (process != null)
                {
                    try { if (!process.HasExited) { process.Kill(); process.WaitForExit(3000); } }
                    catch { }
                    process.Dispose(); process = null;
                }
            }
            finally
            {
                try { if (runtimeProbe != null) { runtimeProbe.Dispose(); runtimeProbe = null; } outboundBinding = null; }
                finally
                {
                    try { DeleteConfig(); }
                    finally { if (exclusiveLock != null) { exclusiveLock.Dispose(); exclusiveLock = null; } }
                }
            }
        }
    }
}
