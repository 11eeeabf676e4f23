/*
 * Runs the uninstall cleanup in three steps. It first asks GoodbyeDpiHandler to move the
 * EvdebexGoodbyeDPI service to its not-installed state, then deletes the goodbyedpi and logs
 * folders under GoodbyeDpiPackage.MachineRoot, and finally removes MachineRoot itself if nothing
 * is left in it. Each step catches its own expected failures so the later steps still run, and any
 * such failure changes the exit code from 0 to ExitPartial.
 */
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Changes;
using Evdebex.SystemOps.Discord;

namespace Evdebex.Agent;

/// <summary>
/// Hidden uninstall helper. It removes the GoodbyeDPI service and the machine-wide data folders.
/// </summary>
internal static class UninstallCleanup
{
    public const string Argument = "--uninstall-cleanup";
    /// <summary>
    /// Returned when any step failed; 0 means every step succeeded.
    /// </summary>
    public const int ExitPartial = 6;

    private static readonly string[] MachineFolders = ["goodbyedpi", "logs"];

    public static int Run()
    {
        bool clean = true;
        try
        {
            // Only ChangeException is caught, so any other exception from the handler ends Run
            // before the folders are touched.
            new GoodbyeDpiHandler().Apply("EvdebexGoodbyeDPI", GoodbyeDpiState.NotInstalled.ToJson());
            AppLog.Info("Kaldırma: OxPerf GoodbyeDPI hizmeti kaldırıldı (varsa).");
        }
        catch (ChangeException exception)
        {
            clean = false;
            AppLog.Error("Kaldırma: OxPerf GoodbyeDPI hizmeti kaldırılamadı.", exception);
        }

        foreach (string folder in MachineFolders)
        {
            string path = Path.Combine(GoodbyeDpiPackage.MachineRoot, folder);
            try
            {
                // A folder that is already missing is skipped and does not count as a failure.
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                clean = false;
                AppLog.Error("Kaldırma: " + path + " silinemedi.", exception);
            }
        }

        try
        {
            // Delete the shared root only when it is empty.
            if (Directory.Exists(GoodbyeDpiPackage.MachineRoot)
                && !Directory.EnumerateFileSystemEntries(GoodbyeDpiPackage.MachineRoot).Any())
            {
                // The delete is non-recursive, so an entry that appears after the emptiness check
                // makes it throw IOException rather than remove that content.
                Directory.Delete(GoodbyeDpiPackage.MachineRoot);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // This failure is not logged and shows only in the exit code.
            clean = false;
        }

        return clean ? 0 : ExitPartial;
    }
}
