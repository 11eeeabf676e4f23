/*
 * Declares what the shell host exposes: the current settings, the executable's path, a way to
 * change settings, and a full exit.
 */
using Evdebex.App.Services;
using Evdebex.Backup;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Settings;
using Evdebex.Hardware;
using Evdebex.Optimization;
using Evdebex.Security;
using Evdebex.SystemOps;

namespace Evdebex.App.ViewModels;

public interface IShellHost
{
    AppSettings Settings { get; }
    string ExecutablePath { get; }
    /// <summary>
    /// Takes the edit as a callback that is applied to AppSettings; returns an error text, or null
    /// on success.
    /// </summary>
    string? UpdateSettings(Action<AppSettings> change);
    void ExitCompletely();
}
