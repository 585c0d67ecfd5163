using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Encryption;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// The key block a WD My Passport or My Book enclosure leaves near the end of the disk it
/// encrypts, found on the bare disk after the enclosure has failed. With it and the
/// drive's password the disk can be read without the enclosure.
/// </summary>
/// <remarks>
/// The block is a sector that starts with "WDv1". Its bridge chip is named by the
/// four-character tag at bytes 4 to 7 where it carries one. At byte 16 follows the data
/// key, wrapped with AES-256 (ECB) under a key made from the password as WD Security makes
/// it (<see cref="WdSecurity.PasswordKey"/>): unwrapped, it starts with "DEK1" and the
/// 32-byte data key follows at byte 8. A chip whose block does not hold its data key that
/// way keeps the key wrapped under a secret inside the chip, and cannot be opened here.
/// </remarks>
public sealed class WdKeyBlock
{
    private const int WrappedOffset = 16;
    private const int WrappedLength = 48;
    /// <summary>How far back from the end of the disk the block is looked for.</summary>
    private const long SearchSpan = 16L << 20;

    private readonly byte[] _wrapped;

    private WdKeyBlock(long offset, string chipName, bool canOpen, byte[] wrapped, string keyRingId)
    {
        Offset = offset;
        ChipName = chipName;
        CanOpen = canOpen;
        _wrapped = wrapped;
        KeyRingId = keyRingId;
    }

    /// <summary>Where the key block lies on the disk; the encrypted data ends before it.</summary>
    public long Offset { get; }

    /// <summary>The enclosure's bridge chip, as the block names it.</summary>
    public string ChipName { get; }

    /// <summary>Whether the block holds its data key wrapped under the password alone, so it can be opened here.</summary>
    public bool CanOpen { get; }

    /// <summary>The key ring entry the disk's data key is kept under once unlocked.</summary>
    public string KeyRingId { get; }

    /// <summary>
    /// The key block on a bare disk, searched for sector by sector over the last 16 MiB;
    /// null where there is none.
    /// </summary>
    public static WdKeyBlock? Find(ISectorReader disk)
    {
        ArgumentNullException.ThrowIfNull(disk);
        var sector = Math.Max(512, disk.SectorSize);
        if (disk.Length < sector) return null;
        var end = disk.Length / sector * sector;
        var start = Math.Max(0, end - SearchSpan);
        const int chunk = 1 << 20;
        // From the end back, since the block sits in the last sectors.
        for (var at = end; at > start;)
        {
            var from = Math.Max(start, at - chunk);
            var data = disk.Read(from, (int)(at - from));
            for (var s = (data.Length / sector - 1) * sector; s >= 0; s -= sector)
            {
                if (data.Length >= s + WrappedOffset + WrappedLength
                    && data[s] == (byte)'W' && data[s + 1] == (byte)'D' && data[s + 2] == (byte)'v' && data[s + 3] == (byte)'1')
                    return Parse(data.AsSpan(s, sector), from + s);
            }
            at = from;
        }
        return null;
    }

    private static WdKeyBlock Parse(ReadOnlySpan<byte> block, long offset)
    {
        var tag = Encoding.ASCII.GetString(block.Slice(4, 4)).TrimEnd('\0', ' ');
        var printable = tag.Length > 0 && tag.All(c => c is >= ' ' and <= '~');
        var chip = !printable ? "Unknown Bridge" : tag switch
        {
            "JMS5" => "JMicron JMS538S",
            "INIC" => "Initio INIC-1607E",
            "SYMW" => "Symwave 6316",
            "OXUF" => "PLX OXUF943SE",
            _ => tag,
        };
        // Only a block whose wrapped key lies in the open layout described above can be opened;
        // an untagged block is tried, since the password check decides.
        var canOpen = !printable || tag == "JMS5";
        var id = "wdkeyblock:" + Convert.ToHexString(SHA256.HashData(block[..64])).ToLowerInvariant();
        return new WdKeyBlock(offset, chip, canOpen, block.Slice(WrappedOffset, WrappedLength).ToArray(), id);
    }

    /// <summary>
    /// Tries <paramref name="password"/> (empty for a drive that never had one). On success the
    /// data key is kept in the key ring for this session and true is returned. Wrong passwords
    /// are not counted: the enclosure is not involved.
    /// </summary>
    public bool Unlock(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        if (!CanOpen) return false;
        var kek = WdSecurity.PasswordKey(password, "WDC.", 1000);
        try
        {
            using var aes = Aes.Create();
            aes.Key = kek;
            var plain = aes.DecryptEcb(_wrapped, PaddingMode.None);
            try
            {
                if (plain[0] != (byte)'D' || plain[1] != (byte)'E' || plain[2] != (byte)'K' || plain[3] != (byte)'1')
                    return false;
                KeyRing.Put(KeyRingId, 0, plain.AsSpan(8, 32), UnlockedWith.Password);
                return true;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    /// <summary>The disk read decrypted with a data key already held; null where none is.</summary>
    public WdOffBridgeReader? OpenWithKnownKey(ISectorReader disk)
    {
        ArgumentNullException.ThrowIfNull(disk);
        if (!KeyRing.TryGet(KeyRingId, out _, out var key, out _)) return null;
        try
        {
            return new WdOffBridgeReader(disk, key, Offset);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
