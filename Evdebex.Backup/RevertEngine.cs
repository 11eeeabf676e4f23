/*
 * Reverts journaled operations by reading each target's current value through the executor,
 * comparing it with the recorded before and after values, and writing the before value back.
 * RevertAsync reads every target first and only writes once all reads succeed and no conflict
 * blocks it. RevertAllAsync and RevertSinceAsync run RevertAsync over the journal's revertible
 * operations, and Finish records every result through the journal's Complete.
 */
using System.Runtime.CompilerServices;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;

namespace Evdebex.Backup;

public enum RevertOutcome
{
    /// <summary>Tümü geri alındı.</summary>
    Reverted,
    /// <summary>Bazı kayıtlar op sonrasında elle değiştirilmiş; onay için liste.</summary>
    ConflictsNeedConfirmation,
    /// <summary>Geri alma denendi ama başarısız oldu.</summary>
    Failed,
    /// <summary>Geri alınamaz operasyon / bulunamadı.</summary>
    NotRevertible,
}

/// <summary>Elle değiştirilmiş bir hedef: şu anki değer ile kaydedilen "sonra" değeri uyuşmuyor.</summary>
public sealed record RevertConflict(ChangeRecord Change, string Current);

/// <summary>
/// Conflicts is filled only for ConflictsNeedConfirmation and Errors only for Failed; every other
/// outcome carries empty lists.
/// </summary>
public sealed record RevertResult(
    long OperationId,
    RevertOutcome Outcome,
    IReadOnlyList<RevertConflict> Conflicts,
    IReadOnlyList<string> Errors);

/// <summary>
/// Bir operasyonu geri alır.
/// <para>Geri almadan önce hedeflerin <b>şu anki</b> değerleri okunur; kaydedilen "sonra" değeriyle
/// uyuşmayanlar ayrı dizip onay ister (yoksa GPO/kullanıcının işi ezilirdi). Yalnız uyuşanlar sessizce geri alınır.</para>
/// <para>Geri alınan hedef, kayıttaki "önce" değerine getirilir — böylece geri alma işleminden bile dönülebilir.</para>
/// <para>İlerleyebildiği kadar ilerler, başarısızlık listesini döndürür.</para>
/// </summary>
public sealed class RevertEngine
{
    private readonly OperationJournal _journal;
    private readonly IChangeExecutor _executor;

    public RevertEngine(OperationJournal journal, IChangeExecutor executor)
    {
        _journal = journal;
        _executor = executor;
    }

    /// <summary>
    /// With force false, any conflict returns before anything is written or recorded. With force
    /// true, conflicting targets are also set back to their before value.
    /// </summary>
    public async Task<RevertResult> RevertAsync(long operationId, bool force, CancellationToken cancellationToken)
    {
        var op = _journal.Get(operationId);
        // A missing or non-revertible operation is reported without touching the journal or the
        // log.
        if (op is null || !op.CanRevert)
            return new RevertResult(operationId, RevertOutcome.NotRevertible, Array.Empty<RevertConflict>(), Array.Empty<string>());

        // Önce hepsinin şu anki değerini oku.
        var currents = new Dictionary<ChangeRecord, string?>();
        var errors = new List<string>();
        foreach (var c in op.Changes)
        {
            try { currents[c] = await _executor.CaptureAsync(c.Target, cancellationToken).ConfigureAwait(false); }
            catch (ChangeException ex)
            {
                errors.Add(ex.Message);
                // A denied elevation stops reading the remaining targets; the errors already
                // collected still abort the revert below.
                if (ex.ElevationDenied) break;
            }
        }
        // A read failure ends the revert before any write. Passing partial false leaves the status
        // unchanged, but the error text is still stored.
        if (errors.Count > 0) return Finish(op, errors, @partial: false);

        // A target conflicts only when its current value matches neither the after nor the before
        // value. For example, with before 0 and after 1, a current value of 2 conflicts, while 0
        // does not and is skipped below as already reverted.
        var conflicts = op.Changes
            .Where(c => !_executor.StatesEqual(c.Target, currents[c], c.After)
                     && !_executor.StatesEqual(c.Target, currents[c], c.Before))
            .Select(c => new RevertConflict(c, currents[c]))
            .ToList();

        if (conflicts.Count > 0 && !force)
            return new RevertResult(op.Id, RevertOutcome.ConflictsNeedConfirmation, conflicts, Array.Empty<string>());

        // Changes are undone from the highest Sequence down, so the latest write to a target is
        // reversed first.
        foreach (var c in op.Changes.OrderByDescending(c => c.Sequence))
        {
            // Zaten op öncesi hâlinde olan kayıtlar: dokunma (geri alma no-op).
            if (_executor.StatesEqual(c.Target, currents[c], c.Before)) continue;
            try
            {
                // Each write is read back and compared with the before value, so a write that does
                // not stick is still listed. Other failures do not stop the loop; a denied
                // elevation does.
                await _executor.ApplyAsync(c.Target, c.Before, cancellationToken).ConfigureAwait(false);
                // Gerçekten indiğini doğrula; sessizce yutulan bir hata yanlış "geri alındı" üretirdi.
                var after = await _executor.CaptureAsync(c.Target, cancellationToken).ConfigureAwait(false);
                if (!_executor.StatesEqual(c.Target, after, c.Before))
                    errors.Add($"{c.Target.Path}: yazıldıktan sonra okunan değer yedekle eşleşmiyor ({_executor.Describe(c.Target, after)}).");
            }
            catch (ChangeException ex)
            {
                errors.Add(ex.Message);
                if (ex.ElevationDenied) break;
            }
        }
        return Finish(op, errors, @partial: true);
    }

