namespace DataRecoveryPro.Core.Sanitization;

/// <summary>
/// What the wipe map says about one 4 KiB page of a file.
///
/// The distinction <see cref="Found"/> versus <see cref="Unverified"/> is the whole contract and
/// must stay sharp: a wipe operation that did not verify its writes wrote the marker pattern
/// BLIND, and a reader that reported such a page as wiped would be telling the person what they
/// want to hear rather than what the drive contains.
/// </summary>
public enum WipeMarkOutcome
{
    /// <summary>
    /// No wipe map covers that page. Either the file was never sanitized there, or the whole
    /// device was sanitized as one unit and every page of it answers the same way.
    /// </summary>
    NotFound,

    /// <summary>The page was overwritten AND every device read back verified the marker.</summary>
    Found,

    /// <summary>
    /// The page was overwritten, but not every write was read back and checked. This is NOT a
    /// proof of destruction - a drive may have remapped a sector or dropped a write - and it is
    /// reported as a warning, never as a success.
    /// </summary>
    Unverified,

    /// <summary>
    /// Sanitization was run with Verification switched off. Reported as such, because "we did
    /// not check" is a different statement from either of the two above.
    /// </summary>
    NotChecked,
}
