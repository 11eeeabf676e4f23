/*
 * Wraps the change pipeline's apply and revert calls in the dialogs and localized texts a page
 * needs. Applying runs the runner off the UI thread. If the restore point fails, it asks the user
 * and retries once without one. ReportApply then turns the RunResult into a short status line or
 * an error dialog, using DescribeFailure for unrecognised failures. Reverting takes two steps:
 * ConfirmRevert asks first, then RevertAsync runs the reverter and asks again before forcing when
 * conflicts appear. RevertibleByAction supplies the operation id that these revert calls take.
 */
using System.Linq;
using Evdebex.Backup;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;
using Evdebex.Optimization.Pipeline;
using Evdebex.App.Localization;

namespace Evdebex.App.Services;

/// <summary>
/// Sayfaların paylaştığı işlem akışları: «Uygula» ve «Geri al» için yerelleştirilmiş sonuç
/// yorumu, restore noktası başarısızlığında kullanıcı seçimi ve geri alma onayı.
/// </summary>
internal static class OperationFlows
{
    /// <summary>
    /// Bir eylemi uygular. Restore noktası oluşturulamazsa kullanıcı «restore noktası olmadan
    /// devam et / iptal et» seçimine geçirilir; devam seçilirse restore noktası kapatılarak
    /// yeniden denenir.
    /// </summary>
    public static async Task<RunResult> ApplyWithRestorePointFallbackAsync(
        OperationRunner runner, IDialogService dialogs, Evdebex.Core.Changes.IOptimizationAction action,
        string title, bool useRp, CancellationToken ct)
    {
        // The first attempt honours the caller's restore-point choice; only a RestorePointFailed
        // outcome leads to a second run.
        var options = new RunOptions(useRp);
        // Task.Run keeps the runner's work off the calling thread, and ConfigureAwait(true)
        // resumes on the caller's context so the dialog below is shown from there.
        var result = await Task.Run(() => runner.ApplyAsync(action, title, options, ct), ct)
            .ConfigureAwait(true);

        if (result.Outcome == RunOutcome.RestorePointFailed)
        {
            // go is taken as the user's choice to continue without a restore point; the body
            // includes the runner's message, or nothing when it is null.
            var go = dialogs.Show(new DialogRequest(
                Loc.Instance["Perf_RpFailedTitle"],
                Loc.Instance.Format("Perf_RpFailedBody", result.Message ?? string.Empty),
                Loc.Instance["Perf_ContinueWithoutRp"], Loc.Instance["Dialog_Cancel"],
                DialogKind.Warning));
            // Declining keeps the RestorePointFailed result, which ReportApply turns into the "not
            // changed" line without a dialog. The retry happens only once, and whatever it returns
            // is passed back as is.
            if (go)
            {
                result = await Task.Run(() =>
                    runner.ApplyAsync(action, title, new RunOptions(false), ct), ct)
                    .ConfigureAwait(true);
            }
        }

        return result;
    }

    /// <summary>
    /// Bir <see cref="RunResult"/>'u kullanıcı iletisine çevirir ve kısa durum satırını döndürür.
    /// Hata durumlarında diyalog gösterilir ve <c>null</c> döner.
    /// </summary>
    public static string? ReportApply(
        IDialogService dialogs, string title, bool restart, RunResult result)
    {
        switch (result.Outcome)
        {
            case RunOutcome.Applied:
            {
                // Parts are appended in order: the applied text, the optional restart note, then
                // restore point info. For example, restart set and a created restore point with
                // sequence 12 gives three sentences, the last naming 12; a missing sequence number
                // prints "?".
                var message = Loc.Instance.Format("Perf_Applied", title);
                if (restart) message += " " + Loc.Instance["Perf_RestartNeeded"];
                var rp = result.RestorePoint;
                // Restore point outcomes other than Created and Skipped, or no restore point at
                // all, add nothing to the message.
                if (rp is { Outcome: RestorePointOutcome.Created })
                    message += " " + Loc.Instance.Format("RP_Created",
                        rp.SequenceNumber?.ToString(Loc.Instance.Culture) ?? "?");
                else if (rp is { Outcome: RestorePointOutcome.Skipped })
                    message += " " + Loc.Instance.Format("RP_Skipped", rp.Message ?? string.Empty);
                return message;
            }
            // Already-applied and restore-point-declined outcomes return a status line and show no
            // dialog.
            case RunOutcome.NothingToDo:
                return Loc.Instance.Format("Perf_AlreadyApplied", title);
            case RunOutcome.ElevationDenied:
                dialogs.Show(new DialogRequest(title!, Loc.Instance["Perf_ElevationDenied"],
                    Loc.Instance["Dialog_Ok"]));
                return null;
            case RunOutcome.RestorePointFailed:
                return Loc.Instance["Perf_NotChanged"];
            // Every other outcome opens a danger dialog and returns null, so a null return means
            // the user has already been shown the problem. The runner's raw message, when present,
            // goes into the dialog details.
            default:
                dialogs.Show(new DialogRequest(
                    title!, OperationFlows.DescribeFailure(result),
                    Loc.Instance["Dialog_Ok"],
                    Kind: DialogKind.Danger,
                    Details: result.Message is null ? null : new[] { result.Message }));
                return null;
        }
    }

