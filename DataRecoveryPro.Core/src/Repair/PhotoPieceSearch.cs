using System.Diagnostics;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

internal static class PhotoPieceSearch
{
    private const int Sector = 512;
    private const int Step = 4096;
    private const int Quick = 3 * Sector;
    private const int Full = 64 * Sector;
    private const int Mib = 1 << 20;
    private const int MaxPieces = 48;
    private const int MaxPhoto = 64 << 20;

    internal static long Radius = 24L << 20;
    internal static TimeSpan PerPhoto = TimeSpan.FromSeconds(30);

    internal sealed record Result(byte[] Data, List<DataExtent> Extents, int Pieces, double Before, double After, bool Complete);

    /// <summary>
    /// Extends a photograph whose decode breaks off by searching the disk around it for
    /// pieces that continue the picture. Candidate sectors are decoded as image data after
    /// the break, scored against the photograph's own edges and thumbnail, and joined when
    /// they fit.
    /// </summary>
    public static Result? Extend(Area area, RecoverableFile photo, byte[] data, PhotoPicture.Inspection inspection, CancellationToken cancellation)
    {
        // Each early return leaves the photo unchanged: no break to extend, no known data offset,
        // or data that is compressed or resident in its record.
        var cut = inspection.Break;
        if (cut == null || photo.DataOffset < 0 || photo.Compression != null || photo.ResidentData != null)
            return null;
        if (photo.Extents.Any(e => e.IsHole))
            return null;   // copies with holes are left alone

        var job = new Job(area, photo, data, inspection, cut);
        if (!job.Ready)
            return null;
        // The Area is shared between searches and Cover replaces its buffer and candidate list.
        // Run also reads spans straight out of that buffer, so both stay under the same lock.
        lock (area.Gate)
        {
            // Example: a photo at byte 100 MiB with the 24 MiB radius covers 76 MiB to 124 MiB.
            // Cover then reads on to 148 MiB.
            area.Cover(photo.DataOffset - Radius, photo.DataOffset + Radius);
            return job.Run(cancellation);
        }
    }

    /// <summary>
    /// A cached read of the disk around the photographs being searched, shared between
    /// searches, with the sectors that look like compressed picture data marked as candidates.
    /// </summary>
    internal sealed class Area(ISectorReader reader)
    {
        public readonly object Gate = new();

        private long _start = -1;
        private byte[] _bytes = [];
        private int _length;
        private long[] _candidates = [];

        public ISectorReader Reader { get; } = reader;
        public long Start => _start;
        public int Length => _length;
        /// <summary>Everything read so far, beginning at <see cref="Start"/>.</summary>
        public ReadOnlySpan<byte> Bytes => _bytes.AsSpan(0, _length);
        public long[] Candidates => _candidates;

        public void Cover(long from, long to)
        {
            // A reader that reports no length is treated as unbounded, so only the zero floor
            // limits the range.
            var limit = Reader.Length > 0 ? Reader.Length : long.MaxValue;
            // Example: from = 1000 rounds down to 512 and to = 1000 rounds up to 1024. Reads
            // always start and end on sector boundaries.
            from = Math.Max(0, from / Sector * Sector);
            to = Math.Min(limit, (to + Sector - 1) / Sector * Sector);
            if (to <= from)
                return;

            // A range already inside the cache costs nothing and keeps the current candidate list.
            if (_start >= 0 && from >= _start && to <= _start + _length)
                return;  // already there

            // Read half as much again past the far end: candidates are only sought after
            // a break, and that is the direction the next pieces lie in.
            var start = from;
            var end = Math.Min(limit, to + (to - from) / 2);
            var next = new byte[end - start];
            // Bytes already cached are copied rather than read again. Only the parts before and
            // after the overlap go to the reader.
            var overlapFrom = Math.Max(start, _start);
            var overlapTo = Math.Min(end, _start + _length);
            if (_start >= 0 && overlapTo > overlapFrom)
                Buffer.BlockCopy(_bytes, (int)(overlapFrom - _start), next, (int)(overlapFrom - start), (int)(overlapTo - overlapFrom));
            else
                overlapFrom = overlapTo = start;   // contiguous fill when nothing overlapped

            // With no overlap both bounds equal start. This first read is then empty and the
            // second fills the whole buffer.
            ReadInto(next, start, start, overlapFrom);
            ReadInto(next, start, overlapTo, end);

            _bytes = next;
            _start = start;
            _length = next.Length;
            // Candidates are marked again over the whole new buffer, so they always match the
            // bytes now cached.
            _candidates = Mark(next, start);
        }

