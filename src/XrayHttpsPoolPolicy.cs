/*
 * Builds Xray JSON configurations for a managed pool of VLESS endpoints carried over WebSocket and
 * TLS on port 443. Validate accepts an endpoint only if it matches a built-in node table or a
 * signed IPv4 address, and requires every endpoint to share one id. Core runs Validate, then
 * builds the outbounds and the health-probing observatory. BuildTunConfig and BuildHttpConfig add
 * an inbound and routing to that result and serialize it. VpnDnsPolicy picks the tunnel's DNS
 * servers and stores the filter preference as a marker file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Quaratra
{
    static class VpnDnsPolicy
    {
        /// <summary>
        /// With ad filtering on, a fixed pair of resolver addresses is used; otherwise the DNS list
        /// comes from the Reality pool when one exists, else from the single Xray profile.
        /// </summary>
        internal static string[] Effective(DeviceProfile profile) => profile.FilterAds ? new[] { "94.140.14.14", "94.140.15.15" } : (profile.XrayPool == null ? profile.Xray.dns : profile.XrayPool.dns);
        /// <summary>
        /// The preference is the marker file's presence alone; the "1" that Save writes into it is
        /// never read back.
        /// </summary>
        static string Preference => Path.Combine(LocalStore.Folder, "dns-filter.enabled");
        /// <summary>
        /// A marker that is a reparse point, or any I/O failure, reads as disabled.
        /// </summary>
        internal static bool Enabled { get { try { return File.Exists(Preference) && (File.GetAttributes(Preference) & FileAttributes.ReparsePoint) == 0; } catch { return false; } } }
        internal static void Save(bool enabled)
        {
            // The local data folders are owned and secured before the marker is touched. A marker
            // that has become a reparse point makes the save throw rather than write through it.
            LocalAccountData.OwnedFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            LocalStore.SecureDirectory(LocalStore.Folder, false);
            if (File.Exists(Preference) && (File.GetAttributes(Preference) & FileAttributes.ReparsePoint) != 0) throw new IOException("Настройки фильтра недоступны.");
            if (enabled) File.WriteAllText(Preference, "1"); else if (File.Exists(Preference)) File.Delete(Preference);
        }
    }

    /// <summary>
    /// Validate accepts only version 1 with 1 to 15 endpoints.
    /// </summary>
    public sealed class XrayHttpsPoolSettings
    {
        public int version { get; set; }
        public XrayPoolEndpoint[] endpoints { get; set; }
    }

    static class XrayHttpsPoolPolicy
    {
        /// <summary>
        /// Each value is ordered as server, serverName, WebSocket path and expected IPv4, and
        /// Validate compares the endpoint fields in that order.
        /// </summary>
        internal static readonly Dictionary<string, string[]> Nodes = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["mass-master"] = new[] { "203.0.113.10", "quaratra-clash.203.0.113.10.sslip.io", "/quaratra-clash-ws-node2-v1", "203.0.113.11" },
            ["mass-server-2"] = new[] { "203.0.113.12", "edge.quaratra.example", "/quaratra-clash-ws-node3-v1", "203.0.113.13" },
            ["mass-server-4"] = new[] { "203.0.113.14", "quaratra-clash.203.0.113.14.sslip.io", "/quaratra-clash-ws-v1", "203.0.113.14" },
            ["mass-de"] = new[] { "203.0.113.10", "quaratra-clash.203.0.113.10.sslip.io", "/quaratra-clash-ws-v1", "203.0.113.10" }
        };
        static bool SignedAddress(string address, string proof)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // The imported public key is not kept in a CSP key container after disposal.
                    // The exponent bytes 1,0,1 are 65537, and a 256-byte signature is 344 base64
                    // characters.
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String("nT8W4VT7ovf9Ud9n1OzC3WzAi2dTxnylLlDs1gUf2oggHAG3GmtQWNzfMxps0laKvY2l7oPySCiGphs4BA0CpZ6vzGfVae3RBsd8eFTDegXI3fdQ6tKxofImD3ANhybaU6Upbrz0pqeaEdFWRLbwy1FFevn/q5QhZmqpF+8Xt+ik2RMrY/KhCW3n7si2nQwU65z+VHMV+FYdajHzuCGHNGtrFXC1ADcYuD9lplomH/VAwdc98/SSOdpuWozEkySfzqBXAEssjG2YifNBeCFDfggGCePQSP1luq7Fk3zmdAPQ2ts5ybffUqsd3sh7eXcdJRpPUah/ijKLyBa7k0e43Q=="), Exponent = new byte[] { 1, 0, 1 } });
                    // The address is checked only when its proof is a base64 RSA-2048 signature
                    // over "quaratra-managed-https-v1:" plus that address. A malformed proof ends as
                    // false rather than an exception.
                    return proof != null && proof.Length == 344 && rsa.VerifyData(Encoding.UTF8.GetBytes("quaratra-managed-https-v1:" + address), "SHA256", Convert.FromBase64String(proof));
                }
            }
            catch (FormatException) { return false; }
            catch (CryptographicException) { return false; }
        }

        /// <summary>
        /// Throws the shared Invalid exception on the first failed check and returns nothing on
        /// success.
        /// </summary>
        internal static void Validate(XrayHttpsPoolSettings pool, string deviceId, string legacyId, XrayPoolSettings reality)
        {
            if (pool == null || pool.version != 1 || pool.endpoints == null || pool.endpoints.Length < 1 || pool.endpoints.Length > 15)
                throw Invalid();
            string identity = null; var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var endpoint in pool.endpoints)
            {
                string[] values = null;
                if (endpoint != null && endpoint.nodeId != null && !Nodes.TryGetValue(endpoint.nodeId, out values))
                {
                    IPAddress ip;
                    if (IPAddress.TryParse(endpoint.server, out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && ip.ToString() == endpoint.server && endpoint.nodeId == "edge-" + endpoint.server.Replace('.', '-') && SignedAddress(endpoint.server, endpoint.proof))
                        values = new[] { endpoint.server, "quaratra-clash." + endpoint.server + ".sslip.io", "/quaratra-clash-ws-v1", endpoint.server };
                }
                // A repeated nodeId fails through ids.Add. The id must be a version-4 UUID in any
                // letter case and must differ from both the device id and the legacy id.
                if (endpoint == null || endpoint.nodeId == null || values == null || !ids.Add(endpoint.nodeId) || endpoint.server != values[0]
                    || endpoint.serverName != values[1] || endpoint.path != values[2] || endpoint.expectedIpv4 != values[3]
                    || endpoint.port != 443 || endpoint.protocol != "vless" || endpoint.transport != "ws" || endpoint.security != "tls"
                    || !string.IsNullOrEmpty(endpoint.flow) || !string.IsNullOrEmpty(endpoint.publicKey) || !string.IsNullOrEmpty(endpoint.shortId)
                    || !Regex.IsMatch(endpoint.id ?? "", @"\A[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\z", RegexOptions.IgnoreCase)
                    || string.Equals(endpoint.id, deviceId, StringComparison.OrdinalIgnoreCase) || string.Equals(endpoint.id, legacyId, StringComparison.OrdinalIgnoreCase))
                    throw Invalid();
                // The first endpoint fixes the identity, and every later one must carry the same
                // id, ignoring case.
                if (identity != null && !string.Equals(identity, endpoint.id, StringComparison.OrdinalIgnoreCase)) throw Invalid();
                identity = endpoint.id;
            }
            // Because at least one endpoint passed, identity is set here, so the Reality pool is
            // tied to the same single credential.
            if (reality != null)
            {
                XrayPoolPolicy.Validate(reality, deviceId, legacyId);
                if (reality.endpoints.Any(e => !string.Equals(e.id, identity, StringComparison.OrdinalIgnoreCase))) throw Invalid();
            }
        }

        /// <summary>
        /// Every rejection uses this one message, so the exception does not show which check
        /// failed.
        /// </summary>
        static InvalidOperationException Invalid() { return new InvalidOperationException("Сервер прислал неподдерживаемый резерв HTTPS. Обновите Поток."); }

        /// <summary>
        /// Validation runs before anything is built. Each HTTPS outbound tag begins with
        /// "quaratra-node-", so the observatory selector probes it, and with the combined pool it
        /// also probes whatever Reality outbounds carry that prefix.
        /// </summary>
        internal static Dictionary<string, object> Core(DeviceProfile profile)
        {
            Validate(profile.XrayHttpsPool, profile.DeviceId, profile.Xray == null ? null : profile.Xray.id, profile.XrayPool);
            var outbounds = new List<object>();
            // BuildHttpConfig's catch-all rule sends unmatched probe traffic to this blackhole.
            outbounds.Add(new { tag = "quaratra-pool-block", protocol = "blackhole", settings = new { } });
            foreach (var endpoint in profile.XrayHttpsPool.endpoints)
                outbounds.Add(new { tag = "quaratra-node-https-" + endpoint.nodeId, protocol = "vless",
                    settings = new { address = endpoint.server, port = endpoint.port, id = endpoint.id, encryption = "none" },
                    streamSettings = new { network = "ws", security = "tls",
                        tlsSettings = new { serverName = endpoint.serverName, allowInsecure = false, minVersion = "1.2", alpn = new[] { "http/1.1" } },
                        wsSettings = new { path = endpoint.path, host = endpoint.serverName, heartbeatPeriod = 20 } } });
            // The combined mode needs a Reality pool. Everything after the first outbound of that
            // pool's own core list is appended.
            if (profile.UseCombinedPool) { if (profile.XrayPool == null) throw Invalid(); outbounds.AddRange(((IEnumerable<object>)XrayPoolPolicy.Core(profile.XrayPool)["outbounds"]).Skip(1)); }
            return new Dictionary<string, object> { { "log", new { loglevel = "none", access = "none", error = "none" } }, { "outbounds", outbounds }, {
                "observatory", new { subjectSelector = new[] { "quaratra-node-" }, probeUrl = "https://www.gstatic.com/generate_204", probeInterval = "5s", enableConcurrency = true } } };
        }

        /// <summary>
        /// The tun inbound takes its MTU from the Reality pool in combined mode, and from the
        /// single Xray profile otherwise.
        /// </summary>
        internal static string BuildTunConfig(DeviceProfile profile, string name, string outboundName)
        {
            var config = Core(profile);
            config["inbounds"] = new[] { new { tag = "quaratra-tun", protocol = "tun", sniffing = RussianRoutingPolicy.Sniffing(),
                settings = new { name, displayName = "Quaratra VPN",
                  mtu = profile.UseCombinedPool ? profile.XrayPool.mtu : profile.Xray.mtu, address = new[] { "172.31.253.1/30" },
                  dns = VpnDnsPolicy.Effective(profile), strictRouteDestinations = new[] { "0.0.0.0/0" },
                  outboundProtocolTag = outboundName, blockPorts = new[] { "dns", "misconfigtun" } } } };
            // The routing policy gets the finished inbound and the same outbound name, and it runs
            // before serialization, so its changes to the dictionary are included in the output.
            RussianRoutingPolicy.Apply(config, profile, outboundName);
            return new JavaScriptSerializer().Serialize(config);
        }

        /// <summary>
        /// Requires a port from 1024 to 65535 and a password of exactly 64 lowercase hex
        /// characters, otherwise it throws ArgumentException. The proxy listens only on loopback
        /// and needs that account.
        /// </summary>
        internal static string BuildHttpConfig(DeviceProfile profile, int port, string password, bool youtube)
        {
            if (port < 1024 || port > 65535 || !Regex.IsMatch(password ?? "", @"\A[a-f0-9]{64}\z")) throw new ArgumentException("Некорректные настройки проверки.");
            var config = Core(profile);
            // A "domain:" entry also matches subdomains, and a "full:" entry matches only that
            // exact host.
            string[] domains = youtube ? YouTubePolicy.Domains.Select(d => "domain:" + d).ToArray() : new[] { "full:api.ipify.org", "full:ipv4.icanhazip.com" };
            config["inbounds"] = new[] { new { tag = "quaratra-probe", listen = "127.0.0.1", port, protocol = "http", settings = new { allowTransparent = false,
                accounts = new[] { new { user = "quaratra-probe", pass = password } } } } };
            // Xray uses the first matching rule. So only TCP 443 traffic to the listed domains
            // reaches the "quaratra-auto" balancer, and all other probe traffic falls through to
            // the blackhole.
            config["routing"] = new { domainStrategy = "AsIs", balancers = XrayPoolPolicy.Balancers(), rules = new object[] {
                new { type = "field", inboundTag = new[] { "quaratra-probe" }, domain = domains, port = "443", network = "tcp", balancerTag = "quaratra-auto" },
                new { type = "field", inboundTag = new[] { "quaratra-probe" }, outboundTag = "quaratra-pool-block" } } };
            return new JavaScriptSerializer().Serialize(config);
        }
    }
}
