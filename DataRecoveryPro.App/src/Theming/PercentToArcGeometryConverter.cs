using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;

namespace DataRecoveryPro.App.Theming;

/// <summary>
/// Converts 0-100% into a circular arc geometry suitable for
/// Path.Data, for donut-style gauges. Assumes coordinates are in
/// WPF's Y-down space with the top of the circle at angle -90.
/// </summary>
public class PercentToArcGeometryConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are not a double, such as an int or a string, draw the same as 0%.
        double pct = value is double d ? Math.Max(0, Math.Min(100, d)) : 0;

        // ConverterParameter accepts three numbers, radius,cx,cy, or one number
        // used for all three. Defaults: radius 50, centre 60,60.
        double cx = 60, cy = 60, r = 50;
        // A list of any other length, or one that does not parse, keeps all three defaults.
        if (parameter?.ToString() is string p && !string.IsNullOrEmpty(p))
        {
            // Numbers are parsed with the invariant culture, so the decimal point is always '.'
            // whatever the UI language.
            var parts = p.Split(new[] { ',', ' ', ':', '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3
                && double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var a)
                && double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var b2)
                && double.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out var c))
            { r = a; cx = b2; cy = c; }
            else if (parts.Length == 1
                && double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var single))
            { cx = single; cy = single; r = single; }
        }

        // A full 360 degrees would put the end point on the start point and the arc would draw
        // nothing, so 100% stops at 359.999; a minimum of 0.5 degrees keeps 0% a visible dot.
        double sweep = Math.Max(0.5, pct / 100.0 * 359.999);
        double startAngle = -90.0; // top of circle
        double endAngle = startAngle + sweep;

        var start = PointOnCircle(cx, cy, r, startAngle);
        var end = PointOnCircle(cx, cy, r, endAngle);
        // The flag is derived from the sweep because an arc segment between two points is
        // ambiguous without it; at 50% the sweep is just under 180, so a small arc.
        bool isLargeArc = sweep > 180.0;

        var path = new PathFigure
        {
            StartPoint = start,
            IsClosed = false
        };
        path.Segments.Add(new ArcSegment(
            end,
            new Size(r, r),
            0,
            isLargeArc,
            SweepDirection.Clockwise,
            isStroked: true
        ));

        var geometry = new PathGeometry();
        geometry.Figures.Add(path);
        return geometry;
    }

    private static Point PointOnCircle(double cx, double cy, double radius, double angleDegrees)
    {
        double rad = angleDegrees * Math.PI / 180.0;
        // Y grows downwards, so -90 degrees is the top and increasing angles go clockwise; with
        // defaults, the start is (60, 10).
        return new Point(cx + radius * Math.Cos(rad), cy + radius * Math.Sin(rad));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public class PercentToGridLengthConverter : IValueConverter
{
    /// <summary>
    /// Converts an 0-100 value to a GridLength for star-based (*) column sizing.
    /// With star sizing, WPF gives each column space proportional to its value
    /// relative to the sum of all star columns, so passing pct gives the used
    /// column pct/100 of the width and (100-pct)/100 to the free column.
    ///
    /// With ConverterParameter="Invert", returns (100 - pct) instead — used on
    /// the free column so it gets the leftover space.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double pct = value is double d ? Math.Max(0, Math.Min(100, d)) : 0;
        bool invert = parameter is string s && string.Equals(s, "Invert", StringComparison.OrdinalIgnoreCase);
        // Used and free columns both clamp pct first, so 30 gives 30* and 70*, always summing to
        // 100 before the minimum.
        double raw = invert ? (100.0 - pct) : pct;
        // WPF star-sized columns collapse when value is 0. Clamp to a small
        // positive minimum so visually-empty segments still take a sliver of
        // space instead of vanishing.
        if (raw < 0.5) raw = 0.5;
        return new GridLength(raw, GridUnitType.Star);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
