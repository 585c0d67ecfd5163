using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Sanitization;

namespace DataRecoveryPro.Core.Tests.Imaging;

public sealed class SanitizationTests
{
    private const int Block = 64 * 1024;

    /// <summary>
    /// The Recover screen opens a recovery vault: it refuses a wrong passphrase and an altered
    /// header, and once open it reads back the drive the vault was taken of, empty blocks
    /// included, and lists the drive's volumes to scan.
    /// </summary>
    [Fact]
    public void A_vault_opens_with_its_passphrase_and_reads_back_the_drive()
    {
        using var folder = new TempFolder();
        var drive = TestDisks.SystemDisk()[..((15 << 20) + 1000)];   // its last, short block is empty: stored as none
        Array.Fill(drive, (byte)0x41, 40 * Block, Block);            // a block that deflates well
        var path = folder.File("drive" + RecoveryVaultFormat.FileExtension);
        WriteVault(path, drive, "correct horse");

        Assert.Equal(VaultOpenFailure.WrongPassphrase, VaultSectorReader.Open(path, "wrong").Failure);
        Assert.Equal(VaultOpenFailure.WrongPassphrase, VaultSectorReader.Open(path).Failure);

        var opened = VaultSectorReader.Open(path, "correct horse");
        Assert.True(opened.Opened, opened.Message);
        using (var vault = opened.Reader!)
        {
            Assert.Equal(drive.Length, vault.Length);
            Assert.Equal(drive, vault.Read(0, drive.Length));
            Assert.Equal(drive.AsSpan(Block - 100, 300).ToArray(), vault.Read(Block - 100, 300));
            Assert.Empty(vault.Read(drive.Length, 10));
            Assert.True(vault.Header.Flags.HasFlag(RecoveryVaultFormat.VaultFlags.SourceReadInFull));

            var volumes = VaultVolumes.Enumerate(vault);
            Assert.Equal(3, volumes.Count);
            Assert.Equal(4096 * 512L, volumes[1].StartOffset);
            Assert.Equal("NTFS    ", Encoding.ASCII.GetString(volumes[1].Reader.Read(0, 512), 3, 8));
        }

        var bytes = File.ReadAllBytes(path);
        bytes[RecoveryVaultFormat.HeaderSize - 40] ^= 1;   // a byte the header tag covers
        File.WriteAllBytes(path, bytes);
        Assert.Equal(VaultOpenFailure.Tampered, VaultSectorReader.Open(path, "correct horse").Failure);
    }

    /// <summary>
    /// Marks a sanitiser leaves on a drive are found wherever a copy survives; a mark that fails its
    /// check is reported as such, and a drive with none says so.
    /// </summary>
    [Fact]
    public void Wipe_marks_are_found_and_an_altered_one_does_not_verify()
    {
        const long length = 4 << 20;
        var disk = new byte[length];
        var places = WipeMark.MirrorLbas(length, 512);
        var mark = Mark("NIST 800-88 Purge", new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc));
        foreach (var lba in places.Skip(2)) mark.CopyTo(disk, lba * 512);      // the first copies were overwritten

        var found = new WipeMarkScanner().Scan(new MemoryDisk(disk));
        Assert.Equal(WipeMarkOutcome.Found, found.Outcome);
        Assert.Equal(places.Length - 2, found.CopiesFound);
        Assert.Equal(places.Length, found.CopiesLooked);
        Assert.Equal("NIST 800-88 Purge", found.Mark!.StandardTag);
        Assert.Equal(places[2], found.Mark.FoundAtLba);
        Assert.True(found.Mark.VerificationPassed);

        var altered = new byte[length];
        mark[130] ^= 0x20;
        mark.CopyTo(altered, places[^1] * 512);
        var unverified = new WipeMarkScanner().Scan(new MemoryDisk(altered));
        Assert.Equal(WipeMarkOutcome.Unverified, unverified.Outcome);
        Assert.Equal(0, unverified.CopiesFound);

        Assert.Equal(WipeMarkOutcome.NotFound, new WipeMarkScanner().Scan(new MemoryDisk(new byte[length])).Outcome);
    }

    /// <summary>Writes a vault the way the format lays one out: header, sealed blocks, sealed index.</summary>
    private static void WriteVault(string path, byte[] drive, string passphrase)
    {
        var header = new RecoveryVaultFormat.VaultHeader
        {
            BlockSize = Block,
            DeviceBytes = drive.Length,
            SourceLabel = "Test drive",
            Flags = RecoveryVaultFormat.VaultFlags.SourceReadInFull,
        };
        var key = RecoveryVaultFormat.CreateAndWrapDataKey(header, passphrase);
        var count = (drive.Length + Block - 1) / Block;
        var entries = new VaultBlockEntry[count];
        using var file = File.Create(path);
        file.Position = RecoveryVaultFormat.HeaderSize;
        for (var i = 0; i < count; i++)
        {
            var block = new byte[Block];
            Array.Copy(drive, i * Block, block, 0, Math.Min(Block, drive.Length - i * Block));
            var (stored, kind) = RecoveryVaultFormat.EncodeBlock(key, i, block);
            entries[i] = new VaultBlockEntry(file.Position, stored.Length, kind);
            file.Write(stored);
        }
        var index = RecoveryVaultFormat.EncodeIndex(key, entries);
        header.BlockCount = count;
        header.IndexOffset = file.Position;
        header.IndexLength = index.Length;
        file.Write(index);
        file.Position = 0;
        file.Write(RecoveryVaultFormat.SerialiseHeader(header));
    }

    /// <summary>A sanitiser's mark record, sealed with the mark key.</summary>
    private static byte[] Mark(string standard, DateTime wiped)
    {
        var record = new byte[WipeMark.RecordSize];
        "DSPWIPE\0"u8.CopyTo(record);
        BitConverter.GetBytes((ushort)1).CopyTo(record, 8);
        BitConverter.GetBytes((ushort)WipeMark.MarkFlags.VerificationPassed).CopyTo(record, 10);
        BitConverter.GetBytes(3u).CopyTo(record, 12);
        BitConverter.GetBytes(new DateTimeOffset(wiped).ToUnixTimeSeconds()).CopyTo(record, 16);
        Encoding.UTF8.GetBytes(standard).CopyTo(record, 120);
        var key = (byte[])typeof(WipeMark).GetField("MarkKey", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        HMACSHA256.HashData(key, record.AsSpan(0, 480)).CopyTo(record, 480);
        return record;
    }
}
