using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// Reads an HFS volume the way it asks to be read: by its own Catalog File.
/// <para>
/// HFS is the file system Apple used before HFS+, and it still appears on Zip disks and on
/// the floppies and CD-ROMs of the period.
/// </para>
/// <para>
/// What makes it tractable is that its catalogue is an ordinary B-tree whose records hold a
/// name, a parent folder, and the file's blocks, all laid out in a fixed, documented order.
/// There is no timestamp heuristic and no carving: a listed file comes back under its own
/// name, in its own folder, at its own size.
/// </para>
/// </summary>
public sealed class HfsVolume
{
    private const ushort Signature = 0x4244;   // "BD" — Master Directory Block
    private const ushort EmbeddedHfsPlus = 0x482B; // HX: an HFS+ volume wrapped in an HFS one
    private const int NodeSize = 512;
    private const uint RootFolder = 2;
    private const uint ExtentsFile = 3;
    private const uint CatalogFile = 4;
    private const int MaxDepth = 64;
    private const int MaxNodes = 1 << 20;

    /// <summary>Mac OS time is seconds since 1 January 1904, in the machine's own clock.</summary>
    private static readonly DateTime MacEpoch = new(1904, 1, 1, 0, 0, 0, DateTimeKind.Local);

    /// <summary>HFS names are MacRoman, not UTF-8 — "résumé" is one byte, not two.</summary>
    private static readonly Encoding MacRoman;

    static HfsVolume()
    {
        // MacRoman is code page 10000, which .NET Core provides only once this provider is
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        MacRoman = Encoding.GetEncoding(10000);
    }

    private readonly ISectorReader _reader;
    private long _firstBlock;     // byte offset of allocation block 0
    private Fork _catalog;        // where the catalogue's nodes are
    private Fork _extents;        // the overflow that did not fit in a record

    private HfsVolume(ISectorReader reader) => _reader = reader;

    public string Kind => "HFS (Mac OS Standard)";
    public string? Label { get; private init; }
    public uint BlockSize { get; private init; }
    public int TotalBlocks { get; private init; }
    public uint FileCount { get; private init; }
    public uint FolderCount { get; private init; }

    /// <summary>Where the filesystem says it ends.</summary>
    public long DeclaredLength => _firstBlock + TotalBlocks * BlockSize;

