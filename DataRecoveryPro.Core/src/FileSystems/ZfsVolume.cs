using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Volumes;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Devices.Images;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>Reads a pool's live file systems read-only from its metadata.</summary>
public sealed partial class ZfsVolume
{
    private readonly ISectorReader _reader;
    private ZfsPoolReader? _pool;
    private Dictionary<ulong, long> _bases = new();
    private List<Dataset> _datasets = new();

    private ZfsVolume(ISectorReader reader) => _reader = reader;

    public string Kind => "ZFS";

    /// <summary>The pool's name, from its configuration.</summary>
    public string? Label { get; private init; }
    public long DeclaredLength => _reader.Length;

    /// <summary>Whether the pool is read from all of its disks together, so that each of its files is whole.</summary>
    public bool IsAssembled { get; private init; }

    /// <summary>Where a vdev's data begins on its disk: at 4 MiB, after its two front labels and boot region.</summary>
    private const long DataStart = 4L << 20;
    /// <summary>The uberblock magic.</summary>
    private const ulong UberblockMagic = 0x00BAB10CUL;

    /// <summary>The transaction group the chosen uberblock was written at.</summary>
    public ulong Txg { get; private init; }

    /// <summary>The file-system datasets that were read.</summary>
    public int DatasetCount => _datasets.Count;

    /// <summary>Always 0: where a ZFS pool overwrote a file, the older copy has normally been overwritten when its blocks were reused, and this version does not test a block's birth transaction group, so it does not guess.</summary>
    public int Overwritten => 0;

    /// <summary>Folders and tables read with fewer entries than their own headers record.</summary>
    public int IncompleteZaps { get; private set; }
    /// <summary>Blocks left unread as gang blocks, copies that failed their checksum, and blocks rebuilt from the pool's other disks.</summary>
    private int _gangBlocks, _badChecksums, _rebuilt;

    /// <summary>The type of the vdev the volume was opened through.</summary>
    public string VdevType { get; private init; } = "disk";

    /// <summary>
    /// Whether any of the four labels holds an uberblock magic in either byte order, read from the
    /// 128 KiB ring that starts 128 KiB into each label. Big-endian pools count here, so that
    /// Unsupported can name them instead of the disk being passed over.
    /// </summary>
    public static bool HasLabel(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        foreach (var label in Labels(reader))
        {
            // The ring is read with 128 << 10 as its offset, which is RingOffset written out; a
            // change to one must follow the other.
            var ring = reader.Read(label + (128 << 10), 128 * 1024);
            // An uberblock is 1 KiB and begins on its own 1 KiB boundary, whatever the pool's ashift.
            for (var at = 0; at + 8 <= ring.Length; at += 1024)
                if (BinaryPrimitives.ReadUInt64LittleEndian(ring.AsSpan(at)) == UberblockMagic
                    || BinaryPrimitives.ReadUInt64BigEndian(ring.AsSpan(at)) == UberblockMagic)
                    return true;
        }
        return false;
    }

    /// <summary>The reason this pool is not read here, or null if it is not a pool this build declines.</summary>
    public static string? Unsupported(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var config = ReadConfig(reader);
        if (config is null)
            return "ZFS. It is recognised, but none of its four labels holds a readable pool configuration; a Deep Scan finds its files by content.";
        var name = config.Get<string>("name");
        var pool = name is not null ? "pool \"" + name + "\"" : "a pool";
        // A pool that cannot be assembled from this one disk. The label's own configuration says which
        // vdev this is and under what layout, so the reason can be exact.
        if (ZfsPoolReader.ReadLayout(reader) is null)
        {
            if (ReadMemberLabel(reader) is { } self)
            {
                var vdev = self.Top;
                var inX = self.VdevChildren > 1
                    ? $" (vdev {vdev.Id} of the {self.VdevChildren:N0} the pool is striped across)" : "";
                if (vdev.Type.StartsWith("draid", StringComparison.Ordinal))
                    return $"ZFS, one disk of {pool}, a dRAID vdev{inX}. This version does not read dRAID; a Deep Scan finds its files by content.";
                if (vdev.IsRaidz && vdev.Expanded)
                    return $"ZFS, one disk of {pool}, a {vdev.Name} vdev that has been widened by RAID-Z expansion{inX}. This version does not "
                        + "read expanded RAID-Z vdevs; a Deep Scan finds its files by content.";
                if (vdev.IsRaidz)
                {
                    // The column is -1 where this disk's guid is not among the vdev's leaves, and
                    // the text then says "a disk" and lists every column as another.
                    var self2 = vdev.ColumnOf(self.Guid);
                    var others = Enumerable.Range(0, vdev.Width).Where(c => c != self2).Select(c => $"disk {c + 1}").ToList();
                    // The disks still needed besides this one: for a 5-disk raidz2, 5 - 2 - 1 = 2
                    // more of the other four. At 0 the parity alone is enough.
                    var loss = vdev.Width - vdev.Nparity - 1;
                    return $"ZFS, one disk of {pool}: {(self2 >= 0 ? $"disk {self2 + 1}" : "a disk")} of the {vdev.Width}-disk {vdev.Name} vdev{inX}. "
                        + "Its files are striped with parity across the vdev's disks, so it is read together with them, not on its own: "
                        + (loss > 0 ? $"with at least {loss} more of them connected (of {JoinAnd(others)})" : "with the parity it holds")
                        + (self.VdevChildren > 1 ? " and a disk of every other vdev" : "")
                        + ", the pool is listed under RAID And Volume Sets. A Deep Scan finds its files by content meanwhile.";
                }
                if (self.VdevChildren > 1)
                    return $"ZFS, one disk of {pool}, which is striped across {self.VdevChildren:N0} vdevs (this disk is in vdev {vdev.Id}"
                        + (vdev.Type == "mirror" ? ", a mirror" : "")
                        + "). Its files are spread over all of them, so it is read together with them, "
                        + $"not on its own: with a disk of each of the other {self.VdevChildren - 1:N0} connected, the pool is listed under "
                        + "RAID And Volume Sets. A Deep Scan finds its files by content meanwhile.";
            }
            else
            {
                // The label's configuration is what ZFS writes on every member, so this names the
                // layout even though this member's own record cannot be read.
                var type = config.Get<NvList>("vdev_tree")?.Get<string>("type") ?? "?";
                if (type.StartsWith("raidz", StringComparison.Ordinal) || type.StartsWith("draid", StringComparison.Ordinal))
                    return $"ZFS, one disk of {pool}, a {type.ToUpperInvariant()} vdev whose label does not say which disk this is; a Deep Scan finds its files by content.";
                // Its configuration still says how many vdevs the pool is striped across.
                if ((config.Get<ulong?>("vdev_children") ?? 1) > 1)
                    return $"ZFS, one disk of {pool}, which is striped across {config.Get<ulong?>("vdev_children"):N0} vdevs; a Deep Scan finds its files by content.";
            }
        }
        // Tested after the layout checks, so that a member disk of a wider pool is explained by
        // its layout first.
        if (UberblockIsBigEndian(reader))
            return "ZFS, " + pool + ", written by a big-endian machine (SPARC or POWER). This version reads only little-endian pools; a Deep Scan finds its files by content.";
        return null;
    }

