using System.Text;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>One run of an NTFS run list: <c>Length</c> clusters starting at <c>Lcn</c>.
/// An <c>Lcn</c> of <see cref="Sparse"/> is a hole that occupies logical space but no
/// disk space, and must read back as zeros.</summary>
internal readonly record struct NtfsRun(long Lcn, long Length)
{
    public const long Sparse = long.MinValue;
    public bool IsSparse => Lcn == Sparse;
}

internal sealed class NtfsAttribute
{
    public required NtfsAttributeType Type { get; init; }
    public string Name { get; init; } = "";
    public required bool IsResident { get; init; }
    public ushort Flags { get; init; }

    /// <summary>Resident data, copied out of the record buffer. Empty when non-resident.</summary>
    public byte[] Value { get; init; } = [];

    /// <summary>The real length in bytes. For resident attributes this is <see cref="Value"/>'s
    /// length by construction and may legitimately be 0.</summary>
    public long RealSize { get; init; }

    public long AllocatedSize { get; init; }
    public long InitializedSize { get; init; }
    public long StartingVcn { get; init; }
    public long LastVcn { get; init; }

    /// <summary>Log2 of the clusters per compression unit (4 → 16 clusters, 64 KiB for 4 KiB
    /// clusters). Zero for anything that is not compressed.</summary>
    public int CompressionUnitShift { get; init; }

    public IReadOnlyList<NtfsRun> Runs { get; init; } = [];

    /// <summary>
    /// Bit 0x0001 marks compression, 0x4000 encryption and 0x8000 sparse, all in the attribute
    /// header flags.
    /// </summary>
    public bool IsCompressed => (Flags & 0x0001) != 0;
    public bool IsEncrypted => (Flags & 0x4000) != 0;
    public bool IsSparse => (Flags & 0x8000) != 0;
}

internal sealed class NtfsFileRecord
{
    public required uint RecordNumber { get; init; }
    public required ushort SequenceNumber { get; init; }

    /// <summary>Flag bit 0x0001 of the record; clear for a deleted record.</summary>
    public required bool InUse { get; init; }

    public required bool IsDirectory { get; init; }

    /// <summary>0 for base records. Attribute lists reference their extension records through
    /// a full reference, so the sequence half must be masked off before comparing.</summary>
    public required uint BaseRecordNumber { get; init; }

    public required IReadOnlyList<NtfsAttribute> Attributes { get; init; }

    /// <summary>Sectors of this record that did not complete their write before the fault. The
    /// attributes in the intact sectors are kept; the ones that lie in a torn sector are what is
    /// reported in <see cref="LostAttributes"/>.</summary>
    public int TornSectors { get; init; }

    /// <summary>An attribute header or run that fell in a torn sector was discarded, so this record
    /// may have been missing part of what it describes.</summary>
    public bool LostAttributes { get; init; }

    /// <summary>Bytes of the record counted in use; the rest is allocated but unused.</summary>
    public int UsedSize { get; init; }

    public NtfsAttribute? Find(NtfsAttributeType type, string name = "") =>
        Attributes.FirstOrDefault(a => a.Type == type && a.Name == name);

    public IEnumerable<NtfsAttribute> FindAll(NtfsAttributeType type, string name = "") =>
        Attributes.Where(a => a.Type == type && a.Name == name);
}

/// <summary>One $FILE_NAME attribute. A record may carry several (DOS 8.3, Win32, POSIX, and
/// hard links), so we keep all of them and choose later.</summary>
internal sealed record NtfsFileName(
    string Name, NtfsNamespace Namespace, uint ParentRecord, ushort ParentSequence,
    long RealSize, DateTime? Modified, uint Flags = 0, DateTime? Created = null)
{
    /// <summary>
    /// Bit 0x10000000 in the $FILE_NAME flags marks a directory.
    /// </summary>
    public bool IsDirectory => (Flags & 0x1000_0000) != 0;

    /// <summary>How good a name this is to show: Win32 names rank above POSIX ones, and
    /// DOS-only names come last.</summary>
    public int Rank => Namespace switch
    {
        NtfsNamespace.Win32AndDos => 3,
        NtfsNamespace.Win32 => 2,
        NtfsNamespace.Posix => 1,
        _ => 0,
    };
}

