using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.FileSystems;

using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

/// <summary>A UFS volume — <em>UNIX File System</em>, which is how BSD names FFS/UFS1 and FFS/UFS2 — found by reading it.</summary>
/// <remarks>
/// FreeBSD has no MFT: the inode table is whereabouts enough. The superblock (at 64 KiB on UFS2, or 8 KiB on UFS1) names the <em>fragment size</em>, and
/// the <strong>cylinder groups</strong> each carry an array of <em>inodes</em> and the <em>bitmaps</em> of their free inodes and free fragments.
///
/// Where it differs from ext4 is the way an inode reaches its content: twelve <em>direct</em> pointers in the inode, then <em>single</em>,
/// <em>double</em> and <em>triple indirect</em> blocks — no extents. An address is in <em>fragments</em>, and a <em>block</em> is several
/// fragments, so the tail of a file is written in fragments rather than wasting a block.
///
/// Deleting a file clears its inode and hands its blocks back, so what is left is mostly the <em>directories</em>: a directory's data block still
/// holds the records of what it contained, and the name, inode number and kind of a removed entry survive in the slack of its 512-byte record
/// chunk. Two facts about UFS make that useful:
/// <list type="bullet">
///   <item>an <em>unallocated inode is marked by its <c>di_mode</c> being zero</em>, so a removed name's inode is recognisable as free;</item>
///   <item>an <em>inode is reused by the next file created in its place</em>, so a free inode whose content is intact is a file that was deleted and nothing has since written over.</item>
/// </list>
/// Which gives, in confidence order: a file is found by walking its <em>directory tree</em> from the root (<see cref="Enumerate"/>) — its real name,
/// its size, its timestamps; and a <em>deleted name</em> whose inode has been freed but whose blocks have not been reused is read back whole, named
/// from the directory that held it. Content with no record at all is still there — the inode is cleared, the <em>blocks are not</em> — and is what a Deep Scan is for.
///
/// On a traversal rather than an assumption: inode numbers, block pointers and cylinder groups are taken from the image, not computed; directory
/// records are parsed by their own lengths and stop at the chunk end; the walk is bounded in depth and in the entries and bytes it reads.
/// </remarks>
public sealed class UfsVolume
{
    /// <summary>UFS1's magic in its superblock.</summary>
    private const int Ufs1Magic = 0x11954;

    /// <summary>UFS2's magic in its superblock.</summary>
    private const int Ufs2Magic = 0x19540119;

    /// <summary>Where the magic sits in either superblock, relative to its start.</summary>
    private const int MagicOffset = 0x55c;

    /// <summary>The superblock is 1,376 bytes; that far is enough for what is read from it.</summary>
    private const int SuperblockLength = 1376;

    /// <summary>A cylinder group's magic (<c>0x090255</c>), checked before its bitmaps are trusted.</summary>
    private const int CgMagic = 0x090255;

    /// <summary>The directory block: file names are kept in fixed 512-byte chunks, so a removed entry is overwritten one chunk at a time.</summary>
    private const int DirectoryBlock = 512;

    /// <summary>The root directory's inode number; the walk's starting point.</summary>
    private const uint RootInode = 2;

    /// <summary>The file-type bits of <c>di_mode</c>: regular, directory, link and so on.</summary>
    private const ushort TypeMask = 0xf000;

    /// <summary>The directory type.</summary>
    private const ushort TypeDirectory = 0x4000;

    /// <summary>The regular-file type.</summary>
    private const ushort TypeRegular = 0x8000;

    /// <summary>The inode flag that marks a file system snapshot.</summary>
    private const uint SnapshotFlag = 0x200000;

    /// <summary>A directory entry's type byte for a directory.</summary>
    private const byte DtDirectory = 4;

    /// <summary>A directory entry's type byte for a regular file.</summary>
    private const byte DtRegular = 8;

    /// <summary>Deep bound on the directory walk, so a crafted image cannot recurse without limit.</summary>
    private const int MaxDepth = 256;

    /// <summary>Most entries read, in total: another bound on CPU and memory against crafted images.</summary>
    private const long MaxEntries = 10_000_000;

    /// <summary>Most directory-block bytes read per directory. Entries are tiny but counted: a million-file directory is roughly an MB.</summary>
    private const long MaxDirectoryBytes = 64L << 20;

    /// <summary>Where the superblock is looked for: 64 KiB (UFS2), 8 KiB (UFS1), then 256 KiB.</summary>
    internal static readonly long[] SuperblockLocations = [65_536, 8_192, 262_144];

    private readonly ISectorReader _reader;
    private readonly Dictionary<long, byte[]?> _groups = new();

    private UfsVolume(ISectorReader reader) => _reader = reader;

