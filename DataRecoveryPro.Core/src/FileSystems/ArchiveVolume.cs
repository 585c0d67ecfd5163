using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// A ZIP or TAR archive opened as a volume, so the files inside it are listed with their names
/// and paths and recovered decoded. The archive's own directory is read (the ZIP central
/// directory, or the TAR headers one after another); nothing is guessed from content.
/// </summary>
public sealed class ArchiveVolume
{
    /// <summary>The compression tag of an entry decoded by its own ZIP method.</summary>
    private const int EntryCompression = 1011;
    /// <summary>The compression tag of a raw deflate stream.</summary>
    private const int InflateCompression = 1008;
    private const int MaxEntries = 1_000_000;
    private const uint LocalHeader = 0x0403_4B50;
    private const uint CentralHeader = 0x0201_4B50;
    private const uint EndOfDirectory = 0x0605_4B50;

    private readonly List<Entry> _entries = new();

    private ArchiveVolume(string kind) => Kind = kind;

    /// <summary>"ZIP Archive" or "TAR Archive".</summary>
    public string Kind { get; }

    /// <summary>How many files the archive lists that can be read back.</summary>
    public int Count => _entries.Count;

    /// <summary>Entries listed but left out, with <see cref="SkippedReason"/> saying why.</summary>
    public int Skipped { get; private set; }

    /// <summary>Why entries were left out, when <see cref="Skipped"/> is above zero.</summary>
    public string SkippedReason { get; private set; } = "";

    private sealed record Entry(string Path, long Offset, long StoredSize, long Size, int Method, DateTime? Modified);

    /// <summary>Whether <paramref name="head"/> begins like a ZIP archive (a local header, or the end record of an empty one).</summary>
    public static bool LooksLikeZip(byte[] head) =>
        head.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(head) is LocalHeader or EndOfDirectory;

    /// <summary>Whether <paramref name="head"/> begins with a POSIX (ustar) TAR header.</summary>
    public static bool LooksLikeTar(byte[] head) =>
        head.Length >= 512 && head.AsSpan(257, 5).SequenceEqual("ustar"u8);

