namespace DataRecoveryPro.Core.Devices.Images;

using System.Buffers.Binary;
using System.IO.Compression;

/// <summary>
/// A QCOW2 image (v2 or v3, plain, deflate or Zstandard clusters, with a backing chain): the
/// standard disk format for KVM, Proxmox, libvirt and OpenStack.
/// A cluster the image does not own falls through to its backing file, exactly like a
/// thin VHDX child.
/// </summary>
internal sealed class Qcow2Image : IImageSource
{
    /// <summary>
    /// Bits 9 to 55: the host offset, which is sector-aligned. The flag bits at 62 and 63 and the
    /// low 9 bits are masked off.
    /// </summary>
    private const ulong OffsetMask = 0x00FFFFFFFFFFFE00UL;
    private readonly FileStream _file;
    private readonly int _clusterBits;
    private readonly bool _zstd;
    private readonly long _clusterSize;
    private readonly int _l2Entries;
    private readonly ulong[] _l1;
    private readonly IImageSource? _parent;
    private readonly ChunkCache _l2 = new(128), _clusters = new(64);

    public long Length { get; }
    public string Format { get; } = "QCOW2";

    public static bool IsQcow2(ReadOnlySpan<byte> head) =>
        head.Length >= 4 && head[0] == 'Q' && head[1] == 'F' && head[2] == 'I' && head[3] == 0xfb;

    /// <summary>Why a QCOW2 header may not be trusted, or <c>null</c> when it may.</summary>
    public static string? Refusal(ReadOnlySpan<byte> h)
    {
        if (h.Length < 72) return "The QCOW2 header is incomplete.";
        if (BinaryPrimitives.ReadUInt32BigEndian(h[32..]) != 0)
            return "This QCOW2 disk is encrypted. Decrypt it first (qemu-img convert with its key), then open the result.";
        int compression = CompressionType(h);
        if (compression is not (0 or 1)) return "This QCOW2 disk uses a compression type this version does not know. Convert it to raw (qemu-img convert -O raw) first.";
        // Incompatible feature bits at 72 (v3): dirty (0), corrupt (1) and compression type (3) are readable here.
        if (BinaryPrimitives.ReadUInt32BigEndian(h[4..]) >= 3 && h.Length >= 80 && (BinaryPrimitives.ReadUInt64BigEndian(h[72..]) & ~0xBUL) != 0)
            return "This QCOW2 disk uses features this version does not read, such as an external data file or extended L2 entries. Convert it to raw (qemu-img convert -O raw) first.";
        return null;
    }

    // The compression type byte sits at 104, only in a v3 header long enough to hold it.
    private static int CompressionType(ReadOnlySpan<byte> h) =>
        BinaryPrimitives.ReadUInt32BigEndian(h[4..]) >= 3 && h.Length > 104 && BinaryPrimitives.ReadUInt32BigEndian(h[100..]) > 104 ? h[104] : 0;

