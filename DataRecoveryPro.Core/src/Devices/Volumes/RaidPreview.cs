using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Sanitization;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>One volume found in an assembled array.</summary>
public sealed record RaidPreviewVolume(
    string Title,
    long Start,
    long Length,
    string FileSystem,
    string Label,
    bool Readable,
    string Detail);

/// <summary>A few of the files on that volume.</summary>
public sealed record RaidPreviewFile(string Name, long Size, bool IsFolder, bool IsDeleted = false);

/// <summary>
/// What assembling an array shows of its own contents.
/// <para>
/// A member order, a stripe size, a delta direction: none of them announces itself. The one
/// judgement that can be made without help is whether the assembled space contains a file
/// system, and whether that file system's names read as names or as noise.<br/>
/// This does not say the array is right. A volume can be readable while its contents are a
/// mixture of good and bad, and a misread stripe usually damages the file system rather than
/// erasing quite so much of it.<br/>
/// It does say that a layout which fails every test here cannot be the right one.
/// </para>
/// </summary>
public sealed record RaidPreviewResult(
    IReadOnlyList<RaidPreviewVolume> Volumes,
    IReadOnlyList<RaidPreviewFile> Files,
    string FilesFrom,
    string FileSystem,
    bool LooksRight,
    RaidPreviewVerdict Kind)
{
    /// <summary>
    /// What the result leaves the reader with: names that read, none, or too few of them.
    /// A result with <see cref="Files"/> does not say any of those; only <see cref="LooksRight"/> and <see cref="Kind"/> do.
    /// </summary>
    public string Verdict => Kind switch
    {
        RaidPreviewVerdict.NothingFound =>
            "No partition table and no file system were found at the start of "
            + "the assembled array. The layout is most likely wrong: try another "
            + "member order, stripe size or data offset.",
        RaidPreviewVerdict.NotListable =>
            "A volume was recognised, but not one whose files this version can "
            + "list. A Deep Scan of the array can still find files by their "
            + "content.",
        RaidPreviewVerdict.NoNames =>
            $"{FilesFrom}: {FileSystem} file system found, but no names could be "
            + "read from it. The layout may be wrong past its first stripe.",
        RaidPreviewVerdict.NamesRead =>
            $"{FilesFrom}: {FileSystem} file system found, and its names read "
            + "correctly. The layout looks right.",
        _ =>
            $"{FilesFrom}: {FileSystem} file system found, but many of its names "
            + "read as garbage. The member order or stripe size is probably "
            + "wrong.",
    };
}

/// <summary>What <see cref="RaidPreview.Inspect"/> makes of the assembled space. The words are <see cref="RaidPreviewResult.Verdict"/>'s.</summary>
public enum RaidPreviewVerdict
{
    /// <summary>Neither a partition table nor a file system anywhere: most likely not the right layout.</summary>
    NothingFound,

    /// <summary>A partition table or file system was recognised, but one whose files this version cannot list.</summary>
    NotListable,

    /// <summary>A file system was recognised, but no names could be read from it.</summary>
    NoNames,

    /// <summary>Then names came out, and they all read as names: the layout looks right.</summary>
    NamesRead,

    /// <summary>A file system was readable, but many of the names read as garbage.</summary>
    NamesGarbled,
}

