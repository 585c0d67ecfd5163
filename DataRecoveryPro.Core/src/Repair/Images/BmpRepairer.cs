using System.Numerics;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Images;

/// <summary>
/// Repairs a Windows bitmap whose header disagrees with its pixels, whose end is missing,
/// or whose second header is damaged — and fills in the rows a cut file lost.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>The file-size field is checked against what the file holds and written again when it
/// is wrong.</item>
/// <item>The DIB header size names a shape of header — 12, 40, 52, 56, 64, 108, 124 — and one
/// that isn't is worked out from where the pixels start and how large the palette is, rather
/// than from the size field.</item>
/// <item>Where the pixels begin is worked out from the header and the palette when the file's
/// own figure lies outside the file, or leaves the rows running off its end where the
/// worked-out start would hold them all.</item>
/// <item>The pixel data size field is written again to match the pixels.</item>
/// </list>
/// <para>
/// A cut file is built again at its own size when at most 16 MB is missing — the rows there are
/// kept and the missing ones added back as grey. When more is missing, the picture is made as
/// tall as the rows that are there. A run-length-encoded picture is ended cleanly after its last
/// whole run.
/// </para>
/// </remarks>
public sealed class BmpRepairer : IFileRepairer
{
    private static readonly HashSet<string> Extensions = new() { "bmp", "dib" };

    public string Name => "Bitmap Image Repair";
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    public bool Applies(RecoverableFile file) => ImageRepair.Applies(file, Extensions);

    public IReadOnlyList<RecoverableFile> Repair(
        ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation)
    {
        var bytes = ImageRepair.Read(reader, file, cancellation);
        return bytes == null
            ? []
            : ImageRepair.Made(reader, file, nextId, Plan(bytes), "Bitmap image");
    }

    /// <summary>The bitmap's own DIB header sizes — this is not the full BITMAPFILEHEADER+DIB count.</summary>
    private static readonly HashSet<uint> HeaderSizes = [12, 40, 52, 56, 64, 108, 124];

    private const long MaxPadding = 16L * 1024 * 1024; // 16 MB of grey padding, at most (see Grey)

