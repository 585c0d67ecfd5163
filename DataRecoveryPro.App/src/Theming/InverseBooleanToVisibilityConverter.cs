using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DataRecoveryPro.App.Theming;

/// <summary>
/// Shows an element when the bound value is false and collapses it otherwise.
/// </summary>
public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not a bool, including null, collapses the element.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b && !b ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Hidden and Collapsed both map back to true; a value that is not a Visibility maps to false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility visibility && visibility != Visibility.Visible;
}
