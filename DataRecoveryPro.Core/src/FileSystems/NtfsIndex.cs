namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// NTFS INDEX_ROOT / INDEX_ALLOCATION producers — the parent-side
/// census.
/// </summary>
/// <remarks>
/// <para>
/// Record parsers (<see cref="NtfsRecord"/>) ask "who claims me?"
/// (child → parent). A folder whose entries were lost asks the
/// converse: "who do you claim?" (parent → child). This file answers
/// that from the directory's own index.
/// </para>
/// <para>
/// The producers never follow the index's own tree shape. They
/// linear-scan entry space and use two filters to separate garbage
/// from entries. The first is fixup locations plus a per-buffer
/// liveness bound on the walk, so torn sectors are inert. The second
/// is <see cref="NtfsRecord.ParseFileName"/>'s name and time gates on
/// every $FILE_NAME found.
/// </para>
/// </remarks>
internal static class NtfsIndex
{
    public const uint MagicIndx = 0x58444E49; // "INDX", little-endian

    /// <summary>
    /// Smallest possible index entry: 16-byte header plus the fixed
    /// 66-byte $FILE_NAME value and a one-character name.
    /// </summary>
    private const int MinEntryLength = 0x10 + 0x44;
    /// <summary>
    /// Cap on one entry's length; a length field above it is treated as garbage rather than trusted
    /// to skip bytes.
    /// </summary>
    private const int MaxEntryLength = 608;
    /// <summary>
    /// Bounds the entries taken from one buffer, so a scan over repetitive slack cannot grow the
    /// result without limit.
    /// </summary>
    private const int MaxEntriesPerBuffer = 4096;

    /// <summary>
    /// Parses one $INDX buffer. Returns nothing unless the buffer
    /// passes fixup integrity — a record whose sectors don't match was
    /// overwritten, and its header and entries are noise.
    /// </summary>
    /// <param name="raw">The buffer's bytes, read from disk by the
    /// caller. Mutated during the call (fixups are repaired in place);
    /// the caller owns and discards it.</param>
    /// <param name="expectedVcn">
    /// For INDEX_ALLOCATION buffers: the VCNs the runlist says this
    /// buffer may occupy. A buffer whose in-record VCN matches neither
    /// is rejected.
    /// </param>
    /// <param name="allStale">
    /// True when the caller has already established that the record
    /// carrying this buffer is deleted: every entry is reported
    /// stale.
    /// </param>
    public static List<NtfsIndexEntry> ParseBuffer(byte[] raw, int sectorSize, uint directory, uint recordLimit, (long Small, long Large)? expectedVcn = null, bool allStale = false)
    {
        List<NtfsIndexEntry> found = new();
        // Anything shorter than 0x40 bytes cannot hold the header fields read below, so it is
        // rejected before any offset is used.
        if (raw.Length < 0x40 || BitConverter.ToUInt32(raw, 0) != MagicIndx)
        {
            return found;
        }

        int fixupOffset = BitConverter.ToUInt16(raw, 4);
        int fixupCount = BitConverter.ToUInt16(raw, 6);
        // The update sequence array must sit past the 0x28-byte fixed header; an offset inside it
        // would overlap fields this method reads.
        if (fixupOffset < 0x28
            || !NtfsRecord.RepairFixups(raw, fixupOffset, fixupCount, sectorSize, out bool[]? torn))
        {
            return found;
        }

        // When no VCN frames are supplied, as for a buffer read outside a runlist, the VCN check
        // is skipped entirely.
        if (expectedVcn is (long small, long large))
        {
            // The buffer's own 64-bit VCN at 0x10 must match one of
            // the frames the caller offers.
            long vcn = BitConverter.ToInt64(raw, 0x10);
            if (vcn != small && vcn != large)
            {
                return found;
            }
        }

        // INDEX_HEADER at 0x18: the entry array starts EntriesOffset
        // bytes from the header's start; the used size bounds the
        // live entries and the allocated size the buffer's capacity.
        // The slack between them is where deleted entries linger.
        long entriesStart = 0x18L + BitConverter.ToUInt32(raw, 0x18);
        long live = 0x18L + BitConverter.ToUInt32(raw, 0x1C);
        long capacity = 0x18L + BitConverter.ToUInt32(raw, 0x20);
        // An entry array that starts inside the header or past the buffer's end marks the header
        // itself as corrupt.
        if (entriesStart < 0x28 || entriesStart >= raw.Length)
        {
            return found;
        }

        // The scan runs to whichever of capacity and used size is larger, so slack past the used
        // size is searched too. For example, with used 0x400 and allocated 0xFE8 in a 4096-byte
        // buffer, the scan ends at 0x18 + 0xFE8 = 0x1000.
        long scanEnd = Math.Min(raw.Length, Math.Max(capacity, live));
        // When both sizes are damaged and end at or before the entry array, the whole buffer is
        // scanned instead of nothing.
        if (scanEnd > raw.Length || scanEnd <= entriesStart)
        {
            scanEnd = raw.Length;
        }

        // Setting liveEnd to the entry start makes every entry stale; otherwise only entries
        // before the used size are treated as live.
        ScanEntries(raw, (int)entriesStart, (int)scanEnd,
            allStale ? (int)entriesStart : (int)Math.Min(live, scanEnd),
            directory, recordLimit, torn, sectorSize, found);

        return found;
    }

