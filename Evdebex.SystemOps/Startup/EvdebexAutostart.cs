/*
 * Turns the app's own start with Windows on and off through a value in the current user's Run
 * key, the key StartupScanner lists. Enabling also drops a "disabled" mark that Windows keeps in
 * StartupApproved for the value, so a start turned off in Task Manager comes back on. The start
 * counts as on only when the value runs this executable and Windows has not turned it off.
 */
using Microsoft.Win32;

namespace Evdebex.SystemOps.Startup;

public static class EvdebexAutostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string ValueName = "EVDEBEX";

    public static void Enable(string exePath)
    {
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey, writable: true))
        {
            run.SetValue(ValueName, "\"" + exePath + "\"", RegistryValueKind.String);
        }
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true);
        approved?.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    public static void Disable()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        run?.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>The path comparison ignores case, as Windows paths do.</summary>
    public static bool IsEnabled(string exePath)
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        if (run?.GetValue(ValueName) is not string command
            || !string.Equals(StartupScanner.ExtractExecutable(command), exePath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
        return StartupScanner.IsEnabled(approved?.GetValue(ValueName) as byte[]);
    }
}
