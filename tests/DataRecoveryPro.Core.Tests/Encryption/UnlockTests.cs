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
/// Unlocking BitLocker, FileVault (APFS) and Core Storage volumes as the unlock dialog does: the
/// volume's bytes are built here from the published formats, the image is added as the App adds a
/// disk image, the dialog's secret is handed to the reader, and the plaintext is read back the way
/// the scan reopens the image with the key it now holds.
/// </summary>
public sealed class UnlockTests
{
    private const int Sector = 512;

    /// <summary>
    /// AES-XTS, which BitLocker, FileVault and Core Storage sectors are all read with, against
    /// IEEE 1619 (vector 2: a 32-byte unit with tweak 0x3333333333).
    /// </summary>
    [Fact]
    public void Aes_xts_matches_the_IEEE_1619_test_vector()
    {
        var unit = Enumerable.Repeat((byte)0x44, 32).ToArray();
        using var xts = new AesXts([.. Enumerable.Repeat((byte)0x11, 16), .. Enumerable.Repeat((byte)0x22, 16)]);
        xts.Encrypt(unit, 0x3333333333);
        Assert.Equal("C454185E6A16936E39334038ACEF838BFB186FFF7480ADC4289382ECD6D394F0", Convert.ToHexString(unit));
        xts.Decrypt(unit, 0x3333333333);
        Assert.All(unit, b => Assert.Equal(0x44, b));
    }

    // ------------------------------------------------------------------ BitLocker

    private const string BitLockerPassword = "Tr0ub4dor & 3";
    private const int HeaderCopy = 32 * 1024, HeaderSize = 8 * 1024, EncryptedSize = 16 * 1024;
    private static readonly long[] MetadataAt = [64 * 1024, 128 * 1024, 192 * 1024];

    [Theory]
    [InlineData(0x8004u)]   // XTS-AES-128, Windows 10 and later
    [InlineData(0x8000u)]   // AES-128-CBC with the Elephant diffuser, Windows Vista and 7
    public void Unlocks_a_BitLocker_volume_with_its_password_or_recovery_key_and_refuses_a_wrong_password(uint method)
    {
        var image = new FatImage();
        var hello = ScratchFolder.Pattern(900, 71);
        // Long enough to run from the encrypted part into the part not yet encrypted.
        var big = ScratchFolder.Pattern(14000, 72);
        image.Add(null, "HELLO   TXT", hello);
        image.Add(null, "BIG     BIN", big);
        var plain = image.Build();

        var values = ScratchFolder.Pattern(16, 73);
        var recoveryKey = string.Join('-', Enumerable.Range(0, 8)
            .Select(i => (BinaryPrimitives.ReadUInt16LittleEndian(values.AsSpan(i * 2)) * 11).ToString("D6")));

        using var folder = new ScratchFolder();
        var volumeId = Guid.NewGuid();
        var startupId = Guid.NewGuid();
        var startupKey = ScratchFolder.Pattern(32, 78);
        var target = ImageTarget(folder.Write("bitlocker.img",
            BitLockerVolume(plain, method, volumeId, BitLockerPassword, values, startupId, startupKey)));
        Assert.True(target.IsBitLocker);

        var reader = ScanTargets.Open(target, out var owned);
        using var _ = owned;
        var volume = BitLockerFveVolume.TryOpen(reader!);
        Assert.NotNull(volume);
        try
        {
            Assert.Equal(volumeId, volume.VolumeId);
            Assert.Equal([BitLockerProtector.Password, BitLockerProtector.RecoveryPassword, BitLockerProtector.StartupKey],
                volume.Protectors.Select(p => p.Kind));
            Assert.Null(volume.UnlockWithPassword(BitLockerPassword.ToLowerInvariant()));
            // A group that is not a multiple of 11 is no recovery key at all.
            Assert.Null(volume.UnlockWithRecoveryKey("000012" + recoveryKey[6..]));

            using (var unlocked = volume.UnlockWithPassword(BitLockerPassword))
            {
                Assert.NotNull(unlocked);
                Assert.Equal(UnlockedWith.Password, unlocked.Unlock.How);
            }
            // The dialog's key file: a .BEK of another volume is refused, this volume's opens it.
            Assert.NotNull(BitLockerFveVolume.StartupKeyOf(Bek(Guid.NewGuid(), startupKey)));
            Assert.Null(volume.UnlockWithStartupKey(Bek(Guid.NewGuid(), startupKey)));
            using (var unlocked = volume.UnlockWithStartupKey(Bek(startupId, startupKey)))
            {
                Assert.NotNull(unlocked);
                Assert.Equal(UnlockedWith.StartupKeyFile, unlocked.Unlock.How);
            }
            // Unlocked again with another secret, the report names the one used last.
            using (var unlocked = volume.UnlockWithRecoveryKey(recoveryKey))
            {
                Assert.NotNull(unlocked);
                Assert.Equal(UnlockedWith.RecoveryKey, unlocked.Unlock.How);
            }

            // The scan reopens the image, now read decrypted with the key held.
            var scanned = ScanTargets.Open(target, out var scanOwned);
            using var __ = scanOwned;
            Assert.IsType<BitLockerReader>(scanned);
            Assert.Equal(UnlockedWith.RecoveryKey, ScanTargets.UnlockOf(target, scanned)!.How);
            Assert.Equal(plain.Length, scanned.Length);
            Assert.Equal(plain, scanned.Read(0, plain.Length));
            Assert.Equal(plain[700..5000], scanned.Read(700, 4300));
            var files = VolumeReadingTests.Scan(scanned, expectedReader: "FAT12");
            Assert.Equal(hello, VolumeReadingTests.Content(scanned, VolumeReadingTests.Single(files, "HELLO.TXT", exists: true)));
            Assert.Equal(big, VolumeReadingTests.Content(scanned, VolumeReadingTests.Single(files, "BIG.BIN", exists: true)));
        }
        finally
        {
            KeyRing.Forget(volume.KeyRingId);
        }
    }

