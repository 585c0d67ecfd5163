using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// Reads the catalog of an HFS+ (and HFSX) volume, with no access to it being mounted
/// and no write of any kind: the volume header, the special files it keeps for
/// itself (the allocation bitmap, the extents-overflow file, the catalog file and the
/// attributes file), and the B-trees.
///
/// <para>
/// The catalog B-tree is walked as a linked list of leaf nodes rather than down from
/// the root, for the same reason as the HFS one: it is where the records of deleted
/// files live, and the links of those nodes are unreliable once their room has been
/// reused. Every catalog entry records its parent folder, its name and the id of the
/// file, which is enough to rebuild each file's path.
/// </para>
/// </summary>
/// <remarks>
/// References: Apple TN1150 "HFS Plus Volume Format" and
/// https://developer.apple.com/library/archive/technotes/tn/tn1150.html
/// </remarks>
public sealed class HfsPlusVolume
{
    private const ushort SignatureHfsPlus = 0x482B; // "H+"
    private const ushort SignatureHfsx = 0x4858;    // "HX"
    private const ushort SignatureHfs = 0x4244;     // "BD"

    private const uint RootFolderId = 2;
    private const uint CatalogFileId = 4;
    private const uint ExtentsFileId = 3;

    private const short RecordFolder = 0x0001;
    private const short RecordFile = 0x0002;
    private const sbyte NodeLeaf = -1;

    // The directory macOS keeps hard links in, under the root.
    private const string PrivateDataFolder = "\0\0\0\0HFS+ Private Data";

    /// <summary>
    /// Catalog times count seconds from this epoch, in UTC. Zero is taken to mean no time was
    /// recorded.
    /// </summary>
    private static readonly DateTime MacEpoch = new(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private sealed record Fork(long LogicalSize, List<(uint Start, uint Count)> Extents);

    private sealed record TreeHeader(uint Root, uint FirstLeaf, int NodeSize, uint TotalNodes);

    private sealed record CatalogEntry(uint Parent, string Name, short Type, uint Id, byte[] Record);

    private readonly ISectorReader _reader;

    private Fork _catalog;
    private Fork _extents;
    private Fork _allocationFile;
    private Fork _attributes;
    private byte[] _allocation = [];

    private HfsPlusVolume(ISectorReader reader) => _reader = reader;

    public bool IsHfsx { get; private init; }
    public uint BlockSize { get; private init; }
    public uint TotalBlocks { get; private init; }
    public uint FileCount { get; private init; }
    public uint FolderCount { get; private init; }

    /// <summary>
    /// Where the HFS+ volume proper starts. On a disk imaged from an old
    /// supporting-OS-X drive it is an "HFS wrapper" that holds an HFS boot block and
    /// the real HFS+ volume at an offset, and the catalog and the file extents are all
    /// addressed relative to that offset.
    /// </summary>
    public long VolumeOffset { get; private init; }

    public string? Label { get; private set; }
    public string Kind => IsHfsx ? "HFSX" : "HFS+";

    /// <summary>The file records the last walk of the catalog found.</summary>
    public int LastWalkFileRecords { get; private set; }

    /// <summary>
    /// Opens the volume at the start of <paramref name="reader"/>, or at the start of
    /// a wrapper inside it. Returns <c>null</c> when there is no HFS+ volume there.
    /// </summary>
    public static HfsPlusVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // The volume header always lies 1,024 bytes into the volume, and any wrapper's boot block
        // lies at the same place.
        var volumeHeader = reader.Read(1024, 512);
        if (volumeHeader.Length < 512) return null;

        long volumeOffset = 0;
        var signature = U16(volumeHeader, 0);

        // An HFS wrapper: the boot block names an extent of the disk where the real
        // HFS+ volume starts.
        if (signature == SignatureHfs && U16(volumeHeader, 124) == SignatureHfsPlus)
        {
            var drBlockSize = U32(volumeHeader, 20);
            var firstBlock = (long)U16(volumeHeader, 28);
            var startBlock = U16(volumeHeader, 126);
            // The wrapper's embedded volume starts at the first allocation block's sector plus the
            // embedded start block times the wrapper's block size. For example, sector 16 and
            // start block 3 with 4,096-byte blocks give 16*512 + 3*4096 = 20,480.
            volumeOffset = firstBlock * 512 + (long)startBlock * drBlockSize;

            // Everything after this point, including every fork read through ReadFork, is relative
            // to volumeOffset, so it must be set before the header is re-read.
            volumeHeader = reader.Read(volumeOffset + 1024, 512);
            if (volumeHeader.Length < 512) return null;
            signature = U16(volumeHeader, 0);
        }

        if (signature != SignatureHfsPlus && signature != SignatureHfsx) return null;

        var version = U16(volumeHeader, 2);
        if (version != 4 && version != 5) return null;

        var blockSize = U32(volumeHeader, 40);
        // The block size must be a power of two between 512 bytes and 1 MiB. A zero or odd value
        // would break the block arithmetic in ReadFork and in the bitmap lookups.
        if (blockSize < 512 || (blockSize & (blockSize - 1)) != 0 || blockSize > 1 << 20) return null;

        var volume = new HfsPlusVolume(reader)
        {
            IsHfsx = signature == SignatureHfsx,
            BlockSize = blockSize,
            TotalBlocks = U32(volumeHeader, 44),
            FileCount = U32(volumeHeader, 32),
            FolderCount = U32(volumeHeader, 36),
            VolumeOffset = volumeOffset,
        };

        // Fork data for Allocation File (112), Extents File (192), Catalog File (272),
        // Attributes File (352).
        volume._allocationFile = ParseFork(volumeHeader, 112);
        volume._extents = ParseFork(volumeHeader, 192);
        volume._catalog = ParseFork(volumeHeader, 272);
        volume._attributes = ParseFork(volumeHeader, 352);

        // Without a catalog that has both a size and at least one extent, there is nothing to
        // walk, so this is not treated as a volume.
        if (volume._catalog.LogicalSize <= 0 || volume._catalog.Extents.Count == 0) return null;

        volume.AddOverflowExtents(volume._catalog, CatalogFileId);

        var catalogHeaderNode = volume.ReadNode(volume._catalog, 0, 512);
        // Node kind 1 marks the header node. Without it there is no catalog B-tree to read.
        if (catalogHeaderNode is null || (sbyte)catalogHeaderNode[8] != 0x01)
            return null;

        AuditLog.Info("scan",
            $"{volume.Kind} volume on {reader.DevicePath}{(volumeOffset > 0 ? $" (inside an HFS wrapper at {volumeOffset:N0})" : "")}: {blockSize:N0} B blocks, {volume.TotalBlocks:N0} blocks, {volume.FileCount:N0} files, {volume.FolderCount:N0} folders.");

        return volume;
    }