/// <summary>Decoding of the on-disk structures, kept free of I/O so it is testable on
/// synthetic buffers.</summary>
internal static class NtfsRecord
{
    public const uint MagicFile = 0x454C_4946; // 'FILE'
    /// <summary>
    /// Parse and the attribute walk never consult this value.
    /// </summary>
    public const uint FirstUserRecord = 16;     // Everything below 16 is metadata.
    public const uint RootDirectoryRecord = 5;
    public const uint BitmapRecord = 6;
    public static bool ApplyFixups(byte[] buffer, int usaOffset, int usaCount, int sectorSize)
    {
        // Succeeds only when decoding worked and no sector was flagged torn, because torn stays
        // null until a sector is flagged.
        bool[] torn;
        return RepairFixups(buffer, usaOffset, usaCount, sectorSize, out torn) && torn is null;
    }

    /// <summary>Undo the update-sequence array, and say so where a sector was half-written.
    /// <see cref="ApplyFixups"/> only reports that the record decoded, so a torn record was
    /// indistinguishable from an intact one; a caller that needs to know which it has calls
    /// this instead.</summary>
    public static bool RepairFixups(byte[] buffer, int usaOffset, int usaCount, int sectorSize,
        out bool[] torn)
    {
        torn = null;
        if (usaCount < 1 || usaOffset < 0 || sectorSize < 2) return false;
        if (usaOffset + usaCount * 2L > buffer.Length) return false;

        var signature = BitConverter.ToUInt16(buffer, usaOffset);
        // The first array entry is the signature itself, so a count of 3 covers 2 sectors.
        var sectors = usaCount - 1;
        // All sectors named by the array must lie inside the buffer, or the loop below would index
        // past it.
        if ((long)sectors * sectorSize > buffer.Length) return false;

        for (var i = 0; i < sectors; i++)
        {
            // The check word is the last two bytes of each sector. With 512-byte sectors, sector 0
            // ends at 510 and sector 1 at 1022.
            var sectorEnd = (i + 1) * sectorSize - 2;
            if (BitConverter.ToUInt16(buffer, sectorEnd) != signature)
            {
                // A write faulted in the middle of a record. Say so and keep reading, so the
                // attributes in the sectors that did finish are still here.
                (torn ??= new bool[sectors])[i] = true;
            }
            // Each sector's last two bytes are restored from the array entry after the signature,
            // so entry i sits at usaOffset + 2 + 2i. This runs even for a torn sector, which
            // leaves its bytes repaired in place but still flagged.
            var replacement = BitConverter.ToUInt16(buffer, usaOffset + 2 + i * 2);
            buffer[sectorEnd] = (byte)(replacement & 0xFF);
            buffer[sectorEnd + 1] = (byte)(replacement >> 8);
        }
        return true;
    }

    /// <summary>Whether a region runs through a sector that was torn. Its bytes may belong to the
    /// record or to what the sector held before, and keeping only the good half would decode to a
    /// plausible lie.</summary>
    internal static bool TouchesTorn(bool[] torn, int sectorSize, long from, long to)
    {
        if (torn is null || to <= from || sectorSize <= 0) return false;
        // The region is half-open, [from, to). With 512-byte sectors, from 500 and to 524 checks
        // sectors 0 and 1.
        var first = Math.Max(0, from / sectorSize);
        // Sectors past the end of the torn array were never covered by the update sequence, so
        // they are not reported.
        for (var last = (to - 1) / sectorSize; first <= last && first < torn.Length; first++)
            if (torn[first]) return true;
        return false;
    }

