using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace DataRecoveryPro.Core.Devices;

/// <summary>The layout a disk's own sectors show, and what showed it.</summary>
/// <param name="Found">Whether a partition table or boot sector was read through the layout.</param>
public sealed record SasSectorDetection(SasSectorLayout Layout, bool Found, string Evidence);

/// <summary>
/// Works out how the data sits in a disk's sectors by reading the disk's own structures through
/// each layout: the boot signature of sector 0, the GPT header of sector 1, and the boot sectors
/// the partition table points at. Only a layout under which they read is taken.
/// </summary>
public static class SasSectorDetector
{
    private static readonly ConcurrentDictionary<string, SasSectorDetection> Cache = new();

    /// <summary>The layout of the sectors <paramref name="reader"/> holds.</summary>
    public static SasSectorDetection Detect(ISectorReader reader) =>
        Detect(reader.Read, reader.Length, reader.SectorSize);

    /// <summary><see cref="Detect(ISectorReader)"/>, kept under <paramref name="key"/> so a disk is read for it once.</summary>
    public static SasSectorDetection DetectCached(string key, Func<long, int, byte[]> read, long length) =>
        Cache.GetOrAdd(key, _ => Detect(read, length, 0));

    private static SasSectorDetection Detect(Func<long, int, byte[]> read, long length, int sectorSize)
    {
        // The plain layout competes too: a protected layout is taken only where it reads better.
        var candidates = new List<SasSectorLayout> { SasSectorLayout.Plain, SasSectorLayout.For(4096, 4096) };
        candidates.AddRange(SasSectorLayout.Known.Where(k =>
            (sectorSize <= 0 || sectorSize is 512 or 4096 || k.PhysicalBytes == sectorSize) && length % k.PhysicalBytes == 0));

        SasSectorLayout? best = null;
        int bestScore = 0;
        string evidence = "";
        foreach (var layout in candidates)
        {
            var (score, why) = Score(read, length, layout);
            if (score > bestScore)
            {
                (best, bestScore, evidence) = (layout, score, why);
            }
        }
        if (best is not null && bestScore >= 2)
            return new SasSectorDetection(best, true, evidence);

        // Nothing read: the sector size the disk reports decides, with the data first.
        var fallback = SasSectorLayout.Known.FirstOrDefault(k => k.PhysicalBytes == sectorSize && k.DataOffset == 0)
            ?? SasSectorLayout.Plain;
        return new SasSectorDetection(fallback, false, "No partition table or boot sector was found.");
    }

    /// <summary>How well the disk reads through <paramref name="layout"/>: 1 for a boot signature, 2 for each structure it points to.</summary>
    private static (int Score, string Why) Score(Func<long, int, byte[]> read, long length, SasSectorLayout layout)
    {
        long logical = layout.LogicalLength(length);
        int unit = layout.DataBytes;
        byte[] Sector(long lba) => lba < 0 || (lba + 1) * unit > logical ? [] : layout.Read(read, lba * unit, unit, logical);

        var zero = Sector(0);
        if (zero.Length < 512) return (0, "");
        int score = 0;
        var why = new List<string>();
        if (zero[510] == 0x55 && zero[511] == 0xAA) { score++; why.Add("boot signature"); }
        var one = Sector(1);
        if (one.Length >= 8 && one.AsSpan(0, 8).SequenceEqual("EFI PART"u8)) { score += 2; why.Add("GPT header"); }
        if (score > 0)
        {
            // The boot sectors the MBR's partitions start with.
            for (int i = 0; i < 4; i++)
            {
                var entry = zero.AsSpan(446 + 16 * i, 16);
                uint start = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
                if (entry[4] is 0 or 0xEE || start == 0) continue;
                var boot = Sector(start);
                if (boot.Length >= 512 && boot[510] == 0x55 && boot[511] == 0xAA) { score += 2; why.Add($"partition {i + 1} boot sector"); }
            }
        }
        return (score, $"{layout.Name}: {string.Join(", ", why)}");
    }
}
