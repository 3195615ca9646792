/*
 * Runs the pinned native core as a system proxy and checks that its DNS filtering blocks sinkholed
 * and unresolvable hostnames while allowed ones still pass. The production config from
 * SystemProxyPolicy.BuildConfig is rewired so every non-blocked route leads to a fake upstream
 * HTTP proxy. DNS goes to a local server that answers every query with NXDOMAIN. Each LocalServer
 * counts the requests that reach it. Run then sends proxy requests for several hostnames and
 * compares those counters, the recorded CONNECT target and the response bodies against what each
 * case should produce.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra
{
    internal static class SystemProxyFilterTests
    {
        internal static async Task<int> Run()
        {
            var count = 0;
            // A failed check throws with its name and ends the run, so the count returned is the
            // number of checks, all passed.
            Action<bool, string> check = (ok, name) =>
            {
                if (!ok) throw new Exception("System proxy DNS filter: " + name);
                count++;
            };
            check(XrayTunnel.ValidFile(XrayTunnel.BinaryPath, XrayTunnel.BinarySha256), "pinned native core integrity");
            using var target = new LocalServer(false);
            using var local = new LocalServer(true);
            using var job = new KillOnCloseJob();
            using var process = new Process();
            process.StartInfo = TransportProbe.StartInfo(false);
            var serializer = new JavaScriptSerializer();
            // Raised to 4 MiB, above the serializer's default limit, so the generated config can
            // be deserialized in full.
            serializer.MaxJsonLength = 4194304;
            var p = XrayPoolTests.Profile();
            // With the pool cleared and ad filtering on, the config keeps a single vless outbound,
            // which the Single call below depends on.
            p.XrayPool = null;
            p.FilterAds = true;
            var port = FreePort();
            var config = serializer.Deserialize<Dictionary<string, object>>(
                SystemProxyPolicy.BuildConfig(p, port));
            var vless = ((System.Collections.IEnumerable)config["outbounds"]).Cast<Dictionary<string, object>>()
                .Single(o => (string)o["protocol"] == "vless");
            // Only a blackhole and a plain HTTP outbound to the local fake upstream remain, so any
            // route not ending in "quaratra-system-block" reaches the counter in LocalServer; the
            // vless targetStrategy is carried over so the upstream sees the same destination form
            // as production.
            config["outbounds"] = new object[] {
                new { tag = "quaratra-system-block", protocol = "blackhole", settings = new { } },
                new Dictionary<string, object> {
                    {"tag", "test-proxy"},
                    {"protocol", "http"},
                    {"targetStrategy", vless["targetStrategy"]},
                    {"settings", new { servers = new[] { new { address = "127.0.0.1", port = target.Port } } }}
                }
            };
            var routing = (Dictionary<string, object>)config["routing"];
            // The balancers point at outbounds that were just replaced, so they are dropped and
            // their rules are retargeted in the loop below.
            routing.Remove("balancers");
            // Rules routed to a balancer or to any outbound other than the blackhole are sent to
            // test-proxy. Block rules are left alone, so the production blocking stays under test.
            foreach (var rule in ((System.Collections.IEnumerable)routing["rules"]).Cast<Dictionary<string, object>>())
            {
                if (rule.ContainsKey("balancerTag"))
                {
                    rule.Remove("balancerTag");
                    rule["outboundTag"] = "test-proxy";
                }
                else if (rule.TryGetValue("outboundTag", out var tag)
                         && (string)tag != "quaratra-system-block")
                    rule["outboundTag"] = "test-proxy";
            }
            // The observatory would probe outbounds that no longer exist, so it is removed with
            // the balancers.
            config.Remove("observatory");
            // Static hosts give one routable address and two sinkhole addresses. Any other name
            // goes to the local DNS server, and with fallback and cache disabled that server's
            // NXDOMAIN is final.
            config["dns"] = new
            {
                queryStrategy = "UseIPv4",
                disableCache = true,
                disableFallback = true,
                hosts = new Dictionary<string, object> {
                    {"allowed.proxy.test", "198.51.100.7"},
                    {"www.youtube.com", "0.0.0.0"},
                    {"blocked-ru.proxy.test", "127.0.0.2"},
                },
                servers = new[] { new {
                    address = "tcp+local://127.0.0.1:" + local.Port,
                    queryStrategy = "UseIPv4",
                    timeoutMs = 1000,
                    skipFallback = true
                } }
            };

            process.Start();
            job.Assign(process);
            // Both output pipes are drained before the config is written so a full pipe buffer
            // cannot stall the core.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            try
            {
                await process.StandardInput.WriteAsync(serializer.Serialize(config));
                // Closing stdin marks the end of the JSON config fed to the core.
                process.StandardInput.Close();
                await WaitPort(process, port);

                var allowed = await Request(port, "allowed.proxy.test");
                check(allowed.Contains("filter-test-allowed"), "allowed hostname traverses the native HTTP proxy");
                check(target.Requests == 1 && target.LastTarget == "198.51.100.7:8443", "ForceIPv4 sends resolved destination to upstream instead of original hostname");
                var blockedIp = await Request(port, "www.youtube.com");
                // Requests must still equal 1, so the zero-address host never reached the
                // upstream.
                check(!blockedIp.Contains("filter-test-allowed") && target.Requests == 1,
                    "zero-address sinkhole blocks before the production YouTube priority rule");
                var blockedSuffix = await Request(port, "blocked-ru.proxy.test");
                check(!blockedSuffix.Contains("filter-test-allowed") && target.Requests == 1, "loopback sinkhole cannot reach the upstream proxy");
                var missing = await Request(port, "missing.proxy.test");
                // local.Requests above zero shows the name was really asked of the local DNS
                // server, not answered elsewhere.
                check(local.Requests > 0 && !missing.Contains("filter-test-allowed") && target.Requests == 1,
                    "local NXDOMAIN cannot fall back to remote hostname resolution");
                var recovered = await Request(port, "allowed.proxy.test");
                // A second allowed request bumps the upstream count to 2, and the core must still
                // be running after the denials.
                check(recovered.Contains("filter-test-allowed") && target.Requests == 2 && !process.HasExited,
                    "filter denials preserve the same working proxy runtime");
            }
            finally
            {
                job.Dispose();
                // Shutdown errors are swallowed so that a check failure from the try block is what
                // propagates.
                try
                {
                    if (!process.HasExited) process.Kill();
                    process.WaitForExit(2000);
                    Task.WaitAll(new Task[] { stdout, stderr }, 2000);
                }
                catch { }
            }
            return count;
        }

        private static int FreePort()
        {
            // Binding port 0 lets the OS pick a free loopback port, which is read back and
            // released for the core to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        private static async Task WaitPort(Process process, int port)
        {
            using var startup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Retries the connection every 50 ms until the core listens. After 5 seconds the delay
            // throws on the cancelled token, and an exited process ends the loop with the fixture
            // error.
            while (!process.HasExited)
            {
                try
                {
                    using var client = new TcpClient(AddressFamily.InterNetwork);
                    await TransportProbe.Bounded(client.ConnectAsync(IPAddress.Loopback, port), startup.Token);
                    return;
                }
                catch (SocketException) { }
                await Task.Delay(50, startup.Token);
            }
            throw new Exception("Native DNS filter fixture exited before listening");
        }

        private static async Task<string> Request(int port, string host)
        {
            using var request = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var client = new TcpClient(AddressFamily.InterNetwork);
            // Cancelling after 4 seconds closes the socket, which aborts any pending connect or
            // read.
            using var registration = request.Token.Register(() => client.Close());
            try
            {
                await TransportProbe.Bounded(client.ConnectAsync(IPAddress.Loopback, port), request.Token);
                var stream = client.GetStream();
                // An absolute-URI GET to port 8443 is a plain HTTP proxy request, so the core
                // resolves and routes the host itself.
                var bytes = Encoding.ASCII.GetBytes("GET http://" + host + ":8443/filter HTTP/1.1\r\nHost: " + host + ":8443\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(bytes, 0, bytes.Length, request.Token);
                using var reader = new StreamReader(stream, Encoding.ASCII);
                return await TransportProbe.Bounded(reader.ReadToEndAsync(), request.Token);
            }
            catch (IOException) { return ""; }
            catch (SocketException) { return ""; }
            catch (OperationCanceledException) { return ""; }
        }

        /// <summary>
        /// Minimal loopback server. With dns set it answers DNS-over-TCP queries with NXDOMAIN;
        /// otherwise it acts as an HTTP CONNECT upstream that returns a marker body. Tracked
        /// clients are closed on Dispose.
        /// </summary>
        private sealed class LocalServer : IDisposable
        {
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly CancellationTokenSource stop = new CancellationTokenSource();
            private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
            private readonly bool dns;
            private int requests;
            private string lastTarget;
            internal int Port { get; private set; }
            /// <summary>
            /// The counter is incremented from serving tasks with Interlocked, so it is read with
            /// Volatile here.
            /// </summary>
            internal int Requests { get { return Volatile.Read(ref requests); } }
            internal string LastTarget { get { lock (clients) return lastTarget; } }
            internal LocalServer(bool dns)
            {
                this.dns = dns;
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                SystemProxySession.Observe(Accept());
            }
            private async Task Accept()
            {
                // Once Dispose stops the listener, the pending accept throws, the catch swallows
                // it, and the cancelled stop token ends the loop.
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        var client = await listener.AcceptTcpClientAsync();
                        lock (clients) clients.Add(client);
                        SystemProxySession.Observe(Serve(client));
                    }
                    catch { }
                }
            }
            private async Task Serve(TcpClient client)
            {
                using (client)
                using (var request = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                using (request.Token.Register(() => client.Close()))
                try
                {
                    // Each connection gets 5 seconds before the linked token closes the client,
                    // and Dispose cancels it sooner.
                    request.CancelAfter(5000);
                    var stream = client.GetStream();
                    if (dns)
                    {
                        var prefix = await Read(stream, 2, request.Token);
                        // DNS over TCP prefixes each message with a big-endian length: bytes 0x00
                        // 0x24 give 36. Messages shorter than the 12-byte header or over 4096
                        // bytes are ignored.
                        var length = (prefix[0] << 8) | prefix[1];
                        if (length >= 12 && length <= 4096)
                        {
                            var message = await Read(stream, length, request.Token);
                            var questionLength = 12;
                            // Walks the question name's length-prefixed labels to its zero
                            // terminator. For allowed.proxy.test the labels 7, 5 and 4 put the
                            // zero byte at 12+1+7+1+5+1+4 = 31.
                            while (questionLength < message.Length && message[questionLength] != 0)
                            {
                                var labelLength = message[questionLength++];
                                // Lengths above 63 include compression pointers, which are
                                // rejected. The bound check keeps at least one byte after the
                                // label.
                                if (labelLength > 63 || questionLength + labelLength >= message.Length)
                                    return;
                                questionLength += labelLength;
                            }
                            // Adds the zero byte plus the 2-byte type and 2-byte class: 31 becomes
                            // 36, the header-plus-question length.
                            questionLength += 5;
                            if (questionLength > message.Length)
                                return;
                            var response = new byte[questionLength + 2];
                            response[0] = (byte)(questionLength >> 8);
                            response[1] = (byte)questionLength;
                            Array.Copy(message, 0, response, 2, questionLength);
                            // Flags 0x81 0x83 mark a response with recursion desired and available
                            // and rcode 3, NXDOMAIN. The question count is set to 1, and the
                            // answer, authority and additional counts at bytes 8 to 13 are zeroed.
                            response[4] = 0x81;
                            response[5] = 0x83;
                            response[6] = 0;
                            response[7] = 1;
                            for (var i = 8; i < 14; i++)
                                response[i] = 0;
                            Interlocked.Increment(ref requests);
                            await stream.WriteAsync(response, 0, response.Length, request.Token);
                        }
                        return;
                    }
                    var header = await YouTubeProxy.ReadHeader(stream, request.Token);
                    var requestLine = header.Split(new[] { "\r\n" }, StringSplitOptions.None)[0];
                    var fields = requestLine.Split(' ');
                    // Only a well-formed CONNECT line is counted, and its authority is stored as
                    // LastTarget.
                    if (fields.Length != 3 || fields[0] != "CONNECT") return;
                    lock (clients) lastTarget = fields[1];
                    Interlocked.Increment(ref requests);
                    var accepted = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    await stream.WriteAsync(accepted, 0, accepted.Length, request.Token);
                    // Reads the tunnelled GET header before replying, so the marker body answers
                    // the client's actual request.
                    await YouTubeProxy.ReadHeader(stream, request.Token);
                    var body = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " +
                        "filter-test-allowed".Length + "\r\nConnection: close\r\n\r\nfilter-test-allowed");
                    await stream.WriteAsync(body, 0, body.Length, request.Token);
                }
                catch { }
                finally { lock (clients) clients.Remove(client); }
            }
            private static async Task<byte[]> Read(Stream stream, int length, CancellationToken token)
            {
                var data = new byte[length];
                for (var offset = 0; offset < length;)
                {
                    var read = await stream.ReadAsync(data, offset, length - offset, token);
                    // A zero read means the peer closed before the requested length arrived.
                    if (read == 0) throw new EndOfStreamException();
                    offset += read;
                }
                return data;
            }
            public void Dispose()
            {
                stop.Cancel();
                listener.Stop();
                lock (clients)
                {
                    foreach (var client in clients.ToArray()) client.Close();
                    clients.Clear();
                }
            }
        }
    }
}
