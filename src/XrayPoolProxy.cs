/*
 * Launches a local proxy child process on a loopback port with a random password, and stops it
 * again. Start checks the profile and binary, reserves a free port, starts the child with both
 * output streams drained and attaches it to a job. It then writes a config to the child's standard
 * input and polls the port until a connection succeeds, the child exits or ten seconds pass. Any
 * failure disposes the partly built instance. BuildConfig chooses between the HTTP pool config and
 * a routing config whose first rule lists the YouTubePolicy domains.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra
{
    internal sealed class XrayPoolProxy : IDisposable
    {
        private Process process;
        private KillOnCloseJob job;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);

        public int Port { get; private set; }
        public string Password { get; private set; }
        /// <summary>
        /// Any exception from HasExited is reported as not running rather than thrown.
        /// </summary>
        public bool Running
        {
            get
            {
                try { return process != null && !process.HasExited; }
                catch { return false; }
            }
        }

        public static async Task<XrayPoolProxy> Start(DeviceProfile profile)
        {
            XrayTunnel.ValidateProfile(profile);
            if (!XrayTunnel.ValidFile(XrayTunnel.BinaryPath, XrayTunnel.BinarySha256)) throw new InvalidOperationException("Компонент подключения повреждён. Переустановите Поток.");

            XrayPoolProxy proxy = new XrayPoolProxy();
            TcpListener reservation = null;
            // One ten-second token covers the config write, every connect attempt and every delay
            // together, not each step on its own.
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                try
                {
                    // Port 0 lets the OS pick a free port, and the listener holds it while the
                    // child starts.
                    reservation = new TcpListener(IPAddress.Loopback, 0);
                    reservation.ExclusiveAddressUse = true;
                    reservation.Start();
                    // Clears the inherit flag (mask 1, flags 0) on the reserved socket so the
                    // child process does not inherit the open listener and hold the port (Mono on
                    // Unix passes a child only its standard streams).
                    if (Environment.OSVersion.Platform != PlatformID.Unix && !SetHandleInformation(reservation.Server.Handle, 1u, 0u)) throw new InvalidOperationException("Не удалось подготовить локальное подключение.");
                    proxy.Port = ((IPEndPoint)reservation.LocalEndpoint).Port;
                    byte[] secret = new byte[32];
                    using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(secret);
                    // BitConverter gives dash-separated pairs, so 32 bytes become 64 lowercase hex
                    // characters once the dashes are removed.
                    try { proxy.Password = BitConverter.ToString(secret).Replace("-", "").ToLowerInvariant(); }
                    finally { Array.Clear(secret, 0, secret.Length); }
                    proxy.job = new KillOnCloseJob();
                    proxy.process = new Process { StartInfo = TransportProbe.StartInfo(false) };
                    proxy.process.Start();
                    // Both streams are read to the end so the child never blocks on a full pipe.
                    Observe(Drain(proxy.process.StandardOutput));
                    Observe(Drain(proxy.process.StandardError));
                    proxy.job.Assign(proxy.process);
                    // The port is freed just before the config naming it is sent, so the child can
                    // bind it.
                    reservation.Stop(); reservation = null;
                    await TransportProbe.Bounded(proxy.process.StandardInput.WriteAsync(BuildConfig(profile, proxy.Port, proxy.Password)), timeout.Token).ConfigureAwait(false);
                    // Closing standard input marks the end of the config for the child.
                    proxy.process.StandardInput.Close();
                    while (proxy.Running)
                    {
                        timeout.Token.ThrowIfCancellationRequested();
                        using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
                        {
                            // A SocketException means nothing is listening yet, so the loop waits
                            // 100 ms and retries until the child exits or the token cancels.
                            try { await TransportProbe.Bounded(client.ConnectAsync(IPAddress.Loopback, proxy.Port), timeout.Token).ConfigureAwait(false); return proxy; }
                            catch (SocketException) { }
                        }
                        await Task.Delay(100, timeout.Token).ConfigureAwait(false);
                    }
                    throw new InvalidOperationException("Компонент подключения остановился.");
                }
                catch { proxy.Dispose(); throw; }
                finally { if (reservation != null) reservation.Stop(); }
            }
        }

        private static void Observe(Task task)
        {
            // Reading Exception marks a faulted task as observed, so it is not reported as an
            // unobserved task exception.
            task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private static async Task Drain(StreamReader reader)
        {
            // Always drain the child's streams, but never retain or log their content.
            char[] buffer = new char[1024];
            // ReadAsync returns 0 at end of stream, which ends the loop once the child closes the
            // stream.
            try { while (await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false) != 0) { } }
            catch { }
            finally { Array.Clear(buffer, 0, buffer.Length); }
        }

        public void Dispose()
        {
            // Fields are set to null after release, so calling Dispose again does nothing more; a
            // failed kill or wait is ignored.
            if (job != null) { job.Dispose(); job = null; }
            if (process != null)
            {
                try { if (!process.HasExited) { process.Kill(); process.WaitForExit(1000); } } catch { }
                process.Dispose();
                process = null;
            }
            Password = null;
        }

        internal static string BuildConfig(DeviceProfile profile, int port, string password)
        {
            // Otherwise the TransportProbe JSON must contain routing.rules with at least one rule,
            // or the indexing below throws; for example, a domain entry a.b is written as
            // domain:a.b.
            if (profile.XrayPool != null || profile.UseHttpsPool) return XrayPoolPolicy.BuildHttpConfig(profile, port, password, true);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var config = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(TransportProbe.BuildConfig(profile, port, password, null));
            System.Collections.Generic.Dictionary<string, object>[] rules = ((System.Collections.IEnumerable)((System.Collections.Generic.Dictionary<string, object>)config["routing"])["rules"]).Cast<System.Collections.Generic.Dictionary<string, object>>().ToArray();
            rules[0]["domain"] = YouTubePolicy.Domains.Select(domain => "domain:" + domain).ToArray();
            return serializer.Serialize(config);
        }
    }
}
