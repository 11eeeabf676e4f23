/*
 * Wraps memory-cleaning data for a WPF screen, turning areas and a finished cleanup into localized
 * strings. MemoryAreaOption is one selectable area row; every change to its selection is reported
 * through the callback that the row's creator passes in. MemoryResultViewModel wraps one
 * MemoryCleanOutcome and builds its step rows once. The summary, timing and before/after figures
 * are recomputed from the outcome, in the session culture, each time they are read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Evdebex.App.Localization;
using Evdebex.App.Services;
using Evdebex.Backup;
using Evdebex.Core.Memory;
using Evdebex.Hardware.Memory;

namespace Evdebex.App.ViewModels;

/// <summary>
/// Estado de una zona en pantalla. La zona tiene un interruptor propio, y cada
/// cambio se notifica a quien creó la fila.
/// </summary>
public sealed partial class MemoryAreaOption : ObservableObject
{
    /// <summary>
    /// Called with this row each time IsSelected changes, so the owner can react to any row from a
    /// single handler.
    /// </summary>
    private readonly Action<MemoryAreaOption> changed;

    public MemoryAreaOption(MemoryAreas area, bool selected, Action<MemoryAreaOption> changed)
    {
        this.changed = changed;
        // Sets the backing field directly, so the initial value does not raise a property change
        // or call the callback.
        _isSelected = selected;
        Area = area;
    }

    public MemoryAreas Area { get; }

    public string Title => MemoryTexts.AreaTitle(Area);

    /// <summary>
    /// Qué devuelve limpiar la zona, en palabras de la interfaz.
    /// </summary>
    public string Description => Loc.Instance["MemAreaDesc_" + Area.ToString()];

    public bool NeedsAdministrator => MemoryAreaInfo.RequiresAdministrator(Area);

    public bool IsUndocumented => MemoryAreaInfo.IsUndocumented(Area);

    /// <summary>
    /// True when the area includes either flag; for example, SystemFileCache alone gives a non-zero
    /// AND and so true.
    /// </summary>
    public bool MaySlowDown => (Area & (MemoryAreas.SystemFileCache | MemoryAreas.StandbyList)) != 0;

    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// The generated setter calls this only when the new value differs from the old one, so setting
    /// the same value again does not notify the owner.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => changed(this);

    /// <summary>
    /// Title and Description are read from the localizer on each get, so raising these changes
    /// makes bindings fetch the texts again.
    /// </summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
    }
}

/// <summary>
/// Una línea de la liberación hecha, en claro y en el idioma de la sesión.
/// </summary>
public sealed record MemoryStepRow(string Title, string Text, string Kind);

/// <summary>
/// Proyección traducida de una liberación hecha, en el idioma de la sesión.
/// </summary>
public sealed class MemoryResultViewModel
{
    private readonly MemoryCleanOutcome outcome;

    public MemoryResultViewModel(MemoryCleanOutcome outcome)
    {
        this.outcome = outcome;
        // Step rows are translated once here, so a later culture change does not update them.
        Steps = outcome.Report.Steps.Select(s => new MemoryStepRow(
            MemoryTexts.AreaTitle(s.Area),
            MemoryTexts.Step(s),
            MemoryTexts.StepKind(s))).ToList();
    }

    /// <summary>
    /// Checked top to bottom, so Failed wins first; a null free change counts as 0. Recovered 0.5
    /// MiB with free change 300 MiB gives Mem_ResultFreed with the free change.
    /// </summary>
    public string Summary => outcome.Status switch
    {
        OperationStatus.Failed => Loc.Instance["Mem_ResultFailed"],
        _ when outcome.RecoveredBytes < 1_048_576
            && (outcome.FreeChangeBytes ?? 0) < 1_048_576
            => Loc.Instance["Mem_ResultNoGain"],
        _ when outcome.RecoveredBytes < 1_048_576
            => Loc.Instance.Format("Mem_ResultFreed", Units.Bytes(outcome.FreeChangeBytes ?? 0)),
        OperationStatus.CompletedWithErrors => Loc.Instance.Format("Mem_ResultPartial", Units.Bytes(outcome.RecoveredBytes)),
        _ => Loc.Instance.Format("Mem_ResultOk", Units.Bytes(outcome.RecoveredBytes)),
    };

    /// <summary>Para colorear el resumen como el de los otros módulos.</summary>
    public string Kind => outcome.Status switch
    {
        OperationStatus.Completed => "Good",
        OperationStatus.CompletedWithErrors => "Attention",
        _ => "Danger",
    };

    public string WhenText
    {
        get
        {
            // El resumen dice si la liberación fue automática o la pidió el usuario.
            var key = outcome.Source == MemoryCleanSource.Automatic ? "Mem_ResultWhenAuto" : "Mem_ResultWhen";
            // Duration is shown in seconds to one decimal, so 2345 ms gives 2.3, with the
            // culture's separator.
            return Loc.Instance.Format(key,
                outcome.StartedUtc.ToLocalTime().ToString("T", Loc.Instance.Culture),
                (outcome.Duration.TotalMilliseconds / 1000d).ToString("F1", Loc.Instance.Culture));
        }
    }

    /// <summary>
    /// A missing snapshot shows a dash instead of a number.
    /// </summary>
    public string UsedBefore => outcome.Before is null ? "—" : Units.Bytes(outcome.Before.UsedBytes);
    public string UsedAfter => outcome.After is null ? "—" : Units.Bytes(outcome.After.UsedBytes);
    public string AvailableBefore => outcome.Before is null ? "—" : Units.Bytes(outcome.Before.AvailableBytes);
    public string AvailableAfter => outcome.After is null ? "—" : Units.Bytes(outcome.After.AvailableBytes);

    /// <summary>
    /// Shows a dash when the snapshot is missing or its FreeBytes is null.
    /// </summary>
    public string FreeBefore => outcome.Before?.FreeBytes is { } b ? Units.Bytes(b) : "—";
    public string FreeAfter => outcome.After?.FreeBytes is { } a ? Units.Bytes(a) : "—";

    public string PercentBefore => outcome.Before is null ? "—" : Units.Percent(outcome.Before.UsedPercent);
    public string PercentAfter => outcome.After is null ? "—" : Units.Percent(outcome.After.UsedPercent);

    /// <summary>
    /// Always formatted, with no dash, even when 0.
    /// </summary>
    public string Recovered => Units.Bytes(outcome.RecoveredBytes);
    public IReadOnlyList<MemoryStepRow> Steps { get; }
}
