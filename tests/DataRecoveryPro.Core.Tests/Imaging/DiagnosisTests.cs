using System.Text;
using DataRecoveryPro.Core.Cloning;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnosis.SectorView;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Tests.FileSystems;

namespace DataRecoveryPro.Core.Tests.Imaging;

public sealed class DiagnosisTests
{
    /// <summary>
    /// The Diagnose screen on an image: a drive with a damaged stretch is found failing, with its
    /// failed reads on the surface map; the same drive without the damage is not.
    /// </summary>
    [Fact]
    public void A_diagnosis_finds_the_failing_stretch_of_a_drive()
    {
        var bytes = TestDisks.SystemDisk();
        var disk = new PhysicalDisk { Number = 7, SizeInBytes = bytes.Length, BytesPerSector = 512 };
        var options = new DiagnosisOptions { Profile = DiagnosisProfile.Quick };

        var damaged = new MemoryDisk(bytes, [.. Enumerable.Range(20000, 64).Select(s => (long)s)]);
        var failing = new DriveDoctor().Diagnose(disk, [], damaged, options);

        Assert.Equal(DriveCondition.ReadErrors, failing.Condition);
        Assert.True(failing.Surface!.FailedReads > 0);
        Assert.True(failing.Surface.Map.Count(SurfaceCellState.Failed) > 0);
        Assert.Contains(failing.Surface.Speeds, s => s.MegabytesPerSecond is null);
        Assert.Contains(failing.Findings, f => f.Detail.StartsWith("Surface map:", StringComparison.Ordinal));

        var sound = new DriveDoctor().Diagnose(disk, [], new MemoryDisk(bytes), options);
        Assert.Equal(0, sound.Surface!.FailedReads);
        Assert.NotEqual(DriveCondition.ReadErrors, sound.Condition);
        Assert.Equal(0, sound.Surface.Map.Count(SurfaceCellState.Failed));
    }

    /// <summary>
    /// The Lost Partitions screen: with the partition table wiped, the file systems are found by
    /// their boot sectors; with it intact, the same ones are reported as in the table.
    /// </summary>
    [Fact]
    public void Lost_partitions_are_found_on_a_disk_whose_table_is_gone()
    {
        var bytes = TestDisks.SystemDisk();
        var table = PartitionTable.Read(new MemoryDisk(bytes));
        Assert.Equal(PartitionScheme.Gpt, table.Scheme);
        Assert.Equal(3, table.Partitions.Count);

        var wiped = (byte[])bytes.Clone();
        Array.Clear(wiped, 0, 34 * 512);
        Array.Clear(wiped, wiped.Length - 33 * 512, 33 * 512);
        var lost = new LostPartitionFinder().Search(new MemoryDisk(wiped), wiped.Length, PartitionSearchDepth.Fast,
            [], null, CancellationToken.None);

        var windows = Assert.Single(lost, f => f.StartOffset == 4096 * 512L);
        Assert.Equal("NTFS", windows.FileSystem);
        Assert.Equal(20480 * 512L, windows.LengthBytes);
        Assert.True(windows.BackupConfirmed);
        Assert.False(windows.InPartitionTable);
        Assert.Contains(lost, f => f.StartOffset == 2048 * 512L && f.FileSystem == "FAT32");
        Assert.Contains(lost, f => f.StartOffset == 24576 * 512L && f.FileSystem == "NTFS");

        var listed = new LostPartitionFinder().Search(new MemoryDisk(bytes), bytes.Length, PartitionSearchDepth.Thorough,
            table.Partitions, null, CancellationToken.None);
        Assert.All(listed.Where(f => f.FileSystem == "NTFS"), f => Assert.True(f.InPartitionTable));
    }

    /// <summary>
    /// A 32 MiB ext4 of 1 KiB blocks at 232 MiB on a 264 MiB disk with no table: group 3's backup
    /// superblock, at 256 MiB, is no second partition of its own.
    /// </summary>
    [Fact]
    public void Lost_partitions_do_not_list_an_ext_backup_superblock_as_a_volume()
    {
        using var folder = new TempFolder();
        var root = Directory.CreateDirectory(folder.File("root"));
        File.WriteAllText(Path.Combine(root.FullName, "note.txt"), "kept");
        var path = folder.File("fs.img");
        VolumeReadingTests.Run("mke2fs", $"-q -F -t ext4 -b 1024 -d \"{root.FullName}\" \"{path}\" 32768");
        var bytes = new byte[264 * 1048576];
        File.ReadAllBytes(path).CopyTo(bytes, 232 * 1048576);

        var lost = new LostPartitionFinder().Search(new MemoryDisk(bytes), bytes.Length, PartitionSearchDepth.Fast,
            [], null, CancellationToken.None);

        var ext = Assert.Single(lost);
        Assert.Equal(("ext4", 232 * 1048576L, 32 * 1048576L), (ext.FileSystem, ext.StartOffset, ext.LengthBytes));
    }

