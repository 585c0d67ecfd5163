using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Encryption.Crypto;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Tests.FileSystems;

namespace DataRecoveryPro.Core.Tests.Encryption;

/// <summary>
/// Unlocking an encrypted volume as the unlock dialog does: the passphrase handed to
/// <see cref="LuksVolume.Unlock(string, CancellationToken)"/>, and the plaintext read through the
/// reader it returns, down to the files of the volume inside.
/// </summary>
public sealed class EncryptedVolumeTests
{
    private const int Sector = 512;
    private const string Passphrase = "correct horse battery";

    [Theory]
    [InlineData("sha256")]
    [InlineData("ripemd160")]
    public void Unlocks_a_LUKS_volume_with_its_passphrase_and_refuses_a_wrong_one(string hash)
    {
        var image = new FatImage();
        var hello = ScratchFolder.Pattern(900, 11);
        image.Add(null, "HELLO   TXT", hello);
        var plain = image.Build();

        using var folder = new ScratchFolder();
        using var reader = ImageFileReader.Open(folder.Write("luks.img", Luks1(plain, Passphrase, hash)), out var refusal);
        Assert.True(reader is not null, refusal);

        Assert.Equal(EncryptionScheme.Luks, VolumeProbe.Identify(reader).Encryption);
        var luks = LuksVolume.TryOpen(reader);
        Assert.NotNull(luks);
        try
        {
            Assert.Null(luks.Unlock("correct horse battery."));
            using var unlocked = luks.Unlock(Passphrase);
            Assert.NotNull(unlocked);
            Assert.Equal(UnlockedWith.Password, unlocked.Unlock.How);
            Assert.Equal(plain.Length, unlocked.Length);
            Assert.Equal(plain[1000..3000], unlocked.Read(1000, 2000));

            var files = VolumeReadingTests.Scan(unlocked, expectedReader: "FAT12");
            Assert.Equal(hello, VolumeReadingTests.Content(unlocked, VolumeReadingTests.Single(files, "HELLO.TXT", exists: true)));
        }
        finally
        {
            KeyRing.Forget(luks.KeyRingId);
        }
    }

    [Fact]
    public void Unlocks_a_VeraCrypt_volume_only_with_its_password_and_keyfile()
    {
        var image = new FatImage();
        var hello = ScratchFolder.Pattern(800, 61);
        image.Add(null, "HELLO   TXT", hello);
        var plain = image.Build();
        var keyfile = ScratchFolder.Pattern(3000, 62);
        const int pim = 1;

        using var folder = new ScratchFolder();
        var path = folder.Write("volume.hc", VeraCrypt(plain, VeraCryptKeyfiles.Apply("open sesame"u8, [keyfile]), pim));
        using var reader = ImageFileReader.Open(path, out var refusal);
        Assert.True(reader is not null, refusal);
        var options = new VeraCryptOptions { Pim = pim, Hash = "SHA-512", TrueCrypt = false, Keyfiles = [keyfile] };
        try
        {
            Assert.Null(VeraCryptVolume.TryUnlock(reader, "open sesame", options with { Keyfiles = [] }));
            using var unlocked = VeraCryptVolume.TryUnlock(reader, "open sesame", options);
            Assert.NotNull(unlocked);
            Assert.Equal(UnlockedWith.PasswordAndKeyFile, unlocked.Unlock.How);
            Assert.Equal(plain.Length, unlocked.Length);
            var files = VolumeReadingTests.Scan(unlocked, expectedReader: "FAT12");
            Assert.Equal(hello, VolumeReadingTests.Content(unlocked, VolumeReadingTests.Single(files, "HELLO.TXT", exists: true)));
        }
        finally
        {
            KeyRing.Forget(VeraCryptVolume.KeyRingId(reader));
        }
    }

