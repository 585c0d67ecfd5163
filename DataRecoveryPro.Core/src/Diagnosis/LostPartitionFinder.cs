using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// Finds vanished partitions – ones that were deleted or overwritten, so they are no longer in the partition table – by scanning the disk for
/// file-system boot signatures themselves.
/// </summary>
public sealed class LostPartitionFinder
{
    private const long MiB = 1L << 20;

    /// <summary>
    /// Searches the disk for file systems. <paramref name="onFound"/> is called for each finding while the scan is still running, so a long scan
    /// shows the partitions it finds instead of an empty list until the end.
    /// </summary>
    public IReadOnlyList<FoundPartition> Search(
        ISectorReader disk, long diskLength, PartitionSearchDepth depth,
        IReadOnlyList<PartitionEntry> knownPartitions,
        IProgress<PartitionSearchProgress>? progress, CancellationToken cancellation,
        Action<FoundPartition>? onFound = null)
    {
        ArgumentNullException.ThrowIfNull(disk);
        // A reader that reports no sector size is treated as having 512-byte sectors.
        var sector = disk.SectorSize is > 0 ? disk.SectorSize : 512;
        // When the caller passes no length, the size the reader reports is used instead.
        var length = diskLength > 0 ? diskLength : disk.Length;
        if (length <= 0)
            return [];

        // Phase 0 — the fast hunt. It takes the first 10% of the reported progress.
        var recovered = FastPartitionHunt.Run(disk, length, knownPartitions,
            onFound, progress is null ? null : new InlineProgress<PartitionSearchProgress>(p => progress.Report(p with { Fraction = p.Fraction * 0.1 })),
            cancellation, 40000).ToList();
        
        // Snapshot of what phase 0 found; the sector scan below skips these regions.
        var found = recovered.ToList();
        
        // Everything below this offset is already covered by a file system found in this scan.
        var coveredUpTo = 0L;
        // Two grids are scanned together: a 1-MB grid and, in a thorough search, a 63-sector grid for partitions
        // that do not start on a 1-MB boundary.
        var nextInspectAt = 0L;
        // A normal search sets this grid's step to long.MaxValue, so it is used only at offset 0
        // and after that only the 1-MB grid runs.
        var speedInterval = depth == PartitionSearchDepth.Thorough ? 63L * sector : long.MaxValue;
        var nextSpeedAt = 0L;
        var lastProgressAt = 0L;
        
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            
            // Take the lower offset of the two grids; where both agree, both advance.
            var offset = Math.Min(nextInspectAt, nextSpeedAt);
            if (offset >= length)
                break;
            // Both grids can land on the same offset, for example 0 or a common multiple; each
            // matching grid advances, so that offset is inspected once.
            if (offset == nextInspectAt)
                nextInspectAt += MiB;
            if (offset == nextSpeedAt)
                nextSpeedAt += speedInterval;
            
            // Inside a file system found earlier in this scan: nothing to inspect here.
            if (offset < coveredUpTo)
                continue;
            
            var known = found.FirstOrDefault(f => offset >= f.StartOffset && offset < f.StartOffset + f.LengthBytes);
            if (known is not null)
            {
                // Skip to the end of the region phase 0 already found. The minimum of one sector
                // keeps a zero-length find from stalling the loop.
                coveredUpTo = known.StartOffset + Math.Max(known.LengthBytes, sector);
                continue;
            }
            
            // Report progress at most once every 256 MB.
            if (offset >= lastProgressAt)
            {
                // Scan progress takes up the range 0.1 to 1.0. Example: offset 50 GB on a 100 GB
                // disk reports 0.1 + 0.9 * 0.5 = 0.55.
                progress?.Report(new PartitionSearchProgress(.1 + .9 * offset / length, offset, recovered.Count));
                lastProgressAt = offset + 256L * MiB;
            }
            
            byte[] boot;
            try
            {
                boot = disk.Read(offset, sector);
            }
            catch (IOException)
            {
                // An unreadable sector is skipped, not a reason to abort the scan of the rest of the disk.
                continue;
            }

            // Candidates need at least 512 bytes, because the boot signature sits at bytes 510 and
            // 511; a shorter read falls through with no find.
            if (boot.Length >= 512 && Inspect(disk, boot, offset, length, sector) is { } found1)
            {
                // A find counts as listed in the partition table when a known entry starts within
                // one sector of it, so small rounding differences in the table still match.
                var fromTable = knownPartitions.Any(p => Math.Abs(p.StartOffset - offset) < sector);
                recovered.Add(found1 with { InPartitionTable = fromTable });
                onFound?.Invoke(recovered[recovered.Count - 1]);
                // Jumps past the whole volume so the grids skip its contents; at least one sector,
                // so a zero length still moves forward.
                coveredUpTo = offset + Math.Max(found1.LengthBytes, sector);
            }
        }
        
