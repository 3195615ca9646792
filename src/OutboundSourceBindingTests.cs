using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace Quaratra
{
    // Pins the single product contract -- E11::P11.1. A chosen local IPv4
    // becomes the source address for every proxy outbound operation and
    // every freedom request, while Shadowsocks, DNS selectors, routing, SOCKS
    // entry, WFP owner exceptions and the fixed internal DNS-order path are left
    // untouched.
    internal static class OutboundSourceBindingTests
    {
        /// <summary>
        /// The 4 MiB limit allows the full generated pool config to be parsed. The serializer's
        /// default limit is smaller.
        /// </summary>
        static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };

        static Dictionary<string, object> Map(string json)
        {
            // Both the original and the changed config go through this same parse, so the text
            // comparison below ignores formatting and whitespace.
            return Serializer.Deserialize<Dictionary<string, object>>(json);
        }

        static Dictionary<string, object>[] Outbounds(Dictionary<string, object> config)
        {
            // A real JSON array always remains IEnumerable after deserialization,
            // including the zero-element pool default that has no outbound items
            // to infer the runtime element type from.
            return ((IEnumerable)config["outbounds"]).Cast<Dictionary<string, object>>().ToArray();
        }

        // Only sendThrough changed. Normalized identical outbound count/order/
        // protocol/tag/stream/sockopt/user/settings; every non-outbound section,
        // balancer/observatory/routing/DNS selector and proxy credential unchanged.
        static bool OnlySourceChanged(string original, string changed, string address, int expected)
        {
            var updated = Map(changed);
            int changedOutbounds = 0;
            foreach (var outbound in Outbounds(updated))
            {
                var protocol = (string)outbound["protocol"];
                if (protocol == "vless" || protocol == "freedom")
                {
                    object source;
                    // Every VLESS and freedom outbound must carry exactly the requested address. A
                    // missing key or any other value fails the check.
                    if (!outbound.TryGetValue("sendThrough", out source) || !Equals(source, address)) return false;
                    // Removing the checked key lets the remaining outbound be compared as a whole
                    // against the original, which has no source.
                    outbound.Remove("sendThrough");
                    changedOutbounds++;
                }
                else if (outbound.ContainsKey("sendThrough")) return false; // never Shadowsocks
            }
            // The count check stops a config that dropped or added a bound outbound from passing.
            // The re-serialized original must then match the changed config byte for byte,
            // including order.
            return changedOutbounds == expected
                && Serializer.Serialize(Map(original)) == Serializer.Serialize(updated);
        }

        internal static int Run()
        {
            int count = 0;
            // Each passing check adds one to the count returned by Run. The first failure throws,
            // so a partial count is never returned.
            Action<bool, string> step = (ok, message) => { if (!ok) throw new Exception("Source binding: " + message); count++; };

            // ---- the pure validator: canonical unicast IPv4 only ----
            foreach (var valid in new[] { "192.168.50.21", "10.7.1.4", "172.16.8.9", "100.64.12.7", "203.0.113.126" })
                step(OutboundSourceBinding.ValidSource(valid), "private, CGNAT and public IPv4 uplinks are supported");
            // Each rejected input needs its own check, so a validator that accepts any one of them
            // fails the run.
            foreach (var rejected in new[]
            {
                null, "", " 192.168.1.2", "192.168.1.2 ", "192.168.001.2", // nonstandard parser inputs
                "127.1", "2130706433",                                     // nonstandard/decimal parser inputs
                "0.0.0.0", "0.3.4.5", "127.0.0.1", "127.9.8.7", "169.254.22.3", "224.0.0.1", "239.1.2.3", "255.255.255.255",
                "172.31.253.0", "172.31.253.1", "172.31.253.2", "172.31.253.3", // complete local TUN range
                "::1", "::ffff:192.168.1.2", "wifi.test"                       // no reinterpretation
            }) step(!OutboundSourceBinding.ValidSource(rejected), "invalid, noncanonical, nonunicast and recursive TUN sources are rejected");

            var profile = XrayPoolTests.Profile();
            // This snapshot is taken before any build or apply. It lets the later check prove that
            // neither step mutated the profile.
            var baseline = Serializer.Serialize(profile);
            var config = XrayTunnel.BuildConfig(profile, "Quaratra-Xray-a1b2c3d4", "Wi-Fi");
            var first = "192.168.50.21";
            var another = "10.7.1.4";

            // ---- Xray pool: every VLESS uplink and every direct freedom
            // socket -- control, direct DNS and proxied DNS -- leaves through the
            // same source. Routing rules, DNS order/detours/expectIPs, balancer,
            // health checks, credentials, Shadowsocks and every WFP selector stay
            // untouched. The proxied DNS and the Shadowsocks connect and WFP's
            // remote selector still name the real VLESS endpoint.
            var bound = OutboundSourceBinding.Apply(config, first);
            // The count of 7 is five pool VLESS endpoints plus the two freedom outbounds.
            step(OnlySourceChanged(config, bound, first, 7),
                "all five VLESS endpoints and both direct outbounds gain the source while routing, DNS, WFP, keys and order are unchanged");
            step(OnlySourceChanged(config, OutboundSourceBinding.Apply(config, another), another, 7),
                "a later connection builds all outbounds from its new network source");
            // This binds an already bound config, not the source-free one. The result must still
            // equal the original with only the new address.
            var rebound = OutboundSourceBinding.Apply(bound, another);
            step(OnlySourceChanged(config, rebound, another, 7),
                "rebinding replaces every prior source instead of retaining one obsolete endpoint");
            // The profile must serialize as before, and it must not contain the bound address
            // anywhere.
            step(Serializer.Serialize(profile) == baseline && baseline.IndexOf(first, StringComparison.Ordinal) < 0,
                "generating a connection config does not persist a local source in the device profile");
            // String equality here requires the returned JSON to be textually identical when no
            // source is given.
            step(OutboundSourceBinding.Apply(config, null) == config,
                "legacy config-only callers preserve their exact source-free JSON");

            // ---- the latency preflight runs the same policy against its
            // own loopback proxy; the admitted-WAN requirement does not make
            // this pure transform inspect interfaces ----
            var preflight = XrayPoolPolicy.BuildHttpConfig(profile, 18080, new string('a', 64), false);
            // The preflight config has only the 5 pool endpoints and no freedom outbound, so 5 are
            // expected.
            step(OnlySourceChanged(preflight, OutboundSourceBinding.Apply(preflight, first), first, 5),
                "preflight applies the same source to every pool endpoint and preserves the block default and authenticated HTTP inbound");

            // ---- legacy: one transport body carries both the control flow and
            // the DIRECT RU-DNS freedom socket ----
            profile.XrayPool = null;
            // Clearing the pool switches the builder to the single-transport layout checked below.
            var legacy = XrayTunnel.BuildConfig(profile, "Quaratra-Xray-a1b2c3d4", "Wi-Fi");
            // The count of 3 is one VLESS transport plus the direct control and RU DNS freedom
            // outbounds.
            step(OnlySourceChanged(legacy, OutboundSourceBinding.Apply(legacy, first), first, 3),
                "legacy TLS WebSocket transport plus direct control and RU DNS outbounds use the same source");

            // Invalid source and config failures are protocol exceptions, never ThreadExceptions.
            var refused = false;
            // An address inside the local TUN range must be refused with a message that omits it
            // and has no inner exception.
            try { OutboundSourceBinding.Apply(config, "172.31.253.1"); }
            catch (InvalidOperationException ex) { refused = !ex.Message.Contains("172.31.253.1") && ex.InnerException == null; }
            step(refused, "source validation errors do not disclose the rejected local address");
            refused = false;
            try { OutboundSourceBinding.Apply("secret-invalid-json", first); }
            catch (InvalidOperationException ex) { refused = !ex.Message.Contains("secret-invalid-json") && ex.InnerException == null; }
            step(refused, "config parse errors do not disclose credentials or raw input");
            refused = false;
            // A config whose only outbound is blackhole has nothing to bind, so Apply must throw
            // rather than return it.
            try { OutboundSourceBinding.Apply("{\"outbounds\":[{\"protocol\":\"blackhole\"}]}", first); }
            catch (InvalidOperationException) { refused = true; }
            step(refused, "a config without a supported outbound cannot claim that source binding was applied");

            return count;
        }
    }
}
