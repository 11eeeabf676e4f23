/*
 * Holds an immutable snapshot of the machine's processor, graphics adapters, memory, disks, board
 * and OS, along with a list of readings that failed. The records carry only init-set values, so a
 * snapshot can be built from fixed values as well as from a scan. VendorFrom turns free-form maker
 * text into a HardwareVendor, and HasGpuFrom uses each adapter's Vendor to answer whether one
 * comes from a given maker. InventoryScanner fills these records and InventoryStore writes them as
 * JSON; a section that could not be read is null for single items or empty for lists.
 */
namespace Evdebex.Hardware.Inventory;

/// <summary>
/// A read-only snapshot of the computer Evdebex is running on.
///
/// Rules that keep this safe to pass anywhere:
///   - Immutable. Nothing here writes, and nothing can be changed afterwards.
///   - Pure data. No dependency on WMI or the OS, so the same record can be built
///     in tests from fixed values — no admin rights, no real hardware needed.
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

    /// <summary>
    /// Defaults to an empty array, so a snapshot built without adapters gives an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<GpuInfo> Gpus { get; init; } = Array.Empty<GpuInfo>();

    public MemoryInfo? Memory { get; init; }

    public IReadOnlyList<DiskInfo> Disks { get; init; } = Array.Empty<DiskInfo>();

    public BoardInfo? Board { get; init; }

    public OsInfo? Os { get; init; }

    /// <summary>Fields that could not be read, and why. The app must tolerate these.</summary>
    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Compares each adapter's Vendor for equality, and an empty Gpus list gives false.
    /// </summary>
    public bool HasGpuFrom(HardwareVendor vendor) => Gpus.Any(g => g.Vendor == vendor);

    /// <summary>Classify the free-form text Windows reports — see <see cref="HardwareVendor"/>.</summary>
    public static HardwareVendor VendorFrom(string? text)
    {
        // Null, empty or whitespace-only text yields Unknown, which is kept apart from Other,
        // meaning text was present but matched no vendor.
        if (string.IsNullOrWhiteSpace(text))
        {
            return HardwareVendor.Unknown;
        }

        // AuthenticAMD is the CPUID vendor string, which WMI sometimes reports instead of
        // a real name.
        if (text.Contains("AMD", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Advanced Micro", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
            || text.Contains("AuthenticAMD", StringComparison.Ordinal))
        {
            return HardwareVendor.Amd;
        }

        // Checks run in a fixed order and the first match wins, so text naming both AMD and Intel
        // is classified as Amd.
        if (text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
            || text.Contains("GeForce", StringComparison.OrdinalIgnoreCase))
        {
            return HardwareVendor.Nvidia;
        }

        if (text.Contains("Intel", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Iris", StringComparison.OrdinalIgnoreCase))
        {
            return HardwareVendor.Intel;
        }

        if (text.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
        {
            // Usually the built-in "Microsoft Basic Display Adapter" — a real adapter, but not vendor software.
            return HardwareVendor.Microsoft;
        }

        return HardwareVendor.Other;
    }
}

public enum HardwareVendor { Unknown, Amd, Nvidia, Intel, Microsoft, Other }

public sealed record CpuInfo(string Name, HardwareVendor Vendor, int Cores, int Threads, int? MaxClockMhz);

public sealed record GpuInfo(
    string Name,
    HardwareVendor Vendor,
    string? DriverVersion,
    ulong? Vram); // null = adaptörden okunamadı ("bilinmiyor", 0 sahte bellek değil)

/// <summary>
/// SpeedMhz is nullable, so a module may carry no speed.
/// </summary>
public sealed record MemoryModuleInfo(ulong CapacityBytes, int? SpeedMhz, string? Vendor);

public sealed record MemoryInfo(ulong TotalBytes, IReadOnlyList<MemoryModuleInfo> Modules);

public sealed record DiskInfo(string FriendlyName, DiskMediaKind Media, string Bus, ulong SizeBytes, string? Health);

public enum DiskMediaKind { Unknown, Hdd, Ssd, Scm }

public sealed record BoardInfo(string? Manufacturer, string Product);

public sealed record OsInfo(string Name, string? Release, string Version, string Architecture);
