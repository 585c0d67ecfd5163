using System.Windows;
using System.Windows.Controls;

namespace DataRecoveryPro.App.Views;

public partial class IosBackupPage : UserControl
{
    public IosBackupPage()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ViewModels.IosBackupViewModel vm)
            {
                vm.PropertyChanged += (_, e) =>
                {
                    // Clearing the box raises PasswordChanged, which passes the empty password on
                    // to the view model.
                    if (e.PropertyName == nameof(ViewModels.IosBackupViewModel.Selected)) PasswordInput.Clear();
                };
            }
        };
    }

    // The box is wiped the moment the selected backup changes so a
    // password never carries over onto the next one.
    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be bound, so each change is pushed to the view model by
        // hand.
        if (DataContext is ViewModels.IosBackupViewModel vm)
            vm.PasswordChanged(PasswordInput.Password);
    }
}
