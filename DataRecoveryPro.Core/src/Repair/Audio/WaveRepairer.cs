using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Repair.Video;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Audio;

/// <summary>
/// WAV — the format that says, at the top, how many bytes follow — and BWF, its recording-studio edition (the same layout, with a
/// field of metadata before the audio).
/// <para>
/// Which is the whole list of the ways a recording dies in this format: the <c>RIFF</c> field is the byte count of the file
/// <i>minus eight</i>, so when a recorder never closes the file the field still holds whatever it held while recording — cut short,
/// zero, <c>0xFFFFFFFF</c> — while the <c>data</c> chunk holds the sound that was written. The audio is intact and
/// every player refuses it, because it stops looking one header field from the end. And "over 4 GB" has no correct form: a WAV whose
/// size won't fit in one is <b>RF64</b>, and a tool that writes plain <c>RIFF</c> with a clamped number produces a file that is
/// believed as far as 4.29 GB and then ends.
/// </para>
/// <para>
/// So this rebuilds the end: the chunks are replayed, the <b>used</b> sound is taken to the last whole sample — <c>data</c> is given the
/// <i>floor</i> as its size — sizes are written from what is really there, recognisable chunks after the sound are kept, and whatever
/// follows them comes off. A format chunk whose redundant fields disagree is corrected from its channels and bits; one that is gone is
/// assumed to be 16-bit stereo at 44.1 kHz only if the sound reads cleanly that way, and otherwise the file is refused rather than
/// given a guess.
/// </para>
/// </summary>
public sealed class WaveRepairer : IFileRepairer
{
    /// <summary>Name.</summary>
    public string Name => "WAV Audio Repair";

    static readonly HashSet<string> Extensions = new() { "wav", "wave", "bwf", "rf64" };

    /// <summary>Extensions.</summary>
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    /// <inheritdoc />
    public bool Applies(RecoverableFile file) => MediaRepair.Applies(file, Extensions);

