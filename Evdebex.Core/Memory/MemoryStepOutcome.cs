/*
 * Result reported for each memory area after a clean step.
 */
namespace Evdebex.Core.Memory;

/// <summary>Per-area outcome of one standard clean step.</summary>
public enum MemoryStepOutcome
{
    /// <summary>
    /// As the first member, Succeeded is the default value of an uninitialized outcome.
    /// </summary>
    Succeeded,

    /// <summary>Only part of the step completed.</summary>
    Partial,

    /// <summary>The native call failed outright.</summary>
    Failed,

    /// <summary>The primitive is Administrator-only and the caller was not.</summary>
    NeedsAdministrator,

    /// <summary>The area is not applicable on this OS build or hardware.</summary>
    NotSupported,
}
