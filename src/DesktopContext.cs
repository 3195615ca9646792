/*
 * Declares the three desktop connection routes and four contracts for proxy, PAC, full-VPN and
 * broker components, fixing only their members.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra
{
    internal enum DesktopConnectionRoute
    {
        Tun,
        SystemProxy,
        YouTube
    }

    internal interface ISystemProxyTransport : IDisposable
    {
        int Port { get; }
        bool Running { get; }
    }

    internal interface ISystemProxyPac : IDisposable
    {
        string Url { get; }
        bool Running { get; }
    }

    /// <summary>
    /// Reports exits through the Exited event, and Recheck answers with an awaited bool; Stop is
    /// awaited while RefreshAccess is synchronous.
    /// </summary>
    internal interface IFullVpnTransport : IDisposable
    {
        bool Connected { get; }
        bool CanRecover { get; }
        string InterfaceName { get; }
        int ProcessId { get; }
        event Action Exited;
        Task<bool> Recheck(CancellationToken cancellation);
        Task Stop();
        void RefreshAccess(DeviceProfile profile);
    }

    /// <summary>
    /// Start takes a profile and a cancellation token, and Start and Stop are awaited while Clear
    /// is synchronous.
    /// </summary>
    internal interface IBrokerRuntime
    {
        bool Active { get; }
        bool Connected { get; }
        bool AccessCurrent { get; }
        string Error { get; }
        string Diagnostic { get; }
        Task Start(DeviceProfile profile, CancellationToken cancellation);
        Task Stop();
        void Clear();
    }
}
