using System.Management;
using System.Runtime.InteropServices;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// One encryptable volume, and the extents it is known to cover on each physical drive.
/// </summary>
public sealed record BitLockerVolume
{
    /// <summary>The volume's device path, for example <c>\\?\Volume{guid}\</c>.</summary>
    public required string DeviceId { get; init; }

    /// <summary>The drive letter, or <see langword="null"/> when the volume has none.</summary>
    public string? DriveLetter { get; init; }

    /// <summary>Whether the volume is currently locked. An unlocked one needs no key.</summary>
    public bool IsLocked { get; init; }

    /// <summary>
    /// Where the volume lies on each physical drive, as (disk number, offset, length).
    /// A volume usually occupies one extent; a volume built from a spanned or striped
    /// volume set can occupy several, which is why this is a list.
    /// </summary>
    public IReadOnlyList<(int Disk, long Offset, long Length)> Extents { get; init; } = [];

    /// <summary>
    /// The device path to open for reading once the volume is unlocked: the device ID
    /// with its trailing backslash dropped.
    /// </summary>
    public string ReadPath => DeviceId.TrimEnd('\\');

    /// <summary>Whether this volume lies on the given physical drive at the given offset.</summary>
    /// <remarks>
    /// One megabyte of slack absorbs small differences in extent offsets, so a
    /// cluster that a volume actually covers is not missed by a byte or two.
    /// </remarks>
    public bool Covers(int disk, long offset)
        => Extents.Any(e => e.Disk == disk && offset - e.Offset > -1_048_576
                            && offset - e.Offset < Math.Max(e.Length, 1_048_576));

