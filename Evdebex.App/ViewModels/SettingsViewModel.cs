/*
 * Exposes the user's preferences as bindable properties that read from the host's shared settings
 * and write back through the host. It also provides commands to open the log folder and notices
 * file, check for updates and install one. Property setters go through Update, which lets the host
 * apply the change and puts the host's returned message into ErrorMessage. The update flow runs a
 * check, then ApplyCheckResult stores the manifest, then InstallUpdateAsync confirms, downloads
 * with progress, launches the installer and exits the host on success. IsUpdateBusy gates both
 * update commands so they never overlap, and start-with-Windows state is cached and reread
 * whenever the page is activated.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Settings;
using Evdebex.SystemOps.Startup;
using Evdebex.Updates;

namespace Evdebex.App.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly IShellHost _host;
    private readonly string _version = typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "?";
    /// <summary>
    /// Empty when the log file path has no directory part; OpenLogs then fails its Directory.Exists
    /// check and reports an error instead of starting Explorer.
    /// </summary>
    private readonly string _logFolder = Path.GetDirectoryName(AppLog.CurrentFile) ?? string.Empty;

    [ObservableProperty] private string? _errorMessage;
    private bool _startWithWindows;
    private readonly AppUpdater _updater;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Changing the busy flag makes both update commands re-query CanExecute, so their buttons
    /// disable during a check or download.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckUpdatesCommand), nameof(InstallUpdateCommand))]
    private bool _isUpdateBusy;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private double _downloadPercent;
    [ObservableProperty] private string? _updateStatusText;
    [ObservableProperty] private string _updateStatusKind = "Neutral";
    /// <summary>
    /// Manifest of the newer version from the last check; null means nothing to install, and
    /// HasUpdate and the Available texts derive from it.
    /// </summary>
    private UpdateManifest? _available;

    public SettingsViewModel(IShellHost host, string? loadProblem, AppUpdater updater, IDialogService dialogs)
        : base("Settings", "Nav_Settings", "\uE713")
    {
        _host = host;
        _updater = updater;
        _dialogs = dialogs;
        // Only the presence of a load problem matters here, not its text; the field is set
        // directly so no change notification fires during construction.
        if (loadProblem is not null)
        {
            _errorMessage = Loc.Instance["Settings_LoadProblem"];
        }
    }

    /// <summary>
    /// Read from the host on every access, so getters always reflect the host's current settings
    /// object.
    /// </summary>
    private AppSettings S => _host.Settings;

    public string AboutVersion => Loc.Instance.Format("About_Version", _version);
    public string LogFolder => _logFolder;

    [RelayCommand]
    private void OpenLogs()
    {
        var folder = LogFolder;
        if (!Directory.Exists(folder))
        {
            ErrorMessage = Loc.Instance.Format("About_OpenFailed", folder);
            return;
        }

        StartFixed("explorer.exe", folder);
    }

    [RelayCommand]
    private void OpenNotices()
    {
        var path = System.IO.Path.Combine(System.AppContext.BaseDirectory, "THIRD_PARTY_NOTICES.md");
        if (!System.IO.File.Exists(path))
        {
            ErrorMessage = Loc.Instance.Format("About_OpenFailed", path);
            return;
        }

        StartFixed(Path.Combine(Environment.SystemDirectory, "notepad.exe"), path);
    }

    private void StartFixed(string exe, string argument)
    {
        try
        {
            // ArgumentList passes the path as one argument even with spaces, and with shell
            // execute off the executable is run directly. The returned Process is disposed at
            // once, which does not end the child process.
            using var _ = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, ArgumentList = { argument } });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only launch failures are caught here; any other exception propagates to the command.
            AppLog.Warn($"Açılamadı: {exe} {argument}", e);
            ErrorMessage = Loc.Instance.Format("About_OpenFailed", argument);
        }
    }

    public bool UpdatesConfigured => _updater.IsConfigured;

    public string UpdateCurrentText => Loc.Instance.Format("Upd_Current", _updater.CurrentVersion.ToString(3));

    public string UpdateSourceText => _updater.Source is { } s
        ? Loc.Instance.Format("Upd_Source", s.GetLeftPart(UriPartial.Authority))
        : Loc.Instance["Upd_NotConfigured"];

    /// <summary>
    /// Stored in UTC and shown as local time with the culture's short date and time pattern "g".
    /// </summary>
    public string LastCheckText => S.LastUpdateCheckUtc is { } at
        ? Loc.Instance.Format("Upd_LastCheck",
            at.ToLocalTime().ToString("g", Loc.Instance.Culture))
        : Loc.Instance["Upd_NeverChecked"];

    public bool HasUpdate => _available is not null;

    public string? AvailableTitle => _available is null
        ? null
        : Loc.Instance.Format("Upd_AvailableTitle", _available.Version);

    public string? AvailableDetails => _available is null
        ? null
        : Loc.Instance.Format("Upd_AvailableDetails",
            Units.Bytes(_available.SetupSize, decimals: 1),
            _available.Published.ToLocalTime().ToString("d", Loc.Instance.Culture));

    /// <summary>
    /// A Turkish UI asks for "tr" notes; every other language asks for "en".
    /// </summary>
    public string? AvailableNotes => _available?.NotesFor(S.Language == AppLanguage.Turkish ? "tr" : "en");

    public bool UpdateAutoCheck
    {
        get => S.UpdateAutoCheck;
        set => Update(s => s.UpdateAutoCheck = value);
    }

    public void ApplyCheckResult(UpdateCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The manifest is kept only for Available. Any status other than the three named falls to
        // the failure text, whose key is "Upd_Fail_" plus the failure's name, e.g.
        // "Upd_Fail_HashMismatch".
        _available = result.Status == UpdateStatus.Available ? result.Manifest : null;
        (UpdateStatusText, UpdateStatusKind) = result.Status switch
        {
            UpdateStatus.Available => (Loc.Instance.Format("Upd_StatusAvailable", result.Manifest!.Version), "Attention"),
            UpdateStatus.UpToDate => (Loc.Instance["Upd_StatusUpToDate"], "Good"),
            UpdateStatus.NotConfigured => (Loc.Instance["Upd_NotConfigured"], "Neutral"),
            _ => (Loc.Instance.Format("Upd_StatusFailed", Loc.Instance["Upd_Fail_" + result.Failure]), "Danger"),
        };
        // These computed properties have no notifications of their own, so they are raised here
        // after _available changes; LastCheckText is re-read from settings as well.
        OnPropertyChanged(nameof(HasUpdate));
        OnPropertyChanged(nameof(AvailableTitle));
        OnPropertyChanged(nameof(AvailableDetails));
        OnPropertyChanged(nameof(AvailableNotes));
        OnPropertyChanged(nameof(LastCheckText));
        // HasUpdate feeds CanInstallUpdate, so the install command must re-query after the
        // manifest changes.
        InstallUpdateCommand.NotifyCanExecuteChanged();
    }

    private bool CanCheckUpdates() => UpdatesConfigured && !IsUpdateBusy;

    [RelayCommand(CanExecute = nameof(CanCheckUpdates))]
    private async Task CheckUpdatesAsync()
    {
        // Setting busy before the await disables both commands for the whole check.
        IsUpdateBusy = true;
        UpdateStatusText = Loc.Instance["Upd_Checking"];
        UpdateStatusKind = "Neutral";
        try
        {
            // Exceptions from CheckAsync are not caught here, but the finally block still clears
            // the busy flag.
            ApplyCheckResult(await _updater.CheckAsync(_updater.Lifetime));
        }
        finally
        {
            IsUpdateBusy = false;
        }
    }

    private bool CanInstallUpdate() => HasUpdate && !IsUpdateBusy;

    [RelayCommand(CanExecute = nameof(CanInstallUpdate))]
    private async Task InstallUpdateAsync()
    {
        // Captured once so the same manifest is confirmed, downloaded and launched even if
        // ApplyCheckResult replaces _available during the awaits.
        var manifest = _available;
        if (manifest is null)
        {
            return;
        }

        var ok = _dialogs.Show(new DialogRequest(
            Loc.Instance.Format("Upd_ConfirmTitle", manifest.Version),
            Loc.Instance.Format("Upd_ConfirmBody",
                _updater.CurrentVersion.ToString(3),
                manifest.Version,
                Units.Bytes(manifest.SetupSize, decimals: 1)),
            Loc.Instance["Upd_ConfirmPrimary"],
            Loc.Instance["Dialog_Cancel"],
            DialogKind.Info,
            new[]
            {
                Loc.Instance["Upd_ConfirmVerify"],
                Loc.Instance["Upd_ConfirmData"],
                Loc.Instance["Upd_ConfirmClose"],
            },
            Loc.Instance["Upd_AdminNote"]));
        // Declining returns before any state changes, so the busy flag is never set.
        if (!ok)
        {
            return;
        }

        IsUpdateBusy = true;
        IsDownloading = true;
        DownloadPercent = 0;
        UpdateStatusKind = "Neutral";
        UpdateStatusText = Loc.Instance["Upd_Downloading"];
        try
        {
            // Progress<T> posts callbacks to the context it was created on, here the UI. p is a
            // fraction from 0 to 1, e.g. 0.427 becomes 43.
            var progress = new Progress<double>(p =>
            {
                DownloadPercent = Math.Round(p * 100);
                UpdateStatusText = Loc.Instance.Format(
                    "Upd_DownloadingPercent",
                    DownloadPercent.ToString("0", Loc.Instance.Culture));
            });
            var setup = await _updater.DownloadAsync(manifest, progress, _updater.Lifetime);
            // The download is complete here, so the progress display is hidden before the
            // installer starts.
            IsDownloading = false;
            UpdateStatusText = Loc.Instance["Upd_Launching"];
            // Only a successful start ends the application; every other outcome leaves it running
            // with a status message.
            switch (_updater.LaunchInstaller(setup, manifest))
            {
                case InstallerLaunch.Started:
                    _host.ExitCompletely();
                    break;
                case InstallerLaunch.ElevationDenied:
                    ReportUpdateFailure(Loc.Instance["Upd_ElevationDenied"], "Attention");
                    break;
                case InstallerLaunch.VerificationFailed:
                    ReportUpdateFailure(Loc.Instance.Format("Upd_StatusFailed", Loc.Instance["Upd_Fail_HashMismatch"]), "Danger");
                    break;
                default:
                    ReportUpdateFailure(Loc.Instance["Upd_LaunchFailed"], "Danger");
                    break;
            }
        }
        catch (UpdateException e)
        {
            // Only UpdateException is handled; cancellation is shown as neutral, while other
            // failures get the danger style and a text looked up by the failure's name.
            if (e.Failure == UpdateFailure.Cancelled)
            {
                ReportUpdateFailure(Loc.Instance["Upd_Fail_Cancelled"], "Neutral");
            }
            else
            {
                ReportUpdateFailure(Loc.Instance.Format("Upd_StatusFailed", Loc.Instance["Upd_Fail_" + e.Failure]), "Danger");
            }
        }
        finally
        {
            // Runs on every path after confirmation, so a failed download or launch never leaves
            // the commands disabled.
            IsDownloading = false;
            IsUpdateBusy = false;
        }

        // Sets text and style together so a status never shows with the previous kind.
        void ReportUpdateFailure(string text, string kind)
        {
            UpdateStatusText = text;
            UpdateStatusKind = kind;
        }
    }

    public ThemeMode Theme
    {
        get => S.Theme;
        set => Update(s => s.Theme = value);
    }

    public AccentPreset Accent
    {
        get => S.Accent;
        set => Update(s => s.Accent = value);
    }

    public AppLanguage Language
    {
        get => S.Language;
        set => Update(s => s.Language = value);
    }

    public double FontScale
    {
        get => S.FontScale;
        set => Update(s => s.FontScale = value);
    }

    public bool AnimationsEnabled
    {
        get => S.AnimationsEnabled;
        set => Update(s => s.AnimationsEnabled = value);
    }

    public bool CloseToTray
    {
        // The getter reads EffectiveCloseToTray while the setter writes CloseToTray, so the shown
        // value can differ from what was stored.
        get => S.EffectiveCloseToTray;
        set => Update(s => s.CloseToTray = value);
    }

    public bool ShowTrayIcon
    {
        get => S.ShowTrayIcon;
        set
        {
            Update(s => s.ShowTrayIcon = value);
            // The effective close-to-tray value depends on the tray icon setting, so its binding
            // is refreshed as well.
            OnPropertyChanged(nameof(CloseToTray));
        }
    }

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            // Skips a binding that echoes the current value, so the autostart entry is not touched
            // needlessly.
            if (value == _startWithWindows)
            {
                return;
            }

            ApplyAutostart(value);
        }
    }

    public override void OnActivated()
    {
        // Autostart can change outside the app, so it is reread on each activation; SetProperty
        // raises a notification only when the value differs.
        SetProperty(ref _startWithWindows, ReadAutostart(), nameof(StartWithWindows));
    }

    public override void RefreshTexts()
    {
        base.RefreshTexts();
        // Messages were formatted in the previous language, so they are dropped rather than left
        // stale.
        ErrorMessage = null;
    }

    private void ApplyAutostart(bool value)
    {
        try
        {
            if (value)
            {
                EvdebexAutostart.Enable(_host.ExecutablePath);
            }
            else
            {
                EvdebexAutostart.Disable();
            }

            AppLog.Info("Windows ile başlat: " + (value ? "açıldı" : "kapatıldı"));
            ErrorMessage = null;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            AppLog.Error("Windows ile başlat ayarı değiştirilemedi.", e);
            ErrorMessage = Loc.Instance.Format("Settings_AutostartFailed", e.Message);
        }

        // The cached value is reread after success or failure, so a denied change shows its real
        // state. The notification is raised unconditionally, which lets a toggle the user flipped
        // snap back.
        _startWithWindows = ReadAutostart();
        OnPropertyChanged(nameof(StartWithWindows));
    }

    [RelayCommand]
    private void ExitCompletely() => _host.ExitCompletely();

    private bool ReadAutostart()
    {
        try
        {
            return EvdebexAutostart.IsEnabled(_host.ExecutablePath);
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            AppLog.Warn("Windows ile başlat durumu okunamadı.", e);
            // A state that cannot be read is shown as disabled.
            return false;
        }
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the Theme setter raises "Theme".
    /// The host's return value replaces ErrorMessage, so a successful change can clear an earlier
    /// message.
    /// </summary>
    private void Update(Action<AppSettings> change, [CallerMemberName] string? property = null)
    {
        ErrorMessage = _host.UpdateSettings(change);
        OnPropertyChanged(property);
    }
}
