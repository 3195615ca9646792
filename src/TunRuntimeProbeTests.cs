/*
 * Exercises TunRuntimeProbe end to end, with delegates standing in for real network requests. Each
 * pass of the main loop reserves a loopback port and proves it is held exclusively. It then
 * applies the probe to a minimal JSON config, with and without a pool balancer, and inspects the
 * rewritten inbounds, routing rules and outbounds. Later sections drive Check through handoff,
 * cancellation, deadline, error and disposal paths, and call Category directly. Every passing
 * assertion adds one to the count that Run returns, and the first failing one throws with its
 * name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra {
internal static class TunRuntimeProbeTests {
    /// <summary>
    /// Waits ten seconds unless stop fires, so it can only finish early through cancellation by the
    /// helper.
    /// </summary>
    private static async Task<InternetProbeResult> Hang(IWebProxy proxy, CancellationToken stop) {
        await Task.Delay(10000, stop);
        return new InternetProbeResult();
    }
    /// <summary>
    /// Construction throws SocketException while another socket holds the port, so getting through
    /// a using block of this type shows that the port was free.
    /// </summary>
    private sealed class TcpListenerScope : IDisposable {
        private readonly TcpListener listener;
        internal TcpListenerScope(int port) {
            listener = new TcpListener(IPAddress.Loopback, port); listener.ExclusiveAddressUse = true; listener.Start();
        }
        public void Dispose() { listener.Stop(); }
    }
    /// <summary>
    /// JavaScriptSerializer turns JSON objects into string-keyed dictionaries and JSON arrays into
    /// enumerables, which these two casts rely on.
    /// </summary>
    private static IDictionary<string,object> Map(object value) { return (IDictionary<string,object>)value; }
    /// <summary>
    /// Copies into an array so that Length, indexing and Last work on any enumerable the serializer
    /// returns.
    /// </summary>
    private static object[] Items(object value) { return ((System.Collections.IEnumerable)value).Cast<object>().ToArray(); }
    /// <summary>
    /// Builds a config with one tun inbound, one vless outbound and one routing rule; the pool
    /// variant also carries balancers, which Apply needs when routing to a balancer.
    /// </summary>
    private static string Config(bool pool) {
        Dictionary<string, object> routing = new Dictionary<string, object> {
            {"domainStrategy", "AsIs"}, {"rules", new [] {new {type="field", inboundTag=new [] {"quaratra-tun"}, outboundTag="unchanged"}}}};
        if (pool) routing["balancers"] = XrayPoolPolicy.Balancers();
        JavaScriptSerializer json = new JavaScriptSerializer(); return json.Serialize(new {
            dns = new {servers="none"},
            inbounds = new [] {new {tag="quaratra-tun", protocol="tun", settings=new {name="Quaratra-Xray-00000000", address=new [] {"172.31.253.1/30"}}}},
            outbounds = new [] {new {tag="quaratra-vless", protocol="vless", settings=new {}}},
            routing = routing});
    }
    internal static async Task<int> Run() {
        // Throws on the first failed assertion, naming it; otherwise counts it, so Run returns the
        // number of passed assertions.
        int count=0; Action<bool,string> check=delegate(bool ok,string name) { if(!ok) throw new Exception("TUN runtime probe: "+name); count++; };
        JavaScriptSerializer json=new JavaScriptSerializer(); string first=null;
        // The loop copy poolRoute is what the nested delegates capture, and first keeps the first
        // pass's password so the second pass can compare.
        foreach(bool pool in new [] {false,true}) { bool poolRoute=pool; using(TunRuntimeProbe helper=TunRuntimeProbe.Reserve()) {
            int port=helper.PortForTest; check(port>=1024 && helper.ReservationIsPrivateForTest(),"exclusive noninherited reservation is loopback only");
            // A second exclusive bind on the held port must fail; Stop in finally also covers the
            // case where Start unexpectedly succeeds.
            bool stolen=false; TcpListener steal=new TcpListener(IPAddress.Loopback,port); steal.ExclusiveAddressUse=true;
            try { steal.Start(); } catch(SocketException) { stolen=true; } finally { steal.Stop(); }
            check(stolen,"another listener cannot steal held reservation");
            string original=Config(poolRoute); string changed=helper.Apply(original,poolRoute);
            // Both versions are parsed so that unchanged parts can be compared by serializing them
            // again.
            IDictionary<string,object> outer=Map(json.DeserializeObject(original)),doc=Map(json.DeserializeObject(changed));
            // The probe inbound is expected to be appended last, leaving the tun inbound at index
            // 0.
            object[] before=Items(outer["inbounds"]),after=Items(doc["inbounds"]); IDictionary<string,object> entry=Map(after.Last());
            check(after.Length==before.Length+1 && json.Serialize(after[0])==json.Serialize(before[0]),"existing TUN configuration is preserved");
            check((string)entry["tag"]=="quaratra-runtime-probe" && (string)entry["listen"]=="127.0.0.1" && (string)entry["protocol"]=="http" && (int)entry["port"]==port,"diagnostic listener binds exact reserved loopback port");
            IDictionary<string,object> settings=Map(entry["settings"]); IDictionary<string,object> account=Map(Items(settings["accounts"])[0]);
            string password=(string)account["pass"];
            // The pattern demands exactly 64 lowercase hex characters, which is 256 bits of
            // password.
            check(!(bool)settings["allowTransparent"] && (string)account["user"]=="quaratra-probe" && Regex.IsMatch(password,"\\A[a-f0-9]{64}\\z"),
                  "listener requires fresh strong credentials with no transparent forwarding");
            if(first==null) first=password; else check(first!=password,"independent reservations use different credentials");
            // Apply must put two rules ahead of the original one: an allow rule at index 0 and a
            // drop rule at index 1, which pushes the original rule to index 2.
            object[] routes=Items(Map(doc["routing"])["rules"]); IDictionary<string,object> diagnostic=Map(routes[0]),drop=Map(routes[1]);
            check(routes.Length==3 && json.Serialize(routes[2])==json.Serialize(Items(Map(outer["routing"])["rules"])[0]),
                  "existing routing rules retain their order and content");
            // Besides the five keys checked here, a count of six allows exactly one more key, so
            // any extra matcher would fail this check.
            check(Items(diagnostic["inboundTag"]).Cast<string>().SequenceEqual(new [] {"quaratra-runtime-probe"}) && Items(diagnostic["domain"]).Cast<string>().SequenceEqual(new [] {"full:api.ipify.org","full:ipv4.icanhazip.com"})
                  && (string)diagnostic["port"]=="443" && (string)diagnostic["network"]=="tcp" && diagnostic.Count==6,
                  "only two exact HTTPS proof destinations can be forwarded");
            // With the pool the rule must name balancerTag "quaratra-auto" and carry no outboundTag;
            // without it, the reverse with "quaratra-vless".
            check((string)diagnostic[poolRoute ? "balancerTag" : "outboundTag"]==(poolRoute ? "quaratra-auto" : "quaratra-vless") && !diagnostic.ContainsKey(poolRoute ? "outboundTag" : "balancerTag"),
                  "diagnostic traffic uses existing authorized transport selection");
            // The drop rule sends all other traffic from the probe inbound to an outbound tagged
            // for blocking, and that outbound must be a blackhole appended at the end.
            check(Items(drop["inboundTag"]).Cast<string>().SequenceEqual(new [] {"quaratra-runtime-probe"}) && (string)drop["outboundTag"]=="quaratra-runtime-probe-block" && drop.Count==3
                  && (string)Map(Items(doc["outbounds"]).Last())["protocol"]=="blackhole",
                  "all other diagnostic traffic fails closed before original rules");
            check(Items(doc["outbounds"]).Length==Items(outer["outbounds"]).Length+1 && json.Serialize(Items(doc["outbounds"])[0])==json.Serialize(Items(outer["outbounds"])[0]),
                  "transport settings are not modified by diagnostic helper");
            // A second Apply on the same helper must throw InvalidOperationException.
            bool repeated=false; try { helper.Apply(original,poolRoute); } catch(InvalidOperationException) { repeated=true; }
            check(repeated,"applying helper twice is rejected");
            bool called=false;
            // While the helper still owns the port, no proxy can be listening on it, so Check
            // returns "process" without invoking the callback.
            check(await helper.Check(new [] {"203.0.113.8"},CancellationToken.None,delegate(IWebProxy proxy,CancellationToken stop) { called=true; return Task.FromResult(new InternetProbeResult()); })=="process" && !called,
                  "checks cannot start before reservation handoff");
            // ReleaseReservation is called twice so that a repeat call must not throw, and binding
            // the child listener proves the port is free.
            helper.ReleaseReservation(); helper.ReleaseReservation(); using(TcpListenerScope child = new TcpListenerScope(port)) check(true,"released reservation is reusable by child listener");
            string category=await helper.Check(new [] {"203.0.113.8"},CancellationToken.None,delegate(IWebProxy selected,CancellationToken stop) {
                WebProxy candidate=(WebProxy)selected;
                // The proxy must point at the reserved port, must not bypass local addresses or
                // use default credentials, and must send the generated password by Basic auth.
                check(candidate.Address.Host=="127.0.0.1" && candidate.Address.Port==port && !candidate.BypassProxyOnLocal && !candidate.UseDefaultCredentials && candidate.Credentials.GetCredential(candidate.Address,"Basic").Password==password,"probe uses only its explicit authenticated loopback proxy");
                return Task.FromResult(new InternetProbeResult { Success=true, PublicIpv4="203.0.113.8" });
            });
            check(category=="verified","authorized egress produces a category without exposing its IP");
        } }
        check(TunRuntimeProbe.Category(new InternetProbeResult { Success=true, PublicIpv4="203.0.113.9" },new string [] {"203.0.113.8"})=="wrong-egress","unexpected egress cannot verify transport");
        // A null PublicIpv4 checked against an array holding one null must still give
        // wrong-egress, so null never counts as a match.
        check(TunRuntimeProbe.Category(new InternetProbeResult { Success=true },new string [1])=="wrong-egress","missing egress cannot match malformed expected data");
        // Failure text that Category does not recognise maps to "unknown" and is never passed back
        // to the caller.
        check(TunRuntimeProbe.Category(new InternetProbeResult { Failure="private-sentinel" },new string [] {"203.0.113.8"})=="unknown","untrusted failure text cannot escape");
        check(TunRuntimeProbe.Category(new InternetProbeResult { Failure="dns" },new string [] {"203.0.113.8"})=="network","DNS errors retain fixed supported category");
        // Declared outside the using so that it can be disposed explicitly partway through; the
        // using then disposes it a second time.
        TunRuntimeProbe disposed=TunRuntimeProbe.Reserve();
        using(disposed) {
            disposed.Apply(Config(false),false); disposed.ReleaseReservation();
            using(CancellationTokenSource preCancel=new CancellationTokenSource()) {
                // The token is already cancelled, so Check must throw before the callback runs.
                preCancel.Cancel(); bool requestStarted=false; bool cancelled=false;
                try { await disposed.Check(new [] {"203.0.113.8"},preCancel.Token,delegate { requestStarted=true; return Task.FromResult(new InternetProbeResult()); }); }
                catch(OperationCanceledException) { cancelled=true; }
                check(cancelled && !requestStarted,"pre-cancelled check opens no network request");
            }
            // blocked stays incomplete, so only the 80 ms token can end this Check, and it must do
            // so within two seconds.
            TaskCompletionSource<InternetProbeResult> blocked=new TaskCompletionSource<InternetProbeResult>();
            Stopwatch stopwatch=Stopwatch.StartNew(); using(CancellationTokenSource active=new CancellationTokenSource(80)) {
                bool cancelled=false; try { await disposed.Check(new [] {"203.0.113.8"},active.Token,delegate { return blocked.Task; }); }
                catch(OperationCanceledException) { cancelled=true; }
                check(cancelled && stopwatch.ElapsedMilliseconds < 2000,"caller cancellation bounds an uncooperative callback");
            }
            // Faults the abandoned callback after Check has returned, so the late error has no
            // caller waiting for it.
            blocked.SetException(new Exception("private-late-error"));
            // A callback that throws synchronously must come back as the generic "unknown"
            // category.
            string thrown=await disposed.Check(new [] {"203.0.113.8"},CancellationToken.None,delegate { throw new InvalidOperationException("private-exception"); });
            check(thrown=="unknown","unexpected errors do not expose details");
            TaskCompletionSource<InternetProbeResult> stalled=new TaskCompletionSource<InternetProbeResult>();
            stopwatch.Restart();
            // With no caller token, only Check's own deadline can stop this call; the window from
            // 3500 to 5500 ms brackets four seconds.
            string deadline=await disposed.Check(new [] {"203.0.113.8"},CancellationToken.None,delegate { return stalled.Task; });
            check(deadline=="timeout" && stopwatch.ElapsedMilliseconds>=3500 && stopwatch.ElapsedMilliseconds<5500,"independent four-second deadline bounds an uncooperative callback");
            stalled.SetException(new Exception("private-late-deadline-error"));
            // Hang honours its stop token, so disposing while it runs must make Check return
            // "process" well before ten seconds.
            Task<string> active2=disposed.Check(new [] {"203.0.113.8"},CancellationToken.None,Hang); disposed.Dispose(); check(await active2=="process","disposing helper cancels active diagnostic operation");
            // After disposal, the overload that takes no callback must also refuse to run and
            // return "process".
            check(await disposed.Check(new [] {"203.0.113.8"},CancellationToken.None)=="process","disposed helper cannot access network");
        }
        using(TunRuntimeProbe helper=TunRuntimeProbe.Reserve()) {
            // Config(false) has no balancers, so asking for a pool route must throw rather than
            // fall back to the vless outbound.
            bool rejected=false; try { helper.Apply(Config(false),true); } catch(InvalidOperationException) { rejected=true; }
            check(rejected,"missing pool route is rejected instead of using default outbound");
            // Dispose without a prior ReleaseReservation must still free the port, and the using
            // block then disposes the helper again.
            int port=helper.PortForTest; helper.Dispose(); using(TcpListenerScope child=new TcpListenerScope(port)) check(true,"dispose releases an unhanded reservation");
        }
        return count;
    }
}
}
