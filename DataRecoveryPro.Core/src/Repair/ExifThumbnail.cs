/*
 * Walks a JPEG's marker segments from the start-of-image marker, stopping at the scan or
 * end-of-image marker, and looks for an APP1 segment that carries the Exif header. For that
 * segment it first follows the TIFF structure to the second image file directory and reads the
 * thumbnail offset and length tags. When that fails, it searches the segment bytes for a
 * start-of-image and end-of-image pair. The result is an offset from the start of the input plus a
 * byte length, or null. Read16 and Read32 limit every read to the segment end and return -1
 * instead of throwing.
 */
using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Locates the small picture a camera keeps inside the Exif segment.
/// </summary>
internal static class ExifThumbnail
{
    /// <summary>
    /// The returned offset counts bytes from the start of data, not from the segment or the TIFF
    /// header.
    /// </summary>
    public static (int Offset, int Length)? Find(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return null;

        int at = 2;
        // The loop ends as soon as the byte at at is not 0xFF, so stray bytes between segments end
        // the search.
        while (at + 4 <= data.Length && data[at] == 0xFF)
        {
            byte marker = data[at + 1];
            // Repeated 0xFF is fill before a marker, so step one byte and look again.
            if (marker == 0xFF) { at++; continue; }
            // Past a scan start or end-of-image marker, no more length-prefixed segments follow.
            if (marker is 0xD9 or 0xDA) break;

            // The length counts its own two bytes but not the marker; for example, FF E1 00 10
            // gives a segment ending 2 + 16 bytes after at.
            int length = BinaryPrimitives.ReadUInt16BigEndian(data[(at + 2)..]);
            if (length < 2 || at + 2 + length > data.Length) break;
            int segmentEnd = at + 2 + length;

            // The TIFF header begins right after the six-byte Exif identifier, at at + 10.
            if (marker == 0xE1 && length > 16 && data.Slice(at + 4, 6).SequenceEqual("Exif\0\0"u8))
            {
                if (FromTiff(data, at + 10, segmentEnd) is { } tiffRange) return tiffRange;

                // Without usable IFD1 tags, search the segment for the thumbnail's own start and end markers.
                int tiff = at + 10;
                int found = data.Slice(tiff, segmentEnd - tiff).IndexOf(new ReadOnlySpan<byte>(new byte[] { 0xFF, 0xD8, 0xFF }));
                if (found >= 0)
                {
                    found += tiff;
                    int stop = data.Slice(found, segmentEnd - found).IndexOf(new ReadOnlySpan<byte>(new byte[] { 0xFF, 0xD9 }));
                    // stop is relative to found, so stop + 2 is the length up to and including the
                    // end marker.
                    if (stop > 0) return (found, stop + 2);
                }
            }

            at = segmentEnd;
        }

        return null;
    }

    /// <summary>Read IFD1, where EXIF keeps the embedded JPEG thumbnail.</summary>
    private static (int Offset, int Length)? FromTiff(ReadOnlySpan<byte> data, int tiff, int end)
    {
        // The TIFF header needs 8 bytes: the byte-order mark, a fixed number, then the first
        // directory offset.
        if (tiff + 8 > end) return null;
        bool little = data[tiff] == (byte)'I';
        if (!little && data[tiff] != (byte)'M') return null;

        // Directory offsets count from the start of the TIFF header, not from data.
        long first = Read32(data, end, little, tiff + 4);
        if (first < 8 || tiff + first + 2 > end) return null;

        int tags = Read16(data, end, little, tiff + (int)first);
        if (tags is < 0 or > 1000) return null;
        // Each entry is 12 bytes, and the four bytes after the last entry hold the offset of the
        // next directory.
        long next = Read32(data, end, little, tiff + (int)first + 2 + tags * 12);
        if (next <= 8 || tiff + next + 2 > end) return null;

        int second = tiff + (int)next;
        int entries = Read16(data, end, little, second);
        if (entries is < 0 or > 1000) return null;

        long offset = -1, length = -1;
        for (int i = 0; i < entries; i++)
        {
            int at = second + 2 + i * 12;
            // A tag missing from the directory leaves its variable at -1, which the check below
            // rejects.
            switch (Read16(data, end, little, at))
            {
                case 0x0201: offset = Read32(data, end, little, at + 8); break;
                case 0x0202: length = Read32(data, end, little, at + 8); break;
            }
        }

        // The thumbnail must be at least 128 bytes and must end inside the segment.
        if (offset <= 0 || length < 128 || tiff + offset + length > end) return null;

        int position = tiff + (int)offset;
        // The range counts only if it starts with a start-of-image marker.
        if (data[position] != 0xFF || data[position + 1] != 0xD8) return null;
        return (position, (int)length);
    }

    /// <summary>
    /// Returns -1 rather than throwing when the two bytes would run past end.
    /// </summary>
    private static int Read16(ReadOnlySpan<byte> data, int end, bool little, int at)
    {
        if (at < 0 || at + 2 > end) return -1;
        return little ? BinaryPrimitives.ReadUInt16LittleEndian(data[at..]) : BinaryPrimitives.ReadUInt16BigEndian(data[at..]);
    }

    private static long Read32(ReadOnlySpan<byte> data, int end, bool little, int at)
    {
        if (at < 0 || at + 4 > end) return -1;
        return little ? BinaryPrimitives.ReadUInt32LittleEndian(data[at..]) : BinaryPrimitives.ReadUInt32BigEndian(data[at..]);
    }
}
