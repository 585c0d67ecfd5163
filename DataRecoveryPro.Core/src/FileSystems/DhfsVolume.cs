using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Signatures;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// DHFS, the disk format of a network video recorder.
///
/// A partition table in sector 30 or 62 (DHFS_DPT) points at the disk's areas;
/// each area's superblock, in its sector 34 or 66, gives the cluster size, where
/// the clusters start and how many there are. Without the table, a disk that
/// opens with DHFS4 is read as one area.
///
/// The clusters hold DHAV frames, each naming its channel and carrying a
/// picture number and a time. The recordings are rebuilt from those frames:
/// each cluster is joined to the one its last frames carry on into, and each
/// run of frames becomes one recording in a folder per channel and day. The
/// recorder's own cluster tables are not read.
/// </summary>
public sealed class DhfsVolume
{
    private const int Sector = 512;
    private const int DhavHeader = 24;
    private const int DhavTrailer = 8;
    private const string UntrimmedNote =
        "Its end inside its last cluster was not found in the time an Explore or " +
        "Quick Scan has: the whole cluster is kept, so up to 2 MB of older " +
        "footage may follow it. A Deep Scan trims it.";

    /// <summary>The most of a cluster read at once to place a frame.</summary>
    private const int MaxWindow = 128 * 1024;

    /// <remarks>How much of each end of a cluster is read first, to see the DHII
    /// index at the start and the last frames at the end.</remarks>
    private const int QuickWindow = 32 * 1024;

    private const int IndexEntry = 84;
    private const int IndexSamples = 8;
    private const uint MaxStep = 4;
    private const uint MaxPicturesInCluster = 20_000;
    private const uint MaxPictureStep = 1_000;

    /// <summary>A DHAV frame as read from its header.</summary>
    private readonly record struct Frame(uint Length, byte Channel, bool IsPicture,
        uint Number, DateTime Time, bool Whole);

    /// <summary>What a cluster's frames say about it: its first picture and,
    /// where one was read, its last picture and where that picture's run ends.</summary>
    private readonly record struct Cluster(int Area, int Index, int FirstAt, byte Channel,
        uint FirstNumber, DateTime FirstTime, bool HasLast, byte LastChannel, uint LastNumber,
        DateTime LastTime, long LastEnd, bool Continues, bool OpensFile);

    private static readonly TimeSpan MaxGap = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan MaxInCluster = TimeSpan.FromMinutes(15);

    private readonly ISectorReader reader;
    private long _mapped;

    private DhfsVolume(ISectorReader reader, IReadOnlyList<DhfsArea> areas,
        bool headerOverwritten)
    {
        this.reader = reader;
        Areas = areas;
        HeaderOverwritten = headerOverwritten;
    }

    private const int BlockClusters = 1024;

    public string Kind => "DHFS";

    public IReadOnlyList<DhfsArea> Areas { get; }
    public long ClusterSize => Areas[0].ClusterSize;
    public long ClusterCount => Areas.Sum(a => a.ClusterCount);
    public long DeclaredLength => Areas.Max(a => a.Start + a.Length);

    public bool HeaderOverwritten { get; }
    public bool Truncated => Areas.Any(a => a.ClusterCount < a.DeclaredClusters)
        || TableAreas > Areas.Count;
    public int TableAreas { get; private init; }

    /// <summary>The name a DHFS partition table carries.</summary>
    private static readonly byte[] TableText = "DHFS_DPT"u8.ToArray();
    /// <remarks>The bytes a disk without a readable table opens with.</remarks>
    private static readonly byte[] AreaText = "DHFS4"u8.ToArray();
    /// <summary>The key-frame index a cluster can open with.</summary>
    private static readonly byte[] IndexText = "DHII"u8.ToArray();

    public static DhfsVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        byte[]? head = TryRead(reader, 0, QuickWindow);
        if (head is null || head.Length < QuickWindow) return null;

        var tables = new List<(long Start, long Length)>();
        foreach (int s in new[] { 30, 62 })
        {
            int at = s * Sector;
            // The table name is looked for 320 bytes into the sector, not at its start; a sector
            // without it is passed over.
            if (!head.AsSpan(at + 320).StartsWith(TableText)) continue;
            for (int e = 0; e < 4; e++)
            {
                int p = at + 64 + e * 64;
                // Entries whose word at offset 8 is not 34 are skipped; up to four 64-byte entries
                // follow 64 bytes into the sector.
                if (U32(head, p + 8) != 34) continue;
                long start = (long)U32(head, p + 36) * Sector;
                long length = (long)U32(head, p + 44) * Sector;
                if (length > 0) tables.Add((start, length));
            }
            // The first sector whose table gives any area wins, so sector 62 is read only when
            // sector 30 gave none.
            if (tables.Count > 0) break;
        }

