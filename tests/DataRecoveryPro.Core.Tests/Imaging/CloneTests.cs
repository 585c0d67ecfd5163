using System.Buffers.Binary;
using DataRecoveryPro.Core.Cloning;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Imaging;
using DataRecoveryPro.Core.Sanitization;
using DataRecoveryPro.Core.Tests.FileSystems;

namespace DataRecoveryPro.Core.Tests.Imaging;

public sealed class CloneTests
{
    /// <summary>
    /// The Clone screen's exact copy: a GPT disk to an image file, then that image onto a larger
    /// disk with the whole disk used — the backup table goes to the new end, the recovery
    /// partition follows it and the boot records check out.
    /// </summary>
    [Fact]
    public void An_exact_image_restored_to_a_larger_disk_moves_its_backup_table_and_recovery_partition()
    {
        using var folder = new TempFolder();
        var source = new MemoryDisk(TestDisks.SystemDisk());
        var imagePath = folder.File("disk.img");

        var imaged = ExactDiskJobs.DiskToImage(source, 0, "Disk 1", -1, imagePath, ImageLayout.Default,
            ExactScope.Whole, new ExactCopyOptions { Verify = true }, null, CancellationToken.None);

        Assert.True(imaged.Completed, imaged.Failure);
        Assert.True(imaged.IsExact);
        Assert.True(imaged.Verified);
        Assert.Equal(source.Bytes, File.ReadAllBytes(imagePath));
        Assert.Contains("Partition table  : GPT", File.ReadAllText(imagePath + ".txt"));

        var targetPath = folder.File("target.img");
        ExactCopyResult restored;
        using (var image = ImageFileReader.Open(imagePath)!)
        using (var target = new ImageFileTarget(targetPath, 32 << 20, 512, vhd: false))
        {
            restored = ExactDiskJobs.ImageToDisk(image, target, new RestoreOptions { UseWholeDisk = true, ExtendLastPartition = true },
                new ExactCopyOptions { Verify = true }, null, null, CancellationToken.None);
        }

        Assert.True(restored.Completed, restored.Failure);
        Assert.True(restored.Verified);
        Assert.True(restored.TableMovedToEnd);
        Assert.True(restored.RecoveryMoved);
        Assert.Equal(16 << 20, restored.ExtraBytes);

        var disk = new MemoryDisk(File.ReadAllBytes(targetPath));
        var layout = ClonePlanner.ReadLayout(disk, disk.Length)!;
        var recovery = layout.Partitions.Single(p => p.Role == PartitionRole.Recovery);
        Assert.Equal((32 << 20) - ClonePlanner.TailReserve(layout) - (2 << 20) >> 20 << 20, recovery.StartOffset);
        // The recovery partition's bytes came along, and its boot sector names its new start.
        var moved = disk.Read(recovery.StartOffset, (int)recovery.LengthBytes);
        Assert.Equal(source.Bytes.AsSpan(24576 * 512 + 512, (int)recovery.LengthBytes - 1024).ToArray(), moved[512..^512]);
        Assert.Equal(recovery.StartOffset / 512, BinaryPrimitives.ReadUInt32LittleEndian(moved.AsSpan(28)));

        var boot = BootRecords.Inspect(disk, disk.Length);
        Assert.Equal("GPT", boot.Scheme);
        Assert.Equal("UEFI", boot.BootMode);
        Assert.DoesNotContain(boot.Checks, c => c.State is BootCheckState.Bad or BootCheckState.Warning);
        Assert.Contains(boot.Checks, c => c.Text.StartsWith("Backup GPT found", StringComparison.Ordinal) && (long)c.Args[0] == disk.Length / 512 - 1);
    }

