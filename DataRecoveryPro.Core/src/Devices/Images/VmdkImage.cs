using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// A VMware guest disk, read as the drive it represents.
/// A <b>.vmdk</b> is either a sparse extent (magic <b>KDMV</b>, or the older <b>COWD</b>) or a small
/// <b>text file</b>, the <i>descriptor</i>, that names the extents and how large each one is.
///
/// A sparse extent splits the disk into fixed grains; small tables say where each grain lives, and a
/// directory at a position the header gives says where each table lives.
///
/// A snapshot is a chain of <i>delta</i> files: a grain that is not written in one of them is read from
/// the disk below, so the parent the descriptor names is opened through the chain, and a parent whose
/// CID no longer matches the one the snapshot recorded is reported.
///
/// A <i>stream-optimized</i> extent stores each grain deflated, while directory, tables and header stay
/// as they are; a grain that will not inflate reads as zeros.
/// </summary>
internal sealed class VmdkImage : IImageSource
{
    private readonly IImageSource? _parent;
    private const int MaxDescriptorBytes = 1048576;
    private const long MaxExtentSectors = 9_007_199_254_740_991;

    public long Length { get; }
    public string Format { get; }

    /// <summary>Whether the header is that of a sparse extent (KDMV).</summary>
    public static bool IsSparse(ReadOnlySpan<byte> head)
        => head.Length >= 4 && head[..4].SequenceEqual("KDMV"u8);

    public static bool IsCowd(ReadOnlySpan<byte> head)
        => head.Length >= 4 && head[..4].SequenceEqual("COWD"u8);

    /// <summary>Whether the first bytes of a file are a standalone <i>descriptor</i>.</summary>
    public static bool IsDescriptor(ReadOnlySpan<byte> head)
        => Encoding.ASCII.GetString(head[..Math.Min(head.Length, 512)])
            .Contains("# Disk DescriptorFile", StringComparison.OrdinalIgnoreCase);

    /// <summary>The disk's pieces, each an extent and where it begins, in the order the descriptor gives them.</summary>
    private readonly List<(long Start, long Length, IImageSource Source)> _extents = [];

    /// <param name="path">The <b>descriptor</b>, or a sparse extent that carries its own.</param>
    public VmdkImage(string path, ImageChain chain)
    {
        try
        {
            byte[] head;
            using (var f = FileAt.OpenRead(path)) head = FileAt.Read(f, 0, 512);
            string dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";

            if (IsSparse(head) || IsCowd(head))
            {
                var ext = new SparseExtent(path);
                _extents.Add((0, ext.Length, ext));
                Length = ext.Length;
                string? embedded = ext.EmbeddedDescriptor;
                Cid = CidIn(embedded);
                _parent = OpenParent(path, embedded, chain);
                Format = _parent != null ? "VMware VMDK (Snapshot)"
                       : ext.Compressed ? "VMware VMDK (Stream-Optimized)"
                       : "VMware VMDK (Sparse)";
                return;
            }

            string text;
            using (var f = FileAt.OpenRead(path))
                // The descriptor is a few kilobytes in practice; the read is capped so that a large file posing as one is not pulled into memory whole.
                text = Encoding.UTF8.GetString(FileAt.Read(f, 0, MaxDescriptorBytes));
            Cid = CidIn(text);
            // The extent lines, in order: each is an access mode, a size in 512-byte units, a keyword, and then whatever the keyword takes.
            long start = 0;
            foreach (Match m in Regex.Matches(text,
                @"^\s*(RW|RDONLY|NOACCESS)\s+(\d+)\s+(\w+)(?:\s+""([^""]+)""(?:\s+(\d+))?)?", RegexOptions.Multiline))
            {
                if (!long.TryParse(m.Groups[2].Value, out long sectors) || sectors > MaxExtentSectors)
                    throw new InvalidDataException("The VMDK descriptor gives an impossible extent size.");
                string kind = m.Groups[3].Value.ToUpperInvariant();
                string file = m.Groups[4].Value;
                long skip = m.Groups[5].Success && long.TryParse(m.Groups[5].Value, out long o) ? o : 0;
                long length = sectors * 512;

                IImageSource? src = kind switch
                {
                    "ZERO" => null,
                    "SPARSE" or "VMFSSPARSE" => new SparseExtent(Extent(dir, file)),
                    "SESPARSE" => throw new ImageRefusedException(
                        "This VMware snapshot uses an SEsparse delta (ESXi 6.5 and later, and disks over 2 TB), " +
                        "which is not read here. Consolidate the snapshots in vSphere, or clone the disk to a " +
                        "thick one (vmkfstools -i disk.vmdk -d eagerzeroedthick flat.vmdk), then open the result."),
                    "VMFSRDM" or "VMFSRAW" => throw new ImageRefusedException(
                        "This VMDK is a raw device mapping: it points at a physical LUN rather than holding the " +
                        "disk. Image the LUN itself and open that image."),
                    _ => new OffsetRaw(Extent(dir, file), skip * 512, length),
                };
                _extents.Add((start, length, src!));
                start += length;
            }
            if (_extents.Count == 0)
                throw new InvalidDataException("The VMDK descriptor lists no extents.");
            Length = start;

            _parent = OpenParent(path, text, chain);
            Format = _parent != null ? _extents.Count == 1 ? "VMware VMDK (Snapshot)" : $"VMware VMDK (Snapshot, {_extents.Count} Extents)"
                   : _extents.Count == 1 ? "VMware VMDK" : $"VMware VMDK ({_extents.Count} Extents)";
        }
        catch { Dispose(); throw; }
    }

