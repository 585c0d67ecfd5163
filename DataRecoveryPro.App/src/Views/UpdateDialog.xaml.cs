using System.Windows;
using DataRecoveryPro.App.ViewModels;

namespace DataRecoveryPro.App.Views;

/// <summary>
/// The update prompt. While it is open the view model knows it (<see cref="UpdateViewModel.IsDialogOpen"/>),
/// so a download finishing in the background does not install behind it; Remind Later and Skip
/// close it through <see cref="UpdateViewModel.DialogCloseRequested"/>.
/// </summary>
public partial class UpdateDialog : Window
{
    private readonly UpdateViewModel _update;

    public UpdateDialog(UpdateViewModel update)
    {
        _update = update;
        InitializeComponent();
        DataContext = update;
        update.IsDialogOpen = true;
        update.DialogCloseRequested += CloseRequested;
        Closed += (_, _) =>
        {
            update.DialogCloseRequested -= CloseRequested;
            update.IsDialogOpen = false;
        };
    }

    // The request can come from a background download, so the close is marshalled to this window.
    private void CloseRequested() => Dispatcher.BeginInvoke(Close);
}