    /// <summary>
    /// Parses a directory's INDEX_ROOT value: a 16-byte INDEX_ROOT
    /// header at offset 0, then the same INDEX_HEADER layout as a
    /// buffer (entries relative to 0x10). No fixups — the record's own
    /// fixup covered the whole record.
    /// </summary>
    /// <param name="allStale">
    /// Same caller-known-deleted guard as
    /// <see cref="ParseBuffer"/>.
    /// </param>
    public static List<NtfsIndexEntry> ParseRoot(byte[] value, uint directory, uint recordLimit, bool allStale = false)
    {
        List<NtfsIndexEntry> found = new();
        if (value.Length < 0x20)
        {
            return found;
        }

        long entriesStart = 0x10L + BitConverter.ToUInt32(value, 0x10);
        long live = 0x10L + BitConverter.ToUInt32(value, 0x14);
        if (entriesStart < 0x20 || entriesStart >= value.Length)
        {
            return found;
        }

        // With no fixup array, no sector counts as torn. The 512 sector size is then only a
        // placeholder that the torn check never relies on.
        ScanEntries(value, (int)entriesStart, value.Length, allStale ? (int)entriesStart : (int)Math.Min(live, value.Length),
            directory, recordLimit, null, 512, found);
        return found;
    }

    /// <summary>
    /// Parses the index entries stored in a record's slack — bytes
    /// past the live attributes. No fixups to repair: slack garbage is
    /// rejected by the same entry checks the other entry producers
    /// use, and every entry found is stale.
    /// </summary>
    public static List<NtfsIndexEntry> ParseRecordSlack(byte[] record, int usedSize, uint directory, uint recordLimit)
    {
        List<NtfsIndexEntry> found = new();
        // Slack starts at the used size rounded up to the 8-byte entry alignment, for example
        // 0x1A3 becomes 0x1A8. A zero or negative used size leaves nothing to scan.
        int from = (Math.Max(usedSize, 0) + 7) & ~7;
        if (from <= 0 || from >= record.Length)
        {
            return found;
        }

        // Setting liveEnd equal to from marks every entry in slack as stale.
        ScanEntries(record, from, record.Length, from, directory, recordLimit, null, 512, found);
        return found;
    }

    /// <summary>
    /// The index allocation buffer size recorded in an
    /// INDEX_ROOT value (0x08): a power of two in [512, 64 KiB].
    /// </summary>
    public static int? BufferSizeOf(byte[] rootValue)
    {
        if (rootValue.Length < 0x10)
        {
            return null;
        }

        uint size = BitConverter.ToUInt32(rootValue, 0x08);
        // The expression (size & (size - 1)) == 0 holds only for powers of two, so 4096 passes and
        // 4097 is rejected.
        return size >= 512 && size <= 65536 && (size & (size - 1)) == 0 ? (int)size : null;
    }

    /// <summary>
    /// Linear entry scan shared by all producers. Entries are
    /// 8-byte-aligned; a candidate that fails any check advances 8
    /// bytes, which is what lets the scan cross slack and resume at
    /// real entries.
    /// </summary>
    private static void ScanEntries(byte[] b, int from, int to, int liveEnd, uint directory, uint recordLimit, bool[]? torn, int sectorSize, List<NtfsIndexEntry> into)
    {
        to = Math.Min(to, b.Length);
        int offset = from;
        int found = 0;
        while (offset + MinEntryLength <= to && found < MaxEntriesPerBuffer)
        {
            // Only entries inside the Used region carry a liveness
            // verdict; everything past it is slack, where shifted
            // deletions and old names linger.
            bool stale = offset >= liveEnd;
            // TryParseEntry returns the entry's length even for a valid entry that names another
            // parent, so the scan steps over it in one move.
            int length = TryParseEntry(b, offset, to, directory, recordLimit, torn, sectorSize, stale, out NtfsIndexEntry? entry);
            if (entry is not null)
            {
                into.Add(entry);
                found++;
            }

            // A rejected candidate must still advance: its length
            // field cannot be trusted to step over garbage.
            offset += length > 0 ? length : 8;
        }
    }

