using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// One ROW compression record's slot map: SQL Server's Column Descriptor encoding, where
/// each column's length is named by a nibble (null, empty, short, long, true, symbol),
/// with columns grouped in clusters of 30.
/// </summary>
internal sealed class SqlCdRecord
{
    private const int Cluster = 30;

    public int Start { get; private init; }
    public int End { get; private init; }
    public SqlRecordType Type { get; private init; }

    /// <summary>Whether the record is a ghost record.</summary>
    public bool IsGhost => Type is SqlRecordType.GhostInner or SqlRecordType.GhostData;
    public required CdKind[] Kinds { get; init; }
    public required (int Position, int Length, bool Dictionary)[] Places { get; init; }

    /// <summary>
    /// Parses one compressed record at <paramref name="at"/>; a byte pattern that is not a
    /// record returns null. <paramref name="symbolBytes"/> is the width of a symbol-table
    /// reference on the page.
    /// </summary>
    public static SqlCdRecord? Read(ReadOnlySpan<byte> page, int at, int limit, int symbolBytes = 1)
    {
        // A record cannot start inside the 96-byte page header.
        if (at < 96 || at + 2 > limit || limit > page.Length)
        {
            return null;
        }

        var status = page[at];
        if ((status & 1) == 0)
        {
            return null;
        }

        var type = (SqlRecordType)((status >> 1) & 7);

        if (type is not (SqlRecordType.Primary or SqlRecordType.TextPointer or SqlRecordType.GhostData))
        {
            return null;
        }

        var anchor = (status & 0b100000) != 0;
        var p = at + 1;
        // A set top bit makes the slot count two bytes, giving up to 15 bits.
        int slots = page[p++];
        if ((slots & 0x80) != 0)
        {
            if (p >= limit)
            {
                return null;
            }

            slots = ((slots & 0x7f) << 8) | page[p++];
        }

        if (slots == 0 || slots > 30000)
        {
            return null;
        }

        // Two 4-bit descriptors fit in each byte, low nibble first; 5 slots need 3 bytes.
        var nibbles = (slots + 1) / 2;
        if (p + nibbles > limit)
        {
            return null;
        }

        var kinds = new CdKind[slots];
        var widths = new int[slots];
        var longs = 0;
        for (var i = 0; i < slots; i++)
        {
            var code = (page[p + (i / 2)] >> ((i % 2) * 4)) & 0x0f;
            switch (code)
            {
                case 0:
                    kinds[i] = CdKind.Null;
                    break;
                case 1:
                    kinds[i] = CdKind.Empty;
                    break;
                case >= 2 and <= 9:
                    kinds[i] = CdKind.Short;
                    // Codes 2 to 9 name inline widths of 1 to 8 bytes.
                    widths[i] = code - 1;
                    break;
                case 10:
                    kinds[i] = CdKind.Long;
                    longs++;
                    break;
                case 11:
                    kinds[i] = CdKind.BitTrue;
                    break;
                case 12:
                    kinds[i] = CdKind.Symbol;
                    widths[i] = symbolBytes;
                    break;
                default:
                    return null;
            }
        }

        p += nibbles;

        var clusters = (slots + Cluster - 1) / Cluster;
        if (clusters > 1)
        {
            // Past the first cluster of 30 columns, one extra byte per cluster is skipped.
            p += clusters - 1;
        }

        var places = new (int Position, int Length, bool Dictionary)[slots];
        for (var i = 0; i < slots; i++)
        {
            if (widths[i] == 0)
            {
                continue;
            }

            if (p + widths[i] > limit)
            {
                return null;
            }

            places[i] = kinds[i] == CdKind.Symbol
                ? (SymbolAt(page, p, symbolBytes), 0, false)
                : (p, widths[i], false);
            p += widths[i];
        }

        // The anchor status bit must be set exactly when at least one long column exists.
        if (longs > 0 != anchor)
        {
            return null;
        }

        if (anchor)
        {
            if (p + 3 > limit)
            {
                return null;
            }

            p++;
            var longSlots = BinaryPrimitives.ReadUInt16LittleEndian(page[p..]);
            p += 2;
            if (longSlots != longs || p + (2 * longSlots) > limit)
            {
                return null;
            }

            var offsetsAt = p;
            p += 2 * longSlots;
            if (clusters > 1)
            {
                p += clusters - 1;
            }

            var joint = p;
            var previous = 0;
            var longSlot = 0;
            for (var i = 0; i < slots; i++)
            {
                if (kinds[i] != CdKind.Long)
                {
                    continue;
                }

                var v = BinaryPrimitives.ReadUInt16LittleEndian(page[(offsetsAt + (2 * longSlot++))..]);
                // Long offsets are cumulative end positions, with the top bit marking a dictionary
                // reference; widths 4 then 10 give lengths 4 and 6.
                var width = v & ~0x8000;
                if (width < previous || joint + width > limit)
                {
                    return null;
                }

                places[i] = (joint + previous, width - previous, (v & 0x8000) != 0);
                previous = width;
            }

            p = joint + previous;
        }

        return new SqlCdRecord
        {
            Start = at,
            End = p,
            Type = type,
            Kinds = kinds,
            Places = places,
        };
    }

