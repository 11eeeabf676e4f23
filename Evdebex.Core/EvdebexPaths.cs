/*
 * The per-user data folder that holds history.db, hardware.json, updates\, packages\ and logs\.
 * It is fixed for a user, so a separate run (such as the uninstall check) opens the same files.
 */
namespace Evdebex.Core;

/// <summary>Where Evdebex keeps its per-user data.</summary>
public static class EvdebexPaths
{
    /// <summary>
    /// The user's local application data folder; the machine-wide root of shared packages is kept
    /// apart from it.
    /// </summary>
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVDEBEX");
}