        private void ReadInto(byte[] into, long baseOffset, long from, long to)
        {
            const int chunk = 4 << 20;
            for (long at = from; at < to; at += chunk)
            {
                // Reads go in 4 MiB pieces so no single request is larger than that.
                var count = (int)Math.Min(chunk, to - at);
                var part = Reader.Read(at, count);
                // A short read copies only what came back. The rest of that chunk stays zero.
                Buffer.BlockCopy(part, 0, into, (int)(at - baseOffset), Math.Min(part.Length, count));
            }
        }

        /// <summary>
        /// Every start of eight sectors in a row that look like compressed picture data: no
        /// 0xFF other than a stuffed zero or a restart marker, at least two 0xFF in all, and
        /// more than a quarter of the bytes nonzero.
        /// </summary>
        private static long[] Mark(byte[] b, long baseOffset)
        {
            var sectors = b.Length / Sector;
            var good = new bool[sectors];
            var ff = new int[sectors];
            var nonZero = new int[sectors];
            // Each sector writes only its own slot in the three arrays, so the parallel loop needs
            // no locking.
            Parallel.For(0, sectors, s =>
            {
                var start = s * Sector;
                var marks = 0;
                var bits = 0;
                var clean = true;
                for (var i = start; i < start + Sector; i++)
                {
                    var x = b[i];
                    if (x != 0)
                        bits++;
                    if (x == 0xFF)
                    {
                        marks++;
                        // The byte after an 0xFF may sit in the next sector. An 0xFF at the very
                        // end of the buffer is not checked.
                        if (i + 1 < b.Length)
                        {
                            var next = b[i + 1];
                            // After 0xFF, only 0x00 (stuffing) or 0xD0 to 0xD7 (restart) are
                            // allowed. Any other byte is a marker, and the sector is not picture
                            // data.
                            if (next != 0 && (next < 0xD0 || next > 0xD7))
                            {
                                clean = false;
                                break;
                            }
                        }
                    }
                }
                good[s] = clean;
                ff[s] = marks;
                nonZero[s] = bits;
            });

            var found = new List<long>();
            for (var s = 0; s + 8 <= sectors; s++)
            {
                var marks = 0;
                var bits = 0;
                var ok = true;
                for (var k = s; k < s + 8; k++)
                {
                    if (!good[k])
                    {
                        ok = false;
                        break;
                    }
                    marks += ff[k];
                    bits += nonZero[k];
                }
                // Eight sectors are 4096 bytes, so more than 1024 of them must be nonzero.
                if (ok && marks >= 2 && bits > 8 * Sector / 4)
                    found.Add(baseOffset + s * (long)Sector);
            }
            return [.. found];
        }

        /// <summary>
        /// Get always returns a separate array, so the caller may keep it after the cache changes.
        /// </summary>
        public byte[] Get(long offset, int count)
        {
            if (offset >= _start && offset + count <= _start + _length)
                return _bytes.AsSpan((int)(offset - _start), count).ToArray();
            return Reader.Read(offset, count);
        }

        /// <summary>
        /// A cached read is returned as a view of the cache without copying.
        /// </summary>
        public ReadOnlySpan<byte> Peek(long offset, int count) =>
            offset >= _start && offset + count <= _start + _length
                ? _bytes.AsSpan((int)(offset - _start), count)
                : Reader.Read(offset, count);
    }