    /// <summary>True for FFS/UFS2 — 64-bit inodes and block pointers; false for the original FFS/UFS1.</summary>
    public bool IsUfs2 { get; private init; }

    /// <summary>The file system's name, "UFS2" or "UFS1".</summary>
    public string Kind => IsUfs2 ? "UFS2" : "UFS1";

    /// <summary>The volume label (<c>fs_volname</c>) of a UFS2 volume, when it was written and reads as text.</summary>
    public string? Label { get; private init; }

    /// <summary>A file system block in bytes. Files are written in whole blocks except for their tails, which are in fragments.</summary>
    public int BlockSize { get; private init; }

    /// <summary>A fragment in bytes: the unit an address is in, and what the disk deals in.</summary>
    public int FragmentSize { get; private init; }

    /// <summary>Total fragments in the file system.</summary>
    public long Fragments { get; private init; }

    /// <summary>The size the superblock declares, in bytes.</summary>
    public long DeclaredLength => Fragments * FragmentSize;

    /// <summary>The number of cylinder groups.</summary>
    public long CylinderGroups { get; private init; }

    /// <summary>Where the superblock that was used was found.</summary>
    public long SuperblockOffset { get; private init; }

    /// <summary>The deleted files counted in the last <see cref="Enumerate"/>: their inodes were free and their bitmaps said their blocks had all been reused, so there was nothing left to carve out.</summary>
    public int Overwritten { get; private set; }

    private int FragsPerBlock => BlockSize / FragmentSize;
    private int InodeSize => IsUfs2 ? 256 : 128;
    private int PointerSize => IsUfs2 ? 8 : 4;
    private int PointersPerBlock => BlockSize / PointerSize;
    private long InodeCount => CylinderGroups * InodesPerGroup;

    private long InodesPerGroup { get; init; }
    private long FragsPerGroup { get; init; }
    private long CgBlockNo { get; init; }
    private long InodeBlockNo { get; init; }

    /// <summary>The cylinder group structure's size on the disk, as opposed to the few hundred bytes of it that carry anything.</summary>
    private int CgSize { get; init; }

    // UFS1 staggers each cylinder group's metadata (cgbase); UFS2 does not.
    private long OldCgOffset { get; init; }
    private long OldCgMask { get; init; }

    /// <summary>True for FFS in "new directory format", whose records carry a type byte and a one-byte name length rather than a 16-bit name length.</summary>
    private bool NewDirectoryFormat { get; init; }

