/*
 * Keeps an observable list of recent journal operations and turns user commands into revert or
 * cleanup calls on the shared change services. Every state-changing command follows the same path.
 * A confirmation dialog comes first, then RunAsync sets IsBusy, which disables every command
 * button through the generated CanExecute notifications, runs the work, shows any failure in a
 * dialog, and always ends in Reload. Revert calls run on the thread pool through Task.Run, and
 * ConfigureAwait(true) resumes on the captured context, so Operations and StatusMessage are
 * updated back on the calling thread. When the reverter reports a conflict, a second, forced call
 * is made only if the user agrees. Reload rebuilds the rows and restores the selection by Id.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.Backup;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;

namespace Evdebex.App.ViewModels;

/// <summary>
/// The change journal as seen by the user: every recorded action, with its
/// status, whether it can still be reverted, and the atomic revert actions.
/// </summary>
/// <remarks>
/// Construct with <paramref name="services"/> created once and shared with
/// every recording VM: a second open of the journal would risk two writers.
/// </remarks>
public sealed partial class HistoryViewModel : PageViewModel
{
    /// <summary>
    /// Journal may be null; IsAvailable, CanRun and each command check it before use, while
    /// Reverter and Executor are used without such a check.
    /// </summary>
    private readonly ChangeServices _services;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Read through Loc on every access of Description, so a language switch followed by
    /// RefreshTexts picks up the new text.
    /// </summary>
    private readonly string _descriptionKey = "History_Desc";

    /// <summary>
    /// The most recent recorded operations, as returned by the journal.
    /// Empty when the journal could not be created.
    /// </summary>
    public ObservableCollection<OperationItemViewModel> Operations { get; } = [];

    /// <summary>Builds the page over the already-created change services.</summary>
    public HistoryViewModel(
        ChangeServices services,
        IDialogService dialogs)
        : base("History", "Nav_History", "\uE81C")
    {
        _services = services;
        _dialogs = dialogs;
    }

    /// <summary>The short description under the canonical page title.</summary>
    public string Description => Loc.Instance[_descriptionKey];

    /// <summary>True when the journal exists and the page can do anything.</summary>
    public bool IsAvailable => _services.Journal is not null;

    /// <summary>True when there is at least one operation to show.</summary>
    public bool HasOperations => Operations.Count > 0;

    /// <summary>True when the journal is usable but still empty.</summary>
    public bool IsEmpty => IsAvailable && Operations.Count == 0;

    /// <summary>True when an operation row is selected.</summary>
    public bool HasSelection => Selected is not null;

    /// <summary>
    /// The journal error when local storage is broken, otherwise the number
    /// of operations that an interruption left half-applied, otherwise null.
    /// </summary>
    public string? Banner
    {
        get
        {
            // A storage error takes priority over the interrupted count: when both are present,
            // only the error is shown.
            if (_services.JournalError is { } error)
            {
                return Loc.Instance.Format("History_DbError", error);
            }

            // A count of zero or below hides the banner by returning null rather than reporting
            // zero interrupted operations.
            if (_services.InterruptedOnStartup <= 0)
            {
                return null;
            }

            return Loc.Instance.Format(
                "History_Interrupted",
                _services.InterruptedOnStartup);
        }
    }

    /// <summary>Rebuilds localized texts and reloads the operations.</summary>
    public override void RefreshTexts()
    {
        base.RefreshTexts();

        // Description and Banner are computed from Loc when read, so raising these notifications
        // is what makes the bound view read them again in the new language.
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(Banner));

        // Reload would raise only the list notifications without a journal, so it is skipped; with
        // one, every row view model is rebuilt from the records.
        if (_services.Journal is not null)
        {
            Reload();
        }
    }

    /// <summary>
    /// Reloads on every visit so the list can never be stale relative to the
    /// database — two applies would otherwise show an incoherent journal.
    /// </summary>
    /// <devdoc>
    /// A failed reload is reported on the status line. Clicking Refresh is
    /// the explicit signal that the user wants another attempt.
    /// </devdoc>
    public override void OnActivated() => Reload();

    /// <summary>Releases the detail panel and the row references.</summary>
    public override void OnDeactivated()
    {
        // Clearing Selected means the next Reload finds no previous Id to keep and selects the
        // first row. For example, leaving with #7 selected and coming back selects whichever row
        // comes first.
        Selected = null;
        Operations.Clear();
        StatusMessage = null;
    }

    /// <summary>
    /// CanRevertSelected reads Selected.CanRevert, so the two selection-based commands must
    /// re-query when the row changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(
        nameof(RevertSelectedCommand),
        nameof(RevertSinceCommand))]
    private OperationItemViewModel? _selected;

    /// <summary>
    /// Setting IsBusy in RunAsync re-queries CanExecute on every listed command, so their buttons
    /// are disabled together while work runs and enabled again afterwards.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(
        nameof(RevertSelectedCommand),
        nameof(RevertSinceCommand),
        nameof(RevertLastCommand),
        nameof(EmergencyRevertCommand),
        nameof(ClearFinishedCommand),
        nameof(RefreshCommand))]
    private bool _isBusy;

    /// <summary>
    /// Holds the busy text, a result summary, or a read error; RunAsync compares it against the
    /// busy text to tell whether the work left a message of its own.
    /// </summary>
    [ObservableProperty]
    private string? _statusMessage;

    [RelayCommand(CanExecute = nameof(CanRun))]
    [SuppressMessage(
        "Style",
        "IDE0051:Remove unused private members",
        Justification = "Commands are consumed by XAML bindings.")]
    private void Refresh()
    {
        // Cleared first so an old result does not linger; a read failure inside Reload can still
        // set it again.
        StatusMessage = null;
        Reload();
    }

    /// <summary>
    /// Reverts the selected operation after confirmation. When the reverter
    /// reports a conflict, the user is asked whether to force the revert;
    /// declining leaves the conflict unreported beyond that question.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRevertSelected))]
    [SuppressMessage(
        "Style",
        "IDE0051:Remove unused private members",
        Justification = "Commands are consumed by XAML bindings.")]
    private async Task RevertSelectedAsync()
    {
        // Captured into a local because RunAsync's Reload reassigns Selected, while the retry and
        // the report must still refer to this operation.
        OperationItemViewModel? item = Selected;
        if (item is null)
        {
            return;
        }

        // Cancelling ends the command before IsBusy is set or anything is reverted; the admin note
        // is added only when the row needs administrator rights.
        if (!_dialogs.Show(new DialogRequest(
                Loc.Instance["Confirm_Revert_Title"],
                Loc.Instance.Format(
                    "Confirm_Revert_Body",
                    item.Title,
                    item.Changes.Count),
                Loc.Instance["History_RevertSelected"],
                Loc.Instance["Dialog_Cancel"],
                DialogKind.Warning,
                Note: item.NeedsAdministrator
                    ? Loc.Instance["Confirm_AdminNote"]
                    : null)))
        {
            return;
        }

        await RunAsync(async ct =>
        {
            // The first attempt passes false for the force flag. If the outcome is not Conflict,
            // that result is reported as it stands.
            RevertResult result = await Task.Run(
                () => _services.Reverter.RevertAsync(item.Id, false, ct),
                ct).ConfigureAwait(true);

            // ConfirmConflicts is evaluated only for a Conflict outcome; agreeing repeats the
            // revert of the same Id with force set to true.
            if (result.Outcome == RevertOutcome.ConflictsNeedConfirmation
                && ConfirmConflicts(result.Conflicts))
            {
                result = await Task.Run(
                    () => _services.Reverter.RevertAsync(item.Id, true, ct),
                    ct).ConfigureAwait(true);
            }

            // A Conflict still present here means the user declined, or the forced attempt also
            // conflicted; in both cases ReportSingle is skipped.
            if (result.Outcome != RevertOutcome.ConflictsNeedConfirmation)
            {
                ReportSingle(result);
            }
        }).ConfigureAwait(true);
    }

    /// <summary>Selects the newest revertible operation, then reverts it.</summary>
    /// <devdoc>
    /// Selection drives the two-column layout: without it there is no detail
    /// panel, and the apply-then-look-at-history flow loses its point.
    /// </devdoc>
    [RelayCommand(CanExecute = nameof(CanRun))]
    [SuppressMessage(
        "Style",
        "IDE0051:Remove unused private members",
        Justification = "Commands are consumed by XAML bindings.")]
    private async Task RevertLastAsync()
    {
        // Read from the journal rather than from Operations, and element 0 is treated as the one
        // to revert; a null journal and an empty list both lead to the info dialog.
        IReadOnlyList<OperationRecord>? revertible = _services.Journal?.GetRevertible();
        OperationRecord? last = revertible is { Count: > 0 } ? revertible[0] : null;
        if (last is null)
        {
            ShowInfo(
                Loc.Instance["History_RevertLast"],
                Loc.Instance["Confirm_Emergency_None"]);
            return;
        }

        // The row is matched by Id among the loaded rows; if none matches, Selected becomes null
        // and the command does nothing further.
        Selected = Operations.FirstOrDefault(o => o.Id == last.Id);
        if (Selected is not null)
        {
            // Goes through the single-revert path, so the same confirmation, admin note and
            // conflict handling apply.
            await RevertSelectedAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Reverts the selected operation and every revertible one that followed
    /// it — the "undo everything since" of an operator rolling back a bad
    /// afternoon without knowing which step did the damage.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRevertSelected))]
    [SuppressMessage(
        "Style",
        "IDE0051:Remove unused private members",
        Justification = "Commands are consumed by XAML bindings.")]
    private async Task RevertSinceAsync()
    {
        OperationItemViewModel? item = Selected;
        OperationJournal? journal = _services.Journal;
        if (item is null || journal is null)
        {
            return;
        }

        // Keeps revertible operations whose Id is at least the selected Id. For example, selecting
        // #12 when #10, #12 and #15 are revertible gives #12 and #15, so the dialog reports 2.
        // This list only feeds the dialog; the reverter receives just item.Id.
        List<OperationRecord> pending = journal.GetRevertible()
            .Where(o => o.Id >= item.Id)
            .ToList();

        if (!_dialogs.Show(new DialogRequest(
                Loc.Instance["History_RevertSince"],
                Loc.Instance.Format("Confirm_Since_Body", pending.Count),
                Loc.Instance["History_RevertSince"],
                Loc.Instance["Dialog_Cancel"],
                DialogKind.Warning,
                Details: pending.Select(o => $"#{o.Id}  {o.Title}").ToList(),
                Note: pending.Any(NeedsAdmin) ? Loc.Instance["Confirm_AdminNote"] : null)))
        {
            return;
        }

        await RunAsync(async ct =>
        {
            // First pass without force; the reverter returns one result per operation it handled.
            IReadOnlyList<RevertResult> results = await Task.Run(
                () => _services.Reverter.RevertSinceAsync(item.Id, false, ct),
                ct).ConfigureAwait(true);

            // Only the last result is checked for a conflict. An empty list skips the question and
            // reports zero successes and zero problems.
            if (results.Count > 0
                && results[^1] is { Outcome: RevertOutcome.ConflictsNeedConfirmation } last
                && ConfirmConflicts(last.Conflicts))
            {
                IReadOnlyList<RevertResult> forced = await Task.Run(
                    () => _services.Reverter.RevertSinceAsync(item.Id, true, ct),
                    ct).ConfigureAwait(true);

                // Every result before the conflicting last one is kept, and the forced run's
                // results take that last entry's place. For example, results [success, success,
                // conflict] plus a forced [success] merge into three successes.
                var merged = new List<RevertResult>();
                merged.AddRange(results.Take(results.Count - 1));
                merged.AddRange(forced);
                results = merged;
            }

            // If the user declined, results still ends with the Conflict entry, which ReportBatch
            // counts and lists as a problem.
            ReportBatch(Loc.Instance["History_RevertSince"], results);
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Rolls every applied operation back, newest first. The same gesture as
    /// the progress overlay's emergency button, kept here for when the
    /// overlay has already been dismissed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    [SuppressMessage(
        "Style",
        "IDE0051:Remove unused private members",
        Justification = "Commands are consumed by XAML bindings.")]
    private async Task EmergencyRevertAsync()
    {
        OperationJournal? journal = _services.Journal;
        if (journal is null)
        {
            return;
        }

        // Used only to count and list the operations in the dialog; RevertAllAsync takes no Id or
        // force flag and picks its own set.
        IReadOnlyList<OperationRecord> pending = journal.GetRevertible();
        if (pending.Count == 0)
        {
            ShowInfo(
                Loc.Instance["Confirm_Emergency_Title"],
                Loc.Instance["Confirm_Emergency_None"]);
            return;
        }

        // Danger kind rather than Warning, since every revertible operation is affected; the
        // details list each one as "#Id  Title".
        if (!_dialogs.Show(new DialogRequest(
                Loc.Instance["Confirm_Emergency_Title"],
                Loc.Instance.Format("Confirm_Emergency_Body", pending.Count),
                Loc.Instance["History_Emergency"],
                Loc.Instance["Dialog_Cancel"],
                DialogKind.Danger,
                Details: pending.Select(o => $"#{o.Id}  {o.Title}").ToList(),
                Note: pending.Any(NeedsAdmin) ? Loc.Instance["Confirm_AdminNote"] : null)))
        {
            return;
        }

        await RunAsync(async ct =>
        {
            IReadOnlyList<RevertResult> results = await Task.Run(
                () => _services.Reverter.RevertAllAsync(ct),
                ct).ConfigureAwait(true);

            ReportBatch(Loc.Instance["History_Emergency"], results);
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Asks for confirmation, then drops the finished operations from the
    /// journal and reports how many were removed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    [SuppressMessage(
        "Style",
        "IDE0051:Remove unused private members",
        Justification = "Commands are consumed by XAML bindings.")]
    private async Task ClearFinishedAsync()
    {
        // Unlike the revert commands, no admin note is passed.
        if (!_dialogs.Show(new DialogRequest(
                Loc.Instance["Confirm_Clear_Title"],
                Loc.Instance["Confirm_Clear_Body"],
                Loc.Instance["History_ClearFinished"],
                Loc.Instance["Dialog_Cancel"],
                DialogKind.Warning)))
        {
            return;
        }

        await RunAsync(_ =>
        {
            // The null-forgiving operator relies on CanRun, which gates this command on
            // IsAvailable. The work runs on the calling thread and returns a completed task; its
            // message differs from the busy text, so RunAsync leaves it visible.
            int removed = _services.Journal!.DeleteFinished();
            StatusMessage = Loc.Instance.Format("Result_Cleared", removed);
            return Task.CompletedTask;
        }).ConfigureAwait(true);
    }

    /// <summary>True when any of the operation's changes targets something that needs administrator rights.</summary>
    private static bool NeedsAdmin(OperationRecord op) =>
        op.Changes.Any(c => c.Target.Privilege == PrivilegeLevel.Administrator);

    /// <summary>Buttons that touch the database or revert are disabled together.</summary>
    private bool CanRun() => !IsBusy && IsAvailable;

    /// <summary>
    /// With no selection, Selected?.CanRevert is null, which is not true, so the command stays
    /// disabled.
    /// </summary>
    private bool CanRevertSelected() => CanRun() && Selected?.CanRevert == true;

    /// <summary>
    /// Runs one journal or revert action with the busy state set, shows an
    /// error dialog on failure, and always reloads the list afterwards.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> work)
    {
        // Set before the work starts so every gated command is disabled for its whole duration.
        IsBusy = true;
        StatusMessage = Loc.Instance["Busy"];

        try
        {
            // CancellationToken.None is passed, so the token handed to the reverter never cancels.
            await work(CancellationToken.None).ConfigureAwait(true);
            // Only the untouched busy text is cleared, so a result message such as Result_Reverted
            // or Result_Cleared written by the work stays on the status line.
            if (StatusMessage == Loc.Instance["Busy"])
            {
                StatusMessage = null;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Geçmiş işlemi başarısız.", ex);
            // The busy text is removed and the exception message goes into a modal error dialog
            // instead of the status line.
            StatusMessage = null;
            _dialogs.Show(new DialogRequest(
                Loc.Instance["History_Error"],
                ex.Message,
                Loc.Instance["Dialog_Ok"],
                Kind: DialogKind.Danger));
        }
        finally
        {
            // Runs after success, failure or a declined conflict alike, so the rows always reflect
            // the journal's state after the attempt.
            IsBusy = false;
            Reload();
        }
    }

    /// <summary>
    /// Lists, for each conflicting change, the value before, the value set by
    /// Evdebex and the current value, and asks whether to force the revert.
    /// </summary>
    private bool ConfirmConflicts(IReadOnlyList<RevertConflict> conflicts)
    {
        // Each conflict becomes one detail entry: a target label line, then the before, applied
        // and current values, each described by the executor for that target.
        List<string> details = conflicts
            .Select(c =>
                $"{TargetLabels.For(c.Change.Target)}\n" +
                $"{Loc.Instance["History_Before"]}: {_services.Executor.Describe(c.Change.Target, c.Change.Before)}  ·  " +
                $"{Loc.Instance["History_ByEvdebex"]}: {_services.Executor.Describe(c.Change.Target, c.Change.After)}  ·  " +
                $"{Loc.Instance["History_Now"]}: {_services.Executor.Describe(c.Change.Target, c.Current)}")
            .ToList();

        // The result is the user's choice: true means retry with force.
        return _dialogs.Show(new DialogRequest(
            Loc.Instance["Confirm_Conflict_Title"],
            Loc.Instance["Confirm_Conflict_Body"],
            Loc.Instance["Dialog_ForceRevert"],
            Loc.Instance["Dialog_Cancel"],
            DialogKind.Danger,
            Details: details));
    }

    /// <summary>Reports one revert outcome: status line, info dialog, or error with details.</summary>
    /// <devdoc>
    /// A success goes to the status line; a not-revertible result gets an
    /// info dialog. A failure shows a dialog whose details carry the
    /// per-step reasons.
    /// </devdoc>
    private void ReportSingle(RevertResult result)
    {
        switch (result.Outcome)
        {
            case RevertOutcome.Reverted:
                StatusMessage = Loc.Instance["Result_Reverted"];
                break;

            case RevertOutcome.NotRevertible:
                ShowInfo(
                    Loc.Instance["Confirm_Revert_Title"],
                    Loc.Instance["Result_NotRevertible"]);
                break;

            // Covers every outcome other than Reverted and NotRevertible, a conflict included,
            // although RevertSelectedAsync never passes one here.
            default:
                _dialogs.Show(new DialogRequest(
                    Loc.Instance["Status_RevertFailed"],
                    Loc.Instance.Format("Result_RevertFailed", string.Empty).TrimEnd(),
                    Loc.Instance["Dialog_Ok"],
                    Kind: DialogKind.Danger,
                    Details: result.Errors));
                break;
        }
    }

    /// <summary>Summarizes a multi-operation revert: successes in the status line, problems in one dialog.</summary>
    private void ReportBatch(string title, IReadOnlyList<RevertResult> results)
    {
        // For example, three successes and one conflict produce a message formatted with 3 and 1
        // and a dialog with one detail line; with no problems, only the status line is set.
        int success = results.Count(r => r.Outcome == RevertOutcome.Reverted);
        List<RevertResult> problems = results.Where(r => r.Outcome != RevertOutcome.Reverted).ToList();

        string message = Loc.Instance.Format("Result_Batch", success, problems.Count);
        if (problems.Count == 0)
        {
            StatusMessage = message;
            return;
        }

        // Each problem line starts with the operation Id and shows its errors joined by spaces;
        // when there are none, a generic conflict or failure title is used.
        _dialogs.Show(new DialogRequest(
            title,
            message,
            Loc.Instance["Dialog_Ok"],
            Kind: DialogKind.Danger,
            Details: problems.Select(r =>
                $"#{r.OperationId}: " +
                (r.Errors.Count > 0
                    ? string.Join(" ", r.Errors)
                    : Loc.Instance[r.Outcome == RevertOutcome.ConflictsNeedConfirmation ? "Confirm_Conflict_Title" : "Status_RevertFailed"])).ToList()));
    }

    /// <summary>Shows an informational alertdialog with a single Dialog_Ok button.</summary>
    private void ShowInfo(string title, string body) => _dialogs.Show(new DialogRequest(
        title,
        body,
        Loc.Instance["Dialog_Ok"],
        Kind: DialogKind.Info));

    /// <summary>
    /// Re-reads the most recent operations from the journal and rebuilds
    /// <see cref="Operations"/>, keeping the previous selection when it is
    /// still present. A failed read is reported on the status line.
    /// </summary>
    private void Reload()
    {
        // Without a journal, the notifications still run, so HasOperations and IsEmpty are both
        // false and the page shows neither the list nor the empty state.
        OperationJournal? journal = _services.Journal;
        if (journal is null)
        {
            NotifyListChanged();
            return;
        }

        // Matched by Id because every row is a new object after the rebuild, so reference equality
        // with the old selection would never hold.
        long? selectedId = Selected?.Id;
        Operations.Clear();

        try
        {
            // Asks the journal for its recent records with a limit of 500.
            foreach (OperationRecord record in journal.GetRecent(500))
            {
                Operations.Add(new OperationItemViewModel(record, _services.Executor));
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Geçmiş okunamadı.", ex);
            StatusMessage = ex.Message;
        }

        // Falls back to the first row; an empty list leaves Selected null, which disables the
        // selection-based commands.
        Selected = Operations.FirstOrDefault(o => o.Id == selectedId)
            ?? Operations.FirstOrDefault();
        NotifyListChanged();
    }

    /// <summary>
    /// HasOperations and IsEmpty derive from Operations.Count, and collection changes do not raise
    /// these properties, so they are raised here after each rebuild.
    /// </summary>
    private void NotifyListChanged()
    {
        OnPropertyChanged(nameof(HasOperations));
        OnPropertyChanged(nameof(IsEmpty));
    }
}
