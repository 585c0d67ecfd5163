using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.FileSystems;

/*
 * Rebuilding an NTFS boot sector from a surviving `$MFT` record, once the original
 * is gone and the volume will not mount although its records are intact.
 *
 * The record found on the disk gives the record size and, through its update
 * sequence, the sector size. The unnamed data attributes of the first records give
 * the cluster size, and the data runs of `$MFT` and `$MFTMirr` give the clusters
 * they start at. From those the volume's start is worked back, either from `$MFT`
 * or, if this record was the mirror's copy, from `$MFTMirr`.
 *
 * A candidate start is believed only when `$MFT` record zero sits where it should,
 * and then either the mirror holds a copy of it or the volume bitmap marks cluster 0
 * and the first clusters of `$MFT` in use. The backup boot sector at the end of the
 * volume is taken whole when it can be found; otherwise a new one is packed from
 * the numbers found.
 */

internal sealed record RebuiltNtfsBoot(
    long Start,
    long Length,
    byte[] Boot,
    bool FromBackup,
    int ClusterSize,
    IReadOnlyList<string> Checks);

internal static class NtfsBootRebuild
{
    // The first records of `$MFT` that are read: `$MFT`, `$MFTMirr` and, at
    // number six, `$Bitmap` among them.
    private const int RecordsRead = 8;

    // The largest cluster size accepted.
    private const long MaxClusterSize = 2 * 1024 * 1024;

    /// <summary>
    /// Whether a block could be `$MFT` record zero: a `FILE` record whose update
    /// sequence is where records have it, flagged in use, a base record, and
    /// numbered zero. The check is cheap on purpose, since it may run over every
    /// 512-byte step of a disk.
    /// </summary>
    internal static bool LooksLikeMftZero(ReadOnlySpan<byte> w)
    {
        return w.Length >= 48
            && BinaryPrimitives.ReadUInt32LittleEndian(w) == ('F' | ('I' << 8) | ('L' << 16) | ('E' << 24))
            && BinaryPrimitives.ReadUInt16LittleEndian(w[4..]) == 48
            && (BinaryPrimitives.ReadUInt16LittleEndian(w[22..]) & 1) != 0
            && BinaryPrimitives.ReadUInt64LittleEndian(w[32..]) == 0
            && BinaryPrimitives.ReadUInt32LittleEndian(w[44..]) == 0;
    }

