/*
 * Runs optimization actions through a read-only preview path and a single write path, both built
 * on one executor, one journal and an optional restore-point service. PreviewAsync only reads
 * current states and pairs each with its planned state. ApplyAsync captures the states that differ
 * from the plan and persists them in the journal before any write. It can then create a restore
 * point, and it applies and reads back each change in order. On the first failure the loop stops,
 * the changes already applied are reverted from the journal record in reverse order, and the
 * record's status tells whether that revert fully succeeded.
 */
using Evdebex.Backup;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;

namespace Evdebex.Optimization.Pipeline;

/// <summary>
/// Previews and applies optimization actions: old values are saved first, every
/// write is verified, and a failed run is rolled back.
/// </summary>
public sealed class OperationRunner
{
    /// <summary>
    /// Reads, writes, compares and describes the state of a target; every system read and write in
    /// this class goes through it.
    /// </summary>
    private readonly IChangeExecutor _executor;
    /// <summary>
    /// Begin must succeed before anything is written, and Complete is called once on every path
    /// that obtained a record.
    /// </summary>
    private readonly OperationJournal _journal;
    /// <summary>
    /// May be null; ApplyAsync then treats a requested restore point as failed instead of throwing.
    /// </summary>
    private readonly IRestorePointService _restorePoints;

    public OperationRunner(IChangeExecutor executor, OperationJournal journal, IRestorePointService restorePoints)
    {
        _executor = executor;
        _journal = journal;
        _restorePoints = restorePoints;
    }

    /// <summary>
    /// Computes what an action would change, without writing anything.
    /// </summary>
    public async Task<ActionPreview> PreviewAsync(IOptimizationAction action, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        var changes = new List<ChangePreview>();
        // Targets are read one after another and nothing is written; the fourth argument uses the
        // same equality test that ApplyAsync uses to skip a change.
        foreach (var planned in action.PlanChanges())
        {
            var current = await _executor.CaptureAsync(planned.Target, cancellationToken).ConfigureAwait(false);
            changes.Add(new ChangePreview(
                planned.Target,
                current,
                planned.DesiredState,
                _executor.StatesEqual(planned.Target, current, planned.DesiredState),
                _executor.Describe(planned.Target, current),
                _executor.Describe(planned.Target, planned.DesiredState)));
        }

        return new ActionPreview(action, changes);
    }

