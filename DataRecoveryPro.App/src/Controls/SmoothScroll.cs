using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DataRecoveryPro.App.Controls;

/// <summary>
/// Smooth wheel scrolling for a <see cref="ScrollViewer"/> that scrolls by pixels.
///
/// WPF's ScrollViewer jumps a fixed distance per notch. This attached behaviour keeps
/// that jump as the <i>target</i> and glides to it: each notch moves the target, and a
/// per-frame smoothing step (exponential, so there is no overshoot and no spring that
/// has to settle) closes on it - 60 px / notch at the default three wheel lines.
/// </summary>
public static class SmoothScroll
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(SmoothScroll),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject d, bool value) =>
        d.SetValue(IsEnabledProperty, value);

    // State per viewer, collected with it (no cleanup handlers to remember).
    private sealed class State
    {
        public double Target;
        public bool Animating;
        public TimeSpan Last;
    }

    private static readonly ConditionalWeakTable<ScrollViewer, State> States = new();

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer viewer) return;
        // Removing first means setting true twice never attaches the handlers twice.
        viewer.PreviewMouseWheel -= OnWheel;
        viewer.ScrollChanged -= OnScrollChanged;
        if (e.NewValue is true)
        {
            viewer.PreviewMouseWheel += OnWheel;
            viewer.ScrollChanged += OnScrollChanged;
        }
    }

    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        var viewer = (ScrollViewer)sender;
        // With CanContentScroll, offsets are in items, not pixels, so the pixel-based target would
        // be wrong; that case is left to WPF.
        if (e.Handled || viewer.CanContentScroll || viewer.ScrollableHeight <= 0) return;
        // Ctrl and Shift wheel gestures, such as zoom, are left to other handlers.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        var up = e.Delta > 0;

        // Only wheel that belongs to this viewer: every scroll viewer between the
        // source and this one must already be at that end, so inner lists keep
        // their own wheel until they run out.
        if (!Owns(viewer, e.OriginalSource as DependencyObject, up)) return;

        var state = States.GetValue(viewer, _ => new State());
        // A new gesture starts from where the viewer actually is; during a glide, notches add onto
        // the pending target.
        if (!state.Animating) state.Target = viewer.VerticalOffset;

        // At a scroll end the page does not glide on the spot - and the event is not
        // eaten either, so the same gesture still reaches an enclosing scroller.
        if ((up && state.Target <= 0) || (!up && state.Target >= viewer.ScrollableHeight))
            return;

        // An open combo drop-down holds mouse capture; it is closed so the page can move under it.
        if (Mouse.Captured is ComboBox { IsDropDownOpen: true } box) box.IsDropDownOpen = false;
        e.Handled = true;

        // For example, three lines give 48 px; Math.Clamp(... * 1.25) then makes one 120-delta
        // notch 60 px. Zero or negative settings fall back to 48 px, or 60 after the factor.
        var perNotch = SystemParameters.WheelScrollLines > 0
            ? SystemParameters.WheelScrollLines * 16
            : 48;
        state.Target = Math.Clamp(
            state.Target - e.Delta / 120.0 * perNotch * 1.25, 0, viewer.ScrollableHeight);

        if (!SystemParameters.ClientAreaAnimation)
        {
            viewer.ScrollToVerticalOffset(state.Target);
            return;
        }
        // A glide is already running and picks up the new target on its next frame.
        if (state.Animating) return;

        state.Animating = true;
        state.Last = TimeSpan.Zero;
        EventHandler? frame = null;
        frame = (_, args) =>
        {
            var now = ((RenderingEventArgs)args).RenderingTime;
            // The first frame assumes 1/60 s; later gaps are capped at 50 ms so a stall does not
            // jump the whole way.
            var dt = state.Last == TimeSpan.Zero
                ? 1.0 / 60 : Math.Min((now - state.Last).TotalSeconds, 0.05);
            state.Last = now;
            var offset = viewer.VerticalOffset;
            var gap = state.Target - offset;
            // A hidden viewer snaps straight to the target and unhooks, so no Rendering handler is
            // left running.
            if (Math.Abs(gap) < 0.5 || !viewer.IsVisible)
            {
                viewer.ScrollToVerticalOffset(state.Target);
                state.Animating = false;
                CompositionTarget.Rendering -= frame;
                return;
            }
            // Each frame closes 1 - e^(-16 dt) of the remaining gap.
            viewer.ScrollToVerticalOffset(offset + gap * (1 - Math.Exp(-dt * 16)));
        };
        CompositionTarget.Rendering += frame;
    }

    internal static bool Owns(ScrollViewer viewer, DependencyObject? source, bool up)
    {
        for (var node = source; node != null; node = VisualOrLogicalParent(node))
        {
            if (ReferenceEquals(node, viewer)) return true;
            // The 0.5 px tolerance matches the glide's stop threshold.
            if (node is ScrollViewer other
                && (up
                    ? other.VerticalOffset > 0.5
                    : other.ScrollableHeight - other.VerticalOffset > 0.5))
                return false;
        }
        return false;
    }

    // Outside a glide, keep the target in step with scrolling from elsewhere
    // (scroll bar, keyboard, layout changes).
    private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        var viewer = (ScrollViewer)sender;
        // Only viewers that have been wheeled have state; TryGetValue avoids creating one on every
        // scroll.
        if (States.TryGetValue(viewer, out var state) && !state.Animating)
            state.Target = viewer.VerticalOffset;
    }

    /// <summary>
    /// The visual parent, or the logical one where there is no visual parent
    /// (content elements, items that are not drawn yet).
    /// </summary>
    internal static DependencyObject? VisualOrLogicalParent(DependencyObject d) =>
        d is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);
}
