using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Images;
using DataRecoveryPro.Core.Devices.Volumes;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// Btrfs: the superblock gives a logical address, a chunk tree turns that into device positions, the root tree lists the
/// subvolumes, and each subvolume's tree holds its folders and its files with the extents that hold their bytes.
/// <para>
/// Three ways to give up, each named in the report: a packing this does not know; a file system that exists now only on
/// the other devices; and a chunk profile it cannot read.
/// </para>
/// </summary>
/// <remarks>
/// A file the bytes of which lie on another device cannot all be taken from this one, and a recovery that could not see
/// that would be worse than no recovery. <see cref="BtrfsArrayReader"/> puts the members together, and
/// <see cref="DeviceCount"/> is the safety net for a packing it does not recognise.
/// </remarks>
public sealed class BtrfsVolume
{
    /// <summary>The superblock is at 64 KiB, 64 MiB, and 256 GiB, and every copy is read.</summary>
    private static readonly long[] SuperblockOffsets = [0x10000, 0x4000000, 0x4000000000];

    private const int SuperblockSize = 4096;
    private const int HeaderSize = 0x65;
    private const int ItemSize = 25;
    private const int KeyPtrSize = 0x21;
    private const int MaxLevel = 8;

    private const byte InodeItem = 1;
    private const byte InodeRef = 12;
    private const byte InodeExtref = 13;
    private const byte DirItem = 84;
    private const byte DirIndex = 96;
    private const byte ExtentData = 108;
    private const byte RootItem = 132;
    private const byte RootBackref = 144;
    private const byte ChunkItem = 228;

    private const ulong FsTreeObjectId = 5;
    private const ulong FirstFreeObjectId = 256;
    private const ulong LastFreeObjectId = 0xFFFF_FFFF_FFFF_FF00;

    // The block-group type bits that tell which arrangement a chunk's stripes are in.
    private const ulong BlockGroupRaid0 = 1UL << 3;
    private const ulong BlockGroupRaid10 = 1UL << 6;
    private const ulong BlockGroupRaid5 = 1UL << 7;
    private const ulong BlockGroupRaid6 = 1UL << 8;

    private const long MaxRecords = 20_000_000;        // past this the walk of a tree stops
    private const int MaxExtentsPerFile = 1024 * 1024; // a file this fragmented was not written by anything this walks
    private const int MaxChunks = 1024 * 1024;         // a cap against a hostile chunk tree

    private static readonly uint[] CrcTable = BuildCrcTable();

    private readonly ISectorReader _reader;
    private readonly List<Chunk> _chunks = [];
    private byte[] _super = [];
    private byte[] _fsid = [];
    private byte[] _metadataUuid = [];
    private readonly HashSet<ulong> _starts = [];
    private bool _verify;
    private ulong _devId;

    private BtrfsVolume(ISectorReader reader) => _reader = reader;

    private sealed record Chunk(ulong Logical, ulong Length, ulong StripeLength, ulong Type, ushort SubStripes,
        (ulong DevId, ulong Physical)[] Stripes);

    private readonly record struct Item(ulong ObjectId, byte Type, ulong Offset, int DataAt, int Size);

    private sealed record InodeInfo(ulong Size, uint Mode, long MtimeSeconds, uint MtimeNanos)
    {
        public bool IsRegular => (Mode & 0xF000) == 0x8000;
        public bool IsDirectory => (Mode & 0xF000) == 0x4000;
    }

    private sealed record FileExtent(ulong FileOffset, byte Type, byte Compression, byte Encryption,
        byte[]? Inline, ulong DiskBytenr, ulong DiskBytes, ulong Offset, ulong NumBytes, ulong RamBytes);

    private sealed class Tree
    {
        public ulong Id;
        public long Count;
        public ulong RootDir = FirstFreeObjectId;
        public readonly Dictionary<ulong, InodeInfo> Inodes = [];
        public readonly Dictionary<(ulong Parent, string Name), ulong> Entries = [];
        public readonly Dictionary<ulong, (ulong Parent, string Name)> Refs = [];
        public readonly Dictionary<ulong, List<FileExtent>> Extents = [];
        public readonly Dictionary<ulong, ulong> Nodes = [];
    }

    private sealed record Subvolume(ulong Id, ulong Bytenr, int Level, ulong RootDir, bool Snapshot);

    /// <summary>Deleted files left out because live files now use all of their extents.</summary>
    public int Overwritten { get; private set; }

    public string Kind => "Btrfs";
    public string? Label { get; private set; }
    public uint NodeSize { get; private set; }
    public uint SectorSize { get; private set; }
    public long DeclaredLength { get; private set; }
    public ulong Generation { get; private set; }

    /// <summary>How many devices the file system had. More than the one this is reading means a file can be only partly here.</summary>
    public ulong DeviceCount { get; private set; }

    /// <summary>The member table of a whole set read as one device, when the superblock carries the array reader's marker. Absent otherwise.</summary>
    private (ulong[] Starts, ulong[] Sizes, long[] Trailer)? _packed;

    /// <summary>Whether the file system spans more than this one device and the array was given to <see cref="TryOpen"/>.</summary>
    public bool IsWholeSet => _packed != null;

    public static BtrfsVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Several copies. The one with the highest generation is the file system's own account of itself.
        byte[]? best = null;

        // The superblock is always read in the usual 4 KiB. Its checksum covers everything after the 32-byte digest
        // area, 4064 bytes in all.
        foreach (var at in SuperblockOffsets)
        {
            // A reader of unknown length, reported as 0, tries every copy. A known length skips
            // copies that would lie past the end.
            if (reader.Length > 0 && at + 4096 > reader.Length)
            {
                continue;
            }

            var sb = reader.Read(at, SuperblockSize);
            // The stored bytenr must equal the offset read from. A copy found elsewhere, such as
            // one in a nested image, is not taken as this device's.
            if (sb.Length < SuperblockSize || Encoding.ASCII.GetString(sb, 64, 8) != "_BHRfS_M" || U64(sb, 0x30) != (ulong)at)
            {
                continue;
            }

            // csum_type is two bytes at 0xC4, not one.
            var type = U16(sb, 0xC4);

            // Whether to verify the bytes at all. Types above zero are wider digests this does not check; rejecting
            // the superblock for that would leave a good volume unreadable. When this is off, nodes are checked against
            // their address and the file system's own identifier.
            if (type != 0 || U32(sb, 0) == Crc32C(sb.AsSpan(32, 4096 - 32)))
            {
                // On equal generations, the copy read first is kept.
                if (best == null || U64(sb, 0x48) > U64(best, 0x48))
                {
                    best = sb;
                }
            }
        }

        if (best == null)
        {
            return null;
        }

        var sectorSize = U32(best, 0x90);
        var nodeSize = U32(best, 0x94);
        // Sector size must be a power of two between 512 and 64 KiB.
        if (sectorSize is < 512 or > 65536 || (sectorSize & (sectorSize - 1)) != 0)
        {
            return null;
        }

        // Node size must be a power of two, at least 1 KiB and at least the sector size, and at
        // most 64 KiB. Values outside these would break the buffer sizes later.
        if (nodeSize < sectorSize || nodeSize > 65536 || (nodeSize & (nodeSize - 1)) != 0 || nodeSize < 1024)
        {
            return null;
        }

        var volume = new BtrfsVolume(reader)
        {
            _super = best,
            _fsid = best[32..48],
            _metadataUuid = (U64(best, 0xBC) & 0x400) != 0 ? best[0x23B..0x24B] : best[32..48],
            _verify = U16(best, 0xC4) == 0,
            _devId = U64(best, 0xC9),
            NodeSize = nodeSize,
            SectorSize = sectorSize,
            Generation = U64(best, 0x48),
            DeviceCount = U64(best, 0x88),
            DeclaredLength = (long)Math.Min(U64(best, 0xD1), long.MaxValue),
            Label = NullTerminated(best, 0x12B, 256),
        };

        // A superblock carrying the array reader's marker means the device is a whole set read as one, and addresses
        // go through the member table the reader wrote.
        if (best.AsSpan(0xF00, BtrfsArrayReader.Marker.Length).SequenceEqual(BtrfsArrayReader.Marker))
        {
            volume._packed = ReadPacking(reader);
            if (volume._packed == null)
            {
                // A set whose table cannot be read must not be read as a single-device file system: every record would
                // resolve to the wrong place, and the result would be an empty recovery.
                return null;
            }

            // A packed set is addressed through the member table, not the declared size of one
            // member.
            volume.DeclaredLength = reader.Length;
        }

        // Without the superblock's own chunks, the chunk tree cannot be located.
        if (!volume.LoadSystemChunks())
        {
            return null;
        }

