/*
 * Plans a DNS server change for one adapter as a required IPv4 step and an optional IPv6 step.
 * Each step is a dns target at administrator privilege that carries the server list as JSON. The
 * id is derived from the adapter, and applicability depends only on the Windows build.
 */
using Evdebex.Core.Changes;
using Evdebex.Network.Dns;

namespace Evdebex.Optimization.Catalog;

/// <summary>
/// The DNS servers of one adapter. IPv4 and IPv6 are separate steps, because a
/// change can fail on one and succeed on the other and the rollback has to know
/// whose value was captured where.
/// </summary>
public sealed class DnsChangeAction : IOptimizationAction
{
    public DnsChangeAction(Guid adapter, IReadOnlyList<string> ipv4, IReadOnlyList<string>? ipv6)
    {
        // IPv4 must not be null, but an empty list is accepted and passed on unchanged; IPv6 may
        // be null.
        ArgumentNullException.ThrowIfNull(ipv4);
        Adapter = adapter;
        IPv4 = ipv4;
        IPv6 = ipv6;
    }

    public Guid Adapter { get; }
    public IReadOnlyList<string> IPv4 { get; }

    /// <summary>Null means "leave IPv6 alone" - not every network has IPv6.</summary>
    public IReadOnlyList<string>? IPv6 { get; }

    // One action id per adapter.
    public string Id => IdFor(Adapter);
    public string TitleKey => "Dns_ActionTitle";
    public string DescriptionKey => "Dns_ActionDesc";
    public string SideEffectsKey => "Dns_ActionSide";
    public OptimizationCategory Category => OptimizationCategory.Network;

    // Changing the resolver changes every name lookup afterwards, and the captured
    // value restores exactly what was there - including "automatic". Nothing is
    // deleted or replaced without that capture, so this stays at Low.
    public RiskLevel Risk => RiskLevel.Low;

    public bool RequiresRestart => false;

    /// <summary>
    /// The B format wraps the hyphenated GUID in braces, so the same adapter always yields the same
    /// id and different adapters never share one.
    /// </summary>
    public static string IdFor(Guid adapter) => $"dns.{adapter:B}";

    // Requires Windows build 19041 or newer.
    public bool IsApplicable(SystemProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return profile.WindowsBuild >= DnsServerHandler.MinimumBuild;
    }

    public IReadOnlyList<PlannedChange> PlanChanges()
    {
        var changes = new List<PlannedChange>
        {
            new(new ChangeTarget("dns", DnsTargets.Path(Adapter, DnsFamily.IPv4), PrivilegeLevel.Administrator),
                new DnsServerState(IPv4).ToJson()),
        };
        // When IPv6 is null only one change is planned, so the IPv6 setting is never captured,
        // written or reverted.
        if (IPv6 is not null)
        {
            changes.Add(new PlannedChange(
                new ChangeTarget("dns", DnsTargets.Path(Adapter, DnsFamily.IPv6), PrivilegeLevel.Administrator),
                new DnsServerState(IPv6).ToJson()));
        }

        return changes;
    }
}