    private static int SymbolAt(ReadOnlySpan<byte> page, int pos, int bytes) =>
        bytes == 1 ? page[pos] : (page[pos] << 8) | page[pos + 1];
}

/// <summary>
/// A compressed page's dictionary: each column's anchor value and the entries later
/// records reference by symbol.
/// </summary>
internal sealed class SqlPageDictionary
{
    /// <summary>One anchor per column; null for a null anchor, empty for an empty one.</summary>
    public required byte[][] Anchors { get; init; }

    /// <summary>The column-pattern entries, in storage order.</summary>
    public required byte[][] Entries { get; init; }

    /// <summary>
    /// Reads the dictionary at the record start of a structurally valid compressed page;
    /// returns null when the record is absent or unreadable. A damaged dictionary (a
    /// torn record, status bits outside the defined ones) names the damage in
    /// <paramref name="damaged"/>, so the page's decoder can tell it from an ordinary
    /// absence.
    /// </summary>
    public static SqlPageDictionary? Read(byte[] page, int firstRow, int columns, out bool damaged)
    {
        damaged = false;
        var start = 96;
        if (firstRow - start < 5)
        {
            return null;
        }

        var status = page[start];
        var anchor = (status & 0b100) != 0;
        var dictionary = (status & 0b010) != 0;
        // With both sections the header holds two offsets, making it 7 bytes instead of 5.
        var anchorShare = (anchor && dictionary) ? 7 : 5;

        // Only the two section bits may be set, and at least one of them.
        if ((status & ~0b110) != 0 || (status & 0b110) == 0 || firstRow - start < anchorShare)
        {
            damaged = true;
            return null;
        }

        // The header's last two bytes give the dictionary's total length, which must reach exactly
        // to the first row.
        var referenced = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(start + anchorShare - 2));
        if (referenced != firstRow - start)
        {
            damaged = true;
            return null;
        }

        var forward = !anchor
            ? referenced
            : dictionary
                ? BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(start + 3))
                : anchorShare;
        if (forward < anchorShare || forward > referenced)
        {
            damaged = true;
            return null;
        }

        var anchors = new byte[columns][];
        if ((status & 0b10) != 0)
        {
            // The anchor record must describe exactly one slot per column.
            var anchorRecord = SqlCdRecord.Read(page, start + anchorShare, start + forward);
            if (anchorRecord is null || anchorRecord.Kinds.Length != columns)
            {
                damaged = true;
                return null;
            }

            for (var i = 0; i < columns; i++)
            {
                anchors[i] = anchorRecord.Kinds[i] switch
                {
                    CdKind.Null => null,
                    CdKind.Empty => [],
                    CdKind.Short or CdKind.Long when !anchorRecord.Places[i].Dictionary => page[
                        anchorRecord.Places[i].Position..(anchorRecord.Places[i].Position + anchorRecord.Places[i].Length)
                    ].ToArray(),
                    _ => null,
                };
            }
        }

        var entries = new List<byte[]>();
        if (anchor)
        {
            var at = start + forward;
            var limit = start + referenced;

            // A section too short for its entry count or offset directory is damage.
            if (at + 2 > limit)
            {
                damaged = true;
                return null;
            }

            var count = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(at));
            var directoryEnd = 2 + (2 * count);
            var offset = directoryEnd;
            if (at + directoryEnd > limit)
            {
                damaged = true;
                return null;
            }

            for (var i = 0; i < count; i++)
            {
                var next = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(at + 2 + (2 * i)));
                // Entry offsets are cumulative ends measured from the section start and must not
                // decrease.
                if (next < offset || at + next > limit)
                {
                    damaged = true;
                    return null;
                }

                entries.Add(page[(at + offset)..(at + next)]);
                offset = next;
            }
        }

        return new SqlPageDictionary { Anchors = anchors, Entries = entries.ToArray() };
    }

    /// <summary>
    /// One stored column expanded with its dictionary anchor: the leading length names how
    /// many of the anchor's bytes precede the rest of the stored bytes.
    /// </summary>
    public static byte[]? WithAnchor(byte[] anchor, ReadOnlySpan<byte> stored)
    {
        if (stored.Length == 0)
        {
            return null;
        }

        int symbol = stored[0];
        var at = 1;
        if ((symbol & 0x80) != 0)
        {
            if (stored.Length < 2)
            {
                return null;
            }

            symbol = ((symbol & 0x7f) << 8) | stored[1];
            at = 2;
        }

        // The leading length may take one byte, or two when the top bit is set; it may not exceed
        // the anchor's length.
        if (symbol > anchor.Length)
        {
            return null;
        }

        var value = new byte[symbol + stored.Length - at];
        anchor.AsSpan(0, symbol).CopyTo(value);
        stored[at..].CopyTo(value.AsSpan(symbol));
        return value;
    }
}

