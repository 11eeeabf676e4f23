/*
 * Drives the apps page. It keeps a fixed curated catalog and lazily loaded winget lists (search
 * results, installed apps, pending updates), plus a check of required runtime components. Every
 * row's selection callback feeds shared counters and command availability. Query methods set
 * IsQuerying and install, uninstall or upgrade queues set IsBusy, so no two winget runs overlap.
 * Each queue asks for confirmation, runs packages one at a time with live progress, marks per-row
 * results, shows a summary, then reloads components, the installed list and, when relevant,
 * updates.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.Core.Diagnostics;
using Evdebex.Packages;

namespace Evdebex.App.ViewModels;

/// <summary>
/// Uygulamalar görünümü — Evdebex.Packages'a bağlanır. Katalog araması winget'e hiç gitmez; istenen kimliği doğrudan
/// kurar. Arama, kurulu liste ve güncellemeler için sorgu gerekir.
/// </summary>
public sealed partial class AppsViewModel : PageViewModel
{
    /// <summary>
    /// Shows both the confirmation dialog before a queue and the result summary after it.
    /// </summary>
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Full, unfiltered catalog. CatalogView only ever holds these same instances, so selections
    /// survive filter and category changes.
    /// </summary>
    private readonly List<AppEntryItem> _catalog;
    /// <summary>
    /// Null means the "all categories" entry is active and no category filter applies.
    /// </summary>
    private AppCategory? _category;
    /// <summary>
    /// Null when winget cannot be used. Every query and queue path checks it, and Banner and
    /// WingetAvailable are derived from it.
    /// </summary>
    private readonly WingetRunner? _winget = WingetRunner.TryCreate();
    /// <summary>
    /// Replaced as a whole on each successful installed-list load. InstalledView is its filtered
    /// projection.
    /// </summary>
    private List<InstalledItem> _installed = new();
    /// <summary>
    /// Case-insensitive set of installed ids, used to flag catalog and search rows as installed. It
    /// stays empty until the installed list loads once.
    /// </summary>
    private HashSet<string> _installedIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _descriptionKey = "Apps_Desc";
    /// <summary>
    /// Makes the first-activation work in OnActivated run only once.
    /// </summary>
    private bool _activatedOnce;
    /// <summary>
    /// Set only after a successful load, so a failed load is retried on the next switch to the tab.
    /// </summary>
    private bool _installedLoaded;
    private bool _updatesLoaded;
    /// <summary>
    /// Set by StopQueue and read by the queue loop before each package, then reset at the start of
    /// every queue.
    /// </summary>
    private volatile bool _stopRequested;

    /// <summary>Seçili sekme.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCatalogTab), nameof(IsSearchTab), nameof(IsInstalledTab),
        nameof(IsUpdatesTab), nameof(IsComponentsTab))]
    private AppsTab selectedTab;

    /// <summary>Bir kurulum/kaldırma/güncelleme kuyruğu çalışıyor (paralel komut yok).</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SearchCommand), nameof(InstallCatalogCommand),
        nameof(InstallSearchCommand), nameof(UninstallCommand), nameof(UpgradeCommand), nameof(InstallComponentCommand),
        nameof(InstallMissingComponentsCommand), nameof(RefreshCommand), nameof(StopQueueCommand)), NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    /// <summary>Winget arama/listeleme çalışıyor.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SearchCommand), nameof(InstallCatalogCommand),
        nameof(InstallSearchCommand), nameof(UninstallCommand), nameof(UpgradeCommand), nameof(InstallComponentCommand),
        nameof(InstallMissingComponentsCommand), nameof(RefreshCommand)), NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isQuerying;

    /// <summary>Ortak arama kutusu.</summary>
    [ObservableProperty]
    private string filterText = string.Empty;

    /// <summary>Çevrimiçi arama kutusu.</summary>
    [ObservableProperty]
    private string searchText = string.Empty;

    /// <summary>Kurulu listede süzme.</summary>
    [ObservableProperty]
    private string installedFilter = string.Empty;

    /// <summary>Kuyrukta sıradaki öğe.</summary>
    [ObservableProperty]
    private string? busyText;

    /// <summary>Winget'in son ilerleme çıktısı.</summary>
    [ObservableProperty]
    private string? liveText;

    /// <summary>Durum satırı.</summary>
    [ObservableProperty]
    private string? statusMessage;

    /// <summary>Çevrimiçi arama yapılmış mı — "sonuç yok" özdeyişi buna bakar.</summary>
    [ObservableProperty]
    private bool searchDone;

    /// <summary>
    /// Builds catalog rows, category filters and presets once; winget is not queried until the page
    /// is activated.
    /// </summary>
    public AppsViewModel(IDialogService dialogs) : base("Apps", "Nav_Apps", "\uE71D")
    {
        _dialogs = dialogs;
        // Each row gets OnSelectionChanged so ticking a box refreshes counts, button texts and
        // command availability.
        _catalog = PackageCatalog.Apps.Select(a => new AppEntryItem(a.Id, a.Name, null, a.Category, OnSelectionChanged)).ToList();

        // The first filter has a null category and stands for "all"; Categories[0] is relied on as
        // that entry elsewhere.
        var categories = new List<CategoryFilter> { new(null, OnCategorySelected) };
        categories.AddRange(Enum.GetValues<AppCategory>().Select(c => new CategoryFilter(c, OnCategorySelected)));
        Categories = new Collection<CategoryFilter>(categories);
        Categories[0].IsSelected = true;

        var presets = new List<PresetItem>();
        // Presets run ApplyPresetCommand, which receives the PresetItem as its parameter.
        presets.AddRange(PackageCatalog.Presets.Select(p => new PresetItem(p, ApplyPresetCommand)));
        Presets = new Collection<PresetItem>(presets);

        // Fills CatalogView before first display; with no text and no category, every catalog row
        // is shown.
        ApplyCatalogFilter();
    }

    /// <summary>Süzülmüş katalog.</summary>
    public ObservableCollection<AppEntryItem> CatalogView { get; } = new();

    /// <summary>Çevrimiçi arama sonuçları.</summary>
    public ObservableCollection<AppEntryItem> SearchResults { get; } = new();

    /// <summary>Süzülmüş kurulu uygulamalar.</summary>
    public ObservableCollection<InstalledItem> InstalledView { get; } = new();

    /// <summary>Bekleyen güncellemeler.</summary>
    public ObservableCollection<InstalledItem> Updates { get; } = new();

    /// <summary>Zorunlu çalışma zamanı bileşenleri.</summary>
    public ObservableCollection<ComponentItem> Components { get; } = new();

    /// <summary>Sayfa açıklaması.</summary>
    public string Description => Loc.Instance[_descriptionKey];

    /// <summary>Winget yoksa gösterilen engel.</summary>
    public string? Banner => _winget is null ? Loc.Instance["Apps_NoWinget"] : null;

    /// <summary>Winget kullanılabilir mi.</summary>
    public bool WingetAvailable => _winget is not null;

    /// <summary>Sorgu çalışmıyorken komutları açar.</summary>
    public bool IsIdle => !IsBusy && !IsQuerying;

    /// <summary>Uygulama kataloğu sekmesi.</summary>
    public bool IsCatalogTab => SelectedTab == AppsTab.Catalog;

    /// <summary>Çevrimiçi arama sekmesi.</summary>
    public bool IsSearchTab => SelectedTab == AppsTab.Search;

    /// <summary>Kurulu uygulamalar sekmesi.</summary>
    public bool IsInstalledTab => SelectedTab == AppsTab.Installed;

    /// <summary>Güncellemeler sekmesi.</summary>
    public bool IsUpdatesTab => SelectedTab == AppsTab.Updates;

    /// <summary>Bileşenler sekmesi.</summary>
    public bool IsComponentsTab => SelectedTab == AppsTab.Components;

    /// <summary>Kategori süzgeci.</summary>
    public IReadOnlyList<CategoryFilter> Categories { get; }

    /// <summary>Hazır paketler.</summary>
    public IReadOnlyList<PresetItem> Presets { get; }

    /// <summary>Katalogda seçili sayı.</summary>
    public int CatalogSelectedCount => _catalog.Count(i => i.IsSelected);

    /// <summary>Çevrimiçi aramada seçili sayı.</summary>
    public int SearchSelectedCount => SearchResults.Count(i => i.IsSelected);

    /// <summary>Kurulu listede seçili sayı.</summary>
    public int InstalledSelectedCount => _installed.Count(i => i.IsSelected && !i.IsProtected);

    /// <summary>Güncellemelerde seçili sayı.</summary>
    public int UpdatesSelectedCount => Updates.Count(i => i.IsSelected);

    /// <summary>Katalog sekmesindeki buton metni.</summary>
    public string InstallCatalogText => Loc.Instance.Format("Apps_InstallSelected", CatalogSelectedCount);

    /// <summary>Arama sekmesindeki buton metni.</summary>
    public string InstallSearchText => Loc.Instance.Format("Apps_InstallSelected", SearchSelectedCount);

    /// <summary>Kurulu sekmesindeki buton metni.</summary>
    public string UninstallText => Loc.Instance.Format("Apps_UninstallSelected", InstalledSelectedCount);

    /// <summary>Güncellemeler sekmesindeki buton metni.</summary>
    public string UpgradeText => Loc.Instance.Format("Apps_UpgradeSelected", UpdatesSelectedCount);

    /// <summary>Güncellemeler yüklendi ve hiç güncelleme yok mu.</summary>
    public bool HasNoUpdates => _updatesLoaded && Updates.Count == 0 && !IsQuerying;

    /// <summary>Arama sonuç vermedi mi.</summary>
    public bool HasNoSearchResults => SearchDone && SearchResults.Count == 0 && !IsQuerying;

    /// <summary>Eksik zaruri bileşen var mı.</summary>
    public bool HasMissingComponents => Components.Any(c => !c.Installed);

    /// <summary>
    /// Sayfa açılınca bir kez — bileşenleri denetler ve kurulu uygulamaları yükler.
    /// </summary>
    public override void OnActivated()
    {
        // Later activations do nothing; the user refreshes lists with RefreshCommand instead.
        if (_activatedOnce) return;
        _activatedOnce = true;

        RefreshComponents();
        // Started without awaiting; LoadInstalledAsync catches the expected run failures itself
        // and reports them in StatusMessage.
        if (_winget is not null) _ = LoadInstalledAsync();
    }

    partial void OnSelectedTabChanged(AppsTab value)
    {
        // Loads the Updates or Installed tab lazily on its first visit. When busy or querying,
        // nothing starts; the lists load later through Refresh or the reload after a queue.
        if (value == AppsTab.Updates && !_updatesLoaded && _winget is not null && IsIdle) _ = LoadUpdatesAsync();
        else if (value == AppsTab.Installed && !_installedLoaded && _winget is not null && IsIdle) _ = LoadInstalledAsync();
    }

    /// <summary>
    /// HasNoUpdates and HasNoSearchResults depend on IsQuerying but are not in its generated
    /// notification list, so they are raised here.
    /// </summary>
    partial void OnIsQueryingChanged(bool value)
    {
        OnPropertyChanged(nameof(HasNoUpdates));
        OnPropertyChanged(nameof(HasNoSearchResults));
    }

    partial void OnFilterTextChanged(string value) => ApplyCatalogFilter();

    partial void OnInstalledFilterChanged(string value) => ApplyInstalledFilter();

    /// <summary>
    /// Callback from CategoryFilter; a null Category clears the category condition.
    /// </summary>
    private void OnCategorySelected(CategoryFilter filter)
    {
        _category = filter.Category;
        ApplyCatalogFilter();
    }

    /// <inheritdoc />
    public override void RefreshTexts()
    {
        base.RefreshTexts();
        // An empty property name tells bindings that every property changed, so all localized
        // getters such as Description, Banner and the button texts are read again.
        OnPropertyChanged(string.Empty);

        foreach (var c in Categories) c.RefreshTexts();
        foreach (var p in Presets) p.RefreshTexts();
        foreach (var item in _catalog.Concat(SearchResults)) item.RefreshTexts();
        foreach (var item in _installed.Concat(Updates)) item.RefreshTexts();

        // Rebuilds the component rows, so their texts are created again in the current language.
        RefreshComponents();
    }

    private void ApplyCatalogFilter()
    {
        // A row passes when it is in the chosen category and, if text is given, its name
        // (current-culture, case-insensitive) or its id (ordinal, case-insensitive) contains the
        // text. For example, "code" matches a name containing "Code".
        var text = FilterText.Trim();

        // Clear-and-refill of the same row objects keeps their selection and result state.
        CatalogView.Clear();
        foreach (var item in _catalog)
        {
            if (_category is not null && item.Category != _category) continue;
            if (text.Length > 0 && !item.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                                && !item.Id.Contains(text, StringComparison.OrdinalIgnoreCase)) continue;
            CatalogView.Add(item);
        }
    }

    [RelayCommand]
    private void ApplyPreset(PresetItem? preset)
    {
        if (preset is null) return;

        // Replaces the whole selection: only the preset's ids that are not yet installed stay
        // ticked. For example, a preset of 5 ids with 2 installed leaves 3 selected.
        foreach (var item in _catalog) item.IsSelected = preset.Preset.Ids.Contains(item.Id, StringComparer.OrdinalIgnoreCase) && !item.IsInstalled;

        // Counts preset members skipped because they are already installed; this number is only
        // used in the status text.
        var alreadyInstalled = _catalog.Count(i => i.IsInstalled && preset.Preset.Ids.Contains(i.Id, StringComparer.OrdinalIgnoreCase));

        // Resets the category and text filters so that the newly selected rows are visible.
        Categories[0].IsSelected = true;
        FilterText = string.Empty;
        // Read after the loop, so the count reflects the preset just applied.
        StatusMessage = Loc.Instance.Format("Apps_PresetSelected", preset.Title, CatalogSelectedCount, alreadyInstalled);
    }

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var item in _catalog) item.IsSelected = false;
    }

    /// <summary>
    /// Install needs winget, no running query or queue, and at least one ticked catalog row.
    /// </summary>
    private bool CanInstallCatalog() => _winget is not null && IsIdle && CatalogSelectedCount > 0;

    /// <summary>Katalogdan seçilenleri kurar.</summary>
    [RelayCommand(CanExecute = nameof(CanInstallCatalog))]
    private Task InstallCatalogAsync()
    {
        // Takes a snapshot so that selection changes during the confirmation or the queue do not
        // alter the work list.
        var items = _catalog.Where(i => i.IsSelected).Select(i => (i.Id, i.Name)).ToList();
        return RunQueueAsync(QueueKind.Install, items);
    }

    private bool CanQuery() => _winget is not null && IsIdle;

    /// <summary>Winget'te arar.</summary>
    [RelayCommand(CanExecute = nameof(CanQuery))]
    private async Task SearchAsync()
    {
        var query = SearchText.Trim();
        // The query is checked by PackageRules before it becomes part of a winget command; an
        // invalid query never reaches winget.
        if (!PackageRules.IsValidQuery(query))
        {
            StatusMessage = Loc.Instance["Apps_InvalidQuery"];
            return;
        }

        IsQuerying = true;
        StatusMessage = Loc.Instance.Format("Apps_Searching", query);
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which is required because the bound
            // collections are changed below.
            var result = await _winget!.RunAsync(WingetCommand.Search(query)).ConfigureAwait(true);
            // Cleared before the result is checked, so a failed search leaves no stale results on
            // screen.
            SearchResults.Clear();

            // NoPackageFound counts as an empty result rather than a failure; any other
            // unsuccessful exit is reported through Describe.
            if (!result.Succeeded && result.ExitCode != WingetErrors.NoPackageFound)
            {
                StatusMessage = Loc.Instance.Format("Apps_QueryFailed", Describe(result));
                return;
            }

            // Falls back to the id when the name column is empty. The installed flag comes from
            // _installedIds, which may still be empty.
            foreach (var package in WingetTable.Parse(result.Output))
                SearchResults.Add(new AppEntryItem(package.Id, string.IsNullOrEmpty(package.Name) ? package.Id : package.Name,
                    package.Version, null, OnSelectionChanged) { IsInstalled = _installedIds.Contains(package.Id) });

            StatusMessage = Loc.Instance.Format("Apps_SearchCount", SearchResults.Count, query);
        }
        catch (Exception ex) when (IsRunFailure(ex))
        {
            StatusMessage = Loc.Instance.Format("Apps_QueryFailed", ex.Message);
        }
        finally
        {
            // Marked done even on failure so the "no results" note can show. OnSelectionChanged
            // runs because the result rows were replaced.
            SearchDone = true;
            IsQuerying = false;
            OnSelectionChanged();
        }
    }

    private bool CanInstallSearch() => _winget is not null && IsIdle && SearchSelectedCount > 0;

    /// <summary>Arama sonuçlarından seçilenleri kurar.</summary>
    [RelayCommand(CanExecute = nameof(CanInstallSearch))]
    private Task InstallSearchAsync()
    {
        var items = SearchResults.Where(i => i.IsSelected).Select(i => (i.Id, i.Name)).ToList();
        return RunQueueAsync(QueueKind.Install, items);
    }

    /// <summary>
    /// Rebuilds the installed list, the id set and the installed flags on catalog and search rows.
    /// It runs on activation, on first visit to the tab, on refresh and after every queue.
    /// </summary>
    private async Task LoadInstalledAsync()
    {
        if (_winget is null) return;

        IsQuerying = true;
        StatusMessage = Loc.Instance["Apps_LoadingInstalled"];
        try
        {
            var result = await _winget.RunAsync(WingetCommand.List()).ConfigureAwait(true);

            if (!result.Succeeded && result.ExitCode != WingetErrors.NoPackageFound)
            {
                StatusMessage = Loc.Instance.Format("Apps_QueryFailed", Describe(result));
                return;
            }

            // Keeps the first row per id (case-insensitive) and sorts by name in the current
            // culture. New InstalledItem instances drop any previous selection and result text.
            _installed = WingetTable.Parse(result.Output)
                .DistinctBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(p => new InstalledItem(p, OnSelectionChanged, false))
                .ToList();
            _installedIds = new HashSet<string>(_installed.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);

            // Keeps the catalog and search rows in step with the new set, clearing flags for apps
            // that are gone.
            foreach (var item in _catalog.Concat(SearchResults)) item.IsInstalled = _installedIds.Contains(item.Id);

            _installedLoaded = true;
            // Refreshes InstalledView using the current filter text.
            ApplyInstalledFilter();
            StatusMessage = Loc.Instance.Format("Apps_InstalledCount", _installed.Count);
        }
        catch (Exception ex) when (IsRunFailure(ex))
        {
            StatusMessage = Loc.Instance.Format("Apps_QueryFailed", ex.Message);
        }
        finally
        {
            IsQuerying = false;
            OnSelectionChanged();
        }
    }

    private void ApplyInstalledFilter()
    {
        // Same matching rule as the catalog filter, without a category.
        var text = InstalledFilter.Trim();

        InstalledView.Clear();
        foreach (var item in _installed)
        {
            if (text.Length > 0 && !item.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                                && !item.Id.Contains(text, StringComparison.OrdinalIgnoreCase)) continue;
            InstalledView.Add(item);
        }
    }

    /// <summary>
    /// Protected rows never count, so selecting only protected apps leaves Uninstall disabled.
    /// </summary>
    private bool CanUninstall() => _winget is not null && IsIdle && InstalledSelectedCount > 0;

    /// <summary>Kurulu sekmesindeki seçili uygulamaları kaldırır.</summary>
    [RelayCommand(CanExecute = nameof(CanUninstall))]
    private Task UninstallAsync()
    {
        // Protected rows are filtered out again, so they never reach the uninstall queue.
        var items = _installed.Where(i => i.IsSelected && !i.IsProtected).Select(i => (i.Id, i.Name)).ToList();
        return RunQueueAsync(QueueKind.Uninstall, items);
    }

    /// <summary>
    /// Loads upgradable packages on the first visit to the Updates tab, on refresh, or after a
    /// queue.
    /// </summary>
    private async Task LoadUpdatesAsync()
    {
        if (_winget is null) return;

        IsQuerying = true;
        StatusMessage = Loc.Instance["Apps_LoadingUpdates"];
        try
        {
            var result = await _winget.RunAsync(WingetCommand.ListUpgrades()).ConfigureAwait(true);
            // Cleared before the result is checked, so a failed load shows an empty list rather
            // than stale rows.
            Updates.Clear();

            if (!result.Succeeded && result.ExitCode != WingetErrors.NoPackageFound)
            {
                StatusMessage = Loc.Instance.Format("Apps_QueryFailed", Describe(result));
                return;
            }

            // Only rows with a non-empty Available version count as updates, and each id is kept
            // once (case-insensitive).
            foreach (var package in WingetTable.Parse(result.Output).Where(p => !string.IsNullOrEmpty(p.Available))
                                                                    .DistinctBy(p => p.Id, StringComparer.OrdinalIgnoreCase))
                Updates.Add(new InstalledItem(package, OnSelectionChanged, true));

            // Set only on success; HasNoUpdates stays false until a load has actually completed.
            _updatesLoaded = true;
            StatusMessage = Loc.Instance.Format("Apps_UpdatesCount", Updates.Count);
        }
        catch (Exception ex) when (IsRunFailure(ex))
        {
            StatusMessage = Loc.Instance.Format("Apps_QueryFailed", ex.Message);
        }
        finally
        {
            IsQuerying = false;
            OnSelectionChanged();
        }
    }

    /// <summary>Güncellemelerde tümünü seçer ya da seçimi kaldırır.</summary>
    [RelayCommand]
    private void SelectAllUpdates()
    {
        // Toggles the selection: if any row is unticked, all are ticked, otherwise all are
        // cleared. For example, with 3 rows and 2 ticked, all 3 become ticked; a second press
        // clears them.
        var select = Updates.Any(u => !u.IsSelected);
        foreach (var item in Updates) item.IsSelected = select;
    }

    private bool CanUpgrade() => _winget is not null && IsIdle && UpdatesSelectedCount > 0;

    /// <summary>Seçili güncellemeleri kurar.</summary>
    [RelayCommand(CanExecute = nameof(CanUpgrade))]
    private Task UpgradeAsync()
    {
        var items = Updates.Where(i => i.IsSelected).Select(i => (i.Id, i.Name)).ToList();
        return RunQueueAsync(QueueKind.Upgrade, items);
    }

    /// <summary>Çalışma zamanı bileşenlerinin durumunu denetler.</summary>
    private void RefreshComponents()
    {
        // On a read failure the list holds only the components added before the exception.
        Components.Clear();
        try
        {
            // RuntimeComponents.Check runs synchronously on the calling thread. Each row gets
            // InstallComponentCommand for its own install button.
            foreach (var component in RuntimeComponents.Check()) Components.Add(new ComponentItem(component, InstallComponentCommand));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            AppLog.Warn("Bileşen denetimi okunamadı.", ex);
            StatusMessage = Loc.Instance.Format("Apps_QueryFailed", ex.Message);
        }

        // Raised by hand because the collection was replaced, which also affects
        // InstallMissingComponents availability.
        OnPropertyChanged(nameof(HasMissingComponents));
    }

    /// <summary>
    /// Enabled only for a component row that is not installed.
    /// </summary>
    private bool CanInstallComponent(ComponentItem? item) => _winget is not null && IsIdle && item is { Installed: false };

    /// <summary>Bileşenler sekmesinden tek bileşen kurar.</summary>
    [RelayCommand(CanExecute = nameof(CanInstallComponent))]
    private Task InstallComponentAsync(ComponentItem? item) =>
        item is null ? Task.CompletedTask : RunQueueAsync(QueueKind.Install, [(item.Component.WingetId, item.Name)]);

    private bool CanInstallMissing() => _winget is not null && IsIdle && HasMissingComponents;

    /// <summary>Eksik zorunlu bileşen varsa hepsini kurar.</summary>
    [RelayCommand(CanExecute = nameof(CanInstallMissing))]
    private Task InstallMissingComponentsAsync()
    {
        // Queues every component not installed, using each one's winget id.
        var items = Components.Where(c => !c.Installed).Select(c => (c.Component.WingetId, c.Name)).ToList();
        return RunQueueAsync(QueueKind.Install, items);
    }

    /// <summary>Sekmedeki listeyi yeniler.</summary>
    [RelayCommand(CanExecute = nameof(CanQuery))]
    private async Task RefreshAsync()
    {
        // Components are rechecked even without winget, because the check does not use winget.
        RefreshComponents();
        if (_winget is null) return;

        // The Updates tab reloads updates; every other tab reloads the installed list.
        if (SelectedTab == AppsTab.Updates) await LoadUpdatesAsync().ConfigureAwait(true);
        else await LoadInstalledAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Depends only on IsBusy; StopQueueCommand is re-evaluated through IsBusy's generated
    /// notifications.
    /// </summary>
    private bool CanStop() => IsBusy;

    /// <summary>Çalışan kuyruğu bir sonraki paketten önce durdurur.</summary>
    [RelayCommand(CanExecute = nameof(CanStop))]
    private void StopQueue()
    {
        // Does not end the package that is running; the loop skips every package after it.
        _stopRequested = true;
        BusyText = Loc.Instance["Apps_Stopping"];
    }

    // ---------------------------------------------------------------- kuyruk

    private enum QueueKind { Install, Uninstall, Upgrade }

    /// <summary>
    /// Runs one confirmed queue of winget operations. Each package's outcome is written onto its
    /// rows, and the affected lists are reloaded afterwards.
    /// </summary>
    private async Task RunQueueAsync(QueueKind kind, IReadOnlyList<(string Id, string Name)> items)
    {
        // Repeats the CanExecute guards because several commands share this path; an empty list
        // returns without showing any dialog.
        if (_winget is null || items.Count == 0 || !IsIdle) return;

        // Picks the localization keys and dialog kind for the operation. Uninstall is shown as
        // Danger; install is the default arm.
        var (title, body, action, note, dialog, busyKey, doneKey) = kind switch
        {
            QueueKind.Uninstall => ("Apps_ConfirmUninstall_Title", "Apps_ConfirmUninstall_Body", "Apps_Uninstall", "Apps_ConfirmUninstall_Note", DialogKind.Danger, "Apps_Busy_Uninstall", "Apps_Done_Uninstall"),
            QueueKind.Upgrade => ("Apps_ConfirmUpgrade_Title", "Apps_ConfirmUpgrade_Body", "Apps_Upgrade", "Apps_ConfirmUpgrade_Note", DialogKind.Warning, "Apps_Busy_Upgrade", "Apps_Done_Upgrade"),
            _ => ("Apps_ConfirmInstall_Title", "Apps_ConfirmInstall_Body", "Apps_Install", "Apps_ConfirmInstall_Note", DialogKind.Warning, "Apps_Busy_Install", "Apps_Done_Install"),
        };

        // Lists every package as "Name  (Id)" so the user sees exactly what will run.
        var confirmed = _dialogs.Show(new DialogRequest(
            Loc.Instance[title],
            Loc.Instance.Format(body, items.Count),
            Loc.Instance[action],
            Loc.Instance["Dialog_Cancel"],
            dialog,
            items.Select(i => $"{i.Name}  ({i.Id})").ToList(),
            Loc.Instance[note]));
        // On cancel nothing changes, and selections stay as they were.
        if (!confirmed) return;

        IsBusy = true;
        // Clears a stop request left over from an earlier queue.
        _stopRequested = false;
        var succeeded = 0;
        var failures = new List<string>();
        var skipped = 0;
        // Progress<T> captures the current synchronization context, so LiveText updates from
        // winget output are posted back to the UI thread.
        var progress = new Progress<string>(s => LiveText = s);

        AppLog.Info($"Uygulama kuyruğu başladı: {kind}, {items.Count} paket ({string.Join(", ", items.Select(i => i.Id))}).");
        try
        {
            for (var i = 0; i < items.Count; i++)
            {
                // The remaining packages count as skipped. For example, with 5 items and a stop
                // during the second, the check at i = 2 gives 3 skipped.
                if (_stopRequested)
                {
                    skipped = items.Count - i;
                    break;
                }

                var (id, name) = items[i];
                // Shows the package name and its 1-based position, such as 2 of 5.
                BusyText = Loc.Instance.Format(busyKey, name, i + 1, items.Count);
                // Clears the previous package's output so it does not show under the new one.
                LiveText = null;

                string? failure;
                try
                {
                    var command = kind switch
                    {
                        QueueKind.Uninstall => WingetCommand.Uninstall(id),
                        QueueKind.Upgrade => WingetCommand.Upgrade(id),
                        _ => WingetCommand.Install(id),
                    };
                    var result = await _winget.RunAsync(command, progress).ConfigureAwait(true);
                    // An exit code that WingetErrors treats as already done is not a failure, even
                    // though the run did not succeed.
                    failure = result.Succeeded || WingetErrors.IsAlreadyDone(result.ExitCode) ? null : Describe(result);
                    // Already-done results count as successes, with a message specific to that
                    // code when DescribeKey gives one and the plain done text otherwise. The
                    // continue skips the generic success branch.
                    if (failure is null && !result.Succeeded)
                    {
                        SetResult(id, Loc.Instance[WingetErrors.DescribeKey(result.ExitCode) ?? doneKey], failed: false);
                        succeeded++;
                        continue;
                    }
                }
                catch (Exception ex) when (IsRunFailure(ex) || ex is ArgumentException)
                {
                    failure = ex.Message;
                }

                if (failure is null)
                {
                    succeeded++;
                    SetResult(id, Loc.Instance[doneKey], failed: false);
                }
                else
                {
                    // Each failure is prefixed with the package name for the summary dialog.
                    failures.Add(name + ": " + failure);
                    SetResult(id, failure, failed: true);
                }
            }
        }
        finally
        {
            // Resets the busy state even if an unexpected exception escapes the loop; in that case
            // the summary and reloads are skipped.
            IsBusy = false;
            BusyText = null;
            LiveText = null;
        }

        AppLog.Info($"Uygulama kuyruğu bitti: {succeeded} başarılı, {failures.Count} başarısız, {skipped} atlandı.");
        // The failure list and the Warning kind appear only when at least one package failed.
        _dialogs.Show(new DialogRequest(
            Loc.Instance[title],
            Loc.Instance.Format("Apps_ResultBody", succeeded, failures.Count, skipped),
            Loc.Instance["Dialog_Ok"],
            null,
            failures.Count == 0 ? DialogKind.Info : DialogKind.Warning,
            failures.Count == 0 ? null : failures,
            null));

        // Reloads run after IsBusy is cleared, because the loaders need IsIdle-based commands to
        // re-enable afterwards.
        RefreshComponents();
        await LoadInstalledAsync().ConfigureAwait(true);
        // Updates are reloaded if the list was ever loaded, or after an upgrade queue so upgraded
        // packages disappear from it.
        if (_updatesLoaded || kind == QueueKind.Upgrade) await LoadUpdatesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Writes the outcome onto every row with the same id (case-insensitive) across catalog,
    /// search, installed and updates lists, and unticks it. This keeps the same package consistent
    /// on every tab.
    /// </summary>
    private void SetResult(string id, string text, bool failed)
    {
        foreach (var item in _catalog.Concat(SearchResults).Where(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            item.ResultText = text;
            item.ResultFailed = failed;
            item.IsSelected = false;
        }

        foreach (var item in _installed.Concat(Updates).Where(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            item.ResultText = text;
            item.ResultFailed = failed;
            item.IsSelected = false;
        }
    }

    // ---------------------------------------------------------------- yardımcılar

    /// <summary>
    /// Raised after any selection change or list rebuild. It refreshes counts, button texts and the
    /// empty-state flags, and re-evaluates the four selection-based commands.
    /// </summary>
    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(CatalogSelectedCount));
        OnPropertyChanged(nameof(SearchSelectedCount));
        OnPropertyChanged(nameof(InstalledSelectedCount));
        OnPropertyChanged(nameof(UpdatesSelectedCount));
        OnPropertyChanged(nameof(InstallCatalogText));
        OnPropertyChanged(nameof(InstallSearchText));
        OnPropertyChanged(nameof(UninstallText));
        OnPropertyChanged(nameof(UpgradeText));
        OnPropertyChanged(nameof(HasNoUpdates));
        OnPropertyChanged(nameof(HasNoSearchResults));

        InstallCatalogCommand.NotifyCanExecuteChanged();
        InstallSearchCommand.NotifyCanExecuteChanged();
        UninstallCommand.NotifyCanExecuteChanged();
        UpgradeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Prefers the localized text for a known exit code. Otherwise it formats the code as 8 hex
    /// digits with winget's last message; for example, -1 becomes "0xFFFFFFFF".
    /// </summary>
    private static string Describe(WingetResult result)
    {
        var key = WingetErrors.DescribeKey(result.ExitCode);
        return key is null
            ? Loc.Instance.Format("Apps_Err_Code", "0x" + result.ExitCode.ToString("X8", System.Globalization.CultureInfo.InvariantCulture), result.LastMessage)
            : Loc.Instance[key];
    }

    /// <summary>
    /// The exception types treated as an expected winget run failure, including cancellation;
    /// callers report them instead of letting them propagate.
    /// </summary>
    private static bool IsRunFailure(Exception ex) =>
        ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException or OperationCanceledException;
}
