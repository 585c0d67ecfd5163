/*
 * Updates the volume list and selection after a volume is unlocked. There are three paths: an
 * encryption label is given, the target is an image file, or anything else, which only refreshes.
 * The first two paths build a new unlocked VolumeChoice, put it in place of the matching Volumes
 * entry (or append it), and select it.
 */
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.App;

public sealed partial class RecoverViewModel : ObservableObject
{
    private async Task ApplyUnlockedVolumeAsync(VolumeChoice choice, string? encryption, string? detail)
    {
        if (encryption is not null)
        {
            if (choice.Target.Kind == ScanTargetKind.DriveLetter)
            {
                // For drive letters, a refresh runs first. If the refreshed selection already
                // shows the volume as unlocked by DRE Pro, nothing is rebuilt.
                await RefreshAfterUnlockAsync(choice.Key);
                if (SelectedVolume?.Target.UnlockedByDrePro ?? false)
                    return;
            }

            var current = SelectedVolume;
            // When the current selection has the same key, it is used instead of the passed
            // choice, so its details carry over and IndexOf finds that object.
            var source = current is not null && current.Key == choice.Key ? current : choice;
            var index = Volumes.IndexOf(source);
            var unlocked = new VolumeChoice(source.Target with
            {
                Encryption = encryption,
                IsLocked = false,
                UnlockedByDrePro = true,
                EncryptionDetail = detail ?? "",
                Detail = source.Target.Detail + " · " + encryption + " · " + Loc.T("Unlocked By DRE Pro")
            });

            // An index of -1 means the entry is not in Volumes, so it is appended.
            if (index >= 0)
                Volumes[index] = unlocked;
            else
                Volumes.Add(unlocked);

            SelectedVolume = unlocked;
            return;
        }

        if (choice.Target.Kind == ScanTargetKind.ImageFile)
        {
            var index = Volumes.IndexOf(choice);
            var lockedSuffix = Loc.T("Locked");
            var targetDetail = choice.Target.Detail;
            var unlocked = new VolumeChoice(choice.Target with
            {
                IsLocked = false,
                UnlockedByDrePro = true,
                Detail = targetDetail.EndsWith(lockedSuffix, StringComparison.Ordinal)
                    ? targetDetail.Substring(0, targetDetail.Length - lockedSuffix.Length) + Loc.T("Unlocked By DRE Pro")
                    : targetDetail
            });

            if (index >= 0)
                Volumes[index] = unlocked;
            else
                Volumes.Add(unlocked);

            SelectedVolume = unlocked;
            return;
        }

        // With no encryption label and no image file, the code only refreshes by key.
        await RefreshAfterUnlockAsync(choice.Key);
    }
}
