using System.Buffers.Binary;
using DataRecoveryPro.Core.Cloning;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// The lines Storage Spaces' write-back cache has committed but not yet flushed.
///
/// The cache lives in a store of its own that the filesystem never sees. Lines still held there when
/// the machine went down never reached the volume. So the pages are decoded and the committed lines
/// laid on top of the data region: the same bytes the cache would have written back on its own.
///
/// Layout: a 4 KiB header (offset 0: "SPCACHE", a checksum; the slot region's start, page size and
/// end at 48, 56 and 64; the data region's start, line size and slot count at 80, 88 and 92). Each
/// slot page starts with "SPSLOT", repeats the header's bytes 8 to 24, and carries a version at 40,
/// an entry count at 48 and its entries from 56; newer versions win. An entry's map marks, per
/// cache unit, which parts of the line the cache holds.
/// </summary>
internal sealed class SpacesWriteCache
{
    private const int HeaderBytes = 4096;

    /// <summary>First byte of the cached lines' data, in the cache store.</summary>
    public required long DataStart { get; init; }

    /// <summary>The cache's line size, as its header gives it.</summary>
    public required int LineSize { get; init; }

    /// <summary>The cache unit the slot maps count in.</summary>
    public required int Unit { get; init; }

    /// <summary>Space position of each committed line, slot, and per-unit runs (start, count; count -1 to the end).</summary>
    public required Dictionary<long, Line> Lines { get; init; }

    /// <summary>Pages read and pages that failed their checksum, for the report.</summary>
    public required int Pages { get; init; }
    public required int DamagedPages { get; init; }

    internal sealed record Line(uint Slot, (int Start, int Count)[] Runs);

    /// <summary>Data the cache still holds that the space does not have yet.</summary>
    public long HeldBytes => Lines.Values.Sum(l => l.Runs.Sum(r => (long)r.Count)) * Unit;

