using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace DataRecoveryPro.App.Controls;

// One motion language for the whole app: everything that lifts, glows or gets
// pressed does it in the same way. Implemented as attached behaviors; timelines
// are referenced directly, with no NameScope lookup inside compiled styles.

/// <summary>Shared micro-motion for hover, press and reveal across every view.</summary>
public static class Motion
{
    private static readonly Duration Fast = TimeSpan.FromMilliseconds(160);
    private static readonly Duration Reveal = TimeSpan.FromMilliseconds(380);
    private static readonly IEasingFunction EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };

    /// <summary>The hover tier of the element (<see cref="HoverMotion"/>). None = untouched.</summary>
    public static readonly DependencyProperty HoverProperty =
        DependencyProperty.RegisterAttached("Hover", typeof(HoverMotion), typeof(Motion),
            new PropertyMetadata(HoverMotion.None, OnHoverChanged));

    /// <summary><see cref="HoverProperty"/> accessors.</summary>
    public static HoverMotion GetHover(DependencyObject d) => (HoverMotion)d.GetValue(HoverProperty);
    /// <summary><see cref="HoverProperty"/> accessors.</summary>
    public static void SetHover(DependencyObject d, HoverMotion value) => d.SetValue(HoverProperty, value);

    // Handlers are attached to the element itself, so this works for any
    // element without naming anything and without NameScope lookups inside
    // compiled styles.
    private static void OnHoverChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        // Handlers are always removed first, so changing the tier never subscribes the same
        // handler twice and setting None leaves no handlers attached.
        element.MouseEnter -= OnEnter;
        element.MouseLeave -= OnLeave;
        element.PreviewMouseLeftButtonDown -= OnPress;
        element.PreviewMouseLeftButtonUp -= OnRelease;

        if ((HoverMotion)e.NewValue == HoverMotion.None)
            return;

        element.MouseEnter += OnEnter;
        element.MouseLeave += OnLeave;
        // Only these tiers shrink when pressed. Other non-None tiers glow but never scale.
        if ((HoverMotion)e.NewValue is HoverMotion.Lift or HoverMotion.Press or HoverMotion.Card)
        {
            element.PreviewMouseLeftButtonDown += OnPress;
            element.PreviewMouseLeftButtonUp += OnRelease;
        }
    }

    private static void OnEnter(object? sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement el || !el.IsEnabled) return;
        HoverMotion kind = GetHover(el);

        // Rows animate their backdrop instead of glowing or lifting.
        if (kind == HoverMotion.Row)
        {
            if (el is Border row) AnimateBackground(row, hover: true);
            return;
        }

        // Each hover tier has its own glow and lift; Card lifts furthest.
        (double Opacity, double Blur, double Lift) = kind switch
        {
            HoverMotion.Lift => (0.45, 22, -3d),
            HoverMotion.Card => (0.34, 30, -4d),
            HoverMotion.Press => (0.38, 16, 0d),
            _ => (0.28, 16, 0d)
        };

        DropShadowEffect glow = EnsureGlow(el);
        glow.BeginAnimation(DropShadowEffect.OpacityProperty,
            new DoubleAnimation(Opacity, Fast) { EasingFunction = EaseOut });
        glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty,
            new DoubleAnimation(Blur, Fast) { EasingFunction = EaseOut });

        if (Lift != 0)
        {
            Transforms t = EnsureTransforms(el);
            t.Translate.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(Lift, Fast) { EasingFunction = EaseOut });
        }
    }

    private static void OnLeave(object? sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement el) return;

        if (GetHover(el) == HoverMotion.Row)
        {
            if (el is Border row) AnimateBackground(row, hover: false);
            return;
        }

        // Fade the glow back out and release the effect afterwards (unless the
        // mouse came back or the effect was replaced meanwhile).
        if (el.Effect is DropShadowEffect glow && !glow.IsFrozen)
        {
            var fade = new DoubleAnimation(0, Fast) { EasingFunction = EaseOut };
            fade.Completed += (_, _) =>
            {
                // The effect is cleared only if the pointer did not return and no other code
                // replaced the effect while the fade ran. Otherwise a fresh hover glow would
                // vanish.
                if (!el.IsMouseOver && ReferenceEquals(el.Effect, glow))
                    el.ClearValue(UIElement.EffectProperty);
            };
            glow.BeginAnimation(DropShadowEffect.OpacityProperty, fade);
        }

        // The hover transform is reset only if a group already exists. An element that never
        // lifted or was never pressed does not get a new transform just to animate back to zero.
        if (el.RenderTransform is TransformGroup)
        {
            Transforms t = EnsureTransforms(el);
            t.Translate.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, Fast) { EasingFunction = EaseOut });
            t.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, Fast));
            t.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, Fast));
        }
    }

    private static void OnPress(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el || !el.IsEnabled) return;
        Transforms t = EnsureTransforms(el);
        // Shrink slightly while pressed; a RenderTransform does not affect layout.
        var down = TimeSpan.FromMilliseconds(80);
        t.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.975, down));
        t.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.975, down));
    }

    private static void OnRelease(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        Transforms t = EnsureTransforms(el);
        // Release bounces back: a slight overshoot past 1 before settling, so
        // the press is finished with a little life.
        var settle = new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 }
        };
        // One animation instance drives both axes, so X and Y stay in step through the overshoot.
        t.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, settle);
        t.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, settle);
    }

    private static DropShadowEffect EnsureGlow(FrameworkElement element)
    {
        // A frozen effect, for example one shared from a resource, cannot be animated, so it is
        // replaced by a new glow the element owns.
        if (element.Effect is DropShadowEffect existing && !existing.IsFrozen)
            return existing;

        Color primary = element.TryFindResource("PrimaryColor") is Color c ? c : Colors.DodgerBlue;

        var glow = new DropShadowEffect { Color = primary, ShadowDepth = 0, BlurRadius = 8, Opacity = 0 };
        element.Effect = glow;
        return glow;
    }

    // Locate (or build) the element's ScaleTransform + TranslateTransform inside a
    // TransformGroup, kept as a strongly typed pair.
    private sealed record Transforms(TranslateTransform Translate, ScaleTransform Scale);

    private static Transforms EnsureTransforms(FrameworkElement element)
    {
        // An existing group is reused only when it holds exactly a scale followed by a translate.
        // Any other transform is replaced, which drops whatever it held.
        if (element.RenderTransform is TransformGroup { Children: { Count: 2 } children }
            && children[0] is ScaleTransform scale
            && children[1] is TranslateTransform translate)
            return new Transforms(translate, scale);

        var scaleT = new ScaleTransform(1, 1);
        var translateT = new TranslateTransform();
        // The origin is centred so that a press shrinks the element toward its middle and not
        // toward its top-left corner.
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        element.RenderTransform = new TransformGroup { Children = { scaleT, translateT } };
        return new Transforms(translateT, scaleT);
    }

    // Rows fade a translucent hover color in and out on their own background.
    private static void AnimateBackground(Border row, bool hover)
    {
        Color accent = row.TryFindResource("SurfaceHoverBrush") is SolidColorBrush hovered
            ? hovered.Color
            : Color.FromRgb(46, 53, 62);
        Color target = hover ? Color.FromArgb(150, accent.R, accent.G, accent.B) : Color.FromArgb(0, accent.R, accent.G, accent.B);

        // A frozen brush, typically one set from a style or resource, is swapped for an owned
        // transparent brush in the accent color, so the animation starts from invisible.
        if (row.Background is not SolidColorBrush brush || brush.IsFrozen)
        {
            brush = new SolidColorBrush(Color.FromArgb(0, accent.R, accent.G, accent.B));
            row.Background = brush;
        }

        brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(target, Fast));
    }

    /// <summary>Fade and rise children whenever their container becomes visible.</summary>
    public static readonly DependencyProperty RevealOnShowProperty =
        DependencyProperty.RegisterAttached("RevealOnShow", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, OnRevealChanged));

    /// <summary>RevealOnShowProperty accessors.</summary>
    public static bool GetRevealOnShow(DependencyObject d) => (bool)d.GetValue(RevealOnShowProperty);
    /// <summary>RevealOnShowProperty accessors.</summary>
    public static void SetRevealOnShow(DependencyObject d, bool value) => d.SetValue(RevealOnShowProperty, value);

    /// <summary>Play the reveal child by child instead of all at once.</summary>
    public static readonly DependencyProperty StaggerProperty =
        DependencyProperty.RegisterAttached("Stagger", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, OnRevealChanged));

    /// <summary>StaggerProperty accessors.</summary>
    public static bool GetStagger(DependencyObject d) => (bool)d.GetValue(StaggerProperty);
    /// <summary>StaggerProperty accessors.</summary>
    public static void SetStagger(DependencyObject d, bool value) => d.SetValue(StaggerProperty, value);

    private static void OnRevealChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        element.IsVisibleChanged -= OnVisibleChanged;
        element.Loaded -= OnLoaded;

        // Both handlers are attached only while RevealOnShow is true. A change to Stagger re-runs
        // this method but adds nothing unless the reveal is on.
        if (GetRevealOnShow(element))
        {
            element.IsVisibleChanged += OnVisibleChanged;
            element.Loaded += OnLoaded;
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded covers an element that is already visible at attach time, because
        // IsVisibleChanged would not fire for it.
        if (sender is FrameworkElement el && el.IsVisible)
            Play(el);
    }

    private static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is FrameworkElement el && e.NewValue is true)
            Play(el);
    }

    private static void Play(FrameworkElement element)
    {
        // Stagger fades the visible children in one by one; otherwise the
        // whole container rises at once.
        if (GetStagger(element) && element is Panel panel)
        {
            int index = 0;
            foreach (UIElement child in panel.Children)
            {
                // Collapsed or hidden children are skipped and do not take a stagger slot, so the
                // first visible child starts with no delay.
                if (child.Visibility != Visibility.Visible) continue;
                if (child is FrameworkElement fe)
                    RiseIn(fe, TimeSpan.FromMilliseconds(Math.Min(index++, 8) * 45));
            }
            return;
        }

        RiseIn(element, TimeSpan.Zero);
    }

    private static void RiseIn(FrameworkElement element, TimeSpan delay)
    {
        // Adopt the translate inside our own wrapper, or an unfrozen one; otherwise
        // build our own so the reveal's rise is never silently discarded on a
        // frozen transform.
        TranslateTransform translate;
        // The group built by EnsureTransforms is reused, so the reveal rise and the hover lift
        // drive the same TranslateTransform and do not overwrite each other's wrapper.
        if (element.RenderTransform is TransformGroup
            {
                Children: { Count: 2 }
            } grp && grp.Children[0] is ScaleTransform && grp.Children[1] is TranslateTransform shared)
            translate = shared;
        else if (element.RenderTransform is TranslateTransform t && !t.IsFrozen)
            translate = t;
        else
        {
            translate = new TranslateTransform();
            element.RenderTransform = translate;
        }

        // Opacity is set to 0 before the animation starts, so a delayed child stays hidden during
        // its BeginTime and does not flash in first.
        element.Opacity = 0;
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, Reveal) { BeginTime = delay, EasingFunction = EaseOut });
        translate.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(14, 0, Reveal) { BeginTime = delay, EasingFunction = EaseOut });
    }
}

