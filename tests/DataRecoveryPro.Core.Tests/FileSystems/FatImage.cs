using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Tests.FileSystems;

/// <summary>
/// A small FAT12 volume built byte by byte: 512-byte sectors, one sector per cluster, two FATs,
/// a 64-entry root folder. Files are laid out cluster after cluster; a deleted file keeps its
/// entry (first byte 0xE5) and content, and its chain is cleared from the FAT, as Windows leaves it.
/// </summary>
internal sealed class FatImage
{
    private const int Sector = 512;
    private const int TotalSectors = 512;
    private const int FatSectors = 2;
    private const int RootSectors = 4;
    private const int FirstData = 1 + 2 * FatSectors + RootSectors;

    private readonly byte[] _image = new byte[TotalSectors * Sector];
    private readonly ushort[] _fat = new ushort[TotalSectors];
    private int _nextCluster = 2;

    public FatImage()
    {
        var boot = _image.AsSpan(0, Sector);
        boot[0] = 0xEB; boot[1] = 0x3C; boot[2] = 0x90;
        Encoding.ASCII.GetBytes("MSDOS5.0").CopyTo(boot[3..]);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[11..], Sector);
        boot[13] = 1;                                        // sectors per cluster
        BinaryPrimitives.WriteUInt16LittleEndian(boot[14..], 1);   // reserved sectors
        boot[16] = 2;                                        // FATs
        BinaryPrimitives.WriteUInt16LittleEndian(boot[17..], RootSectors * Sector / 32);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[19..], TotalSectors);
        boot[21] = 0xF8;
        BinaryPrimitives.WriteUInt16LittleEndian(boot[22..], FatSectors);
        boot[38] = 0x29;
        Encoding.ASCII.GetBytes("TESTVOLUME FAT12   ").CopyTo(boot[43..]);
        boot[510] = 0x55; boot[511] = 0xAA;
        _fat[0] = 0xFF8; _fat[1] = 0xFFF;
    }

    /// <summary>Adds a file (or, with <paramref name="content"/> null, an empty folder) and returns its first cluster.</summary>
    public int Add(int? folderCluster, string shortName, byte[]? content, bool deleted = false, bool directory = false)
    {
        int clusters = directory ? 1 : Math.Max(1, (content!.Length + Sector - 1) / Sector);
        int first = _nextCluster;
        _nextCluster += clusters;
        if (directory) Array.Clear(_image, Offset(first), Sector);
        else content!.CopyTo(_image, Offset(first));
        if (!deleted)
            for (int c = first; c < first + clusters; c++) _fat[c] = (ushort)(c == first + clusters - 1 ? 0xFFF : c + 1);

        var entry = new byte[32];
        Encoding.ASCII.GetBytes(shortName.PadRight(11)).CopyTo(entry, 0);
        if (deleted) entry[0] = 0xE5;
        entry[11] = (byte)(directory ? 0x10 : 0x20);
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(22), 12 << 11);                 // 12:00
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(24), (44 << 9) | (3 << 5) | 14); // 2024-03-14
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(26), (ushort)first);
        BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(28), directory ? 0u : (uint)content!.Length);
        int folder = folderCluster is { } f ? Offset(f) : (1 + 2 * FatSectors) * Sector;
        int limit = folderCluster is null ? RootSectors * Sector : Sector;
        for (int at = folder; at < folder + limit; at += 32)
        {
            if (_image[at] != 0) continue;
            entry.CopyTo(_image, at);
            return first;
        }
        throw new InvalidOperationException("The folder is full.");
    }

    /// <summary>The finished image, both FATs written.</summary>
    public byte[] Build()
    {
        var table = new byte[FatSectors * Sector];
        for (int n = 0; n < _fat.Length && n * 3 / 2 + 1 < table.Length; n++)
        {
            int at = n * 3 / 2, v = _fat[n];
            if (n % 2 == 0) { table[at] = (byte)v; table[at + 1] = (byte)((table[at + 1] & 0xF0) | (v >> 8)); }
            else { table[at] = (byte)((table[at] & 0x0F) | ((v & 0xF) << 4)); table[at + 1] = (byte)(v >> 4); }
        }
        table.CopyTo(_image, Sector);
        table.CopyTo(_image, Sector + FatSectors * Sector);
        return (byte[])_image.Clone();
    }

    private static int Offset(int cluster) => (FirstData + cluster - 2) * Sector;
}
