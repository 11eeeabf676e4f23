/*
 * The automatic clean rule: AutoCleanPolicy fires only on the third reading in a row at or over the
 * threshold, and not while the cooldown since the last clean runs.
 */
using Evdebex.App.Services;

namespace Evdebex.Tests.App.Memory;

public sealed class AutoCleanPolicyTests
{
    [Theory]
    [InlineData(new double[] { 90, 91, 92, 93 }, null, "--F-")]
    [InlineData(new double[] { 80, 85, 85, 85 }, null, "---F")]
    [InlineData(new double[] { 90, 90, 70, 90, 90 }, null, "-----")]
    [InlineData(new double[] { 90, 90, 90, 90, 90, 90 }, null, "--F--F")]
    [InlineData(new double[] { 90, 90, 90, 90 }, 5, "----")]
    [InlineData(new double[] { 90, 90, 90 }, 10, "--F")]
    public void Fires_after_three_readings_over_the_threshold_outside_the_cooldown(
        double[] readings, int? minutesSinceClean, string expected)
    {
        var policy = new AutoCleanPolicy(85, TimeSpan.FromMinutes(10), 3);
        var now = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        DateTime? lastClean = minutesSinceClean is { } m ? now.AddMinutes(-m) : null;

        var fired = string.Concat(readings.Select(r => policy.Observe(r, now, lastClean) ? "F" : "-"));

        Assert.Equal(expected, fired);
    }
}
