using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Quaratra;

internal sealed class OutboundInterface
{
    internal string Name=null; internal string Kind=null; internal uint Index; internal string SourceIpv4=null;
    internal bool? ForwardingEnabled; internal bool? WeakHostSend;
}

/// <summary>
/// Source addresses keep every candidate address, while Ipv4 and Up are flags used for selection.
/// </summary>
internal sealed class OutboundInterfaceCandidate
{
    internal string Name=null; internal uint Index; internal bool Up; internal bool Ipv4;
    internal NetworkInterfaceType Type; internal string[] SourceAddresses;
}

/// <summary>
/// Finds the physical Internet uplink that Xray's outbounds bind to, and reads the IPv4 route and
/// interface facts the full-VPN diagnostics need.
/// </summary>
internal static class OutboundInterfaceSelection
{
    [StructLayout(LayoutKind.Sequential)]
    struct ForwardRow { internal uint Dest, Mask, Policy, NextHop, IfIndex, Type, Proto, Age, NextHopAS, Metric1, Metric2, Metric3, Metric4, Metric5; }
    [DllImport("iphlpapi.dll")] static extern int GetBestInterface(uint destination, out uint index);
    [DllImport("iphlpapi.dll")] static extern int GetIpForwardTable(IntPtr table, ref int size, bool order);
    [DllImport("iphlpapi.dll")] static extern int GetIpInterfaceEntry([In, Out] byte[] row);

    /// <summary>
    /// The uplink is the first interface holding a default route that is up, has IPv4 and a valid
    /// source address. The TUN's own 172.31.253.1 is no valid source, so the tunnel's default
    /// route never replaces the physical uplink. Throws when there is no uplink.
    /// </summary>
    internal static OutboundInterface Resolve()
    {
        OutboundInterfaceCandidate[] candidates = Candidates();
        foreach (uint index in DefaultRouteInterfaces())
            foreach (OutboundInterfaceCandidate candidate in candidates)
            {
                string source = candidate.Index == index && candidate.Up && candidate.Ipv4
                    ? candidate.SourceAddresses.FirstOrDefault(OutboundSourceBinding.ValidSource) : null;
                if (source == null) continue;
                // Every Ethernet flavour (Ethernet, FastEthernetT, GigabitEthernet...) is wired.
                string kind = candidate.Type.ToString().Contains("Ethernet") ? "ethernet"
                    : candidate.Type == NetworkInterfaceType.Wireless80211 ? "wifi" : candidate.Type == NetworkInterfaceType.Ppp ? "ppp" : "other";
                return new OutboundInterface { Name = candidate.Name, Kind = kind, Index = candidate.Index, SourceIpv4 = source };
            }
        throw new InvalidOperationException("Не найдено активное подключение к интернету.");
    }

    /// <summary>The uplink still has the same name, index and source address.</summary>
    internal static bool IsCurrent(OutboundInterface value)
    {
        if (value == null) return false;
        OutboundInterface now;
        try { now = Resolve(); }
        catch (InvalidOperationException) { return false; }
        return now.Index == value.Index && now.Name == value.Name && now.SourceIpv4 == value.SourceIpv4;
    }

    static OutboundInterfaceCandidate[] Candidates()
    {
        return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.Supports(NetworkInterfaceComponent.IPv4)).Select(n =>
        {
            IPInterfaceProperties properties = n.GetIPProperties();
            return new OutboundInterfaceCandidate { Name = n.Name, Index = (uint)properties.GetIPv4Properties().Index,
                Up = n.OperationalStatus == OperationalStatus.Up, Ipv4 = properties.UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork),
                Type = n.NetworkInterfaceType, SourceAddresses = properties.UnicastAddresses.Select(a => a.Address.ToString()).ToArray() };
        }).ToArray();
    }

    /// <summary>
    /// Interface indexes with an IPv4 default route, best metric first. Mono has no iphlpapi, so
    /// there an interface with an IPv4 gateway counts.
    /// </summary>
    static IEnumerable<uint> DefaultRouteInterfaces()
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.Supports(NetworkInterfaceComponent.IPv4)
                && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                .Select(n => (uint)n.GetIPProperties().GetIPv4Properties().Index).ToArray();
        return Routes().Where(r => r.Dest == 0 && r.Mask == 0).OrderBy(r => r.Metric1).Select(r => r.IfIndex).ToArray();
    }

    static ForwardRow[] Routes()
    {
        int size = 0;
        GetIpForwardTable(IntPtr.Zero, ref size, false);
        IntPtr table = Marshal.AllocHGlobal(size);
        try
        {
            if (GetIpForwardTable(table, ref size, false) != 0) return new ForwardRow[0];
            ForwardRow[] rows = new ForwardRow[Marshal.ReadInt32(table)];
            for (int i = 0; i < rows.Length; i++)
                rows[i] = (ForwardRow)Marshal.PtrToStructure(table + 4 + i * Marshal.SizeOf(typeof(ForwardRow)), typeof(ForwardRow));
            return rows;
        }
        finally { Marshal.FreeHGlobal(table); }
    }

    /// <summary>
    /// Index of the interface the best IPv4 route to ip uses; a non-zero via limits the lookup to
    /// that interface's routes. Zero means no route.
    /// </summary>
    internal static uint RouteInterface(string ip, uint via)
    {
        uint destination = BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes(), 0);
        if (via == 0) return GetBestInterface(destination, out uint index) == 0 ? index : 0;
        // Longest prefix wins, then the lower metric; addresses and masks are in network order.
        return Routes().Where(r => r.IfIndex == via && (destination & r.Mask) == r.Dest)
            .OrderByDescending(r => BitCount(r.Mask)).ThenBy(r => r.Metric1).Select(r => r.IfIndex).FirstOrDefault();
    }

    static int BitCount(uint mask) { int bits = 0; for (; mask != 0; mask &= mask - 1) bits++; return bits; }

    internal static bool? ReadForwarding(uint index) { return ReadInterfaceFlag(index, 41); }
    internal static bool? ReadWeakHostSend(uint index) { return ReadInterfaceFlag(index, 42); }

    /// <summary>
    /// Reads one BOOLEAN of the IPv4 MIB_IPINTERFACE_ROW (168 bytes: Family at 0, InterfaceIndex at
    /// 16, ForwardingEnabled at 41, WeakHostSend at 42). Null when the entry cannot be read.
    /// </summary>
    static bool? ReadInterfaceFlag(uint index, int offset)
    {
        byte[] row = new byte[168];
        row[0] = 2; // AF_INET
        BitConverter.GetBytes(index).CopyTo(row, 16);
        if (GetIpInterfaceEntry(row) != 0) return null;
        return row[offset] != 0;
    }
}
