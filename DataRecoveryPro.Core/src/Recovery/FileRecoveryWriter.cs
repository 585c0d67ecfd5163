using System.Diagnostics;
using System.Security.Cryptography;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Recovery;

/// <summary>
/// Writes found files out of the source into a destination folder: each file's bytes read from
/// where the scan found them, hashed as they are written, and read back for a check of their
/// structure. Nothing is ever written to the source: the destination is checked against it
/// first, and a destination on the source is refused.
/// </summary>
public sealed class FileRecoveryWriter
{
    /// <summary>The note of a file that was already in the destination, so was not copied again.</summary>
    public const string AlreadyThereNote = "This file was already in the destination folder (same name and size), so it was left as it was and not copied again.";

    /// <summary>The note of a file that could not be written because the destination is full.</summary>
    public const string DiskFullNote = "The destination drive is full. Free up space on it or choose another drive, then recover this file again.";

    /// <summary>The note of a file not reached because the recovery was stopped.</summary>
    public const string StoppedNote = "The recovery was stopped before this file was written.";

    /// <summary>The note of a file whose name is taken by other content, and which the operator chose not to save.</summary>
    public const string NameTakenNote = "A file with other content already has this name in the destination, so this file was not saved.";

    /// <summary>The destination's folder for files whose names were taken by other content.</summary>
    public const string ToRecheckFolder = "ToRecheck";

    private const int ChunkSize = 1 << 20;

    private readonly DestinationGuard _guard;

    /// <summary>Asked, with the name, what to do where a file with other content holds a file's name; none keeps <see cref="Existing"/>.</summary>
    private Func<string, RecoveryNameClash>? _nameClash;

    /// <summary>Held at before each file, so a pause falls between files.</summary>
    private ScanPauseGate? _pauseGate;

    /// <summary>Asked whether to wait on for a destination that has not answered a write.</summary>
    private Func<bool>? _whileWritePauses;

    /// <summary>Set once the operator gave up on a destination that stopped answering: no further file is written.</summary>
    private bool _stopped;

    public FileRecoveryWriter() : this(new DestinationGuard())
    {
    }

    public FileRecoveryWriter(DestinationGuard guard)
    {
        ArgumentNullException.ThrowIfNull(guard);
        _guard = guard;
    }

    /// <summary>What is done when a different file already stands at a file's planned path.</summary>
    public ExistingFiles Existing { get; init; } = ExistingFiles.KeepBoth;

    /// <summary>Whether each written file is read back and its structure checked.</summary>
    public bool Verify { get; init; } = true;