    public Qcow2Image(string path, ImageChain chain)
    {
        _file = FileAt.OpenRead(path);
        try
        {
            var h = FileAt.Read(_file, 0, 112);
            if (!IsQcow2(h)) throw new InvalidDataException("This is not a QCOW2 file.");
            if (Refusal(h) is { } reason) throw new InvalidDataException(reason);
            // Each Zstandard-compressed cluster holds one complete frame.
            _zstd = CompressionType(h) == 1;
            _clusterBits = (int)BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(20));
            // 9 to 21 bits means 512 B to 2 MiB clusters; this also keeps every cluster read
            // within an int.
            if (_clusterBits is < 9 or > 21) throw new InvalidDataException("The QCOW2 cluster size is invalid.");
            _clusterSize = 1L << _clusterBits;
            // Each L2 entry is 8 bytes, so a 64 KiB cluster holds 8,192 entries.
            _l2Entries = (int)(_clusterSize / 8);
            Length = (long)BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(24));
            if (Length < 0) throw new InvalidDataException("The QCOW2 disk size is invalid.");
            long l1Entries = BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(36));
            long l1Offset = (long)BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(40));
            // Only the entries that cover the disk's length are ever looked up.
            long perL1 = _clusterSize * _l2Entries;
            // Rounded up. Example: 64 KiB clusters cover 512 MiB per L1 entry, so a 1 GiB disk
            // needs 2.
            long l1Needed = Length / perL1 + (Length % perL1 == 0 ? 0 : 1);
            var l1 = FileAt.Read(_file, l1Offset, (int)Math.Min(Math.Min(l1Entries, l1Needed) * 8, (1L << 30) - 1));
            _l1 = new ulong[l1.Length / 8];
            for (var i = 0; i < _l1.Length; i++) _l1[i] = BinaryPrimitives.ReadUInt64BigEndian(l1.AsSpan(i * 8));
            long bfOffset = (long)Math.Min(BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(8)), long.MaxValue);
            // Capped at 1023 bytes so a damaged length cannot force a large read.
            int bfSize = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(16)), 1023u);
            if (bfOffset != 0)
            {
                var name = System.Text.Encoding.UTF8.GetString(FileAt.Read(_file, bfOffset, bfSize));
                // A backing file may be a URL such as "nbd:10.0.0.5:30031:exportname=vm.qcow2";
                // that is a network source, not a local file name.
                if (name.Contains(':', StringComparison.Ordinal) && !Path.IsPathFullyQualified(name))
                    throw new ImageRefusedException($"This QCOW2 layer's backing image is '{name}', a network or protocol source rather than a file. Flatten the chain where it was made (qemu-img convert -O qcow2 layer.qcow2 flat.qcow2), then open the result.");
                // The parent is searched for by the name's basename among candidates near this
                // file.
                _parent = chain.OpenParent("QCOW2 snapshot layer", ImageChain.NameOf(name), ImageChain.Candidates(path, new[] { name }));
                Format = "QCOW2 (Snapshot Layer)";
            }
        }
        catch { _file.Dispose(); throw; }
    }

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length) return Array.Empty<byte>();
        int want = (int)Math.Min(count, Length - offset), pos = 0;
        var result = new byte[want];
        while (pos < want)
        {
            long vo = offset + pos;
            long cluster = vo >> _clusterBits;
            // _clusterSize is a power of two, so the mask gives the offset inside the cluster.
            int skip = (int)(vo & (_clusterSize - 1)), n = (int)Math.Min(want - pos, _clusterSize - skip);
            var cl = _clusters.GetOrAdd(cluster, Load);
            // An empty cluster (zero or undecodable) copies nothing, leaving zeros; a short
            // backing read fills only what it returned.
            if (cl.Length > skip) Array.Copy(cl, skip, result, pos, Math.Min(n, cl.Length - skip));
            pos += n;
        }
        return result;
    }

    private byte[] Load(long cluster)
    {
        long l1Index = cluster / _l2Entries;
        int l2Index = (int)(cluster % _l2Entries);
        // A cluster past the L1 table is unmapped: it is its backing file's, at the same
        // offset, which is how snapshots compose.
        if (l1Index >= _l1.Length) return Beneath(cluster);
        long l2Offset = (long)(_l1[l1Index] & OffsetMask);
        if (l2Offset == 0) return Beneath(cluster);
        var l2 = _l2.GetOrAdd(l1Index, _ => FileAt.Read(_file, l2Offset, (int)_clusterSize));
        // A truncated L2 table makes the entries past its end unmapped.
        if (l2Index * 8 + 8 > l2.Length) return Beneath(cluster);
        ulong entry = BinaryPrimitives.ReadUInt64BigEndian(l2.AsSpan(l2Index * 8));
        // Bit 62 marks a compressed cluster.
        if ((entry & (1UL << 62)) == 0)
        {
            long file = (long)(entry & OffsetMask);
            // Bit 0 marks an all-zero cluster; an offset of zero falls through to the backing file.
            if ((entry & 1) != 0) return Array.Empty<byte>();
            if (file == 0) return Beneath(cluster);
            return FileAt.Read(_file, file, (int)_clusterSize);
        }
        // Compressed cluster: a host offset in the low bits, a sector count above it.
        int xBits = 62 - (_clusterBits - 8);
        long off = (long)(entry & ((1UL << xBits) - 1));
        // The count is of extra 512-byte sectors. The offset's position inside its first sector is
        // subtracted so the read ends on the last sector.
        int bytes = (int)((((long)((entry >> xBits) & ((1UL << (_clusterBits - 8)) - 1)) + 1) * 512) - (off & 511));
        try
        {
            var raw = FileAt.Read(_file, off, bytes);
            if (_zstd)
            {
                var frame = Zstd.Decompress(raw, (int)_clusterSize) ?? throw new InvalidDataException("not a whole Zstandard frame");
                // A short frame is padded to a full cluster; the tail is zeros.
                if (frame.Length == _clusterSize) return frame;
                var padded = new byte[_clusterSize];
                frame.CopyTo(padded, 0);
                return padded;
            }
            using var inflate = new DeflateStream(new MemoryStream(raw), CompressionMode.Decompress);
            var output = new byte[_clusterSize];
            int filled = 0;
            // Inflate may return less per call; it loops until the cluster is full or the stream
            // ends, and any shortfall stays zero.
            while (filled < output.Length)
            {
                int read = inflate.Read(output, filled, output.Length - filled);
                if (read <= 0) break;
                filled += read;
            }
            return output;
        }
        catch (Exception e) when (e is InvalidDataException or IOException)
        {
            DataRecoveryPro.Core.Diagnostics.AuditLog.Warning("devices", $"Cluster {cluster:N0} of the QCOW2 disk could not be decoded ({e.Message}); it reads as zeros.");
            // A damaged cluster does not fail the read; it reads as zeros and is logged.
            return Array.Empty<byte>();
        }
    }

    // Zero where there is no backing file and no host data.
    private byte[] Beneath(long cluster) => _parent is null ? Array.Empty<byte>() : _parent.Read(cluster * _clusterSize, (int)_clusterSize);

    public void Dispose() { _file.Dispose(); _parent?.Dispose(); }
}
