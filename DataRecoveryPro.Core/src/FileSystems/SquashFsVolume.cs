using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Images;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// A read-only reader for a <b>SquashFS 4</b> filesystem — the compressed read-only system
/// that Linux LiveCDs, SteamOS, embedded routers, NAS boxes, Raspberry Pi and <b>every
/// AppImage</b> use.
///
/// AppImage is the point of it. An AppImage is a compressed SquashFS with a few KB of ELF
/// runtime stuck in front; AppImageKit finds the filesystem by scanning for the <c>hsqs</c>
/// magic and mounts it at that offset (<see cref="Devices.AppImage"/>). So the same walk
/// recovers the files of a wiped AppImage — their real names, their real sizes, in the
/// directory tree, with their blocks — and it handles every block-size: a layer built with
/// 4 KB blocks, or the stock 128 KB, reads the same.
///
/// Everything is a byte range on the device. The superblock fixes the table offsets; the
/// inode table holds every node by (block, offset); the directory table holds the tree; a
/// file is <b>block list then fragment</b>. Metadata is stored in 8 KB blocks, each
/// compressed or not under a two-byte header.
///
/// Two traps the format sets deliberately:
/// - Inode numbers are <b>reused</b> as directory positions, so they cannot be a
///   cycle guard. Only the eight-byte <b>root reference</b> can recur.
/// - A file's <b>last block may be a fragment</b>: mksquashfs packs many small tails into
///   shared fragment blocks. A seven-byte AppImage stored as a fragment reads its
///   <c>AI\x02</c> only because the fragment is taken into account.
///
/// gzip blocks are zlib streams; LZ4 goes through the ZFS reader's block decoder, and the
/// LZMA, xz, LZO and Zstandard decoders of the image readers are reused here.
/// </summary>
public sealed class SquashFsVolume
{
    // ------------------------------------------------------------------ superblock

    private const uint Magic = 0x73717368; // "hsqs"

    private readonly ISectorReader _reader;
    private long _inodeTable;
    private long _directoryTable;
    private long _fragmentTable;
    private ulong _rootInode;
    private uint _fragments;

    private SquashFsVolume(ISectorReader reader) => _reader = reader;

    public string Kind => $"SquashFS ({CodecName(Compression)})";
    public int BlockSize { get; private init; }
    public int Compression { get; private init; }
    public long BytesUsed { get; private init; }
    public uint InodeCount { get; private init; }
    public DateTime? Created { get; private init; }
    public long DeclaredLength => BytesUsed;

    /// <summary>
    /// The type of a compressed file — the payload carries the codec, the block size, the
    /// on-disk position of each block and where its fragment tail lives, everything
    /// <see cref="ReadFile"/> needs to recover the file.
    /// </summary>
    public const int BlockListType = 1020;

    internal const int Gzip = 1, LzmaCodec = 2, Lzo = 3, Xz = 4, Lz4 = 5, Zstd = 6;

    internal static string CodecName(int codec) => codec switch
    {
        Gzip => "gzip",
        LzmaCodec => "LZMA",
        Lzo => "LZO",
        Xz => "xz",
        Lz4 => "LZ4",
        Zstd => "Zstandard",
        _ => $"compression {codec}",
    };

    /// <summary>Whether the device starts with a SquashFS magic, in either byte order.</summary>
    public static bool HasMagic(ISectorReader reader)
    {
        byte[] s = reader.Read(0, 4);
        if (s.Length < 4) return false;
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(s);
        return magic == Magic || magic == 0x68737173; // "sqsh" — big-endian SquashFS
    }