/// <summary>
/// Builds a preview of an assembled array. It lists up to eight partitions, or the whole extent
/// when there are none, identifies each one, and reads names from the first readable volume. It
/// then judges the layout by how many of those names read as names.
/// </summary>
public static class RaidPreview
{
    public static RaidPreviewResult Inspect(
        ISectorReader volume,
        int maxFiles = 200,
        TimeSpan? budget = null,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(volume);

        // Try the partitions first -- a member disk usually carries a GPT or MBR
        // and the partition is the real volume. Splitting those out distinct from
        // whole-extent identification means the verdict reads in terms of the
        // user's disk rather than the array.
        var ranges = new List<(string Title, long Start, long Length)>();

        var table = PartitionTable.Read(volume);
        if (table.Scheme != PartitionScheme.None)
        {
            // A partition that starts at offset 0 would overlap its own table, so only those past
            // it count. Taking eight keeps a garbled table with hundreds of entries from slowing
            // the preview.
            foreach (var p in table.Partitions.Where(p => p.LooksValid && p.StartOffset > 0 && p.LengthBytes > 0).Take(8))
            {
                // A partition can claim more than the array holds, so its length is clipped to
                // what remains. For example, start 900 with claimed length 500 on a 1000-byte
                // array gives length 100. When the start lies past the end, the length becomes 0
                // rather than going negative.
                ranges.Add((
                    $"Partition {p.Index}",
                    p.StartOffset,
                    Math.Min(p.LengthBytes, Math.Max(0, volume.Length - p.StartOffset))));
            }
        }

        // No partition table, or one that did not point anywhere usable: fall
        // back to identifying the whole assembled extent.
        if (ranges.Count == 0)
        {
            ranges.Add(("Whole Array", 0, volume.Length));
        }

        // Materialise both the per-volume identity and a reader for each volume
        // upfront. The per-file listing below reaches into `readers` by index,
        // so the two lists are kept parallel.
        var volumes = new List<RaidPreviewVolume>();
        var readers = new List<ISectorReader>();

        foreach (var (title, start, length) in ranges)
        {
            cancellation.ThrowIfCancellationRequested();

            // Only a range other than the whole array needs a slice of it.
            ISectorReader slice = start == 0 && length == volume.Length
                ? volume
                : new SlicedSectorReader(volume, start, length, title);

            // A volume that does not identify is still added to the list, so the verdict can show
            // every range that was tried.
            var identity = VolumeProbe.Identify(slice);

            volumes.Add(new RaidPreviewVolume(
                title,
                start,
                length,
                identity.FileSystem,
                identity.Label,
                identity.Readable,
                identity.Detail));
            readers.Add(slice);
        }

        var files = new List<RaidPreviewFile>();
        var filesFrom = "";

        // Names are read from the first volume that Identify deemed readable.
        int firstReadable = volumes.FindIndex(v => v.Readable);
        if (firstReadable >= 0)
        {
            filesFrom = volumes[firstReadable].Title;

            // Bounding the walk by file count is not the same as bounding it by
            // work: a garbled volume can take a long time to yield few names. A
            // wall-clock budget is the cheap backstop for "this is taking too long,
            // let the user see whatever names made it out."
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The default is 20 seconds. The caller's own token stays linked, so a cancel from the
            // caller still ends the walk.
            limit.CancelAfter(budget ?? TimeSpan.FromSeconds(20));

            try
            {
                // NTFS is tried first and walked record by record. Every other file system goes
                // through the generic readers.
                var ntfs = NtfsVolume.TryOpen(readers[firstReadable]);
                if (ntfs is not null)
                {
                    ReadNtfs(ntfs, files, maxFiles, limit);
                }
                else
                {
                    var reader = FileSystemReaders.TryOpen(readers[firstReadable]);
                    if (reader is not null)
                    {
                        int count = 0;
                        // The walk is stopped by breaking out of it, not by cancelling the token.
                        // The budget token is the only thing that can end the walk early.
                        foreach (var file in reader.Enumerate(() => ++count, (_, _) => { }, limit.Token, true))
                        {
                            files.Add(new RaidPreviewFile(
                                string.IsNullOrEmpty(file.OriginalPath) ? file.Name : file.OriginalPath,
                                file.SizeInBytes,
                                false,
                                IsDeleted: !file.Exists));
                            // At exactly maxFiles entries the loop stops. With maxFiles of 0 or
                            // less, one entry is still added before the check runs.
                            if (files.Count >= maxFiles)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                // The budget tripped rather than the caller -- hand back whatever
                // was read. The caller's cancel path still propagates.
            }
        }

        // Only the names read here are judged. Whether a volume identified as readable plays no
        // part in this count.
        int named = files.Count(f => LooksLikeName(f.Name));

        // `LooksRight` reads as a correctness verdict on the file list, but what
        // it can actually measure is "do the returned names not look like garbage"
        // -- it cannot tell a real file listing apart from a fabricated one. Nine
        // names in ten must read as names, so a few good names cannot mask a lot
        // of bad ones.
        bool looksRight = firstReadable >= 0 && files.Count > 0
            && named >= (files.Count * 0.9);

        // What `Kind` saw, named so the caller stops re-deciding it from the same two
        // fields rather than reaching past them for the answer.
        var kind = volumes.All(v => v.FileSystem == VolumeIdentity.Unrecognised.FileSystem)
            && table.Scheme == PartitionScheme.None
                ? RaidPreviewVerdict.NothingFound
                : firstReadable < 0
                    ? RaidPreviewVerdict.NotListable
                    : files.Count == 0
                        ? RaidPreviewVerdict.NoNames
                        : looksRight
                            ? RaidPreviewVerdict.NamesRead
                            : RaidPreviewVerdict.NamesGarbled;

        return new RaidPreviewResult(
            volumes,
            files,
            filesFrom,
            firstReadable >= 0 ? volumes[firstReadable].FileSystem : "",
            looksRight,
            kind);
    }

    /// <summary>Walk an NTFS volume's records, stopping at <paramref name="maxFiles"/>.</summary>
    private static void ReadNtfs(NtfsVolume ntfs, List<RaidPreviewFile> files, int maxFiles, CancellationTokenSource limit)
    {
        try
        {
            ntfs.WalkRecords(record =>
            {
                // Reaching the cap cancels the shared token, which is the only way to stop
                // WalkRecords early. The catch below swallows that cancellation only while the cap
                // is met. A budget timeout still propagates to Inspect's handler.
                if (files.Count >= maxFiles)
                {
                    limit.Cancel();
                    return;
                }

                // Extension records and the reserved system records carry no user file.
                if (record.BaseRecordNumber != 0 || record.RecordNumber < 16)
                {
                    return;
                }

                // A record can carry several FILE_NAME attributes; keep the
                // best-ranked one.
                NtfsFileName? leaf = null;
                foreach (var attribute in record.FindAll(NtfsAttributeType.FileName))
                {
                    var candidate = NtfsRecord.ParseFileName(attribute.Value);
                    if (candidate is not null && (leaf is null || candidate.Rank > leaf.Rank))
                    {
                        leaf = candidate;
                    }
                }

                // Names beginning with '$' are metadata files and are skipped, so they do not
                // count toward the cap.
                if (leaf is null || leaf.Name.StartsWith('$'))
                {
                    return;
                }

                files.Add(new RaidPreviewFile(leaf.Name, leaf.RealSize, record.IsDirectory, !record.InUse));
            }, progress: null, cancellation: limit.Token);
        }
        catch (OperationCanceledException) when (files.Count >= maxFiles)
        {
        }
    }

    // What a genuine file name never holds: controls, the Unicode replacement
    // character, and any codepoint no character exists for -- which turn up in
    // quantity when a file system's names are read from the wrong place.
    internal static bool LooksLikeName(string name)
    {
        // A limit of 255 matches the longest name the usual file systems allow. An empty name
        // cannot be a real one.
        if (name.Length > 255 || name.Length == 0)
        {
            return false;
        }

        foreach (char c in name)
        {
            if (char.IsControl(c) || c == '\uFFFD')
            {
                return false;
            }

            // Surrogate halves are skipped rather than judged. Alone, each half reports the
            // Surrogate category, which says nothing about whether the pair is a real character.
            if (char.IsSurrogate(c))
            {
                continue;
            }

            var category = char.GetUnicodeCategory(c);
            if (category == System.Globalization.UnicodeCategory.PrivateUse
                || category == System.Globalization.UnicodeCategory.OtherNotAssigned)
            {
                return false;
            }
        }

        return true;
    }
}
