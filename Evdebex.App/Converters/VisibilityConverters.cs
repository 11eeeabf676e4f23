/*
 * Converters that let XAML toggle and select things without code-behind. NullToCollapsedConverter
 * hides an element whose bound value is null or empty text. ValueEqualsConverter lets several
 * radio buttons share one property: each button compares the bound value with its own parameter,
 * and when one is checked, its parameter is parsed back into the property's type.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Evdebex.App.Converters;

/// <summary>
/// Returns Collapsed when the bound value is null or an empty string; Visible otherwise. With parameter
/// "Invert" the behavior reverses. Lets views toggle messages without code-behind.
/// </summary>
public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object? value, Type t, object? parameter, CultureInfo c)
    {
        // Only null and the zero-length string count as empty. Whitespace text and any other
        // object stay visible.
        var empty = value is null || value is string { Length: 0 };
        // The parameter must be exactly "Invert"; the comparison is case-sensitive.
        var invert = parameter is string p && p == "Invert";

        if (invert)
        {
            empty = !empty;
        }

        return empty ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The converter is for one-way use, and any attempt to write back throws.
    /// </summary>
    public object ConvertBack(object? value, Type t, object? parameter, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// True when the bound value equals the parameter (ordinal string compare — or, for a double,
/// numeric equality within 0.001). Lets a group of radio buttons drive one enum or number property.
/// </summary>
public sealed class ValueEqualsConverter : IValueConverter
{
    public object Convert(object? value, Type t, object? parameter, CultureInfo c)
    {
        if (value is double x)
        {
            // Doubles are compared numerically because their text depends on the current culture.
            // The parameter is parsed with the invariant culture, so it needs a dot; "1.25"
            // matches 1.2504 but not 1.252.
            return parameter is string txt &&
                double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out var needle) &&
                Math.Abs(x - needle) < 0.001;
        }

        // Other values are compared by their text, so an enum value Dark matches "Dark". Null
        // never matches.
        return value is not null && string.Equals(value.ToString(), parameter as string, StringComparison.Ordinal);
    }

    public object ConvertBack(object? value, Type t, object? parameter, CultureInfo c)
    {
        // RadioButton→Bound property round-trip: when the radio is checked, the bound enum is
        // set to the parameter value; unchecking a button does nothing (the new radio handles it).
        if (value is not true || parameter is not string p)
        {
            return Binding.DoNothing;
        }

        if (t.IsEnum)
        {
            // Parsing is case-sensitive and throws when the parameter names no member of the enum.
            return Enum.Parse(t, p);
        }

        if (t == typeof(double))
        {
            return double.Parse(p, CultureInfo.InvariantCulture);
        }

        if (t == typeof(int))
        {
            return int.Parse(p, CultureInfo.InvariantCulture);
        }

        // Any other target type, such as string, leaves the property unchanged.
        return Binding.DoNothing;
    }
}
