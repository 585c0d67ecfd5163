using System.Text.Json;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// Regions of a device that failed to read and should not be read again. A disk that has started
/// to fail tends to keep failing, so a recovery abandoned part way would otherwise start from zero
/// and rediscover the same dead area. The map is saved to a file per source and loaded again for
/// the next run. The map itself takes no device I/O: it does the interval arithmetic, and making
/// the read is the caller's decision.
/// </summary>
public sealed class BadSectorMap
{
    private readonly object _gate = new();
    private List<(long Start, long End)> _bad = new();

    /// <summary>Identifies the device or image the map is for; a stale map from another source is ignored.</summary>
    public string TargetKey { get; set; } = "";

    /// <summary>Device length in bytes at the time the map was written, so a resized source is detected.</summary>
    public long DeviceLength { get; set; }

    /// <summary>Device sector size the map was recorded at. Old maps lack this and default to 512.</summary>
    public int SectorSize { get; set; } = 512;

    /// <summary>When a bad range was last added.</summary>
    public DateTime UpdatedUtc { get; set; }

    /// <summary>The known bad byte ranges, half-open `[start, end)`, sorted and merged. JSON-shaped for persistence.</summary>
    public List<long[]> Ranges
    {
        get { lock (_gate) return _bad.Select(r => new[] { r.Start, r.End }).ToList(); }
        set
        {
            lock (_gate)
            {
                // Malformed or empty entries from a hand-edited or damaged file are dropped, then
                // the rest is sorted and merged.
                _bad = Merge(value.Where(r => r.Length == 2 && r[1] > r[0]).Select(r => (r[0], r[1])));
            }
        }
    }

    /// <summary>Total bad bytes recorded, rounded up to whole sectors.</summary>
    public long BadSectorCount
    {
        // Each region is rounded up separately; a 100-byte region at 512 bytes per sector counts
        // as one sector.
        get { lock (_gate) return _bad.Sum(r => (r.End - r.Start + SectorSize - 1) / Math.Max(1, SectorSize)); }
    }

    /// <summary>Number of distinct bad regions, after merging.</summary>
    public int RegionCount
    {
        get { lock (_gate) return _bad.Count; }
    }

    /// <summary>True when no bad region has been recorded.</summary>
    public bool IsEmpty => RegionCount == 0;

    /// <summary>
    /// Records a `[start, end)` range as bad, merging with anything touching it. Outward-rounds to
    /// sector edges so a partial sector read is held as a whole bad sector rather than half-known.
    /// </summary>
    public void AddBad(long start, long end)
    {
        if (end <= start)
        {
            return;
        }

        // Start rounds down and end rounds up to a sector edge; with 512-byte sectors, [700, 1100)
        // is stored as [512, 1536).
        start -= start % SectorSize;
        if (end % SectorSize != 0)
        {
            end += SectorSize - (end % SectorSize);
        }

        lock (_gate)
        {
            _bad.Add((start, end));
            // Merging after every add keeps the list sorted and disjoint, which the binary search
            // in FirstEndingAfter depends on.
            _bad = Merge(_bad);
            UpdatedUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// The recorded regions that overlap `[start, end)`, clipped to that range.
    /// </summary>
    public List<(long Start, long End)> BadWithin(long start, long end)
    {
        var result = new List<(long Start, long End)>();
        lock (_gate)
        {
            // The first region that can overlap the window, by binary search over the sorted list.
            for (var index = FirstEndingAfter(start); index < _bad.Count && _bad[index].Start < end; index++)
            {
                result.Add((
                    Math.Max(start, _bad[index].Start),
                    Math.Min(end, _bad[index].End)));
            }
        }

        return result;
    }

    /// <summary>True if every byte of `[start, end)` is known to be bad, so it can be faked as zeros without a read.</summary>
    public bool Covers(long start, long end)
    {
        lock (_gate)
        {
            // A single covering region always starts at or before `start`, so the only candidate is
            // the region containing `start` if there is one. `Merge` coalesces touching and
            // overlapping regions, so two regions never jointly cover bytes neither covers alone;
            // this stays equivalent to scanning every region.
            var index = FirstEndingAfter(start);
            return index < _bad.Count && _bad[index].Start <= start && _bad[index].End >= end;
        }
    }

    /// <summary>
    /// Index of the first region ending after <paramref name="offset"/> — the first region that can
    /// overlap or cover a range starting there, since `_bad` is sorted and non-overlapping.
    /// </summary>
    private int FirstEndingAfter(long offset)
    {
        int low = 0, high = _bad.Count;
        while (low < high)
        {
            var middle = (low + high) / 2;
            // A region ending exactly at offset does not overlap a range starting there, because
            // ends are exclusive.
            if (_bad[middle].End <= offset)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }

    /// <summary>Sorts and coalesces ranges that overlap or touch, so the map stays small however many bad sectors it holds.</summary>
    internal static List<(long Start, long End)> Merge(IEnumerable<(long Start, long End)> ranges)
    {
        // Empty and inverted ranges are dropped before sorting, so they cannot extend a merged
        // region.
        var sorted = ranges.Where(r => r.End > r.Start).OrderBy(r => r.Start).ToList();
        var merged = new List<(long Start, long End)>();
        foreach (var (start, end) in sorted)
        {
            // Uses <= so that touching ranges such as [0,512) and [512,1024) merge into [0,1024).
            if (merged.Count > 0 && start <= merged[^1].End)
            {
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, end));
            }
            else
            {
                merged.Add((start, end));
            }
        }

        return merged;
    }

    /// <summary>Default folder for the map files, under the local application data folder.</summary>
    public static string DefaultFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DRE Pro",
            "BadSectors");

