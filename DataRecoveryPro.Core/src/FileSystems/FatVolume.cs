using System.Text;
using System.Threading;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// Reads a FAT12, FAT16 or FAT32 volume directly from the sectors that describe it.
///
/// On a FAT volume a deleted file is very nearly free to recover: the directory entry still
/// records the file's location as the start cluster and its size, and the allocation table
/// still records which clusters the file occupied – until something else is written there.
///
/// Two things this does that carving cannot:
/// <list type="bullet">
///   <item>reassembles the original LONG FILE NAME, including accents and long names, instead
///         of guessing a name from a signature;</item>
///   <item>follows the cluster chain, which lets a badly fragmented file come back whole.</item>
/// </list>
/// The directory records are followed recursively so deleted files in subfolders are found,
/// and the files are reported with their original path.
/// </summary>
public sealed class FatVolume
{
    public FatKind Kind { get; private init; }
    public int BytesPerSector { get; private init; }
    public int SectorsPerCluster { get; private init; }
    public int ClusterSize => BytesPerSector * SectorsPerCluster;
    public long FirstDataSector { get; private init; }
    public long RootDirSector { get; private init; }
    public int RootEntryCount { get; private init; }
    public uint RootCluster { get; private init; }
    public long FatStartSector { get; private init; }
    public long SectorsPerFat { get; private init; }
    public long TotalSectors { get; private init; }
    public string? Label { get; private init; }

    private readonly ISectorReader _reader;

    private const int MaxDirectoryBytes = 2 * 1024 * 1024;

    private const long MaxReadAroundCheck = 256L * 1024 * 1024;

    // Per-scan options, set by the enumerator that drives this pass.
    private bool _includeExisting;
    private CancellationToken _cancellation;

    private FatVolume(ISectorReader reader) => _reader = reader;

    /// <summary>
    /// Reads the boot sector and decides what kind of FAT volume, or none. Returning null on
    /// anything that is not clearly FAT stops garbage from being mistaken for a filesystem.
    /// </summary>
    public static FatVolume? TryOpen(ISectorReader reader)
    {
        var bs = reader.Read(0, 512);
        if (bs.Length < 512) return null;
        if (bs[510] != 0x55 || bs[511] != 0xAA) return null;

        int bytesPerSector = BitConverter.ToUInt16(bs, 0x0B);
        int sectorsPerCluster = bs[0x0D];
        int reservedSectors = BitConverter.ToUInt16(bs, 0x0E);
        int fatCount = bs[0x10];
        int rootEntries = BitConverter.ToUInt16(bs, 0x11);
        long totalSmall = BitConverter.ToUInt16(bs, 0x13);
        long sectorsPerFat16 = BitConverter.ToUInt16(bs, 0x16);
        long totalLarge = BitConverter.ToUInt32(bs, 0x20);
        long sectorsPerFat32 = BitConverter.ToUInt32(bs, 0x24);
        uint rootCluster = BitConverter.ToUInt32(bs, 0x2C);

        if (bytesPerSector is not (512 or 1024 or 2048 or 4096)) return null;
        if (sectorsPerCluster == 0 || (sectorsPerCluster & (sectorsPerCluster - 1)) != 0) return null;
        if (fatCount == 0 || fatCount > 4 || reservedSectors == 0) return null;

        long sectorsPerFat = sectorsPerFat16 != 0 ? sectorsPerFat16 : sectorsPerFat32;
        long totalSectors = totalSmall != 0 ? totalSmall : totalLarge;
        if (sectorsPerFat == 0 || totalSectors == 0) return null;

        long rootDirSectors = ((long)rootEntries * 32 + bytesPerSector - 1) / bytesPerSector;
        long firstData = reservedSectors + fatCount * sectorsPerFat + rootDirSectors;
        if (firstData >= totalSectors) return null;

        long dataSectors = totalSectors - firstData;
        long clusterCount = dataSectors / sectorsPerCluster;
        var kind = clusterCount switch
        {
            < 4085 => FatKind.Fat12,
            < 65525 => FatKind.Fat16,
            _ => FatKind.Fat32,
        };

        string? label = ReadLabel(bs, kind);

        var volume = new FatVolume(reader)
        {
            Kind = kind,
            BytesPerSector = bytesPerSector,
            SectorsPerCluster = sectorsPerCluster,
            FatStartSector = reservedSectors,
            SectorsPerFat = sectorsPerFat,
            RootEntryCount = rootEntries,
            RootDirSector = reservedSectors + fatCount * sectorsPerFat,
            FirstDataSector = firstData,
            RootCluster = kind == FatKind.Fat32 ? (rootCluster == 0 ? 2 : rootCluster) : 0,
            TotalSectors = totalSectors,
            Label = label,
        };
        AuditLog.Info("scan",
            $"{kind} volume on {reader.DevicePath}: {bytesPerSector} B/sector, {sectorsPerCluster} sectors/cluster ({volume.ClusterSize:N0} B clusters), {clusterCount:N0} clusters, data starts at sector {firstData:N0}" +
            (label == null ? "." : ", label \"" + label + "\"."));
        return volume;
    }

