/*
 * Hands out the change handler for each kind that changes the system: registry values, service
 * start modes, running services, the power plan, DNS servers and the GoodbyeDPI service. The
 * kinds "memory", "update" and "repair" are only journal records and have no handler.
 */
using Evdebex.Core.Changes;
using Evdebex.Network.Dns;
using Evdebex.SystemOps.Discord;
using Evdebex.SystemOps.Power;
using Evdebex.SystemOps.RegistryValues;
using Evdebex.SystemOps.Services;

namespace Evdebex.SystemOps;

public static class ChangeHandlers
{
    /// <summary>An unknown kind, or one without a handler, throws ChangeException.</summary>
    public static IChangeHandler Get(string kind) => kind switch
    {
        ChangeKinds.RegistryValue => new RegistryValueHandler(),
        ChangeKinds.ServiceStartup => new ServiceStartHandler(),
        ChangeKinds.ServiceRuntime => new ServiceRuntimeHandler(),
        ChangeKinds.PowerScheme => new PowerSchemeHandler(),
        ChangeKinds.DnsServers => new DnsServerHandler(),
        ChangeKinds.DpiService => new GoodbyeDpiHandler(),
        _ => throw new ChangeException("Desteklenmeyen değişiklik türü: " + kind)
    };
}
