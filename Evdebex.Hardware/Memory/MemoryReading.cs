/*
 * One reading of the machine's memory: physical totals that are always present, and the page
 * lists, cache, commit and page file figures that are null when they could not be read.
 */
namespace Evdebex.Hardware.Memory;

/// <summary>
/// Bellek okuması (bayt). Temel değerler her zaman doludur; ayrıntılar okunamazsa <c>null</c>.
/// </summary>
public sealed record MemoryReading
{
    public ulong TotalBytes { get; init; }
    public ulong AvailableBytes { get; init; }

    /// <summary>Kullanılan = toplam − kullanılabilir.</summary>
    public ulong UsedBytes => TotalBytes - AvailableBytes;

    /// <summary>A zero total gives 0; otherwise 16 GB total and 4 GB available give 75.</summary>
    public double UsedPercent => TotalBytes == 0 ? 0 : 100.0 * UsedBytes / TotalBytes;

    /// <summary>Boş ve sıfırlanmış sayfa listeleri.</summary>
    public ulong? FreeBytes { get; init; }
    /// <summary>Bekleme listesi (tüm öncelikler).</summary>
    public ulong? StandbyBytes { get; init; }
    /// <summary>Değiştirilmiş sayfa listesi.</summary>
    public ulong? ModifiedBytes { get; init; }
    /// <summary>Sistem dosya önbelleğinin çalışma kümesi.</summary>
    public ulong? SystemCacheBytes { get; init; }
    public ulong? CommitBytes { get; init; }
    public ulong? CommitLimitBytes { get; init; }
    /// <summary>Tüm sayfa dosyalarının boyutu; sayfa dosyası yoksa 0.</summary>
    public ulong? PageFileTotalBytes { get; init; }
    public ulong? PageFileUsedBytes { get; init; }
}