    /// <summary>
    /// Geri alma onayı. Geri alıcı ya da defterde işlem kaydı yoksa <c>false</c> döner.
    /// </summary>
    public static bool ConfirmRevert(
        ChangeServices services, IDialogService dialogs, long opId, string title, bool needsAdmin)
    {
        // Both a reverter and a journal entry for opId are needed; without either the user is
        // never asked and false comes back. The entry's change count is shown in the dialog body.
        if (services.Reverter is null ||
            services.Journal?.Get(opId) is not { } operation) return false;

        // The admin note is added as detail only when needsAdmin is set; the return value is the
        // user's answer.
        return dialogs.Show(new DialogRequest(
            Loc.Instance["Confirm_Revert_Title"],
            Loc.Instance.Format("Confirm_Revert_Body", title, operation.Changes.Count),
            Loc.Instance["Perf_Revert"], Loc.Instance["Dialog_Cancel"], DialogKind.Warning,
            Note: needsAdmin ? Loc.Instance["Confirm_AdminNote"] : null));
    }

    /// <summary>
    /// Defterdeki tek işlemi geri alır: çakışma algılanırsa ayrı onayla zorunlu geri alma.
    /// Dönüş: <c>(completed, message)</c> — <c>completed == false</c> ise geri alma yapılmamıştır;
    /// ileti yalnız başarı durumunda doludur.
    /// </summary>
    public static async Task<(bool Completed, string? Message)> RevertAsync(
        ChangeServices services, IDialogService dialogs, long opId, string title,
        CancellationToken ct)
    {
        // Without a reverter nothing runs and (false, null) is returned.
        if (services.Reverter is not { } reverter) return (false, null);

        // The first attempt never forces, so conflicting current values are reported back instead
        // of being overwritten.
        var result = await Task.Run(
            () => reverter.RevertAsync(opId, false, ct), ct).ConfigureAwait(true);

        if (result.Outcome == RevertOutcome.ConflictsNeedConfirmation)
        {
            // Each conflict is listed as its target label followed by three values described by
            // the executor: the value before, the value the change set, and the current value.
            var force = dialogs.Show(new DialogRequest(
                Loc.Instance["Confirm_Conflict_Title"], Loc.Instance["Confirm_Conflict_Body"],
                Loc.Instance["Dialog_ForceRevert"], Loc.Instance["Dialog_Cancel"], DialogKind.Danger,
                Details: result.Conflicts.Select(c =>
                        $"{TargetLabels.For(c.Change.Target)}\n" +
                        $"{Loc.Instance["History_Before"]}: {services.Executor.Describe(c.Change.Target, c.Change.Before)}  ·  " +
                        $"{Loc.Instance["History_ByEvdebex"]}: {services.Executor.Describe(c.Change.Target, c.Change.After)}  ·  " +
                        $"{Loc.Instance["History_Now"]}: {services.Executor.Describe(c.Change.Target, c.Current)}")
                    .ToList()));
            // Declining the force leaves the operation untouched and returns (false, null);
            // accepting reruns the revert with force set.
            if (!force) return (false, null);
            result = await Task.Run(
                () => reverter.RevertAsync(opId, true, ct), ct).ConfigureAwait(true);
        }

        // Only Reverted fills the message. NotRevertible and the other failures show their own
        // dialog and still return true with a null message.
        switch (result.Outcome)
        {
            case RevertOutcome.Reverted:
                return (true, Loc.Instance.Format("Perf_Reverted", title));
            case RevertOutcome.NotRevertible:
                dialogs.Show(new DialogRequest(
                    Loc.Instance["Confirm_Revert_Title"], Loc.Instance["Result_NotRevertible"],
                    Loc.Instance["Dialog_Ok"], Kind: DialogKind.Info));
                return (true, null);
            default:
                // The failure text is formatted with an empty argument and trimmed at the end, and
                // the reverter's error list goes into the details.
                dialogs.Show(new DialogRequest(
                    Loc.Instance["Status_RevertFailed"],
                    Loc.Instance.Format("Result_RevertFailed", string.Empty).TrimEnd(),
                    Loc.Instance["Dialog_Ok"], Kind: DialogKind.Danger, Details: result.Errors));
                return (true, null);
        }
    }

    /// <summary>
    /// Eylem kimliğine göre geri alınabilir ilk işlemin kimliği. Defter erişilemezse boş
    /// sözlük döner.
    /// </summary>
    public static Dictionary<string, long?> RevertibleByAction(ChangeServices services)
    {
        // Ordinal comparison makes action ids match exactly, case included.
        var map = new Dictionary<string, long?>(StringComparer.Ordinal);
        if (services.Journal is not { } journal) return map;
        // TryAdd keeps the first operation seen for each action id, so the order GetRevertible
        // yields decides the winner; ids 7 then 3 for the same action map that action to 7.
        foreach (var operation in journal.GetRevertible())
            map.TryAdd(operation.ActionId, operation.Id);
        return map;
    }

    /// <summary>
    /// <see cref="RunOutcome"/> başarısızlıklarını kullanıcı iletisine çevirir.
    /// Yan etkisizdir; diyalog açmak çağıranın işidir.
    /// </summary>
    public static string DescribeFailure(RunResult result) => result.Outcome switch
    {
        RunOutcome.BackupFailed => Loc.Instance["Perf_BackupFailed"],
        RunOutcome.RestorePointFailed => Loc.Instance["Perf_NotChanged"],
        RunOutcome.FailedRolledBack => Loc.Instance["Perf_FailedRolledBack"],
        RunOutcome.FailedNeedsAttention => Loc.Instance["Perf_FailedNeedsAttention"],
        _ => result.Message ?? "?"
    };
}
