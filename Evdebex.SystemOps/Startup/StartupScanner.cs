/*
 * Collects startup entries from the HKCU and HKLM Run keys, the 32-bit HKLM Run key and the user
 * and common startup folders, then returns them sorted by name. Each entry gets an enabled flag
 * from the matching StartupApproved value, an executable path (parsed from the command line or
 * resolved from a .lnk shortcut), a WinVerifyTrust verdict with a publisher name, and a file
 * description. EnabledState and DisabledState build the binary StartupApproved values that
 * IsEnabled reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;
using Evdebex.SystemOps.RegistryValues;

namespace Evdebex.SystemOps.Startup;

[SupportedOSPlatform("windows")]
public static partial class StartupScanner
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Ends with a backslash so the subkey names "Run", "Run32" and "StartupFolder" are appended
    /// directly.
    /// </summary>
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    /// <summary>
    /// Compared with the WinVerifyTrust result to tell an unsigned file from one whose signature
    /// failed; unchecked because the value exceeds int.MaxValue.
    /// </summary>
    private const int TrustENoSignature = unchecked((int)0x800B0100);

    /// <summary>
    /// Entries with the same name from different sources are all kept. The sort is case-insensitive
    /// in the current culture.
    /// </summary>
    public static IReadOnlyList<StartupEntry> Scan()
    {
        var list = new List<StartupEntry>();
        ScanRun(list, RegistryHive.CurrentUser, RunKey, StartupLocation.UserRun, "HKCU", "Run", PrivilegeLevel.User);
        ScanRun(list, RegistryHive.LocalMachine, RunKey, StartupLocation.MachineRun, "HKLM", "Run", PrivilegeLevel.Administrator);
        ScanRun(list, RegistryHive.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", StartupLocation.MachineRun32, "HKLM", "Run32", PrivilegeLevel.Administrator);

        ScanFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), StartupLocation.UserFolder, "HKCU", PrivilegeLevel.User);
        ScanFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), StartupLocation.CommonFolder, "HKLM", PrivilegeLevel.Administrator);

        return [.. list.OrderBy(static e => e.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Twelve bytes whose first byte is 0x02; its low bit is clear, so IsEnabled reports true for
    /// it.
    /// </summary>
    public static RegistryValueState EnabledState()
        => new()
        {
            Exists = true,
            Kind = RegistryValueKind.Binary,
            Data = "020000000000000000000000",
        };

    /// <summary>
    /// First byte 0x03 has the low bit set, so IsEnabled reports false; bytes 4 to 11 hold utcNow
    /// as a little-endian UTC file time, and bytes 1 to 3 stay zero.
    /// </summary>
    public static RegistryValueState DisabledState(DateTime utcNow)
    {
        var data = new byte[12];
        data[0] = 0x03;
        BitConverter.GetBytes(utcNow.ToFileTimeUtc()).CopyTo(data, 4);
        return new RegistryValueState
        {
            Exists = true,
            Kind = RegistryValueKind.Binary,
            Data = Convert.ToHexString(data),
        };
    }

    /// <summary>
    /// A missing or empty value counts as enabled, so a program with no StartupApproved entry is
    /// treated as running. Example: first byte 0x02 is enabled and 0x03 is disabled.
    /// </summary>
    public static bool IsEnabled(byte[]? approved)
        => approved is not { Length: > 0 } || (approved[0] & 0x01) == 0;

    public static string? ExtractExecutable(string command)
    {
        // Environment variables are expanded first so that a path such as %ProgramFiles% can pass
        // the File.Exists test below.
        var text = Environment.ExpandEnvironmentVariables(command ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return null;
        }
        if (text[0] == '"')
        {
            var end = text.IndexOf('"', 1);
            // An unclosed quote gives -1 and an empty pair "" gives 1, so both return null.
            return end > 1 ? text[1..end] : null;
        }
        var parts = text.Split(' ');
        // Grows the candidate one space-separated token at a time. For C:\Program
        // Files\App\app.exe /min, "C:\Program" fails, then "C:\Program Files\App\app.exe" ends in
        // .exe and is returned even if it does not exist. The last pass tries the whole text.
        for (var i = 1; i <= parts.Length; i++)
        {
            var candidate = string.Join(' ', parts.Take(i));
            if (File.Exists(candidate) || candidate.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }
        // When no prefix exists or ends in .exe, only the first token is returned.
        return parts[0];
    }

    private static void ScanRun(List<StartupEntry> list, RegistryHive hive, string runKey, StartupLocation location, string hiveName, string approvedSub, PrivilegeLevel privilege)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var run = root.OpenSubKey(runKey);
            if (run is null)
            {
                return;
            }
            // May be null. In that case every entry from this key is reported as enabled.
            using var approvedKey = root.OpenSubKey(Approved + approvedSub);
            foreach (var valueName in run.GetValueNames())
            {
                // Skips the unnamed default value and any value that is not a string.
                if (valueName.Length == 0 || run.GetValue(valueName) is not string command)
                {
                    continue;
                }
                // These two names are skipped only in the 64-bit HKLM Run key, not in Run32 or
                // HKCU.
                if (location == StartupLocation.MachineRun && (string.Equals(valueName, "OxPerf", StringComparison.OrdinalIgnoreCase) || string.Equals(valueName, "EVDEBEX", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                var exe = ExtractExecutable(command);
                // The approved path is the hive name and StartupApproved subkey, then "|", then
                // the value name.
                list.Add(Build(valueName, command, location, $@"{hiveName}\{Approved}{approvedSub}|{valueName}", privilege, IsEnabled(approvedKey?.GetValue(valueName) as byte[]), exe));
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // A failure partway through the loop keeps the entries already added.
            AppLog.Warn($@"Başlangıç anahtarı okunamadı ({hiveName}\{runKey}).", ex);
        }
    }

    private static void ScanFolder(List<StartupEntry> list, string folder, StartupLocation location, string hiveName, PrivilegeLevel privilege)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return;
        }
        try
        {
            // The hive is chosen from the hive name text: anything other than "HKCU" opens
            // LocalMachine.
            using var root = RegistryKey.OpenBaseKey(hiveName == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, RegistryView.Registry64);
            using var approvedKey = root.OpenSubKey(Approved + "StartupFolder");
            // Lists only files directly in the folder, not in subfolders.
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(file);
                if (string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var target = string.Equals(Path.GetExtension(file), ".lnk", StringComparison.OrdinalIgnoreCase)
                    ? ResolveShortcut(file)
                    : file;
                // The StartupApproved value is keyed by the file name with its extension, while
                // the display name drops the extension. The command is the file path itself.
                list.Add(Build(Path.GetFileNameWithoutExtension(file), file, location, $@"{hiveName}\{Approved}StartupFolder|{name}", privilege, IsEnabled(approvedKey?.GetValue(name) as byte[]), target));
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            AppLog.Warn("Başlangıç klasörü okunamadı (" + folder + ").", ex);
        }
    }

    private static readonly string[] ProtectedNames = { "SecurityHealth", "WindowsDefender", "Windows Defender" };

    /// <summary>
    /// A missing or unresolved executable gives a NotChecked status with no publisher and no
    /// product. Protection is a case-insensitive match of the name against ProtectedNames.
    /// </summary>
    private static StartupEntry Build(string name, string command, StartupLocation location, string approvedPath, PrivilegeLevel privilege, bool enabled, string? exe)
    {
        var exists = !string.IsNullOrEmpty(exe) && File.Exists(exe);
        var (signature, publisher) = exists ? ReadPublisher(exe!) : (SignatureStatus.NotChecked, null);
        var protectedEntry = ProtectedNames.Contains(name, StringComparer.OrdinalIgnoreCase);
        string? product = null;
        if (exists)
        {
            try
            {
                // The file can vanish between the existence check and this read; that case leaves
                // the product null.
                product = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe!).FileDescription?.Trim();
            }
            catch (FileNotFoundException)
            {
            }
        }
        return new StartupEntry(name, command, location, approvedPath, privilege, enabled, exe, exists, signature, publisher, protectedEntry, product);
    }

    private static (SignatureStatus Status, string? Publisher) ReadPublisher(string path)
    {
        var result = VerifyEmbeddedSignature(path);
        string? subject = null;
        // Certificate extraction is skipped for unsigned files. A parse failure leaves the subject
        // null.
        if (result != TrustENoSignature)
        {
            try
            {
                using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                subject = certificate.GetNameInfo(X509NameType.SimpleName, false);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
            }
        }
        // Verified requires both a zero verdict and a non-empty signer name.
        if (result == 0 && !string.IsNullOrWhiteSpace(subject))
        {
            return (SignatureStatus.Verified, subject);
        }
        string? company = null;
        try
        {
            company = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).CompanyName?.Trim();
        }
        catch (FileNotFoundException)
        {
        }
        // Every other nonzero verdict, and a zero verdict with no subject, is reported as
        // Invalid. The publisher is the version-info company name when present, otherwise the
        // certificate subject.
        return (result == TrustENoSignature ? SignatureStatus.NoEmbeddedSignature : SignatureStatus.Invalid, string.IsNullOrWhiteSpace(company) ? subject : company);
    }

    /// <summary>
    /// Uses late-bound COM through the WScript.Shell ProgID. Returns null when the ProgID is
    /// missing, a call fails, or the target path is blank.
    /// </summary>
    private static string? ResolveShortcut(string lnk)
    {
        object? shell = null;
        object? shortcut = null;
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null)
            {
                return null;
            }
            shell = Activator.CreateInstance(type);
            shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk }, CultureInfo.InvariantCulture);
            var target = shortcut?.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null, CultureInfo.InvariantCulture) as string;
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch (Exception ex) when (ex is COMException or TargetInvocationException or MissingMethodException)
        {
            return null;
        }
        finally
        {
            // Both COM objects are released in the finally block, so they are freed on every path
            // out of the try.
            if (shortcut is not null && Marshal.IsComObject(shortcut))
            {
                Marshal.FinalReleaseComObject(shortcut);
            }
            if (shell is not null && Marshal.IsComObject(shell))
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    /// <summary>
    /// Sequential layout, so field order and widths must stay as declared for the native call to
    /// read them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct WinTrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public WinTrustFileInfo* File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct WinTrustFileInfo
    {
        public uint Size;
        public char* FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }

    /// <summary>
    /// Copied into a local before the call because a static readonly field cannot be passed by ref.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [LibraryImport("wintrust.dll")]
    private static unsafe partial int WinVerifyTrust(nint hwnd, ref Guid action, WinTrustData* data);

    private static unsafe int VerifyEmbeddedSignature(string path)
    {
        // Pins the string so the native call reads its characters in place. The fileInfo local is
        // on the stack, and the pointer to it is valid only inside this block.
        fixed (char* filePathPtr = path)
        {
            var fileInfo = new WinTrustFileInfo
            {
                Size = (uint)sizeof(WinTrustFileInfo),
                FilePath = filePathPtr,
            };
            var data = new WinTrustData
            {
                Size = (uint)sizeof(WinTrustData),
                UiChoice = 2,
                RevocationChecks = 0,
                UnionChoice = 1,
                File = &fileInfo,
                StateAction = 1,
                ProvFlags = 0x1010,
            };
            var action = GenericVerifyV2;
            var verdict = WinVerifyTrust(new IntPtr(-1), ref action, &data);
            // The second call reuses the same structure with StateAction set to 2. Its result is
            // discarded and only the first verdict is returned.
            data.StateAction = 2;
            WinVerifyTrust(new IntPtr(-1), ref action, &data);
            return verdict;
        }
    }
}
