using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Repair.Video;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Audio;

/// <summary>
/// Rebuilds a damaged Audio Interchange File (AIFF or AIFC). The container is a sequence
/// of chunks, with the sound a single length-prefixed run somewhere in the middle.
///
/// THE OBSERVATION BEHIND THE DESIGN. Almost every damaged one of these files is <i>truncated
/// or minus its header</i>. The recorder writes the sound first and the two numbers that
/// describe it — the chunk size, the frame count — only when it closes the file, so a power
/// cut, a pulled card or a live image taken mid-recording leaves a file whose header says it
/// holds no sound at all, or none of the sound there is. The sizes are rebuilt from the sound
/// that is really there.
///
/// THE <c>COMM</c> CHUNK'S TEN-BYTE RATE. Its sample rate is an 80-bit extended float — 1
/// sign bit, 15 exponent bits, a 64-bit mantissa with its integer bit explicit.
/// <see cref="ReadExtended"/> decodes it, and <see cref="WriteExtended"/> writes one back
/// (44,100 → 40 0E AC 44 00 00 00 00 00 00).
///
/// HOW A HALF-WRITTEN FILE IS TOLD FROM A WELL-FORMED ONE. A clean file's <c>SSND</c> chunk
/// size is <c>frames × blockAlign</c> exactly; the size on a recording that never closed is
/// wrong, and is measured — but a file that is exactly right is never rewritten, so this
/// repairer never fires on one that works.
/// </summary>
public sealed class AiffRepairer : IFileRepairer
{
    public string Name => "AIFF Audio Repair";
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    private static readonly HashSet<string> Extensions = ["aif", "aiff", "aifc"];

    /// <inheritdoc />
    public bool Applies(RecoverableFile file) => MediaRepair.Applies(file, Extensions);

    public IReadOnlyList<RecoverableFile> Repair(Devices.ISectorReader reader, RecoverableFile file,
                                                 Func<int> nextId, CancellationToken cancellation) =>
        MediaRepair.Run(this, reader, file, nextId, cancellation, Rebuild);

    /// <summary>
    /// Bytes per frame and frames per sample block. A frame is one sample per channel; a
    /// compressed stream keeps its samples, a few hundred to a block. <c>(0, 0)</c> for
    /// anything this build does not know how to size, and the file is then not rebuilt.
    /// </summary>
    private static (int Block, int PerBlock) BlockOf(int channels, int bits, string compression) =>
        compression switch
        {
            "NONE" or "twos" or "sowt" or "raw " or "in24" or "in32" or "" =>
                (channels * ((bits + 7) / 8), 1),
            "fl32" or "FL32" => (channels * 4, 1),
            "fl64" or "FL64" => (channels * 8, 1),
            "ulaw" or "ULAW" or "alaw" or "ALAW" => (channels, 1),
            // IMA ADPCM: 4 bits a sample, so 64 samples of a channel are 34 bytes.
            "ima4" => (channels * 34, 64),
            _ => (0, 0),
        };

    /// <summary>
    /// The 80-bit extended float, big-endian: a sign bit, 15 biased exponent bits, and a
    /// 64-bit mantissa whose top bit is the integer part, written out. Zero for a mantissa
    /// of zero or an exponent out of any sensible range.
    /// </summary>
    internal static double ReadExtended(ReadOnlySpan<byte> b)
    {
        // The exponent is biased by 16,383. For 44,100 the bytes 40 0E give 0x400E − 16,383 = 15,
        // and the mantissa AC 44 00 … scaled by 2^(15 − 63) comes back to 0xAC44 = 44,100.
        int exponent = ((b[0] & 0x7F) << 8 | b[1]) - 16383;
        ulong mantissa = BinaryPrimitives.ReadUInt64BigEndian(b[2..]);
        if (mantissa == 0 || exponent is < -1000 or > 1000) return 0;
        return mantissa * Math.Pow(2, exponent - 63) * ((b[0] & 0x80) != 0 ? -1 : 1);
    }

