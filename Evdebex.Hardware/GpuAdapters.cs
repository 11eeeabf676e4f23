/*
 * Lists the machine's hardware graphics adapters through DXGI and reads per-adapter data through
 * the D3DKMT kernel thunks in gdi32. Each adapter's LUID is packed as (high << 32) | low, the same
 * value the PDH GPU counter instance names carry, so the monitor can join its counters to the
 * listed adapters. Software adapters such as the Basic Render Driver are skipped. The DXGI
 * interfaces are called through their COM vtables.
 */
using System.Runtime.InteropServices;

namespace Evdebex.Hardware;

/// <summary>Bir donanım grafik adaptörü.</summary>
/// <param name="Luid">(yüksek &lt;&lt; 32) | düşük — PDH sayaç örnek adlarındaki LUID ile aynı.</param>
internal sealed record GpuAdapter(string Name, long Luid, ulong DedicatedMemoryBytes);

/// <summary>
/// DXGI adaptör listesi ve D3DKMT adaptör sorguları (sıcaklık, yetenekler).
/// </summary>
internal static unsafe partial class GpuAdapters
{
    /// <summary><c>DXGI_ADAPTER_FLAG_SOFTWARE</c>.</summary>
    private const uint DxgiAdapterFlagSoftware = 2;
    /// <summary><c>KMTQAITYPE_ADAPTERPERFDATA</c>.</summary>
    private const int KmtQaiTypeAdapterPerfData = 62;

    /// <summary><c>IID_IDXGIFactory1</c>.</summary>
    private static readonly Guid IidDxgiFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");

    /// <summary>Vtable slots: IDXGIFactory1.EnumAdapters1, IDXGIAdapter1.GetDesc1, IUnknown.Release.</summary>
    private const int SlotEnumAdapters1 = 12, SlotGetDesc1 = 10, SlotRelease = 2;

    /// <summary><c>DXGI_ADAPTER_DESC1</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DxgiAdapterDesc1
    {
        public fixed char Description[128];
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow, LuidHigh;
        public uint Flags;
    }

    /// <summary><c>D3DKMT_OPENADAPTERFROMLUID</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct OpenAdapterFromLuid
    {
        public uint LuidLow, LuidHigh;
        public uint Adapter;
    }

    /// <summary><c>D3DKMT_QUERYADAPTERINFO</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct QueryAdapterInfo
    {
        public uint Adapter;
        public int Type;
        public void* PrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    /// <summary><c>D3DKMT_ADAPTER_PERFDATA</c>; sıcaklık desi-Celsius (1 = 0,1 °C).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AdapterPerfData
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency, MaxMemoryFrequency, MaxMemoryFrequencyOC, MemoryBandwidth, PcieBandwidth;
        public uint FanRpm, Power, Temperature;
        public byte PowerStateOverride;
    }

    /// <summary>Donanım adaptörleri, DXGI sırasıyla; fabrika açılamazsa boş liste.</summary>
    public static List<GpuAdapter> Enumerate()
    {
        var list = new List<GpuAdapter>();
        var iid = IidDxgiFactory1;
        nint factory;
        if (CreateDXGIFactory1(&iid, &factory) < 0)
        {
            return list;
        }
        try
        {
            var enumAdapters1 = (delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(factory, SlotEnumAdapters1);
            nint adapter;
            // EnumAdapters1 fails with DXGI_ERROR_NOT_FOUND past the last adapter, which ends the loop.
            for (uint i = 0; enumAdapters1(factory, i, &adapter) >= 0; i++)
            {
                try
                {
                    DxgiAdapterDesc1 desc;
                    var getDesc1 = (delegate* unmanaged[Stdcall]<nint, DxgiAdapterDesc1*, int>)Slot(adapter, SlotGetDesc1);
                    if (getDesc1(adapter, &desc) < 0 || (desc.Flags & DxgiAdapterFlagSoftware) != 0)
                    {
                        continue;
                    }
                    list.Add(new GpuAdapter(
                        new string(desc.Description),
                        ((long)desc.LuidHigh << 32) | desc.LuidLow,
                        desc.DedicatedVideoMemory));
                }
                finally
                {
                    Release(adapter);
                }
            }
        }
        finally
        {
            Release(factory);
        }
        return list;
    }

    /// <summary>Sürücünün bildirdiği GPU sıcaklığı (°C); sürücü bildirmiyorsa <c>null</c>.</summary>
    public static double? ReadTemperature(long luid)
        => TryQuery(luid, KmtQaiTypeAdapterPerfData, out AdapterPerfData perf) && perf.Temperature > 0
            ? perf.Temperature / 10.0
            : null;

    /// <summary>
    /// Adaptörü LUID ile açar, <c>D3DKMTQueryAdapterInfo</c> ile bir bilgi türünü okur ve kapatır.
    /// </summary>
    internal static bool TryQuery<T>(long luid, int type, out T data)
        where T : unmanaged
    {
        data = default;
        var open = new OpenAdapterFromLuid { LuidLow = (uint)luid, LuidHigh = (uint)(luid >> 32) };
        if (D3DKMTOpenAdapterFromLuid(&open) != 0)
        {
            return false;
        }
        try
        {
            fixed (T* p = &data)
            {
                var query = new QueryAdapterInfo
                {
                    Adapter = open.Adapter,
                    Type = type,
                    PrivateDriverData = p,
                    PrivateDriverDataSize = (uint)sizeof(T),
                };
                return D3DKMTQueryAdapterInfo(&query) == 0;
            }
        }
        finally
        {
            // D3DKMT_CLOSEADAPTER holds only the adapter handle.
            var close = open.Adapter;
            D3DKMTCloseAdapter(&close);
        }
    }

    private static nint Slot(nint comObject, int slot) => (*(nint**)comObject)[slot];

    private static void Release(nint comObject)
        => ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(comObject, SlotRelease))(comObject);

    [LibraryImport("dxgi.dll")]
    private static partial int CreateDXGIFactory1(Guid* riid, nint* factory);

    [LibraryImport("gdi32.dll")]
    private static partial int D3DKMTOpenAdapterFromLuid(OpenAdapterFromLuid* open);

    [LibraryImport("gdi32.dll")]
    private static partial int D3DKMTQueryAdapterInfo(QueryAdapterInfo* query);

    [LibraryImport("gdi32.dll")]
    private static partial int D3DKMTCloseAdapter(uint* close);
}