    /// <summary>Parse one MFT slot. Returns null for a blank slot.</summary>
    public static NtfsFileRecord? Parse(byte[] buffer, uint recordNumber, int sectorSize)
    {
        if (buffer.Length < 48) return null;
        if (BitConverter.ToUInt32(buffer, 0) != MagicFile) return null;

        var usaOffset = BitConverter.ToUInt16(buffer, 4);
        var usaCount = BitConverter.ToUInt16(buffer, 6);
        if (!RepairFixups(buffer, usaOffset, usaCount, sectorSize, out var torn))
        {
            AuditLog.Debug("scan", $"MFT record {recordNumber} has an unusable update sequence array; skipped.");
            return null;
        }

        var sequence = BitConverter.ToUInt16(buffer, 0x10);
        var firstAttribute = BitConverter.ToUInt16(buffer, 0x14);
        var flags = BitConverter.ToUInt16(buffer, 0x16);
        var usedSize = BitConverter.ToUInt32(buffer, 0x18);
        var baseReference = BitConverter.ToUInt64(buffer, 0x20);

        // The attribute walk must start past the fixed record header and inside the buffer.
        if (firstAttribute < 0x2A || firstAttribute >= buffer.Length) return null;
        // Clamping keeps the attribute walk inside the buffer when the stored size is larger than
        // the slot.
        if (usedSize > buffer.Length) usedSize = (uint)buffer.Length;

        // Zero when the array was never allocated, which means no sector was flagged.
        var tornSectors = torn?.Count(t => t) ?? 0;
        if (tornSectors > 0)
            AuditLog.Debug("scan", $"MFT record {recordNumber} has {tornSectors} torn " +
                $"{(tornSectors == 1 ? "sector" : "sectors")}; the attributes in the intact ones are kept.");
        var attributes = ParseAttributes(buffer, firstAttribute, (int)usedSize, torn, sectorSize, out var lost);
        return new NtfsFileRecord
        {
            RecordNumber = recordNumber,
            SequenceNumber = sequence,
            InUse = (flags & 0x0001) != 0,
            IsDirectory = (flags & 0x0002) != 0,
            BaseRecordNumber = RecordNumberOf(baseReference),
            Attributes = attributes,
            TornSectors = tornSectors,
            LostAttributes = lost,
            UsedSize = (int)usedSize,
        };
    }

    /// <summary>A file reference is 48 bits of record number over 16 bits of sequence.</summary>
    public static uint RecordNumberOf(ulong reference) => (uint)(reference & 0x0000_FFFF_FFFF_FFFFUL);
    public static ushort SequenceOf(ulong reference) => (ushort)(reference >> 48);

    static List<NtfsAttribute> ParseAttributes(byte[] buffer, int offset, int limit, bool[] torn, int sectorSize,
        out bool lost)
    {
        var list = new List<NtfsAttribute>(6);
        lost = false;
        while (offset + 8 <= limit)
        {
            // A header in a sector that was only part written would decode to a length and a type
            // that mean nothing. Stop, because the walk cannot find the next header it did not first
            // safely read; what was read before is kept and the record is marked as having lost
            // attributes.
            if (TouchesTorn(torn, sectorSize, offset, offset + 24))
            {
                lost = true;
                break;
            }
            var type = BitConverter.ToUInt32(buffer, offset);
            // A type of 0xFFFFFFFF is the end-of-attributes marker.
            if (type == uint.MaxValue) break;

            var length = (int)BitConverter.ToUInt32(buffer, offset + 4);
            // Any length of at least 24 makes the walk advance, so a corrupt length can never
            // cause an endless loop.
            if (length < 24 || length > limit - offset) break; // Corrupt; stop rather than loop.

            // The whole attribute body is checked now that its length is known, not just its
            // header.
            if (TouchesTorn(torn, sectorSize, offset, (long)offset + length))
            {
                // Skip it, but count it: an attribute in a torn sector may be the one that says
                // what the file is.
                lost = true;
                offset += length;
                continue;
            }

            var attribute = ParseAttribute(buffer, offset, length);
            if (attribute is not null) list.Add(attribute);
            offset += length;
        }
        return list;
    }

