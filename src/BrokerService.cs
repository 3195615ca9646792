using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Quaratra
{
    /// <summary>
    /// Windows service that accepts named-pipe clients, runs each connection's request/response
    /// loop in the background and passes commands to a shared controller.
    /// </summary>
    internal sealed class BrokerService : ServiceBase
    {
        /// <summary>
        /// Cancelled first in OnStop; the accept loop, every connection loop and the throttle
        /// delays all stop on it.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly object gate = new object();
        /// <summary>
        /// Holds both the pipe waiting for a client and every connected pipe, so OnStop can dispose
        /// all of them and the accept loop can count them.
        /// </summary>
        private readonly HashSet<NamedPipeServerStream> pipes = new HashSet<NamedPipeServerStream>();
        private readonly BrokerController controller = new BrokerController(
            new BrokerRuntime(),
            BrokerAuthority.Authorize);
        private NetworkWakeMonitor network;
        private Task accepting;

        internal BrokerService()
        {
            ServiceName = "QuaratraVPNBroker";
            CanStop = true;
            CanShutdown = true;
            CanHandlePowerEvent = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            BrokerInstaller.TrustedInstallation(true);
            // The first server pipe is created here rather than in the background task, so a
            // failure to create it surfaces from OnStart.
            NamedPipeServerStream first = BrokerNative.CreateServer("QuaratraVPN.Broker.v1", true, null);
            network = new NetworkWakeMonitor(Engine.NetworkChanged, false);
            accepting = Task.Run(() => Accept(first));
        }

        private async Task Accept(NamedPipeServerStream next)
        {
            try
            {
                while (!lifetime.IsCancellationRequested)
                {
                    NamedPipeServerStream pipe = next;
                    // The pipe is registered before waiting so that OnStop can dispose it and end
                    // a wait that would otherwise block.
                    lock (gate) pipes.Add(pipe);
                    await pipe.WaitForConnectionAsync(lifetime.Token);
                    // The connection is served without awaiting, so the loop can go on accepting;
                    // Observe keeps faults from going unobserved.
                    Observe(Serve(pipe));
                    // Throttle: the tracked set counts connected pipes too, so with seven tracked
                    // the loop polls every 100 ms until a finished connection removes its pipe.
                    while (true)
                    {
                        lock (gate)
                        {
                            if (pipes.Count < 7) break;
                        }
                        await Task.Delay(100, lifetime.Token);
                    }
                    next = BrokerNative.CreateServer("QuaratraVPN.Broker.v1", false, null);
                }
            }
            catch
            {
                // A failure during shutdown is expected; any other failure stops the engine and
                // the service with exit code 1.
                if (!lifetime.IsCancellationRequested)
                {
                    Engine.StopForExit();
                    ExitCode = 1;
                    Stop();
                }
            }
            finally
            {
                if (next != null) try { next.Dispose(); } catch { }
            }
        }

        private async Task Serve(NamedPipeServerStream pipe)
        {
            BrokerActor actor = null;
            bool first = true;
            // Passed to ReadOwned so it can re-check ownership while a read is pending, not only
            // when the read begins.
            Func<bool> established = () => controller.EstablishedOwner(actor);
            try
            {
                while (!lifetime.IsCancellationRequested)
                {
                    // The first read never uses the owner path because the actor is not yet known;
                    // it gets 5 s, later non-owner reads 15 s, owner reads 1 s.
                    bool useOwner = !first && controller.EstablishedOwner(actor);
                    string line = useOwner
                        ? await BrokerFrames.ReadOwned(pipe, lifetime.Token, established, 1000)
                        : await BrokerFrames.Read(pipe, lifetime.Token, first ? 5000 : 15000, false);
                    BrokerRequest request = BrokerRequest.Parse(line);
                    if (first)
                    {
                        // Any other first command throws into the outer catch, which closes the
                        // connection.
                        if (request.Command != "hello") throw new BrokerException("protocol");
                        actor = BrokerNative.Actor(pipe);
                        first = false;
                    }
                    BrokerStatus status;
                    try
                    {
                        if (request.Command == "connect")
                        {
                            status = controller.Connect(actor, request);
                        }
                        else
                        {
                            // "clear" is a disconnect with the flag set; both commands, like any
                            // unrecognized one, answer with the current status.
                            if (request.Command == "disconnect" || request.Command == "clear")
                                await controller.Disconnect(actor, request.Command == "clear", false);
                            status = controller.Status(actor);
                        }
                    }
                    catch (BrokerException error)
                    {
                        // A BrokerException becomes an error code in the reply, so the connection
                        // stays open; other exceptions end it.
                        status = controller.Status(actor);
                        status.error = error.Code;
                        request.ForgetTokens();
                    }
                    await BrokerFrames.Write(
                        pipe,
                        new JavaScriptSerializer().Serialize(status),
                        lifetime.Token);
                }
            }
            catch { }
            // After the loop ends for any reason, an identified client is disconnected; if that
            // fails the whole engine is stopped.
            try
            {
                if (actor != null) await controller.Disconnect(actor, false, true);
            }
            catch { Engine.StopForExit(); }
            pipe.Dispose();
            // Removing the pipe frees a slot for the throttled accept loop.
            lock (gate) pipes.Remove(pipe);
        }

        private static void Observe(Task task)
        {
            // Reading Exception marks the fault as observed; successful tasks skip this
            // continuation.
            _ = task.ContinueWith(done => { var ignored = done.Exception; },
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }

        protected override void OnStop()
        {
            // Cancelling before disposing the pipes lets the loops treat the resulting errors as
            // shutdown, not failure.
            lifetime.Cancel();
            if (network != null) network.Dispose();
            lock (gate)
            {
                foreach (NamedPipeServerStream pipe in pipes.ToArray())
                    try { pipe.Dispose(); } catch { }
            }
            try
            {
                // Asks for extra stop time; the InvalidOperationException this request can throw
                // is ignored so the stop continues.
                try { RequestAdditionalTime(20000); } catch (InvalidOperationException) { }
                // OnStop is synchronous, so it blocks on the controller; the finally stops the
                // engine even if this throws.
                controller.Stop().GetAwaiter().GetResult();
            }
            finally { Engine.StopForExit(); }
        }

        protected override void OnShutdown()
        {
            OnStop();
            base.OnShutdown();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus status)
        {
            // Suspend and both resume kinds are reported as network changes; returning true
            // accepts the event.
            if (status == PowerBroadcastStatus.ResumeAutomatic
                || status == PowerBroadcastStatus.ResumeSuspend
                || status == PowerBroadcastStatus.Suspend) Engine.NetworkChanged();
            return true;
        }
    }
}
