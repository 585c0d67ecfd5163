/*
 * Double-clicking a row in the found-partitions grid runs the view model's preview command on it.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.App.ViewModels;
using Microsoft.Win32;

namespace DataRecoveryPro.App.Views;

public partial class LostPartitionsPage : UserControl
{
    public LostPartitionsPage()
    {
        InitializeComponent();
    }

    private void FoundGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Nothing happens unless the context is the view model, a row is selected and the command
        // accepts that row.
        if (DataContext is LostPartitionsViewModel vm &&
            FoundGrid.SelectedItem is FoundPartitionRow row &&
            vm.PreviewCommand.CanExecute(row))
        {
            vm.PreviewCommand.Execute(row);
        }
    }
}
