/*
 * Code-behind for a map control whose markup InitializeComponent loads, exposing two bindable
 * inputs: any sequence of cells and a ShowWrong flag.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace DataRecoveryPro.App.Controls;

public partial class SurfaceMapView : UserControl
{
    public SurfaceMapView() => InitializeComponent();

    /// <summary>
    /// Cells has no default and starts null.
    /// </summary>
    public static readonly DependencyProperty CellsProperty =
        DependencyProperty.Register(nameof(Cells), typeof(IEnumerable), typeof(SurfaceMapView));

    /// <summary>
    /// This is registered without metadata, so ShowWrong defaults to false.
    /// </summary>
    public static readonly DependencyProperty ShowWrongProperty =
        DependencyProperty.Register(nameof(ShowWrong), typeof(bool), typeof(SurfaceMapView));

    public IEnumerable? Cells
    {
        get => (IEnumerable?)GetValue(CellsProperty);
        set => SetValue(CellsProperty, value);
    }

    public bool ShowWrong
    {
        get => (bool)GetValue(ShowWrongProperty);
        set => SetValue(ShowWrongProperty, value);
    }
}