    /// <summary>the fix for <paramref name="d"/>, or <c>null</c> when there isn't one</summary>
    internal static ImageFix? Plan(byte[] d)
    {
        // 30 bytes covers the file header and the fields up to the bit depth of either header
        // shape.
        if (d.Length < 30 || d[0] != 'B' || d[1] != 'M')
            return null;
        long length = d.Length;
        uint claimedSize = ImageRepair.U32LE(d, 2);
        uint claimedOffset = ImageRepair.U32LE(d, 10);

        // the second header, whatever size that header claims to be
        uint headerSize = ImageRepair.U32LE(d, 14);
        bool os2 = headerSize == BitmapCore.OS2Header;

        // -- the picture itself, read from the header ---------------------------------
        long signedWidth, signedHeight;
        int planes, bits;
        uint compression = 0, imageSize = 0, colours = 0;
        if (os2)
        {
            signedWidth = ImageRepair.U16LE(d, 18);   // 12-byte OS/2 header: width and height are 16-bit,
            // OS/2 width is read unsigned but height signed, since a negative height marks a
            // top-down bitmap.
            signedHeight = (short)ImageRepair.U16LE(d, 20);   // planes then bit depth
            planes = ImageRepair.U16LE(d, 22);
            bits = ImageRepair.U16LE(d, 24);
        }
        else
        {
            // A Windows header needs 54 bytes to reach the colour count field.
            if (length < 54) return null;
            signedWidth = (int)ImageRepair.U32LE(d, 18);
            signedHeight = (int)ImageRepair.U32LE(d, 22);
            planes = ImageRepair.U16LE(d, 26);
            bits = ImageRepair.U16LE(d, 28);
            compression = ImageRepair.U32LE(d, 30);
            imageSize = ImageRepair.U32LE(d, 34);
            colours = ImageRepair.U32LE(d, 46);
        }
        if (planes != 1 ||
            bits is not (1 or 4 or 8 or 16 or 24 or 32) ||
            signedWidth is <= 0 or > 1_000_000 ||
            signedHeight == 0 || Math.Abs(signedHeight) > 1_000_000)
            return ImageRepair.NotRepaired("Bitmap image", "its picture header is damaged beyond working out.");
        if (compression is BitmapCore.Jpeg or BitmapCore.Png)
            return ImageRepair.NotRepaired("Bitmap image", "it holds a JPEG or PNG inside, which is repaired as that.");
        // Compression values above BitFields are rejected except AlphaBitFields, the only other
        // one this repair can size.
        if (compression is > BitmapCore.BitFields and not BitmapCore.AlphaBitFields)
            return ImageRepair.NotRepaired("Bitmap image", "its compression field is damaged.");
        bool rle = compression is 1 or 2;
        // RLE8 only encodes 8-bit pictures and RLE4 only 4-bit ones; any other pairing can't be
        // decoded.
        if (rle && bits != (compression == BitmapCore.Rle8 ? 8 : 4))
            return ImageRepair.NotRepaired("Bitmap image", "its compression does not fit its colour depth.");

        // An indexed picture holds the colour count its header names when that is below the
        // full palette, else the full palette; a deeper picture holds at most 256 entries.
        // OS/2 entries are 3 bytes, Windows entries 4.
        long paletteEntries = bits <= 8
            ? colours > 0 && colours < 1u << bits ? colours : 1L << bits
            : Math.Min(colours, 256);
        int entryBytes = os2 ? 3 : 4;
        int maskBytes = compression switch { BitmapCore.BitFields => 12, BitmapCore.AlphaBitFields => 16, _ => 0 };

        var evidence = new List<string>();
        var patches = new List<(long Offset, byte[] Bytes)>();

        // ---------------- the second header -------------------------------------
        //
        // A DIB header size is one of a handful of fixed values, and a value that isn't one
        // was damaged. The size is worked out from where the pixels start and how large the
        // palette is, with and without colour masks; failing that, a colour space the larger
        // headers carry names one of those, and otherwise it is the 40-byte Windows header.
        uint unhead = headerSize;
        if (!HeaderSizes.Contains(headerSize))
        {
            // from where the data starts and how large the palette is — never from the size
            // field, which is what is being replaced
            uint hiddenHeader = (uint)Math.Max(0L, claimedOffset - 14u - paletteEntries * entryBytes);
            uint withoutMasks = (uint)Math.Max(0L, hiddenHeader - maskBytes);
            uint added = length >= 74 ? ImageRepair.U32LE(d, 70) : 0; // 108+ headers claim a colour space
            bool knownSpace = added is 0 or 0x73524742 /*sRGB*/ or 0x57696E20 /*Win */ or 0x4C494E4B /*LINK*/ or 0x4D424544 /*MBED*/;
            // Only sizes of 40 and up are taken from the offset, so a guess never lands on the
            // 12-byte OS/2 header, whose fields sit elsewhere.
            unhead = HeaderSizes.Contains(hiddenHeader) && hiddenHeader >= 40 ? hiddenHeader
                : HeaderSizes.Contains(withoutMasks) && withoutMasks >= 40 ? withoutMasks
                : knownSpace && added != 0 ? claimedOffset >= 124 + 14 ? 124u : 108u
                : 40u;
            patches.Add((14, ImageRepair.LE32(unhead)));
            evidence.Add(
                $"Its second header's size was damaged ({headerSize:N0}); it is a {unhead}-byte header, and the size was written again.");
        }

        // ---------------- where the pixels start, and how long they are ---------
        long masks = unhead == BitmapCore.WindowsHeader ? maskBytes : 0;   // the colour masks follow a 40-byte header
        long pixelsAt = 14 + unhead + masks + paletteEntries * entryBytes;
        // Rows are padded to a whole 4-byte word: a 3-pixel 24-bit row is 72 bits, (72 + 31) / 32
        // * 4 = 12 bytes, not 9.
        long rowBytes = (signedWidth * bits + 31) / 32 * 4;
        long rows = Math.Abs(signedHeight);
        long needed = rowBytes * rows;

        if (pixelsAt >= length)
            return ImageRepair.NotRepaired("Bitmap image", "it is cut short before its pixels begin.");

        // A viewer starts the pixels where the header says. A figure outside the file is
        // replaced by where the header and palette put them, and so is one that leaves the
        // rows running off the end when the worked-out start would hold them all. Rows merely
        // missing from the end leave the offset alone: the data really is there.
        long offset = claimedOffset;
        // The pixel start can't sit inside the headers and palette, since a viewer would read
        // header bytes as pixels; an offset at or past the end leaves no pixels at all.
        bool outOfRange = offset < pixelsAt || offset >= length;
        // Only moved when the claimed start truncates the rows but the worked-out start holds
        // every row; RLE is left out because its length doesn't follow from the row count.
        bool misaligned = !rle && offset != pixelsAt && length - offset < needed && !(length - pixelsAt < needed);
        if (outOfRange || misaligned)
        {
            offset = pixelsAt;
            patches.Add((10, ImageRepair.LE32((uint)offset)));
            evidence.Add(
                $"Where its pixels start was damaged (byte {claimedOffset:N0}); from its header and palette they start at byte {offset:N0}, and that was written again.");
        }
        long covered = length - offset;

        byte[]? tailBytes = null;
        RecoveryConfidence confidence = RecoveryConfidence.Good;
        string status = "Header Rebuilt";
        long end, pixelBytes;

        // RLE is compressed: one pair of bytes can mean a thousand pixels, so its runs end
        // where its own markers say, not where the rows do.
        if (rle)
        {
            var (runEnd, ended) = RleEnd(d, offset, compression == BitmapCore.Rle8);
            pixelBytes = runEnd - offset;
            end = runEnd;
            if (!ended)
            {
                if (pixelBytes <= 0)
                    return ImageRepair.NotRepaired("Bitmap image", "not one run of its compressed pixels is readable.");
                // The end-of-bitmap marker 0,1 closes the runs so a viewer stops there rather than
                // reading past the cut.
                tailBytes = [0, 1]; // end of bitmap
                pixelBytes += tailBytes.Length;
                confidence = RecoveryConfidence.Partial;
                status = "Damaged End Cut Cleanly";
                evidence.Insert(0,
                    "Reconstructed: its run-length-encoded pixels were cut short or damaged; they were ended cleanly after the last whole run, and viewers show the rest of the picture as blank.");
            }
        }
        else if (covered >= needed)
        {
            // every row is there; a 124-byte header's colour profile stored after the pixels
            // is kept with them
            pixelBytes = needed;
            end = offset + needed;
            if (unhead == 124 && length >= 138)
            {
                // The profile offset in a 124-byte header counts from the header's own start,
                // hence the 14 added.
                long profileAt = 14 + ImageRepair.U32LE(d, 126);
                long profileSize = ImageRepair.U32LE(d, 130);
                // A profile is kept only when it lies wholly after the pixels and inside the file.
                if (profileSize > 0 && profileAt >= end && profileAt + profileSize <= length)
                    end = profileAt + profileSize;
            }
        }
        else
        {
            // A negative coverage counts as no rows; a part row left at the end is not counted as
            // good.
            long goodRows = Math.Max(0, covered) / rowBytes;
            if (goodRows == 0)
                return ImageRepair.NotRepaired("Bitmap image", "not one row of its pixels is there.");

            double goodFraction = goodRows / (double)rows;
            bool bottomUp = signedHeight > 0; // bottom-up bitmaps — rows stored last row first
            string portion = bottomUp ? "top" : "bottom";   // what sits at the end, in terms of the picture

            // Up to 16 MB of missing rows are added back as grey; past that the picture is
            // made as tall as the rows that are there.
            long notCovered = needed - Math.Max(0, covered);
            if (notCovered <= MaxPadding)
            {
                end = length;
                // The remainder of coverage over the row length lets the fill carry on from where
                // the last part row broke off, so the pattern stays aligned to rows.
                tailBytes = Grey(d, notCovered, Math.Max(0, covered) % rowBytes, rowBytes, bits,
                    compression, unhead, paletteEntries, entryBytes);
                pixelBytes = needed;
                evidence.Insert(0,
                    $"Reconstructed: the file was cut short, and {ImageRepair.Percent(1 - goodFraction)} of the picture — its " +
                    $"{portion}, since the file stores that part last — was missing. The {goodRows:N0} rows that are there are " +
                    $"kept exactly; the missing ones were added back as grey, so it opens at its own size.");
            }
            else
            {
                end = offset + goodRows * rowBytes;
                pixelBytes = goodRows * rowBytes;
                // A negative height marks a top-down bitmap, so the sign is kept while the height
                // shrinks.
                long newHeight = bottomUp ? goodRows : -goodRows;
                patches.Add(os2
                    ? (20, ImageRepair.LE16((ushort)(short)newHeight))
                    : (22, ImageRepair.LE32((uint)(int)newHeight)));
                evidence.Insert(0,
                    $"Reconstructed: the file was cut short, and {ImageRepair.Percent(1 - goodFraction)} of the picture — its " +
                    $"{portion} — was missing. The picture was made {goodRows:N0} rows tall, the rows that are there, kept exactly.");
            }
            // Losing under 1% of rows still counts as a good recovery.
            confidence = goodFraction >= 0.99 ? RecoveryConfidence.Good : RecoveryConfidence.Partial;
            status = "Missing Rows Filled";
            if (notCovered > MaxPadding)
                status = "Cut To The Rows Still There";
        }

        // the header's figures must say what is now so
        long total = end + (tailBytes?.Length ?? 0);
        // A size field of zero is left alone when nothing was added or cut, since the file already
        // matches what it holds.
        if (claimedSize != total && (claimedSize != 0 || total != length))
        {
            patches.Add((2, ImageRepair.LE32((uint)Math.Min(total, uint.MaxValue))));
            evidence.Add($"The file size its header gives was wrong ({claimedSize:N0}); it is {total:N0} bytes, and that was written again.");
        }
        // A zero pixel-size field is allowed for uncompressed pictures but must be set for RLE
        // ones, whose size can't be worked out from the rows; OS/2 headers have no such field.
        if (!os2 && imageSize != 0 && imageSize != pixelBytes ||
            !os2 && rle && imageSize != pixelBytes)
        {
            patches.Add((34, ImageRepair.LE32((uint)pixelBytes)));
            // A reconstructed picture's report already explains the new pixel size, so it isn't
            // given twice.
            if (evidence.Count == 0 || !evidence[0].StartsWith("Reconstructed", StringComparison.Ordinal))
                evidence.Add($"The pixel data size its header gives was wrong ({imageSize:N0}); it is {pixelBytes:N0} bytes, and that was written again.");
        }

        // No patch and no added bytes means nothing to change; even a file with trailing bytes
        // past the pixels is left as it is.
        if (patches.Count == 0 && tailBytes == null && end == length)
            return null;
        if (patches.Count == 0 && tailBytes == null)
            return null;
        if (!evidence.Any(r => r.StartsWith("Reconstructed", StringComparison.Ordinal)))
            evidence.Insert(0, "Repaired: every pixel is there; its headers disagreed with the picture and were written again to match it.");

        evidence.Add($"{signedWidth:N0} × {rows:N0} pixels, {bits}-bit.");
        return new ImageFix(Splice.Patched(end, patches, tailBytes), confidence, status, evidence);
    }

