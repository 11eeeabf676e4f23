/*
 * The list of well-known public DNS resolvers, each within DnsServerHandler.Validate's rules, and
 * Match, which finds the preset an adapter's IPv4 server list belongs to.
 */
namespace Evdebex.Network.Dns;

/// <summary>Bilinen genel DNS sağlayıcıları.</summary>
public static class DnsPresets
{
    public static IReadOnlyList<DnsPreset> All { get; } =
    [
        new("Cloudflare", "Cloudflare", "Dns_Cloudflare_Desc",
            ["1.1.1.1", "1.0.0.1"], ["2606:4700:4700::1111", "2606:4700:4700::1001"]),
        new("Google", "Google", "Dns_Google_Desc",
            ["8.8.8.8", "8.8.4.4"], ["2001:4860:4860::8888", "2001:4860:4860::8844"]),
        new("Quad9", "Quad9", "Dns_Quad9_Desc",
            ["9.9.9.9", "149.112.112.112"], ["2620:fe::fe", "2620:fe::9"]),
        new("OpenDNS", "OpenDNS", "Dns_OpenDns_Desc",
            ["208.67.222.222", "208.67.220.220"], ["2620:119:35::35", "2620:119:53::53"]),
        new("AdGuard", "AdGuard DNS", "Dns_AdGuard_Desc",
            ["94.140.14.14", "94.140.15.15"], ["2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff"]),
    ];

    /// <summary>
    /// The preset whose IPv4 list holds exactly these servers, in any order; null when none does
    /// (an empty, automatic list never matches).
    /// </summary>
    public static DnsPreset? Match(IReadOnlyList<string> servers) =>
        All.FirstOrDefault(p => p.IPv4.Count == servers.Count &&
                                p.IPv4.All(a => servers.Contains(a, StringComparer.OrdinalIgnoreCase)));
}
