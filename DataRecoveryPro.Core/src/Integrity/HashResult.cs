namespace DataRecoveryPro.Core.Integrity;

/// <summary>
/// What a finished hash of one source came to.
/// </summary>
/// <param name="Source">What was hashed, as the caller named it.</param>
/// <param name="Length">The number of bytes the digests cover.</param>
/// <param name="Values">One value per algorithm asked for.</param>
/// <param name="Unreadable">
/// The regions the source could not be read through. These were hashed as
/// zeros and are reported here so that the digests are not mistaken for ones
/// covering the whole source.
/// </param>
/// <param name="Cancelled">True when the pass was stopped, in which case there are no digests and <see cref="Length"/> is how far the pass got.</param>
/// <param name="Duration">How long the hashing took.</param>
/// <param name="StartedUtc">When it began.</param>
public sealed record HashResult(
    string Source,
    long Length,
    IReadOnlyList<HashValue> Values,
    IReadOnlyList<ByteRegion> Unreadable,
    bool Cancelled,
    TimeSpan Duration,
    DateTime StartedUtc)
{
    /// <summary>The value an algorithm produced, or null when it was not asked for.</summary>
    public string? ValueOf(HashKinds kind) => Values.FirstOrDefault(v => v.Kind == kind)?.Hex;

    /// <summary>How many bytes the source could not be read through.</summary>
    public long UnreadableBytes => Unreadable.Sum(r => r.Length);
}
