using System.Collections.Concurrent;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// A photo whose data broke off part-way is often carried on by its own data somewhere else on the drive.
/// Each broken photo is decoded as far as it goes and then carried on one cluster at a time: first from
/// the clusters right after it, and when those do not fit, from a pool of every cluster on the drive that
/// looks like JPEG picture data, scored by how well its picture meets the rows above the break.
/// </summary>
public static class PhotoReassembler
{
    /// <summary>
    /// The granularity of every read in this file: one filesystem allocation unit.
    /// </summary>
    internal const int Cluster = 4096;

    /// <summary>The start of a pool cluster that is kept and scored before the rest of it is read.</summary>
    private const int Probe = 1024;

    /// <summary>The pool's candidates, scored from their starts: this many of them are decoded in full.</summary>
    private const int Finalists = 24;

    /// <summary>The most clusters the pool holds.</summary>
    private const int MaxPool = 1 << 16;

    /// <summary>
    /// The longest stream a photo is carried on to.
    /// </summary>
    private const int MaxPhoto = 64 << 20;

    /// <summary>How much of a photo is read to parse its header; also the stream's starting capacity.</summary>
    private const int MaxHeader = 1 << 20;

    /// <summary>
    /// The size of each read when the drive is swept for the pool.
    /// </summary>
    private const int SweepChunk = 32 << 20;

    /// <summary>The extensions whose every photo is a JPEG.</summary>
    private static readonly HashSet<string> Extensions = new() { "jpg", "jpeg", "jpe", "jfif" };

    /// <summary>
    /// <b>Whether reassembly works for this file</b>: a JPEG photo found by its signature, only partly
    /// recovered, stored plainly on the drive, and not repaired in any way other than by a clean end cut.
    /// </summary>
    public static bool Applies(RecoverableFile file)
    {
        return file.Category == FileCategory.Photo && Extensions.Contains(file.Extension)
            && file.Method == DiscoveryMethod.Signature && file.Confidence == RecoveryConfidence.Partial
            && file.Compression is null && file.ResidentData is null && file.DataOffset >= 0
            && file.RepairNote is null or "Damaged End Cut Cleanly";
    }

    /// <summary>
    /// Carries every broken photo on with its own data from elsewhere on the drive.
    /// </summary>
    /// <returns>Each photo that was carried on, with the reassembled file made from it.</returns>
    public static List<(RecoverableFile Original, RecoverableFile Repaired)> ReassembleAll(ISectorReader reader, IReadOnlyList<RecoverableFile> photos,
        long searchEnd, Func<int> nextId, Action<double>? progress, CancellationToken cancellation, PoolCollector? gathered = null)
    {
        var results = new List<(RecoverableFile, RecoverableFile)>();
        var jobs = new List<Job>();
        foreach (var file in photos)
        {
            cancellation.ThrowIfCancellationRequested();
            var job = Job.Open(reader, file);
            if (job is not null) jobs.Add(job);
        }
        if (jobs.Count == 0) return results;

        long end = reader.Length > 0 ? Math.Min(reader.Length, searchEnd) : searchEnd;
        AuditLog.Info("repair", $"Reassembling {jobs.Count:N0} broken photo(s): looking for their picture data over the first {end / 1073741824d:N1} GB of the drive.");

        // The pool the scan gathered in passing is used as it stands when its reads covered the whole
        // search; otherwise the drive is swept for it.
        gathered?.Complete();
        if (gathered is not null)
            AuditLog.Info("repair", $"Photo pool gathered by the sweep: {gathered.Count:N0} clusters, from the start to byte {gathered.ContiguousTo:N0}{(gathered.Full ? ", full" : "")}"
                + (gathered.Covers(end) ? "; used." : "; not the whole search, the drive is read again."));
        // A gathered pool is used only when it covers the whole search without a gap, or is
        // already full; otherwise the drive is read again.
        var pool = gathered is not null && gathered.Covers(end) ? gathered.Build()
            : Pool.Sweep(reader, end, f => progress?.Invoke(f * 0.3), cancellation);
        // Heads are claimed before any following, so no photo's search can pick another photo's
        // first clusters.
        foreach (var job in jobs) job.ClaimHead(pool);

        // Every photo first follows only its own following clusters, so each one claims its plain
        // continuation before any search can hand those clusters to another photo.
        foreach (var job in jobs) { cancellation.ThrowIfCancellationRequested(); job.Follow(reader, pool, search: false, cancellation); }
        for (int i = 0; i < jobs.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Invoke(0.3 + 0.7 * i / jobs.Count);
            var job = jobs[i];
            job.Follow(reader, pool, search: true, cancellation);
            if (job.Build(nextId) is { } result) results.Add((job.Photo, result));
        }

        AuditLog.Info("repair", $"{results.Count:N0} of {jobs.Count:N0} broken photos carried on with their own data from elsewhere on the drive.");
        return results;
    }

