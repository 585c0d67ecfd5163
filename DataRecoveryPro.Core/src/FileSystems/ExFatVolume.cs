/*
 * Lists the files recorded in an exFAT volume's directory tree, grading each deleted file by how
 * much of its data is still unclaimed. TryOpen validates the boot sector and builds the volume.
 * Enumerate then loads the FAT and the root directory, reads the allocation bitmap out of the
 * root, and walks the directories breadth-first through a queue. ParseDirectory turns each file
 * entry set into a RecoverableFile: live files go through LiveFile, and deleted files go through
 * Assess, which uses IsAllocated and ChainIsFree. The FAT array is passed between calls, but the
 * bitmap and the include-existing flag are instance fields that Enumerate resets on each run, so
 * one instance should not run two enumerations at once.
 */
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// exFAT: the file system on most cards the camera files came off. Nothing in the boot sector gives
/// you the file list, but the directory region (which lives in the cluster heap and chains through
/// the FAT like everything else in it) still has the allocation bitmap, the up-case table and every
/// deleted file's name, size, timestamps and first cluster.
/// </summary>
public sealed class ExFatVolume
{
    /// <summary>
    /// Upper bound on the bytes held for one directory, applied both to contiguous reads and to
    /// chain reads.
    /// </summary>
    private const int MaxDirectoryBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Largest bitmap accepted; an entry claiming more than this is treated as damaged.
    /// </summary>
    private const long MaxBitmapBytes = 256 * 1024 * 1024;

    /// <summary>
    /// All volume offsets, including cluster offsets, are byte positions from the reader's start,
    /// which TryOpen reads as the boot sector.
    /// </summary>
    private readonly ISectorReader _reader;

    public int BytesPerSector { get; private init; }
    public int SectorsPerCluster { get; private init; }
    public int ClusterSize => BytesPerSector * SectorsPerCluster;
    public long ClusterHeapOffsetSector { get; private init; }
    public long FatOffsetSector { get; private init; }
    public long FatLengthSectors { get; private init; }
    public uint ClusterCount { get; private init; }
    public uint RootDirectoryCluster { get; private init; }
    public long PartitionOffsetSector { get; private init; }

    private ExFatVolume(ISectorReader reader) => _reader = reader;

    public static ExFatVolume? TryOpen(ISectorReader reader)
    {
        // A read shorter than 512 bytes or a missing "EXFAT   " signature at byte 3 means the
        // device is not opened as exFAT.
        var boot = reader.Read(0, 512);
        if (boot.Length < 512 || System.Text.Encoding.ASCII.GetString(boot, 3, 8) != "EXFAT   ")
            return null;

        long partitionOffset = BitConverter.ToInt64(boot, 64);
        long volumeLength = BitConverter.ToInt64(boot, 72);
        // The FAT, its length and the heap offset are 32-bit sector counts, widened to long so
        // later multiplication by the sector size cannot overflow.
        long fatOffset = BitConverter.ToUInt32(boot, 80);
        long fatLength = BitConverter.ToUInt32(boot, 84);
        long clusterHeapOffset = BitConverter.ToUInt32(boot, 88);
        uint clusterCount = BitConverter.ToUInt32(boot, 92);
        uint rootCluster = BitConverter.ToUInt32(boot, 96);

        // Both sizes are stored as powers of two; shifts 9 to 12 give 512 to 4096 byte sectors.
        int bytesPerSectorShift = boot[108];
        int sectorsPerClusterShift = boot[109];
        if (bytesPerSectorShift is < 9 or > 12 || sectorsPerClusterShift > 25)
            return null;
        // Heap offset and the FAT can never reasonably exceed 2^59 bytes; treat absurd numbers as a
        // damaged boot sector rather than overflowing.
        if (bytesPerSectorShift + sectorsPerClusterShift > 25)
            return null;

        // For example, shifts 9 and 6 give 512-byte sectors, 64 sectors per cluster and 32 KiB
        // clusters.
        int bytesPerSector = 1 << bytesPerSectorShift;
        int sectorsPerCluster = 1 << sectorsPerClusterShift;
        // Cluster numbers 0 and 1 are not data clusters, so a root below 2 cannot be valid.
        if (volumeLength <= 0 || clusterCount == 0 || rootCluster < 2)
            return null;

        var vol = new ExFatVolume(reader)
        {
            BytesPerSector = bytesPerSector,
            SectorsPerCluster = sectorsPerCluster,
            FatOffsetSector = fatOffset,
            FatLengthSectors = fatLength,
            ClusterHeapOffsetSector = clusterHeapOffset,
            ClusterCount = clusterCount,
            RootDirectoryCluster = rootCluster,
            PartitionOffsetSector = partitionOffset,
        };
        AuditLog.Info("scan",
            $"exFAT volume on {reader.DevicePath}: {bytesPerSector} B/sector, {sectorsPerCluster} sectors/cluster ({vol.ClusterSize:N0} B clusters), {clusterCount:N0} clusters, root at cluster {rootCluster}.");
        return vol;
    }

