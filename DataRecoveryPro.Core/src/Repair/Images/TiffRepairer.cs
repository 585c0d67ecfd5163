using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Images;

/// <summary>
/// Puts a TIFF's chain of picture directories back together and cuts its pictures to the data that is there.
/// Each directory holds a pointer to the next one; when a pointer is damaged, the directories it no longer
/// reaches are searched for in the file and linked in again, and the chain is ended where it now ends. Where
/// the file was cut short inside a picture, the strips or tiles still wholly in the file are kept, in order,
/// and the picture is written shorter to the rows it has. Pages whose picture data is gone are unlinked.
/// </summary>
public sealed class TiffRepairer : IFileRepairer
{
    public string Name => "TIFF Image Repair";

    private static readonly HashSet<string> Extensions = new() { "tif", "tiff" };

    System.Collections.Generic.IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    public bool Applies(RecoverableFile file) => ImageRepair.Applies(file, Extensions);

    public System.Collections.Generic.IReadOnlyList<RecoverableFile> Repair(
        ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation)
    {
        byte[] d = ImageRepair.Read(reader, file, cancellation);
        return d is null ? Array.Empty<RecoverableFile>()
            : ImageRepair.Made(reader, file, nextId, Plan(d, cancellation), "TIFF image");
    }

    internal static ImageFix? Plan(byte[] d, CancellationToken cancellation = default)
    {
        // Under 16 bytes there is no room for a header plus a one-entry directory, so nothing is
        // tried.
        if (d.Length < 16) return null;
        bool big;
        // "II" means little-endian and "MM" big-endian; anything else is not a TIFF and is left
        // alone.
        if (d[0] == 0x49 && d[1] == 0x49) big = false;
        else if (d[0] == 0x4D && d[1] == 0x4D) big = true;
        else return null;

        // The first read only needs the byte order, so a classic reader is enough to fetch the
        // magic number; the reader is then remade with BigTIFF sizes when the magic is 43.
        var t = new Tiff(d, big, false);
        ulong magic = t.Read(2, 2);
        if (magic is not (42 or 43)) return null;
        t = new Tiff(d, big, magic == 43);
        // A BigTIFF header must state 8-byte offsets and a zero reserved word; otherwise the sizes
        // used everywhere below would be wrong.
        if (t.BigTiff && (t.Read(4, 2) != 8 || t.Read(6, 2) != 0)) return null;

        var patches = new List<(long At, byte[] Value)>();
        var repairs = new List<string>();

        // --- The chain of directories can end or stop early, in different places -----------------------

        var chain = new List<Ifd>();
        var seen = new HashSet<long>();
        long at = t.FirstField;
        // A pointer that runs past the end reads as ulong.MaxValue, which is not below the file
        // length, so the walk treats it as broken rather than as the end.
        ulong link = t.Read(at, t.OffSize);
        Ifd? broke = null;
        bool brokeChain = false;
        while (link != 0)
        {
            // The walk stops at a pointer that leads to no directory or back to one already seen, or,
            // for the first, to a directory that holds no picture.
            Ifd? ifd = link < (ulong)d.Length && !seen.Contains((long)link) ? t.IfdAt((long)link) : null;
            if (ifd is null || (chain.Count == 0 && !ifd.IsPicture))
            {
                brokeChain = true;
                break;
            }
            seen.Add(ifd.At); chain.Add(ifd); at = ifd.NextFieldAt; link = t.Read(at, t.OffSize); broke = ifd;
            // Caps the walk so a long run of chained look-alike directories cannot grow the list
            // without end.
            if (chain.Count > 10_000) { brokeChain = true; break; }
        }
        if (brokeChain)
        {
            cancellation.ThrowIfCancellationRequested();
            var extra = Search(t, chain, cancellation);
            // at still holds the field whose pointer failed: the header's first pointer if nothing
            // was read, else the last good page's next field.
            long into = at;
            int relinked = 0;
            foreach (Ifd ifd in extra)
            {
                // The broken link is pointed at the next directory found, and that one's link at the one
                // after it.
                patches.Add((into, t.Bytes((ulong)ifd.At, t.OffSize)));
                chain.Add(ifd);
                into = ifd.NextFieldAt;
                relinked++;
            }
            // Written even when nothing was relinked, so the bad pointer that stopped the walk
            // becomes a clean end of chain.
            patches.Add((into, new byte[t.OffSize])); // ends the chain, wherever it now ends
            if (chain.Count == 0) return ImageRepair.NotRepaired("TIFF image", "no picture directory is left in it.");
            repairs.Add(broke is null
                ? "Its header's pointer to the first picture was damaged; the picture's directory was found in the file and the pointer written again" + (relinked > 1 ? $", with {relinked - 1:N0} more {(relinked == 2 ? "page" : "pages")} after it linked in" : "") + "."
                : relinked > 0
                    ? $"The link from page {chain.IndexOf(broke) + 1} to the next was damaged; {relinked:N0} more {(relinked == 1 ? "page was" : "pages were")} found in the file and linked in again."
                    : $"The link after page {chain.IndexOf(broke) + 1} pointed at nothing; the file now ends its pages there.");
        }

        // --- Each page's picture may run off the end of the file -----------------------------------

        int cut = 0;
        // Stays 1 unless the first page is cut; with a cut first page it holds the share of rows
        // kept, which decides the confidence below.
        double firstDone = 1;
        var kept = new List<Ifd>();
        foreach (Ifd ifd in chain)
        {
            cancellation.ThrowIfCancellationRequested();
            (bool ok, var body, double done, string? note) = CutToData(t, ifd);
            if (!ok)
            {
                // The first one's picture is not there at all: there is no page to make a file out of.
                if (kept.Count == 0 && ifd == chain[0]) return ImageRepair.NotRepaired("TIFF image", note ?? "its first picture's data is gone.");
                continue;
            }
            patches.AddRange(body);
            // Notes are put at the front so the cut-short message, which starts with
            // "Reconstructed", leads the list and suppresses the general opening line added below.
            if (body.Count > 0) { cut++; if (ifd == chain[0]) firstDone = done; if (note is not null) repairs.Insert(0, note); }
            kept.Add(ifd);
        }
        if (kept.Count < chain.Count)
        {
            // Pages whose picture is gone are unlinked: the links written so far are dropped, and the
            // header and each kept page are pointed at the next kept one, the last at zero.
            patches.RemoveAll(p => p.At == t.FirstField || chain.Any(i => p.At == i.NextFieldAt));
            // Patched only where the stored value differs, so links that are already right are not
            // rewritten.
            if ((long)t.Read(t.FirstField, t.OffSize) != kept[0].At) patches.Add((t.FirstField, t.Bytes((ulong)kept[0].At, t.OffSize)));
            for (int i = 0; i < kept.Count; i++)
            {
                long to = i + 1 < kept.Count ? kept[i + 1].At : 0;
                if ((long)t.Read(kept[i].NextFieldAt, t.OffSize) != to)
                    patches.Add((kept[i].NextFieldAt, t.Bytes((ulong)to, t.OffSize)));
            }
            int gone = chain.Count - kept.Count;
            repairs.Add($"{gone:N0} {(gone == 1 ? "page's" : "pages'")} picture data is wholly past the end of what was found; "
                + $"{(gone == 1 ? "it was" : "they were")} taken out of the file's list of pages.");
        }
        // No patches means nothing was wrong with the chain or the pictures, so no repaired copy
        // is made.
        if (patches.Count == 0) return null;

        if (!repairs.Any(r => r.StartsWith("Reconstructed", StringComparison.Ordinal)))
            repairs.Insert(0, cut > 0 || kept.Count < chain.Count
                ? "Reconstructed: part of its picture data was cut off; what is there is kept exactly."
                : "Repaired: its picture data is all there; the links between its parts were damaged and were written again.");
        long w = t.Value(kept[0], 256, 0), h = t.Value(kept[0], 257, 0);
        if (w > 0) repairs.Add($"{w:N0} × {h:N0} pixels{(kept.Count > 1 ? $", {kept.Count:N0} pages" : "")}.");
        // High only when the first page's rows are all kept and no page was dropped; at least 99
        // per cent of rows counts as whole.
        var confidence = firstDone >= 0.99 && kept.Count == chain.Count ? RecoveryConfidence.Excellent : RecoveryConfidence.Good;
        string how = cut > 0 ? "Cut To The Strips Still There"
            : kept.Count < chain.Count ? "Missing Pages Dropped" : "Page Links Rebuilt";
        return new ImageFix(Splice.Patched(d.Length, patches), confidence, how, repairs);
    }

