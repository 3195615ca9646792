/*
 * Exercises TransportFallback.Select, which proves connectivity through a device profile's Xray
 * pool and, only after certain failures, through a derived HTTPS-only copy of the profile, using a
 * probe delegate supplied by the caller. Each scenario passes a stub probe that counts its calls
 * in the shared `calls` variable, tells the two candidates apart by whether XrayPool is null, and
 * returns a canned result or throws. The scenarios cover preference order, which failure strings
 * lead to fallback, egress address checks, rejection of bad authorization before any probe,
 * pass-through of revocation, certificate and cancellation exceptions, and expiry tracked by a
 * PoolAccessLease with injected clocks. The last part turns the fallback profile into runtime and
 * probe configurations, inspects the parsed JSON and hands each configuration to the binary at
 * XrayTunnel.BinaryPath, expecting exit code 0. Later blocks reuse `profile` and `https` from
 * earlier ones, so the order of the scenarios matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra
{
    static class TransportFallbackTests
    {
        static InternetProbeResult Success(string ip)
        {
            return new InternetProbeResult { Success = true, PublicIpv4 = ip };
        }

        /// <summary>
        /// Sets only the failure reason, which later checks compare against the strings the stubs
        /// return.
        /// </summary>
        static InternetProbeResult Failure(string reason)
        {
            return new InternetProbeResult { Failure = reason };
        }

        internal static async Task<int> Run()
        {
            int count = 0;
            // Throws on the first false condition, which aborts Run with the message prefixed, and
            // otherwise increments count, so count ends up as the number of checks that passed.
            Action<bool, string> ok = delegate(bool condition, string message)
            {
                if (!condition) throw new Exception("Transport fallback: " + message);
                count++;
            };
            DeviceProfile profile = XrayPoolTests.Profile();
            int calls = 0;
            TransportSelection selection = await TransportFallback.Select(profile, delegate(DeviceProfile candidate, CancellationToken token)
            {
                calls++;
                return Task.FromResult(Success("203.0.113.11"));
            }, CancellationToken.None);
            ok(calls == 1 && selection.Proof.Success && !selection.UsesHttpsFallback && object.ReferenceEquals(selection.Profile, profile),
                "working pool stays preferred and does not probe HTTPS");

            profile = XrayPoolTests.Profile();
            // FilterAds is set and the identity is captured before Select, so the checks below can
            // show that the fallback copies the filter flag and leaves the saved profile's
            // identity and pool untouched.
            profile.FilterAds = true;
            string identity = SystemProxyPolicy.Identity(profile);
            XrayPoolSettings savedPool = profile.XrayPool;
            List<string> order = new List<string>();
            selection = await TransportFallback.Select(profile, delegate(DeviceProfile candidate, CancellationToken token)
            {
                // Records the candidate for each call, so the joined string proves the order of
                // attempts: the pool first, then HTTPS.
                order.Add(candidate.XrayPool == null ? "https" : "pool");
                return Task.FromResult(candidate.XrayPool == null ? Success("203.0.113.10") : Failure("timeout"));
            }, CancellationToken.None);
            ok(string.Join(",", order) == "pool,https" && selection.UsesHttpsFallback && selection.Proof.Success,
                "HTTPS is tried only after the bounded pool proof fails");
            // The fallback profile is kept for the legacy-only scenario and for the configuration
            // checks at the end.
            DeviceProfile https = selection.Profile;
            ok(!object.ReferenceEquals(https, profile) && https.XrayPool == null && object.ReferenceEquals(profile.XrayPool, savedPool)
                    && SystemProxyPolicy.Identity(profile) == identity,
                "fallback is an in-memory connection choice and never removes the saved pool");
            ok(https.DeviceId == profile.DeviceId && https.AccessToken == profile.AccessToken && https.ServerUrl == profile.ServerUrl
                    && https.ExpiresAt == profile.ExpiresAt && https.FilterAds,
                "fallback preserves device, authorization, origin, expiry and DNS filter");
            // The fallback must carry the profile's Xray id, which has to differ from the id of
            // the first pool endpoint.
            ok(https.Xray.id == profile.Xray.id && https.Xray.id != profile.XrayPool.endpoints[0].id,
                "fallback uses the same device's separate authorized HTTPS credential");
            ok(XrayPoolPolicy.ExpectedIps(https).SequenceEqual(new[] { "203.0.113.10" }),
                "fallback narrows accepted egress to its actual single server");

            // Failures that count as transport blocking: each case makes exactly two calls, and
            // the result is a failed proof that has UsesHttpsFallback set and keeps the same
            // failure string.
            string[] transportFailures = { "network", "timeout", "response", "dns" };
            for (int i = 0; i < transportFailures.Length; i++)
            {
                string failure = transportFailures[i];
                calls = 0;
                selection = await TransportFallback.Select(profile, delegate(DeviceProfile candidate, CancellationToken token)
                {
                    calls++;
                    return Task.FromResult(Failure(failure));
                }, CancellationToken.None);
                ok(calls == 2 && !selection.Proof.Success && selection.UsesHttpsFallback && selection.Proof.Failure == failure,
                    "both failed transports remain disconnected: " + failure);
            }
            // Failures that must end selection after the pool attempt alone, with no HTTPS probe
            // and no fallback flag.
            string[] terminalFailures = { "tls", "wrong-egress", "process", "unknown" };
            for (int i = 0; i < terminalFailures.Length; i++)
            {
                string failure = terminalFailures[i];
                calls = 0;
                selection = await TransportFallback.Select(profile, delegate(DeviceProfile candidate, CancellationToken token)
                {
                    calls++;
                    return Task.FromResult(Failure(failure));
                }, CancellationToken.None);
                ok(calls == 1 && !selection.Proof.Success && !selection.UsesHttpsFallback,
                    "security or runtime failure is not retried as transport blocking: " + failure);
            }
            calls = 0;
            selection = await TransportFallback.Select(profile, delegate(DeviceProfile candidate, CancellationToken token)
            {
                calls++;
                return Task.FromResult(candidate.XrayPool != null ? Failure("timeout") : Success("203.0.113.11"));
            }, CancellationToken.None);
            ok(calls == 2 && !selection.Proof.Success && selection.Proof.Failure == "wrong-egress",
                "an unrelated pool exit cannot validate HTTPS fallback");
            calls = 0;
            selection = await TransportFallback.Select(profile, delegate(DeviceProfile candidate, CancellationToken token)
            {
                calls++;
                return Task.FromResult(Success("192.0.2.123"));
            }, CancellationToken.None);
            ok(calls == 1 && !selection.Proof.Success && selection.Proof.Failure == "wrong-egress",
                "unexpected direct egress is terminal before fallback");

            calls = 0;
            // The fallback profile has no XrayPool, so a network failure leaves nothing to fall
            // back to and Select makes a single call.
            selection = await TransportFallback.Select(https, delegate(DeviceProfile candidate, CancellationToken token)
            {
                calls++;
                return Task.FromResult(Failure("network"));
            }, CancellationToken.None);
            ok(calls == 1 && !selection.UsesHttpsFallback && !selection.Proof.Success, "legacy-only profiles are attempted once");

            // Each delegate breaks one field of a freshly built profile; Select must throw
            // InvalidOperationException before calling the probe at all.
            Action<DeviceProfile>[] invalidAuthorization = new Action<DeviceProfile>[]
            {
                delegate(DeviceProfile p) { p.XrayPool.endpoints[0].port = 443; },
                delegate(DeviceProfile p) { p.XrayPool.endpoints[0].id = p.Xray.id; },
                delegate(DeviceProfile p) { p.Xray.serverName = "untrusted.invalid"; },
                delegate(DeviceProfile p) { p.Xray.id = p.DeviceId; },
                delegate(DeviceProfile p) { p.Xray.path = "/untrusted"; },
                delegate(DeviceProfile p) { p.ServerUrl = "https://untrusted.invalid"; },
                delegate(DeviceProfile p) { p.Xray = null; }
            };
            for (int i = 0; i < invalidAuthorization.Length; i++)
            {
                // A new profile for every case keeps one case's change from leaking into the next.
                DeviceProfile invalid = XrayPoolTests.Profile();
                invalidAuthorization[i](invalid);
                calls = 0;
                bool rejected = false;
                try
                {
                    await TransportFallback.Select(invalid, delegate(DeviceProfile candidate, CancellationToken token)
                    {
                        calls++;
                        return Task.FromResult(Failure("network"));
                    }, CancellationToken.None);
                }
                catch (InvalidOperationException) { rejected = true; }
                ok(rejected && calls == 0, "invalid authorization/configuration is rejected before either transport is tried");
            }

            // Exceptions thrown by the probe must reach the caller as the same object after one
            // call, rather than being turned into a failed proof that leads to fallback.
            Exception[] terminalExceptions = { new AccessRevokedException(), new AuthenticationException("test certificate failure") };
            for (int i = 0; i < terminalExceptions.Length; i++)
            {
                Exception expected = terminalExceptions[i];
                calls = 0;
                bool preserved = false;
                try
                {
                    await TransportFallback.Select(profile, delegate(DeviceProfile candidate, CancellationToken token)
                    {
                        calls++;
                        throw expected;
                    }, CancellationToken.None);
                }
                catch (Exception actual) { preserved = ReferenceEquals(actual, expected); }
                ok(preserved && calls == 1, "revocation and certificate exceptions are not converted to connectivity fallback");
            }

            using (CancellationTokenSource cancelled = new CancellationTokenSource())
            {
                cancelled.Cancel();
                calls = 0;
                bool cancelledBeforeStart = false;
                try
                {
                    // A null profile with an already cancelled token shows that cancellation is
                    // checked before the profile is read, so the expected error is
                    // OperationCanceledException rather than one caused by the null.
                    await TransportFallback.Select(null, delegate(DeviceProfile candidate, CancellationToken token)
                    {
                        calls++;
                        return Task.FromResult(Failure("network"));
                    }, cancelled.Token);
                }
                catch (OperationCanceledException) { cancelledBeforeStart = true; }
                ok(cancelledBeforeStart && calls == 0, "pre-cancelled connect performs no profile reads or probes");
            }

            // With cancelAt 1 the pool probe cancels and returns timeout; with 2 the HTTPS probe
            // cancels and still returns success. In both cases Select must throw and make no
            // further call.
            int[] cancellationPoints = { 1, 2 };
            for (int i = 0; i < cancellationPoints.Length; i++)
            {
                int cancelAt = cancellationPoints[i];
                using (CancellationTokenSource cancellation = new CancellationTokenSource())
                {
                    calls = 0;
                    bool cancelled = false;
                    try
                    {
                        await TransportFallback.Select(profile, delegate(DeviceProfile candidate, CancellationToken token)
                        {
                            calls++;
                            if (calls == cancelAt) cancellation.Cancel();
                            return Task.FromResult(candidate.XrayPool == null ? Success("203.0.113.10") : Failure("timeout"));
                        }, cancellation.Token);
                    }
                    catch (OperationCanceledException) { cancelled = true; }
                    ok(cancelled && calls == cancelAt, "manual cancellation cannot publish a late proof or start another transport");
                }
            }

            using (CancellationTokenSource cancellation = new CancellationTokenSource())
            {
                calls = 0;
                TaskCompletionSource<bool> entered = new TaskCompletionSource<bool>();
                // The probe waits on Task.Delay with an infinite timeout and the token, so only
                // cancellation can end it; awaiting `entered` first makes sure Cancel happens
                // while the probe is running, and the resulting cancellation must not start the
                // HTTPS attempt.
                Task<TransportSelection> attempt = TransportFallback.Select(profile, async delegate(DeviceProfile candidate, CancellationToken token)
                {
                    calls++;
                    entered.SetResult(true);
                    await Task.Delay(Timeout.Infinite, token);
                    return Success("203.0.113.10");
                }, cancellation.Token);
                await entered.Task;
                cancellation.Cancel();
                bool cancelled = false;
                try { await attempt; }
                catch (OperationCanceledException) { cancelled = true; }
                ok(cancelled && calls == 1, "cancellation reaches an active transport probe and prevents fallback");
            }

            int[] revocationPoints = { 1, 2 };
            for (int i = 0; i < revocationPoints.Length; i++)
            {
                int expireAt = revocationPoints[i];
                // wall and elapsed are captured variables that the lease reads through its
                // delegates. On call expireAt, elapsed jumps to 11 seconds, past the 10-second
                // expiry, while the wall clock moves back an hour; the test expects revocation
                // anyway.
                DateTime wall = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                double elapsed = 0;
                DeviceProfile expiring = XrayPoolTests.Profile();
                expiring.ExpiresAt = wall.AddSeconds(10).ToString("o");
                PoolAccessLease lease = new PoolAccessLease(expiring, delegate { return wall; }, delegate { return elapsed; });
                calls = 0;
                bool revoked = false;
                try
                {
                    // The fourth argument lets Select read lease.Current during selection, so
                    // expiry during the pool or the HTTPS probe is noticed even when that probe
                    // returns success.
                    await TransportFallback.Select(expiring, delegate(DeviceProfile candidate, CancellationToken token)
                    {
                        calls++;
                        if (calls == expireAt) { elapsed = 11; wall = wall.AddHours(-1); }
                        return Task.FromResult(candidate.XrayPool == null ? Success("203.0.113.10") : Failure("timeout"));
                    }, CancellationToken.None, delegate { return lease.Current; });
                }
                catch (AccessRevokedException) { revoked = true; }
                ok(revoked && calls == expireAt, "expiry during either probe stops selection despite a backwards clock or late successful proof");
            }

            DeviceProfile alreadyExpired = XrayPoolTests.Profile();
            // Expiry is set one second before the real current time, so Select must throw
            // AccessRevokedException before it makes any probe call.
            alreadyExpired.ExpiresAt = DateTime.UtcNow.AddSeconds(-1).ToString("o");
            calls = 0;
            bool expiredAtStart = false;
            try { await TransportFallback.Select(alreadyExpired, delegate(DeviceProfile candidate, CancellationToken token) { calls++; return Task.FromResult(Success("203.0.113.10")); }, CancellationToken.None); }
            catch (AccessRevokedException) { expiredAtStart = true; }
            ok(expiredAtStart && calls == 0, "already expired authorization cannot probe either transport");

            // The JSON length limit is raised to 4 * 1024 * 1024 characters so that large
            // generated configurations still deserialize.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            // Builds the runtime configuration for the fallback profile chosen earlier, then looks
            // up its single quaratra-vless outbound.
            string selectedPoolConfig = XrayTunnel.BuildConfig(https, "Quaratra-Xray-00000000", "auto");
            var selected = serializer.Deserialize<Dictionary<string, object>>(selectedPoolConfig);
            // Single throws if the quaratra-vless outbound is missing or duplicated.
            var vless = ((System.Collections.IEnumerable)selected["outbounds"]).Cast<Dictionary<string, object>>().Single(value => (string)value["tag"] == "quaratra-vless");
            var strm = (Dictionary<string, object>)vless["streamSettings"];
            var tls = (Dictionary<string, object>)strm["tlsSettings"];
            // WebSocket over TLS, with allowInsecure false and a fixed serverName, means
            // certificate and hostname checks stay on for the fallback.
            ok((string)strm["network"] == "ws" && (string)strm["security"] == "tls" && ((bool)tls["allowInsecure"]) == false
                && (string)tls["serverName"] == "vpn-server.example",
                "selected runtime retains strict TLS hostname validation");
            // JavaScriptSerializer returns small JSON integers as int, so the port can be cast
            // directly.
            ok(((int)((Dictionary<string, object>)vless["settings"])["port"]) == 443, "selected runtime uses the authorized HTTPS port");
            var selectedRules = ((System.Collections.IEnumerable)((Dictionary<string, object>)selected["routing"])["rules"])
                .Cast<Dictionary<string, object>>().ToArray();
            // The last routing rule must send traffic to the VLESS outbound, and no text may refer
            // to the failed pool's tag.
            ok((string)selectedRules.Last()["outboundTag"] == "quaratra-vless" && !selectedPoolConfig.Contains("quaratra-pool"),
                "selected runtime retains VPN default routing instead of direct fallback or the failed pool");
            // The probe configuration must contain no freedom or tun entries and no
            // autoSystemRoutingTable setting, so the check cannot open a TUN device or route
            // traffic directly.
            string probeConfig = TransportProbe.BuildConfig(https, 32123, new string('a', 64));
            ok(!probeConfig.Contains("\"freedom\"") && !probeConfig.Contains("\"tun\"") && !probeConfig.Contains("autoSystemRoutingTable"),
                "HTTPS preflight cannot create TUN or send direct traffic");
            // Both configurations go to the binary with the probe's argument set and a value of
            // 12000, and each must exit with code 0.
            foreach (string config in new[] { selectedPoolConfig, probeConfig })
            {
                CommandResult check = await Engine.Run(XrayTunnel.BinaryPath, TransportProbe.StartInfo(true).Arguments, config, 12000);
                ok(check.Code == 0, "the pinned core accepts the selected strict HTTPS runtime/probe configuration without starting it");
            }
            // The total depends on the lengths of the case arrays above, because every pass
            // through a loop adds its own checks.
            return count;
        }
    }
}
