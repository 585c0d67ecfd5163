using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// One opened PST/OST container, mapped from its block index (BBT) and its item
/// index (NBT), with a whole-file scan (<see cref="Rebuild"/>) to fall back on
/// when either index is damaged.
/// </summary>
internal sealed class PstFile
{
    /// <summary>
    /// Caps the bytes gathered for one node's data at 64 MiB; ReadDataBlocks stops and reports the
    /// read as incomplete past it.
    /// </summary>
    public const int MaxNodeBytes = 67_108_864;
    private const int Page = 512;
    /// <summary>
    /// Bounds recursion in the index walk, so a looping or corrupted branch chain cannot run the
    /// stack down.
    /// </summary>
    private const int MaxTreeDepth = 8;
    /// <summary>
    /// Stops an index walk after this many leaf entries, so a damaged page cannot make the maps
    /// grow without limit.
    /// </summary>
    private const int MaxTreeEntries = 4_000_000;

    public PstSource Source { get; }
    public PstHeader Header { get; }
    public PstFormat Format { get; private set; }
    public PstCrypt Crypt { get; private set; }

    public Dictionary<uint, PstNode> Nodes { get; } = new();
    public Dictionary<uint, PstNode> Orphans { get; } = new();
    public List<string> Problems { get; } = new();

    /// <summary>
    /// Block id with its low bit cleared, mapped to file offset and stored data size, as the BBT
    /// walk read them.
    /// </summary>
    private readonly Dictionary<ulong, (long Ib, int Cb)> _bbt = new();
    /// <summary>
    /// Blocks the whole-file scan found and verified by signature and CRC; ReadBlock prefers these
    /// over the BBT.
    /// </summary>
    private readonly Dictionary<ulong, (long Ib, int Cb)> _found = new();
    /// <summary>
    /// Offsets of NBT pages the walk visited, so Rebuild can tell which scanned leaves the live
    /// index already covers.
    /// </summary>
    private readonly HashSet<long> _nbtPages = new();

    private PstFile(PstSource source, PstHeader header, PstFormat format, PstCrypt crypt)
    {
        Source = source;
        Header = header;
        Format = format;
        Crypt = crypt;
    }

    // ------------------------------------------------------------ geometry ----

    private bool Unicode => Format != PstFormat.Ansi;

    /// <summary>
    /// Trailer is 16 bytes in the Unicode layout and 12 in ANSI, so usable data per 8 KiB block is
    /// 8176 or 8180.
    /// </summary>
    private int BlockTrailer => Unicode ? 16 : 12;
    private int MaxBlockData => 8192 - BlockTrailer;

    public bool NbtClean { get; private set; }
    public bool BbtClean { get; private set; }

    /// <summary>Set once a full scan has run. Everything after that may only trust verified blocks.</summary>
    public bool Rebuilt { get; private set; }

    public int BlocksFound => _found.Count;
    public int LeafPagesFound { get; private set; }

    // --------------------------------------------------------------- open -----

    public static PstFile Open(PstSource source)
    {
        PstHeader header = PstHeader.Parse(source.Read(0, 564));

        // A header that names no format is read as Unicode.
        PstFormat format = header.Format == default ? PstFormat.Unicode : header.Format;
        var file = new PstFile(source, header, format, header.Crypt);

        if (!header.MagicOk) file.Problems.Add("its header is damaged");
        else if (!header.CrcOk) file.Problems.Add("its header fails its checksum");

        // 4K Unicode files are not walked here; both Clean flags stay false, so CheckAll can never
        // pass for them.
        if (format == PstFormat.Unicode4K) return file;

        // The BBT is walked before the NBT, though neither walk reads blocks through the other.
        file.BbtClean = file.WalkBbt();
        file.NbtClean = file.WalkNbt();
        if (!file.BbtClean) file.Problems.Add("its block index (BBT) is damaged");
        if (!file.NbtClean) file.Problems.Add("its item index (NBT) is damaged");

        if (header.FileEof > source.Length)
            file.Problems.Add($"it ends {header.FileEof - source.Length:N0} bytes short of its recorded size");

        return file;
    }

