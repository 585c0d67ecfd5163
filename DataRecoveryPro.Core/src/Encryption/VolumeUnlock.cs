namespace DataRecoveryPro.Core.Encryption;

using System.Collections.Concurrent;

/// <summary>
/// A volume that was read decrypted, and how it was unlocked.
///
/// `How` is the mechanism the report states, so it must stay truthful.
/// </summary>
public sealed record VolumeUnlock(string Scheme, UnlockedWith How)
{
    /// <summary>
    /// The mechanism as used in a sentence, so a volume reads
    /// "unlocked with its recovery key" or "unlocked with its password".
    /// </summary>
    public string MethodText => How switch
    {
        UnlockedWith.Password => "password",
        UnlockedWith.RecoveryKey => "recovery key",
        UnlockedWith.StartupKeyFile => "startup key (.BEK file)",
        UnlockedWith.KeyFile => "key file",
        // Password and key files are named together, so the report does not
        // blur them into one.
        UnlockedWith.PasswordAndKeyFile => "password and key files",
        // The key sits on the drive itself, so nothing in the finding should
        // imply a password or file was used to get in.
        UnlockedWith.StoredKey => "clear key stored on the drive (no password needed)",
        UnlockedWith.Windows => "unlocked in Windows",
        // The drive opened on its own password and decrypts itself.
        UnlockedWith.DrivePassword => "the drive's own password",
        _ => "key",
    };

    /// <summary>Title Case for the Method table row, i.e. "Recovery Key".</summary>
    public string MethodLabel => How switch
    {
        UnlockedWith.Password => "Password",
        UnlockedWith.RecoveryKey => "Recovery Key",
        UnlockedWith.StartupKeyFile => "Startup Key (.BEK)",
        UnlockedWith.KeyFile => "Key File",
        UnlockedWith.PasswordAndKeyFile => "Password And Key Files",
        UnlockedWith.StoredKey => "Clear Key On The Drive",
        UnlockedWith.Windows => "Windows",
        UnlockedWith.DrivePassword => "Drive Password",
        _ => "Key",
    };

    /// <summary>What we report for it.</summary>
    public string Sentence => How switch
    {
        UnlockedWith.Windows =>
            $"The {Scheme} volume was unlocked in Windows before the scan, and DRE Pro read the decrypted sectors Windows handed back. Nothing was written to the drive.",
        UnlockedWith.DrivePassword =>
            $"The drive was unlocked with its own password ({Scheme}) and decrypts itself as it is read. Nothing was written to the drive, and its password is unchanged.",
        _ => $"The {Scheme} volume was unlocked with its {MethodText} and read decrypted by DRE Pro, in memory only. Nothing was written to the drive.",
    } + " No password, key or key file is recorded in this report.";
}
