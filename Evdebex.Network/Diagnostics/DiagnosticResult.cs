/*
 * The outcome of one finished diagnostic step as the Network page shows it: the step, its status,
 * the resource key of its detail text (a format filled with Args) and an optional advice key.
 */
namespace Evdebex.Network.Diagnostics;

/// <summary>Tanılama zincirinin bir adımının sonucu.</summary>
public sealed record DiagnosticResult(
    DiagnosticStep Step,
    DiagnosticStatus Status,
    string DetailKey,
    IReadOnlyList<object> Args,
    string? AdviceKey = null);
