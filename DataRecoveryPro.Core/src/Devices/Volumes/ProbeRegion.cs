using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Sanitization;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// A bounded window into an underlying sector reader. Reads at offset 0 map to the
/// region's start, so the inspectors parse layouts with their spec-native offsets
/// instead of re-deriving reader math each pass.
/// </summary>
internal sealed record ProbeRegion(
    ISectorReader Reader,
    long Start,
    long Length,
    string SourceName,
    string Label,
    string? ParentKey = null,
    int Depth = 0)
{
    /// <summary>Reads relative to the region, clipped to its length when it has one.</summary>
    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0) return [];
        // A Length of zero or less means unbounded, so only negative offsets and empty counts are
        // refused.
        if (Length > 0)
        {
            if (offset >= Length) return [];
            // Length is positive here and offset is below it, so the clip fits in count and the
            // int cast cannot overflow.
            count = (int)Math.Min(count, Length - offset);
        }
        // Guard the sum against overflow for garbage parent offsets pointing near
        // long.MaxValue.
        return Start > long.MaxValue - offset ? [] : Reader.Read(Start + offset, count);
    }

    /// <summary>A sub-region anchored at this region's origin (e.g. an access-map slice).</summary>
    public ISectorReader Slice(long offset, long length, string label) =>
        new SlicedSectorReader(Reader, Start + offset, length, label);

    /// <summary>
    /// An empty label leaves just the source name, with no trailing comma.
    /// </summary>
    public string Describe => Label.Length == 0 ? SourceName : SourceName + ", " + Label;
}

/// <summary>
/// Saturating byte-offset math and big-/little-endian field readers shared by the
/// volume inspectors.
/// </summary>
internal static class VolumeMath
{
    /// <summary>
    /// Multiplies two non-negative byte offsets, refusing to wrap. A garbage entry
    /// could otherwise wrap a computed offset negative and slip past the caller's
    /// <c>> 0</c> checks.
    /// </summary>
    public static bool TryMultiply(long a, long b, out long product)
    {
        product = 0;
        if (a < 0 || b < 0) return false;
        // Dividing first tests for overflow without wrapping; a zero b always yields a zero
        // product.
        if (b != 0 && a > long.MaxValue / b) return false;
        product = a * b;
        return true;
    }

    public static bool TryAdd(long a, long b, out long sum)
    {
        sum = 0;
        if (a < 0 || b < 0 || a > long.MaxValue - b) return false;
        sum = a + b;
        return true;
    }

    /// <summary>
    /// Values above long.MaxValue map to -1, which the callers' positive checks then reject.
    /// </summary>
    public static long AsLong(ulong value) => value <= long.MaxValue ? (long)value : -1;
    /// <summary>
    /// Out-of-range or negative offsets read as zero instead of throwing, so truncated headers
    /// parse as empty fields.
    /// </summary>
    public static ulong U64Be(ReadOnlySpan<byte> data, int offset) => offset < 0 || offset + 8 > data.Length ? 0UL : BinaryPrimitives.ReadUInt64BigEndian(data.Slice(offset));
    public static uint U32Be(ReadOnlySpan<byte> data, int offset) => offset < 0 || offset + 4 > data.Length ? 0U : BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset));
    public static ushort U16Be(ReadOnlySpan<byte> data, int offset) => offset < 0 || offset + 2 > data.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset));

    public static ulong U64Le(ReadOnlySpan<byte> data, int offset) => offset < 0 || offset + 8 > data.Length ? 0UL : BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(offset));
    public static uint U32Le(ReadOnlySpan<byte> data, int offset) => offset < 0 || offset + 4 > data.Length ? 0U : BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
    public static ushort U16Le(ReadOnlySpan<byte> data, int offset) => offset < 0 || offset + 2 > data.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset));

    public static string Ascii(ReadOnlySpan<byte> data, int offset, int length)
    {
        if (offset < 0 || offset >= data.Length) return "";
        // Clips a field that runs past the buffer; a negative length is not clamped here.
        length = Math.Min(length, data.Length - offset);
        var sb = new StringBuilder(length);
        foreach (var b in data.Slice(offset, length))
        {
            // A NUL ends the field, and other control or non-ASCII bytes are dropped rather than
            // replaced.
            if (b == 0) break;
            if (b is >= 32 and < 127) sb.Append((char)b);
        }
        return sb.ToString().Trim();
    }

    public static string Hex(ReadOnlySpan<byte> data) => Convert.ToHexString(data).ToLowerInvariant();

    public static string Size(long bytes)
    {
        // Zero or negative sizes mean the size was not read or not valid.
        if (bytes <= 0) return "Unknown Size";
        string[] suffix = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        var index = 0;
        // Decimal steps of 1000, capped at PB: 1,500,000 bytes gives "1.5 MB".
        while (value >= 1000 && index < suffix.Length - 1)
        {
            value /= 1000;
            index++;
        }

        // Below 1000 the exact byte count is shown, with no decimal.
        return index == 0 ? $"{bytes} B" : $"{value:0.#} {suffix[index]}";
    }

    public static string Disks(int count) => count == 1 ? "1 Disk" : $"{count} Disks";
    public static string NeedsFound(string layout, int needed, int found) =>
        $"{layout} needs {(needed == 1 ? "1 disk" : $"{needed} disks")}; {found} {(found == 1 ? "was" : "were")} found";
}