    /// <summary>
    /// The Clone screen's system migration: the chosen partitions are packed at the start of the
    /// target, recovery at its end, each moved boot sector told its new start, and the copy read
    /// back and checked.
    /// </summary>
    [Fact]
    public void A_partition_clone_packs_the_partitions_and_patches_moved_boot_sectors()
    {
        using var folder = new TempFolder();
        var bytes = TestDisks.SystemDisk();
        var source = new MemoryDisk(bytes);
        var layout = ClonePlanner.ReadLayout(source, source.Length)!;
        // Every partition is chosen; the target is larger, so recovery moves to its end.
        var chosen = layout.Partitions.ToList();
        var plan = ClonePlanner.PlanPartitions(layout, chosen, 40 << 20, recoveryAtEnd: true);
        Assert.Null(plan.Refusal);

        var targetPath = folder.File("clone.img");
        CloneResult result;
        using (var target = new ImageFileTarget(targetPath, plan.TargetLength, 512, vhd: false))
            result = new DiskCloner().Run(plan, source, _ => null, target, new CloneOptions { Verify = true }, null, CancellationToken.None);

        Assert.True(result.Completed, result.Failure);
        Assert.True(result.Verified);
        Assert.Equal(plan.PartitionBytes, result.BytesCopied);

        var clone = new MemoryDisk(File.ReadAllBytes(targetPath));
        var cloned = ClonePlanner.ReadLayout(clone, clone.Length)!;
        Assert.Equal(plan.Partitions.Select(p => p.TargetOffset), cloned.Partitions.Select(p => p.StartOffset));
        Assert.True(plan.Partitions.Single(p => p.Source.Role == PartitionRole.Recovery).Moves);
        foreach (var p in plan.Partitions)
        {
            var copy = clone.Read(p.TargetOffset, (int)p.Source.LengthBytes);
            Assert.Equal(bytes.AsSpan((int)p.Source.StartOffset + 512, (int)p.Source.LengthBytes - 1024).ToArray(), copy[512..^512]);
            Assert.Equal(p.TargetOffset / 512, BinaryPrimitives.ReadUInt32LittleEndian(copy.AsSpan(28)));
        }
        Assert.DoesNotContain(BootRecords.Inspect(clone, clone.Length).Checks, c => c.State == BootCheckState.Bad);
    }

    /// <summary>
    /// The Clone screen's "copy only used space": an NTFS partition, moved on the target, gets the
    /// clusters its allocation map marks in use and its backup boot sector, so the clone reads
    /// back its file while the free clusters stay zero; without the option it is copied whole.
    /// </summary>
    [Fact]
    public void A_used_space_clone_copies_only_the_clusters_NTFS_uses()
    {
        using var folder = new TempFolder();
        var volumePath = folder.File("ntfs.img");
        // Free space holds a marker that a copy of it would carry over.
        File.WriteAllBytes(volumePath, Enumerable.Repeat((byte)0xA5, 16 << 20).ToArray());
        VolumeReadingTests.Run("mkntfs", $"-q -F -f -L DATA \"{volumePath}\"");
        var content = TestDisks.Pattern(100_000, 3);
        File.WriteAllBytes(folder.File("file.bin"), content);
        VolumeReadingTests.Run("ntfscp", $"-f \"{volumePath}\" \"{folder.File("file.bin")}\" file.bin");
        var volume = File.ReadAllBytes(volumePath);
        var disk = new byte[24 << 20];
        volume.CopyTo(disk, 4096 * 512);
        TestDisks.Gpt(disk, (4096, 32768, TestDisks.BasicData, "Basic data partition"));
        File.WriteAllBytes(folder.File("source.img"), disk);

        using var source = ImageFileReader.Open(folder.File("source.img"))!;
        var layout = ClonePlanner.ReadLayout(source, source.Length)!;
        var plan = ClonePlanner.PlanPartitions(layout, layout.Partitions.ToList(), 24 << 20, recoveryAtEnd: false);
        var p = Assert.Single(plan.Partitions);
        Assert.True(p.Moves);
        var ntfs = NtfsVolume.TryOpen(new MemoryDisk(volume))!;
        var used = ntfs.UsedRanges()!;
        var free = Enumerable.Range(0, (int)ntfs.TotalClusters).Select(c => (long)c * ntfs.ClusterSize)
            .Where(at => !used.Any(r => at >= r.Offset && at < r.Offset + r.Length)).ToList();
        Assert.Contains(free, at => volume.AsSpan((int)at, ntfs.ClusterSize).IndexOfAnyExcept((byte)0xA5) < 0);

        foreach (var usedOnly in new[] { true, false })
        {
            var targetPath = folder.File($"clone-{usedOnly}.img");
            CloneResult result;
            using (var target = new ImageFileTarget(targetPath, plan.TargetLength, 512, vhd: false))
                result = new DiskCloner().Run(plan, source, _ => null, target,
                    new CloneOptions { UsedSpaceOnly = usedOnly, Verify = true }, null, CancellationToken.None);

            Assert.True(result.Completed, result.Failure);
            Assert.True(result.Verified);
            var copied = usedOnly ? used.Sum(r => r.Length) + 512 : p.Source.LengthBytes;
            Assert.Equal(copied, result.BytesCopied);
            Assert.Equal(copied, result.TotalBytes);
            var clone = File.ReadAllBytes(targetPath).AsSpan((int)p.TargetOffset, 16 << 20).ToArray();
            var reader = new SlicedSectorReader(new MemoryDisk(clone), 0, clone.Length, "clone");
            Assert.Equal("NTFS", VolumeProbe.Identify(reader).FileSystem);
            Assert.Equal(content, VolumeReadingTests.Content(reader,
                VolumeReadingTests.Single(VolumeReadingTests.Scan(reader, "NTFS"), "file.bin", exists: true)));
            // Both boot sectors name the partition's new start.
            Assert.Equal(p.TargetOffset / 512, BinaryPrimitives.ReadUInt32LittleEndian(clone.AsSpan(28)));
            Assert.Equal(p.TargetOffset / 512, BinaryPrimitives.ReadUInt32LittleEndian(clone.AsSpan(clone.Length - 512 + 28)));
            // Free clusters stay zeros after a used-space clone, and carry the marker after a whole one.
            foreach (var at in free)
                Assert.Equal(usedOnly ? new byte[ntfs.ClusterSize] : volume[(int)at..(int)(at + ntfs.ClusterSize)],
                    clone[(int)at..(int)(at + ntfs.ClusterSize)]);
        }
    }

