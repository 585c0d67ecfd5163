namespace DataRecoveryPro.Core.Devices.Images;

using System.Buffers.Binary;

/// <summary>
/// A .hdd expanding image: a table of cluster offsets, with clusters the disk does not yet
/// own falling through to the same table in its parent .hdd — which is how Parallels chains
/// snapshots.
/// </summary>
internal sealed class ParallelsImage : IImageSource
{
    /// <summary>
    /// Caps the cluster size so a damaged header cannot ask for a huge allocation per read.
    /// </summary>
    private const long MaxClusterBytes = 64L * 1024 * 1024;
    private readonly FileStream _file;
    private readonly uint[] _table;
    private readonly long _clusterBytes;
    private readonly long _unit;
    private readonly IImageSource? _parent;

    public long Length { get; }
    public string Format { get; }

    public static bool IsParallels(ReadOnlySpan<byte> head) =>
        head.Length >= 16
        && (head[..16].SequenceEqual("WithoutFreeSpace"u8) || head[..16].SequenceEqual("WithouFreSpacExt"u8));

    public ParallelsImage(string path, IImageSource? parent)
    {
        _file = FileAt.OpenRead(path);
        try
        {
            var h = FileAt.Read(_file, 0, 64);
            if (h.Length < 64 || !IsParallels(h)) throw new InvalidDataException("The Parallels header is incomplete.");
            var extended = h[..16].SequenceEqual("WithouFreSpacExt"u8);
            long sectorsPerCluster = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(28));
            long tableEntries = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(32));
            // Clamped to 2^53 - 1 so heads * 512 below stays within a long.
            long heads = (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(36)), (1UL << 53) - 1);
            if (!extended) heads &= 0xFFFFFFFFL;   // The base header keeps 32 bits of disk size.
            _clusterBytes = sectorsPerCluster * 512;
            if (_clusterBytes is <= 0 or > MaxClusterBytes) throw new InvalidDataException("The Parallels cluster size is damaged.");
            if (heads <= 0 || tableEntries <= 0) throw new InvalidDataException("The Parallels disk size is damaged.");
            // Extended images address data in whole clusters; older ones in 512-byte sectors.
            _unit = extended ? _clusterBytes : 512;
            // Capped just under 1 GiB so the int byte count cannot overflow; a longer table is cut
            // short, and clusters past it read from the parent.
            var table = FileAt.Read(_file, 64, (int)Math.Min(tableEntries * 4, (1L << 30) - 1));
            _table = new uint[table.Length / 4];
            for (var i = 0; i < _table.Length; i++) _table[i] = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i * 4));
            // The smaller of the header size and the table's reach, so every offset below Length
            // maps to a table entry. Example: 1,000 sectors with 1 entry of 256 KiB clusters gives
            // 512,000 bytes.
            Length = Math.Min(heads * 512, tableEntries * _clusterBytes);
            _parent = parent;
            Format = parent is null ? "Parallels Disk (Expanding)" : "Parallels Disk (Snapshot)";
        }
        catch { _file.Dispose(); throw; }
    }

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length) return Array.Empty<byte>();
        var want = (int)Math.Min(count, Length - offset);
        var result = new byte[want];
        var pos = 0;
        while (pos < want)
        {
            long offs = offset + pos;
            // Which table entry holds this offset; skip is the position inside that cluster.
            long entry = offs / _clusterBytes;
            long skip = offs % _clusterBytes;
            // Never crosses a cluster boundary, so each pass resolves exactly one table entry.
            var n = (int)Math.Min(want - pos, _clusterBytes - skip);
            var cluster = entry < _table.Length ? _table[entry] : 0u;
            // Entry zero means the cluster is not in this layer; the parent supplies it at the
            // same disk offset.
            if (cluster == 0) ParentAt.Read(_parent, offs, result, pos, n);
            else FileAt.ReadInto(_file, cluster * _unit + skip, result, pos, n);
            pos += n;
        }
        return result;
    }

    public void Dispose()
    {
        _file.Dispose();
        // This image owns its parent layer and disposes it as well.
        _parent?.Dispose();
    }

    /// <summary>The folder's <c>DiskDescriptor.xml</c>, or <c>null</c> when it has none.</summary>
    public static string? DescriptorIn(string folder)
    {
        var path = Path.Combine(folder, "DiskDescriptor.xml");
        return File.Exists(path) ? path : null;
    }

    /// <summary>The disks a recognized <c>.hdd</c> folder holds.</summary>
    /// <remarks>
    /// Every disk is a <c>.hdd</c> folder holding a <c>DiskDescriptor.xml</c>; a disk's own
    /// data is in <c>.hds</c> images inside its folder. A <c>.hdd</c> folder without a
    /// descriptor is how a machine stores pass-through disks, whose data sits outside the
    /// VM — so the .hds images decide what counts as a disk here.
    /// </remarks>
    public static IReadOnlyList<string> DisksInVm(string folder)
    {
        try
        {
            // A folder counts when it has a descriptor or at least one .hds image; the name order
            // keeps the list stable.
            return Directory.EnumerateDirectories(folder, "*.hdd")
                .Where(d => DescriptorIn(d) is not null || Directory.EnumerateFiles(d, "*.hds").Any())
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder yields no disks rather than failing the whole VM scan.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Opens a disk given as a .hdd folder — the recognized bundle, or a machine's disks
    /// copied into one folder.
    /// </summary>
    public static IImageSource OpenBundle(string folder, string? only = null)
    {
        var descriptor = DescriptorIn(folder);
        if (descriptor is null)
        {
            // Without a descriptor the largest .hds is taken as the disk, unless the caller named
            // one.
            var file = Directory.EnumerateFiles(folder, "*.hds").OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault()
                ?? throw new ImageRefusedException("This Parallels disk folder holds no .hds file; the disk's data is missing.");
            return OpenLayer(only ?? file, "Plain", null);
        }
        // No resolver here either, so loading through the reader below cannot fetch external
        // content.
        var doc = new System.Xml.XmlDocument { XmlResolver = null };
        using (var s = FileAt.OpenRead(descriptor))
        {
            // Resolver = null leaves the DTD unfetched; the private subset matters because doubling entities declared there would expand.
            var s2 = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = 16L * 1024 * 1024 };
            using (var r = System.Xml.XmlReader.Create(s, s2))
            {
                doc.Load(r);
            }
        }
        var parentOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Xml.XmlNode snap in doc.SelectNodes("//Snapshots/Shot")!)
        {
            var guid = snap["GUID"]?.InnerText.Trim();
            // A missing ParentGUID becomes "", which ends the chain walk below.
            if (!string.IsNullOrEmpty(guid)) parentOf[guid] = snap["ParentGUID"]?.InnerText.Trim() ?? "";
        }
        var storages = new List<(long Start, long End, Dictionary<string, (string File, string Type)> Layers)>();
        foreach (System.Xml.XmlNode st in doc.SelectNodes("//StorageData/Storage")!)
        {
            // A missing or unparsable Start or End stays zero, and the end > start check below
            // then drops that storage.
            long.TryParse(st["Start"]?.InnerText, out var start);
            long.TryParse(st["End"]?.InnerText, out var end);
            var layers = new Dictionary<string, (string File, string Type)>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Xml.XmlNode img in st.SelectNodes("Image")!)
            {
                var guid = img["GUID"]?.InnerText.Trim() ?? "";
                var file = img["File"]?.InnerText.Trim() ?? "";
                // The file is named by its own basename, not by the Type it reports.
                if (file.Length > 0) layers[guid] = (Path.Combine(folder, ImageChain.NameOf(file)), img["Type"]?.InnerText.Trim() ?? "");
            }
            if (end > start && layers.Count > 0) storages.Add((start, end, layers));
        }
        if (storages.Count == 0) throw new ImageRefusedException("This Parallels disk's DiskDescriptor.xml lists no storage; the bundle is damaged.");
        // The chain a .pvm snapshot points at — or the one layer a disk folder was copied on its own.
        string? leaf = null;
        if (only is not null)
        {
            // Matching uses only the first storage's layers; no match leaves leaf null, so the
            // TopGUID fallback applies.
            var match = storages[0].Layers.FirstOrDefault(kv => string.Equals(Path.GetFullPath(kv.Value.File), Path.GetFullPath(only), StringComparison.OrdinalIgnoreCase));
            leaf = match.Key;
        }
        leaf ??= doc.SelectSingleNode("//Snapshots/TopGUID")?.InnerText.Trim();
        if (string.IsNullOrEmpty(leaf) || !storages[0].Layers.ContainsKey(leaf))
            leaf = parentOf.Keys.FirstOrDefault(id => !parentOf.Values.Contains(id, StringComparer.OrdinalIgnoreCase) && storages[0].Layers.ContainsKey(id))
                ?? storages[0].Layers.Keys.First();
        var chain = new List<string>();
        // Walks from leaf to base; an empty or all-zero GUID marks the base.
        for (var g = leaf; !string.IsNullOrEmpty(g) && !IsEmptyGuid(g); g = parentOf.GetValueOrDefault(g))
        {
            // A repeated GUID would loop forever, so a cycle is refused.
            if (chain.Contains(g, StringComparer.OrdinalIgnoreCase)) throw new ImageRefusedException("This Parallels disk's snapshot list loops back on itself; DiskDescriptor.xml is damaged.");
            if (chain.Count >= 64) throw new ImageRefusedException($"This Parallels disk lists more than {64} snapshots in one chain; DiskDescriptor.xml is damaged.");
            chain.Add(g);
        }
        var pieces = new List<(long Start, long Length, IImageSource Source)>();
        try
        {
            foreach (var s in storages.OrderBy(s => s.Start))
            {
                long start = s.Start, end = s.End;
                var layers = s.Layers;
                IImageSource? parent = null;
                // Layers open base first, each becoming the parent of the next, so the last one
                // opened is the leaf.
                foreach (var g in chain.AsEnumerable().Reverse())
                {
                    if (!layers.TryGetValue(g, out var layer)) continue;
                    // The layers opened so far for this storage are disposed here; earlier
                    // storages are in pieces and are disposed by the catch.
                    if (!File.Exists(layer.File)) { parent?.Dispose(); throw new ImageRefusedException($"This Parallels disk needs '{Path.GetFileName(layer.File)}', which is missing from its folder. Copy the whole .hdd folder, then open it again."); }
                    parent = OpenLayer(layer.File, layer.Type, parent);
                }
                // Start and End are in 512-byte sectors. A storage holding no chain layer adds no
                // piece, and its range reads as zeros.
                if (parent is not null) pieces.Add((start * 512, (end - start) * 512, parent));
            }
            // A single piece starting at zero is returned as-is; anything else is wrapped so the
            // offsets line up.
            return pieces.Count == 1 && pieces[0].Start == 0 ? pieces[0].Source : new Concatenated(pieces, "Parallels Disk");
        }
        catch { foreach (var p in pieces) p.Source.Dispose(); throw; }
    }

    private static bool IsEmptyGuid(string id) => Guid.TryParse(id, out var g) && g == Guid.Empty;

    private static IImageSource OpenLayer(string file, string type, IImageSource? parent)
    {
        byte[] h;
        using (var f = FileAt.OpenRead(file)) h = FileAt.Read(f, 0, 64);
        if (IsParallels(h)) return new ParallelsImage(file, parent);
        // A disk stored as plain sectors. Say so when the chain claimed it was expanding.
        if (!type.Equals("Plain", StringComparison.OrdinalIgnoreCase)) DataRecoveryPro.Core.Diagnostics.AuditLog.Warning("devices", $"'{file}' is listed as {type} but has no expanding-image header; it is read as plain sectors.");
        // A plain-sector file has no holes that could fall through, so the layers beneath it are
        // not needed.
        parent?.Dispose();
        return new SegmentedRawImage(new[] { file }, "Parallels Disk (Plain)");
    }

    /// <summary>The disk's pieces, each holding a contiguous range of its disk.</summary>
    private sealed class Concatenated : IImageSource
    {
        private List<(long Start, long Length, IImageSource Source)> _parts;
        public Concatenated(List<(long Start, long Length, IImageSource Source)> parts, string name)
        {
            _parts = parts;
            // The end of the furthest piece; gaps between pieces stay zero in Read.
            Length = _parts.Max(p => p.Start + p.Length);
            Format = $"{name} ({_parts.Count} Storage Files)";
        }

        public long Length { get; }
        public string Format { get; }

        public byte[] Read(long offset, int count)
        {
            if (offset < 0 || count <= 0 || offset >= Length) return Array.Empty<byte>();
            var want = (int)Math.Min(count, Length - offset);
            var result = new byte[want];
            foreach (var (start, length, source) in _parts)
            {
                // Only the overlap of the request with this piece is read, at the piece's own
                // offset.
                var lo = Math.Max(offset, start);
                var hi = Math.Min(offset + want, start + length);
                if (lo >= hi) continue;
                var part = source.Read(lo - start, (int)(hi - lo));
                // A short read leaves the rest of the overlap as zeros.
                Array.Copy(part, 0, result, lo - offset, part.Length);
            }
            return result;
        }

        public void Dispose() { foreach (var p in _parts) p.Source.Dispose(); }
    }
}
