using System.Buffers.Binary;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Imaging;

/// <summary>
/// A VHDX is not the bytes behind a header — the data is stored in 32 MiB blocks behind a block
/// allocation table, inside a header / log / metadata structure of its own. Only one header is
/// current at a time, so the one that holds the disk must be the highest-sequence one, and the log
/// must be identified — ours is empty, all zeros, which the format permits and says nothing of
/// pending writes.
/// </summary>
internal sealed class VhdxWriter : ExtentWriter
{
    /// <summary>
    /// Every region offset below is a whole number of MiB, and each data block is 32 MiB.
    /// </summary>
    private const long MiB = 1048576, BlockSize = 32 * MiB;
    private const long LogAt = 1 * MiB, LogLength = 1 * MiB;
    private const long MetadataAt = 2 * MiB, MetadataLength = 1 * MiB;
    private const long BatAt = 3 * MiB;

    private readonly int _sectorSize;

    private static readonly Guid BatRegion = new("2DC27766-F623-4200-9D64-115E9BFD4A08");
    private static readonly Guid MetadataRegion = new("8B7CA206-4790-4B9A-B8FE-575F050F886E");
    private static readonly Guid FileParameters = new("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
    private static readonly Guid VirtualDiskSize = new("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
    private static readonly Guid VirtualDiskId = new("BECA12AB-B2E6-4523-93EF-C309E000C746");
    private static readonly Guid LogicalSectorSize = new("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");
    private static readonly Guid PhysicalSectorSize = new("CDA348C7-445D-4471-9CC9-E9885251C556");

    private static long Blocks(long length) => (length + BlockSize - 1) / BlockSize;
    /// <summary>
    /// Blocks covered by one sector-bitmap chunk: 128 with 512-byte sectors, 1024 with 4096-byte
    /// sectors.
    /// </summary>
    private static long ChunkRatio(int sectorSize) => (8 * MiB) * sectorSize / BlockSize;

    private static long BatEntries(long length, int sectorSize)
    {
        long blocks = Blocks(length), ratio = ChunkRatio(sectorSize);
        // The count is rounded up to whole chunks, and each chunk adds one bitmap slot. For a 100
        // GiB disk at 512 bytes that is 3200 blocks in 25 chunks, so 25 × 129 = 3225 entries.
        return ((blocks + ratio - 1) / ratio) * (ratio + 1);       // one sector-bitmap entry per chunk
    }

    /// <summary>
    /// Entries are 8 bytes each, rounded up to a whole MiB. The 3225 entries above take 25800
    /// bytes, which is 1 MiB of table.
    /// </summary>
    private static long BatLength(long length, int sectorSize) =>
        BatEntries(length, sectorSize) * 8 / MiB * MiB is var n && n == BatEntries(length, sectorSize) * 8
            ? n : (BatEntries(length, sectorSize) * 8 + MiB - 1) / MiB * MiB;

    /// <summary>
    /// Data begins right after the BAT, so it always falls on a MiB boundary, which the BAT's
    /// MiB-based offsets depend on.
    /// </summary>
    private static long DataStart(long length, int sectorSize) => BatAt + BatLength(length, sectorSize);

    /// <summary>Bytes the container adds to a disk of this length, beyond the disk itself.</summary>
    internal static long Overhead(long length) => DataStart(length, 512) + Blocks(length) * BlockSize - length;

    /// <summary>A 4096-byte sector must divide the length, or the format turns the disk into two — 512-byte readable, 4096-byte not.</summary>
    private static int Sector(int sectorSize, long length) =>
        sectorSize == 4096 && length % 4096 == 0 ? 4096 : 512;

    /// <summary>
    /// Sector() is applied here the same way as in the field, so the data start handed to the base
    /// matches the BAT layout written in Finish. The finished file holds every block at its full 32
    /// MiB, so the last block is padded past the disk's length.
    /// </summary>
    public VhdxWriter(string path, long length, int sectorSize, bool resume)
        : base([path], length, length, DataStart(length, Sector(sectorSize, length)), resume,
               fileLength: _ => DataStart(length, Sector(sectorSize, length)) + Blocks(length) * BlockSize)
    {
        // This must agree with the value used in the base call, or the BAT would point to offsets
        // other than where the data was written.
        _sectorSize = Sector(sectorSize, length);
    }

    public override void Finish(IReadOnlyList<HashValue> hashes, IReadOnlyList<(long Offset, long Length)> unreadable,
                                Func<string, string> nameOf)
    {
        byte[] Parameters()
        {
            var p = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)BlockSize);  // block size
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(4), 1);      // fixed, no parent
            return p;
        }

        /* The file type identifier — "vhdxfile", the format's own label for its header */
        var ftiFile = new byte[64 * 1024];
        "vhdxfile"u8.CopyTo(ftiFile);
        // A UTF-16 creator label, placed just after the 8-byte signature.
        System.Text.Encoding.Unicode.GetBytes("DRE Pro").CopyTo(ftiFile, 8);
        WriteAt(First, 0, ftiFile);

