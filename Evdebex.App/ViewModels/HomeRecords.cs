/*
 * Declares three sealed positional records, whose compiler-generated equality compares every
 * field, so rows holding identical values count as equal.
 */
using System.Timers;
using System.Windows;
using System.Windows.Media.Animation;

using Evdebex.App.Services;
using Evdebex.Hardware;
using Evdebex.Optimization;
using Evdebex.Updates;

namespace Evdebex.App.ViewModels;

public sealed record HealthItem(HealthLevel Level, string Text);

public sealed record InfoRow(string Label, string Value);

/// <summary>
/// IsLow is its own constructor argument, so these records never derive it from UsedPercent or
/// check that the two agree.
/// </summary>
public sealed record VolumeRow(
    string Name,
    string Detail,
    double UsedPercent,
    bool IsLow);
