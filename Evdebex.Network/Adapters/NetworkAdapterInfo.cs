using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Evdebex.Network.Adapters;

/// <summary>
/// A snapshot of one network adapter, as produced by <see cref="NetworkAdapters"/>.
/// </summary>
public sealed record NetworkAdapterInfo(
    Guid Id,
    string Name,
    string Description,
    NetworkInterfaceType Type,
    long SpeedBitsPerSecond,
    IReadOnlyList<string> IPv4Addresses,
    IReadOnlyList<string> IPv6Addresses,
    IReadOnlyList<string> Gateways,
    // <c>IPv4Dhcp</c> is <b>null when unknown</b> (no IPv4 support, or the IPv4 properties could
    // not be read) — never guess.
    bool? IPv4Dhcp,
    IReadOnlyList<string> EffectiveDnsV4,
    IReadOnlyList<string> EffectiveDnsV6,
    bool SupportsIPv4,
    bool SupportsIPv6,
    // True when the adapter holds at least one 169.254/16 APIPA address and no routable IPv4: the
    // signature of a failed DHCP handshake.
    bool HasLinkLocalIPv4Only)
{
    /// <summary>True when any of the gateway addresses is an IPv4 address.</summary>
    public bool HasIPv4Gateway =>
        Gateways.Any(g => System.Net.IPAddress.TryParse(g, out var gateway)
                          && gateway.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

    /// <summary>
    /// True when the adapter type is <see cref="NetworkInterfaceType.Wireless80211"/>; false for
    /// everything else.
    /// </summary>
    public bool IsWireless => Type == NetworkInterfaceType.Wireless80211;
}
