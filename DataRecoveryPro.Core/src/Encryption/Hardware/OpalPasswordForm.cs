namespace DataRecoveryPro.Core.Encryption.Hardware;

/// <summary>How the tool that locked an Opal drive turned its password into the credential.</summary>
public enum OpalPasswordForm
{
    /// <summary>The password's UTF-8 bytes, as typed.</summary>
    Raw,
    /// <summary>sedutil's form: PBKDF2-HMAC-SHA1 over the password, salted with the drive's serial number.</summary>
    Sedutil,
}
