using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Images;

/// <summary>A GIF is a sequence of frames, so a damaged one is rarely beyond hope: every frame that is still intact can be kept and the file sealed after it. If even the first frame's picture stops part-way, the rows that were decoded are kept and the rest repeated from them.</summary>
public sealed class GifRepairer : IFileRepairer
{
    private static readonly HashSet<string> Extensions = new() { "gif" };

    public string Name => "GIF Image Repair";
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    // A frame's picture is decoded into memory, so its size is capped: a damaged descriptor must not make us allocate what it claims.
    private const long MaxDecodedPixels = 64L * 1024 * 1024;

    public bool Applies(RecoverableFile file)
        => ImageRepair.Applies(file, Extensions);

    public IReadOnlyList<RecoverableFile> Repair(DataRecoveryPro.Core.Devices.ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation)
    {
        var old = ImageRepair.Read(reader, file, cancellation);

        return old != null ? ImageRepair.Made(reader, file, nextId, Plan(old, cancellation), "GIF image") : [];
    }

    internal static ImageFix? Plan(byte[] d, CancellationToken cancellation = default)
    {
        // The header is "GIF87a" or "GIF89a"; the logical screen descriptor carries the global colour table.
        if (d.Length < 14 || d[0] != 'G' || d[1] != 'I' || d[2] != 'F' || d[3] != '8' || d[4] is not ((byte)'7' or (byte)'9') || d[5] != 'a')
            return null;

        int packed = d[10];
        // With the top bit set the global table holds 3 × 2^(n+1) bytes for the low three bits n;
        // for example 0x87 gives 3 << 8 = 768 bytes, so the first block starts at 781.
        var at = 13L + ((packed & 0x80) != 0 ? 3L << ((packed & 7) + 1) : 0);
        if (at >= d.Length)
            return ImageRepair.NotRepaired("GIF image", "it is cut short inside its colour table.");

        // Blocks are read in turn for as long as they hold together; each frame's own picture data is decoded, because a frame is only good if the whole of its picture fits in it.
        List<Frame> frames = [];
        var trailer = false;
        long intactEnd = -1;

        // The count caps the walk so a file of endless tiny extension blocks still ends, and
        // cancellation is checked only every 4096 blocks to keep the check cheap.
        for (var n = 0; n < 10_000_000 && at < d.Length; n++)
        {
            if ((n & 0xFFF) == 0)
                cancellation.ThrowIfCancellationRequested();

            var kind = d[at];
            if (kind == 0x3B) { trailer = true; break; }

            if (kind == 0x21)                                            // a graphics control, comment or application block: skipped over as it stands.
            {
                // The label byte after 0x21 is skipped, so sub-blocks start two bytes in; a run
                // with no zero terminator ends the walk as damage.
                var next = SkipSubBlocks(d, at + 2);
                if (next < 0) break;
                at = next;
                continue;
            }
            // A descriptor needs eleven bytes (separator, four 16-bit fields, packed byte, LZW
            // size), so a shorter tail counts as damage.
            if (kind != 0x2C || at + 11 > d.Length) break;               // anything else has no place in a GIF: the repairable part of it is this much.

            var frame = ReadFrame(d, at);
            frames.Add(frame);
            if (!frame.Whole) break;
            // intactEnd moves only past whole frames, so it always marks the end of the last good
            // frame, or stays -1 when there is none.
            at = intactEnd = frame.End;
        }

        // Only the leading whole frames count; the walk stops at the first broken one, so at most
        // the last listed frame is not whole.
        var intact = frames.TakeWhile(f => f.Whole).Count();

        // A file that already ends cleanly needs nothing.
        if (trailer && intact == frames.Count)
            return null;

        var log = new List<string>();

        if (intact > 0)                                                  // the picture and every whole frame after it are kept; a frame that stops part-way is cut off with them, and the file ended properly after the last whole one.
        {
            // Everything before intactEnd is kept byte for byte and a trailer byte added, which
            // also covers a file whose only fault was a missing trailer.
            var chosen = new Splice().Keep(0, intactEnd).Add(new byte[] { 0x3B });
            var clean = intact == frames.Count;

            log.Add(clean
                ? $"Repaired: all {intact:N0} {(intact == 1 ? "frame is" : "frames are")} whole, but the file's end was missing or damaged; it now ends cleanly after the last frame."
                : $"Reconstructed: it holds {intact:N0} whole {(intact == 1 ? "frame" : "frames")} before the damage; the broken frame after them was dropped and the file ended cleanly, so it opens and plays to there.");
            log.Add($"{U16(d, 6):N0} × {U16(d, 8):N0} pixels.");

            return new ImageFix(chosen, clean ? RecoveryConfidence.Excellent : RecoveryConfidence.Good,
                clean ? "Closed Cleanly" : "Damaged Frames Dropped", log);
        }

        // No whole frame at all: a first frame whose picture data stops part-way is still worth a picture – the rows decoded from it are kept, as many as there were, and the rest repeat them.
        if (frames.Count == 0)
            return ImageRepair.NotRepaired("GIF image", "no frame of it is left.");

        var lead = frames[0];
        if (lead.Pixels == null || lead.Width == 0) return ImageRepair.NotRepaired("GIF image", "its first frame is damaged.");
        // With 100 pixels per row and 250 decoded, done is 2 full rows; a partial row is dropped,
        // and Math.Min guards against a count past the picture.
        var done = (int)Math.Min(lead.Height, lead.Decoded / lead.Width);
        if (done == 0) return ImageRepair.NotRepaired("GIF image", "not one row of its first frame decodes.");

        var filled = new bool[lead.Height];
        var canvas = new byte[(long)lead.Width * lead.Height];
        for (var row = 0; row < done; row++)
        {
            // The decoder emits rows in stream order, so in an interlaced frame row n of the
            // output lands at the position its pass puts it.
            var at2 = lead.Interlaced ? InterlacedRow(row, lead.Height) : row;
            filled[at2] = true;
            Array.Copy(lead.Pixels, (long)row * lead.Width, canvas, (long)at2 * lead.Width, lead.Width);
        }
        // Nearest above is tried before nearest below, so a gap repeats the row above when one
        // exists; in a plain frame that is always the last decoded row.
        for (var row = 0; row < lead.Height; row++)                      // a row the decode stops short of repeats the nearest one that decoded, which is what a viewer shows for a frame cut short in any case.
        {
            if (filled[row]) continue;
            var near = -1;
            for (var up = row - 1; up >= 0 && near < 0; up--) if (filled[up]) near = up;
            for (var down = row + 1; down < lead.Height && near < 0; down++) if (filled[down]) near = down;
            if (near >= 0) Array.Copy(canvas, (long)near * lead.Width, canvas, (long)row * lead.Width, lead.Width);
        }

        var block = FrameBlock(d, lead, Lzw.Encode(canvas, lead.MinCode));
        // Blocks before the first frame, such as its graphics control, are kept as they stand, and
        // the rebuilt frame replaces the damaged one.
        var chosenP = new Splice().Keep(0, lead.At).Add(block).Add(new byte[] { 0x3B });
        var fraction = done / (double)lead.Height;

        log.Add($"Reconstructed: its picture data stops {ImageRepair.Percent(fraction)} of the way through — cut short, overwritten or unreadable. " +
               $"The {done:N0} rows that decode are kept exactly; the rows {(lead.Interlaced ? "missing between them repeat the nearest decoded row" : "below repeat the last of them")}, " +
               "and the picture was compressed again and closed, so it opens in any viewer.");
        if (frames.Count > 1 || !trailer) log.Add("Anything after the damaged frame is gone.");
        log.Add($"{lead.Width:N0} × {lead.Height:N0} pixels.");

        // High confidence is given only when at least 99% of the rows decoded.
        return new ImageFix(chosenP, fraction >= 0.99 ? RecoveryConfidence.Excellent : RecoveryConfidence.Good,
            "Damaged End Cut Cleanly", log);
    }

