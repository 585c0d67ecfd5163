using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Signatures;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// Reads a mounted NTFS volume the way Microsoft specifies it, and lists what the file system still remembers about the
/// files that are gone — with their names, their folders, their sizes and the exact clusters their content lived in.
/// RawRecovery is the fallback; this is the precise answer when the volume is NTFS, which it almost always is.
/// </summary>
public sealed class NtfsVolume
{
    private const int MinFormerRecords = 16;
    private const long MaxFormerTableBytes = 16L * 1024 * 1024 * 1024;
    private const long MaxBitmapBytes = 256L * 1024 * 1024;
    private const long MaxAttributeListBytes = 4L * 1024 * 1024;
    private const int RecordsPerBlock = 4096;
    private const int RecordsPerSmallBlock = 64;
    private const int MaxPathDepth = 64;
    private const long MaxIndexBytes = 256L * 1024 * 1024;
    private const long MaxIndexBytesPerDirectory = 32L * 1024 * 1024;
    private const int MaxIndexedDirectories = 2_000_000;
    private const long MaxJournalBytes = 256L * 1024 * 1024;
    private const int JournalChunk = 4 * 1024 * 1024;
    private const int MaxRememberedNames = 1_000_000;
    private const uint ExtendRecord = 11;

    public const string NameOnlyReason = "Name Only:";
    public const string OverwrittenReason = "Overwritten:";
    private const string LostFolder = "[folder no longer named]";

    private const uint VolumeRecord = 3;
    private const NtfsAttributeType VolumeNameAttribute = (NtfsAttributeType)0x60;
    private const NtfsAttributeType VolumeInformationAttribute = (NtfsAttributeType)0x70;

    private readonly ISectorReader _reader;
    private bool _bitmapTried;

    public int BytesPerSector { get; private init; }
    public int SectorsPerCluster { get; private init; }
    public int FileRecordSize { get; private init; }
    public long MftStartCluster { get; private init; }
    public long MftMirrorCluster { get; private init; }
    public long TotalSectors { get; private init; }
    public long TotalClusters => TotalSectors / SectorsPerCluster;
    public int ClusterSize => BytesPerSector * SectorsPerCluster;
    public long RecordCount { get; private set; }

    /// <summary>Where the $MFT itself lies on the volume, which is where the file records live.</summary>
    private List<DataExtent> _mftExtents = new();

    /// <summary>The volume's cluster allocation map ($Bitmap), empty until it has been read.</summary>
    private byte[] _bitmap = [];

    public int IndexBufferSize { get; private init; } = 4096;

    private NtfsVolume(ISectorReader reader) => _reader = reader;

    /// <summary>
    /// Recognises an NTFS boot sector and locates the master file table, or returns null if this is not NTFS.
    /// If the MFT's own record cannot be read it falls back to the copy in $MFTMirr, which lives at a second place on
    /// the volume precisely so one bad cluster cannot take the whole file system with it.
    /// </summary>
    public static NtfsVolume TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var boot = reader.Read(0, 512);
        if (boot.Length < 512) return null;
        // OEM ID "NTFS    " at offset 3.
        if (System.Text.Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ") return null;
        if (boot[510] != 0x55 || boot[511] != 0xAA) return null;

        int bytesPerSector = BitConverter.ToUInt16(boot, 11);
        int sectorsPerCluster = SizeFromBootByte(boot[13], 1);
        long totalSectors = (long)BitConverter.ToUInt64(boot, 40);
        long mftCluster = (long)BitConverter.ToUInt64(boot, 48);
        long mftMirror = (long)BitConverter.ToUInt64(boot, 56);
        if (bytesPerSector is not (512 or 1024 or 2048 or 4096)) return null;
        if (sectorsPerCluster <= 0 || sectorsPerCluster > 4096) return null;
        // Clusters above 2 MiB are refused, so ClusterSize always fits an int and the
        // cluster-to-byte products below stay in range.
        if ((long)bytesPerSector * sectorsPerCluster > 2 * 1024 * 1024) return null;
        if (totalSectors <= 0 || mftCluster <= 0) return null;

        int clusterSize = bytesPerSector * sectorsPerCluster;
        int recordSize = SizeFromBootByte(boot[64], clusterSize);
        // A record size must be a power of two between 512 and 64 KiB; anything else means the
        // boot sector is not a usable NTFS one.
        if (recordSize is < 512 or > 65536 || (recordSize & (recordSize - 1)) != 0) return null;

        int indexRecordSize = SizeFromBootByte(boot[68], clusterSize);
        // An index buffer size outside the same range does not reject the volume; 4096 is used
        // instead, and a directory's own index root can still override it later.
        if (indexRecordSize is < 512 or > 65536 || (indexRecordSize & (indexRecordSize - 1)) != 0)
        {
            indexRecordSize = 4096;
        }

        var volume = new NtfsVolume(reader)
        {
            BytesPerSector = bytesPerSector,
            SectorsPerCluster = sectorsPerCluster,
            FileRecordSize = recordSize,
            MftStartCluster = mftCluster,
            MftMirrorCluster = mftMirror,
            IndexBufferSize = indexRecordSize,
            TotalSectors = totalSectors,
        };

        if (!volume.LocateMft(mftCluster))
        {
            // The mirror is tried only when it is set and lies somewhere other than the primary,
            // since reading the same cluster twice could not succeed where the first read failed.
            if (mftMirror <= 0 || mftMirror == mftCluster || !volume.LocateMft(mftMirror))
            {
                return null;
            }
            AuditLog.Warning("scan", "The MFT's own record could not be used; the table was mapped from its copy in $MFTMirr.");
        }

        AuditLog.Info("scan", $"NTFS volume on {reader.DevicePath}: {bytesPerSector} B/sector, {sectorsPerCluster} sectors/cluster ({clusterSize:N0} B clusters), " +
            $"{volume.TotalClusters:N0} clusters, {recordSize:N0} B file records, $MFT at cluster {mftCluster:N0} in {volume._mftExtents.Count} " +
            $"{(volume._mftExtents.Count == 1 ? "fragment" : "fragments")}, {volume.RecordCount:N0} records.");
        return volume;
    }

    /// <summary>
    /// Builds a volume out of records already recovered from this one and its $MFT mapping. This is what lets a disk
    /// image opened in the Image Explorer expand folders and restore names: the image holds a copy of the $MFT, and
    /// recovered records stand in for the table that may have been overwritten since the image was taken. The reader
    /// is the image's, so extent offsets written against those records resolve when a restore reads them.
    /// </summary>
    internal static NtfsVolume FromMftMap(ISectorReader reader, int bytesPerSector, int clusterSize, int recordSize,
        IReadOnlyList<DataExtent> mftExtents)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The cluster size has to be a whole number of sectors, because SectorsPerCluster is
        // derived from the two by division.
        if (bytesPerSector <= 0 || clusterSize < bytesPerSector || clusterSize % bytesPerSector != 0 || reader.Length <= 0) return null;

