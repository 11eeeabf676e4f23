/*
 * Formats sizes, rates, percentages and durations in the current Loc culture, so decimal
 * separators follow the chosen language. Sizes step by 1024 with binary-style unit names, and
 * network rates step by 1000 in bits. Bytes also backs the per-second disk rate and the memory
 * texts.
 */
namespace Evdebex.App.Localization;

/// <summary>
/// Numbers a person should read as numbers — not `832523776`.
///
/// Sizes use 1024; bitrates use 1000 (network is reported that way everywhere else).
/// </summary>
public static class Units
{
    private static readonly string[] ByteUnits = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>"801 MB" / "123,6 GB".</summary>
    public static string Bytes(double bytes, int decimals = 1)
    {
        var i = 0;

        // Worked example: 832523776 / 1024 = 813011.5 KB, and / 1024 again = 793.96 MB, which
        // shows as "794,0 MB" in Turkish. Values beyond the last unit stay in TB, and anything
        // under 1024 stays in B.
        while (bytes >= 1024 && i < ByteUnits.Length - 1)
        {
            bytes /= 1024;
            i++;
        }

        // Plain bytes never get decimals. Larger units use the requested count, which defaults to
        // one.
        return bytes.ToString(i == 0 ? "F0" : "F" + decimals, Loc.Instance.Culture) + " " + ByteUnits[i];
    }

    /// <summary>
    /// Disk throughput: 37,249 B/s = <c>36,4 KB/s</c>.
    /// </summary>
    public static string BytesPerSecond(double bytesPerSecond) => Bytes(bytesPerSecond) + Loc.Instance["Unit_PerSecond"];

    /// <summary>
    /// Network throughput in <b>bits</b>, which is how ISPs quote a link.
    /// 26,822 B/s = <c>215 Kbps</c>.
    /// </summary>
    public static string BitsPerSecond(double bytesPerSecond)
    {
        // Worked example: 26822 B/s × 8 = 214576 bits, which is under a million, so it shows as
        // "215 Kbps". Rates under 500 bits show as "0 Kbps".
        var bits = bytesPerSecond * 8;

        return bits >= 1_000_000_000
            ? (bits / 1_000_000_000).ToString("F2", Loc.Instance.Culture) + " Gbps"
            : bits >= 1_000_000
                ? (bits / 1_000_000).ToString("F1", Loc.Instance.Culture) + " Mbps"
                : (bits / 1_000).ToString("F0", Loc.Instance.Culture) + " Kbps";
    }


    /// <summary>Whole percentages; Turkish puts the sign in front ("%73").</summary>
    public static string Percent(double value)
    {
        var number = value.ToString("F0", Loc.Instance.Culture);
        // Any culture name starting with "tr" puts the sign first. For example, 72.6 shows as
        // "%73" in Turkish and "73%" in English.
        return Loc.Instance.Culture.Name.StartsWith("tr", StringComparison.Ordinal) ? "%" + number : number + "%";
    }

    /// <summary>
    /// From one day up, only days and leftover hours are shown, so 1 d 5 h 30 m gives 1 and 5.
    /// Below a day, hours and minutes are shown and seconds are dropped.
    /// </summary>
    public static string Duration(TimeSpan t) => t.TotalDays >= 1
        ? Loc.Instance.Format("Unit_DaysHours", (int)t.TotalDays, t.Hours)
        : Loc.Instance.Format("Unit_HoursMinutes", t.Hours, t.Minutes);
}
