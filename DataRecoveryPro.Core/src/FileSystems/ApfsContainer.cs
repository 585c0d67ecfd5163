using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Scanning;
using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// A read only walk of an APFS container: its checkpoints, its object map, and the file
/// system tree of each volume — live, inside the snapshots that still exist, inside
/// the checkpoints of earlier transactions, and in unlinked tree nodes left in free blocks.
/// </summary>
/// <remarks>
/// <para>
/// Every metadata node is <b>copied on write</b> and carries a transaction id, so an older
/// copy of a tree leaf stays where it was written until its block is reused. Records found
/// in several places are kept per id, and the one with the newest transaction wins.
/// </para>
/// <para>
/// A deleted file's blocks are checked against the space manager, so a file whose blocks
/// have all been given to other files is not listed, and one whose blocks are partly reused
/// is listed as partial.
/// </para>
/// <para>
/// Encrypted volumes are not read unless the container is opened through a reader that has
/// the volume unlocked.
/// </para>
/// </remarks>
public sealed class ApfsContainer
{
    /// <summary>Volume flags. <c>APFS_FS_UNENCRYPTED</c> is set on every plaintext volume.</summary>
    private const ulong FsUnencrypted = 0x1;
    private const ulong IncompatCaseInsensitive = 0x1;
    private const ulong IncompatNormalizationInsensitive = 0x8;
    private const ulong IncompatSealed = 0x20;

    /// <summary>The <c>apfs_role</c> of a volume that holds virtual-memory swap files; such a
    /// volume is not scanned.</summary>
    private const ushort RoleVm = 0x8;

    /// <summary>File system tree record types held in a leaf node's key.</summary>
    private const int RecordSnapMetadata = 1;
    private const int RecordInode = 3;
    private const int RecordXattr = 4;
    private const int RecordFileExtent = 8;
    private const int RecordDirRecord = 9;

    /// <summary>Fixed object ids of the root directory's parent, the root directory and the
    /// private directory. A path that leads to the root's parent or the private directory is
    /// not in the user's namespace.</summary>
    private const ulong RootDirParent = 1;
    private const ulong RootDir = 2;
    private const ulong PrivateDir = 3;

    /// <summary><c>DT_DIR</c> and <c>DT_REG</c> in a directory record's flags.</summary>
    private const int DtDir = 4;
    private const int DtReg = 8;

    /// <summary><c>UF_COMPRESSED</c>: the inode's file is stored compressed, in its
    /// <c>decmpfs</c> extended attribute or its resource fork.</summary>
    private const uint UfCompressed = 0x0000_0020;

    /// <summary>Extended attribute data kinds, from <c>xf_flags</c>.</summary>
    private const ushort XattrDataStream = 0x0001;
    private const ushort XattrDataEmbedded = 0x0002;

    /// <summary>The extended attribute that holds a compressed file's data when its
    /// <c>decmpfs</c> type keeps it in the resource fork.</summary>
    private const string ResourceForkName = "com.apple.ResourceFork";

    /// <summary>Inode record optional fields: <c>INO_EXT_TYPE_NAME</c>,
    /// <c>INO_EXT_TYPE_DSTREAM</c> and <c>INO_EXT_TYPE_SPARSE_BYTES</c>.</summary>
    private const int InoExtName = 4;
    private const int InoExtDstream = 8;
    private const int InoExtSparseBytes = 13;

    /// <summary>Deeper than any APFS tree ever is, so a corrupt node's child pointers
    /// cannot loop.</summary>
    private const int MaxTreeDepth = 16;

    /// <summary>Upper bounds on what may ever be walked, so a corrupt superblock cannot
    /// send the program on an unbounded search.</summary>
    private const int MaxVolumes = 100;
    private const int MaxSnapshots = 256;
    private const int MaxOlderCheckpoints = 64;
    private const int MaxDescriptorBlocks = 16_384;
    private const long MaxRecords = 20_000_000;

    /// <summary>The most extents read for one stream: a real file has a few dozen at most,
    /// so this only stops a file-system tree that has been lying from exhausting memory.</summary>
    private const int MaxExtentsPerStream = 1_048_576;

    private readonly ISectorReader _reader;

    // Filled in by Open().
    private ContainerOmap _omap = null!;
    private SpaceMap _space = null!;
    private readonly List<(ulong Xid, byte[] Sb)> _checkpoints = [];
    private readonly List<byte[]> _maps = [];

    private readonly Dictionary<(ulong Paddr, uint Subtype), ApfsNode?> _nodeCache = [];

    // How many bytes of free blocks the sweep for unlinked tree nodes reads at most; a
    // truncated sweep says so in the log.
    internal long OrphanSweepBudget { get; set; } = 32L << 30;
    private List<VolumeState> _volumes = [];
    /// <summary>Checkpoint mappings (<c>checkpoint_mapping_t</c>): the ephemeral objects —
    /// the space manager in particular — live only inside checkpoints, addressed by the
    /// transaction they were written in.</summary>
    private Dictionary<ulong, (ulong Paddr, uint Size)> _ephemeral = [];
    private byte[] _super = [];

    private ApfsContainer(ISectorReader reader) => _reader = reader;

    /// <summary>The file system's name, for the scan's log.</summary>
    public string Kind => "APFS";

    /// <summary>The block size every block address on disk is in multiples of. It is a
    /// power of two between 4 KB and 64 KB.</summary>
    public uint BlockSize { get; private init; }

    /// <summary>The number of blocks the container holds.</summary>
    public long BlockCount { get; private init; }

    /// <summary>The transaction number of the checkpoint the walk ended on.</summary>
    public ulong CheckpointXid { get; private set; }

    /// <summary>How many checkpoints of the container's ring buffer could be read at all —
    /// the ones the walk could fall back on to find files the live tree no longer names.</summary>
    public int CheckpointCount => _checkpoints.Count;

    /// <summary>Every volume the chosen checkpoint lists, as a drive's card shows them.</summary>
    public IReadOnlyList<ApfsVolumeSummary> Volumes =>
        _volumes.Select(v => v.Summary).ToList();

    /// <summary>The name of the first volume that is not a VM volume, which is what a drive's
    /// title is kept to.</summary>
    public string? Label => _volumes.FirstOrDefault(v => v.Role != RoleVm)?.Name;

    /// <summary>Deleted files whose blocks have all been given to other files since, so
    /// nothing recoverable remains.</summary>
    public int Overwritten { get; private set; }

