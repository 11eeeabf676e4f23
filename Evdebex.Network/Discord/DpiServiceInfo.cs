using System.Runtime.Versioning;

using Microsoft.Win32;

namespace Evdebex.Network.Discord;

/// <summary>Kurulu sabitleme servisinin anlık görünümü.</summary>
/// <param name="StartType">
/// Hizmet başlangıç türü: 2 = otomatik, 3 = el ile, 4 = devre dışı.
/// </param>
/// <param name="DnsRedirect">
/// <c>DNSRedirect</c> değeri ya da yoksa <c>null</c>.
/// </param>
public sealed record DpiServiceInfo(
    string Name,
    string ExecutablePath,
    string? Arguments,
    int StartType,
    bool Running,
    string? DnsRedirect)
{
    /// <summary>Başlangıç türü otomatik mi?</summary>
    public bool StartsAutomatically => StartType == 2;
}
