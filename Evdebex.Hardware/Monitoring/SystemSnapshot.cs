/*
 * Immutable records carry one sampled reading of machine state; a SystemSnapshot holds scalar
 * readings plus lists of GpuSample and VolumeSample, where a null value marks a reading that was
 * not obtained.
 */
namespace Evdebex.Hardware.Monitoring;

public sealed record GpuSample(
    string Name,
    double? UsagePercent,
    ulong? DedicatedUsedBytes,
    ulong DedicatedTotalBytes,
    double? TemperatureC);

public sealed record VolumeSample(string Name, string? Label, ulong TotalBytes, ulong FreeBytes)
{
    /// <summary>
    /// A zero total yields 0 instead of dividing by zero; otherwise 200 total and 50 free give
    /// 100.0 * 150 / 200 = 75.
    /// </summary>
    public double UsedPercent => TotalBytes == 0 ? 0 : 100.0 * (TotalBytes - FreeBytes) / TotalBytes;
}

public sealed record SystemSnapshot
{
    public DateTime TimestampUtc { get; init; }

    public double? CpuPercent { get; init; }
    public double? CpuMHz { get; init; }
    public double? CpuTemperatureC { get; init; }

    public ulong? MemoryUsedBytes { get; init; }
    public ulong? MemoryTotalBytes { get; init; }

    public double? DiskActivePercent { get; init; }
    public double? DiskReadBytesPerSec { get; init; }
    public double? DiskWriteBytesPerSec { get; init; }

    public double? NetworkDownBytesPerSec { get; init; }
    public double? NetworkUpBytesPerSec { get; init; }
    public int NetworkAdapters { get; init; }

    /// <summary>
    /// Both lists default to empty arrays when not initialised, so callers can enumerate without a
    /// null check.
    /// </summary>
    public IReadOnlyList<GpuSample> Gpus { get; init; } = Array.Empty<GpuSample>();
    public IReadOnlyList<VolumeSample> Volumes { get; init; } = Array.Empty<VolumeSample>();

    public TimeSpan Uptime { get; init; }
}