    /// <summary>
    /// Validates one candidate entry; returns its length in bytes (0
    /// on any rejection). Entry layout:
    /// <c>+0</c> file reference, <c>+8</c> entry length, <c>+10</c>
    /// key length, <c>+12</c> flags — bit 1 marks the last entry (a
    /// sentinel carrying no key), bit 0 a child-node subtree.
    /// </summary>
    private static int TryParseEntry(byte[] b, int at, int end, uint directory, uint recordLimit, bool[]? torn, int sectorSize, bool stale, out NtfsIndexEntry? entry)
    {
        entry = null;
        if (at < 0 || at + 0x10 > end)
        {
            return 0;
        }

        ulong reference = BitConverter.ToUInt64(b, at);
        int length = BitConverter.ToUInt16(b, at + 8);
        int keyLength = BitConverter.ToUInt16(b, at + 10);
        int flags = BitConverter.ToUInt16(b, at + 12);
        // Only the last-entry and subtree bits are defined here; any other bit set marks the bytes
        // as not an entry.
        if ((flags & ~0x3) != 0)
        {
            return 0;
        }

        // Entry lengths must be multiples of 8 and must lie fully inside the scan window.
        if (length < 0x10 || (length & 7) != 0 || length > MaxEntryLength || length > end - at)
        {
            return 0;
        }

        if ((flags & 0x2) != 0)
        {
            // Final entry: no key. A sentinel with a stray key length
            // is slack dressed as an entry.
            return keyLength == 0 ? length : 0;
        }

        // 0x44 is the fixed $FILE_NAME size of 0x42 plus one UTF-16 character; a shorter key
        // cannot hold a name.
        if (keyLength < 0x44 || 0x10 + keyLength > length)
        {
            return 0;
        }

        // A key in a sector the fixup repair rewrote is garbage by
        // construction; its own header bytes cannot be trusted.
        if (NtfsRecord.TouchesTorn(torn, sectorSize, at, (long)at + length))
        {
            return 0;
        }

        int nameChars = b[at + 0x10 + 0x40];
        // The key must hold the whole name, with up to 7 bytes of padding. For a 5-character name,
        // 0x42 + 10 = 0x4C, so key lengths from 0x4C to 0x53 pass.
        if (nameChars == 0 || 0x42 + nameChars * 2 > keyLength || keyLength > 0x42 + nameChars * 2 + 7)
        {
            return 0; // key used more than 7 bytes past the name
        }

        if (b[at + 0x10 + 0x41] > 3)
        {
            // Namespace byte outside the four NTFS namespaces.
            return 0;
        }

        if (NtfsRecord.ParseFileName(b, at + 0x10, keyLength) is not { } fileName
            || !IsPlausibleName(fileName.Name))
        {
            return 0;
        }

        uint child = NtfsRecord.RecordNumberOf(reference);
        // A reference past the record count, or pointing back at the directory itself, cannot be
        // one of its children.
        if (child >= recordLimit || child == directory)
        {
            return 0;
        }

        if (fileName.ParentRecord != directory)
        {
            // A valid entry naming another parent: step over it, but
            // it is not a child of this directory.
            return length;
        }

        if (!fileName.Modified.HasValue && !fileName.Created.HasValue)
        {
            // Timeless: an entry with neither timestamp is refused.
            return 0;
        }

        // Negative or implausibly large sizes (above 2^50 bytes) point to a corrupted key.
        if (fileName.RealSize < 0 || fileName.RealSize > (1L << 50))
        {
            return 0;
        }

        entry = new NtfsIndexEntry(child, NtfsRecord.SequenceOf(reference), fileName, stale);
        return length;
    }

    /// <summary>
    /// Name gate for index entries: rejects empty, overlong and dot
    /// names, control and reserved characters, and unpaired
    /// surrogates.
    /// </summary>
    internal static bool IsPlausibleName(string name)
    {
        if (name.Length == 0 || name.Length > 255
            || name == "." || name == "..")
        {
            return false;
        }

        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // Rejects control characters, the characters Windows reserves in names, and the
            // noncharacters U+FFFE and U+FFFF.
            if (c < 0x20 || c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|' or '\uFFFE' or '\uFFFF')
            {
                return false;
            }

            // Surrogates must come in well-formed pairs.
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 >= name.Length || !char.IsLowSurrogate(name[i + 1]))
                {
                    return false;
                }

                // Skips the low half of the pair that was just validated.
                i++;
                continue;
            }

            if (char.IsLowSurrogate(c))
            {
                return false;
            }
        }

        return true;
    }
}
