/*
 * Reserves a private loopback port and a random password, then adds to a JSON proxy configuration
 * an authenticated local HTTP inbound and two rules. Requests from that inbound to two IP-echo
 * hosts go through the tunnel route, and the inbound's other traffic goes to a blackhole. Calls
 * must run in order: Reserve, Apply, ReleaseReservation (frees the port so the proxy core can bind
 * it), then Check. Check sends a probe through that inbound and turns the result into a category
 * string. Shared fields are guarded by gate, and the lifetime token aborts checks in flight when
 * Dispose runs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra {
 internal sealed class TunRuntimeProbe : IDisposable {
  internal const string InboundTag="quaratra-runtime-probe";
  internal const string BlockTag="quaratra-runtime-probe-block";
  internal const int DeadlineMilliseconds=4000;
  /// <summary>
  /// Only these hosts, on TCP port 443, reach the tunnel route through the selector rule built in
  /// Apply.
  /// </summary>
  private static readonly string[] Domains=new[]{"full:api.ipify.org","full:ipv4.icanhazip.com"};
  [DllImport("kernel32.dll",SetLastError=true)]
  private static extern bool SetHandleInformation(IntPtr handle,uint mask,uint flags);
  [DllImport("kernel32.dll",SetLastError=true)]
  private static extern bool GetHandleInformation(IntPtr handle,out uint flags);
  private readonly object gate=new object();
  private readonly CancellationTokenSource lifetime=new CancellationTokenSource();
  private TcpListener reservation;
  private string password;
  private int port;
  /// <summary>
  /// These flags enforce the call order: Apply needs none set, and Check needs applied and released
  /// but not disposed.
  /// </summary>
  private bool applied,released,disposed;
  private TunRuntimeProbe(){}
  internal static TunRuntimeProbe Reserve(){
   TunRuntimeProbe value=new TunRuntimeProbe();
   try{
    var bytes=new byte[32];
    try{
     using(var source=RandomNumberGenerator.Create()){source.GetBytes(bytes);}
     // Each of the 32 random bytes becomes two lowercase hex digits, giving a 64-character
     // password; for example, bytes 0A FF become "0aff".
     value.password=BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();
    }finally{Array.Clear(bytes,0,bytes.Length);}
    // Port 0 lets the system pick a free port, and the running listener holds it until
    // ReleaseReservation.
    value.reservation=new TcpListener(IPAddress.Loopback,0);
    value.reservation.ExclusiveAddressUse=true;
    value.reservation.Start();
    // Mask and flags of 1 and 0 clear the handle's inherit flag, so child processes started later
    // never receive a copy of the listening socket. Mono on Unix passes a child only its standard
    // streams, so there no child can receive it.
    if(Environment.OSVersion.Platform!=PlatformID.Unix&&!SetHandleInformation(value.reservation.Server.Handle,1,0))
     throw new InvalidOperationException("Не удалось подготовить локальную проверку VPN.");
    // The chosen port is known only after Start.
    value.port=((IPEndPoint)value.reservation.LocalEndpoint).Port;
    return value;
   }catch{
    // Dispose stops any listener already started before the original exception is rethrown.
    value.Dispose();throw;
   }
  }
  internal string Apply(string config,bool usesPool){
   lock(gate){
    if(disposed||released||applied)
     throw new InvalidOperationException("Локальная проверка VPN уже подготовлена или закрыта.");
    var serializer=new JavaScriptSerializer();
    // The casts and indexers expect a top-level object with inbounds, outbounds and routing.rules;
    // a missing key or a different shape throws here.
    var document=(IDictionary<string,object>)serializer.DeserializeObject(config);
    var inbounds=Items(document["inbounds"]).ToList();
    var outbounds=Items(document["outbounds"]).ToList();
    var routing=Map(document["routing"]);
    var rules=Items(routing["rules"]);
    // The probe's tags must not already exist, otherwise the added entries would clash with the
    // user's own.
    if(inbounds.Select(Map).Any(x=>Tag(x)==InboundTag)||
       outbounds.Select(Map).Any(x=>Tag(x)==BlockTag))
     throw new InvalidOperationException("Имя локальной проверки VPN занято.");
    if(!inbounds.Select(Map).Any(x=>Tag(x)=="quaratra-tun"&&(string)x["protocol"]=="tun"))
     throw new InvalidOperationException("Локальная проверка требует VPN-интерфейс.");
    // In pool mode the probe traffic goes through the quaratra-auto balancer, otherwise through
    // the quaratra-vless outbound.
    if(usesPool){
     if(!routing.ContainsKey("balancers")||
        !Items(routing["balancers"]).Select(Map).Any(x=>Tag(x)=="quaratra-auto"))
      throw new InvalidOperationException("Не найден маршрут локальной проверки VPN.");
    }else if(!outbounds.Select(Map).Any(x=>Tag(x)=="quaratra-vless"&&(string)x["protocol"]=="vless")){
     throw new InvalidOperationException("Не найден маршрут локальной проверки VPN.");
    }
    inbounds.Add(new{tag=InboundTag,listen="127.0.0.1",port,protocol="http",settings=new{allowTransparent=false,accounts=new[]{new{user="quaratra-probe",pass=password}}}});
    outbounds.Add(new{tag=BlockTag,protocol="blackhole",settings=new{}});
    // A dictionary is used because the key name, balancerTag or outboundTag, depends on the mode.
    var selector=new Dictionary<string,object>{{"type","field"},{"inboundTag",new[]{InboundTag}},{"domain",Domains},{"port","443"},{"network","tcp"},{usesPool?"balancerTag":"outboundTag",usesPool?"quaratra-auto":"quaratra-vless"}};
    // Prepending both rules puts them ahead of the existing ones, so probe-inbound traffic that
    // misses the selector falls to the blackhole rule.
    var updatedRules=new List<object>{selector,new{type="field",inboundTag=new[]{InboundTag},outboundTag=BlockTag}};
    updatedRules.AddRange(rules);
    document["inbounds"]=inbounds;document["outbounds"]=outbounds;routing["rules"]=updatedRules;
    // applied is set only after serialization succeeds, so a failed Apply can be retried.
    var updated=serializer.Serialize(document);applied=true;
    return updated;
   }
  }
  private static IDictionary<string,object> Map(object value){return (IDictionary<string,object>)value;}
  private static object[] Items(object value){return ((System.Collections.IEnumerable)value).Cast<object>().ToArray();}
  private static string Tag(IDictionary<string,object> value){object raw;return value.TryGetValue("tag",out raw)?raw as string:null;}
  internal void ReleaseReservation(){
   lock(gate){
    if(disposed||!applied)throw new InvalidOperationException("Локальная проверка VPN не подготовлена.");
    if(released)return;
    // Stopping the listener frees the port for the proxy core; a repeated call returns early.
    reservation.Stop();reservation=null;released=true;
   }
  }
  internal Task<string> Check(string[] expectedIps,CancellationToken cancellation){
   // The copy keeps later changes to the caller's array out of the probe.
   var expected=expectedIps==null?null:(string[])expectedIps.Clone();
   return Check(expected,cancellation,(proxy,stop)=>VpnDiagnostics.ProbeExpectedEgress(expected,proxy,stop));
  }
  internal async Task<string> Check(
   string[] expectedIps,CancellationToken cancellation,
   Func<IWebProxy,CancellationToken,Task<InternetProbeResult>> probe){
   cancellation.ThrowIfCancellationRequested();
   WebProxy proxy;
   lock(gate){
    // The probe is not in the ready state, so the result is reported as "process" and no request
    // is sent.
    if(disposed||!applied||!released||probe==null)return "process";
    proxy=TransportProbe.CreateProxy(port,password);
   }
   if(expectedIps==null||expectedIps.Length==0)return "unknown";
   var expected=(string[])expectedIps.Clone();
   using(var attempt=CancellationTokenSource.CreateLinkedTokenSource(cancellation,lifetime.Token)){
    try{
     // The deadline covers the whole probe, e.g. 4000 ms from here.
     attempt.CancelAfter(DeadlineMilliseconds);
     var observed=await TransportProbe.Bounded(probe(proxy,attempt.Token),attempt.Token)
      .ConfigureAwait(false);
     cancellation.ThrowIfCancellationRequested();
     return Category(observed,expected);
    }catch(OperationCanceledException){
     // Cancellation by the caller propagates; otherwise the cause was Dispose ("process") or the
     // deadline ("timeout").
     cancellation.ThrowIfCancellationRequested();
     return lifetime.IsCancellationRequested?"process":"timeout";
    }catch(Exception error){
     return Failure(VpnDiagnostics.ClassifyFailure(error));
    }finally{
     // Cancelling stops any probe work still running after Bounded returns, and the credentials
     // are dropped from the proxy.
     attempt.Cancel();
     proxy.Credentials=null;
    }
   }
  }
  internal static string Category(InternetProbeResult result,string[] expected){
   if(result==null)return "unknown";
   if(result.Success){
    IPAddress observed;
    return IPAddress.TryParse(result.PublicIpv4,out observed)&&
      observed.AddressFamily==AddressFamily.InterNetwork&&
      expected!=null&&expected.Contains(result.PublicIpv4)?"verified":"wrong-egress";
   }
   return Failure(result.Failure);
  }
  /// <summary>
  /// Known categories pass through unchanged, "dns" folds into "network", and any other string,
  /// including null, becomes "unknown".
  /// </summary>
  private static string Failure(string value){
   switch(value){
    case "wrong-egress":case "timeout":case "tls":case "network":case "process":
    case "response":return value;
    case "dns":return "network";
    default:return "unknown";
   }
  }
  internal int PortForTest{get{lock(gate)return port;}}
  /// <summary>
  /// True only while the listener is exclusive, bound to loopback and, outside Unix, has its
  /// inherit flag cleared.
  /// </summary>
  internal bool ReservationIsPrivateForTest(){
   uint flags;
   lock(gate)return reservation!=null&&
    reservation.ExclusiveAddressUse&&
    (Environment.OSVersion.Platform==PlatformID.Unix||GetHandleInformation(reservation.Server.Handle,out flags)&&
    (flags&1)==0)&&
    ((IPEndPoint)reservation.LocalEndpoint).Address.Equals(IPAddress.Loopback);
  }
  public void Dispose(){
   lock(gate){
    if(disposed)return;
    disposed=true;
    if(reservation!=null){
     reservation.Stop();reservation=null;
    }
    password=null;
   }
   // Cancelling after leaving the lock keeps linked-token callbacks from running while gate is
   // held.
   lifetime.Cancel();
  }
 }
}
