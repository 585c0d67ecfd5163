namespace DataRecoveryPro.Core.Recovery;

public enum ExistingFiles
{
    /// <summary>
    /// Write the rescued copy under a new, numbered name
    /// ("Great Photo (1).jpg") and leave both in place.
    /// </summary>
    KeepBoth,

    /// <summary>Do not write at all.</summary>
    Skip,

    /// <summary>
    /// Write over whatever is already there. Always a per-file confirmation,
    /// one prompt per file, not a batch setting.
    /// </summary>
    Overwrite,
}