    /// <summary>
    /// A BitLocker volume as Windows 7 and later leave it: the BitLocker boot sector at 0 naming
    /// three FVE metadata blocks, the volume's own first 8 KiB moved (encrypted) to
    /// <see cref="HeaderCopy"/>, sectors encrypted with the FVEK up to the encrypted size and plain
    /// beyond it. The metadata holds a password and a recovery-password protector, each an AES-CCM
    /// wrapped VMK under the stretched secret, and the FVEK wrapped under the VMK.
    /// The metadata areas and the header copy lie in the FAT's free space, which reads as zeros.
    /// </summary>
    private static byte[] BitLockerVolume(byte[] plain, uint method, Guid volumeId, string password, byte[] recoveryValues,
        Guid startupId, byte[] startupKey)
    {
        var vmk = ScratchFolder.Pattern(32, 74);
        var fvek = ScratchFolder.Pattern(method == 0x8000 ? 64 : 32, 75);
        var disk = (byte[])plain.Clone();
        for (int at = HeaderSize; at < EncryptedSize; at += Sector)
            EncryptBitLockerSector(disk.AsSpan(at, Sector), at, method, fvek);
        for (int at = 0; at < HeaderSize; at += Sector)
        {
            plain.AsSpan(at, Sector).CopyTo(disk.AsSpan(HeaderCopy + at));
            EncryptBitLockerSector(disk.AsSpan(HeaderCopy + at, Sector), HeaderCopy + at, method, fvek);
        }
        Array.Clear(disk, 0, HeaderSize);

        // The boot sector: signature at 3 and the metadata offsets at 0xB0.
        disk[0] = 0xEB; disk[1] = 0x58; disk[2] = 0x90;
        "-FVE-FS-"u8.CopyTo(disk.AsSpan(3));
        BinaryPrimitives.WriteUInt16LittleEndian(disk.AsSpan(11), Sector);
        for (int i = 0; i < 3; i++)
            BinaryPrimitives.WriteInt64LittleEndian(disk.AsSpan(0xB0 + i * 8), MetadataAt[i]);
        disk[510] = 0x55; disk[511] = 0xAA;

        // Entries: two VMK protectors, the FVEK, where the volume header went, a description.
        var passwordSalt = ScratchFolder.Pattern(16, 76);
        var recoverySalt = ScratchFolder.Pattern(16, 77);
        var passwordHash = SHA256.HashData(SHA256.HashData(Encoding.Unicode.GetBytes(password)));
        var entries = new List<byte[]>
        {
            Vmk(BitLockerProtector.Password, passwordSalt, Stretch(passwordHash, passwordSalt), vmk, 1),
            Vmk(BitLockerProtector.RecoveryPassword, recoverySalt, Stretch(SHA256.HashData(recoveryValues), recoverySalt), vmk, 2),
            Vmk(BitLockerProtector.StartupKey, [], startupKey, vmk, 4, startupId),
            Entry(3, 5, CcmWrap(vmk, KeyDatum(fvek), 3)),
            Entry(15, 15, [.. BitConverter.GetBytes((long)HeaderCopy), .. BitConverter.GetBytes((long)HeaderSize)]),
            Entry(7, 2, Encoding.Unicode.GetBytes("TESTPC C: 13/12/2026\0")),
        };
        var body = entries.SelectMany(e => e).ToArray();

        var metadata = new byte[48 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(metadata, metadata.Length);
        BinaryPrimitives.WriteInt32LittleEndian(metadata.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(metadata.AsSpan(8), 48);
        BinaryPrimitives.WriteInt32LittleEndian(metadata.AsSpan(12), metadata.Length);
        volumeId.TryWriteBytes(metadata.AsSpan(16));
        BinaryPrimitives.WriteUInt32LittleEndian(metadata.AsSpan(32), 4);
        BinaryPrimitives.WriteUInt32LittleEndian(metadata.AsSpan(36), method);
        body.CopyTo(metadata, 48);

        foreach (var at in MetadataAt)
        {
            var block = disk.AsSpan((int)at);
            "-FVE-FS-"u8.CopyTo(block);
            BinaryPrimitives.WriteUInt16LittleEndian(block[10..], 2);
            BinaryPrimitives.WriteInt64LittleEndian(block[0x10..], EncryptedSize);
            BinaryPrimitives.WriteUInt32LittleEndian(block[0x1C..], HeaderSize / Sector);
            for (int i = 0; i < 3; i++)
                BinaryPrimitives.WriteInt64LittleEndian(block[(0x20 + i * 8)..], MetadataAt[i]);
            BinaryPrimitives.WriteInt64LittleEndian(block[0x38..], HeaderCopy);
            metadata.CopyTo(block[0x40..]);
        }
        return disk;
    }

    /// <summary>A VMK entry: GUID, time, protection type, the stretch key (salt), the AES-CCM wrapped VMK.</summary>
    private static byte[] Vmk(BitLockerProtector kind, byte[] salt, byte[] wrappingKey, byte[] vmk, int nonce, Guid? id = null)
    {
        var head = new byte[28];
        (id ?? Guid.NewGuid()).TryWriteBytes(head);
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(26), (ushort)kind);
        var stretch = new byte[4 + 16];
        BinaryPrimitives.WriteUInt32LittleEndian(stretch, 0x1000);
        salt.CopyTo(stretch, 4);
        // A startup key wraps the VMK with the .BEK file's key as it is: no stretch key value.
        byte[] stretchValue = kind == BitLockerProtector.StartupKey ? [] : Entry(0, 3, stretch);
        return Entry(2, 8, [.. head, .. stretchValue, .. Entry(0, 5, CcmWrap(wrappingKey, KeyDatum(vmk), nonce))]);
    }

    /// <summary>
    /// A startup key file (.BEK): an FVE metadata header, then the external key entry (type 6,
    /// value 9) with its protector GUID, time, the key's name and the 32-byte key.
    /// </summary>
    private static byte[] Bek(Guid id, byte[] key)
    {
        var head = new byte[48];
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(8), 48);
        Guid.NewGuid().TryWriteBytes(head.AsSpan(16));
        var inner = new byte[24];
        id.TryWriteBytes(inner);
        var entry = Entry(6, 9, [.. inner, .. Entry(0, 2, Encoding.Unicode.GetBytes("STARTUP KEY\0")), .. Entry(0, 1, [0x00, 0x20, 0x00, 0x00, .. key])]);
        byte[] bek = [.. head, .. entry];
        BinaryPrimitives.WriteInt32LittleEndian(bek, bek.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bek.AsSpan(12), bek.Length);
        return bek;
    }

