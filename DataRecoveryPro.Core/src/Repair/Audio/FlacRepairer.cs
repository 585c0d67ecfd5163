using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Repair.Video;
using DataRecoveryPro.Core.Scanning;
using static DataRecoveryPro.Core.Repair.Video.MediaRepair;

namespace DataRecoveryPro.Core.Repair.Audio;

/// <summary>
/// Reconstructs a FLAC stream from frame boundaries that FLAC itself marks.
/// </summary>
/// <remarks>
/// <para>
/// FLAC is a stream by design, but each frame is the unit of integrity, so
/// one bad sector costs one frame (a few milliseconds). Every frame is
/// checked first: its header CRC-8 and its own CRC-16 are verified, and the
/// next frame must carry the <em>same</em> sample rate/layout, so a gap
/// resumes on a frame that belongs to the stream and a false sync inside
/// compressed audio is rejected.
/// </para>
/// <para>
/// Beside the frames it rebuilds what the data allows: the real sample count
/// becomes the STREAMINFO total, the MD5 of the sound is cleared when sound
/// was lost or STREAMINFO was missing, and a leftover seek table is dropped
/// when the frames moved.
/// </para>
/// </remarks>
public sealed class FlacRepairer : IFileRepairer
{
    private static readonly HashSet<string> Extensions = ["flac", "fla"];

    public string Name => "FLAC Audio Repair";
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    public bool Applies(RecoverableFile file) => MediaRepair.Applies(file, Extensions);

    public IReadOnlyList<RecoverableFile> Repair(
        ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation)
    {
        return MediaRepair.Run(this, reader, file, nextId, cancellation, Rebuild);
    }

    /// <summary>FLAC sample-rate codes that name a rate outright.</summary>
    private static readonly int[] RateCodes =
        [0, 88200, 176400, 192000, 8000, 16000, 22050, 24000, 32000, 44100, 48000, 96000];

    /// <summary>FLAC bits-per-sample codes (3 is reserved and rejected).</summary>
    private static readonly int[] BitsCodes = [0, 8, 12, 0, 16, 20, 24, 32];

    /// <summary>
    /// A verified FLAC frame header: where it starts and what it describes.
    /// </summary>
    internal readonly record struct FrameHeader(
        bool Variable, int BlockSize, int RateCode, int Rate, int Channels, int BitsCode, long Number, int Length);

    /// <summary>A metadata block: its type, where its header starts, its length and whether it is the last.</summary>
    private readonly record struct Block(int Type, long Start, int Length, bool Last);

    // === Frame discovery ===

    /// <summary>Try to parse a frame header at <paramref name="at"/>.</summary>
    internal static bool TryFrameHeader(MediaReader media, long at, out FrameHeader header)
    {
        header = default;
        var span = media.Bytes(at, 16);
        return span.Length >= 6 && TryFrameHeader(span, out header);
    }

