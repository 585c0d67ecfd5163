/*
 * Scans a ZIP source front to back, parsing each local header, pairing it with a central directory
 * record keyed by header offset, and settling each entry's sizes, CRC and state. Scan reads the
 * end record (and its Zip64 form) first, so ReadDirectory fills scan.Directory before the walk
 * begins. Resolve then works out where each entry ends, from its header, its directory record,
 * inflation or a descriptor search, and verifies the data where method and budget allow. A byte
 * budget passed by ref shrinks with each inflation, and known-size entries found after it is spent
 * stay Unchecked. Entries damaged part-way get a cut mark and closing tail from Inflater, and
 * directory records left unmatched after the walk become Missing.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

// ZIP salvage: walks the local headers, matches them to whatever central
// directory survives, works out each entry's sizes and checks its data.
// Where deflated data runs out or is damaged part-way, the last complete
// deflate block is recorded so the stream can be closed there.

namespace DataRecoveryPro.Core.Repair.Archives;

/// <summary>Central directory record.</summary>
internal sealed record ZipCentral(
    ushort MadeBy,
    ushort InternalAttributes,
    uint ExternalAttributes,
    long LocalOffset,
    uint Crc,
    long CompressedSize,
    long UncompressedSize,
    ushort Method,
    byte[] NameBytes);

/// <summary>One local header found while walking the source.</summary>
internal sealed class ZipFound
{
    public long HeaderOffset { get; init; }
    public int HeaderLength { get; init; }
    public required byte[] NameBytes { get; init; }
    public required string Name { get; init; }
    public ushort VersionNeeded { get; init; }
    public ushort Flags { get; init; }
    public ushort Method { get; init; }
    public ushort Time { get; init; }
    public ushort Date { get; init; }
    /// <summary>
    /// HeaderLength already covers the fixed part, the name and the extra field, so the data starts
    /// right after them.
    /// </summary>
    public long DataStart => HeaderOffset + HeaderLength;

    /// <summary>
    /// These are settable because Resolve overwrites the header's values from the directory record,
    /// a descriptor or inflation. Cut shrinks CompressedSize to the kept bytes.
    /// </summary>
    public long CompressedSize { get; set; }
    public long UncompressedSize { get; set; }
    public uint Crc { get; set; }
    /// <summary>
    /// This is 0, 12, 16, 20 or 24: with or without the descriptor signature, and with 32- or
    /// 64-bit sizes.
    /// </summary>
    public int DescriptorLength { get; set; }
    public ZipEntryState State { get; set; }
    public string? Problem { get; set; }
    public ZipCentral? Central { get; set; }

    /// <summary>The last complete deflate block kept when the data was cut.</summary>
    public Inflater.BlockMark CutMark { get; set; }

    /// <summary>The bytes that close the deflate stream at the cut.</summary>
    public byte[] CutTail { get; set; } = Array.Empty<byte>();

    /// <summary>The source ran out inside the file's own data.</summary>
    public bool RanOut { get; set; }

    /// <summary>Where the entry ends as the source declares it, when the
    /// sizes were readable. Used to step past a damaged region instead of
    /// resynchronising into a file's own contents.</summary>
    public long DeclaredEnd { get; set; } = -1;

    /// <summary>
    /// This is the total bytes the entry occupies in the source. For a Cut entry, CompressedSize is
    /// already the truncated byte count.
    /// </summary>
    public long Span => HeaderLength + CompressedSize + DescriptorLength;
    /// <summary>
    /// Bit 0 of the general purpose flags marks an encrypted entry.
    /// </summary>
    public bool Encrypted => (Flags & 0x1) != 0;
    /// <summary>
    /// Damaged entries are the only state this excludes.
    /// </summary>
    public bool Kept => State is ZipEntryState.Verified or ZipEntryState.Unchecked or ZipEntryState.Cut;
}

/// <summary>Result of scanning a ZIP source for rebuildable entries.</summary>
internal sealed class ZipScan
{
    public List<ZipFound> Entries { get; } = [];
    /// <summary>
    /// Keyed by the local header offset each record points at, so entries are matched by position
    /// rather than by name.
    /// </summary>
    public Dictionary<long, ZipCentral> Directory { get; } = [];
    public bool DirectoryFound { get; set; }
    /// <summary>
    /// Set whenever the walk had to search for the next local signature instead of stepping by a
    /// known size.
    /// </summary>
    public bool Resynchronised { get; set; }
    public bool BudgetSpent { get; set; }
    /// <summary>
    /// True only when a directory was read, no resync happened, every directory record matched a
    /// header one to one, and every entry is Verified or Unchecked with a record attached.
    /// </summary>
    public bool Whole { get; set; }

    /// <summary>Names the directory lists that no local header matches.</summary>
    public List<string> Missing { get; } = [];
}

internal static class ZipSalvage
{
    /// <summary>
    /// Caps both the entries walked and the directory records read.
    /// </summary>
    public const int MaxEntries = 1_000_000;

    /// <summary>The fixed part of a local file header, before its name and extra field.</summary>
    public const int LocalHeaderLength = 30;
    /// <summary>
    /// This is 8 GiB (8 &lt;&lt; 30 = 8,589,934,592 bytes) of decompressed output shared by all
    /// checks in one scan.
    /// </summary>
    public const long DefaultBudget = 8L << 30;

    private static ReadOnlySpan<byte> LocalSig => "PK\x03\x04"u8;
    /// <summary>
    /// Read little-endian, these are 0x02014b50, 0x06054b50 and 0x08074b50, the values compared
    /// directly elsewhere.
    /// </summary>
    private static ReadOnlySpan<byte> CentralSig => "PK\x01\x02"u8;
    private static ReadOnlySpan<byte> EndSig => "PK\x05\x06"u8;
    private static ReadOnlySpan<byte> DescriptorSig => "PK\x07\x08"u8;

    /// <summary>
    /// LocalHeaderLength is the size of the fixed part of a local header; 0x04034b50 is LocalSig read
    /// little-endian.
    /// </summary>
    public static bool StartsLikeZip(SourceBytes source) =>
        source.Length >= LocalHeaderLength && source.U32(0) == 0x04034b50;

    public static ZipScan Scan(SourceBytes source, CancellationToken cancellation,
        long budget = DefaultBudget)
    {
        ZipScan scan = new();
        long size = source.Length;
        // The directory is read before the walk so each header can take its record, and its sizes,
        // as soon as it is parsed. The returned offset is also used to bound resynchronisation.
        long directory = ReadDirectory(source, scan);

        long offset = 0;
        while (offset + LocalHeaderLength <= size && scan.Entries.Count < MaxEntries)
        {
            cancellation.ThrowIfCancellationRequested();
            uint signature = source.U32(offset);
            // The central header, the end record or the Zip64 end record all end the run of local
            // entries.
            if (signature is 0x02014b50 or 0x06054b50 or 0x06064b50)
                break; // reached the central directory
            if (signature != 0x04034b50)
            {
                // Damaged region between two entries: resume at the next
                // local header, unless that lies past the directory.
                long resume = source.Find(offset + 1, LocalSig);
                // If the walk is still before the directory and the next local signature lies at
                // or beyond it, nothing is resumed. A failed search (-1) also stops the walk.
                if (resume < 0 || (directory >= 0 && offset < directory && resume >= directory))
                    break;
                scan.Resynchronised = true;
                offset = resume;
                continue;
            }

            // ParseLocal returns null for implausible header fields, so a stray signature inside
            // data is skipped by searching one byte further on.
            ZipFound? found = ParseLocal(source, offset);
            if (found is null)
            {
                long resume = source.Find(offset + 1, LocalSig);
                if (resume < 0)
                    break;
                scan.Resynchronised = true;
                offset = resume;
                continue;
            }
            // The record is attached before Resolve, because Resolve takes its sizes when the
            // header defers them to a descriptor.
            if (scan.Directory.TryGetValue(offset, out ZipCentral? central))
                found.Central = central;
            Resolve(source, found, ref budget, scan, cancellation);
            scan.Entries.Add(found);

            if (found.State is ZipEntryState.Verified or ZipEntryState.Unchecked)
            {
                // This is a trusted end. For example, data at 130 with 500 compressed bytes and a
                // 16-byte descriptor puts the next header at 646.
                offset = found.DataStart + found.CompressedSize + found.DescriptorLength;
                continue;
            }
            if (found.RanOut)
                break; // nothing past the end of the source to find
            // A damaged entry whose declared end lands on a record: step
            // there rather than resynchronising into this entry's own
            // contents, where a compressed-data signature can pose as a header.
            long declared = found.DeclaredEnd;
            // The declared end must leave 4 readable bytes and hold a central, local or end
            // signature.
            if (declared > offset && declared + 4 <= size
                && source.U32(declared) is 0x02014b50 or 0x04034b50 or 0x06054b50)
            {
                offset = declared;
                continue;
            }
            // A Cut entry's kept bytes are sound, so the search starts after them. Otherwise it
            // starts at the data start, because the entry's size cannot be relied on.
            long next = source.Find(
                found.State == ZipEntryState.Cut ? found.DataStart + found.CompressedSize : found.DataStart,
                LocalSig);
            if (next < 0)
                break;
            scan.Resynchronised = true;
            offset = next;
        }

        // No directory was read, but the walk stopped at central records:
        // read those records directly.
        if (scan.DirectoryFound is false && offset + 46 <= size && source.U32(offset) == 0x02014b50u)
            ReadRecords(source, scan, offset, size - offset, int.MaxValue);

        // Attach directory records by position.
        foreach (ZipFound entry in scan.Entries)
        {
            // This picks up records found only by the fallback read above.
            if (entry.Central is null && scan.Directory.TryGetValue(entry.HeaderOffset, out ZipCentral? record))
                entry.Central = record;
        }

        HashSet<long> matched = scan.Entries.Select(e => e.HeaderOffset).ToHashSet();
        foreach ((long at, ZipCentral record) in scan.Directory)
        {
            if (!matched.Contains(at))
                scan.Missing.Add(Decode(record.NameBytes, 2048));
        }
        scan.Whole = scan.DirectoryFound && !scan.Resynchronised && scan.Missing.Count == 0
            && scan.Entries.Count == scan.Directory.Count && scan.Entries.Count > 0
            && scan.Entries.All(e => e.State is ZipEntryState.Verified or ZipEntryState.Unchecked && e.Central is not null);
        return scan;
    }

    /// <summary>
    /// Reads the 30-byte fixed header (version at 4, flags at 6, method at 8, time and date, CRC at
    /// 14, sizes at 18 and 22, name and extra lengths at 26 and 28), then the name and extra field.
    /// </summary>
    private static ZipFound? ParseLocal(SourceBytes source, long pos)
    {
        byte[] fixedPart = source.ReadArray(pos, LocalHeaderLength);
        if (fixedPart.Length < LocalHeaderLength)
            return null;
        ushort version = BitConverter.ToUInt16(fixedPart, 4);
        ushort flags = BitConverter.ToUInt16(fixedPart, 6);
        ushort method = BitConverter.ToUInt16(fixedPart, 8);
        ushort time = BitConverter.ToUInt16(fixedPart, 10);
        ushort date = BitConverter.ToUInt16(fixedPart, 12);
        uint crc = BitConverter.ToUInt32(fixedPart, 14);
        uint compressed = BitConverter.ToUInt32(fixedPart, 18);
        uint uncompressed = BitConverter.ToUInt32(fixedPart, 22);
        int nameLength = BitConverter.ToUInt16(fixedPart, 26);
        int extraLength = BitConverter.ToUInt16(fixedPart, 28);

        // Rejects version above 100, an empty or over-4096-byte name, and any method outside the
        // listed set. This lets a chance "PK\x03\x04" inside compressed data fail here.
        if (version > 100 || nameLength == 0 || nameLength > 4096
            || method is not (0 or 1 or 6 or 8 or 9 or 12 or 14 or 19 or 93 or 95 or 96 or 97 or 98 or 99))
            return null;
        byte[] name = source.ReadArray(pos + LocalHeaderLength, nameLength);
        // A short read or a NUL byte in the name also rejects the header.
        if (name.Length < nameLength || name.AsSpan().IndexOf((byte)0) >= 0)
            return null;
        byte[] extra = source.ReadArray(pos + LocalHeaderLength + nameLength, extraLength);

        // Zip64 sizes carried in the extra field.
        long cSize = compressed, uSize = uncompressed;
        // The Zip64 extra block is consulted only when a 32-bit size is saturated at 0xFFFFFFFF.
        if (compressed == 0xFFFFFFFF || uncompressed == 0xFFFFFFFF)
        {
            for (int at = 0; at + 4 <= extra.Length;)
            {
                ushort id = BitConverter.ToUInt16(extra, at);
                int length = BitConverter.ToUInt16(extra, at + 2);
                if (id == 0x0001)
                {
                    int fields = at + 4;
                    // The Zip64 fields appear in order, uncompressed then compressed, and each is
                    // present only when its header field was saturated. That is why the read
                    // position advances only after a value is taken.
                    if (uncompressed == 0xFFFFFFFF && fields + 8 <= extra.Length)
                    {
                        uSize = BitConverter.ToInt64(extra, fields);
                        fields += 8;
                    }
                    if (compressed == 0xFFFFFFFF && fields + 8 <= extra.Length)
                        cSize = BitConverter.ToInt64(extra, fields);
                    break;
                }
                // Each extra block is a 2-byte id, a 2-byte length and its data. For example, a
                // block at 0 with length 5 moves the scan to 9.
                at += 4 + length;
            }
        }

        return new ZipFound
        {
            HeaderOffset = pos,
            HeaderLength = LocalHeaderLength + nameLength + extraLength,
            NameBytes = name,
            Name = Decode(name, flags),
            VersionNeeded = version,
            Flags = flags,
            Method = method,
            Time = time,
            Date = date,
            Crc = crc,
            CompressedSize = cSize,
            UncompressedSize = uSize,
        };
    }

    /// <summary>
    /// Settles the entry's end and state by one of three paths: known sizes, inflating deflated
    /// descriptor-flag data, or searching for a matching descriptor. Each path leaves State and,
    /// for damage, Problem set.
    /// </summary>
    private static void Resolve(SourceBytes source, ZipFound entry, ref long budget, ZipScan scan,
        CancellationToken cancellation)
    {
        long size = source.Length;
        bool descriptorFlag = (entry.Flags & 0x0008) != 0;

        bool haveSize;
        // Directory sizes and CRC replace the header's when the descriptor flag is set or the
        // header's compressed size is 0 or saturated.
        if (entry.Central is { } record
            && (descriptorFlag || entry.CompressedSize == 0 || entry.CompressedSize == 0xFFFFFFFF))
        {
            entry.CompressedSize = record.CompressedSize;
            entry.UncompressedSize = record.UncompressedSize;
            entry.Crc = record.Crc;
            haveSize = true;
        }
        else
            haveSize = !descriptorFlag;

        // Sizes read as negative, from 64-bit values above long.MaxValue, fall through to the
        // search paths.
        if (haveSize && entry.CompressedSize >= 0 && entry.UncompressedSize >= 0)
        {
            if (descriptorFlag)
                entry.DescriptorLength = DescriptorAt(source, entry, entry.DataStart + entry.CompressedSize);
            entry.DeclaredEnd = entry.DataStart + entry.CompressedSize + entry.DescriptorLength;
            // Data declared to run past the source: deflated, unencrypted data may still be cut,
            // and anything else is damaged.
            if (entry.DataStart + entry.CompressedSize > size)
            {
                entry.RanOut = true;
                if (entry.Method == 8 && !entry.Encrypted)
                {
                    CutShort(source, entry, ref budget, cancellation);
                    return;
                }
                Fail(entry, "the file ends before its data does");
                return;
            }
            // Encrypted data, methods other than stored and deflate, and a spent budget leave the
            // entry Unchecked.
            if (entry.Encrypted || entry.Method is not (0 or 8) || budget <= 0)
            {
                entry.State = ZipEntryState.Unchecked;
                if (budget <= 0)
                    scan.BudgetSpent = true;
                return;
            }
            // The declared uncompressed size is charged up front, before Check inflates it.
            budget -= entry.UncompressedSize;
            if (Check(source, entry, cancellation))
            {
                entry.State = ZipEntryState.Verified;
                return;
            }
            // A deflated entry whose CRC or length fails gets a chance to keep the blocks that
            // decode.
            if (entry.Method == 8)
            {
                CutShort(source, entry, ref budget, cancellation);
                return;
            }
            Fail(entry, "its data does not match its CRC");
            return;
        }

        if (entry.Method == 8 && !entry.Encrypted)
        {
            // Descriptor flag and no usable sizes: inflate to find where the
            // data ends, then check the CRC against the descriptor or header.
            Inflater.Result end = Inflater.Run(source, entry.DataStart, size, Math.Max(0, budget), null, 0, cancellation);
            budget -= end.Output;
            if (end.Ending == Inflater.Ending.Complete)
            {
                entry.CompressedSize = end.InputBytes;
                entry.UncompressedSize = end.Output;
                uint claimed = entry.Crc;
                entry.Crc = end.Crc;
                entry.DescriptorLength = DescriptorAt(source, entry, entry.DataStart + entry.CompressedSize);
                // Without a descriptor, the header CRC must be 0 or equal to the inflated CRC.
                // With one, the CRC read after its optional 4-byte signature must equal it.
                bool ok = entry.DescriptorLength == 0
                    ? claimed == 0 || claimed == end.Crc
                    : source.U32(entry.DataStart + entry.CompressedSize
                        + (source.U32(entry.DataStart + entry.CompressedSize) == 0x08074b50 ? 4 : 0)) == end.Crc;
                if (ok)
                    entry.State = ZipEntryState.Verified;
                else
                    Fail(entry, "its data does not match its CRC");
                entry.DeclaredEnd = entry.DataStart + entry.CompressedSize + entry.DescriptorLength;
            }
            else
            {
                // A stream that failed with the source still going is not RanOut, so Scan
                // resynchronises past it instead of stopping.
                entry.RanOut = end.Ending == Inflater.Ending.Truncated;
                Cut(source, entry, end);
            }
            return;
        }

        // Nothing tells us where a descriptor-flag entry ends: take the first
        // descriptor whose compressed size matches its distance from the data.
        for (long at = source.Find(entry.DataStart, DescriptorSig); at >= 0;
             at = source.Find(at + 1, DescriptorSig))
        {
            cancellation.ThrowIfCancellationRequested();
            long packed = at - entry.DataStart;
            // Zip64 applies when the 32-bit size at at+8 disagrees but the 64-bit one matches. For
            // example, data at 100 and a signature at 1100 gives 1000, which one of the two size
            // fields must hold.
            bool zip64 = source.U32(at + 8) != packed && (long)source.U64(at + 8) == packed;
            if (source.U32(at + 8) != packed && !zip64)
                continue;
            entry.CompressedSize = packed;
            entry.Crc = source.U32(at + 4);
            entry.UncompressedSize = (long)(zip64 ? source.U64(at + 16) : source.U32(at + 12));
            entry.DescriptorLength = zip64 ? 24 : 16;
            // Only stored, unencrypted data can be checked here without inflating. Fail returns
            // Damaged, so the ternary also records the problem.
            if (entry.Method == 0 && !entry.Encrypted)
                entry.State = Crc32Of(source, entry.DataStart, packed, cancellation) == entry.Crc
                    ? ZipEntryState.Verified
                    : Fail(entry, "its data does not match its CRC");
            else
                entry.State = ZipEntryState.Unchecked;
            return;
        }
        // -1 marks the end as unknown, and Fail turns it into 0 so Span and offsets stay
        // non-negative.
        entry.CompressedSize = -1;
        Fail(entry, "its end could not be found");
    }

    /// <summary>
    /// Returns Damaged so it can sit inside an expression as well as stand alone.
    /// </summary>
    private static ZipEntryState Fail(ZipFound entry, string problem)
    {
        entry.State = ZipEntryState.Damaged;
        entry.Problem = problem;
        if (entry.CompressedSize < 0)
            entry.CompressedSize = 0;
        return ZipEntryState.Damaged;
    }

    /// <summary>Inflate the entry's data up to where it ends or the file
    /// does; a stream that stops short is cut at its last complete block.</summary>
    private static void CutShort(SourceBytes source, ZipFound entry, ref long budget,
        CancellationToken cancellation)
    {
        // Inflation stops at the declared end or the source end, whichever comes first. The output
        // limit is the declared size plus one, so an overlong stream is noticed.
        long end = Math.Min(source.Length, entry.DataStart + Math.Max(0, entry.CompressedSize));
        Inflater.Result end2 = Inflater.Run(source, entry.DataStart, end,
            Math.Max(entry.UncompressedSize, 0) + 1, null, 0, cancellation);
        budget -= end2.Output;
        // Only a stream that stops short is cut. One that completes within these bounds is marked
        // damaged.
        if (end2.Ending == Inflater.Ending.Complete)
        {
            Fail(entry, "its data does not match its CRC");
            return;
        }
        Cut(source, entry, end2);
    }

    private static void Cut(SourceBytes source, ZipFound entry, Inflater.Result result)
    {
        // A truncated stream keeps its Last mark, and any other ending keeps BeforeLast.
        Inflater.BlockMark mark = result.Ending == Inflater.Ending.Truncated ? result.Last : result.BeforeLast;
        // A mark with no output or no bit position leaves nothing worth keeping.
        if (mark.Output <= 0 || mark.Bit <= 0)
        {
            Fail(entry, result.Ending == Inflater.Ending.Truncated
                ? "the file ends before its data does"
                : "its data is damaged from the start");
            return;
        }
        entry.State = ZipEntryState.Cut;
        entry.Problem = result.Ending == Inflater.Ending.Truncated
            ? "the file ends inside it"
            : "its data is damaged part-way";
        entry.CutMark = mark;
        entry.CutTail = Inflater.CloseAt(source, entry.DataStart, mark.Bit);
        // The bit position is rounded down to whole bytes. For example, a mark at bit 8195 keeps
        // 1024 bytes.
        entry.CompressedSize = mark.Bit / 8;
        entry.DescriptorLength = 0;
    }

    /// <summary>
    /// Stored data must have equal sizes and a matching CRC. Deflated data is inflated in full and
    /// must yield exactly the declared length and CRC.
    /// </summary>
    private static bool Check(SourceBytes source, ZipFound entry, CancellationToken cancellation)
    {
        if (entry.Method == 0)
        {
            return entry.CompressedSize == entry.UncompressedSize
                && Crc32Of(source, entry.DataStart, entry.CompressedSize, cancellation) == entry.Crc;
        }
        try
        {
            using Stream stream = source.Slice(entry.DataStart, entry.DataStart + entry.CompressedSize);
            using DeflateStream deflate = new(stream, CompressionMode.Decompress);
            byte[] chunk = ArrayPool<byte>.Shared.Rent(256 * 1024);
            try
            {
                long produced = 0;
                uint crc = 0;
                int read;
                // Each read asks for at most one byte more than still expected. For example, with
                // 10 declared and 10 produced the request is 1, and any byte read makes 11, which
                // fails.
                while ((read = deflate.Read(chunk, 0, (int)Math.Min(chunk.Length, entry.UncompressedSize - produced + 1))) > 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    produced += read;
                    if (produced > entry.UncompressedSize)
                        return false;
                    crc = Crc32.Append(crc, chunk.AsSpan(0, read));
                }
                return produced == entry.UncompressedSize && crc == entry.Crc;
            }
            finally { ArrayPool<byte>.Shared.Return(chunk); }
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private static uint Crc32Of(SourceBytes source, long start, long length, CancellationToken cancellation)
    {
        // The rented buffer is clamped to between 1 byte and 1 MiB, so a zero length still rents a
        // valid array.
        byte[] chunk = ArrayPool<byte>.Shared.Rent((int)Math.Clamp(length, 1, 1 << 20));
        try
        {
            uint crc = 0;
            long done = 0;
            while (done < length)
            {
                cancellation.ThrowIfCancellationRequested();
                int read = source.Read(start + done, chunk.AsSpan(0, (int)Math.Min(chunk.Length, length - done)));
                // A short read stops early, and the CRC covers only the bytes read, so a mismatch
                // follows.
                if (read <= 0)
                    break;
                crc = Crc32.Append(crc, chunk.AsSpan(0, read));
                done += read;
            }
            return crc;
        }
        finally { ArrayPool<byte>.Shared.Return(chunk); }
    }

    /// <summary>Length of the data descriptor at the given offset, judged by
    /// its signature or by this entry's CRC and sizes (0 if none).</summary>
    private static int DescriptorAt(SourceBytes source, ZipFound entry, long at)
    {
        // Even the smallest unsigned descriptor needs 12 bytes: CRC and two 32-bit sizes.
        if (at + 12 > source.Length)
            return 0;
        bool signed = source.U32(at) == 0x08074b50;
        long candidate = signed ? at + 4 : at;
        // Without a signature, the bytes count as a descriptor only when the CRC matches.
        if (source.U32(candidate) != entry.Crc && !signed)
            return 0;
        // 32-bit sizes give 16 bytes with a signature or 12 without. The 64-bit form checked next
        // gives 24 or 20.
        if (source.U32(candidate + 4) == (uint)entry.CompressedSize
            && source.U32(candidate + 8) == (uint)entry.UncompressedSize)
            return signed ? 16 : 12;
        if ((long)source.U64(candidate + 4) == entry.CompressedSize
            && (long)source.U64(candidate + 12) == entry.UncompressedSize)
            return signed ? 24 : 20;
        // A signature with sizes that do not match either form still counts as 16 bytes.
        return signed ? 16 : 0;
    }

    /// <summary>
    /// Returns the directory's offset, or -1 when no usable end record or first central record is
    /// found.
    /// </summary>
    private static long ReadDirectory(SourceBytes source, ZipScan scan)
    {
        long size = source.Length;
        // The end record is 22 bytes plus a comment of at most 65535, which bounds how far back it
        // can start.
        long searchStart = Math.Max(0, size - 22 - 65535);
        long eocd = source.FindLast(searchStart, size, EndSig);
        // Matches too close to the end to hold a full 22-byte record are skipped in favour of
        // earlier ones.
        while (eocd >= 0 && eocd + 22 > size)
            eocd = source.FindLast(searchStart, eocd, EndSig);
        if (eocd < 0)
            return -1;

        // The end record holds the total record count at +10, the directory size at +12 and its
        // offset at +16.
        long records = source.U16(eocd + 10);
        long recordSize = source.U32(eocd + 12);
        long offset = source.U32(eocd + 16);
        if (offset == 0xFFFFFFFF || recordSize == 0xFFFFFFFF || records == 0xFFFF)
        {
            // The Zip64 locator sits 20 bytes before the end record. At +8 it holds the Zip64 end
            // record's offset, whose count, size and offset are at +32, +40 and +48.
            long locator = eocd - 20;
            if (locator >= 0 && source.U32(locator) == 0x07064b50)
            {
                long zip64 = (long)source.U64(locator + 8);
                if (zip64 >= 0 && zip64 + 56 <= size && source.U32(zip64) == 0x06064b50)
                {
                    records = (long)source.U64(zip64 + 32);
                    recordSize = (long)source.U64(zip64 + 40);
                    offset = (long)source.U64(zip64 + 48);
                }
            }
        }
        // Rejects values that point outside the source or that are not positive.
        if (offset < 0 || recordSize <= 0 || offset + recordSize > size || records <= 0)
            return -1;
        if (source.U32(offset) != 0x02014b50)
            return -1;

        ReadRecords(source, scan, offset, recordSize, records);
        // An end record whose records were all rejected does not count as a found directory.
        scan.DirectoryFound = scan.Directory.Count > 0;
        return offset;
    }

    /// <summary>Read up to <c>count</c> central directory records from a run
    /// of bytes known to hold them, keeping the first record for each offset.</summary>
    private static void ReadRecords(SourceBytes source, ZipScan scan, long offset, long size, long count)
    {
        long end = Math.Min(source.Length, offset + size);
        // Stops at the count, the end of the run, the source end or MaxEntries, whichever comes
        // first.
        for (long at = offset, item = 0; item < count && at + 46 <= end && scan.Directory.Count < MaxEntries; item++)
        {
            byte[] head = source.ReadArray(at, 46);
            if (head.Length < 46 || BitConverter.ToUInt32(head, 0) != 0x02014b50)
                break;
            ushort madeBy = BitConverter.ToUInt16(head, 4);
            ushort method = BitConverter.ToUInt16(head, 10);
            uint crc = BitConverter.ToUInt32(head, 16);
            long compressed = BitConverter.ToUInt32(head, 20);
            long uncompressed = BitConverter.ToUInt32(head, 24);
            int nameLength = BitConverter.ToUInt16(head, 28);
            int extraLength = BitConverter.ToUInt16(head, 30);
            int commentLength = BitConverter.ToUInt16(head, 32);
            ushort internalAttrs = BitConverter.ToUInt16(head, 36);
            uint externalAttrs = BitConverter.ToUInt32(head, 38);
            // The local header offset sits at +42 of the 46-byte record.
            long offsetAndDisk = BitConverter.ToUInt32(head, 42);
            byte[] nameBytes = source.ReadArray(at + 46, nameLength);
            byte[] extra = source.ReadArray(at + 46 + nameLength, extraLength);
            for (int scanAt = 0; scanAt + 4 <= extra.Length;)
            {
                ushort id = BitConverter.ToUInt16(extra, scanAt);
                int length = BitConverter.ToUInt16(extra, scanAt + 2);
                if (id == 0x0001)
                {
                    int data = scanAt + 4;
                    int end2 = Math.Min(extra.Length, scanAt + 4 + length);
                    // The Zip64 fields come in the order uncompressed, compressed, offset, each
                    // only when its 32-bit field is saturated. end2 keeps reads inside this
                    // block's declared length.
                    if (uncompressed == 0xFFFFFFFF && data + 8 <= end2)
                    {
                        uncompressed = BitConverter.ToInt64(extra, data);
                        data += 8;
                    }
                    if (compressed == 0xFFFFFFFF && data + 8 <= end2)
                    {
                        compressed = BitConverter.ToInt64(extra, data);
                        data += 8;
                    }
                    if (offsetAndDisk != 0xFFFFFFFF || data + 8 > end2)
                        break;
                    offsetAndDisk = BitConverter.ToInt64(extra, data);
                    break;
                }
                scanAt += 4 + length;
            }
            // Values read as negative from 64-bit fields are dropped. TryAdd keeps the first
            // record for each offset.
            if (offsetAndDisk >= 0 && compressed >= 0 && uncompressed >= 0)
                scan.Directory.TryAdd(offsetAndDisk, new ZipCentral(
                    madeBy, internalAttrs, externalAttrs, offsetAndDisk, crc,
                    compressed, uncompressed, method, nameBytes));
            // Advances past the fixed part, name, extra field and comment to the next record.
            at += 46 + nameLength + extraLength + commentLength;
        }
    }

    /// <summary>
    /// Bit 11 (0x0800) marks a UTF-8 name. Without it, the name is decoded as Latin-1.
    /// </summary>
    public static string Decode(byte[] name, ushort flags) =>
        (flags & 0x0800) != 0 ? Encoding.UTF8.GetString(name) : Encoding.Latin1.GetString(name);
}
