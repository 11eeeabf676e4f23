/*
 * The steps of one memory clean, in the order they ran, and whether the cleaning process was
 * elevated. It crosses the agent pipe as JSON.
 */
namespace Evdebex.Core.Memory;

/// <summary>The result of one clean: a step per area.</summary>
public sealed record MemoryCleanReport
{
    public IReadOnlyList<MemoryStepResult> Steps { get; init; } = [];

    /// <summary>Set by the process that cleaned, when it ran with administrator rights.</summary>
    public bool Elevated { get; init; }

    public bool AllSucceeded => Steps.Count > 0 && Steps.All(s => s.Outcome == MemoryStepOutcome.Succeeded);

    public bool AnySucceeded => Steps.Any(s => s.Outcome is MemoryStepOutcome.Succeeded or MemoryStepOutcome.Partial);
}
