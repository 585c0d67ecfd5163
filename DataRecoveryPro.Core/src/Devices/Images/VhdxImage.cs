using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// Hyper-V's disk. A VHDX — and any chain of them, since a differencing disk's parent can itself
/// be differencing.
///
///   - A block that is not present is answered from the parent.
///   - A block marked zero or unmapped reads as zeros.
///   - A partially present block is answered per sector from its chunk's sector bitmap: the sectors
///     it marks present come from the child, the rest from the parent. The bitmap is read once per
///     chunk and kept.
///
/// The parent locator's recorded paths are handed to the image chain, which looks for the parent by them.
/// </summary>
internal sealed class VhdxImage : IImageSource
{
    private const long MB = 1024 * 1024;

    // https://learn.microsoft.com/openspecs/windows_protocols/MS-VHDX/ — the block table and metadata
    // region ids, and the metadata item ids. The on-disk bytes are little-endian.
    private static readonly Guid BatRegion = new("2DC27766-F623-4200-9D64-115E9BFD4A08");
    private static readonly Guid MetadataRegion = new("8B7CA206-4790-4B9A-B8FE-575F050F886E");
    private static readonly Guid FileParameters = new("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
    private static readonly Guid VirtualDiskSize = new("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
    private static readonly Guid LogicalSectorSize = new("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");
    private static readonly Guid ParentLocator = new("A8D35F2D-B30B-454D-ABF7-D3D84834AB0C");

    private readonly FileStream _file;
    private readonly ulong[] _bat;                      // One per block, then the interleaved bitmap per chunk
    private readonly long _blockSize;
    private readonly long _chunkRatio;                  // Payload blocks per sector bitmap block
    private readonly long _sectorSize;
    private readonly ChunkCache _bitmaps = new(8);      // One megabyte each; each is consulted a sector at a time
    private readonly IImageSource? _parent;

    public long Length { get; }
    public string Format { get; }
    public bool HasParent { get; }

    public VhdxImage(string path, ImageChain chain)
    {
        _file = FileAt.OpenRead(path);
        try
        {
            // The region table, or its copy when the first is damaged.
            var regions = ReadRegions(192 * 1024) ?? ReadRegions(256 * 1024)
                ?? throw new InvalidDataException("The VHDX region tables are damaged.");
            if (!regions.TryGetValue(BatRegion, out var bat) || !regions.TryGetValue(MetadataRegion, out var metadataRegion))
            {
                throw new InvalidDataException("The VHDX does not list its block table and metadata.");
            }

            // The metadata table holds up to 2047 items; each one's data is found by its offset.
            var metadata = FileAt.Read(_file, metadataRegion.Offset, (int)Math.Min(metadataRegion.Length, MB));
            if (metadata.Length < 32 || !metadata.AsSpan(0, 8).SequenceEqual("metadata"u8))
            {
                throw new InvalidDataException("The VHDX metadata region is damaged.");
            }

            var itemCount = BinaryPrimitives.ReadUInt16LittleEndian(metadata.AsSpan(10));
            uint blockSize = 0;
            uint sectorSize = 512;
            ulong diskSize = 0;
            byte[]? locator = null;

            // The loop stops at whichever comes first, the stated count or the end of the bytes
            // read, so a count that is too large cannot run past the buffer.
            for (var i = 0; i < itemCount && 32 + (i + 1) * 32 <= metadata.Length; i++)
            {
                var entry = metadata.AsSpan(32 + i * 32, 32);
                var itemId = new Guid(entry[..16]);
                var itemOffset = (long)BinaryPrimitives.ReadUInt32LittleEndian(entry[16..]);
                var itemLength = (long)BinaryPrimitives.ReadUInt32LittleEndian(entry[20..]);
                // An item whose offset leaves fewer than 8 bytes is skipped, so the fixed-size
                // reads below stay in bounds. The fields that were not found keep their defaults.
                if (itemOffset + 8 > metadata.Length)
                {
                    continue;
                }

                if (itemId == FileParameters)
                {
                    blockSize = BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan((int)itemOffset));
                    // Bit 1 of the file parameters flags marks a differencing disk.
                    HasParent = (BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan((int)itemOffset + 4)) & 0x2) != 0;
                }
                else if (itemId == VirtualDiskSize)
                {
                    diskSize = BinaryPrimitives.ReadUInt64LittleEndian(metadata.AsSpan((int)itemOffset));
                }
                else if (itemId == LogicalSectorSize)
                {
                    sectorSize = BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan((int)itemOffset));
                }
                else if (itemId == ParentLocator)
                {
                    locator = metadata[(int)itemOffset..(int)Math.Min(metadata.Length, itemOffset + itemLength)];
                }
            }

            if (blockSize == 0 || diskSize == 0)
            {
                throw new InvalidDataException("The VHDX metadata gives no block size or disk size.");
            }

            _blockSize = blockSize;
            _sectorSize = sectorSize;
            // Capping at half of long.MaxValue keeps offset + count and other sums on Length from
            // overflowing.
            Length = (long)Math.Min(diskSize, (ulong)long.MaxValue / 2);
            // One chunk covers as many payload bytes as a one-megabyte bitmap can describe, a bit
            // per sector: 8M sectors times the sector size, divided among blocks. With 512-byte
            // sectors and 32 MB blocks that is 4 GB, or 128 blocks per chunk.
            _chunkRatio = (long)(8UL * 1024 * 1024 * sectorSize) / blockSize;
            // The ratio is checked as well because a block size larger than a chunk gives a ratio
            // of 0, which would divide by zero in Read.
            if (sectorSize is not (512 or 4096) || _chunkRatio <= 0)
            {
                throw new InvalidDataException("The VHDX metadata gives an impossible sector or block size.");
            }

            var batBytes = FileAt.Read(_file, bat.Offset, (int)Math.Min(bat.Length, int.MaxValue / 2));
            _bat = new ulong[batBytes.Length / 8];
            for (var e = 0; e < _bat.Length; e++)
            {
                _bat[e] = BinaryPrimitives.ReadUInt64LittleEndian(batBytes.AsSpan(e * 8));
            }

            if (HasParent)
            {
                var locals = locator is null ? new Dictionary<string, string>() : LocatorEntries(locator);
                // The first path recorded names the parent in messages. All three are passed on so
                // the chain can try each one.
                var relative = locals.GetValueOrDefault("relative_path")
                    ?? locals.GetValueOrDefault("absolute_win32_path") ?? locals.GetValueOrDefault("volume_path")
                    ?? "(not recorded)";
                _parent = chain.OpenParent(
                    "differencing VHDX (a Hyper-V checkpoint)", ImageChain.NameOf(relative),
                    ImageChain.Candidates(path, locals.GetValueOrDefault("relative_path"),
                        locals.GetValueOrDefault("absolute_win32_path"), locals.GetValueOrDefault("volume_path")));
                // A smaller parent is allowed; reads past its end come back as zeros, so the
                // mismatch is only logged.
                if (_parent.Length < Length)
                {
                    AuditLog.Warning("devices", $"The parent of '{path}' is smaller than it ({_parent.Length:N0} < {Length:N0} bytes); the rest reads as zeros.");
                }
            }

            Format = HasParent ? "VHDX (Differencing)" : "VHDX";
        }
        catch
        {
            // The constructor owns the stream until it returns, so any failure closes it before
            // rethrowing.
            _file.Dispose();
            throw;
        }
    }

    /// <summary>A parent locator item's entries, key to value, the keys compared without regard to case.</summary>
    internal static Dictionary<string, string> LocatorEntries(byte[] item)
    {
        var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (item.Length < 20)
        {
            return entries;
        }

        var count = BinaryPrimitives.ReadUInt16LittleEndian(item.AsSpan(18));
        // Each key-value entry is 12 bytes, after a 20-byte header whose count is stored at offset
        // 18.
        for (var i = 0; i < count && 20 + (i + 1) * 12 <= item.Length; i++)
        {
            var entry = item.AsSpan(20 + i * 12, 12);
            long k = BinaryPrimitives.ReadUInt32LittleEndian(entry);
            long v = BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
            var kl = BinaryPrimitives.ReadUInt16LittleEndian(entry[8..]);
            var vl = BinaryPrimitives.ReadUInt16LittleEndian(entry[10..]);
            if (k + kl <= item.Length && v + vl <= item.Length)
            {
                // Keys and values are UTF-16LE. A duplicate key keeps the last value, and trailing
                // NULs are trimmed from values.
                entries[Encoding.Unicode.GetString(item, (int)k, kl)] = Encoding.Unicode.GetString(item, (int)v, vl).TrimEnd('\0');
            }
        }

        return entries;
    }

    /// <summary>Guid → (offset, length), if a region table lies here; they are written twice.</summary>
    private Dictionary<Guid, (long Offset, long Length)>? ReadRegions(long at)
    {
        // The two copies of the region table lie at 192 KB and 256 KB and take 64 KB each.
        var table = FileAt.Read(_file, at, 64 * 1024);
        if (table.Length < 16 || !table.AsSpan(0, 4).SequenceEqual("regi"u8))
        {
            return null;
        }

        var count = (int)BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(8));
        var regions = new Dictionary<Guid, (long, long)>();
        for (var i = 0; i < count && 16 + (i + 1) * 32 <= table.Length; i++)
        {
            var entry = table.AsSpan(16 + i * 32, 32);
            regions[new Guid(entry[..16])] =
                ((long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(entry[16..]), long.MaxValue), BinaryPrimitives.ReadUInt32LittleEndian(entry[24..]));
        }

        return regions;
    }

    public byte[] Read(long offset, int count)
    {
        // An offset at or past Length, or a count that is not positive, gives an empty array
        // rather than an error.
        if (offset < 0 || count <= 0 || offset >= Length)
        {
            return [];
        }

        // A read that runs past the disk's end is cut short, so the result can hold fewer bytes
        // than were asked for.
        var length = (int)Math.Min(count, Length - offset);
        var buffer = new byte[length];

        for (var done = 0; done < length;)
        {
            var at = offset + done;
            var block = at / _blockSize;
            var within = at % _blockSize;
            // Each pass stays inside one payload block, because the next block can have a
            // different table entry.
            var take = (int)Math.Min(length - done, _blockSize - within);

            // The block table interleaves one sector bitmap entry after every _chunkRatio payload
            // entries, so a payload block's index is shifted by the number of whole chunks before
            // it. With 512-byte sectors and 32 MB blocks the ratio is 128, so block 300 sits at
            // entry 302.
            var bat = block + block / _chunkRatio;
            var entry = (ulong)(bat < _bat.Length ? (long)_bat[bat] : 0);
            // The low three bits give the payload block state. An entry past the end of the table
            // reads as 0, the not-present state, so the parent answers it.
            var state = entry & 0x7;

            // When there is no parent, ParentAt is given null; the states not named in these
            // branches leave the buffer's zeros in place.
            if (state is (ulong)PayloadBlockState.NotPresent or (ulong)PayloadBlockState.Undefined)
            {
                ParentAt.Read(_parent, at, buffer, done, take);                         // Not held here — the parent answers
            }
            else if (state == (ulong)PayloadBlockState.FullyPresent)
            {
                FileAt.ReadInto(_file, BlockAt(entry) + within, buffer, done, take);
            }
            else if (state == (ulong)PayloadBlockState.PartiallyPresent)
            {
                if (_parent is null)
                {
                    // With no parent there is nothing else to read from, so the whole block is
                    // read from the file without checking the bitmap.
                    FileAt.ReadInto(_file, BlockAt(entry) + within, buffer, done, take);            // No parent, so nothing to fall back on
                }
                else
                {
                    ReadPartial(block, entry, at, within, buffer, done, take);
                }
            }

            done += take;
        }

        return buffer;
    }

    /// <summary>
    /// The file offset sits in the entry's upper 44 bits as a count of megabytes, and the low bits
    /// hold the state. The cap keeps the product within a long.
    /// </summary>
    private static long BlockAt(ulong entry) => (long)Math.Min(entry >> 20, 0x7FF_FFFF_FFFF) * MB;

    /// <summary>
    /// A payload block some of whose sectors the child no longer holds, named by its bitmap entry:
    /// every maximal run the bitmap calls present comes from the child, every run it calls absent
    /// from the parent — whole, in as few reads as the bitmap allows, which for the usual consecutive
    /// chunks of sectors is two.
    /// </summary>
    private void ReadPartial(long block, ulong entry, long at, long within, byte[] buffer, int index, int count)
    {
        var chunk = block / _chunkRatio;
        // Each chunk takes _chunkRatio + 1 table entries, so chunk 2 with a ratio of 128 has its
        // bitmap at entry 2 * 129 + 128 = 386.
        var bitmapIndex = chunk * (_chunkRatio + 1) + _chunkRatio;                      // Each chunk's bitmap block follows its payload blocks
        var bitmapEntry = (ulong)(bitmapIndex < _bat.Length ? (long)_bat[bitmapIndex] : 0);
        // A chunk whose bitmap block is not fully present gets an empty bitmap, which Present
        // reports as absent throughout. Only bitmaps actually read go into the cache.
        var bitmap = (bitmapEntry & 0x7) == (ulong)PayloadBlockState.FullyPresent
            ? _bitmaps.GetOrAdd(chunk, _ => FileAt.Read(_file, BlockAt(bitmapEntry), (int)MB))
            : [];                                                                        // All sectors absent — every sector from the parent

        // The bitmap numbers sectors across the whole chunk, so this block's sectors start after
        // those of the earlier blocks in its chunk. Block 130 with a ratio of 128 and 65536
        // sectors per block starts at bitmap sector 2 * 65536.
        var first = block % _chunkRatio * (_blockSize / _sectorSize);                   // The first sector this block holds
        for (var done = 0; done < count;)
        {
            var sector = first + (within + done) / _sectorSize;
            var present = Present(bitmap, sector);
            var end = sector + 1;
            // The run grows while the next sector has the same state and still lies inside the
            // requested range; it stops at the first change so each run is read from a single
            // source in one call.
            while ((end - first) * _sectorSize < within + count && Present(bitmap, end) == present)
            {
                end++;
            }

            // The run may end past the requested range or begin before the current position, so
            // the length is clipped to what is still asked for and measured from within + done.
            var take = (int)Math.Min(count - done, (end - first) * _sectorSize - (within + done));
            if (present)
            {
                FileAt.ReadInto(_file, BlockAt(entry) + within + done, buffer, index + done, take);
            }
            else
            {
                ParentAt.Read(_parent, at + done, buffer, index + done, take);
            }

            done += take;
        }
    }

    /// <summary>A bitmap asked of past its end is entirely absent — a sector is only there if its bit is.</summary>
    private static bool Present(byte[] bitmap, long sector) => sector / 8 < bitmap.Length && (bitmap[sector / 8] & (1 << (int)(sector % 8))) != 0;

    public void Dispose()
    {
        _file.Dispose();
        // The parent belongs to this image and is disposed with it, and in turn disposes its own
        // parent further up the chain.
        _parent?.Dispose();
    }
}