    /// <summary>
    /// Rebuilds the boot sector from the `$MFT` record this pass found on the
    /// disk. Returns nothing if the record does not amount to an NTFS volume.
    /// </summary>
    public static RebuiltNtfsBoot? FromMftRecord(ISectorReader disk, long offset)
    {
        ArgumentNullException.ThrowIfNull(disk);
        if (offset < 0)
        {
            return null;
        }

        var first = disk.Read(offset, 512);
        if (first.Length < 512 || !LooksLikeMftZero(first))
        {
            return null;
        }

        var recordSize = BinaryPrimitives.ReadInt32LittleEndian(first.AsSpan(28));
        var sectorSize = BinaryPrimitives.ReadUInt16LittleEndian(first.AsSpan(6));

        // The update sequence has one entry for each sector of the record plus one,
        // so the bytes per sector follow from the record size.
        if (recordSize is < 512 or > 65536 || (recordSize & (recordSize - 1)) != 0 || sectorSize < 2)
        {
            return null;
        }
        var q = recordSize / (sectorSize - 1);
        if (q is not (512 or 1024 or 2048 or 4096))
        {
            return null;
        }
        // Rejects a count that does not divide the record size evenly, since that cannot describe
        // a real sector size.
        if (q * (sectorSize - 1) != recordSize)
        {
            return null;
        }

        // The eight records sit back to back from the record found. A short read leaves the later
        // ones null instead of failing.
        var table = disk.Read(offset, RecordsRead * recordSize);
        var records = new NtfsFileRecord[RecordsRead];
        for (var i = 0; i < RecordsRead; i++)
        {
            records[i] = RecordAt(table, i, recordSize, q);
        }

        // Everything below needs `$MFT` to have been read as itself, which is what
        // fixes where `$MFT` starts.
        var mftRecord = records[0];
        if (mftRecord is null || NameOf(mftRecord) != "$MFT" || DataOf(mftRecord) is not { } mftData)
        {
            return null;
        }

        // Any record can give the cluster size. Records without a usable data attribute give zero
        // and are skipped, but two that give different sizes end the attempt.
        long clusterSize = 0;
        for (var i = 0; i < RecordsRead; i++)
        {
            var candidate = records[i];
            if (candidate is null || DataOf(candidate) is not { } data)
            {
                continue;
            }
            var size = ClusterSizeOf(data);
            if (size == 0)
            {
                continue;
            }
            // Two records that disagree about the cluster size cancel each other.
            if (clusterSize != 0 && size != clusterSize)
            {
                return null;
            }
            clusterSize = size;
        }
        // A cluster can never be smaller than a sector. This also rejects the case where no record
        // gave a size.
        if (clusterSize < q)
        {
            return null;
        }

        var mftCluster = mftData.Runs[0].Lcn;
        long mirrorCluster = 0;
        NtfsFileRecord? mirrorRecord = records[1];
        if (mirrorRecord is not null && NameOf(mirrorRecord) == "$MFTMirr" && DataOf(mirrorRecord) is { } mirrorData)
        {
            mirrorCluster = mirrorData.Runs[0].Lcn;
        }

        // Everything else is offsets from where `$MFT` was found, over every
        // place the front of the volume can have been: this record may itself
        // have been read out of the mirror, with `$MFT` somewhere else.
        var starts = new List<long> { offset - (mftCluster * clusterSize), };
        // The mirror adds a second guess only when it names a cluster of its own. If it matched,
        // the guess would be the same start.
        if (mirrorCluster > 0 && mirrorCluster != mftCluster)
        {
            starts.Add(offset - (mirrorCluster * clusterSize));
        }

        foreach (var start in starts)
        {
            // A volume start has to sit on a 512-byte boundary inside the disk.
            if (start < 0 || start % 512 != 0)
            {
                continue;
            }
            var checks = new List<string>();

            // Record zero must be at the `$MFT` cluster for this start, and must name that same
            // cluster. Otherwise the start is dropped before any weaker check.
            if (!IsMftZero(disk, start + (mftCluster * clusterSize), recordSize, q, mftCluster))
            {
                continue;
            }

            // `$MFTMirr` holds a copy of `$MFT`'s first records, so its first
            // record is checked against the same signature.
            if (mirrorCluster > 0 && IsMftZero(disk, start + (mirrorCluster * clusterSize), recordSize, q, mftCluster))
            {
                checks.Add("$MFTMirr");
            }

            var bitmapBits = 0L;
            var record6 = records[6];
            // The bitmap is only read when this start puts `$MFT` at the record that was found,
            // because the record numbers refer to that copy.
            if (start + (mftCluster * clusterSize) == offset
                && record6 is not null && NameOf(record6) == "$Bitmap"
                && DataOf(record6) is { } bitmapData)
            {
                bitmapBits = bitmapData.RealSize * 8;
                var clusters = mftData.LastVcn + 1;
                // Only the first 64 clusters of `$MFT` are checked, which keeps the read small on
                // a large table.
                if (bitmapBits > mftCluster && MarksInUse(disk, start + (bitmapData.Runs[0].Lcn * clusterSize), mftCluster, Math.Min(clusters, 64)))
                {
                    checks.Add("$Bitmap");
                }
            }

            if (checks.Count == 0)
            {
                continue;
            }

            // A disk of unknown length gives long.MaxValue, which later stops a fresh boot sector
            // from being built without a bitmap.
            var available = disk.Length > 0 ? disk.Length - start : long.MaxValue;

            // The backup copy in full when it is there; otherwise a new boot
            // sector, with the volume as long as the bitmap says, or reaching to
            // the end of the disk when there is no bitmap.
            var fromBackup = BackupBoot(disk, start, clusterSize, bitmapBits, mftCluster, available);
            if (fromBackup is { } backup)
            {
                return new RebuiltNtfsBoot(start, backup.Length, backup.Boot, true, (int)clusterSize, checks);
            }

            var length = bitmapBits > 0
                ? Math.Min(bitmapBits * clusterSize, available)
                : available;
            // The volume must at least reach past the first cluster of `$MFT`.
            if (length == long.MaxValue || length <= (mftCluster + 1) * clusterSize)
            {
                continue;
            }

            // The total sector count is one less than the sectors the volume holds. The last
            // sector holds the backup boot sector.
            var boot = MakeBoot(q, (int)clusterSize, recordSize, length / q - 1, mftCluster, mirrorCluster > 0 ? mirrorCluster : mftCluster);
            return new RebuiltNtfsBoot(start, length, boot, false, (int)clusterSize, checks);
        }

        return null;
    }

