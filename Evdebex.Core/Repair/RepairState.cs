/*
 * Enum of run states, with Idle as its default value.
 */
namespace Evdebex.Core.Repair;

/// <summary>
/// Lifecycle of a repair tool invocation.
/// </summary>
public enum RepairState
{
    Idle,
    Running,
    Finished,
    Failed,
    Cancelled,
}
