namespace DataRecoveryPro.Core.Sanitization;

/// <summary>
/// How a vault block's bytes are stored in the container.
///
/// The member names, and the ordinals, are the container's own words and must not move.
/// </summary>
public enum VaultBlockKind : byte
{
    /// <summary>Every byte zero. Stored as a kind alone.</summary>
    Zero = 0,

    /// <summary>Raw bytes, deflated.</summary>
    Raw = 1,

    /// <summary>
    /// Deflated is written as 2 in the container; Raw is also marked as deflated, so the two must
    /// not be swapped.
    /// </summary>
    Deflated = 2,
}
