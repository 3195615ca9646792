/*
 * Runs self-checks over the TUN route classifier, the route combiner, the system DNS probe, the
 * hint ranking and the full VPN diagnostic report, and returns how many checks passed. One
 * TunRouteSnapshot is changed step by step, so each later hint check depends on the fields that
 * earlier lines set, and reordering those lines changes what is tested. The last block puts one
 * hostile string into every text field and checks that the serialized report keeps only a fixed
 * key set and category values.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra {
    internal static class TunRouteDiagnosticsTests {
        internal static async Task<int> Run() {
            // A failed check throws with its name, so Run returns the count only when every check
            // has passed.
            int count = 0; Action<bool,string> check=delegate(bool ok,string name){if(!ok)throw new Exception("TUN route diagnostics: "+name); count++;};
            // As tested, the first argument matching the second gives "tun", matching the third
            // gives "physical", any other nonzero value gives "other", and all zeros give
            // "unavailable".
            check(TunRouteDiagnostics.ClassifyRoute(9,9,4)=="tun","effective route to TUN recognized");
            check(TunRouteDiagnostics.ClassifyRoute(4,9,4)=="physical","physical bypass is distinct from working TUN");
            check(TunRouteDiagnostics.ClassifyRoute(7,9,4)=="other","stale foreign route has a category without identifying the adapter");
            check(TunRouteDiagnostics.ClassifyRoute(0,0,0)=="unavailable","missing TUN and route do not compare as successful");
            // Any disagreement between per-query categories gives "mixed", agreement keeps the
            // shared category, and an empty list stays "unknown".
            check(TunRouteDiagnostics.CombineRoutes(new[]{"tun","other"})=="mixed","partial DNS routing is not reported as complete");
            check(TunRouteDiagnostics.CombineRoutes(new[]{"tun","tun"})=="tun","consistent routes retain their category");
            check(TunRouteDiagnostics.CombineRoutes(new string[0])=="unknown","missing evidence stays unknown");
            // The probe reports only a category. Any IPv4 address in the answer gives "ipv4", even
            // when it comes alongside an IPv6 address.
            check(await TunRouteDiagnostics.ResolveSystemDns(delegate{return Task.FromResult(new[]{IPAddress.Parse("192.0.2.1"), IPAddress.IPv6Loopback});},100)=="ipv4","IPv4 DNS answer retained without logging the answer");
            check(await TunRouteDiagnostics.ResolveSystemDns(delegate{return Task.FromResult(new[]{IPAddress.Parse("2001:db8::1")});},100)=="ipv6-only","unsupported DNS-only IPv6 is differentiated");
            check(await TunRouteDiagnostics.ResolveSystemDns(delegate{return Task.FromResult(new IPAddress[0]);},100)=="empty","empty DNS result is not success");
            check(await TunRouteDiagnostics.ResolveSystemDns(delegate{throw new Exception("raw private details");},100)=="failed","raw DNS errors become one safe category");
            // This task is never completed before the probe runs, so only the 20 timeout can end
            // the call.
            var stalled=new TaskCompletionSource<IPAddress[]>();
            check(await TunRouteDiagnostics.ResolveSystemDns(delegate{return stalled.Task;},20)=="timeout","uncancellable Framework DNS cannot delay rollback indefinitely");
            // The task is faulted only after the probe has already answered "timeout", so this
            // late error comes after the result.
            stalled.SetException(new Exception("late private DNS error"));
            // Every route field reads "tun", but there is no HTTPS or proxy proof yet. The hint
            // therefore stays "tun-path-unconfirmed" and is never a success.
            var healthy=new TunRouteSnapshot{Ipv4Route="tun",DnsRoute="tun",EndpointRoute="ready",TunDnsConfigured=true,ForwardingEnabled=false,WeakHostSend=false,SystemDns="ipv4"};
            check(TunRouteDiagnostics.Hint(healthy)=="tun-path-unconfirmed","healthy route evidence never turns failed HTTPS into success");
            healthy.SystemDns="timeout"; check(TunRouteDiagnostics.Hint(healthy)=="system-dns-timeout","DNS timeout is separately actionable");
            // This check also shows that Hint leaves SystemDns unchanged and that HttpsByIp, never
            // set here, reads "unknown".
            healthy.ProxyAfterTun="verified"; check(TunRouteDiagnostics.Hint(healthy)=="core-egress-verified"&&healthy.SystemDns=="timeout"&&healthy.HttpsByIp=="unknown","post-TUN core egress proof localizes the failed path without rewriting DNS or TUN success");
            // The snapshot reports verified proxy egress, yet the report must keep the caller's
            // stage and reason.
            var tunDiagnostic=FullVpnDiagnostic.BuildReport("tun-internet","timeout",true,true,"wifi",DateTime.UtcNow,healthy);var tunObject=new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(tunDiagnostic);check((string)tunObject["stage"]=="tun-internet"&&(string)tunObject["reason"]=="timeout","successful diagnostic proxy probe cannot convert the failed connection report to success");
            healthy.ProxyAfterTun="network"; check(TunRouteDiagnostics.Hint(healthy)=="post-tun-egress-unconfirmed","runtime core failure is distinguished from Windows-only DNS failure");
            // The ranking seen here is: DNS route conflict, then IPv4 route conflict, then
            // proxy-after-TUN results.
            healthy.ProxyAfterTun="verified";healthy.DnsRoute="mixed"; check(TunRouteDiagnostics.Hint(healthy)=="dns-route-conflict","observed DNS route conflict takes priority over core egress success");
            healthy.DnsRoute="tun";healthy.Ipv4Route="physical";healthy.ProxyAfterTun="network"; check(TunRouteDiagnostics.Hint(healthy)=="ipv4-route-conflict","observed IPv4 route conflict takes priority over runtime core failure");
            // Forwarding is only reported when proxy egress is neither verified nor a network
            // failure. The user text must keep the qualifying word tested here.
            healthy.Ipv4Route="tun";healthy.ProxyAfterTun="unavailable";healthy.ForwardingEnabled=true;check(TunRouteDiagnostics.Hint(healthy)=="forwarding-loop-risk","forwarding is reported as loop risk, not proof of root cause");check(TunRouteDiagnostics.UserHint(healthy).Contains("может"),"forwarding hypothesis stays qualified");
            healthy.DnsRoute="mixed";check(TunRouteDiagnostics.Hint(healthy)=="dns-route-conflict","observed DNS route conflict precedes a forwarding hypothesis");
            healthy.DnsRoute="unavailable";check(TunRouteDiagnostics.Hint(healthy)=="dns-route-unavailable","unreadable routes are not presented as a proven route conflict");
            // A missing TUN DNS configuration outranks an unreadable DNS route.
            healthy.TunDnsConfigured=false;check(TunRouteDiagnostics.Hint(healthy)=="tun-dns-missing","missing TUN DNS configuration is explicit");
            var hostile="SECRET alias WiFi-Customer source=192.0.2.44 token=private-credential";
            var unsafeState=new TunRouteSnapshot{Ipv4Route=hostile,DnsRoute=hostile,EndpointRoute=hostile,SystemDns=hostile,DnsUdp=hostile,DnsTcp=hostile,HttpsByIp=hostile,ProxyAfterTun=hostile};
            var parsed=FullVpnDiagnostic.BuildReport("tun-internet","timeout",true,true,"wifi",DateTime.UtcNow,unsafeState);
            var parsedSerializer=new JavaScriptSerializer();
            var parsedDocument=parsedSerializer.Deserialize<System.Collections.Generic.Dictionary<string,object>>(parsed);
            var parsedNetwork=(System.Collections.Generic.Dictionary<string,object>)parsedDocument["network"];
            // There are exactly thirteen keys, and extra or missing keys fail the check.
            var keys=new[]{"ipv4Route","dnsRoute","endpointRoute","tunDnsConfigured","forwardingEnabled","weakHostSend","underlayIpv6","systemDns","dnsUdp","dnsTcp","httpsByIp","proxyAfterTun","hint"};
            check(parsedNetwork.Keys.OrderBy(delegate(string k){return k;}).SequenceEqual(keys.OrderBy(delegate(string k){return k;})),"network diagnostics have only approved categorical fields");
            // 1024 characters is the persistence cap that the report must stay under.
            check(!parsed.Contains("SECRET")&&!parsed.Contains("192.0.2.44")&&!parsed.Contains("private-credential")&&parsed.Length<1024,"untrusted names/addresses/errors cannot escape or exceed persistence cap");
            // Values outside the known categories become "unknown" instead of being copied into
            // the report.
            check((string)parsedNetwork["ipv4Route"]=="unknown"&&(string)parsedNetwork["systemDns"]=="unknown","unexpected values fail to unknown");
            check((string)parsedNetwork["dnsUdp"]=="unknown"&&(string)parsedNetwork["dnsTcp"]=="unknown"&&(string)parsedNetwork["httpsByIp"]=="unknown","data-path errors cannot disclose private values");
            check((string)parsedNetwork["proxyAfterTun"]=="unknown","runtime core diagnostic cannot disclose raw details");
            // unsafeState never sets ForwardingEnabled, so the flag must stay null rather than
            // default to false.
            check(parsedNetwork["forwardingEnabled"]==null,"unreadable flags are not silently converted to false");
            return count;
        }
    }
}
