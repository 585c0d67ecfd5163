using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// Reads an XFS volume directly off the disk: the superblock, the inode of every allocation group, and the leftovers of deleted
/// files inside live directories.
/// </summary>
/// <remarks>
/// <para>
/// XFS has no carving problem. Every file is an inode with its own extent map, so once one is found the volume gives back its
/// name in its folder, its size, its modified time, and where every block of it is - which is everything a copy needs, and is
/// information signature carving can only guess at.
/// </para>
/// <para>
/// A freed inode keeps its extent records until it is reused, so where its content was is still known. Its directory entry is
/// marked free, but its bytes often survive inside the free space of the directory block, and that is where a deleted file's
/// name is read back from. Where a freed inode's blocks have all been handed to other files since, it is not offered.
/// </para>
/// <para>
/// This is read-only: nothing is written to the disk being read.
/// </para>
/// </remarks>
public sealed class XfsVolume
{
    private const uint Magic = 0x58465342;    // "XFSB"
    private const ushort InodeMagic = 0x494E;  // "IN"

    // Inode fork formats.
    private const byte FormatLocal = 1;   // Contents stored inside the inode.
    private const byte FormatExtents = 2;  // A flat list of extent records.
    private const byte FormatBtree = 3;    // Extent records too numerous for the inode, organised as a B+tree.

    // Directory block magics (v4 / v5).
    private const uint Xd2b = 0x58443242;  // "XD2B" - data block with its hash tail.
    private const uint Xdb3 = 0x58444233;  // "XDB3" - the v5 form.
    private const uint Xd2d = 0x58443244;  // "XD2D" - data block with a free-space area.
    private const uint Xdd3 = 0x58444433;  // Its v5 form.

    // Extent tree block magics.
    private const uint Bmap = 0x424D4150;            // "BMAP" v4.
    private const uint Bma3 = 0x424D4133;            // v5.

    // Inode B+tree and free-space B+tree block magics (short pointers, AG-relative).
    private const uint Iabt = 0x49414254;  // "IABT" - inode chunks, v4.
    private const uint Iab3 = 0x49414233;  // v5.
    private const uint Abtb = 0x41425442;  // "ABTB" - free space by block number, v4.
    private const uint Ab3b = 0x41423342;  // v5.

    // AG headers.
    private const uint Xagi = 0x58414749;  // "XAGI" - inode numbering.
    private const uint Xagf = 0x58414746;  // "XAGF" - free space roots.

    private const ushort ModeTypeMask = 0xF000;
    private const ushort ModeDirectory = 0x4000;
    private const ushort ModeRegular = 0x8000;

    private const ushort FlagRealtime = 1;  // i_flags: the file's data is on the realtime device, which this does not open.

    // Bits 3 and 4 of i_flags2: a v5 inode's timestamps are 64-bit nanosecond counts, and its extent count is 64 bits wide.
    private const ulong Flag2BigTime = 1UL << 3;
    private const ulong Flag2Nrext64 = 1UL << 4;

    // sb_features_incompat.
    private const uint IncompatFtype = 1u << 0;       // Directory entries carry their inode's type.
    private const uint IncompatSparseInodes = 1u << 1;
    private const uint IncompatNrext64 = 1u << 5;     // Extent counts are 48 bits.
    private const ushort VersionDirV2 = 0x2000;
    private const ushort VersionMoreBits = 0x8000;
    private const uint Features2Ftype = 1u << 9;

    // A directory's leaf and free-index blocks start at this offset in its block space; only data blocks lie before it.
    private const long LeafOffsetBytes = 1L << 35;

    // How deep a walk of nested directories goes before it stops: a guard against an inode that names its own parent.
    private const int MaxDepth = 128;

    // A directory is read in pieces, up to this many bytes of blocks at a time.
    private const long MaxDirectoryBytes = 64L << 20;

    // How many extents are read for one inode. An ordinary file has a handful; a damaged map can make the count look
    // enormous, and the offsets it refers to are checked anyway.
    private const int MaxExtents = 1 << 20;

    // How deep a B-tree is followed. An ordinary tree is two or three levels deep; a damaged one can claim anything, so the
    // number is not taken on trust.
    private const int MaxBtreeLevels = 12;

    // The most inode chunks, and the most free space records, followed from an allocation group's B+tree. A full chunk is
    // 64 inodes and a free extent is at least one block, so both run into millions on a large volume - and a damaged
    // child pointer can point a tree back at itself, at which point there is no end at all. Hitting a cap just stops the
    // sweep early; whatever has been taken back until then is kept.
    private const int MaxSweptChunks = 1 << 18;
    private const int MaxFreeRecords = 1 << 22;

    private readonly ISectorReader _reader;
    private readonly Dictionary<uint, List<(uint Start, uint Length)>> _freeSpace = new();

    /// <summary>How many deleted files could not be offered because their blocks had since been reused.</summary>
    public int Overwritten { get; private set; }

    private XfsVolume(ISectorReader reader) => _reader = reader;

    /// <summary>Always "XFS".</summary>
    public string Kind => "XFS";

    /// <summary>4 for the original layout, 5 for the metadata-checksummed one that replaced it.</summary>
    public int Version { get; private init; }

    /// <summary>Bytes per allocation block.</summary>
    public int BlockSize { get; private init; }

    /// <summary>Blocks in the data device.</summary>
    public long BlockCount { get; private init; }

    /// <summary>Blocks in one allocation group. Every group is this long but the last.</summary>
    public uint AgBlocks { get; private init; }

    /// <summary>How many allocation groups there are.</summary>
    public uint AgCount { get; private init; }

    /// <summary>Bytes per inode - 256 on a small volume, 512 on one formatted for checksums.</summary>
    public int InodeSize { get; private init; }

    /// <summary>Inodes the volume has room for.</summary>
    public long InodeCount { get; private init; }

    /// <summary>Inodes the volume does not count as in use, exactly as its own counter records.</summary>
    public long FreeInodes { get; private init; }

    /// <summary>The volume label, where one is set.</summary>
    public string Label { get; private init; }

    /// <summary>The volume's sector size, and so what its sector addresses in the AG headers are in bytes.</summary>
    private int SectorSize { get; init; }

    private int AgBlockLog { get; init; }
    private int InodesPerBlockLog { get; init; }
    private int DirBlockLog { get; init; }
    private bool HasFtype { get; init; }
    private bool SparseInodes { get; init; }

    /// <summary>Whether this volume is formatted with a checksum in every metadata block.</summary>
    private bool IsV5 => Version == 5;
    private bool Nrext64 { get; init; }
    private ulong RootInode { get; init; }

    /// <summary>
    /// Opens the volume on <paramref name="reader"/>, or returns <see langword="null"/> when the bytes at its start are not an
    /// XFS superblock that can be trusted.
    /// </summary>
    public static XfsVolume TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        byte[] header = reader.Read(0, 512);
        // The fields read below reach offset 263, the last byte needed being the 32-bit field at
        // 260, so a shorter read is rejected before any of them is touched.
        if (header.Length < 264 || U32(header, 0) != Magic)
        {
            return null;
        }