    /// <summary>
    /// Parse a frame header from the bytes at its start. The sync pattern,
    /// reserved bit and both codes must be valid and the header CRC-8 must
    /// check out, so a run of 0xFF inside audio data is rejected.
    /// </summary>
    internal static bool TryFrameHeader(ReadOnlySpan<byte> b, out FrameHeader header)
    {
        header = default;
        if (b.Length < 6) return false;
        if (b[0] != 0xFF || (b[1] & 0xFE) != 0xF8) return false; // sync + reserved bit
        int blockCode = b[2] >> 4, rateCode = b[2] & 0x0F;
        int channelCode = b[3] >> 4;
        int bitsCode = (b[3] >> 1) & 0x07;
        if (blockCode == 0 || rateCode == 15) return false;       // reserved
        if (channelCode > 10) return false;                       // reserved channel layouts
        if (bitsCode == 3) return false;                          // reserved sample size
        if ((b[3] & 1) != 0) return false;                        // reserved bit

        int index = 4;
        byte first = b[index++];
        int extra;
        long number;
        if (first < 0x80) { extra = 0; number = first; }
        else if ((first & 0xE0) == 0xC0) { extra = 1; number = first & 0x1F; }
        else if ((first & 0xF0) == 0xE0) { extra = 2; number = first & 0x0F; }
        else if ((first & 0xF8) == 0xF0) { extra = 3; number = first & 0x07; }
        else if ((first & 0xFC) == 0xF8) { extra = 4; number = first & 0x03; }
        else if ((first & 0xFE) == 0xFC) { extra = 5; number = first & 0x01; }
        else if (first == 0xFE) { extra = 6; number = 0; }
        else return false;
        bool variable = (b[1] & 1) != 0;
        // Fixed-blocksize streams number frames, not samples, so the seven-byte coded form is only
        // legal for variable-blocksize streams.
        if (!variable && extra > 5) return false; // fixed streams cap at 5 bytes
        if (index + extra > b.Length) return false;
        for (int i = 0; i < extra; i++)
        {
            int continuation = b[index++];
            if ((continuation & 0xC0) != 0x80) return false;
            number = (number << 6) | (continuation & 0x3F);
        }

        int blockSize;
        if (blockCode == 1) blockSize = 192;
        else if (blockCode is >= 2 and <= 5) blockSize = 576 << (blockCode - 2);
        else if (blockCode == 6) { if (index + 1 > b.Length) return false; blockSize = b[index++] + 1; }
        else if (blockCode == 7) { if (index + 2 > b.Length) return false; blockSize = ((b[index] << 8) | b[index + 1]) + 1; index += 2; }
        else blockSize = 256 << (blockCode - 8);

        // Codes 0 and 12 to 14 leave the rate to STREAMINFO or the bytes read below; 0 means the
        // header does not say.
        int rate = rateCode < 12 ? RateCodes[rateCode] : 0;
        switch (rateCode)
        {
            case 12: if (index + 1 > b.Length) return false; rate = b[index++] * 1000; break;
            case 13: if (index + 2 > b.Length) return false; rate = (b[index] << 8) | b[index + 1]; index += 2; break;
            case 14: if (index + 2 > b.Length) return false; rate = ((b[index] << 8) | b[index + 1]) * 10; index += 2; break;
        }
        if (index + 1 > b.Length) return false;
        // The CRC-8 covers every header byte before it, including the coded number and any
        // trailing size or rate bytes, so index must point past all of them here.
        if (MediaCrc.Crc8(b[..index]) != b[index]) return false;     // header must self-check

        // Codes 8 to 10 are left/side, right/side and mid/side, each holding two channels.
        int channels = channelCode < 8 ? channelCode + 1 : 2;        // mid/side layouts carry two
        header = new FrameHeader(variable, blockSize, rateCode, rate, channels, bitsCode, number, index + 1);
        return true;
    }

    /// <summary>
    /// Block size and frame number are left out on purpose: they change from frame to frame, while
    /// these fields stay fixed for one stream.
    /// </summary>
    private static bool SameStream(FrameHeader a, FrameHeader b) =>
        a.Variable == b.Variable && a.RateCode == b.RateCode && a.Rate == b.Rate
            && a.Channels == b.Channels && a.BitsCode == b.BitsCode;

