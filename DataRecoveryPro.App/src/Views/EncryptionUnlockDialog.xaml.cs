/*
 * Shows a modal unlock dialog for three kinds of encrypted source: a BitLocker volume this program
 * decrypts itself, a BitLocker volume that Windows unlocks, and a volume or container described by
 * a PasswordScheme. Each constructor keeps exactly one of the three source fields and shows only
 * the credential choices that source accepts. UnlockAsync reads and checks the inputs on the UI
 * thread, runs the matching unlock on a worker thread, and then either closes with DialogResult
 * true and ResultMessage set, or shows the error and re-enables the button. Key file bytes and
 * keyfile contents are zeroed once the unlock call returns or throws.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Encryption;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;

namespace DataRecoveryPro.App.Views;

public partial class EncryptionUnlockDialog : Window
{
    private static readonly Regex RecoveryKeyText = new(@"\d{6}(?:-\d{6}){7}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Only one of these three is set, by whichever constructor ran; UnlockAsync picks the unlock
    /// path by checking _scheme first, then _own, and falls back to _windows.
    /// </summary>
    private readonly BitLockerFveVolume? _own;
    private readonly BitLockerVolume? _windows;
    private readonly PasswordScheme? _scheme;
    /// <summary>
    /// Backs KeyfileList, so adding or removing an entry updates the list on screen and fires the
    /// CollectionChanged handler set up in the scheme constructor.
    /// </summary>
    private readonly ObservableCollection<KeyfileEntry> _keyfiles = new();

    /// <summary>The 8-hex Key ID of the volume's recovery protector, shown in the hint for the key box.</summary>
    private readonly string _recoveryKeyId = "";

    public EncryptionUnlockDialog(BitLockerFveVolume volume, string volumeTitle)
    {
        _own = volume;
        InitializeComponent();
        TxtVolume.Text = volumeTitle;
        TxtIntro.Text = Loc.T("Enter the volume's password or its 48-digit recovery key, or choose its key file. The recovery key may be in the Microsoft account it was saved to, on a printout, or in a .TXT file on another drive.");

        // The protector kinds on the volume decide which choices are shown below.
        bool hasPassword = volume.Protectors.Any(p => p.Kind == BitLockerProtector.Password);
        bool hasKey = volume.Protectors.Any(p => p.Kind == BitLockerProtector.RecoveryPassword);
        bool hasFile = volume.Protectors.Any(p => p.Kind == BitLockerProtector.StartupKey);
        BitLockerProtectorInfo? key = volume.Protectors.FirstOrDefault(p =>
            p.Kind == BitLockerProtector.RecoveryPassword);
        if (key != null)
        {
            // Takes the first eight characters of the ID's "D"-formatted text, uppercased; an ID
            // whose text starts "6f2a1b3c-" shows as "6F2A1B3C". The ID stays empty when the
            // volume has no recovery-password protector, and the hints and errors then leave it
            // out.
            _recoveryKeyId = key.Id.ToString("D").ToUpperInvariant()[..8];
        }

        // Offer only what actually unlocks this volume.
        UsePassword.Visibility = hasPassword ? Visibility.Visible : Visibility.Collapsed;
        UseRecoveryKey.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
        // A key file is offered for a recovery-password protector as well, because UnlockWithFile
        // also accepts a text file that holds the 48-digit key.
        UseKeyFile.Visibility = (hasFile || hasKey) ? Visibility.Visible : Visibility.Collapsed;
        (hasPassword ? UsePassword : hasKey ? UseRecoveryKey : UseKeyFile).IsChecked = true;

        // Focus is set once the window has loaded, because the input boxes cannot take keyboard
        // focus before they are shown.
        Loaded += (_, _) => FocusInput();
    }

    /// <param name="volume">A volume that Windows unlocks itself.</param>
    /// <param name="volumeTitle">"I: BITLOCKER" for a drive.</param>
    public EncryptionUnlockDialog(BitLockerVolume volume, string volumeTitle)
    {
        _windows = volume;
        InitializeComponent();
        TxtVolume.Text = volumeTitle;
        // Unlike the other constructors, this one sets no title, and the default hint is set later
        // by OnKindChanged.
        TxtIntro.Text = Loc.T("Windows must unlock it before its files can be read. Enter its password or its 48-digit recovery key. The key may be in the Microsoft account it was saved to, on a printout, or on a USB stick. DRE Pro passes it to Windows and never stores or logs it. Unlocking does not change any files on the volume.");

        // Windows is given only a password or a recovery key here.
        UseKeyFile.Visibility = Visibility.Collapsed;
        // The recovery key choice is left as the XAML shows it, so both of the kinds that
        // UnlockWithWindows maps are available.
        UsePassword.IsChecked = true;
        Loaded += (_, _) => FocusInput();
    }

    /// <param name="scheme">What to unlock, and how.</param>
    /// <param name="volumeTitle">"I: 3.2 GiB · file container" for a container.</param>
    public EncryptionUnlockDialog(PasswordScheme scheme, string volumeTitle)
    {
        _scheme = scheme;
        InitializeComponent();
        TxtTitle.Text = Loc.T(scheme.Title);
        TxtVolume.Text = volumeTitle;
        TxtIntro.Text = Loc.T(scheme.Intro);

        // Only a scheme with a keyfile alternative offers the segmented choice.
        SegmentBar.Visibility = scheme.UnlockWithFile == null ? Visibility.Collapsed : Visibility.Visible;
        // A scheme never offers the 48-digit recovery key; its choices are password and, if
        // UnlockWithFile is set, key file.
        UseRecoveryKey.Visibility = Visibility.Collapsed;
        UseKeyFile.Visibility = scheme.UnlockWithFile == null ? Visibility.Collapsed : Visibility.Visible;
        UsePassword.IsChecked = true;

        PimPanel.Visibility = scheme.UsesPim ? Visibility.Visible : Visibility.Collapsed;
        KdfPanel.Visibility = scheme.KeyDerivations.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The whole options area is hidden when the scheme has neither a PIM field nor any key
        // derivation to pick.
        SchemeOptions.Visibility = scheme.UsesPim || scheme.KeyDerivations.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // ChoiceLabel names the list where the first entry is a real choice, and is null
        // where that entry is how you ask for the slow search.
        if (scheme.ChoiceLabel != null)
        {
            KdfCaption.Text = Loc.T(scheme.ChoiceLabel);
        }
        else
        {
            // With this extra entry at index 0, UnlockAsync treats index 0 as no choice: for
            // derivations ["A", "B"] the list reads "Try All (Slower)", "A", "B"; index 0 passes
            // null and index 2 passes "B".
            PickKdf.Items.Add(Loc.T("Try All (Slower)"));
        }

        foreach (string kdf in scheme.KeyDerivations)
        {
            PickKdf.Items.Add(kdf);
        }
        // Index 0 is the first derivation when ChoiceLabel is set, and the try-all entry
        // otherwise.
        PickKdf.SelectedIndex = 0;

        TxtHint.Text = Loc.T("Passwords are case-sensitive.");
        if (scheme.Footer != null)
        {
            TxtFooter.Text = Loc.T(scheme.Footer);
        }
        if (scheme.ActionText != null)
        {
            BtnUnlock.Content = Loc.T(scheme.ActionText);
            // The window title follows the scheme title only when the scheme also renames the
            // action button.
            Title = Loc.T(scheme.Title);
        }

        // The keyfiles are inputs to the password. Offer them only for a scheme that takes them.
        KeyfilesPanel.Visibility = scheme.UnlockWithKeyfiles == null ? Visibility.Collapsed : Visibility.Visible;
        KeyfileList.ItemsSource = _keyfiles;
        // Runs on every add or remove, so the empty-list text and any earlier error follow the
        // list's contents.
        _keyfiles.CollectionChanged += (_, _) =>
        {
            TxtNoKeyfiles.Visibility = _keyfiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtError.Visibility = Visibility.Collapsed;
        };

        Loaded += (_, _) => FocusInput();
    }

    /// <summary>
    /// Set only on a successful unlock, just before DialogResult becomes true; it stays empty after
    /// a cancel or failure.
    /// </summary>
    public string ResultMessage { get; private set; } = "";

    private enum Credential { Password, RecoveryKey, KeyFile }

    /// <summary>A keyfile, or a folder of keyfiles, as the list shows it.</summary>
    public sealed record KeyfileEntry(string Path, bool IsFolder)
    {
        /// <summary>The file's or the folder's name, as Explorer shows it.</summary>
        public string Name => System.IO.Path.GetFileName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar)) is { Length: > 0 } n
            ? n : Path;

        public PackIconMaterialKind Icon => IsFolder ? PackIconMaterialKind.Folder : PackIconMaterialKind.File;
    }

    /// <summary>
    /// The key file choice wins whenever it is checked; otherwise the recovery key choice, and
    /// failing that, the password.
    /// </summary>
    private Credential Kind
    {
        get
        {
            if (UseKeyFile.IsChecked == true)
            {
                return Credential.KeyFile;
            }
            return UseRecoveryKey.IsChecked == true ? Credential.RecoveryKey : Credential.Password;
        }
    }

    /// <summary>The password, or the 48 digits.</summary>
    private string Secret => ChkShow.IsChecked == true ? InputShown.Text : InputSecret.Password;

    private void OnKindChanged(object sender, RoutedEventArgs e)
    {
        if (TxtHint == null || KeyFileRow == null)
        {
            return; // Checked fires while the window is still being built.
        }
        // Each switch clears both boxes, so text typed for one kind is never sent as another, for
        // example a password sent as a recovery key.
        Credential kind = Kind;
        TxtHint.Text = Loc.T(kind switch
        {
            Credential.RecoveryKey => _recoveryKeyId.Length > 0
                ? Loc.F("Eight groups of six digits. The right key has the Key ID {0}.", _recoveryKeyId)
                : "Eight groups of six digits, e.g. 123456-123456-…",
            Credential.KeyFile => _scheme != null
                ? _scheme.KeyFileHint
                : "A BitLocker startup key (.BEK), or a text file with the recovery key that BitLocker saved (.TXT).",
            _ => _scheme != null ? "Passwords are case-sensitive." : "The password you type when the drive is plugged in.",
        });
        // For a BitLocker key file, or a scheme whose file needs no password, the password row and
        // the show check box are hidden and only the file row is shown.
        bool intoTheBox = kind == Credential.KeyFile && _scheme?.KeyFileTakesPassword != true;
        SecretRow.Visibility = intoTheBox ? Visibility.Collapsed : Visibility.Visible;
        ChkShow.Visibility = intoTheBox ? Visibility.Collapsed : Visibility.Visible;
        KeyFileRow.Visibility = kind == Credential.KeyFile ? Visibility.Visible : Visibility.Collapsed;
        TxtError.Visibility = Visibility.Collapsed;
        InputSecret.Clear();
        InputShown.Clear();
        FocusInput();
    }

    private void OnShowChanged(object sender, RoutedEventArgs e)
    {
        // The text moves from one box to the other and the source box is cleared, so the secret
        // sits in only one control at a time.
        if (ChkShow.IsChecked == true)
        {
            InputShown.Text = InputSecret.Password;
            InputSecret.Clear();
            InputSecret.Visibility = Visibility.Collapsed;
            InputShown.Visibility = Visibility.Visible;
        }
        else
        {
            InputSecret.Password = InputShown.Text;
            InputShown.Clear();
            InputShown.Visibility = Visibility.Collapsed;
            InputSecret.Visibility = Visibility.Visible;
        }
        FocusInput();
    }

    private void FocusInput()
    {
        // No text box is shown in this case, so there is nothing to focus.
        if (Kind == Credential.KeyFile && _scheme?.KeyFileTakesPassword != true)
        {
            return;
        }
        (ChkShow.IsChecked == true ? InputShown : (Control)InputSecret).Focus();
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        // The filter is pairs of label and pattern joined by "|"; the scheme's filter, or the
        // BitLocker .bek/.txt pair, comes first, so it is the default, and "All Files" is always
        // added after it.
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("Choose The Key File"),
            Filter = (_scheme?.KeyFileFilter is { Length: > 0 } f
                          ? f
                          : Loc.T("BitLocker Key Files") + " (*.bek;*.txt)|*.bek;*.txt")
                     + "|" + Loc.T("All Files") + " (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) == true)
        {
            InputKeyFile.Text = dialog.FileName;
        }
        // Any earlier error is hidden even when the dialog was cancelled.
        TxtError.Visibility = Visibility.Collapsed;
    }

    // The keyfiles are inputs to the password. The folder is for the keys that live on a
    // stick: open it here and DRE Pro reads every file in it, the way VeraCrypt does.
    private void OnAddKeyfilesClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("Choose The Keyfiles"),
            Filter = Loc.T("All Files") + " (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        foreach (string path in dialog.FileNames)
        {
            // Each chosen file is added as its own entry, in the order the dialog returns them,
            // through the duplicate check in AddKeyfile.
            AddKeyfile(new KeyfileEntry(path, false));
        }
    }

    private void OnAddKeyfileFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.T("Choose A Keyfile Folder"),
        };
        if (dialog.ShowDialog(this) == true)
        {
            AddKeyfile(new KeyfileEntry(dialog.FolderName, true));
        }
    }

    private void AddKeyfile(KeyfileEntry entry)
    {
        // Paths are compared without regard to case, so picking the same file or folder twice
        // keeps a single entry.
        if (!_keyfiles.Any(k => string.Equals(k.Path, entry.Path, StringComparison.OrdinalIgnoreCase)))
        {
            _keyfiles.Add(entry);
        }
    }

    /// <summary>Fills the list with sample keyfiles for the guided tour.</summary>
    internal void ShowSampleKeyfilesForTour()
    {
        // These entries go straight into the list without the duplicate check, and no file is read
        // until an unlock runs.
        _keyfiles.Add(new KeyfileEntry(@"E:\Keys\holiday-photo.jpg", false));
        _keyfiles.Add(new KeyfileEntry(@"E:\Keys\USB Keyfiles", true));
    }

    private void OnRemoveKeyfileClick(object sender, RoutedEventArgs e)
    {
        // Each row's remove button carries its entry in Tag. Remove uses record equality, so it
        // removes the first entry with the same path and folder flag.
        if (sender is FrameworkElement { Tag: KeyfileEntry entry })
        {
            _keyfiles.Remove(entry);
        }
    }

    private async void OnUnlockClick(object sender, RoutedEventArgs e) => await UnlockAsync();

    private async void OnSecretKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }
        // Enter in either input box runs the same UnlockAsync as the button, including its guard
        // against a second run.
        e.Handled = true; // Enter unlocks; it does not beep or move the focus.
        await UnlockAsync();
    }

    private async Task UnlockAsync()
    {
        // The button is disabled while an unlock runs, so an Enter press during that time does
        // nothing instead of starting a second unlock.
        if (!BtnUnlock.IsEnabled)
        {
            return;
        }
        // All control values are read here on the UI thread; the worker thread below uses only
        // these copies.
        Credential kind = Kind;
        string secret = Secret;
        string keyFile = InputKeyFile.Text;

        // A recovery key is checked for format locally first, so a mistyped key fails without
        // reading the volume.
        if (kind == Credential.RecoveryKey && BitLockerFveVolume.RecoveryKeyBytes(secret) == null)
        {
            ShowError("That is not a valid recovery key. It has 48 digits in eight groups of six. Check for a mistyped digit.");
            return;
        }
        // The keyfiles the dialog holds: file paths, in the order they were added, and a
        // folder to read every file from, the way VeraCrypt does.
        List<string> keyfiles = _scheme?.UnlockWithKeyfiles == null
            ? []
            : _keyfiles.Select(k => k.Path).ToList();
        // A scheme may take an empty password as a real one.
        if (kind == Credential.Password && secret.Length == 0 && keyfiles.Count == 0
            && _scheme?.AllowsEmptyPassword != true)
        {
            ShowError(_scheme?.UnlockWithKeyfiles == null
                ? "Enter the password."
                : "Enter the password, add the keyfiles, or both.");
            return;
        }
        if (kind == Credential.KeyFile && keyFile.Length == 0)
        {
            ShowError("Choose the key file.");
            return;
        }
        // An empty PIM means 0. "485" becomes 485, while "-1" or "abc" stops here with an error.
        int pim = 0;
        if (_scheme?.UsesPim == true && InputPim.Text.Trim() is { Length: > 0 } pimText
            && (!int.TryParse(pimText, out pim) || pim < 0))
        {
            ShowError("The PIM is a whole number, such as 485. Leave it empty if none was set.");
            return;
        }
        // With a try-all entry at index 0, that index yields null and the scheme tries every
        // derivation. When ChoiceLabel is set, every index, 0 included, names one derivation.
        string? onlyKdf = _scheme != null && (PickKdf.SelectedIndex > 0 || _scheme.ChoiceLabel != null)
            ? PickKdf.SelectedItem as string : null;

        BtnUnlock.IsEnabled = false;
        BtnUnlock.Content = Loc.T(_scheme?.ActionText == null ? "Unlocking…" : "Opening…");
        try
        {
            (bool ok, string message) result;
            using (BusyService.Begin(_scheme != null ? _scheme.BusyText : "Checking the key…"))
            {
                // The scheme paths are checked first, with the file taking priority over keyfiles
                // and keyfiles over a plain password; then the program's own BitLocker reader, and
                // last the Windows unlock.
                result = await Task.Run(() => _scheme != null && kind == Credential.KeyFile
                    ? UnlockSchemeWithFile(_scheme, keyFile, secret)
                    : _scheme != null && keyfiles.Count > 0
                        ? UnlockSchemeWithKeyfiles(_scheme, keyfiles, secret, pim, onlyKdf)
                    : _scheme != null
                        ? _scheme.Unlock(secret, pim, onlyKdf)
                    : _own != null
                        ? UnlockOwn(_own, kind, secret, keyFile, _recoveryKeyId)
                        : UnlockWithWindows(kind, secret));
            }
            // On success the window closes and the caller reads ResultMessage; on failure the
            // message is shown and the user can try again.
            if (result.ok)
            {
                ResultMessage = result.message;
                DialogResult = true;
                Close();
            }
            else
            {
                ShowError(result.message);
            }
        }
        finally
        {
            secret = ""; // Drops this method's reference; the input boxes hold their own.
            // After a successful Close the window is no longer loaded, so the button is restored
            // only when the dialog is still open.
            if (IsLoaded)
            {
                BtnUnlock.IsEnabled = true;
                BtnUnlock.Content = Loc.T(_scheme?.ActionText ?? "Unlock");
            }
        }
    }

    /// <summary>Reads the keyfiles, unlocks with them, then wipes the copies.</summary>
    private static (bool ok, string message) UnlockSchemeWithKeyfiles(
        PasswordScheme scheme, IReadOnlyList<string> paths, string secret, int pim, string? kdf)
    {
        List<byte[]> keyfiles;
        try
        {
            // Only the KeyfileException case below turns into a message here; any other exception
            // from Load propagates to the caller.
            keyfiles = VeraCryptKeyfiles.Load(paths);
        }
        catch (KeyfileException ex)
        {
            // The file or folder name for the message is taken the same way KeyfileEntry.Name does
            // it, falling back to the full path.
            string name = Path.GetFileName(ex.Path.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } n ? n : ex.Path;
            string message = ex.Problem switch
            {
                KeyfileProblem.Empty => Loc.F("The keyfile {0} is empty. VeraCrypt does not accept empty keyfiles, so it cannot be one of this volume's.", name),
                KeyfileProblem.EmptyFolder => Loc.F("The folder {0} has no files to use as keyfiles. Hidden files and subfolders are not used.", name),
                _ => Loc.F("The file could not be read: {0}", ex.InnerException?.Message ?? name),
            };
            return (false, message);
        }
        try
        {
            // This is called only with a non-empty keyfile list, and UnlockAsync builds one only
            // when UnlockWithKeyfiles is set.
            return scheme.UnlockWithKeyfiles!(secret, pim, kdf, keyfiles);
        }
        finally
        {
            // The finally clears the keyfile contents whether the unlock succeeds, fails or
            // throws.
            foreach (byte[] k in keyfiles)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(k);
            }
        }
    }

    /// <summary>
    /// Reads the key file and unlocks the scheme with its bytes (with the password, where the
    /// scheme takes one beside the file), then wipes the copy.
    /// </summary>
    private static (bool ok, string message) UnlockSchemeWithFile(PasswordScheme scheme, string path, string secret)
    {
        byte[] bytes;
        try
        {
            // Reached only while the key file choice is selected, which the scheme constructor
            // shows only when UnlockWithFile is set.
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (false, Loc.F("The file could not be read: {0}", ex.Message));
        }
        try
        {
            return scheme.UnlockWithFile!(bytes, secret);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Opens the volume with a key file: a BitLocker startup key (.BEK), or a text file holding
    /// the 48-digit recovery key, as Windows saves it. Null, with the reason, when it does not fit.
    /// </summary>
    private static BitLockerReader? UnlockWithFile(BitLockerFveVolume volume, string path, out string? why)
    {
        why = null;
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            why = Loc.F("The file could not be read: {0}", ex.Message);
            return null;
        }
        try
        {
            // A startup key is tried first. If the bytes parse as one but do not fit the volume,
            // the text search below is not tried.
            if (BitLockerFveVolume.StartupKeyOf(bytes) is not null)
            {
                var reader = volume.UnlockWithStartupKey(bytes);
                if (reader == null) why = "That startup key is not one of this volume's.";
                return reader;
            }

            // A recovery key file: the 48 digits in eight groups of six, wherever they stand in the text.
            var text = System.Text.Encoding.Unicode.GetString(bytes) is var wide && RecoveryKeyPattern.IsMatch(wide)
                ? wide : System.Text.Encoding.UTF8.GetString(bytes);
            // Every match is tried in file order and the first one that unlocks wins, so a file
            // listing keys for several volumes still works.
            foreach (System.Text.RegularExpressions.Match match in RecoveryKeyPattern.Matches(text))
            {
                var reader = volume.UnlockWithRecoveryKey(match.Value);
                if (reader != null) return reader;
            }
            why = "That file holds no startup key or recovery key for this volume.";
            return null;
        }
        finally
        {
            // Only the raw byte array is cleared here; the decoded text is not.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static readonly System.Text.RegularExpressions.Regex RecoveryKeyPattern =
        new(@"\d{6}(?:-\d{6}){7}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Each branch either returns a failure message or leaves a reader that has opened the volume.
    /// </summary>
    private static (bool ok, string message) UnlockOwn(
        BitLockerFveVolume volume, Credential kind, string secret, string keyFile, string keyId)
    {
        BitLockerReader? reader;
        switch (kind)
        {
            case Credential.Password:
                reader = volume.UnlockWithPassword(secret);
                if (reader == null)
                {
                    return (false, "That password is not right for this volume. Passwords are case-sensitive.");
                }
                break;
            case Credential.RecoveryKey:
                reader = volume.UnlockWithRecoveryKey(secret);
                if (reader == null)
                {
                    return (false, keyId.Length > 0
                        ? Loc.F("That recovery key is not the one for this volume. Look for the key whose Key ID starts with {0}.", keyId)
                        : "That recovery key is not the one for this volume.");
                }
                break;
            default:
                // The key file path gives its own reason, such as an unreadable file or a startup
                // key that does not match, and falls back to a general message.
                reader = UnlockWithFile(volume, keyFile, out string? fileWhy);
                if (reader == null)
                {
                    return (false, fileWhy ?? "That file does not unlock this volume.");
                }
                break;
        }
        // The reader only proves the credential fits; it is disposed here and only the success
        // message is returned.
        reader.Dispose();
        return (true, kind switch
        {
            Credential.Password => "Unlocked with its password. DRE Pro reads it decrypted, read-only.",
            Credential.RecoveryKey => "Unlocked with its recovery key. DRE Pro reads it decrypted, read-only.",
            _ => "Unlocked with its key file. DRE Pro reads it decrypted, read-only.",
        });
    }

    /// <summary>
    /// Windows checks the password or the recovery key and unlocks the volume itself.
    /// </summary>
    private (bool ok, string message) UnlockWithWindows(Credential kind, string secret)
    {
        // _windows is set because this path runs only when both _scheme and _own are null. The key
        // file choice is hidden for this source, so kind is either the recovery key or a password.
        BitLockerUnlockResult result = BitLocker.Unlock(
            _windows!, kind == Credential.RecoveryKey ? BitLockerCredentialKind.RecoveryKey : BitLockerCredentialKind.Password, secret);
        return (result.Unlocked, result.Message);
    }

    private void ShowError(string message)
    {
        // Messages are passed in untranslated and translated here. Messages already formatted with
        // Loc.F pass through Loc.T again.
        TxtError.Text = Loc.T(message);
        TxtError.Visibility = Visibility.Visible;
        // In key file mode the text boxes may be hidden, so nothing is selected or focused.
        if (Kind == Credential.KeyFile)
        {
            return;
        }
        // The wrong entry is selected so that typing the next attempt replaces it.
        if (ChkShow.IsChecked == true)
        {
            InputShown.SelectAll();
        }
        else
        {
            InputSecret.SelectAll();
        }
        FocusInput();
    }

    /// <summary>
    /// Closes without setting DialogResult, so the caller sees the dialog as cancelled and
    /// ResultMessage stays empty.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();

    private void OnPanelMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Lets the user drag the window by this panel while a mouse button is held down.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