    /// <summary>An entry or value: size, type, value type, version 1, then the data.</summary>
    private static byte[] Entry(ushort type, ushort value, byte[] data)
    {
        var entry = new byte[8 + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(entry, (ushort)entry.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(2), type);
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(4), value);
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(6), 1);
        data.CopyTo(entry, 8);
        return entry;
    }

    /// <summary>A key value (type 1): encryption method and padding, then the key.</summary>
    private static byte[] KeyDatum(byte[] key) => Entry(0, 1, [0x00, 0x20, 0x00, 0x00, .. key]);

    /// <summary>The AES-CCM value's data: a 12-byte nonce (time and counter), the 16-byte MAC, the ciphertext.</summary>
    private static byte[] CcmWrap(byte[] key, byte[] plain, int counter)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64LittleEndian(nonce, 0x01DB_6D0C_0000_0000);
        BinaryPrimitives.WriteInt32LittleEndian(nonce.AsSpan(8), counter);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var ccm = new AesCcm(key)) ccm.Encrypt(nonce, plain, cipher, tag);
        return [.. nonce, .. tag, .. cipher];
    }

    /// <summary>The key stretch: SHA-256 over (last hash, initial hash, salt, count) 0x100000 times.</summary>
    private static byte[] Stretch(byte[] initial, byte[] salt)
    {
        var block = new byte[88];
        initial.CopyTo(block, 32);
        salt.CopyTo(block, 64);
        for (long i = 0; i < 0x100000; i++)
        {
            BinaryPrimitives.WriteInt64LittleEndian(block.AsSpan(80), i);
            SHA256.HashData(block).CopyTo(block, 0);
        }
        return block[..32];
    }

    /// <summary>
    /// One sector encrypted at its byte offset: XTS with the sector number as tweak, or the sector
    /// key XORed over the sector, the Elephant diffuser, then AES-CBC with the encrypted offset as IV.
    /// </summary>
    private static void EncryptBitLockerSector(Span<byte> sector, long offset, uint method, byte[] fvek)
    {
        if (method == 0x8004)
        {
            using var xts = new AesXts(fvek);
            xts.Encrypt(sector, (UInt128)(offset / Sector));
            return;
        }
        using var cbc = Aes.Create();
        cbc.Key = fvek[..16];
        using var sectorKey = Aes.Create();
        sectorKey.Key = fvek[32..48];
        var e = new byte[16];
        BinaryPrimitives.WriteInt64LittleEndian(e, offset);
        var tweak = sectorKey.EncryptEcb(e, PaddingMode.None);
        e[15] = 0x80;
        tweak = [.. tweak, .. sectorKey.EncryptEcb(e, PaddingMode.None)];
        for (int i = 0; i < sector.Length; i++) sector[i] ^= tweak[i % 32];
        ElephantDiffuser.Encrypt(sector);
        e[15] = 0;
        var iv = cbc.EncryptEcb(e, PaddingMode.None);
        cbc.EncryptCbc(sector, iv, sector, PaddingMode.None);
    }

    /// <summary>
    /// The target the App adds for a disk image: locked with the encryption that
    /// <see cref="ScanTargets.ProbeSealed"/> names, so <see cref="ScanTargets.Open"/> reads it
    /// decrypted once a key is held.
    /// </summary>
    private static ScanTarget ImageTarget(string path)
    {
        SealedState? state;
        using (var probe = ImageFileReader.Open(path, out var refusal))
        {
            Assert.True(probe is not null, refusal);
            state = ScanTargets.ProbeSealed(probe);
        }
        Assert.NotNull(state);
        Assert.True(state.Locked);
        return new ScanTarget
        {
            Kind = ScanTargetKind.ImageFile, Title = Path.GetFileName(path), ImagePath = path,
            Encryption = state.Encryption, IsLocked = state.Locked,
        };
    }

    // ----------------------------------------------------------------- APFS (FileVault)

    private const int Block = 4096;
    private const int DataBlock = 3, DataBlocks = 3;
    private const string ApfsPassword = "cr\u00e8me br\u00fbl\u00e9e";
    private const string ApfsRecoveryKey = "K7QF-2M9X-TR4B-HW8N-C3JD-P6YL";

    [Fact]
    public void Unlocks_an_encrypted_APFS_volume_with_its_password_or_recovery_key_and_refuses_a_wrong_password()
    {
        var containerId = new Guid(ScratchFolder.Pattern(16, 81));
        var volumeId = new Guid(ScratchFolder.Pattern(16, 82));
        var content = ScratchFolder.Pattern(DataBlocks * Block, 83);

        using var folder = new ScratchFolder();
        var target = ImageTarget(folder.Write("apfs.img", ApfsContainer(containerId, volumeId, content, out var superblock)));
        Assert.True(target.IsApfs);

        // As the unlock dialog is offered: the container's keybag lists the volume and its hint.
        var reader = ScanTargets.Open(target, out var owned);
        using var _ = owned;
        var apfs = ApfsEncryption.TryOpen(reader!);
        Assert.NotNull(apfs);
        var volume = Assert.Single(apfs.Volumes);
        Assert.Equal(volumeId, volume.Uuid);
        Assert.Equal("the dessert", volume.Hint);
        Assert.False(volume.Unlocked);
        try
        {
            Assert.NotNull(apfs.Unlock(volumeId, "creme brulee"));
            Assert.Null(ApfsEncryption.OpenWithKnownKey(reader!));

            // The password as typed on Windows (composed) opens what the Mac stored decomposed.
            Assert.Null(apfs.Unlock(volumeId, ApfsPassword));
            Assert.True(Assert.Single(apfs.Volumes).Unlocked);
            using (var held = ApfsEncryption.OpenWithKnownKey(reader!))
            {
                Assert.NotNull(held);
                Assert.Equal(UnlockedWith.Password, held.Unlock.How);
            }

            // The personal recovery key is the unlock record filed under Apple's recovery UUID.
            KeyRing.Forget(ApfsEncryption.KeyRingId(volumeId));
            Assert.Null(apfs.Unlock(volumeId, ApfsRecoveryKey));

            // The scan reopens the image, now read decrypted with the key held.
            var scanned = ScanTargets.Open(target, out var scanOwned);
            using var __ = scanOwned;
            var unlocked = Assert.IsType<ApfsVolumeReader>(scanned);
            Assert.Equal(volumeId, unlocked.Volume);
            Assert.Equal(UnlockedWith.RecoveryKey, ScanTargets.UnlockOf(target, unlocked)!.How);
            Assert.Equal(superblock, unlocked.Read(0, Block));
            Assert.Equal(content, unlocked.Read(DataBlock * Block, content.Length));
            Assert.Equal(content[1000..6000], unlocked.Read(DataBlock * Block + 1000, 5000));
        }
        finally
        {
            KeyRing.Forget(ApfsEncryption.KeyRingId(volumeId));
        }
    }

    /// <summary>
    /// An APFS container from Apple's File System Reference: the container superblock (NXSB) names
    /// its keybag in block 1, encrypted with AES-XTS under the container UUID twice; the keybag
    /// holds the volume's wrapped VEK and the place of the volume keybag (block 2), encrypted under
    /// the volume UUID, whose unlock records wrap the KEK under PBKDF2-SHA-256 of the password and
    /// of the recovery key. Blocks 3 to 5 are the volume's data, AES-XTS under the VEK, each
    /// 512-byte unit's tweak its device offset / 512.
    /// </summary>
    private static byte[] ApfsContainer(Guid containerId, Guid volumeId, byte[] content, out byte[] superblock)
    {
        var kek = ScratchFolder.Pattern(32, 84);
        var vek = ScratchFolder.Pattern(32, 85);
        var image = new byte[(DataBlock + DataBlocks) * Block];

        var nx = image.AsSpan(0, Block);
        BinaryPrimitives.WriteUInt64LittleEndian(nx[8..], 1);
        BinaryPrimitives.WriteUInt64LittleEndian(nx[16..], 1);
        BinaryPrimitives.WriteUInt32LittleEndian(nx[24..], 0x80000001);
        "NXSB"u8.CopyTo(nx[32..]);
        BinaryPrimitives.WriteUInt32LittleEndian(nx[36..], Block);
        BinaryPrimitives.WriteUInt64LittleEndian(nx[40..], (ulong)(image.Length / Block));
        containerId.TryWriteBytes(nx[72..], bigEndian: true, out _);
        BinaryPrimitives.WriteUInt64LittleEndian(nx[1296..], 1);
        BinaryPrimitives.WriteUInt64LittleEndian(nx[1304..], 1);
        Seal(nx);
        superblock = nx.ToArray();

        var volumeBag = new byte[16];
        BinaryPrimitives.WriteUInt64LittleEndian(volumeBag, 2);
        BinaryPrimitives.WriteUInt64LittleEndian(volumeBag.AsSpan(8), 1);
        Keybag(image, 1, 0x6B657973, containerId,
            (volumeId, 2, Der(0x30, [.. Der(0x80, [0]), .. Der(0xA3, [.. Der(0x80, new byte[8]), .. Der(0x83, Wrap(kek, vek))])])),
            (volumeId, 3, volumeBag));
        Keybag(image, 2, 0x72656373, volumeId,
            (new Guid(ScratchFolder.Pattern(16, 86)), 3, UnlockRecord(ApfsPassword.Normalize(NormalizationForm.FormD), kek, 87)),
            (ApfsEncryption.RecoveryKeyUuid, 3, UnlockRecord(ApfsRecoveryKey, kek, 88)),
            (new Guid(ScratchFolder.Pattern(16, 86)), 4, "the dessert\0"u8.ToArray()));

        content.CopyTo(image, DataBlock * Block);
        using var xts = new AesXts(vek);
        for (int at = DataBlock * Block; at < image.Length; at += Sector)
            xts.Encrypt(image.AsSpan(at, Sector), (UInt128)(at / Sector));
        return image;
    }

    /// <summary>An unlock record: the KEK wrapped under PBKDF2-HMAC-SHA-256 of the secret, with its iterations and salt.</summary>
    private static byte[] UnlockRecord(string secret, byte[] kek, int seed)
    {
        const int iterations = 2000;
        var salt = ScratchFolder.Pattern(16, seed);
        var derived = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(secret), salt, iterations, HashAlgorithmName.SHA256, 32);
        return Der(0x30, [.. Der(0x80, [0]), .. Der(0x81, new byte[32]), .. Der(0xA3,
            [.. Der(0x80, new byte[8]), .. Der(0x83, Wrap(derived, kek)), .. Der(0x84, [iterations >> 8, iterations & 0xFF]), .. Der(0x85, salt)])]);
    }

    /// <summary>A keybag object (type keys or recs) in its block: the locker's entries, checksummed, then encrypted.</summary>
    private static void Keybag(byte[] image, int block, uint type, Guid owner, params (Guid Uuid, int Tag, byte[] Value)[] entries)
    {
        var bag = image.AsSpan(block * Block, Block);
        BinaryPrimitives.WriteUInt64LittleEndian(bag[8..], (ulong)block);
        BinaryPrimitives.WriteUInt64LittleEndian(bag[16..], 1);
        BinaryPrimitives.WriteUInt32LittleEndian(bag[24..], type);
        BinaryPrimitives.WriteUInt16LittleEndian(bag[32..], 2);
        BinaryPrimitives.WriteUInt16LittleEndian(bag[34..], (ushort)entries.Length);
        int at = 48;
        foreach (var (uuid, tag, value) in entries)
        {
            uuid.TryWriteBytes(bag[at..], bigEndian: true, out _);
            BinaryPrimitives.WriteUInt16LittleEndian(bag[(at + 16)..], (ushort)tag);
            BinaryPrimitives.WriteUInt16LittleEndian(bag[(at + 18)..], (ushort)value.Length);
            value.CopyTo(bag[(at + 24)..]);
            at += (24 + value.Length + 15) & ~15;
        }
        BinaryPrimitives.WriteUInt32LittleEndian(bag[36..], (uint)(at - 48));
        Seal(bag);
        var key = owner.ToByteArray(bigEndian: true);
        using var xts = new AesXts([.. key, .. key]);
        for (int unit = 0; unit < Block; unit += Sector)
            xts.Encrypt(bag.Slice(unit, Sector), (UInt128)((block * Block + unit) / Sector));
    }

    /// <summary>Writes an object's Fletcher-64 checksum over the rest of its block.</summary>
    private static void Seal(Span<byte> block)
    {
        ulong low = 0, high = 0;
        for (int at = 8; at < block.Length; at += 4)
        {
            low = (low + BinaryPrimitives.ReadUInt32LittleEndian(block[at..])) % uint.MaxValue;
            high = (high + low) % uint.MaxValue;
        }
        ulong checkLow = uint.MaxValue - (low + high) % uint.MaxValue;
        ulong checkHigh = uint.MaxValue - (low + checkLow) % uint.MaxValue;
        BinaryPrimitives.WriteUInt64LittleEndian(block, checkHigh << 32 | checkLow);
    }

    /// <summary>A DER item: tag, short or long length, value.</summary>
    private static byte[] Der(byte tag, byte[] value) => value.Length < 0x80
        ? [tag, (byte)value.Length, .. value]
        : [tag, 0x82, (byte)(value.Length >> 8), (byte)value.Length, .. value];

    /// <summary>AES key wrap, RFC 3394 section 2.2.1.</summary>
    private static byte[] Wrap(byte[] kek, byte[] key)
    {
        int n = key.Length / 8;
        using var aes = Aes.Create();
        aes.Key = kek;
        var a = new byte[8];
        a.AsSpan().Fill(0xA6);
        var r = (byte[])key.Clone();
        for (int j = 0; j < 6; j++)
            for (int i = 1; i <= n; i++)
            {
                var b = aes.EncryptEcb([.. a, .. r.AsSpan((i - 1) * 8, 8)], PaddingMode.None);
                BinaryPrimitives.WriteUInt64BigEndian(a, BinaryPrimitives.ReadUInt64BigEndian(b) ^ (ulong)(n * j + i));
                b.AsSpan(8).CopyTo(r.AsSpan((i - 1) * 8));
            }
        return [.. a, .. r];
    }

    // ------------------------------------------------------------ Core Storage

    private const int CsBlock = 4096, CsDataBlock = 8;
    private const string CoreStoragePassword = "Open Sesame 10.7";

    [Fact]
    public void Unlocks_a_Core_Storage_volume_with_its_password_and_refuses_a_wrong_one()
    {
        var image = new FatImage();
        var hello = ScratchFolder.Pattern(1500, 91);
        image.Add(null, "HELLO   TXT", hello);
        var plain = image.Build();

        using var folder = new ScratchFolder();
        var family = new Guid(ScratchFolder.Pattern(16, 92));
        var target = ImageTarget(folder.Write("corestorage.img", CoreStorage(plain, family)));
        Assert.True(target.IsCoreStorage);

        var reader = ScanTargets.Open(target, out var owned);
        using var _ = owned;
        var volume = CoreStorageVolume.TryOpen(reader!);
        Assert.NotNull(volume);
        try
        {
            Assert.True(volume.Encrypted);
            Assert.True(volume.HasContext);
            Assert.Equal("Macintosh HD", volume.Name);
            Assert.Equal(["my old street"], volume.Hints);
            Assert.Null(volume.OpenWithKnownKey());
            Assert.NotNull(volume.Unlock(CoreStoragePassword.ToUpperInvariant()));
            Assert.Null(volume.Unlock(CoreStoragePassword));

            // The scan reopens the image as the App lists it once unlocked, read decrypted with the key held.
            var scanned = ScanTargets.Open(target with { IsLocked = false, UnlockedByDrePro = true }, out var scanOwned);
            using var __ = scanOwned;
            var unlocked = Assert.IsType<CoreStorageReader>(scanned);
            Assert.Equal(UnlockedWith.Password, ScanTargets.UnlockOf(target, unlocked)!.How);
            Assert.Equal(plain.Length, unlocked.Length);
            Assert.Equal(plain, unlocked.Read(0, plain.Length));
            var files = VolumeReadingTests.Scan(unlocked, expectedReader: "FAT12");
            Assert.Equal(hello, VolumeReadingTests.Content(unlocked, VolumeReadingTests.Single(files, "HELLO.TXT", exists: true)));
        }
        finally
        {
            KeyRing.Forget(volume.KeyRingId);
        }
    }

    /// <summary>The volume header's plist may be stored zlib-compressed; its encryption context is still read.</summary>
    [Fact]
    public void Reads_the_encryption_context_of_a_Core_Storage_volume_whose_plist_is_compressed()
    {
        var plain = new FatImage().Build();
        using var folder = new ScratchFolder();
        var reader = ScanTargets.Open(ImageTarget(folder.Write("corestorage.img", CoreStorage(plain, new Guid(ScratchFolder.Pattern(16, 92)), compressed: true))), out var owned);
        using var _ = owned;
        var volume = CoreStorageVolume.TryOpen(reader!);
        Assert.NotNull(volume);
        Assert.True(volume.HasContext);
        Assert.Equal(["my old street"], volume.Hints);
    }

    /// <summary>
    /// A Core Storage physical volume: its header ("CS" at 88) names the metadata at block 1, whose
    /// 8 KiB metablocks hold the logical volume's family (type 26), its one extent (type 773) and the
    /// volume header with the encryption context (type 25). The context's user wraps the KEK (AES key
    /// wrap) under PBKDF2-SHA-256 of the password, the KEK wraps the volume key; the data is AES-XTS
    /// with the volume key and SHA-256(volume key, family UUID) as tweak key, per logical sector.
    /// </summary>
    private static byte[] CoreStorage(byte[] plain, Guid family, bool compressed = false)
    {
        const int unit = 0x2000, iterations = 3000;
        var disk = new byte[CsDataBlock * CsBlock + plain.Length];
        disk[88] = (byte)'C'; disk[89] = (byte)'S';
        BinaryPrimitives.WriteUInt16LittleEndian(disk.AsSpan(90), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(96), CsBlock);
        BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(100), 3 * unit);
        BinaryPrimitives.WriteUInt64LittleEndian(disk.AsSpan(104), 1);
        new Guid(ScratchFolder.Pattern(16, 93)).TryWriteBytes(disk.AsSpan(304), bigEndian: true, out _);

        var kek = ScratchFolder.Pattern(16, 94);
        var volumeKey = ScratchFolder.Pattern(16, 95);
        var salt = ScratchFolder.Pattern(16, 96);
        var user = new byte[284];
        salt.CopyTo(user, 8);
        Wrap(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(CoreStoragePassword), salt, iterations, HashAlgorithmName.SHA256, 16), kek)
            .CopyTo(user, 32);
        BinaryPrimitives.WriteUInt32LittleEndian(user.AsSpan(168), iterations);
        var wrappedKey = new byte[40];
        Wrap(kek, volumeKey).CopyTo(wrappedKey, 8);

        Span<byte> Metablock(int index, ushort type)
        {
            var block = disk.AsSpan(CsBlock + index * unit, unit);
            BinaryPrimitives.WriteUInt16LittleEndian(block[8..], 1);
            BinaryPrimitives.WriteUInt16LittleEndian(block[10..], type);
            BinaryPrimitives.WriteUInt64LittleEndian(block[16..], 7);
            return block;
        }
        void PlistAt(Span<byte> block, int fieldsAt, int at, string xml)
        {
            var bytes = Encoding.UTF8.GetBytes(xml);
            BinaryPrimitives.WriteInt32LittleEndian(block[fieldsAt..], at);
            BinaryPrimitives.WriteInt32LittleEndian(block[(fieldsAt + 4)..], bytes.Length);
            bytes.CopyTo(block[at..]);
        }

        PlistAt(Metablock(0, 26), 128, 256,
            $"<dict><key>com.apple.corestorage.lv.familyUUID</key><string>{family:D}</string>" +
            "<key>com.apple.corestorage.lv.name</key><string>Macintosh HD</string>" +
            $"<key>com.apple.corestorage.lv.size</key><integer>{plain.Length}</integer></dict>");

        var extents = Metablock(1, 773);
        BinaryPrimitives.WriteUInt32LittleEndian(extents[64..], 1);
        BinaryPrimitives.WriteUInt64LittleEndian(extents[(72 + 8)..], 0);
        BinaryPrimitives.WriteUInt32LittleEndian(extents[(72 + 16)..], (uint)(plain.Length / CsBlock));
        BinaryPrimitives.WriteUInt64LittleEndian(extents[(72 + 32)..], CsDataBlock);

        var context = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict>" +
            "<key>com.apple.corestorage.lvf.encryption.context</key><dict>" +
            "<key>CryptoUsers</key><array><dict>" +
            $"<key>PassphraseHint</key><string> my old street </string><key>PassphraseWrappedKEKStruct</key><data>{Convert.ToBase64String(user)}</data>" +
            "</dict></array><key>WrappedVolumeKeys</key><array><dict>" +
            $"<key>BlockAlgorithm</key><string>AES-XTS</string><key>KEKWrappedVolumeKeyStruct</key><data>{Convert.ToBase64String(wrappedKey)}</data>" +
            "</dict></array></dict></dict></plist>";
        var header = Metablock(2, 25);
        var stored = Encoding.UTF8.GetBytes(context);
        if (compressed)
        {
            using var packed = new MemoryStream();
            using (var zlib = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Optimal))
                zlib.Write(stored);
            stored = packed.ToArray();
        }
        BinaryPrimitives.WriteInt32LittleEndian(header[(64 + 40)..], stored.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header[(64 + 44)..], Encoding.UTF8.GetByteCount(context));
        BinaryPrimitives.WriteInt32LittleEndian(header[(64 + 48)..], 512);
        BinaryPrimitives.WriteInt32LittleEndian(header[(64 + 52)..], stored.Length);
        stored.CopyTo(header[512..]);

        var data = disk.AsSpan(CsDataBlock * CsBlock);
        plain.CopyTo(data);
        var tweakKey = SHA256.HashData([.. volumeKey, .. family.ToByteArray(bigEndian: true)])[..16];
        using var xts = new AesXts([.. volumeKey, .. tweakKey]);
        for (int at = 0; at < plain.Length; at += Sector)
            xts.Encrypt(data.Slice(at, Sector), (UInt128)(at / Sector));
        return disk;
    }
}
