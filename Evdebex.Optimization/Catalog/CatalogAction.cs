/*
 * Defines the catalog's actions as planners only: each turns its constructor arguments into an
 * ordered list of planned changes and never reads or writes the system. A planned change is a
 * target kind, path and privilege, plus a desired state serialized as JSON. The shared base
 * derives the id and resource keys from the name and holds the category, risk and restart flag.
 * Registry, service start mode and power plan actions extend that base, while the network access
 * action implements the interface directly with its own fixed keys. The order of the returned list
 * is the order in which the runner applies the changes and, reversed, rolls them back.
 */
using Evdebex.Core.Changes;
using Evdebex.SystemOps.Discord;
using Evdebex.SystemOps.Power;
using Evdebex.SystemOps.RegistryValues;
using Evdebex.SystemOps.Services;

namespace Evdebex.Optimization.Catalog;

/// <summary>
/// Base for the shipped catalog. An action is just what it would do - planning
/// never touches the system, which is what lets the UI preview and a dry-run use
/// the exact planning code the execution path uses.
/// </summary>
public abstract class CatalogAction : IOptimizationAction
{
    protected CatalogAction(string name, OptimizationCategory category, RiskLevel risk, bool requiresRestart)
    {
        Name = name;
        Category = category;
        Risk = risk;
        RequiresRestart = requiresRestart;
    }

    public string Name { get; }
    /// <summary>
    /// For the name Foo, the id is perf.Foo and the keys are Act_Foo_Title, Act_Foo_Desc and
    /// Act_Foo_Side, so two actions with the same name would share an id and keys.
    /// </summary>
    public string Id => $"perf.{Name}";
    public string TitleKey => $"Act_{Name}_Title";
    public string DescriptionKey => $"Act_{Name}_Desc";
    public string SideEffectsKey => $"Act_{Name}_Side";
    public OptimizationCategory Category { get; }
    public RiskLevel Risk { get; }
    public bool RequiresRestart { get; }

    /// <summary>
    /// Applicable on every profile unless a subclass narrows it.
    /// </summary>
    public virtual bool IsApplicable(SystemProfile profile) => true;

    public abstract IReadOnlyList<PlannedChange> PlanChanges();
}

/// <summary>Registry-backed actions: every value captured before it is written.</summary>
public sealed class RegistryTweakAction(
    string name,
    OptimizationCategory category,
    RiskLevel risk,
    bool requiresRestart,
    Func<SystemProfile, bool>? applicable,
    params (string Path, RegistryValueState Desired, PrivilegeLevel Privilege)[] values) : CatalogAction(name, category, risk, requiresRestart)
{
    /// <summary>
    /// A null predicate means the action applies to every profile.
    /// </summary>
    public override bool IsApplicable(SystemProfile profile) => applicable?.Invoke(profile) ?? true;

    /// <summary>
    /// One registry change per value tuple, in the order given, and each value keeps its own
    /// privilege level.
    /// </summary>
    public override IReadOnlyList<PlannedChange> PlanChanges() =>
        values.Select(v => new PlannedChange(
            new ChangeTarget("registry", v.Path, v.Privilege), v.Desired.ToJson())).ToList();
}

