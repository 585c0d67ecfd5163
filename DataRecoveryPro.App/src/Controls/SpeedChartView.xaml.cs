/*
 * Code-behind for a chart control whose markup InitializeComponent loads. It declares four
 * dependency properties for bindings to fill: a sequence of bars, a title, range text and the bar
 * brush. The two text properties default to an empty string rather than null.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Canvas = System.Windows.Controls.Canvas;

namespace DataRecoveryPro.App.Controls;

public partial class SpeedChartView : UserControl
{
    public SpeedChartView()
    {
        InitializeComponent();
        // This runs after InitializeComponent and ties BarBrush to the PrimaryBrush resource as a
        // dynamic reference, so a theme swap recolours the bars. Assigning BarBrush directly
        // replaces that reference.
        SetResourceReference(BarBrushProperty, "PrimaryBrush");
    }

    /// <summary>
    /// Bars has no default and is typed only as IEnumerable, so it starts null and accepts any
    /// sequence.
    /// </summary>
    public static readonly DependencyProperty BarsProperty =
        DependencyProperty.Register(nameof(Bars), typeof(IEnumerable), typeof(SpeedChartView));

    public static readonly DependencyProperty RangeTextProperty =
        DependencyProperty.Register(nameof(RangeText), typeof(string), typeof(SpeedChartView),
            new PropertyMetadata(""));

    public static readonly DependencyProperty BarBrushProperty =
        DependencyProperty.Register(nameof(BarBrush), typeof(Brush), typeof(SpeedChartView));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(SpeedChartView),
            new PropertyMetadata(""));

    public IEnumerable? Bars
    {
        get => (IEnumerable?)GetValue(BarsProperty);
        set => SetValue(BarsProperty, value);
    }

    public string RangeText
    {
        get => (string)GetValue(RangeTextProperty);
        set => SetValue(RangeTextProperty, value);
    }

    public Brush? BarBrush
    {
        get => (Brush?)GetValue(BarBrushProperty);
        set => SetValue(BarBrushProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}
