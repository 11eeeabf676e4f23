/*
 * Builds a HardwareInventory from WMI queries and the registry. Scan runs each section reader
 * through Try. Try catches the expected WMI, registry and conversion exceptions, records "part:
 * message" in a shared problems list and leaves that section null or empty, so the other sections
 * still run. Every WMI read goes through Query, a lazy enumerator that disposes each row once the
 * caller moves on. GPU memory comes from the display class registry keys and is joined to the WMI
 * adapters by name.
 */
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace Evdebex.Hardware.Inventory;

/// <summary>
/// Donanım envanterini WMI + kayıt defteri üzerinden çıkarır.
/// </summary>
/// <remarks>
/// VRAM, ekran sınıfı kayıt defterindeki <c>HardwareInformation.qwMemorySize</c> QWORD değerinden
/// okunur; adaptörler sıraya göre değil, sürücü açıklaması ile aygıt adı eşleştirilerek bulunur.
/// Her bölüm bağımsız çalışır — tek bir WMI sınıfının yokluğu tüm taramayı öldürmez;
/// okunamayan bölüm boş kalır ve sorun listesine yazılır.
/// </remarks>
public static class InventoryScanner
{
    // Ekran sınıfı kayıt defteri anahtarı; alt anahtarlar 0000, 0001… şeklindedir.
    private const string DisplayClassKey =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public static HardwareInventory Scan()
    {
        var problems = new List<string>();
        return new HardwareInventory
        {
            ScannedUtc = DateTime.UtcNow,
            Cpu = Try("CPU", ReadCpu, problems),
            Gpus = Try("GPU", ReadGpus, problems) ?? [],
            Memory = Try("RAM", ReadMemory, problems),
            Disks = Try("Disk", ReadDisks, problems) ?? [],
            Board = Try("Anakart", ReadBoard, problems),
            Os = Try("İşletim sistemi", ReadOs, problems),
            Problems = problems,
        };
    }

