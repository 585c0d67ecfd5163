using System.Globalization;
using System.Text.RegularExpressions;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// An Apple sparse bundle: a folder whose <c>Info.plist</c> gives the disk's size and band size,
/// and whose <c>bands</c> folder holds the disk in band-sized files named by their index in hex.
/// A band never written has no file and reads as zeros.
/// </summary>
internal sealed class SparseBundleImage : IImageSource
{
    private readonly string _bands;
    private readonly long _bandSize;
    private readonly Dictionary<long, FileStream?> _open = [];

    public SparseBundleImage(string bundle)
    {
        var plist = File.ReadAllText(Path.Combine(bundle, "Info.plist"));
        Length = Integer(plist, "size") ?? throw new InvalidDataException("The sparse bundle's Info.plist gives no size.");
        _bandSize = Integer(plist, "band-size") ?? throw new InvalidDataException("The sparse bundle's Info.plist gives no band size.");
        if (Length <= 0 || _bandSize <= 0) throw new InvalidDataException("The sparse bundle's size or band size is damaged.");
        _bands = Path.Combine(bundle, "bands");
    }

    public long Length { get; }
    public string Format => "Apple Sparse Bundle";

    /// <summary>The bundle folder <paramref name="folder"/> is, or null when it is not one.</summary>
    public static string? BundleFolder(string folder) =>
        File.Exists(Path.Combine(folder, "Info.plist")) && Directory.Exists(Path.Combine(folder, "bands"))
        && File.ReadAllText(Path.Combine(folder, "Info.plist")).Contains("sparsebundle", StringComparison.OrdinalIgnoreCase)
            ? folder : null;

    /// <summary>
    /// An encrypted bundle keeps its key blob in the <c>token</c> file, which then opens with the
    /// encrypted-disk magic.
    /// </summary>
    public static bool IsEncrypted(string bundle)
    {
        var token = Path.Combine(bundle, "token");
        if (!File.Exists(token)) return false;
        using var file = FileAt.OpenRead(token);
        var head = FileAt.Read(file, 0, 8);
        return head.AsSpan().SequenceEqual("encrcdsa"u8) || head.AsSpan().SequenceEqual("cdsaencr"u8);
    }

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length) return [];
        var result = new byte[(int)Math.Min(count, Length - offset)];
        int done = 0;
        while (done < result.Length)
        {
            long at = offset + done;
            long band = at / _bandSize;
            int n = (int)Math.Min(result.Length - done, _bandSize - at % _bandSize);
            // A band file shorter than the band, or none at all, leaves zeros in the rest.
            if (Band(band) is { } file) FileAt.ReadInto(file, at % _bandSize, result, done, n);
            done += n;
        }
        return result;
    }

    private FileStream? Band(long index)
    {
        lock (_open)
        {
            if (_open.TryGetValue(index, out var file)) return file;
            var path = Path.Combine(_bands, index.ToString("x", CultureInfo.InvariantCulture));
            file = File.Exists(path) ? FileAt.OpenRead(path) : null;
            _open[index] = file;
            return file;
        }
    }

    private static long? Integer(string plist, string key)
    {
        var match = Regex.Match(plist, "<key>" + Regex.Escape(key) + @"</key>\s*<integer>\s*(\d+)\s*</integer>");
        return match.Success && long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value : null;
    }

    public void Dispose()
    {
        lock (_open)
        {
            foreach (var file in _open.Values) file?.Dispose();
            _open.Clear();
        }
    }
}
