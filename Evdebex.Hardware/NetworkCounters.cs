/*
 * Sums the cumulative byte counters of the machine's up, physical network interfaces by reading
 * the native interface table as raw memory at fixed row offsets. TryRead gets the table from
 * GetIfTable2, walks every row, skips unwanted interfaces and always frees the table afterwards.
 * The totals only grow while the same adapters stay up, so a caller turns them into speeds by
 * differencing two reads over elapsed time.
 */
using System.Runtime.InteropServices;

namespace Evdebex.Hardware;

/// <summary>
/// IP Helper (<c>iphlpapi.GetIfTable2</c>) arayüz sayaçları. Satır yapısı <c>MIB_IF_ROW2</c>'den;
/// tablo <see cref="RowSize"/> aralıklarıyla taranır.
/// </summary>
internal static partial class NetworkCounters
{
    /// <summary><c>sizeof(MIB_IF_ROW2)</c> (x64).</summary>
    private const int RowSize = 1352;
    /// <summary>ULONG NumEntries + 4 bayt hizalama.</summary>
    private const int TableHeader = 8;

    private const int OffType = 1128;        // IfType (DWORD)
    private const int OffFlags = 1152;       // InterfaceAndOperStatusFlags (BYTE)
    private const int OffOperStatus = 1156;  // OperStatus (IF_OPER_STATUS, DWORD)
    private const int OffInOctets = 1208;    // InOctets (DWORD64)
    private const int OffOutOctets = 1280;   // OutOctets (DWORD64)

    private const byte FlagHardwareInterface = 0x1;
    private const byte FlagFilterInterface = 0x2;
    private const int IfOperStatusUp = 1;

    /// <summary>IfType SoftwareLoopback (24).</summary>
    private const int IfTypeSoftwareLoopback = 24;
    /// <summary>IfType Tunnel (131).</summary>
    private const int IfTypeTunnel = 131;

    [LibraryImport("iphlpapi.dll")]
    private static partial uint GetIfTable2(out nint table);

    [LibraryImport("iphlpapi.dll")]
    private static partial void FreeMibTable(nint memory);

    /// <summary>
    /// Çalışır durumdaki donanım arayüzlerinin gelen/giden bayt toplamı ve aktif adaptör sayısı.
    /// Filtre arayüzleri, yazılım döngüsü ve tüneller sayılmaz. Tablo okunamazsa <c>false</c>.
    /// </summary>
    public static bool TryRead(out ulong received, out ulong sent, out int activeAdapters)
    {
        received = sent = 0;
        activeAdapters = 0;
        // A nonzero return means failure; the null-table check guards the reads below, and nothing
        // needs freeing because nothing was handed out.
        if (GetIfTable2(out var table) != 0 || table == 0)
        {
            return false;
        }

        try
        {
            var count = Marshal.ReadInt32(table);
            for (int i = 0; i < count; i++)
            {
                // Rows follow the 8-byte header and sit RowSize apart, so with RowSize 1352 the
                // row at i = 2 begins at table + 8 + 2704.
                var row = table + TableHeader + i * RowSize;
                var flags = Marshal.ReadByte(row, OffFlags);
                var type = Marshal.ReadInt32(row, OffType);
                // Rows without the hardware bit, or with the filter bit, are dropped so only base
                // hardware rows are summed; hardware rows of loopback or tunnel type are dropped
                // next.
                var isFilter = (flags & FlagHardwareInterface) == 0 || (flags & FlagFilterInterface) != 0;
                var isVirtual = !isFilter && (type is IfTypeSoftwareLoopback or IfTypeTunnel);
                if (isFilter || isVirtual || Marshal.ReadInt32(row, OffOperStatus) != IfOperStatusUp)
                {
                    continue;
                }
                received += (ulong)Marshal.ReadInt64(row, OffInOctets);
                sent += (ulong)Marshal.ReadInt64(row, OffOutOctets);
                activeAdapters++;
            }
        }
        finally
        {
            // The table from GetIfTable2 is returned with FreeMibTable even when a read throws.
            FreeMibTable(table);
        }
        return true;
    }
}