        uint blockSize = U32(header, 4);
        // The on-disk counts are unsigned 64-bit and are clamped so they cannot turn negative as
        // long.
        long blockCount = (long)Math.Min(U64(header, 8), long.MaxValue);
        uint agBlocks = U32(header, 84);
        uint agCount = U32(header, 88);
        // The low nibble of the version field is the version; the higher bits are feature flags,
        // read separately below.
        ushort version = (ushort)(U16(header, 100) & 0x000F);
        int sectorSize = U16(header, 102);
        int inodeSize = U16(header, 104);
        int inodesPerBlock = U16(header, 106);
        int blockLog = header[120];
        int sectorLog = header[121];
        int inodeLog = header[122];
        int inodesPerBlockLog = header[123];
        int agBlockLog = header[124];
        int dirBlockLog = header[192];

        if (version is not (4 or 5))
        {
            return null;
        }

        if (version == 4 && (U16(header, 100) & VersionDirV2) == 0)
        {
            // Only v2 directories are read.
            return null;
        }

        if (blockSize is < 512 or > 65536 || !IsPowerOfTwo(blockSize) || 1 << blockLog != blockSize)
        {
            return null;
        }

        if (sectorSize is < 512 or > 32768 || !IsPowerOfTwo((uint)sectorSize) || 1 << sectorLog != sectorSize || sectorSize > blockSize)
        {
            return null;
        }

        if (inodeSize is < 256 or > 2048 || !IsPowerOfTwo((uint)inodeSize) || 1 << inodeLog != inodeSize || inodeSize > blockSize)
        {
            return null;
        }

        if (version == 5 && inodeSize < 512)
        {
            return null;
        }

        if (inodesPerBlock != blockSize / inodeSize || 1 << inodesPerBlockLog != inodesPerBlock)
        {
            return null;
        }

        bool sane = agBlocks >= 16
                  && agCount is > 0 and <= 16 * 1024 * 1024
                  && agBlockLog is >= 4 and <= 31;
        if (!sane)
        {
            return null;
        }

        // The AG length's log is rounded up, so the length fits in that many bits and not in one fewer.
        if (1L << agBlockLog < agBlocks || 1L << (agBlockLog - 1) >= agBlocks)
        {
            return null;
        }

        // Only the last group may be short. The block count must therefore land inside the final
        // group's span.
        if (blockCount <= 0 || blockCount > (long)agCount * agBlocks || blockCount <= (long)(agCount - 1) * agBlocks)
        {
            return null;
        }

        // This guarantees that block * BlockSize never overflows for any valid block.
        if (blockCount > long.MaxValue / blockSize)
        {
            return null;
        }

        if (dirBlockLog > 8 || (long)blockSize << dirBlockLog > 1 << 16)
        {
            return null; // Directory blocks are capped at 64 KiB.
        }

        // This keeps the shifts in InodeOffset within 64 bits, with the group number above them.
        if (agBlockLog + inodesPerBlockLog > 56)
        {
            return null; // No inode could have a number that wide.
        }

        // features2 exists only when the MoreBits flag is set; otherwise the word at 200 is not
        // defined.
        uint features2 = (U16(header, 100) & VersionMoreBits) != 0 ? U32(header, 200) : 0;
        uint features3 = version == 5 ? U32(header, 216) : 0;
        XfsVolume volume = new(reader)
        {
            Version = version,
            BlockSize = (int)blockSize,
            BlockCount = blockCount,
            AgBlocks = agBlocks,
            AgCount = agCount,
            InodeSize = inodeSize,
            InodeCount = (long)Math.Min(U64(header, 128), long.MaxValue),
            FreeInodes = (long)Math.Min(U64(header, 136), long.MaxValue),
            Label = NullTerminated(header, 108, 12),
            SectorSize = sectorSize,
            AgBlockLog = agBlockLog,
            InodesPerBlockLog = inodesPerBlockLog,
            DirBlockLog = dirBlockLog,
            HasFtype = version == 5 ? (features3 & IncompatFtype) != 0 : (features2 & Features2Ftype) != 0,
            SparseInodes = (features3 & IncompatSparseInodes) != 0,
            Nrext64 = (features3 & IncompatNrext64) != 0,
            RootInode = U64(header, 56)
        };

        // Reading the root proves the inode format assumption too, because an inode that is not there at all reads as zeros
        // and does not carry the inode magic.
        XfsVolume.Inode root = volume.ReadInode(volume.RootInode);
        if (root == null || !root.IsDirectory)
        {
            return null;
        }

