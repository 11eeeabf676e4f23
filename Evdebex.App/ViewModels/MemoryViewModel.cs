/*
 * Drives the memory page. While the page is active, a one-second dispatcher timer reads memory off
 * the UI thread into Snapshot, which feeds the formatted text properties and the History series.
 * Area checkboxes write the combined flag mask straight to settings, and the clean command
 * confirms the selection in a dialog before handing it to the optimizer. The optimizer's Cleaned
 * event brings automatic cleans back through the dispatcher captured on activation. OnActivated
 * must run before readings or automatic results appear, and OnDeactivated stops the timer,
 * disposes the reader and clears the history.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evdebex.App.Controls;
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Memory;
using Evdebex.Hardware.Memory;

namespace Evdebex.App.ViewModels;

/// <summary>
/// Memory Cleaner — bir pencere olup biteniyor mantığı değil, ekranın tek bir görünüm
/// olması mantığı: sekmeden sekmeye geçince okuma da durmalı, istatistik de kesilmeli.
/// Canlı okuma bitince bir daha <see cref="OnActivated"/> çağrılıncaya kadar durur.
/// </summary>
public sealed partial class MemoryViewModel : PageViewModel
{
    private const string NotAvailable = "—";

    private readonly MemoryOptimizer _optimizer;
    private readonly IDialogService _dialogs;
    private readonly IShellHost _host;
    private readonly string _descriptionKey = "Mem_Desc";

    private System.Windows.Threading.DispatcherTimer? _timer;
    private MemoryReader? _reader;
    /// <summary>
    /// Guards against overlapping reads: a tick that fires while the previous Read is still running
    /// on the thread pool returns at once.
    /// </summary>
    private bool _isReading;
    /// <summary>
    /// Captured in OnActivated and used by OnCleaned to post optimizer events to the page's thread;
    /// events are dropped until it is set.
    /// </summary>
    private System.Windows.Threading.Dispatcher? _dispatcher;

    public MemoryViewModel(MemoryOptimizer optimizer,IDialogService dialogs,IShellHost host)
        : base("Memory","Nav_Memory","\uE964")
    {
        _optimizer=optimizer;
        _dialogs=dialogs;
        _host=host;

        // Belgesizi sonra — Windows'un kendi alanlarından geçince iş bitince.
        var current=host.Settings.MemoryAreas;
        // Documented areas come first, then undocumented ones, each group ordered by numeric flag
        // value. A row starts checked only if all its bits are in the saved mask: a saved mask of
        // 0b101 checks areas 0b001 and 0b100 but not 0b010.
        foreach(var area in MemoryAreaInfo.ExecutionOrder.OrderBy(a=>MemoryAreaInfo.IsUndocumented(a)).ThenBy(a=>(int)a))
        {
            Areas.Add(new MemoryAreaOption(area,selected:(current&area)==area,OnAreaChanged));
        }

        // Subscribed once here rather than on activation, so OnCleaned must itself ignore events
        // until a dispatcher exists.
        _optimizer.Cleaned+=OnCleaned;
    }

    public SparklineSeries History { get; } = new(120);
    public ObservableCollection<MemoryAreaOption> Areas { get; } = [];

    public string Description => Loc.Instance[_descriptionKey];

    // --------------------------------------------------------------- anlık okuma

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsedPercent),nameof(UsedPercentText),nameof(UsedText),nameof(TotalText),
        nameof(AvailableText),nameof(FreeText),nameof(StandbyText),nameof(ModifiedText),nameof(CacheText),
        nameof(CommitText),nameof(PageFileText),nameof(LoadLevel))]
    private MemoryReading? _snapshot;

    /// <summary>
    /// Falls back to 0 with no reading, so the bar empties while the text properties show the dash.
    /// </summary>
    public double UsedPercent => Snapshot?.UsedPercent??0;
    public string UsedPercentText => Snapshot is null?NotAvailable:Units.Percent(Snapshot.UsedPercent);

    /// <summary>Bar'ın rengi: %80 ve üstü uyarı, %90 ve üstü tehlike.</summary>
    public string LoadLevel
    {
        get
        {
            // With no reading the level is Normal. The checks run from the highest threshold down,
            // so 85 gives Warning and exactly 90 gives Danger.
            var used=Snapshot?.UsedPercent;
            if(used is null){ return "Normal"; }
            if(used >= 90){ return "Danger"; }
            if(used >= 80){ return "Warning"; }
            return "Normal";
        }
    }

    public string UsedText => Snapshot is null?NotAvailable:Units.Bytes(Snapshot.UsedBytes);
    public string TotalText => Snapshot is null?NotAvailable:Units.Bytes(Snapshot.TotalBytes);
    public string AvailableText => Snapshot is null?NotAvailable:Units.Bytes(Snapshot.AvailableBytes);
    /// <summary>
    /// These four go through the nullable helper because the reading may lack those counters, while
    /// used, total and available are read directly once a snapshot exists.
    /// </summary>
    public string FreeText => Bytes(Snapshot?.FreeBytes);
    public string StandbyText => Bytes(Snapshot?.StandbyBytes);
    public string ModifiedText => Bytes(Snapshot?.ModifiedBytes);
    public string CacheText => Bytes(Snapshot?.SystemCacheBytes);
    /// <summary>
    /// Shows commit over limit only when both values are present; if either is missing, the dash is
    /// shown.
    /// </summary>
    public string CommitText => Snapshot?.CommitBytes is { } commit&&Snapshot.CommitLimitBytes is { } limit
        ?$"{Units.Bytes(commit)} / {Units.Bytes(limit)}":NotAvailable;
    /// <summary>
    /// There are three cases: no page-file total gives the dash, a total of zero gives the
    /// localized no-page-file text, and otherwise used over total is shown if the used figure is
    /// known, else the dash.
    /// </summary>
    public string PageFileText => Snapshot?.PageFileTotalBytes is not { } total?NotAvailable
        :total==0?Loc.Instance["Mem_NoPageFile"]
        :Snapshot.PageFileUsedBytes is { } used?$"{Units.Bytes(used)} / {Units.Bytes(total)}":NotAvailable;

    // --------------------------------------------------------------- seçim ve eylem

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CleanCommand))]
    private bool _isBusy;

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private MemoryResultViewModel? _lastResult;

    public bool HasResult => LastResult is not null;
    /// <summary>
    /// Both are recomputed from Areas on each read; OnAreaChanged raises their change
    /// notifications, since nothing else does.
    /// </summary>
    public bool SelectionNeedsAdmin => MemoryOptimizer.NeedsElevation(SelectedAreas);
    public bool HasSelection => SelectedAreas is not MemoryAreas.None;

    /// <summary>Otomatik sınır: açıksa, belirlediğim yüzde bu eşiği geçince kendiliğinden örter.</summary>
    public bool AutoEnabled
    {
        get => _host.Settings.MemoryAutoEnabled;
        // Every auto setter writes through the host settings and then re-notifies all four auto
        // properties, so the getters re-read whatever the settings hold after the update.
        set => UpdateAuto(s=>s.MemoryAutoEnabled=value);
    }

    /// <summary>Küçüğe, sık örter; büyüğe, ender örter.</summary>
    public int AutoThreshold
    {
        get => _host.Settings.MemoryAutoThreshold;
        set => UpdateAuto(s=>s.MemoryAutoThreshold=value);
    }

    public int AutoCooldown
    {
        get => _host.Settings.MemoryAutoCooldownMinutes;
        set => UpdateAuto(s=>s.MemoryAutoCooldownMinutes=value);
    }

    public bool AutoNotify
    {
        get => _host.Settings.MemoryAutoNotify;
        set => UpdateAuto(s=>s.MemoryAutoNotify=value);
    }

    public string LastAutoText => _optimizer.LastAutoCleanUtc is { } cleanedAt
        ?Loc.Instance.Format("Mem_LastAuto",cleanedAt.ToLocalTime().ToString("T",Loc.Instance.Culture))
        :Loc.Instance["Mem_LastAutoNone"];

    /// <summary>
    /// Folds every checked row into one mask with bitwise OR; with nothing checked the result is
    /// MemoryAreas.None, which disables the clean command.
    /// </summary>
    private MemoryAreas SelectedAreas => Areas.Where(a=>a.IsSelected).Aggregate(MemoryAreas.None,(acc,a)=>acc|a.Area);

    /// <summary>
    /// HasResult is derived, so its change is raised by hand whenever LastResult changes.
    /// </summary>
    partial void OnLastResultChanged(MemoryResultViewModel? value) => OnPropertyChanged(nameof(HasResult));

    public override void RefreshTexts()
    {
        base.RefreshTexts();
        OnPropertyChanged(nameof(Description));
        foreach(var area in Areas){ area.RefreshTexts(); }
        // An empty property name tells bindings that every property changed, so all formatted
        // texts are read again under the new culture.
        OnPropertyChanged(string.Empty);
    }

    public override void OnActivated()
    {
        // Captures the dispatcher of the calling thread; both the timer and OnCleaned use it, so
        // activation is expected on the UI thread.
        _dispatcher=System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // The reader and timer are created lazily. Deactivation disposes and nulls the reader, so
        // a new one is built on each activation, while the timer object is kept.
        _reader??=new MemoryReader();
        _timer??=new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background,_dispatcher) { Interval=TimeSpan.FromSeconds(1) };
        // Removing the handler before adding it keeps exactly one OnTick subscription on the
        // reused timer across repeated activations.
        _timer.Tick-=OnTick;
        _timer.Tick+=OnTick;
        _timer.Start();
        // Reads once right away so the page does not wait a full interval for its first values.
        OnTick(null,EventArgs.Empty);
        OnPropertyChanged(nameof(LastAutoText));
    }

    public override void OnDeactivated()
    {
        _timer?.Stop();
        _reader?.Dispose();
        // Nulling the reader also tells an in-flight OnTick to discard its result when it resumes.
        _reader=null;
        History.Clear();
    }

    // --------------------------------------------------------------- RAM'i ört

    [RelayCommand(CanExecute=nameof(CanClean))]
    private async Task CleanAsync()
    {
        var selected=SelectedAreas;
        if(selected is MemoryAreas.None){ return; }

        // Builds one confirmation line per single-area flag, appending in parentheses the admin
        // and undocumented tags that apply, comma-separated, or no parentheses when neither
        // applies.
        var items=MemoryAreaInfo.Split(selected)
            .Select(area=>
            {
                var tags=new List<string>();
                if(MemoryAreaInfo.RequiresAdministrator(area)){ tags.Add(Loc.Instance["Mem_TagAdmin"]); }
                if(MemoryAreaInfo.IsUndocumented(area)){ tags.Add(Loc.Instance["Mem_TagUndocumented"]); }
                return tags.Count==0?MemoryTexts.AreaTitle(area):$"{MemoryTexts.AreaTitle(area)}  ({string.Join(", ",tags)})";
            })
            .ToList();

        // Any undocumented area in the selection adds the slow-down paragraph after a blank line
        // and raises the dialog to Warning kind.
        var undocumented=(selected&MemoryAreaInfo.Undocumented)!=0;
        var message=Loc.Instance["Mem_ConfirmBody"]+(undocumented?Environment.NewLine+Environment.NewLine+Loc.Instance["Mem_ConfirmSlowDown"]:string.Empty);

        var confirmed=_dialogs.Show(new DialogRequest(
            Loc.Instance["Mem_ConfirmTitle"],message,
            Loc.Instance["Mem_Clean"],Loc.Instance["Dialog_Cancel"],
            undocumented?DialogKind.Warning:DialogKind.Info,
            items,
            MemoryOptimizer.NeedsElevation(selected)?Loc.Instance["Mem_AdminNote"]:null));
        if(!confirmed){ return; }

        // IsBusy disables the clean command through NotifyCanExecuteChangedFor until the finally
        // block resets it, so a second clean cannot start while one runs.
        IsBusy=true;
        StatusMessage=Loc.Instance["Mem_Cleaning"];
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where LastResult, StatusMessage and
            // IsBusy are bound.
            var outcome=await _optimizer.CleanAsync(selected,MemoryCleanSource.Manual,CancellationToken.None).ConfigureAwait(true);
            LastResult=new MemoryResultViewModel(outcome);
            StatusMessage=null;
        }
        catch(ChangeException ex)
        {
            // A refused elevation leaves only the status text; any other change failure clears the
            // status and shows its message in a dialog.
            StatusMessage=ex.ElevationDenied?Loc.Instance["Mem_ElevationDenied"]:null;
            if(!ex.ElevationDenied)
            {
                _dialogs.Show(new DialogRequest(Loc.Instance["Mem_ErrorTitle"],ex.Message,Loc.Instance["Dialog_Ok"],null,DialogKind.Danger));
            }
        }
        catch(Exception ex)
        {
            AppLog.Error("RAM temizliği başarısız.",ex);
            StatusMessage=null;
            _dialogs.Show(new DialogRequest(Loc.Instance["Mem_ErrorTitle"],ex.Message,Loc.Instance["Dialog_Ok"],null,DialogKind.Danger));
        }
        finally { IsBusy=false; }
    }

    private bool CanClean() => !IsBusy&&HasSelection;

    // --------------------------------------------------------------- gerisi

    private static string Bytes(ulong? value) => value is { } v?Units.Bytes(v):NotAvailable;

    private async void OnTick(object? sender,EventArgs e)
    {
        if(_isReading){ return; }
        var reader=_reader;
        if(reader is null){ return; }

        _isReading=true;
        try
        {
            // The read runs on the thread pool and resumes on the dispatcher, so Snapshot and
            // History change only on the UI thread.
            var reading=await Task.Run(reader.Read).ConfigureAwait(true);
            // The page was deactivated during the read; the result is dropped so it does not
            // refill the history that was just cleared.
            if(_reader is null){ return; }

            Snapshot=reading;
            if(reading is not null){ History.Add(reading.UsedPercent); }
        }
        catch(Exception ex)
        {
            AppLog.Warn($"Bellek ölçümü başarısız: {ex.Message}");
            // A failed read clears the snapshot, which turns every text into the dash, and the
            // next tick tries again.
            Snapshot=null;
        }
        finally { _isReading=false; }
    }

    /// <summary>
    /// Saves the new mask on every checkbox change; a settings error shows in the status, but the
    /// rows stay as checked.
    /// </summary>
    private void OnAreaChanged(MemoryAreaOption option)
    {
        var areas=SelectedAreas;
        var error=_host.UpdateSettings(s=>s.MemoryAreas=areas);
        if(error is not null){ StatusMessage=error; }

        OnPropertyChanged(nameof(SelectionNeedsAdmin));
        OnPropertyChanged(nameof(HasSelection));
        CleanCommand.NotifyCanExecuteChanged();
    }

    private void UpdateAuto(Action<Evdebex.Core.Settings.AppSettings> change)
    {
        // The status takes the update result directly, so a successful update also clears any
        // earlier message.
        StatusMessage=_host.UpdateSettings(change);
        _optimizer.ApplySettings();
        OnPropertyChanged(nameof(AutoEnabled));
        OnPropertyChanged(nameof(AutoThreshold));
        OnPropertyChanged(nameof(AutoCooldown));
        OnPropertyChanged(nameof(AutoNotify));
    }

    /// <summary>Otomatik örtme arka planda olabilir; onu da sonuç alanına yansıtır.</summary>
    private void OnCleaned(object? sender,MemoryCleanOutcome outcome)
    {
        // Manual cleans are skipped because CleanAsync sets LastResult itself; automatic ones are
        // posted through the captured dispatcher before they touch bound properties.
        if(outcome.Source is not MemoryCleanSource.Automatic||_dispatcher is null){ return; }

        _dispatcher.BeginInvoke(() =>
        {
            LastResult=new MemoryResultViewModel(outcome);
            OnPropertyChanged(nameof(LastAutoText));
        });
    }
}