    private static Fork ParseFork(byte[] b, int at)
    {
        var extents = new List<(uint Start, uint Count)>();
        for (var i = 0; i < 8; i++)
        {
            var start = U32(b, at + 16 + i * 8);
            var count = U32(b, at + 20 + i * 8);
            if (count == 0) break;
            extents.Add((start, count));
        }
        return new Fork((long)U64(b, at), extents);
    }

    /// <summary>
    /// Reads a fork's bytes by following its block map, or as many of them as its
    /// extents account for.
    /// </summary>
    private byte[] ReadFork(Fork fork, long position, int count)
    {
        var result = new byte[count];
        var wrote = 0;
        long forkOffset = 0;

        foreach (var (startBlock, blockCount) in fork.Extents)
        {
            var extentBytes = (long)blockCount * BlockSize;
            // This skips whole extents that end before the requested position. forkOffset tracks
            // the fork byte where each extent begins.
            if (position + wrote >= forkOffset + extentBytes)
            {
                forkOffset += extentBytes;
                continue;
            }

            var start = position + wrote - forkOffset;
            while (wrote < count && start < extentBytes)
            {
                var chunk = (int)Math.Min(count - wrote, extentBytes - start);
                var data = _reader.Read(VolumeOffset + (long)startBlock * BlockSize + start, chunk);
                // A short or failed read ends the copy. The caller gets the bytes gathered so far
                // and checks the length itself.
                if (data.Length == 0) return wrote == 0 ? [] : result[..wrote];
                Array.Copy(data, 0, result, wrote, data.Length);
                wrote += data.Length;
                start += data.Length;
            }
            if (wrote >= count) break;
            forkOffset += extentBytes;
        }

        // The result is shorter than count when the extents run out before count bytes.
        return wrote == count ? result : result[..wrote];
    }

    private byte[]? ReadNode(Fork tree, uint node, int nodeSize)
    {
        // ReadNode returns a node only if the whole node was read. Callers index into fixed
        // offsets without checking the length again.
        var data = ReadFork(tree, node * nodeSize, nodeSize);
        return data.Length == nodeSize ? data : null;
    }

