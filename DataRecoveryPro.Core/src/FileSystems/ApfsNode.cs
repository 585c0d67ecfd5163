using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>One key/value record pulled out of an apfs_btree_node_phys_t.</summary>
internal readonly record struct ApfsEntry(int KeyAt, int KeyLength, int ValueAt, int ValueLength);

/// <summary>
/// A parsed apfs_btree_node_phys_t.
/// Keys and values sit in the area between the table of contents and the end of the block
/// (minus the trailing btree info on a root node). We expose the raw block plus the parsed header and let
/// each navigator interpret the entries its own way.
/// </summary>
internal sealed class ApfsNode
{
    private ApfsNode(byte[] block) { Block = block; }

    public byte[] Block { get; }
    public ulong Oid { get; private init; }
    public ulong Xid { get; private init; }
    public uint Type { get; private init; }
    public uint Subtype { get; private init; }
    public ushort Flags { get; private init; }
    public ushort Level { get; private init; }
    public uint KeyCount { get; private init; }

    public bool IsRoot => (Flags & ApfsObjects.NodeRoot) != 0;
    public bool IsLeaf => (Flags & ApfsObjects.NodeLeaf) != 0 || Level == 0;
    public bool IsFixed => (Flags & ApfsObjects.NodeFixedKv) != 0;

    /// <summary>Parse one block: checksum first, then type, subtype and level sanity.
    /// Returns null if it doesn't look like a btree node we'd trust.</summary>
    public static ApfsNode? Parse(byte[] block, uint subtype)
    {
        if (block.Length < 0x200) return null;
        if (!ApfsObjects.ChecksumValid(block)) return null;
        var type = ApfsObjects.Type(block);
        if (type != ApfsObjects.TypeBtreeNode && type != ApfsObjects.TypeBtree) return null;
        // The caller names the expected subtype, so a valid node from a different tree is refused.
        if (ApfsObjects.Subtype(block) != subtype) return null;

        var flags = ApfsObjects.U16(block, 32);
        var level = ApfsObjects.U16(block, 34);
        // Caps tree depth so a corrupt level can't drive navigators into an unbounded descent.
        if (level > 32) return null;
        // Rejects blocks where the leaf flag and level zero disagree, so IsLeaf can't get a
        // contradicting pair from a parsed node.
        if ((flags & ApfsObjects.NodeLeaf) != 0 != (level == 0)) return null;   // leaf bit and level must agree

        return new ApfsNode(block)
        {
            Oid = ApfsObjects.Oid(block), Xid = ApfsObjects.Xid(block), Type = type, Subtype = subtype,
            Flags = flags, Level = level, KeyCount = ApfsObjects.U32(block, 36),
        };
    }

    /// <summary>Walk the keys/values in a node. Fixed-size nodes stride 4-byte table entries;
    /// variable-size nodes stride 8. Entries whose value offset is 0xFFFF (deleted) are skipped.</summary>
    public List<ApfsEntry> Entries(int fixedKey = 16, int fixedValue = 16)
    {
        var list = new List<ApfsEntry>();
        var b = Block;
        var n = b.Length;
        var tableOff = ApfsObjects.U16(b, 40);    // btn_table_space.off
        var tableLen = ApfsObjects.U16(b, 42);    // btn_table_space.len
        // The table offset counts from the end of the 56-byte node header, not from the block
        // start.
        var tocOff = 56 + tableOff;
        var keysOff = tocOff + tableLen;
        // On a root node the value area ends before the trailing btree info, so value offsets
        // count back from that point instead of the block end.
        var valsEnd = n - (IsRoot ? ApfsObjects.BtreeInfoSize : 0);

        // An empty list is returned when the table would begin inside the header or the key area
        // would start past the value area's end.
        if (tocOff < ApfsObjects.NodeHeaderSize || keysOff > valsEnd) return list;

        var stride = IsFixed ? 4 : 8;
        // KeyCount is capped by the number of whole entries the table can hold, so a corrupt count
        // can't make reads go past the table.
        var max = (int)Math.Min(KeyCount, (uint)(tableLen / stride));
        for (var i = 0; i < max; i++)
        {
            var e = tocOff + i * stride;
            int kOff, kLen, vOff, vLen;
            if (IsFixed)
            {
                kOff = ApfsObjects.U16(b, e);
                kLen = fixedKey;
                vOff = ApfsObjects.U16(b, e + 2);
                // Non-leaf fixed-size entries always get an 8-byte value, whatever fixedValue is,
                // because the child pointer is read there.
                vLen = IsLeaf ? fixedValue : 8;   // non-leaf fixed entries store one 8-byte oid/off value
            }
            else
            {
                kOff = ApfsObjects.U16(b, e);
                kLen = ApfsObjects.U16(b, e + 2);
                vOff = ApfsObjects.U16(b, e + 4);
                vLen = ApfsObjects.U16(b, e + 6);
            }
            if (vOff == 0xFFFF) continue;   // deleted child
            var keyAt = keysOff + kOff;
            var valAt = valsEnd - vOff;     // offsets in the value area count back from its end
            // Keys shorter than 8 bytes are dropped, and each key must end by valsEnd, so it can
            // reach into the value area but not past it.
            if (keyAt < keysOff || keyAt + kLen > valsEnd || kLen < 8) continue;
            // For example, a 4096-byte root gives valsEnd 4056, so vOff 16 puts the value at 4040,
            // and a vLen over 16 is dropped.
            if (valAt < keysOff || vLen < 0 || valAt + vLen > valsEnd) continue;
            list.Add(new ApfsEntry(keyAt, kLen, valAt, vLen));
        }
        return list;
    }
}
