using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Diagnosis.SectorView;

/// <summary>Reports how far a read-only search has travelled across the device.</summary>
/// <param name="Offset">The byte offset the search has advanced to.</param>
/// <param name="Length">Total size of the device in bytes (0 when the length is unknown, e.g. a file).</param>
public sealed record SectorSearchProgress(long Offset, long Length);

/// <summary>
/// Finds a byte pattern on a device by reading it forward in large sequential chunks, never more
/// than once, instead of issuing one small read per step.
/// </summary>
public static class SectorSearch
{
    // 1 MiB per read keeps peak memory flat whatever the device size is. The overlap between
    // consecutive reads is handled below.
    private const int Chunk = 1024 * 1024;

    // After an unreadable chunk, the reads covering that chunk shrink to this, so the readable
    // parts around the damage are still searched without paying for the whole 1 MiB again.
    private const int Small = 64 * 1024;

    /// <summary>
    /// Finds the first occurrence of <paramref name="pattern"/> at or after
    /// <paramref name="from"/>, reading <paramref name="reader"/> in forward order.
    /// With <paramref name="sectorAligned"/> set, only matches that start on a sector boundary
    /// count — which is what an on-disk structure, a boot signature or an NTFS `FILE` record is,
    /// and it prunes most accidental hits on a device this size.
    /// </summary>
    /// <returns>The offset of the first match, or -1 when there is none.</returns>
    /// <exception cref="OperationCanceledException">The search was cancelled.</exception>
    public static long Find(
        ISectorReader reader,
        long from,
        byte[] pattern,
        bool sectorAligned,
        IProgress<SectorSearchProgress>? progress,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (pattern is null || pattern.Length == 0)
        {
            return -1;
        }

        var length = reader.Length;
        // Guards the divisions below against a reader reporting a sector size of 0.
        var sectorSize = Math.Max(reader.SectorSize, 1);
        // Each read runs pattern.Length - 1 bytes past its chunk; for a 4-byte pattern, 3 extra
        // bytes let a match straddling the boundary be seen whole.
        var overlap = pattern.Length - 1;
        var position = Math.Max(0L, from);

        // Candidate positions are found by jumping to the next occurrence of the first byte.
        var firstByte = pattern[0];
        var skip = System.Buffers.SearchValues.Create(new ReadOnlySpan<byte>(in firstByte));

        var lastReported = 0L;

        // Up to this offset the reads are small, because the chunk there failed to read whole.
        var issuesAt = -1L;

        // A length of 0 or less means unknown, so the loop only ends on a short read, a match or
        // cancellation.
        while (length <= 0 || position < length)
        {
            cancellation.ThrowIfCancellationRequested();

            // A chunk starts on a sector boundary so it reads cleanly on raw devices. The
            // pattern-length overlap means a match spanning two reads is never missed.
            var chunkStart = position / sectorSize * sectorSize;
            // Inside a chunk that failed, read in small pieces; everywhere else in full chunks.
            var readCount = position < issuesAt ? Small : Chunk;

            // Reads begin at chunkStart, so the bytes between it and position are added back; on a
            // device of known length the read is clamped to its end.
            var readLength = (int)Math.Min(readCount + overlap + (position - chunkStart),
                length > 0 ? length - chunkStart : readCount + overlap);
            if (readLength <= 0)
            {
                break;
            }

            var data = reader.Read(chunkStart, readLength);
            if (data.Length == 0)
            {
                // With the length unknown, an empty read is the short read that marks the end.
                if (length <= 0)
                {
                    break;
                }

                // A whole unreadable chunk on a failing disk must not stop the hunt: the match can
                // sit past the damage. Retry it in small reads, and step over small reads that fail.
                if (readCount == Chunk)
                {
                    // Marks the failed 1 MiB as the small-read zone; position is unchanged, so the
                    // next pass retries the same spot in 64 KiB reads.
                    issuesAt = chunkStart + Chunk;
                }
                else
                {
                    // A failed small read is stepped over; its bytes are never searched.
                    position = chunkStart + Small;
                }

                continue;
            }

            var span = data.AsSpan();
            // Scanning starts at position, not chunkStart, so bytes before from or already covered
            // by the overlap are not reported again.
            for (var index = (int)(position - chunkStart); index <= span.Length - pattern.Length; index++)
            {
                var hit = span[index..].IndexOfAny(skip);
                if (hit < 0)
                {
                    // No further occurrence of the first byte in range → no match in range.
                    break;
                }

                index += hit;
                if (index > span.Length - pattern.Length)
                {
                    break;
                }

                if (!span.Slice(index, pattern.Length).SequenceEqual(pattern))
                {
                    // The loop increment moves one past this candidate, so overlapping occurrences
                    // such as AA within AAA are still tried.
                    continue;
                }

                // Alignment is tested on the absolute device offset, since chunkStart itself is
                // sector-aligned.
                if (sectorAligned && (chunkStart + index) % sectorSize != 0)
                {
                    continue;
                }

                return chunkStart + index;
            }

            // This chunk reached the end of the device: nothing more to find.
            if ((length > 0 ? chunkStart + data.Length >= length : data.Length < readLength))
            {
                break;
            }

            // Backs up by the overlap so the tail of this read is scanned again at the head of the
            // next; the floor of 1 always moves position forward.
            position = chunkStart + Math.Max(data.Length - overlap, 1);
            // Progress is reported at most once per 64 MiB of travel, to avoid flooding the
            // caller.
            if (progress is not null && position - lastReported >= 64L * 1024 * 1024)
            {
                lastReported = position;
                progress.Report(new SectorSearchProgress(position, length));
            }
        }

        return -1;
    }
}
