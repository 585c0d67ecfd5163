using System.Security.Cryptography;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.App.Services;

/// <summary>What <see cref="AppIntegrity"/> found when it checked the release signature of this copy of the program,
/// and the stop when it does not match.</summary>
public static class AppIntegrity
{
    /// <summary>What this copy of the program turned out to be, when it has been checked.</summary>
    public static SignatureCheck? Result { get; private set; }

    /// <summary>Fires once the check has run, so the screen that shows the result — Settings, Help — can correct itself
    /// without anyone opening it again.</summary>
    public static event Action? Checked;

    /// <summary>The result of the check in words, or <i>Checking…</i> while it has not run.</summary>
    public static string StatusText => Result?.State switch
    {
        null => "Checking…",
        SignatureState.Valid => Localization.Loc.F("Verified — Signed By {0} On {1}", Result.Trailer!.Signer, Result.Trailer.SignedUtc.ToString("yyyy-MM-dd")),
        SignatureState.Unsigned => "Not Signed (Development Build)",
        _ => "Not Valid — This Copy Has Been Changed",
    };

    /// <summary>Reads this program off the disk and checks its release signature — once, off the UI thread — and closes
    /// the program when the copy is unsigned or changed.</summary>
    public static async Task VerifyAsync()
    {
        var path = Environment.ProcessPath;
        if (path is null)
            return;

        SignatureCheck check;
        try
        {
            // The file read and signature check run on the thread pool so the window stays
            // responsive.
            check = await Task.Run(() =>
            {
                // The key is disposed when the check finishes.
                using var key = ReleaseSignatureKey.PublicKey();
                return ReleaseSignature.Verify(path, key);
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // It could not be checked at all — which is a worry to say, and not a crash to show.
            AuditLog.Warning("app", "The program's signature could not be checked: " + ex.Message);
            // On an unreadable file Result stays null and Checked never fires, so StatusText keeps
            // saying "Checking…".
            return;
        }

        // Result is set before Checked fires so listeners read the new state.
        Result = check;
        AuditLog.Info("app", $"Program signature: {check.State}. {check.Detail}");
        Checked?.Invoke();

        // Only Tampered and Unsigned stop the program; every other state carries on.
        if (check.State is not (SignatureState.Tampered or SignatureState.Unsigned))
            return;

        AuditLog.Error("app", "Stopped: the program file failed its signature check (" + check.Detail + ").");
        ProgramIntegrity.ReportUntrusted(check.Detail);

        System.Windows.MessageBox.Show(
            Localization.Loc.F("This copy of DRE Pro does not match the one Harborline Labs released, so it will not run.\n\n{0}\n\nIt may have been altered or damaged. Nothing has been written to any drive. Please download DRE Pro again from recovery-suite.example, or contact support@harborline.example.", check.Detail),
            "DRE Pro Data Recovery",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);

        // The exit code 3 marks a signature failure.
        System.Windows.Application.Current.Shutdown(3);
    }
}
