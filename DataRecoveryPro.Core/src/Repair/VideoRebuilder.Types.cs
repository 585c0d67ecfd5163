using System.Buffers.Binary;
using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Repair;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Rebuilds video files whose directory entry is gone — deleted,
/// reformatted away, lost with a torn-down disk. There is no in-place
/// repair here: the job is to give back a file other software will open.
/// </summary>
public static partial class VideoRebuilder
{
    /// <summary>How many of the listed frames came back intact, where the
    /// first broken one lies, and how many seconds play before it.</summary>
    internal sealed record FrameCheck(int Listed, int Intact, long BrokenAt, double IntactSeconds)
    {
        /// <summary>Every frame the muxer listed reproduced exactly.</summary>
        public bool Whole => Intact == Listed;
    }

    /// <summary>One run of sectors in the kept part of a recovered file, in
    /// playback order: bytes taken back from the disk, or a hole zeroed in place
    /// to keep the timings.</summary>
    internal readonly record struct Piece(long Start, long Length, byte[]? Bytes = null, bool Hole = false);

    /// <summary>The file cut down to its own beginning: the pieces to write, in
    /// order, that make <see cref="Kept"/> of <see cref="Total"/> frames and
    /// their audio.</summary>
    internal sealed record TrimPlan(IReadOnlyList<Piece> Pieces, int Kept, int Total,
        bool Cut, long MoovStart, double Seconds);

    /// <summary>A run of frames with their POCs, and the gap that follows it.</summary>
    private sealed record Group(List<Frame> Frames, long[] Poc, long GapOffset, long GapLength,
        bool AfterWholeGroup);

    /// <summary>Raw audio samples: rate, channel count and byte order.</summary>
    private sealed partial record Pcm(int Rate, int Channels, bool LittleEndian);

    /// <summary>What is known about the stream a file has already played
    /// through, for checking that the next burst of sectors found is the
    /// right one: the decoder state restored is the last keyframe's parameter
    /// sets, so if the candidate is something else it is undecodable.</summary>
    private sealed class Continuity
    {
        private H26xStream.SpsInfo? _sps;
        private const int EstablishSlices = 4;
        private const int EstablishSteps = 6;

        private readonly uint _maxFrameNum;
        private readonly long _maxPoc;
        private readonly int[] _firstSlices;
        private readonly List<long> _steps;

        /// <summary>The frame before the one being tested.</summary>
        private Frame? _previous;

        /// <summary>Every frame tested, interrupted or not.</summary>
        private int _all = -1;

        /// <summary><see cref="_all"/> when the first frame looked like a frame.</summary>
        private int _origin = -1;

        private readonly List<int> _keyframes;
        private int _index = -1;
        private int _slices;
        private int _gop;
        private long _lastReference = -1;
        private long _lastIdr = -1;
        private long _lastPoc = -1;
        private bool _lastWasIdr;

        /// <summary>From the sequence parameter set, which fixes the ranges of
        /// frame_num and POC; <see cref="Add"/> then checks each field against
        /// its value in the last frame.</summary>
        public Continuity(H26xStream.SpsInfo? sps)
        {
            _sps = sps;
            // With no SPS the width falls back to 4 bits, so frame_num wraps at 16.
            _maxFrameNum = (uint)(1 << Math.Clamp(_sps?.Log2MaxFrameNum ?? 4, 4, 16));
            // Zero turns the POC step checks off when there is no SPS or its POC width lies
            // outside 4..16.
            _maxPoc = _sps is { Log2MaxPocLsb: >= 4 and <= 16 } ? 1L << _sps.Log2MaxPocLsb : 0;
            _firstSlices = new int[EstablishSlices];
            _steps = [];
            _keyframes = [];
        }