    /// <summary>
    /// A filesystem whose magic is there but which this version of the reader cannot read,
    /// with the reason that will be shown to the user — or <b>null</b> when it is readable.
    /// Older versions are recognised, not missed, and a Deep Scan still finds their files
    /// by content.
    /// </summary>
    public static string? Unsupported(ISectorReader reader)
    {
        byte[] s = reader.Read(0, 96);
        if (s.Length < 96) return null;
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(s);
        if (magic == 0x68737173) // "sqsh" — big-endian SquashFS
            return "A big-endian SquashFS (version 3 or earlier). It is recognised, but this "
                 + "version reads only SquashFS 4; a Deep Scan finds its files by content.";
        if (magic != Magic) return null;

        int version = BinaryPrimitives.ReadUInt16LittleEndian(s.AsSpan(28));
        if (version != 4)
            return $"SquashFS version {version}. It is recognised, but this version reads only "
                 + "SquashFS 4; a Deep Scan finds its files by content.";

        int compression = BinaryPrimitives.ReadUInt16LittleEndian(s.AsSpan(20));
        if (compression is < Gzip or > Zstd)
            return $"SquashFS compressed with an unknown method (number {compression}). It is "
                 + "recognised, but cannot be read; a Deep Scan finds its files by content.";
        return null;
    }

    public static SquashFsVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        byte[] s = reader.Read(0, 96);
        if (s.Length < 96 || BinaryPrimitives.ReadUInt32LittleEndian(s) != Magic) return null;
        if (BinaryPrimitives.ReadUInt16LittleEndian(s.AsSpan(28)) != 4) return null;

