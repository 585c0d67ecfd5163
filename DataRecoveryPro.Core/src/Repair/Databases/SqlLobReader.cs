using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// Reads off-row large values by following the pointers a row holds through pages a scan
/// has located.
///
/// Every record a pointer reaches is checked against the blob's id.
/// </summary>
internal sealed class SqlLobReader(
    ISectorReader reader, RecoverableFile file, IReadOnlyDictionary<uint, (long Offset, bool Ghost)> pages)
{
    /// <summary>
    /// Page reads and every bounds check below assume whole 8 KB pages.
    /// </summary>
    private const int Page       = 8192;
    private const int MaxDepth   = 8;     // a chain nine deep is taken for a cycle
    /// <summary>
    /// Once this many distinct pages are held the whole cache is cleared rather than evicting
    /// single pages.
    /// </summary>
    private const int CachedPages = 512;  // a chain revisits the same pages

    private readonly Dictionary<uint, byte[]> _cache = [];

    public static bool IsPointer(ReadOnlySpan<byte> v, bool textType)
        => (textType && v.Length == 16) || IsInlineRoot(v);

    /// <summary>
    /// An inline root: a 12-byte header then 12-byte entries, type 2 or 4 in the first byte
    /// and a zero second byte.
    /// </summary>
    private static bool IsInlineRoot(ReadOnlySpan<byte> v)
        => v.Length >= 24
        && (v.Length - 12) % 12 == 0
        && v[0] is 2 or 4
        && v[1] == 0;

    /// <summary>
    /// Reads the value a pointer refers to. <paramref name="most"/> caps the bytes kept.
    /// Null means the pointer is broken, not that the blob is empty.
    /// </summary>
    public Value? Read(ReadOnlySpan<byte> pointer, bool textType, long most)
    {
        // One State collects output, the cap and the broken and damaged flags for the whole walk,
        // including nested nodes.
        var state = new State(most);

        // The root holds the blob id at 6 and 12-byte entries after it; the last entry's key is the length.
        if (IsInlineRoot(pointer))
        {
            var links = new List<(long, RowId)>();
            for (var at = 12; at + 12 <= pointer.Length; at += 12)
                links.Add((BinaryPrimitives.ReadUInt32LittleEndian(pointer[at..]),
                           RowId.Of(pointer[(at + 4)..])));

            // Inline roots have at least one entry because IsInlineRoot requires 24 bytes, so the
            // last entry always exists.
            var declared = links[^1].Item1;

            // The id is 48 bits here: four bytes at 6 form the low part and two bytes at 10 the
            // high part.
            Follow(links, BinaryPrimitives.ReadUInt32LittleEndian(pointer[6..])
                        | (ulong)BinaryPrimitives.ReadUInt16LittleEndian(pointer[10..]) << 32, state, 0);

            // No bytes against a positive declared length means no link could be read at all,
            // which is reported as a broken pointer.
            return state.Out.Length == 0 && declared > 0 ? null : state.Result(declared);
        }

        // The 16-byte pointer is the blob's 64-bit id and its first row.
        if (textType && pointer.Length == 16)
        {
            var blob = BinaryPrimitives.ReadUInt64LittleEndian(pointer);
            // A failed Record lookup falls back to a null page so the single null check below
            // covers it.
            var (page, at, length) = Record(RowId.Of(pointer[8..]), blob, state) ?? (null!, 0, 0);
            if (page is null) return null;

            var first = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(at + 12));
            switch (first)
            {
                case 0: {   // a data record: a two-byte length at 14, the bytes from 20
                    var length2 = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(at + 14));
                    // The data length must fit inside the record; a length past it means the
                    // record is damaged.
                    if (20 + length2 > length) return null;
                    state.Write(page.AsSpan(at + 20, length2));
                    return state.Result(length2);
                }
                case 2 or 5: {   // a tree node: the declared length is the final entry
                    var links = Links(page, at, length, first);
                    if (links is null) return null;
                    // A node with no entries declares zero bytes, so an empty result then counts
                    // as whole.
                    var declared = links.Count == 0 ? 0L : links[^1].Key;
                    Follow(links, blob, state, 0);
                    return state.Out.Length == 0 && declared > 0 ? null : state.Result(declared);
                }
                case 3:   // a short root: the bytes themselves
                    state.Write(page.AsSpan(at + 14, length - 14));
                    // A short root's length comes from the record itself, so no declared length
                    // can disagree with it.
                    return state.Result(length - 14);
                default:
                    return null;
            }
        }

        return null;
    }

    // Type 5 nodes hold 12-byte entries from 24 with a four-byte key; other nodes hold
    // 16-byte entries from 20 with an eight-byte key. Each entry ends in the row it points at.
    private static List<(long Key, RowId Id)>? Links(byte[] page, int at, int length, int type)
    {
        var count = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(at + 16));
        var start = type == 5 ? 24 : 20;
        var width = type == 5 ? 12 : 16;
        // Every entry must lie inside the record before any is read, so a corrupt count cannot
        // read outside it.
        if (start + count * width > length) return null;

        var links = new List<(long, RowId)>(count);
        for (var i = 0; i < count; i++)
        {
            var offset = at + start + i * width;
            var key    = type == 5
                ? BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(offset))
                : (long)BinaryPrimitives.ReadUInt64LittleEndian(page.AsSpan(offset));
            // The last eight bytes of each entry are the row id, whatever the entry width.
            links.Add((key, RowId.Of(page.AsSpan(offset + width - 8))));
        }

        return links;
    }

    /// <summary>
    /// Copies each link's bytes in order. Each key is a running end offset, so a link's length
    /// is its key less the one before it. A link that cannot be read, or whose bytes fall
    /// short, marks the value broken.
    /// </summary>
    private void Follow(List<(long Key, RowId Id)> links, ulong blob, State state, int depth)
    {
        long covered = 0;
        foreach (var (key, id) in links)
        {
            // Stopping once the cap is reached keeps the reader from following links whose bytes
            // would be discarded.
            if (state.Full || state.Broken) return;

            // A decreasing key marks the chain broken.
            var length = key - covered;
            covered = key;

            // A key lower than the one before it gives a negative length, and passing the depth
            // limit counts as a cycle; both are treated as unreadable.
            var record = length < 0 || depth > MaxDepth ? null : Record(id, blob, state);
            if (record is null) { state.Broken = true; return; }
            var (page, at, size) = record.Value;

            var type = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(at + 12));
            var before = state.Out.Length;

            if (type == 3)
            {
                // A data leaf: its body runs from 14 to the record's end.
                var body = size - 14;
                // Only the link's share of the body is copied, so a record longer than its link
                // adds no extra bytes.
                state.Write(page.AsSpan(at + 14, (int)Math.Min(body, length)));
                // A body shorter than the link means bytes were lost.
                if (body < length) state.Broken = true;
                continue;
            }

            if (type == 2)
            {
                // An inner node: its links must add up to this link's length.
                var inner = Links(page, at, size, type);
                // A nested node must yield exactly its link's length unless the cap cut it short.
                if (inner is not null) { Follow(inner, blob, state, depth + 1); if (!state.Full && state.Out.Length - before != length) state.Broken = true; continue; }
            }

            state.Broken = true;
        }
    }

    /// <summary>
    /// The payload behind a row identity, checked against the blob's owner so a migrated
    /// or deleted identity cannot read someone else's bytes into this value.
    /// </summary>
    private (byte[] Page, int At, int Length)? Record(RowId row, ulong blob, State state)
    {
        // Only pages the scan located can be followed; anything else is a broken link.
        if (!pages.TryGetValue(row.Page, out var page)) return null;

        // Pages are cached; the cache is dropped once it is full.
        if (!_cache.TryGetValue(row.Page, out var bytes))
        {
            bytes = FileContent.ReadRange(reader, file, page.Offset, Page);
            // A short read means the page could not be fully read, and it is not cached.
            if (bytes.Length < Page) return null;
            if (_cache.Count >= CachedPages) _cache.Clear();
            _cache[row.Page] = bytes;
        }

        // The row's file id must match the header's and its slot must exist on the page.
        if (SqlPageHeader.Read(bytes) is not { } header || header.FileId != row.File || row.Slot >= header.SlotCount) return null;

        var at     = header.Slot(bytes, row.Slot);

        // A blob's rows are LOB records that carry the blob's id at 4
        if (at < 96 || at + 14 > Page ||
            (bytes[at] >> 1 & 0x07) != 4) return null;

        var length = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at + 2));  // the whole record, fixed part included

        if (length < 14 ||
            at + length > Page ||
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(at + 4)) != blob) return null;

        // Ghost pages still supply bytes, but the result is then never reported whole.
        if (page.Ghost) state.Damaged = true;
        return (bytes, at, length);
    }

    public sealed record Value(byte[] Data, long Declared, bool Whole, bool FromDamagedPage);

    private readonly record struct RowId(uint Page, ushort File, ushort Slot)
    {
        public static RowId Of(ReadOnlySpan<byte> b) => new(
            BinaryPrimitives.ReadUInt32LittleEndian(b),
            BinaryPrimitives.ReadUInt16LittleEndian(b[4..]),
            BinaryPrimitives.ReadUInt16LittleEndian(b[6..]));
    }

    private sealed class State(long most)
    {
        public readonly MemoryStream Out = new();
        public bool Broken;
        public bool Damaged;

        public long Most { get; } = most;

        public bool Full => Out.Length >= Most;

        public void Write(ReadOnlySpan<byte> bytes)
        {
            var take = (int)Math.Min(bytes.Length, Most - Out.Length);
            if (take > 0) Out.Write(bytes[..take]);
        }

        public Value Result(long declared)
        {
            var data = Out.ToArray();
            // Whole needs an unbroken walk, no ghost pages, and exactly the declared number of
            // bytes, so a capped read is never whole.
            return new Value(data, declared, !Broken && !Damaged && data.Length == declared, Damaged);
        }
    }
}
