/*
 * Keeps the latest samples in a fixed-size circular buffer for a sparkline. Count grows until it
 * reaches capacity; after that, each Add overwrites the oldest slot and advances _start, so
 * logical index 0 is always the oldest sample. Both Add and Clear raise Changed, which is the
 * signal to redraw.
 */
using System.Windows;
using Evdebex.App.Localization;

namespace Evdebex.App.Controls;

/// <summary>
/// A fixed-capacity ring of samples: new values overwrite the oldest ones instead of growing a
/// buffer on every tick. Using a privately owned array and exposing a change signal
/// lets the control redraw only when <see cref="Changed"/> fires.
/// </summary>
public sealed class SparklineSeries(int capacity = 60)
{
    private readonly double[] _values = new double[capacity];
    private int _start;

    public event EventHandler? Changed;

    public int Count { get; private set; }

    public int Capacity => _values.Length;

    /// <summary>
    /// Indexes count from the oldest sample. With capacity 3, after adding 1, 2, 3 and 4, the array
    /// holds [4,2,3] with _start 1, so this[0] is 2 and this[2] is 4.
    /// </summary>
    public double this[int index] => _values[(_start + index) % _values.Length];

    public void Add(double value)
    {
        if (Count < _values.Length)
        {
            _values[(_start + Count) % _values.Length] = value;
            Count++;
        }
        else
        {
            _values[_start] = value;
            _start = (_start + 1) % _values.Length;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        // Old values stay in the array but become unreachable, because Count is 0 and the next Add
        // writes at slot 0.
        Count = 0;
        _start = 0;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public double Max()
    {
        // Starts from zero, so an empty or all-negative series reports 0.
        var max = 0.0;

        for (var i = 0; i < Count; i++)
        {
            max = Math.Max(max, this[i]);
        }

        return max;
    }
}