        /* Two headers — only one is current, the one with the higher sequence */
        var version = Guid.NewGuid();           // identifies this particular write
        var logGuid = Guid.NewGuid();
        // The second copy gets sequence 2, so it is the current header. Both share the same
        // version and log GUIDs, so either one describes the same disk.
        for (int copy = 0; copy < 2; copy++)
        {
            var header = new byte[4096];
            "head"u8.CopyTo(header);
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(8), (ulong)(copy + 1));
            version.ToByteArray().CopyTo(header, 16);
            logGuid.ToByteArray().CopyTo(header, 32);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(64), 0);          // log version
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(66), 1);          // version
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(68), (uint)LogLength);
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(72), LogAt);
            // The checksum is taken while its own field is still zero and only then stored, which
            // is the order a reader checks it in.
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), BtrfsVolume.Crc32C(header));
            WriteAt(First, (copy + 1) * 64 * 1024, header);
        }

        /* The region table, twice — whose entries name the BAT and the metadata region */
        var region = new byte[64 * 1024];
        "regi"u8.CopyTo(region);
        // Two entries, the BAT and the metadata region.
        BinaryPrimitives.WriteUInt32LittleEndian(region.AsSpan(8), 2);
        WriteRegionEntry(region.AsSpan(16), BatRegion, BatAt, BatLength(Length, _sectorSize));
        WriteRegionEntry(region.AsSpan(48), MetadataRegion, MetadataAt, MetadataLength);
        // As with the header, the CRC covers the table with its checksum field still zero.
        BinaryPrimitives.WriteUInt32LittleEndian(region.AsSpan(4), BtrfsVolume.Crc32C(region));
        WriteAt(First, 3 * 64 * 1024, region);
        WriteAt(First, 4 * 64 * 1024, region);                          // the alternate

        // An all-zero log holds no entries, so there is nothing to replay when the disk is opened.
        WriteAt(First, LogAt, new byte[LogLength]);                    // empty, identified

        /* The metadata — the disk's size and its sector geometry, which the BAT is counted against */
        var metadata = new byte[MetadataLength];
        "metadata"u8.CopyTo(metadata);
        var items = new (Guid Id, byte[] Data, uint Flags)[]
        {
            (FileParameters,    Parameters(),                                   4 /* required, not virtual */),
            (VirtualDiskSize,   BitConverter.GetBytes(Length),                   6 /* virtual, required */),
            (VirtualDiskId,     Guid.NewGuid().ToByteArray(),                    6),
            (LogicalSectorSize, BitConverter.GetBytes((uint)_sectorSize),        6),
            (PhysicalSectorSize,BitConverter.GetBytes(4096u),                    6),
        };
        BinaryPrimitives.WriteUInt16LittleEndian(metadata.AsSpan(10), (ushort)items.Length);
        // Item data starts 64 KiB into the region, after the table of entries, and each item is
        // padded to 8 bytes.
        int offset = 64 * 1024;
        for (int i = 0; i < items.Length; i++)
        {
            // The table's own 32-byte header comes first, then one 32-byte entry per item.
            var e = metadata.AsSpan(32 + i * 32, 32);
            items[i].Id.ToByteArray().CopyTo(e);
            BinaryPrimitives.WriteUInt32LittleEndian(e.Slice(16), (uint)offset);
            BinaryPrimitives.WriteUInt32LittleEndian(e.Slice(20), (uint)items[i].Data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(e.Slice(24), items[i].Flags);
            items[i].Data.CopyTo(metadata, offset);
            offset += 8 * ((items[i].Data.Length + 7) / 8);
        }
        WriteAt(First, MetadataAt, metadata);

        /* The block allocation table — one entry per block, a chunk's sector bitmap entry after each chunk */
        var bat = new byte[BatLength(Length, _sectorSize)];
        long per = ChunkRatio(_sectorSize);
        long blocks = Blocks(Length);
        for (long block = 0; block < blocks; block++)
        {
            // Skips one slot after every full chunk, leaving the bitmap entry. At 512-byte
            // sectors, block 128 lands in entry 129.
            long entry = block + block / per;
            // DataAt is MiB-aligned, so this divides exactly. The offset in MiB goes into the
            // entry's upper bits, above the 20-bit field the state shares.
            ulong megabyte = (ulong)((DataAt + block * BlockSize) / MiB);
            BinaryPrimitives.WriteUInt64LittleEndian(bat.AsSpan((int)(entry * 8)),
                (megabyte << 20) | 6 /* fully present */);
        }
        WriteAt(First, BatAt, bat);
    }

    internal static void WriteRegionEntry(Span<byte> e, Guid id, long offset, long length)
    {
        id.ToByteArray().CopyTo(e);
        BinaryPrimitives.WriteUInt64LittleEndian(e.Slice(16), (ulong)offset);
        BinaryPrimitives.WriteUInt32LittleEndian(e.Slice(24), (uint)length);
        // A reader that does not know a required region must refuse the file rather than open it
        // without that region.
        BinaryPrimitives.WriteUInt32LittleEndian(e.Slice(28), 1);       // is-required, so no reader guesses past it
    }
}