        /// <summary>Whether the candidate is the frame an uninterrupted file
        /// would have next — <c>null</c> when it is, or when the continuity is
        /// so slight nothing can be said at all, else the first frame that
        /// isn't. Every field where a frame is necessarily the next one is
        /// checked — frame and IDR numbers, POC, reference status, slice layout.</summary>
        public int? Add(Frame frame)
        {
            // The frame is counted and remembered as the previous one before any verdict, so even
            // rejected or skipped frames advance the numbering.
            int number = ++_all;
            var ahead = _previous;
            _previous = frame;
            bool checkable = _sps?.Pps is not null;

            if (_origin < 0)
            {
                // Until a valid keyframe turns up, frames are passed over without a verdict and
                // the checks do not start.
                if (checkable && !(frame is { Key: true, First: { Valid: true } }))
                    return null;
                _origin = number;
            }

            int index = ++_index;

            // The first frames fix the slice count, if they all agree on one;
            // a frame with a different count breaks the run.
            if (index < EstablishSlices)
            {
                _firstSlices[index] = frame.Slices;
            }
            else
            {
                // The slice count is fixed once, at the fifth frame. It is used only if the first
                // four agree on two or more slices; otherwise 0 leaves the slice check off.
                if (index == EstablishSlices)
                    _slices = _firstSlices[0] >= 2 && _firstSlices.All(s => s == _firstSlices[0])
                        ? _firstSlices[0]
                        : 0;
                if (_slices > 0 && frame.Slices != _slices)
                    return number;
            }

            // A frame without a valid first slice cannot follow, past the very first.
            if (checkable && frame.First is not { Valid: true } && index > 0)
                return ahead is { Interrupted: true } ? number - 1 : number;

            // Without an SPS or a parsed first slice, only the slice-count check above applies.
            if (_sps is null || frame.First is not { } first)
                return null;

            // A negative IdrPicId marks a non-IDR slice.
            bool idr = first.IdrPicId >= 0;
            bool ok = true;

            // Unless the stream allows gaps, frame_num is 0 on an IDR and
            // otherwise repeats or follows the last reference frame's.
            if (!_sps.FrameNumGapsAllowed)
                ok &= idr ? first.FrameNum == 0
                    : _lastReference < 0 || first.FrameNum == _lastReference
                                         || first.FrameNum == (_lastReference + 1) % _maxFrameNum;

            // Two IDRs in a row have to carry different IDR_pic_id values.
            if (idr)
                ok &= !_lastWasIdr || first.IdrPicId != _lastIdr;

            if (_maxPoc > 0 && first.PocLsb >= 0 && !idr && _lastPoc >= 0)
            {
                // Wraps the POC difference into [-max/2, max/2) so a counter rollover reads as a
                // small step. With max 256, last 250 and current 4: (4-250)%256 = -246, +256+128 =
                // 138, %256 = 138, -128 = 10.
                long step = ((first.PocLsb - _lastPoc) % _maxPoc + _maxPoc + _maxPoc / 2) % _maxPoc - _maxPoc / 2;
                // In a progressive stream consecutive frames never share a POC.
                if (_sps.FrameMbsOnly)
                    ok &= step != 0;
                // Once the first steps are known, a step may be at most twice
                // the largest of them, or 8.
                if (_steps.Count < EstablishSteps)
                    _steps.Add(step);
                else
                    ok &= Math.Abs(step) <= Math.Max(8, 2 * _steps.Max(Math.Abs));
            }

            // Once the keyframe spacing is known, IDRs come exactly on it and
            // nowhere else; before that, an IDR after an interrupted frame has
            // to keep the spacing of the first two keyframes.
            if (_gop > 0)
            {
                int expect = _keyframes[^1] + _gop;
                // The frame at the expected keyframe index must be an IDR, and an IDR anywhere
                // else fails.
                ok &= idr ? index == expect : index != expect;
            }
            else if (idr && index > 0 && ahead is { Interrupted: true } && _keyframes.Count >= 2)
            {
                ok &= index - _keyframes[^1] == _keyframes[1] - _keyframes[0];
            }

            // The first frame is never rejected; it only seeds the state below.
            if (!ok && index > 0)
                return ahead is { Interrupted: true } ? number - 1 : number;

            // State is updated only for frames that passed, so a rejected frame does not shift the
            // expected values.
            if (first.Reference)
                _lastReference = first.FrameNum;
            if (idr)
            {
                _lastIdr = first.IdrPicId;
                _keyframes.Add(index);
                // Three evenly spaced keyframes fix the spacing.
                if (_gop == 0 && _keyframes.Count == 3
                    && _keyframes[1] - _keyframes[0] == _keyframes[2] - _keyframes[1]
                    && _keyframes[1] - _keyframes[0] >= 2)
                    _gop = _keyframes[1] - _keyframes[0];
            }
            _lastWasIdr = idr;
            // A negative POC means none was read, and the last known one is kept.
            if (first.PocLsb >= 0)
                _lastPoc = first.PocLsb;
            return null;
        }
    }

    /// <summary>A recovery reads a device a few bytes at a time, and the same
    /// again. Recently read blocks stay held; what is missing is read in aligned
    /// blocks the reader can do as one, so most requests to <see cref="Span"/>
    /// are answered without touching the device.</summary>
    private sealed class Window
    {
        private ISectorReader _reader;
        private CancellationToken _cancellation;
        private const int Size = 4 * 1024 * 1024;
        private const int Align = 1024 * 1024;
        private const int Kept = 12;
        private readonly List<(long Start, byte[] Bytes)> _blocks;
        private long _unreadableFrom = -1, _unreadableTo = -1;

        public Window(ISectorReader reader, CancellationToken cancellation = default)
        {
            _reader = reader;
            _cancellation = cancellation;
            _blocks = new List<(long, byte[])>(Kept + 1);
        }

