namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// The common shape of every reader that puts a volume together from other readers: a read is cut
/// into runs that each come from one place (one chunk of one member, one extent, one copy), and
/// each run is read whole or not at all.
/// </summary>
/// <remarks>
/// A run that cannot be read ends the read there: the caller gets the bytes before it, so the
/// length of the result shows where readable data stops, and no byte is ever made up.
/// </remarks>
public abstract class AssembledReader : ISectorReader
{
    protected AssembledReader(string label, long length, int sectorSize)
    {
        DevicePath = label;
        Length = Math.Max(0, length);
        SectorSize = sectorSize > 0 ? sectorSize : 512;
    }

    public int SectorSize { get; }
    public long Length { get; }
    public string DevicePath { get; }

    /// <summary>How many bytes from <paramref name="offset"/> on come from one place.</summary>
    protected abstract long RunLength(long offset);

    /// <summary>Fills <paramref name="destination"/> from the run at <paramref name="offset"/>; false when it cannot.</summary>
    protected abstract bool ReadRun(long offset, Span<byte> destination);

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length) return Array.Empty<byte>();
        int n = (int)Math.Min(count, Length - offset);
        var buffer = new byte[n];
        int done = 0;
        while (done < n)
        {
            long pos = offset + done;
            // A run of zero or less would stall the loop; it is read one byte at a time instead.
            long run = Math.Max(1, Math.Min(RunLength(pos), n - done));
            if (!ReadRun(pos, buffer.AsSpan(done, (int)run))) break;
            done += (int)run;
        }
        return done == n ? buffer : buffer[..done];
    }

    /// <summary>
    /// Reads exactly <paramref name="destination"/>'s length from <paramref name="reader"/>, or
    /// returns false: an absent member, a short read and a failed read all count as unreadable.
    /// </summary>
    internal static bool ReadExact(ISectorReader? reader, long offset, Span<byte> destination)
    {
        if (reader is null || offset < 0) return false;
        int done = 0;
        // A reader may hand back less than asked in one call; the rest is asked for again until
        // it gives nothing.
        while (done < destination.Length)
        {
            var bytes = reader.Read(offset + done, destination.Length - done);
            if (bytes.Length == 0) return false;
            int take = Math.Min(bytes.Length, destination.Length - done);
            bytes.AsSpan(0, take).CopyTo(destination[done..]);
            done += take;
        }
        return true;
    }

    /// <summary>The sector size of the set: the largest among the members present, 512 when none is.</summary>
    internal static int SectorSizeOf(IEnumerable<ISectorReader?> members)
    {
        int size = 0;
        foreach (var member in members)
            if (member is not null && member.SectorSize > size) size = member.SectorSize;
        return size > 0 ? size : 512;
    }
}