    /// <summary>where an RLE picture's runs end — by its own end marker if it has one, else after the last whole run</summary>
    private static (long End, bool Proper) RleEnd(byte[] d, long at, bool rle8)
    {
        long lastGood = at;
        // Every step reads at least a two-byte pair, so the loop stops once fewer than two bytes
        // remain.
        while (at + 2 <= d.Length)
        {
            byte count = d[at], value = d[at + 1];
            if (count > 0) { at += 2; }                                  // a run: count bytes of a colour
            else if (value == 0) { at += 2; }                            // end of line
            else if (value == 1) return (at + 2, true);                 // end of bitmap
            else if (value == 2) at += 4;                               // move
            else
            {
                // In RLE4 two pixels share a byte, so 5 literal pixels take 3 bytes; an odd byte
                // count is padded to a whole 16-bit word.
                int literal = rle8 ? value : (value + 1) / 2;            // an escape: a row of raw pixels,
                at += 2 + literal + (literal & 1);                       // padded to a whole word
            }
            // A run cut off by the end of the file isn't counted, so the end stays after the last
            // whole run.
            if (at > d.Length) break;
            // Only a step that fits wholly moves the end of the good runs forward.
            lastGood = at;
        }
        return (lastGood, false);
    }

    /// <summary>
    /// Bytes to add past a picture's end so nothing the viewer shows moves and the picture
    /// opens at its own size.
    /// </summary>
    /// <remarks>
    /// What's added has to <em>look</em> grey, and how that is stored depends on the picture:
    /// indexed pictures take the palette entry closest to grey, pictures with <c>BitFields</c>
    /// masks take the top bit of each of the file's own masks, 16-bit pictures without masks
    /// take the top bits of 5-5-5, and 24- and 32-bit pictures take 128 in every channel.
    /// </remarks>
    private static byte[] Grey(byte[] d, long count, long start, long stride, int bpp, uint compression,
        uint dib, long paletteEntries, int entryBytes)
    {
        // The single colour every byte of this picture's rows takes: grey, or the palette
        // entry or pixel value closest to it.
        byte[] grey;
        if (bpp <= 8)
        {
            // The palette follows the header and, after a 40-byte header, the colour masks.
            long at = 14 + dib + (dib == BitmapCore.WindowsHeader
                ? compression switch { BitmapCore.BitFields => 12, BitmapCore.AlphaBitFields => 16, _ => 0 } : 0);
            // the entry whose own bytes are closest to grey
            int bestIndex = 0, bestError = int.MaxValue;
            // The search stops at the end of the file when a cut palette holds fewer entries than
            // claimed.
            for (int i = 0; i < paletteEntries && at + (i + 1) * entryBytes <= d.Length; i++)
            {
                long colour = at + i * entryBytes;
                int error = Math.Abs(d[colour] - 128) + Math.Abs(d[colour + 1] - 128) + Math.Abs(d[colour + 2] - 128);
                if (error < bestError) { bestError = error; bestIndex = i; }
            }
            // the entry's index is repeated across every pixel of the byte
            byte filled = 0;
            // For example, at 4 bits, index 7 fills the byte as 0x77; at 1 bit, index 1 fills it
            // as 0xFF.
            for (int shift = 0; shift < 8; shift += bpp)
                filled = (byte)(filled << bpp | bestIndex);
            grey = [filled];
        }
        else if (bpp == 16 || (compression is BitmapCore.BitFields or BitmapCore.AlphaBitFields))
        {
            // The highest set bit of a mask is half its full value, which comes out as mid grey:
            // 0x7C00 gives 0x4000.
            static uint Top(uint mask) => mask == 0 ? 0 : 1u << (31 - BitOperations.LeadingZeroCount(mask));
            (uint red, uint green, uint blue) = (31 << 10, 31 << 5, 31u);
            if (compression is BitmapCore.BitFields or BitmapCore.AlphaBitFields && d.Length >= 66)
            {
                // the file's own masks, and the top bit of each
                uint mRed = ImageRepair.U32LE(d, 54), mGreen = ImageRepair.U32LE(d, 58), mBlue = ImageRepair.U32LE(d, 62);
                (red, green, blue) = (mRed, mGreen, mBlue);
            }
            else if (bpp == 32) (red, green, blue) = (0xFF0000, 0xFF00, 0xFF);
            uint white = Top(red) | Top(green) | Top(blue);
            // Bits outside the colour masks are taken as alpha and set, so the filled pixels come
            // out opaque.
            uint alpha = bpp == 32 ? ~(red | green | blue) : 0u;
            // in 32-bit every bit outside the colour masks is set, so the pixel is opaque
            white |= alpha;
            grey = bpp == 16
                ? [(byte)white, (byte)(white >> 8)]
                : [(byte)white, (byte)(white >> 8), (byte)(white >> 16), (byte)(white >> 24)];
        }
        else
        {
            // 24-bit, and 32-bit without masks: every colour channel is 128, and a 32-bit
            // picture's fourth byte is 255
            grey = bpp == 32 ? [128, 128, 128, 255] : [128, 128, 128];
        }

        var fill = new byte[count];
        // The fill repeats the grey pattern from the row position where coverage stopped, so each
        // pixel's bytes line up with the row start.
        for (long i = 0; i < count; i++) fill[i] = grey[(int)((i + start) % stride % grey.Length)];
        return fill;
    }

    public BmpRepairer() { }
}
