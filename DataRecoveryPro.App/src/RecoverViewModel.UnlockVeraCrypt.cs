/*
 * Unlocks an encrypted volume for reading, in two ways: a VeraCrypt or TrueCrypt volume from its
 * password, keyfiles and PIM, or a WD enclosure-encrypted disk from the key block at the disk's
 * end. Each path opens the disk on a background thread under a busy indicator, then hands a
 * PasswordScheme whose callbacks try the unlock to EncryptionUnlockDialog. Only when the dialog
 * reports success does it log to the audit log, show a toast and call ApplyUnlockedVolumeAsync.
 * The disposable opened with the reader is held in owned and released in a finally block, so
 * cancelling or failing never leaves it open.
 */
using System.Windows;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.App.Views;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Encryption.Hardware;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App;

public sealed partial class RecoverViewModel : ObservableObject
{
    public enum ResultsLayout
    {
        Thumbnails,
        Tiles,
        List,
        Details,
    }

    /// <summary>
    /// Opens the selected VeraCrypt or TrueCrypt volume with its password, keyfiles and PIM, so it
    /// can be read decrypted and read-only for the rest of the session.
    /// </summary>
    public async Task<bool> UnlockVeraCryptAsync()
    {
        // Read once into a local, so a later change of SelectedVolume does not affect this unlock.
        var choice = SelectedVolume;
        if (choice is null)
        {
            return false;
        }
        ISectorReader? reader = null;
        IDisposable? owned = null;
        try
        {
            using (BusyService.Begin("Opening the drive…", choice.CardTitle, null))
            {
                // Opening runs off the UI thread; the busy indicator ends once opening finishes,
                // before the password dialog appears.
                reader = await Task.Run(() => OpenForUnlock(choice, out owned));
            }
            if (reader is null)
            {
                ToastService.Show("The drive could not be opened for reading.", Tone.Warning);
                return false;
            }
            // The callbacks close over source, known non-null here. The password-only path passes
            // an empty keyfile list, and UnlockWithKeyfiles passes the dialog's keyfiles.
            var source = reader;
            // Starts as "VeraCrypt" and goes to TryUnlockVeraCrypt by ref, so an unlock attempt
            // can change the label later logged and applied.
            var format = "VeraCrypt";
            var scheme = new PasswordScheme(
                "Unlock A VeraCrypt Or TrueCrypt Volume",
                "Enter the password the volume was made with, and add its keyfiles if it was made with any. If a PIM was set, enter it too. DRE Pro tries the volume header, the hidden volume header and both backup headers, so a hidden volume opens with its own password.",
                [.. VeraCryptVolume.KeyDerivationNames],
                (password, pim, derivation) => TryUnlockVeraCrypt(source, password, pim, derivation, [], ref format))
            {
                UsesPim = true,
                UnlockWithKeyfiles = (password, pim, derivation, keyfiles) => TryUnlockVeraCrypt(source, password, pim, derivation, keyfiles, ref format),
            };
            var dialog = new EncryptionUnlockDialog(scheme, choice.CardTitle) { Owner = Application.Current?.MainWindow };
            // A cancelled or failed dialog returns false; the finally block still disposes owned.
            if (dialog.ShowDialog() != true)
            {
                return false;
            }
            AuditLog.Info("veracrypt", $"{choice.CardTitle} unlocked by DRE Pro ({format}) at the operator's request; read-only, header key held in memory for this session.");
            ToastService.Show(dialog.ResultMessage, Tone.Success);
            // The opened handle is released before the unlocked volume is applied; setting owned
            // to null keeps the finally block from disposing it a second time.
            owned?.Dispose();
            owned = null;
            await ApplyUnlockedVolumeAsync(choice, format, "A VeraCrypt or TrueCrypt volume, unlocked by DRE Pro with its password. It is read decrypted, read-only.");
            return true;
        }
        finally
        {
            owned?.Dispose();
        }
    }

    /// <summary>
    /// Opens a disk that a WD enclosure encrypted, without the enclosure, from the key block the
    /// enclosure keeps at the end of the disk.
    /// </summary>
    public async Task<bool> UnlockWdWithoutEnclosureAsync(VolumeChoice choice)
    {
        IDisposable? owned = null;
        try
        {
            ISectorReader? reader = null;
            WdKeyBlock? block;
            using (BusyService.Begin("Looking for the enclosure's key block…", choice.CardTitle, null))
            {
                // FindWdKeyBlock sets reader and owned through out parameters, so owned is
                // assigned even when no key block comes back, and the finally block can release
                // it.
                block = await Task.Run(() => FindWdKeyBlock(choice, out reader, out owned));
            }
            // A missing reader or a missing block both mean no usable key block, and the same
            // warning is shown.
            if (reader is null || block is null)
            {
                ToastService.Show("The enclosure's key block was not found at the end of this disk.", Tone.Warning);
                return false;
            }
            // When the key block is sealed by a key inside the enclosure's chip, the operator gets
            // an explanation and no password prompt.
            if (!block.CanOpen)
            {
                await DialogService.ConfirmAsync(new ConfirmRequest
                {
                    Title = "This Enclosure's Key Cannot Be Opened Here",
                    Message = Loc.F("The disk was encrypted by a WD enclosure with a {0} chip. Its key block is protected with a key kept inside the chip, which DRE Pro cannot open.", block.ChipName),
                    Consequence = "Put the disk back in a working enclosure of the same model (a matching board from a donor drive works), unlock it there, then scan it. Do not let any tool initialise or format the disk.",
                    PrimaryText = "OK",
                    CancelText = "Close",
                    Glyph = (PackIconMaterialKind)4325,
                });
                return false;
            }
            var disk = reader;
            var keyBlock = block;
            // No key-derivation choices and an empty password allowed; the callback ignores pim
            // and derivation and tries only the password against the key block.
            var scheme = new PasswordScheme(
                "Unlock A WD Disk Without Its Enclosure",
                "Enter the password set for this drive in WD Security, WD Discovery or WD Drive Utilities, on Windows or on a Mac. Leave it empty if the drive never had a password. Wrong passwords are not counted here: the enclosure is not involved.",
                Array.Empty<string>(),
                (password, pim, derivation) => TryUnlockWd(disk, keyBlock, password))
            {
                AllowsEmptyPassword = true,
            };
            var dialog = new EncryptionUnlockDialog(scheme, choice.CardTitle) { Owner = Application.Current?.MainWindow };
            if (dialog.ShowDialog() != true)
            {
                return false;
            }
            AuditLog.Info("wd-security", $"{choice.CardTitle} unlocked by DRE Pro without its enclosure ({keyBlock.ChipName}) at the operator's request; read-only, key held in memory for this session.");
            ToastService.Show(dialog.ResultMessage, Tone.Success);
            owned?.Dispose();
            owned = null;
            await ApplyUnlockedVolumeAsync(choice, "WD Security (No Enclosure)", "A WD disk unlocked by DRE Pro without its enclosure. It is read decrypted, read-only.");
            return true;
        }
        finally
        {
            owned?.Dispose();
        }
    }
}
