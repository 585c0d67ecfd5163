using System;
using System.Buffers.Binary;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// APFS object primitives: object type and flag constants, b-tree node flags,
/// the Fletcher-64 object checksum, and little-endian readers for the object header.
/// </summary>
internal static class ApfsObjects
{
    // object type in o_type low 16 bits (APFS_STORAGE_TYPE_MASK)
    public const uint TypeNxSuperblock = 0x00000001;
    public const uint TypeBtree = 0x00000002;
    public const uint TypeBtreeNode = 0x00000003;
    public const uint TypeSpaceman = 0x00000005;
    public const uint TypeSpacemanCab = 0x00000006;
    public const uint TypeSpacemanCib = 0x00000007;
    public const uint TypeSpacemanFreeQueue = 0x00000009;
    public const uint TypeOmap = 0x0000000B;
    public const uint TypeCheckpointMap = 0x0000000C;
    public const uint TypeFs = 0x0000000D;
    public const uint TypeFsTree = 0x0000000E;
    public const uint TypeSnapMetaTree = 0x00000010;
    public const uint TypeFextTree = 0x0000001F;
    public const uint TypeMask = 0x0000FFFF;

    public const uint FlagPhysical = 0x40000000;
    public const uint FlagEphemeral = 0x80000000;

    public const uint NxMagic = 0x4253584E; // "NXSB"
    public const uint FsMagic = 0x42535041; // "APSB"

    // node flags
    public const ushort NodeRoot = 0x0001;
    public const ushort NodeLeaf = 0x0002;
    public const ushort NodeFixedKv = 0x0004;

    public const int BtreeInfoSize = 0x28;     // btree_info_t at the end of a root node
    public const int NodeHeaderSize = 56;      // obj_phys(32) + flags(2)+level(2)+nkeys(4) + toc(4)+key+free+val

    /// <summary>Fletcher-64 over a whole object block: sum 32-bit words into a low and a high sum,
    /// reduce mod 2^32-1 periodically, then derive the low and high check values.</summary>
    public static ulong Fletcher64(ReadOnlySpan<byte> data)
    {
        const ulong ModBase = 0xFFFFFFFF; // 2^32 - 1
        ulong sumLow = 0, sumHigh = 0;
        // Only whole 32-bit words are summed; up to 3 trailing bytes of a block whose length isn't
        // a multiple of 4 are ignored.
        int n = data.Length / 4;
        for (var i = 0; i < n; i++)
        {
            sumLow += BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(i * 4, 4));
            sumHigh += sumLow;
            // Reducing every 1024 words keeps both sums under 2^64: sumLow stays under about 2^42,
            // and sumHigh adds at most 1024 of those.
            if (((i & 1023) == 1023)) { sumLow %= ModBase; sumHigh %= ModBase; } // avoid overflow on large blocks
        }
        sumLow %= ModBase;
        sumHigh %= ModBase;
        // Both check values are chosen so that re-summing the data followed by the checksum words
        // brings both sums to 0 mod 2^32-1.
        var ckLow = ModBase - ((sumLow + sumHigh) % ModBase);
        var ckHigh = ModBase - ((sumLow + ckLow) % ModBase);
        return (ckHigh << 32) | ckLow;
    }

    /// <summary>True when an APFS block's stored fletcher64 matches a recompute.
    /// The first 8 bytes hold the checksum; the rest of the block is summed.</summary>
    public static bool ChecksumValid(ReadOnlySpan<byte> obj)
    {
        // 0x40 rules out spans too short to hold the stored checksum and the 32-byte object
        // header.
        if (obj.Length < 0x40) return false;
        var stored = BinaryPrimitives.ReadUInt64LittleEndian(obj);
        // The checksum covers everything after its own 8 bytes, so the stored value isn't part of
        // its input.
        return stored == Fletcher64(obj[8..]);
    }

    public static ulong Oid(byte[] b) => U64(b, 0x08);
    public static ulong Xid(byte[] b) => U64(b, 0x10);
    /// <summary>
    /// Type and subtype keep only the low 16 bits; TypeFlags returns the upper 16, where the
    /// physical and ephemeral flags sit.
    /// </summary>
    public static uint Type(byte[] b) => U32(b, 24) & TypeMask;
    public static uint TypeFlags(byte[] b) => U32(b, 24) & 0xFFFF0000;
    public static uint Subtype(byte[] b) => U32(b, 28) & TypeMask;

        public static ushort U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at, 2));
    public static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at, 4));
    public static ulong U64(byte[] b, int at) => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at, 8));
}
