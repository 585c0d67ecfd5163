using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Tests.Licensing;

/// <summary>A folder under the temp folder, removed with everything in it when disposed.</summary>
internal sealed class ScratchFolder : IDisposable
{
    public ScratchFolder()
    {
        // The "N" format gives 32 hex digits with no dashes. Each instance gets its own folder, so
        // test classes never share one.
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "drp-licensing-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        // An IOException, such as a file still held open, is swallowed so teardown never fails a
        // test. The folder may then be left behind.
        try { Directory.Delete(Path, recursive: true); }
        catch (IOException) { }
    }
}

/// <summary>A drive made of bytes the test writes, read the way a drive is.</summary>
internal sealed class BytesDrive(byte[] bytes, string name = "test-drive") : ISectorReader
{
    public int SectorSize => 512;
    public long Length => bytes.Length;
    public string DevicePath => name;

    public byte[] Read(long offset, int count)
    {
        // A negative or past-the-end offset, or a count of zero or less, gives an empty array
        // instead of throwing.
        if (offset < 0 || offset >= bytes.Length || count <= 0) return [];
        // A read past the end is cut short: offset 1000 with count 512 on 1200 bytes gives 200
        // bytes.
        return bytes.AsSpan((int)offset, (int)Math.Min(count, bytes.Length - offset)).ToArray();
    }
}

/// <summary>
/// Writes a binary property list from strings, 64-bit integers, byte arrays, UIDs, arrays and
/// dictionaries, as the phone writes the per-file records of its backup list.
/// </summary>
internal static class BinaryPlist
{
    public readonly record struct Uid(byte Value);

    public static byte[] Write(object root)
    {
        var objects = new List<byte[]>();
        int Add(object value)
        {
            var index = objects.Count;
            // The slot is reserved before any children are added. The root therefore always gets
            // index 0, which the trailer's top-object field, left at zero, relies on.
            objects.Add([]);
            var o = new List<byte>();
            switch (value)
            {
                case string s:
                    o.AddRange(Marker(0x5, s.Length)); o.AddRange(System.Text.Encoding.ASCII.GetBytes(s)); break;
                case long n:
                    // Marker 0x13 is an 8-byte integer, stored big-endian. BitConverter gives
                    // machine order, so the reversal yields big-endian only on a little-endian
                    // machine.
                    o.Add(0x13); o.AddRange(BitConverter.GetBytes(n).Reverse()); break;
                case byte[] data:
                    o.AddRange(Marker(0x4, data.Length)); o.AddRange(data); break;
                case Uid uid:
                    // A UID marker with a low nibble of 0 is followed by one byte.
                    o.Add(0x80); o.Add(uid.Value); break;
                case IList<object> list:
                {
                    var refs = list.Select(Add).ToList();
                    // References are written one byte each, matching the trailer's ref size of 1.
                    // That caps a plist at 256 objects.
                    o.AddRange(Marker(0xA, refs.Count)); o.AddRange(refs.Select(r => (byte)r)); break;
                }
                case IDictionary<string, object> dict:
                {
                    // All key references come before all value references, as the format lays out
                    // a dictionary.
                    var keys = dict.Keys.Select(k => Add(k)).ToList();
                    var values = dict.Values.Select(Add).ToList();
                    o.AddRange(Marker(0xD, keys.Count)); o.AddRange(keys.Select(r => (byte)r)); o.AddRange(values.Select(r => (byte)r)); break;
                }
                default: throw new ArgumentException("Not written here: " + value.GetType());
            }
            objects[index] = o.ToArray();
            return index;
        }

        Add(root);
        var file = new List<byte>("bplist00"u8.ToArray());
        var offsets = new List<int>();
        foreach (var o in objects) { offsets.Add(file.Count); file.AddRange(o); }
        var table = file.Count;
        // Offsets are two bytes each, big-endian, so the objects must end before byte 65536.
        foreach (var at in offsets) { file.Add((byte)(at >> 8)); file.Add((byte)at); }
        var trailer = new byte[32];
        // Offset size is 2 and ref size is 1. The object count goes at 8, the top object at 16
        // (left 0, the root) and the table's start at 24.
        trailer[6] = 2; trailer[7] = 1;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(trailer.AsSpan(8), (ulong)objects.Count);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(trailer.AsSpan(24), (ulong)table);
        file.AddRange(trailer);
        return file.ToArray();
    }

    private static byte[] Marker(int type, int count) =>
        count < 15 ? [(byte)(type << 4 | count)] : [(byte)(type << 4 | 0xF), 0x10, (byte)count];
}

/// <summary>Reports on the calling thread, so a test sees every report before the call returns.</summary>
internal sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
