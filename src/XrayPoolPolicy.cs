/*
 * Checks a server-supplied VLESS/REALITY node pool against a fixed node table and fixed
 * parameters, then turns it into Xray JSON configs for a TUN interface or a local HTTP probe
 * proxy. Each public builder runs Validate before building, and Core validates again, so no config
 * is built from an unchecked pool. When the profile selects the HTTPS or combined pool, the work
 * goes to XrayHttpsPoolPolicy instead. RefreshForConnection and PoolAccessLease decide whether a
 * cached pool may still be used when the control server fails, based on the profile's expiry time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Quaratra {
 public static class XrayPoolPolicy {
  /// <summary>
  /// Fixed table of accepted node ids and their addresses. Validate requires both server and
  /// expectedIpv4 of an endpoint to equal its node's entry here, so an endpoint cannot point
  /// anywhere else.
  /// </summary>
  internal static readonly Dictionary<string,string> Nodes=new Dictionary<string,string>(StringComparer.Ordinal){{"quaratra-primary","203.0.113.10"},{"mass-master","203.0.113.11"},{"mass-server-2","203.0.113.12"},{"mass-server-4","203.0.113.13"},{"mass-de","203.0.113.14"}};
  internal const int Port=24443;
  internal const string Prefix="quaratra-node-";
  internal const string BlockTag="quaratra-pool-block";
  internal const string BalancerTag="quaratra-auto";
  /// <summary>
  /// Any failed check throws the same generic error. The pool must have version 1, one to five
  /// endpoints, one or two distinct DNS servers from the two allowed addresses, and an MTU from
  /// 1280 to 1420. Each endpoint needs a known, unduplicated nodeId, a 16-char lowercase hex
  /// shortId and a UUID-v4-shaped id that differs, ignoring case, from both deviceId and legacyId.
  /// </summary>
  public static void Validate(XrayPoolSettings pool,string deviceId=null,string legacyId=null){ if(pool==null||pool.version!=1||pool.endpoints==null||pool.endpoints.Length<1||pool.endpoints.Length>5||pool.dns==null||pool.dns.Length<1||pool.dns.Length>2||pool.dns.Distinct().Count()!=pool.dns.Length||pool.dns.Any(d=>d!="1.1.1.1"&&d!="1.0.0.1")||pool.mtu<1280||pool.mtu>1420)throw Invalid(); var ids=new HashSet<string>(StringComparer.Ordinal); foreach(var e in pool.endpoints){ if(e==null||e.nodeId==null||!Nodes.TryGetValue(e.nodeId,out var n)||!ids.Add(e.nodeId)||e.server!=n||e.expectedIpv4!=n||e.port!=Port||e.protocol!="vless"||e.transport!="tcp"||e.security!="reality"||e.serverName!="www.apple.com"||e.flow!="xtls-rprx-vision"||!Regex.IsMatch(e.shortId??"","\\A[a-f0-9]{16}\\z")||!Regex.IsMatch(e.id??"","\\A[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\\z",RegexOptions.IgnoreCase)||string.Equals(e.id,deviceId,StringComparison.OrdinalIgnoreCase)||string.Equals(e.id,legacyId,StringComparison.OrdinalIgnoreCase)||!ValidPublicKey(e.publicKey))throw Invalid();}}
  /// <summary>
  /// A 43-char base64url value carries 258 bits. Appending one "=" makes 44 chars, which decode to
  /// 32 bytes. The re-encode comparison rejects inputs whose two spare bits are set, because those
  /// would decode to the same bytes. An all-zero key is rejected too.
  /// </summary>
  private static bool ValidPublicKey(string value){if(!Regex.IsMatch(value??"","\\A[A-Za-z0-9_-]{43}\\z"))return false;try{var raw=Convert.FromBase64String(value.Replace('-','+').Replace('_','/')+"=");return raw.Length==32&&raw.Any(b=>b!=0)&&Convert.ToBase64String(raw).TrimEnd('=').Replace('+','-').Replace('/','_')==value;}catch(FormatException){return false;}}
  private static InvalidOperationException Invalid(){return new InvalidOperationException("Сервер прислал неподдерживаемые настройки пула VPN. Обновите Поток.");}
  /// <summary>
  /// The combined pool returns the distinct union of HTTPS and VLESS endpoint addresses. Without
  /// any pool, the result falls back to the quaratra-primary address.
  /// </summary>
  public static string[] ExpectedIps(DeviceProfile profile){if(profile.UseHttpsPool||profile.UseCombinedPool){XrayHttpsPoolPolicy.Validate(profile.XrayHttpsPool,profile.DeviceId,profile.Xray==null?null:profile.Xray.id,profile.XrayPool);return profile.XrayHttpsPool.endpoints.Select(e=>e.expectedIpv4).Concat(profile.UseCombinedPool?profile.XrayPool.endpoints.Select(e=>e.expectedIpv4):new String[0]).Distinct().ToArray();}if(profile.XrayPool==null)return new[]{"203.0.113.10"};Validate(profile.XrayPool,profile.DeviceId,profile.Xray==null?null:profile.Xray.id);return profile.XrayPool.endpoints.Select(e=>e.expectedIpv4).ToArray();}
  /// <summary>
  /// An ExpiresAt without an offset is read as UTC. A null profile, an unparseable date or an
  /// expiry equal to now all count as not current.
  /// </summary>
  public static bool AccessCurrent(DeviceProfile profile,DateTime now){return profile!=null&&DateTime.TryParse(profile.ExpiresAt,CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out var expires)&&expires>now;}
  /// <summary>
  /// TLS trust failures are checked first, so they are never treated as transient, even when
  /// wrapped in an HttpRequestException.
  /// </summary>
  internal static bool TransientAccessFailure(Exception error){return !TlsFailure(error)&&(error is AccessUnavailableException||error is HttpRequestException||error is OperationCanceledException);}
  /// <summary>
  /// Walks the whole InnerException chain, because the TLS cause is usually nested inside HTTP
  /// exceptions.
  /// </summary>
  internal static bool TlsFailure(Exception error){for(var current=error;current!=null;current=current.InnerException){var web=current as WebException;if(current is AuthenticationException||(web!=null&&(web.Status==WebExceptionStatus.TrustFailure||web.Status==WebExceptionStatus.SecureChannelFailure)))return true;}return false;}
  /// <summary>
  /// On a failed refresh, the cached pool is kept only for a transient failure while access is
  /// still current, and it is revalidated before use. Cancellation takes priority over fallback.
  /// The final expiry check applies after both success and fallback.
  /// </summary>
  public static async Task RefreshForConnection(DeviceProfile profile,Func<Action,bool> applyGuard=null,CancellationToken cancellation=default(CancellationToken)){try{await Api.Refresh(profile,applyGuard,cancellation);}catch(Exception ex){cancellation.ThrowIfCancellationRequested();if(profile==null||profile.XrayPool==null||!TransientAccessFailure(ex)||!AccessCurrent(profile,DateTime.UtcNow))throw;Validate(profile.XrayPool,profile.DeviceId,profile.Xray==null?null:profile.Xray.id);}if(!AccessCurrent(profile,DateTime.UtcNow))throw new AccessRevokedException();}
  /// <summary>
  /// The blackhole outbound comes first and serves as the balancer's fallback. Each node becomes an
  /// outbound tagged Prefix+nodeId, and the observatory probes every outbound matching Prefix every
  /// five seconds. Validate runs here without ids, so only the pool's own shape is checked.
  /// </summary>
  internal static Dictionary<string,object> Core(XrayPoolSettings pool){Validate(pool,null,null);var outbounds=new List<object>{new{tag=BlockTag,protocol="blackhole",settings=new{}}};foreach(var e in pool.endpoints)outbounds.Add(new{tag=Prefix+e.nodeId,protocol="vless",settings=new{vnext=new[]{new{address=e.server,port=e.port,users=new[]{new{id=e.id,encryption="none",flow=e.flow}}}}},streamSettings=new{network="tcp",security="reality",realitySettings=new{serverName=e.serverName,publicKey=e.publicKey,shortId=e.shortId,fingerprint="chrome",spiderX="/"}}});return new Dictionary<string,object>{{"log",new{access="none",error="none",loglevel="none"}},{"outbounds",outbounds},{"observatory",new{subjectSelector=new[]{Prefix},probeURL="https://www.gstatic.com/generate_204",probeInterval="5s",enableConcurrency=true}}};}
  /// <summary>
  /// leastPing picks among the Prefix-tagged outbounds using the observatory's probe results, with
  /// the blackhole as fallbackTag.
  /// </summary>
  internal static object Balancers(){return new[]{new{tag=BalancerTag,selector=new[]{Prefix},fallbackTag=BlockTag,strategy=new{type="leastPing"}}};}
  /// <summary>
  /// The TUN inbound takes its MTU from the validated pool. DNS and routing are filled in by
  /// VpnDnsPolicy and RussianRoutingPolicy after Core has built the outbounds.
  /// </summary>
  public static string BuildTunConfig(DeviceProfile profile,string interfaceName,string outboundName){if(profile.UseHttpsPool||profile.UseCombinedPool)return XrayHttpsPoolPolicy.BuildTunConfig(profile,interfaceName,outboundName);Validate(profile.XrayPool,profile.DeviceId,profile.Xray==null?null:profile.Xray.id);var pool=profile.XrayPool;var c=Core(pool);c["inbounds"]=new[]{new{tag="quaratra-tun",protocol="tun",sniffing=RussianRoutingPolicy.Sniffing(),settings=new{name=interfaceName,displayName="Quaratra VPN",MTU=pool.mtu,gateway=new[]{"172.31.253.1/30"},dns=VpnDnsPolicy.Effective(profile),autoSystemRoutingTable=new[]{"0.0.0.0/0"},autoOutboundsInterface=outboundName,excludeTags=new[]{"dns","misconfigtun"}}}};RussianRoutingPolicy.Apply(c,profile,outboundName);return new JavaScriptSerializer().Serialize(c);}
  /// <summary>
  /// Rule order matters: target domains on TCP 443 from the probe inbound go to the balancer, and
  /// everything else from that inbound falls to the second rule and is blackholed. With youtube
  /// set, "domain:" matches subdomains too; otherwise only the two exact hosts pass.
  /// </summary>
  internal static string BuildHttpConfig(DeviceProfile profile,int port,string password,bool youtube){if(profile.UseHttpsPool||profile.UseCombinedPool)return XrayHttpsPoolPolicy.BuildHttpConfig(profile,port,password,youtube);Validate(profile.XrayPool,profile.DeviceId,profile.Xray==null?null:profile.Xray.id);if(port<1024||port>65535||!Regex.IsMatch(password??"","\\A[a-f0-9]{64}\\z"))throw new ArgumentException("Некорректные настройки локального компонента.");var c=Core(profile.XrayPool);var targets=youtube?YouTubePolicy.Domains.Select(d=>"domain:"+d).ToArray():new [] {"full:api.ipify.org","full:ipv4.icanhazip.com"};c["inbounds"]=new[]{new{tag="quaratra-probe",listen="127.0.0.1",port=port,protocol="http",settings=new{allowTransparent=false,accounts=new[]{new{user="quaratra-probe",pass=password}}}}};c["routing"]=new{domainStrategy="AsIs",balancers=Balancers(),rules=new object[]{new{type="field",inboundTag=new[]{"quaratra-probe"},domain=targets,port="443",network="tcp",balancerTag=BalancerTag},new{type="field",inboundTag=new[]{"quaratra-probe"},outboundTag=BlockTag}}};return new JavaScriptSerializer().Serialize(c);}
 }
 /// <summary>
 /// Tracks access expiry against two clocks, so that moving the wall clock backwards cannot make an
 /// expired lease look current.
 /// </summary>
 sealed class PoolAccessLease {
  private readonly DateTime origin;
  private readonly Func<DateTime> utc;
  private readonly Func<double> elapsed;
  private DateTime expires;
  internal PoolAccessLease(DeviceProfile profile,Func<DateTime> utc=null,Func<double> elapsed=null){this.utc=utc??(()=>DateTime.UtcNow);origin=this.utc();var watch=Stopwatch.StartNew();this.elapsed=elapsed??(()=>watch.Elapsed.TotalSeconds);Refresh(profile);}
  /// <summary>
  /// Example: origin 12:00, 600 s on the stopwatch, wall clock set back to 11:00. The effective
  /// time is 12:10, and the later of the two times is compared with expires.
  /// </summary>
  internal bool Current{get{var effective=origin.AddSeconds(Math.Max(0,elapsed()));var now=utc();return expires>(now>effective?now:effective);}}
  /// <summary>
  /// Replaces only the expiry; origin and the stopwatch keep running. The constructor calls this,
  /// so a profile with a missing or unparseable expiry throws at construction.
  /// </summary>
  internal void Refresh(DeviceProfile profile){DateTime value;if(profile==null||!DateTime.TryParse(profile.ExpiresAt,CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out value))throw new AccessRevokedException();expires=value;}
 }
 public sealed class AccessRevokedException : InvalidOperationException { public AccessRevokedException():base("Доступ завершён или отозван. Проверьте срок доступа в личном кабинете."){} }
 /// <summary>
 /// TransientAccessFailure accepts this type, which allows a cached pool to be kept.
 /// </summary>
 public sealed class AccessUnavailableException : InvalidOperationException { public AccessUnavailableException():base("Сервер управления временно недоступен. Сохранённое подключение не изменено."){} }
 public sealed class XrayPoolSettings { public int version{get;set;} public XrayPoolEndpoint[] endpoints{get;set;} public string[] dns{get;set;} public int mtu{get;set;} }
 /// <summary>
 /// Validate pins nodeId, server, expectedIpv4, port, protocol, transport, security, serverName,
 /// flow, shortId, id and publicKey.
 /// </summary>
 public sealed class XrayPoolEndpoint { public string proof{get;set;} public string nodeId{get;set;} public string protocol{get;set;} public string transport{get;set;} public string security{get;set;} public string server{get;set;} public int port{get;set;} public string serverName{get;set;} public string publicKey{get;set;} public string shortId{get;set;} public string flow{get;set;} public string id{get;set;} public string expectedIpv4{get;set;} public string path{get;set;} }
}
