using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DataRecoveryPro.App.Theming;

/// <summary>
/// Keeps the text clear at the scaling Windows is running at.
///
/// At 120% scaling and above, text uses ideal formatting; below that, display
/// formatting. The mode is applied as metadata overrides on the window and
/// popup types, together with layout rounding and high-quality bitmap scaling.
/// </summary>
public static class CrispText
{
    /// <summary>Display formatting below 120% scaling, ideal formatting from there up.</summary>
    public static TextFormattingMode Mode { get; private set; } = TextFormattingMode.Display;

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    public static void Apply()
    {
        var scale = 1.0;
        try
        {
            // GetDpiForSystem returns 96 at 100% scaling, so 120 DPI gives 1.25 and 144 gives 1.5.
            scale = GetDpiForSystem() / 96.0;
        }
        catch (EntryPointNotFoundException)
        {
            // Older Windows without the call: treated as 100%.
        }

        // At 1.2 and above ideal formatting is used; 96 DPI (1.0) and 115 DPI (about 1.198) stay
        // on display formatting.
        var mode = scale < 1.2
            ? TextFormattingMode.Display
            : TextFormattingMode.Ideal;

        // Set on the window and on the popup types, which have roots of their own
        // and so do not inherit the values from the window.
        foreach (var type in new[]
        {
            typeof(Window),
            typeof(Popup),
            typeof(ContextMenu),
            typeof(System.Windows.Controls.ToolTip),
        })
        {
            // OverrideMetadata must run before any instance of the type is created, so Apply
            // belongs early in start-up.
            Override(type, mode);
        }

        // Set only after the overrides, so readers of Mode see the mode actually applied.
        Mode = mode;
    }

    private static void Override(Type type, TextFormattingMode mode)
    {
        // Each property is overridden separately so that one refusal, such as a type already
        // overridden, leaves the rest in place.
        TryOverride(() => TextOptions.TextFormattingModeProperty.OverrideMetadata(
            type, new FrameworkPropertyMetadata(mode,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.Inherits)));

        TryOverride(() => TextOptions.TextRenderingModeProperty.OverrideMetadata(
            type, new FrameworkPropertyMetadata(
                TextRenderingMode.Auto,
                FrameworkPropertyMetadataOptions.AffectsRender |
                FrameworkPropertyMetadataOptions.Inherits)));

        TryOverride(() => RenderOptions.BitmapScalingModeProperty.OverrideMetadata(
            type, new FrameworkPropertyMetadata(
                BitmapScalingMode.HighQuality,
                FrameworkPropertyMetadataOptions.Inherits)));

        TryOverride(() => FrameworkElement.UseLayoutRoundingProperty.OverrideMetadata(
            type, new FrameworkPropertyMetadata(true,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.Inherits)));
    }

    /// <summary>
    /// Applies one metadata override. A property refused for a type should cost
    /// that one property, not skip the others or abort start-up.
    /// ArgumentException and InvalidOperationException are swallowed;
    /// everything else propagates.
    /// </summary>
    internal static void TryOverride(Action set)
    {
        try
        {
            set();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
        }
    }
}
