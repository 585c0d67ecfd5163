using System.Security.Cryptography;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Recovery;

/// <summary>A set of recovered files with identical content.</summary>
/// <param name="Size">Byte length shared by every member.</param>
/// <param name="Sha256">Whole-file SHA-256 shared by every member, lower-case hex.</param>
/// <param name="Files">
/// Every member, ordered so <c>Files[0]</c> is the copy worth keeping: a live file beats a deleted
/// one, then the better recovery confidence, with the lowest scan-result id as the deterministic
/// final tie-break.
/// </param>
public sealed record DuplicateGroup(long Size, string Sha256, IReadOnlyList<RecoverableFile> Files)
{
    /// <summary>The copy a tidy-up should keep.</summary>
    public RecoverableFile Kept => Files[0];

    /// <summary>The redundant copies a tidy-up can delete.</summary>
    public IEnumerable<RecoverableFile> Copies => Files.Skip(1);
}

/// <summary>Progress through duplicate detection, in bytes of recovered data read from the volume.</summary>
/// <param name="BytesRead">Bytes read so far, whole-file hashing included.</param>
/// <param name="BytesToRead">
/// The whole job: the head of every candidate, plus the whole body of each file larger than a head
/// whose head matched another's. It grows once the heads have been hashed.
/// </param>
public sealed record DuplicateProgress(long BytesRead, long BytesToRead);

/// <summary>Groups apparent copies of a recovery's files by content.</summary>
/// <remarks>
/// <para>
/// Size is the first cut, then the first 64 KiB, then the SHA-256 of whole files that still agree -
/// each cheaper than the next.
/// </para>
/// <para>
/// A file whose content the reader cannot fully decode is left out of every group, so two
/// damaged copies of one document are not reported as duplicates.
/// </para>
/// </remarks>
public static class DuplicateFinder
{
    /// <summary>How much of each candidate is hashed for the first cut.</summary>
    internal const int HeadBytes = 64 * 1024;

    /// <summary>What one pass over a file's content reads at a time.</summary>
    private const int ChunkSize = 1024 * 1024;

    /// <summary>Which copy of a content group is the one to keep.</summary>
    private static readonly Comparer<RecoverableFile> KeepFirst = Comparer<RecoverableFile>.Create((a, b) =>
    {
        var byStatus = SurvivingContentStatus(a).CompareTo(SurvivingContentStatus(b));
        if (byStatus is not 0)
        {
            return byStatus;
        }

        var byConfidence = ConfidenceRank(a).CompareTo(ConfidenceRank(b));
        return byConfidence is not 0 ? byConfidence : a.Id.CompareTo(b.Id);
    });

    /// <summary>Rank of how a file was found: a live file first, then a deleted one, then one recovered by any other method.</summary>
    internal static int SurvivingContentStatus(RecoverableFile file)
    {
        // Any method other than the default ranks last, before Exists is looked at, so the
        // live-versus-deleted split applies only to files found by the default method.
        if (file.Method != default(DiscoveryMethod))
        {
            return 2;
        }

        return file.Exists ? 0 : 1;
    }

    /// <summary>How one scan judges a recovered file; the strongest is preferred for the kept copy.</summary>
    internal static int ConfidenceRank(RecoverableFile file) => file.Confidence switch
    {
        RecoveryConfidence.Excellent => 0,
        RecoveryConfidence.Good => 1,
        RecoveryConfidence.Partial => 2,
        _ => 3,
    };

