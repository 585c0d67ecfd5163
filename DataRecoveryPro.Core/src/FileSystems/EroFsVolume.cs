/*
 * Reads an EROFS superblock through an ISectorReader, checks its block size and feature flags, and
 * then walks the directory tree from the root inode to list each regular file as a
 * RecoverableFile. An inode is found by multiplying its number by 32 and adding the metadata
 * start. Map turns an inode's layout into byte runs on the device, and Add merges neighbouring
 * runs as they are built. Directories go through the same Map and ReadAll path and are then parsed
 * block by block by Entries. TryOpen must succeed first, because it sets the block size, metadata
 * start and root number that every later read depends on.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// EROFS, the read-only file system Linux distributions and Android use for their
/// system, vendor and product images.
///
/// EROFS stores every file as runs of whole blocks: one 32- or 64-byte inode per
/// file, and its directory entries live inside ordinary data blocks, so the place
/// of every file can be worked out from the directory tree alone.
///
/// Several layouts exist. Flat, chunk-based and indexed files are mapped here,
/// including tail packing; volumes that use 48-bit block addresses are refused
/// rather than misread. Compressed files are listed by their name, size and
/// date, without content: decoding them means an LZMA or LZ4 decoder, which this
/// application does not bring in yet. Inodes kept in the shared metadata box, and
/// files whose blocks sit on another device, are recognised and refused.
///
/// Recognised only; mounting is not supported.
/// </summary>
public sealed class EroFsVolume
{
    /// <summary>
    /// The magic is read at byte 1024 of the device, where HasMagic, Unsupported and TryOpen all
    /// read the superblock.
    /// </summary>
    private const uint Magic = 0xE0F5E1E2u;
    private const long SuperAt = 1024;
    /// <summary>
    /// A chunk index entry holding this value marks a chunk with no stored data, and Map turns it
    /// into a hole.
    /// </summary>
    private const uint NullAddress = 0xFFFFFFFF;
    /// <summary>
    /// MaxDepth bounds how deep directories are followed. MaxEntries caps the directory entries
    /// counted across one whole walk.
    /// </summary>
    private const int MaxDepth = 64;
    private const int MaxEntries = 4_000_000;

    /// <summary>
    /// These are bits of the incompatible-feature word at superblock offset 80. The 48-bit and
    /// metadata box bits make TryOpen refuse the volume. The device table bit only makes Map refuse
    /// chunks that name a device other than zero.
    /// </summary>
    private const uint Incompat48Bit = 0x80;
    private const uint IncompatDeviceTable = 0x8;
    private const uint IncompatMetabox = 0x100;

    private readonly ISectorReader _reader;

    /// <summary>Volume label; null when empty or not plain text.</summary>
    public string? Label { get; private init; }

    /// <summary>The block size, in bytes.</summary>
    public int BlockSize { get; private init; }

    /// <summary>
    /// Counts the compressed files met during the most recent Enumerate. Enumerate resets it at the
    /// start and Build raises it, so it is complete only once the enumeration has run to its end.
    /// </summary>
    public int Compressed { get; private set; }

    /// <summary>Blocks the volume contains.</summary>
    public long Blocks { get; private init; }

    /// <summary>Inode count recorded at build time.</summary>
    public long InodeCount { get; private init; }

    /// <summary>Length of the file system in bytes, as it was when it was packed.</summary>
    public long DeclaredLength => Blocks * BlockSize;

    /// <summary>
    /// TryOpen sets these once from the superblock: the log2 of the block size, the byte offset of
    /// the inode area, the root inode number, the build time added to compact inode times, and
    /// whether the device table flag is set.
    /// </summary>
    private int _blockBits;
    private long _metaStart;
    private ulong _root;
    private long _epoch;
    private bool _hasDevices;

    private EroFsVolume(ISectorReader reader) { _reader = reader; }

    public string Kind => "EROFS";

    /// <summary>True if the start of the reader carries the EROFS magic.</summary>
    public static bool HasMagic(ISectorReader reader)
    {
        // A short read fails the length check instead of throwing.
        byte[] header = reader.Read(SuperAt, 4);
        return header.Length == 4 && BinaryPrimitives.ReadUInt32LittleEndian(header) == Magic;
    }

    /// <summary>
    /// The reason a volume that carries the EROFS magic cannot be read by this
    /// version. Null when it can.
    /// </summary>
    public static string? Unsupported(ISectorReader reader)
    {
        byte[] header = reader.Read(SuperAt, 128);
        if (header.Length < 128 || BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic)
            return null;

        // When both flags are set, the 48-bit message is returned. A missing magic or a short
        // header also gives null, the same result as a readable volume.
        uint incompat = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(80));
        if ((incompat & Incompat48Bit) != 0)
            return "EROFS with 48-bit block addresses. It is recognised, but this layout is not " +
                   "read by this version yet.";
        if ((incompat & IncompatMetabox) != 0)
            return "EROFS with its inodes in a metadata box. It is recognised, but this layout is " +
                   "not read by this version yet.";
        return null;
    }

    /// <summary>
    /// Opens the volume if the reader begins with the EROFS magic.
    /// </summary>
    public static EroFsVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        byte[] header = reader.Read(SuperAt, 128);
        if (header.Length < 128)
            return null;
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic)
            return null;

        // Byte 12 holds the log2 of the block size, so 9 to 16 allows 512-byte through 64 KiB
        // blocks.
        int blockBits = header[12];
        if (blockBits < 9 || blockBits > 16)
            return null;

        uint incompat = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(80));
        if ((incompat & (Incompat48Bit | IncompatMetabox)) != 0)
            return null;

        // The build time is in seconds since the Unix epoch. Any value outside 1 to
        // 253,402,300,799, the largest DateTimeOffset.FromUnixTimeSeconds accepts, becomes 0, and
        // compact inode times are then used as they are.
        long epoch = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(24));
        // The 16-byte volume name at 0x40 is padded with zeros or spaces. A name with control
        // characters is treated as not being text.
        string? rawLabel = Encoding.UTF8.GetString(header, 0x40, 16).TrimEnd('\0', ' ');

        // The fields come from fixed superblock offsets. Offset 36 holds the block count and
        // offset 16 the inode count. Offset 40 holds the metadata block, shifted into a byte
        // offset: block 1 with 4096-byte blocks is byte 4096. Offset 14 holds the 16-bit root
        // inode number.
        EroFsVolume volume = new(reader)
        {
            BlockSize = 1 << blockBits,
            Blocks = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(36)),
            InodeCount = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(16)),
            Label = rawLabel.Length > 0 && !rawLabel.Any(char.IsControl) ? rawLabel : null,
            _blockBits = blockBits,
            _metaStart = (long)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(40)) << blockBits,
            _root = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(14)),
            _epoch = epoch > 0 && epoch < 253_402_300_799 ? epoch : 0,
            _hasDevices = (incompat & IncompatDeviceTable) != 0,
        };

        // Reading the root inode is the last check. A header that passes every other test but
        // whose root is not a directory is not opened.
        Inode? rootInode = volume.ReadInode(volume._root);
        if (rootInode is null || !rootInode.IsDirectory)
            return null;

        AuditLog.Info("scan",
            $"EROFS on {reader.DevicePath}: {volume.BlockSize:N0} B blocks, {volume.Blocks:N0} blocks, " +
            $"{volume.InodeCount:N0} inodes{((incompat & IncompatDeviceTable) != 0 ? ", data on more than one device" : "")}.");
        return volume;
    }

    private Inode? ReadInode(ulong nid)
    {
        // Inode slots are 32 bytes from the metadata start, so inode 100 with metadata at 4096
        // starts at 4096 + 3200 = 7296. Reading 64 bytes lets an extended inode be parsed from the
        // same read.
        long at = _metaStart + (long)nid * 32;
        byte[] buffer = _reader.Read(at, 64);
        if (buffer.Length < 32)
            return null;

        // Bit 0 of the format word picks the 64-byte extended form. Bits 1 to 3 give the data
        // layout, and only values 0 to 4 are accepted.
        ushort format = BinaryPrimitives.ReadUInt16LittleEndian(buffer);
        bool extended = (format & 1) != 0;
        int layout = (format >> 1) & 7;
        if (layout > 4)
            return null;
        if (extended && buffer.Length < 64)
            return null;

        int extentCount = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(2));
        int mode = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(4));

        long size;
        long modified;
        if (extended)
        {
            size = (long)BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(8));
            modified = (long)BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(32));
        }
        else
        {
            size = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(8));
            // A compact inode stores a 32-bit time relative to the superblock build time. An
            // extended inode stores absolute seconds at offset 32.
            modified = _epoch + BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(12));
        }

        DateTime? date = modified is > 0 and < 253_402_300_799 ? DateTimeOffset.FromUnixTimeSeconds(modified).LocalDateTime : null;
        if (size < 0)
            return null;

        int iCount = extended ? 64 : 32;
        // Inline tails and chunk indexes come after the inode and an area sized by the count at
        // offset 2: 12 bytes, plus 4 for each unit after the first. A compact inode with a count
        // of 3 puts this position 32 + 12 + 8 = 52 bytes past the inode start.
        int tailAt = iCount + (extentCount == 0 ? 0 : (12 + (extentCount - 1) * 4));
        // The 32-bit field at offset 16 is kept raw because its meaning depends on the layout: a
        // start block for flat layouts, chunk format bits for chunk-based ones.
        return new Inode(nid, layout, mode, size, BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(16)), date, at + tailAt);
    }

    private sealed record Inode(ulong Nid, int Layout, int Mode, long Size, uint Raw, DateTime? Modified, long TailAt)
    {
        /// <summary>
        /// The top four bits of the mode are the POSIX file type.
        /// </summary>
        public bool IsDirectory => (Mode & 0xF000) == 0x4000;

        public bool IsRegular => (Mode & 0xF000) == 0x8000;

        /// <summary>
        /// Layouts 1 and 3 are the compressed ones, and Map rejects them in its default branch.
        /// </summary>
        public bool IsCompressed => Layout is 1 or 3;
    }

    /// <summary>
    /// The places on disk the file is stored at, in order, with holes made explicit.
    /// Null when its layout is not read here or its map cannot be trusted.
    /// </summary>
    private List<DataExtent>? Map(Inode inode)
    {
        long size = inode.Size;
        long blockSize = BlockSize;
        List<DataExtent> runs = new();

        switch (inode.Layout)
        {
            case 0: // FLAT_PLAIN: one run starting at a block
                if (size > 0)
                    Add(new DataExtent((long)inode.Raw << _blockBits, size), runs);
                break;

            case 2: // FLAT_INLINE: whole blocks, then the tail packed with the inode
                // With 4096-byte blocks and a size of 10,000, 8,192 bytes come from the start
                // block and the 1,808-byte tail is read from TailAt.
                long whole = size / blockSize * blockSize;
                if (whole > 0)
                    Add(new DataExtent((long)inode.Raw << _blockBits, whole), runs);
                long tail = size - whole;
                if (tail > 0)
                {
                    // Packed tails must not cross a block boundary.
                    if (inode.TailAt % blockSize + tail > blockSize)
                        return null;
                    Add(new DataExtent(inode.TailAt, tail), runs);
                }
                break;

            case 4: // CHUNK_BASED
                // The low 5 bits, added to the block bits, give the chunk size. Bit 5 selects
                // 8-byte index entries that carry a device and a block; otherwise entries are
                // 4-byte block numbers. With 4096-byte blocks and a value of 2, chunks are 16,384
                // bytes, so a 40,000-byte file needs 3 chunks, the last one 7,232 bytes long.
                int chunkFormat = (int)inode.Raw & 0xFFFF;
                int chunkBits = _blockBits + (chunkFormat & 0x1F);
                bool indexed = (chunkFormat & 0x20) != 0;
                // These limits keep the shift and the index read in range. At most 2^24 entries of
                // 8 bytes makes one 128 MiB read.
                if (chunkBits > 40)
                    return null;
                long chunkLength = 1L << chunkBits;
                long chunks = (size + chunkLength - 1) / chunkLength;
                if (chunks > 1 << 24)
                    return null;
                int entryLength = indexed ? 8 : 4;
                // 8-byte index entries start at the next 8-byte boundary at or after TailAt.
                long indexAt = indexed ? (inode.TailAt + 7) / 8 * 8 : inode.TailAt;
                byte[] indexes = _reader.Read(indexAt, (int)(chunks * entryLength));
                if (indexes.Length < chunks * entryLength)
                    return null;

                for (long c = 0; c < chunks; c++)
                {
                    long length = Math.Min(chunkLength, size - c * chunkLength);
                    uint block = indexed
                        ? BinaryPrimitives.ReadUInt32LittleEndian(indexes.AsSpan((int)(c * 8 + 4)))
                        : BinaryPrimitives.ReadUInt32LittleEndian(indexes.AsSpan((int)(c * 4)));
                    int device = indexed ? BinaryPrimitives.ReadUInt16LittleEndian(indexes.AsSpan((int)(c * 8 + 2))) : 0;

                    if (block == NullAddress)
                    {
                        Add(DataExtent.Hole(length), runs);
                        continue;
                    }
                    // Chunks on another device cannot be located through this reader, so the whole
                    // file is refused instead of being mapped in part.
                    if (device != 0 && _hasDevices)
                        return null;
                    Add(new DataExtent((long)block << _blockBits, length), runs);
                }
                break;

            default:
                // Compressed layouts are listed, not read.
                return null;
        }

        return runs;
    }

    /// <summary>
    /// Joins the mapped runs up to most bytes and fills holes with zeros. An unmappable inode gives
    /// an empty array. A short device read stops early, so the result can be shorter than asked
    /// for.
    /// </summary>
    private byte[] ReadAll(Inode inode, int most)
    {
        List<DataExtent>? runs = Map(inode);
        if (runs is null)
            return Array.Empty<byte>();

        using var ms = new MemoryStream();
        foreach (var r in runs)
        {
            if (ms.Length >= most)
                break;
            int count = (int)Math.Min(r.Length, most - ms.Length);
            if (r.IsHole)
            {
                ms.Write(new byte[count]);
            }
            else
            {
                byte[] part = _reader.Read(r.Offset, count);
                ms.Write(part);
                if (part.Length < count)
                    break;
            }
        }
        return ms.ToArray();
    }

    private List<(string Name, ulong Nid, int FileType)> Entries(Inode dir)
    {
        var entries = new List<(string, ulong, int)>();
        // Directory content is capped at 64 MiB. Each block begins with 12-byte entries: an 8-byte
        // inode number, a 2-byte name offset and a 1-byte file type.
        byte[] data = ReadAll(dir, (int)Math.Min(dir.Size, 64 * 1024 * 1024));
        for (int start = 0; start < data.Length; start += BlockSize)
        {
            int block = Math.Min(BlockSize, data.Length - start);
            if (block < 12)
                break;
            var page = data.AsSpan(start, block);
            // The first entry's name offset is also where the entry table ends, so dividing it by
            // 12 gives the entry count; an offset of 36 means three entries.
            int first = BinaryPrimitives.ReadUInt16LittleEndian(page.Slice(8));
            int count = first / 12;
            if (count == 0 || first % 12 != 0 || first > block)
                break;

            for (int i = 0; i < count; i++)
            {
                var entry = page.Slice(i * 12, 12);
                int nameAt = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(8));
                // Names carry no length. A name runs to the next entry's name offset, or to the
                // block end for the last entry, and zero padding is trimmed.
                int nameEnd = i + 1 < count ? BinaryPrimitives.ReadUInt16LittleEndian(page.Slice((i + 1) * 12 + 8)) : block;
                // A name range outside the block, or one running backwards, ends the whole
                // listing, and the entries gathered so far are returned.
                if (nameAt < first || nameEnd > block || nameEnd < nameAt)
                    return entries;
                var nameBytes = page.Slice(nameAt, nameEnd - nameAt);
                int zero = nameBytes.IndexOf((byte)0);
                if (zero >= 0) nameBytes = nameBytes.Slice(0, zero);
                entries.Add((Encoding.UTF8.GetString(nameBytes), BinaryPrimitives.ReadUInt64LittleEndian(entry), entry[10]));
            }
        }
        return entries;
    }

    /// <summary>
    /// Every regular file, with its size and date. Where the bytes are not available
    /// - compressed content - the file is listed with nothing on disk to recover it from.
    /// </summary>
    public IEnumerable<RecoverableFile> Enumerate(
        Func<int> nextId,
        Action<long, byte[]> onProgress,
        CancellationToken cancellation,
        bool includeExisting)
    {
        // As an iterator, nothing here runs until the caller enumerates. When existing files are
        // not wanted, the sequence is empty.
        if (!includeExisting)
            yield break;

        Compressed = 0;
        int files = 0;
        int folders = 0;
        int unreadable = 0;
        long entries = 0;
        // The root is marked as visited up front, so an entry pointing back at it is not walked
        // again.
        var visited = new HashSet<ulong> { _root };

        var stack = new Stack<(Inode Inode, string Path, int Depth)>();
        // The root read is not null-checked because TryOpen has already read it as a directory.
        stack.Push((ReadInode(_root)!, "", 0));

        while (stack.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var (dir, path, depth) = stack.Pop();
            folders++;

            foreach (var (name, nid, _) in Entries(dir))
            {
                cancellation.ThrowIfCancellationRequested();
                if (name is "." or ".." || name.Length == 0)
                    continue;
                // The limit counts entries over the whole walk. Once it is passed, each directory
                // processed afterwards stops at its first named entry.
                if (++entries > MaxEntries)
                    break;

                // Backslash is the path separator here, so a backslash inside a name is replaced
                // to keep it one segment.
                string segment = name.Replace('\\', '_');
                Inode? inode = ReadInode(nid);
                if (inode is null)
                {
                    unreadable++;
                    continue;
                }
                string childPath = path.Length == 0 ? segment : path + "\\" + segment;

                if (inode.IsDirectory)
                {
                    // The visited set keeps a directory that is reached through two entries, or
                    // through a loop, from being walked twice.
                    if (depth < MaxDepth && visited.Add(nid))
                        stack.Push((inode, childPath, depth + 1));
                    continue;
                }
                if (!inode.IsRegular)
                    continue;

                // Progress is reported as the byte position of the file's inode.
                onProgress(_metaStart + (long)nid * 32, Array.Empty<byte>());
                RecoverableFile? file = Build(segment, path, inode, nextId);
                if (file is null)
                {
                    unreadable++;
                    continue;
                }
                files++;
                yield return file;
            }
        }

        AuditLog.Info("scan",
            $"EROFS walk finished: {folders:N0} folders, {files:N0} files" +
            (Compressed > 0 ? $", {Compressed:N0} of them compressed and listed without content" : "") +
            (unreadable > 0 ? $", {unreadable:N0} entries whose records could not be read" : "") + ".");
    }

    private RecoverableFile? Build(string name, string path, Inode inode, Func<int> nextId)
    {
        // Compressed files are still listed, with size 0 and Partial confidence, so their name and
        // date show even though the content cannot be recovered.
        string how = $"Listed in the {Kind} directory tree with its name and size.";

        if (inode.IsCompressed)
        {
            Compressed++;
            return new RecoverableFile
            {
                Id = nextId(),
                Name = name,
                OriginalPath = "\\" + path,
                SizeInBytes = 0,
                DataOffset = 0,
                Modified = inode.Modified,
                Exists = true,
                Method = DiscoveryMethod.FileSystemRecord,
                Confidence = RecoveryConfidence.Partial,
                ConfidenceReasons = [how,
                    $"EROFS stores its {inode.Size:N0} bytes compressed, which this version does not " +
                    "decode yet, so its content cannot be recovered."],
            };
        }

        // Empty files need no map and are reported as complete.
        if (inode.Size == 0)
            return new RecoverableFile
            {
                Id = nextId(),
                Name = name,
                OriginalPath = "\\" + path,
                SizeInBytes = 0,
                DataOffset = 0,
                Modified = inode.Modified,
                Exists = true,
                Method = DiscoveryMethod.FileSystemRecord,
                Confidence = RecoveryConfidence.Excellent,
                ConfidenceReasons = [how],
            };

        List<DataExtent>? runs = Map(inode);
        // An unmappable layout, or a map with no runs, leaves the file out, and Enumerate counts
        // it as unreadable.
        if (runs is not { Count: > 0 })
            return null;

        // Any stored run that ends more than one block past the volume's declared length makes the
        // map suspect, so the file is dropped.
        if (DeclaredLength > 0 && runs.Any(r => !r.IsHole && r.Offset + r.Length > DeclaredLength + BlockSize))
            return null;

        var file = new RecoverableFile
        {
            Id = nextId(),
            Name = name,
            OriginalPath = "\\" + path,
            SizeInBytes = inode.Size,
            DataOffset = runs.FirstOrDefault(r => !r.IsHole).Offset,
            Extents = runs,
            Modified = inode.Modified,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = RecoveryConfidence.Excellent,
        };
        // Files stored in more than one place say how many places they are read from; holes are
        // not counted.
        return file with
        {
            ConfidenceReasons =
            [
                how + (runs.Count(r => !r.IsHole) > 1
                    ? $" Read from {runs.Count(r => !r.IsHole):N0} places, in order."
                    : ""),
            ],
        };
    }

    /// <summary>Appends a run, joining it to the previous one when both are holes or both follow on.</summary>
    private static void Add(DataExtent run, List<DataExtent> runs)
    {
        // Zero-length runs are dropped. Two holes always merge; two stored runs merge only when
        // the second starts where the first ends. So 8,192 bytes at 4,096 followed by 100 bytes at
        // 12,288 become 8,292 bytes at 4,096.
        if (run.Length <= 0)
            return;
        if (runs.Count > 0)
        {
            var last = runs[^1];
            if (last.IsHole == run.IsHole && (run.IsHole || last.Offset + last.Length == run.Offset))
            {
                runs[^1] = last with { Length = last.Length + run.Length };
                return;
            }
        }
        runs.Add(run);
    }
}
