/*
 * Wraps one PDH query handle through which the monitor reads performance counters as doubles.
 * Counters are added once by English path, then each Collect call samples all of them together,
 * and each PdhCounter formats its value from the latest samples. Rate and percentage counters need
 * two collected samples before they report valid data, so the first Collect only serves as a
 * baseline. Counter handles belong to the query and stop being usable once Dispose closes it.
 */
using System.Runtime.InteropServices;

namespace Evdebex.Hardware;

/// <summary>
/// PDH performans sayacı sorgusu — CPU frekansı, sayaç bazlı disk etkinliği, GPU motoru ve GPU
/// bellek değerleri buradan okunur. Sayaç yolları İngilizce adlarıyla (<c>PdhAddEnglishCounterW</c>)
/// eklenir; böylece yerelleştirilmiş sistemlerde de aynı yollar geçerlidir.
/// </summary>
internal sealed partial class PdhQuery : IDisposable
{
    /// <summary><c>PDH_FMT_DOUBLE</c>.</summary>
    private const uint PdhFmtDouble = 0x00000200;
    /// <summary>
    /// Without this flag PDH caps formatted values at 100; leaving them uncapped lets % Processor
    /// Performance report boost above nominal speed, such as 120.
    /// </summary>
    private const uint PdhFmtNoCap100 = 0x00008000;

    /// <summary>
    /// Returned by the sizing call of PdhGetFormattedCounterArrayW; there it is the expected
    /// answer, not a failure.
    /// </summary>
    private const uint PdhMoreData = 0x800007D2;
    private const uint PdhCstatusValidData = 0x00000000;
    private const uint PdhCstatusNewData = 0x00000001;

    private nint _query;

    [StructLayout(LayoutKind.Sequential)]
    private struct PdhFmtCounterValue
    {
        public uint CStatus;
        public double DoubleValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PdhFmtCounterValueItem
    {
        public unsafe char* Name;
        public PdhFmtCounterValue Value;
    }

    /// <summary>Geçerli değer okunan tek bir sayaç (İngilizce yol).</summary>
    internal readonly struct PdhCounter
    {
        private readonly nint _handle;
        public PdhCounter(nint handle) => _handle = handle;

        /// <summary>Ham değer; durum geçerli veri değilse <c>null</c>.</summary>
        public double? Value()
        {
            // Two checks apply: the call's own return code, then the sample's CStatus; either
            // failing yields null, so callers see no value rather than zero.
            uint status = PdhGetFormattedCounterValue(_handle, PdhFmtDouble | PdhFmtNoCap100, out _, out var raw);
            if (status != PdhCstatusValidData)
            {
                return null;
            }
            return raw.CStatus is PdhCstatusValidData or PdhCstatusNewData ? raw.DoubleValue : null;
        }

        /// <summary>Örnek adı + ham değer çiftleri — yalnız geçerli örnekler.</summary>
        public unsafe List<KeyValuePair<string, double>> Values()
        {
            var result = new List<KeyValuePair<string, double>>();
            uint bufferSize = 0;
            // The first call passes no buffer and zero size so PDH reports the byte count it
            // needs; any other status, or a zero size, gives an empty list.
            uint status = PdhGetFormattedCounterArrayW(_handle, PdhFmtDouble | PdhFmtNoCap100, ref bufferSize, out uint count, null);
            if (status != PdhMoreData || bufferSize == 0)
            {
                return result;
            }
            var buffer = new byte[bufferSize];
            // The buffer stays pinned because each item's name pointer points into this same
            // buffer, so names are copied into strings before the fixed block ends.
            fixed (byte* p = buffer)
            {
                // If instances grew between the two calls, this call does not succeed and the
                // sample returns an empty list.
                if (PdhGetFormattedCounterArrayW(_handle, PdhFmtDouble | PdhFmtNoCap100, ref bufferSize, out count, p) != PdhCstatusValidData)
                {
                    return result;
                }
                var items = (PdhFmtCounterValueItem*)p;
                for (int i = 0; i < count; i++)
                {
                    ref var item = ref items[i];
                    if (item.Value.CStatus is PdhCstatusValidData or PdhCstatusNewData)
                    {
                        result.Add(new KeyValuePair<string, double>(new string(item.Name), item.Value.DoubleValue));
                    }
                }
            }
            return result;
        }
    }

    /// <summary>PDH sorgusu açar.</summary>
    /// <exception cref="InvalidOperationException">Sorgu açılamadı.</exception>
    public PdhQuery()
    {
        // A null data source makes PDH read live counters on the local machine; failure throws, so
        // a constructed query always holds an open handle.
        uint status = PdhOpenQueryW(null!, 0, out _query);
        if (status != PdhCstatusValidData)
        {
            throw new InvalidOperationException($"PDH sorgusu açılamadı (0x{status:X8}).");
        }
    }

    /// <summary>
    /// İngilizce sayaç yolunu sorguya ekler; eklenemezse <c>null</c>.
    /// </summary>
    public PdhCounter? TryAdd(string englishPath)
    {
        // A path whose counter set is absent returns null instead of throwing, and the caller then
        // leaves that reading empty.
        if (PdhAddEnglishCounterW(_query, englishPath, 0, out nint counter) != PdhCstatusValidData)
        {
            return null;
        }
        return new PdhCounter(counter);
    }

    /// <summary>Kayıtlı sayaçları örnekler; oran sayaçları için ilk çağrı taban örnektir.</summary>
    public bool Collect() => PdhCollectQueryData(_query) == PdhCstatusValidData;

    public void Dispose()
    {
        // Zeroing the handle makes repeated Dispose calls do nothing; closing the query also
        // releases every counter added to it.
        if (_query != 0)
        {
            PdhCloseQuery(_query);
            _query = 0;
        }
    }

    [LibraryImport("pdh.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint PdhOpenQueryW(string dataSource, nint userData, out nint query);

    [LibraryImport("pdh.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint PdhAddEnglishCounterW(nint query, string fullCounterPath, nint userData, out nint counter);

    [LibraryImport("pdh.dll")]
    private static partial uint PdhCollectQueryData(nint query);

    [LibraryImport("pdh.dll")]
    private static partial uint PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out PdhFmtCounterValue value);

    [LibraryImport("pdh.dll")]
    private static unsafe partial uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint bufferSize, out uint itemCount, byte* itemBuffer);

    [LibraryImport("pdh.dll")]
    private static partial uint PdhCloseQuery(nint query);
}