    /// <summary>
    /// Where a file is recovered to: the destination folder, then the folders it was in (each
    /// name made safe to write), then its own name made safe.
    /// </summary>
    public static string PlannedPath(string destinationFolder, IReadOnlyList<string>? folders, RecoverableFile file)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolder);
        ArgumentNullException.ThrowIfNull(file);
        var parts = new List<string> { destinationFolder };
        foreach (var folder in folders ?? [])
        {
            var safe = SafeName(folder);
            if (safe.Length > 0 && safe != "." && safe != "..")
                parts.Add(safe);
        }
        var name = SafeName(file.Name);
        parts.Add(name.Length == 0 ? $"file_{file.Id}" : name);
        return Path.Combine([.. parts]);
    }

    /// <summary>A name with the characters no file system here accepts replaced by '_', and no trailing dots or spaces.</summary>
    internal static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var chars = name.Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch).ToArray();
        return new string(chars).Trim().TrimEnd('.');
    }

    /// <summary>
    /// Recovers <paramref name="files"/> from the drive or image <paramref name="source"/> names
    /// (<see cref="RecoverySource.Target"/>), opened read-only for the run and let go of after it.
    /// </summary>
    /// <param name="layout">The folders each file is written under, inside the destination.</param>
    /// <param name="existing">What is done where an earlier copy of a file stands at its planned path.</param>
    /// <param name="name">
    /// Asked, with the name, where a file with other content already holds a file's name; none keeps
    /// <paramref name="existing"/> for those too.
    /// </param>
    /// <param name="pauseGate">Held at before each file, so a pause stops the recovery between files.</param>
    /// <param name="whileWritePauses">
    /// Asked each time the destination has not answered a write for <see cref="OperationalPatience.DebounceFor"/>:
    /// true waits on, false stops the recovery, and the files already written stay.
    /// </param>
    /// <exception cref="RecoveryRefusedException">The destination is on the source, or cannot take files.</exception>
    /// <exception cref="IOException">The source could not be opened.</exception>
    public IReadOnlyList<RecoveredFileResult> RecoverFiles(
        RecoverySource source,
        IReadOnlyList<RecoverableFile> files,
        string destinationFolder,
        IProgress<RecoveryProgress>? progress,
        CancellationToken cancellation,
        IReadOnlyDictionary<RecoverableFile, IReadOnlyList<string>>? layout = null,
        ExistingFiles existing = ExistingFiles.KeepBoth,
        Func<string, RecoveryNameClash>? name = null,
        ScanPauseGate? pauseGate = null,
        Func<bool>? whileWritePauses = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        var target = source.Target ?? throw new ArgumentException("The source names no drive or image to read from.", nameof(source));
        var reader = ScanTargets.Open(target, out var owned, cancellation)
            ?? throw new IOException($"{target.Title} could not be opened for reading.");
        using (owned)
        {
            var run = new FileRecoveryWriter(_guard)
            {
                Existing = existing, Verify = Verify, _nameClash = name, _pauseGate = pauseGate, _whileWritePauses = whileWritePauses,
            };
            return run.Recover(reader, target.Title, source, files, destinationFolder, progress, cancellation,
                file => layout?.GetValueOrDefault(file));
        }
    }

    /// <summary>
    /// Recovers <paramref name="files"/> from <paramref name="reader"/> into <paramref name="destinationFolder"/>.
    /// </summary>
    /// <param name="reader">The source the files were found on.</param>
    /// <param name="sourceName">What the source is called, for the log.</param>
    /// <param name="source">The disks, volumes and files behind the source, which the destination may not be on.</param>
    /// <param name="files">The files to recover.</param>
    /// <param name="destinationFolder">Where to write them.</param>
    /// <param name="progress">Told of each file started and finished.</param>
    /// <param name="cancellation">Stops the recovery; the files not reached are <see cref="RecoveryOutcome.Cancelled"/>.</param>
    /// <param name="folderOf">The folders a file is written under, inside the destination; none when not given.</param>
    /// <exception cref="RecoveryRefusedException">The destination is on the source, or cannot take files.</exception>
    public IReadOnlyList<RecoveredFileResult> Recover(
        ISectorReader reader,
        string sourceName,
        RecoverySource source,
        IReadOnlyList<RecoverableFile> files,
        string destinationFolder,
        IProgress<RecoveryProgress>? progress,
        CancellationToken cancellation,
        Func<RecoverableFile, IReadOnlyList<string>?>? folderOf = null)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolder);

        var totalBytes = files.Sum(f => Math.Max(0, f.SizeInBytes));
        var check = _guard.Check(destinationFolder, source, totalBytes);
        if (check.IsBlocked)
        {
            AuditLog.Warning("recover", $"Recovery from {sourceName} to '{destinationFolder}' refused: {check.Headline}");
            progress?.Report(new RecoveryProgress { Total = files.Count, BytesTotal = totalBytes, Rejected = true, Message = check.Headline });
            throw new RecoveryRefusedException(check.Headline, check.Detail);
        }
        Directory.CreateDirectory(destinationFolder);
        AuditLog.Info("recover", $"Recovering {files.Count:N0} files ({totalBytes:N0} bytes) from {sourceName} to '{destinationFolder}'.");

        var results = new List<RecoveredFileResult>(files.Count);
        long written = 0;
        var clock = Stopwatch.StartNew();
        foreach (var file in files)
        {
            // A stop while paused lets the walk go on, so the rest are marked as not reached.
            if (_pauseGate is not null && !cancellation.IsCancellationRequested)
            {
                try { _pauseGate.WaitWhilePaused(cancellation); }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
            }
            if (cancellation.IsCancellationRequested || _stopped)
            {
                results.Add(new RecoveredFileResult(file, RecoveryOutcome.Cancelled, null, 0, null, StoppedNote));
                continue;
            }
            progress?.Report(new RecoveryProgress
            {
                Completed = results.Count, Total = files.Count, BytesWritten = written, BytesTotal = totalBytes,
                CurrentFile = file.Name, Message = "Recovering " + file.Name, Starting = file,
            });
            var result = RecoverOne(reader, file, destinationFolder, folderOf?.Invoke(file), cancellation);
            written += result.BytesWritten;
            results.Add(result);
            progress?.Report(new RecoveryProgress
            {
                Completed = results.Count, Total = files.Count, BytesWritten = written, BytesTotal = totalBytes,
                BytesPerSecond = clock.Elapsed.TotalSeconds > 0 ? written / clock.Elapsed.TotalSeconds : null,
                CurrentFile = file.Name, Message = result.Note ?? result.Outcome.ToString(), Finished = result,
            });
        }
        AuditLog.Info("recover", $"Recovery from {sourceName} finished: {results.Count(r => r.Outcome == RecoveryOutcome.Recovered):N0} recovered, "
            + $"{results.Count(r => r.Outcome == RecoveryOutcome.Partial):N0} partial, {results.Count(r => r.Outcome == RecoveryOutcome.Failed):N0} failed, "
            + $"{results.Count(r => r.Outcome == RecoveryOutcome.Skipped):N0} skipped, {results.Count(r => r.Outcome == RecoveryOutcome.Cancelled):N0} not reached; {written:N0} bytes written.");
        return results;
    }

    private RecoveredFileResult RecoverOne(ISectorReader reader, RecoverableFile file, string destinationFolder,
        IReadOnlyList<string>? folders, CancellationToken cancellation)
    {
        string path;
        try
        {
            path = PlannedPath(destinationFolder, folders, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new RecoveredFileResult(file, RecoveryOutcome.Failed, null, 0, null, "Its folder could not be made in the destination: " + PlainError.For(ex));
        }

        if (File.Exists(path))
        {
            if (new FileInfo(path).Length == file.SizeInBytes)
                return new RecoveredFileResult(file, RecoveryOutcome.Skipped, path, 0, null, AlreadyThereNote);
            if (_nameClash is not null && !BeginsAlike(reader, file, path))
            {
                switch (_nameClash(Path.GetFileName(path)))
                {
                    case RecoveryNameClash.PickANewName:
                        path = Free(path, ".{0}", 2);
                        break;
                    case RecoveryNameClash.Quarantine:
                        path = Free(Path.Combine(destinationFolder, ToRecheckFolder, SafeName(Path.GetRelativePath(destinationFolder, path))), ".{0}", 2);
                        break;
                    default:
                        return new RecoveredFileResult(file, RecoveryOutcome.Skipped, null, 0, null, NameTakenNote);
                }
            }
            else switch (Existing)
            {
                case ExistingFiles.Skip:
                    return new RecoveredFileResult(file, RecoveryOutcome.Skipped, path, 0, null,
                        "A different file of the same name is already in the destination, and existing files are left alone.");
                case ExistingFiles.KeepBoth:
                    path = Free(path);
                    break;
            }
        }

        // The bytes go to a temporary name first, so a file cut short by a stop or a full disk never
        // stands under the name of a whole one.
        var temporary = path + ".drp-partial";
        long bytes = 0;
        string hash;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                foreach (var chunk in FileContent.ReadChunks(reader, file, ChunkSize))
                {
                    cancellation.ThrowIfCancellationRequested();
                    Write(output, chunk);
                    sha.AppendData(chunk);
                    bytes += chunk.Length;
                }
                hash = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
            }
            File.Move(temporary, path, overwrite: true);
            if (file.Modified is { } modified && modified > DateTime.MinValue)
            {
                try { File.SetLastWriteTime(path, modified); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
            }
        }
        catch (OperationCanceledException)
        {
            TryDelete(temporary);
            return new RecoveredFileResult(file, RecoveryOutcome.Cancelled, null, 0, null, StoppedNote);
        }
        catch (IOException ex) when (IsDiskFull(ex))
        {
            TryDelete(temporary);
            return new RecoveredFileResult(file, RecoveryOutcome.Failed, null, 0, null, DiskFullNote);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            TryDelete(temporary);
            AuditLog.Warning("recover", $"'{file.Name}' could not be recovered: {ex.Message}");
            return new RecoveredFileResult(file, RecoveryOutcome.Failed, null, 0, null, "It could not be written: " + PlainError.For(ex));
        }

        var expected = file.Compression is null && file.ResidentData is null ? file.SizeInBytes : bytes;
        var outcome = bytes == 0 && expected > 0 ? RecoveryOutcome.Failed
            : bytes < expected ? RecoveryOutcome.Partial
            : RecoveryOutcome.Recovered;
        string? note = outcome switch
        {
            RecoveryOutcome.Failed => "None of its content could be read from the source.",
            RecoveryOutcome.Partial => $"Only {bytes:N0} of its {expected:N0} bytes could be read from the source; the rest was unreadable.",
            _ => file.Condition switch
            {
                FileCondition.ZeroedByDrive => "Written as it is on the source, but the drive has erased its content (TRIM): it holds zeros.",
                FileCondition.Overwritten => "Written as it is on the source, but other files have overwritten its content.",
                _ => null,
            },
        };
        var verification = Verify && bytes > 0 ? FileVerifier.Verify(path, file.Extension) : null;
        return new RecoveredFileResult(file, outcome, path, bytes, hash, note, verification);
    }

    /// <summary>
    /// The path itself when free, otherwise the first free of it numbered from <paramref name="first"/>
    /// in <paramref name="tag"/>: "Name (1).ext", "Name (2).ext" …, or "Name.2.ext", "Name.3.ext" ….
    /// </summary>
    private static string Free(string path, string tag = " ({0})", int first = 1)
    {
        var folder = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var n = first; File.Exists(path); n++)
            path = Path.Combine(folder, stem + string.Format(System.Globalization.CultureInfo.InvariantCulture, tag, n) + extension);
        return path;
    }

    /// <summary>
    /// Whether the file at <paramref name="path"/> begins as <paramref name="file"/> does, over the
    /// first 4 KiB both hold: an earlier copy of it rather than another file with its name. One that
    /// cannot be read is taken as an earlier copy, so the operator's choice for those stands.
    /// </summary>
    private static bool BeginsAlike(ISectorReader reader, RecoverableFile file, string path)
    {
        try
        {
            var there = new byte[(int)Math.Min(4096, new FileInfo(path).Length)];
            using (var existing = File.OpenRead(path))
                existing.ReadExactly(there);
            var head = FileContent.ReadHead(reader, file, there.Length);
            return there.AsSpan(0, head.Length).SequenceEqual(head);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return true;
        }
    }

    /// <summary>
    /// Writes one chunk. Where the operator is to be asked about a destination that stops answering,
    /// the write is waited on for the write patience at a time, asking after each whether to wait on.
    /// </summary>
    /// <exception cref="OperationCanceledException">The operator chose to stop waiting.</exception>
    private void Write(FileStream output, byte[] chunk)
    {
        if (_whileWritePauses is null)
        {
            output.Write(chunk);
            return;
        }
        var write = output.WriteAsync(chunk).AsTask();
        while (!((IAsyncResult)write).AsyncWaitHandle.WaitOne(OperationalPatience.DebounceFor(true).Wait))
        {
            if (_whileWritePauses())
                continue;
            _stopped = true;
            AuditLog.Warning("recover", "The destination stopped answering a write; the recovery was stopped at the operator's choice.");
            throw new OperationCanceledException("The destination stopped answering.");
        }
        write.GetAwaiter().GetResult();
    }

    /// <summary>Whether the write failed for want of space: ERROR_DISK_FULL, ERROR_HANDLE_DISK_FULL, or ENOSPC.</summary>
    private static bool IsDiskFull(IOException ex) => (ex.HResult & 0xFFFF) is 0x70 or 0x27 or 28;

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
