/*
 * Wraps one recorded tuning operation for display. The constructor turns its changes into rows
 * once, with readable before and after values. The other properties read the record each time they
 * are accessed and localize the text through Loc.Instance. Dates use the current culture's short
 * "g" format.
 */
using Evdebex.App.Localization;
using Evdebex.Backup;
using Evdebex.Core.Changes;

namespace Evdebex.App.ViewModels;

public sealed record ChangeRowViewModel(string Path, string BeforeText, string AfterText, bool IsAdministrator);

public sealed class OperationItemViewModel
{
    /// <summary>
    /// Rows are built only here, so NeedsAdministrator and Changes both read this list rather than
    /// the record.
    /// </summary>
    public OperationItemViewModel(OperationRecord record, IChangeExecutor describer)
    {
        Record = record;
        Changes = record.Changes
            .Select(c => new ChangeRowViewModel(
                TargetLabels.For(c.Target),
                describer.Describe(c.Target, c.Before),
                describer.Describe(c.Target, c.After),
                c.Target.Privilege == PrivilegeLevel.Administrator))
            .ToList();
    }

    public OperationRecord Record { get; }
    public long Id => Record.Id;
    public string Title => Record.Title;
    public string DateText => Record.StartedUtc.ToLocalTime().ToString("g", Loc.Instance.Culture);

    /// <summary>
    /// The resource key comes from the enum name, so Completed reads "Status_Completed".
    /// </summary>
    public string StatusText => Loc.Instance["Status_" + Record.Status];

    /// <summary>
    /// Any status not listed here falls to "Attention".
    /// </summary>
    public string StatusKind => Record.Status switch
    {
        OperationStatus.Completed or OperationStatus.Reverted => "Good",
        OperationStatus.RevertFailed => "Neutral",
        _ => "Attention"
    };

    public bool CanRevert => Record.CanRevert;
    public bool NeedsAdministrator => Changes.Any(c => c.IsAdministrator);
    public IReadOnlyList<ChangeRowViewModel> Changes { get; }
    public string? Error => Record.Error;
    public string? RevertError => Record.RevertError;

    /// <summary>
    /// A null outcome reads RP_None. Any outcome not listed uses RP_Failed. A missing sequence
    /// number shows "?".
    /// </summary>
    public string RestorePointText => Record.RestorePoint switch
    {
        RestorePointOutcome.Created => Loc.Instance.Format("RP_Created", Record.RestorePointSequence?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"),
        RestorePointOutcome.Skipped => Loc.Instance.Format("RP_Skipped", Record.RestorePointMessage ?? string.Empty),
        RestorePointOutcome.ElevationDenied => Loc.Instance["RP_ElevationDenied"],
        null => Loc.Instance["RP_None"],
        _ => Loc.Instance.Format("RP_Failed", Record.RestorePointMessage ?? string.Empty)
    };

    /// <summary>
    /// Null when the record has no RevertedUtc.
    /// </summary>
    public string? RevertedText => Record.RevertedUtc is { } t
        ? Loc.Instance.Format("History_Reverted", t.ToLocalTime().ToString("g", Loc.Instance.Culture))
        : null;
}
