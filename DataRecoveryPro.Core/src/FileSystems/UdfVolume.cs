/*
 * Reads the directory tree of a UDF volume from raw sectors, including identifiers marked deleted.
 * TryOpen finds an anchor at sector 256 for one of three sector sizes. FromAnchor then scans the
 * volume descriptor sequence for the partition, the logical volume and the file set, and stores
 * the partition start that Block, Content and FileOf add to every block number. Enumerate walks
 * directories depth-first through their file identifiers, and FileOf reads each file's entry
 * through Entry and Allocations to build extents or resident data. Anchor, volume, file set and
 * file entry descriptors pass IsTag's identifier, checksum and location checks before use.
 */
using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// UDF (ECMA-167), the file system of DVDs, Blu-rays and some packet-written media: read from
/// the anchor at sector 256, the volume descriptors it points at, the file set and the
/// directories' file identifiers. Identifiers marked deleted are listed as deleted files when
/// their file entry still maps content. Physical (type 1) partitions are read.
/// </summary>
public sealed class UdfVolume
{
    private const ushort TagAnchor = 2, TagPartition = 5, TagLogicalVolume = 6, TagTerminating = 8;
    private const ushort TagFileSet = 256, TagFileId = 257, TagFileEntry = 261, TagExtendedFileEntry = 266;
    private const int MaxDepth = 64;
    /// <summary>
    /// Directory content past 16 MiB is not read, which bounds memory for each directory.
    /// </summary>
    private const int MaxDirectoryBytes = 16 * 1024 * 1024;

    private readonly ISectorReader _reader;
    private long _partitionStart;
    /// <summary>
    /// The root directory's file entry block, counted from the partition start.
    /// </summary>
    private long _rootIcb;

    private UdfVolume(ISectorReader reader) => _reader = reader;

    public string Kind => "UDF";
    public string? Label { get; private init; }
    public int BlockSize { get; private init; }
    public long DeclaredLength { get; private init; }

