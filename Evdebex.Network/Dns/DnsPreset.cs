/*
 * Describes one public DNS provider the Network page offers: its id, brand name, the resource key
 * of its description and its IPv4 and IPv6 server lists.
 */
namespace Evdebex.Network.Dns;

/// <summary>Hazır bir DNS sağlayıcısı. <see cref="IPv4"/> hiçbir zaman boş değildir.</summary>
public sealed record DnsPreset(
    string Id,
    string Name,
    string DescriptionKey,
    IReadOnlyList<string> IPv4,
    IReadOnlyList<string> IPv6);