    /// <summary>
    /// Joins names for a sentence: "disk 1, disk 2 and disk 4". One item stands alone, and none
    /// gives the empty string.
    /// </summary>
    private static string JoinAnd(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "", 1 => items[0], _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1]
    };

    /// <summary>
    /// The offsets of the four labels, dropping any that fall below zero or repeat on a device
    /// shorter than four labels.
    /// </summary>
    private static IEnumerable<long> Labels(ISectorReader reader)
    {
        // Two at the start and two at the end of the device, each on a multiple of the label size.
        var tail = reader.Length / LabelSize * LabelSize;
        return new[] { 0L, LabelSize, tail - 2 * LabelSize, tail - LabelSize }.Where(l => l >= 0).Distinct();
    }

    private const long LabelSize = 256 << 10;

    /// <summary>
    /// Opens the pool from the newest uberblock whose object set and dataset tree can be read,
    /// trying older ones in turn. Returns null when no label, configuration or uberblock serves, or
    /// when Unsupported gives a reason.
    /// </summary>
    public static ZfsVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (!HasLabel(reader) || ReadConfig(reader) is not { } config) return null;
        if (Unsupported(reader) is not null) return null;      // reported by the caller, with its reason
        var tree = config.Get<NvList>("vdev_tree");
        var vdevType = tree?.Get<string>("type") ?? "disk";
        // Clamped to 9..16, since it sets the stride through the uberblock ring and the ring is
        // only 128 KiB long.
        var shift = (int)Math.Clamp(tree?.Get<ulong?>("ashift") ?? 9, 9, 16);
        var pool = ZfsPoolReader.ReadLayout(reader);
        // With no assembled layout, only the vdev named in this label is mapped. Block copies on
        // any other vdev then have no base and count as unreadable.
        var bases = pool?.Bases ?? new Dictionary<ulong, long>
        {
            // A single-device pool's one vdev begins at its data offset.
            [tree?.Get<ulong?>("id") ?? 0] = DataStart
        };
        if (pool is not null) vdevType = pool.Description;
        var finder = pool is null ? null : ZfsPoolReader.Find(reader);
        // The probe lives only to walk the uberblocks. The volume that is returned is built afresh
        // with its label, txg and datasets.
        var probe = new ZfsVolume(reader)
        {
            _bases = bases,
            _pool = finder,
            IsAssembled = pool is not null,
        };
        foreach (var (txg, rootBp) in
            probe.Uberblocks(shift))
        {
            var os = probe.OpenObjectSet(rootBp);
            if (os is null) continue;
            var datasets = probe.Datasets(os);
            if (datasets is null) continue;
            var label = config.Get<string>("name");
            var volume = new ZfsVolume(reader)
            {
                Label = label,
                VdevType = vdevType, Txg = txg, IsAssembled = pool is not null, _bases = bases,
                _pool = finder,
                _datasets = datasets
            };
            AuditLog.Info("scan", $"ZFS pool on {reader.DevicePath}: \"{volume.Label}\", {vdevType} vdev, uberblock txg {txg:N0}, {datasets.Count:N0} file-system datasets ({string.Join(", ", datasets.Select(d => d.Name + (d.Skipped is null ? "" : " (" + d.Skipped + ")")))}).");
            return volume;
        }
        return null;
    }

    /// <summary>The pool configuration from the first label that holds a readable one.</summary>
    private static NvList? ReadConfig(ISectorReader reader)
    {
        foreach (var label in Labels(reader))
        {
            var block = reader.Read(label + NvListOffset, NvListSize);
            // The first byte of the packed list names its encoding, and only XDR (1) is parsed.
            // The 4-byte header is skipped before the list.
            if (block.Length < 16 || block[0] != 1) continue;     // XDR encoding
            var at = 4;
            var config = NvList.Parse(block, ref at, 0);
            if (config?.Get<NvList>("vdev_tree") is not null) return config;
        }
        return null;
    }

    /// <summary>What this disk's own label says about itself, its top-level vdev and the pool.</summary>
    internal static ZfsMemberLabel? ReadMemberLabel(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        NvList? config = null;
        foreach (var label in Labels(reader))
        {
            var block = reader.Read(label + NvListOffset, NvListSize);
            if (block.Length < 16 || block[0] != 1) continue;
            var at = 4;
            var parsed = NvList.Parse(block, ref at, 0);
            if (parsed?.Get<NvList>("vdev_tree") is not null
                && parsed.Get<ulong?>("pool_guid") is not null && parsed.Get<ulong?>("guid") is not null)
            {
                config = parsed;
                break;
            }
        }
        var tree = config?.Get<NvList>("vdev_tree");
        if (tree is null) return null;
        var type = tree.Get<string>("type") ?? "disk";
        var ashift = (int)Math.Clamp(tree.Get<ulong?>("ashift") ?? 9, 9, 16);
        var guid = config!.Get<ulong?>("guid") ?? 0;
        var children = tree.Get<List<NvList>>("children");
        // A single disk or file vdev is one column holding its own guid. Other vdevs have one
        // column for each child, each listing the leaf guids under it.
        var columns = children is null || children.Count <= 0 || type == "disk" || type == "file"
            ? new List<ulong[]> { new[] { tree.Get<ulong?>("guid") ?? guid } }
            : children.Select(c => LeafGuids(c, 0).ToArray()).ToList();
        // Parity is capped at 3. A raidz vdev that does not record it is taken as single parity.
        var nparity = (int)Math.Min(tree.Get<ulong?>("nparity") ?? (type == "raidz" ? 1UL : 0UL), 3UL);
        var asize = Math.Max(0L, VolumeMath.AsLong(tree.Get<ulong?>("asize") ?? 0));
        var top = new ZfsTopVdev(tree.Get<ulong?>("id") ?? 0, tree.Get<ulong?>("guid") ?? 0, type, nparity, ashift, asize,
            (tree.Get<ulong?>("is_log") ?? 0) != 0, tree.Has("raidz_expand_txgs") || tree.Has("raidz_expanding"), columns);

        // The label whose ring holds the newest uberblock.
        var stride = 1 << Math.Min(Math.Max(ashift, 10), 13);
        var best = -1L;
        var txg = 0UL;
        foreach (var label in Labels(reader))
        {
            var ring = reader.Read(label + RingOffset, RingSize);
            for (var at = 0; at + 40 + 128 <= ring.Length; at += stride)
            {
                if (U64(ring, at) != UberblockMagic) continue;
                var t = U64(ring, at + 16);
                // The first magic found picks a label even at txg 0. After that a label replaces
                // it only with a strictly newer txg, so on a tie the earlier label stays.
                if (t > txg || best < 0)
                {
                    txg = Math.Max(txg, t);
                    best = label;
                }
            }
        }
        // The whole newest label is kept. If it is short, or its nvlist does not begin with the
        // XDR byte, the first label is read instead.
        var raw = best >= 0 ? reader.Read(best, (int)LabelSize) : Array.Empty<byte>();
        if (raw.Length < LabelSize || raw[NvListOffset] != 1)
            raw = reader.Read(Labels(reader).First(), (int)LabelSize);
        return new ZfsMemberLabel(config.Get<ulong?>("pool_guid") ?? 0, config.Get<string>("name"), config.Get<ulong?>("state") ?? 0, guid,
            Math.Max(1UL, config.Get<ulong?>("vdev_children") ?? 1), top, txg, UberblockIsBigEndian(reader), raw);
    }

    /// <summary>The guids of a vdev's leaf disks, in order.</summary>
    private static IEnumerable<ulong> LeafGuids(NvList vdev, int depth)
    {
        var children = depth < 4 ? vdev.Get<List<NvList>>("children") : null;
        if (children is null || children.Count <= 0)
        {
            if (vdev.Get<ulong?>("guid") is { } guid) yield return guid;
        }
        else
        {
            foreach (var child in children)
                foreach (var guid in LeafGuids(child, depth + 1))
                    yield return guid;
        }
    }

    /// <summary>Whether the uberblocks are found only in big-endian byte order.</summary>
    private static bool UberblockIsBigEndian(ISectorReader reader)
    {
        var little = false;
        var big = false;
        foreach (var label in Labels(reader))
        {
            var ring = reader.Read(label + RingOffset, RingSize);
            for (var at = 0; at + 8 <= ring.Length; at += 1024)
            {
                little |= BinaryPrimitives.ReadUInt64LittleEndian(ring.AsSpan(at)) == UberblockMagic;
                big |= BinaryPrimitives.ReadUInt64BigEndian(ring.AsSpan(at)) == UberblockMagic;
            }
        }
        return big && !little;
    }

    /// <summary>Every uberblock in the label rings, newest first, each with its root block pointer.</summary>
    private List<(ulong Txg, Bp RootBp)> Uberblocks(int ashift)
    {
        var stride = 1 << Math.Min(Math.Max(ashift, 10), 13);
        var found = new Dictionary<ulong, Bp>();
        foreach (var label in Labels(_reader))
        {
            var ring = _reader.Read(label + RingOffset, RingSize);
            for (var at = 0; at + 40 + 128 <= ring.Length; at += stride)
            {
                if (U64(ring, at) != UberblockMagic) continue;
                var txg = U64(ring, at + 16);
                var rootBp = Bp.At(ring, at + 40);
                if (txg != 0 && !rootBp.IsHole) found.TryAdd(txg, rootBp);
            }
        }
        return found.OrderByDescending(p => p.Key).Select(p => (p.Key, p.Value)).ToList();
    }

    private ObjectSet? OpenObjectSet(Bp bp)
    {
        var block = ReadBlock(bp);
        // Only the first 512 bytes of an object set are kept: the meta-dnode that Dnode reads
        // object blocks through.
        if (block is null || block.Length < 512) return null;
        return new ObjectSet(block[..512]);
    }

    /// <summary>The pool's datasets, found from the root dataset's directory down through its children.</summary>
    private List<Dataset>? Datasets(ObjectSet mos)
    {
        var directory = Dnode(mos, 1);
        if (directory is null) return null;
        var root = ZapEntries(directory).FirstOrDefault(e => e.Name == "root_dataset").Values;
        if (root is not { Length: >= 1 }) return null;
        var rootDir = Dnode(mos, (long)root[0]);
        if (rootDir is null || rootDir[0] != OtDslDir) return null;

        var found = new List<Dataset>();
        var stack = new Stack<(long Obj, string Name, int Depth)>();
        var seen = new HashSet<long>();
        stack.Push(((long)root[0], "", 0));
        while (stack.Count > 0 && found.Count < 100_000)
        {
            var (obj, name, depth) = stack.Pop();
            if (!seen.Add(obj)) continue;
            var dir = Dnode(mos, obj);
            if (dir is null || dir[0] != OtDslDir) continue;
            var bonus = Bonus(dir);
            if (bonus.Length < 40) continue;
            var headDataset = U64(bonus, 8);       // dd_head_dataset_obj
            var childDirs = U64(bonus, 32);        // dd_child_dir_zapobj

            // Only file-system object sets are read. Encrypted datasets, zvols and object sets
            // that fail to read are kept with a reason so they are reported, and a hole records
            // nothing.
            if (headDataset != 0 && Dnode(mos, (long)headDataset) is { } ds && ds[0] == OtDslDataset)
            {
                var dsBonus = Bonus(ds);
                if (dsBonus.Length >= 256)
                {
                    var bp = Bp.At(dsBonus, 128);  // ds_bp
                    if (bp.UsesCrypt) found.Add(new Dataset(name, null, "encrypted"));
                    else
                    {
                        var objset = bp.IsHole ? null : ReadBlock(bp);
                        if (objset is not null && objset.Length >= 712)
                        {
                            // The os_type word at byte 704, after the 512-byte meta-dnode and the
                            // zil header that follow it.
                            var osType = U64(objset, 704);
                            if (osType == OstZfs) found.Add(new Dataset(name, new ObjectSet(objset[..512]), null));
                            else if (osType == OstZvol) found.Add(new Dataset(name, null, "a volume (zvol), not a file system"));
                        }
                        else if (!bp.IsHole) found.Add(new Dataset(name, null, "its object set could not be read"));
                    }
                }
            }

            if (childDirs != 0 && depth < MaxDepth && Dnode(mos, (long)childDirs) is { } children)
                foreach (var (child, values, _) in ZapEntries(children))
                    if (!child.StartsWith('$') && values is { Length: >= 1 })
                        stack.Push(((long)values[0], name.Length == 0 ? child : name + "/" + child, depth + 1));
        }
        // Sorted by name with an ordinal comparison, so the order is stable and does not depend on
        // culture.
        return found.OrderBy(d => d.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>The live files of every readable dataset, found by walking each one's folders from its root.</summary>
    public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]> onProgress,
        CancellationToken cancellation, bool includeExisting)
    {
        int files = 0, notWhole = 0, unreadable = 0, notDecoded = 0, directories = 0;
        long entries = 0;
        var pool = Label ?? "pool";
        foreach (var dataset in _datasets)
        {
            var os = dataset.Objects;
            if (os is null) continue;
            var top = pool + (dataset.Name.Length == 0 ? "" : "\\" + dataset.Name.Replace('/', '\\'));
            var master = Dnode(os, 1);
            var rootEntry = master is null ? null : ZapEntries(master).FirstOrDefault(e => e.Name == "ROOT").Values;
            if (rootEntry is not { Length: >= 1 })
            {
                AuditLog.Warning("scan", $"ZFS dataset {pool}/{dataset.Name}: its master node could not be read; its files are not listed.");
                continue;
            }
            var root = (long)rootEntry[0];
            var stack = new Stack<(long Obj, string Path, int Depth)>();
            var visited = new HashSet<long> { root };
            stack.Push((root, top, 0));
            while (stack.Count > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                var (obj, path, depth) = stack.Pop();
                var dir = Dnode(os, obj);
                if (dir is null)
                {
                    unreadable++;
                    continue;
                }
                directories++;
                // A folder with at least one level reports its first block's disk offset and the
                // first 16 bytes of its dnode as progress.
                if (dir[2] > 0)
                {
                    var first = Bp.At(dir, 64);
                    if (!first.IsHole && !first.IsEmbedded && Where(first.Dva(0)) is { } at)
                        onProgress(at, dir[..16]);
                }
                foreach (var (entryName, values, _) in ZapEntries(dir))
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Once past 10,000,000 entries over the whole walk, each further folder's list
                    // is left at its first entry.
                    if (++entries > MaxEntries) break;
                    if (values is not { Length: >= 1 }) continue;
                    var value = values[0];
                    // A directory entry packs its type in the top 4 bits and the object number in
                    // the low 48. 0x8000_0000_0000_0123 is a regular file (8), object 0x123.
                    var child = (long)value & 0xFFFF_FFFF_FFFF;     // the object number, in the low 48 bits
                    var kind = (int)(value >> 60);                  // the entry type: 4 a folder, 8 a file
                    // A backslash is legal in a ZFS name but separates path parts here, so it
                    // becomes '_'.
                    var name = entryName.Replace('\\', '_');
                    if (kind == 4)
                    {
                        // visited keeps a folder reached twice, or through a loop, from being
                        // walked again.
                        if (depth < MaxDepth && visited.Add(child))
                            stack.Push((child, path + "\\" + name, depth + 1));
                    }
                    else if (kind == 8 && includeExisting)
                    {
                        var node = Dnode(os, child);
                        if (node is null || Attributes(os, node) is not { } attrs)
                        {
                            unreadable++;
                            continue;
                        }
                        // Mode bits 0xF000 must give 0x8000, a regular file, and the dnode must be
                        // a plain file's content object. Symlinks and devices are skipped.
                        if ((attrs.Mode & 0xF000) != 0x8000 || node[0] != OtPlainFile) continue;
                        var file = Build(name, path, node, attrs, dataset.Name, nextId);
                        if (file is null) continue;
                        files++;
                        if (file.Confidence != RecoveryConfidence.Excellent) notWhole++;
                        if (file.SizeInBytes == 0) notDecoded++;
                        yield return file;
                    }
                }
            }
        }

        var skipped = _datasets.Where(d => d.Skipped is not null).ToList();
        AuditLog.Info("scan",
            $"ZFS walk of \"{pool}\" finished: {_datasets.Count(d => d.Objects is not null):N0} datasets, {directories:N0} folders, {files:N0} files"
            + (notWhole > 0 ? $", {notWhole:N0} of them not whole" : "")
            + (notDecoded > 0 ? $", {notDecoded:N0} listed without content (encrypted or redacted)" : "")
            + (unreadable > 0 ? $", {unreadable:N0} entries whose dnode or attributes could not be read" : "")
            + (_gangBlocks > 0 ? $", {_gangBlocks:N0} gang blocks not read" : "")
            + (_badChecksums > 0 ? $", {_badChecksums:N0} block copies that failed their checksum" : "")
            + (_rebuilt > 0 ? $", {_rebuilt:N0} blocks rebuilt from parity or another mirror disk after a checksum mismatch" : "")
            + (IncompleteZaps > 0 ? $", {IncompleteZaps:N0} folders or tables with fewer entries readable than they record" : "")
            + (skipped.Count > 0 ? "; not read: " + string.Join(", ", skipped.Select(d => $"{pool}/{d.Name} ({d.Skipped})")) : "")
            + ". Deleted files are not listed from ZFS records; a Deep Scan finds their content by signature.");
    }

    /// <summary>A recoverable file from a live object: its extents where it is stored plain, or a table of its blocks where not.</summary>
    private RecoverableFile? Build(string name, string path, byte[] node, Attrs attrs, string dataset, Func<int> nextId)
    {
        var size = attrs.Size;
        if (size <= 0 || size > _reader.Length * 64) return null;
        // The data block size is dn_datablkszsec × 512. A file of 300,000 bytes in 128 KiB blocks
        // has count (300,000 + 131,071) / 131,072 = 3.
        var blockSize = U16(node, 8) * 512;
        if (blockSize <= 0) return null;
        var count = (size + blockSize - 1) / blockSize;
        if (count > MaxFileBlocks) return null;
        var pointers = new Bp?[count];
        long unreadable = 0;
        LeafPointers(node, pointers, ref unreadable);
        var found = "A live file, listed in the ZFS dataset " + (dataset.Length == 0 ? "at the pool's root" : dataset)
            + " with its name and size, its blocks found through its dnode.";
        var live = pointers.Where(p => p.HasValue && !p.Value.IsHole).Select(p => p!.Value).ToList();
        if (live.Count == 0) return null;

        // Content the pool holds only encrypted, or not at all, is listed without it.
        var sealedBp = live.Where(p => p.UsesCrypt || p.IsEmbedded && p.EmbeddedType != 0).Select(p => (Bp?)p).FirstOrDefault();
        if (sealedBp is { } first)
        {
            return new RecoverableFile
            {
                Id = nextId(), Name = name, OriginalPath = "\\" + path, SizeInBytes = 0, DataOffset = 0,
                Modified = attrs.Modified, Exists = true, Method = DiscoveryMethod.FileSystemRecord,
                Confidence = RecoveryConfidence.Partial,
                ConfidenceReasons =
                [
                    found,
                    first.UsesCrypt
                        ? $"ZFS stores its {size:N0} bytes encrypted, which this version cannot read."
                        : $"ZFS records its {size:N0} bytes as redacted, so the pool does not hold them."
                ]
            };
        }

        var missing = 0L;
        foreach (var p in live)
            if (p.IsGang || !p.IsEmbedded && UsableDva(p) is null) missing++;
        // Missing blocks count as whole blocks, capped at the file's size. With 128 KiB blocks, 2
        // missing blocks in a 300,000-byte file lose 262,144 bytes.
        var lost = Math.Min(size, (missing + unreadable) * blockSize);
        var reasons = new List<string> { found };
        // Any compression, embedded data, or block whose logical size differs from the dnode's
        // turns extents off and the block table on. So does an assembled pool, where each block
        // must be read through the pool and checked.
        var compressed = IsAssembled || live.Any(p => p.IsEmbedded || p.Compression != CompressOff || p.LogicalSize != blockSize);
        if (lost >= size) return null;
        if (lost > 0)
            reasons.Add($"{lost:N0} of its {size:N0} bytes are in blocks that could not be read (unreadable indirect blocks, or gang blocks); they are left as zeros.");
        var confidence = lost > 0 ? RecoveryConfidence.Partial : RecoveryConfidence.Excellent;

        // Plain extents: neighbouring blocks that lie back to back on the disk merge into one
        // extent, and runs of missing blocks merge into one hole.
        if (!compressed)
        {
            // Stored as it is, on this one disk: its blocks are read straight from where they lie.
            var extents = new List<DataExtent>();
            foreach (var p in pointers)
            {
                var at = p.HasValue && !p.Value.IsHole && !p.Value.IsGang && UsableDva(p.Value) is { } dva
                    ? Where(dva) ?? -1 : -1;
                if (extents.Count > 0)
                {
                    var last = extents[^1];
                    if (at < 0 ? last.IsHole : !last.IsHole && last.Offset + last.Length == at)
                    {
                        extents[^1] = last with { Length = last.Length + blockSize };
                        continue;
                    }
                }
                // Every block, the last included, counts a whole blockSize. SizeInBytes is what
                // bounds the file's length.
                extents.Add(at < 0 ? DataExtent.Hole(blockSize) : new DataExtent(at, blockSize));
            }
            if (lost == 0)
                reasons.Add(extents.Count(r => !r.IsHole) <= 1 ? "It is stored in one piece." : $"Its {live.Count:N0} blocks are read in order.");
            return new RecoverableFile
            {
                Id = nextId(), Name = name, OriginalPath = "\\" + path, SizeInBytes = size,
                DataOffset = extents.FirstOrDefault(r => !r.IsHole).Offset,
                Extents = extents,
                Modified = attrs.Modified, Exists = true, Method = DiscoveryMethod.FileSystemRecord,
                Confidence = confidence, ConfidenceReasons = reasons
            };
        }

        // A plain file's compression value is off, so only real methods are named.
        var methods = string.Join(", ", live.Where(p => p.Compression != CompressOff).Select(p => CompressionName(p.Compression)).Distinct());
        if (methods.Length > 0)
            reasons.Add("ZFS stores it compressed (" + methods + "); it is decompressed as it is read.");
        if (live.Any(p => p.IsEmbedded))
            reasons.Add("Its content is kept inside its block pointer (ZFS embedded data).");
        return new RecoverableFile
        {
            Id = nextId(), Name = name, OriginalPath = "\\" + path, SizeInBytes = size,
            DataOffset = live.Where(p => !p.IsEmbedded && UsableDva(p) is not null)
                .Select(p => Where(UsableDva(p)!.Value) ?? 0).FirstOrDefault(),
            Compression = new CompressedContent { Type = BlockTableType, UnitSize = blockSize, Payload = BlockTable(pointers) },
            Modified = attrs.Modified, Exists = true, Method = DiscoveryMethod.FileSystemRecord,
            Confidence = confidence, ConfidenceReasons = reasons
        };
    }

    private static string CompressionName(int c) => c switch
    {
        CompressLzjb => "LZJB",
        CompressEmpty => "empty",
        >= CompressGzip1 and <= CompressGzip9 => $"gzip-{c - CompressGzip1 + 1}",
        CompressZle => "ZLE",
        CompressLz4 => "LZ4",
        _ => $"type {c}"
    };

    /// <summary>
    /// A file's blocks as <see cref="ReadFile"/> reads them: per block a tag (0 none, 1 a block on the disk,
    /// 2 embedded, 3 a block on the disk with its checksum), then what that block needs.
    /// </summary>
    private byte[] BlockTable(Bp?[] pointers)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        foreach (var p in pointers)
        {
            if (p is not { } bp || bp.IsHole || bp.IsGang || !bp.IsEmbedded && UsableDva(bp) is null)
            {
                writer.Write((byte)0);
                continue;
            }
            if (bp.IsEmbedded)
            {
                var payload = bp.EmbeddedPayload();
                writer.Write((byte)2);
                writer.Write((byte)bp.Compression);
                writer.Write(bp.LogicalSize);
                writer.Write((ushort)payload.Length);
                writer.Write(payload);
            }
            else
            {
                // Checksums are written only for an assembled pool, the one case where ReadFile
                // can ask the pool for a better copy.
                writer.Write((byte)(IsAssembled ? 3 : 1));
                writer.Write(Where(UsableDva(bp)!.Value)!.Value);
                writer.Write(bp.PhysicalSize);
                writer.Write(bp.LogicalSize);
                writer.Write((byte)bp.Compression);
                if (IsAssembled)
                {
                    writer.Write((byte)bp.Checksum);
                    for (var i = 0; i < 4; i++) writer.Write(bp.Word(12 + i));
                }
            }
        }
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Streams a file from its block table, starting at firstBlock. Each block comes out in chunks
    /// of at most chunkSize, and the last one is cut to the file's size. A short read or a
    /// malformed table ends the stream early.
    /// </summary>
    public static IEnumerable<byte[]> ReadFile(ISectorReader reader, RecoverableFile file, int chunkSize,
        long firstBlock = 0)
    {
        var content = file.Compression!;
        var blockSize = content.UnitSize;
        var remaining = file.SizeInBytes - firstBlock * blockSize;
        if (blockSize <= 0 || remaining <= 0) yield break;

        var table = content.Payload;
        var at = 0;
        var index = 0L;
        while (at < table.Length && remaining > 0)
        {
            var tag = table[at++];
            byte[]? data;
            var logical = blockSize;
            if (tag == 0)
            {
                // Skipped blocks still advance index, and for tags 1–3 the table position as well,
                // so that index stays aligned with block ids.
                if (index++ < firstBlock) continue;
                data = null;
            }
            else if (tag == 1 || tag == 3)
            {
                var size = tag == 1 ? 8 + 4 + 4 + 1 : 8 + 4 + 4 + 1 + 1 + 4 * 8;
                if (at + size > table.Length) yield break;
                var source = BinaryPrimitives.ReadInt64LittleEndian(table.AsSpan(at));
                var physical = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(at + 8));
                logical = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(at + 12));
                var compression = table[at + 16];
                var checksum = tag == 3 ? table[at + 17] : 0;
                var sum = tag == 3
                    ? new[] { BinaryPrimitives.ReadUInt64LittleEndian(table.AsSpan(at + 18)),
                              BinaryPrimitives.ReadUInt64LittleEndian(table.AsSpan(at + 26)),
                              BinaryPrimitives.ReadUInt64LittleEndian(table.AsSpan(at + 34)),
                              BinaryPrimitives.ReadUInt64LittleEndian(table.AsSpan(at + 42)) }
                    : Array.Empty<ulong>();
                at += size;
                if (index++ < firstBlock) continue;
                var block = reader.Read(source, physical);
                if (block.Length < physical) yield break;
                // Where ZFS's own check rejects this copy, the pool, if it can be assembled, is asked
                // for a copy of the same block that passes it.
                if (tag == 3 && ChecksumMatches(checksum, sum, block) == false
                    && (ZfsPoolReader.Find(reader)?.ReadVerified(source, physical, d => ChecksumMatches(checksum, sum, d) != false) is { } other)) block = other;
                data = Decompress(compression, block, logical);
            }
            else if (tag == 2)
            {
                if (at + 7 > table.Length) yield break;
                var compression = table[at];
                logical = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(at + 1));
                var length = BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(at + 5));
                at += 7;
                if (at + length > table.Length) yield break;
                var source = table[at..(at + length)];
                at += length;
                if (index++ < firstBlock) continue;
                data = Decompress(compression, source, logical);
            }
            else yield break;

            // A missing or short block is padded with zeros to the full block size, so every later
            // block keeps its place in the file.
            if (data is null) data = new byte[blockSize];
            else if (data.Length != blockSize) Array.Resize(ref data, blockSize);
            var emit = (int)Math.Min(blockSize, remaining);
            for (var from = 0; from < emit; from += chunkSize)
                yield return data[from..Math.Min(from + chunkSize, emit)];
            remaining -= emit;
            data = null;
        }
    }

    /// <summary>
    /// Reads count bytes at offset. Reading starts at the block holding offset and drops the bytes
    /// before it: offset 200,000 with 128 KiB blocks starts at block 1 and skips 68,928 bytes.
    /// </summary>
    public static byte[] ReadRange(ISectorReader reader, RecoverableFile file,
        long offset, int count)
    {
        var size = file.Compression!.UnitSize;
        if (size <= 0) return Array.Empty<byte>();
        var first = offset / size;
        var within = offset - first * size;
        using var output = new MemoryStream();
        foreach (var block in ReadFile(reader, file, 1 << 20, first))
        {
            var from = (int)Math.Min(within, block.Length);
            within -= from;
            output.Write(block, from, (int)Math.Min(block.Length - from, count - output.Length));
            if (output.Length >= count) break;
        }
        return output.ToArray();
    }

    // --- Objects and their contents --------------------------------------

    private byte[]? Dnode(ObjectSet os, long obj)
    {
        if (obj <= 0) return null;
        // The dnode block of the meta-dnode that holds this object. Its block size lives in
        // the meta-dnode itself, so the number of dnodes a block carries is not a constant.
        var meta = os.Meta;
        var blockSize = BinaryPrimitives.ReadUInt16LittleEndian(meta.AsSpan(8)) * 512;
        if (blockSize < 512) return null;
        var perBlock = blockSize / 512;
        // With 16 KiB dnode blocks, 32 dnodes fit in a block, so object 100 is block 3, slot 4.
        var blkid = obj / perBlock;

        if (!os.DnodeBlocks.TryGetValue(blkid, out var block))
        {
            // The cache is emptied once it is full, not trimmed. A later read of a block it held
            // goes back to the disk.
            if (os.DnodeBlocks.Count > CacheLimit) os.DnodeBlocks.Clear();
            block = ReadObjectBlock(meta, blkid);
            os.DnodeBlocks[blkid] = block;
        }
        if (block is null) return null;
        var at = (int)(obj % perBlock) * 512;
        if (at + 512 > block.Length || block[at] == 0) return null;
        var slots = block[at + 12] + 1;     // dn_extra_slots, for an object larger than one slot
        var length = slots * 512;
        // If the extra slots would run past the block, only the first slot is returned.
        return at + length <= block.Length ? block.AsSpan(at, length).ToArray() : block.AsSpan(at, 512).ToArray();
    }

    /// <summary>An object's bonus buffer, after its block pointers.</summary>
    private static byte[] Bonus(byte[] node)
    {
        // Bonus data begins after the block pointers. dn_nblkptr is clamped to 1..3, so a damaged
        // count cannot push the bonus offset off the dnode.
        var nPointers = Math.Clamp((int)node[3], 1, 3);     // dn_nblkptr
        var tail = 64 + nPointers * 128;
        var length = BinaryPrimitives.ReadUInt16LittleEndian(node.AsSpan(10));   // dn_bonuslen
        if (tail >= node.Length) return Array.Empty<byte>();
        return node.AsSpan(tail, Math.Min(node.Length - tail, length)).ToArray();
    }

    /// <summary>A block of an object, by walking its indirect levels.</summary>
    private byte[]? ReadObjectBlock(byte[] node, long blkid, bool strict = true)
    {
        var levels = node[2];
        var nPointers = node[3];
        // dn_indblkshift - 7: a 128 KiB indirect block (shift 17) holds 2^10 = 1024 pointers of
        // 128 bytes.
        var shift = node[1] - 7;            // log2 of the indirect block size, minus 128 pointers' worth
        var blockSize = BinaryPrimitives.ReadUInt16LittleEndian(node.AsSpan(8)) * 512;
        // Its own limits: 1..10 indirect levels (dn_nlevels), 1..3 block pointers (dn_nblkptr), and an
        // indirect block of 4 to 1024 pointers.
        if (levels is < 1 or > 10 || nPointers is < 1 or > 3 || shift is < 2 or > 10 || blkid < 0) return null;
        // Blocks past dn_maxblkid were never written, and return null rather than a hole.
        if ((ulong)blkid > BinaryPrimitives.ReadUInt64LittleEndian(node.AsSpan(16))) return null;   // dn_maxblkid
        var span = shift * (levels - 1);
        // At three levels of 1024 pointers, block 5,000,000 >> 20 picks root pointer 4, which is
        // past the three and gives null.
        var index = span >= 63 ? 0 : blkid >> span;
        if (index >= nPointers) return null;
        var bp = Bp.At(node, 64 + (int)index * 128);

        // Down through the indirect blocks to the leaf pointer holding this block.
        for (var level = levels - 1; level > 0; level--)
        {
            // A hole at any level means the block reads as zeros of the data block size.
            if (bp.IsHole) return new byte[blockSize];
            var indirect = ReadCached(bp);
            if (indirect is null) return null;
            var n = (int)((blkid >> (shift * (level - 1))) & ((1 << shift) - 1));
            if ((n + 1) * 128 > indirect.Length) return null;
            bp = Bp.At(indirect, n * 128);
        }
        return !bp.IsHole ? ReadBlock(bp, strict) : new byte[blockSize];
    }

    /// <summary>
    /// The leaf block pointers an object's own tree holds, in block-id order, found by walking its
    /// indirect blocks from the object's own block pointers.
    /// </summary>
    private void LeafPointers(byte[] node, Bp?[] into, ref long unreadable)
    {
        var levels = node[2];
        var nPointers = node[3];
        var shift = node[1] - 7;

        if (levels is < 1 or > 10 || nPointers is < 1 or > 3 || shift is < 2 or > 10)
        {
            unreadable = into.Length;
            return;
        }

        // The number of leaf blocks one pointer covers at the level below the root.
        var per = (levels - 1) == 0 ? 1L : 1L << Math.Min(62, shift * (levels - 1));
        for (var i = 0; i < nPointers; i++)
            Walk(Bp.At(node, 64 + i * 128), levels - 1, i * per, shift, into, ref unreadable);
    }

    private void Walk(Bp bp, int level, long first, int epbs, Bp?[] into, ref long unreadable)
    {
        if (first >= into.Length) return;
        if (level == 0)
        {
            into[first] = bp;
            return;
        }
        if (bp.IsHole) return;
        // How many leaf blocks one pointer at this level covers, derived from the indirect block
        // size in the object's own dnode rather than assumed to be 1024.
        var span = 1L << Math.Min(62, epbs * (level - 1));
        var indirect = ReadCached(bp);
        // An unreadable indirect block loses every leaf below it, up to the end of the file.
        if (indirect is null) { unreadable += Math.Min(into.Length - first, span << epbs); return; }
        for (var i = 0; i * 128 + 128 <= indirect.Length; i++)
        {
            var f = first + i * span;
            if (f >= into.Length) break;
            Walk(Bp.At(indirect, i * 128), level - 1, f, epbs, into, ref unreadable);
        }
    }

    /// <summary>A block, kept once read so that indirect and ZAP blocks are not read from disk again and again.</summary>
    private byte[]? ReadCached(Bp bp)
    {
        // The first two words hold the first DVA, which makes them the key. Embedded pointers hold
        // data rather than an address, so they are never cached.
        var key = (bp.Word(0), bp.Word(1));
        if (bp.IsEmbedded) return ReadBlock(bp);
        if (_cache.TryGetValue(key, out var cached)) return cached;
        var block = ReadBlock(bp);
        if (block is null) return null;
        if (_cache.Count > CacheLimit) _cache.Clear();
        _cache[key] = block;
        return block;
    }

    // --- Directories: micro ZAPs and fat ZAPs ----------------------------

    private List<(string Name, ulong[] Values, int IntSize)> ZapEntries(byte[] node)
    {
        var entries = new List<(string, ulong[], int)>();
        var head = ReadObjectBlock(node, 0);
        if (head is null || head.Length < 128) return entries;

        var magic = BinaryPrimitives.ReadUInt64LittleEndian(head);
        if (magic == ZbtMicro)
        {
            // A small directory lives wholly in block 0.
            for (var at = 64; at + 64 <= head.Length; at += 64)
            {
                // A micro ZAP entry is 64 bytes: the value (8), cd (4), pad (2), then a name of up
                // to 50 bytes.
                var name = Name(head, at + 14, 50);
                if (name != null) entries.Add((name, new ulong[] { BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(at)) }, 8));
            }
            return entries;
        }
        if (magic != ZbtHeader || BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(8)) != ZapMagic)
            return entries;

        // Leaf blocks are read from 1 up to dn_maxblkid, capped at 65,536. Block 0 is the header
        // and is not read as a leaf.
        var limit = Math.Min((long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(node.AsSpan(16)), MaxZapBlocks), MaxZapBlocks);
        for (long b = 1; b <= limit; b++)
        {
            var leaf = ReadObjectBlock(node, b);
            if (leaf is null || leaf.Length < 1024) continue;
            if (BinaryPrimitives.ReadUInt64LittleEndian(leaf) != ZbtLeaf
                || BinaryPrimitives.ReadUInt32LittleEndian(leaf.AsSpan(24)) != ZapLeafMagic) continue;  // ZAP_LEAF_MAGIC
            ParseLeaf(leaf, entries);
        }

        // A fat ZAP's header records how many entries it holds, so one read with fewer is
        // counted as incomplete.
        if ((uint)entries.Count < BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(72)))
            IncompleteZaps++;
        return entries;
    }

    private static void ParseLeaf(byte[] leaf, List<(string, ulong[], int)> into)
    {
        // A leaf's hash table holds 1/32 of its size in 2-byte entries: a 16 KiB leaf has 512
        // entries taking 1024 bytes, after a 48-byte header.
        var slots = 1 << (BitOperations.Log2((uint)leaf.Length) - 5);
        var hashEntries = 2 * slots;                // two bytes each
        // Chunks are 24 bytes each. The two subtracted allow for the hash table's rounding at the
        // end of the block.
        var chunks = (leaf.Length - hashEntries) / 24 - 2;
        var arrays = 48 + hashEntries;              // where the array chunks begin

        for (var i = 0; i < chunks; i++)
        {
            var c = arrays + i * 24;
            if (c + 24 > leaf.Length) break;
            if (leaf[c] != 252) continue;            // ZAP_CHUNK_ENTRY
            var intSize = leaf[c + 1];
            var nameChunk = BinaryPrimitives.ReadUInt16LittleEndian(leaf.AsSpan(c + 4));
            var valueLength = BinaryPrimitives.ReadUInt16LittleEndian(leaf.AsSpan(c + 6));
            var valueChunk = BinaryPrimitives.ReadUInt16LittleEndian(leaf.AsSpan(c + 8));
            var valueCount = BinaryPrimitives.ReadUInt16LittleEndian(leaf.AsSpan(c + 10));
            if (intSize is not (1 or 2 or 4 or 8) || valueLength < 1) continue;

            var nameBytes = LeafArray(leaf, arrays, chunks, nameChunk, valueLength);
            var valueBytes = LeafArray(leaf, arrays, chunks, valueChunk, valueCount * intSize);
            if (nameBytes is null || valueBytes is null) continue;
            var name = Name(nameBytes, 0, nameBytes.Length);
            if (name == null) continue;

            var values = new ulong[valueCount];
            for (var v = 0; v < valueCount; v++)
            {
                ulong x = 0;
                // ZAP integers are big-endian within each value, whatever the pool's byte order.
                for (var b = 0; b < intSize; b++) x = (x << 8) | valueBytes[v * intSize + b];
                values[v] = x;
            }
            into.Add((name, values, intSize));
        }
    }

    /// <summary>Gathers a name or value that runs over a chain of array chunks.</summary>
    private static byte[]? LeafArray(byte[] leaf, int start, int chunks, int chunk, int length)
    {
        if (length > 1 << 20) return null;
        var result = new byte[length];
        var written = 0;
        var hops = 0;
        while (written < length)
        {
            // The hop count keeps a chain that loops back on itself from running forever.
            if (chunk >= chunks || ++hops > chunks) return null;
            var at = start + chunk * 24;
            if (leaf[at] != 251) return null;        // ZAP_LEAF_ARRAY
            var n = Math.Min(21, length - written);  // ZAP_LEAF_ARRAY_BYTES
            System.Array.Copy(leaf, at + 1, result, written, n);
            written += n;
            // Each array chunk holds 21 bytes, then the next chunk's index at byte 22.
            chunk = BinaryPrimitives.ReadUInt16LittleEndian(leaf.AsSpan(at + 22));
        }
        return result;
    }

    /// <summary>A name from a ZAP entry, or null where it is empty, "." or "..", or holds a control character, '/' or invalid UTF-8.</summary>
    private static string? Name(byte[] b, int at, int max)
    {
        var end = Array.IndexOf(b, (byte)0, at, max);
        var length = (end < 0 ? at + max : end) - at;
        if (length <= 0) return null;
        var name = Encoding.UTF8.GetString(b, at, length);
        // Names with a control character, a replaced invalid UTF-8 byte, or a '/' are dropped,
        // along with "." and "..", so a path built from them stays unambiguous.
        if (name.Any(char.IsControl) || name.Contains('\uFFFD') || name is "." or "..") return null;
        return name.Contains('/') ? null : name;
    }

    // --- System attributes (SA), used when znode_phys is gone ------------

    /// <summary>
    /// Registers the default attribute numbers, then reads the object set's SA_ATTRS registry and
    /// layouts so a bonus buffer can be decoded by offset.
    /// </summary>
    private void LoadAttributeTables(ObjectSet os)
    {
        os.Numbers = new(StringComparer.Ordinal);
        os.Lengths = new();
        os.Layouts = new();

        for (var i = 0; i < DefaultAttributes.Length; i++)
        {
            os.Numbers[DefaultAttributes[i].Name] = i;
            os.Lengths[i] = DefaultAttributes[i].Length;
        }

        // Master node -> SA_ATTRS -> REGISTRY, LAYOUTS.
        var master = Dnode(os, 1);
        if (master is null) return;
        var attrs = ZapEntries(master).FirstOrDefault(e => e.Name == "SA_ATTRS").Values;
        if (attrs is not { Length: >= 1 }) return;
        var attrObject = Dnode(os, (long)attrs[0]);
        if (attrObject is null) return;
        var tables = ZapEntries(attrObject);

        var registry = tables.FirstOrDefault(e => e.Name == "REGISTRY").Values;
        if (registry is { Length: >= 1 } && Dnode(os, (long)registry[0]) is { } reg)
            foreach (var (name, v, _) in ZapEntries(reg))
                if (v is { Length: >= 1 })
                {
                    // Each entry packs the attribute number in its low 16 bits and, from bit 24,
                    // the length of a fixed-length attribute (0 for a variable-length one).
                    var packed = v[0];
                    var number = (int)(packed & 0xFFFF);
                    os.Numbers[name] = number;
                    // 0x0010_0000_0000_0005 registers attribute 5 with a fixed length of 16.
                    os.Lengths[number] = (int)((packed >> 24) & 0xFFFF);
                }

        var layouts = tables.FirstOrDefault(e => e.Name == "LAYOUTS").Values;
        if (layouts is { Length: >= 1 } && Dnode(os, (long)layouts[0]) is { } lay)
            foreach (var (name, v, _) in ZapEntries(lay))
                if (int.TryParse(name, out var n)) os.Layouts[n] = v.Select(x => (ushort)x).ToArray();
    }

    /// <summary>Size, modification time and mode of a living object.</summary>
    private Attrs? Attributes(ObjectSet os, byte[] node)
    {
        var bonus = Bonus(node);
        if (node[4] == OtZnode) // a DMU_OT_ZNODE bonus: the older znode_phys layout
        {
            if (bonus.Length < 128) return null;
            return new Attrs(BinaryPrimitives.ReadUInt64LittleEndian(bonus.AsSpan(72)),                                 // zp_mode
                (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(bonus.AsSpan(80)), long.MaxValue),        // zp_size
                Time(BinaryPrimitives.ReadUInt64LittleEndian(bonus.AsSpan(16)),                                         // zp_mtime
                     BinaryPrimitives.ReadUInt64LittleEndian(bonus.AsSpan(24))));                                       // nanoseconds
        }

        if (node[4] != OtSa || bonus.Length < 8 || BinaryPrimitives.ReadUInt32LittleEndian(bonus) != SaMagic)
            return null;

        if (os.Layouts is null) LoadAttributeTables(os);
        var word = BinaryPrimitives.ReadUInt16LittleEndian(bonus.AsSpan(4));
        var layout = word & 0x3FF;
        // Layout 0 is read as 1.
        if (layout == 0) layout = 1;
        // The header length is kept in 8-byte units: 3 gives 24 bytes, and the attributes start at
        // byte 24.
        var lenStart = ((word >> 10) & 0x3F) * 8;                 // ((hdr.sa_layout_info >> 10) & 0x3f) << 3
        if (!os.Layouts!.TryGetValue(layout, out var shape)) return null;

        // The bonus buffer holds the lengths of the variable-length attributes at offset 6;
        // an attribute with a declared length in the registry needs none.
        var offsets = new Dictionary<int, (int Offset, int Length)>();
        var at = lenStart;
        var varIndex = 0;
        foreach (var attr in shape)
        {
            var length = os.Lengths!.GetValueOrDefault(attr, 0);
            if (length == 0)
            {
                // The table of variable lengths must fit between byte 6 and the end of the header,
                // or the object is not decoded.
                if (6 + 2 * varIndex + 2 > lenStart) return null;
                length = BinaryPrimitives.ReadUInt16LittleEndian(bonus.AsSpan(6 + 2 * varIndex));
                varIndex++;
            }
            offsets[attr] = (at, length);
            // Each attribute starts on an 8-byte boundary: at 24 with length 12 moves on to 40.
            at = at + length + 7 & ~7;
        }

        ulong? Field(string name, int index = 0)
        {
            if (!os.Numbers!.TryGetValue(name, out var n) || !offsets.TryGetValue(n, out var field)
                || field.Length < (index + 1) * 8 || field.Offset + (index + 1) * 8 > bonus.Length)
                return null;
            return BinaryPrimitives.ReadUInt64LittleEndian(bonus.AsSpan(field.Offset + index * 8));
        }
        // Mode and size are required, and a missing time leaves Modified null.
        if (Field("ZPL_MODE") is not { } mode || Field("ZPL_SIZE") is not { } size) return null;
        var modified = Field("ZPL_MTIME", 0) is { } seconds ? Time(seconds, Field("ZPL_MTIME", 1) ?? 0) : null;
        return new Attrs(mode, (long)Math.Min(size, long.MaxValue), modified);
    }

    /// <summary>A UTC time from seconds since 1970 and nanoseconds.</summary>
    private static DateTime? Time(ulong seconds, ulong nanos)
    {
        // Zero is read as no time, and any time after the end of year 9999 as unknown.
        if (seconds == 0 || seconds > 253402300799) return null;         // year 9999
        return DateTime.UnixEpoch.AddSeconds(seconds).AddTicks((long)Math.Min(nanos, 999999999) / 100);
    }

    // --- Block pointers, Dvas and block bodies ---------------------------

    /// <summary>The first of a block pointer's three copies this pool has a device for.</summary>
    private Dva? UsableDva(Bp bp)
    {
        for (var i = 0; i < 3; i++)
        {
            var dva = bp.Dva(i);
            // A copy counts only if it has an allocated size, a vdev with a known base, and is not
            // a gang block.
            if (dva.Allocated != 0 && _bases.ContainsKey(dva.Vdev) && !dva.Gang) return dva;
        }
        return null;
    }

    /// <summary>Where a Dva lies on the disk this was given, from its vdev's own base on the disk.</summary>
    private long? Where(Dva dva)
        => _bases.TryGetValue(dva.Vdev, out var at) && dva.Offset <= long.MaxValue - at ? at + dva.Offset : null;

    /// <summary>A block at a block pointer: checksummed, decompressed, and tried through its other copies.</summary>
    private byte[]? ReadBlock(Bp bp, bool strict = true)
    {
        if (bp.IsEmbedded)
            return bp.EmbeddedType == 0 ? Decompress(bp.Compression, bp.EmbeddedPayload(), bp.LogicalSize) : null;
        if (bp.IsHole) return new byte[bp.LogicalSize];
        // An encrypted dataset's file contents are AES ciphertext here. Index (indirect) blocks are
        // still cleartext, so traversal works; only user-data (level 0) blocks are left encrypted, and this
        // build has no key, so they are treated as unreadable rather than decompressed into garbage.
        if (bp.UsesCrypt && bp.Level == 0) return null;

        byte[]? lastBad = null;
        for (var i = 0; i < 3; i++)
        {
            var dva = bp.Dva(i);
            if (dva.Allocated == 0) continue;
            var at = Where(dva);
            if (at is null) continue;
            if (dva.Gang) { _gangBlocks++; continue; }
            var data = _reader.Read(at.Value, bp.PhysicalSize);
            if (data.Length < bp.PhysicalSize) continue;
            var matches = ChecksumMatches(bp, data);
            // This copy is wrong. Where the pool is assembled from its disks, the same block is read
            // through it, from parity or another mirror disk, and accepted when its checksum is.
            // Where it is not, or where that copy is also wrong, the next copy is tried.
            if (matches is false && _pool?.ReadVerified(at.Value, bp.PhysicalSize, d => ChecksumMatches(bp, d) is not false) is { } rebuilt)
            {
                _rebuilt++;
                return Decompress(bp.Compression, rebuilt, bp.LogicalSize);
            }
            if (matches is false) { _badChecksums++; lastBad ??= data; continue; }
            return Decompress(bp.Compression, data, bp.LogicalSize);
        }
        // Non-strict reads fall back on a copy that failed its checksum instead of nothing.
        return strict ? null : lastBad is null ? null : Decompress(bp.Compression, lastBad, bp.LogicalSize);
    }

    /// <summary>Whether a block's contents match its own checksum. Null when its checksum cannot be tried.</summary>
    private static bool? ChecksumMatches(Bp bp, byte[] data)
        => ChecksumMatches(bp.Checksum, new[] { bp.Word(12), bp.Word(13), bp.Word(14), bp.Word(15) }, data);

    /// <summary>
    /// Compares four checksum words. Fletcher sums wrap at 64 bits, as ZFS computes them. Types not
    /// listed here give null, not false.
    /// </summary>
    private static bool? ChecksumMatches(int checksum, ReadOnlySpan<ulong> expected, byte[] data)
    {
        Span<ulong> got = stackalloc ulong[4];
        switch (checksum)
        {
            case 1: case 7: // fletcher-4, which "on" also means
                ulong a0 = 0, a1 = 0, a2 = 0, a3 = 0;
                for (var i = 0; i + 4 <= data.Length; i += 4)
                {
                    a0 += BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i));
                    a1 += a0; a2 += a1; a3 += a2;
                }
                got[0] = a0; got[1] = a1; got[2] = a2; got[3] = a3; break;
            case 6: // fletcher-2
                ulong f0 = 0, f1 = 0, f2 = 0, f3 = 0;
                for (var i = 0; i + 16 <= data.Length; i += 16)
                {
                    f0 += BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(i));
                    f1 += BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(i + 8));
                    f2 += f0; f3 += f1;
                }
                got[0] = f0; got[1] = f1; got[2] = f2; got[3] = f3; break;
            case 8: // sha-256
                var h = SHA256.HashData(data);
                for (var i = 0; i < 4; i++) got[i] = BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(i * 8));
                break;
            case 2: // the "off" marker: nothing to check
                return true;
            default: return null;
        }
        for (var i = 0; i < 4; i++)
            if (got[i] != expected[i]) return false;
        return true;
    }

    /// <summary>Decompresses a block's contents to their logical length.</summary>
    internal static byte[]? Decompress(int compression, byte[] source, int logical)
    {
        // Logical sizes up to 16 MiB, the largest ZFS record, are accepted. Anything else is
        // refused.
        if (logical <= 0 || logical > 16 << 20) return null;
        switch (compression)
        {
            // Off, "on" and unset need no decoding: the first logical bytes are returned, or null
            // if the source is shorter.
            case 2: case 1: case 0: return source.Length >= logical ? source[..logical] : null;
            case 4: return new byte[logical];
            case 3: return Lzjb(source, logical);
            case 15: // lz4: four bytes of length, big-endian, then the block
                if (source.Length < 4) return null;
                var n = (int)BinaryPrimitives.ReadUInt32BigEndian(source);
                // The stated length must fit inside the source. The padding after it is ignored.
                if (n is < 0 || n > source.Length - 4) return null;
                var output = new byte[logical];
                return Lz4Block(source.AsSpan(4, n), output) == logical ? output : null;
            case 16: // zstd: a big-endian length, then a frame.
                if (source.Length < 8) return null;
                var length = (long)BinaryPrimitives.ReadUInt32BigEndian(source);
                // An 8-byte header comes before the frame here, but only its first 4 bytes, the
                // length, are read.
                if (length < 4 || length > source.Length - 8) return null;
                var raw = source.AsSpan(8, (int)length);
                var plain = Zstd.Decompress(raw, logical);
                if (plain is null)
                {
                    // A frame written without its magic number is tried again with it in front.
                    var framed = new List<byte> { 0x28, 0xB5, 0x2F, 0xFD };
                    foreach (var b in raw) framed.Add(b);
                    plain = Zstd.Decompress(framed.ToArray(), logical);
                }
                return plain is not null && plain.Length == logical ? plain : null;
            case 14: // zle
                return Zle(source, logical, 64);
            // Every gzip level decodes the same way, as a zlib stream.
            case 5 or 6 or 7 or 8 or 9 or 10 or 11 or 12 or 13:
                try
                {
                    using var zlib = new ZLibStream(new MemoryStream(source), CompressionMode.Decompress);
                    var inflated = new byte[logical];
                    var got = 0;
                    int read;
                    while (got < logical && (read = zlib.Read(inflated, got, logical - got)) > 0) got += read;
                    return got == logical ? inflated : null;
                }
                catch (InvalidDataException) { return null; }
            default: return null;
        }
    }

    /// <summary>
    /// Decodes one LZ4 block into <paramref name="dst"/>, returning the number of bytes written, or
    /// a negative value if the block is malformed. ZFS hands the block over with its four-byte
    /// big-endian length already removed, so the sequences run to the end of the block with no
    /// dictionary, and the last sequence holds only a literal run with no match after it.
    /// </summary>
    internal static int Lz4Block(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        int s = 0, d = 0;
        while (s < src.Length)
        {
            var token = src[s++];
            var runs = token >> 4;
            if (runs == 15) { byte b; do { if (s >= src.Length) return -1; b = src[s++]; runs += b; } while (b == 255); }
            // Each length is checked against what remains of both buffers before copying, so bad
            // input returns -1 and never writes outside them.
            if (runs > src.Length - s || runs > dst.Length - d) return -1;
            src.Slice(s, runs).CopyTo(dst.Slice(d));
            s += runs; d += runs;
            if (s >= src.Length) break;                         // the last sequence carries no match

            if (s + 2 > src.Length) return -1;
            var offset = src[s] | (src[s + 1] << 8);
            s += 2;
            // An offset of zero, or one reaching back before the output's start, is malformed.
            if (offset == 0 || offset > d) return -1;

            var match = token & 0xF;
            if (match == 15) { byte b; do { if (s >= src.Length) return -1; b = src[s++]; match += b; } while (b == 255); }
            match += 4;
            if (match > dst.Length - d) return -1;

            // A match may overlap its own output, which is how a run is expanded.
            for (var i = 0; i < match; i++) { dst[d] = dst[d - offset]; d++; }
        }
        return d;
    }

    /// <summary>LZJB, the compression older pools use.</summary>
    internal static byte[]? Lzjb(byte[] src, int logical)
    {
        const int Window = 1024, Mask = Window - 1, MatchBits = 6, MatchMin = 3;
        var output = new byte[logical];
        var s = 0; var d = 0;
        var history = 0x80; var bits = 0;
        while (d < logical)
        {
            history <<= 1;
            if (history == 256)
            {
                if (s >= src.Length) return null;
                history = 1;
                bits = src[s++];
            }
            if ((bits & history) != 0)
            {
                if (s + 2 > src.Length) return null;
                // The top 6 bits of a copy's first byte give its length minus 3. The low 10 bits
                // of the pair give the distance back, within a 1 KiB window.
                var match = (src[s] >> (8 - MatchBits)) + MatchMin;
                var offset = ((src[s] << 8) | src[s + 1]) & Mask;
                s += 2;
                var from = d - offset;
                if (from < 0) return null;
                while (match-- > 0 && d < logical) output[d++] = output[from++];
            }
            else
            {
                if (s >= src.Length) return null;
                output[d++] = src[s++];
            }
        }
        return output;
    }

    /// <summary>Zero-run-length encoding: a run of zero bytes becomes one count.</summary>
    internal static byte[]? Zle(byte[] src, int logical, int n)
    {
        var output = new byte[logical];
        var s = 0; var d = 0;
        while (s < src.Length && d < logical)
        {
            // A count byte of up to n - 1 is followed by that count plus one literal bytes. Above
            // that, it stands for count + 1 - n zero bytes, left as zeros in the output.
            var b = 1 + src[s++];
            if (b <= n)
            {
                if (s + b > src.Length || d + b > logical) return null;
                System.Array.Copy(src, s, output, d, b);
                s += b; d += b;
            }
            else
            {
                b -= n;
                if (d + b > logical) return null;
                d += b;
            }
        }
        // The output must come out at exactly the logical size, or the block is refused.
        return d == logical ? output : null;
    }

    private static ushort U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at, 2));
    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at, 4));
    private static int I32(byte[] b, int at) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at, 4));
    private static long I64(byte[] b, int at) => BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(at, 8));
    private static ulong U64(byte[] b, int at) => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at, 8));

    // --- ZFS nvpair lists, as written on a pool's labels -----------------

    /// <summary>A decoded NvList: strings, numbers, and nested lists and arrays of lists.</summary>
    private sealed class NvList
    {
        private readonly Dictionary<string, object?> _pairs = new();
        private readonly HashSet<string> _names = new(StringComparer.Ordinal);
        public T? Get<T>(string name) => _pairs.TryGetValue(name, out var v) && v is T t ? t : default;

        /// <summary>Whether a field was written at all, where its own default would read as present.</summary>
        public bool Has(string name) => _names.Contains(name);

        /// <summary>Parses an nvpair list: its version and flags, then each pair.</summary>
        public static NvList? Parse(byte[] b, ref int at, int depth)
        {
            if (depth > 8 || at + 8 > b.Length) return null;
            at += 8;            // the list's version and flags
            var list = new NvList();
            for (var guard = 0; guard < 4096; guard++)
            {
                if (at + 8 > b.Length) return null;
                var encodedSize = BE32(b, at);
                if (encodedSize == 0) { at += 8; return list; }
                var end = at + encodedSize;
                if (encodedSize < 16 || end > b.Length) return null;

                var q = at + 8;     // after the two encoded sizes
                var nameLength = BE32(b, q);
                if (nameLength <= 0 || nameLength > 256 || q + 4 + nameLength > end) return null;
                var name = Encoding.ASCII.GetString(b, q + 4, nameLength);
                q += 4 + ((nameLength + 3) & ~3);
                if (q + 8 > end) return null;
                var type = BE32(b, q);
                var elements = BE32(b, q + 4);
                q += 8;
                list._names.Add(name);   // even where the value below is not one this build reads

                switch (type)
                {
                    case 7: case 8:                      // uint64 and int64
                        if (q + 8 <= end) list._pairs[name] = BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(q));
                        break;
                    case 9:                              // string
                        if (q + 4 <= end)
                        {
                            var length = BE32(b, q);
                            if (length >= 0 && q + 4 + length <= end) list._pairs[name] = Encoding.UTF8.GetString(b, q + 4, length);
                        }
                        break;
                    case 19:                             // nvlist
                        var nested = q;
                        var sub = Parse(b, ref nested, depth + 1);
                        if (sub is not null) list._pairs[name] = sub;
                        break;
                    case 20:                             // an array of nvlists
                        var children = new List<NvList>();
                        var inner = q;
                        for (var i = 0; i < elements && i < 1024; i++)
                        {
                            var child = Parse(b, ref inner, depth + 1);
                            if (child is null) break;
                            children.Add(child);
                        }
                        list._pairs[name] = children;
                        break;
                }
                at = end;
            }
            return null;
        }

        private static int BE32(byte[] b, int at) => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(at));
    }
}
