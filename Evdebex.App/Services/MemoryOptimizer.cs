/*
 * Runs memory cleanups one at a time, either on demand or from a background loop that samples
 * basic memory usage every five seconds and lets an AutoCleanPolicy decide when to clean. Each
 * cleanup takes a reading, cleans in process or through the agent when administrator rights are
 * missing, waits briefly and reads again. It then writes the result to the change journal, logs it
 * and raises Cleaned. A one-permit semaphore serialises cleanups, while a separate lock guards the
 * auto loop's token source and policy. ApplySettings starts the loop; Shutdown or Dispose stops
 * it.
 */
using System.Diagnostics;
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.Backup;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Lifetime;
using Evdebex.Core.Memory;
using Evdebex.Core.Settings;
using Evdebex.Hardware.Memory;
using Evdebex.Security.Agent;
using Evdebex.SystemOps.Memory;

namespace Evdebex.App.Services;

/// <summary>
/// <para>
/// Yönetilen bellek yığınını ve isteğe bağlı olarak sistem önbelleğini serbest bırakan uygulama
/// geneli hizmet.
/// </para>
/// <para>
/// Arayüz iş parçacığını bloke etmemek için ölçüm ve temizlik <see cref="Task.Run"/> ile
/// arka plana alınır; eş zamanlı temizlikler sıraya konur.
/// </para>
/// </summary>
public sealed class MemoryOptimizer : IShutdownParticipant, IDisposable
{
    /// <summary>
    /// Tick period of the auto loop, so a threshold breach is noticed up to five seconds late.
    /// </summary>
    private static readonly TimeSpan AutoInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Pause between cleaning and the second reading; it is counted in each cleanup's measured
    /// duration.
    /// </summary>
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// One permit, so only one CleanAsync body runs at a time; the auto loop also reads
    /// CurrentCount to skip ticks while a cleanup holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _autoCts and _policy so ApplySettings, Shutdown and IsAutoRunning see a consistent
    /// loop state.
    /// </summary>
    private readonly Lock _autoLock = new();
    private ChangeServices _changes;
    private readonly Func<AppSettings> _settings;
    private readonly Action<string, string> _notify;
    /// <summary>
    /// Non-null exactly while an auto loop has been started and not stopped; cancelling it ends
    /// that loop.
    /// </summary>
    private CancellationTokenSource? _autoCts;
    private AutoCleanPolicy? _policy;

    /// <summary>Sonuçlar arka plan iş parçacığından gelir; arayüzde <c>Dispatcher.Invoke</c> gerekir.</summary>
    public event EventHandler<MemoryCleanOutcome>? Cleaned;

    public MemoryOptimizer(
        ChangeServices changes,
        Func<AppSettings> settings,
        Action<string, string> notify)
    {
        _changes = changes;
        _settings = settings;
        _notify = notify;
    }

    public string Name => "RAM optimizasyonu";

    /// <summary>En son tamamlanan temizlik; henüz yapılmadıysa <c>null</c>.</summary>
    public DateTime? LastCleanUtc { get; private set; }

    /// <summary>Son otomatik temizlik zamanı.</summary>
    public DateTime? LastAutoCleanUtc { get; private set; }

    /// <summary>Otomatik döngü çalışıyor mu?</summary>
    public bool IsAutoRunning
    {
        get { lock (_autoLock) return _autoCts is not null; }
    }

    /// <summary>
    /// İsteğin ayrıcalıklı temsilciye yönlendirilmesi gerekiyor mu.
    /// </summary>
    public static bool NeedsElevation(MemoryAreas areas) =>
        MemoryAreaInfo.RequiresAdministrator(areas)
        && !Environment.IsPrivilegedProcess;

