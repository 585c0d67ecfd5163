using ZstdSharp;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// Zstandard decoding (RFC 8878), for the compressed clusters of QCOW2 disks and the compressed
/// blocks of the file systems that use it. The decoding itself is the ZstdSharp package's.
/// </summary>
public static class Zstd
{
    /// <summary>
    /// The frames in <paramref name="source"/> decoded one after another, at most
    /// <paramref name="maxOutput"/> bytes; null when the data is not whole, valid Zstandard or
    /// would decode to more than that.
    /// </summary>
    public static byte[]? Decompress(ReadOnlySpan<byte> source, int maxOutput)
    {
        if (maxOutput < 0) return null;
        try
        {
            using var decompressor = new Decompressor();
            var output = new byte[maxOutput];
            return decompressor.TryUnwrap(source, output, out int produced) ? output[..produced] : null;
        }
        catch (ZstdException)
        {
            return null;
        }
    }
}