    /// <summary>The file holding <paramref name="targetKey"/>'s map. Sanitised so an image path does not contain separators.</summary>
    public static string PathFor(string folder, string targetKey)
    {
        // Separators and invalid file name characters become '_', so a key like a device path maps
        // to one flat file name.
        var safe = new string(targetKey.Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? '_' : c).ToArray());
        return Path.Combine(folder, safe + ".badsectors.json");
    }

    /// <summary>Loads the map for <paramref name="targetKey"/>, or a fresh empty map when there is none or it does not belong to that source.</summary>
    public static BadSectorMap LoadOrCreate(string folder, string targetKey, long deviceLength, int sectorSize)
    {
        var path = PathFor(folder, targetKey);
        try
        {
            if (File.Exists(path))
            {
                var map = JsonSerializer.Deserialize<BadSectorMap>(File.ReadAllText(path), Json);
                // A map recorded for a different length or key is ignored, since its offsets may
                // not describe this device.
                if (map is not null && map.DeviceLength == deviceLength && map.TargetKey == targetKey)
                {
                    AuditLog.Info(
                        "scan",
                        $"{map.BadSectorCount:N0} known bad sectors in {map.RegionCount:N0} regions of {targetKey} will not be read again.");
                    return map;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AuditLog.Warning("scan", "The bad-sector map for " + targetKey + " could not be read, and a new one is started: " + ex.Message);
        }

        return new BadSectorMap
        {
            TargetKey = targetKey,
            DeviceLength = deviceLength,
            SectorSize = Math.Max(512, sectorSize)
        };
    }

    /// <summary>Returns how many bad sectors are already recorded for <paramref name="targetKey"/>, or 0 if there is no map. Reads the file without mutating it, for populating UI.</summary>
    public static long PeekCount(string folder, string targetKey)
    {
        try
        {
            var path = PathFor(folder, targetKey);
            if (!File.Exists(path)) return 0;
            var map = JsonSerializer.Deserialize<BadSectorMap>(File.ReadAllText(path), Json);
            return map?.BadSectorCount ?? 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return 0;
        }
    }

    /// <summary>Saves the map to its file in <paramref name="folder"/>, creating it if needed.</summary>
    public void Save(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var path = PathFor(folder, TargetKey);
            var temp = path + ".tmp";
            // Writing to a temp file and then moving it means an interrupted save leaves the
            // previous map intact.
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("scan", "The bad-sector map for " + TargetKey + " could not be saved: " + ex.Message);
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}
