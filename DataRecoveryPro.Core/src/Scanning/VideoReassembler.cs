using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// Puts back together a camera video that was found by its content but stored in two pieces:
/// the start of the file (its ftyp and the beginning of its media data) where it was found, and
/// the end of its media data with its movie box (moov) somewhere further on the drive. The
/// movie box's own sample offsets say which piece is which.
/// </summary>
public static class VideoReassembler
{
    private const int Sector = 512;

    /// <summary>The longest movie box read whole.</summary>
    private const int MaxMovieBox = 64 << 20;

    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase) { "mp4", "mov", "m4v", "3gp" };

    /// <summary>
    /// Whether reassembly works for this file: an ISO media video found by its signature whose
    /// structure broke off, stored plainly on the drive, and not repaired already.
    /// </summary>
    public static bool Applies(RecoverableFile file) =>
        file.Category == FileCategory.Video && Extensions.Contains(file.Extension)
        && file.Method == DiscoveryMethod.Signature && file.Confidence == RecoveryConfidence.Partial
        && file.Compression is null && file.ResidentData is null && file.DataOffset >= 0 && file.RepairNote is null;

    /// <summary>
    /// Looks for the movie box of each video between its end and <paramref name="searchEnd"/>,
    /// and makes a file of the two pieces where the movie box's samples fit them.
    /// </summary>
    /// <returns>Each video that was put back together, with the file made of its pieces.</returns>
    public static List<(RecoverableFile Original, RecoverableFile Rebuilt)> ReassembleAll(ISectorReader reader,
        IReadOnlyList<RecoverableFile> videos, long searchEnd, Func<int> nextId, Action<double>? progress,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(videos);
        var results = new List<(RecoverableFile, RecoverableFile)>();
        for (var i = 0; i < videos.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Invoke((double)i / videos.Count);
            var video = videos[i];
            if (Reassemble(reader, video, searchEnd, nextId, cancellation) is { } rebuilt)
            {
                results.Add((video, rebuilt));
                AuditLog.Info("repair", $"'{video.Name}' was put back together from two pieces: its start at 0x{video.DataOffset:X} and its movie box at 0x{rebuilt.Extents[^1].Offset:X}.");
            }
        }
        progress?.Invoke(1);
        return results;
    }

    private static RecoverableFile? Reassemble(ISectorReader reader, RecoverableFile video, long searchEnd, Func<int> nextId, CancellationToken cancellation)
    {
        // The start must be an ftyp box and the media data box that follows it.
        var head = reader.Read(video.DataOffset, 64);
        if (head.Length < 32 || !head.AsSpan(4, 4).SequenceEqual("ftyp"u8))
            return null;
        long ftyp = BinaryPrimitives.ReadUInt32BigEndian(head);
        var box = reader.Read(video.DataOffset + ftyp, 16);
        if (ftyp < 8 || box.Length < 16 || !box.AsSpan(4, 4).SequenceEqual("mdat"u8))
            return null;
        long mdatSize = BinaryPrimitives.ReadUInt32BigEndian(box);
        var mdatHeader = 8;
        if (mdatSize == 1)
        {
            mdatSize = (long)BinaryPrimitives.ReadUInt64BigEndian(box.AsSpan(8));
            mdatHeader = 16;
        }
        var mediaEnd = ftyp + mdatSize;
        if (mdatSize < 16 || video.DataOffset % Sector != 0)
            return null;

        // The movie box that closes the second piece stands where the media data, counted back
        // from it, reaches a sector boundary: the second piece begins on one.
        var to = reader.Length > 0 ? Math.Min(reader.Length, searchEnd) : searchEnd;
        const int Window = 4 << 20;
        var within = (int)(mediaEnd % Sector);
        for (var at = video.DataOffset + Sector; at < to; at += Window)
        {
            cancellation.ThrowIfCancellationRequested();
            var data = reader.Read(at, (int)Math.Min(Window + Sector, to - at));
            if (data.Length < 16)
                break;
            // Only a box that stands as far into its sector as the media data ends can be the one.
            for (var i = within; i + 16 <= data.Length && i < Window; i += Sector)
            {
                if (data[i + 4] != 'm' || !data.AsSpan(i + 4, 4).SequenceEqual("moov"u8) || !data.AsSpan(i + 12, 4).SequenceEqual("mvhd"u8))
                    continue;
                var moovAt = at + i;
                var shift = moovAt - mediaEnd;
                if (shift % Sector != 0 || shift <= video.DataOffset)
                    continue;
                var moovSize = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(i));
                if (moovSize is < 16 or > MaxMovieBox)
                    continue;
                var moov = reader.Read(moovAt, (int)moovSize);
                if (moov.Length < moovSize || VideoSamples(moov) is not { Count: >= 2 } samples
                    || samples.Any(x => x.Offset < ftyp + mdatHeader || x.Offset + x.Size > mediaEnd))
                    continue;
                if (Split(reader, video.DataOffset, shift, samples) is not { } firstPiece)
                    continue;
                var secondStart = shift + firstPiece;
                return video with
                {
                    Id = nextId(),
                    SizeInBytes = mediaEnd + moovSize,
                    Extents = [new DataExtent(video.DataOffset, firstPiece), new DataExtent(secondStart, mediaEnd - firstPiece + moovSize)],
                    Confidence = RecoveryConfidence.Good,
                    IsDamaged = false,
                    RepairNote = "Reassembled From Two Pieces",
                    ConfidenceReasons =
                    [
                        "This video was stored in two pieces; its start and the rest of its pictures, with the movie box that indexes them, were found apart and joined.",
                        "Every picture its movie box lists was found where the joined pieces put it.",
                    ],
                };
            }
        }
        return null;
    }

    /// <summary>
    /// How long the first piece is: a sector boundary after the start of the last picture found in
    /// place after the start, and at or before the first found in place before the movie box
    /// (the last such boundary, where a picture spans several). Null when the pictures do not
    /// divide so, or all of them are in the first piece already.
    /// </summary>
    private static long? Split(ISectorReader reader, long start, long shift, List<(long Offset, long Size)> samples)
    {
        var first = samples.Select(x => Fits(reader, start + x.Offset, x.Size)).ToArray();
        var second = samples.Select(x => Fits(reader, shift + x.Offset, x.Size)).ToArray();
        // The division that agrees with the most pictures: those before it in the first piece, the rest in the second.
        int best = -1, bestScore = -1;
        var before = 0;
        var after = second.Count(f => f);
        for (var k = 0; k <= samples.Count; k++)
        {
            if (before + after > bestScore)
            {
                bestScore = before + after;
                best = k;
            }
            if (k < samples.Count)
            {
                before += first[k] ? 1 : 0;
                after -= second[k] ? 1 : 0;
            }
        }
        if (best <= 0 || best >= samples.Count || bestScore < samples.Count)
            return null;
        // The unit prefix of the last picture of the first piece lies in it; that of the next, in the second.
        var boundary = samples[best].Offset / Sector * Sector;
        return boundary >= samples[best - 1].Offset + 5 ? boundary : null;
    }

    /// <summary>Whether a length-prefixed picture (H.264 or H.265) begins at the offset: a first unit that fits the sample, with its forbidden bit clear.</summary>
    private static bool Fits(ISectorReader reader, long at, long size)
    {
        var prefix = reader.Read(at, 5);
        if (prefix.Length < 5 || size < 5)
            return false;
        var length = BinaryPrimitives.ReadUInt32BigEndian(prefix);
        return length > 0 && length <= size - 4 && (prefix[4] & 0x80) == 0;
    }

    /// <summary>
    /// Where each sample of the movie's video track lies in the file and how long it is, from its
    /// chunk offsets (stco or co64), samples per chunk (stsc) and sample sizes (stsz); sorted by
    /// offset. Null when the movie has no video track that says so.
    /// </summary>
    private static List<(long Offset, long Size)>? VideoSamples(byte[] moov)
    {
        foreach (var trak in Children(moov, 8, moov.Length, "trak"))
        {
            var mdia = Children(moov, trak.Start, trak.End, "mdia").FirstOrDefault();
            if (mdia.End == 0)
                continue;
            var hdlr = Children(moov, mdia.Start, mdia.End, "hdlr").FirstOrDefault();
            if (hdlr.End == 0 || hdlr.Start + 12 > hdlr.End || !moov.AsSpan(hdlr.Start + 8, 4).SequenceEqual("vide"u8))
                continue;
            var minf = Children(moov, mdia.Start, mdia.End, "minf").FirstOrDefault();
            var stbl = minf.End == 0 ? default : Children(moov, minf.Start, minf.End, "stbl").FirstOrDefault();
            if (stbl.End == 0)
                continue;
            var stsz = Children(moov, stbl.Start, stbl.End, "stsz").FirstOrDefault();
            var stsc = Children(moov, stbl.Start, stbl.End, "stsc").FirstOrDefault();
            var stco = Children(moov, stbl.Start, stbl.End, "stco").FirstOrDefault();
            var co64 = Children(moov, stbl.Start, stbl.End, "co64").FirstOrDefault();
            if (stsz.End == 0 || stsc.End == 0 || stco.End == 0 && co64.End == 0)
                continue;

            uint U32(int at) => BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(at));
            var fixedSize = U32(stsz.Start + 4);
            var sampleCount = (int)U32(stsz.Start + 8);
            var wide = co64.End != 0;
            var table = wide ? co64 : stco;
            var chunkCount = (int)U32(table.Start + 4);
            var entries = (int)U32(stsc.Start + 4);
            if (sampleCount <= 0 || chunkCount <= 0 || entries <= 0 || stsc.Start + 8 + 12L * entries > stsc.End
                || table.Start + 8 + (long)chunkCount * (wide ? 8 : 4) > table.End || fixedSize == 0 && stsz.Start + 12 + 4L * sampleCount > stsz.End)
                return null;
            var samples = new List<(long, long)>(sampleCount);
            var sample = 0;
            for (var chunk = 0; chunk < chunkCount && sample < sampleCount; chunk++)
            {
                // The samples in this chunk: the last stsc entry whose first chunk (counted from 1) is at or before it.
                var perChunk = 0u;
                for (var e = 0; e < entries; e++)
                {
                    if (U32(stsc.Start + 8 + 12 * e) <= chunk + 1)
                        perChunk = U32(stsc.Start + 8 + 12 * e + 4);
                }
                long offset = wide ? (long)BinaryPrimitives.ReadUInt64BigEndian(moov.AsSpan(table.Start + 8 + 8 * chunk)) : U32(table.Start + 8 + 4 * chunk);
                for (var k = 0; k < perChunk && sample < sampleCount; k++, sample++)
                {
                    long size = fixedSize != 0 ? fixedSize : U32(stsz.Start + 12 + 4 * sample);
                    samples.Add((offset, size));
                    offset += size;
                }
            }
            samples.Sort();
            return samples;
        }
        return null;
    }

    /// <summary>The boxes of the given type directly inside the range, as the ranges of their contents.</summary>
    private static IEnumerable<(int Start, int End)> Children(byte[] data, int from, int to, string type)
    {
        for (var at = from; at + 8 <= to;)
        {
            var size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
            if (size < 8 || at + size > to)
                yield break;
            if (System.Text.Encoding.ASCII.GetString(data, at + 4, 4) == type)
                yield return (at + 8, at + (int)size);
            at += (int)size;
        }
    }
}
