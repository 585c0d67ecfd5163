using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Encryption.Crypto;
using DataRecoveryPro.Core.Tests.FileSystems;

namespace DataRecoveryPro.Core.Tests.Encryption;

/// <summary>
/// A VeraCrypt volume whose header key was derived with Argon2id, unlocked as the unlock dialog
/// does when no key derivation is chosen: every derivation is tried, Argon2 among them.
/// </summary>
public sealed class VeraCryptArgon2Tests
{
    private const int Sector = 512;

    [Fact]
    public void Unlocks_a_VeraCrypt_volume_whose_header_key_is_Argon2id()
    {
        const int pim = 1;
        const int dataOffset = 131072;
        var payload = ScratchFolder.Pattern(8 * Sector, 71);
        var salt = ScratchFolder.Pattern(64, 72);
        var masterKey = ScratchFolder.Pattern(64, 73);

        var body = new byte[448];
        "VERA"u8.CopyTo(body);
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(4), 5);
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(6), 0x011A);
        BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(100 - 64), (ulong)payload.Length);
        BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(108 - 64), dataOffset);
        BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(116 - 64), (ulong)payload.Length);
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(128 - 64), Sector);
        masterKey.CopyTo(body, 256 - 64);
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(72 - 64), Crc32(body.AsSpan(256 - 64, 256)));
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(252 - 64), Crc32(body.AsSpan(0, 252 - 64)));
        var (memory, passes, lanes) = Argon2.VeraCryptArgon2Parameters(pim);
        var headerKey = Argon2.Argon2id(Encoding.UTF8.GetBytes("open sesame"), salt, memory, passes, lanes, 192);
        using (var xts = new XtsMode(new AesBlockCipher(headerKey[..32]), new AesBlockCipher(headerKey[32..64])))
            xts.Encrypt(body, 0);

        var data = (byte[])payload.Clone();
        using (var xts = new XtsMode(new AesBlockCipher(masterKey[..32]), new AesBlockCipher(masterKey[32..])))
            for (int at = 0; at < data.Length; at += Sector)
                xts.Encrypt(data.AsSpan(at, Sector), (UInt128)(dataOffset / Sector + at / Sector));
        var container = new byte[dataOffset + data.Length + dataOffset];
        salt.CopyTo(container, 0);
        body.CopyTo(container, 64);
        data.CopyTo(container, dataOffset);

        using var folder = new ScratchFolder();
        using var reader = ImageFileReader.Open(folder.Write("argon2.hc", container), out var refusal);
        Assert.True(reader is not null, refusal);
        try
        {
            using var unlocked = VeraCryptVolume.TryUnlock(reader, "open sesame", new VeraCryptOptions { Pim = pim, TrueCrypt = false });
            Assert.NotNull(unlocked);
            Assert.Equal(payload, unlocked.Read(0, payload.Length));
        }
        finally
        {
            KeyRing.Forget(VeraCryptVolume.KeyRingId(reader));
        }
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = uint.MaxValue;
        foreach (var b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
