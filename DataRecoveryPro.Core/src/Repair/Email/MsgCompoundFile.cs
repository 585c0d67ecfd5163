using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// Reading the compound file an Outlook .msg message is built on.
///
/// The file is a small file system: a header, a sector allocation table (FAT) that chains
/// every sector, a directory of named entries (the root entry, streams and storages) and a
/// second, smaller allocation scheme for streams under 4 kilobytes (the mini-FAT and the
/// mini-stream).  Everything is read defensively - the length counts from the header are not
/// all believed, every chain followed has a bound, and anything a damaged file turns out to
/// lack is reported rather than invented.
/// </summary>
internal sealed class MsgCompoundFile
{
    private const uint Free = unchecked((uint)-1);
    private const uint EndOfChain = unchecked((uint)-2);
    private const uint FatSect = unchecked((uint)-3);
    private const uint DifSect = unchecked((uint)-4);
    private const uint NoStream = unchecked((uint)-1);

    private const int MaxEntries = 100_000;

    private readonly byte[] _data;
    private readonly int _sectorSize;
    private readonly uint _miniCutoff;
    private uint[] _fat = [];
    private uint[] _miniFat = [];
    private byte[] _miniStream = [];

    public List<Entry> Entries { get; } = [];

    /// <summary>Parent entry index of every entry, -1 for an entry whose parent is lost.</summary>
    public int[] Parent { get; private set; } = [];
    public List<string> Problems { get; } = [];

    private MsgCompoundFile(byte[] data, int sectorSize, uint miniCutoff)
    {
        _data = data;
        _sectorSize = sectorSize;
        _miniCutoff = miniCutoff;
    }

    /// <summary>The number of whole sectors this file holds beyond its header.</summary>
    private int SectorCount => Math.Max(0, (_data.Length - _sectorSize) / _sectorSize);

    public static MsgCompoundFile? Open(byte[] data)
    {
        if (data.Length < 1024) return null;
        var signed = data.AsSpan(0, 8).SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
        var shift = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(30));
        // A shift outside 9 or 12 is accepted only when the signature is intact, and then 512-byte
        // sectors are assumed; without the signature, a bad shift means this is not a compound
        // file.
        if (shift is not (9 or 12))
        {
            if (!signed) return null;
            shift = 9;
        }

