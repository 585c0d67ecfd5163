/*
 * Reads a heap-on-node out of byte blocks. Open checks block 0's signature and takes the client
 * signature and root HID from it. Get maps a HID to the bytes of one allocation, and BthRecords
 * uses Get to walk a BTH down to its leaf key/data pairs. PstTypes and PstValue then turn raw
 * property bytes into typed values, with null for a type they do not read.
 */
using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// Read-only odczyt heap-on-node [MS-PST] 2.3.1: bloki HN, alokacje po HID i rekordy BTH.
/// Na niepoprawnych danych wszędzie zwraca null zamiast throw.
/// </summary>
internal sealed class PstHeap
{
    /// <summary>
    /// Callers compare ClientSig with 0xBC (property context) or 0x7C (table context), and
    /// BthRecords checks the first header byte against 0xB5.
    /// </summary>
    public const byte TypePc = 0xBC, TypeTc = 0x7C, TypeBth = 0xB5;

    /// <summary>
    /// Indexed by the block number in a HID's top 16 bits; block 0 also holds the heap header.
    /// </summary>
    private readonly List<byte[]> _blocks;

    private PstHeap(List<byte[]> blocks, byte clientSig, uint userRoot)
    {
        _blocks = blocks;
        ClientSig = clientSig;
        UserRoot = userRoot;
    }

    public byte ClientSig { get; }
    public uint UserRoot { get; }

    /// <summary>Otwiera HN z bloków node/subnode. Null jeśli sygnatura nie pasuje.</summary>
    public static PstHeap? Open(List<byte[]> blocks)
    {
        // Block 0 needs 12 bytes so that bytes 2 and 3 and the four-byte root at offset 4 can be
        // read.
        if (blocks == null || blocks.Count == 0 || blocks[0].Length < 12) return null;
        var h0 = blocks[0];
        if (h0[2] != 0xEC) return null; // bSig
        return new PstHeap(blocks, h0[3], BinaryPrimitives.ReadUInt32LittleEndian(h0.AsSpan(4)));
    }

    public byte[]? Get(uint hid)
    {
        // A value with its low 5 bits set names a subnode, not a heap allocation.
        if ((hid & 0x1F) != 0 || hid == 0) return null; // hidType != 0 → nie HID
        // Example: hid 0x10040 gives hidIndex 2 (bits 5 to 15) and block 1 (bits 16 and up).
        int hidIndex = (int)(hid >> 5) & 0x7FF;
        int block = (int)(hid >> 16);
        if (hidIndex == 0 || block >= _blocks.Count) return null;
        byte[] b = _blocks[block];
        if (b.Length < 2) return null;
        int pages = BinaryPrimitives.ReadUInt16LittleEndian(b);
        // The first ushort is the offset of the allocation map: two ushorts, then start offsets
        // where allocation n runs from entry n-1 to entry n.
        if (pages + 4 > b.Length) return null;
        int itemCount = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(pages));
        // hidIndex is 1-based, so hidIndex 2 reads entries 1 and 2; this bound makes sure both lie
        // inside the block.
        if (hidIndex > itemCount || pages + 4 + (hidIndex + 1) * 2 > b.Length) return null;
        int start = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(pages + 4 + (hidIndex - 1) * 2));
        int end = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(pages + 4 + hidIndex * 2));
        // An allocation must end at or before the map's offset, so returned data never includes
        // the map.
        if (start > end || end > pages || end > b.Length) return null;
        return b[start..end];
    }

    /// <summary>Leaf BTH records (cbKey==2 dla PC, cbKey==4=RowId dla TC). Null jeśli node nie BTH,
    /// cbKey/cbEnt poza zakresem albo level > 8.</summary>
    public System.Collections.Generic.List<(byte[] key, byte[] data)>? BthRecords(uint hidHeader, out int cbKey, out int cbEnt)
    {
        cbEnt = cbKey = 0;
        var h = Get(hidHeader);
        if (h == null || h.Length < 8 || h[0] != TypeBth) return null;
        cbKey = h[1]; cbEnt = h[2];
        int level = h[3]; uint root = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(4));
        var records = new System.Collections.Generic.List<(byte[], byte[])>();
        // Only key sizes 2, 4, 8 or 16, entry sizes 1 to 32 and at most 8 index levels pass.
        bool sane = cbKey is 2 or 4 or 8 or 16 && cbEnt is >= 1 and <= 32 && level <= 8;
        if (!sane) return null;
        // A root of 0 is an empty tree, so the result is an empty list rather than null.
        if (root == 0) return records;
        int k = cbKey, d = cbEnt;
        var seen = new HashSet<uint>();
        bool Visit(uint hid, int level)
        {
            // seen stops any HID met twice, so a cyclic tree still ends; the cap is checked per
            // node, so one leaf can push the count past a million.
            if (!seen.Add(hid) || records.Count > 1_000_000) return false;
            var node = Get(hid);
            if (node == null) return false;
            if (level == 0)
            {
                // A leaf is a run of key+data entries; a trailing piece shorter than one entry is
                // skipped.
                for (int i = 0; i + k + d <= node.Length; i += k + d)
                    records.Add((node[i..(i + k)], node[(i + k)..(i + k + d)]));
                return true;
            }
            bool ok = true;
            // Index entries are a key plus a 4-byte child HID, each child read one level lower.
            for (int i = 0; i + k + 4 <= node.Length; i += k + 4)
                ok &= Visit(BinaryPrimitives.ReadUInt32LittleEndian(node.AsSpan(i + k)), level - 1);
            return ok;
        }
        // The result of Visit is dropped, so a subtree that cannot be read only leaves out its own
        // records.
        Visit(root, level);
        return records;
    }
}

