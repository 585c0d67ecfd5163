/*
 * Code-behind for the RAID builder page; it only loads its XAML.
 */
using System.Windows.Controls;


namespace DataRecoveryPro.App.Views;

public partial class RaidBuilderPage : UserControl
{
    public RaidBuilderPage()
    {
        InitializeComponent();
    }
}
