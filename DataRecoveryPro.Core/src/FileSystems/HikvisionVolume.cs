using System.Buffers.Binary;
using System.Diagnostics;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Organizing.Cctv;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// A Hikvision DVR or NVR's disk. It has no filesystem. It is a bare partition of recording
/// blocks, described by the recorder's own index (`HIKBTREE`) and by its record database.
/// </summary>
public sealed class HikvisionVolume
{
    /// <summary>
    /// Overrides the alignment at which the record database is looked for. The default is 128 MB.
    /// </summary>
    internal static readonly AsyncLocal<long?> TestDatabaseAlignment = new();

    /// <summary>Reads are rounded down to whole sectors of this size.</summary>
    private const int Sector = 512;

    /// <summary>The length of a footage block's header.</summary>
    private const int HeaderBytes = 512;

    /// <summary>Where a footage block's header holds its block id, as a little endian <c>UInt64</c>.</summary>
    private const int FileIdAt = 168;

    /// <summary>How far into a block the program stream is looked for: past its header and any gap.</summary>
    private const int Look = 64 * 1024;

    private readonly ISectorReader reader;
    private readonly long databaseAlignment;

    private HikvisionVolume(ISectorReader reader, long databaseAlignment)
    {
        this.reader = reader;
        this.databaseAlignment = databaseAlignment;
    }

    /// <summary>What kind of footage it holds, for the status line and the report.</summary>
    public string Kind => "Hikvision";

    /// <summary>How far reading the disk's tree has got: null while nothing of it has been read yet.</summary>
    public double? Progress { get; private set; }

    /// <summary>
    /// Opens the disk if it is a Hikvision recorder's. <c>null</c> means it is not, or it could not be read.
    /// </summary>
    public static HikvisionVolume? TryOpen(ISectorReader reader)
    {
        // 128L << 20 is 134,217,728 bytes, the 128 MB default; the AsyncLocal override applies
        // only within the flow that set it.
        return TryOpen(reader, TestDatabaseAlignment.Value ?? 128L << 20);
    }

    /// <summary>See <see cref="TryOpen(ISectorReader)"/>; with the given record database alignment.</summary>
    internal static HikvisionVolume? TryOpen(ISectorReader reader, long databaseAlignment)
    {
        ArgumentNullException.ThrowIfNull(reader);
        try
        {
            // A disk that fails to read while it is being recognised is treated the same as one
            // that is not a recorder's.
            return HikvisionIndex.IsHikvisionDisk(reader) ? new(reader, databaseAlignment) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every block of footage the recorder's index lists, with each block's first bytes passed to
    /// <paramref name="onProgress"/>. A block that the record database knows is listed once per recording.
    /// Any other block is listed whole, as one recording.
    /// </summary>
    public IEnumerable<RecoverableFile> Enumerate(
        Func<int> nextId, Action<long, byte[]> onProgress, CancellationToken cancellation, bool includeExisting)
    {
        ArgumentNullException.ThrowIfNull(nextId);
        ArgumentNullException.ThrowIfNull(onProgress);
        // When existing recordings are not wanted, nothing is read from the disk at all.
        if (!includeExisting)
        {
            yield break;
        }
        HikvisionIndex.Reading ?tree = HikvisionIndex.Open(reader, cancellation);
        if (tree is null)
        {
            yield break;
        }
        // Progress stays null until the tree has opened, so a disk whose tree cannot be read never
        // reports progress.
        Progress = 0;
        HikRecordDatabase ?database = RecordDatabase(tree.VideoStart, cancellation);
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        List<HikvisionBlock> blocks = [];
        int listed = 0, noStream = 0, recordings = 0, whole = 0;
        for (var logical = 0; logical < tree.Count; logical++)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!tree.Has(logical))
            {
                // Stops at the first logical index the tree no longer has, rather than skipping
                // it, so later indexes are not visited.
                break;
            }
            Progress = (double)logical / tree.Count;
            // Blocks that hold no footage are still collected, because Finish is given every block
            // read.
            HikvisionBlock ?block = tree.Block(logical, true);
            if (block is null)
            {
                continue;
            }
            blocks.Add(block);
            if (!block.HoldsFootage)
            {
                continue;
            }
            // At most 64 KB is read, or less for a shorter block; that is all the stream start
            // search and the header id check can see.
            byte[] head = Read(block.Offset, (int)Math.Min(Look, block.Length));
            if (head.Length > 0)
            {
                // Only the first 16 bytes are passed on, or fewer when the read returned less.
                onProgress(block.Offset, head.Length >= 16 ? head[..16] : head);
            }
            // The database listing is preferred; the whole block is the fallback, and a block with
            // neither goes uncounted here and is left for the deep scan.
            List<HikRecording> ?mine = Recordings(block, head, database);
            if (mine is not null)
            {
                listed++;
                foreach (HikRecording recording in mine)
                {
                    recordings++;
                    yield return File(block, recording, names, nextId);
                }
            }
            else if (File(block, head, names, nextId) is { } whole2)
            {
                listed++;
                whole++;
                yield return whole2;
            }
            else
            {
                noStream++;
            }
        }
        Progress = 1;
        // Runs only once the loop has completed; if the caller stops enumerating early or
        // cancellation throws, neither this nor the summary log happens.
        HikvisionIndex index = tree.Finish(blocks, true);
        AuditLog.Info("scan", $"Hikvision: {listed:N0} blocks of footage listed from the recorder's index, " +
            $"{index.RecordingsCounted:N0} recordings counted in them; " +
            $"{recordings:N0} recordings listed one by one from its record database, " +
            $"{whole:N0} blocks listed whole" +
            (noStream > 0
                ? $"; {noStream:N0} listed as footage hold no program stream where it should start and are left to the deep scan"
                : "") + ".");
    }

