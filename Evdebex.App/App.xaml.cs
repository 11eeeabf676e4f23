/*
 * Starts the app and ends it. With --uninstall-check the process only answers the uninstaller with
 * the number of changes still revertible and exits. Otherwise it loads the settings, applies the
 * language and the theme, builds the change services, the dialog service, the updater, the repair
 * and memory services and the page view models, and shows the main window under the shell. It
 * then records a version change and starts the automatic update check. As the shell host it keeps
 * the settings: every change is applied, saved, and the language, theme and tray follow it. The tray
 * icon reopens the window, carries the memory optimizer's balloons, and takes the window when it is
 * closed to the tray. On exit every shutdown participant runs, the change services last.
 */
using System.ComponentModel;
using System.Windows;
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.App.ViewModels;
using Evdebex.App.Views;
using Evdebex.App.Views.Windows;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Lifetime;
using Evdebex.Core.Settings;
using Evdebex.Updates;
using Forms = System.Windows.Forms;

namespace Evdebex.App;

/// <summary>Uygulama: açılış, ayarların sahibi, tepsi simgesi ve kapanış.</summary>
public partial class App : Application, IShellHost
{
    /// <summary>Komut satırı: WPF bağlama ve kaynak hatalarını günlüğe yazar.</summary>
    public const string DiagnosticsArgument = "--diagnostics";

    private readonly SettingsStore _store = new(SettingsStore.DefaultPath);
    private AppSettings _settings = new();
    private MainWindow? _window;
    private Forms.NotifyIcon? _tray;
    private IShutdownParticipant[] _participants = [];

    /// <summary>Set by ExitCompletely, so closing the window then ends the app even with close-to-tray.</summary>
    private bool _exiting;

    public AppSettings Settings => _settings;

    public string ExecutablePath => Environment.ProcessPath!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains(UninstallSupport.CheckArgument))
        {
            // The uninstaller reads the exit code; no window is shown.
            Shutdown(UninstallSupport.CountPendingChanges());
            return;
        }

        if (e.Args.Contains(DiagnosticsArgument))
        {
            XamlDiagnostics.Enable();
        }

        (_settings, string? loadProblem) = _store.Load();
        Loc.Instance.SetLanguage(_settings.Language);
        ThemeService.Apply(_settings);

        var changes = ChangeServices.Open();
        var dialogs = new WindowDialogService();
        var updater = new AppUpdater(changes, () => Settings, UpdateSettings);
        var repair = new RepairService(changes, () => Settings);
        var memory = new MemoryOptimizer(changes, () => Settings, ShowBalloon);
        memory.ApplySettings();

        // The home page navigates through the shell, which is built after it.
        ShellViewModel? shell = null;
        var home = new HomeViewModel(changes, key => shell?.Navigate(key));
        var settingsPage = new SettingsViewModel(this, loadProblem, updater, dialogs);
        shell = new ShellViewModel(
            home,
            new PerformanceViewModel(changes, dialogs, this),
            new MemoryViewModel(memory, dialogs, this),
            new NetworkViewModel(changes, dialogs),
            new AppsViewModel(dialogs),
            new ToolsViewModel(repair, dialogs),
            settingsPage,
            new HistoryViewModel(changes, dialogs));
        // Shut down in this order; the change services close the helper and the journal last.
        _participants = [home, memory, updater, changes];

        _window = new MainWindow(shell);
        _window.Closing += OnWindowClosing;
        MainWindow = _window;
        UpdateTray();
        _window.Show();

        updater.RecordVersionChange();
        _ = AutoCheckAsync(updater, settingsPage);
    }

    /// <summary>
    /// Değişikliği uygular, kaydeder; dil, tema ve tepsi yeniden uygulanır. Hata metni ya da null döner.
    /// </summary>
    public string? UpdateSettings(Action<AppSettings> change)
    {
        change(_settings);
        Loc.Instance.SetLanguage(_settings.Language);
        ThemeService.Apply(_settings);
        UpdateTray();
        try
        {
            _store.Save(_settings);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Ayarlar kaydedilemedi.", e);
            return Loc.Instance.Format("Settings_SaveFailed", e.Message);
        }
    }

    /// <summary>Tepsiye küçültmeyi atlayarak uygulamayı kapatır.</summary>
    public void ExitCompletely()
    {
        _exiting = true;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        foreach (var participant in _participants)
        {
            try
            {
                participant.Shutdown();
            }
            catch (Exception ex)
            {
                // One failing part does not keep the others, such as the journal, from closing.
                AppLog.Error("Kapanışta hata: " + participant.Name, ex);
            }
        }

        base.OnExit(e);
    }

    private static async Task AutoCheckAsync(AppUpdater updater, SettingsViewModel settings)
    {
        if (await updater.AutoCheckIfDueAsync() is { } result)
        {
            settings.ApplyCheckResult(result);
        }
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        if (_exiting || !_settings.EffectiveCloseToTray) return;
        e.Cancel = true;
        _window!.Hide();
    }

    private void ShowWindow()
    {
        if (_window is null) return;
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>Creates or removes the tray icon as the setting says, and renews its menu texts.</summary>
    private void UpdateTray()
    {
        if (!_settings.ShowTrayIcon)
        {
            _tray?.Dispose();
            _tray = null;
            return;
        }

        if (_tray is null)
        {
            _tray = new Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(ExecutablePath),
                Text = UpdateRules.ProductName,
                ContextMenuStrip = new Forms.ContextMenuStrip(),
                Visible = true,
            };
            _tray.MouseClick += (_, args) =>
            {
                if (args.Button == Forms.MouseButtons.Left) ShowWindow();
            };
            _tray.ContextMenuStrip.Items.Add(string.Empty, null, (_, _) => ShowWindow());
            _tray.ContextMenuStrip.Items.Add(string.Empty, null, (_, _) => ExitCompletely());
        }

        _tray.ContextMenuStrip!.Items[0].Text = Loc.Instance["Tray_Open"];
        _tray.ContextMenuStrip.Items[1].Text = Loc.Instance["Tray_Exit"];
    }

    /// <summary>The memory optimizer's notification; it arrives from the auto loop's thread.</summary>
    private void ShowBalloon(string title, string text) =>
        Dispatcher.BeginInvoke(() => _tray?.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.Info));
}
