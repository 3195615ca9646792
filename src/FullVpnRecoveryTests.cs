/*
 * Runs scripted recovery scenarios against FullVpnRecovery through a Harness that replaces runtime
 * start, access refresh, connectivity and both clocks with fields the test sets directly. Each
 * block builds a fresh Harness, starts a session, then changes fake state (proof, exits, failures,
 * pending tasks) and advances time before calling Check, Stop or NetworkChanged. It then asserts
 * on Connected, Active, Requested and the start, stop and refresh counters. Some blocks leave
 * Check or Stop unawaited so that one operation is still in flight while another races it. A few
 * static policy helpers are checked at the end.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra
{
    internal static class FullVpnRecoveryTests
    {
        /// <summary>
        /// Returns the number of assertions that passed. The first failing one throws with its
        /// message prefixed by "Recovery: ", so a returned count means every scenario held.
        /// </summary>
        internal static async Task<int> Run()
        {
            var count = 0;
            // The counter is incremented only after the check passes, so the total never includes
            // a failed assertion.
            Action<bool, string> assert = (value, message) =>
            {
                if (!value) throw new Exception("Recovery: " + message);
                count++;
            };
            using (var h = new Harness(false))
            {
                await h.Session.StartInitial();
                assert(h.Session.Connected && h.Starts == 1,
                    "initial egress proof opens connected state");
                // Set on the Harness, the failure is thrown synchronously by the refresh delegate
                // on each refresh until it is cleared. Advancing 15 seconds makes Check attempt a
                // refresh.
                h.RefreshFailure = new AccessUnavailableException();
                h.Advance(15);
                await h.Session.Check();
                assert(h.Session.Connected && h.Starts == 1 && h.Last.Stops == 0,
                    "legacy profile survives transient control API failure");
                h.RefreshFailure = new OperationCanceledException();
                h.Advance(15);
                await h.Session.Check();
                assert(h.Session.Connected && h.Starts == 1 && h.Last.Stops == 0,
                    "exact hard deadline cancellation does not stop a healthy legacy runtime");
                // The fake's Connected is Proof && Stops == 0, so clearing Proof makes the
                // runtime's recheck fail while it is still running and unstopped.
                h.Last.Proof = false;
                h.Advance(15);
                await h.Session.Check();
                assert(!h.Session.Connected && h.Session.Active && h.Starts == 1,
                    "failed proof retains recoverable runtime but removes green state");
                h.Last.Proof = true;
                // Five seconds matches RetryDelay(1), checked near the end, so this Check is
                // expected to retry.
                h.Advance(5);
                await h.Session.Check();
                assert(h.Session.Connected && h.Starts == 1,
                    "healthy old runtime recovers with fresh egress proof");
                var dead = h.Last;
                // With CanRecover false, the Exit callback reports the runtime as dead. The next
                // Check is expected to stop it once and build a second runtime through the default
                // start path, which also replaces Last.
                dead.CanRecover = false; dead.Proof = false; dead.Exit();
                await h.Session.Check();
                assert(h.Starts == 2 && dead.Stops == 1 && h.Session.Connected,
                    "dead runtime restarts under the same unexpired legacy lease");
                // Firing Exit again on the already replaced transport simulates a stale callback.
                // Connected must stay true for the new runtime.
                dead.Exit();
                assert(h.Session.Connected, "late exit callback from replaced runtime cannot affect new runtime");
                // Stop is awaited before the network event and the 60 second advance, so any
                // restart seen later would come from a path that ignores the manual stop.
                await h.Session.Stop(); h.Session.NetworkChanged(); h.Advance(60); await h.Session.Check();
                assert(!h.Session.Active && h.Starts == 2, "manual stop prevents network or timer resurrection");
            }
            using (var h = new Harness(true))
            {
                await h.Session.StartInitial();
                h.RefreshFailure = new OperationCanceledException();
                h.Advance(15);
                await h.Session.Check();
                assert(h.Session.Connected && h.Starts == 1 && h.Last.Stops == 0,
                    "exact hard deadline cancellation does not stop a healthy pool runtime");
                h.RefreshFailure = null;
                // The transport is kept because the later restart replaces Last, and the old one's
                // Stops count must still be checked.
                var oldPool = h.Last;
                oldPool.Proof = false;
                h.Session.NetworkChanged();
                // Asserted without an await, so NetworkChanged must clear Connected synchronously.
                assert(!h.Session.Connected, "network change immediately removes stale egress proof");
                await h.Session.Check();
                assert(h.Starts == 1 && h.Session.Active,
                    "first changed-network failure does not tear down TUN");
                // Five seconds later is the first retry delay. The second failure on the changed
                // network is expected to rebuild, giving Starts 2 and one stop of the old pool.
                h.Advance(5);
                await h.Session.Check();
                assert(h.Starts == 2 && oldPool.Stops == 1 && h.Session.Connected,
                    "repeated changed-network failure rebuilds stale binding");
                // A failing proof with no network change, across three checks (15, 5, 15 seconds),
                // must not restart. Starts stays at 2.
                h.Last.Proof = false;
                h.Advance(15);
                await h.Session.Check();
                h.Advance(5);
                await h.Session.Check();
                h.Advance(15);
                await h.Session.Check();
                assert(h.Starts == 2 && h.Session.Active && !h.Session.Connected,
                    "remote outage alone keeps current pool TUN installed");
            }
            using (var h = new Harness(false))
            {
                await h.Session.StartInitial();
                h.Online = false;
                h.Advance(15);
                await h.Session.Check();
                // Refreshes == 0 shows no access refresh was attempted while the online probe
                // returned false.
                assert(h.Session.Active && !h.Session.Connected && h.Refreshes == 0,
                    "offline system stays recoverable without API or false success");
                h.Online = true; h.Session.NetworkChanged();
                await h.Session.Check();
                assert(h.Session.Connected, "network return triggers egress proof without manual reconnect");
                // Unlike the transient failures above, revocation is expected to stop the runtime
                // and leave the session inactive.
                h.RefreshFailure = new AccessRevokedException();
                h.Advance(15);
                await h.Session.Check();
                assert(!h.Session.Active && h.Last.Stops == 1, "explicit revocation stops the runtime");
                h.RefreshFailure = null; h.Session.NetworkChanged(); h.Advance(60); await h.Session.Check();
                assert(h.Starts == 1 && !h.Session.Active, "revocation cannot be undone by resume or retry");
            }
            // The lease is 20 seconds. Wall is moved back two hours but Elapsed is not. The
            // restart at Elapsed 10 falls inside the lease; the next Check, at Elapsed 25, must
            // find it expired even though the wall clock shows far less.
            using (var h = new Harness(false, 20))
            {
                await h.Session.StartInitial();
                h.Wall = h.Wall.AddHours(-2);
                h.Last.CanRecover = false; h.Last.Proof = false; h.Last.Exit();
                h.Advance(10);
                await h.Session.Check();
                assert(h.Starts == 2, "transport may recover before original lease deadline");
                h.Advance(15);
                await h.Session.Check();
                assert(!h.Session.Active && h.Starts == 2,
                    "runtime restart and backwards wall clock cannot extend original lease");
            }
            using (var h = new Harness(false))
            {
                await h.Session.StartInitial();
                // An unfinished start task keeps runtime construction in flight, so the race
                // between Check and Stop can be observed.
                var pending = new TaskCompletionSource<IFullVpnTransport>();
                h.StartOverride = () => pending.Task;
                h.Last.CanRecover = false; h.Last.Proof = false; h.Last.Exit();
                var check = h.Session.Check();
                var stop = h.Session.Stop();
                // Checked before the pending start is released. Stop must still be incomplete
                // here, because construction has not finished.
                assert(!stop.IsCompleted, "stop waits for in-flight runtime construction before data may be wiped");
                var late = new FakeTransport();
                // The start delegate is resolved only after Stop was requested. The transport it
                // yields must be stopped exactly once and never published.
                pending.SetResult(late);
                await check;
                await stop;
                assert(late.Stops == 1 && !h.Session.Active && !h.Session.Connected,
                    "late constructed runtime is stopped rather than published after logout");
                h.Advance(60); h.Session.NetworkChanged(); await h.Session.Check();
                // StartOverride still returns the completed pending task, so any further start
                // would still raise Starts to 3.
                assert(h.Starts == 2, "cancelled generation never starts a third runtime");
            }
            using (var h = new Harness(false))
            {
                await h.Session.StartInitial();
                var pending = new TaskCompletionSource<bool>();
                int writes = 0;
                // The refresh waits on a task that the test completes after Stop, then tries to
                // write through the guard. A writes count of 0 shows the guard refused the write
                // once the session was stopped.
                h.RefreshOverride = guard => { return WaitAndTryWrite(); async Task WaitAndTryWrite()
                {
                    await pending.Task;
                    guard(() => { writes++; });
                }};
                h.Advance(15);
                var check = h.Session.Check();
                var stop = h.Session.Stop();
                pending.SetResult(true);
                await check;
                await stop;
                assert(writes == 0 && !h.Session.Active, "late API refresh cannot save old credentials after logout");
            }
            using (var h = new Harness(false))
            {
                await h.Session.StartInitial();
                bool cancelled = false;
                // The refresh never finishes unless its token is cancelled. The flag records that
                // cancellation reached it before the exception is rethrown to the session.
                h.RefreshCancelable = (guard, cancellation) => { return WaitUntilCancelled(); async Task WaitUntilCancelled()
                {
                    try { await Task.Delay(Timeout.Infinite, cancellation); }
                    catch (OperationCanceledException) { cancelled = true; throw; }
                }};
                h.Advance(15);
                var check = h.Session.Check();
                await h.Session.Stop();
                await check;
                assert(cancelled && !h.Session.Active, "manual stop cancels pending access request rather than waiting for its deadline");
            }
            using (var h = new Harness(false))
            {
                await h.Session.StartInitial();
                bool cancelled = false;
                h.Last.CanRecover = false; h.Last.Proof = false; h.Last.Exit();
                // The same pattern, applied to runtime construction: only token cancellation ends
                // the infinite delay.
                h.StartCancelable = cancellation => { return WaitUntilCancelled(); async Task<IFullVpnTransport> WaitUntilCancelled()
                {
                    try { await Task.Delay(Timeout.Infinite, cancellation); }
                    catch (OperationCanceledException) { cancelled = true; throw; }
                    return new FakeTransport();
                }};
                var check = h.Session.Check();
                await h.Session.Stop();
                await check;
                assert(cancelled && !h.Session.Active, "manual stop propagates cancellation into in-flight runtime restart");
            }
            using (var source = new CancellationTokenSource())
            {
                var pending = new TaskCompletionSource<HttpResponseMessage>();
                var wait = Api.BoundedRefreshResponse(pending.Task, source.Token);
                source.Cancel();
                bool cancelled = false;
                try { await wait; } catch (OperationCanceledException) { cancelled = true; }
                var content = new TrackedContent();
                // The response arrives only after cancellation. The assert follows without an
                // await, so the late response's content must already be disposed by this point.
                pending.SetResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
                assert(cancelled && content.Disposed, "uncooperative HTTP/DNS completion cannot block cancellation and late response is disposed");
            }
            using (var h = new Harness(false))
            {
                await h.Session.StartInitial();
                // Wraps an AuthenticationException as the inner exception of an
                // HttpRequestException. The session is expected to stop, not treat it as a
                // transient outage like the earlier failures.
                h.RefreshFailure = new HttpRequestException("TLS", new AuthenticationException());
                h.Advance(15);
                await h.Session.Check();
                assert(!h.Session.Active, "TLS validation failure never becomes offline grace");
            }
            using (var h = new Harness(false))
            {
                await h.Session.StartInitial();
                var stopping = new TaskCompletionSource<bool>();
                // An unfinished StopCompletion keeps the transport's Stop pending, so the state
                // between revocation and completed cleanup can be asserted.
                h.Last.StopCompletion = stopping.Task;
                h.RefreshFailure = new AccessRevokedException();
                h.Advance(15);
                var check = h.Session.Check();
                // Check is still running here. Requested must already be false while Active stays
                // true, and the NetworkChanged call that follows must not cause a restart.
                assert(h.Session.Active && !h.Session.Requested, "revocation closes reconnect intent but keeps cleanup active until runtime stop completes");
                h.Session.NetworkChanged();
                stopping.SetResult(true);
                await check;
                assert(!h.Session.Active && h.Starts == 1, "completed terminal cleanup releases profile mutation barrier without restarting");
            }
            using (var h = new Harness(false))
            {
                // The first runtime starts but never proves egress. StartInitial is expected to
                // throw VpnConnectionException and leave nothing active.
                h.StartOverride = () => Task.FromResult<IFullVpnTransport>(new FakeTransport { Proof = false });
                bool failed = false;
                try { await h.Session.StartInitial(); } catch (VpnConnectionException) { failed = true; }
                assert(failed && !h.Session.Active && !h.Session.Connected,
                    "unverified initial runtime cannot become connected or silently retry forever");
            }
            // A pool profile with a 10-second lease. The start completes only after 11 seconds,
            // past expiry, so the transport it yields must be stopped and StartInitial must throw
            // AccessRevokedException.
            using (var h = new Harness(true, 10))
            {
                var pending = new TaskCompletionSource<IFullVpnTransport>();
                h.StartOverride = () => pending.Task;
                var start = h.Session.StartInitial();
                h.Advance(11);
                var transport = new FakeTransport();
                pending.SetResult(transport);
                bool revoked = false;
                try { await start; } catch (AccessRevokedException) { revoked = true; }
                assert(revoked && transport.Stops == 1 && !h.Session.Active && !h.Session.Connected,
                    "an HTTPS fallback runtime finishing after the original pool lease expires is stopped before publication");
            }
            using (var h = new Harness(false))
            {
                await h.Session.StartInitial();
                h.Last.CanRecover = false; h.Last.Proof = false; h.Last.Exit();
                // The override throws while the start delegate runs, and Starts has already been
                // counted. The immediate second Check must not raise Starts, because no retry
                // delay has passed yet.
                h.StartOverride = () => { throw new VpnConnectionException("route offline"); };
                await h.Session.Check();
                int starts = h.Starts;
                await h.Session.Check();
                assert(h.Session.Active && !h.Session.Connected && h.Starts == starts,
                    "failed reconstruction remains requested with bounded retry delay");
                h.Advance(5);
                h.StartOverride = null;
                await h.Session.Check();
                assert(h.Session.Connected, "later transport recovery still requires positive proof");
            }
            // Worked values: attempt 1 waits 5 seconds, attempt 2 waits 15, attempt 3 waits 30,
            // and attempt 100 is capped at 60.
            assert(FullVpnRecovery.RetryDelay(1) == 5 && FullVpnRecovery.RetryDelay(2) == 15 &&
                FullVpnRecovery.RetryDelay(3) == 30 && FullVpnRecovery.RetryDelay(100) == 60,
                "retry delay is bounded and does not spin");
            // A bare OperationCanceledException counts as transient here. External Stop is covered
            // by the earlier cancellation scenarios.
            assert(XrayPoolPolicy.TransientAccessFailure(
                new OperationCanceledException()),
                "hard API deadline remains a transient outage while external stop is guarded separately");
            // The tunnel type, loopback and Ethernet adapters named with the Quaratra-Xray- prefix
            // are excluded, so the client's own TUN does not trigger rebinding.
            assert(!NetworkWakeMonitor.IncludeAdapter(NetworkInterfaceType.Tunnel, "other") &&
                !NetworkWakeMonitor.IncludeAdapter(NetworkInterfaceType.Loopback, "loop") &&
                !NetworkWakeMonitor.IncludeAdapter(NetworkInterfaceType.Ethernet, "Quaratra-Xray-12345678"),
                "own TUN and loopback notifications do not rebuild physical binding");
            // Ordinary physical adapters with plain names are expected to trigger rebinding.
            assert(NetworkWakeMonitor.IncludeAdapter(NetworkInterfaceType.Wireless80211, "Wi-Fi") &&
                NetworkWakeMonitor.IncludeAdapter(NetworkInterfaceType.Ethernet, "Ethernet"),
                "physical Wi-Fi and Ethernet changes are observed");
            return count;
        }

        /// <summary>
        /// Owns one FullVpnRecovery wired to test-controlled delegates. Elapsed is the monotonic
        /// clock and Wall the wall clock; Advance moves both, while a test can shift Wall alone.
        /// </summary>
        private sealed class Harness : IDisposable
        {
            internal readonly FullVpnRecovery Session;
            internal readonly DeviceProfile Profile;
            internal DateTime Wall = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            internal double Elapsed;
            internal bool Online = true;
            internal int Starts, Refreshes;
            internal FakeTransport Last;
            internal Exception RefreshFailure;
            internal Func<Task<IFullVpnTransport>> StartOverride;
            internal Func<Func<Action, bool>, Task> RefreshOverride;
            internal Func<CancellationToken, Task<IFullVpnTransport>> StartCancelable;
            internal Func<Func<Action, bool>, CancellationToken, Task> RefreshCancelable;

            /// <summary>
            /// Builds on XrayPoolTests.Profile(). When pool is false it clears XrayPool, and it
            /// sets ExpiresAt to lifetime seconds after Wall as a round-trip ("o") string. The
            /// default is 3600 seconds.
            /// </summary>
            internal Harness(bool pool, int lifetime = 3600)
            {
                Profile = XrayPoolTests.Profile();
                if (!pool) Profile.XrayPool = null;
                Profile.ExpiresAt = Wall.AddSeconds(lifetime).ToString("o");
                Session = new FullVpnRecovery(Profile, cancellation =>
                {
                    // Every start attempt is counted, including ones served by overrides or that
                    // throw. StartCancelable takes precedence over StartOverride, and only the
                    // default path creates a FakeTransport and updates Last.
                    Starts++;
                    if (StartCancelable != null) return StartCancelable(cancellation);
                    if (StartOverride != null) return StartOverride();
                    Last = new FakeTransport();
                    return Task.FromResult<IFullVpnTransport>(Last);
                },
                (guard, cancellation) =>
                {
                    // The refresh is counted before the failure is thrown. RefreshFailure is
                    // thrown directly from the delegate, not wrapped in a faulted task. The
                    // default path calls the guard with an empty write.
                    Refreshes++;
                    if (RefreshCancelable != null) return RefreshCancelable(guard, cancellation);
                    if (RefreshOverride != null) return RefreshOverride(guard);
                    if (RefreshFailure != null) throw RefreshFailure;
                    guard(() => { });
                    return Task.FromResult(0);
                },
                () => Online, () => Elapsed, () => Wall, false);
            }
            /// <summary>
            /// Moves both clocks by the same amount, so lease checks and retry delays see identical
            /// progress unless Wall is changed separately.
            /// </summary>
            internal void Advance(double seconds)
            {
                Elapsed += seconds;
                Wall = Wall.AddSeconds(seconds);
            }
            public void Dispose()
            {
                Session.Dispose();
            }
        }

        /// <summary>
        /// Records when it is disposed, so the cancellation test can confirm that a late response
        /// was cleaned up.
        /// </summary>
        private sealed class TrackedContent : StringContent
        {
            internal bool Disposed;
            internal TrackedContent() : base("synthetic") { }
            protected override void Dispose(bool disposing)
            {
                Disposed = true;
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// A controllable runtime. Proof drives both Recheck and Connected. Stop and Dispose both
        /// increment Stops and clear CanRecover and Proof, so a Stops of 1 means exactly one
        /// teardown call.
        /// </summary>
        private sealed class FakeTransport : IFullVpnTransport
        {
            internal int Stops;
            internal bool Proof = true;
            internal Task StopCompletion;
            public bool CanRecover { get; set; }
            private Action exited;
            public bool Connected { get { return Proof && Stops == 0; } }
            public string InterfaceName { get { return "fake"; } }
            public int ProcessId { get { return 123; } }
            public event Action Exited { add { exited += value; } remove { exited -= value; } }
            internal FakeTransport() { CanRecover = true; }
            public Task<bool> Recheck(CancellationToken cancellation) { return Task.FromResult(Proof); }
            public void RefreshAccess(DeviceProfile profile) { }
            /// <summary>
            /// Returns StopCompletion when one is set, letting a test keep the stop pending.
            /// Otherwise it returns a completed task.
            /// </summary>
            public Task Stop()
            {
                Stops++; CanRecover = false; Proof = false;
                return StopCompletion ?? Task.FromResult(0);
            }
            public void Dispose() { Stops++; CanRecover = false; Proof = false; }
            /// <summary>
            /// Copies the handler into a local before the null check, so the delegate that is
            /// tested is the same one that is invoked.
            /// </summary>
            internal void Exit() { var action = exited; if (action != null) action(); }
        }
    }
}
