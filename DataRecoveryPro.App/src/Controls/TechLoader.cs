using System.Windows;
using System.Windows.Media;

namespace DataRecoveryPro.App.Controls;

/// <summary>
/// A technical busy indicator, drawn from a few rings that spin at different rates
/// and a head that breathes - a stand-in for a suggested animated movie, which
/// cannot run natively in WPF.
/// It is the app's look: it takes the accent and info colours from the theme, lives
/// off the render clock (so it moves between frames), and stops when hidden.
/// </summary>
public sealed class TechLoader : FrameworkElement
{
    public TechLoader()
    {
        // Off so the thin rotating arcs are not snapped and jitter between frames.
        SnapsToDevicePixels = false;
        IsVisibleChanged += (_, _) => Hook(IsVisible);
        // Colours can only be found once the element is in the tree, so they are read on Loaded.
        Loaded += (_, _) => { ReadColours(); Hook(IsVisible); };
        Unloaded += (_, _) => Hook(false);
    }

    // The tiling canvas sizes its items by their declared size - without these a
    // loader measures itself as 0x0.
    protected override Size MeasureOverride(Size availableSize)
    {
        // Without a set size it asks for 96x96; with only Width set it is square.
        var side = double.IsNaN(Width) ? 96 : Width;
        return new Size(side, double.IsNaN(Height) ? side : Height);
    }

