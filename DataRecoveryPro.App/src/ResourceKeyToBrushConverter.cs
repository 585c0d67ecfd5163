using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

using DataRecoveryPro.App.Theming;

namespace DataRecoveryPro.App;

/// <summary>
/// Resolves a brush resource key against the current application resources.
///
/// For a <see cref="SolidColorBrush"/> it returns a fresh copy rather than the shared
/// resource instance. The copy is tracked and recoloured whenever the theme changes, so
/// it follows theme switches the way DynamicResource would.
/// </summary>
public sealed class ResourceKeyToBrushConverter : IValueConverter
{
    // Brushes handed out so far, keyed by the resource they should mirror. Held through
    // weak references so dead entries can be purged.
    private static readonly List<(WeakReference<SolidColorBrush> Ref, string Key)> Live = new();

    static ResourceKeyToBrushConverter()
    {
        // Subscribed once per type, not per instance, because every copy sits in the one static
        // list.
        ThemeManager.ThemeChanged += _ => Recolour();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-string values skip the lookup and take the fallback below.
        if (value is string key)
        {
            var lookup = Application.Current?.TryFindResource(key) as Brush;
            if (lookup is not null)
            {
                // Not a solid colour brush: don't copy, just hand the brush back.
                if (lookup is not SolidColorBrush solid)
                    return lookup;

                // Copy the resource brush and remember its key so theme changes can
                // recolour the copy while its receiver still holds it.
                var copy = new SolidColorBrush(solid.Color) { Opacity = solid.Opacity };
                // Purges dead entries only once the list passes 4096, so a normal Convert call
                // stays a plain append. Live brushes are never removed, so the list can still
                // exceed that size.
                if (Live.Count > 4096) Live.RemoveAll(entry => !entry.Ref.TryGetTarget(out _));
                Live.Add((new WeakReference<SolidColorBrush>(copy), key));
                return copy;
            }
        }

        // Fallback so an unknown key doesn't fail the binding.
        return Application.Current?.TryFindResource("TextBrush") as Brush
               ?? Brushes.Gray;
    }

    private static void Recolour()
    {
        // Purge collected copies first so the loop below only walks brushes some receiver still
        // holds; without this the list would keep growing between theme switches.
        Live.RemoveAll(entry => !entry.Ref.TryGetTarget(out _));

        foreach (var (weak, key) in Live)
        {
            if (!weak.TryGetTarget(out var brush)) continue;
            // A key that no longer resolves to a solid colour brush leaves the copy at its last
            // colour rather than clearing it.
            if (Application.Current?.TryFindResource(key) is SolidColorBrush current)
            {
                brush.Color = current.Color;
                brush.Opacity = current.Opacity;
            }
        }
    }

    /// <summary>
    /// One-way only; a brush can't be turned back into a key.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