    private static int U16(byte[] d, long at) => d[at] | d[at + 1] << 8;

    /// <summary>A GIF sub-block run is a size byte and that many bytes, ending at a zero size: graphics controls, comments and application extensions all use it.</summary>
    private static long SkipSubBlocks(byte[] d, long at)
    {
        while (at < d.Length)
        {
            // A size byte of n covers n data bytes plus itself, so a zero size moves one byte on
            // and ends the run.
            var size = d[at];
            at += 1 + size;
            if (size == 0) return at;
        }
        // -1 means the data ran out before a zero size byte.
        return -1;
    }

    /// <summary>Reads one frame: its descriptor, its local colour table if it has one, and its picture data. The picture data is decoded, because only decoding it shows whether the frame is whole.</summary>
    private static Frame ReadFrame(byte[] d, long at)
    {
        int width = U16(d, at + 5), height = U16(d, at + 7);
        var packed = d[at + 9];
        var interlaced = (packed & 0x40) != 0;
        var tableAt = at + 10;
        // Same 3 × 2^(n+1) size rule as the global table.
        var tableBytes = (packed & 0x80) != 0 ? 3 << ((packed & 7) + 1) : 0;

        var lzwAt = tableAt + tableBytes;
        // With no room for the LZW size byte the frame has nothing to decode and is never whole.
        if (lzwAt >= d.Length)
            return new Frame(at, -1, false, width, height, interlaced, tableAt, tableBytes, 0, packed, null, 0);

        var minCodeByte = d[lzwAt];

        // Every sub-block is copied out so the run can be decoded as the GIF's decompressor would see it: a run that stops short is what makes the frame incomplete.
        using var data = new MemoryStream();
        var after = lzwAt + 1;
        long end = -1;
        while (after < d.Length)
        {
            var size = d[after];
            if (size == 0) { end = after + 1; break; }
            // A sub-block running past the file keeps what bytes exist, so a cut frame still
            // decodes as far as the data goes; end stays -1.
            if (after + 1 + size > d.Length) { data.Write(d, (int)(after + 1), (int)(d.Length - after - 1)); break; }
            data.Write(d, (int)(after + 1), size);
            after += 1 + size;
        }

        var pixelCount = (long)width * height;
        // Minimum code sizes outside 2–8 have no meaning for 8-bit colour indices, so such a frame
        // is never whole and has no pixels to fall back on.
        if (minCodeByte is < 2 or > 8)
            return new Frame(at, end, false, width, height, interlaced, tableAt, tableBytes, minCodeByte, packed, null, 0);
        // An oversized frame is judged only on its sub-block run ending properly, without
        // decoding; it keeps no pixels, so it cannot serve as the partial first frame.
        if (pixelCount > MaxDecodedPixels)
            return new Frame(at, end, end > 0, width, height, interlaced, tableAt, tableBytes, minCodeByte, packed, null, 0);

        var pixels = new byte[pixelCount];
        var got = Lzw.Decode(data.GetBuffer().AsSpan(0, (int)data.Length), minCodeByte, pixels);

        // Whole means the run ended properly and decoded without error, filling every pixel – or reaching its end code no more than a row short.
        var whole = end > 0 && !got.Error
            && (got.Count >= pixelCount || (got.EndSeen && got.Count >= pixelCount - width));

        return new Frame(at, end, whole, width, height, interlaced, tableAt, tableBytes, minCodeByte, packed, pixels, got.Count);
    }

