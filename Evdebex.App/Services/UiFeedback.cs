/*
 * Holds the plain data the UI passes around: DialogRequest describes one dialog, defaulting to the
 * Info kind with no CancelText, details or note. MemoryCleanOutcome captures one memory cleanup
 * with derived figures. RecoveredBytes is the drop in used memory: 6 GB used before and 5 GB after
 * gives 1 GB. It is 0 when a reading is missing or usage did not fall, which also keeps the
 * unsigned subtraction from wrapping. FreeChangeBytes needs both free readings, and Status maps a
 * fully successful report to Completed, a partly successful one to CompletedWithErrors and
 * otherwise Failed.
 */
using Evdebex.Backup;
using Evdebex.Core.Memory;
using Evdebex.Hardware.Memory;

namespace Evdebex.App.Services;

/// <summary>
/// Bir iletişim kutusu isteği: başlık, gövde, düğme metinleri, tür ve isteğe bağlı ayrıntılar ile not.
/// </summary>
public sealed record DialogRequest(
    string Title,
    string Body,
    string PrimaryText,
    string? CancelText = null,
    DialogKind Kind = DialogKind.Info,
    IReadOnlyList<string>? Details = null,
    string? Note = null);

/// <summary>Bir bellek temizliğinin sonucu.</summary>
public sealed record MemoryCleanOutcome(
    MemoryCleanSource Source,
    MemoryAreas Areas,
    MemoryReading? Before,
    MemoryReading? After,
    MemoryCleanReport Report,
    DateTime StartedUtc,
    TimeSpan Duration)
{
    /// <summary>Serbest kalan fiziksel belleğin miktarı (önce/sonra farkı); ölçülemediyse 0.</summary>
    public ulong RecoveredBytes => Before is { } before && After is { } after && before.UsedBytes > after.UsedBytes
        ? before.UsedBytes - after.UsedBytes
        : 0UL;

    /// <summary>Boş belleğin önce/sonra değişimi; ölçülemediyse <c>null</c>.</summary>
    public long? FreeChangeBytes => Before?.FreeBytes is { } free0 && After?.FreeBytes is { } free1
        ? (long)(free1 - free0)
        : null;

    /// <summary>Geçmiş günlüğüne giden durum: başarısız parçalar varsa "başarıyla tamamlandı" demez.</summary>
    public OperationStatus Status => Report.AllSucceeded
        ? OperationStatus.Completed
        : Report.AnySucceeded ? OperationStatus.CompletedWithErrors : OperationStatus.Failed;
}
