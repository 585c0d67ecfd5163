using System.Windows;

namespace DataRecoveryPro.App.Views;

/// <summary>
/// Asks for a vault's passphrase. <see cref="Passphrase"/> holds what was typed once the dialog
/// closes with Open, and stays null when it was cancelled or left empty.
/// </summary>
public partial class VaultPassphraseDialog : Window
{
    public VaultPassphraseDialog(string vaultName)
    {
        InitializeComponent();
        TxtVault.Text = vaultName;
    }

    /// <summary>The passphrase typed, or null.</summary>
    public string? Passphrase { get; private set; }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // An empty box is not an answer; the caller reads null as "leave without opening".
        Passphrase = PassphraseInput.Password.Length > 0 ? PassphraseInput.Password : null;
        DialogResult = true;
    }
}
