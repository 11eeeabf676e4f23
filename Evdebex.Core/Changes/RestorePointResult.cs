/*
 * Defines the outcome enum and the result record for one restore point attempt. The record pairs
 * the outcome with a nullable sequence number and a message for the UI.
 */
namespace Evdebex.Core.Changes;

/// <summary>How the pre-apply restore point attempt ended, surfaced in the UI.</summary>
public enum RestorePointOutcome
{
    Created,
    Skipped,
    Failed,
    /// <summary>
    /// Kept separate from Failed so the UI can react to a refused elevation on its own.
    /// </summary>
    ElevationDenied,
}

/// <summary>
/// Outcome of attempting a System Protection restore point. A failed snapshot
/// is reported as <see cref="RestorePointOutcome.Skipped"/> or
/// <see cref="RestorePointOutcome.Failed"/> so an optimization can still run
/// while the UI warns the user.
/// </summary>
public sealed record RestorePointResult(
    RestorePointOutcome Outcome,
    long? SequenceNumber,
    string? Message);
