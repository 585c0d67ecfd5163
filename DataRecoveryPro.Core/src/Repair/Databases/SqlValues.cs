using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// One column of a table, as much as the recovered pages tell us about it: its
/// position in the fixed part of the leaf row, where its NULL bit is, and what
/// type it is.
/// </summary>
internal sealed record SqlColumn(
    string Name,
    byte Type,            // SQL Server's own type id: 56 int, 167 varchar, 40 date, ...
    int Length,            // bytes, as stored (-1 for the (max) types)
    byte Precision,
    byte Scale,
    int Collation,
    int LeafOffset,        // offset inside the fixed or variable block; < 0 when not fixed
    int NullBit,           // offset of its bit in the null bitmap
    int BitPosition,       // ... and which bit
    bool Hidden = false,
    int UserType = 0)      // the CLR user type, when Type is a CLR type
{
    /// <summary>
    /// Variable-length columns have no fixed offset.
    /// </summary>
    public bool IsVariable => LeafOffset < 0;

    /// <summary>
    /// The type name. A CLR type (<see cref="SqlValues.ClrType"/>) is named
    /// through the CLR catalogue when it can be; otherwise, and for every other
    /// type, the generic name of the type is used.
    /// </summary>
    public string TypeName =>
        (Type == SqlValues.ClrType ? SqlServerClr.TypeName(UserType) : null)
        ?? SqlValues.TypeName(Type, Length, Precision, Scale);
}

/// <summary>
/// Reads column values at the record format's own type codes.
///
/// Fixed-length data is stored little-endian at the type's "maximum length" (4
/// bytes for an int, 8 for a datetime, 3 for a date, ...); variable-length data
/// is whatever the row carries. A byte string of unknown type is printed as hex
/// unless it is shaped like text.
/// </summary>
internal static partial class SqlValues
{
    public const string NotRecovered = "(value not recovered)";

    // SQL Server's own type ids.
    public const byte Image = 34, Text = 35, UniqueIdentifier = 36, Date = 40, Time = 41,
        DateTime2 = 42, DateTimeOffset = 43, TinyInt = 48, SmallInt = 52, Int = 56,
        SmallDateTime = 58, Real = 59, Money = 60, DateTime = 61, Float = 62,
        SqlVariant = 98, NText = 99, Bit = 104, Decimal = 106, Numeric = 108,
        SmallMoney = 122, BigInt = 127, VarBinary = 165, VarChar = 167, Binary = 173,
        Char = 175, Timestamp = 189, NVarChar = 231, NChar = 239,
        ClrType = 240,  // a CLR user type - hierarchyid, geometry, geography; the bytes are its binary form
        Xml = 241;

    /// <summary>
    /// The code pages beyond the built-in UTF and ASCII encodings, including 1252, are only
    /// available through Encoding.GetEncoding once this provider is registered.
    /// </summary>
    static SqlValues() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static bool IsVariableType(byte type) => type switch
    {
        Image or Text or SqlVariant or NText or VarBinary or VarChar or NVarChar or Xml => true,
        ClrType => true,
        _ => false,
    };

    /// <summary>
    /// Whether a value of the type is decoded; text, ntext and image are not.
    /// </summary>
    public static bool IsDecoded(byte type) => type is not (Image or Text or NText);
    public static int FixedSize(byte type, int length, byte scale) => type switch
    {
        TinyInt => 1,
        SmallInt => 2,
        Int or SmallDateTime or Real or SmallMoney => 4,
        Money or DateTime or BigInt or Timestamp => 8,
        Float => length == 4 ? 4 : 8,
        UniqueIdentifier => 16,
        Date => 3,
        Bit => 0,
        Time => length is >= 3 and <= 5 ? length : TimeBytes(scale),
        DateTime2 => length is >= 6 and <= 8 ? length : TimeBytes(scale) + 3,
        DateTimeOffset => length is >= 8 and <= 10 ? length : TimeBytes(scale) + 5,
        _ => Math.Max(0, length), // char/nchar/binary/decimal - length is the byte size
    };

    /// <summary>
    /// Scale 0 to 2 needs 3 bytes, 3 to 4 needs 4, and 5 to 7 needs 5, matching the range TimeOf
    /// accepts.
    /// </summary>
    private static int TimeBytes(byte scale) => scale switch { <= 2 => 3, <= 4 => 4, _ => 5 };