    /// <summary>True when the superblock magic reads in big-endian byte order at a known superblock offset.</summary>
    public static bool IsBigEndian(ISectorReader reader)
    {
        foreach (var at in SuperblockLocations)
        {
            var field = reader.Read(at + MagicOffset, 4);
            // Reports big-endian only when the magic matches as big-endian; a little-endian volume
            // returns false.
            if (field.Length == 4 && System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(field) is Ufs1Magic or Ufs2Magic)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when the reader holds UFS's magic, in either byte order, at a known superblock offset.</summary>
    /// <remarks>
    /// Cheaper than <see cref="TryOpen"/>: it reads only the magic, never a group or an inode.
    /// </remarks>
    public static bool HasMagic(ISectorReader reader)
    {
        foreach (var at in SuperblockLocations)
        {
            var field = reader.Read(at + MagicOffset, 4);
            if (field.Length == 4 && (BinaryPrimitives.ReadInt32LittleEndian(field) is Ufs1Magic or Ufs2Magic || BinaryPrimitives.ReadInt32BigEndian(field) is Ufs1Magic or Ufs2Magic))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Reads the superblock and the root directory's inode.</summary>
    public static UfsVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        foreach (var at in SuperblockLocations)
        {
            var superblock = reader.Read(at, SuperblockLength);
            if (superblock.Length < SuperblockLength)
            {
                continue;
            }

            var magic = I32(superblock, MagicOffset);
            if (magic is not (Ufs1Magic or Ufs2Magic))
            {
                continue;
            }

            var volume = FromSuperblock(reader, superblock, at, magic == Ufs2Magic);
            // A superblock is accepted only if its root inode reads as a directory. This rejects
            // stray magic at the next location too.
            var root = volume?.ReadInode(RootInode);
            if (root is not null && root.IsDirectory)
            {
                AuditLog.Info("scan", $"{volume!.Kind} volume on {reader.DevicePath}: superblock at {at:N0}, {volume.CylinderGroups:N0} cylinder groups, {volume.BlockSize:N0}-byte blocks of {volume.FragsPerBlock} fragments, {volume.InodeCount:N0} inodes.");
                return volume;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the geometry from a superblock and checks that it holds together: a power-of-two block of 4 to 64 KiB, 1, 2, 4 or 8 fragments to it,
    /// the group's block numbers in order, and cylinder groups that account for the declared fragments.
    /// </summary>
    private static UfsVolume? FromSuperblock(ISectorReader reader, byte[] superblock, long at, bool ufs2)
    {
        // UFS2 records where its own superblock is; UFS1's is always at 8 KiB.
        if (ufs2 ? I64(superblock, 1000) != at : at != 8_192)
        {
            return null;
        }

        var cgBlock = I32(superblock, 12);
        var inodeBlock = I32(superblock, 16);
        var dataBlock = I32(superblock, 20);
        var groups = I32(superblock, 44);
        var blockSize = I32(superblock, 48);
        var fragmentSize = I32(superblock, 52);
        var fragsPerBlock = I32(superblock, 56);
        var inodesPerGroup = I32(superblock, 184);
        var fragsPerGroup = I32(superblock, 188);
        var cgSize = I32(superblock, 160);
        long fragments = ufs2 ? I64(superblock, 1080) : I32(superblock, 36);

        if (blockSize is < 4_096 or > 65_536 || (blockSize & (blockSize - 1)) != 0)
        {
            return null;
        }

        if (fragsPerBlock is not (1 or 2 or 4 or 8) || fragmentSize * fragsPerBlock != blockSize || fragmentSize < 512)
        {
            return null;
        }

        if (groups <= 0 || inodesPerGroup <= 0 || fragsPerGroup < fragsPerBlock || fragments <= 0)
        {
            return null;
        }

        if (cgBlock < 0 || cgBlock >= inodeBlock || inodeBlock >= dataBlock || dataBlock > fragsPerGroup)
        {
            return null;
        }

        // The groups must account for the declared fragments: all but the last group fill less
        // than the total, and all of them cover at least it. For example, 4 groups of 1,000 fit
        // 3,001 to 4,000 fragments.
        if ((long)(groups - 1) * fragsPerGroup >= fragments || (long)groups * fragsPerGroup < fragments)
        {
            return null;
        }

        // An implausible cylinder group size falls back to one block, which is enough to hold the
        // bitmaps read.
        if (cgSize < 168 || cgSize > blockSize)
        {
            cgSize = blockSize;
        }

        return new UfsVolume(reader)
        {
            IsUfs2 = ufs2,
            Label = ufs2 ? Text(superblock, 680, 32) : null,
            BlockSize = blockSize,
            FragmentSize = fragmentSize,
            Fragments = fragments,
            CylinderGroups = groups,
            SuperblockOffset = at,
            InodesPerGroup = inodesPerGroup,
            FragsPerGroup = fragsPerGroup,
            CgBlockNo = cgBlock,
            InodeBlockNo = inodeBlock,
            CgSize = cgSize,
            OldCgOffset = ufs2 ? 0 : I32(superblock, 24),
            OldCgMask = ufs2 ? -1 : I32(superblock, 28),
            NewDirectoryFormat = ufs2 || I32(superblock, 1324) >= 2,
        };
    }

    /// <summary>Every file in the tree that is not already on disk. It is on <em>files</em> that Deleted Item Recovery is graded, and whether a folder still exists is decided before the differencing.</summary>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]> onProgress, CancellationToken cancellation, bool includeExisting)
    {
        Overwritten = 0;
        var live = 0;
        var deleted = 0;
        var namesOnly = 0;
        var reused = 0;
        var snapshots = 0;
        var unreadable = 0;
        long entries = 0;

        var visited = new HashSet<uint> { RootInode };
        var seenDeleted = new HashSet<uint>();
        var stack = new Stack<(uint Ino, string Path, int Depth)>();
        stack.Push((RootInode, "", 0));

        while (stack.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var (number, path, depth) = stack.Pop();
            var directory = ReadInode(number);
            if (directory is null || !directory.IsDirectory)
            {
                continue;
            }

            foreach (var entry in Entries(directory, onProgress, cancellation))
            {
                cancellation.ThrowIfCancellationRequested();
                // The total count stops the walk for this directory once it is exceeded. Later
                // directories on the stack still get popped, but each one breaks at its first
                // entry.
                if (++entries > MaxEntries)
                {
                    break;
                }

                // Backslash is the path separator of OriginalPath, so a backslash inside a UFS
                // name is replaced to keep the path split right.
                var name = entry.Name.Replace('\\', '_');
                if (!entry.Deleted)
                {
                    var inode = ReadInode(entry.Ino);
                    if (inode is null)
                    {
                        unreadable++;
                        continue;
                    }

                    if (inode.IsDirectory)
                    {
                        // A directory is walked only once and only below MaxDepth. A hard-linked
                        // or looping directory would otherwise be walked again and again.
                        if (depth < MaxDepth && visited.Add(entry.Ino))
                        {
                            stack.Push((entry.Ino, path.Length == 0 ? name : $@"{path}\{name}", depth + 1));
                        }
                    }
                    else if (inode.IsRegular)
                    {
                        // Snapshot files are counted but never listed; they are not user content.
                        if ((inode.Flags & SnapshotFlag) != 0)
                        {
                            snapshots++;
                        }
                        else if (includeExisting && BuildLive(name, inode, path, nextId) is { } live2)
                        {
                            live++;
                            yield return live2;
                        }
                    }
                }
                else if (entry.Type is 0 or DtRegular && seenDeleted.Add(entry.Ino))
                {
                    var used = InodeInUse(entry.Ino);
                    // An unknown bitmap (null) is skipped quietly. Only a bitmap showing the inode
                    // as allocated is counted as reused.
                    if (used is not false)
                    {
                        if (used is true)
                        {
                            reused++;
                        }

                        continue;
                    }

                    var inode = ReadInode(entry.Ino);
                    // A freed inode is still used when its mode was left as a regular file or
                    // cleared to zero. It must keep a size and at least one pointer, or only the
                    // name is left.
                    if (inode is null || inode.Size <= 0 || !inode.MapsAnything || (inode.Mode != 0 && !inode.IsRegular))
                    {
                        namesOnly++;
                        continue;
                    }

                    if (BuildDeleted(name, inode, path, nextId) is { } recovered)
                    {
                        deleted++;
                        yield return recovered;
                    }
                }
            }
        }

        AuditLog.Info("scan", $"{Kind} walk finished: {visited.Count:N0} directories, {live:N0} live files, {deleted:N0} deleted files with content still mapped" +
            (Overwritten > 0 ? $", {Overwritten:N0} deleted files whose blocks have all gone to other files" : "") +
            (namesOnly > 0 ? $", {namesOnly:N0} deleted names whose inode no longer maps any content (UFS clears it on delete; a Deep Scan finds such content by signature)" : "") +
            (reused > 0 ? $", {reused:N0} deleted names whose inode is in use again" : "") +
            (snapshots > 0 ? $", {snapshots:N0} file system snapshots left out" : "") +
            (unreadable > 0 ? $", {unreadable:N0} entries whose inode could not be read" : "") + ".");
    }

    private RecoverableFile? BuildLive(string name, Inode inode, string path, Func<int> nextId)
    {
        if (inode.Size <= 0 || inode.Size > DeclaredLength)
        {
            return null;
        }

        var (runs, unmapped, _) = Map(inode, inode.Size);
        if (runs.All(static r => r.IsHole))
        {
            return null;
        }

        var reasons = new List<string> { "A live file, listed in the " + Kind + " directory tree with its name and size, its blocks found through its inode." };
        var pieces = runs.Count(static r => !r.IsHole);
        RecoveryConfidence confidence;
        if (unmapped > 0)
        {
            reasons.Add($"{unmapped:N0} of its {inode.Size:N0} bytes are in blocks its records no longer map; they are left as zeros.");
            confidence = RecoveryConfidence.Partial;
        }
        else
        {
            reasons.Add(pieces > 1 ? $"Its {pieces:N0} fragments are reassembled in order." : "It is stored in one piece.");
            confidence = RecoveryConfidence.Excellent;
        }

        return new RecoverableFile
        {
            Id = nextId(),
            Name = name,
            OriginalPath = @$"\{path}",
            SizeInBytes = inode.Size,
            DataOffset = runs.First(static r => !r.IsHole).Offset,
            Extents = runs,
            Modified = inode.Modified,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons,
        };
    }

    private RecoverableFile? BuildDeleted(string name, Inode inode, string path, Func<int> nextId)
    {
        if (inode.Size > DeclaredLength)
        {
            return null;
        }

        var (runs, unmapped, blocks) = Map(inode, inode.Size);
        if (runs.All(static r => r.IsHole))
        {
            return null;
        }

        // Whether these blocks were given to another file: those are fragments, so the record of it is in each cylinder group's bitmap.
        long total = 0, used = 0;
        var provable = true;
        foreach (var (fragment, count) in blocks)
        {
            for (var f = fragment; f < fragment + count; f++)
            {
                total++;
                var free = FragmentFree(f);
                if (free is null)
                {
                    provable = false;
                    continue;
                }

                if (!free.Value)
                {
                    used++;
                }
            }
        }

        // Only when every fragment is proven taken is the file dropped as overwritten. If any
        // bitmap is unreadable, the file is still offered.
        if (provable && total > 0 && used == total)
        {
            Overwritten++;
            return null;
        }

        var reasons = new List<string> { "A deleted file: its name was read from the removed entry left in its folder's directory block, and its inode is free but still maps its content." };
        RecoveryConfidence confidence;
        if (unmapped > 0)
        {
            reasons.Add($"{unmapped:N0} of its {inode.Size:N0} bytes are in blocks its records no longer map; they are left as zeros.");
            confidence = RecoveryConfidence.Partial;
        }
        else if (!provable)
        {
            reasons.Add("Its cylinder group's bitmap could not be read, so whether its blocks were reused is not known.");
            confidence = RecoveryConfidence.Partial;
        }
        else if (used > 0)
        {
            reasons.Add($"{used:N0} of its {total:N0} fragments have since been given to other files, so that much of it is gone.");
            confidence = RecoveryConfidence.Partial;
        }
        else
        {
            reasons.Add($"All {total:N0} of its fragments are still free, so nothing has overwritten it.");
            confidence = RecoveryConfidence.Good;
        }

        return new RecoverableFile
        {
            Id = nextId(),
            Name = name,
            OriginalPath = @$"\{path}",
            SizeInBytes = inode.Size,
            DataOffset = runs.First(static r => !r.IsHole).Offset,
            Extents = runs,
            Modified = inode.Modified,
            Exists = false,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons,
        };
    }

    /// <summary>Maps a file's first <paramref name="size"/> bytes to runs through its direct and indirect pointers.</summary>
    private (List<DataExtent> Runs, long Unmapped, List<(long Fragment, long Blocks)> Blocks) Map(Inode inode, long size)
    {
        var builder = new RunBuilder(this, size);

        // The number of whole blocks the size spans. Block pointers are indexed by this, not by
        // fragments, even when the tail sits in a fragment.
        var allocated = (size + BlockSize - 1) / BlockSize;

        for (var i = 0; i < 12 && i < allocated; i++)
        {
            builder.Add(i, inode.Direct[i]);
        }

        var first = 12L;
        long span = PointersPerBlock;
        var visited = new HashSet<long>();
        for (var level = 0; level < 3 && first < allocated; level++)
        {
            if (inode.Indirect[level] != 0)
            {
                Walk(inode.Indirect[level], level, first, allocated, builder, visited);
            }

            // The indirect tiers follow one another: the single indirect covers the blocks after
            // the 12 direct ones, and the double indirect covers those after the single's
            // PointersPerBlock blocks.
            first += span;
            span *= PointersPerBlock;
        }

        return builder.Finish();
    }

    /// <summary>Descends an indirect block, counting the data blocks beneath it.</summary>
    private void Walk(long address, int level, long first, long blocks, RunBuilder runs, HashSet<long> visited)
    {
        // The data blocks under one pointer at this level: at level 0 that is PointersPerBlock,
        // and at level 2 it is PointersPerBlock cubed. For example, 32 KiB UFS2 blocks hold 4,096
        // pointers, so a double-indirect block covers 4,096 squared, or 16,777,216 blocks.
        var beneath = 1L;
        for (var i = 0; i <= level; i++)
        {
            beneath *= PointersPerBlock;
        }

        // An indirect block is read only when its address lies inside the volume and has not been
        // visited in this map. A block that points back to itself would otherwise recurse forever.
        byte[]? block = address > 0 && address + FragsPerBlock <= Fragments && visited.Add(address) ? _reader.Read(address * FragmentSize, BlockSize) : null;
        if (block is null || block.Length != BlockSize)
        {
            // A missing or unreadable indirect block loses every data block it would have covered,
            // clamped to the file's block count.
            runs.Unmapped(first, Math.Min(beneath, blocks - first));
            return;
        }

        // Each child pointer covers beneath/PointersPerBlock blocks, so child i starts at first +
        // i×span.
        var span = beneath / PointersPerBlock;
        for (var i = 0; i < PointersPerBlock; i++)
        {
            var first2 = first + i * span;
            if (first2 >= blocks)
            {
                break;
            }

            var child = IsUfs2 ? I64(block, i * 8) : U32(block, i * 4);
            if (child == 0)
            {
                continue;
            }

            if (level == 0)
            {
                runs.Add(first2, child);
            }
            else
            {
                Walk(child, level - 1, first2, blocks, runs, visited);
            }
        }
    }

    /// <summary>One entry of a directory: its name, inode number, type byte, and whether it was read from a removed record.</summary>
    private readonly record struct Entry(string Name, uint Ino, byte Type, bool Deleted);

    /// <summary>A directory entry rounded up to 4 bytes, which is how records are laid out and how the next one is found.</summary>
    private static int EntrySize(int nameLength) => 8 + ((nameLength + 4) & ~3);

    /// <summary>
    /// Every record in a directory's data, including those a delete left behind.
    /// </summary>
    /// <remarks>
    /// Entries are packed into 512-byte <em>chunks</em>: a record's length covers its own name and any slack after it, and a removed record is absorbed
    /// into the slack of the record before it. The parser therefore uses a record's own length, stops at the chunk's end, and searches that slack on
    /// 4-byte boundaries. What survives of a removed record is its name, its number and its kind; those are what a deleted file's name is taken from,
    /// once its inode is seen to be free.
    /// </remarks>
    private List<Entry> Entries(Inode dir, Action<long, byte[]> onProgress, CancellationToken cancellation)
    {
        var entries = new List<Entry>();
        // Directory data is capped at MaxDirectoryBytes, so a huge or crafted size cannot drive an
        // unbounded read.
        var scanned = Math.Min(dir.Size, MaxDirectoryBytes);
        if (scanned <= 0)
        {
            return entries;
        }

        var (runs, _, _) = Map(dir, scanned);
        foreach (var run in runs)
        {
            if (run.IsHole)
            {
                continue;
            }

            for (long done = 0; done < run.Length; done += BlockSize)
            {
                cancellation.ThrowIfCancellationRequested();
                var block = _reader.Read(run.Offset + done, (int)Math.Min(BlockSize, run.Length - done));
                if (block.Length == 0)
                {
                    continue;
                }

                onProgress(run.Offset + done, block[..Math.Min(16, block.Length)]);

                // Parsing works in whole 512-byte chunks; a partial chunk at the end of a short
                // read is ignored.
                for (var chunk = 0; chunk + DirectoryBlock <= block.Length; chunk += DirectoryBlock)
                {
                    ParseChunk(block, chunk, entries);
                }

                if (entries.Count >= MaxEntries)
                {
                    return entries;
                }
            }
        }

        return entries;
    }

    /// <summary>The records of one 512-byte chunk: each live record, and whatever is left of removed records in the slack after it.</summary>
    private void ParseChunk(byte[] b, int chunk, List<Entry> into)
    {
        var end = chunk + DirectoryBlock;
        var at = chunk;
        // A record header is 8 bytes (inode, record length, type and name length), so a chunk's
        // last 7 bytes cannot start a record.
        while (at + 8 <= end)
        {
            var ino = U32(b, at);
            var recordLength = U16(b, at + 4);
            // A bad record length ends the whole chunk, because every later record is found
            // through this length. It must be at least a header, 4-byte aligned, and must not
            // cross the chunk.
            if (recordLength < 8 || recordLength % 4 != 0 || at + recordLength > end)
            {
                return;
            }

            var next = at + 8;
            if (ino != 0)
            {
                // A live record: what follows its own name, up to its record length, is slack that may hold removed records.
                if (ReadEntry(b, at, at + recordLength) is var head && head is not null)
                {
                    var (entry, used) = head.Value;
                    if (entry.Name is not ("." or ".."))
                    {
                        into.Add(entry);
                    }

                    next = at + used;
                }
                else
                {
                    at += recordLength;
                    continue;
                }
            }

            // What is left of a removed record, or of the old one once this one has moved in over the front: its name, with its type byte (new
            // directory format) for the kind. The inode it names is kept until it is seen to be free, which it is after a clean delete.
            var candidate = next;
            // A removed record needs at least its 8-byte header and a 4-byte name slot. The search
            // steps 4 bytes at a time, because records always start 4-byte aligned.
            while (candidate + 12 <= at + recordLength)
            {
                // Inode 0 and numbers past the table are rejected here, so stray bytes in slack
                // are not taken as a name.
                if (ReadEntry(b, candidate, at + recordLength) is { } found && found.Entry.Ino != 0 && found.Entry.Ino < InodeCount)
                {
                    if (found.Entry.Name is not ("." or ".."))
                    {
                        into.Add(found.Entry with { Deleted = true });
                    }

                    candidate += found.Used;
                    continue;
                }

                candidate += 4;
            }

            at += recordLength;
        }
    }

    private (Entry Entry, int Used)? ReadEntry(byte[] b, int at, int limit)
    {
        if (at + 8 > limit)
        {
            return null;
        }

        var ino = U32(b, at);
        // The old directory format has a 16-bit name length and no type byte, so every entry read
        // from it carries type 0.
        var nameLength = NewDirectoryFormat ? b[at + 7] : U16(b, at + 6);
        var type = NewDirectoryFormat ? b[at + 6] : (byte)0;
        // A name needs its NUL right after it, within the limit. Requiring the terminator at the
        // exact recorded length keeps stale bytes from passing as a record.
        if (nameLength is 0 or > 255 || at + 8 + nameLength >= limit || b[at + 8 + nameLength] != 0)
        {
            // The recorded length is checked against the name's own terminator, so a run of stale bytes is not mistaken for a record half overwritten.
            return null;
        }

        // Type bytes run up to 14; anything larger means these bytes are not a record.
        if (NewDirectoryFormat && type > 14)
        {
            return null;
        }

        var span = b.AsSpan(at + 8, nameLength);
        // A NUL or a slash inside the name cannot occur in a real entry, so such bytes are slack
        // noise.
        if (span.IndexOf((byte)0) >= 0 || span.IndexOf((byte)'/') >= 0)
        {
            return null;
        }

        var name = Encoding.UTF8.GetString(span);
        // Invalid UTF-8 decodes to U+FFFD; a name that holds one, or a control character, is
        // rejected as not a real name.
        return name.Any(char.IsControl) || name.Contains('\uFFFD') ? null : (new Entry(name, ino, type, false), EntrySize(nameLength));
    }

    /// <summary>An inode in use again, told by the cylinder group's inode bitmap.</summary>
    private bool? InodeInUse(uint ino)
    {
        var group = Group(ino / InodesPerGroup);
        if (group is null)
        {
            return null;
        }

        var index = ino % InodesPerGroup;
        return Bit(group, U32(group, 92), index);
    }

    /// <summary>One fragment, told by the cylinder group's fragment bitmap; set means free.</summary>
    private bool? FragmentFree(long fragment)
    {
        var group = Group(fragment / FragsPerGroup);
        return group is null ? null : Bit(group, U32(group, 96), fragment % FragsPerGroup);
    }

    /// <summary>Bit n of a map is byte n/8, bit n%8.</summary>
    private static bool? Bit(byte[] cg, uint mapAt, long index)
    {
        var at = mapAt + index / 8;
        // A map offset inside the cylinder group's fixed header (under 168 bytes), or a bit past
        // the structure's end, cannot be trusted, so the answer is unknown.
        return mapAt < 168 || at >= cg.Length ? null : (cg[at] & (1 << (int)(index % 8))) != 0;
    }

    /// <summary>
    /// <c>fs_fpg × cg + fs_old_cgoffset × (cg &amp; ~fs_old_cgmask)</c> in fragments, which is UFS's <c>cgbase()</c>: the addend is what spreads the
    /// cylinder groups' metadata around rotationally.
    /// </summary>
    private long GroupStart(long group) => FragsPerGroup * group + OldCgOffset * (group & ~OldCgMask);

    /// <summary>One cylinder group structure, validated by its magic and its group number, cached for the walk.</summary>
    private byte[]? Group(long group)
    {
        if (group < 0 || group >= CylinderGroups)
        {
            return null;
        }

        if (_groups.TryGetValue(group, out var cached))
        {
            return cached;
        }

        // The cache is cleared whole at 1,024 groups, to keep memory bounded on volumes with many
        // groups.
        if (_groups.Count >= 1024)
        {
            _groups.Clear();
        }

        var raw = _reader.Read((GroupStart(group) + CgBlockNo) * FragmentSize, CgSize);
        // A group is used only if its magic matches and it names its own group number. Otherwise
        // null is cached, so a bad group is not read again.
        cached = raw.Length == CgSize && I32(raw, 4) == CgMagic && U32(raw, 12) == group ? raw : null;
        _groups[group] = cached;
        return cached;
    }

    /// <summary>One inode, read from its cylinder group's inode area.</summary>
    private Inode? ReadInode(uint ino)
    {
        if (ino < RootInode || ino >= InodeCount)
        {
            return null;
        }

        var group = ino / InodesPerGroup;
        // The inode offset is the group base plus the inode area's start, in fragments, converted
        // to bytes, plus the inode's slot. For example, with 128-byte UFS1 inodes, slot 3 is 384
        // bytes in.
        var offset = (GroupStart(group) + InodeBlockNo) * FragmentSize + ino % InodesPerGroup * InodeSize;

        var raw = _reader.Read(offset, InodeSize);
        if (raw.Length != InodeSize)
        {
            return null;
        }

        var direct = new long[12];
        var indirect = new long[3];
        if (IsUfs2)
        {
            for (var i = 0; i < 12; i++)
            {
                direct[i] = I64(raw, 112 + 8 * i);
            }

            for (var i = 0; i < 3; i++)
            {
                indirect[i] = I64(raw, 208 + 8 * i);
            }

            return new Inode(ino, U16(raw, 0), I64(raw, 16), Time(I64(raw, 40), I32(raw, 64)), direct, indirect, U32(raw, 88));
        }

        for (var i = 0; i < 12; i++)
        {
            direct[i] = U32(raw, 40 + 4 * i);
        }

        for (var i = 0; i < 3; i++)
        {
            indirect[i] = U32(raw, 88 + 4 * i);
        }

        return new Inode(ino, U16(raw, 0), I64(raw, 8), Time(I32(raw, 24), I32(raw, 28)), direct, indirect, U32(raw, 100));
    }

    private static DateTime? Time(long seconds, int nanos)
    {
        // Zero or negative seconds, and anything from year 10000 on, are shown as no time instead
        // of throwing in AddSeconds.
        if (seconds <= 0 || seconds >= 253_402_300_799)
        {
            return null;
        }

        var stamp = DateTime.UnixEpoch.AddSeconds(seconds);
        // A tick is 100 ns, so the nanoseconds are divided by 100 after being clamped to under one
        // second.
        stamp = stamp.AddTicks(Math.Clamp(nanos, 0, 999_999_999) / 100);
        return stamp.ToLocalTime();
    }

    private static string? Text(byte[] b, int at, int max)
    {
        var end = Array.IndexOf(b, (byte)0, at, max);
        var s = Encoding.UTF8.GetString(b, at, (end < 0 ? at + max : end) - at).Trim();
        return s.Length <= 0 || (s.Any(char.IsControl) || s.Contains('\uFFFD')) ? null : s;
    }

    // Fields are read little-endian.
    private static ushort U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at, 2));
    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at, 4));
    private static int I32(byte[] b, int at) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at, 4));
    private static long I64(byte[] b, int at) => BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(at, 8));

    /// <summary>One file: its mode, size and block pointers, from the inode.</summary>
    private sealed record Inode(uint Number, ushort Mode, long Size, DateTime? Modified, long[] Direct, long[] Indirect, uint Flags)
    {
        public bool IsDirectory => (Mode & TypeMask) == TypeDirectory;
        public bool IsRegular => (Mode & TypeMask) == TypeRegular;

        /// <summary>True when at least one pointer is set — what is left of a cleanly-deleted file's inode has them all cleared.</summary>
        public bool MapsAnything => Direct.Any(static a => a != 0) || Indirect.Any(static a => a != 0);
    }

    /// <summary>Lays a file's blocks down in order, with holes where a pointer is 0, merging contiguous blocks into runs.</summary>
    private sealed class RunBuilder(UfsVolume volume, long size)
    {
        private readonly List<DataExtent> _runs = [];
        private readonly List<(long Fragment, long Blocks)> _blocks = [];
        private long _position;
        private long _runFragment = -1;
        private long _runIndex;
        private long _runBlocks;
        private long _unmapped;

        public void Add(long index, long fragment)
        {
            if (fragment == 0)
            {
                return;
            }

            // A pointer outside the volume is counted as unmapped content, not as a hole, so the
            // file is graded Partial rather than padded with silent zeros.
            if (fragment < 0 || fragment >= volume.Fragments)
            {
                Unmapped(index, 1);
                return;
            }

            // Extends the current run only when both the block index and the fragment address
            // advance together: block index i+1 must sit exactly FragsPerBlock fragments past
            // block i. For example, with 8 fragments to a block, blocks at 1000 and 1008 merge
            // into one run, while 1000 and 1009 start a new one.
            if (_runFragment >= 0 && index == _runIndex + _runBlocks && fragment == _runFragment + _runBlocks * volume.FragsPerBlock)
            {
                _runBlocks++;
                return;
            }

            Flush();
            var at = index * volume.BlockSize;
            // A block index behind the current position would overlap bytes already laid down, so
            // it is dropped rather than written twice.
            if (at < _position)
            {
                return;
            }

            if (at > _position)
            {
                _runs.Add(DataExtent.Hole(at - _position));
            }

            _position = at;
            _runFragment = fragment;
            _runIndex = index;
            _runBlocks = 1;
        }

        /// <summary>
        /// Counts only the bytes of the lost blocks that fall inside the file; the clamp at zero
        /// keeps a lost block wholly past the end from adding anything.
        /// </summary>
        public void Unmapped(long index, long count) => _unmapped += Math.Max(0, Math.Min(count * volume.BlockSize, size - index * volume.BlockSize));

        private void Flush()
        {
            if (_runFragment < 0)
            {
                return;
            }

            // The last run is trimmed to the file's size, so a tail that takes only some fragments
            // of its block is not read past the end. For example, with 32 KiB blocks, a
            // 40,000-byte file's second block contributes 7,232 bytes.
            var bytes = Math.Min(_runBlocks * volume.BlockSize, size - _position);
            if (bytes > 0)
            {
                _runs.Add(new DataExtent(_runFragment * volume.FragmentSize, bytes));
                // Rounds the run's length up to whole fragments, because the free-fragment bitmap
                // is checked one fragment at a time. For example, 7,232 bytes over 4 KiB fragments
                // gives 2 fragments to check.
                _blocks.Add((_runFragment, (bytes + volume.FragmentSize - 1) / volume.FragmentSize));
            }

            _position += Math.Max(0, bytes);
            _runFragment = -1;
        }

        public (List<DataExtent> Runs, long Unmapped, List<(long Fragment, long Blocks)> Blocks) Finish()
        {
            Flush();
            if (_position < size)
            {
                _runs.Add(DataExtent.Hole(size - _position));
            }

            return (_runs, _unmapped, _blocks);
        }
    }
}
