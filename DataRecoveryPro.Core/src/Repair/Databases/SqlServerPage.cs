using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace DataRecoveryPro.Core.Repair.Databases;

// The 96-byte header at the start of every 8192-byte SQL Server page,
// including index and text pages. Byte 0 is the header version.
internal readonly record struct SqlPageHeader(
    byte Type,
    byte TypeFlagBits,
    byte Level,
    ushort FlagBits,
    ushort IndexId,
    uint PrevPage, ushort PrevFile,
    ushort MinLength,
    uint NextPage, ushort NextFile,
    ushort SlotCount,
    uint ObjId,
    ushort FreeCount, ushort FreeData,
    uint PageId, ushort FileId,
    ushort GhostCount,
    uint TornBits)
{
    public const int PageSize = 8192;
    public const int Size = 96;

    public const byte DataPage = 1;
    public const byte IndexPage = 2;
    public const byte TextMixPage = 3;
    public const byte TextTreePage = 4;
    public const byte SortPage = 7;
    public const byte GamPage = 8;
    public const byte SgamPage = 9;
    public const byte IamPage = 10;
    public const byte PfsPage = 11;
    public const byte BootPage = 13;
    public const byte FileHeaderPage = 15;
    public const byte DiffMapPage = 16;
    public const byte MlMapPage = 17;

    // IndexId in the top 16 bits, ObjId shifted in below it.
    public long AllocUnitId => (long)IndexId << 48 | (long)ObjId << 16;

    public bool HasChecksum => (FlagBits & 0x0200) != 0;
    public bool HasTornBits => (FlagBits & 0x0100) != 0;

    // The slot array grows back from the end of the page, two bytes per slot,
    // so the records' bytes end before it.
    public int RecordLimit => PageSize - 2 * SlotCount;

    public static SqlPageHeader? Read(ReadOnlySpan<byte> page)
    {
        // Byte 0, the header version, must be 1; this rejects most pages that are not SQL Server
        // data pages.
        if (page.Length < PageSize || page[0] != 1)
            return null;

        byte type = page[1];
        // Only the listed page types are accepted; any other type byte means the page is not taken
        // as a valid page.
        if (type is not 1 and not 2 and not 3 and not 4 and not 7 and not 8
            and not 9 and not 10 and not 11 and not 13 and not 15 and not 16 and not 17)
            return null;

        var h = new SqlPageHeader(
            type, page[2], page[3],
            BinaryPrimitives.ReadUInt16LittleEndian(page[4..]),
            BinaryPrimitives.ReadUInt16LittleEndian(page[6..]),
            BinaryPrimitives.ReadUInt32LittleEndian(page[8..]), BinaryPrimitives.ReadUInt16LittleEndian(page[12..]),
            BinaryPrimitives.ReadUInt16LittleEndian(page[14..]),
            BinaryPrimitives.ReadUInt32LittleEndian(page[16..]), BinaryPrimitives.ReadUInt16LittleEndian(page[20..]),
            BinaryPrimitives.ReadUInt16LittleEndian(page[22..]),
            BinaryPrimitives.ReadUInt32LittleEndian(page[24..]),
            BinaryPrimitives.ReadUInt16LittleEndian(page[28..]), BinaryPrimitives.ReadUInt16LittleEndian(page[30..]),
            BinaryPrimitives.ReadUInt32LittleEndian(page[32..]), BinaryPrimitives.ReadUInt16LittleEndian(page[36..]),
            BinaryPrimitives.ReadUInt16LittleEndian(page[58..]),
            BinaryPrimitives.ReadUInt32LittleEndian(page[60..]));

        // The slot array must fit behind the header, and the free-data offset must lie inside the
        // page.
        if (Size + 2 * h.SlotCount > PageSize || h.FreeData > PageSize)
            return null;
        return h;
    }

    // The XOR of every 32-bit word in each 512-byte chunk, rotated left by
    // 15 minus the chunk number, skipping the stored checksum at offset 60.
    public static uint Checksum(ReadOnlySpan<byte> page)
    {
        uint sum = 0;
        for (int chunk = 0; chunk < 16; chunk++)
        {
            uint xor = 0;
            int at = chunk * 512;
            for (int i = 0; i < 128; i++)    // 128 four-byte words, 512 bytes
            {
                int o = at + i * 4;
                // Only chunk 0 reaches offset 60, so the skip affects only that chunk.
                if (o == 60)
                    continue;   // the checksum the page carries
                xor ^= BinaryPrimitives.ReadUInt32LittleEndian(page[o..]);
            }
            // The rotation count runs from 15 for chunk 0 down to 0 for chunk 15.
            sum ^= uint.RotateLeft(xor, 15 - chunk);
        }
        return sum;
    }

    /// <summary>
    /// Slot 0 is the last two bytes of the page; for example, slot 2 is read at 8186.
    /// </summary>
    public ushort Slot(ReadOnlySpan<byte> page, int slot) =>
        BinaryPrimitives.ReadUInt16LittleEndian(page[(PageSize - 2 * (slot + 1))..]);
}

