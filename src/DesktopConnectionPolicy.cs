/*
 * Decides how the desktop client connects and whether TUN mode is used, and turns TUN route and
 * DNS checks into one diagnostic code and a user message. TunPreference stores the TUN choice as a
 * one-character file in the local store folder. DesktopConnectionPolicy holds pure yes/no rules
 * over flags the caller supplies. TunRouteDiagnostics.Capture first fills a TunRouteSnapshot from
 * the routing table and interface data, then hands the same snapshot to TunDataPathDiagnostics for
 * data-path checks. Hint then reads the finished snapshot in a fixed priority order, and UserHint
 * maps that code to text.
 */
using System.ServiceProcess;

namespace Quaratra
{
    internal static class TunPreference
    {
        private const string FileName = "tun.enabled";
        /// <summary>
        /// Reads the file on each access, with no caching, so a value written by Save shows up on
        /// the next read.
        /// </summary>
        internal static bool Enabled { get { return Read(LocalStore.Folder); } }

        /// <summary>
        /// Defaults to enabled: a missing file, a reparse point or any exception all return true.
        /// Only content that trims to exactly "0" disables TUN, so " 0\n" gives false while "false"
        /// or "" give true.
        /// </summary>
        internal static bool Read(string folder)
        {
            try
            {
                string path = System.IO.Path.Combine(folder, FileName);
                // A reparse point is treated as absent and is never read, so a link cannot
                // redirect the setting to another file.
                if (!System.IO.File.Exists(path)
                    || (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0) return true;
                return !string.Equals(System.IO.File.ReadAllText(path).Trim(), "0", System.StringComparison.Ordinal);
            }
            catch { return true; }
        }

        /// <summary>
        /// Prepares the local application data folder and the store folder before writing, so Write
        /// is not run against a folder that has not been set up first.
        /// </summary>
        internal static void Save(bool enabled)
        {
            LocalAccountData.OwnedFolder(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData));
            LocalStore.SecureDirectory(LocalStore.Folder, false);
            Write(LocalStore.Folder, enabled);
        }

        /// <summary>
        /// Writes "1" or "0", the two values Read understands. It throws IOException if the path is
        /// a directory or a reparse point, instead of writing through or over it.
        /// </summary>
        internal static void Write(string folder, bool enabled)
        {
            string path = System.IO.Path.Combine(folder, FileName);
            if (System.IO.File.Exists(path) || System.IO.Directory.Exists(path)) {
                System.IO.FileAttributes attributes = System.IO.File.GetAttributes(path);
                if ((attributes & (System.IO.FileAttributes.Directory | System.IO.FileAttributes.ReparsePoint)) != 0)
                    throw new System.IO.IOException("Настройка TUN недоступна.");
            }
            System.IO.File.WriteAllText(path, enabled ? "1" : "0");
        }
    }

    internal static class DesktopConnectionPolicy
    {
        /// <summary>
        /// YouTube takes priority over the TUN flag: Route(true, true) gives YouTube, Route(false,
        /// true) gives Tun, and Route(false, false) gives SystemProxy.
        /// </summary>
        internal static DesktopConnectionRoute Route(bool youtubeSelected, bool tunEnabled)
        {
            if (youtubeSelected) return DesktopConnectionRoute.YouTube;
            return tunEnabled ? DesktopConnectionRoute.Tun : DesktopConnectionRoute.SystemProxy;
        }

        /// <summary>
        /// Returns true if any connection form is present or active. Otherwise it returns true only
        /// when a service status is known and is not Stopped; a null status means there is nothing
        /// to disconnect.
        /// </summary>
        internal static bool RequiresDisconnect(bool youtubePresent, bool systemProxyPresent, bool fullActive, ServiceControllerStatus? service)
        {
            if (youtubePresent || systemProxyPresent || fullActive) return true;
            return service.HasValue && (service.Value != ServiceControllerStatus.Stopped || !service.HasValue);
        }

        /// <summary>
        /// TUN may be toggled only while YouTube is not selected and the client is fully idle, with
        /// every activity flag false.
        /// </summary>
        internal static bool CanChangeTun(bool youtubeSelected, bool busy, bool polling, bool connected, bool transitioning)
        {
            return !youtubeSelected && !busy && !polling && !connected && !transitioning;
        }

        /// <summary>
        /// A wake event is passed to TUN only when the app is not closing, TUN is on, no YouTube or
        /// system proxy route is in place, and the full connection is active.
        /// </summary>
        internal static bool ForwardWakeToTun(bool closing, bool tunEnabled, bool youtubeSelected, bool systemProxyPresent, bool fullActive)
        {
            return !closing && tunEnabled && !youtubeSelected && !systemProxyPresent && fullActive;
        }
    }

