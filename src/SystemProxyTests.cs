/*
 * Tests the system-proxy mode at four levels: the generated core configuration, the PAC script
 * text, the loopback PAC server, and SystemProxySession's lifecycle. The last level starts a real
 * native core to carry HTTP and CONNECT traffic to a local origin. Every assertion goes through
 * one check delegate made in Run, which throws on the first failure and otherwise counts passes.
 * Lifecycle drives sessions through Harness, which wires SystemProxyDependencies to fakes with a
 * settable clock, wall time, probe result and refresh error. Exchange, FreePort and WaitPort are
 * raw-socket helpers shared by the server and native-core tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra
{
    internal static class SystemProxyTests
    {
        /// <summary>
        /// Runs every group in a fixed order: the four config variants, PAC text, PacServer,
        /// Lifecycle, then NativeHttp. Returns how many checks passed, or throws the first failure.
        /// </summary>
        internal static async Task<int> Run()
        {
            int count = 0;
            // The closure increments the captured count, so helpers that receive check add to the
            // same total. A failing check throws an exception prefixed "System proxy: ".
            Action<bool, string> check = delegate(bool ok, string name)
            {
                if (!ok) throw new Exception("System proxy: " + name);
                count++;
            };
            var profile = XrayPoolTests.Profile();
            // Raises the serializer's length limit to 4,194,304 characters so the full generated
            // config deserializes.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };

            // Four combinations. When the outer flag is false the profile's XrayPool is cleared;
            // the inner flag sets FilterAds.
            foreach (bool allowLegacy in new[] { true, false })
            {
                foreach (bool filtering in new[] { false, true })
                {
                    // A fresh profile each pass keeps one variant's mutations from leaking into
                    // the next.
                    profile = XrayPoolTests.Profile();
                    if (!allowLegacy) profile.XrayPool = null;
                    profile.FilterAds = filtering;
                    // Port 19119 is also the port passed to Pac and reported by FakeTransport, so
                    // every part of the test agrees on one proxy port.
                    string config = SystemProxyPolicy.BuildConfig(profile, 19119);
                    var root = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(config);
                    // Single() throws unless the config has exactly one inbound, so an extra
                    // listener fails the run.
                    var inbound = ((System.Collections.IEnumerable)root["inbounds"]).Cast<System.Collections.Generic.Dictionary<string, object>>().Single();
                    check((string)inbound["listen"] == "127.0.0.1" && (string)inbound["protocol"] == "http" && !((System.Collections.Generic.Dictionary<string, object>)inbound["settings"]).ContainsKey("accounts"),
                        "native HTTP inbound is unauthenticated loopback only");
                    // These are plain substring searches on the serialized JSON, so the words are
                    // rejected wherever they appear, not only as keys.
                    check(!config.Contains("quaratra-tun") && !config.Contains("autoSystem") && !config.Contains("autoOutbounds") &&
                        !config.Contains("wintun") && !config.Contains("sendThrough"),
                        "system proxy cannot configure adapters, routes, WFP or stale source binding");
                    check(!config.Contains(profile.AccessToken), "account bearer token is never present in transport configuration");

                    var rules = ((System.Collections.IEnumerable)((System.Collections.Generic.Dictionary<string, object>)root["routing"])["rules"])
                        .Cast<System.Collections.Generic.Dictionary<string, object>>().ToArray();
                    var outbounds = ((System.Collections.IEnumerable)root["outbounds"]).Cast<System.Collections.Generic.Dictionary<string, object>>().ToArray();
                    // first is the index of the first rule whose domain list includes
                    // domain:youtube.com. ruRule is the index of the first domain rule tagged
                    // quaratra-ru-direct. If either is -1 the comparison below fails.
                    int first = Array.FindIndex(rules, r => r.ContainsKey("domain") &&
                        ((System.Collections.IEnumerable)r["domain"]).Cast<string>().Contains("domain:youtube.com"));
                    int ruRule = Array.FindIndex(rules, r => r.ContainsKey("domain") && r.ContainsKey("outboundTag") &&
                        (string)r["outboundTag"] == "quaratra-ru-direct");
                    check(first >= 0 && ruRule > first && config.Contains("full:api.ipify.org"),
                        "YouTube and egress proof remain VPN before RU direct rules");
                    // Compares the flag with All(). With filtering on, every VLESS outbound must
                    // carry ForceIPv4. With it off, at least one must lack it. All() on an empty
                    // set is true, so a config with no VLESS outbound passes only when filtering.
                    check(filtering == outbounds.Where(o => (string)o["protocol"] == "vless").All(o =>
                        o.ContainsKey("targetStrategy") && (string)o["targetStrategy"] == "ForceIPv4"),
                        "filtered VLESS must send the filtered DNS result");
                    if (filtering)
                    {
                        // Requires the very first routing rule to be an IP rule sending to the
                        // block outbound, so it comes before any domain rule.
                        check(rules[0].ContainsKey("ip") && (string)rules[0]["outboundTag"] == "quaratra-system-block" &&
                            config.Contains("https://dns.adguard-dns.com/dns-query"),
                            "DNS sinkholes blocked before direct/VPN domain routing with verified HTTPS DNS");
                    }
                    if (!allowLegacy)
                    {
                        check(config.Contains("\"allowInsecure\":false") && config.Contains("\"minVersion\":\"1.2\""),
                            "legacy transport retains strict TLS");
                    }
                    // Each of the four variants is also fed to the real core, so the JSON must be
                    // accepted, not just look right.
                    await ValidateCore(config, check);
                }
            }
            string pac = SystemProxyPolicy.Pac(19119);
            // EndsWith uses ordinal comparison. The script must end by returning the proxy, with
            // no "; DIRECT" fallback and no dnsResolve call anywhere.
            check(pac.EndsWith("return 'PROXY 127.0.0.1:19119';}", StringComparison.Ordinal) &&
                !pac.Contains("; DIRECT") && !pac.Contains("dnsResolve"), "PAC routes public destinations to proxy without direct failover or DNS lookup");
            check(pac.Contains("192.168.0.0") && pac.Contains("localhost") && pac.Contains(".local"), "PAC has explicit local network bypass");
            // Checks an exact code fragment: a host containing ':' (an IPv6 literal) fails the
            // first test, so it never reaches isPlainHostName.
            check(pac.Contains("host.indexOf(':')<0&&isPlainHostName(host)"), "public IPv6 literals cannot be mistaken for local single-label hosts");
            await PacServer(check);
            await Lifecycle(check);
            await NativeHttp(check);
            return count;
        }

        /// <summary>
        /// Verifies the pinned binary's hash before starting it. The config is written to stdin,
        /// then stdin is closed so the core reads end of input. Exit code 0 counts as acceptance.
        /// </summary>
        private static async Task ValidateCore(string config, Action<bool, string> check)
        {
            check(XrayTunnel.ValidFile(XrayTunnel.BinaryPath, XrayTunnel.BinarySha256),
                "pinned native core integrity");
            using (var process = new Process { StartInfo = TransportProbe.StartInfo(true) })
            {
                process.Start();
                // Both output pipes are drained from the start so a full pipe buffer cannot block
                // the child while the test waits on it.
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                await process.StandardInput.WriteAsync(config);
                process.StandardInput.Close();
                // The blocking WaitForExit runs on the thread pool so the async chain is not
                // blocked for up to 10 seconds.
                bool exited = await Task.Run(() => process.WaitForExit(10000));
                // A timeout kills the core and throws directly instead of calling check, so it
                // aborts the whole run.
                if (!exited) { process.Kill(); throw new Exception("System proxy config validation timeout"); }
                // Waits for both readers to finish before ExitCode is read.
                await stdout; await stderr;
                check(process.ExitCode == 0, "pinned native core accepts pool/legacy/filter proxy configuration");
            }
        }

        /// <summary>
        /// Starts a real SystemProxyPacServer. url is captured outside the using block so the port
        /// can be probed again after disposal.
        /// </summary>
        private static async Task PacServer(Action<bool, string> check)
        {
            string url;
            using (var server = new SystemProxyPacServer(19119))
            {
                url = server.Url;
                var uri = new Uri(url);
                check(uri.Host == "127.0.0.1" && server.Running, "PAC server listens only on loopback");
                // A raw GET to the served path must return 200 with a body holding exactly the
                // text Pac(19119) produces.
                string response = await Exchange(uri.Port, "GET " + uri.AbsolutePath +
                    " HTTP/1.1\r\nHost: localhost\r\n\r\n");
                check(response.StartsWith("HTTP/1.1 200 ") && response.Contains(SystemProxyPolicy.Pac(19119)),
                    "PAC endpoint serves exact full-mode policy");
                // A proxy-style CONNECT to the same listener must get 404, so the PAC server never
                // acts as a proxy.
                response = await Exchange(uri.Port, "CONNECT example.com:443 HTTP/1.1\r\nHost: example.com\r\n\r\n");
                check(response.StartsWith("HTTP/1.1 404 "), "PAC server cannot forward CONNECT");
                response = await Exchange(uri.Port, "GET /wrong/proxy.pac HTTP/1.1\r\nHost: localhost\r\n\r\n");
                check(response.StartsWith("HTTP/1.1 404 "), "unknown PAC path cannot expose content");
            }
            bool closed = false;
            // Any exception counts as closed: a refused connection, or Exchange's three-second
            // cancellation.
            try { await Exchange(new Uri(url).Port, "GET / HTTP/1.1\r\n\r\n"); }
            catch { closed = true; }
            check(closed, "disposing PAC server releases its listener");
        }

        /// <summary>
        /// Each scenario builds a new Harness, so fake settings, counters and clock start fresh.
        /// Sessions left active by earlier scenarios keep their own harness.
        /// </summary>
        private static async Task Lifecycle(Action<bool, string> check)
        {
            var harness = new Harness();
            var session = await harness.Start();
            // Writes == 1 means Start wrote the settings once. Probes == 1 means it ran exactly
            // one egress probe.
            check(session.Active && session.TransportRunning && session.SettingsOwned &&
                harness.Settings.Writes == 1 && harness.Probes == 1,
                "start publishes only verified egress and owned settings");
            session.Dispose();
            // The second Dispose must not throw, and the checks below still see one restored
            // state.
            session.Dispose();
            check(harness.Original.Matches(harness.Settings.Value) &&
                harness.Transport.Disposed && harness.Pac.Disposed && harness.Backup == null,
                "stop restores exact previous flags/PAC and releases both listeners once");

            harness = new Harness();
            session = await harness.Start();
            // With FailRestore set, FakeSettings throws IOException only for snapshots whose
            // AutoUrl begins with the original's URL. Restoring fails, but stopping the transport
            // must still happen.
            harness.Settings.FailRestore = true;
            bool locked = false;
            try { session.Dispose(); }
            catch (IOException) { locked = true; }
            // Backup is what the lease's save callback stored. It must survive the failed restore
            // and still hold the original snapshot.
            check(locked && harness.Backup != null && harness.Backup.Previous.Matches(harness.Original) &&
                harness.Transport.Disposed && !session.Active,
                "failed restore preserves original recovery record while stopping transport");
            harness.Settings.FailRestore = false;
            // Disposing the already disposed session again must retry the restore. This time it
            // succeeds and the backup callback clears Backup.
            session.Dispose();
            check(harness.Original.Matches(harness.Settings.Value) && harness.Backup == null,
                "retrying disposed session can complete failed proxy restoration");

            // The probe reports a public IPv4 the profile does not list, so Start must throw
            // before any settings write, even though the probe "succeeded".
            harness = new Harness { Result = new InternetProbeResult { Success = true, PublicIpv4 = "8.8.8.8" } };
            bool wrongIdentity = false;
            try { await harness.Start(); }
            catch { wrongIdentity = true; }
            check(wrongIdentity && harness.Settings.Writes == 0 && harness.Transport.Disposed,
                "wrong egress never touches Windows settings and tears down core");

            harness = new Harness();
            harness.Settings.FailApply = true;
            bool applyFailed = false;
            try { await harness.Start(); }
            catch { applyFailed = true; }
            check(applyFailed && harness.Transport.Disposed && harness.Pac.Disposed &&
                harness.Original.Matches(harness.Settings.Value),
                "apply failure tears down all startup resources");

            harness = new Harness();
            session = await harness.Start();
            // Replaces the settings behind the session's back, standing in for another program.
            // Check must stop the session and leave this value untouched.
            harness.Settings.Value = new ProxySnapshot { Flags = 3, AutoUrl = "https://third-party.invalid/pac" };
            check(!await session.Check(CancellationToken.None) &&
                harness.Settings.Value.AutoUrl == "https://third-party.invalid/pac" &&
                harness.Transport.Disposed,
                "ownership loss stops session without overwriting third-party settings");

            harness = new Harness();
            session = await harness.Start();
            // Marks the fake core as exited, which the next Check must notice without waiting for
            // a probe failure.
            harness.Transport.Running = false;
            check(!await session.Check(CancellationToken.None) && harness.Original.Matches(harness.Settings.Value),
                "core exit immediately restores owned proxy");

            harness = new Harness();
            session = await harness.Start();
            // Wall time moves back one hour while the monotonic Clock jumps to 86500. Counted in
            // seconds, that is past the 86400 of the one-day lease. The session must trust Clock
            // and expire.
            harness.Now = harness.Now.AddHours(-1);
            harness.Elapsed = 86500;
            check(!await session.Check(CancellationToken.None) && harness.Transport.Disposed,
                "clock rollback cannot extend access lease");

            harness = new Harness();
            session = await harness.Start();
            // Elapsed 31 is used here and below to make Check run the refresh path. The default
            // Refresh rethrows RefreshError.
            harness.Elapsed = 31;
            harness.RefreshError = new AccessRevokedException();
            check(!await session.Check(CancellationToken.None) && harness.Original.Matches(harness.Settings.Value),
                "authenticated revocation restores proxy even when egress worked");

            harness = new Harness();
            session = await harness.Start();
            harness.Elapsed = 31;
            // An HttpRequestException wrapping an AuthenticationException stands for a TLS failure
            // during refresh. It must end the session, not keep the old authorization.
            harness.RefreshError = new HttpRequestException("TLS", new System.Security.Authentication.AuthenticationException());
            check(!await session.Check(CancellationToken.None) && harness.Transport.Disposed,
                "TLS authentication failure cannot enable stale authorization");

            harness = new Harness();
            session = await harness.Start();
            harness.Elapsed = 31;
            // Changing the transport id in the live profile after Start must make Check tear down
            // the running core.
            harness.Profile.Xray.id = "33333333-3333-4333-8333-333333333333";
            check(!await session.Check(CancellationToken.None) && harness.Transport.Disposed,
                "changed authenticated transport metadata requires a new verified session");

            harness = new Harness();
            session = await harness.Start();
            // Probe failures at Elapsed 16, 32 and 48: the first two keep the proxy (Check true,
            // Recovering, SettingsOwned), and the third restores the original settings.
            harness.Result = new InternetProbeResult { Failure = "network" };
            harness.Elapsed = 16;
            check(await session.Check(CancellationToken.None) && session.Recovering && session.SettingsOwned,
                "first remote failure preserves proxy with explicit recovery state");
            harness.Elapsed = 32;
            check(await session.Check(CancellationToken.None), "second transient failure gets one bounded recovery interval");
            harness.Elapsed = 48;
            check(!await session.Check(CancellationToken.None) && harness.Original.Matches(harness.Settings.Value),
                "repeated remote failures cannot leave proxy enabled forever");

            harness = new Harness();
            session = await harness.Start();
            harness.Elapsed = 31;
            // These sources let the test pause Refresh mid-flight (entered, release) and learn
            // when its guard call finished (finished).
            var release = new TaskCompletionSource<bool>();
            var entered = new TaskCompletionSource<bool>();
            var finished = new TaskCompletionSource<bool>();
            // A separate local is captured because harness is reassigned by later scenarios, and
            // the delegate runs after this one ends.
            Harness lateHarness = harness;
            bool applied = true;
            harness.Dependencies.Refresh = async delegate(DeviceProfile profile, Func<Action, bool> guard, CancellationToken token)
            {
                entered.SetResult(true);
                await release.Task;
                // guard runs the save action only if the session still accepts results. applied
                // records its answer.
                applied = guard(delegate() { lateHarness.Saves++; });
                finished.SetResult(true);
            };
            Task<bool> first = session.Check(CancellationToken.None);
            await entered.Task;
            // A second Check while the first is parked inside Refresh must return true without a
            // new probe. Probes stays at the one from Start.
            check(await session.Check(CancellationToken.None) && harness.Probes == 1,
                "concurrent watchdog calls share a single network check");
            // Disposing before the refresh is released means the late guard call must refuse, so
            // Saves stays 0 and Backup is cleared.
            session.Dispose();
            release.SetResult(true);
            await first;
            await finished.Task;
            check(!applied && harness.Saves == 0 && harness.Backup == null,
                "late authorization response cannot save disconnected identity");

            harness = new Harness();
            session = await harness.Start();
            harness.Elapsed = 16;
            var proofEntered = new TaskCompletionSource<bool>();
            var proofRelease = new TaskCompletionSource<InternetProbeResult>();
            // The replacement probe blocks until proofRelease completes. This lets NetworkChanged
            // arrive while a probe from the old network is in flight. Probes is not incremented by
            // this delegate.
            harness.Dependencies.Probe = delegate(string[] expected, IWebProxy proxy, CancellationToken token)
            {
                proofEntered.SetResult(true);
                return proofRelease.Task;
            };
            Task<bool> losingOldNetwork = session.Check(CancellationToken.None);
            await proofEntered.Task;
            session.NetworkChanged();
            proofRelease.SetResult(new InternetProbeResult { Success = true, PublicIpv4 = "203.0.113.10" });
            await losingOldNetwork;
            // The old probe's success must not clear the recovery state that NetworkChanged set.
            check(session.Recovering, "success from old network cannot clear wake/change recovery state");
            harness.Dependencies.Probe = delegate(string[] expected, IWebProxy proxy, CancellationToken token)
            { return Task.FromResult(new InternetProbeResult { Success = true, PublicIpv4 = "203.0.113.10" }); };
            // A fresh successful probe right after the change must clear Recovering while Check
            // still returns true.
            check(await session.Check(CancellationToken.None) && !session.Recovering,
                "network change makes fresh proof due immediately without creating a TUN");
            session.Dispose();

            harness = new Harness();
            session = await harness.Start();
            using (var cancel = new CancellationTokenSource())
            {
                // An already canceled token must make Check throw OperationCanceledException while
                // still restoring settings and closing the core.
                cancel.Cancel();
                bool canceled = false;
                try { await session.Check(cancel.Token); }
                catch (OperationCanceledException) { canceled = true; }
                check(canceled && harness.Transport.Disposed && harness.Original.Matches(harness.Settings.Value),
                    "check cancellation restores proxy and closes core");
            }

            harness = new Harness();
            // StartTransport here always ends in OperationCanceledException, so Start fails before
            // any settings write.
            harness.Dependencies.StartTransport = delegate(DeviceProfile profile, CancellationToken token) { return StopForever<ISystemProxyTransport>(token); };
            bool startupCanceled = false;
            try { await harness.Start(); }
            catch (OperationCanceledException) { startupCanceled = true; }
            check(startupCanceled && harness.Settings.Writes == 0, "startup cancellation cannot apply proxy settings");

            harness = new Harness();
            var startEntered = new TaskCompletionSource<bool>();
            var startRelease = new TaskCompletionSource<bool>();
            var startFinished = new TaskCompletionSource<bool>();
            Harness startHarness = harness;
            bool startApplied = true;
            // Same parking pattern as above, but during Start. The refresh is held while the
            // caller's token is canceled.
            harness.Dependencies.Refresh = async delegate(DeviceProfile profile, Func<Action, bool> guard, CancellationToken token)
            {
                startEntered.SetResult(true);
                await startRelease.Task;
                startApplied = guard(delegate() { startHarness.Saves++; });
                startFinished.SetResult(true);
            };
            using (var scope = new CancellationTokenSource())
            {
                Task<SystemProxySession> starting = SystemProxySession.Start(harness.Profile, scope.Token, harness.Dependencies);
                await startEntered.Task;
                // Cancels while Refresh is parked. Start must throw, and the guard called after
                // release must refuse the save.
                scope.Cancel();
                bool canceled = false;
                try { await starting; } catch (OperationCanceledException) { canceled = true; }
                startRelease.SetResult(true);
                await startFinished.Task;
                check(canceled && !startApplied && harness.Saves == 0 && harness.Settings.Writes == 0,
                    "canceled startup rejects late profile writes even after its deadline scope is disposed");
            }

            harness = new Harness();
            session = await harness.Start();
            // Adding an HTTPS pool to the live profile must not count as a credential change for
            // the running session.
            harness.Profile.XrayHttpsPool = XrayHttpsPoolTests.Profile().XrayHttpsPool;
            harness.Elapsed = 31;
            check(await session.Check(CancellationToken.None) && session.Active,
                "additive HTTPS readiness does not disconnect a healthy running REALITY session");
            // Changing the id of the first pool endpoint at Elapsed 62 must terminate the old
            // runtime.
            harness.Profile.XrayPool.endpoints[0].id = "33333333-3333-4333-8333-333333333333";
            harness.Elapsed = 62;
            check(!await session.Check(CancellationToken.None) && harness.Transport.Disposed,
                "changing the active REALITY credential still terminates the old runtime");

            harness = new Harness();
            harness.Profile.XrayHttpsPool = XrayHttpsPoolTests.Profile().XrayHttpsPool;
            Harness httpsHarness = harness;
            // Runs the real TransportFallback.Select with a fake per-candidate probe. Only the
            // HTTPS-pool candidate succeeds (exit .11); every other candidate times out.
            harness.Dependencies.SelectTransport = delegate(DeviceProfile value, CancellationToken token, Func<bool> current)
            {
                return TransportFallback.Select(value,
                    (candidate, stop) => Task.FromResult(candidate.UseHttpsPool ?
                        new InternetProbeResult { Success = true, PublicIpv4 = "203.0.113.11" } :
                        new InternetProbeResult { Failure = "timeout" }), token, current);
            };
            harness.Dependencies.StartTransport = delegate(DeviceProfile value, CancellationToken token)
            {
                // These checks run inside the delegates, so they add to count each time the
                // session calls them.
                check(value.UseCombinedPool, "selected HTTPS proof enables both authorized families in the actual runtime");
                return Task.FromResult<ISystemProxyTransport>(httpsHarness.Transport);
            };
            harness.Dependencies.Probe = delegate(string[] expected, IWebProxy proxy, CancellationToken token)
            {
                // The runtime probe must be given five expected exits, including both the HTTPS
                // exit .11 and the REALITY exit .10.
                check(expected.Contains("203.0.113.11") && expected.Contains("203.0.113.10") && expected.Length == 5,
                    "runtime proof uses only the union of approved HTTPS and REALITY exits");
                return Task.FromResult(new InternetProbeResult { Success = true, PublicIpv4 = "203.0.113.11" });
            };
            session = await harness.Start();
            // UseHttpsPool stays false on the harness profile, so the selection is not written
            // back to the stored profile.
            check(session.Active && !harness.Profile.UseHttpsPool,
                "HTTPS session publishes only after its own runtime proof without persisting selection");
            harness.Profile.XrayHttpsPool.endpoints[0].id = "33333333-3333-4333-8333-333333333333";
            harness.Elapsed = 31;
            check(!await session.Check(CancellationToken.None) && harness.Transport.Disposed,
                "changing the active HTTPS credential terminates its runtime");

            harness = new Harness();
            Harness expiryHarness = harness;
            int starts = 0;
            harness.Dependencies.SelectTransport = delegate(DeviceProfile value, CancellationToken token, Func<bool> current)
            {
                // Selection itself pushes Clock to 90000, past the lease. Start must throw
                // AccessRevokedException before StartTransport runs (starts stays 0) or any write.
                expiryHarness.Elapsed = 90000;
                return Task.FromResult(new TransportSelection { Profile = value, Proof = new InternetProbeResult { Success = true, PublicIpv4 = "203.0.113.10" } });
            };
            harness.Dependencies.StartTransport = delegate(DeviceProfile value, CancellationToken token) { starts++; return Task.FromResult<ISystemProxyTransport>(expiryHarness.Transport); };
            bool expiredDuringSelection = false;
            try { await harness.Start(); } catch (AccessRevokedException) { expiredDuringSelection = true; }
            check(expiredDuringSelection && starts == 0 && harness.Settings.Writes == 0,
                "expiry during transport selection cannot start the core or apply system proxy settings");
        }

        /// <summary>
        /// Sends one raw request to a loopback port and returns everything read until the peer
        /// closes, decoded as ASCII. The whole exchange is capped at three seconds.
        /// </summary>
        private static async Task<string> Exchange(int port, string request)
        {
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
            using (var tcp = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork))
            using (cancel.Token.Register(tcp.Close))
            {
                await TransportProbe.Bounded(tcp.ConnectAsync(IPAddress.Loopback, port), cancel.Token);
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(request);
                await tcp.GetStream().WriteAsync(bytes, 0, bytes.Length, cancel.Token);
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[2048];
                    for(;;)
                    {
                        int count = await tcp.GetStream().ReadAsync(buffer, 0, buffer.Length, cancel.Token);
                        // A zero-byte read means the peer closed, so the response is complete.
                        if (count <= 0) return System.Text.Encoding.ASCII.GetString(output.ToArray());
                        output.Write(buffer, 0, count);
                    }
                }
            }
        }

        /// <summary>
        /// Binds port 0 so the OS picks a free loopback port, then releases it for the core to
        /// bind.
        /// </summary>
        private static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts a real core from the legacy-profile config, with outbounds, routing and DNS
        /// replaced. Everything from the system-proxy inbound then goes straight to LocalOrigin,
        /// which tests only the HTTP inbound.
        /// </summary>
        private static async Task NativeHttp(Action<bool, string> check)
        {
            using (var origin = new LocalOrigin())
            using (var owner = new KillOnCloseJob())
            using (var process = new Process { StartInfo = TransportProbe.StartInfo(false) })
            {
                var json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
                int port = FreePort();
                var profile = XrayPoolTests.Profile();
                profile.XrayPool = null;
                var config = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(SystemProxyPolicy.BuildConfig(profile, port));
                // Anonymous objects are serialized back into JSON. Only one freedom outbound
                // exists, so no remote server is involved.
                config["outbounds"] = new[] { new { tag = "test-direct", protocol = "freedom", settings = new { } } };
                config["routing"] = new { domainStrategy = "AsIs", rules = new[] { new { type = "field", inboundTag = new[] { "quaratra-system-proxy" }, outboundTag = "test-direct" } } };
                config.Remove("dns");
                process.Start();
                // The process joins owner right after starting. owner is disposed in finally
                // before the explicit kill.
                owner.Assign(process);
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                try
                {
                    await process.StandardInput.WriteAsync(json.Serialize(config));
                    process.StandardInput.Close();
                    // Waits until the inbound accepts connections, or fails if the core exits
                    // first.
                    await WaitPort(process, port);

                    // An absolute-form request URI makes this a plain forward-proxy request. The
                    // origin's fixed body "ordinary-http" must come back with status 200.
                    string http = await Exchange(port,
                        "GET http://127.0.0.1:" + origin.Port + "/ordinary?x=1 HTTP/1.1\r\nHost: 127.0.0.1:" + origin.Port + "\r\nConnection: close\r\n\r\n");
                    check(http.StartsWith("HTTP/1.1 200 ") && http.EndsWith("ordinary-http"),
                        "native proxy forwards ordinary HTTP bodies without redirecting to HTTPS");
                    using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(4)))
                    using (var tcp = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork))
                    using (cancel.Token.Register(tcp.Close))
                    {
                        // This connect is not wrapped in Bounded, but the registration above
                        // closes the client after four seconds.
                        await tcp.ConnectAsync(IPAddress.Loopback, port);
                        System.Net.Sockets.NetworkStream stream = tcp.GetStream();
                        byte[] request = System.Text.Encoding.ASCII.GetBytes("CONNECT 127.0.0.1:" + origin.Port + " HTTP/1.1\r\nHost: 127.0.0.1:" + origin.Port + "\r\n\r\n");
                        await stream.WriteAsync(request, 0, request.Length, cancel.Token);
                        // Reads only the proxy's reply header, so the same stream can carry
                        // tunneled bytes next.
                        string established = await YouTubeProxy.ReadHeader(stream, cancel.Token);
                        check(established.StartsWith("HTTP/1.1 200 "), "native proxy accepts arbitrary CONNECT destination ports");
                        // After the 200, bytes on the stream go through the tunnel to the origin,
                        // which answers and closes.
                        request = System.Text.Encoding.ASCII.GetBytes("GET /connect HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\n\r\n");
                        await stream.WriteAsync(request, 0, request.Length, cancel.Token);
                        string tunneled;
                        using (var reader = new StreamReader(stream, System.Text.Encoding.ASCII))
                            tunneled = await TransportProbe.Bounded(reader.ReadToEndAsync(), cancel.Token);
                        check(tunneled.EndsWith("ordinary-http"), "CONNECT tunnel transfers data in both directions");
                    }
                    // Both requests must have used the same core process, still running here.
                    check(!process.HasExited, "HTTP/CONNECT tests use one persistent native core");
                }
                finally
                {
                    owner.Dispose();
                    // Cleanup is best effort: kill, then bounded waits for exit and for the pipe
                    // readers. Exceptions are ignored so the first error stays the reported one.
                    try { if (!process.HasExited) process.Kill(); process.WaitForExit(2000); Task.WaitAll(new[] { stdout, stderr }, 2000); } catch { }
                }
            }
        }

        /// <summary>
        /// Tries to connect every 50 ms for up to five seconds and returns on the first success.
        /// Refused connections are retried. An exited core throws at once, and the five-second
        /// limit ends the wait with a cancellation exception.
        /// </summary>
        private static async Task WaitPort(Process process, int port)
        {
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                while (!process.HasExited)
                {
                    using (var tcp = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork))
                    {
                        try { await TransportProbe.Bounded(tcp.ConnectAsync(IPAddress.Loopback, port), cancel.Token); return; }
                        catch (System.Net.Sockets.SocketException) { }
                    }
                    await Task.Delay(50, cancel.Token);
                }
                throw new Exception("System proxy test core exited");
            }
        }

        /// <summary>
        /// Test double for SystemProxySession dependencies. Public fields let each scenario change
        /// time, probe result, refresh failure and settings behavior between calls.
        /// </summary>
        private sealed class Harness
        {
            internal readonly FakeSettings Settings = new FakeSettings();
            /// <summary>
            /// Flags 11 and the previous.invalid URL make the original state distinct from anything
            /// the session writes, and FailRestore keys on this URL.
            /// </summary>
            internal readonly ProxySnapshot Original = new ProxySnapshot { Flags = 11, AutoUrl = "https://previous.invalid/config.pac" };
            internal readonly FakeTransport Transport = new FakeTransport();
            internal readonly FakePac Pac = new FakePac();
            internal readonly SystemProxyDependencies Dependencies = new SystemProxyDependencies();
            internal readonly DeviceProfile Profile = XrayPoolTests.Profile();
            internal ProxyBackup Backup;
            /// <summary>
            /// Captured once. Utc returns this field, so wall time only changes when a test assigns
            /// it.
            /// </summary>
            internal DateTime Now = DateTime.UtcNow;
            /// <summary>
            /// Monotonic time returned by Clock. It starts at 0 and tests advance it by hand.
            /// </summary>
            internal double Elapsed;
            internal int Probes;
            internal int Saves;
            /// <summary>
            /// The default probe reports .10, one of the profile's exits. The probe ignores the
            /// expected list it is given.
            /// </summary>
            internal InternetProbeResult Result = new InternetProbeResult { Success = true, PublicIpv4 = "203.0.113.10" };
            internal Exception RefreshError;
            internal Harness()
            {
                // Settings start out holding the same snapshot object as Original.
                Settings.Value = Original;
                // The lease runs one day past the captured Now, written in round-trip "o" format.
                Profile.ExpiresAt = Now.AddDays(1).ToString("o");
                Dependencies.Automatic = false;
                Dependencies.Clock = delegate() { return Elapsed; };
                Dependencies.Utc = delegate() { return Now; };
                Dependencies.StartTransport = delegate(DeviceProfile profile, CancellationToken token) { return Task.FromResult<ISystemProxyTransport>(Transport); };
                Dependencies.StartPac = delegate(int port) { return Pac; };
                // Each lease wraps the fake settings. Its save and clear callbacks set Backup, so
                // tests can see whether a recovery record exists.
                Dependencies.Lease = delegate() { return new ProxySettingsLease(Settings, delegate(ProxyBackup value) { Backup = value; }, delegate() { Backup = null; }); };
                // Default refresh: throws RefreshError when set, otherwise calls guard with a
                // no-op save and finishes at once.
                Dependencies.Refresh = delegate(DeviceProfile profile, Func<Action, bool> guard, CancellationToken token)
                {
                    if (RefreshError != null) throw RefreshError;
                    guard(delegate() { });
                    return Task.FromResult(true);
                };
                Dependencies.Probe = delegate(string[] expected, IWebProxy proxy, CancellationToken token)
                {
                    Probes++;
                    return Task.FromResult(Result);
                };
            }
            internal Task<SystemProxySession> Start()
            {
                return SystemProxySession.Start(Profile, CancellationToken.None, Dependencies);
            }
        }

        /// <summary>
        /// In-memory proxy settings. Writes counts every attempt, including ones that then throw,
        /// so Writes == 0 means no write was tried.
        /// </summary>
        private sealed class FakeSettings : IProxySettings
        {
            internal ProxySnapshot Value;
            internal int Writes;
            internal bool FailApply;
            internal bool FailRestore;
            public ProxySnapshot Read() { return Value; }
            public void Write(ProxySnapshot value)
            {
                Writes++;
                // Fails only the apply write, identified by the loopback PAC URL prefix the
                // session writes.
                if (FailApply && value.AutoUrl.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                    throw new IOException("apply");
                if (FailRestore && value.AutoUrl.StartsWith("https://previous.invalid/", StringComparison.Ordinal))
                    throw new IOException("restore");
                Value = value;
            }
        }

        /// <summary>
        /// Fake core with fixed port 19119. Running is settable to simulate an exit, and Dispose
        /// clears it.
        /// </summary>
        private sealed class FakeTransport : ISystemProxyTransport
        {
            internal bool Disposed;
            public int Port { get { return 19119; } }
            public bool Running { get; set; }
            internal FakeTransport() { Running = true; }
            public void Dispose() { Disposed = true; Running = false; }
        }

        /// <summary>
        /// Fake PAC server. Running is true until Dispose, and Url begins with the prefix FailApply
        /// matches.
        /// </summary>
        private sealed class FakePac : ISystemProxyPac
        {
            internal bool Disposed;
            public string Url { get { return "http://127.0.0.1:19120/test/proxy.pac"; } }
            public bool Running { get { return !Disposed; } }
            public void Dispose() { Disposed = true; }
        }

        /// <summary>
        /// Loopback HTTP origin on an OS-chosen port. Each connection gets one header read, then a
        /// fixed 200 response whose 13-byte body is "ordinary-http", then the connection closes.
        /// </summary>
        private sealed class LocalOrigin : IDisposable
        {
            internal int Port { get; private set; }
            private readonly System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            private readonly CancellationTokenSource stop = new CancellationTokenSource();
            internal LocalOrigin()
            {
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The accept loop runs in the background; its task is handed to
                // SystemProxySession.Observe instead of being awaited.
                SystemProxySession.Observe(Accept());
            }
            private async Task Accept()
            {
                while(!stop.IsCancellationRequested)
                {
                    System.Net.Sockets.TcpClient client;
                    // After Dispose stops the listener, the pending accept throws and the loop
                    // ends.
                    try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                    SystemProxySession.Observe(Serve(client));
                }
            }
            private async Task Serve(System.Net.Sockets.TcpClient client)
            {
                using (client)
                using (var work = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                using (work.Token.Register(() => client.Close()))
                {
                    try
                    {
                        // Each connection gets three seconds, and is also cut short when the
                        // origin is disposed, since the token is linked to stop.
                        work.CancelAfter(3000);
                        await YouTubeProxy.ReadHeader(client.GetStream(), work.Token);
                        byte[] response = System.Text.Encoding.ASCII.GetBytes(
                            "HTTP/1.1 200 OK\r\nContent-Length: 13\r\nConnection: close\r\n\r\nordinary-http");
                        await client.GetStream().WriteAsync(response, 0, response.Length, work.Token);
                    }
                    catch { }
                }
            }
            /// <summary>
            /// Cancels open connections, then stops the listener so the accept loop exits.
            /// </summary>
            public void Dispose() { stop.Cancel(); listener.Stop(); }
        }

        /// <summary>
        /// Yields once, then throws OperationCanceledException whatever the token's state, so
        /// callers see an asynchronous cancellation.
        /// </summary>
        private static async Task<T> StopForever<T>(CancellationToken token)
        {
            await Task.Yield();
            throw new OperationCanceledException();
        }
    }
}
