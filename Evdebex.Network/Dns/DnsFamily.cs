/*
 * Declares the two address families with explicit, fixed values.
 */
namespace Evdebex.Network.Dns;

/// <summary>Which address family a resolved address belongs to. Append-only ABI.</summary>
public enum DnsFamily
{
    IPv4 = 0,
    IPv6 = 1,
}