    /// <summary>
    /// Holds one diagnostic run. String fields start as "unknown" and nullable flags as null, so
    /// Hint can tell a check that did not run from one that failed.
    /// </summary>
    internal sealed class TunRouteSnapshot
    {
        internal string Ipv4Route = "unknown";
        internal string DnsRoute = "unknown";
        internal string EndpointRoute = "unknown";
        internal string SystemDns = "unknown";
        /// <summary>
        /// True only when every expected DNS server appears on the TUN interface. It is false when
        /// the interface is missing or no servers were expected.
        /// </summary>
        internal System.Nullable<bool> TunDnsConfigured;
        internal string DnsUdp = "unknown";
        internal string DnsTcp = "unknown";
        internal string HttpsByIp = "unknown";
        internal string ProxyAfterTun = "unknown";
        internal System.Nullable<bool> ForwardingEnabled;
        internal System.Nullable<bool> WeakHostSend;
        /// <summary>
        /// True when the underlay adapter has at least one IPv6 address that is not link-local,
        /// multicast, loopback or the unspecified address.
        /// </summary>
        internal System.Nullable<bool> UnderlayIpv6;
    }

    internal static class TunRouteDiagnostics
    {
        internal const string CheckHost = "ipv4.icanhazip.com";

        /// <summary>
        /// Route checks run before the data-path checks, which receive the same snapshot object.
        /// The cancellation token and the optional runtimeProbe are passed only to the data-path
        /// step.
        /// </summary>
        internal static async System.Threading.Tasks.Task<TunRouteSnapshot> Capture(string tunName,
            OutboundInterface outbound, string[] expectedDns, string[] endpoints,
            System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken),
            System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> runtimeProbe = null)
        {
            TunRouteSnapshot value = CaptureRoutes(tunName, outbound, expectedDns, endpoints);
            await TunDataPathDiagnostics.Capture(value, expectedDns, endpoints, cancellation,
                runtimeProbe).ConfigureAwait(false);
            return value;
        }

