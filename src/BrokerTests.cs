/*
 * Runs self-checks over the broker's message parsing, pipe security, length-prefixed framing,
 * account validation, controller ownership rules and client cancellation, and returns how many
 * checks passed. Each check either increments the shared passed counter or throws, so the first
 * failure ends the whole run. Run resets the counter and then calls the async helpers in sequence.
 * FakeRuntime stands in for the privileged runtime, counting starts and stops and letting a test
 * hold a start open. StalledStream stands in for a peer that sends a few bytes and then goes
 * silent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra
{
    static class BrokerTests
    {
        /// <summary>
        /// Count of successful checks, reset by Run and returned as its result; every helper adds
        /// to it only through Check, except the explicit increment after the membership call that
        /// must not throw.
        /// </summary>
        static int passed;
        static void Check(bool value, string label) { if (!value) throw new Exception("broker: " + label); passed++; }
        /// <summary>
        /// Passes only if the action throws. Any exception type counts, so a rejection and an
        /// unrelated crash look the same here.
        /// </summary>
        static void Reject(Action action, string label)
        {
            bool failed = false;
            try { action(); } catch { failed = true; }
            Check(failed, label);
        }
        static async Task RejectAsync(Func<Task> action, string label)
        {
            bool failed = false;
            try { await action(); } catch { failed = true; }
            Check(failed, label);
        }
        /// <summary>
        /// Builds a caller identity with a fresh ChannelId on each call, so two actors with the
        /// same SID and session still count as different channels.
        /// </summary>
        static BrokerActor Actor(string sid = "S-1-5-21-1-2-3-1001", int session = 1)
        {
            return new BrokerActor { Sid = sid, SessionId = session, ProcessId = 123, ChannelId = Guid.NewGuid() };
        }
        static BrokerRequest ConnectRequest()
        {
            return new BrokerRequest { Command = "connect", DeviceId = "12345678-1234-1234-1234-123456789abc", AccountToken = new string('a', 64), DeviceToken = new string('b', 64) };
        }
        /// <summary>
        /// Polls the predicate every 5 ms. If it is still false after 3000 ms, the token cancels
        /// Task.Delay and the resulting exception fails the calling test.
        /// </summary>
        static async Task Until(Func<bool> predicate)
        {
            using (var timeout = new CancellationTokenSource(3000))
            {
                while (!predicate()) await Task.Delay(5, timeout.Token);
            }
        }
        /// <summary>
        /// Runtime double whose Connected and AccessCurrent simply mirror Active, so the controller
        /// sees it as connected exactly while a start has finished and no stop has followed.
        /// </summary>
        sealed class FakeRuntime : IBrokerRuntime
        {
            public bool Active { get; private set; }
            public bool Connected { get { return Active; } }
            public bool AccessCurrent { get { return Active; } }
            public string Error { get { return null; } }
            public string Diagnostic { get { return null; } }
            internal int Starts; internal int Stops; internal bool FailStop;
            /// <summary>
            /// When set, Start increments Starts and then waits on this task before going active.
            /// This lets a test act while a start is in flight.
            /// </summary>
            internal TaskCompletionSource<bool> StartCompletion;
            public async Task Start(DeviceProfile profile, CancellationToken token)
            {
                Starts++;
                if (StartCompletion != null) await StartCompletion.Task;
                Active = true;
            }
            /// <summary>
            /// Active is cleared before the optional throw, so with FailStop the runtime ends
            /// inactive even though Stop reports failure.
            /// </summary>
            public Task Stop() { Stops++; Active = false; if (FailStop) throw new IOException(); return Task.FromResult(0); }
            public void Clear() { }
        }
        /// <summary>
        /// Read-only stream that hands over its initial bytes on the first read and then returns a
        /// task that never completes and ignores the cancellation token. Only the reader's own
        /// deadline can end such a read.
        /// </summary>
        sealed class StalledStream : Stream
        {
            readonly byte[] initial;
            bool sent;
            internal StalledStream(byte[] initial) { this.initial = initial; }
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellation)
            {
                if (!sent && initial.Length > 0)
                {
                    sent = true;
                    Array.Copy(initial, 0, buffer, offset, initial.Length);
                    return Task.FromResult(initial.Length);
                }
                // Each later read gets a new, never-completed task. An empty initial array goes
                // straight to this path on the first read.
                return new TaskCompletionSource<int>().Task;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { throw new NotSupportedException(); }
            public override int Read(byte[] b, int o, int c) { throw new NotSupportedException(); }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long n) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        }
        internal static async Task<int> Run()
        {
            passed = 0;
            // Canonical connect JSON, reused below as the template for the malformed variants
            // built with Replace.
            string request = ConnectRequest().ToJson();
            Check(BrokerRequest.Parse(request).DeviceId == ConnectRequest().DeviceId, "canonical connect parsed");
            foreach (string command in new[] { "hello", "status", "disconnect", "clear" }) Check(BrokerRequest.Parse(new BrokerRequest { Command = command }.ToJson()).Command == command, "fixed command " + command);
            // Each variant changes one thing: an empty object, an unknown command, a wrong
            // version, a boolean or version sent as a string, a path-like device id, CR/LF in a
            // token, or an extra path, config or sid field. All must fail to parse.
            string[] bad = new[] { "{}", "{\"version\":1,\"command\":\"run\"}", "{\"version\":2,\"command\":\"status\"}", request.Replace("false", "\"false\""), request.Replace("\"version\":1", "\"version\":\"1\""), request.Replace("12345678-1234-1234-1234-123456789abc", "../config.json"), request.Replace(new string('a', 64), "x\r\nAuthorization:x"), request.Replace("\"adFilter\":false", "\"adFilter\":false,\"path\":\"C:\\\\cmd.exe\""), request.Replace("\"adFilter\":false", "\"adFilter\":false,\"config\":{}"), request.Replace("\"adFilter\":false", "\"adFilter\":false,\"sid\":\"SYSTEM\"") };
            foreach (string item in bad) Reject(() => BrokerRequest.Parse(item), "reject unknown/type/injection");
            var status = new BrokerStatus { ready = true, owned = true, active = true, connected = true };
            string serialized = new JavaScriptSerializer().Serialize(status);
            Check(BrokerStatus.Parse(serialized).connected, "explicit status fields");
            Reject(() => BrokerStatus.Parse("{}"), "missing status fields");
            // A status that reports connected while owned is false must be refused by the parser.
            Reject(() => BrokerStatus.Parse(serialized.Replace("\"owned\":true", "\"owned\":false")), "no connected foreign owner");
            Check(MainForm.FriendlyError(new BrokerException("not-installed")) == BrokerError.Message("not-installed"), "service failure retains actionable UI message");
            PipeSecurity security = BrokerNative.Security();
            PipeAccessRule[] rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<PipeAccessRule>().ToArray();
            // Single throws unless exactly one rule names S-1-5-11, the well-known Authenticated
            // Users SID, so a duplicate or missing client rule also fails here.
            PipeAccessRule user = rules.Single(rule => ((SecurityIdentifier)rule.IdentityReference).Value == "S-1-5-11");
            Check((user.PipeAccessRights & PipeAccessRights.CreateNewInstance) == 0, "client cannot create pipe instances");
            Check((user.PipeAccessRights & (PipeAccessRights.ChangePermissions | PipeAccessRights.TakeOwnership)) == 0, "client cannot change owner/ACL");
            Check(!rules.Any(rule => ((SecurityIdentifier)rule.IdentityReference).Value == "S-1-1-0"), "no Everyone default ACL");
            // Only the quoted broker executable followed by exactly --broker-service is accepted.
            // The loop below rejects an extra argument, the same file name under the temp
            // directory and a different switch.
            Check(BrokerNative.ExpectedImage("\"" + BrokerContract.Executable + "\" --broker-service"), "canonical service image");
            foreach (string line in new[] { "\"" + BrokerContract.Executable + "\" --broker-service --run", "\"" + Path.Combine(Path.GetTempPath(), "Quaratra.exe") + "\" --broker-service", "\"" + BrokerContract.Executable + "\" --connect-ui" }) Check(!BrokerNative.ExpectedImage(line), "reject extra args/user path");
            // Writes one frame to memory, rewinds, and reads it back with a 15000 ms limit and the
            // last flag false; the text must come back unchanged.
            using (var memory = new MemoryStream()) { await BrokerFrames.Write(memory, request, CancellationToken.None); memory.Position = 0; Check(await BrokerFrames.Read(memory, CancellationToken.None, 15000, false) == request, "length framed roundtrip"); }
            // The stream holds only a 4-byte little-endian length of 8193 and no body, and the
            // read must fail.
            await RejectAsync(async () => { using (var stream = new MemoryStream(BitConverter.GetBytes(8193))) await BrokerFrames.Read(stream, CancellationToken.None, 15000, false); }, "oversized frame rejected before allocation");
            // The header announces 5 body bytes but only one byte ('{') follows, so the read must
            // fail at end of stream.
            await RejectAsync(async () => { using (var stream = new MemoryStream(new byte[] { 5, 0, 0, 0, (byte)'{' })) await BrokerFrames.Read(stream, CancellationToken.None, 15000, false); }, "truncated body EOF");
            // The reader gets 2 of the 4 header bytes and then no more. With a 30 ms limit it must
            // throw, and the stopwatch confirms it gave up in well under a second rather than
            // waiting forever.
            using (var stalled = new StalledStream(new byte[] { 2, 0 }))
            {
                Stopwatch watch = Stopwatch.StartNew();
                await RejectAsync(async () => await BrokerFrames.Read(stalled, CancellationToken.None, 30, false), "partial header hard deadline");
                Check(watch.ElapsedMilliseconds < 1000, "uncooperative header doesn't occupy slot forever");
            }
            // The same stall after one header byte with the last flag true must also be rejected.
            await RejectAsync(async () => { using (var stalled = new StalledStream(new byte[] { 2 })) await BrokerFrames.Read(stalled, CancellationToken.None, 30, true); }, "established owner cannot stall partial header");
            await PipeRoundtrip();
            var profile = new DeviceProfile { ServerUrl = "https://vpn-server.example", DeviceId = ConnectRequest().DeviceId };
            // Minimal account summary: a verified, unblocked user and one unrevoked windows device
            // whose id matches the profile.
            IDictionary<string, object> summary = new JavaScriptSerializer().DeserializeObject("{\"user\":{\"id\":\"u\",\"verified\":true,\"blocked\":false},\"devices\":[{\"id\":\"" + profile.DeviceId + "\",\"kind\":\"device\",\"platform\":\"windows\",\"revoked\":false}]}") as IDictionary<string, object>;
            BrokerAuthority.ValidateMembership(summary, profile);
            passed++;
            // The test edits the map returned for "user" and expects the next ValidateMembership
            // call on summary to see each change. Every flag is restored before the next case so
            // that only one condition is wrong at a time.
            IDictionary<string, object> account = AccountApi.Map(summary, "user");
            account["blocked"] = true;
            Reject(() => BrokerAuthority.ValidateMembership(summary, profile), "blocked account");
            account["blocked"] = false;
            account["verified"] = false;
            Reject(() => BrokerAuthority.ValidateMembership(summary, profile), "unverified account");
            account["verified"] = true;
            // Once the profile's device id no longer matches any listed device, validation must
            // fail even though the account itself is fine.
            profile.DeviceId = "other";
            Reject(() => BrokerAuthority.ValidateMembership(summary, profile), "foreign/legacy device token");
            await ControllerTests();
            await FormerOwnerRead();
            await CancelQueuedClient();
            return passed;
        }

        /// <summary>
        /// Checks that an idle owner read, polled every 10 ms against EstablishedOwner, stays
        /// pending while the owner holds an active runtime. It must be cancelled once the runtime
        /// stops, or once a different actor takes ownership.
        /// </summary>
        static async Task FormerOwnerRead()
        {
            BrokerActor owner = Actor(), replacement = Actor();
            var runtime = new FakeRuntime();
            var controller = new BrokerController(runtime, (request, token) => Task.FromResult(new DeviceProfile()));
            controller.Connect(owner, ConnectRequest());
            await Until(() => !controller.Status(owner).starting);
            using (var active = new StalledStream(new byte[0]))
            {
                // StalledStream with no bytes never delivers data, so this read can end only
                // through the ownership check.
                Task<string> waiting = BrokerFrames.ReadOwned(active, CancellationToken.None, () => controller.EstablishedOwner(owner), 10);
                await Task.Delay(30);
                Check(!waiting.IsCompleted, "valid established owner remains idle without losing connection");
                await runtime.Stop();
                // Bounded with a 1000 ms token must throw. IsCanceled then shows the read ended by
                // its own cancellation, not because the outer bound ran out.
                await RejectAsync(async () => await TransportProbe.Bounded(waiting, new CancellationTokenSource(1000).Token), "formerly established inactive owner read is cancelled");
                Check(waiting.IsCanceled, "inactive owner releases idle read slot rather than outer timeout");
            }
            await controller.Disconnect(owner);
            controller.Connect(owner, ConnectRequest());
            await Until(() => !controller.Status(owner).starting);
            using (var old = new StalledStream(new byte[0]))
            {
                Task<string> waiting = BrokerFrames.ReadOwned(old, CancellationToken.None, () => controller.EstablishedOwner(owner), 10);
                await controller.Disconnect(owner);
                controller.Connect(replacement, ConnectRequest());
                await Until(() => !controller.Status(replacement).starting);
                await RejectAsync(async () => await TransportProbe.Bounded(waiting, new CancellationTokenSource(1000).Token), "replaced established owner read is cancelled");
                Check(waiting.IsCanceled, "replacement releases old idle slot");
                // Reporting the old owner's channel as lost after the replacement connected must
                // leave the replacement's runtime running.
                await controller.Disconnect(owner, channelLost: true);
                Check(controller.Status(replacement).connected, "old channel cleanup preserves replacement runtime");
            }
            await controller.Stop();
        }

        /// <summary>
        /// Holds BrokerClient's private static request semaphore, reached by reflection, so the
        /// connect queues behind it. It then closes the client before releasing, so the queued
        /// request runs only after Close.
        /// </summary>
        static async Task CancelQueuedClient()
        {
            BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
            var requests = (SemaphoreSlim)typeof(BrokerClient).GetField("requests", flags).GetValue(null);
            Task<BrokerStatus> queued;
            await requests.WaitAsync();
            try
            {
                // Invoke returns the task without awaiting it, while the semaphore is still held.
                queued = (Task<BrokerStatus>)typeof(BrokerClient).GetMethod("Request", flags).Invoke(null, new object[] { ConnectRequest() });
                BrokerClient.Close();
            }
            finally { requests.Release(); }
            string code = null;
            try { await queued; }
            catch (BrokerException error) { code = error.Code; }
            // The queued request must fail with code "cancelled", and the snapshot must still show
            // an inactive, disconnected client with no error.
            Check(code == "cancelled", "queued old-generation connect cancelled before SCM or network");
            Check(!BrokerClient.Snapshot.active && !BrokerClient.Snapshot.connected && BrokerClient.Snapshot.error == null, "queued response cannot overwrite closed client state");
        }
        static async Task ControllerTests()
        {
            // a and primary share SID and session but have different ChannelIds, b has another
            // SID, and otherSession has a's SID in session 2. Only a's channel should count as the
            // established owner.
            BrokerActor a = Actor(), b = Actor("S-1-5-21-1-2-3-1002"), otherSession = Actor(a.Sid, 2), primary = Actor();
            var runtime = new FakeRuntime();
            var controller = new BrokerController(runtime, (request, token) => Task.FromResult(new DeviceProfile()));
            controller.Connect(a, ConnectRequest());
            await Until(() => !controller.Status(a).starting);
            Check(controller.Status(a).connected, "authorized start verified");
            Check(controller.EstablishedOwner(a) && !controller.EstablishedOwner(b) && !controller.EstablishedOwner(primary), "only authorized primary channel receives sleep-safe idle wait");
            Check(controller.Status(b).OtherUser && !controller.Status(b).connected, "foreign user gets busy not connected");
            await RejectAsync(() => controller.Disconnect(b), "other SID cannot stop");
            await RejectAsync(() => controller.Disconnect(otherSession), "other logon session cannot stop");
            // A channel-lost disconnect from any actor other than a must leave the runtime active.
            // Only a's own loss stops it.
            await controller.Disconnect(primary, channelLost: true);
            Check(runtime.Active, "non-owner channel EOF preserves owner");
            await controller.Disconnect(b, channelLost: true);
            Check(runtime.Active, "foreign channel EOF preserves owner");
            await controller.Disconnect(a, channelLost: true);
            Check(!runtime.Active && !controller.Status(a).active, "owner EOF disconnects");
            // Starts stays at 1, so neither status queries nor channel loss started the runtime
            // again.
            Check(runtime.Starts == 1, "no implicit reconnect from status/EOF");

            // The authorization task is held open, so Connect returns while still starting and
            // Disconnect is issued before authorization completes.
            var authorize = new TaskCompletionSource<DeviceProfile>();
            runtime = new FakeRuntime();
            controller = new BrokerController(runtime, (request, token) => authorize.Task);
            BrokerStatus started = controller.Connect(a, ConnectRequest());
            Check(started.starting, "connect returns accepted before slow authorization");
            Task close = controller.Disconnect(a);
            authorize.SetResult(new DeviceProfile()); // lease was cancelled first
            await close;
            Check(runtime.Starts == 0 && !runtime.Active, "late authorize after cancel cannot start");

            // Here authorization passes at once but Start stays pending. Disconnect is queued
            // during the start, a second connect from b must be refused meanwhile, and the start
            // that finishes afterwards must be stopped again.
            runtime = new FakeRuntime();
            runtime.StartCompletion = new TaskCompletionSource<bool>();
            controller = new BrokerController(runtime, (request, token) => Task.FromResult(new DeviceProfile()));
            controller.Connect(a, ConnectRequest());
            await Until(() => runtime.Starts == 1);
            Task queuedClose = controller.Disconnect(a);
            Reject(() => controller.Connect(b, ConnectRequest()), "cannot replace during cancellation");
            runtime.StartCompletion.SetResult(true);
            await queuedClose;
            Check(!runtime.Active && runtime.Stops > 0, "late start rolled back after cancelled owner");

            // An authorization that throws must leave the runtime unstarted and put the
            // exception's code in the status error. After controller.Stop, every later Connect is
            // refused.
            runtime = new FakeRuntime();
            controller = new BrokerController(runtime, (request, token) => { throw new BrokerException("account"); });
            controller.Connect(a, ConnectRequest());
            await Until(() => !controller.Status(a).starting);
            Check(!runtime.Active && runtime.Starts == 0 && controller.Status(a).error == "account", "invalid account never starts privileged runtime");
            await controller.Stop();
            Reject(() => controller.Connect(a, ConnectRequest()), "service stop rejects future starts");

            // Authorization fails and the cleanup Stop also throws. The status error becomes
            // "cleanup" and new connects are refused until a Disconnect with a working Stop clears
            // it; the next attempt then reports the account error again.
            runtime = new FakeRuntime();
            runtime.FailStop = true;
            controller = new BrokerController(runtime, (request, token) => { throw new BrokerException("account"); });
            controller.Connect(a, ConnectRequest());
            await Until(() => !controller.Status(a).starting);
            Check(controller.Status(a).error == "cleanup", "failed cleanup records barrier even with inactive runtime");
            Reject(() => controller.Connect(a, ConnectRequest()), "cleanup barrier blocks new connection");
            runtime.FailStop = false;
            await controller.Disconnect(a);
            controller.Connect(a, ConnectRequest());
            await Until(() => !controller.Status(a).starting);
            Check(controller.Status(a).error == "account", "successful retry clears cleanup barrier");
        }
        static async Task PipeRoundtrip()
        {
            // A GUID suffix gives each run its own pipe name, so the first-instance server does
            // not collide with an existing pipe.
            string name = "QuaratraVPN.Broker.Test." + Guid.NewGuid().ToString("N");
            PipeSecurity security = BrokerNative.Security();
            // The broker ACL is extended with full control for the current user before the test
            // creates the server itself.
            security.AddAccessRule(new PipeAccessRule(LocalStore.CurrentUser(), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            using (var server = BrokerNative.CreateServer(name, true, security))
            using (var client = new NamedPipeClientStream(".", name, BrokerNative.Rights(PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize), PipeOptions.Asynchronous, TokenImpersonationLevel.Identification, HandleInheritability.None))
            using (var token = new CancellationTokenSource(3000))
            {
                Task connected = server.WaitForConnectionAsync(token.Token);
                await client.ConnectAsync(2000, token.Token);
                await connected;
                // The client checks the server process id on the pipe: this process's own id must
                // match, and uint.MaxValue must not.
                Check(BrokerNative.ServerMatches(client, (uint)Process.GetCurrentProcess().Id), "actual server PID accepted");
                Check(!BrokerNative.ServerMatches(client, uint.MaxValue), "squatted/foreign server PID rejected before credentials");
                await BrokerFrames.Write(client, new BrokerRequest { Command = "hello" }.ToJson(), token.Token);
                Check(BrokerRequest.Parse(await BrokerFrames.Read(server, token.Token, 15000, false)).Command == "hello", "native local pipe protocol");
                // The caller identity is read from the server end after a frame has been received.
                // Its SID and session must match the test process.
                BrokerActor actor = BrokerNative.Actor(server);
                Check(actor.Sid == LocalStore.CurrentUser().Value && actor.SessionId == Process.GetCurrentProcess().SessionId, "OS caller SID/session captured");
                // Creating the same name again as a first instance must throw while the server is
                // still open.
                Reject(() => { using (BrokerNative.CreateServer(name, true, security)) { } }, "first instance refuses existing pipe");
            }
        }
    }
}
