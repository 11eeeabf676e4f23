/*
 * Cleans the selected memory areas one at a time, in MemoryAreaInfo.ExecutionOrder, each with the
 * native call its MemoryAreas comment names: EmptyWorkingSet on every process, SetSystemFileCacheSize
 * for the system file cache, FlushFileBuffers on each fixed volume for the modified file cache, and
 * NtSetSystemInformation for the modified page list, the two standby lists and the registry cache.
 * The privilege a call needs is enabled in the process token first. Every area gives one
 * MemoryStepResult with Windows' error text and code, and a failed area does not stop the next.
 * Whether the process was elevated is for the caller to set on the report.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Evdebex.Core.Memory;

namespace Evdebex.SystemOps.Memory;

public static partial class MemoryCleaner
{
    private const int SystemMemoryListInformation = 80;
    private const int SystemRegistryReconciliationInformation = 155;
    private const int MemoryFlushModifiedList = 3;
    private const int MemoryPurgeStandbyList = 4;
    private const int MemoryPurgeLowPriorityStandbyList = 5;

    private const int StatusAccessDenied = unchecked((int)0xC0000022);
    private const int StatusPrivilegeNotHeld = unchecked((int)0xC0000061);
    private const int StatusNotImplemented = unchecked((int)0xC0000002);
    private const int StatusInvalidInfoClass = unchecked((int)0xC0000003);
    private const int StatusNotSupported = unchecked((int)0xC00000BB);

    private const int ErrorAccessDenied = 5;
    private const int ErrorInvalidParameter = 87;
    private const int ErrorNotSupported = 50;
    private const int ErrorCallNotImplemented = 120;
    private const int ErrorNotAllAssigned = 1300;
    private const int ErrorPrivilegeNotHeld = 1314;

    private const uint ProcessSetQuota = 0x0100;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int ProcessProtectionLevelInfo = 7;
    private const uint ProtectionLevelNone = 0xFFFFFFFE;

    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareReadWrite = 0x3;
    private const uint OpenExisting = 3;

    private const uint TokenAdjustPrivileges = 0x0020;
    private const uint TokenQuery = 0x0008;
    private const uint SePrivilegeEnabled = 0x2;
    /// <summary>The pseudo handle GetCurrentProcess returns.</summary>
    private const nint CurrentProcess = -1;

    public static MemoryCleanReport Clean(MemoryAreas areas) => new()
    {
        Steps = MemoryAreaInfo.Split(areas).Select(area => area switch
        {
            MemoryAreas.ProcessWorkingSets => TrimWorkingSets(),
            MemoryAreas.SystemFileCache => TrimSystemFileCache(),
            MemoryAreas.ModifiedFileCache => FlushVolumes(),
            MemoryAreas.ModifiedPageList => MemoryList(area, MemoryFlushModifiedList),
            MemoryAreas.StandbyList => MemoryList(area, MemoryPurgeStandbyList),
            MemoryAreas.LowPriorityStandbyList => MemoryList(area, MemoryPurgeLowPriorityStandbyList),
            _ => RegistryCache()
        }).ToList()
    };

    /// <summary>
    /// Trims every process this process may open. Protected processes are passed over; processes
    /// that refuse access are counted as denied. The step fails only when no process was trimmed,
    /// and is partial when a process that was opened could not be trimmed.
    /// </summary>
    private static MemoryStepResult TrimWorkingSets()
    {
        // Debug rights open other users' processes; without elevation the token lacks it.
        EnablePrivilege("SeDebugPrivilege");
        int processed = 0, protectedCount = 0, denied = 0, openError = 0, trimError = 0;
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                // The idle process has no working set.
                if (process.Id == 0) continue;
                nint handle = OpenProcess(ProcessQueryLimitedInformation | ProcessSetQuota, false, (uint)process.Id);
                if (handle == 0)
                {
                    int error = Marshal.GetLastPInvokeError();
                    // The process ended after the list was taken.
                    if (error == ErrorInvalidParameter) continue;
                    if (IsProtected(process.Id)) protectedCount++;
                    else { denied++; openError = error; }
                    continue;
                }
                try
                {
                    if (EmptyWorkingSet(handle)) processed++;
                    else { denied++; trimError = Marshal.GetLastPInvokeError(); }
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
        }

        if (processed == 0) return FromWin32(MemoryAreas.ProcessWorkingSets, trimError != 0 ? trimError : openError) with
        {
            Protected = protectedCount, Denied = denied
        };
        return new MemoryStepResult
        {
            Area = MemoryAreas.ProcessWorkingSets,
            Outcome = trimError == 0 ? MemoryStepOutcome.Succeeded : MemoryStepOutcome.Partial,
            Processed = processed,
            Protected = protectedCount,
            Denied = denied,
            Message = trimError == 0 ? null : new Win32Exception(trimError).Message,
            ErrorCode = trimError
        };
    }

    /// <summary>Both sizes at (SIZE_T)-1 empty the system file cache's working set.</summary>
    private static MemoryStepResult TrimSystemFileCache()
    {
        if (!EnablePrivilege("SeIncreaseQuotaPrivilege")) return FromWin32(MemoryAreas.SystemFileCache, ErrorPrivilegeNotHeld);
        return SetSystemFileCacheSize(nuint.MaxValue, nuint.MaxValue, 0)
            ? new MemoryStepResult { Area = MemoryAreas.SystemFileCache }
            : FromWin32(MemoryAreas.SystemFileCache, Marshal.GetLastPInvokeError());
    }

    /// <summary>
    /// Writes each fixed volume's modified cache pages to disk. Opening a volume needs
    /// administrator rights; a volume that can't be opened or flushed counts as denied.
    /// </summary>
    private static MemoryStepResult FlushVolumes()
    {
        int processed = 0, denied = 0, lastError = 0;
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Fixed) continue;
            using SafeFileHandle volume = CreateFile(@"\\.\" + drive.Name.TrimEnd('\\'), GenericRead | GenericWrite,
                FileShareReadWrite, 0, OpenExisting, 0, 0);
            if (!volume.IsInvalid && FlushFileBuffers(volume))
            {
                processed++;
            }
            else
            {
                denied++;
                lastError = Marshal.GetLastPInvokeError();
            }
        }

        if (denied == 0) return new MemoryStepResult { Area = MemoryAreas.ModifiedFileCache, Processed = processed };
        if (processed == 0) return FromWin32(MemoryAreas.ModifiedFileCache, lastError) with { Denied = denied };
        return new MemoryStepResult
        {
            Area = MemoryAreas.ModifiedFileCache,
            Outcome = MemoryStepOutcome.Partial,
            Processed = processed,
            Denied = denied,
            Message = new Win32Exception(lastError).Message,
            ErrorCode = lastError
        };
    }

    /// <summary>One command of the memory list information class; it needs the profiling privilege.</summary>
    private static unsafe MemoryStepResult MemoryList(MemoryAreas area, int command)
    {
        if (!EnablePrivilege("SeProfileSingleProcessPrivilege")) return FromWin32(area, ErrorPrivilegeNotHeld);
        return FromNtStatus(area, NtSetSystemInformation(SystemMemoryListInformation, &command, sizeof(int)));
    }

    /// <summary>Writes the registry's dirty cached data to the hives so the cache can shrink.</summary>
    private static unsafe MemoryStepResult RegistryCache() =>
        FromNtStatus(MemoryAreas.RegistryCache, NtSetSystemInformation(SystemRegistryReconciliationInformation, null, 0));

    private static MemoryStepResult FromNtStatus(MemoryAreas area, int status)
    {
        if (status >= 0) return new MemoryStepResult { Area = area };
        return new MemoryStepResult
        {
            Area = area,
            Outcome = status switch
            {
                StatusAccessDenied or StatusPrivilegeNotHeld => MemoryStepOutcome.NeedsAdministrator,
                StatusNotImplemented or StatusInvalidInfoClass or StatusNotSupported => MemoryStepOutcome.NotSupported,
                _ => MemoryStepOutcome.Failed
            },
            Message = new Win32Exception((int)RtlNtStatusToDosError(status)).Message,
            ErrorCode = status
        };
    }

    private static MemoryStepResult FromWin32(MemoryAreas area, int error) => new()
    {
        Area = area,
        Outcome = error switch
        {
            ErrorAccessDenied or ErrorPrivilegeNotHeld => MemoryStepOutcome.NeedsAdministrator,
            ErrorNotSupported or ErrorCallNotImplemented => MemoryStepOutcome.NotSupported,
            _ => MemoryStepOutcome.Failed
        },
        Message = new Win32Exception(error).Message,
        ErrorCode = error
    };

    /// <summary>Whether the process runs protected; one that can't be queried counts as not.</summary>
    private static unsafe bool IsProtected(int processId)
    {
        nint handle = OpenProcess(ProcessQueryLimitedInformation, false, (uint)processId);
        if (handle == 0) return false;
        try
        {
            uint level = ProtectionLevelNone;
            return GetProcessInformation(handle, ProcessProtectionLevelInfo, &level, sizeof(uint)) && level != ProtectionLevelNone;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Enables a privilege in this process's token; false when the token does not hold it, which
    /// AdjustTokenPrivileges reports as success with ERROR_NOT_ALL_ASSIGNED.
    /// </summary>
    private static unsafe bool EnablePrivilege(string name)
    {
        if (!OpenProcessToken(CurrentProcess, TokenAdjustPrivileges | TokenQuery, out nint token)) return false;
        try
        {
            if (!LookupPrivilegeValue(null, name, out Luid luid)) return false;
            var privileges = new TokenPrivileges { PrivilegeCount = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            return AdjustTokenPrivileges(token, false, &privileges, 0, null, 0)
                && Marshal.GetLastPInvokeError() != ErrorNotAllAssigned;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>TOKEN_PRIVILEGES with room for exactly one LUID_AND_ATTRIBUTES.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TokenPrivileges
    {
        public uint PrivilegeCount;
        public Luid Luid;
        public uint Attributes;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);

    [LibraryImport("psapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EmptyWorkingSet(nint process);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetProcessInformation(nint process, int informationClass, void* information, uint size);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetSystemFileCacheSize(nuint minimumFileCacheSize, nuint maximumFileCacheSize, uint flags);

    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFile(string fileName, uint access, uint share, nint security,
        uint creationDisposition, uint flags, nint template);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool FlushFileBuffers(SafeFileHandle file);

    [LibraryImport("ntdll.dll")]
    private static unsafe partial int NtSetSystemInformation(int informationClass, void* information, uint length);

    [LibraryImport("ntdll.dll")]
    private static partial uint RtlNtStatusToDosError(int status);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(nint process, uint access, out nint token);

    [LibraryImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool LookupPrivilegeValue(string? systemName, string name, out Luid luid);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool AdjustTokenPrivileges(nint token, [MarshalAs(UnmanagedType.Bool)] bool disableAll,
        TokenPrivileges* newState, uint bufferLength, void* previousState, nint returnLength);
}
