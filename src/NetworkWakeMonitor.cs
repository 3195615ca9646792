/*
 * Calls a callback when the machine's non-tunnel network adapters change, or when the system
 * suspends or resumes. Address and availability events both recompute a fingerprint of adapter
 * ids, states and addresses, and they notify only when it differs from the stored one. Power
 * events notify without any check. One lock guards the fingerprint and the disposed flag, so
 * events that arrive after Dispose are dropped.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace Quaratra;

internal sealed class NetworkWakeMonitor : IDisposable
{
    private readonly object gate = new();
    private readonly Action changed;
    private readonly bool powerEvents;
    private string fingerprint;
    private bool disposed;

    internal NetworkWakeMonitor(Action changed, bool powerEvents = true)
    {
        this.changed = changed;
        this.powerEvents = powerEvents;
        // The baseline is taken before subscribing, so the first event is compared against the
        // state at construction.
        fingerprint = Fingerprint();
        NetworkChange.NetworkAddressChanged += AddressChanged;
        NetworkChange.NetworkAvailabilityChanged += AvailabilityChanged;
        if (powerEvents) SystemEvents.PowerModeChanged += PowerChanged;
    }

    private void AddressChanged(object sender, EventArgs args)
    {
        // The fingerprint is computed before the lock is taken, so only the compare-and-store step
        // runs under the lock.
        var next = Fingerprint();
        lock (gate) if (!disposed && next != fingerprint) fingerprint = next; else return;
        Notify();
    }
    private void AvailabilityChanged(object sender, NetworkAvailabilityEventArgs args) => AddressChanged(sender, EventArgs.Empty);
    private void PowerChanged(object sender, PowerModeChangedEventArgs args)
    {
        if (args.Mode == PowerModes.Resume || args.Mode == PowerModes.Suspend) Notify();
    }
    private void Notify()
    {
        lock (gate) if (disposed) return;
        // The callback runs outside the lock, and any exception it throws is swallowed, so it
        // never reaches the code that raised the event.
        try { changed(); }
        catch { }
    }

    internal static bool IncludeAdapter(NetworkInterfaceType type, string name)
    {
        // Adapters whose name starts with "Quaratra", case-insensitively, are ignored so the client's
        // own adapter cannot trigger notifications.
        return type != NetworkInterfaceType.Tunnel && type != NetworkInterfaceType.Loopback &&
            !(name ?? "").StartsWith("Quaratra", StringComparison.OrdinalIgnoreCase);
    }

    private static string Fingerprint()
    {
        try
        {
            // Adapters, and each adapter's addresses, are sorted ordinally, so a change in
            // enumeration order alone never changes the fingerprint.
            return string.Join("|", NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => IncludeAdapter(n.NetworkInterfaceType, n.Name))
                .Select(n => n.Id + ":" + n.OperationalStatus + ":" + string.Join(",", n.GetIPProperties().UnicastAddresses
                    .Select(a => a.Address.ToString()).OrderBy(a => a, StringComparer.Ordinal)))
                .OrderBy(n => n, StringComparer.Ordinal));
        }
        catch { return "unavailable"; }
    }

    public void Dispose()
    {
        lock (gate) { if (disposed) return; disposed = true; }
        NetworkChange.NetworkAddressChanged -= AddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= AvailabilityChanged;
        if (powerEvents) SystemEvents.PowerModeChanged -= PowerChanged;
    }
}