    private static string? ReadLabel(byte[] bs, FatKind kind)
    {
        // FAT32 keeps the label in the boot sector; FAT12/16 keep it in the first root entry.
        int offset = kind == FatKind.Fat32 ? 0x47 : 0x2B;
        if (offset + 11 > bs.Length) return null;
        var label = Encoding.ASCII.GetString(bs, offset, 11).Trim();
        return label.Length == 0 || label == "NO NAME" ? null : label;
    }

    public long OffsetOfCluster(uint cluster) =>
        (FirstDataSector + (cluster - 2) * SectorsPerCluster) * BytesPerSector;

    // ------------------------------------------------------------------

    /// <summary>
    /// Enumerates the files this volume's file system can account for – deleted ones for a
    /// recovery scan, and the live ones too.
    ///
    /// Mislabelling a live file as deleted is the most damaging thing a recovery scan can do:
    /// it copies bytes the user is still using, and on the wrong drive it undoes the very
    /// recovery it is supposed to enable. So a file found in a deleted entry is checked against
    /// the allocation table before it is offered, and one whose clusters are all in use again
    /// is marked as overwritten – and counted, because hiding results without saying so is no better.
    /// </summary>
    public IEnumerable<RecoverableFile> EnumerateDeleted(Func<int> nextId,
        Action<long, byte[]> onProgress, CancellationToken cancellation) =>
        Enumerate(nextId, onProgress, cancellation, includeExisting: false);

