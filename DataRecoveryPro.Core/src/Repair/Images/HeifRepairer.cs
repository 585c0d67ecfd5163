using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Images;

/// <summary>
/// HEIC / HEIF / AVIF images — the ISO-BMFF (MP4-style) container with an `ftyp` brand. Every box
/// carries its own size, so a cut inside the picture data leaves the `mdat` box's size reaching past
/// the end of the file; the repair writes that size back from the file's own length. HEVC and AV1
/// pictures cannot be decoded in part, so a primary picture whose data is cut is not repaired.
///
/// Items whose data lay past the cut — a thumbnail or a metadata blob — are taken out of the
/// <c>meta</c> box's index (<c>iloc</c>, <c>iinf</c>, <c>iref</c>, <c>ipma</c>), and the <c>iloc</c>
/// offsets are moved by the change in the <c>meta</c> box's length. Every picture that is kept stays
/// byte for byte where it was.
/// </summary>
public sealed class HeifRepairer : IFileRepairer
{
    private static readonly HashSet<string> Extensions = new() { "heic", "heif", "hif", "avif" };

    public string Name => "HEIC/AVIF Image Repair";

    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    public bool Applies(RecoverableFile file) => ImageRepair.Applies(file, Extensions);

    public IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation)
    {
        byte[]? d = ImageRepair.Read(reader, file, cancellation);
        return d == null ? [] : ImageRepair.Made(reader, file, nextId, Plan(d), "HEIC/AVIF image");
    }

    // ---------------- The box map ----------------

    /// <summary>One box, as named on disk: where it starts, its type, and how many bytes it claims.</summary>
    internal readonly record struct BoxAt(long At, string Type, long Size, int Header, bool Whole)
    {
        public long End => At + Size;

        public long Payload => At + Header;
    }

    /// <summary>The boxes laid end to end from <paramref name="from"/> to <paramref name="to"/>.</summary>
    internal static List<BoxAt> Boxes(byte[] d, long from, long to, int max = 10_000)
    {
        List<BoxAt> list = [];
        long at = from;
        while (at + 8 <= to && list.Count < max)
        {
            // A size of 1 means a 64-bit size follows, and a size of 0 means the box runs to the
            // end. Both are handled below.
            long size = ImageRepair.U32BE(d, at);
            string? type = TypeAt(d, at + 4);
            if (type is null)
                break;
            int header = 8;
            if (size == 1)
            {
                if (at + 16 > to)
                    break;
                // A 64-bit size above long.MaxValue is clamped, so it counts as a box that does
                // not fit.
                size = (long)Math.Min(System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan((int)at + 8)), long.MaxValue);
                header = 16;
            }
            else if (size == 0)
            {
                size = to - at; // a size of zero runs to the end of the file
            }
            // A size smaller than its own header would not move the walk forward, so the walk
            // stops there.
            if (size < header)
                break;
            // Whole is false when the claimed size reaches past the end. Such a box is kept in the
            // list so the caller can patch or drop it.
            bool whole = at + size <= to;
            list.Add(new BoxAt(at, type, size, header, whole));
            if (!whole)
                break; // a box cut off by the file's end is its last
            at += size;
        }
        return list;
    }

    private static string? TypeAt(byte[] d, long at)
    {
        if (at + 4 > d.Length)
            return null;
        for (int i = 0; i < 4; i++)
        {
            byte b = d[at + i];
            if (b is < 32 or > 126)
                return null; // a type tag is printable ASCII, space-padded
        }
        return Encoding.ASCII.GetString(d, (int)at, 4);
    }

    // ---------------- The item index ----------------

    /// <summary>One <c>iloc</c> item: where its bytes live — in the file, or possibly in the <c>idat</c> box that sits inside <c>meta</c> itself.</summary>
    internal sealed record Location(uint Id, int Method, int DataReference, long BaseOffset, List<Extent> Extents);

    /// <summary>One contiguous run an item's bytes live in.</summary>
    internal sealed record Extent(long Index, long Offset, long Length);

    /// <summary>The <c>iloc</c> box, read out in full — every field, so it can be written back.</summary>
    internal sealed record Iloc(int Version, uint Flags, int OffsetSize, int LengthSize, int BaseSize, int IndexSize, List<Location> Items);

    private sealed class Cursor
    {
        private readonly byte[] d;
        private readonly long end;
        public long At;
        public bool Ok = true;

        public Cursor(byte[] d, long at, long end)
        {
            this.d = d;
            this.end = end;
            At = at;
        }

        /// <summary>The next <paramref name="size"/> bytes as an unsigned number; a width of zero reads as zero.</summary>
        public ulong Read(int size)
        {
            if (size == 0)
                return 0;
            // A short read marks the cursor as failed and parks it at the end, so every later read
            // also returns zero and fails.
            if (At + size > end)
            {
                Ok = false;
                At = end;
                return 0;
            }
            ulong v = 0;
            for (int i = 0; i < size; i++)
                v = (v << 8) | d[At + i];
            At += size;
            return v;
        }
    }

    /// <summary>Every item <c>iloc</c> gives a place to and where its bytes are, or null if it cannot be read whole.</summary>
    internal static Iloc? ReadIloc(byte[] d, BoxAt box)
    {
        Cursor cur = new(d, box.Payload, box.End);
        int version = (int)cur.Read(1);
        uint flags = (uint)cur.Read(3);
        // Only iloc versions 0 to 2 are laid out as read here.
        if (version > 2)
            return null;
        int sizes = (int)cur.Read(1), bases = (int)cur.Read(1);
        int offsetSize = sizes >> 4, lengthSize = sizes & 15, baseSize = bases >> 4;
        int indexSize = version > 0 ? bases & 15 : 0;
        // Only field widths of 0, 4 and 8 are accepted, matching the 32- and 64-bit fields that
        // are read back. Any other width is treated as damage.
        if (new[] { offsetSize, lengthSize, baseSize, indexSize }.Any(s => s is not (0 or 4 or 8)))
            return null;
        long count = version < 2 ? (long)cur.Read(2) : (long)cur.Read(4);
        List<Location> items = [];
        for (long i = 0; i < count && cur.Ok; i++)
        {
            uint id = (uint)(version < 2 ? cur.Read(2) : cur.Read(4));
            // Only the low 4 bits of the 16-bit field hold the construction method. The upper bits
            // are reserved.
            int method = version > 0 ? (int)(cur.Read(2) & 0x0F) : 0;
            int dataReference = (int)cur.Read(2);
            long baseOffset = (long)Math.Min(cur.Read(baseSize), long.MaxValue);
            int extents = (int)cur.Read(2);
            // The initial capacity is capped so a damaged count cannot reserve a huge list before
            // the reads fail.
            List<Extent> list = new(Math.Min(extents, 1024));
            for (int e = 0; e < extents && cur.Ok; e++)
            {
                long extentIndex = (long)cur.Read(indexSize);
                long offset = (long)Math.Min(cur.Read(offsetSize), long.MaxValue);
                long length = (long)Math.Min(cur.Read(lengthSize), long.MaxValue);
                list.Add(new Extent(extentIndex, offset, length));
            }
            // An item cut off in the middle is not added, and the whole result then becomes null.
            if (cur.Ok)
                items.Add(new Location(id, method, dataReference, baseOffset, list));
        }
        return cur.Ok ? new Iloc(version, flags, offsetSize, lengthSize, baseSize, indexSize, items) : null;
    }

    /// <summary>An <c>iloc</c> box, written again with every file offset at or past <paramref name="movedFrom"/> moved by <paramref name="delta"/>.</summary>
    private static byte[] WriteIloc(Iloc iloc, long movedFrom, long delta)
    {
        using MemoryStream o = new();
        Put(o, (ulong)iloc.Version, 1);
        Put(o, iloc.Flags, 3);
        Put(o, (ulong)((iloc.OffsetSize << 4) | iloc.LengthSize), 1);
        Put(o, (ulong)((iloc.BaseSize << 4) | iloc.IndexSize), 1);
        long count = iloc.Items.Count;
        Put(o, (ulong)count, iloc.Version < 2 ? 2 : 4);
        foreach (Location item in iloc.Items)
        {
            Put(o, item.Id, iloc.Version < 2 ? 2 : 4);
            if (iloc.Version > 0)
                Put(o, (ulong)item.Method, 2);
            Put(o, (ulong)item.DataReference, 2);
            // A base offset into the file at or past the old meta box's end moved with it.
            bool base_ = item.Method == 0 && iloc.BaseSize > 0 && item.BaseOffset >= movedFrom;
            Put(o, (ulong)(base_ ? item.BaseOffset + delta : item.BaseOffset), iloc.BaseSize);
            Put(o, (ulong)item.Extents.Count, 2);
            foreach (Extent ex in item.Extents)
            {
                Put(o, (ulong)ex.Index, iloc.IndexSize);
                // Without a moved base, an extent is moved on its own when base plus offset lands
                // past the old meta end. Items held in idat (method other than zero) point inside
                // meta and are never moved.
                bool toFile = item.Method == 0 && !base_ && iloc.OffsetSize > 0 && item.BaseOffset + ex.Offset >= movedFrom;
                Put(o, (ulong)(toFile ? ex.Offset + delta : ex.Offset), iloc.OffsetSize);
                Put(o, (ulong)ex.Length, iloc.LengthSize);
            }
        }
        return Box("iloc", o.ToArray());
    }

    /// <summary>A number written big-endian in <paramref name="size"/> bytes.</summary>
    private static void Put(MemoryStream o, ulong value, int size)
    {
        for (int i = size - 1; i >= 0; i--)
            o.WriteByte((byte)(value >> (8 * i)));
    }

    /// <summary>One size-prefixed box: its payload behind a length and type.</summary>
    private static byte[] Box(string type, ReadOnlySpan<byte> payload)
    {
        byte[] b = new byte[8 + payload.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(b, (uint)b.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
        payload.CopyTo(b.AsSpan(8));
        return b;
    }

    /// <summary>Every reference <c>iref</c> records: its type, the item referring, and what it refers to.</summary>
    private static List<(string Type, uint From, List<uint> To, long At, long End)> ReadIref(byte[] d, BoxAt box, out int version)
    {
        List<(string, uint, List<uint>, long, long)> list = [];
        // The child entries start after the 4 bytes of version and flags. The version sets the id
        // width to 2 or 4 bytes.
        version = d[box.Payload];
        int width = version == 0 ? 2 : 4;
        foreach (BoxAt child in Boxes(d, box.Payload + 4, box.End))
        {
            if (!child.Whole)
                break;
            Cursor cur = new(d, child.Payload, child.End);
            uint from = (uint)cur.Read(width);
            int refs = (int)cur.Read(2);
            List<uint> to = new(Math.Min(refs, 4096));
            for (int i = 0; i < refs && cur.Ok; i++)
                to.Add((uint)cur.Read(width));
            if (cur.Ok)
                list.Add((child.Type, from, to, child.At, child.End));
        }
        return list;
    }

    // ---------------- Planning the repair ----------------

    internal static ImageFix? Plan(byte[] d)
    {
        try
        {
            return Rebuild(d);
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            return ImageRepair.NotRepaired("HEIC/AVIF image", "its picture index is damaged.");
        }
    }

    private static ImageFix? Rebuild(byte[] d)
    {
        long size = d.Length;
        List<BoxAt> top = Boxes(d, 0, size);
        if (top.Count == 0 || top[0].Type != "ftyp")
            return null;
        int metaAt = top.FindIndex(b => b.Type == "meta");
        if (metaAt < 0)
            return ImageRepair.NotRepaired("HEIC/AVIF image", "its picture index (meta box) is gone.");
        BoxAt meta = top[metaAt];
        if (!meta.Whole)
            return ImageRepair.NotRepaired("HEIC/AVIF image", "its picture index (meta box) is cut short.");

        List<BoxAt> children = Boxes(d, meta.Payload + 4, meta.End);
        BoxAt iloc_ = children.FirstOrDefault(b => b.Type == "iloc");
        BoxAt pitm = children.FirstOrDefault(b => b.Type == "pitm");
        if (iloc_.Type is null || pitm.Type is null)
            return ImageRepair.NotRepaired("HEIC/AVIF image", "its item index is damaged.");
        Iloc? iloc = ReadIloc(d, iloc_);
        if (iloc is null)
            return ImageRepair.NotRepaired("HEIC/AVIF image", "its item locations (iloc) are damaged.");
        // In pitm, version 0 holds a 16-bit id and later versions a 32-bit one, right after the
        // version and flags.
        uint primary = d[pitm.Payload] == 0 ? ImageRepair.U16BE(d, pitm.Payload + 4) : ImageRepair.U32BE(d, pitm.Payload + 4);

        // How many of each item's bytes are there, and how many does it say are there.
        Dictionary<uint, (long Have, long Want)> present = new();
        foreach (Location item in iloc.Items)
        {
            long have = 0, want = 0;
            foreach (Extent ex in item.Extents)
            {
                // Items stored in idat or by reference have no file bytes to count, so they read
                // as whole, with zero of zero.
                if (item.Method != 0)
                    continue;
                long at = item.BaseOffset + ex.Offset;
                // A length of zero means the extent runs to the end of the file, so it counts what
                // is left past its start. If the start lies past the end, it counts nothing.
                long run = ex.Length == 0 ? Math.Max(0, size - at) : ex.Length;
                want += run;
                // Have is the part of the run that lies inside the file. For example, a run of 500
                // bytes at 9,800 in a 10,000-byte file has 200.
                have += Math.Clamp(size - at, 0, run);
            }
            present[item.Id] = (have, want);
        }

        int version = 0;
        BoxAt iref = children.FirstOrDefault(b => b.Type == "iref");
        List<(string Type, uint From, List<uint> To, long At, long End)> refs =
            iref.Type is null ? [] : ReadIref(d, iref, out version);

        // The primary picture and every picture it is derived from must be there in full: HEVC / AV1
        // cannot be decoded in part, so a cut inside them leaves nothing to save.
        HashSet<uint> needed = new() { primary };
        Queue<uint> queue = new(needed);
        // The walk follows only dimg and base references, so a grid or overlay brings in its
        // tiles. The cap stops a reference loop in the file from running without end.
        while (queue.Count > 0 && needed.Count < 100_000)
        {
            uint id = queue.Dequeue();
            foreach ((_, _, List<uint> refTo, _, _) in refs.Where(r => r.From == id && r.Type is "dimg" or "base"))
                foreach (uint to in refTo)
                    if (needed.Add(to))
                        queue.Enqueue(to);
        }
        // An id with no iloc entry adds zero to both sums, so it never makes the picture count as
        // cut.
        long needHave = needed.Sum(id => present.TryGetValue(id, out var p) ? p.Have : 0);
        long needWant = needed.Sum(id => present.TryGetValue(id, out var p) ? p.Want : 0);
        if (needHave < needWant)
        {
            double fraction = needWant == 0 ? 0 : (double)needHave / needWant;
            return ImageRepair.NotRepaired("HEIC/AVIF image",
                $"its primary picture's data is cut off at {ImageRepair.Percent(fraction)}; a HEVC or AV1 picture cannot be decoded in part, so it cannot be repaired.");
        }

        // Only items that are not needed can be taken out. A needed item that is short was already
        // turned away above.
        HashSet<uint> gone = present.Where(p => p.Value.Have < p.Value.Want && !needed.Contains(p.Key))
            .Select(p => p.Key).ToHashSet();

        // An item that refers to an item being taken out is taken out with it, until nothing changes.
        bool addedMissing;
        // This repeats until nothing changes, because taking out one item can leave a referring
        // item dangling. The set only grows, so the loop ends.
        do
        {
            addedMissing = false;
            foreach ((string Type, uint From, List<uint> To, long At, long End) r in refs)
            {
                // A needed item is never taken out, even when it refers to a lost one. Its
                // reference is dropped later by Iref.
                if (needed.Contains(r.From) || gone.Contains(r.From))
                    continue;
                if (r.To.Any(gone.Contains))
                {
                    gone.Add(r.From);
                    addedMissing = true;
                }
            }
        } while (addedMissing);

        // ---- Everything that lay before the picture still has its real length. ----
        int mdatAt = top.FindIndex(b => b.Type == "mdat");
        // Every kept item's data has to end up in the output, so the written length can never fall
        // below the end of the last kept extent or the old meta end. An extent with a length of
        // zero adds nothing here.
        long earliestPatched = Math.Max(meta.End, System.Linq.Enumerable.Max(
            iloc.Items.Where(i => i.Method == 0 && !gone.Contains(i.Id))
                .SelectMany(i => i.Extents.Select(e => i.BaseOffset + e.Offset + e.Length))
                .DefaultIfEmpty(0)));
        List<string> bad = [];
        List<(long At, byte[] Bytes)> extra = [];

        // The file ends after its last whole box, unless a box is cut short.
        long writtenTo = top.Where(b => b.Whole).Max(b => (long?)b.End) ?? size;
        if (mdatAt >= 0 && !top[mdatAt].Whole)
        {
            // The media data box's size reaches past the end; it is written again as what the file holds.
            BoxAt cut = top[mdatAt];
            long written = size - cut.At;
            // A 64-bit size sits after the 8-byte header, so only those 8 bytes are rewritten and
            // the size of 1 is kept.
            extra.Add(cut.Header == 16
                ? (cut.At + 8, BigEndian((ulong)written, 8))
                : (cut.At, BigEndian((ulong)written, 4)));
            writtenTo = size;
            bad.Add($"Its media data box claimed {cut.Size:N0} bytes, more than the file holds; its size was written again to the {written:N0} that are there.");
        }
        else
        {
            BoxAt last = top[^1];
            if (!last.Whole)
            {
                // A box cut short by the file's end with no box after it is taken off whole.
                if (last.At < earliestPatched)
                    return ImageRepair.NotRepaired("HEIC/AVIF image", $"a box its picture lies in is cut short.");
                writtenTo = last.At;
                bad.Add($"Its last box ({top[^1].Type}) was cut short and was dropped.");
            }
        }
        // Only bytes past the last whole box that hold no kept item data are reported as cut off.
        if (writtenTo < size && top.All(b => b.Whole) && writtenTo >= earliestPatched)
            bad.Add($"{size - writtenTo:N0} bytes after its last box belonged to something else and were cut off.");
        // This keeps the output from cutting into kept picture data, even when the last whole box
        // ends before it.
        writtenTo = Math.Max(writtenTo, Math.Min(size, earliestPatched));

        if (gone.Count == 0)
        {
            // Null means there is nothing to change: no size was rewritten and nothing was cut
            // off.
            if (extra.Count == 0 && writtenTo == size)
                return null;
            bad.Insert(0, "Repaired: the picture is all there; the box sizes that describe the file were wrong and were written again.");
            return new ImageFix(Splice.Patched(writtenTo, extra), RecoveryConfidence.Good, "Sizes Corrected", bad);
        }

        // ---- Items whose data is gone ----
        // They are taken out of the index and the meta box is rebuilt without them; every kept
        // picture's bytes stay where they are.
        Iloc kept = iloc with { Items = iloc.Items.Where(i => !gone.Contains(i.Id)).ToList() };
        List<byte[]> regions = [];
        long metaCountOffset = 12;
        long patchTotal = 0;
        // Two passes settle the shift: the first writes iloc with no shift to learn the new meta
        // length, and the second writes it with that change. The iloc length does not depend on
        // the offsets it holds, so the second pass leaves the length the first one found.
        for (int pass = 0; pass < 2; pass++)
        {
            // Rebuilding the meta box changes its length, which moves every file offset after it;
            // the second pass writes iloc again with that shift.
            regions.Clear();
            foreach (BoxAt kv in children)
            {
                if (!kv.Whole)
                    continue;
                byte[] part = kv.Type switch
                {
                    "iloc" => WriteIloc(kept, meta.End, patchTotal),
                    "iinf" => Iinf(d, kv, gone),
                    "iref" => Iref(d, kv, gone, version),
                    "iprp" => Iprp(d, kv, gone),
                    _ => d[(int)kv.At..(int)kv.End],
                };
                // A box that came to nothing is left out rather than written as an empty box.
                if (part.Length != 0)
                    regions.Add(part);
            }
            metaCountOffset = 12 + regions.Sum(b => (long)b.Length);
            // The change in the meta box's length is the shift for every file offset past its old
            // end. For example, a 1,200-byte meta that shrinks to 1,080 gives -120.
            patchTotal = metaCountOffset - meta.Size;
        }

        byte[] newMeta = new byte[metaCountOffset];
        BinaryPrimitives.WriteUInt32BigEndian(newMeta, (uint)newMeta.Length);
        Encoding.ASCII.GetBytes("meta", 0, 4, newMeta, 4);
        // The meta box is a full box, so its version and flags come before the children and are
        // carried over unchanged.
        Array.Copy(d, meta.Payload, newMeta, 8, 4); // the fullbox version and flags, which change nothing
        long o = 12;
        foreach (byte[] region in regions)
        {
            region.CopyTo(newMeta, o);
            o += region.Length;
        }

        // The bytes before and after meta are kept as they are, apart from the rewritten mdat size
        // in extra. Kept pictures after meta move only by the shift that iloc already records.
        Splice plan = new Splice()
            .KeepPatched(0, meta.At, extra)
            .Add(newMeta)
            .KeepPatched(meta.End, writtenTo, extra);

        bool single = gone.Count == 1;
        string itemList = string.Join(", ", gone.Select(id => ItemType(d, children, id) ?? $"item {id}").Distinct());
        bad.Insert(0, $"Reconstructed: the file was cut short after its picture; {gone.Count:N0} other {(single ? "item" : "items")} ({itemList}) " +
                      $"lost {(single ? "its" : "their")} data and {(single ? "was" : "were")} taken out of the index. " +
                      "The picture itself is whole and kept exactly.");
        return new ImageFix(plan, RecoveryConfidence.Good, "Missing Items Removed", bad);
    }

    private static byte[] BigEndian(ulong value, int size)
    {
        byte[] b = new byte[size];
        for (int i = 0; i < size; i++)
            b[size - 1 - i] = (byte)(value >> (8 * i));
        return b;
    }

    /// <summary>The kind of thing an item is, from its entry in <c>iinf</c>.</summary>
    private static string? ItemType(byte[] d, List<BoxAt> children, uint id)
    {
        BoxAt iinf = children.FirstOrDefault(b => b.Type == "iinf");
        if (iinf.Type is null)
            return null;
        int v = d[iinf.Payload];
        int width = v == 0 ? 2 : 4;
        // Entries follow the version and flags and then the entry count, which is 2 bytes in
        // version 0 and 4 bytes after that.
        foreach (BoxAt infe in Boxes(d, iinf.Payload + 4 + width, iinf.End))
        {
            if (!infe.Whole || infe.Type != "infe")
                continue;
            (uint item, string? kind) = Infe(d, infe);
            if (item != id)
                continue;
            return kind switch { "Exif" => "Exif data", "mime" => "metadata", "hvc1" or "av01" => "a picture (thumbnail)", _ => kind };
        }
        return null;
    }

    /// <summary>One item's id and the short tag of what it holds, or null for the older kinds that carry none.</summary>
    private static (uint Item, string? Kind) Infe(byte[] d, BoxAt infe)
    {
        int v = d[infe.Payload];
        if (v < 2)
            return (ImageRepair.U16BE(d, infe.Payload + 4), null);
        long at = infe.Payload + 4;
        uint item = v == 2 ? ImageRepair.U16BE(d, at) : ImageRepair.U32BE(d, at);
        // A protection index sits between the id and the type.
        long type = at + (v == 2 ? 2 : 4) + 2;
        return (item, type + 4 <= infe.End ? TypeAt(d, type) : null);
    }

    /// <summary>The <c>iinf</c> box with its removed entries dropped and its count corrected.</summary>
    private static byte[] Iinf(byte[] d, BoxAt iinf, HashSet<uint> removed)
    {
        int v = d[iinf.Payload];
        int width = v == 0 ? 2 : 4;
        List<BoxAt> entries = Boxes(d, iinf.Payload + 4 + width, iinf.End)
            .Where(b => b.Whole && !(b.Type == "infe" && removed.Contains(Infe(d, b).Item)))
            .ToList();
        using MemoryStream o = new();
        o.Write(d, (int)iinf.Payload, 4);
        o.Write(BigEndian((ulong)entries.Count, width));
        foreach (BoxAt e in entries)
            o.Write(d, (int)e.At, (int)e.Size);
        return Box("iinf", o.ToArray());
    }

    /// <summary>The <c>iref</c> box with every reference to or from a removed item taken out, or empty when none are left.</summary>
    private static byte[] Iref(byte[] d, BoxAt iref, HashSet<uint> removed, int version)
    {
        int width = version == 0 ? 2 : 4;
        using MemoryStream o = new();
        o.Write(d, (int)iref.Payload, 4);
        foreach ((string type, uint from, List<uint> to, _, _) in ReadIref(d, iref, out _))
        {
            if (removed.Contains(from))
                continue;
            List<uint> kept = to.Where(t => !removed.Contains(t)).ToList();
            if (kept.Count == 0)
                continue;
            using MemoryStream item = new();
            item.Write(BigEndian(from, width));
            item.Write(BigEndian((ulong)kept.Count, 2));
            foreach (uint t in kept)
                item.Write(BigEndian(t, width));
            o.Write(Box(type, item.ToArray()));
        }
        // A length of 4 means only the version and flags were written, with no references left.
        return o.Length == 4 ? [] : Box("iref", o.ToArray());
    }

    /// <summary>The <c>iprp</c> box with a removed item's property association dropped, by walking each entry on its own stride.</summary>
    private static byte[] Iprp(byte[] d, BoxAt iprp, HashSet<uint> removed)
    {
        using MemoryStream o = new();
        foreach (BoxAt child in Boxes(d, iprp.Payload, iprp.End))
        {
            if (!child.Whole)
                continue;
            if (child.Type != "ipma")
            {
                o.Write(d, (int)child.At, (int)child.Size);
                continue;
            }
            int v = d[child.Payload];
            uint flags = (uint)(d[child.Payload + 1] << 16 | d[child.Payload + 2] << 8 | d[child.Payload + 3]);
            Cursor cur = new(d, child.Payload + 4, child.End);
            // Each entry's length depends on the version and on flags bit 0, so entries are walked
            // in order and copied byte for byte when kept.
            long count = (long)cur.Read(4);
            using MemoryStream body = new();
            body.Write(d, (int)child.Payload, 4); // version and flags
            using MemoryStream kept = new();
            long keptCount = 0;
            for (long i = 0; i < count && cur.Ok; i++)
            {
                long start = cur.At;
                // In version 0 the item id is 16 bits, and in later versions 32 bits.
                uint item = (uint)cur.Read(v < 1 ? 2 : 4);
                int associations = (int)cur.Read(1);
                for (int a = 0; a < associations; a++)
                    cur.Read((flags & 1) != 0 ? 2 : 1); // a wide property index, or a narrow one
                if (!cur.Ok)
                    break;
                if (removed.Contains(item))
                    continue;
                kept.Write(d, (int)start, (int)(cur.At - start));
                keptCount++;
            }
            // The count is written after filtering, so it matches the entries that remain.
            body.Write(BigEndian((ulong)keptCount, 4));
            kept.Position = 0;
            kept.CopyTo(body);
            o.Write(Box("ipma", body.ToArray()));
        }
        return Box("iprp", o.ToArray());
    }
}
