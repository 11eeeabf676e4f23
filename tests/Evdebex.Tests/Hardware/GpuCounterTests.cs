/*
 * Tests for the monitor's GPU counter handling: instance names parse into a LUID and engine key,
 * and engine readings aggregate into one usage per adapter.
 */
using Evdebex.Hardware.Monitoring;

namespace Evdebex.Tests.Hardware;

public sealed class GpuCounterTests
{
    /// <summary>
    /// In the first case, the LUID parts 0x00000001 and 0x00000002 join as high and low halves into
    /// 0x0000000100000002. The engine key is "phys/eng", which gives "0/3". With no eng part the
    /// key is "1/". "_Total" has no luid and fails with 0 and "".
    /// </summary>
    [Theory]
    [InlineData("pid_1234_luid_0x00000001_0x00000002_phys_0_eng_3_engtype_3D", true, 0x0000000100000002L, "0/3")]
    [InlineData("luid_0x00000000_0x0000D1F2_phys_1", true, 0xD1F2L, "1/")]
    [InlineData("_Total", false, 0L, "")]
    public void TryParseGpuInstance_splits_luid_and_engine(string instance, bool ok, long luid, string engine)
    {
        Assert.Equal(ok, SystemMonitor.TryParseGpuInstance(instance, out var parsedLuid, out var parsedEngine));
        Assert.Equal(luid, parsedLuid);
        Assert.Equal(engine, parsedEngine);
    }

    [Fact]
    public void AggregateGpuUsage_takes_the_busiest_engine_per_adapter_capped_at_100()
    {
        // For adapter 0x10, the 3D engine sums to 30+25=55 across its two processes. The Copy
        // engine reads 70, so the busiest engine gives 70. For adapter 0x20, the 3D engine sums to
        // 80+50=130, which is capped at 100. The name that does not parse is left out, so the
        // result has two adapters.
        var usage = SystemMonitor.AggregateGpuUsage(
        [
            new("pid_1_luid_0x00000000_0x00000010_phys_0_eng_0_engtype_3D", 30),
            new("pid_2_luid_0x00000000_0x00000010_phys_0_eng_0_engtype_3D", 25),
            new("pid_1_luid_0x00000000_0x00000010_phys_0_eng_1_engtype_Copy", 70),
            new("pid_1_luid_0x00000000_0x00000020_phys_0_eng_0_engtype_3D", 80),
            new("pid_2_luid_0x00000000_0x00000020_phys_0_eng_0_engtype_3D", 50),
            new("not a gpu instance", 99),
        ]);

        Assert.Equal(2, usage.Count);
        Assert.Equal(70, usage[0x10]);
        Assert.Equal(100, usage[0x20]);
    }
}
