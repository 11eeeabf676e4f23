/*
 * Presents one DiscordCheck result as a row with its host, an ok flag, a glyph and a localized
 * status text.
 */
using System;
using Evdebex.App.Localization;
using Evdebex.Network.Discord;

namespace Evdebex.App.ViewModels;

/// <summary>One row of the per-host Discord connectivity check.</summary>
public sealed class DiscordCheckItem
{
    public DiscordCheckItem(DiscordCheck check) => Check = check;

    public DiscordCheck Check { get; }

    public string Host => Check.Host;

    public bool IsOk => Check.Status == DiscordCheckStatus.Ok;

    /// <summary>Segoe Fluent glyph — a check mark or a cross.</summary>
    public string Glyph => this.IsOk ? "\uE73E" : "\uE711";

    /// <summary>
    /// An Ok row shows the elapsed milliseconds rounded and raised to at least 1, so 0.4 ms or a
    /// missing Elapsed shows 1. Other statuses use the key "Dpi_Check_" plus the status name.
    /// </summary>
    public string Text => Check.Status == DiscordCheckStatus.Ok
        ? Loc.Instance.Format("Dpi_Check_Ok", Math.Max(1, (int)Math.Round(Check.Elapsed?.TotalMilliseconds ?? 0)).ToString(
            System.Globalization.CultureInfo.InvariantCulture))
        : Loc.Instance["Dpi_Check_" + Check.Status.ToString()];
}
