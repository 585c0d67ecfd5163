using System.Buffers.Binary;

namespace DataRecoveryPro.Core.FileSystems;

public sealed partial class ZfsVolume
{
    /// <summary>The compression type a file's block table is recorded under.</summary>
    public const int BlockTableType = 1010;

    /// <summary>A label's 112 KiB nvpair list, after its first 16 KiB.</summary>
    private const int NvListOffset = 16 << 10;
    /// <summary>
    /// The label's nvlist is 112 KiB long, from byte 16 KiB to byte 128 KiB.
    /// </summary>
    private const int NvListSize = 112 << 10;
    /// <summary>The label's 128 KiB ring of uberblocks.</summary>
    private const int RingOffset = 128 << 10;
    /// <summary>
    /// 128 KiB of ring fills the rest of the 256 KiB label.
    /// </summary>
    private const int RingSize = 128 << 10;

    /// <summary>The magic a system-attribute bonus buffer begins with.</summary>
    private const uint SaMagic = 0x2F505A;

    private const ulong ZbtLeaf = 0x8000000000000000UL;     // ZBT_LEAF
    private const ulong ZbtHeader = 0x8000000000000001UL;
    private const ulong ZbtMicro = 0x8000000000000003UL;
    private const ulong ZapMagic = 0x2F52AB2ABUL;           // ZAP_MAGIC
    private const uint ZapLeafMagic = 0x2AB1EAF;           // ZAP_LEAF_MAGIC

    // DMU object types.
    private const byte OtDslDir = 12;
    private const byte OtDslDataset = 16;
    private const byte OtZnode = 17;        // the older znode bonus
    private const byte OtPlainFile = 19;    // a plain file's content object
    private const byte OtSa = 44;           // a system-attribute bonus

    // Object set type (os_type).
    private const ulong OstZfs = 2;
    private const ulong OstZvol = 3;

    // ZFS's compression function numbers.
    private const int CompressOff = 2, CompressLzjb = 3, CompressEmpty = 4, CompressGzip1 = 5,
        CompressGzip9 = 13, CompressZle = 14, CompressLz4 = 15, CompressZstd = 16;

    /// <summary>Far beyond any real tree, so that corruption cannot loop.</summary>
    private const int MaxDepth = 256;
    /// <summary>
    /// Limits that stop corrupt metadata from running the walk forever or filling memory.
    /// MaxFileBlocks bounds the pointer array of a single file.
    /// </summary>
    private const long MaxEntries = 10_000_000, MaxZapBlocks = 65_536, MaxFileBlocks = 1L << 26;

    /// <summary>Blocks decompressed once are asked for many times: each indirect block is read for
    /// every file under it, and a ZAP leaf for every entry it holds.</summary>
    private readonly Dictionary<(ulong W0, ulong W1), byte[]> _cache = new();
    /// <summary>
    /// The limit past which the block and dnode caches are emptied.
    /// </summary>
    private const int CacheLimit = 4096;

    /// <summary>One dataset's object set.</summary>
    private sealed class ObjectSet
    {
        public byte[] Meta { get; }
        /// <summary>
        /// Cached dnode blocks, each loaded once per object set. A null is kept too, so a block
        /// that failed is not read again.
        /// </summary>
        public Dictionary<long, byte[]?> DnodeBlocks { get; }
        /// <summary>SA layout number -> ordered list of attribute numbers, and attribute number -> fixed byte length (0 if variable-length).</summary>
        public Dictionary<int, ushort[]>? Layouts { get; set; }
        public Dictionary<int, int>? Lengths { get; set; }
        public Dictionary<string, int>? Numbers { get; set; }
        public ObjectSet(byte[] meta) { Meta = meta; DnodeBlocks = new(); }
    }

    /// <summary>A dataset reached from the root dataset's directory.</summary>
    private sealed record Dataset(string Name, ObjectSet? Objects, string? Skipped);

    /// <summary>Size, modification time and mode of a living object.</summary>
    private readonly record struct Attrs(ulong Mode, long Size, DateTime? Modified);

    /// <summary>One copy of a block: its vdev, its offset and allocated size in bytes, and whether it is a gang block.</summary>
    private readonly record struct Dva(ulong Vdev, long Offset, long Allocated, bool Gang);

