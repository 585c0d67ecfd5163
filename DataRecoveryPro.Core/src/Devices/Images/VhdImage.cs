using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// Virtual PC/Hyper-V VHD (dynamic or differencing).
///
/// Every multi-byte field is big-endian.  The footer is normally at the end
/// of the file; when the end holds none, as in a truncated copy, the copy of
/// the footer at the start is read instead.
/// </summary>
internal sealed class VhdImage : IImageSource
{
    public long Length { get; }
    public string Format { get; }

    private const long MaxBlockSize = 1L << 28;

    public VhdImage(string path, ImageChain chain)
    {
        _file = FileAt.OpenRead(path);
        try
        {
            // The footer copy at the start stands in when the last 512 bytes do not carry the
            // "conectix" cookie.
            byte[] footer = FileAt.Read(_file, _file.Length - 512, 512);
            if (footer.Length < 512 || !footer.AsSpan(0, 8).SequenceEqual("conectix"u8))
                footer = FileAt.Read(_file, 0, 512);

            // Capped as in VDI, so that offset arithmetic stays inside a long.
            Length = (long)Math.Min(BinaryPrimitives.ReadUInt64BigEndian(footer.AsSpan(48)), 0x3FFF_FFFF_FFFF_FFFFUL);
            long dataOffset = (long)Math.Min(BinaryPrimitives.ReadUInt64BigEndian(footer.AsSpan(16)), long.MaxValue);
            uint diskType = BinaryPrimitives.ReadUInt32BigEndian(footer.AsSpan(60));

            var dyn = FileAt.Read(_file, dataOffset, 1024);
            if (dyn.Length < 40 || !dyn.AsSpan(0, 8).SequenceEqual("cxsparse"u8))
                throw new InvalidDataException("The VHD's dynamic header is missing or damaged.");

            long tableAt = (long)Math.Min(BinaryPrimitives.ReadUInt64BigEndian(dyn.AsSpan(16)), long.MaxValue);
            long entries = BinaryPrimitives.ReadUInt32BigEndian(dyn.AsSpan(28));
            _blockSize = BinaryPrimitives.ReadUInt32BigEndian(dyn.AsSpan(32));

            // Block size is capped at 256 MiB and must be whole sectors, since the bitmap counts
            // 512-byte sectors.
            if (_blockSize < 512 || _blockSize > MaxBlockSize || _blockSize % 512 != 0 || entries <= 0)
                throw new InvalidDataException("The VHD's block table is empty or its block size is damaged.");

            // Each data block is preceded by a sector bitmap, padded to a sector.
            _bitmapBytes = ((_blockSize / 512 + 7) / 8 + 511) / 512 * 512;

            // The block table is read only up to 1 GiB; blocks past its end read from the parent
            // or as zeros.
            var table = FileAt.Read(_file, tableAt, (int)Math.Min(entries * 4, (1 << 30) - 1));
            _bat = new uint[table.Length / 4];
            for (int i = 0; i < _bat.Length; i++)
                _bat[i] = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(i * 4));

            if (diskType == 4) // differencing
            {
                // The parent name at 0x40 and the locators up to 0x300 need the full 1024 bytes.
                if (dyn.Length < 1024)
                    throw new InvalidDataException("The differencing VHD's header is incomplete.");
                string parentName = System.Text.Encoding.BigEndianUnicode
                    .GetString(dyn, 0x40, 512).TrimEnd('\0');
                _parent = chain.OpenParent("differencing VHD", parentName.Length > 0 ? parentName : "(unnamed)",
                    ParentCandidates(path, dyn, parentName));
                Format = "Differencing VHD";
            }
            else
            {
                Format = "Dynamic VHD";
            }
        }
        catch
        {
            _file.Dispose();
            throw;
        }
    }

    private IEnumerable<string> ParentCandidates(string path, byte[] dyn, string name)
    {
        // Eight parent locators of 24 bytes each start at 0x240:
        //   platform code 'W2ru' — path relative to the child, UTF-16LE
        //   platform code 'W2ku' — absolute path, UTF-16LE
        //   platform code 'Wi2r' — relative path, Latin-1
        //   platform code 'Wi2k' — absolute path, Latin-1
        //   platform code 'MacX' — file URL
        // Relative paths are tried first, then absolute ones, then the name.
        var relative = new List<string>();
        var absolute = new List<string>();
        for (int slot = 0; slot < 8; slot++)
        {
            var loc = dyn.AsSpan(0x240 + slot * 24, 24);
            uint platform = BinaryPrimitives.ReadUInt32BigEndian(loc);
            // A locator's length is capped at 64 KiB, so a damaged field cannot ask for a huge
            // read.
            int length = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(loc[8..]), 1 << 16);
            long at = (long)Math.Min(BinaryPrimitives.ReadUInt64BigEndian(loc[16..]), long.MaxValue);
            if (platform == 0 || length == 0)
                continue;

            var raw = FileAt.Read(_file, at, length);
            string text = platform switch
            {
                0x57326B75 or 0x57327275 => System.Text.Encoding.Unicode.GetString(raw),      // W2ku / W2ru
                0x5769326B or 0x57693272 => System.Text.Encoding.Latin1.GetString(raw),        // Wi2k / Wi2r
                0x4D616358 => Uri.UnescapeDataString(System.Text.Encoding.UTF8.GetString(raw).Replace("file://", "", StringComparison.OrdinalIgnoreCase)),
                _ => "",
            };
            text = text.TrimEnd('\0');
            if (text.Length == 0)
                continue;
            bool isRelative = platform is 0x57327275 or 0x57693272;       // W2ru / Wi2r
            (isRelative ? relative : absolute).Add(text);
        }
        // The stored parent name comes last, as the fallback when no locator path resolves.
        return ImageChain.Candidates(path, relative.Concat(absolute).Append(name).ToArray());
    }

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length)
            return Array.Empty<byte>();
        int len = (int)Math.Min(count, Length - offset);
        var buffer = new byte[len];

        int at = 0;
        while (at < len)
        {
            long pos = offset + at;
            long block = pos / _blockSize;
            long within = pos % _blockSize;
            int chunk = (int)Math.Min(len - at, _blockSize - within);

            if (block >= _bat.Length || _bat[block] == 0xFFFFFFFF)
            {
                // A 0xFFFFFFFF entry marks a block that was never written to this file.
                ParentAt.Read(_parent, pos, buffer, at, chunk);   // unwritten here; zero with no parent
            }
            else if (_parent is null)
            {
                // A dynamic disk with no parent takes every sector of an allocated block from its
                // own data, so the bitmap is not consulted.
                FileAt.ReadInto(_file, (long)_bat[block] * 512 + _bitmapBytes + within, buffer, at, chunk);
            }
            else
            {
                // Differencing: each 512-byte sector says whether it is ours.
                ReadDifferencing(block, pos, within, buffer, at, chunk);
            }
            at += chunk;
        }
        return buffer;
    }

    /// <summary>
    /// Up to 256 block bitmaps are held at once.
    /// </summary>
    private readonly ChunkCache _bitmaps = new(256);

    private void ReadDifferencing(long block, long at, long within, byte[] buffer, int index, int count)
    {
        long blockAt = (long)_bat[block] * 512;
        // Keep each block's bitmap, so a reader asking section by section
        // reads it once per block rather than once per section.
        var bitmap = _bitmaps.GetOrAdd(block, _ => FileAt.Read(_file, blockAt, (int)_bitmapBytes));
        for (int done = 0; done < count; )
        {
            long sector = (within + done) / 512;
            bool present = Present(bitmap, sector);
            // Copy the whole run of same-origin sectors at once.
            long edge = sector + 1;
            // Sectors in the run are compared against the first one, so each run comes from a
            // single source.
            while (edge * 512 < within + count && Present(bitmap, edge) == present)
                edge++;
            // The first run may start mid-sector, so its length is measured from the current byte
            // and not from a sector edge.
            int len = (int)Math.Min(count - done, edge * 512 - (within + done));
            if (present)
                FileAt.ReadInto(_file, blockAt + _bitmapBytes + within + done, buffer, index + done, len);
            else
                ParentAt.Read(_parent, at + done, buffer, index + done, len);
            done += len;
        }
    }

    private static bool Present(byte[] bitmap, long sector)
        => sector / 8 < bitmap.Length && (bitmap[sector / 8] & (0x80 >> (int)(sector % 8))) != 0;

    public void Dispose()
    {
        _file.Dispose();
        _parent?.Dispose();
    }

    private readonly FileStream _file;
    private readonly uint[] _bat;
    private readonly long _blockSize;
    private readonly long _bitmapBytes;
    private readonly IImageSource? _parent;
}
