/*
 * Client side of a local named-pipe control channel to a broker service. Request serializes calls
 * with a semaphore, opens and verifies a pipe on demand through EnsureChannel, writes a framed
 * JSON request and publishes the parsed reply as the shared snapshot. A generation counter, bumped
 * by every Drop, invalidates work begun earlier, so stale replies are discarded rather than
 * published. Connect sends tokens and then polls status until the broker stops reporting starting.
 * A timer sends status requests while a pipe exists, and Close drops the channel and stops the
 * timer.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra {
	internal static class BrokerClient {
		static readonly SemaphoreSlim requests = new SemaphoreSlim(1, 1);
		static readonly object state = new object();
		static NamedPipeClientStream pipe;
		static CancellationTokenSource channel;
		static Timer heartbeat;
		/// <summary>
		/// Incremented by each Drop; any request or connect that captured an older value throws
		/// "cancelled" instead of touching the newer channel.
		/// </summary>
		static int generation;
		/// <summary>
		/// Volatile so Snapshot readers see the latest published status without taking the lock.
		/// </summary>
		static volatile BrokerStatus snapshot = new BrokerStatus();
		// Successful responses only carry state. While connected, a periodic
		// status request checks that the broker's local pipe endpoint can
		// still be used.
		internal static BrokerStatus Snapshot { get { return snapshot; } }

		/// <summary>
		/// Errors are swallowed here because Request has already dropped the channel and stored the
		/// error code in the snapshot.
		/// </summary>
		internal static async Task Refresh() {
			try {
				await Request(new BrokerRequest {Command = "status"}).ConfigureAwait(false);
			}
			catch {}
		}

		internal static async Task Connect(
			DeviceProfile profile, AccountSession session, bool ads) {
			if (session == null || LocalAccountData.LogoutPending)
				throw new BrokerException("account");
			BrokerRequest request = new BrokerRequest {
				Command = "connect",
				DeviceId = profile.DeviceId,
				DeviceToken = profile.AccessToken,
				AccountToken = session.Token,
				AdFilter = ads
			};
			// Stays -1 when no reply arrived, so the catch does not drop anything; otherwise
			// DropIfCurrent tears down only the channel this connect used.
			int expected = -1;
			try {
				BrokerStatus s = await Request(request).ConfigureAwait(false);
				expected = s.ClientGeneration;
				if (s.error != null) throw new BrokerException(s.error);
				// The first connect request may arrive while the service is
				// still bootstrapping native networking.  The follow-up status
				// request is the daemon's readiness barrier before the desktop
				// UI presumes the user has an active protected connection.
				using (CancellationTokenSource wait = new CancellationTokenSource(65000)) {
				// The wait token fires after 65 s; Task.Delay then throws, and the catch drops the
				// channel with that error.
				while (s.starting) {
					await Task.Delay(400, wait.Token).ConfigureAwait(false);
					// A Drop during polling bumps the generation, so polling stops instead of
					// reporting a connection on a replaced channel.
					if (expected != Volatile.Read(ref generation))
						throw new BrokerException("cancelled");
					s = await Request(new BrokerRequest { Command = "status" })
						.ConfigureAwait(false);
				}
				}
				if (!s.connected)
					throw new BrokerException(s.error ?? "failed");
			}
			catch (Exception e) {
				if (expected >= 0)
					DropIfCurrent(expected, BrokerAuthority.Error(e));
				throw;
			}
			finally {request.ForgetTokens();}
		}

		internal static async Task Disconnect(bool clear = false) {
			BrokerRequest request = new BrokerRequest {
				Command = clear ? "clear" : "disconnect"
			};
			BrokerStatus s = await Request(request).ConfigureAwait(false);
			// A denied clear returns quietly; every other error code is thrown.
			if (clear && s.error == "denied") return;
			if (s.error != null) throw new BrokerException(s.error);
			// The broker still reporting active after the command counts as a failed cleanup.
			if (s.active) throw new BrokerException("cleanup");
		}

		// One service owns native networking.  High-volume VPN traffic remains
		// in the daemon data plane; only control requests use this local IPC.
		// Pipe I/O and cancellation are serialized even under asynchronous
		// callers.
		static async Task<BrokerStatus> Request(BrokerRequest request) {
			// Captured before queueing on the semaphore, so a Drop while this call waits cancels
			// it rather than letting it open a channel under the new generation.
			int expected = Volatile.Read(ref generation);
			await requests.WaitAsync().ConfigureAwait(false);
			try {
				try {
					await EnsureChannel(expected).ConfigureAwait(false);
					NamedPipeClientStream live;
					CancellationToken cancel;
					// Pipe and token are copied together under the lock, so the I/O outside the
					// lock uses a consistent pair.
					lock (state) {
						if (expected != generation)
							throw new BrokerException("cancelled");
						live = pipe;
						cancel = channel.Token;
					}
					await BrokerFrames.Write(live, request.ToJson(), cancel)
						.ConfigureAwait(false);
					string payload = await BrokerFrames.Read(live, cancel, 30000)
						.ConfigureAwait(false);
					BrokerStatus s = BrokerStatus.Parse(payload);
					// Rechecked after the I/O: if a Drop or a new pipe happened meanwhile, the
					// reply is discarded rather than overwriting the newer snapshot.
					lock (state) {
						cancel.ThrowIfCancellationRequested();
						if (expected != generation ||
						    !ReferenceEquals(live, pipe))
							throw new BrokerException("cancelled");
						s.ClientGeneration = expected;
						snapshot = s;
					}
					return s;
				}
				catch (BrokerException e) {
					// If a Drop already bumped the generation, this does nothing and the code,
					// usually "cancelled", is rethrown.
					DropIfCurrent(expected, e.Code);
					throw;
				}
				catch {
					// Any other failure, such as an I/O error, cancellation or parse error, tears
					// down the channel and surfaces as "unavailable".
					DropIfCurrent(expected, "unavailable");
					throw new BrokerException("unavailable");
				}
			}
			finally {
				requests.Release();
			}
		}

		static async Task EnsureChannel(int expected) {
			lock (state) {
				if (expected != generation)
					throw new BrokerException("cancelled");
				if (pipe != null && pipe.IsConnected) return;
			}
			uint serviceProcess;
			try {
				serviceProcess = BrokerNative.ServiceProcessId();
			}
			catch {
				throw new BrokerException("untrusted-service");
			}
			// A zero process id is reported as the service not being installed.
			if (serviceProcess == 0)
				throw new BrokerException("not-installed");
			// Identification level lets the server identify the client but not impersonate it.
			NamedPipeClientStream candidate = new NamedPipeClientStream(
				".", "QuaratraVPN.Broker.v1",
				BrokerNative.Rights(PipeAccessRights.ReadData | PipeAccessRights.WriteData |
					PipeAccessRights.ReadAttributes |
					PipeAccessRights.WriteAttributes |
					PipeAccessRights.ReadExtendedAttributes |
					PipeAccessRights.WriteExtendedAttributes |
					PipeAccessRights.ReadPermissions |
					PipeAccessRights.Synchronize),
				PipeOptions.Asynchronous,
				TokenImpersonationLevel.Identification, HandleInheritability.None);
			CancellationTokenSource candidateChannel =
				new CancellationTokenSource();
			bool installed = false;
			try {
				BrokerStatus s;
				using (CancellationTokenSource setup =
					new CancellationTokenSource(5000)) {
					// The connect and the hello exchange share one 5 s setup token.
					await TransportProbe.Bounded(
						candidate.ConnectAsync(5000, setup.Token), setup.Token)
						.ConfigureAwait(false);
					// The pipe handle identifies the server process. A privileged
					// reinstall may replace the broker between the SCM query and
					// connection, so verify the live endpoint immediately before
					// admitting it.
					if (!BrokerNative.ServerMatches(candidate, serviceProcess) ||
					    BrokerNative.ServiceProcessId() != serviceProcess)
						throw new BrokerException("untrusted-service");
					// The hello handshake runs on the still-private candidate, and its reply
					// becomes the first snapshot.
					await BrokerFrames.Write(candidate, new BrokerRequest {
							Command = "hello"
						}.ToJson(), setup.Token).ConfigureAwait(false);
					string payload = await BrokerFrames.Read(
						candidate, setup.Token, 5000).ConfigureAwait(false);
					s = BrokerStatus.Parse(payload);
				}
				lock (state) {
					if (expected != generation)
						throw new BrokerException("cancelled");
					// Install only the already-verified, unowned connection.
					pipe = candidate;
					channel = candidateChannel;
					s.ClientGeneration = expected;
					snapshot = s;
					installed = true;
					// Created once and kept across Drops; only Close disposes it.
					if (heartbeat == null)
						heartbeat = new Timer(delegate {
							Observe(Heartbeat());
						}, null, 3000, 3000);
				}
			}
			finally {
				// On any failure the candidate and its token source are disposed, so no unverified
				// pipe stays open.
				if (!installed) {
					candidate.Dispose();
					candidateChannel.Dispose();
				}
			}
		}


		static async Task Heartbeat() {
			// Skip while another account/state operation owns the pipe.
			lock (state) {
				if (pipe == null) return;
			}
			if (requests.CurrentCount == 0) return;
			await Refresh().ConfigureAwait(false);
		}

		static void Observe(Task task) {
			// Reading Exception marks a faulted heartbeat as observed, so it is not reported as an
			// unobserved task exception.
			task.ContinueWith(delegate(Task done) {var ignored = done.Exception;},
			                  CancellationToken.None,
			                  TaskContinuationOptions.OnlyOnFaulted,
			                  TaskScheduler.Default);
		}

		internal static void Drop(string error = null) {
			lock (state) {
				Interlocked.Increment(ref generation);
				if (channel != null) {
					channel.Cancel();
					channel.Dispose();
					channel = null;
				}
				if (pipe != null) {
					pipe.Dispose();
					pipe = null;
				}
				BrokerStatus next = new BrokerStatus();
				next.error = error;
				// The previous diagnostic is kept only when an error is being reported.
				next.diagnostic = error == null ? null : snapshot.diagnostic;
				snapshot = next;
			}
		}

		static void DropIfCurrent(int expected, string error) {
			lock (state) {
				// Drop takes the same lock again, which Monitor allows on the same thread.
				if (expected == generation) Drop(error);
			}
		}

		internal static void Close() {
			Drop();
			lock (state) {
				if (heartbeat != null) {
					heartbeat.Dispose();
					heartbeat = null;
				}
			}
		}
	}
}
