/*
 * Rebuilds damaged PNG and APNG files so they open again. Repair reads the file's bytes through
 * ImageRepair, and Plan turns them into an edit list that ImageRepair.Made writes out. Plan walks
 * the chunks, skips damaged side chunks, and checks the IHDR header against the inflated picture
 * data, recomputing its fields if they disagree. When every row is present and no IDAT is cut,
 * Mend re-emits the original chunks with corrected checksums and an IEND. Otherwise Plan rebuilds
 * the rows and writes a fresh IHDR, the kept chunks, a single new IDAT and IEND.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Images;

public sealed class PngRepairer : IFileRepairer
{
    public string Name => "PNG Image Repair";
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    public bool Applies(RecoverableFile file) => ImageRepair.Applies(file, Extensions);

    public IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file, Func<int> nextId,
        CancellationToken cancellation)
    {
        // A read that yields no bytes gives no candidates at all.
        if (ImageRepair.Read(reader, file, cancellation) is not { } bytes)
            return [];
        return ImageRepair.Made(reader, file, nextId, Plan(bytes, cancellation), "PNG image");
    }

    internal static ImageFix? Plan(byte[] d, CancellationToken cancellation = default)
    {
        // 33 bytes is the 8-byte signature plus a complete 25-byte IHDR chunk: length, type, 13
        // data bytes and CRC.
        if (d.Length < 33 || !d.AsSpan(0, 8).SequenceEqual(PngWriter.Signature))
            return null;
        var chunks = new List<Chunk>();
        var droppedChunks = new List<(long At, long Length, string Type)>();
        long pos = 8;
        bool ended = false;
        string? stopped = null;
        // Every chunk needs at least 12 bytes (length, type, CRC), and the million-chunk cap
        // bounds the walk on garbage input.
        while (pos + 12 <= d.Length && chunks.Count < 1_000_000)
        {
            cancellation.ThrowIfCancellationRequested();
            long length = ImageRepair.U32BE(d, pos);
            // A type must be four ASCII letters; anything else means the walk has lost its place.
            string? type = TypeAt(d, pos + 4);
            if (type == null)
            {
                stopped = $"the chunks stop making sense at byte {pos:N0}";
                break;
            }
            // The declared length cannot fit in the file. An ancillary chunk (lowercase first
            // letter) that is not part of an animation is skipped if a valid chunk can be found
            // further on.
            if (length > int.MaxValue || pos + 12 + length > d.Length)
            {
                if (char.IsAsciiLetterLower(type[0]) && !Animation.Contains(type))
                {
                    long next = Resync(d, pos + 8);
                    if (next > 0)
                    {
                        // Records the damaged chunk's start and the offset where the walk resumes.
                        droppedChunks.Add((pos, next, type));
                        pos = next;
                        continue;
                    }
                }
                // A chunk cut off by the end of the file is kept as not Whole, with its length
                // clipped to the bytes after its 8-byte header.
                chunks.Add(new Chunk(pos, Math.Max(0, d.Length - pos - 8), type, false, false));
                pos = d.Length;
                stopped = $"the file is cut short inside its {type} chunk";
                break;
            }
            // The stored CRC sits right after the data and is compared with the one recomputed
            // over the chunk.
            bool crcOk = PngWriter.ChunkCrc(d, pos, length) == ImageRepair.U32BE(d, pos + 8 + length);
            // A damaged ancillary chunk is dropped. Critical and animation chunks are kept with
            // CrcOk false, so they can be resealed or rebuilt later.
            if (!crcOk && char.IsAsciiLetterLower(type[0]) && !Animation.Contains(type))
            {
                // If four letters sit where the next chunk's type would be, the declared length is
                // trusted. Otherwise the walk resyncs by scanning for a CRC match.
                long next = TypeAt(d, pos + 12 + length + 4) != null ? pos + 12 + length : Resync(d, pos + 8);
                if (next <= 0)
                {
                    stopped = $"the file is damaged after byte {pos:N0}";
                    break;
                }
                droppedChunks.Add((pos, next, type));
                pos = next;
                continue;
            }
            chunks.Add(new Chunk(pos, length, type, crcOk, true));
            pos += 12 + length;
            if (type == "IEND")
            {
                ended = true;
                break;
            }
        }
        // Nothing can be rebuilt without a whole 13-byte IHDR as the first chunk.
        if (chunks.Count == 0 || chunks[0] is not { Type: "IHDR", Length: 13, Whole: true })
            return ImageRepair.NotRepaired("PNG image", "its header chunk (IHDR) is gone.");
        var idats = chunks.Where(c => c.Type == "IDAT").ToList();
        if (idats.Count == 0)
            return ImageRepair.NotRepaired("PNG image", "no picture data (IDAT) is left in it.");
        // Clipping to the file end means a truncated IDAT adds only the bytes that exist.
        long total = idats.Sum(c => Math.Min(c.Length, d.Length - c.At - 8));
        if (total > MaxRaw) return null;
        var stream = new byte[total];
        long o = 0;
        foreach (var c in idats)
        {
            long n = Math.Min(c.Length, d.Length - c.At - 8);
            Array.Copy(d, c.At + 8, stream, o, n);
            o += n;
        }
        var header = chunks[0];
        // Width and height are unsigned in the file, so they are clamped before the casts to int.
        int width = (int)Math.Min(ImageRepair.U32BE(d, header.At + 8), int.MaxValue);
        int height = (int)Math.Min(ImageRepair.U32BE(d, header.At + 12), int.MaxValue);
        // IHDR data starts 8 bytes in: width, height, depth, colour type, compression, filter
        // method, interlace.
        int depth = d[header.At + 16], colour = d[header.At + 17], interlace = d[header.At + 20];
        // Sane means valid geometry and compression and filter methods both 0.
        bool sane = RawSize(width, height, depth, colour, interlace) > 0 && d[header.At + 18] == 0 &&
                    d[header.At + 19] == 0;
        long rawSize = sane ? RawSize(width, height, depth, colour, interlace) : 0;
        // A trusted header gives the exact inflated size. Otherwise the limit is guessed from the
        // compressed size, capped at MaxRaw. For example, 10,000 compressed bytes allow 705,536
        // bytes.
        long budget = header.CrcOk && sane ? rawSize
            : Math.Min(MaxRaw, Math.Max(rawSize, total * 64 + 65536));
        // Only a trusted header can exceed MaxRaw here, because the guessed budget is already
        // capped.
        if (budget > MaxRaw)
            return ImageRepair.NotRepaired("PNG image", $"at {width:N0} × {height:N0} it is too large to rebuild here.");
        var raw = PngWriter.Inflate(stream, budget);
        var reasons = new List<string>();
        bool headerRewritten = false;
        if (!header.CrcOk || !sane)
        {
            // Recompute infers the fields from the inflated length and the row filter bytes, and
            // accepts an answer only when at most two fields change.
            var known = Recompute(raw, width, height, depth, colour, interlace);
            if (known != null)
            {
                var (w, h, dp, ct, il) = known.Value;
                if ((w, h, dp, ct, il) != (width, height, depth, colour, interlace))
                    reasons.Add($"Its header was damaged: it said {width:N0} × {height:N0}, {depth}-bit colour type {colour}; the picture data shows {w:N0} × {h:N0}, {dp}-bit colour type {ct}, and the header was written again to match.");
                else
                    reasons.Add("Its header's checksum was damaged; the header itself agrees with the picture and its checksum was written again.");
                (width, height, depth, colour, interlace) = known.Value;
            }
            else if (sane)
                reasons.Add("Its header's checksum was damaged; its fields are sane and were kept, with the checksum written again.");
            else
                return ImageRepair.NotRepaired("PNG image", "its header is damaged and the picture data does not show what it should say.");
            // Any header repair means a freshly built IHDR in the output.
            headerRewritten = true;
        }
        long want = RawSize(width, height, depth, colour, interlace);
        if (want > MaxRaw) return null;
        int channels = Channels(colour);
        // Bits per row are rounded up to whole bytes, and every stored row also has one filter
        // byte. For example, 10 RGB 8-bit pixels take 30 bytes, stored as 31.
        long rowBytes = ((long)width * channels * depth + 7) / 8;
        long whole = 0;
        // Counts leading rows whose filter byte is valid (0–4), stopping at the first bad one or
        // when data runs out.
        if (interlace == 0)
            for (long rows = Math.Min(raw.Length / (rowBytes + 1), height);
                 whole < rows && raw[whole * (rowBytes + 1)] <= 4;
                 whole++) { }
        bool intact = interlace == 0 ? whole == height
            : raw.Length >= want && InterlacedFiltersValid(raw, width, height, depth, channels);
        // A truncated IDAT cannot be kept as it is, so its picture must be recompressed even when
        // every row decoded.
        bool needsRework = idats.Any(c => !c.Whole);
        string dropped = droppedChunks.Count == 0 ? ""
            : $"{droppedChunks.Count:N0} damaged side {(droppedChunks.Count == 1 ? "chunk" : "chunks")} ({string.Join(", ", droppedChunks.Select(x => x.Type).Distinct())}) dropped.";
        // With all data present and every IDAT whole, the original compressed stream is kept and
        // only checksums, header and IEND are touched.
        if (intact && !needsRework)
            return Mend(d, chunks, droppedChunks, ended,
                headerRewritten ? PngWriter.Ihdr(width, height, depth, colour, interlace) : null,
                reasons, dropped, stopped);
        // The pattern check rejects the default Chunk that FirstOrDefault returns when there is no
        // whole PLTE.
        var palette = chunks.FirstOrDefault(c => c.Type == "PLTE" && c.Whole) is { Type: "PLTE" } p
            ? d[(int)(p.At + 8)..(int)(p.At + 8 + p.Length)] : [];
        byte[] grey = GreyPixel(depth, colour, palette);
        int outInterlace = 0;
        byte[] area;
        double recovered;
        string cut;
        if (intact)
        {
            // All rows are present but an IDAT was cut, so the inflated data is trimmed to its
            // exact size and recompressed with its interlacing kept.
            area = raw[..(int)want];
            recovered = 1;
            cut = "";
            outInterlace = interlace;
        }
        else if (interlace == 0)
        {
            // The new area is zero-filled, and the good rows are copied unchanged along with their
            // filter bytes.
            area = new byte[want];
            Array.Copy(raw, area, whole * (rowBytes + 1));
            byte[] greyRow = GreyRow(rowBytes, width, depth, channels, grey);
            for (long y = whole; y < height; y++)
            {
                long at = y * (rowBytes + 1);
                // Filter 2 (Up) with all-zero residuals decodes to the row above, so every missing
                // row repeats the last good row.
                if (whole > 0) area[at] = 2;
                else greyRow.CopyTo(area, at + 1);
            }
            // For example, 300 good rows of 400 give 0.75.
            recovered = (double)whole / height;
            cut = whole > 0 ? $"The {height - whole:N0} rows below repeat the last good row." : "No row came out whole; the picture is grey.";
            if (whole == 0)
                return ImageRepair.NotRepaired("PNG image", "not one row of its picture data is readable.");
        }
        else
        {
            // Deinterlace works in whole bytes per pixel, so sub-byte depths cannot go through it.
            if (depth < 8)
                return ImageRepair.NotRepaired("PNG image", "it is interlaced with fewer than 8 bits a sample, and its picture data is cut short.");
            (area, int passes, recovered) = Deinterlace(raw, width, height, depth, channels, grey);
            if (passes == 0 && recovered == 0)
                return ImageRepair.NotRepaired("PNG image", "not one row of its interlaced picture data is readable.");
            cut = $"It is interlaced: {passes} of its 7 passes came out whole, and the picture is filled in from them the way a browser shows one still loading. " +
                  "It is written back non-interlaced.";
        }
        var idat = PngWriter.Zlib(area);
        // If the normal compression is over the size limit, a faster level is tried once before
        // giving up.
        if (idat.Length > 0x03F0_0000) idat = PngWriter.Zlib(area, CompressionLevel.Fastest);
        if (idat.Length > 0x03F0_0000)
            return ImageRepair.NotRepaired("PNG image", "its picture compressed again would be larger than a repair may write.");
        var splice = new Splice().Keep(0, 8);
        // Deinterlaced output changes the interlace field, so the IHDR has to be rebuilt then as
        // well.
        if (headerRewritten || outInterlace != interlace)
            splice.Add(PngWriter.Ihdr(width, height, depth, colour, outInterlace));
        else
            splice.Keep(header.At, 12 + header.Length);
        bool animated = chunks.Any(c => c.Type == "acTL");
        int first = chunks.FindIndex(c => c.Type == "IDAT");
        // Only chunks between IHDR and the first IDAT are carried over, without animation or
        // truncated chunks. A PLTE with a bad CRC is resealed if its length is a plausible palette
        // (a multiple of 3, at most 768 bytes). Other chunks with a bad CRC are left out.
        for (int i = 1; i < first; i++)
        {
            var c = chunks[i];
            if (Animation.Contains(c.Type) || !c.Whole)
                continue;
            if (c.CrcOk)
                splice.Keep(c.At, 12 + c.Length);
            else if (c.Type == "PLTE" && c.Length % 3 == 0 && c.Length <= 768)
                splice.Keep(c.At, 8 + c.Length).Add(ImageRepair.BE32(PngWriter.ChunkCrc(d, c.At, c.Length)));
        }
        splice.Add(PngWriter.Idat(idat)).Add(PngWriter.End);
        reasons.Insert(0, intact
            ? "Reconstructed: its picture data is all there, but the chunk holding the end of it was cut short; the picture was compressed again into a new, whole IDAT and closed."
            : $"Reconstructed: its picture data stops being readable {ImageRepair.Percent(recovered)} of the way down — cut short, overwritten or unreadable. The rows above are kept exactly; the picture was compressed again and closed, so it opens in any viewer. {cut}");
        if (animated)
            reasons.Add("It was an animated PNG; the frames after the first were in the damaged part, and it is now a still picture.");
        if (dropped.Length > 0)
            reasons.Add(dropped);
        reasons.Add($"{width:N0} × {height:N0} pixels.");
        // Recovery of 99% or more counts as Good.
        return new ImageFix(splice, recovered >= 0.99 ? RecoveryConfidence.Good : RecoveryConfidence.Partial,
            intact ? "Picture Data Closed" : "Damaged End Cut Cleanly", reasons);
    }

    /// <summary>
    /// Re-emits the scanned chunks in their original order, substituting newHeader for IHDR when
    /// given. Truncated chunks, and damaged chunks whose length is implausible for their type, are
    /// counted in collected and omitted. Damaged chunks that pass are resealed with a recomputed
    /// CRC.
    /// </summary>
    private static ImageFix Mend(byte[] d, List<Chunk> chunks, List<(long At, long Length, string Type)> dropped,
        bool ended, byte[]? newHeader, List<string> reasons, string droppedNote, string? stopped)
    {
        var splice = new Splice().Keep(0, 8);
        int resealed = 0, collected = 0;
        foreach (var c in chunks)
        {
            if (c.Type == "IHDR" && newHeader != null)
            {
                splice.Add(newHeader);
                continue;
            }
            if (!c.Whole)
                collected++;
            else if (c.CrcOk)
                splice.Keep(c.At, 12 + c.Length);
            else
            {
                // Length checks per type: acTL has 8 bytes, fcTL 26, and fdAT needs at least its
                // 4-byte sequence number. IDAT and IEND are accepted at any length.
                bool fits = c.Type switch
                {
                    "IDAT" or "IEND" => true,
                    "PLTE" => c.Length % 3 == 0 && c.Length <= 768,
                    "acTL" => c.Length == 8,
                    "fcTL" => c.Length == 26,
                    "fdAT" => c.Length >= 4,
                    _ => false,
                };
                if (!fits)
                {
                    collected++;
                    continue;
                }
                // Copies the 8-byte header and the data, then appends the recomputed CRC in place
                // of the stored one.
                splice.Keep(c.At, 8 + c.Length).Add(ImageRepair.BE32(PngWriter.ChunkCrc(d, c.At, c.Length)));
                resealed++;
            }
        }
        if (!ended) splice.Add(PngWriter.End);
        // With nothing to change, no edit is offered.
        if (newHeader == null && resealed == 0 && collected == 0 && dropped.Count == 0 && ended) return null;
        var what = new List<string>();
        if (resealed > 0)
            what.Add($"{resealed:N0} {(resealed == 1 ? "chunk's checksum was" : "chunks' checksums were")} damaged while the data they cover is whole, and {(resealed == 1 ? "was" : "were")} written again");
        if (dropped.Count > 0 || collected > 0)
            what.Add(droppedNote.Length > 0 ? droppedNote.TrimEnd('.') : $"{collected:N0} damaged chunks dropped");
        if (!ended)
            what.Add(stopped == null ? "its closing IEND chunk was missing and was added" : $"{stopped}, after the whole picture; it was closed with IEND there");
        // The clauses are joined with semicolons and the first is capitalised, for example
        // "Repaired: the whole picture is there. 2 chunks' checksums were damaged…; its closing
        // IEND chunk was missing and was added."
        reasons.Insert(0, "Repaired: the whole picture is there. " +
                          string.Join("; ", what.Select((w, i) => i == 0 ? char.ToUpperInvariant(w[0]) + w[1..] : w)) + ".");
        return new ImageFix(splice, RecoveryConfidence.Good,
            newHeader != null ? "Header Rebuilt" : resealed > 0 ? "Checksums Corrected" : "Closed Cleanly", reasons);
    }

    /// <summary>
    /// Returns the four-letter chunk type at the offset, or null when it runs past either end or
    /// any byte is not an ASCII letter.
    /// </summary>
    private static string? TypeAt(byte[] d, long at)
    {
        if (at < 0 || at + 4 > d.Length) return null;
        for (int i = 0; i < 4; i++)
            if (!char.IsAsciiLetter((char)d[at + i])) return null;
        return System.Text.Encoding.ASCII.GetString(d, (int)at, 4);
    }

    /// <summary>
    /// Scans byte by byte, up to 4 MiB past from, for an offset whose type is four letters and
    /// whose stored CRC matches the data. It returns 0 when none is found, and since from is always
    /// at least 16, 0 never means a real position.
    /// </summary>
    private static long Resync(byte[] d, long from)
    {
        long until = Math.Min(d.Length - 12, from + 4 * 1024 * 1024);
        for (long at = from; at <= until; at++)
        {
            if (TypeAt(d, at + 4) == null) continue;
            long length = ImageRepair.U32BE(d, at);
            if (at + 12 + length <= d.Length && PngWriter.ChunkCrc(d, at, length) == ImageRepair.U32BE(d, at + 8 + length))
                return at;
        }
        return 0;
    }

    /// <summary>
    /// Samples per pixel for each PNG colour type; 0 marks an unknown type.
    /// </summary>
    private static int Channels(int colour) => colour switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };

    /// <summary>
    /// Bit depths that PNG allows for each colour type.
    /// </summary>
    private static bool ValidDepth(int depth, int colour) => colour switch
    {
        0 => depth is 1 or 2 or 4 or 8 or 16,
        3 => depth is 1 or 2 or 4 or 8,
        2 or 4 or 6 => depth is 8 or 16,
        _ => false,
    };

    /// <summary>
    /// Size of the inflated, filtered stream, or -1 for invalid fields. Non-interlaced example: 4
    /// rows of 10 RGB 8-bit pixels take 4 × 31 = 124. Interlaced, each non-empty Adam7 pass adds
    /// its own rows with filter bytes; a 1×1 8-bit grey image has only pass 0, giving 2 bytes.
    /// </summary>
    internal static long RawSize(long width, long height, int depth, int colour, int interlace)
    {
        if (width is <= 0 or > int.MaxValue || height is <= 0 or > int.MaxValue ||
            !ValidDepth(depth, colour) || interlace > 1) return -1;
        int channels = Channels(colour);
        if (interlace == 0)
            return height * ((width * channels * depth + 7) / 8 + 1);
        long total = 0;
        for (int pass = 0; pass < 7; pass++)
        {
            long w = (width - StartX[pass] + StepX[pass] - 1) / StepX[pass];
            long h = (height - StartY[pass] + StepY[pass] - 1) / StepY[pass];
            if (w > 0 && h > 0)
                total += h * ((w * channels * depth + 7) / 8 + 1);
        }
        return total;
    }

    /// <summary>
    /// Tries every valid colour type, depth and interlace combination, with candidate sizes taken
    /// from the header and from the inflated length. A candidate must match the length exactly and
    /// have valid filter bytes. The one changing the fewest header fields wins, and on ties the
    /// first found is kept.
    /// </summary>
    private static (int Width, int Height, int Depth, int Colour, int Interlace)? Recompute(
        byte[] raw, int width, int height, int depth, int colour, int interlace)
    {
        (int Width, int Height, int Depth, int Colour, int Interlace, int Distance)? best = null;
        foreach (int ct in new[] { 0, 2, 3, 4, 6 })
            foreach (int dp in new[] { 1, 2, 4, 8, 16 })
            {
                if (!ValidDepth(dp, ct)) continue;
                foreach (int il in new[] { 0, 1 })
                {
                    var dims = new List<(long W, long H)> { (width, height) };
                    long rowBytes = ((long)width * Channels(ct) * dp + 7) / 8;
                    if (il == 0 && width > 0 && raw.Length % (rowBytes + 1) == 0)
                        dims.Add((width, raw.Length / (rowBytes + 1)));
                    if (il == 0 && height > 0 && raw.Length % height == 0)
                    {
                        // With the header height, each row has raw.Length / height bytes minus one
                        // filter byte. For example, 31 bytes give 240 bits; for RGB 8-bit (24 bits
                        // a pixel) widths 9 to 10 are tried, and only 10 matches RawSize.
                        long bits = (raw.Length / height - 1) * 8L;
                        long per = (long)Channels(ct) * dp;
                        for (long w = Math.Max(1, (bits - 7) / per); w <= bits / per; w++)
                            dims.Add((w, height));
                    }
                    foreach (var (w, h) in dims)
                    {
                        if (RawSize(w, h, dp, ct, il) != raw.Length) continue;
                        bool filters = il == 0
                            ? FiltersValid(raw, (w * Channels(ct) * dp + 7) / 8, h)
                            : InterlacedFiltersValid(raw, (int)w, (int)h, dp, Channels(ct));
                        if (!filters) continue;
                        int distance = (w != width ? 1 : 0) + (h != height ? 1 : 0) + (dp != depth ? 1 : 0)
                                       + (ct != colour ? 1 : 0) + (il != interlace ? 1 : 0);
                        if (distance < (best?.Distance ?? int.MaxValue))
                            best = ((int)w, (int)h, dp, ct, il, distance);
                    }
                }
            }
        return best is { Distance: <= 2 } b ? (b.Width, b.Height, b.Depth, b.Colour, b.Interlace) : null;
    }

    /// <summary>
    /// Every row's first byte must be a PNG filter type, 0 to 4.
    /// </summary>
    private static bool FiltersValid(byte[] raw, long rowBytes, long rows)
    {
        for (long y = 0; y < rows; y++)
            if (raw[y * (rowBytes + 1)] > 4) return false;
        return true;
    }

    /// <summary>
    /// Walks the Adam7 passes as RawSize does. It fails if a filter byte is above 4 or the data
    /// ends before a row starts.
    /// </summary>
    private static bool InterlacedFiltersValid(byte[] raw, int width, int height, int depth, int channels)
    {
        long at = 0;
        for (int pass = 0; pass < 7; pass++)
        {
            long w = (width - StartX[pass] + StepX[pass] - 1) / StepX[pass];
            long h = (height - StartY[pass] + StepY[pass] - 1) / StepY[pass];
            if (w <= 0 || h <= 0) continue;
            long rowBytes = (w * channels * depth + 7) / 8;
            for (long y = 0; y < h; y++, at += rowBytes + 1)
                if (at >= raw.Length || raw[at] > 4) return false;
        }
        return true;
    }

    /// <summary>
    /// For a palette image, picks the index nearest to mid grey (128,128,128) by summed absolute
    /// difference; ties keep the lower index, and an empty palette gives 0. Sub-byte depths use the
    /// middle sample, such as 8 at 4 bits. Deeper images use 128 in every byte, with alpha at 255.
    /// </summary>
    private static byte[] GreyPixel(int depth, int colour, byte[] palette)
    {
        if (colour == 3)
        {
            int best = 0; int bestGap = int.MaxValue;
            for (int i = 0; i + 2 < palette.Length; i += 3)
            {
                int gap = Math.Abs(palette[i] - 128) + Math.Abs(palette[i + 1] - 128) + Math.Abs(palette[i + 2] - 128);
                if (gap < bestGap) { bestGap = gap; best = i / 3; }
            }
            return [(byte)best];
        }
        if (depth < 8)
            return [(byte)(1 << (depth - 1))];
        int bpp = depth / 8;
        var pixel = new List<byte>();
        for (int ch = 0; ch < Channels(colour); ch++)
        {
            bool opaque = colour is 4 && ch == 1 || colour is 6 && ch == 3;
            for (int i = 0; i < bpp; i++)
                pixel.Add(opaque ? (byte)255 : (byte)128);
        }
        return pixel.ToArray();
    }

    private static byte[] GreyRow(long rowBytes, int width, int depth, int channels, byte[] grey)
    {
        var row = new byte[rowBytes];
        if (depth < 8)
        {
            byte packed = 0;
            // Repeats the sample across the byte, so a 2-bit sample of 2 packs to 0b10101010.
            for (int i = 0; i < 8; i += depth) packed = (byte)((packed << depth) | grey[0]);
            Array.Fill(row, packed);
        }
        else
        {
            for (long i = 0; i < rowBytes; i++)
                row[i] = grey[i % grey.Length];
        }
        return row;
    }

    /// <summary>
    /// Undoes a PNG row filter in place. Left uses bytes already rebuilt in this row, above is the
    /// previous rebuilt row (zeros for a first row), and the byte casts wrap sums modulo 256.
    /// </summary>
    private static void Unfilter(int filter, Span<byte> row, ReadOnlySpan<byte> above, int bpp)
    {
        for (int i = 0; i < row.Length; i++)
        {
            int left = i < bpp ? 0 : row[i - bpp];
            int up = above[i];
            int upLeft = i < bpp ? 0 : above[i - bpp];
            row[i] = filter switch
            {
                1 => (byte)(row[i] + left),
                2 => (byte)(row[i] + up),
                3 => (byte)(row[i] + ((left + up) >> 1)),
                4 => (byte)(row[i] + Paeth(left, up, upLeft)),
                _ => row[i],
            };
        }
    }

    /// <summary>
    /// The PNG Paeth predictor picks whichever of left, up and up-left is closest to left + up −
    /// upLeft, preferring them in that order on ties.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>
    /// Pre-fills the picture with grey, then decodes passes in order, painting each pixel over its
    /// BlockW × BlockH block so finer passes refine coarser ones. It stops at the first row that is
    /// short or has a bad filter byte, and that pass is not counted. Empty passes count as whole.
    /// </summary>
    private static (byte[] Area, int Passes, double Recovered) Deinterlace(
        byte[] raw, int width, int height, int depth, int channels, byte[] grey)
    {
        int bpp = channels * depth / 8;
        long stride = (long)width * bpp;
        var image = new byte[stride * height];
        for (long i = 0; i < image.Length; i++)
            image[i] = grey[i % bpp % grey.Length];
        long at = 0;
        int passes = 0;
        bool broke = false;
        for (int pass = 0; pass < 7 && !broke; pass++)
        {
            int w = (width - StartX[pass] + StepX[pass] - 1) / StepX[pass];
            int h = (height - StartY[pass] + StepY[pass] - 1) / StepY[pass];
            if (w <= 0 || h <= 0)
            {
                passes++;
                continue;
            }
            int rowBytes = w * bpp;
            // Each pass is filtered on its own, so its first row sees a zero row above.
            var previous = new byte[rowBytes];
            var row = new byte[rowBytes];
            for (int y = 0; y < h; y++)
            {
                if (at + 1 + rowBytes > raw.Length || raw[at] > 4) { broke = true; break; }
                Array.Copy(raw, at + 1, row, 0, rowBytes);
                Unfilter(raw[at], row, previous, bpp);
                int targetY = StartY[pass] + y * StepY[pass];
                for (int x = 0; x < w; x++)
                {
                    int x0 = StartX[pass] + x * StepX[pass];
                    for (int dy = targetY; dy < Math.Min(height, targetY + BlockH[pass]); dy++)
                        for (int dx = x0; dx < Math.Min(width, x0 + BlockW[pass]); dx++)
                            Array.Copy(row, x * bpp, image, dy * stride + dx * bpp, bpp);
                }
                (row, previous) = (previous, row);
                at += 1 + rowBytes;
            }
            if (!broke) passes++;
        }
        // Output rows use filter 0 (the array starts zeroed), followed by the pixel bytes.
        var filtered = new byte[(stride + 1) * height];
        for (long y = 0; y < height; y++)
            Array.Copy(image, y * stride, filtered, y * (stride + 1) + 1, stride);
        long total = RawSize(width, height, depth,
            channels switch { 1 => 0, 2 => 4, 3 => 2, _ => 6 }, 1);
        return (filtered, passes, total <= 0 ? 0 : Math.Min(1, (double)at / total));
    }

    /// <summary>
    /// At is the offset of the length field, Length is the data length, and Whole is false for a
    /// chunk cut off by the end of the file.
    /// </summary>
    private readonly record struct Chunk(long At, long Length, string Type, bool CrcOk, bool Whole)
    {
        public long End => At + 12 + Length;
        public bool Ancillary => char.IsAsciiLetterLower(Type[0]);
    }

    /// <summary>
    /// 512 MiB cap on inflated picture data.
    /// </summary>
    private const long MaxRaw = 536_870_912;
    private static readonly HashSet<string> Extensions = ["png", "apng"];
    /// <summary>
    /// APNG animation chunk types; they are never dropped during the scan and never carried into a
    /// rebuilt still picture.
    /// </summary>
    private static readonly HashSet<string> Animation = ["acTL", "fcTL", "fdAT"];
    /// <summary>
    /// Adam7 pass origins and steps, as in the PNG standard.
    /// </summary>
    private static readonly int[] StartX = [0, 4, 0, 2, 0, 1, 0];
    private static readonly int[] StartY = [0, 0, 4, 0, 2, 0, 1];
    private static readonly int[] StepX = [8, 8, 4, 4, 2, 2, 1];
    private static readonly int[] StepY = [8, 8, 8, 4, 4, 2, 2];
    /// <summary>
    /// Size of the area each pass's pixel stands for until finer passes fill it in.
    /// </summary>
    private static readonly int[] BlockW = [8, 4, 4, 2, 2, 1, 1];
    private static readonly int[] BlockH = [8, 8, 4, 4, 2, 2, 1];
}
