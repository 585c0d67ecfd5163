using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Recovery;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// The "from here" prompt after a finished scan: what was found on which drive, and the next step
/// to take with it.
/// </summary>
public static class FilesystemPromotion
{
    public static Task OfferAfterScanAsync(RecoverySession session)
    {
        if (session.FilesFound > 0)
            ToastService.Show(Loc.F("{0} files found on {1}. Tick the ones you need, then choose Recover.",
                session.FilesFound, session.DriveTitle), Tone.Info);
        else
            ToastService.Show(Loc.F("Nothing recoverable was found on {0}. A Deep Scan looks further.",
                session.DriveTitle), Tone.Info);
        return Task.CompletedTask;
    }
}
