/*
 * Code-behind that only builds the controls declared in this page's markup.
 */
using System.Windows.Controls;

namespace DataRecoveryPro.App.Views;

public partial class HashPage : UserControl
{
    public HashPage()
    {
        InitializeComponent();
    }
}
