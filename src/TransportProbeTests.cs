/*
 * Self-checking test routine for the transport preflight, with no test framework. It builds a
 * probe config from one fixed profile, deserializes it and asserts its listener, credentials,
 * outbounds and routing. It then checks argument validation, process start settings, proxy
 * creation, result sanitizing and cancellation. Finally it runs the pinned Xray binary live to
 * confirm the proxy refuses unauthenticated CONNECT, that failures and cancellation stay bounded,
 * and that the loopback port is released. Each passing assertion increments a shared counter, the
 * first failing one throws with its message, and the live steps only run once the binary hash
 * check has passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra {
    internal static class TransportProbeTests {
        /// <summary>
        /// Fixed profile shared by every check: its server address is the egress that CheckedResult
        /// must accept below, and its id is asserted to be absent from the process arguments.
        /// </summary>
        private static DeviceProfile Profile() {
            return new DeviceProfile {
                ServerUrl = "https://vpn-server.example",
                DeviceId = "probe-test-device",
                Xray = new XraySettings {
                    protocol = "vless", transport = "ws",
                    server = "203.0.113.10", port = 443,
                    serverName = "vpn-server.example", path = "/quaratra-xray-v1",
                    id = "00000000-0000-4000-8000-000000000001",
                    dns = new[] { "1.1.1.1" }, mtu = 1280
                }
            };
        }

        /// <summary>
        /// JavaScriptSerializer turns JSON objects into string-keyed dictionaries, so this cast
        /// fails with InvalidCastException when the value is not a JSON object.
        /// </summary>
        private static IDictionary<string, object> Map(object value) {
            return (IDictionary<string, object>)value;
        }

        /// <summary>
        /// Copies any enumerable JSON array into an object array so that elements can be indexed
        /// and counted.
        /// </summary>
        private static object[] Items(object value) {
            return ((System.Collections.IEnumerable)value).Cast<object>().ToArray();
        }

        /// <summary>
        /// Mono lists every TCP socket, TIME_WAIT included, as an active listener, so there only
        /// sockets in the Listen state count.
        /// </summary>
        private static bool Listening(int port) {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            var listeners = Environment.OSVersion.Platform == PlatformID.Unix
                ? properties.GetActiveTcpConnections().Where(c => c.State == TcpState.Listen).Select(c => c.LocalEndPoint).ToArray()
                : properties.GetActiveTcpListeners();
            // Only a listener bound to IPv4 loopback on the exact port counts, so a socket on
            // another address reports false.
            return listeners.Any(endpoint => endpoint.Port == port && endpoint.Address.Equals(IPAddress.Loopback));
        }

        /// <summary>
        /// Returns the number of passed checks plus those from the fallback tests, and stops at the
        /// first failing check by throwing.
        /// </summary>
        public static int Run() {
            int count = 0;
            // The closure captures count, so checks made inside the asynchronous probe callbacks
            // below also add to the total.
            Action<bool, string> check = (value, message) => {
                if (!value) { throw new Exception(message); }
                count++;
            };
            var profile = Profile();
            var serializer = new JavaScriptSerializer();
            string credential = new string('a', 64);
            string probe = TransportProbe.BuildConfig(profile, 32123, credential);
            var config = Map(serializer.DeserializeObject(probe));
            var inbound = Map(Items(config["inbounds"])[0]);
            // The inbound is read before this check runs, so an empty inbounds array throws before
            // the count assertion is reached.
            check(Items(config["inbounds"]).Length == 1 &&
                (string)inbound["listen"] == "127.0.0.1" && (string)inbound["protocol"] == "http" &&
                (int)inbound["port"] == 32123, "transport preflight binds one loopback-only HTTP listener");
            var http = Map(Map(inbound["settings"]));
            var account = Map(Items(http["accounts"])[0]);
            check((string)account["user"] == "quaratra-probe" && (string)account["pass"] == credential &&
                !(bool)http["allowTransparent"], "preflight requires dedicated credentials and disallows transparent proxy use");
            // These are plain substring tests on the raw JSON text, so the keys fail the check
            // wherever they appear, not only at top level.
            check(!probe.Contains("\"tun\"") && !probe.Contains("autoSystemRoutingTable") &&
                !probe.Contains("autoSystemWfpBlockLeak") && !probe.Contains("\"freedom\""),
                "preflight contains no TUN, route manipulation, WFP changes or direct fallback");

            var production = Map(serializer.DeserializeObject(XrayTunnel.BuildConfig(
                profile, "Quaratra-Xray-00000000", "auto")));
            // Single fails if the tag is missing or duplicated, so both configs must hold exactly
            // one "quaratra-vless" outbound; comparing the serialized forms catches any field drift.
            var productionVless = Map(Items(production["outbounds"]).Select(Map).Single(value => (string)value["tag"] == "quaratra-vless"));
            // Like the production lookup above, Single requires exactly one outbound with this tag
            // in the probe config.
            var probeVless = Map(Items(config["outbounds"]).Select(Map).Single(value => (string)value["tag"] == "quaratra-vless"));
            check(serializer.Serialize(productionVless) == serializer.Serialize(probeVless),
                "preflight uses the exact production VLESS/TLS/WebSocket outbound");
            // Xray sends traffic that matches no rule to the first outbound, so this must be the
            // blackhole.
            check((string)Map(Items(config["outbounds"])[0])["protocol"] == "blackhole",
                "preflight default outbound is blocked");
            var rules = Items(Map(config["routing"])["rules"]);
            // Rule order matters: the first rule may pass only the two exact hostnames, in this
            // order, on TCP port 443, and the second must route everything else to the block tag.
            check(Items(Map(rules[0])["domain"]).Cast<string>().SequenceEqual(new[] { "full:api.ipify.org", "full:ipv4.icanhazip.com" }) &&
                (string)Map(rules[0])["port"] == "443" && (string)Map(rules[0])["network"] == "tcp" &&
                (string)Map(rules[1])["outboundTag"] == "quaratra-probe-block",
                "preflight only forwards the two fixed HTTPS egress checks");

            bool invalidPort = false;
            // Only ArgumentException counts as rejection; any other exception type escapes Run
            // instead of failing this check.
            try { TransportProbe.BuildConfig(profile, 0, credential); } catch (ArgumentException) { invalidPort = true; }
            check(invalidPort, "preflight rejects invalid loopback port");
            bool invalidCredential = false;
            // A CR LF pair inside the credential must be rejected.
            try { TransportProbe.BuildConfig(profile, 32123, "bad\r\ncredential"); } catch (ArgumentException) { invalidCredential = true; }
            check(invalidCredential, "preflight rejects invalid local credentials");
            var startInfo = TransportProbe.StartInfo(false);
            // The config reaches the child through stdin, so the UUID cannot appear in the
            // arguments.
            check(startInfo.Arguments == "run -format json -c stdin:" && startInfo.RedirectStandardInput &&
                startInfo.RedirectStandardOutput && startInfo.RedirectStandardError && !startInfo.UseShellExecute &&
                startInfo.CreateNoWindow && !startInfo.Arguments.Contains(profile.Xray.id),
                "preflight keeps UUID out of command line and uses redirected stdin without a window");
            var proxy = TransportProbe.CreateProxy(32123, credential);
            // The password is read back through the credential cache for the proxy address with
            // Basic authentication, so it must match the generated 64-character credential.
            check(!proxy.BypassProxyOnLocal && !proxy.UseDefaultCredentials &&
                proxy.GetProxy(new Uri("https://api.ipify.org/")).Port == 32123 &&
                proxy.Credentials.GetCredential(proxy.Address, "Basic").Password == credential,
                "preflight HTTP client receives explicit authenticated proxy, never ambient credentials");
            // A reported IP that differs from the profile server yields "wrong-egress", and
            // success with no IP at all must not be accepted either.
            check(TransportProbe.CheckedResult(new InternetProbeResult { Success = true, PublicIpv4 = "192.0.2.1" }).Failure == "wrong-egress" &&
                !TransportProbe.CheckedResult(new InternetProbeResult { Success = true }).Success,
                "preflight cannot accept direct or unidentified egress");
            check(TransportProbe.CheckedResult(new InternetProbeResult { Success = true, PublicIpv4 = "203.0.113.10" }).Success,
                "preflight accepts only the expected server egress");
            // Failure text outside the recognised set must come back as "unknown", so the sentinel
            // string never reaches the result.
            check(TransportProbe.CheckedResult(new InternetProbeResult { Failure = "secret-sentinel", PublicIpv4 = "192.0.2.1" }).Failure == "unknown",
                "preflight results cannot disclose arbitrary callback failure text");

            // The task is never completed before the 100 ms token fires, so Bounded must give up
            // on its own rather than wait for the task; two seconds is the allowed margin.
            var delayedCompletion = new TaskCompletionSource<int>();
            var elapsed = Stopwatch.StartNew();
            using (var cancellation = new CancellationTokenSource(100)) {
                bool cancelled = false;
                try { TransportProbe.Bounded(delayedCompletion.Task, cancellation.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { cancelled = true; }
                check(cancelled && elapsed.Elapsed < TimeSpan.FromSeconds(2), "preflight deadline bounds callbacks that ignore cancellation");
            }
            // The abandoned task is faulted only after the assertion, so its exception cannot have
            // reached Bounded.
            delayedCompletion.SetException(new InvalidOperationException("ignored-secret-sentinel"));

            using (var alreadyCancelled = new CancellationTokenSource()) {
                alreadyCancelled.Cancel();
                bool beforeTunnel = false;
                bool beforeCheck = false;
                // Null arguments together with a pre-cancelled token: any exception other than
                // OperationCanceledException escapes Run instead of failing the check.
                try { XrayTunnel.Start(null, alreadyCancelled.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { beforeTunnel = true; }
                try { TransportProbe.Check(null, null, alreadyCancelled.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { beforeCheck = true; }
                check(beforeTunnel && beforeCheck, "cancelled start exits before profile reads, privilege checks or runtime creation");
            }

            // This check throws if the binary's hash does not match, so none of the live steps
            // that follow run against an unverified file.
            check(XrayTunnel.ValidFile(XrayTunnel.BinaryPath, XrayTunnel.BinarySha256),
                "preflight tests use the pinned Xray binary");
            // Runs the binary with the same arguments and the probe JSON on stdin; a zero exit
            // code means the config was accepted.
            var configured = Engine.Run(XrayTunnel.BinaryPath, TransportProbe.StartInfo(true).Arguments, probe, 12000).GetAwaiter().GetResult();
            check(configured.Code == 0, "pinned Xray accepts authenticated HTTP probe configuration on stdin");
            int localPort = 0;
            int localProbes = 0;
            // The callback ignores the proxy credentials and opens a raw TCP connection to the
            // proxy port, so the proxy must answer with 407 before forwarding anything.
            var liveAttempt = TransportProbe.Check(profile, async (selected, token) => {
                localProbes++;
                var target = selected.GetProxy(new Uri("https://api.ipify.org/"));
                localPort = target.Port;
                using (var client = new TcpClient(AddressFamily.InterNetwork)) {
                    await client.ConnectAsync(IPAddress.Loopback, target.Port).ConfigureAwait(false);
                    using (var stream = client.GetStream()) {
                        var request = Encoding.ASCII.GetBytes("CONNECT api.ipify.org:443 HTTP/1.1\r\nHost: api.ipify.org:443\r\n\r\n");
                        await stream.WriteAsync(request, 0, request.Length, token).ConfigureAwait(false);
                        var response = new byte[128];
                        int length = 0;
                        // Reading stops at end of stream, at a full 128-byte buffer, or as soon as
                        // a CR LF arrives, so only the status line is needed; a 30-byte status
                        // line read in one chunk ends the loop after one pass.
                        while (length < response.Length) {
                            int read = await stream.ReadAsync(response, length, response.Length - length, token).ConfigureAwait(false);
                            if (read == 0) { break; }
                            length += read;
                            if (Encoding.ASCII.GetString(response, 0, length).Contains("\r\n")) { break; }
                        }
                        check(Encoding.ASCII.GetString(response, 0, length).StartsWith("HTTP/1.1 407 ", StringComparison.Ordinal),
                            "live preflight proxy refuses unauthenticated requests before forwarding");
                    }
                }
                // Returning the "network" failure leads Check to retry, which the count of two
                // callbacks below verifies happened exactly once.
                return new InternetProbeResult { Failure = "network" };
            }).GetAwaiter().GetResult();
            check(localPort != 0 && localProbes == 2 && !liveAttempt.Success && liveAttempt.Failure == "network",
                "live preflight retries transient forwarding failure once and preserves bounded failure (callbacks=" +
                localProbes + ", reason=" + liveAttempt.Failure + ")");
            // Check has returned by this point, so the child's listener must already be gone.
            check(!Listening(localPort),
                "preflight always stops child and releases its loopback listener");

            int failedPort = 0;
            var failed = TransportProbe.Check(profile, (selected, token) => {
                failedPort = selected.GetProxy(new Uri("https://api.ipify.org/")).Port;
                // The thrown message must not surface; Check has to report the generic "process"
                // failure instead.
                throw new InvalidOperationException("secret-sentinel");
            }).GetAwaiter().GetResult();
            check(failedPort != 0 && !failed.Success && failed.Failure == "process" &&
                !Listening(failedPort),
                "callback failure is sanitized and still closes the child listener");

            int cancelledPort = 0;
            var blocked = new TaskCompletionSource<InternetProbeResult>();
            using (var cancellation = new CancellationTokenSource()) {
                // The callback returns a task that never finishes and arms cancellation 100 ms
                // later, so only the token can end Check.
                Func<System.Net.IWebProxy, CancellationToken, Task<InternetProbeResult>> callback = (selected, token) => {
                    cancelledPort = selected.GetProxy(new Uri("https://api.ipify.org/")).Port;
                    cancellation.CancelAfter(100);
                    return blocked.Task;
                };
                bool cancelled = false;
                var cancelledElapsed = Stopwatch.StartNew();
                try { TransportProbe.Check(profile, callback, cancellation.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { cancelled = true; }
                // Five seconds bounds the wait, well under the twenty-second figure named in the
                // message.
                check(cancelled && cancelledPort != 0 && cancelledElapsed.Elapsed < TimeSpan.FromSeconds(5),
                    "manual cancellation interrupts an uncooperative preflight callback without waiting twenty seconds");
            }
            check(!Listening(cancelledPort),
                "cancelled preflight returns only after its owned listener is stopped");
            // The blocked task is released only after the listener check, so it cannot have ended
            // the cancelled Check early.
            blocked.SetException(new InvalidOperationException("cancelled-callback-sentinel"));
            count += TransportFallbackTests.Run().GetAwaiter().GetResult();
            return count;
        }
    }
}
