/*
 * Opens a ReFS 3.x volume through an ISectorReader and turns its metadata into RecoverableFile
 * entries. TryOpen checks the boot sector and hands over to ReadCheckpoints, which settles the
 * container map, the object table and, where readable, the next-older checkpoint's object table.
 * Every later metadata read goes through ReadPage, ParseNode and LeafRows. Enumerate then walks
 * folder tables from the root and builds each file with BuildFile; it gathers deleted-file
 * candidates through Stash from three sources and builds them against the merged byte ranges of
 * live files. The steps share mutable instance state: the container map, the object tables, the
 * set of live page clusters and one page-read budget. Enumerate's live walk therefore has to
 * finish before the block sweep, which depends on the live page set.
 */
using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// Recovery of files from a Resilient File System (ReFS) 3.x volume.
///
///   - The superblock sits in cluster 30 and names up to eight checkpoints; the newest checkpoint
///     whose object table holds the root directory (object 1536) is the one read.
///   - Every metadata object is a B+tree of "MSB+" pages; a child page is named by a reference
///     that carries the child's first cluster number.
///   - Virtual cluster numbers pass through the checkpoint's container table; without one they
///     are taken as physical clusters.
///
/// Live files are found by walking the folder tables from the root directory.  Deleted files are
/// taken from rows still held in the unused space of live folder pages, in the previous
/// checkpoint's copy of a folder table, and in folder-table pages the live tree no longer links,
/// found by a bounded sweep of the metadata bands around the live pages.  A deleted file whose
/// clusters all belong to live files is not listed.  The volume is only read.
/// </summary>
public sealed class RefsVolume
{
    // ------------------------------------------------------------------
    // On-disk structures
    // ------------------------------------------------------------------

    private const int PageHeaderSize = 80;
    /// <summary>
    /// Cluster number of the superblock, read with ReadClusters directly, without passing through
    /// the container map.
    /// </summary>
    private const long SuperblockCluster = 30;
    /// <summary>
    /// Length of a page reference. OpenTable first tries a reference at ReferenceSize - 16 (offset
    /// 32), and object-table rows whose value is shorter than this are skipped.
    /// </summary>
    private const int ReferenceSize = 48;

    /// <summary>
    /// Positions in a checkpoint's list of table reference offsets: entry 0 leads to the object
    /// table and entry 7 to the container table.
    /// </summary>
    private const int CheckpointObjects = 0;
    private const int CheckpointContainers = 7;

    /// <summary>
    /// Folder ids from 0x600 upwards are followed as child directories. The object 0x500 table is
    /// where ReadLabel looks for a row keyed 0x510.
    /// </summary>
    private const ulong RootDirectoryId = 0x600;
    private const ulong VolumeInformationId = 0x500;
    private const ulong VolumeNameKey = 0x510;
    private const ulong FirstDirectoryId = 0x600;

    /// <summary>
    /// Value of the first 16 bits of a folder-table key that marks a directory entry, and the two
    /// entry types read from the next 16 bits.
    /// </summary>
    private const ushort KeyDirectoryEntry = 48;
    private const ushort EntryFile = 1;
    private const ushort EntryDirectory = 2;

    /// <summary>
    /// Attribute type of the data stream looked for among a file row's embedded rows, and the row
    /// flag bit that says the stream's value is a run table rather than inline content.
    /// </summary>
    private const uint AttributeData = 0x80;
    private const ushort RowNonResident = 0x0008;

    /// <summary>
    /// Node flag bit set on inner nodes, whose rows reference child pages instead of holding
    /// entries.
    /// </summary>
    private const byte NodeInner = 1;

    /// <summary>
    /// Limits that bound work on damaged metadata: tree and folder depth, rows per node, runs per
    /// file, checkpoint and table counts, container-map size, and the sweep's band count, byte
    /// budget and page pool. MaxRunsPerFile also sets the sweep's read size, 1 MiB divided by the
    /// cluster size, e.g. 256 clusters at 4 KiB.
    /// </summary>
    private const int MaxTreeDepth = 16;
    private const int MaxFolderDepth = 256;
    private const int MaxRowsPerNode = 16384;
    private const int MaxRunsPerFile = 1 << 20;
    private const int MaxCheckpoints = 8;
    private const int MaxCheckpointTables = 64;
    private const int MaxContainers = 4096 * 1024;
    private const int MaxSweepBands = 64;
    private const long MaxSweepBytes = 1L << 30;
    private const int MaxOrphanPages = 200_000;

    private readonly ISectorReader _reader;

    private RefsVolume(ISectorReader reader)
    {
        _reader = reader;
    }

    /// <summary>Gets the ReFS major version (3 on every volume this engine can read).</summary>
    public int MajorVersion { get; private init; }
    /// <summary>Gets the ReFS minor version.</summary>
    public int MinorVersion { get; private init; }
    /// <summary>Gets the bytes-per-sector the volume was formatted with.</summary>
    public int BytesPerSector { get; private init; }
    /// <summary>Gets the cluster size in bytes.</summary>
    public int ClusterSize { get; private init; }
    /// <summary>Gets the total number of clusters on the volume.</summary>
    public long TotalClusters { get; private init; }
    /// <summary>Gets the number of clusters per container (a virtual cluster number divided by it gives its container).</summary>
    public long ClustersPerContainer { get; private init; }
    /// <summary>Gets the size of one metadata page, in bytes.</summary>
    public int PageSize { get; private init; }
    /// <summary>Gets the volume label, when the checkpoint still holds one.</summary>
    public string? Label { get; private set; }
    /// <summary>Gets how many bytes the boot sector declares.</summary>
    public long DeclaredLength { get; private init; }

    /// <summary>Gets the name shown on the results screen ("ReFS").</summary>
    public string Kind => "ReFS";
    /// <summary>Gets the ReFS version, e.g. <c>"3.12"</c>.</summary>
    public string Version => $"{MajorVersion}.{MinorVersion}";

    /// <summary>Gets a one-line description, for the drive list and the audit log.</summary>
    public string Detail =>
        $"ReFS {Version} · {VolumeProbe.FormatSize(ClusterSize)} clusters · " +
        $"{_objects.Count:N0} objects";
    /// <summary>
    /// Object table of the chosen checkpoint, keyed by object id. Each value is a copy of that
    /// object's row value, holding its root page reference. It starts empty so Detail can be read
    /// before a checkpoint is chosen.
    /// </summary>
    private Dictionary<ulong, byte[]> _objects = new();

    /// <summary>Gets how many deleted files were not listed because every one of their clusters
    /// now belongs to a live file. A file that is only <em>partly</em> overwritten is not counted
    /// here: it is still listed, marked Partial, since part of it may still be intact.</summary>
    public int Overwritten { get; private set; }
    /// <summary>
    /// Container map from the value at the start of each container-table row to a physical first
    /// cluster; Translate looks it up by virtual cluster divided by ClustersPerContainer. When
    /// empty, virtual clusters are used as physical ones.
    /// </summary>
    private readonly Dictionary<ulong, long> _containers = new();
    /// <summary>
    /// Object table of the checkpoint with the next lower clock, kept only when it yields at least
    /// one object. It is read through the container map of the chosen checkpoint.
    /// </summary>
    private Dictionary<ulong, byte[]>? _previousObjects;
    /// <summary>
    /// _pageLimit is set once in TryOpen. _pageBudget drops by one on every ReadPage call and is
    /// refilled from the limit when Enumerate starts.
    /// </summary>
    private long _pageLimit;
    private long _pageBudget;
    /// <summary>
    /// First physical clusters of metadata pages read with recording on: object-table loads, the
    /// live folder walk and live files' embedded trees. The block sweep skips these clusters and
    /// picks its bands from them.
    /// </summary>
    private readonly HashSet<long> _livePages = new();
    /// <summary>
    /// Clusters per metadata page: 4 for 4 KiB clusters (16 KiB pages), 1 for 64 KiB clusters.
    /// </summary>
    private int ClustersPerPage => PageSize / ClusterSize;

