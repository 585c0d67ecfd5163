namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// Whether a saved scan's <see cref="SavedScanResults"/> file still matches
/// what was recorded about it, and is still readable now (DESIGN_SPEC.md
/// section 4). Pure answer to "can this file be trusted?" - no I/O.
/// </summary>
public enum SavedScanCondition
{
    /// <summary>Record exists; integrity check not (yet) performed.</summary>
    Unchecked,

    /// <summary>Checksum computed and matches what was recorded.</summary>
    Verified,

    /// <summary>Could never be compared - saved without a checksum.</summary>
    NoChecksum,

    /// <summary>Checksum computed and does not match - treat as untrustworthy.</summary>
    Damaged,

    /// <summary>Readable, but written by a newer app version than this one.</summary>
    NewerVersion,

    /// <summary>Could not be read at all (locked, bad permissions, I/O error).</summary>
    Unreadable,

    /// <summary>Record or results file not found.</summary>
    Missing,
}