    /// <summary>
    /// The encryptable volume Windows lists under the drive letter of <paramref name="mountRoot"/>
    /// (such as <c>E:\</c>), or <see langword="null"/> when Windows lists none there.
    /// </summary>
    public static BitLockerVolume? TryOpen(string mountRoot)
    {
        if (string.IsNullOrEmpty(mountRoot)) return null;
        var letter = mountRoot.TrimEnd('\\');
        return BitLocker.List(out _).FirstOrDefault(v =>
            string.Equals(v.DriveLetter?.TrimEnd('\\'), letter, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// The outcome of an attempt to unlock an encrypted volume, with a message for the operator.
/// </summary>
public sealed record BitLockerUnlockResult(bool Unlocked, string Message);

/// <summary>
/// Reads BitLocker volume state and unlocks volumes with a recovery key or a password,
/// via Windows' own <c>Win32_EncryptableVolume</c> interface.
/// </summary>
public static class BitLocker
{
    /// <summary>The WMI namespace that exposes BitLocker.</summary>
    private const string Namespace = @"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption";

    /// <summary>The result code for a key or password that Windows did not accept.</summary>
    private const uint FveFailedAuthentication = 0x80310027;

    /// <summary>
    /// Every encryptable volume currently on the machine, with its extents.
    /// </summary>
    /// <remarks>
    /// Returns an empty list rather than throwing when the WMI namespace cannot be
    /// reached, and explains why in <paramref name="note"/>.
    /// </remarks>
    public static IReadOnlyList<BitLockerVolume> List(out string? note)
    {
        note = null;
        var volumes = new List<BitLockerVolume>();

        try
        {
            var scope = new ManagementScope(Namespace);
            scope.Connect();

            using var searcher = new ManagementObjectSearcher(
                scope,
                new ObjectQuery("SELECT DeviceID, DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume"));

            foreach (ManagementObject volume in searcher.Get())
            {
                using (volume)
                {
                    var deviceId = volume["DeviceID"] as string;
                    // A volume without a device ID cannot be opened or unlocked later, so it is
                    // skipped.
                    if (deviceId is null) continue;

                    var locked = false;
                    try
                    {
                        // A volume whose lock status cannot be read is still listed, as unlocked,
                        // rather than aborting the whole enumeration.
                        var status = volume.InvokeMethod("GetLockStatus", null, null)?["LockStatus"];
                        // Any status other than the uint 1, including a missing result, leaves the
                        // volume treated as unlocked.
                        locked = status is uint s && s == 1;   // 1 = locked; 0 = unlocked
                    }
                    catch (ManagementException) { }

                    volumes.Add(new BitLockerVolume
                    {
                        DeviceId = deviceId,
                        DriveLetter = volume["DriveLetter"] as string,
                        IsLocked = locked,
                        Extents = DataRecoveryPro.Core.Devices.DeviceEnumerator.GetVolumeExtents(deviceId),
                    });
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // Not elevated, or no BitLocker on this machine. Say which, so the operator
            // knows whether restarting as administrator is worth doing.
            note = DataRecoveryPro.Core.Devices.DeviceEnumerator.IsElevated()
                ? "Windows' BitLocker service could not be reached: " + Diagnostics.PlainError.For(ex)
                : "Unlocking BitLocker needs administrator rights. Restart DRE Pro as administrator.";
            // The log keeps the raw exception message, while the operator gets the plain-language
            // note above.
            Diagnostics.AuditLog.Info("bitlocker", "BitLocker volumes could not be listed: " + ex.Message);
        }

        // On failure this may hold any volumes added before the exception, not necessarily none.
        return volumes;
    }

    /// <summary>
    /// The encryptable volume that a given physical location lies within, or
    /// <see langword="null"/> when none does.
    /// </summary>
    public static BitLockerVolume? Find(int disk, long offset, out string? note)
        => List(out note).FirstOrDefault(v => v.Covers(disk, offset));

    /// <summary>
    /// Unlocks a BitLocker volume with its recovery key or its password.
    /// </summary>
    /// <remarks>
    /// This uses the key the operator types; a volume that is already unlocked is
    /// reported as such without asking Windows again.
    /// </remarks>
    public static BitLockerUnlockResult Unlock(BitLockerVolume volume,
                                               BitLockerCredentialKind kind, string secret)
    {
        ArgumentNullException.ThrowIfNull(volume);

        // This relies on the lock state captured when the volume was listed; a volume locked since
        // then is still reported as unlocked.
        if (!volume.IsLocked)
            return new BitLockerUnlockResult(true, "The volume is already unlocked.");

        // A password is passed through as typed, with no trimming; only a recovery key is
        // rewritten.
        var credential = secret;
        if (kind == BitLockerCredentialKind.RecoveryKey)
        {
            // BitLocker shows the key as eight six-digit groups, but it accepts it
            // without the hyphens, and a key shared from another tool is usually
            // unhyphenated. Reject anything that does not parse rather than handing
            // Windows a token that can never work.
            if (!TryNormaliseRecoveryKey(secret, out credential))
                return new BitLockerUnlockResult(false,
                    "That is not a valid recovery key. It is 48 digits in eight groups " +
                    "of six, and each group is a multiple of 11 — check for a mistyped digit.");
        }
        else if (string.IsNullOrEmpty(secret))
        {
            // Only an empty password is refused here; one made of spaces is passed to Windows.
            return new BitLockerUnlockResult(false, "Enter the volume's password.");
        }

        try
        {
            var scope = new ManagementScope(Namespace);
            scope.Connect();

            using var managed = new ManagementObject(
                scope,
                new ManagementPath("Win32_EncryptableVolume.DeviceID='" + volume.DeviceId.Replace(@"\", @"\\") + "'"),
                null);

            var method = kind == BitLockerCredentialKind.RecoveryKey
                ? "UnlockWithNumericalPassword"
                : "UnlockWithPassphrase";

            using var parameters = managed.GetMethodParameters(method);
            // The parameter name must match the method chosen above; a recovery key goes in as the
            // hyphenated form produced by TryNormaliseRecoveryKey, a password exactly as typed.
            parameters[kind == BitLockerCredentialKind.RecoveryKey ? "NumericalPassword" : "Passphrase"] = credential;

            using var result = managed.InvokeMethod(method, parameters, null);
            // A missing result or a ReturnValue that is not a uint becomes 0xFFFFFFFF, which is
            // neither success nor the authentication code, so the operator sees the generic
            // message with that code.
            var code = result?["ReturnValue"] is uint u ? u : unchecked((uint)-1);

            Diagnostics.AuditLog.Info("bitlocker",
                $"Unlock of {volume.DeviceId} with a {(kind == BitLockerCredentialKind.RecoveryKey ? "recovery key" : "password")}: result 0x{code:X8}.");

            if (code == 0)
                return new BitLockerUnlockResult(true,
                    "Unlocked. Windows has decrypted the volume, and the scan will read it " +
                    "through a read-only handle.");

            return new BitLockerUnlockResult(false, code == FveFailedAuthentication
                ? (kind == BitLockerCredentialKind.RecoveryKey
                    ? "Windows did not accept that recovery key for this volume. " +
                      "Check that its key ID matches the one Windows shows."
                    : "Windows did not accept that password for this volume.")
                : $"Windows could not unlock the volume (code 0x{code:X8}).");
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // Failures to reach WMI are logged as warnings; a rejected key returns normally above
            // and is logged only as info.
            Diagnostics.AuditLog.Warning("bitlocker", $"Unlock of {volume.DeviceId} failed: {ex.Message}");
            return new BitLockerUnlockResult(false, DataRecoveryPro.Core.Devices.DeviceEnumerator.IsElevated()
                ? "Windows' BitLocker service refused the request: " + Diagnostics.PlainError.For(ex)
                : "Unlocking needs administrator rights. Restart DRE Pro as administrator and try again.");
        }
    }

    /// <summary>
    /// Parses a BitLocker recovery key to its canonical eight-group form.
    /// </summary>
    /// <remarks>
    /// A recovery key is 48 decimal digits shown as eight six-digit groups, each of which
    /// is a multiple of 11 — which is what gives the key its check. Normalising before
    /// handing it to Windows means a key copied without its hyphens, or with stray
    /// spaces, still reaches the volume as something it will take.
    /// </remarks>
    public static bool TryNormaliseRecoveryKey(string? text, out string normalised)
    {
        normalised = "";
        if (string.IsNullOrWhiteSpace(text)) return false;

        var digits = new System.Text.StringBuilder(48);
        foreach (var c in text)
        {
            // char.IsAsciiDigit admits only 0–9, so other Unicode digits make the whole key
            // invalid.
            if (char.IsAsciiDigit(c)) digits.Append(c);
            else if (c is '-' or ' ' or '\t') continue;
            else return false;
        }

        // The count is taken after separators are dropped, so grouping and spacing do not matter,
        // only that exactly 48 digits remain.
        if (digits.Length != 48) return false;

        var groups = new string[8];
        for (var i = 0; i < 8; i++)
        {
            var group = digits.ToString(i * 6, 6);
            // Six digits always fit in an int, so this parse cannot overflow or fail.
            var value = int.Parse(group, System.Globalization.CultureInfo.InvariantCulture);
            // Each group must be a multiple of 11 whose quotient fits in 16 bits, so the largest
            // group accepted is 720885 (65535 × 11); 720896 is rejected even though it divides by
            // 11.
            if (value % 11 != 0 || value / 11 >= 65536) return false;
            groups[i] = group;
        }

        // A key typed as 48 bare digits comes out as eight hyphen-joined groups of six.
        normalised = string.Join('-', groups);
        return true;
    }
}

/// <summary>One of the keys a BitLocker volume is protected with.</summary>
public sealed record BitLockerProtectorInfo(BitLockerProtector Kind, Guid Id);
