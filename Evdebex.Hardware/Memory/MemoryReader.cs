/*
 * Reads memory figures for the memory page and the memory optimizer. ReadBasic takes the physical
 * and commit totals from GlobalMemoryStatusEx alone. Read adds the page file sizes from
 * NtQuerySystemInformation and the page list and cache sizes from the PDH Memory counters, which
 * the reader keeps open until it is disposed. Neither read needs administrator rights.
 */
using System.Runtime.InteropServices;
using Evdebex.Core.Diagnostics;

namespace Evdebex.Hardware.Memory;

/// <summary>
/// Bellek okuyucu — ayrıntılı okuma için PDH sorgusunu açık tutar; sayfadan çıkınca kapatılır.
/// </summary>
public sealed partial class MemoryReader : IDisposable
{
    /// <summary><c>SystemPageFileInformation</c>.</summary>
    private const int SystemPageFileInformation = 18;

    /// <summary>Guards the query: Dispose may run while a Read is in flight on the thread pool.</summary>
    private readonly object _gate = new();
    private PdhQuery? _pdh;
    private readonly PdhQuery.PdhCounter? _free;
    private readonly PdhQuery.PdhCounter? _standbyCore;
    private readonly PdhQuery.PdhCounter? _standbyNormal;
    private readonly PdhQuery.PdhCounter? _standbyReserve;
    private readonly PdhQuery.PdhCounter? _modified;
    private readonly PdhQuery.PdhCounter? _cache;

    /// <summary><c>SYSTEM_PAGEFILE_INFORMATION</c>'ın baş kısmı; boyutlar sayfa cinsinden.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PageFileInformation
    {
        public uint NextEntryOffset;
        public uint TotalSize;
        public uint TotalInUse;
        public uint PeakUsage;
    }

    public MemoryReader()
    {
        try
        {
            _pdh = new PdhQuery();
            _free = _pdh.TryAdd(@"\Memory\Free & Zero Page List Bytes");
            _standbyCore = _pdh.TryAdd(@"\Memory\Standby Cache Core Bytes");
            _standbyNormal = _pdh.TryAdd(@"\Memory\Standby Cache Normal Priority Bytes");
            _standbyReserve = _pdh.TryAdd(@"\Memory\Standby Cache Reserve Bytes");
            _modified = _pdh.TryAdd(@"\Memory\Modified Page List Bytes");
            _cache = _pdh.TryAdd(@"\Memory\Cache Bytes");
        }
        catch (InvalidOperationException ex)
        {
            // Without PDH the reader still gives the basic and page file figures.
            AppLog.Warn("Bellek sayaçları açılamadı; yalnız temel değerler okunacak.", ex);
            _pdh = null;
        }
    }

    /// <summary>Yalnız fiziksel bellek ve taahhüt; okunamazsa <c>null</c>.</summary>
    public static MemoryReading? ReadBasic()
    {
        if (!NativeMemory.TryGetStatus(out var status))
        {
            return null;
        }
        // ullTotalPageFile is the commit limit and ullAvailPageFile what is left of it.
        return new MemoryReading
        {
            TotalBytes = status.ullTotalPhys,
            AvailableBytes = status.ullAvailPhys,
            CommitBytes = status.ullTotalPageFile - status.ullAvailPageFile,
            CommitLimitBytes = status.ullTotalPageFile,
        };
    }

    /// <summary>Temel değerler + sayfa dosyası + sayfa listeleri; temel okuma başarısızsa <c>null</c>.</summary>
    public MemoryReading? Read()
    {
        if (ReadBasic() is not { } reading)
        {
            return null;
        }
        if (TryReadPageFiles(out var pageTotal, out var pageUsed))
        {
            reading = reading with { PageFileTotalBytes = pageTotal, PageFileUsedBytes = pageUsed };
        }
        lock (_gate)
        {
            // A reader without PDH, one already disposed, or a failed collect leaves the page list
            // and cache sizes null. A standby size needs all three priority groups.
            if (_pdh is null || !_pdh.Collect())
            {
                return reading;
            }
            return reading with
            {
                FreeBytes = (ulong?)_free?.Value(),
                StandbyBytes = (ulong?)(_standbyCore?.Value() + _standbyNormal?.Value() + _standbyReserve?.Value()),
                ModifiedBytes = (ulong?)_modified?.Value(),
                SystemCacheBytes = (ulong?)_cache?.Value(),
            };
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _pdh?.Dispose();
            _pdh = null;
        }
    }

    /// <summary>
    /// Tüm sayfa dosyalarının boyutu ve kullanılan kısmı (bayt). Sayfa dosyası yoksa liste boş
    /// döner ve ikisi de 0 olur.
    /// </summary>
    private static unsafe bool TryReadPageFiles(out ulong total, out ulong used)
    {
        total = used = 0;
        // Each entry also carries its file name, so 4 KB holds many page files.
        var buffer = new byte[4096];
        fixed (byte* p = buffer)
        {
            if (NtQuerySystemInformation(SystemPageFileInformation, p, (uint)buffer.Length, out uint length) != 0)
            {
                return false;
            }
            for (uint offset = 0; length > 0;)
            {
                var entry = (PageFileInformation*)(p + offset);
                total += entry->TotalSize;
                used += entry->TotalInUse;
                if (entry->NextEntryOffset == 0)
                {
                    break;
                }
                offset += entry->NextEntryOffset;
            }
        }
        total *= (ulong)Environment.SystemPageSize;
        used *= (ulong)Environment.SystemPageSize;
        return true;
    }

    [LibraryImport("ntdll.dll")]
    private static unsafe partial int NtQuerySystemInformation(int infoClass, byte* buffer, uint length, out uint returnLength);
}
