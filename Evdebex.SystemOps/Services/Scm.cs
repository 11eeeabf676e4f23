/*
 * A thin wrapper over the service control manager in advapi32. Each call takes the service name
 * only to put it in the error text; every failure becomes a ChangeException carrying Windows' own
 * message, with AccessDenied set for ERROR_ACCESS_DENIED. OpenService gives null for a service
 * that does not exist. StartAndWait and StopAndWait poll the service status until it settles or
 * the timeout passes. GetStartMode and SetStartMode read and write the start type together with
 * the delayed-start flag, as ServiceStartMode.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Evdebex.Core.Changes;

namespace Evdebex.SystemOps.Services;

public static partial class Scm
{
    // Access rights of the service control manager and of a service.
    public const uint ScManagerConnect = 0x0001;
    public const uint ScManagerCreateService = 0x0002;
    public const uint ServiceQueryConfig = 0x0001;
    public const uint ServiceChangeConfig = 0x0002;
    public const uint ServiceQueryStatus = 0x0004;
    public const uint ServiceStart = 0x0010;
    public const uint ServiceStop = 0x0020;
    public const uint Delete = 0x00010000;

    // Current states (SERVICE_STATUS.dwCurrentState).
    public const uint ServiceStopped = 1;
    public const uint ServiceStartPending = 2;
    public const uint ServiceRunning = 4;

    // Start types.
    public const uint ServiceBootStart = 0;
    public const uint ServiceSystemStart = 1;
    public const uint ServiceAutoStart = 2;
    public const uint ServiceDemandStart = 3;
    public const uint ServiceDisabled = 4;

    /// <summary>
    /// Each value is passed straight to advapi32. ServiceNoChange tells ChangeServiceConfig to keep
    /// a field as it is; SetStartMode and Reconfigure use it for the service type and error
    /// control.
    /// </summary>
    private const uint ServiceWin32OwnProcess = 0x10;
    private const uint ServiceErrorNormal = 1;
    private const uint ServiceNoChange = 0xFFFFFFFF;
    private const uint ServiceControlStop = 1;
    private const uint ServiceConfigDescription = 1;
    private const uint ServiceConfigDelayedAutoStartInfo = 3;
    /// <summary>
    /// These are compared against Marshal.GetLastPInvokeError after a failed call. Only these few
    /// codes get special handling; any other code goes through Failure.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    private const int ErrorInsufficientBuffer = 122;
    private const int ErrorServiceAlreadyRunning = 1056;
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceNotActive = 1062;

    /// <summary>A service manager or service handle, closed with CloseServiceHandle.</summary>
    public sealed class Handle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Because ownsHandle is true, disposing the Handle, including at the end of each using
        /// block in the handlers, closes the native handle through ReleaseHandle.
        /// </summary>
        public Handle() : base(ownsHandle: true)
        {
        }

        /// <summary>
        /// The base class calls this only for a handle that is neither zero nor minus one, so an
        /// invalid handle from a failed open is never passed to CloseServiceHandle.
        /// </summary>
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    public static Handle OpenManager(uint access)
    {
        // Null machine and database names open the manager of the local machine with its default
        // database.
        Handle manager = OpenSCManager(null, null, access);
        if (manager.IsInvalid)
        {
            // The error is read before Dispose, so no later call can replace it.
            int error = Marshal.GetLastPInvokeError();
            manager.Dispose();
            throw Failure("Hizmet yöneticisi açılamadı", "SCM", error);
        }
        return manager;
    }

    /// <summary>Null when the service does not exist; any other failure throws.</summary>
    public static Handle? OpenService(Handle manager, string name, uint access)
    {
        Handle service = OpenServiceNative(manager, name, access);
        if (!service.IsInvalid) return service;
        int error = Marshal.GetLastPInvokeError();
        service.Dispose();
        // Only ERROR_SERVICE_DOES_NOT_EXIST becomes null. Access denied and every other code still
        // throw, so a caller can tell a missing service from one it may not open.
        if (error == ErrorServiceDoesNotExist) return null;
        throw Failure("Hizmet açılamadı", name, error);
    }

    public static unsafe (uint Type, uint Start, string Command) GetConfig(Handle service, string name)
    {
        // This is a two-call pattern. The first call passes no buffer and is expected to fail with
        // ERROR_INSUFFICIENT_BUFFER, reporting the needed size; any other error code throws here.
        QueryServiceConfig(service, null, 0, out uint needed);
        int error = Marshal.GetLastPInvokeError();
        if (error != ErrorInsufficientBuffer) throw Failure("Hizmet ayarları okunamadı", name, error);
        byte[] buffer = new byte[needed];
        // The buffer stays pinned while the struct is read because its string pointers point back
        // into this same buffer. The command line is copied into a managed string before the fixed
        // block ends.
        fixed (byte* data = buffer)
        {
            if (!QueryServiceConfig(service, data, needed, out _))
                throw Failure("Hizmet ayarları okunamadı", name, Marshal.GetLastPInvokeError());
            var config = (QueryServiceConfigData*)data;
            return (config->ServiceType, config->StartType, new string(config->BinaryPathName));
        }
    }

    public static uint GetState(Handle service, string name)
    {
        if (!QueryServiceStatus(service, out ServiceStatus status))
            throw Failure("Hizmet durumu okunamadı", name, Marshal.GetLastPInvokeError());
        // This is the raw dwCurrentState, which callers compare against ServiceStopped,
        // ServiceStartPending and ServiceRunning.
        return status.CurrentState;
    }

    /// <summary>The start type with the delayed-start flag of an automatic service.</summary>
    public static unsafe ServiceStartMode GetStartMode(Handle service, string name)
    {
        uint start = GetConfig(service, name).Start;
        // Only an automatic service needs the second query. A start type missing from the switch,
        // demand start included, reads as Manual.
        if (start != ServiceAutoStart)
        {
            return start switch
            {
                ServiceBootStart => ServiceStartMode.Boot,
                ServiceSystemStart => ServiceStartMode.System,
                ServiceDisabled => ServiceStartMode.Disabled,
                _ => ServiceStartMode.Manual
            };
        }
        int delayed = 0;
        // QueryServiceConfig2 writes the delayed-start info, a single BOOL, straight into this
        // int, so sizeof(int) is the whole buffer.
        if (!QueryServiceConfig2(service, ServiceConfigDelayedAutoStartInfo, &delayed, sizeof(int), out _))
            throw Failure("Hizmet ayarları okunamadı", name, Marshal.GetLastPInvokeError());
        return delayed != 0 ? ServiceStartMode.AutomaticDelayed : ServiceStartMode.Automatic;
    }

    public static unsafe void SetStartMode(Handle service, string name, ServiceStartMode mode)
    {
        // Automatic and AutomaticDelayed both map to auto start, and any unlisted mode, Manual
        // included, maps to demand start. The delayed flag is written separately below.
        uint start = mode switch
        {
            ServiceStartMode.Boot => ServiceBootStart,
            ServiceStartMode.System => ServiceSystemStart,
            ServiceStartMode.Automatic or ServiceStartMode.AutomaticDelayed => ServiceAutoStart,
            ServiceStartMode.Disabled => ServiceDisabled,
            _ => ServiceDemandStart
        };
        // ServiceNoChange for the type and error control, and null for every string, keep the rest
        // of the configuration, so only the start type changes.
        if (!ChangeServiceConfig(service, ServiceNoChange, start, ServiceNoChange, null, null, 0, null, null, null, null))
            throw Failure("Hizmet başlangıç türü değiştirilemedi", name, Marshal.GetLastPInvokeError());
        // The delayed flag means something only for an automatic service.
        if (start != ServiceAutoStart) return;
        // The flag is written in both cases. For example, going from AutomaticDelayed to Automatic
        // writes 0 and clears the flag, instead of leaving the old 1 in place.
        int delayed = mode == ServiceStartMode.AutomaticDelayed ? 1 : 0;
        // The address of the int serves as the whole delayed-start info structure.
        if (!ChangeServiceConfig2(service, ServiceConfigDelayedAutoStartInfo, &delayed))
            throw Failure("Hizmet başlangıç türü değiştirilemedi", name, Marshal.GetLastPInvokeError());
    }

    /// <summary>A service that is not running counts as stopped at once.</summary>
    public static void StopAndWait(Handle service, string name, TimeSpan timeout)
    {
        if (!ControlService(service, ServiceControlStop, out _))
        {
            int error = Marshal.GetLastPInvokeError();
            if (error != ErrorServiceNotActive) throw Failure("Hizmet durdurulamadı", name, error);
        }
        // Even when the stop request was refused as not active, WaitFor still polls. It returns on
        // the first poll that reads stopped.
        WaitFor(service, name, ServiceStopped, timeout);
    }

    /// <summary>A service that is already running counts as started.</summary>
    public static void StartAndWait(Handle service, string name, TimeSpan timeout)
    {
        // The service is started with no arguments. An already-running error falls through to
        // WaitFor, which returns once the state reads running.
        if (!StartService(service, 0, 0))
        {
            int error = Marshal.GetLastPInvokeError();
            if (error != ErrorServiceAlreadyRunning) throw Failure("Hizmet başlatılamadı", name, error);
        }
        WaitFor(service, name, ServiceRunning, timeout);
    }

    public static void DeleteService(Handle service, string name)
    {
        if (!DeleteServiceNative(service))
            throw Failure("Hizmet silinemedi", name, Marshal.GetLastPInvokeError());
    }

    /// <summary>Creates an own-process service that runs as LocalSystem.</summary>
    public static Handle Create(Handle manager, string name, string displayName, string commandLine, uint startType)
    {
        // The requested access covers every operation this class performs on a service, so the
        // returned handle can be configured, started, stopped and deleted without reopening it.
        // The load order group, tag, dependencies, account and password are left null or zero.
        Handle service = CreateService(manager, name, displayName,
            ServiceQueryConfig | ServiceChangeConfig | ServiceQueryStatus | ServiceStart | ServiceStop | Delete,
            ServiceWin32OwnProcess, startType, ServiceErrorNormal, commandLine, null, 0, null, null, null);
        if (service.IsInvalid)
        {
            int error = Marshal.GetLastPInvokeError();
            service.Dispose();
            throw Failure("Hizmet oluşturulamadı", name, error);
        }
        return service;
    }

    public static void Reconfigure(Handle service, string name, string commandLine, uint startType, string displayName)
    {
        // The start type, command line and display name change in one call, while ServiceNoChange
        // keeps the type and error control.
        if (!ChangeServiceConfig(service, ServiceNoChange, startType, ServiceNoChange, commandLine, null, 0, null, null, null, displayName))
            throw Failure("Hizmet ayarları değiştirilemedi", name, Marshal.GetLastPInvokeError());
    }

    public static unsafe void SetDescription(Handle service, string name, string description)
    {
        fixed (char* text = description)
        {
            // The service description structure holds a single string pointer, so the address of
            // this nint serves as the structure. Pinning a .NET string yields a null-terminated
            // buffer, which stays fixed for the call.
            nint info = (nint)text;
            if (!ChangeServiceConfig2(service, ServiceConfigDescription, &info))
                throw Failure("Hizmet açıklaması yazılamadı", name, Marshal.GetLastPInvokeError());
        }
    }

    private static void WaitFor(Handle service, string name, uint wanted, TimeSpan timeout)
    {
        // The loop polls every 250 ms, and the deadline is checked only after a poll, so even a
        // zero timeout reads the state once. For example, the 15 second timeout used by
        // ServiceRuntimeHandler allows about 60 polls.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (!QueryServiceStatus(service, out ServiceStatus status))
                throw Failure("Hizmet durumu okunamadı", name, Marshal.GetLastPInvokeError());
            if (status.CurrentState == wanted) return;
            // A service that stops while it should be starting has failed; its exit code says why.
            if (wanted == ServiceRunning && status.CurrentState == ServiceStopped)
                throw Failure("Hizmet başlatıldıktan sonra durdu", name, (int)status.Win32ExitCode);
            if (DateTime.UtcNow >= deadline)
                throw new ChangeException($"Hizmet zamanında {(wanted == ServiceRunning ? "başlamadı" : "durmadı")} ({name}).");
            // A state that is neither wanted nor a start failure, such as a pending state, keeps
            // polling until the deadline.
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// This method builds the exception but does not throw it; callers write throw Failure(...).
    /// The Win32Exception supplies the message text and is kept as the inner exception.
    /// </summary>
    private static ChangeException Failure(string what, string name, int error)
    {
        var native = new Win32Exception(error);
        return new ChangeException($"{what} ({name}): {native.Message}", native)
        {
            AccessDenied = error == ErrorAccessDenied
        };
    }

    /// <summary>
    /// The layout must match SERVICE_STATUS field for field because QueryServiceStatus and
    /// ControlService write it in place. Only CurrentState and Win32ExitCode are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    /// <summary>QUERY_SERVICE_CONFIGW; the strings point into the same buffer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct QueryServiceConfigData
    {
        public uint ServiceType;
        public uint StartType;
        public uint ErrorControl;
        /// <summary>
        /// The strings are declared as char* so new string can read each null-terminated value in
        /// place inside the query buffer.
        /// </summary>
        public char* BinaryPathName;
        public char* LoadOrderGroup;
        public uint TagId;
        public char* Dependencies;
        public char* ServiceStartName;
        public char* DisplayName;
    }

    /// <summary>
    /// SetLastError is set on every import here, which lets Marshal.GetLastPInvokeError read each
    /// call's error afterwards.
    /// </summary>
    [LibraryImport("advapi32.dll", EntryPoint = "OpenSCManagerW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial Handle OpenSCManager(string? machineName, string? databaseName, uint access);

    [LibraryImport("advapi32.dll", EntryPoint = "OpenServiceW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial Handle OpenServiceNative(Handle manager, string serviceName, uint access);

    [LibraryImport("advapi32.dll", EntryPoint = "CreateServiceW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial Handle CreateService(Handle manager, string serviceName, string displayName, uint access,
        uint serviceType, uint startType, uint errorControl, string binaryPathName, string? loadOrderGroup,
        nint tagId, string? dependencies, string? serviceStartName, string? password);

    [LibraryImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ChangeServiceConfig(Handle service, uint serviceType, uint startType, uint errorControl,
        string? binaryPathName, string? loadOrderGroup, nint tagId, string? dependencies, string? serviceStartName,
        string? password, string? displayName);

    /// <summary>
    /// The pointer's shape depends on infoLevel, and each caller passes the structure matching the
    /// level it uses.
    /// </summary>
    [LibraryImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool ChangeServiceConfig2(Handle service, uint infoLevel, void* info);

    [LibraryImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool QueryServiceConfig(Handle service, byte* config, uint bufferSize, out uint bytesNeeded);

    [LibraryImport("advapi32.dll", EntryPoint = "QueryServiceConfig2W", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool QueryServiceConfig2(Handle service, uint infoLevel, void* buffer, uint bufferSize, out uint bytesNeeded);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool QueryServiceStatus(Handle service, out ServiceStatus status);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ControlService(Handle service, uint control, out ServiceStatus status);

    [LibraryImport("advapi32.dll", EntryPoint = "StartServiceW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool StartService(Handle service, uint argumentCount, nint arguments);

    /// <summary>
    /// EntryPoint binds the native DeleteService while the public wrapper keeps that name.
    /// </summary>
    [LibraryImport("advapi32.dll", EntryPoint = "DeleteService", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteServiceNative(Handle service);

    /// <summary>
    /// This takes the raw nint because it is called from ReleaseHandle, where the Handle itself is
    /// being released.
    /// </summary>
    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseServiceHandle(nint handle);
}
