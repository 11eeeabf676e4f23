/*
 * Contract for one reversible optimization and the enums it reports. The UI reads its resource
 * keys, category and risk, then checks IsApplicable against a SystemProfile. PlanChanges then
 * yields target/state pairs that an IChangeExecutor can capture beforehand and apply, without the
 * action running anything itself.
 */
using System.Diagnostics.CodeAnalysis;

namespace Evdebex.Core.Changes;

/// <summary>How invasive an optimization is, shown to the user before applying.</summary>
public enum RiskLevel
{
    /// <summary>
    /// Members run from least to most invasive, and Low is the enum's default value.
    /// </summary>
    Low,
    Medium,
    High,
}

/// <summary>Where an optimization is grouped in the card list.</summary>
public enum OptimizationCategory
{
    /// <summary>
    /// Quick is the zero value, so an unset category falls into that group.
    /// </summary>
    Quick,
    Gaming,
    Advanced,
    Network,
}

/// <summary>
/// One reversible optimization. Implementations expose their user-visible
/// metadata as resource keys (<c>TitleKey</c>, …) so they carry no hardcoded
/// English — the presentation layer resolves the actual strings.
/// </summary>
public interface IOptimizationAction
{
    /// <summary>Stable id persisted in logs and rollback snapshots; must never change.</summary>
    string Id { get; }

    /// <summary>Resource key for the card title.</summary>
    string TitleKey { get; }

    /// <summary>Resource key for the card description.</summary>
    string DescriptionKey { get; }

    /// <summary>Resource key for the side-effects / risk detail shown in the plan preview.</summary>
    string SideEffectsKey { get; }

    OptimizationCategory Category { get; }

    /// <summary>
    /// Shown before applying, together with the text behind SideEffectsKey.
    /// </summary>
    RiskLevel Risk { get; }

    /// <summary>True for actions that need a restart to take effect.</summary>
    bool RequiresRestart { get; }

    /// <summary>Whether this action makes sense on <paramref name="profile"/>.</summary>
    bool IsApplicable(SystemProfile profile);

    /// <summary>The intended changes, without executing anything.</summary>
    [SuppressMessage(
        "Design",
        "CA1024:Use properties where appropriate",
        Justification = "Planning a change is an operation, not a constant projection.")]
    IReadOnlyList<PlannedChange> PlanChanges();
}