    /// <summary>
    /// The only path that changes the system:
    /// capture old values -> persist them -> create a restore point -> apply ->
    /// verify by reading back -> roll back in reverse order if anything fails.
    /// </summary>
    public async Task<RunResult> ApplyAsync(
        IOptimizationAction action, string title, RunOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(options);

        // Planned once; the capture loop below uses this list, while writing and rollback use the
        // journal record built from it.
        var planned = action.PlanChanges();

        // 1) Old values first. Without them we do not write - a restore point alone
        // would not let us undo a single value in the middle of a long operation.
        var backup = new List<(ChangeTarget Target, string Before, string After)>();
        try
        {
            foreach (var change in planned)
            {
                var before = await _executor.CaptureAsync(change.Target, cancellationToken).ConfigureAwait(false);
                // Targets already in the desired state are left out, so they are neither written
                // nor reverted; for example, three planned changes with one already matching leave
                // a backup of two.
                if (!_executor.StatesEqual(change.Target, before, change.DesiredState))
                {
                    backup.Add((change.Target, before, change.DesiredState));
                }
            }
        }
        catch (ChangeException ex)
        {
            // A read failure stops the run before the journal is touched, and an elevation refusal
            // is reported apart from a plain backup failure.
            AppLog.Warn($"Yedek alınamadı ({action.Id}).", ex);
            return new RunResult(
                ex.ElevationDenied ? RunOutcome.ElevationDenied : RunOutcome.BackupFailed, null, ex.Message);
        }

        // Every target already matches, so no journal entry or restore point is created.
        if (backup.Count == 0)
        {
            return new RunResult(RunOutcome.NothingToDo);
        }

        OperationRecord op;
        try
        {
            op = _journal.Begin(action.Id, title, backup);
        }
        catch (Exception ex)
        {
            // Nothing has been written yet. Refusing is the safe default once the
            // journal cannot keep old values.
            AppLog.Error($"Yedek kaydedilemedi ({action.Id}).", ex);
            return new RunResult(RunOutcome.BackupFailed, null, $"Yedek kaydedilemedi: {ex.Message}");
        }

        // 2) Restore point. If it fails or is rejected, nothing is written.
        RestorePointResult? restorePoint = null;
        if (options.CreateRestorePoint)
        {
            restorePoint = _restorePoints is null
                ? new RestorePointResult(RestorePointOutcome.Failed, null, "Geri yükleme noktası hizmeti kullanılamıyor.")
                : await _restorePoints.CreateAsync($"OxPerf: {title}", cancellationToken).ConfigureAwait(false);

            // The outcome is stored on the record whatever it is, so the journal keeps it on
            // success too.
            op.RestorePoint = restorePoint.Outcome;
            op.RestorePointSequence = restorePoint.SequenceNumber;
            op.RestorePointMessage = restorePoint.Message;

            // Failed and ElevationDenied mean no point was made at the system's or the user's
            // refusal, so the run stops and this record closes as Failed with nothing applied;
            // Created and Skipped (Windows made no new point) go on to writing.
            if (restorePoint.Outcome is RestorePointOutcome.Failed or RestorePointOutcome.ElevationDenied)
            {
                op.Status = OperationStatus.Failed;
                op.Error = "Geri yükleme noktası oluşturulamadığı için işlem yapılmadı.";
                op.FinishedUtc = DateTime.UtcNow;
                _journal.Complete(op);
                return new RunResult(RunOutcome.RestorePointFailed, op, restorePoint.Message, restorePoint);
            }
        }

        // 3) Write, verify each step, fail fast on the first mismatch.
        var applied = new List<ChangeRecord>();
        string? failure = null;
        var elevationDenied = false;
        // Iterates the persisted record, so each write uses exactly the After value that was saved
        // next to its Before value.
        foreach (var change in op.Changes)
        {
            try
            {
                await _executor.ApplyAsync(change.Target, change.After, cancellationToken).ConfigureAwait(false);
                // Added before the read-back, so a change whose verification fails or whose read
                // throws is still reverted.
                applied.Add(change);

                var observed = await _executor.CaptureAsync(change.Target, cancellationToken).ConfigureAwait(false);
                if (!_executor.StatesEqual(change.Target, observed, change.After))
                {
                    failure = $"{change.Target.Path}: uygulandıktan sonra okunan değer beklenenden farklı ({_executor.Describe(change.Target, observed)}).";
                    // Later changes are never attempted, so they need no revert.
                    break;
                }
            }
            catch (Exception ex)
            {
                // Any failure, the caller's cancellation included, ends the writes and rolls back
                // what was applied.
                failure = ex.Message;
                // The elevation flag affects the outcome only when nothing had been applied yet.
                elevationDenied = ex is ChangeException { ElevationDenied: true };
                break;
            }
        }

        if (failure is null)
        {
            op.Status = OperationStatus.Applied;
            op.FinishedUtc = DateTime.UtcNow;
            _journal.Complete(op);
            AppLog.Info($"Uygulandı: #{op.Id} {action.Id}");
            return new RunResult(RunOutcome.Applied, op, null, restorePoint);
        }

        // 4) Roll back in reverse order, from the record - not from memory.
        // Rollback must finish on its own: the caller's cancellation does not stop it.
        var rollbackErrors = new List<string>();
        // Reverse order undoes later writes before earlier ones: applied A then B reverts B, then
        // A. Each revert is read back like a forward write.
        foreach (var change in ((IEnumerable<ChangeRecord>)applied).Reverse())
        {
            try
            {
                await _executor.ApplyAsync(change.Target, change.Before, CancellationToken.None).ConfigureAwait(false);
                var observed = await _executor.CaptureAsync(change.Target, CancellationToken.None).ConfigureAwait(false);
                if (!_executor.StatesEqual(change.Target, observed, change.Before))
                {
                    rollbackErrors.Add($"{change.Target.Path}: eski değere döndürülemedi.");
                }
            }
            catch (Exception ex)
            {
                // A failing revert, of any kind, does not stop the loop; the remaining changes are
                // still reverted.
                rollbackErrors.Add(ex.Message);
            }
        }

        op.FinishedUtc = DateTime.UtcNow;
        op.Error = failure;
        if (rollbackErrors.Count == 0)
        {
            op.Status = OperationStatus.Failed;
            _journal.Complete(op);
            AppLog.Warn($"Başarısız, geri alındı: #{op.Id} {action.Id}: {failure}");
            // ElevationDenied only when the elevation refusal hit the first change, so nothing
            // was written; every other failure reports FailedRolledBack.
            return new RunResult(
                elevationDenied && applied.Count == 0 ? RunOutcome.ElevationDenied : RunOutcome.FailedRolledBack,
                op,
                failure,
                restorePoint);
        }

        // At least one target may still hold its new value; the revert errors are kept on the
        // record and joined line by line with the original failure in the message.
        op.Status = OperationStatus.FailedNeedsAttention;
        op.RevertError = string.Join(Environment.NewLine, rollbackErrors);
        _journal.Complete(op);
        AppLog.Error($"Başarısız ve geri alınamadı: #{op.Id} {action.Id}: {failure} / {op.RevertError}");

        return new RunResult(
            RunOutcome.FailedNeedsAttention, op, $"{failure}{Environment.NewLine}{op.RevertError}", restorePoint);
    }
}