    /// <summary>
    /// One thread's decoder and levels, plus its own copies of the per-base edges it
    /// mutates. Everything shared is read-only for the duration.
    /// </summary>
    private sealed class Worker
    {
        public readonly ScanDecoder Decoder;
        public readonly TrialEdges[] Edges;
        public readonly float[][] Levels;
        /// <summary>
        /// Scratch holds a base's tail plus a piece. It starts at 96 KiB and Trial grows it when
        /// more is needed.
        /// </summary>
        public byte[] Scratch = new byte[3 * Full];

        public Worker(JpegFrame frame, IReadOnlyList<Base> bases)
        {
            Levels = new float[frame.Components.Length][];
            for (var i = 0; i < Levels.Length; i++)
                Levels[i] = new float[frame.McuCount];
            Decoder = new ScanDecoder(frame) { Levels = Levels };
            // Each worker gets its own TrialEdges for every base, because a trial changes them.
            Edges = [.. bases.Select(b => new TrialEdges(b.Edges, frame.BlocksPerMcu))];
        }
    }

    private sealed record Base(int Len, ScanState State, PhotoEdges Edges);

    /// <summary>
    /// The search for one photograph: the bases it may be continued from, and the rounds
    /// that find, score and join the pieces.
    /// </summary>
    private sealed class Job
    {
        /// <summary>
        /// After 16 one-sector chunks have joined, the join goes back to full 4096-byte steps.
        /// </summary>
        private const int Lag = 16;

        private readonly Area _area;
        private readonly RecoverableFile _photo;
        private readonly JpegFrame _f;
        private readonly float[]? _expect;

        private readonly float[][] _levels;
        private readonly ScanDecoder _decoder;

        private byte[] _buf = [];
        private List<Base> _bases = [];
        private readonly List<DataExtent> _extents = [];
        private readonly HashSet<long> _used = [];
        private PhotoEdges _edges;
        private int _len;
        private ScanState _st;

        private double _typical;
        private double _own;

        public bool Ready { get; }

        public Job(Area area, RecoverableFile photo, byte[] data, PhotoPicture.Inspection ins, PhotoPicture.Break cut)
        {
            _area = area;
            _photo = photo;
            _f = ins.Frame;
            _levels = new float[_f.Components.Length][];
            for (var i = 0; i < _levels.Length; i++)
                _levels[i] = new float[_f.McuCount];
            _decoder = new ScanDecoder(_f) { Levels = _levels };

            // The luma each MCU is expected to have, sampled from the embedded thumbnail.
            var cal = ins.Calibration;
            // Without calibration or a thumbnail, _expect stays null. Scoring then falls back to
            // edge mismatch alone.
            if (cal != null && ins.Thumbnail is (var thumbFrom, var thumbLength))
            {
                YccPicture? thumb = null;
                try
                {
                    thumb = YccPicture.Decode(data.AsSpan(thumbFrom, thumbLength).ToArray());
                }
                catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException) { }

                if (thumb != null)
                {
                    // One MCU covers the largest sampling factor times 8 pixels. Each expectation
                    // is sampled at the MCU's centre in thumbnail coordinates.
                    var blockW = _f.Components.Max(k => k.H) * 8;
                    var blockH = _f.Components.Max(k => k.V) * 8;
                    _expect = new float[_f.McuCount];
                    for (var j = 0; j < _f.McuCount; j++)
                    {
                        var px = (j % _f.McusWide + 0.5) * blockW;
                        var py = (j / _f.McusWide + 0.5) * blockH;
                        _expect[j] = cal.Gain[0] * thumb.Sample(0, cal.X + px * cal.W / _f.Width - 0.5, cal.Y + py * cal.H / _f.Height - 0.5) + cal.Offset[0];
                    }
                }
            }

            // A break that lies before the scan data leaves nothing to extend.
            var keep = Math.Min(data.Length, (cut.KeepBytes + Sector - 1) / Sector * Sector);
            var nearEof = false;
            // A cut that falls within 12 KiB below a MiB boundary is moved up to that boundary
            // when the data reaches it. Example: a keep of 1,040,384 (8 KiB short) becomes
            // 1,048,576.
            if (keep % Mib != 0 && Mib - keep % Mib <= 12 * 1024 && (keep / Mib + 1) * (long)Mib <= data.Length)
            {
                keep = (keep / Mib + 1) * Mib;
                nearEof = true;
            }
            if (keep <= _f.ScanStart)
                return;

