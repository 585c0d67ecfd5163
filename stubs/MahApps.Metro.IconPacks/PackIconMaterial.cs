// Stand-in for the MahApps.Metro.IconPacks package, which the package registry here does not serve.
// It keeps the package's surface that the App uses (a control with a Kind) but carries none of
// the package's icon artwork: each icon is drawn as a round badge holding the initials of its
// kind's name (e.g. "HarddiskPlus" → "HP"), in the control's Foreground, scaled to its size.
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MahApps.Metro.IconPacks;

/// <summary>A Material icon, chosen by <see cref="Kind"/>.</summary>
public class PackIconMaterial : Control
{
    /// <summary>Identifies the <see cref="Kind"/> dependency property.</summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconMaterialKind), typeof(PackIconMaterial),
        new FrameworkPropertyMetadata(default(PackIconMaterialKind),
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    static PackIconMaterial()
    {
        // Icons are decoration: they take no focus and, by default, no hits of their own.
        FocusableProperty.OverrideMetadata(typeof(PackIconMaterial), new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(PackIconMaterial), new FrameworkPropertyMetadata(false));
        // Foreground changes must repaint, as the badge is drawn in it.
        ForegroundProperty.OverrideMetadata(typeof(PackIconMaterial),
            new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
    }

    /// <summary>The icon shown.</summary>
    public PackIconMaterialKind Kind
    {
        get => (PackIconMaterialKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>Unsized, an icon takes 16 × 16 like the package's default.</summary>
    protected override Size MeasureOverride(Size constraint)
    {
        var w = double.IsNaN(Width) ? 16 : Width;
        var h = double.IsNaN(Height) ? 16 : Height;
        return new Size(Math.Min(w, constraint.Width), Math.Min(h, constraint.Height));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0 || Kind == PackIconMaterialKind.None) return;

        var centre = new Point(ActualWidth / 2, ActualHeight / 2);
        var stroke = Math.Max(1, size / 12);
        dc.DrawEllipse(null, new Pen(Foreground, stroke), centre, size / 2 - stroke / 2, size / 2 - stroke / 2);

        var initials = Initials(Kind);
        if (initials.Length == 0) return;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var text = new FormattedText(initials, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            size * (initials.Length > 1 ? 0.38 : 0.5), Foreground, dpi);
        dc.DrawText(text, new Point(centre.X - text.Width / 2, centre.Y - text.Height / 2));
    }

    /// <summary>
    /// The capitals of a kind's name, at most two ("Outline" left out, as it only names a
    /// drawing style); a value with no name (a number cast to the enum) draws the badge alone.
    /// </summary>
    internal static string Initials(PackIconMaterialKind kind)
    {
        var name = Enum.GetName(kind);
        if (name is null) return "";
        if (name.EndsWith("Outline", StringComparison.Ordinal) && name.Length > "Outline".Length)
            name = name[..^"Outline".Length];
        return new string(name.Where(char.IsUpper).Take(2).ToArray());
    }
}
