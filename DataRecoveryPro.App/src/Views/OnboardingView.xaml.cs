/*
 * Code-behind for the onboarding overlay. It hides the brand column below 1000px width, maps the
 * arrow keys to the tour's next and back commands, and focuses the start-tour choice when the
 * overlay becomes visible. It also lets the header drag, minimise and close the hosting window.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DataRecoveryPro.App.ViewModels;
using Key = System.Windows.Input.Key;

namespace DataRecoveryPro.App.Views;

/// <summary>
/// The onboarding overlay.
/// </summary>
public partial class OnboardingView : System.Windows.Controls.UserControl
{
    public OnboardingView()
    {
        InitializeComponent();

        // Brand column + brand pane only when there is room (1000px and up).
        var brandWidth = BrandColumn.Width;
        var brandMin = BrandColumn.MinWidth;
        // The width and minimum width captured above are put back when the view widens again. At
        // 999px both are set to 0; at 1000px the saved values return.
        SizeChanged += (_, e) =>
        {
            var wide = e.NewSize.Width >= 1000;
            BrandPanel.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
            BrandColumn.MinWidth = wide ? brandMin : 0;
            BrandColumn.Width = wide ? brandWidth : new GridLength(0);
        };

        // During a tour, → advances and ← goes back.
        PreviewKeyDown += (_, e) =>
        {
            // Keys pass through untouched unless the onboarding is in tour mode.
            if (DataContext is not MainViewModel { Onboarding: { IsTour: true } onboarding })
                return;

            // Right runs Next with no CanExecute check. Left runs Back only when Back can execute;
            // otherwise the key stays unhandled.
            if (e.Key is Key.Right)
            {
                onboarding.NextCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key is Key.Left && onboarding.BackCommand.CanExecute(null))
            {
                onboarding.BackCommand.Execute(null);
                e.Handled = true;
            }
        };

        // Land focus on the first choice.
        IsVisibleChanged += (_, _) =>
        {
            // Queued at Input priority, behind pending render work, so the button can take focus.
            if (IsVisible)
                Dispatcher.BeginInvoke(() => StartTour.Focus(), DispatcherPriority.Input);
        };
    }

    // Borderless window → the header doubles as the title bar.
    private void Drag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException when the left button isn't pressed, and that
        // exception is ignored here.
        try { Window.GetWindow(this)?.DragMove(); }
        catch (System.InvalidOperationException) { }
    }

    private void Minimise_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is { } w)
            w.WindowState = WindowState.Minimized;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
}
