/*
 * Lays out a version 3 compound file in memory. The local Chain function cuts stream data into
 * 64-byte mini sectors or 512-byte sectors, and its block lists and next-pointer tables grow in
 * step. The FAT, directory and mini FAT are then written into three reserved sectors, and a
 * 512-byte header goes in front. Sector numbers are indices into the sectors list, so sector n
 * lands at file offset 512 × (n + 1).
 */
using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Tests.Encryption;

/// <summary>
/// A version 3 compound file (512-byte sectors) built from named streams: streams under 4096
/// bytes go into the mini stream, as the format requires; larger ones into regular sectors.
/// </summary>
internal static class CompoundFileBuilder
{
    private const int Sector = 512, Mini = 64, Cutoff = 4096;
    /// <summary>
    /// End closes a chain, Free marks unused table slots and absent directory links, and FatMark
    /// flags the sector holding the FAT.
    /// </summary>
    private const uint End = 0xFFFFFFFE, Free = 0xFFFFFFFF, FatMark = 0xFFFFFFFD;

    public static byte[] Build(params (string Name, byte[] Data)[] streams)
    {
        var sectors = new List<byte[]>();
        var fat = new List<uint>();
        // Chain copies data into unit-sized blocks appended to into, and each block's table entry
        // names the next block's index, with End on the last one; it returns the first block's
        // index. Example: 100 bytes at unit 64 give two blocks, the second zero-padded past byte
        // 36, with entries first+1 and End. Empty data still takes one zero block.
        int Chain(byte[] data, int unit, List<byte[]> into, List<uint> table)
        {
            int first = into.Count, count = Math.Max(1, (data.Length + unit - 1) / unit);
            for (int i = 0; i < count; i++)
            {
                var block = new byte[unit];
                data.AsSpan(i * unit, Math.Min(unit, data.Length - i * unit)).CopyTo(block);
                into.Add(block);
                table.Add(i == count - 1 ? End : (uint)(into.Count));
            }
            return first;
        }

        // Sector 0 holds the FAT, sector 1 the directory, sector 2 the mini FAT.
        sectors.Add([]); fat.Add(FatMark);
        sectors.Add([]); fat.Add(End);
        sectors.Add([]); fat.Add(End);

        var miniSectors = new List<byte[]>();
        var miniFat = new List<uint>();
        var starts = new List<(int Start, int Size)>();
        foreach (var (_, data) in streams)
            starts.Add(data.Length < Cutoff
                ? (Chain(data, Mini, miniSectors, miniFat), data.Length)
                : (-1, data.Length));
        var miniStream = miniSectors.SelectMany(b => b).ToArray();
        // The joined mini sectors form the root entry's stream, chained through regular sectors;
        // with no small streams the start is End, cast to -2 here and back to End when written.
        int miniStart = miniStream.Length > 0 ? Chain(miniStream, Sector, sectors, fat) : unchecked((int)End);
        for (int i = 0; i < streams.Length; i++)
            if (starts[i].Start < 0) starts[i] = (Chain(streams[i].Data, Sector, sectors, fat), streams[i].Data.Length);

        // One sector holds four 128-byte entries, the root and at most three streams; the root's
        // child is entry 1, and each stream links to the next as its right sibling.
        var directory = new byte[Sector];
        Entry(directory, 0, "Root Entry", type: 5, child: 1, right: Free, start: (uint)miniStart, size: miniStream.Length);
        for (int i = 0; i < streams.Length; i++)
            Entry(directory, i + 1, streams[i].Name, type: 2, child: Free,
                right: i + 1 < streams.Length ? (uint)(i + 2) : Free, start: (uint)starts[i].Start, size: starts[i].Size);
        sectors[1] = directory;

        var miniTable = new byte[Sector];
        // The mini FAT and the FAT each get a single sector of 128 entries, with unused slots set
        // to Free.
        for (int i = 0; i < Sector / 4; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(miniTable.AsSpan(i * 4), i < miniFat.Count ? miniFat[i] : Free);
        sectors[2] = miniTable;

        var table = new byte[Sector];
        for (int i = 0; i < Sector / 4; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(i * 4), i < fat.Count ? fat[i] : Free);
        sectors[0] = table;

        var header = new byte[Sector];
        Convert.FromHexString("D0CF11E0A1B11AE1").CopyTo(header, 0);
        // Minor version 0x3E, major version 3 and the byte order mark, then sector shifts 9 and 6,
        // which give 2^9 = 512 and 2^6 = 64.
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(24), 0x3E);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(26), 3);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(28), 0xFFFE);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(30), 9);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(32), 6);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(44), 1);        // FAT sectors
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(48), 1);        // first directory sector
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(56), Cutoff);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(60), 2);        // first mini FAT sector
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(64), 1);        // mini FAT sectors
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(68), End);      // no DIFAT sectors
        // The header's 109 DIFAT slots list the FAT sectors: slot 0 names sector 0 and the rest
        // are Free.
        for (int i = 0; i < 109; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(76 + i * 4), i == 0 ? 0u : Free);

        return [.. header, .. sectors.SelectMany(s => s)];
    }

    private static void Entry(byte[] directory, int index, string name, byte type, uint child, uint right, uint start, long size)
    {
        var e = directory.AsSpan(index * 128, 128);
        // The name is stored as UTF-16 with its terminator counted in the length, so "Root Entry"
        // takes 22 bytes.
        var utf16 = Encoding.Unicode.GetBytes(name + "\0");
        utf16.CopyTo(e);
        BinaryPrimitives.WriteUInt16LittleEndian(e[64..], (ushort)utf16.Length);
        e[66] = type;
        e[67] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(e[68..], Free);
        BinaryPrimitives.WriteUInt32LittleEndian(e[72..], right);
        BinaryPrimitives.WriteUInt32LittleEndian(e[76..], child);
        BinaryPrimitives.WriteUInt32LittleEndian(e[116..], start);
        BinaryPrimitives.WriteUInt64LittleEndian(e[120..], (ulong)size);
    }
}
