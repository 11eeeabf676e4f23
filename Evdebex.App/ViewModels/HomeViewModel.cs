/*
 * Drives the home page's live view. While the page is active, a SystemMonitor raises Sampled once
 * a second; OnSampled posts each snapshot to the captured UI dispatcher, and Apply stores it, adds
 * one point to each history series, and refreshes every bound property, the volume rows and the
 * health list. The hardware inventory is loaded once from hardware.json, or scanned on a worker
 * thread and saved when no cache exists or on rescan, and RebuildSystemInfo turns it into display
 * rows. OnActivated must run before any sample can reach the UI, because it captures the
 * dispatcher there.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evdebex.App.Controls;
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.Backup;
using Evdebex.Core;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Lifetime;
using Evdebex.Hardware.Inventory;
using Evdebex.Hardware.Monitoring;

namespace Evdebex.App.ViewModels;

/// <summary>
/// Ana Sayfa: canlı donanım izleme + açık sorunlar.
///
/// İzleme <see cref="OnActivated"/>'de başlar, sayfadan çıkılınca durur.
/// Envanter tarandıktan sonra <see cref="HardwareInventory"/> önbelleğe alınır;
/// sonraki açılışlar taramasız gelir.
/// </summary>
public sealed partial class HomeViewModel : PageViewModel, IShutdownParticipant, IDisposable
{
    private const string NotAvailable = "—";

    /// <summary>
    /// Supplies the change journal that CountAttention reads.
    /// </summary>
    private readonly ChangeServices _changes;
    /// <summary>
    /// Called with a page key; OpenHistory passes "History".
    /// </summary>
    private readonly Action<string> _navigate;
    /// <summary>
    /// Null until OnActivated; until then OnSampled drops every snapshot.
    /// </summary>
    private Dispatcher? _dispatcher;
    private HardwareInventory? _inventory;
    /// <summary>
    /// Latest applied snapshot; every metric property reads it and shows a dash while it is null.
    /// </summary>
    private SystemSnapshot? _last;
    private readonly SystemMonitor _monitor = new();
    /// <summary>
    /// Cache file for the inventory: Load on first activation, Save after every scan.
    /// </summary>
    private readonly InventoryStore _inventoryStore = new(Path.Combine(EvdebexPaths.DataRoot, "hardware.json"));
    private readonly string _descriptionKey = "Home_Desc";

    /// <summary>CPU kullanımı geçmişi (%0–100).</summary>
    public SparklineSeries CpuHistory { get; } = new(60);
    /// <summary>GPU kullanımı geçmişi (%0–100) — birincil GPU.</summary>
    public SparklineSeries GpuHistory { get; } = new(60);
    /// <summary>Bellek kullanımı geçmişi (%0–100).</summary>
    public SparklineSeries MemoryHistory { get; } = new(60);
    /// <summary>Disk etkinlik geçmişi (%0–100).</summary>
    public SparklineSeries DiskHistory { get; } = new(60);
    /// <summary>Ağ toplam iletim hızı geçmişi (bayt/sn).</summary>
    public SparklineSeries NetworkHistory { get; } = new(60);

    /// <summary>Birimlerin doluluk satırları.</summary>
    public ObservableCollection<VolumeRow> Volumes { get; } = new();

    /// <summary>Donanım kartındaki tek tek satırlar (çeviri + değer).</summary>
    public ObservableCollection<InfoRow> SystemInfo { get; } = new();

    /// <summary>
    /// Rebuilt by UpdateHealth on each Apply, but replaced only when its content differs.
    /// </summary>
    public ObservableCollection<HealthItem> Health { get; } = new();

    /// <summary>
    /// True while ScanAsync runs; each change re-queries CanRescan, so the rescan command is
    /// disabled during a scan.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RescanCommand))]
    private bool _isScanning;

    public HomeViewModel(ChangeServices changes, Action<string> navigate)
        : base("Home", "Nav_Home", "\uE80F")
    {
        _changes = changes;
        _navigate = navigate;
        // Subscribed for the object's whole lifetime; the monitor is owned here and released only
        // through Dispose.
        _monitor.Sampled += OnSampled;
    }

    public string Description => Loc.Instance[_descriptionKey];

    // ---------------------------------------------------------------- metrikler

    public string CpuValue => _last?.CpuPercent is { } a ? Units.Percent(a) : NotAvailable;
    /// <summary>
    /// Converts MHz to GHz with two decimals in the UI culture, e.g. 3600 becomes "3.60 GHz" (or
    /// "3,60 GHz" with a comma-decimal culture).
    /// </summary>
    public string CpuSpeed => _last?.CpuMHz is { } mhz ? (mhz / 1000.0).ToString("F2", Loc.Instance.Culture) + " GHz" : NotAvailable;
    public string CpuTemperature => FormatTemp(_last?.CpuTemperatureC);
    public bool CpuTemperatureUnavailable => _last?.CpuTemperatureC == null;
    public string CpuName => _inventory?.Cpu?.Name ?? NotAvailable;

    public string GpuName => PrimaryGpu?.Name ?? Loc.Instance["Home_NoGpu"];
    public string GpuValue => PrimaryGpu?.UsagePercent is { } a ? Units.Percent(a) : NotAvailable;
    public string GpuMemory
    {
        get
        {
            var g = PrimaryGpu;
            // Needs both a used value and a positive total; used is shown with one decimal and
            // total with none.
            return g?.DedicatedUsedBytes is { } used && g.DedicatedTotalBytes > 0
                ? Units.Bytes(used, 1) + " / " + Units.Bytes(g.DedicatedTotalBytes, 0)
                : NotAvailable;
        }
    }
    public string GpuTemperature => FormatTemp(PrimaryGpu?.TemperatureC);
    public bool GpuTemperatureUnavailable => PrimaryGpu?.TemperatureC == null;

    /// <summary>
    /// The total &gt; 0 test prevents division by zero; e.g. 8 GB used of 16 GB gives 50 %.
    /// </summary>
    public string MemoryValue => _last is { MemoryUsedBytes: { } used, MemoryTotalBytes: { } total } && total > 0
        ? Units.Percent(100.0 * used / total) : NotAvailable;
    /// <summary>
    /// Only requires both byte values to be present; there is no division here, so a zero total
    /// still prints.
    /// </summary>
    public string MemoryDetail => _last is { MemoryUsedBytes: { } used, MemoryTotalBytes: { } total }
        ? Units.Bytes(used, 1) + " / " + Units.Bytes(total, 1) : NotAvailable;
    public string MemoryHardware
    {
        get
        {
            var m = _inventory?.Memory;
            return m is null ? NotAvailable : FormatMemoryHardware(m);
        }
    }

    public string DiskValue => _last?.DiskActivePercent is { } a ? Units.Percent(a) : NotAvailable;
    public string DiskRead => _last?.DiskReadBytesPerSec is { } a ? Units.BytesPerSecond(a) : NotAvailable;
    public string DiskWrite => _last?.DiskWriteBytesPerSec is { } a ? Units.BytesPerSecond(a) : NotAvailable;

    public string NetworkDown => _last?.NetworkDownBytesPerSec is { } a ? Units.BitsPerSecond(a) : NotAvailable;
    public string NetworkUp => _last?.NetworkUpBytesPerSec is { } a ? Units.BitsPerSecond(a) : NotAvailable;
    /// <summary>
    /// A snapshot with zero adapters shows the no-network text; no snapshot at all shows a dash.
    /// </summary>
    public string NetworkDetail => _last is { } s
        ? s.NetworkAdapters != 0
            ? Loc.Instance.Format("Home_Adapters", s.NetworkAdapters)
            : Loc.Instance["Home_NoNetwork"]
        : NotAvailable;

    public string Uptime => _last is { } s ? Units.Duration(s.Uptime) : NotAvailable;

    /// <summary>
    /// Scan time is stored in UTC and shown in local time with the culture's short "g" pattern.
    /// </summary>
    public string ScanText => _inventory is { } i
        ? Loc.Instance.Format("Home_ScannedAt", i.ScannedUtc.ToLocalTime().ToString("g", Loc.Instance.Culture))
        : string.Empty;

    /// <summary>Kartta gösterilen birincil GPU (en çok belleği olan).</summary>
    private GpuSample? PrimaryGpu => _last?.Gpus.OrderByDescending(g => g.DedicatedTotalBytes).FirstOrDefault();

    // -------------------------------------------------------------- yaşam döngüsü

    public override void OnActivated()
    {
        // Captured on the thread that activates the page; OnSampled later posts every snapshot to
        // this dispatcher.
        _dispatcher = Dispatcher.CurrentDispatcher;
        // Önbellekteki envanter varsa taramasız açılır; yoksa (ilk çalıştırma)
        // arka planda taranır.
        if (_inventory == null)
        {
            // Runs only while no inventory is held, so the file is read at most once per instance.
            // A missing cache starts a scan without awaiting it, and the scan then builds the rows
            // itself.
            _inventory = _inventoryStore.Load();
            if (_inventory == null) _ = ScanAsync();
            else RebuildSystemInfo();
        }

        _monitor.Start(TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Stops sampling only; the inventory, the last snapshot and the histories are kept for the
    /// next activation.
    /// </summary>
    public override void OnDeactivated() => _monitor.Stop();

    string IShutdownParticipant.Name => "Ana Sayfa izleme";

    /// <summary>
    /// Shutdown and Dispose both dispose the monitor.
    /// </summary>
    void IShutdownParticipant.Shutdown() => Dispose();

    public void Dispose() => _monitor.Dispose();

    public override void RefreshTexts()
    {
        base.RefreshTexts();
        OnPropertyChanged(nameof(Description));
        // Rebuilds the info rows in the new language. Apply then receives the same snapshot
        // object, so it refreshes texts without adding history points.
        RebuildSystemInfo();
        Apply(_last);
    }

    // -------------------------------------------------------------- taramalar

    [RelayCommand(CanExecute = nameof(CanRescan))]
    private Task RescanAsync() => ScanAsync();

    [RelayCommand]
    private void OpenHistory() => _navigate("History");

    private bool CanRescan() => !IsScanning;

    private async Task ScanAsync()
    {
        IsScanning = true;
        try
        {
            // The scan runs on a pool thread. ConfigureAwait(true) resumes on the calling context,
            // so the collections below are changed on the UI thread.
            var inventory = await Task.Run(InventoryScanner.Scan).ConfigureAwait(true);
            _inventory = inventory;
            _inventoryStore.Save(inventory);
            foreach (var problem in inventory.Problems)
                AppLog.Warn("Donanım taraması: " + problem);
            RebuildSystemInfo();
            // Yeni envanteri bir sonraki ölçümü beklemeden yansıt.
            Apply(_last);
        }
        catch (Exception ex)
        {
            // A failed scan or save is logged, since the task started from OnActivated is
            // discarded, and the rows show whatever inventory is held.
            AppLog.Error("Donanım taraması başarısız.", ex);
            RebuildSystemInfo();
        }
        finally
        {
            IsScanning = false;
        }
    }

    // -------------------------------------------------------------- ölçüm

    private void OnSampled(object? sender, SystemSnapshot snapshot)
    {
        // Background priority lets sampling updates yield to input and rendering work.
        _dispatcher?.BeginInvoke(() => Apply(snapshot), DispatcherPriority.Background);
    }

    private void Apply(SystemSnapshot? s)
    {
        // The reference check keeps replays of the same snapshot (from RefreshTexts and ScanAsync)
        // from adding duplicate history points; a null snapshot also only refreshes.
        if (s != null && !ReferenceEquals(s, _last))
        {
            _last = s;
            CpuHistory.Add(s.CpuPercent ?? 0);
            // PrimaryGpu reads _last, so this must come after _last is assigned above.
            GpuHistory.Add(PrimaryGpu?.UsagePercent ?? 0);
            // Missing readings are recorded as 0 so every series advances by exactly one point per
            // sample.
            MemoryHistory.Add(s is { MemoryUsedBytes: { } used, MemoryTotalBytes: { } total } && total > 0
                ? 100.0 * used / total : 0);
            DiskHistory.Add(s.DiskActivePercent ?? 0);
            // Down and up rates are summed, e.g. 1,000,000 plus 250,000 gives 1,250,000 bytes/s.
            NetworkHistory.Add((s.NetworkDownBytesPerSec ?? 0) + (s.NetworkUpBytesPerSec ?? 0));
        }

        // An empty property name tells bindings that every property changed.
        OnPropertyChanged(string.Empty); // tüm metrikler (çevrilmiş dizeler dahil) yeniden
        UpdateVolumes();
        UpdateHealth();
    }

    private void UpdateVolumes()
    {
        // The label is "Name (Label)" when a volume label exists; the last flag turns true at 90 %
        // used.
        var rows = (_last?.Volumes ?? Array.Empty<VolumeSample>())
            .Select(v => new VolumeRow(
                v.Label is { } label ? v.Name + " (" + label + ")" : v.Name,
                Loc.Instance.Format("Home_VolumeFree", Units.Bytes(v.FreeBytes, 1), Units.Bytes(v.TotalBytes, 1)),
                v.UsedPercent,
                v.UsedPercent >= 90))
            .ToList();
        // Rows are compared with their Equals; the collection is replaced only when any row
        // differs.
        if (!rows.SequenceEqual(Volumes))
        {
            // Her örneklemde temizle-ekle yerine aynıysa dokunma.
            Volumes.Clear();
            foreach (var row in rows) Volumes.Add(row);
        }
    }

    private void UpdateHealth()
    {
        var items = new List<HealthItem>();
        if (_last is { } s)
        {
            // 90 % used or more gives a warning and 97 % or more is critical, e.g. 95 % is a
            // warning.
            foreach (var v in s.Volumes.Where(v => v.UsedPercent >= 90))
                items.Add(new HealthItem(v.UsedPercent >= 97 ? HealthLevel.Danger : HealthLevel.Warning,
                    Loc.Instance.Format("Health_LowSpace", v.Name, Units.Percent(v.UsedPercent), Units.Bytes(v.FreeBytes, 1))));
            if (s is { MemoryUsedBytes: { } used, MemoryTotalBytes: { } total } && total > 0 && 100.0 * used / total >= 90)
                items.Add(new HealthItem(HealthLevel.Warning, Loc.Instance.Format("Health_HighMemory", Units.Percent(100.0 * used / total))));
            // GPUs without a temperature are skipped, since comparing a null value with 90 is
            // false.
            foreach (var g in s.Gpus.Where(g => g.TemperatureC >= 90))
                items.Add(new HealthItem(HealthLevel.Warning, Loc.Instance.Format("Health_GpuHot", g.Name, FormatTemp(g.TemperatureC))));
            // Days are truncated, e.g. 7.9 days of uptime prints 7.
            if (s.Uptime.TotalDays >= 7)
                items.Add(new HealthItem(HealthLevel.Info, Loc.Instance.Format("Health_Uptime", (int)s.Uptime.TotalDays)));
        }

        // Only the inventory's "Warning" and "Unhealthy" strings count, and "Unhealthy" is
        // critical. Without an inventory, no disk items are added.
        var disksBad = _inventory?.Disks.Where(d => d.Health is "Warning" or "Unhealthy") ?? Enumerable.Empty<DiskInfo>();
        foreach (var d in disksBad)
            items.Add(new HealthItem(
                d.Health == "Unhealthy" ? HealthLevel.Danger : HealthLevel.Warning,
                Loc.Instance.Format("Health_Disk", d.FriendlyName)));

        var attention = CountAttention();
        if (attention > 0)
            items.Add(new HealthItem(HealthLevel.Warning, Loc.Instance.Format("Health_History", attention)));

        // The all-good line needs a snapshot, so nothing is claimed before the first sample
        // arrives.
        if (items.Count == 0 && _last != null)
            items.Add(new HealthItem(HealthLevel.Good, Loc.Instance["Health_AllGood"]));

        if (!items.SequenceEqual(Health))
        {
            Health.Clear();
            foreach (var item in items) Health.Add(item);
        }

        // HasHistoryAttention reuses the count cached just above, so this notification does not
        // read the journal again.
        OnPropertyChanged(nameof(HasHistoryAttention));
    }

    /// <summary>Geçmişte dikkat gerektiren (uygulanmış / kısmi / geri alınamaz) öğe var mı.</summary>
    public bool HasHistoryAttention => CountAttention() > 0;

    /// <summary>
    /// -1 marks "never read", which forces a read on the first call.
    /// </summary>
    private int _attentionCount = -1;
    private DateTime _attentionCheckedUtc;

    private int CountAttention()
    {
        // Her örneklemde (1 sn) günlük okunmasın — sonuç 10 sn önbellekte tutulur.
        if (_attentionCount >= 0 && DateTime.UtcNow - _attentionCheckedUtc < TimeSpan.FromSeconds(10))
            return _attentionCount;

        // The timestamp is set before reading, so a failed read is also held for ten seconds as 0.
        _attentionCheckedUtc = DateTime.UtcNow;
        try
        {
            // A null journal counts as 0.
            _attentionCount = _changes.Journal?.GetRevertible()
                .Count(o => o.Status is OperationStatus.Applied or OperationStatus.RevertFailed) ?? 0;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Geçmiş durumu okunamadı.", ex);
            _attentionCount = 0;
        }
        return _attentionCount;
    }

    /// <summary>Bilgi kartı dil değiştiğinde canlı kurulur (ölçüm değerlerine dokunmaz).</summary>
    private void RebuildSystemInfo()
    {
        // Clearing first means a missing inventory leaves an empty card; ScanText is notified even
        // then.
        SystemInfo.Clear();
        OnPropertyChanged(nameof(ScanText));
        if (_inventory is not { } i) return;

        var loc = Loc.Instance;
        if (i.Os is { } os)
        {
            SystemInfo.Add(new InfoRow(loc["Info_Os"], (os.Name + " " + os.Release).Trim()));
            SystemInfo.Add(new InfoRow(loc["Info_Build"], os.Version + " (" + os.Architecture + ")"));
        }
        if (i.Cpu is { } cpu)
            SystemInfo.Add(new InfoRow(loc["Info_Cpu"], cpu.Name + "\n" + loc.Format("Info_CpuCores", cpu.Cores, cpu.Threads)));

        foreach (var gpu in i.Gpus)
        {
            // Absent parts become null and are filtered out below, so a GPU with neither value
            // shows only its name.
            string[] tags =
            {
                gpu.Vram is { } vram ? Units.Bytes(vram, 0) : null!,
                gpu.DriverVersion is { } driver ? loc.Format("Info_Driver", driver) : null!
            };
            var detail = string.Join(" · ", tags.Where(x => x != null));
            SystemInfo.Add(new InfoRow(loc["Info_Gpu"], detail.Length > 0 ? gpu.Name + "\n" + detail : gpu.Name));
        }

        if (i.Memory is { } memory)
            SystemInfo.Add(new InfoRow(loc["Info_Memory"], FormatMemoryHardware(memory)));

        if (i.Board is { } board)
            SystemInfo.Add(new InfoRow(loc["Info_Board"], board.Manufacturer + " " + board.Product));

        foreach (var disk in i.Disks)
        {
            // Sağlık ve ortam arayüz dilinin sözlüğünden yazılır.
            var media = disk.Media switch
            {
                DiskMediaKind.Ssd => "SSD",
                DiskMediaKind.Hdd => "HDD",
                DiskMediaKind.Scm => "SCM",
                _ => loc["Info_UnknownMedia"]
            };
            // The resource key comes from the health string, e.g. "Unhealthy" looks up
            // "DiskHealth_Unhealthy".
            var health = disk.Health is { } h
                ? loc["DiskHealth_" + h]
                : loc["DiskHealth_Unknown"];
            SystemInfo.Add(new InfoRow(loc["Info_Disk"], $"{disk.FriendlyName}\n{Units.Bytes(disk.SizeBytes, 0)} · {disk.Bus} {media} · {health}"));
        }

        // Each scan problem gets its own row, so a partial scan still shows what could not be
        // read.
        foreach (var problem in i.Problems)
            SystemInfo.Add(new InfoRow(loc["Info_NotRead"], problem));
    }

    /// <summary>
    /// Bellek donanım satırı: "40 GB (2 × 16 GB + 2 × 8 GB, 6400 MT/s)".
    /// </summary>
    private static string FormatMemoryHardware(MemoryInfo m)
    {
        var total = Units.Bytes(m.TotalBytes, 0);
        // Without module details only the total is shown, e.g. "16 GB".
        if (m.Modules.Count == 0) return total;

        // "2 × 16 GB + 2 × 8 GB" — modüller kapasiteye göre gruplanır.
        var layout = string.Join(" + ", m.Modules
            .GroupBy(x => x.CapacityBytes)
            .Select(g => $"{g.Count()} × {Units.Bytes(g.Key, 0)}"));

        // The first module with a positive speed is used, and modules reporting null or 0 are
        // skipped. The invariant culture keeps the number free of group separators.
        var speed = m.Modules.Select(x => x.SpeedMhz).FirstOrDefault(x => x is > 0);
        return speed is { } mts
            ? $"{total} ({layout}, {mts.ToString(System.Globalization.CultureInfo.InvariantCulture)} MT/s)"
            : total + " (" + layout + ")";
    }

    /// <summary>Null sıcaklık "ölçülemedi" demektir; 0 °C'den ayırt etmek için ayrı yazılır.</summary>
    private static string FormatTemp(double? celsius) =>
        celsius is { } c ? c.ToString("F0", Loc.Instance.Culture) + " °C" : Loc.Instance["Home_SensorUnavailable"];
}
