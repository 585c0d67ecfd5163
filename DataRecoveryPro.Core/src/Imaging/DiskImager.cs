using System.Diagnostics;
using System.IO;
using System.Text;
using DataRecoveryPro.Core.Devices.Images;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.Core.Imaging;

/// <summary>
/// Reads a disk into an image file, carrying on past the sectors that will not
/// read rather than stopping.
///
/// The imager keeps an error map beside the image, in GNU ddrescue mapfile
/// format. The map records which regions are readable, which are not and which
/// are not yet tried, so a stopped image can be carried on from where it left off.
///
/// Unreadable bytes are written out as zeros at their place rather than left
/// out, so every later offset still points where it did on the disk.
///
/// Nothing here writes to the source disk.
/// </summary>
public sealed partial class DiskImager
{
    private const int ChunkSize = 1024 * 1024;

    /// <summary>
    /// What is re-read when a chunk fails, in 64 KiB pieces.
    /// </summary>
    private const int FallbackChunk = 64 * 1024;

    /// <summary>
    /// How far is passed over after the first failed read, and the most it widens
    /// to.
    /// </summary>
    private const long FirstSkip = 1024 * 1024;

    private const long LongestSkip = 256L * 1024 * 1024;

    /// <summary>
    /// How often progress is reported.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>The name an unfinished image is written under until it completes.</summary>
    public const string PartialSuffix = ".part";

    /// <summary>What is added to a stopped image's name when it is taken forward.</summary>
    public const string IncompleteMarker = ".incomplete";

    /// <summary>What is added to an image's name to make its error map's file name.</summary>
    public const string MapSuffix = ".map";

    /// <summary>The map kept beside the image at <paramref name="imagePath"/>.</summary>
    public static string MapPathFor(string imagePath) => imagePath + MapSuffix;

    /// <summary>
    /// The partial file to carry an image on from, or null when there is no
    /// stopped image to carry on with. A stopped image has its error map beside it.
    /// </summary>
    public static string? ResumableImage(string imagePath) =>
        ResumableImage(imagePath, ImageLayout.Default, 0);

    /// <summary>
    /// The writable file a stopped image called <paramref name="imagePath"/> is
    /// being carried on in, or null when there is no stopped image at it.
    /// </summary>
    public static string? ResumableImage(
        string imagePath, ImageLayout layout, long length)
    {
        if (!layout.CanResume || !File.Exists(MapPathFor(imagePath))) return null;

        var files = layout.FilesFor(imagePath, length);
        // For VMDK the file written into is the second of the layout's files, not the first, so
        // the check looks there for the partial or incomplete copy.
        string open = files[layout.Format == ImageFormat.Vmdk ? 1 : 0];

        // A partial under its own name is preferred; the incomplete name is looked at only when no
        // partial exists.
        if (File.Exists(open + PartialSuffix)) return open + PartialSuffix;
        string incomplete = IncompletePathFor(open);
        return File.Exists(incomplete) ? incomplete : null;
    }

    /// <summary>
    /// The stopped image's own map, with its partials renamed back under the
    /// names the writers look for. The method refuses when there is no stopped
    /// image, or when the stopped image was taken of a drive of another length.
    /// </summary>
    private static ImageMap OpenForResume(
        ImageLayout layout, string imagePath, string mapPath, long length)
    {
        ImageMap? map = ImageMap.Load(mapPath);
        string? resumable = ResumableImage(imagePath, layout, length);
        if (map == null || resumable == null)
            throw new RecoveryRefusedException(
                "There is no stopped image to carry on.",
                "Carrying an image on needs the stopped image and its error map (.map) " +
                "together in the folder. Start a new image instead.");
        // A map taken of a drive of another length would put regions at offsets that do not belong
        // to this drive, so carrying it on is refused rather than trimmed or padded.
        if (map.Length != length)
            throw new RecoveryRefusedException(
                "The stopped image is of a different drive.",
                "It was taken of a drive of " + DestinationGuard.FormatBytes(map.Length) +
                ", and this drive holds " + DestinationGuard.FormatBytes(length) +
                ". Start a new image instead.");

        // Each file stopped under its incomplete name is moved back to its partial name, so the
        // writers find it. A file that already has a partial is left as it is, so an existing
        // partial is never overwritten.
        foreach (string file in layout.FilesFor(imagePath, length))
        {
            string partial = file + PartialSuffix;
            string incomplete = IncompletePathFor(file);
            if (!File.Exists(partial) && File.Exists(incomplete))
                File.Move(incomplete, partial);
        }

        return map;
    }