/// <summary>
/// Service start mode for one or more services.
/// </summary>
public sealed class ServiceStartupAction(
    string name,
    OptimizationCategory category,
    RiskLevel risk,
    params (string ServiceName, ServiceStartMode Mode)[] services) : CatalogAction(name, category, risk, requiresRestart: true)
{
    /// <summary>
    /// Only the names are exposed; the start modes stay in the captured parameter and are read
    /// again at planning time.
    /// </summary>
    public IReadOnlyList<string> Services { get; } = services.Select(s => s.ServiceName).ToList();

    /// <summary>
    /// Applicable only if every listed service is installed, compared case-insensitively; an empty
    /// list passes, because All is true on no elements.
    /// </summary>
    public override bool IsApplicable(SystemProfile profile) =>
        Services.All(s => profile.InstalledServices.Contains(s, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Every service change runs at administrator privilege, and the base constructor call always
    /// sets requiresRestart to true.
    /// </summary>
    public override IReadOnlyList<PlannedChange> PlanChanges() =>
        services.Select(s => new PlannedChange(
            new ChangeTarget("service", s.ServiceName, PrivilegeLevel.Administrator),
            ServiceStartState.Of(s.Mode).ToJson())).ToList();
}

/// <summary>
/// Switch to an existing Windows power plan. The previous plan is recorded, so the
/// exact prior scheme is restored rather than a hardcoded one - a scheme another
/// tool created is not silently replaced by "High performance".
/// </summary>
public sealed class PowerPlanAction(string name, OptimizationCategory category, Guid scheme) : CatalogAction(name, category, RiskLevel.Low, requiresRestart: false)
{
    public Guid Scheme { get; } = scheme;

    /// <summary>
    /// Applicable only when the scheme already exists on the machine; the action never creates one.
    /// </summary>
    public override bool IsApplicable(SystemProfile profile) => profile.PowerSchemes.Contains(Scheme);

    /// <summary>
    /// A single fixed target named active, so the captured before-state is whichever scheme was
    /// active, and rollback restores that scheme.
    /// </summary>
    public override IReadOnlyList<PlannedChange> PlanChanges() =>
    [
        new PlannedChange(new ChangeTarget("powerscheme", "active"), new PowerSchemeState(Scheme).ToJson()),
    ];
}

/// <summary>
/// Discord voice access through GoodbyeDPI.
///
/// Services listed in <see cref="ExternalServicesToStop"/> are stopped and
/// disabled first; the engine state is applied last. Previous states are
/// captured before writing, so rolling back restores what was there.
/// </summary>
public sealed class DiscordAccessAction : IOptimizationAction
{
    /// <summary>
    /// The id does not depend on the desired state or the service list.
    /// </summary>
    public const string ActionId = "discord.goodbyedpi";

    public DiscordAccessAction(GoodbyeDpiState desired, IReadOnlyList<string> externalServicesToStop)
    {
        ArgumentNullException.ThrowIfNull(desired);
        ArgumentNullException.ThrowIfNull(externalServicesToStop);
        Desired = desired;
        ExternalServicesToStop = externalServicesToStop;
    }

    public GoodbyeDpiState Desired { get; }
    public IReadOnlyList<string> ExternalServicesToStop { get; }

    public string Id => ActionId;
    public string TitleKey => "Dpi_ActionTitle";
    public string DescriptionKey => "Dpi_ActionDesc";
    public string SideEffectsKey => "Dpi_ActionSide";
    public OptimizationCategory Category => OptimizationCategory.Network;

    public RiskLevel Risk => RiskLevel.Low;

    public bool RequiresRestart => false;

    /// <summary>
    /// Depends only on a 64-bit operating system; the profile argument is not consulted.
    /// </summary>
    public bool IsApplicable(SystemProfile profile) => Environment.Is64BitOperatingSystem;

    public IReadOnlyList<PlannedChange> PlanChanges()
    {
        var changes = new List<PlannedChange>();
        // Each listed service gets a service-run target whose desired state is existing, disabled
        // and stopped, and the order of the list is kept.
        foreach (var name in ExternalServicesToStop)
        {
            changes.Add(new PlannedChange(
                new ChangeTarget("service-run", name, PrivilegeLevel.Administrator),
                new ServiceRunState { Exists = true, Start = ServiceStartMode.Disabled, Running = false }.ToJson()));
        }

        // Written last: it is what actually turns the behaviour on.
        changes.Add(new PlannedChange(
            new ChangeTarget("dpi", "EvdebexGoodbyeDPI", PrivilegeLevel.Administrator),
            Desired.ToJson()));
        // With an empty service list the plan holds only the engine change.
        return changes;
    }
}