    /// <summary>
    /// The picture directories in the file that the chain does not reach, in the order they sit in the
    /// file; those that another directory points to as a subimage or a sub-directory are taken out.
    /// </summary>
    private static List<Ifd> Search(Tiff t, List<Ifd> chain, CancellationToken cancellation)
    {
        var found = new List<Ifd>();
        var reachable = chain.Select(i => i.At).ToHashSet();
        var subs = new HashSet<long>();
        byte[] d = t.D;
        // Directories are word-aligned, so the walk goes two bytes at a time from 8.
        for (long at = 8; at + 2 + 12 <= d.Length; at += sizeof(ushort))
        {
            // Checks for cancellation once every 1 MiB of positions (every 0x100000 bytes).
            if ((at & 0xFFFFF) == 0) cancellation.ThrowIfCancellationRequested();
            // The count must be one a directory can have, and the first tag one a picture's directory
            // begins with, so most positions are passed over after reading a few bytes.
            ulong n = t.Read(at, t.CountSize);
            // The 512 cap is tighter than IfdAt's 4096, to reject noise early; IfdAt still does
            // the full check.
            if (n is 0 or > 512) continue;
            ulong first = t.Read(at + t.CountSize, 2);
            // Tags 254 to 256 are those a sorted picture directory starts with, since tags ascend
            // and width is 256.
            if (first is < 254 or > 256 || reachable.Contains(at) || t.IfdAt(at) is not { } one) continue;
            if (!one.IsPicture || t.Value(one, 256, 0) <= 0 || t.Value(one, 257, 0) <= 0) continue;
            found.Add(one);
            // Directories named by SubIFDs (330), Exif (34665), GPS (34853) or interoperability
            // (40965) pointers belong to another page, not to the page chain, so they are not
            // relinked as pages.
            foreach (int subTag in new[] { 330, 34665, 34853, 40965 })
                if (t.Values(one[subTag], 64) is { } subs1)
                    foreach (long v in subs1) subs.Add(v);
        }
        foreach (Ifd ifd in chain)
            foreach (int subTag in new[] { 330, 34665, 34853, 40965 })
                if (t.Values(ifd[subTag], 64) is { } subs1)
                    foreach (long v in subs1) subs.Add(v);
        // Found directories keep their file order, which becomes the page order after the break.
        return found.Where(i => !subs.Contains(i.At)).ToList();
    }