    /// <summary>Says why a ReFS volume this engine could not read is one it cannot.</summary>
    public static string NotReadReason(byte[] bootSector)
    {
        ArgumentNullException.ThrowIfNull(bootSector);
        // Bytes 40 and 41 hold the major and minor version, as in TryOpen; a shorter buffer cannot
        // reach them.
        if (bootSector.Length < 42)
        {
            return "Resilient File System. It is recognised, but its boot sector is damaged.";
        }

        int major = bootSector[40];
        int minor = bootSector[41];
        // A major version of 3 passes TryOpen's version check, so the failure lies in the
        // checkpoints or the object table.
        return major != 3
            ? $"ReFS {major}.{minor}. It is recognised, but only ReFS 3.x (Windows Server 2016, Windows 10 and later) is read by this version; a Deep Scan finds its files by content."
            : $"ReFS {major}.{minor}. It is recognised, but its checkpoints or object table could not be read; a Deep Scan finds its files by content.";
    }

    /// <summary>Opens a ReFS volume.</summary>
    /// <returns>The volume, or <c>null</c> when the boot sector is not ReFS.</returns>
    public static RefsVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // The signature checks want "ReFS" at offset 3 and "FSRS" at offset 16. A read shorter
        // than 512 bytes is treated as not ReFS.
        byte[] boot = reader.Read(0, 512);
        if (boot.Length < 512 || Ascii(boot, 3, 4) != "ReFS" || Ascii(boot, 16, 4) != "FSRS")
        {
            return null;
        }

        int major = boot[40];
        int minor = boot[41];
        if (major != 3)
        {
            AuditLog.Info("scan", $"ReFS {major}.{minor} on {reader.DevicePath}: only ReFS 3.x is read.");
            return null;
        }

        // Geometry comes from offsets 32 (bytes per sector), 36 (sectors per cluster), 24 (total
        // sectors) and 64 (the container value). Only 4 KiB and 64 KiB clusters pass, e.g. 512 × 8
        // = 4096 or 4096 × 16 = 65536.
        uint bytesPerSector = U32(boot, 32);
        uint sectorsPerCluster = U32(boot, 36);
        if (bytesPerSector is not (512 or 1024 or 2048 or 4096)
            || sectorsPerCluster is 0 or > 128)
        {
            return null;
        }

        long clusterSize = (long)bytesPerSector * sectorsPerCluster;
        if (clusterSize is not (4096 or 65536))
        {
            return null;
        }

        ulong totalSectors = U64(boot, 24);
        // The upper bound keeps totalSectors × bytesPerSector, and that product plus one sector,
        // within a long.
        if (totalSectors == 0 || totalSectors > (ulong)(long.MaxValue / bytesPerSector - 1))
        {
            return null;
        }

        // totalClusters holds the volume's byte length here, and the initialiser divides it by the
        // cluster size. For example, 2,097,152 sectors × 512 B = 1 GiB, which is 262,144 clusters
        // of 4 KiB.
        long totalClusters = (long)totalSectors * bytesPerSector;
        ulong clustersPerContainer = U64(boot, 64);
        // A zero container value falls back to 16384 clusters. Otherwise the value is divided by
        // the cluster size and capped at 2^40, and a quotient of 0 rejects the volume.
        long clusters = clustersPerContainer == 0 ? 16384 : (long)Math.Min(clustersPerContainer / (ulong)clusterSize, 1UL << 40);
        if (clusters <= 0)
        {
            return null;
        }

        var volume = new RefsVolume(reader)
        {
            MajorVersion = major,
            MinorVersion = minor,
            BytesPerSector = (int)bytesPerSector,
            ClusterSize = (int)clusterSize,
            TotalClusters = totalClusters / clusterSize,
            ClustersPerContainer = clusters,
            PageSize = (int)Math.Max(16384, clusterSize),
            DeclaredLength = totalClusters + bytesPerSector
        };

