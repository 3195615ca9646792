using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra {
/// <summary>Exposes only the proven recovery capabilities of the active Xray transport, so a
/// diagnostic or recovery plan can name candidates and verify them without ever stealing the
/// SOCKS port, the process handle, engine lock, or the settings cache. Every call still goes
/// through the same single transport owned by the full VPN phase.</summary>
internal sealed class XrayRecoveryTransport : IFullVpnTransport {
    private readonly XrayTunnel tunnel;

    /// <summary>
    /// The wrapper adds no state of its own; every member forwards to the one XrayTunnel it was
    /// given.
    /// </summary>
    internal XrayRecoveryTransport(XrayTunnel tunnel) { this.tunnel = tunnel; }

    public bool Connected { get { return tunnel.Connected; } }
    public bool CanRecover { get { return tunnel.CanRecover; } }
    public string InterfaceName { get { return tunnel.InterfaceName; } }
    public int ProcessId { get { return tunnel.ProcessId; } }
    /// <summary>
    /// Handlers are attached straight to the tunnel's TransportExited event, so they stay on the
    /// tunnel until they are removed.
    /// </summary>
    public event Action Exited { add { tunnel.TransportExited += value; } remove { tunnel.TransportExited -= value; } }

    /// <summary>Re-sends the active private VLESS ClientHello over the already established
    /// transport; the caller decides whether the answer is a verified approved identity.</summary>
    public Task<bool> Recheck(CancellationToken cancellation) { return tunnel.Recheck(cancellation); }

    /// <summary>Stops the same owned transport exactly once, for revocation or cancellation.</summary>
    public Task Stop() { return tunnel.Stop(); }

    /// <summary>Replaces only the bypass/DNS access data of the already running connection,
    /// never the private transport identity.</summary>
    public void RefreshAccess(DeviceProfile profile) { tunnel.RefreshAccess(profile); }

    /// <summary>
    /// Dispose disposes the shared tunnel itself, not only this wrapper, so the owning phase also
    /// loses the transport.
    /// </summary>
    public void Dispose() { tunnel.Dispose(); }
}
}
