/*
 * Wraps one finished repair run and computes its display texts on every read from the run's status
 * and restore-point outcome, so they follow the current language. It raises no change
 * notifications of its own.
 */
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.Core.Changes;
using Evdebex.Core.Repair;

namespace Evdebex.App.ViewModels;

/// <summary>
/// A finished repair, prepared for display.
/// </summary>
public sealed class RepairResultViewModel
{
    private readonly RepairRun _run;

    public RepairResultViewModel(RepairRun run)
    {
        _run = run;
    }

    private RepairStatus S => _run.Status;

    public string Headline => Loc.Instance.Format("Rep_ResultHeadline", RepairTexts.Name(S.Kind), RepairTexts.Verdict(S));
    public string Explanation => RepairTexts.Explanation(S);
    public string Kind => RepairTexts.Kind(S);

    /// <summary>
    /// Empty when no start time was recorded; a run with no finish time is measured up to now, so
    /// one started 65 seconds ago shows 1:05.
    /// </summary>
    public string WhenText => S.StartedUtc is { } started
        ? Loc.Instance.Format("Rep_ResultWhen",
            started.ToLocalTime().ToString("g", Loc.Instance.Culture),
            ToolsViewModel.FormatDuration((S.FinishedUtc ?? DateTime.UtcNow) - started))
        : string.Empty;

    /// <summary>
    /// A whitespace-only message becomes null so the view can hide it.
    /// </summary>
    public string? WindowsMessage => string.IsNullOrWhiteSpace(S.WindowsMessage) ? null : S.WindowsMessage;

    public string CodeText => RepairTexts.Code(S);

    public string? SfcSummary => RepairTexts.SfcSummary(S);

    public IReadOnlyList<string> Files => S.Sfc?.Files ?? Array.Empty<string>();
    public bool HasFiles => Files.Count > 0;

    public bool RebootRequired => S.RebootRequired;

    /// <summary>
    /// The key is built from the outcome's name, and a null message is passed as empty.
    /// </summary>
    public string? RestorePointText => _run.RestorePoint is { } p
        ? Loc.Instance.Format("Rep_RestorePoint_" + p.Outcome, p.Message ?? string.Empty)
        : null;

    public bool IsSfc => S.Kind is RepairKind.SfcVerifyOnly or RepairKind.SfcScanNow;
}