    /// <summary>Reads the archive's directory; null when it is neither archive or its directory is unreadable.</summary>
    public static ArchiveVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var head = reader.Read(0, 512);
        if (LooksLikeZip(head)) return OpenZip(reader);
        if (LooksLikeTar(head)) return OpenTar(reader);
        return null;
    }

    private static ArchiveVolume? OpenZip(ISectorReader reader)
    {
        // The end record is the last 22 bytes, or further back by the length of a comment.
        long tailStart = Math.Max(0, reader.Length - (22 + 65535));
        var tail = reader.Read(tailStart, (int)(reader.Length - tailStart));
        int end = -1;
        for (int i = tail.Length - 22; i >= 0; i--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i)) == EndOfDirectory) { end = i; break; }
        }
        if (end < 0) return null;

        int count = BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(end + 10));
        long size = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(end + 12));
        long start = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(end + 16));
        if (start + size > reader.Length || size > int.MaxValue) return null;

        var volume = new ArchiveVolume("ZIP Archive");
        var directory = reader.Read(start, (int)size);
        int at = 0;
        for (int n = 0; n < count && n < MaxEntries && at + 46 <= directory.Length; n++)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(at)) != CentralHeader) break;
            ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(at + 8));
            ushort method = BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(at + 10));
            ushort time = BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(at + 12));
            ushort date = BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(at + 14));
            long stored = BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(at + 20));
            long plain = BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(at + 24));
            int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(at + 28));
            int extraLength = BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(at + 30));
            int commentLength = BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(at + 32));
            long local = BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(at + 42));
            if (at + 46 + nameLength > directory.Length) break;
            // Bit 11 marks a UTF-8 name; otherwise the name is in the DOS code page, read here as Latin-1.
            var name = ((flags & 0x800) != 0 ? Encoding.UTF8 : Encoding.Latin1).GetString(directory, at + 46, nameLength);
            at += 46 + nameLength + extraLength + commentLength;

            if (name.EndsWith('/')) continue;
            if ((flags & 1) != 0) { volume.Skip("encrypted entries"); continue; }
            if (method is not (0 or 8)) { volume.Skip("entries compressed with a method other than deflate"); continue; }
            if (stored == 0xFFFF_FFFF || plain == 0xFFFF_FFFF || local == 0xFFFF_FFFF) { volume.Skip("ZIP64 entries"); continue; }

            // The data follows the local header, whose name and extra field can differ from the central copy's.
            var header = reader.Read(local, 30);
            if (header.Length < 30 || BinaryPrimitives.ReadUInt32LittleEndian(header) != LocalHeader) { volume.Skip("entries whose local header is damaged"); continue; }
            long data = local + 30 + BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(26)) + BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(28));
            if (data + stored > reader.Length) { volume.Skip("entries that run past the archive's end"); continue; }

            volume._entries.Add(new Entry(name.Replace('/', '\\'), data, stored, plain, method, DosTime(date, time)));
        }
        return volume;
    }

    private static ArchiveVolume? OpenTar(ISectorReader reader)
    {
        var volume = new ArchiveVolume("TAR Archive");
        string? longName = null;
        for (long at = 0; at + 512 <= reader.Length && volume._entries.Count < MaxEntries;)
        {
            var header = reader.Read(at, 512);
            if (header.Length < 512 || header.All(b => b == 0)) break;
            if (!header.AsSpan(257, 5).SequenceEqual("ustar"u8)) break;
            long size = Octal(header.AsSpan(124, 12));
            if (size < 0) break;
            char type = (char)header[156];
            string name = longName ?? Text(header.AsSpan(0, 100));
            longName = null;
            string prefix = Text(header.AsSpan(345, 155));
            if (prefix.Length > 0 && name == Text(header.AsSpan(0, 100))) name = prefix + "/" + name;
            long data = at + 512;

            if (type == 'L')
            {
                // A GNU long name: the next header's name is this entry's content.
                longName = Text(reader.Read(data, (int)Math.Min(size, 4096)));
            }
            else if (type is '0' or '\0' or '7')
            {
                if (data + size > reader.Length) { volume.Skip("files cut off by the archive's end"); break; }
                long seconds = Octal(header.AsSpan(136, 12));
                DateTime? modified = seconds > 0 ? DateTime.UnixEpoch.AddSeconds(seconds) : null;
                volume._entries.Add(new Entry(name.Replace('/', '\\'), data, size, size, 0, modified));
            }
            at = data + (size + 511) / 512 * 512;
        }
        return volume._entries.Count > 0 || volume.Skipped > 0 ? volume : null;
    }

    private void Skip(string reason)
    {
        Skipped++;
        if (SkippedReason.Length == 0) SkippedReason = $"{char.ToUpperInvariant(reason[0])}{reason[1..]}";
    }

    /// <summary>
    /// Lists the archive's files. An archive holds no deleted entries, so nothing is listed when
    /// <paramref name="includeExisting"/> is false.
    /// </summary>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]>? onProgress,
        CancellationToken cancellation, bool includeExisting)
    {
        if (!includeExisting) yield break;
        foreach (var entry in _entries)
        {
            cancellation.ThrowIfCancellationRequested();
            int slash = entry.Path.LastIndexOf('\\');
            var file = new RecoverableFile
            {
                Id = nextId(),
                Name = slash >= 0 ? entry.Path[(slash + 1)..] : entry.Path,
                OriginalPath = @"\" + (slash >= 0 ? entry.Path[..slash] : ""),
                SizeInBytes = entry.Size,
                DataOffset = entry.Offset,
                Extents = entry.StoredSize > 0 ? [new DataExtent(entry.Offset, entry.StoredSize)] : [],
                Modified = entry.Modified,
                Exists = true,
                Method = DiscoveryMethod.FileSystemRecord,
                Confidence = RecoveryConfidence.Excellent,
                ConfidenceReasons = [$"Listed in the {Kind}'s own directory, with its name, size and where its data starts."],
                Compression = entry.Method == 0 ? null : new CompressedContent
                {
                    Type = EntryCompression,
                    Payload = [(byte)entry.Method],
                    SourceLength = entry.StoredSize,
                },
            };
            yield return file;
        }
    }

    /// <summary>An archive entry's content, decoded by the ZIP method its payload names (0 stored, 8 deflate).</summary>
    public static IEnumerable<byte[]> DecodeEntry(ISectorReader reader, RecoverableFile file, int chunkSize)
    {
        int method = file.Compression?.Payload is { Length: > 0 } p ? p[0] : 0;
        return method switch
        {
            0 => Stored(reader, file, chunkSize),
            8 => Inflate(reader, file, chunkSize),
            _ => throw new InvalidDataException($"ZIP method {method} cannot be decoded."),
        };
    }

    /// <summary>A raw deflate stream at the file's data offset, inflated up to its size.</summary>
    public static IEnumerable<byte[]> Inflate(ISectorReader reader, RecoverableFile file, int chunkSize)
    {
        long source = file.Compression?.SourceLength is > 0 and var s ? s : file.Extents.Sum(e => e.Length);
        using var input = new ReaderStream(reader, file.DataOffset, source);
        using var inflater = new DeflateStream(input, CompressionMode.Decompress);
        long remaining = file.SizeInBytes;
        var buffer = new byte[chunkSize];
        while (remaining > 0)
        {
            int filled = 0, want = (int)Math.Min(chunkSize, remaining);
            while (filled < want)
            {
                int n = inflater.Read(buffer, filled, want - filled);
                if (n == 0) break;
                filled += n;
            }
            if (filled == 0) yield break;
            remaining -= filled;
            yield return buffer[..filled];
            if (filled < want) yield break;
        }
    }

    private static IEnumerable<byte[]> Stored(ISectorReader reader, RecoverableFile file, int chunkSize)
    {
        for (long done = 0; done < file.SizeInBytes;)
        {
            var chunk = reader.Read(file.DataOffset + done, (int)Math.Min(chunkSize, file.SizeInBytes - done));
            if (chunk.Length == 0) yield break;
            done += chunk.Length;
            yield return chunk;
        }
    }

    private static DateTime? DosTime(ushort date, ushort time)
    {
        int year = 1980 + (date >> 9), month = (date >> 5) & 15, day = date & 31;
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return null;
        int hour = time >> 11, minute = (time >> 5) & 63, second = (time & 31) * 2;
        if (hour > 23 || minute > 59 || second > 59) return null;
        return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
    }

    private static long Octal(ReadOnlySpan<byte> field)
    {
        long value = 0;
        bool any = false;
        foreach (var b in field)
        {
            if (b is 0 or (byte)' ') { if (any) break; continue; }
            if (b is < (byte)'0' or > (byte)'7') return -1;
            value = value * 8 + (b - '0');
            any = true;
        }
        return value;
    }

    private static string Text(ReadOnlySpan<byte> field)
    {
        int zero = field.IndexOf((byte)0);
        return Encoding.UTF8.GetString(zero >= 0 ? field[..zero] : field);
    }

    /// <summary>A read-only stream over a stretch of the reader, for the inflater.</summary>
    private sealed class ReaderStream(ISectorReader reader, long start, long length) : Stream
    {
        private long _position;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => _position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int want = (int)Math.Min(count, length - _position);
            if (want <= 0) return 0;
            var data = reader.Read(start + _position, want);
            data.CopyTo(buffer, offset);
            _position += data.Length;
            return data.Length;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
