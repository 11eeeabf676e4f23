/*
 * Declares what the shell host exposes: the current settings, the executable's path, a way to
 * change settings, and a full exit.
 */
using Evdebex.App.Pages.Drivers;
using Evdebex.App.Pages.Toolbox;
using Evdebex.App.Services;
using Evdebex.App.Views.Windows;
using Evdebex.Backup;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.I18n;
using Evdebex.Core.Settings;
using Evdebex.Hardware;
using Evdebex.Optimization;
using Evdebex.Optimization.Gaming;
using Evdebex.Security;
using Evdebex.SystemOps;

namespace Evdebex.App.ViewModels;

public interface IShellHost
{
    AppSettings Settings { get; }
    string ExecutablePath { get; }
    /// <summary>
    /// Takes the edit as a callback that is applied to AppSettings.
    /// </summary>
    string UpdateSettings(Action<AppSettings> change);
    void ExitCompletely();
}
