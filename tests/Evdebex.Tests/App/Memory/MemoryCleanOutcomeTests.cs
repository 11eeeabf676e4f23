/*
 * One memory clean's outcome: recovered bytes, the change of free memory and the journal status
 * for a full, a partial and a failed report, and the status goes through RecordCompleted and reads
 * back the same.
 */
using Evdebex.App.Services;
using Evdebex.Backup;
using Evdebex.Core.Changes;
using Evdebex.Core.Memory;
using Evdebex.Hardware.Memory;

namespace Evdebex.Tests.App.Memory;

public sealed class MemoryCleanOutcomeTests
{
    private const ulong MiB = 1024 * 1024;

    [Theory]
    // Usage falls by 1 GiB: all of it is recovered.
    [InlineData(new[] { MemoryStepOutcome.Succeeded, MemoryStepOutcome.Succeeded }, 4096UL, 1024UL, 5120UL, 2048UL,
        1024UL, 1024L, OperationStatus.Completed)]
    // Usage rises: nothing is recovered, and free memory fell.
    [InlineData(new[] { MemoryStepOutcome.Succeeded, MemoryStepOutcome.NeedsAdministrator }, 4096UL, 1024UL, 4000UL, 900UL,
        0UL, -124L, OperationStatus.CompletedWithErrors)]
    // A partial step counts as done in part.
    [InlineData(new[] { MemoryStepOutcome.Partial, MemoryStepOutcome.Failed }, 4096UL, 1024UL, 4196UL, 1100UL,
        100UL, 76L, OperationStatus.CompletedWithErrors)]
    // No second reading: no figures.
    [InlineData(new[] { MemoryStepOutcome.Failed, MemoryStepOutcome.NotSupported }, 4096UL, 1024UL, null, null,
        0UL, null, OperationStatus.Failed)]
    public void Figures_and_status_follow_the_report_and_the_journal_keeps_the_status(
        MemoryStepOutcome[] steps, ulong availableBefore, ulong freeBefore, ulong? availableAfter, ulong? freeAfter,
        ulong recoveredMiB, long? freeChangeMiB, OperationStatus status)
    {
        var report = new MemoryCleanReport
        {
            Steps = steps.Select((o, i) => new MemoryStepResult { Area = MemoryAreaInfo.ExecutionOrder[i], Outcome = o }).ToList(),
        };
        var before = Reading(availableBefore, freeBefore);
        var after = availableAfter is { } a ? Reading(a, freeAfter!.Value) : null;
        var started = DateTime.UtcNow.AddSeconds(-2);
        var outcome = new MemoryCleanOutcome(MemoryCleanSource.Manual, MemoryAreas.ProcessWorkingSets | MemoryAreas.SystemFileCache,
            before, after, report, started, TimeSpan.FromSeconds(1));

        Assert.Equal(recoveredMiB * MiB, outcome.RecoveredBytes);
        Assert.Equal(freeChangeMiB * (long)MiB, outcome.FreeChangeBytes);
        Assert.Equal(status, outcome.Status);

        var dir = Directory.CreateTempSubdirectory("evdebex-memory-");
        try
        {
            using (var journal = new OperationJournal(Path.Combine(dir.FullName, "history.db")))
            {
                journal.RecordCompleted("memory.clean", "RAM", [(new ChangeTarget("memory", "summary", PrivilegeLevel.User), "a", "b")],
                    outcome.Status, null, outcome.StartedUtc);

                Assert.Equal(status, Assert.Single(journal.GetRecent()).Status);
            }
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }

    private static MemoryReading Reading(ulong availableMiB, ulong freeMiB) =>
        new() { TotalBytes = 8192 * MiB, AvailableBytes = availableMiB * MiB, FreeBytes = freeMiB * MiB };
}
