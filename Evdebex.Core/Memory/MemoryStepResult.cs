/*
 * What one memory area's clean step did. It crosses the agent pipe as JSON, so every member is a
 * plain init property.
 */
namespace Evdebex.Core.Memory;

/// <summary>The outcome of cleaning one area.</summary>
public sealed record MemoryStepResult
{
    public MemoryAreas Area { get; init; }

    public MemoryStepOutcome Outcome { get; init; }

    /// <summary>Processes trimmed, or volumes flushed.</summary>
    public int Processed { get; init; }

    /// <summary>Protected processes that were passed over.</summary>
    public int Protected { get; init; }

    /// <summary>Processes or volumes that refused access.</summary>
    public int Denied { get; init; }

    /// <summary>Windows' own error text, when the step failed.</summary>
    public string? Message { get; init; }

    /// <summary>The Win32 or NT error code, 0 when there was none.</summary>
    public int ErrorCode { get; init; }
}