            // Only copies whose extents cover all of the data are extended.
            if (SliceOf(photo, data.Length).Sum(e => e.Length) < data.Length)
                return;

            // Bases are tried at every sector from keep up to 8 KiB past it. A near-boundary cut
            // uses only the boundary itself.
            var length = nearEof ? keep : Math.Min(data.Length, keep + 2 * Step);
            // The buffer starts at four times the kept data, and at least 8 MiB, so joined pieces
            // seldom force a resize.
            _buf = new byte[Math.Max(length * 4, 8 * Mib)];
            data.AsSpan(0, length).CopyTo(_buf);
            foreach (var e in SliceOf(photo, keep))
                for (var s = e.Offset / Sector * Sector; s < e.Offset + e.Length; s += Sector)
                    _used.Add(s);

            var typical = new List<double>();
            // Each base is decoded from the scan start in 4096-byte steps. Only the first base
            // contributes typical mismatch samples, taken from data before the break.
            for (var p = keep; p <= length; p += Sector)
            {
                var edges = new PhotoEdges(_f.McusWide, _f.BlocksPerMcu);
                var st = new ScanState { Pos = _f.ScanStart };
                var first = p == keep;
                var dead = false;
                for (var start = (_f.ScanStart / Step + 1) * Step; start < p; start += Step)
                {
                    if (_decoder.Run(_buf, start, ref st, edges) == ScanOutcome.Broken)
                    {
                        dead = true;
                        break;
                    }
                    if (first && _decoder.Edges >= 8)
                        typical.Add(_decoder.Mismatch / _decoder.Edges);
                }

                // The first base that fails to decode ends the list, so bases are always
                // contiguous from keep.
                if (dead || _decoder.Run(_buf, p, ref st, edges) != ScanOutcome.NeedMore)
                    break;
                _bases.Add(new Base(p, st, edges));
            }

            if (_bases.Count == 0)
                return;

            // The first base fills the levels and is taken until a piece chooses another.
            var first0 = _bases[0];
            var probe = new ScanState { Pos = _f.ScanStart };
            // This run only fills _levels up to the first base. _own below is measured from those
            // levels.
            _decoder.Run(_buf, first0.Len, ref probe, new PhotoEdges(_f.McusWide, _f.BlocksPerMcu));
            Use(first0, photo);

            // The median step mismatch is used. It falls back to 3 when no step had at least 8
            // edges.
            _typical = typical.Count > 0 ? typical.Order().ElementAt(typical.Count / 2) : 3;
            // _own is the thumbnail residual over the last two MCU rows before the break. It is
            // NaN without a thumbnail or with fewer than 20 MCUs.
            _own = _expect == null ? double.NaN : Resid(_levels, Math.Max(0, _st.Mcu - 2 * _f.McusWide), _st.Mcu);

            Ready = true;
        }

        private void Use(Base b, RecoverableFile photo)
        {
            _len = b.Len;
            _st = b.State;
            _edges = b.Edges;
            _extents.Clear();
            _extents.AddRange(SliceOf(photo, b.Len));
        }

        /// <summary>Mean absolute luma distance from the thumbnail's expectation over MCUs [from, to).</summary>
        private double Resid(float[][] levels, int from, int to)
        {
            // Fewer than 20 MCUs gives NaN, which callers treat as no thumbnail evidence.
            if (_expect == null || to - from < 20)
                return double.NaN;
            double sum = 0;
            for (var j = from; j < to; j++)
                sum += Math.Abs(levels[0][j] - _expect[j]);
            return sum / (to - from);
        }

        /// <summary>
        /// The edge mismatch a joined piece must stay under: three times the typical, or
        /// ten above it, whichever is larger.
        /// </summary>
        private double EdgeLimit => Math.Max(3 * _typical, _typical + 10);