        // The page budget allows one read per page the volume could hold plus 64, clamped to
        // 64..8,000,000. For example, 262,144 clusters / 4 clusters per page + 64 = 65,600 reads.
        // Checkpoint loading spends from this same budget before Enumerate refills it.
        volume._pageLimit = Math.Clamp(volume.TotalClusters / Math.Max(1, volume.ClustersPerPage) + 64, 64, 8_000_000);
        volume._pageBudget = volume._pageLimit;
        return volume.ReadCheckpoints() ? volume : null;
    }

    private bool ReadCheckpoints()
    {
        byte[]? superblock = ReadClusters(SuperblockCluster, 1);
        if (superblock == null || Ascii(superblock, 0, 4) != "SUPB")
        {
            return false;
        }

        // The superblock holds a U32 offset at 0x70 and a U32 count at 0x74 for a list of 8-byte
        // checkpoint cluster numbers. A count outside 1..8, an offset below 0x50 or a list running
        // past the cluster rejects the volume.
        uint references = U32(superblock, 0x70);
        uint referenceCount = U32(superblock, 0x74);
        if (referenceCount > MaxCheckpoints || referenceCount == 0 || references < 0x50 || references + referenceCount * 8 > superblock.Length)
        {
            return false;
        }

        var checkpoints = new List<Checkpoint>();
        for (int index = 0; index < referenceCount; index++)
        {
            // Zero or out-of-range checkpoint clusters, and clusters not starting with "CHKP", are
            // skipped rather than failing the whole volume.
            ulong cluster = U64(superblock, (int)references + index * 8);
            if (cluster == 0 || cluster >= (ulong)TotalClusters)
            {
                continue;
            }

            byte[]? data = ReadClusters((long)cluster, 1);
            if (data == null || Ascii(data, 0, 4) != "CHKP" || data.Length < 0x94)
            {
                continue;
            }

            // A checkpoint carries a U32 table count at 0x90, followed by that many U32 offsets at
            // 0x94, each locating a page reference inside the checkpoint cluster. An offset below
            // 0x50, or one whose 48-byte reference would overrun, is stored as -1 so later table
            // indexes keep their positions.
            uint tables = U32(data, 0x90);
            if (tables > MaxCheckpointTables || tables == 0 || 0x94 + tables * 4UL > (ulong)data.Length)
            {
                continue;
            }

            var referenceOffsets = new List<int>();
            for (int table = 0; table < tables; table++)
            {
                uint pageOffset = U32(data, 0x94 + table * 4);
                referenceOffsets.Add(pageOffset >= 0x50 && pageOffset + ReferenceSize <= data.Length ? (int)pageOffset : -1);
            }

            // The U64 at 0x60 is the clock that orders the checkpoints.
            checkpoints.Add(new Checkpoint(
                Cluster: (long)cluster,
                Clock: U64(data, 0x60),
                Data: data,
                Tables: referenceOffsets));
        }

        // Checkpoints are tried newest first. The container table is loaded before the object
        // table because object-table pages are addressed by virtual clusters. The map is cleared
        // first so a failed attempt leaves no entries behind for the next one.
        foreach (Checkpoint checkpoint in checkpoints.OrderByDescending(c => c.Clock))
        {
            _containers.Clear();
            if (checkpoint.Tables.Count > CheckpointContainers && checkpoint.Tables[CheckpointContainers] >= 0)
            {
                LoadContainers(checkpoint.Data, checkpoint.Tables[CheckpointContainers]);
            }

            int objectsPage = checkpoint.Tables[CheckpointObjects];
            if (objectsPage < 0)
            {
                continue;
            }

            // A checkpoint counts only if its object table contains the root directory; otherwise
            // the next older one is tried.
            Dictionary<ulong, byte[]> objects = LoadObjects(checkpoint.Data, objectsPage, recordPages: true);
            if (!objects.ContainsKey(RootDirectoryId))
            {
                continue;
            }

            _objects = objects;

            // The previous checkpoint's object table can still name folders the live tree no
            // longer links.
            Checkpoint? previous = checkpoints.Where(c => c.Clock < checkpoint.Clock).OrderByDescending(c => c.Clock).FirstOrDefault();
            // The previous table is loaded without recording its pages as live, so the block sweep
            // can still pick them up when they lie in a swept band.
            if (previous is not null && previous.Tables[CheckpointObjects] >= 0)
            {
                Dictionary<ulong, byte[]> oldObjects = LoadObjects(previous.Data, previous.Tables[CheckpointObjects], recordPages: false);
                if (oldObjects.Count > 0)
                {
                    _previousObjects = oldObjects;
                }
            }

            // ReadLabel looks its table up in _objects, so it runs only after _objects is set.
            Label = ReadLabel();
            AuditLog.Info("scan", $"ReFS {Version} volume on {_reader.DevicePath}: {ClusterSize:N0} B clusters, {TotalClusters:N0} clusters, " +
                $"checkpoint clock {checkpoint.Clock:N0}, {_objects.Count:N0} objects, {_containers.Count:N0} containers" +
                (_previousObjects is null ? "." : ", previous checkpoint readable too."));
            return true;
        }

        AuditLog.Info("scan", $"ReFS {Version} on {_reader.DevicePath}: none of {checkpoints.Count} checkpoint(s) leads to a readable object table.");
        return false;
    }

    private void LoadContainers(byte[] checkpoint, int referenceAt)
    {
        // The container table's pages are read with physical cluster numbers, because the map that
        // would translate them is still being built.
        Page? table = ReadPage(checkpoint, referenceAt, physical: true);
        if (table == null)
        {
            return;
        }

        var visited = new HashSet<long>();
        foreach ((byte[] data, Row row) in LeafRows(table.Data, table.Node, true, visited))
        {
            // A row value under 160 bytes cannot hold the mapped cluster at +144. A mapping past
            // the volume end is dropped, and loading stops once MaxContainers (4,194,304) entries
            // are held.
            if (row.ValueLength < 160)
            {
                continue;
            }

            ulong firstVirtual = U64(data, row.Value);
            ulong mapped = U64(data, row.Value + 144);
            if (mapped < (ulong)TotalClusters)
            {
                _containers[firstVirtual] = (long)mapped;
                if (_containers.Count >= MaxContainers)
                {
                    return;
                }
            }
        }
    }

    private Dictionary<ulong, byte[]> LoadObjects(byte[] checkpoint, int referenceAt, bool recordPages)
    {
        var objects = new Dictionary<ulong, byte[]>();
        // When recording, every object-table page read here joins _livePages; the previous
        // checkpoint's table is loaded with recording off.
        var record = recordPages ? _livePages : null;
        Page? table = ReadPage(checkpoint, referenceAt, physical: false, record: record);
        if (table == null)
        {
            return objects;
        }

        var visited = new HashSet<long>();
        foreach ((byte[] data, Row row) in LeafRows(table.Data, table.Node, false, visited, record))
        {
            // The key carries the object id in bytes 8..15. The value is copied out so it outlives
            // the page buffer, and a repeated id keeps the last row read.
            if (row.KeyLength < 16 || row.ValueLength < ReferenceSize)
            {
                continue;
            }

            ulong id = U64(data, row.Key + 8);
            objects[id] = data[row.Value..(row.Value + row.ValueLength)];
        }

        return objects;
    }

    private string? ReadLabel()
    {
        Page? table = OpenTable(_objects, VolumeInformationId, null);
        if (table == null)
        {
            return null;
        }

        // The visited set is fresh for each call, so child pages are deduplicated only within this
        // one walk.
        foreach ((byte[] data, Row row) in LeafRows(table.Data, table.Node, false, []))
        {
            if (row.KeyLength < 8 || U64(data, row.Key) != VolumeNameKey)
            {
                continue;
            }

            // The value is UTF-16, so its length is rounded down to an even number. The first row
            // with the label key decides the result: a length of 0 or over 512 bytes, an all-blank
            // name or a name with control characters gives no label.
            int length = row.ValueLength & ~1;
            if (length <= 0 || length > 512)
            {
                return null;
            }

            string text = Encoding.Unicode.GetString(data, row.Value, length).TrimEnd('\0').Trim();
            return text.Length > 0 && !text.Any(char.IsControl) ? text : null;
        }

        return null;
    }

    private byte[]? ReadClusters(long lcn, int count)
    {
        // A range starting before cluster 0 or ending past TotalClusters is refused. A short read
        // from the device gives null rather than a partial buffer.
        if (lcn < 0 || lcn > TotalClusters - count)
        {
            return null;
        }

        byte[] data = _reader.Read(lcn * ClusterSize, count * ClusterSize);
        return data.Length == count * ClusterSize ? data : null;
    }

    private long? Translate(ulong virtualLcn)
    {
        // With no container map, a virtual cluster is taken as physical as long as it lies on the
        // volume.
        if (_containers.Count == 0)
        {
            return virtualLcn < (ulong)TotalClusters ? (long)virtualLcn : null;
        }

        // With 16384 clusters per container, virtual cluster 40,000 is container 2 at offset
        // 7,232. If container 2 maps to cluster 100,000, the result is 107,232. An unmapped
        // container, or a result past the volume end, gives null.
        ulong containerIndex = virtualLcn / (ulong)ClustersPerContainer;
        if (!_containers.TryGetValue(containerIndex, out long containerFirst))
        {
            return null;
        }

        ulong offset = virtualLcn % (ulong)ClustersPerContainer;
        return (ulong)containerFirst + offset < (ulong)TotalClusters ? containerFirst + (long)offset : null;
    }

    private Page? ReadPage(byte[] source, int referenceAt, bool physical, HashSet<long>? record = null)
    {
        // Every page this method reads counts against one budget, so a damaged or looping tree
        // cannot send the walk on far more reads than the volume could ever need.
        if (referenceAt < 0 || referenceAt + 32 > source.Length || _pageBudget-- <= 0)
        {
            return null;
        }

        int clustersPerPage = ClustersPerPage;
        var data = new byte[PageSize];
        // A zero first cluster number marks an empty reference.
        ulong first = U64(source, referenceAt);
        if (first == 0)
        {
            return null;
        }

        long firstPhysical = -1;
        // The reference starts with up to four cluster numbers, one for each cluster of the page.
        // A zero entry, or any cluster past the fourth, is taken to follow on from the first.
        for (int index = 0; index < clustersPerPage; index++)
        {
            ulong wanted = index < 4 ? U64(source, referenceAt + index * 8) : 0;
            if (wanted == 0)
            {
                wanted = first + (ulong)index;
            }

            // Physical reads use the number as it stands; otherwise it goes through Translate. Any
            // cluster that cannot be translated or read fails the whole page.
            long? cluster = physical ? wanted < (ulong)TotalClusters ? (long)wanted : null : Translate(wanted);
            if (cluster is not { } physicalCluster)
            {
                return null;
            }

            byte[]? chunk = ReadClusters(physicalCluster, 1);
            if (chunk == null)
            {
                return null;
            }

            Array.Copy(chunk, 0, data, index * ClusterSize, ClusterSize);
            if (index == 0)
            {
                firstPhysical = physicalCluster;
            }
        }

        // The page must start with "MSB+" and its node, after the 80-byte header, must parse. Only
        // then is its first physical cluster recorded; that cluster identifies the page in visited
        // sets.
        if (Ascii(data, 0, 4) != "MSB+")
        {
            return null;
        }

        Node? node = ParseNode(data, PageHeaderSize, PageSize - PageHeaderSize);
        if (node == null)
        {
            return null;
        }

        record?.Add(firstPhysical);
        return new Page(data, node, firstPhysical);
    }

    private static Node? ParseNode(byte[] b, int start, int length)
    {
        if (start < 0 || length < 36 || (long)start + length > b.Length)
        {
            return null;
        }

        // The node opens with a U32 header size. Header data runs from the U16 at +4 (clamped to
        // 40 when out of range) up to that size, and file rows keep their size and time there. The
        // node header follows at block: the row-area bounds at +0 and +4, level and flags at +12
        // and +13, and the row-offset table's position and count at +16 and +20.
        int nodeEnd = start + length;
        uint headerSize = U32(b, start);
        if (headerSize < 4 || headerSize > length - 32)
        {
            return null;
        }

        int block = start + (int)headerSize;
        int headerData = 0;
        int headerDataLength = 0;
        if (headerSize >= 40)
        {
            int headerStart = U16(b, start + 4);
            if (headerStart < 40 || headerStart > headerSize)
            {
                headerStart = 40;
            }

            headerData = start + headerStart;
            headerDataLength = (int)headerSize - headerStart;
        }

        uint nodeTotal = U32(b, block);
        uint nodeFree = U32(b, block + 4);
        byte flags = b[block + 13];
        byte level = b[block + 12];
        uint tableOffset = U32(b, block + 16);
        uint rowCount = U32(b, block + 20);
        long nodeSpan = nodeEnd - block;

        // Rows must lie between nodeTotal and nodeFree, both inside the node. The offset table
        // must also fit in the node and hold at most MaxRowsPerNode entries.
        if (nodeTotal < 32 || nodeFree < nodeTotal || nodeFree > nodeSpan)
        {
            return null;
        }

        if (tableOffset < 32 || tableOffset > nodeSpan || rowCount > (nodeSpan - tableOffset) / 4 || rowCount > MaxRowsPerNode)
        {
            return null;
        }

        var rows = new List<Row>((int)rowCount);
        var claimed = new HashSet<int>();
        for (int index = 0; index < rowCount; index++)
        {
            // Only the low 16 bits of each table entry are the row offset. Entries outside the row
            // area or at an unparsable row are dropped, and two entries at the same offset yield
            // one row.
            int offset = (int)U32(b, block + (int)tableOffset + index * 4) & 0xFFFF;
            if (offset < nodeTotal || offset >= nodeFree)
            {
                continue;
            }

            Row? row = ReadRow(b, block + offset, block + (int)nodeFree);
            if (row is { } real && claimed.Add(real.Start))
            {
                rows.Add(real);
            }
        }

        var slack = new List<Row>();
        // The row area is then walked by row length from its start. Rows the offset table does not
        // list become slack, which is where deleted rows are looked for. The walk stops at the
        // first length under 16 or past the area, so rows after a damaged one are not seen.
        int cursor = block + (int)nodeTotal;
        int end = block + (int)nodeFree;
        for (int n = 0; cursor + 16 <= end && n < MaxRowsPerNode; n++)
        {
            uint rowLength = U32(b, cursor);
            if (rowLength < 16 || rowLength > end - cursor)
            {
                break;
            }

            if (!claimed.Contains(cursor) && ReadRow(b, cursor, end) is { } row)
            {
                slack.Add(row);
            }

            cursor += (int)rowLength;
        }

        return new Node(flags, level, headerData, headerDataLength, rows, slack);
    }

    private static Row? ReadRow(byte[] b, int at, int limit)
    {
        if (at < 0 || at + 16 > limit)
        {
            return null;
        }

        uint rowLength = U32(b, at);
        if (rowLength < 16 || rowLength > limit - at)
        {
            return null;
        }

        // A row's first 16 bytes hold its length, key offset and length, flags, and value offset
        // and length. A non-empty key or value must start after those 16 bytes and end within the
        // row. The offsets returned are absolute positions in the buffer.
        int keyOffset = U16(b, at + 4);
        int keyLength = U16(b, at + 6);
        ushort flags = U16(b, at + 8);
        int valueOffset = U16(b, at + 10);
        int valueLength = U16(b, at + 12);

        if (keyLength > 0 && (keyOffset < 16 || keyOffset + keyLength > rowLength))
        {
            return null;
        }

        if (valueLength > 0 && (valueOffset < 16 || valueOffset + valueLength > rowLength))
        {
            return null;
        }

        return new Row(at, at + keyOffset, keyLength, flags, at + valueOffset, valueLength);
    }

    private IEnumerable<(byte[] Data, Row Row)> LeafRows(byte[] rootData, Node root, bool physical, HashSet<long> visited, HashSet<long>? record = null)
    {
        // The walk is depth-first with an explicit stack, and children are pushed in reverse so
        // they come off in row order. It is lazy, so pages are read only as the caller consumes
        // rows, and each read spends page budget.
        var pending = new Stack<(byte[] Data, Node Node, int Depth)>();
        pending.Push((rootData, root, 0));
        while (pending.Count > 0)
        {
            (byte[] data, Node node, int depth) = pending.Pop();
            if (!node.IsInner)
            {
                foreach (Row row in node.Rows)
                {
                    yield return (data, row);
                }

                continue;
            }

            // Inner nodes at MaxTreeDepth are not expanded, so their subtrees are not listed.
            if (depth >= MaxTreeDepth)
            {
                continue;
            }

            for (int index = node.Rows.Count - 1; index >= 0; index--)
            {
                Row row = node.Rows[index];
                // A child reference needs the 32 bytes ReadPage checks. The visited set, keyed by
                // first physical cluster, stops a page linked twice from being walked twice.
                if (row.ValueLength < 32)
                {
                    continue;
                }

                Page? child = ReadPage(data, row.Value, physical, record);
                if (child != null && visited.Add(child.FirstCluster))
                {
                    pending.Push((child.Data, child.Node, depth + 1));
                }
            }
        }
    }

    private Page? OpenTable(Dictionary<ulong, byte[]> objects, ulong id, HashSet<long>? record)
    {
        // The object-table value is first tried as a page reference at offset 32 when it is at
        // least 80 bytes long. If that fails, it is read from offset 0 when it is at least 48
        // bytes long.
        if (!objects.TryGetValue(id, out byte[]? reference))
        {
            return null;
        }

        if (reference.Length >= PageHeaderSize && ReadPage(reference, ReferenceSize - 16, false, record) is { } direct)
        {
            return direct;
        }

        return reference.Length < ReferenceSize ? null : ReadPage(reference, 0, false, record);
    }

    // ------------------------------------------------------------------
    // File enumeration
    // ------------------------------------------------------------------

    private static readonly long MaxFileTime = DateTime.MaxValue.ToFileTimeUtc();

    /// <summary>
    /// Lists the files this engine can read off a ReFS volume: every live file (its folder-table
    /// row and its data runs), and deleted files whose rows are still held in the unused space of
    /// a live folder page, in the previous checkpoint's copy of a folder table, or in a folder-table
    /// page the live tree no longer links.
    /// </summary>
    public IEnumerable<RecoverableFile> Enumerate(
        Func<int> nextId,
        Action<long, byte[]> onProgress,
        CancellationToken cancellation,
        bool includeExisting)
    {
        // The budget is refilled here, so each enumeration gets its own page budget. As an
        // iterator, this body runs only when enumeration begins, and Overwritten is meaningful
        // only once it has run to its end.
        _pageBudget = _pageLimit;
        Overwritten = 0;
        // folders maps each live child folder id to its parent and name for PathOf. existing holds
        // upper-cased names per folder, so a deleted candidate sharing a live file's name is not
        // listed. livePageData collects live files' byte ranges for the overwrite check.
        var folders = new Dictionary<ulong, Folder>();
        var existing = new HashSet<(ulong Folder, string Name)>();
        var livePageData = new List<(long Start, long End)>();
        var candidates = new Dictionary<(ulong Folder, string Name), Candidate>();
        var lostFolders = new Dictionary<ulong, Folder>();
        int liveFound = 0;
        int folders_ = 0;
        var pending = new Stack<(ulong Folder, int Depth)>();
        // The root is marked visited before the walk starts, so a folder row pointing back to it
        // is not followed.
        var visited = new HashSet<ulong> { RootDirectoryId };
        pending.Push((RootDirectoryId, 0));

        while (pending.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            (ulong id, int depth) = pending.Pop();
            // Live folder pages are recorded in _livePages, which the block sweep later excludes.
            Page? table = OpenTable(_objects, id, _livePages);
            if (table == null)
            {
                continue;
            }

            folders_++;
            // Progress receives the table's byte offset and its first 16 bytes.
            onProgress(table.FirstCluster * ClusterSize, table.Data[0..Math.Min(16, table.Data.Length)]);
            var tableVisited = new HashSet<long> { table.FirstCluster };

            // Keep each leaf node too, so its unused space can be read for rows the folder no
            // longer lists.
            var leaves = new List<(byte[] Data, Node Node)>();
            foreach ((byte[] data, Row row) in LeafRowsWithNodes(table, tableVisited, _livePages, leaves))
            {
                if (Entry(data, row) is not { } entry)
                {
                    continue;
                }

                if (entry.Type == EntryDirectory)
                {
                    if (row.ValueLength < 8)
                    {
                        continue;
                    }

                    // A directory row's value starts with the child folder's id. Ids below the
                    // root's, and ones already seen, are not followed. Folders at MaxFolderDepth
                    // are named, but their contents are not walked.
                    ulong child = U64(data, row.Value);
                    if (child >= RootDirectoryId && visited.Add(child))
                    {
                        folders[child] = new Folder(id, entry.Name);
                        if (depth + 1 < MaxFolderDepth)
                        {
                            pending.Push((child, depth + 1));
                        }
                    }

                    continue;
                }

                if (entry.Type != EntryFile)
                {
                    continue;
                }

                // The name is recorded before BuildFile, so a live name hides deleted rows even
                // when its own row cannot be built.
                existing.Add((id, entry.Name.ToUpperInvariant()));
                var live = BuildFile(data, row, entry.Name, PathOf(id, folders, lostFolders), live: true, nextId, null);
                if (live == null)
                {
                    continue;
                }

                // Every live file's extents are collected whether or not includeExisting lets the
                // file be yielded, because deleted candidates are checked against them.
                foreach (DataExtent extent in live.Extents)
                {
                    if (!extent.IsHole)
                    {
                        livePageData.Add((extent.Offset, extent.Offset + extent.Length));
                    }
                }

                liveFound++;
                if (!includeExisting)
                {
                    continue;
                }

                yield return live;
            }

            // Rows left in the unused space of this folder's own live pages.
            foreach ((byte[] data, Node node) in leaves)
            {
                foreach (Row row in node.Slack)
                {
                    // Slack rows are stamped with their page's clock, so Stash can prefer the
                    // newest copy of a name.
                    Stash(data, row, id, Clock(data), "the unused space of a live page of its folder's table", ref candidates, ref lostFolders);
                }
            }
        }

        // The previous checkpoint's object table.
        if (_previousObjects is { } older)
        {
            GatherOlderState(older, folders, cancellation, ref candidates, ref lostFolders);
        }

        // Folder-table pages no checkpoint links any more, found by a sweep of the metadata bands
        // around the live pages, within its own read budget.
        GatherByBlockSweep(onProgress, cancellation, ref candidates, ref lostFolders);

        // Merge sorts livePageData in place and joins overlapping ranges, which lets Overlap
        // binary-search them.
        List<(long Start, long End)> merged = Merge(livePageData);
        int found = 0;
        foreach (Candidate candidate in candidates.Values)
        {
            cancellation.ThrowIfCancellationRequested();
            // A candidate whose name matches a live file in the same folder, ignoring case, is
            // skipped.
            if (existing.Contains((candidate.Folder, candidate.Name.ToUpperInvariant())))
            {
                continue;
            }

            // Paths resolve through both live folders and folders known only from deleted rows.
            string path = PathOf(candidate.Folder, folders, lostFolders);
            RecoverableFile? file = BuildFile(candidate.Data, candidate.Row, candidate.Name, path, live: false, nextId, candidate.Source, merged);
            if (file == null)
            {
                continue;
            }

            found++;
            yield return file;
        }

        AuditLog.Info("scan", $"ReFS walk finished: {folders_:N0} folders, {liveFound:N0} live files, {found:N0} deleted files from earlier copies of folder tables" +
            (Overwritten > 0 ? $"; {Overwritten:N0} deleted rows not listed, their clusters now belong to live files." : "."));
    }

    /// <summary>
    /// Walks a tree like LeafRows, reading child pages through Translate, but adds each leaf node
    /// to leaves before yielding its rows. The caller can then read the leaves' slack once all rows
    /// are consumed.
    /// </summary>
    private IEnumerable<(byte[] Data, Row Row)> LeafRowsWithNodes(Page table, HashSet<long> visited, HashSet<long>? record, List<(byte[] Data, Node Node)> leaves)
    {
        var pending = new Stack<(byte[] Data, Node Node, int Depth)>();
        pending.Push((table.Data, table.Node, 0));
        while (pending.Count > 0)
        {
            (byte[] data, Node node, int depth) = pending.Pop();
            if (!node.IsInner)
            {
                leaves.Add((data, node));
                foreach (Row row in node.Rows)
                {
                    yield return (data, row);
                }

                continue;
            }

            if (depth >= MaxTreeDepth)
            {
                continue;
            }

            for (int index = node.Rows.Count - 1; index >= 0; index--)
            {
                Row row = node.Rows[index];
                if (row.ValueLength < 32)
                {
                    continue;
                }

                Page? child = ReadPage(data, row.Value, false, record);
                if (child != null && visited.Add(child.FirstCluster))
                {
                    pending.Push((child.Data, child.Node, depth + 1));
                }
            }
        }
    }

    private static DirectoryEntry? Entry(byte[] data, Row row)
    {
        // A directory-entry key is a U16 of 48, a U16 entry type, then the UTF-16 name filling the
        // rest of the key, rounded down to even bytes and at most 1020 bytes (510 characters).
        // Names with characters below space are refused, as are "." and "..". Path separators
        // become "_" so a name cannot add folders.
        if (row.KeyLength < 6 || U16(data, row.Key) != KeyDirectoryEntry)
        {
            return null;
        }

        ushort type = U16(data, row.Key + 2);
        int nameLength = (row.KeyLength - 4) & ~1;
        if (nameLength <= 0 || nameLength > 1020)
        {
            return null;
        }

        string name = Encoding.Unicode.GetString(data, row.Key + 4, nameLength);
        if (name.Length == 0 || name.Any(c => c < ' ') || name is "." or "..")
        {
            return null;
        }

        return new DirectoryEntry(type, name.Replace('\\', '_').Replace('/', '_'));
    }

    private static ulong TableId(byte[] page)
    {
        // The owning table id is read at 0x48, or at 0x40 when that is zero.
        ulong owner = U64(page, 0x48);
        return owner != 0 ? owner : U64(page, 0x40);
    }

    private static ulong Clock(byte[] page)
    {
        // A page's clock is the larger of its U64 values at 16 and 24.
        return Math.Max(U64(page, 24), U64(page, 16));
    }

    private static string PathOf(ulong folder, Dictionary<ulong, Folder> live, Dictionary<ulong, Folder> lost)
    {
        // Walks parent links up to the root collecting names, then reverses them; a folder named
        // Docs directly under the root gives \Docs. A cycle or more than 256 levels gives
        // \[unresolved]. A folder with no known name gives \[folder no longer named] followed by
        // the part of the path below it.
        var parts = new List<string>();
        var seen = new HashSet<ulong>();
        ulong current = folder;
        while (current != RootDirectoryId)
        {
            if (!seen.Add(current) || parts.Count >= MaxFolderDepth)
            {
                return "\\[unresolved]";
            }

            if (!live.TryGetValue(current, out Folder? step) && !lost.TryGetValue(current, out step))
            {
                return "\\[folder no longer named]" + (parts.Count == 0 ? "" : "\\" + string.Join('\\', parts.AsEnumerable().Reverse()));
            }

            parts.Add(step.Name);
            current = step.Parent;
        }

        parts.Reverse();
        return "\\" + string.Join('\\', parts);
    }

    // ------------------------------------------------------------------
    // Building a file
    // ------------------------------------------------------------------

    private RecoverableFile? BuildFile(
        byte[] data,
        Row row,
        string name,
        string path,
        bool live,
        Func<int> nextId,
        string? source,
        List<(long Start, long End)>? liveRuns = null)
    {
        // A folder row's value is itself a node. Its header data, at least 80 bytes, holds the
        // modified time at +8 and the size at +64, and its rows are the file's attributes.
        if (row.ValueLength < 40 || ParseNode(data, row.Value, row.ValueLength) is not { } value)
        {
            return null;
        }

        if (value.HeaderDataLength < PageHeaderSize)
        {
            return null;
        }

        int header = value.HeaderData;
        long size = (long)Math.Min(U64(data, header + 64), long.MaxValue);
        DateTime? modified = FromFileTime(U64(data, header + 8));

        byte[]? resident = null;
        List<(ulong StartVcn, ulong Length, ulong Lcn)>? rawRuns = null;
        long declaredSparse = -1;
        var reached = new HashSet<long>();
        HashSet<long>? record = live ? _livePages : null;
        // The attribute walk shares one reached set with the run-table walk below. Live files
        // record their pages in _livePages; deleted ones do not.
        foreach ((byte[] streamData, Row streamRow) in LeafRows(data, value, false, reached, record))
        {
            // Only the unnamed data stream (the file's own content) is read here.
            if (streamRow.KeyLength < 12 || U32(streamData, streamRow.Key + 8) != AttributeData)
            {
                continue;
            }

            // A stream is unnamed when every key byte after +12 is zero. The first unnamed data
            // stream decides the outcome, because each branch below leaves the loop.
            if (!IsUnnamed(streamData, streamRow.Key + 12, streamRow.KeyLength - 12))
            {
                continue;
            }

            // In the non-resident case the value is a node whose header data may carry a size at
            // +20, used when the file's size field is zero. Its leaf rows are runs of start
            // virtual cluster, length and cluster number at +0, +8 and +16.
            if ((streamRow.Flags & RowNonResident) != 0)
            {
                Node? mapping = ParseNode(streamData, streamRow.Value, streamRow.ValueLength);
                if (mapping == null)
                {
                    break;
                }

                if (mapping.HeaderDataLength >= 36)
                {
                    declaredSparse = (long)Math.Min(U64(streamData, mapping.HeaderData + 20), long.MaxValue);
                }

                rawRuns = [];
                foreach ((byte[] runsData, Row runRow) in LeafRows(streamData, mapping, false, reached, record))
                {
                    if (runRow.ValueLength < 24)
                    {
                        continue;
                    }

                    rawRuns.Add((U64(runsData, runRow.Value), U64(runsData, runRow.Value + 8), U64(runsData, runRow.Value + 16)));
                    if (rawRuns.Count >= MaxRunsPerFile)
                    {
                        break;
                    }
                }

                break;
            }

            // In the resident case the value holds a U32 content offset at +4 and a length at +8,
            // both relative to the value's start and both required to fit within the value.
            if (streamRow.ValueLength < 12)
            {
                break;
            }

            uint valueOffset = U32(streamData, streamRow.Value + 4);
            uint valueLength = U32(streamData, streamRow.Value + 8);
            if (valueOffset > streamRow.ValueLength || valueLength > streamRow.ValueLength - valueOffset)
            {
                break;
            }

            resident = streamData[(streamRow.Value + (int)valueOffset)..(streamRow.Value + (int)valueOffset + (int)valueLength)];
            break;
        }

        // The run table's size is only a fallback; a file whose size stays zero is not listed.
        if (size <= 0 && declaredSparse > 0)
        {
            size = declaredSparse;
        }

        if (size <= 0)
        {
            return null;
        }

        var reasons = new List<string>();
        if (live)
        {
            reasons.Add("A live file, listed in its ReFS folder table with its name, size and data runs.");
        }
        else
        {
            reasons.Add($"A deleted file's row, still held in {source}.");
        }

        if (resident != null)
        {
            // Inline content shorter than the declared size gives no file, and longer content is
            // cut to the size.
            if (resident.Length < size)
            {
                return null;
            }

            reasons.Add("Its content is kept inside its own record.");
            return new RecoverableFile
            {
                Id = nextId(),
                Name = name,
                OriginalPath = path,
                SizeInBytes = size,
                DataOffset = 0,
                Extents = [],
                ResidentData = resident[..(int)Math.Min(size, resident.Length)],
                Modified = modified,
                Exists = live,
                Method = DiscoveryMethod.FileSystemRecord,
                Confidence = live ? RecoveryConfidence.Good : RecoveryConfidence.Good,
                ConfidenceReasons = reasons
            };
        }

        // With neither inline content nor runs there is nothing to recover.
        if (rawRuns == null || rawRuns.Count == 0)
        {
            return null;
        }

        var runs = new List<DataExtent>();
        long cursor = 0;
        ulong vcn = 0;
        bool broken = false;
        // Runs are laid out by start virtual cluster, and a gap becomes a hole. A zero or
        // over-long length, or a start before the previous run's end, marks the map broken and
        // stops it. Anything past the size is trimmed: a size of 5,000 with one 2-cluster run of 4
        // KiB gives one extent of 5,000 bytes.
        foreach ((ulong startVcn, ulong length, ulong lcn) in rawRuns.OrderBy(r => r.StartVcn))
        {
            if (cursor >= size)
            {
                break;
            }

            if (length == 0 || length > (ulong)TotalClusters || startVcn < vcn)
            {
                broken = true;
                break;
            }

            if (startVcn > vcn)
            {
                ulong gap = startVcn - vcn;
                // Guards gap × ClusterSize against overflowing a long.
                if (gap > (ulong)(long.MaxValue / ClusterSize))
                {
                    broken = true;
                    break;
                }

                long holeBytes = Math.Min((long)gap * ClusterSize, size - cursor);
                runs.Add(DataExtent.Hole(holeBytes));
                cursor += holeBytes;
                if (cursor >= size)
                {
                    break;
                }
            }

            for (ulong block = 0; block < length && cursor < size; )
            {
                if (Translate(lcn + block) is not { } physical)
                {
                    broken = true;
                    break;
                }

                // A run is split at each container boundary: the next container of virtual
                // clusters may lie anywhere on the volume.
                ulong intoContainer = (ulong)ClustersPerContainer - ((lcn + block) % (ulong)ClustersPerContainer);
                // With 16384 clusters per container, a 10-cluster run at virtual 16,380 is read as
                // 4 clusters, then 6 from container 1, translated separately. With no map, the
                // whole run is one chunk.
                ulong chunkClusters = Math.Min(length - block, _containers.Count == 0 ? length - block : intoContainer);
                if ((ulong)physical + chunkClusters > (ulong)TotalClusters)
                {
                    broken = true;
                    break;
                }

                long planned = Math.Min((long)chunkClusters * ClusterSize, size - cursor);
                long start = physical * ClusterSize;
                // A chunk starting where the last data extent ends extends that extent, so
                // physically contiguous runs become one fragment.
                if (runs.Count > 0 && runs[^1] is { IsHole: false } last && last.Offset + last.Length == start)
                {
                    runs[^1] = last with { Length = last.Length + planned };
                }
                else
                {
                    runs.Add(new DataExtent(start, planned));
                }

                cursor += planned;
                block += chunkClusters;
                if (runs.Count > MaxRunsPerFile)
                {
                    broken = true;
                    break;
                }
            }

            if (broken)
            {
                break;
            }

            vcn = startVcn + length;
        }

        // A map made only of holes has no data to read.
        if (!runs.Any(e => !e.IsHole))
        {
            return null;
        }

        RecoveryConfidence confidence;
        if (live)
        {
            // A live file is Partial when its runs stop short of its size or the map broke, and
            // Good otherwise.
            if ((cursor < size) | broken)
            {
                reasons.Add($"Its data runs account for {cursor:N0} of its {size:N0} bytes; the rest could not be mapped.");
                confidence = RecoveryConfidence.Partial;
            }
            else
            {
                int dataRuns = runs.Count(e => !e.IsHole);
                reasons.Add(dataRuns > 1 ? $"Its {dataRuns:N0} fragments are reassembled in order." : "It is stored in one piece.");
                reasons.Add("ReFS is undocumented; its records are read from published reverse engineering.");
                confidence = RecoveryConfidence.Good;
            }
        }
        else
        {
            // A deleted file's clusters may since have been given to a live file; reading those
            // back would return that other file's data under this file's name.
            long lost = runs.Where(e => !e.IsHole).Sum(e => e.Length);
            // lost counts mapped bytes, and clobbered is their overlap with the merged live
            // ranges. For example, extents [0,4096) and [8192,12288) against live [4096,10000)
            // overlap by 1,808 bytes, so the file is listed. Full overlap drops the file and
            // counts it in Overwritten.
            long clobbered = liveRuns == null ? 0 : runs.Where(e => !e.IsHole).Sum(e => Overlap(liveRuns, e.Offset, e.Offset + e.Length));
            if (lost > 0 && clobbered >= lost)
            {
                Overwritten++;
                return null;
            }

            // Cluster counts in the reason are byte totals divided by the cluster size, rounded
            // down.
            reasons.Add(clobbered > 0
                ? $"{clobbered / ClusterSize:N0} of its {lost / ClusterSize:N0} clusters now belong to live files, so that much of it is gone."
                : "None of its clusters belongs to a live file; ReFS's allocators are not read, so whether they have been reused since cannot be confirmed.");
            if ((cursor < size) | broken)
            {
                reasons.Add("Its data runs do not cover the whole file.");
            }

            // A deleted file is Partial in every case.
            confidence = RecoveryConfidence.Partial;
        }

        return new RecoverableFile
        {
            Id = nextId(),
            Name = name,
            OriginalPath = path,
            SizeInBytes = size,
            DataOffset = runs.First(e => !e.IsHole).Offset,
            Extents = runs,
            ResidentData = null,
            Modified = modified,
            Exists = live,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons
        };
    }

    private static bool IsUnnamed(byte[] b, int at, int length)
    {
        // The scan is bounded by the buffer's end, and a zero length counts as unnamed.
        for (int index = 0; index < length && at + index < b.Length; index++)
        {
            if (b[at + index] != 0)
            {
                return false;
            }
        }

        return true;
    }

    private static DateTime? FromFileTime(ulong value)
    {
        // Zero, and values at or past DateTime's limit, give no time. Other values are read as a
        // UTC FILETIME and returned in local time.
        return value <= 0 || value >= (ulong)MaxFileTime ? null : DateTime.FromFileTimeUtc((long)value).ToLocalTime();
    }

    private static List<(long Start, long End)> Merge(List<(long Start, long End)> runs)
    {
        // Sorts the caller's list in place. Intervals that overlap or touch are joined, e.g.
        // (0,10), (5,20), (20,30) become (0,30).
        runs.Sort((a, b) => a.Start.CompareTo(b.Start));
        var merged = new List<(long Start, long End)>();
        foreach ((long start, long end) in runs)
        {
            if (merged.Count > 0 && start <= merged[^1].End)
            {
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, end));
            }
            else
            {
                merged.Add((start, end));
            }
        }

        return merged;
    }

    private static long Overlap(List<(long Start, long End)> merged, long start, long end)
    {
        // Binary search for the first interval that could possibly overlap [start, end).
        int low = 0;
        int high = merged.Count;
        while (low < high)
        {
            int mid = (low + high) / 2;
            if (merged[mid].End <= start)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        long overlap = 0;
        // Sums the intersection with each interval that starts before end. For example, merged
        // (0,30), (50,60) against [25,55) gives 5 + 5 = 10.
        for (int index = low; index < merged.Count && merged[index].Start < end; index++)
        {
            overlap += Math.Min(end, merged[index].End) - Math.Max(start, merged[index].Start);
        }

        return overlap;
    }

    /// <summary>
    /// Returns an empty string when the range runs past the buffer, so signature checks fail
    /// instead of throwing.
    /// </summary>
    private static string Ascii(byte[] b, int at, int count) =>
        at + count <= b.Length ? Encoding.ASCII.GetString(b, at, count) : "";

    /// <summary>
    /// Little-endian reads; an offset too close to the buffer's end throws rather than returning
    /// zero.
    /// </summary>
    private static ushort U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));
    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
    private static ulong U64(byte[] b, int at) => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at));

    /// <summary>
    /// Records one folder-table row as a deleted candidate. A directory row names a folder in
    /// lostFolders, keeping the first name found for an id and ignoring a folder that names itself.
    /// A file row is keyed by folder and upper-cased name, and it replaces the held row only when
    /// its clock is strictly newer.
    /// </summary>
    private void Stash(byte[] data, Row row, ulong folder, ulong clock, string source, ref Dictionary<(ulong Folder, string Name), Candidate> candidates, ref Dictionary<ulong, Folder> lostFolders)
    {
        if (Entry(data, row) is not { } entry)
        {
            return;
        }

        if (entry.Type == EntryDirectory)
        {
            if (row.ValueLength >= 8)
            {
                ulong child = U64(data, row.Value);
                if (child >= RootDirectoryId && child != folder)
                {
                    lostFolders.TryAdd(child, new Folder(folder, entry.Name));
                }
            }

            return;
        }

        if (entry.Type != EntryFile)
        {
            return;
        }

        var key = (folder, entry.Name.ToUpperInvariant());
        if (candidates.TryGetValue(key, out Candidate? earlier) && earlier.Clock >= clock)
        {
            return;
        }

        candidates[key] = new Candidate(data, row, folder, entry.Name, clock, source);
    }

    private void GatherOlderState(
        Dictionary<ulong, byte[]> objects,
        Dictionary<ulong, Folder> folders,
        CancellationToken token,
        ref Dictionary<(ulong Folder, string Name), Candidate> candidates,
        ref Dictionary<ulong, Folder> lostFolders)
    {
        // Walks the previous checkpoint's folder tree from the root without recording pages as
        // live. Folders the live walk did not reach get their name and parent from here, and file
        // rows in leaves go to Stash. Slack in these older pages is not read.
        var pending = new Stack<(ulong Id, int Depth)>();
        var seen = new HashSet<ulong> { RootDirectoryId };
        pending.Push((RootDirectoryId, 0));
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            (ulong id, int depth) = pending.Pop();
            Page? table = OpenTable(objects, id, null);
            if (table == null)
            {
                continue;
            }

            var visited = new HashSet<long> { table.FirstCluster };
            foreach ((byte[] data, Row row) in LeafRows(table.Data, table.Node, false, visited))
            {
                if (Entry(data, row) is not { } entry)
                {
                    continue;
                }

                if (entry.Type == EntryDirectory)
                {
                    if (row.ValueLength >= 8)
                    {
                        ulong child = U64(data, row.Value);
                        if (child >= RootDirectoryId && seen.Add(child))
                        {
                            if (!folders.ContainsKey(child))
                            {
                                lostFolders.TryAdd(child, new Folder(id, entry.Name));
                            }

                            if (depth + 1 < MaxFolderDepth)
                            {
                                pending.Push((child, depth + 1));
                            }
                        }
                    }

                    continue;
                }

                if (entry.Type == EntryFile)
                {
                    Stash(data, row, id, Clock(data), "the previous checkpoint's copy of its folder's table", ref candidates, ref lostFolders);
                }
            }
        }
    }

    /// <summary>
    /// Reads the volume straight off the disk, one container-sized band at a time, for "MSB+"
    /// pages no checkpoint links any more. On a small volume every band is read; otherwise only
    /// the bands holding live metadata pages and their neighbours, up to a fixed number of bands
    /// and bytes. Each unlinked page that names itself and a folder table is searched for rows.
    /// </summary>
    private void GatherByBlockSweep(Action<long, byte[]> progress, CancellationToken token, ref Dictionary<(ulong Folder, string Name), Candidate> candidates, ref Dictionary<ulong, Folder> lostFolders)
    {
        if (_livePages.Count == 0)
        {
            return;
        }

        long perBand = ClustersPerContainer;
        long bandCount = (TotalClusters + perBand - 1) / perBand;
        // A band is one container's worth of clusters, and the bands holding live pages are listed
        // in ascending order. On a large volume these live bands come first in the list that is
        // cut to MaxSweepBands, so neighbouring bands are the ones dropped when there are too
        // many.
        List<long> bands = _livePages.Select(c => c / perBand).Distinct().OrderBy(c => c).ToList();

        // A small volume has all of its bands read. A large one only has the bands of the live
        // metadata pages and the bands on either side of them.
        List<long> candidateBands = TotalClusters * ClusterSize <= MaxSweepBytes
            ? Enumerable.Range(0, (int)bandCount).Select(b => (long)b).ToList()
            : bands
                .Concat(bands.SelectMany(c => new[] { c - 1, c + 1 }))
                .Distinct()
                .Where(b => b >= 0 && b < bandCount)
                .Take(MaxSweepBands)
                .ToList();

        // Reads go in chunks of max(1, 1 MiB / ClusterSize) clusters (256 at 4 KiB), every band
        // draws on one shared 1 GiB budget, and collecting stops at 200,000 pages. A cluster
        // qualifies when it starts with "MSB+" and is not a live page.
        var pool = new List<long>();
        long budget = MaxSweepBytes;
        int chunk = Math.Max(1, MaxRunsPerFile / ClusterSize);
        foreach (long band in candidateBands)
        {
            long from = band * perBand;
            long to = Math.Min(from + perBand, TotalClusters);
            for (long at = from; at < to && budget > 0 && pool.Count < MaxOrphanPages; at += chunk)
            {
                token.ThrowIfCancellationRequested();
                int count = (int)Math.Min(chunk, to - at);
                byte[] bytes = _reader.Read(at * ClusterSize, count * ClusterSize);
                budget -= (long)count * ClusterSize;
                // An empty read skips the chunk, but its bytes are still charged to the budget.
                if (bytes.Length == 0)
                {
                    continue;
                }

                progress(at * ClusterSize, bytes[0..Math.Min(16, bytes.Length)]);
                int window = bytes.Length / ClusterSize;
                for (int index = 0; index + 1 <= window; index++)
                {
                    int position = index * ClusterSize;
                    if (bytes[position] != 'M' || bytes[position + 1] != 'S' || bytes[position + 2] != 'B' || bytes[position + 3] != '+' || _livePages.Contains(at + index))
                    {
                        continue;
                    }

                    pool.Add(at + index);
                }
            }
        }

        int seenTables = 0;
        foreach (long cluster in pool)
        {
            token.ThrowIfCancellationRequested();
            byte[]? direct = ReadClusters(cluster, 1);
            if (direct == null)
            {
                continue;
            }

            // The page's own reference at 0x20 must translate back to the cluster it was found at.
            // The table id must be a folder id or higher, and the page must parse as a leaf.
            // Parsing goes through ReadPage, so once the page budget is spent, no further pool
            // pages parse.
            long? trusted = Translate(U64(direct, 0x20));
            if (trusted != cluster)
            {
                continue;
            }

            ulong id = TableId(direct);
            if (id < RootDirectoryId)
            {
                continue;
            }

            Page? page = ReadPage(direct, 32, false);
            if (page == null)
            {
                continue;
            }

            if (page.Node.IsInner)
            {
                continue;
            }

            // Both the listed rows and the slack rows of an unlinked leaf become candidates,
            // stamped with the page's clock.
            seenTables++;
            ulong generation = Clock(page.Data);
            foreach (Row row in page.Node.Rows.Concat(page.Node.Slack))
            {
                Stash(page.Data, row, id, generation, "a page of its folder's table that the live tree no longer links", ref candidates, ref lostFolders);
            }
        }

        AuditLog.Info("scan", $"ReFS sweep: {candidateBands.Count:N0} metadata band(s) read, {pool.Count:N0} unlinked pages found, {seenTables:N0} of them folder-table leaves.");
    }

    // ------------------------------------------------------------------
    // Records
    // ------------------------------------------------------------------

    private sealed record Checkpoint(long Cluster, ulong Clock, byte[] Data, List<int> Tables);

    /// <summary>
    /// Data is the whole page buffer, which rows index into. FirstCluster is the physical cluster
    /// used to detect revisits and live pages.
    /// </summary>
    private sealed record Page(byte[] Data, Node Node, long FirstCluster);

    /// <summary>
    /// Key and Value are absolute offsets into the buffer the row was parsed from, not offsets
    /// within the row; Start is the row's own position.
    /// </summary>
    private readonly record struct Row(int Start, int Key, int KeyLength, ushort Flags, int Value, int ValueLength);

    /// <summary>
    /// Rows come from the offset table and Slack from the unlisted rows in the row area. HeaderData
    /// is an absolute offset, and it is 0 when the header is under 40 bytes.
    /// </summary>
    private sealed record Node(byte Flags, byte Level, int HeaderData, int HeaderDataLength, List<Row> Rows, List<Row> Slack)
    {
        public bool IsInner => (Flags & NodeInner) != 0;
    }

    /// <summary>
    /// Parent folder id and name, followed by PathOf.
    /// </summary>
    private sealed record Folder(ulong Parent, string Name);

    /// <summary>
    /// Holds the page buffer and row so BuildFile can run later, with the clock that decides
    /// between copies and the source text used in the reason.
    /// </summary>
    private sealed record Candidate(byte[] Data, Row Row, ulong Folder, string Name, ulong Clock, string Source);

    /// <summary>
    /// Type 1 is a file and type 2 a directory; other types are ignored.
    /// </summary>
    private readonly record struct DirectoryEntry(ushort Type, string Name);
}
