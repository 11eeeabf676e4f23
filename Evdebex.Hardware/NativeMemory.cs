/*
 * Reads the processor times and the physical memory status straight from kernel32. The monitor
 * differences the cumulative idle, kernel and user times into a CPU percentage, and the scanner
 * falls back to the physical total when WMI lists no memory modules. Its name hides
 * System.Runtime.InteropServices.NativeMemory inside this part.
 */
using System.Runtime.InteropServices;

namespace Evdebex.Hardware;

/// <summary>
/// Win32 sistem zamanları (<c>GetSystemTimes</c>) ve bellek durumu (<c>GlobalMemoryStatusEx</c>).
/// </summary>
internal static partial class NativeMemory
{
    /// <summary><c>MEMORYSTATUSEX</c>; bayt cinsinden.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryStatusEx
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Toplam boşta, çekirdek ve kullanıcı süreleri (100 ns); çekirdek süresi boşta süreyi de içerir.
    /// </summary>
    public static bool TryGetSystemTimes(out ulong idle, out ulong kernel, out ulong user)
        => GetSystemTimes(out idle, out kernel, out user);

    /// <summary>Fiziksel bellek ve taahhüt durumu; okunamazsa <c>false</c>.</summary>
    public static bool TryGetStatus(out MemoryStatusEx status)
    {
        // The API checks dwLength, so the size is set before the call.
        status = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status);
    }

    /// <summary>Toplam fiziksel bellek (bayt); okunamazsa 0.</summary>
    public static ulong TotalPhysical() => TryGetStatus(out var status) ? status.ullTotalPhys : 0;

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