    static NtfsAttribute? ParseAttribute(byte[] b, int at, int length)
    {
        var type = BitConverter.ToUInt32(b, at);
        var nonResident = b[at + 8] != 0;
        var nameLength = b[at + 9];
        var nameOffset = BitConverter.ToUInt16(b, at + 10);
        var flags = BitConverter.ToUInt16(b, at + 12);

        string name = "";
        if (nameLength > 0)
        {
            // Name offsets are relative to the attribute's start. The name holds nameLength UTF-16
            // characters, which is twice as many bytes.
            if (nameOffset + nameLength * 2 > length) return null;
            name = Encoding.Unicode.GetString(b, at + nameOffset, nameLength * 2);
        }

        if (!nonResident)
        {
            var valueLength = (int)BitConverter.ToUInt32(b, at + 16);
            var valueOffset = BitConverter.ToUInt16(b, at + 20);
            // A value length of 2 GiB or more becomes negative after the cast and is rejected
            // here. The value must also start after the 24-byte resident header and end inside the
            // attribute.
            if (valueLength < 0 || valueOffset < 0x18 || valueOffset + (long)valueLength > length) return null;

            return new NtfsAttribute
            {
                Type = (NtfsAttributeType)type,
                Name = name,
                IsResident = true,
                Flags = flags,
                Value = b[(at + valueOffset)..(at + valueOffset + valueLength)],
                RealSize = valueLength,
            };
        }

        // Non-resident header; one too short to hold its sizes is corrupt.
        if (length < 64) return null;

        var startingVcn = (long)BitConverter.ToUInt64(b, at + 16);
        var lastVcn = (long)BitConverter.ToUInt64(b, at + 24);
        var runOffset = BitConverter.ToUInt16(b, at + 32);
        var compressionUnit = b[at + 34];
        var allocated = (long)BitConverter.ToUInt64(b, at + 40);
        var real = (long)BitConverter.ToUInt64(b, at + 48);
        var initialized = (long)BitConverter.ToUInt64(b, at + 56);

        // Run lists start after the 64-byte non-resident header. DecodeRunList is bounded by the
        // attribute's end, not by the record's.
        if (runOffset < 64 || runOffset >= length) return null;

        return new NtfsAttribute
        {
            Type = (NtfsAttributeType)type,
            Name = name,
            IsResident = false,
            Flags = flags,
            StartingVcn = startingVcn,
            LastVcn = lastVcn,
            AllocatedSize = allocated,
            RealSize = real,
            InitializedSize = initialized,
            CompressionUnitShift = compressionUnit,
            Runs = DecodeRunList(b, at + runOffset, at + length),
        };
    }

    /// <summary>Decode an NTFS run list. Each run is a one-byte header splitting the byte
    /// count of the length field from that of the offset field, then that many little-endian
    /// bytes of each. Offsets are signed and relative to the previous run, and a zero offset
    /// count is a sparse hole.</summary>
    public static List<NtfsRun> DecodeRunList(byte[] b, int at, int end)
    {
        var runs = new List<NtfsRun>(4);
        long lcn = 0;

        while (at < end)
        {
            // A zero header byte ends the list.
            var header = b[at++];
            if (header == 0) break;

            // Low nibble: length byte count. High nibble: offset byte count. For example, 0x21
            // means 1 length byte followed by 2 offset bytes.
            var lengthBytes = header & 0x0F;
            var lazyOffsetBytes = (header >> 4) & 0x0F;

            // A length of zero bytes or any field wider than 8 bytes cannot fit a long. The fields
            // must also end by the end position.
            if (lengthBytes is 0 or > 8 || lazyOffsetBytes > 8 ||
                at + lengthBytes + lazyOffsetBytes > end)
                break; // Malformed; keep what we have and stop.

            var length = ReadUnsigned(b, at, lengthBytes);
            at += lengthBytes;

            // A length wider than 7 bytes can come out negative here, and this check stops on it
            // as well.
            if (length <= 0) break;

            if (lazyOffsetBytes == 0)
            {
                // Holes do not move the running LCN, so the next real run's offset is still
                // relative to the last real run.
                runs.Add(new NtfsRun(NtfsRun.Sparse, length));
            }
            else
            {
                // Offsets are deltas. With runs at +100 and then -30, the second run starts at LCN
                // 70.
                lcn += ReadSigned(b, at, lazyOffsetBytes);
                at += lazyOffsetBytes;
                if (lcn < 0) break; // A negative LCN is corruption, not data.
                runs.Add(new NtfsRun(lcn, length));
            }
        }
        return runs;
    }

    static long ReadUnsigned(byte[] b, int at, int count)
    {
        long value = 0;
        // Little-endian: the bytes 0x34 0x12 give 0x1234.
        for (var i = count - 1; i >= 0; i--) value = (value << 8) | b[at + i];
        return value;
    }