    /// <summary>
    /// The type's name, as SQL Server spells it.
    /// </summary>
    public static string TypeName(byte type, int length, byte precision, byte scale) => type switch
    {
        TinyInt => "tinyint",
        SmallInt => "smallint",
        Int => "int",
        BigInt => "bigint",
        Bit => "bit",
        Real => "real",
        Float => "float",
        Money => "money",
        SmallMoney => "smallmoney",
        Decimal => $"decimal({precision},{scale})",
        Numeric => $"numeric({precision},{scale})",
        DateTime => "datetime",
        SmallDateTime => "smalldatetime",
        Date => "date",
        Time => $"time({scale})",
        DateTime2 => $"datetime2({scale})",
        DateTimeOffset => $"datetimeoffset({scale})",
        UniqueIdentifier => "uniqueidentifier",
        Timestamp => "timestamp",
        Char => $"char({length})",
        VarChar => length < 0 ? "varchar(max)" : $"varchar({length})",
        NChar => $"nchar({length / 2})",
        NVarChar => length < 0 ? "nvarchar(max)" : $"nvarchar({length / 2})",
        Binary => $"binary({length})",
        VarBinary => length < 0 ? "varbinary(max)" : $"varbinary({length})",
        Text => "text",
        NText => "ntext",
        Image => "image",
        Xml => "xml",
        SqlVariant => "sql_variant",
        ClrType => "CLR type",
        _ => $"type {type}"
    };

    /// <summary>
    /// A sql_variant value has its own little header: the type id and a
    /// version byte, then the type's own properties (precision and scale,
    /// fractional-seconds scale, maximum length, collation) and the value
    /// itself. Only the types listed here are decoded.
    /// </summary>
    private static string Variant(ReadOnlySpan<byte> v)
    {
        // Too short, or not version 1: nothing to decode.
        if (v.Length < 2 || v[1] != 1) return NotRecovered;
        var type = v[0];
        switch (type)
        {
            case Decimal or Numeric:                               // precision, scale, value
                if (v.Length >= 5)
                    return Decode(Column(precision: v[2], scale: v[3]), v[4..]);
                break;
            case Time or DateTime2 or DateTimeOffset:              // fractional-seconds scale
                if (v.Length >= 3)
                    return Decode(Column(length: v.Length - 3, scale: v[2]), v[3..]);
                break;
            case VarChar or Char or NVarChar or NChar:             // max length, then collation
                if (v.Length >= 8)
                    return Decode(Column(length: BinaryPrimitives.ReadUInt16LittleEndian(v[2..]),
                        collation: BinaryPrimitives.ReadInt32LittleEndian(v[4..])), v[8..]);
                break;
            case VarBinary or Binary:                              // maximum length
                if (v.Length >= 4)
                    return Decode(Column(length: BinaryPrimitives.ReadUInt16LittleEndian(v[2..])), v[4..]);
                break;
            case Bit:
                // A bit needs exactly one value byte, and only its lowest bit counts.
                if (v.Length == 3) return (v[2] & 1).ToString(CultureInfo.InvariantCulture);
                break;
            case UniqueIdentifier or Date or TinyInt or SmallInt or Int or SmallDateTime or Real
                or Money or DateTime or Float or SmallMoney or BigInt:
                return Decode(Column(length: v.Length - 2), v[2..]);
        }
        return NotRecovered;

        // The synthetic column has no name and no offsets, so only type, size, scale and collation
        // steer the decoding.
        SqlColumn Column(int length = 0, byte precision = 0, byte scale = 0, int collation = 0)
            => new("", type, length, precision, scale, collation, 0, 0, 0);
    }

