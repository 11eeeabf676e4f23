/*
 * Verdict enum for finished runs, with Unknown as its default value.
 */
namespace Evdebex.Core.Repair;

/// <summary>
/// Reinspection of a clean <see cref="RepairState.Finished"/> run.
/// </summary>
public enum RepairVerdict
{
    Unknown,
    Healthy,
    CorruptionFound,
    Repaired,
    NotRepairable,
}
