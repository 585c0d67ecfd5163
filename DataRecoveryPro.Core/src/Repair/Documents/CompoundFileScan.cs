using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Documents;

/// <summary>
/// Reader for the CFBF ("OLE2") containers that hold legacy Office files (.doc, .xls, .ppt),
/// built to tolerate damage. Where the header, the sector table or the directory cannot be
/// trusted, each is looked for by the signature the format gives it; stream chains are repaired
/// where a link breaks, and the Word, Excel and PowerPoint streams are checked by their content.
/// Every damage found is reported in <see cref="Problems"/>.
/// </summary>
internal sealed class CompoundFileScan
{
    public const uint Free = 0xFFFFFFFF, EndOfChain = 0xFFFFFFFE, FatSect = 0xFFFFFFFD, DifSect = 0xFFFFFFFC, NoStream = 0xFFFFFFFF;
    private static readonly byte[] Signature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
    private static readonly byte[] RootName = Encoding.Unicode.GetBytes("Root Entry\0");
    internal static readonly HashSet<string> TopLevelNames = new()
    {
        "WordDocument", "1Table", "0Table", "Data", "Workbook", "Book", "PowerPoint Document", "Current User",
        "Pictures", "\u0005SummaryInformation", "\u0005DocumentSummaryInformation", "\u0001CompObj", "ObjectPool",
        "Macros", "_VBA_PROJECT_CUR",
    };
    public const int MiniSectorSize = 64;
    public const long MiniCutoff = 4096;
    private const int MaxEntries = 65536;
    private const long MaxFatEntries = 16_777_216;

    public int SectorSize { get; private set; } = 512;
    public List<string> Problems { get; } = new();
    public List<CompoundEntry> Entries { get; } = new();

    private readonly byte[] _data;
    private readonly IReadOnlyList<(long At, int Length)> _unreadable;
    private ILookup<int, CompoundEntry> _children = Array.Empty<CompoundEntry>().ToLookup(e => e.Parent);
    private readonly System.Threading.CancellationToken _cancellation;
    private CompoundFileScan(byte[] data, IReadOnlyList<(long, int)> unreadable, System.Threading.CancellationToken cancellation)
    {
        _data = data; _unreadable = unreadable; _cancellation = cancellation;
    }
    public bool Signed { get; private set; }
    public bool HasDirectory => Entries.Count > 0;
    public IReadOnlyList<(long At, int Length)> Unreadable => _unreadable;
    // What was read, retained rather than re-read, so the bytes indexed are the bytes that were parsed.
    public byte[] Data => _data;
    public static CompoundFileScan Open(byte[] data, IReadOnlyList<(long, int)> unreadable,
        System.Threading.CancellationToken cancellation)
    {
        var s = new CompoundFileScan(data, unreadable, cancellation);
        if (data.Length < 512) return s;
        s.ReadHeader();
        s.ReadFat();
        if (!s.ReadDirectory()) return s;
        s.BuildTree();
        s.LocateStreams();
        // Drops later copies of the same message and keeps the first, so each kind of damage is
        // reported once and in the order it was found.
        for (var i = s.Problems.Count - 1; i >= 0; i--)
            if (s.Problems.IndexOf(s.Problems[i]) < i) s.Problems.RemoveAt(i);
        return s;
    }

