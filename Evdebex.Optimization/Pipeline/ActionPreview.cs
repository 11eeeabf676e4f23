/*
 * Holds the read-only preview of an action: one ChangePreview per planned change, pairing the
 * target's current state with the planned one, their texts and whether the target already matches.
 */
using Evdebex.Core.Changes;

namespace Evdebex.Optimization.Pipeline;

/// <summary>One planned change next to the state it would replace.</summary>
public sealed record ChangePreview(
    ChangeTarget Target,
    string CurrentState,
    string DesiredState,
    bool AlreadyApplied,
    string CurrentText,
    string DesiredText);

/// <summary>What an action would change, computed without writing anything.</summary>
public sealed record ActionPreview(IOptimizationAction Action, IReadOnlyList<ChangePreview> Changes)
{
    /// <summary>
    /// True only when there are changes and every one already holds its desired state; an action
    /// without changes is still pending.
    /// </summary>
    public bool IsFullyApplied => Changes.Count > 0 && Changes.All(c => c.AlreadyApplied);

    /// <summary>True when at least one target is machine-wide.</summary>
    public bool NeedsAdministrator => Changes.Any(c => c.Target.Privilege == PrivilegeLevel.Administrator);
}
