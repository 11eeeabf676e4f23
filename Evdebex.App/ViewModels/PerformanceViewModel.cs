/*
 * Drives the performance page. It previews each catalog optimization on a background thread,
 * groups the results by tab, and applies or reverts them after a confirmation dialog. It also
 * lists and toggles programs that start with Windows. Loads and commands share `_loadVersion`,
 * which lets a late scan see that it is stale and drop its results. Every mutating command runs
 * through `RunAsync`, which sets `IsBusy` and so disables the other commands until it finishes. A
 * command then refreshes the affected row or list, so the row shows the new state and its revert
 * id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;
using Evdebex.Optimization.Catalog;
using Evdebex.Optimization.Pipeline;
using Evdebex.SystemOps.Startup;

namespace Evdebex.App.ViewModels;

/// <summary>Performance page: allow-listed optimizations (gaming/system/advanced) + startup apps.</summary>
public sealed partial class PerformanceViewModel : PageViewModel
{
    private readonly ChangeServices _services;
    private readonly IDialogService _dialogs;
    private readonly IShellHost _host;
    private readonly string _descriptionKey = "Performance_Desc";
    /// <summary>
    /// Every action that applies to the profile, across all tabs. `VisibleActions` is rebuilt from
    /// this list by `ShowTab`, so it is never edited on its own.
    /// </summary>
    private readonly List<ActionItemViewModel> _items = [];
    /// <summary>
    /// Built once on first load and reused afterwards, since `LoadAsync` assigns it with `??=`.
    /// </summary>
    private SystemProfile? _profile;
    /// <summary>
    /// Load generation counter. `LoadAsync` and `OnDeactivated` increment it, and each load
    /// compares its captured value after every await. For example, a load that captured 3 and finds
    /// 4 returns without touching any collection.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty] private PerformanceTab _selectedTab;

    /// <summary>
    /// Toggling this re-evaluates `CanRun` for every command, so all buttons grey out while one
    /// operation is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand), nameof(RevertCommand), nameof(ApplyAllCommand),
        nameof(ToggleStartupCommand), nameof(RevertStartupCommand), nameof(RefreshCommand))]
    private bool _isBusy;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _hiddenText;
    [ObservableProperty] private string? _startupSummary;

    public ObservableCollection<ActionItemViewModel> VisibleActions { get; } = [];
    public ObservableCollection<StartupItemViewModel> StartupItems { get; } = [];

    public PerformanceViewModel(ChangeServices services, IDialogService dialogs, IShellHost host)
        : base("Performance", "Nav_Performance", "\uEC4A")
    {
        _services = services;
        _dialogs = dialogs;
        _host = host;
    }

    public string Description => Loc.Instance[_descriptionKey];

    /// <summary>False when no change runner is available.</summary>
    public bool IsAvailable => _services.Runner is not null;

    /// <summary>Banner text when the journal reports an error.</summary>
    public string? Banner => _services.JournalError is { } error ? Loc.Instance.Format("Perf_DbError", error) : null;

    /// <summary>Creates automatic restore points before risky changes.</summary>
    public bool RestorePointForRiskyChanges
    {
        get => _host.Settings.RestorePointForRiskyChanges;
        // The host persists the change and returns an error text on failure. The notification is
        // raised in either case, so bound controls read the value back from the host settings
        // rather than keeping what was typed.
        set
        {
            if (value == _host.Settings.RestorePointForRiskyChanges) return;
            var error = _host.UpdateSettings(s => s.RestorePointForRiskyChanges = value);
            if (error is not null) StatusMessage = error;
            OnPropertyChanged(nameof(RestorePointForRiskyChanges));
        }
    }

    public bool IsStartupTab => SelectedTab == PerformanceTab.Startup;

    public bool IsActionsTab => SelectedTab != PerformanceTab.Startup;

    /// <summary>
    /// The key is built from the enum name, so `PerformanceTab.Gaming` looks up
    /// "PerfTab_Gaming_Hint".
    /// </summary>
    public string TabHint => Loc.Instance["PerfTab_" + SelectedTab + "_Hint"];

    public override void RefreshTexts()
    {
        base.RefreshTexts();
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(Banner));
        OnPropertyChanged(nameof(TabHint));
        // Rows cache localized text, so each one has to rebuild it after a language switch.
        foreach (var item in _items) item.RefreshTexts();
        UpdateHiddenText();
        // Startup rows are rebuilt by a rescan, but only if the list was already loaded; otherwise
        // the first visit to the tab loads it.
        if (StartupItems.Count > 0) _ = LoadStartupAsync();
    }

    public override void OnActivated() => _ = LoadAsync();

    public override void OnDeactivated()
    {
        // Bumping the generation makes any scan still in flight discard its results instead of
        // filling the lists of an inactive page.
        _loadVersion++;
        _items.Clear();
        VisibleActions.Clear();
        StartupItems.Clear();
        StatusMessage = null;
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RefreshAsync()
    {
        StatusMessage = null;
        await LoadAsync();
        // The startup list is rescanned only while its tab is showing. On other tabs it stays as
        // it is until the tab is selected or the page reloads.
        if (IsStartupTab) await LoadStartupAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task ApplyAsync(ActionItemViewModel? item)
    {
        if (item is null || _services.Runner is not { } runner) return;
        await RunAsync(async ct =>
        {
            // A fresh preview is read just before asking, so the dialog shows the current values
            // rather than those from the last page load.
            var preview = await Task.Run(() => runner.PreviewAsync(item.Action, ct), ct);
            item.Update(preview);
            // Nothing is left to change, so the dialog is skipped and only a status line is shown.
            if (preview.IsFullyApplied)
            {
                StatusMessage = Loc.Instance.Format("Perf_AlreadyApplied", item.Title);
                return;
            }

            var useRp = WantsRestorePoint(item.Action);
            if (!_dialogs.Show(BuildConfirm(item, preview, useRp))) return;
            var result = await ApplyWithRestorePointFallbackAsync(runner, item.Action, item.Title, useRp, ct);
            Report(item.Title, item.Action.RequiresRestart, result);
            await RefreshItemAsync(item, ct);
        });
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task ApplyAllAsync()
    {
        if (_services.Runner is not { } runner) return;
        // Only rows of the current tab that can still be applied are included. Items on other tabs
        // are never touched by this command.
        var pending = VisibleActions.Where(i => i.CanApply).ToList();
        if (pending.Count == 0)
        {
            _dialogs.Show(new DialogRequest(Loc.Instance["Perf_ApplyAll"], Loc.Instance["Perf_NothingPending"],
                Loc.Instance["Dialog_Ok"]));
            return;
        }

        // The batch is announced as using a restore point if at least one pending item would want
        // one on its own.
        var useRp = pending.Any(i => WantsRestorePoint(i.Action));
        var notes = new List<string>();
        if (pending.Any(i => i.NeedsAdministrator)) notes.Add(Loc.Instance["Confirm_AdminNote"]);
        if (pending.Any(i => i.RequiresRestart)) notes.Add(Loc.Instance["Perf_RestartNote"]);
        if (useRp) notes.Add(Loc.Instance["Perf_RestorePointNote"]);
        if (!_dialogs.Show(new DialogRequest(Loc.Instance["Perf_ApplyAll"],
                Loc.Instance.Format("Perf_ApplyAllBody", pending.Count),
                Loc.Instance["Perf_Apply"], Loc.Instance["Dialog_Cancel"],
                pending.Any(i => i.IsRisky) ? DialogKind.Warning : DialogKind.Info,
                pending.Select(i => $"{i.Title} — {i.RiskText}").ToList(),
                notes.Count > 0 ? string.Join(Environment.NewLine, notes) : null)))
        {
            return;
        }

        await RunAsync(async ct =>
        {
            var ok = 0;
            var failures = new List<string>();
            var restart = false;
            // At most one restore point is created per batch. If none is wanted, the flag starts
            // as already done.
            var rpDone = !useRp;
            foreach (var item in pending)
            {
                // With the setting on and items A (no risk), B and C (risky), A runs without a
                // restore point, B requests one, and C skips it once B has run.
                var itemRp = !rpDone && WantsRestorePoint(item.Action);
                var result = await ApplyWithRestorePointFallbackAsync(runner, item.Action, item.Title, itemRp, ct);
                // A cancelled restore point does not count as done, so the next risky item asks
                // for one again.
                rpDone |= itemRp && result.Outcome != RunOutcome.RestorePointFailed;
                await RefreshItemAsync(item, ct);
                // Applied items are counted, and denied elevation is reported as its own failure.
                // Items already applied count neither as success nor as failure.
                switch (result.Outcome)
                {
                    case RunOutcome.Applied:
                        ok++;
                        restart |= item.Action.RequiresRestart;
                        break;
                    case RunOutcome.ElevationDenied:
                        failures.Add($"{item.Title}: {Loc.Instance["Perf_ElevationDenied"]}");
                        break;
                    case RunOutcome.NothingToDo:
                        break;
                    default:
                        failures.Add($"{item.Title}: {OperationFlows.DescribeFailure(result)}");
                        break;
                }

                // When a restore point is required but could not be made, the rest of the batch is
                // abandoned. Items not yet reached are not listed in the result.
                if (result.Outcome == RunOutcome.RestorePointFailed) break;
            }

            var message = Loc.Instance.Format("Perf_BatchResult", ok, failures.Count);
            if (restart) message += " " + Loc.Instance["Perf_RestartNeeded"];
            // A clean run only updates the status line. Any failure opens a danger dialog listing
            // each failed title with its reason.
            if (failures.Count == 0)
            {
                StatusMessage = message;
            }
            else
            {
                _dialogs.Show(new DialogRequest(Loc.Instance["Perf_ApplyAll"], message,
                    Loc.Instance["Dialog_Ok"], null, DialogKind.Danger, failures));
            }
        });
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RevertAsync(ActionItemViewModel? item)
    {
        // Rows without a recorded operation have nothing to undo.
        if (item?.RevertOperationId is not { } opId) return;
        // The row is re-read only when a revert was actually attempted, so a declined confirmation
        // leaves it unchanged. The refresh's busy text replaces the revert's outcome line, which is
        // put back once the refresh has cleared it.
        if (await RevertOperationAsync(opId, item.Title, item.NeedsAdministrator))
        {
            var message = StatusMessage;
            await RunAsync(ct => RefreshItemAsync(item, ct));
            StatusMessage ??= message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task ToggleStartupAsync(StartupItemViewModel? item)
    {
        if (item is null || !item.CanToggle || _services.Runner is not { } runner) return;
        // The toggle always targets the opposite of the entry's current state.
        var action = new StartupToggleAction(item.Entry, enable: !item.IsEnabled);
        var title = Loc.Instance.Format(action.TitleKey, item.Name);
        var notes = new List<string>();
        if (item.NeedsAdministrator) notes.Add(Loc.Instance["Confirm_AdminNote"]);
        if (!_dialogs.Show(new DialogRequest(title,
                Loc.Instance[action.DescriptionKey] + Environment.NewLine + Environment.NewLine
                + Loc.Instance[action.SideEffectsKey],
                Loc.Instance[action.Enable ? "Startup_Enable" : "Startup_Disable"],
                Loc.Instance["Dialog_Cancel"], DialogKind.Info,
                [item.Command, item.LocationText],
                notes.Count > 0 ? string.Join(Environment.NewLine, notes) : null)))
        {
            return;
        }

        await RunAsync(async ct =>
        {
            var result = await Task.Run(
                () => runner.ApplyAsync(action, title, new RunOptions(useRestorePoint: false), ct), ct);
            Report(title, false, result);
        });
        // Runs outside `RunAsync` and after it, so the list is rescanned even when the apply
        // failed.
        await LoadStartupAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RevertStartupAsync(StartupItemViewModel? item)
    {
        if (item?.RevertOperationId is not { } opId) return;
        if (await RevertOperationAsync(opId, item.Name, item.NeedsAdministrator))
            await LoadStartupAsync();
    }

    private bool CanRun() => !IsBusy && IsAvailable;

    partial void OnSelectedTabChanged(PerformanceTab value)
    {
        OnPropertyChanged(nameof(IsStartupTab));
        OnPropertyChanged(nameof(IsActionsTab));
        OnPropertyChanged(nameof(TabHint));
        ShowTab();
        // The startup scan is lazy: it first runs when the tab is opened with an empty list.
        if (value == PerformanceTab.Startup && StartupItems.Count == 0) _ = LoadStartupAsync();
    }

    /// <summary>A restore point is wanted only when the setting is on and the action carries a risk.</summary>
    private bool WantsRestorePoint(IOptimizationAction action)
        => _host.Settings.RestorePointForRiskyChanges && action.Risk != RiskLevel.Low;

    /// <summary>
    /// Assembles the single-item confirmation. The warning style is used for risky items, and notes
    /// are added for admin rights, restart and restore point.
    /// </summary>
    private static DialogRequest BuildConfirm(ActionItemViewModel item, ActionPreview preview, bool useRp)
    {
        var notes = new List<string>();
        if (preview.NeedsAdministrator) notes.Add(Loc.Instance["Confirm_AdminNote"]);
        if (item.RequiresRestart) notes.Add(Loc.Instance["Perf_RestartNote"]);
        if (useRp) notes.Add(Loc.Instance["Perf_RestorePointNote"]);

        // Only changes that are not yet in place are listed, each as the target on one line and
        // "now → after" values on the next.
        var details = preview.Changes.Where(c => !c.AlreadyApplied)
            .Select(c => $"{TargetLabels.For(c.Target)}\n{Loc.Instance["Perf_Now"]}: {c.CurrentText}  →  {Loc.Instance["Perf_After"]}: {c.DesiredText}")
            .ToList();

        return new DialogRequest(
            Loc.Instance.Format("Perf_ConfirmTitle", item.Title),
            item.Description + Environment.NewLine + Environment.NewLine
            + $"{Loc.Instance["Perf_SideEffects"]}: {item.SideEffects}",
            Loc.Instance["Perf_Apply"], Loc.Instance["Dialog_Cancel"],
            item.IsRisky ? DialogKind.Warning : DialogKind.Info,
            details,
            notes.Count > 0 ? string.Join(Environment.NewLine, notes) : null);
    }

    /// <summary>Applies with the restore-point fallback. See <see cref="OperationFlows"/>.</summary>
    private Task<RunResult> ApplyWithRestorePointFallbackAsync(
        OperationRunner runner, IOptimizationAction action, string title, bool useRp, CancellationToken ct)
        => OperationFlows.ApplyWithRestorePointFallbackAsync(runner, _dialogs, action, title, useRp, ct);

    private void Report(string title, bool restart, RunResult result)
    {
        // A status line is set only when the shared reporter returns one instead of showing a
        // dialog.
        if (OperationFlows.ReportApply(_dialogs, title, restart, result) is { } message) StatusMessage = message;
    }

    /// <summary>Reverts an operation after confirmation; true only when a run was attempted.</summary>
    private async Task<bool> RevertOperationAsync(long opId, string title, bool needsAdmin)
    {
        // A declined confirmation returns false before any busy state is entered.
        if (!OperationFlows.ConfirmRevert(_services, _dialogs, opId, title, needsAdmin)) return false;
        var attempted = false;
        await RunAsync(async ct =>
        {
            (attempted, var message) = await OperationFlows.RevertAsync(_services, _dialogs, opId, title, ct);
            if (message is not null) StatusMessage = message;
        });
        return attempted;
    }

    /// <summary>
    /// Serializes page operations. It sets the busy state, shows the "Busy" text and always clears
    /// the busy flag in `finally`. The token passed in is `CancellationToken.None`, so the work is
    /// never cancelled from here.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> work)
    {
        IsBusy = true;
        StatusMessage = Loc.Instance["Busy"];
        try
        {
            await work(CancellationToken.None);
            // No outcome message came back: drop "Busy".
            if (StatusMessage == Loc.Instance["Busy"]) StatusMessage = null;
        }
        catch (Exception ex)
        {
            AppLog.Error("Performans işlemi başarısız.", ex);
            // Any exception clears the status line and opens an error dialog with the exception
            // message.
            StatusMessage = null;
            _dialogs.Show(new DialogRequest(Loc.Instance["History_Error"], ex.Message,
                Loc.Instance["Dialog_Ok"], null, DialogKind.Danger));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadAsync()
    {
        if (_services.Runner is not { } runner) return;
        var version = ++_loadVersion;
        IsLoading = true;
        try
        {
            // Building the profile runs off the UI thread, and the result is reused for every
            // later load.
            _profile ??= await Task.Run(SystemProfileFactory.Create);
            if (version != _loadVersion) return;

            // Actions that do not apply to this machine are left out here and are counted
            // separately by `UpdateHiddenText`.
            var applicable = PerformanceCatalog.All.Where(a => a.IsApplicable(_profile)).ToList();
            var revertible = RevertibleByAction();
            var previews = await Task.Run(async () =>
            {
                var list = new List<(CatalogAction Action, ActionPreview? Preview, string? ReadError)>();
                foreach (var action in applicable)
                {
                    // A `ChangeException` while reading one action becomes a per-row read error,
                    // so a single unreadable setting does not stop the whole page from loading.
                    // Other exceptions abort the load and reach the outer catch.
                    try { list.Add((action, await runner.PreviewAsync(action, CancellationToken.None), null)); }
                    catch (ChangeException ex) { list.Add((action, null, ex.Message)); }
                }

                return list;
            }).ConfigureAwait(true);
            if (version != _loadVersion) return;

            _items.Clear();
            foreach (var (action, preview, readError) in previews)
            {
                var vm = new ActionItemViewModel(action);
                if (preview is not null) vm.Update(preview);
                else vm.SetReadError(readError ?? "?");
                // Attaches the latest revertible operation id for this action, or null if there is
                // none.
                vm.RevertOperationId = revertible.GetValueOrDefault(action.Id);
                _items.Add(vm);
            }

            // Recomputes the visible rows for whichever tab is selected now, since the user may
            // have switched tabs during the load.
            ShowTab();
        }
        catch (Exception ex)
        {
            AppLog.Error("Performans sayfası yüklenemedi.", ex);
            StatusMessage = ex.Message;
        }
        finally
        {
            // Only the current generation clears the loading flag, so an outdated load cannot hide
            // the indicator of a newer one.
            if (version == _loadVersion) IsLoading = false;
        }
    }

    private async Task LoadStartupAsync()
    {
        // Captures the generation without incrementing it. A deactivation or a new page load
        // during the scan still makes this result stale.
        var version = _loadVersion;
        try
        {
            IsLoading = true;
            var entries = await Task.Run(StartupScanner.Scan).ConfigureAwait(true);
            if (version != _loadVersion) return;

            var revertible = RevertibleByAction();
            StartupItems.Clear();
            foreach (var entry in entries)
            {
                StartupItems.Add(new StartupItemViewModel(entry)
                {
                    RevertOperationId = revertible.GetValueOrDefault("startup." + entry.Id)
                });
            }

            // The summary counts enabled entries, disabled entries, and entries whose file does
            // not exist.
            StartupSummary = Loc.Instance.Format("Startup_Summary",
                entries.Count(e => e.Enabled), entries.Count(e => !e.Enabled),
                entries.Count(e => !e.FileExists));
        }
        catch (Exception ex)
        {
            AppLog.Error("Başlangıç öğeleri okunamadı.", ex);
            StatusMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Re-reads one row after an apply or revert. The revert id is looked up again because the
    /// operation just run may now be the latest one to undo.
    /// </summary>
    private async Task RefreshItemAsync(ActionItemViewModel item, CancellationToken ct)
    {
        if (_services.Runner is not { } runner) return;
        try
        {
            item.Update(await Task.Run(() => runner.PreviewAsync(item.Action, ct), ct));
        }
        catch (ChangeException ex)
        {
            // A read failure marks the row instead of throwing, so a batch keeps going after an
            // item whose state cannot be read.
            item.SetReadError(ex.Message);
        }

        item.RevertOperationId = RevertibleByAction().GetValueOrDefault(item.Action.Id);
    }

    /// <summary>Latest revertible operation id per catalog action. See <see cref="OperationFlows"/>.</summary>
    private Dictionary<string, long?> RevertibleByAction() => OperationFlows.RevertibleByAction(_services);

    private void ShowTab()
    {
        VisibleActions.Clear();
        // On the startup tab the action list stays empty, because its rows are shown from
        // `StartupItems`.
        if (SelectedTab != PerformanceTab.Startup)
        {
            // Any tab other than Gaming or Advanced maps to the Quick category.
            var category = SelectedTab switch
            {
                PerformanceTab.Gaming => OptimizationCategory.Gaming,
                PerformanceTab.Advanced => OptimizationCategory.Advanced,
                _ => OptimizationCategory.Quick
            };
            foreach (var item in _items.Where(i => i.Action.Category == category)) VisibleActions.Add(item);
        }

        UpdateHiddenText();
    }

    private void UpdateHiddenText()
    {
        // No hint is shown before the profile exists or while the startup tab is selected.
        if (_profile is null || SelectedTab == PerformanceTab.Startup)
        {
            HiddenText = null;
            return;
        }

        var category = SelectedTab switch
        {
            PerformanceTab.Gaming => OptimizationCategory.Gaming,
            PerformanceTab.Advanced => OptimizationCategory.Advanced,
            _ => OptimizationCategory.Quick
        };
        // Counts actions of this tab's category that were skipped as not applicable to the
        // profile. For example, two skipped Gaming actions yield the "Perf_Hidden" text formatted
        // with 2.
        var hidden = PerformanceCatalog.All.Count(a => a.Category == category && !a.IsApplicable(_profile));
        HiddenText = hidden > 0 ? Loc.Instance.Format("Perf_Hidden", hidden) : null;
    }
}
