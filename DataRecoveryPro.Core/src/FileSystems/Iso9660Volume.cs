using System.Text;

using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// ISO 9660 — and Joliet and Rock Ridge — read from the directory records rather than found by signature,
/// because a file on a disc image carries its name, its length and where it starts, and signatures carry none of
/// those. Checked against the claimed length before anything is offered, so a record made up from bytes that merely
/// look like one is never listed.
/// </summary>
public sealed class Iso9660Volume
{
    /// <summary>
    /// The volume descriptors begin 16 blocks of 2048 bytes into the image, whatever the volume's
    /// own block size turns out to be.
    /// </summary>
    private const long DescriptorStart = 32768;
    private const int MaxDepth = 64;
    /// <summary>
    /// Caps how much of one directory is read at once, so a corrupt length field cannot ask the
    /// reader for gigabytes.
    /// </summary>
    private const long MaxDirectoryBytes = 16 * 1024 * 1024;
    private const int MaxRecords = 2_000_000;
    /// <summary>
    /// Caps the runs built for one interleaved file, since a unit size of 1 with a huge length
    /// would otherwise produce millions of extents.
    /// </summary>
    private const int MaxRuns = 65_536;

    private readonly ISectorReader _reader;
    private Names _names = Names.Plain;
    private byte[] _root = Array.Empty<byte>();

    private Iso9660Volume(ISectorReader reader) => _reader = reader;

    public int BlockSize { get; private init; }
    public long BlockCount { get; private init; }
    public string? Label { get; private init; }

    /// <summary>Which kind of volume this is, for the scan report.</summary>
    public string Kind => _names switch
    {
        Names.Joliet => "ISO 9660 (Joliet)",
        Names.RockRidge => "ISO 9660 (Rock Ridge)",
        _ => "ISO 9660",
    };

    public long DeclaredLength => BlockCount * BlockSize;

    /// <summary>
    /// Reads the descriptors and returns the volume, or <see langword="null"/> when the image has none — the common
    /// case, since most of what the carver handles is not a disc image at all.
    /// </summary>
    public static Iso9660Volume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        byte[]? primary = null, joliet = null;
        string? jolietLabel = null;

        // Descriptors sit one per 2048-byte block. The scan stops at the terminator (type 255), at
        // the first block without the standard identifier, or after 32 blocks.
        for (var i = 0; i < 32; i++)
        {
            var block = reader.Read(DescriptorStart + i * 2048L, 2048);
            if (block.Length < 2048 || Encoding.ASCII.GetString(block, 1, 5) != "CD001")
            {
                break;
            }

            var type = block[0];
            if (type == 255)
            {
                break;
            }

            // Only the first primary and the first Joliet supplementary descriptor are kept. Later
            // duplicates are ignored.
            if (type == 1 && primary is null)
            {
                primary = block;
            }
            else if (type == 2 && joliet is null && IsJoliet(block))
            {
                joliet = block;
                jolietLabel = Ucs2(block, 40, 32);
            }
        }

        if (primary is null)
        {
            return null;
        }

        // A bogus block size would make every byte offset after it wrong, so it cannot be trusted.
        var blockSize = U16(primary, 128);
        if (blockSize is not (512 or 1024 or 2048 or 4096))
        {
            return null;
        }

        // The little-endian half of the both-endian field is used. A count of zero leaves nothing
        // to check extents against, so the image is refused.
        var blockCount = (long)U32(primary, 80);
        if (blockCount == 0)
        {
            return null;
        }

        // The root directory record is always 34 bytes, with a one-byte name. A shorter length
        // byte means this is not a usable descriptor.
        var rootRecord = primary[156] >= 34 ? primary.AsSpan(156, 34).ToArray() : null;
        if (rootRecord is null)
        {
            return null;
        }

        var volume = new Iso9660Volume(reader)
        {
            BlockSize = blockSize,
            BlockCount = blockCount,
            Label = Clean(jolietLabel) ?? Clean(Encoding.ASCII.GetString(primary, 40, 32)),
        };

        // Rock Ridge keeps the real, full-length names in the directory records themselves, so it is preferred
        // over Joliet — Joliet names are truncated to 64 characters.
        if (volume.HasRockRidge(rootRecord))
        {
            volume._names = Names.RockRidge;
            volume._root = rootRecord;
        }
        else if (joliet is not null && joliet[156] >= 34 && U16(joliet, 128) == blockSize)
        {
            volume._names = Names.Joliet;
            volume._root = joliet.AsSpan(156, 34).ToArray();
        }
        else
        {
            volume._names = Names.Plain;
            volume._root = rootRecord;
        }

        AuditLog.Info("scan", $"{volume.Kind} volume on {reader.DevicePath}: {blockSize:N0} B blocks, {blockCount:N0} blocks" +
            (volume.Label is null ? "." : $", labelled \"{volume.Label}\"."));

