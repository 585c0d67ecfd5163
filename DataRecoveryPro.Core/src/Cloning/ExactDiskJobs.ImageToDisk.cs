using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.Core.Cloning;

public static partial class ExactDiskJobs
{
    /// <summary>
    /// An image written back onto a disk, every sector from sector 0. A GPT image on a larger
    /// disk can then have its backup table (and a trailing recovery partition) moved to the
    /// disk's real end, and its last partition grown by <paramref name="extend"/>, which is given
    /// that partition's start and answers with its new size.
    /// </summary>
    public static ExactCopyResult ImageToDisk(ImageFileReader image, IDiskTarget target, RestoreOptions restore,
        ExactCopyOptions options, Func<long, long>? extend, IProgress<CloneProgress>? progress,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(target);
        long length = image.Length;
        if (length <= 0) return Refused("The image holds no bytes.");
        if (target.Length < length)
        {
            return Refused("The image holds {0}, and the target disk only {1}. Choose a larger disk.",
                DestinationGuard.FormatBytes(length), DestinationGuard.FormatBytes(target.Length));
        }

        // The hashes an E01 carries are taken again while its bytes pass, so the copy also says
        // whether the image is still what was recorded.
        var stored = image.StoredHashes;
        var kinds = stored.Aggregate(options.Hashes, (k, h) => k | h.Kind);
        var layout = ClonePlanner.ReadLayout(image, length);
        AuditLog.Info("clone", $"Exact restore of {image.DevicePath} ({length:N0} bytes) to {target.Description}.");

        target.Prepare();
        var result = new ExactCopier().Copy(image, length, target, options with { Hashes = kinds, HeadLast = true },
            progress, cancellation, "Writing Every Sector");
        result = result with { ExtraBytes = Math.Max(0, target.Length - length) };
        if (!result.Completed) { return result; }

        if (stored.Count > 0) { result = result with { MatchesStoredHashes = ExactCopier.Same(stored, result.Hashes) }; }

        // Read back before the table is moved, since moving it changes the head and the tail.
        if (options.Verify)
        {
            var back = ExactCopier.Hash(new DiskTargetReader(target), length,
                result.Hashes.Aggregate(HashKinds.None, (k, h) => k | h.Kind), progress, cancellation);
            result = result with { Verified = back is null ? (cancellation.IsCancellationRequested ? null : false) : ExactCopier.Same(result.Hashes, back) };
        }

        bool bootOnly = BootRecords.ShapeOf(layout, length) == ImageShape.BootRecordsOnly;
        if (restore.UseWholeDisk && layout is { Scheme: PartitionScheme.Gpt } gpt && target.Length > length && !bootOnly)
        {
            try
            {
                var (moved, grow) = SpreadGpt(target, gpt, restore.ExtendLastPartition);
                result = result with { TableMovedToEnd = true, RecoveryMoved = moved };
                if (restore.ExtendLastPartition && grow is { } at && extend is not null)
                {
                    try { result = result with { ExtendedTo = extend(at) }; }
                    catch (Exception ex) when (ex is InvalidOperationException or IOException)
                    {
                        result = result with { ExtendProblem = ex.Message };
                    }
                }
            }
            catch (IOException ex)
            {
                result = result with { ExtendProblem = PlainError.For(ex) };
            }
        }

        target.Complete();
        return result;
    }

    /// <summary>Whether the folder's drive is formatted FAT32, which holds no file of 4 GB or more.</summary>
    private static bool OnFat32(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(root)) return false;
            return string.Equals(new DriveInfo(root).DriveFormat, "FAT32", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