    /// <summary>
    /// The Sector Viewer: a sector is decoded by its template and shown as hex, a pattern is found
    /// on a sector boundary, and a run of sectors is saved to a file.
    /// </summary>
    [Fact]
    public void Sectors_are_described_dumped_searched_and_saved()
    {
        using var folder = new TempFolder();
        var bytes = TestDisks.SystemDisk();
        var disk = new MemoryDisk(bytes);

        var sections = SectorTemplates.Describe(disk.Read(512, 512), 1);
        Assert.Contains(sections, s => s.Fields.Any(f => f.Value.Contains("EFI PART", StringComparison.Ordinal)));
        Assert.Contains(SectorTemplates.Describe(disk.Read(4096 * 512, 512), 4096), s => s.Title.Contains("NTFS", StringComparison.Ordinal));

        var lines = HexDump.Lines(disk.Read(512, 32), 512);
        Assert.Equal(2, lines.Count);
        Assert.Equal("EFI PART", lines[0].Text[..8]);
        Assert.StartsWith("45 46 49 20", lines[0].Hex, StringComparison.Ordinal);

        var pattern = Encoding.ASCII.GetBytes("EFI PART");
        Assert.Equal(512, SectorSearch.Find(disk, 0, pattern, sectorAligned: true, null, CancellationToken.None));
        Assert.Equal(bytes.Length - 512, SectorSearch.Find(disk, 513, pattern, sectorAligned: true, null, CancellationToken.None));

        var path = folder.File("sectors.bin");
        var (destination, sectors, unreadable) = SectorExport.Save(disk, 4096, 8, path, RecoverySource.None,
            new DestinationGuard(_ => []));
        Assert.False(destination.IsBlocked, destination.Detail);
        Assert.Equal(8, sectors);
        Assert.Equal(0, unreadable);
        Assert.Equal(bytes.AsSpan(4096 * 512, 4096).ToArray(), File.ReadAllBytes(path));
    }

    /// <summary>
    /// The Write Test screen on an image file: every block comes back as written, the ends are
    /// cleared; a drive that claims four times what it holds is caught, with its real size.
    /// </summary>
    [Fact]
    public void The_write_test_passes_a_sound_drive_and_catches_a_fake_capacity()
    {
        using var folder = new TempFolder();
        WriteTestReport sound;
        using (var image = new ImageFileTarget(folder.File("card.img"), 8 << 20, 512, vhd: false))
            sound = WriteVerifyTest.Run(image, new WriteTestOptions { Mode = WriteTestMode.Full, BlockSize = 256 * 1024 });

        Assert.Equal(WriteTestEnd.Complete, sound.End);
        Assert.Equal(32, sound.BlocksWritten);
        Assert.Equal(32, sound.BlocksVerified);
        Assert.Equal(0, sound.Problems);
        Assert.False(sound.LooksFakeCapacity);
        Assert.True(sound.Cleared);
        Assert.Equal(new byte[1 << 20], File.ReadAllBytes(folder.File("card.img"))[..(1 << 20)]);

        using var fake = new WrappingTarget(8 << 20, 2 << 20);
        var caught = WriteVerifyTest.Run(fake, new WriteTestOptions { Mode = WriteTestMode.Full, BlockSize = 256 * 1024 });
        Assert.True(caught.LooksFakeCapacity);
        Assert.Equal(2 << 20, caught.RealCapacity);
        Assert.True(caught.Misplaced > 0);
    }

    /// <summary>A quick write test on a card whose tail fails to read back is caught as fake, with its real size.</summary>
    [Fact]
    public void The_write_test_catches_a_fake_capacity_whose_tail_does_not_read_back()
    {
        using var fake = new UnreadableTailTarget(8 << 20, 2 << 20);
        var caught = WriteVerifyTest.Run(fake, new WriteTestOptions { BlockSize = 256 * 1024 });
        Assert.Equal(WriteTestEnd.Complete, caught.End);
        Assert.True(caught.LooksFakeCapacity);
        Assert.Equal(2 << 20, caught.RealCapacity);
    }

    /// <summary>A card that claims more than it holds: writes past its real size land back at its start.</summary>
    private sealed class WrappingTarget(long claimed, int real) : IDiskTarget
    {
        private readonly byte[] _memory = new byte[real];
        public string Description => "fake card";
        public long Length => claimed;
        public int SectorSize => 512;
        public void Prepare() { }
        public void Write(long offset, ReadOnlySpan<byte> data) => data.CopyTo(_memory.AsSpan((int)(offset % real)));
        public byte[] Read(long offset, int count) => _memory.AsSpan((int)(offset % real), count).ToArray();
        public void Complete() { }
        public void Dispose() { }
    }

    /// <summary>A card that claims more than it holds: writes past its real size are lost and reading there fails.</summary>
    private sealed class UnreadableTailTarget(long claimed, int real) : IDiskTarget
    {
        private readonly byte[] _memory = new byte[real];
        public string Description => "fake card";
        public long Length => claimed;
        public int SectorSize => 512;
        public void Prepare() { }
        public void Write(long offset, ReadOnlySpan<byte> data) { if (offset < real) data.CopyTo(_memory.AsSpan((int)offset)); }
        public byte[] Read(long offset, int count) => offset < real ? _memory.AsSpan((int)offset, count).ToArray() : throw new IOException("The device is not ready.");
        public void Complete() { }
        public void Dispose() { }
    }
}
