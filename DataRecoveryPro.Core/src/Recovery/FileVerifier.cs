using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Signatures;

namespace DataRecoveryPro.Core.Recovery;

/// <summary>How much of a file's own structure the check found to be there.</summary>
public sealed record FileVerification(VerifyOutcome Outcome, string Detail);

/// <summary>
///   Checks how much of a file's own structure is really there, without executing anything in it.
/// </summary>
/// <remarks>
///   The bytes are only ever read. Two places use this: verification straight after a recovery (the recovered
///   file is read back off the disk in its own format), and the scan, which checks the files it found while they
///   are still on the drive.
/// </remarks>
public static class FileVerifier
{
    /// <summary>The largest compressed or resident file decoded into memory for a check on the drive.</summary>
    private const long MaxDecodedCheck = 256L * 1024 * 1024;

    /// <summary>The checkable extensions; the rest are still recovered but get a simpler result ("not checked").</summary>
    internal static IEnumerable<string> CoveredExtensions => ByExtension.Keys.Concat(Aliases.Keys.Where(Covers));

    /// <summary>Whether an extension is one the check below can actually judge, so the result can say "nothing was checked" instead of lying.</summary>
    public static bool Covers(string extension) => Walker(extension) is not null;

    /// <summary>The file type an extension is checked against — same-family extensions share one signature.</summary>
    public static FileSignature? SignatureFor(string extension) => Walker(extension);

    private static FileSignature? Walker(string extension)
    {
        var key = extension.TrimStart('.');
        if (ByExtension.TryGetValue(key, out var signature)) return signature;
        // One alias step only: "jpeg" leads to "jpg" and then to the catalogue; an alias whose
        // family has no walker gives null.
        return Aliases.TryGetValue(key, out var family) && ByExtension.TryGetValue(family, out signature) ? signature : null;
    }

    /// <summary>
    /// Only signatures with a Measure are listed, and of several sharing an extension the first is
    /// kept; Check tries the others when the header differs.
    /// </summary>
    private static readonly Dictionary<string, FileSignature> ByExtension =
        SignatureCatalog.All.Where(s => s.Measure is not null)
            .GroupBy(s => s.Extension, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["jpeg"] = "jpg", ["jpe"] = "jpg", ["jfif"] = "jpg", ["tiff"] = "tif", ["dng"] = "tif", ["m4v"] = "mp4", ["3gp"] = "mp4",
        ["3g2"] = "mp4", ["xlsx"] = "docx", ["pptx"] = "docx", ["odt"] = "zip", ["ods"] = "zip", ["odp"] = "zip", ["epub"] = "zip",
        ["apk"] = "zip", ["jar"] = "zip", ["xls"] = "doc", ["ppt"] = "doc", ["msg"] = "doc", ["webm"] = "mkv", ["wma"] = "wmv",
        ["asf"] = "wmv", ["db"] = "sqlite", ["sqlite3"] = "sqlite", ["264"] = "h264", ["265"] = "h265", ["hevc"] = "h265",
    };

    /// <summary>A byte array exposed as the reader the catalogue walkers use — memory already in hand, never a device.</summary>
    private sealed class MemoryReader(byte[] data, string label) : ISectorReader
    {
        public int SectorSize => 512;
        public long Length => data.Length;
        public string DevicePath => label;
        /// <summary>
        /// An offset past the end or a zero count gives an empty array; a read across the end is
        /// cut to what is there.
        /// </summary>
        public byte[] Read(long offset, int count)
            => offset >= 0 && offset < data.Length && count > 0
                ? data[(int)offset..(int)Math.Min(data.Length, offset + count)] : [];
    }

    /// <summary>A file on the disk, exposed as the same reader.</summary>
    internal sealed class FileReader : ISectorReader, IDisposable
    {
        private readonly FileStream _file;

