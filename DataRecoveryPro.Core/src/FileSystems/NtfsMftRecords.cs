using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// Places carved runs of <c>$MFT</c> records on the disk. A table's start is found from the files its records name: the first
/// cluster of each file, matched against carved file headers of the same kind, proposes a start. The best start is then checked
/// against those files' signatures.
/// </summary>
internal static class NtfsMftRecords
{
    /// <summary>Fewest consecutive records a sighting must hold to count as a run.</summary>
    internal const int MinRecords = 16;

    /// <summary>Records read from a run's start when sampling it.</summary>
    private const int SampleRecords = 4096;

    /// <summary>Sampled files used to vote on a table's start.</summary>
    private const int MaxPivots = 40;

    /// <summary>Sampled files checked per candidate start.</summary>
    private const int MaxChecked = 200;

    /// <summary>Largest sampled runs placed on their own evidence.</summary>
    private const int MaxPlacedAlone = 64;

    private const int Jpeg = 1, Png = 2, Gif = 3, Pdf = 4, Zip = 5, Ole = 6, IsoMedia = 7, Riff = 8, Matroska = 9, Rar = 10, SevenZip = 11, Exe = 12;

    /// <summary>
    /// A MFT record's number and size from its header: the "FILE" signature, the update sequence at offset 48 with a count
    /// that fits the record size, and an attributes offset inside the record.
    /// </summary>
    internal static (uint Number, int Size)? Header(ReadOnlySpan<byte> w)
    {
        if (w.Length < 48 || BinaryPrimitives.ReadUInt32LittleEndian(w) != 0x454C4946u) return null;
        if (BinaryPrimitives.ReadUInt16LittleEndian(w[4..]) != 48) return null;
        int size = BinaryPrimitives.ReadInt32LittleEndian(w[28..]);
        if (size is not (1024 or 2048 or 4096)) return null;
        // The update sequence count is one more than the sectors per record. For example, size
        // 1024 with count 3 gives 512-byte sectors.
        if (BinaryPrimitives.ReadUInt16LittleEndian(w[6..]) is var sequences && (sequences < 2 || size % (sequences - 1) != 0 ||
            size / (sequences - 1) is not (512 or 1024 or 2048 or 4096))) return null;
        int attributesOffset = BinaryPrimitives.ReadUInt16LittleEndian(w[20..]);
        // An attributes offset below 56 would overlap the header fields read here.
        return attributesOffset < 56 || attributesOffset >= size ? null :
            (BinaryPrimitives.ReadUInt32LittleEndian(w[44..]), size);  // record number
    }

