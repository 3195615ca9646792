/*
 * Runs one broker session at a time for a single owning actor. Connect records the owner under the
 * lock, then authorizes and starts the runtime on a background task. Disconnect cancels that
 * start, waits for it, and stops the runtime. The lock guards the owner, flags and error, while
 * the one-slot semaphore keeps runtime start and stop from overlapping. Stop marks the controller
 * closed, so later Connect calls fail, then disconnects the current owner.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra {
	internal sealed class BrokerController {
		readonly IBrokerRuntime runtime;

		readonly Func<BrokerRequest, CancellationToken, Task<DeviceProfile>> authorize;

		readonly object gate = new object();

		readonly SemaphoreSlim mutation = new SemaphoreSlim(1, 1);

		BrokerActor owner;

		Task work = Task.FromResult(0);

		CancellationTokenSource pending;

		bool starting;

		bool closed;

		/// <summary>
		/// A counter rather than a flag because overlapping Disconnect calls each increment and
		/// decrement it.
		/// </summary>
		int stopping;

		string error;

		internal BrokerController(
			IBrokerRuntime runtime,
			Func<BrokerRequest, CancellationToken, Task<DeviceProfile>> authorize
		) {
			this.runtime = runtime;
			this.authorize = authorize;
		}

		/// <summary>
		/// Non-owners see only "busy" while a start, stop or session is active, never the owner's
		/// error or diagnostic.
		/// </summary>
		internal BrokerStatus Status(BrokerActor actor) {
			bool mine;
			bool active;
			lock (gate) {
				mine = owner != null && owner.SameUser(actor);
				active = starting || stopping > 0 || runtime.Active;
				return new BrokerStatus {
					ready = !closed,
					active = active,
					owned = mine,
					starting = mine && starting,
					connected = mine && !starting && stopping == 0 && runtime.Connected,
					error = mine ? (error ?? (!starting ? runtime.Error : null)) : (active ? "busy" : null),
					diagnostic = mine && !starting ? runtime.Diagnostic : null
				};
			}
		}

		internal bool EstablishedOwner(BrokerActor actor) {
			lock (gate)
				return actor != null &&
					owner != null &&
					owner.ChannelId == actor.ChannelId &&
					!starting &&
					stopping == 0 &&
					runtime.Active &&
					runtime.AccessCurrent;
		}

		internal BrokerStatus Connect(BrokerActor actor, BrokerRequest request) {
			lock (gate) {
				if (closed) throw new BrokerException("unavailable");
				if (starting || stopping > 0 || runtime.Active) throw new BrokerException("busy");
				// A failed stop leaves "cleanup", which blocks new connections until a later
				// Disconnect stops the runtime and clears it.
				if (error == "cleanup") throw new BrokerException("cleanup");
				owner = actor;
				starting = true;
				error = null;
				pending = new CancellationTokenSource();
				// The whole start attempt is cancelled after 60 seconds.
				pending.CancelAfter(60000);
				var cancellation = pending;
				work = Task.Run(delegate {
					return Start(request, cancellation);
				});
				// Status re-enters the lock already held here, which Monitor allows, and reports
				// starting to the owner.
				return Status(actor);
			}
		}

		async Task Start(
			BrokerRequest request,
			CancellationTokenSource cancellation
		) {
			await mutation.WaitAsync();
			try {
				Exception failure = null;
				try {
					cancellation.Token.ThrowIfCancellationRequested();
					var profile = await authorize(request, cancellation.Token);
					cancellation.Token.ThrowIfCancellationRequested();
					await runtime.Start(profile, cancellation.Token);
					cancellation.Token.ThrowIfCancellationRequested();
				} catch (Exception ex) {
					failure = ex;
				}
				// Any failure, including cancellation, stops the runtime so no half-started
				// session remains; if stopping throws, the error becomes "cleanup".
				if (failure != null) {
					try { await runtime.Stop(); }
					catch { failure = new BrokerException("cleanup"); }
					lock (gate) error = BrokerAuthority.Error(failure);
				}
			} finally {
				request.ForgetTokens();
				lock (gate) {
					starting = false;
					// Clears pending only if it still refers to this attempt's source.
					if (ReferenceEquals(pending, cancellation)) pending = null;
				}
				cancellation.Dispose();
				mutation.Release();
			}
		}

		internal async Task Disconnect(
			BrokerActor actor,
			bool clear = false,
			bool channelLost = false
		) {
			Task pendingStart;
			lock (gate) {
				if (channelLost &&
					(owner == null || owner.ChannelId != actor.ChannelId))
					return;
				if (owner != null && !owner.SameUser(actor)) throw new BrokerException("denied");
				++stopping;
				pendingStart = work;
				if (pending != null) {
					// Start may already have disposed this source, so that exception is ignored.
					try { pending.Cancel(); }
					catch (ObjectDisposedException) { }
				}
			}
			await pendingStart;
			await mutation.WaitAsync();
			var released = false;
			try {
				await runtime.Stop();
				if (clear) runtime.Clear();
				released = true;
			} finally {
				lock (gate) {
					--stopping;
					if (released) {
						owner = null;
						error = null;
					} else {
						error = "cleanup";
					}
				}
				mutation.Release();
			}
		}

		internal async Task Stop() {
			BrokerActor current;
			lock (gate) {
				closed = true;
				// With no owner, an empty actor skips the ownership check in Disconnect.
				current = owner ?? new BrokerActor();
			}
			await Disconnect(current);
		}
	}
}