        /// <summary>At least <paramref name="need"/> bytes at
        /// <paramref name="pos"/> — held if a block covers them, from the device
        /// otherwise; empty past the end, so a short answer is the end of the
        /// file. <paramref name="at"/> is where <paramref name="pos"/> lies in
        /// the returned span.</summary>
        public ReadOnlySpan<byte> Span(long pos, int need, out int at)
        {
            // An offset inside a range the reader earlier returned nothing for gets an empty
            // answer without another device read.
            if (pos < 0 || pos >= _unreadableFrom && pos < _unreadableTo)
            {
                at = 0;
                return default;
            }
            for (int i = 0; i < _blocks.Count; i++)
            {
                var (start, block) = _blocks[i];
                // A block counts only if it holds all of the needed bytes; a partial overlap leads
                // to a fresh read.
                if (pos >= start && pos + need <= start + block.Length)
                {
                    // Move-to-front keeps the most recently used block first, so the least used
                    // one is evicted.
                    if (i > 0)
                    {
                        _blocks.RemoveAt(i);
                        _blocks.Insert(0, (start, block));
                    }
                    at = (int)(pos - start);
                    return block;
                }
            }

            _cancellation.ThrowIfCancellationRequested();
            // Reads start on a 1 MiB boundary: pos 3,500,000 reads from 3,145,728, and pos lies at
            // 354,272 in the block.
            long aligned = pos - pos % Align;
            // At least SwallowLookBytes are read, or more when the request runs past that from the
            // aligned start.
            var fresh = _reader.Read(aligned, (int)Math.Max(SwallowLookBytes, pos - aligned + need));
            // A read that ends at or before pos is treated as the end. Only an empty read marks
            // the range unreadable.
            if (fresh.Length <= pos - aligned)
            {
                if (fresh.Length == 0)
                {
                    _unreadableFrom = aligned;
                    _unreadableTo = aligned + SwallowLookBytes;
                }
                at = 0;
                return default;
            }
            _blocks.Insert(0, (aligned, fresh));
            // No more than Kept blocks are held; the one at the back is dropped.
            if (_blocks.Count > Kept) _blocks.RemoveAt(Kept);
            at = (int)(pos - aligned);
            return fresh;
        }

        /// <summary>
        /// Whether the <paramref name="need"/> bytes at <paramref name="pos"/> can be searched: not
        /// when they cannot be read (the unreadable range is given back to skip), nor when they
        /// open a run of one filler byte (0x00 or 0xFF) of at least 16 bytes (the run, up to
        /// <paramref name="limit"/>, is given back to skip).
        /// </summary>
        public (long RunAt, long SkipFrom, long SkipTo, bool Clear) Need(long pos, int need, long limit)
        {
            var span = Span(pos, need, out var at);
            if (span.Length - at < need)
            {
                // Nothing readable here: the unreadable stretch, or just this byte, is passed over.
                return pos >= _unreadableFrom && pos < _unreadableTo
                    ? (-1, pos, _unreadableTo, false)
                    : (-1, pos, pos + 1, false);
            }

            var filler = span[at];
            if (filler is 0x00 or 0xFF)
            {
                var rest = span[at..];
                var length = rest.IndexOfAnyExcept(filler);
                if (length < 0) length = rest.Length;
                if (length >= 16)
                    return (pos, pos, Math.Min(limit, pos + length), false);
            }

            return (-1, -1, -1, true);
        }

        /// <summary>The byte at <paramref name="pos"/> — 0 past the end or
        /// where the reader can give nothing, which a header check turns away.</summary>
        public byte Byte(long pos)
        {
            var span = Span(pos, 1, out var at);
            return at < span.Length ? span[at] : (byte)0;
        }

        /// <summary>Up to <paramref name="count"/> bytes at
        /// <paramref name="pos"/>.</summary>
        public byte[] Bytes(long pos, int count)
        {
            var span = Span(pos, count, out var at);
            // The copy is cut short at the end of what was read, and it is empty when nothing was.
            return span.Slice(at, Math.Min(count, span.Length - at)).ToArray();
        }
    }

    /// <summary>A recovered file as a reader of its own: the same bytes as
    /// <see cref="FileContent.ReadRange"/>, with the file's size as its length
    /// and its name as its path.</summary>
    internal sealed class FileView : ISectorReader
    {
        private ISectorReader _reader;
        private RecoverableFile _file;

        public FileView(ISectorReader reader, RecoverableFile file)
        {
            _reader = reader;
            _file = file;
        }

        public int SectorSize => _reader.SectorSize;
        public long Length => _file.SizeInBytes;
        public string DevicePath => _file.Name;
        /// <summary>
        /// Offsets are relative to the file, and the file's own reading of the device answers them.
        /// </summary>
        public byte[] Read(long offset, int count) => FileContent.ReadRange(_reader, _file, offset, count);
    }
}