    /// <summary>The recorder's own database of its recordings, with the time it took to read logged.</summary>
    private HikRecordDatabase ?RecordDatabase(long videoStart, CancellationToken cancellation)
    {
        Stopwatch timer = Stopwatch.StartNew();
        HikRecordDatabase ?database = HikvisionRecordDatabase.Read(
            reader, videoStart, cancellation, this.databaseAlignment);
        AuditLog.Info("scan", database is null
            ? $"Hikvision: no record database read in front of the video area " +
              $"({timer.Elapsed.TotalSeconds:0.0} s); each block of footage is listed whole."
            : $"Hikvision: record database at byte {database.Offset:N0} read in " +
              $"{timer.Elapsed.TotalSeconds:0.0} s: {database.Recordings:N0} recordings " +
              $"in {database.Blocks.Count:N0} blocks.");
        return database;
    }

    /// <summary>
    /// The recordings that the record database gives for <paramref name="block"/>. The block is
    /// found by the id in its own header. <c>null</c> means the database does not know the block,
    /// a recording lies outside the block, or no program stream starts where the first recording
    /// starts. In that case the caller lists the whole block.
    /// </summary>
    private static List<HikRecording> ?Recordings(
        HikvisionBlock block, byte[] head, HikRecordDatabase ?database)
    {
        // The block id sits inside the 512 byte header, so a shorter read cannot be matched to the
        // database.
        if (database is null || head.Length < HeaderBytes)
        {
            return null;
        }
        ulong fileId = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(FileIdAt));
        // A zero id is treated as no id, so a block whose header holds zeros there is never
        // matched against the database.
        if (fileId == 0 || !database.Blocks.TryGetValue(fileId, out List<HikRecording> ?recordings) ||
            recordings.Count == 0)
        {
            return null;
        }
        // Every recording must lie between the end of the block's header and the block's end, or
        // the whole block is listed instead, so no recording's extent can reach into the header or
        // the next block.
        if (recordings.Any(r => r.StartOffset < HeaderBytes || r.EndOffset > block.Length))
        {
            return null;
        }
        long first = recordings[0].StartOffset;
        if (first + 4 <= head.Length)
        {
            ReadOnlySpan<byte> at = head.AsSpan((int)first);
            // Checked only when the first recording starts inside the bytes already read; a
            // recording that starts beyond them is accepted without this check. 0x00 0x00 0x01
            // 0xBA is the MPEG program stream pack start code, the same marker StreamStart looks
            // for.
            if (!at.StartsWith<byte>([0, 0, 1, 186]) && !at.StartsWith("IMKH"u8))
            {
                return null;
            }
        }
        return recordings;
    }

    /// <summary>One recording of a block, as the recorder's record database gives it.</summary>
    private RecoverableFile File(
        HikvisionBlock block, HikRecording recording, HashSet<string> names, Func<int> nextId)
    {
        long start = block.Offset + recording.StartOffset;
        long end = block.Offset + recording.EndOffset;
        if (reader.Length > 0)
        {
            // The end is clipped to the disk's length but never below the start, so SizeInBytes is
            // never negative; a reader length of zero is taken as unknown and leaves the end
            // unclipped.
            end = Math.Max(start, Math.Min(end, reader.Length));
        }
        DateTime? begins = recording.Start ?? block.Start;
        // The end time falls back to the start when it is missing or earlier than the start, so a
        // name never reads backwards; when the start is also null both stay null and the name uses
        // the block and recording numbers.
        DateTime? stops = recording.End is { } e && e >= begins ? e : begins;
        int camera = block.Channel ?? recording.Channel;
        string group = $"Channel {camera}{(block.IsSubStream ? " sub-stream" : "")}";
        string folder = begins is null ? $@"{group}\Undated" : $@"{group}\{begins:yyyy-MM-dd}";
        string file = begins is null
            ? $"Block {block.Index} recording {recording.Number + 1}"
            : $@"{begins:HH.mm.ss}-{stops:HH.mm.ss}";
        string name = file + ".mpg";
        // Names are unique per folder, ignoring case: a second "10.00.00-10.05.00.mpg" becomes
        // "10.00.00-10.05.00 (2).mpg", a third "(3)". The set is shared by both kinds of listing
        // within one enumeration.
        for (int repeat = 2; !names.Add(folder + @"\" + name); repeat++)
        {
            name = $"{file} ({repeat}).mpg";
        }
        List<string> reasons = [$"Recording {recording.Number + 1:N0} of block {block.Index:N0} of the " +
            $"recorder's disk, which its index (HIKBTREE) lists as camera {camera}'s " +
            $"{(block.IsSubStream ? "sub-stream" : "main stream")} footage. Where it starts and ends, " +
            "and its times, are the recorder's own, from its record database."];
        if (block.InProgress)
        {
            reasons.Add("The recorder was writing this block when it stopped: the index still lists it free.");
        }
        if (!block.HeaderAgrees)
        {
            reasons.Add("The block's own header does not say what the index says; the index is used.");
        }
        if (begins is not null)
        {
            reasons.Add("Times are the recorder's clock as it was set.");
        }

        return new()
        {
            Id = nextId(),
            Name = name,
            OriginalPath = @"\" + folder,
            SizeInBytes = end - start,
            DataOffset = start,
            Extents = [new(start, end - start)],
            Modified = begins,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = block.HeaderAgrees ? RecoveryConfidence.Excellent : RecoveryConfidence.Good,
            ConfidenceReasons = reasons,
        };
    }

    /// <summary>A whole block as one recording, from where its program stream starts; null when none does.</summary>
    private RecoverableFile? File(
        HikvisionBlock block, byte[] head, HashSet<string> names, Func<int> nextId)
    {
        int streamStart = StreamStart(head);
        if (streamStart < 0)
        {
            return null;
        }
        long start = block.Offset + streamStart;
        // A block that states where its current data ends is cut there; otherwise the whole block
        // is kept, up to its length.
        long end = block.DataEnd > start ? block.DataEnd : block.Offset + block.Length;
        if (reader.Length > 0)
        {
            end = Math.Min(end, reader.Length);
        }
        // Returns null when clipping to the disk leaves nothing, and the caller then counts the
        // block as holding no stream.
        if (end <= start)
        {
            return null;
        }
        // DateTime.MinValue only stands in so the end time can be compared; the folder and name
        // test block.Start itself, so an undated block is never named after it.
        DateTime begins = block.Start ?? DateTime.MinValue;
        DateTime stops = block.End is { } d && d >= begins ? d : begins;
        string group = $"Channel {block.Channel.GetValueOrDefault()}{(block.IsSubStream ? " sub-stream" : "")}";
        string folder = block.Start is null ? $@"{group}\Undated" : $@"{group}\{begins:yyyy-MM-dd}";
        string file = block.Start is null
            ? $"Block {block.Index}"
            : $@"{begins:HH.mm.ss}-{stops:HH.mm.ss}";
        string name = file + ".mpg";
        for (int repeat = 2; !names.Add(folder + @"\" + name); repeat++)
        {
            name = $"{file} ({repeat}).mpg";
        }
        List<string> reasons = [$"Block {block.Index:N0} of the recorder's disk, which its own index " +
            $"(HIKBTREE) lists as camera {block.Channel.GetValueOrDefault()}'s " +
            $"{(block.IsSubStream ? "sub-stream" : "main stream")} footage: " +
            $"{block.Recordings:N0} recording(s), one after another."];
        reasons.Add(block.DataEnd > start
            ? "It ends where the block's own header says its current data ends; what follows is " +
              "older footage, left out."
            : "The block's own header gives no end, so the whole block is kept: older footage may " +
              "follow the current one.");
        if (block.InProgress)
        {
            reasons.Add("The recorder was writing this block when it stopped: the index still lists it free, " +
                "its own header counts its recordings.");
        }
        if (!block.HeaderAgrees)
        {
            reasons.Add("The block's own header does not say what the index says; the index is used.");
        }
        if (block.Start is not null)
        {
            reasons.Add("Times are the recorder's clock as it was set, from its index.");
        }
        return new()
        {
            Id = nextId(),
            Name = name,
            OriginalPath = @"\" + folder,
            SizeInBytes = end - start,
            DataOffset = start,
            Extents = [new(start, end - start)],
            Modified = block.Start,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = block.HeaderAgrees ? RecoveryConfidence.Excellent : RecoveryConfidence.Good,
            ConfidenceReasons = reasons,
        };
    }

    /// <summary>
    /// Where the recording's program stream starts in a block's first bytes, or -1.
    /// </summary>
    /// <remarks>
    /// This is the first MPEG program stream pack start code or <c>IMKH</c> header after the
    /// block's 512 byte header.
    /// </remarks>
    internal static int StreamStart(ReadOnlySpan<byte> head)
    {
        // A head no longer than the header holds no body to search, which also covers an empty
        // failed read.
        if (head.Length <= HeaderBytes)
        {
            return -1;
        }
        ReadOnlySpan<byte> body = head[HeaderBytes..];
        int mpeg = body.IndexOf<byte>([0, 0, 1, 186]);
        int imkh = body.IndexOf("IMKH"u8);
        // Takes whichever marker comes first after the header; -1 only when neither appears in the
        // bytes read.
        int at = mpeg switch
        {
            < 0 => imkh,
            _ => imkh < 0 ? mpeg : Math.Min(mpeg, imkh),
        };
        return at >= 0 ? HeaderBytes + at : -1;
    }

    /// <summary>
    /// Reads whole sectors only, rounding the length down. Returns nothing when the read fails.
    /// </summary>
    private byte[] Read(long offset, int length)
    {
        try
        {
            // Rounds down to whole sectors, so a 1000 byte request reads 512 bytes and anything
            // under 512 reads nothing.
            length = length / Sector * Sector;
            return length > 0 ? reader.Read(offset, length) : [];
        }
        catch (IOException)
        {
            return [];
        }
    }
}
