/*
 * Checks the HTTPS endpoint pool end to end. A profile whose HTTPS endpoints copy the pinned node
 * tuples and reuse the native pool id must pass validation, and changing any single field must
 * make it fail. API refresh must keep, drop or reject the HTTPS metadata depending on the response
 * and the current native identity, and transport fallback must try REALITY, then HTTPS, then
 * legacy. The selected and combined profiles are then turned into runtime configs, whose JSON is
 * checked and passed through Engine.Run. Each passing check increments the count that Run returns,
 * and the first failing check throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra
{
    internal static class XrayHttpsPoolTests
    {
        /// <summary>
        /// Starts from XrayPoolTests.Profile and adds one HTTPS endpoint per entry of
        /// XrayHttpsPoolPolicy.Nodes. Each node value supplies server, SNI, path and expected IPv4
        /// at positions 0 to 3. Every endpoint takes the id of the first native pool endpoint, so
        /// both families share one credential.
        /// </summary>
        internal static DeviceProfile Profile()
        {
            var profile = XrayPoolTests.Profile();
            profile.XrayHttpsPool = new XrayHttpsPoolSettings
            {
                version = 1,
                endpoints = XrayHttpsPoolPolicy.Nodes.Select(node => new XrayPoolEndpoint
                {
                    nodeId = node.Key,
                    protocol = "vless",
                    transport = "ws",
                    security = "tls",
                    server = node.Value[0],
                    port = 443,
                    serverName = node.Value[1],
                    path = node.Value[2],
                    expectedIpv4 = node.Value[3],
                    id = profile.XrayPool.endpoints[0].id,
                }).ToArray(),
            };
            return profile;
        }

        /// <summary>
        /// The HTTPS outbounds carry the VLESS id flat in settings, the REALITY ones in
        /// settings.vnext[0].users[0].
        /// </summary>
        static string Credential(Dictionary<string, object> settings)
        {
            // HTTPS outbounds carry the id directly under settings.
            if (settings.ContainsKey("id")) return (string)settings["id"];
            // The REALITY shape needs a non-empty vnext list and users list; if either is missing,
            // the cast or First throws, and the test fails with that exception.
            var server = ((System.Collections.IEnumerable)settings["vnext"]).Cast<Dictionary<string, object>>().First();
            return (string)((System.Collections.IEnumerable)server["users"]).Cast<Dictionary<string, object>>().First()["id"];
        }

        internal static async Task<int> Run()
        {
            var count = 0;
            // The counter only advances on success, so the returned count equals the number of
            // checks that ran and passed.
            Action<bool, string> assert = (ok, message) =>
            {
                if (!ok) throw new Exception("HTTPS pool: " + message);
                count++;
            };

            var profile = Profile();
            // ValidateProfile signals failure by throwing, so reaching the next line is the proof
            // of acceptance.
            XrayTunnel.ValidateProfile(profile);
            assert(true, "all four published HTTPS tuples accepted with native pool identity");
            // Each mutation changes exactly one thing in an otherwise valid profile. The last one
            // copies endpoint 0 over endpoint 1, which creates a duplicate tuple.
            foreach (Action<DeviceProfile> mutate in new Action<DeviceProfile>[] {
                p => p.XrayHttpsPool.version = 2, p => p.XrayHttpsPool.endpoints = new XrayPoolEndpoint[0],
                p => p.XrayHttpsPool.endpoints[0].server = "127.0.0.1", p => p.XrayHttpsPool.endpoints[0].port = 9443,
                p => p.XrayHttpsPool.endpoints[0].serverName = "other.invalid", p => p.XrayHttpsPool.endpoints[0].path = "/other",
                p => p.XrayHttpsPool.endpoints[0].expectedIpv4 = "203.0.113.20", p => p.XrayHttpsPool.endpoints[0].flow = "xtls-rprx-vision",
                p => p.XrayHttpsPool.endpoints[0].security = "none", p => p.XrayHttpsPool.endpoints[0].id = p.Xray.id,
                p => p.XrayHttpsPool.endpoints[0].publicKey = "unexpected", p => p.XrayHttpsPool.endpoints[0].id = "33333333-3333-4333-8333-333333333333",
                p => p.XrayHttpsPool.endpoints[1] = p.XrayHttpsPool.endpoints[0]
            })
            {
                // A fresh profile for each mutation keeps the changes from accumulating across
                // cases.
                var candidate = Profile();
                mutate(candidate);
                var rejected = false;
                // Only InvalidOperationException counts as rejection; any other exception escapes
                // and fails the whole run.
                try { XrayTunnel.ValidateProfile(candidate); } catch (InvalidOperationException) { rejected = true; }
                assert(rejected, "unreviewed tuple, identity or transport is rejected before fallback");
            }

            // The limit is raised because generated Xray configs are deserialized with this same
            // serializer.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            // This response has no xrayHttpsPool key at all, unlike the explicit null case below.
            var legacy = serializer.Deserialize<ActivationResponse>("{\"deviceId\":\"device-public\"}");
            // ReferenceEquals requires RefreshedHttpsPool to return the existing object itself,
            // not an equal copy.
            assert(!legacy.HasXrayHttpsPool && ReferenceEquals(Api.RefreshedHttpsPool(profile, legacy, profile.XrayPool), profile.XrayHttpsPool), "old API response preserves the same validated native HTTPS credential");
            var nullResponse = serializer.Deserialize<ActivationResponse>("{\"deviceId\":\"device-public\",\"xrayHttpsPool\":null}");
            var downgradeRejected = false;
            try { Api.RefreshedHttpsPool(profile, nullResponse, profile.XrayPool); } catch (InvalidOperationException) { downgradeRejected = true; }
            assert(downgradeRejected, "explicit null cannot silently downgrade HTTPS metadata");
            // Every native id is replaced, so the saved HTTPS credential no longer matches the
            // native identity.
            var rotatedPool = XrayHttpsPoolTests.Profile().XrayPool;
            foreach (var endpoint in rotatedPool.endpoints) endpoint.id = "33333333-3333-4333-8333-333333333333";
            assert(Api.RefreshedHttpsPool(profile, legacy, rotatedPool) == null, "old API omission cannot preserve stale HTTPS credentials after native identity rotation");
            // The response supplies the old HTTPS pool while the native ids have been rotated, so
            // the two identities disagree.
            var contradictionResponse = new ActivationResponse { xrayHttpsPool = profile.XrayHttpsPool };
            var contradictionRejected = false;
            try { Api.RefreshedHttpsPool(profile, contradictionResponse, rotatedPool); } catch (InvalidOperationException) { contradictionRejected = true; }
            assert(contradictionRejected, "explicit contradictory HTTPS and REALITY identities are rejected rather than downgraded");

            // REALITY failure, HTTPS success. The authoritative profile stays
            // unchanged.
            var https = Profile();
            // Without XrayPool, only the HTTPS family and legacy remain as candidates.
            https.XrayPool = null;
            XrayTunnel.ValidateProfile(https);
            assert(true, "fresh authorized HTTPS-only readiness is accepted");
            var order = new List<string>();
            // The callback records which family each candidate is: UseHttpsPool means https, a
            // non-null XrayPool means reality, and anything else is legacy. Only HTTPS candidates
            // succeed here.
            var selection = await TransportFallback.Select(profile, (candidate, token) =>
            {
                order.Add(candidate.UseHttpsPool ? "https" : candidate.XrayPool != null ? "reality" : "legacy");
                return Task.FromResult(candidate.UseHttpsPool ? new InternetProbeResult { Success = true, PublicIpv4 = "203.0.113.10" } : new InternetProbeResult { Failure = "timeout" });
            }, CancellationToken.None);
            // The order "reality,https" shows that a successful HTTPS probe ends the search before
            // legacy is tried.
            assert(string.Join(",", order) == "reality,https" && selection.Profile.UseHttpsPool && selection.Proof.Success, "working HTTPS pool follows failed REALITY without trying legacy");
            // Select works on candidate copies, so the saved profile's flags and pools must be
            // exactly as before.
            assert(profile.XrayPool != null && !profile.UseHttpsPool && profile.XrayHttpsPool != null, "runtime choice leaves the authoritative profile unchanged");
            order.Clear();
            // Every probe fails, so all three families are tried once each.
            await TransportFallback.Select(profile, (candidate, token) => { order.Add(candidate.UseHttpsPool ? "https" : candidate.XrayPool != null ? "reality" : "legacy"); return Task.FromResult(new InternetProbeResult { Failure = "timeout" }); }, CancellationToken.None);
            assert(string.Join(",", order) == "reality,https,legacy", "all three transports are attempted only in the agreed order");
            order.Clear();
            await TransportFallback.Select(https, (candidate, token) => { order.Add(candidate.UseHttpsPool ? "https" : "legacy"); return Task.FromResult(new InternetProbeResult { Success = true, PublicIpv4 = "203.0.113.10" }); }, CancellationToken.None);
            assert(string.Join(",", order) == "https", "HTTPS readiness without REALITY goes directly to HTTPS first");
            var attempts = 0;
            // REALITY times out and HTTPS fails with "tls", so attempts stops at 2 and the "tls"
            // result is returned instead of trying legacy.
            var tlsTerminal = await TransportFallback.Select(profile, (candidate, token) => { attempts++; return Task.FromResult(new InternetProbeResult { Failure = candidate.UseHttpsPool ? "tls" : "timeout" }); }, CancellationToken.None);
            assert(attempts == 2 && !tlsTerminal.Proof.Success && tlsTerminal.Proof.Failure == "tls", "TLS failure in HTTPS is terminal before legacy");

            var selected = selection.Profile;
            // The four builders are the tunnel, the probe, the system proxy and the pool proxy.
            // Each one gets the HTTPS-only selected profile, so each config should contain exactly
            // the four HTTPS outbounds.
            foreach (var config in new[] {
                XrayTunnel.BuildConfig(selected, "Quaratra-Xray-00000000", "auto", null),
                TransportProbe.BuildConfig(selected, 32123, new string('a', 64), null),
                SystemProxyPolicy.BuildConfig(selected, 32124),
                XrayPoolProxy.BuildConfig(selected, 32125, new string('a', 64))
            })
            {
                var root = serializer.Deserialize<Dictionary<string, object>>(config);
                var vless = ((System.Collections.IEnumerable)root["outbounds"]).Cast<Dictionary<string, object>>().Where(o => (string)o["protocol"] == "vless").ToArray();
                // Every VLESS outbound must use TLS with allowInsecure false.
                assert(vless.Length == 4 && vless.All(o => { var stream = (Dictionary<string, object>)o["streamSettings"]; return (string)stream["security"] == "tls" && !(bool)((Dictionary<string, object>)stream["tlsSettings"])["allowInsecure"]; }), "every runtime/probe mode keeps all four strict TLS transports");
                // A config passes only if Engine.Run with the probe's start arguments exits with
                // code 0.
                assert((await Engine.Run(XrayTunnel.BinaryPath, TransportProbe.StartInfo(true).Arguments, config, 12000)).Code == 0, "pinned core validates HTTPS TUN/probe/system/YouTube configuration without starting it");
            }
            var live = serializer.Deserialize<Dictionary<string, object>>(XrayTunnel.BuildConfig(selected, "Quaratra-Xray-00000000", "auto", null));
            var rules = ((System.Collections.IEnumerable)((Dictionary<string, object>)live["routing"])["rules"]).Cast<Dictionary<string, object>>().ToArray();
            // The catch-all last rule must point at the balancer.
            assert((string)rules.Last()["balancerTag"] == "quaratra-auto", "HTTPS pool never becomes a DIRECT default");
            var bypass = rules.Single(r => r.ContainsKey("outboundTag") && (string)r["outboundTag"] == "quaratra-control");
            assert((string)bypass["port"] == "443,9443" && ((System.Collections.IEnumerable)bypass["ip"]).Cast<string>().SequenceEqual(new[] { "203.0.113.10/32" }.Concat(ControlHttp.BackupIps.Select(ip => ip + "/32"))), "control bypass is limited to the three pinned IPs and HTTPS ports");
            var oneHttps = Profile();
            // Trimming to one endpoint makes its declared expectedIpv4 the only acceptable exit.
            oneHttps.XrayHttpsPool.endpoints = oneHttps.XrayHttpsPool.endpoints.Take(1).ToArray();
            oneHttps.UseHttpsPool = true;
            assert(XrayPoolPolicy.ExpectedIps(oneHttps).SequenceEqual(new[] { "203.0.113.11" }) && !TransportProbe.CheckedResult(new InternetProbeResult { Success = true, PublicIpv4 = "203.0.113.10" }, XrayPoolPolicy.ExpectedIps(oneHttps)).Success, "bridge entry IP cannot substitute for its declared authenticated exit");
            // LiveProfile merges the saved profile with the HTTPS selection into a combined
            // profile with five expected IPs. It must leave both inputs with UseCombinedPool
            // false.
            var combined = TransportFallback.LiveProfile(profile, selected);
            assert(combined.UseCombinedPool && !profile.UseCombinedPool && !selected.UseCombinedPool && XrayPoolPolicy.ExpectedIps(combined).Length == 5, "live choice joins the two approved families without rewriting saved or preflight profiles");
            var differentMtu = XrayHttpsPoolTests.Profile();
            // Only the legacy MTU is changed, so the combined tunnel must report XrayPool.mtu
            // instead.
            differentMtu.Xray.mtu = 1420;
            var combinedMtu = TransportFallback.LiveProfile(differentMtu, differentMtu);
            var combinedRoot = serializer.Deserialize<Dictionary<string, object>>(XrayTunnel.BuildConfig(combinedMtu, "Quaratra-Xray-00000000", "auto", null));
            var inbound = ((System.Collections.IEnumerable)combinedRoot["inbounds"]).Cast<Dictionary<string, object>>().Single();
            assert((int)((Dictionary<string, object>)inbound["settings"])["mtu"] == differentMtu.XrayPool.mtu, "combined TUN preserves the authenticated native pool MTU when legacy MTU differs");
            // When the selection is the legacy candidate, the live profile keeps the very same
            // Xray object and does not switch to the combined pool.
            assert(ReferenceEquals(TransportFallback.LiveProfile(profile, TransportFallback.LegacyCandidate(profile)).Xray, profile.Xray) && !TransportFallback.LiveProfile(profile, TransportFallback.LegacyCandidate(profile)).UseCombinedPool, "legacy proof cannot be silently replaced by two failed pools");
            var liveConfigs = new[] {
                XrayTunnel.BuildConfig(combined, "Quaratra-Xray-00000000", "auto", null),
                SystemProxyPolicy.BuildConfig(combined, 32124),
                XrayPoolProxy.BuildConfig(combined, 32125, new string('a', 64))
            };
            // Combined configs must hold nine VLESS outbounds with distinct tags that start with
            // "quaratra-node-". Credential must read one shared id from both outbound shapes. The
            // single balancer must use leastPing and fall back to "quaratra-pool-block".
            foreach (var config in liveConfigs)
            {
                var root = serializer.Deserialize<Dictionary<string, object>>(config);
                var vless = ((System.Collections.IEnumerable)root["outbounds"]).Cast<Dictionary<string, object>>().Where(o => (string)o["protocol"] == "vless").ToArray();
                assert(vless.Length == 9 && vless.Select(o => (string)o["tag"]).Distinct().Count() == 9, "all five REALITY and four HTTPS entries have distinct live balancer tags");
                assert(vless.All(o => ((string)o["tag"]).StartsWith("quaratra-node-", StringComparison.Ordinal)) && vless.Select(o => Credential((Dictionary<string, object>)o["settings"])).Distinct().Count() == 1, "both live families share the one authorized native credential and monitored selector");
                var balancer = ((System.Collections.IEnumerable)((Dictionary<string, object>)root["routing"])["balancers"]).Cast<Dictionary<string, object>>().Single();
                assert((string)balancer["fallbackTag"] == "quaratra-pool-block" && (string)((Dictionary<string, object>)balancer["strategy"])["type"] == "leastPing", "live failover stays inside the core with blackhole rather than DIRECT fallback");
                assert((await Engine.Run(XrayTunnel.BinaryPath, TransportProbe.StartInfo(true).Arguments, config, 12000)).Code == 0, "pinned Xray accepts combined live TUN/system/YouTube configuration");
            }
            // The count of passed checks is returned to the caller.
            return count;
        }
    }
}
