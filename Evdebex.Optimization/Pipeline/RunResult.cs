/*
 * Holds what ApplyAsync is given and what it hands back: RunOptions says whether a restore point
 * is wanted before writing, and RunResult carries the outcome, the journal record when one was
 * opened, the failure text and the restore point attempt.
 */
using Evdebex.Backup;
using Evdebex.Core.Changes;

namespace Evdebex.Optimization.Pipeline;

/// <summary>Options of one apply run.</summary>
public sealed class RunOptions(bool useRestorePoint)
{
    /// <summary>A restore point is requested before the first write.</summary>
    public bool CreateRestorePoint { get; } = useRestorePoint;
}

/// <summary>
/// The end of one apply run. Operation is null when nothing reached the journal; RestorePoint is
/// null when none was requested.
/// </summary>
public sealed record RunResult(
    RunOutcome Outcome,
    OperationRecord? Operation = null,
    string? Message = null,
    RestorePointResult? RestorePoint = null);
