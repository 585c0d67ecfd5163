using System.Globalization;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// How the host's data sits in an enlarged sector: a physical sector of
/// <see cref="PhysicalBytes"/> carries <see cref="DataBytes"/> of the disk's data at
/// <see cref="DataOffset"/>, and protection or checksum bytes in the rest. Reading through a layout
/// hands on the data alone, as the plain disk it is.
/// </summary>
public sealed class SasSectorLayout
{
    private SasSectorLayout(int physicalBytes, int dataBytes, int dataOffset)
    {
        PhysicalBytes = physicalBytes;
        DataBytes = dataBytes;
        DataOffset = dataOffset;
    }

    public int PhysicalBytes { get; }
    public int DataBytes { get; }
    /// <summary>Where the data starts within each physical sector: 0 when the extra bytes follow it.</summary>
    public int DataOffset { get; }

    /// <summary>Sectors that carry nothing but data.</summary>
    public bool IsPlain => PhysicalBytes == DataBytes;

    /// <summary>The form kept with a saved array member, read back by <see cref="FromId"/>.</summary>
    public string Id => string.Create(CultureInfo.InvariantCulture, $"{PhysicalBytes}/{DataBytes}@{DataOffset}");

    /// <summary>e.g. "520-Byte Sectors".</summary>
    public string Name => IsPlain ? $"{DataBytes}-Byte Sectors"
        : DataOffset == 0 ? $"{PhysicalBytes}-Byte Sectors" : $"{PhysicalBytes}-Byte Sectors, Data Last";

    /// <summary>Plain 512-byte sectors.</summary>
    public static SasSectorLayout Plain { get; } = new(512, 512, 0);

    /// <summary>
    /// The enlarged formats met on SAS and array drives: 8 bytes of protection information, or a
    /// checksum of 8 or 16 bytes, after 512 data bytes (or before them), and the 4 KiB equivalents.
    /// </summary>
    public static IReadOnlyList<SasSectorLayout> Known { get; } =
    [
        new(520, 512, 0), new(528, 512, 0), new(520, 512, 8), new(528, 512, 16),
        new(4104, 4096, 0), new(4112, 4096, 0), new(4160, 4096, 0), new(4224, 4096, 0),
    ];

    /// <summary>A layout of the given sizes; the data first unless an offset is given.</summary>
    public static SasSectorLayout For(int physicalBytes, int dataBytes, int dataOffset = 0)
    {
        if (physicalBytes == 512 && dataBytes == 512 && dataOffset == 0) return Plain;
        if (dataBytes <= 0 || physicalBytes < dataBytes || dataOffset < 0 || dataOffset > physicalBytes - dataBytes)
            throw new ArgumentOutOfRangeException(nameof(physicalBytes));
        return Known.FirstOrDefault(k => k.PhysicalBytes == physicalBytes && k.DataBytes == dataBytes && k.DataOffset == dataOffset)
            ?? new SasSectorLayout(physicalBytes, dataBytes, dataOffset);
    }

    /// <summary>The layout an <see cref="Id"/> names, or null when there is none or it cannot be read.</summary>
    public static SasSectorLayout? FromId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var parts = id.Split('/', '@');
        if (parts.Length != 3
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int physical)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int data)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int offset)
            || data <= 0 || physical < data || offset > physical - data)
            return null;
        return For(physical, data, offset);
    }

    /// <summary>The length of the plain disk held in <paramref name="physicalLength"/> bytes of whole sectors.</summary>
    public long LogicalLength(long physicalLength) => Math.Max(0, physicalLength) / PhysicalBytes * DataBytes;

    /// <summary>
    /// Reads <paramref name="count"/> bytes of the plain disk at <paramref name="offset"/> through
    /// <paramref name="read"/>, which reads the physical sectors; <paramref name="length"/> is the plain
    /// disk's length. A short physical read ends the result where its data ends.
    /// </summary>
    public byte[] Read(Func<long, int, byte[]> read, long offset, int count, long length)
    {
        if (offset < 0 || count <= 0 || offset >= length) return [];
        count = (int)Math.Min(count, length - offset);
        var result = new byte[count];
        // At most 4 MiB of physical sectors per call.
        int most = Math.Max(1, (4 << 20) / PhysicalBytes);
        int done = 0;
        while (done < count)
        {
            long position = offset + done;
            long sector = position / DataBytes;
            int within = (int)(position % DataBytes);
            int sectors = (int)Math.Min((within + (long)(count - done) + DataBytes - 1) / DataBytes, most);
            var raw = read(sector * PhysicalBytes, sectors * PhysicalBytes);
            int whole = raw.Length / PhysicalBytes;
            for (int s = 0; s < whole && done < count; s++)
            {
                int from = s == 0 ? within : 0;
                int n = Math.Min(DataBytes - from, count - done);
                raw.AsSpan(s * PhysicalBytes + DataOffset + from, n).CopyTo(result.AsSpan(done));
                done += n;
            }
            if (whole < sectors) break;
        }
        return done == count ? result : result[..done];
    }

    public override string ToString() => Name;
}
