/*
 * Code-behind for the partitions page: clicking a map segment selects its partition row.
 */
using System.Windows;
using System.Windows.Input;
using DataRecoveryPro.App.ViewModels;

namespace DataRecoveryPro.App.Views;

public partial class PartitionsPage : System.Windows.Controls.UserControl
{
    public PartitionsPage()
    {
        InitializeComponent();
    }

    private void MapSegment_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The clicked element's own DataContext supplies the row. Without a MainViewModel as page
        // context, the click does nothing.
        if (sender is FrameworkElement fe && fe.DataContext is PartitionRow row)
        {
            if (DataContext is MainViewModel vm)
                vm.Partitions.SelectedRow = row;
        }
    }
}