        public FileReader(string path)
        {
            DevicePath = path;
            // FileShare.ReadWrite lets the check open a file another handle still holds open for
            // writing.
            _file = new(DevicePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, FileOptions.RandomAccess);
        }
        public int SectorSize => 512;
        public long Length => _file.Length;
        public string DevicePath { get; }
        public byte[] Read(long offset, int count)
        {
            if (offset < 0 || offset >= Length || count <= 0) return [];
            // Math.Min keeps the buffer inside the file, so the cast to int never exceeds count.
            var buffer = new byte[(int)Math.Min(count, Length - offset)];
            _file.Seek(offset, SeekOrigin.Begin);
            var filled = 0;
            while (filled < buffer.Length)
            {
                // One Read call may return fewer bytes than asked; the loop keeps reading until
                // the buffer is full or the stream ends.
                var n = _file.Read(buffer, filled, buffer.Length - filled);
                if (n <= 0) break;
                filled += n;
            }
            // A file that shrank since Length was taken returns only the bytes actually read.
            return filled == buffer.Length ? buffer : buffer[..filled];
        }
        public void Dispose() => _file.Dispose();
    }

    /// <summary>Reads the just-written file off disk and checks it the way its own format is put together.</summary>
    public static FileVerification Verify(string path, string extension)
    {
        // Without a walker nothing is opened, so a file type with no check costs no disk read.
        if (Walker(extension) is null)
            return new(VerifyOutcome.NotChecked, $"No structural check exists for .{extension.TrimStart('.')} files; the SHA-256 hash records what was written.");
        try
        {
            using var reader = new FileReader(path);
            return Check(reader, extension, CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Diagnostics.AuditLog.Debug("recover", $"Structure check of '{path}' as .{extension.TrimStart('.')} gave up: {ex.GetType().Name}: {ex.Message}");
            return new(VerifyOutcome.NotChecked, "The written file could not be checked: " + Diagnostics.PlainError.For(ex));
        }
    }

    /// <summary>Checks a file that is still on the drive, through the drive's own reader.</summary>
    public static FileVerification CheckOnDrive(ISectorReader drive, RecoverableFile file, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(drive);
        ArgumentNullException.ThrowIfNull(file);
        if (Walker(file.Extension) is null)
            return new(VerifyOutcome.NotChecked, $"No structural check exists for .{file.Extension} files.");
        // A size of zero or less is judged before any read, since there is nothing on the drive to
        // walk.
        if (file.SizeInBytes <= 0)
            return new(VerifyOutcome.Damaged, "The file is empty: its records give it no data.");
        try
        {
            // A compressed file or one held in its record cannot be walked in place: measure its decoded copy.
            ISectorReader view = file.Compression is null && file.ResidentData is not { Length: > 0 }
                ? new Repair.VideoRebuilder.FileView(drive, file)
                : file.SizeInBytes <= MaxDecodedCheck
                    ? new MemoryReader(Scanning.FileContent.ReadHead(drive, file, (int)file.SizeInBytes), file.Name)
                    : null!;
            if (view is null)
                return new(VerifyOutcome.NotChecked, "It is compressed and too large to decode for a check before it is recovered.");

            // A photo whose structure holds together can still carry a picture that stops early or turns into
            // another photo's: the picture itself is inspected for that.
            var structure = Check(view, file.Extension, cancellation);
            if (structure.Outcome is VerifyOutcome.Intact
                && Repair.PhotoRepair.LooksWhole(file with { Confidence = Scanning.RecoveryConfidence.Good, IsDamaged = false }))
                structure = PictureCheck(view, cancellation) ?? structure;
            return structure;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Diagnostics.AuditLog.Debug("scan", $"Structure check of '{file.Name}' on the drive gave up: {ex.GetType().Name}: {ex.Message}");
            return new(VerifyOutcome.NotChecked, "It could not be checked: " + Diagnostics.PlainError.For(ex));
        }
    }

    /// <summary>How far a photo's picture goes, for a file whose own segments do not say so.</summary>
    /// <remarks>
    ///   <c>null</c> when the file is too small or too large to inspect, or when the inspection found no break.
    ///   A truncated picture cannot reach the result as anything else but <see cref="VerifyOutcome.Truncated"/>:
    ///   the recovery of a partial photo keeps its data either way, but the application must say it is partial.
    /// </remarks>
    private static FileVerification? PictureCheck(ISectorReader reader, CancellationToken cancellation)
    {
        // Between 1 KiB and 64 MiB the whole photo fits one read and one cast to int.
        if (reader.Length is < 1024 or > 64L * 1024 * 1024) return null;  // one honest read of a photo, decodable whole.

        var inspection = Repair.PhotoPicture.Inspect(reader.Read(0, (int)reader.Length), cancellation);
        if (inspection?.Break is not { } broke) return null;

        return broke.Truncated
            ? new(VerifyOutcome.Truncated, $"Its JPEG structure holds together, but its picture data ends before its last block: only the top {inspection.Share:P0} of the photo is there.")
            : new(VerifyOutcome.Damaged,
                $"Its JPEG structure holds together, but only the top {inspection.Share:P0} of its picture is its own: from sector {broke.BadSector:N0} of the file "
                + $"(byte {broke.KeepBytes:N0}) on, {broke.Evidence}. Below that line it shows another photo's picture.");
    }

    /// <summary>One pass over a stream already read out of the drive, whatever the reader that produced it.</summary>
    private static FileVerification Check(ISectorReader reader, string extension, CancellationToken cancellation)
    {
        var signature = Walker(extension)!;
        var length = reader.Length;
        if (length == 0) return new(VerifyOutcome.Damaged, "The file is empty.");

        // At least 16 bytes are read even when the header is shorter, so the all-zero test sees
        // more than a tiny header; a short file gives fewer.
        var head = reader.Read(0, (int)Math.Min(length, Math.Max(signature.Header.Length, 16)));
        if (head.Length == 0) return new(VerifyOutcome.Damaged, "Its first sectors cannot be read from the drive.");
        // What TRIM or an overwrite does to the front of a region is what it does to these formats: zeros.
        if (head.All(b => b == 0))
            return new(VerifyOutcome.Damaged, "The file begins with zeros: its first clusters were erased (TRIM) or never written.");
        // A header mismatch tries other signatures of the same extension before calling the file
        // damaged, for formats with several header variants.
        if (!signature.MatchesAt(head, 0))
        {
            // Same extension, another header variant: look for the signature that matches and walk with its own walker.
            var actual = SignatureCatalog.All.FirstOrDefault(s => s.Measure is not null && s.MatchesAt(head, 0)
                && s.Extension.Equals(signature.Extension, StringComparison.OrdinalIgnoreCase));
            if (actual is null) return new(VerifyOutcome.Damaged, $"The file does not begin like {signature.DescriptionWithArticle}: its first clusters now hold something else.");
            signature = actual;
        }

        return CheckStructure(reader, signature, cancellation);
    }

    /// <summary>Whether the file's structure declares everything there is — RIFF sizes, box lengths, document locators.</summary>
    /// <remarks>
    ///   The footer cannot be used for this: when an intact file ends in a byte that equals the footer's last byte
    ///   by chance, the unclipped size would undershoot the file and look damaged.
    /// </remarks>
    internal static FileVerification CheckStructure(ISectorReader reader, FileSignature signature, CancellationToken cancellation)
    {
        var length = reader.Length;
        if (signature.Measure is null)
            return new(VerifyOutcome.NotChecked, $"No structural check exists for {signature.Description} files.");

        cancellation.ThrowIfCancellationRequested();
        var measured = signature.Measure(new(reader, 0, length));
        if (measured is null)
            return new(VerifyOutcome.Damaged, $"Its {signature.Description} structure does not hold together; it is likely to open wrongly or not at all.");
        // A length declared past the end counts as truncated even when Measure says the structure
        // is complete.
        if (!measured.Complete || measured.Length > length)
            return new(VerifyOutcome.Truncated, $"Its {signature.Description} structure is sound as far as it goes, but it declares more than is there — the end is missing.");

        // Its container holds together whole — now the content inside it. A video whose indexed frames stop where its
        // own frame chain does would crash a player when its index seeks past the break, and nothing above said so.
        var frames = Repair.VideoRebuilder.CheckFrames(reader, 0, length, cancellation);
        if (frames is { Whole: false })
            return new(VerifyOutcome.Damaged,
                $"Its {signature.Description} structure holds together, but only the first {frames.Intact:N0} of its {frames.Listed:N0} frames "
                + $"({frames.IntactSeconds:0.##} s) are where its index says; from byte {frames.BrokenAt:N0} the data is something else, so it stops or breaks up there.");

        return new(VerifyOutcome.Intact, $"Its {signature.Description} structure holds together from start to end.");
    }
}
