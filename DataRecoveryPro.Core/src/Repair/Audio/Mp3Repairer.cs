using System.Buffers.Binary;
using System.Security.Cryptography;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Repair.Video;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Audio;

/// <summary>
/// Rebuilds a damaged MP3 into one a player will open.
///
/// An MP3 is a run of sound frames, every frame a 4-byte header that says how big the frame is, and
/// <i>every player finds the next frame with that arithmetic</i> - length in, next offset out. When one
/// frame in the run reads as nonsense the same loop is lost, so the frames are walked at their real lengths
/// (<see cref="SyncFrames"/>), what is not a frame is left out, and the walk picks the stream up again after it.
///
/// Two more things are often wrong at the same time. A Xing or VBRI seek header still counts the frames and
/// bytes of the old stream, so a player shows the wrong length and seeks to the wrong place - it is rewritten
/// for the frames there now, with a new seek table. And the ID3 tag's size field can disagree with where the
/// tag really ends - it is corrected to the tag's real end.
/// </summary>
public sealed class Mp3Repairer : IFileRepairer
{
    /// <summary>What every frame of one stream shares - the sync, the MPEG version, the layer and the sample rate.</summary>
    private const uint StreamBits = 0xFFFE0C00;

    private static readonly HashSet<string> Extensions = new() { "mp3", "mp2", "mpa", "mpga" };

    /// <summary>Kbps by <c>[row][bitrate index]</c>, rows 0-2 MPEG-1 (V1) and 3-4 MPEG-2/2.5 (V2).</summary>
    private static readonly int[][] Bitrates =
    [
        [0,32, 64, 96,128,160,192,224,256,288,320,352,384,416,448],
        [0,32, 48, 56, 64, 80, 96,112,128,160,192,224,256,320,384],
        [0,32, 40, 48, 56, 64, 80, 96,112,128,160,192,224,256,320],
        [0,32, 48, 56, 64, 80, 96,112,128,144,160,176,192,224,256],
        [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96,112,128,144,160],
    ];

    private static readonly int[] Rates = [44100, 48000, 32000];

    public string Name => "MP3 Audio Repair";
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    public bool Applies(RecoverableFile file) => MediaRepair.Applies(file, Extensions);

