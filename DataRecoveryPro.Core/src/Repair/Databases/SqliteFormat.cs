using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// SQLite's on-disk format: the varint coding, record header/body layout and
/// serial types. Shared by the scanner and the rebuilder.
///
/// Everything cited below is from https://www.sqlite.org/fileformat2.html.
/// </summary>
internal static class SqliteFormat
{
    /// <summary>
    /// Sixteen bytes including the trailing NUL; the header reader compares it against the first 16
    /// bytes of the file.
    /// </summary>
    public static readonly byte[] Magic =
        "SQLite format 3\0"u8.ToArray();

    /// <summary>B-tree page type bytes (§1.6).</summary>
    public const byte InteriorIndex = 0x02;
    public const byte InteriorTable = 0x05;
    public const byte LeafIndex = 0x0A;
    public const byte LeafTable = 0x0D;

    /// <summary>
    /// Any other byte at a page's type offset means the page is not a b-tree page.
    /// </summary>
    public static bool IsBTreeType(byte b)
        => b is InteriorIndex or InteriorTable or LeafIndex or LeafTable;

    /// <summary>
    /// Reads a SQLite varint (§1.2): 1..9 bytes, 7 bits per byte high-first; the
    /// ninth byte, if reached, contributes all 8 of its bits. Returns false if the
    /// varint runs past <paramref name="end"/> — the caller's page/region bound, so
    /// a torn value never reads outside its page.
    /// </summary>
    public static bool ReadVarint(ReadOnlySpan<byte> data, int at, int end, out long value, out int length)
    {
        value = 0;
        length = 0;
        // Clamping to the span keeps a too-large caller bound from indexing past the data.
        end = Math.Min(end, data.Length);
        ulong v = 0;
        for (int i = 0; i < 9; i++)
        {
            if (at + i >= end) return false;
            byte b = data[at + i];
            // The ninth byte has no continuation bit, so all 8 bits count and the value is
            // complete.
            if (i == 8)
            {
                v = (v << 8) | b;
                value = (long)v;
                length = 9;
                return true;
            }
            // Example: bytes 0x81 0x00 give (1 << 7) | 0 = 128 in two bytes.
            v = (v << 7) | (uint)(b & 0x7F);
            if ((b & 0x80) == 0)
            {
                value = (long)v;
                length = i + 1;
                return true;
            }
        }
        // Never reached, because the ninth byte always returns; the compiler still needs a return
        // here.
        return false;
    }

    /// <summary>The size of the file header that opens page 1.</summary>
    public const int FileHeaderSize = 100;

    /// <summary>
    /// Writes a varint (§2.1) at the start of <paramref name="into"/> and returns its length: seven
    /// bits a byte, most significant first, with the ninth byte carrying a full eight bits.
    /// </summary>
    public static int WriteVarint(Span<byte> into, long value)
    {
        ulong v = (ulong)value;
        int length = VarintLength(value);
        if (length == 9)
        {
            into[8] = (byte)v;
            v >>= 8;
            for (int i = 7; i >= 0; i--)
            {
                into[i] = (byte)((v & 0x7F) | 0x80UL);
                v >>= 7;
            }
            return 9;
        }

        for (int i = length - 1; i >= 0; i--)
        {
            into[i] = (byte)((v & 0x7F) | (i == length - 1 ? 0UL : 0x80UL));
            v >>= 7;
        }
        return length;
    }

    /// <summary>Number of bytes <see cref="WriteVarint"/> needs for a value (1..9).</summary>
    public static int VarintLength(long value)
    {
        ulong v = (ulong)value;
        // Any of the top 8 bits set forces the 9-byte form, which negative values always need.
        if ((v & 0xFF00_0000_0000_0000) != 0) return 9;
        int n = 1;
        while ((v >>= 7) != 0) n++;
        return n;
    }

    /// <summary>
    /// Width in bytes of a record field being declared (§2.1). Returns -1 for the
    /// two reserved codes (10, 11) — a header carrying one is not a real record.
    /// </summary>
    public static long SerialSize(long type) => type switch
    {
        >= 12 => (type - 12) / 2,
        < 0 => -1,
        0 or 8 or 9 => 0,
        1 => 1, 2 => 2, 3 => 3, 4 => 4, 5 => 6, 6 or 7 => 8,
        _ => -1,
    };

