/*
 * Presents a VirtualBox VDI image as one flat run of bytes. The constructor checks the version 1
 * header, reads the whole block map into memory and, for undo and differencing images, finds the
 * parent through FindParent and UuidOf before opening it through the chain. Read walks the
 * requested range one block at a time: stored blocks come from this file, zero blocks stay zero,
 * and free blocks are passed to ParentAt. Dispose releases the file and any parent this object
 * opened.
 */
using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// VirtualBox VDI with a version 1 header.
///
/// The image is a map of blocks; a block is stored, zero, or free, and free
/// blocks are left for the parent.  Undo and differencing VDIs carry only
/// their changes and name their parent by UUID, which is looked for beside
/// them.
/// </summary>
internal sealed class VdiImage : IImageSource
{
    public long Length { get; }
    public string Format { get; }

    private const uint Signature = 0xBEDA107F;
    private const uint BlockFree = 0xFFFFFFFF;
    private const uint BlockZero = 0xFFFFFFFE;
    /// <summary>
    /// 64 MiB; a header that gives a larger block is rejected as damaged.
    /// </summary>
    private const long MaxBlockSize = 64 << 20;
    /// <summary>
    /// One budget shared by every folder FindParent searches, counting each .vdi or .vmdk file it
    /// opens.
    /// </summary>
    private const int MaxParentProbes = 2000;

    /// <summary>
    /// The signature sits at 0x40, so the span must reach 0x44.
    /// </summary>
    public static bool IsVdi(ReadOnlySpan<byte> head)
        => head.Length >= 0x44 && BinaryPrimitives.ReadUInt32LittleEndian(head[0x40..]) == Signature;

    public VdiImage(string path, ImageChain chain)
    {
        _file = FileAt.OpenRead(path);
        try
        {
            var header = FileAt.Read(_file, 0, 512);
            // The header must reach 0x1C8 bytes, which is past the parent UUID at 0x1A8, the last
            // field read here.
            if (header.Length < 0x1C8 || !IsVdi(header))
                throw new InvalidDataException("The VDI header is incomplete.");

            uint version = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0x44));
            // The high 16 bits hold the major version; 0x00010001 is 1.1 and is accepted.
            if (version >> 16 != 1)
                throw new ImageRefusedException(
                    $"This VDI uses header version {version >> 16}.{version & 0xFFFF}, from VirtualBox before 2008, which is not read here. " +
                    "Clone it with a current VirtualBox (VBoxManage clonemedium), then open the clone.");

