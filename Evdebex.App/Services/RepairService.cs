/*
 * Runs a system repair through the privileged agent and records its outcome. RunAsync checks the
 * agent and, for repairs that change the system, may first create a restore point. It then starts
 * the repair and polls its status once a second, reporting each state to the caller and forwarding
 * cancellation once. Every path that reached the start, or failed in the agent, ends in Finish,
 * which logs the result and writes it to the change journal. A refused elevation returns
 * RepairRun.Denied and writes nothing. RepairRun carries the final status, restore point result,
 * denial flag and error back to the caller.
 */
using Evdebex.Backup;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;
using Evdebex.App.Localization;
using Evdebex.Core.Repair;
using Evdebex.Core.Settings;
using Evdebex.Security.Agent;

namespace Evdebex.App.Services;

/// <summary>
/// Bir onarım çalıştırmasının sonucu: son durum, varsa restore noktası sonucu, yükseltmenin
/// reddedilip reddedilmediği ve hata iletisi.
/// </summary>
public sealed record RepairRun(
    RepairStatus Status, RestorePointResult? RestorePoint, bool ElevationDenied, string? Error)
{
    /// <summary>İşlem hiç başlamadı (UAC reddedildi): durum değişmediği için defter yazılmaz.</summary>
    public static RepairRun Denied { get; } = new(RepairStatus.Idle, null, true, null);
}

/// <summary>
/// Onarımları ajan üzerinden başlatır, ilerlemesini izler ve sonucu işlem geçmişine yazar.
/// </summary>
public sealed class RepairService
{
    /// <summary>
    /// Delay between status polls while the repair is active.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly ChangeServices _changes;
    /// <summary>
    /// Read through a delegate so each run sees the settings current at that moment.
    /// </summary>
    private readonly Func<AppSettings> _settings;

    public RepairService(ChangeServices changes, Func<AppSettings> settings)
    {
        _changes = changes;
        _settings = settings;
    }

    /// <summary>
    /// Onarımı başlatır, durumu süreç sonuna kadar yoklayarak <paramref name="progress"/>'e
    /// iletir. Sistemi değiştiren onarımlarda ayar açıksa önce restore noktası oluşturulur;
    /// iptal, destekleyen onarımlarda ajana iletilir.
    /// </summary>
    public async Task<RepairRun> RunAsync(
        RepairKind kind, IProgress<RepairStatus> progress,
        Func<RestorePointResult, bool> continueWithoutRestorePoint, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(progress);
        ArgumentNullException.ThrowIfNull(continueWithoutRestorePoint);

        var agent = _changes.Agent;
        // Stays null when no restore point is attempted, so the result and the journal entry then
        // carry none.
        RestorePointResult? rp = null;

        try
        {
            // Ajanın durumu yoklanır; yanıt kullanılmaz.
            await agent.SendAsync(new AgentRequest { Command = AgentCommand.Status }, CancellationToken.None)
                .ConfigureAwait(true);

            // Sistemi değiştiren onarımdan önce restore noktası; oluşturulamıyorsa kullanıcı karar verir.
            if (RepairKindInfo.ModifiesSystem(kind) && _settings().RestorePointForRiskyChanges)
            {
                // A Running status is reported before the restore point so the caller can show
                // progress while it is created.
                progress.Report(new RepairStatus
                {
                    Kind = kind, State = RepairState.Running
                });
                var created = await agent.SendAsync(new AgentRequest
                {
                    Command = AgentCommand.CreateRestorePoint,
                    Description = Loc.Instance.Format("Rep_RestorePointName", Loc.Instance["Rep_Name_" + kind])
                }, CancellationToken.None).ConfigureAwait(true);
                // A response without a restore point result is treated as Failed, keeping the
                // agent's error as its message.
                rp = created.RestorePoint
                     ?? new RestorePointResult(RestorePointOutcome.Failed, null, created.Error);

                // Only Failed asks the user; every other outcome proceeds. Declining returns
                // an Idle status and touches neither the agent's repair nor the journal.
                if (rp.Outcome == RestorePointOutcome.Failed && !continueWithoutRestorePoint(rp))
                {
                    AppLog.Info($"Onarım başlatılmadı: geri yükleme noktası oluşturulamadı ve kullanıcı devam etmedi ({kind}).");
                    return new RepairRun(RepairStatus.Idle, rp, false, null);
                }
            }

            var response = await agent.SendAsync(new AgentRequest
                { Command = AgentCommand.StartRepair, Repair = kind }, CancellationToken.None).ConfigureAwait(true);
            // A rejected start is recorded as a failed repair carrying the agent's error.
            if (!response.Success)
                return Finish(kind, Failed(kind, response.Error), rp, response.Error);

            var cancelRequested = false;
            // When the start response has no status, the repair is assumed to be running, so the
            // loop polls at least once.
            RepairStatus current = response.RepairStatus ?? new RepairStatus
            {
                Kind = kind, State = RepairState.Running
            };

            while (current.IsActive)
            {
                progress.Report(current);
                // Cancellation ends the wait early; the exception is swallowed so the loop still
                // sends the cancel and keeps polling until the agent reports the repair inactive.
                try { await Task.Delay(PollInterval, cancel).ConfigureAwait(true); }
                catch (OperationCanceledException) { /* İptal aşağıda ajana iletilir. */ }

                // The cancel command goes out only once, and only for kinds that support it; for
                // other kinds the repair keeps running to its end.
                if (cancel.IsCancellationRequested && !cancelRequested &&
                    RepairKindInfo.CanCancel(kind))
                {
                    cancelRequested = true;
                    await agent.SendAsync(new AgentRequest { Command = AgentCommand.CancelRepair }, CancellationToken.None)
                               .ConfigureAwait(true);
                }

                var poll = await agent.SendAsync(new AgentRequest { Command = AgentCommand.RepairStatus }, CancellationToken.None)
                                      .ConfigureAwait(true);
                // A poll without a status becomes a Failed status holding the agent's error.
                current = poll.RepairStatus ?? Failed(kind, poll.Error);
            }

            // The final, inactive status is reported as well, before it is recorded.
            progress.Report(current);
            return Finish(kind, current, rp, null);
        }
        catch (ChangeException ex) when (ex.ElevationDenied)
        {
            // Refused elevation skips Finish, so nothing is written to the log or the journal.
            return RepairRun.Denied;
        }
        catch (ChangeException ex)
        {
            AppLog.Error($"Onarım yürütülemedi: {kind}", ex);
            // Other agent failures are logged and recorded as failed repairs, with any restore
            // point already made; exceptions of other types are not caught here.
            return Finish(kind, Failed(kind, ex.Message), rp, ex.Message);
        }
    }

