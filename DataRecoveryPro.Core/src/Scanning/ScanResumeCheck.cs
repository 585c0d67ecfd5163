/*
 * Builds a fingerprint of a scan source and compares a saved scan checkpoint's settings with those
 * requested now. Fingerprint hashes the first 64 KiB and, unless only the head is wanted, sixteen
 * sector-aligned 4 KiB samples spread across the source. Compare returns one entry per setting
 * that differs, each rendered as display text.
 */
using System.Security.Cryptography;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Sanitization;

namespace DataRecoveryPro.Core.Scanning;

public static class ScanResumeCheck
{
    private const int HeadBytes = 64 * 1024;
    private const int Samples = 16;
    private const int SampleBytes = 4 * 1024;

    public static string Fingerprint(ISectorReader reader, bool headOnly = false)
    {
        long total = reader.Length;
        void Add(IncrementalHash sha, long offset, byte[] data)
        {
            // Hashing each sample's offset and length with its bytes means equal bytes at another
            // position, or a short read, change the fingerprint.
            sha.AppendData(BitConverter.GetBytes(offset));
            sha.AppendData(BitConverter.GetBytes(data.Length));
            sha.AppendData(data);
        }

        // A source of zero or negative length gets an empty fingerprint.
        if (total <= 0) return "";
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Add(sha, 0, reader.Read(0, (int)Math.Min(HeadBytes, total)));
        if (headOnly) return "v1h:" + Convert.ToHexStringLower(sha.GetHashAndReset());
        // Alignment is never finer than 512 bytes.
        int sector = Math.Max(512, reader.SectorSize);
        for (int i = 1; i <= Samples; i++)
        {
            // For a 1 MiB source with 512-byte sectors: (1048576 − 4096) / 16 = 65280, so sample 1
            // lands at 65024 and sample 16 at 1044480, the last full 4 KiB. Sources under 4 KiB
            // can yield negative offsets; sampling stops at the first.
            long off = (total - SampleBytes) / Samples * i / sector * sector;
            if (off < 0) break;
            Add(sha, off, reader.Read(off, (int)Math.Min(SampleBytes, total - off)));
        }
        return "v1:" + Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    /// <summary>
    /// Wrappers are followed to the reader they slice.
    /// </summary>
    public static bool IsFixedSource(ISectorReader reader) => reader switch
    {
        ImageFileReader or VaultSectorReader => true,
        SlicedSectorReader sliced => IsFixedSource(sliced.Inner),
        _ => false,
    };

    public static IReadOnlyList<ResumeDifference> Compare(ScanCheckpoint saved, ScanMode mode, ScanOptions requested)
    {
        var differences = new List<ResumeDifference>();
        void Check<T>(ResumeSetting setting, T was, T now)
        {
            if (!EqualityComparer<T>.Default.Equals(was, now))
                differences.Add(new ResumeDifference(setting, Describe(was), Describe(now)));
        }
        // Null or empty means "All"; duplicates and order are normalised away so they never count
        // as a change.
        static string CategoriesText(IEnumerable<FileCategory>? categories) =>
            categories is null || !categories.Any() ? "All" : string.Join(", ", categories.Distinct().Order());

        Check(ResumeSetting.Mode, saved.Mode, mode);
        Check(ResumeSetting.Categories, CategoriesText(saved.Categories), CategoriesText(requested.Categories));
        Check(ResumeSetting.IncludeExistingFiles, saved.IncludeExistingFiles, requested.IncludeExistingFiles);
        Check(ResumeSetting.SignaturesOnly, saved.SignaturesOnly, requested.SignaturesOnly);
        // These three are compared only when the checkpoint recorded them.
        if (saved.SettingsRecorded)
        {
            Check(ResumeSetting.CommonTypesOnly, saved.CommonTypesOnly, requested.CommonTypesOnly);
            Check(ResumeSetting.SectorAlignedCarving, saved.SectorAlignedCarving, requested.SectorAlignedCarving);
            Check(ResumeSetting.PathScope, Scope(saved.PathScope), Scope(requested.PathScope));
        }
        return differences;
    }

    private static string Describe<T>(T value) => value switch
    {
        null => "—",
        bool b => b ? "Yes" : "No",
        _ => value.ToString() ?? "—",
    };

    // Leading and trailing separators are ignored, and an empty scope stands for the whole source.
    internal static string Scope(string? path) =>
        string.IsNullOrWhiteSpace(path) ? "Whole Source" : path.Trim('\\');
}
