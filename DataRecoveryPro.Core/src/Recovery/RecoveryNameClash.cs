namespace DataRecoveryPro.Core.Recovery;

/// <summary>
/// What is done with a recovered file whose name in the destination is already taken by a file
/// with other content. The file already there is never touched.
/// </summary>
public enum RecoveryNameClash
{
    /// <summary>Saved beside it under a new name: "Name.2.ext", then "Name.3.ext" and so on.</summary>
    PickANewName,

    /// <summary>Saved to a file of its own in the destination's ToRecheck folder, with where it came from in its name.</summary>
    Quarantine,

    /// <summary>Not saved: the file is skipped.</summary>
    Cancel,
}