    /// <summary>Opens the volume from its anchor; null when the image has no UDF volume this reads.</summary>
    public static UdfVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Sector sizes are tried in this order. The anchor must sit at sector 256 of that size,
        // and its tag must record location 256.
        foreach (int size in new[] { 2048, 512, 4096 })
        {
            // An image too short to hold sector 256 is skipped for that size.
            if (256L * size + size > reader.Length) continue;
            var anchor = reader.Read(256L * size, size);
            if (!IsTag(anchor, TagAnchor, 256)) continue;
            var volume = FromAnchor(reader, anchor, size);
            if (volume is not null) return volume;
        }
        return null;
    }

    private static UdfVolume? FromAnchor(ISectorReader reader, byte[] anchor, int size)
    {
        // The anchor's main volume descriptor sequence extent: byte length at offset 16 and first
        // sector at offset 20.
        long length = U32(anchor, 16), location = U32(anchor, 20);
        long partitionStart = -1, partitionLength = 0;
        int blockSize = 0;
        string? label = null;
        (long Block, int Partition)? fileSet = null;
        // At most 64 descriptors are scanned, and a short read or a terminating descriptor stops
        // the scan; descriptors with bad tags are skipped.
        for (long i = 0; i < Math.Min(length / size, 64); i++)
        {
            var d = reader.Read((location + i) * size, size);
            if (d.Length < size) break;
            ushort id = U16(d, 0);
            if (!IsTag(d, id, location + i)) continue;
            if (id == TagTerminating) break;
            // Only the first partition descriptor is used: its start sector at 188 and its length
            // at 192.
            if (id == TagPartition && partitionStart < 0)
            {
                partitionStart = U32(d, 188);
                partitionLength = U32(d, 192);
            }
            else if (id == TagLogicalVolume)
            {
                // The logical volume gives the block size, the 128-byte label at 84 and the file
                // set's block and partition reference from its long allocation descriptor at 248.
                blockSize = (int)U32(d, 212);
                label = DString(d.AsSpan(84, 128));
                fileSet = (U32(d, 252), U16(d, 256));
                // Only a volume whose first partition map is a physical (type 1) map is read.
                if (d[440] != 1) return null;
            }
        }
        // The logical block size must equal the sector size the anchor was found with, because all
        // block arithmetic uses one size.
        if (partitionStart < 0 || fileSet is null || blockSize != size) return null;

        var volume = new UdfVolume(reader)
        {
            Label = label,
            BlockSize = size,
            DeclaredLength = (partitionStart + partitionLength) * size,
            _partitionStart = partitionStart,
        };
        var fsd = volume.Block(fileSet.Value.Block);
        if (!IsTag(fsd, TagFileSet, fileSet.Value.Block)) return null;
        // The root directory ICB's block number is at offset 404 of the file set descriptor.
        volume._rootIcb = U32(fsd, 404);
        return volume;
    }

    /// <summary>Walks the directories from the root; deleted identifiers are listed whatever <paramref name="includeExisting"/> says.</summary>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]>? onProgress,
        CancellationToken cancellation, bool includeExisting)
    {
        // Only directory ICBs are tracked, so a directory reached twice is walked once.
        var seen = new HashSet<long> { _rootIcb };
        var pending = new Stack<(long Icb, string Path, int Depth)>();
        pending.Push((_rootIcb, "", 0));
        while (pending.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var (icb, path, depth) = pending.Pop();
            var entry = Entry(icb);
            if (entry is null) continue;
            onProgress?.Invoke((_partitionStart + icb) * BlockSize, entry.Value.Raw);
            // Directory content is read through the same allocation runs as file content, capped
            // at 16 MiB.
            var content = Content(entry.Value, MaxDirectoryBytes);

            // File identifiers are parsed until one lacks tag 257 or would run past the content;
            // here only the identifier is checked, not the checksum.
            for (int at = 0; at + 38 <= content.Length;)
            {
                if (U16(content, at) != TagFileId) break;
                byte characteristics = content[at + 18];
                int nameLength = content[at + 19];
                // The child's ICB block is in the long allocation descriptor at offset 20, and its
                // partition reference is not used.
                long childIcb = U32(content, at + 24);
                int implementation = U16(content, at + 36);
                int nameAt = at + 38 + implementation;
                // Each identifier is padded to a multiple of four: 38 header bytes, no
                // implementation use and a 9-byte name make 47, rounded up to 48. Because total is
                // at least 40, the loop always advances.
                int total = (38 + implementation + nameLength + 3) & ~3;
                if (nameAt + nameLength > content.Length) break;
                string name = DString(content.AsSpan(nameAt, nameLength), sized: false);
                at += total;

                // Characteristic bits: 0x02 marks a directory, 0x04 a deleted entry and 0x08 the
                // parent entry.
                bool isParent = (characteristics & 0x08) != 0, isDirectory = (characteristics & 0x02) != 0;
                bool deleted = (characteristics & 0x04) != 0;
                if (isParent || name.Length == 0) continue;
                string childPath = path.Length == 0 ? name : path + "\\" + name;
                if (isDirectory)
                {
                    // Deleted directories are not entered.
                    if (!deleted && depth < MaxDepth && seen.Add(childIcb)) pending.Push((childIcb, childPath, depth + 1));
                    continue;
                }
                // Deleted files are always offered, and live ones only when existing files are
                // included.
                if (!deleted && !includeExisting) continue;
                var file = FileOf(childIcb, name, path, deleted, nextId);
                if (file is not null) yield return file;
            }
        }
    }

    private RecoverableFile? FileOf(long icb, string name, string path, bool deleted, Func<int> nextId)
    {
        var entry = Entry(icb);
        if (entry is null) return null;
        var e = entry.Value;
        var extents = new List<DataExtent>();
        byte[]? resident = null;
        // Allocation type 3 keeps the data inside the entry's descriptor area, cut to the file
        // size.
        if (e.AllocationType == 3) resident = e.Descriptors.Take((int)Math.Min(e.Size, e.Descriptors.Length)).ToArray();
        else
        {
            long left = e.Size;
            foreach (var (block, length) in Allocations(e))
            {
                // Runs are taken until the recorded size is covered, and the last run is cut to
                // what is left. A run that would reach past the image ends the list.
                if (left <= 0) break;
                long take = Math.Min(length, left);
                long offset = (_partitionStart + block) * BlockSize;
                if (offset + take > _reader.Length) break;
                // A run that continues the previous one on disk is merged into it.
                if (extents.Count > 0 && extents[^1].Offset + extents[^1].Length == offset)
                    extents[^1] = new DataExtent(extents[^1].Offset, extents[^1].Length + take);
                else extents.Add(new DataExtent(offset, take));
                left -= take;
            }
        }
        long covered = extents.Sum(x => x.Length) + (resident?.Length ?? 0);
        // A deleted file whose entry maps nothing is dropped, unless its size is zero.
        if (deleted && covered == 0 && e.Size > 0) return null;
        // A deleted file is Good only when its mapped bytes reach the recorded size, and Partial
        // otherwise; live files are Excellent.
        return new RecoverableFile
        {
            Id = nextId(),
            Name = name,
            OriginalPath = @"\" + path,
            SizeInBytes = e.Size,
            DataOffset = extents.Count > 0 ? extents[0].Offset : 0,
            Extents = extents,
            ResidentData = resident,
            Modified = e.Modified,
            Exists = !deleted,
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = deleted ? (covered >= e.Size ? RecoveryConfidence.Good : RecoveryConfidence.Partial) : RecoveryConfidence.Excellent,
            ConfidenceReasons = [deleted
                ? "A deleted name in its UDF folder; its file entry still maps its content, which may since have been reused."
                : "Listed in its UDF folder; its file entry maps every byte of it."],
        };
    }

    /// <summary>
    /// Raw is the whole entry block, passed to progress reporting. Descriptors is a copy of the
    /// allocation descriptor area, which holds the data itself for type 3.
    /// </summary>
    private readonly record struct FileEntry(byte[] Raw, int AllocationType, long Size, byte[] Descriptors, DateTime? Modified);

    private FileEntry? Entry(long icb)
    {
        var d = Block(icb);
        ushort tag = U16(d, 0);
        // Only file entries (261) and extended file entries (266) are read; in extended entries
        // the later fields sit 8 to 40 bytes further on.
        if (!IsTag(d, tag, icb) || tag is not (TagFileEntry or TagExtendedFileEntry)) return null;
        bool extended = tag == TagExtendedFileEntry;
        // The allocation type is the low three bits of the ICB tag flags at offset 34.
        int allocationType = U16(d, 34) & 7;
        long size = (long)BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(56));
        // The extended attribute and descriptor area lengths are raw 32-bit values; if either
        // comes out negative or the area runs past the block, the entry is rejected.
        int ea = (int)U32(d, extended ? 208 : 168), ad = (int)U32(d, extended ? 212 : 172);
        int start = (extended ? 216 : 176) + ea;
        if (start < 0 || ad < 0 || start + ad > d.Length) return null;
        return new FileEntry(d, allocationType, size, d.AsSpan(start, ad).ToArray(), Timestamp(d, extended ? 92 : 84));
    }

    /// <summary>The (block, length) runs of an entry's short or long allocation descriptors.</summary>
    private static IEnumerable<(long Block, long Length)> Allocations(FileEntry e)
    {
        // Short descriptors take 8 bytes and long ones 16, each with the length word first and the
        // block number next; other allocation types yield no runs.
        int step = e.AllocationType == 0 ? 8 : e.AllocationType == 1 ? 16 : 0;
        if (step == 0) yield break;
        for (int at = 0; at + step <= e.Descriptors.Length; at += step)
        {
            uint raw = U32(e.Descriptors, at);
            // The low 30 bits hold the byte length, and the top two bits the extent kind.
            long length = raw & 0x3FFF_FFFF;
            int kind = (int)(raw >> 30);
            // A zero length ends the list.
            if (length == 0) yield break;
            // Kind 0 is recorded and allocated; 1 is allocated but not recorded; 3 continues elsewhere.
            if (kind != 0) continue;
            yield return (U32(e.Descriptors, at + 4), length);
        }
    }

    private byte[] Content(FileEntry e, int limit)
    {
        if (e.AllocationType == 3) return e.Descriptors.Take((int)Math.Min(e.Size, e.Descriptors.Length)).ToArray();
        var content = new List<byte>();
        long left = Math.Min(e.Size, limit);
        foreach (var (block, length) in Allocations(e))
        {
            if (left <= 0) break;
            // Each run is read up to the bytes still wanted, and whatever the reader returns is
            // appended, so content can come out shorter than requested.
            int take = (int)Math.Min(length, left);
            content.AddRange(_reader.Read((_partitionStart + block) * BlockSize, take));
            left -= take;
        }
        return content.ToArray();
    }

    /// <summary>
    /// Block numbers are relative to the partition, and one block is one sector.
    /// </summary>
    private byte[] Block(long block) => _reader.Read((_partitionStart + block) * BlockSize, BlockSize);

    /// <summary>Whether a descriptor tag has this identifier, a correct checksum and the location it claims.</summary>
    private static bool IsTag(byte[] d, ushort id, long location)
    {
        if (d.Length < 16 || U16(d, 0) != id) return false;
        int sum = 0;
        // The checksum is the sum, modulo 256, of the tag's 16 bytes without byte 4, which holds
        // the checksum itself; the location at offset 12 must match the block the tag was read
        // from.
        for (int i = 0; i < 16; i++) if (i != 4) sum += d[i];
        return (byte)sum == d[4] && U32(d, 12) == (uint)location;
    }

    /// <summary>A d-string: compression id 8 (Latin-1) or 16 (UTF-16BE), then the characters; sized ones end with their length byte.</summary>
    private static string DString(ReadOnlySpan<byte> field, bool sized = true)
    {
        if (field.Length == 0) return "";
        // A sized field's last byte gives the used length, capped below the field size. With 9
        // there, byte 0 is the compression id and bytes 1 to 8 hold the text. Any id other than 16
        // is decoded as Latin-1.
        int length = sized ? Math.Min(field[^1], field.Length - 1) : field.Length;
        if (length <= 1) return "";
        var body = field[1..length];
        return (field[0] == 16 ? Encoding.BigEndianUnicode.GetString(body) : Encoding.Latin1.GetString(body)).TrimEnd('\0');
    }

    private static DateTime? Timestamp(byte[] d, int at)
    {
        if (at + 12 > d.Length) return null;
        int year = U16(d, at + 2), month = d[at + 4], day = d[at + 5];
        // The year follows the type-and-timezone word at offset 0. Years outside 1900 to 2200 or
        // impossible days give null, and the timezone is not applied.
        if (year is < 1900 or > 2200 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return null;
        int hour = d[at + 6], minute = d[at + 7], second = d[at + 8];
        if (hour > 23 || minute > 59 || second > 59) return null;
        return new DateTime(year, month, day, hour, minute, second);
    }

    /// <summary>
    /// Reads past the buffer give zero instead of throwing, so short buffers fail the tag and range
    /// checks.
    /// </summary>
    private static ushort U16(byte[] b, int at) => at + 2 <= b.Length ? BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at)) : (ushort)0;
    private static uint U32(byte[] b, int at) => at + 4 <= b.Length ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at)) : 0;
}