        var miniCutoff = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(56));
        // An implausible cutoff falls back to 4096, the usual small-stream limit.
        var file = new MsgCompoundFile(data, 1 << shift, miniCutoff is > 0 and <= 1_048_576 ? miniCutoff : 4096u);
        if (!signed) file.Problems.Add("its header signature is damaged");

        file.ReadFat();
        file.ReadDirectory();
        if (file.Entries.Count == 0) return null;
        if (file.Entries[0].Type != 5) file.Problems.Add("its root entry is damaged");

        var root = file.Entries[0];
        // The root entry's chain is the mini-stream; it must be read before ReadMiniFat and before
        // any entry below the cutoff is read.
        file._miniStream = file.ReadChain(root.Start, root.Size, intoMiniStream: false, out var rootComplete);
        if (!rootComplete) file.Problems.Add("its small-stream area is damaged");
        file.ReadMiniFat();
        file.BuildTree();
        return file;
    }

    /// <summary>A little-endian 32-bit value, all bits set when it lies past the end of the file.</summary>
    private uint U32(int at) => at + 4 <= _data.Length ? BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(at)) : uint.MaxValue;

    /// <summary>
    /// Sector n begins one sector past the header, so at 512 bytes sector 0 is at offset 512 and
    /// sector 3 at 2048; the product is taken in long and capped so a huge sector number cannot
    /// wrap to a negative offset.
    /// </summary>
    private int SectorOffset(uint sector) => (int)Math.Min(int.MaxValue, (sector + 1L) * _sectorSize);

    private void ReadFat()
    {
        var perSector = _sectorSize / 4;
        // The header's FAT sector count is capped by the sectors actually present, because it is
        // not trusted.
        var count = (int)Math.Min(U32(44), (uint)SectorCount);
        var sectors = new List<uint>(count);
        // The header itself lists the first 109 FAT sectors; only beyond those does the DIFAT
        // chain supply more.
        for (var i = 0; i < 109 && sectors.Count < count; i++) sectors.Add(U32(76 + i * 4));
        var difat = U32(68);
        var seen = new HashSet<uint>();
        while (sectors.Count < count && difat < SectorCount && seen.Add(difat))
        {
            var at = SectorOffset(difat);
            // The last slot of each DIFAT sector links to the next DIFAT sector, so only perSector
            // - 1 slots hold FAT sector numbers; the seen set stops a DIFAT loop.
            for (var i = 0; i < perSector - 1 && sectors.Count < count; i++) sectors.Add(U32(at + i * 4));
            difat = U32(at + (perSector - 1) * 4);
        }

        if (sectors.Count < count) Problems.Add("part of its sector table list is damaged");
        // The table is capped at one sector's worth beyond the sectors the file holds, so a bogus
        // FAT count cannot allocate a huge array.
        var fat = new uint[Math.Min((long)sectors.Count * perSector, SectorCount + perSector)];
        Array.Fill(fat, Free);
        for (var s = 0; s < sectors.Count; s++)
        {
            var sector = sectors[s];
            if (sector >= SectorCount) { Problems.Add("a sector of its sector table is missing"); continue; }
            var at = SectorOffset(sector);
            for (var i = 0; i < perSector && s * perSector + i < fat.Length; i++)
                fat[s * perSector + i] = U32(at + i * 4);
        }
        _fat = fat;
    }

    private void ReadDirectory()
    {
        var (sectors, complete) = Follow(U32(48), long.MaxValue, _fat, SectorCount, stopAtEnd: true);
        if (!complete) Problems.Add("its directory chain is damaged");
        foreach (var sector in sectors)
        {
            var at = SectorOffset(sector);
            for (var off = 0; off + 128 <= _sectorSize && at + off + 128 <= _data.Length && Entries.Count < MaxEntries; off += 128)
            {
                var e = at + off;
                var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(e + 64));
                var type = _data[e + 66];
                var name = nameLength is >= 2 and <= 64 && nameLength % 2 == 0
                    ? Encoding.Unicode.GetString(_data, e, nameLength - 2)
                    : string.Empty;
                // Files with 512-byte sectors keep only a 32-bit size, so the high half of the
                // size field is ignored for them.
                var size = _sectorSize == 512
                    ? U32(e + 120)
                    : (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(_data.AsSpan(e + 120)), long.MaxValue);
                // An entry with an unknown type or no readable name is kept as type 0, so index
                // positions stay aligned with the sibling and child links.
                Entries.Add(new Entry(Entries.Count, name,
                    type is 1 or 2 or 5 && name.Length > 0 ? type : 0,
                    U32(e + 68), U32(e + 72), U32(e + 76), U32(e + 116), size));
            }
        }
    }

    private void ReadMiniFat()
    {
        var first = U32(60);
        var count = U32(64);
        if (first >= SectorCount || count == 0) return;
        var read = ReadChain(first, Math.Min(count, SectorCount) * _sectorSize, intoMiniStream: false, out var complete);
        if (!complete) Problems.Add("its small-stream table is damaged");
        _miniFat = new uint[read.Length / 4];
        for (var i = 0; i < _miniFat.Length; i++) _miniFat[i] = BinaryPrimitives.ReadUInt32LittleEndian(read.AsSpan(i * 4));
    }

    /// <summary>All the units of a chain, up to a count the caller bounds it by.</summary>
    private (List<uint> Units, bool Complete) Follow(uint start, long size, uint[] table, int count,
        bool stopAtEnd = false, int unit = 0)
    {
        unit = unit == 0 ? _sectorSize : unit;
        // A stream chain is cut at its size, e.g. 1300 bytes in 512-byte sectors gives three
        // sectors; a directory chain has no size and runs until its end marker, bounded only by
        // the sector count.
        var nominal = stopAtEnd ? count : size == 0 ? 0 : (size + unit - 1) / unit;
        var result = new List<uint>();
        if (nominal <= 0) return (result, true);
        var complete = true;
        if (start >= count) return (result, false);
        var seen = new HashSet<uint>();
        var at = start;
        while (result.Count < nominal)
        {
            if (at >= count || !seen.Add(at))
            {
                if (stopAtEnd)
                {
                    // For a directory chain, reaching the end marker is the normal finish; any
                    // other out-of-range or repeated sector marks the chain as broken.
                    if (at == EndOfChain) break;
                    complete = false;
                    break;
                }
                complete = false;
                // A chain that breaks or loops is resumed at the next sector after the last one
                // read that has not been used yet, on the guess that a damaged file mostly stored
                // the stream in consecutive sectors.
                var resumeAt = result.Count == 0 ? start : result[^1] + 1;
                while (resumeAt < count && seen.Contains(resumeAt)) resumeAt++;
                if (resumeAt >= count) break;
                at = resumeAt;
                seen.Add(at);
            }
            result.Add(at);
            var next = at < (uint)table.Length ? table[at] : Free;
            if (next == EndOfChain && stopAtEnd) break;
            at = next;
        }
        return (result, complete);
    }

    /// <summary>The bytes of a chain, cut at a length, read from the sector or mini-sector format.</summary>
    private byte[] ReadChain(uint start, long size, bool intoMiniStream, out bool complete)
    {
        var unit = intoMiniStream ? 64 : _sectorSize;
        var available = intoMiniStream ? _miniStream.Length / 64 : SectorCount;
        // The requested size is cut to what the area can hold, so a damaged size field cannot make
        // the buffer larger than the file.
        var requested = size;
        size = Math.Min(size, (long)available * unit);
        if (size <= 0)
        {
            complete = requested == 0;
            return [];
        }
        var (units, chainComplete) = Follow(start, size, intoMiniStream ? _miniFat : _fat, available, unit: unit);
        complete = chainComplete;
        var data = new byte[size];
        long written = 0;
        foreach (var unit1 in units)
        {
            var take = (int)Math.Min(unit, size - written);
            if (take <= 0) break;
            if (intoMiniStream)
            {
                // A mini-sector past the end of the mini-stream gives a negative length here.
                Array.Copy(_miniStream, (long)unit1 * 64, data, written, Math.Min(take, _miniStream.Length - (long)unit1 * 64));
            }
            else
            {
                var at = SectorOffset(unit1);
                var copy = Math.Min(take, _data.Length - at);
                if (copy > 0) Array.Copy(_data, at, data, written, copy);
                // A sector cut off by the end of the file leaves zeros in the buffer and marks the
                // read incomplete.
                if (copy < take) complete = false;
            }
            written += take;
        }
        if (written < requested) complete = false;
        return data;
    }

    /// <summary>The bytes of one entry, for a storage ⇒ an empty result.</summary>
    public byte[] Read(Entry entry, out bool whole) =>
        ReadChain(entry.Start, entry.Size, entry.Size < _miniCutoff, out whole);

    /// <summary>
    /// Gives every reachable entry its parent.  The directory is a red-black tree - each
    /// entry's left sibling, right sibling and the first of its children, with the root
    /// entry's child rooting the files.  An entry the tree does not reach is placed under the
    /// storage that comes before it in the directory.
    /// </summary>
    private void BuildTree()
    {
        Parent = Enumerable.Repeat(-1, Entries.Count).ToArray();
        var reached = new bool[Entries.Count];
        reached[0] = true;
        var steps = 0;
        void Siblings(uint index, int parent, int depth)
        {
            var pending = new Stack<(uint, int)>();
            pending.Push((index, depth));
            // The step budget and the depth limit of 64 stop the walk on cyclic or very deep
            // sibling links; an entry already reached is reported rather than visited twice.
            while (pending.Count > 0 && steps++ < 400_000)
            {
                var (i, d) = pending.Pop();
                if (i == uint.MaxValue) continue;
                if (i >= Entries.Count || reached[i] || Entries[(int)i].Type == 0 || d > 64)
                {
                    Problems.Add("its directory tree is damaged");
                    continue;
                }
                reached[i] = true;
                Parent[i] = parent;
                var entry = Entries[(int)i];
                pending.Push((entry.Left, d + 1));
                pending.Push((entry.Right, d + 1));
                // Children are walked with a nested call so they get this entry as their parent,
                // while siblings share the parent passed in.
                if (entry.IsStorage && entry.Child != uint.MaxValue) Siblings(entry.Child, (int)i, d + 1);
            }
        }

        Siblings(Entries[0].Child, 0, 0);

        // Any entry the tree does not reach ends up under the last storage before it -
        // a recipient, attachment or named-property storage under the message above that storage.
        var lastStorage = 0;
        for (var i = 1; i < Entries.Count; i++)
        {
            var entry = Entries[i];
            if (entry.Type == 0) continue;
            if (!reached[i])
            {
                if (!Problems.Contains("its directory tree is damaged")) Problems.Add("its directory tree is damaged");
                // Recipient, attachment and named-property storages belong to a message, so an
                // orphan of that kind goes under the nearest enclosing embedded-message storage
                // rather than simply the previous storage.
                Parent[i] = entry.IsStorage && (entry.Name.StartsWith("__recip_", StringComparison.Ordinal) ||
                    entry.Name.StartsWith("__attach_", StringComparison.Ordinal) || entry.Name.StartsWith("__nameid_", StringComparison.Ordinal))
                    ? NearestMessage(lastStorage)
                    : lastStorage;
            }
            if (entry.IsStorage) lastStorage = i;
        }

        // Sorting and removing adjacent repeats leaves each problem listed once, however many
        // entries reported it.
        Problems.Sort(StringComparer.Ordinal);
        for (var i = Problems.Count - 1; i > 0; i--)
            if (Problems[i] == Problems[i - 1]) Problems.RemoveAt(i);
    }

    private int NearestMessage(int storage)
    {
        // Parent links are followed upward at most 64 times, and the search ends at the root,
        // which is returned when no embedded-message storage is found.
        for (int i = storage, steps = 0; i > 0 && steps < 64; i = Parent[i], steps++)
            if (Entries[i].Name.StartsWith("__substg1.0_3701000D", StringComparison.OrdinalIgnoreCase)) return i;
        return 0;
    }

    public IEnumerable<Entry> Children(int storage) =>
        Entries.Where(e => e.Type != 0 && e.Index != 0 && Parent[e.Index] == storage);

    public sealed record Entry(int Index, string Name, int Type, uint Left, uint Right, uint Child, uint Start, long Size)
    {
        public bool IsStorage => Type is 1 or 5;
        public bool IsStream => Type == 2;
    }
}
