/*
 * Holds the in-memory shape of one journal operation and its ordered change items.
 * OperationJournal fills these objects when writing and when reading back, and the revert result
 * types beside RevertEngine report outcomes and manually altered items.
 */
using Evdebex.Core.Changes;

namespace Evdebex.Backup;

/// <summary>Bir uygulanan ya da başarısız işlemin günlük kaydı.</summary>
public sealed class OperationRecord
{
    /// <summary>
    /// Assigned from the database row id by Begin, or read back by Query; Complete locates the row
    /// by it.
    /// </summary>
    public long Id { get; set; }
    public required string ActionId { get; init; }
    public required string Title { get; init; }
    public DateTime StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public OperationStatus Status { get; set; }
    public string? Error { get; set; }
    public RestorePointOutcome? RestorePoint { get; set; }
    public long? RestorePointSequence { get; set; }
    public string? RestorePointMessage { get; set; }
    public DateTime? RevertedUtc { get; set; }
    /// <summary>Geri alma çökerse neden.</summary>
    public string? RevertError { get; set; }
    /// <summary>
    /// Filled by Begin in input order or by Query sorted by Sequence; it is never replaced.
    /// </summary>
    public List<ChangeRecord> Changes { get; } = [];

    /// <summary>Bu kayıt geri alınabilir mi?</summary>
    public bool CanRevert => Status is OperationStatus.Applied or OperationStatus.FailedNeedsAttention
        or OperationStatus.RevertFailed or OperationStatus.Interrupted;
}

/// <summary>
/// One changed item: the target, with its value before and after, at a zero-based position within
/// its operation.
/// </summary>
public sealed class ChangeRecord
{
    public long Id { get; set; }
    public int Sequence { get; set; }
    public required ChangeTarget Target { get; init; }
    public required string Before { get; init; }
    public required string After { get; init; }
}