    /// <summary>
    /// Repair.
    /// </summary>
    /// <param name="reader">Reader.</param>
    /// <param name="file">File.</param>
    /// <param name="nextId">Next id.</param>
    /// <param name="cancellation">Cancellation.</param>
    /// <returns>A read-only list of results.</returns>
    public IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation)
        => MediaRepair.Run(this, reader, file, nextId, cancellation, Rebuild);

    /// <summary>The fields that describe how the sound is stored.</summary>
    /// <param name="Tag">Tag.</param>
    /// <param name="Channels">Channels.</param>
    /// <param name="Rate">Rate.</param>
    /// <param name="BytesPerSecond">Bytes Per Second.</param>
    /// <param name="BlockAlign">Block Align.</param>
    /// <param name="Bits">Bits.</param>
    internal readonly record struct Format(int Tag, int Channels, long Rate, long BytesPerSecond, int BlockAlign, int Bits)
    {
        /// <summary>Valid.</summary>
        public bool Valid => Tag != 0 && Channels is >= 1 and <= 64 && Rate is >= 1000 and <= 10_000_000 && BlockAlign is >= 1 and <= 65_535;
        /// <summary>True when PCM.</summary>
        public bool IsPcm => Tag is 1 or 3 or 0xFFFE && Bits is >= 8 and <= 64;
        /// <summary>PCM Block.</summary>
        public int PcmBlock => Channels * ((Bits + 7) / 8);
    }

    /// <summary>
    /// Read format.
    /// </summary>
    /// <param name="payload">Payload.</param>
    /// <returns>A result.</returns>
    internal static Format ReadFormat(byte[] payload)
        => payload.Length < 16 ? default : new(
            BinaryPrimitives.ReadUInt16LittleEndian(payload), BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(2)),
            BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(4)), BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(8)),
            BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(12)), BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(14)));

    /// <summary>FourCC names are four printable ASCII characters; anything else means we're reading the wrong place.</summary>
    static bool Printable(string? id) => id is not null && id.All(c => c is >= (char)0x20 and <= (char)0x7E);

    static byte[] FourCC(string id) => Encoding.ASCII.GetBytes(id);

    internal static Outcome? Rebuild(MediaReader media)
    {
        var head = media.Bytes(0, 12);
        if (head.Length < 12) return null;

        string magic = Encoding.ASCII.GetString(head, 0, 4);
        // A file is headerless unless it has both a known magic ("RIFF", "RF64" or "BW64") and
        // "WAVE" at offset 8.
        bool headerless = Encoding.ASCII.GetString(head, 8, 4) != "WAVE" || magic is not ("RIFF" or "RF64" or "BW64");
        if (headerless)
        {
            // If a known chunk id still sits at offset 12, the header is only damaged, so the
            // chunk walk below is used instead of rebuilding from raw sound.
            var inner = media.FourCC(12);
            // The same job for a WAV whose start is gone: not a "RIFF" with a damaged header but raw PCM — the content reads as
            // 16-bit stereo sound at some rate — so it wears one, at 44.1 kHz.
            if (inner is not ("fmt " or "JUNK" or "bext" or "ds64" or "LIST")) return Headerless(media);
        }
        bool big = magic is "RF64" or "BW64";
        long fileEnd = media.ReadableEnd(0);

        var chunks = new List<Chunk>();
        Chunk? format = null, data = null;
        ulong directSize = 0, riffData64 = 0;
        long pos = 12;
        bool brokenScan = false;

        // The 4,096-chunk limit keeps a looping or garbage chunk list from running without end.
        for (int i = 0; i < 4096 && pos + 8 <= fileEnd; i++)
        {
            var id = media.FourCC(pos);
            if (!Printable(id) || !media.U32LE(pos + 4, out long declared)) { brokenScan = true; break; }
            var c = new Chunk(id, pos, declared);
            // Once "data" is found the walk stops, because chunks after the sound are handled
            // separately as the appendix.
            if (id == "data") { data = c; break; }               // the rest of the file is the sound, not chunks
            // A size that runs past the readable end means the walk stops here. The chunks before
            // it are kept, and the search for "data" below begins at this chunk.
            if (c.End > fileEnd) { brokenScan = true; break; }    // its size is wrong, which says nothing about what follows
            if (id == "fmt ") format = c;
            // A ds64 body needs at least 28 bytes. Its first two 64-bit fields are the RIFF size
            // and the data size.
            if (id == "ds64" && declared >= 28 && media.U64LE(pos + 8, out riffData64)) media.U64LE(pos + 16, out directSize);
            chunks.Add(c);
            pos = c.End;
        }

        long lostStart = 0;
        if (data is not { } db)
        {
            // The chunk list is wrong past some point. Look for "data" after that point.
            long at = media.Find("data"u8.ToArray(), pos, Math.Min(fileEnd, pos + 8L * 1024 * 1024));
            // The search covers at most 8 MB past the damage. When the header was never
            // recognised, the file is treated as headerless sound instead of being refused.
            if (at < 0 || !media.U32LE(at + 4, out long inline)) return headerless ? Headerless(media) : null;
            // The chunk list is usually right as far as it goes and is damaged only at its end, or in one chunk that still has a
            // known size. So keep it and add at most the format chunk we could find this way — not by handing the whole scan kept so
            // far to the chunk walk, which on a damaged file could meet a declared size that is wrong enough to step over "fmt "
            // and read the PCM bytes themselves as the format description.
            if (format is null && media.Find("fmt "u8.ToArray(), pos, at) is var at2 and >= 0
                && media.U32LE(at2 + 4, out long f2) && f2 is >= 16 and <= 256 && at2 + 8 + f2 <= at)
            {
                format = new Chunk("fmt ", at2, f2);
                chunks.Add(format.Value);
                // The bytes skipped before the recovered format chunk, and the bytes between it
                // and "data", are counted as left out, so the report gives their total.
                lostStart += at2 - pos;
                pos = format.Value.End;
            }
            lostStart += at - pos;
            data = new Chunk("data", at, inline);
        }

        long soundStart = data.Value.Start + 8;
        long soundSpace = Math.Max(0, fileEnd - soundStart);
        long claimed = data.Value.Size;
        // In RF64 the data size field holds 0xFFFFFFFF, and the real length is the 64-bit value
        // read from ds64, which is capped so the cast to long cannot overflow.
        if (big && claimed == uint.MaxValue && directSize > 0) claimed = (long)Math.Min(directSize, long.MaxValue);
        // A claim is believed only if it is non-zero and fits in what is readable. Plain RIFF
        // never has a 0xFFFFFFFF size, so there that value marks an unclosed recording, not a
        // length.
        bool claimTrusted = claimed > 0 && claimed <= soundSpace && (claimed != uint.MaxValue || big);
        long used = claimTrusted ? claimed : soundSpace;

        var fmt = format is { } fc ? ReadFormat(media.Bytes(fc.Start + 8, (int)Math.Min(fc.Size, 64))) : default;
        bool formatAssumed = false;
        bool formatCorrected = false;
        if (!fmt.Valid)
        {
            // No format description. Was this a WAVE that lost it early — in which case the sound's own samples read cleanly and the
            // answer is the ordinary one — or a WAV whose start is gone entirely (an overwritten or wiped file), which was judged at the
            // top and never arrives here? What is left here is a header whose format chunk is gone, and the same
            // test answers it: if the used region consists of smooth 16-bit stereo samples, it was 16-bit stereo, and 44.1 kHz is the
            // best this format can say. If it doesn't fit, this is refused rather than dressed up.
            if (!PcmGuess.Fits16BitStereo(media, soundStart, used, bigEndian: false)) return null;
            fmt = new Format(1, 2, 44_100, 176_400, 4, 16);
            formatAssumed = true;
        }
        else if (fmt.IsPcm && (fmt.BlockAlign != fmt.PcmBlock || fmt.BytesPerSecond != fmt.Rate * fmt.PcmBlock))
        {
            // The block alignment and byte rate are redundant fields, and damage that zeroes one usually left the others alone —
            // which then disagree with the two channel/bit-depth fields. A player that trusts the wrong one of each pair stops;
            // worked out from the fields they are derived from, the result is simply what the file means.
            fmt = fmt with { BlockAlign = fmt.PcmBlock, BytesPerSecond = fmt.Rate * fmt.PcmBlock };
            formatCorrected = true;
        }

        // The sound is cut down to whole blocks, which is the floor: 1,003 bytes with a block
        // align of 4 give 1,000 bytes.
        long usableBytes = used - (used % fmt.BlockAlign);
        bool cutMidSample = usableBytes != used;
        used = usableBytes;
        if (used <= 0) return null;

        // The appendix after the sound, when the sound is a whole number of samples: anything before the damage that is recognisable
        // stays, and a run of zeros and nothing else past that point is the end.
        var appendix = new List<Chunk>();
        // A chunk of odd size is followed by one pad byte, so the first chunk after the sound
        // starts at the next even offset: 1,001 bytes of sound put it at soundStart + 1,002.
        long recognised = soundStart + used + (used & 1);
        long appendixBytes = 0;
        // After the sound, chunks are looked for only when the data size was believed and ended on
        // a whole sample. Otherwise the sound's end is a guess, and what follows it cannot be
        // located.
        if (claimTrusted && !cutMidSample)
        {
            pos = recognised;
            for (int i = 0; i < 1024 && pos + 8 <= fileEnd; i++)
            {
                var id = media.FourCC(pos);
                if (!Printable(id) || !media.U32LE(pos + 4, out long size) || id == "data") break;
                var c = new Chunk(id, pos, size);
                if (c.End > fileEnd) break;
                appendix.Add(c);
                pos = c.End;
            }
            appendixBytes = Math.Max(0, fileEnd - pos);
            if (appendixBytes > 0)
            {
                var stray = media.Bytes(pos, (int)Math.Min(appendixBytes, 64 * 1024));
                // Zeros after the last chunk count as padding and are not reported. This applies
                // only when the whole tail, 64 KB or less, was read and every byte is zero.
                if (stray.Length == appendixBytes && stray.All(b => b == 0)) appendixBytes = 0;
            }
        }

        // The size counts everything after the first eight bytes: "WAVE", the kept chunks without
        // any old ds64, the data header, the sound with its pad, and the appendix. The ds64 is
        // left out because it is rewritten only when RF64 is chosen.
        long newSize = 4 + chunks.Where(c => c.Id != "ds64").Sum(c => c.Id == "fmt " && (formatAssumed || formatCorrected) ? FormatChunk(media, c, fmt).Length : c.End - c.Start) + 8 + used + (used & 1) + appendix.Sum(c => c.End - c.Start);
        // A format chunk that is written new, where none existed, counts toward the size as well.
        if (formatAssumed && !chunks.Any(c => c.Id == "fmt ")) newSize += FormatChunk(media, null, fmt).Length;
        // Choosing RF64 adds a 36-byte ds64 chunk, so the check adds those bytes to the file size
        // before comparing with the 32-bit limit.
        bool useRf64 = big || newSize + 8 + 28 > uint.MaxValue;
        // For RF64 the 36 ds64 bytes sit after the "WAVE" tag and count toward the file size as
        // well.
        long newFileSize = 8 + newSize + (useRf64 ? 36 : 0);

        uint declaredRiffSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4));
        // For RF64 the sizes count as right only when a ds64 was present and held the matching
        // RIFF size.
        bool sizesSound = !headerless && (useRf64 ? (long)riffData64 == newFileSize - 8 && chunks.Any(c => c.Id == "ds64") : declaredRiffSize == newFileSize - 8);
        bool soundSound = claimTrusted && claimed == used;
        if (sizesSound && soundSound && !formatAssumed && !formatCorrected && lostStart == 0 && !brokenScan && appendixBytes == 0)
        {
            // A file with nothing to correct is not rewritten. The exception is RF64 whose ds64
            // data size disagrees with the used sound; that file is still rebuilt.
            if (!useRf64 || (long)directSize == used) return null;
        }

        var rebuilt = new Rebuilt();
        var riff = new byte[12];
        FourCC(useRf64 ? "RF64" : "RIFF").CopyTo(riff, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(riff.AsSpan(4), useRf64 ? uint.MaxValue : (uint)(newFileSize - 8));
        "WAVE"u8.CopyTo(riff.AsSpan(8));
        rebuilt.Write(riff);
        if (useRf64)
        {
            var ds64 = new byte[36];
            "ds64"u8.CopyTo(ds64);
            BinaryPrimitives.WriteUInt32LittleEndian(ds64.AsSpan(4), 28);
            BinaryPrimitives.WriteUInt64LittleEndian(ds64.AsSpan(8), (ulong)(newFileSize - 8));
            BinaryPrimitives.WriteUInt64LittleEndian(ds64.AsSpan(16), (ulong)used);
            // The third ds64 field is the sample count, the number of frames: 176,400 bytes with a
            // block align of 4 give 44,100.
            BinaryPrimitives.WriteUInt64LittleEndian(ds64.AsSpan(24), (ulong)(used / fmt.BlockAlign));
            rebuilt.Write(ds64);
        }
        bool formatWritten = false;
        foreach (var c in chunks)
        {
            if (c.Id == "ds64") continue;                       // replaced above
            // The format chunk is rewritten only when the format was assumed or corrected. In
            // every other case its original bytes are copied.
            if (c.Id == "fmt " && (formatAssumed || formatCorrected)) { rebuilt.Write(FormatChunk(media, c, fmt)); formatWritten = true; continue; }
            rebuilt.Copy(c.Start, c.End - c.Start);
        }
        // When the format was assumed and no "fmt " chunk existed, one is written before "data" so
        // that readers find it first.
        if (!formatWritten && formatAssumed) rebuilt.Write(FormatChunk(media, null, fmt));
        var dataHeader = new byte[8];
        "data"u8.CopyTo(dataHeader);
        BinaryPrimitives.WriteUInt32LittleEndian(dataHeader.AsSpan(4), useRf64 ? uint.MaxValue : (uint)used);
        rebuilt.Write(dataHeader);
        rebuilt.Copy(soundStart, used);
        // A pad byte keeps the next chunk on an even offset, matching the pad already counted in
        // newSize.
        if ((used & 1) != 0) rebuilt.Write(new byte[] { 0 });
        foreach (var c in appendix) rebuilt.Copy(c.Start, c.End - c.Start);

        var caveats = new List<string>();
        double seconds = (double)used / Math.Max(1, fmt.BytesPerSecond);

        if (!claimTrusted) caveats.Add(claimed is 0 or uint.MaxValue
            ? $"Reconstructed: the recording was never closed — its header still said {(claimed == 0 ? "it held no sound, so players opened it as empty. " : "it was being recorded, with no length. ")}Its sizes were set to the sound that is really there."
            : $"Reconstructed: the file was cut short — its header promised {MediaRepair.Size(claimed)} of sound, but only {MediaRepair.Size(soundSpace)} is there. Its sizes were set to what is there; the end of the recording is missing.");
        else if (!sizesSound) caveats.Add("The file's overall size in its header was wrong; it was set to the real size.");
        if (cutMidSample) caveats.Add("It ended part-way through a sample; it now ends on the last whole one.");
        if (formatAssumed) caveats.Add("Its format description was lost. The samples read cleanly as 16-bit stereo, so that was assumed, at 44,100 samples a second — if it plays too fast or too slow, it was recorded at another rate.");
        if (formatCorrected) caveats.Add("Its format description disagreed with itself (block size or byte rate); the values were corrected from its channels and bits.");
        if (lostStart > 0) caveats.Add($"{MediaRepair.Size(lostStart)} of damaged header chunks were left out.");
        if (appendixBytes > 0) caveats.Add($"{MediaRepair.Size(appendixBytes)} past the end its header gives were not part of it and were left off.");
        if (useRf64 && !big) caveats.Add("It is over 4 GB, so it is written as RF64, the form of WAV that can say so.");
        caveats.Add($"{MediaRepair.Duration(seconds)} of sound{(formatAssumed ? " (at the assumed rate)" : "")}.");

        // Sizes rebuilt from an unclosed recording's 0 or 0xFFFFFFFF still count as complete,
        // since the sound itself was all there. A cut-short file or an assumed format does not.
        bool complete = (claimTrusted && !cutMidSample || claimed is 0 or uint.MaxValue) && !formatAssumed;
        string? note = formatAssumed ? "Format Assumed From The Samples" : !claimTrusted ? "Sizes Rebuilt From The Sound" : "Header Corrected";
        return new(rebuilt, note, MediaRepair.Grade(complete), caveats);
    }

    /// <summary>Puts a 16-bit stereo, 44.1 kHz header in front of sound whose own header is gone, when the content reads cleanly that way.</summary>
    static Outcome? Headerless(MediaReader media)
    {
        // Raw PCM under no header at all — an overwritten or wiped WAV: 16-bit stereo reads cleanly as a continuous signal
        // (anything else is refused), and a header — "RIFF", the size, "WAVE" — goes in front at 44,100 samples a second.
        // The first moment of the recording clicks, where the old header's bytes stood on the sound; every sample after is exact.
        long fileEnd = media.ReadableEnd(0);
        // The sound is tried from byte 0 and then from byte 1, so a wiped start that leaves the
        // samples one byte off their 16-bit boundary can still read cleanly on the second pass.
        for (int expand = 0; expand < 2; expand++)
        {
            // Operator precedence makes this (fileEnd - expand) & ~3: with 4-byte frames, an end
            // of 1,000,003 at expand 1 gives 1,000,002, rounded down to 1,000,000 bytes of sound.
            long sound = fileEnd - expand & ~3L;
            // The RIFF size field holds 36 + sound, 12 + 24 + 8 header bytes less the first 8, so
            // sound past about 4 GB cannot be described here and is refused.
            if (36 + sound > uint.MaxValue) return null;
            if (!PcmGuess.Fits16BitStereo(media, expand, sound, bigEndian: false)) continue;
            var format = new Format(1, 2, 44_100, 176_400, 4, 16);
            var rebuilt = new Rebuilt();
            var riff = new byte[12];
            "RIFF"u8.CopyTo(riff);
            BinaryPrimitives.WriteUInt32LittleEndian(riff.AsSpan(4), (uint)(36 + sound));
            "WAVE"u8.CopyTo(riff.AsSpan(8));
            rebuilt.Write(riff);
            rebuilt.Write(FormatChunk(media, null, format));
            var data = new byte[8];
            "data"u8.CopyTo(data);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), (uint)sound);
            rebuilt.Write(data);
            rebuilt.Copy(expand, sound);
            return new(rebuilt, "Format Assumed From The Samples", RecoveryConfidence.Partial,
                new[]
                {
                    "Reconstructed: the start of this WAV — its header and format description — was overwritten or wiped, so nothing could play it. Its content reads cleanly as 16-bit stereo sound, so a new header was written around it at 44,100 samples a second — if it plays too fast or too slow, it was recorded at another rate. The first moment may click where the old header was.",
                    $"{MediaRepair.Duration((double)sound / 176_400)} of sound (at the assumed rate).",
                });
        }

        return null;
    }

    /// <summary>Writes a format chunk: the old one (as much of it as survived, corrected), or a 16-byte one from the given format.</summary>
    static byte[] FormatChunk(MediaReader media, Chunk? old, Format format)
    {
        // Old bodies are reused only when they are between 16 and 4,096 bytes. Otherwise a plain
        // 16-byte body is built from the given format.
        byte[] fmt = old is { } c && c.Size is >= 16 and <= 4096 ? media.Bytes(c.Start + 8, (int)c.Size) : new byte[16];
        if (fmt.Length < 16) fmt = new byte[16];
        // For plain PCM the piece that is itself broken (usually block align or byte rate — fields damage likes to clear) is
        // overwritten from the fields that are sound; a longer body whose old tag is not plain PCM is cut to the plain 16 bytes
        // when the format written is plain PCM, because nothing is lost that a 16-bit PCM reader needed.
        if (format.Tag == 1 && fmt.Length > 16 && BinaryPrimitives.ReadUInt16LittleEndian(fmt) != 1) fmt = fmt[..16];
        BinaryPrimitives.WriteUInt16LittleEndian(fmt, (ushort)format.Tag);
        BinaryPrimitives.WriteUInt16LittleEndian(fmt.AsSpan(2), (ushort)format.Channels);
        BinaryPrimitives.WriteUInt32LittleEndian(fmt.AsSpan(4), (uint)format.Rate);
        BinaryPrimitives.WriteUInt32LittleEndian(fmt.AsSpan(8), (uint)format.BytesPerSecond);
        BinaryPrimitives.WriteUInt16LittleEndian(fmt.AsSpan(12), (ushort)format.BlockAlign);
        BinaryPrimitives.WriteUInt16LittleEndian(fmt.AsSpan(14), (ushort)format.Bits);
        // An odd-length body gets a zero pad byte that the size field does not count.
        var chunk = new byte[8 + fmt.Length + (fmt.Length & 1)];
        "fmt "u8.CopyTo(chunk);
        BinaryPrimitives.WriteUInt32LittleEndian(chunk.AsSpan(4), (uint)fmt.Length);
        fmt.CopyTo(chunk, 8);
        return chunk;
    }

    /// <summary>One chunk as it stands in the file: id, where its header starts, and the size it declares.</summary>
    /// <param name="Id">Id.</param>
    /// <param name="Start">Start.</param>
    /// <param name="Size">Size.</param>
    readonly record struct Chunk(string Id, long Start, long Size)
    {
        /// <summary>
        /// The end includes the 8-byte header and the pad byte that follows an odd size: a size of
        /// 5 ending at Start + 14.
        /// </summary>
        public long End => Start + 8 + Size + (Size & 1);
    }
}