        AuditLog.Info("scan", $"XFS v{version} volume on {reader.DevicePath}: {blockSize:N0} B blocks, {blockCount:N0} blocks in {agCount:N0} allocation groups, {inodeSize} B inodes, {volume.InodeCount:N0} inodes, root inode {volume.RootInode}.");
        return volume;
    }

    private long? InodeOffset(ulong inode)
    {
        // An inode number packs group, block within group, and slot within block. With AgBlockLog
        // 20 and InodesPerBlockLog 3, bits 23 and up give the group, bits 3..22 the block, and
        // bits 0..2 the slot.
        int relativeBlockLog = AgBlockLog + InodesPerBlockLog;
        ulong group = inode >> relativeBlockLog;
        long withinGroup = (long)inode & ((1L << relativeBlockLog) - 1);
        ulong block = (ulong)(withinGroup >> InodesPerBlockLog);
        ulong slot = (ulong)withinGroup & ((1UL << InodesPerBlockLog) - 1);
        // A number whose in-group block lies past AgBlocks is rejected even though it fits in the
        // bits, since the group's length is rounded up to a power of two.
        if (group >= AgCount || block >= AgBlocks)
        {
            return null;
        }

        long absolute = (long)group * AgBlocks + (long)block;
        // The block must fall inside the device as well, because the last group can be shorter
        // than AgBlocks.
        return absolute >= BlockCount ? null : absolute * BlockSize + (long)slot * InodeSize;
    }

    /// <summary>Turns a filesystem block number into a byte offset on the data device, or <see langword="null"/> if it is invalid.</summary>
    private long? BlockOffset(long fsBlock, long count)
    {
        if (fsBlock < 0 || count <= 0)
        {
            return null;
        }

        // A filesystem block number is in the same packed form, with the group above AgBlockLog
        // bits. It is not a linear block index.
        long group = fsBlock >> AgBlockLog;
        long offset = fsBlock & ((1L << AgBlockLog) - 1);
        // A run may not cross the end of its group, because groups are not contiguous in fsblock
        // space once AgBlocks is not a power of two.
        if (group >= AgCount || offset + count > AgBlocks)
        {
            return null;
        }

        long absolute = group * AgBlocks + offset;
        return absolute + count > BlockCount ? null : absolute * BlockSize;
    }

    private long AgOffset(uint agno) => (long)agno * AgBlocks * BlockSize;

    private byte[] ReadAgBlock(uint agno, uint agbno)
    {
        if (agno >= AgCount || agbno >= AgBlocks)
        {
            return null;
        }

        long absolute = (long)agno * AgBlocks + agbno;
        if (absolute >= BlockCount)
        {
            return null;
        }

        byte[] block = _reader.Read(absolute * BlockSize, BlockSize);
        return block.Length != BlockSize ? null : block;
    }

    private Inode ReadInode(ulong number)
    {
        if (InodeOffset(number) is not long offset)
        {
            return null;
        }

        return ParseInode(number, _reader.Read(offset, InodeSize));
    }

    /// <summary>
    /// Parses one dinode - the core part then the fork - at <paramref name="at"/> in <paramref name="raw"/>, so the same code reads an
    /// inode off the disk and one out of a whole inode chunk, which is nothing more than inodes laid end to end.
    /// </summary>
    private Inode ParseInode(ulong number, byte[] raw, int at = 0)
    {
        if (at < 0 || raw.Length - at < InodeSize || U16(raw, at) != InodeMagic)
        {
            return null;
        }

        int version = raw[at + 4];
        bool v5 = version == 3;

        // v5 moved everything past the timestamps down to make room for the CRC, UUID and owner.
        int coreEnd = v5 ? 176 : 100;
        if (version is < 1 or > 3 || IsV5 != v5)
        {
            return null; // The inode has to be of the same generation as the superblock, or the offsets wrong.
        }

        int forkAreaMax = InodeSize - coreEnd;
        int declaredForkBoxes = raw[at + 82];
        // The fork offset counts 8-byte units. 0 means no attribute fork, so the data fork takes
        // the whole area after the core.
        int forkBytes = declaredForkBoxes == 0 ? forkAreaMax : Math.Min(declaredForkBoxes * 8, forkAreaMax);
        ulong flags2 = v5 ? U64(raw, at + 120) : 0;

        // With NREXT64 on, the extent count moves into a 64-bit field of its own.
        ulong extentCount = v5 && Nrext64 && (flags2 & Flag2Nrext64) != 0 ? U64(raw, at + 24) : U32(raw, at + 76);

        // A size too large to be a signed count is recorded as -1, which marks it as unusable.
        ulong size = U64(raw, at + 56);

        return new Inode(
            number,
            U16(raw, at + 2),
            raw[at + 5],
            version == 1 ? U16(raw, at + 6) : U32(raw, at + 16),
            size > long.MaxValue ? -1 : (long)size,
            extentCount,
            Time(raw, at + 40, (flags2 & Flag2BigTime) != 0),
            U16(raw, at + 90),
            raw[(at + coreEnd)..(at + coreEnd + forkBytes)]);
    }

    /// <summary>
    /// An extent record: 128 bits packing the unwritten flag, a 54-bit logical offset, a 52-bit block number and a 21-bit
    /// length.
    /// </summary>
    private static Extent Unpack(byte[] b, int at)
    {
        ulong high = U64(b, at);
        ulong low = U64(b, at + 8);
        return new Extent(
            (long)((high & long.MaxValue) >> 9),
            (long)((high & 0x1FF) << 43 | low >> 21),
            (long)(low & 0x1FFFFF),
            high >> 63 != 0);
    }

    /// <summary>
    /// Every extent an inode's data is mapped by, in file order: the inline list of a format-2 inode, or the flattened leaves of
    /// the B-tree a format-3 one outgrows it into once it can no longer all fit.
    /// </summary>
    /// <remarks>Returns <see langword="null"/> for an extent format it does not know, which the caller reports as a dead end.</remarks>
    private List<Extent> Extents(Inode inode, out bool damaged)
    {
        damaged = false;
        List<Extent> extents = new();
        if (inode.Format == FormatExtents)
        {
            // Each inline extent record is 16 bytes. A count larger than the fork holds is trimmed
            // to what fits and flagged as damaged.
            ulong capacity = (ulong)(inode.Fork.Length / 16);
            if (inode.ExtentCount > capacity)
            {
                damaged = true;
            }

            int count = (int)Math.Min(inode.ExtentCount, capacity);
            for (int i = 0; i < count; i++)
            {
                extents.Add(Unpack(inode.Fork, i * 16));
            }
        }
        else if (inode.Format == FormatBtree)
        {
            byte[] fork = inode.Fork;
            if (fork.Length < 20)
            {
                return null;
            }

            int levels = U16(fork, 0);
            int numrecs = U16(fork, 2);
            // In the inode root, keys take maxrecs slots of 8 bytes, and pointers follow the full
            // key area. With a 72-byte fork, maxrecs is 4 and pointer i is at 4 + 32 + 8i.
            int maxrecs = (fork.Length - 4) / 16;
            if (levels is > MaxBtreeLevels or 0 || numrecs == 0 || numrecs > maxrecs)
            {
                damaged = true;
                return null;
            }

            HashSet<long> visited = new();
            for (int i = 0; i < numrecs; i++)
            {
                // The clamp stops a block number with the top bit set from becoming negative.
                // BlockOffset then rejects it as out of range.
                long pointer = (long)Math.Min(U64(fork, 4 + maxrecs * 8 + i * 8), long.MaxValue);
                if (!WalkExtentTree(pointer, levels - 1, visited, extents))
                {
                    damaged = true;
                }

                if (extents.Count >= MaxExtents)
                {
                    damaged = true;
                    break;
                }
            }
        }
        else
        {
            return null;
        }

        // Records in a leaf are in file order, but not necessarily globally - the tree only guarantees each key is at least
        // the last one of the block before it, not greater than it.
        extents.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        return extents;
    }

    /// <summary>
    /// Descends a node of an inode's extent B-tree. <paramref name="fsBlock"/> is a full XFS block number.
    /// </summary>
    private bool WalkExtentTree(long fsBlock, int level, HashSet<long> visited, List<Extent> into)
    {
        // The visited set is shared across the whole tree, so a child pointer looping back ends
        // the walk instead of recursing forever.
        if (level < 0 || !visited.Add(fsBlock) || visited.Count > MaxExtents)
        {
            return false; // Deeper than declared, or a pointer has come back to one already read.
        }

        if (BlockOffset(fsBlock, 1) is not long offset)
        {
            return false;
        }

        byte[] block = _reader.Read(offset, BlockSize);
        if (block.Length < BlockSize)
        {
            return false;
        }

        if (U32(block, 0) != (IsV5 ? Bma3 : Bmap) || U16(block, 4) != level)
        {
            return false; // Block sits in the extent slot but does not carry an extent btree header, or is not at the level expected.
        }

        int count = U16(block, 6);
        int headerSize = IsV5 ? 72 : 24;
        // An inner node stores pointers after a full set of maxrecs keys. Keys and pointers are 8
        // bytes each, so the record size of 16 gives the same maxrecs.
        int maxrecs = (BlockSize - headerSize) / 16;
        if (count == 0 || count > maxrecs)
        {
            return false;
        }

        if (level == 0)
        {
            for (int i = 0; i < count && into.Count < MaxExtents; i++)
            {
                into.Add(Unpack(block, headerSize + i * 16));
            }

            return true;
        }

        bool complete = true;
        for (int i = 0; i < count; i++)
        {
            long child = (long)Math.Min(U64(block, headerSize + maxrecs * 8 + i * 8), long.MaxValue);
            if (!WalkExtentTree(child, level - 1, visited, into))
            {
                complete = false;
            }

            if (into.Count >= MaxExtents)
            {
                return false;
            }
        }

        return complete;
    }

    /// <summary>
    /// The byte ranges a file's logical bytes live at, in order, filling any block the extent map says is unwritten or nowhere
    /// with a hole of its own - which is what a reader of the real file sees, and keeps this usable by consumers that know
    /// nothing of XFS.
    /// </summary>
    private List<DataExtent> Runs(List<Extent> extents, long size, ref bool damaged)
    {
        List<DataExtent> runs = new();
        // Rounds up to whole blocks: 5000 bytes with 4096-byte blocks wants 2.
        long wantedBlocks = size / BlockSize + (size % BlockSize != 0 ? 1 : 0);
        long position = 0; // File offset in bytes, advancing by exactly what each run or hole covers.
        foreach (Extent extent in extents)
        {
            if (position >= size)
            {
                break;
            }

            long logicalBlock = extent.Offset;
            // Extents wholly past the file's end, such as speculative preallocation, are skipped.
            if (extent.Count <= 0 || logicalBlock >= wantedBlocks)
            {
                continue;
            }

            long start = logicalBlock * BlockSize;
            // Extents are sorted by offset, so start < position only when an extent overlaps the
            // space already covered.
            if (start < position)
            {
                damaged = true; // An extent that overlaps one already placed; never happens on a volume xfs_repair left alone.
                continue;
            }

            if (start > position)
            {
                runs.Add(DataExtent.Hole(start - position));
                position = start;
            }

            // The last run is cut off at the file size, so the extent's tail past EOF is not
            // included.
            long length = Math.Min(extent.Count * BlockSize, size - position);
            if (extent.Unwritten)
            {
                // Preallocated and never written, so it is a hole as far as the file's content is concerned - the same as one
                // with no block behind it at all.
                runs.Add(DataExtent.Hole(length));
            }
            else if (BlockOffset(extent.Block, extent.Count) is long offset)
            {
                runs.Add(new DataExtent(offset, length));
            }
            else
            {
                damaged = true;
                runs.Add(DataExtent.Hole(length));
            }

            position += length;
        }

        if (position < size)
        {
            runs.Add(DataExtent.Hole(size - position));
        }

        return runs;
    }

    private byte[] ReadLogical(List<Extent> extents, long logical, int blocks)
    {
        // blocks * BlockSize is at most 64 KiB for a directory block, because TryOpen caps it.
        byte[] output = new byte[blocks * BlockSize];
        int done = 0;
        while (done < blocks)
        {
            long wanted = logical + done;
            int index = FindExtent(extents, wanted);
            if (index < 0)
            {
                return null;
            }

            Extent extent = extents[index];
            if (extent.Unwritten)
            {
                return null;
            }

            // A read may span extents. Each pass takes what is left of the current extent and then
            // looks up the next logical block.
            int take = (int)Math.Min(blocks - done, extent.Offset + extent.Count - wanted);
            if (BlockOffset(extent.Block + (wanted - extent.Offset), take) is not long offset)
            {
                return null;
            }

            byte[] part = _reader.Read(offset, take * BlockSize);
            if (part.Length != take * BlockSize)
            {
                return null;
            }

            part.CopyTo(output, done * BlockSize);
            done += take;
        }

        return output;
    }

    /// <summary>The extent covering logical block <paramref name="logical"/>, or -1 where nothing does (a hole, or past the end).</summary>
    private static int FindExtent(List<Extent> extents, long logical)
    {
        int lo = 0;
        int hi = extents.Count - 1;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            Extent e = extents[mid];
            if (logical < e.Offset)
            {
                hi = mid - 1;
            }
            else if (logical >= e.Offset + e.Count)
            {
                lo = mid + 1;
            }
            else
            {
                return mid;
            }
        }

        return -1;
    }

    /// <summary>
    /// Reads a directory's entries. XFS has two on-disk layouts and a file starts in the first: entries laid out inline in
    /// the inode's own fork while there are few enough that they fit there, and converted to the full block format the
    /// first time they do not - at which point they stay there.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A block directory is one flat run of fixed-size directory blocks. Walking a whole block rather than following the
    /// entry chain is what keeps a deleted entry's name - which the chain no longer reaches - from being lost.
    /// </para>
    /// </remarks>
    private List<Entry> ReadDirectory(Inode dir, string path, Dictionary<ulong, Leftover> leftovers, Action<long, byte[]> onProgress)
    {
        if (dir.Format == FormatLocal)
        {
            return ShortForm(dir);
        }

        List<Extent> extents = Extents(dir, out _);
        if (extents == null)
        {
            return new List<Entry>();
        }

        List<Entry> entries = new();
        int blockFsbs = 1 << DirBlockLog;
        long leafStart = LeafOffsetBytes / BlockSize;
        long readSoFar = 0;
        long lastBlock = -1;

        // Only the data blocks before the leaf offset hold entries; the leaf and free-index blocks past it are skipped.
        foreach (Extent extent in extents)
        {
            // Logical block numbers are in filesystem blocks. A directory block spans 1 <<
            // DirBlockLog of them, so every fs block of one maps to the same dirblock and is read
            // once.
            for (long block = extent.Offset; block < extent.Offset + extent.Count && block < leafStart; block++)
            {
                long dirblock = block >> DirBlockLog;
                if (dirblock == lastBlock)
                {
                    continue;
                }

                lastBlock = dirblock;
                // The budget is charged before the read, so an unreadable block still counts
                // against MaxDirectoryBytes.
                readSoFar += (long)blockFsbs * BlockSize;
                if (readSoFar > MaxDirectoryBytes)
                {
                    return entries;
                }

                // The read goes through the whole extent list rather than this extent, because a
                // directory block can straddle two extents.
                byte[] buffer = ReadLogical(extents, dirblock << DirBlockLog, blockFsbs);
                if (buffer == null)
                {
                    continue;
                }

                // Progress is reported with the physical offset of the first fs block of this
                // pass. It is informational, and a block that does not map is simply not reported.
                if (BlockOffset(extent.Block + (block - extent.Offset), 1) is long at)
                {
                    onProgress(at, buffer[..Math.Min(16, buffer.Length)]);
                }

                ParseDataBlock(buffer, path, entries, leftovers);
            }

            if (extent.Offset >= leafStart)
            {
                break; // The rest of this extent, if any, is the leaf's index. Everything that matters is before.
            }
        }

        return entries;
    }

    /// <summary>
    /// The entries packed straight into a format-1 inode, after a header of the entry count, the count of 8-byte inode
    /// numbers, and the parent's 4- or 8-byte inode number.
    /// </summary>
    private List<Entry> ShortForm(Inode dir)
    {
        List<Entry> entries = new();
        byte[] fork = dir.Fork;
        if (fork.Length < 6)
        {
            return entries;
        }

        int count = fork[0];
        // A non-zero count of 8-byte numbers means every inode number in this fork is 8 bytes
        // wide, the parent included.
        int i8 = fork[1] > 0 ? 8 : 4;
        int at = 2 + i8;
        // Entries may not run past the fork or past the directory's recorded size. A negative size
        // reads as 0, which yields no entries.
        int end = (int)Math.Min(fork.Length, Math.Max(0, dir.Size));
        for (int i = 0; i < count; i++)
        {
            if (at + 3 > end)
            {
                break;
            }

            int nameLength = fork[at];
            // Each entry is a length byte, a 2-byte offset tag, the name, an optional type byte,
            // and then the inode number.
            int entryEnd = at + 3 + nameLength + (HasFtype ? 1 : 0);
            if (nameLength == 0 || entryEnd + i8 > end)
            {
                break;
            }

            ulong child = i8 == 8 ? U64(fork, entryEnd) : U32(fork, entryEnd);
            entries.Add(new Entry(child, Name(fork, at + 3, nameLength)));
            at = entryEnd + i8;
        }

        return entries;
    }

    /// <summary>
    /// The size of a block directory entry: its inode number, name length, name, optional type byte and tag, padded to an
    /// 8-byte boundary.
    /// </summary>
    private int EntrySize(int nameLength) => (8 + 1 + nameLength + (HasFtype ? 1 : 0) + 2 + 7) & ~7;

    /// <summary>Reads every entry out of one directory block, live and removed.</summary>
    private void ParseDataBlock(byte[] block, string path, List<Entry> entries, Dictionary<ulong, Leftover> leftovers)
    {
        uint magic = U32(block, 0);
        bool data = magic == (IsV5 ? Xdb3 : Xd2b);
        if (!data && magic != (IsV5 ? Xdd3 : Xd2d))
        {
            return; // Not a directory data block.
        }

        int headerSize = IsV5 ? 64 : 16;

        // The end of a single-block directory holds its hash table and tail; entries stop before it.
        int end = block.Length;
        if (data)
        {
            // The last 8 bytes of a single-block directory hold the leaf count and stale count.
            // Each leaf entry is 8 bytes, so 10 leaves take 88 bytes off the end.
            long tailBytes = U32(block, block.Length - 8) * 8L + 8; // Hash entries of 8 bytes apiece, then the tail itself.
            // A count that would eat into the header marks a damaged block, and nothing in it is
            // read.
            if (tailBytes > block.Length - headerSize)
            {
                return;
            }

            end = block.Length - (int)tailBytes;
        }

        int at = headerSize;
        while (at + 8 <= end)
        {
            // A free region's recorded length has to fit the block, or the walk ends.
            if (U16(block, at) == 0xFFFF)
            {
                int freeLength = U16(block, at + 2);
                // The length must be a multiple of 8, at least 8, and inside the entry area.
                // Otherwise the walk could loop or run past the data.
                if (freeLength < 8 || (freeLength & 7) != 0 || at + freeLength > end)
                {
                    return;
                }

                MineFreeSpace(block, at, at + freeLength, path, leftovers);
                at += freeLength;
                continue;
            }

            if (at + 12 > end)
            {
                return;
            }

            int nameLength = block[at + 8];
            int step = EntrySize(nameLength);
            if (nameLength == 0 || at + step > end)
            {
                return;
            }

            // Entries in live space are taken as they stand. Their inode numbers are checked only
            // when the caller reads them.
            entries.Add(new Entry(U64(block, at), Name(block, at + 9, nameLength)));
            at += step;
        }
    }

    /// <summary>
    /// Finds the entries a removal left behind inside a block's free space. The space is not a clean sequence of entries,
    /// so every 8-byte step is tried; a candidate with a valid inode number, a printable name and a size that fits the
    /// space is taken, and the search goes on past it.
    /// </summary>
    private void MineFreeSpace(byte[] block, int start, int end, string path, Dictionary<ulong, Leftover> leftovers)
    {
        int at = start;

        while (at + 12 <= end)
        {
            // Where the free marker and its length sit over the start of an entry, only the low half of its inode number
            // is left.
            ulong inode = U16(block, at) == 0xFFFF ? U32(block, at + 4) : U64(block, at);
            int nameLength = block[at + 8];
            int step = EntrySize(nameLength);

            // Any failing candidate advances just 8 bytes, the entry alignment, so an entry that
            // begins inside the bytes of a rejected one is still found.
            if (nameLength == 0 || at + step > end || inode == 0
                || InodeOffset(inode) == null
                || !Printable(block, at + 9, nameLength))
            {
                at += 8;
                continue;
            }

            string name = Name(block, at + 9, nameLength);
            if (name != "." && name != "..")
            {
                // TryAdd keeps the first name seen for an inode; later leftovers naming the same
                // inode are ignored.
                leftovers.TryAdd(inode, new Leftover(name, path));
            }

            at += step;
        }
    }

    /// <summary>
    /// Walks the volume and yields everything it can say about it: the files where their names and sizes say what should be
    /// there, and the blocks of files whose inodes have been freed since.
    /// </summary>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]> onProgress, CancellationToken cancellation,
        bool includeExisting)
    {
        var visited = new HashSet<ulong>();
        var reached = new HashSet<ulong>();
        var leftovers = new Dictionary<ulong, Leftover>();
        var queue = new Queue<(ulong Inode, string Path, int Depth)>();
        queue.Enqueue((RootInode, "", 0));
        int live = 0, realtime = 0;

        while (queue.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var (dirInode, path, depth) = queue.Dequeue();
            if (depth > MaxDepth || !visited.Add(dirInode))
            {
                continue;
            }

            Inode dir = ReadInode(dirInode);
            if (dir == null || !dir.IsDirectory)
            {
                continue;
            }

            // Directories are marked reached before their entries are read, so SweepFreedInodes
            // does not offer a live directory inode.
            reached.Add(dirInode);
            foreach (Entry entry in ReadDirectory(dir, path, leftovers, onProgress))
            {
                // Skipping entries that point back at their own directory avoids re-queueing it;
                // visited catches longer loops.
                if (entry.Name == "." || entry.Name == ".." || entry.Inode == dirInode)
                {
                    continue;
                }

                Inode inode = ReadInode(entry.Inode);
                if (inode == null)
                {
                    continue;
                }

                // An inode counts as reached once its entry parses, even if it is later skipped as
                // realtime or non-regular. That keeps it out of the freed-inode sweep.
                reached.Add(entry.Inode);
                string child = path.Length == 0 ? entry.Name : path + @"\" + entry.Name;
                if (inode.IsDirectory)
                {
                    queue.Enqueue((entry.Inode, child, depth + 1));
                    continue;
                }

                // Directories are always followed, even when live files are not wanted, because
                // they are the only source of deleted names.
                if (!includeExisting || !inode.IsRegular)
                {
                    continue;
                }

                if ((inode.Flags & FlagRealtime) != 0)
                {
                    realtime++;
                    continue;
                }

                if (BuildLive(inode, entry.Name, path, nextId) is RecoverableFile file)
                {
                    live++;
                    yield return file;
                }
            }
        }

        int deleted = 0;
        // The sweep runs only after the walk has finished, because it needs the complete reached
        // set and every leftover name gathered by then.
        foreach (RecoverableFile file in SweepFreedInodes(reached, leftovers, nextId, onProgress, cancellation))
        {
            deleted++;
            yield return file;
        }

        AuditLog.Info("scan", $"{Kind} walk finished: {visited.Count:N0} directories, {live:N0} live files, {deleted:N0} deleted files from freed inodes "
            + $"({leftovers.Count:N0} removed names still in directory blocks, {Overwritten:N0} freed inodes whose blocks were all reused)"
            + (realtime > 0 ? $"; {realtime:N0} files on the realtime device are not read." : "."));
    }

    /// <summary>A live regular file, on its own terms: its size and extent map exist because a directory entry points at it.</summary>
    private RecoverableFile BuildLive(Inode inode, string name, string path, Func<int> nextId)
    {
        if (inode.Size < 0)
        {
            return null;
        }

        List<string> reasons = new() { $"A live file, listed in its {Kind} directory with its name, size and extent map." };
        var confidence = RecoveryConfidence.Excellent;

        if (inode.Format == FormatLocal)
        {
            if (inode.Size > inode.Fork.Length)
            {
                reasons.Add("Its inode says it keeps its content inline but claims more than the inode holds; only what is there is read.");
                confidence = RecoveryConfidence.Partial;
            }
            else
            {
                reasons.Add("The file is small enough to be stored inside its own inode.");
            }

            // A negative size has already returned null above, so length is between 0 and the fork
            // length.
            int length = (int)Math.Min(inode.Size, inode.Fork.Length);
            return length == 0 ? null : new RecoverableFile
            {
                Id = nextId(),
                Name = name,
                OriginalPath = @"\" + path,
                SizeInBytes = length,
                DataOffset = 0,
                ResidentData = inode.Fork[..length],
                Modified = inode.Modified,
                Exists = true,
                Method = DiscoveryMethod.FileSystemRecord,
                Confidence = confidence,
                ConfidenceReasons = reasons
            };
        }

        if (inode.Size == 0)
        {
            // An empty file has no content worth offering as an empty save.
            return null;
        }

        List<Extent> extents = Extents(inode, out bool damaged);
        if (extents == null)
        {
            return null;
        }

        List<DataExtent> runs = Runs(extents, inode.Size, ref damaged);
        // A file whose map covers none of its bytes has nothing to read, so it is not offered.
        if (!runs.Any(r => !r.IsHole))
        {
            return null;
        }

        if (damaged)
        {
            reasons.Add("Part of its extent map could not be read or did not make sense; those parts come back as zeros.");
            confidence = RecoveryConfidence.Partial;
        }
        else
        {
            int fragments = runs.Count(r => !r.IsHole);
            reasons.Add(fragments > 1
                ? $"Its {fragments:N0} fragments are reassembled in the order its {(inode.Format == FormatBtree ? "extent B-tree" : "extent list")} records."
                : "It is stored in one piece.");
        }

        return new RecoverableFile
        {
            Id = nextId(),
            Name = name,
            OriginalPath = @"\" + path,
            SizeInBytes = inode.Size,
            DataOffset = runs.First(r => !r.IsHole).Offset,
            Extents = runs,
            Modified = inode.Modified,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons
        };
    }

    /// <summary>
    /// Reads every inode chunk in every allocation group and offers the freed inodes in them that still describe a file.
    /// </summary>
    /// <remarks>
    /// Inodes in a sparse chunk's holes were never allocated and are skipped.
    /// </remarks>
    private IEnumerable<RecoverableFile> SweepFreedInodes(HashSet<ulong> reached, Dictionary<ulong, Leftover> leftovers,
        Func<int> nextId, Action<long, byte[]> onProgress, CancellationToken cancellation)
    {
        int chunks = 0;
        int chunkBytes = 64 * InodeSize;
        for (uint agno = 0; agno < AgCount; agno++)
        {
            cancellation.ThrowIfCancellationRequested();
            foreach ((uint agbno, int holemask, ulong freecount) in InodeChunks(agno))
            {
                cancellation.ThrowIfCancellationRequested();
                // The count runs across all groups, so the cap bounds the whole sweep and not each
                // group.
                if (++chunks > MaxSweptChunks)
                {
                    yield break;
                }

                if (freecount == 0)
                {
                    continue;
                }

                // A chunk's start is stored as an AG-relative inode number, so OR-ing it under the
                // shifted group number gives the absolute inode number. With a 4 KiB block, 512 B
                // inodes (log 3) and AgBlockLog 20, group 2 and start 128 give (2 << 23) | 128.
                ulong firstInode = (ulong)agno << (AgBlockLog + InodesPerBlockLog) | agbno;
                if (InodeOffset(firstInode) is not long offset)
                {
                    continue;
                }

                byte[] chunk = _reader.Read(offset, chunkBytes);
                if (chunk.Length == 0)
                {
                    continue;
                }

                onProgress(offset, chunk[..Math.Min(16, chunk.Length)]);
                for (int i = 0; i < 64; i++)
                {
                    // A set bit in the free mask marks a free inode. Each hole-mask bit covers
                    // four inodes, so i / 4 picks the bit; inode 13 falls under hole bit 3.
                    if ((freecount & (1UL << i)) == 0 || ((holemask >> (i / 4)) & 1) != 0)
                    {
                        continue;
                    }

                    ulong number = firstInode + (ulong)i;
                    // Skipping inodes already reached by name keeps a file whose free bit is
                    // stale, but which is still reachable from the root, from being offered twice.
                    if (reached.Contains(number))
                    {
                        continue; // Reached by name from the root just now - handled already.
                    }

                    // The chunk is 64 inodes laid end to end, so inode i starts at i * InodeSize.
                    // A chunk read short of the full length makes ParseInode return null for the
                    // inodes past its end rather than read beyond them.
                    Inode inode = ParseInode(number, chunk, i * InodeSize);
                    if (inode == null)
                    {
                        continue;
                    }

                    // The name, where one is known, comes from a removed entry found in a directory block's free space
                    // during the walk.
                    leftovers.TryGetValue(number, out Leftover named);
                    if (BuildDeleted(inode, named, nextId) is RecoverableFile file)
                    {
                        yield return file;
                    }
                }
            }
        }
    }

    /// <summary>Every inode chunk an allocation group's B+tree names, each as its first inode, its hole mask and its free mask.</summary>
    private List<(uint Start, int Holemask, ulong Freecount)> InodeChunks(uint agno)
    {
        var chunks = new List<(uint, int, ulong)>();

        // XAGI sits in the third sector of the AG, after the superblock copy and the free-space header.
        byte[] header = _reader.Read(AgOffset(agno) + 2L * SectorSize, SectorSize);
        if (header.Length < 32 || U32(header, 0) != Xagi)
        {
            return chunks;
        }

        uint root = U32(header, 20);
        uint levels = U32(header, 24);
        if (levels is > MaxBtreeLevels or 0)
        {
            return chunks;
        }

        // The tree's level in the header is 1-based, and a leaf is level 0.
        WalkShortTree(agno, root, (int)(levels - 1),
            IsV5 ? Iab3 : Iabt, recordSize: 16, keySize: 4, new HashSet<uint>(), (block, at) =>
            {
                uint start = U32(block, at);

                // A sparse chunk carries a hole mask the non-sparse form does not have at all: the same bytes at [4..6] of
                // a record are part of the free count instead, and there the mask is taken as clear.
                int holemask = SparseInodes ? U16(block, at + 4) : 0;
                // The free mask is the 64-bit field at offset 8 of the record.
                chunks.Add((start, holemask, U64(block, at + 8)));
                return chunks.Count < MaxSweptChunks;
            });
        return chunks;
    }

    /// <summary>An allocation group's free extents, sorted by starting block, read once and kept.</summary>
    private List<(uint Start, uint Length)> FreeSpace(uint agno)
    {
        if (!_freeSpace.TryGetValue(agno, out List<(uint, uint)> free))
        {
            // A null result is cached too, so a group whose header is unreadable is not read again
            // for every extent in it.
            _freeSpace[agno] = free = LoadFreeSpace(agno);
        }

        return free;
    }

    private List<(uint Start, uint Length)> LoadFreeSpace(uint agno)
    {
        // XAGF is the second sector of the AG.
        byte[] header = _reader.Read(AgOffset(agno) + SectorSize, SectorSize);
        if (header.Length < 40 || U32(header, 0) != Xagf)
        {
            return null;
        }

        uint root = U32(header, 16);
        uint levels = U32(header, 28);
        if (levels is > MaxBtreeLevels or 0)
        {
            return null;
        }

        var free = new List<(uint Start, uint Length)>();
        // The visited set bounds only the nodes walked, not the records in them; the callback caps
        // the records.
        if (!WalkShortTree(agno, root, (int)(levels - 1),
            IsV5 ? Ab3b : Abtb, recordSize: 8, keySize: 8, new HashSet<uint>(), (block, at) =>
            {
                free.Add((U32(block, at), U32(block, at + 4)));
                return free.Count < MaxFreeRecords;
            }))
        {
            // A partly read free-space tree is discarded entirely. Using part of it would count
            // still-free blocks as reused.
            return null;
        }

        free.Sort((a, b) => a.Start.CompareTo(b.Start));
        return free;
    }

    /// <summary>
    /// Walks an allocation group's short-pointer B+tree from node <paramref name="agbno"/>, calling
    /// <paramref name="onRecord"/> with each leaf block and each record's byte offset within it.
    /// </summary>
    /// <remarks>
    /// The two trees this serves - the inode chunks and the free space - use the same node layout apart from the record and
    /// key sizes. A v5 node's header is 56 bytes against 16 for v4, for the block number, log sequence number, UUID, owner and
    /// checksum it adds.
    /// </remarks>
    private bool WalkShortTree(uint agno, uint agbno, int level, uint magic, int recordSize, int keySize, HashSet<uint> visited, Func<byte[], int, bool> onRecord)
    {
        if (level < 0 || !visited.Add(agbno) || visited.Count > MaxSweptChunks)
        {
            return false; // Deeper than the header claims, or a pointer has come back to a node already read - a corrupt tree.
        }

        byte[] block = ReadAgBlock(agno, agbno);
        if (block == null || U32(block, 0) != magic || U16(block, 4) != level)
        {
            return false; // Wrong block type in the slot, or a node at a level other than the one expected.
        }

        int numrecs = U16(block, 6);
        int headerSize = IsV5 ? 56 : 16;
        if (level == 0)
        {
            if (numrecs > (BlockSize - headerSize) / recordSize)
            {
                return false;
            }

            for (int i = 0; i < numrecs; i++)
            {
                if (!onRecord(block, headerSize + i * recordSize))
                {
                    return true; // The caller has what it wants and stops reading here.
                }
            }

            return true;
        }

        // An inner node has one key per child, stored after a full set of maxrecs key slots, not compacted against numrecs.
        int maxrecs = (BlockSize - headerSize) / (keySize + 4);
        if (numrecs == 0 || numrecs > maxrecs)
        {
            return false;
        }

        bool complete = true;
        for (int i = 0; i < numrecs; i++)
        {
            // A failed child marks the walk incomplete, but its siblings are still walked so that
            // whatever is readable is collected.
            if (!WalkShortTree(agno, U32(block, headerSize + maxrecs * keySize + i * 4), level - 1, magic, recordSize, keySize, visited, onRecord))
            {
                complete = false;
            }
        }

        return complete;
    }

    private RecoverableFile BuildDeleted(Inode inode, Leftover named, Func<int> nextId)
    {
        // A freed inode usually has its mode cleared. Where the mode is still set, only one with
        // no links left is taken as deleted.
        if (inode.Mode != 0 && inode.Links != 0)
        {
            return null; // Still live by some route the walk could not reach from the root.
        }

        if (inode.Mode != 0 && !inode.IsRegular)
        {
            return null;
        }

        // Only an extent list held in the inode's own fork is read, and only as far as its records run in order from
        // logical block 0.
        if (inode.Format != FormatExtents || inode.Fork.Length < 16)
        {
            return null;
        }

        List<Extent> extents = new();
        long expectedOffset = 0;
        for (int at = 0; at + 16 <= inode.Fork.Length; at += 16)
        {
            Extent extent = Unpack(inode.Fork, at);
            // The walk stops at the first record that is empty, out of order, unwritten, or that
            // does not start at block 0. Everything after such a record in the fork is taken to be
            // leftover bytes, not part of this file.
            if (extent.Count == 0 || extent.Offset < expectedOffset || (at == 0 && extent.Offset != 0) || extent.Unwritten)
            {
                break;
            }

            if (BlockOffset(extent.Block, extent.Count) == null)
            {
                break;
            }

            extents.Add(extent);
            expectedOffset = extent.Offset + extent.Count;
        }

        // This keeps blocks * BlockSize from overflowing below.
        if (extents.Count == 0 || expectedOffset > long.MaxValue / BlockSize)
        {
            return null;
        }

        // An extent list whose first block starts with a directory data block magic described a directory, not a file.
        long firstOffset = BlockOffset(extents[0].Block, 1)!.Value;
        byte[] first = _reader.Read(firstOffset, 4);
        if (first.Length == 4)
        {
            uint magic = U32(first, 0);
            if (magic is Xd2b or Xd2d or Xdb3 or Xdd3)
            {
                return null;
            }
        }

        long blocks = expectedOffset;
        long physicalSize = blocks * BlockSize;
        // A size of 0 or -1, or one larger than the extents cover, cannot be trusted. The size
        // then falls back to whole blocks: 3 blocks of 4096 B give 12288.
        bool knowsSize = inode.Size > 0 && inode.Size <= physicalSize;
        long size = knowsSize ? inode.Size : physicalSize;
        bool damaged = false;
        List<DataExtent> runs = Runs(extents, size, ref damaged);
        if (!runs.Any(r => !r.IsHole))
        {
            return null;
        }

        // Whether its blocks have been handed out again is read from each allocation group's free-space B+tree.
        long totalBlocks = 0;
        long reusedBlocks = 0;
        bool accounted = true;
        foreach (Extent e in extents)
        {
            // The group comes from the high bits of the block number and the AG-relative block
            // from the low bits, because free-space records are AG-relative.
            List<(uint, uint)> free = FreeSpace((uint)(e.Block >> AgBlockLog));
            if (free == null)
            {
                accounted = false;
                break;
            }

            totalBlocks += e.Count;
            // Reused blocks are those no longer inside a free extent. An extent of 10 blocks with
            // 7 still free counts 3 reused.
            reusedBlocks += e.Count - FreeBlocksIn(free, e.Block & ((1L << AgBlockLog) - 1), e.Count);
        }

        // When the free-space tree could not be read, nothing is known about reuse, so the inode
        // is offered rather than dropped.
        if (accounted && reusedBlocks == totalBlocks)
        {
            // Every block this file ever held has since been given to somebody else: what is left is whatever they have
            // written over it since, which is not recognisable as the file any more and only reads as noise - standing
            // noise up as if it were the file would crowd out ones that are still there.
            Overwritten++;
            return null;
        }

        List<string> reasons = new()
        {
            $"A freed {Kind} inode whose old extent records are still in it, so where its content was is still known.",
            named != null ? "Its name was read from the removed entry left in its folder's directory block."
                          : "Its name was not kept: XFS reuses a removed entry's space, and none naming this inode was left."
        };
        reasons.Add(knowsSize ? "Its size is still recorded."
                              : "XFS cleared its size when it was deleted, so it comes back rounded up to whole blocks; the last block may end in leftover bytes.");
        RecoveryConfidence confidence;
        if (damaged)
        {
            reasons.Add("Part of its extent map makes no sense; those parts come back as zeros.");
            confidence = RecoveryConfidence.Partial;
        }
        else if (!accounted)
        {
            reasons.Add("The free-space B-tree could not be read, so whether its blocks were reused is not known.");
            confidence = RecoveryConfidence.Partial;
        }
        else if (reusedBlocks > 0)
        {
            reasons.Add($"{reusedBlocks:N0} of its {totalBlocks:N0} blocks have since been given to other files, so that much of it is gone.");
            confidence = RecoveryConfidence.Partial;
        }
        else
        {
            reasons.Add($"All {totalBlocks:N0} of its blocks are still free, so nothing has overwritten it.");
            confidence = RecoveryConfidence.Good;
        }

        return new RecoverableFile
        {
            Id = nextId(),
            Name = named?.Name ?? $"XFS Inode {inode.Number}",
            OriginalPath = named != null ? @"\" + named.Path : @"\[Name Not Kept]",
            SizeInBytes = size,
            DataOffset = runs.First(r => !r.IsHole).Offset,
            Extents = runs,
            Modified = inode.Modified,
            Exists = false,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons
        };
    }

    /// <summary>Blocks of the range that the free-space list still covers.</summary>
    private static long FreeBlocksIn(List<(uint Start, uint Length)> free, long start, long count)
    {
        if (free == null || free.Count == 0)
        {
            return 0;
        }

        long end = start + count;
        long freeBlocks = 0;

        // The last free extent starting at or before the range, or the first one where none does.
        int lo = 0, hi = free.Count - 1, index = 0;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (free[mid].Start <= start)
            {
                index = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        // The scan starts at the extent found above because it may reach into the range. It stops
        // at the first extent that starts at or past the end. Free extents do not overlap, so the
        // summed overlaps cannot exceed count; the Min is only a bound.
        for (int i = index; i < free.Count && free[i].Start < end; i++)
        {
            long s = Math.Max(start, free[i].Start);
            long e = Math.Min(end, (long)free[i].Start + free[i].Length);
            if (e > s)
            {
                freeBlocks += e - s;
            }
        }

        return Math.Min(freeBlocks, count);
    }

    private static bool IsPowerOfTwo(uint value) => value != 0 && (value & (value - 1)) == 0;

    private static ushort U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at));
    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
    private static ulong U64(byte[] b, int at) => BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(at));

    /// <summary>Whether every byte in a range is a character a file name could contain - not control characters, and not a path separator.</summary>
    private static bool Printable(byte[] b, int at, int length)
    {
        for (int i = 0; i < length; i++)
        {
            // 0x2F is '/', which no XFS name can contain. Rejecting it and control bytes filters
            // out most noise candidates in free space.
            if (b[at + i] < 0x20 || b[at + i] is 0x2F or 0x7F)
            {
                return false;
            }
        }

        try
        {
            _ = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(b, at, length);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    private static string Name(byte[] b, int at, int length)
    {
        try
        {
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(b, at, length);
        }
        catch (DecoderFallbackException)
        {
            // A live name that is not valid UTF-8 is still shown. Latin-1 maps every byte to a
            // character, so this cannot throw.
            return Encoding.Latin1.GetString(b, at, length);
        }
    }

    private static DateTime? Time(byte[] b, int at, bool bigTime)
    {
        long seconds;
        if (bigTime)
        {
            ulong nanoseconds = U64(b, at);
            if (nanoseconds == 0)
            {
                return null;
            }

            // The big-time field counts nanoseconds from 2^31 seconds before 1970, so subtracting
            // 0x80000000 gives Unix seconds.
            seconds = (long)(nanoseconds / 1_000_000_000UL) - 0x80000000L; // This 64-bit form counts from an epoch before 1970.
        }
        else
        {
            // Older timestamps are signed 32-bit seconds, which is why the cast goes through int,
            // so pre-1970 times stay negative.
            seconds = (int)U32(b, at);
        }

        // Zero is treated as unset in both forms.
        return seconds == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
    }

    private static string NullTerminated(byte[] b, int at, int max)
    {
        int stop = Array.IndexOf(b, (byte)0, at, max);
        int length = stop < 0 ? max : stop - at;
        string text = Encoding.UTF8.GetString(b, at, length).Trim();
        return text.Length > 0 && !text.Any(char.IsControl) ? text : null;
    }

    private sealed record Inode(ulong Number, ushort Mode, byte Format, uint Links, long Size, ulong ExtentCount,
        DateTime? Modified, ushort Flags, byte[] Fork)
    {
        public bool IsDirectory => (Mode & ModeTypeMask) == ModeDirectory;
        public bool IsRegular => (Mode & ModeTypeMask) == ModeRegular;
    }

    private readonly record struct Extent(long Offset, long Block, long Count, bool Unwritten);

    private sealed record Entry(ulong Inode, string Name);

    /// <summary>A removed entry's name and the path of the folder it was in, read from a directory block's free space.</summary>
    private sealed record Leftover(string Name, string Path);
}
