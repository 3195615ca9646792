using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra
{
	/// <summary>
	/// Dispose must run to put back the proxy settings applied by Start.
	/// </summary>
	public sealed class YouTubeProxy:IDisposable {
		readonly DeviceProfile profile;
		readonly ProxyGrant grant;

		public YouTubeProxy(DeviceProfile profile, ProxyGrant grant) {
			// Without either pool the grant is checked against the profile; with a pool the
			// profile alone is checked and the grant may be null, as TestBridge passes.
			if(profile.XrayPool == null && profile.XrayHttpsPool == null) {
				YouTubePolicy.ValidateGrant(grant, profile);
			}
			else {
				XrayTunnel.ValidateProfile(profile);
			}
			this.profile = profile;
			this.grant = grant;
			if(profile.XrayPool != null || profile.XrayHttpsPool != null) {
				// poolAccess exists only in pool mode; AccessCheckDue and AccessExpired branch on
				// whether it is null.
				poolAccess = new PoolAccessLease(profile);
			}
		}

		TcpListener listener;
		ProxySettingsLease lease;
		readonly CancellationTokenSource stop = new CancellationTokenSource();
		/// <summary>
		/// Caps concurrently handled local connections at 64; AcceptLoop takes a slot without
		/// waiting and Handle releases it in its finally.
		/// </summary>
		readonly SemaphoreSlim slots = new SemaphoreSlim(64);
		/// <summary>
		/// Holds every live socket, accepted locals and upstream tunnels alike, so Dispose can
		/// close them; guarded by locking the set itself.
		/// </summary>
		readonly System.Collections.Generic.HashSet<TcpClient> clients = new System.Collections.Generic.HashSet<TcpClient>();
		XrayPoolProxy pool;
		PoolAccessLease poolAccess;
		/// <summary>
		/// Serializes applying refreshed access in VerifyAccess against Dispose clearing Active and
		/// cancelling, so a refresh is not applied once shutdown has begun.
		/// </summary>
		readonly object accessGate = new object();
		readonly System.Diagnostics.Stopwatch accessClock = System.Diagnostics.Stopwatch.StartNew();
		/// <summary>
		/// Time on accessClock, in seconds, when the next pool access check falls due; VerifyAccess
		/// moves it 30 s past the current reading.
		/// </summary>
		double nextPoolCheck = 30;
		/// <summary>
		/// Random per listener start, so the PAC script is served only at the exact path handed to
		/// lease.Apply.
		/// </summary>
		string pacPath;

		public bool Active { get; private set; }
		public bool Recovering { get; private set; }
		public bool AccessCheckDue { get { return poolAccess != null && accessClock.Elapsed.TotalSeconds >= nextPoolCheck; } }
		public bool AccessExpired { get { return poolAccess == null ? DateTime.UtcNow >= ExpiresUtc : !poolAccess.Current; } }
		public bool OwnsSettings { get { return Active && lease != null && lease.IsOwned; } }
		/// <summary>
		/// With no grant, profile.ExpiresAt is parsed as invariant-culture UTC text; a malformed
		/// value throws here and also from AccessExpired.
		/// </summary>
		public DateTime ExpiresUtc { get { return grant == null ? DateTime.Parse(profile.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal) : grant.ExpiresUtc; } }

		/// <summary>
		/// Any failure disposes, restoring settings and closing sockets, before the error
		/// propagates.
		/// </summary>
		public async Task Start() {
			try {
				await StartCore();
			}
			catch {
				Dispose();
				throw;
			}
		}

		async Task StartCore() {
			if(profile.XrayPool != null || profile.XrayHttpsPool != null) {
				// The delegate lets selection consult live access; afterwards cancellation,
				// revoked access and a failed proof are checked in that order.
				TransportSelection selection = await TransportFallback.Select(profile, stop.Token, null, delegate { return poolAccess.Current; });
				stop.Token.ThrowIfCancellationRequested();
				if(!poolAccess.Current) throw new AccessRevokedException();
				if(!selection.Proof.Success) throw new InvalidOperationException("Не удалось подтвердить защищённый транспорт YouTube.");
				pool = await XrayPoolProxy.Start(TransportFallback.LiveProfile(profile, selection.Profile));
			}
			try {
				// Direct mode gets one 20 s probe. Pool mode gets up to three 8 s probes 1.5 s
				// apart, retried only while pool.Running: i=0 fails, wait, i=1 fails, wait, i=2
				// fails and rethrows.
				for(int i = 0;; i++) {
					try {
						await Probe(pool == null ? 20 : 8);
						break;
					}
					catch {
						if(pool == null || !pool.Running || i >= 2) throw;
					}
					await Task.Delay(1500, stop.Token);
				}
			}
			catch {
				// Any failure here, including a cancelled delay, stops the pool so it is not left
				// running without a listener.
				if(pool != null) {
					pool.Dispose();
					pool = null;
				}
				throw;
			}
			stop.Token.ThrowIfCancellationRequested();
			// Access may be revoked during probing; the pool is torn down before any listener or
			// settings exist.
			if(poolAccess != null && !poolAccess.Current) {
				pool.Dispose();
				pool = null;
				throw new AccessRevokedException();
			}
			// Full VPN and plain HTTP proxying cannot share one possibly stateful TCP stack.
			ServiceControllerStatus? status = Engine.Status();
			// Any status other than Stopped, including pending transitions, counts as still
			// running.
			if(Engine.FullActive || status.HasValue && status.Value != ServiceControllerStatus.Stopped) throw new InvalidOperationException("Сначала дождитесь отключения полного VPN.");

			// The lease is created before the try so the Dispose in its catch can restore it.
			int port = StartListener();
			lease = ProxyRecovery.CreateLease();
			try {
				stop.Token.ThrowIfCancellationRequested();
				if(AccessExpired) throw new AccessRevokedException();
				lease.Apply("http://127.0.0.1:" + port + pacPath);
				// Active turns true only after the settings are applied, which OwnsSettings and
				// the refresh callback depend on.
				Active = true;
			}
			catch {
				Dispose();
				throw;
			}
		}

		int StartListener() {
			// Port 0 lets the OS pick a free loopback port.
			listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start(64); int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			pacPath = "/" + Guid.NewGuid().ToString("N") + "/proxy.pac";
			// Not awaited; the loop runs in the background until stop is cancelled.
			AcceptLoop();
			return port;
		}

		public async Task VerifyAccess() {
			if(AccessExpired) throw new InvalidOperationException("Срок доступа истёк.");
			if(pool != null) {
				if(!pool.Running) throw new InvalidOperationException("Компонент подключения остановился.");
				// Rescheduled before refreshing, so AccessCheckDue turns false even if the refresh
				// fails.
				nextPoolCheck = accessClock.Elapsed.TotalSeconds + 30;
				try {
					// The callback applies new access under accessGate only while still active and
					// not stopping, updating poolAccess in the same step; otherwise it returns
					// false and applies nothing.
					await Api.Refresh(profile, delegate(Action apply) {
						lock(accessGate) {
							if(!Active || stop.IsCancellationRequested) return false;
							apply();
							poolAccess.Refresh(profile);
							return true;
						}
					});
				}
				catch(Exception error) {
					// Transient failures are swallowed and the current access kept; others
					// propagate.
					if(!XrayPoolPolicy.TransientAccessFailure(error)) throw;
				}
				if(!Active || stop.IsCancellationRequested) return;
				if(AccessExpired) throw new AccessRevokedException();
				if(!OwnsSettings) throw new InvalidOperationException("Настройки прокси изменены другой программой.");
				// A failed probe with the pool still running only sets Recovering; if the pool
				// stopped, the error propagates.
				try {
					await Probe();
					Recovering = false;
				}
				catch {
					if(!pool.Running) throw;
					Recovering = true;
				}
				return;
			}
			// Direct mode re-fetches the grant and fails if the upstream host or port changed.
			ProxyGrant current = await ProxyApi.Get(profile);
			if(current.proxy.host != grant.proxy.host || current.proxy.port != grant.proxy.port) throw new InvalidOperationException("Настройки сервера изменились. Подключитесь заново.");
			if(!OwnsSettings) throw new InvalidOperationException("Настройки прокси изменены другой программой.");
		}

		/// <summary>
		/// Pairs an upstream socket with its stream; Dispose closes both and runs the callback that
		/// drops the socket from clients.
		/// </summary>
		sealed class TlsTunnel:IDisposable {
			readonly TcpClient client;
			readonly Action removed;
			public readonly Stream Stream;
			public TlsTunnel(TcpClient client, Stream stream, Action removed) {
				this.client = client; Stream = stream; this.removed = removed;
			}
			public void Dispose() { Stream.Dispose(); client.Close(); removed(); }
		}

		/// <summary>
		/// Connects upstream, sends a CONNECT for host:443 with Basic credentials and returns the
		/// tunnel only on a 200 reply.
		/// </summary>
		async Task<TlsTunnel> OpenTunnel(string host, CancellationToken cancel) {
			TcpClient c = new TcpClient();
			lock(clients) clients.Add(c);
			try {
				// Cancelling closes the socket, which aborts a pending connect, handshake or read.
				using(cancel.Register(delegate { c.Close(); })) {
					await c.ConnectAsync(pool == null ? grant.proxy.host : IPAddress.Loopback.ToString(), pool == null ? grant.proxy.port : pool.Port);
					Stream stream = c.GetStream();
					if(pool == null) {
						SslStream tls = new SslStream(stream);
						// Direct mode wraps the connection in TLS 1.2 to the grant host with
						// revocation checking; pool mode talks plain TCP to the loopback pool
						// port.
						try { await tls.AuthenticateAsClientAsync(grant.proxy.host, null, SslProtocols.Tls12, true); }
						catch { tls.Dispose(); throw; }
						stream = tls;
					}
					try {
						// Direct mode sends username:AccessToken; pool mode sends a fixed user
						// with the pool password.
						string user = pool == null ? grant.username + ":" + profile.AccessToken : "quaratra-probe:" + pool.Password;
						string credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(user));
						byte[] request = Encoding.ASCII.GetBytes("CONNECT " + host + ":443 HTTP/1.1\r\nHost: " + host + ":443\r\nProxy-Authorization: Basic " + credentials + "\r\n\r\n");
						await stream.WriteAsync(request, 0, request.Length, cancel);
						string head = await ReadHeader(stream, cancel);
						// Accepts HTTP/1.0 or 1.1 with status 200 followed by a space or line end,
						// so "HTTP/1.1 2000" is rejected.
						if(!Regex.IsMatch(head, @"\AHTTP/1\.[01] 200(?: |\r\n)")) throw new InvalidOperationException("Прокси-сервер не подтвердил подключение. Проверьте доступ.");
						return new TlsTunnel(c, stream, delegate { lock(clients) clients.Remove(c); });
					}
					catch { stream.Dispose(); throw; }
				}
			}
			catch { c.Close(); lock(clients) clients.Remove(c); throw; }
		}

		async Task Probe(int timeoutSeconds = 12) {
			using(CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
				deadline.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
				TlsTunnel remote = await OpenTunnel("www.youtube.com", deadline.Token);
				try {
					// On timeout the tunnel is disposed to abort the handshake; the SslStream
					// leaves the inner stream open so the finally disposes it.
					using(deadline.Token.Register(delegate { remote.Dispose(); }))
					using(SslStream tls = new SslStream(remote.Stream, true))
						await tls.AuthenticateAsClientAsync("www.youtube.com", null, SslProtocols.Tls12, true);
				}
				finally { remote.Dispose(); }
			}
		}

		async Task AcceptLoop() {
			while(!stop.IsCancellationRequested)
				try {
					TcpClient tcp = await listener.AcceptTcpClientAsync();
					// When all 64 slots are busy the new connection is closed at once rather than
					// queued.
					if(!slots.Wait(0)) tcp.Close();
					else {
						lock(clients) clients.Add(tcp);
						// Not awaited, so connections are served concurrently.
						Handle(tcp);
					}
				}
				catch { if(stop.IsCancellationRequested) break; }
		}

		async Task Handle(TcpClient local) {
			try { using(local) using(CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
			using(cancel.Token.Register(delegate { local.Close(); }))
			{
				// The client has 15 s to send its header and be answered.
				cancel.CancelAfter(TimeSpan.FromSeconds(15));
				NetworkStream client = local.GetStream();
				string text = await ReadHeader(client, cancel.Token);
				var requestLine = text.Split(new string[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
				// The request line must split into exactly three parts ending in HTTP/1.1.
				if(requestLine.Length != 3 || requestLine[2] != "HTTP/1.1") { await Error(client, 400, cancel.Token); return; }
				if(requestLine[0] == "GET" && requestLine[1] == pacPath) {
					string script = YouTubePolicy.Pac(((IPEndPoint)listener.LocalEndpoint).Port);
					byte[] body = Encoding.UTF8.GetBytes(script);
					byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
					await client.WriteAsync(head, 0, head.Length, cancel.Token); await client.WriteAsync(body, 0, body.Length, cancel.Token);
					return;
				}
				if(requestLine[0] == "GET" && Uri.TryCreate(requestLine[1], UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttp && uri.Port == 80 && String.IsNullOrEmpty(uri.UserInfo) && YouTubePolicy.IsYouTube(uri.DnsSafeHost)) {
					UriBuilder redirect = new UriBuilder(uri) { Scheme = "https", Port = 443 };
					byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 308 Permanent Redirect\r\nLocation: " + redirect.Uri.AbsoluteUri + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
					await client.WriteAsync(response, 0, response.Length, cancel.Token);
					return;
				}
				if(requestLine[0] != "CONNECT") { await Error(client, 405, cancel.Token); return; }
				string host = null;
				// ConnectHost returning null or throwing ArgumentException both lead to 403.
				try { host = YouTubePolicy.ConnectHost(requestLine[1]); } catch(ArgumentException) {}
				if(host == null) { await Error(client, 403, cancel.Token); return; }
				TlsTunnel remote = await OpenTunnel(host, cancel.Token);
				using(remote)
				using(cancel.Token.Register(delegate { remote.Dispose(); })) {
				var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
				await client.WriteAsync(ok, 0, ok.Length, cancel.Token);
				// CancelAfter restarts the timer, so an established tunnel lives at most 15
				// minutes.
				cancel.CancelAfter(TimeSpan.FromMinutes(15));
				Task a = Copy(client, remote.Stream, cancel.Token), b = Copy(remote.Stream, client, cancel.Token);
				// Once either direction ends, cancelling closes both sides; WhenAll then observes
				// the other copy's error.
				await Task.WhenAny(a, b); cancel.Cancel();
				try { await Task.WhenAll(a, b); } catch {}
				}
			}} catch {} finally { local.Close(); lock(clients) clients.Remove(local); slots.Release(); }
		}

		/// <summary>
		/// Reads one byte at a time so nothing past the blank line is consumed; the rest of the
		/// stream stays for relaying or TLS. Early close or 8192 bytes without a terminator throws.
		/// </summary>
		public static async Task<string> ReadHeader(Stream stream, CancellationToken cancel) {
			var data = new System.Collections.Generic.List<byte>();
			byte[] one = new byte[1];
			while(data.Count < 8192) {
				if(1 != await stream.ReadAsync(one, 0, 1, cancel)) throw new IOException("Соединение закрыто.");
				data.Add(one[0]); int n = data.Count;
				if(n >= 4 && data[n - 4] == '\r' && data[n - 3] == '\n' && data[n - 2] == '\r' && data[n - 1] == '\n') return Encoding.ASCII.GetString(data.ToArray());
			}
			throw new IOException("Заголовки слишком велики.");
		}
		/// <summary>
		/// Relays in 32 KB chunks until the source returns 0 at end of stream.
		/// </summary>
		static async Task Copy(Stream from, Stream to, CancellationToken cancel) { var buffer = new byte[32 * 1024]; int n; while((n = await from.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0) await to.WriteAsync(buffer, 0, n, cancel); }
		/// <summary>
		/// Every rejection uses the same reason phrase with only the status code varying.
		/// </summary>
		static Task Error(Stream stream, int code, CancellationToken cancel) { byte[] b = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " Request Rejected\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"); return stream.WriteAsync(b, 0, b.Length, cancel); }

		public static async Task TestBridge(BridgeTestInput value) {
			// Without serverUrl, the server address is built from the proxy host; accessToken
			// falls back to token.
			var profile = new DeviceProfile { ServerUrl = value.serverUrl ?? "https://" + value.proxy.host, DeviceId = value.username, AccessToken = value.accessToken ?? value.token, Xray = value.xray, XrayPool = value.xrayPool, ExpiresAt = value.expiresAt };
			ProxyGrant grant = value.xrayPool == null ? new ProxyGrant { proxy = value.proxy, username = value.username, expiresAt = value.expiresAt } : null;
			using(var proxy = new YouTubeProxy(profile, grant))
			using(var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45))) {
				if(profile.XrayPool != null) {
					// Only XrayPool is started here; the probe gets three 8 s attempts like
					// StartCore's.
					proxy.pool = await XrayPoolProxy.Start(profile);
					int probeFailures = 0;
					while(true) {
						try { await proxy.Probe(8); break; }
						catch { if(probeFailures++ >= 2) throw; }
						await Task.Delay(1500);
					}
				}
				// The listener starts without a lease, so system settings are never changed by
				// this test.
				int port = proxy.StartListener();
				// A non-YouTube CONNECT must be refused with 403 before any upstream is opened.
				using(TcpClient rejected = new TcpClient()) {
					await rejected.ConnectAsync(IPAddress.Loopback, port);
					byte[] request = Encoding.ASCII.GetBytes("CONNECT example.com:443 HTTP/1.1\r\nHost: example.com:443\r\n\r\n");
					await rejected.GetStream().WriteAsync(request, 0, request.Length, timeout.Token);
					string head = await ReadHeader(rejected.GetStream(), timeout.Token);
					if(!head.StartsWith("HTTP/1.1 403 ")) throw new Exception("Non-YouTube request was not rejected.");
				}
				// Closing this client on the 45 s timeout aborts any step that does not take the
				// token.
				TcpClient remoteClient = new TcpClient();
				try {
					using(timeout.Token.Register(delegate { remoteClient.Close(); })) {
						await remoteClient.ConnectAsync(IPAddress.Loopback, port);
						byte[] request = Encoding.ASCII.GetBytes("CONNECT www.youtube.com:443 HTTP/1.1\r\nHost: www.youtube.com:443\r\n\r\n");
						await remoteClient.GetStream().WriteAsync(request, 0, request.Length, timeout.Token); string head = await ReadHeader(remoteClient.GetStream(), timeout.Token);
						if(!head.StartsWith("HTTP/1.1 200 ")) throw new Exception("Bridge CONNECT failed.");
						using(SslStream tls = new SslStream(remoteClient.GetStream())) {
							await tls.AuthenticateAsClientAsync("www.youtube.com", null, System.Security.Authentication.SslProtocols.Tls12, true);
							// A full request through the tunnel must come back 204, proving
							// end-to-end traffic.
							byte[] probe = Encoding.ASCII.GetBytes("GET /generate_204 HTTP/1.1\r\nHost: www.youtube.com\r\nConnection: close\r\n\r\n");
							await tls.WriteAsync(probe, 0, probe.Length, timeout.Token);
							string reply = await ReadHeader(tls, timeout.Token);
							if(!Regex.IsMatch(reply, @"\AHTTP/1\.[01] 204(?: |\r\n)")) throw new Exception("YouTube did not return 204.");
						}
					}
				}
				finally { remoteClient.Close(); }
			}
		}

		/// <summary>
		/// Settings are restored first, then Active is cleared and stop cancelled under accessGate,
		/// then listener, sockets and pool are shut down.
		/// </summary>
		public void Dispose() { if(lease != null) lease.Restore();
			lock(accessGate) { Active = false; stop.Cancel(); }
			if(listener != null) listener.Stop();
			lock(clients) { foreach(TcpClient client in clients.ToArray()) client.Close(); clients.Clear(); }
			if(pool != null) { pool.Dispose(); pool = null; }
		}
	}
}
