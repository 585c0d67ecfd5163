namespace DataRecoveryPro.Core.Repair;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

/// <summary>
/// A clip inside a file that is not a video.
///
/// A carved video that does not begin as a video (its first boxes are not ftyp, moov and mdat) may
/// still hold whole recordings further in. The file is searched for "ftyp" headers and for "moov"
/// indexes. Each header found is cut out from its own position to the end of the file. Each index
/// that no such header reaches is cut out with a rebuilt header in front, sized from the sample
/// offsets the index itself declares. Every candidate is then trimmed to the frames it really plays.
/// Whatever plays is listed as a clip of its own, with the trim stated.
/// </summary>
internal static class EmbeddedClips
{
    private const int SearchChunk = 8 * 1024 * 1024;
    private const int MaxCandidates = 64;

    /// <summary>
    /// A declared index size is the box's own claim and not verified. Anything above this cap is not
    /// taken for an index.
    /// </summary>
    private const int MaxIndexBytes = 64 * 1024 * 1024;

    /// <summary>The largest lost header that is written back in front of a surviving index.</summary>
    private const int MaxLostHeader = 4096;

    internal const string ShortClipNote = "Short Clip Inside This File";
    private static readonly HashSet<string> BetweenIndexAndData = new(StringComparer.Ordinal) { "wide", "free", "skip", "uuid", "pnot" };

    /// <summary>
    /// A repair is tried only on a whole contiguous carve, over 1 KB, with no literals, compression
    /// or resident data, so device positions map straight to file bytes.
    /// </summary>
    public static bool Applies(RecoverableFile file, IReadOnlySet<string> videoExtensions)
        => file.Method == DiscoveryMethod.Signature
           && file.Category == FileCategory.Video
           && videoExtensions.Contains(file.Extension)
           && file.Extents.Count > 0
           && file.Literals.Count == 0
           && file.Compression == null
           && file.ResidentData == null
           && file.SizeInBytes > 1024;

    public static List<RecoverableFile> Find(ISectorReader reader, RecoverableFile file, Func<int> nextId, Func<long, bool> carvedAt, CancellationToken cancellation)
    {
        var results = new List<RecoverableFile>();
        var view = new VideoRebuilder.FileView(reader, file);
        var size = file.SizeInBytes;

        // A file that already starts as a video is left to the other repairers.
        if (StartsAsVideo(view, size))
            return results;

        var (moovs, lostIndexes) = Search(view, size, cancellation);
        if (moovs.Count == 0 && lostIndexes.Count == 0)
            return results;

        // Indexes already reached from a header found in the search are not tried again as lost ones.
        var claimed = new HashSet<long>();

        var made = 0;
        foreach (var moovStart in moovs)
        {
            cancellation.ThrowIfCancellationRequested();
            // The claimed index is the moov among the first eight top-level boxes after this
            // header. A lost index at the same position is then skipped.
            var header = Mp4Boxes.TopLevel(view, moovStart, size, maximumBoxes: 8).FirstOrDefault(b => b.Type == "moov");
            if (header.Type == "moov")
                claimed.Add(header.Start);

            // A header at a device position that was already carved as a file of its own is that
            // file, not a clip to list again.
            if (DeviceOffsetOf(file, moovStart) is { } accepted && carvedAt(accepted))
                continue;

            var candidate = Slice(file, moovStart, prefix: null);
            // The clip number is taken before Repair runs and given back if Repair returns null,
            // so listed clips are numbered without gaps.
            if (Repair(reader, file, candidate, moovStart, lostHeader: 0, ++made, nextId, cancellation) is { } clip)
                results.Add(clip);
            else
                made--;
        }

        // An index whose header was overwritten: the header is rebuilt in front of it, sized from the
        // index's own sample offsets, and Repair keeps the result only when it plays.
        foreach (var index in lostIndexes)
        {
            cancellation.ThrowIfCancellationRequested();
            if (claimed.Contains(index))
                continue;

            // Null means the place holds no usable index, or its header length falls outside 8 to
            // MaxLostHeader; nothing is made for it.
            if (LostHeaderLength(view, index, size) is not { } lostHeader)
                continue;

            var header = HeaderFor(lostHeader, file.Extension);
            if (header == null)
                continue;
            var candidate = Slice(file, index, header);
            if (Repair(reader, file, candidate, index, lostHeader, ++made, nextId, cancellation) is { } clip)
                results.Add(clip);
            else
                made--;
        }

        if (results.Count > 0)
            AuditLog.Info("repair", $"'{file.Name}' does not open as a video, but {results.Count:N0} clip(s) were found inside it and made to play.");
        return results;
    }