    private static NtfsFileRecord? RecordAt(byte[] table, int number, int recordSize, int bytesPerSector)
    {
        // Records are numbered from the start of the table. A number whose record would run past
        // the bytes read gives null.
        var at = number * recordSize;
        if (at + recordSize > table.Length)
        {
            return null;
        }
        var sector = table.AsSpan(at, recordSize).ToArray();
        // The record must carry its own number, so a copy from elsewhere in `$MFT` cannot be used
        // in its place.
        if (BinaryPrimitives.ReadUInt32LittleEndian(sector) != 'F' + ('I' << 8) + ('L' << 16) + ('E' << 24)
            || BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(44)) != (uint)number)
        {
            return null;
        }
        return NtfsRecord.Parse(sector, (uint)number, bytesPerSector);
    }

    internal static string? NameOf(NtfsFileRecord record)
        => record.Attributes
            .Where(a => a.Type == NtfsAttributeType.FileName && a.IsResident)
            .Select(a => NtfsRecord.ParseFileName(a.Value)?.Name)
            .FirstOrDefault(n => n is not null);

    internal static NtfsAttribute? DataOf(NtfsFileRecord record)
        => record.Attributes.FirstOrDefault(a =>
            a.Type == NtfsAttributeType.Data && a.Name.Length == 0 && !a.IsResident
            && a.StartingVcn == 0 && a.Runs.Count > 0 && !a.Runs[0].IsSparse && a.Runs[0].Lcn > 0);

    /// <summary>
    /// The cluster size a data attribute implies: what it has allocated divided by
    /// the number of clusters it spans. Anything that cannot be that — runs that do
    /// not cover the whole attribute, a division that does not come out even, a size
    /// outside 512 bytes to 2 MiB or not a power of two — gives zero.
    /// </summary>
    internal static long ClusterSizeOf(NtfsAttribute data)
    {
        var clusters = data.LastVcn + 1;
        if (clusters <= 0 || data.AllocatedSize <= 0
            || data.Runs.Sum(r => r.Length) != clusters
            || data.AllocatedSize % clusters != 0)
        {
            return 0;
        }
        var size = data.AllocatedSize / clusters;
        if (size < 512 || size > MaxClusterSize || (size & (size - 1)) != 0)
        {
            return 0;
        }
        return size;
    }

    // The signature check, over one whole record.
    private static bool IsMftZero(ISectorReader disk, long at, int recordSize, int bytesPerSector, long mftCluster)
    {
        var sector = disk.Read(at, recordSize);
        if (sector.Length < recordSize || !LooksLikeMftZero(sector))
        {
            return false;
        }
        var record = NtfsRecord.Parse(sector, 0, bytesPerSector);
        return record is not null && NameOf(record) == "$MFT"
            && DataOf(record) is { } data && data.Runs[0].Lcn == mftCluster;
    }

    // The volume bitmap has to mark cluster 0 in use, and every cluster from the
    // one `$MFT` starts at over the given count.
    private static bool MarksInUse(ISectorReader disk, long bitmapAt, long mftCluster, long count)
    {
        var sector = disk.Read(bitmapAt, 512);
        if (sector.Length == 0 || (sector[0] & 1) == 0)
        {
            return false;
        }
        // The bitmap holds one bit per cluster with the low bit first, so only the bytes covering
        // the tested clusters are read.
        var lo = mftCluster / 8;
        var hi = (mftCluster + count - 1) / 8;
        var bits = disk.Read(bitmapAt + lo, (int)(hi - lo + 1));
        if (bits.Length < hi - lo + 1)
        {
            return false;
        }
        for (var cluster = mftCluster; cluster < mftCluster + count; cluster++)
        {
            if ((bits[(cluster / 8) - lo] & (1 << (int)(cluster % 8))) == 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The backup boot sector, searched for near the end of the volume the bitmap
    /// describes. A sector counts only if it carries the `OEM ID` and the boot
    /// signature, names the same `$MFT` cluster, and sits exactly where its own
    /// total sector count puts the end of the volume.
    /// </summary>
    private static (byte[] Boot, long Length)? BackupBoot(ISectorReader disk, long start, long clusterSize, long bitmapBits, long mftCluster, long available)
    {
        if (bitmapBits <= 0)
        {
            return null;
        }
        // The search starts 72 clusters before the last cluster the bitmap covers and runs one
        // cluster past it. The reads go in 1 MiB windows.
        var fromByte = Math.Max(0, bitmapBits - 72) * clusterSize;
        var to = Math.Min(available, (bitmapBits + 1) * clusterSize);
        const int window = 1024 * 1024;

        for (var p = fromByte; p < to; p += window)
        {
            var buf = disk.Read(start + p, (int)Math.Min(window, to - p));
            for (var q = 0; q + 512 <= buf.Length; q += 512)
            {
                if (Encoding.ASCII.GetString(buf, q + 3, 8) != "NTFS    " || buf[q + 510] != 0x55 || buf[q + 511] != 0xAA)
                {
                    continue;
                }
                if (BinaryPrimitives.ReadInt64LittleEndian(buf.AsSpan(q + 48)) != mftCluster)
                {
                    continue;
                }
                var size = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(q + 11));
                var total = BinaryPrimitives.ReadInt64LittleEndian(buf.AsSpan(q + 40));
                // The sector's own count must place it exactly at its offset from the volume
                // start. The length returned then includes that sector.
                if (size <= 0 || p + q != total * size)
                {
                    continue;
                }
                return (buf[q..(q + 512)], p + q + size);
            }
        }
        return null;
    }

    /// <summary>
    /// A boot sector: the jump, the `OEM ID`, the handful of geometry numbers a
    /// mount reads, and nothing else. The sectors-per-cluster and the record-size
    /// fields are counts when they can be, and else a negative power of two of
    /// their bytes.
    /// </summary>
    internal static byte[] MakeBoot(int bytesPerSector, int clusterSize, int recordSize, long totalSectors, long mftCluster, long mirrorCluster)
    {
        var boot = new byte[512];
        boot[0] = 0xEB; boot[1] = 0x52; boot[2] = 0x90;
        Encoding.ASCII.GetBytes("NTFS    ").CopyTo(boot, 3);
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(11), (ushort)bytesPerSector);
        boot[13] = SizeByte(clusterSize / bytesPerSector, 1);
        // 0xF8 is the media descriptor for a fixed disk.
        boot[21] = 0xF8;
        BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(40), totalSectors);
        BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(48), mftCluster);
        BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(56), mirrorCluster);
        boot[64] = SizeByte(recordSize, clusterSize);
        // Offset 68 gives the size of an index buffer, 4096 bytes, in the same coding as the
        // record size.
        boot[68] = SizeByte(4096, clusterSize);
        boot[510] = 0x55;
        boot[511] = 0xAA;
        return boot;
    }

    private static byte SizeByte(int bytesOrCount, int unit)
    {
        // A count from 1 to 128 is stored as is. Anything else is stored as a negative exponent:
        // for example, a 1024-byte record with 4096-byte clusters gives 256 - 10 = 0xF6.
        if (bytesOrCount % unit == 0 && bytesOrCount / unit is >= 1 and <= 128)
        {
            return (byte)(bytesOrCount / unit);
        }
        return (byte)(256 - System.Numerics.BitOperations.Log2((uint)bytesOrCount));
    }
}
