/*
 * Checks the generated routing policy and returns how many checks passed, throwing on the first
 * one that fails. Run first inspects the embedded domain and IPv4 snapshots. It then builds the
 * tunnel configuration for every mix of pool hardening and ad filtering, deserializes it, and
 * asserts rule order, outbound binding and DNS server layout. Configurations without a pool are
 * also piped to the core process, which must accept them. Two HTTP configurations are compared
 * against fixed digests. Finally a real core runs behind a SOCKS inbound with two local marker
 * servers, and SOCKS requests show which one answers.
 */
using System;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Quaratra {
/// <summary>Dependency-free checks of the complete generated Xray policy.</summary>
internal static class RussianRoutingTests {
	/// <summary>
	/// JavaScriptSerializer returns Dictionary&lt;string, object&gt; for JSON objects. Any other
	/// shape throws InvalidCastException, which ends the run instead of counting as a failed check.
	/// </summary>
	static Dictionary<string, object> Map(object value) {
		return (Dictionary<string, object>)value;
	}
	/// <summary>
	/// JSON arrays come back as object[]; Cast throws if any element is not an object.
	/// </summary>
	static Dictionary<string, object>[] Objects(object value) {
		return ((IEnumerable)value).Cast<Dictionary<string, object>>().ToArray();
	}
	static string[] Strings(object value) {
		return ((IEnumerable)value).Cast<string>().ToArray();
	}
	/// <summary>
	/// Lowercase hex SHA-256 of the UTF-8 bytes with no separators, so it compares directly with
	/// the literal digests in Run.
	/// </summary>
	static string Hash(string text) {
		using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
	}

	/// <summary>
	/// Loopback HTTP server that answers each connection with its marker text, so the reply shows
	/// which outbound the core chose. It accepts a plain request or a CONNECT tunnel followed by a
	/// request.
	/// </summary>
	sealed class MarkerProxy : IDisposable {
		readonly TcpListener listener; readonly string marker; readonly CancellationTokenSource stop = new CancellationTokenSource();
		/// <summary>
		/// Dispose closes connections through this set. It is locked because the accept loop and
		/// every Serve task change it concurrently.
		/// </summary>
		readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
		internal int Port { get; private set; }
		/// <summary>
		/// Port 0 lets the OS choose a free port, which is read back after Start. The accept loop
		/// starts here and is not awaited.
		/// </summary>
		internal MarkerProxy(string marker) { this.marker = marker; listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); Port = ((IPEndPoint)listener.LocalEndpoint).Port; Observe(Accept()); }
		async Task Accept() {
			while (!stop.IsCancellationRequested) {
				// Dispose stops the listener, which makes AcceptTcpClientAsync throw and ends the
				// loop.
				TcpClient client; try { client = await listener.AcceptTcpClientAsync(); } catch { break; }
				lock (clients) clients.Add(client); Observe(Serve(client));
			}
		}
		async Task Serve(TcpClient client) {
			// The linked source lets either the 5000 ms limit or a proxy-wide stop close the
			// client, which unblocks any pending read or write.
			using (var source = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
			using (source.Token.Register(() => client.Close())) try {
				source.CancelAfter(5000); var stream = client.GetStream(); var first = await YouTubeProxy.ReadHeader(stream, source.Token);
				// For CONNECT it confirms the tunnel and reads the tunneled request header.
				// Otherwise the first header is already the request.
				if (first.StartsWith("CONNECT ", StringComparison.Ordinal)) {
					var connect = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
					await stream.WriteAsync(connect, 0, connect.Length, source.Token); await YouTubeProxy.ReadHeader(stream, source.Token);
				}
				// Content-Length equals the marker length: 3 for "vpn" and 6 for "direct", both
				// within the 16-byte limit in Query.
				var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + marker.Length + "\r\nConnection: close\r\n\r\n" + marker);
				await stream.WriteAsync(reply, 0, reply.Length, source.Token);
			} catch {}
			finally { client.Close(); lock (clients) clients.Remove(client); }
		}
		/// <summary>
		/// Reading Exception marks faulted tasks as observed, so their errors are not raised as
		/// unobserved.
		/// </summary>
		static void Observe(Task task) { task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }
		/// <summary>
		/// Cancelling first fires every Serve token before the listener and the remaining clients
		/// are closed.
		/// </summary>
		public void Dispose() { stop.Cancel(); listener.Stop(); lock (clients) { foreach (var client in clients) client.Close(); clients.Clear(); } }
	}

	internal static async Task<int> Run() {
		int count = 0;
		// Each check either throws with a "Russian routing: " prefix or increments count, so the
		// returned value is the number of passed checks.
		Action<bool, string> check = (ok, name) => { if (!ok) throw new Exception("Russian routing: " + name); count++; };
		check(RussianRoutingPolicy.Domains.Length == 11 && RussianRoutingPolicy.Ipv4.Length == 11, "complete reviewed snapshots are embedded");
		check(new[] { "domain:ru", "domain:su", "domain:xn--p1ai", "full:mvideo.edna.io" }.All(d => RussianRoutingPolicy.Domains.Contains(d)), "Mihomo suffixes and exact names keep their semantics");
		bool corrupt = false;
		// Only InvalidOperationException counts as rejection; any other exception type escapes and
		// fails the whole run.
		try { RussianRoutingPolicy.ValidateResourceForTest(new byte[] { 1, 2, 3 }); } catch (InvalidOperationException) { corrupt = true; }
		check(corrupt, "corrupt embedded snapshot fails closed");
		// Writes into the returned array and then reads the property again. This passes only if
		// Domains hands out a separate array on each access.
		var sharedDomains = RussianRoutingPolicy.Domains; sharedDomains[0] = "domain:attacker.test";
		check(!RussianRoutingPolicy.Domains.Contains("domain:attacker.test"), "consumers cannot mutate the shared routing snapshot");
		var serializer = new JavaScriptSerializer();
		// Four combinations; only the two without hardening are also validated by the core.
		foreach (var hardeningEnabled in new[] { false, true }) foreach (var filterAds in new[] { false, true }) {
			// Without a pool, rules target the quaratra-vless outbound instead of the
			// quaratra-auto balancer, as the rule 6 check expects.
			var profile = XrayPoolTests.Profile(); if (!hardeningEnabled) profile.XrayPool = null; profile.FilterAds = filterAds;
			// The adapter name contains quotes, so the interface comparison below proves it
			// survives JSON escaping intact.
			string json = XrayTunnel.BuildConfig(profile, "Quaratra-Xray-1234abcd", "Wi-Fi \"2\"");
			var root = Map(serializer.DeserializeObject(json)); var routing = Map(root["routing"]);
			var rules = Objects(routing["rules"]); var outbounds = Objects(root["outbounds"]); var inbound = Objects(root["inbounds"]).Single();
			check((string)routing["domainStrategy"] == "IPOnDemand", "unknown domains use the same explicit DNS policy for IP routing");
			var sniffing = Map(inbound["sniffing"]);
			check((bool)sniffing["enabled"] && (bool)sniffing["routeOnly"] && Strings(sniffing["destOverride"]).SequenceEqual(new[] { "http", "tls", "quic" }),
				"TUN uses HTTP/TLS/QUIC metadata without redirecting the original destination");
			foreach (var o in outbounds.Where(o => (string)o["protocol"] == "freedom")) {
				check((string)Map(Map(o["streamSettings"])["sockopt"])["interface"] == "Wi-Fi \"2\"" && (string)Map(o["settings"])["domainStrategy"] == "ForceIPv4",
					"all physical outbounds bind to the selected adapter and forbid system-DNS fallback");
			}
			// Exactly two direct rules may match the TUN inbound, and both must be TCP-only.
			var directDns = rules.Where(r => r.ContainsKey("outboundTag") && (string)r["outboundTag"] == "quaratra-ru-direct"
				&& Strings(r["inboundTag"]).Contains("quaratra-tun")).ToArray();
			check(directDns.Length == 2 && directDns.All(r => (string)r["network"] == "tcp"), "no user UDP can enter a cached direct full-cone session");
			// Rules are checked by position: 4 holds video domains, 5 a domain list, 6 port 443
			// and 7 an IP list. The core uses the first match, so this order decides precedence.
			check(Strings(rules[4]["domain"]).Contains("domain:youtube.ru") && Strings(rules[4]["domain"]).Contains("domain:googlevideo.com") && rules[5].ContainsKey("domain")
				&& (string)rules[6]["port"] == "443" && rules[7].ContainsKey("ip"), "YouTube priority and unknown TLS guard precede RU IP fallback");
			check((string)rules[6][hardeningEnabled ? "balancerTag" : "outboundTag"] == (hardeningEnabled ? "quaratra-auto" : "quaratra-vless")
				&& (string)rules[rules.Length - 1][hardeningEnabled ? "balancerTag" : "outboundTag"] == (hardeningEnabled ? "quaratra-auto" : "quaratra-vless"),
				"unknown HTTPS and the default path stay inside VPN");
			check((string)rules[2]["port"] == "53" && (string)rules[2]["network"] == "tcp,udp" && (string)rules[2]["outboundTag"] == "quaratra-dns",
				"DNS is handled separately from user UDP routing");
			var dns = Map(root["dns"]); var servers = Objects(dns["servers"]);
			check((bool)dns["disableFallbackIfMatch"] && (string)dns["queryStrategy"] == "UseIPv4", "DNS uses finite IPv4 policy without system resolver fallback");
			// youtube.ru also matches the domain:ru suffix. The last video server must therefore
			// sit before the first RU server so the video entry wins.
			var youtubeServers = servers.Where(s => s.ContainsKey("domains") && Strings(s["domains"]).Contains("domain:youtube.ru")).ToArray();
			var ruServers = servers.Where(s => s.ContainsKey("domains") && Strings(s["domains"]).Contains("domain:ru")).ToArray();
			check(youtubeServers.All(s => (string)s["tag"] == "quaratra-dns-vpn" && (bool)s["skipFallback"]) && (bool)youtubeServers.Last()["finalQuery"]
				&& Array.IndexOf(servers, youtubeServers.Last()) < Array.IndexOf(servers, ruServers.First()), "video DNS cannot fall back to overlapping Russian domains");
			check(ruServers.All(s => (string)s["tag"] == "quaratra-dns-direct" && (bool)s["skipFallback"]) && (bool)ruServers.Last()["finalQuery"]
				&& servers.Where(s => !s.ContainsKey("domains")).All(s => (string)s["tag"] == "quaratra-dns-vpn"), "RU DNS is direct, unmatched DNS is VPN-only");
			check(servers.All(s => ((string)s["address"]).StartsWith("https://", StringComparison.Ordinal) && !((string)s["address"]).Contains("+local")), "every DoH lookup remains subject to tagged routing");
			// Without filtering, every server address contains one of two literal IPs. With
			// filtering, all use one DoH URL whose host is pinned in hosts to two addresses.
			check(!filterAds ? servers.All(s => ((string)s["address"]).Contains("1.1.1.1") || ((string)s["address"]).Contains("1.0.0.1"))
				: (servers.All(s => (string)s["address"] == "https://dns.adguard-dns.com/dns-query")
					&& Strings(Map(dns["hosts"])["dns.adguard-dns.com"]).SequenceEqual(new[] { "94.140.14.14", "94.140.15.15" })), "ad filtering applies to both direct and VPN DNS with a valid TLS name");
			// Plain substring checks over the whole JSON text.
			check(!json.Contains("geosite:") && !json.Contains("geoip:") && !json.Contains("https+local") && !json.Contains("fakedns"), "startup needs no geodata download or ephemeral fake-IP map");
			if (!hardeningEnabled) await ValidateCore(json, check);
		}
		var httpProfile = XrayPoolTests.Profile();
		// The digest covers every byte, so any change in key order or whitespace fails the check.
		check(Hash(XrayPoolPolicy.BuildHttpConfig(httpProfile, 19875, new string('c', 64), true)) == "3b63388ef78caaa0170824cd95989236e1a1826e34df71c6a5ea3f2d5ba9eea2",
			"YouTube-only configuration matches published 0.5.14 byte for byte");
		check(Hash(XrayPoolPolicy.BuildHttpConfig(httpProfile, 19875, new string('c', 64), false)) == "bdfaa29c7a4db2d78c7eb2287f5230423837770d095647b1da244fe9bc7ee042",
			"transport preflight remains byte for byte unchanged");
		await RuntimeRoutes(check);
		return count;
	}

	/// <summary>
	/// Feeds the config on stdin and closes it to mark end of input. It passes only on exit code 0.
	/// A 10 s timeout throws instead of counting as a failed check.
	/// </summary>
	static async Task ValidateCore(string config, Action<bool, string> check) {
		using (var process = new Process()) {
			process.StartInfo = TransportProbe.StartInfo(true); process.Start();
			// Both output streams are drained before writing so the child cannot stall on a full
			// pipe.
			var stdout = process.StandardOutput.ReadToEndAsync(); var stderr = process.StandardError.ReadToEndAsync();
			try {
				await process.StandardInput.WriteAsync(config); process.StandardInput.Close();
				// The blocking WaitForExit runs on a pool thread so the caller can await it.
				bool done = await Task.Run(() => process.WaitForExit(10000));
				if (!done) throw new Exception("Routing config validation timed out");
				await stdout; await stderr;
				check(process.ExitCode == 0, "pinned core accepts generated legacy full configuration");
			} finally {
				try { if (!process.HasExited) process.Kill(); } catch { }
			}
		}
	}

	/// <summary>
	/// Replaces the generated inbound, outbounds and DNS while keeping the generated routing rules.
	/// Each query result then names the marker server that the real core chose.
	/// </summary>
	static async Task RuntimeRoutes(Action<bool, string> check) {
		using (var vpn = new MarkerProxy("vpn"))
		using (var direct = new MarkerProxy("direct"))
		using (var job = new KillOnCloseJob())
		using (var process = new Process()) {
			process.StartInfo = TransportProbe.StartInfo(false); DeviceProfile profile = XrayPoolTests.Profile();
			// Without the pool, rules target the quaratra-vless outbound tag, which the replacement
			// outbounds below provide.
			profile.XrayPool = null;
			var serializer = new JavaScriptSerializer();
			Dictionary<string, object> generated = Map(serializer.DeserializeObject(XrayTunnel.BuildConfig(profile, "Quaratra-Xray-1234abcd", "Wi-Fi")));
			// Binds port 0 to get a free port and releases it, so the core can bind it afterwards.
			var probeListener = new TcpListener(IPAddress.Loopback, 0); probeListener.Start();
			int probePort = ((IPEndPoint)probeListener.LocalEndpoint).Port; probeListener.Stop();
			// The SOCKS inbound keeps the quaratra-tun tag and the policy's sniffing, so rules
			// matching that inbound tag still apply.
			generated["inbounds"] = new[] { new { tag = "quaratra-tun", listen = "127.0.0.1", port = probePort, protocol = "socks", settings = new { auth = "noauth", udp = false }, sniffing = RussianRoutingPolicy.Sniffing() } };
			// The two routed outbounds become HTTP proxies pointing at the marker servers, so the
			// reply body reveals the route.
			generated["outbounds"] = new object[] { new { tag = "quaratra-vless", protocol = "http", settings = new { servers = new[] { new { address = "127.0.0.1", port = vpn.Port } } } },
				new { tag = "quaratra-ru-direct", protocol = "http", settings = new { servers = new[] { new { address = "127.0.0.1", port = direct.Port } } } },
				new { tag = "quaratra-control", protocol = "blackhole", settings = new { } }, new { tag = "quaratra-dns", protocol = "dns", settings = new { } } };
			// A simulated resolver must be deterministic for an otherwise unreachable address.
			var hosts = new Dictionary<string, string> { { "youtube.ru", "77.88.55.66" }, { "r1.googlevideo.com", "77.88.55.66" },
				{ "yandex.ru", "1.1.1.1" }, { "yandex.ru.attacker.test", "1.1.1.1" }, { "api.ipify.org", "77.88.55.66" } };
			// The tests rely only on names listed in hosts; the single configured server is
			// loopback port 9.
			generated["dns"] = new { queryStrategy = "UseIPv4", hosts = hosts, servers = new[] { new { address = "127.0.0.1", port = 9 } } };
			process.Start();
			// The process is assigned right after Start, and the job is disposed first during
			// cleanup.
			job.Assign(process);
			var stdout = process.StandardOutput.ReadToEndAsync(); var stderr = process.StandardError.ReadToEndAsync();
			try {
				await process.StandardInput.WriteAsync(serializer.Serialize(generated)); process.StandardInput.Close();
				string youtube = null;
				// Up to 30 attempts, 100 ms apart, give the core time to bind. Query returns null
				// until the inbound accepts connections.
				for (int attempt = 0; attempt < 30 && youtube == null; attempt++) {
					youtube = await Query(probePort, "77.88.55.66", 443, "youtube.ru");
					if (youtube == null) await Task.Delay(100);
				}
				check(youtube == "vpn", "actual core sends sniffed youtube.ru on a Russian IP through VPN");
				string video = await Query(probePort, "77.88.55.66", 443, "r1.googlevideo.com");
				check(video == "vpn", "actual core keeps the video CDN ahead of RU IP rules (result=" + (video ?? "none") + ")");
				// The destination IP is not expected to be Russian, so only the domain rule can
				// pick the direct path.
				check(await Query(probePort, "1.1.1.1", 443, "yandex.ru") == "direct", "actual core sends a known RU domain directly even on a foreign IP");
				check(await Query(probePort, "77.88.55.66", 443, null) == "vpn", "unknown TLS-port destination cannot use the RU IP direct path");
				check(await Query(probePort, "77.88.55.66", 80, null) == "direct", "ordinary literal Russian IPv4 has a direct TCP route");
				check(await Query(probePort, "1.1.1.1", 80, null) == "vpn", "foreign IP keeps the VPN default");
				// A name that merely contains yandex.ru must not take the direct route.
				check(await Query(probePort, "1.1.1.1", 443, "yandex.ru.attacker.test") == "vpn", "suffix boundary cannot match an unrelated hostname");
				check(await Query(probePort, "77.88.55.66", 80, "api.ipify.org") == "vpn", "egress verification remains VPN-only even on a Russian address");
			} finally {
				job.Dispose();
				try {
					if (!process.HasExited) process.Kill();
					process.WaitForExit(2000);
					Task.WaitAll(new Task[] { stdout, stderr }, 2000);
				} catch { }
			}
		}
	}

	/// <summary>
	/// Fills exactly size bytes and throws IOException on early end of stream, so a short reply
	/// makes Query return null.
	/// </summary>
	static async Task<byte[]> Read(Stream stream, int size, CancellationToken token) {
		byte[] result = new byte[size]; int offset = 0;
		while (offset < size) {
			int read = await stream.ReadAsync(result, offset, size - offset, token);
			if (read == 0) throw new IOException(); offset += read;
		}
		return result;
	}

	/// <summary>
	/// Performs a SOCKS5 no-auth CONNECT to an IPv4 literal, then sends HTTP/1.0 GET. A non-null
	/// host adds a Host header for sniffing; null leaves no domain to sniff. Returns the marker
	/// body, or null on any failure or after 2500 ms.
	/// </summary>
	static async Task<string> Query(int proxy, string address, int port, string host) {
		using (var timeout = new CancellationTokenSource(2500))
		using (var client = new TcpClient()) using (timeout.Token.Register(() => client.Close()))
		try {
			await client.ConnectAsync(IPAddress.Loopback, proxy); var stream = client.GetStream();
			await stream.WriteAsync(new byte[] { 5, 1, 0 }, 0, 3, timeout.Token);
			byte[] methodReply = await Read(stream, 2, timeout.Token); if (methodReply[1] != 0) return null;
			// The request is [5,1,0,1], then four address bytes, then the port big-endian; for
			// example, 443 becomes 0x01, 0xBB.
			byte[] request = Enumerable.Concat(new byte[] { 5, 1, 0, 1 }, IPAddress.Parse(address).GetAddressBytes())
				.Concat(new[] { (byte)(port >> 8), (byte)port }).ToArray();
			await stream.WriteAsync(request, 0, request.Length, timeout.Token);
			// Ten bytes is the size of a SOCKS5 reply that carries an IPv4 bound address.
			byte[] status = await Read(stream, 10, timeout.Token); if (status[1] != 0) return null;
			byte[] httpRequest = Encoding.ASCII.GetBytes("GET /payload HTTP/1.0\r\n" + (host == null ? "" : "Host: " + host + "\r\n") + "\r\n");
			await stream.WriteAsync(httpRequest, 0, httpRequest.Length, timeout.Token);
			string header = await YouTubeProxy.ReadHeader(stream, timeout.Token);
			if (!header.StartsWith("HTTP/1.1 200", StringComparison.Ordinal)) return null;
			int length;
			// Single throws on zero or several Content-Length lines; the catch turns that into
			// null.
			string contentLength = header.Split(new[] { "\r\n" }, StringSplitOptions.None)
				.Single(line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
			// NumberStyles.None rejects signs, and whitespace is trimmed first. Lengths above 16
			// are refused before any body is read.
			if (!int.TryParse(contentLength.Substring(contentLength.IndexOf(':') + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length)
				|| length < 0 || length > 16) return null;
			return Encoding.ASCII.GetString(await Read(stream, length, timeout.Token));
		} catch { return null; }
	}

}}