    public IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file, Func<int> nextId,
        CancellationToken cancellation)
        => MediaRepair.Run(this, reader, file, nextId, cancellation, Rebuild);

    #region One frame header

    /// <summary>Everything a frame header carries - enough to know its length and what kind of bytes follow it.</summary>
    internal readonly record struct Header(int Version, int Layer, int BitrateIndex, int Kbps, int SampleRate,
                                           bool Protected, bool Mono, int Length, int Samples)
    {
        /// <summary>How long that frame's side information is.</summary>
        public int SideInfo => Version == 3 ? Mono ? 17 : 32 : Mono ? 9 : 17;
    }

    /// <summary>One frame header - 0xFFE in the sync, and the reserved version and bad (zero or 0xF) indices rejected.</summary>
    internal static bool TryHeader(uint word, out Header header)
    {
        header = default;
        if ((word & 0xFFE00000) != 0xFFE00000) return false;

        int version = (int)word >> 19 & 3;            // 3 = MPEG-1, 2 = MPEG-2, 0 = MPEG-2.5
        int layer = (int)word >> 17 & 3;              // 3 = Layer I, 2 = Layer II, 1 = Layer III
        int bitrateIndex = (int)word >> 12 & 0xF;
        int sampleIndex = (int)word >> 10 & 3;
        if (version == 1 || layer == 0 || bitrateIndex == 0 || bitrateIndex == 0xF || sampleIndex == 3
            || (word & 3) == 2)                       // de-emphasis 2 is reserved
            return false;

        int row = version == 3 ? 3 - layer : layer == 3 ? 3 : 4;
        int kbps = Bitrates[row][bitrateIndex];
        // MPEG-2 halves and MPEG-2.5 quarters the base rate, so index 0 gives 44100, 22050 or
        // 11025.
        int rate = Rates[sampleIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
        int pad = (int)word >> 9 & 1;

        int length = layer switch
        {
            3 => (12000 * kbps / rate + pad) * 4,
            2 => 144000 * kbps / rate + pad,
            _ => (version == 3 ? 144000 : 72000) * kbps / rate + pad,
        };
        int samples = layer == 3 ? 384 : layer == 2 || version == 3 ? 1152 : 576;
        // A frame shorter than 21 bytes cannot hold a header and side information, so the word is
        // treated as noise.
        if (length < 21) return false;

        header = new Header(version, layer, bitrateIndex, kbps, rate, (word & 0x10000) == 0, (word >> 6 & 3) == 3,
                            length, samples);
        return true;
    }

    /// <summary>The length of the frame at <paramref name="at"/>, or 0 when no frame of this stream starts there.</summary>
    private static int LengthAt(MediaReader media, long at, uint anchor)
    {
        if (!media.U32BE(at, out long raw)) return 0;
        uint word = (uint)raw;
        // Once a stream is locked, a header whose sync, version, layer or rate differs is treated
        // as not a frame, even if it is valid by itself.
        if (anchor != 0 && (word & StreamBits) != (anchor & StreamBits)) return 0;
        return TryHeader(word, out Header header) ? header.Length : 0;
    }

    /// <summary>
    /// The frame's own 16-bit checksum - when the header's protection bit says there is one.
    ///
    /// Over the last two header bytes and the side information, seeded with 0xFFFF. A frame that fails it is
    /// not a frame: its <i>header</i> can still look perfect - the sync, the version, the bitrate all right.
    ///
    /// <i>Checked only when there is one to check</i>, and only for Layer III; a frame without the bit set,
    /// or one whose header cannot be read, passes.
    /// </summary>
    private static bool Intact(MediaReader media, long at, int length)
    {
        if (!media.U32BE(at, out long raw) || !TryHeader((uint)raw, out Header header) || !header.Protected
            || header.Layer != 1) return true;

        byte[] bytes = media.Bytes(at, 6 + header.SideInfo);
        // A frame cut off before its side information ends cannot be checked, so it is counted as
        // failed rather than passed.
        if (bytes.Length < 6 + header.SideInfo) return false;

        // Over the last two header bytes, then the side information; the stored checksum sits between them.
        ushort crc = MediaCrc.Crc16(bytes.AsSpan(2, 2), 0xFFFF);
        crc = MediaCrc.Crc16(bytes.AsSpan(6, header.SideInfo), crc);
        return crc == BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(4));
    }

    #endregion

    #region The seek header, at its length measured through

    /// <summary>The seek header found in the stream's first frame, and where its fields sit.</summary>
    private sealed record SeekHeader(string Kind, int At, long Frames, int LameAt, bool Quality);

    private static SeekHeader? FindSeekHeader(byte[] frame, Header h)
    {
        // The Xing name follows the 4-byte header, the 2-byte checksum when present, and the side
        // information. For stereo MPEG-1 that is 36, or 38 when protected.
        int at = 4 + (h.Protected ? 2 : 0) + h.SideInfo;          // the first header's own bytes

        if (at + 8 <= frame.Length &&
            (frame.AsSpan(at, 4).SequenceEqual("Xing"u8) || frame.AsSpan(at, 4).SequenceEqual("Info"u8)))
        {
            uint flags = BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(at + 4));
            int at2 = at + 8;
            long frames = -1;
            if ((flags & 0x1) != 0 && at2 + 4 <= frame.Length) { frames = BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(at2)); at2 += 4; }
            if ((flags & 0x2) != 0) at2 += 4;                             // bytes
            if ((flags & 0x4) != 0) at2 += 100;                           // the table
            if ((flags & 0x8) != 0) at2 += 4;                             // quality

            // Where the LAME tag is, if there is one - it opens with an upper-case letter (LAME, Lavc, Lavf).
            int lame = at2 + 36 <= frame.Length && frame[at2] is >= (byte)'A' and <= (byte)'Z' ? at2 : -1;
            return new SeekHeader(frame.AsSpan(at, 4).SequenceEqual("Xing"u8) ? "Xing" : "Info", at, frames, lame, (flags & 0x8) != 0);
        }

        // A VBRI header sits 32 bytes after the first frame header, its frame count 14 bytes in.
        if (54 <= frame.Length && frame.AsSpan(36, 4).SequenceEqual("VBRI"u8))
            return new SeekHeader("VBRI", 36, BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(50)), -1, false);
        return null;
    }

    /// <summary>
    /// A seek header rebuilt for the stream now there - the frame count and byte count it reports are the
    /// ones that are there, and its table points at where those frames now start.
    /// </summary>
    private static byte[] SeekFrame(byte[]? original, SeekHeader? found, uint model, bool vbr, int frames,
                                    long[] offsets, long totalBytes, out int frameLength)
    {
        byte[] template;
        int at;
        byte[]? lame = null, quality = null;

        // A protected original would need its header checksum redone after the rewrite, so only an
        // unprotected encoder frame is reused as the template.
        if (original != null && found?.Kind is "Xing" or "Info" && TryHeader(BinaryPrimitives.ReadUInt32BigEndian(original), out Header originalHeader)
            && !originalHeader.Protected)
        {
            // The encoder's own Xing frame - its LAME tag and quality word are kept; everything from the
            // Xing on is cleared and rewritten.
            template = (byte[])original.Clone();
            at = found.At;
            if (found.LameAt >= 0)
                lame = original.AsSpan(found.LameAt, 36).ToArray();
            if (found.Quality)
                quality = original.AsSpan(found.LameAt >= 0 ? found.LameAt - 4 : at + 8 + 4 + 4 + 100, 4).ToArray();
            Array.Clear(template, at, template.Length - at);
        }
        else
        {
            // No usable Xing - one is written into a fresh frame modelled on the stream's, unprotected and
            // unpadded.
            uint clean = (model | 0x00010000u) & 0xFFFFFDFF;
            Header cleanHeader;
            TryHeader(clean, out cleanHeader);
            // The 120 bytes are the tag's four-byte name, its flags, the frame and byte counts and
            // the 100-entry table. The LAME tag and quality word are extra and are dropped later
            // if they do not fit.
            if (cleanHeader.Length < 4 + cleanHeader.SideInfo + 120)
            {
                // A frame too small for the tag - the bitrate is stepped up until one fits.
                for (int index = 1; index < 15; index++)
                {
                    // Only the bitrate index changes here. The sync, version, layer and rate stay
                    // as they were, so the frame still matches the stream's anchor bits.
                    uint tried = clean & 0xFFFF0FFFu | (uint)index << 12;
                    if (TryHeader(tried, out Header triedHeader) && triedHeader.Length >= 4 + triedHeader.SideInfo + 120)
                    { clean = tried; cleanHeader = triedHeader; break; }
                }
            }
            template = new byte[cleanHeader.Length];
            BinaryPrimitives.WriteUInt32BigEndian(template, clean);
            at = 4 + cleanHeader.SideInfo;
        }

        frameLength = template.Length;
        // The byte count the header reports includes the seek frame itself, since players count it
        // as part of the stream.
        long total = totalBytes + template.Length;
        int h = at;
        (vbr ? "Xing"u8 : "Info"u8).CopyTo(template.AsSpan(h));
        // Frames, bytes and the table always; the `quality` word only when it was there, and the LAME tag
        // only when both fit in the frame.
        uint flags = 0x1u | 0x2u | 0x4u | (quality != null ? 0x8u : 0);
        int end = h + 8 + 4 + 4 + 100 + (quality != null ? quality.Length : 0) + (lame != null ? lame.Length : 0);
        // When the old LAME tag and quality word do not both fit after the table, both are dropped
        // and only frames, bytes and table are declared.
        if (end > template.Length) { lame = null; quality = null; flags = 0x7; }
        BinaryPrimitives.WriteUInt32BigEndian(template.AsSpan(h + 4), flags);
        BinaryPrimitives.WriteUInt32BigEndian(template.AsSpan(h + 8), (uint)frames);
        BinaryPrimitives.WriteUInt32BigEndian(template.AsSpan(h + 12), (uint)Math.Min(total, uint.MaxValue));

        for (int entry = 0; entry < 100; entry++)
        {
            long frame = frames == 0 ? 0 : (long)entry * frames / 100;
            // With zero frames there is no offset to read, so every entry is 0 rather than
            // indexing an empty array.
            long position = frames == 0 ? 0 : offsets[frame];
            // Each table byte is the frame's start as a fraction of the whole in 256ths. With
            // 1,000 frames, entry 50 reads frame 500; at byte 2,000,000 of 4,000,000 total it
            // stores 128. The cap keeps a start at the very end from wrapping to 0.
            template[h + 16 + entry] = (byte)Math.Min(255, position * 256 / Math.Max(1, total));
        }

        h += 8 + 4 + 4 + 100;
        if (quality != null) { quality.CopyTo(template.AsSpan(h)); h += 4; }
        if (lame != null && h + 36 <= template.Length)
        {
            lame.CopyTo(template.AsSpan(h));
            BinaryPrimitives.WriteUInt32BigEndian(template.AsSpan(h + 28), (uint)Math.Min(total, uint.MaxValue));
            // And the tag's own checksum, over everything in the frame before it.
            ushort crc = MediaCrc.Crc16Reflected(template.AsSpan(0, h + 34), 0);
            BinaryPrimitives.WriteUInt16BigEndian(template.AsSpan(h + 34), crc);
        }
        return template;
    }

    #endregion

    /// <summary>Reassembles the stream; the first sound frame locks the MPEG version, layer and rate.</summary>
    internal static Outcome? Rebuild(MediaReader media)
    {
        var notes = new List<string>();
        var tag = AudioTags.ReadId3(media);
        var frames = new SyncFrames(media, 0xFF, 4, (at, anchor) => LengthAt(media, at, anchor),
                                    (at, length) => Intact(media, at, length));

        long anchor = -1;
        bool tagMoved = false, tagLost = false;
        if (tag.Present && tag.DeclaredEnd > 0 && media.Has(tag.DeclaredEnd))
        {
            long after = tag.DeclaredEnd;
            // Zero padding after the tag, up to 64 KiB, is stepped over before the first frame is
            // looked for.
            for (int skipped = 0; skipped < 65536 && media.Byte(after) == 0; after++, skipped++) { }
            // The declared tag end is believed only when a chain of frames starts exactly where
            // the padding stops.
            if (frames.FindChain(after, after + 1) == after) anchor = after;
        }
        bool readable = anchor > 0;
        long skippedBytes = 0;
        if (anchor < 0)
        {
            anchor = frames.FindChain(tag.Present ? Math.Max(10, tag.FramesEnd) : 0, long.MaxValue);
            if (anchor < 0) return null;
            if (tag.Present)
            {
                if (tag.FramesEnd > 10) { tagMoved = true; skippedBytes = tag.FramesEnd - 10; }
                else tagLost = true;
            }
        }

        // Bytes between where the sound should have started and the first frame found are counted
        // as unknown. When the tag's end was believed, there are none.
        long unknownHead = readable ? 0 : anchor - (tag.Present ? tagMoved ? tag.FramesEnd : tagLost ? 0 : tag.DeclaredEnd : 0);

        frames.Walk(anchor, at => AudioTags.LooksLikeTail(media, at));
        // Fewer than eight frames is too little to call an MP3 stream, so nothing is rebuilt.
        if (frames.Starts.Count < 8) return null;

        byte[] first = media.Bytes(frames.Starts[0], frames.Lengths[0]);
        Header frameOne = default;
        TryHeader(frames.Anchor, out frameOne);
        SeekHeader? found = frameOne.Layer == 1 && TryHeader(BinaryPrimitives.ReadUInt32BigEndian(first), out Header headerOne)
            ? FindSeekHeader(first, headerOne) : null;
        // A frame that holds a seek header is not sound. It is left out of the count and the copy,
        // and written again as a new frame.
        int eaten = found != null ? 1 : 0;
        int total = frames.Starts.Count - eaten;

        long trailerLength = frames.EndsAtTag ? AudioTags.TailTag(media, frames.StreamEnd) : 0;
        // What is left between the last frame and the end of the file, once a tag that closes it is counted.
        long unusedTail = media.End - frames.StreamEnd - trailerLength;
        bool damagedTag = frames.EndsAtTag && trailerLength == 0;

        bool variable = false;
        if (!variable && eaten < frames.Starts.Count
            && media.U32BE(frames.Starts[eaten], out long word))
        {
            // Variable bitrate when any sound frame's bitrate index differs from the first one's.
            int row = (int)word >>> 12 & 15;
            for (int i = eaten; i < frames.Starts.Count && !variable; i++)
                variable = media.U32BE(frames.Starts[i], out long check) && ((uint)check >>> 12 & 15) != row;
        }

        // A VBRI header is always rewritten as Xing. A Xing or Info header is rewritten only when
        // its frame count is wrong.
        bool repack = found != null && (found.Kind == "VBRI" || found.Frames != total);

        // When nothing was wrong, no repaired file is produced.
        if (frames.Dropped == 0 && !frames.Truncated && unknownHead == 0 && !tagMoved && !tagLost && !damagedTag
            && !(unusedTail > 0 && !frames.EndsAtEof) && !repack)
            return null;

        // ---- the output
        var output = new Rebuilt();
        if (tag.Present && !tagLost)
        {
            if (tagMoved)
            {
                output.Write(AudioTags.Id3Header(media, skippedBytes));
                // The tag's frames are kept as they are behind a new 10-byte header that states
                // their real size.
                output.Copy(10, skippedBytes);
            }
            else output.Copy(0, readable ? anchor : tag.DeclaredEnd);
        }

        // Each frame's start in the NEW stream, and the length of what becomes of them.
        var offsets = new long[total];
        long acc = 0;
        // Offsets are measured from the first sound frame, since the seek frame that precedes them
        // is not known yet.
        for (int i = 0; i < total; i++) { offsets[i] = acc; acc += frames.Lengths[eaten + i]; }

        // Only Layer III gets a new seek header when none was found; an existing one is rewritten
        // for any layer.
        bool rebuildInfo = found != null || (variable && frameOne.Layer == 1);
        if (rebuildInfo)
        {
            var built = SeekFrame(found == null ? null : first, found, frames.Anchor, variable && frameOne.Layer == 1,
                                  total, offsets, acc, out int inFrame);
            output.Write(built);
        }
        for (int i = eaten; i < frames.Starts.Count; i++)
        {
            // Copying stops once the output reports it is full; the remaining frames are not
            // written.
            if (output.Full) break;
            output.Copy(frames.Starts[i], frames.Lengths[i]);
        }
        if (trailerLength > 0) output.Copy(frames.StreamEnd, trailerLength);

        double seconds = total * (double)frameOne.Samples / Math.Max(1, frameOne.SampleRate);

        // ---- the report
        if (frames.Dropped > 0)
            notes.Add($"Reconstructed: the sound was damaged in {frames.DamageSites:N0} {(frames.DamageSites == 1 ? "place" : "places")}; " +
                      $"{MediaRepair.Size(frames.Dropped)} that were not sound frames were left out and the frames after each were picked up again, " +
                      "so it plays through with a short skip at each.");
        if (frames.FailedChecks > 0)
            notes.Add($"{frames.FailedChecks:N0} frames failed their own checksum and were left out.");
        if (frames.Truncated)
            notes.Add("The file was cut short in the middle of a frame; it now ends cleanly at the last whole frame.");
        if (unusedTail > 0 && !frames.EndsAtEof && !frames.Truncated)
            notes.Add(MediaRepair.Size(unusedTail) + " after the last frame " + (frames.Capped ? "were beyond what one repair lists" : "were not sound") + " and were left off.");
        if (unknownHead > 0)
            notes.Add(MediaRepair.Size(unknownHead) + " before the first frame were not sound and were left off.");
        if (tagMoved) notes.Add("The ID3 tag's size was wrong, so players looked for the sound in the wrong place; it was corrected to the tag's real end.");
        if (tagLost) notes.Add("The ID3 tag at the start was unreadable and was left off; the title and artist it held are lost.");
        if (damagedTag) notes.Add("A damaged tag at the end was left off.");
        if (rebuildInfo)
            notes.Add(found != null
                      ? found.Frames != total || found.Kind == "VBRI"
                        ? $"Its {found.Kind} header{(found.Frames >= 0 ? $" said {found.Frames:N0} frames" : "")}; it was rewritten for the {total:N0} frames there now, with a new seek table."
                        : $"Its {found.Kind} header was rewritten with a new seek table for where the frames now are."
                      : "This variable-bitrate MP3 had no seek header left; a new one was written so players show the right length and seek correctly.");
        notes.Add($"{total:N0} frames, {MediaRepair.Duration(seconds)} of sound.");

        bool looksRight = frames.Dropped == 0 && !frames.Truncated && !frames.Capped && !tagLost && !damagedTag
            && (frames.EndsAtEof || frames.EndsAtTag || found != null && found.Frames > 0 && total >= found.Frames * 0.99);
        string method = frames.Dropped > 0 ? "Frames Resynchronised" : frames.Truncated || unusedTail > 0 ? "Cut At The Last Whole Frame" : tagMoved || tagLost ? "Tag Repaired" : "Length Header Rewritten";
        return new Outcome(output, method, MediaRepair.Grade(looksRight), notes);
    }
}
