/*
 * Turns one diagnostic result into bindable display values, building resource keys from the step
 * and status names and formatting the detail with the result's arguments.
 */
using Evdebex.App.Localization;
using Evdebex.Network.Diagnostics;

namespace Evdebex.App.ViewModels;

/// <summary>Línea de la pantalla de diagnóstico con textos ya localizados.</summary>
public sealed class DiagnosticItemViewModel
{
    public DiagnosticItemViewModel(DiagnosticResult result) => Result = result;

    public DiagnosticResult Result { get; }

    public DiagnosticStatus Status => Result.Status;

    public string StepTitle => Loc.Instance["DiagStep_" + Result.Step];

    public string StatusText => Loc.Instance["DiagStatus_" + Result.Status];

    /// <summary>
    /// The detail key is used as a format string, filled with the result's arguments.
    /// </summary>
    public string Detail => Loc.Instance.Format(Result.DetailKey, Result.Args.ToArray());

    /// <summary>
    /// No advice key gives null rather than a lookup, so nothing is shown for it.
    /// </summary>
    public string? Advice => Result.AdviceKey is null ? null : Loc.Instance[Result.AdviceKey];

    /// <summary>Glifo de Segoe MDL2 según el veredicto.</summary>
    public string Glyph => Result.Status switch
    {
        DiagnosticStatus.Pass => "\uE73E",
        DiagnosticStatus.Warning => "\uE7BA",
        DiagnosticStatus.Fail => "\uE711",
        _ => "\uE738",
    };
}