    /// <summary>The extent a descriptor names, which must be beside it.</summary>
    private static string Extent(string dir, string file)
    {
        string full = Path.GetFullPath(Path.Combine(dir, file));
        string byName = Path.GetFullPath(Path.Combine(dir, ImageChain.NameOf(file)));
        if (!(Within(dir, full) && File.Exists(full)) && Within(dir, byName) && File.Exists(byName))
            full = byName;
        if (!Within(dir, full) || !File.Exists(full))
            throw new ImageRefusedException(
                "The VMDK descriptor lists the extent '" + file + "', which is not beside it. " +
                "Copy every file of the disk into one folder, then open it again.");
        return full;
    }

    private static bool Within(string dir, string full)
    {
        string root = Path.GetFullPath(dir);
        if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
        return full.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>A snapshot's delta is useless without the disk it was taken of; find it from whatever that disk calls itself.</summary>
    private static IImageSource? OpenParent(string path, string? descriptor, ImageChain chain)
    {
        if (descriptor == null) return null;
        Match m = Regex.Match(descriptor, @"^\s*parentFileNameHint\s*=\s*""([^""]*)""",
            RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (!m.Success || m.Groups[1].Value.Length == 0) return null;
        Match cid = Regex.Match(descriptor, @"^\s*parentCID\s*=\s*([0-9a-fA-F]+)", RegexOptions.Multiline);
        // 'ffffffff' is what VMware writes when the disk has no parent.
        if (cid.Success && cid.Groups[1].Value.Equals("ffffffff", StringComparison.OrdinalIgnoreCase)) return null;
        var source = chain.OpenParent("VMware snapshot", ImageChain.NameOf(m.Groups[1].Value),
            ImageChain.Candidates(path, m.Groups[1].Value));
        if (cid.Success)
        {
            string? have = ParentCid(source);
            if (have != null && !have.Equals(cid.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                AuditLog.Warning("devices", $"'{path}' expects parent CID {cid.Groups[1].Value}, but its parent has CID {have}: the parent changed after the snapshot, and reads may mix the two.");
        }
        return source;
    }

    private static string? ParentCid(IImageSource? parent)
        => parent is VmdkImage v ? v.Cid : null;
    private string? Cid { get; }

    private static string? CidIn(string? descriptor)
        => descriptor == null ? null : Regex.Match(descriptor, @"^\s*CID\s*=\s*([0-9a-fA-F]+)", RegexOptions.Multiline) is { Success: true } m
            ? m.Groups[1].Value : null;


    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length) return [];
        int want = (int)Math.Min(count, Length - offset);
        var buf = new byte[want];
        int got = 0;
        foreach (var (start, len, src) in _extents)
        {
            long pos = offset + got;
            if (got >= want) break;
            if (pos < start + len && pos >= start)
            {
                int n = (int)Math.Min(want - got, start + len - pos);
                if (src is SparseExtent se)
                    // A grain is read into the row it fills: the result is assembled at its final size.
                    se.ReadInto(pos - start, buf, got, n, _parent, pos);
                else if (src != null)
                {
                    byte[] part = src.Read(pos - start, n);
                    Array.Copy(part, 0, buf, got, part.Length);
                }
                // A ZERO extent has no source and stays zeroed.
                got += n;
            }
        }
        return buf;
    }

    public void Dispose()
    {
        foreach (var e in _extents) e.Source?.Dispose();
        _parent?.Dispose();
    }

    /// <summary>A flat extent's data, starting at the offset its extent line gives within the file.</summary>
    private sealed class OffsetRaw : IImageSource
    {
        private readonly long _start;  // where in the file the disk begins
        private readonly FileStream _file;

        public long Length { get; }
        public string Format => "Flat Extent";

        public OffsetRaw(string path, long fileOffset, long length)
        {
            _start = fileOffset;
            _file = FileAt.OpenRead(path);
            Length = length;
        }

        public byte[] Read(long offset, int count)
        {
            int n = (int)Math.Min(count, Math.Max(0, Length - offset));
            var buf = new byte[n];
            FileAt.ReadInto(_file, _start + offset, buf, 0, n);
            return buf;
        }

        public void Dispose() => _file.Dispose();
    }

    //
    // The two 'hosted sparse' containers the format keeps, and the growing file's trailer.
    //
    private sealed class SparseExtent : IImageSource
    {
        private const ulong GdAtEnd = ulong.MaxValue;
        private const long MaxGrainSectors = 4096;
        private const int MaxEntriesPerTable = 4096;
        private const int CowdEntriesPerTable = 4096;
        private const ulong MaxHeaderValue = 9_007_199_254_740_991UL;
        private const ulong MaxDirectorySector = 18_014_398_509_481_983UL;
        private const long MaxDirectoryBytes = 1_073_741_823;

        private static readonly byte[] NotWritten = new byte[0];
        private static readonly byte[] Zeroed = new byte[0];

        private readonly FileStream _file;
        private readonly long _grainBytes;
        private readonly int _entriesPerTable;
        private readonly uint[] _directory;
        private readonly bool _zeroedGrainEntries;  // entry 1 means 'reads as zeros', not 'a grain at sector 1'
        private readonly ChunkCache _tables = new ChunkCache(256);
        private readonly ChunkCache _grains = new ChunkCache(64);

        public long Length { get; }
        public string Format => "Sparse Extent";
        public bool Compressed { get; }
        public string? EmbeddedDescriptor { get; }

        public SparseExtent(string path)
        {
            _file = FileAt.OpenRead(path);
            try
            {
                byte[] h = FileAt.Read(_file, 0, 512);
                long capacity; long grain; long directoryEntries;
                ulong gdOffset;

                // The two revisions of this format keep the same idea (a capacity, a grain size, a position of
                // the tables) but not the same header.
                if (VmdkImage.IsCowd(h))
                {
                    if (h.Length < 32) throw new InvalidDataException("The VMDK sparse header is damaged.");
                    capacity = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(12));
                    grain = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(16));
                    gdOffset = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(20));
                    directoryEntries = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(24));
                    _entriesPerTable = CowdEntriesPerTable;
                }
                else
                {
                    gdOffset = BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(56));
                    if (gdOffset == GdAtEnd)
                    {
                        // A disk still being written keeps its table at the *end* of the file, so it can grow
                        // without rewriting the header; the real geometry is in the trailer, 1,024 bytes back.
                        h = FileAt.Read(_file, _file.Length - 1024, 512);
                        gdOffset = BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(56));
                    }
                    if (!VmdkImage.IsSparse(h)) throw new InvalidDataException("The VMDK sparse header is damaged.");
                    ulong flags = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(8));
                    capacity = (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(12)), MaxHeaderValue);
                    grain = (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(20)), MaxHeaderValue);
                    _entriesPerTable = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(44)), int.MaxValue);
                    ushort algorithm = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(77));
                    // Bit 16 of the flags marks compressed grains, and algorithm 1 is deflate...
                    Compressed = (flags & 0x1_0000u) != 0 && algorithm == 1;
                    // ...and bit 2 says a table entry of 1 reads as zeros rather than as a grain whose sector is 1.
                    _zeroedGrainEntries = (flags & 0x4u) != 0;
                    directoryEntries = -1;
                    long descriptorSectors = (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(28)), MaxHeaderValue);
                    long descriptorLen = (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(36)), MaxHeaderValue);
                    // A hosted sparse file that *is* the disk carries the disk's own descriptor inside it.
                    if (descriptorSectors > 0 && descriptorLen > 0)
                        EmbeddedDescriptor = Encoding.UTF8.GetString(
                            FileAt.Read(_file, descriptorSectors * 512, (int)Math.Min(descriptorLen * 512, MaxDescriptorBytes))).TrimEnd('\0');
                }

                Length = capacity * 512;
                _grainBytes = grain * 512;
                // A grain of no sectors would divide by zero, and an oversized grain or table means a damaged header.
                if (grain <= 0 || grain > MaxGrainSectors || _entriesPerTable is <= 0 or > MaxEntriesPerTable) throw new InvalidDataException("The VMDK grain geometry is invalid.");
                long grains = (capacity + grain - 1) / grain;
                if (directoryEntries < 0) directoryEntries = (grains + _entriesPerTable - 1) / _entriesPerTable;

                // The directory: which table each group of grains lives in, one 4-byte sector number per group.
                byte[] dir = FileAt.Read(_file, (long)Math.Min(gdOffset, MaxDirectorySector) * 512, (int)Math.Min(directoryEntries * 4, MaxDirectoryBytes)); _directory = new uint[dir.Length / 4];
                for (int i = 0; i < _directory.Length; i++)
                    _directory[i] = BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(i * 4));
            }
            catch { _file.Dispose(); throw; }
        }

        public byte[] Read(long offset, int count)
        {
            if (offset < 0 || count <= 0 || offset >= Length) return [];
            var buf = new byte[(int)Math.Min(count, Length - offset)];
            ReadInto(offset, buf, 0, buf.Length, null, 0);
            return buf;
        }

        public void ReadInto(long offset, byte[] buffer, int index, int count, IImageSource? parent, long parentOffset)
        {
            if (offset < 0 || offset >= Length) return;
            count = (int)Math.Min(count, Length - offset);
            int done = 0;
            while (done < count)
            {
                long pos = offset + done;
                long grain = pos / _grainBytes;
                int within = (int)(pos % _grainBytes);
                int take = (int)Math.Min(count - done, _grainBytes - within);
                var bytes = _grains.GetOrAdd(grain, LoadGrain);
                if (bytes == NotWritten) ParentAt.Read(parent, parentOffset + done, buffer, index + done, take);
                // A zero-length grain reads as zeros: the buffer is left as it is.
                else if (bytes.Length > within) Array.Copy(bytes, within, buffer, index + done, Math.Min(take, bytes.Length - within));
                done += take;
            }
        }

        private byte[] LoadGrain(long grain)
        {
            long inTable = grain / _entriesPerTable;
            int within = (int)(grain % _entriesPerTable);
            if (inTable >= _directory.Length || _directory[inTable] == 0) return NotWritten;

            var table = _tables.GetOrAdd(inTable, t =>
                FileAt.Read(_file, _directory[t] * 512L, _entriesPerTable * 4));
            // A table the directory pointed at can run out before the entry this grain is asked for: a stream that described more capacity than its container actually holds, or one cut off mid-table.
            if (within * 4 + 4 > table.Length) return NotWritten;
            uint sector = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(within * 4));
            if (sector == 0) return NotWritten;
            if (sector == 1 && _zeroedGrainEntries) return Zeroed;
            if (!Compressed) return FileAt.Read(_file, sector * 512L, (int)_grainBytes);

            // A stream-optimized disk stores each grain deflated, behind a small header giving the position and the deflated length.
            // A grain that will not inflate reads as zeros rather than being refused.
            try
            {
                byte[] hdr = FileAt.Read(_file, sector * 512L, 12);
                int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(8));
                using var z = new System.IO.Compression.ZLibStream(
                    new MemoryStream(FileAt.Read(_file, sector * 512L + 12, size)), System.IO.Compression.CompressionMode.Decompress);
                // One Read may return less than the grain, so it is repeated until the grain is full or the stream ends; what is left stays zero.
                var inflated = new byte[_grainBytes];
                int have = 0;
                while (have < inflated.Length)
                {
                    int n = z.Read(inflated, have, inflated.Length - have);
                    if (n <= 0) break;
                    have += n;
                }
                return inflated;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
            {
                AuditLog.Warning("devices", $"Grain {grain:N0} of the VMDK could not be decoded ({ex.Message}); it reads as zeros.");
                return Zeroed;
            }
        }

        public void Dispose() => _file.Dispose();
    }
}