        uint blockSize = BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(12));
        int blockLog = BinaryPrimitives.ReadUInt16LittleEndian(s.AsSpan(22));
        // The block size must be a power of two from 4 KB to 1 MB and agree with its stored log2,
        // which rejects most random matches of the magic.
        if (blockSize is < 4096 or > 1048576 || 1 << blockLog != blockSize) return null;
        int compression = BinaryPrimitives.ReadUInt16LittleEndian(s.AsSpan(20));
        if (compression is < Gzip or > Zstd) return null;

        long bytesUsed = (long)BinaryPrimitives.ReadUInt64LittleEndian(s.AsSpan(40));
        long inodeTable = (long)BinaryPrimitives.ReadUInt64LittleEndian(s.AsSpan(64));
        long dirTable = (long)BinaryPrimitives.ReadUInt64LittleEndian(s.AsSpan(72));
        long fragTable = (long)BinaryPrimitives.ReadUInt64LittleEndian(s.AsSpan(80));
        // The tables must lie after the 96-byte superblock and in order, and the filesystem may
        // run up to 4 KB past the device's end; a length of 0 means the device length is unknown
        // and is not checked.
        if (bytesUsed < 96 || inodeTable < 96 || dirTable < inodeTable || dirTable > bytesUsed
            || (reader.Length > 0 && bytesUsed > reader.Length + 4096)) return null;

        uint mkfsTime = BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(8));
        var volume = new SquashFsVolume(reader)
        {
            BlockSize = (int)blockSize,
            Compression = compression,
            BytesUsed = bytesUsed,
            InodeCount = BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(4)),
            Created = mkfsTime == 0 ? null
                : DateTimeOffset.FromUnixTimeSeconds(mkfsTime).LocalDateTime,
        };
        volume._inodeTable = inodeTable;
        volume._directoryTable = dirTable;
        volume._fragmentTable = fragTable;
        volume._rootInode = BinaryPrimitives.ReadUInt64LittleEndian(s.AsSpan(32));
        volume._fragments = BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(16));

        // The root must be a directory, and the inode table must hold it.
        try
        {
            var root = volume.ReadInode(volume._rootInode);
            if (root == null || !root.IsDirectory) return null;
        }
        catch (InvalidDataException) { return null; }

        AuditLog.Info("scan", $"{volume.Kind} on {reader.DevicePath}: {blockSize / 1024:N0} KB blocks, {volume.InodeCount:N0} inodes, {bytesUsed:N0} bytes.");
        return volume;
    }

    // ------------------------------------------------------------------ metadata

    private const int MetadataSize = 8192;
    private readonly Dictionary<long, (byte[] Data, long Next)> _metadata = new();

    private (byte[] Data, long Next) Metadata(long at)
    {
        if (_metadata.TryGetValue(at, out var cached)) return cached;
        byte[] header = _reader.Read(at, 2);
        if (header.Length < 2) throw new InvalidDataException("A SquashFS metadata block could not be read.");

        // The top bit set means stored RAW — the writer keeps whatever is smaller.
        ushort raw = BinaryPrimitives.ReadUInt16LittleEndian(header);
        int length = raw & 0x7FFF;
        // A compressed block may be somewhat larger than its 8 KB output, so a little slack is
        // allowed above MetadataSize.
        if (length == 0 || length > MetadataSize + 64) throw new InvalidDataException("A SquashFS metadata block has an impossible length.");
        byte[] payload = _reader.Read(at + 2, length);
        if (payload.Length < length) throw new InvalidDataException("A SquashFS metadata block could not be read.");

        byte[] data = (raw & 0x8000) != 0
            ? payload
            : Decode(Compression, payload, MetadataSize)
              ?? throw new InvalidDataException("A SquashFS metadata block does not decompress.");
        // Clearing the cache wholesale past 4096 blocks caps memory at about 32 MB of decompressed
        // metadata.
        if (_metadata.Count > 4096) _metadata.Clear();
        // The cache key is the block's device position, and Next is where the following metadata
        // block's header starts: 2 header bytes plus the stored length.
        return _metadata[at] = (data, at + 2 + length);
    }

    /// <summary>Reads <paramref name="count"/> bytes of the metadata stream from a reference's byte.</summary>
    private byte[] ReadMetadata(ref long block, ref int offset, int count)
    {
        var data = new byte[count];
        int read = 0;
        while (read < count)
        {
            (byte[] block0, long next) = Metadata(block);
            // An offset past the end of this block carries into the next one, so a reference whose
            // offset lies beyond a short block still lands on the right byte.
            if (offset >= block0.Length) { offset -= block0.Length; block = next; continue; }
            int take = Math.Min(count - read, block0.Length - offset);
            Array.Copy(block0, offset, data, read, take);
            read += take; offset += take;
            // Moving on only when more bytes are still wanted leaves block and offset at the end
            // of the current block when a read ends exactly there.
            if (offset == block0.Length && read < count) { block = next; offset = 0; }
        }
        return data;
    }

    private sealed record Inode(int Type, uint Mtime, long StartBlock, long FileSize,
        uint Fragment, uint FragmentOffset, uint[] Blocks, uint DirStart, int DirOffset)
    {
        /// <summary>
        /// Types 1 and 8 are the basic and extended directory; 2 and 9 are the basic and extended
        /// regular file.
        /// </summary>
        public bool IsDirectory => Type is 1 or 8;
        public bool IsRegular => Type is 2 or 9;
    }

    private Inode? ReadInode(ulong reference)
    {
        // An inode reference is a 48-bit block offset relative to the inode table in the high bits
        // and a byte offset inside the decompressed 8 KB block in the low 16 bits.
        long block = _inodeTable + (long)(reference >> 16);
        int offset = (int)(reference & 0xFFFF);
        if (offset >= MetadataSize) return null;

        byte[] head = ReadMetadata(ref block, ref offset, 16);
        int type = BinaryPrimitives.ReadUInt16LittleEndian(head);
        uint mtime = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(8));

        switch (type)
        {
            case 1: // directory
            {
                byte[] b = ReadMetadata(ref block, ref offset, 16);
                uint start = BinaryPrimitives.ReadUInt32LittleEndian(b);
                int size = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(8));
                int dirOffset = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(10));
                return new Inode(type, mtime, 0, size, NoFragment, 0, [], start, dirOffset);
            }
            case 8: // extended directory
            {
                byte[] b = ReadMetadata(ref block, ref offset, 24);
                uint count = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4));
                uint start = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(8));
                int dirOffset = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(18));
                return new Inode(type, mtime, 0, count, NoFragment, 0, [], start, dirOffset);
            }
            case 2: // file, 32-bit
            case 9: // file, 64-bit
            {
                long start; long size; uint fragment; uint fragmentOffset;
                if (type == 2)
                {
                    byte[] b = ReadMetadata(ref block, ref offset, 16);
                    start = BinaryPrimitives.ReadUInt32LittleEndian(b);
                    fragment = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4));
                    fragmentOffset = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(8));
                    size = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(12));
                }
                else
                {
                    byte[] b = ReadMetadata(ref block, ref offset, 40);
                    start = (long)BinaryPrimitives.ReadUInt64LittleEndian(b);
                    size = (long)BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(8));
                    fragment = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(28));
                    fragmentOffset = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(32));
                }
                // A start offset past the end of the filesystem rejects the inode rather than
                // reading outside it.
                if (size < 0 || start < 0 || (BytesUsed > 0 && start > BytesUsed)) return null;

                // The block list: one per whole block, the tail is in the fragment.
                long blocks = fragment == NoFragment ? (size + BlockSize - 1) / BlockSize : size / BlockSize;
                // Capping the count keeps the array and the count * 4 read length in range;
                // 4,194,304 entries is a 16 MB list.
                if (blocks > 4194304) return null;
                // For a file with a fragment, the whole blocks are floor(size / blocksize):
                // 300,000 bytes at 128 KB blocks gives 2 listed blocks and a 37,856-byte tail in
                // the fragment. Without a fragment the count rounds up and the last block holds
                // the tail.
                byte[] list = ReadMetadata(ref block, ref offset, (int)blocks * 4);
                var sizes = new uint[blocks];
                for (int i = 0; i < blocks; i++) sizes[i] = BinaryPrimitives.ReadUInt32LittleEndian(list.AsSpan(i * 4));
                return new Inode(type, mtime, start, size, fragment, fragmentOffset, sizes, 0, 0);
            }
            default:
                return new Inode(type, mtime, 0, 0, NoFragment, 0, [], 0, 0);
        }
    }

    private const uint NoFragment = 0xFFFFFFFF;

    /// <summary>
    /// This bit in a block's size word marks the block as stored uncompressed; the low bits are its
    /// length on the device.
    /// </summary>
    private const uint Stored = 0x01000000;

    /// <summary>Locates entry <paramref name="index"/> of the fragment table.</summary>
    private (long Start, uint Size)? Fragment(uint index)
    {
        if (index >= _fragments || _fragmentTable <= 0) return null;
        // Each fragment-table entry is an 8-byte pointer to a metadata block holding 512 entries
        // of 16 bytes each, so 8 KB; index 1,000 is pointer 1, byte 488 * 16.
        long pair = index / 512;
        byte[] entry = _reader.Read(_fragmentTable + pair * 8, 8);
        if (entry.Length < 8) return null;
        long block = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry);
        int offset = (int)(index % 512) * 16;
        byte[] f = ReadMetadata(ref block, ref offset, 16);
        return ((long)BinaryPrimitives.ReadUInt64LittleEndian(f), BinaryPrimitives.ReadUInt32LittleEndian(f.AsSpan(8)));
    }

    // ------------------------------------------------------------------ directories

    /// <summary>The entries of a directory: header, then name and inode per entry.</summary>
    private IEnumerable<(string Name, ulong Reference)> Entries(Inode dir)
    {
        // A directory's size counts three bytes more than its listing holds, so three are taken
        // off before reading; a size of 3 or less means no entries.
        long read = dir.FileSize - 3;
        if (read <= 0) yield break;
        long block = _directoryTable + dir.DirStart;
        int offset = dir.DirOffset;
        long done = 0;
        while (done + 12 <= read)
        {
            byte[] head = ReadMetadata(ref block, ref offset, 12);
            done += 12;
            // The header stores one less than the number of entries, so a stored 0 means one
            // entry.
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(head) + 1;
            uint start = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4));
            // More than 256 entries in one run cannot be valid, so the listing ends there.
            if (count > 256) yield break; // a run holds at most 256 entries
            for (uint i = 0; i < count && done + 8 <= read; i++)
            {
                byte[] e = ReadMetadata(ref block, ref offset, 8);
                // Name lengths are also stored minus one, so names run from 1 to 256 bytes.
                int size = BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(6)) + 1;
                if (size > 256) yield break;
                byte[] name = ReadMetadata(ref block, ref offset, size);
                done += 8 + size;
                // The entry's 16-bit offset joins the run header's start block into the same
                // reference layout that ReadInode takes.
                yield return (Encoding.UTF8.GetString(name), ((ulong)start << 16) | BinaryPrimitives.ReadUInt16LittleEndian(e));
            }
        }
    }

    // ------------------------------------------------------------------ untangling

    private const int MaxDepth = 64;
    private const int MaxEntries = 4000000;

    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]> onProgress,
        CancellationToken cancellation, bool includeExisting)
    {
        // Without includeExisting, nothing is listed.
        if (!includeExisting) yield break; // the tree is the file table; nothing of it survives a delete

        int files = 0, folders = 0, unreadable = 0;
        long entries = 0;
        var stack = new Stack<(Inode Inode, string Path, int Depth)>();
        // Only the root reference is put in the set before the walk, so a child that points back
        // at the root is never pushed again; each directory reference is then added as it is
        // pushed.
        var visited = new HashSet<ulong> { _rootInode };
        stack.Push((ReadInode(_rootInode)!, "", 0));

        while (stack.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            (Inode dir, string path, int depth) = stack.Pop();
            folders++;

            // A damaged run must not discard the entries that read before it: collect what
            // decodes, keep going.
            var found = new List<(string Name, ulong Reference)>();
            try
            {
                foreach (var entry in Entries(dir))
                {
                    found.Add(entry);
                    // After MaxEntries names across the whole walk, no more are collected.
                    if (++entries > MaxEntries) break;
                }
            }
            catch (InvalidDataException) { unreadable++; }

            foreach ((string name, ulong reference) in found)
            {
                cancellation.ThrowIfCancellationRequested();
                string safe = name.Replace('\\', '_').Replace('/', '_');
                // A directory named "." or ".." would otherwise join as the current folder
                // and let a later sibling overwrite this file's data.
                if (safe.Length == 0 || safe == "." || safe == "..") continue;

                Inode? inode;
                try { inode = ReadInode(reference); }
                catch (InvalidDataException) { unreadable++; continue; }
                if (inode == null) { unreadable++; continue; }

                string entryPath = path.Length == 0 ? safe : path + "\\" + safe;

                if (inode.IsDirectory)
                {
                    // Past MaxDepth, deeper folders are not entered, which bounds the stack.
                    if (depth < MaxDepth && visited.Add(reference))
                        stack.Push((inode, entryPath, depth + 1));
                    continue;
                }
                if (!inode.IsRegular) continue;

                // Reports the file's start block with an empty buffer, as progress only.
                onProgress(inode.StartBlock, []);
                RecoverableFile? file = Build(safe, path, inode, nextId);
                if (file != null) { files++; yield return file; }
                else unreadable++;
            }
        }
        AuditLog.Info("scan", $"{Kind} walk finished: {folders:N0} folders, {files:N0} files"
            + (unreadable > 0 ? $", {unreadable:N0} entries whose records could not be read" : "") + ".");
    }

    /// <summary>
    /// A regular file as extents: one per <b>stored</b> block, the fragment tail from the
    /// fragment table, and a hole for every sparse block.
    ///
    /// Compressed blocks cannot be byte extents, so they become a <b>compressed</b> file
    /// whose payload locates every block, decompressed as it is read.
    /// </summary>
    private RecoverableFile? Build(string name, string path, Inode inode, Func<int> nextId)
    {
        (long Start, uint Size)? fragment = null;
        if (inode.Fragment != NoFragment)
        {
            try { fragment = Fragment(inode.Fragment); }
            catch (InvalidDataException) { return null; }
            if (fragment == null) return null;
        }
        var reasons = new List<string>
            { "Listed in the " + Kind + " directory tree with its name, size and blocks." };
        DateTime? modified = inode.Mtime == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(inode.Mtime).LocalDateTime;

        // A file only becomes plain byte extents when nothing in it needs decoding; one compressed
        // block, or a compressed fragment, turns the whole file into a block list.
        bool everyBlockStored = inode.Blocks.All(b => b == 0 || (b & Stored) != 0)
            && (fragment == null || (fragment.Value.Size & Stored) != 0);
        if (everyBlockStored)
        {
            var runs = new List<DataExtent>();
            long position = inode.StartBlock;
            long left = inode.FileSize;
            foreach (uint size in inode.Blocks)
            {
                // Each block covers a full block size of the file except the last, which covers
                // what is left.
                long logical = Math.Min(BlockSize, left);
                if (size == 0) AddRun(DataExtent.Hole(logical), ref runs);
                else
                {
                    AddRun(new DataExtent(position, logical), ref runs);
                    // The next block on the device follows this one's stored length, with the
                    // stored bit masked off.
                    position += size & ~Stored;
                }
                left -= logical;
            }
            // What remains after the listed blocks is the tail, which starts at the file's offset
            // inside the fragment block.
            if (fragment != null && left > 0)
                AddRun(new DataExtent(fragment.Value.Start + inode.FragmentOffset, left), ref runs);

            return new RecoverableFile
            {
                Id = nextId(),
                Name = name,
                OriginalPath = "\\" + path,
                SizeInBytes = inode.FileSize,
                DataOffset = runs.FirstOrDefault(r => !r.IsHole).Offset,
                Extents = runs,
                Modified = modified,
                Exists = true,
                Method = DiscoveryMethod.FileSystemRecord,
                Confidence = RecoveryConfidence.Excellent,
                ConfidenceReasons = reasons,
            };
        }

        // Compressed: keep the block list so the content reads back through ReadFile.
        reasons.Add($"SquashFS stores it compressed ({CodecName(Compression)}); it is decompressed as it is read.");
        using var payload = new MemoryStream();
        using (var writer = new BinaryWriter(payload, Encoding.UTF8, leaveOpen: true))
        {
            // This layout of 29 bytes followed by one 4-byte word per block is what ReadFile
            // parses: codec at 0, start at 1, fragment start at 9, fragment size at 17, fragment
            // offset at 21, block count at 25.
            writer.Write((byte)Compression);
            writer.Write(inode.StartBlock);
            // A fragment start of -1 tells ReadFile there is no tail block.
            writer.Write(fragment?.Start ?? -1L);
            writer.Write(fragment?.Size ?? 0u);
            writer.Write(inode.FragmentOffset);
            writer.Write(inode.Blocks.Length);
            foreach (uint size in inode.Blocks) writer.Write(size);
        }
        return new RecoverableFile
        {
            Id = nextId(),
            Name = name,
            OriginalPath = "\\" + path,
            SizeInBytes = inode.FileSize,
            DataOffset = inode.Blocks.Length > 0 ? inode.StartBlock : fragment?.Start ?? 0,
            Compression = new CompressedContent { Type = BlockListType, UnitSize = BlockSize, Payload = payload.ToArray() },
            Modified = modified,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = RecoveryConfidence.Excellent,
            ConfidenceReasons = reasons,
        };
    }

    /// <summary>
    /// A file's content in order, decompressed block by block — <b>from a block</b> on, for
    /// a long one whose start should not be paid for before it is needed: an AppImage's
    /// detached signature sits at the end of the file, and walking to it block by block
    /// would decompress the whole thing.
    /// </summary>
    public static IEnumerable<byte[]> ReadFile(ISectorReader reader, RecoverableFile file, int chunkSize, long firstBlock = 0)
    {
        CompressedContent content = file.Compression!;
        int blockSize = content.UnitSize;
        byte[] payload = content.Payload;

        if (blockSize <= 0) yield break;
        if (payload.Length < 29) yield break;
        int codec = payload[0];
        long at = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(1));
        long fragStart = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(9));
        uint fragSize = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(17));
        uint fragOffset = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(21));
        int count = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(25));
        if (count < 0 || 29L + count * 4L > payload.Length) yield break;

        long left = file.SizeInBytes;
        for (int i = 0; i < count && left > 0; i++)
        {
            uint sizeWord = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(29 + i * 4));
            int logical = (int)Math.Min(blockSize, left);
            int stored = (int)(sizeWord & ~Stored);
            // Skipping still advances the device position by each stored block's size, so a later
            // start block is found without decompressing any block before it; sparse blocks (size
            // word 0) take no space on the device.
            if (i < firstBlock) { if (sizeWord != 0) at += stored; left -= logical; continue; }
            byte[]? block = sizeWord == 0
                ? new byte[logical]
                : Block(reader, at, stored, (sizeWord & Stored) != 0, codec, blockSize);
            if (sizeWord != 0) at += stored;
            if (block == null) yield break;
            // A block shorter than the part of the file it must cover ends the read, so the output
            // never has a silent gap.
            if (block.Length < logical) yield break;
            foreach (byte[] piece in Split(block, logical, chunkSize)) yield return piece;
            left -= logical;
        }
        if (left > 0 && fragStart >= 0)
        {
            byte[]? frag = Block(reader, fragStart, (int)(fragSize & ~Stored), (fragSize & Stored) != 0, codec, blockSize);
            if (frag != null)
            {
                // The tail must fit inside the decoded fragment block; otherwise nothing more is
                // returned.
                if (fragOffset + left > frag.Length) yield break;
                foreach (byte[] piece in Split(frag.AsSpan((int)fragOffset, (int)left).ToArray(), (int)left, chunkSize)) yield return piece;
            }
        }
    }

    /// <summary>A range of a file — reads one block around the offset, not the whole file.</summary>
    public static byte[] ReadRange(ISectorReader reader, RecoverableFile file, long offset, int count)
    {
        int blockSize = file.Compression!.UnitSize;
        if (blockSize <= 0) return [];
        // Reading starts at the block that holds the offset, so for offset 300,000 with 128 KB
        // blocks it starts at block 2 and skips 37,856 bytes of it.
        long block = offset / blockSize;
        long skip = offset - block * blockSize;
        using var bytes = new MemoryStream();
        foreach (byte[] piece in ReadFile(reader, file, 1024 * 1024, block))
        {
            int take = (int)Math.Min(skip, piece.Length);
            skip -= take;
            // Bytes are copied only up to count, so the result is at most count bytes and shorter
            // when the file ends first.
            bytes.Write(piece, take, (int)Math.Min(piece.Length - take, count - bytes.Length));
            if (bytes.Length >= count) break;
        }
        return bytes.ToArray();
    }

    private static IEnumerable<byte[]> Split(byte[] data, int length, int chunkSize)
    {
        for (int at = 0; at < length; at += chunkSize)
            yield return data[at..Math.Min(length, at + chunkSize)];
    }

    private static byte[]? Block(ISectorReader reader, long at, int stored, bool asIs,
        int codec, int blockSize)
    {
        // A block much larger than its declared block size is corruption.
        if (stored <= 0 || stored > blockSize + 1024) return null;
        byte[] raw = reader.Read(at, stored);
        if (raw.Length < stored) return null;
        return asIs ? raw : Decode(codec, raw, blockSize);
    }

    /// <summary>One block or one metadata unit through its codec; null when it does not decode.</summary>
    internal static byte[]? Decode(int codec, byte[] source, int most)
    {
        try
        {
            switch (codec)
            {
                case Gzip:
                {
                    // A zlib stream, read no further than one block's worth of output.
                    using var stream = new ZLibStream(new MemoryStream(source), CompressionMode.Decompress);
                    var buffer = new byte[most];
                    int read = 0, n;
                    while (read < most && (n = stream.Read(buffer, read, most - read)) > 0) read += n;
                    return buffer[..read];
                }
                case LzmaCodec:
                {
                    var buffer = new byte[most];
                    return buffer[..Lzma.DecodeAlone(source, buffer)];
                }
                case Xz:
                {
                    var buffer = new byte[most];
                    return buffer[..Lzma.Decode(source, buffer)];
                }
                case Lz4:
                {
                    var buffer = new byte[most];
                    int n = ZfsVolume.Lz4Block(source, buffer);
                    return n < 0 ? null : buffer[..n];
                }
                case Zstd:
                    return Devices.Images.Zstd.Decompress(source, most);
                case Lzo:
                {
                    var buffer = new byte[most];
                    int n = Devices.Images.Lzo.Decompress(source, buffer);
                    return n < 0 ? null : buffer[..n];
                }
                default:
                    return null;
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    private static void AddRun(DataExtent run, ref List<DataExtent> r)
    {
        if (r.Count > 0)
        {
            DataExtent previous = r[^1];
            // Adjacent data runs are merged only when they are contiguous on the device; holes are
            // never merged.
            if (!previous.IsHole && !run.IsHole && previous.Offset + previous.Length == run.Offset)
            { r[^1] = previous with { Length = previous.Length + run.Length }; return; }
        }
        r.Add(run);
    }
}
