/*
 * Decides, from the auto loop's readings, when an automatic memory clean is due: only after a set
 * number of readings in a row at or over the threshold, and not while the cooldown since the last
 * clean (manual or automatic) runs. Firing starts the count over, so a clean that is skipped or
 * fails waits for another full run of readings.
 */
namespace Evdebex.App.Services;

/// <summary>Otomatik RAM temizliğinin ne zaman yapılacağına karar verir.</summary>
public sealed class AutoCleanPolicy
{
    private readonly TimeSpan _cooldown;
    private readonly int _readingsInRow;
    /// <summary>Readings at or over the threshold since the last one under it.</summary>
    private int _overCount;

    public AutoCleanPolicy(int thresholdPercent, TimeSpan cooldown, int readingsInRow)
    {
        ThresholdPercent = thresholdPercent;
        _cooldown = cooldown;
        _readingsInRow = readingsInRow;
    }

    /// <summary>Kullanım bu yüzdeye ulaşınca sayılır.</summary>
    public int ThresholdPercent { get; }

    /// <summary>
    /// Takes one reading; true when it completes the run of readings over the threshold and the
    /// cooldown since <paramref name="lastCleanUtc"/> has passed.
    /// </summary>
    public bool Observe(double usedPercent, DateTime nowUtc, DateTime? lastCleanUtc)
    {
        // One reading under the threshold breaks the run, so a short spike never cleans.
        _overCount = usedPercent >= ThresholdPercent ? _overCount + 1 : 0;
        if (_overCount < _readingsInRow)
        {
            return false;
        }
        if (lastCleanUtc is { } last && nowUtc - last < _cooldown)
        {
            return false;
        }
        _overCount = 0;
        return true;
    }
}