    /// <summary>Başarısız bir onarımın durumunu kurar.</summary>
    private static RepairStatus Failed(RepairKind kind, string? message) => new()
    {
        Kind = kind,
        State = RepairState.Failed,
        WindowsMessage = message,
        FinishedUtc = DateTime.UtcNow
    };

    /// <summary>Sonucu günlüğe ve işlem geçmişine yazar.</summary>
    private RepairRun Finish(RepairKind kind, RepairStatus status, RestorePointResult? rp, string? error)
    {
        AppLog.Info($"Onarım sonucu: {kind} → {status.State}, {status.Verdict}, kod {status.Code}");

        var journal = _changes.Journal;
        // A finished run is recorded as Completed, and any other state as Failed.
        if (journal is not null)
        {
            var operationStatus = status.State == RepairState.Finished
                ? OperationStatus.Completed
                : OperationStatus.Failed;
            var title = Loc.Instance.Format("Rep_HistoryTitle",
                Loc.Instance["Rep_Name_" + kind], RepairTexts.Verdict(status));
            try
            {
                // The entry has one Administrator-level target named after the kind, with "—" as
                // the before value and the verdict text as the after value. Error text is stored
                // only when the status is not Completed, preferring the caller's error over the
                // Windows message; a missing start time falls back to now.
                journal.RecordCompleted(
                    "repair." + kind, title,
                    new[] {
                        (new ChangeTarget("repair", kind.ToString(), PrivilegeLevel.Administrator),
                         "—", RepairTexts.Verdict(status)) },
                    operationStatus,
                    operationStatus != OperationStatus.Completed ? error ?? status.WindowsMessage : null,
                    status.StartedUtc ?? DateTime.UtcNow,
                    rp);
            }
            catch (Exception ex)
            {
                // A journal write failure is logged and swallowed, so the run result is still
                // returned.
                AppLog.Error("Onarım geçmişe yazılamadı.", ex);
            }
        }

        return new RepairRun(status, rp, false, error);
    }
}
