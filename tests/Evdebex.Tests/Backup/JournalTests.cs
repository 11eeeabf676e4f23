/*
 * The operation journal on a temporary SQLite file: an operation opened and completed, a Pending
 * row left by a closed run relabelled Interrupted, and which statuses are revertible and which are
 * pruned as finished.
 */
using Evdebex.Backup;
using Evdebex.Core.Changes;

namespace Evdebex.Tests.Backup;

public sealed class JournalTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a new temporary folder and so an empty database. Dispose removes the
    /// folder afterwards.
    /// </summary>
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("evdebex-journal-");
    private string DbPath => Path.Combine(_dir.FullName, "history.db");

    /// <summary>
    /// RevertTests reuses these rows. One is a registry target and the other a service target that
    /// needs Administrator, each with its before and after state text.
    /// </summary>
    internal static readonly (ChangeTarget Target, string Before, string After)[] Rows =
    [
        (new ChangeTarget("registry", @"HKCU\A\x"), "0", "1"),
        (new ChangeTarget("service", "SysMain", PrivilegeLevel.Administrator), "Auto", "Disabled"),
    ];

    [Fact]
    public void Begin_then_Complete_stores_outcome_and_changes_in_order()
    {
        using var journal = new OperationJournal(DbPath);
        // Begin stores the operation as Pending before anything is applied.
        var op = journal.Begin("act", "Başlık", Rows);
        Assert.Equal(OperationStatus.Pending, journal.Get(op.Id)!.Status);

        op.Status = OperationStatus.Applied;
        op.FinishedUtc = DateTime.UtcNow;
        journal.Complete(op);

        var read = journal.Get(op.Id)!;
        Assert.Equal(OperationStatus.Applied, read.Status);
        // The finish time must come back as a UTC-kind value.
        Assert.Equal(DateTimeKind.Utc, read.FinishedUtc!.Value.Kind);
        // The changes must come back in the order given to Begin, compared as (target, before,
        // after) tuples.
        Assert.Equal(Rows, read.Changes.Select(c => (c.Target, c.Before, c.After)));
    }

    [Fact]
    public void RecoverInterrupted_marks_pending_left_by_a_closed_run()
    {
        long id;
        // The first journal is disposed while its operation is still Pending. This is the state a
        // run that closed mid-operation leaves behind.
        using (var first = new OperationJournal(DbPath))
            id = first.Begin("act", "Başlık", Rows).Id;

        using var journal = new OperationJournal(DbPath);
        // RecoverInterrupted returns the number of rows it relabelled. That is one here, and zero
        // on the second call, because the row is no longer Pending.
        Assert.Equal(1, journal.RecoverInterrupted());
        var op = journal.Get(id)!;
        Assert.Equal(OperationStatus.Interrupted, op.Status);
        Assert.NotNull(op.Error);
        Assert.Equal(0, journal.RecoverInterrupted());
    }

    /// <summary>
    /// Pending is neither listed nor pruned. Applied, Interrupted, RevertFailed and
    /// FailedNeedsAttention are revertible and kept. Failed, Reverted, Completed and
    /// CompletedWithErrors are finished and pruned. No status is both revertible and finished.
    /// </summary>
    [Theory]
    [InlineData(OperationStatus.Pending, false, false)]
    [InlineData(OperationStatus.Applied, true, false)]
    [InlineData(OperationStatus.Interrupted, true, false)]
    [InlineData(OperationStatus.RevertFailed, true, false)]
    [InlineData(OperationStatus.FailedNeedsAttention, true, false)]
    [InlineData(OperationStatus.Failed, false, true)]
    [InlineData(OperationStatus.Reverted, false, true)]
    [InlineData(OperationStatus.Completed, false, true)]
    [InlineData(OperationStatus.CompletedWithErrors, false, true)]
    public void Revertible_list_and_DeleteFinished_follow_the_status(OperationStatus status, bool revertible, bool finished)
    {
        using var journal = new OperationJournal(DbPath);
        var op = journal.Begin("act", "Başlık", Rows);
        op.Status = status;
        journal.Complete(op);

        var listed = journal.GetRevertible().SingleOrDefault(o => o.Id == op.Id);
        Assert.Equal(revertible, listed is not null);
        Assert.Equal(revertible, listed?.CanRevert ?? false);
        // The cutoff lies a minute before the operation started, so nothing is deleted. Only the
        // call without an argument removes the finished row.
        Assert.Equal(0, journal.DeleteFinished(op.StartedUtc.AddMinutes(-1)));
        Assert.Equal(finished ? 1 : 0, journal.DeleteFinished());
        Assert.Equal(finished, journal.Get(op.Id) is null);
    }

    public void Dispose() => _dir.Delete(recursive: true);
}