    /// <summary>Its picture, cut to what it has of every strip or tile, with the directory that matches.</summary>
    private static (bool Ok, List<(long At, byte[] Value)> Body, double Done, string? Note)
        CutToData(Tiff t, Ifd ifd)
    {
        var body = new List<(long At, byte[] Value)>();
        bool tiled = ifd[324] is not null;
        Entry offs = tiled ? ifd[324]! : ifd[273]!,
              lens = tiled ? ifd[325]! : ifd[279]!;
        long[]? offsets = t.Values(offs), lengths = t.Values(lens);
        if (offsets is null || lengths is null || offsets.Length != lengths.Length || offsets.Length == 0)
            return (true, body, 1, null);

        long avail = t.D.Length;
        int have = -1;
        for (int i = 0; i < offsets.Length; i++)
            if (offsets[i] + lengths[i] > avail || offsets[i] >= avail) { have = i; break; }
        if (have < 0) return (true, body, 1, null);        // the picture is all there

        long W = t.Value(ifd, 256, 0), H = t.Value(ifd, 257, 0);
        if (W <= 0 || H <= 0) return (false, body, 0, "its picture size is damaged.");
        // With separate planes (284 = 2) the strip list holds each plane in turn, so cutting it at
        // one index would not give whole rows; such pictures are left as they are.
        if (t.Value(ifd, 284, 1) == 2) return (true, body, 1, null); // separate planes: not cut this way
        long rows, dirCount;
        long? cutTiles = null;
        if (tiled)
        {
            long tw = t.Value(ifd, 322, 0), th = t.Value(ifd, 323, 0);
            if (tw <= 0 || th <= 0) return (true, body, 1, null);
            long across = (W + tw - 1) / tw;
            // Only whole rows of tiles are kept; with 5 tiles across and the 13th tile missing,
            // have is 12, 2 tile rows and 10 tiles stay.
            long tiles = have / across;
            if (tiles == 0) return (false, body, 0, "not one whole row of its tiles is in the file.");
            rows = Math.Min(H, tiles * th);
            dirCount = tiles * across;
        }
        else
        {
            // Rows per strip falls back to H, i.e. one strip, and is clamped so a zero or
            // oversized value cannot divide the picture wrongly.
            long per = Math.Clamp(t.Value(ifd, 278, H), 1, H);
            rows = Math.Min(H, have * per);
            dirCount = have;
            // An uncompressed strip that is partly there keeps the whole rows it has, since each of its
            // rows takes the same number of bytes.
            if (t.Value(ifd, 259, 1) == 1 && offsets[have] < avail)
            {
                long spp = t.Value(ifd, 277, 1);
                long bps = t.Values(ifd[258]) is { } bits && bits.Length > 0 ? bits[0] : 1;
                // Bytes per row, rounded up to whole bytes: 100 pixels of 3 samples at 8 bits is
                // (2400+7)/8 = 300.
                long rowBytes = (W * spp * bps + 7) / 8;
                long whole = rowBytes > 0 ? Math.Min(per, (avail - offsets[have]) / rowBytes) : 0;
                // The partial strip may not add rows past the picture's height.
                whole = Math.Min(whole, H - rows);
                // The partly present strip becomes a last, shorter strip whose length is just its
                // whole rows.
                if (whole > 0) { rows += whole; dirCount++; cutTiles = whole * rowBytes; }
            }
            if (dirCount == 0) return (false, body, 0, "not one whole strip of its picture is in the file.");
        }

        // The height is written in its entry, and both lists get the new count; a list that now fits in
        // its entry is written there, and a shortened last strip's length is written in place where the
        // list stays outside it.
        Entry h = ifd[257];
        // The height is written in place as a single value, padded to the cell.
        body.Add((h.ValueAt, Inline(t, h.Type, rows)));
        foreach ((Entry e, long[] all) in new[] { (offs, offsets), (lens, lengths) })
        {
            if (e == lens && cutTiles is { } newLast) all[dirCount - 1] = newLast;
            // The count field follows the 2-byte tag and 2-byte type, so it is at At + 4, 4 bytes
            // in classic TIFF and 8 in BigTIFF.
            body.Add((e.At + 4, t.Bytes((ulong)dirCount, t.BigTiff ? 8 : 4)));
            int size = Tiff.TypeSize(e.Type);
            // A list that used to sit behind a pointer may now fit in the cell, and then it has to
            // be stored in the cell, since readers only follow the pointer when the data does not
            // fit.
            if (dirCount * size <= t.OffSize)
            {
                byte[] inline = new byte[t.OffSize];
                for (int i = 0; i < dirCount; i++) t.Bytes((ulong)all[i], size).CopyTo(inline, i * size);
                body.Add((e.ValueAt, inline));
            }
            else if (e == lens && cutTiles is { } last)
                body.Add((t.ValuesAt(e) + (dirCount - 1) * size, t.Bytes((ulong)last, size)));
        }

        double done = (double)rows / H;
        string what = tiled ? "tiles" : "strips";
        return (true, body, done,
            $"Reconstructed: the file was cut short, and its picture's {what} after {ImageRepair.Percent(done)} "
            + $"of the way down are missing. The picture was made {rows:N0} rows tall, the part that is there, "
            + "kept exactly; the rest is gone.");
    }