    private TreeHeader? ReadHeader(Fork tree)
    {
        // The header record lies in the first 512 bytes, which is the smallest node size. That
        // lets the node size be read before it is known.
        var header = ReadNode(tree, 0, 512);
        if (header is null || (sbyte)header[8] != 0x01) return null;

        var nodeSize = U16(header, 32);
        if (nodeSize < 512 || (nodeSize & (nodeSize - 1)) != 0) return null;

        return new TreeHeader(U32(header, 16), U32(header, 24), nodeSize, U32(header, 36));
    }

    /// <summary>
    /// The records of a node as (offset, where its data begins, record end), read off
    /// the offset table at its tail.
    /// </summary>
    private static List<(int Offset, int KeyStart, int RecordEnd)> Records(byte[] node)
    {
        var count = U16(node, 10);
        var result = new List<(int, int, int)>(count);
        var size = node.Length;
        // Each record needs two bytes of offset table, so a count above half the node size comes
        // from a damaged node.
        if (count > size / 2) return result;

        for (var i = 0; i < count; i++)
        {
            var recordOffset = U16(node, size - 2 * (i + 1));
            // The next table entry, one slot nearer the front, marks where this record ends. For
            // the last record, that entry is the start of free space.
            var endOffset = U16(node, size - 2 * (i + 2));
            // Offsets below 14 would fall inside the node descriptor. Parsing stops at the first
            // bad entry rather than skipping it.
            if (recordOffset < 14 || recordOffset + 2 > size || endOffset <= recordOffset || endOffset > size)
                break;

            // A record's first two bytes are its key's length; the key runs to where
            // the record data does.
            var keyLength = U16(node, recordOffset);
            var keyEnd = recordOffset + 2 + keyLength;
            if (keyEnd > endOffset) break;

            result.Add((recordOffset, keyEnd, endOffset));
        }
        return result;
    }

    /// <summary>
    /// Adds the extents the extents-overflow tree records for a fork whose eight in
    /// its own record are spent. Only a run that begins where the fork's extents end
    /// is added.
    /// </summary>
    private void AddOverflowExtents(Fork fork, uint fileId, byte forkType = DataFork)
    {
        // A fork whose own eight extents already cover its logical size has nothing in the
        // overflow tree. Returning here avoids decoding that tree at all.
        if (fork.Extents.Sum(e => e.Count) * BlockSize >= fork.LogicalSize) return;
        // The extents file's own overflow can't be looked up through itself, so it is skipped
        // rather than recursed into.
        if (_extents.Extents.Count == 0 || fileId == ExtentsFileId) return;

        foreach (var (startBlock, extentRecords) in OverflowFor(fileId, forkType))
        {
            // Only past the blocks of the fork's own eight.
            if (startBlock != fork.Extents.Sum(e => e.Count)) continue;
            fork.Extents.AddRange(extentRecords);
        }
    }

    /// <summary>
    /// The overflow extents of one of a file's forks, keyed by where in that fork
    /// each run begins.
    /// </summary>
    private IEnumerable<(uint StartBlock, List<(uint Start, uint Count)> Extents)> OverflowFor(uint fileId,
        byte forkType)
    {
        if (_overflow is null)
        {
            _overflow = [];
            var header = ReadHeader(_extents);
            if (header is not null)
            {
                foreach (var leaf in LeafChain(_extents, header))
                {
                    foreach (var (offset, keyStart, recordEnd) in Records(leaf))
                    {
                        // Key: key length (2), fork type (1), pad (1), file id (4),
                        // start file block (4).
                        if (offset + 12 > leaf.Length || keyStart + 64 > leaf.Length) continue;
                        var type = leaf[offset + 2];
                        var id = U32(leaf, offset + 4);
                        var startBlock = U32(leaf, offset + 8);

                        var recordExtents = new List<(uint, uint)>();
                        for (var i = 0; i < 8; i++)
                        {
                            var start = U32(leaf, keyStart + i * 8);
                            var count = U32(leaf, keyStart + i * 8 + 4);
                            if (count == 0) break;
                            recordExtents.Add((start, count));
                        }
                        // One file can have several overflow records per fork, each starting
                        // further into the fork.
                        if (!_overflow.TryGetValue((id, type), out var list))
                            _overflow[(id, type)] = list = [];
                        list.Add((startBlock, recordExtents));
                    }
                }
            }
        }

        return _overflow.TryGetValue((fileId, forkType), out var result)
            ? result.OrderBy(i => i.StartBlock)
            : [];
    }

