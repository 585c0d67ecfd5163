using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.Core.Diagnosis.SectorView;

/// <summary>
/// Copies an arbitrary range of sectors off a source to a file.
/// Unreadable sectors come out as zeros and are counted instead of aborting the save, because losing
/// the readable sectors around one bad one is worse than noting a gap.
/// </summary>
public static class SectorExport
{
    // One read chunk. 1 MiB keeps peak memory flat.
    private const int ChunkBytes = 1024 * 1024;

    /// <summary>
    /// Writes <paramref name="count"/> sectors starting at <paramref name="firstSector"/> to
    /// <paramref name="filePath"/>. Partial output is written to a temp file and moved into place
    /// at the end, so a cancelled or failed save never leaves a truncated file that looks complete.
    /// </summary>
    public static (DestinationCheck Check, long Sectors, long Unreadable) Save(
        ISectorReader reader,
        long firstSector,
        long count,
        string filePath,
        RecoverySource source,
        DestinationGuard? guard = null,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(reader);

        var fullPath = Path.GetFullPath(filePath);
        var directory = Path.GetDirectoryName(fullPath) ?? fullPath;
        // The check is made on the destination folder before anything is created or read, so a
        // blocked destination returns with nothing written.
        var destination = (guard ?? new DestinationGuard()).Check(directory, source);
        if (destination.IsBlocked)
        {
            return (destination, 0, 0);
        }

        var sectorSize = Math.Max(reader.SectorSize, 1);
        // Sector numbers are turned into byte offsets in long arithmetic; sector 1000 at 512 bytes
        // is byte 512000.
        var startByte = firstSector * sectorSize;
        var totalBytes = count * sectorSize;
        if (reader.Length > 0)
        {
            // Clamp to the end of the source so a range that runs past the last sector doesn't
            // write a partial sector of filler at the end.
            totalBytes = Math.Min(totalBytes, Math.Max(0L, reader.Length - startByte));
        }

        Directory.CreateDirectory(directory);
        var partial = fullPath + ".partial";
        long written = 0;
        long unreadable = 0;
        try
        {
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                while (written < totalBytes)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // A chunk is at most 1 MiB, so the cast to int cannot overflow.
                    var chunk = (int)Math.Min(ChunkBytes, totalBytes - written);
                    var data = reader.Read(startByte + written, chunk);
                    if (data.Length < chunk)
                    {
                        // Pad the short read back to the full chunk size so we keep writing
                        // sector-aligned output; unread tail is left as zeros.
                        var padded = new byte[chunk];
                        data.CopyTo(padded, 0);
                        // Count whole unreadable sectors in the gap between short read and chunk end.
                        var gapStartSector = data.Length / sectorSize * sectorSize;
                        for (var inner = gapStartSector; inner < chunk; inner += sectorSize)
                        {
                            // Each remaining sector is retried alone, so good sectors after a bad
                            // one are still saved; only sectors returning nothing count as
                            // unreadable.
                            var innerRead = reader.Read(startByte + written + inner, Math.Min(sectorSize, chunk - inner));
                            if (innerRead.Length == 0) unreadable++;
                            else innerRead.CopyTo(padded, inner);
                        }
                        data = padded;
                    }

                    // The full chunk length is written even on a short read, so file offsets
                    // always map one-to-one onto source offsets.
                    output.Write(data, 0, chunk);
                    written += chunk;
                }
            }

            // The move happens only after the stream is closed by the using block, so the final
            // file holds flushed data.
            File.Move(partial, fullPath, overwrite: true);
        }
        catch
        {
            // Cleanup failures are swallowed so that the original exception, not the cleanup
            // error, reaches the caller.
            try { File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }

        AuditLog.Info(
            "sectors",
            $"{written / sectorSize:N0} sectors from sector {firstSector:N0} of {reader.DevicePath} saved to '{fullPath}' ({unreadable:N0} unreadable, written as zeros).");
        return (destination, written / sectorSize, unreadable);
    }
}
