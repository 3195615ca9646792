/*
 * Keeps a full-tunnel VPN transport running and keeps proving that it still works. StartInitial
 * starts the transport through the start delegate and, when automatic is set, arms a timer that
 * drives Check. Check refreshes access through the refresh delegate and rechecks the current
 * transport. Depending on the result it backs off, or it stops the transport and starts a new one.
 * The gate lock guards every mutable field, and the operation semaphore lets only one start, check
 * or stop run at a time. Once RequestStop clears requested, nothing sets it again, so an instance
 * serves a single session.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra
{
    internal sealed class FullVpnRecovery : IDisposable
    {
        private readonly object gate = new object();
        /// <summary>
        /// Permits one operation at a time; Check takes it with a zero timeout, so a tick that
        /// finds another operation in progress is skipped rather than queued.
        /// </summary>
        private readonly SemaphoreSlim operation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled by RequestStop and passed to start, refresh and Recheck, so in-flight work is
        /// abandoned when a stop is requested.
        /// </summary>
        private readonly CancellationTokenSource stop =
            new CancellationTokenSource();
        private readonly DeviceProfile profile;
        private readonly PoolAccessLease access;
        private readonly Func<CancellationToken, Task<IFullVpnTransport>> start;
        private readonly Func<Func<Action, bool>, CancellationToken, Task> refresh;
        private readonly Func<bool> online;
        private readonly Func<double> clock;
        private readonly bool automatic;
        private bool requested = true;
        private Timer timer;
        private IFullVpnTransport current;
        private bool initializing;
        private bool proofCurrent;
        /// <summary>
        /// Incremented on every network change; verifiedEpoch records the epoch at which the
        /// current transport was last proven, so proof gathered under an older epoch does not
        /// count.
        /// </summary>
        private int networkEpoch;
        private int verifiedEpoch;
        /// <summary>
        /// routeFailures counts failed rechecks since the last success and drives escalation;
        /// retryFailures counts failed attempts and feeds RetryDelay.
        /// </summary>
        private int routeFailures;
        private int retryFailures;
        /// <summary>
        /// Deadline in clock seconds for the next real check; zero lets the very next timer tick
        /// proceed.
        /// </summary>
        private double nextCheck;
        public string LastError { get; private set; }

        internal FullVpnRecovery(DeviceProfile profile,
            Func<CancellationToken, Task<IFullVpnTransport>> start,
            Func<Func<Action, bool>, CancellationToken, Task> refresh,
            Func<bool> online = null, Func<double> clock = null,
            Func<DateTime> utc = null, bool automatic = true)
        {
            this.profile = profile;
            this.start = start;
            this.refresh = refresh;
            this.online = online ?? NetworkInterface.GetIsNetworkAvailable;
            Stopwatch watch = Stopwatch.StartNew();
            // The default clock is monotonic seconds since construction, so system clock changes
            // cannot disturb the scheduling.
            this.clock = clock ?? (() => watch.Elapsed.TotalSeconds);
            this.automatic = automatic;
            access = new PoolAccessLease(profile, utc, this.clock);
        }

        internal bool Active
        {
            get
            {
                lock (gate)
                    return requested || initializing || current != null ||
                        operation.CurrentCount == 0;
            }
        }
        internal bool Connected
        {
            get
            {
                lock (gate)
                    return requested && proofCurrent && access.Current &&
                        current != null && current.Connected;
            }
        }
        internal string InterfaceName
        { get { lock (gate) return current == null ? null
                : current.InterfaceName; } }
        internal int ProcessId
        { get { lock (gate) return current == null ? 0 : current.ProcessId; } }
        internal bool Requested { get { lock (gate) return requested; } }
        internal bool AccessValid { get { lock (gate) return access.Current; } }

        internal async Task StartInitial()
        {
            // Unlike Check, this waits for the semaphore, so the initial start queues behind any
            // other operation.
            await operation.WaitAsync();
            try
            {
                Exception failure = null;
                try
                {
                    lock (gate)
                    {
                        if (!requested) throw new OperationCanceledException();
                        initializing = true;
                    }
                    if (!AccessCurrent()) throw new AccessRevokedException();
                    await StartTransport();
                    lock (gate)
                    {
                        if (!requested) throw new OperationCanceledException();
                        nextCheck = clock() + 15;
                        if (automatic)
                            timer = new Timer(_ => Observe(Check()), null,
                                15000, 5000);
                    }
                }
                catch (Exception error) { failure = error; }
                // The failure is captured so that cleanup can be awaited outside the catch.
                // RequestStop runs first to dispose the timer and cancel the stop token before the
                // transport is torn down.
                if (failure != null)
                {
                    RequestStop();
                    await StopTransport();
                    throw failure;
                }
            }
            finally
            {
                lock (gate) initializing = false;
                operation.Release();
            }
        }

        internal void NetworkChanged()
        {
            lock (gate)
            {
                if (!requested) return;
                networkEpoch++;
                proofCurrent = false;
                routeFailures = 0;
                // Together with timer.Change(1000, …), this forces a full check about one second
                // after the change instead of waiting out the 15 s interval.
                nextCheck = 0;
                if (timer != null)
                    try { timer.Change(1000, 5000); }
                    catch (ObjectDisposedException) { }
            }
        }

        private void TransportExited(IFullVpnTransport expected)
        {
            lock (gate)
            {
                // Exits from a transport that has already been replaced, or that arrive after a
                // stop, are ignored. The handler captures its own transport for this comparison.
                if (!requested || !ReferenceEquals(current, expected))
                    return;
                proofCurrent = false;
                nextCheck = 0;
                if (timer != null)
                    try { timer.Change(1000, 5000); }
                    catch (ObjectDisposedException) { }
            }
        }

        private bool AccessCurrent()
        {
            lock (gate) return access.Current;
        }

        /// <summary>
        /// Passed to the refresh delegate as the way to commit new access data. Under the gate it
        /// applies the change and pushes it into the lease and the live transport; it returns false
        /// once stopped, so nothing is committed after shutdown.
        /// </summary>
        private bool ApplyRefresh(Action apply)
        {
            lock (gate)
            {
                if (!requested) return false;
                apply();
                access.Refresh(profile);
                if (current != null) current.RefreshAccess(profile);
                return true;
            }
        }

        internal async Task Check()
        {
            if (!await operation.WaitAsync(0)) return;
            try
            {
                lock (gate)
                {
                    if (!requested || clock() < nextCheck) return;
                    // The deadline moves forward before any awaiting, so a failure partway through
                    // still leaves the 15 s spacing in place.
                    nextCheck = clock() + 15;
                }
                if (!AccessCurrent()) throw new AccessRevokedException();
                if (!online())
                {
                    lock (gate) proofCurrent = false;
                    ScheduleRetry();
                    return;
                }
                try
                {
                    await refresh(ApplyRefresh, stop.Token);
                }
                catch (Exception error)
                {
                    // Transient access-refresh failures are tolerated, and the check continues
                    // with the access data already held.
                    if (!XrayPoolPolicy.TransientAccessFailure(error)) throw;
                }
                if (!Requested) return;
                if (!AccessCurrent()) throw new AccessRevokedException();
                IFullVpnTransport transport;
                int snapshot;
                // The epoch is snapshotted so that a network change during Recheck invalidates the
                // proof. For example, with a snapshot of 3 and NetworkChanged moving the epoch to
                // 4, proofCurrent becomes false and nextCheck is set to 0.
                lock (gate) { transport = current; snapshot = networkEpoch; }
                if (transport != null)
                {
                    bool proven = false;
                    try { proven = await transport.Recheck(stop.Token); }
                    catch (Exception error)
                    {
                        if (!RecoverableTransportFailure(error)) throw;
                    }
                    if (!Requested) return;
                    if (!AccessCurrent()) throw new AccessRevokedException();
                    if (proven)
                    {
                        lock (gate)
                        {
                            if (!requested ||
                                !ReferenceEquals(current, transport)) return;
                            proofCurrent = snapshot == networkEpoch;
                            if (proofCurrent) verifiedEpoch = snapshot;
                            routeFailures = retryFailures = 0;
                            nextCheck = proofCurrent ? clock() + 15 : 0;
                        }
                        return;
                    }
                    bool escalate;
                    lock (gate)
                    {
                        proofCurrent = false;
                        routeFailures++;
                        // Escalation restarts the transport. It happens when the transport cannot
                        // recover itself, or after two failed rechecks since a network change that
                        // was never verified. Without a network change, failures only back off at
                        // 5, 15, 30 and 60 s.
                        escalate = !transport.CanRecover ||
                            (networkEpoch != verifiedEpoch && routeFailures >= 2);
                    }
                    if (!escalate) { ScheduleRetry(); return; }
                    await StopTransport();
                }
                // This point is reached after escalation or when no transport exists; either way a
                // fresh start is attempted.
                if (!Requested) return;
                if (!AccessCurrent())
                    throw new AccessRevokedException();
                try
                {
                    await StartTransport();
                    lock (gate)
                    {
                        retryFailures = routeFailures = 0;
                        nextCheck = clock() + 15;
                    }
                }
                catch (Exception error)
                {
                    if (!RecoverableTransportFailure(error)) throw;
                    ScheduleRetry();
                }
            }
            catch (Exception error)
            {
                // Errors are surfaced only while the session is still requested. Otherwise they
                // come from a stop already underway and are ignored.
                if (Requested)
                {
                    // The message shown depends on whether access was revoked or recovery failed
                    // for another reason; either way the session then shuts down permanently.
                    lock (gate)
                        LastError = error is AccessRevokedException
                            ? "Доступ завершён или отозван. Проверьте подписку в личном кабинете."
                            : "Не удалось безопасно восстановить VPN. Повторите подключение.";
                    RequestStop();
                    await StopTransport();
                }
            }
            finally { operation.Release(); }
        }

        private async Task StartTransport()
        {
            int snapshot;
            lock (gate)
            {
                if (!requested) throw new OperationCanceledException();
                initializing = true;
                // The epoch is snapshotted before start, so a network change while connecting
                // leaves proofCurrent false and makes the new transport eligible for escalation.
                snapshot = networkEpoch;
            }
            IFullVpnTransport transport = null;
            Exception failure = null;
            try
            {
                transport = await start(stop.Token);
                bool accepted;
                lock (gate)
                    if (accepted = requested && access.Current && transport.Connected)
                    {
                        current = transport;
                        proofCurrent = snapshot == networkEpoch;
                        verifiedEpoch = snapshot;
                    }
                if (!accepted)
                {
                    if (!Requested) throw new OperationCanceledException();
                    if (!AccessCurrent())
                        throw new AccessRevokedException();
                    throw new VpnConnectionException(
                        "Выход через VPN не подтверждён.");
                }
                IFullVpnTransport expected = transport;
                transport.Exited += () => TransportExited(expected);
                // The Connected flag is rechecked after subscribing, so an exit that happened
                // before the handler was attached still triggers the quick recheck.
                if (!transport.Connected) TransportExited(transport);
                // Clearing the local marks ownership as handed to current; a non-null value below
                // means the transport was started but rejected and must be shut down here.
                transport = null;
            }
            catch (Exception error)
            {
                failure = error;
            }
            if (transport != null)
                try { await transport.Stop(); }
                catch { transport.Dispose(); }
            lock (gate) initializing = false;
            if (failure != null) throw failure;
        }

        private void ScheduleRetry()
        {
            lock (gate)
                if (requested)
                    nextCheck = clock() + RetryDelay(++retryFailures);
        }

        internal static int RetryDelay(int failures)
        {
            // One failure gives 5 s, two give 15, three give 30 and four or more give 60; zero or
            // negative counts also give 5.
            return failures < 2 ? 5 : failures == 2 ? 15 : failures == 3 ? 30 : 60;
        }

        internal static bool RecoverableTransportFailure(Exception error)
        {
            // TLS failures are never recoverable, even when they match one of the listed exception
            // types.
            return !XrayPoolPolicy.TlsFailure(error) && (
                error is VpnConnectionException || error is HttpRequestException ||
                error is SocketException || error is NetworkInformationException ||
                error is TimeoutException || error is TaskCanceledException);
        }

        internal void RequestStop()
        {
            Timer pending;
            lock (gate)
            {
                requested = false;
                proofCurrent = false;
                // The timer is detached under the lock and disposed outside it, so a concurrent
                // NetworkChanged can no longer reach it.
                pending = timer;
                timer = null;
            }
            if (pending != null) pending.Dispose();
            try { stop.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        private async Task StopTransport()
        {
            IFullVpnTransport accepted;
            lock (gate)
            {
                accepted = current;
                current = null;
                proofCurrent = false;
            }
            if (accepted != null)
                try { await accepted.Stop(); }
                catch { accepted.Dispose(); }
        }

        internal async Task Stop()
        {
            RequestStop();
            // Waits for any in-flight operation, which sees the cancellation, before stopping the
            // transport.
            await operation.WaitAsync();
            try { await StopTransport(); }
            finally { operation.Release(); }
        }

        public void Dispose()
        {
            // Does not wait for the semaphore, and disposes the transport directly instead of
            // awaiting Stop.
            RequestStop();
            IFullVpnTransport pending;
            lock (gate) { pending = current; current = null; }
            if (pending != null) pending.Dispose();
        }

        private static void Observe(Task task)
        {
            // Reading Exception marks a fault of a timer-started check as observed, so it is not
            // raised as an unobserved task exception.
            task.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
