using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Integrity;

/// <summary>
/// Checks that this program's own files have not been changed, and records the result.
///
/// A programme that unlocks features can be defeated by changing one byte in its own file, so the
/// unlock logic must be able to see that its file has been touched. The check verifies the file's
/// release signature with the published public key.
///
/// What this does not do: it does not stop a check being the thing that is patched out. It makes
/// a patched file say so where a licence holder will see it.
/// </summary>
public static class ProgramIntegrity
{
    private static int _started;
    private static volatile bool _untrusted;

    /// <summary>True if any check found the program file not to be what the publisher signed.</summary>
    public static bool Untrusted => _untrusted;

    public static void ReportUntrusted(string why)
    {
        // Only the first reason is logged; later reports leave the flag set and add nothing.
        if (_untrusted) return;
        _untrusted = true;
        AuditLog.Error("integrity", $"Program file not trusted: {why}. Paid features are off.");
    }

    /// <summary>
    /// Starts one background check of this process's own file. Idempotent: a host that starts more
    /// than one service must still read the file once, so every other start is a no-op.
    /// </summary>
    public static void StartCheck()
    {
        // The exchange makes StartCheck safe to call from several threads at once: only the first
        // caller gets 0 back and goes on.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;

        var path = Environment.ProcessPath;
        // Only the released executable is checked, so a test host or another process that loads
        // this library never reports itself as untrusted.
        if (path is null || !string.Equals(Path.GetFileName(path), "DREPro.exe", StringComparison.OrdinalIgnoreCase))
            return;

        Task.Run(() =>
        {
            try
            {
                using var key = ReleaseSignatureKey.PublicKey();
                var check = ReleaseSignature.Verify(path, key);
                // A file that is not signed is only reported when it sits where the installer puts
                // it.
                if (check.State == SignatureState.Tampered) ReportUntrusted(check.Detail);
                else if (check.State == SignatureState.Unsigned && IsInstalledCopy(path))
                    ReportUntrusted("an installed copy carries no release signature");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                AuditLog.Warning("integrity", $"The program file could not be checked: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Unsigned is expected for a build run from the source tree or a zip. It is not expected for a
    /// copy under Program Files, which is where the installer puts one.
    /// </summary>
    private static bool IsInstalledCopy(string path)
    {
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var dir = Environment.GetFolderPath(root);
            // The trailing backslash stops a folder such as "Program Files Extra" from matching as
            // a prefix. An empty folder path, which the platform can return, is skipped.
            if (dir.Length > 0 && path.StartsWith(dir.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