    /// <summary>An entry's new count or its one value, written at the start of its value cell.</summary>
    private static byte[] Inline(Tiff t, int type, long value)
    {
        byte[] b = new byte[t.OffSize];
        // Width at least 1 so an unknown type still writes a byte rather than nothing.
        t.Bytes((ulong)value, Math.Max(1, Tiff.TypeSize(type))).CopyTo(b, 0);
        return b;
    }

    /// <summary>
    /// A directory entry. Its value is in <see cref="ValueAt"/> if the count times the type's size fits,
    /// and behind a pointer there if it does not.
    /// </summary>
    private sealed record Entry(long At, int Tag, int Type, long Count, long ValueAt);

    /// <summary>
    /// A picture directory: where it is, its entries, and the pointer to the next directory, which is
    /// <see cref="NextFieldAt"/> and is what has to become a zero if the chain stops here.
    /// </summary>
    private sealed record Ifd(long At, List<Entry> Entries, long NextFieldAt, long Next)
    {
        public Entry? this[int tag] => Entries.FirstOrDefault(e => e.Tag == tag);
        /// <summary>A picture's directory: it has a width, a height, and strips or tiles.</summary>
        public bool IsPicture => this[256] is not null && this[257] is not null && (this[273] is not null && this[279] is not null || this[324] is not null && this[325] is not null);
    }

