using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Scanning;

public sealed class ScanCheckpointStore
{
    public const string FileExtension = ".drpscan";
    public const string ChecksumExtension = ".sha256";

    /// <summary>
    /// The compact companion of a saved scan: what the Sessions list needs, without the
    /// multi-megabyte checkpoint it stands for. A scan saved before these existed has none,
    /// and is listed by opening its checkpoint instead.
    /// </summary>
    private const string SummarySuffix = ".summary.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The application version stamped into every scan this store saves, when set.</summary>
    public static string? WriterVersion { get; set; }

    public ScanCheckpointStore(string? folder = null)
    {
        // With no folder given, scans live under the user's local application data.
        Folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DataRecoveryPro",
            "Scans");
    }

    public string Folder { get; }

    /// <summary>
    /// "N" formats the id as 32 hex digits with no hyphens, so each scan id maps to exactly one
    /// file name.
    /// </summary>
    public string PathFor(Guid id) => Path.Combine(Folder, id.ToString("N") + FileExtension);

    /// <summary>
    /// The digest companion of a saved scan, beside it rather than inside it so the scan file's
    /// bytes stay the scan's own.
    /// </summary>
    public static string ChecksumPathFor(string scanPath) => scanPath + ChecksumExtension;

    /// <summary>
    /// Replaces the scan's extension rather than appending to it: the companion of
    /// <c>"x.drpscan"</c> is <c>"x.summary.json"</c>.
    /// </summary>
    private static string SummaryPathFor(string scanPath) =>
        Path.ChangeExtension(scanPath, null) + SummarySuffix;

    private static string ScanPathForSummary(string summaryPath)
    {
        var value = summaryPath;
        var suffix = ".summary.json";
        // This is the inverse of SummaryPathFor: "x.summary.json" gives "x.drpscan". It assumes
        // the path ends in the summary suffix, which holds for the names enumerated with that
        // pattern.
        return value[..^suffix.Length] + FileExtension;
    }

    /// <summary>
    /// Whether a path lies directly in the saved-scans folder — not in a subfolder of it.
    /// </summary>
    public bool IsInFolder(string path) =>
        string.Equals(
            Path.GetDirectoryName(Path.GetFullPath(path)),
            Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    public string Save(ScanCheckpoint checkpoint) => SaveAs(checkpoint, PathFor(checkpoint.Id));

    /// <summary>
    /// Every saved scan in the folder, newest first, without reading the checkpoint in them:
    /// a long scan's checkpoint is megabytes of hit records, so only the companions are read.
    /// A companion that cannot be read, or whose scan is gone, is skipped.
    /// </summary>
    public IReadOnlyList<ScanSummary> Summaries()
    {
        if (!Directory.Exists(Folder)) return [];

        var summaries = new List<ScanSummary>();
        foreach (var path in Directory.EnumerateFiles(Folder, "*" + SummarySuffix))
        {
            var summary = ReadSummary(path);

            // A scan discarded with its companion forgotten about must not come back.
            if (summary != null && File.Exists(summary.Path)) summaries.Add(summary);
        }
        // Newest first, so callers such as FindLatestSummary can take the first match.
        return summaries.OrderByDescending(s => s.SavedUtc).ToList();
    }

    /// <summary>
    /// Reads one scan's companion — which is compact and never carries the checkpoint's
    /// multi-megabyte hit list. One that cannot be read — damaged or half-saved — is nothing
    /// to list.
    /// </summary>
    private static ScanSummary? ReadSummary(string summaryPath)
    {
        try
        {
            var summary = JsonSerializer.Deserialize<ScanSummary>(File.ReadAllText(summaryPath), Json);
            // Path is never taken from the file's contents. It is always derived from where the
            // companion sits.
            return summary is null ? null : summary with { Path = ScanPathForSummary(summaryPath) };
        }
        catch (Exception ex) when (ex is IOException or JsonException
                                    or UnauthorizedAccessException or NotSupportedException)
        {
            AuditLog.Debug("scan", $"Saved scan summary '{summaryPath}' skipped: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The newest saved scan of the device and partition asked about — what opening that target
    /// should be offered, before it has been scanned this time.
    /// </summary>
    public ScanSummary? FindLatestSummary(string targetKey)
    {
        return Summaries().FirstOrDefault(s =>
            string.Equals(s.TargetKey, targetKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lets go of all saved scans but the newest <paramref name="keep"/>, or every one of them
    /// when <paramref name="keep"/> is not positive.
    /// </summary>
    public void Prune(int keep)
    {
        // With 5 summaries and keep = 3, the 2 oldest are deleted; a negative keep acts as 0. Only
        // scans with a readable companion are listed by Summaries, so only those are reached here.
        foreach (var summary in Summaries().Skip(Math.Max(keep, 0)))
            DeleteFiles(summary.Path);
    }

    public string SaveAs(ScanCheckpoint checkpoint, string path)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        // The scan records the build that wrote it; a host that has not said what it is
        // leaves the checkpoint's own value in place.
        if (WriterVersion is { Length: > 0 } writer) checkpoint.AppVersion = writer;

        // The checkpoint is written beside the target first, so a failure part-way leaves any
        // earlier file at path as it was. The move below then replaces it.
        var temp = path + ".tmp";
        string digest;
        using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var hashing = new HashingStream(file))
        {
            JsonSerializer.Serialize(hashing, checkpoint, Json);
            // The digest is taken while the streams are still open. It already covers every byte
            // the serializer wrote through this wrapper.
            digest = hashing.HashHex();
        }

        // The digest file goes into place before the scan file does, so a scan never sits on disk
        // without its digest for longer than the instant between the two moves.
        var checksumPath = ChecksumPathFor(path);
        File.WriteAllText(checksumPath + ".tmp", ChecksumLine(digest, path));

        // Between this move and the next, the new digest exists only as the ".tmp" beside the
        // final one. ExpectedHashes reads that ".tmp" too, so a scan opened in that window still
        // verifies, and CleanUpInterruptedSaves can finish the move later.
        File.Move(temp, path, overwrite: true);
        File.Move(checksumPath + ".tmp", checksumPath, overwrite: true);

        // The companion is what a listing reads — made as the scan is. A scan saved outside the
        // folder gets none: the listing and the clean-up only look inside it.
        if (IsInFolder(path)) WriteSummary(checkpoint, path);

        return path;
    }

    private static void WriteSummary(ScanCheckpoint checkpoint, string scanPath)
    {
        var summaryPath = SummaryPathFor(scanPath);
        // The companion is also written to a ".tmp" first and moved over, so a reader never meets
        // a half-written summary.
        File.WriteAllText(summaryPath + ".tmp", JsonSerializer.Serialize(ScanSummary.Of(checkpoint), Json));
        File.Move(summaryPath + ".tmp", summaryPath, overwrite: true);
    }

    /// <summary>The checkpoint, if there is one to read.</summary>
    public ScanCheckpoint? Load(string path) => Open(path).Checkpoint;

    /// <summary>
    /// The checkpoint — with whether its saved form checks out. A checkpoint without
    /// its digest (saved before digests existed) is unchanged behaviour; one whose digest does
    /// not match it was damaged or interrupted, and is not read as though it were whole.
    /// </summary>
    public SavedScanOpen Open(string path)
    {
        if (!File.Exists(path)) return new SavedScanOpen(null, SavedScanCondition.Missing);

        // Both the digest file and its ".tmp" are accepted. After a save stopped between its two
        // moves, the scan agrees with the ".tmp" digest rather than the one in place, and still
        // counts as whole.
        var expected = ExpectedHashes(path);

        ScanCheckpoint? checkpoint;
        string actual;
        try
        {
            using var file = File.OpenRead(path);
            using var hashing = new HashingStream(file);

            try
            {
                checkpoint = JsonSerializer.Deserialize<ScanCheckpoint>(hashing, Json);
            }
            catch (JsonException ex)
            {
                AuditLog.Warning("scan", $"Saved scan '{path}' could not be read: {ex.Message}");

                // A file with a digest that does not open is damaged; one without a digest is
                // simply unreadable.
                return new SavedScanOpen(null, expected.Count > 0
                    ? SavedScanCondition.Damaged
                    : SavedScanCondition.Unreadable);
            }

            // The digest covers the whole file, so only a full pass over it — not just the part a
            // reader wants — can vouch for it.
            hashing.CopyTo(Stream.Null);
            actual = hashing.HashHex();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            AuditLog.Warning("scan", $"Saved scan '{path}' could not be read: {ex.Message}");
            return new SavedScanOpen(null, SavedScanCondition.Unreadable);
        }

        // A missing digest is not a mismatch: with no expected hashes, the scan passes on to be
        // reported as NoChecksum.
        if (expected.Count > 0 && !expected.Contains(actual))
        {
            AuditLog.Warning("scan",
                $"Saved scan '{path}' does not match its checksum: it was damaged or changed after it was saved.");
            return new SavedScanOpen(null, SavedScanCondition.Damaged);
        }

        if (checkpoint is null) return new SavedScanOpen(null, SavedScanCondition.Unreadable);

        // A scan written in a newer format than this build reads is told apart from a broken one.
        if (checkpoint.Version > 1)
            return new SavedScanOpen(null, SavedScanCondition.NewerVersion);

        return new SavedScanOpen(checkpoint,
            expected.Count > 0 ? SavedScanCondition.Verified : SavedScanCondition.NoChecksum);
    }

    public IReadOnlyList<ScanCheckpoint> List()
    {
        if (!Directory.Exists(Folder)) return [];

        return Directory.EnumerateFiles(Folder, "*" + FileExtension)
                        .Select(Load)
                        .OfType<ScanCheckpoint>()
                        .OrderByDescending(c => c.SavedUtc)
                        .ToList();
    }

    /// <summary>
    /// A length of zero or less on either side counts as unknown and matches any device.
    /// </summary>
    public ScanCheckpoint? FindLatest(string targetKey, long deviceLength) =>
        List().FirstOrDefault(c => string.Equals(c.TargetKey, targetKey, StringComparison.OrdinalIgnoreCase)
                                   && (deviceLength <= 0 || c.DeviceLength <= 0 || c.DeviceLength == deviceLength));

    /// <summary>
    /// Removes every saved scan of one device (or one slot). Returns how many went. A file
    /// that cannot be read at all is kept — erasing something we could not describe would be
    /// the one unforgivable surprise.
    /// </summary>
    public int DeleteAllFor(string targetKey)
    {
        if (!Directory.Exists(Folder)) return 0;

        var removed = 0;
        // The file list is taken up front, since files are deleted as it is walked.
        foreach (var path in Directory.EnumerateFiles(Folder, "*" + FileExtension).ToList())
        {
            var saved = Load(path);
            // The && short-circuits, so DeleteFiles runs only for a checkpoint that loaded and
            // matched. A file Load returned null for is left in place.
            if (saved is not null
                && string.Equals(saved.TargetKey, targetKey, StringComparison.OrdinalIgnoreCase)
                && DeleteFiles(path))
                removed++;
        }
        return removed;
    }

    public void Delete(Guid id) => DeleteFiles(PathFor(id));

    /// <summary>
    /// What the Sessions shelf lists: every saved scan file, with its companion summary where
    /// one can be read — a long scan's checkpoint is too heavy to read just to say what it was.
    /// A file that could not be looked at is simply not listed.
    /// </summary>
    public IReadOnlyList<SavedScanEntry> Entries()
    {
        if (!Directory.Exists(Folder)) return [];

        var entries = new List<SavedScanEntry>();
        foreach (var path in Directory.EnumerateFiles(Folder, "*" + FileExtension))
        {
            try
            {
                var file = new FileInfo(path);
                var companion = SummaryPathFor(path);
                var summary = File.Exists(companion) ? ReadSummary(companion) : null;

                // A file removed after it was enumerated makes FileInfo throw
                // FileNotFoundException, an IOException caught below.
                entries.Add(new SavedScanEntry(path, summary, file.Length, file.LastWriteTimeUtc));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AuditLog.Debug("scan", $"Saved scan '{path}' skipped: {ex.Message}");
            }
        }

        return entries
            .OrderByDescending(e => e.Summary?.SavedUtc ?? e.LastWriteUtc)
            .ToList();
    }

    /// <summary>
    /// What an entry says about itself, and the verdict on its file. An entry without a
    /// companion is read from its checkpoint, and — when <paramref name="mayWrite"/> allows and
    /// it lies in the folder — given its companion again.
    /// </summary>
    public (ScanSummary? Summary, SavedScanCondition Condition) Inspect(SavedScanEntry entry, bool mayWrite = true)
    {
        if (entry.Summary is { } summary)
        {
            // As with Open above: a scan in a newer format is listed but not offered.
            if (summary.Version > 1)
                return (summary, SavedScanCondition.NewerVersion);

            // The digest is read only where the verdict — the one thing that can tell us the
            // file was damaged — would otherwise be invented. What the listing shows next to
            // it stays what the companion said at the save.
            return (summary, Verify(entry.Path));
        }

        var opened = Open(entry.Path);
        // When the checkpoint could not be opened, only the verdict is returned, with no summary.
        if (opened.Checkpoint is not { } read) return (null, opened.Condition);

        if (mayWrite && IsInFolder(entry.Path))
        {
            try { WriteSummary(read, entry.Path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AuditLog.Debug("scan", $"The summary of '{entry.Path}' could not be written again: {ex.Message}");
            }
        }

        // The summary's Path is set to the entry's own path, as ReadSummary does for companions.
        return (ScanSummary.Of(read) with { Path = entry.Path }, opened.Condition);
    }

    /// <summary>
    /// Whether a saved scan is still what it was when saved, by comparing the digest it was saved
    /// with to a reading of the file. Nothing is written, so a listing may call this freely.
    /// </summary>
    public static SavedScanCondition Verify(string path)
    {
        if (!File.Exists(path)) return SavedScanCondition.Missing;

        var expected = ExpectedHashes(path);
        if (expected.Count == 0) return SavedScanCondition.NoChecksum;

        try
        {
            return expected.Contains(HashOf(path)) ? SavedScanCondition.Verified : SavedScanCondition.Damaged;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The scan may be perfectly fine — what cannot be said is only whether it still is.
            AuditLog.Warning("scan", $"Saved scan '{path}' could not be checked: {ex.Message}");
            return SavedScanCondition.Unreadable;
        }
    }

    /// <summary>Gives a saved scan a name a writer can show, keeping its digest true.</summary>
    public SavedScanCondition Rename(string path, string name)
    {
        // The digest is of the file's bytes, so the checkpoint is written back exactly where it
        // stood and given a digest of its own.
        var opened = Open(path);
        if (opened.Checkpoint is not { } checkpoint) return opened.Condition;

        // A blank or whitespace name clears the name instead of storing spaces.
        checkpoint.Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        // Exceptions from the rewrite propagate to the caller, so Verified is returned only after
        // the file and its fresh digest are both in place.
        SaveAs(checkpoint, path);

        // A name, not a recovery: the one thing in a scan's record that is ever rewritten in
        // place, and worth being able to say happened.
        AuditLog.Info("scan", $"Saved scan '{Path.GetFileName(path)}' renamed.");
        return SavedScanCondition.Verified;
    }

    /// <summary>
    /// Copies one saved scan — checkpoint and digest together — to elsewhere, so it can be kept
    /// with the disk it is about, or moved with a drive that cannot stay plugged in. Names what
    /// was wrong with the source rather than copying a damaged scan and reporting success.
    /// </summary>
    public static SavedScanCondition Export(string path, string destination)
    {
        // Full paths are compared without regard to case, so different spellings of the same file
        // are also refused.
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("A saved scan cannot be exported onto itself.", nameof(destination));

        var condition = Verify(path);

        // Two of these are acceptable: the digest confirmed it, or there never was one to
        // check — in which case the copy is given a digest of what was copied.
        if (condition is not (SavedScanCondition.Verified or SavedScanCondition.NoChecksum)) return condition;

        var directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        // What the copy is expected to hash to, read before it is made — a read of the copy
        // afterwards would agree with its own damage.
        var digest = HashOf(path);
        var temp = destination + ".tmp";
        File.Copy(path, temp, overwrite: true);

        // A copy that does not hash like its source is removed before anything at destination is
        // replaced.
        if (HashOf(temp) != digest)
        {
            File.Delete(temp);
            AuditLog.Warning("scan", $"The copy of '{Path.GetFileName(path)}' did not match it, so it was not kept.");
            return SavedScanCondition.Damaged;
        }

        // The digest file is written before the copy moves into place — the order a save
        // itself uses, so a scan never sits without its proof for longer than a moment.
        var checksum = ChecksumPathFor(destination);
        File.WriteAllText(checksum + ".tmp", ChecksumLine(digest, destination));
        File.Move(temp, destination, overwrite: true);
        File.Move(checksum + ".tmp", checksum, overwrite: true);

        AuditLog.Info("scan", $"Saved scan exported to '{destination}'.");
        return SavedScanCondition.Verified;
    }

    public bool DeleteFiles(string path)
    {
        var checksumPath = ChecksumPathFor(path);
        var summaryPath = SummaryPathFor(path);

        try
        {
            // The companions go first, so they never outlive the scan they describe.
            foreach (var stale in new[] { summaryPath, summaryPath + ".tmp", path + ".tmp", checksumPath + ".tmp", checksumPath })
            {
                if (File.Exists(stale)) File.Delete(stale);
            }

            // The scan file goes last. True is returned even when none of the files existed.
            if (File.Exists(path)) File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("scan", $"Saved scan '{path}' could not be deleted: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Tidies what interrupted saves and failed deletes left in the folder: stray ".tmp" files,
    /// digests and summaries whose scan is gone. A digest ".tmp" that a save stopped before
    /// moving, and that agrees with its scan, is moved into place instead of dropped. Only files
    /// older than <paramref name="olderThan"/> are touched, which makes "not recent" a safe
    /// stand-in for "not in use". Returns how many files were tidied.
    /// </summary>
    public int CleanUpInterruptedSaves(TimeSpan olderThan)
    {
        if (!Directory.Exists(Folder)) return 0;

        var cutoff = DateTime.UtcNow - olderThan;
        var removed = 0;
        // The listing is taken in full first, because files are deleted and moved while it is
        // walked.
        foreach (var file in new DirectoryInfo(Folder).EnumerateFiles().ToList())
        {
            // Only files last written at or before now minus olderThan are touched. With a zero
            // span every file already present qualifies.
            if (file.LastWriteTimeUtc > cutoff) continue;

            try
            {
                var path = file.FullName;

                // A digest ".tmp" is the tail of a save, not clutter — unless its scan is gone.
                if (path.EndsWith(ChecksumExtension + ".tmp", StringComparison.OrdinalIgnoreCase))
                {
                    // For "a.drpscan.sha256.tmp", scan holds "a.drpscan.sha256" (the digest in
                    // place) and checksum holds "a.drpscan" (the scan itself).
                    var scan = path[..^".tmp".Length];
                    var checksum = scan[..^ChecksumExtension.Length];

                    // The new digest agrees with the scan and the one in place does not: finish
                    // the move the save was doing when it was stopped. Otherwise drop it.
                    if (File.Exists(checksum) && ReadHash(path) is { } tailHash
                        && ReadHash(scan) != tailHash && HashOf(checksum) == tailHash)
                        File.Move(path, scan, overwrite: true);
                    else file.Delete();
                }
                else if (path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) file.Delete();

                // A digest with no scan is only a failed delete; one with its scan is left alone.
                else if (path.EndsWith(FileExtension + ChecksumExtension, StringComparison.OrdinalIgnoreCase))
                {
                    // Only digests named after a ".drpscan" file are considered. A digest beside
                    // any other file is left alone.
                    if (!File.Exists(path[..^ChecksumExtension.Length])) file.Delete();
                    else continue;
                }
                else if (path.EndsWith(SummarySuffix, StringComparison.OrdinalIgnoreCase))
                {
                    if (!File.Exists(ScanPathForSummary(path))) file.Delete();
                    else continue;
                }
                else continue;

                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AuditLog.Debug("scan", $"'{file.Name}' was left in the saved-scans folder: {ex.Message}");
            }
        }

        if (removed > 0)
            AuditLog.Info("scan", $"{removed:N0} file(s) left by interrupted saves were tidied in the saved-scans folder.");

        return removed;
    }

    /// <summary>
    /// One scan per line, in the shape the `shasum` tools use — `digest *name` — so the copy
    /// can be checked without this application, while the scan stays plain JSON.
    /// </summary>
    private static string ChecksumLine(string hash, string path) =>
        hash + " *" + Path.GetFileName(path) + "\n";

    private static HashSet<string> ExpectedHashes(string path)
    {
        var checksum = ChecksumPathFor(path);
        return new[] { checksum, checksum + ".tmp" }
            .Select(ReadHash)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
    }

    private static string? ReadHash(string checksumPath)
    {
        try
        {
            if (!File.Exists(checksumPath)) return null;

            // Only the first space-separated token is taken, so the "digest *name" line yields
            // just the digest. It is lower-cased to match HashHex and HashOf, which the ordinal
            // comparisons rely on.
            var token = File.ReadAllText(checksumPath).Trim().Split(' ', 2)[0].ToLowerInvariant();
            // A SHA-256 digest is 32 bytes, so 64 hex characters. Anything else is treated as no
            // digest at all.
            return token.Length == 64 && token.All(char.IsAsciiHexDigit) ? token : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string HashOf(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(file));
    }

    /// <summary>
    /// Passes everything read or written through to a SHA-256 as well, so the digest of a
    /// checkpoint is known the moment it has been written out — serializing it twice just to
    /// checksum it would serialize a scan's full hit list a second time on the save the user is
    /// waiting on.
    /// </summary>
    private sealed class HashingStream : Stream
    {
        private readonly Stream _inner;
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public HashingStream(Stream inner) => _inner = inner;

        public string HashHex() => Convert.ToHexStringLower(_hash.GetCurrentHash());

        public override bool CanRead => _inner.CanRead;
        public override bool CanWrite => _inner.CanWrite;
        /// <summary>
        /// The stream is not seekable, so every byte reaches the hash exactly once and in order.
        /// Length and Position throw for the same reason.
        /// </summary>
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            var read = _inner.Read(buffer);
            // Only the bytes actually read are hashed. A zero-length read at the end adds nothing.
            _hash.AppendData(buffer[..read]);
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            _hash.AppendData(buffer);
            _inner.Write(buffer);
        }

        public override void Flush() => _inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // The inner stream is left to its owner. Callers wrap it in their own using, which
            // disposes it after this one.
            if (disposing) _hash.Dispose();
            base.Dispose(disposing);
        }
    }
}

/// <summary>
/// What opening a saved scan found — its checkpoint where it had one, and the verdict on the
/// file either way, so the window can say what a scan that could not be opened actually means.
/// </summary>
public sealed record SavedScanOpen(ScanCheckpoint? Checkpoint, SavedScanCondition Condition);

/// <summary>
/// One saved scan as the Sessions shelf lists it: where it is, and what it says about itself.
/// A scan whose companion could not be read has a <c>null</c> summary and is listed from its
/// checkpoint instead — an old scan, rather than no scan at all.
/// Length and timestamp are the file on disk's own — what the listing shows for a scan it has
/// no checkpoint for.
/// </summary>
public sealed record SavedScanEntry(
    string Path,
    ScanSummary? Summary,
    long Length,
    DateTime LastWriteUtc);
