/*
 * Code-behind that only builds the controls declared in this page's markup.
 */
using System.Windows.Controls;

namespace DataRecoveryPro.App.Views;

public partial class ExportPage : UserControl
{
    public ExportPage()
    {
        InitializeComponent();
    }
}
