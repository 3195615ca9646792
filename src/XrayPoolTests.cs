/*
 * Self-checking test routine for a pool of Xray endpoints, run through Run, which returns how many
 * checks passed. Each failed check throws an Exception whose message starts with "Pool: ". Run
 * builds sample device profiles and checks several behaviours: pool refresh and caching, lease
 * expiry, how failures are classed, profile validation and the shape of each generated JSON
 * config. It then feeds the configs to the pinned core binary for a config test. RuntimeFailover
 * starts that core for real against two local fake proxies to show switching between nodes,
 * blocking when all fail, and recovery.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra {
internal static class XrayPoolTests {
 /// <summary>
 /// Returns a new profile on every call, because many checks mutate the result. The pool has one
 /// endpoint per XrayPoolPolicy.Nodes entry, and each endpoint's server and expectedIpv4 are both
 /// the node's value.
 /// </summary>
 internal static DeviceProfile Profile(){
  var p=new XrayPoolSettings{version=1,dns=new[]{"1.1.1.1","1.0.0.1"},mtu=1280,
   endpoints=XrayPoolPolicy.Nodes.Select(n=>new XrayPoolEndpoint{nodeId=n.Key,server=n.Value,expectedIpv4=n.Value,
     port=24443,protocol="vless",transport="tcp",security="reality",serverName="www.apple.com",
     publicKey="BwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwc",shortId="a1b2c3d4e5f60708",flow="xtls-rprx-vision",id="22222222-2222-4222-8222-222222222222"}).ToArray()};
  return new DeviceProfile{ServerUrl="https://vpn-server.example",DeviceId="device-public",AccessToken=new string('a',64),
   ExpiresAt=DateTime.UtcNow.AddDays(1).ToString("o"),Tunnel=new TunnelSettings{endpoint="203.0.113.10:51820",
    serverPublicKey=Convert.ToBase64String(Enumerable.Repeat((byte)7,32).ToArray()),
    addresses=new[]{"10.73.0.2/32"},dns=p.dns,allowedIps=new[]{"0.0.0.0/0","::/0"},mtu=1280},XrayPool=p,
   Xray=new XraySettings{protocol="vless",transport="ws",server="203.0.113.10",port=443,serverName="vpn-server.example",
    path="/quaratra-xray-v1",id="11111111-1111-4111-8111-111111111111",dns=p.dns,mtu=1280}};
 }
 /// <summary>
 /// True only for InvalidOperationException. Any other exception type escapes and aborts Run, so a
 /// validator that throws the wrong type is not counted as a rejection.
 /// </summary>
 static bool Reject(Action action){
  try{action();return false;}catch(InvalidOperationException){return true;}
 }
 internal static async Task<int> Run(){
  // ValidateProfile throws on failure, so reaching the next statement counts as one pass without
  // going through check.
  int count=0;Action<bool,string> check=(ok,name)=>{if(!ok)throw new Exception("Pool: "+name);count++;};
  var profile=Profile();XrayTunnel.ValidateProfile(profile);count++;
  var serializer=new JavaScriptSerializer();
  // With no xrayPool key, HasXrayPool stays false and RefreshedPool must hand back the very same
  // cached pool instance.
  var absent=serializer.Deserialize<ActivationResponse>("{\"deviceId\":\"device-public\"}");
  check(!absent.HasXrayPool&&ReferenceEquals(Api.RefreshedPool(profile,absent),profile.XrayPool),
   "absent optional pool preserves verified cache");
  // A key that is present but null sets HasXrayPool, and RefreshedPool must then throw instead of
  // clearing or keeping the cache.
  var explicitNull=serializer.Deserialize<ActivationResponse>("{\"deviceId\":\"device-public\",\"xrayPool\":null}");
  check(explicitNull.HasXrayPool&&Reject(()=>Api.RefreshedPool(profile,explicitNull)),
   "explicit null pool is rejected rather than downgraded");
  var refreshed=Profile().XrayPool;
  // Keeping only the first endpoint shows that a smaller but valid pool snapshot is still accepted
  // as a refresh.
  refreshed.endpoints=refreshed.endpoints.Take(1).ToArray();
  check(Api.RefreshedPool(profile,new ActivationResponse{xrayPool=refreshed})==refreshed,
   "explicit valid readiness snapshot can update cache");
  // Both locals are captured by the lambdas given to PoolAccessLease, so assigning them later
  // changes what the lease reads.
  DateTime leaseTime=new DateTime(2030,1,1,0,0,0,DateTimeKind.Utc);double leaseElapsed=0;
  var leaseProfile=Profile();leaseProfile.ExpiresAt=leaseTime.AddSeconds(10).ToString("o");
  var lease=new PoolAccessLease(leaseProfile,()=>leaseTime,()=>leaseElapsed);
  // Wall time goes back an hour but 11 elapsed seconds pass the 10-second expiry, so the lease
  // must judge by the elapsed counter.
  leaseTime=leaseTime.AddHours(-1);leaseElapsed=11;
  check(!lease.Current,"moving clock backwards cannot extend running cached access");
  // The new expiry is 60 seconds after the start; 11 elapsed seconds is below that, so Current
  // turns true after Refresh.
  leaseProfile.ExpiresAt=new DateTime(2030,1,1,0,1,0,DateTimeKind.Utc).ToString("o");
  lease.Refresh(leaseProfile);
  check(lease.Current,"authenticated refresh may extend monotonic lease expiry");
  check(!XrayPoolPolicy.TransientAccessFailure(new IOException("profile save failed")),"storage IO cannot enable offline grace");
  check(!XrayPoolPolicy.TransientAccessFailure(new HttpRequestException("TLS failed",new System.Security.Authentication.AuthenticationException())),
   "TLS authentication failures cannot enable offline grace");
  check(!XrayPoolPolicy.TransientAccessFailure(new HttpRequestException("TLS failed",new WebException("bad cert",WebExceptionStatus.TrustFailure))),
   "certificate trust failures cannot enable offline grace");
  // The refresh awaits this source, so the test controls when the server response arrives relative
  // to the session change.
  var delayed=new TaskCompletionSource<ActivationResponse>();
  var session=(object)profile;var gate=new object();
  int writes=0;var expectedPool=profile.XrayPool;
  Action<DeviceProfile> write=p=>{writes++;};
  // Stands in for a caller's session guard: under gate, the action runs only while session still
  // refers to the original profile.
  Func<Action,bool> apply=a=>{lock(gate){if(!ReferenceEquals(session,profile))return false;a();return true;}};
  Func<Task<bool>> refresh=async()=>{var value=await delayed.Task;
   return Api.ApplyRefresh(profile,value,write,apply);};
  // The refresh blocks on delayed, and the session is replaced before the result is set.
  // ApplyRefresh therefore sees apply return false and must skip both the write and the pool
  // update.
  var pending=Task.Run(refresh);lock(gate)session=new object();
  delayed.SetResult(new ActivationResponse{deviceId=profile.DeviceId,platform="windows",tunnel=profile.Tunnel,
   xray=profile.Xray,xrayPool=refreshed,expiresAt=profile.ExpiresAt});
  check(!await pending&&writes==0&&ReferenceEquals(profile.XrayPool,expectedPool),
   "late refresh cannot restore or overwrite a disconnected identity");
  // Here apply is null and the response omits xrayPool; the call must succeed with exactly one
  // write and keep the cached pool object.
  check(Api.ApplyRefresh(profile,new ActivationResponse{deviceId=profile.DeviceId,platform="windows",
    tunnel=profile.Tunnel,xray=profile.Xray,expiresAt=profile.ExpiresAt},p=>{writes++;},null),
   "current authorized refresh applies");
  check(writes==1&&ReferenceEquals(profile.XrayPool,expectedPool),"authorized refresh preserves omitted pool cache");
  // Each mutation goes into a fresh profile and must make validation throw. The cases include
  // reusing the single-server id, a duplicated endpoint, changed DNS and an MTU of 9000.
  foreach(var mutate in new Action<XrayPoolSettings>[]{p=>p.version=2,p=>p.endpoints=new XrayPoolEndpoint[0],p=>p.endpoints[0].server="127.0.0.1",
      p=>p.endpoints[0].expectedIpv4="1.2.3.4",p=>p.endpoints[0].port=443,p=>p.endpoints[0].nodeId="untrusted",
      p=>p.endpoints[0].publicKey=new string('A',43),p=>p.endpoints[0].shortId="a1b2\n",
      p=>p.endpoints[0].id=profile.Xray.id,p=>p.endpoints[0].security="none",
      p=>p.endpoints[0].transport="ws",p=>p.endpoints[0].serverName="attacker.test",p=>p.endpoints[0].flow="",
      p=>p.endpoints[1]=p.endpoints[0],p=>p.dns=new[]{"192.168.1.1"},p=>p.mtu=9000}){
   var broken=Profile();mutate(broken.XrayPool);check(Reject(()=>XrayTunnel.ValidateProfile(broken)),"malformed pool cannot downgrade to legacy");
  }
  check(XrayPoolPolicy.ExpectedIps(profile).Length==5,"all five egress identities accepted");
  check(TransportProbe.CheckedResult(new InternetProbeResult{Success=true,PublicIpv4="203.0.113.11"},
   XrayPoolPolicy.ExpectedIps(profile)).Success,"alternate pool egress verified");
  check(!TransportProbe.CheckedResult(new InternetProbeResult{Success=true,PublicIpv4="8.8.8.8"},
   XrayPoolPolicy.ExpectedIps(profile)).Success,"non-pool egress rejected");
  // The profile expires one day from now, so access is current now and not two days later.
  check(XrayPoolPolicy.AccessCurrent(profile,DateTime.UtcNow)&&!XrayPoolPolicy.AccessCurrent(profile,DateTime.UtcNow.AddDays(2)),
   "cached access has a finite local expiry");
  check(!XrayPoolPolicy.TransientAccessFailure(new AccessRevokedException())&&
   !XrayPoolPolicy.TransientAccessFailure(new InvalidOperationException())&&
   XrayPoolPolicy.TransientAccessFailure(new AccessUnavailableException()),
   "revocation and invalid metadata never become offline grace");
  // vpn is built with FilterAds at its default. The flag is set for the second build and reset
  // afterwards so the later configs use the default again.
  var vpn=XrayTunnel.BuildConfig(profile,"Quaratra-Xray-1234abcd","Wi-Fi",null);
  profile.FilterAds=true;
  var filteredVpn=XrayTunnel.BuildConfig(profile,"Quaratra-Xray-1234abcd","Wi-Fi",null);
  check(filteredVpn.Contains("94.140.14.14")&&filteredVpn.Contains("94.140.15.15")&&
   VpnDnsPolicy.Effective(profile).SequenceEqual(new[]{"94.140.14.14","94.140.15.15"}),
   "pool and route diagnostics use same fixed filtered DNS");
  profile.FilterAds=false;
  var js=new JavaScriptSerializer();
  // vpnDoc is parsed once here and then reused by RuntimeFailover, which overwrites its inbounds,
  // outbounds, observatory and routing.
  var vpnDoc=(Dictionary<string,object>) js.DeserializeObject(vpn);
  var vpnOutbounds=((IEnumerable)vpnDoc["outbounds"]).Cast<Dictionary<string,object>>().ToArray();
  // The blackhole must be the first outbound, ahead of the five vless pool outbounds.
  check(vpnOutbounds.Count(o=>(string)o["protocol"] == "vless")==5&&
   (string)vpnOutbounds[0]["protocol"]=="blackhole","five transports with default deny");
  var vpnRouting=(Dictionary<string,object>)vpnDoc["routing"];
  var vpnBalancer=((IEnumerable)vpnRouting["balancers"]).Cast<Dictionary<string,object>>().Single();
  // The balancer falls back to the blackhole tag, so traffic is dropped rather than sent elsewhere
  // when no node is usable.
  check((string)vpnBalancer["fallbackTag"]=="quaratra-pool-block"&&((Dictionary<string,object>)vpnBalancer["strategy"])["type"].Equals("leastPing"),
   "all-unavailable fallback is blocked");
  var vpnRules=((IEnumerable)vpnRouting["rules"]).Cast<Dictionary<string,object>>().ToArray();
  // Nine routing rules, with the balancer rule last, and two freedom outbounds for the direct
  // paths.
  check(vpnRules.Length==9&&(string)vpnRules.Last()["balancerTag"]=="quaratra-auto"&&
   vpnOutbounds.Count(o=>(string)o["protocol"]=="freedom")==2,
   "explicit RU/control paths preserve the final VPN balancer");
  var http=XrayPoolPolicy.BuildHttpConfig(profile,19875,new string('c',64),true);
  check(!http.Contains("freedom")&&!http.Contains("quaratra-control")&&http.Contains("domain:googlevideo.com")&&!http.Contains("domain:google.com"),
   "YouTube relay keeps allowlist and no direct fallback");
  // The token is 64 repeated characters, so a plain substring search is enough to detect leakage.
  check(!http.Contains(profile.AccessToken)&&!vpn.Contains(profile.AccessToken),"account token absent from VPN payload configuration");
  var probe=TransportProbe.BuildConfig(profile,19876,new string('b',64),null);
  check(probe.Contains("full:api.ipify.org")&&!probe.Contains("freedom")&&probe.Contains("leastPing"),"preflight uses the same pool with destination restrictions");
  await ValidateCore(vpn,check);await ValidateCore(filteredVpn,check);await ValidateCore(http,check);
  await RuntimeFailover(vpnDoc,check);return count;
 }
 /// <summary>
 /// Checks the binary's hash, starts the core in config-test mode, writes the config to stdin and
 /// requires exit code 0 within 10 seconds.
 /// </summary>
 async static Task ValidateCore(string config,Action<bool,string> check){
  check(XrayTunnel.ValidFile(XrayTunnel.BinaryPath,
   XrayTunnel.BinarySha256),"pinned core integrity");
  using(var process=new Process{StartInfo=TransportProbe.StartInfo(true)}){
  process.Start();
  // Both output streams are read before stdin is written, so full pipe buffers cannot stall the
  // child while the test waits.
  var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();
  await process.StandardInput.WriteAsync(config);process.StandardInput.Close();
  // WaitForExit blocks the thread, so it runs on the thread pool; on timeout the process is killed
  // and the test fails.
  bool exited=await Task.Run(()=>process.WaitForExit(10000));
  if(!exited){process.Kill();throw new Exception("Pool config-test timed out");}
  await output;await error;
  check(process.ExitCode==0,"real pinned core accepts generated pool config");
  }
 }
 /// <summary>
 /// Loopback HTTP proxy on an ephemeral port that answers only a CONNECT to pool-check.invalid:80.
 /// After the tunnel opens, GET /health gets a 204 after the configured delay, and any other GET
 /// gets 200 with the proxy's name as body. While Enabled is false, connections close without a
 /// reply, which models a dead node.
 /// </summary>
 sealed class FakeProxy:IDisposable {
  readonly TcpListener listener;readonly CancellationTokenSource stop=new CancellationTokenSource();
  readonly string name;readonly int delay;
  readonly HashSet<TcpClient> clients=new HashSet<TcpClient>();
  internal volatile bool Enabled=true;
  internal int Port{get;private set;}
  internal FakeProxy(string name,int delay){this.name=name;this.delay=delay;
   listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
   Port=((IPEndPoint)listener.LocalEndpoint).Port;Observe(Accept());}
  async Task Accept(){while(!stop.IsCancellationRequested){
   TcpClient client;
   try{client=await listener.AcceptTcpClientAsync();}catch{return;}
   lock(clients)clients.Add(client);Observe(Serve(client));}}
  async Task Serve(TcpClient client){
   var closeClient=new Action(client.Close);
   // The session is linked to stop and capped at 5 seconds. The registration closes the client on
   // cancel, which unblocks pending reads.
   var session=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
   var registration=session.Token.Register(closeClient);
   try{session.CancelAfter(5000);
    if(!Enabled)return;
    var stream=client.GetStream();
    var request=await YouTubeProxy.ReadHeader(stream,session.Token);
    if(!request.StartsWith("CONNECT pool-check.invalid:80 ",StringComparison.Ordinal))return;
    var ok=Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
    await stream.WriteAsync(ok,0,ok.Length,session.Token);
    var get=await YouTubeProxy.ReadHeader(stream,session.Token);
    if(!Enabled)return;
    bool health=get.StartsWith("GET /health ",StringComparison.Ordinal);
    if(health)await Task.Delay(delay,session.Token);
    var body=health?"":name;
    var payload=Encoding.ASCII.GetBytes("HTTP/1.1 "+(health?"204 No Content":"200 OK")+
     "\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\n\r\n"+body);
    await stream.WriteAsync(payload,0,payload.Length,session.Token);
   }catch{}finally{client.Close();lock(clients)clients.Remove(client);
    registration.Dispose();session.Dispose();}}
  /// <summary>
  /// Reading Exception marks a faulted fire-and-forget task as observed, so its error is not raised
  /// as an unobserved task exception.
  /// </summary>
  static void Observe(Task task){task.ContinueWith(t=>{var error=t.Exception;},
   TaskContinuationOptions.OnlyOnFaulted);}
  /// <summary>
  /// Stopping the listener makes the pending accept throw, which ends Accept; any clients still
  /// tracked are then closed.
  /// </summary>
  public void Dispose(){stop.Cancel();listener.Stop();
   lock(clients){foreach(var client in clients){
    client.Close();}clients.Clear();}}
 }
 /// <summary>
 /// Polls every 250 ms for up to 14 seconds until the proxied payload equals the expected node
 /// name.
 /// </summary>
 async static Task<bool> WaitForNode(int port,string password,string expected){
  var watch=Stopwatch.StartNew();
  while(watch.Elapsed<TimeSpan.FromSeconds(14)){
   if(await Query(port,password)==expected)return true;
   await Task.Delay(250);
  }
  return false;
 }
 /// <summary>
 /// Sends one GET through the core's authenticated HTTP inbound with a 2-second timeout. Any
 /// failure returns null, so null means no node answered. ConnectionClose asks for a fresh
 /// connection on each query.
 /// </summary>
 async static Task<string> Query(int port,string password){
  try{using(var handler=new HttpClientHandler()){
   handler.Proxy=new WebProxy("http://127.0.0.1:"+port){
    Credentials=new NetworkCredential("test",password)};
   handler.UseProxy=true;handler.AllowAutoRedirect=false;handler.UseCookies=false;
   using(var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(2)}){
   client.DefaultRequestHeaders.ConnectionClose=true;
   return await client.GetStringAsync("http://pool-check.invalid/payload");}}}catch{return null;}
 }
 /// <summary>
 /// Node delays of 5 and 170 ms make the leastPing balancer prefer node-a while both are healthy.
 /// </summary>
 async static Task RuntimeFailover(System.Collections.Generic.Dictionary<string,object> config,Action<bool,string> check){
  using(var nodeA=new FakeProxy("node-a",5))
   using(var nodeB=new FakeProxy("node-b",170)) using(var job=new KillOnCloseJob())
   using(var process=new Process{StartInfo=TransportProbe.StartInfo(false)}){
    var listener=new TcpListener(IPAddress.Loopback,0);
    // Binding port 0 and stopping the listener yields a currently free port for the core's
    // inbound.
    listener.Start();int entry=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();
    // Two GUIDs without dashes give a 64-character hex password for the inbound account.
    var user=Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N");
    config["inbounds"]=new[]{new{tag="test-in",listen="127.0.0.1",port=entry,protocol="http",
     settings=new{accounts=new[]{new{user="test",pass=user}}}}};
    config["outbounds"]=new object[]{
     new{tag="quaratra-pool-block",protocol="blackhole",settings=new{}},
     new{tag="quaratra-node-a",protocol="http",settings=new{servers=new[]{new{address="127.0.0.1",port=nodeA.Port}}}},
     new{tag="quaratra-node-b",protocol="http",settings=new{servers=new[]{new{address="127.0.0.1",port=nodeB.Port}}}}};
    // Probes every outbound whose tag starts with quaratra-node- once a second through the /health
    // path that FakeProxy delays.
    config["observatory"]=new{subjectSelector=new[]{"quaratra-node-"},probeURL="http://pool-check.invalid/health",probeInterval="1s",enableConcurrency=true};
    config["routing"]=new{balancers=XrayPoolPolicy.Balancers(),rules=new[]{new{
     type="field",inboundTag=new[]{"test-in"},balancerTag="quaratra-auto"}}};
    process.Start();job.Assign(process);
    var stdout=process.StandardOutput.ReadToEndAsync();var stderr=process.StandardError.ReadToEndAsync();
    try{
    await process.StandardInput.WriteAsync(new JavaScriptSerializer().Serialize(config));process.StandardInput.Close();
    int id=process.Id;
    check(await WaitForNode(entry,user,"node-a"),"core selects healthy first node");
    nodeA.Enabled=false;
    check(await WaitForNode(entry,user,"node-b"),"same core automatically uses second node after first fails");
    // Waiting 1.5 seconds gives the one-second observatory time to mark node-b down before
    // checking for the blocked fallback.
    nodeB.Enabled=false;await Task.Delay(1500);
    check(await Query(entry,user)==null,"all nodes down cannot return direct traffic");
    nodeB.Enabled=true;
    check(await WaitForNode(entry,user,"node-b"),"same core recovers when a node returns");
    // The same process id shows that failover happened inside one running core.
    check(!process.HasExited&&process.Id==id,"failover preserves runtime and local listener");
    }finally{
    job.Dispose();
    // Cleanup errors are swallowed so they cannot hide a failure raised inside the try block.
    try{if(!process.HasExited)process.Kill();process.WaitForExit(2000);Task.WaitAll(new Task[]{stdout,stderr},2000);}
    catch{}
    }
   }
 }
}}
