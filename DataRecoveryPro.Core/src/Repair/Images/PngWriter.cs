using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using DataRecoveryPro.Core.Cloning;

namespace DataRecoveryPro.Core.Repair.Images;

/// <summary>
/// A PNG is an 8-byte signature, then <4-byte BE length><4-byte type><data><4-byte CRC over type+data> chunks,
/// IDAT carrying a zlib stream of scanlines, each a filter byte then the row, IEND empty. The encoder stores row 0
/// unfiltered and filters every later row with PNG "Up" (difference from the row above), which on smooth images
/// compresses better than storing raw. The zlib stream is split over IDAT chunks of at most 256 KB, each with its own CRC.
/// </summary>
internal static class PngWriter
{
    private const int MaxIdatData = 256 * 1024;

    public static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    public static byte[] End => Chunk("IEND", default);

    public static byte[] Chunk(string type, ReadOnlySpan<byte> data)
    {
        // The 12 extra bytes are the length, type and CRC fields, 4 bytes each.
        var ch = new byte[12 + data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(ch, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, ch, 4);
        data.CopyTo(ch.AsSpan(8));
        // The CRC spans the type and data but not the length field, so it starts at offset 4.
        BinaryPrimitives.WriteUInt32BigEndian(ch.AsSpan(8 + data.Length), Crc32.Compute(ch.AsSpan(4, 4 + data.Length)));
        return ch;
    }

    /// <summary>
    /// at is the chunk's first byte. Skipping 4 passes the length field, and length + 4 covers type
    /// plus data. A 13-byte chunk at 8 hashes bytes 12 to 28.
    /// </summary>
    public static uint ChunkCrc(byte[] png, long at, long length) => Crc32.Compute(png.AsSpan((int)at + 4, (int)length + 4));

    public static byte[] Ihdr(int width, int height, int bitDepth, int colorType, int interlace)
    {
        var h = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(h, width);
        BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(4), height);
        // Bytes 10 and 11 stay 0, the only compression and filter methods PNG defines.
        h[8] = (byte)bitDepth; h[9] = (byte)colorType; h[12] = (byte)interlace;
        return Chunk("IHDR", h);
    }

    /// <summary>A zlib stream (header + deflate + Adler-32) of <paramref name="raw"/>.</summary>
    public static byte[] Zlib(ReadOnlySpan<byte> raw, CompressionLevel level = CompressionLevel.Optimal)
    {
        using var ms = new MemoryStream();
        // Disposing the ZLibStream flushes it and writes the Adler-32 trailer before ToArray.
        // leaveOpen keeps ms readable.
        using (var z = new ZLibStream(ms, level, leaveOpen: true)) z.Write(raw);
        return ms.ToArray();
    }

    /// <summary>PNG IDAT chunks: the zlib stream sliced at <see cref="MaxIdatData"/> bytes per chunk, each carrying its
    /// own CRC.</summary>
    public static byte[] Idat(byte[] zlib)
    {
        using var ms = new MemoryStream();
        // For example, a 614400-byte stream becomes chunks of 262144, 262144 and 90112 bytes.
        for (int i = 0; i < zlib.Length; i += MaxIdatData)
            ms.Write(Chunk("IDAT", zlib.AsSpan(i, Math.Min(MaxIdatData, zlib.Length - i))));
        if (zlib.Length == 0) ms.Write(Chunk("IDAT", [])); // a valid PNG always has one, even on an empty zlib stream
        return ms.ToArray();
    }

    /// <summary>Builds an 8-bit PNG from raw channel-interleaved pixel rows: row 0 unfiltered, later rows Up-filtered,
    /// deflate, then the signature/IHDR/IDAT/IEND chunks.</summary>
    public static byte[] Encode(int width, int height, int channels, ReadOnlySpan<byte> pixels)
    {
        // These are PNG color types: 0 gray, 4 gray+alpha, 2 RGB, and 6 RGBA for any other count.
        int ct = channels switch { 1 => 0, 2 => 4, 3 => 2, _ => 6 };
        int rowBytes = width * channels;
        var raw = new byte[(long)height * (rowBytes + 1)];
        for (int y = 0; y < height; y++)
        {
            int o = y * (rowBytes + 1);
            raw[o] = y == 0 ? (byte)0 : (byte)2; // row 0 Filter.None has nothing above to subtract; rows 1+ Filter.Up
            // pixels must hold height * rowBytes bytes, or Slice throws.
            var row = pixels.Slice(y * rowBytes, rowBytes);
            if (y == 0) row.CopyTo(raw.AsSpan(o + 1));
            else
            {
                var prev = pixels.Slice((y - 1) * rowBytes, rowBytes);
                // Byte subtraction wraps mod 256, as the Up filter requires. For example, 5 − 250
                // stores 11, and a decoder adds 250 back to recover 5.
                for (int i = 0; i < rowBytes; i++) raw[o + 1 + i] = unchecked((byte)(row[i] - prev[i]));
            }
        }
        using var ms = new MemoryStream();
        ms.Write(Signature); ms.Write(Ihdr(width, height, 8, ct, 0)); ms.Write(Idat(Zlib(raw))); ms.Write(End);
        return ms.ToArray();
    }

    /// <summary>Inflates a zlib stream, stopping once <paramref name="cap"/> bytes have come out. If nothing inflates,
    /// the bytes after the 2-byte header are retried as bare deflate.</summary>
    public static byte[] Inflate(ReadOnlySpan<byte> zlib, long cap)
    {
        var raw = InflateWith(zlib.ToArray(), cap, raw: false);
        if (raw.Length == 0 && zlib.Length > 2) raw = InflateWith(zlib.Slice(2).ToArray(), cap, raw: true);  // some encoders emit bare deflate inside a zlib container
        return raw;
    }

    // A damaged stream yields whatever inflated before the error; a stream that is truly broken inflates to nothing,
    // which this reports as "no pixels."
    private static byte[] InflateWith(byte[] data, long cap, bool raw)
    {
        using var outMs = new MemoryStream();
        var buf = new byte[8192];
        try
        {
            using var src = new MemoryStream(data, writable: false);
            using Stream d = raw ? new DeflateStream(src, CompressionMode.Decompress) : new ZLibStream(src, CompressionMode.Decompress);
            while (outMs.Length < cap)
            {
                // Each read is capped at the remaining budget, so output never exceeds cap. A cap
                // of zero or less yields nothing.
                int n = d.Read(buf, 0, (int)Math.Min(buf.Length, cap - outMs.Length));
                if (n == 0) break;
                outMs.Write(buf, 0, n);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException) { } // ran out of bytes mid-block
        return outMs.ToArray();
    }
}
