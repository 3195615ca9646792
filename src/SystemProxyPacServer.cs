/*
 * Serves a proxy auto-config file over loopback HTTP and runs a child process that acts as the
 * local proxy it points to. SystemProxyPacServer binds a free loopback port and accepts
 * connections in a background loop, handing each to its own Serve task, with at most 16 served at
 * once. Serve returns the PAC body only for a GET of one random path and a 404 for anything else.
 * SystemProxyTransport reserves a loopback port, starts the child, feeds it a config on standard
 * input, and polls the port until the child accepts connections. Both classes undo their work in
 * Dispose.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra
{
    sealed class SystemProxyPacServer : ISystemProxyPac
    {
        readonly TcpListener listener;
        readonly string path;
        readonly string body;
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Caps concurrent Serve tasks at 16. Accept takes a slot before starting Serve, and Serve
        /// gives it back in its finally block, so the two must stay paired.
        /// </summary>
        readonly SemaphoreSlim slots = new SemaphoreSlim(16, 16);
        /// <summary>
        /// Tracks open connections under a lock so that Dispose can close any that are still being
        /// served.
        /// </summary>
        readonly System.Collections.Generic.HashSet<TcpClient> clients =
            new System.Collections.Generic.HashSet<TcpClient>();
        volatile bool running;
        public string Url { get; private set; }
        public bool Running { get { return running; } }

        internal SystemProxyPacServer(int proxyPort)
        {
            body = SystemProxyPolicy.Pac(proxyPort);
            // The "N" format gives 32 hex digits with no hyphens. A request for any other path
            // gets a 404.
            path = "/" + Guid.NewGuid().ToString("N") + "/proxy.pac";
            // Port 0 lets the OS choose a free port. The chosen port is read back when Url is
            // built.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.ExclusiveAddressUse = true;
            listener.Start(16);
            Url = "http://127.0.0.1:" +
                ((IPEndPoint)listener.LocalEndpoint).Port + path;
            running = true;
            // Accept is not awaited here. It runs for the life of the server and is handed to
            // Observe.
            SystemProxySession.Observe(Accept());
        }

        async Task Accept()
        {
            try {
                // Any exception, such as the one raised when Dispose stops the listener during a
                // pending accept, ends the loop. The finally block then clears running.
                while (!stop.IsCancellationRequested) {
                    var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // Wait(0) never blocks. When all 16 slots are taken, the new connection is
                    // closed at once and gets no response.
                    if (!slots.Wait(0)) { client.Close(); continue; }
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    SystemProxySession.Observe(Serve(client));
                }
            }
            catch { }
            finally { running = false; }
        }

        async Task Serve(TcpClient client)
        {
            try {
                using (var linked = CancellationTokenSource
                    .CreateLinkedTokenSource(stop.Token))
                using (linked.Token.Register(delegate () { client.Close(); })) {
                    linked.CancelAfter(TimeSpan.FromSeconds(5));
                    var stream = client.GetStream();
                    var request = await YouTubeProxy.ReadHeader(stream, linked.Token)
                        .ConfigureAwait(false);
                    // Only the request line is checked and all headers are ignored. For example,
                    // "GET /<32 hex>/proxy.pac HTTP/1.1" matches, while the same path with a query
                    // string or a POST does not.
                    var first = request.Split(new[] { "\r\n" },
                        StringSplitOptions.None)[0];
                    var ok = first == "GET " + path + " HTTP/1.1" ||
                        first == "GET " + path + " HTTP/1.0";
                    // A 404 carries an empty body, so Content-Length is 0 and the second write is
                    // skipped.
                    var payload = Encoding.UTF8.GetBytes(ok ? body : "");
                    var head = Encoding.ASCII.GetBytes(
                        "HTTP/1.1 " + (ok ? "200 OK" : "404 Not Found") +
                        "\r\n" +
                        "Content-Type: application/x-ns-proxy-autoconfig\r\n" +
                        "Cache-Control: no-store\r\n" +
                        "X-Content-Type-Options: nosniff\r\n" +
                        "Connection: close\r\n" +
                        "Content-Length: " + payload.Length + "\r\n\r\n");
                    await stream.WriteAsync(head, 0, head.Length, linked.Token)
                        .ConfigureAwait(false);
                    if (payload.Length > 0) {
                        await stream.WriteAsync(payload, 0, payload.Length,
                            linked.Token).ConfigureAwait(false);
                    }
                }
            } catch { }
            finally {
                // Runs on success, timeout or failure alike, so the slot taken in Accept is always
                // returned.
                client.Close();
                lock (clients) { clients.Remove(client); }
                slots.Release();
            }
        }

        public void Dispose()
        {
            // Cancelling stop first fires the token of each Serve task. Stopping the listener then
            // makes the pending accept throw, which ends the Accept loop.
            running = false;
            stop.Cancel();
            listener.Stop();
            lock (clients)
            {
                foreach (var client in clients.ToArray()) client.Close();
                clients.Clear();
            }
        }
    }

    sealed class SystemProxyTransport : ISystemProxyTransport
    {
        const uint HandleFlagInherit = 1;

        System.Diagnostics.Process process;
        KillOnCloseJob job;

        public int Port { get; private set; }
        public bool Running {
            get {
                // HasExited can throw, for example on a process object that was never started. In
                // that case the transport reports that it is not running.
                try { return process != null && !process.HasExited; }
                catch { return false; }
            }
        }

        internal static async Task<ISystemProxyTransport> Start(DeviceProfile profile,
            CancellationToken token)
        {
            // The profile and the binary's SHA-256 are checked before any port or process is
            // created.
            XrayTunnel.ValidateProfile(profile);
            if (!XrayTunnel.ValidFile(XrayTunnel.BinaryPath,
                    XrayTunnel.BinarySha256))
                throw new InvalidOperationException(
                    "Компонент подключения повреждён. Переустановите Поток.");
            var transport = new SystemProxyTransport();
            System.Net.Sockets.TcpListener listener = null;
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The 8-second limit covers the whole startup: writing the config and polling for
                // the port.
                linked.CancelAfter(TimeSpan.FromSeconds(8));
                // On any failure the transport is disposed, which kills the child, and the
                // exception is rethrown. The finally block releases the listener if it is still
                // held.
                try
                {
                    try
                    {
                        var started = linked.Token;
                        started.ThrowIfCancellationRequested();
                        // The listener only reserves a free port to put into the config. It is
                        // stopped just before the config is written so the child can bind that
                        // port.
                        listener = new TcpListener(IPAddress.Loopback, 0);
                        listener.ExclusiveAddressUse = true;
                        listener.Start();
                        // Clearing the inherit flag keeps this socket handle out of the child
                        // process; otherwise the child could hold the port open after the listener
                        // is stopped here. Mono on Unix passes a child only its standard streams.
                        if (Environment.OSVersion.Platform != PlatformID.Unix && !SetHandleInformation(listener.Server.Handle,
                                HandleFlagInherit, 0))
                            throw new InvalidOperationException(
                                "Не удалось подготовить локальный прокси.");
                        transport.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                        var config = SystemProxyPolicy.BuildConfig(profile, transport.Port);
                        transport.job = new KillOnCloseJob();
                        transport.process = new System.Diagnostics.Process {
                            StartInfo = TransportProbe.StartInfo(false)
                        };
                        transport.process.Start();
                        // Both output pipes are read continuously so the child is not blocked by a
                        // full pipe. The output is discarded.
                        SystemProxySession.Observe(Drain(transport.process.StandardOutput));
                        SystemProxySession.Observe(Drain(transport.process.StandardError));
                        // Assigned right after Start, so any later failure disposes the job
                        // together with the process.
                        transport.job.Assign(transport.process);
                        listener.Stop(); listener = null;
                        await TransportProbe.Bounded(
                                transport.process.StandardInput.WriteAsync(config),
                                linked.Token)
                            .ConfigureAwait(false);
                        // Closing standard input marks the end of the config for the child.
                        transport.process.StandardInput.Close();
                        // Polls every 100 ms. A SocketException means the child is not listening
                        // yet. If the child exits, the loop ends and startup fails.
                        while (transport.Running)
                        {
                            linked.Token.ThrowIfCancellationRequested();
                            using (var client = new TcpClient(
                                System.Net.Sockets.AddressFamily.InterNetwork))
                                try
                                {
                                    await TransportProbe.Bounded(client.ConnectAsync(
                                            IPAddress.Loopback, transport.Port),
                                        linked.Token).ConfigureAwait(false);
                                    return transport;
                                }
                                catch (System.Net.Sockets.SocketException) { }
                            await Task.Delay(100, linked.Token).ConfigureAwait(false);
                        }
                        throw new InvalidOperationException(
                            "Компонент подключения остановился.");
                    }
                    catch { transport.Dispose(); throw; }
                }
                finally { if (listener != null) listener.Stop(); }
            }
        }

        static async Task Drain(System.IO.StreamReader reader)
        {
            var buffer = new char[1024];
            try {
                // ReadAsync returns 0 only at end of stream, which ends the loop. Read errors are
                // swallowed.
                while (await reader.ReadAsync(buffer, 0, buffer.Length)
                    .ConfigureAwait(false) != 0);
            }
            catch { }
            finally { Array.Clear(buffer, 0, buffer.Length); }
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetHandleInformation(IntPtr handle, uint mask,
            uint flags);

        public void Dispose()
        {
            // The job is released first. The process is then killed if still alive, with a wait of
            // up to one second. Both fields are set to null, so a second call does nothing.
            if (job != null) { job.Dispose(); job = null; }
            if (process == null) return;
            try {
                if (!process.HasExited) { process.Kill(); process.WaitForExit(1000); }
            } catch { }
            process.Dispose();
            process = null;
        }
    }
}