    /// <summary>
    /// A VeraCrypt volume whose header key was derived with Argon2id, unlocked as the unlock dialog
    /// does when no key derivation is chosen: every derivation is tried, Argon2 among them.
    /// </summary>
    [Fact]
    public void Unlocks_a_VeraCrypt_volume_whose_header_key_is_Argon2id()
    {
        const int pim = 1;
        var payload = ScratchFolder.Pattern(8 * Sector, 71);
        var (memory, passes, lanes) = Argon2.VeraCryptArgon2Parameters(pim);
        var container = VeraCrypt(payload, [], pim, 0x011A,
            salt => Argon2.Argon2id(Encoding.UTF8.GetBytes("open sesame"), salt, memory, passes, lanes, 192));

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

    /// <summary>
    /// A LUKS image cut short partway through the data's last sector, as a copy of a failing drive
    /// can be: that sector cannot be decrypted, so none of its ciphertext is read back as data.
    /// </summary>
    [Fact]
    public void A_LUKS_image_cut_short_mid_sector_reads_back_no_ciphertext()
    {
        var payload = ScratchFolder.Pattern(8 * Sector, 72);
        using var folder = new ScratchFolder();
        using var reader = ImageFileReader.Open(folder.Write("cut.img", Luks1(payload, Passphrase)[..^100]), out var refusal);
        Assert.True(reader is not null, refusal);
        var luks = LuksVolume.TryOpen(reader);
        Assert.NotNull(luks);
        try
        {
            using var unlocked = luks.Unlock(Passphrase);
            Assert.NotNull(unlocked);
            Assert.Equal(payload[^1024..^512], unlocked.Read(payload.Length - 1024, 1024));
        }
        finally
        {
            KeyRing.Forget(luks.KeyRingId);
        }
    }

    /// <summary>
    /// A VeraCrypt container from the volume format specification: a 64-byte salt, the 448-byte
    /// header encrypted with AES-XTS under PBKDF2-HMAC-SHA-512 of the password, and the data area at
    /// 128 KiB encrypted with the header's master key, each sector's tweak its offset / 512. A
    /// volume made with another derivation names it in <paramref name="headerKeyOf"/> (salt to key).
    /// </summary>
    private static byte[] VeraCrypt(byte[] payload, byte[] secret, int pim, ushort version = 0x010B,
        Func<byte[], byte[]>? headerKeyOf = null)
    {
        const int dataOffset = 131072;
        var salt = ScratchFolder.Pattern(64, 63);
        var masterKey = ScratchFolder.Pattern(64, 64);
        var body = new byte[448];
        "VERA"u8.CopyTo(body);
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(4), 5);
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(6), version);
        BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(100 - 64), (ulong)payload.Length);
        BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(108 - 64), dataOffset);
        BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(116 - 64), (ulong)payload.Length);
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(128 - 64), Sector);
        masterKey.CopyTo(body, 256 - 64);
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(72 - 64), Crc32(body.AsSpan(256 - 64, 256)));
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(252 - 64), Crc32(body.AsSpan(0, 252 - 64)));
        var headerKey = headerKeyOf?.Invoke(salt)
            ?? Rfc2898DeriveBytes.Pbkdf2(secret, salt, 15000 + pim * 1000, HashAlgorithmName.SHA512, 192);
        using (var xts = new XtsMode(new AesBlockCipher(headerKey[..32]), new AesBlockCipher(headerKey[32..64])))
            xts.Encrypt(body, 0);

        var data = (byte[])payload.Clone();
        Encrypt(data, masterKey, firstSector: dataOffset / Sector);
        var container = new byte[dataOffset + data.Length + dataOffset];
        salt.CopyTo(container, 0);
        body.CopyTo(container, 64);
        data.CopyTo(container, dataOffset);
        return container;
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

    /// <summary>Published test vectors for the primitives the volume formats are built on.</summary>
    [Fact]
    public void Hashes_and_ciphers_match_their_published_test_vectors()
    {
        Assert.Equal("8EB208F7E05D987A9B044A8E98C6B087F15A0BFC", Convert.ToHexString(Ripemd160.Instance.Hash("abc"u8)));
        Assert.Equal("19FA61D75522A4669B44E39C1D2E1726C530232130D407F89AFEE0964997F7A73E83BE698B288FEBCF88E3E03C4F0757EA8964E59B63D93708B138CC42A66EB3",
            Convert.ToHexString(Whirlpool.Instance.Hash([])));
        Assert.Equal("BA80A53F981C4D0D6A2797B69F12F6E94C212F14685AC4B74B12BB6FDBFFA2D17D87C5392AAB792DC252D5DE4533CC9518D38AA8DBF1925AB92386EDD4009923",
            Convert.ToHexString(Blake2b.Blake2b512.Hash("abc"u8)));

        // Twofish, 128-bit zero key, zero block (the first entry of the designers' ECB table).
        var block = new byte[16];
        using (var twofish = new TwofishCipher(new byte[16])) twofish.EncryptBlocks(block);
        Assert.Equal("9F589F5CF6122C32B6BFEC2F2AE8C35A", Convert.ToHexString(block));

        // Serpent, 128-bit key with only its first bit set, zero block (NESSIE set 1, vector 0).
        var serpentKey = new byte[16];
        serpentKey[0] = 0x80;
        block = new byte[16];
        using (var serpent = new SerpentCipher(serpentKey)) serpent.EncryptBlocks(block);
        Assert.Equal("264E5481EFF42A4606ABDA06C0BFDA3D", Convert.ToHexString(block));

        // Camellia, RFC 3713 appendix A.
        block = Convert.FromHexString("0123456789ABCDEFFEDCBA9876543210");
        using (var camellia = new CamelliaCipher((byte[])block.Clone())) camellia.EncryptBlocks(block);
        Assert.Equal("67673138549669730857065648EABE43", Convert.ToHexString(block));

        // Argon2id, RFC 9106 section 5.3.
        var tag = Argon2.Argon2id(Fill(32, 1), Fill(16, 2), memoryKiB: 32, iterations: 3, parallelism: 4, length: 32,
            secret: Fill(8, 3), associated: Fill(12, 4));
        Assert.Equal("0D640DF58D78766C08C037A34A8B53C9D01EF0452D75B65EB52520E96B01E659", Convert.ToHexString(tag));

        // AES key wrap, RFC 3394 section 4.1; a wrong key fails the integrity check.
        var kek = Convert.FromHexString("000102030405060708090A0B0C0D0E0F");
        var wrapped = Convert.FromHexString("1FA68B0A8112B447AEF34BD8FB5A7B829D3E862371D2CFE5");
        Assert.Equal("00112233445566778899AABBCCDDEEFF", Convert.ToHexString(KeyWrap.Unwrap(kek, wrapped)!));
        Assert.Null(KeyWrap.Unwrap(new byte[16], wrapped));
    }

    private static byte[] Fill(int length, byte value) => Enumerable.Repeat(value, length).ToArray();

    /// <summary>
    /// A LUKS1 volume built from the specification: aes-xts-plain64 with a 512-bit key, SHA-256
    /// PBKDF2 (or the PBKDF2 of another <paramref name="hash"/>), one key slot whose key is split
    /// into 4 anti-forensic stripes.
    /// </summary>
    private static byte[] Luks1(byte[] payload, string passphrase, string hash = "sha256")
    {
        const int keyBytes = 64, stripes = 4, iterations = 1000, slotSector = 8, payloadSector = 16;
        var masterKey = ScratchFolder.Pattern(keyBytes, 21);
        var digestSalt = ScratchFolder.Pattern(32, 22);
        var slotSalt = ScratchFolder.Pattern(32, 23);

        var header = new byte[payloadSector * Sector];
        "LUKS"u8.CopyTo(header);
        header[4] = 0xBA; header[5] = 0xBE;
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(6), 1);
        Encoding.ASCII.GetBytes("aes").CopyTo(header, 8);
        Encoding.ASCII.GetBytes("xts-plain64").CopyTo(header, 40);
        Encoding.ASCII.GetBytes(hash).CopyTo(header, 72);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(104), payloadSector);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(108), keyBytes);
        Kdf(hash, masterKey, digestSalt, iterations, 20).CopyTo(header, 112);
        digestSalt.CopyTo(header, 132);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(164), iterations);
        Encoding.ASCII.GetBytes("1b4e28ba-2fa1-11d2-883f-0016d3cca427").CopyTo(header, 168);
        for (int s = 0; s < 8; s++)
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(208 + s * 48), s == 0 ? 0x00AC71F3u : 0x0000DEADu);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(208 + 4), iterations);
        slotSalt.CopyTo(header, 208 + 8);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(208 + 40), slotSector);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(208 + 44), stripes);

        // Anti-forensic split: random stripes, each folded into d and diffused; the last stripe
        // makes the whole fold come out at the master key.
        var area = new byte[Sector];
        var d = new byte[keyBytes];
        for (int s = 0; s < stripes - 1; s++)
        {
            var stripe = ScratchFolder.Pattern(keyBytes, 30 + s);
            stripe.CopyTo(area, s * keyBytes);
            for (int i = 0; i < keyBytes; i++) d[i] ^= stripe[i];
            Diffuse(d, hash);
        }
        for (int i = 0; i < keyBytes; i++) area[(stripes - 1) * keyBytes + i] = (byte)(d[i] ^ masterKey[i]);
        var slotKey = Kdf(hash, Encoding.UTF8.GetBytes(passphrase), slotSalt, iterations, keyBytes);
        Encrypt(area, slotKey, firstSector: 0);
        area.CopyTo(header, slotSector * Sector);

        var data = (byte[])payload.Clone();
        Encrypt(data, masterKey, firstSector: 0);
        return [.. header, .. data];
    }

    private static byte[] Kdf(string hash, byte[] password, byte[] salt, int iterations, int length) => hash == "sha256"
        ? Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, length)
        : Pbkdf2.Derive(hash, password, salt, iterations, length);

    /// <summary>LUKS's diffuser: each hash-sized chunk replaced by the hash of its index (big-endian) and itself.</summary>
    private static void Diffuse(byte[] d, string hash)
    {
        Func<byte[], byte[]> digest = hash == "sha256" ? SHA256.HashData : input => Pbkdf2.Spec(hash)!.Hash(input);
        int size = digest([]).Length;
        for (int at = 0, block = 0; at < d.Length; at += size, block++)
        {
            int chunk = Math.Min(size, d.Length - at);
            var input = new byte[4 + chunk];
            BinaryPrimitives.WriteUInt32BigEndian(input, (uint)block);
            Array.Copy(d, at, input, 4, chunk);
            Array.Copy(digest(input), 0, d, at, chunk);
        }
    }

    /// <summary>aes-xts-plain64 over whole sectors, the tweak counting sectors from <paramref name="firstSector"/>.</summary>
    private static void Encrypt(byte[] data, byte[] key, long firstSector)
    {
        using var xts = new XtsMode(new AesBlockCipher(key[..32]), new AesBlockCipher(key[32..]));
        for (int at = 0; at + Sector <= data.Length; at += Sector)
            xts.Encrypt(data.AsSpan(at, Sector), (UInt128)(firstSector + at / Sector));
    }
}
