/*
 * The session starts a local proxy transport, proves that internet traffic leaves through it, then
 * points the system proxy settings at a PAC served for that transport's port. It keeps those
 * settings only while periodic checks keep succeeding. Start runs an access refresh, an optional
 * transport selection, the transport start and up to two probes. Only then, under the gate, it
 * creates the PAC and the settings lease and marks the session active. Check, driven by a
 * one-second timer when Automatic, refreshes access every 30 seconds and probes every 15,
 * disposing on hard or repeated failures. Dispose restores the lease before stopping the PAC and
 * the transport.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra {
    internal sealed class SystemProxySession : IDisposable {
        /// <summary>
        /// Guards every mutable field that the properties, Dispose, ApplyRefresh and the Check
        /// bookkeeping touch.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Used with WaitAsync(0), so a timer tick that overlaps a running Check skips instead of
        /// queueing.
        /// </summary>
        private readonly SemaphoreSlim operation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled by Dispose and linked into the Start and Check tokens, so an in-flight refresh
        /// or probe aborts.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly DeviceProfile profile;
        private readonly SystemProxyDependencies dependencies;
        private readonly PoolAccessLease access;
        private readonly Func<double> clock;
        private ISystemProxyTransport transport;
        private ISystemProxyPac pac;
        private ProxySettingsLease lease;
        private Timer timer;
        /// <summary>
        /// Identity snapshot taken at start; Check compares a fresh one against it to detect
        /// changed connection settings.
        /// </summary>
        private string identity;
        private string[] expectedIps;
        private bool disposed;
        private bool active;
        private bool recovering;
        private bool identityHttps;
        private bool identityReality;
        /// <summary>
        /// nextProof and nextRefresh are clock deadlines in seconds; setting them to zero forces
        /// the action on the next Check.
        /// </summary>
        private double nextProof;
        private double nextRefresh;
        private double lastProof;
        /// <summary>
        /// Consecutive failed probes since the last success, at the time lastProof was recorded.
        /// </summary>
        private int proofFailures;
        /// <summary>
        /// Bumped by NetworkChanged so a probe that began before a network change is not counted as
        /// proof.
        /// </summary>
        private int networkEpoch;
        private SystemProxySession(DeviceProfile profile, SystemProxyDependencies dependencies) {
            this.profile = profile;
            this.dependencies = dependencies;
            Stopwatch watch = Stopwatch.StartNew();
            // Without an injected clock, time is seconds elapsed on a monotonic stopwatch since
            // construction.
            clock = dependencies.Clock ?? delegate{return watch.Elapsed.TotalSeconds;};
            access = new PoolAccessLease(profile, dependencies.Utc, clock);
        }
        internal static Task<SystemProxySession> Start(DeviceProfile profile, CancellationToken token) {
            // Default dependencies set only transport selection, which passes a null third
            // argument and the caller's current-access check.
            return Start(profile, token, new SystemProxyDependencies { SelectTransport = (value, stop, current) => TransportFallback.Select(value, stop, null, current) });
        }
        internal static async Task<SystemProxySession> Start(DeviceProfile profile, CancellationToken token, SystemProxyDependencies dependencies) {
            SystemProxySession session = null;
            token.ThrowIfCancellationRequested();
            XrayTunnel.ValidateProfile(profile);
            session = new SystemProxySession(profile, dependencies);
            // The whole startup is bounded by the caller's token, the session's stop token and a
            // 45-second cap.
            using (CancellationTokenSource authority = CancellationTokenSource.CreateLinkedTokenSource(token, session.stop.Token)) {
                authority.CancelAfter(TimeSpan.FromSeconds(45));
                CancellationToken authorizationToken = authority.Token;
                // Refresh results are applied only through ApplyRefresh, under the gate, while the
                // session and this token are still live.
                Func<Action, bool> apply = value => session.ApplyRefresh(value, authorizationToken);
                try {
                    await TransportProbe.Bounded(dependencies.Refresh(profile, apply, authority.Token), authority.Token).ConfigureAwait(false);
                    authority.Token.ThrowIfCancellationRequested();
                    if (!session.access.Current) throw new AccessRevokedException();
                    XrayTunnel.ValidateProfile(profile);
                    session.expectedIps = XrayPoolPolicy.ExpectedIps(profile);
                    DeviceProfile liveProfile = profile;
                    if (dependencies.SelectTransport != null) {
                        TransportSelection selection = await dependencies.SelectTransport(profile, authority.Token, () => session.access.Current).ConfigureAwait(false);
                        authority.Token.ThrowIfCancellationRequested();
                        if (!session.access.Current) throw new AccessRevokedException();
                        if (selection == null || !selection.Proof.Success) throw new InvalidOperationException("Не удалось подтвердить защищённый транспорт Потока.");
                        // Selection may change the transport, so the expected egress IPs are
                        // recomputed from the live profile.
                        liveProfile = TransportFallback.LiveProfile(profile, selection.Profile);
                        session.expectedIps = XrayPoolPolicy.ExpectedIps(liveProfile);
                    }
                    // Combined pool sets both flags; an Xray-only pool gives https false and
                    // reality true. An HTTPS-only pool gives https true and reality false.
                    session.identityHttps = liveProfile.UseHttpsPool || liveProfile.UseCombinedPool;
                    session.identityReality = liveProfile.UseCombinedPool || !session.identityHttps && liveProfile.XrayPool != null;
                    session.identity = SystemProxyPolicy.Identity(profile, session.identityHttps, session.identityReality);
                    ISystemProxyTransport version = await dependencies.StartTransport(liveProfile, authority.Token).ConfigureAwait(false);
                    // Stored under the gate before probing so Probe can reach it and the
                    // catch-block Dispose stops it on any later failure.
                    lock (session.gate) session.transport = version;
                    authority.Token.ThrowIfCancellationRequested();
                    InternetProbeResult probe = null;
                    // At most two probes, 1.2 s apart; wrong-egress and tls failures end the loop
                    // at once without a retry.
                    for (int attempt = 0; attempt < 2; attempt++) {
                        probe = await session.Probe(authority.Token).ConfigureAwait(false);
                        if (probe.Success || probe.Failure == "wrong-egress" || probe.Failure == "tls") break;
                        if (attempt == 0) await Task.Delay(1200, authority.Token).ConfigureAwait(false);
                    }
                    if (probe == null || !probe.Success) throw new InvalidOperationException("Не удалось подтвердить подключение через прокси Потока.");
                    authority.Token.ThrowIfCancellationRequested();
                    lock (session.gate) {
                        // Rechecked under the gate so Dispose cannot interleave between these
                        // checks and changing the system settings.
                        if (session.disposed || !session.access.Current || !version.Running) throw new AccessRevokedException();
                        session.pac = dependencies.StartPac(version.Port);
                        session.lease = dependencies.Lease();
                        // System proxy settings change here; from now on a failure must go through
                        // Dispose to restore them.
                        session.lease.Apply(session.pac.Url);
                        authority.Token.ThrowIfCancellationRequested();
                        session.active = true;
                        session.lastProof = session.clock();
                        // The first proof is due 15 s after start and the first refresh 30 s
                        // after.
                        session.nextProof = session.lastProof + 15;
                        session.nextRefresh = session.lastProof + 30;
                        // Fires every second after a one-second delay; Observe keeps a faulted
                        // Check from surfacing as an unobserved exception.
                        if (dependencies.Automatic) session.timer = new Timer(delegate { Observe(session.Check(CancellationToken.None)); }, null, 1000, 1000);
                    }
                    return session;
                } catch {
                    // Undoes whatever was set up so far, including restoring the lease if it was
                    // applied.
                    session.Dispose();
                    throw;
                }
            }
        }
        /// <summary>
        /// Returns false without invoking the change once the session is disposed or the given
        /// token is cancelled.
        /// </summary>
        private bool ApplyRefresh(Action apply, CancellationToken token) {
            lock (gate) {
                if (disposed || stop.IsCancellationRequested || token.IsCancellationRequested) return false;
                apply();
                access.Refresh(profile);
                return true;
            }
        }
        /// <summary>
        /// Reads the transport under the gate but probes outside it, through an HTTP proxy on the
        /// loopback port, with a 12-second cap.
        /// </summary>
        private async Task<InternetProbeResult> Probe(CancellationToken token) {
            ISystemProxyTransport version;
            lock (gate) version = transport;
            if (version == null || !version.Running) return new InternetProbeResult { Failure = "process" };
            using (CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                bounded.CancelAfter(TimeSpan.FromSeconds(12));
                try {
                    WebProxy browserProxy = new WebProxy(new Uri("http://127.0.0.1:" + version.Port), false);
                    browserProxy.UseDefaultCredentials = false;
                    IWebProxy proxy = browserProxy;
                    InternetProbeResult result = await TransportProbe.Bounded(dependencies.Probe(expectedIps, proxy, bounded.Token), bounded.Token).ConfigureAwait(false);
                    // If the process stopped while the probe ran, the result is reported as a
                    // process failure regardless of its outcome.
                    return version.Running ? TransportProbe.CheckedResult(result, expectedIps) : new InternetProbeResult { Failure = "process" };
                } catch (OperationCanceledException) {
                    // Caller cancellation propagates; only this method's own 12-second timeout
                    // becomes a "timeout" failure.
                    token.ThrowIfCancellationRequested();
                    return new InternetProbeResult { Failure = "timeout" };
                }
            }
        }
        /// <summary>
        /// Every part must still be alive, including lease ownership; any exception here is caught
        /// by Check and leads to Dispose.
        /// </summary>
        private bool Healthy() {
            lock (gate) return active && !disposed && access.Current && transport != null && transport.Running && pac != null && pac.Running && lease != null && lease.IsOwned;
        }
        internal bool Active { get { lock (gate) return active && !disposed; } }
        internal bool Recovering { get { lock (gate) return recovering; } }
        internal bool TransportRunning { get { lock (gate) return transport != null && transport.Running; } }
        internal bool SettingsOwned { get { lock (gate) return active && lease != null && lease.IsOwned; } }
        internal void NetworkChanged() {
            lock (gate) {
                if (disposed || !active) return;
                networkEpoch++;
                recovering = true;
                // Zeroed deadlines make the next Check refresh and probe immediately.
                nextProof = nextRefresh = 0;
            }
        }
        internal bool OwnsSettings { get { return SettingsOwned; } }
        internal async Task<bool> Check(CancellationToken token) {
            try {
                if (!Healthy()) { Dispose(); return false; }
            } catch { Dispose(); return false; }
            if (token.IsCancellationRequested) { Dispose(); token.ThrowIfCancellationRequested(); }
            // Another Check is already running, so this one just reports the current state.
            if (!await operation.WaitAsync(0).ConfigureAwait(false)) return Active;
            try {
                using (CancellationTokenSource check = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token)) {
                    // A single tick, including refresh and probe, is capped at 35 seconds.
                    check.CancelAfter(TimeSpan.FromSeconds(35));
                    CancellationToken authorizationToken = check.Token;
                    Func<Action, bool> apply = value => ApplyRefresh(value, authorizationToken);
                    if (clock() >= nextRefresh) {
                        // The deadline moves before the await, so a failed refresh is not retried
                        // on every tick.
                        nextRefresh = clock() + 30;
                        try {
                            await TransportProbe.Bounded(dependencies.Refresh(profile, apply, check.Token), check.Token).ConfigureAwait(false);
                        } catch (Exception refreshError) {
                            CancellationToken observed = check.Token;
                            // Cancellation goes to the outer handler; transient access errors are
                            // tolerated, others fall to the catch-all and dispose.
                            observed.ThrowIfCancellationRequested();
                            if (!XrayPoolPolicy.TransientAccessFailure(refreshError)) throw;
                        }
                        if (identity != SystemProxyPolicy.Identity(profile, identityHttps, identityReality)) throw new InvalidOperationException("Настройки подключения изменились. Подключитесь заново.");
                    }
                    if (!Healthy()) { Dispose(); return false; }
                    if (clock() < nextProof) return true;
                    int epoch;
                    lock (gate) {
                        // The deadline and the network epoch are captured together before the
                        // probe starts.
                        nextProof = clock() + 15;
                        epoch = networkEpoch;
                    }
                    InternetProbeResult result = await Probe(check.Token).ConfigureAwait(false);
                    if (!Healthy()) { Dispose(); return false; }
                    bool stable;
                    lock (gate) {
                        if (result.Success) {
                            // The network changed during the probe, so the success is not trusted;
                            // a zero deadline forces a new probe next tick.
                            if (epoch != networkEpoch) {
                                nextProof = 0;
                                return true;
                            }
                            lastProof = clock();
                            proofFailures = 0;
                            recovering = false;
                            return true;
                        }
                        recovering = true;
                        proofFailures++;
                        // wrong-egress, tls and process failures dispose at once. Other failures
                        // are tolerated while fewer than 3 occur in a row and the last success was
                        // under 80 s ago. Example: success at 100, failures at 115 and 130 are
                        // tolerated, and a third at 145 disposes.
                        stable = result.Failure != "wrong-egress" && result.Failure != "tls" && result.Failure != "process";
                        if (stable && proofFailures < 3 && clock() - lastProof < 80) return true;
                    }
                    Dispose();
                    return false;
                }
            } catch (OperationCanceledException) {
                Dispose();
                token.ThrowIfCancellationRequested();
                return false;
            } catch { Dispose(); return false; } finally { operation.Release(); }
        }
        public void Dispose() {
            lock (gate) {
                // If an earlier Restore threw, lease is still set, so a later call retries the
                // restore.
                if (disposed && lease == null) return;
                disposed = true;
                active = false;
                recovering = false;
                if (timer != null) { timer.Dispose(); timer = null; }
                // Cancelled under the gate so any running Start or Check aborts its awaits.
                stop.Cancel();
                try { if (lease != null) { lease.Restore(); lease = null; } }
                finally {
                    if (pac != null) { pac.Dispose(); pac = null; }
                    if (transport != null) { transport.Dispose(); transport = null; }
                }
            }
        }
        /// <summary>
        /// Reading Exception on a faulted task marks it observed; successful and cancelled tasks
        /// get no continuation.
        /// </summary>
        internal static void Observe(Task task) {
            task.ContinueWith(delegate(Task done) { GC.KeepAlive(done.Exception); }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
}
