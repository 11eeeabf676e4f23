/*
 * Backs the network page. On activation it lists adapters off the UI thread, selects one, reads
 * that adapter's IPv4 and IPv6 DNS state and marks the matching preset provider. DNS changes go
 * through the operation runner as a preview, then a confirmation dialog, then a journaled apply
 * that the revert command later finds by adapter. A single busy flag, set only by RunAsync, gates
 * every command, and a load-version counter lets a newer load or a page exit discard an older
 * load's result. DPI redirection state comes from the child Discord view model and a service scan,
 * and RaiseDpiDns refreshes the texts derived from it together.
 */
using System.Collections.ObjectModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.Backup;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;
using Evdebex.Network.Adapters;
using Evdebex.Network.Dns;
using Evdebex.Network.Diagnostics;
using Evdebex.Network.Discord;
using Evdebex.Optimization.Catalog;
using Evdebex.Optimization.Pipeline;
using Evdebex.SystemOps.Discord;

namespace Evdebex.App.ViewModels;

/// <summary>
/// "Ağ" sayfası: DNS sunucusu değiştirme (ağ bağdaştırıcısı başına, DHCP'den duyarsız) ve
/// "İnternetim neden açılmıyor?" tanılaması. Her iki parça da önce ölçüp gerekmiyorsa dokunmaz.
/// </summary>
public sealed partial class NetworkViewModel : PageViewModel
{
    private readonly string _descriptionKey;
    /// <summary>
    /// Computed once in the constructor from the OS build number; IsSupported exposes it, and it
    /// gates CanChange and the banner.
    /// </summary>
    private readonly bool _isSupported;
    private readonly ChangeServices _services;
    private readonly IDialogService _dialogs;
    private readonly List<DnsProviderViewModel> _providers;
    /// <summary>
    /// DNS state last read for the selected adapter. It is null until ReadDnsAsync finishes, and
    /// stays null when the read failed, in which case _readError holds the message.
    /// </summary>
    private DnsServerState? _currentV4;
    private DnsServerState? _currentV6;
    private string? _readError;
    /// <summary>
    /// Incremented by every LoadAsync call and by OnDeactivated; a load whose captured value no
    /// longer matches drops its adapter list.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// First running scanned DPI service that redirects DNS, set by LoadAsync. When it is present,
    /// ProvidersNote is non-null and InterceptionText is hidden.
    /// </summary>
    private DpiServiceInfo? _localRedirect;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDnsTab), nameof(IsTroubleshootTab), nameof(IsDiscordTab))]
    public partial NetworkTab SelectedTab { get; set; }

    /// <summary>
    /// Set only inside RunAsync; each change re-evaluates CanExecute of every listed command, so
    /// two network operations never overlap through these commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(
        nameof(ApplyProviderCommand), nameof(ApplyCustomCommand), nameof(RevertDnsCommand),
        nameof(BenchmarkCommand), nameof(FlushCacheCommand), nameof(RunDiagnosticsCommand),
        nameof(RefreshCommand), nameof(UseDpiDnsCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string? StatusMessage { get; set; }

    [ObservableProperty]
    public partial AdapterItemViewModel? SelectedAdapter { get; set; }

    /// <summary>
    /// Journal operation id of the selected adapter's last revertible DNS change, or null if there
    /// is none; assigned at the end of ReadDnsAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RevertDnsCommand))]
    public partial long? RevertOperationId { get; set; }

    /// <summary>
    /// Null means the interception probe has not run yet; OnActivated uses that to probe only on
    /// the first visit.
    /// </summary>
    [ObservableProperty]
    public partial bool? InterceptionDetected { get; set; }

    // Elle sunucu girme kutuları.
    [ObservableProperty]
    public partial string? CustomPrimary { get; set; }

    [ObservableProperty]
    public partial string? CustomSecondary { get; set; }

    [ObservableProperty]
    public partial string? CustomError { get; set; }

    [ObservableProperty]
    public partial bool IsDiagnosing { get; set; }

    [ObservableProperty]
    public partial string? DiagnosticSummary { get; set; }

    // Tanılama DNS değiştirmeyi önerdiyse.
    [ObservableProperty]
    public partial bool SuggestDnsChange { get; set; }

    /// <summary>GoodbyeDPI'ın yönlendirdiği DNS adreslerinin özet satırı.</summary>
    public string DpiDnsAddresses { get; }

    [ObservableProperty]
    public partial string? DpiDnsLatencyText { get; set; }

    public NetworkViewModel(ChangeServices services, IDialogService dialogs)
        : base("Network", "Nav_Network", "\uE774")
    {
        _descriptionKey = "Network_Desc";
        // Support is decided purely by build number 19041 or higher; older builds get the
        // unsupported banner and CanChange stays false.
        _isSupported = Environment.OSVersion.Version.Build >= 19041;
        // Built once as fixed text and never refreshed, unlike the values raised by RaiseDpiDns.
        // The port is formatted with invariant culture so it never gains a group separator.
        DpiDnsAddresses = $"IPv4 {GoodbyeDpiMethods.DnsAddressV4}  ·  IPv6 {GoodbyeDpiMethods.DnsAddressV6}  ·  port {GoodbyeDpiMethods.DnsPort.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        _services = services;
        _dialogs = dialogs;

        Adapters = new ObservableCollection<AdapterItemViewModel>();
        Providers = new ObservableCollection<DnsProviderViewModel>();
        DiagnosticItems = new ObservableCollection<DiagnosticItemViewModel>();
        // The first entry carries no preset. ApplyProviderAsync sends it as an empty IPv4 list,
        // and BenchmarkAsync measures the adapter's current resolver for it.
        _providers = new List<DnsProviderViewModel> { new(null) };
        _providers.AddRange(DnsPresets.All.Select(p => new DnsProviderViewModel(p)));

        // The callback lets the child write into this page's shared status line.
        Discord = new DiscordViewModel(services, dialogs, text => StatusMessage = text);

        // GoodbyeDPI durumu değişince DNS özeti de yenilenir.
        Discord.StateChanged += (_, _) => RaiseDpiDns();
    }

    /// <summary>GoodbyeDPI'ın DNS sorgularını kendi desteklediği sunuculara çevirip çevirmediği.</summary>
    public bool DpiDnsByOxPerf
    {
        // True only when the child reports the service as both installed and running and its
        // method is found with RedirectsDns set; an unknown method name yields null from Find and
        // so false.
        get
        {
            GoodbyeDpiState? state = Discord.State;
            if (state is not { Installed: true, Running: true })
            {
                return false;
            }

            DpiMethod? method = GoodbyeDpiMethods.Find(state.Method);
            return method is { RedirectsDns: true };
        }
    }

    /// <summary>Bir DPI hizmetinin DNS sorgularını celp edip etmediği (kendi veya dışarıdaki).</summary>
    public bool DpiDnsActive => DpiDnsByOxPerf || ExternalDnsService != null;

    /// <summary>Çalışan ve DNS'i yönlendiren dış DPI hizmeti.</summary>
    private DpiServiceInfo? ExternalDnsService =>
        Discord.ExternalServices.FirstOrDefault(e => e.Running && e.DnsRedirect != null);

    /// <summary>Hangi kaynağın DNS'i değiştirdiği.</summary>
    public string DpiDnsStatusText
    {
        // Sources are checked in priority order: this app's own redirection, then an external
        // redirecting service, then three off states (running with a non-redirecting method,
        // installed but stopped, not installed). The method name selects its label through the
        // "Dpi_Method_" key prefix.
        get
        {
            if (DpiDnsByOxPerf && Discord.State?.Method is { } firstMethod)
            {
                return Loc.Instance.Format("DpiDns_ActiveOxPerf", Loc.Instance["Dpi_Method_" + firstMethod]);
            }

            if (ExternalDnsService is { } external)
            {
                return Loc.Instance.Format("DpiDns_ActiveExternal", external.Name, external.DnsRedirect ?? "?");
            }

            return Discord.State is { Installed: true, Running: true }
                ? Loc.Instance["DpiDns_OffMethod"]
                : Discord.State?.Installed == true ? Loc.Instance["DpiDns_OffStopped"] : Loc.Instance["DpiDns_Off"];
        }
    }

    /// <summary>Tek tuşluk düğmenin etiketi (OxPerf açmayı, dışarıdan kapmayı söyler).</summary>
    public string UseDpiDnsText =>
        ExternalDnsService != null && !DpiDnsByOxPerf
            ? Loc.Instance["DpiDns_TakeOver"]
            : Loc.Instance["DpiDns_Use"];

    /// <summary>
    /// The button stays visible when only an external service redirects, so the user can still
    /// switch to the in-app redirection.
    /// </summary>
    public bool ShowUseDpiDns => !DpiDnsByOxPerf;

    /// <summary>
    /// Non-null whenever any redirection is known, from the scan or from the child. ApplyDnsAsync,
    /// EffectiveDnsText and BenchmarkAsync read it to say that the adapter's servers are bypassed.
    /// </summary>
    public string? ProvidersNote =>
        _localRedirect != null || DpiDnsActive
            ? Loc.Instance["DpiDns_ProvidersBypassed"]
            : null;

    /// <summary>
    /// These values derive from the child's state, _localRedirect or ExternalDnsService, none of
    /// which raises its own change event, so they are raised as a group. The command's CanExecute
    /// also depends on DpiDnsByOxPerf.
    /// </summary>
    private void RaiseDpiDns()
    {
        OnPropertyChanged(nameof(DpiDnsByOxPerf));
        OnPropertyChanged(nameof(DpiDnsActive));
        OnPropertyChanged(nameof(DpiDnsStatusText));
        OnPropertyChanged(nameof(UseDpiDnsText));
        OnPropertyChanged(nameof(ShowUseDpiDns));
        OnPropertyChanged(nameof(ProvidersNote));
        OnPropertyChanged(nameof(InterceptionText));
        OnPropertyChanged(nameof(EffectiveDnsText));
        UseDpiDnsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>GoodbyeDPI DNS yönlendirmesini açar; kendisi başlatmışsa bizimkini seçtirir.</summary>
    [RelayCommand(CanExecute = nameof(CanUseDpiDns))]
    private async Task UseDpiDnsAsync()
    {
        // The cache flush and the reload happen only if this app's redirection is actually on
        // after the child's call; otherwise the page is left as it was.
        await Discord.UseDnsAsync().ConfigureAwait(true);
        if (DpiDnsByOxPerf)
        {
            // Önbellek eski kurala göre cevap vermesin diye temizlenir.
            DnsProbe.FlushResolverCache();
            // Reloads with the interception probe so InterceptionDetected reflects the new
            // routing.
            await LoadAsync(checkInterception: true).ConfigureAwait(true);
        }
    }

    private bool CanUseDpiDns() => !IsBusy && Discord.CanUseDns && !DpiDnsByOxPerf;

    public DiscordViewModel Discord { get; }

    public bool IsDiscordTab => SelectedTab == NetworkTab.Discord;

    public ObservableCollection<AdapterItemViewModel> Adapters { get; }

    public ObservableCollection<DnsProviderViewModel> Providers { get; }

    public ObservableCollection<DiagnosticItemViewModel> DiagnosticItems { get; }

    public string Description => Loc.Instance[_descriptionKey];

    public bool IsDnsTab => SelectedTab == NetworkTab.Dns;

    public bool IsTroubleshootTab => SelectedTab == NetworkTab.Troubleshoot;

    /// <summary>
    /// The collection raises no change for this property; LoadAsync raises it by hand after
    /// refilling.
    /// </summary>
    public bool HasManyAdapters => Adapters.Count > 1;

    /// <summary>
    /// Stays false while loading, so the empty-state message does not show before the first list
    /// arrives; LoadAsync raises it at the start and at the end.
    /// </summary>
    public bool NoAdapter => !IsLoading && Adapters.Count == 0;

    public bool IsSupported => _isSupported;

    public string? Banner
    {
        get
        {
            // A journal error takes precedence over the unsupported notice, so only one banner
            // line shows.
            string? dbError = _services.JournalError;
            if (dbError != null)
            {
                return Loc.Instance.Format("Perf_DbError", dbError);
            }

            return IsSupported ? null : Loc.Instance["Dns_Unsupported"];
        }
    }

    public string? AdapterTitle => SelectedAdapter is { } a ? $"{a.Info.Name} — {a.Info.Description}" : null;

    public string? AddressText
    {
        get
        {
            NetworkAdapterInfo? adapter = SelectedAdapter?.Info;
            if (adapter == null)
            {
                return null;
            }

            string addresses = adapter.IPv4Addresses.Count > 0
                ? string.Join(", ", adapter.IPv4Addresses)
                : Loc.Instance["Net_NoAddress"];
            // IPv4Dhcp is nullable; an unknown assignment adds no suffix.
            string assignment = adapter.IPv4Dhcp switch
            {
                true => "  ·  " + Loc.Instance["Net_Dhcp"],
                false => "  ·  " + Loc.Instance["Net_StaticIp"],
                _ => string.Empty,
            };

            return addresses + assignment;
        }
    }

    public string? GatewayText
    {
        get
        {
            NetworkAdapterInfo? adapter = SelectedAdapter?.Info;
            if (adapter == null)
            {
                return null;
            }

            return adapter.Gateways.Count > 0 ? string.Join(", ", adapter.Gateways) : Loc.Instance["Net_None"];
        }
    }

    public string? SpeedText
    {
        get
        {
            NetworkAdapterInfo? adapter = SelectedAdapter?.Info;
            // A zero or negative speed counts as unknown, so only the adapter kind is shown, or
            // null when nothing is selected.
            if (adapter == null || adapter.SpeedBitsPerSecond <= 0)
            {
                return SelectedAdapter?.Kind;
            }

            // Example: 2_500_000_000 bps gives "2.5 Gbps" and 100_000_000 gives "100 Mbps". The
            // decimal separator follows the UI culture.
            string speed = adapter.SpeedBitsPerSecond >= 1_000_000_000
                ? (adapter.SpeedBitsPerSecond / 1e9).ToString("0.#", Loc.Instance.Culture) + " Gbps"
                : (adapter.SpeedBitsPerSecond / 1e6).ToString("0", Loc.Instance.Culture) + " Mbps";
            return speed + "  ·  " + SelectedAdapter!.Kind;
        }
    }

    public string? DnsModeText
    {
        get
        {
            // A read error wins over any state; ReadDnsAsync clears both before each read.
            if (_readError != null)
            {
                return Loc.Instance.Format("Dns_ReadError", _readError);
            }

            if (_currentV4 == null)
            {
                return null;
            }

            // Only the IPv4 state decides this text; IPv6 is not shown here.
            return _currentV4.IsAutomatic
                ? Loc.Instance["Dns_ModeAutomatic"]
                : Loc.Instance.Format("Dns_ModeManual", string.Join(", ", _currentV4.Servers));
        }
    }

    public string? EffectiveDnsText
    {
        get
        {
            NetworkAdapterInfo? adapter = SelectedAdapter?.Info;
            if (adapter == null)
            {
                return null;
            }

            string v4 = adapter.EffectiveDnsV4.Count > 0 ? string.Join(", ", adapter.EffectiveDnsV4) : Loc.Instance["Net_None"];
            string v6 = adapter.EffectiveDnsV6.Count > 0 ? "  ·  " + string.Join(", ", adapter.EffectiveDnsV6) : string.Empty;
            // When a redirection is active, a second line says that the listed servers are not the
            // ones answering.
            string note = ProvidersNote == null ? string.Empty : Environment.NewLine + Loc.Instance["DpiDns_InUseRedirected"];
            return v4 + v6 + note;
        }
    }

    /// <summary>DNS sorgularının yolda yakalandığını bildiren satır.</summary>
    public string? InterceptionText =>
        InterceptionDetected == true && _localRedirect == null && !DpiDnsActive
            ? Loc.Instance["Dns_Intercepted"]
            : null;

    public override void RefreshTexts()
    {
        base.RefreshTexts();
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(Banner));
        foreach (DnsProviderViewModel provider in _providers)
        {
            provider.RefreshTexts();
        }

        RaiseAdapterTexts();
        RaiseDpiDns();
        // The DPI latency text was formatted in the old language and is cleared rather than
        // reformatted; the next benchmark fills it again.
        DpiDnsLatencyText = null;

        Discord.RefreshTexts();
        if (DiagnosticItems.Count > 0)
        {
            // Aynı sonuçları yeniden toplayıp satırları kurarak yerelleştirme değişimini yansıtıyoruz.
            List<DiagnosticResult> last = DiagnosticItems.Select(d => d.Result).ToList();
            DiagnosticItems.Clear();
            foreach (DiagnosticResult result in last)
            {
                DiagnosticItems.Add(new DiagnosticItemViewModel(result));
            }

            DiagnosticSummary = Summarize(last);
        }
    }

    public override void OnActivated()
    {
        // Filled from _providers only on the first activation. The same instances stay in place
        // afterwards, so their latency texts and current marks persist across visits.
        if (Providers.Count == 0)
        {
            foreach (DnsProviderViewModel provider in _providers)
            {
                Providers.Add(provider);
            }
        }

        // Interception is probed only while InterceptionDetected is still null. Later visits reuse
        // the earlier answer until a refresh or a benchmark. The task is not awaited; LoadAsync
        // catches its own errors.
        _ = LoadAsync(checkInterception: InterceptionDetected == null);
        Discord.LoadAsync();
    }

    public override void OnDeactivated()
    {
        // Sürmekte olan yükleme geçersiz kılınır; liste bir sonraki girişte yeniden okunur.
        _loadVersion++;
        Adapters.Clear();
        // Clearing the selection also runs OnSelectedAdapterChanged, which unmarks the old card
        // and raises the adapter texts, now null.
        SelectedAdapter = null;
        StatusMessage = null;
        CustomError = null;
    }

    /// <summary>
    /// Callback handed to each card; choosing the card that is already selected does nothing, so
    /// its DNS is not read again.
    /// </summary>
    private void OnAdapterChosen(AdapterItemViewModel adapter)
    {
        if (!ReferenceEquals(adapter, SelectedAdapter))
        {
            SelectedAdapter = adapter;
        }
    }

    /// <summary>
    /// Keeps IsSelected true on only the current card and starts a DNS read without awaiting it;
    /// ReadDnsAsync discards its result if the selection moves on in the meantime.
    /// </summary>
    partial void OnSelectedAdapterChanged(AdapterItemViewModel? oldValue, AdapterItemViewModel? newValue)
    {
        if (oldValue != null)
        {
            oldValue.IsSelected = false;
        }

        if (newValue != null)
        {
            newValue.IsSelected = true;
            _ = ReadDnsAsync(newValue);
        }

        RaiseAdapterTexts();
    }

    partial void OnRevertOperationIdChanged(long? value) => OnPropertyChanged("CanRevertDns");

    /// <summary>Seçili bağdaştırıcının geri alınabilir bir DNS değişikliği var mı.</summary>
    public bool CanRevertDns => RevertOperationId is not null;

    private bool CanRevert() => !IsBusy && CanRevertDns;

    partial void OnInterceptionDetectedChanged(bool? value) => OnPropertyChanged(nameof(InterceptionText));

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task RefreshAsync() => LoadAsync(checkInterception: true);

    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task ApplyProviderAsync(DnsProviderViewModel provider)
    {
        if (provider == null || SelectedAdapter is not { } adapter)
        {
            return;
        }

        // The preset-less entry yields an empty IPv4 list.
        IReadOnlyList<string> v4 = provider.Preset?.IPv4 ?? Array.Empty<string>();
        // The IPv6 list is null for adapters without IPv6 support, and that null makes
        // ApplyDnsAsync add the untouched-IPv6 note. On an IPv6 adapter, a provider with no IPv6
        // preset sends an empty list instead.
        IReadOnlyList<string>? v6 = adapter.Info.SupportsIPv6 ? provider.Preset?.IPv6 ?? Array.Empty<string>() : null;
        await ApplyDnsAsync(adapter, new DnsChangeAction(adapter.Info.Id, v4, v6), provider.Name, provider.Description).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task ApplyCustomAsync()
    {
        CustomError = null;
        if (SelectedAdapter is not { } adapter)
        {
            return;
        }

        var entered = new List<string>();
        // Blank or whitespace-only boxes are skipped, so filling only the secondary box still
        // gives a one-server list; the primary-then-secondary order is kept.
        foreach (string? raw in new[] { CustomPrimary, CustomSecondary })
        {
            string? value = raw?.Trim();
            if (!string.IsNullOrEmpty(value))
            {
                entered.Add(value);
            }
        }

        if (entered.Count == 0)
        {
            CustomError = Loc.Instance["Dns_CustomEmpty"];
            return;
        }

        // Only IPv4 validation runs, because the custom action below always passes null for IPv6.
        string? invalid = DnsServerHandler.Validate(entered, DnsFamily.IPv4);
        if (invalid != null)
        {
            CustomError = invalid;
            return;
        }

        await ApplyDnsAsync(adapter, new DnsChangeAction(adapter.Info.Id, entered, null), Loc.Instance["Dns_Custom"], Loc.Instance["Dns_Custom_Desc"]).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanRevert))]
    private async Task RevertDnsAsync()
    {
        if (RevertOperationId is not { } opId || SelectedAdapter is not { } adapter)
        {
            return;
        }

        // A missing journal or record ends the command without a message.
        OperationRecord? op = _services.Journal?.Get(opId);
        // Confirmation happens before RunAsync, so the busy flag is not set while the dialog is
        // open.
        if (op == null || !OperationFlows.ConfirmRevert(_services, _dialogs, opId, op.Title, needsAdmin: true))
        {
            return;
        }

        await RunAsync(async ct =>
        {
            (bool ok, string? failure) = await OperationFlows.RevertAsync(_services, _dialogs, opId, op.Title, ct).ConfigureAwait(true);
            // A failure message can be shown whatever ok says; the adapter is reloaded only on
            // success.
            if (failure != null)
            {
                StatusMessage = failure;
            }

            if (ok)
            {
                // Flushing keeps cached answers from the replaced servers out of later lookups.
                DnsProbe.FlushResolverCache();
                await ReloadAdapterAsync(adapter.Info.Id).ConfigureAwait(true);
            }
        }).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task BenchmarkAsync()
    {
        await RunAsync(async ct =>
        {
            StatusMessage = Loc.Instance["Dns_Measuring"];
            foreach (DnsProviderViewModel provider in _providers)
            {
                // Every row shows a placeholder and loses its fastest mark before measuring
                // starts.
                provider.LatencyText = "…";
                provider.IsFastest = false;
            }

            // Etiket yoksa mevcut sunucu (otomatik modsa alan adı çözümleyicisi) ölçülür.
            var targets = _providers.Select(p => (p, p.Preset?.IPv4[0] ?? (SelectedAdapter?.Info.EffectiveDnsV4 is { Count: > 0 } e ? e[0] : null))).ToList();
            // Measurements run in parallel off the UI thread, and Task.WhenAll keeps the input
            // order, so results[i] belongs to targets[i]. A missing or unparsable address gives
            // null, which is shown as no response.
            TimeSpan?[] results = await Task.Run(() => Task.WhenAll(targets.Select(async t => t.Item2 != null && IPAddress.TryParse(t.Item2, out IPAddress? ip) ? await DnsProbe.MeasureAsync(ip, cancellationToken: ct).ConfigureAwait(false) : null)), ct).ConfigureAwait(true);

            DpiDnsLatencyText = "…";
            // This fixed address and port is measured on its own and never competes for the
            // fastest mark.
            TimeSpan? dpiTime = await Task.Run(() => DnsProbe.MeasureAsync(IPAddress.Parse(GoodbyeDpiMethods.DnsAddressV4), GoodbyeDpiMethods.DnsPort, ct), ct).ConfigureAwait(true);
            // Latency is rounded to whole milliseconds with a floor of 1, so a 0.4 ms reply shows
            // as 1 ms rather than 0.
            DpiDnsLatencyText = dpiTime is { } t2
                ? Loc.Instance.Format("Dns_LatencyMs", Math.Max(1, (int)Math.Round(t2.TotalMilliseconds)).ToString(System.Globalization.CultureInfo.InvariantCulture))
                : Loc.Instance["Dns_NoResponse"];

            // Only responders are compared; with no responses at all, fastest is null.
            TimeSpan? fastest = results.Where(r => r.HasValue).Min();
            for (int i = 0; i < targets.Count; i++)
            {
                TimeSpan? time = results[i];
                DnsProviderViewModel provider = targets[i].Item1;
                provider.LatencyText = time is { } value ? Loc.Instance.Format("Dns_LatencyMs", Math.Max(1, (int)Math.Round(value.TotalMilliseconds)).ToString(System.Globalization.CultureInfo.InvariantCulture)) : Loc.Instance["Dns_NoResponse"];
                // The mark needs at least two responders, and tied rows are all marked. Example:
                // times of 12 ms, 30 ms and no reply mark only the 12 ms row; a single responder
                // is never marked.
                provider.IsFastest = time.HasValue && time == fastest && results.Count(r => r.HasValue) > 1;
            }

            // The interception probe runs after the latency pass and updates the flag that
            // InterceptionText and ApplyDnsAsync read.
            bool intercepted = await DnsProbe.DetectInterceptionAsync(ct).ConfigureAwait(true);
            InterceptionDetected = intercepted;
            // A known redirection outranks the interception result in the final message.
            StatusMessage = ProvidersNote != null
                ? Loc.Instance["DpiDns_Measured"]
                : intercepted ? Loc.Instance["Dns_MeasuredIntercepted"] : Loc.Instance["Dns_Measured"];
        }).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private void FlushCache()
    {
        // Runs synchronously outside RunAsync, so IsBusy is not set while the dialog or the flush
        // runs.
        bool confirmed = _dialogs.Show(new DialogRequest(
            Loc.Instance["Dns_FlushTitle"],
            Loc.Instance["Dns_FlushBody"],
            Loc.Instance["Dns_FlushConfirm"],
            Loc.Instance["Dialog_Cancel"]));
        if (!confirmed)
        {
            return;
        }

        // Success only changes the status line; a failure gets a danger dialog.
        if (DnsProbe.FlushResolverCache())
        {
            AppLog.Info("DNS önbelleği temizlendi.");
            StatusMessage = Loc.Instance["Dns_Flushed"];
            return;
        }

        AppLog.Warn("DNS önbelleği temizlenemedi.");
        _dialogs.Show(new DialogRequest(Loc.Instance["Dns_FlushTitle"], Loc.Instance["Dns_FlushFailed"], Loc.Instance["Dialog_Ok"], null, DialogKind.Danger));
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunDiagnosticsAsync()
    {
        // Cleared before RunAsync so the old rows disappear at once.
        DiagnosticItems.Clear();
        DiagnosticSummary = null;
        SuggestDnsChange = false;
        IsDiagnosing = true;
        await RunAsync(async ct =>
        {
            // Her adım biter bitmez listede görünür; ağ yavaşsa kullanıcı son adımı beklerken
            // boş ekranla kalmaz.
            var progress = new Progress<DiagnosticResult>(r => DiagnosticItems.Add(new DiagnosticItemViewModel(r)));
            IReadOnlyList<DiagnosticResult> results = await Task.Run(() => InternetDiagnostics.RunAsync(progress, ct), ct).ConfigureAwait(true);

            // The final result list replaces the streamed rows.
            DiagnosticItems.Clear();
            foreach (DiagnosticResult result in results)
            {
                DiagnosticItems.Add(new DiagnosticItemViewModel(result));
            }

            DiagnosticSummary = Summarize(results);
            // The DNS suggestion depends only on this advice key.
            SuggestDnsChange = results.Any(r => r.AdviceKey == "Diag_Adv_ChangeDns");
            AppLog.Info("İnternet tanılaması: " + string.Join(", ", results.Select(r => $"{r.Step}={r.Status}")));
        }).ConfigureAwait(true);
        // RunAsync catches exceptions from the work, so this reset runs after failures too.
        IsDiagnosing = false;
    }

    [RelayCommand]
    private void GoToDns() => SelectedTab = NetworkTab.Dns;

    private bool CanRun() => !IsBusy;

    /// <summary>
    /// Besides IsBusy, CanChange depends on the runner, the OS build and the selection. None of
    /// those notifies the commands, so ReadDnsAsync and RunAsync re-raise CanExecute by hand.
    /// </summary>
    private bool CanChange() => !IsBusy && _services.Runner != null && IsSupported && SelectedAdapter != null;

    private async Task ApplyDnsAsync(AdapterItemViewModel adapter, DnsChangeAction action, string providerName, string description)
    {
        OperationRunner? runner = _services.Runner;
        if (runner == null)
        {
            return;
        }

        string title = Loc.Instance.Format("Dns_OpTitle", providerName, adapter.Info.Name);
        await RunAsync(async ct =>
        {
            // The preview runs off the UI thread. If every target already holds the desired value,
            // the apply is skipped with a status message and no dialog.
            ActionPreview preview = await Task.Run(() => runner.PreviewAsync(action, ct), ct).ConfigureAwait(true);
            if (preview.IsFullyApplied)
            {
                StatusMessage = Loc.Instance.Format("Perf_AlreadyApplied", title);
                return;
            }

            var lines = new List<string> { Loc.Instance["Confirm_AdminNote"] };
            if (action.IPv6 == null)
            {
                lines.Add(Loc.Instance["Dns_V6Untouched"]);
            }

            // A redirection note replaces the interception note, so at most one of them is shown.
            string? dpiNote = ProvidersNote;
            if (dpiNote != null)
            {
                lines.Add(dpiNote);
            }
            else if (InterceptionDetected == true)
            {
                lines.Add(Loc.Instance["Dns_InterceptedNote"]);
            }

            // Each preview change becomes a row with its target label and its current and desired
            // text; cancelling leaves everything untouched.
            if (!_dialogs.Show(new DialogRequest(
                Loc.Instance.Format("Dns_ConfirmTitle", providerName),
                description + Environment.NewLine + Environment.NewLine + Loc.Instance["Dns_ConfirmBody"],
                Loc.Instance["Perf_Apply"],
                Loc.Instance["Dialog_Cancel"],
                DialogKind.Info,
                preview.Changes.Select(c => $"{TargetLabels.For(c.Target)}\n{Loc.Instance["Perf_Now"]}: {c.CurrentText}  →  {Loc.Instance["Perf_After"]}: {c.DesiredText}").ToList(),
                string.Join(Environment.NewLine, lines))))
            {
                return;
            }

            // Passes useRp: false, so no restore point is made for a DNS change.
            RunResult result = await OperationFlows.ApplyWithRestorePointFallbackAsync(runner, _dialogs, action, title, useRp: false, ct).ConfigureAwait(true);
            string? toast = OperationFlows.ReportApply(_dialogs, title, false, result);
            if (toast != null)
            {
                StatusMessage = toast;
            }

            // The cache flush and the clearing of the custom boxes happen only on full completion.
            // The adapter is reloaded in every outcome, so the card shows what was actually
            // written.
            if (result.Outcome == RunOutcome.Applied)
            {
                DnsProbe.FlushResolverCache();
                CustomPrimary = null;
                CustomSecondary = null;
            }

            await ReloadAdapterAsync(adapter.Info.Id).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Bağdaştırıcıları ve DNS yönlendiren DPI hizmetini okur. Arada yeni bir yükleme başlarsa
    /// sürüm sayacı sayesinde eski sonuç yok sayılır.
    /// </summary>
    private async Task LoadAsync(bool checkInterception)
    {
        int version = ++_loadVersion;
        IsLoading = true;
        OnPropertyChanged(nameof(NoAdapter));
        try
        {
            // The selected id is captured before the await so the same adapter can be reselected
            // from the fresh list.
            Guid? previous = SelectedAdapter?.Info.Id;
            IReadOnlyList<NetworkAdapterInfo> list = await Task.Run(NetworkAdapters.List).ConfigureAwait(true);
            // A newer load or a page exit changed the counter, so this list is dropped.
            if (version != _loadVersion)
            {
                return;
            }

            Adapters.Clear();
            foreach (NetworkAdapterInfo info in list)
            {
                Adapters.Add(new AdapterItemViewModel(info, OnAdapterChosen));
            }

            OnPropertyChanged(nameof(HasManyAdapters));

            // Only the first running service that redirects DNS is kept.
            _localRedirect = await Task.Run(() => DpiServiceScanner.Scan().FirstOrDefault(s => s.Running && s.DnsRedirect != null)).ConfigureAwait(true);
            OnPropertyChanged(nameof(InterceptionText));
            OnPropertyChanged(nameof(ProvidersNote));

            // Falls back to the first adapter when the previous one is gone, and to null when the
            // list is empty; setting the property starts the DNS read.
            SelectedAdapter = Adapters.FirstOrDefault(a => a.Info.Id == previous) ?? Adapters.FirstOrDefault();

            if (checkInterception)
            {
                InterceptionDetected = await Task.Run(() => DnsProbe.DetectInterceptionAsync(CancellationToken.None)).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Ağ sayfası yüklenemedi.", ex);
            // The exception message goes to the status line without a dialog.
            StatusMessage = ex.Message;
        }
        finally
        {
            // Only the latest load clears IsLoading, so an abandoned load never hides a newer
            // load's loading state.
            if (version == _loadVersion)
            {
                IsLoading = false;
                OnPropertyChanged(nameof(NoAdapter));
            }
        }
    }

    /// <summary>
    /// Tüm bağdaştırıcıları yeniden okuyup tüm kartları güncellemek yerine yalnız değişeni
    /// değiştirir; diğer bağdaştırıcıların kartı yeniden kurulmadan kalır.
    /// </summary>
    private async Task ReloadAdapterAsync(Guid id)
    {
        // The whole list is read again and only the matching adapter is kept.
        NetworkAdapterInfo? info = (await Task.Run(NetworkAdapters.List).ConfigureAwait(true)).FirstOrDefault(a => a.Id == id);
        int index = Adapters.ToList().FindIndex(a => a.Info.Id == id);
        // If the adapter or its card has vanished, this falls back to a full load without the
        // interception probe.
        if (info == null || index < 0)
        {
            await LoadAsync(checkInterception: false).ConfigureAwait(true);
            return;
        }

        var viewModel = new AdapterItemViewModel(info, OnAdapterChosen);
        // Replacing the item at its index keeps the card order. Selecting the new instance runs
        // OnSelectedAdapterChanged, which reads DNS again and refreshes the revert state.
        Adapters[index] = viewModel;
        SelectedAdapter = viewModel;
    }

    private async Task ReadDnsAsync(AdapterItemViewModel adapter)
    {
        // State is cleared first so the texts never show the previous adapter's DNS while this
        // read runs.
        _readError = null;
        _currentV4 = null;
        _currentV6 = null;

        try
        {
            (DnsServerState v4, DnsServerState? v6) = await Task.Run(() =>
                (DnsServerHandler.Read(adapter.Info.Id, DnsFamily.IPv4),
                    adapter.Info.SupportsIPv6 ? DnsServerHandler.Read(adapter.Info.Id, DnsFamily.IPv6) : null)).ConfigureAwait(true);
            // A stale read: the selection has moved on, and the new adapter's own read sets the
            // state.
            if (!ReferenceEquals(adapter, SelectedAdapter))
            {
                return;
            }

            _currentV4 = v4;
            _currentV6 = v6;
        }
        catch (ChangeException ex)
        {
            // Only ChangeException becomes a read error here, and a stale read's error is dropped
            // like its result.
            if (!ReferenceEquals(adapter, SelectedAdapter))
            {
                return;
            }

            _readError = ex.Message;
        }

        string? current;
        // If IPv4 is automatic and IPv6 is automatic or absent, current is "Automatic". Otherwise
        // the IPv4 servers are matched against the presets, and an unmatched list gives null, so
        // no provider is marked.
        if (_currentV4 is not { } v4now)
        {
            current = null;
        }
        else if (v4now.IsAutomatic && (_currentV6 == null || _currentV6.IsAutomatic))
        {
            current = DnsProviderViewModel.AutomaticId;
        }
        else
        {
            current = DnsPresets.Match(v4now.Servers)?.Id;
        }

        foreach (DnsProviderViewModel provider in _providers)
        {
            // Every provider is compared with the result, so a null result clears all marks.
            provider.IsCurrent = provider.Id == current;
        }

        // The revertible map is keyed by this adapter's action id; a missing entry gives null and
        // disables revert.
        RevertOperationId = OperationFlows.RevertibleByAction(_services).GetValueOrDefault(DnsChangeAction.IdFor(adapter.Info.Id));
        RaiseAdapterTexts();
        // CanChange depends on the selection, which raises no command notification on its own.
        ApplyProviderCommand.NotifyCanExecuteChanged();
        ApplyCustomCommand.NotifyCanExecuteChanged();
    }

    private void RaiseAdapterTexts()
    {
        OnPropertyChanged(nameof(AdapterTitle));
        OnPropertyChanged(nameof(AddressText));
        OnPropertyChanged(nameof(GatewayText));
        OnPropertyChanged(nameof(SpeedText));
        OnPropertyChanged(nameof(DnsModeText));
        OnPropertyChanged(nameof(EffectiveDnsText));
    }

    /// <summary>
    /// The first failing step names the summary. Otherwise any warning gives the warning text, and
    /// an empty list counts as fine.
    /// </summary>
    private static string Summarize(IReadOnlyList<DiagnosticResult> results)
    {
        DiagnosticResult? failure = results.FirstOrDefault(r => r.Status == DiagnosticStatus.Fail);
        if (failure != null)
        {
            return Loc.Instance.Format("Diag_Summary_Fail", Loc.Instance["DiagStep_" + failure.Step]);
        }

        return results.Any(r => r.Status == DiagnosticStatus.Warning) ? Loc.Instance["Diag_Summary_Warn"] : Loc.Instance["Diag_Summary_Ok"];
    }

    /// <summary>
    /// Every network operation goes through here. It sets IsBusy and shows the busy text, then
    /// clears that text afterwards only if the work left it unchanged, so a message set by the work
    /// survives. Exceptions are logged and shown in a danger dialog rather than propagated.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> work)
    {
        IsBusy = true;
        StatusMessage = Loc.Instance["Busy"];
        try
        {
            // The work always receives CancellationToken.None.
            await work(CancellationToken.None).ConfigureAwait(true);
            if (StatusMessage == Loc.Instance["Busy"])
            {
                StatusMessage = null;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Ağ işlemi başarısız.", ex);
            StatusMessage = null;
            _dialogs.Show(new DialogRequest(Loc.Instance["History_Error"], ex.Message, Loc.Instance["Dialog_Ok"], null, DialogKind.Danger));
        }
        finally
        {
            IsBusy = false;
            ApplyProviderCommand.NotifyCanExecuteChanged();
            ApplyCustomCommand.NotifyCanExecuteChanged();
        }
    }
}