    /// <summary>
    /// End of the frame starting at <paramref name="start"/>: the first later
    /// frame header that parses with the same layout at a point where the
    /// running CRC-16 of the frame checks out. Without one, the frame ends at
    /// the end of the stream when its CRC-16 checks out there, or at the last
    /// checking point when only a tag or zeros follow it; otherwise -1.
    /// </summary>
    private static long FrameEnd(MediaReader media, long start, FrameHeader first, int maxFrame, out bool atEnd)
    {
        atEnd = false;
        ushort crc = 0;
        // One byte past the frame bound lets a header sitting exactly at the bound still be found
        // as the boundary.
        var window = Math.Min(media.End, start + maxFrame + 1);
        long lastCandidate = -1;
        long at = start;

        while (at < window)
        {
            if (!media.Block(at, out var block, out int offset)) break;
            var length = (int)Math.Min(block.Length - offset, window - at);

            for (int i = 0; i < length; i++)
            {
                byte b = block[offset + i];
                // The CRC-16 of a frame includes its own trailing checksum, so a running value of
                // zero means the bytes read so far end a frame that verifies; only then is a
                // following 0xFF worth parsing as the next header.
                if (crc == 0 && b == 0xFF && at > start + first.Length + 1)
                {
                    // A candidate boundary: valid only if it parses as the
                    // same stream header and the CRC-16 of everything before
                    // it verifies.
                    if (TryFrameHeader(media, at, out var next) && SameStream(first, next))
                        return at;
                    // A 0xFF at a checking point that is not a matching header is still
                    // remembered, so a frame followed only by a tag or zeros can end there.
                    lastCandidate = at;
                }
                else if (crc == 0 && at > start + first.Length + 1)
                {
                    lastCandidate = at;
                }

                crc = MediaCrc.Crc16Step(crc, b);
                at++;
            }
        }

        // No further frame header: this may be the last frame of a finished
        // stream (CRC-16 still matching) or the stream was cut off.
        if (crc == 0 && media.AtEnd(at)) { atEnd = true; return at; }
        // lastCandidate stays -1 when no checking point was seen, so this only fires after at
        // least one point where the CRC-16 verified.
        if (lastCandidate > 0 && (AudioTags.LooksLikeTail(media, lastCandidate) || ZerosToEnd(media, lastCandidate)))
            return lastCandidate;
        return -1;
    }

    private static bool ZerosToEnd(MediaReader media, long from)
    {
        const int Limit = 1024 * 1024;
        var end = media.End;
        // Only up to 1 MiB of trailing data is checked, and an empty tail does not count as zeros.
        if (end - from > Limit || end <= from) return false;
        var span = media.Bytes(from, (int)(end - from));
        return span.Length == end - from && span.ToArray().All(b => b == 0);
    }

    /// <summary>
    /// Forward from <paramref name="from"/>, the next position that starts a
    /// frame which parses, shares the stream layout and whose frame extends
    /// to a boundary that checks out.
    /// </summary>
    private static long Resync(MediaReader media, long from, FrameHeader anchor, int maxFrame)
    {
        var at = from;
        while (at < media.End)
        {
            var hit = media.Find(0xFF, at, media.End);
            if (hit < 0) return -1;
            if (TryFrameHeader(media, hit, out var candidate) && SameStream(anchor, candidate)
                && FrameEnd(media, hit, candidate, maxFrame, out _) > 0)
                return hit;
            at = hit + 1;
        }
        return -1;
    }

    /// <summary>
    /// A slack bound for one frame: every sample carries at most the stream's
    /// bits per sample, so a frame never outgrows that plus header room.
    /// </summary>
    private static int MaxFrame(FrameHeader h, int infoBits, int infoMaxFrame)
    {
        int bits = h.BitsCode > 0 ? BitsCodes[h.BitsCode] : infoBits > 0 ? infoBits : 32;
        // Each sample gets one spare bit of room, plus header and per-channel overhead. For 4096
        // samples, 2 channels, 16 bits: 4096*2*17/8 + 128 + 64 = 17600 bytes.
        long planned = (long)h.BlockSize * h.Channels * (bits + 1) / 8 + 64L * h.Channels + 64;
        if (infoMaxFrame > 0) planned = Math.Max(planned, infoMaxFrame);
        // The cap keeps the search window and the int cast bounded however large the header values
        // are.
        return (int)Math.Min(planned, 16 * 1024 * 1024);
    }

    // === Rebuild ===

