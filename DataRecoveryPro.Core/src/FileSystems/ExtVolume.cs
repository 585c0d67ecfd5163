using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// ext2, ext3 and ext4, read from the superblock, the group descriptors, the inode tables and
/// the directories: live files come back with their names, paths and block maps (extent trees
/// or the older direct and indirect blocks). Deleted names are found in the slack of directory
/// records, where a removed entry survives until something reuses the space; the file comes back
/// when its inode still maps its blocks, as ext2 leaves them.
/// </summary>
public sealed class ExtVolume
{
    private const int SuperblockOffset = 1024;
    private const ushort Magic = 0xEF53;
    private const uint IncompatExtents = 0x40;
    private const uint Incompat64Bit = 0x80;
    private const uint IncompatFlexGroups = 0x200;
    private const uint IncompatEncrypt = 0x10000;
    private const uint CompatJournal = 0x4;
    private const uint RoCompatSparseSuper = 0x1;
    private const uint FlagExtents = 0x80000;
    private const uint FlagInlineData = 0x1000_0000;
    private const uint FlagEncrypted = 0x800;
    private const int RootInode = 2;
    private const int MaxDepth = 128;
    private const int MaxBlocksPerFile = 4_000_000;

    private readonly ISectorReader _reader;
    private long[] _inodeTables = [];
    private int _inodeSize;
    private int _inodesPerGroup;
    private long _blocksPerGroup;
    private long _firstDataBlock;
    private bool _sparse;
    private long _visited;

    private ExtVolume(ISectorReader reader) => _reader = reader;

    /// <summary>"ext2", "ext3" or "ext4", from the superblock's feature flags.</summary>
    public string Kind { get; private init; } = "ext2";
    public string? Label { get; private init; }
    public long BlockCount { get; private init; }
    public int BlockSize { get; private init; }
    public long InodeCount { get; private init; }

    /// <summary>Whether the volume has folders encrypted with fscrypt.</summary>
    public bool UsesFileEncryption { get; private init; }

    /// <summary>How far the walk has gone through the volume's inodes, 0 to 1.</summary>
    public double? Fraction => InodeCount > 0 ? Math.Min(1.0, (double)_visited / InodeCount) : null;

    /// <summary>The stage of the walk, for the progress line.</summary>
    public string Stage { get; private set; } = "Reading folders";

    /// <summary>Opens the volume from its primary superblock; null when there is none that adds up.</summary>
    public static ExtVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var sb = reader.Read(SuperblockOffset, 1024);
        // A backup superblock names its group at 0x5A; the primary's is group 0.
        if (sb.Length < 1024 || U16(sb, 56) != Magic || U16(sb, 0x5A) != 0) return null;

        int logBlock = (int)U32(sb, 24);
        if (logBlock > 6) return null;
        int blockSize = 1024 << logBlock;
        uint incompat = U32(sb, 96);
        long blocks = U32(sb, 4) | ((incompat & Incompat64Bit) != 0 ? (long)U32(sb, 0x150) << 32 : 0);
        uint blocksPerGroup = U32(sb, 32), inodesPerGroup = U32(sb, 40), firstDataBlock = U32(sb, 20);
        if (blocksPerGroup == 0 || inodesPerGroup == 0 || blocks == 0) return null;
        int inodeSize = U32(sb, 76) >= 1 ? U16(sb, 88) : 128;
        if (inodeSize < 128 || inodeSize > blockSize || (inodeSize & (inodeSize - 1)) != 0) return null;
        int descriptorSize = (incompat & Incompat64Bit) != 0 && U16(sb, 0xFE) >= 64 ? U16(sb, 0xFE) : 32;

        long groups = (blocks - firstDataBlock + blocksPerGroup - 1) / blocksPerGroup;
        if (groups <= 0 || groups > 1 << 24) return null;
        var table = reader.Read((firstDataBlock + 1L) * blockSize, (int)Math.Min(groups * descriptorSize, 64L * 1024 * 1024));
        if (table.Length < groups * descriptorSize) return null;
        var inodeTables = new long[groups];
        for (long g = 0; g < groups; g++)
        {
            int at = (int)(g * descriptorSize);
            inodeTables[g] = U32(table, at + 8) | (descriptorSize >= 64 ? (long)U32(table, at + 0x28) << 32 : 0);
        }