        /// <summary>
        /// Fills only the route, DNS-configuration and underlay fields. SystemDns, DnsUdp, DnsTcp,
        /// HttpsByIp and ProxyAfterTun stay "unknown". Any exception ends the work silently and
        /// returns what was filled so far.
        /// </summary>
        internal static TunRouteSnapshot CaptureRoutes(string tunName, OutboundInterface outbound, string[] expectedDns, string[] endpoints)
        {
            TunRouteSnapshot value = new TunRouteSnapshot();
            try {
                System.Net.NetworkInformation.NetworkInterface[] interfaces =
                    System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                // SingleOrDefault throws if two interfaces share tunName. The catch below then
                // returns a partly filled snapshot.
                System.Net.NetworkInformation.NetworkInterface tun = System.Linq.Enumerable.SingleOrDefault(interfaces,
                    delegate (System.Net.NetworkInformation.NetworkInterface a) { return a.Name == tunName; });
                // Index 0 means no TUN interface was found. ClassifyRoute then never reports
                // "tun", and the probe routes come out as "physical" or "other".
                uint tunIndex = 0;
                if (tun != null) {
                    System.Net.NetworkInformation.IPInterfaceProperties properties = tun.GetIPProperties();
                    System.Net.NetworkInformation.IPv4InterfaceProperties ipv4 = properties.GetIPv4Properties();
                    if (ipv4 != null && ipv4.Index > 0) tunIndex = (uint)ipv4.Index;
                    string[] configured = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(properties.DnsAddresses,
                        delegate (System.Net.IPAddress a) { return a.ToString(); }));
                    value.TunDnsConfigured = expectedDns != null && expectedDns.Length > 0
                        && System.Linq.Enumerable.All(expectedDns, delegate (string d) { return System.Linq.Enumerable.Contains(configured, d); });
                } else value.TunDnsConfigured = false;
                uint underlay = outbound == null ? 0 : outbound.Index;
                // Both fixed probe addresses are classified and then combined, so a split such as
                // one via TUN and one via the adapter is reported as "mixed".
                value.Ipv4Route = CombineRoutes(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                    new string[] { "8.8.8.8", "9.9.9.9" }, delegate (string ip) { return ClassifyRoute(OutboundInterfaceSelection.RouteInterface(ip, 0), tunIndex, underlay); })));
                if (expectedDns != null && expectedDns.Length > 0) value.DnsRoute = CombineRoutes(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(expectedDns,
                    delegate (string ip) { return ClassifyRoute(OutboundInterfaceSelection.RouteInterface(ip, 0), tunIndex, underlay); })));
                // Underlay checks need a known outbound adapter index. Without one,
                // ForwardingEnabled, WeakHostSend and UnderlayIpv6 stay null and EndpointRoute
                // stays "unknown".
                if (underlay != 0) {
                    value.ForwardingEnabled = OutboundInterfaceSelection.ReadForwarding(underlay);
                    value.WeakHostSend = OutboundInterfaceSelection.ReadWeakHostSend(underlay);
                    // Reports "ready" only if every server endpoint resolves to the underlay
                    // index; one endpoint routed elsewhere makes it "unavailable".
                    if (endpoints != null && endpoints.Length > 0) value.EndpointRoute = System.Linq.Enumerable.All(endpoints,
                        delegate (string ip) { return OutboundInterfaceSelection.RouteInterface(ip, underlay) == underlay; }) ? "ready" : "unavailable";
                    // Finds the adapter by its IPv4 index and stops at the first match.
                    foreach (System.Net.NetworkInformation.NetworkInterface candidate in interfaces) {
                        System.Net.NetworkInformation.IPInterfaceProperties properties = candidate.GetIPProperties();
                        System.Net.NetworkInformation.IPv4InterfaceProperties ipv4 = properties.GetIPv4Properties();
                        if (ipv4 == null || ipv4.Index != (int)underlay) continue;
                        value.UnderlayIpv6 = System.Linq.Enumerable.Any(properties.UnicastAddresses, delegate (
                            System.Net.NetworkInformation.UnicastIPAddressInformation a) {
                                return a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                                    && !a.Address.IsIPv6LinkLocal && !a.Address.IsIPv6Multicast
                                    && !System.Net.IPAddress.IsLoopback(a.Address) && !a.Address.Equals(System.Net.IPAddress.IPv6Any);
                            });
                        break;
                    }
                }
            }
            catch { }
            return value;
        }

        /// <summary>
        /// TUN is checked before the underlay, so if both indexes are equal the route counts as
        /// "tun". For example, selected 12, tun 12 and underlay 7 give "tun"; selected 7 gives
        /// "physical"; selected 0 gives "unavailable".
        /// </summary>
        internal static string ClassifyRoute(uint selected, uint tun, uint underlay)
        {
            if (selected == 0) return "unavailable";
            if (tun != 0 && selected == tun) return "tun";
            if (underlay != 0 && selected == underlay) return "physical";
            return "other";
        }

        /// <summary>
        /// Returns the common value when all entries agree: {"tun","tun"} gives "tun", while
        /// {"tun","physical"} gives "mixed". Null or empty input gives "unknown".
        /// </summary>
        internal static string CombineRoutes(string[] results)
        {
            if (results == null || results.Length == 0) return "unknown";
            if (System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(results)) != 1) return "mixed";
            return results[0];
        }

        /// <summary>
        /// Rejects a null lookup or a timeout outside 1 to 4000 ms. The lookup is called inside the
        /// try, so a synchronous throw also becomes "failed".
        /// </summary>
        internal static async System.Threading.Tasks.Task<string> ResolveSystemDns(
            System.Func<System.Threading.Tasks.Task<System.Net.IPAddress[]>> lookup,
            int timeoutMilliseconds)
        {
            if (lookup == null || timeoutMilliseconds < 1 || timeoutMilliseconds > 4000)
                throw new System.ArgumentException();
            using (System.Threading.CancellationTokenSource timeout =
                new System.Threading.CancellationTokenSource(timeoutMilliseconds)) {
                try {
                    System.Net.IPAddress[] addresses = await TransportProbe.Bounded(
                        lookup(), timeout.Token).ConfigureAwait(false);
                    if (addresses == null || addresses.Length == 0) return "empty";
                    // Any IPv4 address wins, even among IPv6 ones. Null entries are ignored, so an
                    // array of only nulls gives "empty".
                    if (System.Linq.Enumerable.Any(addresses, delegate (System.Net.IPAddress a) {
                        return a != null && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork; })) return "ipv4";
                    return System.Linq.Enumerable.Any(addresses, delegate (System.Net.IPAddress a) {
                        return a != null && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6; }) ? "ipv6-only" : "empty";
                } catch (System.OperationCanceledException) { return "timeout"; }
                catch (System.TimeoutException) { return "timeout"; }
                catch { return "failed"; }
            }
        }

        /// <summary>
        /// The first matching rule wins, in this order: DNS configuration, DNS route, IPv4 route,
        /// loop risks, underlay route, post-TUN egress, then system DNS. A null flag or "unknown"
        /// string skips its rule. For example, a snapshot with both routes "tun" and
        /// ForwardingEnabled true gives "forwarding-loop-risk", and an untouched snapshot falls
        /// through to "tun-path-unconfirmed".
        /// </summary>
        internal static string Hint(TunRouteSnapshot value)
        {
            if (value == null) return "unknown";
            if (value.TunDnsConfigured.HasValue && !value.TunDnsConfigured.Value) return "tun-dns-missing";
            if (value.DnsRoute == "unavailable") return "dns-route-unavailable";
            if (value.DnsRoute == "physical" || value.DnsRoute == "other" || value.DnsRoute == "mixed")
                return "dns-route-conflict";
            if (value.Ipv4Route == "unavailable") return "ipv4-route-unavailable";
            if (value.Ipv4Route == "physical" || value.Ipv4Route == "other" || value.Ipv4Route == "mixed") return "ipv4-route-conflict";
            if (value.ForwardingEnabled.HasValue && value.ForwardingEnabled.Value) return "forwarding-loop-risk";
            if (value.WeakHostSend.HasValue && value.WeakHostSend.Value) return "weak-host-loop-risk";
            if (value.EndpointRoute == "unavailable") return "underlay-route-unavailable";
            // A verified core egress stops the search before any system DNS result is checked.
            if (value.ProxyAfterTun == "verified") return "core-egress-verified";
            if (value.ProxyAfterTun == "wrong-egress" || value.ProxyAfterTun == "timeout"
                || value.ProxyAfterTun == "tls" || value.ProxyAfterTun == "network"
                || value.ProxyAfterTun == "process" || value.ProxyAfterTun == "response")
                return "post-tun-egress-unconfirmed";
            // A SystemDns of "ipv4" matches none of these rules and falls through to the default.
            if (value.SystemDns == "timeout") return "system-dns-timeout";
            if (value.SystemDns == "failed" || value.SystemDns == "empty") return "system-dns-failed";
            if (value.SystemDns == "ipv6-only") return "system-dns-ipv6-only";
            return "tun-path-unconfirmed";
        }

        /// <summary>
        /// Turns each Hint code into a Russian message for the user. Codes without a case of their
        /// own, such as "tun-path-unconfirmed" and "unknown", get the default message.
        /// </summary>
        internal static string UserHint(TunRouteSnapshot value)
        {
            switch (Hint(value)) {
                case "tun-dns-missing": return "Windows не применила DNS-серверы к интерфейсу Потока. Скопируйте диагностику для проверки.";
                case "dns-route-unavailable": return "Не удалось прочитать исходящие маршруты к DNS-серверам Потока. Скопируйте диагностику для проверки.";
                case "dns-route-conflict": return "Проверка маршрутов к DNS-серверам не подтвердила полный проход через интерфейс Потока. Возможно влияние другого VPN; скопируйте диагностику маршрутов.";
                case "ipv4-route-unavailable": return "Не удалось прочитать маршруты к проверочным IPv4-адресам. Скопируйте диагностику для проверки.";
                case "ipv4-route-conflict": return "Проверочные IPv4-маршруты отличаются от ожидаемых. Возможно, остались маршруты другого VPN; скопируйте диагностику.";
                case "forwarding-loop-risk": return "На исходящем адаптере включена пересылка IP. Это может зациклить соединение Xray; проверьте мобильный хот-спот или общий доступ Windows.";
                case "weak-host-loop-risk": return "На исходящем адаптере осталось включено отправление через другой интерфейс (weak host). Это может зациклить Xray; скопируйте диагностику.";
                case "underlay-route-unavailable": return "Windows не нашла исходящий маршрут к части серверов на выбранном адаптере. Повторите подключение к Wi-Fi и скопируйте диагностику.";
                case "core-egress-verified": return "Ядро Xray передаёт данные после запуска TUN, но проверка подключения Windows не прошла. Скопируйте диагностику для проверки пути Windows через туннель.";
                case "post-tun-egress-unconfirmed": return "После запуска TUN не удалось подтвердить выход через сервер даже из самого ядра Xray. Скопируйте диагностику для проверки исходящего соединения.";
                case "system-dns-timeout": return "После включения TUN системный DNS Windows не ответил за четыре секунды. Скопируйте диагностику: причина может быть в DNS или маршрутах.";
                case "system-dns-failed": return "После включения TUN системный DNS Windows не вернул адрес проверочного сайта. Скопируйте диагностику DNS и маршрутов.";
                case "system-dns-ipv6-only": return "Системный DNS вернул только IPv6 для проверки IPv4. Этот путь не подтверждён; скопируйте диагностику.";
                default: return "Скопируйте диагностику: одного таймаута недостаточно, чтобы установить причину.";
            }
        }
    }
}