    private uint U32(long at) => at < 0 || at + 4 > _data.Length ? uint.MaxValue : BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan((int)at));
    private ushort U16(long at) => at < 0 || at + 2 > _data.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan((int)at));
    /// <summary>
    /// Sector 0 begins right after the header, which takes one sector's worth of space, so sector 0
    /// at 512-byte sectors is offset 512 and sector 3 is offset 2048.
    /// </summary>
    public long OffsetOf(long sector) => (sector + 1) * SectorSize;
    private bool InFile(long sector) => sector >= 0 && sector < _fileSectors;

    private long _fileSectors;
    private long _limit;
    private long _work;

    private void ReadHeader()
    {
        Signed = _data.AsSpan(0, 8).SequenceEqual(Signature);
        var minor = U16(0x1A); var dll = U16(0x1C); var ss = U16(0x1E); var ms = U16(0x20);
        var clean = Signed && dll == 0xFFFE
            && ((minor == 3 && ss == 9) || (minor == 4 && ss == 12)) && ms == 6 && U32(0x38) == MiniCutoff;
        // Sector shift 9 or 12 is accepted with weaker evidence than a clean header needs: the
        // signature, the byte-order mark or a matching version is enough.
        var recognizable = ss is 9 or 12 && (Signed || dll == 0xFFFE || ((minor is 3 or 4) && ss is 9 or 12));
        if (recognizable) SectorSize = 1 << ss;
        else if (minor == 4 && Signed) SectorSize = 4096;
        else if (minor == 3 && Signed) SectorSize = 512;
        else SectorSize = SectorSizeFromEvidence();
        // The sectors that fit after the header, counting a partial last one: with 512-byte
        // sectors and 1300 bytes of data, (1300 - 512 + 511) / 512 = 2.
        _fileSectors = Math.Max(0, (_data.Length - SectorSize + SectorSize - 1) / SectorSize);
        if (!clean) Problems.Add("its header was damaged");
        // The chain walks share one budget, proportional to the sectors the file holds rather
        // than to any count the file records.
        _work = 8 * (_fileSectors + 1024) + 1_000_000;
    }

    /// <summary>
    /// When the header names no usable sector size: a root entry found at a 4096-aligned offset,
    /// with nothing but zeros in the rest of the first 4 KB sector, means 4096-byte sectors;
    /// anything else is taken as 512-byte sectors.
    /// </summary>
    private int SectorSizeFromEvidence()
    {
        var root = FindRootEntry(512);
        // Only a root entry at a 4096-aligned offset past the header, with bytes 512 to 4095 all
        // zero, means 4096-byte sectors, because a 4 KB header is padded with zeros after its
        // first 512 bytes.
        if (root >= MiniCutoff && root % MiniCutoff == 0 && _data.Length >= 4096
            && !_data.AsSpan(512, 3584).ContainsAnyExcept((byte)0))
            return 4096;
        return 512;
    }

    private bool[] _known = Array.Empty<bool>();
    // Sectors that hold the container's own structures: FAT and DIFAT sectors, directory sectors
    // and mini FAT sectors. A stream claiming one of them is impossible.
    private readonly HashSet<long> _structure = new();
    private readonly HashSet<long> _claimed = new();            // sectors any recovered stream holds
    private uint[] _fat = Array.Empty<uint>();

    private void ReadFat()
    {
        var perSector = SectorSize / 4;
        var numFat = U32(0x2C);
        var fatSectors = new List<long>();
        // Rejects a zero count, and a count so large that the table it names would exceed
        // MaxFatEntries, before the header's list is trusted.
        var enoughSectors = numFat > 0 && numFat <= MaxFatEntries / perSector;
        if (enoughSectors)
        {
            // The header itself holds the first 109 table sector numbers, starting at offset 0x4C.
            for (var i = 0; i < 109 && fatSectors.Count < numFat; i++) fatSectors.Add(U32(0x4C + i * 4));
            // DIFAT chain: each sector holds perSector-1 entries and a link.
            var next = U32(0x44);
            var visited = new HashSet<uint>();
            // The visited set stops a DIFAT chain that loops back on itself.
            while (fatSectors.Count < numFat && InFile(next) && visited.Add(next))
            {
                _structure.Add(next);
                var at = OffsetOf(next);
                for (var i = 0; i < perSector - 1 && fatSectors.Count < numFat; i++) fatSectors.Add(U32(at + i * 4));
                next = U32(at + (perSector - 1) * 4);
            }
            if (fatSectors.Count < numFat) Problems.Add("part of its sector table list was lost");
        }
        // The bound for LooksLikeFat is whichever is larger: the file's own sector count, or the
        // entries the named table sectors can hold.
        var fatCap = Math.Max(_fileSectors, (long)fatSectors.Count * perSector);
        // The sectors the header names are counted by whether the table marks them as FAT sectors.
        // When more of them are marked as something else, or none could be read, the table is
        // searched for by its own signature instead.
        var fromNamed = 0; var fromDirectory = 0;
        if (enoughSectors && fatSectors.Count > 0)
        {
            Load(fatSectors, fatCap);
            // A named sector that the table marks as FAT counts for the header; one marked as
            // anything else counts against it.
            foreach (var a in fatSectors) if (a < _known.Length && _known[a])
                if (_fat[a] == FatSect) fromNamed++; else fromDirectory++;
        }
        // Falls back to a signature search when the count was unusable, when most named sectors
        // are contradicted, or when no named sector passed as a table.
        if (!enoughSectors || fromDirectory > fromNamed || (fromNamed == 0 && !_known.AsSpan().Contains(true)))
        {
            var recovered = FatFromEvidence();
            if (recovered is not null)
            {
                // Reported only when the header named a table and the search found a different
                // one.
                if (enoughSectors && fatSectors.Count > 0 && !recovered.SequenceEqual(fatSectors))
                    Problems.Add("its header pointed to the wrong sector table");
                _structure.Clear();
                Load(recovered, Math.Max(_fileSectors, (long)recovered.Count * perSector));
            }
            else if (!enoughSectors || fromDirectory > fromNamed)
            {
                _structure.Clear();
                Array.Fill(_known, false);
            }
        }
        if (_known.Length > 0 && _known.AsSpan().Contains(false) && _fat.Length > 0)
        {
            // Checks only the first entry of each table sector, since Load marks a whole sector's
            // entries known or unknown together.
            for (var i = 0; i < _known.Length; i += perSector)
                if (!_known[i] && i < _fileSectors) { Problems.Add("part of its sector table was damaged"); break; }
        }
        if (_fat.Length == 0) Problems.Add("its sector table was lost");
        // Chain walks accept sector numbers up to the larger of the file's size and the table's
        // length.
        _limit = Math.Max(_fileSectors, _fat.Length);
    }

    private void Load(List<long> perFatSector, long bound)
    {
        var perSector = SectorSize / 4;
        // Sized by what the file can hold, not by the number of table sectors it records.
        var entries = Math.Min((long)perFatSector.Count * perSector, Math.Min(MaxFatEntries, _fileSectors * 4 + perSector));
        _fat = new uint[entries]; _known = new bool[entries];
        // Entries that stay unknown read as Free, and _known tells them apart from real Free
        // entries.
        Array.Fill(_fat, uint.MaxValue);
        for (var table = 0; table < perFatSector.Count; table++)
        {
            var sector = perFatSector[table];
            if ((long)table * perSector >= entries) break;
            if (InFile(sector) && OffsetOf(sector) + SectorSize <= _data.Length
                && LooksLikeFat(sector, bound))
            {
                _structure.Add(sector);
                var at = OffsetOf(sector);
                for (var i = 0; i < perSector && (long)table * perSector + i < entries; i++)
                { _fat[table * perSector + i] = U32(at + i * 4L); _known[table * perSector + i] = true; }
            }
        }
        // Named sectors are reserved as structure even when their contents failed the check, so no
        // stream is placed on them.
        foreach (var sector in perFatSector) if (InFile(sector)) _structure.Add(sector);
    }

    /// <summary>
    /// A genuine sector table points almost nowhere past the given bound, and at sector 0 at
    /// most once.
    /// </summary>
    private bool LooksLikeFat(long sector, long bound)
    {
        var perSector = SectorSize / 4;
        var offEnd = 0; var freeRun = 0;
        var at = OffsetOf(sector);
        for (var i = 0; i < perSector; i++)
        {
            var next = U32(at + i * 4L);
            // Markers such as Free, EndOfChain, FatSect and DifSect are not sector numbers and are
            // not counted.
            if (next >= DifSect) continue;
            if (next >= bound) offEnd++;
            else if (next == 0) freeRun++;
        }
        // Allows about 1 in 32 out-of-range entries (16 in a 512-byte sector), and at most one
        // link to sector 0, since only one chain can point to it.
        return offEnd <= perSector / 32 && freeRun <= 1;
    }

    /// <summary>
    /// Last recourse: find the table by its own signature. A FAT sector holds at least one
    /// FAT-sector marker (0xFFFFFFFD) among its entries, and the sectors found are accepted only
    /// when the table they form marks each of them as a FAT sector.
    /// </summary>
    private List<long>? FatFromEvidence()
    {
        var perSector = SectorSize / 4;
        var entryBound = _fileSectors * 4 + perSector;
        var found = new List<long>();
        for (long sector = 0; sector < _fileSectors && OffsetOf(sector) + SectorSize <= _data.Length; sector++)
        {
            if ((sector & 1023) == 0) _cancellation.ThrowIfCancellationRequested();
            if (!LooksLikeFat(sector, entryBound)) continue;
            var at = OffsetOf(sector);
            var hasDescriptor = false; var used = 0;
            for (var i = 0; i < perSector; i++)
            {
                var v = U32(at + i * 4L);
                if (v == FatSect) hasDescriptor = true;
                if (v != uint.MaxValue) used++;
            }
            // Needs two used entries so that a mostly Free sector with one stray 0xFFFFFFFD does
            // not count.
            if (hasDescriptor && used >= 2) found.Add(sector);
        }
        // Over 100,000 candidates is taken as noise rather than a table.
        if (found.Count == 0 || found.Count > 100_000) return null;
        foreach (var sector in found)
        {
            // The found list is taken as the table in order: table sector k covers entries
            // k*perSector onwards, so each found sector's own entry must read FatSect.
            var next = sector / perSector;
            if (next >= found.Count || U32(OffsetOf(found[(int)next]) + (sector % perSector) * 4L) != FatSect)
                return null; // not a self-consistent table
        }
        return found;
    }

    private bool IsRootEntryAt(long at)
    {
        return at >= 0 && at + 128 <= _data.Length
            && _data.AsSpan((int)at, RootName.Length).SequenceEqual(RootName)
            && U16(at + 64) == RootName.Length && _data[at + 66] == 5;
    }

    /// <summary>
    /// Find the root entry by scanning for its name at multiples of the given step.
    /// </summary>
    private long FindRootEntry(int step)
    {
        // Starts at one step, not zero, because offset 0 is the header.
        for (long at = step; at + 128 <= _data.Length; at += step)
        {
            // Checks for cancellation once per MiB of offset.
            if ((at & 0xFFFFF) == 0) _cancellation.ThrowIfCancellationRequested();
            if (_data[at] == RootName[0] && IsRootEntryAt(at)) return at;
        }
        return -1;
    }

    private enum Slot { Empty, Used, Garbage }

    /// <summary>
    /// Whether 128 bytes could be a directory entry: an empty slot has object type 0; a used one
    /// has a known object type, a valid colour byte and an even name length of at most 64 bytes
    /// that matches a terminated name.
    /// </summary>
    private Slot Classify(long o)
    {
        var type = _data[o + 66];
        if (type == 0) return Slot.Empty;
        var nameLen = U16(o + 64);
        // Name length is even, 2 to 64 bytes, and includes the terminator; the colour byte is 0 or
        // 1.
        if (type is not (1 or 2 or 5) || nameLen is < 2 or > MiniSectorSize || nameLen % 2 != 0
            || _data[o + 67] > 1) return Slot.Garbage;
        var chars = nameLen / 2 - 1;
        for (var i = 0; i < chars; i++) if (U16(o + i * 2) == 0) return Slot.Garbage;
        if (U16(o + chars * 2) != 0) return Slot.Garbage; // not terminated
        return Slot.Used;
    }

    /// <summary>
    /// Whether a sector could hold directory entries: no slot in it is garbage, and at least one
    /// is in use.
    /// </summary>
    private bool LooksLikeDirectory(long sector)
    {
        long offset = OffsetOf(sector);
        if (!InFile(sector) || offset + SectorSize > _data.Length) return false;
        var used = 0;
        for (var at = 0; at < SectorSize; at += 128)
        {
            var slot = Classify(offset + at);
            if (slot == Slot.Garbage) return false;            // nothing but entries may look like this
            if (slot == Slot.Used) used++;
        }
        return used > 0;
    }

    private bool ReadDirectory()
    {
        var start = U32(0x30);
        if (!InFile(start) || !IsRootEntryAt(OffsetOf(start)))
        {
            // The header's own directory pointer may be what was lost, and the sector region
            // is recognisable by the sector it is: the root entry always sits at the first
            // directory sector.
            long guess = -1;
            // Root entries are looked for only at sector starts, since a directory chain begins at
            // a sector start.
            for (long at = SectorSize; at + 128 <= _data.Length; at += SectorSize)
            {
                if ((at & 0xFFFFF) == 0) _cancellation.ThrowIfCancellationRequested();
                if (_data[at] != RootName[0] || !IsRootEntryAt(at)) continue;
                if (guess < 0) guess = at;
                // Among several root entries, the one whose directory names an Office stream wins.
                if (NamesOfficeStream(at)) { guess = at; break; }
            }
            if (guess < 0) { Problems.Add("its directory was lost"); return false; }
            // Turns the byte offset back into a sector number by undoing the header's one-sector
            // shift.
            Problems.Add("its header lost the place of its directory"); start = (uint)(guess / SectorSize - 1);
        }
        // The directory is read up to 8 MiB.
        var sectors = new List<long>();
        var visited = new HashSet<long>();
        // 8 MiB at 512-byte sectors is 16384 sectors, 65536 entries, which matches MaxEntries.
        var cap = 8388608 / SectorSize;
        long sector = start;
        var chainCut = false;
        while (sectors.Count < cap)
        {
            if (!InFile(sector) || OffsetOf(sector) + SectorSize > _data.Length)
            { Problems.Add("its directory was cut short"); break; }
            sectors.Add(sector); visited.Add(sector); _structure.Add(sector);
            // Unknown table entries read as Free, so the walk falls through to the next-sector
            // search below.
            uint next = sector < _known.Length && _known[sector] ? _fat[sector] : uint.MaxValue;
            if (sector < _known.Length && _known[sector])
            {
                if (next == EndOfChain) break;
                // A link into another structure, or into a sector holding nothing that could be
                // an entry, is not followed.
                if (next < _limit && !visited.Contains(next) && !_structure.Contains(next) && InFile(next)
                    && !IsGarbageSector(next))
                { sector = next; continue; }
            }
            // No chain to follow: the directory continues at the next sector that looks like one.
            var beyond = sector + 1;
            while (_structure.Contains(beyond)) beyond++;
            if (!LooksLikeDirectory(beyond)) break;
            chainCut = true;
            sector = beyond;
        }
        if (chainCut) Problems.Add("its directory's chain was damaged");
        var garbled = false;
        foreach (var sec in sectors)
        {
            long offset = OffsetOf(sec);
            for (var at = 0; at + 128 <= SectorSize; at += 128)
            {
                long e = offset + at;
                var slot = Classify(e);
                var looksLikeARootEntry = slot == Slot.Used && _data[e + 66] == 5;
                // The first slot must be the root entry, otherwise the whole directory is
                // rejected.
                if (Entries.Count == 0 && !looksLikeARootEntry) return false;
                if (slot == Slot.Garbage || (Entries.Count > 0 && looksLikeARootEntry))
                {
                    // A damaged slot, or a second root entry, is kept as a placeholder so the
                    // entries after it keep their indices.
                    garbled = true;
                    Entries.Add(Placeholder(Entries.Count));
                    continue;
                }
                if (slot == Slot.Empty) { Entries.Add(Placeholder(Entries.Count)); continue; }
                var nameLen = U16(e + 64);
                // For 512-byte sectors only the low 32 bits of the size are read, since the high
                // half may hold leftover bytes there.
                var size = SectorSize == 512 ? U32(e + 120)
                    : (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(_data.AsSpan((int)e + 120)), long.MaxValue);
                Entries.Add(new CompoundEntry
                {
                    Index = Entries.Count,
                    Name = Encoding.Unicode.GetString(_data, (int)e, nameLen - 2),
                    Type = _data[e + 66],
                    Left = U32(e + 68), Right = U32(e + 72), Child = U32(e + 76),
                    Start = U32(e + 116),
                    Size = size,
                    Raw = _data[(int)e..(int)(e + 128)],
                });
            }
        }
        if (garbled) Problems.Add("part of its directory was damaged");
        return Entries.Count > 0;
    }

    /// <summary>
    /// A sector is plainly not a directory when every 128-byte slot in it is garbage, or when it
    /// lies past the end of the file. A sector of FAT entries is garbage in every slot, which is
    /// how the link walk knows not to read it as file names.
    /// </summary>
    private bool IsGarbageSector(long sector)
    {
        var offset = OffsetOf(sector);
        if (offset + SectorSize > _data.Length) return true;
        for (var at = 0; at < SectorSize; at += 128)
            if (Classify(offset + at) != Slot.Garbage) return false;
        return true;
    }

    /// <summary>
    /// Whether the entries near a root entry name the main stream of a Word, Excel or PowerPoint
    /// file.
    /// </summary>
    private bool NamesOfficeStream(long rootAt)
    {
        var end = Math.Min(_data.Length, rootAt + SectorSize * 4);
        // The byte count is made even before decoding, so the last UTF-16 character is never
        // split.
        var probe = Encoding.Unicode.GetString(_data, (int)rootAt, (int)(end - rootAt & ~1));
        return probe.Contains("WordDocument", StringComparison.Ordinal)
            || probe.Contains("Workbook", StringComparison.Ordinal)
            || probe.Contains("PowerPoint Document", StringComparison.Ordinal);
    }

    private static CompoundEntry Placeholder(int index) =>
        new() { Index = index, Name = "", Type = 0, Raw = new byte[128] };

    private void BuildTree()
    {
        var reached = new bool[Entries.Count]; reached[0] = true;
        var culled = false;
        var iterations = 0;
        var stack = new Stack<(uint Idx, int Parent, int Depth)>();
        stack.Push((Entries[0].Child, 0, 0));
        // The iteration cap and the depth limit of 128 bound the walk over a damaged or cyclic
        // tree.
        while (stack.Count > 0 && iterations++ < MaxEntries * 4)
        {
            var (idx, parent, depth) = stack.Pop();
            if (idx == NoStream) continue;
            // An index seen before marks a cycle or a shared subtree, and it is cut off and
            // reported.
            if (idx >= Entries.Count || reached[idx] || Entries[(int)idx].Type == 0 || depth > 128)
            { culled = true; continue; }
            reached[idx] = true;
            var e = Entries[(int)idx];
            e.Parent = parent;
            // Left and right siblings keep the same parent; only the child link goes one level
            // down.
            stack.Push((e.Left, parent, depth + 1));
            stack.Push((e.Right, parent, depth + 1));
            if (e.IsStorage) stack.Push((e.Child, (int)idx, depth + 1));
        }
        // Entries the tree does not reach go to the root when their name is one a top-level
        // stream carries, and otherwise to the nearest storage before them in the directory.
        var currentStorage = 0;
        for (var i = 1; i < Entries.Count; i++)
        {
            var e = Entries[i];
            if (e.Type == 0) continue;
            if (!reached[i])
            {
                culled = true;
                // currentStorage starts at the root, so a lost entry before any storage falls
                // under the root.
                e.Parent = TopLevelNames.Contains(e.Name) ? 0 : currentStorage;
            }
            if (e.IsStorage) currentStorage = i;
        }
        if (culled) Problems.Add("its directory tree was damaged");
        _children = Entries.Where(e => e.Type != 0 && e.Index != 0).ToLookup(e => e.Parent);
    }

    public IEnumerable<CompoundEntry> Children(int storage) => _children[storage];
    /// <summary>
    /// A top-level stream with the exact name is preferred; otherwise any stream is accepted whose
    /// name matches ignoring case.
    /// </summary>
    public CompoundEntry? Find(string name) => Entries.FirstOrDefault(e => e.IsStream && e.Parent == 0 && e.Name == name)
        ?? Entries.FirstOrDefault(e => e.IsStream && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private void LocateStreams()
    {
        var root = Entries[0];
        var firstMiniFat = U32(0x3C);
        var numMiniFat = U32(0x40);
        // The root's size is the small-stream area's length; for example, 1000 bytes make 16 mini
        // sectors.
        var miniSectors = (root.Size + MiniSectorSize - 1) / MiniSectorSize;
        var streams = Entries.Where(e => e.IsStream).ToList();
        // Only streams from 1 to 4095 bytes live in mini sectors, and only they need the mini
        // table.
        var wantsMiniFat = streams.Any(e => e.Size < MiniCutoff && e.Size > 0);
        if (wantsMiniFat && !TryMiniFat(firstMiniFat, numMiniFat, miniSectors))
        {
            // When the header's pointer fails, the table is looked for among the chains that
            // nothing else accounts for.
            foreach (var (start, count) in UnclaimedChains(streams))
                if (TryMiniFat((uint)start, count, miniSectors))
                { Problems.Add("its header lost the place of its small-stream table"); break; }
        }
        if (wantsMiniFat && !_miniFatKnown) Problems.Add("its small-stream table was lost");
        if (root.Size > 0)
        {
            // The root's sectors hold the small-stream area, so they are placed before any stream.
            root.Sectors = Strict(root.Start, (root.Size + SectorSize - 1) / SectorSize) ?? new();
            if (root.Sectors.Count == 0)
            {
                root.Sectors = Follow(root.Start, (root.Size + SectorSize - 1) / SectorSize, out var f);
                root.Assumed = f;
            }
            root.Located = root.Sectors.Count > 0;
            foreach (var s in root.Sectors) _claimed.Add(s);
        }
        // Streams whose chain is intact are placed first, so a broken chain cannot take their
        // sectors; the broken ones are followed afterwards.
        var large = streams.Where(e => e.Size >= MiniCutoff).ToList();
        foreach (var e in large)
        {
            _cancellation.ThrowIfCancellationRequested();
            var list = Strict(e.Start, (e.Size + SectorSize - 1) / SectorSize);
            if (list is null) continue;
            e.Sectors = list; e.Located = true;
            foreach (var s in list) _claimed.Add(s);
        }
        foreach (var e in large.Where(e => !e.Located))
        {
            _cancellation.ThrowIfCancellationRequested();
            e.Sectors = Follow(e.Start, (e.Size + SectorSize - 1) / SectorSize, out var v);
            e.Assumed = v; e.Located = e.Sectors.Count > 0;
            foreach (var s in e.Sectors) _claimed.Add(s);
        }
        // Mini-chain elements, checked among themselves only — their sectors are not
        // allocated out of this file's sector region at all.
        var taken = new HashSet<long>();
        // Zero-length streams are skipped here because they own no sectors.
        foreach (var e in streams.Where(e => { var s = e.Size; return s > 0 && s < MiniCutoff; }))
        {
            e.Mini = true;
            e.Sectors = MiniChain(e.Start, (e.Size + MiniSectorSize - 1) / MiniSectorSize, miniSectors, taken, out var v);
            // Without a mini table there is nothing to verify the chain against, so the answer
            // stays marked as an assumption.
            e.Assumed = v || !_miniFatKnown;
            e.Located = e.Sectors.Count > 0;
            foreach (var s in e.Sectors) taken.Add(s);
        }
        foreach (var e in streams.Where(e => e.Size == 0)) e.Located = true;
        CheckByContent();
        // The root is measured too, since loss in the small-stream area damages every small
        // stream.
        foreach (var e in streams.Append(root))
        {
            Measure(e);
            if (!e.Located && e.Size > 0) Problems.Add("a stream's data could not be placed");
            if (e.Cut > 0) Problems.Add("it was cut short");
            if (e.Unreadable > 0) Problems.Add("part of it could not be read from the drive");
            if (e.Assumed && !e.Mini && _fat.Length > 0) Problems.Add("a stream's sector chain was broken");
            if (e.Assumed && e.Mini && _miniFatKnown) Problems.Add("a small stream's chain was broken");
        }
        if (root.Assumed) Problems.Add("its small-stream area's chain was broken");
    }

    /// <summary>
    /// A mini FAT is held in ordinary sectors chained by the sector table, so it can be read
    /// from any candidate start. Accepted only when its sectors exist, at least one entry is in
    /// use, and hardly any entry points past the small-stream area.
    /// </summary>
    private bool TryMiniFat(uint start, long count, long miniSectors)
    {
        var perSector = SectorSize / 4;
        // A candidate that already belongs to a structure cannot also be the mini table.
        if (count <= 0 || count > _fileSectors || !InFile(start) || _structure.Contains(start)) return false;
        var sectors = Strict(start, count) ?? Follow(start, count, out _);
        if (sectors.Count == 0 || !sectors.All(s => InFile(s) && OffsetOf(s) + SectorSize <= _data.Length)) return false;
        var fat = new uint[sectors.Count * perSector];
        var beyond = 0; var used = 0;
        for (var i = 0; i < sectors.Count; i++)
            for (var j = 0; j < perSector; j++)
            {
                var v = U32(OffsetOf(sectors[i]) + j * 4L);
                fat[i * perSector + j] = v;
                // Markers and Free entries are not counted as pointing past the area.
                if (v < DifSect && v >= miniSectors) beyond++;
                if (v != uint.MaxValue) used++;
            }
        if (beyond > fat.Length / 32 || used == 0) return false;
        _miniFat = fat; _miniFatKnown = true;
        foreach (var s in sectors) { _structure.Add(s); _claimed.Add(s); }
        return true;
    }

    /// <summary>
    /// Up to 16 chains in the sector table that nothing accounts for: no other chain leads into
    /// their start, no structure holds it, and neither the root nor a large stream starts there.
    /// Each is given by its start and its length.
    /// </summary>
    private List<(long Start, long Count)> UnclaimedChains(List<CompoundEntry> streams)
    {
        var found = new List<(long Start, long Count)>();
        var limit = Math.Min(_fat.Length, _fileSectors);
        if (limit == 0 || limit > 4_000_000) return found;
        // A sector another chain already targets is that chain's, not the start of one.
        var elsewhere = new HashSet<long>();
        for (long i = 0; i < limit; i++)
            if (_known[i] && _fat[i] < limit) elsewhere.Add(_fat[i]);
        // Chains that already belong to the root or to a large stream are not offered as the mini
        // table.
        var anchored = new HashSet<long>(streams.Where(e => e.Size >= MiniCutoff).Select(e => (long)e.Start)) { Entries[0].Start };
        for (long s = 0; s < limit && found.Count < 16; s++)
        {
            if (!_known[s] || _fat[s] is DifSect or FatSect or uint.MaxValue || _structure.Contains(s)
                || elsewhere.Contains(s) || anchored.Contains(s)) continue;
            long count = 1;
            var seen = new HashSet<long> { s };
            // Counts a chain's length by following known links until one leaves the table or
            // repeats.
            for (var t = s; _known[t] && _fat[t] < limit && seen.Add(_fat[t]) && count < limit; t = _fat[t], count++) { }
            found.Add((s, count));
        }
        return found;
    }

    private List<long>? Strict(uint start, long count)
    {
        // A zero count is an empty chain that is valid; a count past _limit cannot fit in the
        // file.
        if (count <= 0 || count > _limit) return count > 0 ? null : new List<long>();
        var list = new List<long>((int)Math.Min(count, 1 << 20));
        var seen = new HashSet<long>();
        long s = start;
        for (long i = 0; i < count; i++)
        {
            // Running out of the shared budget fails the walk rather than giving back a partial
            // chain.
            if (--_work < 0) return null;
            if (s >= _limit || s >= _known.Length || !_known[s] || _structure.Contains(s) || _claimed.Contains(s)
                || !seen.Add(s)) return null;
            list.Add(s);
            var next = _fat[s];
            // The chain must end exactly at the count expected from the size; a longer or shorter
            // chain fails.
            if (i == count - 1) return next == EndOfChain ? list : null;
            s = next;
        }
        return null;
    }

    /// <summary>
    /// Follow the chain, repairing damage: where a link is missing or leads into a structure,
    /// a claimed sector or back into the chain, the walk continues at the next sector nothing
    /// holds, and the result is marked as assumed.
    /// </summary>
    private List<long> Follow(uint start, long count, out bool assumed)
    {
        assumed = false;
        var list = new List<long>();
        if (count <= 0) return list;
        // A start that cannot be a sector gives an empty list marked as assumed, not a guess.
        if (start >= _limit || _structure.Contains(start) || count > _limit + _fileSectors)
        { assumed = true; return list; }              // nothing to read from this address
        var seen = new HashSet<long>();
        var s = (long)start;
        for (long i = 0; i < count; i++)
        {
            // When the budget runs out, no partial guess is kept.
            if (--_work < 0) { assumed = true; return new List<long>(); }
            list.Add(s); seen.Add(s);
            if (i == count - 1) break;
            uint next = s < _known.Length && _known[s] ? _fat[s] : uint.MaxValue;
            if (next < _limit && !_structure.Contains(next) && !_claimed.Contains(next) && !seen.Contains(next)) s = next;
            else { assumed = true; s = NextFree(s + 1, seen); }
        }
        return list;
    }

    /// <summary>
    /// Read a run of sectors as contiguous from its start, skipping structure sectors and the
    /// given claimed ones.
    /// </summary>
    private List<long> Contiguous(uint start, long count, HashSet<long>? skip)
    {
        var list = new List<long>();
        if (start >= _limit || count <= 0 || count > _limit + _fileSectors) return list;
        var seen = new HashSet<long>();
        long s = start;
        for (long i = 0; i < count; i++)
        {
            if (--_work < 0) return new List<long>();
            list.Add(s); seen.Add(s);
            s = NextFree(s + 1, seen, skip);
        }
        return list;
    }

    /// <summary>
    /// The skip set replaces _claimed when one is given; structure sectors and sectors already in
    /// this walk are always skipped.
    /// </summary>
    private long NextFree(long from, HashSet<long> seen, HashSet<long>? claimed = null)
    {
        claimed ??= _claimed;
        while (_structure.Contains(from) || claimed.Contains(from) || seen.Contains(from)) from++;
        return from;
    }

    // Mini FAT: one entry per mini sector.
    private uint[] _miniFat = Array.Empty<uint>();
    private bool _miniFatKnown;

    /// <summary>
    /// Follow a mini chain. Where the mini FAT cannot place the next sector, or it was already
    /// taken, the walk continues at the next free mini sector; it stops at the end of the
    /// small-stream area, and a chain shorter than asked for is marked as assumed.
    /// </summary>
    private List<long> MiniChain(uint start, long count, long miniSectors, HashSet<long> taken, out bool assumed)
    {
        assumed = false;
        var list = new List<long>();
        // A start past the small-stream area has no bytes to place.
        if (start >= miniSectors) { assumed = true; return list; }
        var seen = new HashSet<long>();
        long s = start;
        for (long i = 0; i < count && s < miniSectors; i++)
        {
            list.Add(s); seen.Add(s);
            if (i == count - 1) break;
            uint next = _miniFatKnown && s < _miniFat.Length ? _miniFat[s] : uint.MaxValue;
            if (next < miniSectors && !taken.Contains(next) && !seen.Contains(next)) s = next;
            else { assumed = true; s++; while (taken.Contains(s) || seen.Contains(s)) s++; }
        }
        // A walk cut off at the end of the area is marked as assumed even if every link it
        // followed was sound.
        if (list.Count < count) assumed = true;
        return list;
    }

    internal static void AppendRun(List<(long At, long Length)> runs, long at, long length)
    {
        // Merges a run that starts exactly where the previous one ended, so contiguous sectors
        // become a single run.
        if (runs.Count > 0 && runs[^1].At + runs[^1].Length == at)
            runs[^1] = (runs[^1].At, runs[^1].Length + length);
        else runs.Add((at, length));
    }

    /// <summary>
    /// Byte runs of a stream, through either the container's sectors or the mini stream's —
    /// which ride inside the root entry's own sectors, not sectors of their own. Bytes that
    /// could not be placed get an address past any file.
    /// </summary>
    public List<(long At, long Length)> RunsOf(CompoundEntry e)
    {
        var runs = new List<(long, long)>();
        var remaining = e.Size;
        if (!e.Mini)
        {
            foreach (var s in e.Sectors)
            {
                if (remaining <= 0) break;
                long len = Math.Min(SectorSize, remaining);
                AppendRun(runs, OffsetOf(s), len);
                remaining -= len;
            }
        }
        else
        {
            var rootSectors = Entries[0].Sectors;
            foreach (var s in e.Sectors)
            {
                if (remaining <= 0) break;
                // A mini sector's byte offset inside the small-stream area; for example, with
                // 512-byte sectors, mini sector 9 is at 576, which is root sector 1, byte 64.
                long offset = s * MiniSectorSize;
                var rootSector = (int)Math.Min(int.MaxValue, offset / SectorSize);
                long len = Math.Min(MiniSectorSize, remaining);
                long at = rootSector < rootSectors.Count
                    ? OffsetOf(rootSectors[rootSector]) + offset % SectorSize : 0x3FFFFFFFFFFFFFFF;
                AppendRun(runs, at, len);
                remaining -= len;
            }
        }
        if (remaining > 0) runs.Add((0x3FFFFFFFFFFFFFFF, remaining));
        return runs;
    }

    /// <summary>
    /// The bytes a stream's recovered sectors hold, bounded. Entry for byte inspection; the
    /// generator reads lazily through the same runs rather than through this.
    /// </summary>
    public byte[] Read(CompoundEntry e, long max = 1 << 28)
    {
        // Never allocates more than the file itself holds, whatever size the entry records.
        long len = Math.Min(e.Size, Math.Min(max, _data.Length));
        if (len <= 0 || !e.Located) return Array.Empty<byte>();
        var buf = new byte[len];
        long w = 0;
        foreach (var (at, runLength) in RunsOf(e))
        {
            if (w >= len) break;
            long take = Math.Min(runLength, len - w);
            if (at < _data.Length)
            {
                // A run that reaches past the end of the data is copied only up to the end; the
                // rest of the buffer stays zero.
                long copy = Math.Min(take, _data.Length - at);
                Array.Copy(_data, at, buf, w, copy);
            }
            w += take;
        }
        return buf;
    }

    private void Measure(CompoundEntry e)
    {
        e.Cut = 0; e.Unreadable = 0;
        if (!e.Located) return;
        foreach (var (at, length) in RunsOf(e))
        {
            long end = at + length;
            // Counts only the part past the end of the data as cut, even when a run starts inside
            // the file.
            if (end > _data.Length) e.Cut += end - Math.Max(at, _data.Length);
            foreach (var (start, count) in _unreadable)
            {
                // Overlap is taken only within the data, so bytes already counted as cut are not
                // counted again as unreadable.
                long lo = Math.Max(at, start), hi = Math.Min(Math.Min(end, _data.Length), start + count);
                if (hi > lo) e.Unreadable += hi - lo;
            }
        }
    }

    private void CheckByContent()
    {
        LegacyOfficeText.Fib? fib = null;
        var word = Find("WordDocument");
        if (word is not null && word.Located)
        {
            fib = LegacyOfficeText.Fib.Read(Read(word, 1 << 12));
            if (fib is null) Retry(word, b => LegacyOfficeText.Fib.Read(b) is not null);
            // Read again because a successful retry changed the stream's sectors.
            if (fib is null) fib = LegacyOfficeText.Fib.Read(Read(word, 1 << 12)); // after the retry too
            if (fib is not null) word.Verified = true;
        }
        if (fib is not null)
        {
            var table = Find(fib.TableName);
            if (table is not null && table.Located)
            {
                table.Verified = LegacyOfficeText.TableMatches(Read(table), fib);
                if (!table.Verified)
                    table.Verified = Retry(table, bytes => LegacyOfficeText.TableMatches(bytes, fib));
                if (table.Verified && word is not null)
                {
                    // With the table stream confirmed, the document text is checked against it.
                    var tableBytes = Read(table);
                    word.Verified = LegacyOfficeText.WordTextPlausible(Read(word), tableBytes, fib);
                    if (!word.Verified)
                        word.Verified = Retry(word, bytes => LegacyOfficeText.WordTextPlausible(bytes, tableBytes, fib));
                }
            }
        }
        // Workbooks are checked by the consistency of their BIFF records.
        foreach (var name in new[] { "Workbook", "Book" })
        {
            var book = Find(name);
            if (book is not null && book.Located) book.Verified = LegacyOfficeText.BiffConsistent(Read(book, 1 << 28));
            if (book is { Verified: false, Located: true })
                book.Verified = Retry(book, LegacyOfficeText.BiffConsistent);
        }
        byte[]? user = null;
        var current = Find("Current User");
        if (current is not null && current.Located)
        {
            user = Read(current);
            current.Verified = LegacyOfficeText.CurrentUserLooksRight(user);
            // The edit chain is checked against Current User only when that record itself looked
            // right.
            if (!current.Verified) user = null; // an implausible record checks no edit chain
        }
        var points = Find("PowerPoint Document");
        if (points is not null && points.Located)
        {
            points.Verified = Probe(Read(points));
            if (!points.Verified) points.Verified = Retry(points, Probe);
            bool Probe(byte[] bytes) =>
                LegacyOfficeText.RecordsConsistent(bytes) && (user is null || LegacyOfficeText.EditChainHolds(bytes, user));
        }
    }

    /// <summary>
    /// Where a stream's chain fails its content check: the contiguous run from its start,
    /// skipping sectors other streams hold, kept only when the caller's check accepts it.
    /// </summary>
    private bool Retry(CompoundEntry e, Func<byte[], bool> check)
    {
        if (e.Mini || e.Size <= 0) return false;
        // The stream's own current sectors are left open to it, so the run can reuse them.
        var claimed = new HashSet<long>(_claimed);
        foreach (var s in e.Sectors) claimed.Remove(s);
        var list = Contiguous(e.Start, (e.Size + SectorSize - 1) / SectorSize, claimed);
        // A run the same as the current chain would only repeat a check that already failed.
        if (list.Count == 0 || list.SequenceEqual(e.Sectors)) return false;
        var previous = e.Sectors; e.Sectors = list;
        var was = e.Located; e.Located = true;
        // When the check fails, the previous placement is restored, so a failed retry changes
        // nothing.
        if (!check(Read(e))) { e.Sectors = previous; e.Located = was; return false; }
        foreach (var s in previous) _claimed.Remove(s);
        foreach (var s in list) _claimed.Add(s);
        // Reported only when the chain had looked intact, since a broken chain was already
        // reported.
        if (!e.Assumed) Problems.Add("its sector table linked a stream to the wrong sectors");
        e.Assumed = true;
        return true;
    }
}