    static long ReadSigned(byte[] b, int at, int count)
    {
        long value = 0;
        for (var i = count - 1; i >= 0; i--) value = (value << 8) | b[at + i];
        // Sign-extends from the top bit of the field. The single byte 0xFF reads as 255, then 256
        // is subtracted to give -1.
        var sign = 1L << (count * 8 - 1);
        if ((value & sign) != 0) value -= sign << 1;
        return value;
    }

    /// <summary>Decode the body of a $FILE_NAME attribute.</summary>
    public static NtfsFileName? ParseFileName(byte[] v) => ParseFileName(v, 0, v.Length);

    /// <summary>Decode a $FILE_NAME attribute body held at <paramref name="at"/> within
    /// <paramref name="v"/>.</summary>
    public static NtfsFileName? ParseFileName(byte[] v, int at, int length)
    {
        // The fixed part of the body is 0x42 (66) bytes, and the name follows it.
        if (at < 0 || length < 66 || at + (long)length > v.Length) return null;

        var parent = BitConverter.ToUInt64(v, at + 0x00);
        var real = (long)BitConverter.ToUInt64(v, at + 0x30);
        var flags = BitConverter.ToUInt32(v, at + 0x38);

        var nameLength = v[at + 0x40];
        var nameSpace = v[at + 0x41];
        // A nameless entry is treated as unusable.
        if (nameLength == 0 || 0x42 + nameLength * 2 > length) return null;

        var name = Encoding.Unicode.GetString(v, at + 0x42, nameLength * 2);
        // Byte 0x08 holds the creation time and 0x10 the modification time.
        var created = ToDateTime(BitConverter.ToInt64(v, at + 0x08));
        var modified = ToDateTime(BitConverter.ToInt64(v, at + 0x10));

        // Namespace values above 3 are clamped, so Rank always sees a defined value.
        return new NtfsFileName(name, (NtfsNamespace)Math.Min(nameSpace, (byte)3),
            RecordNumberOf(parent), SequenceOf(parent), real, modified, flags, created);
    }

    /// <summary>The modification time held in a $STANDARD_INFORMATION body.</summary>
    public static DateTime? ModifiedFromStandardInformation(byte[] v) =>
        v.Length < 32 ? null : ToDateTime(BitConverter.ToInt64(v, 0x08));

    /// <summary>Decode an $ATTRIBUTE_LIST, which is how large or heavily fragmented files point
    /// at their own extension records.</summary>
    public static IEnumerable<(NtfsAttributeType Type, string Name, long StartingVcn, uint Record)> ParseAttributeList(byte[] v)
    {
        var at = 0;
        // 26 bytes is the smallest entry that holds the fields read below.
        while (at + 26 <= v.Length)
        {
            var type = BitConverter.ToUInt32(v, at + 0x00);
            var length = BitConverter.ToUInt16(v, at + 0x04);
            var nameLength = v[at + 0x06];
            var nameOffset = v[at + 0x07];
            // The minimum of 26 also guarantees that the walk advances on every pass.
            if (length < 26 || at + length > v.Length) yield break;

            var startingVcn = (long)BitConverter.ToUInt64(v, at + 0x08);
            var reference = BitConverter.ToUInt64(v, at + 0x10);

            // A name that would overrun the entry is dropped rather than failing the whole list.
            var entryName = nameLength > 0 && nameOffset + nameLength * 2 <= length
                ? Encoding.Unicode.GetString(v, at + nameOffset, nameLength * 2)
                : "";

            // Only the record-number half of the reference is returned. The sequence half is
            // discarded.
            yield return ((NtfsAttributeType)type, entryName, startingVcn, RecordNumberOf(reference));
            at += length;
        }
    }

    /// <summary>Convert an NTFS timestamp to local time, rejecting obviously corrupt values
    /// rather than showing 1601 or year-9999 dates.</summary>
    public static DateTime? ToDateTime(long fileTime)
    {
        // Zero and negative values cannot be valid FILETIMEs, which count 100-ns ticks since 1601
        // UTC.
        if (fileTime <= 0) return null;
        try
        {
            var time = DateTime.FromFileTimeUtc(fileTime);
            // Dates outside the years 1980 to 2200 are treated as corruption. The year is tested
            // on the UTC value, before conversion to local time.
            return time.Year is < 1980 or > 2200 ? null : time.ToLocalTime();
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