        return volume;
    }

    /// <summary>
    /// Joliet is declared by the escape sequence in the supplementary volume descriptor, not by anything else in it
    /// — the rest is the same shape as an ordinary one.
    /// </summary>
    private static bool IsJoliet(byte[] d)
    {
        // Scans the escape sequences field (bytes 88 to 119) for the three UCS-2 levels, each
        // written as 0x25 0x2F then 0x40, 0x43 or 0x45.
        for (var i = 88; i + 3 <= 120; i++)
        {
            if (d[i] == 0x25 && d[i + 1] == 0x2F && d[i + 2] is 0x40 or 0x43 or 0x45)
            {
                return true;
            }
        }
        return false;
    }

    private bool HasRockRidge(byte[] rootRecord)
    {
        var extent = U32(rootRecord, 2);
        // Reads the first record of the root directory, its "." entry, where the SUSP "SP" entry
        // that announces Rock Ridge must sit.
        var data = _reader.Read(extent * BlockSize, BlockSize);
        if (data.Length < 34 || data[0] < 34 || data[0] > data.Length)
        {
            return false;
        }

        var recordLength = data[0];
        var identifierLength = data[32];
        // The system use area follows the name, plus one pad byte when the name length is even, so
        // that it starts on an even offset.
        var systemUseStart = 33 + identifierLength + (identifierLength % 2 == 0 ? 1 : 0);
        // Checks for "SP", then the check bytes 0xBE 0xEF at offsets 4 and 5 of that entry.
        return systemUseStart + 7 <= recordLength &&
               data[systemUseStart] == 'S' && data[systemUseStart + 1] == 'P' &&
               data[systemUseStart + 4] == 0xBE && data[systemUseStart + 5] == 0xEF;
    }

    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]> onProgress,
        System.Threading.CancellationToken cancellation, bool includeExisting)
    {
        // Every entry here is a file that still exists, so there is nothing to list unless
        // existing files were asked for.
        if (!includeExisting)
        {
            yield break;
        }

        var visited = new HashSet<long>();
        var pending = new Stack<(long Extent, long Length, string Path, int Depth)>();
        // A stack gives a depth-first walk. The root has an empty path, so its children get no
        // leading separator.
        pending.Push((U32(_root, 2), U32(_root, 10), "", 0));

        var records = 0;
        var listed = 0;
        var directories = 0;

        while (pending.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var (extent, length, path, depth) = pending.Pop();

            // The visited set stops a directory from being walked twice when records point to the
            // same extent, which also breaks loops. The depth cap limits a long chain of distinct
            // extents.
            if (depth > MaxDepth || !visited.Add(extent) || !InVolume(extent, 1))
            {
                continue;
            }

            directories++;
            var data = ReadExtent(extent, Math.Min(length, MaxDirectoryBytes));
            if (data.Length > 0)
            {
                // Only the first 16 bytes go to the progress callback, as a sample of the block
                // being read.
                onProgress(extent * BlockSize, data.AsSpan(0, Math.Min(16, data.Length)).ToArray());
            }

            var entries = ParseDirectory(data, ref records);

            for (var i = 0; i < entries.Count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                var entry = entries[i];

                // Bit 1 of the file flags marks a directory.
                if ((entry.Flags & 0b10) != 0)
                {
                    pending.Push((entry.Extent, entry.Length, path.Length == 0 ? entry.Name : path + "\\" + entry.Name, depth + 1));
                    continue;
                }

                // A file recorded in sections is joined here, in order; a section with the continuation flag set
                // that nothing follows is still a real entry, the rest of it having been lost to a bad disc.
                var sections = new List<Entry> { entry };
                // Bit 7 means another section of the same file follows. Only neighbouring records
                // with the same name are joined, at most 4096 of them.
                while ((sections[^1].Flags & 0b1000_0000) != 0 && i + 1 < entries.Count &&
                       entries[i + 1].Name == entry.Name && sections.Count < 4096)
                {
                    sections.Add(entries[++i]);
                }

                if (BuildFile(sections, path, nextId) is { } file)
                {
                    listed++;
                    yield return file;
                }
            }
        }

        AuditLog.Info("scan", $"{Kind} walk finished: {directories:N0} directories, {records:N0} records, {listed:N0} files listed.");
    }

    private bool InVolume(long block, long blocks) => block >= 0 && block + blocks <= BlockCount;

    /// <summary>A directory record's data, or nothing when its length is zero.</summary>
    private byte[] ReadExtent(long block, long length)
    {
        if (length <= 0)
        {
            return Array.Empty<byte>();
        }

        // The length is already capped at MaxDirectoryBytes by the caller, so the cast to int
        // cannot overflow here.
        return _reader.Read(block * BlockSize, (int)length);
    }

    private List<Entry> ParseDirectory(byte[] data, ref int records)
    {
        var entries = new List<Entry>();
        var offset = 0;

        // The record count is shared across the whole walk through the ref parameter, so
        // MaxRecords limits the volume as a whole, not each directory.
        while (offset < data.Length && records < MaxRecords)
        {
            var length = data[offset];

            // A zero length pads out to the end of the block; the next record always starts on one.
            if (length == 0)
            {
                // For example, with 2048-byte blocks a zero at offset 3000 moves the offset to
                // 4096. A zero at offset 2048 moves it to 4096 as well, skipping the rest of that
                // block.
                offset = (offset / BlockSize + 1) * BlockSize;
                continue;
            }

            // A record too short for its fixed 33-byte header and name byte, or one that runs past
            // the data, ends parsing of this directory.
            if (length < 34 || offset + length > data.Length)
            {
                break;
            }

            records++;
            var nameLength = data[offset + 32];
            if (33 + nameLength > length)
            {
                offset += length;
                continue;
            }

            // `.` and `..`, encoded as a single 0x00 or 0x01 byte rather than spelled out.
            if (nameLength == 1 && data[offset + 33] <= 1)
            {
                offset += length;
                continue;
            }

            var name = NameOf(data, offset, length, nameLength);
            if (name is not null)
            {
                // The fields are flags at 25, extent at 2, data length at 10, extended attribute
                // length at 1, unit size at 26 and gap at 27. The extent and length use the
                // little-endian halves.
                entries.Add(new Entry(name, data[offset + 25], U32(data, offset + 2), U32(data, offset + 10),
                    data[offset + 1], data[offset + 26], data[offset + 27], RecordingDate(data, offset + 18)));
            }

            offset += length;
        }

        return entries;
    }

    private string? NameOf(byte[] data, int at, int length, int nameLength)
    {
        if (_names == Names.RockRidge)
        {
            if (RockRidgeName(data, at, length, nameLength) is { } rockRidge)
            {
                return Sanitise(rockRidge);
            }
        }

        // UCS-2 needs an even byte count, so an odd Joliet name length loses its last byte.
        var raw = _names == Names.Joliet
            ? Encoding.BigEndianUnicode.GetString(data, at + 33, nameLength & ~1)
            : Encoding.ASCII.GetString(data, at + 33, nameLength);

        // Version suffix, and the trailing dot a level-1 name with no extension carries.
        var versionSplit = raw.LastIndexOf(';');
        // The split is only made when the ';' is not the first character, so a name that is only a
        // version suffix keeps it.
        if (versionSplit > 0)
        {
            raw = raw[..versionSplit];
        }

        // For example, "README." becomes "README". A lone "." is left as it is, and Sanitise then
        // drops it.
        if (_names == Names.Plain && raw.EndsWith('.') && raw.Length > 1)
        {
            raw = raw[..^1];
        }

        return Sanitise(raw);
    }

    private static string? RockRidgeName(byte[] data, int at, int length, int nameLength)
    {
        var pad = nameLength % 2 == 0 ? 1 : 0;
        var start = at + 33 + nameLength + pad;
        var end = at + length;

        var name = new StringBuilder();
        var found = false;

        // The guard limits how many system use entries are walked in one record, to MaxDepth.
        for (var guard = 0; start + 4 <= end && guard < MaxDepth; guard++)
        {
            var entryLength = data[start + 2];
            if (entryLength < 4 || start + entryLength > end)
            {
                break;
            }

            if (data[start] == 'N' && data[start + 1] == 'M' && entryLength >= 5)
            {
                var flags = data[start + 4];
                // Flag bits 1 and 2 of the NM entry mark the current and parent directory.
                if ((flags & 0b110) != 0)
                {
                    return null;                       // "." or ".." recorded the Rock Ridge way.
                }

                name.Append(Encoding.UTF8.GetString(data, start + 5, entryLength - 5));
                found = true;

                // Bit 0 means the name continues in a later NM entry. Without it, the name is
                // complete.
                if ((flags & 0b1) == 0)
                {
                    break;
                }
            }

            start += entryLength;
        }

        return found && name.Length > 0 ? name.ToString() : null;
    }

    /// <summary>
    /// Returns <see langword="null"/> for the `.` and `..` records ISO 9660 writes in every directory.
    /// </summary>
    private static string? Sanitise(string name)
    {
        // Path separators become '_' so a name cannot add levels to the path built from it.
        name = name.Replace('/', '_').Replace('\\', '_').TrimEnd('\0');
        return name.Length == 0 || name is "." or ".." ? null : new string(name.Select(c => char.IsControl(c) ? '_' : c).ToArray());
    }

    private RecoverableFile? BuildFile(List<Entry> sections, string path, Func<int> nextId)
    {
        var extents = new List<DataExtent>();
        long claimed = 0;
        var truncated = false;

        foreach (var section in sections)
        {
            if (section.Length <= 0)
            {
                continue;
            }

            // The file data starts after any extended attribute record, which is counted in
            // blocks.
            var start = section.Extent + section.ExtendedAttributeBlocks;
            if (!InVolume(start, 1))
            {
                truncated = true;
                break;
            }

            if (section.UnitSize > 0)
            {
                // An interleaved file — audio converted to data — is a run of units with a gap between them.
                var left = section.Length;
                var block = start;
                while (left > 0 && extents.Count < MaxRuns)
                {
                    // Each unit is UnitSize blocks, and the last is cut to what is left of the
                    // length. The next unit starts UnitSize + Gap blocks later. For example, unit
                    // 2 and gap 1 with 2048-byte blocks gives runs at blocks s, s+3, s+6, and so
                    // on.
                    var unitLength = Math.Min(left, (long)section.UnitSize * BlockSize);
                    if (!InVolume(block, (unitLength + BlockSize - 1) / BlockSize))
                    {
                        break;
                    }

                    extents.Add(new DataExtent(block * BlockSize, unitLength));
                    left -= unitLength;
                    block += section.UnitSize + section.Gap;
                }

                if (left > 0)
                {
                    // Only the part placed inside the volume is counted. The early break skips the
                    // full-length addition below.
                    claimed += section.Length - left;
                    truncated = true;
                    break;
                }
            }
            else
            {
                // For example, 100 blocks with a start at block 98 leaves 2 × 2048 = 4096 bytes
                // that can be read.
                var maximum = (BlockCount - start) * BlockSize;
                if (section.Length > maximum)
                {
                    extents.Add(new DataExtent(start * BlockSize, maximum));
                    // The break skips the full-length addition below, so only the readable part
                    // counts towards the size.
                    claimed += maximum;
                    truncated = true;
                    break;
                }

                extents.Add(new DataExtent(start * BlockSize, section.Length));
            }

            claimed += section.Length;
        }

        if (claimed <= 0 || extents.Count == 0)
        {
            return null;
        }

        var reasons = new List<string> { $"Listed in the disc's {Kind} directory with its name, size and location." };
        var confidence = RecoveryConfidence.Excellent;

        if (truncated)
        {
            reasons.Add("Part of it is recorded beyond the end of the volume, so only the part inside it can be read.");
            confidence = RecoveryConfidence.Partial;
        }
        else if (sections.Count > 1)
        {
            reasons.Add($"Recorded in {sections.Count:N0} sections, joined in order.");
        }

        return new RecoverableFile
        {
            Id = nextId(),
            Name = sections[0].Name,
            OriginalPath = "\\" + path,
            SizeInBytes = claimed,
            DataOffset = extents[0].Offset,
            Extents = extents,
            Modified = sections[0].Modified,
            Exists = true,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence,
            ConfidenceReasons = reasons,
        };
    }

    /// <summary>The seven-octet form used in directory records: years since 1900, month, day, hour, minute, second, zone.</summary>
    private static DateTime? RecordingDate(byte[] b, int at)
    {
        var year = 1900 + b[at];
        var month = b[at + 1];
        var day = b[at + 2];
        var hour = b[at + 3];
        var minute = b[at + 4];
        var second = b[at + 5];
        var zone = (sbyte)b[at + 6];

        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) ||
            hour > 23 || minute > 59 || second > 59 || zone is < -48 or > 52)
        {
            return null;
        }

        // The zone is a signed count of 15-minute intervals from GMT, from -48 to +52, which is
        // -12:00 to +13:00.
        return new DateTimeOffset(year, month, day, hour, minute, second, TimeSpan.FromMinutes(zone * 15)).LocalDateTime;
    }

    private static string? Ucs2(byte[] b, int at, int length) => Clean(Encoding.BigEndianUnicode.GetString(b, at, length));

    private static string? Clean(string? s)
    {
        if (s is null)
        {
            return null;
        }

        // Descriptor text fields are padded with spaces, or with NULs in some images. A label that
        // is empty or contains control characters is treated as having none.
        s = s.TrimEnd('\0', ' ').Trim();
        return s.Length > 0 && !s.Any(char.IsControl) ? s : null;
    }

    private static ushort U16(byte[] b, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));
    private static uint U32(byte[] b, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));

    private sealed record Entry(string Name, byte Flags, long Extent, long Length, int ExtendedAttributeBlocks,
        int UnitSize, int Gap, DateTime? Modified);

    private enum Names { Plain, Joliet, RockRidge }
}
