using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Quaratra {
 public sealed class ProxyEndpoint { public string scheme{get;set;} public string host{get;set;} public int port{get;set;} }
 /// <summary>
 /// Property names are lowercase so they match the JSON keys. ExpiresUtc parses expiresAt again on
 /// every read and throws on text it cannot parse, which is why ValidateGrant checks the value with
 /// TryParse first.
 /// </summary>
 public sealed class ProxyGrant { public ProxyEndpoint proxy{get;set;} public string username{get;set;} public string expiresAt{get;set;} public DateTime ExpiresUtc{get{return DateTime.Parse(expiresAt,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal);}} }
 public static class YouTubePolicy {
  public static readonly string[] Domains={"youtube.com","youtu.be","googlevideo.com","ytimg.com","youtubei.googleapis.com","youtube.googleapis.com","ggpht.com","youtube-nocookie.com"};
  public static bool IsYouTube(string host){ if(string.IsNullOrEmpty(host)||host.Length>253||!Regex.IsMatch(host,"^[A-Za-z0-9.-]+$"))return false; host=host.TrimEnd('.').ToLowerInvariant(); return Domains.Any(domain=>host==domain||host.EndsWith("."+domain,StringComparison.Ordinal)); }
  /// <summary>
  /// Only authorities ending in ":443" are accepted, and the last four characters are cut off. For
  /// example, "rr1.googlevideo.com:443" yields "rr1.googlevideo.com", which then has to pass
  /// IsYouTube.
  /// </summary>
  public static string ConnectHost(string authority){ if(authority==null||!authority.EndsWith(":443",StringComparison.Ordinal))throw new ArgumentException("Разрешён только HTTPS YouTube."); var host=authority.Substring(0,authority.Length-4).TrimEnd('.').ToLowerInvariant(); if(!IsYouTube(host))throw new ArgumentException("Этот адрес не относится к YouTube."); return host; }
  /// <summary>
  /// The script repeats the IsYouTube suffix rule in JavaScript, so the browser side and
  /// ConnectHost agree on which hosts go through the local port. The domain list is embedded as a
  /// serialized JSON array.
  /// </summary>
  public static string Pac(int port){ if(port<1||port>65535)throw new ArgumentException("Некорректный порт."); var domains=new JavaScriptSerializer().Serialize(Domains); return "function FindProxyForURL(url, host) { host=host.toLowerCase().replace(/\\.$/,''); var domains="+domains+"; for(var i=0;i<domains.length;i++){var d=domains[i];if(host===d || host.slice(-(d.length+1))==='.'+d) return 'PROXY 127.0.0.1:"+port+"';}return 'DIRECT';}"; }
  /// <summary>
  /// A grant passes only if all of these hold: the scheme is https; the host equals the configured
  /// server host, ignoring case; the port is 1 to 65535; the username equals the device id and has
  /// 36 hex or hyphen characters; the access token has 64 lowercase hex characters; and expiresAt
  /// parses to a time later than now.
  /// </summary>
  public static void ValidateGrant(ProxyGrant grant,DeviceProfile profile){ DateTime expiry; if(grant==null||grant.proxy==null||grant.proxy.scheme!="https"||!String.Equals(grant.proxy.host,new Uri(Validation.ServerUrl(profile.ServerUrl)).DnsSafeHost,StringComparison.OrdinalIgnoreCase)||grant.proxy.port<1||grant.proxy.port>65535||grant.username!=profile.DeviceId||!Regex.IsMatch(grant.username??"","^[a-fA-F0-9-]{36}$")||!Regex.IsMatch(profile.AccessToken??"","^[a-f0-9]{64}$")||!DateTime.TryParse(grant.expiresAt,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out expiry)||expiry<=DateTime.UtcNow)throw new ArgumentException("Сервер прислал некорректные настройки режима YouTube."); }
 }
 public static class ProxyApi {
  /// <summary>
  /// Redirects and the system proxy are both off, and the request is limited to 15 seconds. A 401
  /// or 403 response is reported as revoked access. The body is read in 2048-byte chunks, and
  /// reading stops with an error once it would pass 8192 bytes.
  /// </summary>
  public static async Task<ProxyGrant> Get(DeviceProfile profile){using(var cancel=new CancellationTokenSource(TimeSpan.FromSeconds(15)))using(var handler=new HttpClientHandler{AllowAutoRedirect=false,UseProxy=false})using(var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(15)})using(var request=new HttpRequestMessage(HttpMethod.Get,Validation.ServerUrl(profile.ServerUrl)+"/api/v1/proxy")){request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",profile.AccessToken);using(var response=await ControlHttp.SendAsync(request,cancel.Token,8192,true))using(var responseStream=await response.Content.ReadAsStreamAsync())using(var body=new MemoryStream()){if(response.StatusCode==HttpStatusCode.Unauthorized||response.StatusCode==HttpStatusCode.Forbidden)throw new InvalidOperationException("Доступ завершён или отозван владельцем.");if(!response.IsSuccessStatusCode)throw new InvalidOperationException("Режим YouTube на сервере сейчас недоступен.");var buffer=new byte[2048];int count;while((count=await responseStream.ReadAsync(buffer,0,buffer.Length,cancel.Token))>0){if(body.Length+count>8192)throw new ArgumentException("Некорректный ответ сервера.");body.Write(buffer,0,count);}var grant=new JavaScriptSerializer().Deserialize<ProxyGrant>(Encoding.UTF8.GetString(body.ToArray()));YouTubePolicy.ValidateGrant(grant,profile);return grant;}}}
 }
 /// <summary>
 /// Matches treats a null AutoUrl and an empty AutoUrl as equal, and compares URLs
 /// case-sensitively.
 /// </summary>
 public sealed class ProxySnapshot { public int Flags{get;set;} public string AutoUrl{get;set;} public bool Matches(ProxySnapshot other){return other!=null&&Flags==other.Flags&&string.Equals(AutoUrl??"",other.AutoUrl??"",StringComparison.Ordinal);} }
 public sealed class ProxyBackup { public ProxySnapshot Previous{get;set;} public ProxySnapshot Applied{get;set;} }
 public sealed class WindowsProxySettings : IProxySettings {
  private struct FileTime { public uint Low; public uint High; }
  /// <summary>
  /// All three fields share offset 0, so one slot holds a number, a string pointer or a time,
  /// depending on the option id.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)] private struct OptionValue { [FieldOffset(0)] public int Number; [FieldOffset(0)] public IntPtr Text; [FieldOffset(0)] public FileTime Time; }
  private struct Option { public int Id; public OptionValue Value; }
  private struct OptionList { public int Size; public IntPtr Connection; public int Count; public int Error; public IntPtr Options; }
  [DllImport("wininet.dll",EntryPoint="InternetQueryOptionW",SetLastError=true)] static extern bool Query(IntPtr handle,int option,ref OptionList list,ref int length);
  [DllImport("wininet.dll",EntryPoint="InternetSetOptionW",SetLastError=true)] static extern bool Set(IntPtr handle,int option,ref OptionList list,int length);
  [DllImport("wininet.dll",EntryPoint="InternetSetOptionW",SetLastError=true)] static extern bool Notify(IntPtr handle,int option,IntPtr buffer,int length);
  [DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr pointer);
  /// <summary>
  /// On 64-bit, Option is a 4-byte Id plus 4 bytes of padding plus an 8-byte value, which gives 16
  /// bytes with Value at offset 8. On 32-bit it is 12 bytes with Value at offset 4.
  /// </summary>
  public static bool NativeLayoutValidForTest(){ return Marshal.SizeOf(typeof(Option))==(IntPtr.Size==8?16:12)&&Marshal.OffsetOf(typeof(Option),"Value").ToInt32()==(IntPtr.Size==8?8:4)&&Marshal.SizeOf(typeof(OptionList))==(IntPtr.Size==8?32:20); }
  /// <summary>
  /// A missing key or value counts as 1 and is allowed. Only an explicit 0 blocks per-user proxy
  /// changes.
  /// </summary>
  static void CheckPolicy(){using(var key=Registry.LocalMachine.OpenSubKey(@"Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings")){if(key!=null&&Convert.ToInt32(key.GetValue("ProxySettingsPerUser",1))==0)throw new InvalidOperationException("Прокси управляется политикой компьютера. Используйте браузерное расширение или обратитесь к администратору.");}}
  /// <summary>
  /// If the first query fails, it retries once with id 1 in the first slot. The URL string returned
  /// by the query is released with GlobalFree after being copied, and a null pointer reads as an
  /// empty URL.
  /// </summary>
  public ProxySnapshot Read(){CheckPolicy();int size=Marshal.SizeOf(typeof(Option));IntPtr buffer=Marshal.AllocHGlobal(size*2);try{Marshal.StructureToPtr(new Option{Id=10},buffer,false);Marshal.StructureToPtr(new Option{Id=4},IntPtr.Add(buffer,size),false);var list=new OptionList{Size=Marshal.SizeOf(typeof(OptionList)),Count=2,Options=buffer};int length=list.Size;if(!Query(IntPtr.Zero,75,ref list,ref length)){Marshal.StructureToPtr(new Option{Id=1},buffer,false);length=list.Size;if(!Query(IntPtr.Zero,75,ref list,ref length))throw new InvalidOperationException("Не удалось прочитать настройки прокси Windows.");}var flags=(Option)Marshal.PtrToStructure(buffer,typeof(Option));var url=(Option)Marshal.PtrToStructure(IntPtr.Add(buffer,size),typeof(Option));try{return new ProxySnapshot{Flags=flags.Value.Number,AutoUrl=url.Value.Text==IntPtr.Zero?"":Marshal.PtrToStringUni(url.Value.Text)};}finally{if(url.Value.Text!=IntPtr.Zero)GlobalFree(url.Value.Text);}}finally{Marshal.FreeHGlobal(buffer);}}
  /// <summary>
  /// The URL is copied to unmanaged memory, and both buffers are freed in the finally block even if
  /// Set fails.
  /// </summary>
  public void Write(ProxySnapshot snapshot){CheckPolicy();int size=Marshal.SizeOf(typeof(Option));IntPtr buffer=Marshal.AllocHGlobal(size*2),text=Marshal.StringToHGlobalUni(snapshot.AutoUrl??"");try{
   Marshal.StructureToPtr(new Option{Id=1,Value=new OptionValue{Number=snapshot.Flags}},buffer,false);Marshal.StructureToPtr(new Option{Id=4,Value=new OptionValue{Text=text}},IntPtr.Add(buffer,size),false);
   var list=new OptionList{Size=Marshal.SizeOf(typeof(OptionList)),Count=2,Options=buffer};if(!Set(IntPtr.Zero,75,ref list,list.Size))throw new InvalidOperationException("Не удалось включить настройки прокси Windows.");
   // These two notifications ask running programs to reload the proxy settings. Their results are
   // not checked.
   Notify(IntPtr.Zero,39,IntPtr.Zero,0);Notify(IntPtr.Zero,37,IntPtr.Zero,0);
  }finally{Marshal.FreeHGlobal(text);Marshal.FreeHGlobal(buffer);}}
 }
 /// <summary>
 /// The lease tracks at most one applied change at a time, which is held in backup.
 /// </summary>
 public sealed class ProxySettingsLease {
  private readonly IProxySettings settings;private readonly Action<ProxyBackup> save;private readonly Action clear;private ProxyBackup backup;
  public ProxySettingsLease(IProxySettings settings,Action<ProxyBackup> save,Action clear){this.settings=settings;this.save=save;this.clear=clear;}
  /// <summary>
  /// This reads the live settings on every call, so it turns false as soon as another program
  /// changes them.
  /// </summary>
  public bool IsOwned{get{return backup!=null&&backup.Applied.Matches(settings.Read());}}
  /// <summary>
  /// The backup is saved before anything is written, so a lost session can later be undone with
  /// Recover. If the write fails, or the read-back does not match, Restore runs and the error is
  /// rethrown.
  /// </summary>
  public void Apply(string pacUrl){if(backup!=null)throw new InvalidOperationException("Прокси уже включён.");var b=new ProxyBackup{Previous=settings.Read(),Applied=new ProxySnapshot{Flags=5,AutoUrl=pacUrl}};save(b);backup=b;try{settings.Write(b.Applied);if(!IsOwned)throw new InvalidOperationException("Прокси управляется другой программой.");}catch{Restore();throw;}}
  /// <summary>
  /// The earlier settings are written back only if ours are still in place, so a later change by
  /// another program survives. The saved backup is cleared either way.
  /// </summary>
  public void Restore(){if(backup==null)return;if(IsOwned)settings.Write(backup.Previous);clear();backup=null;}
  /// <summary>
  /// This adopts a backup persisted by an earlier session and restores it through the same
  /// ownership check.
  /// </summary>
  public void Recover(ProxyBackup value){backup=value;Restore();}
 }
}