    /// <summary>
    /// The name an unfinished image is written under, so a tool reading the
    /// folder cannot mistake it for a complete one.
    /// </summary>
    public static string IncompletePathFor(string imagePath)
    {
        // The null fallback gives an empty directory for a bare name, so the result stays beside
        // the image in the current folder.
        string? directory = Path.GetDirectoryName(imagePath) ?? "";
        string name = Path.GetFileNameWithoutExtension(imagePath);
        // The marker goes before the extension, so "disk.E01" becomes "disk.incomplete.E01" and
        // keeps the extension tools match on.
        return Path.Combine(directory,
            name + IncompleteMarker + Path.GetExtension(imagePath));
    }

    /// <summary>
    /// Reads back what was just written, through the open writer, so the image is
    /// hashed as it is on the disk rather than as it was staged.
    /// </summary>
    private static IReadOnlyList<HashValue>? HashWritten(
        IImageWriter image, HashKinds kinds, long length,
        IProgress<ImagingProgress>? progress, Stopwatch clock,
        CancellationToken cancellation) =>
        Hash((offset, buffer, count) =>
        {
            // ReadBack is taken to fill all count bytes, so count is returned as read. A short
            // read-back would not end the hash early.
            image.ReadBack(offset, buffer, count);
            return count;
        }, kinds, length, progress, clock, cancellation, verifying: false);

    /// <summary>
    /// Hashes <paramref name="length"/> bytes read by <paramref name="read"/>
    /// from offset zero.
    /// </summary>
    private static IReadOnlyList<HashValue>? Hash(
        Func<long, byte[], int, int> read, HashKinds kinds, long length,
        IProgress<ImagingProgress>? progress, Stopwatch clock,
        CancellationToken cancellation, bool verifying)
    {
        using var hash = new MultiHash(kinds);
        var buffer = new byte[4 * 1024 * 1024];
        long done = 0;

        var sinceReport = Stopwatch.StartNew();
        var span = Stopwatch.StartNew();

        while (done < length)
        {
            if (cancellation.IsCancellationRequested) return null;

            // Each read is at most the 4 MiB buffer, and the last one is the remainder: 10 MiB
            // hashes as 4, 4 and 2 MiB.
            int want = (int)Math.Min(buffer.Length, length - done);
            int got = read(done, buffer, want);
            // A read that returns nothing would loop forever at the same offset, so it ends the
            // hash with null, the same as a cancel.
            if (got <= 0) return null;

            hash.Append(buffer, 0, got);
            done += got;

            if (progress != null && sinceReport.Elapsed >= ReportInterval)
            {
                // No rate is reported for the first half second, since the few bytes done by then
                // would give a misleading speed.
                double rate = span.Elapsed.TotalSeconds > 0.5
                    ? done / span.Elapsed.TotalSeconds : 0;
                // The last value marks the phase: 1 for verifying the finished image, 2 for
                // hashing what was written. The hash of the writes reports no rate.
                progress.Report(verifying
                    ? new ImagingProgress(done, length, 0, rate, clock.Elapsed,
                        true, false, 1)
                    : new ImagingProgress(done, length, 0, 0, clock.Elapsed,
                        true, false, 2));
                sinceReport.Restart();
            }
        }
        return hash.Finish();
    }

    /// <summary>
    /// Re-reads the finished image and confirms every hash agreed.
    ///
    /// Returns null when the run was stopped while it read. Returns false when
    /// the image does not open, is shorter than what was read, cannot be read
    /// back or does not match.
    /// </summary>
    private static bool? VerifyImage(
        ImageLayout layout, string path, IReadOnlyList<HashValue> expected,
        long length, IProgress<ImagingProgress>? progress, Stopwatch clock,
        CancellationToken cancellation)
    {
        // Only the kinds that were recorded are computed again, so every expected value has one to
        // be matched against.
        HashKinds kinds = expected.Aggregate(HashKinds.None, (k, h) => k | h.Kind);
        IImageSource? source = null;
        try
        {
            if (layout.Format == ImageFormat.Raw)
            {
                // A split raw image is read as its whole set of segments, so the length and the
                // hashes cover every segment in order.
                var paths = layout.IsSplit
                    ? SegmentNames.RawSet(path)
                    : new[] { path };
                source = new SegmentedRawImage(paths);
            }
            else
            {
                var (image, failure) = ImageOpener.Open(
                    path, physicalImages: false);
                source = image;
                if (source == null)
                {
                    AuditLog.Error("imaging", "The finished image does not open: " + failure);
                    return false;
                }
            }

            // A shorter image cannot hash the same. A longer one is allowed, as only the first
            // length bytes are hashed.
            if (source.Length < length)
            {
                AuditLog.Error("imaging",
                    $"The finished image holds {source.Length:N0} bytes of the {length:N0} read.");
                return false;
            }

            // Copied into a non-null local so the lambda captures a value that the compiler knows
            // is set.
            IImageSource src = source;
            var actual = Hash((offset, buffer, count) =>
            {
                byte[] data = src.Read(offset, count);
                data.CopyTo(buffer, 0);
                return data.Length;
            }, kinds, length, progress, clock, cancellation, verifying: true);
            // A null hash from a cancel reports "stopped"; a null from a failed read reports a
            // mismatch.
            if (actual == null) return cancellation.IsCancellationRequested ? null : false;

            // Every expected hash must be matched by kind and exact hex text; extra computed
            // hashes do not count against it.
            return expected.All(e => actual.Any(a =>
                a.Kind == e.Kind && string.Equals(a.Hex, e.Hex, StringComparison.Ordinal)));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                     or UnauthorizedAccessException)
        {
            AuditLog.Error("imaging", "The finished image could not be read back: " + ex.Message);
            return false;
        }
        finally { source?.Dispose(); }
    }