        var volume = new NtfsVolume(reader)
        {
            BytesPerSector = bytesPerSector,
            SectorsPerCluster = clusterSize / bytesPerSector,
            FileRecordSize = recordSize,
            // Only used to locate the table, which is already mapped, so one's position is enough.
            MftStartCluster = mftExtents.FirstOrDefault(e => !e.IsHole).Offset / clusterSize,
            TotalSectors = reader.Length / bytesPerSector - 1,
        };
        volume._mftExtents = mftExtents.ToList();
        // Holes count toward the length, so records lying in a hole are numbered but never read;
        // OffsetOfRecord returns null for them.
        volume.RecordCount = mftExtents.Sum(e => e.Length) / recordSize;
        return volume.RecordCount > 0 ? volume : null;
    }

    /// <summary>
    /// NTFS stores sizes that are a power of two in one signed byte rather than in bytes, because a cluster is at most
    /// 2 MiB and a file record at most 64 KiB: a negative value means the size is 1 shifted by that much.
    /// </summary>
    internal static int SizeFromBootByte(byte raw, int unitSize)
    {
        // Values up to 128 count units of unitSize (clusters); above that the byte is a negative
        // shift, so 0xF6 (246) gives 1 << 10 = 1024 bytes.
        if (raw <= 128) return raw * unitSize;
        int shift = 256 - raw;
        // A shift past 30 would overflow an int, so it yields 0, which every caller then rejects
        // as out of range.
        return shift > 30 ? 0 : 1 << shift;
    }

    /// <summary>
    /// Reads the first record of the table and uses it to turn every later record number into a place on the disk.
    /// The table is the only contiguous way to reach the other records, so this one record is what the walk rests on.
    /// </summary>
    private bool LocateMft(long cluster)
    {
        // The second bound keeps cluster * ClusterSize from overflowing a long.
        if (cluster <= 0 || cluster > long.MaxValue / ClusterSize) return false;
        var raw = _reader.Read(cluster * ClusterSize, FileRecordSize);
        if (raw.Length < FileRecordSize)
        {
            AuditLog.Warning("scan", "The MFT's first record could not be read; the volume cannot be enumerated.");
            return false;
        }

        var mftRecord = NtfsRecord.Parse(raw, 0, BytesPerSector);
        var data = mftRecord?.Find(NtfsAttributeType.Data);
        if (mftRecord == null || data == null || data.IsResident)
        {
            AuditLog.Warning("scan", "The $MFT record does not describe a non-resident $DATA attribute; this is not a readable NTFS volume.");
            return false;
        }

        // A table too fragmented for one record puts its remaining runs in attribute-list records.
        _mftExtents = ToExtents(data.Runs);
        long dataSize = data.RealSize;
        // The table's own record is record 0, so extension records must name 0 as their base; that
        // is why baseRecord is 0 in the call below.
        if (mftRecord.Find(NtfsAttributeType.AttributeList) is { } list)
        {
            foreach (var attribute in GatherFromAttributeList(list, NtfsAttributeType.Data, string.Empty, 0))
            {
                _mftExtents.AddRange(ToExtents(attribute.Runs));
                dataSize = Math.Max(dataSize, attribute.RealSize);
            }
        }

        if (_mftExtents.Count == 0) return false;

        long mapped = _mftExtents.Sum(e => e.Length);
        // The smaller of the recorded size and the mapped bytes is used, so a run list that is
        // short of the size never yields record numbers past the mapped extents.
        RecordCount = Math.Min(dataSize, mapped) / FileRecordSize;
        // The table's bitmap is loaded here, before any walk, because IsStale reads it for every
        // record.
        LoadMftBitmap(mftRecord);
        return RecordCount > 0;
    }

    /// <summary>Turns a run list into byte extents on the volume, stopping at a run whose figures would overflow.</summary>
    private List<DataExtent> ToExtents(IReadOnlyList<NtfsRun> runs)
    {
        var extents = new List<DataExtent>(runs.Count);
        // Any run whose length or cluster number exceeds this limit would overflow when multiplied
        // by ClusterSize, so the list is cut there instead of wrapping.
        long limit = long.MaxValue / ClusterSize;
        foreach (var run in runs)
        {
            // Stopping here, rather than skipping the run, keeps every later extent at its true
            // position; skipping would shift all following content.
            if (run.Length > limit) break;
            if (!run.IsSparse && run.Lcn > limit) break;
            long length = run.Length * ClusterSize;
            if (length > 0)
            {
                // A sparse run holds no clusters, so it becomes a hole of the same length and
                // keeps later extents aligned by logical offset.
                extents.Add(run.IsSparse ? DataExtent.Hole(length) : new DataExtent(run.Lcn * ClusterSize, length));
            }
        }
        return extents;
    }

    /// <summary>Where a record lies on the volume, or null when it falls in a hole or past the mapped table.</summary>
    private long? OffsetOfRecord(uint number)
    {
        // The record number is widened before it is multiplied, so a large number times a 64 KiB
        // record cannot overflow 32 bits.
        long remaining = number * FileRecordSize;
        foreach (var extent in _mftExtents)
        {
            if (remaining < extent.Length) return extent.IsHole ? null : extent.Offset + remaining;
            remaining -= extent.Length;
        }
        return null;
    }

    private NtfsFileRecord ReadRecord(uint number)
    {
        if (OffsetOfRecord(number) is not { } offset) return null;
        var raw = _reader.Read(offset, FileRecordSize);
        return raw.Length >= FileRecordSize ? NtfsRecord.Parse(raw, number, BytesPerSector) : null;
    }

    /// <summary>
    /// The non-resident attributes of one type and name that an attribute list places in extension records belonging to
    /// <paramref name="baseRecord"/>. Each extension record is read once, and only if it names that base record.
    /// </summary>
    private List<NtfsAttribute> GatherFromAttributeList(NtfsAttribute list, NtfsAttributeType type, string name, uint baseRecord)
    {
        var gathered = new List<NtfsAttribute>();
        byte[] content = list.IsResident ? list.Value : ReadAttributeContent(list, MaxAttributeListBytes);
        if (content.Length == 0) return gathered;
        var seen = new HashSet<uint>();
        foreach (var (entryType, entryName, _, reference) in NtfsRecord.ParseAttributeList(content))
        {
            // An entry pointing back at the base record is skipped because that record is already
            // in hand, and the set keeps a record listed for several attributes from being read
            // twice.
            if (entryType != type || entryName != name || reference == baseRecord || !seen.Add(reference)) continue;
            var extension = ReadRecord(reference);
            // The base-record check stops a reused record number from lending another file's runs
            // to this one.
            if (extension != null && extension.BaseRecordNumber == baseRecord)
            {
                gathered.AddRange(extension.FindAll(type, name).Where(a => !a.IsResident));
            }
        }
        return gathered;
    }

    /// <summary>Reads a non-resident attribute's content, up to <paramref name="maxBytes"/>; what could be read when a read fails.</summary>
    private byte[] ReadAttributeContent(NtfsAttribute attribute, long maxBytes)
    {
        long length = Math.Min(attribute.RealSize, maxBytes);
        if (length <= 0) return [];
        var content = new byte[length];
        int filled = 0;
        foreach (var extent in ToExtents(attribute.Runs))
        {
            if (filled >= length) break;
            // The cast to int is safe because JournalChunk caps each read, and the array length
            // has already bounded the remaining bytes.
            int remaining = (int)Math.Min(extent.Length, length - filled);
            if (extent.IsHole)
            {
                // A hole is left as the zeros of the new array and only advances the fill
                // position.
                filled += remaining;
                continue;
            }
            long offset = extent.Offset;
            while (remaining > 0)
            {
                var data = _reader.Read(offset, Math.Min(remaining, JournalChunk));
                // A failed read returns what was filled so far, not the whole array, so callers
                // never see trailing zeros presented as content.
                if (data.Length == 0) return content[..filled];
                Array.Copy(data, 0, content, filled, data.Length);
                filled += data.Length;
                offset += data.Length;
                remaining -= data.Length;
            }
        }
        return filled == content.Length ? content : content[..filled];
    }

    /// <summary>Reads $Bitmap, the volume's cluster allocation map, which decides whether a deleted file's clusters were reused.</summary>
    private void LoadBitmap()
    {
        var data = ReadRecord(6)?.Find(NtfsAttributeType.Data);
        if (data == null)
        {
            AuditLog.Warning("scan", "$Bitmap could not be read; cluster reuse cannot be checked on this volume.");
            return;
        }
        if (data.IsResident)
        {
            _bitmap = data.Value;
            return;
        }
        if (data.RealSize > MaxBitmapBytes)
        {
            AuditLog.Warning("scan", $"The volume bitmap is {data.RealSize / (1024 * 1024):N0} MB, more than this scan holds in memory. " +
                "Cluster reuse will not be checked, and the candidates will say so.");
            return;
        }
        _bitmap = ReadAttributeContent(data, MaxBitmapBytes);
    }

    /// <summary>The byte ranges of the volume the allocation map marks in use, or null when the map cannot be read.</summary>
    public IReadOnlyList<(long Offset, long Length)> UsedRanges()
    {
        // A second call returns right away once the map is loaded; a map that failed to load is
        // tried again on every call.
        if (_bitmap.Length == 0) LoadBitmap();
        if (_bitmap.Length == 0) return null;

        var ranges = new List<(long Offset, long Length)>();
        // The map can cover more bits than the volume has clusters, so it is cut at TotalClusters
        // and the padding bits are never reported as used.
        long clusters = Math.Min(TotalClusters, _bitmap.Length * 8L);
        long start = -1;
        for (long cluster = 0; cluster < clusters; cluster++)
        {
            byte value = _bitmap[cluster >> 3];
            // The whole-byte shortcut applies only from a byte boundary and when all eight bits
            // lie before the end, so the last partial byte is always tested bit by bit.
            bool wholeByte = (cluster & 7) == 0 && cluster + 8 <= clusters;
            if (value == 0 && wholeByte)
            {
                if (start >= 0)
                {
                    ranges.Add((start * ClusterSize, (cluster - start) * ClusterSize));
                    start = -1;
                }
                // Together with the loop's own increment this moves past all eight clusters of the
                // byte.
                cluster += 7;
            }
            else if (value == 0xFF && wholeByte)
            {
                if (start < 0) start = cluster;
                cluster += 7;
            }
            else
            {
                // Bits are read least significant first: cluster 10 is bit 2 of byte 1.
                bool used = (value & (1 << (int)(cluster & 7))) != 0;
                if (used && start < 0)
                {
                    start = cluster;
                }
                else if (!used && start >= 0)
                {
                    ranges.Add((start * ClusterSize, (cluster - start) * ClusterSize));
                    start = -1;
                }
            }
        }
        // A run still open at the end stretches to the last counted cluster.
        if (start >= 0) ranges.Add((start * ClusterSize, (clusters - start) * ClusterSize));
        return ranges;
    }

    private bool IsClusterInUse(long lcn)
    {
        long index = lcn / 8;
        // A cluster beyond the map counts as free, so a range reaching past it is never reported
        // as reused.
        if (index < 0 || index >= _bitmap.Length) return false;
        return (_bitmap[index] & (1 << (int)(lcn % 8))) != 0;
    }

    /// <summary>
    /// How many clusters of a range the allocation map marks in use. Whole bytes are counted a word at a time, because a
    /// large file covers clusters by the thousand.
    /// </summary>
    private long CountInUse(long startCluster, long count)
    {
        long limit = _bitmap.Length * 8L;
        long cluster = Math.Max(startCluster, 0);
        // The range is clipped to the bits the map holds; clusters past it count as free.
        long end = Math.Min(startCluster + count, limit);
        if (end <= cluster) return 0;

        long inUse = 0;
        // Single clusters are counted until the start reaches a byte boundary, so the next span
        // begins on whole bytes.
        for (; cluster < end && (cluster & 7) != 0; cluster++)
        {
            if (IsClusterInUse(cluster)) inUse++;
        }

        long wholeBytes = (end - cluster) >> 3;
        if (wholeBytes > 0)
        {
            var bytes = _bitmap.AsSpan((int)(cluster >> 3), (int)wholeBytes);
            // Cast reinterprets whole eight-byte groups only; the up to seven bytes left over are
            // counted one by one on the next line.
            var words = MemoryMarshal.Cast<byte, ulong>(bytes);
            foreach (ulong word in words) inUse += BitOperations.PopCount(word);
            // For example, 13 whole bytes give one word and five leftover bytes, starting at byte
            // index 8.
            for (int i = words.Length * 8; i < bytes.Length; i++) inUse += BitOperations.PopCount(bytes[i]);
            cluster += wholeBytes * 8;
        }

        // Clusters after the last whole byte are counted one by one.
        for (; cluster < end; cluster++)
        {
            if (IsClusterInUse(cluster)) inUse++;
        }
        return inUse;
    }

    private void EnsureBitmap()
    {
        // The tried flag keeps a bitmap that cannot be read from being read again on every call.
        if (_bitmapTried || _bitmap.Length != 0) return;
        _bitmapTried = true;
        LoadBitmap();
    }

    /// <summary>
    /// The table's own allocation map. It says which records the table itself holds in use, and so lets the reader tell
    /// a file system that was formatted over this volume apart from one that has simply forgotten a file.
    /// </summary>
    private byte[] _mftBitmap;

    private NtfsVolume _formattedOver;

    /// <summary>True when this volume is the file system the volume had before it was formatted.</summary>
    public bool IsBeforeFormat => _formattedOver != null;

    public const string BeforeFormatReason = "From the file system this volume had before it was formatted: its record survived the format, which wrote a new, empty " +
                                             "file system over the start of the old one.";

    /// <summary>
    /// True when a record says it is in use but the table's own allocation map marks its slot free, so the record is
    /// not the one the current table holds there.
    /// </summary>
    private bool IsStale(uint number, bool inUse)
    {
        var bitmap = _mftBitmap;
        // A number whose byte lies past the map is not stale; only a slot the map covers and marks
        // free can be.
        return inUse && bitmap != null && number / 8 < bitmap.Length && (bitmap[number / 8] & (1 << (int)(number % 8))) == 0;
    }

    // The table's own bit is in its first byte; a table where it is not set is not trustworthy enough to cut by its bitmap.
    private void LoadMftBitmap(NtfsFileRecord mftRecord)
    {
        if (mftRecord.Find(NtfsAttributeType.Bitmap) is not { } attribute) return;
        _mftBitmap = attribute.IsResident ? attribute.Value : ReadAttributeContent(attribute, MaxBitmapBytes);
        if (_mftBitmap.Length == 0) _mftBitmap = null;
        // A first byte other than 0xFF means one of records 0 to 7 is marked free, which a sound
        // table never does, so the whole map is dropped.
        if (_mftBitmap is [var first, ..] && first != 0xFF)
        {
            AuditLog.Warning("scan", "The MFT's own allocation map does not mark its system records in use; it is unreadable or overwritten and is not used.");
            _mftBitmap = null;
        }
    }

    /// <summary>
    /// The file system this volume had before it was formatted, when its table still survives past the records the new
    /// one uses. A format writes a fresh, small table over the start of the old one; old records beyond it, or in slots the
    /// new table marks free, are what is left of the former file system. Returns null when too few of them survive.
    /// </summary>
    public NtfsVolume BeforeFormat()
    {
        // A volume already before the format has no further former volume, and without the table's
        // own map no slot can be judged stale.
        if (IsBeforeFormat || _mftBitmap == null || _mftExtents.Count == 0) return null;

        long at = MftStartCluster * ClusterSize;
        // The table has to start where the boot sector puts it for the old one to lie under it.
        if (_mftExtents[0].IsHole || _mftExtents[0].Offset != at) return null;

        // Start where the table is supposed to be and look no further than 16 GiB past it.
        long end = Math.Min(VolumeEnd(), at + MaxFormerTableBytes);
        long chunk = FileRecordSize * (long)RecordsPerBlock;
        // A table of at most one block is scanned from its start; a larger one from just past its
        // last record, because everything before is the current table.
        long from = RecordCount > RecordsPerBlock ? at + RecordCount * FileRecordSize : at;
        long stale = 0, extent = at;
        for (long got = from; got < end;)
        {
            var block = _reader.Read(got, (int)Math.Min(chunk, end - got));
            int found = 0;
            for (int at2 = 0; at2 + FileRecordSize <= block.Length; at2 += FileRecordSize)
            {
                uint number = (uint)((got - at + at2) / FileRecordSize);
                // A record that does not name its own slot is left out, so blank slots and copies
                // of records from elsewhere are never counted.
                if (!NumberedFor(block.AsSpan(at2, FileRecordSize), number)) continue;
                found++;
                // Bit 0 of the record's flags is its own "in use" flag.
                bool inUse = (BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(at2 + 22)) & 1) != 0;
                // A record found is only counted when it lies past the current table or in a slot
                // the map marks free; a record the current table holds is not.
                if (number >= RecordCount || IsStale(number, inUse)) stale++; else continue;
                // The last counted survivor fixes the former table's end, one record past it.
                extent = got + at2 + FileRecordSize;
            }

            // The scan stops at the first block past the current table that holds no numbered
            // record, taking it as the end of the former table.
            if (found == 0 && got - at >= RecordCount * FileRecordSize) break;
            got += chunk;
        }

        // Fewer than 16 survivors are not enough to tell a former file system from chance matches,
        // so none is reported.
        if (stale < MinFormerRecords) return null;
        AuditLog.Info("scan", $"NTFS on {_reader.DevicePath}: {stale:N0} records of the file system it had before it was formatted survive, " +
                              $"in the {(extent - at) / (1024.0 * 1024):N1} MB from the start of its table.");

        return new NtfsVolume(_reader)
        {
            BytesPerSector = BytesPerSector, SectorsPerCluster = SectorsPerCluster, FileRecordSize = FileRecordSize,
            MftStartCluster = MftStartCluster, MftMirrorCluster = MftMirrorCluster, IndexBufferSize = IndexBufferSize,
            TotalSectors = TotalSectors, _mftExtents = [new DataExtent(at, extent - at)],
            RecordCount = (extent - at) / FileRecordSize, _formattedOver = this,
        };
    }

    /// <summary>
    /// True when a slot is one the current table does not hold: past its end, or marked free in its allocation map. Only
    /// such a slot can still hold a record of the file system that was formatted over.
    /// </summary>
    private bool FormerHolds(uint slot, bool inUse)
    {
        var former = _formattedOver;
        // A slot is the former volume's when it lies past the current table's end, or when the
        // current table's map marks it free.
        return former != null && (slot >= former.RecordCount || former.IsStale(slot, inUse));
    }

    /// <summary>
    /// True when a table copy holds a record whose fixup verifies and whose header names its own slot, which is what
    /// tells one copy from the other. A blank slot of either copy does neither, so an unused record counts in neither.
    /// </summary>
    private static bool NumberedFor(ReadOnlySpan<byte> record, uint slot)
    {
        // 48 is the smallest header holding the update sequence offset and the record number at
        // offset 44, so anything shorter cannot be checked.
        if (record.Length < 48 || !record.StartsWith("FILE"u8) || BinaryPrimitives.ReadUInt16LittleEndian(record[4..]) < 48 ||
            BinaryPrimitives.ReadUInt32LittleEndian(record[44..]) != slot) return false;
        int array = BinaryPrimitives.ReadUInt16LittleEndian(record[20..]);
        // The update sequence array has to lie inside the record and its first word must not be
        // all ones, which leaves blank or wiped slots out.
        return array >= 48 && array + 4 <= record.Length && BinaryPrimitives.ReadUInt32LittleEndian(record[array..]) != 0xFFFFFFFF;
    }

    /// The volume's serial number, four hex digits, a dash, four hex digits — the form `vol` prints.
    public string ReadVolumeSerial()
    {
        var boot = _reader.Read(0, 512);
        if (boot.Length < 80) return null;
        ulong raw = BitConverter.ToUInt64(boot, 72);
        // Zero serial means none was written, so no serial is reported.
        if (raw == 0) return null;
        uint lo = (uint)raw;
        // Only the low 32 bits are shown: 0x1A2B3C4D prints as 1A2B-3C4D.
        return $"{lo >> 16:X4}-{lo & 0xFFFF:X4}";
    }

    /// The volume's own label, which is a $VOLUME_NAME attribute in record 3.
    public string ReadVolumeLabel()
    {
        if (ReadRecord(VolumeRecord)?.Find(VolumeNameAttribute) is not { IsResident: true } attribute || attribute.Value is null or { Length: 0 }) return null;
        // The mask drops a trailing odd byte, so the UTF-16 decode never gets half a character.
        string name = System.Text.Encoding.Unicode.GetString(attribute.Value, 0, attribute.Value.Length & ~1).TrimEnd('\0');
        return name.Length > 0 ? name : null;
    }

    /// The file system version the volume was formatted with — 3.1 for anything made in the last twenty years.
    public string ReadNtfsVersion()
    {
        if (ReadRecord(VolumeRecord)?.Find(VolumeInformationAttribute) is not { IsResident: true, Value.Length: >= 10 } attribute) return null;
        // Byte 8 is the major version and byte 9 the minor, so bytes 3 and 1 give "3.1".
        return $"{attribute.Value[8]}.{attribute.Value[9]}";
    }

    /// A directory's name and where it lives, which is all a path needs.
    private readonly record struct FolderInfo(string Name, uint Parent, ushort ParentSequence, ushort Sequence, bool InUse)
    {
        /// <summary>
        /// Whether a parent reference with this sequence refers to this folder. Checking it keeps a folder name that was
        /// deleted and its number reused from being attached to something that never was that folder. A folder that is
        /// itself gone may carry a sequence one higher than the reference. Sequence 0 stands for "not recorded" and still links.
        /// </summary>
        public bool Matches(ushort sequence) => sequence == 0 || sequence == Sequence || (!InUse && (ushort)(sequence + 1) == Sequence);
    }

    /// <summary>
    /// Everything a candidate needs in order to be placed once its parent is known, when that parent has to be reached
    /// back up a chain of folders the walk reads later in the table.
    /// </summary>
    private sealed record Candidate(RecoverableFile File, uint Parent, ushort ParentSequence, uint Record, ushort Sequence, bool Named);

    /// <summary>One directory index and where its blocks come from — its own allocation attributes, or its attribute list.</summary>
    private sealed record IndexSource(uint Record, ushort Sequence, bool InUse, int BufferSize,
        List<NtfsAttribute> Allocation, NtfsAttribute List);

    /// <summary>What the volume still remembers about a record, whether from an index or the journal.</summary>
    private sealed record KnownName(string Name, int Rank, uint Parent, ushort ParentSequence,
        long Size, DateTime? Modified, bool IsDirectory, bool Stale, bool FromIndex, bool FromJournal, bool Deleted);

    /// <summary>
    /// The master file table, held as one small entry per record rather than one object per record. A volume has millions of
    /// records, so what is stored is a flag byte and the record's sequence number.
    /// </summary>
    private sealed class RecordTable
    {
        private const byte Seen = 1, InUse = 2, Directory = 4, Listed = 8;
        private readonly uint _limit;
        private ushort[] _sequence = [];
        private byte[] _flags = [];
        public RecordTable(uint limit) => _limit = limit;

        public void Set(uint record, ushort sequence, bool inUse, bool directory)
        {
            // Records at or beyond the limit, or past the largest array size, are silently
            // dropped, which keeps a damaged record number from allocating gigabytes.
            if (record >= _limit || record >= Array.MaxLength) return;
            Grow(record);
            // The resize can stop short of the record when the limit or the array maximum caps it,
            // so the index is checked again.
            if (record >= _flags.Length) return;
            _sequence[record] = sequence;
            _flags[record] = (byte)(Seen | (inUse ? InUse : 0) | (directory ? Directory : 0));
        }
        public void MarkListed(uint record) { if (record < _flags.Length) _flags[record] |= Listed; }
        public bool TryGet(uint record, out ushort sequence, out bool inUse, out bool directory, out bool listed)
        {
            sequence = 0; inUse = directory = listed = false;
            // A slot that was grown but never set has no Seen flag, so it reads as unknown rather
            // than as a free record with sequence 0.
            if (record >= _flags.Length || (_flags[record] & Seen) == 0) return false;
            sequence = _sequence[record]; inUse = (_flags[record] & InUse) != 0; directory = (_flags[record] & Directory) != 0; listed = (_flags[record] & Listed) != 0; return true;
        }
        private void Grow(uint record)
        {
            if (record < _flags.Length) return;
            // The table at least doubles, and never drops below 1024 entries, so growing costs
            // amortised constant time; it is always capped at the limit.
            long size = Math.Min(Math.Max(record + 1L, Math.Max(1024L, _flags.Length * 2L)), _limit);
            Array.Resize(ref _sequence, (int)Math.Min(size, Array.MaxLength));
            Array.Resize(ref _flags, (int)Math.Min(size, Array.MaxLength));
        }
    }

    /// <summary>
    /// Everything one pass over the table has to remember while it runs, gathered into one place so every helper works
    /// on the same state: which records have been read, which folder each folder is in, and the candidates still
    /// waiting for theirs.
    /// </summary>
    private sealed class PassState(uint recordLimit)
    {
        public RecordTable Table { get; } = new(recordLimit);
        public Dictionary<uint, FolderInfo> Directories { get; } = new();
        /// <summary>Candidates whose parent could not be resolved while the table was read; they are settled after the walk.</summary>
        public List<Candidate> Candidates { get; } = new();
        public Queue<RecoverableFile> Ready { get; } = new();
        /// <summary>
        /// Candidates gathered under the folder each is waiting for, when that folder is known by record and not yet read,
        /// so a folder being read can place them at once rather than every file being checked against every folder.
        /// </summary>
        public Dictionary<uint, List<Candidate>> Waiting { get; } = new();
        public int Listed { get; set; }

        /// <summary>Entries from directory index roots and record slack, offered to <see cref="Remembered"/> after the walk.</summary>
        public List<NtfsIndexEntry> RootEntries { get; } = new();
        public List<IndexSource> IndexSources { get; } = new();
        public Dictionary<(uint record, ushort sequence), KnownName> Remembered { get; } = new();
        public NtfsFileRecord Journal { get; set; }
        public long RecordsRead { get; set; }
        public int Nameless { get; set; }
    }

    /// <summary>
    /// Enumerates the deleted files of the table. An existing record is skipped before its name, size and data are even
    /// acted on, which roughly halves the work on a volume in normal use.
    /// </summary>
    public IEnumerable<RecoverableFile> EnumerateDeleted(Func<int> nextId, Action<long, byte[]> onProgress,
        CancellationToken cancellation) => Enumerate(nextId, onProgress, cancellation, false);

    /// <summary>
    /// Enumerates the volume's file system records. The walk only follows what the records say, so it does not touch
    /// a record's contents — which is what lets a 2 TB volume be listed in a few minutes instead of an hour.
    /// </summary>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]> onProgress,
        CancellationToken cancellation, bool includeExisting)
    {
        ArgumentNullException.ThrowIfNull(nextId);
        ArgumentNullException.ThrowIfNull(onProgress);

        // Loaded first rather than lazily: the walk consults the bitmap while it runs and cannot wait for a read.
        LoadBitmap();

        var pass = new PassState(RecordLimit);
        foreach (var file in WalkTable(pass, nextId, onProgress, cancellation, includeExisting)) yield return file;

        // A candidate whose parent was never read cannot be settled until every record has been read, because a folder
        // record read later can still name it as its parent.
        foreach (var waiting in pass.Waiting.Values) pass.Candidates.AddRange(waiting);
        pass.Waiting.Clear();
        AuditLog.Info("scan", $"MFT pass finished: {pass.RecordsRead:N0} records read, {pass.Directories.Count:N0} directories mapped, " +
            $"{pass.Listed + pass.Candidates.Count:N0} {(includeExisting ? "files" : "deleted files")} listed from their records, " +
            $"{pass.Listed:N0} of them while the table was read" + (pass.Nameless > 0 ? $", {pass.Nameless:N0} of them without a name of their own" : "") + ".");

        // The folder slack and the journal, after the walk: their stale entries give a name and a folder to a file the
        // MFT no longer names.
        foreach (var entry in pass.RootEntries) Remember(pass, entry, false);
        pass.RootEntries.Clear();
        // The indexes are read before the journal, so an index entry is stored first and a journal
        // entry of equal rank does not replace it.
        ReadIndexes(pass, onProgress, cancellation);
        ReadJournal(pass, onProgress, cancellation);

        foreach (var file in Assemble(pass, nextId, cancellation)) yield return file;
    }

    /// The highest record number a walk is told to trust, which bounds the record table it builds.
    private uint RecordLimit => (uint)Math.Clamp(RecordCount, 0, uint.MaxValue);

    /// <summary>
    /// One pass over the whole table, yielding files as the folder at the end of their chain turns up.
    /// </summary>
    private IEnumerable<RecoverableFile> WalkTable(PassState pass, Func<int> nextId, Action<long, byte[]> onProgress,
        CancellationToken cancellation, bool includeExisting)
    {
        long blockBytes = FileRecordSize * (long)RecordsPerBlock;
        long volumeEnd = VolumeEnd();
        uint number = 0;
        foreach (var extent in _mftExtents)
        {
            if (number >= RecordCount) break;
            // An extent is cut at the record count, so the mapped space past the table's recorded
            // size is never read.
            long extentRecords = Math.Min(extent.Length / FileRecordSize, RecordCount - number);
            uint extentFirst = number;
            if (extent.IsHole)
            {
                // A hole advances the record number by its size without a read, keeping later
                // numbers aligned with their slots.
                number = (uint)(extentFirst + extentRecords);
                continue;
            }

            // The extent is cut at the end of the file system, so a table that claims to run past
            // it reads only what lies inside.
            long usable = Math.Min(extentRecords * FileRecordSize, Math.Max(0, volumeEnd - extent.Offset));
            for (long done = 0; done < usable;)
            {
                cancellation.ThrowIfCancellationRequested();
                // Every block restarts the number from its place in the extent, so a skip or a
                // short read earlier can never shift later records' numbers.
                number = (uint)(extentFirst + done / FileRecordSize);
                int length = (int)Math.Min(blockBytes, usable - done);
                long offset = extent.Offset + done;
                var data = _reader.Read(offset, length);
                // Retrying is only worth it when the block is larger than one piece of 64 records.
                if (data.Length == 0 && length > FileRecordSize * RecordsPerSmallBlock)
                {
                    // A block that cannot be read whole is retried as smaller reads, so one bad sector costs a few
                    // records rather than the whole block.
                    data = ReadInPieces(offset, length);
                }
                if (data.Length == 0)
                {
                    AuditLog.Debug("scan", $"MFT block at {offset:N0} could not be read; skipped.");
                    // A block that cannot be read skips its records; the next block resets number
                    // from done anyway.
                    number += (uint)(length / FileRecordSize);
                }
                else
                {
                    // Only the first 16 bytes are passed to progress, not the block.
                    onProgress(offset, data.Length >= 16 ? data[..16] : data);
                    int at = 0;
                    while (at + FileRecordSize <= data.Length)
                    {
                        if (data[at] == 0x46 && data[at + 1] == 0x49 && data[at + 2] == 0x4C && data[at + 3] == 0x45) // "FILE"
                        {
                            var raw = data[at..(at + FileRecordSize)];
                            var record = NtfsRecord.Parse(raw, number, BytesPerSector);
                            // An extension record is reached through its base record, and acting on it alone both duplicates it
                            // and attributes a deleted file's clusters to whatever unrelated file reused that record number.
                            if (record is { BaseRecordNumber: 0 })
                            {
                                // Reading the former file system, only a record that names its own slot and lies where the
                                // current table holds nothing is its own; otherwise a record the table's map marks free is skipped.
                                bool wanted = IsBeforeFormat
                                    ? NumberedFor(raw, number) && FormerHolds(number, record.InUse)
                                    : !IsStale(number, record.InUse);
                                if (wanted)
                                {
                                    pass.RecordsRead++;
                                    pass.Table.Set(number, record.SequenceNumber, record.InUse, record.IsDirectory);
                                    VisitRecord(pass, record, raw, nextId, includeExisting);
                                }
                            }
                        }
                        at += FileRecordSize;
                        number++;
                    }
                    while (pass.Ready.TryDequeue(out var ready)) yield return ready;
                }
                // After a short read the offset advances only past the whole records read, so the
                // rest of the block is read again on the next turn.
                long wholeRead = data.Length / FileRecordSize * (long)FileRecordSize;
                done += data.Length > 0 && data.Length < length ? Math.Max(wholeRead, FileRecordSize) : blockBytes;
            }
            number = (uint)(extentFirst + extentRecords);
        }
    }

    /// The end of the file system's own space, which can be less than the partition it sits in and so is where reading has to stop.
    private long VolumeEnd()
    {
        // The end sector is the one past TotalSectors, hence the +1; a count that would overflow
        // is taken as having no end.
        long recorded = TotalSectors >= long.MaxValue / BytesPerSector - 1 ? long.MaxValue : (TotalSectors + 1) * BytesPerSector;
        return _reader.Length <= 0 ? recorded : Math.Min(recorded, _reader.Length);
    }

    /// <summary>
    /// Reads a block in pieces of 64 records once reading it whole has failed, so a failure costs those records rather
    /// than the whole block. Returns an empty array when no piece could be read.
    /// </summary>
    private byte[] ReadInPieces(long offset, int length)
    {
        var output = new byte[length];
        int pieceSize = FileRecordSize * RecordsPerSmallBlock;
        bool read = false;
        for (int at = 0; at < length; at += pieceSize)
        {
            int piece = Math.Min(pieceSize, length - at);
            var data = _reader.Read(offset + at, piece);
            if (data.Length == 0)
            {
                AuditLog.Debug("scan", $"MFT records at {offset + at:N0} could not be read; skipped.");
                continue;
            }
            // A piece that could not be read stays zeros, and no "FILE" signature is found there,
            // so its records are skipped rather than misparsed.
            Array.Copy(data, 0, output, at, Math.Min(data.Length, piece));
            read = true;
        }
        return read ? output : [];
    }

    /// <summary>
    /// Offers a record to whatever it makes known: a folder's name and index, or a file's name and extents. Nothing here
    /// reads file contents.
    /// </summary>
    private void VisitRecord(PassState pass, NtfsFileRecord record, byte[] raw, Func<int> nextId, bool includeExisting)
    {
        uint number = record.RecordNumber;
        var name = BestName(record);

        if (record.IsDirectory)
        {
            // A folder without a name is not mapped, so files beneath it are reached only through
            // the index or journal names after the walk.
            if (name != null)
            {
                pass.Directories[number] = new FolderInfo(name.Name, name.ParentRecord, name.ParentSequence, record.SequenceNumber, record.InUse);
                // Files waiting on this folder are placed as soon as it is read, instead of
                // waiting for the post-walk pass.
                if (pass.Waiting.Remove(number, out var waiting))
                {
                    // This folder was the wait, so its record now says where the files inside it are.
                    foreach (var waiter in waiting) Place(pass, waiter);
                }
            }
            // A folder's index is gathered whether it is in use or deleted; a deleted folder's
            // entries count as stale.
            HarvestDirectoryRecord(pass, record, raw);
            return;
        }

        // The change journal is reserved, has no name a user knows, and must never be offered as a candidate.
        if (name is { ParentRecord: ExtendRecord, Name: "$UsnJrnl" } && record.InUse) pass.Journal = record;
        if (record.InUse && !includeExisting) return;

        // Records 0-15 are the volume's own system files, never listed.
        if (number < 16)
        {
            return;
        }

        // An existing record without a name, or one of the $Extend metadata files, is never listed.
        if (record.InUse && name is null or { ParentRecord: ExtendRecord })
        {
            return;
        }

        // Deleted with no name in its own record: its names may live in extension records.
        name ??= NameFromExtensionRecords(record);

        if (name == null)
        {
            var unnamed = BuildCandidate(record, $"Record {number}", null, nextId, named: false);
            if (unnamed != null)
            {
                // A nameless candidate has parent 0 and is not placed now; Assemble names it from
                // the index or journal or puts it under the lost folder.
                pass.Candidates.Add(new(unnamed, 0, 0, number, record.SequenceNumber, false));
                pass.Table.MarkListed(number);
                pass.Nameless++;
            }
            return;
        }

        var file = BuildCandidate(record, name.Name, name.Modified, nextId, live: record.InUse && !IsBeforeFormat);
        if (file != null)
        {
            Place(pass, new(file, name.ParentRecord, name.ParentSequence, number, record.SequenceNumber, true));
            pass.Table.MarkListed(number);
        }
        else if (!record.InUse && record.LostAttributes)
        {
            // Its name survived but the part of the record that said where the content lay did not, so it is listed by
            // name only rather than left out.
            var reasons = new List<string>
            {
                "Found in the volume's master file table with its name and folder, but part of the record was torn — written by a different write than the rest — " +
                "and the part that said where its content lay is unreadable.",
                "It is listed so you can see it existed; recovering it gives a file of the size recorded with none of its content.",
            };
            Place(pass, new(NameOnly(name.Name, name.RealSize, name.Modified, reasons, nextId), name.ParentRecord, name.ParentSequence, number, record.SequenceNumber, true));
            pass.Table.MarkListed(number);
        }
    }

    /// <summary>
    /// Emits a candidate now if its parent chain already reaches the volume root, files it under the folder it is
    /// waiting for if that folder has not been read yet, and leaves it for the post-walk pass otherwise.
    /// </summary>
    private static void Place(PassState pass, Candidate candidate)
    {
        string path = PathFromTable(pass, candidate.Parent, candidate.ParentSequence, out var waitFor);
        if (path != null)
        {
            pass.Ready.Enqueue(candidate.File with { OriginalPath = path });
            pass.Listed++;
        }
        else if (waitFor is { } directory)
        {
            if (!pass.Waiting.TryGetValue(directory, out var waiting)) pass.Waiting[directory] = waiting = new();
            waiting.Add(candidate);
        }
        else
        {
            pass.Candidates.Add(candidate);
        }
    }

    /// <summary>
    /// Follows the parent chain through the folders read so far. Returns its path when the chain reaches the volume
    /// root (record 5), null otherwise. <paramref name="waitFor"/> is set only when the chain stopped at a folder the
    /// table has not read yet, which is the one case that might still resolve during the walk.
    /// </summary>
    private static string PathFromTable(PassState pass, uint parent, ushort parentSequence, out uint? waitFor)
    {
        waitFor = null;
        var remaining = new List<string>();
        var seen = new HashSet<uint>();
        uint current = parent;
        ushort expected = parentSequence;
        for (int guard = 0; guard < MaxPathDepth; guard++)
        {
            // Record 5 is the volume root, where every path ends.
            if (current == 5) return @"\" + JoinPath(remaining);
            // A loop in the chain of folders ends the walk without a path.
            if (!seen.Add(current)) return null;
            if (pass.Directories.TryGetValue(current, out var folder))
            {
                // A sequence mismatch means the folder number was reused, so the chain stops here
                // rather than borrowing a folder that was never this file's parent.
                if (!folder.Matches(expected)) return null;
                remaining.Add(folder.Name);
                uint parentOfFolder = folder.Parent;
                expected = folder.ParentSequence;
                current = parentOfFolder;
                continue;
            }
            // Not read yet: this is the one wait that may still resolve.
            if (!pass.Table.TryGet(current, out _, out _, out _, out _)) waitFor = current;
            return null;
        }
        return null;
    }

    /// <summary>
    /// Gathers what a folder's record says about the names it held: the entries of its index root and of the slack
    /// after the record's used part, and where its index allocation lies, to be read after the walk.
    /// </summary>
    private void HarvestDirectoryRecord(PassState pass, NtfsFileRecord record, byte[] raw)
    {
        uint number = record.RecordNumber;
        bool stale = !record.InUse;
        int? bufferSize = null;
        // Once a million entries are held, root and slack entries from further folders are
        // ignored.
        if (pass.RootEntries.Count < MaxRememberedNames)
        {
            if (record.Find(NtfsAttributeType.IndexRoot, "$I30") is { IsResident: true } root)
            {
                bufferSize = NtfsIndex.BufferSizeOf(root.Value);
                pass.RootEntries.AddRange(NtfsIndex.ParseRoot(root.Value, number, RecordLimit, stale));
            }
            // A torn record's slack may belong to another write, so only an intact one is read past its used size.
            if (record.TornSectors == 0)
            {
                pass.RootEntries.AddRange(NtfsIndex.ParseRecordSlack(raw, record.UsedSize, number, RecordLimit));
            }
        }

        bool hasAllocation = record.Attributes.Any(a => a.Type == NtfsAttributeType.IndexAllocation && a.Name == "$I30" && !a.IsResident);
        var list = record.Find(NtfsAttributeType.AttributeList);
        // A folder with only an attribute list is still recorded, since its index allocation may
        // sit in an extension record.
        if ((hasAllocation || list != null) && pass.IndexSources.Count < MaxIndexedDirectories)
        {
            // A buffer size from the folder's own index root is used ahead of the volume default.
            pass.IndexSources.Add(new IndexSource(number, record.SequenceNumber, record.InUse, bufferSize ?? IndexBufferSize,
                record.Attributes.Where(a => a.Type == NtfsAttributeType.IndexAllocation && a.Name == "$I30" && !a.IsResident).ToList(), list));
        }
    }

    /// <summary>
    /// The path of a folder chain, settled after the whole walk. A folder whose record was reused or never read is shown
    /// under the lost-folder placeholder rather than guessed at.
    /// </summary>
    private static string ResolvePath(PassState pass, uint parent, ushort parentSequence)
    {
        // A parent of 5 gives the root at once, with no chain to follow.
        if (parent == 5) return @"\";
        var parts = new List<string>();
        var seen = new HashSet<uint>();
        uint current = parent;
        ushort expected = parentSequence;
        for (int guard = 0; guard < MaxPathDepth; guard++)
        {
            if (current == 5) break;
            // A loop in the chain ends the path under the unresolved placeholder.
            if (!seen.Add(current)) return @"\[unresolved]\" + JoinPath(parts);
            // A folder whose sequence does not match is passed on to the remembered names, not
            // used.
            if (pass.Directories.TryGetValue(current, out var folder) && folder.Matches(expected)) { parts.Add(folder.Name); (current, expected) = (folder.Parent, folder.ParentSequence); continue; }
            // Known by name from an index or the journal even though its record has been given away since.
            if (pass.Remembered.TryGetValue((current, expected), out var known) && known.IsDirectory) { parts.Add(known.Name); (current, expected) = (known.Parent, known.ParentSequence); continue; }
            if (!pass.Table.TryGet(current, out _, out _, out _, out _)) return @"\" + LostFolder + @"\" + UnreadFolderName(current) + (parts.Count > 0 ? @"\" + JoinPath(parts) : "");
            // A folder read but neither named nor remembered leaves only the lost-folder
            // placeholder.
            return @"\" + LostFolder + @"\" + JoinPath(parts);
        }
        // A chain longer than 64 folders is cut there, and only the names gathered so far make up
        // the path.
        return @"\" + JoinPath(parts);
    }

    /// <summary>
    /// Stands in for a folder whose record the walk never read, so its real name is not known; it only shows where the
    /// folder list has a hole in it.
    /// </summary>
    internal static string UnreadFolderName(uint record) =>
        $"$Folder{record}";

    /// <summary>Joins folder names gathered from the innermost folder outward into a path.</summary>
    private static string JoinPath(List<string> parts)
    {
        var ordered = new List<string>(parts);
        ordered.Reverse();
        return string.Join('\\', ordered);
    }

    /// <summary>
    /// Every file record the volume still holds, existing and deleted alike, offered to a consumer one at a time.
    /// Returns how many records could not be read or parsed.
    /// </summary>
    internal long WalkRecords(Action<NtfsFileRecord> visit, Action<long> progress, CancellationToken cancellation)
    {
        long blockBytes = FileRecordSize * (long)RecordsPerBlock;
        long volumeEnd = VolumeEnd();
        uint number = 0;
        long unreadable = 0;
        foreach (var extent in _mftExtents)
        {
            if (number >= RecordCount) break;
            long extentRecords = Math.Min(extent.Length / FileRecordSize, RecordCount - number);
            uint extentFirst = number;
            if (extent.IsHole) { number = (uint)(extentFirst + extentRecords); continue; }
            long usable = Math.Min(extentRecords * FileRecordSize, Math.Max(0, volumeEnd - extent.Offset));
            for (long done = 0; done < usable;)
            {
                cancellation.ThrowIfCancellationRequested();
                number = (uint)(extentFirst + done / FileRecordSize);
                int length = (int)Math.Min(blockBytes, usable - done);
                long offset = extent.Offset + done;
                var data = _reader.Read(offset, length);
                // The same retry as in the scan walk, with the same 64-record pieces.
                if (data.Length == 0 && length > FileRecordSize * RecordsPerSmallBlock) data = ReadInPieces(offset, length);
                if (data.Length == 0)
                {
                    AuditLog.Debug("tree", $"MFT block at {offset:N0} could not be read; skipped.");
                    // An unreadable block counts every record it held as unreadable.
                    unreadable += length / FileRecordSize;
                    progress?.Invoke(number + length / FileRecordSize);
                }
                else
                {
                    int at = 0;
                    while (at + FileRecordSize <= data.Length)
                    {
                        if (data[at] == 0x46 && data[at + 1] == 0x49 && data[at + 2] == 0x4C && data[at + 3] == 0x45) // FILE
                        {
                            var raw = data[at..(at + FileRecordSize)];
                            var record = NtfsRecord.Parse(raw, number, BytesPerSector);
                            if (record != null) visit(record); else unreadable++;
                        }
                        else if (data[at] == 0x42 && data[at + 1] == 0x41 && data[at + 2] == 0x41 && data[at + 3] == 0x44) // BAAD
                            unreadable++;
                        at += FileRecordSize; number++;
                    }
                    progress?.Invoke(number);
                }
                // As in the scan walk, a short read advances only past the whole records read, so
                // the rest of the block is read again on the next turn.
                long wholeRead = data.Length / FileRecordSize * (long)FileRecordSize;
                if (data.Length > 0 && wholeRead == 0) unreadable++;
                done += data.Length > 0 && data.Length < length ? Math.Max(wholeRead, FileRecordSize) : blockBytes;
            }
            number = (uint)(extentFirst + extentRecords);
        }
        return unreadable;
    }

    /// <summary>
    /// The best name an extension record carries, for a deleted record whose own $FILE_NAME is gone. At most sixteen
    /// extension records are consulted, and each must name this record as its base.
    /// </summary>
    private NtfsFileName NameFromExtensionRecords(NtfsFileRecord record)
    {
        if (record.Find(NtfsAttributeType.AttributeList) is not { } attribute) return null;
        // The list is usually resident; a fragmented one is a non-resident attribute whose runs hold the same entries.
        byte[] list = attribute.IsResident ? attribute.Value : ReadAttributeContent(attribute, MaxAttributeListBytes);
        NtfsFileName chosen = null;
        var checked_ = new HashSet<uint>();
        foreach (var (type, _, _, reference) in NtfsRecord.ParseAttributeList(list))
        {
            if (type != NtfsAttributeType.FileName || reference == record.RecordNumber || !checked_.Add(reference)) continue;
            // References past sixteen are still added to the set but no longer read, which caps
            // the reads on a long or damaged list.
            if (checked_.Count > 16) continue;
            var extension = ReadRecord(reference);
            // The base reference is checked: a table reuses record numbers constantly, and the reference decides.
            if (extension?.BaseRecordNumber != record.RecordNumber) continue;
            // Ties keep the first name found; only a strictly higher rank replaces it.
            if (BestName(extension) is { } name && (chosen == null || name.Rank > chosen.Rank)) chosen = name;
        }
        return chosen;
    }

    /// <summary>
    /// Directory index blocks, read once the table is walked for the names they still hold. An index's entries are in its
    /// allocation, and the stale ones in its slack outlive the records they named.
    /// </summary>
    private void ReadIndexes(PassState pass, Action<long, byte[]> onProgress, CancellationToken cancellation)
    {
        if (pass.IndexSources.Count == 0) return;

        // Read them in on-disk order: one ordered sweep costs far less head movement than reading folder by folder.
        // Chunked rather than per buffer, so one read covers many buffers.
        var regions = new List<(long cluster, long length, long vcn, IndexSource source)>();
        foreach (var source in pass.IndexSources)
        {
            cancellation.ThrowIfCancellationRequested();
            var parts = new List<NtfsAttribute>(source.Allocation);
            if (source.List != null) parts.AddRange(GatherFromAttributeList(source.List, NtfsAttributeType.IndexAllocation, "$I30", source.Record));
            if (parts.Count == 0) continue;
            // Each directory is read up to a cap of its own.
            long total = Math.Min(parts.Max(p => Math.Max(p.RealSize, 0L)), MaxIndexBytesPerDirectory);
            long cluster = 0;
            var runs = new List<NtfsRun>();
            runs.AddRange(parts.OrderBy(p => p.StartingVcn).SelectMany(p => p.Runs));
            foreach (var extent in ToExtents(runs))
            {
                if (cluster >= total) break;
                long length = Math.Min(extent.Length, total - cluster);
                // A region shorter than one buffer cannot hold a whole index buffer and is
                // skipped; holes are skipped too.
                if (!extent.IsHole && length >= source.BufferSize) regions.Add((extent.Offset, length, cluster, source));
                cluster += extent.Length;
            }
        }
        // Sorting by disk offset turns the regions into one sweep from the start of the volume to
        // its end.
        regions.Sort((a, b) => a.cluster.CompareTo(b.cluster));

        // A chunk is the whole number of buffers that fits in 1 MiB, at least one: a 4096-byte
        // buffer gives 256 buffers, 1,048,576 bytes.
        static int ChunkFor(int bufferSize) => Math.Max(bufferSize, 1024 * 1024 / bufferSize * bufferSize);

        // Stopped at a volume-wide cap: the sweep reads in the on-disk order it was handed.
        long budget = MaxIndexBytes;
        long volumeEnd = VolumeEnd();
        int buffersRead = 0, staleFound = 0;
        foreach (var (cluster, length, vcn, source) in regions)
        {
            if (budget <= 0) { AuditLog.Info("scan", $"Directory index slack: the {MaxIndexBytes / (1024 * 1024):N0} MB read limit " +
                $"was reached; the remaining indexes were not read."); break; }
            int bufferSize = source.BufferSize;
            // The length is cut to the budget and to the end of the volume, then rounded down to
            // whole buffers.
            long clusterLength = Math.Min(Math.Min(length, budget), Math.Max(0, volumeEnd - cluster)) / bufferSize * bufferSize;
            for (long done = 0; done < clusterLength;)
            {
                cancellation.ThrowIfCancellationRequested();
                int piece = (int)Math.Min(ChunkFor(bufferSize), clusterLength - done);
                var data = _reader.Read(cluster + done, piece);
                // The budget is charged for what was asked for, so failed reads still count toward
                // the 256 MiB cap.
                budget -= piece;
                // A failed chunk is skipped whole; its buffers are not tried again on their own.
                if (data.Length == 0) { done += ChunkFor(bufferSize); continue; }
                onProgress(cluster + done, data.Length >= 16 ? data[..16] : data);
                for (int at = 0; at + bufferSize <= data.Length; at += bufferSize)
                {
                    // at2 is this buffer's position within the directory's index; its cluster and
                    // 512-byte sector numbers go to the parser.
                    long at2 = vcn + done + at;
                    var buffer = data[at..(at + bufferSize)];
                    buffersRead++;
                    foreach (var entry in NtfsIndex.ParseBuffer(buffer, BytesPerSector, source.Record, RecordLimit,
                        (at2 / ClusterSize, at2 / 512), !source.InUse))
                    {
                        if (entry.Stale) staleFound++;
                        Remember(pass, entry, false);
                    }
                }
                done += ChunkFor(bufferSize);
            }
        }
        AuditLog.Info("scan", $"Directory indexes: {buffersRead:N0} buffers of {pass.IndexSources.Count:N0} folders read; " +
            $"{staleFound:N0} stale entries found in their slack.");
    }

    /// <summary>
    /// Offers a name and size to the store, keeping the best of what is known about a record rather than whatever arrived
    /// last. A higher-ranked name wins, and between equal ones an index entry beats the journal.
    /// </summary>
    private static void Remember(PassState pass, NtfsIndexEntry entry, bool fromJournal)
    {
        // A file the table holds live under this very reference needs nothing from outside it; a folder is still kept for
        // the paths it gives.
        if (pass.Table.TryGet(entry.FileRecord, out var finalSequence, out bool inUse, out _, out _) && inUse &&
            finalSequence == entry.FileSequence && !entry.Name.IsDirectory) return;
        var key = (entry.FileRecord, entry.FileSequence);
        var name = entry.Name;
        if (pass.Remembered.TryGetValue(key, out var current))
        {
            // Between equal ranks an index entry replaces a journal one, never the other way
            // round.
            bool better = name.Rank > current.Rank || (name.Rank == current.Rank && current.FromJournal && !fromJournal);
            pass.Remembered[key] = (better ? current with { Name = name.Name, Rank = name.Rank, Parent = name.ParentRecord,
                    ParentSequence = name.ParentSequence, Size = fromJournal ? current.Size : Math.Max(current.Size, name.RealSize),
                    Modified = name.Modified ?? current.Modified }
                : current with { Size = fromJournal ? current.Size : Math.Max(current.Size, name.RealSize) }) with
                {
                    Stale = current.Stale && entry.Stale, FromIndex = current.FromIndex || !fromJournal,
                    FromJournal = current.FromJournal && fromJournal, IsDirectory = current.IsDirectory || name.IsDirectory,
                };
            return;
        }
        // A new reference past a million names is dropped, but one already stored can still be
        // improved.
        if (pass.Remembered.Count >= MaxRememberedNames) return;
        pass.Remembered[key] = new(name.Name, name.Rank, name.ParentRecord, name.ParentSequence,
            fromJournal ? 0 : Math.Max(0, name.RealSize), name.Modified, name.IsDirectory, entry.Stale, !fromJournal, fromJournal, false);
    }

    /// <summary>
    /// The change records $UsnJrnl logged, which can be the only place a deleted file's recent name and folder survive.
    /// Keeps the most recent name per record and notes which records were deleted, reading only the allocated ranges of
    /// the journal's most recent 256 MiB.
    /// </summary>
    private void ReadJournal(PassState pass, Action<long, byte[]> onProgress, CancellationToken cancellation)
    {
        var journal = pass.Journal;
        if (journal == null) return;
        var parts = journal.FindAll(NtfsAttributeType.Data, "$J").Where(a => !a.IsResident).ToList();
        if (journal.Find(NtfsAttributeType.AttributeList) is { } list)
            parts.AddRange(GatherFromAttributeList(list, NtfsAttributeType.Data, "$J", journal.RecordNumber));
        if (parts.Count == 0) return;
        long total = parts.Max(p => Math.Max(p.RealSize, 0L));
        var runs = new List<NtfsRun>();
        runs.AddRange(parts.OrderBy(p => p.StartingVcn).SelectMany(p => p.Runs));
        var extents = ToExtents(runs);
        var allocated = new List<(long logical, long cluster, long length)>();
        long covered = 0;
        foreach (var extent in extents)
        {
            if (covered >= total) break;
            long length = Math.Min(extent.Length, total - covered);
            if (!extent.IsHole) allocated.Add((covered, extent.Offset, length));
            covered += extent.Length;
        }
        // Only the last 256 MiB of the journal's logical size is read, since older records come
        // first and the newest lie at the end.
        long cap = Math.Max(0, total - MaxJournalBytes);
        long volumeEnd = VolumeEnd();
        var latest = new Dictionary<(uint record, ushort sequence), NtfsUsnEntry>();

        // Only the allocated ranges are read; the journal's discarded clusters are sparse and skipped outright.
        var deleted = new HashSet<(uint record, ushort sequence)>();
        long scanned = 0;
        int records = 0;
        foreach (var (logical, cluster, length) in allocated)
        {
            // A range that ends before that cut-off is skipped whole, and one that straddles it
            // starts at the cut-off.
            long from = Math.Max(logical, cap);
            if (from >= logical + length) continue;
            var carry = Array.Empty<byte>();
            // Reading is cut where the volume ends, measured from this range's own cluster
            // position.
            long clusterLimit = Math.Min(logical + length, logical + Math.Max(0, volumeEnd - cluster));
            // 4 MiB chunks, carrying the bytes after the last complete record so one straddling a boundary is still read.
            for (long done = from; done < clusterLimit;)
            {
                cancellation.ThrowIfCancellationRequested();
                int piece = (int)Math.Min(JournalChunk, clusterLimit - done);
                var data = _reader.Read(cluster + (done - logical), piece);
                // A failed read drops the carried bytes, because they cannot be joined to bytes
                // not read next to them.
                if (data.Length == 0) { carry = Array.Empty<byte>(); done += piece; continue; }
                onProgress(cluster + (done - logical), data.Length >= 16 ? data[..16] : data);
                scanned += data.Length;
                byte[] window = carry.Length == 0 ? data : [.. carry, .. data];
                int parsed = NtfsUsnJournal.Parse(window, window.Length, RecordLimit, entry =>
                {
                    records++;
                    var key = (entry.FileRecord, entry.FileSequence);
                    // A deletion is noted even when the name is not kept, so a name from an
                    // earlier entry can still be marked deleted.
                    if (entry.IsDelete) deleted.Add(key);
                    // An old name never replaces the name a record was later given.
                    if (entry.IsOldName && latest.ContainsKey(key)) return;
                    if (latest.Count >= MaxRememberedNames && !latest.ContainsKey(key)) return;
                    latest[key] = entry;
                });
                int consumed = window.Length - parsed;
                // Up to 1 KiB of unparsed tail is carried into the next chunk; a larger remainder
                // is taken to be padding, not a split record, and dropped.
                carry = consumed > 0 && consumed <= 1024 ? window[parsed..] : [];
                // The position moves by what was read, so a short read is followed by a read of
                // the rest.
                done += data.Length;
            }
        }

        foreach (var ((record, sequence), entry) in latest)
        {
            var name = new NtfsFileName(entry.Name, NtfsNamespace.Win32, entry.ParentRecord, entry.ParentSequence,
                0, entry.Time, entry.IsDirectory ? 0x10000000u : 0u, default);
            Remember(pass, new(record, sequence, name, true), fromJournal: true);
            // The deleted mark is set after Remember, since Remember never sets it itself.
            if (deleted.Contains((record, sequence)) && pass.Remembered.TryGetValue((record, sequence), out var known))
                pass.Remembered[(record, sequence)] = known with { Deleted = true };
        }

        AuditLog.Info("scan", $"Change journal: {scanned / (1024 * 1024):N0} MB read, {records:N0} records, " +
            $"{latest.Count:N0} files and folders named, {deleted.Count:N0} deletions logged.");
    }

    /// <summary>
    /// Settles the candidates the walk could not place, naming nameless records from what the indexes and the journal
    /// remember, and then lists the deleted files known only from those: by name, folder and size, with no content.
    /// </summary>
    private IEnumerable<RecoverableFile> Assemble(PassState pass, Func<int> nextId, CancellationToken cancellation)
    {
        var gone = new HashSet<(uint record, ushort sequence)>();
        int fromIndex = 0, fromJournal = 0, nameless = 0;
        foreach (var candidate in pass.Candidates)
        {
            cancellation.ThrowIfCancellationRequested();
            var (file, parent, parentSequence, record, sequence, named) = candidate;
            string resolvedPath = null;
            if (!named)
            {
                // The record's own name is gone but an index or the journal still names it, so it is listed under that name.
                if (LookUp(pass, record, sequence) is { } found && found.Item1 is { IsDirectory: false } known)
                {
                    // The key is noted so the same remembered name is not listed again on its own
                    // below.
                    gone.Add(found.Item2);
                    nameless++;
                    parent = known.Parent; parentSequence = known.ParentSequence;
                    file = file with
                    {
                        Name = known.Name,
                        Modified = file.Modified ?? known.Modified,
                        ConfidenceReasons = [.. file.ConfidenceReasons, known.FromIndex
                            ? "Its record no longer holds its name; the name and folder were read from a stale entry left in its folder's index."
                            : "Its record no longer holds its name; the name and folder were read from the volume's change journal."],
                    };
                }
                else
                {
                    file = file with
                    {
                        Name = file.Name + SniffExtension(file),
                        ConfidenceReasons = [.. file.ConfidenceReasons, "Its record no longer holds its name or its folder, so it is named by its MFT record number."],
                    };
                    // A record with no name anywhere keeps its record-number name and is placed
                    // under the lost folder, not under a guessed one.
                    resolvedPath = @"\" + LostFolder;
                }
            }
            yield return file with { OriginalPath = resolvedPath ?? ResolvePath(pass, parent, parentSequence) };
        }

        // The names only an index or the journal remembers, after every record-backed file is settled.
        var listed = new HashSet<(uint parent, ushort parentSequence, string name, long size)>();
        foreach (var ((record, sequence), known) in pass.Remembered)
        {
            cancellation.ThrowIfCancellationRequested();
            // A folder has no content of its own, and a name already given to a nameless record is not listed twice.
            if (known.IsDirectory || gone.Contains((record, sequence))) continue;
            // Only a deletion the journal logged, or a stale index entry, says the file is gone.
            if (known.FromJournal ? !known.Deleted : !known.Stale) continue;
            // System files and the $Extend metadata are never listed.
            if (record < 16 || known.Parent == ExtendRecord) continue;
            // A file the table still holds under this reference, or already listed from its own record, is not a lost one.
            if (pass.Table.TryGet(record, out var standing, out bool inUse, out bool directory, out bool wasListed) &&
                ((inUse && standing == sequence) ||
                 (!inUse && !directory && (standing == sequence || standing == sequence + 1)) ||
                 (wasListed && standing == sequence))) continue;
            // The same name, folder and size is listed once, however many references remember it.
            if (!listed.Add((known.Parent, known.ParentSequence, known.Name.ToUpperInvariant(), known.Size))) continue;

            var reasons = new List<string>();
            if (!known.FromIndex)
            {
                reasons.Add("Known only from the volume's change journal, which logged its deletion with its name and folder.");
                reasons.Add("Its MFT record has since been given to another file, and neither its size nor where its content lay survives anywhere. It is listed so " +
                            "you can see it existed; there is no content to recover.");
            }
            else
            {
                reasons.Add("Known from a stale entry left in the index of the folder it was in, which still holds its name, size and dates.");
                reasons.Add("Its MFT record has since been given to another file, so where its content lay is no longer recorded. It is listed so you can " +
                            "see it existed; recovering it gives a file of the right size with none of its content.");
            }
            if (known.FromIndex) fromIndex++; else fromJournal++;
            // A journal name carries no size, so it is listed with size 0 and no extents.
            var nameOnly = NameOnly(known.Name, known.FromIndex ? known.Size : 0, known.Modified, reasons, nextId);
            yield return nameOnly with { OriginalPath = ResolvePath(pass, known.Parent, known.ParentSequence) };
        }

        if (fromIndex + fromJournal + nameless > 0)
        {
            AuditLog.Info("scan", $"From directory index slack and the change journal: {nameless:N0} nameless records named, " +
                $"{fromIndex:N0} deleted files listed from index entries, {fromJournal:N0} from the journal alone.");
        }
    }

    /// <summary>
    /// What is remembered about a reference, under its own sequence or the one before it, with the key it was found under.
    /// </summary>
    private static (KnownName, (uint record, ushort sequence))? LookUp(PassState pass, uint record, ushort sequence)
    {
        if (pass.Remembered.TryGetValue((record, sequence), out var known)) return (known, (record, sequence));
        // A deleted record's sequence is one past the one its index entry or journal record carried.
        if (pass.Remembered.TryGetValue((record, (ushort)(sequence - 1)), out var reused)) return (reused, (record, (ushort)(sequence - 1)));
        return null;
    }

    /// <summary>
    /// A file known only by its name and place, because where its content lay is recorded nowhere that survives. It is
    /// listed rather than left out, with the reason recorded first.
    /// </summary>
    private static RecoverableFile NameOnly(string name, long size, DateTime? modified, List<string> reasons,
        Func<int> nextId)
    {
        // A negative size is treated as 0, so no negative hole is created.
        size = Math.Max(0, size);
        reasons.Insert(0, "Name Only: only the name, folder and dates of this deleted file are known; where its content lay is recorded nowhere that survives.");
        return new()
        {
            Id = nextId(), Name = name, SizeInBytes = size, DataOffset = 0,
            Extents = size > 0 ? [DataExtent.Hole(size)] : [], Modified = modified,
            Exists = false, Method = DiscoveryMethod.FileSystemRecord, Confidence = RecoveryConfidence.Unknown,
            ConfidenceReasons = reasons,
        };
    }

    /// <summary>
    /// For a record whose name has been lost, the first bytes of its content let the file's real type be told, so a
    /// nameless file gets a matching extension at least.
    /// </summary>
    private string SniffExtension(RecoverableFile file)
    {
        byte[] head;
        try
        {
            // Only the first 64 bytes are sniffed, matching the read of a non-resident file's
            // first extent.
            if (file.ResidentData is { } resident) head = resident.Length > 64 ? resident[..64] : resident;
            else if (file.Extents.FirstOrDefault(e => !e.IsHole) is { Length: > 0 } first) head = _reader.Read(first.Offset, 64);
            else return "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }

        // Signatures shorter than three bytes are left out, and the longest matching header wins,
        // so a specific type beats a general one.
        var signature = SignatureCatalog.All.Where(s => s.Header.Length >= 3 && s.MatchesAt(head, 0)).OrderByDescending(s => s.Header.Length).FirstOrDefault();
        return signature is not null ? "." + signature.Extension : "";
    }

    private static NtfsFileName BestName(NtfsFileRecord record)
    {
        NtfsFileName best = null;
        foreach (var attribute in record.FindAll(NtfsAttributeType.FileName))
        {
            var candidate = NtfsRecord.ParseFileName(attribute.Value);
            if (candidate is not null && (best is null || candidate.Rank > best.Rank)) best = candidate;
        }
        return best;
    }

    private RecoverableFile BuildCandidate(NtfsFileRecord record, string name, DateTime? nameModified, Func<int> nextId,
        bool live = false, bool named = true)
    {
        var data = record.Find(NtfsAttributeType.Data);
        var list = record.Find(NtfsAttributeType.AttributeList);
        // A record with neither data nor an attribute list has no content to point at and is not a
        // candidate.
        if (data == null && list == null) return null;

        var provenance = new List<string> { live ? "A live file, listed in the volume's master file table with its full name, " +
            "its size and the exact position of its content."
            : named ? "Found in the volume's master file table, which still holds its full name, its size and the exact position of its content."
            : "Found in the volume's master file table, which still holds its size and the exact position of its content." };
        if (IsBeforeFormat) provenance.Insert(0, BeforeFormatReason);
        if (record.TornSectors > 0) provenance.Add($"{record.TornSectors:N0} of its record's sectors were torn — written by a " +
            $"different write than the rest — so only what lay in the intact sectors was used.");

        var modified = nameModified;
        if (record.Find(NtfsAttributeType.StandardInformation) is { } standard &&
            NtfsRecord.ModifiedFromStandardInformation(standard.Value) is { } standardModified)
        {
            // The time in standard information is used ahead of the one in the file name whenever
            // it can be read.
            modified = standardModified;
        }

        // A file stored with no clusters of its own: its data is part of the record itself and can be returned as it stands.
        if (data is not null && data.IsResident)
        {
            var content = data.Value ?? [];
            // An empty resident stream is not listed.
            if (content.Length == 0) return null;
            provenance.Add("The file was small enough for NTFS to keep its content inside its own record, so no cluster on the volume had to survive for it to come back whole.");
            return new()
            {
                Id = nextId(), Name = name, SizeInBytes = content.Length, DataOffset = 0,
                ResidentData = content, Modified = modified, Exists = live, Method = DiscoveryMethod.FileSystemRecord,
                Confidence = record.TornSectors > 0 ? RecoveryConfidence.Good : RecoveryConfidence.Excellent, ConfidenceReasons = provenance,
            };
        }

        var parts = new List<NtfsAttribute>();
        if (data != null) parts.Add(data);
        if (list != null) parts.AddRange(GatherFromAttributeList(list, NtfsAttributeType.Data,
            string.Empty, record.RecordNumber));
        if (parts.Count == 0) return null;

        // The size comes from the largest part; only the first part of an attribute usually holds
        // the real size, the others hold 0.
        long size = parts.Max(p => p.RealSize);
        if (size <= 0) return null;

        // Parts are joined in VCN order so the extents follow the file's logical order.
        var runs = parts.OrderBy(p => p.StartingVcn).SelectMany(p => p.Runs).ToList();
        var extents = ToExtents(runs);
        if (extents.Count == 0) return null;

        long covered = extents.Sum(e => e.Length);
        if (covered <= 0) return null;

        var first = parts.OrderBy(p => p.StartingVcn).First();
        var confidence = AssessCandidate(name, size, covered, extents, first, provenance, live);
        if (confidence == null)
        {
            // Every cluster belongs to another file now: the name and size are known, there is just nothing left to return.
            confidence = RecoveryConfidence.Unknown;
            provenance.Insert(0, "Overwritten: every cluster of this deleted file now belongs to another file.");
            // The counter is never reset, so it grows across enumerations on the same volume.
            Overwritten++;
            AuditLog.Debug("scan", $"'{name}' is fully overwritten; listed as such.");
        }

        // A torn sector means this record was written over a crash, so it is not trusted as fully as an intact one.
        if (record.TornSectors > 0 && confidence == RecoveryConfidence.Excellent) confidence = RecoveryConfidence.Good;

        return new()
        {
            Id = nextId(),
            Name = name,
            SizeInBytes = size,
            DataOffset = extents.FirstOrDefault(e => !e.IsHole)!.Offset,
            Extents = extents,
            Compression = first.IsCompressed && CompressionUnitBytes(first) is { } unit ? new() { Type = 1009, UnitSize = unit } : null,
            Modified = modified,
            Exists = live,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence.Value,
            ConfidenceReasons = provenance,
        };
    }

    /// <summary>
    /// The length of one compression unit, which is what an NTFS compressed attribute is laid out in, or null when the
    /// attribute's own figures cannot describe one. These cannot be taken on trust: the figures live in a record that may
    /// have been written over, so a unit above 1 MiB is refused.
    /// </summary>
    private int? CompressionUnitBytes(NtfsAttribute attribute)
    {
        int shift = attribute.CompressionUnitShift;
        // A shift outside 1 to 8 or a cluster above 64 KiB gives no unit: 4 KiB clusters with
        // shift 4 give 64 KiB units.
        if (shift is < 1 or > 8 || ClusterSize is <= 0 or > 65536) return null;
        long unit = (long)ClusterSize << shift;
        // Any unit above 1 MiB is refused.
        return unit > 1024 * 1024 ? null : (int)unit;
    }

    /// <summary>How many deleted files were found with every cluster given to another file.</summary>
    public int Overwritten { get; private set; }

    /// <summary>
    /// The confidence a file is listed with, and the reasons for it, decided from what its record and the volume's
    /// allocation bitmap say about its content. Null means every cluster now belongs to another file.
    /// </summary>
    private RecoveryConfidence? AssessCandidate(string name, long size, long covered, List<DataExtent> extents,
        NtfsAttribute attribute, List<string> reasons, bool live = false)
    {
        int fragments = extents.Count(e => !e.IsHole);
        if (fragments > 1) reasons.Add($"The record lists all {fragments:N0} fragments of this file, so they are reassembled in " +
            $"their original order rather than assumed to be contiguous.");

        var (verdict, totalClusters, reused) = AssessContent(size, covered, extents, attribute, live);
        // Encryption and a bad compression unit are judged first, since the clusters of such a
        // file cannot be matched to its content.
        switch (verdict)
        {
            case NtfsContentVerdict.Encrypted:
                reasons.Add("The file is EFS-encrypted. Its clusters can be read, but what comes back is ciphertext and " +
                    "needs the original account's key — recovering the bytes is not the same as recovering the file.");
                return RecoveryConfidence.Partial;
            case NtfsContentVerdict.BadCompressionUnit:
                reasons.Add($"The file is NTFS-compressed, but its record gives a compression unit ({ClusterSize:N0}-byte clusters, " +
                    $"shift {attribute.CompressionUnitShift}) that NTFS never writes, so it cannot be decompressed; its clusters are written out as they are.");
                return RecoveryConfidence.Partial;
        }

        if (attribute.IsCompressed) reasons.Add("The file is NTFS-compressed; it is decompressed as it is recovered, " +
            "compression unit by compression unit.");

        switch (verdict)
        {
            case NtfsContentVerdict.Truncated:
                reasons.Add($"The run list accounts for {covered:N0} of its {size:N0} bytes; the rest of the record is missing, so expect a truncated file.");
                return RecoveryConfidence.Partial;
            case NtfsContentVerdict.Live:
                reasons.Add("The file is still allocated, so its content is exactly where the record says.");
                return RecoveryConfidence.Excellent;
            case NtfsContentVerdict.BitmapUnknown:
                reasons.Add("The volume's allocation bitmap could not be read, so whether anything has since claimed these clusters is unknown.");
                return RecoveryConfidence.Good;
            case NtfsContentVerdict.AllReused:
                reasons.Add($"Every one of the {totalClusters:N0} clusters it occupied has since been given to other files, so what lies where its content was is " +
                    $"most likely another file's.");
                reasons.Add("It is listed so you can see it existed; expect it not to open.");
                // Null tells BuildCandidate to list the file as fully overwritten.
                return null;                                // every byte belongs to another file, so no confidence applies
            case NtfsContentVerdict.PartlyReused:
                reasons.Add($"{reused:N0} of the {totalClusters:N0} clusters it occupied have since been given to other files, so that much of its content is gone.");
                reasons.Add("Expect a partial or damaged result.");
                AuditLog.Debug("scan", $"'{name}' overlaps {reused} reallocated clusters; marked partial.");
                return RecoveryConfidence.Partial;
        }

        // An initialized size below the real size means the tail reads back as zeros; it is only a
        // note, not a change of confidence.
        if (attribute.InitializedSize > 0 && attribute.InitializedSize < size)
        {
            reasons.Add($"Only the first {attribute.InitializedSize:N0} bytes were ever written; the rest was " +
                "allocated but never filled, and reads back as zeros.");
        }
        reasons.Add($"Every one of the {totalClusters:N0} clusters it occupied is still free, so nothing has overwritten it.");
        return RecoveryConfidence.Excellent;
    }

    /// <summary>
    /// What a file's own record and the volume's allocation bitmap together say about its content, decided here and
    /// nowhere else so the restore's own checks and the confidence a file is listed with can never disagree. Compression
    /// and encryption both restructure the clusters a file occupies, so they are judged before the bitmap is consulted.
    /// </summary>
    private (NtfsContentVerdict verdict, long totalClusters, long reused) AssessContent(long size, long covered, List<DataExtent> extents,
        NtfsAttribute attribute, bool live)
    {
        if (attribute.IsEncrypted) return (NtfsContentVerdict.Encrypted, 0, 0);
        if (attribute.IsCompressed && CompressionUnitBytes(attribute) == null) return (NtfsContentVerdict.BadCompressionUnit, 0, 0);
        // Truncation is checked before the live case, so even an allocated file with too few runs
        // is Partial.
        if (covered < size) return (NtfsContentVerdict.Truncated, 0, 0);
        // A file still allocated has its own record's exact positions, so the bitmap has nothing to add.
        if (live) return (NtfsContentVerdict.Live, 0, 0);
        if (_bitmap.Length == 0) return (NtfsContentVerdict.BitmapUnknown, 0, 0);

        long total = 0, reused = 0;
        foreach (var extent in extents)
        {
            if (extent.IsHole) continue;                    // a hole is, by construction, unwritten and so free
            long firstCluster = extent.Offset / ClusterSize;
            // An extent length is always a whole number of clusters, since ToExtents built it from
            // cluster counts.
            long clusters = extent.Length / ClusterSize;
            total += clusters;
            reused += CountInUse(firstCluster, clusters);
        }

        // A file with no allocated clusters has a total of 0 and so is Intact, not AllReused.
        if (total > 0 && reused == total) return (NtfsContentVerdict.AllReused, total, reused);
        if (reused > 0) return (NtfsContentVerdict.PartlyReused, total, reused);
        return (NtfsContentVerdict.Intact, total, reused);
    }

    /// <summary>
    /// What the parts of a deleted data stream say about its content, judged the same way a listed file's is.
    /// <paramref name="parts"/> are the stream's attribute in its own record together with those in its extension
    /// records; the bitmap is loaded if nothing read it first. A stream with no size or no clusters is NoContent.
    /// </summary>
    internal NtfsContentVerdict AssessDeletedData(IReadOnlyList<NtfsAttribute> parts)
    {
        if (parts.Count == 0) return NtfsContentVerdict.NoContent;
        EnsureBitmap();
        long size = 0;
        var first = parts[0];
        foreach (var part in parts)
        {
            size = Math.Max(size, part.RealSize);
            // The part with the lowest VCN carries the compression and encryption flags used for
            // judging.
            if (part.StartingVcn < first.StartingVcn) first = part;
        }
        if (size <= 0) return NtfsContentVerdict.NoContent;
        var extents = parts.Count == 1 ? ToExtents(parts[0].Runs) : ToExtents(
            [.. parts.OrderBy(p => p.StartingVcn).SelectMany(p => p.Runs)]);
        long covered = 0;
        foreach (var extent in extents) covered += extent.Length;
        if (covered <= 0) return NtfsContentVerdict.NoContent;
        // A deleted stream is always judged against the bitmap, never as live.
        return AssessContent(size, covered, extents, first, false).verdict;
    }
}
