/*
 * Reads a Hikvision recorder disk's block table without writing anything. Open checks the master
 * sector at byte 512, then reads each index copy the master names through Tree and keeps the first
 * that yields entries. Read then walks the blocks in order through Reading.Block, which can
 * compare each index row with the block's own header. Reading.Finish turns the counts that Block
 * gathers into notes and builds the record. Open must come first and Finish must come once, after
 * the last Block call, since the counters live in the Reading.
 */
using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// The block table of a Hikvision DVR or NVR recording disk.
///
/// A recording disk is a row of equal blocks described by a master sector.
/// This index is what says which blocks hold footage, from which channel and what
/// time span. Up to four copies are named; the first one that reads is used.
///
/// Nothing is written.
/// </summary>
public sealed record HikvisionIndex
{
    /// <summary>The main stream.</summary>
    public const int MainStream = 0;

    /// <summary>The sub stream.</summary>
    public const int SubStream = 3;

    /// <summary>
    /// Flag values from an index row or header: 0x20 marks a block holding footage, and 0x10 marks
    /// a block the index lists as free.
    /// </summary>
    private const uint FlagFootage = 0x20, FlagEmpty = 0x10;

    /// <summary>
    /// Both signatures are compared at byte 16: MasterText in the master sector, TreeText in each
    /// index copy's root page.
    /// </summary>
    static readonly byte[] MasterText = "HIKVISION@HANGZHOU"u8.ToArray();
    static readonly byte[] TreeText = "HIKBTREE"u8.ToArray();

    /// <summary>
    /// Each index entry is 72 bytes, and entries begin at byte 96 of a page; 96 is also where the
    /// root page stores its page count.
    /// </summary>
    const int EntrySize = 72, EntriesStart = 96;

    /// <summary>Where the video blocks begin, as the master sector gives it.</summary>
    public required long VideoStart { get; init; }

    /// <summary>
    /// Between 1 MiB and 4 GiB and a multiple of 512, because Open refuses any other value.
    /// </summary>
    public required long BlockSize { get; init; }

    /// <summary>
    /// Between 1 and 1,000,000, so the cast from the long in the master sector cannot overflow.
    /// </summary>
    public required int BlockCount { get; init; }

    /// <summary>When the recorder first initialised the disk. Bytes 240..244.</summary>
    public DateTime? Initialised { get; init; }

    /// <summary>
    /// Only blocks that got an entry, from the index or from their header, in rising order of
    /// Index; a skipped block shifts every later position.
    /// </summary>
    public required IReadOnlyList<HikvisionBlock> Blocks { get; init; }

    /// <summary>
    /// The number of copies whose tree gave at least one usable entry.
    /// </summary>
    public required int CopiesRead { get; init; }

    /// <summary>
    /// Distinct (start, size) pairs from the master that lie inside the disk, whether or not they
    /// read.
    /// </summary>
    public required int CopiesNamed { get; init; }

    /// <summary>
    /// Starts of the copies read, in the order tried; the first copy's entries are the ones used.
    /// </summary>
    public IReadOnlyList<long> CopyOffsets { get; init; } = [];

    /// <summary>Whether the readable copies describe the same disk. They may not have been
    /// written at the same moment, so this reports rather than refuses.</summary>
    public required bool CopiesAgree { get; init; }

    /// <summary>
    /// Whether block headers were read and compared with the index.
    /// </summary>
    public required bool HeadersChecked { get; init; }

    /// <summary>
    /// Shared with the Reading that built this record, which appends to it.
    /// </summary>
    public required IReadOnlyList<string> Notes { get; init; }

    /// <summary>
    /// Channel 0 and non-footage blocks carry no channel, so they never appear here.
    /// </summary>
    public IEnumerable<int> Channels =>
        Blocks.Where(b => b.Channel is not null).Select(b => b.Channel!.Value).Distinct().Order();

    /// <summary>
    /// Min over nullable values skips nulls, so this is null when no block has a start time.
    /// </summary>
    public DateTime? FootageStart => Blocks.Where(b => b.Start is not null).Select(b => b.Start).Min();

    public DateTime? FootageEnd => Blocks.Where(b => b.End is not null).Select(b => b.End).Max();

    /// <summary>The number of recordings the blocks count among themselves.</summary>
    public int RecordingsCounted => Blocks.Where(b => b.HoldsFootage).Sum(b => b.Recordings);

    /// <summary>The block at this disk offset, if part of this disk.</summary>
    public HikvisionBlock? BlockAt(long offset)
    {
        if (offset < VideoStart)
            return null;
        // Example: with VideoStart 1,048,576 and BlockSize 1,048,576, offset 3,500,000 gives k =
        // 2.
        long k = (offset - VideoStart) / BlockSize;
        // When no block was skipped, position k holds block k. Otherwise a linear search finds it,
        // returning null if that block has no entry.
        return k < Blocks.Count && Blocks[(int)k].Index == k ? Blocks[(int)k]
            : Blocks.FirstOrDefault(b => b.Index == k);
    }