    /// <summary>
    /// Whether a Master Directory Block is there at all — HFS has no other signature to find.
    /// </summary>
    public static bool HasMdb(ISectorReader reader)
    {
        var b = reader.Read(1024, 512);
        // The MDB must be long enough to hold the catalogue's extent record at offset 150, and a
        // volume wrapping HFS+ is left to be read as HFS+.
        return b.Length >= 150 + 12 &&
               BinaryPrimitives.ReadUInt16BigEndian(b) == Signature &&
               BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(124)) != EmbeddedHfsPlus;
    }

    public static HfsVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (!HasMdb(reader)) return null;

        var b = reader.Read(1024, NodeSize);
        var blockSize = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(20));
        var totalBlocks = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(18));
        var firstBlock = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(28));
        // Block size must be a whole number of sectors; firstBlock below 3 would overlap the boot
        // blocks and the MDB itself.
        if (blockSize is < 512 or > 1 << 24 || blockSize % 512 != 0 ||
            totalBlocks == 0 || firstBlock < 3) return null;

        var vol = new HfsVolume(reader)
        {
            BlockSize = blockSize,
            TotalBlocks = totalBlocks,
            Label = Name(b, 36, 27),
            FileCount = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(84)),
            FolderCount = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(88)),
            _firstBlock = firstBlock * 512L,

            _extents = new Fork(BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(130)), Extents(b, 134)),
            _catalog = new Fork(BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(146)), Extents(b, 150)),
        };
        // A catalogue shorter than one node, or with no extents, cannot hold the header node.
        if (vol._catalog.Length < NodeSize || vol._catalog.Extents.Count == 0) return null;

        // A B-tree's header node is of node kind 1.
        var head = vol.Node(vol._catalog, 0);
        // The header node must carry node kind 1, or the catalogue is not read at all.
        if (head == null || (sbyte)head[8] != 1) return null;

        AuditLog.Info("scan",
            $"{vol.Kind} on {reader.DevicePath}: \"{vol.Label}\", {totalBlocks:N0} blocks of {blockSize:N0} " +
            $"bytes, {vol.FileCount:N0} files.");
        return vol;
    }

    /// <summary>Three (startBlock, blockCount) pairs, as an extent record holds them.</summary>
    private static List<(ushort Block, ushort Count)> Extents(byte[] b, int at)
    {
        var list = new List<(ushort, ushort)>(3);
        for (var i = 0; i < 3; i++)
        {
            var start = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at + i * 4));
            var count = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at + i * 4 + 2));
            if (count > 0) list.Add((start, count));
        }
        return list;
    }

    /// <summary>A length-prefixed MacRoman string.</summary>
    private static string? Name(byte[] b, int at, int most)
    {
        var len = b[at];
        if (len == 0 || len > most || at + 1 + len > b.Length) return null;
        return MacRoman.GetString(b, at + 1, len);
    }

    /// <summary>
    /// Maps a byte offset within a <em>fork</em> to where that fork sits on the device — its
    /// extents are in whole allocation blocks, and the run may end part-way through one.
    /// </summary>
    private long Locate(Fork fork, long position)
    {
        foreach (var (block, count) in fork.Extents)
        {
            var span = (long)count * BlockSize;
            // Extents are taken in order; the first run long enough to contain the position gives
            // its device offset. A position past every run gives -1.
            if (position < span)
                return _firstBlock + (long)block * BlockSize + position;
            position -= span;
        }
        return -1;
    }

    private byte[]? Node(Fork tree, uint index)
    {
        var offset = index * (long)NodeSize;
        // A node that would run past the fork's stated length is refused, even if the extents
        // reach further.
        if (offset + NodeSize > tree.Length) return null;
        var device = Locate(tree, offset);
        if (device < 0) return null;
        var b = _reader.Read(device, NodeSize);
        return b.Length == NodeSize ? b : null;
    }

    /// <summary>
    /// The positions of a node's records, read from the offset table that runs backwards
    /// from its end. Each is an ordinary B-tree record: a length, a key, then the data.
    /// </summary>
    private static IEnumerable<(int At, int End)> Records(byte[] node)
    {
        var count = BinaryPrimitives.ReadUInt16BigEndian(node.AsSpan(10));
        // A 512-byte node holding more than 256 records would give each less than two bytes, so
        // such a count is treated as corrupt.
        if (count > 256) yield break; // a record cannot be this small

        for (var i = 0; i < count; i++)
        {
            var point = BinaryPrimitives.ReadUInt16BigEndian(node.AsSpan(NodeSize - 2 * (i + 1)));
            // Entry i + 1 in the table is the start of free space after the last record, so it
            // bounds record i.
            var next = BinaryPrimitives.ReadUInt16BigEndian(node.AsSpan(NodeSize - 2 * (i + 2)));
            // Offsets must rise strictly, start past the 14-byte node descriptor, and stay clear
            // of the offset table itself; the first bad entry ends the node rather than letting a
            // record overlap another.
            if (point < 14 || next <= point || next > NodeSize - 2 * (count + 1)) yield break;
            yield return (point, next);
        }
    }

    /// <summary>Every leaf node of a B-tree, by following the links between them.</summary>
    private IEnumerable<byte[]> Leaves(Fork tree)
    {
        var head = Node(tree, 0);
        if (head == null) yield break;

        // The header record names the first leaf node, from which the leaves are followed in
        // order.
        var leaf = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(24));
        var seen = new HashSet<uint>();
        // The seen set stops a cycle of forward links, and MaxNodes caps the walk on a chain that
        // never repeats; a zero link ends the leaf chain.
        while (leaf != 0 && seen.Add(leaf) && seen.Count < MaxNodes)
        {
            var node = Node(tree, leaf);
            // A node that is not a leaf ends the walk, since following its link could lead
            // anywhere.
            if (node == null || (sbyte)node[8] != -1) yield break; // only a leaf holds data
            yield return node;
            leaf = BinaryPrimitives.ReadUInt32BigEndian(node); // fLink
        }
    }

    /// <summary>
    /// The overflow beyond the three extents a record holds: a fork's blocks, keyed by file,
    /// type and the block where the run they begin is counted.
    /// </summary>
    private Dictionary<(uint File, byte Type, ushort Block), (ushort Block, ushort Count)[]>? _overflow;

    private Dictionary<(uint File, byte Type, ushort Block), (ushort Block, ushort Count)[]> Overflow()
    {
        // Built once and reused for every fork, since the Extents File is read in full.
        if (_overflow != null) return _overflow;
        _overflow = new();
        // An empty or too-short Extents File gives an empty map, so forks keep only their
        // catalogue extents.
        if (_extents.Length < NodeSize) return _overflow;

        foreach (var node in Leaves(_extents))
            foreach (var (at, end) in Records(node))
            {
                // Needs the seven key bytes and the 12-byte extent record after the padded 8-byte
                // key; shorter records are skipped.
                if (node[at] < 7 || at + 8 + 12 > end) continue; // keyLength, forkType, fileId, startBlock
                var type = node[at + 1];
                var file = BinaryPrimitives.ReadUInt32BigEndian(node.AsSpan(at + 2));
                var block = BinaryPrimitives.ReadUInt16BigEndian(node.AsSpan(at + 6));
                // A later record under the same key replaces an earlier one.
                _overflow[(file, type, block)] = Extents(node, at + 8).ToArray();
            }
        return _overflow;
    }

    /// <summary>
    /// The whole of a fork: the extents the catalogue gave, then any more recorded in the
    /// Extents File under the same file and fork, keyed by where the run so far ends.
    /// </summary>
    private Fork WholeFork(uint file, byte forkType, long length, List<(ushort Block, ushort Count)> first)
    {
        var all = new List<(ushort Block, ushort Count)>(first);
        // Summed as long so that three ushort counts cannot overflow.
        long counted = all.Sum(e => (long)e.Count);
        // Rounds the byte length up to whole allocation blocks: 1,025 bytes with 512-byte blocks
        // needs 3 blocks, so the loop stops once 3 are counted.
        long blocks = (length + BlockSize - 1) / BlockSize;
        while (counted < blocks)
        {
            // Overflow records are keyed by the fork-relative block where their run begins, so the
            // running total of blocks counted so far is the lookup key. For example, catalogue
            // extents of 10 and 6 blocks give counted = 16, and the next record is looked up under
            // block 16.
            if (!Overflow().TryGetValue((file, forkType, (ushort)counted), out var more) || more.Length == 0) break;
            all.AddRange(more);
            counted += more.Sum(e => (long)e.Count);
        }
        return new Fork(length, all);
    }

    /// <summary>
    /// Walks every leaf of the Catalog File, collecting folders then files, and reports each
    /// file's data fork as a <see cref="RecoverableFile"/>.
    /// </summary>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId,
        Action<long, byte[]> onProgress, CancellationToken cancellation, bool includeExisting)
    {
        // Every file here is a live catalogue entry, so nothing is listed unless existing files
        // are wanted.
        if (!includeExisting) yield break;

        // Folders first: a file's path needs its parent's name, and the records arrive
        // in whatever order the B-tree keeps them.
        var folders = new Dictionary<uint, Entry>();
        var files = new List<Entry>();

        foreach (var node in Leaves(_catalog))
        {
            cancellation.ThrowIfCancellationRequested();
            foreach (var (at, end) in Records(node))
            {
                var keyLength = node[at];
                if (keyLength < 6 || at + 1 + keyLength > end) continue;

                var parent = BinaryPrimitives.ReadUInt32BigEndian(node.AsSpan(at + 2));
                var name = Name(node, at + 6, 31);
                // The record's own key length says where the key ends.
                var data = at + 1 + keyLength;
                // The key-length byte does not count itself, so the key ends at at + 1 +
                // keyLength; rounding up to even matches the catalogue's word-aligned layout, and
                // skipping it would misread the record type byte.
                if ((data & 1) != 0) data++; // the data record starts on an even byte
                if (data + 2 > end || name == null) continue;

                var type = (sbyte)node[data];
                // Folders are keyed by their own folder ID, which is what a file's parent field
                // refers to.
                if (type == 1 && data + 70 <= end) // folder
                    folders[BinaryPrimitives.ReadUInt32BigEndian(node.AsSpan(data + 6))] =
                        new Entry(parent, name, 1, BinaryPrimitives.ReadUInt32BigEndian(node.AsSpan(data + 6)), node, data);
                else if (type == 2 && data + 102 <= end) // file
                    files.Add(new Entry(parent, name, 2,
                        BinaryPrimitives.ReadUInt32BigEndian(node.AsSpan(data + 20)), node, data));
            }
        }

        var listed = 0;
        foreach (var file in files)
        {
            cancellation.ThrowIfCancellationRequested();
            var folder = PathOf(file.Parent, folders);
            // A file whose folder chain cannot reach the root is dropped rather than placed in the
            // wrong folder.
            if (folder == null) continue;

            var name = Clean(file.Name);
            var path = folder.Length == 0 ? name : folder + "\\" + name;
            var b = file.Node;
            var o = file.Data;
            // A Mac timestamp is seconds since 1904, in the writing machine's own clock.
            var modified = MacTime(BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o + 48)));
            onProgress(0, Array.Empty<byte>());

            // A file carries two forks — the data, and the resource that classic Mac OS put
            // the real icon, menus and strings in. Both are worth recovering.
            var dataLength = (long)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o + 26));
            var resourceLength = (long)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o + 36));

            // Fork type 0x00 is the data fork and 0xFF the resource fork, matching the type byte
            // in the Extents File keys.
            if (Build(name, path, WholeFork(file.Id, 0x00, dataLength, Extents(b, o + 74)), modified, nextId) is { } df)
            { listed++; yield return df; }

            // A resource fork is listed only when it has a length; a data fork of zero length is
            // dropped by Build.
            if (resourceLength > 0 &&
                Build(name + " (resource fork)", path + " (resource fork)",
                      WholeFork(file.Id, 0xFF, resourceLength, Extents(b, o + 86)), modified, nextId) is { } rf)
            { listed++; yield return rf; }
        }

        AuditLog.Info("scan", $"{Kind} catalog read: {folders.Count:N0} folders, {files.Count:N0} files, {listed:N0} forks listed.");
    }

    /// <summary>
    /// HFS names may hold path separators, and Windows treats backslash as routing — a
    /// backslash becomes an underscore, a slash a colon.
    /// </summary>
    private static string Clean(string name)
        => name.Replace('\\', '_').Replace('/', ':') is var n && n.Length > 0 ? n : "_";

    /// <summary>
    /// Walks from a file's parent up to the root, giving its folder path. A missing parent
    /// or too deep a chain gives null: a corrupt record must not hang the scan.
    /// </summary>
    private static string? PathOf(uint folder, Dictionary<uint, Entry> folders)
    {
        var names = new List<string>();
        // The root folder contributes no name, so a file in the root gets an empty folder path.
        for (var depth = 0; folder != RootFolder; depth++)
        {
            // Depth is capped so that a parent chain looping back on itself ends instead of
            // hanging the scan.
            if (depth > MaxDepth || !folders.TryGetValue(folder, out var f)) return null;
            names.Add(Clean(f.Name));
            folder = f.Parent;
        }
        names.Reverse();
        return string.Join('\\', names);
    }

    /// <summary>0 means unset, not 1 January 1904.</summary>
    private static DateTime? MacTime(uint seconds)
        => seconds == 0 ? null : MacEpoch.AddSeconds(seconds);

    /// <summary>One fork as a recoverable file, or <c>null</c> if it has nothing on disk.</summary>
    private RecoverableFile? Build(string name, string path, Fork fork, DateTime? modified, Func<int> nextId)
    {
        // An empty fork has nothing to recover and is not listed.
        if (fork.Length <= 0) return null;

        var extents = new List<DataExtent>();
        var left = fork.Length;
        foreach (var (block, count) in fork.Extents)
        {
            if (left <= 0) break;
            // The last run may hold more than the fork needs, so only the bytes still owed are
            // taken.
            var bytes = Math.Min(left, (long)count * BlockSize);
            // A run reaching past the volume ends the list there, leaving the remainder counted in
            // left so that the file is rated Partial.
            if (block + count > TotalBlocks) break; // the run points off the end of the volume
            var at = _firstBlock + (long)block * BlockSize;
            // Runs that sit back to back on the device are merged into one extent.
            if (extents.Count > 0 && extents[^1].Offset + extents[^1].Length == at)
                extents[^1] = extents[^1] with { Length = extents[^1].Length + bytes };
            else
                extents.Add(new DataExtent(at, bytes));
            left -= bytes;
        }
        if (extents.Count == 0) return null;

        var reasons = new List<string> { $"Listed in the {Kind} catalog with its name, size and extents." };
        var confidence = RecoveryConfidence.Excellent;
        if (left > 0)
        {
            reasons.Add("Part of its extents could not be found, so only the start of it can be read.");
            confidence = RecoveryConfidence.Partial;
        }

        return new RecoverableFile
        {
            Id = nextId(),
            Name = name,
            OriginalPath = "\\" + path,
            SizeInBytes = fork.Length - left,
            DataOffset = extents[0].Offset,
            Extents = extents,
            Modified = modified,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons,
        };
    }

    private sealed record Fork(long Length, List<(ushort Block, ushort Count)> Extents);
    private sealed record Entry(uint Parent, string Name, int Type, uint Id, byte[] Node, int Data);
}