    /// <remarks>
    /// A file starts as a video when its first top-level box is "ftyp" and both a "moov" and an
    /// "mdat" follow among its top-level boxes.
    /// </remarks>
    private static bool StartsAsVideo(ISectorReader view, long size)
    {
        var starts = Mp4Boxes.TopLevel(view, 0, size, maximumBoxes: MaxCandidates);
        return starts.Count >= 2
               && starts[0].Type == "ftyp"
               && starts.Any(b => b.Type == "moov")
               && starts.Any(b => b.Type == "mdat");
    }

    private static (List<long> Moovs, List<long> LostIndexes) Search(ISectorReader view, long size, CancellationToken cancellation)
    {
        var moovs = new List<long>();     // where an "ftyp" box starts
        var lostIndexes = new List<long>(); // where a "moov" box starts
        // Eight bytes of overlap keep a size and type that straddle two chunks from being missed.
        const int Overlap = 8;
        // The search stops once MaxCandidates offsets are gathered across both lists, so a very
        // large file is not searched to its end.
        for (var offset = 0L; offset < size && moovs.Count + lostIndexes.Count < MaxCandidates; offset += SearchChunk)
        {
            cancellation.ThrowIfCancellationRequested();
            var chunk = view.Read(offset, SearchChunk + Overlap);
            if (chunk.Length < 8)
                break;
            // An ftyp header found in the search only counts when it declares between 16 and 1024
            // bytes; the lower bound is the size of a box with a brand and a minor version but no
            // compatible brands.
            FindFourcc(chunk, "ftyp"u8, offset, moovs, declared =>
                declared >= 16 && declared <= 1024);                      // ftyp is small
            FindFourcc(chunk, "moov"u8, offset, lostIndexes, declared =>
                declared > 8 && declared <= MaxIndexBytes);                 // anything up to the cap; the sample parse decides
        }
        return (moovs, lostIndexes);
    }

    /// <summary>
    /// Adds the box start of every occurrence of <paramref name="type"/> in <paramref name="data"/>
    /// whose declared size is plausible, up to <see cref="MaxCandidates"/> entries.
    /// </summary>
    internal static void FindFourcc(byte[] data, ReadOnlySpan<byte> type, long position, List<long> into, Func<uint, bool> plausible)
    {
        var span = data.AsSpan();
        var from = 0;
        while (into.Count < MaxCandidates)
        {
            var found = span[from..].IndexOf(type);
            if (found < 0)
                break;
            found += from;
            var boxStart = found - 4;
            // A match in the first four bytes has no room for a size field before it, so it is
            // skipped. A start past SearchChunk lies in the overlap and is found again by the next
            // chunk, so it is not added twice.
            if (boxStart >= 0 && boxStart < SearchChunk && plausible(BinaryPrimitives.ReadUInt32BigEndian(span[boxStart..])))
                into.Add(position + boxStart);
            // The search moves on one byte past the match, not past the whole box, so a box nested
            // inside another is still found.
            from = found + 1;
        }
    }

    /// <remarks>
    /// The index must be followed, past any filler boxes, by its "mdat". The earliest sample offset
    /// any track declares, less the distance from the index to the data's payload, is how many bytes
    /// of header stood in front of the index.
    /// </remarks>
    private static int? LostHeaderLength(ISectorReader view, long index, long size)
    {
        var top = Mp4Boxes.TopLevel(view, index, size, maximumBoxes: 6);
        if (top.Count < 2 || top[0].Type != "moov")
            return null;                          // not an index at this place
        var data = top.Skip(1)
                      .SkipWhile(b => BetweenIndexAndData.Contains(b.Type))
                      .FirstOrDefault();
        if (data.Type != "mdat")
            return null;                          // no data right after

        // The index is read whole only after its declared size has passed the MaxIndexBytes cap in
        // the search, so the cast to int cannot overflow.
        var bytes = view.Read(index, (int)top[0].Size);
        if (bytes.Length != top[0].Size)
            return null;
        var box = Mp4Boxes.Parse(bytes);

        // The earliest sample offset over all tracks.
        var earliest = long.MaxValue;
        foreach (var trak in box.All("trak"))
        {
            var stbl = trak.Child("mdia")?.Child("minf")?.Child("stbl");
            if (stbl == null)
                continue;
            var samples = Mp4Boxes.Samples(stbl);
            if (samples.Count > 0)
                earliest = Math.Min(earliest, samples.Min(s => s.Offset));
        }
        if (earliest == long.MaxValue)
            return null;

        // Worked example: an index at 5000 has its mdat payload starting at 9000, and the earliest
        // sample offset is 4128. Then 4128 - 4000 = 128 header bytes stood in front of the index.
        var lostHeader = earliest - (data.PayloadStart - index);
        // Under 8 there is no room for even an ftyp box header; a result above MaxLostHeader is
        // not written back.
        return lostHeader is >= 8 and <= MaxLostHeader ? (int)lostHeader : null;
    }