    /// <summary>
    /// Only the listed exception types are caught; any other exception propagates out of Scan.
    /// Because Query is lazy, the WMI query itself runs inside read(), so its failures are caught
    /// here too.
    /// </summary>
    private static T? Try<T>(string part, Func<T?> read, List<string> problems)
        where T : class
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is ManagementException or COMException
            or UnauthorizedAccessException or InvalidCastException or FormatException
            or SecurityException or IOException)
        {
            problems.Add($"{part}: {ex.Message}");
            return null; // bu bölüm boş kalır; tarama sürer
        }
    }

    private static CpuInfo? ReadCpu()
    {
        // Only the first processor row is used. The return inside the loop ends the enumeration,
        // which disposes the row and the query.
        foreach (var row in Query(@"root\cimv2",
            "SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
        {
            var name = (row["Name"] as string)?.Trim() ?? "?";
            return new CpuInfo(name,
                HardwareInventory.VendorFrom((row["Manufacturer"] as string) + " " + name),
                ToInt(row["NumberOfCores"]) ?? 0,
                ToInt(row["NumberOfLogicalProcessors"]) ?? Environment.ProcessorCount,
                ToInt(row["MaxClockSpeed"]));
        }
        return null;
    }

    private static List<GpuInfo> ReadGpus()
    {
        // HardwareInformation.qwMemorySize, kart 4 GB'tan büyük olsa da doğru QWORD tam sayı
        // VRAM taşıyabilen alandır. Adaptör sırasına güvenilmez; kayıt defteri ile aygıt adı eşleştirilir.
        var vram = ReadGpuMemoryFromRegistry();
        var list = new List<GpuInfo>();
        foreach (var row in Query(@"root\cimv2",
            "SELECT Name, AdapterCompatibility, DriverVersion, PNPDeviceID FROM Win32_VideoController"))
        {
            // Yalnız PCI aygıtları gerçek ekran kartı sayılır; sanal/dolaylı ekran sürücüleri atlanır.
            if (!(row["PNPDeviceID"] as string ?? string.Empty)
                .StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var name = (row["Name"] as string)?.Trim() ?? "?";
            list.Add(new GpuInfo(
                name,
                HardwareInventory.VendorFrom((row["AdapterCompatibility"] as string) + " " + name),
                row["DriverVersion"] as string,
                vram.TryGetValue(name, out var v) ? v : null));
        }
        return list;
    }

    private static Dictionary<string, ulong> ReadGpuMemoryFromRegistry()
    {
        var result = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        using var display = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
        if (display is null)
        {
            return result;
        }
        // Only four-digit subkeys such as 0000 are adapter instances; other names under the class
        // key are skipped.
        foreach (var name in display.GetSubKeyNames().Where(n => n.Length == 4 && n.All(char.IsAsciiDigit)))
        {
            try
            {
                using var sub = display.OpenSubKey(name);
                if (sub?.GetValue("DriverDesc") is not string driver)
                {
                    continue;
                }
                // The 64-bit qwMemorySize is used when present, with MemorySize as the fallback. A
                // DWORD is reinterpreted as unsigned, so an int of -2147483648 becomes 2147483648
                // bytes (2 GiB). Binary values are read from their first 8 or 4 bytes in machine
                // byte order. A zero value, a negative QWORD or a shorter array adds no entry.
                ulong? bytes = (sub.GetValue("HardwareInformation.qwMemorySize")
                               ?? sub.GetValue("HardwareInformation.MemorySize")) switch
                               {
                                   long l when l > 0 => (ulong)l,
                                   int i when i != 0 => (uint)i,
                                   byte[] b when b.Length >= 8 => BitConverter.ToUInt64(b, 0),
                                   byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b, 0),
                                   _ => null,
                               };
                if (bytes is not null)
                {
                    // The key is the trimmed description, so two adapters with the same DriverDesc
                    // share the last value written.
                    result[driver.Trim()] = bytes.Value;
                }
            }
            catch (SecurityException)
            {
                // tek anahtar okunamadı; taramanın geri kalanı sürsün
            }
        }
        return result;
    }

    private static MemoryInfo? ReadMemory()
    {
        var modules = Query(@"root\cimv2",
            "SELECT Capacity, Speed, ConfiguredClockSpeed, Manufacturer FROM Win32_PhysicalMemory")
            .Select(o =>
            {
                var capacity = ToULong(o["Capacity"]) ?? 0;
                // Takes the configured clock when it is positive and otherwise the rated Speed,
                // which may itself be null.
                var speed = ToInt(o["ConfiguredClockSpeed"]) is > 0 ? ToInt(o["ConfiguredClockSpeed"]) : ToInt(o["Speed"]);
                var vendor = (o["Manufacturer"] as string)?.Trim();
                return new MemoryModuleInfo(capacity, speed,
                    vendor is { Length: > 0 } && !vendor.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                        ? vendor : null);
            })
            .ToList();

        // A module with no reported capacity counts as 0, so the sum can be 0 even when modules
        // were listed.
        var total = modules.Aggregate(0UL, (sum, m) => sum + m.CapacityBytes);
        if (total == 0)
        {
            // Win32_PhysicalMemory bazı donanımlarda boş dönebilir:
            // toplam için uyum katmanındaki güvenli yol kullanılır.
            total = NativeMemory.TotalPhysical();
        }
        // Memory is null only when both the module sum and the fallback give 0. Otherwise the
        // module list is kept, even if it is empty.
        return total == 0 ? null : new MemoryInfo(total, modules);
    }

    /// <summary>
    /// Queries the Storage namespace rather than cimv2. The switches below map the numeric
    /// MediaType, BusType and HealthStatus codes. Any unmapped code becomes Unknown, "?" or null,
    /// and a missing Size becomes 0.
    /// </summary>
    private static List<DiskInfo> ReadDisks() => Query(
        @"root\Microsoft\Windows\Storage", "SELECT FriendlyName, MediaType, BusType, Size, HealthStatus FROM MSFT_PhysicalDisk")
        .Select(o => new DiskInfo(
            FriendlyName: (o["FriendlyName"] as string)?.Trim() ?? "?",
            Media: ToInt(o["MediaType"]) switch { 4 => DiskMediaKind.Ssd, 3 => DiskMediaKind.Hdd, 5 => DiskMediaKind.Scm, _ => DiskMediaKind.Unknown },
            Bus: ToInt(o["BusType"]) switch
            {
                17 => "NVMe", 11 => "SATA", 3 => "ATA", 7 => "USB", 10 => "SAS",
                8 => "RAID", 1 => "SCSI", 12 => "SD", 13 => "MMC", 15 => "File-backed", 16 => "Storage Spaces",
                _ => "?",
            },
            SizeBytes: ToULong(o["Size"]) ?? 0,
            Health: ToInt(o["HealthStatus"]) switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => null })).ToList();

    private static BoardInfo? ReadBoard()
    {
        foreach (var row in Query(@"root\cimv2", "SELECT Manufacturer, Product FROM Win32_BaseBoard"))
        {
            // Only the first baseboard row is used, and a missing manufacturer becomes "?" rather
            // than null.
            return new BoardInfo(
                (row["Manufacturer"] as string)?.Trim() ?? "?",
                (row["Product"] as string)?.Trim() ?? "?");
        }
        return null;
    }

    /// <summary>
    /// İşletim sistemi bilgisi kayıt defterinden okunur. ProductName, Windows 11'de hâlâ
    /// "Windows 10" diyebildiği için yapı numarası 22000 ve üzeri olan sistem Windows 11 sayılır.
    /// </summary>
    public static OsInfo? ReadOs()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        if (key is null)
        {
            return null;
        }

        // If neither build value is a string, build is "?". The number parse below then fails, and
        // ProductName is kept as read.
        var build = key.GetValue("CurrentBuildNumber") as string
                    ?? key.GetValue("CurrentBuild") as string ?? "?";
        var ubr = key.GetValue("UBR") is int u ? u.ToString(CultureInfo.InvariantCulture) : null;
        var product = key.GetValue("ProductName") as string ?? "Windows";
        if (int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out var buildNumber)
            && buildNumber >= 22000)
        {
            product = product.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
        }
        return new OsInfo(
            Name: product,
            Release: key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string,
            Version: build + (ubr is null ? string.Empty : "." + ubr),
            Architecture: RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Null stays null. Convert throws on values it cannot turn into the target type, and Try
    /// catches the cast and format cases.
    /// </summary>
    private static int? ToInt(object? value) => value is null
        ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);

    private static ulong? ToULong(object? value) => value is null
        ? null : Convert.ToUInt64(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// The searcher, the result collection and each row are disposed when enumeration ends or is
    /// abandoned. Each row is disposed as soon as the caller advances, so its values must be read
    /// within the same iteration.
    /// </summary>
    private static IEnumerable<ManagementBaseObject> Query(string scope, string wql)
    {
        using var searcher = new ManagementObjectSearcher(scope, wql);
        using var results = searcher.Get();
        foreach (var item in results)
        {
            using (item)
            {
                yield return item;
            }
        }
    }
}
