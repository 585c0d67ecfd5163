using System.Globalization;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// One cell of a SQLite record: its storage kind, and either an integer, a real, or the raw
/// bytes of a text or blob value.
/// </summary>
internal readonly record struct SqlValue(SqlKind Kind, long Integer, double Real, byte[] Bytes)
{
    /// <summary>A null cell.</summary>
    public static readonly SqlValue NullValue = default;

    public static SqlValue Int(long v) => new(SqlKind.Integer, v, 0, null);

    public static SqlValue Float(double v) => new(SqlKind.Real, 0, v, null);

    public static SqlValue Text(byte[] raw) => new(SqlKind.Text, 0, 0, raw);

    public static SqlValue Blob(byte[] raw) => new(SqlKind.Blob, 0, 0, raw);

    /// <summary>
    /// The CSV field text. Text is decoded in the given encoding. Integers and reals use the
    /// invariant culture. Blobs become 0x-prefixed hex. A null cell gives null.
    /// </summary>
    public string ToCsv(Encoding text) => Kind switch
    {
        SqlKind.Null => null,
        SqlKind.Integer => Integer.ToString(CultureInfo.InvariantCulture),
        SqlKind.Real => Real.ToString("R", CultureInfo.InvariantCulture),
        SqlKind.Text => text.GetString(Bytes),
        _ => Bytes.Length == 0 ? "" : "0x" + Convert.ToHexString(Bytes)
    };

    /// <summary>
    /// True when both cells have the same storage kind and the same value. A real is compared
    /// by its bit pattern, and text and blobs are compared byte by byte.
    /// </summary>
    public bool SameAs(SqlValue other)
    {
        if (Kind != other.Kind)
        {
            return false;
        }

        return Kind switch
        {
            SqlKind.Null => true,
            SqlKind.Integer => Integer == other.Integer,
            SqlKind.Real => BitConverter.DoubleToInt64Bits(Real) == BitConverter.DoubleToInt64Bits(other.Real),
            _ => Bytes.AsSpan().SequenceEqual(other.Bytes)
        };
    }
}