    // ------------------------------------------------------------- indexes ----

    /// <summary>Fetches one index page, verifying the trailer's type twice and its CRC.</summary>
    private byte[]? ReadPage(PstBref at, byte ptype)
    {
        // Pages must be 512-aligned and lie wholly inside the source; an offset such as 1000 is
        // rejected before any read.
        if (at.Ib < 0 || at.Ib % Page != 0 || at.Ib + Page > Source.Length) return null;

        byte[] page = Source.Read(at.Ib, Page);
        if (!PageOk(page, at.Ib, ptype, at.Bid)) return null;
        return page;
    }

    private bool PageOk(byte[] page, long ib, byte ptype, ulong? bid)
    {
        int trailer = Unicode ? 496 : 500;
        // The page type is stored twice in the trailer; both copies must match, which rejects most
        // random 512-byte runs.
        if (page[trailer] != ptype || page[trailer + 1] != ptype) return false;

        uint crc = Unicode
            ? BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(trailer + 4))
            : BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(trailer + 8));
        if (PstCrc.Compute(page.AsSpan(0, trailer)) != crc) return false;

        // The self-reference is compared without its low bit.
        ulong stored = Unicode
            ? BinaryPrimitives.ReadUInt64LittleEndian(page.AsSpan(trailer + 8))
            : BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(trailer + 4));
        // A null bid skips the self-reference check, which lets the scan accept pages whose
        // expected id is unknown.
        if (bid is { } want && (stored & ~1UL) != (want & ~1UL)) return false;

        return true;
    }

    /// <summary>The entry count, entry size, and level of a leaf or branch page.</summary>
    private (int Entries, int EntrySize, int Level) PageShape(byte[] page)
    {
        // Shape fields sit just before the trailer: byte 0 is the entry count, byte 2 the entry
        // size, byte 3 the level.
        int trailer = Unicode ? 488 : 496;
        return (page[trailer], page[trailer + 2], page[trailer + 3]);
    }

    private ulong PageBid(byte[] page) => Unicode
        ? BinaryPrimitives.ReadUInt64LittleEndian(page.AsSpan(0x1F8))
        : BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(0x1F8));

    /// <summary>Depth-first walk of an index: every leaf goes to <paramref name="leaf"/>.</summary>
    private bool Walk(PstBref root, byte ptype, int leafSize, Action<byte[], int> leaf, HashSet<long> visited)
    {
        int keySize = Unicode ? 8 : 4;
        int brefSize = Unicode ? 16 : 8;
        int area = Unicode ? 488 : 496;
        bool clean = true;
        int entries = 0;

        void VisitPage(PstBref at, int depth, int expectLevel)
        {
            // Exceeding depth or entry limits marks the index unclean, and everything read up to
            // then is kept.
            if (depth > MaxTreeDepth || entries > MaxTreeEntries) { clean = false; return; }
            // Shared visited set: a page reached twice, by a cycle or by two parents, is skipped
            // and marks the walk unclean.
            if (!visited.Add(at.Ib)) { clean = false; return; } // cycle, or the same page reached twice

            byte[]? page = ReadPage(at, ptype);
            if (page is null) { clean = false; return; }

            var (count, size, level) = PageShape(page);
            // The root's level is taken as found; each child must be exactly one level below its
            // parent.
            if (expectLevel >= 0 && level != expectLevel) { clean = false; return; }

            if (level == 0)
            {
                // Rejects entries narrower than one leaf record and counts that overflow the entry
                // area, e.g. 30 x 20 = 600 > 488.
                if (size < leafSize || count * size > area) { clean = false; return; }
                for (int i = 0; i < count && entries <= MaxTreeEntries; i++)
                {
                    leaf(page, i * size);
                    entries++;
                }
            }
            else
            {
                if (size < keySize + brefSize || count * size > area || level > MaxTreeDepth)
                { clean = false; return; }
                for (int i = 0; i < count; i++)
                {
                    int o = i * size + keySize; // the branch key is skipped
                    PstBref child = Unicode
                        ? new PstBref(BinaryPrimitives.ReadUInt64LittleEndian(page.AsSpan(o)), (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(page.AsSpan(o + 8)), long.MaxValue))
                        : new PstBref(BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(o)), BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(o + 4)));
                    VisitPage(child, depth + 1, level - 1);
                }
            }
        }

        VisitPage(root, 0, -1);
        return clean;
    }

    private bool WalkBbt()
    {
        return Walk(Header.Bbt, 0x80, Unicode ? 20 : 12, (page, e) =>
        {
            ulong bid = Unicode ? BinaryPrimitives.ReadUInt64LittleEndian(page.AsSpan(e)) : BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(e));
            long ib = (long)(Unicode ? Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(page.AsSpan(e + 8)), long.MaxValue) : BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(e + 4)));
            int cb = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(e + (Unicode ? 16 : 8)));
            // Keyed without the low bit, matching how ReadBlock and ReadAt compare ids.
            _bbt[bid & ~1UL] = (ib, cb);
        }, new HashSet<long>());
    }

    private bool WalkNbt()
    {
        return Walk(Header.Nbt, 0x81, Unicode ? 28 : 16, (page, e) =>
        {
            PstNode node = ReadNbtEntry(page, e);
            Nodes[node.Nid] = node;
        }, _nbtPages);
    }

    private PstNode ReadNbtEntry(byte[] page, int e)
    {
        if (!Unicode)
            return new PstNode(BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(e)), BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(e + 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(e + 8)), BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(e + 12)));
        return new PstNode(BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(e)), BinaryPrimitives.ReadUInt64LittleEndian(page.AsSpan(e + 8)),
            BinaryPrimitives.ReadUInt64LittleEndian(page.AsSpan(e + 16)), BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(e + 24)));
    }

    // --------------------------------------------------------------- scan -----

    /// <summary>
    /// Finds every block and every item-index leaf by sweeping the whole file in
    /// 1 MiB steps, testing every 64-byte position as the end of a block.
    ///
    /// Each read starts 8 KiB <i>before</i> the step, so that a block which ends
    /// exactly on a step boundary is still inside the buffer.
    /// </summary>
    public void Rebuild(CancellationToken cancellation)
    {
        Rebuilt = true;
        var leaves = new List<(ulong Bid, long Ib, List<PstNode> Nodes)>();

        for (long off = 0; off < Source.Length; off += 1_048_576)
        {
            cancellation.ThrowIfCancellationRequested();

            // Starting 8 KiB back means a block ending right after a step boundary, at most 8192
            // bytes long, is still fully buffered.
            long start = Math.Max(0, off - 8192);
            int length = (int)Math.Min(Source.Length - start, 1_048_576 + (off - start));
            byte[] buffer = Source.Read(start, length);

            // Candidate block ends are 64-byte aligned; p may equal the buffer end, since it marks
            // an end and not a start.
            for (long p = (off + 63) / 64 * 64; p < off + 1_048_576 && p <= start + length; p += 64)
            {
                if (p < 64) continue; // no block can end before the first 64 bytes

                int rel = (int)(p - start) - BlockTrailer;
                if (rel < 0) continue;

                int cb = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(rel));
                // A size of zero or above one block's data capacity cannot be a real trailer.
                if (cb == 0 || cb > MaxBlockData) continue;

                // Blocks are padded to 64 bytes: cb 100 with a 16-byte trailer takes 128 bytes, so
                // the block starts 128 bytes before p.
                long real = (cb + BlockTrailer + 63) / 64 * 64;
                long found = p - real;
                // A block starting before the buffer cannot be checked here; it lies inside the
                // previous step's buffer.
                if (found < start) continue;

                ushort sig = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(rel + 2));
                ulong bid = Unicode
                    ? BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(rel + 8))
                    : BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(rel + 4));
                // A real block has an id and a matching signature.
                if (bid == 0 || sig != PstCrc.Signature(found, bid)) continue;

                uint crc = Unicode ? BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(rel + 4)) : BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(rel + 8));
                if (PstCrc.Compute(buffer.AsSpan((int)(found - start), cb)) != crc) continue;

                // A later copy at a higher offset overwrites an earlier one with the same id.
                _found[bid & ~1UL] = (found, cb);
            }

            // Index leaves ride along in the same sweep, at 512.
            for (long p = (off + Page - 1) / Page * Page;
                 p < off + 1_048_576 && p + Page <= start + length; p += Page)
            {
                int rel = (int)(p - start);
                int trailer = Unicode ? 496 : 500;
                if (buffer[rel + trailer] != 0x81 || buffer[rel + trailer + 1] != 0x81) continue;

                byte[] page = buffer[rel..(rel + Page)];
                if (!PageOk(page, p, 0x81, null)) continue;

                var (count, size, level) = PageShape(page);
                if (level != 0 || size < (Unicode ? 28 : 16)) continue;
                int area = Unicode ? 488 : 496;
                if (count * size > area) continue;

                var set = new List<PstNode>(count);
                for (int i = 0; i < count; i++) set.Add(ReadNbtEntry(page, i * size));
                leaves.Add((PageBid(page), p, set));
            }
        }

        LeafPagesFound = leaves.Count;

        if (NbtClean)
        {
            // A leaf outside the walked index may hold nodes the index no longer
            // reaches; those are kept as orphans.
            foreach ((ulong _, long ib, List<PstNode> set) in leaves.OrderByDescending(l => l.Bid))
            {
                if (_nbtPages.Contains(ib)) continue;
                foreach (PstNode node in set)
                    if (!Nodes.ContainsKey(node.Nid) && !Orphans.ContainsKey(node.Nid) && node.BidData != 0)
                        Orphans[node.Nid] = node;
            }
        }
        else
        {
            // When the item index is damaged, recovered leaves fill it in; the
            // leaf with the highest id wins for a node found more than once.
            foreach ((ulong _, long _, List<PstNode> set) in leaves.OrderByDescending(l => l.Bid))
                foreach (PstNode node in set)
                    if (node.BidData != 0) Nodes.TryAdd(node.Nid, node);
        }
    }

    /// <summary>Block ids store a type in bit 1 — those are internals, everything else is data.</summary>
    public static bool IsInternal(ulong bid) => (bid & 2UL) != 0;

    // -------------------------------------------------------------- reads -----

    /// <summary>
    /// Fetches a block: a scanned copy first, then the BBT's.
    ///
    /// Before a scan has run, a BBT block that fails its CRC is still returned;
    /// after one, only blocks that pass every check are.
    /// </summary>
    public byte[]? ReadBlock(ulong bid)
    {
        ulong key = bid & ~1UL;
        if (key == 0) return null;

        if (_found.TryGetValue(key, out var at))
            return ReadAt(at.Ib, at.Cb, bid, requireCrc: true);
        if (_bbt.TryGetValue(key, out at))
            return ReadAt(at.Ib, at.Cb, bid, requireCrc: true) ?? (Rebuilt ? null : ReadAt(at.Ib, at.Cb, bid, requireCrc: false));
        return null;
    }

    /// <summary>Whether a block has a BBT entry whose block passes every check.</summary>
    public bool BlockChecks(ulong bid)
    {
        ulong key = bid & ~1UL;
        return _bbt.TryGetValue(key, out var at) && ReadAt(at.Ib, at.Cb, bid, requireCrc: true) is not null;
    }

    /// <summary>Reads and verifies one block at a known position.</summary>
    private byte[]? ReadAt(long ib, int cb, ulong bid, bool requireCrc)
    {
        // Offsets must be 64-aligned, matching the block padding used when the scan derives
        // positions.
        if (ib < 0 || cb <= 0 || cb > MaxBlockData || (ib % 64) != 0) return null;

        int real = (cb + BlockTrailer + 63) / 64 * 64;
        if (ib + real > Source.Length) return null;

        byte[] block = Source.Read(ib, real);
        int trailer = real - BlockTrailer;

        ushort size = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(trailer));
        ulong id = Unicode ? BinaryPrimitives.ReadUInt64LittleEndian(block.AsSpan(trailer + 8)) : BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(trailer + 4));
        // The trailer's own size and id must agree with the index entry, ignoring the id's low
        // bit.
        if (size != cb || (id & ~1UL) != (bid & ~1UL)) return null;

        if (requireCrc)
        {
            uint crc = Unicode ? BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(trailer + 4)) : BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(trailer + 8));
            if (PstCrc.Compute(block.AsSpan(0, cb)) != crc) return null;
        }

        // Returned undecoded: the caller decodes each data block once it knows
        // how the block is stored.
        return block[..size];
    }

    /// <summary>Follows a data block id to its decoded data blocks, in order.</summary>
    public List<byte[]>? ReadDataBlocks(ulong bid, out bool complete)
    {
        complete = true;
        var blocks = new List<byte[]>();
        long total = 0;
        bool whole = true;
        bool collected = CollectData(bid, 0);
        // Incomplete when a block is missing, the depth or size cap is hit, or an internal block
        // is malformed; blocks read up to then are still returned.
        complete = whole & collected;

        return blocks.Count == 0 ? null : blocks;

        bool CollectData(ulong b, int depth)
        {
            // Depth 2 allows a level-2 internal block, then level-1 blocks, then data blocks.
            if (total > MaxNodeBytes || depth > 2)
            { whole = false; return false; }

            byte[]? block = ReadBlock(b);
            if (block is null) { whole = false; return false; }

            if (!IsInternal(b))
            {
                // Each data block is decoded in place with its own id, before it is added to the
                // result.
                PstCrypto.Decode(block, Crypt, b);
                blocks.Add(block);
                total += block.Length;
                return true;
            }

            // Internal data blocks start with type 0x01 and level 1 or 2; the entry count is at
            // offset 2 and ids follow from offset 8.
            if (block.Length < 8 || block[0] != 0x01
                || (block[1] != 1 && block[1] != 2))
            { whole = false; return false; }

            int n = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(2));
            int size = Unicode ? 8 : 4;
            // Entries are capped by the block's length too, so an inflated count cannot read past
            // the end.
            for (int i = 0; i < n && 8 + (i + 1) * size <= block.Length; i++)
            {
                ulong child = Unicode ? BinaryPrimitives.ReadUInt64LittleEndian(block.AsSpan(8 + i * size)) : BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(8 + i * size));
                // Only level 1 holds data children; at level 2 every child is
                // an internal block.
                if (block[1] == 2 ? !CollectData(child, depth + 1) : IsInternal(child) || !CollectData(child, depth + 1))
                    return false;
            }
            return true;
        }
    }

    /// <summary>Follows a data block id to its bytes.</summary>
    public byte[]? ReadData(ulong bid, out bool complete)
    {
        List<byte[]>? blocks = ReadDataBlocks(bid, out complete);

        // A multi-block body is one stream: the concatenation of its blocks.
        return blocks is null ? null : blocks.Count == 1 ? blocks[0] : blocks.SelectMany(b => b).ToArray();
    }

    /// <summary>Follows a sub-node id to a map of every node under it.</summary>
    public Dictionary<uint, PstNode> ReadSubnodes(ulong bidSub, out bool complete)
    {
        var map = new Dictionary<uint, PstNode>();
        bool whole = true;
        var seen = new HashSet<ulong>();

        void Visit(ulong bid, int depth)
        {
            // An id of zero means no sub-nodes; that is not counted as damage.
            if (bid == 0) return;
            // The seen set stops cycles; past 100,000 nodes the walk stops and the read is marked
            // incomplete.
            if (depth > 4 || !seen.Add(bid & ~1UL) || map.Count > 100_000)
            { whole = false; return; }

            byte[]? block = ReadBlock(bid);
            if (block is null || block.Length < 4 || block[0] != 0x02)
            { whole = false; return; }

            int n = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(2));
            int size = Unicode ? 8 : 4;

            // Level 0 holds node entries, and level 1 holds references to further sub-node blocks.
            // Entries start one id-width in.
            if (block[1] == 0)
            {
                int entry = Unicode ? 24 : 12;
                for (int i = 0; i < n; i++)
                {
                    int o = size + i * entry;
                    // A short block ends the loop quietly, so entries beyond the block are dropped
                    // without marking the read incomplete.
                    if (o + entry > block.Length) break;
                    PstNode node = Unicode
                        ? new PstNode(BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(o)), BinaryPrimitives.ReadUInt64LittleEndian(block.AsSpan(o + 8)), BinaryPrimitives.ReadUInt64LittleEndian(block.AsSpan(o + 16)), 0)
                        : new PstNode(BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(o)), BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(o + 4)), BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(o + 8)), 0);
                    map[node.Nid] = node;
                }
            }
            else if (block[1] == 1)
            {
                int entry = Unicode ? 16 : 8;
                for (int i = 0; i < n; i++)
                {
                    int o = size + i * entry;
                    if (o + entry > block.Length) break;
                    // In a level-1 entry the child block id follows the key, at +8 in Unicode and
                    // +4 in ANSI.
                    ulong child = Unicode ? BinaryPrimitives.ReadUInt64LittleEndian(block.AsSpan(o + 8)) : BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(o + 4));
                    Visit(child, depth + 1);
                }
            }
            else whole = false;
        }

        Visit(bidSub, 0);
        complete = whole;
        return map;
    }

    /// <summary>
    /// Verifies every block of each node's graph (its data tree and its
    /// sub-node tree) against the block index. The <c>complete</c> flag on the
    /// data and sub-node reads only says a tree was walked; this is the
    /// whole-graph verification. Only a file whose header and both indexes are
    /// clean, and whose header names a format other than 4K Unicode, can pass.
    /// </summary>
    public bool CheckAll(CancellationToken cancellation)
    {
        if (!Header.MagicOk || !Header.CrcOk || !BbtClean || !NbtClean
            || Header.FileEof > Source.Length) return false;
        // A header naming no format was only assumed to be Unicode, so it cannot count as
        // verified.
        if (Header.Format == default || Header.Format == PstFormat.Unicode4K) return false;

        bool Data(ulong bid, int depth)
        {
            // BlockChecks consults only the BBT, so a block known only from the scan fails here.
            if (depth > 2 || !BlockChecks(bid)) return false;
            if (!IsInternal(bid)) return true;

            byte[]? b = ReadBlock(bid);
            if (b is null || b.Length < 8 || b[0] != 0x01)
                return false;

            int n = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(2));
            int size = Unicode ? 8 : 4;
            for (int i = 0; i < n; i++)
            {
                if (8 + (i + 1) * size > b.Length) return false;
                ulong child = Unicode ? BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(8 + i * size)) : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(8 + i * size));
                if (!Data(child, depth + 1)) return false;
            }
            return true;
        }

        bool Sub(ulong bid, int depth)
        {
            if (depth > 4 || !BlockChecks(bid)) return false;

            byte[]? b = ReadBlock(bid);
            if (b is null || b.Length < 4 || b[0] != 0x02) return false;

            int n = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(2));
            int size = Unicode ? 8 : 4;
            // Entry width depends on level: node entries carry two block ids, branch entries one.
            int entry = b[1] == 0 ? (Unicode ? 24 : 12) : (Unicode ? 16 : 8);
            for (int i = 0; i < n; i++)
            {
                int o = size + i * entry;
                if (o + entry > b.Length) return false;

                if (b[1] == 0)
                {
                    ulong d = Unicode ? BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(o + 8)) : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o + 4));
                    ulong s = Unicode ? BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(o + 16)) : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o + 8));
                    if (!Data(d, 0) || (s != 0 && !Sub(s, depth + 1))) return false;
                }
                else
                {
                    ulong child = Unicode ? BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(o + 8)) : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o + 4));
                    if (!Sub(child, depth + 1)) return false;
                }
            }
            return true;
        }

        int polled = 0;
        foreach (PstNode n in Nodes.Values)
        {
            // Checks for cancellation once every 256 nodes.
            if ((++polled & 0xFF) == 0) cancellation.ThrowIfCancellationRequested();
            if (n.BidData != 0 && !Data(n.BidData, 0)) return false;
            if (n.BidSub != 0 && !Sub(n.BidSub, 0)) return false;
        }
        return true;
    }

    /// <summary>Scanned blocks, in id order.</summary>
    public IEnumerable<ulong> FoundDataBlocks() => _found.Keys.Where(b => !IsInternal(b)).Order();
    /// <summary>
    /// Scanned internal blocks, in id order.
    /// </summary>
    public IEnumerable<ulong> FoundInternalBlocks() => _found.Keys.Where(IsInternal).Order();

    /// <summary>
    /// Chooses the block encoding from the data when the header does not state
    /// it: each of the three decodings is tried on the first bytes of up to 200
    /// scanned data blocks, and the one under which most of them start with a
    /// heap signature (<c>EC</c>) followed by <c>7C</c>, <c>B5</c> or <c>BC</c>
    /// wins. The crypt keeps its header value when no block matches.
    /// </summary>
    public void SettleCrypt()
    {
        // An encoding stated in a header that passes its magic check is kept as is.
        if (Header.MagicOk && Header.CryptKnown) return;

        int[] tags = new int[3];
        foreach (ulong bid in FoundDataBlocks().Take(200))
        {
            byte[]? block = ReadBlock(bid);
            if (block is null || block.Length < 12) continue;
            for (int c = 0; c < 3; c++)
            {
                // Only the first four bytes are decoded; bytes 2 and 3 hold the heap signature and
                // client type.
                byte[] probe = block[..4];
                PstCrypto.Decode(probe, (PstCrypt)c, bid);
                if (probe[2] == 0xEC
                    && probe[3] is 0x7C or 0xB5 or 0xBC)
                    tags[c]++;
            }
        }

        // Ties go to the lowest encoding number, since IndexOf returns the first maximum.
        int best = Array.IndexOf(tags, tags.Max());
        if (tags[best] > 0) Crypt = (PstCrypt)best;
    }

    /// <summary>
    /// Settles the layout of a container whose header names no format: it was
    /// opened as Unicode, and when that scan found no more than 8 blocks the file
    /// is rescanned in the ANSI layout, whose view is adopted if it finds more.
    /// </summary>
    public void SettleFormat(CancellationToken cancellation)
    {
        if (Header.Format != default) return;

        // More than 8 blocks found in the Unicode layout is taken as proof the guess was right.
        if (_found.Count > 8) return;

        // The trial shares the source and header and gets its own maps; only its scan results are
        // copied back.
        var trial = new PstFile(Source, Header, PstFormat.Ansi, Crypt);
        trial.Rebuild(cancellation);
        if (trial._found.Count <= _found.Count) return;

        Format = PstFormat.Ansi;
        _found.Clear();
        // Copies the trial's block map, replacing the Unicode scan's results.
        foreach (KeyValuePair<ulong, (long Ib, int Cb)> b in trial._found) _found[b.Key] = b.Value;
        Nodes.Clear();
        // Nodes come only from the trial scan's leaves, so nodes from the Unicode walk are
        // dropped.
        foreach (KeyValuePair<uint, PstNode> n in trial.Nodes) Nodes[n.Key] = n.Value;
        LeafPagesFound = trial.LeafPagesFound;
    }
}