    /// <summary>
    /// A column's value as text, read at its type's own layout: numbers in the invariant culture,
    /// dates and times ISO-style, character data in its collation's code page (Unicode types as
    /// UTF-16), binary data as hex. Bytes too short for the type give <see cref="NotRecovered"/>.
    /// </summary>
    public static string Decode(SqlColumn column, ReadOnlySpan<byte> v)
    {
        var invariant = CultureInfo.InvariantCulture;
        int need = column.Type switch
        {
            TinyInt or Bit => 1,
            SmallInt => 2,
            Date => 3,
            Int or SmallDateTime or Real or SmallMoney => 4,
            Money or DateTime or BigInt => 8,
            Float => column.Length == 4 ? 4 : 8,
            UniqueIdentifier => 16,
            Time => 3,
            DateTime2 => 6,
            DateTimeOffset => 8,
            Decimal or Numeric => 1,
            _ => 0,
        };
        if (v.Length < need) return NotRecovered;

        switch (column.Type)
        {
            case TinyInt: return v[0].ToString(invariant);
            case Bit: return (v[0] & 1).ToString(invariant);
            case SmallInt: return BinaryPrimitives.ReadInt16LittleEndian(v).ToString(invariant);
            case Int: return BinaryPrimitives.ReadInt32LittleEndian(v).ToString(invariant);
            case BigInt: return BinaryPrimitives.ReadInt64LittleEndian(v).ToString(invariant);
            // Money counts ten-thousandths of a unit.
            case Money: return (BinaryPrimitives.ReadInt64LittleEndian(v) / 10000m).ToString(invariant);
            case SmallMoney: return (BinaryPrimitives.ReadInt32LittleEndian(v) / 10000m).ToString(invariant);
            case Real: return BinaryPrimitives.ReadSingleLittleEndian(v).ToString("R", invariant);
            case Float:
                return column.Length == 4
                    ? BinaryPrimitives.ReadSingleLittleEndian(v).ToString("R", invariant)
                    : BinaryPrimitives.ReadDoubleLittleEndian(v).ToString("R", invariant);
            case UniqueIdentifier: return new Guid(v[..16]).ToString().ToUpperInvariant();
            case DateTime:
            {
                // Days since 1900-01-01, then three-hundredths of a second since midnight.
                int days = BinaryPrimitives.ReadInt32LittleEndian(v);
                uint ticks = BinaryPrimitives.ReadUInt32LittleEndian(v[4..]);
                if (days is < -53690 or > 2958463 || ticks > 25_920_000) return Hex(v);
                var at = new System.DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
                return at.ToString("yyyy-MM-dd HH:mm:ss.fff", invariant);
            }
            case SmallDateTime:
            {
                // Days since 1900-01-01, then minutes since midnight.
                int days = BinaryPrimitives.ReadUInt16LittleEndian(v);
                int minutes = BinaryPrimitives.ReadUInt16LittleEndian(v[2..]);
                if (minutes >= 1440) return Hex(v);
                return new System.DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes).ToString("yyyy-MM-dd HH:mm", invariant);
            }
            case Date:
                return DateOf(v) is { } date ? date.ToString("yyyy-MM-dd", invariant) : Hex(v);
            case Time:
                return TimeOf(v, column.Scale) is { } time ? TimeText(time, column.Scale) : Hex(v);
            case DateTime2:
            {
                // The time comes first, then the 3-byte date.
                if (TimeOf(v[..^3], column.Scale) is not { } clock || DateOf(v[^3..]) is not { } day) return Hex(v);
                return day.ToString("yyyy-MM-dd", invariant) + " " + TimeText(clock, column.Scale);
            }
            case DateTimeOffset:
            {
                // The time and date are in UTC, followed by the offset in minutes.
                if (TimeOf(v[..^5], column.Scale) is not { } clock || DateOf(v[^5..^2]) is not { } day) return Hex(v);
                int offset = BinaryPrimitives.ReadInt16LittleEndian(v[^2..]);
                var local = day + clock + TimeSpan.FromMinutes(offset);
                var sign = offset < 0 ? "-" : "+";
                var span = TimeSpan.FromMinutes(Math.Abs(offset));
                return local.ToString("yyyy-MM-dd", invariant) + " " + TimeText(local.TimeOfDay, column.Scale)
                       + $" {sign}{span.Hours:00}:{span.Minutes:00}";
            }
            case Decimal or Numeric: return DecimalText(v, column.Scale);
            case Char or VarChar or Text: return AnsiText(v, column.Collation);
            case NChar or NVarChar or NText: return Encoding.Unicode.GetString(v[..(v.Length & ~1)]);
            case Binary or VarBinary or Image or Timestamp: return Hex(v);
            case SqlVariant: return Variant(v);
            case Xml: return SqlServerXml.ToText(v) ?? Hex(v);
            case ClrType: return SqlServerClr.Text(column.UserType, v) ?? Hex(v);
            default: return Guess(v);
        }
    }

    /// <summary>
    /// Shows bytes of unknown type: as UTF-16 text when they decode cleanly
    /// and look like text, as single-byte text when they are printable, and
    /// otherwise as hex.
    /// </summary>
    public static string Guess(ReadOnlySpan<byte> v)
    {
        if (v.Length == 0) return "";
        if (v.Length % 2 == 0)
        {
            var u = Encoding.Unicode.GetString(v);
            // No control characters but tab and line breaks, no surrogates,
            // and a zero high byte in at least half of the code units.
            if (u.All(c => !char.IsControl(c) || c is '\t' or '\n' or '\r') &&
                u.All(c => c is < '\ud800' or >= '\ue000') && Zeros(v, 1) * 2 >= v.Length / 2)
                return u;
        }
        // Any control byte other than tab, newline or carriage return, or DEL, marks the bytes as
        // binary.
        foreach (var c in v) if (c < 32 && c is not 9 and not 10 and not 13 || c == 127) return Hex(v);
        return AnsiText(v, 0);       // single-byte text
    }

    private static int Zeros(ReadOnlySpan<byte> v, int phase)
    {
        int n = 0;
        for (int i = phase; i < v.Length; i += 2) if (v[i] == 0) n++;
        return n;
    }

    public static string Hex(ReadOnlySpan<byte> v) => v.Length == 0 ? "" : "0x" + Convert.ToHexString(v);

    /// <summary>
    /// A numeric(p,s): a sign byte (0 negative, 1 non-negative) then the
    /// magnitude, least significant byte first; the scale is the column's, not
    /// the payload's.
    /// </summary>
    private static string DecimalText(ReadOnlySpan<byte> v, byte scale)
    {
        // A sign byte above 1, more than 16 magnitude bytes, or a scale past 38 cannot be a stored
        // numeric, so the bytes are shown as they are.
        if (v[0] > 1 || v.Length > 17 || scale > 38) return Hex(v);
        var m = new BigInteger(v[1..], true);
        var digits = m.ToString(CultureInfo.InvariantCulture);
        if (scale > 0)
        {
            // Left-padding to scale+1 keeps a digit before the point: magnitude 5 at scale 3
            // becomes "0005", then "0.005".
            digits = digits.PadLeft(scale + 1, '0');
            digits = digits[..^scale] + "." + digits[^scale..];
        }
        // The sign byte is 0 for negative, but a zero magnitude prints without a minus so a
        // negative zero reads as "0".
        return (v[0] == 0 && !m.IsZero ? "-" : "") + digits;
    }

    /// <summary>The date of a date value: 3 bytes, little-endian, days since 0001-01-01.</summary>
    private static DateTime? DateOf(ReadOnlySpan<byte> v)
    {
        int days = v[0] | (v[1] << 8) | (v[2] << 16);
        // Day 3,652,058 is the last one DateTime can hold; a larger count means damaged bytes and
        // yields null rather than an exception from AddDays.
        return days > 3_652_058 ? null : System.DateTime.MinValue.AddDays(days); // 9999-12-31
    }

    /// <summary>The time of day: units since midnight at the column's scale.</summary>
    private static TimeSpan? TimeOf(ReadOnlySpan<byte> v, byte scale)
    {
        if (v.Length is < 3 or > 5 || scale > 7) return null;
        long units = 0;
        // The bytes are little-endian, so the loop starts from the last byte, the most significant
        // one, and shifts each earlier byte in below it.
        for (int i = v.Length - 1; i >= 0; i--) units = (units << 8) | v[i];
        // Units times 10^(7-scale) gives 100ns ticks: at scale 3, 45296789 ms becomes 452967890000
        // ticks, 12:34:56.789. A count reaching a full day is rejected rather than wrapped.
        long ticks = units * (long)Math.Pow(10, 7 - scale);  // a tick is 100ns
        return ticks >= TimeSpan.TicksPerDay ? null : TimeSpan.FromTicks(ticks);
    }

    /// <summary>The time of day as hh:mm:ss, with the fraction cut to the column's scale.</summary>
    private static string TimeText(TimeSpan t, byte scale)
    {
        var s = $"{t.Hours:00}:{t.Minutes:00}:{t.Seconds:00}";
        if (scale == 0) return s;
        // The fraction is the part of the ticks below a whole second, in seven digits, and is then
        // cut to the scale: 7890000 at scale 3 is "789".
        long frac = t.Ticks % 10_000_000;
        return s + "." + frac.ToString("0000000", CultureInfo.InvariantCulture)[..Math.Min((int)scale, 7)];
    }

    /// <summary>
    /// A byte string read as text: ASCII when it is pure 7-bit, UTF-8 when it
    /// decodes strictly as such, otherwise the code page of its collation
    /// (windows-1252 when the collation names none).
    /// </summary>
    private static string AnsiText(ReadOnlySpan<byte> v, int collation)
    {
        // A 7-bit string decodes the same as ASCII and as UTF-8, so it is checked first and never
        // goes to a code page.
        bool utf8 = true;  // pure 7-bit text is ASCII and UTF-8 at once; name it one way
        foreach (var c in v) if (c >= 0x80) { utf8 = false; break; }
        if (utf8)
            return Encoding.ASCII.GetString(v);
        // A throwing decoder makes invalid UTF-8 raise an exception instead of producing
        // replacement characters, so the code page fallback gets a turn.
        try { return new UTF8Encoding(false, true).GetString(v); }
        catch (DecoderFallbackException) { }
        return CodePage(collation).GetString(v);
    }

    private static Encoding CodePage(int collation)
    {
        // The low 20 bits of the collation are its locale id; a zero locale names no code page.
        int lcid = collation & 0xFFFFF;
        try
        {
            if (lcid != 0)
            {
                int ansi = CultureInfo.GetCultureInfo(lcid).TextInfo.ANSICodePage;
                // Cultures without an ANSI code page report 0, and that falls through to 1252.
                if (ansi > 0) return Encoding.GetEncoding(ansi);
            }
        }
        catch (Exception e) when (e is CultureNotFoundException or ArgumentException or NotSupportedException) { }
        return Encoding.GetEncoding(1252);
    }
}