    /// <summary>
    /// The cached lines, or null when the store holds nothing usable. Every slot page in the slot
    /// region is read, and the newest entry for each line is kept.
    /// </summary>
    public static SpacesWriteCache? Read(ISectorReader cache, long spaceSize, out string? problem)
    {
        problem = null;
        var h = cache.Read(0, HeaderBytes);
        if (h.Length < HeaderBytes || !h.AsSpan(0, 8).SequenceEqual("SPCACHE\0"u8))
        {
            problem = "no cache header";
            return null;
        }

        if (!ChecksumOk(h))
        {
            problem = "the cache header's checksum does not match";
            return null;
        }

        var slotStart = BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(48));
        var slotSize = BinaryPrimitives.ReadInt32LittleEndian(h.AsSpan(56));
        var slotEnd = BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(64));
        var dataStart = BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(80));
        var lineSize = BinaryPrimitives.ReadInt32LittleEndian(h.AsSpan(88));
        var slotCount = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(92));
        if (slotSize < 512 || slotSize > 64 * 1024 ||
            (slotSize & (slotSize - 1)) != 0 || slotStart < HeaderBytes ||
            slotEnd <= slotStart || slotEnd - slotStart > 256 * 1024 * 1024L || (slotEnd - slotStart) % slotSize != 0 ||
            lineSize < HeaderBytes || lineSize > 64 * 1024 * 1024L || lineSize % HeaderBytes != 0 ||
            dataStart < slotEnd || slotCount == 0 || dataStart + slotCount * lineSize > cache.Length)
        {
            problem = "the cache header's layout is not one seen before";
            return null;
        }

        // The slots, all of them, oldest first so that newer ones win.
        var slots = new List<(ulong Version, byte[] Page)>();
        int damaged = 0;
        for (long p = slotStart; p < slotEnd; p += 1024 * 1024)
        {
            // Slots are read a mebibyte at a time, which divides evenly by every allowed page size
            // (a power of two, 512 to 64 KiB), so no page straddles two blocks.
            var block = cache.Read(p, (int)Math.Min(1024 * 1024, slotEnd - p));
            for (int o = 0; o + slotSize <= block.Length; o += slotSize)
            {
                var page = block.AsSpan(o, slotSize);
                if (!page.Slice(0, 6).SequenceEqual("SPSLOT"u8) ||
                    !page.Slice(8, 16).SequenceEqual(h.AsSpan(8, 16)))
                    continue;
                // The page is copied because ChecksumOk takes an array, and the copy is what is
                // kept for the second pass.
                var owned = page.ToArray();
                if (!ChecksumOk(owned))
                {
                    damaged++;
                    continue;
                }
                slots.Add((BinaryPrimitives.ReadUInt64LittleEndian(owned.AsSpan(40)), owned));
            }
        }
        // The sort is stable only in its result, not in its order for equal versions, so two pages
        // with the same version may apply in either order.
        slots.Sort((a, b) => a.Version.CompareTo(b.Version));

        var lines = new Dictionary<long, Line>();
        var owner = new Dictionary<uint, long>();
        int unit = 0;
        foreach (var (_, page) in slots)
        {
            int count = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(48));
            // Entries stop at the page's end even when the count promises more, so a damaged count
            // cannot read past the page.
            for (int e = 56, i = 0; i < count && e + 16 <= page.Length; i++)
            {
                long space = BinaryPrimitives.ReadInt64LittleEndian(page.AsSpan(e));
                uint slot = BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(e + 8));
                int map = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(e + 12));
                int mapLen = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(e + 14));
                if (e + 16 + mapLen > page.Length)
                    break;
                var bits = page.AsSpan(e + 16, mapLen);
                // A 16-byte entry, then its map padded to 8 bytes.
                e += 16 + ((mapLen + 7) & ~7);
                // Only line-aligned positions inside the space are taken; with a 64 KiB line,
                // 131072 is kept and 135168 is skipped.
                if (space < 0 || space % lineSize != 0 || space >= spaceSize)
                    continue;
                if (map == 0)
                {
                    // A line dropped from the cache; what the volume had there stands.
                    if (slot == uint.MaxValue && lines.Remove(space, out var cleared) &&
                        owner.GetValueOrDefault(cleared.Slot) == space)
                        owner.Remove(cleared.Slot);
                    continue;
                }
                // Map 3 means the whole line is held and map 2 means a partial map follows; any
                // other value is skipped.
                if (map is not (2 or 3) || slot >= slotCount)
                    continue;
                (int Start, int Count)[] runs;
                if (map == 3)
                {
                    runs = new[] { (0, -1) };
                }
                else
                {
                    var list = new List<(int, int)>();
                    int units = 0;
                    // Each 16-bit word is a run of units whose top bit says whether the cache
                    // holds them; units grows by every run, held or not.
                    for (int b = 0; b + 2 <= bits.Length; b += 2)
                    {
                        ushort word = BinaryPrimitives.ReadUInt16LittleEndian(bits.Slice(b));
                        int run = word & 0x7FFF;
                        if ((word & 0x8000) != 0 && run > 0)
                            list.Add((units, run));
                        units += run;
                    }
                    // The runs must sum to a divisor of the line, so a 64 KiB line split into 128
                    // units gives a 512-byte unit.
                    if (units == 0 || lineSize % units != 0)
                        continue;
                    int u = lineSize / units;
                    // The unit must be 512 or 4096 and the same for every entry in the store; an
                    // entry that disagrees with the first one seen is skipped.
                    if ((u != 512 && u != 4096) || (unit != 0 && unit != u))
                        continue;
                    unit = u;
                    runs = list.ToArray();
                }
                // A slot holds one line at a time, so reusing it for a new position drops the line
                // it held before.
                if (owner.TryGetValue(slot, out long old) && old != space)
                    lines.Remove(old);
                // The old slot's owner record goes only if it still points here, so its later
                // reuse is not undone.
                if (lines.TryGetValue(space, out var prev) && prev.Slot != slot &&
                    owner.GetValueOrDefault(prev.Slot) == space)
                    owner.Remove(prev.Slot);
                lines[space] = new Line(slot, runs);
                owner[slot] = space;
            }
        }
        // With no partial maps the unit cannot be measured, so 512 is assumed.
        if (unit == 0)
            unit = 512;
        int perLine = lineSize / unit;
        foreach (long sp in lines.Keys.ToList())
        {
            var rs = lines[sp].Runs;
            // Whole-line runs become a real unit count only now that the unit is settled, so
            // HeldBytes and the reader count them in full.
            if (rs.Length == 1 && rs[0] == (0, -1))
                lines[sp] = lines[sp] with { Runs = new[] { (0, perLine) } };
        }
        return new SpacesWriteCache
        {
            DataStart = dataStart,
            LineSize = lineSize,
            Unit = unit,
            Lines = lines,
            Pages = slots.Count,
            DamagedPages = damaged,
        };
    }

    /// <summary>
    /// How far into the store the cached data reaches, from its header alone, or 0 when the header
    /// is not one or does not check out.
    /// </summary>
    public static long Span(byte[] head)
    {
        if (head.Length < HeaderBytes || !head.AsSpan(0, 8).SequenceEqual("SPCACHE\0"u8) ||
            !ChecksumOk(head))
            return 0;
        long dataStart = BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(80));
        long lineSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(88));
        long slots = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(92));
        // Here the line size is read unsigned and capped, and the slot count capped at 1 Mi, so
        // the product cannot overflow.
        return dataStart <= 0 || lineSize > 64 * 1024 * 1024L || slots > 1024 * 1024
            ? 0
            : dataStart + lineSize * slots;
    }

    private static bool ChecksumOk(byte[] page)
    {
        int length = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(28));
        // The checksum covers a length given at 28, which must cover at least the first 64 bytes
        // and fit the page.
        if (length < 64 || length > page.Length)
            return false;
        uint stored = BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(36));
        var head = page.AsSpan(0, length).ToArray();
        // The stored CRC field at 36 is zeroed in a copy before computing, as the checksum was
        // taken with it blank.
        head.AsSpan(36, 4).Clear();
        return Crc32.Compute(head) == stored;
    }
}