        volume.LoadChunkTree();

        // The root tree's own address comes from the chunks just read. If it does not lead to a node, nothing downstream
        // can, and returning the volume would only make every caller that asks for files find none.
        if (volume.ReadNode(U64(best, 0x50), best[0xC6]) == null)
        {
            return null;
        }

        AuditLog.Info("scan", $"Btrfs volume on {reader.DevicePath}: generation {volume.Generation:N0}, {nodeSize:N0} B nodes, {sectorSize:N0} B sectors, {volume._chunks.Count:N0} chunks, {volume.DeviceCount:N0} device(s)"
            + (volume._packed != null ? ", every device read together" : volume.DeviceCount > 1 ? ", this device alone" : "")
            + (volume._verify ? "." : $"; checksum type {U16(best, 0xC4)} is not verified, nodes are checked by address and file-system id."));
        return volume;
    }

    /// <summary>The member table of a packed set at 128 KiB: a tag, a <c>u64 count</c>, then count rows of <c>u64 start, u64 size, u64 offset</c>.</summary>
    private static (ulong[] Starts, ulong[] Sizes, long[] Trailer)? ReadPacking(ISectorReader reader)
    {
        var head = reader.Read(0x20000, 16);
        if (head.Length < 16 || !head.AsSpan(0, 8).SequenceEqual(BtrfsArrayReader.TableTag))
        {
            return null;
        }

        var count = U64(head, 8);

        // The table has to fit before the first member and be readable here; anything else is not going to address them.
        if (count == 0 || count > 169300)
        {
            return null;
        }

        var rows = reader.Read(0x20000 + 16, (int)count * 24);
        if (rows.Length < (int)count * 24)
        {
            return null;
        }

        var starts = new ulong[count];
        var sizes = new ulong[count];
        var trailer = new long[count];
        for (var i = 0; i < (int)count; i++)
        {
            var at = i * 24;
            var start = U64(rows, at);
            var size = U64(rows, at + 8);
            var trail = U64(rows, at + 16);
            // Each member's stored place plus its size must fit on the reader; an empty member is
            // refused.
            if (size == 0 || trail > long.MaxValue || (reader.Length > 0 && trail + size > (ulong)reader.Length))
            {
                return null;
            }

            // The mapper takes the last start at or below an address, so these have to be in order.
            if (i > 0 && start < starts[i - 1] + sizes[i - 1])
            {
                return null;
            }

            starts[i] = start;
            sizes[i] = size;
            trailer[i] = (long)trail;
        }

        return (starts, sizes, trailer);
    }

    /// <summary>The chunks the superblock carries for itself, enough to find the chunk tree even on a multi-device volume.</summary>
    private bool LoadSystemChunks()
    {
        // The system array is capped at 2048 bytes, the size of the superblock's field for it. A
        // larger stated size is not trusted.
        var size = (int)Math.Min(U32(_super, 0xA0), 2048u);

        // Each record is a 17-byte key followed by a 48-byte chunk. Walk the array the same way btrfs does.
        var at = 0x32B;
        var end = 0x32B + size;
        // The smallest record is 17 + 48 bytes with one stripe. Anything shorter at the end is not
        // a record.
        while (at + 17 + 48 <= end)
        {
            if (_super[at + 8] != ChunkItem)
            {
                // The system array is a sequence of keys and chunks, nothing else. Anything that does not belong in it ends
                // the list.
                return _chunks.Count > 0;
            }

            var logical = U64(_super, at + 9);
            at += 17;
            var stripes = U16(_super, at + 44);
            var recordSize = 48 + (stripes * 32);
            if (stripes == 0 || at + recordSize > end)
            {
                break;
            }

            var chunk = ParseChunk(logical, _super, at, recordSize);
            // A chunk at a logical address already seen is kept only the first time. The system
            // array therefore wins over the chunk tree for the same start.
            if (chunk != null && _starts.Add(logical))
            {
                _chunks.Add(chunk);
            }

            at += recordSize;
        }

        _chunks.Sort((a, b) => a.Logical.CompareTo(b.Logical));
        return _chunks.Count > 0;
    }

    private void LoadChunkTree()
    {
        // Collected aside and added once, so the chunk list the walk maps through does not change while it is walked.
        var added = new List<Chunk>();
        var seen = new HashSet<ulong>();
        foreach (var leaf in Leaves(U64(_super, 0x58), _super[0xC7], seen, null, CancellationToken.None))
        {
            foreach (var item in Items(leaf))
            {
                if (item.Type != ChunkItem || item.Size < 48 || added.Count >= MaxChunks)
                {
                    continue;
                }

                var chunk = ParseChunk(item.Offset, leaf, item.DataAt, item.Size);
                if (chunk != null && _starts.Add(item.Offset))
                {
                    added.Add(chunk);
                }
            }
        }

        // Added after the walk. While the walk runs, Map sees only the system chunks, which are
        // the ones that hold the chunk tree.
        _chunks.AddRange(added);
        _chunks.Sort((a, b) => a.Logical.CompareTo(b.Logical));
    }

    private static Chunk? ParseChunk(ulong logical, byte[] b, int at, int size)
    {
        var length = U64(b, at);
        var stripes = U16(b, at + 44);
        // Every stripe is 32 bytes after the 48-byte header and must fit in the item. A chunk
        // whose end would wrap past the top of the address space is refused.
        if (length == 0 || stripes == 0 || 48 + (stripes * 32) > size || logical > ulong.MaxValue - length)
        {
            return null;
        }

        var list = new (ulong, ulong)[stripes];
        for (var i = 0; i < stripes; i++)
        {
            list[i] = (U64(b, at + 48 + (i * 32)), U64(b, at + 48 + (i * 32) + 8));
        }

        return new Chunk(logical, length, U64(b, at + 16), U64(b, at + 24), U16(b, at + 46), list);
    }

    /// <summary>Translates a logical address into a physical one on the device being read.</summary>
    private (long Physical, long Length)? Map(ulong logical)
    {
        // Across a packed set, find the member whose range holds the address.
        if (_packed is { } packing)
        {
            var lo = 0;
            var hi = packing.Starts.Length - 1;
            var n = -1;
            while (lo <= hi)
            {
                var mid = (lo + hi) / 2;
                if (packing.Starts[mid] <= logical)
                {
                    n = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            // An address in the gap between members belongs to none of them.
            if (n < 0 || logical - packing.Starts[n] >= packing.Sizes[n])
            {
                return null;
            }

            var at = logical - packing.Starts[n];
            // On a packed set, the length runs to the end of that member, so one extent never
            // crosses into the next member.
            return (packing.Trailer[n] + (long)at, (long)Math.Min(packing.Sizes[n] - at, long.MaxValue));
        }

        int lo2 = 0, hi2 = _chunks.Count - 1, n2 = -1;
        while (lo2 <= hi2)
        {
            var mid = (lo2 + hi2) / 2;
            if (_chunks[mid].Logical <= logical)
            {
                n2 = mid;
                lo2 = mid + 1;
            }
            else
            {
                hi2 = mid - 1;
            }
        }

        if (n2 < 0)
        {
            return null;
        }

        var c = _chunks[n2];
        var offset = logical - c.Logical;
        // The binary search finds the last chunk starting at or below the address, and that chunk
        // may still end before it.
        if (offset >= c.Length)
        {
            return null;
        }

        // RAID5 and RAID6 chunks are refused whole; their addresses map to nothing.
        if ((c.Type & (BlockGroupRaid5 | BlockGroupRaid6)) != 0)
        {
            // Parity chunks need reconstruction; not decoded here.
            return null;
        }

        IEnumerable<int> order;
        ulong physical, toEnd;
        if ((c.Type & (BlockGroupRaid0 | BlockGroupRaid10)) != 0)
        {
            var stripeLength = c.StripeLength;
            if (stripeLength == 0)
            {
                return null;
            }

            // The stripe number along the chunk, and the byte within that stripe.
            var segment = offset / stripeLength;
            var within = offset % stripeLength;
            var count = c.Stripes.Length;
            int start;
            ulong line;
            if ((c.Type & BlockGroupRaid0) == 0)
            {
                var subStripes = Math.Max(1, (int)c.SubStripes);
                var groups = count / subStripes;
                if (groups == 0)
                {
                    return null;
                }

                // RAID10 groups its stripes into mirror sets of SubStripes each. For example, 4
                // stripes with 2 sub-stripes give 2 groups; segment 5 goes to group 1, stripes 2
                // and 3, line 2.
                start = (int)(segment % (ulong)groups) * subStripes;
                line = segment / (ulong)groups;
                order = Enumerable.Range(start, Math.Min(subStripes, count - start));
            }
            else
            {
                // RAID0 walks across every device in turn. For example, 3 stripes and segment 7
                // give device index 1, line 2.
                start = (int)(segment % (ulong)count);
                line = segment / (ulong)count;
                order = [start];
            }

            if (line > ulong.MaxValue / stripeLength)
            {
                return null;
            }

            physical = line * stripeLength + within;
            // A striped mapping runs only to the end of the current stripe, because the next
            // stripe is on another device.
            toEnd = stripeLength - within;
        }
        else
        {
            // Single, DUP and RAID1 copies hold the same bytes at the same offset, so any one of
            // them on this device will do.
            order = Enumerable.Range(0, c.Stripes.Length);
            physical = offset;
            toEnd = c.Length - offset;
        }

        foreach (var index in order)
        {
            var (devId, start) = c.Stripes[index];
            // With one device, every stripe is taken as this one whatever its device id says.
            if (devId == _devId || DeviceCount <= 1)
            {
                if (start > long.MaxValue || physical > long.MaxValue - start)
                {
                    break;
                }

                var position = start + physical;
                if (_reader.Length > 0 && position >= (ulong)_reader.Length)
                {
                    return null;
                }

                return ((long)position, (long)Math.Min(toEnd, long.MaxValue));
            }
        }

        // None of the stripes that hold this address is on this device.
        return null;
    }

    private byte[]? ReadNode(ulong logical, int expectedLevel)
    {
        var mapped = Map(logical);
        if (mapped is not (var position, var available) || available < NodeSize)
        {
            return null;
        }

        // A node is read whole, and the checksum covers everything after its 32-byte checksum
        // area.
        var node = _reader.Read(position, (int)NodeSize);
        if (node.Length != NodeSize)
        {
            return null;
        }

        // Only CRC32C is verified; with any other checksum type the node is checked by its address and identifier.
        if (_verify && U32(node, 0) != Crc32C(node.AsSpan(32)))
        {
            return null;
        }

        // The node must say it lives at the address asked for. Without checksums, this is what
        // rejects a stale or unrelated block.
        if (U64(node, 0x30) != logical)
        {
            return null;
        }

        // The file system's identifier follows the 32-byte checksum.
        if (!node.AsSpan(0x20, 16).SequenceEqual(_fsid) && !node.AsSpan(0x20, 16).SequenceEqual(_metadataUuid))
        {
            return null;
        }

        // The level is refused when it is not the one the parent expects, not only checked as a ceiling: a leaf read as
        // an internal node would send the walk to addresses that are not nodes at all.
        var level = node[0x64];
        return level > MaxLevel || (expectedLevel >= 0 && level != expectedLevel) ? null : node;
    }

    private IEnumerable<byte[]> Leaves(ulong root, int rootLevel, HashSet<ulong> visited, Action<long, byte[]>? onProgress,
        CancellationToken cancellation, Dictionary<ulong, ulong>? known = null)
    {
        var stack = new Stack<(ulong Logical, int LevelHint)>();
        stack.Push((root, rootLevel > MaxLevel ? -1 : rootLevel));
        // An internal node's key-pointer count is capped at what fits in one node. A corrupt count
        // cannot read past the node.
        var maxKeys = (int)((NodeSize - HeaderSize) / KeyPtrSize);

        while (stack.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var (logical, hint) = stack.Pop();
            // Visited is kept across the walk, so a node reached twice, or a cycle, is read once.
            if (!visited.Add(logical))
            {
                continue;
            }

            var node = ReadNode(logical, hint);
            if (node == null)
            {
                continue;
            }

            // A node of the same generation as one already read adds nothing.
            if (known != null && known.TryGetValue(logical, out var was) && was == U64(node, 0x50))
            {
                continue;
            }

            if (onProgress != null)
            {
                var at = Map(logical);
                if (at != null)
                {
                    onProgress(at.Value.Physical, node[..16]);
                }
            }

            var level = node[0x64];
            if (level == 0)
            {
                yield return node;
                continue;
            }

            var keys = (int)Math.Min(U32(node, 0x60), (uint)maxKeys);
            for (var i = 0; i < keys; i++)
            {
                // The child's address is the 8 bytes after the 17-byte key, and it is expected one
                // level lower.
                stack.Push((U64(node, HeaderSize + (i * KeyPtrSize) + 17), level - 1));
            }
        }
    }

    private List<Item> Items(byte[] leaf)
    {
        var list = new List<Item>();
        // The item count is capped at what fits after the header.
        var count = (int)Math.Min(U32(leaf, 0x60), (uint)((leaf.Length - HeaderSize) / ItemSize));
        for (var i = 0; i < count; i++)
        {
            var at = HeaderSize + (i * ItemSize);
            var dataOffset = U32(leaf, at + 17);
            var dataSize = U32(leaf, at + 21);
            var dataAt = (long)HeaderSize + dataOffset;
            // An item whose data would fall outside the leaf is dropped, not read.
            if (dataAt >= HeaderSize && dataSize <= leaf.Length && dataAt + dataSize <= leaf.Length)
            {
                list.Add(new Item(U64(leaf, at), leaf[at + 8], U64(leaf, at + 9), (int)dataAt, (int)dataSize));
            }
        }

        return list;
    }

    private void ReadTree(Tree tree, ulong root, int level, Action<long, byte[]>? onProgress, CancellationToken cancellation, Dictionary<ulong, ulong>? known = null)
    {
        var visited = new HashSet<ulong>();
        foreach (var leaf in Leaves(root, level, visited, onProgress, cancellation, known))
        {
            var logical = U64(leaf, 0x30);
            // Node generations are recorded for every leaf, so the history pass can skip leaves
            // the current tree shares.
            tree.Nodes[logical] = U64(leaf, 0x50);
            foreach (var item in Items(leaf))
            {
                // A tree stops being read once MaxRecords items have been counted, across every
                // pass made into the same Tree.
                if (tree.Count >= MaxRecords)
                {
                    return;
                }

                tree.Count++;
                switch (item.Type)
                {
                    // The inode item must reach past the mtime fields at 0x88 and 0x90.
                    case InodeItem when item.Size >= 0xA0:
                        tree.Inodes[item.ObjectId] = new InodeInfo(
                            U64(leaf, item.DataAt + 16), U32(leaf, item.DataAt + 52),
                            (long)Math.Min(U64(leaf, item.DataAt + 0x88), long.MaxValue), U32(leaf, item.DataAt + 0x90));
                        break;
                    case InodeRef when item.Size >= 10:
                        // A file linked from several folders has one of these per link; the first one in key order is kept.
                        var idLen = U16(leaf, item.DataAt + 8);
                        if (idLen > 0 && 10 + idLen <= item.Size)
                        {
                            // For an inode ref, the key offset is the parent folder.
                            tree.Refs.TryAdd(item.ObjectId, (item.Offset, Utf8(leaf, item.DataAt + 10, idLen)));
                        }

                        break;
                    case InodeExtref when item.Size >= 18:
                        // The parent is the first field of the item itself.
                        var nameLen = U16(leaf, item.DataAt + 16);
                        if (nameLen > 0 && 18 + nameLen <= item.Size)
                        {
                            tree.Refs.TryAdd(item.ObjectId, (U64(leaf, item.DataAt), Utf8(leaf, item.DataAt + 18, nameLen)));
                        }

                        break;
                    case DirItem or DirIndex:
                        // One dir item can hold several entries with the same name hash. Each
                        // entry is a 30-byte header, the name, and then its data.
                        for (var q = item.DataAt; q + 30 <= item.DataAt + item.Size;)
                        {
                            var dataLen = U16(leaf, q + 25);
                            var entryNameLen = U16(leaf, q + 27);
                            if (q + 30 + entryNameLen + dataLen > item.DataAt + item.Size || entryNameLen == 0)
                            {
                                break;
                            }

                            // Only entries whose location key is an inode are kept, under the folder and the name.
                            if (leaf[q + 8] == 1)
                            {
                                tree.Entries.TryAdd((item.ObjectId, Utf8(leaf, q + 30, entryNameLen)), U64(leaf, q));
                            }

                            q += 30 + entryNameLen + dataLen;
                        }

                        break;
                    case ExtentData when item.Size >= 21:
                        if (!tree.Extents.TryGetValue(item.ObjectId, out var list))
                        {
                            tree.Extents[item.ObjectId] = list = [];
                        }

                        // The extent list stops growing at the cap, so a very fragmented file is
                        // listed with what was collected.
                        if (list.Count >= MaxExtentsPerFile)
                        {
                            break;
                        }

                        var d = item.DataAt;
                        var kind = leaf[d + 20];
                        if (kind == 0)
                        {
                            // An inline extent's data begins at byte 21. The decoded size at byte
                            // 8 is kept as RamBytes.
                            list.Add(new FileExtent(item.Offset, 0, leaf[d + 16], leaf[d + 17], leaf[(d + 21)..(d + item.Size)], 0, 0, 0, 0, U64(leaf, d + 8)));
                        }
                        else if (item.Size >= 21 + 32)
                        {
                            list.Add(new FileExtent(item.Offset, kind, leaf[d + 16], leaf[d + 17], null,
                                U64(leaf, d + 21), U64(leaf, d + 29), U64(leaf, d + 37), U64(leaf, d + 45), U64(leaf, d + 8)));
                        }

                        break;
                }
            }
        }
    }

    /// <summary>
    /// Walks the root tree, then each subvolume's tree: once for what exists now, once for what an earlier transaction
    /// recorded and the current tree has since let go of.
    /// </summary>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]>? onProgress,
        CancellationToken cancellation, bool includeExisting)
    {
        // ---- Root tree: one level of nodes and a flat list of items ---------
        var subvolumes = new Dictionary<ulong, Subvolume>();
        var backrefs = new Dictionary<ulong, (ulong Parent, ulong Dirid, string Name)>();

        var visited = new HashSet<ulong>();
        foreach (var leaf in Leaves(U64(_super, 0x50), _super[0xC6], visited, onProgress, cancellation))
        {
            foreach (var item in Items(leaf))
            {
                // Subvolumes have object identifiers in the free range, except the top file-system tree itself.
                var isFileSystemTree = item.ObjectId == FsTreeObjectId;
                // Only the top tree and object ids in the free range are subvolumes. Other roots
                // in this tree are internal trees and are skipped.
                var subvolume = isFileSystemTree || (item.ObjectId >= FirstFreeObjectId && item.ObjectId <= LastFreeObjectId);
                if (item.Type == RootItem && subvolume && item.Size >= 239)
                {
                    // A root item long enough to carry the received or parent UUIDs, with a
                    // nonzero UUID at 0x107, is taken as a snapshot.
                    var owned = item.Size >= 279 && leaf.AsSpan(item.DataAt + 0x107, 16).ContainsAnyExcept((byte)0);
                    subvolumes[item.ObjectId] = new Subvolume(item.ObjectId, U64(leaf, item.DataAt + 176),
                        leaf[item.DataAt + 238], U64(leaf, item.DataAt + 168), owned);
                }
                else if (item.Type == RootBackref && subvolume && item.Size >= 18)
                {
                    var len = U16(leaf, item.DataAt + 16);
                    if (len > 0 && 18 + len <= item.Size)
                    {
                        // First in key order wins, as for the file references above.
                        backrefs.TryAdd(item.ObjectId, (item.Offset, U64(leaf, item.DataAt), Utf8(leaf, item.DataAt + 18, len)));
                    }
                }
            }
        }

        if (!subvolumes.ContainsKey(FsTreeObjectId))
        {
            AuditLog.Warning("scan", "Btrfs: the root tree holds no file-system tree that checks out; nothing can be listed from the records.");
            yield break;
        }

        // ---- The file-system tree of each subvolume -------------------------
        var trees = new Dictionary<ulong, Tree>();
        var snapshots = 0;
        foreach (var vol in subvolumes.Values.OrderBy(s => s.Id))
        {
            // The top file-system tree is always read, whatever its snapshot field says.
            if (vol.Snapshot && vol.Id != FsTreeObjectId)
            {
                // A snapshot read alongside its source would list every file twice.
                snapshots++;
                continue;
            }

            // A subvolume that no backref places is not read, because its files would have no
            // path.
            if (vol.Id != FsTreeObjectId && !backrefs.ContainsKey(vol.Id))
            {
                continue;
            }

            // A root directory outside the range a real inode can have falls back to 256.
            var tree = new Tree { Id = vol.Id, RootDir = vol.RootDir is >= FirstFreeObjectId and < 0x1_0000_0000_0000 ? vol.RootDir : FirstFreeObjectId };
            ReadTree(tree, vol.Bytenr, vol.Level, onProgress, cancellation);
            trees[vol.Id] = tree;
        }

        var live = 0;
        var compressed = 0;
        var deleted = 0;
        var used = new List<(ulong Start, ulong End)>();

        // ---- The files as they are now: the useful answer -------------------
        foreach (var tree in trees.Values)
        {
            // A subvolume whose chain of backrefs cannot be followed is left out entirely, rather
            // than listed as if it sat at the top.
            var prefix = SubvolumePrefix(tree.Id, trees, backrefs, 0);
            if (prefix == null)
            {
                continue;
            }

            var folders = Folders(tree);
            foreach (var ((parent, name), objectId) in tree.Entries)
            {
                cancellation.ThrowIfCancellationRequested();
                if (!tree.Inodes.TryGetValue(objectId, out var inode) || !inode.IsRegular)
                {
                    continue;
                }

                var extents = tree.Extents.GetValueOrDefault(objectId);

                // The live files' disk extents, against which deleted files are judged.
                if (extents != null)
                {
                    foreach (var e in extents)
                    {
                        // Inline, hole and preallocated extents take no disk range of their own.
                        // Type 0 and DiskBytenr 0 are left out, and so is an address range that
                        // would wrap.
                        if (e.Type != 0 && e.DiskBytenr != 0 && e.DiskBytes > 0 && e.DiskBytenr <= ulong.MaxValue - e.DiskBytes)
                        {
                            used.Add((e.DiskBytenr, e.DiskBytenr + e.DiskBytes));
                        }
                    }
                }

                if (!includeExisting)
                {
                    continue;
                }

                var path = PathOf(parent, tree.RootDir, folders);
                // Live files pass no used list, so none of their extents can be judged
                // overwritten.
                var file = Build(name, Join(prefix, path), inode, extents, live: true, used: null, nextId);
                if (file != null)
                {
                    // A live file listed with size 0 is one whose content cannot be read; Build
                    // only returns such a file from its unreadable branch.
                    if (file.SizeInBytes == 0)
                    {
                        compressed++;
                    }

                    live++;
                    yield return file;
                }
            }
        }

        if (!trees.TryGetValue(FsTreeObjectId, out var current))
        {
            yield break;
        }

        // ---- Deleted files: what earlier transactions recorded --------------
        // The superblock's backup roots name the file-system trees of earlier transactions.
        var history = new Tree { Id = FsTreeObjectId, RootDir = current.RootDir };
        var source = subvolumes[FsTreeObjectId];
        for (var i = 0; i < 4; i++)
        {
            var o = 0xB2B + (i * 168);
            var root = U64(_super, o + 0x30);
            var gen = U64(_super, o + 0x38);
            // A backup root equal to the current tree adds nothing. One of the current generation
            // or newer is not earlier. An empty slot is 0.
            if (root == 0 || root == source.Bytenr || gen >= Generation)
            {
                continue;
            }

            // The current tree's node generations are passed, so nodes unchanged since then are
            // not read again. The history then holds only what differs.
            ReadTree(history, root, _super[o + 0x9B], onProgress, cancellation, current.Nodes);
        }

        if (history.Inodes.Count > 0)
        {
            used.Sort();
            var folders = Folders(history);
            var liveFolders = Folders(current);

            // A file listed under two names in one transaction's tree is still one file.
            var emitted = new HashSet<ulong>();
            foreach (var ((parent, name), objectId) in history.Entries)
            {
                cancellation.ThrowIfCancellationRequested();
                // A file whose inode still exists is live and was listed above, even if it has
                // moved or been renamed.
                if (current.Inodes.ContainsKey(objectId) || !emitted.Add(objectId))
                {
                    continue;
                }

                if (!history.Inodes.TryGetValue(objectId, out var inode) || !inode.IsRegular)
                {
                    continue;
                }

                // Folders are looked up in the live tree first and then in the history. A deleted
                // file in a folder that still exists gets its present path.
                var path = PathOf(parent, history.RootDir, liveFolders, folders);
                // Deleted files carry no subvolume prefix; the history is read from the top
                // file-system tree only.
                var file = Build(name, $"\\{path}", inode, history.Extents.GetValueOrDefault(objectId), live: false, used, nextId);
                if (file != null)
                {
                    deleted++;
                    yield return file;
                }
            }
        }

        AuditLog.Info("scan", $"Btrfs walk finished: {trees.Count:N0} subvolume(s) read, {snapshots:N0} snapshot(s) not listed; {live:N0} live files ({compressed:N0} listed without content: encrypted or an unknown compression), {deleted:N0} deleted files from earlier transactions, {Overwritten:N0} deleted files whose extents live files now use.");
    }

    private static string Join(string prefix, string path) =>
        "\\" + (prefix.Length == 0 ? path : path.Length == 0 ? prefix : prefix + "\\" + path);

    /// <summary>
    /// The folder a subvolume is entered through, by its path from the top of the drive. The top one is the empty string;
    /// one whose chain of parents cannot be followed is <c>null</c>, which leaves its files out rather than rooting them
    /// at the top.
    /// </summary>
    private static string? SubvolumePrefix(ulong id, Dictionary<ulong, Tree> trees, Dictionary<ulong, (ulong Parent, ulong Dirid, string Name)> backrefs, int depth)
    {
        if (id == FsTreeObjectId)
        {
            return "";
        }

        // The depth cap of 16 stops a loop of backrefs that point back to one another.
        if (depth > 16 || !backrefs.TryGetValue(id, out var r))
        {
            return null;
        }

        // Backslash is the path separator in the output, so one inside a name is replaced so it
        // cannot split the name.
        var name = r.Name.Replace('\\', '_');
        if (!trees.TryGetValue(r.Parent, out var parent))
        {
            // The parent subvolume exists but is not being read (a snapshot, or one that did not verify). The file is
            // still recoverable from its own tree, so name it where it is rather than leaving it nowhere.
            return $"[subvolume {r.Parent}]\\{name}";
        }

        var up = SubvolumePrefix(r.Parent, trees, backrefs, depth + 1);
        if (up == null)
        {
            return null;
        }

        var path = PathOf(r.Dirid, parent.RootDir, Folders(parent));
        return string.Join('\\', new[] { up, path, name }.Where(s => s.Length > 0));
    }

    /// <summary>Which folders a tree holds, by objectid, from the directory items and the references.</summary>
    private static Dictionary<ulong, (ulong Parent, string Name)> Folders(Tree tree)
    {
        var folders = new Dictionary<ulong, (ulong, string)>();
        foreach (var ((parent, name), objectId) in tree.Entries)
        {
            if (tree.Inodes.TryGetValue(objectId, out var inode) && inode.IsDirectory)
            {
                // Directory entries are read first, so a folder named by an entry keeps that name
                // over its inode ref.
                folders.TryAdd(objectId, (parent, name));
            }
        }

        foreach (var (objectId, by) in tree.Refs)
        {
            if (tree.Inodes.TryGetValue(objectId, out var inode) && inode.IsDirectory)
            {
                folders.TryAdd(objectId, by);
            }
        }

        return folders;
    }

    /// <summary>Climbs a folder tree to the subvolume's own root, naming what it passes on the way.</summary>
    private static string PathOf(ulong folder, ulong rootDir, params Dictionary<ulong, (ulong Parent, string Name)>[] tables)
    {
        var names = new List<string>();
        var seen = new HashSet<ulong>();
        var at = folder;
        while (at != rootDir)
        {
            // A loop in the parent chain, or more than 256 levels, gives a placeholder instead of
            // never ending.
            if (!seen.Add(at) || names.Count > 256)
            {
                return "[unresolved]";
            }

            (ulong Parent, string Name) hit = default;
            var found = false;
            foreach (var table in tables)
            {
                if (table.TryGetValue(at, out hit))
                {
                    found = true;
                    break;
                }
            }

            if (!found || hit.Name == null)
            {
                // A folder missing from every table keeps the names found below it, under a
                // placeholder.
                return "[folder no longer named]" + (names.Count == 0 ? "" : "\\" + string.Join('\\', names.Reverse<string>()));
            }

            names.Add(hit.Name.Replace('\\', '_'));
            at = hit.Parent;
        }

        names.Reverse();
        return string.Join('\\', names);
    }

    /// <summary>
    /// Turns one file's extent items into something copyable, or <c>null</c> when there is nothing to copy.
    /// </summary>
    /// <remarks>
    /// An encrypted extent, or one with a compression this does not know, cannot give correct bytes: a live file with
    /// one is named without content, a deleted one is left out. Compressed extents go to <see cref="BuildCompressed"/>.
    /// </remarks>
    // used is null for the live walk: nothing this tree's own file entries say can fail them.
    private RecoverableFile? Build(string name, string path, InodeInfo inode, List<FileExtent>? extents, bool live,
        List<(ulong Start, ulong End)>? used, Func<int> nextId)
    {
        // A size of zero gives nothing to copy. Above long.MaxValue the size cannot be represented
        // as a long length.
        if (inode.Size == 0 || inode.Size > long.MaxValue || extents == null || extents.Count == 0)
        {
            return null;
        }

        var size = (long)inode.Size;
        var reasons = new List<string>();
        var modified = Time(inode.MtimeSeconds, inode.MtimeNanos);

        var age = live
            ? "A live file, listed in the Btrfs file-system tree with its name, size and extents."
            : "A deleted file, still listed in the file-system tree of an earlier Btrfs transaction that the superblock remembers.";

        // Encrypted content, and content in a compression this does not know, are refused off the extents' own fields.
        var unreadable = extents.FirstOrDefault(x => x.Encryption != 0 || x.Compression is not (0 or 1 or 2 or 3));
        if (unreadable != null)
        {
            if (!live)
            {
                // A deleted file with no content that can be written is omitted rather than reported as recoverable.
                return null;
            }

            var how = unreadable.Encryption != 0 ? "encrypted" : unreadable.Compression switch
            {
                1 => "zlib",
                2 => "LZO",
                3 => "zstd",
                var c => $"compression type {c}",
            };

            return new RecoverableFile
            {
                Id = nextId(), Name = name, OriginalPath = path,
                SizeInBytes = 0, DataOffset = 0,
                Modified = modified, Exists = true,
                Method = DiscoveryMethod.FileSystemRecord, Confidence = RecoveryConfidence.Partial,
                ConfidenceReasons =
                [
                    age,
                    unreadable.Encryption != 0
                        ? $"Btrfs stores its {size:N0} bytes encrypted, which this version cannot read."
                        : $"Btrfs stores its {size:N0} bytes compressed with {how}, which this version does not decode, so its content cannot be recovered yet.",
                ],
            };
        }

        // Compressed content is recovered, not refused: the extents are kept as the file system wrote them and the
        // payload is decoded as the file is copied out.
        if (extents.Any(x => x.Compression != 0))
        {
            return BuildCompressed(name, path, size, extents, live, used, nextId, age, modified);
        }

        var ordered = extents.OrderBy(x => x.FileOffset).ToList();

        // An inline extent is the whole of a small file, and when the file is one it is everything.
        if (ordered[0].Type == 0)
        {
            // An inline file is taken only as a single extent at offset 0 no larger than a node. A
            // mix of inline and regular extents is not recovered.
            if (ordered.Count != 1 || ordered[0].FileOffset != 0 || ordered[0].Inline is not { } inline || size > NodeSize)
            {
                return null;
            }

            var data = new byte[size];
            // An inline extent shorter than the inode size leaves the rest zero.
            Array.Copy(inline, data, Math.Min(inline.Length, size));
            reasons.Add(age);
            reasons.Add("Its content is stored inside the file-system tree itself.");
            return new RecoverableFile
            {
                Id = nextId(), Name = name, OriginalPath = path,
                SizeInBytes = size, DataOffset = 0, ResidentData = data,
                Modified = modified, Exists = live,
                Method = DiscoveryMethod.FileSystemRecord,
                Confidence = live ? RecoveryConfidence.Excellent : RecoveryConfidence.Good,
                ConfidenceReasons = reasons,
            };
        }

        var extentsOut = new List<DataExtent>();
        long position = 0, missed = 0, total = 0, clashing = 0;

        foreach (var x in ordered)
        {
            if (position >= size)
            {
                break;
            }

            // Inline extents after the first, and extents with no length or an out-of-range
            // position, add nothing here. Their part of the file ends up as a hole.
            if (x.Type == 0 || x.FileOffset > long.MaxValue || x.NumBytes == 0 || x.NumBytes > long.MaxValue)
            {
                continue;
            }

            var at = (long)x.FileOffset;
            // An extent that begins inside bytes already placed is dropped whole, not trimmed. The
            // first one in file order wins.
            if (at < position)
            {
                continue;
            }

            if (at >= size)
            {
                break;
            }

            if (at > position)
            {
                extentsOut.Add(DataExtent.Hole(at - position));
            }

            // Extents running past the inode size are cut at it.
            var length = Math.Min((long)x.NumBytes, size - at);

            // A hole is recorded nowhere on disk; a prealloc extent's bytes are not written and are zero.
            if (x.Type == 2 || x.DiskBytenr == 0)
            {
                extentsOut.Add(DataExtent.Hole(length));
            }
            else if (x.Offset > ulong.MaxValue - x.DiskBytenr)
            {
                // An offset past the end of the address space cannot be read.
                extentsOut.Add(DataExtent.Hole(length));
                missed += length;
            }
            else
            {
                var diskAt = x.DiskBytenr + x.Offset;
                var taken = 0L;
                while (taken < length)
                {
                    // Each maximal mapped stretch is one run. A stretch whose chunk this device lacks ends as a hole.
                    if (x.Offset <= ulong.MaxValue - x.DiskBytenr && diskAt <= ulong.MaxValue - (ulong)taken && Map(diskAt + (ulong)taken) is { Length: > 0 } stretch)
                    {
                        var n = Math.Min(length - taken, stretch.Length);
                        extentsOut.Add(new DataExtent(stretch.Physical, n));
                        taken += n;
                    }
                    else
                    {
                        extentsOut.Add(DataExtent.Hole(length - taken));
                        missed += length - taken;
                        break;
                    }
                }

                total += length;
                // Comparison with live extents applies only to deleted files; live files pass a
                // null list.
                if (used != null && x.Offset <= ulong.MaxValue - x.DiskBytenr)
                {
                    // Only the part of the disk extent this file uses is compared with the live extents.
                    clashing += Overlap(used, diskAt, (ulong)length);
                }
            }

            position = at + length;
        }

        if (position < size)
        {
            extentsOut.Add(DataExtent.Hole(size - position));
        }

        // A file of holes only has nothing on disk to copy, so it is not listed.
        if (extentsOut.All(r => r.IsHole))
        {
            return null;
        }

        reasons.Add(age);
        RecoveryConfidence confidence;
        if (live)
        {
            confidence = missed > 0
                ? RecoveryConfidence.Partial
                : RecoveryConfidence.Excellent;
            reasons.Add(missed <= 0
                ? extentsOut.Count(r => !r.IsHole) <= 1
                        ? "It is stored in one piece."
                        : $"Its {extentsOut.Count(r => !r.IsHole)} extents are reassembled in order."
                : DeviceCount > 1 && _packed == null
                    ? $"{missed:N0} of its {size:N0} bytes lie on the volume's other devices, so this device alone cannot give them. Scan the Btrfs volume under RAID And Volume Sets, where its {DeviceCount:N0} devices are put together."
                    : $"{missed:N0} of its {size:N0} bytes lie in chunks that cannot be read, so they cannot be recovered.");
        }
        else
        {
            // A deleted file whose extents a live file now uses has lost that many bytes.
            if (total > 0 && clashing >= total)
            {
                // Fully spent by live extents: omit rather than list a file the drive no longer holds.
                Overwritten++;
                return null;
            }

            if (clashing > 0 || missed > 0)
            {
                reasons.Add(clashing > 0
                    ? $"{clashing:N0} of its {total:N0} bytes are now part of live files, so that much of it is gone."
                    : DeviceCount > 1 && _packed == null ? "Part of it lies on the volume's other devices." : "Part of it lies in chunks that cannot be read.");
                confidence = RecoveryConfidence.Partial;
            }
            else
            {
                // The claim holds only against the live file-system trees. Reuse by metadata, or
                // by anything the extent tree alone records, is not seen.
                reasons.Add("No live file uses its extents. The extent tree is not read, so space given to metadata since is not ruled out.");
                confidence = RecoveryConfidence.Good;
            }
        }

        var first = extentsOut.FirstOrDefault(r => !r.IsHole);
        return new RecoverableFile
        {
            Id = nextId(), Name = name, OriginalPath = path,
            SizeInBytes = size, DataOffset = first.Offset, Extents = extentsOut,
            Modified = modified, Exists = live,
            Method = DiscoveryMethod.FileSystemRecord, Confidence = confidence, ConfidenceReasons = reasons,
        };
    }

    /// <summary>
    /// A compressed file's extents kept as the filesystem wrote them, as a table of pieces: holes, plain runs, compressed
    /// extents with their device runs, and an inline extent with its bytes. Nothing is decoded here; <see cref="ReadFile"/>
    /// decodes each piece as the file is copied out.
    /// </summary>
    private RecoverableFile? BuildCompressed(string name, string path, long size, List<FileExtent> extents, bool live,
        List<(ulong Start, ulong End)>? used, Func<int> nextId, string age, DateTime? modified)
    {
        using var payload = new MemoryStream();
        using var w = new BinaryWriter(payload);
        void Hole(long length)
        {
            w.Write(PieceHole);
            w.Write(length);
        }

        long position = 0, total = 0, missed = 0, clashing = 0, compressedBytes = 0;
        var pieces = 0;
        long firstDisk = 0;
        foreach (var x in extents.OrderBy(e => e.FileOffset))
        {
            if (position >= size)
            {
                break;
            }

            if (x.FileOffset > long.MaxValue)
            {
                continue;
            }

            var at = (long)x.FileOffset;
            if (at < position)
            {
                continue;
            }

            if (at >= size)
            {
                break;
            }

            if (at > position)
            {
                Hole(at - position);
            }

            long length;
            if (x.Type == 0)
            {
                // An inline extent is only taken as the start of the file, with its bytes carried in the table.
                if (x.Inline is not { } inline || at != 0 || x.RamBytes == 0 || x.RamBytes > MaxCompressedExtent)
                {
                    continue;
                }

                // The inline piece covers RamBytes of the file, not NumBytes, which an inline
                // extent does not carry.
                length = Math.Min((long)x.RamBytes, size);
                w.Write(PieceInline);
                w.Write(x.Compression);
                w.Write((int)x.RamBytes);
                w.Write(length);
                w.Write(inline.Length);
                w.Write(inline);
                pieces++;
                if (x.Compression != 0)
                {
                    compressedBytes += length;
                }
            }
            else
            {
                if (x.NumBytes == 0 || x.NumBytes > long.MaxValue)
                {
                    continue;
                }

                length = Math.Min((long)x.NumBytes, size - at);
                if (x.Type == 2 || x.DiskBytenr == 0)
                {
                    Hole(length);
                }
                else if (x.Compression == 0)
                {
                    // Plain bytes at the logical address the extent names: each mapped stretch is written as its own piece.
                    var diskAt = x.DiskBytenr + x.Offset;
                    var taken = 0L;
                    while (taken < length)
                    {
                        if (x.Offset <= ulong.MaxValue - x.DiskBytenr && diskAt <= ulong.MaxValue - (ulong)taken && Map(diskAt + (ulong)taken) is { Length: > 0 } stretch)
                        {
                            var n = Math.Min(length - taken, stretch.Length);
                            w.Write(PiecePlain);
                            w.Write(stretch.Physical);
                            w.Write(n);
                            if (pieces++ == 0)
                            {
                                firstDisk = stretch.Physical;
                            }

                            taken += n;
                        }
                        else
                        {
                            Hole(length - taken);
                            missed += length - taken;
                            break;
                        }
                    }

                    total += length;
                    if (used != null && x.Offset <= ulong.MaxValue - x.DiskBytenr)
                    {
                        clashing += Overlap(used, diskAt, (ulong)length);
                    }
                }
                else
                {
                    // A compressed extent is one stream of at most 128 KiB on either side; its bytes on disk are kept as
                    // the device runs they map to.
                    var runs = new List<(long Physical, int Length)>();
                    // A compressed extent is decoded whole, so the whole on-disk stream must be
                    // mappable. The bytes this file uses, from Offset for length, must also lie
                    // inside the decoded size. For example, RamBytes 131072, Offset 65536 and
                    // length 65536 pass, and length 65537 does not.
                    var readable = x.DiskBytes is > 0 and <= MaxCompressedExtent
                        && x.RamBytes is > 0 and <= MaxCompressedExtent
                        && x.Offset < x.RamBytes && (ulong)length <= x.RamBytes - x.Offset
                        && x.DiskBytenr <= ulong.MaxValue - x.DiskBytes;
                    var read = 0L;
                    while (readable && read < (long)x.DiskBytes)
                    {
                        if (Map(x.DiskBytenr + (ulong)read) is { Length: > 0 } stretch)
                        {
                            var n = (int)Math.Min((long)x.DiskBytes - read, stretch.Length);
                            runs.Add((stretch.Physical, n));
                            read += n;
                        }
                        else
                        {
                            // One unmapped stretch gives up on the whole extent, since a partial
                            // compressed stream cannot be decoded.
                            readable = false;
                        }
                    }

                    if (!readable)
                    {
                        Hole(length);
                        missed += length;
                    }
                    else
                    {
                        w.Write(PieceCompressed);
                        w.Write(x.Compression);
                        w.Write((int)x.RamBytes);
                        // For a compressed extent, Offset is a position in the decoded data, not
                        // on disk. ReadFile uses it as the start within the decoded bytes.
                        w.Write((int)x.Offset);
                        w.Write(length);
                        // The count is written as two bytes. With at most 128 KiB on disk and
                        // every run at least one byte, it stays within range only as long as runs
                        // are not single bytes. In practice runs follow chunk stretches.
                        w.Write((ushort)runs.Count);
                        foreach (var (start, len) in runs)
                        {
                            w.Write(start);
                            w.Write(len);
                        }

                        // DataOffset points at the first piece on disk. A file that begins with a
                        // hole or an inline piece takes the first device run that comes after.
                        if (pieces++ == 0)
                        {
                            firstDisk = runs[0].Physical;
                        }

                        compressedBytes += length;
                        if (used != null)
                        {
                            // The whole on-disk extent is compared, because any live use of it
                            // breaks the compressed stream. The result is capped at the bytes this
                            // file takes from it.
                            clashing += Math.Min(length, Overlap(used, x.DiskBytenr, x.DiskBytes));
                        }
                    }

                    total += length;
                }
            }

            position = at + length;
        }

        if (position < size)
        {
            Hole(size - position);
        }

        // Nothing in it could be kept.
        if (pieces == 0)
        {
            return null;
        }

        // Any compression other than 1 or 2 is named zstd here. Build has already sent away every
        // extent whose compression is not 0 to 3.
        var codecs = string.Join(" and ", extents.Select(e => e.Compression).Where(c => c != 0).Distinct().Order().Select(c => c switch
        {
            1 => "zlib",
            2 => "LZO",
            _ => "zstd",
        }));

        var reasons = new List<string>
        {
            age,
            $"Btrfs stores {(compressedBytes >= size ? "it" : "part of it")} compressed with {codecs}; each extent is decoded as the file is copied out.",
        };

        RecoveryConfidence confidence;
        if (live)
        {
            confidence = missed > 0 ? RecoveryConfidence.Partial : RecoveryConfidence.Excellent;
            if (missed > 0)
            {
                reasons.Add(DeviceCount > 1 && _packed == null
                    ? $"{missed:N0} of its {size:N0} bytes lie on the volume's other devices, so this device alone cannot give them. Scan the Btrfs volume under RAID And Volume Sets, where its {DeviceCount:N0} devices are put together."
                    : $"{missed:N0} of its {size:N0} bytes lie in chunks that cannot be read, so they cannot be recovered.");
            }
        }
        else
        {
            if (total > 0 && clashing >= total)
            {
                Overwritten++;
                return null;
            }

            if (clashing > 0 || missed > 0)
            {
                reasons.Add(clashing > 0
                    ? $"{clashing:N0} of its {total:N0} bytes are now part of live files, so that much of it is gone."
                    : "Part of it lies in chunks that cannot be read.");
                confidence = RecoveryConfidence.Partial;
            }
            else
            {
                reasons.Add("No live file uses its extents. The extent tree is not read, so space given to metadata since is not ruled out.");
                confidence = RecoveryConfidence.Good;
            }
        }

        // Flushed before ToArray so the writer's buffered bytes are in the payload.
        w.Flush();
        return new RecoverableFile
        {
            Id = nextId(), Name = name, OriginalPath = path,
            SizeInBytes = size, DataOffset = firstDisk,
            Compression = new CompressedContent { Type = ExtentTableType, Payload = payload.ToArray(), UnitSize = (int)SectorSize },
            Modified = modified, Exists = live,
            Method = DiscoveryMethod.FileSystemRecord, Confidence = confidence, ConfidenceReasons = reasons,
        };
    }

    /// <summary>The compressed-content type of a file whose payload is this reader's table of extent pieces.</summary>
    public const int ExtentTableType = 1012;

    // The compression bytes are btrfs's own, which is also what its on-disk extents carry.
    private const byte Zlib = 1, LzoCompression = 2, ZstdCompression = 3;

    /// <summary>The largest compressed extent taken, on disk and decoded; btrfs writes at most 128 KiB per extent.</summary>
    private const int MaxCompressedExtent = 128 * 1024;

    // The table's piece tags, written by the builder and read by ReadFile.
    private const byte PieceHole = 0, PiecePlain = 1, PieceCompressed = 3 - 1, PieceInline = 3;

    /// <summary>
    /// One compressed extent from its bytes on disk, when btrfs wrote them in the form this decodes: for LZO a 4-byte
    /// little-endian total and then, for each unit, a 4-byte length and that many bytes, skipping to the next sector
    /// where fewer than four bytes would be left. Zlib and zstd extents are one self-describing stream.
    /// </summary>
    private static byte[]? Decode(byte method, byte[] packed, int ram, int sectorSize, string name)
    {
        byte[]? output = null;
        try
        {
            if (method == LzoCompression)
            {
                output = DecodeLzo(packed, ram, sectorSize);
            }
            else if (method == ZstdCompression)
            {
                // The zstd decoder is given ram as the size to produce.
                output = Zstd.Decompress(packed, ram);
            }
            else if (method == Zlib)
            {
                using var z = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
                var data = new byte[ram];
                var done = 0;
                int n;
                while (done < ram && (n = z.Read(data, done, ram - done)) > 0)
                {
                    done += n;
                }

                // A stream that goes on past the decoded size is not the extent it claims to be.
                output = z.Read(new byte[1]) == 0 ? data[..done] : null;
            }
        }
        catch (InvalidDataException)
        {
            output = null;
        }

        if (output == null)
        {
            AuditLog.Warning("recovery", $"A compressed extent of the Btrfs file \"{name}\" did not decode; its {ram:N0} bytes are written as zeros.");
        }

        return output;
    }

    private static byte[]? DecodeLzo(byte[] packed, int ram, int sectorSize)
    {
        if (packed.Length < 8)
        {
            return null;
        }

        // Bounded by the total the extent declares rather than the end of the array.
        var total = I32(packed, 0);
        // A declared total below 8 cannot hold even the total and one length. One larger than the
        // array would read past what was given.
        if (total < 8 || total > packed.Length)
        {
            return null;
        }

        var output = new byte[ram];
        var at = 4;
        var written = 0;
        while (at < total)
        {
            // There are not enough bytes left for a length prefix, so the stream is cut short.
            if (at > total - 4)
            {
                return null;
            }

            var unit = I32(packed, at);
            at += 4;
            // The unit has to be positive and fit inside the declared total. This also keeps the
            // later at += unit from overflowing.
            if (unit <= 0 || unit > total - at)
            {
                return null;
            }

            // Each unit decodes to at most one sector of output, and the last one to what is left
            // of ram. A unit that yields less does not pad; the next unit continues right after
            // it.
            var done = Lzo.Decompress(packed.AsSpan(at, unit), output.AsSpan(written, Math.Min(sectorSize, ram - written)));

            // A unit that does not decode makes the whole extent undecodable.
            if (done < 0)
            {
                return null;
            }

            written += done;
            at += unit;
            // LZO units never straddle a sector boundary when fewer than four bytes would be left.
            // For example, with 4096-byte sectors and at = 4094, fill is 2, so the next length is
            // read at 4096.
            var fill = sectorSize - (at % sectorSize);
            if (fill < 4)
            {
                at += fill;
            }
        }

        // The output is trimmed to what was decoded, so a short stream gives fewer than ram bytes.
        // ReadFile then zero-fills the rest.
        return output[..written];
    }

    private static long I64(byte[] b, int at) => BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(at));
    private static int I32(byte[] b, int at) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at));

    /// <summary>
    /// The bytes of a file built by <see cref="BuildCompressed"/>, in chunks of at most <paramref name="chunkSize"/>,
    /// starting <paramref name="skip"/> bytes in: holes come out as zeros, plain runs are read from the device, and
    /// compressed and inline pieces are decoded. A piece that cannot be decoded comes out as zeros.
    /// </summary>
    public static IEnumerable<byte[]> ReadFile(ISectorReader reader, RecoverableFile file, int chunkSize, long skip = 0)
    {
        if (file.Compression is not { Type: ExtentTableType } tables || file.SizeInBytes <= 0)
        {
            yield break;
        }

        var table = tables.Payload;

        // Without a usable unit size, 4 KiB sectors are assumed.
        var sectorSize = tables.UnitSize is >= 512 and <= 64 * 1024 ? tables.UnitSize : 4096;
        var remaining = file.SizeInBytes;

        // The last compressed piece decoded, so that repeated reads of the same piece do not decode it again.
        (long At, byte[] Data)? cached = null;

        var at = 0;
        while (at < table.Length && remaining > 0)
        {
            var tag = table[at++];
            byte[]? inline = null;
            long physical = -1;
            int from = 0;
            long length;
            if (tag == PieceHole)
            {
                if (at + 8 > table.Length)
                {
                    yield break;
                }

                length = I64(table, at);
                at += 8;
            }
            else if (tag == PiecePlain)
            {
                if (at + 16 > table.Length)
                {
                    yield break;
                }

                physical = I64(table, at);
                length = I64(table, at + 8);
                at += 16;
            }
            else if (tag == PieceCompressed)
            {
                if (at + 19 > table.Length)
                {
                    yield break;
                }

                var method = table[at];
                var ram = I32(table, at + 1);
                from = I32(table, at + 5);
                length = I64(table, at + 9);
                var count = BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(at + 17));
                // 19 bytes for a compressed piece: method (1), ram (4), from (4), length (8) and
                // run count (2). After them come count runs of 12 bytes each, an 8-byte position
                // and a 4-byte length.
                at += 19;
                if (at + (count * 12) > table.Length)
                {
                    yield break;
                }

                var runs = at;
                at += count * 12;
                // A compressed piece is read from the device and decoded only when some of it will
                // be emitted. A piece entirely inside the skip is passed over without I/O.
                if (skip < length)
                {
                    // The cache key is the first run's device position. Pieces of one compressed
                    // extent, which differ only in their from offset, share it and are decoded
                    // once.
                    var keyed = I64(table, runs);
                    if (cached is { } hit && hit.At == keyed)
                    {
                        inline = hit.Data;
                    }
                    else
                    {
                        using var packed = new MemoryStream();
                        for (var i = 0; i < count; i++)
                        {
                            var length2 = I32(table, runs + (i * 12) + 8);
                            var chunk = reader.Read(I64(table, runs + (i * 12)), length2);
                            packed.Write(chunk);

                            // A run this device could not give back in full ends the stream there.
                            if (chunk.Length < length2)
                            {
                                // A short read leaves the packed stream truncated. The decoder
                                // then fails, and the piece comes out as zeros.
                                break;
                            }
                        }

                        inline = Decode(method, packed.ToArray(), ram, sectorSize, file.Name);
                        cached = (keyed, inline);
                    }
                }
            }
            else if (tag == PieceInline)
            {
                if (at + 17 > table.Length)
                {
                    yield break;
                }

                var method = table[at];
                var ram = I32(table, at + 1);
                length = I64(table, at + 5);
                var bytes = I32(table, at + 13);
                // 17 bytes for an inline piece: method (1), ram (4), length (8) and byte count
                // (4). The bytes follow.
                at += 17;
                if (bytes < 0 || at + bytes > table.Length)
                {
                    yield break;
                }

                var raw = table[at..(at + bytes)];
                at += bytes;
                // Method 0 is an inline extent that is not compressed; its bytes are the content
                // as they stand.
                inline = method == 0 ? raw : Decode(method, raw, ram, sectorSize, file.Name);
            }
            else
            {
                yield break;
            }

            // The last piece is cut to what is left of the file size, so table pieces that run
            // past SizeInBytes are never emitted.
            length = Math.Min(length, remaining);
            if (length <= 0)
            {
                yield break;
            }

            // Whole pieces inside the skip are consumed without producing output. Only the first
            // piece the skip ends in starts partway through.
            if (skip >= length)
            {
                skip -= length;
                remaining -= length;
                continue;
            }

            var begin = skip;
            skip = 0;
            for (var at2 = begin; at2 < length; at2 += chunkSize)
            {
                var take = (int)Math.Min(chunkSize, length - at2);
                byte[] data;
                if (physical >= 0)
                {
                    data = reader.Read(physical + at2, take);
                    // A short device read ends the file there. What was read is still given back,
                    // but nothing after it is.
                    if (data.Length < take)
                    {
                        if (data.Length > 0)
                        {
                            yield return data;
                        }

                        yield break;
                    }
                }
                else
                {
                    // Holes, and anything a piece did not decode to, come out as zeros.
                    data = new byte[take];
                    if (inline != null)
                    {
                        // from is the offset of this piece inside the decoded extent. Bytes at or
                        // past the decoded length stay zero.
                        var start = from + at2;
                        if (start < inline.Length)
                        {
                            inline.AsSpan((int)start, (int)Math.Min(take, inline.Length - start)).CopyTo(data);
                        }
                    }
                }

                yield return data;
            }

            remaining -= length;
            // Cleared so a hole that follows is not filled from the previous piece's decoded
            // bytes.
            inline = null;
        }
    }

    /// <summary>
    /// Reads a byte range of one recoverable file — one calculation path shared by the GUI preview and the disk
    /// verification report, so the two cannot drift apart on what "the first <c>count</c> bytes of this file" means.
    /// </summary>
    public static byte[] ReadRange(ISectorReader reader, RecoverableFile file, long offset, int count)
    {
        using var ms = new MemoryStream();
        const int chunk = 1024 * 1024;
        foreach (var piece in ReadFile(reader, file, chunk, offset))
        {
            // Only up to count bytes are kept. The last piece may be longer than is wanted.
            ms.Write(piece, 0, (int)Math.Min(piece.Length, count - ms.Length));
            if (ms.Length >= count)
            {
                break;
            }
        }

        return ms.ToArray();
    }

    private static string? NullTerminated(byte[] b, int at, int max)
    {
        var end = Array.IndexOf(b, (byte)0, at, max);
        var text = Encoding.UTF8.GetString(b, at, (end < 0 ? at + max : end) - at).Trim();
        return text.Length == 0 || text.Any(char.IsControl) ? null : text;
    }

    /// <summary>
    /// How many of a file's bytes lie in ranges the live file system now uses. The ranges are in start order, so a
    /// binary search finds where to begin.
    /// </summary>
    private static long Overlap(List<(ulong Start, ulong End)> used, ulong start, ulong length)
    {
        if (length == 0 || start > ulong.MaxValue - length)
        {
            return 0;
        }

        var end = start + length;

        // The first range that starts at or after the file's start.
        int lo = 0, hi = used.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (used[mid].Start < start)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        // Ranges that overlap can START before this one, so a start-ordered walk would add one of them twice unless it counts what an
        // earlier range already covered; a sweep in start order that remembers how far it has counted does that.
        ulong shared = 0, counted = start;
        // The sweep starts up to 64 ranges before the binary-search point, so a range that starts
        // before the file but reaches into it is still counted. A range that begins more than 64
        // places earlier and still covers the start is not looked at.
        for (var i = Math.Max(0, lo - 64); i < used.Count && used[i].Start < end; i++)
        {
            var from = Math.Max(used[i].Start, counted);
            var to = Math.Min(used[i].End, end);
            if (to > from)
            {
                shared += to - from;
                // Moving the counted mark to the end of each overlap means a later range covering
                // the same bytes adds only what lies past it. For example, live ranges 0–100 and
                // 50–150 against a file at 0–200 give 100 + 50 = 150, not 200.
                counted = to;
            }
        }

        // The clamp keeps the result within the file's own length whatever the ranges add up to.
        return (long)Math.Min(shared, length);
    }

    private static DateTime? Time(long seconds, uint nanos)
    {
        // Zero or negative seconds, or a value past the year 9999, give no date.
        if (seconds <= 0 || seconds > 253_402_300_000)
        {
            return null;
        }

        // The nanoseconds are capped below one second and turned into 100 ns ticks.
        return DateTime.UnixEpoch.AddSeconds(seconds).AddTicks(Math.Min(nanos, 999_999_999u) / 100).ToLocalTime();
    }

    /// <summary>Table-driven CRC-32C (Castagnoli), the checksum Btrfs uses for both its superblock and its nodes.</summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (var j = 0; j < 8; j++)
            {
                // 0x82F63B78 is the reversed Castagnoli polynomial, so this builds the byte table
                // for CRC-32C.
                c = (c & 1) != 0 ? 0x82F63B78 ^ (c >> 1) : c >> 1;
            }

            table[i] = c;
        }

        return table;
    }

    internal static uint Crc32C(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFF_FFFFu;
        foreach (var b in data)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return ~crc;
    }

    private static string Utf8(byte[] b, int at, int length) => Encoding.UTF8.GetString(b, at, length);

    private static ushort U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at, 2));
    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at, 4));
    private static ulong U64(byte[] b, int at) => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at, 8));
}