    /// <summary>Tüm geri alınabilir operasyonları, yenilerden eskiye geri alır (onay sormadan, çakışanlar dahil).</summary>
    public async Task<IReadOnlyList<RevertResult>> RevertAllAsync(CancellationToken cancellationToken)
    {
        var results = new List<RevertResult>();
        // Every operation is forced, and a failure on one does not stop the others.
        foreach (var op in _journal.GetRevertible())
            results.Add(await RevertAsync(op.Id, force: true, cancellationToken).ConfigureAwait(false));
        return results;
    }

    /// <summary>Belirtilen anahtar operasyonuyla birlikte ondan SONRAKİ tüm geri alınabilir operasyonları
    /// gerçek değişiklik sırasının tersine geri alır (son uygulanan ilk geri alınır).</summary>
    /// <param name="operationId">En eski geri alınacak operasyon (anahtar nokta). Bundan öncekiler korunur.</param>
    /// <param name="force">Çakışanlar için onayla geri alındı mı?</param>
    public async Task<IReadOnlyList<RevertResult>> RevertSinceAsync(
        long operationId, bool force, CancellationToken cancellationToken)
    {
        var results = new List<RevertResult>();
        // GetRevertible Id DESC sıralı döner; anahtardan sonrakileri seçip ID DESC işliyoruz.
        foreach (var op in _journal.GetRevertible().Where(o => o.Id >= operationId))
        {
            // Operations with a lower Id are never touched. A conflict or failure stops the loop,
            // but NotRevertible does not.
            var r = await RevertAsync(op.Id, force, cancellationToken).ConfigureAwait(false);
            results.Add(r);
            // Çakışma için duraklamak kullanıcının "önce karar verdir" niyetine uygun; yanlış geri alma bozuk durumdur.
            if (r.Outcome is RevertOutcome.ConflictsNeedConfirmation or RevertOutcome.Failed) break;
        }
        return results;
    }

    /// <summary>
    /// With no errors, the operation is stamped Reverted with the current UTC time and a cleared
    /// error. Otherwise all errors are stored, joined by newlines. In both cases it is persisted
    /// and logged.
    /// </summary>
    private RevertResult Finish(OperationRecord op, List<string> errors, bool @partial)
    {
        if (errors.Count == 0)
        {
            op.Status = OperationStatus.Reverted;
            op.RevertedUtc = DateTime.UtcNow;
            op.RevertError = null;
            _journal.Complete(op);
            AppLog.Info($"Geri alındı: #{op.Id} {op.ActionId}");
            return new RevertResult(op.Id, RevertOutcome.Reverted, Array.Empty<RevertConflict>(), Array.Empty<string>());
        }

        // Yazılmış olanlar diskte duruyor; durum ve neyin ulaşamadığı kayıt edilir.
        if (@partial) op.Status = OperationStatus.RevertFailed;
        op.RevertError = string.Join(Environment.NewLine, errors);
        _journal.Complete(op);
        AppLog.Warn($"Geri alma başarısız: #{op.Id} {op.ActionId}: {op.RevertError}");
        return new RevertResult(op.Id, RevertOutcome.Failed, Array.Empty<RevertConflict>(), errors);
    }
}
