using System.Windows;

namespace DataRecoveryPro.App.Views;

/// <summary>
/// The splash shown from start-up until the main window is ready; <c>App.OnStartup</c> closes it.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow() => InitializeComponent();
}