    private bool _hooked;
    private DateTime _started = DateTime.UtcNow;
    private Brush _primary = Brushes.DodgerBlue;
    private Brush _info = Brushes.DeepSkyBlue;
    private Brush _track = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128));

    private void Hook(bool on)
    {
        // Guards against double subscription, since visibility and load events both call this.
        if (on == _hooked) return;
        _hooked = on;
        if (on)
        {
            // The animation restarts at t = 0 each time it is shown again.
            _started = DateTime.UtcNow;
            CompositionTarget.Rendering += OnFrame;
        }
        else
        {
            CompositionTarget.Rendering -= OnFrame;
        }
    }

    /// <summary>
    /// Every rendered frame invalidates, so OnRender redraws with the current clock.
    /// </summary>
    private void OnFrame(object? sender, EventArgs e) => InvalidateVisual();

    private void ReadColours()
    {
        _primary = TryFindResource("PrimaryBrush") as Brush ?? _primary;
        _info = TryFindResource("InfoBrush") as Brush ?? _info;
        if (TryFindResource("TextTertiaryBrush") is SolidColorBrush faint)
            _track = new SolidColorBrush(Color.FromArgb(52, faint.Color.R, faint.Color.G, faint.Color.B));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var side = Math.Min(ActualWidth, ActualHeight);
        if (side <= 4) return;
        // Read on every frame so theme changes show up without reloading.
        ReadColours();
        var t = (DateTime.UtcNow - _started).TotalSeconds;
        var centre = new System.Windows.Point(ActualWidth / 2, ActualHeight / 2);
        var outer = side / 2;

        // Faint full track behind the primary ring.
        var ringR = outer * 0.92;
        var width = Math.Max(1.5, side * 0.035);
        dc.DrawEllipse(null, new Pen(_track, width), centre, ringR, ringR);

        // Primary ring: a bright arc that sweeps around while its length breathes
        // (sine-eased), with a comet head that lights up at the arc's end.
        var sweep = (t * 150) % 360;
        // The arc length swings between 20 and 120 degrees.
        var arc = 70 + 50 * Math.Sin(t * 2.1);
        DrawArc(dc, centre, ringR, sweep, arc, new Pen(Faded(_primary, 1.0), width)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        });
        var head = PointOn(centre, ringR, sweep + arc);
        dc.DrawEllipse(_primary, null, head, width * 1.25, width * 1.25);
        dc.DrawEllipse(Faded(_primary, 0.18), null, head, width * 3, width * 3);

        // Mid ring of radial ticks, turning the other way, brightest near the
        // primary arc's head.
        var innerR = outer * 0.78;
        var tickOuter = outer * 0.7;
        var ticks = (-t * 60) % 360;
        var tickPen = new Pen(_primary, Math.Max(1, side * 0.018))
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        const int count = 24;
        for (var i = 0; i < count; i++)
        {
            var angle = ticks + i * (360.0 / count);
            // A tick on the head is at full brightness; one opposite it (180 degrees away) is
            // dimmest, giving an opacity factor from 0.12 up to 0.87.
            var brightness = 1 - Math.Min(1, AngleBetween(angle, sweep + arc) / 180);
            // Cloned because a Pen passed to DrawLine is kept by the drawing; changing one shared
            // pen would recolour every tick.
            var pen = tickPen.Clone();
            pen.Brush = Faded(_primary, 0.12 + 0.75 * brightness * brightness);
            dc.DrawLine(pen, PointOn(centre, tickOuter, angle), PointOn(centre, innerR, angle));
        }

        // Counter-rotating info arc behind the hub.
        var miniR = outer * 0.56;
        var miniW = Math.Max(1.5, side * 0.03);
        dc.DrawEllipse(null, new Pen(_track, miniW * 0.6), centre, miniR, miniR);
        DrawArc(dc, centre, miniR, -(t * 260) % 360, 200, new Pen(Faded(_info, 0.9), miniW)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        });

        // Recording head: glows and breathes (0.85 -> 1.0 at 3.2 rad/s) behind a
        // radial gradient.
        var pulse = 0.5 + 0.5 * Math.Sin(t * 3.2);
        var hubR = outer * (0.2 + 0.04 * pulse);
        dc.DrawEllipse(Faded(_primary, 0.1 + 0.1 * pulse), null, centre, hubR * 1.9, hubR * 1.9);
        var gradient = new RadialGradientBrush(Faded(_info, 1.0).Color, Faded(_primary, 1.0).Color)
        {
            GradientOrigin = new System.Windows.Point(0.35, 0.3),
        };
        gradient.Freeze();
        dc.DrawEllipse(gradient, null, centre, hubR, hubR);

        // Specular highlight so the head reads as a lit disc rather than a flat badge -
        // brightens with the breath.
        var shine = Faded(System.Windows.Media.Brushes.White, 0.55 + 0.25 * pulse);
        dc.DrawEllipse(shine, null,
            new System.Windows.Point(centre.X - hubR * 0.3, centre.Y - hubR * 0.3), hubR * 0.22, hubR * 0.22);
    }

    // Degrees, measured clockwise from straight up.
    private static System.Windows.Point PointOn(System.Windows.Point c, double radius, double degrees)
    {
        var rad = (degrees - 90) * Math.PI / 180;
        return new System.Windows.Point(c.X + radius * Math.Cos(rad), c.Y + radius * Math.Sin(rad));
    }

    private static void DrawArc(DrawingContext dc, System.Windows.Point c, double radius,
        double start, double length, Pen pen)
    {
        // A full 360 would put start and end on the same point and draw nothing, so 359.9 is the
        // limit; at least 1 degree is always drawn.
        length = Math.Clamp(length, 1, 359.9);
        var from = PointOn(c, radius, start);
        var to = PointOn(c, radius, start + length);
        var figure = new PathFigure { StartPoint = from, IsClosed = false, IsFilled = false };
        // The large-arc flag must be set past 180 degrees, or the shorter way round is drawn.
        figure.Segments.Add(new ArcSegment(to, new Size(radius, radius), 0, length > 180,
            SweepDirection.Clockwise, true));
        var geometry = new PathGeometry(new[] { figure });
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    private static double AngleBetween(double a, double b)
    {
        // C# % keeps the sign, so Abs folds it; for example, a = 10 and b = 350 gives 340, which
        // becomes 20.
        var d = Math.Abs((a - b) % 360);
        return d > 180 ? 360 - d : d;
    }

    // A brush's own colour at a different opacity - BrushOpacity would compound on
    // our already near-transparent ticks and drop them below a visible band.
    private static SolidColorBrush Faded(Brush brush, double opacity)
    {
        var source = brush as SolidColorBrush;
        // Any non-solid brush falls back to DodgerBlue.
        var c = source?.Color ?? Colors.DodgerBlue;
        var faded = new SolidColorBrush(
            Color.FromArgb((byte)Math.Clamp(opacity * c.A, 0, 255), c.R, c.G, c.B));
        faded.Freeze();
        return faded;
    }
}
