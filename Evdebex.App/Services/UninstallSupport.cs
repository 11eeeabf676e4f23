/*
 * Answers the uninstaller with a single number. CountPendingChanges opens the operation journal at
 * ChangeServices.DatabasePath and counts the entries that can still be reverted. The count is
 * capped so it never reaches the reserved failure value. A missing journal reports zero, and any
 * exception is logged and reported as CheckFailed.
 */
using Evdebex.Backup;
using Evdebex.Core.Diagnostics;

namespace Evdebex.App.Services;

/// <summary>
/// Support for the uninstaller: it starts the application with <see cref="CheckArgument"/> to
/// learn how many recorded changes can still be reverted before files are removed.
/// </summary>
internal static class UninstallSupport
{
    /// <summary>Command-line argument the uninstaller passes to ask for the pending-change count.</summary>
    public const string CheckArgument = "--uninstall-check";

    /// <summary>Cannot be a count: it means *could not find out*.</summary>
    public const int CheckFailed = 255;

    // Enough to be clearly "many" while staying below the failure code.
    private const int MaxReported = 250;

    /// <summary>
    /// Reads the operation journal written by <b>this</b> installation. A missing file is zero, not
    /// an error: there is genuinely nothing to revert, and the uninstaller must be allowed to finish.
    /// </summary>
    public static int CountPendingChanges()
    {
        try
        {
            if (!File.Exists(ChangeServices.DatabasePath))
            {
                return 0;
            }

            // The using declaration disposes the journal before the method returns, on every path.
            using var journal = new OperationJournal(ChangeServices.DatabasePath);

            // For example, 400 revertible entries are reported as 250, so a real count can never
            // be mistaken for the failure code 255.
            return Math.Min(journal.GetRevertible().Count, MaxReported);
        }
        catch (Exception ex)
        {
            // An unreadable journal is not an empty one: the uninstaller treats 255 as
            // "could not find out", not as "zero".
            AppLog.Error("Kaldırma denetimi: işlem geçmişi okunamadı.", ex);

            return CheckFailed;
        }
    }
}
