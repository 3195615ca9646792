/*
 * Runs the checks for VPN connection state, diagnostics, device refresh and egress selection, and
 * returns how many assertions passed. The local assert throws on the first failure, so no later
 * case runs after one fails, and the pass count from XrayTests is added to the total. Time is
 * pinned to a fixed UTC instant. The wait loop is driven by counting fakes for handshake, probe
 * and delay, so nothing sleeps except the last two egress cases, which rely on bounded waits and a
 * cancellation timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Quaratra {
    public static class VpnChecksTests {
        public static int Run() {
            int count = 0;
            // Throws a plain Exception carrying the case message, which ends the whole run; only
            // passing checks increase count.
            Action<bool, string> assert = (value, message) => {
                if (!value) throw new Exception(message);
                count++;
            };
            DateTime now = new DateTime(2026, 11, 10, 12, 0, 0,
                                        DateTimeKind.Utc);
            // Unix seconds for the pinned instant, the same form in which Fresh compares handshake
            // timestamps.
            long seconds = (long)(now - new DateTime(1970, 1, 1,
                0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            assert(VpnConnectionChecks.Fresh(seconds, now), "fresh handshake");
            // A timestamp exactly 180 seconds old is already stale because Fresh requires an age
            // strictly below 180, and 0 stands for no handshake at all.
            assert(!VpnConnectionChecks.Fresh(seconds - 180, now) &&
                   !VpnConnectionChecks.Fresh(0, now),
                   "stale and absent handshake rejected");
            // A timestamp ten seconds ahead of the clock is rejected rather than treated as brand
            // new.
            assert(!VpnConnectionChecks.Fresh(seconds + 10, now),
                   "future handshake rejected");
            assert(VpnDiagnostics.IsLoopbackProxy(3, "127.0.0.1:7890", ""),
                   "Clash manual proxy detected");
            // A per-protocol list counts when any entry is local, here the https entry on
            // localhost, even though the http entry points elsewhere.
            assert(VpnDiagnostics.IsLoopbackProxy(
                3, "http=example.test:8080;https=localhost:7890", ""),
                "protocol-specific local proxy detected");
            // A PAC URL whose host is the bracketed IPv6 loopback also counts.
            assert(VpnDiagnostics.IsLoopbackProxy(
                5, "", "http://[::1]:1234/proxy.pac"),
                "IPv6 loopback PAC detected");
            // The same loopback server string that counted with first argument 3 must not count
            // with 1, so that argument decides whether the manual server is considered.
            assert(!VpnDiagnostics.IsLoopbackProxy(
                1, "127.0.0.1:7890", ""), "disabled manual proxy not treated as conflict");
            // A host that merely starts with "localhost" must not match; the loopback name has to
            // end at a label boundary.
            assert(!VpnDiagnostics.IsLoopbackProxy(
                5, "", "https://localhost.evil.test/pac"), "hostname boundary respected");
            // Rows are tab-separated with a leading key column. Only the two numeric columns of
            // well-formed, non-negative rows may reach the result, and the key never appears in
            // it. With one valid row the result is just that row's two counts.
            long[] transfer = VpnDiagnostics.TransferTotals(
                "hidden-key\t123\t456\nmalformed\nkey\t-1\t8");
            assert(transfer.SequenceEqual(new long[] { 123, 456 }),
                   "transfer exposes counts only and ignores malformed/negative rows");
            // SafeFailure replaces the text of any exception that is not a VpnConnectionException,
            // so this message must not appear in its result.
            assert(VpnConnectionChecks.SafeFailure(new Exception("SECRET"))
                   .IndexOf("SECRET", StringComparison.Ordinal) < 0,
                   "unexpected failures do not expose internals");
            // The socket error sits in the InnerException of the HTTP error, so classification has
            // to look below the outer exception. The case message names this code as a
            // name-resolution failure.
            assert(VpnDiagnostics.ClassifyFailure(new HttpRequestException(
                "sentinel", new SocketException(11001))) == "dns",
                "nested name resolution error has actionable DNS diagnosis");
            assert(VpnDiagnostics.ClassifyFailure(new HttpRequestException(
                "sentinel", new AuthenticationException("secret"))) == "tls",
                "TLS failure remains distinct from transport failure");
            // A cancelled bounded probe surfaces as TaskCanceledException, which must map to
            // timeout rather than network.
            assert(VpnDiagnostics.ClassifyFailure(new TaskCanceledException()) == "timeout",
                   "bounded probe cancellation is reported as timeout");
            assert(VpnDiagnostics.ClassifyFailure(
                new SocketException(10061)) == "network",
                "connection rejection has network diagnosis");
            assert(VpnDiagnostics.FullFailureMessage(new InternetProbeResult {
                    Failure = "tls" }).Contains("TLS") &&
                   VpnDiagnostics.FullFailureMessage(new InternetProbeResult {
                    Failure = "wrong-egress" }).Contains("не через сервер"),
                   "failure UI distinguishes TLS from routing mismatch");
            // A failure code outside the known set is written as unknown, and the public address
            // is left out of the saved JSON even when present.
            string report = VpnDiagnostics.FailureReportJson(new InternetProbeResult {
                Failure = "secret-token", PublicIpv4 = "192.0.2.10" });
            assert(!report.Contains("secret-token") &&
                   !report.Contains("192.0.2.10") &&
                   report.Contains("unknown"),
                   "saved diagnostic uses allowlisted reason and excludes raw data and egress address");
            // Minimal tunnel settings shared by both refresh responses below; the server key is
            // the base64 form of 32 identical bytes.
            TunnelSettings settings = new TunnelSettings {
                addresses = new [] { "10.73.0.2/32" },
                dns = new [] { "1.1.1.1" },
                endpoint = "example.test:51820",
                mtu = 1280,
                serverPublicKey = Convert.ToBase64String(
                    Enumerable.Repeat((byte)7, 32).ToArray()),
                allowedIps = new [] { "0.0.0.0/0", "::/0" }
            };
            var profile = new DeviceProfile {
                DeviceId = "device-a", Tunnel = settings,
                PrivateKey = "sentinel-private",
                AccessToken = "sentinel-token"
            };
            // The response carries no key or token, so a passing refresh must leave the profile's
            // existing secrets in place.
            Api.ValidateRefresh(profile, new ActivationResponse {
                deviceId = "device-a", tunnel = settings });
            assert(profile.PrivateKey == "sentinel-private" &&
                   profile.AccessToken == "sentinel-token",
                   "refresh validation does not replace identity secrets");
            bool rejected = false;
            try {
                // A response for a different device id must throw InvalidOperationException
                // instead of being applied to this profile.
                Api.ValidateRefresh(profile, new ActivationResponse {
                    deviceId = "device-b", tunnel = settings });
            } catch (InvalidOperationException) { rejected = true; }
            assert(rejected, "refresh cannot substitute a different device");
            int polls = 0, probes = 0, delays = 0;
            // Counting fakes. The stale handshake always returns zero, the unexpected probe
            // returns success and counts its calls, and delay completes at once, so the requested
            // two-second pause never happens.
            Func<Task<long>> stale = () => {
                polls++;
                return Task.FromResult(0L);
            };
            Func<Task<InternetProbeResult>> unexpected = () => {
                probes++;
                return Task.FromResult(new InternetProbeResult { Success = true });
            };
            Func<int, Task> delay = _ => {
                delays++;
                return Task.FromResult(0);
            };
            rejected = false;
            try {
                // Three attempts with a running service and a handshake that is never fresh should
                // give three polls, a delay only between attempts (two), no probe, and then the
                // no-response exception.
                VpnConnectionChecks.WaitForInternet(
                    stale, () => true, unexpected, () => now, delay, 3)
                    .GetAwaiter().GetResult();
            } catch (VpnConnectionException) { rejected = true; }
            assert(rejected && polls == 3 && delays == 2 && probes == 0,
                   "no handshake is bounded and never reported connected");
            polls = probes = delays = 0;
            Func<Task<long>> fresh = () => Task.FromResult(seconds);
            // A fresh handshake on the first attempt goes straight to one probe, whose success
            // returns before any delay.
            VpnConnectionChecks.WaitForInternet(
                fresh, () => true, unexpected, () => now, delay, 3)
                .GetAwaiter().GetResult();
            assert(probes == 1 && delays == 0,
                   "fresh handshake requires successful HTTPS probe");
            rejected = false;
            try {
                Func<Task<long>> fresh2 = () => Task.FromResult(seconds);
                Func<Task<InternetProbeResult>> dns = () =>
                    Task.FromResult(new InternetProbeResult { DnsFailed = true });
                // A probe marked DnsFailed ends the wait at once with the DNS-specific message
                // instead of retrying.
                VpnConnectionChecks.WaitForInternet(
                    fresh2, () => true, dns,
                    () => now,
                    delay, 3).GetAwaiter().GetResult();
            } catch (VpnConnectionException error) {
                rejected = error.Message.Contains("DNS");
            }
            assert(rejected, "DNS failure is distinct from handshake success");
            rejected = false;
            try {
                Func<Task<long>> fresh3 = () => Task.FromResult(seconds);
                Func<Task<InternetProbeResult>> empty = () =>
                    Task.FromResult(new InternetProbeResult());
                // A probe result with neither Success nor DnsFailed set still throws, so a fresh
                // handshake alone never counts as connected.
                VpnConnectionChecks.WaitForInternet(
                    fresh3, () => true, empty, () => now,
                    delay, 3).GetAwaiter().GetResult();
            } catch (VpnConnectionException) { rejected = true; }
            assert(rejected, "handshake alone cannot mean internet verified");
            using (var cancel = new System.Threading.CancellationTokenSource()) {
                // Both probes succeed but report different public addresses. The one equal to the
                // expected address must be chosen even though the other comes first in the list.
                var selected = VpnDiagnostics.SelectExpectedEgress(new List<Task<InternetProbeResult>> {
                    Task.FromResult(new InternetProbeResult { Success = true, PublicIpv4 = "192.0.2.10" }),
                    Task.FromResult(new InternetProbeResult { Success = true, PublicIpv4 = "203.0.113.126" })
                }, "203.0.113.126", cancel).GetAwaiter().GetResult();
                assert(selected.Success && selected.PublicIpv4 == "203.0.113.126",
                       "wrong first egress cannot defeat independent correct check");
            }
            using (var cancel = new System.Threading.CancellationTokenSource()) {
                // No probe reports the expected address, and one reports none at all, so the
                // selection fails with the wrong-egress code even though every probe succeeded.
                var selected = VpnDiagnostics.SelectExpectedEgress(new List<Task<InternetProbeResult>> {
                    Task.FromResult(new InternetProbeResult { Success = true }),
                    Task.FromResult(new InternetProbeResult { Success = true, PublicIpv4 = "192.0.2.10" })
                }, "203.0.113.126", cancel).GetAwaiter().GetResult();
                assert(!selected.Success && selected.Failure == "wrong-egress",
                       "HTTP success or different external IP never confirms full VPN and records routing mismatch");
            }
            using (var cancel = new System.Threading.CancellationTokenSource()) {
                // A DNS failure in one probe is outweighed by another probe that reaches the
                // expected address.
                var selected = VpnDiagnostics.SelectExpectedEgress(new List<Task<InternetProbeResult>> {
                    Task.FromResult(new InternetProbeResult { DnsFailed = true }),
                    Task.FromResult(new InternetProbeResult {
                        Success = true, PublicIpv4 = "203.0.113.126" })
                }, "203.0.113.126", cancel).GetAwaiter().GetResult();
                assert(selected.Success,
                       "one check provider failure does not disconnect a working tunnel");
            }
            // Adds the pass count from XrayTests to this run's total.
            count += XrayTests.Run();
            using (var cancel = new System.Threading.CancellationTokenSource()) {
                var late = new TaskCompletionSource<InternetProbeResult>();
                // The first probe never completes on its own, so the selection has to finish
                // within one second on the strength of the second, verified probe.
                var selection = VpnDiagnostics.SelectExpectedEgress(new List<Task<InternetProbeResult>> {
                    late.Task,
                    Task.FromResult(new InternetProbeResult {
                        Success = true, PublicIpv4 = "203.0.113.126" })
                }, "203.0.113.126", cancel);
                assert(selection.Wait(1000) && selection.Result.Success,
                       "verified egress does not wait for a DNS request which ignores cancellation");
                // Faults the abandoned probe only after the selection has already returned its
                // decision.
                late.SetException(new Exception("late failure must be observed"));
            }
            // The token source cancels after 100 ms while the only probe never completes. The
            // selection must stop waiting by itself and report timeout within two seconds.
            using (var cancel = new System.Threading.CancellationTokenSource(100)) {
                var pending = new TaskCompletionSource<InternetProbeResult>();
                var selection = VpnDiagnostics.SelectExpectedEgress(
                    new List<Task<InternetProbeResult>> { pending.Task }, "203.0.113.126", cancel);
                assert(selection.Wait(2000) && !selection.Result.Success &&
                       selection.Result.Failure == "timeout",
                       "deadline bounds a request that ignores cancellation");
                // Completing the probe afterwards cannot alter the result of the selection task,
                // which has already finished.
                pending.SetResult(new InternetProbeResult { Success = true, PublicIpv4 = "203.0.113.126" });
                assert(!selection.Result.Success,
                       "late success cannot change a failed connection decision");
            }
            return count;
        }
    }
}
