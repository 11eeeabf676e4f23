/*
 * Sizes, rates, percentages and durations in Turkish and English number formats. The language is
 * shared by the whole process, so these run alone and put Turkish back.
 */
using Evdebex.App.Localization;
using Evdebex.Core.Settings;

namespace Evdebex.Tests.App.Memory;

/// <summary>
/// SetLanguage changes process-wide state, so any test running in parallel could read the wrong
/// number format.
/// </summary>
[CollectionDefinition(nameof(LanguageSwitch), DisableParallelization = true)]
public sealed class LanguageSwitch;

[Collection(nameof(LanguageSwitch))]
public sealed class UnitsTests
{
    /// <summary>
    /// Bytes use 1024: 832523776 / 1048576 = 793.96, shown as 794.0 MB, and 37249 / 1024 = 36.4
    /// KB/s. Bits use 1000 after multiplying by 8: 26822 gives 214576, shown as 215 Kbps, and
    /// 1250000 gives 10.0 Mbps. 72.6 rounds to 73. Durations keep two units and drop the rest, so
    /// 2:05:59 shows 5 minutes, not 6.
    /// </summary>
    [Theory]
    [InlineData(AppLanguage.Turkish, "512 B", "794,0 MB", "36,4 KB/sn", "215 Kbps", "10,0 Mbps", "%73", "1 gün 5 sa", "2 sa 5 dk")]
    [InlineData(AppLanguage.English, "512 B", "794.0 MB", "36.4 KB/s", "215 Kbps", "10.0 Mbps", "73%", "1 d 5 h", "2 h 5 min")]
    public void Numbers_follow_the_language(AppLanguage language, string small, string size, string diskRate,
        string slowLink, string fastLink, string percent, string days, string hours)
    {
        Loc.Instance.SetLanguage(language);
        try
        {
            Assert.Equal(small, Units.Bytes(512));
            Assert.Equal(size, Units.Bytes(832523776));
            Assert.Equal(diskRate, Units.BytesPerSecond(37249));
            Assert.Equal(slowLink, Units.BitsPerSecond(26822));
            Assert.Equal(fastLink, Units.BitsPerSecond(1_250_000));
            Assert.Equal(percent, Units.Percent(72.6));
            Assert.Equal(days, Units.Duration(new TimeSpan(1, 5, 30, 0)));
            Assert.Equal(hours, Units.Duration(new TimeSpan(2, 5, 59)));
        }
        finally
        {
            // Turkish is restored even on failure, because other tests expect Turkish texts.
            Loc.Instance.SetLanguage(AppLanguage.Turkish);
        }
    }
}
