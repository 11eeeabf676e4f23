/*
 * Enables or disables one startup entry by planning a single registry change to its
 * StartupApproved value. The change uses the entry's own path and privilege. Protected entries are
 * reported as not applicable, whatever the system profile.
 */
using System;
using System.Collections.Generic;
using Evdebex.Core.Changes;
using Evdebex.SystemOps.Startup;

namespace Evdebex.Optimization.Catalog;

/// <summary>
/// StartupApproved ikilisine yazar; bu Windows'un kendi açma anahtarıdır.
/// Korumalı girdiler için uygulanamaz.
/// </summary>
public sealed class StartupToggleAction(StartupEntry entry, bool enable) : IOptimizationAction
{
    /// <summary>
    /// Computed once when the object is created, so a disable action stamps the UTC time of
    /// construction, not the time it is applied.
    /// </summary>
    private readonly string _desired = enable
        ? StartupScanner.EnabledState().ToJson()
        : StartupScanner.DisabledState(DateTime.UtcNow).ToJson();

    public StartupEntry Entry { get; } = entry;
    public bool Enable { get; } = enable;

    /// <summary>
    /// The "startup." prefix keeps these Ids in their own namespace, apart from the catalogue Ids.
    /// </summary>
    public string Id => "startup." + Entry.Id;
    public string TitleKey => Enable ? "Startup_EnableTitle" : "Startup_DisableTitle";
    public string DescriptionKey => Enable ? "Startup_EnableDesc" : "Startup_DisableDesc";
    public string SideEffectsKey => Enable ? "Startup_EnableSide" : "Startup_DisableSide";
    public OptimizationCategory Category => OptimizationCategory.Advanced;
    public RiskLevel Risk => RiskLevel.Low;
    public bool RequiresRestart => false;

    public bool IsApplicable(SystemProfile profile) => !Entry.IsProtected;

    /// <summary>
    /// Always exactly one change, handled by "registry", whose desired value is the serialized
    /// state prepared above.
    /// </summary>
    public IReadOnlyList<PlannedChange> PlanChanges() =>
        [new PlannedChange(new ChangeTarget("registry", Entry.ApprovedPath,
            Entry.Privilege), _desired)];
}
