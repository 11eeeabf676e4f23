/*
 * Builds and splits the change-target path of one adapter's DNS list: the braced adapter GUID, a
 * '|' and the family suffix "v4" or "v6", the form ChangePolicy.ValidateDns accepts.
 */
using System.Globalization;

namespace Evdebex.Network.Dns;

/// <summary>DNS hedef yolu: <c>{adapter-guid}|v4</c> veya <c>{adapter-guid}|v6</c>.</summary>
public static class DnsTargets
{
    public static string Path(Guid adapter, DnsFamily family) =>
        adapter.ToString("B", CultureInfo.InvariantCulture) + (family == DnsFamily.IPv4 ? "|v4" : "|v6");

    /// <summary>
    /// The part before the last '|' must be a braced GUID and the suffix exactly "v4" or "v6".
    /// </summary>
    public static bool TryParse(string path, out Guid adapter, out DnsFamily family)
    {
        family = DnsFamily.IPv4;
        int separator = path.LastIndexOf('|');
        if (separator < 0 || !Guid.TryParseExact(path[..separator], "B", out adapter))
        {
            adapter = Guid.Empty;
            return false;
        }

        switch (path[(separator + 1)..])
        {
            case "v4": return true;
            case "v6": family = DnsFamily.IPv6; return true;
            default: adapter = Guid.Empty; return false;
        }
    }
}
