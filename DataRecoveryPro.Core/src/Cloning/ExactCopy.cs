using DataRecoveryPro.Core.Integrity;
using System.Globalization;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>The outcome of an exact copy or its verification.</summary>
public sealed record ExactCopyResult(
    bool Completed, bool Cancelled,
    long BytesCopied, long TotalBytes,
    long UnreadableSectors,
    IReadOnlyList<(long Offset, long Length)> Unreadable,
    IReadOnlyList<HashValue> Hashes,
    bool? Verified, string? Failure, TimeSpan Duration,
    long? FailedAtSector = null)
{
    /// <summary>The image written by the copy, if any.</summary>
    public string? ImagePath { get; init; }
    /// <summary>Whether only the boot area was copied.</summary>
    public bool BootRecordsOnly { get; init; }
    /// <summary>Bytes by which the target, once grown to cover the source, exceeds it rather than equalling it.</summary>
    public long ExtraBytes { get; init; }
    /// <summary>Whether the source's partition table has been rewritten to end at the destination's last sector.</summary>
    public bool TableMovedToEnd { get; init; }
    /// <summary>Whether the area after a disk's partitions was relocated so the partitions could end at the larger media's end.</summary>
    public bool RecoveryMoved { get; init; }
    /// <summary>The target's size once it has been grown.</summary>
    public long? ExtendedTo { get; init; }
    /// <summary>Why the partition table was not moved, on the path where nothing else failed.</summary>
    public string? ExtendProblem { get; init; }
    /// <summary>The untranslated failure and its arguments, so a caller may localise it.</summary>
    public string? FailureFormat { get; init; }
    /// <summary>
    /// Starts empty rather than null, so a localising caller can always pass it to a format call;
    /// Because sets it together with FailureFormat.
    /// </summary>
    public object[] FailureArgs { get; init; } = Array.Empty<object>();

    /// <summary>A copy of this marked as failed, with the formatted reason.</summary>
    public ExactCopyResult Because(string format, params object[] args) =>
        this with { Completed = false, Failure = string.Format(CultureInfo.InvariantCulture, format, args),
            FailureFormat = format, FailureArgs = args };
    /// <summary>Whether the read-back equalled the hashes stored with the copy; null when there were none.</summary>
    public bool? MatchesStoredHashes { get; init; }
    /// <summary>
    /// Bytes per sector, used to turn sector counts into offsets; 512 unless set, so 8 unreadable
    /// sectors cover 4,096 bytes.
    /// </summary>
    public int SectorSize { get; init; } = 512;

    /// <summary>
    /// Exact only when the copy completed, no sector was unreadable and verification did not fail;
    /// a null Verified, meaning no check was run, still counts as exact.
    /// </summary>
    public bool IsExact =>
        Completed && UnreadableSectors == 0 && Verified != false;
}

/// <summary>Raised when a source sector cannot be read and the mode is exact.</summary>
public sealed class UnreadableSectorException(string message, long sector, int hresult)
    : IOException(message, hresult)
{
    /// <summary>
    /// The sector that could not be read, carried so the caller can report where the exact copy
    /// stopped.
    /// </summary>
    public long Sector { get; } = sector;

    /// <summary>The sector at <paramref name="sector"/> gave a data error (ERROR_CRC) on every try.</summary>
    public UnreadableSectorException(long sector)
        : this($"Sector {sector:N0} could not be read.", sector, unchecked((int)0x80070017)) { }
}