    /// <summary>
    /// Heap clusters are numbered from 2. With a heap at sector 2048, 64 sectors per cluster and
    /// 512-byte sectors, cluster 5 sits at (2048 + 3 * 64) * 512 = 1,146,880 bytes.
    /// </summary>
    public long OffsetOfCluster(uint cluster) =>
        (ClusterHeapOffsetSector + (cluster - 2) * SectorsPerCluster) * BytesPerSector;

    public IEnumerable<RecoverableFile> EnumerateDeleted(Func<int> nextId, Action<long, byte[]> onProgress,
        CancellationToken cancellation) => Enumerate(nextId, onProgress, cancellation, includeExisting: false);

    /// <summary>
    /// Walks the directory tree. Live files are returned too (marked <see cref="RecoverableFile.Exists"/>)
    /// when <paramref name="includeExisting"/> is set, so the same scan can rescue a corrupted card as
    /// well as an deleted one.
    /// </summary>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]> onProgress,
        CancellationToken cancellation, bool includeExisting)
    {
        // The iterator body runs lazily, so these fields are set only when enumeration begins and
        // stay set until the next run.
        _includeExisting = includeExisting;
        var fat = ReadFat();
        // Guards against directory loops: a cluster already read as a directory is never read
        // again.
        var visited = new HashSet<uint>();
        var pending = new Queue<(uint Cluster, string Path, bool Contiguous, long Length)>();

        // The root has no length of its own, so its FAT chain is followed for up to 4096 clusters;
        // with an empty FAT this read returns nothing.
        byte[] rootDir = ReadChain(RootDirectoryCluster, fat, 4096);
        visited.Add(RootDirectoryCluster);
        // Must run before any directory is parsed, because Assess and ChainIsFree read _bitmap.
        _bitmap = ReadAllocationBitmap(rootDir, fat);
        // The progress callback receives the directory's byte offset and at most its first 16
        // bytes.
        if (rootDir.Length > 0)
            onProgress(OffsetOfCluster(RootDirectoryCluster), rootDir.Length >= 16 ? rootDir[..16] : rootDir);

        foreach (var file in ParseDirectory(rootDir, "", fat, nextId, pending))
            yield return file;

        while (pending.Count > 0)
        {
            // Cancellation is checked only between directories, so a large directory is always
            // parsed in full.
            cancellation.ThrowIfCancellationRequested();
            var (cluster, path, contiguous, length) = pending.Dequeue();
            if (cluster < 2 || !visited.Add(cluster)) continue;

            // A deleted or NoFatChain directory is read as one run from its first cluster; any
            // other directory follows its FAT chain.
            byte[] dir = contiguous ? ReadContiguousDirectory(cluster, length) : ReadChain(cluster, fat, 4096);
            if (dir.Length == 0) continue;
            onProgress(OffsetOfCluster(cluster), dir.Length >= 16 ? dir[..16] : dir);

            foreach (var file in ParseDirectory(dir, path, fat, nextId, pending))
                yield return file;
        }
    }

    private byte[] ReadContiguousDirectory(uint cluster, long length)
    {
        // An unknown length falls back to 32 clusters, and the result is capped at
        // MaxDirectoryBytes, so the int cast cannot overflow.
        long take = length > 0 ? length : (long)ClusterSize * 32;
        take = Math.Min(take, MaxDirectoryBytes);
        // A start cluster past the heap's last cluster yields nothing instead of reading outside
        // the volume.
        if (cluster >= ClusterCount + 2L) return [];
        return _reader.Read(OffsetOfCluster(cluster), (int)take);
    }

    /// <summary>Reads the volume's allocation bitmap, or returns an empty array if it can't be found.</summary>
    private byte[] ReadAllocationBitmap(byte[] root, uint[] fat)
    {
        // Walk the root only.
        for (int offset = 0; offset + 32 <= root.Length; offset += 32)
        {
            // Only the first matching entry in the root is used. Type 0x81 is an in-use bitmap
            // entry, and a set bit 0 in its flags marks the second bitmap.
            if (root[offset] != 0x81) continue;                 // allocation bitmap entry
            if ((root[offset + 1] & 0x01) != 0) continue;       // not the second bitmap

            uint firstCluster = BitConverter.ToUInt32(root, offset + 20);
            long dataLength = BitConverter.ToInt64(root, offset + 24);
            // One bit per cluster, rounded up: 1,000,003 clusters need 125,001 bytes.
            long expected = ((long)ClusterCount + 7) / 8;

            if (firstCluster < 2 || firstCluster >= ClusterCount + 2 || dataLength < expected || dataLength > MaxBitmapBytes)
            {
                AuditLog.Warning("scan", "The exFAT allocation bitmap's entry is damaged; cluster reuse is judged from the FAT instead.");
                return [];
            }

            // The bitmap is normally contiguous, so if the FAT does not map enough bytes it is
            // read as a single run from its first cluster.
            var extents = FatVolume.ChainExtents(firstCluster, expected, fat, ClusterSize, OffsetOfCluster);
            if (extents.Sum(e => e.Length) < expected)
                extents = [new DataExtent(OffsetOfCluster(firstCluster), expected)]; // no-FAT-chain bitmap

            var data = new byte[expected];
            int got = 0;
            foreach (var extent in extents)
            {
                for (long done = 0; done < extent.Length && got < expected; )
                {
                    // Reads in pieces of at most 4 MiB; an empty read abandons the bitmap, and a
                    // short total returns an empty array.
                    int take = (int)Math.Min(Math.Min(extent.Length - done, expected - got), 4 * 1024 * 1024);
                    var buffer = _reader.Read(extent.Offset + done, take);
                    if (buffer.Length == 0) return [];
                    Array.Copy(buffer, 0, data, got, buffer.Length);
                    got += buffer.Length;
                    done += buffer.Length;
                }
            }
            return got == expected ? data : [];
        }
        AuditLog.Warning("scan", "No allocation bitmap was found in the exFAT root; cluster reuse is judged from the FAT instead.");
        return [];
    }

    /// <summary>
    /// Empty means IsAllocated falls back to the FAT and ChainIsFree refuses every chain.
    /// </summary>
    private byte[] _bitmap = [];

    private bool IsAllocated(uint cluster, uint[] fat)
    {
        if (_bitmap.Length > 0)
        {
            // Bit n of the bitmap is cluster n + 2, least significant bit first. Cluster 13 is bit
            // 11, which is byte 1, mask 1 << 3. Clusters outside the bitmap count as free.
            long bit = cluster - 2L;
            if (bit < 0 || bit / 8 >= _bitmap.Length) return false;
            return (_bitmap[bit / 8] & (1 << (int)(bit % 8))) != 0;
        }
        // Without a bitmap, any nonzero FAT entry counts as in use.
        return cluster < fat.Length && fat[cluster] != 0;
    }

    private IEnumerable<RecoverableFile> ParseDirectory(byte[] dir, string path, uint[] fat,
        Func<int> nextId, Queue<(uint, string, bool, long)> queue)
    {
        // Entries are 32 bytes wide. Type 0 is skipped rather than ending the scan, so deleted
        // entries further on are still seen.
        for (int offset = 0; offset + 32 <= dir.Length; offset += 32)
        {
            byte type = dir[offset];
            if (type == 0x00) continue;

            bool inUse = (type & 0x80) != 0;
            // Masking off the in-use bit 0x80 lets a File entry match both its live form 0x85 and
            // its deleted form 0x05.
            if ((type & 0x7F) != 0x05) continue; // only File entries introduce a new file
            int secondaryCount = dir[offset + 1];
            // A usable set needs at least a stream extension and one name entry after the File
            // entry.
            if (secondaryCount < 2) continue;

            bool isDirectory = (BitConverter.ToUInt16(dir, offset + 4) & 0x0010) != 0;
            // Bytes 12 to 15 of the File entry hold its last-modified timestamp.
            DateTime? modified = DecodeTimestamp(dir, offset + 12);

            int streamOffset = offset + 32;
            // The stream extension must follow immediately, with type 0x40 once the in-use bit is
            // masked off.
            if (streamOffset + 32 > dir.Length || (dir[streamOffset] & 0x7F) != 0x40) continue;

            // Bit 1 of its flags is NoFatChain: the data is one contiguous run and the FAT does
            // not describe it.
            bool noFatChain = (dir[streamOffset + 1] & 0x02) != 0;
            int nameLength = dir[streamOffset + 3];
            long validLength = BitConverter.ToInt64(dir, streamOffset + 8);
            uint firstCluster = BitConverter.ToUInt32(dir, streamOffset + 20);
            long dataLength = BitConverter.ToInt64(dir, streamOffset + 24);

            var nameBuilder = new System.Text.StringBuilder(nameLength);
            int consumedEntries = 1;
            for (int i = 1; i < secondaryCount; i++)
            {
                int nameEntryOffset = streamOffset + i * 32;
                // Name entries (0x41 without the in-use bit) each carry up to 15 UTF-16 characters
                // from byte 2. Collection stops at the first entry of any other type, at
                // nameLength characters or at a zero character.
                if (nameEntryOffset + 32 > dir.Length || (dir[nameEntryOffset] & 0x7F) != 0x41) break;
                consumedEntries++;
                for (int j = 2; j < 32 && nameBuilder.Length < nameLength; j += 2)
                {
                    var ch = (char)(dir[nameEntryOffset + j] | (dir[nameEntryOffset + j + 1] << 8));
                    if (ch == 0) break;
                    nameBuilder.Append(ch);
                }
            }
            // Skips the stream and name entries just read; the loop's own += 32 then moves past
            // the File entry. A File, stream and one name entry advance 96 bytes in all.
            offset += consumedEntries * 32;

            string name = nameBuilder.ToString();
            if (name.Length == 0 || name is "." or "..") continue;

            if (isDirectory)
            {
                // A deleted directory's chain can't be trusted, so it is read as one contiguous run.
                if (firstCluster < 2) continue;
                // The child path is built before queuing, so nested names join with backslashes;
                // the queued length is the directory's data length.
                queue.Enqueue((firstCluster,
                    string.IsNullOrEmpty(path) ? name : path + "\\" + name,
                    noFatChain || !inUse, dataLength));
                continue;
            }

            // A deleted file whose first cluster lies outside the heap is dropped without being
            // listed.
            if (firstCluster < 2 || firstCluster >= ClusterCount + 2)
                continue;

            if (inUse)
            {
                if (!_includeExisting) continue;
                var live = LiveFile(name, path, firstCluster, validLength, dataLength, noFatChain, modified, fat, nextId);
                if (live != null) yield return live;
                continue;
            }

            // Prefers the valid data length when it is positive and no larger than the data
            // length: valid 3000 with data 4096 gives 3000, and valid 0 gives 4096.
            long size = validLength > 0 && validLength <= dataLength ? validLength : dataLength;
            if (size <= 0) continue;

            var (confidence, reasons, extents) = Assess(firstCluster, size, noFatChain, fat, name);
            // A fully overwritten file is listed rather than dropped: it exists on the card, it had a
            // name, and the user should see *that* it was there and why nothing comes back. Hiding it
            // again invites the question "why didn't it find my file?" with no way to answer it.
            if (confidence == null)
            {
                // This count is not reset by Enumerate.
                Overwritten++;
                reasons.Insert(0, "Overwritten: every cluster of this deleted file now belongs to another file.");
                AuditLog.Debug("scan", $"'{name}' is fully overwritten; listed as such.");
            }

            // A null confidence becomes the enum's default value through GetValueOrDefault, and
            // the extents are empty whenever Assess did not accept a chain.
            yield return new RecoverableFile
            {
                Id = nextId(),
                Name = name,
                FirstCharacterLost = false,
                OriginalPath = string.IsNullOrEmpty(path) ? @"\" : @"\" + path,
                SizeInBytes = size,
                DataOffset = OffsetOfCluster(firstCluster),
                Extents = extents,
                Modified = modified,
                Method = DiscoveryMethod.FileSystemRecord,
                Confidence = confidence.GetValueOrDefault(),
                ConfidenceReasons = reasons,
            };
        }
    }

    /// <summary>
    /// A file that still has its place. It is offered for recovery with its real name and size because
    /// nothing about it is uncertain: it was never deleted.
    /// </summary>
    private RecoverableFile? LiveFile(string name, string path, uint firstCluster, long validLength,
        long dataLength, bool contiguous, DateTime? modified, uint[] fat, Func<int> nextId)
    {
        long size = validLength > 0 && validLength <= dataLength ? validLength : dataLength;
        if (size <= 0) return null;

        // Receives the NoFatChain flag: a contiguous file is one extent from its first cluster,
        // and any other file takes its extents from the FAT chain.
        var extents = contiguous
            ? new List<DataExtent> { new(OffsetOfCluster(firstCluster), size) }
            : FatVolume.ChainExtents(firstCluster, size, fat, ClusterSize, OffsetOfCluster);
        // An empty mapping means no data could be placed, so the file is not offered.
        if (extents.Count == 0) return null;
        long mapped = extents.Sum(e => e.Length);

        var reasons = new List<string>
        {
            "A live file, listed in its directory with its full name and size.",
            contiguous
                ? "The file system records it as stored in one contiguous run."
                : "Its cluster chain gives the exact position of every piece.",
        };
        // A chain that maps fewer bytes than the size keeps the file but grades it Partial instead
        // of Excellent.
        if (mapped < size)
            reasons.Add($"Only {mapped:N0} of its {size:N0} bytes could be mapped; the table is damaged past that point.");

        return new RecoverableFile
        {
            Id = nextId(),
            Name = name,
            OriginalPath = string.IsNullOrEmpty(path) ? @"\" : @"\" + path,
            SizeInBytes = size,
            DataOffset = extents[0].Offset,
            Extents = extents,
            Modified = modified,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = mapped < size ? RecoveryConfidence.Partial : RecoveryConfidence.Excellent,
            ConfidenceReasons = reasons,
        };
    }

    /// <summary>Deleted files whose data is wholly gone.</summary>
    public int Overwritten { get; private set; }

    private (RecoveryConfidence? Confidence, List<string> Reasons, IReadOnlyList<DataExtent> Extents)
        Assess(uint firstCluster, long size, bool noFatChain, uint[] fat, string name)
    {
        var reasons = new List<string>
        {
            "Found in the file system's own directory record, with its full name, size and location intact.",
        };

        IReadOnlyList<DataExtent> extents = [];
        bool chainReconstructed = false;
        // A chain is used only for a file that uses the FAT, when the FAT was read, the chain
        // covers the whole size and every cluster on it is free.
        if (!noFatChain && fat.Length > 0)
        {
            var chainExtents = FatVolume.ChainExtents(firstCluster, size, fat, ClusterSize, OffsetOfCluster);
            if (chainExtents.Count > 0 && chainExtents.Sum(e => e.Length) >= size
                && ChainIsFree(firstCluster, size, fat))
            {
                extents = chainExtents;
                chainReconstructed = true;
            }
        }

        // Cluster count rounded up: 100,000 bytes in 32 KiB clusters need 4 clusters.
        long clustersNeeded = (size + ClusterSize - 1) / ClusterSize;
        long overwritten = 0;
        long considered = 0;
        if (chainReconstructed)
        {
            // An accepted chain was already checked free by ChainIsFree, so it counts as fully
            // considered with nothing overwritten.
            considered = clustersNeeded;
        }
        else
        {
            // Otherwise the file is assumed to run on from its first cluster, stopping at the end
            // of the heap.
            for (long i = 0; i < clustersNeeded; i++)
            {
                long cluster = firstCluster + i;
                if (cluster >= ClusterCount + 2) break;
                considered++;
                if (IsAllocated((uint)cluster, fat))
                    overwritten++;
            }
        }

        // When every considered cluster is allocated, a null confidence marks the file as wholly
        // overwritten; with 4 of 4 allocated it is null, and with 1 of 4 it is Partial.
        if (considered > 0 && overwritten == considered)
            return (null, reasons, extents);

        if (overwritten > 0)
        {
            reasons.Add($"{overwritten:N0} of the {clustersNeeded:N0} clusters it occupies have been reused by other files.");
            reasons.Add("Expect a partial or damaged result.");
            AuditLog.Debug("scan", $"'{name}' overlaps {overwritten} reallocated clusters; marked partial.");
            return (RecoveryConfidence.Partial, reasons, extents);
        }

        // NoFatChain files reach here with no clusters reused, so the contiguous run is the
        // recorded layout.
        if (noFatChain)
        {
            reasons.Add("The file system recorded this file as stored contiguously, so its full extent is known rather than assumed.");
            reasons.Add("None of its clusters have been reused.");
            return (RecoveryConfidence.Excellent, reasons, extents);
        }

        if (chainReconstructed)
        {
            reasons.Add(extents.Count > 1
                ? $"Its cluster chain survived the deletion and every cluster on it is still free, so its {extents.Count:N0} fragments are put back in order."
                : "Its cluster chain survived the deletion and every cluster on it is still free.");
            reasons.Add("A chain left behind by a deletion cannot be proved to be this file's own, so it is graded Good rather than Excellent.");
            return (RecoveryConfidence.Good, reasons, extents);
        }

        reasons.Add($"All {clustersNeeded:N0} clusters it needs are still free.");
        reasons.Add("The file was not marked contiguous, so its layout is assumed rather than known.");
        return (RecoveryConfidence.Good, reasons, extents);
    }

    /// <summary>True if every cluster in the chain is still free in the allocation bitmap.</summary>
    private bool ChainIsFree(uint first, long size, uint[] fat)
    {
        // Without a bitmap a deleted chain can never be shown free, so Assess falls back to the
        // contiguous-run check.
        if (_bitmap.Length == 0) return false;
        long remaining = size;
        var cluster = first;
        var seen = new HashSet<uint>();
        // Each step subtracts one cluster's worth of bytes, and the walk stops on a repeated
        // cluster, a cluster outside the FAT, a reserved value or an end or bad-cluster marker.
        while (remaining > 0 && cluster >= 2 && cluster < fat.Length && seen.Add(cluster))
        {
            if (IsAllocated(cluster, fat)) return false;
            remaining -= ClusterSize;
            uint next = fat[cluster];
            if (next < 2 || next >= 0xFFFFFFF7) break;
            cluster = next;
        }
        // True only when the free chain covers the whole size; a chain that ends early counts as
        // not free.
        return remaining <= 0;
    }

    private uint[] ReadFat()
    {
        // The table's byte size is checked against the same 256 MiB ceiling as the bitmap before
        // the int cast below.
        long bytes = FatLengthSectors * BytesPerSector;
        if (bytes <= 0 || bytes > 256L * 1024 * 1024)
        {
            AuditLog.Warning("scan", "The allocation table is missing or implausibly large; cluster reuse cannot be checked.");
            return [];
        }
        var data = _reader.Read(FatOffsetSector * BytesPerSector, (int)bytes);
        if (data.Length == 0) return [];
        // Entries are 32-bit values indexed by cluster number, and the next-cluster value is read
        // at fat[cluster].
        var fat = new uint[data.Length / 4];
        for (int i = 0; i < fat.Length; i++)
            fat[i] = BitConverter.ToUInt32(data, i * 4);
        return fat;
    }

    /// <summary>
    /// Set at the start of each enumeration; ParseDirectory reads it to decide whether live files
    /// are yielded.
    /// </summary>
    private bool _includeExisting;

    private byte[] ReadChain(uint start, uint[] fat, int maxClusters)
    {
        var data = new List<byte>(ClusterSize);
        uint cluster = start;
        var seen = new HashSet<uint>();

        // Stops after maxClusters clusters, at a cluster outside the FAT, or after
        // MaxDirectoryBytes have been read.
        for (int i = 0; i < maxClusters && cluster >= 2 && cluster < fat.Length && data.Count < MaxDirectoryBytes; i++)
        {
            if (!seen.Add(cluster)) break; // corrupt loop
            var chunk = _reader.Read(OffsetOfCluster(cluster), ClusterSize);
            if (chunk.Length == 0) break;
            data.AddRange(chunk);

            uint next = fat[cluster];
            // 0xFFFFFFF7 marks a bad cluster and values above it end a chain, so both stop the
            // walk.
            if (next < 2 || next >= 0xFFFFFFF7) break; // end of chain or bad cluster
            cluster = next;
        }
        // The final cluster can push the total past the cap, so the result is cut back to
        // MaxDirectoryBytes.
        return data.Count <= MaxDirectoryBytes ? data.ToArray() : data.GetRange(0, MaxDirectoryBytes).ToArray();
    }

    private static DateTime? DecodeTimestamp(byte[] buf, int offset)
    {
        try
        {
            uint raw = BitConverter.ToUInt32(buf, offset);
            if (raw == 0) return null;
            // Packed fields: bits 0-4 hold two-second units, then 6 bits of minute, 5 of hour, 5
            // of day, 4 of month and 7 of years since 1980.
            int seconds = (int)(raw & 0x1F) * 2;
            int minute = (int)((raw >> 5) & 0x3F);
            int hour = (int)((raw >> 11) & 0x1F);
            int day = (int)((raw >> 16) & 0x1F);
            int month = (int)((raw >> 21) & 0x0F);
            int year = 1980 + (int)((raw >> 25) & 0x7F);
            // Doubled seconds can reach 62, so this check rejects them. Dates such as 31 February
            // pass it but make DateTime throw, which the catch turns into null.
            if (month is < 1 or > 12 || day is < 1 or > 31 || hour > 23 || minute > 59 || seconds > 59)
                return null;
            // The value is labelled as local time.
            return new DateTime(year, month, day, hour, minute, seconds, DateTimeKind.Local);
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
