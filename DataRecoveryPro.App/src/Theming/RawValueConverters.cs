using System.Globalization;
using System.Windows.Data;

namespace DataRecoveryPro.App.Theming;

/// <summary>
/// Turns a <b>width</b> into a column count: fewer columns below the breakpoint, more above it.
/// </summary>
public sealed class WidthToColumnsConverter : IValueConverter
{
    /// <summary>
    /// Example: with "1000,4,2", a width of 800 gives 2 columns, while 1200 gives 4.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // parameter: "narrowLimit,wideColumns,narrowColumns", e.g. "1000,4,2". The raw width binds here, so the breakpoint reads
        // as real pixels.
        var parts = (parameter as string ?? "1000,4,2").Split(',');
        // Parsed with the invariant culture so a comma-decimal system culture does not misread the
        // breakpoint.
        double narrow = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
        int wideColumns = int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
        int narrowColumns = int.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
        // A width of zero or anything not a double gives the wide count, so an unmeasured element
        // is not forced narrow.
        return value is double width && width > 0 && width < narrow ? narrowColumns : wideColumns;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Multiplies the bound numbers together — used to size something as a <i>share</i> of another.</summary>
public sealed class MultiplyConverter : IMultiValueConverter
{
    /// <summary>Multiplies every value; any value that is not a finite number gives <see cref="double.NaN"/>.</summary>
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Starting at 1 means an empty value list yields 1.
        double factor = 1;
        foreach (object value in values)
        {
            if (value is not double number || double.IsNaN(number) || double.IsInfinity(number))
                return double.NaN; // a layout that has not measured anything has nothing to say
            factor *= number;
        }
        // A negative product is clamped to 0, since a negative size is not valid in a layout.
        return Math.Max(0, factor);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