    /// <summary>
    /// The tables that could be placed, each at the start its files prove, with the runs sharing that start merged.
    /// </summary>
    public static IReadOnlyList<PlacedMft> Place(ISectorReader disk, IReadOnlyList<MftRun> runs, IEnumerable<(long Offset, string Type)> headers, CancellationToken cancellation)
    {
        Dictionary<int, List<long>> starts = [];
        foreach ((long offset, string type) in headers)
        {
            // Header types without a known signature kind are ignored.
            if (KindOf(type) is { } kind) (starts.TryGetValue(kind, out List<long>? list) ? list : starts[kind] = []).Add(offset);
        }
        // Each list is sorted so StartOf can use BinarySearch.
        foreach (List<long> list in starts.Values) list.Sort();

        List<RunSample> samples = [];
        foreach (MftRun run in runs)
        {
            cancellation.ThrowIfCancellationRequested();
            if (Sample(disk, run) is { } sample) samples.Add(sample);
        }

        // Holds each placed run's start, its hit count and the number of files checked.
        Dictionary<RunSample, (long Start, int Attributed, int Checked)> placed = [];

        // The largest runs are placed first, so smaller runs below can reuse their starts instead
        // of voting on thin evidence.
        foreach (RunSample sample in samples.OrderByDescending(s => s.Run.Count).Take(MaxPlacedAlone))
        {
            cancellation.ThrowIfCancellationRequested();
            if (StartOf(disk, sample, starts) is { } found) placed[sample] = found;
        }

        List<PlacedMft> chosen = [];

        foreach (RunSample sample in samples.Where(s => !placed.ContainsKey(s)))
        {
            foreach (long start in placed.Where(p => p.Key.ClusterSize == sample.ClusterSize && p.Key.Run.RecordSize == sample.Run.RecordSize)
                .Select(p => p.Value.Start).Distinct())
            {
                // The same start and alignment rules as in StartOf apply, tried only against
                // starts from runs with matching cluster and record sizes.
                if (start > sample.Run.FirstOffset || Mod(sample.Run.Base - start, sample.ClusterSize) != 0) continue;
                var (attributed, checked_) = Score(disk, sample, start);
                // Reusing a proven start needs at least one hit and at least half of the files
                // checked, a lower bar than placing a run alone.
                if (attributed >= 1 && attributed * 2 >= checked_) { placed[sample] = (start, attributed, checked_); break; }
            }
        }

        // Runs placed at the same start with the same cluster and record size are one table: merge them in record order,
        // with holes for the records between them.
        foreach (IGrouping<(long Start, long Cluster, int Record), KeyValuePair<RunSample, (long Start, int Attributed, int Checked)>> group in
            placed.GroupBy(p => (p.Value.Start, p.Key.ClusterSize, p.Key.Run.RecordSize)))
        {
            (long start, long cluster, int record) = group.Key;
            List<DataExtent> extents = [];
            long next = 0, clusters = 0, last = 0;
            int attributed = 0, tried = 0;
            foreach ((RunSample sample, (long _, int a, int t)) in group.OrderBy(p => p.Key.Run.First).Select(p => (p.Key, p.Value)))
            {
                MftRun run = sample.Run;
                // A run starting before the records already covered overlaps an earlier run and is
                // skipped.
                if (run.First < next) continue;
                // The hole is in bytes: the number of missing records times the record size.
                if (run.First > next) extents.Add(DataExtent.Hole((run.First - next) * record));
                extents.Add(new DataExtent(run.FirstOffset - start, (run.Last - run.First + 1L) * record));
                next = run.Last + 1L;
                clusters += run.Count;
                attributed += a;
                tried += t;
                // The table's cluster span reaches the furthest of the files' highest named
                // cluster and the end of this run's records.
                last = Math.Max(last, Math.Max(sample.LastCluster, (run.FirstOffset - start + (long)(run.Last - run.First + 1ul) * record) / cluster));
            }
            // A disk length of 0 is treated as unknown, so only the highest cluster bounds the
            // length.
            long tailImageLength = disk.Length > 0 ? disk.Length - start : long.MaxValue;
            long length = Math.Min(tailImageLength, (last + 1) * cluster);
            int sector = group.First().Key.BytesPerSector;
            chosen.Add(new PlacedMft(start, sector, (int)cluster, record, extents, clusters, length, attributed, tried));
        }

        return chosen.OrderBy(v => v.Start).ToList();
    }

    /// <summary>
    /// Collects runs of consecutive MFT records seen while scanning; a run is kept once it holds at least
    /// <see cref="MinRecords"/> records.
    /// </summary>
    internal sealed class Sightings
    {
        private const int MaxRuns = 100000;
        private readonly List<MftRun> _runs = [];
        private MftRun? _current;

        public void Add(long offset, uint number, int size)
        {
            MftRun? current = _current;
            // Records belong to the current run only when each one implies the same table base,
            // offset minus number times size, and the same record size.
            if (current is not null && current.RecordSize == size && offset - number * size == current.Base)
            {
                // A repeated or lower record number with a matching base is absorbed without
                // growing the run or its count.
                if (number > current.Last) _current = current with { Last = number, Count = current.Count + 1 };
                return;
            }
            Close();
            _current = new MftRun(offset, number, number, size, 1);
        }

        private void Close()
        {
            // Runs shorter than MinRecords are dropped, and once MaxRuns are kept every later run
            // is dropped too.
            if (_current is { Count: >= MinRecords } run && _runs.Count < MaxRuns) _runs.Add(run);
            _current = null;
        }

        public IReadOnlyList<MftRun> Runs() { Close(); return _runs; }
    }

    /// <summary>What sampling a run's leading records found.</summary>
    private sealed record RunSample(
        MftRun Run,
        int BytesPerSector,
        long ClusterSize,
        List<Sampled> Files,   // classified, in record order
        long LastCluster);     // highest cluster any sampled file names

    private readonly record struct Sampled(int Kind, long Cluster);

