/*
 * Tests for the hardware inventory: the JSON cache round-trip and its schema check, and the
 * mapping of maker text to a HardwareVendor.
 */
using Evdebex.Hardware.Inventory;

namespace Evdebex.Tests.Hardware;

public sealed class InventoryTests : IDisposable
{
    /// <summary>
    /// The folder name is made unique with a GUID but is not created here. Dispose deletes it only
    /// if saving created it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "evdebex-inv-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) { Directory.Delete(_dir, recursive: true); }
    }

    /// <summary>
    /// Fills every section, including null fields inside nested records and one problem text. 16UL
    /// &lt;&lt; 30 is 16 × 2^30 = 17,179,869,184 bytes, and 8UL &lt;&lt; 30 is half of that.
    /// </summary>
    private static HardwareInventory Sample() => new()
    {
        ScannedUtc = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc),
        Cpu = new CpuInfo("Ryzen 5 5600X", HardwareVendor.Amd, 6, 12, 3700),
        Gpus = [new GpuInfo("GeForce RTX 3060", HardwareVendor.Nvidia, "32.0.15.6094", null)],
        Memory = new MemoryInfo(16UL << 30, [new MemoryModuleInfo(8UL << 30, 3200, null)]),
        Disks = [new DiskInfo("Samsung 980", DiskMediaKind.Ssd, "NVMe", 500_000_000_000, "Healthy")],
        Board = new BoardInfo(null, "B550"),
        Os = new OsInfo("Windows 11 Pro", "24H2", "26100.1", "x64"),
        Problems = ["Disk: erişim reddedildi"],
    };

    [Fact]
    public void Store_saves_and_loads_the_inventory()
    {
        var path = Path.Combine(_dir, "hardware.json");
        var store = new InventoryStore(path);
        var saved = Sample();

        // _dir does not exist yet, so Save has to create it.
        store.Save(saved);
        var loaded = store.Load();

        Assert.NotNull(loaded);
        Assert.Equal(saved.ScannedUtc, loaded.ScannedUtc);
        // The records compare by value. Gpus, Disks and Problems are compared element by element.
        Assert.Equal(saved.Cpu, loaded.Cpu);
        Assert.Equal(saved.Gpus, loaded.Gpus);
        // Memory is compared through its Modules sequence.
        Assert.Equal(saved.Memory!.Modules, loaded.Memory!.Modules);
        Assert.Equal(saved.Disks, loaded.Disks);
        Assert.Equal(saved.Board, loaded.Board);
        Assert.Equal(saved.Os, loaded.Os);
        Assert.Equal(saved.Problems, loaded.Problems);
        // Enums are written by name, so a later reordering cannot corrupt the cache.
        Assert.Contains("\"Ssd\"", File.ReadAllText(path));
    }

    [Fact]
    public void Store_loads_a_file_of_another_schema_as_null()
    {
        var store = new InventoryStore(Path.Combine(_dir, "hardware.json"));
        // The file is written with SchemaVersion 2, and Load returns null for it rather than an
        // inventory.
        store.Save(Sample() with { SchemaVersion = 2 });

        Assert.Null(store.Load());
    }

    /// <summary>
    /// Null and blank text give Unknown. A maker name or a product brand alone picks the vendor.
    /// Text naming both AMD and Intel gives Amd. Non-empty text with no known maker gives Other.
    /// </summary>
    [Theory]
    [InlineData(null, HardwareVendor.Unknown)]
    [InlineData("   ", HardwareVendor.Unknown)]
    [InlineData("AuthenticAMD AMD Ryzen 7 7800X3D", HardwareVendor.Amd)]
    [InlineData("Advanced Micro Devices, Inc. Radeon RX 6600", HardwareVendor.Amd)]
    [InlineData("NVIDIA GeForce RTX 4070", HardwareVendor.Nvidia)]
    [InlineData("GeForce GTX 1050", HardwareVendor.Nvidia)]
    [InlineData("GenuineIntel Intel(R) Core(TM) i5-12400", HardwareVendor.Intel)]
    [InlineData("Iris Xe", HardwareVendor.Intel)]
    [InlineData("AMD Radeon Graphics Intel", HardwareVendor.Amd)]
    [InlineData("Microsoft Basic Display Adapter", HardwareVendor.Microsoft)]
    [InlineData("Qualcomm Qualcomm(R) Adreno(TM) Graphics", HardwareVendor.Other)]
    public void VendorFrom_maps_maker_text(string? text, HardwareVendor expected)
        => Assert.Equal(expected, HardwareInventory.VendorFrom(text));
}
