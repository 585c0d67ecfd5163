/*
 * Parses a compound file held in memory. Open checks the header, gathers the FAT sector numbers
 * from the header and then the DIFAT chain, builds the FAT, and follows it to read the directory
 * into Entries. It then loads the root entry's mini stream and the mini FAT. Read looks a stream
 * up by name: it checks overrides added through WithStreams first, then reads from the mini stream
 * when the size is below the cutoff, and otherwise follows the FAT. Chain and MiniChain walk
 * sector links with a visited bitmap, so a looping chain still ends. Out-of-range reads during
 * parsing make Open return null.
 */
using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Preview;

/// <summary>
/// A reader for the Compound File Binary format — the sub-format that <c>.doc</c>,
/// <c>.xls</c>, <c>.ppt</c>, <c>.msg</c> and <c>.msi</c> are all wearing.
///
/// Nothing here is scanning heuristics. The header points at a FAT, the FAT points at a directory,
/// and the directory points at streams. We follow those pointers because the authoritative
/// answer is in a fixed place.
/// </summary>
public sealed class CompoundFile
{
    /// <summary>
    /// Parsing stops at sector values of EndOfChain or higher; Chain stops at FreeSector or at any
    /// index past the FAT.
    /// </summary>
    private const uint EndOfChain = 0xFFFFFFFE;
    private const uint FreeSector = 0xFFFFFFFF;

    private readonly byte[] _data;
    private readonly int _sectorSize;
    private readonly int _miniSectorSize;
    private readonly uint _miniCutoff;
    private readonly uint[] _fat;
    private readonly uint[] _miniFat;
    private readonly byte[] _miniStream;

    public IReadOnlyList<Entry> Entries { get; }

    private CompoundFile(byte[] data, int sectorShift, int miniShift, uint miniCutoff,
        uint[] fat, uint[] miniFat, List<Entry> entries, byte[] miniStream)
    {
        _data = data;
        // The sector shift is 9 or 12, giving 512 or 4096 bytes. Open always passes 6 for the mini
        // shift, so mini sectors are 64 bytes.
        _sectorSize = 1 << sectorShift;
        _miniSectorSize = 1 << miniShift;
        _miniCutoff = miniCutoff;
        _fat = fat;
        _miniFat = miniFat;
        Entries = entries;
        _miniStream = miniStream;
    }

    private static readonly byte[] Signature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

    public static bool LooksLikeOne(ReadOnlySpan<byte> data) =>
        data.Length >= 512 && data[..8].SequenceEqual(Signature);

    /// <summary>
    /// Returns null (never throws) if the bytes aren't a well-formed compound file.
    /// </summary>
    public static CompoundFile? Open(byte[] data)
    {
        if (!LooksLikeOne(data)) return null;

        try
        {
            var sectorShift = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(30));
            var miniShift = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(32));

            // 9 = version 3 (512-byte sectors), 12 = version 4 (4096-byte sectors).
            if ((sectorShift is not (9 or 12)) || miniShift != 6)
                return null;

            var sectorSize = 1 << sectorShift;
            // This is an upper bound used only for sanity checks. A 2048-byte file with 512-byte
            // sectors gives (2048 - 512) / 512 + 1 = 4.
            var sectorCount = (data.Length - 512L) / sectorSize + 1;

