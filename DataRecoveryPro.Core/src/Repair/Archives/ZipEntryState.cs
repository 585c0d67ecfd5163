namespace DataRecoveryPro.Core.Repair.Archives;

/// <summary>
/// The condition an entry is in after repair. <see cref="Verified"/> and
/// <see cref="Unchecked"/> both end up in the rebuilt archive - the difference
/// is what claim the result makes about the entry's data.
/// </summary>
internal enum ZipEntryState
{
    /// <summary>Stored, length recomputed, checksum confirmed by inflating it.</summary>
    Verified,

    /// <summary>Data present and boundaries known, but uncompressed here.</summary>
    Unchecked,

    /// <summary>Data ran out (or the stream broke) before the entry's own end.</summary>
    Cut,

    /// <summary>Decompression failed outright.</summary>
    Damaged,
}
