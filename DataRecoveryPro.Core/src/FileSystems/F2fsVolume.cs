/*
 * Reads the live directory tree of an F2FS volume from raw 4096-byte blocks. TryOpen checks a
 * superblock copy, and ReadCheckpoint then picks the newer consistent checkpoint and fills the NAT
 * bitmap and NAT journal that NodeAddress uses; the instance is not returned until that succeeds.
 * Enumerate walks directories depth-first from the root inode, reading entries through Dentries
 * and Slots. FileOf turns each regular file's inode into extents through DataAddresses and
 * FromNode. Every node lookup goes through Node, which resolves a node id to a block through the
 * journal or the NAT and keeps the block only when its footer repeats the id.
 */
using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// F2FS, the Flash-Friendly File System of Android phones: read from the superblock, the newer
/// of its two checkpoints, the node address table (with the checkpoint's NAT journal, which holds
/// the newest entries) and the directory entries from the root. Files are listed with their names,
/// paths and data block addresses.
/// </summary>
public sealed class F2fsVolume
{
    private const uint Magic = 0xF2F5_2010;
    private const int Block = 4096;
    /// <summary>
    /// 455 nine-byte NAT entries fit in a block (4096 / 9, rounded down), and the one leftover byte
    /// is unused; NodeAddress divides node ids by this.
    /// </summary>
    private const int NatEntriesPerBlock = Block / 9;
    /// <summary>
    /// 1018 four-byte slots fill a direct or indirect node block, and 923 address slots fit in an
    /// inode that has neither an extra attribute area nor inline xattrs.
    /// </summary>
    private const int AddressesPerNode = 1018;
    private const int AddressesPerInode = 923;
    private const int DentriesPerBlock = 214;
    private const uint FeatureEncrypt = 0x1;
    /// <summary>
    /// Bits of the inode's inline flags byte at offset 3.
    /// </summary>
    private const byte InlineXattr = 0x01, InlineData = 0x02, InlineDentry = 0x04, ExtraAttribute = 0x20;
    private const uint CompactSummary = 0x4;
    /// <summary>
    /// At this depth below the root, subdirectories are still named but are not entered.
    /// </summary>
    private const int MaxDepth = 64;

    private readonly ISectorReader _reader;
    /// <summary>
    /// Maps node id to block address from the checkpoint's NAT journal; NodeAddress looks here
    /// before the NAT blocks because these entries are newer.
    /// </summary>
    private readonly Dictionary<uint, uint> _journal = new();
    private long _natStart;
    private int _blocksPerSegment;
    /// <summary>
    /// Holds one bit per NAT block, most significant bit first, choosing which of its two copies is
    /// current; it stays empty until ReadCheckpoint fills it.
    /// </summary>
    private byte[] _natBitmap = [];
    private uint _root;

    private F2fsVolume(ISectorReader reader) => _reader = reader;

    public string Kind => "F2FS";
    public string? Label { get; private init; }
    public long BlockCount { get; private init; }
    public long DeclaredLength => BlockCount * Block;
    public ulong CheckpointVersion { get; private set; }
    public bool UsesFileEncryption { get; private init; }

    /// <summary>Node slots a format overwrote; F2FS keeps no record of them, so none are counted.</summary>
    public int Overwritten => 0;

