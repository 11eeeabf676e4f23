namespace Evdebex.Core.Changes;

/// <summary>
/// A single intended change as a target plus desired state pair — far more
/// explicit (and therefore safer to review and to snapshot) than a boolean flag.
/// </summary>
public sealed record PlannedChange(ChangeTarget Target, string DesiredState);