    /// <summary>
    /// The SA attributes in their default order, registered first so that an object can be
    /// decoded where the object set's own registry is not read.
    /// </summary>
    private static readonly (string Name, int Length)[] DefaultAttributes =
    {
        ("ZPL_ATIME", 16), ("ZPL_MTIME", 16), ("ZPL_CTIME", 16), ("ZPL_CRTIME", 16),
        ("ZPL_GEN", 8), ("ZPL_MODE", 8), ("ZPL_SIZE", 8), ("ZPL_PARENT", 8), ("ZPL_LINKS", 8),
        ("ZPL_XATTR", 8), ("ZPL_RDEV", 8), ("ZPL_FLAGS", 8), ("ZPL_UID", 8), ("ZPL_GID", 8),
        ("ZPL_PAD", 32), ("ZPL_ZNODE_ACL", 88), ("ZPL_DACL_COUNT", 8), ("ZPL_SYMLINK", 0),
        ("ZPL_SCANSTAMP", 32), ("ZPL_DACL_ACES", 0), ("ZPL_DXATTR", 0), ("ZPL_PROJID", 8),
    };

    // --- Block pointer (blkptr_t) ----------------------------------------

    /// <summary>
    /// One decoded block pointer (blkptr_t): up to three DVAs, compression, size and the
    /// checksum to verify after read.
    /// </summary>
    private readonly struct Bp
    {
        private readonly ulong[] _w;

        private Bp(ulong[] words) => _w = words;

        public static Bp At(byte[] b, int at)
        {
            // Words lying past the buffer read as zero, so a short buffer gives a hole rather than
            // throwing.
            var w = new ulong[16];
            for (var i = 0; i < 16; i++)
                w[i] = at + i * 8 + 8 <= b.Length ? BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at + i * 8)) : 0;
            return new Bp(w);
        }

        public ulong Word(int i) => _w[i];

        private ulong Prop => _w[6];        // bit 39 EMBEDDED; bits 32-38 COMP; bits 56-60 LEVEL; bit 61 CRYPT
        public bool IsEmbedded => (Prop >> 39 & 1) != 0;
        /// <summary>Whether this block lives inside an encrypted dataset, so its file contents on disk are AES ciphertext rather than plain data.</summary>
        public bool UsesCrypt => (Prop >> 61 & 1) != 0;
        public bool IsHole => !IsEmbedded && _w[0] == 0 && _w[1] == 0;
        public int Compression => (int)(Prop >> 32 & 0x7F);
        public int Checksum => (int)(Prop >> 40 & 0xFF);
        /// <summary>
        /// Shares its bits with Checksum: in an embedded pointer those bits hold the embedded type.
        /// </summary>
        public int EmbeddedType => (int)(Prop >> 40 & 0xFF);    // BPE_GET_ETYPE
        public int Level => (int)(Prop >> 56 & 0x1F);
        /// <summary>
        /// The gang bit is the top bit of the first DVA's offset word.
        /// </summary>
        public bool IsGang => !IsEmbedded && (_w[1] >> 63) != 0;    // second part of DVA1

        /// <summary>Logical size of the block in bytes, as stored for a decompressor to expand.</summary>
        public int LogicalSize => IsEmbedded
            ? (int)(Prop & 0x1FFFFFF) + 1                 // BPE_GET_LSIZE
            : (int)(Prop & 0xFFFF) + 1 << 9;              // bits 0-15: sectors after 512-byte alignment

        /// <summary>Physical size of the stored (compressed, checksummed) block.</summary>
        public int PhysicalSize => IsEmbedded
            ? (int)(Prop >> 25 & 0x7F) + 1                // BPE_GET_PSIZE
            : (int)(Prop >> 16 & 0xFFFF) + 1 << 9;

        /// <summary>The copy of the block at a given DVA index (0-2).</summary>
        public Dva Dva(int i) => new(
            Vdev: _w[2 * i] >> 32 & 0xFFFFFF,
            Offset: ((long)_w[2 * i + 1] & long.MaxValue) << 9,     // re-expressed in bytes
            Allocated: ((long)_w[2 * i] & 0xFFFFFF) << 9,           // same re-expression
            Gang: (_w[2 * i + 1] >> 63) != 0);

        /// <summary>A block's contents when ZFS has embedded them in its own block pointer.</summary>
        public byte[] EmbeddedPayload()
        {
            var raw = new byte[112];
            var n = 0;
            // Every word but words 6 and 10 holds payload.
            for (var i = 0; i < 16; i++)
            {
                if (i is 6 or 10) continue;
                BinaryPrimitives.WriteUInt64LittleEndian(raw.AsSpan(n), _w[i]);
                n += 8;
            }
            // The payload is cut to the physical size, at most 112 bytes: 16 words less the two
            // skipped, times 8.
            return raw[..Math.Min(PhysicalSize, 112)];
        }
    }
}