    /// <param name="includeExisting">
    /// Live entries too, for reading a volume <i>before</i> recovering it: the only way to tell
    /// which files are gone and which are still there from one directory in memory, rather than
    /// thousands of small reads per result.
    /// </param>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId,
        Action<long, byte[]> onProgress, CancellationToken cancellation, bool includeExisting)
    {
        _includeExisting = includeExisting;
        _cancellation = cancellation;

        var fat = ReadFat();
        var visited = new HashSet<(uint, bool)>();

        // Breadth-first work queue. A directory is read once when it is reached, so nothing is
        // read twice however many entries point at it and the walk cannot touch the same
        // directory again.
        var queue = new Queue<(uint cluster, string path, bool deletedRun)>();

        if (Kind == FatKind.Fat32)
        {
            queue.Enqueue((RootCluster, "", false));
        }
        else
        {
            long bytes = (long)RootEntryCount * 32;
            var root = _reader.Read(RootDirSector * BytesPerSector, (int)Math.Min(bytes, int.MaxValue));
            foreach (var file in ParseDirectory(root, "", fat, nextId, queue))
                yield return file;
        }

        while (queue.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var (cluster, path, deletedRun) = queue.Dequeue();
            // Cluster numbers 0 and 1 are not data clusters. The visited set drops any cluster
            // already read the same way (live or deleted), which ends loops where a directory
            // points back at an ancestor.
            if (cluster < 2 || !visited.Add((cluster, deletedRun))) continue;

            // A deleted folder's chain has been cleared from the table, so following it would stop
            // after one cluster. Its contiguous free run is read instead.
            var data = deletedRun ? ReadDeletedDirectory(cluster, fat) : ReadChain(cluster, fat, 4096);
            if (data.Length == 0) continue;

            onProgress(OffsetOfCluster(cluster), data.Length >= 16 ? data[..16] : data);
            foreach (var file in ParseDirectory(data, path, fat, nextId, queue))
                yield return file;
        }
    }

    /// <param name="dir">One directory's contents.</param>
    /// <param name="path">The directory's own path; deleted names join it.</param>
    /// <remarks>
    /// Iterator, on purpose: each file is handed on as soon as its entry has been parsed, and
    /// subdirectories are queued for the caller to read.
    /// </remarks>
    private IEnumerable<RecoverableFile> ParseDirectory(byte[] dir, string path, uint[] fat,
        Func<int> nextId, Queue<(uint cluster, string path, bool deletedRun)> queue)
    {
        var lfn = new List<string>();
        byte lfnChecksum = 0;
        int i = 0;

        while (i + 32 <= dir.Length)
        {
            byte first = dir[i];
            // A zero first byte marks an unused slot. The walk still goes on past it, because
            // deleted directories and slack can hold entries after it. Any long-name run collected
            // so far is dropped.
            if (first == 0)
            {
                // End of the directory.
                lfn.Clear();
                i += 32;
                continue;
            }

            byte attr = dir[i + 11];

            // Long-file-name entry.
            if ((attr & 0x0F) == 0x0F)
            {
                byte chksum = dir[i + 13];
                // A chunk whose checksum differs from the run so far starts a new name. Mixing it
                // with the earlier chunks would splice two names together.
                if (lfn.Count > 0 && chksum != lfnChecksum) lfn.Clear();
                lfnChecksum = chksum;
                lfn.Add(DecodeLfnChunk(dir, i));
                i += 32;
                continue;
            }

            // A volume label resets the run.
            if ((attr & 0x08) != 0)
            {
                lfn.Clear();
                i += 32;
                continue;
            }

            bool deleted = first == 0xE5;
            string shortName = DecodeShortName(dir, i, deleted);
            string name = shortName;

            // A long name is used only when its checksum matches this short entry. This keeps
            // orphaned chunks from renaming the wrong file.
            if (lfn.Count > 0 && LongNameBelongsTo(dir, i, lfnChecksum, deleted))
            {
                // Long-name chunks are stored last part first, so reversing them gives reading
                // order.
                lfn.Reverse();
                string longName = string.Concat(lfn).TrimEnd('\uFFFF', '\0');
                if (longName.Length > 0) name = longName;
            }
            lfn.Clear();

            if (name == "." || name == ".." || name.Length == 0)
            {
                i += 32;
                continue;
            }

            // The start cluster is the low word at byte 26, plus the high word at byte 20 on FAT32
            // only. On FAT12/16 byte 20 is not part of the cluster number, so it is ignored.
            // Example: low 0x0003, high 0x0001 gives cluster 0x00010003.
            uint cluster = (uint)(BitConverter.ToUInt16(dir, i + 26) |
                                  (Kind == FatKind.Fat32 ? BitConverter.ToUInt16(dir, i + 20) << 16 : 0));
            uint size = BitConverter.ToUInt32(dir, i + 28);
            var modified = DecodeTimestamp(dir, i + 22, dir, i + 24);

            if ((attr & 0x10) != 0)
            {
                // A directory – recurse into it so files inside are found as well.
                if (cluster >= 2)
                    queue.Enqueue((cluster, string.IsNullOrEmpty(path) ? name : path + "\\" + name, deleted));
            }
            else if (cluster >= 2 && size > 0)
            {
                if (!deleted)
                {
                    // Live files matter for one purpose: knowing, while a partition is still
                    // intact, which files on it are being used, so they are not treated as
                    // deleted afterwards.
                    if (_includeExisting)
                    {
                        var live = LiveFile(name, path, cluster, size, modified, fat, nextId);
                        if (live != null) yield return live;
                    }
                }
                else
                {
                    var (confidence, reasons) = AssessEntry(cluster, size, fat, name);
                    if (confidence == null)
                    {
                        // Every cluster the file needs has been handed to another file; say so.
                        Overwritten++;
                        // The entry is still reported, and counted in Overwritten, so the result
                        // is never silently hidden.
                        reasons.Insert(0, "Overwritten: every cluster of this deleted file now belongs to another file.");
                        AuditLog.Debug("scan", $"'{name}' is fully overwritten; listed as such.");
                    }
                    var file = new RecoverableFile
                    {
                        Id = nextId(),
                        Name = name,
                        FirstCharacterLost = deleted && FatVolume.IsShortName(name, shortName),
                        OriginalPath = string.IsNullOrEmpty(path) ? "\\" : ("\\" + path),
                        SizeInBytes = size,
                        DataOffset = OffsetOfCluster(cluster),
                        Modified = modified,
                        Method = DiscoveryMethod.FileSystemRecord,
                        Confidence = confidence.GetValueOrDefault(),
                        ConfidenceReasons = reasons,
                    };

                    // A partly overwritten file may still check out when read from the free
                    // clusters only.
                    if (confidence == RecoveryConfidence.Partial)
                    {
                        var contiguous = ReadAround(file, cluster, fat);
                        if (contiguous != null) file = contiguous;
                    }

                    yield return file;
                }
            }

            i += 32;
        }
    }

    /// <summary>
    /// Decides, by reading the disk, whether a deleted file can be returned better than its
    /// bytes are.
    ///
    /// A deleted FAT file keeps its size and its start cluster, but its cluster chain is gone,
    /// so a straight read can come back with the wrong bits: whatever the let-go clusters hold
    /// now. Reading only the free clusters from the start on, skipping those other files use,
    /// gives a second candidate; it is kept only when it checks out and the straight read does not.
    /// </summary>
    /// <remarks>
    /// Only tried where the file's first cluster is still free and the file is not too large
    /// to check.
    /// </remarks>
    private RecoverableFile? ReadAround(RecoverableFile straight, uint start, uint[] fat)
    {
        // This is tried only when the start cluster is still free and lies inside the table, and
        // the file is at most 256 MB, which bounds the verification reads.
        if (straight.SizeInBytes > MaxReadAroundCheck || start >= fat.Length || fat[start] != 0) return null;

        var contiguous = FreeClusterExtents(start, straight.SizeInBytes, fat, ClusterSize, OffsetOfCluster);
        if (contiguous == null) return null;

        var candidate = straight with
        {
            DataOffset = contiguous[0].Offset,
            Extents = contiguous,
        };
        var check = FileVerifier.CheckOnDrive(_reader, candidate, _cancellation);
        if (check.Outcome != VerifyOutcome.Intact) return null;
        // The reads around are kept only when the straight read fails. If both pass, the plain
        // contiguous guess is already right.
        if (FileVerifier.CheckOnDrive(_reader, straight, _cancellation).Outcome == VerifyOutcome.Intact)
            return null;   // nothing was overwritten, so there is nothing to work around

        // The span read runs past the file's size by the clusters it skipped over.
        long end = contiguous[^1].Offset + contiguous[^1].Length;
        // Gaps count toward the span, so span minus size, rounded up to whole clusters, gives the
        // number skipped. Example: 4096-byte clusters, size 8192, span 12288 gives 1 skipped
        // cluster.
        int openClusters = (int)((end - straight.DataOffset - straight.SizeInBytes + ClusterSize - 1) / ClusterSize);
        AuditLog.Debug("scan",
            $"'{straight.Name}' is read around {openClusters} cluster(s) other files use; it checks out whole that way.");

        return candidate with
        {
            Confidence = RecoveryConfidence.Good,
            ConfidenceReasons =
            [
                "Found in the file system's own directory record, with its original size and location.",
                "Read around the clusters other files use now, from the free ones only: " + check.Detail,
                "Its cluster chain was cleared by the deletion; read straight on, it did not check out.",
            ],
        };
    }

    /// <summary>
    /// The free clusters a file starting at <paramref name="start"/> can be read from, in
    /// order. <c>null</c> when they do not cover the file's size, or when no cluster had to be
    /// skipped – then there is nothing to read around.
    /// </summary>
    internal static List<DataExtent>? FreeClusterExtents(uint start, long size, uint[] fat, int clusterSize, Func<uint, long> offsetOf)
    {
        var extents = new List<DataExtent>();
        long remaining = size;
        bool busy = false;
        for (uint cluster = start; remaining > 0 && cluster < fat.Length; cluster++)
        {
            if (fat[cluster] != 0) { busy = true; continue; }   // another file holds it: skip it
            long at = offsetOf(cluster);
            int take = (int)Math.Min(clusterSize, remaining);
            // A cluster directly after the previous extent widens that extent, so runs of adjacent
            // clusters become one extent.
            if (extents.Count > 0 && extents[^1].Offset + extents[^1].Length == at)
                extents[^1] = new DataExtent(extents[^1].Offset, extents[^1].Length + take);
            else
                extents.Add(new DataExtent(at, take));
            remaining -= take;
        }
        // Returning null when nothing was skipped keeps this from repeating the straight read.
        // Running out of table before the size is covered also gives null.
        return remaining <= 0 && busy ? extents : null;
    }

    /// <summary>How many deleted entries this volume found whose data has been overwritten.</summary>
    public int Overwritten { get; private set; }

    /// <summary>
    /// An entry that has no deletion mark but still names data. Its data is read by following
    /// its cluster chain; an entry whose chain yields nothing is not reported at all.
    /// </summary>
    private RecoverableFile? LiveFile(string name, string path, uint cluster, long size,
        DateTime? modified, uint[] fat, Func<int> nextId)
    {
        var extents = ChainExtents(cluster, size, fat, ClusterSize, OffsetOfCluster, EndOfChain);
        if (extents.Count == 0) return null;

        long covered = extents.Sum(e => e.Length);
        var reasons = new List<string> { "A live file, listed in its directory with its name, size and cluster chain." };
        var confidence = RecoveryConfidence.Excellent;
        if (covered < size)
        {
            // The table is damaged past this point; say so, rather than presenting a chain as
            // if it were the whole file.
            reasons.Add(
                $"Its cluster chain accounts for {covered:N0} of its {size:N0} bytes; the table is damaged past that point.");
            confidence = RecoveryConfidence.Partial;
        }
        else
        {
            reasons.Add(extents.Count > 1
                ? $"Its {extents.Count:N0} fragments are reassembled in the order the table records them."
                : "It is stored in one piece.");
        }

        return new RecoverableFile

        {
            Id = nextId(),
            Name = name,
            OriginalPath = string.IsNullOrEmpty(path) ? "\\" : ("\\" + path),
            SizeInBytes = size,
            DataOffset = extents[0].Offset,
            Extents = extents,
            Modified = modified,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons,
        };
    }

    /// <param name="endMarker">
    /// The value this volume's table uses for "no more clusters".
    /// </param>
    internal static List<DataExtent> ChainExtents(uint start, long size, uint[] fat,
        int clusterSize, Func<uint, long> offsetOf, uint endMarker = 0xFFFFFFF7)
    {
        var extents = new List<DataExtent>();
        long remaining = size;
        uint c = start;
        var seen = new HashSet<uint>();   // a cycle in the table must not spin
        // The walk stops on a repeated cluster, on a number outside the table, or once the size is
        // covered. The extents' total can therefore fall short of the size.
        while (remaining > 0 && c >= 2 && c < fat.Length && seen.Add(c))
        {
            long at = offsetOf(c);
            int take = (int)Math.Min(clusterSize, remaining);
            if (extents.Count > 0 && extents[^1].Offset + extents[^1].Length == at)
                extents[^1] = new DataExtent(extents[^1].Offset, extents[^1].Length + take);
            else
                extents.Add(new DataExtent(at, take));
            remaining -= take;
            uint next = fat[c];
            // Values below 2 (free or reserved) and values at or above the end marker both end the
            // chain. The end marker is the bad-cluster and end-of-chain range.
            if (next < 2 || next >= endMarker) break;
            c = next;
        }

        return extents;
    }

    /// <returns>
    /// <c>null</c> confidence when every cluster the entry needs has been handed to another file.
    /// </returns>
    private (RecoveryConfidence? Confidence, List<string> Reasons) AssessEntry(
        uint startCluster, long size, uint[] fat, string name)
    {
        var reasons = new List<string>
        {
            "Found in the file system's own directory record, with its original size and location.",
        };

        // This rounds up to whole clusters. Example: 5000 bytes with 4096-byte clusters needs 2
        // clusters.
        int clusterCount = (int)((size + ClusterSize - 1) / ClusterSize);
        int overwritten = 0;
        int known = 0;
        for (int n = 0; n < clusterCount; n++)
        {
            uint c = startCluster + (uint)n;
            // Clusters past the end of the table are not counted as known. With an empty table,
            // known stays 0, so the file is never judged fully overwritten.
            if (c >= fat.Length) break;
            known++;
            if (fat[c] != 0) overwritten++;
        }

        // Only when every checked cluster is in use. Some overlap gives Partial below.
        if (known > 0 && overwritten == known)
            return (null, reasons);
        // One cluster has no chain to lose, so it needs no contiguity guess. This holds even if
        // that single cluster was flagged as in use but not all were known.
        if (clusterCount <= 1)
        {
            reasons.Add("The file fits in a single cluster, so fragmentation cannot affect it.");
            return (RecoveryConfidence.Excellent, reasons);
        }
        if (overwritten == 0)
        {
            reasons.Add($"All {clusterCount:N0} clusters it needs are still free, so nothing has overwritten it.");
            reasons.Add("Its cluster chain was cleared by the deletion, so the file is assumed to be contiguous.");
            return (RecoveryConfidence.Good, reasons);
        }

        reasons.Add($"{overwritten:N0} of the {clusterCount:N0} clusters it needs have been reused by other files.");
        reasons.Add("Expect a partial or damaged result.");
        AuditLog.Debug("scan", $"'{name}' overlaps {overwritten} reallocated clusters; marked partial.");
        return (RecoveryConfidence.Partial, reasons);
    }

    // ------------------------------------------------------------------

    private uint[] ReadFat()
    {
        long bytes = SectorsPerFat * BytesPerSector;
        // An empty result disables every reuse check. Callers treat a zero-length table as
        // "nothing known", not as "all free".
        if (bytes <= 0 || bytes > MaxReadAroundCheck)
        {
            AuditLog.Warning("scan", "The allocation table is missing or implausibly large; cluster reuse cannot be checked.");
            return [];
        }
        var raw = _reader.Read(FatStartSector * BytesPerSector, (int)bytes);
        if (raw.Length == 0) return [];

        return Kind switch
        {
            FatKind.Fat12 => DecodeFat12(raw),
            FatKind.Fat16 => DecodeFat16(raw),
            _ => DecodeFat32(raw),
        };
    }

    private static uint[] DecodeFat32(byte[] raw)
    {
        var fat = new uint[raw.Length / 4];
        for (int i = 0; i < fat.Length; i++)
            fat[i] = BitConverter.ToUInt32(raw, i * 4) & 0x0FFFFFFF;
        return fat;
    }

    private static uint[] DecodeFat16(byte[] raw)
    {
        var fat = new uint[raw.Length / 2];
        for (int i = 0; i < fat.Length; i++)
            fat[i] = BitConverter.ToUInt16(raw, i * 2);
        return fat;
    }

    private static uint[] DecodeFat12(byte[] raw)
    {
        // Each FAT12 entry is 12 bits, so 3 bytes hold 2 entries.
        int count = raw.Length * 2 / 3;
        var fat = new uint[count];
        for (int c = 0; c < count; c++)
        {
            int offset = c * 3 / 2;
            if (offset + 1 >= raw.Length) break;
            ushort pair = (ushort)(raw[offset] | (raw[offset + 1] << 8));
            // Example: entry 1 starts at byte 1. Even entries take the low 12 bits of the
            // little-endian pair, odd entries take the high 12.
            fat[c] = (c & 1) == 0 ? (uint)(pair & 0x0FFF) : (uint)(pair >> 4);
        }
        return fat;
    }

    /// <summary>
    /// Follows a chain through the allocation table. Used for directories, where entries must be
    /// read contiguously even when they are fragmented.
    /// </summary>
    private byte[] ReadChain(uint start, uint[] fat, int maxClusters)
    {
        var data = new List<byte>(ClusterSize * 4);
        uint cluster = start;
        var seen = new HashSet<uint>();

        int steps = 0;
        while (steps < maxClusters && cluster >= 2 && cluster < fat.Length && data.Count < MaxDirectoryBytes)
        {
            if (!seen.Add(cluster)) break;      // cycle in the chain
            var chunk = _reader.Read(OffsetOfCluster(cluster), ClusterSize);
            if (chunk.Length == 0) break;
            data.AddRange(chunk);

            uint next = fat[cluster];
            if (next < 2 || next >= EndOfChain) break;
            cluster = next;
            steps++;
        }

        // Whole clusters can overshoot the 2 MB cap by less than one cluster, so the result is cut
        // back to exactly MaxDirectoryBytes.
        return data.Count > MaxDirectoryBytes ? data.GetRange(0, MaxDirectoryBytes).ToArray() : data.ToArray();
    }

    private uint EndOfChain => Kind switch
    {
        FatKind.Fat16 => 0xFFF0,
        FatKind.Fat32 => 0x0FFFFFF0,
        _ => 0xFF0,
    };

    /// <summary>
    /// A deleted directory's entries lead to every file in it. When its chain has been cleared,
    /// the directory is still sitting in its original cluster until something is written
    /// over it: extend the read through every cluster after it that holds nothing else.
    /// </summary>
    private byte[] ReadDeletedDirectory(uint start, uint[] fat)
    {
        var data = new List<byte>(ClusterSize);

        // The first cluster counts only while it is free and still opens the folder.
        if (fat.Length <= start || fat[start] == 0)
        {
            var first = _reader.Read(OffsetOfCluster(start), ClusterSize);
            // The first cluster counts only if its "." entry points back at this very cluster.
            // This tells a folder still in place from one whose cluster was rewritten with other
            // data.
            if (first.Length == ClusterSize && OpensFolder(first, start))
                data.AddRange(first);
        }
        if (data.Count == 0)
            AuditLog.Debug("scan", $"The first cluster of the deleted folder at cluster {start} has been reused; only what follows it is read.");

        // The scan is bounded by the last data cluster (count + 2, since numbering starts at 2)
        // and by the table length when a table exists.
        long end = Math.Min((TotalSectors - FirstDataSector) / SectorsPerCluster + 2,
                            fat.Length != 0 ? fat.Length : 0xFFFFFFFFL);
        for (long cluster = start + 1; cluster < end && data.Count + ClusterSize <= MaxDirectoryBytes; cluster++)
        {
            // The run stops at the first cluster the table shows in use. A deleted folder is
            // assumed to continue only through free space.
            if (fat.Length > cluster && fat[cluster] != 0) break;
            var chunk = _reader.Read(OffsetOfCluster((uint)cluster), ClusterSize);
            if (chunk.Length < ClusterSize) break;

            // Stop at the first cluster that does not read as directory entries.
            if (!ReadsAsEntries(chunk)) break;
            data.AddRange(chunk);
        }

        return data.ToArray();
    }

    /// <summary>Whether a cluster begins with the folder's own dot entry, pointing at itself.</summary>
    private bool OpensFolder(byte[] data, uint cluster)
    {
        byte first = data[0];
        // 0xE5 is accepted too, because deleting a folder may also mark its own "." entry.
        if (first != 0x2E && first != 0xE5) return false;
        for (int i = 1; i < 11; i++)
            if (data[i] != 0x20) return false;
        if ((data[11] & 0x10) == 0) return false;

        uint at = (uint)(BitConverter.ToUInt16(data, 26) |
                         (Kind == FatKind.Fat32 ? BitConverter.ToUInt16(data, 20) << 16 : 0));
        return at == cluster;
    }

    /// <summary>
    /// Whether a cluster holds intact short-name entries rather than random bytes.
    ///
    /// Growing a deleted directory's read window could pull in up to 2 MB of unrelated
    /// clusters per folder, so each cluster that joins the window has to look like entries.
    /// </summary>
    internal static bool ReadsAsEntries(byte[] data)
    {
        static bool IsShortNameByte(byte b, bool first)
        {
            if (first && (b == 0x05 || b == 0x2E || b == 0xE5)) return true;
            if (first && b == 0x20) return false;
            if (b < 0x20 || b == 0x7F) return false;
            return b is not (0x22 or 0x2A or 0x2B or 0x2C or 0x2F or 0x3A or 0x3B or 0x3C
                or 0x3D or 0x3E or 0x3F or 0x5B or 0x5C or 0x5D or 0x7C);
        }

        int count = 0;
        int bad = 0;

        for (int i = 0; i + 32 <= data.Length; i += 32)
        {
            if (data[i] == 0) continue;                          // never written
            count++;

            byte attr = data[i + 11];
            // 0x3F covers the attribute bits, so a long-name entry matches whatever the two
            // reserved high bits hold.
            if ((attr & 0x3F) == 0x0F)
            {
                // A long-file-name entry reuses bytes 12, 26 and 27 for its own purposes –
                // they are zero in every genuine one.
                if (data[i + 12] != 0 || data[i + 26] != 0 || data[i + 27] != 0) bad++;
                continue;
            }
            // The two high attribute bits are unused on a genuine short entry, so any set bit
            // marks the slot as noise.
            if ((attr & 0xC0) != 0 || !IsShortNameByte(data[i], first: true)) { bad++; continue; }
            for (int j = 1; j < 11; j++)
                if (!IsShortNameByte(data[i + j], first: false)) { bad++; break; }
        }

        // At least one entry, and no more than one slot in eight that looks wrong.
        return count > 0 && bad * 8 <= data.Length / 32;
    }

    /// <summary>
    /// Whether the long-name chunk before the entry at <paramref name="i"/> is this entry's name.
    ///
    /// The checksum covers all eleven bytes of the short name. A deleted entry has lost its
    /// first byte, so each of its 256 values is tried in turn.
    /// </summary>
    private static bool LongNameBelongsTo(byte[] dir, int i, byte checksum, bool deleted)
    {
        Span<byte> name = stackalloc byte[11];
        dir.AsSpan(i, 11).CopyTo(name);

        if (!deleted)
            return ShortNameChecksum(name) == checksum;

        // Trying all 256 first bytes can give a false match about once in 256 names. That is
        // accepted for deleted entries, whose real first byte is lost.
        for (int first = 0; first < 256; first++)
        {
            name[0] = (byte)first;
            if (ShortNameChecksum(name) == checksum) return true;
        }
        return false;
    }

    /// <summary>
    /// The checksum of the 11-byte short name, the way the LFN specification computes it.
    /// </summary>
    private static byte ShortNameChecksum(ReadOnlySpan<byte> name)
    {
        byte sum = 0;
        for (int j = 0; j < 11; j++)
            sum = unchecked((byte)(((sum & 1) << 7) + (sum >> 1) + name[j]));
        return sum;
    }

    /// <summary>The 13 characters one LFN entry carries, stopping at the name's own terminator.</summary>
    private static string DecodeLfnChunk(byte[] dir, int i)
    {
        Span<char> chunk = stackalloc char[13];
        int n = 0;
        for (int j = 1; j < 11; j += 2)
            chunk[n++] = (char)(dir[i + j] | (dir[i + j + 1] << 8));   // bytes 11 to 13 are not name characters
        for (int j = 14; j < 26; j += 2)
            chunk[n++] = (char)(dir[i + j] | (dir[i + j + 1] << 8));
        for (int j = 28; j < 32; j += 2)
            chunk[n++] = (char)(dir[i + j] | (dir[i + j + 1] << 8));

        var sb = new StringBuilder(13);
        foreach (char c in chunk)
        {
            if (c == 0x0000 || c == 0xFFFF) break;                     // terminator or erased padding
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static string DecodeShortName(byte[] dir, int i, bool deleted)
    {
        // The first byte of a deleted entry is replaced by 0xE5; show it as an underscore.
        char first = deleted ? '_' : (char)dir[i];
        var name = (first + Encoding.ASCII.GetString(dir, i + 1, 7)).TrimEnd();
        var ext = Encoding.ASCII.GetString(dir, i + 8, 3).TrimEnd();
        // Keep only real characters; raw bytes of a damaged entry must not reach a name.
        name = new string(name.Where(c => c >= 0x20 && c < 0x7F).ToArray());
        ext = new string(ext.Where(c => c >= 0x20 && c < 0x7F).ToArray());
        return ext.Length > 0 ? name + "." + ext : name;
    }

    /// <summary>
    /// Decodes a FAT's time and date stamps, if either is plausible.
    ///
    /// Damaged entries are full of garbage here, and reporting that garbage as a modification
    /// date is worse than reporting none.
    /// </summary>
    private static DateTime? DecodeTimestamp(byte[] timeBuf, int timeOffset, byte[] dateBuf, int dateOffset)
    {
        try
        {
            ushort time = BitConverter.ToUInt16(timeBuf, timeOffset);
            ushort date = BitConverter.ToUInt16(dateBuf, dateOffset);
            // A zero date means no stamp was written, so null is returned rather than 1980-00-00.
            if (date == 0) return null;
            int year = 1980 + ((date >> 9) & 0x7F);
            int month = (date >> 5) & 0x0F;
            int day = date & 0x1F;
            int hour = (time >> 11) & 0x1F;
            int minute = (time >> 5) & 0x3F;
            int second = (time & 0x1F) * 2;

            if (month is < 1 or > 12 || day is < 1 or > 31 || hour > 23 || minute > 59 || second > 59)
                return null;
            // A day valid in general but not in that month (such as 31 February) throws. The catch
            // below turns that into null.
            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>Whether no long name replaced the short one, so the name still lacks its first character.</summary>
    internal static bool IsShortName(string name, string shortName) =>
        ReferenceEquals(name, shortName);
}