            uint type = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0x4C));
            long offsetMap = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0x154));
            _dataAt = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0x158));
            // Clamping keeps the cast to long positive, whatever the header holds.
            long diskSize = (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(0x170)),
                                           0x3FFF_FFFF_FFFF_FFFFUL);
            _blockSize = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0x178));
            long extra = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0x17C));
            long blocks = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0x180));

            // The block size must be a power of two from 512 bytes to 64 MiB; for 1 MiB, 0x100000
            // & 0xFFFFF is 0. The extra bytes must be fewer than one block.
            if (_blockSize < 512 || _blockSize > MaxBlockSize || (_blockSize & (_blockSize - 1)) != 0 || extra >= _blockSize)
                throw new InvalidDataException("The VDI's block geometry is damaged.");
            if (diskSize <= 0 || blocks <= 0)
                throw new InvalidDataException("The VDI's disk size is damaged.");
            // Each stored block takes a block plus its extra bytes in the file.
            _blockStride = _blockSize + extra;
            _dataAt += extra;                    // extra is stored per block

            // The read is capped just under 1 GiB so the int length cannot overflow; map entries
            // past what was read count as free in Read.
            var map = FileAt.Read(_file, offsetMap, (int)Math.Min(blocks * 4, (1 << 30) - 1));
            _map = new uint[map.Length / 4];
            for (int i = 0; i < _map.Length; i++)
                _map[i] = BinaryPrimitives.ReadUInt32LittleEndian(map.AsSpan(i * 4));

            // The smaller of the two sizes wins: a 12 MiB disk mapped by 10 blocks of 1 MiB reads
            // as 10 MiB.
            Length = Math.Min(diskSize, blocks * _blockSize);
            string kind = type switch { 1 => "Dynamic", 2 => "Fixed", 3 => "Undo", 4 => "Differencing", _ => $"Type {type}" };

            if (type is 3 or 4) // Undo / Differencing
            {
                var parentId = new Guid(header.AsSpan(0x1A8, 16));
                var parent = FindParent(path, parentId);
                // OpenParent gets the UUID in braces as the name, with at most one candidate path.
                _parent = chain.OpenParent(
                    "VirtualBox differencing disk",
                    $"{{{parentId}}}",
                    parent is null ? Enumerable.Empty<string>() : new[] { parent });
                if (_parent.Length < Length)
                    Diagnostics.AuditLog.Warning("devices",
                        $"The parent of '{path}' is smaller than it ({_parent.Length:N0} < {Length:N0} bytes); the rest reads as zeros.");
            }
            Format = $"VirtualBox VDI ({kind})";
        }
        catch
        {
            // The half-built object never reaches the caller, so its file is closed here.
            _file.Dispose();
            throw;
        }
    }

    /// <summary>The image's own UUID, or null when the file is not a VDI.</summary>
    public static Guid? UuidOf(string path)
    {
        try
        {
            using var f = FileAt.OpenRead(path);
            var header = FileAt.Read(f, 0, 512);
            // The image's own UUID sits at 0x188, so the header must reach 0x198.
            if (header.Length >= 0x198 && IsVdi(header))
                return new Guid(header.AsSpan(0x188, 16));

            // A VMDK descriptor names its UUID as ddb.uuid.image.
            var text = System.Text.Encoding.ASCII.GetString(FileAt.Read(f, 0, 64 << 10));
            // A VMDK descriptor is matched only when its value is exactly 36 hex digits and
            // dashes.
            var m = System.Text.RegularExpressions.Regex.Match(text, "ddb\\.uuid\\.image\\s*=\\s*\"([0-9a-fA-F\\-]{36})\"");
            if (m.Success && Guid.TryParse(m.Groups[1].Value, out var u))
                return u;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // I/O and access errors also end up here.
        return null;
    }

    /// <summary>
    /// The parent is looked for in the child's folder, its "Snapshots"
    /// subfolder and the folder above: first as "{uuid}.vdi", then as any
    /// .vdi or .vmdk file whose header carries the right UUID.
    /// </summary>
    private static string? FindParent(string childPath, Guid parentId)
    {
        string childDir = Path.GetDirectoryName(Path.GetFullPath(childPath)) ?? ".";
        // Folders are searched in this order: the child's own folder, its Snapshots folder, then
        // the folder above.
        var candidateDirs = new List<string> { childDir, Path.Combine(childDir, "Snapshots") };
        string? grand = Path.GetDirectoryName(childDir);
        if (grand != null)
            candidateDirs.Add(grand);

        int probed = 0;
        foreach (var dir in candidateDirs.Where(Directory.Exists))
        {
            string named = Path.Combine(dir, $"{{{parentId}}}.vdi");
            // A file carrying the expected name is still accepted only when its header gives the
            // right UUID.
            if (File.Exists(named) && UuidOf(named) == parentId)
                return named;

            IEnumerable<string> files;
            try
            {
                // ToList runs the listing inside the try, so a folder that cannot be listed is
                // skipped.
                files = Directory.EnumerateFiles(dir)
                    .Where(f => f.EndsWith(".vdi", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (string f in files)
            {
                if (++probed > MaxParentProbes)
                    return null;
                // The child itself is never taken as its own parent.
                if (!string.Equals(Path.GetFullPath(f), Path.GetFullPath(childPath), StringComparison.OrdinalIgnoreCase)
                    && UuidOf(f) == parentId)
                    return f;
            }
        }
        return null;
    }

    public byte[] Read(long offset, int count)
    {
        // Negative, empty or past-the-end requests return an empty array.
        if (offset < 0 || count <= 0 || offset >= Length)
            return Array.Empty<byte>();
        // With Length 1000, offset 900 and count 512, only 100 bytes are returned.
        int len = (int)Math.Min(count, Length - offset);
        var buffer = new byte[len];

        int at = 0;
        while (at < len)
        {
            long pos = offset + at;
            long block = pos / _blockSize;
            long within = pos % _blockSize;
            // Each chunk stops at a block edge: with 1 MiB blocks, a read starting 100 bytes
            // before the edge takes 100 bytes, then moves on to the next block.
            int chunk = (int)Math.Min(len - at, _blockSize - within);

            uint entry = block < _map.Length ? _map[block] : BlockFree;
            // For a stored block, the entry is its index in the data area, so it is found at
            // _dataAt + entry * stride + within.
            if (entry == BlockFree)
                ParentAt.Read(_parent, pos, buffer, at, chunk);   // left for the parent; zero with none
            else if (entry != BlockZero)
                FileAt.ReadInto(_file, _dataAt + entry * _blockStride + within, buffer, at, chunk);
            // zero blocks stay zero
            at += chunk;
        }
        return buffer;
    }

    public void Dispose()
    {
        _file.Dispose();
        _parent?.Dispose();
    }

    private readonly FileStream _file;
    /// <summary>
    /// Each entry is a block index in the data area, BlockFree or BlockZero.
    /// </summary>
    private readonly uint[] _map;
    private readonly long _blockSize;
    private readonly long _blockStride;
    /// <summary>
    /// Start of the data area, already moved past the extra bytes of each block.
    /// </summary>
    private readonly long _dataAt;
    /// <summary>
    /// Set only for undo and differencing images.
    /// </summary>
    private readonly IImageSource? _parent;
}