        /// <summary>
        /// Example: an _own of 10 gives max(18, 16) = 18.
        /// </summary>
        private double ThumbLimit => Math.Max(1.8 * _own, _own + 6);

        private bool HasThumb => _expect != null && !double.IsNaN(_own);

        /// <summary>
        /// One candidate run on one base: the base's tail followed by [piece], decoded for
        /// [mcus] MCUs. [mcus] of 0 runs to the end.
        /// </summary>
        private (double Fit, double Resid, int Mcus, ScanOutcome End) Trial(Worker w, int bi, ReadOnlySpan<byte> piece, int mcus)
        {
            var b = _bases[bi];
            // The decoder resumes at State.Pos. The bytes from there to the base's end are copied
            // first so the piece follows them directly.
            var head = b.Len - b.State.Pos;
            if (w.Scratch.Length < head + piece.Length)
                w.Scratch = new byte[head + piece.Length];
            _buf.AsSpan(b.State.Pos, head).CopyTo(w.Scratch);
            piece.CopyTo(w.Scratch.AsSpan(head));

            w.Decoder.McuLimit = mcus > 0 ? b.State.Mcu + mcus : int.MaxValue;
            w.Edges[bi].From = b.State.Mcu;

            var st = b.State;
            // Scratch begins at the old Pos, so the resumed state reads from offset 0.
            st.Pos = 0;
            var outcome = w.Decoder.Run(w.Scratch, head + piece.Length, ref st, w.Edges[bi]);
            // Fewer than 8 edges gives NaN and is not used as evidence.
            var fit = w.Decoder.Edges >= 8 ? w.Decoder.Mismatch / w.Decoder.Edges : double.NaN;
            return (fit, Resid(w.Levels, b.State.Mcu, st.Mcu), st.Mcu - b.State.Mcu, outcome);
        }

