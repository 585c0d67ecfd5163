namespace DataRecoveryPro.Core.Repair.Audio;

using DataRecoveryPro.Core.Repair.Video;

/// <summary>A walk over sync frames: follow the declared lengths until something leaves them, then search for
/// the next chain of frames and count what lies between as loss. Each stream format supplies the header
/// reading, the tail probe and the damage test; this class counts the loss, decides where the walk ends and
/// limits how many frames one run keeps.</summary>
internal sealed class SyncFrames
{
    /// <summary>The most frames one run keeps.</summary>
    internal const int MaxFrames = 4_000_000;

    private readonly MediaReader _media;
    private readonly byte _syncByte;
    private readonly int _chain;
    private readonly Func<long, uint, int> _lengthAt;
    private readonly Func<long, int, bool> _intact;

    public List<long> Starts { get; } = new();
    public List<int> Lengths { get; } = new();

    /// <summary>The header word of the stream, pinned as soon as one chain has been verified with it.</summary>
    public uint Anchor { get; private set; }
    public long Dropped { get; private set; }
    public int DamageSites { get; private set; }
    public int FailedChecks { get; private set; }
    /// <summary>The file ends inside a frame (in-bounds length, data cut off).</summary>
    public bool Truncated { get; private set; }
    public long StreamEnd { get; private set; }
    public bool EndsAtTag { get; private set; }
    public bool EndsAtEof { get; private set; }
    public bool Capped { get; private set; }

    public SyncFrames(MediaReader media, byte syncByte, int chain, Func<long, uint, int> lengthAt,
        Func<long, int, bool> intact = null)
    {
        _media = media;
        _syncByte = syncByte;
        _chain = chain;
        _lengthAt = lengthAt;
        _intact = intact ?? ((_, _) => true);
    }

    /// <summary>
    /// An unreadable header reads as 0, which FindChain treats as no usable word.
    /// </summary>
    private uint HeaderWord(long at) => _media.U32BE(at, out long word) ? (uint)word : 0;

    /// <summary>The first offset from which declared lengths chain up over the configured number of frames,
    /// using the pinned header word or, before one is pinned, the header word found there. Returns -1 when
    /// there is none.</summary>
    public long FindChain(long from, long to = long.MaxValue)
    {
        to = Math.Min(to, _media.End);
        long at = from;
        while (at < to)
        {
            long hit = _media.Find(_syncByte, at, to);
            if (hit < 0)
                return -1;
            // Once a word is pinned, every later chain must match it, so a stray sync byte with a
            // different header cannot start a chain.
            uint word = Anchor != 0 ? Anchor : HeaderWord(hit);
            if (word != 0 && ChainAt(hit, word))
            {
                Anchor = word;
                return hit;
            }
            at = hit + 1;
        }
        return -1;
    }

    private bool ChainAt(long at, uint anchor)
    {
        long pos = at;
        for (int k = 0; k < _chain; k++)
        {
            int length = _lengthAt(pos, anchor);
            if (length <= 0)
                return false;
            pos += length;
            // Reaching the end counts only after two frames, or after one frame once a word is
            // pinned, so a lone frame cannot establish the stream.
            if (_media.AtEnd(pos))
                return k >= 1 || Anchor != 0;
            if (!_media.Has(pos))
                return false;
        }
        return true;
    }

    /// <param name="isTail">A trailer that begins exactly here.</param>
    public void Walk(long start, Func<long, bool> isTail)
    {
        long pos = start;
        StreamEnd = start;
        // A frame whose successor does not parse is held back. It is kept only if no later chain
        // is found; otherwise it is counted as loss with the gap.
        long pending = -1;
        int pendingLength = 0;
        while (true)
        {
            // Checked before each frame so Starts never grows past MaxFrames.
            if (Starts.Count >= MaxFrames)
            {
                Capped = true;
                StreamEnd = pos;
                break;
            }
            int length = _lengthAt(pos, Anchor);
            if (length <= 0)
            {
                if (_media.AtEnd(pos))
                {
                    EndsAtEof = true;
                    StreamEnd = pos;
                    break;
                }
                if (isTail(pos))
                {
                    EndsAtTag = true;
                    StreamEnd = pos;
                    break;
                }
                long next = FindChain(pos + 1);
                if (next < 0)
                {
                    if (pending >= 0) Keep(pending, pendingLength);
                    StreamEnd = pos;
                    break;
                }
                if (pending >= 0) Dropped += pendingLength;
                pending = -1;
                // Everything from the failed position up to the next verified chain is loss at one
                // damage site.
                Dropped += next - pos;
                DamageSites++;
                pos = next;
                continue;
            }
            long end = pos + length;
            // A declared length that runs past the readable data means the file stops inside this
            // frame; that frame is not kept.
            if (!_media.Has(end))
            {
                Truncated = true;
                StreamEnd = pos;
                break;
            }
            if (!_intact(pos, length))
            {
                FailedChecks++;
                Dropped += length;
                DamageSites++;
                pos = end;
                continue;
            }
            // A frame is kept only when something valid follows it: the end, another frame or a
            // trailer.
            if (_media.AtEnd(end) || _lengthAt(end, Anchor) > 0 || isTail(end))
                Keep(pos, length);
            else if (EndsInFiller(pos, length))
                Dropped += length;
            else
            {
                pending = pos;
                pendingLength = length;
            }
            pos = end;
        }
    }

    private void Keep(long start, int length)
    {
        Starts.Add(start);
        Lengths.Add(length);
        StreamEnd = start + length;
    }

    /// <summary>A frame whose last bytes are all 0x00 or all 0xFF, or cannot be read, is counted as loss
    /// instead of being kept.</summary>
    private bool EndsInFiller(long at, int length)
    {
        // The first 4 bytes are left out of the check, and at most 16 bytes are examined; a
        // 10-byte frame checks its last 6 bytes.
        int check = Math.Min(16, length - 4);
        if (check <= 0)
            return false;
        byte[] tail = _media.Bytes(at + length - check, check);
        // A short read is treated as filler, so the frame is counted as loss.
        if (tail.Length < check)
            return true;
        return tail.All(b => b == 0) || tail.All(b => b == 0xFF);
    }
}
