/*
 * Runs several network probes at the same time after a tunnel route is in place, and stores one
 * short status word per probe on a TunRouteSnapshot. Capture starts five probes: system DNS
 * resolution, a hand-built DNS A query over UDP and over TCP to the first IPv4 resolver, an HTTPS
 * fetch of a trace page addressed by IP literal, and an optional caller-supplied runtime check.
 * They share one linked token that expires after four seconds. Each probe turns its own failures
 * into a status word instead of throwing. DNS replies are checked by DnsReply with Name and Word,
 * and the trace body by TraceReply against the expected egress addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Quaratra {
/// <summary>
/// Stateless, so concurrent Capture calls share nothing but the constants.
/// </summary>
internal static class TunDataPathDiagnostics {
/// <summary>
/// DeadlineMilliseconds bounds the whole capture and is also the HttpClient timeout. MaxDnsBytes
/// caps both the TCP length prefix and a UDP datagram, and MaxTraceBytes caps the trace body.
/// </summary>
internal const int DeadlineMilliseconds=4000;internal const int MaxDnsBytes=4096;internal const int MaxTraceBytes=2048;internal static readonly Uri TraceUri=new Uri("https://1.1.1.1/cdn-cgi/trace");
/// <summary>
/// The resolver is built only when the first dns entry parses as IPv4; any other first entry leaves
/// it null, so both DNS probes report "unavailable" without trying later entries.
/// </summary>
internal static async Task Capture(TunRouteSnapshot result,string[] dns,string[] expectedIps,CancellationToken cancellation,Func<CancellationToken,Task<string>> runtimeProbe=null){using(var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){linked.CancelAfter(DeadlineMilliseconds);cancellation.ThrowIfCancellationRequested();IPAddress resolverAddress;var resolver=dns!=null&&dns.Length>0&&IPAddress.TryParse(dns[0],out resolverAddress)&&resolverAddress.AddressFamily==AddressFamily.InterNetwork?new IPEndPoint(resolverAddress,53):null;
// All five tasks start before any await, so they run at once under the same deadline.
var system=TunRouteDiagnostics.ResolveSystemDns(()=>Dns.GetHostAddressesAsync("ipv4.icanhazip.com"),DeadlineMilliseconds);var udp=ProbeDns(resolver,false,linked.Token);var tcp=ProbeDns(resolver,true,linked.Token);var https=ProbeHttps(TraceUri,expectedIps,linked.Token);var proxy=ProbeRuntime(runtimeProbe,linked.Token);
// Cancellation is swallowed so the statuses can still be read. The finally block cancels the
// linked source, which fires each probe's registration and closes sockets still waiting.
try{try{await TransportProbe.Bounded(Task.WhenAll(system,udp,tcp,https,proxy),linked.Token).ConfigureAwait(false);}catch(OperationCanceledException){}}finally{linked.Cancel();}
// Fields are assigned before the caller's token is rechecked, so the snapshot holds partial
// statuses even when Capture then throws.
result.SystemDns=Completed(system);result.DnsUdp=Completed(udp);result.DnsTcp=Completed(tcp);result.HttpsByIp=Completed(https);result.ProxyAfterTun=Completed(proxy);cancellation.ThrowIfCancellationRequested();}}
/// <summary>
/// A task that faulted, was cancelled or is still running all read as "timeout".
/// </summary>
static string Completed(Task<string> task)=>task.Status==TaskStatus.RanToCompletion?task.Result:"timeout";
/// <summary>
/// A missing probe yields "unavailable" rather than running anything.
/// </summary>
internal static async Task<string> ProbeRuntime(Func<CancellationToken,Task<string>> probe,CancellationToken cancellation){try{if(probe==null)return "unavailable";cancellation.ThrowIfCancellationRequested();var value=await TransportProbe.Bounded(probe(cancellation),cancellation).ConfigureAwait(false);
// Values outside the known set collapse to "unknown". Cancellation and TimeoutException become
// "timeout", and every other exception becomes "network".
return new[]{"verified","wrong-egress","timeout","tls","network","process","response","unknown","unavailable"}.Contains(value)?value:"unknown";}catch(OperationCanceledException){return "timeout";}catch(TimeoutException){return "timeout";}catch{return "network";}}
/// <summary>
/// The 16-bit id comes from a cryptographic generator, read big-endian: bytes 0x12, 0x34 give
/// 0x1234, which is 4660. DnsReply later rejects any reply whose id differs.
/// </summary>
internal static async Task<string> ProbeDns(IPEndPoint resolver,bool tcp,CancellationToken stop){if(resolver==null||resolver.AddressFamily!=AddressFamily.InterNetwork)return"unavailable";var identifier=new byte[2];using(var random=RandomNumberGenerator.Create())random.GetBytes(identifier);int id=identifier[0]<<8|identifier[1];var query=Query(id,"ipv4.icanhazip.com");try{stop.ThrowIfCancellationRequested();byte[] reply;
// Closing the client on cancellation breaks pending socket calls. The exception that follows is
// reported as "timeout" because the token is checked first in the catch.
if(tcp){using(var client=new TcpClient(AddressFamily.InterNetwork)){using(stop.Register(() => client.Close())) {
// TCP DNS messages carry a two-byte big-endian length prefix, so a 22-byte query is sent as 0, 22
// followed by the query.
await TransportProbe.Bounded(client.ConnectAsync(resolver.Address,resolver.Port),stop).ConfigureAwait(false);var stream=client.GetStream();var framed=new byte[query.Length+2];framed[0]=(byte)(query.Length>>8);framed[1]=(byte)query.Length;Buffer.BlockCopy(query,0,framed,2,query.Length);await TransportProbe.Bounded(stream.WriteAsync(framed,0,framed.Length,stop),stop).ConfigureAwait(false);
// Lengths below 12 cannot hold a DNS header and are refused before any buffer is allocated.
var lengthBytes=await ReadExactly(stream,2,stop).ConfigureAwait(false);int length=(lengthBytes[0]<<8)|lengthBytes[1];if(length<12||length>MaxDnsBytes)return"invalid-response";reply=await ReadExactly(stream,length,stop).ConfigureAwait(false);}}}
else{using(var client=new UdpClient(AddressFamily.InterNetwork)){using(stop.Register(() => client.Close())) {
// Connect fixes the remote endpoint so SendAsync needs no address; one datagram is taken as the
// whole reply.
client.Connect(resolver);await TransportProbe.Bounded(client.SendAsync(query,query.Length),stop).ConfigureAwait(false);reply=(await TransportProbe.Bounded(client.ReceiveAsync(),stop).ConfigureAwait(false)).Buffer;if(reply.Length>MaxDnsBytes)return"invalid-response";}}}
// The token is rechecked so a reply that arrives late still counts as a timeout.
stop.ThrowIfCancellationRequested();return DnsReply(reply,id,"ipv4.icanhazip.com");}catch(Exception e){return stop.IsCancellationRequested||e is OperationCanceledException||e is TimeoutException?"timeout":"network";}}
/// <summary>
/// Loops until exactly count bytes are read. A zero-byte read means the peer closed early, and the
/// caller turns the resulting EndOfStreamException into "network".
/// </summary>
static async Task<byte[]> ReadExactly(Stream stream,int count,CancellationToken stop){var result=new byte[count];int offset=0;while(offset<count){var read=await TransportProbe.Bounded(stream.ReadAsync(result,offset,count-offset,stop),stop).ConfigureAwait(false);if(read==0)throw new EndOfStreamException();offset+=read;}return result;}
/// <summary>
/// Host labels must be 1–63 lowercase letters, digits or hyphens, so uppercase input throws. The
/// header sets only the recursion-desired flag and one question. For "a.bc" the name is
/// 1,'a',2,'b','c',0, then type A and class IN (0,1,0,1), making 22 bytes.
/// </summary>
internal static byte[] Query(int id,string host){if(id<0||id>65535)throw new ArgumentException();var labels=host.Split('.');if(host.Length>253||labels.Any(label=>label.Length<1||label.Length>63||label.Any(c=>(c<'a'||c>'z')&&(c<'0'||c>'9')&&c!='-')))throw new ArgumentException();var bytes=new List<byte>{(byte)(id>>8),(byte)id,1,0,0,1,0,0,0,0,0,0};foreach(var label in labels){bytes.Add((byte)label.Length);bytes.AddRange(Encoding.ASCII.GetBytes(label));}bytes.AddRange(new byte[]{0,0,1,0,1});return bytes.ToArray();}
/// <summary>
/// Reads a big-endian 16-bit value and throws InvalidDataException past the end, which DnsReply
/// turns into "invalid-response".
/// </summary>
static int Word(byte[] data,int offset){if(offset<0||offset+2>data.Length)throw new InvalidDataException();return (data[offset]<<8)|data[offset+1];}
/// <summary>
/// Decodes a possibly compressed name. A pointer must target an offset before its own first byte,
/// and seen forbids revisiting, so loops are impossible; at most 128 labels and pointers are
/// followed. After the first pointer, offset resumes just past it. For example, "www" at 40
/// followed by C0 0C jumps to offset 12 and leaves offset at 46.
/// </summary>
static string Name(byte[] data,ref int offset){var labels=new List<string>();int cursor=offset,end=-1,total=0;var seen=new HashSet<int>();for(int jumps=0;jumps<128;jumps++){if(cursor<0||cursor>=data.Length||!seen.Add(cursor))throw new InvalidDataException();int length=data[cursor++];if(length==0){offset=end<0?cursor:end;return string.Join(".",labels).ToLowerInvariant();}if((length&0xc0)==0xc0){if(cursor>=data.Length)throw new InvalidDataException();int pointer=((length&0x3f)<<8)|data[cursor++];if(pointer>=cursor-2)throw new InvalidDataException();if(end<0)end=cursor;cursor=pointer;continue;}if((length&0xc0)!=0||length>63||cursor+length>data.Length)throw new InvalidDataException();total+=length+(labels.Count==0?0:1);if(total>253)throw new InvalidDataException();for(int i=0;i<length;i++){int c=data[cursor+i];if(c<33||c>126||c==46)throw new InvalidDataException();}labels.Add(Encoding.ASCII.GetString(data,cursor,length));cursor+=length;}throw new InvalidDataException();}
/// <summary>
/// The header must have the response bit set, a standard opcode and exactly one question echoing
/// the asked name as type A, class IN. Truncation is reported before the rcode, so a truncated
/// NXDOMAIN reads as "truncated".
/// </summary>
internal static string DnsReply(byte[] reply,int id,string host){try{if(reply==null||reply.Length<12||reply.Length>MaxDnsBytes||Word(reply,0)!=id)return "invalid-response";int flags=Word(reply,2),answers=Word(reply,6),records=answers+Word(reply,8)+Word(reply,10);if((flags&0x8000)==0||(flags&0x7800)!=0||Word(reply,4)!=1||answers>64||records>128)return "invalid-response";int offset=12;var asked=Name(reply,ref offset);if(asked!=host.ToLowerInvariant()||Word(reply,offset)!=1||Word(reply,offset+2)!=1)return "invalid-response";offset+=4;if((flags&0x0200)!=0)return "truncated";switch(flags&15){case 3:return "nxdomain";case 0:break;default:return (flags&15)==2?"server-failure":"rejected";}var aliases=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var hosts=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
// Every record is parsed, but only answer-section A and CNAME records count. An A address must not
// start with 0 or 224 and above. The bytes must be used up exactly, and no name may have both A
// and CNAME. The chain walk then follows aliases, for example asked→CNAME y→A, which gives "ipv4".
for(int i=0;i<records;i++){var owner=Name(reply,ref offset);int type=Word(reply,offset),classValue=Word(reply,offset+2),size=Word(reply,offset+8);offset+=10;if(offset+size>reply.Length)throw new InvalidDataException();if(i<answers&&classValue==1&&type==1){if(size!=4)throw new InvalidDataException();if(reply[offset]!=0&&reply[offset]<224)hosts.Add(owner);}if(i<answers&&classValue==1&&type==5){int target=offset;var alias=Name(reply,ref target);if(target!=offset+size||alias.Length==0||aliases.ContainsKey(owner))throw new InvalidDataException();aliases.Add(owner,alias);}offset+=size;}if(offset!=reply.Length||hosts.Any(name=>aliases.ContainsKey(name)))return "invalid-response";var current=asked;var visited=new HashSet<string>(StringComparer.OrdinalIgnoreCase);for(int i=0;i<=answers;i++){if(!visited.Add(current))return "invalid-response";if(hosts.Contains(current))return "ipv4";string next;if(!aliases.TryGetValue(current,out next))return "empty";current=next;}return "invalid-response";}catch{return "invalid-response";}}
/// <summary>
/// Proxy, redirects and cookies are off, so the request goes straight to the IP literal. Headers
/// are read first so that the body length can be capped by hand.
/// </summary>
internal static async Task<string> ProbeHttps(Uri address,string[] expectedIps,CancellationToken stop){IPAddress selected;if(address==null||address.Scheme!="https"||!IPAddress.TryParse(address.Host,out selected)||selected.AddressFamily!=AddressFamily.InterNetwork||expectedIps==null||expectedIps.Length==0)return"unavailable";using(var handler=new HttpClientHandler()){handler.UseProxy=false;handler.AllowAutoRedirect=false;handler.UseCookies=false;using(var client=new HttpClient(handler){Timeout=TimeSpan.FromMilliseconds(DeadlineMilliseconds)})using(stop.Register(() => client.CancelPendingRequests())){try{stop.ThrowIfCancellationRequested();using(var response=await TransportProbe.Bounded(client.GetAsync(address,HttpCompletionOption.ResponseHeadersRead,stop),stop).ConfigureAwait(false)){
// A missing Content-Length compares as false and passes on to the read. The buffer holds one byte
// more than the limit, so filling it shows the body was oversized. Outside cancellation, only
// "tls" or "timeout" from ClassifyFailure are kept; everything else becomes "network".
if(response.StatusCode!=System.Net.HttpStatusCode.OK||response.Content.Headers.ContentLength>MaxTraceBytes)return"response";using(var stream=await TransportProbe.Bounded(response.Content.ReadAsStreamAsync(),stop).ConfigureAwait(false)){var body=new byte[MaxTraceBytes+1];int count=0;while(count<body.Length){int read=await TransportProbe.Bounded(stream.ReadAsync(body,count,body.Length-count,stop),stop).ConfigureAwait(false);if(read==0)break;count+=read;}return count>MaxTraceBytes?"response":TraceReply(body,count,expectedIps);}}}catch(Exception e){if(stop.IsCancellationRequested)return"timeout";var reason=VpnDiagnostics.ClassifyFailure(e);return reason=="tls"||reason=="timeout"?reason:"network";}}}}
internal static string TraceReply(byte[] body,int length,string[] expectedIps){if(body==null||length<1||length>MaxTraceBytes||length>body.Length||expectedIps==null)return"response";for(int i=0;i<length;i++)if(body[i]>126||(body[i]<32&&body[i]!=10&&body[i]!=13))return"response";var lines=Encoding.ASCII.GetString(body,0,length).Split('\n');var address=lines.Where(line=>line.StartsWith("ip=",StringComparison.Ordinal)).ToArray();IPAddress value;if(address.Length!=1||!IPAddress.TryParse(address[0].Substring(3).TrimEnd('\r'),out value)||value.AddressFamily!=AddressFamily.InterNetwork)return"response";return expectedIps.Contains(value.ToString())?"verified":"wrong-egress";}
}
}