    private sealed class Tiff
    {
        private readonly bool big;
        public readonly byte[] D;
        public readonly bool BigTiff;
        public Tiff(byte[] d, bool big, bool bigTiff) { this.big = big; D = d; BigTiff = bigTiff; }

        public int OffSize => BigTiff ? 8 : 4;
        public int EntrySize => BigTiff ? 20 : 12;
        public int CountSize => BigTiff ? 8 : 2;
        public long FirstField => BigTiff ? 8 : 4;

        public ulong Read(long at, int size)
        {
            // Out-of-range reads give ulong.MaxValue, which callers see as an invalid count or
            // pointer.
            if (at < 0 || at + size > D.Length) return ulong.MaxValue;
            ulong x = 0;
            for (int i = 0; i < size; i++) x = big ? x << 8 | D[at + i] : x | ((ulong)D[at + i]) << (8 * i);
            return x;
        }

        public byte[] Bytes(ulong value, int size)
        {
            byte[] b = new byte[size];
            for (int i = 0; i < size; i++) b[big ? size - 1 - i : i] = (byte)(value >> (8 * i));
            return b;
        }

        public static int TypeSize(int type) => type switch { 1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 or 13 => 4, 5 or 10 or 12 or 16 or 17 or 18 => 8, _ => 0 };

        /// <summary>The directory at a position, or null.</summary>
        public Ifd? IfdAt(long at)
        {
            if (at < 8 || at + CountSize > D.Length) return null;
            ulong count = Read(at, CountSize);
            // A zero count or one above 4096 is taken as not a directory.
            if (count is 0 or > 4096) return null;
            long fieldAt = at + CountSize + (long)count * EntrySize;
            if (fieldAt + OffSize > D.Length) return null;
            var entries = new List<Entry>((int)count);
            int last = -1, out_of_order = 0;
            for (long i = 0; i < (long)count; i++)
            {
                long e = at + CountSize + i * EntrySize;
                int tag = (int)Read(e, 2), type = (int)Read(e + 2, 2);
                long len = (long)Math.Min(Read(e + 4, BigTiff ? 8 : 4), long.MaxValue);
                if (TypeSize(type) == 0 || len < 0) return null;
                if (tag <= last) out_of_order++;
                last = tag;
                entries.Add(new Entry(e, tag, type, len, e + 4 + (BigTiff ? 8 : 4)));
            }
            // Tags in a real directory ascend; more than a tenth out of order marks random bytes.
            if (out_of_order > (int)count / 10) return null; // not a directory, just data that looks like one
            ulong next = Read(fieldAt, OffSize);
            // A next pointer beyond the file is kept as ulong.MaxValue cast to long, which is -1.
            return new Ifd(at, entries, fieldAt, (long)(next > (ulong)D.Length ? ulong.MaxValue : next));
        }

        public long ValuesAt(Entry e)
        {
            if (e.Count * TypeSize(e.Type) <= OffSize) return e.ValueAt;
            ulong f = Read(e.ValueAt, OffSize);
            // -1 marks a value pointer past the end; Values then returns null.
            return f <= (ulong)D.Length ? (long)f : -1;
        }

        /// <summary>An entry's whole value, from wherever it is stored.</summary>
        public long[]? Values(Entry? e, int max = 1 << 20)
        {
            if (e is null || e.Count > max) return null;
            long at = ValuesAt(e); int size = TypeSize(e.Type);
            // Only unsigned integer types and IFD-pointer types are read as numbers; signed,
            // rational and float values give null.
            if (at < 0 || at + e.Count * size > D.Length || e.Type is not (1 or 3 or 4 or 13 or 16 or 18)) return null;
            var values = new long[e.Count];
            for (long i = 0; i < e.Count; i++) values[i] = (long)Math.Min(Read(at + i * size, size), long.MaxValue);
            return values;
        }

        public long Value(Ifd ifd, int tag, long fallback) => Values(ifd[tag], 1) is [var v] ? v : fallback;
    }
}
