using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Repair.Databases;

namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>One recording: the clip on a channel plus where its frames live.</summary>
/// <param name="Number">The recorder's own segment number.</param>
/// <param name="StartOffset">First data byte, byte-addressed on the volume.</param>
/// <param name="EndOffset">The byte after the last one.</param>
internal readonly record struct HikRecording(
    int Channel, int Number, DateTime? Start, DateTime? End,
    long StartOffset, long EndOffset);

/// <summary>
/// The recorder's SQLite index, recovered from where its bytes lie on the volume,
/// with its recordings grouped by file block.
/// </summary>
internal sealed record HikRecordDatabase(
    long Offset, IReadOnlyDictionary<ulong, List<HikRecording>> Blocks)
{
    /// <summary>
    /// Each file block's list counts once per recording, so an empty index gives zero.
    /// </summary>
    public int Recordings => Blocks.Values.Sum(l => l.Count);
}

/// <summary>
/// Finds and reads the recorder's SQLite index in place.
///
/// The database is looked for at every aligned offset below the start of the
/// video; SQLite's own header tells both that a candidate is a database and how
/// big it is.
/// </summary>
internal static class HikvisionRecordDatabase
{
    /// <summary>Candidate offsets are multiples of this (128 MiB).</summary>
    public const long Alignment = 128 * 1024 * 1024;
    /// <summary>
    /// A header that claims more than this is taken as garbage rather than read.
    /// </summary>
    private const long MaxSize = 1L << 30; // 1 GiB

    // The database is read in chunks, so an unreadable range costs only that chunk.
    private const int Chunk = 4 << 20; // 4 MiB

    /// <returns>The index, or <c>null</c> if no usable one is found at an aligned
    /// offset below <paramref name="videoStart"/>.</returns>
    public static HikRecordDatabase? Read(
        ISectorReader disk, long videoStart, CancellationToken cancellation,
        long alignment = Alignment)
    {
        // Every candidate that holds what an index is made of is parsed, and the
        // first one that yields recordings is kept.
        for (long at = alignment; at + 512 <= videoStart; at += alignment)
        {
            cancellation.ThrowIfCancellationRequested();

            byte[] header = TryRead(disk, at, 512);
            // SQLite's header is the first 100 bytes; a short or failed read can't be one.
            if (header.Length < 100
                || !header.AsSpan(0, 16).SequenceEqual(SqliteFormat.Magic))
                continue;

            var h = SqliteHeader.Read(header);
            long length = h.DatabaseSize * h.PageSize;
            // A zero page size would make the length zero, and an index must end before the video
            // begins.
            if (h.PageSize == 0 || !h.SizeValid || length > MaxSize || at + length > videoStart)
                continue;

            // Cheap first (the tables' own names on the first page), and only then
            // the whole database is read and salvaged.
            byte[] first = TryRead(disk, at, h.PageSize);
            ReadOnlySpan<byte> probe = first;
            // Both names must appear on the first page, so a database of another kind costs one
            // page, not a full read.
            if (probe.IndexOf("fileSheet"u8) < 0 || probe.IndexOf("T01_"u8) < 0)
                continue;

            // Missing chunks stay zero here and are listed in absent so the salvage knows which
            // bytes are not real.
            byte[] bytes = new byte[length];
            var absent = new List<(long Offset, int Length)>();
            for (long done = 0; done < length; done += Chunk)
            {
                cancellation.ThrowIfCancellationRequested();
                // The last chunk is shorter when the length isn't a multiple of 4 MiB; a 6 MiB
                // index reads 4 then 2.
                int size = (int)Math.Min(Chunk, length - done);
                byte[] chunk = TryRead(disk, at + done, size);
                if (chunk.Length == size)
                    chunk.CopyTo(bytes, done);
                else
                    absent.Add((done, size)); // No retry: that is what damage looks like.
            }

            var db = SqliteSalvage.Analyse(bytes, absent, false, cancellation);
            if (db == null) continue;

            var recordings = Recordings(db);
            if (recordings.Count > 0)
                return new HikRecordDatabase(at,
                    recordings);
        }
        return null;
    }

    private const string Columns =
        "iChan, iSegNo, iStartTime, iEndTime, iStartOffset, iEndOffset, llFileId";

    /// <summary>Turns the rows the salvage recovered into clips, grouped by file
    /// block and sorted by where their data starts.</summary>
    private static Dictionary<ulong, List<HikRecording>> Recordings(SqliteSalvage db)
    {
        var byId = new Dictionary<ulong, List<HikRecording>>();

        foreach (var table in db.Tables)
        {
            if (!table.Name.StartsWith("T01_", StringComparison.Ordinal)
                || table.Definition is not { } schema) continue;

            var stored = schema.StoredColumns.Select(c => c.Name).ToList();
            // Maps each wanted name to its stored position, so Int(4) is iStartOffset whatever
            // order the table declares.
            var at = Columns.Split(", ").Select(c =>
                stored.FindIndex(s => s.Equals(c, StringComparison.OrdinalIgnoreCase))).ToArray();
            // A table lacking any of the seven columns can't give a full recording and is skipped.
            if (at.Any(i => i < 0)) continue;

            foreach (var row in table.Rows.Values)
            {
                // Partial rows may hold values from damaged pages, so only complete ones are used.
                if (row.Partial) continue;

                // A missing or non-integer value reads as -1, which the offset check below
                // rejects.
                long Int(int column) => at[column] < row.Values.Length
                                        && row.Values[at[column]].Kind == SqlKind.Integer
                    ? row.Values[at[column]].Integer
                    : -1;

                long start = Int(4), end = Int(5);
                // An empty or reversed range has no data to point at.
                if (start < 0 || end <= start) continue;

                var recording = new HikRecording(
                    (int)Int(0), (int)Int(1),
                    HikvisionIndex.Time((uint)Int(2)), HikvisionIndex.Time((uint)Int(3)),
                    start, end);

                // A missing file id reads as -1 and becomes ulong.MaxValue, so those rows share
                // one block.
                ulong block = (ulong)Int(6);
                if (!byId.TryGetValue(block, out var list))
                    byId[block] = list = new();
                list.Add(recording);
            }
        }

        foreach (var list in byId.Values)
            list.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
        return byId;
    }

    private static byte[] TryRead(ISectorReader disk, long offset, int length)
    {
        try { return disk.Read(offset, length); }
        // An unreadable range reads as nothing.
        catch (IOException) { return []; }
    }
}