    /// <summary>
    /// Parses a record header, returning the declared serial types and the offset
    /// where the body starts. Every column claim is checked against the record's
    /// own bounds — a fabricated varint must not be able to read past the page.
    /// </summary>
    public static bool ReadRecordHeader(
        ReadOnlySpan<byte> record, List<long> types, out int bodyStart, out long bodyLength,
        int maxColumns = 2000)
    {
        types.Clear();
        bodyStart = 0;
        bodyLength = 0;
        if (!ReadVarint(record, 0, record.Length, out long headerLength, out int first)) return false;
        // The header length includes its own varint, so it can't be shorter than that varint. The
        // 1 MiB cap rejects absurd claims before the column loop runs.
        if (headerLength < first || headerLength > record.Length || headerLength > 1048576)
            return false;
        int at = first;
        while (at < headerLength)
        {
            if (types.Count >= maxColumns) return false;
            // Column varints are bounded by the header length, so they never read into the body.
            if (!ReadVarint(record, at, (int)headerLength, out long type, out int used)) return false;
            long width = SerialSize(type);
            if (width < 0) return false;
            types.Add(type);
            bodyLength += width;
            at += used;
        }
        // The last type varint must end exactly on the declared header length.
        if (at != headerLength) return false;
        bodyStart = (int)headerLength;
        return true;
    }

    /// <summary>
    /// Decodes a record into values. When <paramref name="partial"/> is true, a
    /// record whose declared columns overrun the supplied bytes is decoded up to
    /// the end of those bytes — that is how an overflow record whose tail was lost
    /// is recovered. Returns false when the header itself is malformed.
    /// </summary>
    public static bool DecodeRecord(ReadOnlySpan<byte> record, List<SqlValue> values, bool partial, out int lost)
    {
        values.Clear();
        lost = 0;
        var types = new List<long>();
        if (!ReadRecordHeader(record, types, out int bodyStart, out long bodyLength)) return false;
        // For a full decode, the body must fill the record exactly, with no slack and no
        // shortfall.
        if (!partial && bodyStart + bodyLength != record.Length) return false;

        int at = bodyStart;
        foreach (long type in types)
        {
            long width = SerialSize(type);
            // Once a column overruns, `at` is pinned to the end. Every later column with a nonzero
            // width is then counted as lost. Zero-width types (0, 8, 9) still decode.
            if (at + width > record.Length)
            {
                values.Add(SqlValue.NullValue);
                lost++;
                at = record.Length;
                continue;
            }
            values.Add(Decode(record.Slice(at, (int)width), type));
            at += (int)width;
        }
        return true;
    }