    /// <summary>
    /// The com.apple.decmpfs attributes of compressed files, read off the attributes
    /// B-tree, keyed by file id.
    /// </summary>
    private Dictionary<uint, byte[]>? _decmpfs;

    private Dictionary<uint, byte[]> DecmpfsAttributes()
    {
        if (_decmpfs is not null) return _decmpfs;
        _decmpfs = [];

        if (_attributes.LogicalSize <= 0 || _attributes.Extents.Count == 0) return _decmpfs;
        var header = ReadHeader(_attributes);
        if (header is null) return _decmpfs;

        foreach (var leaf in LeafChain(_attributes, header))
        {
            foreach (var (offset, keyStart, recordEnd) in Records(leaf))
            {
                // Attribute key: pad length (2), pad (2), file id (4), start block (4),
                // name length (2), name (UTF-16).
                if (offset + 14 > leaf.Length) continue;
                var id = U32(leaf, offset + 4);
                var nameLength = U16(leaf, offset + 12);
                // The name must end within the key. nameLength counts UTF-16 units, so it is
                // doubled to give bytes.
                if (offset + 14 + nameLength * 2 > keyStart) continue;
                if (nameLength != "com.apple.decmpfs".Length) continue;
                if (Encoding.BigEndianUnicode.GetString(leaf, offset + 14, nameLength * 2)
                    != "com.apple.decmpfs") continue;

                // Record: record type (4), reserved (8) — then inline data or a fork.
                if (keyStart + 16 > recordEnd) continue;
                var recordType = U32(leaf, keyStart);

                if (recordType == 0x10) // inline data
                {
                    var length = (int)U32(leaf, keyStart + 12);
                    // Inline data must fit in what is left of the record after its 16-byte head.
                    if (length > 0 && length <= recordEnd - keyStart - 16)
                        _decmpfs[id] = leaf[(keyStart + 16)..(keyStart + 16 + length)];
                }
                else if (recordType == 0x20 && keyStart + 88 <= recordEnd) // fork record
                {
                    var fork = ParseFork(leaf, keyStart + 8);
                    // Fork-held attributes are read only below 16 MiB. This keeps one bad size
                    // from allocating a large buffer.
                    if (fork.LogicalSize > 0 && fork.LogicalSize < 16 << 20)
                        _decmpfs[id] = ReadFork(fork, 0, (int)fork.LogicalSize);
                }
            }
        }

        AuditLog.Info("scan", $"{Kind} attributes: {_decmpfs.Count:N0} compressed files described.");
        return _decmpfs;
    }

    /// <summary>
    /// The leaf nodes reachable from a tree's first leaf by following the forward
    /// links. The links of a deleted file's nodes are not maintained once their room
    /// is reused, so this may stop short.
    /// </summary>
    private IEnumerable<byte[]> LeafChain(Fork tree, TreeHeader header)
    {
        var seen = new HashSet<uint>();
        uint node = header.FirstLeaf;
        // The conditions are tested in order. The node is added to seen before the range check, so
        // a repeated node ends the walk.
        while (node != 0 && seen.Add(node) && node < header.TotalNodes)
        {
            var data = ReadNode(tree, node, header.NodeSize);
            if (data is null || (sbyte)data[8] != NodeLeaf) yield break;
            yield return data;
            node = U32(data, 0);
        }
    }

