/*
 * Dispatches the process by command-line flag, then runs the tray desktop, and builds the routing
 * and DNS parts of a proxy-core configuration. Program.Main first handles the single-purpose
 * modes: hosting or managing the broker service, self-test and VPN diagnostics, machine cleanup, a
 * proxy bridge check that reads JSON from standard input, and off-screen rendering of forms to PNG
 * files. Otherwise it takes a per-user single-instance lock, recovers proxy settings, and loops
 * between sign-in and MainForm until the user closes without signing out. RussianRoutingPolicy
 * lazily loads an embedded rule list once, checks its hash and shape, and writes outbounds, DNS
 * servers and ordered routing rules into a caller's config dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Quaratra
{
    internal sealed partial class PaymentMethodForm : Form
    {
        internal int MethodId { get; private set; }
    }

    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Set before any branch runs, so every mode below shares it; this assigns the protocol
            // set rather than adding to it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Exact single-flag modes come first; any exception while installing trust or running
            // the service becomes exit code 1.
            if (args.Length == 1 && args[0] == "--broker-service")
            {
                try
                {
                    BrokerInstaller.TrustedInstallation(true);
                    // ServiceBase.Run blocks until the service stops, so this flag is in place for
                    // the whole service lifetime.
                    Engine.ServiceRuntime = true;
                    ServiceBase.Run(new BrokerService());
                    return 0;
                }
                catch { return 1; }
            }
            if (args.Length == 1 && args[0] == "--install-broker")
            {
                return BrokerInstaller.Install();
            }
            if (args.Length == 1 && args[0] == "--prepare-broker-update")
            {
                return BrokerInstaller.PrepareUpdate();
            }
            if (args.Length == 1 && args[0] == "--remove-broker")
            {
                return BrokerInstaller.Remove();
            }
            // Unlike the exact single-flag checks, these two flags are found anywhere in the
            // argument list, so they still fire when combined with other flags.
            if (args.Contains("--self-test"))
            {
                return SelfTests.Run();
            }
            if (args.Contains("--diagnose-vpn"))
            {
                // The report task is awaited synchronously because Main is not async;
                // --probe-internet only widens what the report checks.
                Console.WriteLine(VpnDiagnostics.Report(args.Contains("--probe-internet")).GetAwaiter().GetResult());
                return 0;
            }
            // Broker removal runs first, and a nonzero result is returned as is, skipping
            // installer cleanup.
            if (args.Length == 1 && args[0] == "--prepare-uninstall")
            {
                int removed = BrokerInstaller.Remove();
                if (removed != 0) return removed;
                return InstallerCleanup.Prepare();
            }
            if (args.Length == 1 && args[0] == "--disconnect-saved-vpn")
            {
                try
                {
                    // Exit codes here: 2 when not elevated, 1 on any failure, 0 on success.
                    if (!Engine.IsAdministrator) return 2;
                    SavedVpnDisconnect.Stop().GetAwaiter().GetResult();
                    return 0;
                }
                catch { return 1; }
            }
            if (args.Length == 1 && args[0] == "--clear-machine-state")
            {
                try
                {
                    if (!Engine.IsAdministrator) return 2;
                    // The saved VPN is stopped before its machine data is cleared, so nothing is
                    // still running against the removed data.
                    SavedVpnDisconnect.Stop().GetAwaiter().GetResult();
                    LocalMachineData.Clear();
                    return 0;
                }
                catch { return 1; }
            }
            if (args.Length == 1 && args[0] == "--test-proxy-bridge")
            {
                try
                {
                    // The buffer is one char larger than the 8192 limit, so a read that fills all
                    // 8193 slots proves the input was too long and is rejected rather than
                    // silently cut.
                    char[] raw = new char[8193];
                    int length = Console.In.ReadBlock(raw, 0, raw.Length);
                    if (length > 8192) throw new ArgumentException();
                    var input = new JavaScriptSerializer().Deserialize<BridgeTestInput>(new string(raw, 0, length));
                    // The raw input is wiped once deserialized, so the buffer does not keep a copy
                    // after the check.
                    Array.Clear(raw, 0, raw.Length);
                    YouTubeProxy.TestBridge(input).GetAwaiter().GetResult();
                    Console.WriteLine("PASS: local bridge, remote TLS, inner YouTube TLS/204, non-YouTube rejection. No proxy settings changed.");
                    return 0;
                }
                catch (Exception ex)
                {
                    // Only the exception type name is printed, never its message.
                    Console.Error.WriteLine("FAIL: bridge check (" + ex.GetType().Name + "). No proxy settings changed.");
                    return 1;
                }
            }
            // Every console-only mode has returned by now; WinForms requires these two calls
            // before the first window is created, so they must stay ahead of every form below.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Navigation preview takes a section name in args[1] and the PNG path in args[2].
            if (args.Length == 3 && args[0] == "--render-navigation-preview")
            {
                using (var form = new MainForm(false, true, false))
                {
                    form.PreviewSubscription();
                    form.PreviewSection(args[1]).GetAwaiter().GetResult();
                    form.ShowInTaskbar = false;
                    // Zero opacity and a far off-screen position let the form lay out and paint
                    // without being seen; DoEvents pumps those messages before capture.
                    form.Opacity = 0;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new System.Drawing.Point(-30000, -30000);
                    form.Show();
                    Application.DoEvents();
                    // The bitmap matches the form's outer size, and Theme.DrawToBitmap fills it
                    // before it is saved as PNG.
                    using (var image = new System.Drawing.Bitmap(form.Width, form.Height))
                    {
                        Theme.DrawToBitmap(form, image, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                        image.Save(args[2], System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                return 0;
            }
            // The remaining preview modes take exactly two arguments, with the output PNG path in
            // args[1].
            if (args.Length == 2 && (args[0] == "--render-payment-preview" || args[0] == "--render-login-preview" || args[0] == "--render-preview" || args[0] == "--render-system-proxy-preview" || args[0] == "--render-support-preview" || args[0] == "--render-support-history-preview" || args[0] == "--render-subscription-preview" || args[0] == "--render-account-dashboard-preview" || args[0] == "--render-account-plans-preview" || args[0] == "--render-account-devices-preview" || args[0] == "--render-account-reset-preview" || args[0] == "--render-account-reset-code-preview" || args[0] == "--render-access-preview" || args[0] == "--render-account-preview" || args[0] == "--render-compact-preview" || args[0] == "--render-compact-bottom-preview"))
            {
                // Order of the tests decides the form: the support prefix covers both support
                // flags, the account prefix covers every other --render-account- flag, and any
                // flag not matched falls through to MainForm.
                using (Form form = args[0] == "--render-payment-preview" ? (Form)new PaymentMethodForm(new[] { 44, 36 })
                    : args[0].StartsWith("--render-support-", StringComparison.Ordinal) ? new SupportForm(null, true, false)
                    : args[0] == "--render-login-preview" ? new AccountForm(null, true, null, true)
                    : args[0].StartsWith("--render-account-", StringComparison.Ordinal) ? new AccountForm(null, true, null, false)
                    : args[0] == "--render-access-preview" ? new SetupForm(null)
                    : (Form)new MainForm(false, true, false))
                {
                    // Each cast matches the form chosen above for that exact flag, so only the
                    // listed flags reach these page switches.
                    if (args[0] == "--render-support-history-preview") ((SupportForm)form).PreviewHistory();
                    if (args[0] == "--render-subscription-preview") ((MainForm)form).PreviewSubscription();
                    if (args[0] == "--render-system-proxy-preview") ((MainForm)form).PreviewSystemProxyMode(true);
                    if (args[0] == "--render-account-dashboard-preview") ((AccountForm)form).PreviewPage("dashboard");
                    if (args[0] == "--render-account-plans-preview") ((AccountForm)form).PreviewPage("plans");
                    if (args[0] == "--render-account-devices-preview") ((AccountForm)form).PreviewPage("devices");
                    if (args[0] == "--render-account-reset-preview") ((AccountForm)form).PreviewPage("reset");
                    if (args[0] == "--render-account-reset-code-preview") ((AccountForm)form).PreviewPage("reset-code");
                    form.ShowInTaskbar = false; form.Opacity = 0;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new System.Drawing.Point(-30000, -30000);
                    form.Show(); Application.DoEvents();
                    if (args[0] == "--render-compact-preview" || args[0] == "--render-compact-bottom-preview")
                    {
                        // Compact previews shrink the form into a 1366 by 700 area, and the extra
                        // DoEvents lets the new layout settle before capture.
                        Theme.FitToArea(form, new Rectangle(0, 0, 1366, 700));
                        Application.DoEvents();
                        if (args[0] == "--render-compact-bottom-preview")
                        {
                            // Only direct children of the form are checked; each auto-scrolling
                            // panel is set to vertical offset 10000, which WinForms limits to the
                            // scrollable range, so it ends at the bottom.
                            foreach (Control item in form.Controls)
                                if (item is Panel && ((Panel)item).AutoScroll)
                                    ((Panel)item).AutoScrollPosition = new System.Drawing.Point(0, 10000);
                            Application.DoEvents();
                        }
                    }
                    using (var image = new System.Drawing.Bitmap(form.Width, form.Height))
                    {
                        Theme.DrawToBitmap(form, image, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                        image.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                return 0;
            }
            string mutexName = InstallerCleanup.UserMutexName;
            // Mono on Unix has no service manager to host the broker service, so there the desktop
            // takes Engine's local path for the privileged steps.
            Engine.UseBroker = !UnixMutex.Unix;
            // Created without ownership; WaitOne below decides whether this process becomes the
            // single desktop instance.
            using (var mutex = new Mutex(false, mutexName))
            {
                // Without --connect-ui the lock is tried once with no wait; with it the process
                // waits up to 10000 ms for the holder to let go.
                bool immediate = !args.Contains("--connect-ui");
                bool entered = false;
                try
                {
                    entered = mutex.WaitOne(immediate ? 0 : 10000);
                }
                catch (AbandonedMutexException) { entered = true; }
                // Mono on Unix keeps named mutexes inside one process; there a locked file carries the name.
                if (entered && UnixMutex.Unix) entered = UnixMutex.Take(mutexName, immediate ? 0 : 10000);
                // On this path Main returns before the try whose finally releases the mutex, so
                // ReleaseMutex only runs when the lock is held.
                if (!entered)
                {
                    // A silent account check while Quaratra is already running has no useful owner to wake.
                    if (!args.Contains("--background") && !DesktopWakeup.ShowExisting())
                        MessageBox.Show("Поток уже открыт. Нажмите на его значок рядом с часами Windows.", "Поток");
                    return 0;
                }
                try
                {
                    // Proxy recovery runs before any window; a failure ends the process with 1,
                    // and the message is shown only when not in background mode.
                    try { ProxyRecovery.Recover(); }
                    catch
                    {
                        if (!args.Contains("--background"))
                            MessageBox.Show("Не удалось восстановить настройки прокси после прошлого запуска. Проверьте параметры прокси Windows и повторите запуск.", "Поток");
                        return 1;
                    }
                    // The presence mutex is opened without ownership and kept open while the
                    // sign-in loop runs; on Unix a file lock under the same name is taken without
                    // waiting.
                    using (var presenceOwner = new Mutex(false, InstallerCleanup.PresenceName))
                    {
                        if (UnixMutex.Unix) UnixMutex.Take(InstallerCleanup.PresenceName, 0);
                        // True only on the first pass; after a sign-out it goes false, so
                        // --background and --connect-ui shape only the first pass and every later
                        // pass shows the sign-in form.
                        bool startSilently = true;
                        while (true)
                        {
                            AuthenticatedAccount sessionAccount = null;
                            // Background start never shows sign-in: it refreshes the saved
                            // session, clears the store only when the failure means the session
                            // expired, and exits with 0 when no account results.
                            if (startSilently && args.Contains("--background"))
                            {
                                try
                                {
                                    var savedSession = AccountStore.Load();
                                    if (savedSession != null) sessionAccount = AuthenticatedAccount.Refresh(savedSession).GetAwaiter().GetResult();
                                }
                                catch (Exception ex) { if (AccountPolicy.SessionExpired(ex)) AccountStore.Clear(); }
                                if (sessionAccount == null)
                                {
                                    return 0;
                                }
                                try
                                {
                                    var saved = LocalStore.Load();
                                    // If saved local VPN data does not belong to this account
                                    // while a saved-VPN disconnect is available, the background
                                    // start exits without binding the account.
                                    if (saved != null && !sessionAccount.Owns(saved) && SavedVpnDisconnect.Available)
                                    {
                                        return 0;
                                    }
                                    AccountLocalLifecycle.Bind(sessionAccount).GetAwaiter().GetResult();
                                }
                                catch
                                {
                                    // Account check is advisory. It must never create, delete,
                                    // migrate or move local VPN data at startup.
                                    return 0;
                                }
                            }
                            else
                            {
                                using (var login = new AccountForm(null, false, null, true))
                                {
                                    // Reading Handle creates the native window now, before
                                    // DesktopWakeup is attached to the form.
                                    _ = login.Handle;
                                    using (var wake = new DesktopWakeup(login, () => { login.Show(); login.WindowState = FormWindowState.Normal; login.Activate(); login.BringToFront(); }))
                                    {
                                        // A cancelled dialog or one without an authenticated
                                        // account ends the program with 0.
                                        if (login.ShowDialog() != DialogResult.OK || login.Authentication == null)
                                        {
                                            return 0;
                                        }
                                        sessionAccount = login.Authentication;
                                    }
                                }
                            }
                            // The first flag is true only on the first pass with --connect-ui and
                            // without --background; the third is true only on a first background
                            // pass.
                            using (var form = new MainForm(startSilently && args.Contains("--connect-ui") && !args.Contains("--background"), false, startSilently && args.Contains("--background"), sessionAccount))
                            {
                                _ = form.Handle;
                                using (var wake = new DesktopWakeup(form)) Application.Run(form);
                                // Only an explicit sign-out loops back to sign-in; any other close
                                // ends the process.
                                if (!form.SignedOut)
                                {
                                    return 0;
                                }
                            }
                            startSilently = false;
                        }
                    }
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }

    /// <summary>
    /// Builds the Xray-style outbounds, DNS block and routing rules that send RU-listed traffic
    /// direct and video and catch-all traffic through the VPN outbound or balancer.
    /// </summary>
    internal static class RussianRoutingPolicy
    {
        /// <summary>
        /// Parse compares the resource's SHA-256 hex against this value case-insensitively, so any
        /// change to the embedded JSON needs this constant updated.
        /// </summary>
        internal const string ResourceSha256 = "8d30770aee21e75536f2b246d2d93ba17855bf91a2e8fd5b69f7b8cbcff23695";
        internal const string SourceCommit = "c50286e52b8f6497af083871747d4b49a4bb77a2";
        internal const string DirectTag = "quaratra-ru-direct";
        internal const string DnsTag = "quaratra-dns";
        internal const string DirectDnsTag = "quaratra-dns-direct";
        internal const string VpnDnsTag = "quaratra-dns-vpn";
        /// <summary>
        /// Load runs once, on first use of Domains or Ipv4; Lazy's default mode caches an
        /// exception, so a missing or bad resource fails the same way on every later access.
        /// </summary>
        static readonly Lazy<RoutingSnapshot> Snapshot = new Lazy<RoutingSnapshot>(Load);
        sealed class RoutingSnapshot { internal string[] Domains, Ipv4; }
        /// <summary>
        /// The whole resource is copied into memory so the hash covers exactly the bytes that are
        /// then parsed.
        /// </summary>
        static RoutingSnapshot Load()
        {
            byte[] bytes;
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Quaratra.RussianRouting.json"))
            {
                if (stream == null) throw new InvalidOperationException("Не найдены встроенные правила подключения. Переустановите Поток.");
                using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); bytes = memory.ToArray(); }
            }
            return Parse(bytes);
        }
        /// <summary>
        /// The hash is checked before deserializing; BitConverter yields dash-separated hex, so the
        /// dashes are removed before comparing.
        /// </summary>
        static RoutingSnapshot Parse(byte[] bytes)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                if (!string.Equals(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""), ResourceSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Встроенные правила подключения повреждены. Переустановите Поток.");
            var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
            string[] raw = ((System.Collections.IEnumerable)values["domains"]).Cast<string>().ToArray();
            string[] addresses = ((System.Collections.IEnumerable)values["ipv4"]).Cast<string>().ToArray();
            // The file must hold exactly 11 domains and 11 IPv4 entries, with no duplicates in
            // either list.
            if (raw.Length != 11 || addresses.Length != 11 ||
                raw.Distinct().Count() != raw.Length || addresses.Distinct().Count() != addresses.Length)
                throw new InvalidOperationException("Встроенные правила подключения неполные.");
            // "+.example.org" becomes "domain:example.org", matching the name and its subdomains;
            // "example.org" becomes "full:example.org", matching only that name.
            return new RoutingSnapshot { Domains = raw.Select(d => d.StartsWith("+.", StringComparison.Ordinal) ? "domain:" + d.Substring(2) : "full:" + d).ToArray(), Ipv4 = addresses };
        }
        /// <summary>
        /// Runs the same hash and shape checks on caller bytes without touching the cached
        /// snapshot.
        /// </summary>
        internal static void ValidateResourceForTest(byte[] bytes)
        {
            Parse(bytes);
        }
        /// <summary>
        /// Clones are returned so callers cannot change the cached arrays.
        /// </summary>
        internal static string[] Domains { get { return (string[])Snapshot.Value.Domains.Clone(); } }
        internal static string[] Ipv4 { get { return (string[])Snapshot.Value.Ipv4.Clone(); } }
        internal static object Sniffing() { return new { enabled = true, destOverride = new[] { "http", "tls", "quic" }, routeOnly = true }; }
        internal static object Direct(string tag, string outboundName)
        {
            // The interface name must be non-blank, at most 256 chars and free of control chars;
            // "auto" maps to an empty interface value.
            if (string.IsNullOrWhiteSpace(outboundName) || outboundName.Length > 256 || outboundName.Any(char.IsControl))
                throw new ArgumentException("Некорректный исходящий интерфейс.");
            return new { tag, protocol = "freedom", settings = new { domainStrategy = "ForceIPv4" },
                streamSettings = new { sockopt = new Dictionary<string, object> { { "interface", outboundName == "auto" ? "" : outboundName } } } };
        }
        /// <summary>
        /// Static hosts let control names resolve without any upstream query, and each backup IP
        /// gets its own host name pointing to itself.
        /// </summary>
        static object Dns(DeviceProfile profile)
        {
            var hosts = new Dictionary<string, object> {
                { "control.example", "203.0.113.10" }, { "quaratra.control.example", "203.0.113.10" }, { "quaratra.203.0.113.10.sslip.io", "203.0.113.10" }
            };
            foreach (string ip in ControlHttp.BackupIps)
                hosts.Add(ip == "203.0.113.20" ? "ru.control.example" : "quaratra-clash." + ip + ".sslip.io", ip);
            string[] upstreams;
            // With ad filtering the single DoH upstream's host name is pinned in hosts to two
            // addresses, so reaching it needs no DNS; otherwise two DoH upstreams given by IP are
            // used.
            if (profile.FilterAds)
            {
                hosts.Add("dns.adguard-dns.com", new[] { "94.140.14.14", "94.140.15.15" });
                upstreams = new[] { "https://dns.adguard-dns.com/dns-query" };
            }
            else upstreams = new[] { "https://1.1.1.1/dns-query", "https://1.0.0.1/dns-query" };
            var servers = new List<object>();
            // Three server groups in order: video and proof names tagged VPN, RU names tagged
            // direct, then a catch-all tagged VPN; with two upstreams this yields 6 servers, with
            // ad filtering 3.
            AddDnsServers(servers, upstreams, VideoDomains.Select(d => "domain:" + d).Concat(ProofDomains).ToArray(), VpnDnsTag, true);
            AddDnsServers(servers, upstreams, Domains, DirectDnsTag, true);
            AddDnsServers(servers, upstreams, null, VpnDnsTag, false);
            return new { hosts, queryStrategy = "UseIPv4", disableFallbackIfMatch = true, tag = VpnDnsTag, servers };
        }
        /// <summary>
        /// Each upstream gives one server entry; finalQuery is true only for the last upstream of a
        /// group, and a null domain list makes the group a catch-all.
        /// </summary>
        static void AddDnsServers(List<object> servers, string[] upstreams, string[] domains, string tag, bool matched)
        {
            // Packet tagging feeds V2Ray's in-memory DNS policy. The IP fallback is skipped only
            // when a real upstream has matched the domain; complex-rule diagnostics must close
            // instead of silently resolving the domain through its direct network.
            for (int i = 0; i < upstreams.Length; i++)
            {
                var server = new System.Collections.Generic.Dictionary<string, object> {
                    { "address", upstreams[i] }, { "tag", tag }, { "skipFallback", matched }, { "finalQuery", i == upstreams.Length - 1 }, { "queryStrategy", "UseIPv4" } };
                if (domains != null) server["domains"] = domains;
                servers.Add(server);
            }
        }
        /// <summary>
        /// Bare names; call sites add the "domain:" prefix so subdomains match too.
        /// </summary>
        internal static readonly string[] VideoDomains = new[] { "youtube.com", "youtube.ru", "youtu.be", "youtube-nocookie.com",
            "googlevideo.com", "ytimg.com", "ggpht.com", "youtubei.googleapis.com", "youtube.googleapis.com",
            "youtubeembeddedplayer.googleapis.com", "yt3.googleusercontent.com", "yt.be", "youtubekids.com", "youtubeeducation.com" };
        /// <summary>
        /// Already prefixed "full:", so only these exact names match and are sent with the video
        /// domains.
        /// </summary>
        static readonly string[] ProofDomains = new[] { "full:api.ipify.org", "full:ipv4.icanhazip.com" };
        /// <summary>
        /// The domain list is optional; without it the rule matches all traffic from the inbound.
        /// </summary>
        static Dictionary<string, object> VpnRule(string inbound, bool pool, string[] domains = null)
        {
            var rule = new Dictionary<string, object> { { "type", "field" }, { "inboundTag", new[] { inbound } } };
            // A pool sends traffic to the "quaratra-auto" balancer. Without a pool it goes to the
            // single "quaratra-vless" outbound.
            rule[pool ? "balancerTag" : "outboundTag"] = pool ? "quaratra-auto" : "quaratra-vless";
            if (domains != null) rule["domain"] = domains;
            return rule;
        }
        /// <summary>
        /// Expects config["outbounds"] to already be a List&lt;object&gt;; the cast throws
        /// otherwise.
        /// </summary>
        internal static void Apply(Dictionary<string, object> config, DeviceProfile profile, string outboundName)
        {
            var outbounds = (List<object>)config["outbounds"];
            outbounds.Add(Direct("quaratra-control", outboundName));
            outbounds.Add(Direct(DirectTag, outboundName));
            outbounds.Add(new { tag = DnsTag, protocol = "dns", settings = new { } });
            config["dns"] = Dns(profile);
            // A pool is used when an Xray pool is set or the HTTPS pool is on, and only then are
            // balancers added.
            bool pool = profile.XrayPool != null || profile.UseHttpsPool;
            // Rules match first to last: direct-tagged DNS, VPN-tagged DNS, port 53 to the DNS
            // outbound, control IPs direct, video names to VPN, RU names direct, TCP 443 to VPN,
            // RU IPs direct, then the rest to VPN. So TCP 443 to an RU IP with an unlisted name
            // goes VPN, while port 80 goes direct.
            var rules = new List<object> {
                new { type = "field", inboundTag = new[] { DirectDnsTag }, outboundTag = DirectTag },
                VpnRule(VpnDnsTag, pool),
                new { type = "field", inboundTag = new[] { "quaratra-tun" }, port = "53", network = "tcp,udp", outboundTag = DnsTag },
                new { type = "field", inboundTag = new[] { "quaratra-tun" }, ip = new[] { "203.0.113.10/32" }.Concat(ControlHttp.BackupIps.Select(ip => ip + "/32")).ToArray(), port = "443,9443", network = "tcp", outboundTag = "quaratra-control" },
                VpnRule("quaratra-tun", pool, VideoDomains.Select(d => "domain:" + d).Concat(ProofDomains).ToArray()),
                new { type = "field", inboundTag = new[] { "quaratra-tun" }, domain = Domains, network = "tcp", outboundTag = DirectTag },
                // Keep direct TCP for a known RU service until TLS identifies a YouTube/Google
                // inner SNI; then the existing greedy VPN rule can capture the same connection.
                VpnTlsRule(pool), new { type = "field", inboundTag = new[] { "quaratra-tun" }, ip = Ipv4, network = "tcp", outboundTag = DirectTag },
                VpnRule("quaratra-tun", pool) };
            // IPOnDemand matches domain rules by name and resolves a target's IP only when an IP
            // rule is reached.
            var routing = new Dictionary<string, object> { { "domainStrategy", "IPOnDemand" }, { "rules", rules } };
            if (pool) routing["balancers"] = XrayPoolPolicy.Balancers();
            config["routing"] = routing;
        }
        /// <summary>
        /// The catch-all VPN rule narrowed to TCP port 443, placed ahead of the RU IPv4 direct
        /// rule.
        /// </summary>
        static object VpnTlsRule(bool pool)
        {
            var rule = VpnRule("quaratra-tun", pool);
            rule["network"] = "tcp"; rule["port"] = "443"; return rule;
        }
    }
}
