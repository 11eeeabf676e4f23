/*
 * Defines the fixed set of bypass profiles and translates between a profile plus scope and the
 * exact service command line. CommandLine builds the quoted executable path followed by the
 * profile's arguments, and adds a blacklist file for the Discord scope. Parse inverts it by trying
 * every profile and scope pair, so only strings that CommandLine could produce are recognised.
 * WithDns maps a profile to its DNS-redirecting counterpart by exact argument text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evdebex.SystemOps.Discord;

/// <summary>
/// A single bypass profile: the GoodbyeDPI command-line arguments it uses.
/// </summary>
public sealed record DpiMethod(string Id, string Arguments)
{
    /// <summary>True when the arguments redirect DNS to YandexDNS.</summary>
    public bool RedirectsDns => Arguments.Contains("--dns-addr", StringComparison.Ordinal);
    /// <summary>
    /// Resource keys for the profile's localized title and description, built from Id.
    /// </summary>
    public string TitleKey => "Dpi_Method_" + Id;
    public string DescriptionKey => "Dpi_Method_" + Id + "_Desc";
}

public static class GoodbyeDpiMethods
{
    /// <summary>
    /// These values are repeated as literals inside YandexDns rather than referenced, so the two
    /// must be kept equal by hand.
    /// </summary>
    public const string DnsAddressV4 = "77.88.8.8";
    public const string DnsAddressV6 = "2a02:6b8::feed:0ff";
    public const int DnsPort = 1253;

    private const string YandexDns =
        "--dns-addr 77.88.8.8 --dns-port 1253 --dnsv6-addr 2a02:6b8::feed:0ff --dnsv6-port 1253";

    // Alt1–Alt6 from GoodbyeDPI-Turkey 0.2.3rc3-turkey.
    // Exposed in this fixed order.
    public static IReadOnlyList<DpiMethod> All { get; } =
    [
        new("Default", "-5 --set-ttl 5 " + YandexDns),
        new("Alt1", "--set-ttl 3"),
        new("Alt2", "-5"),
        new("Alt3", "--set-ttl 3 " + YandexDns),
        new("Alt4", "-5 " + YandexDns),
        new("Alt5", "-9 " + YandexDns),
        new("Alt6", "-9"),
    ];

    /// <summary>
    /// Default is whichever profile comes first, so reordering All changes it.
    /// </summary>
    public static DpiMethod Default => All[0];

    /// <summary>
    /// Ordinal, case-sensitive match on Id; an unknown or null id gives null.
    /// </summary>
    public static DpiMethod? Find(string id) => All.FirstOrDefault(m => m.Id == id);

    /// <summary>Chooses the YandexDNS-carrying variant of a method, or the default method.</summary>
    public static DpiMethod WithDns(DpiMethod method)
    {
        ArgumentNullException.ThrowIfNull(method);
        if (method.RedirectsDns) return method;
        // The DNS arguments are appended after one space; for example, Alt1 "--set-ttl 3" becomes
        // exactly Alt3's arguments, Alt2 "-5" matches Alt4 and Alt6 "-9" matches Alt5.
        string redirected = method.Arguments + " " + YandexDns;
        // With no exact match the method falls back to Default, which already redirects DNS.
        return All.FirstOrDefault(m => m.Arguments == redirected) ?? Default;
    }

    public static string CommandLine(DpiMethod method, DpiScope scope)
    {
        ArgumentNullException.ThrowIfNull(method);
        // The executable path is quoted so that spaces in it survive, and the arguments follow
        // after a single space.
        string command = "\"" + GoodbyeDpiPackage.ExecutablePath + "\" " + method.Arguments;
        // The All scope adds nothing, while the Discord scope passes the Discord list file as a
        // quoted --blacklist argument.
        return scope == DpiScope.Discord
            ? command + " --blacklist \"" + GoodbyeDpiPackage.DiscordListPath + "\""
            : command;
    }

    /// <summary>
    /// Recognises a command line produced by OxPerf; a hand-edited one is not
    /// claimed, and the change then shows as modified by another tool.
    /// </summary>
    public static (DpiMethod Method, DpiScope Scope)? Parse(string commandLine)
    {
        ArgumentNullException.ThrowIfNull(commandLine);
        // Tries all fourteen profile and scope pairs; only the input is trimmed and the comparison
        // ignores case, so any other spacing or argument order is not recognised.
        foreach (DpiMethod method in All)
            foreach (DpiScope scope in new[] { DpiScope.Discord, DpiScope.All })
                if (string.Equals(commandLine.Trim(), CommandLine(method, scope), StringComparison.OrdinalIgnoreCase))
                    return (method, scope);
        return null;
    }
}