    /// <summary>
    /// The opening bytes for a header that was overwritten but whose index survived: an "ftyp" box
    /// and, when room is left, a "free" box filling the rest of <paramref name="length"/>. Null when no
    /// tried ftyp size leaves either nothing or at least a whole box header for the filler.
    /// </summary>
    internal static byte[]? HeaderFor(int length, string extension)
    {
        var quickTime = extension.Equals("mov", StringComparison.OrdinalIgnoreCase) || extension.Equals("qt", StringComparison.OrdinalIgnoreCase);
        var brand = Encoding.ASCII.GetBytes(quickTime ? "qt  " : "isom");
        // The minor version differs for QuickTime and ISO files; both values are written as they
        // stand.
        var minorVersion = quickTime ? 0x2005_0300u : 512u;

        // The sizes tried are 20, then 16, then every multiple of 4 from 24 to 996. The first size
        // that leaves either no room or at least 8 bytes for a free box is used. For example, a
        // length of 26 fails with 20 (6 left) and succeeds with 16 (10 left).
        foreach (var fillerBytes in new[] { 20, 16 }.Concat(Enumerable.Range(6, 250).Select(i => i * 4)))
        {
            if (fillerBytes > length)
                continue;
            var filler = length - fillerBytes;
            if (filler != 0 && filler < 8)
                continue;                              // too small for a box of its own

            var bytes = new byte[length];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)fillerBytes);
            "ftyp"u8.CopyTo(bytes.AsSpan(4));
            brand.CopyTo(bytes, 8);
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(12), minorVersion);
            // Each compatible brand repeats the major brand, four bytes at a time, up to the
            // ftyp's size.
            for (var at = 16; at < fillerBytes; at += 4)
                brand.CopyTo(bytes, at);               // compatible brands
            if (filler > 0)
            {
                BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(fillerBytes), (uint)filler);
                "free"u8.CopyTo(bytes.AsSpan(fillerBytes + 4));
            }
            return bytes;
        }
        return null;
    }

    private static RecoverableFile Slice(RecoverableFile file, long start, byte[]? prefix)
    {
        var extents = new List<DataExtent>();
        var literals = new List<byte[]>();
        if (prefix != null)
        {
            extents.Add(DataExtent.Literal(0, prefix.Length));
            literals.Add(prefix);
        }
        // The slice runs from start to the file's end, so the clip keeps whatever follows; the
        // trim in Repair decides where it stops.
        foreach (var piece in Range(file, start, file.SizeInBytes - start))
            extents.Add(piece.Hole ? DataExtent.Hole(piece.Length) : new DataExtent(piece.Start, piece.Length));
        return file with
        {
            SizeInBytes = extents.Sum(e => e.Length),
            DataOffset = extents.FirstOrDefault(e => e.Offset >= 0).Offset,
            Extents = extents,
            Literals = literals,
        };
    }

    /// <summary>The physical runs of a stretch of a file's own content, in order. A literal run comes back as its own bytes.</summary>
    /// <remarks>
    /// A hole comes back as a <see cref="VideoRebuilder.Piece"/> with <c>Hole</c> set and a <c>null</c>
    /// Bytes. Its <c>Start</c> is not a position, so a consumer checks <c>x.Hole</c> /
    /// <c>x.Bytes is null</c> before reading <c>x.Start</c> as one.
    /// </remarks>
    internal static IEnumerable<VideoRebuilder.Piece> Range(RecoverableFile file, long start, long length)
    {
        var end = start + length;
        var at = 0L;
        // A file with no extents is treated as one contiguous run from DataOffset.
        foreach (var run in file.Extents.Count > 0 ? file.Extents : new[] { new DataExtent(file.DataOffset, file.SizeInBytes) })
        {
            var runEnd = at + run.Length;
            var from = Math.Max(start, at);
            var to = Math.Min(end, runEnd);
            if (from < to)
            {
                var skip = from - at;
                if (run.IsLiteral)
                {
                    var source = file.Literals[run.LiteralIndex];
                    var taken = new byte[to - from];
                    // A literal shorter than its run yields zeros for the missing bytes rather
                    // than failing.
                    if (skip < source.Length)
                        Array.Copy(source, skip, taken, 0, Math.Min(taken.Length, source.Length - skip));
                    yield return new VideoRebuilder.Piece(0, taken.Length, taken, Hole: false);
                }
                else if (run.IsHole)
                    yield return new VideoRebuilder.Piece(0, to - from, null, Hole: true);
                else
                    yield return new VideoRebuilder.Piece(run.Offset + skip, to - from, null, Hole: false);
            }
            at = runEnd;
            if (at >= end)
                break;
        }
    }

    /// <summary>The device position of a file's own byte at <paramref name="offset"/>; null when that byte is a literal, a hole, or past the end.</summary>
    private static long? DeviceOffsetOf(RecoverableFile file, long offset)
    {
        var run = Range(file, offset, 1).FirstOrDefault();
        // Only a device run gives a position; a literal carries Bytes, and a hole's Start is not a
        // position.
        if (run.Bytes != null || run.Hole || run.Length <= 0)
            return null;
        return run.Start;
    }

    private static RecoverableFile? Repair(ISectorReader reader, RecoverableFile parent, RecoverableFile candidate, long at, int lostHeader, int number, Func<int> nextId, CancellationToken cancellation)
    {
        var view = new VideoRebuilder.FileView(reader, candidate);

        // What the index plays to is what the clip is: the candidate is trimmed at the first break,
        // and a candidate with no frames of its own left is nothing.
        var clean = VideoRebuilder.PlanTrim(view, 0, candidate.SizeInBytes, allowWhole: true, cancellation);
        if (clean == null)
            return null;
        if (clean.Kept == 0 || clean.Seconds <= 0)
        {
            AuditLog.Debug("repair", $"Clip inside '{parent.Name}' at byte {at:N0} has no frames of its own left; nothing to list.");
            return null;
        }
        // A clip under a second is still listed, marked as a short clip.
        var shortClip = clean.Seconds < 1;
        if (shortClip)
            AuditLog.Debug("repair", $"Clip inside '{parent.Name}' at byte {at:N0} plays only {clean.Seconds:0.00} s; listed as a short clip.");

        var (extents, literals) = VideoRebuilder.Assemble(clean.Pieces, (start, length) => Range(candidate, start, length));
        // kept is the share of samples kept, 0 when the index lists none. It is shown as a
        // percentage and decides High confidence at 99 % or more.
        var kept = clean.Total == 0 ? 0d : clean.Kept / (double)clean.Total;

        var stem = System.IO.Path.GetFileNameWithoutExtension(parent.Name);
        var extension = System.IO.Path.GetExtension(parent.Name);
        var reasons = new List<string>
        {
            $"'{parent.Name}' does not open as a video: its first bytes are not a video's start. It holds more than one recording's data, " +
            $"and a whole clip was found inside it at byte {at:N0} ({at / 1_048_576.0:N1} MB in)."
        };
        if (lostHeader > 0)
            reasons.Add($"The clip's index survived but the {lostHeader:N0} bytes before it did not; they were written back, sized from the index itself.");
        reasons.Add(clean.Cut
            ? $"Its frames run into another recording part way through. The index was rewritten to the {kept:P0} of frames that are this clip's; it plays up to that point."
            : "Every frame its index lists is there; it plays to the end.");
        if (shortClip)
            reasons.Add($"Only {clean.Seconds:0.00} s of it plays: a short piece of a recording, listed so nothing found is left out.");
        AuditLog.Info("repair", $"Clip {number} inside '{parent.Name}' at byte {at:N0}: {clean.Kept:N0} of {clean.Total:N0} samples" +
                                (lostHeader > 0 ? $", {lostHeader} header bytes written back." : "."));

        var size = extents.Sum(e => e.Length);
        return parent with
        {
            Id = nextId(),
            Name = $"{stem}_clip{number}{extension}",
            SizeInBytes = size,
            DataOffset = extents.FirstOrDefault(e => e.Offset >= 0).Offset,
            Extents = extents,
            Literals = literals,
            Confidence = kept >= 0.99 && lostHeader == 0 && !shortClip ? RecoveryConfidence.Excellent : RecoveryConfidence.Good,
            RepairNote = shortClip
                ? ShortClipNote
                : lostHeader > 0
                ? "Clip Inside This File, Start Rebuilt"
                : clean.Cut
                ? "Clip Inside This File, Cut To Its Own Frames"
                : "Clip Found Inside This File",
            ConfidenceReasons = reasons,
        };
    }
}
