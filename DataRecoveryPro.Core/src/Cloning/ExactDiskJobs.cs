/*
 * Makes exact sector-by-sector copies. DiskToImage copies a whole disk, or only its boot area,
 * into an image file. First it runs checks that can refuse the job before anything is created. It
 * then copies the sectors and hashes them, finishes the file under a working name, and renames
 * each piece to its final or incomplete name. It can hash the image back from disk, and it writes
 * a text record beside the image. SpreadGpt works on a target that has already been written: it
 * can move a trailing recovery partition to the end, then rewrites the backup and primary GPT for
 * the full size. Refused is the shared way every early check ends.
 */
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Images;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Imaging;
using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Safety;
using System.Text;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// The exact-copy jobs: disk to image, image to disk, disk to disk, where every
/// sector is copied, the drive's own damage included, unreadable ones becoming
/// logged zeros, so the copy keeps the disk's own layout and its own mistakes.
/// </summary>
public static partial class ExactDiskJobs
{
    /// <summary>
    /// Used as the 4 MiB chunk size in MoveForward, the alignment unit in SpreadGpt, and the cap in
    /// HeadLength.
    /// </summary>
    private const long MiB = 1024 * 1024;

    /// <summary>The whole disk (or its boot records only) to an image file.</summary>
    public static ExactCopyResult DiskToImage(ISectorReader source, long length, string sourceLabel,
        int sourceDiskNumber, string imagePath, ImageLayout layout, ExactScope scope,
        ExactCopyOptions options, IProgress<CloneProgress>? progress, CancellationToken cancellation)
    {
        // A length of zero or less from the caller means "unknown", so the source's own length is
        // used; if that is also unknown the job is refused.
        if (length <= 0) { length = source.Length; }
        if (length <= 0)
        {
            return Refused("The disk's size is not known, so it cannot be imaged to its last sector.");
        }

        // From here on the shortened boot-area length drives the format cap, the space check, the
        // FAT32 check and the copy itself.
        if (scope == ExactScope.BootRecords) { length = BootRecords.BootAreaLength(source, length); }

        // Largest is null for formats with no size cap, and such formats skip this check.
        if (layout.Largest is { } cap && length > cap)
        {
            return Refused("This image format holds at most {0}, and this disk holds {1}. Choose raw, E01, VHDX, VMDK or VDI.",
                DestinationGuard.FormatBytes(cap), DestinationGuard.FormatBytes(length));
        }

        // The full path resolves a relative name against the current directory; a path with no
        // parent folder gives an empty folder name.
        string folder = Path.GetDirectoryName(Path.GetFullPath(imagePath)) ?? "";
        // The guard is given the source disk number and the space this layout needs for this
        // length; a blocked result becomes a refusal with its headline and detail.
        var destination = new DestinationGuard().Check(folder, sourceDiskNumber, layout.SpaceNeeded(length));
        if (destination.IsBlocked) { return Refused("{0} {1}", destination.Headline, destination.Detail); }
        // 4 GiB minus one byte (4,294,967,295) is the largest FAT32 file. It is compared with the
        // largest single file the layout writes, so a layout split into small pieces can still
        // pass.
        if (OnFat32(folder) && layout.LargestFile(length) > 4L * 1024 * 1024 * 1024 - 1)
        {
            return Refused("The destination drive is FAT32, which holds files of up to 4 GB. Save the image on an NTFS or exFAT drive.");
        }
        // Every check so far returns before anything exists on the destination; the folder is
        // created only once all of them pass.
        if (layout.AnyExists(imagePath, length))
        {
            return Refused("A file with that name already exists. Choose another name; nothing is overwritten.");
        }
        Directory.CreateDirectory(folder);

        // E01 output always gets MD5 and SHA-1 on top of the hashes asked for; for example,
        // SHA-256 asked for with E01 gives SHA-256, MD5 and SHA-1.
        var hashes = options.Hashes | (layout.Format == ImageFormat.Ewf ? HashKinds.Md5 | HashKinds.Sha1 : 0);
        // Sector numbers assume at least 512-byte sectors: 1,000,204,886,016 bytes at 512 gives
        // sectors 0 to 1,953,525,167.
        AuditLog.Info("clone", $"Exact image of {sourceLabel}: sectors 0 to {length / Math.Max(512, source.SectorSize) - 1:N0} " +
            $"({length:N0} bytes, {scope}) to '{imagePath}' ({layout.Describe()}).");

        IImageWriter w;
        // Only I/O and access errors are turned into a refusal; any other exception from creating
        // the writer propagates.
        try { w = ImageWriters.Create(layout, imagePath, length, Math.Max(512, source.SectorSize), false, options.Description); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Refused("The image could not be created: {0}", PlainError.For(ex));
        }

        // The image is built under a working name and given the real one only
        // when every sector is in it, so a cancelled or failed image can never
        // be mistaken for a finished one.
        bool complete = false;
        ExactCopyResult result;
        IReadOnlyList<string> pieces;

        // The target is disposed before Flush and Finish, while the writer w stays open until the
        // finally block below.
        using (var target = new ImageWriterTarget(w, length, Math.Max(512, source.SectorSize), imagePath))
        {
            // The with-copy leaves the caller's options untouched, and the copier computes the
            // chosen hashes while it copies.
            result = new ExactCopier().Copy(source, length, target,
                options with { Hashes = hashes, HeadLast = false }, progress, cancellation, "Copying Every Sector");
        }
        complete = result.Completed;
        try
        {
            w.Flush();
            // Hashes are handed to Finish only for a complete copy. The naming function maps each
            // file to its final name, or to its incomplete name when the copy is not complete.
            w.Finish(complete ? result.Hashes : null, result.Unreadable,
                file => complete ? file : DiskImager.IncompletePathFor(file));
            w.Flush();
        }
        catch (IOException ex)
        {
            // An earlier failure message is kept if there is one; otherwise this one is recorded.
            // Either way the result is no longer complete.
            complete = false;
            result = result.Failure is null
                ? result.Because("The image could not be finished: {0}", PlainError.For(ex))
                : result with { Completed = false };
        }
        finally
        {
            // The piece list is read before Dispose so it is available even when Finish threw.
            pieces = w.Files;
            w.Dispose();
        }

        // The first piece the writer made names the image: a set of more than 999 pieces numbers
        // it with four digits, where the chosen name has three.
        string imagePath2 = complete ? pieces[0] : DiskImager.IncompletePathFor(pieces[0]);
        try
        {
            // Only pieces whose working file still exists are moved. Overwrite is off, so an
            // existing file at the new name throws and is handled below.
            foreach (var file in pieces)
            {
                if (File.Exists(ImageWriters.Working(file)))
                {
                    File.Move(ImageWriters.Working(file), complete ? file : DiskImager.IncompletePathFor(file), false);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            complete = false;
            result = result.Failure is null
                ? result.Because("The image was written but could not be given its name: {0}", PlainError.For(ex))
                : result with { Completed = false };
            // After a rename failure, the result reports the first piece under its working name.
            imagePath2 = ImageWriters.Working(pieces[0]);
        }

        bool? verified = null;
        // A null result means no verification was done; it is only attempted for a complete copy
        // that produced hashes.
        if (complete && options.Verify && result.Hashes is { } written_)
        {
            verified = VerifyImage(layout, imagePath2, length, written_, progress, cancellation);
        }

        result = result with { Verified = verified, ImagePath = imagePath2, BootRecordsOnly = scope == ExactScope.BootRecords };
        // Boot records are inspected over the larger of the copied length and the disk length, so
        // a boot-area-only image still reports the disk's scheme.
        WriteRecord(result, sourceLabel, source.DevicePath, layout, options.Description,
            BootRecords.Inspect(source, Math.Max(length, source.Length)));
        return result;
    }

    /// <summary>Hash an image back, off the disk, and compare.</summary>
    private static bool? VerifyImage(ImageLayout layout, string path, long length,
        IReadOnlyList<HashValue> expected, IProgress<CloneProgress>? progress, CancellationToken cancellation)
    {
        IImageSource? source = null;
        try
        {
            // Raw segmented images are opened straight from the first piece. Other formats go
            // through ImageOpener, which hands back a null image together with a summary when the
            // file does not open.
            if (layout.Format == ImageFormat.RawSegmented) { source = new SegmentedRawImage([path], null); }
            else
            {
                var (image, summary) = ImageOpener.Open(path);
                source = image;
                if (image is null) { AuditLog.Error("clone", "The finished image does not open: " + summary); return false; }
            }
            // An image shorter than the copied length cannot match, so it fails without being
            // hashed.
            if (source.Length < length) { return false; }
            // The hash kinds are the union of the kinds in the expected list, so exactly the same
            // algorithms are recomputed.
            var read = ExactCopier.Hash(new ImageSourceReader(source), length,
                expected.Aggregate(HashKinds.None, (k, h) => k | h.Kind), progress, cancellation, "Verifying Every Sector");
            // A null hash result means verification did not finish: cancellation gives null (not
            // verified), anything else gives false.
            if (read is null) { return cancellation.IsCancellationRequested ? null : false; }
            return ExactCopier.Same(expected, read);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            AuditLog.Error("clone", "The finished image could not be read back: " + ex.Message);
            return false;
        }
        finally
        {
            source?.Dispose();
        }
    }

    private static void WriteRecord(ExactCopyResult result, string sourceLabel, string readFrom,
        ImageLayout layout, string? description, BootRecordReport boot)
    {
        // A refused job has no image path, so no record is written.
        if (result.ImagePath is null) { return; }
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("DRE Pro — exact disk image record (sector by sector, bit for bit)");
            sb.AppendLine(new string('=', 66));
            sb.AppendLine($"Image file       : {result.ImagePath}");
            sb.AppendLine($"Source           : {sourceLabel}");
            sb.AppendLine($"Read from        : {readFrom} (read-only)");
            sb.AppendLine($"Created          : {DateTime.Now:dd MMM yyyy, HH:mm:ss}");
            sb.AppendLine($"Holds            : {(result.BootRecordsOnly ? "the boot records only" : "every sector of the disk")}");
            // Math.Max keeps an empty copy at "0 to 0". For example, 1,048,576 bytes at 512 bytes
            // a sector prints "0 to 2,047 (2,048 sectors)".
            sb.AppendLine($"Sectors          : 0 to {Math.Max(0, result.TotalBytes / result.SectorSize - 1):N0} " +
                          $"({result.TotalBytes / result.SectorSize:N0} sectors of {result.SectorSize} bytes)");
            sb.AppendLine($"Bytes            : {result.TotalBytes:N0} ({DestinationGuard.FormatBytes(result.TotalBytes)})");
            sb.AppendLine($"Format           : {layout.Describe()}");
            if (result.Hashes is { Count: > 0 })
            {
                foreach (var h in result.Hashes) { sb.AppendLine($"{h.Name,-17}: {h.Hex}"); }
            }
            sb.AppendLine($"Verified         : {(result.Verified is true ? "yes — read back and hashed the same" : result.Verified is false ? "NO — the image does not match" : "not verified")}");
            sb.AppendLine($"Finished         : {(result.Failure is { } why ? "no — " + why : result.Cancelled ? "no — stopped by the operator" : "yes")}");
            sb.AppendLine($"Unreadable       : {result.UnreadableSectors:N0} sector(s) written as zeros");
            sb.AppendLine($"Exact copy       : {(result.IsExact ? "yes" : "no")}");
            sb.AppendLine($"Partition table  : {boot.Scheme}; starts with {boot.BootMode}");
            if (!string.IsNullOrWhiteSpace(description)) { sb.AppendLine($"Description      : {description}"); }
            if (result.Unreadable.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Unreadable sectors written as zeros (byte offset, length):");
                // At most 10,000 ranges are listed; offsets are shown as 12-digit hex with their
                // sector number.
                foreach (var (offset, len) in result.Unreadable.Take(10_000))
                {
                    sb.AppendLine($"  0x{offset:X12}  {len:N0} B  (sector {offset / result.SectorSize:N0})");
                }
            }
            // The record is named after the image plus ".txt"; failing to write it only logs a
            // warning and leaves the result unchanged.
            File.WriteAllText(result.ImagePath + ".txt", sb.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("clone", "The image record could not be written: " + ex.Message);
        }
    }

    /// <summary>
    /// Gives the first MiB, or the whole length when that is smaller: 300,000 gives 300,000.
    /// </summary>
    private static long HeadLength(long length) => Math.Min(MiB, length);

    /// <summary>
    /// Presents an opened image as an ISectorReader with a fixed 512-byte sector size, and its
    /// format string as the device path, so ExactCopier.Hash can read it.
    /// </summary>
    private sealed class ImageSourceReader : ISectorReader
    {
        private IImageSource image;
        public ImageSourceReader(IImageSource image) { this.image = image; }
        public int SectorSize => 512;
        public long Length => image.Length;
        public string DevicePath => image.Format;
        public byte[] Read(long offset, int count) => image.Read(offset, count);
    }

    /// <summary>The second half of a GPT spread, on a disk that is already
    /// written: the recovery partition that followed the last data partition is
    /// moved to sit at the new end, so the whole of the disk is one usable area
    /// and the partition before it can grow. The exact copy wrote every sector
    /// where the source had it, the recovery partition included, and only that;
    /// the space between the two is still the drive's own, so nothing this
    /// partition needs is in it.</summary>
    internal static (bool moved, long? recoveryNow) SpreadGpt(IDiskTarget target, DiskLayout layout, bool grow)
    {
        int sector = layout.SectorSize;
        // Rounds down to whole sectors: 1,000,000,001 bytes at 512 bytes a sector gives
        // 1,000,000,000.
        long targetLength = target.Length / sector * sector;
        var ordered = layout.Partitions.OrderBy(p => p.StartOffset).ToList();
        // Every partition is planned at its own start; only a moved recovery partition replaces
        // its entry.
        var planned = ordered.Select(p => new PlannedPartition(p, p.StartOffset)).ToList();

        bool moved = false;
        long? recoveryNow = null;

        if (grow && ordered.Count > 0)
        {
            var last = ordered[^1];
            // A trailing recovery partition counts only when the partition just before it is
            // BasicData or Windows.
            bool trailingRecovery = last.Role == PartitionRole.Recovery && ordered.Count >= 2
                && ordered[^2].Role is PartitionRole.BasicData or PartitionRole.Windows;

            if (trailingRecovery)
            {
                // The new start is the target length minus the tail reserve minus the partition's
                // length, rounded down to a 1 MiB boundary. The move happens only when that start
                // lies past the current one.
                long freeAfter = ClonePlanner.AlignDown(targetLength - ClonePlanner.TailReserve(layout) - last.LengthBytes, MiB);
                if (freeAfter > last.StartOffset)
                {
                    // Move the recovery image's bytes (its files are addressed
                    // from its own start, not from the disk), then point its
                    // partition record and the backup table at its new home.
                    var mover = new PlannedPartition(last, freeAfter);
                    MoveForward(target, last.StartOffset, freeAfter, last.LengthBytes);
                    PatchBootSectors(target, mover, sector);
                    planned[^1] = mover;
                    moved = true;
                    // recoveryNow holds the start offset of the data partition that may now grow,
                    // here the one before the moved recovery partition.
                    recoveryNow = ordered[^2].StartOffset;
                    AuditLog.Info("clone", $"Recovery partition moved from byte {last.StartOffset:N0} to {freeAfter:N0}, so the partition before it can grow.");
                }
            }
            else if (last.Role is PartitionRole.BasicData or PartitionRole.Windows)
            {
                recoveryNow = last.StartOffset;
            }
        }

        var planFinal = new ClonePlan { Source = layout, TargetLength = targetLength, Partitions = planned };
        // The backup table is built from the final plan, so it already describes the moved
        // partition, and it is written before the primary head.
        var tail = ClonePlanner.BuildTail(planFinal, out long backupStart);
        target.Write(backupStart, tail);

        // The head is padded to whole sectors. The source's first 446 bytes, the MBR boot code
        // area before the partition entries, are copied over it so the boot code survives.
        var head = ExactCopier.Pad(ClonePlanner.BuildHead(planFinal), sector);
        Array.Copy(layout.FirstSector, head, Math.Min(446, layout.FirstSector.Length));
        target.Write(0, head);

        AuditLog.Info("clone", $"GPT spread to the whole disk: backup table at byte {backupStart:N0}, usable area to the end.");
        return (moved, recoveryNow);
    }

    /// <summary>Moves a range to a higher offset, copying from its end back, so
    /// the bytes being overwritten are exactly the ones already moved: the
    /// destination starts out ahead of the source, never behind it.</summary>
    private static void MoveForward(IDiskTarget target, long from, long to, long length)
    {
        // Copies from the end back in chunks of up to 4 MiB: a 10 MiB range moves bytes 6–10 MiB
        // first, then 2–6, then 0–2.
        long left = length;
        while (left > 0)
        {
            int chunk = (int)Math.Min(4 * MiB, left);
            left -= chunk;
            var bytes = target.Read(from + left, chunk);
            // A short read stops the move with an IOException that is not caught here, so it
            // reaches the caller of SpreadGpt.
            if (bytes.Length != chunk)
            {
                throw new IOException($"The target could not be read at byte {from + left:N0} while moving the recovery partition.");
            }
            target.Write(to + left, bytes);
        }
    }

    /// <summary>
    /// Rewrites the moved partition's first and last sectors through DiskCloner.PatchHiddenSectors
    /// for the new location; a sector that reads short is left as it is.
    /// </summary>
    private static void PatchBootSectors(IDiskTarget target, PlannedPartition p, int sector)
    {
        var first = target.Read(p.TargetOffset, sector);
        if (first.Length == sector) { DiskCloner.PatchHiddenSectors(first, p, sector); target.Write(p.TargetOffset, first); }
        long lastOffset = p.TargetOffset + p.Source.LengthBytes - sector;
        var last = target.Read(lastOffset, sector);
        if (last.Length == sector) { DiskCloner.PatchHiddenSectors(last, p, sector); target.Write(lastOffset, last); }
    }

    private static ExactCopyResult Refused(string format, params object[] args)
    {
        // Builds a failed result with zero sizes, no hashes and no image path, and the formatted
        // reason is logged as a warning.
        var r = new ExactCopyResult(false, false, 0, 0, 0, [], null, null, null, TimeSpan.Zero, null).Because(format, args);
        AuditLog.Warning("clone", r.Failure!);
        return r;
    }
}