    /// <summary>
    /// Only the signature is checked, so Read can still return null for a disk that passes here.
    /// </summary>
    public static bool IsHikvisionDisk(ISectorReader disk)
    {
        byte[] master = disk.Read(512, 512);
        return master.Length == 512 && master.AsSpan(16, MasterText.Length).SequenceEqual(MasterText);
    }

    public static HikvisionIndex? Read(ISectorReader disk, bool checkHeaders = true,
        CancellationToken cancellation = default)
    {
        Reading? read = Open(disk, cancellation);
        if (read is null)
            return null;

        var blocks = new List<HikvisionBlock>((int)read.Count);
        for (int k = 0; k < read.Count; k++)
        {
            // Checks for cancellation once every 256 blocks.
            if ((k & 0xFF) == 0)
                cancellation.ThrowIfCancellationRequested();
            // Stops at the first block whose header sector lies past the end of the disk, because
            // every later block lies further out.
            if (!read.Has(k))
                break;
            HikvisionBlock? b = read.Block(k, checkHeaders);
            if (b is not null)
                blocks.Add(b);
        }
        return read.Finish(blocks, checkHeaders);
    }

    internal static Reading? Open(ISectorReader disk, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(disk);
        byte[] master = disk.Read(512, 512);
        if (master.Length < 512 || !master.AsSpan(16, MasterText.Length).SequenceEqual(MasterText))
            return null;

        long videoStart = I64(master, 120), blockSize = I64(master, 136), count = I64(master, 144);
        // Rejects geometry outside the accepted range before any index copy is read.
        if (videoStart <= 0 || blockSize < 1 << 20 || blockSize > 1L << 32 || blockSize % 512 != 0
            || count is < 1 or > 1_000_000)
            return null;

        // A disk length of zero or less counts as unknown and skips the size checks here and
        // below.
        if (disk.Length > 0 && videoStart + blockSize > disk.Length)
            return null;

        var notes = new List<string>();

        // The master names up to four copies as 16-byte (start, size) pairs. Distinct drops a copy
        // named twice, so it is read only once.
        var offsets = new[] { 152, 168, 192, 208 }
            .Select(at => (Start: I64(master, at), Size: I64(master, at + 8)))
            .Where(c => c.Start > 0 && c.Size > 0 && (disk.Length <= 0 || c.Start + c.Size <= disk.Length))
            .Distinct().ToList();
        var copies = new List<Dictionary<long, Entry>>();
        var copyOffsets = new List<long>();
        foreach (var (start, size) in offsets)
        {
            cancellation.ThrowIfCancellationRequested();
            // Notes from every copy collect into one list, including notes from copies that are
            // later not used.
            Dictionary<long, Entry>? copy = Tree(disk, start, size, videoStart, blockSize, count, notes);
            if (copy is { Count: > 0 })
            {
                copies.Add(copy);
                copyOffsets.Add(start);
            }
        }

        if (copies.Count == 0)
        {
            AuditLog.Info("cctv", "Hikvision master sector found but no HIKBTREE copy reads.");
            return null;
        }

        Dictionary<long, Entry> index = copies[0];
        // The copies agree only if each one has the same number of entries and every key maps to
        // an equal Entry in the first copy.
        bool agree = copies.All(c => c.Count == index.Count
            && c.All(kv => index.TryGetValue(kv.Key, out Entry o) && o == kv.Value));
        if (!agree)
            notes.Add("The index copies differ; the first one that reads is used.");

        return new Reading(disk, master, videoStart, blockSize, count, index, copyOffsets,
            offsets.Count, agree, notes);
    }