/// <summary>Property types [MS-OXCDATA].</summary>
internal static class PstTypes
{
    public const ushort Int16 = 0x0002, Int32 = 0x0003, Float = 0x0004, Double = 0x0005, Currency = 0x0006,
                        AppTime = 0x0007, Error = 0x000A, Boolean = 0x000B, Object = 0x000D, Int64 = 0x0014,
                        String8 = 0x001E, Unicode = 0x001F, Time = 0x0040, Guid = 0x0048, Binary = 0x0102;

    /// <summary>0 = vlen (dane w HNID/subnode).</summary>
    public static int FixedSize(ushort type) => type switch
    {
        Int16 => 2,
        Int32 or Float or Error => 4,
        Boolean => 1,
        Double or Currency or AppTime or Int64 or Time => 8,
        _ => 0,
    };
}

internal sealed record PstValue(ushort Type, byte[]? Data)
{
    /// <summary>Unicode 0x1F → Encoding.Unicode; String8 0x1E → podany codepage (domyślnie 1252).</summary>
    public string? AsString(int codepage = 1252)
    {
        if (Data is null) return null;
        // The length is rounded down to an even count, so an odd last byte is dropped; the text
        // stops at its first NUL.
        if (Type == PstTypes.Unicode) return TrimNul(System.Text.Encoding.Unicode.GetString(Data, 0, Data.Length & ~1));
        if (Type == PstTypes.String8) return TrimNul(PstText.Decode(Data, codepage));
        return null;
    }

    public int? AsInt32() => Type switch
    {
        PstTypes.Int32 or PstTypes.Error when Data!.Length >= 4 => BinaryPrimitives.ReadInt32LittleEndian(Data),
        PstTypes.Int16 when Data!.Length >= 2 => BinaryPrimitives.ReadInt16LittleEndian(Data),
        PstTypes.Boolean when Data!.Length >= 1 => Data[0],
        _ => null,
    };

    /// <summary>PtypTime = FILETIME (100ns od 1601-01-01 UTC).</summary>
    public DateTime? AsTime()
    {
        if (Type != PstTypes.Time || Data!.Length < 8) return null;
        long ft = BinaryPrimitives.ReadInt64LittleEndian(Data);
        // Zero, negative or too large FILETIME values give null instead of an exception.
        if (ft <= 0 || ft > DateTime.MaxValue.ToFileTimeUtc()) return null;
        try { return DateTime.FromFileTimeUtc(ft); } catch (ArgumentOutOfRangeException) { return null; }
    }

    private static string TrimNul(string s)
    {
        int i = s.IndexOf('\0');
        return i < 0 ? s : s[..i];
    }
}