        progress?.Report(new PartitionSearchProgress(1d, length, recovered.Count));
        AuditLog.Info("partitions", $"Lost-partition search ({depth}) over {disk.DevicePath}: {recovered.Count} file system(s) found, " +
                                    $"{recovered.Count(f => !f.InPartitionTable)} not in the partition table.");
        return recovered.OrderBy(f => f.StartOffset).ToList();
    }

    /// <summary>
    /// Inspect one candidate sector. Besides the 0x55AA boot signature, the header's geometry must be consistent and
    /// the volume must fit on the disk, so random data ending in 0x55AA is not taken for a file system.
    /// </summary>
    internal static FoundPartition? Inspect(ISectorReader disk, byte[] boot, long offset, long diskLength, int sectorSize)
    {
        if (boot[510] != 0x55 || boot[511] != 0xAA)
            return null; // no boot signature
            
        var identifier = Encoding.ASCII.GetString(boot, 3, 8);
        var bytesPerObject = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
        
        if (identifier == "NTFS    ")
        {
            // Bytes per sector must be a power of two from 512 to 4096, and sectors per cluster non-zero.
            if (!IsPowerOfTwo(bytesPerObject, 512, 4096)) return null;
            if (boot[13] is 0) return null;
            
            // Total sector count of the volume.
            var capacity = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(40));
            if (capacity <= 0)
                return null;
            
            // Division instead of multiplying capacity by the sector size, so a huge sector count
            // read from random bytes cannot overflow.
            if (capacity > (diskLength - offset) / bytesPerObject) // won't fit inside the disk
                return null;
            
            // Example: 1,000 sectors of 512 bytes give (1000 + 1) * 512 = 512,512 bytes, including
            // the backup sector.
            var length = (capacity + 1) * bytesPerObject; // the backup boot sector follows the last volume sector
            // One sector of slack lets the backup sector sit exactly at the end of the disk.
            if (offset + length > diskLength + bytesPerObject)
                return null;
            
            // Check for the backup boot sector at the end of the volume.
            var mirror = false;
            try
            {
                // The backup boot sector sits at volume sector capacity, directly after the last
                // data sector.
                var other = disk.Read(offset + capacity * bytesPerObject, 512);
                mirror = other.Length >= 512 && Encoding.ASCII.GetString(other, 3, 8) == "NTFS    ";
            }
            catch (IOException)
            {
                // Backup unreadable: reported as missing.
            }
            
            return new FoundPartition(offset, length, "NTFS", null, bytesPerObject, false, mirror);
        }
        
        if (identifier == "EXFAT   ")
        {
            // Bytes per sector as a power of two, 2^9 to 2^12.
            var perSector = boot[108];
            if (perSector is < 9 or > 12)
                return null;
            
            // Volume length in sectors; it must fit on the disk.
            var sectors = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(72));
            // The shift keeps the fit check in sectors and free of overflow; the +1 matches the
            // one-sector slack allowed below.
            if (sectors <= 0 || sectors > (diskLength - offset >> perSector) + 1)
                return null;
            
            var length = sectors << perSector;
            // Example: 2^12-byte sectors allow the volume to run up to 4,096 bytes past the
            // reported disk length.
            if (offset + length > diskLength + (1L << perSector))
                return null;
            return new FoundPartition(offset, length, "exFAT", null, 1 << perSector, false, false);
        }
        
        // FAT: bytes per sector 512–4096, sectors per cluster a power of two, 1–4 FATs, a non-zero reserved area
        // and a non-zero volume length.
        if (!IsPowerOfTwo(bytesPerObject, 512, 4096))
            return null;
        
        var bytesPerCluster = boot[13];
        // Sectors per cluster must be a non-zero power of two.
        if (bytesPerCluster is 0 || (bytesPerCluster & (bytesPerCluster - 1)) != 0)
            return null;
        
        var reserved = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(14));
        var allocation = boot[16];
        if (reserved == 0 || allocation is > 4 or 0)
            return null;
        
        var shortLength = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(19));
        var longLength = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(32));
        // A 16-bit count of zero means the volume is too large for it, and the 32-bit count at
        // offset 32 applies instead.
        var sectors1 = shortLength is not 0 ? (long)shortLength : longLength;
        if (sectors1 <= 0)
            return null;
        
        string kind;
        string? name;
        // The FAT32 type label sits at 82; FAT12/16 keep theirs at 54, and their volume label at
        // 43 instead of 71.
        if (Encoding.ASCII.GetString(boot, 82, 8) == "FAT32   ")
        {
            kind = "FAT32";
            name = Clean(Encoding.ASCII.GetString(boot, 71, 11));
        }
        else
        {
            var type = Encoding.ASCII.GetString(boot, 54, 5);
            if (type is not ("FAT12" or "FAT16"))
                return null;
            
            kind = Encoding.ASCII.GetString(boot, 54, 5);
            name = Clean(Encoding.ASCII.GetString(boot, 43, 11));
        }
        
        // Example: 2,000,000 sectors of 512 bytes give 1,024,000,000 bytes.
        var length2 = sectors1 * bytesPerObject;
        if (offset + length2 > diskLength + bytesPerObject)
            return null;
        
        return new FoundPartition(offset, length2, kind, name, bytesPerObject, false, false);
    }

    private static bool IsPowerOfTwo(int value, int min, int max)
        => value >= min && value <= max && (value & (value - 1)) == 0;

    private static string? Clean(string raw)
    {
        var trimmed = raw.Trim('\0', ' ');
        // A blank label or "NO NAME" comes out as null, meaning the volume has no name.
        return trimmed.Length == 0 || trimmed == "NO NAME" ? null : trimmed;
    }
}