        bool fromTable = tables.Count > 0;
        if (!fromTable)
        {
            // Without a table, the disk is only taken as DHFS when it opens with DHFS4 and its
            // length is known; the whole disk is then one area.
            if (!head.AsSpan().StartsWith(AreaText) || reader.Length <= 0) return null;
            tables.Add((0, reader.Length));
        }

        var areas = new List<DhfsArea>();
        foreach (var (start, declared) in tables)
        {
            // When the reader's length is unknown (zero or less), the area's declared length is
            // used as is; otherwise an area starting past the disk's end is dropped and the rest
            // is cut to what the disk holds.
            if (reader.Length > 0 && start >= reader.Length) continue;
            long present = reader.Length > 0
                ? Math.Min(declared, reader.Length - start) : declared;
            var area = Superblock(reader, start, declared, present);
            if (area is not null) areas.Add(area);
        }
        // The header counts as overwritten when a table was found but the disk no longer opens
        // with DHFS4.
        return areas.Count == 0
            ? null
            : new DhfsVolume(reader, areas, fromTable && !head.AsSpan().StartsWith(AreaText))
                { TableAreas = tables.Count };
    }

    private static DhfsArea? Superblock(ISectorReader reader, long start, long declared,
        long present)
    {
        // The superblock is looked for at sector 34 and then 66 of the area; the first one passing
        // every check is used.
        foreach (int rel in new[] { 34, 66 })
        {
            byte[]? data = TryRead(reader, start + rel * Sector, Sector);
            if (data is null || data.Length < Sector) continue;
            if (U32(data, 328) != 0x55AA55AA) continue;
            if (U32(data, 44) != Sector) continue;
            long clusterSize = (long)U32(data, 48) * Sector;
            long firstCluster = (long)U32(data, 72) * Sector;
            long claimed = U32(data, 76);
            if (clusterSize is < 64 * 1024 or > 32 * 1024 * 1024) continue;
            // Only power-of-two cluster sizes between 64 KB and 32 MB are taken.
            if ((clusterSize & (clusterSize - 1)) != 0) continue;
            if (claimed is 0 or > 2147483647) continue;
            // The clusters must start at least 36 KB into the area, and all the claimed clusters
            // must fit in the declared length.
            if (firstCluster < 36 * 1024 || firstCluster + claimed * clusterSize > declared)
                continue;
            // Only clusters wholly on the disk are kept. For example, 1 GB present, clusters
            // starting 1 MB in and 2 MB clusters give (1024 MB - 1 MB) / 2 MB = 511 clusters.
            long present_clusters = Math.Min(claimed, (present - firstCluster) / clusterSize);
            // An area with no whole cluster on the disk gives no area, and sector 66 is not tried.
            if (present_clusters <= 0) return null;
            return new DhfsArea(start, present, start + firstCluster, clusterSize,
                (int)present_clusters) { DeclaredClusters = (int)claimed };
        }
        return null;
    }

    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]> onProgress,
        CancellationToken cancellation, bool includeExisting)
    {
        ArgumentNullException.ThrowIfNull(nextId);
        ArgumentNullException.ThrowIfNull(onProgress);
        // Only recordings on the disk's clusters are listed here, so nothing is yielded when those
        // are not wanted.
        if (!includeExisting) yield break;

        var all = new List<Cluster>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var listed = new HashSet<(int Area, int Index)>();
        foreach (var block in Map(onProgress, cancellation))
        {
            all.AddRange(block);
            foreach (var file in WholeInBlock(block, listed, names, nextId))
                yield return file;
        }
        if (CoveredWhenCut is { } covered)
            AuditLog.Info("scan", $"DHFS: the time limit let {covered:P0} of the " +
                $"{ClusterCount:N0} clusters be read, in blocks across the whole " +
                $"disk; {all.Count:N0} hold video. The recordings in them are " +
                "listed; a Deep Scan reads every cluster.");

        // What the blocks did not list whole is linked across all the clusters
        // read: each chain starts at a cluster nothing carries on into, by
        // channel and then by time.
        var clusters = listed.Count == 0
            ? all
            : all.Where(c => !listed.Contains((c.Area, c.Index))).ToList();
        // Clusters already listed by a block are left out, so they are not linked or listed twice.
        int[] next = Link(clusters);
        var hasPrevious = new bool[clusters.Count];
        // A cluster no other cluster links into starts a chain.
        foreach (int n in next) if (n >= 0) hasPrevious[n] = true;
        var start = Enumerable.Range(0, clusters.Count)
            .Where(i => !hasPrevious[i])
            .OrderBy(i => clusters[i].Channel)
            .ThenBy(i => clusters[i].FirstTime)
            .ToList();

        foreach (int first in start)
        {
            cancellation.ThrowIfCancellationRequested();
            var chain = new List<int> { first };
            while (next[chain[^1]] >= 0) chain.Add(next[chain[^1]]);

            foreach (var file in Recordings(chain, clusters, names, nextId))
                yield return file;
        }
    }

    /// <summary>Recordings that open in the block that has just been read and
    /// end in it too: they need nothing of the other blocks.</summary>
    private IEnumerable<RecoverableFile> WholeInBlock(List<Cluster> block,
        ISet<(int Area, int Index)> listed, ISet<string> names, Func<int> nextId)
    {
        int[] next = Link(block);
        var hasPrevious = new bool[block.Count];
        foreach (int n in next) if (n >= 0) hasPrevious[n] = true;
        for (int first = 0; first < block.Count; first++)
        {
            // Inside a block, only chains whose first cluster opens a file are listed early.
            if (hasPrevious[first] || !block[first].OpensFile) continue;
            var chain = new List<int> { first };
            while (next[chain[^1]] >= 0) chain.Add(next[chain[^1]]);
            // A chain whose last cluster carries on may go on into another block, so it is left
            // for the pass over all clusters.
            if (block[chain[^1]].Continues || block[chain[^1]].HasLast
                && block[chain[^1]].LastChannel != block[chain[^1]].Channel) continue;
            foreach (int i in chain) listed.Add((block[i].Area, block[i].Index));
            foreach (var file in Recordings(chain, block, names, nextId))
                yield return file;
        }
    }

    /// <summary>Fraction of the clusters the scan reached.</summary>
    public double? Progress => ClusterCount > 0
        ? Math.Min(1, (double)Interlocked.Read(ref _mapped) / ClusterCount)
        : null;

    /// <summary>When a pass limited by time runs out, as an Explore or Quick
    /// Scan is. A Deep Scan has no limit.</summary>
    public DateTime? Deadline { get; set; }
    private bool TimeLeft => Deadline is null || DateTime.UtcNow < Deadline.Value;

    /// <summary>What fraction of the clusters had been mapped when the limit
    /// ended the mapping, null when it wasn't met.</summary>
    public double? CoveredWhenCut { get; private set; }

    /// <summary>The clusters in blocks of <see cref="BlockClusters"/>, the blocks
    /// in bit-reversed order so that a mapping cut short by the time limit has
    /// sampled the whole disk evenly.</summary>
    private List<(int Area, int Begin, int End)> Blocks()
    {
        var blocks = new List<(int Area, int Begin, int End)>();
        for (int a = 0; a < Areas.Count; a++)
            for (int b = 0; b < Areas[a].ClusterCount; b += BlockClusters)
                blocks.Add((a, b, Math.Min(Areas[a].ClusterCount, b + BlockClusters)));
        // Fewer than three blocks are kept in disk order.
        if (blocks.Count < 3) return blocks;

        // The smallest power of two covering the blocks is walked in bit-reversed order and
        // indexes past the end are dropped. For example, 5 blocks give 3 bits, and 0,4,2,6,1,5,3,7
        // becomes 0,4,2,1,3.
        int bits = 1;
        while (1 << bits < blocks.Count) bits++;
        return Enumerable.Range(0, 1 << bits)
            .Select(i => BitReverse(i, bits))
            .Where(i => i < blocks.Count)
            .Select(i => blocks[i])
            .ToList();

        static int BitReverse(int value, int bits)
        {
            int r = 0;
            for (int b = 0; b < bits; b++)
                r |= ((value >> b) & 1) << (bits - 1 - b);
            return r;
        }
    }

    /// <summary>Describes every cluster from what is read of its two ends, block
    /// by block. With a deadline the mapping stops at nine tenths of the time
    /// left, so the rest of the pass has time to build the recordings.</summary>
    private IEnumerable<List<Cluster>> Map(Action<long, byte[]> onProgress,
        CancellationToken cancellation)
    {
        Interlocked.Exchange(ref _mapped, 0);
        CoveredWhenCut = null;
        // The mapping ends at nine tenths of the time left to the deadline. For example, 100 s
        // left stops it after 90 s.
        DateTime? mapUntil = Deadline is { } d
            ? DateTime.UtcNow + (d - DateTime.UtcNow) * 0.9 : null;

        foreach (var blockRange in Blocks())
        {
        if (mapUntil is { } stop && DateTime.UtcNow >= stop) break;
        int area = blockRange.Area;
        var a = Areas[area];

        // The larger window is half a cluster, at most 128 KB; the first read of each end is at
        // most 32 KB.
        int window = (int)Math.Min(MaxWindow, a.ClusterSize / 2);
        int shown = Math.Min(QuickWindow, window);

        byte[]? head = null;
        var block = new List<Cluster>();
        for (int i = blockRange.Begin; i < blockRange.End; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            long at = a.ClusterOffset(i);
            Func<long, int, byte[]?> read = (o, c) => TryRead(reader, at + o, c);
            // The head is reused from the previous cluster's extended tail read, when there was
            // one.
            head ??= read(0, shown) ?? [];

            byte[] tail = read(a.ClusterSize - shown,
                i + 1 < blockRange.End ? 2 * shown : shown) ?? [];
            byte[] tailShown = tail.Length >= shown
                ? tail[..shown] : [];

            var cl = Describe(area, i, head, tailShown, a.ClusterSize, read,
                out var unsure);

            // Where the description doubts an end, that end is read again with
            // the larger window.
            if (shown < window && unsure != Unsure.None)
            {
                byte[] head2 = unsure.HasFlag(Unsure.Head)
                    ? read(0, window) ?? [] : head;
                byte[] tail2 = unsure.HasFlag(Unsure.Tail)
                    ? read(a.ClusterSize - window, window) ?? [] : tailShown;
                cl = Describe(area, i, head2, tail2, a.ClusterSize, read, out _);
            }
            if (cl is not null) block.Add(cl.Value);

            // A short read leaves no head, so the next cluster's head is read on its own.
            head = tail.Length >= 2 * shown ? tail[shown..] : null;
            Interlocked.Increment(ref _mapped);
            // Progress is reported once every 256 clusters, with the first 16 bytes of the next
            // head when one is at hand.
            if ((i & 0xFF) == 0)
                onProgress(at, head is { Length: >= 16 } ? head[..16] : []);

            // The clock is checked only once every 64 clusters.
            if (mapUntil is { } cut && (i & 0x3F) == 0x3F && DateTime.UtcNow >= cut)
                break;
        }
        yield return block;
        }

        // CoveredWhenCut is set only when a deadline stopped the mapping before every cluster was
        // read.
        if (Interlocked.Read(ref _mapped) < ClusterCount && mapUntil is not null)
            CoveredWhenCut = (double)Interlocked.Read(ref _mapped) / Math.Max(1, ClusterCount);
    }

    /// <summary>Which ends of a cluster its description is doubtful about.</summary>
    [Flags]
    private enum Unsure
    {
        None,
        Head = 1,
        Tail = 2,
    }

    /// <summary>Reads a cluster's description off its two ends: its first
    /// picture frame (after its DHII index where it opens with one) and the last
    /// picture frame found in its tail, with where that picture's run of whole
    /// frames ends.</summary>
    private static Cluster? Describe(int area, int index, byte[] head, byte[] tail,
        long clusterSize, Func<long, int, byte[]?> read, out Unsure unsure)
    {
        unsure = Unsure.Head | Unsure.Tail;
        long tailAt = clusterSize - tail.Length;
        int first = -1;
        byte[] firstData = head;
        long firstAt = 0;
        bool indexed = head.AsSpan().StartsWith(IndexText)
            && U32(head, 4) is var by && by >= 64 && by < clusterSize;
        if (indexed)
        {
            first = (int)U32(head, 4);
            // Where that offset lies past the head read, the first frame is taken from the tail if
            // it falls there, else read on its own.
            if (first + DhavHeader > head.Length)
            {
                if (first >= tailAt) { firstData = tail; firstAt = tailAt; }
                else
                {
                    firstData = read(first, (int)Math.Min(MaxWindow,
                        clusterSize - first)) ?? [];
                    firstAt = first;
                }
            }
        }
        else
            for (int at = head.AsSpan().IndexOf("DHAV"u8); at >= 0;
                 at = Next(head, at))
                if (FrameAt(head, at) is not null) { first = at; break; }
        if (first < 0) return null;

        Frame? picture = null;
        bool whole = true;
        // Frames are walked from the first one to the first picture; a frame that is not whole
        // ends the walk. Without a picture the cluster is not described.
        for (int at = first - (int)firstAt; FrameAt(firstData, at) is { } fr
            ; at += (int)fr.Length)
        {
            whole &= fr.Whole;
            if (fr.IsPicture) { picture = fr; break; }
            if (!fr.Whole) break;
        }
        if (picture is not { } f) return null;
        // The head is no longer in doubt once it was read past the head buffer or every frame up
        // to the picture was whole.
        if (firstData != head || whole) unsure = Unsure.Tail;

        // The last picture frame in the tail, and the frames of its channel
        // that follow it whole, give where the cluster's last run ends and
        // whether it carries on the cluster's first picture.
        for (int at = tail.AsSpan().LastIndexOf("DHAV"u8); at >= 0;
             at = tail.AsSpan(0, at).LastIndexOf("DHAV"u8))
            if (FrameAt(tail, at) is { IsPicture: true } p)
            {
                long end = tailAt + at;
                for (int q = at; FrameAt(tail, q) is { Whole: true } n
                    && n.Channel == p.Channel; q += (int)n.Length)
                    end = tailAt + q + n.Length;
                // The tail's last picture carries on the first only when it has the same channel,
                // is no more than 20,000 pictures and 15 minutes after it, and is not earlier.
                bool belongs = p.Channel == f.Channel
                    && p.Number >= f.Number && p.Number - f.Number <= MaxPicturesInCluster
                    && p.Time >= f.Time && p.Time - f.Time <= MaxInCluster;
                unsure &= ~Unsure.Tail;
                return new Cluster(area, index, first, f.Channel, f.Number, f.Time,
                    true, p.Channel, p.Number, p.Time, end, belongs, indexed);
            }
        return new Cluster(area, index, first, f.Channel, f.Number, f.Time,
            false, 0, 0, default, 0, false, indexed);
    }

    /// <summary>Clusters joined to what their last frame carries on into: same
    /// channel, after it, and not opening a file again.</summary>
    private static int[] Link(List<Cluster> clusters)
    {
        var byOpening = new Dictionary<(byte Channel, uint Number), List<int>>();
        for (int i = 0; i < clusters.Count; i++)
        {
            var k = (clusters[i].Channel, clusters[i].FirstNumber);
            if (!byOpening.TryGetValue(k, out var list)) byOpening[k] = list = [];
            list.Add(i);
        }
        var next = new int[clusters.Count];
        var references = new int[clusters.Count];
        for (int i = 0; i < clusters.Count; i++)
        {
            next[i] = -1;
            var c = clusters[i];
            if (!c.HasLast) continue;
            int found = -1;
            int matches = 0;
            // A cluster links to one that opens with a picture 1 to 4 numbers after its last
            // picture, on the same channel, no more than 2 minutes later, and that does not open a
            // file.
            for (uint step = 1; step <= MaxStep; step++)
            {
                if (!byOpening.TryGetValue((c.LastChannel, c.LastNumber + step), out var cands))
                    continue;
                foreach (int j in cands)
                    if (j != i && !clusters[j].OpensFile
                        && clusters[j].FirstTime >= c.LastTime
                        && clusters[j].FirstTime - c.LastTime <= MaxGap)
                    {
                        found = j;
                        matches++;
                    }
            }
            // A cluster with more than one candidate links to none.
            if (matches == 1) { next[i] = found; references[found]++; }
        }
        // A continuation two clusters claim goes to neither.
        for (int i = 0; i < next.Length; i++)
            if (next[i] >= 0 && references[next[i]] > 1) next[i] = -1;
        return next;
    }

    /// <summary>The recordings a chain of clusters holds: one per run of frames,
    /// cut where a cluster's frames stop carrying on into the next.</summary>
    private IEnumerable<RecoverableFile> Recordings(List<int> chain, List<Cluster> clusters,
        ISet<string> names, Func<int> nextId)
    {
        var start = clusters[chain[0]];
        var parts = new List<DataExtent>();
        var used = new List<Cluster>();
        byte channel = start.Channel;
        var first = start.FirstTime;
        // A recording counts as cut at its start when its first frame is not at the cluster's
        // start and the cluster does not open a file.
        bool cutStart = start.FirstAt > 0 && !start.OpensFile;
        bool opensFile = start.OpensFile;
        long begin = start.FirstAt;
        for (int i = 0; i < chain.Count; i++)
        {
            var c = clusters[chain[i]];
            var area = Areas[c.Area];
            long at = area.ClusterOffset(c.Index);
            bool last = i == chain.Count - 1;
            used.Add(c);
            if (c.Continues)
            {
                // A cluster that carries on is kept whole, except that the chain's last cluster
                // ends where its last run ends.
                Add(parts, at + begin, (last ? c.LastEnd : area.ClusterSize) - begin);
                if (last)
                    if (Make(parts, used, opensFile, channel, first, c.LastTime,
                        cutStart, null, names, nextId) is { } done) yield return done;
                begin = 0;
                continue;
            }

            // Out of time: the whole cluster is kept and the next recording
            // starts at the next cluster's first frame.
            if (!TimeLeft)
            {
                Add(parts, at + begin, area.ClusterSize - begin);
                if (Make(parts, used, opensFile, channel, first, c.FirstTime, cutStart,
                    UntrimmedNote, names, nextId) is { } partial) yield return partial;
                parts = new(); used = new();
                if (last) yield break;
                var after = clusters[chain[i + 1]];
                channel = after.Channel;
                first = after.FirstTime;
                cutStart = true;
                opensFile = false;
                begin = after.FirstAt;
                continue;
            }

            // The recording ends where its frames stop carrying on; what
            // follows in the same cluster, where found, starts the next one.
            var (end, endedAt, trimmedEnd, trimmedAt) = Split(area, c);
            Add(parts, at + begin, end - begin);
            // When a following recording starts at this recording's end and more clusters follow,
            // the end is a change of recording, not older footage.
            string? note = trimmedEnd == end && !last
                ? "It ends inside its last cluster, where the camera's next recording starts."
                : "It ends inside its last cluster, where older footage follows; " +
                    "that footage is left out.";
            if (Make(parts, used, opensFile, channel, first, endedAt,
                cutStart, note, names, nextId) is { } file)
                yield return file;
            parts = new(); used = new();
            // When no following recording is found in the cluster, nothing more of the chain is
            // listed.
            if (last || trimmedEnd < 0) yield break;
            Add(parts, at + trimmedEnd, area.ClusterSize - trimmedEnd);
            used.Add(c);
            channel = c.LastChannel;
            first = trimmedAt;
            opensFile = cutStart = false;
            begin = 0;
        }
    }

    private RecoverableFile? Make(List<DataExtent> parts, List<Cluster> used,
        bool opensFile, byte channel, DateTime start, DateTime end, bool cutStart,
        string? endNote, ISet<string> names, Func<int> nextId)
    {
        if (parts.Count == 0) return null;
        // An end before the start is taken as the start, so names never run backwards.
        if (end < start) end = start;
        string folder = $"Channel {channel}\\{start:yyyy-MM-dd}";
        string baseName = $"{start:HH.mm.ss}-{end:HH.mm.ss}";
        string name = baseName + ".dav";
        // Two recordings of a channel with the same times are numbered, not
        // overwritten.
        for (int n = 2; !names.Add(folder + "\\" + name); n++)
            name = $"{baseName} ({n}).dav";

        var confidence = RecoveryConfidence.Good;
        var reasons = new List<string>
        {
            $"Rebuilt from {used.Count:N0} of the recorder's {VolumeProbe.FormatSize(ClusterSize)} " +
            "clusters, each one's frames carrying on the last one's (camera, " +
            "picture number and time).",
            "The channel is the one its frames carry; the recorder's index of " +
            "clusters is not read.",
        };
        // A recording that opens with its own key-frame index (DHII) is checked
        // against it, unless the pass is out of time.
        if (opensFile && !TimeLeft)
            reasons.Add("Not checked against its own key-frame index (DHII): an Explore or " +
                "Quick Scan has a time limit. A Deep Scan checks it.");
        else if (opensFile)
        {
            var (entries, onClusters, sameRecording, unmappable) = CheckIndex(used);
            if (onClusters > 0 && sameRecording == onClusters)
                reasons.Add($"Checked against its own key-frame index (DHII): the " +
                    $"{onClusters} of its {entries:N0} key frames sampled are where the " +
                    $"index says.");
            else if (onClusters > 0)
            {
                confidence = RecoveryConfidence.Partial;
                reasons.Add($"Only {sameRecording} of the {onClusters} key frames sampled " +
                    "from its own index (DHII) are where the index says: some of its " +
                    "clusters may be out of place.");
            }
            if (unmappable > 0)
                reasons.Add($"Its own index lists key frames past where it was found to " +
                    $"end ({unmappable} of those sampled): its last part was overwritten " +
                    $"or is in clusters not found.");
        }
        if (cutStart)
            reasons.Add("It starts at the first whole frame of its first cluster; " +
                "what came before was overwritten or is in a cluster not found.");
        if (endNote is not null) reasons.Add(endNote);

        return new RecoverableFile
        {
            Id = nextId(),
            Name = name,
            OriginalPath = $"\\{folder}",
            SizeInBytes = parts.Sum(e => e.Length),
            DataOffset = parts[0].Offset,
            Extents = [.. parts],
            Modified = start,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons,
        };
    }

    /// <summary>Samples up to eight entries of the key-frame index (DHII) at the
    /// start of a recording's first cluster and checks that each points at a
    /// frame with the listed values in the recording's own clusters. Entries
    /// past the recording's clusters are counted apart.</summary>
    private (int Entries, int OnClusters, int SameRecording, int Unmappable) CheckIndex(
        List<Cluster> used)
    {
        var first = used[0];
        var area = Areas[first.Area];
        byte[] start = TryRead(reader, area.ClusterOffset(first.Index),
            (int)(Math.Min(first.FirstAt, (long)MaxWindow) / Sector * Sector)) ?? [];
        int at = (int)U32(start, 16);
        // The entries' offset is read at byte 16; a value outside 32 to 4096 falls back to 64.
        if (at is < 32 or > 4096) at = 64;
        var entries = new List<(long Pos, uint Start, uint Time)>();
        for (int p = at; p + 12 <= start.Length; p += IndexEntry)
        {
            uint pos = U32(start, p), s = U32(start, p + 4), clock = U32(start, p + 8);
            // The list ends at the first entry with a start value under 32 or a time that does not
            // read as a DHAV time.
            if (s < 32) break;
            if (FormatWalkers.DhavTime(clock) is null) break;
            entries.Add((pos, s, clock));
        }
        if (entries.Count == 0) return (0, 0, 0, 0);
        int onClusters = 0, sameRecording = 0, unmappable = 0;
        foreach (int k in Enumerable.Range(0, IndexSamples)
            .Select(i => (int)((long)i * (entries.Count - 1) / (IndexSamples - 1))).Distinct())
        {
            var e = entries[k];
            // An entry's position is taken as an offset across the recording's clusters laid end
            // to end in chain order.
            long cluster = e.Pos / ClusterSize;
            long inside = e.Pos % ClusterSize;
            if (cluster >= used.Count) { unmappable++; continue; }
            // An entry whose header would cross its cluster's end is neither counted nor checked.
            if (inside + DhavHeader > ClusterSize) continue;
            var u = used[(int)cluster];
            long abs = Areas[u.Area].ClusterOffset(u.Index) + inside;
            // Two aligned sectors are read so that a header crossing a sector boundary is still
            // whole.
            long aligned = abs / Sector * Sector;
            var data = TryRead(reader, aligned, 2 * Sector);
            ++onClusters;
            int rel = (int)(abs - aligned);
            if (data is { } d && d.Length >= rel + DhavHeader && d.AsSpan(rel).StartsWith("DHAV"u8)
                && U32(d, rel + 12) == e.Start && U32(d, rel + 16) == e.Time)
                ++sameRecording;
        }
        return (entries.Count, onClusters, sameRecording, unmappable);
    }

    private static void Add(List<DataExtent> parts, long offset, long length)
    {
        if (length <= 0) return;
        // A part that starts where the last one ends lengthens it rather than adding another.
        if (parts.Count > 0 && parts[^1].Offset + parts[^1].Length == offset)
            parts[^1] = new DataExtent(parts[^1].Offset, parts[^1].Length + length);
        else parts.Add(new DataExtent(offset, length));
    }

    /// <summary>Where a recording's frames end in one of its clusters and when,
    /// and where and when the next recording of the channel the cluster ends on
    /// starts after them: the first run of that channel's whole frames that is
    /// broken off at the cluster's end or by a torn frame of its own.</summary>
    private (long End, DateTime Time, long ContinuationAt, DateTime ContinuationTime) Split(
        DhfsArea area, Cluster c)
    {
        byte[] data = TryRead(reader, area.ClusterOffset(c.Index), (int)area.ClusterSize) ?? [];
        long at = c.FirstAt;
        var time = c.FirstTime;
        uint? number = null;
        while (at < data.Length && FrameAt(data, (int)at) is { } f
            && f.Whole && f.Channel == c.Channel)
        {
            if (f.IsPicture)
            {
                // A run ends at a picture whose number does not go up, or goes up by more than
                // 1,000.
                if (number is { } n && (f.Number <= n || f.Number - n > MaxPictureStep)) break;
                // It also ends at a picture earlier than the last one or more than 2 minutes after
                // it.
                if (f.Time < time || f.Time - time > MaxGap) break;
                number = f.Number;
                time = f.Time;
            }
            at += f.Length;
        }

        if (c.HasLast)
            for (int at2 = (int)at; at2 >= 0 && at2 + DhavHeader <= data.Length; )
            {
                long q = at2;
                DateTime? continuation = null;
                while (FrameAt(data, (int)q) is { Whole: true } cf
                    && cf.Channel == c.LastChannel)
                {
                    if (cf.IsPicture) continuation ??= cf.Time;
                    q += cf.Length;
                }
                // A run counts as broken off when it reaches the cluster's last header's worth of
                // bytes or a torn frame of its own channel.
                bool brokenOff = q > data.Length - DhavHeader
                    || FrameAt(data, (int)q) is { Whole: false } bad
                        && bad.Channel == c.LastChannel;
                if (q > at2 && brokenOff && continuation is { } carriedFrom)
                    return (at, time, at2, carriedFrom);
                // The search goes on at the next DHAV after the run, or after the start when the
                // run was empty.
                at2 = Next(data, (int)Math.Max(at2, q - 1));
            }
        return (at, time, -1, default);
    }

    /// <summary>The DHAV frame whose header is at the given offset, its trailer
    /// checked where it lies inside the data.</summary>
    private static Frame? FrameAt(byte[] data, int at)
    {
        if (at < 0 || at + DhavHeader > data.Length) return null;
        var d = data.AsSpan(at, DhavHeader);
        if (!FormatWalkers.DhavHeaderHolds(d)) return null;
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(d[12..]);
        // The trailer is checked only when the frame ends inside the data; a frame running past
        // the data is kept but not marked whole.
        bool trailer = at + length <= data.Length;
        if (trailer
            && !(data.AsSpan(at + (int)length - DhavTrailer).StartsWith("dhav"u8)
                && U32(data, at + (int)length - 4) == length))
            return null;
        // Only frames with type 0xFC or 0xFD carry a time, and only they count as pictures.
        bool hasTime = d[4] is 0xFC or 0xFD;
        DateTime time = default;
        if (hasTime)
        {
            if (FormatWalkers.DhavTime(BinaryPrimitives.ReadUInt32LittleEndian(d[16..])) is not { } t)
                return null;
            time = t;
        }
        return new Frame(length, d[6],
            hasTime, BinaryPrimitives.ReadUInt32LittleEndian(d[8..]), time, trailer);
    }

    private static int Next(byte[] data, int at)
    {
        int n = data.AsSpan(at + 1).IndexOf("DHAV"u8);
        return n < 0 ? -1 : at + 1 + n;
    }

    private static byte[]? TryRead(ISectorReader reader, long offset, int count)
    {
        // Only IOException is turned into null; other exceptions still propagate.
        try { return reader.Read(offset, count); }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Reading past the end gives 0 rather than throwing, so checks on short buffers simply fail.
    /// </summary>
    private static uint U32(byte[] b, int at) => at + 4 > b.Length
        ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
}
