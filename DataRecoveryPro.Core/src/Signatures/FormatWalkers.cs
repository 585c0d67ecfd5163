using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Signatures;

/// <summary>
/// Walks a file's own structure from its first byte to measure exactly how long it is: the
/// segments of a JPEG, the chunks of a PNG, the boxes of an MP4, the records of an archive.
/// Each walker returns <see langword="null"/> when the structure is not there at all, and a
/// <see cref="MeasuredFile"/> that is not complete when it breaks off or runs past the limit.
/// </summary>
/// <remarks>
/// Walkers only read. A length a structure declares is returned as declared, even past the
/// cursor's limit, so that a check of a recovered file can tell a truncated one from a whole one.
/// </remarks>
public static partial class FormatWalkers
{
    /// <summary>
    /// A reader over one candidate file: offsets are counted from its first byte, and nothing is
    /// read past <see cref="Limit"/>. Reads go through a small block cache, since a walker reads
    /// many small fields close together.
    /// </summary>
    public sealed class Cursor
    {
        private const int BlockSize = 64 * 1024;

        private readonly ISectorReader _reader;
        private byte[] _block = [];
        private long _blockAt = -1;

        public Cursor(ISectorReader reader, long start, long limit)
        {
            ArgumentNullException.ThrowIfNull(reader);
            _reader = reader;
            Start = start;
            Limit = Math.Max(start, limit);
        }

        /// <summary>Where the file begins on the reader.</summary>
        public long Start { get; }

        /// <summary>The reader offset nothing is read at or past.</summary>
        public long Limit { get; }

        /// <summary>How many bytes may be read from the start.</summary>
        public long Length => Limit - Start;

        /// <summary>Up to <paramref name="count"/> bytes at <paramref name="at"/>, cut at the limit; empty outside it or where the reader has nothing.</summary>
        public byte[] Read(long at, int count)
        {
            if (at < 0 || count <= 0 || at >= Length)
                return [];
            count = (int)Math.Min(count, Length - at);
            if (_blockAt >= 0 && at >= _blockAt && at + count <= _blockAt + _block.Length)
                return _block.AsSpan((int)(at - _blockAt), count).ToArray();
            if (count > BlockSize / 2)
                return _reader.Read(Start + at, count);
            var blockStart = at - at % 512;
            var size = (int)Math.Min(BlockSize, Length - blockStart);
            _block = _reader.Read(Start + blockStart, size);
            _blockAt = blockStart;
            var offset = (int)(at - blockStart);
            return offset >= _block.Length ? [] : _block.AsSpan(offset, Math.Min(count, _block.Length - offset)).ToArray();
        }

        /// <summary>Whether <paramref name="count"/> bytes at <paramref name="at"/> lie inside the limit.</summary>
        public bool Has(long at, long count) => at >= 0 && count >= 0 && at + count <= Length;

        /// <summary>The byte at <paramref name="at"/>, or -1.</summary>
        public int Byte(long at)
        {
            var b = Read(at, 1);
            return b.Length == 1 ? b[0] : -1;
        }

        public ushort? U16(long at, bool bigEndian = false)
        {
            var b = Read(at, 2);
            return b.Length < 2 ? null : bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(b) : BinaryPrimitives.ReadUInt16LittleEndian(b);
        }

        public uint? U32(long at, bool bigEndian = false)
        {
            var b = Read(at, 4);
            return b.Length < 4 ? null : bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(b) : BinaryPrimitives.ReadUInt32LittleEndian(b);
        }

        public ulong? U64(long at, bool bigEndian = false)
        {
            var b = Read(at, 8);
            return b.Length < 8 ? null : bigEndian ? BinaryPrimitives.ReadUInt64BigEndian(b) : BinaryPrimitives.ReadUInt64LittleEndian(b);
        }

        /// <summary>Whether the bytes at <paramref name="at"/> are <paramref name="expected"/>.</summary>
        public bool Is(long at, ReadOnlySpan<byte> expected) => Read(at, expected.Length).AsSpan().SequenceEqual(expected);

        /// <summary>The first place at or after <paramref name="from"/> and before <paramref name="to"/> where <paramref name="pattern"/> begins, or -1.</summary>
        public long Find(ReadOnlySpan<byte> pattern, long from, long to = long.MaxValue)
        {
            to = Math.Min(to, Length);
            const int Step = 1 << 20;
            for (var at = Math.Max(0, from); at < to;)
            {
                var size = (int)Math.Min(Step + pattern.Length, to - at + pattern.Length - 1);
                var data = Read(at, size);
                if (data.Length < pattern.Length)
                    return -1;
                var hit = data.AsSpan().IndexOf(pattern);
                if (hit >= 0 && at + hit < to)
                    return at + hit;
                if (data.Length < size)
                    return -1;
                at += data.Length - pattern.Length + 1;
            }
            return -1;
        }
    }

    /// <summary>A file that ends at <paramref name="end"/>: complete when that lies inside the cursor's limit.</summary>
    private static MeasuredFile Ends(Cursor c, long end, string? extension = null, bool complete = true)
        => new(end, complete && end <= c.Length, extension);

    /// <summary>A structure that broke off at <paramref name="end"/>; nothing when nothing of it was walked.</summary>
    private static MeasuredFile? BrokeAt(long end, string? extension = null)
        => end > 0 ? new MeasuredFile(end, false, extension) : null;

    /// <summary>The CRC-32 (IEEE 802.3) of the bytes, as PNG, ZIP and gzip use it.</summary>
    public static uint Crc32(ReadOnlySpan<byte> data) => Repair.Archives.Crc32.Compute(data);

    /// <summary>The extension an ISO base media brand code names, or <see langword="null"/> for one it does not.</summary>
    public static string? ExtensionFor(string brand) => brand switch
    {
        "qt  " => "mov",
        "M4A " or "M4B " or "M4P " => "m4a",
        "M4V " or "M4VH" or "M4VP" => "m4v",
        "3gp4" or "3gp5" or "3gp6" or "3gp7" or "3ge6" or "3ge7" or "3gg6" => "3gp",
        "3g2a" or "3g2b" or "3g2c" => "3g2",
        "heic" or "heix" or "heim" or "heis" or "hevc" or "hevx" or "mif1" or "msf1" => "heic",
        "avif" or "avis" => "avif",
        "crx " => "cr3",
        "f4v " or "f4p " => "f4v",
        "jp2 " => "jp2",
        "jxl " => "jxl",
        "isom" or "iso2" or "iso4" or "iso5" or "iso6" or "mp41" or "mp42" or "avc1" or "dash" or "MSNV" or "XAVC" or "mmp4" => "mp4",
        _ => null,
    };

    private static bool IsFourCc(ReadOnlySpan<byte> b)
    {
        if (b.Length < 4)
            return false;
        foreach (var x in b[..4])
        {
            if (x is < 0x20 or > 0x7E && x != 0xA9)
                return false;
        }
        return true;
    }

    private static bool Printable(byte b) => b is >= 0x20 and < 0x7F or (byte)'\t' or (byte)'\r' or (byte)'\n' or (byte)'\f' || b >= 0x80;
}