    /// <summary>
    /// A sector that will not read stops an exact copy that must skip nothing, and is written as
    /// zeros and counted by one that may.
    /// </summary>
    [Fact]
    public void An_unreadable_sector_stops_the_copy_or_is_counted_as_the_options_say()
    {
        using var folder = new TempFolder();
        var source = new MemoryDisk(TestDisks.Pattern(2 << 20), 3000);

        using (var target = new ImageFileTarget(folder.File("stop.img"), source.Length, 512, false))
        {
            target.Prepare();
            var stopped = new ExactCopier().Copy(source, source.Length, target,
                new ExactCopyOptions { OnUnreadable = UnreadableSectorPolicy.Stop, Retries = 1 }, null, CancellationToken.None);
            Assert.False(stopped.Completed);
            Assert.Equal(3000, stopped.FailedAtSector);
        }

        using (var target = new ImageFileTarget(folder.File("zero.img"), source.Length, 512, false))
        {
            target.Prepare();
            var copied = new ExactCopier().Copy(source, source.Length, target,
                new ExactCopyOptions { OnUnreadable = UnreadableSectorPolicy.ZeroFill }, null, CancellationToken.None);
            Assert.True(copied.Completed);
            Assert.False(copied.IsExact);
            Assert.Equal(1, copied.UnreadableSectors);
            Assert.Equal(new[] { (3000L * 512, 512L) }, copied.Unreadable);
        }
        Assert.Equal(source.AsImaged(), File.ReadAllBytes(folder.File("zero.img")));
    }

    /// <summary>
    /// An exact image split into more than 999 pieces, saved under the name the Clone screen gives
    /// it: the result names the first piece as written, four digits wide, and it reads back whole.
    /// </summary>
    [Fact]
    public void An_exact_image_split_into_a_thousand_pieces_names_and_verifies_its_first_piece()
    {
        using var folder = new TempFolder();
        var source = new MemoryDisk(Enumerable.Range(0, 1000 * 512).Select(i => (byte)(i / 512 + i)).ToArray());
        var layout = new ImageLayout { SegmentBytes = 512 };
        var imagePath = layout.PathFor(folder.Path, "disk");

        var imaged = ExactDiskJobs.DiskToImage(source, 0, "Disk 1", -1, imagePath, layout,
            ExactScope.Whole, new ExactCopyOptions { Verify = true }, null, CancellationToken.None);

        Assert.True(imaged.Completed, imaged.Failure);
        Assert.Equal(folder.File("disk.img.0001"), imaged.ImagePath);
        Assert.True(imaged.Verified);
    }

    /// <summary>A boot-records image stops where the first partition starts, and says so.</summary>
    [Fact]
    public void A_boot_records_image_holds_the_disk_up_to_its_first_partition()
    {
        using var folder = new TempFolder();
        var source = new MemoryDisk(TestDisks.SystemDisk());
        var path = folder.File("boot.img");

        var result = ExactDiskJobs.DiskToImage(source, 0, "Disk 1", -1, path, ImageLayout.Default,
            ExactScope.BootRecords, new ExactCopyOptions(), null, CancellationToken.None);

        Assert.True(result.Completed, result.Failure);
        Assert.True(result.BootRecordsOnly);
        Assert.Equal(source.Bytes.AsSpan(0, 1 << 20).ToArray(), File.ReadAllBytes(path));
        var image = new MemoryDisk(File.ReadAllBytes(path));
        Assert.Equal(ImageShape.BootRecordsOnly, BootRecords.ShapeOf(ClonePlanner.ReadLayout(image, image.Length), image.Length));
        Assert.Equal(ImageShape.Truncated, BootRecords.ShapeOf(ClonePlanner.ReadLayout(source, source.Length), 8 << 20));
    }
}
