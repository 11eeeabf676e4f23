/*
 * Defines the immutable inventory records that InventoryScanner fills and InventoryStore writes as
 * JSON. A section that could not be read is null for single items or empty for lists, and the
 * reason is kept in Problems. Sizes use 0 for unknown, except GPU Vram, which is null when it
 * could not be read. VendorFrom turns free-text maker or device names into a HardwareVendor for
 * both CPUs and GPUs.
 */
namespace Evdebex.Hardware.Inventory;

/// <summary>
/// Donanım envanteri — yazılım stratejisi ve optimizasyon eşlemesinin girdisi.
/// </summary>
/// <remarks>
/// Boyut kuralı: <b>boyut alanlarında null kullanılmaz</b>.
/// Ölçülemeyen değer 0'dır ("bilinmiyor") — "8 GB altı" gibi kuralların null davranışı sarkmasın.
/// GPU alanları için <see cref="GpuInfo.Vram"/> "bilinmiyor" anlamında null taşıyabilir: adaptörden
/// gerçekten okunamazsa sahte 0 raporlanmaz.
/// </remarks>
public sealed record HardwareInventory
{
    /// <summary>
    /// InventoryStore.Load accepts a cached file only when this value is 1. Any other number makes
    /// it discard the cache and rescan.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public required DateTime ScannedUtc { get; init; }

    public CpuInfo? Cpu { get; init; }

    public IReadOnlyList<GpuInfo> Gpus { get; init; } = [];

    public MemoryInfo? Memory { get; init; }

    public IReadOnlyList<DiskInfo> Disks { get; init; } = [];

    public BoardInfo? Board { get; init; }

    public OsInfo? Os { get; init; }

    /// <summary>Alt WMI sınıflarının bazıları okunamadı — tarama sürer.</summary>
    public IReadOnlyList<string> Problems { get; init; } = [];

    public static HardwareVendor VendorFrom(string? vendor)
    {
        // Null becomes an empty string, which matches no check and yields Unknown. The checks run
        // in order and the first match wins, so a string naming both NVIDIA and Intel is reported
        // as Nvidia. For example, "ADVANCED MICRO DEVICES, INC. AMD RADEON RX 6600" yields Amd.
        var v = vendor?.ToUpperInvariant() ?? string.Empty;
        if (v.Contains("NVIDIA", StringComparison.Ordinal)) return HardwareVendor.Nvidia;
        if (v.Contains("AMD", StringComparison.Ordinal) || v.Contains("ADVANCED MICRO", StringComparison.Ordinal)
            || v.Contains("RADEON", StringComparison.Ordinal)) return HardwareVendor.Amd;
        if (v.Contains("INTEL", StringComparison.Ordinal) || v.Contains("ICS", StringComparison.Ordinal)
            || v.Contains("IRIS", StringComparison.Ordinal)) return HardwareVendor.Intel;
        // "Microsoft Basic Display Adapter" GPU değildir; çıktının amacı bunu bildirmektir.
        if (v.Contains("MICROSOFT", StringComparison.Ordinal)) return HardwareVendor.Microsoft;
        return HardwareVendor.Unknown;
    }
}

public enum HardwareVendor { Unknown, Amd, Nvidia, Intel, Microsoft, Other }

public sealed record CpuInfo(string Name, HardwareVendor Vendor, int Cores, int Threads, int? MaxClockMhz);

public sealed record GpuInfo(
    string Name,
    HardwareVendor Vendor,
    string? DriverVersion,
    ulong? Vram); // null = adaptörden okunamadı ("bilinmiyor", 0 sahte bellek değil)

public sealed record MemoryInfo(ulong TotalBytes, IReadOnlyList<MemoryModuleInfo> Modules);

public sealed record MemoryModuleInfo(ulong CapacityBytes, int? SpeedMhz, string? Vendor);

public sealed record DiskInfo(string FriendlyName, DiskMediaKind Media, string Bus, ulong SizeBytes, string? Health);

public enum DiskMediaKind { Unknown, Hdd, Ssd, Scm }

public sealed record BoardInfo(string? Manufacturer, string Product);

public sealed record OsInfo(string Name, string? Release, string Version, string Architecture);