    /// <summary>
    /// Eş zamanlı çağrıları sıraya koyarak temizlik yapar, sonucu işlem geçmişine yazar ve
    /// <see cref="Cleaned"/> olayıyla bildirir.
    /// </summary>
    /// <exception cref="ChangeException">En az bir alan seçilmemişse ya da temsilci başarısız olursa.</exception>
    /// <exception cref="OperationCanceledException">İşlem iptal edilmişse.</exception>
    public async Task<MemoryCleanOutcome> CleanAsync(
        MemoryAreas areas,
        MemoryCleanSource source,
        CancellationToken cancellationToken)
    {
        // Sanitize runs first, so a selection that reduces to None is rejected before any queuing.
        areas = MemoryAreaInfo.Sanitize(areas);
        if (areas == MemoryAreas.None)
        {
            throw new ChangeException(Loc.Instance["Mem_NoArea"]);
        }

        // The wait sits outside the try, so cancellation while queued throws without reaching the
        // finally and never releases a permit that was not taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // True only when a requested area needs administrator rights and this process is not
            // privileged; then both the ping and the cleanup go through the agent.
            bool viaAgent = NeedsElevation(areas);

            // Yönetici değilse temsilcinin yanıt verdiğini önce yokla; böylece hata net biçimde raporlanır.
            if (viaAgent)
            {
                var probe = await _changes.Agent
                    .SendAsync(new AgentRequest { Command = AgentCommand.Ping }, cancellationToken)
                    .ConfigureAwait(false);
                if (!probe.Success)
                {
                    throw new ChangeException(probe.Error ?? Loc.Instance["Mem_AgentFailed"]);
                }
            }

            // The same reader takes both snapshots and is disposed when the method exits,
            // including on failure.
            using var reader = new MemoryReader();
            var start = DateTime.UtcNow;
            // Elapsed covers both readings, the cleanup and the settle delay, e.g. a 200 ms clean
            // reports about 800 ms plus read time.
            var timer = Stopwatch.StartNew();

            var before = await Task.Run(reader.Read, cancellationToken).ConfigureAwait(false);

            MemoryCleanReport report;
            if (viaAgent)
            {
                var response = await _changes.Agent
                    .SendAsync(new AgentRequest
                    {
                        Command = AgentCommand.CleanMemory,
                        MemoryAreas = areas,
                    }, cancellationToken)
                    .ConfigureAwait(false);
                // A success reply without a memory report is also treated as failure, because the
                // outcome needs a report.
                if (!response.Success || response.Memory is null)
                {
                    throw new ChangeException(response.Error ?? Loc.Instance["Mem_AgentFailed"]);
                }
                report = response.Memory;
            }
            else
            {
                report = await Task.Run(() => MemoryCleaner.Clean(areas) with { Elevated = Environment.IsPrivilegedProcess }, cancellationToken).ConfigureAwait(false);
            }

            // Sayaçlar iç döngü sonrasında güncellenebilir; ölçümden önce kısa bir oturma zamanı ver.
            await Task.Delay(SettleDelay, cancellationToken).ConfigureAwait(false);
            var after = await Task.Run(reader.Read, cancellationToken).ConfigureAwait(false);

            timer.Stop();
            var outcome = new MemoryCleanOutcome(source, areas, before, after, report, start, timer.Elapsed);

            // Reached only after a cleanup completes; any exception above leaves both timestamps
            // unchanged.
            LastCleanUtc = DateTime.UtcNow;
            if (source == MemoryCleanSource.Automatic)
            {
                LastAutoCleanUtc = LastCleanUtc;
            }

            // History is written before the log line and the event; Record swallows its own
            // errors, so a journal problem never fails the cleanup.
            Record(outcome);
            // Integer division rounds down to whole MiB, so 1.9 MiB logs as 1 MB.
            AppLog.Info($"RAM temizliği ({source}): {outcome.Status}, kazanılan {outcome.RecoveredBytes / (1024 * 1024)} MB, süre {timer.ElapsedMilliseconds} ms.");

            // Raised on whichever pool thread resumed the last await, because every await uses
            // ConfigureAwait(false).
            Cleaned?.Invoke(this, outcome);
            return outcome;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Ayar değiştiğinde otomatik akışı durdurup yeniler. Her zaman en fazla bir akış olur.
    /// </summary>
    public void ApplySettings()
    {
        // Settings are read before taking the lock; the old loop is always stopped, so any change
        // of threshold or cooldown starts a fresh loop with a fresh policy.
        var settings = _settings();
        lock (_autoLock)
        {
            StopAutoLocked();
            if (!settings.MemoryAutoEnabled)
            {
                return;
            }
            // Cooldown minutes become a TimeSpan here, e.g. 10 becomes ten minutes.
            _policy = new AutoCleanPolicy(
                settings.MemoryAutoThreshold,
                TimeSpan.FromMinutes(settings.MemoryAutoCooldownMinutes),
                3);
            _autoCts = new CancellationTokenSource();
            var token = _autoCts.Token;
            // Fire-and-forget: the loop catches its own exceptions, so the discarded task does not
            // fault unobserved.
            _ = Task.Run(() => AutoLoopAsync(_policy, token), token);
            AppLog.Info($"Otomatik RAM temizliği açık: eşik %{settings.MemoryAutoThreshold}, bekleme {settings.MemoryAutoCooldownMinutes} dk.");
        }
    }

    /// <inheritdoc />
    public void Shutdown()
    {
        lock (_autoLock)
        {
            StopAutoLocked();
        }
    }

    public void Dispose()
    {
        // Cancels the auto loop, then waits for a cleanup still in progress, so its finally
        // releases the semaphore before it is disposed.
        Shutdown();
        _gate.Wait();
        _gate.Dispose();
    }

    /// <summary>
    /// Caller must hold _autoLock. Cancel comes before Dispose so the loop's pending tick wait ends
    /// with cancellation; clearing both fields makes IsAutoRunning false. Does nothing when no loop
    /// runs.
    /// </summary>
    private void StopAutoLocked()
    {
        if (_autoCts is null)
        {
            return;
        }
        _autoCts.Cancel();
        _autoCts.Dispose();
        _autoCts = null;
        _policy = null;
    }

    private async Task AutoLoopAsync(AutoCleanPolicy policy, CancellationToken ct)
    {
        try
        {
            // The timer belongs to this loop and is disposed when it exits through cancellation or
            // an error.
            using var timer = new PeriodicTimer(AutoInterval);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // Ölçüm yalnız basit bilgi alır; otomatik akış yönetici gerektiren ayrıntı burada
                // başlatılmaz.
                var reading = MemoryReader.ReadBasic();
                if (reading is null)
                {
                    continue;
                }
                // The last clean time passed here includes manual cleanups, not only automatic
                // ones.
                if (!policy.Observe(reading.UsedPercent, DateTime.UtcNow, LastCleanUtc))
                {
                    continue;
                }
                // Başka bir temizlik sürerken üst üste temizlik yapma.
                if (_gate.CurrentCount == 0)
                {
                    continue;
                }

                AppLog.Info($"Otomatik RAM temizliği tetiklendi: kullanım %{reading.UsedPercent:F0} ≥ %{policy.ThresholdPercent}.");
                MemoryCleanOutcome outcome;
                try
                {
                    // Automatic runs clean only the working set; passing the loop token means
                    // cancelling the loop also aborts an in-flight cleanup.
                    outcome = await CleanAsync(MemoryAreas.ProcessWorkingSets, MemoryCleanSource.Automatic, ct).ConfigureAwait(false);
                }
                catch (ChangeException ex)
                {
                    // ChangeException, such as an agent failure, only logs and the loop tries
                    // again on a later tick; other exceptions reach the outer catch and end the
                    // loop.
                    AppLog.Warn("Otomatik RAM temizliği yapılamadı: " + ex.Message);
                    continue;
                }

                // Settings are re-read on every run, so toggling notifications takes effect
                // without restarting the loop.
                if (_settings().MemoryAutoNotify)
                {
                    // A failed status gets a fixed message; otherwise the text shows recovered
                    // bytes to one decimal and usage after cleaning, falling back to this tick's
                    // reading when no after value exists.
                    _notify(Loc.Instance["Mem_AutoNotifyTitle"],
                        outcome.Status == OperationStatus.Failed
                            ? Loc.Instance["Mem_AutoNotifyFailed"]
                            : Loc.Instance.Format("Mem_AutoNotifyText", Units.Bytes(outcome.RecoveredBytes, 1), Units.Percent(outcome.After?.UsedPercent ?? reading.UsedPercent)));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Ayar değişikliği ya da kapanışla iptal.
        }
        catch (Exception ex)
        {
            // Unexpected errors end the loop; only ApplySettings starts a new one.
            AppLog.Error("Otomatik RAM temizliği durdu.", ex);
        }
    }

    private void Record(MemoryCleanOutcome outcome)
    {
        var journal = _changes.Journal;
        // A missing journal only logs a warning; the outcome is still returned and the event still
        // raised.
        if (journal is null)
        {
            AppLog.Warn("RAM temizliği geçmişe yazılamadı: işlem geçmişi kullanılamıyor.");
            return;
        }

        // The summary row's privilege follows whether the report says the cleanup ran elevated.
        var privilege = outcome.Report.Elevated ? PrivilegeLevel.Administrator : PrivilegeLevel.User;
        // Rows use the journal's desired/actual shape: the summary pairs the before snapshot with
        // the after snapshot, and each step pairs the fixed selected text with its result.
        var rows = new List<(ChangeTarget Target, string Desired, string Actual)>
        {
            (new ChangeTarget("memory", "summary", privilege),
             MemoryTexts.Snapshot(outcome.Before),
             MemoryTexts.Snapshot(outcome.After)),
        };
        foreach (var step in outcome.Report.Steps)
        {
            // Step privilege comes from the area itself, not from how this run was executed.
            var requiresAdmin = MemoryAreaInfo.RequiresAdministrator(step.Area);
            rows.Add((new ChangeTarget(
                "memory",
                step.Area.ToString(),
                requiresAdmin ? PrivilegeLevel.Administrator : PrivilegeLevel.User),
                Loc.Instance["Mem_RowSelected"],
                MemoryTexts.Step(step)));
        }

        // Each step that is not Completed adds one "area: result" line; when there are none, null
        // is passed as the error text.
        var failures = outcome.Report.Steps
            .Where(s => s.Outcome != MemoryStepOutcome.Succeeded)
            .Select(s => $"{MemoryTexts.AreaTitle(s.Area)}: {MemoryTexts.Step(s)}")
            .ToList();

        bool automatic = outcome.Source == MemoryCleanSource.Automatic;
        ulong recovered = outcome.RecoveredBytes;
        long changeBytes = outcome.FreeChangeBytes ?? 0;
        // 0x100000 is 1 MiB. Recovered bytes of at least 1 MiB pick the recovered title; otherwise
        // a free-memory change of at least 1 MiB picks the freed title; below both, the recovered
        // title is used anyway. E.g. 300 KB recovered with 5 MB freed gives the freed title.
        string title = recovered >= 0x100000UL
            ? Loc.Instance.Format(automatic ? "Mem_HistoryTitleAuto" : "Mem_HistoryTitle", Units.Bytes(recovered, 1))
            : changeBytes >= 0x100000L
                ? Loc.Instance.Format(automatic ? "Mem_HistoryTitleAutoFreed" : "Mem_HistoryTitleFreed", Units.Bytes(changeBytes, 1))
                : Loc.Instance.Format(automatic ? "Mem_HistoryTitleAuto" : "Mem_HistoryTitle", Units.Bytes(recovered, 1));

        // Journal errors are logged and swallowed, so a cleanup that already happened is not
        // reported as failed.
        try
        {
            journal.RecordCompleted(
                "memory.clean",
                title,
                rows,
                outcome.Status,
                failures.Count > 0 ? string.Join(Environment.NewLine, failures) : null,
                outcome.StartedUtc,
                null);
        }
        catch (Exception ex)
        {
            AppLog.Error("RAM temizliği geçmişe yazılamadı.", ex);
        }
    }
}