/// <summary>
/// What a filesystem reads and writes through: the volume's space, with every line the write-back
/// cache still holds laid over it.
/// </summary>
internal sealed class CachedSpaceReader : ISectorReader
{
    private readonly string _label;
    private readonly ISectorReader _space;
    private readonly ISectorReader _cacheReader;
    private readonly SpacesWriteCache _cache;
    private readonly long _length;

    public CachedSpaceReader(string label, ISectorReader space, ISectorReader cacheReader,
        SpacesWriteCache cache, long length)
    {
        _label = label;
        _space = space;
        _cacheReader = cacheReader;
        _cache = cache;
        _length = length;
    }

    public int SectorSize => _space.SectorSize;
    public long Length => _length;
    public string DevicePath => _label;

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= _length)
            return Array.Empty<byte>();
        int take = (int)Math.Min(count, _length - offset);
        var data = _space.Read(offset, take);
        // A short read from the space is replaced by zeros, and the result counts only if the
        // cache covers every byte.
        bool whole = data.Length >= take;
        if (!whole)
            data = new byte[take];
        else if (data.Length > take)
            data = data[..take];
        long held = 0;
        int line = _cache.LineSize;
        // Lines are keyed by their aligned start, so the loop begins at the line holding offset:
        // offset 70000 with 64 KiB lines starts at 65536.
        for (long sector = offset / line * line; sector < offset + take; sector += line)
        {
            if (!_cache.Lines.TryGetValue(sector, out var rec))
                continue;
            foreach (var (start, count_) in rec.Runs)
            {
                // A count of -1 never reaches here because Read has already replaced it with the
                // line's unit count.
                long from = Math.Max(sector + (long)start * _cache.Unit, offset);
                long to = Math.Min(sector + (long)(start + count_) * _cache.Unit, offset + take);
                if (from >= to)
                    continue;
                // Cached data sits at the slot's place in the data region: DataStart plus slot
                // times line size, plus the distance into the line.
                if (!AssembledReader.ReadExact(_cacheReader,
                        _cache.DataStart + rec.Slot * line + (from - sector),
                        data.AsSpan((int)(from - offset), (int)(to - from))))
                    return Array.Empty<byte>();
                held += to - from;
            }
        }
        // The space turned out shorter than what the cache half-covers: not what was asked for.
        if (!whole && held != take)
            return Array.Empty<byte>();
        return data;
    }
}