    /// <summary>Where row <paramref name="n"/> belongs in an interlaced frame: GIF's rows come in four passes, eight, eight, four and then two rows apart.</summary>
    private static int InterlacedRow(int n, int height)
    {
        int[] start = [0, 4, 2, 1], step = [8, 8, 4, 2];
        for (var pass = 0; pass < 4; pass++)
        {
            // Ceiling division: a height of 10 gives 2, 1, 1 and 5 rows across the four passes.
            var rows = (height - start[pass] + step[pass] - 1) / step[pass];
            // A pass that starts below the last row (height under 5) contributes no rows.
            if (rows < 0) rows = 0;
            if (n < rows) return start[pass] + n * step[pass];
            n -= rows;
        }
        // Indices beyond every pass clamp to the last row so they never index outside the picture.
        return Math.Min(height - 1, n);
    }

    /// <summary>Rebuilds one frame's block: its descriptor and colour table as they stand, with the picture data a decoder can reach – kept when the frame was whole, or freshly compressed from the rows that decoded.</summary>
    private static byte[] FrameBlock(byte[] d, Frame frame, byte[] lzw)
    {
        using var block = new MemoryStream();
        // The nine bytes cover the separator, left, top, width and height; the packed byte is
        // written separately so its flag can change.
        block.Write(d, (int)frame.At, 9);                                // image separator, position and size
        block.WriteByte((byte)(frame.Packed & ~0x40));                   // the rows are now written in display order, so the frame is no longer interlaced
        block.Write(d, (int)frame.TableAt, (int)Math.Min(frame.TableBytes, d.Length - frame.TableAt));
        // z starts negative when the table is complete, so padding happens only for a table cut by
        // the end of the file.
        for (var z = d.Length - frame.TableAt; z < frame.TableBytes; z++) block.WriteByte(0);   // a table cut off at the end of the file is padded out to its full length
        block.WriteByte((byte)frame.MinCode);
        for (var at = 0; at < lzw.Length; at += 255)                     // GIF's own packaging around the compressed data: blocks of at most 255 bytes ending in an empty one
        {
            var chunk = Math.Min(255, lzw.Length - at);
            block.WriteByte((byte)chunk);
            block.Write(lzw, at, chunk);
        }
        block.WriteByte(0);
        return block.ToArray();
    }

    /// <summary>One frame of a GIF: the stretch it takes up, the picture inside it, and whether all of it decoded.</summary>
    private sealed record Frame(long At, long End, bool Whole, int Width, int Height, bool Interlaced, long TableAt, int TableBytes,
        int MinCode, byte Packed, byte[]? Pixels, long Decoded);
}
