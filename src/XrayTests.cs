/*
 * Runs one sequence of assertions against XrayTunnel's proof window, config builder, profile
 * validator and process setup, and returns how many passed. A single profile and its settings
 * object are mutated step by step. Each validation case changes one field and restores it before
 * the next case, so the order of the statements matters. Process-wide environment variables are
 * changed temporarily and put back in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Quaratra
{
    public static class XrayTests
    {
        public static int Run()
        {
            // The counter grows only on a pass, and the first failure throws with its label. So a
            // returned count always means every assertion ran and held.
            int count = 0;
            Action<bool, string> assert = delegate(bool ok, string label)
            { if (!ok) throw new Exception(label); count++; };
            // A first argument of -1 stands for no proof at all, whatever the current time.
            assert(!XrayTunnel.ProofRecent(-1, 0), "no egress proof is never connected");
            // From 1000 to 80999 is 79999 units and still recent, but 81000 is exactly 80000 and
            // fails, so the window's upper bound is exclusive.
            assert(XrayTunnel.ProofRecent(1000, 80999)
                && !XrayTunnel.ProofRecent(1000, 81000),
                "proof expires exactly after eighty seconds of monotonic time");
            // A current time of 999 (before the proof at 1000) and NaN both return false rather
            // than counting as inside the window.
            assert(!XrayTunnel.ProofRecent(1000, 999)
                && !XrayTunnel.ProofRecent(1000, double.NaN),
                "invalid or reversed monotonic time cannot extend egress proof");

            // Baseline settings that BuildConfig accepts. The rejection cases further down change
            // one field at a time away from these values.
            XraySettings xray = new XraySettings();
            xray.protocol = "vless"; xray.transport = "ws";
            xray.server = "203.0.113.10"; xray.port = 443;
            xray.serverName = "vpn-server.example";
            xray.path = "/quaratra-xray-v1";
            xray.id = "11111111-1111-4111-8111-111111111111";
            xray.dns = new string[] { "1.1.1.1", "1.0.0.1" };
            xray.mtu = 1280;
            DeviceProfile profile = new DeviceProfile();
            profile.ServerUrl = "https://vpn-server.example";
            profile.DeviceId = "public-device";
            // Sentinel secrets, so the assertion below can search the generated config text for
            // them.
            profile.AccessToken = "sentinel-token";
            profile.PrivateKey = "sentinel-private";
            profile.Xray = xray;
            string config = XrayTunnel.BuildConfig(profile,
                "Quaratra-Xray-1234abcd", "auto", null);
            // A new profile has FilterAds false, and the unfiltered config must not mention the
            // filtering resolver address.
            assert(!profile.FilterAds
                && !config.Contains("94.140.14.14"),
                "DNS ad filtering defaults off");
            profile.FilterAds=true;
            string filtered=XrayTunnel.BuildConfig(profile,"Quaratra-Xray-1234abcd","auto",null);
            // Also checks that xray.dns keeps its original two entries, so BuildConfig must not
            // write the filter resolvers back into the profile's settings.
            assert(filtered.Contains("94.140.14.14")&&filtered.Contains("94.140.15.15")
                && xray.dns.SequenceEqual(new[] { "1.1.1.1", "1.0.0.1" }),
                "filter uses fixed trusted DNS without changing signed server settings");
            // Even JSON that sets FilterAds to true deserializes with it false.
            assert(!new JavaScriptSerializer().Deserialize<DeviceProfile>(
                "{\"FilterAds\":true}").FilterAds,
                "runtime DNS option not deserialized from a profile");
            // Reset to off. The config parsed below is the one built with filtering off.
            profile.FilterAds=false;
            // JavaScriptSerializer returns JSON objects as dictionaries and arrays as non-generic
            // collections, which is why each array is read through IEnumerable and Cast.
            Dictionary<string, object> doc = new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(config);
            Dictionary<string, object> inbound = (Dictionary<string,
                object>)((IEnumerable)doc["inbounds"]).Cast<object>().First();
            Dictionary<string, object> inboundSettings =
                (Dictionary<string, object>)inbound["settings"];
            // The TUN inbound must route only the IPv4 default and use a single /30 gateway.
            assert(((IEnumerable)inboundSettings["autoSystemRoutingTable"]).Cast<string>()
                .SequenceEqual(new[] { "0.0.0.0/0" })
                && ((IEnumerable)inboundSettings["gateway"]).Cast<string>()
                .SequenceEqual(new[] { "172.31.253.1/30" }),
                "IPv4-only server must not advertise a working IPv6 TUN path");
            assert(((IEnumerable)inboundSettings["exclude"]).Cast<string>()
                .SequenceEqual(new[] { "dns", "misconfigtun" })
                && (string)inboundSettings["autoOutboundsInterface"] == "auto",
                "native WFP DNS guard and physical outbound binding configured");
            // No route contains a colon, so no IPv6 route is added, and misconfigtun stays in the
            // exclusion list.
            assert(!((IEnumerable)inboundSettings["autoSystemRoutingTable"]).Cast<string>().Any(
                delegate(string x) { return x.Contains(":"); })
                && ((IEnumerable)inboundSettings["exclude"]).Cast<string>()
                .Contains("misconfigtun"),
                "unrouted IPv6 remains blocked rather than bypassing VPN");
            Dictionary<string, object> outbound = (Dictionary<string, object>)
                ((IEnumerable)doc["outbounds"]).Cast<object>().First();
            Dictionary<string, object> streamSettings =
                (Dictionary<string, object>)outbound["streamSettings"];
            Dictionary<string, object> tlsSettings =
                (Dictionary<string, object>)streamSettings["tlsSettings"];
            assert((string)streamSettings["security"] == "tls"
                && !(bool)tlsSettings["allowInsecure"]
                && (string)tlsSettings["serverName"]
                == "vpn-server.example",
                "TLS verifies fixed server identity");
            Dictionary<string, object> routing = (Dictionary<string, object>)
                doc["routing"];
            Dictionary<string, object>[] rules = ((IEnumerable)routing["rules"])
                .Cast<Dictionary<string, object>>().ToArray();
            // Single throws if no rule or more than one rule targets quaratra-control, so this
            // lookup also checks that the rule is unique.
            Dictionary<string, object> control = rules.Single(delegate(Dictionary<string, object> r)
            { return r.ContainsKey("outboundTag") && (string)r["outboundTag"] == "quaratra-control"; });
            // Expects 4 outbounds and 9 rules. The control rule must cover TCP ports 443 and 9443,
            // with the server as a /32 followed by each backup IP as a /32 in order. The last rule
            // must send the remaining traffic to quaratra-vless.
            assert(((IEnumerable)doc["outbounds"]).Cast<object>().Count() == 4
                && (string)outbound["protocol"] == "vless" && rules.Length == 9
                && (string)control["network"] == "tcp"
                && (string)control["port"] == "443,9443"
                && ((IEnumerable)control["ip"]).Cast<string>().SequenceEqual(
                    new[] { "203.0.113.10/32" }.Concat(ControlHttp.BackupIps.Select(
                    delegate(string ip) { return ip + "/32"; })))
                && (string)rules.Last()["outboundTag"] == "quaratra-vless",
                "full routing preserves fixed control exception and VPN fallback");
            // Only the transport id may appear in the config text; the access token and private
            // key must not.
            assert(!config.Contains(profile.AccessToken)
                && !config.Contains(profile.PrivateKey)
                && config.Contains(xray.id),
                "runtime file contains only dedicated transport credential");

            // An alias containing quotes must survive a build and a JSON parse unchanged, which
            // shows it was escaped in the output.
            Dictionary<string, object> selected = new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(
                XrayTunnel.BuildConfig(profile, "Quaratra-Xray-1234abcd",
                @"Wi-Fi ""2""", null));
            Dictionary<string, object> selectedInbound =
                ((IEnumerable)selected["inbounds"]).Cast<Dictionary<string, object>>().First();
            Dictionary<string, object> selectedSettings = (Dictionary<string, object>)
                selectedInbound["settings"];
            assert((string)selectedSettings["autoOutboundsInterface"]
                == @"Wi-Fi ""2""", "Windows-selected interface alias is preserved and safely JSON encoded");
            bool rejected = false;
            // An alias with a newline makes BuildConfig throw ArgumentException.
            try { XrayTunnel.BuildConfig(profile, "Quaratra-Xray-1234abcd",
                "Wi-Fi\n", null); }
            catch (ArgumentException) { rejected = true; }
            assert(rejected, "interface alias cannot contain control characters");

            // Returns true only when the action throws InvalidOperationException and false when it
            // completes. Any other exception escapes and aborts Run.
            Func<Action, bool> staleRejected = delegate(Action action)
            { try { action(); return false; }
              catch (InvalidOperationException) { return true; } };
            // A loopback server address must fail validation.
            xray.server = "127.0.0.1";
            assert(staleRejected(delegate
            { XrayTunnel.ValidateProfile(profile); }),
                "arbitrary transport endpoint rejected");
            // The server is restored first, so only the WebSocket path differs here.
            xray.server = "203.0.113.10"; xray.path = "/other";
            assert(staleRejected(delegate
            { XrayTunnel.ValidateProfile(profile); }),
                "arbitrary WebSocket path rejected");
            // The path is restored, and a single private-range resolver replaces the expected
            // pair.
            xray.path = "/quaratra-xray-v1"; xray.dns = new string[] { "192.168.1.1" };
            assert(staleRejected(delegate
            { XrayTunnel.ValidateProfile(profile); }),
                "unrecognized local DNS rejected");
            xray.dns = new string[] { "1.1.1.1", "1.0.0.1" };
            // oldData keeps the valid id, both to restore it and to reuse it as the device id in
            // the next case.
            string oldData = xray.id; xray.id = Guid.Empty.ToString();
            assert(staleRejected(delegate
            { XrayTunnel.ValidateProfile(profile); }),
                "empty credential rejected");
            // The credential is valid again, but now equals DeviceId, which validation must
            // reject.
            xray.id = oldData; profile.DeviceId = oldData;
            assert(staleRejected(delegate
            { XrayTunnel.ValidateProfile(profile); }),
                "public device id cannot double as VLESS credential");
            profile.DeviceId = "public-device";
            // Passing true adds -test to the arguments, and neither the credential nor the token
            // may appear there.
            ProcessStartInfo tunnelStart = XrayTunnel.StartInfo(Path.Combine(
                Engine.ConfigFolder, "schema-test.json"), true);
            assert(tunnelStart.Arguments.Contains("-test")
                && !tunnelStart.Arguments.Contains(oldData)
                && !tunnelStart.Arguments.Contains(profile.AccessToken),
                "no credential in process arguments");
            // These hold null if the variables were unset. Setting a variable to null removes it,
            // so the finally block brings back the original state either way.
            string oldLocation=Environment.GetEnvironmentVariable("XRAY_LOCATION_CONFDIR");
            string oldProxy=Environment.GetEnvironmentVariable("HTTP_PROXY");
            try {
                Environment.SetEnvironmentVariable("XRAY_LOCATION_CONFDIR","untrusted");
                Environment.SetEnvironmentVariable("HTTP_PROXY","http://127.0.0.1:1");
                tunnelStart=XrayTunnel.StartInfo(Path.Combine(Engine.ConfigFolder,
                    "schema-test.json"),false);
                // The child process environment must drop both variables even though the current
                // process now has them.
                assert(!tunnelStart.EnvironmentVariables.ContainsKey(
                    "XRAY_LOCATION_CONFDIR") && !tunnelStart.EnvironmentVariables.ContainsKey(
                    "HTTP_PROXY"),"environment cannot inject config or proxy");
            } finally {
                Environment.SetEnvironmentVariable("XRAY_LOCATION_CONFDIR",oldLocation);
                Environment.SetEnvironmentVariable("HTTP_PROXY",oldProxy);
            }
            bool externalConfigRejected=false;
            // A config path in the temp folder, outside Engine.ConfigFolder, makes StartInfo throw
            // ArgumentException.
            try { XrayTunnel.StartInfo(Path.Combine(Path.GetTempPath(),
                "config.json"),false); }
            catch (ArgumentException) { externalConfigRejected=true; }
            assert(externalConfigRejected,"runtime config must use protected folder");
            // Reached only if every assertion passed.
            return count;
        }
    }
}
