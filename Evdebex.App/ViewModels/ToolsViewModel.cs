/*
 * Drives the repair tools page. Every tool row forwards to one run command. That command confirms
 * with a dialog, marks the page busy and starts a one-second elapsed-time clock. It then awaits
 * the repair service, passing a progress callback, a prompt for continuing without a restore
 * point, and a cancellation token. Progress reports update the percentage and phase text, and the
 * outcome becomes either a status message or a result view model. A finally block always stops the
 * clock and clears the running state, and a language change re-raises every localized property.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Repair;

namespace Evdebex.App.ViewModels;

/// <summary>
/// Onarım araçlarını iki gruba ayırır: Bileşen Deposu'nu denetleyip onaranlar ve sistem dosyalarını denetleyip
/// onaranlar. Hiçbiri sessizce bir şey onarmaz; her biri öncesinde ne yapacağını açıklar ve onay ister, sonucu da
/// insanca anlatır.
/// </summary>
public sealed partial class ToolsViewModel : PageViewModel, IDisposable
{
    private readonly RepairService _service;
    private readonly IDialogService _dialogs;
    private readonly string _descriptionKey = "Tools_Desc";
    private DispatcherTimer? _clock;
    /// <summary>
    /// Start time of the current run; each clock tick subtracts it from now to get the elapsed
    /// time.
    /// </summary>
    private DateTime _startedUtc;
    /// <summary>
    /// Exists only while a run is in progress: it is created at the start of RunAsync and disposed
    /// and nulled in its finally block.
    /// </summary>
    private CancellationTokenSource? _cancel;

    /// <summary>
    /// Changing the busy flag re-queries both commands, which disables the run button on every tool
    /// row during a run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand), nameof(CancelCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private RepairKind? _runningKind;

    [ObservableProperty]
    private double? _percent;

    [ObservableProperty]
    private string? _elapsedText;

    [ObservableProperty]
    private string? _runningPhase;

    /// <summary>
    /// Set once cancel is pressed, so the cancel command disables itself and cannot fire twice.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _cancelRequested;

    [ObservableProperty]
    private RepairResultViewModel? _lastResult;

    [ObservableProperty]
    private string? _statusMessage;

    public ToolsViewModel(RepairService service, IDialogService dialogs)
        : base("Tools", "Nav_Tools", "\uE90F")   // Repair
    {
        _service = service;
        _dialogs = dialogs;

        DismTools =
        [
            new RepairToolOption(RepairKind.DismCheckHealth, this),
            new RepairToolOption(RepairKind.DismScanHealth, this),
            new RepairToolOption(RepairKind.DismRestoreHealth, this)
        ];
        SfcTools =
        [
            new RepairToolOption(RepairKind.SfcVerifyOnly, this),
            new RepairToolOption(RepairKind.SfcScanNow, this)
        ];
    }

    /// <summary>Bileşen Deposu'nu denetleyen araçlar.</summary>
    public IReadOnlyList<RepairToolOption> DismTools { get; }

    /// <summary>Sistem dosyalarını denetleyen araçlar.</summary>
    public IReadOnlyList<RepairToolOption> SfcTools { get; }

    public string Description => Loc.Instance[_descriptionKey];
    public string RunningTitle => RunningKind is { } k ? Loc.Instance.Format("Rep_Running", RepairTexts.Name(k)) : string.Empty;
    public string PercentText => Percent is { } v ? Units.Percent(v) : string.Empty;

    /// <summary>Çalışan aracın gerçekten iptal edilebilmesi; SFC'de olmaz, düğmeyi pasif gösteririz.</summary>
    public bool CanCancelRunning => RunningKind is { } k && RepairKindInfo.CanCancel(k);

    /// <summary>Çalışan araca göre iptalin nasıl işlediğini açıklar.</summary>
    public string RunningNote => RunningKind is { } k
        ? Loc.Instance[RepairKindInfo.CanCancel(k) ? "Rep_RunningNoteDism" : "Rep_RunningNoteSfc"]
        : string.Empty;

    /// <summary>
    /// These three computed properties depend on the running kind, so they are raised by hand
    /// whenever it changes.
    /// </summary>
    partial void OnRunningKindChanged(RepairKind? value)
    {
        OnPropertyChanged(nameof(RunningTitle));
        OnPropertyChanged(nameof(CanCancelRunning));
        OnPropertyChanged(nameof(RunningNote));
    }

    public bool HasPercent => Percent is not null;

    partial void OnPercentChanged(double? value)
    {
        OnPropertyChanged("HasPercent");
        OnPropertyChanged(nameof(PercentText));
    }

    private bool CanRun() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync(RepairKind kind)
    {
        // A declined confirmation returns before any state is touched, so nothing needs resetting.
        if (!Confirm(kind)) return;

        IsBusy = true;
        RunningKind = kind;
        Percent = null;
        CancelRequested = false;
        StatusMessage = null;
        // The phase shows the elevation text until the first progress report replaces it.
        RunningPhase = Loc.Instance["Rep_PhaseElevation"];
        _startedUtc = DateTime.UtcNow;
        _cancel = new CancellationTokenSource();
        StartClock();

        try
        {
            // Progress<T> captures the UI synchronization context when created here, so this
            // callback runs on the UI thread and can set bound properties directly.
            var progress = new Progress<RepairStatus>(s =>
            {
                Percent = s.Percent;
                // The phase is chosen in this order: no start time yet means the restore-point
                // step, then a pending cancel wins, then a null percent picks the no-percent text.
                // For example, StartedUtc set, CancelRequested false and Percent 42 gives the
                // working phase.
                RunningPhase = s.StartedUtc is null ? Loc.Instance["Rep_PhaseRestorePoint"]
                    : CancelRequested ? Loc.Instance["Rep_PhaseCancelling"]
                    : s.Percent is null ? Loc.Instance["Rep_PhaseNoPercent"]
                    : Loc.Instance["Rep_PhaseWorking"];
            });

            // The restore-point prompt is passed as a callback, so the service can ask the user
            // mid-run when a restore point cannot be made.
            var run = await _service.RunAsync(kind, progress, ContinueWithoutRestorePoint, _cancel.Token);

            // Refused elevation and a run that never started only set a status message; LastResult
            // keeps its previous value in both cases.
            if (run.ElevationDenied)
            {
                StatusMessage = Loc.Instance["Rep_ElevationDenied"];
            }
            else if (run.Status.State == RepairState.Idle)
            {
                StatusMessage = Loc.Instance["Rep_NotStarted"];
            }
            else
            {
                LastResult = new RepairResultViewModel(run);
            }
        }
        finally
        {
            // Runs even if the service throws, so the page never stays busy; IsBusy is cleared
            // last, after the token source is gone.
            StopClock();
            _cancel.Dispose();
            _cancel = null;
            RunningKind = null;
            Percent = null;
            IsBusy = false;
        }
    }

    private bool CanCancel() => IsBusy && !CancelRequested;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        // Ignores a cancel that arrives after the run ended or for a kind that cannot be
        // cancelled; CancelRequested then stays false.
        if (_cancel is not { } cancel || RunningKind is not { } kind || !RepairKindInfo.CanCancel(kind)) return;
        CancelRequested = true;
        RunningPhase = Loc.Instance["Rep_PhaseCancelling"];
        // Only signals the token; the run ends when the service observes it, and cleanup happens
        // in RunAsync's finally block.
        cancel.Cancel();
    }

    [RelayCommand]
    private void OpenLogs(string which)
    {
        // Only ever one of these two folders; the parameter itself never becomes part of the path.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs", which == "CBS" ? "CBS" : "DISM");
        try
        {
            var psi = new ProcessStartInfo("explorer.exe");
            psi.ArgumentList.Add(folder);      // one argument, not a string to be split on spaces
            psi.UseShellExecute = false;
            Process.Start(psi)?.Dispose();
        }
        catch (Win32Exception ex)
        {
            // A failure to launch Explorer is logged and shown in the status line instead of
            // reaching the UI as an exception.
            AppLog.Warn($"Günlük klasörü açılamadı: {folder}", ex);
            StatusMessage = Loc.Instance["Rep_OpenLogsFailed"];
        }
    }

    /// <summary>
    /// Ne yapacağını, geri alınıp alınamayacağını ve nasıl durdurulacağını en başta açıklar; sonra onaylatır.
    /// </summary>
    private bool Confirm(RepairKind kind)
    {
        // Keys are formed by appending the kind's name, so DismScanHealth reads
        // Rep_Info_DismScanHealth and Rep_Dur_DismScanHealth.
        List<string> info =
        [
            Loc.Instance["Rep_Info_" + kind],
            // The honest line about reversibility, for each kind.
            Loc.Instance[RepairKindInfo.ModifiesSystem(kind) ? "Rep_InfoModifies" : "Rep_InfoReadOnly"],
            Loc.Instance.Format("Rep_InfoDuration", Loc.Instance["Rep_Dur_" + kind]),
            Loc.Instance[RepairKindInfo.CanCancel(kind) ? "Rep_InfoCancelDism" : "Rep_InfoCancelSfc"]
        ];

        if (kind == RepairKind.DismRestoreHealth)
            info.Add(Loc.Instance["Rep_InfoInternet"]);
        // Only kinds that change the system get the restore-point and keep-the-computer-on lines.
        if (RepairKindInfo.ModifiesSystem(kind))
        {
            info.Add(Loc.Instance["Rep_InfoRestorePoint"]);
            info.Add(Loc.Instance["Rep_InfoKeepOn"]);
        }

        // Kinds that change the system get a warning dialog with a repair button; read-only kinds
        // get an info dialog with a scan button. The dialog's answer decides whether RunAsync
        // proceeds.
        return _dialogs.Show(new DialogRequest(
            Loc.Instance.Format("Rep_ConfirmTitle", RepairTexts.Name(kind)),
            Loc.Instance["Rep_Desc_" + kind],
            Loc.Instance[RepairKindInfo.ModifiesSystem(kind) ? "Rep_ConfirmRepair" : "Rep_ConfirmScan"],
            Loc.Instance["Dialog_Cancel"],
            RepairKindInfo.ModifiesSystem(kind) ? DialogKind.Warning : DialogKind.Info,
            info,
            Loc.Instance["Rep_AdminNote"]));
    }

    /// <summary>
    /// Geri yükleme noktası alınamadığında, onsuz devam edilip edilmeyeceğini sorar.
    /// </summary>
    private bool ContinueWithoutRestorePoint(Evdebex.Core.Changes.RestorePointResult result) =>
        _dialogs.Show(new DialogRequest(
            Loc.Instance["Rep_NoRestorePointTitle"],
            Loc.Instance.Format("Rep_NoRestorePointBody", result.Message ?? Loc.Instance["Rep_UnknownReason"]),
            Loc.Instance["Rep_NoRestorePointContinue"],
            Loc.Instance["Dialog_Cancel"],
            DialogKind.Warning));

    private void StartClock()
    {
        // Shows a zero duration at once instead of waiting a second for the first tick.
        ElapsedText = FormatDuration(TimeSpan.Zero);
        _clock ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Detaching before attaching keeps the reused timer from ticking twice per second after
        // several runs.
        _clock.Tick -= OnTick;
        _clock.Tick += OnTick;
        _clock.Start();
    }

    /// <summary>
    /// Stops the timer but keeps it for the next run.
    /// </summary>
    private void StopClock() => _clock?.Stop();

    /// <summary>
    /// Elapsed time is measured from the start time rather than counted in ticks, so a late tick
    /// never makes the display drift.
    /// </summary>
    private void OnTick(object? sender, EventArgs e) =>
        ElapsedText = Loc.Instance.Format("Rep_Elapsed", FormatDuration(DateTime.UtcNow - _startedUtc));

    /// <summary>m:ss under an hour, h:mm:ss from an hour on.</summary>
    public static string FormatDuration(TimeSpan t) =>
        t.TotalHours < 1
            ? t.ToString(@"m\:ss", CultureInfo.InvariantCulture)
            : t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Stops the clock and disposes any pending token source without cancelling it.
    /// </summary>
    public void Dispose()
    {
        _cancel?.Dispose();
        _clock?.Stop();
    }

    public override void RefreshTexts()
    {
        base.RefreshTexts();
        // Each row re-raises its own localized texts.
        foreach (var option in DismTools.Concat(SfcTools)) option.RefreshTexts();
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(RunningTitle));
        OnPropertyChanged(nameof(RunningNote));
        // The result object raises no change notifications, so nulling and reassigning it makes
        // bindings re-read its texts in the new language.
        if (LastResult is { } r) { LastResult = null; LastResult = r; }   // every phrase in it is localized
    }
}