    /// <summary>
    /// Reads up to <see cref="SampleRecords"/> of a run's leading records: the cluster size their data runs agree on, the highest
    /// cluster they name, and the first cluster of each file whose extension has a known signature.
    /// </summary>
    private static RunSample? Sample(ISectorReader disk, MftRun run)
    {
        int size = run.RecordSize;
        long count = Math.Min(run.Last - run.First + 1, SampleRecords);
        Dictionary<long, int> clusters = [];  // candidate ClusterSize, from data run start points
        List<Sampled> files = [];             // named, classified, by the cluster their first data sits on
        long last = 0;
        int sector = 0;

        for (long done = 0; done < count;)
        {
            // Reads about 1 MiB at a time, in whole records. For example, 1024-byte records give
            // 1024 records per read.
            int bytes = (int)Math.Min((1 << 20) / size, count - done) * size;
            byte[] data = disk.Read(run.FirstOffset + done * size, bytes);
            for (int at = 0; at + size <= data.Length; at += size)
            {
                // The expected number comes from the record's position in the run; a record whose
                // own number differs is not part of this run.
                uint n = (uint)(run.First + done + at / size);
                if (Header(data.AsSpan(at)) is not (uint number, _) || number != n) continue;
                int sectorsPerRecord = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 6));
                int sectorSize = size / (sectorsPerRecord - 1);
                sector = sector == 0 ? sectorSize : sector;
                NtfsFileRecord? record = NtfsRecord.Parse(data[at..(at + size)], n, sectorSize);
                if (record is null) continue;
                foreach (NtfsAttribute attribute in record.Attributes)
                {
                    if (attribute.IsResident || attribute.StartingVcn != 0) continue;
                    if (NtfsBootRebuild.ClusterSizeOf(attribute) is { } given and > 0)
                        clusters[given] = clusters.GetValueOrDefault(given) + 1;
                    foreach (NtfsRun runOfClusters in attribute.Runs)
                        if (!runOfClusters.IsSparse)
                            last = Math.Max(last, runOfClusters.Lcn + runOfClusters.Length - 1);
                }
                // The first 16 records are skipped for file voting; their clusters still count
                // towards cluster size and LastCluster above.
                if (n < 16) continue;
                if (NtfsBootRebuild.DataOf(record) is not { } data2 || NtfsBootRebuild.NameOf(record) is not { } name) continue;
                if (KindOf(Path.GetExtension(name)) is { } kind)
                    files.Add(new Sampled(kind, data2.Runs[0].Lcn));
            }
            // A short read means the image ended, so sampling stops there.
            if (data.Length < bytes) break;
            done += bytes / size;
        }

        if (clusters.Count == 0 || sector == 0) return null;
        (long clusterSize, int count1) = clusters.MaxBy(p => p.Value);
        // The leading cluster size needs at least 3 votes and at least three quarters of all
        // votes. For example, 9 of 12 passes and 8 of 12 fails.
        if (count1 < 3 || count1 * 4 < clusters.Values.Sum() * 3) return null;

        return new RunSample(run, sector, clusterSize, files, last);
    }

    /// <summary>
    /// The start most sampled files vote for: each file's first cluster, matched against carved headers of its kind, proposes
    /// a start, and the leading proposals are scored by the signatures found at their files. Null when no start is convincing.
    /// </summary>
    private static (long Start, int Attributed, int Checked)? StartOf(ISectorReader disk, RunSample sample, Dictionary<int, List<long>> starts)
    {
        long size = sample.ClusterSize;
        Dictionary<long, int> votes = [];
        int spread = 0;

        List<Sampled> files = sample.Files.Where(f => starts.ContainsKey(f.Kind)).ToList();
        // The step spreads the pivots over the whole file list. For example, 400 files with
        // MaxPivots 40 use every 10th file.
        int step = Math.Max(1, files.Count / MaxPivots);
        for (int i = 0; i < files.Count && spread < MaxPivots; spread++)
        {
            Sampled f = files[i];
            List<long> list = starts[f.Kind];
            long offset = f.Cluster * size;
            long image = offset + sample.Run.FirstOffset;
            int at = list.BinarySearch(offset);
            if (at < 0) at = ~at;
            // Only headers from the file's offset up to offset plus the run's position can give a
            // start between 0 and the run's FirstOffset.
            for (int n = at; n < list.Count && list[n] <= image; n++)
            {
                long anchor = list[n] - f.Cluster * size;
                // A start must lie at or before the run and sit a whole number of clusters from
                // the run's base.
                if (anchor < 0 || anchor > sample.Run.FirstOffset || Mod(sample.Run.Base - anchor, size) != 0) continue;
                // Only the first five pivots may open new candidates; later pivots only add to
                // existing ones, which keeps the vote table small.
                if (spread < 5) votes[anchor] = votes.GetValueOrDefault(anchor) + 1;
                else if (votes.TryGetValue(anchor, out int count)) votes[anchor] = count + 1;
            }
            i += step;
        }

        List<(long Start, (int Attributed, int Checked))> best = votes
            .Where(t => t.Value >= 2).OrderByDescending(t => t.Value).Take(10)
            .Select(t => (t.Key, Score(disk, sample, t.Key))).OrderByDescending(t => t.Item2.Attributed).ToList();
        if (best.Count == 0) return null;
        var winner = best[0];
        var (start, (attributed, checked_)) = winner;
        int points = best.Count > 1 ? best[1].Item2.Attributed : 0;
        // The winner needs at least 3 hits, at least 30% of the files checked, and at least 1.5
        // times the runner-up's hits. For example, 12 of 40 hits against a runner-up's 8 passes.
        return attributed >= 3 && attributed * 10 >= checked_ * 3 && attributed * 2 >= points * 3
            ? (start, attributed, checked_) : null;
    }

    /// <summary>Of the sampled files checked from a candidate start, how many open with their kind's signature.</summary>
    private static (int Attributed, int Checked) Score(ISectorReader disk, RunSample sample, long start)
    {
        int hits = 0, checked_ = 0;
        int step = Math.Max(1, sample.Files.Count / MaxChecked);
        for (int i = 0; i < sample.Files.Count && checked_ < MaxChecked; i += step)
        {
            Sampled f = sample.Files[i];
            long at = start + f.Cluster * sample.ClusterSize;
            // Probes that would run past a known image end are skipped and are not counted as
            // checked.
            if (disk.Length > 0 && at + MinRecords > disk.Length) continue;
            byte[] probe = disk.Read(at, MinRecords);
            if (probe.Length < MinRecords) continue;
            checked_++;
            if (Starts(f.Kind, probe)) hits++;
        }
        return (hits, checked_);
    }

    /// <summary>
    /// Gives a non-negative remainder for negative values. For example, Mod(-3, 4) is 1.
    /// </summary>
    private static long Mod(long value, long m) => (value % m + m) % m;

    /// <summary>The signature kind an extension's content must open with.</summary>
    internal static int? KindOf(string extension) => extension.TrimStart('.').ToLowerInvariant() switch
    {
        "jpg" or "jpeg" or "jpe" or "jfif" => Jpeg,
        "png" => Png,
        "gif" => Gif,
        "pdf" => Pdf,
        "zip" or "docx" or "xlsx" or "pptx" or "odt" or "ods" or "odp" or "jar" or "apk" or "epub" => Zip,
        "doc" or "xls" or "ppt" or "msg" or "msi" => Ole,
        "mp4" or "mov" or "m4a" or "m4v" or "3gp" or "heic" or "heif" => IsoMedia,
        "avi" or "wav" or "webp" => Riff,
        "mkv" or "webm" => Matroska,
        "rar" => Rar,
        "7z" => SevenZip,
        "exe" or "dll" => Exe,
        _ => null,
    };

    /// <summary>
    /// Probes are MinRecords (16) bytes long, so the 4-byte slice at offset 4 stays in range.
    /// </summary>
    private static bool Starts(int kind, ReadOnlySpan<byte> b) => kind switch
    {
        Jpeg => b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF,
        Png => b.StartsWith((byte[])[0x89, 0x50, 0x4E, 0x47]),
        Gif => b.StartsWith("GIF8"u8),
        Pdf => b.StartsWith("%PDF"u8),
        Zip => b.StartsWith("PK\x03\x04"u8),
        Ole => b.StartsWith((byte[])[0xD0, 0xCF, 0x11, 0xE0]),
        IsoMedia => b.Slice(4, 4).SequenceEqual("ftyp"u8) || b.Slice(4, 4).SequenceEqual("moov"u8)
                 || b.Slice(4, 4).SequenceEqual("mdat"u8) || b.Slice(4, 4).SequenceEqual("wide"u8)
                 || b.Slice(4, 4).SequenceEqual("free"u8),
        Riff => b.StartsWith("RIFF"u8),
        Matroska => b.StartsWith((byte[])[0x1A, 0x45, 0xDF, 0xA3]),
        Rar => b.StartsWith("Rar!"u8),
        SevenZip => b.StartsWith((byte[])[0x37, 0x7A, 0xBC, 0xAF]),
        Exe => b.StartsWith("MZ"u8),
        _ => false,
    };
}
