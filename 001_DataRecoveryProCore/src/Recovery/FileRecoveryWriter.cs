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

    private const int ChunkSize = 1 << 20;

    private readonly DestinationGuard _guard;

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
    /// Recovers <paramref name="files"/> from <paramref name="reader"/> into <paramref name="destinationFolder"/>.
    /// </summary>
    /// <param name="reader">The source the files were found on.</param>
    /// <param name="sourceName">What the source is called, for the log.</param>
    /// <param name="source">The disks, volumes and files behind the source, which the destination may not be on.</param>
    /// <param name="files">The files to recover.</param>
    /// <param name="destinationFolder">Where to write them.</param>
    /// <param name="progress">Told of each file started and finished.</param>
    /// <param name="cancellation">Stops the recovery between files; a file being written is finished first.</param>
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
            if (cancellation.IsCancellationRequested)
            {
                results.Add(new RecoveredFileResult(file, RecoveryOutcome.Skipped, null, 0, null, StoppedNote));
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
            + $"{results.Count(r => r.Outcome == RecoveryOutcome.Skipped):N0} skipped; {written:N0} bytes written.");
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
            switch (Existing)
            {
                case ExistingFiles.Skip:
                    return new RecoveredFileResult(file, RecoveryOutcome.Skipped, path, 0, null,
                        "A different file of the same name is already in the destination, and existing files are left alone.");
                case ExistingFiles.KeepBoth:
                    path = Numbered(path);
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
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                foreach (var chunk in FileContent.ReadChunks(reader, file, ChunkSize))
                {
                    cancellation.ThrowIfCancellationRequested();
                    output.Write(chunk);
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
            return new RecoveredFileResult(file, RecoveryOutcome.Skipped, null, 0, null, StoppedNote);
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

    /// <summary>"Name (1).ext", "Name (2).ext" … the first that is free.</summary>
    private static string Numbered(string path)
    {
        var folder = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var n = 1; ; n++)
        {
            var candidate = Path.Combine(folder, $"{stem} ({n}){extension}");
            if (!File.Exists(candidate))
                return candidate;
        }
    }

    /// <summary>Whether the write failed for want of space: ERROR_DISK_FULL, ERROR_HANDLE_DISK_FULL, or ENOSPC.</summary>
    private static bool IsDiskFull(IOException ex) => (ex.HResult & 0xFFFF) is 0x70 or 0x27 or 28;

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