    static Dictionary<long, Entry>? Tree(ISectorReader disk, long at, long size,
        long videoStart, long blockSize, long count, List<string> notes)
    {
        byte[] root = disk.Read(at, 4096);
        if (root.Length < 4096 || !root.AsSpan(16, TreeText.Length).SequenceEqual(TreeText))
            return null;

        // The page size must be a power of two from 512 to 65536, with at least two pages fitting
        // within the size the master gives.
        int pageSize = (int)U32(root, 52);
        long pages = I64(root, EntriesStart);
        if (pageSize is < 512 or > 65536 || (pageSize & (pageSize - 1)) != 0 || pages < 2
            || pages * pageSize > size)
            return null;

        var index = new Dictionary<long, Entry>();
        int unreadable = 0;

        // Page 0 is the root; the others are read 64 at a time to cut the number of disk reads.
        for (long first = 1; first < pages; first += 64)
        {
            int run = (int)Math.Min(64, pages - first);
            byte[] data = disk.Read(at + first * pageSize, run * pageSize);
            for (int p = 0; p < run; p++)
            {
                // A short read counts every page it fails to cover as unreadable.
                if (data.Length < (p + 1) * pageSize) { unreadable++; continue; }
                Span<byte> page = data.AsSpan(p * pageSize, pageSize);
                // Only pages whose first word is 2 carry entries.
                if (U32(page, 0) != 2)
                    continue;
                int entries = (int)U32(page, 16);
                // The word at byte 20 must equal the end of the entries. Example: 5 entries end at
                // 96 + 5 × 72 = 456, which must fit the page and match.
                if (entries < 0 || EntriesStart + entries * EntrySize > pageSize
                    || U32(page, 20) != EntriesStart + entries * EntrySize)
                    continue;
                for (int e = 0; e < entries; e++)
                {
                    Span<byte> entry = page.Slice(EntriesStart + e * EntrySize, EntrySize);
                    // Rows that do not begin with eight 0xFF bytes are skipped.
                    if (BinaryPrimitives.ReadUInt64LittleEndian(entry) != ulong.MaxValue)
                        continue;
                    long offset = I64(entry, 32);
                    // The video offset at byte 32 must fall exactly on a block boundary within the
                    // block count.
                    if (offset < videoStart || (offset - videoStart) % blockSize != 0
                        || (offset - videoStart) / blockSize >= count)
                        continue;
                    // A later row for the same offset replaces an earlier one. DataEnd is 0
                    // because the index carries no end-of-data position.
                    index[offset] = new Entry(
                        BinaryPrimitives.ReadUInt64LittleEndian(entry[16..]),
                        U32(entry, 24), U32(entry, 28), U32(entry, 40), (int)U32(entry, 44), 0);
                }
            }
        }
        if (unreadable > 0)
            notes.Add($"{unreadable} page(s) of the index copy at {at:N0} could not be read.");
        return index;
    }

