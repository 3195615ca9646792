/*
 * Runs a one-off internet check through the VPN core and turns each outcome into an
 * InternetProbeResult. It validates the profile and the core binary, then reserves a free loopback
 * port. It starts the core under a kill-on-close job and writes it a config through stdin that
 * exposes an authenticated local HTTP proxy on that port. Once the port accepts connections, the
 * caller's probe runs through the proxy, and the reported public IPv4 is checked against the
 * expected egress addresses. Every wait goes through Bounded under one 20-second budget, and the
 * core is always killed in the finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace Quaratra {
    public static class TransportProbe {
        /// <summary>
        /// Used as the inbound tag, the routing rule's inboundTag and the proxy account name, so
        /// these three stay equal.
        /// </summary>
        internal const string ProxyUser = "quaratra-probe";
        /// <summary>
        /// Budget for a whole Check call, covering startup, both probe attempts and the 1.5-second
        /// retry pause.
        /// </summary>
        const int TotalMilliseconds = 20000;
        /// <summary>
        /// Startup limit inside WaitUntilReady; the total budget can still cut it shorter.
        /// </summary>
        const int StartupMilliseconds = 5000;
        [DllImport("kernel32.dll", EntryPoint="SetHandleInformation", SetLastError=true)][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetHandleInformation(IntPtr handle,uint mask,uint flags);
        /// <summary>
        /// Even without a caller token the 20-second total limit applies.
        /// </summary>
        public static Task<InternetProbeResult> Check(DeviceProfile profile,Func<IWebProxy,CancellationToken,Task<InternetProbeResult>> probe
        ) { return Check(profile,probe,CancellationToken.None); }
        /// <summary>
        /// Most problems come back as a Failure result. It throws only for a null probe, an invalid
        /// profile, a bad binary, or a cancelled caller token.
        /// </summary>
        public static async Task<InternetProbeResult> Check(DeviceProfile profile,Func<IWebProxy,CancellationToken,Task<InternetProbeResult>> probe,CancellationToken cancellation,string sourceIpv4=null
        ) {
            cancellation.ThrowIfCancellationRequested();
            if(probe==null) throw new ArgumentNullException("probe");
            XrayTunnel.ValidateProfile(profile);
            if(!XrayTunnel.ValidFile(XrayTunnel.BinaryPath,XrayTunnel.BinarySha256)) throw new InvalidOperationException(
            "Компонент полного VPN отсутствует или повреждён. Переустановите Поток.");
            // The linked token fires on caller cancellation or the total timeout; the catch blocks
            // tell the two apart by checking the caller's token.
            TcpListener listener=null;Process process=null;KillOnCloseJob jobObject=null;using(var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation)) try {
                linked.CancelAfter(TotalMilliseconds);
                linked.Token.ThrowIfCancellationRequested();
                // Port 0 lets the OS choose a free port, which stays held here until the core has
                // been started and assigned to the job.
                listener=new TcpListener(IPAddress.Loopback,0);
                listener.ExclusiveAddressUse=true;
                listener.Start();
                // Clearing HANDLE_FLAG_INFLAG_INHERIT (mask 1, flags 0) keeps the listening socket
                // from being inherited by the VPN core started below, so only this process holds
                // the reserved port until it is released. Mono on Unix passes a child only its
                // standard streams, so there the socket is never inherited.
                if(Environment.OSVersion.Platform!=PlatformID.Unix && !SetHandleInformation(listener.Server.Handle,1,0)) throw new InvalidOperationException("Не удалось подготовить локальную проверку.");
                var port=((IPEndPoint)listener.LocalEndpoint).Port;
                var password=NewPassword();
                var config=BuildConfig(profile,port,password,sourceIpv4);
                // Created before the process starts so the core can be assigned as soon as it
                // exists.
                jobObject=new KillOnCloseJob();
                process=new Process{StartInfo=StartInfo(false)};
                linked.Token.ThrowIfCancellationRequested();
                process.Start();
                // Both output pipes are read and discarded so the core cannot stall writing to
                // them; Observe absorbs read faults.
                Observe(Drain(process.StandardOutput));Observe(Drain(process.StandardError));
                jobObject.Assign(process);
                // Releasing the port lets the core bind it; clearing the field stops the finally
                // block from stopping it twice.
                listener.Stop();listener=null;
                // The config goes in through stdin to match the "-c stdin:" argument, and closing
                // stdin ends the input.
                await Bounded(process.StandardInput.WriteAsync(config),linked.Token).ConfigureAwait(false);
                process.StandardInput.Close();
                // Reports "timeout" if the core is still running but never opened the port, and
                // "process" if it exited.
                if(!await WaitUntilReady(process,port,linked.Token).ConfigureAwait(false)) return Failure(Running(process)?"timeout":"process"
                );
                var proxy=CreateProxy(port,password);
                InternetProbeResult last=null;
                // Makes at most two attempts. Only a first-attempt "network" or "response" failure
                // waits 1.5 seconds and retries; the second result is returned whatever it is.
                for(var attempt=0;attempt<2;attempt++) {
                    last=await Bounded(probe(proxy,linked.Token),linked.Token).ConfigureAwait(false);
                    // If the core has exited, the result is "process" regardless of what the probe
                    // returned.
                    if(!Running(process)) return Failure("process");
                    last=CheckedResult(last,XrayPoolPolicy.ExpectedIps(profile));
                    if(attempt==0 && !last.Success && (last.Failure=="network" || last.Failure=="response")) {
                        await Task.Delay(1500,linked.Token).ConfigureAwait(false);
                        continue;
                    }
                    return last;
                }
                return Failure("unknown");
            } catch(OperationCanceledException) {
                // Caller cancellation propagates; otherwise the total timeout fired and is
                // reported as "timeout".
                cancellation.ThrowIfCancellationRequested();return Failure("timeout");
            } catch(TimeoutException) {
                return Failure("timeout");
            } catch {
                // Any other exception, including process start or config errors, becomes
                // "process".
                return Failure("process");
            } finally {
                // Cancelling ends the pending delay tasks left by Bounded.
                try {
                    linked.Cancel();} catch {}
                if(listener!=null) listener.Stop();
                if(jobObject!=null) jobObject.Dispose();
                // Kills the core if it is still running and waits up to one second; errors are
                // ignored, but the Process is always disposed.
                if(process!=null){try{if(Running(process)) process.Kill();process.WaitForExit(1000);}catch{}process.Dispose();}
            }
        }
        internal static InternetProbeResult CheckedResult(InternetProbeResult result) { return CheckedResult(result,
        new[]{"203.0.113.10"}); }
        /// <summary>
        /// A success counts only if PublicIpv4 is in expectedIps, and the new result carries just
        /// Success and PublicIpv4. On failure the reason is result.Failure, else "dns" when
        /// DnsFailed, else "unknown", passed through SelectFailure; DnsFailed is set only when the
        /// chosen reason is "dns".
        /// </summary>
        internal static InternetProbeResult CheckedResult(InternetProbeResult result,string[] expectedIps) {
            if(result!=null && result.Success) return !expectedIps.Contains(result.PublicIpv4)?Failure("wrong-egress"
            ):new InternetProbeResult{Success=true,PublicIpv4=result.PublicIpv4};
            var failure=VpnDiagnostics.SelectFailure(new[]{result!=null?result.Failure??(result.DnsFailed?"dns"
            :"unknown"):"unknown"});
            return new InternetProbeResult{Failure=failure,DnsFailed=failure=="dns"};
        }
        static InternetProbeResult Failure(string reason) { return new InternetProbeResult{Failure=reason};
        }
        internal static string BuildConfig(DeviceProfile profile,int port,string password,string sourceIpv4=null) {
            // The port must lie in 1024–65535 and the password must be 64 lowercase hex
            // characters, the form NewPassword produces.
            if(port<1024 || port>65535 || !Regex.IsMatch(password??"","^[a-f0-9]{64}$")) throw new ArgumentException("Некорректные настройки локальной проверки."
            );
            var serializer=new JavaScriptSerializer();
            // Pool profiles take their whole config from XrayPoolPolicy.
            if(profile.XrayPool!=null || profile.UseHttpsPool) return OutboundSourceBinding.Apply(XrayPoolPolicy.BuildHttpConfig(profile,port,password,false),sourceIpv4);
            var tunnel=(System.Collections.Generic.IDictionary<string,object>)serializer.DeserializeObject(XrayTunnel.BuildConfig(profile,
            "Quaratra-Xray-00000000","auto",null));
            // Single throws unless exactly one outbound in the tunnel config is tagged
            // quaratra-vless.
            var vpn=((System.Collections.IEnumerable)tunnel["outbounds"]).Cast<System.Collections.Generic.IDictionary<string,object>
            >().Single(value => (string)value["tag"]=="quaratra-vless");
            return OutboundSourceBinding.Apply(serializer.Serialize(new{log=new{access="none",error="none",loglevel="none"},inbounds=new[]{new{
            tag=ProxyUser,listen="127.0.0.1",port=port,protocol="http",settings=new{allowTransparent=false,accounts=new[]{new{user=ProxyUser,pass=password}}}
            }},outbounds=new object[]{new{tag="quaratra-probe-block",protocol="blackhole",settings=new{}},vpn},routing=new{domainStrategy="AsIs",rules=new object[]{new{type="field",inboundTag=new[]{ProxyUser},
            domain=new[]{"full:api.ipify.org","full:ipv4.icanhazip.com"},port="443",network="tcp",outboundTag="quaratra-vless"},new{type="field",inboundTag=new[]{ProxyUser},outboundTag="quaratra-probe-block"}}}}
            ),sourceIpv4);
        }
        /// <summary>
        /// The credentials match the inbound account in BuildConfig, and local addresses are not
        /// bypassed.
        /// </summary>
        internal static WebProxy CreateProxy(int port,string password) { return new WebProxy(new Uri("http://127.0.0.1:"
        +port),false){UseDefaultCredentials=false,Credentials=new NetworkCredential(ProxyUser,password)}; }
        internal static ProcessStartInfo StartInfo(bool validateOnly) { var start=DeviceKeys.StartInfo();
        // validateOnly adds "-test"; both modes read the JSON config from stdin.
        start.Arguments="run "+(validateOnly?"-test ":"")+"-format json -c stdin:";return start; }
        /// <summary>
        /// 32 random bytes become 64 lowercase hex characters, and the byte array is zeroed
        /// afterwards.
        /// </summary>
        static string NewPassword() {
            var bytes=new byte[32];
            using(var random=RandomNumberGenerator.Create()) random.GetBytes(bytes);
            try {
                return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();
            } finally {
                Array.Clear(bytes,0,bytes.Length);
            }
        }
        /// <summary>
        /// Returns false for null, or when HasExited throws, for example on a process that was
        /// never started.
        /// </summary>
        static bool Running(Process process) { try {
        return process!=null && !process.HasExited; } catch {return false;} }
        /// <summary>
        /// Polls the port every 100 ms and returns true on the first successful connect if the core
        /// is still running. It returns false on process exit or after the 5-second startup limit;
        /// only cancellation of stop is rethrown.
        /// </summary>
        static async Task<bool> WaitUntilReady(Process process,int port,CancellationToken stop) {
            using(var startup=CancellationTokenSource.CreateLinkedTokenSource(stop)) {
                startup.CancelAfter(StartupMilliseconds);
                try {
                    while(Running(process)) {
                        startup.Token.ThrowIfCancellationRequested();
                        using(var client=new TcpClient(AddressFamily.InterNetwork)) try {
                            await Bounded(client.ConnectAsync(IPAddress.Loopback,port),startup.Token).ConfigureAwait(false);
                            return Running(process);
                        } catch(SocketException) {
                        }
                        await Task.Delay(100,startup.Token).ConfigureAwait(false);
                    }
                } catch(OperationCanceledException) {
                    stop.ThrowIfCancellationRequested();
                }
                return false;
            }
        }
        /// <summary>
        /// Waits for the operation or for stop, whichever comes first, without cancelling the
        /// operation itself. When stop wins, the abandoned task is observed so its fault is not
        /// left unobserved.
        /// </summary>
        internal static async Task Bounded(Task operation,CancellationToken stop) {
            if(operation==null) throw new InvalidOperationException("Проверка не запущена.");
            using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(stop)) {
                var delay=Task.Delay(-1,timeout.Token);var first=await Task.WhenAny(operation,delay).ConfigureAwait(false);
                if(first!=operation) {
                    Observe(operation);stop.ThrowIfCancellationRequested();throw new TimeoutException();
                }
                // A cancellation that arrives just as the operation finishes still takes
                // precedence.
                stop.ThrowIfCancellationRequested();
                // Ends the infinite delay so it does not linger once the operation has finished.
                timeout.Cancel();
                // Awaiting here rethrows the operation's own exception.
                await operation.ConfigureAwait(false);
            }
        }
        internal static async Task<T> Bounded<T>(Task<T> operation,CancellationToken stop) {
            await Bounded((Task)operation,stop).ConfigureAwait(false);
            // The operation has already completed, so this await only returns its result.
            return await operation.ConfigureAwait(false); }
        /// <summary>
        /// Reading Exception marks a faulted task as observed; the continuation runs only for
        /// faulted tasks.
        /// </summary>
        static void Observe(Task operation) { operation.ContinueWith(done=>{var exception=done.Exception;},CancellationToken.None,
        TaskContinuationOptions.ExecuteSynchronously|TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled,
        TaskScheduler.Default); }
        /// <summary>
        /// Reads until end of stream and discards the data; read errors end the loop silently, and
        /// the buffer is cleared.
        /// </summary>
        static async Task Drain(StreamReader reader) {
            var buffer=new char[1024];
            try {
                while(await reader.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false)>0)
                    ;
            } catch {
            } finally {
                Array.Clear(buffer,0,buffer.Length);
            }
        }
    }
}