/// <summary>Decoding ROW compression storage streams.</summary>
internal static class SqlCompressedValues
{
    /// <summary>
    /// A big-endian integer whose top bit is inverted, sign-extended to a long.
    /// </summary>
    private static long Signed(ReadOnlySpan<byte> v)
    {
        if (v.Length == 0)
        {
            return 0;
        }

        ulong magnitude = 0;
        foreach (var b in v)
        {
            magnitude = (magnitude << 8) | b;
        }

        var bits = v.Length * 8;
        // Flipping the top bit undoes the sort-order encoding; a single byte 0x80 decodes to 0 and
        // 0x7F to -1.
        magnitude ^= 1ul << (bits - 1);
        return bits < 64 && (((long)magnitude) & (1L << (bits - 1))) != 0
            ? (long)magnitude | (-1L << bits)
            : (long)magnitude;
    }

    private static string? VarDecimal(ReadOnlySpan<byte> v, byte scale)
    {
        var digits = new System.Text.StringBuilder();
        var positive = false;
        var exponent = 0;
        if (v.Length > 0)
        {
            positive = (v[0] & 0x80) == 0;
            // The exponent byte is biased by 0x40; each 10-bit group holds three decimal digits.
            exponent = (v[0] & 0x7f) - 0x40 + 1;
            var bits = (v.Length - 1) * 8;
            for (var group = 0; group * 10 < bits; group++)
            {
                var value = 0;
                for (var i = 0; i < 10; i++)
                {
                    var at = (group * 10) + i;
                    value = (value << 1) | (at < bits ? (v[1 + (at / 8)] >> (7 - (at % 8))) & 1 : 0);
                }

                if (value > 999)
                {
                    return null;
                }

                digits.Append(value.ToString("000", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        var all = digits.ToString();
        string whole;
        string fraction;
        if (exponent > 0)
        {
            whole = all.Length >= exponent ? all[..exponent] : all.PadRight(exponent, '0');
            fraction = all.Length > exponent ? all[exponent..] : string.Empty;
        }
        else
        {
            whole = "0";
            fraction = new string('0', -exponent) + all;
        }

        whole = whole.TrimStart('0');
        if (whole.Length == 0)
        {
            whole = "0";
        }

        if (fraction.TrimEnd('0').Length > scale)
        {
            return null;
        }

        fraction = fraction.Length >= scale ? fraction[..scale] : fraction.PadRight(scale, '0');
        var magnitude = whole == "0" && fraction.Trim('0').Length == 0;

        // A clear sign bit gets the minus sign here, and a zero value never takes one.
        return (positive && !magnitude ? "-" : string.Empty) + whole + (scale > 0 ? "." + fraction : string.Empty);
    }

    /// <summary>
    /// A Unicode column's stored bytes: an even count is UTF-16LE, an odd count is
    /// SCSU-compressed.
    /// </summary>
    private static string? Unicode(ReadOnlySpan<byte> v) =>
        v.Length % 2 == 0 ? System.Text.Encoding.Unicode.GetString(v) : Scsu.Decode(v);
}
