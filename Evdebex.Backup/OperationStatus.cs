/*
 * These are the states an operation record moves through in the journal, from opening and applying
 * to failing, reverting or being interrupted. RevertEngine sets Reverted on success, and
 * RevertFailed when writes may have been made but some of them failed.
 */
namespace Evdebex.Backup;

public enum OperationStatus
{
    /// <summary>Kayıt açıldı, henüz hiçbir değişiklik yazılmadı.</summary>
    Pending,
    /// <summary>Değişiklikler yazıldı, doğrulandı.</summary>
    Applied,
    /// <summary>Bir yazma başarısız oldu; henüz yazılmış olanlar geri alınmalı.</summary>
    Failed,
    /// <summary>Yazma başarısız oldu ve otomatik geri alma tamamlanamadı; elle bakılmalı.</summary>
    FailedNeedsAttention,
    /// <summary>Geri alındı.</summary>
    Reverted,
    /// <summary>Geri alma denendi ama bir kısmı başarısız.</summary>
    RevertFailed,
    /// <summary>Uygulama/Windows yarıda kesilmiş olabilir; açılışta belirlenir.</summary>
    Interrupted,

    /// <summary>Politika/onarım operasyonu birden fazla adım içerir; tam yürütüldü.</summary>
    Completed,
    /// <summary>Politika/onarım operasyonu çalıştı ama birkaç adımı başarısız oldu.</summary>
    CompletedWithErrors,
}