    /// <summary>
    /// Opens the APFS container the reader starts with, or returns null when it is not one
    /// or none of its checkpoints can be read.
    /// </summary>
    public static ApfsContainer? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // The container superblock is the first block of the container, so a fixed 4 KB
        // read is enough to learn the block size; nothing found in it is trusted until the
        // checkpoint descriptor area it points at checks out.
        byte[] head = reader.Read(0, 4096);
        // The magic is checked in block 0's superblock only; its checksum is checked later in
        // Open.
        if (head.Length < 4096 ||
            BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(32)) != 0x4253_584E) // "NXSB"
        {
            return null;
        }
        uint blockSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(36));
        // The block size must be a power of two from 4 KB to 64 KB.
        if (blockSize is < 4096 or > 65536 || (blockSize & (blockSize - 1)) != 0)
        {
            return null;
        }
        // Clamped so that BlockCount * BlockSize can never overflow a long when it is turned into
        // a byte offset.
        long blockCount = (long)Math.Min(
            BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(40)),
            (ulong)(long.MaxValue / blockSize));
        if (blockCount < 2)
        {
            return null;
        }

        var container = new ApfsContainer(reader)
        {
            BlockSize = blockSize,
            BlockCount = blockCount
        };
        // The superblock fields read so far are used only to read the container. Open decides
        // whether it is one.
        return container.Open() ? container : null;
    }

    private bool Open()
    {
        // Block 0's copy of the superblock says where the checkpoint descriptor area is;
        // every superblock in that area that checks out is a checkpoint the container
        // wrote, which is what older transactions can still be read from.
        byte[]? super0 = ReadBlock(0, allowZero: true);
        if (super0 is not null && IsContainerSuperblock(super0))
        {
            _checkpoints.Add((ApfsObjects.Xid(super0), super0));
        }

        // When block 0 is not a valid superblock, its raw bytes are still used to find the
        // descriptor area.
        byte[] super = _checkpoints.Count > 0
            ? _checkpoints[0].Sb
            : ReadBlock(0, allowZero: true) ?? [];
        if (super.Length >= 1024)
        {
            // The checkpoint descriptor area.
            uint first = BinaryPrimitives.ReadUInt32LittleEndian(super.AsSpan(104));
            ulong firstPaddr = BinaryPrimitives.ReadUInt64LittleEndian(super.AsSpan(112));
            // Only a descriptor area whose high bit is clear is read, as one contiguous run. It
            // must hold between 1 and 16,384 blocks and lie inside the container.
            if ((first & 0x8000_0000) == 0 && first is > 0 and <= MaxDescriptorBlocks &&
                firstPaddr > 0 && firstPaddr + first <= (ulong)BlockCount)
            {
                foreach ((_, byte[] block) in ReadRun(firstPaddr, first))
                {
                    if (!ApfsObjects.ChecksumValid(block))
                    {
                        continue;
                    }
                    if (IsContainerSuperblock(block))
                    {
                        _checkpoints.Add((ApfsObjects.Xid(block), block));
                    }
                    else if (ApfsObjects.Type(block) == 12) // checkpoint map
                    {
                        _maps.Add(block);
                    }
                }
            }
        }
        // One superblock per transaction, newest first, because the loop below takes the first
        // checkpoint that works.
        var checkpoints = _checkpoints
            .GroupBy(c => c.Xid).Select(g => g.First())
            .OrderByDescending(c => c.Xid).ToList();
        _checkpoints.Clear();
        _checkpoints.AddRange(checkpoints);

        foreach ((ulong xid, byte[] sb) in _checkpoints)
        {
            // The newest checkpoint whose object map and volumes can be read is the one the
            // walk uses.
            var omap = ContainerOmap.Open(this, BinaryPrimitives.ReadUInt64LittleEndian(sb.AsSpan(160)));
            if (omap is null)
            {
                continue;
            }

            List<VolumeState> volumes = ReadVolumes(sb, omap, xid);
            if (volumes.Count == 0)
            {
                continue;
            }
            CheckpointXid = xid;
            _super = sb;
            _omap = omap;
            _volumes = volumes;
            _ephemeral = EphemeralMap(xid);
            AuditLog.Info("scan",
                $"APFS container on {_reader.DevicePath}: {BlockSize:N0} B blocks, {BlockCount:N0} blocks, checkpoint {xid:N0} " +
                $"(of {_checkpoints.Count:N0} found); volumes: " +
                $"{string.Join(", ", volumes.Select(v => v.Name + (v.Encrypted ? " (encrypted)" : "")))}.");
            return true;
        }

        return false;
    }

    private static bool IsContainerSuperblock(byte[] block) =>
        block.Length >= 1024 &&
        ApfsObjects.Type(block) == 1 &&
        BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(32)) == 0x4253_584E &&
        ApfsObjects.ChecksumValid(block);

    private List<VolumeState> ReadVolumes(byte[] super, ContainerOmap omap, ulong xid)
    {
        var volumes = new List<VolumeState>();
        // A zero volume count means all 100 slots are read. Any stated count is capped at 100.
        int slots = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(super.AsSpan(180)) is 0
            ? MaxVolumes
            : BinaryPrimitives.ReadUInt32LittleEndian(super.AsSpan(180)), MaxVolumes);
        for (int i = 0; i < slots; i++)
        {
            ulong fsOid = BinaryPrimitives.ReadUInt64LittleEndian(super.AsSpan(184 + i * 8));
            if (fsOid == 0)
            {
                continue;
            }
            byte[]? apsb = ReadVolumeSuperblock(omap, fsOid, xid);
            if (apsb is not null)
            {
                volumes.Add(new VolumeState(fsOid, apsb));
            }
        }
        return volumes;
    }

    /// <summary>
    /// The volume's own superblock, found through the container's object map as of the
    /// given transaction, or null when it does not check out.
    /// </summary>
    private byte[]? ReadVolumeSuperblock(ContainerOmap omap, ulong fsOid, ulong xid)
    {
        if (omap.Lookup(fsOid, xid) is not { } paddr)
        {
            return null;
        }
        byte[]? block = ReadBlock(paddr);
        return block is not null &&
            ApfsObjects.ChecksumValid(block) &&
            ApfsObjects.Type(block) == 13 &&
            BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(32)) == 0x4253_5041 // "APSB"
            ? block
            : null;
    }

    /// <summary>
    /// Reads the checkpoint mappings into a map from an ephemeral object's id to where it
    /// was stored in the chosen checkpoint and how large it is. The space manager, and
    /// anything else of its kind, is only found here and not through the container's object map.
    /// </summary>
    private Dictionary<ulong, (ulong Paddr, uint Size)> EphemeralMap(ulong xid)
    {
        var map = new Dictionary<ulong, (ulong, uint)>();
        foreach (byte[] block in _maps.Where(m => ApfsObjects.Xid(m) == xid))
        {
            // The stated mapping count is capped by what fits in the block: 40 byte entries after
            // a 40 byte header, which is 101 in a 4 KB block.
            uint count = Math.Min(ApfsObjects.U32(block, 36),
                (uint)((block.Length - 40) / 40));
            for (int i = 0; i < count; i++)
            {
                int at = 40 + i * 40;
                uint size = ApfsObjects.U32(block, at + 8);
                ulong oid = ApfsObjects.U64(block, at + 24);
                ulong paddr = ApfsObjects.U64(block, at + 32);
                if (oid != 0 && paddr != 0)
                {
                    map[oid] = (paddr, size);
                }
            }
        }
        return map;
    }

    /// <summary>Reads one block at its disk address, or null when that block is beyond
    /// the container (a corrupt tree must not be able to address memory outside it).</summary>
    private byte[]? ReadBlock(ulong paddr, bool allowZero = false)
    {
        // Address 0 means "no address" in tree pointers. Only the superblock reads ask for block
        // 0.
        if (paddr == 0 && !allowZero || paddr >= (ulong)BlockCount)
        {
            return null;
        }
        byte[] block = _reader.Read((long)paddr * BlockSize, (int)BlockSize);
        return block.Length == BlockSize ? block : null;
    }

    /// <summary>
    /// Reads a multi-block object (<c>o_obj_phys_size</c> greater than the block size),
    /// such as the space manager, whole, and checks its checksum.
    /// </summary>
    private byte[]? ReadObject(ulong paddr, uint size)
    {
        // The size is rounded up to whole blocks and is at least one block. 10,000 bytes in 4096
        // byte blocks reads 12,288 bytes. Objects over 4 MB are refused.
        long bytes = Math.Max(BlockSize, ((long)size + BlockSize - 1) / BlockSize * BlockSize);
        if (paddr == 0 || bytes > 4 * 1024 * 1024 ||
            paddr + (ulong)bytes / BlockSize > (ulong)BlockCount)
        {
            return null;
        }
        byte[] data = _reader.Read((long)paddr * BlockSize, (int)bytes);
        return data.Length == bytes && ApfsObjects.ChecksumValid(data) ? data : null;
    }

    /// <summary>
    /// Reads a run of consecutive blocks in chunks, yielding each block's number and the
    /// block itself.
    /// </summary>
    private IEnumerable<(ulong Paddr, byte[] Block)> ReadRun(ulong start, ulong count)
    {
        const int chunkBytes = 1 * 1024 * 1024;
        // The blocks per read: 256 for 4 KB blocks and 16 for 64 KB blocks, so each read stays at
        // 1 MB.
        int perRead = (int)Math.Max(1, chunkBytes / BlockSize);
        for (ulong at = 0; at < count; at += (ulong)perRead)
        {
            int n = (int)Math.Min((ulong)perRead, count - at);
            byte[] data = _reader.Read((long)(start + at) * BlockSize, n * (int)BlockSize);
            // A short read yields only the whole blocks that came back. The rest of that chunk is
            // skipped, not retried.
            for (int i = 0; i < n && (i + 1) * BlockSize <= data.Length; i++)
            {
                yield return (start + at + (ulong)i, data.AsSpan(i * (int)BlockSize, (int)BlockSize).ToArray());
            }
        }
    }

    private ApfsNode? CachedNode(ulong paddr, uint subtype)
    {
        if (_nodeCache.TryGetValue((paddr, subtype), out ApfsNode? node))
        {
            return node;
        }
        // The cache is dropped whole at 4096 nodes, not one entry at a time. A failed read is
        // cached as null too.
        if (_nodeCache.Count >= 4096)
        {
            _nodeCache.Clear();
        }
        byte[]? block = ReadBlock(paddr);
        node = block is null ? null : ApfsNode.Parse(block, subtype);
        _nodeCache[(paddr, subtype)] = node;
        return node;
    }

    /// <summary>
    /// Yields the leaves reachable from <paramref name="rootOid"/> by resolving each
    /// child pointer with <paramref name="resolve"/>. A block already read as the same
    /// node (same object id and transaction) through another parent is not followed twice.
    /// </summary>
    private IEnumerable<ApfsNode> Leaves(
        ulong rootOid,
        Func<ulong, ulong?> resolve,
        uint subtype,
        Dictionary<ulong, (ulong, ulong)> seen,
        Action<long, byte[]>? onProgress,
        CancellationToken cancellation)
    {
        var stack = new Stack<(ulong Oid, int Level, int ExpectedChildLevel)>();
        stack.Push((rootOid, 0, int.MaxValue));
        // A cap on the nodes popped in one walk: the container's block count, but never more than
        // 2^26, so a tree whose pointers fan back into themselves still ends.
        long budget = Math.Min(BlockCount, 1L << 26);
        while (stack.Count > 0 && budget-- > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var (oid, level, expectedChildLevel) = stack.Pop();
            if (level > MaxTreeDepth || resolve(oid) is not { } paddr)
            {
                continue;
            }
            byte[]? block = ReadBlock(paddr);
            ApfsNode? node = block is null ? null : ApfsNode.Parse(block, subtype);
            // A child must sit at a lower level than its parent. The root's limit is int.MaxValue,
            // so any level is accepted for the root.
            if (node is null || node.Level >= expectedChildLevel)
            {
                continue; // unreadable, or not below its parent: a corrupt pointer
            }
            // Keyed by block address, but skipped only when the same (oid, xid) is found there. A
            // block now holding a different node is read again.
            if (seen.TryGetValue(paddr, out var was) &&
                was == (node.Oid, node.Xid))
            {
                continue; // this very node was reached through another parent
            }
            seen[paddr] = (node.Oid, node.Xid);
            // The first 16 bytes of the node, which hold its checksum and object id, go to the
            // progress callback along with its byte offset.
            onProgress?.Invoke((long)paddr * BlockSize, block![..16]);

            if (node.IsLeaf)
            {
                yield return node;
                continue;
            }
            // Index entries are fixed size, and their value begins with the child's object id.
            foreach (ApfsEntry entry in node.Entries(MaxTreeDepth, MaxTreeDepth))
            {
                if (entry.ValueLength >= 8)
                {
                    stack.Push((ApfsObjects.U64(node.Block, entry.ValueAt), level + 1, node.Level));
                }
            }
        }
    }

    /// <summary>
    /// Adds the inode, directory, file extent and compression attribute records of one file
    /// system tree leaf to a set of records.
    /// </summary>
    private static void ReadLeaf(ApfsNode node, bool hashed, Records into, string origin)
    {
        byte[] block = node.Block;
        foreach (ApfsEntry entry in node.Entries(MaxTreeDepth, MaxTreeDepth))
        {
            if (into.Count >= MaxRecords)
            {
                return;
            }
            ulong header = ApfsObjects.U64(block, entry.KeyAt);
            // The top 4 bits of the key header are the record type and the low 60 bits are the
            // object id.
            ulong id = header & 0x0FFF_FFFF_FFFF_FFFF;
            switch ((int)(header >> 60))
            {
                case RecordInode when entry.ValueLength >= 92:
                    if (ParseInode(block, id, entry, node.Xid, origin) is { } inode)
                    {
                        into.Add(inode);
                        into.Count++;
                    }
                    break;

                case RecordDirRecord when entry.ValueLength >= 18:
                {
                    if (DrecName(block, entry, hashed) is not null and var name)
                    {
                        ulong fileId = ApfsObjects.U64(block, entry.ValueAt);
                        int type = ApfsObjects.U16(block, entry.ValueAt + 16) & 0xF;
                        into.Add(new DirRecord(id, name, fileId, type, node.Xid, origin));
                        into.Count++;
                    }
                    break;
                }

                case RecordFileExtent when entry.KeyLength >= 16 && entry.ValueLength >= 16:
                    {
                        ulong logical = ApfsObjects.U64(block, entry.KeyAt + 8);
                        // The top 8 bits of the length field are flags, so only the low 56 bits
                        // are the byte length.
                        ulong length = ApfsObjects.U64(block, entry.ValueAt) & 0x00FF_FFFF_FFFF_FFFF;
                        ulong paddr = ApfsObjects.U64(block, entry.ValueAt + 8);
                        into.Add(id, new FileExtent(logical, length, paddr, node.Xid));
                        into.Count++;
                        break;
                    }

                case RecordXattr when entry.KeyLength >= 10 && entry.ValueLength >= 4:
                    {
                        int length = ApfsObjects.U16(block, entry.KeyAt + 8);
                        if (length < 1 || 10 + length > entry.KeyLength)
                        {
                            break;
                        }
                        string name = Utf8(block, entry.KeyAt + 10, length);
                        if (name != "com.apple.decmpfs" && name != ResourceForkName)
                        {
                            break;
                        }
                        ushort flags = ApfsObjects.U16(block, entry.ValueAt);
                        int dataLength = ApfsObjects.U16(block, entry.ValueAt + 2);
                        if (4 + dataLength > entry.ValueLength)
                        {
                            break;
                        }
                        if ((flags & XattrDataEmbedded) != 0)
                        {
                            into.Add(id, name,
                                new Xattr(block[(entry.ValueAt + 4)..(entry.ValueAt + 4 + dataLength)],
                                    0, 0, node.Xid));
                        }
                        else if ((flags & XattrDataStream) != 0 && dataLength >= 16)
                        {
                            into.Add(id, name,
                                new Xattr(null, ApfsObjects.U64(block, entry.ValueAt + 4),
                                    (long)Math.Min(ApfsObjects.U64(block, entry.ValueAt + 12), long.MaxValue),
                                    node.Xid));
                        }
                        into.Count++;
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// <c>j_inode_val_t</c>: the fixed part, and the extended fields that carry the name,
    /// the logical size and the sparse byte count.
    /// </summary>
    private static Inode? ParseInode(byte[] b, ulong id, ApfsEntry e, ulong xid, string origin)
    {
        int at = e.ValueAt, end = e.ValueAt + e.ValueLength;
        string? name = null;
        long size = 0, sparseBytes = 0;

        if (e.ValueLength >= 96)
        {
            // The field count is at offset 92, and each field has a 4 byte header from offset 96
            // (type byte, then size at +2). The values follow all the headers.
            int fields = ApfsObjects.U16(b, at + 92);
            int cursor = at + 96;
            if (cursor + fields * 4 <= end)
            {
                int value = cursor + fields * 4;
                for (int i = 0; i < fields && value <= end; i++)
                {
                    int type = b[cursor + i * 4];
                    int size2 = ApfsObjects.U16(b, cursor + i * 4 + 2);
                    if (value + size2 > end)
                    {
                        break;
                    }
                    switch (type)
                    {
                        case InoExtName when size2 > 0:
                            name = Utf8(b, value, size2);
                            break;
                        case InoExtDstream when size2 >= 16:
                            size = (long)Math.Min(ApfsObjects.U64(b, value), long.MaxValue);
                            break;
                        case InoExtSparseBytes when size2 >= 8:
                            sparseBytes = (long)Math.Min(ApfsObjects.U64(b, value), long.MaxValue);
                            break;
                    }
                    // Each field's value is padded to 8 bytes before the next one starts: a 5 byte
                    // name takes 8 bytes, and a 16 byte dstream takes 16.
                    value += (size2 + 7) & ~7; // dynamic fields are 8 byte aligned
                }
            }
        }

        // Parent at offset 0, private id at 8, modification time at 24, BSD flags at 68, mode at
        // 80.
        return new Inode(id, ApfsObjects.U64(b, at), ApfsObjects.U64(b, at + 8),
            ApfsObjects.U64(b, at + 24), ApfsObjects.U16(b, at + 80), ApfsObjects.U32(b, at + 68),
            string.IsNullOrEmpty(name) ? null : name,
            size, sparseBytes, xid, origin);
    }

    /// <summary>
    /// A directory record's name: in a hashed key (length and hash in one 32 bit field) or
    /// a plain key (a 16 bit length), whichever layout matches the key's length, preferring
    /// the one the volume uses. "." and ".." are not names.
    /// </summary>
    private static string? DrecName(byte[] b, ApfsEntry e, bool hashed)
    {
        int hashedLength = (int)(ApfsObjects.U32(b, e.KeyAt + 8) & 0x3FF);
        int length = ApfsObjects.U16(b, e.KeyAt + 8);
        // In a hashed key, the low 10 bits of the 32 bit field are the name's length, including
        // its NUL, and the name starts at offset 12. A layout is taken only when its length
        // accounts for the key exactly. For example, a 17 byte key with length 5 fits the hashed
        // layout (12 + 5).
        bool hashApplied = e.KeyLength >= 12 && 12 + hashedLength == e.KeyLength && hashedLength > 0;
        bool lengthApplied = e.KeyLength >= 10 && 10 + length == e.KeyLength && length > 0;
        // A hashed volume takes the hashed layout when it fits. Otherwise the hashed layout is
        // used only if the plain one does not fit, so a key that fits both reads as plain on an
        // unhashed volume.
        string? name = hashed && hashApplied ? Utf8(b, e.KeyAt + 12, hashedLength)
            : !lengthApplied && hashApplied ? Utf8(b, e.KeyAt + 12, hashedLength)
            : lengthApplied ? Utf8(b, e.KeyAt + 10, length)
            : null;
        // An empty name, ".", or ".." gives null, so such records are never added.
        return string.IsNullOrEmpty(name) || name is "." or ".." ? null : name;
    }

    private static string Utf8(byte[] b, int at, int length)
    {
        int nul = Array.IndexOf(b, (byte)0, at, length);
        // The string ends at the first NUL within the given length.
        return Encoding.UTF8.GetString(b, at, (nul < 0 ? at + length : nul) - at);
    }

    /// <summary>
    /// How a tree's child pointers are turned into block addresses: physical trees
    /// (<c>BTREE_PHYSICAL</c>) point at blocks directly, ephemeral ones are found in the
    /// checkpoint mappings, and all others go through the given object map.
    /// </summary>
    private Func<ulong, ulong?> Resolver(uint treeType, ContainerOmap? omap, ulong maxXid)
    {
        bool physical = (treeType & 0x4000_0000) != 0;
        bool ephemeral = (treeType & 0x8000_0000) != 0;
        if (physical)
        {
            return oid => oid; // node pointers are physical addresses
        }
        if (ephemeral)
        {
            return oid => _ephemeral.TryGetValue(oid, out var map) ? map.Paddr : null;
        }
        return oid => omap?.Lookup(oid, maxXid);
    }

    /// <summary>
    /// A volume's file system tree and (for a sealed volume) its file extent tree, their
    /// records added to <paramref name="into"/>. Returns how many leaves were read.
    /// </summary>
    private int ReadTree(
        VolumeState volume,
        byte[] apsb,
        ContainerOmap omap,
        ulong maxXid,
        Records into,
        string origin,
        Dictionary<ulong, (ulong, ulong)> seen,
        Action<long, byte[]>? onProgress,
        CancellationToken cancellation)
    {
        int nodes = 0;
        ulong fsRoot = ApfsObjects.U64(apsb, 0x88);
        foreach (ApfsNode node in Leaves(fsRoot, Resolver(ApfsObjects.U32(apsb, 0x74), omap, maxXid), 14,
            seen, onProgress, cancellation))
        {
            ReadLeaf(node, volume.Hashed, into, origin);
            nodes++;
        }

        // A sealed volume keeps its file extents in a second tree, keyed by the same file ids.
        ulong sealed_ = ApfsObjects.U64(apsb, 0x408);
        if (volume.Sealed && sealed_ != 0)
        {
            foreach (ApfsNode node in Leaves(sealed_, Resolver(ApfsObjects.U32(apsb, 0x410), omap, maxXid),
                31, seen, onProgress, cancellation))
            {
                foreach (ApfsEntry entry in node.Entries(MaxTreeDepth, MaxTreeDepth))
                {
                    if (entry.KeyLength >= 16 && entry.ValueLength >= 16)
                    {
                        into.Add(ApfsObjects.U64(node.Block, entry.KeyAt),
                            new FileExtent(ApfsObjects.U64(node.Block, entry.KeyAt + 8),
                                ApfsObjects.U64(node.Block, entry.ValueAt) & 0x00FF_FFFF_FFFF_FFFF,
                                ApfsObjects.U64(node.Block, entry.ValueAt + 8), node.Xid));
                    }
                }
                nodes++;
            }
        }
        return nodes;
    }

    /// <summary>
    /// Walks every readable volume and yields its files: the live ones when
    /// <paramref name="includeExisting"/> is set, then deleted files kept by snapshots, and
    /// deleted files from earlier checkpoints and unlinked tree nodes.
    /// </summary>
    public IEnumerable<RecoverableFile> Enumerate(
        Func<int> nextId,
        Action<long, byte[]>? onProgress,
        CancellationToken cancellation,
        bool includeExisting)
    {
        var seen = new Dictionary<ulong, (ulong, ulong)>();
        var readable = new List<VolumeState>();
        foreach (VolumeState v in _volumes)
        {
            // A container opened through an unlocked volume lists that volume only.
            if (_reader is ApfsVolumeReader wanted && v.Uuid != wanted.Volume)
            {
                // Only the unlocked volume is listed; the other volumes are left out.
                AuditLog.Info("scan", $"APFS volume \"{v.Name}\" is not listed: the container is open with \"{wanted.VolumeName}\" unlocked.");
                continue;
            }
            if (v.Encrypted && _reader is not ApfsVolumeReader)
            {
                AuditLog.Warning("scan",
                    "APFS volume \"" + v.Name + "\" is encrypted (FileVault), so its files are not read yet; unlock it with its password or recovery key (Unlock on the drive's card) and scan it again.");
                continue;
            }
            // Volumes with the VM role are skipped, so swap files are never listed.
            if (v.Role == RoleVm)
            {
                continue;
            }
            v.Omap = ContainerOmap.Open(this, BinaryPrimitives.ReadUInt64LittleEndian(v.Super.AsSpan(128)));
            if (v.Omap is null)
            {
                AuditLog.Warning("scan", "APFS volume \"" + v.Name + "\": its object map could not be read; its files are not listed.");
                continue;
            }
            // The live tree is read first with the shared set, so later snapshot and history walks
            // skip its nodes and keep only the nodes that differ.
            int nodes = ReadTree(v, v.Super, v.Omap, CheckpointXid, v.Live, "live", seen, onProgress, cancellation);
            // A volume with no readable tree nodes is left out of every later pass.
            v.Read = nodes > 0;
            if (v.Read)
            {
                readable.Add(v);
            }
            AuditLog.Info("scan", $"APFS volume \"{v.Name}\": {nodes:N0} tree nodes, {v.Live.Inodes.Count:N0} inodes, {v.Live.Drecs.Count:N0} directory records.");
        }
        // Paths are prefixed with the volume's name only when more than one volume is listed.
        bool prefix = readable.Count > 1;

        // One set per volume, shared by the snapshot and history passes, so a deleted file is
        // listed once: by the first pass that names it.
        var emitted = readable.ToDictionary(v => v, _ => new HashSet<ulong>());
        int live = 0, fromSnapshots = 0, deleted = 0;

        // Files that still exist.
        if (includeExisting)
        {
            foreach (VolumeState v in readable)
            {
                Dictionary<ulong, (ulong Parent, string Name)> folders = v.Live.Folders();
                foreach (DirRecord drec in v.Live.Drecs.Values)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (!v.Live.Inodes.TryGetValue(drec.FileId, out Inode? inode) || !inode.IsRegular ||
                        PathOf(drec.Parent, folders) is not { } path)
                    {
                        continue;
                    }
                    if (Build(v, drec.Name, Located(v, path, prefix), inode, v.Live, Source.Live, null, nextId, true) is not { } file)
                    {
                        continue;
                    }
                    live++;
                    yield return file;
                }
            }
        }

        // The space manager must be loaded before the history is built and before the sweep, since
        // both rely on it for reuse checks and free runs.
        LoadSpaceMap();
        foreach (VolumeState v in readable)
        {
            // Snapshots name the files deleted after they were taken.
            ReadSnapshots(v, seen, onProgress, cancellation);
            Dictionary<ulong, (ulong, string)> folders = v.Live.Folders();
            foreach ((string name, _, Records state) in v.Snapshots)
            {
                foreach (RecoverableFile file in Deleted(v, state, Source.Snapshot, name,
                    folders, prefix, emitted[v], nextId, cancellation))
                {
                    fromSnapshots++;
                    yield return file;
                }
            }
        }

        // Trees from transactions before the newest one.
        ReadOlderCheckpoints(readable, seen, onProgress, cancellation);

        // Copy on write leaves tree nodes that no tree points to any more in blocks that
        // are now free; the leaves among them are read into the volumes' history as well.
        SweepOrphanNodes(readable, seen, onProgress, cancellation);

        foreach (VolumeState v in readable)
        {
            Dictionary<ulong, (ulong, string)> folders = v.Live.Folders();
            foreach (RecoverableFile file in Deleted(v, v.History, Source.History, null, folders, prefix, emitted[v], nextId, cancellation))
            {
                deleted++;
                yield return file;
            }
        }
        AuditLog.Info("scan",
            $"APFS walk finished: {live:N0} live files, {fromSnapshots:N0} deleted files kept by snapshots, " +
            $"{deleted:N0} deleted files from earlier tree states, {Overwritten:N0} deleted files whose blocks are all reused.");
    }

    private static string Located(VolumeState volume, string path, bool prefix) =>
        prefix ? volume.Name.Replace('\\', '_') + (path.Length > 0 ? "\\" + path : "") : path;

    /// <summary>
    /// The folder an id names in the first of the tables that knows it, as a path relative
    /// to the volume's root. The private directory and the root's parent are not listed.
    /// </summary>
    private static string? PathOf(ulong folder, params Dictionary<ulong, (ulong Parent, string Name)>[] tables)
    {
        var components = new List<string>();
        var visited = new HashSet<ulong>();
        ulong current = folder;
        while (current != RootDir)
        {
            if (current is RootDirParent or PrivateDir)
            {
                return null;
            }
            // A parent chain that loops, or that goes deeper than 256 components, is given up as
            // unresolved.
            if (!visited.Add(current) || components.Count > MaxSnapshots)
            {
                return "[unresolved]";
            }
            var found = (Parent: 0UL, Name: (string?)"");
            bool known = false;
            foreach (var table in tables)
            {
                if (table.TryGetValue(current, out found))
                {
                    known = true;
                    break;
                }
            }
            if (!known || found.Name is null)
            {
                // When a parent cannot be named, the part of the path already resolved is kept
                // under a placeholder.
                return "[folder no longer named]" + (components.Count == 0 ? "" : "\\" + String.Join('\\', ((IEnumerable<string>)components).Reverse()));
            }
            components.Add(found.Name.Replace('\\', '_'));
            current = found.Parent;
        }
        components.Reverse();
        return String.Join('\\', components);
    }

    /// <summary>
    /// The deleted files one set of records still names: regular inodes the live tree no
    /// longer has, and regular-file directory records whose inode is gone but whose extents
    /// survive, sized to the end of their last extent.
    /// </summary>
    private IEnumerable<RecoverableFile> Deleted(VolumeState volume, Records records, Source source, string? snapshot,
        Dictionary<ulong, (ulong Parent, string Name)> liveFolders, bool prefix, HashSet<ulong> emitted,
        Func<int> nextId, CancellationToken cancellation)
    {
        // This set's own folders come first, then the live tree, then the other snapshots, then
        // the history. The first table that names a folder decides the path.
        var tables = new List<Dictionary<ulong, (ulong Parent, string Name)>> { records.Folders(), liveFolders };
        tables.AddRange(volume.Snapshots.Where(s => !ReferenceEquals(s.State, records)).Select(s => s.State.Folders()));
        if (!ReferenceEquals(records, volume.History))
        {
            tables.Add(volume.History.Folders());
        }
        Dictionary<ulong, (ulong Parent, string Name)>[] folders = tables.ToArray();

        foreach (Inode inode in records.Inodes.Values)
        {
            cancellation.ThrowIfCancellationRequested();
            // A file still in the live tree, or already listed by an earlier set of records, is
            // not listed again.
            if (!inode.IsRegular || volume.Live.Inodes.ContainsKey(inode.Id) || emitted.Contains(inode.Id))
            {
                continue;
            }
            records.ByFile.TryGetValue(inode.Id, out DirRecord? drec);
            string name = drec?.Name ?? inode.Name ?? $"inode-{inode.Id}";
            // A null path means the file sits under the private directory or the root's parent.
            string path = PathOf(drec?.Parent ?? inode.Parent, folders) ?? "[private]";
            if (Build(volume, name, Located(volume, path, prefix), inode, records, source, snapshot, nextId,
                drec is not null || inode.Name is not null) is { } file)
            {
                emitted.Add(inode.Id);
                yield return file;
            }
        }

        foreach (DirRecord drec in records.Drecs.Values)
        {
            cancellation.ThrowIfCancellationRequested();
            if (drec.Type != DtReg || volume.Live.Inodes.ContainsKey(drec.FileId) ||
                records.Inodes.ContainsKey(drec.FileId) || emitted.Contains(drec.FileId) ||
                !records.Extents.TryGetValue(drec.FileId, out Dictionary<ulong, FileExtent>? extents) ||
                extents.Count == 0)
            {
                continue;
            }
            long end = 0;
            foreach (FileExtent x in extents.Values)
            {
                if (x.Logical <= long.MaxValue && x.Length <= long.MaxValue - x.Logical)
                {
                    end = Math.Max(end, (long)(x.Logical + x.Length));
                }
            }
            var inode = new Inode(drec.FileId, drec.Parent, drec.FileId, 0, 0x8000, 0, drec.Name, end, 0, drec.Xid, drec.Origin);
            string path = PathOf(drec.Parent, folders) ?? "[private]";
            if (Build(volume, drec.Name, Located(volume, path, prefix), inode, records, source, snapshot, nextId,
                true, true) is { } file)
            {
                emitted.Add(drec.FileId);
                yield return file;
            }
        }
    }

    /// <summary>
    /// Builds one file from a volume's records: its extents in file order, any bytes they do
    /// not cover filled with zeros, and its compression.
    /// </summary>
    private RecoverableFile? Build(VolumeState volume, string name, string path, Inode inode, Records records,
        Source source, string? snapshot, Func<int> nextId, bool named = true, bool sizeEstimated = false)
    {
        // A compressed file's inode says its size is zero; its decmpfs header in the
        // extended attribute says how large it is once decoded, and either carries the
        // compressed data itself or leaves it in the resource fork.
        CompressedContent? decompression = null;
        long fileSize = inode.Size;
        Dictionary<ulong, FileExtent>? extents;
        var reasons = new List<string>();
        bool noResourceFork = false;

        var allStates = new List<Records> { records };
        if (source != Source.Live)
        {
            // The file's own records are searched first, then the other snapshots, then the
            // history. Live files use only their own records.
            allStates.AddRange(volume.Snapshots.Select(s => s.State).Where(r => !ReferenceEquals(r, records)));
            if (!ReferenceEquals(records, volume.History))
            {
                allStates.Add(volume.History);
            }
        }

        // The compressed path is taken only when the inode's size is zero. A flagged inode with a
        // size is read as plain extents.
        if ((inode.BsdFlags & UfCompressed) != 0 && fileSize == 0)
        {
            Xattr? attribute = allStates.Select(r => r.Xattrs.GetValueOrDefault((inode.Id, "com.apple.decmpfs"))).FirstOrDefault(x => x is not null);
            if (attribute is null || ReadXattr(attribute, allStates) is not { } header ||
                Decmpfs.ParseHeader(header) is not (var type, var length, var payload) || length <= 0)
            {
                return null;
            }
            bool usesResourceFork = Decmpfs.UsesResourceFork(type);
            Xattr? resourceFork = allStates.Select(r => r.Xattrs.GetValueOrDefault((inode.Id, ResourceForkName))).FirstOrDefault(x => x is not null);
            // The resource fork counts as missing when it is absent or its stream size is zero.
            noResourceFork = usesResourceFork && (resourceFork is null || !(resourceFork.StreamSize > 0));
            extents = usesResourceFork && resourceFork is not null
                ? ExtentsOf(resourceFork.StreamId, allStates) : null;
            fileSize = length;
            decompression = new CompressedContent
            {
                Type = type,
                Payload = usesResourceFork ? [] : payload,
                SourceLength = usesResourceFork ? resourceFork?.StreamSize ?? 0 : 0
            };
            reasons.Add("macOS stored it compressed — " + Decmpfs.Describe(type) + " — and it is decoded as it is recovered.");
            if (noResourceFork)
            {
                reasons.Add("Its resource fork, where the compressed data is, was not found, so it cannot be decoded.");
            }
        }
        else
        {
            if (fileSize <= 0)
            {
                return null;
            }
            extents = ExtentsOf(inode.PrivateId, allStates);
        }

        // A compressed file maps its resource fork's length instead of its decoded size. For
        // inline data this is 0, and Map returns no runs.
        long mappedLength = decompression is null ? fileSize : decompression.SourceLength;
        (List<DataExtent> runs, long unmapped, long overwritten, long estimatedBlocks) =
            Map(extents, mappedLength, inode.SparseBytes, source == Source.History);
        // An uncompressed file, or a compressed one with resource-fork bytes to map, needs at
        // least one real run. A compressed file whose data is inline in its header needs none.
        if (decompression is null || mappedLength > 0)
        {
            if (runs.All(r => r.IsHole))
            {
                return null;
            }
        }
        // Deleted files whose compressed data is in a missing resource fork are dropped. Live ones
        // are still listed, as partial.
        if (source != Source.Live && noResourceFork)
        {
            return null;
        }
        bool readable = decompression is null ||
            (Decmpfs.IsSupported(decompression.Type) && unmapped == 0 && !noResourceFork);

        RecoveryConfidence confidence;
        switch (source)
        {
            case Source.Live:
                reasons.Insert(0, "A live file, listed in the APFS file-system tree with its name, size and extents.");
                confidence = unmapped > 0 || !readable ? RecoveryConfidence.Partial : RecoveryConfidence.Good;
                if (unmapped > 0)
                {
                    reasons.Add($"Its extents account for {mappedLength - unmapped:N0} of its {mappedLength:N0} bytes; the rest could not be mapped.");
                }
                else if (decompression is null)
                {
                    reasons.Add(runs.Count > 1 ? $"Its {runs.Count:N0} extents are reassembled in order." : "It is stored in one piece.");
                }
                break;

            case Source.Snapshot:
                reasons.Insert(0, "Deleted since the snapshot \"" + snapshot + "\" was taken. The snapshot still lists it, and keeps its blocks from being reused.");
                confidence = unmapped > 0 || !readable ? RecoveryConfidence.Partial : RecoveryConfidence.Good;
                if (unmapped > 0)
                {
                    reasons.Add($"Its extents account for {mappedLength - unmapped:N0} of its {mappedLength:N0} bytes.");
                }
                break;

            default:
                reasons.Insert(0, inode.Origin == "orphan"
                    ? "A deleted file's records, found in an APFS tree node that no tree links to any more — copy-on-write left it where it was."
                    : "A deleted file's records, found in an earlier checkpoint of the APFS container that has not yet been overwritten.");
                if (!named)
                {
                    reasons.Add("Its name did not survive; it is listed by its inode number.");
                }
                if (sizeEstimated)
                {
                    reasons.Add("Its inode did not survive, so its exact length is not known: it is taken to the end of its last block.");
                }
                if (estimatedBlocks > 0 && overwritten >= estimatedBlocks)
                {
                    // A deleted file whose blocks are all in use again is counted here and not
                    // listed.
                    Overwritten++; return null;
                }
                if (overwritten > 0 || unmapped > 0 || sizeEstimated || !readable)
                {
                    reasons.Add(overwritten > 0
                        ? $"{overwritten:N0} of its {estimatedBlocks:N0} blocks have since been given to other files, so that much of it is gone."
                        : unmapped > 0 ? "Its extents do not cover the whole file." : "");
                    confidence = RecoveryConfidence.Partial;
                }
                else if (_space is null)
                {
                    reasons.Add("The space manager could not be read, so whether its blocks have been reused is not known.");
                    confidence = RecoveryConfidence.Good;
                }
                else
                {
                    reasons.Add($"All {estimatedBlocks:N0} of its blocks are still free, so nothing has overwritten it.");
                    confidence = RecoveryConfidence.Good;
                }
                break;
        }

        if (decompression is not null && !Decmpfs.IsSupported(decompression.Type))
        {
            reasons.Add($"Compression type {decompression.Type} is not decoded by this version, so the file's content cannot be recovered yet.");
        }
        // The choice in the partial branch yields "" when only the size estimate or an unreadable
        // format caused it, so blank reasons are removed here.
        reasons.RemoveAll(String.IsNullOrEmpty);

        DataExtent first = runs.FirstOrDefault(r => !r.IsHole);
        return new RecoverableFile
        {
            Id = nextId(),
            Name = name,
            OriginalPath = "\\" + path,
            SizeInBytes = fileSize,
            DataOffset = first.Length > 0 ? first.Offset : 0,
            Extents = runs,
            Compression = decompression,
            Modified = Time(inode.Modified),
            Exists = source == Source.Live,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons
        };
    }

    /// <summary>
    /// Lays a stream's extent records out in logical order: gaps become holes, a record that
    /// starts inside bytes an earlier one already covers is skipped, and records pointing
    /// outside the container count as unmapped. When <paramref name="check"/> is set, each
    /// block is also checked against the space manager for reuse.
    /// </summary>
    private (List<DataExtent> Runs, long Unmapped, long Overwritten, long Estimated) Map(
        Dictionary<ulong, FileExtent>? extents, long length, long sparse, bool check)
    {
        var runs = new List<DataExtent>();
        long unmapped = 0, overwritten = 0, estimated = 0, entries = 0;
        if (extents is null || length <= 0)
        {
            // Without extents, the whole length counts as unmapped.
            return (runs, Math.Max(length, 0), 0, 0);
        }
        long cursor = 0, missing = 0;
        var segments = extents.Values.OrderBy(x => x.Logical);
        foreach (FileExtent x in segments)
        {
            if (cursor >= length)
            {
                break;
            }
            if (x.Length == 0 || x.Logical > long.MaxValue || x.Length > long.MaxValue)
            {
                continue;
            }

            long logical = (long)x.Logical;
            if (logical >= length)
            {
                break;
            }
            if (logical < cursor)
            {
                // A segment that starts inside bytes already covered is dropped whole, even if it
                // reaches past them.
                continue; // overlapped by a segment already placed
            }

            if (logical > cursor)
            {
                // A gap before a segment reads as zeros. It counts toward the missing bytes that
                // are weighed against the sparse count.
                runs.Add(DataExtent.Hole(logical - cursor));
                missing += logical - cursor;
            }

            long wanted = Math.Min((long)x.Length, length - logical);
            // The blocks a segment touches, rounded up. With 4096 byte blocks, 10,000 bytes span 3
            // blocks.
            long spanned = (wanted + BlockSize - 1) / BlockSize; // a segment may end mid block
            ulong fsBlock = x.Block;
            if (fsBlock == 0)
            {
                // A hole written into the extent tree: reads back as zeros.
                runs.Add(DataExtent.Hole(wanted));
            }
            else if (fsBlock >= (ulong)BlockCount ||
                (ulong)spanned > (ulong)BlockCount - fsBlock)
            {
                // A segment running past the container's end is left as zeros and counted
                // unmapped.
                runs.Add(DataExtent.Hole(wanted));
                unmapped += wanted; // points outside the container (a corrupt record)
            }
            else
            {
                runs.Add(new DataExtent((long)fsBlock * BlockSize, wanted));
                estimated += spanned;
                if (check && _space is not null)
                {
                    // The reuse check stops after 2^24 blocks per file. Blocks past that are not
                    // counted as overwritten.
                    for (long b = 0; b < spanned && entries < 1 << 24; b++, entries++)
                    {
                        if (_space.InUse(fsBlock + (ulong)b) == true)
                        {
                            overwritten++;
                        }
                    }
                }
            }
            cursor = logical + wanted;
        }
        if (cursor < length)
        {
            missing += length - cursor;
        }
        // Gaps between segments and the tail past the last one read back as zeros; only
        // what exceeds the inode's sparse byte count is counted as unmapped.
        if (missing > sparse)
        {
            // Only the part of the gaps and tail beyond the inode's sparse byte count counts as
            // unmapped. With 12 KB missing and 8 KB sparse, 4 KB is unmapped.
            unmapped += missing - Math.Min(sparse, missing);
        }
        return (runs, unmapped, overwritten, estimated);
    }

    /// <summary>
    /// A stream's extents from the first set of records that has any.
    /// </summary>
    private static Dictionary<ulong, FileExtent>? ExtentsOf(ulong stream, List<Records> states) =>
        states.Select(r => r.Extents.GetValueOrDefault(stream)).FirstOrDefault(x => x is { Count: > 0 });

    private byte[]? ReadXattr(Xattr xattr, List<Records> states)
    {
        if (xattr.Embedded is not null)
        {
            return xattr.Embedded;
        }
        // An attribute stream is read whole into memory, so it is limited to 16 MB.
        if (xattr.StreamSize <= 0 || xattr.StreamSize > 16_777_216 ||
            ExtentsOf(xattr.StreamId, states) is not { } extents)
        {
            return null;
        }
        (List<DataExtent> runs, long unmapped, _, _) = Map(extents, xattr.StreamSize, 0, false);
        if (unmapped > 0)
        {
            return null;
        }
        using var data = new MemoryStream();
        foreach (DataExtent run in runs)
        {
            // Holes are filled with zeros. The read lengths are safe to cast because the attribute
            // is capped at 16 MB.
            byte[] chunk = run.IsHole ? new byte[run.Length] : _reader.Read(run.Offset, (int)run.Length);
            if (chunk.Length != run.Length)
            {
                return null;
            }
            data.Write(chunk);
        }
        return data.ToArray();
    }

    /// <summary>Nanoseconds since the Unix epoch as local time, or null when the time is
    /// unset or beyond what a <see cref="DateTime"/> can hold.</summary>
    private static DateTime? Time(ulong nanoseconds) =>
        nanoseconds == 0 || nanoseconds / 100 > (ulong)(DateTime.MaxValue.Ticks - DateTime.UnixEpoch.Ticks)
            ? null
            : DateTime.UnixEpoch.AddTicks((long)(nanoseconds / 100)).ToLocalTime();

    /// <summary>
    /// Reads a volume's snapshots: its metadata tree (<c>apfs_snap_meta_tree_oid</c>)'s
    /// <c>APFS_TYPE_SNAP_METADATA</c> records, and each one's file system trees through the
    /// volume superblock the snapshot kept. Each snapshot's records are kept on the volume,
    /// newest snapshot first.
    /// </summary>
    private void ReadSnapshots(VolumeState volume, Dictionary<ulong, (ulong, ulong)> seen,
        Action<long, byte[]>? onProgress, CancellationToken cancellation)
    {
        ulong metaTree = ApfsObjects.U64(volume.Super, 152);
        if (metaTree == 0 || volume.Omap is null)
        {
            return;
        }

        var snapshots = new List<(ulong Xid, ulong Sblock, string Name)>();
        // The metadata tree keeps its own set of visited nodes, apart from the one the file system
        // walks share.
        var seenRoots = new Dictionary<ulong, (ulong, ulong)>();
        foreach (ApfsNode node in Leaves(metaTree,
            Resolver(ApfsObjects.U32(volume.Super, 124), volume.Omap, CheckpointXid),
            16, seenRoots, null, cancellation))
        {
            foreach (ApfsEntry entry in node.Entries(MaxTreeDepth, MaxTreeDepth))
            {
                ulong xid = ApfsObjects.U64(node.Block, entry.KeyAt);
                // Only snapshot metadata records are kept. Their id is the snapshot's transaction,
                // and at most 256 of them are read.
                if ((int)(xid >> 60) != RecordSnapMetadata || entry.ValueLength < 50 ||
                    snapshots.Count >= MaxSnapshots)
                {
                    continue;
                }
                int nameLength = ApfsObjects.U16(node.Block, entry.ValueAt + 48);
                string name = nameLength > 0 && 50 + nameLength <= entry.ValueLength
                    ? Utf8(node.Block, entry.ValueAt + 50, nameLength) : "";
                snapshots.Add((xid & 0x0FFF_FFFF_FFFF_FFFF,
                    ApfsObjects.U64(node.Block, entry.ValueAt + 8), name.Length > 0 ? name : "Unnamed"));
            }
        }

        // Snapshots are read and kept newest first, so Deleted lists a file under the newest
        // snapshot that still has it.
        foreach ((ulong xid, ulong sblock, string name) in snapshots.OrderByDescending(s => s.Xid))
        {
            // Each snapshot's metadata record points at its volume superblock copy, taken
            // in that transaction (snap_meta_val_t sblock_oid); the roots in it are the
            // trees as the snapshot keeps them.
            byte[]? copy = ReadBlock(sblock);
            if (copy is null || !ApfsObjects.ChecksumValid(copy) ||
                ApfsObjects.Type(copy) != 13 ||
                BinaryPrimitives.ReadUInt32LittleEndian(copy.AsSpan(32)) != 0x4253_5041)
            {
                continue;
            }
            var state = new Records();
            int nodes = ReadTree(volume, copy, volume.Omap, xid, state, "snapshot",
                seen, onProgress, cancellation);
            volume.Snapshots.Add((name, xid, state));
            AuditLog.Info("scan", $"APFS volume \"{volume.Name}\": snapshot \"{name}\" (transaction {xid:N0}), {nodes:N0} tree nodes not shared with the live tree.");
        }
    }

    /// <summary>
    /// Adds one set of records to another, keeping the newest of each.
    /// </summary>
    private static void Merge(Records from, Records into)
    {
        foreach (Inode inode in from.Inodes.Values)
        {
            into.Add(inode);
        }
        foreach (DirRecord drec in from.Drecs.Values)
        {
            into.Add(drec);
        }
        foreach ((ulong file, var segments) in from.Extents)
        {
            foreach (FileExtent extent in segments.Values)
            {
                into.Add(file, extent);
            }
        }
        foreach (((ulong file, string name), Xattr xattr) in from.Xattrs)
        {
            into.Add(file, name, xattr);
        }
        // Count adds the other set's total, not just the records the newer-wins rules kept.
        into.Count += from.Count;
    }

    /// <summary>
    /// Reads the container's space manager — the allocation bitmaps — from its checkpoint
    /// mapping, so a deleted file's blocks can be checked against what is in use now.
    /// </summary>
    private void LoadSpaceMap()
    {
        if (_space is not null || _super.Length == 0)
        {
            return;
        }
        ulong oid = ApfsObjects.U64(_super, 152); // nx_spaceman_oid
        if (!_ephemeral.TryGetValue(oid, out var where))
        {
            return;
        }
        byte[]? spaceMan = ReadObject(where.Paddr, where.Size);
        if (spaceMan is null || ApfsObjects.Type(spaceMan) != 5)
        {
            return;
        }
        _space = SpaceMap.Load(this, spaceMan);
        if (_space is null)
        {
            AuditLog.Warning("scan", "APFS: the space manager could not be read; deleted files are listed without checking their blocks.");
        }
    }

    /// <summary>
    /// Every run of blocks the space manager shows as free; the whole container but block 0
    /// when the space manager could not be read.
    /// </summary>
    private IEnumerable<(ulong Start, ulong Count)> FreeRuns()
    {
        if (_space is null)
        {
            // The space manager could not be read, so every block but block 0 is treated as free.
            yield return (1 /* never block 0, which reads as "no address" */, (ulong)(BlockCount - 1));
            yield break;
        }
        foreach ((ulong start, ulong count) in _space.FreeRuns())
        {
            yield return (start, count);
        }
    }

    /// <summary>
    /// Reads each volume's trees as the older checkpoints kept them, into the volume's
    /// history. Nodes the walks have already read are not read again.
    /// </summary>
    private void ReadOlderCheckpoints(List<VolumeState> volumes, Dictionary<ulong, (ulong, ulong)> seen,
        Action<long, byte[]>? onProgress, CancellationToken cancellation)
    {
        int nodes = 0;
        // The checkpoints are sorted newest first, so the 64 taken are the newest ones older than
        // the chosen checkpoint.
        foreach ((ulong xid, byte[] sb) in _checkpoints.Where(c => c.Xid < CheckpointXid)
            .Take(MaxOlderCheckpoints))
        {
            cancellation.ThrowIfCancellationRequested();
            ContainerOmap? omap = ContainerOmap.Open(this, BinaryPrimitives.ReadUInt64LittleEndian(sb.AsSpan(160)));
            if (omap is null)
            {
                continue;
            }
            foreach (VolumeState v in volumes)
            {
                byte[]? apsb = ReadVolumeSuperblock(omap, v.FsOid, xid);
                if (apsb is not null &&
                    ContainerOmap.Open(this, ApfsObjects.U64(apsb, 128)) is { } volumeOmap)
                {
                    nodes += ReadTree(v, apsb, volumeOmap, xid, v.History, "checkpoint",
                        seen, onProgress, cancellation);
                }
            }
        }
        if (nodes > 0)
        {
            AuditLog.Info("scan", $"APFS: {nodes:N0} tree nodes of older checkpoints differ from the live trees.");
        }
    }

    /// <summary>
    /// Reads the free blocks, up to <see cref="OrphanSweepBudget"/>, and takes apart each one
    /// that is a file system tree leaf no walk has already read, adding its records to the
    /// history of the volume they fit best.
    /// </summary>
    private void SweepOrphanNodes(List<VolumeState> volumes, Dictionary<ulong, (ulong, ulong)> seen,
        Action<long, byte[]>? onProgress, CancellationToken cancellation)
    {
        if (volumes.Count == 0)
        {
            return;
        }
        // The budget in blocks. Once it is spent the sweep stops, and the log says so.
        long budget = OrphanSweepBudget / BlockSize;
        long read = 0;
        int added = 0;
        var folders = volumes.ToDictionary(v => v, v => v.Live.Folders());
        foreach ((ulong paddr, ulong run) in FreeRuns())
        {
            if (read >= budget)
            {
                break;
            }
            // Runs are cut to the remaining budget. 32 GB of 4 KB blocks is 8,388,608 blocks.
            ulong count = (ulong)Math.Min((long)run, budget - read);
            read += (long)count;
            foreach ((ulong block, byte[] data) in ReadRun(paddr, count))
            {
                cancellation.ThrowIfCancellationRequested();
                // Progress is reported every 256 blocks of a run, and again for every node found.
                if ((block - paddr) % 256 == 0)
                {
                    onProgress?.Invoke((long)block * BlockSize, data[..16]);
                }
                uint type = ApfsObjects.Type(data);
                // Object types 2 and 3 are B-tree nodes, subtype 14 is a file system tree, and the
                // 16 bit field at offset 34 is the node's level.
                if (type is not (2 or 3) ||
                    ApfsObjects.Subtype(data) != 14 ||
                    ApfsObjects.U16(data, 34) != 0 || // a leaf: only a leaf can name a file's records
                    seen.ContainsKey(block) ||
                    ApfsNode.Parse(data, 14) is not { } node)
                {
                    continue;
                }
                onProgress?.Invoke((long)block * BlockSize, data[..16]);
                var state = new Records();
                // The node is first read with the first volume's key layout, because its owner is
                // not known yet.
                ReadLeaf(node, volumes[0].Hashed, state, "orphan");

                // The node names no volume, so it goes to the volume its records fit best;
                // its names are read again if that volume's directory keys are hashed
                // differently from the first volume's.
                VolumeState owner = volumes.Count == 1 ? volumes[0] : Owner(volumes, state, folders);
                // The node is read again only when its owner's key layout differs from the first
                // volume's.
                if (owner.Hashed != volumes[0].Hashed)
                {
                    state = new Records();
                    ReadLeaf(node, owner.Hashed, state, "orphan");
                }
                // Records merged into the owner follow its newest-wins rules, so an orphan record
                // never replaces a newer one.
                Merge(state, owner.History);
                added++;
            }
        }
        AuditLog.Info("scan", $"APFS: {read:N0} free blocks swept for unlinked tree nodes; {added:N0} found" +
            (read >= budget ? $" (the sweep stops after {OrphanSweepBudget >> 30:N0} GB)." : "."));
    }

    /// <summary>
    /// The volume an unlinked node's records most likely belong to: one whose next object id
    /// is not below the ids the node names, with the most parents the volume knows as
    /// folders, and then the one with the most live inodes.
    /// </summary>
    private static VolumeState Owner(List<VolumeState> volumes, Records records,
        Dictionary<VolumeState, Dictionary<ulong, (ulong Parent, string Name)>> folders)
    {
        var parents = records.Drecs.Values.Select(d => d.Parent).Concat(records.Inodes.Values.Select(i => i.Parent)).ToList();
        ulong highest = records.Drecs.Values.Select(d => d.FileId).Concat(records.Inodes.Keys).DefaultIfEmpty(0UL).Max();
        // A volume whose next object id is not above the highest id the node names could not have
        // handed out that id, so it scores -1 and ranks below every volume that could have. Ties
        // on the parent count go to the volume with more live inodes.
        return volumes.Select(v => (Volume: v, Score: highest >= v.NextObjectId && v.NextObjectId > 0 ? -1
                : parents.Count(p => p == RootDir || folders[v].ContainsKey(p))))
            .OrderByDescending(s => s.Score).ThenByDescending(s => s.Volume.Live.Inodes.Count).First().Volume;
    }

    /// <summary>What a drive's card shows of one volume.</summary>
    public sealed record ApfsVolumeSummary(
        string Name,
        bool Encrypted,
        ushort Role,
        long Files,
        long Folders,
        Guid Uuid = default);

    /// <summary>
    /// An object map (<c>omap_phys_t</c>): its B-tree from <c>(oid, transaction)</c> to the
    /// block an object was written in.
    /// </summary>
    private sealed class ContainerOmap
    {
        private readonly ApfsContainer _owner;
        private readonly ulong _root;

        private ContainerOmap(ApfsContainer owner, ulong root)
        {
            _owner = owner;
            _root = root;
        }

        public static ContainerOmap? Open(ApfsContainer owner, ulong omapPaddr)
        {
            byte[]? block = owner.ReadBlock(omapPaddr);
            if (block is null || !ApfsObjects.ChecksumValid(block) ||
                ApfsObjects.Type(block) != 11)
            {
                return null;
            }
            ulong root = ApfsObjects.U64(block, 48); // om_tree_oid
            // The object map counts only if its root node parses.
            return owner.CachedNode(root, 11) is null ? null : new ContainerOmap(owner, root);
        }

        /// <summary>The address of the newest copy of an object written at or before
        /// <paramref name="maxXid"/>, or none when the object is not in this tree.</summary>
        public ulong? Lookup(ulong oid, ulong maxXid)
        {
            ulong at = _root;
            int expectedChildLevel = int.MaxValue;
            for (int depth = 0; depth < MaxTreeDepth; depth++)
            {
                ApfsNode? node = _owner.CachedNode(at, 11);
                if (node is null || node.Level >= expectedChildLevel)
                {
                    return null;
                }
                // Each step down must reach a lower level, so a pointer loop ends at the first
                // node that does not descend.
                expectedChildLevel = node.Level;

                // Descend into the child whose range holds every copy of the object up to maxXid.
                int child = -1;
                ulong bestOid = 0, bestXid = 0;
                var entries = node.Entries(MaxTreeDepth, MaxTreeDepth);
                for (int i = 0; i < entries.Count; i++)
                {
                    ulong entryOid = ApfsObjects.U64(node.Block, entries[i].KeyAt);
                    ulong entryXid = ApfsObjects.U64(node.Block, entries[i].KeyAt + 8);
                    // An entry qualifies if its key is at or below (oid, maxXid), and of those the
                    // highest key wins. For oid 7 and maxXid 50, the keys (7,40) and (7,60) give
                    // (7,40), and (6,99) loses to it because its oid is lower.
                    bool atOrBefore = entryOid < oid || (entryOid == oid && entryXid <= maxXid);
                    bool laterThanBest = child < 0 || entryOid > bestOid || (entryOid == bestOid && entryXid > bestXid);
                    if (atOrBefore && laterThanBest)
                    {
                        child = i; bestOid = entryOid; bestXid = entryXid;
                    }
                }
                if (child < 0)
                {
                    return null;
                }
                ApfsEntry e = entries[child];
                if (node.IsLeaf)
                {
                    if (bestOid != oid || e.ValueLength < 16)
                    {
                        return null;
                    }
                    // Bit 0 of the value flags marks a deleted mapping.
                    if ((ApfsObjects.U32(node.Block, e.ValueAt) & 0x1) != 0)
                    {
                        return null; // the mapping is marked deleted
                    }
                    ulong paddr = ApfsObjects.U64(node.Block, e.ValueAt + 8);
                    return paddr == 0 ? null : paddr;
                }
                // The child's address is the value's first 8 bytes. The object map's tree is
                // physical.
                at = ApfsObjects.U64(node.Block, e.ValueAt);
            }
            return null;
        }
    }

    private sealed record Inode(ulong Id, ulong Parent, ulong PrivateId, ulong Modified, ushort Mode,
        uint BsdFlags, string? Name, long Size, long SparseBytes, ulong Xid, string Origin)
    {
        public bool IsRegular => (Mode & 0xF000) == 0x8000;
        public bool IsDirectory => (Mode & 0xF000) == 0x4000;
    }

    /// <summary>One file system tree record: a directory entry naming a child inode.</summary>
    private sealed record DirRecord(ulong Parent, string Name, ulong FileId, int Type, ulong Xid, string Origin);

    /// <summary>
    /// One file extent record: a run of file bytes backed by blocks from <c>Block</c> on
    /// (which may be zero: a hole written into the extent tree, which reads back as zeros).
    /// </summary>
    private readonly record struct FileExtent(ulong Logical, ulong Length, ulong Block, ulong Xid);

    /// <summary>
    /// An extended attribute's data, inline or as a data stream's id and size.
    /// </summary>
    private sealed record Xattr(byte[]? Embedded, ulong StreamId, long StreamSize, ulong Xid);

    /// <summary>Everything read out of one set of file system trees — live, one snapshot,
    /// or the history of earlier transactions. Kept to the newest record per id.</summary>
    private sealed class Records
    {
        public long Count;

        private Dictionary<ulong, (ulong Parent, string Name)>? _folders;

        /// <summary>The folders among these records, by id, and what they are called:
        /// every directory record naming a directory, and every directory inode that
        /// carries its own name.</summary>
        public Dictionary<ulong, (ulong Parent, string Name)> Folders() => _folders ??= BuildFolders();

        private Dictionary<ulong, (ulong, string)> BuildFolders()
        {
            var folders = new Dictionary<ulong, (ulong, string)>();
            foreach (DirRecord r in Drecs.Values)
            {
                // A record counts as a folder when its type says so or its inode is a directory.
                if (r.Type == DtDir || Inodes.TryGetValue(r.FileId, out Inode? i) && i.IsDirectory)
                {
                    folders.TryAdd(r.FileId, (r.Parent, r.Name));
                }
            }
            foreach (Inode i in Inodes.Values)
            {
                if (i.IsDirectory && i.Name is { Length: > 0 } name)
                {
                    folders.TryAdd(i.Id, (i.Parent, name));
                }
            }
            return folders;
        }

        public void Add(Inode inode)
        {
            // A newer inode wins unless it lost the size the older one had; one with a size
            // always replaces one without.
            if (Inodes.TryGetValue(inode.Id, out Inode? existing) &&
                (inode.Xid <= existing.Xid || inode.Size == 0 && existing.Size > 0) &&
                !(inode.Size > 0 && existing.Size == 0))
            {
                return;
            }
            Inodes[inode.Id] = inode;
            _folders = null;
        }

        public void Add(DirRecord drec)
        {
            // A directory entry is keyed by (parent, name). An equal transaction keeps the record
            // already stored.
            if (Drecs.TryGetValue((drec.Parent, drec.Name), out DirRecord? existing) && existing.Xid >= drec.Xid)
            {
                return;
            }
            Drecs[(drec.Parent, drec.Name)] = drec;
            _folders = null;
            // The reverse index keeps its newest record per id too.
            if (!ByFile.TryGetValue(drec.FileId, out DirRecord? back) || back.Xid <= drec.Xid)
            {
                ByFile[drec.FileId] = drec;
            }
        }

        public void Add(ulong stream, FileExtent extent)
        {
            if (!Extents.TryGetValue(stream, out Dictionary<ulong, FileExtent>? set))
            {
                Extents[stream] = set = [];
            }
            if (set.TryGetValue(extent.Logical, out FileExtent existing) && existing.Xid >= extent.Xid)
            {
                return;
            }
            // Once a stream holds the maximum number of extents, new offsets are refused. Extents
            // at offsets already held can still be replaced.
            if (set.Count >= MaxExtentsPerStream && !set.ContainsKey(extent.Logical))
            {
                return;
            }
            set[extent.Logical] = extent;
        }

        public void Add(ulong owner, string name, Xattr xattr)
        {
            // The newer record of an attribute shadows the older.
            if (Xattrs.TryGetValue((owner, name), out Xattr? existing) && existing.Xid >= xattr.Xid)
            {
                return;
            }
            Xattrs[(owner, name)] = xattr;
        }

        public readonly Dictionary<ulong, Inode> Inodes = [];
        public readonly Dictionary<(ulong Parent, string Name), DirRecord> Drecs = [];
        public readonly Dictionary<ulong, DirRecord> ByFile = [];
        public readonly Dictionary<ulong, Dictionary<ulong, FileExtent>> Extents = [];
        public readonly Dictionary<(ulong File, string Name), Xattr> Xattrs = [];
    }

    /// <summary>One volume's own superblock, the records of its live trees, its snapshots,
    /// and the records the history walks add.</summary>
    private sealed class VolumeState
    {
        public VolumeState(ulong fsOid, byte[] apsb)
        {
            FsOid = fsOid;
            Super = apsb;
            Name = VolumeName(apsb);
            Role = ApfsObjects.U16(apsb, 0x3C4);
            // A volume is treated as encrypted unless its plaintext flag is set, so a zero flags
            // field reads as encrypted.
            Encrypted = (ApfsObjects.U64(apsb, 0x108) & FsUnencrypted) == 0;
            ulong features = ApfsObjects.U64(apsb, 0x38);
            // A case- or normalization-insensitive volume stores directory keys with the hashed
            // layout.
            Hashed = (features & (IncompatCaseInsensitive | IncompatNormalizationInsensitive)) != 0;
            Sealed = (ApfsObjects.U64(apsb, 0x38) & IncompatSealed) != 0;
            NextObjectId = ApfsObjects.U64(apsb, 0xB0);
        }

        public ulong FsOid { get; }
        public byte[] Super { get; }
        public string Name { get; }
        public ushort Role { get; }
        public bool Encrypted { get; }
        public bool Hashed { get; }
        public bool Sealed { get; }
        public ulong NextObjectId { get; }
        public ContainerOmap? Omap { get; set; }
        public bool Read { get; set; }
        /// <summary>
        /// The UUID is read as 16 big-endian bytes, which is the form compared against
        /// ApfsVolumeReader.Volume.
        /// </summary>
        public Guid Uuid => new(Super.AsSpan(0xF0, 16), bigEndian: true);
        public ApfsVolumeSummary Summary => new(Name, Encrypted, Role,
            (long)Math.Min(ApfsObjects.U64(Super, 0xB8), long.MaxValue),
            (long)Math.Min(ApfsObjects.U64(Super, 0xC0), long.MaxValue),
            Uuid);
        public Records Live { get; } = new();
        public Records History { get; } = new();
        public List<(string Name, ulong Xid, Records State)> Snapshots { get; } = [];

        private static string VolumeName(byte[] apsb)
        {
            int nul = Array.IndexOf(apsb, (byte)0, 0x2C0, 256);
            // The name field is 256 bytes. The name stops at the first NUL, and a name that is
            // empty or holds control characters becomes "Untitled".
            string name = Encoding.UTF8.GetString(apsb, 0x2C0, (nul < 0 ? 0x3C0 : nul) - 0x2C0).Trim();
            return name.Length > 0 && !name.Any(char.IsControl) ? name : "Untitled";
        }
    }

    /// <summary>
    /// The container's space manager (<c>spaceman_phys_t</c>), reduced to what the search
    /// needs: whether a block that once held a file's data is in use now. Blocks the free
    /// queues hold are free; blocks inside a chunk with nothing allocated are free, blocks
    /// inside a full chunk are in use, and the rest are checked against the chunk's bitmap.
    /// </summary>
    private sealed class SpaceMap
    {
        private readonly ApfsContainer _owner;
        private readonly uint _blocksPerChunk;
        private readonly SortedDictionary<ulong, (ulong Paddr, uint Count, uint Free, ulong Bitmap)> _chunks = [];
        private readonly Dictionary<ulong, byte[]?> _bitmaps = [];

        private SpaceMap(ApfsContainer owner, uint blocksPerChunk) =>
            (_owner, _blocksPerChunk) = (owner, blocksPerChunk);

        public static SpaceMap? Load(ApfsContainer owner, byte[] sm)
        {
            uint blocksPerChunk = ApfsObjects.U32(sm, 36); // sm_blocks_per_chunk
            // One bitmap block holds BlockSize * 8 bits, which is 32,768 for 4 KB blocks, so a
            // chunk cannot have more blocks than that.
            if (blocksPerChunk == 0 || blocksPerChunk > owner.BlockSize * 8)
            {
                return null;
            }
            var map = new SpaceMap(owner, blocksPerChunk);

            // Chunk info blocks are listed either in chunk info address blocks, whose
            // addresses the space manager holds, or directly in the space manager.
            uint ciCount = ApfsObjects.U32(sm, 64);
            uint cabCount = ApfsObjects.U32(sm, 68);
            int addrOffset = (int)ApfsObjects.U32(sm, 80);
            var ci = new List<ulong>();
            if (cabCount > 0)
            {
                for (int b = 0; b < Math.Min(cabCount, 65_536u) && addrOffset + b * 8 + 8 <= sm.Length; b++)
                {
                    byte[]? cab = owner.ReadBlock(ApfsObjects.U64(sm, addrOffset + b * 8));
                    if (cab is null || !ApfsObjects.ChecksumValid(cab) ||
                        ApfsObjects.Type(cab) != 6)
                    {
                        continue;
                    }
                    // The count is capped by what fits after the 40 byte header, 8 bytes per
                    // address.
                    uint count = Math.Min(ApfsObjects.U32(cab, 36), (uint)((cab.Length - 40) / 8));
                    for (int i = 0; i < count; i++)
                    {
                        ci.Add(ApfsObjects.U64(cab, 40 + i * 8));
                    }
                }
            }
            else
            {
                for (int i = 0; i < Math.Min(ciCount, 1u << 20) &&
                    addrOffset + i * 8 + 8 <= sm.Length; i++)
                {
                    // Without address blocks, the chunk info block addresses sit directly in the
                    // space manager at the stated offset.
                    ci.Add(ApfsObjects.U64(sm, addrOffset + i * 8));
                }
            }

            foreach (ulong paddr in ci.Take(1 << 20))
            {
                byte[]? cib = owner.ReadBlock(paddr);
                if (cib is null || !ApfsObjects.ChecksumValid(cib) ||
                    ApfsObjects.Type(cib) != 7)
                {
                    continue;
                }
                // The count is capped at the 32 byte chunk entries that fit after the 40 byte
                // header.
                uint count = Math.Min(ApfsObjects.U32(cib, 36), (uint)((cib.Length - 40) / 32));
                for (int i = 0; i < count; i++)
                {
                    int at = 40 + i * 32;
                    ulong caddr = ApfsObjects.U64(cib, at + 8);
                    // A chunk's block count is capped at the blocks per chunk, so bitmap indexes
                    // stay within one bitmap block.
                    uint chunkCount = Math.Min(ApfsObjects.U32(cib, at + 16), blocksPerChunk);
                    uint free = ApfsObjects.U32(cib, at + 20);
                    ulong bitmap = ApfsObjects.U64(cib, at + 24);
                    if (caddr < (ulong)owner.BlockCount && chunkCount != 0)
                    {
                        // Chunks are keyed by their index (start block / blocks per chunk), which
                        // is how InUse finds a block's chunk.
                        map._chunks[caddr / blocksPerChunk] = (caddr, chunkCount, free, bitmap);
                    }
                }
            }

            if (map._chunks.Count == 0)
            {
                return null;
            }

            // The free queues: blocks freed by committed transactions but not yet returned
            // to the bitmaps.
            for (int q = 0; q < 3; q++)
            {
                // The free queues are 40 byte entries from offset 200, and each one's tree id is 8
                // bytes into its entry.
                ulong tree = ApfsObjects.U64(sm, 200 + q * 40 + 8);
                if (tree == 0)
                {
                    continue;
                }
                var seen = new Dictionary<ulong, (ulong, ulong)>();
                // Free queue trees are ephemeral, so their nodes are found through the checkpoint
                // mappings. Subtype 9 selects a free queue node.
                foreach (ApfsNode node in owner.Leaves(tree, owner.Resolver(0x8000_0000, null, 0), 9,
                    seen, null, CancellationToken.None))
                {
                    foreach (ApfsEntry entry in node.Entries(MaxTreeDepth, 8))
                    {
                        if (map._queued.Count >= 4_194_304)
                        {
                            break;
                        }
                        ulong start = ApfsObjects.U64(node.Block, entry.KeyAt + 8);
                        // A free queue entry without a value stands for a single block.
                        ulong length = entry.ValueLength >= 8 ? ApfsObjects.U64(node.Block, entry.ValueAt) : 1;
                        if (start < (ulong)owner.BlockCount && length > 0)
                        {
                            map._queued.Add((start, Math.Min(length, (ulong)owner.BlockCount - start)));
                        }
                    }
                }
            }
            // Queued uses a binary search, so the ranges must be sorted first.
            map._queued.Sort();
            foreach ((ulong start, ulong length) in map._queued)
            {
                // Every chunk a range touches is marked. With 32,768 blocks per chunk, blocks
                // 32,000 through 33,000 mark chunks 0 and 1.
                for (ulong chunk = start / blocksPerChunk;
                    chunk <= (start + length - 1) / blocksPerChunk && map._queuedChunks.Count < 1 << 20; chunk++)
                {
                    map._queuedChunks.Add(chunk);
                }
            }
            return map;
        }

        /// <summary>Whether a free queue holds <paramref name="block"/>.</summary>
        private bool Queued(ulong block)
        {
            int low = 0, high = _queued.Count - 1;
            while (low <= high)
            {
                int mid = (low + high) / 2;
                (ulong start, ulong count) = _queued[mid];
                if (block < start)
                {
                    high = mid - 1;
                }
                else if (block >= start + count)
                {
                    low = mid + 1;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether <paramref name="block"/> is in use now, or null when the space manager
        /// does not say.
        /// </summary>
        public bool? InUse(ulong block)
        {
            // A queued block counts as free even if its chunk's bitmap still marks it allocated.
            // That is why the queues are checked first.
            if (Queued(block))
            {
                return false;
            }
            if (!_chunks.TryGetValue(block / _blocksPerChunk, out var chunk) ||
                block < chunk.Paddr || block - chunk.Paddr >= chunk.Count)
            {
                return null;
            }
            if (chunk.Free == chunk.Count)
            {
                return false; // a chunk with no allocated blocks
            }
            if (chunk.Free == 0)
            {
                return true; // a full chunk
            }
            byte[]? bitmap = Bitmap(block / _blocksPerChunk, chunk.Bitmap);
            if (bitmap is null)
            {
                return null;
            }
            ulong local = block - chunk.Paddr;
            // Bit (local & 7) of byte (local >> 3). Local block 10 is bit 2 of byte 1.
            return (bitmap[local >> 3] & (1 << (int)(local & 7))) != 0;
        }

        private byte[]? Bitmap(ulong chunk, ulong address)
        {
            if (_bitmaps.TryGetValue(chunk, out byte[]? map))
            {
                return map;
            }
            // Like the node cache, the bitmap cache is dropped whole once it reaches its limit.
            if (_bitmaps.Count >= 65_536)
            {
                _bitmaps.Clear();
            }
            // A missing bitmap address is cached as null, and InUse then answers "not known".
            byte[]? read = address == 0 ? null : _owner.ReadBlock(address);
            _bitmaps[chunk] = read;
            return read;
        }

        /// <summary>The runs of free blocks: whole chunks with nothing allocated, and in the
        /// other chunks the blocks not in use. Full chunks no free queue touches are skipped.</summary>
        public IEnumerable<(ulong Start, ulong Count)> FreeRuns()
        {
            foreach ((ulong index, (ulong paddr, uint count, uint free, _)) in _chunks)
            {
                bool queued = _queuedChunks.Contains(index);
                // A chunk shown full is still walked when a free queue touches it, because queued
                // blocks in it read as free.
                if (free == 0 && !queued)
                {
                    continue; // entirely allocated, queued by nobody
                }
                // A chunk with nothing allocated is yielded whole, unless it starts at block 0. In
                // that case it goes through the loop below, which leaves block 0 out.
                if (free == count && paddr > 0)
                {
                    // Nothing in the chunk is allocated.
                    yield return (paddr, count);
                    continue;
                }
                ulong runStart = 0, runLength = 0;
                for (ulong b = paddr; b < paddr + count; b++)
                {
                    // Block 0 is never part of a run, because address 0 means "no address".
                    if (b == 0 || InUse(b) == true)
                    {
                        if (runLength > 0)
                        {
                            yield return (runStart, runLength);
                            runLength = 0;
                        }
                        continue;
                    }
                    if (runLength == 0)
                    {
                        runStart = b;
                    }
                    runLength++;
                }
                if (runLength > 0)
                {
                    yield return (runStart, runLength);
                }
            }
        }

        // The block ranges the free queues hold, sorted by start, and the chunks they touch.
        private readonly List<(ulong Start, ulong Count)> _queued = [];
        private readonly HashSet<ulong> _queuedChunks = [];
    }

    private enum Source { Live, Snapshot, History }
}
