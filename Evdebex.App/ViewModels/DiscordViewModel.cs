/*
 * Runs the settings card for the chat-service access helper. LoadAsync reads the installed service
 * state, other scanned services, the running-tool flag and the package flags in the background,
 * then copies them into private fields that every text and CanExecute check reads. The enable,
 * DNS, start, stop and remove paths each build a desired GoodbyeDpiState and pass it to
 * ApplyAsync. ApplyAsync previews the change, asks for confirmation, applies it through the shared
 * runner, reloads and re-probes the connection. RunAsync keeps IsBusy raised for the whole of each
 * operation, and every completed change ends with LoadAsync so the card matches the system again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.Backup;
using Evdebex.Core.Diagnostics;
using Evdebex.Network.Discord;
using Evdebex.Optimization.Catalog;
using Evdebex.Optimization.Pipeline;
using Evdebex.SystemOps;
using Evdebex.SystemOps.Discord;
using Evdebex.SystemOps.Services;

namespace Evdebex.App.ViewModels;

/// <summary>
/// Discord erişim yardımcısı. <c>discord.goodbyedpi</c> politikasının yönetim noktasıdır:
/// paketi indirir, hizmeti kurar/başlatır/durdurur, ayarları ve geri almayı yönetir.
/// </summary>
public sealed partial class DiscordViewModel : ObservableObject
{
    /// <summary>
    /// One shared client with a 60-second timeout, used only for the package download.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    private readonly ChangeServices _services;
    private readonly IDialogService _dialogs;
    private readonly Action<string> _setStatus;

    /// <summary>
    /// Last state read by LoadAsync. When the service is not installed this holds a state with
    /// Installed false, not null, which is why IsInstalled tests Installed rather than null.
    /// </summary>
    private GoodbyeDpiState? _state;
    /// <summary>
    /// Services found by the scanner, minus our own, filtered in LoadAsync. UseDnsAsync,
    /// EnableAsync, ExternalText and the guards in ApplyAsync all read from it.
    /// </summary>
    private IReadOnlyList<DpiServiceInfo> _external = [];
    private bool _otherToolRunning;
    private bool _downloaded;
    private bool _installedFiles;
    /// <summary>
    /// Message from a failed state read. While it is set, State returns null, the title shows
    /// unknown, and CanEnable blocks every changing command.
    /// </summary>
    private string? _readError;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EnableCommand), nameof(StartCommand),
        nameof(StopCommand), nameof(RemoveCommand), nameof(RevertCommand), nameof(TestCommand), nameof(RefreshCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private DpiMethodItem _selectedMethod;

    [ObservableProperty]
    private DpiScope _scope;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RevertCommand))]
    private long? _revertOperationId;

    [ObservableProperty]
    private bool _isTesting;

    [ObservableProperty]
    private bool _autoStart = true;

    public ObservableCollection<DiscordCheckItem> Checks { get; } = new();

    public DiscordViewModel(ChangeServices services, IDialogService dialogs, Action<string> setStatus)
    {
        _services = services;
        _dialogs = dialogs;
        _setStatus = setStatus;

        // Each item receives a callback that assigns SelectedMethod, so a click on an item goes
        // through OnSelectedMethodChanged, which keeps only one IsSelected flag on.
        var methods = new List<DpiMethodItem>();
        methods.AddRange(GoodbyeDpiMethods.All.Select(m => new DpiMethodItem(
            m, item =>
            {
                SelectedMethod = item;
            })));
        Methods = methods;
        // Assigning the field directly skips OnSelectedMethodChanged, so the first item's flag is
        // set by hand on the next line. Methods[0] throws if GoodbyeDpiMethods.All is empty.
        _selectedMethod = Methods[0];
        Methods[0].IsSelected = true;
    }

    public event EventHandler? StateChanged;

    /// <summary>Kurulum durumu; okunamadıysa <c>null</c>. Kurulmamışsa da <c>null</c> DEĞİL
    /// (bkz. <see cref="_state"/> ve <see cref="IsInstalled"/>).</summary>
    public GoodbyeDpiState? State => _readError is null ? _state : null;
    public IReadOnlyList<DpiServiceInfo> ExternalServices => _external;
    public IReadOnlyList<DpiMethodItem> Methods { get; }

    /// <summary>
    /// No generated notification exists for this property, so NotifyCommands raises it by hand
    /// after every busy change.
    /// </summary>
    public bool CanUseDns => CanEnable();

    public bool IsSupported { get; } = Environment.Is64BitOperatingSystem;

    public bool IsInstalled => _state?.Installed == true;

    public bool IsRunning => _state?.Running == true;

    public string StatusTitle => _readError is not null
        ? Loc.Instance["Dpi_State_Unknown"]
        : IsInstalled
            ? IsRunning ? Loc.Instance["Dpi_State_Running"] : Loc.Instance["Dpi_State_Stopped"]
            : Loc.Instance["Dpi_State_Off"];

    public string? StatusDetail => _readError is not null
        ? Loc.Instance.Format("Dpi_ReadError", _readError)
        : _state is { Installed: true } s
            ? ChangeHandlerDescribe(s)
            : null;

    /// <summary>
    /// Installed files take priority over a downloaded package. For the "none" case the size 308802
    /// bytes becomes 308802 / 1024 ≈ 301.6, shown as "302 KB" by the N0 format.
    /// </summary>
    public string PackageText => _installedFiles
        ? Loc.Instance.Format("Dpi_Package_Installed", GoodbyeDpiPackage.Version)
        : _downloaded
            ? Loc.Instance.Format("Dpi_Package_Downloaded", GoodbyeDpiPackage.Version)
            : Loc.Instance.Format("Dpi_Package_None", GoodbyeDpiPackage.Version, FormatSize(GoodbyeDpiPackage.ZipSize));

    public string? ExternalText
    {
        get
        {
            // Only services that are running or start automatically are listed; stopped manual
            // ones are left out.
            var notable = _external.Where(e => e.Running || e.StartsAutomatically).ToList();
            if (notable.Count == 0) return null;

            var lines = notable.Select(e =>
                Loc.Instance.Format(e.Running ? "Dpi_External_Running" : "Dpi_External_Auto",
                    e.Name, e.ExecutablePath,
                    MethodName(e.Arguments ?? string.Empty))).ToList();

            // One unsupported service among the listed ones switches the closing note from the
            // takeover text to the unsupported text. This matches ApplyAsync, which refuses to
            // enable while such a service is running.
            var unsupported = notable.Any(e => !ServiceRuntimeHandler.IsSupported(e.Name));
            return string.Join(Environment.NewLine, lines) + Environment.NewLine + Environment.NewLine
                + Loc.Instance[unsupported ? "Dpi_External_Unsupported" : "Dpi_External_Takeover"];
        }
    }

    public string? OtherToolText => _otherToolRunning ? Loc.Instance["Dpi_OtherTool"] : null;

    /// <summary>Seçili yöntem DNS'i yönlendiriyorsa bunu bildiren not.</summary>
    public string? MethodNote => SelectedMethod.Method.RedirectsDns
        ? Loc.Instance["Dpi_DnsRedirectNote"]
        : null;

    public string EnableText => IsInstalled ? Loc.Instance["Dpi_ApplySettings"] : Loc.Instance["Dpi_Enable"];

    /// <summary>Önbelleğe alınmış UI dizelerini dil değişince yeniden üretir.</summary>
    public void RefreshTexts()
    {
        // An empty property name tells WPF that every property changed, so all bindings re-read
        // their localized text.
        OnPropertyChanged(string.Empty);
        foreach (var m in Methods) m.RefreshTexts();

        // Sınama maddelerinin metinleri de çeviri içerir; kaldırılır ve bakılan sonuçlar
        // korunarak yeniden üretilir.
        var checks = Checks.Select(c => c.Check).ToList();
        Checks.Clear();
        foreach (var check in checks) Checks.Add(new DiscordCheckItem(check));
    }

    public async Task LoadAsync()
    {
        try
        {
            var (state, external, otherToolRunning, downloaded, installedFiles) = await Task.Run(() =>
            {
                // Capture and Parse run inside Task.Run, so the reads and the service scan stay
                // off the UI thread. ConfigureAwait(true) brings the field assignments back onto
                // it.
                var s = GoodbyeDpiState.Parse(ChangeHandlers.Get("dpi").Capture("EvdebexGoodbyeDPI"));

                // Kendi hizmetimiz «dışarıdaki» listesinde de görünür; süzülür — yoksa kurulduğunda
                // aynı hizmet iki kez yazılırdı.
                var others = DpiServiceScanner.Scan()
                    .Where(x => !string.Equals(x.Name, "EvdebexGoodbyeDPI", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                return (s, others, DpiServiceScanner.IsOtherDpiToolRunning(),
                    GoodbyeDpiPackage.IsDownloaded(), GoodbyeDpiPackage.IsInstalled());
            }).ConfigureAwait(true);

            // The fields are updated only after the whole read succeeds, so a failed read keeps
            // the previous values and sets only _readError.
            _state = state;
            _external = external;
            _otherToolRunning = otherToolRunning;
            _downloaded = downloaded;
            _installedFiles = installedFiles;
            _readError = null;

            // Durum okunduysa karttaki seçimler kurulu ayarlara getirilir.
            if (state is { Installed: true })
            {
                var method = GoodbyeDpiMethods.Find(state.Method);
                // If the installed method id is not in the catalog, the card keeps its current
                // method, scope and auto-start choices unchanged.
                if (method is not null)
                {
                    SelectedMethod = Methods.First(x => x.Method == method);
                    Scope = state.Scope.GetValueOrDefault();
                    AutoStart = state.AutoStart.GetValueOrDefault();
                }
            }
        }
        catch (Evdebex.Core.Changes.ChangeException ex)
        {
            _readError = ex.Message;
        }

        // Runs even after a read error, so the revert button still reflects the journal.
        RevertOperationId = OperationFlows.RevertibleByAction(_services).GetValueOrDefault("discord.goodbyedpi");
        OnPropertyChanged(string.Empty);
        NotifyCommands();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Seçili yöntemin DNS yönlendirmeli karşılığını kurar. Kapsam ve otomatik başlatma
    /// mevcut kurulumdan, yoksa çalışan dış hizmetten alınır.</summary>
    public async Task UseDnsAsync()
    {
        // Uses the same guard as Enable, then makes sure the package exists. A declined or failed
        // download ends the call here.
        if (!CanEnable()) return;
        if (!await EnsureDownloadedAsync().ConfigureAwait(true))
            return;

        var current = _state is { Installed: true } installed ? installed : null;

        // Running services that already redirect DNS are preferred as the source of settings, then
        // any running service.
        var source = _external.FirstOrDefault(e => e.Running && e.DnsRedirect is not null)
                     ?? _external.FirstOrDefault(e => e.Running);
        var sourceMethod = source is null ? null : FindMethod(source.Arguments ?? string.Empty);
        // Method choice falls back from the installed method, to the source service's method, to
        // the default. The result is always passed through WithDns.
        var method = GoodbyeDpiMethods.WithDns(
            GoodbyeDpiMethods.Find(current?.Method) ?? sourceMethod ?? GoodbyeDpiMethods.Default);

        var state = new GoodbyeDpiState
        {
            Installed = true,
            Method = method.Id,
            Scope = current?.Scope
                    ?? (source is null || source.Arguments?.Contains("--blacklist", StringComparison.Ordinal) == true
                        ? DpiScope.Discord
                        : DpiScope.All),
            AutoStart = current?.AutoStart ?? source?.StartsAutomatically ?? true,
            Running = true
        };

        // Same takeover list as EnableAsync: supported services that are running or auto-starting
        // are handed to the action to be stopped.
        var external = _external.Where(e => (e.Running || e.StartsAutomatically) && ServiceRuntimeHandler.IsSupported(e.Name))
            .Select(e => e.Name).ToList();

        await ApplyAsync(new DiscordAccessAction(state, external), Loc.Instance.Format("DpiDns_OpTitle", Loc.Instance[method.TitleKey]), enabling: true).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task TestAsync()
    {
        IsTesting = true;
        // IsTesting is reset after RunAsync returns. RunAsync catches errors, so the flag is
        // cleared even when the probe throws.
        await RunAsync(async ct =>
        {
            Checks.Clear();

            var results = await Task.Run(() => DiscordProbe.CheckAllAsync(ct), ct).ConfigureAwait(true);
            foreach (var r in results)
            {
                Checks.Add(new DiscordCheckItem(r));
            }

            // All returns true on an empty result list, so no results still reports the all-OK
            // status.
            var ok = results.All(r => r.Status == DiscordCheckStatus.Ok);
            _setStatus(Loc.Instance[ok ? "Dpi_Test_AllOk" : "Dpi_Test_Problem"]);
            AppLog.Info("Discord bağlantı testi: " + string.Join(", ",
                results.Select(r => $"{r.Host}={r.Status}")));
        }).ConfigureAwait(true);
        IsTesting = false;
    }

    [RelayCommand(CanExecute = nameof(CanEnable))]
    private async Task EnableAsync()
    {
        // The package download comes before building the state. If the user declines, nothing is
        // changed.
        if (!await EnsureDownloadedAsync().ConfigureAwait(true)) return;

        var state = new GoodbyeDpiState
        {
            Installed = true,
            Method = SelectedMethod.Method.Id,
            Scope = Scope,
            AutoStart = AutoStart,
            Running = true
        };

        // Yalnız desteklenen dış hizmetler devralınmak üzere durdurulur.
        var external = _external.Where(e => (e.Running || e.StartsAutomatically) && ServiceRuntimeHandler.IsSupported(e.Name))
            .Select(e => e.Name).ToList();

        await ApplyAsync(new DiscordAccessAction(state, external), Loc.Instance.Format("Dpi_OpTitle_Enable", SelectedMethod.Title), enabling: true).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task StartAsync()
        => _state is { } s ? ApplyAsync(new DiscordAccessAction(s with { Running = true }, []), Loc.Instance["Dpi_OpTitle_Start"], true) : Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanStop))]
    private Task StopAsync()
        => _state is { } s ? ApplyAsync(new DiscordAccessAction(s with { Running = false }, []), Loc.Instance["Dpi_OpTitle_Stop"], enabling: false) : Task.CompletedTask;

    /// <summary>
    /// Shares the CanStop guard, so removal is offered whenever the service is installed, whether
    /// it is running or not.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStop))]
    private Task RemoveAsync()
        => ApplyAsync(new DiscordAccessAction(GoodbyeDpiState.NotInstalled, []), Loc.Instance["Dpi_OpTitle_Remove"],
            enabling: false);

    [RelayCommand(CanExecute = nameof(CanRevertNow))]
    private async Task RevertAsync()
    {
        // Both the stored id and the journal entry must exist, and the user must confirm, before
        // anything is reverted.
        if (RevertOperationId is not { } opId) return;
        var op = _services.Journal?.Get(opId);
        if (op is null ||
            !OperationFlows.ConfirmRevert(_services, _dialogs, opId, op.Title, needsAdmin: true))
            return;

        await RunAsync(async ct =>
        {
            var (_, status) = await OperationFlows.RevertAsync(_services, _dialogs, opId, op.Title, ct).ConfigureAwait(true);
            if (status is not null) _setStatus(status);
            // Reload inside the busy scope, so the card and revert id reflect the reverted system
            // before the commands are re-enabled.
            await LoadAsync().ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    private bool CanRun() => !IsBusy;
    /// <summary>
    /// Every changing command needs a 64-bit OS, an available runner, no operation in progress and
    /// a state that was read successfully.
    /// </summary>
    private bool CanEnable() => !IsBusy && IsSupported && _services.Runner is not null && _readError is null;
    private bool CanStart() => CanEnable() && IsInstalled && !IsRunning;
    private bool CanStop() => CanEnable() && IsInstalled;

    /// <summary>Paket henüz yoksa kullanıcıdan onay alıp indirir; onay verilmezse <c>false</c> döner.</summary>
    private async Task<bool> EnsureDownloadedAsync()
    {
        // Either a downloaded package or files already installed count as present, so no prompt is
        // shown.
        if (_downloaded || _installedFiles) return true;

        if (!_dialogs.Show(new DialogRequest(
            Loc.Instance["Dpi_DownloadTitle"], Loc.Instance["Dpi_DownloadBody"],
            Loc.Instance["Dpi_DownloadConfirm"], Loc.Instance["Dialog_Cancel"], DialogKind.Info,
            new[]
            {
                Loc.Instance.Format("Dpi_Download_File", "goodbyedpi-0.2.3rc3-turkey.zip", FormatSize(GoodbyeDpiPackage.ZipSize)),
                Loc.Instance.Format("Dpi_Download_Source", "github.com/example-dev/GoodbyeDPI-Turkey"),
                Loc.Instance.Format("Dpi_Download_Hash", GoodbyeDpiPackage.ZipSha256)
            },
            Loc.Instance["Dpi_DownloadNote"])))
            return false;

        // ok becomes true only after DownloadAsync returns. An exception is caught by RunAsync and
        // leaves it false, which stops the caller's operation.
        var ok = false;
        await RunAsync(async ct =>
        {
            _setStatus(Loc.Instance["Dpi_Downloading"]);
            await GoodbyeDpiPackage.DownloadAsync(Http, ct).ConfigureAwait(true);
            _downloaded = true;
            ok = true;
            AppLog.Info("GoodbyeDPI paketi indirildi ve doğrulandı (0.2.3rc3-turkey).");
            _setStatus(Loc.Instance["Dpi_Downloaded"]);
            OnPropertyChanged(nameof(PackageText));
        }).ConfigureAwait(true);
        return ok;
    }

    private async Task ApplyAsync(DiscordAccessAction action, string title, bool enabling)
    {
        // Without a runner nothing is applied. CanEnable already hides the commands in that case.
        var runner = _services.Runner;
        if (runner is null) return;

        // Başka bir DPI aracı çalışırken etkinleştirme yapılmaz.
        if (enabling && _otherToolRunning)
        {
            _dialogs.Show(new DialogRequest(Loc.Instance["Dpi_Title"], Loc.Instance["Dpi_OtherTool"],
                Loc.Instance["Dialog_Ok"], null, DialogKind.Warning));
            return;
        }

        // Desteklenmeyen bir uygulamanın hizmeti çalışırken de etkinleştirme yapılmaz.
        if (enabling && _external.Any(e => e.Running && !ServiceRuntimeHandler.IsSupported(e.Name)))
        {
            _dialogs.Show(new DialogRequest(Loc.Instance["Dpi_Title"], Loc.Instance["Dpi_External_Unsupported"],
                Loc.Instance["Dialog_Ok"], null, DialogKind.Warning));
            return;
        }

        await RunAsync(async ct =>
        {
            // The preview only compares and does not change anything. An operation that is already
            // fully applied stops with a status message and no dialog.
            var preview = await Task.Run(() => runner!.PreviewAsync(action, ct), ct).ConfigureAwait(true);

            if (preview.IsFullyApplied)
            {
                _setStatus(Loc.Instance.Format("Perf_AlreadyApplied", title));
                return;
            }

            var notes = new List<string> { Loc.Instance["Confirm_AdminNote"] };
            if (enabling)
            {
                notes.Add(Loc.Instance["Dpi_DriverNote"]);
                if (action.Desired.Method is { } methodId
                    && GoodbyeDpiMethods.Find(methodId) is { RedirectsDns: true })
                {
                    notes.Add(Loc.Instance["Dpi_DnsRedirectNote"]);
                }

                if (action.ExternalServicesToStop.Count > 0)
                    notes.Add(Loc.Instance.Format("Dpi_TakeoverNote", string.Join(", ", action.ExternalServicesToStop)));
            }

            // The dialog lists only the targets that would change, each as its label and a "now →
            // after" line.
            var changed = preview.Changes.Where(c => !c.AlreadyApplied).ToList();
            var details = changed.Select(c =>
                $"{TargetLabels.For(c.Target)}\n{Loc.Instance["Perf_Now"]}: {c.CurrentText}  →  {Loc.Instance["Perf_After"]}: {c.DesiredText}").ToList();

            if (!_dialogs.Show(new DialogRequest(
                title,
                Loc.Instance[enabling ? "Dpi_ConfirmBodyEnable" : "Dpi_ConfirmBodyDisable"],
                Loc.Instance["Perf_Apply"], Loc.Instance["Dialog_Cancel"],
                enabling ? DialogKind.Warning : DialogKind.Info,
                details, string.Join(Environment.NewLine, notes))))
                return;

            // Runs only after the user confirms. The runner's result is turned into a dialog or
            // status line by ReportApply.
            var result = await OperationFlows.ApplyWithRestorePointFallbackAsync(
                runner, _dialogs, action, title, false, ct).ConfigureAwait(true);
            var status = OperationFlows.ReportApply(_dialogs, title, false, result);
            if (status is not null) _setStatus(status);

            // Reload before probing, so the fields and Checks reflect the new service state.
            await LoadAsync().ConfigureAwait(true);

            // Hizmet başlatıldıysa bağlantı kısa bir beklemeden sonra yeniden sınanır.
            if (result.Outcome == RunOutcome.Applied && action.Desired.Running)
            {
                // Checks are re-run only when the apply succeeded and the desired state is
                // running. The 1.5-second pause gives the started service time before the probe.
                await Task.Delay(1500, ct).ConfigureAwait(true);
                var results = await Task.Run(() => DiscordProbe.CheckAllAsync(ct), ct).ConfigureAwait(true);
                Checks.Clear();
                foreach (var r in results) Checks.Add(new DiscordCheckItem(r));
            }
        }).ConfigureAwait(true);
    }

    private async Task RunAsync(Func<System.Threading.CancellationToken, Task> work)
    {
        IsBusy = true;
        try
        {
            // The token passed is always None, so none of the operations can be cancelled. Any
            // exception from the work is logged and shown in a danger dialog instead of
            // propagating.
            await work(System.Threading.CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Error("Discord işlemi başarısız.", ex);
            _setStatus(null!);
            _dialogs.Show(new DialogRequest(Loc.Instance["History_Error"], ex.Message, Loc.Instance["Dialog_Ok"],
                null, DialogKind.Danger));
        }
        finally
        {
            // Always runs, so commands return to their enabled state even after a failure.
            IsBusy = false;
            NotifyCommands();
        }
    }

    private void NotifyCommands()
    {
        EnableCommand.NotifyCanExecuteChanged();
        StartCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        RemoveCommand.NotifyCanExecuteChanged();
        RevertCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanUseDns));
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnSelectedMethodChanged(DpiMethodItem value)
    {
        // Reference equality keeps exactly one item flagged, the one now selected.
        foreach (var m in Methods) m.IsSelected = ReferenceEquals(m, value);
        OnPropertyChanged(nameof(MethodNote));
    }

    partial void OnRevertOperationIdChanged(long? value) => OnPropertyChanged("CanRevert");

    /// <summary>Günlükte geri alınabilir bir GoodbyeDPI değişikliği var mı.</summary>
    public bool CanRevert => RevertOperationId is not null;

    private bool CanRevertNow() => !IsBusy && CanRevert;

    private static string ChangeHandlerDescribe(GoodbyeDpiState s)
        => ChangeHandlers.Get("dpi").Describe(s.ToJson());

    /// <summary>Hizmet argümanlarından bilinen yöntemin adını, bilinmiyorsa argümanların
    /// alan listesi öncesindeki kısmını döndürür.</summary>
    private static string MethodName(string arguments)
    {
        var method = FindMethod(arguments);
        return method is null
            ? arguments.Split(" --blacklist ", 2, StringSplitOptions.None)[0].Trim()
            : Loc.Instance[method.TitleKey];
    }

    private static DpiMethod? FindMethod(string arguments)
    {
        // Example: "A --blacklist list.txt" becomes "A", which must equal a catalog method's
        // Arguments exactly. Without the separator, the whole trimmed string is compared.
        var args = arguments.Split(" --blacklist ", 2, StringSplitOptions.None)[0].Trim();
        return GoodbyeDpiMethods.All.FirstOrDefault(x => x.Arguments == args);
    }

    private static string FormatSize(long bytes)
        => (bytes / 1024d).ToString("N0", Loc.Instance.Culture) + " KB";

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // Sets the User-Agent header sent with the package download.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("OxPerf/0.1");
        return http;
    }
}