    /// <summary>Opens the volume; null when neither superblock copy or neither checkpoint is readable.</summary>
    public static F2fsVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        foreach (long at in new long[] { 1024, Block + 1024 })
        {
            var sb = reader.Read(at, 3072);
            // A copy is rejected when the read is short, the magic differs or the block-size log
            // at offset 16 is not 12, because every offset in this class assumes 4096-byte blocks.
            if (sb.Length < 2200 || U32(sb, 0) != Magic || U32(sb, 16) != 12) continue;
            var volume = new F2fsVolume(reader)
            {
                BlockCount = (long)BinaryPrimitives.ReadUInt64LittleEndian(sb.AsSpan(36)),
                Label = Utf16(sb.AsSpan(124, 1024)),
                UsesFileEncryption = (U32(sb, 2180) & FeatureEncrypt) != 0,
                _blocksPerSegment = 1 << (int)U32(sb, 20),
                _natStart = U32(sb, 84),
                _root = U32(sb, 96),
            };
            // The segment size comes from a shift by a raw field, so a result outside 1 to 4096
            // blocks rejects this copy and the backup copy is tried.
            if (volume._blocksPerSegment is < 1 or > 4096) continue;
            // Offset 76 holds the checkpoint area's first block; if no pack there is consistent,
            // the loop moves on to the second superblock copy.
            if (volume.ReadCheckpoint(U32(sb, 76))) return volume;
        }
        return null;
    }

    /// <summary>Takes the newer of the two checkpoint packs whose head and tail versions agree.</summary>
    private bool ReadCheckpoint(long start)
    {
        byte[]? best = null;
        long bestAt = 0;
        // The two checkpoint packs sit at the starts of two consecutive segments.
        foreach (long pack in new[] { start, start + _blocksPerSegment })
        {
            var cp = BlockAt(pack);
            ulong version = BinaryPrimitives.ReadUInt64LittleEndian(cp);
            uint total = U32(cp, 136);
            // The block count at offset 136 locates the pack's tail block; a count outside 2 to
            // 1024 discards the pack.
            if (total is < 2 or > 1024) continue;
            var tail = BlockAt(pack + total - 1);
            if (BinaryPrimitives.ReadUInt64LittleEndian(tail) != version) continue;
            // On a tie the first pack is kept. For example, versions 41 and 42, each with a
            // matching tail, select the second pack.
            if (best is null || version > BinaryPrimitives.ReadUInt64LittleEndian(best)) { best = cp; bestAt = pack; }
        }
        if (best is null) return false;

        CheckpointVersion = BinaryPrimitives.ReadUInt64LittleEndian(best);
        int sitBitmap = (int)U32(best, 156), natBitmap = (int)U32(best, 160);
        // The SIT and NAT bitmaps follow the 192-byte header in the same block, so sizes that
        // would run past the block reject the checkpoint.
        if (192 + sitBitmap + natBitmap > Block) return false;
        _natBitmap = best.AsSpan(192 + sitBitmap, natBitmap).ToArray();

        // The NAT journal: at the start of the compacted summary, or in the hot data summary's journal area.
        uint flags = U32(best, 132);
        // Offset 140 gives the first summary block relative to the pack, and offset 132 holds the
        // checkpoint flags.
        var summary = BlockAt(bestAt + U32(best, 140));
        int journal = (flags & CompactSummary) != 0 ? 0 : 3584;
        int count = U16(summary, journal);
        // Each journal entry takes 13 bytes: a four-byte node id, then a nine-byte NAT entry whose
        // last four bytes are the block address. At most 38 entries are read whatever the count
        // says, and a later duplicate id overwrites an earlier one.
        for (int i = 0; i < count && i < 38; i++)
        {
            int at = journal + 2 + i * 13;
            _journal[U32(summary, at)] = U32(summary, at + 4 + 5);
        }
        return true;
    }

    /// <summary>Walks the directories from the root and lists their files. F2FS keeps no deleted entries to list.</summary>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]>? onProgress,
        CancellationToken cancellation, bool includeExisting)
    {
        // Only live files can be reported, so nothing is yielded when existing files are excluded.
        if (!includeExisting) yield break;
        // Only directory ids are tracked, so a directory reached twice, such as through a link
        // back to the root, is walked once, while a hard-linked file is listed under each of its
        // names.
        var seen = new HashSet<uint> { _root };
        var pending = new Stack<(uint Ino, string Path, int Depth)>();
        pending.Push((_root, "", 0));
        while (pending.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var (ino, path, depth) = pending.Pop();
            var inode = Node(ino);
            if (inode is null) continue;
            // Progress gets the byte offset of the directory's inode and the inode's raw block.
            onProgress?.Invoke(NodeAddress(ino) * Block, inode);
            foreach (var (child, name, type) in Dentries(inode))
            {
                // Names are joined with backslashes and a root entry has no prefix, so DCIM and
                // then Camera give DCIM\Camera.
                string childPath = path.Length == 0 ? name : path + "\\" + name;
                if (type == 2)
                {
                    if (depth < MaxDepth && seen.Add(child)) pending.Push((child, childPath, depth + 1));
                    continue;
                }
                // Types other than regular file (1) and directory (2) are skipped. FileOf is given
                // the parent's path, not the file's own.
                if (type != 1) continue;
                var file = FileOf(child, name, path, nextId);
                if (file is not null) yield return file;
            }
        }
    }

    private RecoverableFile? FileOf(uint ino, string name, string path, Func<int> nextId)
    {
        var inode = Node(ino);
        if (inode is null) return null;
        long size = (long)BinaryPrimitives.ReadUInt64LittleEndian(inode.AsSpan(16));
        long mtime = (long)BinaryPrimitives.ReadUInt64LittleEndian(inode.AsSpan(48));
        byte[]? resident = null;
        var extents = new List<DataExtent>();
        if ((inode[3] & InlineData) != 0)
        {
            // Inline data begins one four-byte slot into the address area.
            int start = AddressStart(inode) + 4;
            // Inline content must end at offset 4052, where the five node ids begin, so the length
            // is the smaller of the file size and that room, clamped at zero.
            resident = inode.AsSpan(start, (int)Math.Min(size, Math.Max(0, 4052 - start))).ToArray();
        }
        else
        {
            long position = 0;
            // The block count rounds the size up: a 10000-byte file needs 3 blocks, read as 4096,
            // 4096 and 1808 bytes.
            foreach (uint address in DataAddresses(inode, (size + Block - 1) / Block))
            {
                long take = Math.Min(Block, size - position);
                if (take <= 0) break;
                // Addresses 0 and 0xFFFFFFFF, and any address past the image, become holes, so the
                // extents still add up to the file size.
                var run = address is 0 or 0xFFFF_FFFF || (address + 1L) * Block > _reader.Length
                    ? DataExtent.Hole(take) : new DataExtent((long)address * Block, take);
                // Adjacent holes always merge, and data runs merge only when contiguous on disk:
                // addresses 100, 101, 0 for that 10000-byte file give one 8192-byte run at byte
                // 409600 and a 1808-byte hole.
                if (extents.Count > 0 && extents[^1].IsHole == run.IsHole &&
                    (run.IsHole || extents[^1].Offset + extents[^1].Length == run.Offset))
                    extents[^1] = run.IsHole ? DataExtent.Hole(extents[^1].Length + take) : new DataExtent(extents[^1].Offset, extents[^1].Length + take);
                else extents.Add(run);
                position += take;
            }
        }
        return new RecoverableFile
        {
            Id = nextId(),
            Name = name,
            OriginalPath = @"\" + path,
            SizeInBytes = size,
            DataOffset = extents.FirstOrDefault(e => !e.IsHole).Offset,
            Extents = extents,
            ResidentData = resident,
            Modified = mtime > 0 ? DateTime.UnixEpoch.AddSeconds(mtime) : null,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = RecoveryConfidence.Excellent,
            ConfidenceReasons = ["A live file, listed in its F2FS folder; its node maps every block of it."],
        };
    }

    /// <summary>The directory's entries: inline in the inode, or in its dentry blocks.</summary>
    private IEnumerable<(uint Ino, string Name, int Type)> Dentries(byte[] inode)
    {
        if ((inode[3] & InlineDentry) != 0)
        {
            // Inline dentries, like inline data, start one address slot into the address area.
            int start = AddressStart(inode) + 4;
            int xattr = (inode[3] & InlineXattr) != 0 ? 50 : 0;
            // The usable bytes are the inode's address slots, less the extra attribute area, less
            // 50 slots when inline xattrs are present, less one reserved slot.
            int data = 4 * (AddressesPerInode - (AddressStart(inode) - 360) / 4 - xattr - 1);
            // Each slot costs 11 dentry bytes, 8 name bytes and one bitmap bit. With no extra
            // attributes and no inline xattrs, 3688 bytes give 192 slots, a 24-byte bitmap and 16
            // reserved bytes before the dentries.
            int slots = data * 8 / ((11 + 8) * 8 + 1);
            int bitmap = (slots + 7) / 8;
            int reserved = data - ((11 + 8) * slots + bitmap);
            foreach (var d in Slots(inode, start, slots, bitmap, start + bitmap + reserved)) yield return d;
            yield break;
        }
        long size = (long)BinaryPrimitives.ReadUInt64LittleEndian(inode.AsSpan(16));
        // A directory is read for at most 65536 blocks, and unallocated blocks are skipped.
        foreach (uint address in DataAddresses(inode, Math.Min((size + Block - 1) / Block, 65536)))
        {
            if (address is 0 or 0xFFFF_FFFF) continue;
            var block = BlockAt(address);
            // A dentry block holds a 27-byte bitmap, 3 reserved bytes, 214 eleven-byte dentries
            // and 214 eight-byte name slots, which fill exactly 4096 bytes.
            foreach (var d in Slots(block, 0, DentriesPerBlock, 27, 27 + 3)) yield return d;
        }
    }

    private static IEnumerable<(uint, string, int)> Slots(byte[] b, int bitmapAt, int slots, int bitmapBytes, int dentryAt)
    {
        // Names sit in eight-byte slots after all the dentries, with slot i's name at namesAt + i
        // * 8.
        int namesAt = dentryAt + slots * 11;
        for (int i = 0; i < slots; i++)
        {
            // Bitmap bits are read least significant first within each byte.
            if ((b[bitmapAt + i / 8] & (1 << (i % 8))) == 0) continue;
            int at = dentryAt + i * 11;
            // Each dentry is a four-byte hash, a four-byte inode number, a two-byte name length
            // and a type byte.
            uint ino = U32(b, at + 4);
            int length = U16(b, at + 8);
            int type = b[at + 10];
            // Empty inode numbers, zero-length names and names that would run past the buffer are
            // dropped.
            if (ino == 0 || length == 0 || namesAt + i * 8 + length > b.Length) continue;
            // Names are decoded as UTF-8. A 20-byte name takes three slots, so the loop skips the
            // next two.
            string name = Encoding.UTF8.GetString(b, namesAt + i * 8, length);
            // A long name spans several slots, which are skipped.
            i += (length + 7) / 8 - 1;
            if (name is "." or "..") continue;
            yield return (ino, name, type);
        }
    }

    /// <summary>The data block addresses of a file, through its direct, indirect and double indirect nodes.</summary>
    private IEnumerable<uint> DataAddresses(byte[] inode, long blocks)
    {
        int start = AddressStart(inode);
        // The inode's own address slots are 923, less one slot per four bytes of extra attribute
        // area, less 50 when inline xattrs are present.
        int inInode = AddressesPerInode - (start - 360) / 4 - ((inode[3] & InlineXattr) != 0 ? 50 : 0);
        long produced = 0;
        for (int i = 0; i < inInode && produced < blocks; i++, produced++) yield return U32(inode, start + 4 * i);

        // The five node ids at offset 4052 continue after the inode's own slots, and the total
        // produced never exceeds blocks.
        for (int n = 0; n < 5 && produced < blocks; n++)
        {
            uint nid = U32(inode, 4052 + 4 * n);
            // The first two ids name direct nodes, the next two indirect nodes and the last a
            // double indirect node.
            int level = n < 2 ? 0 : n < 4 ? 1 : 2;
            foreach (uint address in FromNode(nid, level))
            {
                if (produced++ >= blocks) yield break;
                yield return address;
            }
            // A direct node covers 1018 blocks, an indirect one 1018 squared and the double
            // indirect one 1018 cubed.
            long span = level == 0 ? AddressesPerNode : level == 1 ? (long)AddressesPerNode * AddressesPerNode : (long)AddressesPerNode * AddressesPerNode * AddressesPerNode;
            // A missing node stands for a run of holes.
            if (nid == 0) produced = Math.Min(blocks, produced + span);
        }
    }

    private IEnumerable<uint> FromNode(uint nid, int level)
    {
        if (nid == 0 || Node(nid) is not { } node) yield break;
        // A direct node yields its 1018 slots as addresses. An indirect node holds node ids and
        // recurses one level down, and a zero or unreadable id yields nothing.
        for (int i = 0; i < AddressesPerNode; i++)
        {
            uint value = U32(node, 4 * i);
            if (level == 0) yield return value;
            else foreach (uint address in FromNode(value, level - 1)) yield return address;
        }
    }

    /// <summary>
    /// Addresses start at inode offset 360. When the extra attribute flag is set, the two-byte size
    /// stored at 360 shifts them by that many bytes.
    /// </summary>
    private int AddressStart(byte[] inode) => 360 + ((inode[3] & ExtraAttribute) != 0 ? U16(inode, 360) : 0);

    private byte[]? Node(uint nid)
    {
        long address = NodeAddress(nid);
        // Address zero, or a block past the end of the image, means the node cannot be read.
        if (address <= 0 || (address + 1) * Block > _reader.Length) return null;
        var node = BlockAt(address);
        // The footer names the node it belongs to.
        return U32(node, 4072) == nid ? node : null;
    }

    /// <summary>Where a node lives: the NAT journal first, then the current copy of its NAT block.</summary>
    private long NodeAddress(uint nid)
    {
        if (_journal.TryGetValue(nid, out uint journaled)) return journaled;
        long block = nid / NatEntriesPerBlock;
        long segmentPair = block / _blocksPerSegment;
        // NAT blocks come in pairs of segments, each block stored twice one segment apart, and the
        // bitmap bit picks the copy. With 512 blocks per segment, node 1000 is in NAT block 2
        // (1000 / 455): it is read from natStart + 2, or from natStart + 514 when bit 0x20 of the
        // first bitmap byte is set. Its entry starts at byte 810 and its address at byte 815.
        long at = _natStart + segmentPair * 2 * _blocksPerSegment + block % _blocksPerSegment;
        if (block / 8 < _natBitmap.Length && (_natBitmap[block / 8] & (0x80 >> (int)(block % 8))) != 0) at += _blocksPerSegment;
        var nat = BlockAt(at);
        int entry = (int)(nid % NatEntriesPerBlock) * 9;
        return U32(nat, entry + 5);
    }

    private byte[] BlockAt(long block)
    {
        var b = _reader.Read(block * Block, Block);
        // Short reads are padded with zeros to a full block, so reads at fixed offsets stay inside
        // the buffer.
        return b.Length == Block ? b : [.. b, .. new byte[Block - b.Length]];
    }

    private static string? Utf16(ReadOnlySpan<byte> field)
    {
        var text = Encoding.Unicode.GetString(field);
        // The label is cut at the first NUL and trimmed, and a blank label becomes null.
        int zero = text.IndexOf('\0');
        var name = (zero >= 0 ? text[..zero] : text).Trim();
        return name.Length > 0 ? name : null;
    }

    private static ushort U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));
    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
}