/// <summary>
/// The sector mosaic: every cell is the same size, laid out in the grid whose
/// cells come closest to square in the available space.
/// </summary>
public sealed class SectorMapPanel : Panel
{
    /// <summary>Space between cells, DIP.</summary>
    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register("Gap", typeof(double), typeof(SectorMapPanel),
            new FrameworkPropertyMetadata(3d, FrameworkPropertyMetadataOptions.AffectsArrange));

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    // The grid shape: the divisor of the child count whose cells are closest
    // to square in the available space.
    private (int Columns, int Rows) Layout(Size size)
    {
        int n = InternalChildren.Count;
        // With no children the panel still returns a 1x1 grid, so callers never divide by zero
        // columns or rows.
        if (n == 0)
            return (1, 1);
        // An unbounded or zero size falls back to 480 by 72 here, so the aspect ratio stays
        // finite.
        double width = double.IsInfinity(size.Width) || size.Width <= 0 ? 480 : size.Width;
        double height = double.IsInfinity(size.Height) || size.Height <= 0 ? 72 : size.Height;

        // Columns: the divisor whose cell aspect is nearest 1:1.
        (int Columns, int Rows) best = (n, 1);
        double bestScore = double.MaxValue;
        for (int columns = 1; columns <= n; columns++)
        {
            // Only exact divisors are tried, so every grid is full with no empty slot. A prime
            // count always ends up as a single row or a single column.
            if (n % columns != 0)
                continue;
            int rows = n / columns;
            // This is the cell's width over its height. Example: 480 by 72 with 8 children gives
            // 8x1 cells of 60 by 72, an aspect of about 0.83, which beats 4x2 cells of 120 by 36.
            double aspect = (width / columns) / (height / rows);
            // distance from square on a log scale, so 2x1 and 1x2 score alike
            double score = Math.Abs(Math.Log(aspect));
            if (score < bestScore)
            {
                bestScore = score;
                best = (columns, rows);
            }
        }

        return best;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        (int columns, int rows) = Layout(availableSize);
        // Only infinity is replaced here, unlike the Layout fallback. A zero size is kept, so the
        // measured cells clamp to 0 instead of using the fallback size.
        double width = double.IsInfinity(availableSize.Width) ? 480 : availableSize.Width;
        double height = double.IsInfinity(availableSize.Height) ? 72 : availableSize.Height;
        // Children are measured at the cell size minus the gap, clamped at 0, so a Gap wider than
        // a cell never produces a negative size.
        var cell = new Size(Math.Max(0, width / columns - Gap), Math.Max(0, height / rows - Gap));
        foreach (UIElement child in InternalChildren)
            child.Measure(cell);
        // The host gets the full bounds it asked for
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        (int columns, int rows) = Layout(finalSize);
        // Each cell's pitch is (width + Gap) / columns, so the last column ends flush with the
        // edge once its trailing gap is subtracted. Example: width 100, Gap 3, 4 columns gives a
        // pitch of 25.75 and cells 22.75 wide, and the last cell ends at 3 * 25.75 + 22.75 = 100.
        double cellWidth = (finalSize.Width + Gap) / columns;
        double cellHeight = (finalSize.Height + Gap) / rows;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            int column = i % columns;
            int row = i / columns;
            InternalChildren[i].Arrange(new Rect(column * cellWidth, row * cellHeight, Math.Max(0, cellWidth - Gap),
                Math.Max(0, cellHeight - Gap)));
        }

        return finalSize;
    }
}