    internal static Outcome? Rebuild(MediaReader media)
    {
        long streamStart = 0;
        var tag = AudioTags.ReadId3(media);
        // An ID3v2 tag may come before the stream marker; its declared end is used only when the
        // marker really sits there.
        if (tag.Present && tag.DeclaredEnd > 0 && media.Matches(tag.DeclaredEnd, "fLaC"u8))
            streamStart = tag.DeclaredEnd;
        if (!media.Matches(streamStart, "fLaC"u8)) return null;

        // Walk the metadata blocks, sanity-bounded.
        var blocks = new List<Block>();
        long at = streamStart + 4;
        bool headerCut = false;
        // The block count is capped so a corrupt chain of blocks cannot loop without end.
        while (blocks.Count < 1024)
        {
            if (!media.U32BE(at, out long raw)) { headerCut = true; break; }
            uint word = (uint)raw;
            int type = (int)(word >> 24) & 0x7F;
            bool last = (word & 0x80000000) != 0;
            int length = (int)(word & 0x00FFFFFF);
            // Types 7+ are reserved; STREAMINFO must come first and only once.
            if (type > 6 || (blocks.Count == 0 && (type != 0 || length != 34))
                || (blocks.Count > 0 && type == 0)
                || !media.Has(at + 4 + length))
            { headerCut = true; break; }
            blocks.Add(new Block(type, at, length, last));
            at += 4 + length;
            if (last) break;
        }

        var info = blocks.Count > 0 && blocks[0].Type == 0
            ? media.Bytes(blocks[0].Start + 4, 34) : [];
        long infoTotal = 0;
        int infoRate = 0, infoBits = 0, infoMaxFrame = 0;
        if (info.Length == 34)
        {
            infoMaxFrame = (info[7] << 16) | (info[8] << 8) | info[9];
            ulong streamInfo = BinaryPrimitives.ReadUInt64BigEndian(info.AsSpan(10));
            // The packed word holds rate (20 bits), channels-1 (3), bits-1 (5) and the 36-bit
            // total sample count.
            infoRate = (int)(streamInfo >> 44);
            infoBits = (int)((streamInfo >> 36) & 0x1F) + 1;
            // A total of zero means the count is unknown, so it is never treated as wrong.
            infoTotal = (long)streamInfo & 0xF_FFFF_FFFFL;
        }

        // === First frame: the first self-consistent header from the start
        //     of audio, verified by its boundary before anything is trusted.
        long audioStart = at;
        FrameHeader first = default;
        int maxFrame = 16 * 1024 * 1024;
        long frameStart = -1;
        long scan = audioStart;
        while (scan < media.End && frameStart < 0)
        {
            long hit = media.Find(0xFF, scan, media.End);
            if (hit < 0) break;
            if (TryFrameHeader(media, hit, out var candidate))
            {
                // The bound is worked out per candidate because the block size and channels come
                // from that header.
                maxFrame = MaxFrame(candidate, infoBits, infoMaxFrame);
                if (FrameEnd(media, hit, candidate, maxFrame, out _) > 0)
                {
                    frameStart = hit;
                    first = candidate;
                }
            }
            scan = hit + 1;
        }
        if (frameStart < 0) return null;

        long leadDamage = frameStart - audioStart;
        // === Frame walk ===
        var walk = WalkFrames(media, frameStart, first, maxFrame);
        // A single frame is too little to prove a stream, so no output is produced.
        if (walk.Frames.Count < 2) return null;

        long soundSamples = walk.Frames.Sum(f => (long)f.BlockSize);
        long tail = media.End - walk.StreamEnd;
        bool trailedByTag = tail > 0 && (AudioTags.TailTag(media, walk.StreamEnd) == tail
                                         || ZerosToEnd(media, walk.StreamEnd));
        bool cut = walk.Dropped > 0 || walk.Truncated || (tail > 0 && !trailedByTag);
        bool wrongTotal = infoTotal != 0 && infoTotal != soundSamples;
        bool missingInfo = info.Length != 34 || infoRate == 0;

        // An intact file with consistent STREAMINFO is left alone.
        if (!cut && !headerCut && leadDamage == 0 && !wrongTotal && !missingInfo)
            return null;

        // === STREAMINFO rebuild: block and frame sizes from the frames kept.
        var si = new byte[34];
        if (info.Length == 34) info.CopyTo(si, 0);
        int minBlock = int.MaxValue, maxBlock = 0, minFrame = int.MaxValue, maxFrame2 = 0;
        for (int i = 0; i < walk.Frames.Count; i++)
        {
            var frame = walk.Frames[i];
            // The last frame of a stream may be shorter than the rest, so it is left out of the
            // minimum unless it is the only frame.
            if (i < walk.Frames.Count - 1 || walk.Frames.Count == 1)
                minBlock = Math.Min(minBlock, frame.BlockSize);
            maxBlock = Math.Max(maxBlock, frame.BlockSize);
            minFrame = Math.Min(minFrame, frame.Length);
            maxFrame2 = Math.Max(maxFrame2, frame.Length);
        }
        // A fixed-blocksize stream declares one block size, so minimum and maximum are set equal.
        if (!first.Variable) { minBlock = maxBlock = first.BlockSize; }
        int rate = first.Rate > 0 ? first.Rate : infoRate;
        int bitsDecoded = first.BitsCode > 0 ? BitsCodes[first.BitsCode] : infoBits;
        if (rate <= 0 || bitsDecoded <= 0) return null;
        // STREAMINFO block sizes must be at least 16, so smaller values are raised to 16.
        BinaryPrimitives.WriteUInt16BigEndian(si.AsSpan(0), (ushort)Math.Max(16, Math.Min(minBlock, 65535)));
        BinaryPrimitives.WriteUInt16BigEndian(si.AsSpan(2), (ushort)Math.Max(16, Math.Min(maxBlock, 65535)));
        si[4] = (byte)(minFrame >> 16); si[5] = (byte)(minFrame >> 8); si[6] = (byte)minFrame;
        si[7] = (byte)(maxFrame2 >> 16); si[8] = (byte)(maxFrame2 >> 8); si[9] = (byte)maxFrame2;
        ulong packed = ((ulong)rate << 44) | ((ulong)(first.Channels - 1) << 41)
                       | ((ulong)(bitsDecoded - 1) << 36) | ((ulong)soundSamples & 0xF_FFFF_FFFFUL);
        BinaryPrimitives.WriteUInt64BigEndian(si.AsSpan(10), packed);
        // Bytes 18 to 33 hold the MD5 of the decoded sound; all zeros means no checksum.
        if (cut || missingInfo || leadDamage > 0) System.Array.Clear(si, 18, 16); // the MD5 of the sound no longer holds

        // === Assemble and grade.
        var output = new Rebuilt();
        if (streamStart > 0) output.Copy(0, streamStart);
        output.Write("fLaC"u8);

        // Any frame moved or dropped makes seek offsets point wrong, so the seek table (type 3) is
        // dropped.
        bool seekMoved = cut || leadDamage > 0;
        var kept = blocks.Skip(info.Length == 34 ? 1 : 0).Where(b => !(b.Type == 3 && seekMoved)
            && b.Type != 0).ToList();
        // The rebuilt STREAMINFO is always written first and flagged last only when no other block
        // follows.
        WriteBlockHeader(output, 0, 34, kept.Count == 0);
        output.Write(si);
        for (int i = 0; i < kept.Count; i++)
        {
            WriteBlockHeader(output, kept[i].Type, kept[i].Length, i == kept.Count - 1);
            output.Copy(kept[i].Start + 4, kept[i].Length);
        }

        foreach (var frame in walk.Frames)
        {
            if (output.Full) break;
            output.Copy(frame.Start, frame.Length);
        }

        // A trailing tag is copied back; a run of zeros is not.
        if (trailedByTag && !ZerosToEnd(media, walk.StreamEnd)) output.Copy(walk.StreamEnd, tail);

        var findings = new List<string>();
        if (walk.Dropped > 0)
            findings.Add(
                $"Reconstructed: the sound was damaged in {walk.DamageSites:N0} {(walk.DamageSites == 1 ? "place" : "places")}. "
                + $"Every frame was checked against its own checksum; {Size(walk.Dropped)} that failed were left out "
                + "and the stream picked up at the next good frame, so it plays through with a short skip at each.");
        if (walk.Truncated)
            findings.Add("The end of the file was cut short or overwritten; it now ends cleanly at the last frame that checks out.");
        else if (tail > 0 && !trailedByTag)
            findings.Add($"{Size(tail)} after the last frame were not sound and were left off.");
        if (headerCut) findings.Add("Its header blocks were damaged; the readable ones were kept.");
        if (leadDamage > 0) findings.Add($"{Size(leadDamage)} of damaged header data before the first frame were left out.");
        if (missingInfo)
            findings.Add("Its stream description (STREAMINFO) was lost; it was rebuilt from the frames themselves.");
        else if (wrongTotal || cut)
            findings.Add(
                $"Its stream description said {infoTotal:N0} samples; it now says the {soundSamples:N0} really there"
                + (cut || leadDamage > 0 ? ", and its checksum of the whole sound was cleared since sound was lost." : "."));
        if (seekMoved && blocks.Any(b => b.Type == 3))
            findings.Add("Its seek table pointed at frames that have moved and was left out; players seek without it.");
        findings.Add(
            $"{walk.Frames.Count:N0} frames, {Duration(soundSamples / (double)rate)} of sound, "
            + "each proved whole by its checksum.");

        // Sound counts as restored only when no frames were lost and the sample count reaches what
        // STREAMINFO declared.
        bool soundRestored = walk.Dropped == 0 && !walk.Truncated
                             && (infoTotal == 0 || soundSamples >= infoTotal);
        var result = walk.Dropped > 0 ? "Frames Resynchronised"
                   : walk.Truncated || tail > 0 && !trailedByTag ? "Cut At The Last Whole Frame"
                   : "Stream Description Rebuilt";
        return new Outcome(output, result, Grade(soundRestored), findings);
    }