    /// <summary>The inverse of <see cref="ReadExtended"/>.</summary>
    internal static byte[] WriteExtended(double value)
    {
        var b = new byte[10];
        // Zero and negative rates are written as ten zero bytes, which ReadExtended reads back as
        // 0.
        if (value <= 0) return b;
        int exponent = (int)Math.Floor(Math.Log2(value));
        // Dividing by 2^(exponent − 63) puts the value in [2^63, 2^64), so the integer bit lands
        // in the mantissa's top bit. For 44,100 the exponent is 15 and the mantissa is AC 44
        // followed by six zero bytes.
        ulong mantissa = (ulong)(value / Math.Pow(2, exponent - 63));
        b[0] = (byte)((exponent + 16383) >> 8 & 0x7F);
        b[1] = (byte)(exponent + 16383);
        BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(2), mantissa);
        return b;
    }

    /// <summary>Four printable characters — every chunk id an AIFF file has is.</summary>
    private static bool Printable(string id) => id is not null && id.All(c => c is >= ' ' and <= '~');

    /// <summary>A chunk as found ahead of a broken one: four id bytes, a big-endian size, its bytes.</summary>
    private readonly record struct Chunk(string Id, long Start, long Size)
    {
        /// <summary>
        /// The end counts the 8-byte id and size, then one pad byte when the size is odd. A chunk
        /// of size 5 at 100 ends at 114.
        /// </summary>
        public long End => Start + 8 + Size + (Size & 1);   // padded to a word
    }

    internal static Outcome? Rebuild(MediaReader media)
    {
        var head = media.Bytes(0, 12);
        if (head.Length < 12) return null;
        string form = Encoding.ASCII.GetString(head, 0, 4), kind = Encoding.ASCII.GetString(head, 8, 4);
        bool aifc = kind == "AIFC", started = form == "FORM" && (kind == "AIFF" || aifc);
        // Without a FORM header the file is still taken if the chunk where the first one should
        // be, at offset 12, reads COMM or FVER. That is a file whose first 12 bytes were lost but
        // whose layout was kept.
        if (!started && media.FourCC(12) is not ("COMM" or "FVER")) return null;
        // With no FORM header, an FVER chunk first is taken to mean AIFC.
        aifc = kind == "AIFC" || !started && media.FourCC(12) == "FVER";
        long end = media.ReadableEnd(0);
        var chunks = new List<Chunk>();        // what is going back: altered copies of these
        Chunk? comm = default, sound = default;
        long lost = 0, cursor = 12;
        // The cap of 4,096 chunks bounds the walk over a run of junk that happens to read as
        // chunks.
        for (int safety = 0; safety < 4096 && cursor + 8 <= end; safety++)
        {
            string id = media.FourCC(cursor);
            if (!Printable(id) || !media.U32BE(cursor + 4, out long size)) break;
            var found = new Chunk(id, cursor, size);
            if (id == "SSND")
            {
                sound = found;
                // SSND is taken before the end check below. A sound chunk whose declared size runs
                // past the readable end is still kept, and measured later.
                break;            // the sound ended it; what came before is the header
            }
            // Any other chunk that runs past the readable end stops the walk and is not carried
            // over.
            if (found.End > end) break;
            if (id == "COMM") comm = found;
            chunks.Add(found);
            cursor = found.End;
        }
        if (sound is null)
        {
            // The file was cut short, and the sound's own chunk header is the last thing
            // before the cut — which is exactly the damage this repairer is for. Find it
            // by its words instead, and offer what is there: the recorder wrote the samples
            // first and the length when it closed, so a session that never closed is a
            // complete recording with the two numbers missing.
            long ssnd = media.Find("SSND"u8, cursor, Math.Min(end, cursor + (8 << 20)));
            if (ssnd < 0 || !media.U32BE(ssnd + 4, out long ssize)) return null;
            if (comm is null)
            {
                // Or the format description itself was the damage — a recorder that
                // crashed before closing the chunk it was writing leaves the sound intact
                // and its <c>COMM</c> part-sent.
                long at = media.Find("COMM"u8, cursor, ssnd);
                // A recovered COMM is accepted only if its size is between 18 and 1,024 and it
                // ends before the sound.
                if (at >= 0 && media.U32BE(at + 4, out long csize) && csize is >= 18 and <= 1024 && at + 8 + csize <= ssnd)
                {
                    comm = new Chunk("COMM", at, csize);
                    chunks.Add(comm.Value);
                    // The unreadable bytes between the last good chunk and the recovered COMM
                    // count as lost.
                    lost += at - cursor;
                    cursor = comm.Value.End;
                }
            }
            // For a found SSND this adds the gap still left between the cursor and the sound.
            lost += ssnd - cursor;   // what was there and does not read at all
            sound = new Chunk("SSND", ssnd, ssize);
        }

        // The sound. An SSND chunk is an 8-byte offset and block size, then the samples.
        if (!media.U32BE(sound.Value.Start + 8, out long dataOffset)) return null;
        // An offset over 1 MiB is taken as zero, so the samples are read straight after the
        // 16-byte head.
        if (dataOffset > 1 << 20) dataOffset = 0;        // not a real alignment
        long soundStart = sound.Value.Start + 16 + dataOffset;
        long avail = Math.Max(0, end - soundStart);
        // The SSND size covers the 8 offset and block-size bytes plus the offset itself. A size of
        // 1,008 with offset 0 declares 1,000 sample bytes.
        long declared = sound.Value.Size - 8 - dataOffset;
        // A zero size or one larger than what is readable is replaced by the readable length. A
        // right size shorter than the file is kept.
        bool lengthTrusted = declared > 0 && declared <= avail;   // never cut what is there
        long soundLength = lengthTrusted ? declared : avail;

        int channels = 0, bits = 0; long frames = 0; double rate = 0;
        string compression = "";
        byte[] commPayload = [];
        if (comm is not null)
        {
            commPayload = media.Bytes(comm.Value.Start + 8, (int)Math.Min(comm.Value.Size, 1024));
            if (commPayload.Length >= 18)
            {
                channels = BinaryPrimitives.ReadUInt16BigEndian(commPayload);
                frames = BinaryPrimitives.ReadUInt32BigEndian(commPayload.AsSpan(2));
                bits = BinaryPrimitives.ReadUInt16BigEndian(commPayload.AsSpan(6));
                rate = ReadExtended(commPayload.AsSpan(8, 10));
                // Only an AIFC COMM carries a compression type, at payload bytes 18 to 21.
                if (aifc && commPayload.Length >= 22) compression = Encoding.ASCII.GetString(commPayload, 18, 4);
            }
        }
        bool formatSane = channels is >= 1 and <= 64 && bits is >= 1 and <= 64 && rate is >= 1000 and <= 1e7;
        var (blockBytes, perBlock) =
            formatSane ? BlockOf(channels, bits, compression) : (0, 0);
        bool guessed = false;
        if (!formatSane)
        {
            // No <c>COMM</c> at all, or one whose numbers are nonsense — and the sound still
            // there. If the samples read cleanly as 16-bit stereo, that is assumed, at 44,100
            // samples a second; a file recorded at another rate plays at the wrong speed and
            // is <i>said</i> to be a guess.
            bool swapped = compression == "sowt";
            // sowt samples are little-endian, and every other type is checked as big-endian.
            if (!PcmGuess.Fits16BitStereo(media, soundStart, soundLength, bigEndian: !swapped)) return null;
            blockBytes = 4; perBlock = 1; rate = 44_100; bits = 16; channels = 2;
            // A plain AIFF carries no compression type.
            if (!aifc) compression = "";
            guessed = true;
        }
        // This is reached when BlockOf gave (0, 0) for a compression type it does not size.
        if (blockBytes == 0) return null;               // compressed, and the numbers do not say what it is

        // The sound is trimmed to whole blocks. 1,003 bytes at 4 a frame keep 1,000.
        long soundMax = soundLength - soundLength % blockBytes;
        bool soundShort = soundMax != soundLength; soundLength = soundMax;
        if (soundLength <= 0) return null;
        // For ima4 stereo a block is 68 bytes, so 680 bytes make 10 blocks, which is 640 frames.
        long realFrames = soundLength / blockBytes * perBlock;

        // The header chunk: the file's own if it had one (rebuilt, since its frame counts are
        // wrong too), or a fresh one.
        byte[] Comm()
        {
            // A fresh COMM is at least 18 bytes, or 24 for AIFC so that the compression type fits.
            int b = Math.Max(commPayload.Length, aifc ? 24 : 18);
            // A COMM that was read keeps its own declared size, so bytes past the first 18, such
            // as the compression name, are carried over.
            if (!guessed && comm is not null) b = (int)Math.Max(comm.Value.Size, 18);
            var c = new byte[b];
            commPayload.AsSpan(0, Math.Min(commPayload.Length, b)).CopyTo(c);
            BinaryPrimitives.WriteUInt16BigEndian(c, (ushort)channels);
            BinaryPrimitives.WriteUInt32BigEndian(c.AsSpan(2), (uint)Math.Min(realFrames, uint.MaxValue));
            BinaryPrimitives.WriteUInt16BigEndian(c.AsSpan(6), (ushort)bits);
            WriteExtended(rate).CopyTo(c, 8);
            // A guessed AIFC header is labelled as uncompressed to match the assumed 16-bit PCM,
            // unless its samples were checked as little-endian (sowt), which keeps its own tag.
            if (aifc && guessed && compression != "sowt") "NONE"u8.CopyTo(c.AsSpan(18));   // the uncompressed tag
            // An odd payload gets a pad byte, which the size word below does not count.
            var chunk = new byte[8 + b + (b & 1)];
            "COMM"u8.CopyTo(chunk);
            BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(4), (uint)b);
            c.CopyTo(chunk, 8);
            return chunk;
        }

        // What came after the sound, when the damage was in the middle — carried over, until
        // something that is not a chunk is met.
        var after = new List<Chunk>();
        long strayEnd = 0;
        // Chunks after the sound are looked for only when the sound's declared length was right
        // and whole. Otherwise the sound's end is not known.
        if (lengthTrusted && !soundShort)
        {
            // The pad byte after an odd-sized sound chunk is skipped.
            long at = soundStart + soundLength + (sound.Value.Size & 1);
            for (int safety = 0; safety < 1024 && at + 8 <= end; safety++)
            {
                string id = media.FourCC(at);
                // A second SSND ends the walk, so only one sound chunk is written.
                if (!Printable(id) || !media.U32BE(at + 4, out long size) || id == "SSND") break;
                var c = new Chunk(id, at, size);
                if (c.End > end) break;
                after.Add(c);
                at = c.End;
            }
            // Whatever did not read as a chunk after the sound's own ending is left off
            // rather than kept: a trailer the header was never told about is not part of
            // the file.
            strayEnd = Math.Max(0, end - at);
            if (strayEnd > 0)
            {
                var raw = media.Bytes(at, (int)Math.Min(strayEnd, 65_536));
                // A zero tail is dropped only if it fits in the 64 KiB read and every byte is
                // zero. A longer tail is kept as stray.
                if (raw.Length == strayEnd && raw.All(b => b == 0))
                    strayEnd = 0;        // a tail of zeros is the media's, not the song's
            }
        }

        // Assemble. The header chunks come first, then the sound with its length
        // re-declared, then what came after, at their own lengths.
        long soundChunk = 8 + dataOffset + soundLength;       // the offset words + the samples
        var at0 = new Rebuilt();
        // "AIFF" or "AIFC", to match what the sound says it is.
        var formHead = new byte[12];
        "FORM"u8.CopyTo(formHead);
        Encoding.ASCII.GetBytes(aifc ? "AIFC" : "AIFF").CopyTo(formHead, 8);
        // The size word is still zero here and is filled in below once the whole length is known.
        at0.Reserve(formHead);
        // With no COMM found, a fresh one goes first so that it comes ahead of the sound.
        if (comm is null) at0.Write(Comm());              // ahead of the sound, where it belongs
        foreach (var c in chunks)
        {
            if (c.Id == "COMM") at0.Write(Comm());
            else at0.Copy(c.Start, c.End - c.Start);      // anything else, as it was
        }
        var soundHead = new byte[16];
        "SSND"u8.CopyTo(soundHead);
        BinaryPrimitives.WriteUInt32BigEndian(soundHead.AsSpan(4), (uint)soundChunk);
        BinaryPrimitives.WriteUInt32BigEndian(soundHead.AsSpan(8), (uint)dataOffset);
        // The block-size word is copied when it is readable and stays zero otherwise.
        if (media.U32BE(sound.Value.Start + 12, out long block))
            BinaryPrimitives.WriteUInt32BigEndian(soundHead.AsSpan(12), (uint)block);
        at0.Write(soundHead);
        at0.Copy(sound.Value.Start + 16, dataOffset + soundLength);
        // An odd sound chunk gets its pad byte so that the chunks after it start on a word.
        if ((soundChunk & 1) != 0) at0.Write([0]);
        foreach (var c in after) at0.Copy(c.Start, c.End - c.Start);
        long formSize = at0.Length - 8;
        // FORM sizes are 32-bit, so a longer result is not written.
        if (formSize > uint.MaxValue) return null;
        BinaryPrimitives.WriteUInt32BigEndian(formHead.AsSpan(4), (uint)formSize);

        // Already right, in the ways that matter: the header's overall size was right, the
        // sound's length was right, the format description was there and said what the
        // samples are, and nothing was lost or left off.
        bool headerIntact = started && formSize == BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4));
        // Returning null leaves a file that is already right untouched.
        if (headerIntact && lengthTrusted && !soundShort && !guessed && frames == realFrames && lost == 0 && strayEnd == 0)
            return null;

        var notes = new List<string>();
        double seconds = realFrames / Math.Max(1.0, rate);
        if (!lengthTrusted)
            notes.Add(declared <= 0
                ? "Reconstructed: the recording was never closed — its header said it held no sound. Its sizes were set to the sound really there."
                : $"Reconstructed: the file was cut short — its header promised {MediaRepair.Size(declared)} of sound, but only {MediaRepair.Size(avail)} is there. " +
                  "Its sizes and frame count were set to what is there; the end of the recording is missing.");
        else if (frames != realFrames && !guessed) notes.Add($"Its frame count said {frames:N0}; it was set to the {realFrames:N0} really there.");
        else if (!headerIntact) notes.Add("The file's overall size in its header was wrong; it was set to the real size.");
        if (soundShort) notes.Add("It ended part-way through a sample; it now ends on the last whole one.");
        if (guessed)
            notes.Add("Its format description (COMM) was lost. The samples read cleanly as " +
                      "16-bit stereo, so that was assumed, at 44,100 samples a second — if " +
                      "it plays too fast or too slow, it was recorded at another rate.");
        if (lost > 0) notes.Add(MediaRepair.Size(lost) + " of damaged header chunks were left out.");
        if (strayEnd > 0) notes.Add(MediaRepair.Size(strayEnd) + " past the end its header gives were not part of it and were left off.");
        notes.Add(MediaRepair.Duration(seconds) + " of sound" + (guessed ? " (at the assumed rate)" : "") + ".");
        string how = guessed ? "Format Assumed From The Samples" : lengthTrusted ? "Header Corrected" : "Sizes Rebuilt From The Sound";
        return new Outcome(at0, how,
            MediaRepair.Grade((lengthTrusted && !soundShort || declared <= 0) && !guessed), notes);
    }
}