        public Result? Run(CancellationToken cancellation)
        {
            var timer = Stopwatch.StartNew();
            var before = (double)_st.Mcu / _f.McuCount;
            var pieces = 0;
            var finished = false;

            // Candidates are taken once for all rounds.
            var cands = _area.Candidates;

            while (_st.Mcu < _f.McuCount && pieces < MaxPieces && timer.Elapsed < PerPhoto)
            {
                cancellation.ThrowIfCancellationRequested();

                // Each candidate passes through three stages of growing cost: 2 sectors for 12
                // MCUs, 3 sectors for 40 MCUs, then 64 sectors to the end. Cheap rejections spare
                // the full decode.
                var quickLimit = Math.Max(2.5 * _typical, _typical + 5);
                var residLimit = 1.4 * ThumbLimit;

                // One scan over every candidate. Each worker keeps its best and second-best
                // score; every worker's pair then meets here.
                var finals = new List<(long At, int Base, double Score)>();
                var baseCount = _bases.Count;
                Parallel.For(0, cands.Length, new ParallelOptions { CancellationToken = cancellation },
                    () => (new Worker(_f, _bases), (At: -1L, Base: 0, Score: double.MaxValue), (At: -1L, Base: 0, Score: double.MaxValue)),
                    (ci, _, local) =>
                    {
                        var cf = cands[ci];
                        // Sectors already joined to this photo are never offered again.
                        if (_used.Contains(cf))
                            return local;
                        var w = local.Item1;

                        var peeked = _area.Peek(cf, 2 * Sector);
                        for (var bi = 0; bi < baseCount; bi++)
                        {
                            var t1 = Trial(w, bi, peeked, 12);
                            if (t1.Mcus < 8 || double.IsNaN(t1.Fit) || t1.Fit > quickLimit)
                                continue;

                            var t2 = Trial(w, bi, _area.Peek(cf, Quick), 40);
                            if (t2.Mcus < 30 || double.IsNaN(t2.Fit) || t2.Fit > quickLimit)
                                continue;
                            if (!double.IsNaN(t2.Resid) && t2.Resid > residLimit)
                                continue;

                            var peek = _area.Peek(cf, Full);
                            var trial = Trial(w, bi, peek, 0);
                            // A piece that breaks before 200 MCUs is rejected, while one that
                            // stays usable is kept at any length.
                            if (trial.End == ScanOutcome.Broken && trial.Mcus < 200)
                                continue;

                            var score = HasThumb && !double.IsNaN(trial.Resid) ? trial.Resid : trial.Fit;
                            if (double.IsNaN(score))
                                continue;
                            // Keeping the second best as well means a worker's runner-up can still
                            // count as the rival elsewhere.
                            if (score < local.Item2.Score)
                            {
                                local.Item3 = local.Item2;
                                local.Item2 = (cf, bi, score);
                            }
                            else if (score < local.Item3.Score)
                                local.Item3 = (cf, bi, score);
                        }
                        return local;
                    },
                    local =>
                    {
                        lock (finals)
                        {
                            if (local.Item2.At >= 0)
                                finals.Add(local.Item2);
                            if (local.Item3.At >= 0)
                                finals.Add(local.Item3);
                        }
                    });

                var order = finals.OrderBy(c => c.Score).ToList();
                if (order.Count == 0)
                    break;

                var top = order[0];
                // Rivals within 4096 bytes of the best are skipped, since they are likely the same
                // piece at a shifted start. With no rival, next is MaxValue.
                var next = order.Skip(1).Where(c => Math.Abs(c.At - top.At) >= Step).Select(c => c.Score).DefaultIfEmpty(double.MaxValue).First();

                // Without a thumbnail the best piece must fit close to the typical mismatch
                // and clearly better than the best piece elsewhere.
                var noThumb = top.Score <= 1.5 * _typical + 1 && next >= 2 * top.Score;

                if (HasThumb ? top.Score > ThumbLimit : !noThumb)
                {
                    AuditLog.Debug("repair", $"Photo at byte {_photo.DataOffset:N0}: best next piece at byte {top.At:N0} fits by {top.Score:0.0} (needs {(HasThumb ? ThumbLimit : 1.5 * _typical + 1):0.0}); stopped at {(double)_st.Mcu / _f.McuCount:P0}.");
                    break;
                }

                // Only the first piece may switch to another base. After that, the current end is
                // the single base.
                if (pieces == 0)
                    Use(_bases[top.Base], _photo);

                _bases = [new Base(_len, _st, _edges)];
                var merge = new Worker(_f, _bases);
                var beforeMcu = _st.Mcu;
                var beforeLen = _len;
                var beforeExtents = _extents.Count;
                var beforeState = _st;
                // The length, state and extents are saved so a piece that carries the picture on
                // too little can be undone.
                var beforeLast = _extents[^1].Length;
                var from = top.At;
                var step = Step;
                var tries = 0;

                while (_len < MaxPhoto)
                {
                    var chunk = _area.Get(from, step);
                    if (chunk.Length == 0)
                        break;

                    _bases[0] = new Base(_len, _st, _edges);
                    var trial = Trial(merge, 0, chunk, 0);

                    // A chunk that does not fit drops the step to a single sector before
                    // the joining stops.
                    if ((trial.End == ScanOutcome.Broken || (trial.Mcus >= 8 && !double.IsNaN(trial.Fit) && trial.Fit > EdgeLimit) || (!double.IsNaN(trial.Resid) && trial.Resid > Math.Max(2.5 * _own, _own + 12))) && step > Sector)
                    {
                        step = Sector;
                        continue;
                    }

                    if (trial.End == ScanOutcome.Broken || (trial.Mcus >= 8 && !double.IsNaN(trial.Fit) && trial.Fit > EdgeLimit) || (!double.IsNaN(trial.Resid) && trial.Resid > Math.Max(2.5 * _own, _own + 12)))
                        break;

                    // The buffer doubles but never grows past 64 MiB. A chunk that still does not
                    // fit ends the join.
                    if (_len + chunk.Length > _buf.Length)
                        Array.Resize(ref _buf, Math.Min(MaxPhoto, Math.Max(_buf.Length * 2, _len + chunk.Length)));
                    if (_len + chunk.Length > _buf.Length)
                        break;

                    chunk.CopyTo(_buf, _len);
                    _len += chunk.Length;
                    for (var s = from; s < from + chunk.Length; s += Sector)
                        _used.Add(s);

                    var last = _extents[^1];
                    // A chunk that follows the last extent on disk lengthens it instead of adding
                    // a new extent.
                    if (last.Offset + last.Length == from)
                        _extents[^1] = last with { Length = last.Length + chunk.Length };
                    else
                        _extents.Add(new DataExtent(from, chunk.Length));

                    // The state moves forward over the real buffer, so the next trial starts from
                    // the new end.
                    var outcome = _decoder.Run(_buf, _len, ref _st, _edges);
                    from += chunk.Length;

                    if (outcome == ScanOutcome.Complete)
                    {
                        finished = true;
                        break;
                    }
                    if (outcome == ScanOutcome.Broken)
                        break;

                    if (step == Sector && ++tries >= Lag)
                    {
                        step = Step;
                        tries = 0;
                    }
                }

                // A piece that carries the picture on by fewer than 64 blocks, or less than
                // half an MCU row, is not taken.
                var beyondBase = _st.Mcu - beforeMcu;
                // Example: a photo 1000 MCUs wide needs max(64, 500) = 500 new MCUs.
                if (!finished && beyondBase < Math.Max(64, _f.McusWide / 2))
                {
                    // The rejected piece's length, state and extents are undone.
                    _len = beforeLen;
                    _st = beforeState;
                    _extents.RemoveRange(beforeExtents, _extents.Count - beforeExtents);
                    // Chunks may have lengthened the last extent in place, so its earlier length
                    // is put back as well.
                    _extents[^1] = _extents[^1] with { Length = beforeLast };

                    AuditLog.Debug("repair", $"Photo at byte {_photo.DataOffset:N0}: piece at byte {top.At:N0} carried it on only {beyondBase:N0} blocks; not taken.");
                    break;
                }

                _bases[0] = new Base(_len, _st, _edges);
                pieces++;

                AuditLog.Debug("repair", $"Photo at byte {_photo.DataOffset:N0}: piece at byte {top.At:N0} to {from:N0} joined (fit {top.Score:0.0}); now {(double)_st.Mcu / _f.McuCount:P0}.");

                // A round that adds no MCUs stops the search, so the loop cannot repeat on one
                // piece.
                if (finished || _st.Mcu == beforeMcu)
                    break;
            }

            if (pieces == 0)
                return null;

            var after = finished ? 1.0 : (double)_st.Mcu / _f.McuCount;

            // Bytes past the end marker belong to whatever follows the picture — cut there.
            var length = finished && _decoder.EndMarkerAt >= 0 ? _decoder.EndMarkerAt + 2 : _len;
            var extents = new List<DataExtent>();
            var left = (long)length;
            // The extents are trimmed to the same length as the returned data.
            foreach (var e in _extents)
            {
                if (left <= 0)
                    break;
                var take = Math.Min(left, e.Length);
                extents.Add(e with { Length = take });
                left -= take;
            }

            AuditLog.Info("repair", $"Photo at byte {_photo.DataOffset:N0}: {pieces:N0} piece(s) of its own picture found near it and joined — {before:P0} → {after:P0} real.");
            return new Result(_buf.AsSpan(0, length).ToArray(), extents, pieces, before, after, finished);
        }

        /// <summary>
        /// The slice of a copy's own extents that covers [length] bytes from its start.
        /// A copy without extents is taken as one extent at its data offset.
        /// </summary>
        private static List<DataExtent> SliceOf(RecoverableFile file, long length)
        {
            // Extents are taken in order until the length runs out. A length past their total
            // gives all of them.
            IReadOnlyList<DataExtent> source = file.Extents.Count > 0
                ? file.Extents
                : [new DataExtent(file.DataOffset, file.SizeInBytes)];
            var slice = new List<DataExtent>();
            foreach (var e in source)
            {
                if (length <= 0)
                    break;
                var take = Math.Min(e.Length, length);
                slice.Add(e with { Length = take });
                length -= take;
            }
            return slice;
        }
    }
}