        uint compat = U32(sb, 92);
        return new ExtVolume(reader)
        {
            Kind = KindOf(incompat, compat),
            Label = Name(sb, 120, 16),
            BlockCount = blocks,
            BlockSize = blockSize,
            InodeCount = U32(sb, 0),
            UsesFileEncryption = (incompat & IncompatEncrypt) != 0,
            _inodeTables = inodeTables,
            _inodeSize = inodeSize,
            _inodesPerGroup = (int)inodesPerGroup,
            _blocksPerGroup = blocksPerGroup,
            _firstDataBlock = firstDataBlock,
            _sparse = (U32(sb, 100) & RoCompatSparseSuper) != 0,
        };
    }

    /// <summary>
    /// Names the volume from a backup superblock (groups 1, 3, 5, 7, 9, 25 and 27) when the
    /// start of the volume is gone; null when no backup is found.
    /// </summary>
    public static (string kind, string? label, long blockCount, int blockSize, long group, long inodeCount)? DescribeFromBackup(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        foreach (int blockSize in new[] { 4096, 1024, 2048 })
        {
            long perGroup = 8L * blockSize;
            int firstData = blockSize == 1024 ? 1 : 0;
            foreach (int group in new[] { 1, 3, 5, 7, 9, 25, 27 })
            {
                long offset = (group * perGroup + firstData) * blockSize;
                if (offset + 1024 > reader.Length) break;
                var sb = reader.Read(offset, 1024);
                if (sb.Length < 1024 || U16(sb, 56) != Magic || 1024 << (int)Math.Min(U32(sb, 24), 6) != blockSize
                    || U16(sb, 0x5A) != group)
                    continue;
                uint incompat = U32(sb, 96);
                long blocks = U32(sb, 4) | ((incompat & Incompat64Bit) != 0 ? (long)U32(sb, 0x150) << 32 : 0);
                return (KindOf(incompat, U32(sb, 92)), Name(sb, 120, 16), blocks, blockSize, group, U32(sb, 0));
            }
        }
        return null;
    }

    /// <summary>
    /// Looks for the backup superblocks where this one's group size puts them: in group 1 and the
    /// powers of 3, 5 and 7 under sparse_super, in every group without it; at most
    /// <paramref name="most"/> of them, and none past the end of the volume or of the reader.
    /// </summary>
    public (int Checked, int Found) CountBackups(int most)
    {
        int checkedCount = 0, found = 0;
        static bool PowerOf(long g, int b) { while (g % b == 0) g /= b; return g == 1; }
        for (long group = 1; checkedCount < most && group * _blocksPerGroup + _firstDataBlock < BlockCount; group++)
        {
            if (_sparse && !PowerOf(group, 3) && !PowerOf(group, 5) && !PowerOf(group, 7)) continue;
            long offset = (group * _blocksPerGroup + _firstDataBlock) * BlockSize;
            if (offset + 1024 > _reader.Length) break;
            var copy = _reader.Read(offset, 1024);
            checkedCount++;
            if (copy.Length == 1024 && U16(copy, 56) == Magic && U16(copy, 0x5A) == (ushort)group) found++;
        }
        return (checkedCount, found);
    }

    /// <summary>
    /// Reads the root folder and the folders under it where their inodes put them, up to
    /// <paramref name="most"/> inodes and blocks in all: an inode counts when it is a folder's, a
    /// block when its records run to the block's end, as a folder block's do.
    /// </summary>
    public (int Checked, int Found) CountFolderBlocks(int most)
    {
        int checkedCount = 0, found = 0;
        var pending = new Queue<uint>([RootInode]);
        var seen = new HashSet<uint> { RootInode };
        while (pending.Count > 0 && checkedCount < most)
        {
            var inode = ReadInode(pending.Dequeue());
            checkedCount++;
            if (inode is null || (U16(inode, 0) & 0xF000) != 0x4000) continue;
            found++;
            foreach (var run in Extents(inode, U32(inode, 4) | (long)U32(inode, 108) << 32).Where(r => !r.IsHole))
                for (long at = run.Offset; at < run.Offset + run.Length && checkedCount < most; at += BlockSize)
                {
                    var block = _reader.Read(at, BlockSize);
                    checkedCount++;
                    int end = 0;
                    while (block.Length == BlockSize && end + 8 <= BlockSize && U16(block, end + 4) is >= 8 and var length && length % 4 == 0)
                        end += length;
                    if (end != BlockSize) continue;
                    found++;
                    foreach (var (number, name, type, deleted) in Entries(block))
                        if (!deleted && type == 2 && name is not ("." or "..") && seen.Add(number)) pending.Enqueue(number);
                }
        }
        return (checkedCount, found);
    }

    private static string KindOf(uint incompat, uint compat) =>
        (incompat & (IncompatExtents | Incompat64Bit | IncompatFlexGroups)) != 0 ? "ext4"
        : (compat & CompatJournal) != 0 ? "ext3" : "ext2";

    /// <summary>
    /// Walks the directory tree from the root. Live files are listed when
    /// <paramref name="includeExisting"/> is set; deleted names found in directory slack are
    /// always listed when their inode still maps content.
    /// </summary>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]>? onProgress,
        CancellationToken cancellation, bool includeExisting)
    {
        Stage = "Reading folders";
        var seen = new HashSet<uint> { RootInode };
        var pending = new Stack<(uint Inode, string Path, int Depth)>();
        pending.Push((RootInode, "", 0));
        while (pending.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var (directory, path, depth) = pending.Pop();
            var inode = ReadInode(directory);
            if (inode is null) continue;
            var content = ReadContent(inode, out _);
            onProgress?.Invoke(InodeOffset(directory), inode);

            foreach (var (number, name, type, deleted) in Entries(content))
            {
                _visited++;
                if (name is "." or "..") continue;
                var child = ReadInode(number);
                if (child is null) continue;
                ushort mode = U16(child, 0);
                string childPath = path.Length == 0 ? name : path + "\\" + name;
                if ((mode & 0xF000) == 0x4000)
                {
                    if (!deleted && depth < MaxDepth && seen.Add(number)) pending.Push((number, childPath, depth + 1));
                    continue;
                }
                if ((mode & 0xF000) != 0x8000 && !(deleted && type == 1)) continue;
                if (!deleted && !includeExisting) continue;
                var file = FileOf(child, number, name, path, deleted, nextId);
                if (file is not null) yield return file;
            }
        }
        Stage = "Done";
    }

    /// <summary>
    /// The entries of a directory's blocks. Each record's length may run past its name: a later
    /// record removed from the folder is merged into the one before it, and its bytes stay in
    /// that slack until reused, so records found there are returned as deleted.
    /// </summary>
    private IEnumerable<(uint Inode, string Name, int Type, bool Deleted)> Entries(byte[] content)
    {
        for (int block = 0; block + BlockSize <= content.Length; block += BlockSize)
        {
            int at = block, end = block + BlockSize;
            while (at + 8 <= end)
            {
                uint inode = U32(content, at);
                int length = U16(content, at + 4), nameLength = content[at + 6];
                if (length < 8 || at + length > end) break;
                if (inode != 0 && nameLength > 0 && at + 8 + nameLength <= end)
                    yield return (inode, Encoding.UTF8.GetString(content, at + 8, nameLength), content[at + 7], false);

                // The slack after this record's name, rounded up to 4 bytes, may hold removed records.
                int used = (8 + nameLength + 3) & ~3;
                for (int slack = at + used; slack + 8 <= at + length;)
                {
                    uint old = U32(content, slack);
                    int oldName = content[slack + 6];
                    int oldLength = U16(content, slack + 4);
                    if (old == 0 || old > InodeCount || oldName == 0 || slack + 8 + oldName > at + length
                        || oldLength < 8 + oldName) break;
                    var name = Encoding.UTF8.GetString(content, slack + 8, oldName);
                    if (name.All(c => !char.IsControl(c)) && !name.Contains('/'))
                        yield return (old, name, content[slack + 7], true);
                    slack += (8 + oldName + 3) & ~3;
                }
                at += length;
            }
        }
    }

    private RecoverableFile? FileOf(byte[] inode, uint number, string name, string path, bool deleted, Func<int> nextId)
    {
        long size = U32(inode, 4) | (long)U32(inode, 108) << 32;
        uint flags = U32(inode, 32);
        uint mtime = U32(inode, 16), dtime = U32(inode, 20);
        DateTime? modified = mtime > 0 ? DateTime.UnixEpoch.AddSeconds(mtime) : null;
        // A deleted name whose inode has since been given to a live file points at that file, not at the lost one.
        if (deleted && dtime == 0 && U16(inode, 26) > 0) return null;

        var reasons = new List<string>();
        byte[]? resident = null;
        List<DataExtent> extents = [];
        if ((flags & FlagInlineData) != 0)
        {
            resident = inode.AsSpan(40, (int)Math.Min(60, size)).ToArray();
        }
        else
        {
            extents = Extents(inode, size);
        }

        long covered = extents.Sum(e => e.Length) + (resident?.Length ?? 0);
        if (deleted && covered == 0 && size > 0) return null;
        RecoveryConfidence confidence;
        if (!deleted)
        {
            confidence = RecoveryConfidence.Excellent;
            reasons.Add($"A live file, listed in its {Kind} folder; its inode maps every block of it.");
        }
        else
        {
            confidence = covered >= size ? RecoveryConfidence.Good : RecoveryConfidence.Partial;
            reasons.Add($"A deleted name, found in the slack of its {Kind} folder; its inode {number:N0} still maps {covered:N0} of its {size:N0} bytes, which may since have been reused.");
        }
        if ((flags & FlagEncrypted) != 0)
        {
            confidence = RecoveryConfidence.Partial;
            reasons.Add("The file is encrypted with fscrypt; its content comes back as ciphertext.");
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
            Modified = modified,
            Exists = !deleted,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons,
        };
    }

    /// <summary>The inode's content as byte runs, holes included, cut at its size.</summary>
    private List<DataExtent> Extents(byte[] inode, long size)
    {
        var blocks = new List<(long Logical, long Physical, long Count)>();
        if ((U32(inode, 32) & FlagExtents) != 0) ExtentTree(inode.AsSpan(40, 60).ToArray(), 0, blocks, 0);
        else BlockMap(inode, blocks);

        var runs = new List<DataExtent>();
        long position = 0;
        foreach (var (logical, physical, count) in blocks.OrderBy(b => b.Logical))
        {
            long at = logical * BlockSize;
            if (at >= size) break;
            if (at > position) Add(runs, DataExtent.Hole(at - position));
            long length = Math.Min(count * BlockSize, size - at);
            if (physical <= 0 || (physical + count) * BlockSize > _reader.Length) Add(runs, DataExtent.Hole(length));
            else Add(runs, new DataExtent(physical * BlockSize, length));
            position = at + length;
        }
        if (position < size && runs.Count > 0) Add(runs, DataExtent.Hole(size - position));
        return runs;
    }

    private static void Add(List<DataExtent> runs, DataExtent run)
    {
        if (runs.Count > 0)
        {
            var last = runs[^1];
            if (last.IsHole && run.IsHole) { runs[^1] = DataExtent.Hole(last.Length + run.Length); return; }
            if (!last.IsHole && !run.IsHole && last.Offset + last.Length == run.Offset)
            {
                runs[^1] = new DataExtent(last.Offset, last.Length + run.Length);
                return;
            }
        }
        runs.Add(run);
    }

    private void ExtentTree(byte[] node, int depth, List<(long, long, long)> into, int level)
    {
        if (node.Length < 12 || U16(node, 0) != 0xF30A || level > 8) return;
        int entries = U16(node, 2), treeDepth = U16(node, 6);
        for (int i = 0; i < entries && 12 + (i + 1) * 12 <= node.Length; i++)
        {
            int at = 12 + i * 12;
            if (treeDepth == 0)
            {
                long logical = U32(node, at);
                int length = U16(node, at + 4);
                // Lengths above 32768 mark an extent allocated but not yet written: it reads as zeros.
                bool unwritten = length > 32768;
                if (unwritten) length -= 32768;
                long physical = (long)U16(node, at + 6) << 32 | U32(node, at + 8);
                into.Add((logical, unwritten ? 0 : physical, length));
            }
            else
            {
                long child = (long)U16(node, at + 8) << 32 | U32(node, at + 4);
                if (child <= 0 || (child + 1) * BlockSize > _reader.Length) continue;
                ExtentTree(_reader.Read(child * BlockSize, BlockSize), depth + 1, into, level + 1);
            }
        }
    }

    private void BlockMap(byte[] inode, List<(long, long, long)> into)
    {
        long logical = 0;
        for (int i = 0; i < 12; i++, logical++)
        {
            uint block = U32(inode, 40 + 4 * i);
            if (block != 0) into.Add((logical, block, 1));
        }
        long perBlock = BlockSize / 4;
        for (int level = 1; level <= 3; level++)
        {
            uint root = U32(inode, 40 + 4 * (11 + level));
            long span = (long)Math.Pow(perBlock, level);
            if (root != 0) Indirect(root, level, logical, into);
            logical += span;
            if (into.Count > MaxBlocksPerFile) return;
        }
    }

    private void Indirect(uint block, int level, long logical, List<(long, long, long)> into)
    {
        if ((block + 1L) * BlockSize > _reader.Length || into.Count > MaxBlocksPerFile) return;
        var pointers = _reader.Read(block * BlockSize, BlockSize);
        long perBlock = BlockSize / 4, span = (long)Math.Pow(perBlock, level - 1);
        for (int i = 0; i + 4 <= pointers.Length; i += 4)
        {
            uint next = U32(pointers, i);
            if (next == 0) continue;
            long at = logical + i / 4 * span;
            if (level == 1) into.Add((at, next, 1));
            else Indirect(next, level - 1, at, into);
        }
    }

    /// <summary>A directory's whole content, read through its block map.</summary>
    private byte[] ReadContent(byte[] inode, out long size)
    {
        size = U32(inode, 4) | (long)U32(inode, 108) << 32;
        if ((U32(inode, 32) & FlagInlineData) != 0) return [];
        size = Math.Min(size, 64L * 1024 * 1024);
        var content = new byte[size / BlockSize * BlockSize];
        long at = 0;
        foreach (var run in Extents(inode, content.Length))
        {
            if (!run.IsHole) _reader.Read(run.Offset, (int)run.Length).CopyTo(content, at);
            at += run.Length;
        }
        return content;
    }

    private long InodeOffset(uint number)
    {
        long index = number - 1;
        long group = index / _inodesPerGroup;
        if (number == 0 || group >= _inodeTables.Length) return -1;
        return _inodeTables[group] * BlockSize + index % _inodesPerGroup * _inodeSize;
    }

    private byte[]? ReadInode(uint number)
    {
        long offset = InodeOffset(number);
        if (offset < 0 || offset + _inodeSize > _reader.Length) return null;
        var inode = _reader.Read(offset, Math.Min(_inodeSize, 256));
        return inode.Length >= 128 ? inode : null;
    }

    private static string? Name(byte[] b, int at, int length)
    {
        int end = Array.IndexOf(b, (byte)0, at, length);
        var name = Encoding.UTF8.GetString(b, at, (end < 0 ? at + length : end) - at).Trim();
        return name.Length > 0 ? name : null;
    }

    private static ushort U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));
    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
}