// A record at a page offset: status bytes, the fixed-length part, the column
// count, the null bitmap, the variable-length offset table and data, and an
// optional versioning tag.
internal sealed class SqlRecord
{
    public int Start { get; private init; }
    public int End { get; private init; }
    public SqlRecordType Type { get; private init; }

    public int FixedEnd { get; private init; }
    public int ColumnCount { get; private init; }
    public bool HasNullBitmap { get; private init; }
    public int NullBitmapAt { get; private init; }

    public int VarCount { get; private init; }
    private int VarTableAt { get; init; }   // one offset per variable-length column
    private int VarDataAt { get; init; }   // the data those offsets end, from the record start

    public bool IsGhost => Type is SqlRecordType.GhostData or SqlRecordType.Undocumented;
    public bool IsData =>
        Type is SqlRecordType.Primary or SqlRecordType.Forwarded or SqlRecordType.GhostData;

    private const int MaxColumns = 30000;   // 0x7530

    // The record at `at`, in a page whose usable bytes end at `limit`.
    public static SqlRecord? Read(ReadOnlySpan<byte> page, int at, int limit)
    {
        // A record cannot start inside the 96-byte header and needs its 4 status and length bytes
        // before limit.
        if (at < SqlPageHeader.Size || at + 4 > limit || limit > page.Length)
            return null;

        byte status0 = page[at];
        // Bits 1 to 3 of the first status byte give the record type; only data-bearing types are
        // parsed.
        var type = (SqlRecordType)((status0 >> 1) & 7);
        if (type is not SqlRecordType.Primary and not SqlRecordType.Forwarded
            and not SqlRecordType.GhostData)
            return null;

        bool nullBits = (status0 & 0x10) != 0;
        bool variable = (status0 & 0x20) != 0;
        bool tag = (status0 & 0x40) != 0;           // versioning info

        int fixedEnd = BinaryPrimitives.ReadUInt16LittleEndian(page[(at + 2)..]);
        // The fixed part covers at least the 4 status and length bytes, and the 2-byte column
        // count must follow it within limit.
        if (fixedEnd < 4 || at + fixedEnd + 2 > limit)
            return null;

        int columns = BinaryPrimitives.ReadUInt16LittleEndian(page[(at + fixedEnd)..]);
        if (columns > MaxColumns)
            return null;

        int bitmap = at + fixedEnd + 2;
        int next = bitmap;
        if (nullBits)
            next += (columns + 7) / 8;
        if (next > limit)
            return null;

        int varCount = 0, varTable = 0, varData = next, end = next;
        if (variable)
        {
            if (next + 2 > limit)
                return null;
            varCount = BinaryPrimitives.ReadUInt16LittleEndian(page[next..]);
            // varCount may be at most one more than the column count. The long arithmetic keeps
            // the table's size check from overflowing.
            if (varCount > columns + 1 || next + 2 + 2L * varCount > limit)
                return null;

            varTable = next + 2;
            varData = varTable + 2 * varCount;

            // The low 15 bits of an offset table entry are its end data offset;
            // the top bit marks a complex column.
            int prev = varData - at;
            for (int i = 0; i < varCount; i++)
            {
                int e = BinaryPrimitives.ReadUInt16LittleEndian(page[(varTable + 2 * i)..]) & 0x7FFF;
                if (e < prev || at + e > limit)
                    return null;
                prev = e;
            }
            end = at + prev;
        }
        if (tag)
            end += 14;   // the 14-byte versioning tag
        if (end > limit)
            return null;

        return new SqlRecord
        {
            Start = at,
            End = end,
            Type = type,
            FixedEnd = fixedEnd,
            ColumnCount = columns,
            HasNullBitmap = nullBits,
            NullBitmapAt = bitmap,
            VarCount = varCount,
            VarTableAt = varTable,
            VarDataAt = varData
        };
    }

    // Null bits count from 1; a column past the record's column count reads as null.
    public bool IsNull(ReadOnlySpan<byte> page, int nullBit)
    {
        // Numbers below 1 are treated as not null rather than rejected.
        if (nullBit < 1)
            return false;
        if (nullBit > ColumnCount)
            return true;
        // Without a bitmap, every column up to ColumnCount reads as present.
        if (!HasNullBitmap)
            return false;
        int bit = nullBit - 1;
        return (page[NullBitmapAt + bit / 8] & (1 << (bit % 8))) != 0;
    }

    // One variable-length column. Its end comes from the offset table, its start
    // from the previous entry or, for the first column, the start of the data.
    public bool TryVar(ReadOnlySpan<byte> page, int index, out int start, out int length, out bool complex)
    {
        start = length = 0;
        complex = false;
        if (index < 0 || index >= VarCount)
            return false;

        int end = BinaryPrimitives.ReadUInt16LittleEndian(page[(VarTableAt + 2 * index)..]);
        // The previous entry is masked so that its complex bit does not add 32768 to the start.
        int previous = index == 0 ? VarDataAt - Start : BinaryPrimitives.ReadUInt16LittleEndian(page[(VarTableAt + 2 * (index - 1))..]) & 0x7FFF;
        int e = end & 0x7FFF;
        complex = (end & 0x8000) != 0;

        start = Start + previous;
        length = e - previous;
        // Length may be zero for an empty column; only a negative value fails.
        return length >= 0;
    }
}
