/*
 * Holds one adapter's DNS server list for one address family, as DnsServerHandler captures and
 * applies it. An empty list means the servers come automatically (DHCP). The JSON form,
 * {"Servers":[...]}, is kept in the change journal and compared later, so it stays stable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evdebex.Network.Dns;

/// <summary>Bir arayüzün bir adres ailesi için DNS sunucu listesi.</summary>
public sealed record DnsServerState(IReadOnlyList<string> Servers)
{
    /// <summary>Liste boşsa sunucular otomatik (DHCP) gelir.</summary>
    [JsonIgnore]
    public bool IsAutomatic => Servers.Count == 0;

    /// <summary>
    /// Malformed JSON surfaces as JsonException from the serializer; the literal null, a missing
    /// list or a null entry throws FormatException.
    /// </summary>
    public static DnsServerState Parse(string json) =>
        JsonSerializer.Deserialize<DnsServerState>(json) is { Servers: { } servers } state && !servers.Contains(null!)
            ? state
            : throw new FormatException("Boş veya eksik DNS durumu.");

    public string ToJson() => JsonSerializer.Serialize(this);
}
