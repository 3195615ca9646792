/*
 * Unit and loopback tests for the data-path diagnostics. Run first feeds hand-built DNS wire
 * messages and trace bodies to the pure parsers. It then runs live UDP, TCP and HTTPS exchanges
 * against loopback listeners, checks the runtime-probe wrapper, and checks that an already
 * canceled capture cannot start. Every check goes through one delegate that throws on the first
 * failure, naming the case, and otherwise counts passes. The network tests run one after another,
 * so each owns its listeners and cancellation sources without interference.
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

namespace Quaratra
{
    static class TunDataPathDiagnosticsTests
    {
        /// <summary>
        /// Returns the number of checks that passed. Any failing check throws at once, so a
        /// returned count always means every check before it passed.
        /// </summary>
        internal static async Task<int> Run()
        {
            var count = 0;
            // Throws with the case name so the failing assertion is identifiable; count only grows
            // on success.
            Action<bool, string> few = (ok, name) =>
            {
                if (!ok) throw new Exception("TUN data-path diagnostics: " + name);
                count++;
            };
            // The same transaction id and name are passed to both Query and DnsReply, so every
            // mutation below differs from the valid answer in exactly one field.
            var query = TunDataPathDiagnostics.Query(12719, "ipv4.icanhazip.com");
            var answer = Answer(query);
            few(TunDataPathDiagnostics.DnsReply(answer, 12719, "ipv4.icanhazip.com") == "ipv4", "valid compressed answer recognizes DNS without retaining its address");
            var bad = (byte[])answer.Clone();
            // Flipping the low bit of byte 0 changes the transaction id, e.g. 12719 becomes 12718,
            // which must not match the pending query.
            bad[0] ^= 0x01;
            few(TunDataPathDiagnostics.DnsReply(bad, 12719, "ipv4.icanhazip.com") == "invalid-response", "transaction mismatch cannot count as DNS success");
            // Clearing bit 0x80 of the flags byte turns off the DNS QR bit, so the message reads
            // as a query rather than a response.
            bad = (byte[])answer.Clone(); bad[2] &= 0x7F;
            few(TunDataPathDiagnostics.DnsReply(bad, 12719, "ipv4.icanhazip.com") == "invalid-response", "query masquerading as reply rejected");
            // Byte 13 is the first character of the question name, after its length byte at offset
            // 12, so the echoed question no longer matches the host asked for.
            bad = (byte[])answer.Clone(); bad[13] = (byte)'x';
            few(TunDataPathDiagnostics.DnsReply(bad, 12719, "ipv4.icanhazip.com") == "invalid-response", "unrelated DNS question rejected");
            // The answer record starts at query.Length with the pointer 0xC0 0x0C; writing
            // query.Length into its second byte makes the pointer target its own offset, a loop
            // the parser must break.
            bad = (byte[])answer.Clone(); bad[query.Length + 1] = (byte)query.Length;
            few(TunDataPathDiagnostics.DnsReply(bad, 12719, "ipv4.icanhazip.com") == "invalid-response", "self-referential compression cannot loop");
            // Offset +11 from the record start is the low byte of RDLENGTH (name 2, type 2, class
            // 2, TTL 4), so an A record now claims 3 bytes instead of 4.
            bad = (byte[])answer.Clone(); bad[query.Length + 11] = 3;
            few(TunDataPathDiagnostics.DnsReply(bad, 12719, "ipv4.icanhazip.com") == "invalid-response", "malformed A RDATA length rejected");
            few(TunDataPathDiagnostics.DnsReply(answer.Take(answer.Length - 1).ToArray(), 12719, "ipv4.icanhazip.com") == "invalid-response", "truncated A record cannot succeed");
            few(TunDataPathDiagnostics.DnsReply(answer.Concat(new byte[] { 1 }).ToArray(), 12719, "ipv4.icanhazip.com") == "invalid-response", "trailing unframed DNS bytes cannot masquerade as a complete response");
            // Byte 11 is the low byte of ARCOUNT; declaring one additional record that is not
            // present must fail rather than be ignored.
            bad = (byte[])answer.Clone(); bad[11] = 1;
            few(TunDataPathDiagnostics.DnsReply(bad, 12719, "ipv4.icanhazip.com") == "invalid-response", "missing declared additional record rejected");
            // An all-zero buffer one byte beyond 4096 bytes tests the size limit before any header
            // field matters.
            few(TunDataPathDiagnostics.DnsReply(new byte[4097], 12719, "ipv4.icanhazip.com") == "invalid-response", "oversized datagram rejected");
            // Flags 0x81 0x80 mark a recursive response with RCODE 0 and no answer records, so a
            // well-formed NOERROR reply carries no address.
            var empty = (byte[])query.Clone(); empty[2] = 0x81; empty[3] = 0x80;
            few(TunDataPathDiagnostics.DnsReply(empty, 12719, "ipv4.icanhazip.com") == "empty", "empty NOERROR is distinct from an IPv4 answer");
            // Low nibble 3 of byte 3 is RCODE NXDOMAIN and 2 is SERVFAIL; each must map to its own
            // category instead of "empty".
            bad = (byte[])empty.Clone(); bad[3] = 0x83;
            few(TunDataPathDiagnostics.DnsReply(bad, 12719, "ipv4.icanhazip.com") == "nxdomain", "NXDOMAIN remains a DNS response, not a successful resolution");
            bad = (byte[])empty.Clone(); bad[3] = 0x82;
            few(TunDataPathDiagnostics.DnsReply(bad, 12719, "ipv4.icanhazip.com") == "server-failure", "upstream SERVFAIL distinguished");
            // Bit 0x02 of byte 2 is the TC flag; a truncated reply with an otherwise valid A
            // record must not report "ipv4".
            bad = (byte[])answer.Clone(); bad[2] = (byte)(bad[2] | 0x02);
            few(TunDataPathDiagnostics.DnsReply(bad, 12719, "ipv4.icanhazip.com") == "truncated", "truncation cannot count as success");
            few(TunDataPathDiagnostics.DnsReply(CnameAnswer(query, false), 12719, "ipv4.icanhazip.com") == "ipv4", "CNAME plus compressed canonical A answer accepted");
            few(TunDataPathDiagnostics.DnsReply(CnameAnswer(query, true), 12719, "ipv4.icanhazip.com") == "invalid-response", "CNAME loop rejected");
            // Declares one answer, but its owner name differs from the question, so the record is
            // not counted and the reply stays "empty".
            var emptyAnswered = new List<byte>(empty);
            emptyAnswered[7] = 1;
            emptyAnswered.AddRange(Name("unrelated.example"));
            emptyAnswered.AddRange(new byte[] { 0, 1, 0, 1, 0, 0, 0, 10, 0, 4, 203, 0, 113, 9 });
            few(TunDataPathDiagnostics.DnsReply(emptyAnswered.ToArray(), 12719, "ipv4.icanhazip.com") == "empty", "unrelated answer name cannot satisfy the question");
            // Only the single "ip=" line is compared with the expected address; other key=value
            // lines such as "fl" and "colo" may appear alongside it.
            few(Trace("fl=unit\nip=203.0.113.8\ncolo=TEST\n") == "verified", "trace requires authorized egress");
            few(Trace("ip=203.0.113.9\n") == "wrong-egress", "reachable direct path does not prove VPN egress");
            // Two "ip=" lines, even with the first matching, are treated as an ambiguous response
            // rather than verified.
            few(Trace("ip=203.0.113.8\nip=203.0.113.9\n") == "response", "duplicate trace IP fields rejected");
            few(Trace("ip=2001:db8::1\n") == "response", "IPv6 result cannot prove expected IPv4");
            few(Trace("HTTP 200 but no address") == "response", "successful status alone is insufficient");
            few(Trace("ip=203.0.113.8\0\n") == "response", "binary trace content rejected");
            // A 2049-character body exceeds the trace size limit, so it is rejected without
            // parsing.
            few(Trace(new string('x', 2049)) == "response", "trace response cap enforced");

            // These share loopback resources and timing assumptions, so they are awaited one at a
            // time.
            await UdpRoundTrip(few); await TcpRoundTrip(few); await SharedCancellation(few);
            await RejectPlaintextHttps(few);
            await RuntimeProbe(few);
            // Capture receives a token canceled before the call, so it must throw
            // OperationCanceledException rather than return; completing normally sets invoked and
            // fails the check.
            using (var canceled = new CancellationTokenSource())
            {
                canceled.Cancel();
                bool invoked;
                try { await TunDataPathDiagnostics.Capture(new TunRouteSnapshot(), new[] { "1.1.1.1" },
                    new[] { "203.0.113.8" }, canceled.Token); invoked = true; }
                catch (OperationCanceledException) { invoked = false; }
                few(invoked == false, "already canceled capture cannot start a public request");
            }
            return count;
        }

        /// <summary>
        /// Test double for a runtime delegate: Run ignores its token and returns a
        /// caller-controlled task, and Observe counts unobserved exceptions from the late-fault
        /// test.
        /// </summary>
        sealed class RuntimeFault
        {
            public TaskCompletionSource<string> failed;
            public int unobserved;
            public Task<string> Run(CancellationToken token) { return failed.Task; }
            /// <summary>
            /// Counts only exceptions carrying the test's marker message and marks them observed,
            /// so unrelated unobserved exceptions in the process are left as they are.
            /// </summary>
            public void Observe(object sender, UnobservedTaskExceptionEventArgs args)
            {
                if (args.Exception.Flatten().InnerExceptions.Any(error =>
                    error.Message == "quaratra-runtime-late-fault-test"))
                {
                    Interlocked.Increment(ref unobserved);
                    args.SetObserved();
                }
            }
        }

        /// <summary>
        /// Checks that ProbeRuntime passes through only listed categories, maps exceptions and
        /// missing delegates to fixed categories, honors cancellation before and during the call,
        /// and leaves no unobserved late fault behind.
        /// </summary>
        static async Task RuntimeProbe(Action<bool, string> check)
        {
            var categories = new[] { "verified", "wrong-egress", "timeout", "tls",
                "network", "process", "response", "unknown", "unavailable" };
            var delegateFault = new RuntimeFault();
            // Each approved category must come back unchanged when the delegate returns it
            // directly.
            foreach (var category in categories)
            {
                var expected = category;
                check(await TunDataPathDiagnostics.ProbeRuntime(_ =>
                    Task.FromResult(expected), CancellationToken.None) == category,
                    "runtime probe preserves only an approved category");
            }
            // A string outside the approved list collapses to "unknown", so addresses or error
            // text in it never reach the result.
            check(await TunDataPathDiagnostics.ProbeRuntime(_ => Task.FromResult(
                "private-runtime-error source=192.0.2.44 credential=hidden"),
                CancellationToken.None) == "unknown",
                "untrusted delegate result cannot leak raw runtime details");
            // The delegate throws before returning a task; ProbeRuntime must catch that and map
            // IOException to "network".
            check(await TunDataPathDiagnostics.ProbeRuntime(_ => { throw new IOException(
                "private-runtime-error source=192.0.2.44 credential=hidden"); },
                CancellationToken.None) == "network",
                "synchronous runtime exception becomes a safe network category");
            // Faulted before the call, so the failure reaches ProbeRuntime only through the
            // returned task.
            delegateFault.failed = new TaskCompletionSource<string>();
            delegateFault.failed.SetException(new IOException(
                "private-runtime-error source=192.0.2.44 credential=hidden"));
            check(await TunDataPathDiagnostics.ProbeRuntime(delegateFault.Run,
                CancellationToken.None) == "network",
                "asynchronous runtime fault is observed without exposing its details");
            check(await TunDataPathDiagnostics.ProbeRuntime(null, CancellationToken.None)
                == "unavailable",
                "missing runtime endpoint remains unavailable instead of reporting success");
            using (var canceled = new CancellationTokenSource())
            {
                var invoked = 0;
                canceled.Cancel();
                // With the token already canceled, the result must be "timeout" and invoked must
                // stay 0, proving the delegate was never called.
                check(await TunDataPathDiagnostics.ProbeRuntime(_ =>
                {
                    invoked++; return Task.FromResult("verified");
                }, canceled.Token)
                    == "timeout" && invoked == 0,
                    "pre-cancelled capture cannot invoke the runtime network delegate");
            }
            using (var bounds = new CancellationTokenSource())
            {
                var never = new TaskCompletionSource<string>();
                var received = CancellationToken.None;
                var timer = Stopwatch.StartNew();
                // The delegate records the token it was given and returns a task that only
                // completes when the test sets it, simulating a stalled runtime that ignores
                // cancellation.
                var probe = TunDataPathDiagnostics.ProbeRuntime(token =>
                {
                    received = token; return never.Task;
                }, bounds.Token);
                bounds.Cancel();
                // Task.Delay(1500) is a watchdog: if ProbeRuntime waited on the stalled task, the
                // delay would win and the check would fail.
                var ended = await Task.WhenAny(probe, Task.Delay(1500));
                check(ReferenceEquals(ended, probe) &&
                    await probe == "timeout" && timer.ElapsedMilliseconds < 1500 &&
                    received.IsCancellationRequested,
                    "shared cancellation bounds a stalled delegate even when it ignores cancellation");
                // Completing the stalled task afterwards cannot change the probe's finished
                // result; awaiting it again must still yield "timeout".
                never.SetResult("verified");
                check(await probe == "timeout",
                    "a late successful runtime response cannot rewrite an already failed diagnostic");
            }
            // If ProbeRuntime left a faulted task unobserved, its finalizer would raise
            // UnobservedTaskException, which this handler would count.
            var lateFault = new RuntimeFault();
            EventHandler<UnobservedTaskExceptionEventArgs> observer = lateFault.Observe;
            TaskScheduler.UnobservedTaskException += observer;
            try
            {
                var retired = await RetiredRuntimeFault();
                // Up to 12 rounds of full collection plus finalization, 10 ms apart, give the
                // retired task time to be collected and finalized.
                for (var attempt = 0; attempt < 12 && retired.IsAlive; attempt++)
                {
                    GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                    await Task.Delay(10);
                }
                // The task must be gone and the counter still zero; a collected but never observed
                // fault would have incremented unobserved.
                check(!retired.IsAlive && lateFault.unobserved == 0,
                    "fault arriving after cancellation is observed by Bounded before the retired task is collected");
            }
            finally { TaskScheduler.UnobservedTaskException -= observer; }
        }

        /// <summary>
        /// Runs the late-fault scenario in its own method and drops local references, so only the
        /// returned WeakReference points at the faulted task when the caller forces collection.
        /// </summary>
        static async Task<WeakReference> RetiredRuntimeFault()
        {
            using (var canceled = new CancellationTokenSource())
            {
                var late = new TaskCompletionSource<string>();
                var retired = new WeakReference(late.Task);
                var probe = TunDataPathDiagnostics.ProbeRuntime(_ => late.Task, canceled.Token);
                canceled.Cancel();
                // Cancellation must finish the probe as "timeout" before the fault exists; any
                // other category means the scenario did not set up a late fault.
                var category = await probe;
                if (category != "timeout")
                    throw new Exception("runtime cancellation did not bound the late-fault test");
                // The fault arrives only after the probe has returned, so only a continuation
                // ProbeRuntime left on the task can observe it.
                late.SetException(new IOException("quaratra-runtime-late-fault-test"));
                late = null; probe = null;
                return retired;
            }
        }

        /// <summary>
        /// Encodes the body as ASCII and checks it against one allowed egress address; the length
        /// passed equals the array length.
        /// </summary>
        static string Trace(string value) { var raw = Encoding.ASCII.GetBytes(value); return TunDataPathDiagnostics.TraceReply(raw, raw.Length, new[] { "203.0.113.8" }); }

        /// <summary>
        /// Encodes a host in DNS label form: each label is prefixed by its length and a zero byte
        /// ends the name, e.g. "edge.example.test" becomes 4 edge 7 example 4 test 0, 19 bytes.
        /// </summary>
        static byte[] Name(string host)
        {
            var raw = new List<byte>();
            foreach (var label in host.Split('.')) { raw.Add((byte)label.Length); raw.AddRange(Encoding.ASCII.GetBytes(label)); }
            raw.Add(0); return raw.ToArray();
        }

        /// <summary>
        /// Turns a query into a reply: sets response flags with RCODE 0, sets ANCOUNT to 1, and
        /// appends an A record whose name is the pointer 0xC0 0x0C to the question at offset 12,
        /// type 1, class 1, TTL 10, RDLENGTH 4, then four address bytes.
        /// </summary>
        static byte[] Answer(byte[] query)
        {
            var raw = new List<byte>(query);
            raw[2] = 0x81; raw[3] = 0x80; raw[7] = 1;
            raw.AddRange(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 10, 0, 4, 203, 0, 113, 8 });
            return raw.ToArray();
        }

        /// <summary>
        /// Builds a CNAME answer. Without loop it adds a CNAME to a new name and an A record for
        /// that name (ANCOUNT 2). With loop the CNAME points back to the question name and no A
        /// record follows (ANCOUNT 1).
        /// </summary>
        static byte[] CnameAnswer(byte[] query, bool loop)
        {
            var raw = new List<byte>(query);
            raw[2] = 0x81; raw[3] = 0x80; raw[7] = (byte)(loop ? 1 : 2);
            var target = loop ? new byte[] { 0xC0, 0x0C } : Name("edge.example.test");
            raw.AddRange(new byte[] { 0xC0, 0x0C, 0, 5, 0, 1, 0, 0, 0, 10, 0, (byte)target.Length });
            // cname is the offset where the target name begins; the A record's owner name points
            // there, e.g. offset 48 encodes as 0xC0, 0x30.
            var cname = raw.Count; raw.AddRange(target);
            if (!loop) raw.AddRange(new byte[] { (byte)(0xC0 | (cname >> 8)), (byte)cname, 0, 1, 0, 1, 0, 0, 0, 10, 0, 4, 203, 0, 113, 8 });
            return raw.ToArray();
        }

        /// <summary>
        /// Reads exactly length bytes, since one stream read may return fewer than requested. Each
        /// read is bounded by stop, and a zero-byte read means the peer closed early, so it throws
        /// instead of looping.
        /// </summary>
        static async Task<byte[]> Read(Stream stream, int length, CancellationToken stop)
        {
            var raw = new byte[length]; var offset = 0;
            while (offset < length)
            {
                var read = await TransportProbe.Bounded(stream.ReadAsync(raw, offset, length - offset, stop), stop);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return raw;
        }

        /// <summary>
        /// Listens on a loopback UDP port, lets ProbeDns send its query there, then answers from
        /// two sockets to check that only the queried server's reply is accepted.
        /// </summary>
        static async Task UdpRoundTrip(Action<bool, string> check)
        {
            using (var stop = new CancellationTokenSource(2500))
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var stranger = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var endpoint = (IPEndPoint)server.Client.LocalEndPoint;
                var response = TunDataPathDiagnostics.ProbeDns(endpoint, false, stop.Token);
                var datagram = await TransportProbe.Bounded(server.ReceiveAsync(), stop.Token);
                var reply = Answer(datagram.Buffer);
                // The copy from the second socket carries RCODE NXDOMAIN, so accepting it would
                // change the outcome as well as break sender filtering.
                var weakened = (byte[])reply.Clone(); weakened[3] = 0x83;
                await stranger.SendAsync(weakened, weakened.Length, datagram.RemoteEndPoint);
                // A 30 ms pause gives the stray datagram time to arrive before checking that the
                // probe is still waiting.
                await Task.Delay(30);
                check(!response.IsCompleted,
                    "connected UDP ignores a response from another sender");
                await server.SendAsync(reply, reply.Length, datagram.RemoteEndPoint);
                check(await response == "ipv4",
                    "real loopback UDP exchange validates its wire response");
            }
        }

        /// <summary>
        /// Exercises DNS over TCP with its two-byte big-endian length prefix: first a valid reply
        /// split across writes, then a length prefix too large to accept.
        /// </summary>
        static async Task TcpRoundTrip(Action<bool, string> check)
        {
            using (var stop = new CancellationTokenSource(2500))
            {
                var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
                try
                {
                    var response = TunDataPathDiagnostics.ProbeDns((IPEndPoint)listener.LocalEndpoint, true, stop.Token);
                    using (var accepted = await TransportProbe.Bounded(listener.AcceptTcpClientAsync(), stop.Token))
                    using (var stream = accepted.GetStream())
                    {
                        var length = await Read(stream, 2, stop.Token);
                        // The prefix is big-endian, e.g. bytes 0x00 0x24 give a 36-byte query.
                        var query = await Read(stream, length[0] << 8 | length[1], stop.Token);
                        var reply = Answer(query); var framed = new[] { (byte)(reply.Length >> 8), (byte)reply.Length }.Concat(reply).ToArray();
                        // Writes 1, then 4, then the remaining bytes, so the length prefix itself
                        // is split between two writes and the probe must reassemble it.
                        await stream.WriteAsync(framed, 0, 1, stop.Token);
                        await stream.WriteAsync(framed, 1, 4, stop.Token);
                        await stream.WriteAsync(framed, 5, framed.Length - 5, stop.Token);
                        check(await response == "ipv4", "TCP DNS handles fragmented length prefix and response");
                    }

                    response = TunDataPathDiagnostics.ProbeDns((IPEndPoint)listener.LocalEndpoint, true, stop.Token);
                    using (var accepted = await TransportProbe.Bounded(listener.AcceptTcpClientAsync(), stop.Token))
                    using (var stream = accepted.GetStream())
                    {
                        var length = await Read(stream, 2, stop.Token);
                        await Read(stream, length[0] << 8 | length[1], stop.Token);
                        // Sends a 65535-byte length with no body; the probe must return
                        // "invalid-response" instead of waiting for bytes that never come.
                        await stream.WriteAsync(new byte[] { 0xFF, 0xFF }, 0, 2, stop.Token);
                        check(await response == "invalid-response", "oversized TCP length is rejected before allocation or reading");
                    }
                }
                finally { listener.Stop(); }
            }
        }

        /// <summary>
        /// Starts UDP DNS, TCP DNS and HTTPS probes on one token, waits until each has reached its
        /// loopback listener, then cancels once and checks that all stop quickly and the TCP socket
        /// is closed.
        /// </summary>
        static async Task SharedCancellation(Action<bool, string> check)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            var secondary = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(); secondary.Start();
            try
            {
                using (var datagram = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                using (var abandoned = new CancellationTokenSource())
                using (var bound = new CancellationTokenSource(3000))
                {
                    var dns = TunDataPathDiagnostics.ProbeDns((IPEndPoint)datagram.Client.LocalEndPoint, false, abandoned.Token);
                    var tcp = TunDataPathDiagnostics.ProbeDns((IPEndPoint)listener.LocalEndpoint, true, abandoned.Token);
                    var https = TunDataPathDiagnostics.ProbeHttps(new Uri("https://127.0.0.1:" + ((IPEndPoint)secondary.LocalEndpoint).Port + "/cdn-cgi/trace"), new[] { "203.0.113.8" }, abandoned.Token);
                    await TransportProbe.Bounded(datagram.ReceiveAsync(), bound.Token);
                    using (var accepted = await TransportProbe.Bounded(listener.AcceptTcpClientAsync(), bound.Token))
                    using (var connected = await TransportProbe.Bounded(secondary.AcceptTcpClientAsync(), bound.Token))
                    using (var stream = accepted.GetStream())
                    {
                        // Reading the framed query confirms the TCP probe is mid-exchange, waiting
                        // for a reply, when cancellation fires.
                        var length = await Read(stream, 2, bound.Token);
                        await Read(stream, length[0] << 8 | length[1], bound.Token);
                        var timer = Stopwatch.StartNew(); abandoned.Cancel();
                        // All three must report "timeout" within 1500 ms of the single Cancel
                        // call.
                        var categories = await TransportProbe.Bounded(Task.WhenAll(dns, tcp, https), bound.Token);
                        check(categories.All(value => value == "timeout") && timer.ElapsedMilliseconds < 1500,
                            "one cancellation closes three in-flight data probes promptly");
                        var closed = false;
                        // From the server side, a zero-byte read or an IOException shows the
                        // probe's socket was closed, not just abandoned while still open.
                        try { var count = await TransportProbe.Bounded(stream.ReadAsync(new byte[1], 0, 1, bound.Token), bound.Token); closed = count == 0; }
                        catch (IOException) { closed = true; }
                        check(closed,
                            "canceled TCP DNS socket is actually closed, not left waiting in background");
                    }
                }
            }
            finally { listener.Stop(); secondary.Stop(); }
        }

        /// <summary>
        /// A plain TCP listener answers the HTTPS probe with an unencrypted HTTP response
        /// containing the expected address; the probe must never report "verified".
        /// </summary>
        static async Task RejectPlaintextHttps(Action<bool, string> check)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var stop = new CancellationTokenSource(2500))
                {
                    var watch = Stopwatch.StartNew();
                    var probe = TunDataPathDiagnostics.ProbeHttps(new Uri("https://127.0.0.1:" +
                        ((IPEndPoint)listener.LocalEndpoint).Port + "/cdn-cgi/trace"),
                        new[] { "203.0.113.8" }, stop.Token);
                    using (var accepted = await TransportProbe.Bounded(listener.AcceptTcpClientAsync(), stop.Token))
                    {
                        var stream = accepted.GetStream();
                        // Waits for the probe's first byte so the reply is sent only after the
                        // client has begun its exchange.
                        await Read(stream, 1, stop.Token);
                        var response = Encoding.ASCII.GetBytes(
                            "HTTP/1.1 200 OK\r\nContent-Length: 15\r\n\r\nip=203.0.113.8\n");
                        await stream.WriteAsync(response, 0, response.Length, stop.Token);
                        accepted.Close();
                        var category = await probe;
                        // Any of "tls", "network" or "timeout" is acceptable, but "verified" is
                        // not, and the probe must finish within 3500 ms despite the 2500 ms token.
                        check((category == "tls" || category == "network" || category == "timeout") &&
                            watch.ElapsedMilliseconds < 3500,
                            "plaintext HTTP with expected IP never verifies and remains bounded (" + category + ")");
                    }
                }
            }
            finally { listener.Stop(); }
        }
    }
}