    public static SqlValue Decode(ReadOnlySpan<byte> body, long type)
    {
        switch (type)
        {
            case 0:
                return SqlValue.NullValue;
            case >= 1 and <= 6:
            {
                // Big-endian two's complement, sign extended (§2.1, serial types 1..6).
                long v = (sbyte)body[0];
                for (int i = 1; i < body.Length; i++) v = (v << 8) | body[i];
                return SqlValue.Int(v);
            }
            case 8:
                return SqlValue.Int(0);
            case 9:
                return SqlValue.Int(1);
            case 7:
                return SqlValue.Float(BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(body)));
            default:
                // Odd types from 13 are text and even types from 12 are blobs. Example: type 19 is
                // 3 bytes of text.
                return (type & 1) == 1 ? SqlValue.Text(body.ToArray()) : SqlValue.Blob(body.ToArray());
        }
    }

    /// <summary>
    /// Encodes values as a minimal record. Used only to write a rebuilt database;
    /// it chooses the narrowest integer serial type per value.
    /// </summary>
    public static byte[] EncodeRecord(IReadOnlyList<SqlValue> values)
    {
        var types = new long[values.Count];
        long bodyLength = 0;
        int typesLength = 0;
        for (int i = 0; i < values.Count; i++)
        {
            types[i] = values[i].Kind switch
            {
                SqlKind.Null => 0,
                SqlKind.Integer => IntegerType(values[i].Integer),
                SqlKind.Real => 7,
                SqlKind.Text => 13 + 2L * values[i].Bytes.Length,
                _ => 12 + 2L * values[i].Bytes.Length,
            };
            bodyLength += SerialSize(types[i]);
            typesLength += VarintLength(types[i]);
        }

        // The header-length varint counts its own bytes.
        int headerLength = typesLength + 1;
        // Example: with 127 bytes of types, 128 needs a 2-byte varint, so the header is 127 +
        // VarintLength(129) = 129.
        if (VarintLength(headerLength) > 1) headerLength = typesLength + VarintLength(typesLength + 2);

        var record = new byte[headerLength + bodyLength];
        // The header-length varint goes first, then the serial types in column order.
        int at = WriteVarint(record, headerLength);
        foreach (long t in types) at += WriteVarint(record.AsSpan(at), t);

        at = headerLength;
        for (int i = 0; i < values.Count; i++)
        {
            long width = SerialSize(types[i]);
            switch (values[i].Kind)
            {
                case SqlKind.Integer:
                {
                    long v = values[i].Integer;
                    // Writes the low `width` bytes big-endian. Types 8 and 9 have width 0 and
                    // write nothing.
                    for (int b = 0; b < width; b++) record[at + b] = (byte)(v >> (int)(8 * (width - 1 - b)));
                    break;
                }
                case SqlKind.Real:
                    BinaryPrimitives.WriteInt64BigEndian(record.AsSpan(at), BitConverter.DoubleToInt64Bits(values[i].Real));
                    break;
                case SqlKind.Text:
                case SqlKind.Blob:
                    values[i].Bytes.CopyTo(record, at);
                    break;
            }
            at += (int)width;
        }
        return record;
    }

    /// <summary>The narrowest serial type that holds an integer (§2.1).</summary>
    private static long IntegerType(long v) =>
        v == 0 ? 8
        : v == 1 ? 9
        : v is >= -128 and <= 127 ? 1
        : v is >= -32768 and <= 32767 ? 2
        : v is >= -8388608 and <= 8388607 ? 3
        : v is >= -2147483648L and <= 2147483647L ? 4
        : v is >= -140737488355328L and <= 140737488355327L ? 5
        : 6;

    /// <summary>
    /// How many payload bytes a cell keeps inline before spilling to an overflow
    /// chain (§1.4). <paramref name="usable"/> is pageSize minus reserved space.
    /// </summary>
    public static int LocalPayload(long payload, int usable, bool table)
    {
        // Table cells may use up to usable - 35 bytes inline. Index cells get a smaller share,
        // about a quarter of the page.
        long max = table ? usable - 35 : ((usable - 12) * 64 / 255) - 23;
        long min = ((usable - 12) * 32 / 255) - 23;
        if (payload <= max) return (int)payload;
        // Example: usable 4096 in a table gives max 4061 and min 489. A 5000-byte payload gives k
        // = 489 + 4511 % 4092 = 908, so 908 bytes stay inline.
        long k = min + (payload - min) % (usable - 4);
        return (int)(k <= max ? k : min);
    }

    /// <summary>Text encoding for the header's code: 2 is UTF-16LE, 3 is UTF-16BE, anything else UTF-8.</summary>
    public static Encoding TextEncoding(int code) => code switch
    {
        2 => Encoding.Unicode,
        3 => Encoding.BigEndianUnicode,
        _ => new UTF8Encoding(false),
    };

    public static byte[] EncodeText(string text, int code) => TextEncoding(code).GetBytes(text);

    /// <summary>
    /// True when <paramref name="raw"/> decodes to text in the page's encoding
    /// without a single control character other than line breaks and tabs.
    /// </summary>
    public static bool LooksLikeText(ReadOnlySpan<byte> raw, int code)
    {
        try
        {
            // UTF-16 text must have an even byte count; an odd length can't be a whole string.
            if (code is 2 or 3 && raw.Length % 2 != 0)
                return false;
            // These decoders throw on invalid bytes instead of substituting replacement
            // characters, so malformed data fails the check.
            Encoding strict = code switch
            {
                2 => new UnicodeEncoding(false, false, throwOnInvalidBytes: true),
                3 => new UnicodeEncoding(bigEndian: true, false, throwOnInvalidBytes: true),
                _ => new UTF8Encoding(false, throwOnInvalidBytes: true),
            };
            string s = strict.GetString(raw);
            foreach (char ch in s)
                if (char.IsControl(ch) && ch != '\n' && ch != '\r' && ch != '\t')
                    return false;
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }
}