    private sealed class Walk
    {
        public List<(long Start, int Length, int BlockSize)> Frames { get; } = [];
        public long Dropped { get; set; }
        public int DamageSites { get; set; }
        public bool Truncated { get; set; }
        public long StreamEnd { get; set; }
        public bool EndsAtEof { get; set; }
    }

    /// <summary>Walk verified frames from the first, resynchronising across damage.</summary>
    private static Walk WalkFrames(MediaReader media, long start, FrameHeader anchor, int maxFrame)
    {
        var walk = new Walk();
        var at = start;
        walk.StreamEnd = start;
        // The frame cap bounds the walk on huge or looping input.
        while (walk.Frames.Count < 4_000_000)
        {
            if (!TryFrameHeader(media, at, out var here) || !SameStream(anchor, here))
            {
                // A failed header right at the end of data is a normal end, not damage.
                if (media.AtEnd(at)) { walk.EndsAtEof = true; break; }
                // Resync at the next frame of the same stream whose end checks out.
                long resumed = Resync(media, at + 1, anchor, maxFrame);
                if (resumed < 0) { break; }
                // Dropped counts the bytes skipped between the failed position and the resumed
                // frame.
                walk.Dropped += resumed - at;
                walk.DamageSites++;
                at = resumed;
                continue;
            }

            long end = FrameEnd(media, at, here, maxFrame, out bool eofEnd);
            if (end < 0)
            {
                // Resync starts two bytes on, past the sync word of the frame that could not be
                // closed.
                long resumed = Resync(media, at + 2, anchor, maxFrame);
                // No later good frame means the rest of the stream is lost, so the walk stops with
                // what was verified.
                if (resumed < 0) { walk.Truncated = true; break; }
                walk.Dropped += resumed - at;
                walk.DamageSites++;
                at = resumed;
                continue;
            }

            walk.Frames.Add((at, (int)(end - at), here.BlockSize));
            walk.StreamEnd = end;
            at = end;
            if (eofEnd) { walk.EndsAtEof = true; break; }
        }
        return walk;
    }

    private static void WriteBlockHeader(Rebuilt layout, int type, int length, bool last)
    {
        Span<byte> header = [(byte)(type | (last ? 0x80 : 0)),
            (byte)(length >> 16), (byte)(length >> 8), (byte)length];
        layout.Write(header);
    }
}
