using System;
using System.Net.NetworkInformation;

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
