/*
 * Collects VPN health information on Windows: it checks whether the current user's proxy settings
 * point at a loopback address, runs concurrent HTTPS probes to confirm internet access and the
 * public IPv4 egress, and builds a JSON diagnostic report. Probes share one cancellation source,
 * so the first acceptable result cancels the rest. Failures from all probes are reduced to one
 * category by a fixed priority order. That category picks the user-facing message and the small
 * failure file written to the local store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Quaratra {
    public static class VpnDiagnostics {
        /// <summary>
        /// Any exception while reading the snapshot or the registry is treated as "no conflict" and
        /// returns false, so a diagnostic report never fails on this check.
        /// </summary>
        public static bool HasLocalProxyConflict() {
            try {
                ProxySnapshot windows = new WindowsProxySettings().Read();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    // A missing key gives an empty string, and a non-string value gives null;
                    // IsLoopbackProxy rejects both before parsing.
                    string manual = key == null ? "" : key.GetValue("ProxyServer", "") as string;
                    return IsLoopbackProxy(windows.Flags, manual, windows.AutoUrl);
                }
            } catch { return false; }
        }
        public static bool IsLoopbackProxy(int flags, string manual, string pac) {
            // Bit 4 of flags enables the auto-config URL check and bit 2 enables the manual list;
            // each list is ignored when its bit is clear.
            if ((flags & 4) != 0 && LoopbackAddress(pac)) return true;
            if ((flags & 2) == 0 || String.IsNullOrWhiteSpace(manual)) return false;
            foreach (string raw in manual.Split(';')) {
                string value = raw.Trim();
                int equals = value.IndexOf('=');
                if (equals >= 0) value = value.Substring(equals + 1).Trim();
                // A scheme is prefixed only when none is present, because Uri.TryCreate with
                // UriKind.Absolute rejects a bare "host:port".
                if (LoopbackAddress(value.IndexOf("://", StringComparison.Ordinal) >= 0 ? value : "http://" + value)) return true;
            }
            return false;
        }
        static bool LoopbackAddress(string value) {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && (String.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) || IsLoopbackIp(uri.Host));
        }
        static bool IsLoopbackIp(string value) {
            IPAddress address;
            // Uri.Host keeps the brackets on IPv6 literals, so "[::1]" is trimmed to "::1" before
            // parsing.
            return IPAddress.TryParse(value.Trim('[', ']'), out address) && IPAddress.IsLoopback(address);
        }
        public static async Task<InternetProbeResult> ProbeInternet() {
            // A single 12-second budget covers both probes, and cancelling it also serves to stop
            // the slower probe once one succeeds.
            using (CancellationTokenSource stop = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
            {
                List<Task<InternetProbeResult>> pending = new List<Task<InternetProbeResult>>();
                // The two probes race, and the first success wins. The address probe passes only
                // when it reads an IPv4 body, and the generate_204 probe passes only on status
                // 204.
                pending.Add(Probe("https://api.ipify.org/", true, stop.Token));
                pending.Add(Probe("https://www.gstatic.com/generate_204", false, stop.Token));
                bool dns = false;
                while (pending.Count != 0) {
                    Task<InternetProbeResult> done = await Task.WhenAny(pending);
                    pending.Remove(done);
                    InternetProbeResult result = await done;
                    if (result.Success) {
                        stop.Cancel();
                        // Let the losing probe stop before returning.
                        await Task.WhenAll(pending);
                        return result;
                    }
                    // When both probes fail, only the DNS flag is kept; the returned result has no
                    // Success and no Failure text.
                    dns |= result.DnsFailed;
                }
                return new InternetProbeResult { DnsFailed = dns };
            }
        }

        public static Task<InternetProbeResult> ProbeExpectedEgress(string expectedIpv4) {
            return ProbeExpectedEgress(expectedIpv4, null, CancellationToken.None);
        }

        public static async Task<InternetProbeResult> ProbeExpectedEgress(string expectedIpv4, IWebProxy proxy, CancellationToken cancellation) {
            return await ProbeExpectedEgress(new[] { expectedIpv4 }, proxy, cancellation);
        }

        public static async Task<InternetProbeResult> ProbeExpectedEgress(string[] expectedIpv4, IWebProxy proxy, CancellationToken cancellation) {
            using (CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                // The linked source ends the probes either when the caller cancels or after 12
                // seconds, whichever comes first.
                stop.CancelAfter(TimeSpan.FromSeconds(12));
                List<Task<InternetProbeResult>> pending = new List<Task<InternetProbeResult>>();
                pending.Add(Probe("https://api.ipify.org/", true, stop.Token, proxy));
                // Both endpoints return the caller's public address as plain text, so either one
                // can confirm the egress.
                pending.Add(Probe("https://ipv4.icanhazip.com/", true, stop.Token, proxy));
                return await SelectExpectedEgress(pending, expectedIpv4, stop);
            }
        }

        internal static async Task<InternetProbeResult> SelectExpectedEgress(List<Task<InternetProbeResult>> pending, string expectedIpv4, CancellationTokenSource stop) {
            return await SelectExpectedEgress(pending, new[] { expectedIpv4 }, stop);
        }

        internal static async Task<InternetProbeResult> SelectExpectedEgress(List<Task<InternetProbeResult>> pending, string[] expectedIpv4, CancellationTokenSource stop) {
            bool dns = false;
            HashSet<string> failures = new HashSet<string>(StringComparer.Ordinal);
            // An infinite delay that ends only when stop is cancelled. It turns a timeout or
            // caller cancellation into a task that can join the WhenAny race.
            Task timeout = Task.Delay(-1, stop.Token);
            while (pending.Count != 0) {
                Task done = await Task.WhenAny(pending.Cast<Task>().Concat(new[] { timeout }));
                if (done == timeout) {
                    // Caller cancellation is also recorded as "timeout" here, because both cancel
                    // the same source.
                    failures.Add("timeout");
                    // The probes still running are abandoned, not awaited, so their faults are
                    // observed in the background.
                    Observe(pending);
                    break;
                }
                Task<InternetProbeResult> task = (Task<InternetProbeResult>)done;
                pending.Remove(task);
                InternetProbeResult result;
                try { result = await task; } catch (Exception error) { result = new InternetProbeResult { Failure = ClassifyFailure(error) }; }
                // A probe that returns some other IPv4 address counts as "wrong-egress", not as
                // success. That category has top priority in SelectFailure, so it takes precedence
                // over DNS or TLS errors from the other probe.
                if (result != null && result.Success && expectedIpv4.Contains(result.PublicIpv4)) {
                    stop.Cancel();
                    Observe(pending);
                    return result;
                }
                dns |= result != null && result.DnsFailed;
                // A failed result with no Failure text and no DNS flag is recorded as "unknown",
                // which keeps the priority choice in SelectFailure well defined.
                if (result != null) failures.Add(result.Success ? "wrong-egress" : (result.Failure ?? (result.DnsFailed ? "dns" : "unknown")));
            }
            return new InternetProbeResult { DnsFailed = dns, Failure = SelectFailure(failures) };
        }

        static void Observe(IEnumerable<Task<InternetProbeResult>> pending) {
            // The continuation runs only for faulted tasks and reads their Exception. This marks
            // the exception as observed so it is not raised later as an unobserved task exception.
            foreach (Task<InternetProbeResult> task in pending) task.ContinueWith(t => { GC.KeepAlive(t.Exception); }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        internal static string SelectFailure(IEnumerable<string> failures) {
            // The first match in this fixed order wins. For example, {"timeout", "dns"} gives
            // "dns", and an empty or unrecognised set gives "unknown".
            foreach (string failure in new[] { "wrong-egress", "dns", "tls", "timeout", "network", "response" }) if (failures.Contains(failure)) return failure;
            return "unknown";
        }

        internal static string ClassifyFailure(Exception error) {
            List<string> classes = new List<string>();
            // The walk covers the whole InnerException chain, so a wrapper such as
            // HttpRequestException around a SocketException with HostNotFound adds "network", then
            // "dns" and "network", and the result is "dns".
            for (Exception item = error; item != null; item = item.InnerException) {
                WebException web = item as WebException;
                SocketException socket = item as SocketException;
                if (item is AuthenticationException || (web != null && (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure))) classes.Add("tls");
                if ((web != null && web.Status == WebExceptionStatus.NameResolutionFailure) || (socket != null && (socket.SocketErrorCode == SocketError.HostNotFound || socket.SocketErrorCode == SocketError.NoData))) classes.Add("dns");
                // TaskCanceledException derives from OperationCanceledException. A probe cancelled
                // because the shared token fired is therefore classified as "timeout".
                if (item is OperationCanceledException || item is System.TimeoutException || (web != null && web.Status == WebExceptionStatus.Timeout) || (socket != null && socket.SocketErrorCode == SocketError.TimedOut)) classes.Add("timeout");
                // Almost every network exception adds "network", but more specific tags rank
                // higher. A WebException with status Timeout yields both tags and resolves to
                // "timeout".
                if (item is HttpRequestException || item is IOException || socket != null || web != null) classes.Add("network");
            }
            return SelectFailure(classes);
        }
        internal static string FullFailureMessage(InternetProbeResult result) {
            // A null result, or one without Failure text, falls back to "dns" when the DNS flag is
            // set and otherwise to "unknown", the same rule SelectExpectedEgress uses.
            string failure = result != null ? result.Failure ?? (result.DnsFailed ? "dns" : "unknown") : "unknown";
            if (failure == "dns") return "Не удалось получить адреса сайтов через VPN (DNS). Повторите подключение; если ошибка остаётся, проверьте другую сеть.";
            if (failure == "tls") return "Не удалось проверить защищённое соединение через VPN (TLS). Проверьте дату и время Windows, затем повторите подключение.";
            if (failure == "wrong-egress") return "Трафик проверки вышел не через сервер Потока. Скопируйте диагностику — она поможет проверить маршруты Windows.";
            if (failure == "timeout") return "Проверочные сайты не ответили через VPN вовремя. Скопируйте диагностику — она покажет этап, на котором прервалось соединение.";
            if (failure == "response") return "Проверочные сайты вернули неподходящий ответ. Доступ через VPN не подтверждён. Повторите подключение позже.";
            // Any category without its own message, including "network" and "unknown", gets this
            // generic text.
            return "Не удалось подтвердить доступ в интернет через VPN-сервер. Скопируйте диагностику для проверки подключения.";
        }
        internal static string FailureReportJson(InternetProbeResult result) {
            // Passing one value through SelectFailure keeps a known category unchanged and turns
            // any other string into "unknown", so the file holds only known values.
            string failure = SelectFailure(new[] { result != null ? result.Failure ?? (result.DnsFailed ? "dns" : "unknown") : "unknown" });
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new {
                version = "0.5.28",
                at = DateTime.UtcNow.ToString("o"),
                stage = "internet-check",
                failure = failure
            });
        }
        internal static void RecordFullFailure(InternetProbeResult result) {
            try {
                LocalStore.SecureDirectory(LocalStore.Folder, false);
                string file = Path.Combine(LocalStore.Folder, "last-vpn-check.json");
                // An existing file that is a reparse point, such as a symbolic link or junction,
                // is left as is and not written through.
                if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) return;
                // UTF-8 is written without a byte-order mark, and any I/O error is swallowed so
                // recording never disturbs the caller.
                File.WriteAllText(file, FailureReportJson(result), new UTF8Encoding(false));
            } catch { }
        }
        static async Task<InternetProbeResult> Probe(string url, bool expectAddress, CancellationToken stop, IWebProxy proxy = null) {
            try {
                // With no proxy given, UseProxy is false and the system proxy is bypassed, so a
                // local proxy cannot answer for the VPN. Redirects and cookies are off so that
                // only the first response counts.
                using (HttpClientHandler handler = new HttpClientHandler { UseProxy = proxy != null, Proxy = proxy, AllowAutoRedirect = false, UseCookies = false })
                using (HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) })
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stop)) {
                    if (!expectAddress) return new InternetProbeResult { Success = response.StatusCode == HttpStatusCode.NoContent };
                    // A missing Content-Length makes the lifted comparison false, so such a body
                    // is still accepted and capped by the read loop below.
                    if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > 64) return new InternetProbeResult { Failure = "response" };
                    using (Stream stream = await response.Content.ReadAsStreamAsync()) {
                        // One byte more than the limit is read, so a 65-byte result proves the
                        // body exceeded 64 bytes and is rejected.
                        byte[] bytes = new byte[65];
                        int total = 0;
                        for (int read; total < bytes.Length && (read = await stream.ReadAsync(bytes, total, bytes.Length - total, stop)) > 0; ) total += read;
                        string text = Encoding.ASCII.GetString(bytes, 0, total).Trim();
                        IPAddress address;
                        bool ok = total <= 64 && IPAddress.TryParse(text, out address) && address.AddressFamily == AddressFamily.InterNetwork;
                        return new InternetProbeResult { Success = ok, PublicIpv4 = ok ? text : null, Failure = ok ? null : "response" };
                    }
                }
            } catch (Exception error) {
                string failure = ClassifyFailure(error);
                return new InternetProbeResult { DnsFailed = failure == "dns", Failure = failure };
            }
        }
        /// <summary>
        /// Only lines with exactly three whitespace-separated fields count. For "key\t1200\t3400",
        /// received is 1200 and sent is 3400; the maximum is kept across lines, and null output
        /// gives {0, 0}.
        /// </summary>
        public static long[] TransferTotals(string output) {
            long received = 0, sent = 0;
            foreach (string line in (output ?? "").Split('\n')) {
                string[] parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                long value, other;
                if (parts.Length == 3 && long.TryParse(parts[1], out value) && long.TryParse(parts[2], out other) && value >= 0 && other >= 0) { received = Math.Max(received, value); sent = Math.Max(sent, other); }
            }
            return new[] { received, sent };
        }
        public static async Task<string> Report(bool probe = false) {
            // This default list is used only when no profile loads; a loaded profile replaces it
            // with its pool's expected addresses.
            string[] expectedEgress = { "203.0.113.10" };
            Dictionary<string, object> values = new Dictionary<string, object> {
                { "administrator", Engine.IsAdministrator },
                { "componentInstalled", Engine.Available }, { "service", Engine.Status().ToString() },
                { "ownedService", Engine.OwnedService() }, { "fullTransport", "xray" },
                { "xrayVersion", "26.11.9" }, { "fullActiveInThisProcess", Engine.FullActive },
                { "fullVerifiedInThisProcess", Engine.FullConnected },
                { "otherLocalProxy", HasLocalProxyConflict() }
            };
            try {
                DeviceProfile profile = LocalStore.Load(false);
                values["profilePresent"] = profile != null;
                if (profile != null) {
                    expectedEgress = XrayPoolPolicy.ExpectedIps(profile);
                    values["poolNodes"] = profile.XrayPool == null ? 0 : profile.XrayPool.endpoints.Length;
                    values["endpoint"] = profile.Xray == null ? profile.Tunnel.endpoint : profile.Xray.server + ":" + profile.Xray.port;
                    values["dns"] = profile.Xray == null ? profile.Tunnel.dns : profile.Xray.dns;
                    values["mtu"] = profile.Xray == null ? profile.Tunnel.mtu : profile.Xray.mtu;
                }
            } catch (Exception error) { values["profileError"] = error.GetType().Name; }
            // Handshake and transfer data are collected only for an administrator with an owned
            // service, and a failure there adds engineError without stopping the report.
            if (Engine.IsAdministrator && Engine.OwnedService()) {
                try {
                    values["lastHandshake"] = await Engine.LatestHandshake();
                    CommandResult transfer = await Engine.Run(Engine.WgPath, "show Quaratra transfer", null, 12000);
                    if (transfer.Code == 0) values["transferReceivedSent"] = VpnDiagnostics.TransferTotals(transfer.Output);
                } catch (Exception error) { values["engineError"] = error.GetType().Name; }
            }
            // Matches the main tunnel name and any name with the Xray prefix, recording each one's
            // status and IPv4 MTU.
            try { values["tunnelInterface"] = NetworkInterface.GetAllNetworkInterfaces().Where(i => i.Name == "Quaratra" || i.Name.StartsWith("Quaratra-Xray-", StringComparison.Ordinal)).Select(i => new { name = i.Name, status = i.OperationalStatus.ToString(), mtu = i.GetIPProperties().GetIPv4Properties().Mtu }).ToArray(); } catch (Exception error) { values["interfaceError"] = error.GetType().Name; }
            // The egress probe runs only on request, with no proxy, so it tests the direct route
            // through the tunnel.
            if (probe) values["internet"] = await ProbeExpectedEgress(expectedEgress, null, CancellationToken.None);
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(values);
        }
    }
}