            var fatSectors = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(44));
            var firstDirSector = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(48));
            var miniCutoff = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(56));
            var firstMiniFatSector = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(60));
            var miniFatSectors = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(64));
            var firstDifatSector = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(68));

            // Rejects counts larger than the file could hold, which also bounds the gathering
            // loops below.
            if (fatSectors > sectorCount || miniFatSectors > sectorCount)
                return null;

            // The FAT sectors are listed in the header (109 of them) and then optionally through DIFAT.
            var fatSectorNumbers = new List<uint>();
            for (var i = 0; i < 109 && fatSectorNumbers.Count < fatSectors; i++)
            {
                var sector = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(76 + i * 4));
                if (sector >= EndOfChain) break;
                fatSectorNumbers.Add(sector);
            }

            var difat = firstDifatSector;
            // The guard caps the DIFAT walk at sectorCount hops, so a DIFAT chain that loops back
            // on itself still ends.
            for (var guard = 0; difat < EndOfChain && fatSectorNumbers.Count < fatSectors && guard < sectorCount; guard++)
            {
                var offset = Offset(difat, sectorSize);
                if (offset + sectorSize > data.Length) break;

                // Each DIFAT sector holds sectorSize / 4 - 1 FAT sector numbers (127 for 512-byte
                // sectors). Its last four bytes link to the next DIFAT sector, which is read
                // below.
                for (var i = 0; i < sectorSize / 4 - 1 && fatSectorNumbers.Count < fatSectors; i++)
                    fatSectorNumbers.Add(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)offset + i * 4)));

                difat = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)offset + sectorSize - 4));
            }

            var fat = new List<uint>();
            foreach (var sector in fatSectorNumbers)
            {
                var offset = Offset(sector, sectorSize);
                // FAT sectors that would lie past the end of the data are skipped rather than
                // failing the whole parse.
                if (offset < 0 || offset + sectorSize > data.Length) continue;

                for (var i = 0; i < sectorSize / 4; i++)
                    fat.Add(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)offset + i * 4)));
            }

            var fatArray = fat.ToArray();

            // Passing long.MaxValue means the directory length is limited only by its chain and by
            // Chain's clamp to the file length.
            var dirBytes = Chain(data, fatArray, firstDirSector, sectorSize, long.MaxValue);

            var entries = new List<Entry>();
            // Directory entries are 128 bytes each. The name is UTF-16 at offset 0, its byte
            // length is at 64, the type at 66, the start sector at 116 and the size at 120.
            for (var i = 0; i + 128 <= dirBytes.Length; i += 128)
            {
                var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(dirBytes.AsSpan(i + 64));
                var type = dirBytes[i + 66];
                if (type is not (1 or 2 or 5) || nameLength is < 2 or > 64) continue;

                // The name length counts the terminating null. For "Root Entry", nameLength is 22
                // and 20 bytes are decoded.
                var name = Encoding.Unicode.GetString(dirBytes, i, nameLength - 2);
                var start = BinaryPrimitives.ReadUInt32LittleEndian(dirBytes.AsSpan(i + 116));
                // Version 3 files read only the low 32 bits of the size field.
                var size = sectorShift == 9
                    ? BinaryPrimitives.ReadUInt32LittleEndian(dirBytes.AsSpan(i + 120))
                    : (long)BinaryPrimitives.ReadUInt64LittleEndian(dirBytes.AsSpan(i + 120));

                // A 64-bit size above long.MaxValue turns negative when cast, so it is rejected
                // here along with sizes beyond 64 times the file length.
                if (size < 0 || size > data.Length * 64L) continue;
                entries.Add(new Entry(name, type, start, size));
            }

            // The root entry's stream is the "mini stream" that every small stream lives inside.
            var root = entries.FirstOrDefault(e => e.Type == 5);
            // The mini stream itself is stored in regular sectors, so it is read through the FAT
            // starting at the root entry's start sector.
            var miniStream = root is null ? [] : Chain(data, fatArray, root.Start, sectorSize, root.Size);

            var miniFatBytes = Chain(data, fatArray, firstMiniFatSector, sectorSize, miniFatSectors * sectorSize);
            var miniFat = new uint[miniFatBytes.Length / 4];
            for (var i = 0; i < miniFat.Length; i++)
                miniFat[i] = BinaryPrimitives.ReadUInt32LittleEndian(miniFatBytes.AsSpan(i * 4));

            // A cutoff of 0 in the header is replaced with 4096.
            return new CompoundFile(data, sectorShift, miniShift,
                miniCutoff == 0 ? 4096 : miniCutoff, fatArray, miniFat, entries, miniStream);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a copy of this file in which the named streams read from the supplied bytes.
    /// </summary>
    public CompoundFile WithStreams(IReadOnlyDictionary<string, byte[]> replaced)
    {
        // MemberwiseClone is shallow: the copy shares _data, the FATs, the mini stream and Entries
        // with the original. Only _replaced differs between them.
        var copy = (CompoundFile)MemberwiseClone();
        copy._replaced =
            new Dictionary<string, byte[]>(replaced, StringComparer.OrdinalIgnoreCase);
        return copy;
    }

    private IReadOnlyDictionary<string, byte[]>? _replaced;

    /// <summary>Reads a named stream. Name comparison is case-insensitive, as the format requires.</summary>
    public byte[]? Read(string name, long maxBytes = 64 << 20)
    {
        // Replacements win even for names that have no directory entry, and they are cut to
        // maxBytes. The default maxBytes is 64 MiB.
        if (_replaced is not null && _replaced.TryGetValue(name, out var replacement))
            return replacement.Length <= maxBytes ? replacement
                                                 : replacement[..(int)maxBytes];

        // Only stream entries (type 2) can be read; storages and the root entry are never
        // returned.
        var entry = Entries.FirstOrDefault(e =>
            e.Type == 2 && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        if (entry is null) return null;

        var length = Math.Min(entry.Size, maxBytes);

        // With a 4096 cutoff, a 100-byte stream is read from the mini stream as a full 64-byte
        // mini sector followed by a 36-byte partial one.
        if (entry.Size < _miniCutoff)
            return MiniChain(entry.Start, length);

        return Chain(_data, _fat, entry.Start, _sectorSize, length);
    }

    /// <summary>
    /// Unlike Read, this matches entries of any type and ignores replaced streams.
    /// </summary>
    public bool Has(string name) => Entries.Any(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>File offset of a sector. Sector numbers are relative to the end of the 512-byte header.</summary>
    private static long Offset(uint sector, int sectorSize) => (sector + 1L) * sectorSize;

    /// <summary>
    /// The walk stops at an end or free marker, an index outside the FAT, a sector seen before, or
    /// a sector past the end of the file. The result can therefore be shorter than the requested
    /// size.
    /// </summary>
    private static byte[] Chain(byte[] data, uint[] fat, uint start, int sectorSize, long size)
    {
        using var output = new MemoryStream();
        var sector = start;
        // Clamping to data.Length keeps callers that pass long.MaxValue from reading more than the
        // file holds.
        var remaining = Math.Min(size, data.Length);

        var seen = new System.Collections.BitArray(fat.Length);
        while (sector < FreeSector && sector < fat.Length && output.Length < remaining && !seen[(int)sector])
        {
            seen[(int)sector] = true;

            var offset = Offset(sector, sectorSize);
            if (offset + sectorSize > data.Length) break;

            // The last sector is written only as far as the remaining byte count.
            output.Write(data, (int)offset, (int)Math.Min(sectorSize, remaining - output.Length));
            sector = fat[sector];
        }

        return output.ToArray();
    }

    private byte[] MiniChain(uint start, long size)
    {
        using var output = new MemoryStream();
        var sector = start;
        var seen = new System.Collections.BitArray(_miniFat.Length);

        while (sector < _miniFat.Length && output.Length < size && !seen[(int)sector])
        {
            seen[(int)sector] = true;

            // Mini sector numbers are offsets into _miniStream, not into the file; mini sector 3
            // starts at byte 192.
            var offset = sector * _miniSectorSize;
            if (offset + _miniSectorSize > _miniStream.Length) break;

            output.Write(_miniStream, (int)offset, (int)Math.Min(_miniSectorSize, size - output.Length));
            sector = _miniFat[sector];
        }

        return output.ToArray();
    }

    public sealed record Entry(string Name, int Type, uint Start, long Size);
}