    /// <param name="reader">Sector-aligned access to the volume the files were recovered from.</param>
    /// <param name="files">The set to examine; it is read once, never retained.</param>
    /// <param name="progress">Receives the running total after each head read and each chunk of a whole-file read.</param>
    /// <param name="cancellation">Checked before each head read and each chunk of a whole-file read.</param>
    /// <returns>Confirmed-identical groups, most reclaimable bytes first.</returns>
    public static IReadOnlyList<DuplicateGroup> Find(
        ISectorReader reader,
        IEnumerable<RecoverableFile> files,
        IProgress<DuplicateProgress>? progress,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(files);

        // Zero-length files are dropped, since every empty file would otherwise match every other
        // one.
        var sized = files.Where(f => f.SizeInBytes > 0 && f.IsRecoverable).ToList();
        var candidates = sized.GroupBy(f => f.SizeInBytes).Where(g => g.Count() > 1).ToList();

        long read = 0;
        // Counts only the head of each file in a size group of two or more. Example: three 200 KiB
        // files give 3 × 64 KiB, and two 10 KiB files give 2 × 10 KiB.
        var toRead = candidates.Sum(g => g.Count() * Math.Min(g.Key, HeadBytes));
        progress?.Report(new DuplicateProgress(read, toRead));

        var headGroups = new List<List<(RecoverableFile File, string Hash)>>();
        foreach (var bySize in candidates)
        {
            var hashed = new List<(RecoverableFile File, string Hash)>();
            foreach (var file in bySize)
            {
                cancellation.ThrowIfCancellationRequested();
                // The cast is within int range, because the value is capped at HeadBytes.
                var want = (int)Math.Min(file.SizeInBytes, HeadBytes);
                byte[] head;
                try
                {
                    head = FileContent.ReadHead(reader, file, want);
                }
                catch (Exception ex) when (IsDecodeFailure(ex))
                {
                    // An empty head fails the length check below, so a file that will not decode
                    // drops out instead of matching other failed files on the hash of no bytes.
                    head = [];
                }

                // Progress counts the requested length even when the read fails or comes back
                // short, so the running total stays in step with toRead.
                read += want;
                progress?.Report(new DuplicateProgress(read, toRead));

                // A short head is never hashed, so two truncated files whose surviving bytes agree
                // cannot form a group.
                if (head.Length == want)
                {
                    hashed.Add((file, Convert.ToHexString(SHA256.HashData(head)).ToLowerInvariant()));
                }
            }

            // Head hashes are grouped within one size group only. Equal heads from files of
            // different sizes never meet.
            headGroups.AddRange(hashed.GroupBy(h => h.Hash).Where(g => g.Count() > 1).Select(g => g.ToList()));
        }

        // The bodies are only known to be needed once the heads agree, so the total grows here. A
        // group at or under HeadBytes adds nothing, because its head was the whole file.
        toRead += headGroups
            .Where(g => g[0].File.SizeInBytes > HeadBytes)
            .Sum(g => g.Count * g[0].File.SizeInBytes);

        var duplicates = new List<DuplicateGroup>();
        foreach (var headGroup in headGroups)
        {
            // Every member of a head group has the same size, because head groups are built inside
            // a single size group.
            var size = headGroup[0].File.SizeInBytes;
            var matched = new List<(RecoverableFile File, string Hash)>();

            if (size <= HeadBytes)
            {
                // The head read covered the whole file, so equal heads are already equal files.
                matched = headGroup;
            }
            else
            {
                foreach (var (file, _) in headGroup)
                {
                    var whole = HashAll(reader, file, ref read, toRead, progress, cancellation);
                    if (whole is not null)
                    {
                        matched.Add((file, whole));
                    }
                }
            }

            // Files whose heads matched can still split into several whole-file groups, or into
            // none.
            foreach (var byContent in matched.GroupBy(h => h.Hash).Where(g => g.Count() > 1))
            {
                // The member order comes only from KeepFirst. Because the Id tie-break is last,
                // Files[0] is stable from run to run.
                duplicates.Add(new DuplicateGroup(size, byContent.Key, [.. byContent.Select(h => h.File).OrderBy(f => f, KeepFirst)]));
            }
        }

        // This forces a final report of complete, since decode failures and short reads can leave
        // read off from toRead.
        progress?.Report(new DuplicateProgress(toRead, toRead));

        // Groups are ordered by reclaimable bytes, which is size times the number of copies beyond
        // the kept one. For example, three 1 MiB copies free 2 MiB. Ties go to the lowest kept Id.
        return [.. duplicates
            .OrderByDescending(g => g.Size * (g.Files.Count - 1))
            .ThenBy(g => g.Kept.Id)];
    }

    /// <summary>Whole-file digest of one candidate, reporting progress; <c>null</c> if its content will not decode or falls short of its size.</summary>
    private static string? HashAll(
        ISectorReader reader,
        RecoverableFile file,
        ref long read,
        long toRead,
        IProgress<DuplicateProgress>? progress,
        CancellationToken cancellation)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long seen = 0;
        try
        {
            foreach (var chunk in FileContent.ReadChunks(reader, file, ChunkSize))
            {
                cancellation.ThrowIfCancellationRequested();
                hash.AppendData(chunk);
                seen += chunk.Length;
                read += chunk.Length;
                progress?.Report(new DuplicateProgress(read, toRead));
            }
        }
        catch (Exception ex) when (IsDecodeFailure(ex))
        {
            return null;
        }

        // A short read still counts its missing bytes toward progress, but is no copy of anything.
        read += file.SizeInBytes - seen;
        // A read that ends short of SizeInBytes returns null and the file is left out. This
        // happens even when the bytes read so far hash equal to another file's.
        return seen == file.SizeInBytes ? Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() : null;
    }

    /// <summary>A file whose stored content would not decode, as opposed to one that is merely gone.</summary>
    private static bool IsDecodeFailure(Exception ex) => ex is InvalidDataException or ArgumentException
        or IndexOutOfRangeException or OverflowException or NotSupportedException;
}