    /// <summary>
    /// Whether a cluster looks like JPEG entropy-coded data: no marker other than stuffed bytes or an end
    /// marker, no long run of zeros, and enough distinct byte values before any end marker.
    /// </summary>
    internal static bool IsPictureData(ReadOnlySpan<byte> data)
    {
        Span<bool> seen = stackalloc bool[256];
        int distinct = 0;
        int zeros = 0;
        int end = data.Length;
        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];
            // 0xFF is a marker prefix unless it comes last in the span; a trailing 0xFF is taken
            // as data here.
            if (b == 0xFF && i + 1 < data.Length)
            {
                byte marker = data[i + 1];
                if (marker == 0xD9)
                {
                    end = i;
                    break;
                }
                // Only stuffed FF 00 and the end marker FF D9 are allowed; any other marker means
                // this is not entropy-coded data.
                if (marker != 0) return false;
            }
            if (b == 0)
            {
                // A run of 32 zero bytes rejects the cluster as empty or padded space.
                if (++zeros >= 32) return false;
            }
            else
            {
                zeros = 0;
            }
            if (!seen[b])
            {
                seen[b] = true;
                distinct++;
            }
        }
        // Counted only up to an end marker: at least 64 bytes and 16 distinct values must come
        // before it.
        return end >= 64 && distinct >= 16;
    }

    /// <summary>The length of the picture data at the start of a cluster that ends in a run of zeros, or 0.</summary>
    internal static int PictureDataBeforeZeros(ReadOnlySpan<byte> data)
    {
        int length = data.LastIndexOfAnyExcept((byte)0) + 1;
        // Needs at least 64 bytes of data followed by at least 32 trailing zeros, so a cluster
        // that is only partly padding still counts when it is the end of a photo.
        if (length < 64 || data.Length - length < 32) return 0;
        if (!IsPictureData(data.Slice(0, length))) return 0;
        return length;
    }

    /// <summary>
    /// Gathers the pool while the scan reads the drive, on a worker of its own, so no second sweep is
    /// needed when the scan's reads run from the start without a gap.
    /// </summary>
    public sealed class PoolCollector : IDisposable
    {
        private long _next;
        private long _readTo;
        private bool _broken;
        private BlockingCollection<(long, byte[])>? _queue;
        private Task? _worker;
        private bool _stopped;
        private readonly List<long> _offsets = new();
        private readonly List<byte[]> _heads = new();
        private byte[] _tail = Array.Empty<byte>();

        /// <summary>How far the scan's reads run without a gap from the start.</summary>
        public long ContiguousTo => _readTo;

        public bool Full => _offsets.Count >= MaxPool;

        public int Count => _offsets.Count;

        /// <summary>Hands a window the scan read to the gathering worker.</summary>
        public void Post(long offset, byte[] window)
        {
            // Once the worker stops, because the pool is full or a gap was seen, later windows are
            // dropped here.
            if (Volatile.Read(ref _stopped) || window.Length == 0) return;
            if (_queue is null)
            {
                // A bounded queue of 8, so the scan blocks instead of buffering unread windows
                // without limit.
                _queue = new BlockingCollection<(long, byte[])>(8);
                _worker = Task.Run(() =>
                {
                    foreach (var (at, data) in _queue!.GetConsumingEnumerable())
                    {
                        Feed(at, data);
                        if (Full || _broken) Volatile.Write(ref _stopped, true);
                    }
                });
            }
            try
            {
                // Adding after CompleteAdding throws InvalidOperationException; a late window is
                // then dropped.
                _queue.Add((offset, window));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>Waits for everything posted to be gathered.</summary>
        public void Complete()
        {
            if (_queue is null) return;
            if (!_queue.IsAddingCompleted) _queue.CompleteAdding();
            _worker?.Wait();
        }

        public void Dispose()
        {
            Volatile.Write(ref _stopped, true);
            var queue = _queue;
            if (queue is not null && !queue.IsAddingCompleted) queue.CompleteAdding();
        }

        /// <summary>Takes every picture-data cluster of a window into the pool, joining a cluster split across two windows.</summary>
        public void Feed(long offset, byte[] window)
        {
            if (Full || _broken || window.Length == 0) return;
            // A window starting past what has been read leaves a gap, and a pool with a gap cannot
            // stand for the drive, so gathering stops for good.
            if (offset > _readTo)
            {
                AuditLog.Debug("repair", $"Photo pool: the sweep went from byte {_readTo:N0} to {offset:N0}; gathered no further.");
                _broken = true;
                return;
            }
            long end = offset + window.Length;
            // A window entirely behind _next adds no new clusters, but it still extends the
            // covered range.
            if (end <= _next)
            {
                _readTo = Math.Max(_readTo, end);
                return;
            }
            if (_next < offset)
            {
                int gap = (int)(offset - _next);
                // A cluster split across two windows is joined from the saved tail and the new
                // window. Otherwise it is skipped, and _next is then rounded up to the next
                // cluster boundary past the offset.
                if (gap <= _tail.Length && _next + Cluster <= end)
                {
                    var joined = new byte[Cluster];
                    Buffer.BlockCopy(_tail, 0, joined, 0, gap);
                    Buffer.BlockCopy(window, 0, joined, gap, Cluster - gap);
                    Take(_next, joined);
                }
                _next += Cluster;
                if (_next < offset) _next = (offset + Cluster - 1) / Cluster * Cluster;
            }
            long at = _next;
            for (; at + Cluster <= end && !Full; at += Cluster)
                Take(at, window.AsSpan((int)(at - offset), Cluster));
            _next = at;
            _readTo = Math.Max(_readTo, end);
            long rest = end - _next;
            // The unaligned rest of the window is kept as the tail for a cluster that straddles
            // into the next window.
            _tail = rest > 0 && rest < Cluster && rest <= window.Length ? window[^(int)rest..] : Array.Empty<byte>();
        }

        private void Take(long at, ReadOnlySpan<byte> cluster)
        {
            if (Full || !IsPictureData(cluster)) return;
            _offsets.Add(at);
            _heads.Add(cluster.Slice(0, Probe).ToArray());
        }

        /// <summary>Whether the gathered pool stands for the drive up to <paramref name="end"/>.</summary>
        public bool Covers(long end) => !_broken && (Full || _readTo >= end);

        internal Pool Build()
        {
            var pool = new Pool();
            pool.Offsets.AddRange(_offsets);
            for (int i = 0; i < _offsets.Count; i++) pool.Index[_offsets[i]] = i;
            pool.Heads = new byte[_heads.Count * Probe];
            for (int i = 0; i < _heads.Count; i++) _heads[i].CopyTo(pool.Heads, i * Probe);
            pool.Taken = new bool[pool.Offsets.Count];
            return pool;
        }
    }

    /// <summary>Every cluster on the drive that looks like picture data, with its head and whether a photo has taken it.</summary>
    internal sealed class Pool
    {
        public readonly List<long> Offsets = new();
        public byte[] Heads = Array.Empty<byte>();
        public readonly Dictionary<long, int> Index = new();
        public bool[] Taken = Array.Empty<bool>();

        public bool IsTaken(long device) => Index.TryGetValue(device, out int i) && Taken[i];

        public void Take(long device)
        {
            if (Index.TryGetValue(device, out int i)) Taken[i] = true;
        }

        /// <summary>Reads the drive up to <paramref name="end"/> and keeps every picture-data cluster.</summary>
        public static Pool Sweep(ISectorReader reader, long end, Action<double>? progress, CancellationToken cancellation)
        {
            var pool = new Pool();
            var heads = new List<byte[]>();
            // Stops at MaxPool clusters, so a drive full of picture data gives a pool cut short at
            // whatever offset that happens.
            for (long at = 0; at < end && pool.Offsets.Count < MaxPool; at += SweepChunk)
            {
                cancellation.ThrowIfCancellationRequested();
                byte[] chunk = reader.Read(at, (int)Math.Min(SweepChunk, end - at));
                for (int i = 0; i + Cluster <= chunk.Length && pool.Offsets.Count < MaxPool; i += Cluster)
                {
                    if (IsPictureData(chunk.AsSpan(i, Cluster)))
                    {
                        pool.Index[at + i] = pool.Offsets.Count;
                        pool.Offsets.Add(at + i);
                        heads.Add(chunk.AsSpan(i, Probe).ToArray());
                    }
                }
                // Progress is reported as a fraction of end, which is never zero when divided.
                progress?.Invoke((double)at / Math.Max(1L, end));
            }
            pool.Heads = new byte[heads.Count * Probe];
            for (int i = 0; i < heads.Count; i++) heads[i].CopyTo(pool.Heads, i * Probe);
            pool.Taken = new bool[pool.Offsets.Count];
            return pool;
        }
    }

    private sealed class Job
    {
        /// <summary>Bytes of the stream, from the start: the head and every joined cluster, in order.</summary>
        private byte[] _stream = Array.Empty<byte>();

        /// <summary>Those bytes' own length: the rest of <see cref="_stream"/> is spare room.</summary>
        private int _length;

        /// <summary>The head, in bytes: the photo's own data, read from where it was found up to a cluster boundary.</summary>
        private int _head;

        /// <summary>Where each joined cluster came from on the drive, and whether it was found away from where the photo left off.</summary>
        private readonly List<(long Offset, int Length, bool Fetched)> _pieces = new();

        /// <summary>What the photo has decoded so far: resumable, so every new cluster costs only the bytes it adds.</summary>
        private ScanDecoder _decoder = null!;

        /// <summary>The picture's edges so far, which candidates are scored against.</summary>
        private PhotoEdges _edges = null!;

        /// <summary>The decoder's position in the stream.</summary>
        private ScanState _state;

        private bool _complete;

        private bool _stuck;

        /// <summary>Where the photo's own bytes run to, once the end marker has been found.</summary>
        private int _end;

        /// <summary>The scores of the clusters joined so far.</summary>
        private readonly List<double> _scores = new();

        public required RecoverableFile Photo { get; init; }

        public required JpegFrame Frame { get; init; }

        public static Job? Open(ISectorReader reader, RecoverableFile photo)
        {
            long at = photo.DataOffset;
            byte[] bytes = reader.Read(at, MaxHeader);
            if (JpegFrame.Parse(bytes) is not { } frame) return null;
            // The head runs from the photo's start to the first cluster boundary after the scan
            // starts, clipped to what was read. With a DataOffset of 1000 and a ScanStart of 600,
            // the head is 4096 - 1000 = 3096 bytes.
            int head = (int)Math.Min((at + frame.ScanStart) / Cluster * Cluster + Cluster - at, bytes.Length);
            // A head ending at or before the scan start would give the decoder no picture data to
            // start from.
            if (head <= frame.ScanStart) return null;
            var job = new Job { Photo = photo, Frame = frame, _stream = new byte[Math.Max(head * 2, MaxHeader)] };
            bytes.AsSpan(0, head).CopyTo(job._stream);
            job._length = job._head = head;
            job._decoder = new ScanDecoder(frame);
            job._edges = new PhotoEdges(frame.McusWide, frame.BlocksPerMcu);
            job._state = new ScanState { Pos = frame.ScanStart };
            // Only a photo whose decode ran out of data partway is worth carrying on; one that
            // completes or breaks inside its own head is skipped.
            if (job._decoder.Run(job._stream, job._length, ref job._state, job._edges) != ScanOutcome.NeedMore) return null;
            return job;
        }

        /// <summary>
        /// Where the photo carries on if nothing moved it: the cluster after the last joined one, or the end
        /// of the head before there is one.
        /// </summary>
        private long Next => _pieces.Count > 0 ? _pieces[^1].Offset + Cluster : Photo.DataOffset + _head;

        /// <summary>Say the head is taken: the pool must not hand the photo's own clusters out.</summary>
        public void ClaimHead(Pool pool)
        {
            // Starts at the cluster holding the photo's first byte, which may begin before it.
            for (long at = Photo.DataOffset / Cluster * Cluster; at < Photo.DataOffset + _head; at += Cluster) pool.Take(at);
        }

        /// <summary>
        /// Carry the photo on from the end of it, one cluster at a time: as long as the clusters after it
        /// decode and fit the picture, they are the photo; with <paramref name="search"/> the pool's best
        /// candidate is taken when they do not.
        /// </summary>
        public void Follow(ISectorReader reader, Pool pool, bool search, CancellationToken cancellation)
        {
            var worker = new Worker(this);
            while (!_complete && !_stuck && _length + Cluster <= MaxPhoto)
            {
                cancellation.ThrowIfCancellationRequested();
                long at = Next;

                // The next two clusters as they lie: the first on its own, or both when the first alone
                // does not fit and the second is picture data too.
                byte[] next = pool.IsTaken(at) ? Array.Empty<byte>() : reader.Read(at, Probe * 8);
                if (next.Length >= Cluster)
                {
                    int run = PhotoReassembler.IsPictureData(next.AsSpan(0, Cluster)) ? Cluster : PictureDataBeforeZeros(next.AsSpan(0, Cluster));
                    if (run > 0 && Try(next, run, worker) is { } own)
                    {
                        // When the first cluster alone does not fit, both clusters are decoded
                        // together, but only if the second is free picture data and the read
                        // returned both in full.
                        if (!Fits(own) && run == Cluster && next.Length == Probe * 8 && !pool.IsTaken(at + Cluster)
                            && PhotoReassembler.IsPictureData(next.AsSpan(Cluster)) && Try(next, Probe * 8, worker) is { } both) own = both;
                        // Only run bytes are joined even when the pair was the one that fitted, so
                        // the second cluster is reconsidered on the next turn.
                        if (Fits(own)) { Append(at, next, run, found: false, pool); continue; }
                    }
                }

                if (!search) break;

                var (found, runnerUp) = Search(reader, pool, cancellation);
                if (found is not { } hit || !Plausible(hit.Value, runnerUp, following: hit.Device == at))
                {
                    AuditLog.Debug("repair", $"Photo at byte {Photo.DataOffset:N0}: nothing on the drive carries it on past {_state.Mcu:N0} of {Frame.McuCount:N0} blocks"
                        + (found is { } best ? $" (best {best.Value.Score:0.0}, next best {runnerUp:0.0}, against {Typical():0.0} so far)" : "") + ".");
                    _stuck = true;
                    break;
                }
                byte[] body = reader.Read(hit.Device, Cluster);
                if (body.Length != Cluster) { _stuck = true; break; }
                Append(hit.Device, body, Cluster, hit.Device != at, pool);
            }
        }

        /// <summary>
        /// Decodes the stream's undecoded rest with <paramref name="count"/> bytes appended, on the worker's
        /// own decoder: nothing when they break the stream, else the outcome and the mean mismatch at the
        /// picture's edges.
        /// </summary>
        private Trial? Try(byte[] bytes, int count, Worker worker, int offset = 0)
        {
            // Only the bytes from the decoder's position on are copied, so a trial costs the
            // undecoded tail plus the candidate and never the whole stream.
            int the = _length - _state.Pos;
            if (worker.Buffer.Length < the + count) worker.Buffer = new byte[the + count];
            _stream.AsSpan(_state.Pos, the).CopyTo(worker.Buffer);
            bytes.AsSpan(offset, count).CopyTo(worker.Buffer.AsSpan(the));
            // The state is a copy: the trial decodes on the worker's own decoder and buffer, and
            // the photo's own state stays where it was whatever the candidate turns out to be.
            var state = _state;
            state.Pos = 0;
            worker.Edges.From = _state.Mcu;
            var outcome = worker.Decoder.Run(worker.Buffer, the + count, ref state, worker.Edges);
            if (outcome == ScanOutcome.Broken) return null;
            int edges = worker.Decoder.Edges;
            // A complete decode counts as a perfect match. With no edges measured the score is
            // double.MaxValue, so such a candidate sorts last.
            return new Trial(outcome, outcome == ScanOutcome.Complete ? 0d : edges > 0 ? worker.Decoder.Mismatch / edges : double.MaxValue, edges);
        }

        /// <summary>The median score of the last clusters joined.</summary>
        private double Typical()
        {
            if (_scores.Count == 0) return 0;
            // Median of at most the last 32 scores, so an odd join or a change in the picture far
            // back does not shift the standard.
            var recent = _scores.Skip(Math.Max(0, _scores.Count - 32)).Order().ToList();
            return recent[recent.Count / 2];
        }

        /// <summary>
        /// Whether a cluster right after the photo carries it on: its score must stay within twice the
        /// photo's typical score, or within 4 of it.
        /// </summary>
        private bool Fits(Trial trial)
        {
            if (trial.Outcome == ScanOutcome.Complete) return true;
            // The first cluster, or one measured on fewer than 8 edges, has nothing reliable to be
            // compared against and is taken if it decodes.
            if (_scores.Count == 0 || trial.Edges < 8) return true;
            double typical = Typical();
            // With typical 1.5 the limit is max(3, 5.5) = 5.5, so the additive 4 governs for low
            // typical scores and the factor of two for high ones.
            return trial.Score <= Math.Max(2 * typical, typical + 4);
        }

        /// <summary>
        /// Whether the pool's best candidate continues the photo: clearly better than the runner-up and,
        /// unless it lies right where the photo left off, close to the photo's own scores.
        /// </summary>
        private bool Plausible(Trial best, double runnerUp, bool following)
        {
            if (best.Outcome == ScanOutcome.Complete) return true;
            // The best must beat the runner-up clearly. With a best of 3 and a runner-up of 4 the
            // ratio is 0.75, above 0.6, so the join is refused as ambiguous.
            if (best.Edges < 8 || best.Score > 0.6 * runnerUp) return false;
            double typical = Typical();
            // A candidate lying right where the photo left off skips the closeness test; elsewhere
            // it may be up to four times the typical score, with typical 2 giving a limit of
            // max(8, 6) = 8.
            return following || _scores.Count == 0 || best.Score <= Math.Max(4 * typical, typical + 4);
        }

        /// <returns>
        /// The best continuation in the pool and the runner-up's score, for the caller's own judgement.
        /// </returns>
        private ((long Device, Trial Value)?, double RunnerUp) Search(ISectorReader reader, Pool pool, CancellationToken cancellation)
        {
            int candidates = pool.Offsets.Count;
            if (candidates == 0) return (null, double.MaxValue);
            var scores = new double[candidates];

            // Every free candidate's head is scored on its own, in parallel, each worker with its own decoder.
            Parallel.For(0, candidates, new ParallelOptions { CancellationToken = cancellation },
                () => new Worker(this), (i, _, worker) =>
            {
                scores[i] = double.NaN;
                if (pool.Taken[i]) return worker;
                // The head is scored from its slice of the flat Heads array, so this try decodes
                // only the first Probe bytes of the candidate against the photo's edges.
                if (Try(pool.Heads, Probe, worker, i * Probe) is { } found && (found.Edges > 0 || found.Outcome == ScanOutcome.Complete))
                    scores[i] = found.Score;
                return worker;
            }, _ => { });

            // Second pass: only the few that scored well are decoded in full, with the next cluster too when it is picture data.
            var finalists = Enumerable.Range(0, candidates).Where(i => !double.IsNaN(scores[i])).OrderBy(i => scores[i]).Take(Finalists).ToList();
            var live = new List<(long Device, Trial Value)>();
            var shapeWorker = new Worker(this);
            var unit = new byte[2 * Cluster];
            foreach (int i in finalists)
            {
                cancellation.ThrowIfCancellationRequested();
                long device = pool.Offsets[i];
                byte[] next = reader.Read(device, 2 * Cluster);
                if (next.Length < Cluster) continue;
                int count = next.Length == 2 * Cluster && !pool.IsTaken(device + Cluster) && PhotoReassembler.IsPictureData(next.AsSpan(Cluster)) ? 2 * Cluster : Cluster;
                next.AsSpan(0, count).CopyTo(unit);
                if (Try(unit, count, shapeWorker) is { } trial) live.Add((device, trial));
            }
            if (live.Count == 0) return (null, double.MaxValue);
            var ranked = live.OrderBy(t => t.Value.Score).ToList();
            return (ranked[0], ranked.Count > 1 ? ranked[1].Value.Score : double.MaxValue);
        }

        /// <summary>Joins a cluster to the stream, takes it from the pool and decodes it.</summary>
        private void Append(long device, byte[] data, int count, bool found, Pool pool)
        {
            // Doubling stops at MaxPhoto, and Follow's loop condition keeps _length + Cluster
            // within MaxPhoto, so the copy after it fits.
            if (_length + count > _stream.Length) Array.Resize(ref _stream, Math.Min(MaxPhoto, _stream.Length * 2));
            data.AsSpan(0, count).CopyTo(_stream.AsSpan(_length));
            _length += count;
            _pieces.Add((device, count, found));
            pool.Take(device);
            switch (_decoder.Run(_stream, _length, ref _state, _edges))
            {
                case ScanOutcome.Complete:
                    _complete = true;
                    // The stream keeps its bytes past the end marker, but _end leaves out whatever
                    // follows it.
                    _end = _decoder.EndMarkerAt >= 0 ? _decoder.EndMarkerAt + 2 : _length;
                    break;
                case ScanOutcome.Broken:
                    _stuck = true;
                    break;
            }
            // Only decodes measured on at least 8 edges are scored, so Typical is not swayed by a
            // handful of edges.
            if (_decoder.Edges >= 8) _scores.Add(_decoder.Mismatch / _decoder.Edges);
        }

        /// <summary>
        /// The reassembled file: the photo's head, then every joined cluster, closed with an end marker when
        /// the stream has none of its own.
        /// </summary>
        public RecoverableFile? Build(Func<int> nextId)
        {
            int pieces = _pieces.Count(p => p.Fetched);
            // A photo carried on only by its own following clusters is what the scan already
            // recovered, so it is not reported as reassembled.
            if (pieces == 0) return null;   // nothing fetched from elsewhere is nothing this walk can claim.

            long photoOffset = Photo.DataOffset;
            int usableEnd = _complete ? _end : _length;   // the photo's own bytes, not what follows its end marker
            var extents = new List<DataExtent> { new(photoOffset, _head) };
            int left = usableEnd - _head;
            foreach (var (at, count, _) in _pieces)
            {
                if (left <= 0) break;
                int take = Math.Min(left, count);
                var last = extents[^1];
                // A piece that starts right where the previous extent ends is merged into it, so a
                // run that follows on the drive becomes one extent.
                if (last.Offset + last.Length == at) extents[^1] = last with { Length = last.Length + take };
                else extents.Add(new DataExtent(at, take));
                left -= take;
            }
            var literals = new List<byte[]>();
            // The literal end marker is added when the decode did not complete or found no marker
            // of its own, so the file always ends with FF D9.
            if (!_complete || _decoder.EndMarkerAt < 0)
            {
                byte[] endMarker = { 0xFF, 0xD9 };
                extents.Add(DataExtent.Literal(0, endMarker.Length));
                literals.Add(endMarker);
            }
            double share = (double)_state.Mcu / Frame.McuCount;
            AuditLog.Info("repair", $"Photo at byte {photoOffset:N0}: carried on from {pieces:N0} place(s) elsewhere on the drive — {_pieces.Count:N0} clusters, "
                + (_complete ? "to its end." : $"{share:P0} of its picture."));

            return Photo with
            {
                Id = nextId(),
                SizeInBytes = extents.Sum(e => e.Length),
                Extents = extents,
                Literals = literals,
                IsDamaged = false,
                Confidence = _complete ? RecoveryConfidence.Good : RecoveryConfidence.Partial,
                RepairNote = "Reassembled From Its Pieces",
                ConfidenceReasons =
                [
                    $"Reassembled: this photo's data broke off part-way — what followed it was another file's. Its own continuation was found elsewhere on the drive, joined at {pieces:N0} place{(pieces == 1 ? "" : "s")}: {_pieces.Count:N0} clusters of 4 KB after its first {_head / 1024:N0} KB, each taken because every code in it decodes and its picture meets the rows above it — at a join, far better than any other cluster on the drive does.",
                    _complete ? "Every block of the picture was found, to its end marker." : $"{share:P0} of the picture was found; the rest is not on this drive any more, or could not be told apart from other photos', and shows grey.",
                    "A join is the best match on the drive, not a certainty: look at the photo before relying on it.",
                    $"{Frame.Width:N0} × {Frame.Height:N0} pixels.",
                    $"Found at byte {photoOffset:N0} (0x{photoOffset:X}) of the drive.",
                ],
            };
        }

        /// <summary>One candidate's decode: its outcome, its mean edge mismatch and how many edges it was measured on.</summary>
        internal readonly record struct Trial(ScanOutcome Outcome, double Score, int Edges);

        /// <summary>A decoder, edge view and buffer of its own, for trying candidates without touching the photo's state.</summary>
        internal sealed class Worker
        {
            public readonly ScanDecoder Decoder;
            public readonly TrialEdges Edges;
            public byte[] Buffer;

            public Worker(Job job)
            {
                Decoder = new ScanDecoder(job.Frame);
                Edges = new TrialEdges(job._edges, job.Frame.BlocksPerMcu);
                Buffer = new byte[3 * Cluster];
            }
        }
    }
}
