/*
 * Builds the list of usable network adapters. List walks the OS interface enumeration and drops
 * interfaces that are down, loopback or tunnel, or that lack a Tcpip registry key. It turns each
 * remaining adapter into a NetworkAdapterInfo through Describe, keeps those with some IPv4
 * presence or a gateway, and sorts them. NameOf is a separate lookup from an adapter GUID back to
 * its display name. The helpers hold no state, so the methods can be called in any order and share
 * nothing between calls.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Evdebex.Network.Adapters;

/// <summary>
/// Enumerates the machine's network adapters. A static helper (no per-call state), so a plain static
/// class.
/// </summary>
public static class NetworkAdapters
{
    /// <summary>
    /// Returns a new list on every call, which is empty when no adapter passes the filters. A
    /// NetworkInformationException while describing one adapter drops only that adapter.
    /// </summary>
    public static IReadOnlyList<NetworkAdapterInfo> List()
    {
        var adapters = new List<NetworkAdapterInfo>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Skip interfaces that aren't actually usable end-to-end.
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            // Every query below is keyed by the adapter GUID. A malformed Id means there's
            // nothing to query, and that's a skip, not a crash.
            if (!Guid.TryParse(nic.Id, out var id))
            {
                continue;
            }

            try
            {
                // Scope to interfaces that actually have a TCP/IP stack configuration. A Wi-Fi NIC
                // with no addresses yet (radio off, disconnected) still passes — hence the structural
                // config probe rather than a look at the addresses.
                if (!HasTcpipConfiguration(id))
                {
                    continue;
                }

                // Describe is reached only after the registry probe has passed, so every described
                // adapter has a Tcpip interface key.
                var info = Describe(nic, id);

                // Has a routable IPv4 address, only a link-local one (169.254), or at least a gateway.
                if (info.IPv4Addresses.Count > 0 || info.HasLinkLocalIPv4Only || info.Gateways.Count > 0)
                {
                    adapters.Add(info);
                }
            }
            catch (NetworkInformationException)
            {
                // An adapter we can't describe is an adapter we can't present — drop it, don't
                // let one malformed entry take down the whole enumeration.
            }
        }

        // IPv4 gateway first (that's the path the rest of the stack needs), then Ethernet/Wi-Fi
        // adapters, then a deterministic by-name tie-break independent of OS enumeration order.
        return adapters.OrderByDescending(a => a.HasIPv4Gateway)
                       .ThenByDescending(a => a.Type is NetworkInterfaceType.Ethernet
                                                  or NetworkInterfaceType.Wireless80211
                                                  or NetworkInterfaceType.GigabitEthernet)
                       .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                       .ToList();
    }

    /// <summary>
    /// Resolve an adapter GUID to its friendly name, falling back to the braced "{guid}"
    /// spelling when the adapter enumeration no longer contains it.
    /// </summary>
    public static string NameOf(Guid id)
    {
        // The first adapter whose Id parses to the same GUID wins. A NetworkInformationException
        // during enumeration ends the search and leads to the braced-GUID result instead of
        // propagating.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (Guid.TryParse(nic.Id, out var candidate) && candidate == id)
                {
                    return nic.Name;
                }
            }
        }
        catch (NetworkInformationException)
        {
            // fall through to the GUID fallback below
        }

        // The "B" format puts braces around the hyphenated GUID, the same spelling
        // HasTcpipConfiguration uses for the registry key name.
        return id.ToString("B", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Map one adapter onto the info record. The DHCP flag is <c>null</c> (unknown) when the adapter
    /// has no IPv4 support or its IPv4 properties can't be read, rather than guessing.
    /// </summary>
    private static NetworkAdapterInfo Describe(NetworkInterface nic, Guid id)
    {
        // The properties are read once, so the address, gateway and DNS lists below all come from
        // this one snapshot.
        var props = nic.GetIPProperties();

        var ipv4 = new List<string>();
        var ipv6 = new List<string>();
        // 169.254.x.x addresses are counted rather than listed, so they never appear in
        // IPv4Addresses but still decide HasLinkLocalIPv4Only.
        var linkLocalV4Count = 0;
        foreach (var unicast in props.UnicastAddresses)
        {
            var address = unicast.Address;
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                if (IsLinkLocalV4(address))
                {
                    linkLocalV4Count++;
                }
                else
                {
                    ipv4.Add(address.ToString());
                }
            }
            else if (address.AddressFamily == AddressFamily.InterNetworkV6
                     && !address.IsIPv6LinkLocal && !address.IsIPv6SiteLocal)
            {
                // IPv6 link-local and site-local addresses were filtered out by the condition
                // above. The remaining IPv6 addresses are kept with any %zone suffix removed.
                ipv6.Add(StripScope(address));
            }
        }

        // Stays null when IPv4 is unsupported, when GetIPv4Properties returns null, or when
        // reading it throws.
        bool? dhcp = null;
        if (nic.Supports(NetworkInterfaceComponent.IPv4))
        {
            try
            {
                dhcp = props.GetIPv4Properties()?.IsDhcpEnabled;
            }
            catch (NetworkInformationException)
            {
                // Left unknown (null) — the configuration hint degrades, the check doesn't die.
            }
        }

        return new NetworkAdapterInfo(
            Id: id,
            Name: nic.Name,
            Description: nic.Description,
            Type: nic.NetworkInterfaceType,
            SpeedBitsPerSecond: nic.Speed,
            IPv4Addresses: ipv4,
            IPv6Addresses: ipv6,
            Gateways: props.GatewayAddresses.Select(g => g.Address)
                .Where(a => !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any))
                .Select(StripScope)
                .ToList(),
            IPv4Dhcp: dhcp,
            EffectiveDnsV4: props.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString()).ToList(),
            EffectiveDnsV6: props.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6SiteLocal)
                .Select(StripScope).ToList(),
            SupportsIPv4: nic.Supports(NetworkInterfaceComponent.IPv4),
            SupportsIPv6: nic.Supports(NetworkInterfaceComponent.IPv6),
            HasLinkLocalIPv4Only: ipv4.Count == 0 && linkLocalV4Count > 0);
    }

    /// <summary>
    /// The adapter has a TCP/IP stack configuration: the per-interface Tcpip registry key
    /// (braced GUID spelling) exists.
    /// </summary>
    private static bool HasTcpipConfiguration(Guid id)
    {
        // The single-argument OpenSubKey opens the key read-only and returns null when it is
        // missing, so existence is the whole test. The key is disposed on return.
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\"
            + id.ToString("B", CultureInfo.InvariantCulture));
        return key is not null;
    }

    private static bool IsLinkLocalV4(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        return bytes[0] == 169 && bytes[1] == 254;
    }

    /// <summary>Drop a "%zone" scope id: it reads as noise in a report and isn't re-parseable across machines.</summary>
    private static string StripScope(IPAddress ip)
    {
        // Example: fe80::1%12 becomes fe80::1, and text without '%' is returned unchanged.
        var text = ip.ToString();
        var scope = text.IndexOf('%', StringComparison.Ordinal);
        return scope >= 0 ? text[..scope] : text;
    }
}