/// <summary>
/// ID3v2 metadata at the front of an audio file, and the tags some files carry at their end.
/// </summary>
internal static class AudioTags
{
    /// <summary>
    /// The start of the ID3v2 block framing the metadata ahead of the sound, if the
    /// file opens with one: whether it is present, where its declared end is, where
    /// its frames end, and its version.
    /// </summary>
    internal readonly record struct Id3Start(bool Present, long DeclaredEnd, long FramesEnd,
                                             int Version);

    /// <summary>
    /// On a file with no ID3v2 head at all: not present, version 0. For a tagged file the
    /// version is the tag's, or 3 when its version byte is out of range.
    /// </summary>
    internal static Id3Start ReadId3(MediaReader media)
    {
        var head = media.Bytes(0, 10);
        if (head.Length < 10 || head[0] != 'I' || head[1] != 'D' || head[2] != '3')
            return new Id3Start(false, 0, 0, 0);
        int version = head[3] is >= 2 and <= 4 ? head[3] : 3;
        // A tag whose four size bytes are not all below 128 is not a SyncSafe size —
        // those are the audio bytes after a bogus header. Its size is not trusted; the
        // scan below finds the real metadata instead.
        bool sane = (head[6] | head[7] | head[8] | head[9]) < 128 && head[3] is >= 2 and <= 4;
        long declared = sane
            ? (long)(10UL + ((ulong)head[6] << 21 | (ulong)head[7] << 14 | (ulong)head[8] << 7 | head[9]))
                  + (version == 4 && (head[5] & 16) != 0 ? 10 : 0)
            : -1;
        // An untrusted size is replaced by a scan limit of 64 MiB or the file's end.
        long declaredEnd = declared > 0 ? Math.Min(declared, media.End) : Math.Min(media.End, 64L << 20);
        long position = 10;
        if ((head[5] & 64) != 0 && version >= 3)     // extended header
        {
            var ext = media.Bytes(10, 4);
            if (ext.Length == 4)
            {
                // A v4 extended header size is SyncSafe and counts itself. A v3 size leaves out
                // its own 4 bytes, hence the + 4.
                long n = version == 4
                    ? (long)((ulong)(ext[0] & 0x7F) << 21 | (ulong)(ext[1] & 0x7F) << 14
                           | (ulong)(ext[2] & 0x7F) << 7 | (ulong)(ext[3] & 0x7F))
                    : BinaryPrimitives.ReadUInt32BigEndian(ext) + 4;
                // An extended header outside 6 bytes to 1 MiB is not skipped.
                if (n is >= 6 and < (1 << 20)) position += n;
            }
        }
        // Version 2 frames have 3-character ids and 6-byte headers.
        int header = version == 2 ? 6 : 10, idLength = version == 2 ? 3 : 4;
        for (int safety = 0; safety < 100_000 && position + header <= declaredEnd; safety++)
        {
            var f = media.Bytes(position, header);
            if (f.Length < header) break;
            bool id = true;
            for (int i = 0; i < idLength; i++)
                id &= f[i] is >= (byte)'0' and <= (byte)'9'
                          or >= (byte)'A' and <= (byte)'Z';
            // Padding zeros fail the id test, so the walk stops where the frames stop.
            if (!id) break;
            long size = version == 2
                ? f[3] << 16 | f[4] << 8 | f[5]
                : version == 3
                    ? BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(4))
                    : (f[4] | f[5] | f[6] | f[7]) < 128
                        ? (long)((ulong)f[4] << 21 | (ulong)f[5] << 14 | (ulong)f[6] << 7 | f[7])
                        : BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(4));
            // A zero size or a frame running past the declared end stops the walk.
            if (size <= 0 || position + header + size > declaredEnd) break;
            position += header + size;
        }
        // FramesEnd can fall before DeclaredEnd when the tag is padded. On an untrusted size
        // DeclaredEnd is −1.
        return new Id3Start(true, declared, position, version);
    }

    /// <summary>
    /// A fresh ID3v2 header for a tag body of the given length: the version byte and the
    /// extended-header flag are carried over from the file's own header.
    /// </summary>
    internal static byte[] Id3Header(MediaReader media, long bodyLength)
    {
        var head = media.Bytes(0, 10);
        int version = head.Length >= 4 && head[3] is >= 2 and <= 4 ? head[3] : 3;
        // Only the extended-header flag, 0x40, is kept. All other flags are cleared.
        byte flags = head.Length >= 6 ? (byte)(head[5] & 0x40) : (byte)0;
        return
        [
            (byte)'I', (byte)'D', (byte)'3', (byte)version, 0, flags,
            (byte)(bodyLength >> 21 & 0x7F), (byte)(bodyLength >> 14 & 0x7F),
            (byte)(bodyLength >> 7 & 0x7F), (byte)(bodyLength & 0x7F)
        ];
    }

    /// <summary>
    /// Metadata at the <i>end</i> of the file — an <c>APETAGEX</c> block and a
    /// <c>TAG</c> (id3v1) block — and the length of what is found at <paramref name="at"/>.
    /// </summary>
    internal static long TailTag(MediaReader media, long at)
    {
        long end = 0, ape = ApeTag(media, at);
        if (ape > 0) end = ape;
        // An id3v1 block is looked for straight after any ape tag, or at the given position when
        // there is none.
        if (IsId3v1(media, at + end)) end += 128;
        return end;
    }

    /// <summary>A tail tag's start: <c>TAG</c>, an ape tag, or lyrics.</summary>
    internal static bool LooksLikeTail(MediaReader media, long at) =>
        media.Matches(at, "TAG"u8) || media.Matches(at, "APETAGEX"u8) || media.Matches(at, "LYRICSBEGIN"u8);

    private static bool IsId3v1(MediaReader media, long at)
    {
        var tag = media.Bytes(at, 128);
        if (tag.Length < 128 || tag[0] != 'T' || tag[1] != 'A' || tag[2] != 'G') return false;
        for (int i = 3; i < 97; i++)       // title/artist/album are padded text
            if (tag[i] is < 0x20 and not 0 and not 0x0A) return false;
        return true;
    }

    private static long ApeTag(MediaReader media, long at)
    {
        var header = media.Bytes(at, 32);
        if (header.Length < 32 || !header.AsSpan(0, 8).SequenceEqual("APETAGEX"u8)) return 0;
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
        uint size = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20));
        if (version is not (1000 or 2000) || size < 32 || size > 16 << 20) return 0;
        // Without bit 29 the size counts only the items and the 32-byte footer, not the header.
        long whole = (flags & (1u << 29)) != 0 ? 32 + size : size;   // flag bit 29: the 32-byte header counts too
        // The block counts only if all of it is readable and it ends with an APETAGEX footer.
        return media.Has(at + whole) && media.Matches(at + whole - 32, "APETAGEX"u8) ? whole : 0;
    }
}
