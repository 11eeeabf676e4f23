/*
 * Holds the fixed size limits and the checks the updater applies to addresses, version strings,
 * SHA-256 hex text and assembly versions. Every method is a standalone check or conversion with no
 * shared state.
 */
using System.Globalization;
using System.Net;
using System.Reflection;

namespace Evdebex.Updates;

public static class UpdateRules
{
    public const string ProductName = "OxPerf";
    public const int MaxManifestBytes = 64 * 1024;
    public const long MaxSetupBytes = 300L * 1024 * 1024;

    /// <summary>
    /// HTTPS is always accepted. Plain HTTP is accepted only for a loopback host, given by name or
    /// as a literal IPv4 or IPv6 address; the brackets are trimmed so "[::1]" parses. Relative URIs
    /// and any URI carrying user info are rejected.
    /// </summary>
    public static bool IsAllowedAddress(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (!uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.UserInfo)) return false;
        if (uri.Scheme == Uri.UriSchemeHttps) return true;
        return uri.Scheme == Uri.UriSchemeHttp
            && (uri.IsLoopback
                || (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address)
                    && IPAddress.IsLoopback(address)));
    }

    public static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrEmpty(text) || text.Length > 20) return false;
        var parts = text.Split('.');
        if (parts.Length != 3) return false;
        var values = new int[3];
        for (var i = 0; i < 3; i++)
        {
            if (parts[i].Length is < 1 or > 5 || !parts[i].All(char.IsAsciiDigit)) return false;
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture,
                out values[i])) return false;
        }
        version = new Version(values[0], values[1], values[2]);
        return true;
    }

    public static bool IsValidSha256(string? hex)
    {
        // Only lowercase hex matches, the same form as the lowercase digests UpdateService
        // compares ordinally.
        return hex is { Length: 64 } && hex.All(c =>
            char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');
    }

    public static Version CurrentVersion(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var version = assembly.GetName().Version ?? new Version(0, 0, 0);
        // Drops the revision and turns an unset build of -1 into 0, so an assembly version of 1.4
        // becomes 1.4.0 and lines up with three-part manifest versions.
        return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
    }
}
