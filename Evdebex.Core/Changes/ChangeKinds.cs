/*
 * Holds the string constants naming each change kind, plus fixed path segments for targets that
 * exist only once. Producers of targets and the handlers for each kind share these same wire
 * values.
 */
namespace Evdebex.Core.Changes;

/// <summary>Wire constants for the change kinds the executor knows how to handle.</summary>
public static class ChangeKinds
{
    /// <summary>
    /// Handlers report these values through IChangeHandler.Kind, so renaming a constant must be
    /// matched on the handler side.
    /// </summary>
    public const string RegistryValue = "registry";

    public const string ServiceStartup = "service";

    public const string PowerScheme = "powerscheme";

    /// <summary>Stable path segments for singleton managed targets.</summary>
    public const string PowerSchemeActivePath = "active";

    public const string DnsServers = "dns";

    public const string DpiService = "dpi";

    public const string DpiServicePath = "EvdebexGoodbyeDPI";

    public const string ServiceRuntime = "service-run";

    public const string MemoryClean = "memory";

    public const string MemorySummaryPath = "summary";

    public const string AppUpdate = "update";

    public const string AppUpdateVersionPath = "version";

    public const string Repair = "repair";
}