    static Entry? Header(ISectorReader disk, long offset, long blockSize)
    {
        byte[] h = disk.Read(offset, 512);
        // A header counts only if the offset at byte 24 names the header's own position.
        if (h.Length < 304 || I64(h, 24) != offset)
            return null;
        long dataEnd = I64(h, 264);
        // The end-of-data value at byte 264 is turned into a disk offset only when it falls inside
        // the block; otherwise it stays 0.
        return new Entry(
            BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(12)),
            U32(h, 32), U32(h, 36), U32(h, 40), (int)U32(h, 20),
            dataEnd > 0 && dataEnd <= blockSize ? offset + dataEnd : 0);
    }

    static HikvisionBlock Block(int k, long offset, long blockSize,
        Entry e, long dataEnd, bool inProgress, bool agrees)
    {
        // Example: key 0x0000000103000500 gives channel 5 and stream 3, and its high word 1 means
        // it is not recorder data.
        byte channel = (byte)(e.Key >> 8);
        byte stream = (byte)(e.Key >> 24);
        bool substream = (e.Key >> 32) == 0xFBFFFFFFu;
        // A block counts as footage only when its flag is 0x20 and it holds at least one
        // recording; a high word of 0xFBFFFFFF overrides this.
        HikBlockUse use = substream ? HikBlockUse.RecorderData
            : e.Flag == FlagFootage && e.Count > 0 ? HikBlockUse.Footage : HikBlockUse.Empty;
        return new HikvisionBlock(
            k, offset, blockSize, use,
            use == HikBlockUse.Footage && channel > 0 ? channel : null,
            substream ? 0 : stream,
            use == HikBlockUse.Footage ? Time(e.Start) : null,
            use == HikBlockUse.Footage ? Time(e.End) : null,
            use == HikBlockUse.Footage ? e.Count : 0,
            dataEnd, inProgress, agrees);
    }

    /// <summary>A timestamp in the block table: seconds since 1970, or empty.</summary>
    internal static DateTime? Time(uint seconds)
    {
        // 0, 0x7FFFFFFF and all-ones mark an unset time. Years outside 2000 to 2099 are also
        // treated as unset, so a value of 86400 gives null.
        if (seconds is 0 or 0x7FFFFFFF or uint.MaxValue)
            return null;
        DateTime t = DateTime.SpecifyKind(DateTime.UnixEpoch.AddSeconds(seconds), DateTimeKind.Unspecified);
        return t.Year is >= 2000 and < 2100 ? t : null;
    }

    static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);
    static long I64(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadInt64LittleEndian(b[at..]);

    /// <summary>One index copy read off disk, waiting for its block headers to be checked.</summary>
    internal sealed class Reading
    {
        readonly ISectorReader _disk;
        readonly byte[] _master;
        readonly Dictionary<long, Entry> _index;
        readonly List<long> _copyOffsets;
        readonly int _copiesNamed;
        readonly bool _agree;
        readonly List<string> _notes;
        /// <summary>
        /// Counts of in-progress, differing and unlisted blocks, added up across Block calls and
        /// reported once by Finish.
        /// </summary>
        int _inProgress, _disagree, _unlisted;

        public Reading(ISectorReader disk, byte[] master, long videoStart, long blockSize, long count,
            Dictionary<long, Entry> index, List<long> copyOffsets, int copiesNamed,
            bool agree, List<string> notes)
        {
            _disk = disk; _master = master; VideoStart = videoStart; BlockSize = blockSize; Count = count;
            _index = index; _copyOffsets = copyOffsets; _copiesNamed = copiesNamed;
            _agree = agree; _notes = notes;
        }

        public long VideoStart { get; }
        public long BlockSize { get; }
        public long Count { get; }
        /// <summary>
        /// The extra 512 bytes require the block's header sector to lie within the disk.
        /// </summary>
        public bool Has(int k) => _disk.Length <= 0 || VideoStart + k * BlockSize + 512 <= _disk.Length;

        public HikvisionBlock? Block(int k, bool checkHeader)
        {
            long off = VideoStart + k * BlockSize;
            Entry? inIndex = _index.TryGetValue(off, out Entry e) ? e : null;
            Entry? inHeader = checkHeader ? Header(_disk, off, BlockSize) : null;

            Entry? chosen = inIndex;
            bool inProgress = false;
            bool same = true;
            if (inHeader is not null)
            {
                // For a row the index lists free, only key and count are compared, because its
                // times and flag are not compared.
                same = inIndex is { } i && i.Key == inHeader.Value.Key && i.Count == inHeader.Value.Count
                    && (i.Flag != FlagEmpty
                        ? i.Start == inHeader.Value.Start && i.End == inHeader.Value.End && i.Flag == inHeader.Value.Flag
                        : true);

                // A block missing from the index, or one the index lists free while its header
                // holds recordings, is read from its own header; otherwise the index is kept.
                if (inIndex is null)
                {
                    chosen = inHeader;
                    _unlisted++;
                }
                else if (inIndex.Value.Flag == FlagEmpty && inHeader.Value.Count > 0
                    && inHeader.Value.Key == inIndex.Value.Key)
                {
                    // The header's fields are used, with its flag forced to footage so that Block
                    // classifies it as footage.
                    chosen = inHeader.Value with { Flag = FlagFootage };
                    inProgress = true;
                    _inProgress++;
                }

                // A block read from its header because it is in progress is not counted as a
                // disagreement.
                if (!same && !inProgress)
                    _disagree++;
            }

            // A block found neither in the index nor by a valid header is left out of the list.
            if (chosen is null)
                return null;
            // A block counts as agreeing when no header was read, when the header matches, or when
            // it is the in-progress case.
            return HikvisionIndex.Block(k, off, BlockSize, chosen.Value, inHeader?.DataEnd ?? 0, inProgress,
                inHeader is null || same || inProgress);
        }

        public HikvisionIndex Finish(List<HikvisionBlock> blocks, bool checkHeaders)
        {
            if (_inProgress > 0)
                _notes.Add($"{_inProgress} block(s) were being written when the recorder stopped: " +
                           "listed free by the index, read from their own headers.");
            if (_disagree > 0)
                _notes.Add($"{_disagree} block header(s) differ from the index; the index is used for them.");
            if (_unlisted > 0)
                _notes.Add($"{_unlisted} block(s) are missing from the index and were read from their own headers.");

            var index = new HikvisionIndex
            {
                VideoStart = VideoStart,
                BlockSize = BlockSize,
                BlockCount = (int)Count,
                Initialised = Time(U32(_master, 240)),
                Blocks = blocks,
                CopiesRead = _copyOffsets.Count,
                CopiesNamed = _copiesNamed,
                CopyOffsets = _copyOffsets,
                CopiesAgree = _agree,
                HeadersChecked = checkHeaders,
                Notes = _notes,
            };
            // The audit line lists the channels and the recording total from the finished record,
            // then every note.
            AuditLog.Info("cctv",
                $"Hikvision index: {blocks.Count:N0} of {Count:N0} blocks, " +
                $"channels {string.Join(",", index.Channels)}, " +
                $"{index.RecordingsCounted:N0} recordings counted, " +
                $"{_copyOffsets.Count} of {_copiesNamed} copies read. " +
                string.Join(" ", _notes));
            return index;
        }
    }

    /// <summary>
    /// One row of the block table, or the same fields as read from a block's own header.
    /// </summary>
    internal readonly record struct Entry(
        ulong Key, uint Start, uint End, uint Flag, int Count, long DataEnd);
}