    /// <summary>
    /// Writes the image's record beside it. Best effort: a record that does not
    /// write is logged, not thrown.
    /// </summary>
    private static void WriteInfo(
        ImagingResult result, string sourceLabel, string readFrom, long length,
        ImageMap map, string description, ImageLayout layout)
    {
        try
        {
            StringBuilder sb = new();
            sb.AppendLine("Data Recovery Pro — disk image record");
            sb.AppendLine(new string('=', 44));
            sb.AppendLine($"Image file       : {result.ImagePath}");
            sb.AppendLine($"Source           : {sourceLabel}");
            sb.AppendLine($"Read from        : {readFrom} (read-only)");
            sb.AppendLine($"Created          : {DateTime.Now:dd MMM yyyy, HH:mm:ss}");
            sb.AppendLine($"Source size      : {length:N0} bytes ({DestinationGuard.FormatBytes(length)})");
            sb.AppendLine($"Bytes written    : {result.BytesWritten:N0}");
            sb.AppendLine($"Format           : {layout.Describe()}");
            if (result.Files is { Count: > 1 } parts)
                sb.AppendLine($"Files            : {parts.Count:N0} — " +
                              $"{Path.GetFileName(parts[0])} … {Path.GetFileName(parts[^1])}");
            if (layout.Format == ImageFormat.Ewf)
            {
                if (layout.CaseNumber.Length > 0)
                    sb.AppendLine($"Case number      : {layout.CaseNumber}");
                if (layout.EvidenceNumber.Length > 0)
                    sb.AppendLine($"Evidence number  : {layout.EvidenceNumber}");
                if (layout.Examiner.Length > 0)
                    sb.AppendLine($"Examiner         : {layout.Examiner}");
                if (layout.Notes.Length > 0)
                    sb.AppendLine($"Notes            : {layout.Notes}");
            }
            // With no list of hashes, the record falls back to the single SHA-256, or says none
            // was computed.
            if (result.Hashes is { Count: > 0 } hashes)
                foreach (HashValue h in hashes)
                    sb.AppendLine($"{h.Name,-17}: {h.Hex}");
            else
                sb.AppendLine($"SHA-256          : {result.Sha256 ?? "not computed"}");
            sb.AppendLine($"Verified         : {(result.Verified == true
                ? "yes — the image hashes the same as it was written"
                : result.Verified == false ? "NO — the image does not match" : "not verified")}");
            sb.AppendLine($"Finished         : {(result.Failure != null ? "no — " + result.Failure
                : result.Cancelled ? "no — stopped before the end; it can be carried on from its error map"
                : "yes")}");
            if (result.Resumed)
                sb.AppendLine("Resumed          : yes — carried on from an image stopped before");
            sb.AppendLine($"Error map        : {(result.MapPath is { } m
                ? Path.GetFileName(m) + " (GNU ddrescue mapfile format)" : "not written")}");

            // Skipped regions were passed over, not read, so they count as not yet read together
            // with those never tried.
            long notTried = map.BytesWith(ImageMapStatus.NotTried)
                + map.BytesWith(ImageMapStatus.Skipped);
            if (notTried > 0)
                sb.AppendLine($"Not yet read     : {notTried:N0} bytes");
            sb.AppendLine($"Duration         : {result.Duration:hh\\:mm\\:ss}");
            sb.AppendLine(
                $"Unreadable       : {result.UnreadableRegions:N0} regions, {result.UnreadableBytes:N0} bytes written as zeros");
            if (!string.IsNullOrWhiteSpace(description))
                sb.AppendLine($"Description      : {description}");

            var badRegions = map.With(ImageMapStatus.Bad);
            if (badRegions.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Unreadable regions (offset, length):");
                // The list is capped at 10,000 regions, so a drive with very many bad regions
                // cannot make the record grow without bound.
                foreach (ImageMapRegion r in badRegions.Take(10_000))
                    sb.AppendLine($"  0x{r.Start:X12}  {r.Length:N0} B");
            }

            // The record is named after the image file, so "disk.img" gets "disk.img.txt" beside
            // it.
            string infoPath = result.ImagePath + ".txt";
            File.WriteAllText(infoPath, sb.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("imaging", "The image record could not be written: " + ex.Message);
        }
    }
}