    /// <summary>
    /// Walks the catalog file and yields live and deleted files.
    ///
    /// <para>
    /// Two sources: the leaf nodes reachable from the first leaf by following their
    /// links, and the whole catalog file read node by node for leaves the chain does
    /// not reach, looking for files not found the first way. The folder records of
    /// the linked leaves are used to path every file found.
    /// </para>
    /// </summary>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]> onProgress,
        CancellationToken cancellation, bool includeExisting)
    {
        var header = ReadHeader(_catalog);
        if (header is null) yield break;

        var leaves = new List<CatalogEntry>();
        var visited = new HashSet<uint>();
        var seen = new HashSet<uint>();

        // Source 1: the link chain.
        var node = header.FirstLeaf;
        // The seen set stops a looping forward link. The TotalNodes bound stops a link that points
        // past the tree.
        while (node != 0 && node < header.TotalNodes && seen.Add(node))
        {
            cancellation.ThrowIfCancellationRequested();
            var data = ReadNode(_catalog, node, header.NodeSize);
            if (data is null || (sbyte)data[8] != NodeLeaf) break;

            visited.Add(node);
            // Progress is reported as the node's byte offset within the catalog file, along with
            // its 14-byte descriptor and two further bytes.
            onProgress(node * header.NodeSize, data[..16]);
            leaves.AddRange(ParseLeaf(data));
            node = U32(data, 0);
        }

        // Folders, by id, for the parents of everything above.
        var folders = leaves.Where(e => e.Type == RecordFolder)
            .GroupBy(e => e.Id)
            .ToDictionary(g => g.Key, g => g.First());
        // This counts file records found through the link chain only, not through the node scan.
        LastWalkFileRecords = leaves.Count(e => e.Type == RecordFile);
        var files = leaves.Where(e => e.Type == RecordFile)
            .Select(e => e.Id).ToHashSet();

        // The root folder's catalog name is the volume label.
        if (folders.TryGetValue(RootFolderId, out var root)) Label = root.Name;

        // The folder holding files' inodes, and hard-link records pointing at one.
        var privateFolder = leaves.FirstOrDefault(e =>
            e.Type == RecordFolder && e.Parent == RootFolderId && e.Name == PrivateDataFolder);
        var inodeById = new Dictionary<uint, CatalogEntry>();
        if (privateFolder is not null)
        {
            foreach (var e in leaves.Where(e =>
                         e.Type == RecordFile && e.Parent == privateFolder.Id &&
                         e.Name.StartsWith("iNode", StringComparison.Ordinal)))
            {
                // "iNode" is five characters, and the rest of the name is the decimal inode
                // number. If a number appears twice, the first entry found is kept.
                if (uint.TryParse(e.Name.AsSpan(5), out var number)) inodeById.TryAdd(number, e);
            }
        }

        int liveFiles = 0, deletedFiles = 0, compressed = 0, compressedUnsupported = 0;

        if (includeExisting)
        {
            foreach (var entry in leaves.Where(e => e.Type == RecordFile))
            {
                cancellation.ThrowIfCancellationRequested();
                // Files in the private folder are the hard-link targets themselves. They are
                // reached through their links instead, under the links' names and paths.
                if (privateFolder is not null && entry.Parent == privateFolder.Id) continue; // its inodes
                if (entry.Parent == RootFolderId &&
                    entry.Name is ".journal" or ".journal_info_block") continue;

                var path = PathOf(entry.Parent, folders);
                if (path is null) continue; // under a directory macOS keeps for itself

                var record = entry.Record;
                // In a hard-link record, the word at offset 44 holds the number that the iNode
                // entries are keyed by. The inode's record then supplies the forks and flags.
                if (IsHardLink(record) && inodeById.TryGetValue(U32(record, 44), out var inode))
                    record = inode.Record;

                // UF_COMPRESSED in the owner flags: the file is compressed; an empty data
                // fork alongside it says it is decmpfs in the attributes tree
                if ((record[41] & 0x20) != 0 && U64(record, 88) == 0)
                {
                    var built = BuildCompressed(entry, record, path, nextId);
                    if (built is null) continue;
                    compressed++;
                    if (built.Confidence == RecoveryConfidence.Partial) compressedUnsupported++;
                    liveFiles++;
                    yield return built;
                    continue;
                }

                var live = BuildFile(entry, record, path, live: true, nextId);
                if (live is null) continue;
                liveFiles++;
                yield return live;
            }
        }

        // Source 2: the whole catalog file, for leaves the chain no longer reaches.
        LoadAllocation();
        var totalBytes = _catalog.LogicalSize;
        // Only nodes whose bytes the mapped extents actually hold are scanned. Any tail the
        // extents don't cover can't be read.
        var covered = Math.Min(totalBytes, _catalog.Extents.Sum(e => e.Count) * BlockSize);
        // This is the number of whole nodes in the covered bytes. For example, 8 MiB covered with
        // 8 KiB nodes gives 1,024 nodes, further capped at the header's node count. Node 0 is the
        // header, so the scan starts at 1.
        var nodeCount = Math.Min(header.TotalNodes, covered / header.NodeSize);

        for (var n = 1u; n < nodeCount; n++)
        {
            if (visited.Contains(n)) continue;
            cancellation.ThrowIfCancellationRequested();
            var data = ReadNode(_catalog, n, header.NodeSize);
            // Only nodes of kind leaf at height 1 count. Free or reused room rarely passes both
            // checks, though a node that once was a leaf still can.
            if (data is null || (sbyte)data[8] != NodeLeaf || data[9] != 1) continue;

            foreach (var entry in ParseLeaf(data))
            {
                // An id already found live, or already yielded from an earlier node, is skipped.
                // This keeps stale copies of a record from being reported twice.
                if (entry.Type != RecordFile || files.Contains(entry.Id)) continue;

                // A deleted file whose parent folder is no longer linked still gets a placeholder
                // path.
                var path = PathOf(entry.Parent, folders) ?? "[folder no longer named]";
                var recovered = BuildFile(entry, entry.Record, path, live: false, nextId);
                if (recovered is null) continue;

                files.Add(entry.Id);
                deletedFiles++;
                yield return recovered;
            }
        }

        AuditLog.Info("scan",
            $"{Kind} catalog walk finished: {leaves.Count:N0} records, {liveFiles:N0} live files, {deletedFiles:N0} deleted files from unlinked catalog nodes" +
            (compressed > 0 ? $"; {compressed:N0} of the live files are macOS-compressed, {compressedUnsupported:N0} with a compression this version does not decode." : "."));
    }

    /// <summary>
    /// The folder and file records of a catalog leaf node.
    /// </summary>
    private List<CatalogEntry> ParseLeaf(byte[] node)
    {
        var result = new List<CatalogEntry>();
        foreach (var (offset, keyStart, recordEnd) in Records(node))
        {
            // HFSPlusCatalogKey: key length (2), parent folder id (4), name
            // (length-prefixed UTF-16). The record: type (2), flags (2),
            // reserved (4), id (4), ... and for a file, the two forks.
            if (offset + 8 > node.Length || keyStart + 2 > recordEnd) continue;

            var parent = U32(node, offset + 2);
            var nameLength = U16(node, offset + 6);
            // The name is stored in UTF-16 units. A name that runs past the key is damaged and
            // skipped.
            if (offset + 8 + nameLength * 2 > keyStart) continue;
            var name = Encoding.BigEndianUnicode.GetString(node, offset + 8, nameLength * 2);

            var type = (short)U16(node, keyStart);
            // A folder record needs 88 bytes and a file record 248 before any fixed offset in it
            // is read. That covers both forks, which end at 88 + 80 + 80.
            if (type == RecordFolder && keyStart + 88 <= recordEnd)
                result.Add(new CatalogEntry(parent, name, type, U32(node, keyStart + 8),
                    node[keyStart..recordEnd]));
            else if (type == RecordFile && keyStart + 248 <= recordEnd)
                result.Add(new CatalogEntry(parent, name, type, U32(node, keyStart + 8),
                    node[keyStart..recordEnd]));
        }
        return result;
    }

    private static bool IsHardLink(byte[] record) =>
        // File Type and File Creator: hlnk / hfs+ for a hard link to an inode
        Encoding.ASCII.GetString(record, 48, 4) == "hlnk" &&
        Encoding.ASCII.GetString(record, 52, 4) == "hfs+";

    private static string? PathOf(uint folder, Dictionary<uint, CatalogEntry> folders)
    {
        var parts = new List<string>();
        var seen = new HashSet<uint>();

        for (; ; )
        {
            // Folder id 1 is the root's parent, so reaching it also ends the walk.
            if (folder == RootFolderId || folder == 1 /* parent of the root */) break;
            // A cycle in parent links, or more than 128 levels, gives a marker string instead of
            // looping.
            if (!seen.Add(folder) || parts.Count > 128) return "[unresolved]";
            if (!folders.TryGetValue(folder, out var f))
                return "[folder no longer named]" +
                       (parts.Count == 0 ? "" : "\\" + string.Join('\\', Enumerable.Reverse(parts)));
            // A null result tells the caller to drop the file, because it lives under a folder the
            // system keeps hidden.
            if (f.Name.StartsWith('\0') || f.Name == ".HFS+ Private Directory Data\r") return null;
            // Names may contain '/', which is shown as ':'. '\' is the separator used in paths
            // here.
            parts.Add(f.Name.Replace('/', ':'));
            folder = f.Parent;
        }

        parts.Reverse();
        return string.Join('\\', parts);
    }

    /// <summary>
    /// A macOS-compressed file, described from the catalog data fork it leaves at
    /// zero, its resource fork and the attributes B-tree.
    /// </summary>
    private RecoverableFile? BuildCompressed(CatalogEntry entry, byte[] record, string path,
        Func<int> nextId)
    {
        var fileId = U32(record, 8);

        if (!DecmpfsAttributes().TryGetValue(fileId, out var xattr) ||
            Decmpfs.ParseHeader(xattr) is not { } header)
        {
            return new RecoverableFile
            {
                Id = nextId(), Name = entry.Name.Replace('/', ':'), OriginalPath = @"\" + path,
                DataOffset = 0, SizeInBytes = 0,
                Modified = U32(record, 16) is var m and not 0 ? MacEpoch.AddSeconds(m).ToLocalTime() : null,
                Exists = true, Method = DiscoveryMethod.FileSystemRecord,
                Confidence = RecoveryConfidence.Partial,
                ConfidenceReasons =
                [
                    $"A live file, listed in the {Kind} catalog. macOS stored it compressed, but its compression attribute is missing or damaged, so its size and content cannot be read.",
                ],
            };
        }

        // A decmpfs header with no uncompressed size describes nothing to recover.
        if (header.LogicalSize <= 0) return null;

        // The resource fork starts at offset 168, right after the 80-byte data fork at 88.
        var resource = ParseFork(record, 168);
        AddOverflowExtents(resource, fileId, ResourceFork);

        var extents = new List<DataExtent>();
        var remaining = resource.LogicalSize;
        foreach (var (start, count) in resource.Extents)
        {
            if (remaining <= 0) break;
            // An extent reaching past the volume's last block means the record can't be mapped, so
            // no file is built.
            if ((long)(start + count) > TotalBlocks) return null;
            var length = Math.Min((long)count * BlockSize, remaining);
            extents.Add(new DataExtent(VolumeOffset + (long)start * BlockSize, length));
            remaining -= length;
        }

        var usesResourceFork = Decmpfs.UsesResourceFork(header.Type);
        var decodable = Decmpfs.IsSupported(header.Type) &&
                        (!usesResourceFork || resource.LogicalSize > 0 && remaining <= 0);

        var reasons = new List<string>
        {
            $"A live file, listed in the {Kind} catalog. macOS stored it compressed — {Decmpfs.Describe(header.Type)} — and it is decoded as it is recovered.",
        };

        RecoveryConfidence confidence;
        if (!decodable)
        {
            reasons.Add(Decmpfs.IsSupported(header.Type)
                ? "Its resource fork, where the compressed data is, could not be fully mapped, so it cannot be decoded."
                : $"Compression type {header.Type} is not decoded by this version, so the file's content cannot be recovered yet.");
            confidence = RecoveryConfidence.Partial;
        }
        else if (header.Type is 11 or 12)
        {
            // LZFSE types are rated Good rather than Excellent because decoding can stop partway
            // through the file.
            reasons.Add("LZFSE is decoded where macOS stored its blocks raw or as LZVN; if an entropy-coded block is met, recovery stops there and says the file is partial.");
            confidence = RecoveryConfidence.Good;
        }
        else
        {
            confidence = RecoveryConfidence.Excellent;
        }

        return new RecoverableFile
        {
            Id = nextId(),
            Name = entry.Name.Replace('/', ':'),
            OriginalPath = @"\" + path,
            DataOffset = extents.Count > 0 ? extents[0].Offset : 0,
            SizeInBytes = header.LogicalSize,
            Extents = usesResourceFork ? extents : [],
            Compression = new CompressedContent
            {
                Type = header.Type,
                Payload = usesResourceFork ? [] : header.Payload,
                SourceLength = usesResourceFork ? resource.LogicalSize : 0,
            },
            Modified = U32(record, 16) is var modified and not 0 ? MacEpoch.AddSeconds(modified).ToLocalTime() : null,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons,
        };
    }

    private RecoverableFile? BuildFile(CatalogEntry entry, byte[] record, string path, bool live,
        Func<int> nextId)
    {
        var fork = ParseFork(record, 88);
        // A file with no data bytes, or no extents, yields no entry at all.
        if (fork.LogicalSize <= 0 || fork.Extents.Count == 0) return null;

        AddOverflowExtents(fork, U32(record, 8));

        var extents = new List<DataExtent>();
        var remaining = fork.LogicalSize;
        long totalBlocks = 0;
        long blocksNowUsed = 0;
        long blocksWalked = 0;

        foreach (var (startBlock, blockCount) in fork.Extents)
        {
            if (remaining <= 0) break;
            // A run ending beyond TotalBlocks can't be mapped, so the record is dropped rather
            // than rated.
            if ((long)(startBlock + blockCount) > TotalBlocks) return null;

            var length = Math.Min((long)blockCount * BlockSize, remaining);
            extents.Add(new DataExtent(VolumeOffset + (long)startBlock * BlockSize, length));
            remaining -= length;

            if (!live)
            {
                // This rounds up to whole blocks. With 4,096-byte blocks, a 5,000-byte tail counts
                // as 2 blocks.
                var blocks = (length + BlockSize - 1) / BlockSize;
                // The bitmap is capped at what LoadAllocation read. Blocks past its end are not
                // counted, and blocksWalked stops the count once as many blocks as the bitmap
                // holds have been checked.
                var end = Math.Min(startBlock + blocks, _allocation.Length * 8L);
                for (var b = startBlock; b < end && blocksWalked < _allocation.Length * 8L; b++, blocksWalked++)
                {
                    if (IsBlockInUse(b)) blocksNowUsed++;
                }
                totalBlocks += blocks;
            }
        }

        var reasons = new List<string>();
        RecoveryConfidence confidence;

        if (live)
        {
            reasons.Add($"A live file, listed in the {Kind} catalog with its name, size and the extents of its data fork.");
            if (remaining > 0)
            {
                reasons.Add($"Its extents account for {fork.LogicalSize - remaining:N0} of its {fork.LogicalSize:N0} bytes; the rest could not be mapped.");
                confidence = RecoveryConfidence.Partial;
            }
            else
            {
                reasons.Add(extents.Count > 1
                    ? $"Its {extents.Count:N0} fragments are reassembled in order."
                    : "It is stored in one piece.");
                confidence = RecoveryConfidence.Excellent;
            }
        }
        else
        {
            reasons.Add($"A deleted file's catalog record, still held in a node of the {Kind} catalog that the tree no longer links.");
            if (blocksNowUsed > 0 || remaining > 0)
            {
                reasons.Add(blocksNowUsed > 0
                    ? $"{blocksNowUsed:N0} of its {totalBlocks:N0} blocks have since been given to other files, so that much of it is gone."
                    : "Its extents do not cover the whole file.");
                confidence = RecoveryConfidence.Partial;
            }
            else
            {
                reasons.Add($"All {totalBlocks:N0} of its blocks are still free, so nothing has overwritten it.");
                confidence = RecoveryConfidence.Good;
            }
        }

        var modified = U32(record, 16);

        return new RecoverableFile
        {
            Id = nextId(),
            Name = entry.Name.Replace('/', ':'),
            OriginalPath = @"\" + path,
            DataOffset = extents[0].Offset,
            SizeInBytes = fork.LogicalSize,
            Modified = modified != 0 ? MacEpoch.AddSeconds(modified).ToLocalTime() : null,
            Extents = extents,
            Exists = live,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons,
        };
    }

    // Fork types in the extents-overflow key, and UF_COMPRESSED in the owner flags of
    // a file record's BSD info
    private const byte DataFork = 0x00;
    private const byte ResourceFork = 0xFF;
    private const byte UfCompressed = 0x20;

    // The extents-overflow tree, decoded lazily when needed. Keyed by (file id, fork
    // type), with the runs of each overflow record grouped by where in the fork
    // their first block falls.
    private Dictionary<(uint FileId, byte ForkType), List<(uint StartBlock,
        List<(uint Start, uint Count)> Extents)>>? _overflow;

    private void LoadAllocation()
    {
        if (_allocation.Length != 0 || _allocationFile.LogicalSize <= 0) return;

        // At most 256 MiB of bitmap is read. Blocks beyond that read as free in IsBlockInUse.
        var size = (int)Math.Min(_allocationFile.LogicalSize, 256 << 20);
        _allocation = ReadFork(_allocationFile, 0, size);
    }

    private bool IsBlockInUse(long block)
    {
        var byteIndex = block / 8;
        if (byteIndex < 0 || byteIndex >= _allocation.Length) return false;
        // Bits are taken most significant first. Block 0 is bit 0x80 of byte 0 and block 9 is bit
        // 0x40 of byte 1.
        return (_allocation[byteIndex] & (0x80 >> (int)(block % 8))) != 0;
    }

    private static ushort U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at));
    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
    private static ulong U64(byte[] b, int at) => BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(at));
}
