using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// WD Security, spoken to a WD My Passport or My Book enclosure through its own vendor
/// SCSI commands: the encryption status, and the unlock that carries the password's key to
/// the enclosure. Nothing here resets, erases or changes a password.
/// </summary>
/// <remarks>
/// The password is never sent as typed: the key sent is SHA-256 applied
/// <c>iterations</c> times to the salt followed by the password in UTF-16LE, with the
/// salt and count the enclosure keeps in its first "handy store" block (by default
/// "WDC." and 1000).
/// </remarks>
public static class WdSecurity
{
    private const byte StatusSignature = 0x45;

    /// <summary>Whether the device is a WD or SanDisk enclosure, the only ones sent WD Security commands.</summary>
    public static bool IsApproved(WindowsScsiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return device.Vendor.StartsWith("WD", StringComparison.OrdinalIgnoreCase)
            || device.Vendor.StartsWith("SanDisk", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The enclosure's encryption status, or null where it does not answer as WD Security does.</summary>
    public static WdSecurityStatus? QueryStatus(WindowsScsiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        var answer = new byte[0x30];
        if (!device.Receive([0xC0, StatusSignature, 0, 0, 0, 0, 0, 0, 0x30, 0], answer, out var got) || got < 12
            || answer[0] != StatusSignature)
            return null;
        return new WdSecurityStatus(StateOf(answer[3]), CipherName(answer[4]),
            BinaryPrimitives.ReadUInt32BigEndian(answer.AsSpan(8, 4)));
    }

    /// <summary>
    /// Sends the key made from <paramref name="password"/> to the enclosure. The enclosure
    /// counts a wrong password; after five it refuses until it is unplugged.
    /// </summary>
    public static WdUnlockResult Unlock(WindowsScsiDevice device, string password)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(password);

        var before = QueryStatus(device);
        if (before is null)
            return new WdUnlockResult(false, "The drive did not answer as a WD Security enclosure.");
        switch (before.State)
        {
            case WdLockState.None:
                return new WdUnlockResult(true, "The drive has no password set; it is readable as it is.");
            case WdLockState.Unlocked:
                return new WdUnlockResult(true, "The drive is already unlocked.");
            case WdLockState.LockedOut:
                return new WdUnlockResult(false, "The drive refuses more attempts after too many wrong passwords. Unplug it, plug it in again, then try once more.");
            case WdLockState.NoKeys:
                return new WdUnlockResult(false, "The enclosure holds no encryption key. A password cannot open it.");
        }

        var (salt, iterations) = ReadSalt(device);
        var key = PasswordKey(password, salt, iterations);
        try
        {
            // Unlock: a 8-byte header (signature, then the key length big-endian at bytes 6-7) and the key.
            var data = new byte[8 + key.Length];
            data[0] = StatusSignature;
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(6, 2), (ushort)key.Length);
            key.CopyTo(data, 8);
            var sent = device.Transmit([0xC1, 0xE1, 0, 0, 0, 0, 0, 0, (byte)data.Length, 0], data);
            CryptographicOperations.ZeroMemory(data);

            var after = QueryStatus(device);
            if (after?.State == WdLockState.Unlocked)
                return new WdUnlockResult(true, "The drive is unlocked until it is unplugged. Its password is unchanged.");
            if (after?.State == WdLockState.LockedOut)
                return new WdUnlockResult(false, "Wrong password, and the drive now refuses more attempts. Unplug it, plug it in again, then try once more.");
            return new WdUnlockResult(false, sent
                ? "Wrong password. The enclosure counts wrong attempts; after five it must be unplugged."
                : "The drive refused the unlock command.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// The key WD Security makes from a password: SHA-256, <paramref name="iterations"/> times,
    /// over the salt followed by the password in UTF-16LE.
    /// </summary>
    internal static byte[] PasswordKey(string password, string salt, int iterations)
    {
        var input = Encoding.Unicode.GetBytes(salt + password);
        var hash = input;
        for (var i = 0; i < Math.Max(1, iterations); i++)
        {
            var next = SHA256.HashData(hash);
            if (!ReferenceEquals(hash, input)) CryptographicOperations.ZeroMemory(hash);
            hash = next;
        }
        CryptographicOperations.ZeroMemory(input);
        return hash;
    }

    /// <summary>The salt and iteration count kept in handy store block 1; "WDC." and 1000 where it gives none.</summary>
    private static (string Salt, int Iterations) ReadSalt(WindowsScsiDevice device)
    {
        var block = new byte[512];
        // READ HANDY STORE (0xD8), block 1, one block.
        if (device.Receive([0xD8, 0, 0, 0, 0, 1, 0, 0, 1, 0], block, out var got) && got >= 20
            && block[0] == 0x00 && block[1] == 0x01 && block[2] == 0x44 && block[3] == 0x57)
        {
            var iterations = BinaryPrimitives.ReadInt32LittleEndian(block.AsSpan(8, 4));
            var salt = Encoding.Unicode.GetString(block, 12, 8).TrimEnd('\0');
            if (iterations is > 0 and <= 1_000_000 && salt.Length > 0)
                return (salt, iterations);
        }
        return ("WDC.", 1000);
    }

    private static WdLockState StateOf(byte code) => code switch
    {
        0x00 => WdLockState.None,
        0x01 => WdLockState.Locked,
        0x02 => WdLockState.Unlocked,
        0x06 => WdLockState.LockedOut,
        0x07 => WdLockState.NoKeys,
        _ => WdLockState.Other,
    };

    private static string CipherName(byte code) => code switch
    {
        0x10 => "AES-128-ECB",
        0x12 => "AES-128-CBC",
        0x18 => "AES-128-XTS",
        0x20 => "AES-256-ECB",
        0x22 => "AES-256-CBC",
        0x28 => "AES-256-XTS",
        0x30 => "Full Disk Encryption",
        _ => $"Cipher 0x{code:X2}",
    };
}
